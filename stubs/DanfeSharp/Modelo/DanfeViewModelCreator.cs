// Stand-in for the DanfeSharp library, written from its caller in this project.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DanfeSharp.Modelo
{
    /// <summary>Builds a <see cref="DanfeViewModel"/> from an NF-e XML file.</summary>
    public static class DanfeViewModelCreator
    {
        /// <summary>
        /// Reads an NF-e XML: an nfeProc (NFe plus protNFe) or a bare NFe. Elements are matched by
        /// local name, so the namespace and prefixes do not matter. Decimals are read with '.'
        /// as the separator, as the NF-e layout writes them.
        /// </summary>
        /// <exception cref="FileNotFoundException">The file does not exist.</exception>
        /// <exception cref="InvalidDataException">The XML holds no infNFe element.</exception>
        public static DanfeViewModel CriarDeArquivoXml(string caminho)
        {
            if (!File.Exists(caminho))
                throw new FileNotFoundException("Arquivo XML da NF-e não encontrado.", caminho);

            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            XDocument documento;
            using (var leitor = XmlReader.Create(caminho, settings))
                documento = XDocument.Load(leitor);
            return Criar(documento);
        }

        private static DanfeViewModel Criar(XDocument documento)
        {
            var infNFe = documento.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe")
                ?? throw new InvalidDataException("O XML não contém uma NF-e (elemento infNFe não encontrado).");

            var modelo = new DanfeViewModel();

            var id = (string?)infNFe.Attribute("Id") ?? "";
            modelo.ChaveAcesso = id.StartsWith("NFe", StringComparison.Ordinal) ? id.Substring(3) : id;

            var ide = Filho(infNFe, "ide");
            modelo.NfNumero = Texto(ide, "nNF");
            modelo.NfSerie = Texto(ide, "serie");
            modelo.NaturezaOperacao = Texto(ide, "natOp");
            modelo.DataHoraEmissao = Data(Texto(ide, "dhEmi")) ?? Data(Texto(ide, "dEmi"));

            modelo.Emitente = Empresa(Filho(infNFe, "emit"), "enderEmit");
            modelo.Destinatario = Empresa(Filho(infNFe, "dest"), "enderDest");

            foreach (var det in infNFe.Elements().Where(e => e.Name.LocalName == "det"))
            {
                var prod = Filho(det, "prod");
                modelo.Produtos.Add(new ProdutoViewModel
                {
                    Codigo = Texto(prod, "cProd"),
                    Descricao = Texto(prod, "xProd"),
                    Quantidade = Decimal(Texto(prod, "qCom")) ?? 0m,
                    ValorUnitario = Decimal(Texto(prod, "vUnCom")) ?? 0m,
                    ValorTotal = Decimal(Texto(prod, "vProd")) ?? 0m
                });
            }

            var icmsTot = Filho(Filho(infNFe, "total"), "ICMSTot");
            modelo.ValorTotalProdutos = Decimal(Texto(icmsTot, "vProd")) ?? 0m;
            modelo.ValorTotalNota = Decimal(Texto(icmsTot, "vNF")) ?? 0m;
            modelo.ValorIcms = Decimal(Texto(icmsTot, "vICMS"));

            var infProt = documento.Descendants().FirstOrDefault(e => e.Name.LocalName == "infProt");
            if (infProt != null)
            {
                var protocolo = Texto(infProt, "nProt");
                modelo.ProtocoloAutorizacao = protocolo.Length > 0 ? protocolo : null;
                modelo.DataHoraAutorizacao = Data(Texto(infProt, "dhRecbto"));
                if (modelo.ChaveAcesso.Length == 0) modelo.ChaveAcesso = Texto(infProt, "chNFe");
            }

            return modelo;
        }

        private static EmpresaViewModel Empresa(XElement? no, string nomeEndereco)
        {
            var endereco = Filho(no, nomeEndereco);
            var cnpj = Texto(no, "CNPJ");
            return new EmpresaViewModel
            {
                RazaoSocial = Texto(no, "xNome"),
                CnpjCpf = cnpj.Length > 0 ? cnpj : Texto(no, "CPF"),
                Logradouro = Texto(endereco, "xLgr"),
                Numero = Texto(endereco, "nro"),
                Bairro = Texto(endereco, "xBairro"),
                Municipio = Texto(endereco, "xMun"),
                Uf = Texto(endereco, "UF"),
                Cep = Texto(endereco, "CEP")
            };
        }

        /// <summary>The first direct child with this local name.</summary>
        private static XElement? Filho(XElement? pai, string nome)
            => pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nome);

        /// <summary>The trimmed text of a direct child, or "" when it is missing.</summary>
        private static string Texto(XElement? pai, string nome) => Filho(pai, nome)?.Value.Trim() ?? "";

        private static decimal? Decimal(string valor)
            => decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var resultado) ? resultado : null;

        private static DateTimeOffset? Data(string valor)
            => valor.Length > 0 && DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var data)
                ? data
                : null;
    }
}
