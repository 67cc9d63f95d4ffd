using SolreRio.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolreRio
{
    public partial class ScraperNfeWindow : Window
    {
        /// <summary>
        /// Starts empty so the field is non-null even when the constructor returns early because
        /// no company is active.
        /// </summary>
        private readonly string _cnpj = string.Empty;

        /// <summary>
        /// If no company is active, the constructor closes the window and returns before loading
        /// anything. MainWindow checks for an active company before creating it, so it never shows
        /// a window closed here.
        /// </summary>
        public ScraperNfeWindow()
        {
            InitializeComponent();

            if (App.CurrentCompany == null)
            {
                MessageBox.Show("Nenhuma empresa ativa selecionada no sistema. Selecione uma empresa antes de acessar o módulo NF-e.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Close();
                return;
            }

            // The CNPJ is captured once, so a company switch while the window is open cannot mix
            // two companies' notes. MainWindow closes this window when the company changes.
            _cnpj = App.CurrentCompany.Cnpj;

            // Período padrão: do primeiro dia do mês atual até hoje
            dpDataInicial.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dpDataFinal.SelectedDate = DateTime.Today;

            NfeMonitorService.Instance.OnSyncStateChanged += AtualizarStatusMonitor;
            // The monitor event fires only on later changes, so the button is painted once here
            // with the current state.
            AtualizarStatusMonitor(NfeMonitorService.Instance.IsSyncing);

            CarregarNotas();
        }

        /// <summary>
        /// Reads the notes of the chosen period and type from the company's database and applies
        /// the quick search in memory. Used by the filter button, after a manual query and
        /// after a manifestação.
        /// </summary>
        private void CarregarNotas()
        {
            try
            {
                if (dpDataInicial.SelectedDate == null || dpDataFinal.SelectedDate == null)
                {
                    MessageBox.Show("Informe a Data Inicial e a Data Final.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                DateTime dataInicio = dpDataInicial.SelectedDate.Value.Date;
                DateTime dataFim = dpDataFinal.SelectedDate.Value.Date;
                if (dataInicio > dataFim)
                {
                    MessageBox.Show("A Data Inicial não pode ser posterior à Data Final.", "Período Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // "Todos" busca entradas e saídas
                string tipo = (cbTipo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Todos";
                bool buscarEntradas = tipo != "Saidas";
                bool buscarSaidas = tipo != "Entradas";

                List<NotaFiscalModel> notas = DatabaseService.ListarNfeNotasLocais(_cnpj, dataInicio, dataFim, buscarEntradas, buscarSaidas);
                notas = AplicarBuscaRapida(notas, txtBuscaRapida.Text);

                dgNotas.ItemsSource = notas;
                lblTotalNotas.Text = $"{notas.Count} nota(s) listada(s)";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao carregar as notas locais: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Keeps the notes whose CNPJ/CPF or Razão Social contains the typed text. The CNPJ/CPF
        /// column is masked, so a document typed with or without the mask is compared by digits.
        /// </summary>
        internal static List<NotaFiscalModel> AplicarBuscaRapida(List<NotaFiscalModel> notas, string texto)
        {
            string busca = (texto ?? "").Trim();
            if (busca.Length == 0) return notas;

            // Only text made of digits and mask characters counts as a document; otherwise a name
            // such as "Posto 2 Irmãos" would match every CNPJ that contains a 2.
            string buscaDigitos = SomenteDigitos(busca);
            bool buscaPorDocumento = buscaDigitos.Length > 0 && busca.All(c => char.IsDigit(c) || ".-/ ".Contains(c));

            return notas.Where(n =>
                    (n.Prestador ?? "").Contains(busca, StringComparison.OrdinalIgnoreCase)
                    || (buscaPorDocumento && SomenteDigitos(n.Prestador).Contains(buscaDigitos))
                    || (n.RazaoSocial ?? "").Contains(busca, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static string SomenteDigitos(string? texto)
        {
            return new string((texto ?? "").Where(char.IsDigit).ToArray());
        }

        private void BtnFiltrarLocais_Click(object sender, RoutedEventArgs e)
        {
            CarregarNotas();
        }

        private async void BtnConsultar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button state follows OnSyncStateChanged, which disables it during the run.
                await NfeMonitorService.Instance.SincronizarNotasManualAsync();
                CarregarNotas();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao consultar a SEFAZ: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handler of the monitor event; the NFS-e window follows the same rule through
        /// AtualizarBotaoConsultar.
        /// </summary>
        private void AtualizarStatusMonitor(bool sincronizando)
        {
            // The sync event may be raised off the UI thread, so the call is re-queued on the
            // dispatcher before touching controls.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => AtualizarStatusMonitor(sincronizando)));
                return;
            }

            AtualizarBotaoConsultar(btnConsultar, "Consultar SEFAZ", _cnpj, sincronizando);
        }

        /// <summary>
        /// Manual queries are locked while automatic sync is on: two callers consulting the SEFAZ
        /// for the same CNPJ lead to Rejeição 656 (consumo indevido) and a temporary block.
        /// </summary>
        internal static void AtualizarBotaoConsultar(Button botao, string rotulo, string cnpj, bool sincronizando)
        {
            if (sincronizando)
            {
                botao.IsEnabled = false;
                botao.Opacity = 0.6;
                botao.Content = "⏳ SINCRONIZANDO...";
                botao.ToolTip = "Sincronização de notas em andamento.";
                return;
            }

            // Read from the database each time, so a change made in Configurações is picked up.
            // A missing parameter counts as enabled.
            bool autoAtivo = DatabaseService.ObterParametroLocal(cnpj, "Monitor_SincronismoAutomatico", "True").Equals("True", StringComparison.OrdinalIgnoreCase);

            botao.IsEnabled = !autoAtivo;
            botao.Opacity = autoAtivo ? 0.5 : 1.0;
            botao.Content = rotulo;
            botao.ToolTip = autoAtivo
                ? "O sincronismo automático está ativo. Para consultar manualmente, desative-o em Configurações (evita a Rejeição 656 - consumo indevido)."
                : null;
        }

        private void BtnGerarPdf_Click(object sender, RoutedEventArgs e)
        {
            GerarPdfDaNota(dgNotas.SelectedItem, "DANFE", DanfeNfeGenerator.GerarDanfePdf);
        }

        /// <summary>
        /// Saves the PDF of the selected note (DANFE or DANFSe) where the user chooses and offers
        /// to open it.
        /// </summary>
        internal static void GerarPdfDaNota(object? selecionada, string documento, Action<string, string> gerar)
        {
            try
            {
                if (selecionada is not NotaFiscalModel nota)
                {
                    MessageBox.Show("Selecione uma nota na lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrEmpty(nota.CaminhoXml) || !File.Exists(nota.CaminhoXml))
                {
                    MessageBox.Show("O arquivo XML desta nota não foi encontrado no computador.", "XML não encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = $"Salvar {documento} em PDF",
                    FileName = $"{documento}_{nota.ChaveAcesso}.pdf",
                    DefaultExt = ".pdf",
                    Filter = "Arquivo PDF (*.pdf)|*.pdf"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    string caminhoDestino = saveFileDialog.FileName;
                    // The wait cursor is restored in finally, so a generation error does not leave
                    // it stuck.
                    Mouse.OverrideCursor = Cursors.Wait;
                    try
                    {
                        gerar(nota.CaminhoXml, caminhoDestino);
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }

                    OferecerAbrirArquivo(caminhoDestino, $"{documento} gerado com sucesso!", $"{documento} Gerado");
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Erro ao gerar o {documento}:\n" + ex.Message, "Erro na Geração do PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        internal static void OferecerAbrirArquivo(string caminho, string mensagem, string titulo)
        {
            var result = MessageBox.Show($"{mensagem}\n\n{caminho}\n\nDeseja abrir o arquivo agora?", titulo, MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = caminho,
                    UseShellExecute = true
                });
            }
        }

        private void CbEventoManifestacao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged fires inside InitializeComponent (SelectedIndex="0") before the
            // text box is assigned.
            if (txtJustificativa == null) return;

            // Só a Operação não Realizada (210240) exige justificativa
            txtJustificativa.IsEnabled = (cbEventoManifestacao.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "210240";
        }

        private async void BtnManifestar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgNotas.SelectedItem is not NotaFiscalModel nota)
                {
                    MessageBox.Show("Selecione uma nota na lista para manifestar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (cbEventoManifestacao.SelectedItem is not ComboBoxItem itemEvento)
                {
                    MessageBox.Show("Selecione o evento de manifestação.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int tpEvento = int.Parse(itemEvento.Tag?.ToString() ?? "0");
                string nomeEvento = itemEvento.Content?.ToString() ?? "";

                // The SEFAZ requires xJust between 15 and 255 characters for 210240 only; the other
                // events go without it.
                string justificativa = "";
                if (tpEvento == 210240)
                {
                    justificativa = txtJustificativa.Text.Trim();
                    if (justificativa.Length < 15 || justificativa.Length > 255)
                    {
                        MessageBox.Show("Para Operação não Realizada, informe uma justificativa de 15 a 255 caracteres.", "Justificativa Inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                var confirmacao = MessageBox.Show($"Confirma o envio do evento \"{nomeEvento}\" para a nota nº {nota.Numero}?", "Confirmar Manifestação", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirmacao != MessageBoxResult.Yes) return;

                X509Certificate2? certificado = ObterCertificadoManifestacao();
                if (certificado == null) return;

                btnManifestar.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                (bool Sucesso, string CStat, string XMotivo, string Protocolo) resultado;
                try
                {
                    resultado = await NfeMonitorService.Instance.ManifestarNfeAsync(nota.ChaveAcesso, _cnpj, certificado, tpEvento, justificativa);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    btnManifestar.IsEnabled = true;
                }

                if (resultado.Sucesso)
                {
                    MessageBox.Show($"Manifestação registrada com sucesso!\n\nEvento: {nomeEvento}\nProtocolo: {resultado.Protocolo}", "Manifestação Enviada", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The service has already saved the new situation; reading again shows it in the grid.
                    CarregarNotas();
                }
                else
                {
                    MessageBox.Show($"A SEFAZ rejeitou a manifestação.\n\ncStat: {resultado.CStat}\nMotivo: {resultado.XMotivo}", "Manifestação Rejeitada", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                btnManifestar.IsEnabled = true;
                MessageBox.Show("Erro ao enviar a manifestação: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the monitor certificate saved in Configurações; without one, the user picks it.
        /// Returns null when the selection is cancelled.
        /// </summary>
        private X509Certificate2? ObterCertificadoManifestacao()
        {
            string thumbprint;
            // In office mode the monitor certificate belongs to the office company, not the
            // active one. The database is switched to the office CNPJ for the read and then
            // switched back, so later reads hit the active company again.
            if (App.IsEscritorio && !string.IsNullOrEmpty(App.CnpjEscritorio))
            {
                DatabaseService.Initialize(App.CnpjEscritorio);
                thumbprint = DatabaseService.ObterParametroLocal(App.CnpjEscritorio, "Monitor_CertificadoThumbprint", "");
                DatabaseService.Initialize(_cnpj);
            }
            else
            {
                thumbprint = DatabaseService.ObterParametroLocal(_cnpj, "Monitor_CertificadoThumbprint", "");
            }

            X509Certificate2? certificado = BackupSettingsWindow.CarregarCertificadoPeloThumbprint(thumbprint);
            if (certificado != null) return certificado;

            var selecao = new CertificateSelectionWindow { Owner = this };
            return selecao.ShowDialog() == true ? selecao.SelectedCertificate : null;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Remove assinatura ao fechar a janela para liberar a instância
            NfeMonitorService.Instance.OnSyncStateChanged -= AtualizarStatusMonitor;
            base.OnClosed(e);
        }
    }
}
