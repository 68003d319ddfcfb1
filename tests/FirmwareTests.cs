/*
 * End-to-end tests that run DALVIRO.exe against the ILO fixture with one-command RIBCL scripts
 * naming a firmware or language image, then check the console output and the log file named after
 * the host. xUnit shares one ILO process across the class, but it builds a new class instance for
 * each test, so each test gets a new folder.
 */
using System;
using System.IO;
using Xunit;

namespace DALVIRO.Tests
{
    public class FirmwareTests : IClassFixture<ILO>
    {
        private readonly string server;
        private readonly string folder = Runner.NewFolder();

        public FirmwareTests(ILO ilo)
        {
            // Passing host:port makes the tool use the fixture's free port.
            server = "127.0.0.1:" + ilo.Port;
            // Both files get the same 4096 random bytes, so they differ only in extension; that
            // size is what the 'Sending image of size:4096' assertion expects.
            byte[] image = new byte[4096];
            new Random().NextBytes(image);
            File.WriteAllBytes(Path.Combine(folder, "fw.bin"), image);
            File.WriteAllBytes(Path.Combine(folder, "lang.lpk"), image);
        }

        /// <summary>
        /// Writes a script with the fixture's admin/secret login and the given command and image,
        /// runs the tool on it, and returns everything it printed.
        /// </summary>
        private string Flash(string command, string image)
        {
            File.WriteAllText(Path.Combine(folder, "flash.xml"), "<RIBCL VERSION=\"2.0\">\n<LOGIN USER_LOGIN=\"admin\" PASSWORD=\"secret\">\n<RIB_INFO MODE=\"write\">\n<" +
                              command + " IMAGE_LOCATION=\"" + image + "\"/>\n</RIB_INFO>\n</LOGIN>\n</RIBCL>\n");
            return Runner.Run(folder, "-s", server, "-f", "flash.xml");
        }

        [Fact]
        public void UploadsAndFlashesImages()
        {
            string output = Flash("UPDATE_RIB_FIRMWARE", "fw.bin");
            Assert.Contains("Firmware image is being sent ...", output);
            Assert.Contains("Sending image of size:4096", output);
            Assert.Contains("Script succeeded for IP:" + server, output);
            Assert.Contains("MESSAGE='No error'", File.ReadAllText(Path.Combine(folder, "127.0.0.1")));

            Assert.Contains("Script succeeded for IP:" + server, Flash("UPDATE_LANG_PACK", "lang.lpk"));
        }

        [Fact]
        public void ReportsWrongExtensionsAndMissingImages()
        {
            // The extension is checked for each command. A .lpk given to UPDATE_RIB_FIRMWARE and a
            // .bin given to UPDATE_LANG_PACK are both refused, and the script is reported as
            // failed.
            string output = Flash("UPDATE_RIB_FIRMWARE", "lang.lpk");
            Assert.Contains("ERROR: firmware image is not a .bin file", output);
            Assert.Contains("Script failed for IP:" + server, output);
            Assert.Contains("ERROR: Language image is not a .lpk file", Flash("UPDATE_LANG_PACK", "fw.bin"));

            // A missing image is expected to be named both on the console and in the log.
            output = Flash("UPDATE_FIRMWARE", "nothere.bin");
            Assert.Contains("ERROR: Unable to read the firmware image 'nothere.bin'", output);
            Assert.Contains("Script failed for IP:" + server, output);
            Assert.Contains("nothere.bin", File.ReadAllText(Path.Combine(folder, "127.0.0.1")));
        }

        [Fact]
        public void ReportsAnImageThatCouldNotBeSent()
        {
            // Larger than the stand-in's flash: it closes the connection while the image is sent.
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[33 << 20]);
            // 33 << 20 is 34,603,008 zero bytes. The run must end in failure, with the
            // could-not-send message in the log rather than a success.
            string output = Flash("UPDATE_RIB_FIRMWARE", "big.bin");
            Assert.Contains("Script failed for IP:" + server, output);
            Assert.Contains("ERROR:Could not send the firmware image file.", File.ReadAllText(Path.Combine(folder, "127.0.0.1")));
        }
    }
}
