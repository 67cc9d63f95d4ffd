using SolreRio.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolreRio
{
    public partial class ScraperNotasWindow : Window
    {
        /// <summary>
        /// Starts empty so the field is non-null even when the constructor returns early because
        /// no company is active.
        /// </summary>
        private readonly string _cnpj = string.Empty;

        /// <summary>
        /// Session cookie of the Emissor Nacional portal, captured by LoginWindow on the first
        /// download and reused until the window closes or a download fails.
        /// </summary>
        private string _cookieEmissorNacional = string.Empty;

        /// <summary>
        /// If no company is active, the constructor closes the window and returns before loading
        /// anything. MainWindow checks for an active company before creating it, so it never shows
        /// a window closed here.
        /// </summary>
        public ScraperNotasWindow()
        {
            InitializeComponent();

            if (App.CurrentCompany == null)
            {
                MessageBox.Show("Nenhuma empresa ativa selecionada no sistema. Selecione uma empresa antes de acessar o módulo NFS-e Nacional.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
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
        /// the Situação and quick search filters in memory. Used by the filter button and after
        /// a manual query.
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

                // "Todos" busca prestados e tomados
                string tipo = (cbTipo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Todos";
                bool buscarPrestados = tipo != "Tomados";
                bool buscarTomados = tipo != "Prestados";

                List<NotaFiscalModel> notas = DatabaseService.ListarNotasLocais(_cnpj, dataInicio, dataFim, buscarPrestados, buscarTomados);

                // The Situação tags hold the exact Status text stored in the database.
                string situacao = (cbSituacao.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Todos";
                if (situacao != "Todos")
                {
                    notas = notas.Where(n => n.Status == situacao).ToList();
                }

                notas = ScraperNfeWindow.AplicarBuscaRapida(notas, txtBuscaRapida.Text);

                dgNotas.ItemsSource = notas;
                lblTotalNotas.Text = $"{notas.Count} nota(s) listada(s)";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao carregar as notas locais: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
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
                MessageBox.Show("Erro ao consultar a API (ADN): " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AtualizarStatusMonitor(bool sincronizando)
        {
            // The sync event may be raised off the UI thread, so the call is re-queued on the
            // dispatcher before touching controls.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => AtualizarStatusMonitor(sincronizando)));
                return;
            }

            // The same sync also consults the SEFAZ, so the NF-e window's lock applies here too.
            ScraperNfeWindow.AtualizarBotaoConsultar(btnConsultar, "Consultar API (ADN)", _cnpj, sincronizando);
        }

        private void BtnGerarPdf_Click(object sender, RoutedEventArgs e)
        {
            ScraperNfeWindow.GerarPdfDaNota(dgNotas.SelectedItem, "DANFSe", DanfseGenerator.GerarDanfsePdf);
        }

        /// <summary>
        /// Downloads the portal's own DANFSe of the selected note with the Emissor Nacional
        /// session. The login window opens only while no session was captured yet.
        /// </summary>
        private async void BtnEmissorNacional_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgNotas.SelectedItem is not NotaFiscalModel nota)
                {
                    MessageBox.Show("Selecione uma nota na lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrEmpty(_cookieEmissorNacional))
                {
                    var login = new LoginWindow { Owner = this };
                    // A cancelled login changes nothing, so it returns without a message.
                    if (login.ShowDialog() != true || string.IsNullOrEmpty(login.CapturedCookie)) return;
                    _cookieEmissorNacional = login.CapturedCookie;
                }

                if (string.IsNullOrEmpty(nota.UrlDanfe))
                {
                    nota.UrlDanfe = $"https://www.nfse.gov.br/EmissorNacional/Notas/Download/DANFSe/{nota.ChaveAcesso}";
                }

                byte[] conteudo;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    // UseCookies false: otherwise the handler's own (empty) cookie container
                    // replaces the Cookie header captured in the browser.
                    using var http = new HttpClient(new HttpClientHandler { UseCookies = false });
                    using var requisicao = new HttpRequestMessage(HttpMethod.Get, nota.UrlDanfe);
                    requisicao.Headers.TryAddWithoutValidation("Cookie", _cookieEmissorNacional);
                    using var resposta = await http.SendAsync(requisicao);

                    if (!resposta.IsSuccessStatusCode)
                    {
                        // The session may have expired, so the next click asks for the login again.
                        _cookieEmissorNacional = string.Empty;
                        Mouse.OverrideCursor = null;
                        MessageBox.Show($"Falha ao baixar o DANFSe do Emissor Nacional (HTTP {(int)resposta.StatusCode} {resposta.StatusCode}).\n\nTente novamente; o login será solicitado outra vez.", "Emissor Nacional", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    conteudo = await resposta.Content.ReadAsByteArrayAsync();
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Salvar DANFSe do Emissor Nacional",
                    FileName = $"DANFSe_{nota.ChaveAcesso}.pdf",
                    DefaultExt = ".pdf",
                    Filter = "Arquivo PDF (*.pdf)|*.pdf"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    string caminhoDestino = saveFileDialog.FileName;
                    File.WriteAllBytes(caminhoDestino, conteudo);
                    ScraperNfeWindow.OferecerAbrirArquivo(caminhoDestino, "DANFSe baixado do Emissor Nacional com sucesso!", "DANFSe Baixado");
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Erro ao baixar o DANFSe do Emissor Nacional:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Remove assinatura ao fechar a janela para liberar a instância
            NfeMonitorService.Instance.OnSyncStateChanged -= AtualizarStatusMonitor;
            base.OnClosed(e);
        }
    }
}
