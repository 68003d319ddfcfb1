/*
 * Writes run results to a log file. EnterInLogFile and DefaultLog build the same text: a "Server
 * IP is" line, the given message, and a success or failure line naming the address as IP or DNS.
 * Both pass that text to LogDetails and differ only in the file they choose. EnterInLogFile uses
 * Arguments.LogFileName, while DefaultLog uses GlobalVariable.TempIPV6 for IPv6 and ServerName
 * otherwise. LogDetails creates or appends to the file and reports failure through
 * GlobalVariable.CheckMessage.
 */
using System;
using System.IO;
using System.Text;
namespace DALVIRO
{
    class Log
    {
        /// <summary>
        /// Paths resolve against the current directory. A new file gets the text with no newlines
        /// around it, while an append adds a newline, the text and another newline. Writing A, B
        /// and C therefore gives A, B on the next line, a blank line, then C.
        /// </summary>
        static void LogDetails(string text, string FileName)
        {
            
            try
            {
                if (!File.Exists(Path.GetFullPath(FileName)))
                {
                    File.WriteAllText(Path.GetFullPath(FileName), text);
               }
                else
                {
                    using (StreamWriter sw = new StreamWriter(Path.GetFullPath(FileName), true))
                    {
                        sw.WriteLine(Environment.NewLine + text);
                    }
                }
                
            }
            catch (Exception) 
            {
                // Any failure, such as a bad or null file name, prints a message and sets the
                // shared failure flag instead of throwing.
                Console.WriteLine("Error:Can not open Log file....");
               GlobalVariable.SetCheckMessage(true);
            }
          
        }

        public static void EnterInLogFile(string message, Boolean IsError)
        {
            StringBuilder finalMessage = new StringBuilder();
            finalMessage.Append("Server IP is : " + Arguments.IP + ":" + Arguments.Port + Environment.NewLine);
            finalMessage.Append(message);
            if (IsError)
            {
                // IsIPV6 is tested before IsDNS, so it wins when both are set; the IPv6 and plain
                // IP branches write the same text here.
                if (GlobalVariable.IsIPV6)
                {
                    finalMessage.Append(Environment.NewLine + "Script failed for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), Arguments.LogFileName);
                }
                else if (GlobalVariable.IsDNS)
                {
                    finalMessage.Append(Environment.NewLine + "Script failed for DNS:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), Arguments.LogFileName);
                }
                else
                {
                    finalMessage.Append(Environment.NewLine + "Script failed for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), Arguments.LogFileName);
                }
            }
            else
            {
                if (GlobalVariable.IsIPV6)
                {
                    finalMessage.Append(Environment.NewLine + "Script succeeded for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), Arguments.LogFileName);
                }
                else if (GlobalVariable.IsDNS)
                {
                    finalMessage.Append(Environment.NewLine + "Script succeeded for DNS:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), Arguments.LogFileName);
                }
                else
                {
                    finalMessage.Append(Environment.NewLine + "Script succeeded for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), Arguments.LogFileName);
                }
            } 
        }

        public static void DefaultLog(string message, Boolean IsError)
        {
            StringBuilder finalMessage = new StringBuilder();
            finalMessage.Append("Server IP is : " + Arguments.IP + ":" + Arguments.Port + Environment.NewLine);
            finalMessage.Append(message);
            if (IsError)
            {
                // Chooses the default file by address type: TempIPV6 for IPv6, and ServerName for
                // DNS and every other case.
                if (GlobalVariable.IsIPV6)
                {
                    finalMessage.Append(Environment.NewLine + "Script failed for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), GlobalVariable.TempIPV6);
                }
                else if (GlobalVariable.IsDNS)
                {
                    finalMessage.Append(Environment.NewLine + "Script failed for DNS:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), GlobalVariable.ServerName);
                }
                else
                {
                    finalMessage.Append(Environment.NewLine + "Script failed for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), GlobalVariable.ServerName);
                }
            }
            else
            {
                if (GlobalVariable.IsIPV6)
                {
                    finalMessage.Append(Environment.NewLine + "Script succeeded for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), GlobalVariable.TempIPV6);
                }
                else if (GlobalVariable.IsDNS)
                {
                    finalMessage.Append(Environment.NewLine + "Script succeeded for DNS:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), GlobalVariable.ServerName);
                }
                else
                {
                    finalMessage.Append(Environment.NewLine + "Script succeeded for IP:" + Arguments.IP + ":" + Arguments.Port);
                    LogDetails(finalMessage.ToString(), GlobalVariable.ServerName);
                }
            }      
        }

    }
}
