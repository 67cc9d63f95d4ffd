using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SolreRio.Services;
using UglyToad.PdfPig;
using Xunit;

namespace SolreRio.Tests
{
    public class PdfTests : IDisposable
    {
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "pdf_" + Guid.NewGuid().ToString("N"));

        public PdfTests()
        {
            Apoio.UsarCulturaPtBr();
            Directory.CreateDirectory(_pasta);
        }

        public void Dispose() => Directory.Delete(_pasta, true);

        private string Xml(string nome, string conteudo)
        {
            string caminho = Path.Combine(_pasta, nome);
            File.WriteAllText(caminho, conteudo);
            return caminho;
        }

        private static (int Paginas, string Texto) Ler(string pdf)
        {
            using var documento = PdfDocument.Open(pdf);
            return (documento.NumberOfPages, string.Join("\n", documento.GetPages().Select(p => p.Text)));
        }

        [Fact]
        public void ManualDoUsuarioTemVariasPaginasComSecoesERodape()
        {
            string pdf = Path.Combine(_pasta, "manual.pdf");
            ManualPdfGenerator.GerarManualPdf(pdf);

            var (paginas, texto) = Ler(pdf);
            Assert.True(paginas > 1);
            Assert.Contains("Acesso ao Sistema (Login)", texto);
            Assert.Contains("Módulo de NF-e (Notas de Produtos)", texto);
            Assert.Contains("Monitor de Sincronismo Automático e Logs", texto);
            Assert.Contains($"Página 1 de {paginas}", texto);
        }

        [Fact]
        public void DanfseMostraPrestadorTomadorValorENotaSubstituida()
        {
            string substituida = DocumentosFiscais.ChaveNfse("77888999000181", 8);
            string xml = Xml("nfse.xml", DocumentosFiscais.Nfse(DocumentosFiscais.ChaveNfse("77888999000181", 9), "77888999000181", "FORNECEDOR DE SERVICOS LTDA", "66777888000181", "TOMADOR EXEMPLO SA", "1500.50", substituida));
            string pdf = Path.Combine(_pasta, "danfse.pdf");

            DanfseGenerator.GerarDanfsePdf(xml, pdf);

            string texto = Ler(pdf).Texto;
            Assert.Contains("FORNECEDOR DE SERVICOS LTDA", texto);
            Assert.Contains("77.888.999/0001-81", texto);
            Assert.Contains("TOMADOR EXEMPLO SA", texto);
            Assert.Contains(1500.50m.ToString("C2"), texto);
            // O valor líquido vem dos valores calculados do infNFSe (R$ 1.500,50 menos o ISS retido de 2%).
            Assert.Contains(1470.49m.ToString("C2"), texto);
            Assert.Contains(substituida, texto);
            // Data e hora como estão na nota, com o fuso dela, qualquer que seja o da máquina.
            Assert.Contains("10/03/2025 22:30:00", texto);
        }

        [Fact]
        public void DanfseMostraOIssRetidoPeloCodigoDoLeiaute()
        {
            string nfse = DocumentosFiscais.Nfse(DocumentosFiscais.ChaveNfse("77888999000181", 10), "77888999000181", "FORNECEDOR DE SERVICOS LTDA", "66777888000181", "TOMADOR EXEMPLO SA", "1500.50");
            // 1: não retido; 2: retido pelo tomador; 3: retido pelo intermediário.
            foreach (var (codigo, retido) in new[] { ("1", "NÃO"), ("3", "SIM") })
            {
                string xml = Xml($"ret{codigo}.xml", nfse.Replace("<tpRetISSQN>2</tpRetISSQN>", $"<tpRetISSQN>{codigo}</tpRetISSQN>"));
                string pdf = Path.Combine(_pasta, $"ret{codigo}.pdf");

                DanfseGenerator.GerarDanfsePdf(xml, pdf);

                Assert.Contains("ISS RETIDO?" + retido, Ler(pdf).Texto);
            }
        }

        [Fact]
        public void DanfeEDanfseLeemOsValoresDoXmlNumaMaquinaEmIngles()
        {
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            string resumo = Xml("res.xml", DocumentosFiscais.ResNfe(DocumentosFiscais.ChaveNfe("77888999000181", 7), "77888999000181", "FORNECEDOR DE PECAS LTDA", "250.75"));
            // O valor do serviço vem só no vServPrest.
            string nfse = Xml("nfse.xml", DocumentosFiscais.Nfse(DocumentosFiscais.ChaveNfse("77888999000181", 9), "77888999000181", "FORNECEDOR DE SERVICOS LTDA", "66777888000181", "TOMADOR EXEMPLO SA", "1500.50")
                .Replace("<vServPrest><vServ>1500.50</vServ></vServPrest>", "<vServPrest>1500.50</vServPrest>"));
            string pdfResumo = Path.Combine(_pasta, "resumo.pdf"), pdfNfse = Path.Combine(_pasta, "danfse.pdf");

            DanfeNfeGenerator.GerarDanfePdf(resumo, pdfResumo);
            DanfseGenerator.GerarDanfsePdf(nfse, pdfNfse);

            Assert.Contains("$250.75", Ler(pdfResumo).Texto);
            string texto = Ler(pdfNfse).Texto;
            Assert.Contains("$1,500.50", texto);
            Assert.Contains("$1,470.49", texto);
        }

        [Fact]
        public void DanfeResumidaMostraAChaveFormatadaEOEmitente()
        {
            string chave = DocumentosFiscais.ChaveNfe("77888999000181", 7);
            string xml = Xml("res.xml", DocumentosFiscais.ResNfe(chave, "77888999000181", "FORNECEDOR DE PECAS LTDA", "250.75"));
            string pdf = Path.Combine(_pasta, "resumo.pdf");

            DanfeNfeGenerator.GerarDanfePdf(xml, pdf);

            string texto = Ler(pdf).Texto;
            Assert.Contains("RESUMO DA NF-e", texto);
            Assert.Contains(string.Join(" ", Enumerable.Range(0, 11).Select(i => chave.Substring(i * 4, 4))).Substring(0, 24), texto);
            Assert.Contains("FORNECEDOR DE PECAS LTDA", texto);
            Assert.Contains("77.888.999/0001-81", texto);
            Assert.Contains("12/03/2025 22:30:00", texto);
            Assert.Throws<FileNotFoundException>(() => DanfeNfeGenerator.GerarDanfePdf(Path.Combine(_pasta, "inexistente.xml"), pdf));
            Assert.Throws<FileNotFoundException>(() => DanfseGenerator.GerarDanfsePdf(Path.Combine(_pasta, "inexistente.xml"), pdf));
        }

        [Fact]
        public void DanfeDaNotaCompletaMostraChaveEmitenteProdutosETotal()
        {
            string chave = DocumentosFiscais.ChaveNfe("66777888000181", 101);
            string xml = Xml("nfe.xml", DocumentosFiscais.NfeProc(chave, "66777888000181", "EMPRESA EMITENTE LTDA", "12131415000183", "CLIENTE FINAL SA", "1730.00",
                ("P1", "Parafuso sextavado", "10.0000", "150.0000000000", "1500.00"), ("P2", "Arruela lisa", "23.0000", "10.0000000000", "230.00")));
            string pdf = Path.Combine(_pasta, "danfe.pdf");

            DanfeNfeGenerator.GerarDanfePdf(xml, pdf);

            string texto = Ler(pdf).Texto;
            Assert.Contains(chave.Substring(0, 4) + " " + chave.Substring(4, 4), texto);
            Assert.Contains("EMPRESA EMITENTE LTDA", texto);
            Assert.Contains("Parafuso sextavado", texto);
            Assert.Contains("Arruela lisa", texto);
            Assert.Contains(1730m.ToString("C2"), texto);
        }
    }
}
