// Stands in for the three outside services SolreRio calls: the vendor's sign-in API, the SEFAZ
// NF-e web services (NFeDistribuicaoDFe, NFeRecepcaoEvento4) and the national NFS-e ADN. It is a
// stand-in used by the tests (started in-process) and for trying the app by hand; every answer is
// computed from the files of a data folder, which are re-read on each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Servidores
{
    public static class ServidoresStandIn
    {
        /// <summary>
        /// Builds the app serving the data folder <paramref name="pastaDados"/> on <paramref name="url"/>
        /// (e.g. "http://127.0.0.1:0" for a free port). The caller starts and stops it; after
        /// StartAsync, app.Urls holds the real address.
        /// </summary>
        public static WebApplication Criar(string pastaDados, string url)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(ServidoresStandIn).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory,
                // No file watchers: tests create many hosts and would exhaust inotify instances.
                Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
            });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            builder.WebHost.UseUrls(url);

            WebApplication app = builder.Build();
            string dados = Path.GetFullPath(pastaDados);
            ApiFornecedor.Mapear(app, dados);
            SefazDistribuicao.Mapear(app, dados);
            SefazRecepcaoEvento.Mapear(app, dados);
            AdnNfse.Mapear(app, dados);
            return app;
        }
    }

    /// <summary>Helpers shared by the endpoints.</summary>
    internal static class Dados
    {
        public const string VerAplic = "SERVIDORES_STANDIN_1.0";
        public static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        public static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";

        public static string SoDigitos(string? s) => new string((s ?? "").Where(c => c >= '0' && c <= '9').ToArray());

        public static string Nsu15(long nsu) => nsu.ToString("D15");

        /// <summary>The .xml files of a folder with their NSU: position in ordinal file-name order, plus one.</summary>
        public static List<(long Nsu, string Caminho)> Documentos(string pasta) =>
            !Directory.Exists(pasta) ? new List<(long, string)>() :
            Directory.GetFiles(pasta, "*.xml")
                .OrderBy(c => Path.GetFileName(c), StringComparer.Ordinal)
                .Select((c, i) => ((long)i + 1, c)).ToList();

        public static string GzipBase64(string caminho)
        {
            using var saida = new MemoryStream();
            using (var gzip = new GZipStream(saida, CompressionLevel.Optimal))
            {
                byte[] bytes = File.ReadAllBytes(caminho);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(saida.ToArray());
        }

        /// <summary>Reads a data file; null when it is not well-formed XML.</summary>
        public static XElement? LerXml(string caminho)
        {
            try { return XDocument.Load(caminho).Root; } catch (XmlException) { return null; }
        }

        public static string? Texto(XElement? e, string nomeLocal) =>
            e?.DescendantsAndSelf().FirstOrDefault(x => x.Name.LocalName == nomeLocal)?.Value.Trim();

        public static async Task<string> LerCorpo(HttpRequest req)
        {
            using var leitor = new StreamReader(req.Body, Encoding.UTF8);
            return await leitor.ReadToEndAsync();
        }

        /// <summary>Loads XML keeping whitespace (signatures depend on it) and refusing DTDs.</summary>
        public static XmlDocument CarregarXml(string texto)
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using var leitor = XmlReader.Create(new StringReader(texto), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            doc.Load(leitor);
            return doc;
        }

        /// <summary>Wraps a body element in a SOAP 1.2 envelope.</summary>
        public static IResult Soap(XElement corpo)
        {
            var envelope = new XElement(Soap12 + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap12.NamespaceName),
                new XElement(Soap12 + "Body", corpo));
            return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting),
                "application/soap+xml; charset=utf-8");
        }
    }
}
