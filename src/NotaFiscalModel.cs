/*
 * Holds one record's fields as strings, a bool and an int, and tells listeners through
 * INotifyPropertyChanged when some of them change. Each notifying property keeps a private backing
 * field, and its setter stores the value and then calls OnPropertyChanged with its own name. The
 * auto-properties raise no event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolreRio
{
    public class NotaFiscalModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These auto-properties send no change notice, so a view bound to them does not refresh if
        /// they are reassigned later.
        /// </summary>
        public string Prestador { get; set; } = string.Empty;
        public string RazaoSocial { get; set; } = string.Empty;
        public string Competencia { get; set; } = string.Empty;

        public string UrlXml { get; set; } = string.Empty;
        public string UrlDanfe { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;

        /// <summary>
        /// A new instance reports "Pendente" until Status is assigned.
        /// </summary>
        private string _status = "Pendente";
        public string Status
        {
            get => _status;
            // There is no equality check, so the event fires on every assignment, even when the
            // value is unchanged.
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        private string _numero = string.Empty;
        public string Numero
        {
            get => _numero;
            set { _numero = value; OnPropertyChanged(nameof(Numero)); }
        }

        private string _dataEmissao = string.Empty;
        public string DataEmissao
        {
            get => _dataEmissao;
            set { _dataEmissao = value; OnPropertyChanged(nameof(DataEmissao)); }
        }

        private string _valor = string.Empty;
        public string Valor
        {
            get => _valor;
            set { _valor = value; OnPropertyChanged(nameof(Valor)); }
        }

        /// <summary>
        /// Like the first group, these two paths are plain auto-properties and notify no one when
        /// changed.
        /// </summary>
        public string CaminhoXml { get; set; } = string.Empty;
        public string CaminhoPdf { get; set; } = string.Empty;

        private string _chaveAcesso = string.Empty;
        public string ChaveAcesso
        {
            get => _chaveAcesso;
            set { _chaveAcesso = value; OnPropertyChanged(nameof(ChaveAcesso)); }
        }

        /// <summary>
        /// A new instance reports "Sem Manifestação" until a value is assigned.
        /// </summary>
        private string _situacaoManifestacao = "Sem Manifestação";
        public string SituacaoManifestacao
        {
            get => _situacaoManifestacao;
            set { _situacaoManifestacao = value; OnPropertyChanged(nameof(SituacaoManifestacao)); }
        }

        /// <summary>
        /// Defaults to 0 until a value is assigned.
        /// </summary>
        private int _codigoManifestacao;
        public int CodigoManifestacao
        {
            get => _codigoManifestacao;
            set { _codigoManifestacao = value; OnPropertyChanged(nameof(CodigoManifestacao)); }
        }

        private string _protocoloManifestacao = string.Empty;
        public string ProtocoloManifestacao
        {
            get => _protocoloManifestacao;
            set { _protocoloManifestacao = value; OnPropertyChanged(nameof(ProtocoloManifestacao)); }
        }

        private string _dataManifestacao = string.Empty;
        public string DataManifestacao
        {
            get => _dataManifestacao;
            set { _dataManifestacao = value; OnPropertyChanged(nameof(DataManifestacao)); }
        }

        private bool _temXmlCompleto;
        public bool TemXmlCompleto
        {
            get => _temXmlCompleto;
            set { _temXmlCompleto = value; OnPropertyChanged(nameof(TemXmlCompleto)); }
        }

        private string _notaSubstituida = string.Empty;
        public string NotaSubstituida
        {
            get => _notaSubstituida;
            set { _notaSubstituida = value; OnPropertyChanged(nameof(NotaSubstituida)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// If no name is passed, CallerMemberName supplies the caller's member name. Each setter
        /// here passes nameof explicitly instead.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // The null-conditional call does nothing when there are no subscribers. Otherwise the
            // handlers run synchronously, on the thread that called the setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
