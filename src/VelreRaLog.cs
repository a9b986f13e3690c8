/*
 * Logging helpers and a machine-bound product key check, all nested under VelreRaLog. LogWS and
 * LogAESMsg each reload the log4net configuration and write to their own named logger with a fixed
 * prefix on every message. They differ in which level names they accept.
 * Productkey.isProducKeyValid decrypts a key through AESHelper and accepts it only when its
 * hostname, IP and MAC entries all match the running machine. BWSession is a DataContract of five
 * string fields describing a login session.
 */
using log4net.Config;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Web;
using System.Runtime.Serialization;

namespace VelreRa
{
    public class VelreRaLog
    {
        /// <summary>
        /// DataContract with DataMember marks all five public fields for DataContractSerializer.
        /// LoginDateTime is serialized as text, not as a DateTime.
        /// </summary>
        [DataContract]
        //Session Object
        public class BWSession
        {
            [DataMember]
            public string Login;
            [DataMember]
            public string AgentID;
            [DataMember]
            public string SessionID;
            [DataMember]
            public string CTI;
            [DataMember]
            public string LoginDateTime;
        }


        public class BeldevelCTIServiceLog
        {
            public sealed class LogWS
            {
                /// <summary>
                /// Reloads the log4net settings from the application configuration on every call,
                /// then writes to the "VelreRa" logger. typelog is matched exactly: "Debug" and
                /// "Info" map to those levels, and any other value, including null or "debug", is
                /// logged as Error.
                /// </summary>
                public static void LogMessageToFile(string msg, string typelog)
                {

                    log4net.Config.XmlConfigurator.Configure();
                    log4net.ILog logger = log4net.LogManager.GetLogger("VelreRa");

                    string logMsg = "v2.46 " + msg;

                    if (typelog == "Debug")
                    {
                        logger.Debug(logMsg);
                    }
                    else if (typelog == "Info")
                    {
                        logger.Info(logMsg);
                    }
                    else
                    {
                        logger.Error(logMsg);
                    }
                }

                public LogWS()
                {
                }
            }


            //Produckey
            public sealed class Productkey
            {

                /// <summary>
                /// Verifica se a productkey é Válida
                /// </summary>
                /// <param name="strProductKey"></param>
                /// <returns>True ou False</returns>
                public static bool isProducKeyValid(string strProductKey)
                {
                    

                    // isValid stays false unless all three machine checks pass. Any exception,
                    // from decryption, a malformed entry or a DNS lookup, returns false through
                    // the catch.
                    bool isValid = false;

                    bool pcNameVerify = false;
                    bool ipVerify = false;
                    bool macVerify = false;

                    try
                    {             

                    
                        //Descriptografa
                        string Decrypted_productkey = VelreRa.AESHelper.AESHelper.DecryptString(strProductKey);

                        //Aplica split
                        string[] split = new string[] { ";" };
                        string[] split2 = new string[] { "|" };
                        string[] keys = Decrypted_productkey.Split(split, StringSplitOptions.None);

                        string hostname = "";
                        string ipaddress = "";
                        string macaddress = "";
                        string productkey = "";
                        
                     
                        //Separa Serial Hostname; IP; e MAC
                        for (int i = 0; i < keys.Length; i++)
                        {
                            // Names are compared case-sensitively, and only the text between the
                            // first and second "|" is kept. If a name appears twice, the later
                            // entry overwrites the earlier one.
                            string[] k = keys[i].Split(split2, StringSplitOptions.None);
                            if (k[0] == "Hostname")
                            {
                                hostname = k[1];
                            }
                            if (k[0] == "IP")
                            {
                                ipaddress = k[1];
                            }
                            if (k[0] == "MAC")
                            {
                                macaddress = k[1];                               
                            }
                            if (k[0] == "Licensed")
                            {
                                productkey = k[1];
                            }
                        }

                        //Verifica Nome do PC
                        if (hostname == (Dns.GetHostName().ToString()))
                        {
                            // The hostname must match the local machine name exactly, including
                            // case. A key with no Hostname entry keeps "" and fails.
                            pcNameVerify = true;
                        }

                        //Verifica IP
                        var host = Dns.GetHostEntry(Dns.GetHostName());
                        // The IP check passes when the stored value equals the text form of any
                        // address that the local host name resolves to, IPv4 or IPv6.
                        foreach (var ip in host.AddressList)
                        {
                                if (ipaddress == ip.ToString())
                                    ipVerify = true;
                        }


                        //Verifica MAC


                        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                        // The MAC check passes when the stored value equals the formatted address
                        // of any adapter that has a hardware address.
                        foreach (NetworkInterface adapter in nics)
                        {
                            PhysicalAddress address = adapter.GetPhysicalAddress();
                            byte[] bytes = address.GetAddressBytes();
                            if (bytes.Length == 0)
                            {
                                // ignore lo, ppp0 etc

                                continue; 
                            }
                            //Converte para string com -
                            StringBuilder macAddresses = new StringBuilder();

                            // Each byte becomes two uppercase hex digits, joined by "-". For
                            // example, bytes 0x00,0x1A,0x2B,0x3C,0x4D,0x5E give
                            // "00-1A-2B-3C-4D-5E", so a stored MAC in lowercase or with ":"
                            // separators never matches.
                            for (int k = 0; k < bytes.Length; k++)
                            {
                                macAddresses.Append(bytes[k].ToString("X2"));
                                if (k != bytes.Length - 1) macAddresses.Append("-");
                            }


                            if (macaddress == macAddresses.ToString())
                            {
                                macVerify = true;
                            }

                        }

                        // All three must hold. A matching hostname and IP on a machine whose
                        // adapters differ from the key still fails.
                        if (pcNameVerify && ipVerify && macVerify)
                        {
                            isValid = true;
                        }

                        
                        return isValid;
                    }
                    catch(Exception e)
                    {
                        return false;
                    }                    
                                       

                }
            }


        }

        public sealed class LogAESMsg
        {
            /// <summary>
            /// Follows the same pattern as LogWS but uses the "BeldevelMsg" logger, and only
            /// "Debug" and "Error" are written. Any other typelog, including "Info", drops the
            /// message without logging it.
            /// </summary>
            public static void LogMessageToFile(string msg, string typelog)
            {

                log4net.Config.XmlConfigurator.Configure();
                log4net.ILog logger = log4net.LogManager.GetLogger("BeldevelMsg");

                string logMsg = "v2.33 " + msg;

                if (typelog == "Debug")
                {
                    logger.Debug(logMsg);
                }
                else if (typelog == "Error")
                {
                    logger.Error(logMsg);
                }
            }

            public LogAESMsg()
            {
            }
        }

    }
}
