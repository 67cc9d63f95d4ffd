using System.Collections.Generic;

namespace SolreRio.Models
{
    /// <summary>
    /// Lote de documentos da distribuição por NSU do ADN da NFS-e Nacional.
    /// </summary>
    public class LoteDistribuicaoNSUResponse
    {
        public string StatusProcessamento { get; set; } = string.Empty;
        public List<DocumentoLoteDFe>? LoteDFe { get; set; }
        public List<ErroLoteDFe>? Erros { get; set; }
    }

    public class DocumentoLoteDFe
    {
        public long NSU { get; set; }
        public string? ChaveAcesso { get; set; }
        public string TipoDocumento { get; set; } = string.Empty;
        public string? ArquivoXml { get; set; }
    }

    public class ErroLoteDFe
    {
        public string Codigo { get; set; } = string.Empty;
    }
}
