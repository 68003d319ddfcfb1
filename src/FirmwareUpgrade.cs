/*
 * Uploads a firmware or language-pack image to the management processor, then submits the RIBCL
 * update script that refers to it. FirmUpgrade first rewrites the script so the image file name
 * carries an IMAGE_LENGTH attribute. It then opens a connection, sends a hand-built multipart POST
 * header, the image bytes and the closing boundary, and reads responses until a RibclFlash cookie
 * appears or the stream ends. After disconnecting, it sends the rewritten script as a new request
 * through iLOMultipleSend, adding the cookie header when one was found.
 * GlobalVariable.CheckMessage is checked after each network step, and a set flag makes the method
 * return "ERROR".
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
namespace DALVIRO
{
    class FirmwareUpgrade
    {  
        /// <summary>
        /// Declared byte count of the multipart body, set from the part lengths and then reduced by
        /// each part header as it is sent.
        /// </summary>
        private int fwsize;
        private enum State
        {
            WAIT_FOR_RESET,
            WAIT_FOR_READY,
            READY
        };
        
        /// <summary>
        /// GlobalVariable.FirmWareFile, FirmwareSize and Boundary must be set before the call. The
        /// method returns the RIBCL response text on success, and an error message or "ERROR" on
        /// failure.
        /// </summary>
        public string FirmUpgrade(String script)
        {
            
            String hostname = System.Net.Dns.GetHostName();
            // Replace puts this text in place of the file name, closing the name's quote and
            // adding the length. For file fw.bin of size 1000, the script text "fw.bin" becomes
            // "fw.bin" IMAGE_LENGTH="1000", which works only if the script quotes the name
            // directly after it.
            String fileWithLength = GlobalVariable.FirmWareFile + "\" IMAGE_LENGTH=\"" + GlobalVariable.FirmwareSize;
            List<string> commands = new List<string>();
            // Length of the most recently added command, later sent as the Content-length of the
            // RIBCL request.
            int clen = 0;
            string firmwaretempfile = script;
            // A RIB firmware update needs a file name containing .bin; any other name returns the
            // error before anything is opened or sent.
            if (script.Contains("UPDATE_RIB_FIRMWARE"))
            {
                if (GlobalVariable.FirmWareFile.Contains(".bin"))
                {
                    firmwaretempfile = firmwaretempfile.Replace(GlobalVariable.FirmWareFile, fileWithLength);
                    commands.Add(firmwaretempfile);
                    clen = firmwaretempfile.Length;
                }
                else
                {
                    string errormessage = "\nERROR: firmware image is not a .bin file.";
                    Console.WriteLine("\nERROR: firmware image is not a .bin file\n");
                    return errormessage;
                }
            }
            // Language packs need a name containing .lpk; this is a substring test, so the
            // extension does not have to end the name.
            if (script.Contains("UPDATE_LANG_PACK"))
            {
                if (GlobalVariable.FirmWareFile.Contains(".lpk"))
                {
                    firmwaretempfile=firmwaretempfile.Replace(GlobalVariable.FirmWareFile,fileWithLength);
                    commands.Add(firmwaretempfile);
                    clen = firmwaretempfile.Length;
                }
                else
                {
                    string errormessage = "\nERROR: Language image is not a .lpk file.";
                    Console.WriteLine("\nERROR: Language image is not a .lpk file\n");
                    return errormessage;
                }
                
            }
            // Plain firmware updates get the same rewrite with no extension check.
            if (script.Contains("UPDATE_FIRMWARE"))
            {
                firmwaretempfile = firmwaretempfile.Replace(GlobalVariable.FirmWareFile, fileWithLength);
                commands.Add(firmwaretempfile);
                clen = firmwaretempfile.Length;
            }
            // First multipart part, a field named fileType; the boundary string is sent right
            // after it, so this part has an empty body.
            String header = "--" + GlobalVariable.Boundary + "\r\nContent-Disposition: form-data; name=\"fileType\"\r\n\r\n";

            String boundary = "\r\n--" + GlobalVariable.Boundary + "\r\nContent-Disposition: form-data; name=\"fwimgfile\";filename=\"" + GlobalVariable.FirmWareFile + "\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            // Content-Length adds both part headers, the declared image size and the closing
            // boundary, which is Boundary.Length + 8 characters (two CRLFs and two pairs of
            // dashes). With a 10-character boundary, the closing line adds 18.
            fwsize = header.Length + boundary.Length + GlobalVariable.FirmwareSize + GlobalVariable.Boundary.Length + 8;
            // The Host header carries the local machine's name from Dns.GetHostName.
            String get = "POST /cgi-bin/uploadRibclFiles HTTP/1.1\r\n" +
                             "HOST: " + hostname + "\r\n" +
                             "TE: chunked\r\n" +
                             "Connection: close\r\n" +
                             "Content-Length: " + fwsize +
                             "\r\nContent-Type: multipart/form-data; boundary=" +
                             GlobalVariable.Boundary + "\r\n\r\n";
            //open the firmware file, read it in
            Console.WriteLine("\nFirmware image is being sent ...\n");      
            byte[] ImageArray;
            int filelen;
            // Reads the whole image into one buffer, which is passed to SendFWilo4 below.
            using (BinaryReader reader = new BinaryReader(File.Open(GlobalVariable.FirmWareFile, FileMode.Open, FileAccess.Read)))
            {
                filelen = (int)reader.BaseStream.Length;
                ImageArray = new byte[filelen];
                reader.Read(ImageArray, 0, filelen);
            }
            // Methods are invoked by name through CheckAssembly; this opens the connection that
            // the following sends use.
            CheckAssembly.GetMethodResult("Connect", new object[] { Arguments.IP, Convert.ToInt32(Arguments.Port) });
            CheckAssembly.GetMethodResult("iLOSingleSend", new object[] { get });
            CheckAssembly.GetMethodResult("iLOSingleSend", new object[] { header });
            fwsize -= header.Length;
            CheckAssembly.GetMethodResult("iLOSingleSend", new object[] { boundary });    
            fwsize -= boundary.Length;
            // The sends report failure through the shared flag rather than a return value, so the
            // flag is checked once the header parts are out.
            if (GlobalVariable.CheckMessage)
            {
                return "ERROR";
            }
            if (Arguments.Verbose)
            {
                Console.WriteLine("DALVIRO.exe Sending(" + get.Length + ")");
                Console.WriteLine(get);
                Console.WriteLine("DALVIRO.exe Sending(" + header.Length + ")");
                Console.WriteLine(header);
                Console.WriteLine("DALVIRO.exe Sending(" + boundary.Length + ")");
                Console.WriteLine(boundary);
            }
            int fwerr = 0;
            try
            {
                Trace.WriteLine("Sending image of size:" + ImageArray.Length);
                Console.WriteLine("Sending image of size:" + ImageArray.Length);
                // fwerr goes in an argument array so the callee's updated value can be read back
                // from sendArgs[1]; a value of 1 means the image was not sent.
                object[] sendArgs = new object[] { ImageArray, fwerr };
                CheckAssembly.GetMethodResult("SendFWilo4", sendArgs);
                fwerr = (int)sendArgs[1];
                if (fwerr == 1)
                {
                    String message = "\nERROR:Could not send the firmware image file.";
                    return message;
                }
                if (GlobalVariable.CheckMessage)
                {
                    return "ERROR";
                }
            }
            catch (Exception error)
            {
                // Any exception while sending drops the connection and sets the shared failure
                // flag before the exception text is returned.
                CheckAssembly.GetMethodResult("DisConnect", null);
                Console.WriteLine("Error:Unable to upload Firmware.");
                GlobalVariable.SetCheckMessage(true);
                return error.Message;
            }
            // Closing delimiter of the multipart body, the Boundary.Length + 8 characters counted
            // in Content-Length.
            String LastBoundary = "\r\n--" + GlobalVariable.Boundary + "--\r\n";
            CheckAssembly.GetMethodResult("iLOSingleSend", new object[] { LastBoundary });
            if (GlobalVariable.CheckMessage)
            {
                return "ERROR";
            }
            if (Arguments.Verbose)
            {
                Console.WriteLine("DALVIRO.exe Sending(" + LastBoundary.Length + ")");
                Console.WriteLine(LastBoundary);
                Console.WriteLine("\n----- Responses -----\n");
            }
            // Responses are read into a 20480-character buffer. The loop ends when a read returns
            // 0 or the cookie is found, and a negative count disconnects and returns an error.
            int numread = 0;
            char[] output = new char[20480];
            string cookie = string.Empty;
            bool res = true;
            while (res)
            {
                object[] receiveArgs = new object[] { numread, output };
                CheckAssembly.GetMethodResult("ReceiveFW", receiveArgs);
                numread = (int)receiveArgs[0];
                if (GlobalVariable.CheckMessage)
                {
                    return "ERROR";
                }
                if (numread == 0)
                {
                    res = false;
                }
                if (numread < 0)
                {
                    CheckAssembly.GetMethodResult("DisConnect", null);
                    return "MESSAGE='ERROR:Unable to to receive cookie from Firmware'";
                }
                // The full buffer, not just the numread characters, becomes the string that is
                // searched.
                String TempCookie = new string(output);
                Trace.WriteLine("TempCookie:" + TempCookie);
                String CookieString = "Set-Cookie: RibclFlash=";
                if (TempCookie.Contains(CookieString))
                {
                    int position = TempCookie.IndexOf(CookieString);
                    // Skipping 4 characters drops "Set-", so the kept text starts with "Cookie:
                    // RibclFlash=". It is then cut to 70 characters and given a CRLF, which makes
                    // it a request header line.
                    cookie = TempCookie.Substring(position + 4);
                    cookie = cookie.Substring(0, 70);
                    cookie = cookie + "\r\n";
                    Trace.WriteLine(cookie);
                    res = false;
                }
            }
            // The upload connection is closed before the script goes out; iLOMultipleSend is given
            // the address and port separately.
            CheckAssembly.GetMethodResult("DisConnect", null);
            string[] multicommand = commands.ToArray();
            String[] ribclHeader;
            // Without a cookie the RIBCL header has three parts; with one, the cookie line is
            // inserted as the second part.
            if (cookie.Length == 0)
            {
                ribclHeader = new String[3] { "POST /ribcl HTTP/1.1\r\nHOST: "+hostname+"\r\nTE: chunked\r\n", "Connection: Close\r\n", "Content-length: " + clen + "\r\n\r\n" };
                if (Arguments.Verbose)
                {
                    Console.WriteLine("\nUnable to receive the cookie sent by the firmware\n");
                }
            }
            else
            {
                ribclHeader = new String[4] { "POST /ribcl HTTP/1.1\r\nHOST: " + hostname + "\r\nTE: chunked\r\n", cookie, "Connection: Close\r\n", "Content-length: " + clen + "\r\n\r\n" };
                if (Arguments.Verbose)
                {
                    Console.WriteLine("\nReceived the Cookie:\n {0}\n\n", cookie);
                }
            }
            if (Arguments.Verbose)
            {
                StringBuilder sb = new StringBuilder();
                // Used only for display: totals the lengths of the header parts.
                int total = 0;
                for (int i = 0; i < ribclHeader.Length; i++)
                {
                    sb.Append(ribclHeader[i]);
                    total += ribclHeader[i].Length;
                }
                Console.WriteLine("DALVIRO.exe: Sending (" + total + ")");
                Console.WriteLine(sb.ToString());
            }
            if (Arguments.Verbose)
            {
                for (int i = 0; i < multicommand.Length; i++)
                {
                    Console.WriteLine("DALVIRO.exe: Sending (" + multicommand[i].Length + ")");
                    Console.WriteLine(multicommand[i] + "\n");
                }
            }
            // Sends each rewritten command under the RIBCL header; the text of the returned object
            // becomes the method's result.
            object result = CheckAssembly.GetMethodResult("iLOMultipleSend", new object[] { multicommand, ribclHeader, Arguments.IP, Arguments.Port, true });  //multi command send

            if (GlobalVariable.CheckMessage)
            {
                return "ERROR";
            }
            string getresult = result.ToString();
            return getresult;
        }
    }
}
