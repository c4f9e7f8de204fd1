/*
 * Saves an XmlDocument as a file under Log\Xml in the application's base directory, in one
 * subfolder per day, but only when SqlMethods.GetLogXMLMessage returns true. Name clashes are
 * resolved by appending a counter instead of overwriting.
 */
using System;
using System.IO;
using System.Xml;

namespace HCWebService
{
    public static class LogXml
    {
        private static string _logPath = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\Xml\\";

        /// <summary>
        /// Returns an empty string after saving. When the database check fails it returns whatever
        /// error GetLogXMLMessage set, and if any step throws it returns the exception text.
        /// </summary>
        public static string Log (XmlDocument doc, string xmlFileName)
        {
       
                    string error=string.Empty;
                    try
                    {
                        // HCWebService._dbConnStr is used when it is non-empty; otherwise the
                        // IntegrationComponent's connection string is used.
                        if (!SqlMethods.GetLogXMLMessage(HCWebService._dbConnStr != string.Empty ? HCWebService._dbConnStr : HCAgentCom.HCAgentCom.IntegrationComponent._dbConnStr, out error)) return (error);

                        if (!Directory.Exists(_logPath))
                            Directory.CreateDirectory(_logPath);

                        // The day folder is named from the local date as year, month and day
                        // separated by dots.
                        string dtFolder = DateTime.Now.ToString("yyyy.MM.dd");

                        string dtPath = _logPath + dtFolder + @"\";

                        if (!Directory.Exists(dtPath))
                            Directory.CreateDirectory(dtPath);



                        // Characters Windows does not allow in file names are each replaced with
                        // '-'.
                        xmlFileName = xmlFileName.Replace('\\', '-');
                        xmlFileName = xmlFileName.Replace('/', '-');
                        xmlFileName = xmlFileName.Replace(':', '-');
                        xmlFileName = xmlFileName.Replace('*', '-');
                        xmlFileName = xmlFileName.Replace('?', '-');
                        xmlFileName = xmlFileName.Replace('"', '-');
                        xmlFileName = xmlFileName.Replace('<', '-');
                        xmlFileName = xmlFileName.Replace('>', '-');
                        xmlFileName = xmlFileName.Replace('|', '-');

                        Int32 c = 0;
                        if (!File.Exists(dtPath + xmlFileName))
                        {
                            doc.Save(dtPath + xmlFileName);
                            return (error);
                        }
                        // The counter goes after the full name, extension included, so the files
                        // become VPNConnections.xml_0, then _1, using the first free number.
                        while (File.Exists(dtPath + xmlFileName + "_" + c.ToString()))
                        {
                            ++c;
                        }
                        doc.Save(dtPath + xmlFileName + "_" + c.ToString());
                    }
                    catch (Exception ex)
                    {
                        HCWebService.log.Fatal(ex.Message, ex.InnerException);
                        error = ex.ToString();

                        
                    }
           
           return (error);
                    
            
        }
    }
}
