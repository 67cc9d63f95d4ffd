/*
 * Turns one NFS-e XML file into an A4 DANFSe PDF drawn with QuestPDF. GerarDanfsePdf loads the XML
 * and copies each printed field into a string. Local functions match elements by local name
 * anywhere in the tree, try alternative element names in a fixed order, and use defaults such as
 * "---" or "0,00" when an element is absent. Only after extraction does it build the layout, whose
 * lambdas read those strings and pass CNPJ/CPF, CEP and access-key text through the three private
 * formatters. The only state set outside the call is QuestPDF's process-wide license.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SolreRio.Services
{
    /// <summary>
    /// The class has no fields, so separate calls share nothing except QuestPDF's global settings.
    /// </summary>
    public static class DanfseGenerator
    {
        /// <summary>
        /// Reads xmlCaminho and writes the PDF to pdfCaminho. A missing input file throws
        /// FileNotFoundException before anything is parsed. Load and render errors from XmlDocument
        /// or QuestPDF are not caught here and reach the caller. Every lookup returns the first
        /// match in document order, so a file with repeated elements shows only the first
        /// occurrence.
        /// </summary>
        public static void GerarDanfsePdf(string xmlCaminho, string pdfCaminho)
        {
            if (!File.Exists(xmlCaminho))
            {
                throw new FileNotFoundException("Arquivo XML não encontrado para geração da DANFSe.", xmlCaminho);
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities that the file refers
            // to, and only the file's own content is read.
            doc.XmlResolver = null;
            doc.Load(xmlCaminho);

            // ==========================================
            // 1. EXTRAÇÃO GENÉRICA E BLINDADA DOS DADOS
            // ==========================================
            
            XmlNode? No(string localName)
            {
                // Matching on local-name() finds the element whatever namespace prefix or default
                // namespace the file uses. The first match in document order wins; the two valores
                // of the national layout are told apart below by their parent.
                return doc.SelectSingleNode("//*[local-name()='" + localName + "']");
            }

            // Searches descendants of pai at any depth, not only direct children, and returns the
            // first in document order. A null pai gives null, which lets callers chain lookups on
            // parents that may be missing, as in ObterNoFilho(No("infDPS"), "valores").
            XmlNode? ObterNoFilho(XmlNode? pai, string localName)
            {
                if (pai == null) return null;
                return pai.SelectSingleNode(".//*[local-name()='" + localName + "']");
            }

            // The default applies only when the element is missing, including when pai is null; an
            // element that exists but is empty returns an empty string. Because the search starts
            // below pai, passing doc.DocumentElement covers the whole document except the root
            // itself. Fallbacks written as nested ObterTexto calls are evaluated before the outer
            // call, so every alternative name is searched each time.
            string ObterTexto(XmlNode? pai, string localName, string valorPadrao = "---")
            {
                var node = ObterNoFilho(pai, localName);
                return node?.InnerText?.Trim() ?? valorPadrao;
            }

            string ObterValorFormatado(XmlNode? pai, string localName, bool ehPorcentagem = false)
            {
                // A missing element becomes "0,00", which parses to zero and prints as the zero
                // amount that the fallback checks further down compare against.
                string valStr = ObterTexto(pai, localName, "0,00");
                // The first attempt swaps '.' for ',' and parses as pt-BR, so "1500.50" is read
                // as 1500,50 whatever the machine's culture. The invariant-culture attempt handles
                // text that the swapped form does not fit.
                if (decimal.TryParse(valStr.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal val) || decimal.TryParse(valStr, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    if (!ehPorcentagem)
                    {
                        // "C2" and "F2" follow the current culture. Under pt-BR the text "1500.50"
                        // prints as R$ 1.500,50, and a pAliqAplic of "5.00" prints as 5,00%.
                        return val.ToString("C2");
                    }
                    return val.ToString("F2") + "%";
                }
                // When neither parse succeeds, the raw text is kept and labelled by hand. An empty
                // element prints as "R$ ", and unreadable text appears unchanged after the symbol.
                return ehPorcentagem ? valStr + "%" : "R$ " + valStr;
            }

            // Identificação Básica da Nota
            string chaveAcesso = "---";
            // The access key is taken first from the Id attribute of infNFSe. Only when that
            // element or its Id is absent are chNFe and then chDFe tried, in that order.
            XmlNode? infNFSeNode = No("infNFSe");
            if (infNFSeNode != null && infNFSeNode.Attributes != null && infNFSeNode.Attributes["Id"] != null)
            {
                chaveAcesso = infNFSeNode.Attributes["Id"]?.Value ?? "---";
                // An Id made of "NFS" followed by digits keeps only the digits; an Id without that
                // prefix is used whole.
                if (chaveAcesso.StartsWith("NFS"))
                {
                    chaveAcesso = chaveAcesso.Substring(3); // Remove o prefixo NFS do Id
                }
            }
            else
            {
                chaveAcesso = ObterTexto(doc.DocumentElement, "chNFe", ObterTexto(doc.DocumentElement, "chDFe", "---"));
            }

            // Cabeçalho da Nota
            string numNota = ObterTexto(doc.DocumentElement, "nNFSe", ObterTexto(doc.DocumentElement, "nDPS", "---"));
            // serie has no alternative name and stays "---" when absent.
            string serie = ObterTexto(doc.DocumentElement, "serie", "---");
            string dataEmissaoStr = "---";
            // The first of these four names present anywhere in the document supplies the issue
            // timestamp; if none exists the printed text stays "---".
            XmlNode? dataNode = No("dhEmi") ?? No("dhEmit") ?? No("dhGer") ?? No("dataEmissao");
            if (dataNode != null)
            {
                string dt = dataNode.InnerText.Trim();
                // This parse uses the current culture, so a full timestamp that it accepts is
                // shown with its time, as written in the document whatever its offset.
                if (DateTimeOffset.TryParse(dt, out DateTimeOffset dataFormatada))
                {
                    dataEmissaoStr = dataFormatada.ToString("dd/MM/yyyy HH:mm:ss");
                }
                else if (dt.Length >= 10)
                {
                    // Text the full parse rejects but that has at least ten characters is cut to
                    // its first ten, the date part of an ISO-style timestamp, and shown as a date
                    // only. If even that fails, the raw text is printed. Shorter unparseable text
                    // leaves "---".
                    if (DateTime.TryParse(dt.Substring(0, 10), out DateTime d)) dataEmissaoStr = d.ToString("dd/MM/yyyy");
                    else dataEmissaoStr = dt;
                }
            }

            string competencia = ObterTexto(doc.DocumentElement, "dCompet", "---");
            // dCompet is reformatted only when the current culture can parse it; otherwise the raw
            // text, or "---" when absent, is printed.
            if (DateTime.TryParse(competencia, out DateTime compData)) competencia = compData.ToString("dd/MM/yyyy");
            
            // When cVerif is absent, the value of cStat is printed under the verification-code
            // label instead.
            string codVerif = ObterTexto(doc.DocumentElement, "cVerif", ObterTexto(doc.DocumentElement, "cStat", "---"));
            
            // Emitente (Prestador de Serviço)
            XmlNode? emitNode = No("emit") ?? No("prest") ?? No("prestador");
            // The provider block comes from the first of emit, prest or prestador found. If none
            // exists, emitNode is null and every provider field below takes its default.
            string prestNome = ObterTexto(emitNode, "xNome", "---");
            string prestFant = ObterTexto(emitNode, "xFant", "---");
            string prestCnpj = ObterTexto(emitNode, "CNPJ", "---");
            string prestIM = ObterTexto(emitNode, "IM", "---");
            string prestFone = ObterTexto(emitNode, "fone", "---");
            string prestEmail = ObterTexto(emitNode, "email", "---");
            
            // The address is read only from enderNac under the provider. Number and complement
            // default to empty strings, so a missing number prints as "nº " followed by nothing.
            XmlNode? prestEnd = ObterNoFilho(emitNode, "enderNac");
            string prestLogra = ObterTexto(prestEnd, "xLgr", "---");
            string prestNum = ObterTexto(prestEnd, "nro", "");
            string prestCompl = ObterTexto(prestEnd, "xCpl", "");
            string prestBairro = ObterTexto(prestEnd, "xBairro", "---");
            string prestCEP = ObterTexto(prestEnd, "CEP", "---");
            // cMun is printed as its raw text, with no lookup of a name.
            string prestMun = ObterTexto(prestEnd, "cMun", "---");
            string prestUF = ObterTexto(prestEnd, "UF", "---");

            // Tomador de Serviço (Destinatário)
            XmlNode? tomNode = No("toma") ?? No("tomador");
            string tomaNome = ObterTexto(tomNode, "xNome", "---");
            // A CNPJ is preferred and a client with only a CPF gets that instead; FormatarCnpj
            // later picks the mask by digit count.
            string tomaCnpj = ObterTexto(tomNode, "CNPJ", ObterTexto(tomNode, "CPF", "---"));
            string tomaIM = ObterTexto(tomNode, "IM", "---");
            string tomaFone = ObterTexto(tomNode, "fone", "---");
            string tomaEmail = ObterTexto(tomNode, "email", "---");
            
            // end is tried before endNac, both at any depth below the client node, so endNac is
            // used only when no end element exists there.
            XmlNode? tomaEnd = ObterNoFilho(tomNode, "end") ?? ObterNoFilho(tomNode, "endNac");
            string tomaLogra = ObterTexto(tomaEnd, "xLgr", "---");
            string tomaNum = ObterTexto(tomaEnd, "nro", "");
            string tomaCompl = ObterTexto(tomaEnd, "xCpl", "");
            string tomaBairro = ObterTexto(tomaEnd, "xBairro", "---");
            string tomaCEP = ObterTexto(tomaEnd, "CEP", "---");
            string tomaMun = ObterTexto(tomaEnd, "cMun", "---");
            string tomaUF = ObterTexto(tomaEnd, "UF", "---");

            // Serviço & Tributação
            XmlNode? servNode = No("serv");
            // Both service fields are read from cServ inside serv; if serv or cServ is missing
            // they stay "---".
            string cTribNac = "---";
            string xDescServ = "---";
            if (servNode != null)
            {
                XmlNode? cServNode = ObterNoFilho(servNode, "cServ");
                cTribNac = ObterTexto(cServNode, "cTribNac", "---");
                xDescServ = ObterTexto(cServNode, "xDescServ", "---");
            }

            // In the national layout infNFSe carries the computed values (vBC, pAliqAplic, vISSQN,
            // vLiq) before the DPS, whose own valores holds what the provider declared. A note
            // with a single valores reads everything from it.
            XmlNode? valoresCalculadosNode = No("valores");
            // When infDPS or its valores is missing, ObterNoFilho returns null and the ?? falls
            // back to the first valores in the document, so both variables then hold the same
            // node.
            XmlNode? valoresNode = ObterNoFilho(No("infDPS"), "valores") ?? valoresCalculadosNode;
            string vServ = ObterValorFormatado(valoresNode, "vServ");
            // A zero is compared in the current culture's "C2" form, as ObterValorFormatado
            // writes it. The same applies to the IR and INSS fallbacks below.
            if (vServ == 0m.ToString("C2")) vServ = ObterValorFormatado(valoresNode, "vServPrest");
            
            // Deductions and discounts come from the declared values, and any missing one prints
            // as zero.
            string vDeducoes = ObterValorFormatado(valoresNode, "vDeducoes");
            string vDescIncond = ObterValorFormatado(valoresNode, "vDescIncond");
            string vDescCond = ObterValorFormatado(valoresNode, "vDescCond");
            string vBC = ObterValorFormatado(valoresCalculadosNode, "vBC");
            // Passing true prints the rate with two decimals and a percent sign instead of as
            // currency.
            string pAliq = ObterValorFormatado(valoresCalculadosNode, "pAliqAplic", true);
            string vISS = ObterValorFormatado(valoresCalculadosNode, "vISSQN");

            string issRetidoStr = "NÃO";
            // trib is tried before tribMun, both searched at any depth under the declared valores.
            XmlNode? tribMunNode = ObterNoFilho(valoresNode, "trib") ?? ObterNoFilho(valoresNode, "tribMun");
            if (tribMunNode != null)
            {
                string tribIss = ObterTexto(tribMunNode, "tpRetISSQN", "");
                // Only the codes "2" (by the client) and "3" (by the intermediary) mark the ISS as
                // withheld. Code "1", any other code, an empty value or a missing trib/tribMun
                // node shows "NÃO".
                if (tribIss == "2" || tribIss == "3") issRetidoStr = "SIM";
            }

            // vLiq is read from the computed block only, so a note without that element prints a
            // zero net value.
            string vLiq = ObterValorFormatado(valoresCalculadosNode, "vLiq");
            
            // The federal withholdings come from the declared values, and each missing element
            // prints as zero.
            string vPIS = ObterValorFormatado(valoresNode, "vRetPIS");
            string vCOFINS = ObterValorFormatado(valoresNode, "vRetCOFINS");
            string vCSLL = ObterValorFormatado(valoresNode, "vRetCSLL");
            string vIR = ObterValorFormatado(valoresNode, "vRetIRRF");
            // With no vRetIRRF element, the default "0,00" formats to the zero string, the
            // comparison matches, and vRetIR is read instead. If vRetIR is also absent, the zero
            // stands.
            if (vIR == 0m.ToString("C2")) vIR = ObterValorFormatado(valoresNode, "vRetIR");
            string vINSS = ObterValorFormatado(valoresNode, "vRetPrev");
            // vRetPrev wins over vRetINSS unless it is absent or zero.
            if (vINSS == 0m.ToString("C2")) vINSS = ObterValorFormatado(valoresNode, "vRetINSS");

            // infCpl fills the observations box and defaults to "---".
            string infAdic = ObterTexto(doc.DocumentElement, "infCpl", "---");
            // The sync's list of names is tried in order, and the first node found supplies the
            // replaced-invoice identifier.
            XmlNode? substNode = NfeMonitorService.ObterNoNotaSubstituida(doc);
            // A node that exists but holds only whitespace adds no notice.
            if (substNode != null && !string.IsNullOrEmpty(substNode.InnerText.Trim()))
            {
                string chSubst = substNode.InnerText.Trim();
                string msgSubst = $"Esta NFS-e substitui a nota fiscal de chave/identificação: {chSubst}.";
                // The notice replaces the "---" placeholder when there were no observations;
                // otherwise it goes on a new line after them.
                if (infAdic == "---") infAdic = msgSubst;
                else infAdic += "\n" + msgSubst;
            }

            // ==========================================
            // 2. CONFIGURAÇÃO E MONTAGEM DO LAYOUT QUESTPDF
            // ==========================================
            QuestPDF.Settings.License = LicenseType.Community;

            // The license assignment just above is a global QuestPDF setting, so it stays in place
            // for this and any later document in the process. There is one page definition;
            // content that does not fit continues on further A4 pages, each with the same footer.
            QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Margin with a single value sets all four sides to 1 cm.
                    page.Size(PageSizes.A4);
                    page.Margin(1f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    
                    // Every Text below inherits 8 pt black Arial unless it sets its own size or
                    // color.
                    page.DefaultTextStyle(x => x.FontSize(8f).FontFamily("Arial").FontColor(Colors.Black));

                    page.Footer()
                        .AlignRight()
                        .Text(text =>
                        {
                            text.Span("DANFSe - Documento Auxiliar da NFS-e  |  Página ").FontSize(7f).FontColor(Colors.Grey.Darken1);
                            // CurrentPageNumber and TotalPages are filled in by QuestPDF at render
                            // time, giving footer text such as "Página 1 de 2".
                            text.CurrentPageNumber().FontSize(7f).FontColor(Colors.Grey.Darken1);
                            text.Span(" de ").FontSize(7f).FontColor(Colors.Grey.Darken1);
                            text.TotalPages().FontSize(7f).FontColor(Colors.Grey.Darken1);
                        });

                    page.Content()
                        .Column(col =>
                        {
                            // 8 pt of vertical space separates each boxed section, A through G, in
                            // the order they are added.
                            col.Spacing(8f);

                            // -----------------------------------
                            // A. CABEÇALHO PADRÃO / IDENTIFICAÇÃO DA NOTA
                            // -----------------------------------
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Row(row =>
                            {
                                // The three header cells share the width in the ratio 2.5 : 3.5 :
                                // 2. The middle cell, which holds the key, gets 3.5 / 8 of the
                                // usable width.
                                row.RelativeItem(2.5f).Padding(6f).Column(c =>
                                {
                                    c.Item().Text("NFS-e").FontSize(16f).Bold().FontColor("#0078D4");
                                    c.Item().Text("Nota Fiscal de Serviço Eletrônica").FontSize(8f).Bold();
                                    c.Item().Text("Padrão Nacional (Receita Federal/ADN)").FontSize(7f).FontColor(Colors.Grey.Darken1);
                                });

                                row.RelativeItem(3.5f).BorderLeft(1f).BorderColor(Colors.Grey.Darken2).Padding(6f).Column(c =>
                                {
                                    c.Item().AlignCenter().Text("DOCUMENTO AUXILIAR DA NFS-e").FontSize(9f).Bold();
                                    c.Item().AlignCenter().Text("DANFSe").FontSize(11f).Bold().FontColor("#0078D4");
                                    // The key is printed in groups of four characters when it has
                                    // at least 44; a shorter value, including "---", appears as
                                    // is.
                                    c.Item().PaddingTop(3f).Text("Chave Acesso: " + FormatarChaveAcesso(chaveAcesso)).FontSize(7f).Bold().AlignCenter();
                                });

                                row.RelativeItem(2f).BorderLeft(1f).BorderColor(Colors.Grey.Darken2).Padding(6f).Column(c =>
                                {
                                    c.Item().Text("NÚMERO DA NOTA").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                    c.Item().Text(numNota).FontSize(11f).Bold();
                                    c.Item().PaddingTop(2f).Text("SÉRIE").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                    c.Item().Text(serie).FontSize(8f).Bold();
                                });
                            });

                            // These are three equal-width cells, and each one after the first
                            // draws a left border to separate it from its neighbour.
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Row(row =>
                            {
                                row.RelativeItem(1f).Padding(4f).Column(c =>
                                {
                                    c.Item().Text("DATA E HORA DE EMISSÃO").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                    c.Item().Text(dataEmissaoStr).FontSize(8f).Bold();
                                });
                                row.RelativeItem(1f).BorderLeft(1f).BorderColor(Colors.Grey.Darken2).Padding(4f).Column(c =>
                                {
                                    c.Item().Text("DATA DE COMPETÊNCIA").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                    c.Item().Text(competencia).FontSize(8f).Bold();
                                });
                                row.RelativeItem(1f).BorderLeft(1f).BorderColor(Colors.Grey.Darken2).Padding(4f).Column(c =>
                                {
                                    c.Item().Text("CÓDIGO DE VERIFICAÇÃO").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                    c.Item().Text(codVerif).FontSize(8f).Bold();
                                });
                            });

                            // -----------------------------------
                            // B. DADOS DO PRESTADOR DE SERVIÇO
                            // -----------------------------------
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(prest =>
                            {
                                prest.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5f).PaddingVertical(2f).Text("PRESTADOR DO SERVIÇO").FontSize(7f).Bold();
                                prest.Item().BorderTop(1f).BorderColor(Colors.Grey.Darken2).Padding(6f).Row(row =>
                                {
                                    row.RelativeItem(5f).Column(c =>
                                    {
                                        c.Item().Text("RAZÃO SOCIAL").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        c.Item().Text(prestNome).FontSize(9f).Bold();
                                        // The trade-name line is left out both when xFant is
                                        // absent ("---") and when the element is empty.
                                        if (!string.IsNullOrEmpty(prestFant) && prestFant != "---")
                                        {
                                            c.Item().Text("Nome Fantasia: " + prestFant).FontSize(8f);
                                        }
                                        c.Item().PaddingTop(3f).Text("ENDEREÇO").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        // Empty nro and xCpl leave gaps in this line, as in "Rua
                                        // X, nº  - Bairro: ...". FormatarCEP turns the default
                                        // "---" into an empty string.
                                        c.Item().Text($"{prestLogra}, nº {prestNum} {prestCompl} - Bairro: {prestBairro} - CEP: {FormatarCEP(prestCEP)}").FontSize(8f);
                                        c.Item().Text("Município: " + prestMun + " - UF: " + prestUF).FontSize(8f);
                                    });

                                    row.RelativeItem(3f).BorderLeft(1f).BorderColor(Colors.Grey.Lighten2).PaddingLeft(10f).Column(c =>
                                    {
                                        c.Item().Text("CNPJ").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        // FormatarCnpj strips non-digits first, so a missing CNPJ
                                        // ("---") prints as an empty string under the label.
                                        c.Item().Text(FormatarCnpj(prestCnpj)).FontSize(9f).Bold();
                                        c.Item().PaddingTop(3f).Text("INSCRIÇÃO MUNICIPAL").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        c.Item().Text(prestIM).FontSize(8f).Bold();
                                        c.Item().PaddingTop(3f).Text("CONTATO").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        c.Item().Text("Email: " + prestEmail).FontSize(7f);
                                        c.Item().Text("Telefone: " + prestFone).FontSize(7f);
                                    });
                                });
                            });

                            // -----------------------------------
                            // C. DADOS DO TOMADOR DE SERVIÇO
                            // -----------------------------------
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(toma =>
                            {
                                toma.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5f).PaddingVertical(2f).Text("TOMADOR DO SERVIÇO").FontSize(7f).Bold();
                                toma.Item().BorderTop(1f).BorderColor(Colors.Grey.Darken2).Padding(6f).Row(row =>
                                {
                                    row.RelativeItem(5f).Column(c =>
                                    {
                                        c.Item().Text("NOME / RAZÃO SOCIAL").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        c.Item().Text(tomaNome).FontSize(9f).Bold();
                                        c.Item().PaddingTop(3f).Text("ENDEREÇO").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        // Same layout as the provider address with the client's
                                        // fields; there is no trade-name line here.
                                        c.Item().Text($"{tomaLogra}, nº {tomaNum} {tomaCompl} - Bairro: {tomaBairro} - CEP: {FormatarCEP(tomaCEP)}").FontSize(8f);
                                        c.Item().Text("Município: " + tomaMun + " - UF: " + tomaUF).FontSize(8f);
                                    });

                                    row.RelativeItem(3f).BorderLeft(1f).BorderColor(Colors.Grey.Lighten2).PaddingLeft(10f).Column(c =>
                                    {
                                        c.Item().Text("CNPJ / CPF").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        // The mask depends on digit count: 14 digits get the CNPJ
                                        // mask, 11 the CPF mask, and any other count prints the
                                        // bare digits.
                                        c.Item().Text(FormatarCnpj(tomaCnpj)).FontSize(9f).Bold();
                                        c.Item().PaddingTop(3f).Text("INSCRIÇÃO MUNICIPAL").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        c.Item().Text(tomaIM).FontSize(8f).Bold();
                                        c.Item().PaddingTop(3f).Text("CONTATO").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        c.Item().Text("Email: " + tomaEmail).FontSize(7f);
                                        c.Item().Text("Telefone: " + tomaFone).FontSize(7f);
                                    });
                                });
                            });

                            // -----------------------------------
                            // D. DESCRIÇÃO DO SERVIÇO
                            // -----------------------------------
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(serv =>
                            {
                                serv.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5f).PaddingVertical(2f).Text("DESCRIÇÃO DOS SERVIÇOS").FontSize(7f).Bold();
                                serv.Item().BorderTop(1f).BorderColor(Colors.Grey.Darken2).Padding(6f).Column(c =>
                                {
                                    c.Item().Text("Código de Tributação Nacional: " + cTribNac).FontSize(8f).Bold().FontColor("#0078D4");
                                    // The description is one text block with 1.2 line height, and
                                    // long text wraps inside the box.
                                    c.Item().PaddingTop(4f).Text(xDescServ).FontSize(8.5f).LineHeight(1.2f);
                                });
                            });

                            // -----------------------------------
                            // E. VALORES DO SERVIÇO E CÁLCULO DO ISS
                            // -----------------------------------
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(vals =>
                            {
                                vals.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5f).PaddingVertical(2f).Text("VALORES DO SERVIÇO E TRIBUTAÇÃO").FontSize(7f).Bold();
                                vals.Item().BorderTop(1f).BorderColor(Colors.Grey.Darken2).Table(table =>
                                {
                                    // Eight equal columns match the eight cells added below, so
                                    // the table fills exactly one row; adding a cell would start a
                                    // second row.
                                    table.ColumnsDefinition(x =>
                                    {
                                        x.RelativeColumn(1f);
                                        x.RelativeColumn(1f);
                                        x.RelativeColumn(1f);
                                        x.RelativeColumn(1f);
                                        x.RelativeColumn(1f);
                                        x.RelativeColumn(1f);
                                        x.RelativeColumn(1f);
                                        x.RelativeColumn(1f);
                                    });

                                    // Cells fill the table left to right in call order. Each one
                                    // draws right and bottom borders, and destaq switches the
                                    // value to the blue used for the service amount.
                                    void CelulaGrid(string rotulo, string valor, bool destaq = false)
                                    {
                                        table.Cell()
                                            .BorderRight(1f)
                                            .BorderBottom(1f)
                                            .BorderColor(Colors.Grey.Lighten2)
                                            .Padding(4f)
                                            .Column(c =>
                                            {
                                                c.Item().Text(rotulo).FontSize(5.5f).Bold().FontColor(Colors.Grey.Darken1);
                                                // The cast gives the hex string and the Colors
                                                // constant one type, so the conditional expression
                                                // compiles.
                                                c.Item().Text(valor).FontSize(7.5f).Bold().FontColor(destaq ? (Color)"#0078D4" : Colors.Black);
                                            });
                                    }

                                    CelulaGrid("VALOR DO SERVIÇO", vServ, true);
                                    CelulaGrid("DESC. INCOND.", vDescIncond);
                                    CelulaGrid("DESC. COND.", vDescCond);
                                    CelulaGrid("DEDUÇÕES B.C.", vDeducoes);
                                    CelulaGrid("BASE CÁLCULO", vBC);
                                    CelulaGrid("ALÍQUOTA", pAliq);
                                    CelulaGrid("VALOR DO ISSQN", vISS);
                                    
                                    // The eighth cell is written inline without a right border
                                    // because it sits at the right edge, where the enclosing box
                                    // already draws one.
                                    table.Cell()
                                        .BorderBottom(1f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Padding(4f)
                                        .Column(c =>
                                        {
                                            c.Item().Text("ISS RETIDO?").FontSize(5.5f).Bold().FontColor(Colors.Grey.Darken1);
                                            c.Item().Text(issRetidoStr).FontSize(7.5f).Bold();
                                        });
                                });

                                // The net value sits below the table in two fixed-width items, a
                                // 150 pt label and a 100 pt amount, pushed to the right.
                                vals.Item().Padding(5f).AlignRight().Row(row =>
                                {
                                    row.ConstantItem(150f).AlignRight().Text("VALOR LÍQUIDO DA NFS-e:").FontSize(9f).Bold();
                                    // The net amount is the only green value and, at 11 pt, the
                                    // largest figure in this section.
                                    row.ConstantItem(100f).AlignRight().Text(vLiq).FontSize(11f).Bold().FontColor("#107C10");
                                });
                            });

                            // -----------------------------------
                            // F. RETENÇÕES TRIBUTÁRIAS (PIS/COFINS/IR/CSLL)
                            // -----------------------------------
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(ret =>
                            {
                                ret.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5f).PaddingVertical(2f).Text("RETENÇÕES TRIBUTÁRIAS FEDERAIS").FontSize(7f).Bold();
                                ret.Item().BorderTop(1f).BorderColor(Colors.Grey.Darken2).Row(row =>
                                {
                                    // Each call appends an equal-width item with a right border to
                                    // the same row. With the INSS item after them, the row has
                                    // five equal parts, each a fifth of the width.
                                    void CelulaRet(string nome, string valor)
                                    {
                                        row.RelativeItem(1f).BorderRight(1f).BorderColor(Colors.Grey.Lighten2).Padding(4f).Column(c =>
                                        {
                                            c.Item().AlignCenter().Text(nome).FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                            c.Item().AlignCenter().Text(valor).FontSize(8f).Bold();
                                        });
                                    }

                                    CelulaRet("PIS RETIDO", vPIS);
                                    CelulaRet("COFINS RETIDO", vCOFINS);
                                    CelulaRet("CSLL RETIDO", vCSLL);
                                    CelulaRet("IRRF RETIDO", vIR);
                                    
                                    // INSS is added inline without a right border because it is
                                    // the row's last item, against the box edge.
                                    row.RelativeItem(1f).Padding(4f).Column(c =>
                                    {
                                        c.Item().AlignCenter().Text("INSS RETIDO").FontSize(6f).Bold().FontColor(Colors.Grey.Darken1);
                                        c.Item().AlignCenter().Text(vINSS).FontSize(8f).Bold();
                                    });
                                });
                            });

                            // -----------------------------------
                            // G. OBSERVAÇÕES ADICIONAIS
                            // -----------------------------------
                            col.Item().Border(1f).BorderColor(Colors.Grey.Darken2).Column(inf =>
                            {
                                inf.Item().Background(Colors.Grey.Lighten3).PaddingHorizontal(5f).PaddingVertical(2f).Text("INFORMAÇÕES COMPLEMENTARES / OBSERVAÇÕES").FontSize(7f).Bold();
                                // A "\n" in infAdic, such as the one before the replacement
                                // notice, is rendered as a line break.
                                inf.Item().BorderTop(1f).BorderColor(Colors.Grey.Darken2).Padding(6f).Text(infAdic).FontSize(7.5f).LineHeight(1.2f);
                            });
                        });
                });
            }).GeneratePdf(pdfCaminho);
        }

        /// <summary>
        /// Keeps only digits, then applies a mask by length. "12.345.678/0001-90" becomes
        /// "12345678000190", 14 digits, and comes back as 12.345.678/0001-90. An 11-digit CPF such
        /// as "12345678901" becomes 123.456.789-01. Any other length, including zero digits from
        /// "---", returns the bare digit string.
        /// </summary>
        private static string FormatarCnpj(string cnpj)
        {
            cnpj = new string(cnpj.Where(char.IsDigit).ToArray());
            // Parsing to UInt64 drops leading zeros, but the mask's zero placeholders restore
            // them, so "01234567000190" still prints as 01.234.567/0001-90. Fourteen digits stay
            // well inside UInt64's 20-digit range.
            if (cnpj.Length == 14)
                return Convert.ToUInt64(cnpj).ToString(@"00\.000\.000\/0000\-00");
            if (cnpj.Length == 11)
                return Convert.ToUInt64(cnpj).ToString(@"000\.000\.000\-00");
            return cnpj;
        }

        /// <summary>
        /// Uses the same digit filter as FormatarCnpj. Exactly 8 digits get the 5-3 mask, so
        /// "01310100" becomes 01310-100, with the leading zero kept by the mask. Other lengths
        /// return just the digits, so "---" yields an empty string.
        /// </summary>
        private static string FormatarCEP(string cep)
        {
            cep = new string(cep.Where(char.IsDigit).ToArray());
            if (cep.Length == 8)
                return Convert.ToUInt64(cep).ToString(@"00000\-000");
            return cep;
        }

        /// <summary>
        /// Splits a key of 44 or more characters into space-separated groups of four and leaves
        /// shorter, null or empty input unchanged.
        /// </summary>
        private static string FormatarChaveAcesso(string chave)
        {
            if (string.IsNullOrEmpty(chave) || chave.Length < 44) return chave;
            // The group count (Length + 3) / 4 rounds up. A 44-character key gives 11 full groups,
            // and a 50-character one gives (50 + 3) / 4 = 13 groups. The last group holds the
            // remaining 2 characters because Math.Min shortens the final Substring.
            return string.Join(" ", Enumerable.Range(0, (chave.Length + 3) / 4)
                .Select(i => chave.Substring(i * 4, Math.Min(4, chave.Length - i * 4))));
        }
    }
}
