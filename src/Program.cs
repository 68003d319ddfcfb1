/*
 * Command-line entry point that sets the TLS protocols, works out the folder it runs from, and
 * resolves helper methods through CheckAssembly before it parses any arguments. On the sending
 * path it probes the target with a minimal XML POST and retries while the reply contains "ERROR".
 * It then either posts the script split by newline through the reflected multi-send method or
 * hands it to FirmwareUpgrade, and prints, logs and judges the reply. On the syntax-check path it
 * writes the script to a temporary file and validates it with the native Parser export. State is
 * shared through the static GlobalVariable and Arguments classes: GlobalVariable.CheckMessage is
 * read as an abort flag after each step that can fail, and GlobalVariable.Message carries the
 * reply to ErrorList, the console and Log.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace DALVIRO
{
    /// <summary>
    /// Holds the version banner constants, the native parser import, two environment checks used
    /// only for warnings, and Main, which drives the whole run.
    /// </summary>
    class Program
    {
        #region CONSTANTS
        /// <summary>
        /// Printed in the console header together with LOCFG_DATE and GlobalVariable.AppName.
        /// </summary>
        private const string LOCFG_VERSION = "6.0.0.0";
        private const string LOCFG_DATE = "11/30/2021";
        #endregion

        #region Parser Dll
        /// <summary>
        /// Checking whether the XML file is valid or not
        /// </summary>
        /// <param name="filePath">File name</param>
        /// <returns>0 for valid file, else 1</returns>
        [System.Runtime.InteropServices.DllImport("Parser.dll", EntryPoint = "Parser")]
        public static extern int Parser(System.Text.StringBuilder filePath);
        #endregion

        #region Check OS Version
        /// <summary>
        /// Determine if .NET 4.5 or newer is installed on the system.
        /// </summary>
        /// <returns>True if .NET 4.5 or higher is installed.</returns>
        public static bool IsNet45OrNewer()
        {
            // .NET 4.5 and newer write the release value REG_DWORD to 
            // the registry in: 
            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\Release.
            object releaseKey = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\", "Release", null);
            // Only the presence of the Release value is tested, not its number, so any value found
            // there counts as 4.5 or newer.
            if (releaseKey != null)
            {
                // Release value available if .NET 4.5 or newer is installed.
                return true;
            }
            // Reached when the value or its key is missing, since Registry.GetValue then yields
            // null.
            return false;
        }

        /// <summary>
        /// Determine if the host Windows OS is 7 or newer.
        /// </summary>
        /// <returns>True if Windows OS is Windows 7 or higher</returns>
        public static bool IsWindows7orNewer()
        {
            // Environment.OSVersion gives the version the process sees, and only Major and Minor
            // are compared below.
            OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;

            // Windows 7 reports 6.1, so for example 6.0 fails, while 6.1, 6.2 and 10.0 pass
            // through the first or second clause.
            if (vs.Major > 6 || (vs.Major == 6 && vs.Minor >= 1))
            {
                // Passed check, host OS is Windows 7 or higher.
                return true;
            }
            else
            {
                // Failed check, host OS is lower version than Windows 7.
                return false;
            }
        }
        #endregion

        #region Main
        /// <summary>
        /// Each early return below ends the run with no further output, so anything that must be
        /// shown has to be printed before the return.
        /// </summary>
        private static void Main(string[] args)
        {
            // Set TLS 1.0/1.1/1.2 protocols to be default
            try
            {
                // Both flags are ORed in so that TLS 1.1 and 1.2 are offered as well as 1.0 for
                // the connections made later through CheckAssembly.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // Failure here is not fatal: the run goes on with the framework's default
                // protocols, and later connection errors may then print the .NET and OS warnings.
                Trace.WriteLine("TLS 1.1/1.2 not supported");
            }

            #region GettingConfigPath
            // Full path of the running executable, trimmed below to its folder.
            string ConfPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Stays false unless the path ends in the executable name, so the later lookup can
            // tell whether DLLPath was set.
            GlobalVariable.CheckDLLPath = false;
            // A bare name with no folder part is left alone, and DLLPath is then not set.
            if (!(ConfPath == "DALVIRO.exe" || ConfPath == "DALVIRO"))
            {
                int exeIndex = ConfPath.LastIndexOf("DALVIRO.exe");
                int nameIndex = ConfPath.LastIndexOf("DALVIRO");
                int pathLen = ConfPath.Length;
                try
                {
                    // "DALVIRO.exe" is 11 characters, so the name must sit exactly at the end; for
                    // "C:\Tools\DALVIRO.exe" (20 characters) exeIndex is 9, which equals 20 - 11.
                    if (exeIndex == pathLen - 11 && exeIndex != -1)
                    {
                        // Keeps the folder with its trailing separator; in the example above the
                        // result is "C:\Tools\".
                        ConfPath = ConfPath.Substring(0, pathLen - 11);
                        GlobalVariable.DLLPath = ConfPath;
                        GlobalVariable.CheckDLLPath = true;
                    }
                    else if (nameIndex == pathLen - 7 && nameIndex != -1)
                    {
                        // Same rule for a name without extension, which is 7 characters long.
                        ConfPath = ConfPath.Substring(0, pathLen - 7);
                        GlobalVariable.DLLPath = ConfPath;
                        GlobalVariable.CheckDLLPath = true;
                    }
                }
                catch (Exception exp)
                {
                    // Any exception from the trimming sets the check message flag to false and
                    // stops the run before the assembly lookup.
                    Console.WriteLine(exp.Message);
                    GlobalVariable.SetCheckMessage(false);
                    return;
                }

            }
            #endregion

           #region Get Reference to Lib_WinCLIEXT.dll
           // Called with an empty method name and no arguments, before argument parsing; a set
           // CheckMessage afterwards ends the run silently.
           CheckAssembly.GetMethodResult("", null);
           if (GlobalVariable.CheckMessage)
           {
              return;
           }
           #endregion


            // Header for program
            Console.WriteLine("\r\nDRARORO Lights-Out Configuration Utility - " + GlobalVariable.AppName + " v" + LOCFG_VERSION + " dated " + LOCFG_DATE + "\r\n");
            Console.WriteLine("(c) 2013, 2021 Velvito Calmelix Enterprise Development LP\r\n\r\n");

            // ErrorList decides below whether the reply counts as success, and Message prints the
            // usage text for the wrong-argument cases.
            ErrorList ErrCheck = new ErrorList();
            Message msg = new Message();

            if (!GlobalVariable.CheckMessage)
            {
                // The constructor fills the static Arguments fields and may set CheckMessage,
                // which the next test reads.
                CheckArguments chk = new CheckArguments(args);

                if (!GlobalVariable.CheckMessage)
                {
                    // Arguments.syntax false means the script is sent to the target; true means it
                    // is only checked locally with Parser.
                    if (Arguments.syntax == false)
                   {
                       //**SENDING SIDE**
                        if (Arguments.Buffer != null)
                        {
                            // The local host name goes into the HOST header of both the probe and
                            // the script request.
                            string hostName = Dns.GetHostName();
                            // The probe body is an empty versioned root element, so it asks the
                            // target for nothing but its presence.
                            string detect_xml = "POST /ribcl HTTP/1.1\r\n" +  "HOST: " + hostName + "\r\n" +  "Content-length: 30" + "\r\n\r\n" + "<RIBCL VERSION=\"2.0\"></RIBCL>" + "\r\n";

                           // Detect iLO, return response from iLO.
                           Console.WriteLine("Detecting iLO....");
                           // The reply is cast to String just below, so a result that is not a
                           // string would throw here.
                           Object strDetect = CheckAssembly.GetMethodResult("DetectiLO",
                                                               Arguments.IP,
                                                               Arguments.Port, detect_xml);
                           if (GlobalVariable.CheckMessage)
                           {
                              return;
                           }
                           int count = 0;
                           String respError = (String)strDetect;

                           // An authentication failure is reported as an SSL failure and respError
                           // is cleared, so the retry loop is skipped for it.
                           if (respError.Contains("ERROR"))
                           {
                               if (respError.Contains("ERROR:Authentication failed."))
                               {
                                   // strDetect now holds this message, which is neither "true" nor
                                   // "false", so the run ends in the final else branch that logs
                                   // it.
                                   strDetect = "\nError: Failed to establish SSL connection with " + Arguments.IP;
                                   Console.WriteLine(strDetect.ToString());
                                   respError = string.Empty;
                               }
                               else
                               {
                                   // Retry connecting if there is ERROR in detecting iLO.
                                   Console.WriteLine("\nReconnecting to iLO. Please wait...");
                               }
                           }                           
                            // One initial probe plus at most three more, one second apart, so a
                            // target that keeps failing costs about 3 seconds of waiting.
                            while (respError.Contains("ERROR") && count < 3)
                            {
                                count++;
                                Thread.Sleep(TimeSpan.FromSeconds(1));
                                strDetect = CheckAssembly.GetMethodResult("DetectiLO",
                                                                Arguments.IP,
                                                                Arguments.Port, detect_xml);
                                respError = (String)strDetect;
                            }

                            // Analyze and suggest warnings to the supported .NET Framework and/or OS if iLO failed to connect
                            // Do not pass if OS is windows 7 or .NET 4.5+ not installed
                            if (count==3)
                            {
                                // Runs when count reached 3, that is, after all three retries were
                                // used; the last reply is printed before the environment warnings.
                                Console.WriteLine(respError);
                                bool net45OrNewer = IsNet45OrNewer();
                                bool win7orNewer = IsWindows7orNewer();
                                if (!net45OrNewer)
                                {
                                    Console.WriteLine("\nWarning! If enhanced security is enabled in iLO, you may need to upgrade your \n         .NET Framework to communicate with iLO.");
                                }
                                if (!win7orNewer)
                                {
                                    Console.WriteLine("Warning! Make sure the Operating System supports enhanced security protocols.");
                                }
                                if (!net45OrNewer || !win7orNewer)
                                {
                                    Console.WriteLine("For more information please see iLO documentation.");
                                }
                            }                           
                            // Continue executing script if no issue in connecting to iLO.
                            if (strDetect.Equals("true"))
                            {
                                // Shows the probe request itself, whose length counts the header
                                // and the body together.
                                if (Arguments.Verbose)
                                {
                                    Console.WriteLine("IP Address is : " + Arguments.IP + ":" + Arguments.Port);
                                    Console.WriteLine("DALVIRO.exe: Sending (" + detect_xml.Length + ")");
                                    Console.WriteLine(detect_xml);
                                }

                                // Get XML script to execute
                                string fwXml = Arguments.Buffer;
                                // The Content-length header uses the length of the whole script in
                                // characters, not the size of the split pieces.
                                int packetLength = fwXml.Length;
                                string headerContentLen = string.Empty;
                                // A firmware upgrade request goes to FirmwareUpgrade instead of
                                // the split-and-send path.
                                if (!GlobalVariable.IsUpgradeFW)
                                {

                                    // Header string to be added to XML
                                    string[] postString = new string[5] {
                                                                        "POST /ribcl HTTP/1.1\r\n",
                                                                        "HOST: "+hostName+"\r\n",
                                                                        "Transfer_Encoding: chunked\r\n",
                                                                        "Content-length: "+packetLength+"\r\n",
                                                                        "Connection: Close\r\n\r\n"
                                                                    };

                                    // Split XML script by newlines to simulate the report separation done by ILO
                                    string[] sendingHolder = fwXml.Split('\n');

                                    // Print XML script to execute if Verbose mode is ON
                                    if (Arguments.Verbose)
                                    {
                                        // The five header lines are joined and their lengths
                                        // summed, so the printed size is that of the header block
                                        // alone.
                                        StringBuilder headerPrintBuilder = new StringBuilder();
                                        int headerPrintLength = 0;
                                        for (int i = 0; i < postString.Length; i++)
                                        {
                                            headerPrintBuilder.Append(postString[i]);
                                            headerPrintLength += postString[i].Length;

                                        }
                                        Console.WriteLine("DALVIRO.exe: Sending (" + headerPrintLength + ")");
                                        Console.WriteLine(headerPrintBuilder.ToString());
                                        // Each piece is listed with its own length; pieces keep
                                        // any carriage return, since the split is on '\n' only.
                                        for (int j = 0; j < sendingHolder.Length; j++)
                                        {
                                            Console.WriteLine("DALVIRO.exe: Sending (" + sendingHolder[j].Length + ")");
                                            Console.WriteLine(sendingHolder[j] + "\n");
                                        }
                                    }

                                    // Call iLOMultipleSend method and get the response from iLO
                                   Object valReceive = CheckAssembly.GetMethodResult(
                                                      "iLOMultipleSend",
                                                      sendingHolder,
                                                      postString,
                                                      Arguments.IP,
                                                      Arguments.Port,
                                                      false);
                                    // ToString is used rather than a cast, so any returned object
                                    // is turned into text before it is tested for "ERROR".
                                    String valReceiveString = valReceive.ToString();
                                    
                                   if(valReceiveString.Contains("ERROR"))
                                   {
                                        Console.WriteLine("Unable to send script. Attempting to resend script...");
                                   }

                                   // Retry logic if script execution failed
                                   for (int i = 1; valReceiveString.Contains("ERROR") && i < 5; i++)
                                   {
                                       // Up to four retries five seconds apart follow the first
                                       // send, so the worst case adds about 20 seconds before
                                       // giving up.
                                       Thread.Sleep(TimeSpan.FromSeconds(5));
                                       Console.WriteLine("Retry attempt {0}...", i);
                                       valReceive = CheckAssembly.GetMethodResult("iLOMultipleSend",
                                                                     sendingHolder,
                                                                     postString,
                                                                     Arguments.IP,
                                                                     Arguments.Port,
                                                                     false);
                                       valReceiveString = valReceive.ToString();
                                   }

                                   // Stop script execution if script still fails after 4 retries
                                    if (valReceiveString.Contains("ERROR"))
                                    {
                                        // After all retries the raw reply is swapped for a fixed
                                        // message that still contains "ERROR", and that message is
                                        // what ErrorList judges and what gets logged.
                                        valReceive = "ERROR - Failed to send script after multiple attempts. Please retry after some time.";
                                    }
                                    // Checked only after the send and its retries, so an abort
                                    // raised inside the reflected call takes effect here, before
                                    // Message is overwritten.
                                    if (GlobalVariable.CheckMessage)
                                    {
                                       return;
                                    }
                                    // The reply becomes the shared message read by ErrorList, the
                                    // console output and Log.
                                    GlobalVariable.Message = valReceive.ToString();
                                }
                                else
                                {
                                    // Firmware upgrade / verify operation
                                    FirmwareUpgrade OBJFW = new FirmwareUpgrade();
                                    // FirmUpgrade returns the text that plays the same role as the
                                    // send reply in the checks below.
                                    GlobalVariable.Message = OBJFW.FirmUpgrade(fwXml);

                                }
                                // Check if there's any error and log stuff accordingly
                             if (!ErrCheck.CheckError(GlobalVariable.Message))
                               {
                                    // UTF-8 output is set before any reply text is printed, in
                                    // both the failure and the success branch.
                                    Console.OutputEncoding = Encoding.UTF8;
                                    if (Arguments.Verbose)
                                    {
                                        Console.WriteLine("DALVIRO.exe:" + " Received (" + GlobalVariable.Message.Length + ")" + "\n");
                                    }

                                    // Firmware runs do not print their reply here; only the log
                                    // and the final status line record them.
                                    if (!GlobalVariable.IsUpgradeFW)
                                    {
                                        // Print results on the console
                                        Console.WriteLine(GlobalVariable.Message);
                                    }


                                    // Log path check
                                    if (Arguments.No_Log == false)
                                    {
                                        // Log.EnterInLogFile is used when the Log option is set
                                        // and Log.DefaultLog otherwise; the true argument marks
                                        // this failure branch.
                                        if (Arguments.Log)
                                        {
                                            Log.EnterInLogFile(GlobalVariable.Message, true);
                                        }
                                        else
                                        {
                                            Log.DefaultLog(GlobalVariable.Message, true);
                                        }
                                    }
                                    // IsDNS only changes the wording; Arguments.IP is printed in
                                    // both cases.
                                    if (GlobalVariable.IsDNS == true)
                                    {
                                        Console.WriteLine("\nScript failed for DNS:" + Arguments.IP + ":" + Arguments.Port);
                                    }
                                    else
                                    {
                                        Console.WriteLine("\nScript failed for IP:" + Arguments.IP + ":" + Arguments.Port);
                                    }
                                }
                                else
                                {
                                    // Success branch, taken when ErrorList.CheckError returns
                                    // true; it logs with false, and it logs before printing the
                                    // reply.
                                    Console.OutputEncoding = Encoding.UTF8;
                                    if (Arguments.Verbose)
                                    {
                                        Console.WriteLine("DALVIRO.exe:" + " Receiving (" + GlobalVariable.Message.Length + ")" + Environment.NewLine);
                                    }
                                    // No_Log turns off both log targets at once.
                                    if (Arguments.No_Log == false)
                                    {
                                        if (Arguments.Log)
                                        {
                                            Log.EnterInLogFile(GlobalVariable.Message, false);
                                        }
                                        else
                                        {
                                            Log.DefaultLog(GlobalVariable.Message, false);
                                        }
                                    }
                                    if (!GlobalVariable.IsUpgradeFW)
                                    {
                                        Console.WriteLine(GlobalVariable.Message);
                                    }
                                    if (GlobalVariable.IsDNS == true)
                                    {
                                        Console.WriteLine("\nScript succeeded for DNS:" + Arguments.IP + ":" + Arguments.Port);
                                    }
                                    else
                                    {
                                        Console.WriteLine("\nScript succeeded for IP:" + Arguments.IP + ":" + Arguments.Port);
                                    }
                                }
                            }
                            else if (strDetect.Equals("false"))
                            {
                                // A "false" probe result means the detected device is not
                                // supported, and nothing is sent.
                                Console.WriteLine("ERROR:DALVIRO.exe does not support iLO 2.");
                            }
                            else
                            {
                                // log path check if exception is caused then log file will not be createdand if its not caused then the file will be created.
                                Log.DefaultLog(strDetect.ToString(), true);
                            }
                        }
                        else
                        {
                            // Sending needs a script in Arguments.Buffer; without one, the usage
                            // text follows.
                            Console.WriteLine("\nERROR:Invalid arguments passed.");
                            msg.DisplayMessage(GlobalVariable.AppName);
                        }
                    }
                    else
                    {
                        //RECEIVING SIDE
                        //Checking for checkargument class flag checkXML

                        StringBuilder path = new StringBuilder();
                        // The buffer is written to Buffer.xml in the current working directory, so
                        // an existing file of that name is overwritten.
                        if (Arguments.Buffer != null)
                        {
                            try
                            {
                                //Create a temp xml file from Arguments.Buffer
                                System.IO.File.WriteAllText(System.IO.Path.GetFullPath("Buffer.xml"), Arguments.Buffer);
                                // The full path of the temporary file is what the native parser
                                // receives.
                                path.Append(System.IO.Path.GetFullPath("Buffer.xml"));
                                // The DLL is loaded on this first call, which is why a missing
                                // Parser.dll shows up as DllNotFoundException below.
                                int result = Parser(path);
                                // Only 0 counts as valid; any other return value reports the file
                                // as invalid.
                                if (result == 0)
                                    Console.WriteLine(Arguments.FileName + " is a valid XML file.");
                                else
                                    Console.WriteLine(Arguments.FileName + " is a Invalid XML file.");
                                //Delete temp xml file.
                                System.IO.File.Delete(System.IO.Path.GetFullPath("Buffer.xml"));
                            }
                            catch (DllNotFoundException)
                            {
                                // An exception skips the delete above, so Buffer.xml can be left
                                // behind in the working directory.
                                Console.WriteLine("\nERROR:  Unable to locate 'Parser.dll'. Please place a copy of the .dll in the current working directory.  The .dll may be found in the directory the utility was extracted to.");
                                GlobalVariable.Message = "ERROR:  Unable to locate 'Parser.dll'. Please place a copy of the .dll in the current working directory.  The .dll may be found in the directory the utility was extracted to.";
                            }
                            catch (Exception exp)
                            {
                                Console.WriteLine("ERROR:" + exp.Message);
                                GlobalVariable.Message = "ERROR:" + exp.Message;
                            }
                        }
                        else
                        {
                            Console.WriteLine("\nInvalid arguments passed.");
                            msg.DisplayMessage(GlobalVariable.AppName);
                        }
                    }
                }
                else
                {
                    // Reached when CheckArguments set CheckMessage; for a firmware run the failure
                    // is logged with true and then reported like a failed script.
                    if (GlobalVariable.IsUpgradeFW)
                    {
                        if (Arguments.No_Log == false)
                        {
                            if (Arguments.Log)
                            {
                                Log.EnterInLogFile(GlobalVariable.Message, true);
                            }
                            else
                            {
                                Log.DefaultLog(GlobalVariable.Message, true);
                            }
                        }
                        if (GlobalVariable.IsDNS == true)
                        {
                            Console.WriteLine("\nScript failed for DNS:" + Arguments.IP + ":" + Arguments.Port);
                        }
                        else
                        {
                            Console.WriteLine("\nScript failed for IP:" + Arguments.IP + ":" + Arguments.Port);
                        }
                    }
                    else
                    {
                        // With no arguments the usage text is shown; NoLoginTag set gives a
                        // specific invalid-file message instead of the usage text.
                        if (args.Length == 0)
                            msg.DisplayMessage(GlobalVariable.AppName);
                        else if (GlobalVariable.NoLoginTag == true)
                        {
                            Console.WriteLine(Arguments.FileName + " is a Invalid XML file.");
                        }
                        else
                        {
                            Console.WriteLine("\nInvalid arguments passed.");
                            msg.DisplayMessage(GlobalVariable.AppName);
                        }
                    }
                }
            }
            else
            {
                // Reached when CheckMessage was already set before argument parsing, so only the
                // usage text or the invalid-argument message is printed.
                if (args.Length == 0)
                    msg.DisplayMessage(GlobalVariable.AppName);
                else
                {
                   Console.WriteLine("\nInvalid arguments passed.");
                    msg.DisplayMessage(GlobalVariable.AppName);
                }
            }
        }
        #endregion
    }
}
