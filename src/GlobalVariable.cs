/*
 * Holds process-wide settings and status as static properties, most with private setters so that
 * each change goes through its Set method. CheckMessage is a shared failure flag: code sets it on
 * an error, and later steps read it to stop early. The static constructor sets MAX_NAME_SIZE to 51
 * and CheckMessage, IsDNS and IsUpgradeFW to false. Every other property starts at its type's
 * default, null for strings and 0 or false otherwise.
 */
using System;

namespace DALVIRO
{
    static class GlobalVariable
    {
        /// <summary>
        /// Once true, it stays true until SetCheckMessage(false) is called.
        /// </summary>
        public static Boolean CheckMessage { get; private set; }
        static GlobalVariable()
        {
            CheckMessage = false;
            MAX_NAME_SIZE = 51;
            IsDNS = false;
            IsUpgradeFW = false;         
        }
        public static void SetCheckMessage(Boolean newBool)
        {
            CheckMessage = newBool;
        }
      
        public static String AppName { get; private set; }
        public static void SetAppName(string appname)
        {
            AppName = appname;
        }
        public static int MAX_NAME_SIZE { get; private set; }
        // Denotes whether the connection type is IPv6.
        public static bool IsIPV6 { get; private set; }
        public static void SetIPV6(bool value)
        {
            IsIPV6 = value;
        }
        public static bool IsIPV4 { get; private set; }
        public static void SetIPV4(bool value)
        {
            IsIPV4 = value;
        }

        public static bool IsDNS { get; private set; }
        public static void SetDNS(bool value)
        {
            IsDNS = value;
        }

        public static String ServerName { get;  private set; }
        public static void SetServerName(string value)
        {
            ServerName = value;
        }   
        public static bool IsUpgradeFW { get; private set; }
        public static void SetUpgradeFW(bool value)
        {
            IsUpgradeFW = value;
        }

        public static bool NoLoginTag { get; private set; }
        public static void SetNoLoginTag(bool value)
        {
            NoLoginTag = value;
        }

        public static String Boundary { get; private set; }
        public static void SetBoundary(string value)
        {
            Boundary = value;
        }
        public static int SendSize { get; private set; }
        public static void SetSendSize(int value)
        {
            SendSize = value;
        }
        public static String FirmWareFile { get; private set; }
        public static void SetFirmWareFile(string value)
        {
            FirmWareFile = value;
        }
        /// <summary>
        /// Set separately from FirmWareFile; the upload uses this value, not the file's measured
        /// length, for Content-Length and IMAGE_LENGTH.
        /// </summary>
        public static int FirmwareSize { get; private set; }
        public static void SetFirmwareSize(int value)
        {
            FirmwareSize = value;
        }
        public static String TempIPV6 { get; private set; }
        public static void SetTempIPV6(string value)
        {
            TempIPV6 = value;
        }
        /// <summary>
        /// Unlike the properties above, these three have public setters and are assigned directly.
        /// </summary>
        public static String Message { get; set; }
        public static bool CheckDLLPath { get; set; }
        public static String DLLPath { get; set; }
    }
}
