// Stand-in for the DanfeSharp library, written from its caller in this project.
using System;
using System.Collections.Generic;

namespace DanfeSharp.Modelo
{
    /// <summary>What a DANFE shows, read from an NF-e XML by <see cref="DanfeViewModelCreator"/>.</summary>
    public sealed class DanfeViewModel
    {
        /// <summary>The 44-digit access key (the infNFe Id without its "NFe" prefix).</summary>
        public string ChaveAcesso { get; set; } = "";
        public string NfNumero { get; set; } = "";
        public string NfSerie { get; set; } = "";
        /// <summary>Emission date and time, with the offset the XML gives.</summary>
        public DateTimeOffset? DataHoraEmissao { get; set; }
        public string NaturezaOperacao { get; set; } = "";

        public EmpresaViewModel Emitente { get; set; } = new EmpresaViewModel();
        public EmpresaViewModel Destinatario { get; set; } = new EmpresaViewModel();

        public List<ProdutoViewModel> Produtos { get; } = new List<ProdutoViewModel>();

        public decimal ValorTotalProdutos { get; set; }
        public decimal ValorTotalNota { get; set; }
        /// <summary>Null when the XML's totals carry no vICMS.</summary>
        public decimal? ValorIcms { get; set; }

        /// <summary>Authorization protocol number (protNFe/infProt/nProt); null for an XML without one.</summary>
        public string? ProtocoloAutorizacao { get; set; }
        public DateTimeOffset? DataHoraAutorizacao { get; set; }
    }

    /// <summary>Emitter or recipient.</summary>
    public sealed class EmpresaViewModel
    {
        public string RazaoSocial { get; set; } = "";
        /// <summary>CNPJ (14 digits) or CPF (11 digits), digits only as in the XML.</summary>
        public string CnpjCpf { get; set; } = "";
        public string Logradouro { get; set; } = "";
        public string Numero { get; set; } = "";
        public string Bairro { get; set; } = "";
        public string Municipio { get; set; } = "";
        public string Uf { get; set; } = "";
        public string Cep { get; set; } = "";
    }

    /// <summary>One product line (det/prod).</summary>
    public sealed class ProdutoViewModel
    {
        public string Codigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public decimal Quantidade { get; set; }
        public decimal ValorUnitario { get; set; }
        public decimal ValorTotal { get; set; }
    }
}
