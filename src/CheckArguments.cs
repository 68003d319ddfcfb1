/*
 * Turns the command line into the static Arguments values and GlobalVariable flags: it reads the
 * script file, fills in %name% placeholders, overrides the LOGIN tag's credentials and classifies
 * the server address. Every failed check calls GlobalVariable.SetCheckMessage(true) and returns at
 * once, so later steps run only when earlier ones passed, and the outcome is reported only through
 * that flag. Placeholders are substituted before the LOGIN tag is searched, so a %name% inside the
 * tag is already replaced when -u and -p are applied. A script that updates firmware also gets its
 * image size and a multipart boundary recorded, except in syntax-check mode.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace DALVIRO
{
    class CheckArguments
    {
        /// <summary>
        /// Parses the command line into Arguments; sets CheckMessage when it is wrong
        /// </summary>
        /// <param name="args">Command line arguments</param>
        public CheckArguments(string[] args)
        {
            // server, user, password and pairs stay null unless their option is given; a null user
            // or password leaves the LOGIN tag's value as written.
            string server = null, user = null, password = null, pairs = null;
            for (int i = 0; i < args.Length; i++)
            {
                // Options that take a value match only when one follows, so a trailing "-s" with
                // nothing after it falls to the else branch and is rejected like an unknown
                // option.
                if (args[i] == "-v")
                    Arguments.Verbose = true;
                else if (args[i] == "-c")
                    Arguments.syntax = true;
                else if (args[i] == "-n")
                    Arguments.No_Log = true;
                else if (i + 1 < args.Length && args[i] == "-s")
                    server = args[++i];
                else if (i + 1 < args.Length && args[i] == "-l")
                {
                    Arguments.Log = true;
                    Arguments.LogFileName = args[++i];
                }
                else if (i + 1 < args.Length && args[i] == "-f")
                    Arguments.FileName = args[++i];
                else if (i + 1 < args.Length && args[i] == "-u")
                    user = args[++i];
                else if (i + 1 < args.Length && args[i] == "-p")
                    password = args[++i];
                else if (i + 1 < args.Length && args[i] == "-t")
                    pairs = args[++i];
                else
                {
                    // Any unrecognized token stops parsing here, before the file is read.
                    GlobalVariable.SetCheckMessage(true);
                    return;
                }
            }
            // -f is always required, and -l together with -n is refused; a server is needed only
            // without -c, so "-c -f a.xml" passes without -s.
            if ((Arguments.Log && Arguments.No_Log) || Arguments.FileName == null || (server == null && !Arguments.syntax))
            {
                GlobalVariable.SetCheckMessage(true);
                return;
            }
            if (server != null)
            {
                SetServer(server);
            }
            try
            {
                // A missing or unreadable file prints the exception's message and fails the
                // arguments.
                Arguments.Buffer = File.ReadAllText(Arguments.FileName);
            }
            catch (Exception exp)
            {
                Console.WriteLine("\nERROR:" + exp.Message);
                GlobalVariable.SetCheckMessage(true);
                return;
            }

            // Substitute %name% by its value
            if (pairs != null)
            {
                foreach (string pair in pairs.Split(','))
                {
                    // Only the first '=' splits a pair, so "key=a=b" replaces %key% with "a=b"; a
                    // pair with no '=' fails the whole command line. Pairs apply in order, so a
                    // value containing %other% is still replaced by a later pair for other.
                    int equal = pair.IndexOf('=');
                    if (equal < 0)
                    {
                        GlobalVariable.SetCheckMessage(true);
                        return;
                    }
                    Arguments.Buffer = Arguments.Buffer.Replace("%" + pair.Substring(0, equal) + "%", pair.Substring(equal + 1));
                }
            }

            // Command line user name and password override those of the LOGIN tag
            Match login = Regex.Match(Arguments.Buffer, "<LOGIN\\b[^>]*>");
            if (!login.Success)
            {
                GlobalVariable.SetNoLoginTag(true);
                GlobalVariable.SetCheckMessage(true);
                return;
            }
            // The user name is applied first, then the password, each only when given on the
            // command line.
            string tag = ReplaceValue(ReplaceValue(login.Value, "USER_LOGIN", user), "PASSWORD", password);
            // Only the first LOGIN tag is rewritten; the text before and after it is spliced back
            // unchanged.
            Arguments.Buffer = Arguments.Buffer.Substring(0, login.Index) + tag + Arguments.Buffer.Substring(login.Index + login.Length);

            if (!Arguments.syntax && Regex.IsMatch(Arguments.Buffer, "UPDATE_RIB_FIRMWARE|UPDATE_LANG_PACK|UPDATE_FIRMWARE"))
            {
                GlobalVariable.SetUpgradeFW(true);
                // The quoted IMAGE_LOCATION value names the local image whose byte length is
                // recorded next.
                GlobalVariable.SetFirmWareFile(Regex.Match(Arguments.Buffer, "IMAGE_LOCATION\\s*=\\s*\"([^\"]*)\"").Groups[1].Value);
                // The "N" format gives 32 hex digits without hyphens.
                GlobalVariable.SetBoundary("------------" + Guid.NewGuid().ToString("N"));
                try
                {
                    GlobalVariable.SetFirmwareSize((int)new FileInfo(GlobalVariable.FirmWareFile).Length);
                }
                catch (Exception exp)
                {
                    GlobalVariable.Message = "ERROR: Unable to read the firmware image '" + GlobalVariable.FirmWareFile + "': " + exp.Message;
                    Console.WriteLine("\n" + GlobalVariable.Message);
                    // Being the last step, a failure here only sets the flag and needs no return.
                    GlobalVariable.SetCheckMessage(true);
                }
            }
        }

        // -s server|ip[:port], an IPv6 address may be written in brackets; port 443 when none
        private static void SetServer(string server)
        {
            // Examples: "ilo:8443" gives host "ilo" and port "8443"; "[fe80::1]:444" gives
            // "fe80::1" and "444"; a bare "fe80::1" has more than one colon, so it is kept whole
            // with port 443.
            string host = server;
            Arguments.Port = "443";
            int colon = server.LastIndexOf(':');
            if (server.StartsWith("["))
            {
                int bracket = server.IndexOf(']');
                host = server.Substring(1, bracket - 1);
                // A bracketed address with no colon after the ']' keeps port 443.
                if (colon > bracket)
                    Arguments.Port = server.Substring(colon + 1);
            }
            else if (colon >= 0 && colon == server.IndexOf(':'))
            {
                host = server.Substring(0, colon);
                Arguments.Port = server.Substring(colon + 1);
            }
            Arguments.IP = host;
            GlobalVariable.SetServerName(host);

            IPAddress address;
            // A host that doesn't parse as an address is flagged for DNS lookup; an IPv6 address
            // also gets a copy with ':' turned into '_', so "fe80::1" becomes "fe80__1".
            if (!IPAddress.TryParse(host, out address))
                GlobalVariable.SetDNS(true);
            else if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                GlobalVariable.SetIPV6(true);
                GlobalVariable.SetTempIPV6(host.Replace(':', '_'));
            }
            else
                GlobalVariable.SetIPV4(true);
        }

        // Replaces the value of the attribute name in tag when value is given
        private static string ReplaceValue(string tag, string name, string value)
        {
            if (value == null)
                return tag;
            // The attribute is rewritten only if present, in single or double quotes, and always
            // comes out double-quoted, so PASSWORD='old' becomes PASSWORD="new"; an absent
            // attribute is not added. Text returned by a MatchEvaluator is inserted literally, so
            // a '$' in a password is not read as a group reference.
            return Regex.Replace(tag, "\\b" + name + "\\s*=\\s*(\"[^\"]*\"|'[^']*')", match => name + "=\"" + value + "\"");
        }
    }
}
