using System;

namespace DALVIRO
{
    // Values taken from the command line by CheckArguments
    static class Arguments
    {
        public static String IP { get; set; }
        public static String Port { get; set; }
        // Script text to send or check
        public static String Buffer { get; set; }
        public static String FileName { get; set; }
        public static String LogFileName { get; set; }
        public static bool Log { get; set; }
        public static bool No_Log { get; set; }
        public static bool Verbose { get; set; }
        public static bool syntax { get; set; }
    }
}
