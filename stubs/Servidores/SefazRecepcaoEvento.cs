// Stands in for SEFAZ's NFeRecepcaoEvento4 web service (registration of the recipient's
// manifestação / acknowledgement events on an NF-e). It is a stand-in used by the tests and for
// trying the app by hand: it checks each event's XML signature, looks the key up among the NF-e
// documents under {dados}/nfe/ (re-read on every request) and registers the event under a new
// protocol number.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servidores
{
    internal static class SefazRecepcaoEvento
    {
        private const string NsNfe = "http://www.portalfiscal.inf.br/nfe";
        private static readonly XNamespace Wsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
        private static long _protocolos; // process-wide, so protocol numbers are unique per process

        public static void Mapear(WebApplication app, string dados)
        {
            app.MapPost("/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx", async (HttpRequest req) =>
            {
                XmlDocument doc;
                try
                {
                    // The envEvento is verified in a document of its own: inside the SOAP document
                    // the envelope's namespace declarations would enter the canonical form.
                    XmlDocument soap = Dados.CarregarXml(await Dados.LerCorpo(req));
                    if (soap.GetElementsByTagName("envEvento", NsNfe).Item(0) is not XmlElement env)
                        return Results.BadRequest("Pedido sem envEvento.");
                    doc = Dados.CarregarXml(env.OuterXml);
                }
                catch (XmlException) { return Results.BadRequest("XML malformado."); }

                XmlElement envEvento = doc.DocumentElement!;
                var eventos = envEvento.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "evento" && e.NamespaceURI == NsNfe).ToList();
                HashSet<string>? chaves = null; // loaded only when a signed event needs it
                XNamespace n = NsNfe;
                var retornos = new List<XElement>();
                string tpAmbLote = "1", cOrgaoLote = "91";

                foreach (XmlElement evento in eventos)
                {
                    XmlElement? inf = evento["infEvento", NsNfe];
                    string Campo(string nome) => inf?[nome, NsNfe]?.InnerText.Trim() ?? "";
                    string chNFe = Campo("chNFe"), tpAmb = Campo("tpAmb"), cOrgao = Campo("cOrgao");
                    string descEvento = inf?["detEvento", NsNfe]?["descEvento", NsNfe]?.InnerText.Trim() ?? "";
                    if (retornos.Count == 0) { tpAmbLote = tpAmb == "" ? "1" : tpAmb; cOrgaoLote = cOrgao == "" ? "91" : cOrgao; }

                    string cStat, xMotivo;
                    string? nProt = null, dhReg = null;
                    if (inf == null || !AssinaturaValida(evento, inf))
                        (cStat, xMotivo) = ("297", "Rejeição: Assinatura difere do calculado");
                    else if (!(chaves ??= ChavesConhecidas(dados)).Contains(chNFe))
                        (cStat, xMotivo) = ("217", "Rejeição: NF-e não consta na base de dados da SEFAZ");
                    else
                    {
                        (cStat, xMotivo) = ("135", "Evento registrado e vinculado a NF-e");
                        nProt = "891" + Interlocked.Increment(ref _protocolos).ToString("D12", CultureInfo.InvariantCulture);
                        dhReg = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
                    }

                    retornos.Add(new XElement(n + "retEvento", new XAttribute("versao", "1.00"),
                        new XElement(n + "infEvento",
                            new XElement(n + "tpAmb", tpAmb == "" ? "1" : tpAmb),
                            new XElement(n + "verAplic", Dados.VerAplic),
                            new XElement(n + "cOrgao", cOrgao == "" ? "91" : cOrgao),
                            new XElement(n + "cStat", cStat),
                            new XElement(n + "xMotivo", xMotivo),
                            new XElement(n + "chNFe", chNFe),
                            new XElement(n + "tpEvento", Campo("tpEvento")),
                            new XElement(n + "xEvento", descEvento),
                            new XElement(n + "nSeqEvento", Campo("nSeqEvento")),
                            dhReg == null ? null : new XElement(n + "dhRegEvento", dhReg),
                            nProt == null ? null : new XElement(n + "nProt", nProt))));
                }

                var ret = new XElement(n + "retEnvEvento", new XAttribute("xmlns", NsNfe), new XAttribute("versao", "1.00"),
                    new XElement(n + "idLote", envEvento["idLote", NsNfe]?.InnerText.Trim() ?? ""),
                    new XElement(n + "tpAmb", tpAmbLote),
                    new XElement(n + "verAplic", Dados.VerAplic),
                    new XElement(n + "cOrgao", cOrgaoLote),
                    new XElement(n + "cStat", "128"),
                    new XElement(n + "xMotivo", "Lote de Evento Processado"),
                    retornos);
                return Dados.Soap(new XElement(Wsdl + "nfeRecepcaoEventoNFResult", new XAttribute("xmlns", Wsdl.NamespaceName), ret));
            });
        }

        /// <summary>
        /// True when the event carries an XMLDSig whose single reference points at its infEvento
        /// and which verifies against the certificate in its own KeyInfo.
        /// </summary>
        private static bool AssinaturaValida(XmlElement evento, XmlElement inf)
        {
            try
            {
                XmlElement? assinatura = evento["Signature", SignedXml.XmlDsigNamespaceUrl];
                string? certificado = assinatura?.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl).Item(0)?.InnerText;
                if (assinatura == null || string.IsNullOrWhiteSpace(certificado)) return false;
                var signed = new SignedXml(evento.OwnerDocument);
                signed.LoadXml(assinatura);
                if (signed.SignedInfo?.References.Count != 1 || (signed.SignedInfo.References[0] as Reference)?.Uri != "#" + inf.GetAttribute("Id"))
                    return false;
                using X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificado.Trim()));
                return signed.CheckSignature(cert, true);
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException or XmlException)
            {
                return false;
            }
        }

        /// <summary>Access keys of the NF-e documents under {dados}/nfe/ (full notes by infNFe Id, summaries by chNFe).</summary>
        private static HashSet<string> ChavesConhecidas(string dados)
        {
            var chaves = new HashSet<string>(StringComparer.Ordinal);
            string pasta = Path.Combine(dados, "nfe");
            if (!Directory.Exists(pasta)) return chaves;
            foreach (string arquivo in Directory.EnumerateFiles(pasta, "*.xml", SearchOption.AllDirectories))
            {
                XElement? raiz = Dados.LerXml(arquivo);
                string? chave = raiz?.Name.LocalName switch
                {
                    "resNFe" => Dados.Texto(raiz, "chNFe"),
                    "nfeProc" or "NFe" => raiz.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe")?.Attribute("Id")?.Value,
                    _ => null,
                };
                if (chave != null && chave.StartsWith("NFe", StringComparison.Ordinal)) chave = chave.Substring(3);
                if (!string.IsNullOrEmpty(chave)) chaves.Add(chave);
            }
            return chaves;
        }
    }
}
