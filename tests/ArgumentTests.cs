/*
 * Unit tests that call CheckArguments with a command line and then read the static Arguments
 * properties and GlobalVariable flags it leaves behind, plus a check of ErrorList.CheckError on
 * iLO replies. Because that state is static and shared by every case, each parse goes through
 * Parse, which resets it first. The command-line cases assert the expected results of the server
 * forms, variable and login substitution, and refused command lines, with
 * GlobalVariable.CheckMessage as the error flag.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DALVIRO.Tests
{
    // The rules the jobs rest on, run in the test's process: CheckArguments fills Arguments and GlobalVariable.
    public class ArgumentTests
    {
        /// <summary>
        /// Returns the script text that CheckArguments left in Arguments.Buffer. The literal
        /// argument "FILE" is replaced by the path of a fresh temporary file holding script, so
        /// each call reads its own copy.
        /// </summary>
        private static string Parse(string script, params string[] args)
        {
            // Static properties keep their values between calls, so every bool goes back to false
            // and every other property to null; without this a port or buffer from the case before
            // could leak into the next.
            foreach (var property in typeof(Arguments).GetProperties())
                property.SetValue(null, property.PropertyType == typeof(bool) ? (object)false : null);
            // Each GlobalVariable setter taking a bool, such as SetCheckMessage, is called with
            // false, so CheckMessage reports only this parse's errors.
            foreach (var setter in typeof(GlobalVariable).GetMethods().Where(m => m.Name.StartsWith("Set") && m.GetParameters()[0].ParameterType == typeof(bool)))
                setter.Invoke(null, new object[] { false });
            string file = Path.Combine(Runner.NewFolder(), "script.xml");
            File.WriteAllText(file, script);
            // The object is discarded; the results are read from the static classes that the
            // constructor fills.
            new CheckArguments(args.Select(a => a == "FILE" ? file : a).ToArray());
            return Arguments.Buffer;
        }

        [Fact]
        public void ServerFormsSetAddressPortAndKind()
        {
            // With no port given, 443 is expected, and the host is copied to ServerName.
            Parse(Runner.Script, "-s", "10.0.0.5", "-f", "FILE");
            Assert.Equal(new[] { "10.0.0.5", "443", "10.0.0.5" }, new[] { Arguments.IP, Arguments.Port, GlobalVariable.ServerName });
            Assert.True(GlobalVariable.IsIPV4 && !GlobalVariable.IsDNS && !GlobalVariable.IsIPV6);

            Parse(Runner.Script, "-s", "10.0.0.5:8443", "-f", "FILE");
            Assert.Equal(new[] { "10.0.0.5", "8443" }, new[] { Arguments.IP, Arguments.Port });

            Parse(Runner.Script, "-s", "ilo.example.com:444", "-f", "FILE");
            Assert.Equal(new[] { "ilo.example.com", "444", "ilo.example.com" }, new[] { Arguments.IP, Arguments.Port, GlobalVariable.ServerName });
            Assert.True(GlobalVariable.IsDNS && !GlobalVariable.IsIPV4);

            // A bracketed IPv6 address is expected to lose its brackets, and TempIPV6 to hold no
            // colon.
            Parse(Runner.Script, "-s", "[fe80::1]:8443", "-f", "FILE");
            Assert.Equal(new[] { "fe80::1", "8443" }, new[] { Arguments.IP, Arguments.Port });
            Assert.True(GlobalVariable.IsIPV6 && !GlobalVariable.IsDNS);
            Assert.DoesNotContain(":", GlobalVariable.TempIPV6);
            Assert.False(GlobalVariable.CheckMessage);
        }

        [Fact]
        public void SubstitutesVariablesAndOverridesLoginValues()
        {
            // Both LOGIN and ADD_USER carry USER_LOGIN and PASSWORD, but only the LOGIN element
            // should take -p's password; the %name% tokens come from -t's comma-separated
            // name=value pairs.
            string script = "<RIBCL VERSION=\"2.0\"><LOGIN USER_LOGIN=\"%user%\" PASSWORD=\"old\"><USER_INFO MODE=\"write\">" +
                            "<ADD_USER USER_LOGIN=\"%new%\" PASSWORD=\"keep\"/></USER_INFO></LOGIN></RIBCL>";
            string buffer = Parse(script, "-s", "10.0.0.5", "-f", "FILE", "-t", "user=admin,new=bob", "-p", "secret");
            Assert.Contains("<LOGIN USER_LOGIN=\"admin\" PASSWORD=\"secret\">", buffer);
            Assert.Contains("<ADD_USER USER_LOGIN=\"bob\" PASSWORD=\"keep\"/>", buffer);

            // -u alone replaces only the login name and leaves the script's password.
            buffer = Parse(script, "-s", "10.0.0.5", "-f", "FILE", "-u", "root");
            Assert.Contains("<LOGIN USER_LOGIN=\"root\" PASSWORD=\"old\">", buffer);
            Assert.False(GlobalVariable.CheckMessage);
        }

        [Fact]
        public void WrongCommandLinesAreRefused()
        {
            // Each line should set CheckMessage: an unknown option, -f with no value, -l together
            // with -n, no -f, no -s, and a -t pair with no '='.
            var wrong = new[]
            {
                new[] { "-z", "-s", "10.0.0.5", "-f", "FILE" },
                new[] { "-s", "10.0.0.5", "-f" },
                new[] { "-l", "x.log", "-n", "-s", "10.0.0.5", "-f", "FILE" },
                new[] { "-s", "10.0.0.5" },
                new[] { "-f", "FILE" },
                new[] { "-s", "10.0.0.5", "-f", "FILE", "-t", "user" },
            };
            foreach (string[] args in wrong)
            {
                Parse(Runner.Script, args);
                Assert.True(GlobalVariable.CheckMessage, string.Join(" ", args));
            }
            // -c needs no server, so -c with -f alone is accepted.
            Parse(Runner.Script, "-c", "-f", "FILE");
            Assert.False(GlobalVariable.CheckMessage);
        }

        [Fact]
        public void ErrorListTellsSuccessFromFailure()
        {
            var check = new ErrorList();
            // A single STATUS of 0x0000 passes. A later 0x005F response fails the whole reply even
            // after a passing one. Any text containing ERROR fails.
            Assert.True(check.CheckError("<RESPONSE\n    STATUS=\"0x0000\"\n    MESSAGE='No error'\n     />"));
            Assert.False(check.CheckError("<RESPONSE STATUS=\"0x0000\" MESSAGE='No error'/><RESPONSE\n    STATUS=\"0x005F\"\n    MESSAGE='Login failed.'\n     />"));
            Assert.False(check.CheckError("ERROR:Connection refused"));
        }
    }
}
