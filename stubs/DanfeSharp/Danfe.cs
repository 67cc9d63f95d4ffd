// Stand-in for the DanfeSharp library, written from its caller in this project.
using System;
using System.Collections.Generic;
using DanfeSharp.Modelo;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static DanfeSharp.Formatacao;

namespace DanfeSharp
{
    /// <summary>
    /// A DANFE (the printed companion of an NF-e) for one model. <see cref="Gerar"/> lays it out
    /// (header with key, number, series, date, nature of operation and protocol; emitter;
    /// recipient; products; totals; "Página X de Y" footer; a long product list goes on over
    /// further pages) and <see cref="Salvar"/> writes the PDF.
    /// </summary>
    public sealed class Danfe : IDisposable
    {
        private const string Linha = "#616161";
        private const string Rotulo = "#757575";
        private const string Fundo = "#EEEEEE";

        private readonly DanfeViewModel _modelo;
        private readonly string? _creditos;
        private Document? _documento;
        private bool _descartado;

        /// <param name="viewModel">The data to print.</param>
        /// <param name="logoPath">Not supported by this stand-in: it must be null (no logo is drawn).</param>
        /// <param name="creditos">Optional text printed at the left of the footer.</param>
        public Danfe(DanfeViewModel viewModel, string? logoPath = null, string? creditos = null)
        {
            _modelo = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            if (logoPath != null)
                throw new NotSupportedException("Esta versão do DANFE não desenha logotipo; passe null em logoPath.");
            _creditos = creditos;
        }

        /// <summary>Lays the DANFE out. Run it before <see cref="Salvar"/> (Salvar runs it if needed).</summary>
        public void Gerar()
        {
            NaoDescartado();
            _documento = Document.Create(container => container.Page(Pagina));
        }

        /// <summary>Writes the PDF to <paramref name="path"/>, replacing any file there.</summary>
        public void Salvar(string path)
        {
            NaoDescartado();
            if (_documento == null) Gerar();
            _documento!.GeneratePdf(path);
        }

        public void Dispose()
        {
            _documento = null;
            _descartado = true;
        }

        private void NaoDescartado()
        {
            if (_descartado) throw new ObjectDisposedException(nameof(Danfe));
        }

        private void Pagina(PageDescriptor page)
        {
            page.Size(PageSizes.A4);
            page.Margin(1f, Unit.Centimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial").FontColor(Colors.Black));

            page.Footer().PaddingTop(4).Row(row =>
            {
                row.RelativeItem().Text(_creditos ?? "").FontSize(6.5f).FontColor(Rotulo);
                row.RelativeItem().AlignRight().Text(text =>
                {
                    text.Span("Página ").FontSize(7).FontColor(Rotulo);
                    text.CurrentPageNumber().FontSize(7).FontColor(Rotulo);
                    text.Span(" de ").FontSize(7).FontColor(Rotulo);
                    text.TotalPages().FontSize(7).FontColor(Rotulo);
                });
            });

            page.Content().Column(col =>
            {
                col.Spacing(6);
                Cabecalho(col);
                Empresa(col, "EMITENTE", _modelo.Emitente);
                Empresa(col, "DESTINATÁRIO / REMETENTE", _modelo.Destinatario);
                Produtos(col);
                Totais(col);
            });
        }

        private void Cabecalho(ColumnDescriptor col)
        {
            col.Item().Border(1).BorderColor(Linha).Row(row =>
            {
                row.RelativeItem(2.5f).Padding(6).Column(c =>
                {
                    c.Item().AlignCenter().Text("DANFE").FontSize(16).Bold();
                    c.Item().AlignCenter().Text("Documento Auxiliar da").FontSize(7);
                    c.Item().AlignCenter().Text("Nota Fiscal Eletrônica").FontSize(7);
                });

                row.RelativeItem(5.5f).BorderLeft(1).BorderColor(Linha).Padding(6).Column(c =>
                {
                    c.Item().Text("CHAVE DE ACESSO").FontSize(6).Bold().FontColor(Rotulo);
                    c.Item().PaddingTop(2).Text(OuTraco(Chave(_modelo.ChaveAcesso))).FontSize(8).Bold().AlignCenter();
                    c.Item().PaddingTop(4).Text("Consulta de autenticidade no portal nacional da NF-e ou no site da Sefaz autorizadora")
                        .FontSize(6.5f).FontColor(Rotulo).AlignCenter();
                });

                row.RelativeItem(2).BorderLeft(1).BorderColor(Linha).Padding(6).Column(c =>
                {
                    Campo(c, "NÚMERO", OuTraco(_modelo.NfNumero), 11);
                    Campo(c, "SÉRIE", OuTraco(_modelo.NfSerie), 9);
                });
            });

            col.Item().Border(1).BorderColor(Linha).Row(row =>
            {
                row.RelativeItem(4).Padding(4).Column(c => Campo(c, "NATUREZA DA OPERAÇÃO", OuTraco(_modelo.NaturezaOperacao)));
                row.RelativeItem(2).BorderLeft(1).BorderColor(Linha).Padding(4)
                    .Column(c => Campo(c, "DATA DE EMISSÃO", DataHora(_modelo.DataHoraEmissao)));
                var protocolo = _modelo.ProtocoloAutorizacao == null
                    ? "Sem protocolo de autorização"
                    : _modelo.ProtocoloAutorizacao + (_modelo.DataHoraAutorizacao == null ? "" : " - " + DataHora(_modelo.DataHoraAutorizacao));
                row.RelativeItem(4).BorderLeft(1).BorderColor(Linha).Padding(4)
                    .Column(c => Campo(c, "PROTOCOLO DE AUTORIZAÇÃO DE USO", protocolo));
            });
        }

        private static void Empresa(ColumnDescriptor col, string titulo, EmpresaViewModel empresa)
        {
            col.Item().Border(1).BorderColor(Linha).Column(c =>
            {
                BarraTitulo(c, titulo);
                c.Item().BorderTop(1).BorderColor(Linha).Padding(5).Row(row =>
                {
                    row.RelativeItem(6).Column(c2 =>
                    {
                        Campo(c2, "NOME / RAZÃO SOCIAL", OuTraco(empresa.RazaoSocial), 9);
                        var numero = string.IsNullOrWhiteSpace(empresa.Numero) ? "" : ", " + empresa.Numero;
                        var bairro = string.IsNullOrWhiteSpace(empresa.Bairro) ? "" : " - " + empresa.Bairro;
                        c2.Item().PaddingTop(3).Column(c3 =>
                            Campo(c3, "ENDEREÇO", OuTraco(empresa.Logradouro + numero + bairro)));
                    });
                    row.RelativeItem(3).BorderLeft(1).BorderColor(Colors.Grey.Lighten2).PaddingLeft(8).Column(c2 =>
                    {
                        Campo(c2, "CNPJ / CPF", OuTraco(CnpjCpf(empresa.CnpjCpf)), 8.5f);
                        var municipio = OuTraco(empresa.Municipio) + " / " + OuTraco(empresa.Uf);
                        c2.Item().PaddingTop(3).Column(c3 => Campo(c3, "MUNICÍPIO / UF", municipio));
                        c2.Item().PaddingTop(3).Column(c3 => Campo(c3, "CEP", OuTraco(Cep(empresa.Cep))));
                    });
                });
            });
        }

        private void Produtos(ColumnDescriptor col)
        {
            col.Item().Border(1).BorderColor(Linha).Column(c =>
            {
                BarraTitulo(c, "DADOS DOS PRODUTOS / SERVIÇOS");
                c.Item().BorderTop(1).BorderColor(Linha).Table(table =>
                {
                    table.ColumnsDefinition(x =>
                    {
                        x.RelativeColumn(1.4f);
                        x.RelativeColumn(4.6f);
                        x.RelativeColumn(1.2f);
                        x.RelativeColumn(1.5f);
                        x.RelativeColumn(1.5f);
                    });

                    void Titulo(string texto, bool direita)
                    {
                        var celula = table.Cell().Background(Fundo).BorderBottom(1).BorderColor(Linha).Padding(3);
                        var t = celula.Text(texto).FontSize(6.5f).Bold();
                        if (direita) t.AlignRight();
                    }

                    void Celula(string texto, bool direita)
                    {
                        var t = table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(texto).FontSize(7.5f);
                        if (direita) t.AlignRight();
                    }

                    Titulo("CÓDIGO", false);
                    Titulo("DESCRIÇÃO DO PRODUTO / SERVIÇO", false);
                    Titulo("QUANTIDADE", true);
                    Titulo("VALOR UNITÁRIO", true);
                    Titulo("VALOR TOTAL", true);

                    if (_modelo.Produtos.Count == 0)
                    {
                        Celula("---", false);
                        Celula("Nenhum produto informado no XML", false);
                        Celula("", true);
                        Celula("", true);
                        Celula("", true);
                    }

                    foreach (var produto in _modelo.Produtos)
                    {
                        Celula(OuTraco(produto.Codigo), false);
                        Celula(OuTraco(produto.Descricao), false);
                        Celula(Quantidade(produto.Quantidade), true);
                        Celula(ValorUnitario(produto.ValorUnitario), true);
                        Celula(Moeda(produto.ValorTotal), true);
                    }
                });
            });
        }

        private void Totais(ColumnDescriptor col)
        {
            col.Item().Border(1).BorderColor(Linha).Column(c =>
            {
                BarraTitulo(c, "CÁLCULO DO IMPOSTO / TOTAIS");
                c.Item().BorderTop(1).BorderColor(Linha).Row(row =>
                {
                    var valores = new List<(string, string)>
                    {
                        ("VALOR TOTAL DOS PRODUTOS", Moeda(_modelo.ValorTotalProdutos)),
                        ("VALOR DO ICMS", _modelo.ValorIcms == null ? "---" : Moeda(_modelo.ValorIcms.Value)),
                        ("VALOR TOTAL DA NOTA", Moeda(_modelo.ValorTotalNota)),
                    };
                    for (var i = 0; i < valores.Count; i++)
                    {
                        var (rotulo, valor) = valores[i];
                        var item = row.RelativeItem();
                        if (i > 0) item = item.BorderLeft(1).BorderColor(Colors.Grey.Lighten2);
                        item.Padding(4).Column(c2 =>
                        {
                            c2.Item().AlignRight().Text(rotulo).FontSize(6).Bold().FontColor(Rotulo);
                            c2.Item().AlignRight().Text(valor).FontSize(i == valores.Count - 1 ? 10 : 8.5f).Bold();
                        });
                    }
                });
            });
        }

        /// <summary>A grey title bar at the top of a box.</summary>
        private static void BarraTitulo(ColumnDescriptor c, string titulo)
            => c.Item().Background(Fundo).PaddingHorizontal(5).PaddingVertical(2).Text(titulo).FontSize(7).Bold();

        /// <summary>A small grey label over its value.</summary>
        private static void Campo(ColumnDescriptor c, string rotulo, string valor, float tamanho = 8)
        {
            c.Item().Text(rotulo).FontSize(6).Bold().FontColor(Rotulo);
            c.Item().Text(valor).FontSize(tamanho).Bold();
        }
    }
}
