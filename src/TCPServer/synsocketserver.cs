/*
 * Runs a blocking TCP server that serves one client at a time. StartListening accepts a
 * connection, reads UTF-8 text until the peer stops sending or the marker "<#O#>" appears, passes
 * the text before the marker to ProcessRequest, sends the reply through SendDataToClent and closes
 * the connection. ProcessRequest decrypts the payload, extracts a JSON object whose "request"
 * names a supported command, and dispatches to ping, order printing, receipt printing or
 * fiscalization. Every reply is a serialized status object. The static data_all holds the request
 * in progress so the exception handler can log it. Any exception other than a thread abort stops
 * the loop and restarts the application.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TCPServer.Server;
using TCPServer.Server.Classes;
using TCPServer.Services;

namespace TCPServer
{
    public class synsocketserver
    {
        /// <summary>
        /// Static, so it is shared by every instance; it is reset when each connection is accepted
        /// and set to null once the reply has been sent.
        /// </summary>
        public static string data_all;

        public synsocketserver()
        {
        }

        public void StartListening(IPAddress ip, int port)
        {
            byte[] bytes = new Byte[1024];
            // GetMaxCharCount sizes the char buffer so that the text decoded from one full
            // 1024-byte read always fits.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            string data = string.Empty;

            var host = Dns.GetHostEntry(Dns.GetHostName());
            IPAddress ipAddress = ip;
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, port);
            Socket listener = new Socket(ipAddress.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);

            try
            {
                listener.Bind(localEndPoint);
                // The backlog of 10 matters because each connection is served to completion before
                // the next Accept, so other clients wait in this queue.
                listener.Listen(10);

                while (true)
                {
                    var handler = listener.Accept();
                    data_all = string.Empty;
                    // A letter split between two reads is kept by the decoder for the next one.
                    Decoder utf8 = Encoding.UTF8.GetDecoder();
                    while (true)
                    {
                        // A return of 0 means the peer has stopped sending; the text gathered so
                        // far is then processed even without the end marker.
                        int bytesRec = handler.Receive(bytes);
                        if (bytesRec == 0)
                            break;

                        data = new string(chars, 0, utf8.GetChars(bytes, 0, bytesRec, chars, 0));
                        data_all += data;

                        data = "";
                        // The marker is searched in the whole accumulated text, so it is still
                        // found when it is split across two reads; cutting at it also drops
                        // anything received after it.
                        if (data_all.IndexOf("<#O#>") > -1)
                        {
                            int pos = -1;
                            pos = data_all.IndexOf("<#O#>");
                            data_all = data_all.Substring(0, pos);
                            break;
                        }
                    }
                    // An exception while processing or sending reaches the outer catch, which ends
                    // the accept loop for good.
                    string resp = ProcessRequest(data_all);

                    SendDataToClent(handler, resp);

                    data_all = null;
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();
                }
            }
            // Mono aborts the listener thread when the process exits; that is no fault to restart on.
            catch (Exception e) when (!(e is System.Threading.ThreadAbortException))
            {
                // data_all holds the partial or full request of the connection in progress, or
                // null if the failure came after its reply was sent; data holds the last decoded
                // chunk.
                AppUtilities.TrcLogA("DALL", data_all);
                AppUtilities.TrcLogA("PART", data);
                AppUtilities.TrcLogA("DERR", e.ToString());
                AppUtilities.RestartAppItself("Restarted by Exception");
            }
        }

        /// <summary>
        /// Turns one raw request into a JSON reply; each branch returns a serialized object whose
        /// Status is "1" on success and "0" on failure.
        /// </summary>
        private string ProcessRequest(string data_rec)
        {
            string data_r = string.Empty;
            string q_type = string.Empty;
            string error = string.Empty;

            string data_both = AppUtilities.DecriptRpl(data_rec);

            if (string.IsNullOrWhiteSpace(data_both))
            {
              var err0 = new BaseItem();
              err0.Status = "0";
              err0.Msg = "ERROR DecriptRpl returned empty payload";
              JavaScriptSerializer s0 = new JavaScriptSerializer();
              return s0.Serialize(err0);
            }

            // Extraction also checks the request name, so only supported commands reach the
            // dispatch below, and a failure is answered with the extraction error text.
            if (TryExtractKnownRequestJson(data_both, out data_r, out q_type, out error))
            {
              AppUtilities.TrcLogA("DRCV", string.Format("Server Receive JSON: {0}", data_r));
              AppUtilities.TrcLogA("RQST", string.Format("Request type: {0}", q_type));
            }
            else
            {
              AppUtilities.TrcLogA("ERROR", string.Format("ERROR extracting JSON: {0} | RAW: {1}", error, data_both));
              var err = new BaseItem();
              err.Status = "0";
              err.Msg = "ERROR extracting JSON: " + error;
              JavaScriptSerializer s = new JavaScriptSerializer();
              return s.Serialize(err);
            }

            // Dispatch tests for substrings of the whole JSON text, not of the request field
            // alone, so the first check whose text occurs anywhere in it wins and the order of
            // these blocks decides which handler runs.
            if (data_r.Contains("server_ping"))
            {
              var bas_ping = new BaseItem()
              {
                Status  = "1",
                Msg     = "OK"
              };
              JavaScriptSerializer s_ping = new JavaScriptSerializer();
              return s_ping.Serialize(bas_ping);
            }

            if (data_r.Contains(TCPCommands.CMD_REQUEST_PRINT_ORDER))
            {
                var bas = new BaseItem();
                NarudzbaItem lObj = new NarudzbaItem();
                try
                {
                    lObj = JsonConvert.DeserializeObject<NarudzbaItem>(data_r);
                }
                catch (Exception e)
                {
                    // Only this deserialization branch also writes the failure to the trace log;
                    // the receipt branch returns the same kind of reply without logging.
                    bas.Status = "0";
                    bas.Msg = "ERROR Deserialize Object" + e.Message;
                    AppUtilities.TrcLogA("ERRe", string.Format("ERROR sxception ??: {0}", bas.Msg));
                    return new JavaScriptSerializer().Serialize(bas);
                }

                var narSrv = new NarudzbaServices();
                // The service's boolean result maps directly to Status "1" or "0".
                if (narSrv.OnPrint(lObj.Sifra_blagajne, lObj.Stol, lObj.Operater, lObj.artikli))
                {
                    bas.Status = "1";
                    bas.Msg = "OK Printing Order";
                }
                else
                {
                    bas.Status = "0";
                    bas.Msg = "ERROR Printing Order";
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(bas);
            }

            if (data_r.Contains(TCPCommands.CMD_REQUEST_PRINT_RACUN))
            {
                var bas = new BaseItem();
                RacunItem lObj = new RacunItem();
                try
                {
                    lObj = JsonConvert.DeserializeObject<RacunItem>(data_r);
                }
                catch (Exception e)
                {
                    bas.Status = "0";
                    bas.Msg = "ERROR Deserialize Object" + e.Message;
                    return new JavaScriptSerializer().Serialize(bas);
                }

                var racSvr = new RacunServices();
                if (racSvr.OnPrint(lObj.Sifra_blagajne,
                                   lObj.Fiskalni_racun,
                                   lObj.Operater,
                                   lObj.lRows))
                {
                    bas.Status = "1";
                    bas.Msg = "OK";
                }
                else
                {
                    bas.Status = "0";
                    bas.Msg = "ERROR Printing Racun";
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(bas);
            }

            if (data_r.Contains(TCPCommands.CMD_REQUEST_FISK))
            {
                FiskalRetItem   bas     = new FiskalRetItem();
                FiskalItem      lObj    = new FiskalItem();
                string          xMlMsg  = string.Empty;

                try
                {
                  lObj    = JsonConvert.DeserializeObject<FiskalItem>(data_r);
                  xMlMsg  = lObj.data;
                }
                catch (Exception exp)
                {
                  bas.Msg     = "ERROR ZKI ??";
                  bas.Status  = "0";
                  bas.ZKI     = "";
                  bas.JIR     = "";
                  bas.UUID    = exp.Message;
                  JavaScriptSerializer s = new JavaScriptSerializer();
                  return s.Serialize(bas);
                }

                // Results come back through the static AppParams fields rather than a return
                // value, so they must be read right after this call and before any other call that
                // sets them.
                Fiskalizacija.CreateXmlMesage(xMlMsg);
                string stmp = AppParams.sRetMsg;
                // A return message starting with "ERROR" means the message could not be built; the
                // reply carries that text in the UUID field.
                if (stmp.StartsWith("ERROR"))
                {
                  bas.Msg     = "ERROR create Soap Message";
                  bas.Status  = "0";
                  bas.ZKI     = "";
                  bas.JIR     = "";
                  bas.UUID    = stmp;
                  JavaScriptSerializer serializerErr = new JavaScriptSerializer();
                  return serializerErr.Serialize(bas);
                }

                // Success needs sZki of exactly 32 characters and sUsd of exactly 36; for example,
                // a 32-character sZki with a 35-character sUsd sets iok to 0 and the reply carries
                // sRetMsg as its message.
                int iok = 1;

                if (AppParams.sZki.Length != 32)
                {
                    iok = 0;
                }
                if (AppParams.sUsd.Length != 36)
                {
                    iok = 0;
                }

                // A JIR of the wrong length does not fail the request: it is replaced by a notice
                // text that is returned as JIR on success, and because that text is not 36
                // characters long the tip step below is skipped.
                if (AppParams.sJir.Length != 36)
                {
                    AppParams.sJir = "      RAČUN JE IZDAN BEZ JIR-a";
                }

                if (iok == 0)
                {
                    bas.Status = "0";
                    bas.Msg = stmp;
                    bas.ZKI = "";
                    bas.JIR = "" ;
                    bas.UUID = "";
                }
                else
                {
                    bas.Status  = "1";
                    bas.Msg     = "OK";
                    bas.ZKI     = AppParams.sZki;
                    bas.JIR     = AppParams.sJir;
                    bas.UUID    = AppParams.sUsd;
                }

                bas.Is_napojnica = false;
                // The tip is sent only when JIR has 36 characters and the tip amount is positive,
                // even when iok is 0; a failure is only logged and leaves Status unchanged, and
                // Is_napojnica becomes true only on success.
                if (AppParams.sJir.Length == 36 && lObj.Iznos_napojnice > 0)
                {
                  Fiskalizacija.CreateXmlNapojnicaFromLastRacun(  lObj.Iznos_napojnice, 
                                                                  "K");
                  if (AppParams.sRetMsg.StartsWith("ERROR"))
                  {
                    AppUtilities.TrcLogA("ERRe", string.Format("ERROR sxception ??: {0}", AppParams.sRetMsg));
                  }
                  else
                  {
                    bas.Is_napojnica = true;
                  }
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(bas);
            }

            // Reached when none of the substring checks matched.
            var bas1 = new BaseItem();
            bas1.Msg = "Error command not found?";
            bas1.Status = "0";
            JavaScriptSerializer serializer1 = new JavaScriptSerializer();
            return serializer1.Serialize(bas1);
        }

        /// <summary>
        /// Writes a length header, then the bytes of TCPCommands.TYPE_CMD, then the UTF-8 body,
        /// with BitConverter numbers in the machine's byte order.
        /// </summary>
        private void SendDataToClent(Socket handler, string response)
        {
            AppUtilities.TrcLogA("DRET", string.Format("Message out: {0}", response));

            string telo = AppUtilities.EncriptRpl(response);

            // The header counts the characters of telo, which equals the number of body bytes sent
            // only while telo is ASCII; a character such as Č takes two bytes.
            byte[] data = BitConverter.GetBytes(telo.Length);
            byte[] okbyte = Encoding.UTF8.GetBytes(telo);

            handler.Send(data);

            data = BitConverter.GetBytes(TCPCommands.TYPE_CMD);
            handler.Send(data);
            handler.Send(okbyte);
        }

        /// <summary>
        /// Robust extraction of JSON object for known commands.
        /// </summary>
        private bool TryExtractKnownRequestJson(string raw, out string json, out string requestName, out string error)
        {
          // All three outputs start empty, so every false return leaves json and requestName empty
          // and only error set.
          json          = string.Empty;
          requestName   = string.Empty;
          error         = string.Empty;

          if (string.IsNullOrWhiteSpace(raw))
          {
            error = "Primljen je prazan payload";
            return false;
          }

          // Cleaning turns NUL and \x01 to \x03 into spaces, trims, then drops any other control
          // character except CR, LF and tab.
          try
          {
            // 1) Remove known trailing control chars first
            string cleaned = raw.Replace('\0', ' ').Replace('\x01', ' ').Replace('\x02', ' ').Replace('\x03', ' ').Trim();

            // 2) Remove invisible control characters that may remain at the end
            cleaned = new string(cleaned
              .Where(c => !char.IsControl(c) || c == '\r' || c == '\n' || c == '\t')
              .ToArray());

            // 3) Slice from first '{' to last '}'
            for (int start = 0; start < cleaned.Length; start++)
            {
              // Each '{' from the left is tried against each '}' from the right, so the longest
              // slice from the earliest brace is tried first and the first slice that parses and
              // names a supported request wins.
              if (cleaned[start] != '{') continue;

              for (int end = cleaned.Length - 1; end > start; end--)
              {
                if (cleaned[end] != '}') continue;

                string candidate = cleaned.Substring(start, end - start + 1).Trim();

                try
                {
                  var jObj   = JObject.Parse(candidate);
                  var reqTok = jObj["request"];
                  // A slice that parses but has no "request" field is skipped, and the next
                  // shorter slice is tried.
                  if (reqTok == null)
                    continue;

                  string reqName = reqTok.ToString();

                  // Accept requests we currently support
                  if (reqName.Equals("server_ping",           StringComparison.OrdinalIgnoreCase)
                   || reqName.Equals("server_print_order",    StringComparison.OrdinalIgnoreCase)
                   || reqName.Equals("server_fiskaliziraj",   StringComparison.OrdinalIgnoreCase)
                   || reqName.Equals("server_print_racun",    StringComparison.OrdinalIgnoreCase))
                  {
                    json        = candidate;
                    requestName = reqName;
                    return true;
                  }
                }
                catch
                {
                  // try next '}' candidate
                }
              }
            }

            // Reached when no slice qualifies, including text with no braces at all.
            error = "Nije pronađen valjan JSON za podržani request";
            return false;
          }
          catch (Exception ex)
          {
            // Catches failures outside the per-slice parsing, which has its own catch that moves
            // on to the next candidate.
            error = "Greška kod ekstrakcije JSON-a: " + ex.Message;
            return false;
          }
}
    }
}
