/*
 * Downloads a URL's body into memory and either saves it to a file or decodes it as UTF-8 text. It
 * also posts UTF-8 JSON and checks a yearly mail log for an invoice line. The two download methods
 * raise the shared static bytesDownloaded event with progress as they read. Each method catches
 * every exception and reports failure through its return value, passing the message out where a
 * parameter for it exists.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace TCPServer
{
    /// <summary>
    /// Web data operation
    /// </summary>
    class webdata
    {
        /// <summary>
        /// Static, so every subscriber receives progress from all downloads. Each download passes
        /// one ByteArgs instance that it keeps changing, so a handler holding the object sees later
        /// values.
        /// </summary>
        public static event BytesDownloadedEventHandler bytesDownloaded;
        /// <summary>
        /// URL and file are joined to form the request, and targetFolder and file to form the
        /// output path, so each prefix needs its own trailing separator.
        /// </summary>
        public static bool downloadFromWeb(string URL, string file, string targetFolder)
        {
            try
            {
                byte[] html = new byte[] { 0 };

                WebResponse wr1 = WebRequest.Create((URL + file)).GetResponse();
                Stream objStream1 = wr1.GetResponseStream();
                byte[] bufferString = new byte[1024];

                // Total is the response's reported content length cast to int, and the progress
                // events pass it unchanged.
                int total = (int)wr1.ContentLength;
                ByteArgs args = new ByteArgs();
                args.downloaded = 0;
                args.total = total;
                if (bytesDownloaded != null)
                {
                    // Progress comes as one event with zero bytes, one per chunk with the running
                    // count, and one at end of stream with downloaded set to total. For a
                    // 2500-byte body where each read fills the 1024-byte buffer, the counts are 0,
                    // 1024, 2048, 2500, 2500.
                    bytesDownloaded(args);
                }

                MemoryStream byteStream = new MemoryStream();
                while (true)
                {
                    int bytesRead = objStream1.Read(bufferString, 0, bufferString.Length);
                    if (bytesRead == 0)
                    {
                        args.downloaded = total;
                        args.total = total;
                        if (bytesDownloaded != null)
                        {
                            bytesDownloaded(args);
                        }
                        break;
                    }
                    else
                    {
                        byteStream.Write(bufferString, 0, bytesRead);
                        args.downloaded += bytesRead;
                        args.total = total;
                        if (bytesDownloaded != null)
                        {
                            bytesDownloaded(args);
                        }
                    }
                }

                html = byteStream.ToArray();
                objStream1.Close();
                byteStream.Close();
                // FileMode.Create overwrites an existing file of the same name.
                FileStream wf = new FileStream(targetFolder + file, FileMode.Create);
                wf.Write(html, 0, html.Length);
                wf.Close();
                return true;
            }
            catch (Exception)
            {
                // Any failure, from the request through the file write, yields false with no
                // detail.
                return false;
            }
        }
        /// <summary>
        /// read ftom URL into string reference
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="file"></param>
        /// <param name="srMsg"></param>
        /// <param name="strLc"></param>
        /// <returns></returns>

        public static bool ReadWebFileToString(string URL, string file, out string srMsg, out string strLc)
        {
            // Both outputs start empty. On failure srMsg receives the exception message, and on
            // success strLc receives the decoded body.
            srMsg = strLc= "";
            try
            {
                byte[] html = new byte[] { 0 };

                WebResponse wr1 = WebRequest.Create((URL + file)).GetResponse();
                Stream objStream1 = wr1.GetResponseStream();
                byte[] bufferString = new byte[1024];

                int total = (int)wr1.ContentLength;
                ByteArgs args = new ByteArgs();
                args.downloaded = 0;
                args.total = total;
                if (bytesDownloaded != null)
                {
                    bytesDownloaded(args);
                }

                MemoryStream byteStream = new MemoryStream();
                while (true)
                {
                    int bytesRead = objStream1.Read(bufferString, 0, bufferString.Length);
                    if (bytesRead == 0)
                    {
                        args.downloaded = total;
                        args.total = total;
                        if (bytesDownloaded != null)
                        {
                            bytesDownloaded(args);
                        }
                        break;
                    }
                    else
                    {
                        byteStream.Write(bufferString, 0, bytesRead);
                        args.downloaded += bytesRead;
                        args.total = total;
                        if (bytesDownloaded != null)
                        {
                            bytesDownloaded(args);
                        }
                    }
                }

                html = byteStream.ToArray();
                objStream1.Close();
                byteStream.Close();
                //converting the html byte array into a string.
                strLc = Encoding.UTF8.GetString(html);
                return true;
            }
            catch (Exception ee)
            {
                srMsg = ee.Message;
                return false;
            }
        }

        /// <summary>
        /// write file from string
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="file"></param>
        /// <param name="strText"></param>
        /// <param name="srMsg"></param>
        /// <returns></returns>
        public static bool WriteWebFileFromString(string URL, string file, string strText, out string srMsg)
        {
            srMsg = "";
            try
            {
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(URL + file);
                wr.Method = "POST";

                // convert string to bytes
                byte[] postBytes = Encoding.UTF8.GetBytes(strText);

                // The body is sent as UTF-8 JSON, with its length set from the encoded byte count
                // rather than the string length.
                wr.ContentType = "application/json; charset=utf-8";
                wr.ContentLength = postBytes.Length;

                // write data stream
                Stream reqStream = wr.GetRequestStream();
                reqStream.Write(postBytes, 0, postBytes.Length);
                reqStream.Close();

                // get response in encoded form
                WebResponse response = wr.GetResponse();
                Stream respStream = response.GetResponseStream();
                StreamReader respReader = new StreamReader(respStream);

                // The response body is read to the end before the streams are closed. True means
                // the request completed without an exception.
                HttpUtility.UrlDecode(respReader.ReadToEnd());

                respReader.Close();
                respStream.Close();
                response.Close();
                return true;
            }
            catch(Exception ee)
            {
                srMsg = ee.Message;
                return false;
            }
        }

        /// <summary>
        /// Read Last Row From a Web Mail
        /// </summary>
        /// <param name="sFaktura"></param>
        /// <param name="sGodina"></param>
        /// <param name="iRedToRead"></param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        public static int ReadWebMailLog(string sFaktura, string sGodina, int iRedToRead, out string sMsg)
        {
            // Return codes: 0 when the log cannot be downloaded, 1 when it downloads but no match
            // is found in the scanned lines, 2 when a matching line lacks the sent marker near its
            // start, and 4 when it has it.
            sMsg = "";
            int n = 0;
            string sMailContent = string.Empty;
            string sSend = "Faktura Sent: ->";
            string sFileMailName = string.Format("Mail{0}.txt", sGodina);
            string uri = "http://www.pos-vendor.example/AutoPdfMail/ARHIVA/" + sFileMailName;
            // Only the first space-separated token of sFaktura is searched for, so text after the
            // first space is ignored.
            string sFindName = (sFaktura.Split(' '))[0].Trim();
            try
            {
                using (WebClient client = new WebClient())
                {
                    sMailContent = client.DownloadString(uri);
                    n = 1;
                }
            }
            catch (Exception ee)
            {
                n = 0;
                sMsg = ee.Message;
            }

            if (n == 1)
            {
                string sFindLine = string.Empty;
                string[] words = sMailContent.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                int iWR = words.Length - 1;
                int iCount = 0;
                for (int i = iWR; i >= 0; i--)
                {
                    iCount++;
                    if (iCount > iRedToRead)
                        break;

                    if (words[i].IndexOf(sFindName) >= 0)
                    {
                        sFindLine = words[i];
                        n = 2;
                        break;
                    }
                }

                // The marker must appear within the first 37 characters of the found line;
                // Math.Min keeps the count inside shorter lines.
                if (n == 2 && sFindLine.IndexOf(sSend, 0, Math.Min(37, sFindLine.Length)) >= 0)
                {
                    n = 4;
                }

            }
            return n;
        }
    }
}
