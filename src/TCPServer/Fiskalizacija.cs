using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace TCPServer
{
    /// <summary>
    /// Fiscalization of a receipt with the fiscal service (CIS) at FiscalSettings.Targetlink. The POS
    /// sends the receipt as a tns:Racun element without ZastKod; the ZKI is added here, the request is
    /// signed (XML-DSig enveloped, exclusive c14n, RSA-SHA1) with the certificate
    /// AppSettings.PrivateCertName from the user's "My" store, and the signed answer gives the JIR.
    /// Results go to AppParams.
    /// </summary>
    public static class Fiskalizacija
    {
        private const string sNs = "http://www.apis-it.hr/fin/2012/types/f73";
        private const string sAction = "http://e-porezna.porezna-uprava.hr/fiskalizacija/2012/services/FiskalizacijaService/";

        public static void CreateXmlMesage(string sRacunXml)
        {
            // All four results are cleared first, so an early return never leaves the previous
            // receipt's ZKI, UUID or JIR behind.
            AppParams.sRetMsg = "";
            AppParams.sZki = "";
            AppParams.sUsd = "";
            AppParams.sJir = "";
            AppUtilities.ClearRacunParams();
            try
            {
                ReceiptHeaderData.Oib = Vrijednost(sRacunXml, "Oib");
                // Only the exact text "true" sets the flag; "1" or "True" reads as false.
                ReceiptHeaderData.USustPdv = Vrijednost(sRacunXml, "USustPdv") == "true";
                ReceiptHeaderData.DatVrijeme = Vrijednost(sRacunXml, "DatVrijeme");
                ReceiptHeaderData.OznSlijed = Vrijednost(sRacunXml, "OznSlijed");
                ReceiptFiles.BrOznRac = Vrijednost(sRacunXml, "BrOznRac");
                ReceiptFiles.OznPosPr = Vrijednost(sRacunXml, "OznPosPr");
                ReceiptFiles.OznNapUr = Vrijednost(sRacunXml, "OznNapUr");
                // Each tax group is copied as sent, and its item count goes to ReceiptParams. An
                // absent group gives an empty string and a count of 0.
                string sPdv = Grupa(sRacunXml, "Pdv", "Porez", out ReceiptParams.iPDV);
                string sPnp = Grupa(sRacunXml, "Pnp", "Porez", out ReceiptParams.iPP);
                string sOp = Grupa(sRacunXml, "OstaliPor", "Porez", out ReceiptParams.iOP);
                string sNak = Grupa(sRacunXml, "Naknade", "Naknada", out ReceiptParams.iNAK);
                ReceiptOptionalAmounts.IznosOslobPdv = AppUtilities.StrDec(Vrijednost(sRacunXml, "IznosOslobPdv"), 2);
                // An empty amount marks the element as not specified, so it is left out of the
                // request.
                ReceiptOptionalAmounts.IznosOslobPdvSpecified = ReceiptOptionalAmounts.IznosOslobPdv.Length > 0;
                ReceiptOptionalAmounts.IznosMarza = AppUtilities.StrDec(Vrijednost(sRacunXml, "IznosMarza"), 2);
                ReceiptOptionalAmounts.IznosMarzaSpecified = ReceiptOptionalAmounts.IznosMarza.Length > 0;
                ReceiptOptionalAmounts.IznosNePodlOpor = AppUtilities.StrDec(Vrijednost(sRacunXml, "IznosNePodlOpor"), 2);
                ReceiptOptionalAmounts.IznosNePodlOporSpecified = ReceiptOptionalAmounts.IznosNePodlOpor.Length > 0;
                ReceiptDetails.IznosUkupno = AppUtilities.StrDec(Vrijednost(sRacunXml, "IznosUkupno"), 2);
                ReceiptDetails.NacinPlac = Vrijednost(sRacunXml, "NacinPlac");
                ReceiptDetails.OibOper = Vrijednost(sRacunXml, "OibOper");
                ReceiptDetails.NakDost = Vrijednost(sRacunXml, "NakDost") == "true";
                ReceiptDetails.ParagonBrRac = Vrijednost(sRacunXml, "ParagonBrRac");
                ReceiptDetails.SpecNamj = Vrijednost(sRacunXml, "SpecNamj");

                // Both OIBs are checked before the certificate store is opened or anything is
                // signed.
                if (!AppUtilities.VerifyOIB(ReceiptHeaderData.Oib)) { AppParams.sRetMsg = "ERROR OIB: " + ReceiptHeaderData.Oib; return; }
                if (!AppUtilities.VerifyOIB(ReceiptDetails.OibOper)) { AppParams.sRetMsg = "ERROR OIB operatera: " + ReceiptDetails.OibOper; return; }
                X509Certificate2 cert = DohvatiCertifikat();
                if (cert == null) { AppParams.sRetMsg = "ERROR certifikat nije pronađen: " + AppSettings.PrivateCertName; return; }

                // The ZKI is built from the same strings that are written into tns:Racun below.
                ReceiptDetails.ZastKod = Zki(cert.GetRSAPrivateKey(), ReceiptHeaderData.Oib, ReceiptHeaderData.DatVrijeme, ReceiptFiles.BrOznRac,
                                             ReceiptFiles.OznPosPr, ReceiptFiles.OznNapUr, ReceiptDetails.IznosUkupno);
                AppParams.sZki = ReceiptDetails.ZastKod;
                // This string must end with exactly one "</tns:Racun>". The tip request inserts
                // its block by replacing that tag. ParagonBrRac and SpecNamj are written only when
                // non-empty.
                AppParams.sLastUnsignedRacunXml = "<tns:Racun>" + El("Oib", ReceiptHeaderData.Oib) + El("USustPdv", ReceiptHeaderData.USustPdv ? "true" : "false")
                    + El("DatVrijeme", ReceiptHeaderData.DatVrijeme) + El("OznSlijed", ReceiptHeaderData.OznSlijed)
                    + "<tns:BrRac>" + El("BrOznRac", ReceiptFiles.BrOznRac) + El("OznPosPr", ReceiptFiles.OznPosPr) + El("OznNapUr", ReceiptFiles.OznNapUr) + "</tns:BrRac>"
                    + sPdv + sPnp + sOp
                    + (ReceiptOptionalAmounts.IznosOslobPdvSpecified ? El("IznosOslobPdv", ReceiptOptionalAmounts.IznosOslobPdv) : "")
                    + (ReceiptOptionalAmounts.IznosMarzaSpecified ? El("IznosMarza", ReceiptOptionalAmounts.IznosMarza) : "")
                    + (ReceiptOptionalAmounts.IznosNePodlOporSpecified ? El("IznosNePodlOpor", ReceiptOptionalAmounts.IznosNePodlOpor) : "")
                    + sNak + El("IznosUkupno", ReceiptDetails.IznosUkupno) + El("NacinPlac", ReceiptDetails.NacinPlac)
                    + El("OibOper", ReceiptDetails.OibOper) + El("ZastKod", ReceiptDetails.ZastKod) + El("NakDost", ReceiptDetails.NakDost ? "true" : "false")
                    + (ReceiptDetails.ParagonBrRac.Length > 0 ? El("ParagonBrRac", ReceiptDetails.ParagonBrRac) : "")
                    + (ReceiptDetails.SpecNamj.Length > 0 ? El("SpecNamj", ReceiptDetails.SpecNamj) : "") + "</tns:Racun>";
                AppParams.sUsd = Guid.NewGuid().ToString();

                string sSoap = Potpisi("RacunZahtjev", AppParams.sUsd, AppParams.sLastUnsignedRacunXml, cert);
                // This is logged before sending, so the ZKI and UUID are on record even when the
                // service never answers.
                AppUtilities.TrcLogF("ZKI", AppParams.sUsd + " " + AppParams.sZki + " " + ReceiptFiles.BrOznRac + "/" + ReceiptFiles.OznPosPr + "/" + ReceiptFiles.OznNapUr);
                string sOdgovor;
                try
                {
                    // Posalji rethrows only a WebException that has no response. An HTTP error
                    // that carries a body comes back as an answer.
                    sOdgovor = Posalji(sSoap, "racuni");
                }
                catch (WebException ex)
                {
                    // No answer from the service: the receipt keeps its ZKI and UUID and is issued without a JIR.
                    AppParams.sRetMsg = "CIS nije odgovorio: " + ex.Message;
                    AppUtilities.TrcLogF("NOJ", AppParams.sUsd + " " + AppParams.sRetMsg);
                    return;
                }
                string sJir;
                // On false, Odgovor has already put the service's error in sRetMsg and sJir is
                // empty; the log line below still runs.
                if (Odgovor(sOdgovor, out sJir))
                {
                    AppParams.sJir = sJir;
                    AppParams.sRetMsg = "OK";
                }
                AppUtilities.TrcLogF("JIR", AppParams.sUsd + " " + sJir + " " + AppParams.sRetMsg);
            }
            catch (Exception ex)
            {
                // Parse, key and signing failures land here. sZki and sUsd keep whatever was set
                // before the failure.
                AppParams.sRetMsg = "ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Sends the tip (napojnica) for the last fiscalized receipt: the same tns:Racun with a
        /// tns:Napojnica block, in a NapojnicaZahtjev signed like the receipt.
        /// </summary>
        public static void CreateXmlNapojnicaFromLastRacun(decimal dIznosNapojnice, string sNacinPlac)
        {
            AppParams.sRetMsg = "";
            try
            {
                // This is filled by CreateXmlMesage only after the ZKI has been computed.
                if (AppParams.sLastUnsignedRacunXml.Length == 0) { AppParams.sRetMsg = "ERROR nema zadnjeg računa"; return; }
                X509Certificate2 cert = DohvatiCertifikat();
                if (cert == null) { AppParams.sRetMsg = "ERROR certifikat nije pronađen: " + AppSettings.PrivateCertName; return; }
                // Every value in the string went through El, which escapes '<'. The only
                // "</tns:Racun>" is the closing tag, so exactly one replacement happens and
                // Napojnica becomes the last child.
                string sRacun = AppParams.sLastUnsignedRacunXml.Replace("</tns:Racun>", "<tns:Napojnica>"
                    + El("iznosNapojnice", dIznosNapojnice.ToString("0.00", CultureInfo.InvariantCulture))
                    + El("nacinPlacanjaNapojnice", sNacinPlac) + "</tns:Napojnica></tns:Racun>");
                string sJir;
                // Each tip request gets its own message id. The returned JIR is not stored.
                if (Odgovor(Posalji(Potpisi("NapojnicaZahtjev", Guid.NewGuid().ToString(), sRacun, cert), "napojnice"), out sJir))
                {
                    AppParams.sRetMsg = "OK";
                }
                AppUtilities.TrcLogF("NAP", AppParams.sZki + " " + dIznosNapojnice.ToString(CultureInfo.InvariantCulture) + " " + AppParams.sRetMsg);
            }
            catch (Exception ex)
            {
                AppParams.sRetMsg = "ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// ZKI: RSA-SHA1 signature over OIB + date/time (dd.MM.yyyy HH:mm:ss) + receipt number +
        /// business premises + device + total, then the MD5 of the signature as 32 lowercase hex digits.
        /// </summary>
        private static string Zki(RSA rsa, string sOib, string sDatVrijeme, string sBrOznRac, string sOznPosPr, string sOznNapUr, string sIznosUkupno)
        {
            // Date "dd.MM.yyyyTHH:mm:ss" becomes "dd.MM.yyyy HH:mm:ss". The parts are joined with
            // no separators.
            string sMedju = sOib + sDatVrijeme.Replace('T', ' ') + sBrOznRac + sOznPosPr + sOznNapUr + sIznosUkupno;
            byte[] bPotpis = rsa.SignData(Encoding.UTF8.GetBytes(sMedju), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            // BitConverter gives upper-case pairs joined by '-', for example "0A-FF" becomes
            // "0aff". A 16-byte MD5 gives 32 characters.
            return BitConverter.ToString(MD5.Create().ComputeHash(bPotpis)).Replace("-", "").ToLowerInvariant();
        }

        private static string El(string sTag, string sValue)
        {
            // SecurityElement.Escape turns &, <, >, " and ' into entities, so a value cannot break
            // the markup.
            return "<tns:" + sTag + ">" + SecurityElement.Escape(sValue) + "</tns:" + sTag + ">";
        }

        private static string Vrijednost(string sXml, string sTag)
        {
            // A missing tag gives an empty string, which callers treat as absent.
            if (AppUtilities.PXml(sXml, "<tns:" + sTag + ">", "</tns:" + sTag + ">", "", "", 0))
            {
                return XmlState.sMid.Trim();
            }
            return "";
        }

        // A tax group copied as sent, with the number of its items.
        private static string Grupa(string sXml, string sTag, string sItem, out int iBroj)
        {
            iBroj = 0;
            string sGrupa = Vrijednost(sXml, sTag);
            if (sGrupa.Length == 0) { return ""; }
            int iMod = 0;
            // The first call passes 0 and later calls pass 1. The count is the number of
            // successful calls.
            while (AppUtilities.PXml(sGrupa, "<tns:" + sItem + ">", "</tns:" + sItem + ">", "", "", iMod))
            {
                iBroj++;
                iMod = 1;
            }
            // Vrijednost returns only the inner content, so the group tags are put back around it.
            return "<tns:" + sTag + ">" + sGrupa + "</tns:" + sTag + ">";
        }

        private static X509Certificate2 DohvatiCertifikat()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // With validOnly false, expired or unchained certificates also match.
                // FindBySubjectName matches on part of the subject, and the first match with a
                // private key is used.
                foreach (X509Certificate2 c in store.Certificates.Find(X509FindType.FindBySubjectName, AppSettings.PrivateCertName, false))
                {
                    if (c.HasPrivateKey) { return c; }
                }
            }
            finally
            {
                // The store is closed even when the return inside the loop leaves early.
                store.Close();
            }
            return null;
        }

        private static string Potpisi(string sZahtjev, string sIdPoruke, string sRacun, X509Certificate2 cert)
        {
            XmlDocument doc = new XmlDocument();
            // The text is kept exactly as built, so the digest covers the same content that
            // OuterXml sends.
            doc.PreserveWhitespace = true;
            // The Id here must match the "#signXmlId" reference below.
            doc.LoadXml("<tns:" + sZahtjev + " xmlns:tns=\"" + sNs + "\" Id=\"signXmlId\"><tns:Zaglavlje>" + El("IdPoruke", sIdPoruke)
                + El("DatumVrijeme", DateTime.Now.ToString("dd.MM.yyyy'T'HH:mm:ss", CultureInfo.InvariantCulture)) + "</tns:Zaglavlje>"
                + sRacun + "</tns:" + sZahtjev + ">");
            SignedXml sx = new SignedXml(doc);
            sx.SigningKey = cert.GetRSAPrivateKey();
            sx.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            sx.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            Reference r = new Reference("#signXmlId");
            r.DigestMethod = SignedXml.XmlDsigSHA1Url;
            // The enveloped transform leaves the Signature element out of the digest. That is why
            // it can be appended inside the signed element afterwards.
            r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            r.AddTransform(new XmlDsigExcC14NTransform());
            sx.AddReference(r);
            KeyInfoX509Data kd = new KeyInfoX509Data(cert);
            // The serial is hex and issuer-serial wants decimal. The leading "0" keeps a high
            // first digit from reading as negative: "FF" parses to -1, "0FF" to 255.
            kd.AddIssuerSerial(cert.Issuer, BigInteger.Parse("0" + cert.SerialNumber, NumberStyles.HexNumber).ToString());
            sx.KeyInfo = new KeyInfo();
            sx.KeyInfo.AddClause(kd);
            sx.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(sx.GetXml(), true));
            // The envelope is added after signing and lies outside the signed element.
            return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
                + doc.DocumentElement.OuterXml + "</soapenv:Body></soapenv:Envelope>";
        }

        // An HTTP error that carries an answer (the service's fault) is read like any answer.
        private static string Posalji(string sSoap, string sAkcija)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(FiscalSettings.Targetlink);
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            req.Headers.Add("SOAPAction", sAction + sAkcija);
            byte[] bBody = Encoding.UTF8.GetBytes(sSoap);
            // The length is the UTF-8 byte count, not the string length; "č" takes 2 bytes.
            req.ContentLength = bBody.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(bBody, 0, bBody.Length);
            }
            WebResponse resp;
            try
            {
                resp = req.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                resp = ex.Response;
            }
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Checks the answer's signature against the service certificate (when FiscalSettings.sCisRespon
        /// is "1") and reads the JIR; the service's errors go to AppParams.sRetMsg.
        /// </summary>
        private static bool Odgovor(string sOdgovor, out string sJir)
        {
            sJir = "";
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            // A body that is not XML throws here and ends in the caller's catch.
            doc.LoadXml(sOdgovor);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("tns", sNs);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            if (FiscalSettings.sCisRespon == "1")
            {
                XmlElement sig = (XmlElement)doc.SelectSingleNode("//ds:Signature", ns);
                SignedXml sx = new SignedXml(doc);
                if (sig != null) { sx.LoadXml(sig); }
                // With true, only the signature is verified against the file's certificate, not
                // that certificate's chain.
                if (sig == null || !sx.CheckSignature(new X509Certificate2(FiscalSettings.sAplCerPath), true))
                {
                    AppParams.sRetMsg = "ERROR potpis odgovora CIS-a nije ispravan";
                    return false;
                }
            }
            XmlNode greska = doc.SelectSingleNode("//tns:Greska", ns);
            if (greska != null)
            {
                AppParams.sRetMsg = "ERROR " + greska.SelectSingleNode("tns:SifraGreske", ns)?.InnerText + " " + greska.SelectSingleNode("tns:PorukaGreske", ns)?.InnerText;
                return false;
            }
            // The SOAP faultstring has no namespace, so it is matched unqualified. A tns:Greska is
            // checked first.
            XmlNode fault = doc.SelectSingleNode("//faultstring");
            if (fault != null)
            {
                AppParams.sRetMsg = "ERROR " + fault.InnerText;
                return false;
            }
            sJir = doc.SelectSingleNode("//tns:Jir", ns)?.InnerText ?? "";
            return true;
        }
    }
}
