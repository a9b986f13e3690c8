/*
 * Finds the log file through the first FileAppender in the log4net repository and reads it while
 * the appender may still hold it open. The test writes through two loggers with a new id each run,
 * so lines from earlier runs cannot match.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Appender;
using Xunit;

namespace VelreRa.Tests
{
    public class LogTests
    {
        /// <summary>The text of the log file the service's log4net section names.</summary>
        internal static string LogText()
        {
            // First throws if no FileAppender is configured.
            string file = log4net.LogManager.GetRepository().GetAppenders().OfType<FileAppender>().First().File;
            // Sharing ReadWrite and Delete lets the file be opened while the appender still holds
            // it.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void LinesReachTheConfiguredFileAndLogAESMsgDropsOtherTypes()
        {
            string id = Guid.NewGuid().ToString("N");
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("ws " + id, "Info");
            VelreRaLog.LogAESMsg.LogMessageToFile("aes " + id, "Error");
            // This Info line should not appear, because LogAESMsg keeps the Error line but not
            // this one.
            VelreRaLog.LogAESMsg.LogMessageToFile("dropped " + id, "Info");

            string text = LogText();
            Assert.Contains("INFO  VelreRa - v2.46 ws " + id, text);
            Assert.Contains("ERROR BeldevelMsg - v2.33 aes " + id, text);
            Assert.DoesNotContain("dropped " + id, text);
        }
    }
}
