/*
 * Checks the installer's parameters before installation and writes the remote configuration as
 * JSON during it. OnBeforeInstall reads the AES server, port, login, password, CM and CMNAME from
 * Context.Parameters. It opens a test TCP connection to the server and stops at the first failed
 * check with an event-log entry and an InvalidOperationException. Install then calls
 * ConfigParameters, which reads the same parameters plus targetdir and PRODUCTKEY, encrypts the
 * password and a timestamped product key through AESHelper, adds fixed pause reasons and transfer
 * entries, and saves the object to two files. base.Install runs only after that succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VelreRa.Avaya;
using Newtonsoft.Json;
using VelreRa.AESHelper;

namespace VelreRa
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this class from the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerVelreRa : Installer
    {
        /// <summary>
        /// Designer container, created in InitializeComponent and disposed in Dispose; nothing is
        /// added to it in this class.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public InstallerVelreRa()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs before Install. Calling base first raises the BeforeInstall event before any
        /// validation. The checks then run in a fixed order: port and reachability, login and
        /// password, CM and CMNAME presence, and CM as an address. The first failure is logged and
        /// thrown, so the later checks and the install itself do not run.
        /// </summary>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);

            // Context.Parameters holds the installer's named arguments, and a key that was not
            // passed reads as null. Every check below rejects null, including a null AESSERVER,
            // which Connect turns into false.
            string AESSERVER = Context.Parameters["AESSERVER"];
            string AESPORT = Context.Parameters["AESPORT"];
            string AESLOGIN = Context.Parameters["AESLOGIN"];
            string AESPASSWORD = Context.Parameters["AESPASSWORD"];
            string CM = Context.Parameters["CM"];
            string CMNAME = Context.Parameters["CMNAME"];



            //Verifca Avaya
            int aesport;
            // Short-circuit order matters: Connect is attempted only when AESPORT parses. For
            // example, "abc" or a missing port fails TryParse and no socket is opened.
            if (!int.TryParse(AESPORT, out aesport) || !Connect(AESSERVER, aesport))
            {
                EventLog.WriteEntry("VelreRa", "AES [" + AESSERVER + "] Port [" + AESPORT + "]  is invalid or entered incorrectly!", EventLogEntryType.Error);
                throw new InvalidOperationException("AES [" + AESSERVER + "] Port [" + AESPORT + "]  is invalid or entered incorrectly!");
            }
            //Vemrifica login Password
           if ((string.IsNullOrEmpty(AESLOGIN)) || (string.IsNullOrEmpty(AESPASSWORD)))
            {
                EventLog.WriteEntry("VelreRa", "AES Login [" + AESLOGIN + "] or Password is invalid or entered incorrectly", EventLogEntryType.Error);
                throw new InvalidOperationException("AES Login [" + AESLOGIN + "] or Password is invalid or entered incorrectly");
            }
           // Only presence is checked here. CMNAME gets no further validation, while CM is checked
           // again below as an IP literal.
           if ((string.IsNullOrEmpty(CM)) || (string.IsNullOrEmpty(CMNAME)))
            {
                EventLog.WriteEntry("VelreRa", "CM IP [" + CM + "] or CM NAME [" + CMNAME + "] is invalid or entered incorrectly!", EventLogEntryType.Error);
                throw new InvalidOperationException("CM IP [" + CM + "] or CM NAME [" + CMNAME + "] is invalid or entered incorrectly!");
            }

           IPAddress validip;
           // TryParse accepts IPv4 and IPv6 literals. A host name such as "cm01" fails and aborts
           // the install.
           bool ipvalidate = IPAddress.TryParse(CM, out validip);
           if (!ipvalidate)
           {
               EventLog.WriteEntry("VelreRa", "CM IP [" + CM + "] or CM NAME [" + CMNAME + "] is invalid or entered incorrectly!", EventLogEntryType.Error);
               throw new InvalidOperationException("CM IP [" + CM + "] or CM NAME [" + CMNAME + "] is invalid or entered incorrectly!");              
           }

        }

        /// <summary>
        /// ConfigParameters runs before base.Install, so both JSON files exist before the base
        /// installer does its work. If ConfigParameters throws, base.Install is skipped.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {

            ConfigParameters();
            
            base.Install(stateSaver);
        }

        /// <summary>
        /// Returns true only when server is a literal IP and a TCP connection opens; host names
        /// never connect, and socket errors or a port out of range give false.
        /// </summary>
        bool Connect(String server, int port)
        {
            Boolean result = false;

            try
            {
                IPAddress validip;

                Boolean ipvalidate = IPAddress.TryParse(server, out validip);
                if (ipvalidate)
                {

                    // This constructor connects synchronously, so a refused or unreachable
                    // endpoint throws SocketException rather than returning an unconnected client.
                    TcpClient tc = new TcpClient(server, port);
                    if (tc.Connected) result = true;
                    // The socket is closed at once, because only reachability is being tested.
                    tc.Close();
                }

            }
            catch (ArgumentNullException e)
            {
            }
            catch (SocketException e)
            {
            }
            catch (ArgumentOutOfRangeException e)
            {
            }
            return result;
        }

        /// <summary>
        /// Writes RemoteConfig.json and RemoteConfig2nd.json with identical content into targetdir;
        /// errors are logged and stop the install.
        /// </summary>
        void ConfigParameters()
        {

            try
            {
                string AESSERVER = Context.Parameters["AESSERVER"];
                string AESPORT = Context.Parameters["AESPORT"];
                string AESLOGIN = Context.Parameters["AESLOGIN"];
                string AESPASSWORD = Context.Parameters["AESPASSWORD"];
                string CM = Context.Parameters["CM"];
                string CMNAME = Context.Parameters["CMNAME"];
                string TargetDir = Context.Parameters["targetdir"];
                string ProductKey = Context.Parameters["PRODUCTKEY"];


                // Current UTC time formatted with the current culture's default pattern. Appending
                // it makes the text that is encrypted differ on each run, even for the same
                // PRODUCTKEY.
                string stringToampend  = DateTime.Now.ToUniversalTime().ToString();

                // The password is replaced by its encrypted form before it is assigned to remote,
                // so the JSON carries only the output of EncryptString.
                AESPASSWORD = AESHelper.AESHelper.EncryptString(AESPASSWORD);

                //Append ProductKey with UTC timestamp
                ProductKey += stringToampend;

                // If PRODUCTKEY was not supplied, the concatenation above yields just the
                // timestamp, because C# treats a null string operand as empty. That timestamp is
                // what gets encrypted.
                ProductKey = AESHelper.AESHelper.EncryptString(ProductKey);

                FileStream fs;
                // FileMode.Create replaces any existing RemoteConfig.json. The path is targetdir,
                // a backslash and the file name.
                fs = new FileStream(Context.Parameters["targetdir"] + "\\" + "RemoteConfig.json", FileMode.Create);
                StreamWriter sw = new StreamWriter(fs);

                // remote is the single object serialized into both files, so every field must be
                // set before the first SerializeObject call.
                ConfigAvaya remote = new ConfigAvaya();
                List<PauseReason> pauseReasons = new List<PauseReason>();
                List<MatrizTransf> matrizTransf = new List<MatrizTransf>();

                remote.aesip = AESSERVER;
                remote.aesport = AESPORT;
                remote.aeslogin = AESLOGIN;
                remote.aespassword = AESPASSWORD;
                remote.cm = CM;
                remote.cm_name = CMNAME;
                remote.ProductKey = ProductKey;

                //Motivos de Pausa Padrão
                PauseReason pausereason1 = new PauseReason();
                // Ten default pause reasons follow, with string ids "0" through "9" in ascending
                // order.
                pausereason1.id = "0";
                pausereason1.reason = "PAUSA PADRAO";
                pauseReasons.Add(pausereason1);

                PauseReason pausereason2 = new PauseReason();
                pausereason2.id = "1";
                pausereason2.reason = "LANCHE";
                pauseReasons.Add(pausereason2);

                PauseReason pausereason3 = new PauseReason();
                pausereason3.id = "2";
                pausereason3.reason = "PARTICULAR";
                pauseReasons.Add(pausereason3);

                PauseReason pausereason4 = new PauseReason();
                pausereason4.id = "3";
                pausereason4.reason = "DESCANSO";
                pauseReasons.Add(pausereason4);

                PauseReason pausereason5 = new PauseReason();
                pausereason5.id = "4";
                pausereason5.reason = "SISTEMA";
                pauseReasons.Add(pausereason5);

                PauseReason pausereason6 = new PauseReason();
                pausereason6.id = "5";
                pausereason6.reason = "TREINAMENTO";
                pauseReasons.Add(pausereason6);

                PauseReason pausereason7 = new PauseReason();
                pausereason7.id = "6";
                pausereason7.reason = "SAUDE";
                pauseReasons.Add(pausereason7);

                PauseReason pausereason8 = new PauseReason();
                pausereason8.id = "7";
                pausereason8.reason = "FEEDBACK";
                pauseReasons.Add(pausereason8);

                PauseReason pausereason9 = new PauseReason();
                pausereason9.id = "8";
                pausereason9.reason = "SUPORTE/OUTROS";
                pauseReasons.Add(pausereason9);

                PauseReason pausereason10 = new PauseReason();
                pausereason10.id = "9";
                pausereason10.reason = "GINASTICA LABORAL";
                pauseReasons.Add(pausereason10);

                remote.PauseReasons = pauseReasons;

                //Transferencia
                MatrizTransf transf1 = new MatrizTransf();
                // Three transfer entries follow, each pairing an id with a destination number
                // stored as a string.
                transf1.id = "ATENDIMENTO";
                transf1.destino = "1000";
                matrizTransf.Add(transf1);

                MatrizTransf transf2 = new MatrizTransf();
                transf2.id = "SAC";
                transf2.destino = "2000";
                matrizTransf.Add(transf2);

                MatrizTransf transf3 = new MatrizTransf();
                transf3.id = "COBRANCA";
                transf3.destino = "3000";
                matrizTransf.Add(transf3);

                remote.MatrizTransf = matrizTransf;

                // Newtonsoft.Json serializes remote with default settings: property names as
                // declared and no indentation.
                sw.Write(JsonConvert.SerializeObject(remote));
                // Closing sw flushes its buffered text into fs. Closing fs first would leave the
                // file empty or truncated.
                sw.Close();
                fs.Close();

                FileStream fs2;
                // remote is not changed after the first write, so this fresh serialization
                // produces the same JSON text in the second file.
                fs2 = new FileStream(Context.Parameters["targetdir"] + "\\" + "RemoteConfig2nd.json", FileMode.Create);
                StreamWriter sw2 = new StreamWriter(fs2);

                sw2.Write(JsonConvert.SerializeObject(remote));
                sw2.Close();
                fs2.Close();
            }
            catch (Exception ex)
            {
                // Logs the message to the event log, then rethrows with throw; so the original
                // stack is kept and the installer framework sees the failure.
                EventLog.WriteEntry("VelreRa", "InstallerVelreRa Error" + ex.Message, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Disposes the designer container only on explicit disposal, not on finalization, then
        /// lets the base Installer release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
