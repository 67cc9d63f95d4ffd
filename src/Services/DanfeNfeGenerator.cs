/*
 * Turns an NF-e XML file into a DANFE PDF, using one of two renderers. GerarDanfePdf loads the
 * file and looks for a resNFe element anywhere in it. If one is found, GerarDanfeResumoQuestPdf
 * reads a few values from that element and lays out a simplified page with QuestPDF. Otherwise the
 * file path goes to DanfeSharp, which builds its own model and writes the official layout. The
 * helpers ObterNo, ExtraiNo and FormatarMoeda find elements by local name, so namespace prefixes
 * do not matter, and they turn missing elements into default text.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using DanfeSharp;
using DanfeSharp.Modelo;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SolreRio.Services
{
    /// <summary>
    /// Holds no fields; the only shared state it touches is QuestPDF's process-wide license
    /// setting, which the summary path assigns.
    /// </summary>
    public static class DanfeNfeGenerator
    {
        /// <summary>
        /// Gera um PDF visual da DANFE a partir de um XML fiscal completo fornecido.
        /// Inclui suporte para NF-e completas (DanfeSharp) e resumos/minutas (QuestPDF).
        /// </summary>
        public static void GerarDanfePdf(string xmlCaminho, string pdfCaminho)
        {
            // Checking first means a missing path gives a FileNotFoundException that carries the
            // path, instead of whatever error the XML loader would raise.
            if (!File.Exists(xmlCaminho))
                throw new FileNotFoundException("Arquivo XML não encontrado para geração da DANFE.", xmlCaminho);

            // 1. Verificar se é XML completo (<nfeProc> ou <NFe>) ou um Resumo/Minuta (<resNFe>)
            var doc = new XmlDocument();
            // With no resolver, loading does not fetch any external DTD or entity that the file
            // refers to.
            doc.XmlResolver = null;
            doc.Load(xmlCaminho);

            // Matching on local-name() finds resNFe under any namespace and at any depth, so a
            // summary wrapped in another element still takes the summary path.
            var resumoNode = doc.SelectSingleNode("//*[local-name()='resNFe']");
            if (resumoNode != null)
            {
                // É um RESUMO DE NF-e (resNFe) da Sefaz. Geramos um PDF resumido via QuestPDF.
                GerarDanfeResumoQuestPdf(doc, pdfCaminho);
                // Returning here keeps summary files away from DanfeSharp, which is only reached
                // when no resNFe element exists.
                return;
            }

            // 2. XML Completo: Gerar DANFE oficial via DanfeSharp e exportar PDF
            var danfeModelo = DanfeViewModelCreator.CriarDeArquivoXml(xmlCaminho);
            
            // DanfeSharp reads the XML again from the path; Gerar runs before Salvar, and the
            // using block disposes the Danfe even if saving throws.
            using (var danfe = new Danfe(danfeModelo, null, null))
            {
                danfe.Gerar();
                danfe.Salvar(pdfCaminho);
            }
        }

        /// <summary>
        /// Builds a single-section A4 layout from the summary and writes it to pdfCaminho. It sets
        /// the QuestPDF Community license before Document.Create, because QuestPDF needs a license
        /// set before it will generate.
        /// </summary>
        private static void GerarDanfeResumoQuestPdf(XmlDocument doc, string pdfCaminho)
        {
            // Elementos do resNFe
            string chaveAcesso = "---";
            // Every value starts as a placeholder, and values that nothing below assigns are
            // printed exactly as they are set here.
            string numNota = "---";
            string serie = "---";
            string dataEmissaoStr = "---";
            string valorNota = "R$ 0,00";
            string emitNome = "---";
            string emitCnpj = "---";
            string emitUF = "---";
            string destNome = "---";
            string destCnpj = "---";
            string destUF = "---";

            // Searches the whole document and returns the first match in document order, or null.
            XmlNode? BuscarNo(string localName) => doc.SelectSingleNode("//*[local-name()='" + localName + "']");
            var resNFeNode = BuscarNo("resNFe");

            if (resNFeNode != null)
            {
                // ExtraiNo searches all descendants of resNFe and takes the first match, so chNFe,
                // CNPJ and xNome come from the first such element inside it.
                chaveAcesso = ExtraiNo(resNFeNode, "chNFe", "---");
                // The CPF lookup is used only when no CNPJ element exists; if neither is present,
                // the value stays "---".
                emitCnpj = ExtraiNo(resNFeNode, "CNPJ", ExtraiNo(resNFeNode, "CPF", "---"));
                emitNome = ExtraiNo(resNFeNode, "xNome", "---");
                
                var dhEmiStr = ExtraiNo(resNFeNode, "dhEmi", "");
                // The date is parsed with the current culture. An ISO value with an offset keeps
                // the document's own clock time, whatever the machine's time zone.
                if (DateTimeOffset.TryParse(dhEmiStr, out var dtEmi))
                {
                    // A missing dhEmi gives an empty string, which fails to parse, so the date
                    // stays "---"; HH prints a 24-hour clock.
                    dataEmissaoStr = dtEmi.ToString("dd/MM/yyyy HH:mm:ss");
                }

                // A missing vNF is read as "0.00" and is printed as a zero currency amount.
                valorNota = FormatarMoeda(resNFeNode, "vNF");

                // The recipient block shows this fixed label and a placeholder, not data read from
                // the XML.
                destNome = "Empresa Consumidora / Interessada";
                destCnpj = "---";
            }

            // Configurar Licença Community
            QuestPDF.Settings.License = LicenseType.Community;

            // Gerar PDF usando QuestPDF
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial").FontColor(Colors.Black));

                    // Rodapé
                    page.Footer().AlignRight().Text(text =>
                    {
                        // CurrentPageNumber and TotalPages are filled in by QuestPDF while it
                        // renders, so the footer is correct on every page.
                        text.Span("DANFE Simplificada (Resumo)  |  Página ").FontSize(7).FontColor(Colors.Grey.Darken1);
                        text.CurrentPageNumber().FontSize(7).FontColor(Colors.Grey.Darken1);
                        text.Span(" de ").FontSize(7).FontColor(Colors.Grey.Darken1);
                        text.TotalPages().FontSize(7).FontColor(Colors.Grey.Darken1);
                    });

                    page.Content().Column(col =>
                    {
                        // Puts 8 points of vertical space between each of the five bordered blocks
                        // below.
                        col.Spacing(8);

                        // 1. Header
                        col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Row(row =>
                        {
                            // Brasão / Identidade Visual da DANFE
                            row.RelativeItem(3).Padding(6).Column(c =>
                            {
                                // The header row splits its width 3:4:2, so this title block takes
                                // 3/9 of the width, the access key 4/9 and number/series 2/9.
                                c.Item().Text("RESUMO DA NF-e").FontSize(16).Bold().FontColor("#2563EB");
                                c.Item().Text("Documento Auxiliar da Nota Fiscal Eletrônica").FontSize(8).Bold();
                                c.Item().Text("Modelo 55 - Sefaz Nacional").FontSize(7).FontColor(Colors.Grey.Darken1);
                            });

                            // Chave de Acesso
                            row.RelativeItem(4).BorderLeft(1).BorderColor(Colors.Grey.Darken2).Padding(6).Column(c =>
                            {
                                c.Item().AlignCenter().Text("CHAVE DE ACESSO").FontSize(7).Bold().FontColor(Colors.Grey.Darken1);
                                // A 44-digit key is printed as eleven groups of four digits; a
                                // shorter value such as "---" is printed unchanged.
                                c.Item().PaddingTop(3).Text(FormatarChaveAcesso(chaveAcesso)).FontSize(8.5f).Bold().AlignCenter();
                                c.Item().PaddingTop(4).Text("Consulta de autenticidade no portal nacional da NF-e").FontSize(6.5f).FontColor(Colors.Grey.Darken2).AlignCenter();
                            });

                            // Número / Série
                            row.RelativeItem(2).BorderLeft(1).BorderColor(Colors.Grey.Darken2).Padding(6).Column(c =>
                            {
                                c.Item().Text("NÚMERO").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                // numNota and serie keep their "---" placeholders here.
                                c.Item().Text(numNota).FontSize(11).Bold();
                                
                                c.Item().PaddingTop(2).Text("SÉRIE").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                c.Item().Text(serie).FontSize(8).Bold();
                            });
                        });

                        // 2. Linha Data / Valor / Tipo
                        col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Row(row =>
                        {
                            // The three blocks use equal weights, so each takes one third of the
                            // row.
                            row.RelativeItem(1).Padding(4).Column(c =>
                            {
                                c.Item().Text("DATA DE EMISSÃO").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                c.Item().Text(dataEmissaoStr).FontSize(8).Bold();
                            });

                            row.RelativeItem(1).BorderLeft(1).BorderColor(Colors.Grey.Darken2).Padding(4).Column(c =>
                            {
                                c.Item().Text("VALOR TOTAL DA NOTA").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                c.Item().Text(valorNota).FontSize(9).Bold().FontColor("#107C10");
                            });

                            row.RelativeItem(1).BorderLeft(1).BorderColor(Colors.Grey.Darken2).Padding(4).Column(c =>
                            {
                                c.Item().Text("TIPO DE DOCUMENTO").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                c.Item().Text("RESUMO / DADOS BÁSICOS").FontSize(8).Bold();
                            });
                        });

                        // 3. Emitente
                        col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(c =>
                        {
                            c.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5).PaddingVertical(2).Text("EMITENTE (PRESTADOR / VENDEDOR)").FontSize(7).Bold();
                            c.Item().BorderTop(1).BorderColor(Colors.Grey.Darken2).Padding(5).Row(row =>
                            {
                                row.RelativeItem(6).Column(c2 =>
                                {
                                    c2.Item().Text("RAZÃO SOCIAL").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                    c2.Item().Text(emitNome).FontSize(9).Bold();
                                });
                                row.RelativeItem(3).BorderLeft(1).BorderColor(Colors.Grey.Lighten2).PaddingLeft(10).Column(c2 =>
                                {
                                    c2.Item().Text("CNPJ / CPF").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                    // FormatarCnpj keeps only digits, so the "---" placeholder
                                    // prints as an empty string.
                                    c2.Item().Text(FormatarCnpj(emitCnpj)).FontSize(8.5f).Bold();
                                    c2.Item().Text("UF").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                    c2.Item().Text(emitUF).FontSize(8).Bold();
                                });
                            });
                        });

                        // 4. Destinatário
                        col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(c =>
                        {
                            c.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5).PaddingVertical(2).Text("DESTINATÁRIO (TOMADOR / COMPRADOR)").FontSize(7).Bold();
                            c.Item().BorderTop(1).BorderColor(Colors.Grey.Darken2).Padding(5).Row(row =>
                            {
                                row.RelativeItem(6).Column(c2 =>
                                {
                                    c2.Item().Text("NOME / RAZÃO SOCIAL").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                    c2.Item().Text(destNome).FontSize(9).Bold();
                                });
                                row.RelativeItem(3).BorderLeft(1).BorderColor(Colors.Grey.Lighten2).PaddingLeft(10).Column(c2 =>
                                {
                                    c2.Item().Text("CNPJ / CPF").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                    // destCnpj is always "---" here, so this line prints empty.
                                    c2.Item().Text(FormatarCnpj(destCnpj)).FontSize(8.5f).Bold();
                                    c2.Item().Text("UF").FontSize(6).Bold().FontColor(Colors.Grey.Darken1);
                                    c2.Item().Text(destUF).FontSize(8).Bold();
                                });
                            });
                        });

                        // 5. Aviso Arquivo de Resumo
                        col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Padding(8).Background(Colors.Grey.Lighten4).Column(c =>
                        {
                            c.Item().Text("Aviso Importante:").FontSize(8.5f).Bold().FontColor("#2563EB");
                            // Fixed text; it does not depend on anything read from the XML.
                            c.Item().PaddingTop(3).Text("Este documento é uma representação simplificada gerada a partir do RESUMO DA NF-e da Sefaz. O arquivo completo com a relação de itens e impostos detalhados só fica disponível para download na API após a manifestação destinatária ('Ciência da Operação' ou 'Confirmação da Operação').").FontSize(7.5f).LineHeight(1.3f);
                        });
                    });
                });
            }).GeneratePdf(pdfCaminho);
        }

        /// <summary>
        /// Strips every non-digit, then applies the CNPJ mask for 14 digits or the CPF mask for 11,
        /// and returns any other length as bare digits.
        /// </summary>
        private static string FormatarCnpj(string cnpj)
        {
            cnpj = new string(cnpj.Where(char.IsDigit).ToArray());
            // Example: "12345678000195" becomes "12.345.678/0001-95"; the zero placeholders in the
            // format restore leading zeros that the ulong conversion drops.
            if (cnpj.Length == 14) return Convert.ToUInt64(cnpj).ToString(@"00\.000\.000\/0000\-00");
            if (cnpj.Length == 11) return Convert.ToUInt64(cnpj).ToString(@"000\.000\.000\-00");
            return cnpj;
        }

        /// <summary>
        /// Returns null, empty or shorter-than-44 strings unchanged; otherwise it splits the string
        /// into groups of four characters.
        /// </summary>
        private static string FormatarChaveAcesso(string chave)
        {
            if (string.IsNullOrEmpty(chave) || chave.Length < 44) return chave;
            // For 44 characters, 44 / 4 = 11 groups, joined with single spaces.
            return string.Join(" ", Enumerable.Range(0, chave.Length / 4)
                .Select(i => chave.Substring(i * 4, Math.Min(4, chave.Length - i * 4))));
        }

        // Helpers para extrair nós XML essenciais
        internal static XmlNode? ObterNo(XmlNode? pai, string localName)
        {
            // A null parent gives null, which ExtraiNo turns into its default.
            if (pai == null) return null;
            // The leading ".//" limits the search to descendants of pai and returns the first
            // match in document order.
            return pai.SelectSingleNode($".//*[local-name()='{localName}']");
        }

        internal static string ExtraiNo(XmlNode? pai, string localName, string valorPadrao = "---")
        {
            var no = ObterNo(pai, localName);
            // The default is used only when the element is missing; an element that exists but is
            // empty yields "".
            return no?.InnerText?.Trim() ?? valorPadrao;
        }

        internal static string FormatarMoeda(XmlNode? pai, string localName)
        {
            // A missing element gives "0.00", which parses to zero below.
            var valor = ExtraiNo(pai, localName, "0.00");
            // The first attempt swaps the dot for a comma and parses as pt-BR, so "1234.56" is
            // read as 1234,56 whatever the machine's culture. The invariant parse is the second
            // attempt, for text that the swapped form does not fit.
            if (decimal.TryParse(valor.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out var dec) || decimal.TryParse(valor, System.Globalization.CultureInfo.InvariantCulture, out dec))
            {
                // "C2" formats with the current thread culture, so the currency symbol and
                // separators follow the machine's settings.
                return dec.ToString("C2");
            }
            // If neither parse succeeds, the raw text is shown after a fixed "R$ " prefix.
            return "R$ " + valor;
        }
    }
}
