// Stand-in for an iLO management processor, a device that can't be had here: a plain program that
// lets DALVIRO's code run against it. HTTPS on 127.0.0.1 and ::1, one user name and password.
// POST /ribcl answers a 'No error' RESPONSE for each command inside LOGIN (it carries out none of them);
// POST /cgi-bin/uploadRibclFiles keeps a firmware image and answers with a RibclFlash cookie;
// it closes the connection, unread, on an upload larger than 32 MB, the size of its flash.
// Usage: mono iLO.exe PORT USER PASSWORD [--ilo2]   (--ilo2: answer as an iLO 2, without HTTP)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;

namespace iLO
{
    class Program
    {
        private static string user, password;
        private static bool ilo2;
        private static X509Certificate2 certificate;
        // The last image uploaded and the cookie that lets a script flash it
        private static readonly object upload = new object();
        private static readonly Random random = new Random();
        private static string cookie, imageName;
        private static int imageLength;
        private const int FlashSize = 32 << 20;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            user = args[1];
            password = args[2];
            ilo2 = args.Contains("--ilo2");
            certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iLO.pfx"), "iLO");
            foreach (IPAddress address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                TcpListener listener = new TcpListener(address, port);
                listener.Start();
                new Thread(() => { while (true) Serve(listener.AcceptTcpClient()); }).Start();
            }
            Console.WriteLine("iLO stand-in listening on port " + port + (ilo2 ? " as an iLO 2" : ""));
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    StringBuilder head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        int b = ssl.ReadByte();
                        if (b < 0)
                            return;
                        head.Append((char)b);
                    }
                    string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    foreach (string line in lines.Skip(1).Where(l => l.Contains(':')))
                        headers[line.Substring(0, line.IndexOf(':')).Trim().ToLower()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    int length = int.Parse(headers["content-length"]);
                    bool upload = lines[0].Contains(" /cgi-bin/uploadRibclFiles ");
                    if (upload && length > FlashSize)
                        return;
                    byte[] body = new byte[length];
                    for (int read = 0, n = 1; read < body.Length && n > 0; read += n)
                        n = ssl.Read(body, read, body.Length - read);
                    Console.WriteLine(lines[0] + " (" + body.Length + " bytes)");

                    string reply;
                    if (upload)
                        reply = Upload(headers, body);
                    else
                    {
                        reply = Ribcl(headers, Encoding.UTF8.GetString(body));
                        if (!ilo2)
                            reply = "HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nConnection: close\r\n\r\n" + reply;
                    }
                    byte[] data = Encoding.UTF8.GetBytes(reply);
                    ssl.Write(data, 0, data.Length);
                    ssl.Flush();
                    // Close after each reply; take what the client still sends, so that it reads the whole reply.
                    client.Client.Shutdown(SocketShutdown.Send);
                    client.ReceiveTimeout = 2000;
                    while (client.GetStream().Read(data, 0, data.Length) > 0) { }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine("iLO stand-in: " + exp.Message);
            }
        }

        // The multipart upload of FirmwareUpgrade: keeps the image's name and length, answers with a new cookie.
        private static string Upload(Dictionary<string, string> headers, byte[] body)
        {
            string boundary = headers["content-type"].Substring(headers["content-type"].IndexOf("boundary=") + 9);
            string text = Encoding.GetEncoding(28591).GetString(body);
            int part = text.IndexOf("name=\"fwimgfile\"");
            int name = text.IndexOf("filename=\"", part) + 10;
            int start = text.IndexOf("\r\n\r\n", part) + 4;
            lock (upload)
            {
                imageName = text.Substring(name, text.IndexOf('"', name) - name);
                imageLength = text.LastIndexOf("\r\n--" + boundary + "--") - start;
                cookie = new string(Enumerable.Range(0, 51).Select(i => "0123456789abcdef"[random.Next(16)]).ToArray());
                Console.WriteLine("Received " + imageName + " (" + imageLength + " bytes)");
                return "HTTP/1.1 200 OK\r\nSet-Cookie: RibclFlash=" + cookie + "; path=/\r\nConnection: close\r\n\r\n";
            }
        }

        private static string Ribcl(Dictionary<string, string> headers, string script)
        {
            XmlDocument document = new XmlDocument();
            try
            {
                document.LoadXml(script);
            }
            catch (XmlException exp)
            {
                return Response("0x0001", "Syntax error on line " + exp.LineNumber + ".");
            }
            XmlElement login = document.SelectSingleNode("//LOGIN") as XmlElement;
            if (login == null)
                return Response("0x0000", "No error");
            if (login.GetAttribute("USER_LOGIN") != user || login.GetAttribute("PASSWORD") != password)
                return Response("0x005F", "Login failed.");

            StringBuilder replies = new StringBuilder();
            foreach (XmlElement block in login.ChildNodes.OfType<XmlElement>())
            {
                // RIB_INFO, SERVER_INFO, USER_INFO... hold the commands
                IEnumerable<XmlElement> commands = block.Name.EndsWith("_INFO") ? block.ChildNodes.OfType<XmlElement>() : new[] { block };
                foreach (XmlElement command in commands)
                    replies.Append(command.Name.StartsWith("UPDATE_") && command.HasAttribute("IMAGE_LOCATION") ? Flash(headers, command) : Response("0x0000", "No error"));
            }
            return replies.ToString();
        }

        // UPDATE_RIB_FIRMWARE, UPDATE_LANG_PACK, UPDATE_FIRMWARE: flash the image uploaded with the cookie sent.
        private static string Flash(Dictionary<string, string> headers, XmlElement command)
        {
            string sent;
            headers.TryGetValue("cookie", out sent);
            lock (upload)
            {
                if (cookie == null || sent != "RibclFlash=" + cookie)
                    return Response("0x0001", "No firmware image was uploaded for this script.");
                if (command.GetAttribute("IMAGE_LENGTH") != imageLength.ToString())
                    return Response("0x0001", "IMAGE_LENGTH is not the length of the image uploaded.");
                // A real iLO writes the uploaded image to its flash memory; here the command only
                // needs the matching cookie and IMAGE_LENGTH, after which the image is merely
                // named on the console and the cookie cleared.
                Console.WriteLine(command.Name + ": flashed " + imageName + " (" + imageLength + " bytes)");
                cookie = null;
            }
            return Response("0x0000", "No error");
        }

        private static string Response(string status, string message)
        {
            return "<?xml version=\"1.0\"?>\r\n<RIBCL VERSION=\"2.23\">\r\n<RESPONSE\r\n    STATUS=\"" + status +
                   "\"\r\n    MESSAGE='" + message + "'\r\n     />\r\n</RIBCL>\r\n";
        }
    }
}
