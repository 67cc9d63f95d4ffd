// Stands in for the national NFS-e ADN (Ambiente de Dados Nacional), the contributors' DF-e
// distribution by NSU. It is a stand-in used by the tests and for trying the app by hand;
// documents come from {dados}/nfse/{CNPJ}/*.xml, re-read on every request.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servidores
{
    internal static class AdnNfse
    {
        private const int MaxPorLote = 50;
        private static readonly JsonSerializerOptions Pascal = new() { PropertyNamingPolicy = null };

        public static void Mapear(WebApplication app, string dados) =>
            app.MapGet("/contribuintes/DFe/{nsu:long}", (long nsu, string? cnpjConsulta) =>
            {
                string cnpj = Dados.SoDigitos(cnpjConsulta);
                var docs = cnpj == "" ? new() : Dados.Documentos(Path.Combine(dados, "nfse", cnpj));
                var lote = docs.Where(d => d.Nsu > nsu).Take(MaxPorLote).Select(d => Item(d.Nsu, d.Caminho)).ToList();
                if (lote.Count == 0)
                    return Results.Json(new
                    {
                        StatusProcessamento = "NENHUM_DOCUMENTO_LOCALIZADO",
                        LoteDFe = Array.Empty<object>(),
                        Alertas = Array.Empty<object>(),
                        Erros = new[] { new { Codigo = "E2220", Descricao = "Nenhum documento localizado para o NSU informado." } },
                    }, Pascal, statusCode: StatusCodes.Status404NotFound);
                return Results.Json(new
                {
                    StatusProcessamento = "DOCUMENTOS_LOCALIZADOS",
                    LoteDFe = lote,
                    Alertas = Array.Empty<object>(),
                    Erros = Array.Empty<object>(),
                }, Pascal);
            });

        private static object Item(long nsu, string caminho)
        {
            XElement? raiz = Dados.LerXml(caminho);
            bool evento = raiz != null && (raiz.Name.LocalName == "evento"
                || raiz.Descendants().Any(e => e.Name.LocalName is "pedRegEvento" or "infPedReg"));
            string? chave = evento ? Dados.Texto(raiz, "chNFSe")
                : raiz?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "infNFSe")?.Attribute("Id")?.Value;
            if (!evento && chave != null && chave.StartsWith("NFS", StringComparison.Ordinal)) chave = chave.Substring(3);
            // Generation time: the document's processing time when it has one, else the file's time.
            string geracao = Dados.Texto(raiz, "dhProc")
                ?? new DateTimeOffset(File.GetLastWriteTime(caminho)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            return new
            {
                NSU = nsu,
                ChaveAcesso = chave ?? "",
                TipoDocumento = evento ? "EVENTO" : "NFSE",
                ArquivoXml = Dados.GzipBase64(caminho),
                DataHoraGeracao = geracao,
            };
        }
    }
}
