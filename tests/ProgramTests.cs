/*
 * Tests of DALVIRO.exe runs that need no iLO. They check the usage text printed with no arguments
 * or wrong ones, and the -c syntax check of script files, each in its own new folder.
 */
using System.IO;
using Xunit;

namespace DALVIRO.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void PrintsUsageWithoutArgumentsAndAfterWrongOnes()
        {
            string folder = Runner.NewFolder();
            string usage = Runner.Run(folder);
            Assert.Contains("Configuration Utility - DALVIRO.exe v", usage);
            Assert.Contains("Usage\nDALVIRO.exe -s", usage);
            // The invalid-arguments line is expected only after wrong arguments, not when there
            // are none.
            Assert.DoesNotContain("Invalid arguments passed.", usage);

            string wrong = Runner.Run(folder, "-z");
            Assert.Contains("Invalid arguments passed.", wrong);
            Assert.Contains("Usage\nDALVIRO.exe -s", wrong);
        }

        [Fact]
        public void ChecksScriptXmlWithoutConnecting()
        {
            string folder = Runner.NewFolder();
            File.WriteAllText(Path.Combine(folder, "good.xml"), Runner.Script);
            // Opening the self-closing tag leaves the XML unbalanced. nologin.xml is well-formed
            // but has no LOGIN element. Both must be reported as invalid.
            File.WriteAllText(Path.Combine(folder, "bad.xml"), Runner.Script.Replace("<GET_FW_VERSION/>", "<GET_FW_VERSION>"));
            File.WriteAllText(Path.Combine(folder, "nologin.xml"), "<RIBCL VERSION=\"2.0\"><RIB_INFO MODE=\"read\"><GET_FW_VERSION/></RIB_INFO></RIBCL>");

            Assert.Contains("good.xml is a valid XML file.", Runner.Run(folder, "-c", "-f", "good.xml"));
            // The check must leave no Buffer.xml in the working folder.
            Assert.False(File.Exists(Path.Combine(folder, "Buffer.xml")));
            Assert.Contains("bad.xml is a Invalid XML file.", Runner.Run(folder, "-c", "-f", "bad.xml"));
            Assert.Contains("nologin.xml is a Invalid XML file.", Runner.Run(folder, "-c", "-f", "nologin.xml"));
        }
    }
}
