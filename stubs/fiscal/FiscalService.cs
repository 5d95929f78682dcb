// Stand-in for the Croatian fiscal service (CIS), which can't be had here. Listens on 127.0.0.1,
// checks each signed RacunZahtjev / NapojnicaZahtjev (message fields, XML signature with the POS
// certificate, OIB of the certificate, ZKI recomputed with the POS key) and answers a signed
// RacunOdgovor with a new JIR, a NapojnicaOdgovor, or the service's error (Greske).
// Usage: mono FiscalService.exe <port> <pos.pfx> <service.pfx> <pfx password>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

class FiscalService
{
    const string Ns = "http://www.apis-it.hr/fin/2012/types/f73";
    static X509Certificate2 pos, service;
    static HashSet<string> issued = new HashSet<string>();  // ZKI of receipts that got a JIR

    static void Main(string[] a)
    {
        pos = new X509Certificate2(a[1], a[3], X509KeyStorageFlags.Exportable);
        service = new X509Certificate2(a[2], a[3], X509KeyStorageFlags.Exportable);
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + a[0] + "/");
        l.Start();
        Console.WriteLine("fiscal stand-in on 127.0.0.1:" + a[0]);
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            byte[] ans = Encoding.UTF8.GetBytes(Answer(body));
            c.Response.ContentType = "text/xml; charset=utf-8";
            c.Response.OutputStream.Write(ans, 0, ans.Length);
            c.Response.Close();
        }
    }

    static string Answer(string body)
    {
        string kind = "RacunOdgovor", id = "";
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(body);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("tns", Ns);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            XmlElement req = (XmlElement)doc.SelectSingleNode("//tns:RacunZahtjev|//tns:NapojnicaZahtjev", ns);
            if (req == null) return Error(kind, id, "s001", "Poruka nije u skladu s XML shemom: nema zahtjeva.");
            bool tip = req.LocalName == "NapojnicaZahtjev";
            if (tip) kind = "NapojnicaOdgovor";
            id = Text(req, ns, "tns:Zaglavlje/tns:IdPoruke");
            string[] need = { "tns:Zaglavlje/tns:IdPoruke", "tns:Zaglavlje/tns:DatumVrijeme", "tns:Racun/tns:Oib", "tns:Racun/tns:USustPdv",
                "tns:Racun/tns:DatVrijeme", "tns:Racun/tns:OznSlijed", "tns:Racun/tns:BrRac/tns:BrOznRac", "tns:Racun/tns:BrRac/tns:OznPosPr",
                "tns:Racun/tns:BrRac/tns:OznNapUr", "tns:Racun/tns:IznosUkupno", "tns:Racun/tns:NacinPlac", "tns:Racun/tns:OibOper",
                "tns:Racun/tns:ZastKod", "tns:Racun/tns:NakDost" };
            foreach (string n in need)
                if (Text(req, ns, n) == "") return Error(kind, id, "s001", "Poruka nije u skladu s XML shemom: nedostaje " + n + ".");
            if (tip && Text(req, ns, "tns:Racun/tns:Napojnica/tns:iznosNapojnice") == "")
                return Error(kind, id, "s001", "Poruka nije u skladu s XML shemom: nedostaje iznosNapojnice.");

            XmlElement sig = (XmlElement)req.SelectSingleNode("ds:Signature", ns);
            if (sig == null) return Error(kind, id, "s004", "Neispravan digitalni potpis.");
            SignedXml sx = new SignedXml(doc);
            sx.LoadXml(sig);
            if (sx.SignedInfo.References.Count != 1 || ((Reference)sx.SignedInfo.References[0]).Uri != "#" + req.GetAttribute("Id")
                || !sx.CheckSignature(pos, true))
                return Error(kind, id, "s004", "Neispravan digitalni potpis.");

            string oib = Text(req, ns, "tns:Racun/tns:Oib");
            if (!Regex.IsMatch(pos.Subject, "(?<!\\d)" + oib + "(?!\\d)"))
                return Error(kind, id, "s005", "OIB iz poruke zahtjeva nije jednak OIB-u iz certifikata.");

            string zki = Text(req, ns, "tns:Racun/tns:ZastKod");
            string medju = oib + Text(req, ns, "tns:Racun/tns:DatVrijeme").Replace('T', ' ') + Text(req, ns, "tns:Racun/tns:BrRac/tns:BrOznRac")
                + Text(req, ns, "tns:Racun/tns:BrRac/tns:OznPosPr") + Text(req, ns, "tns:Racun/tns:BrRac/tns:OznNapUr") + Text(req, ns, "tns:Racun/tns:IznosUkupno");
            byte[] s = pos.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(medju), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            if (BitConverter.ToString(MD5.Create().ComputeHash(s)).Replace("-", "").ToLowerInvariant() != zki)
                return Error(kind, id, "v100", "Zaštitni kod izdavatelja (ZKI) ne odgovara podacima računa.");

            if (tip)
            {
                if (!issued.Contains(zki)) return Error(kind, id, "v101", "Račun za napojnicu nije fiskaliziran.");
                Console.WriteLine("tip " + Text(req, ns, "tns:Racun/tns:Napojnica/tns:iznosNapojnice") + " for ZKI " + zki);
                return Signed(kind, id, "");
            }
            issued.Add(zki);
            string jir = Guid.NewGuid().ToString();
            Console.WriteLine("receipt " + id + " ZKI " + zki + " JIR " + jir);
            return Signed(kind, id, "<tns:Jir>" + jir + "</tns:Jir>");
        }
        catch (Exception ex)
        {
            if (ex is XmlException) return Error(kind, id, "s001", "Poruka nije u skladu s XML shemom.");
            return Error(kind, id, "s006", "Sistemska pogreška prilikom obrade zahtjeva.");
        }
    }

    static string Text(XmlNode n, XmlNamespaceManager ns, string path)
    {
        XmlNode x = n.SelectSingleNode(path, ns);
        return x == null ? "" : x.InnerText.Trim();
    }

    static string Error(string kind, string id, string code, string msg)
    {
        Console.WriteLine("refused " + id + ": " + code + " " + msg);
        return Signed(kind, id, "<tns:Greske><tns:Greska><tns:SifraGreske>" + code + "</tns:SifraGreske><tns:PorukaGreske>"
            + System.Security.SecurityElement.Escape(msg) + "</tns:PorukaGreske></tns:Greska></tns:Greske>");
    }


    static string Signed(string kind, string id, string inner)
    {
        XmlDocument doc = new XmlDocument();
        doc.PreserveWhitespace = true;
        doc.LoadXml("<tns:" + kind + " xmlns:tns=\"" + Ns + "\" Id=\"G" + Guid.NewGuid().ToString("N") + "\"><tns:Zaglavlje><tns:IdPoruke>"
            + System.Security.SecurityElement.Escape(id) + "</tns:IdPoruke><tns:DatumVrijeme>"
            + DateTime.Now.ToString("dd.MM.yyyy'T'HH:mm:ss", CultureInfo.InvariantCulture) + "</tns:DatumVrijeme></tns:Zaglavlje>" + inner + "</tns:" + kind + ">");
        SignedXml sx = new SignedXml(doc);
        sx.SigningKey = service.GetRSAPrivateKey();
        sx.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        sx.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        Reference r = new Reference("#" + doc.DocumentElement.GetAttribute("Id"));
        r.DigestMethod = SignedXml.XmlDsigSHA1Url;
        r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        r.AddTransform(new XmlDsigExcC14NTransform());
        sx.AddReference(r);
        sx.KeyInfo = new KeyInfo();
        sx.KeyInfo.AddClause(new KeyInfoX509Data(service));
        sx.ComputeSignature();
        doc.DocumentElement.AppendChild(doc.ImportNode(sx.GetXml(), true));
        return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + doc.DocumentElement.OuterXml + "</soap:Body></soap:Envelope>";
    }
}
