// Stands in for SEFAZ's NFeDistribuicaoDFe web service (national distribution of NF-e documents
// to the interested CNPJ/CPF by NSU). It is a stand-in used by the tests and for trying the app by
// hand; documents come from {dados}/nfe/{CNPJ or CPF}/*.xml, re-read on every request.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servidores
{
    internal static class SefazDistribuicao
    {
        private const int MaxPorResposta = 50;
        private static readonly XNamespace Wsdl = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";

        public static void Mapear(WebApplication app, string dados) =>
            app.MapPost("/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx", async (HttpRequest req) =>
            {
                XElement? pedido;
                try { pedido = XDocument.Parse(await Dados.LerCorpo(req)).Descendants().FirstOrDefault(e => e.Name.LocalName == "distDFeInt"); }
                catch (XmlException) { pedido = null; }
                if (pedido == null) return Results.BadRequest("Pedido sem distDFeInt.");

                string tpAmb = Dados.Texto(pedido, "tpAmb") ?? "1";
                string interessado = Dados.SoDigitos(Dados.Texto(pedido, "CNPJ") ?? Dados.Texto(pedido, "CPF"));
                long.TryParse(Dados.Texto(pedido, "ultNSU"), NumberStyles.None, CultureInfo.InvariantCulture, out long ultPedido);

                var docs = interessado == "" ? new() : Dados.Documentos(Path.Combine(dados, "nfe", interessado));
                var lote = docs.Where(d => d.Nsu > ultPedido).Take(MaxPorResposta).ToList();
                long maxNsu = docs.Count > 0 ? docs[^1].Nsu : ultPedido;
                bool achou = lote.Count > 0;

                XNamespace n = Dados.Nfe;
                var ret = new XElement(n + "retDistDFeInt", new XAttribute("xmlns", n.NamespaceName), new XAttribute("versao", "1.01"),
                    new XElement(n + "tpAmb", tpAmb),
                    new XElement(n + "verAplic", Dados.VerAplic),
                    new XElement(n + "cStat", achou ? "138" : "137"),
                    new XElement(n + "xMotivo", achou ? "Documento localizado" : "Nenhum documento localizado"),
                    new XElement(n + "dhResp", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)),
                    new XElement(n + "ultNSU", Dados.Nsu15(achou ? lote[^1].Nsu : ultPedido)),
                    new XElement(n + "maxNSU", Dados.Nsu15(maxNsu)),
                    achou ? new XElement(n + "loteDistDFeInt", lote.Select(d => new XElement(n + "docZip",
                        new XAttribute("NSU", Dados.Nsu15(d.Nsu)), new XAttribute("schema", Esquema(d.Caminho)), Dados.GzipBase64(d.Caminho)))) : null);

                return Dados.Soap(new XElement(Wsdl + "nfeDistDFeInteresseResponse", new XAttribute("xmlns", Wsdl.NamespaceName),
                    new XElement(Wsdl + "nfeDistDFeInteresseResult", ret)));
            });

        /// <summary>The schema name SEFAZ gives a document, by its root element.</summary>
        private static string Esquema(string caminho) => Dados.LerXml(caminho)?.Name.LocalName switch
        {
            "nfeProc" => "procNFe_v4.00.xsd",
            "resNFe" => "resNFe_v1.01.xsd",
            "procEventoNFe" => "procEventoNFe_v1.00.xsd",
            "resEvento" => "resEvento_v1.01.xsd",
            string outro => outro + ".xsd",
            null => "desconhecido.xsd",
        };
    }
}
