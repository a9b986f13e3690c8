/*
 * Runs the installer's command-line entry against a loopback TCP listener that plays the AES
 * server, writing into a fresh temporary directory. xUnit builds a new instance for each test, so
 * every test gets its own listener port and directory, and Dispose stops the one and deletes the
 * other. Args assembles the installer's switches from that state. Tests call Main to check its
 * exit code and written files, or call Run directly so its exceptions reach Assert.Throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using VelreRa.Avaya;
using Xunit;

namespace VelreRa.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; the constructor starts the listener so the
        /// installer's connection check to the AES server succeeds by default.
        /// </summary>
        readonly TcpListener aes = new TcpListener(IPAddress.Loopback, 0);
        readonly string dir = Path.Combine(Path.GetTempPath(), "velrera-install-" + Guid.NewGuid().ToString("N"));

        public InstallerTests() { aes.Start(); Directory.CreateDirectory(dir); }

        public void Dispose() { aes.Stop(); Directory.Delete(dir, true); }

        /// <summary>
        /// A test can pass the port of a listener it has already stopped, so the check fails; it
        /// can also pass a target directory that does not exist, so writing fails.
        /// </summary>
        string[] Args(string login = "aesuser", string cm = "127.0.0.2", int? port = null, string target = null) => new[] {
            "/AESSERVER=127.0.0.1", "/AESPORT=" + (port ?? ((IPEndPoint)aes.LocalEndpoint).Port), "/AESLOGIN=" + login,
            "/AESPASSWORD=segredo", "/CM=" + cm, "/CMNAME=cm1", "/PRODUCTKEY=KEY-1", "/targetdir=" + (target ?? dir) };

        /// <summary>I1: the driver's install writes both config files with the encrypted password and key and the defaults.</summary>
        [Fact]
        public void InstallWritesBothRemoteConfigs()
        {
            // Main reports success as exit code 0; the checks below only hold if both files were
            // written.
            Assert.Equal(0, InstallDriver.Main(Args()));

            string json = File.ReadAllText(Path.Combine(dir, "RemoteConfig.json"));
            // Both config files must have exactly the same text, so only the first one is
            // deserialized.
            Assert.Equal(json, File.ReadAllText(Path.Combine(dir, "RemoteConfig2nd.json")));
            var config = JsonConvert.DeserializeObject<ConfigAvaya>(json);
            Assert.Equal(new[] { "127.0.0.1", "aesuser", "127.0.0.2", "cm1" }, new[] { config.aesip, config.aeslogin, config.cm, config.cm_name });
            Assert.Equal("segredo", AESHelper.AESHelper.DecryptString(config.aespassword));
            // Only the start of the decrypted key is checked; the assertion allows anything after
            // "KEY-1".
            Assert.StartsWith("KEY-1", AESHelper.AESHelper.DecryptString(config.ProductKey));
            // The default pause reasons carry the ids "0" through "9", in order.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => i.ToString()), config.PauseReasons.Select(p => p.id));
            Assert.Equal(new[] { "ATENDIMENTO:1000", "SAC:2000", "COBRANCA:3000" }, config.MatrizTransf.Select(m => m.id + ":" + m.destino));
        }

        /// <summary>I1: each check of OnBeforeInstall stops the install with its own message.</summary>
        [Theory]
        [InlineData("aesuser", "127.0.0.2", true, "AES [127.0.0.1] Port [")]
        [InlineData("", "127.0.0.2", false, "AES Login [] or Password is invalid or entered incorrectly")]
        [InlineData("aesuser", "cm.local", false, "CM IP [cm.local] or CM NAME [cm1] is invalid or entered incorrectly!")]
        public void InstallStopsWithTheCodesMessage(string login, string cm, bool aesDown, string message)
        {
            int? port = null;
            // The port is read before Stop, so Args still names the port that now refuses
            // connections, and the first check fails with the AES message.
            if (aesDown) { port = ((IPEndPoint)aes.LocalEndpoint).Port; aes.Stop(); }
            // Run is called instead of Main so that the InvalidOperationException reaches
            // Assert.Throws; only the start of its message is compared.
            var e = Assert.Throws<InvalidOperationException>(() => InstallDriver.Run(Args(login, cm, port)));
            Assert.StartsWith(message, e.Message);
        }

        /// <summary>I1: a config file that cannot be written fails the install instead of reporting success.</summary>
        [Fact]
        public void InstallFailsWhenTheConfigCannotBeWritten()
        {
            // The target is a subdirectory that is never created, so writing the config throws
            // instead of the install reporting success.
            Assert.Throws<DirectoryNotFoundException>(() => InstallDriver.Run(Args(target: Path.Combine(dir, "missing"))));
        }
    }
}
