using System;
using System.IO;
using System.Reflection;

namespace DALVIRO
{
    static class CheckAssembly
    {
        private const string LIBRARY = "Lib_WinCLIEXT.dll";
        // The one instance of the library: its calls share its connection.
        private static object library;

        /// <summary>
        /// Loads Lib_WinCLIEXT.dll on the first call; every other call invokes the named method of it.
        /// </summary>
        /// <param name="name">Method name</param>
        /// <param name="args">Arguments of the method</param>
        /// <returns>Result of the method, null on an error</returns>
        public static object GetMethodResult(string name, params object[] args)
        {
            if (library == null)
            {
                GlobalVariable.SetAppName(Path.GetFileName(Assembly.GetExecutingAssembly().Location));
                string path = GlobalVariable.CheckDLLPath ? GlobalVariable.DLLPath + LIBRARY : Path.GetFullPath(LIBRARY);
                try
                {
                    library = Assembly.LoadFrom(path).CreateInstance("Lib_WinCLIEXT.WinCLIEXT");
                }
                catch (Exception)
                {
                    Console.WriteLine("\nERROR:  Unable to locate '" + LIBRARY + "'. Please place a copy of the .dll in the directory of " + GlobalVariable.AppName + ".");
                    GlobalVariable.SetCheckMessage(true);
                }
                return null;
            }
            try
            {
                return library.GetType().GetMethod(name).Invoke(library, args);
            }
            catch (Exception exp)
            {
                Console.WriteLine("ERROR:" + (exp.InnerException ?? exp).Message);
                GlobalVariable.SetCheckMessage(true);
                return null;
            }
        }
    }
}
