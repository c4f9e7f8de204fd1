/*
 * Manages the machine's VPN client from the web service. It reads the client's install path and
 * tunnel state from the local-machine registry, creates, rewrites and matches the client's .pcf
 * profile files, and starts the client's executables to connect or disconnect. Profiles are built
 * from certificates in the local-machine personal store. Each stores the certificate subject in
 * the form produced by GetCiscoCertSubject, which GetMboFromVpnProfile reverses so that the
 * GetActiveVPNConnection overloads can pick the profile whose number equals the value from
 * CheckMBOFromSmartCard. The public methods catch exceptions in their bodies, log them as fatal
 * and report failure through a bool result, some also setting a message in error.
 */
using System; 
using Microsoft.Win32;
using System.Xml;
using System.IO;
using IWshRuntimeLibrary;
using com.calvalin.security;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Linq;
using HCAgentCom;


namespace HCWebService
{
    public class VPN
    {
        #region props

        #endregion props

        #region functions
        /// <summary>
        /// Reports whether the tunnel is up by reading the TunnelEstablished value under the
        /// client's AllAccess key; only the string "1" counts as connected. error starts as the
        /// not-connected message and is cleared only on success. Both the "not 1" path and the
        /// exception path therefore return false with that message still set. A missing key is one
        /// such exception: OpenSubKey returns null and GetValue throws.
        /// </summary>
        public static bool VPNConnected(out string error)
        {
            error = "Greška:Nije uspostavljena VPN konekcija.";
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\AllAccess\\");
                string s = key.GetValue("TunnelEstablished").ToString();
                if (s == "1") 
                {   

                    error = string.Empty; 
                    return true; 
                
                }
                else { HCWebService.log.Fatal(error); }
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                return false;
            }
            finally
            {
                // Closing happens here so it also runs after the early return inside try.
                if (key != null) key.Close();
            }
            return false;
        }
        /// <summary>
        /// Scans every .pcf file in the client's Profiles folder and sets profile to the name,
        /// without extension, of the file whose decoded number equals the value from
        /// CheckMBOFromSmartCard. If several match, the last one in the array from GetFiles wins.
        /// Returns true even when nothing matches, leaving profile empty, and returns false only
        /// when an exception is caught.
        /// </summary>
        public static bool GetActiveVPNConnection(out string profile)
        {
            profile = string.Empty;

            try
            {

                string installPath = string.Empty;
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\");
                installPath = key.GetValue("InstallPath").ToString();
                key.Close();

                string MBO_HCard = HCWebService.CheckMBOFromSmartCard();
                String[] allfiles = System.IO.Directory.GetFiles(installPath + @"\Profiles", "*.pcf");
                for (int i = 0; i < allfiles.Length; i++)
                {
                    if (MBO_HCard == GetMboFromVpnProfile(allfiles[i]))
                        profile = Path.GetFileNameWithoutExtension(allfiles[i]);
                }
            }

            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                return false;
            }

            return true;
        }

       /// <summary>
       /// Matches profiles the same way as the string overload, but records every match as an
       /// &lt;Active&gt; child of a &lt;ListVPNConnections&gt; root instead of keeping only the
       /// last. It then writes the document to the XML log. On a false result doc may be null or
       /// partly built.
       /// </summary>
       public static bool GetActiveVPNConnection(out XmlDocument doc)
        {
            doc = null;
            try
            {
                // Create the XmlDocument.
                doc = new XmlDocument();
                XmlNode rootNode = doc.CreateElement("ListVPNConnections");
                doc.AppendChild(rootNode);
         
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                // The declaration is inserted before the root so it becomes the document's first
                // node even though the root was appended first.
                doc.InsertBefore(xmldecl, rootNode);

                string installPath = string.Empty;
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\");
                installPath = key.GetValue("InstallPath").ToString();
                key.Close();

                string MBO_HCard = HCWebService.CheckMBOFromSmartCard();
                String[] allfiles = System.IO.Directory.GetFiles(installPath + @"\Profiles", "*.pcf");
                for (int i = 0; i < allfiles.Length; i++)
                {
                    if (MBO_HCard == GetMboFromVpnProfile(allfiles[i]))
                    {
                        XmlNode newElem = doc.CreateElement("Active");
                        newElem.InnerText = Path.GetFileNameWithoutExtension(allfiles[i]); ;
                        rootNode.AppendChild(newElem);
                    }
                }
                string messageFileName = "VPNConnections.xml";
                // The error string returned by LogXml.Log is not checked, so a logging failure
                // does not make this method return false.
                LogXml.Log(doc, messageFileName);
            }

            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns the number held in a profile's CertSubjectName line, undoing
        /// GetCiscoCertSubject. It reads lines until one contains "CertSubjectName" and takes
        /// everything after the first "=". From that it takes the text following the "#13093"
        /// marker up to the next comma and keeps the characters at even positions. Any exception is
        /// logged and yields an empty string.
        /// </summary>
        private static string GetMboFromVpnProfile(string vpnConnFile)
       {
            string searchString = "CertSubjectName";
            string text = string.Empty;
            string sCertSubject = string.Empty;
            string mbo = string.Empty;
            string sTemp = string.Empty;
            try
            {
                using (StreamReader objFileRead = new StreamReader(File.OpenRead(vpnConnFile)))
                {
                    // Peek returns -1 at end of file, which ends the loop; if no line matched,
                    // text holds the last line read.
                    while (objFileRead.Peek() >= 0)
                    {
                        text = objFileRead.ReadLine();
                        if (text.Contains(searchString))
                            break;
                    }
                    objFileRead.Close();
                    objFileRead.Dispose();
                }
                int iLocation = 0;
                int iLength = 0;
                
               
                    iLocation = text.IndexOf("=", 0);
                    iLength = text.IndexOf(",", iLocation);
                    int iTxtLength = text.Length;
                    sCertSubject = text.Substring(iLocation + 1);
                    // Adding 6, the marker's length, moves iLocation to the first character after
                    // "#13093".
                    iLocation = sCertSubject.IndexOf("#13093") + 6;
                    iLength = sCertSubject.IndexOf(",", iLocation);
                    // The iTxtLength terms cancel, so the length is iLength - iLocation and sTemp
                    // runs from just after the marker to the next comma.
                    sTemp = sCertSubject.Substring(iLocation, iTxtLength - iLocation - (iTxtLength - iLength));
                    for (int iCount = 0; iCount < sTemp.Length; iCount++)
                    {
                        // iCount equals mbo.Length * 2 exactly at each even index, so characters
                        // 0, 2, 4 and so on are kept. For example sTemp "13233343536373839" gives
                        // "123456789", dropping the "3" placed after each of the first eight
                        // characters.
                        if (iCount == mbo.Length * 2)
                        {
                            mbo += sTemp.Substring(iCount, 1);
                        }
                    }
                
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                return "";
            }
            return mbo;
        }
        /// <summary>
        /// Wraps the string overload of GetActiveVPNConnection and turns an empty profile into a
        /// false result with a message to check the reader. That overload catches its own
        /// exceptions, so a failure inside it also shows up here as an empty profile.
        /// </summary>
        public static bool GetVPNConnectionByMBO(out string profile, out string error)
        {
            error = string.Empty;
            profile = string.Empty;
            
            try
           { 
                GetActiveVPNConnection(out profile);
                if (profile == string.Empty)
                {
                    error = "Greška:Nije dobivena aktivna VPN konekcija. Provjerite čitač.";
                    return false;
                }
           }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs VPNClient.exe from the install folder with the argument disconnect and waits up to
        /// 60000 ms (60 seconds). It returns true once the process has started, whatever its exit
        /// code and whether or not it finished within the wait.
        /// </summary>
        public static bool DisconnectVPN(out string error)
        {
            error = string.Empty;
            try
            {  

                string installPath = string.Empty;
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\");
                installPath = key.GetValue("InstallPath").ToString();
                key.Close();
               
                Process process = new Process();
                process.StartInfo.FileName = installPath + @"VPNClient.exe";
                process.StartInfo.Arguments = "disconnect";
                process.Start();

                process.WaitForExit(60000);
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                error = "Greška: VPN konekcija nije odspojena";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts ipsecdialer from the install folder with -c and the quoted profile name, then
        /// waits up to 60 seconds. As in DisconnectVPN, true means only that the process started.
        /// </summary>
        public static bool ConnectVPN(string profileName, out string error)
        {
            error = string.Empty;
           
                try
                {
                    string installPath = string.Empty;
                    RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\");
                    installPath = key.GetValue("InstallPath").ToString();
                    key.Close();

                    // Double quotes are removed so the name cannot end the quoted argument early,
                    // and null becomes an empty name; for example ab"c is passed as -c "abc".
                    string safeProfileName = (profileName ?? string.Empty).Replace("\"", string.Empty);
                    Process process = new Process();
                    process.StartInfo.FileName = installPath + @"ipsecdialer";
                    process.StartInfo.Arguments = @"-c """ + safeProfileName + @"""";
                    process.Start();

                    process.WaitForExit(60000);
                }
                catch (Exception ex)
                {
                    HCWebService.log.Fatal(ex.Message, ex.InnerException);
                    error = "Greška kod spajanja na VPN.";
                    return false;
                }
            return true;
        }
        /// <summary>
        /// Rewrites every .pcf profile so that a line exactly equal to "CertStore=2" becomes
        /// "CertStore=8192", the value CreateVPNConnection writes into new profiles. All other
        /// lines are copied unchanged. Afterwards every running process named vpngui is killed. The
        /// first exception stops the pass, so profiles after that point keep their old contents.
        /// </summary>
        public static bool UpdateVPNConnection(out string error)
        {
            error = string.Empty;
            try
            {
                      
                    string installPath = string.Empty;
                    RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\");
                    installPath = key.GetValue("InstallPath").ToString();
                    key.Close();
                    String[] allfiles = System.IO.Directory.GetFiles(installPath + @"\Profiles", "*.pcf");
                    for (int i = 0; i < allfiles.Length; i++)
                    {

                        // The path is rebuilt from the file name found by GetFiles, with a .pcf
                        // extension added.
                        string profileFullPath = installPath + @"\Profiles\" + Path.GetFileNameWithoutExtension(allfiles[i]) + ".pcf";
                        // All lines are read into memory before the file is deleted and recreated,
                        // so the rewrite works from a full copy; CreateText would also overwrite
                        // an existing file.
                        string[] originalLines = File.ReadAllLines(profileFullPath);
                        if (originalLines.Length > 0)
                        {
                            File.Delete(profileFullPath);
                        }
                        using (StreamWriter sw = File.CreateText(profileFullPath))
                        {
                            for (int j = 0; j < originalLines.Length; j++)
                            {
                                string ss = originalLines[j];
                                // Only an exact match is replaced; lines with extra spaces or
                                // other values are written back as they were.
                                if (ss == "CertStore=2")
                                {
                                    ss = "CertStore=8192";
                                }
                                sw.WriteLine(ss);
                            }
                            sw.Close();
                        }
                    }

                    System.Diagnostics.Process[] myProcesses = System.Diagnostics.Process.GetProcessesByName("vpngui");
                    for (int i = 0; i < myProcesses.Length; i++)
                    {
                        System.Diagnostics.Process proc = myProcesses[i];
                        proc.Kill();
                    }
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                return false;
            }
            finally
            {
            }
            
            return true;
        }
        /// <summary>
        /// Handles each valid certificate in the local-machine personal store whose subject name
        /// matches the search string. It creates a profile file named from fields of the
        /// certificate's friendly name if none exists yet. It also creates or overwrites a desktop
        /// shortcut that starts ipsecdialer with that profile. Any exception stops the whole loop
        /// and returns false with a message to check the card and certificate.
        /// </summary>
        public static bool CreateVPNConnection(out string error)
        {
            error = string.Empty;
            X509Store certStore = null;
            try
            {
                //funkcija za x509certificat
                certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.ReadOnly);

                string installPath = string.Empty;
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\");
                installPath = key.GetValue("InstallPath").ToString();
                key.Close();

                foreach (X509Certificate2 x509 in certStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
                {
                    string fName = string.Empty;
                    int loc = 0;
                    int len = fName.IndexOf(",", loc);

                    // After ConvertToHrChar, the friendly name is split on commas: the first field
                    // becomes sSerial and the second sProfile. For example "A1,Name,more" gives
                    // the profile file "Name A1.pcf". With fewer than two commas, IndexOf returns
                    // -1 and Substring throws.
                    fName = GlobalFunctions.ConvertToHrChar(x509.FriendlyName);
                    len = fName.IndexOf(",", loc);
                    string sSerial = fName.Substring(loc, len - loc);
                    loc = len + 1;
                    len = fName.IndexOf(",", loc);
                    string sProfile = fName.Substring(loc, len - loc);
                    loc = len + 1;
                    len = fName.IndexOf(",", loc);
                    string sVPNProfiles = installPath + @"\Profiles\" + sProfile.Trim() + " " + sSerial.Trim() + ".pcf";
                    // An existing profile is left as it is; only missing profiles are written.
                    if (!File.Exists(sVPNProfiles))
                    {
                        using (StreamWriter sw = File.CreateText(sVPNProfiles))
                        {
                            sw.WriteLine("[main]");
                            sw.WriteLine("Description=");
                            sw.WriteLine("Host=pvpri.cezih.hr");
                            sw.WriteLine("AuthType=3");
                            sw.WriteLine("GroupName=");
                            sw.WriteLine("GroupPwd=");
                            sw.WriteLine("enc_GroupPwd=");
                            sw.WriteLine("EnableISPConnect=0");
                            sw.WriteLine("ISPConnectType=0");
                            sw.WriteLine("ISPConnect=");
                            sw.WriteLine("ISPPhonebook=");
                            sw.WriteLine("ISPCommand=");
                            sw.WriteLine("Username=");
                            sw.WriteLine("SaveUserPassword=0");
                            sw.WriteLine("UserPassword=");
                            sw.WriteLine("enc_UserPassword=");
                            sw.WriteLine("NTDomain=");
                            sw.WriteLine("EnableBackup=0");
                            sw.WriteLine("BackupServer=");
                            sw.WriteLine("EnableMSLogon=1");
                            sw.WriteLine("MSLogonType=0");
                            sw.WriteLine("EnableNat=1");
                            sw.WriteLine("TunnelingMode=0");
                            sw.WriteLine("TcpTunnelingPort=10000");
                            sw.WriteLine("CertStore=8192");     
                            sw.WriteLine("CertName=");
                            sw.WriteLine("CertPath=");
                            // The subject is written in the form built by GetCiscoCertSubject,
                            // which GetMboFromVpnProfile decodes when matching profiles to the
                            // card.
                            sw.WriteLine("CertSubjectName=" + GetCiscoCertSubject(x509.Subject));
                            sw.WriteLine("SendCertChain=0");
                            sw.WriteLine("PeerTimeout=90");
                            sw.WriteLine("EnableLocalLAN=1");
                            sw.Close();
                        }
                    }
                    // The shortcut is saved on every run, even when the profile already existed.
                    // Its name matches the profile file name and its arguments use the same -c
                    // form as ConnectVPN.
                    WshShell wshShell = new WshShellClass();
                    IWshShortcut shortcut;

                    shortcut = (IWshShortcut)wshShell.CreateShortcut(System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\" + sProfile.Trim() + " " + sSerial.Trim() + ".lnk");
                    shortcut.TargetPath = installPath + @"ipsecdialer.exe";
                    shortcut.Arguments = @"-c """ + sProfile.Trim() + " " + sSerial.Trim() + @"""";
                    shortcut.Save();

                    
                }
                
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                
                error = "Greška:Provjerite karticu u čitaču.\nProvjerite certifikat.";
                return false;
            }
            finally
            {
                if (certStore.StoreHandle != IntPtr.Zero) certStore.Close();
            }
            return true;
        }
        /// <summary>
        /// Builds the CertSubjectName value from a certificate subject. Spaces are removed, the
        /// first four characters are dropped, and the value between the first "=" and the next
        /// comma becomes sSerial. Its first nine characters are rebuilt with "3" after each of the
        /// first eight and prefixed with "#13093". Every occurrence of sSerial in the subject is
        /// replaced by that text, and the result is lower-cased. For example "123456789" becomes
        /// "#1309313233343536373839". Characters after the ninth are dropped, and a shorter value
        /// makes Substring throw.
        /// </summary>
        private static string GetCiscoCertSubject(string certSubject)
        {
            string sCertSubject = string.Empty;
            string sSerial = string.Empty;
            string sCiscoSubject = string.Empty;

            certSubject = certSubject.Replace(" ", "");
            certSubject = certSubject.Substring(4);


            int loc = 0;
            int len = certSubject.IndexOf("=", loc);
            loc = len + 1;
            len = certSubject.IndexOf(",", loc);
            sSerial = certSubject.Substring(loc, len - loc).Trim();


            for (int i = 0; i < 9; i++)
            {
                int j = 1;
                if (i == 8) sCiscoSubject += sSerial.Substring(i, j);
                else sCiscoSubject = sCiscoSubject + sSerial.Substring(i, j) + "3";

            }
            sCiscoSubject = "#13093" + sCiscoSubject;
            sCertSubject = certSubject.Replace(sSerial, sCiscoSubject);
            return sCertSubject.Trim().ToLower();
        }


        /// <summary>
        /// Returns the first certificate in the local-machine personal store that has a private key
        /// exposed as a CSP key and a non-empty friendly name. It returns null if none qualifies or
        /// the store cannot be read.
        /// </summary>
        private static X509Certificate2 GetCertificateFromSmartCard()
        {
            X509Store certStore = null;
            X509Certificate2 x509cert = null;
            try
            {
                certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                certStore.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in certStore.Certificates)
                {
                    try
                    {
                        if (!cert.HasPrivateKey)
                        {
                            continue;
                        }

                        // Reading PrivateKey can throw. The inner catch logs the error and lets
                        // the scan go on, adding a prefix about the card not matching when the
                        // message contains "An internal error".
                        System.Security.Cryptography.ICspAsymmetricAlgorithm privateKey = cert.PrivateKey as System.Security.Cryptography.ICspAsymmetricAlgorithm;

                        if (privateKey == null)
                        {
                            continue;
                        }
                        string sFriendlyName = cert.FriendlyName;
                        if (sFriendlyName != string.Empty)
                        {
                            x509cert = cert;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        string sError = string.Empty;
                        if (ex.Message.Contains("An internal error"))
                        {
                            sError = "Greška:Certifikat ne odgovara kartici u čitaču.\n";
                        }
                        HCWebService.log.Fatal(sError + ex.Message);
                        
                    }
                }
            }

            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
            }
            finally
            {
                if (certStore.StoreHandle != IntPtr.Zero) certStore.Close();
            }

            return x509cert;
        }
        #endregion functions

    }
}
