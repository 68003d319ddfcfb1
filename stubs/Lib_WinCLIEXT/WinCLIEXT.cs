// Replacement for Lib_WinCLIEXT.dll, the iLO communication library that DALVIRO.exe loads by
// reflection. Written for this project from DALVIRO's calls, with only the members it calls:
// it talks to the iLO over TLS (SslStream on a TcpClient) and accepts any server certificate,
// since iLO certificates are self-signed.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace Lib_WinCLIEXT
{
    public class WinCLIEXT
    {
        private TcpClient client;
        private SslStream stream;

        // "true" for an iLO that answers in HTTP (iLO 3 and later), "false" for one that does not (iLO 2).
        public string DetectiLO(string ip, string port, string request)
        {
            try
            {
                Connect(ip, Convert.ToInt32(port));
                iLOSingleSend(request);
                return ReadAll().StartsWith("HTTP/") ? "true" : "false";
            }
            catch (AuthenticationException)
            {
                return "ERROR:Authentication failed.";
            }
            catch (Exception exp)
            {
                return "ERROR:" + exp.Message;
            }
            finally
            {
                DisConnect();
            }
        }

        public void Connect(string ip, int port)
        {
            client = new TcpClient(ip, port);
            stream = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true);
            stream.AuthenticateAsClient(ip, null, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
        }

        public void iLOSingleSend(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public void SendFWilo4(byte[] image, ref int err)
        {
            try
            {
                // In pieces: Mono's SslStream copies what is left of a buffer for each record it writes.
                for (int sent = 0; sent < image.Length; sent += 16384)
                    stream.Write(image, sent, Math.Min(16384, image.Length - sent));
                stream.Flush();
            }
            catch (Exception)
            {
                err = 1;
            }
        }

        // The reply, read until the server closes, into output.
        public void ReceiveFW(ref int numread, char[] output)
        {
            string reply = ReadAll();
            numread = Math.Min(reply.Length, output.Length);
            reply.CopyTo(0, output, 0, numread);
        }

        public void DisConnect()
        {
            if (stream != null)
                stream.Close();
            if (client != null)
                client.Close();
            stream = null;
            client = null;
        }

        // Sends the headers, then the commands joined by "\n", on a new connection; returns the reply's body.
        public string iLOMultipleSend(string[] commands, string[] headers, string ip, string port, bool firmware)
        {
            try
            {
                Connect(ip, Convert.ToInt32(port));
                foreach (string header in headers)
                    iLOSingleSend(header);
                iLOSingleSend(string.Join("\n", commands));
                string reply = ReadAll();
                int body = reply.IndexOf("\r\n\r\n");
                return body < 0 ? reply : reply.Substring(body + 4);
            }
            catch (Exception exp)
            {
                return "ERROR:" + exp.Message;
            }
            finally
            {
                DisConnect();
            }
        }

        private string ReadAll()
        {
            using (MemoryStream reply = new MemoryStream())
            {
                stream.CopyTo(reply);
                return Encoding.UTF8.GetString(reply.ToArray());
            }
        }
    }
}
