/*
 * Shows the NF-e monitor's log: it starts with the last 100 lines of today's log file, then
 * appends each message raised by NfeMonitorService.OnLogMessage. It also mirrors the monitor's
 * sync state in an indicator and a sync button. Both event subscriptions are made in the
 * constructor and removed in OnClosed, and the handlers move to the UI thread when called from
 * elsewhere. Today's log file is located by the same AppData path and yyyyMMdd file name in three
 * places, so a naming change has to be made in each of them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using SolreRio.Services;
using System.Diagnostics;

namespace SolreRio
{
    public partial class MonitorLogWindow : Window
    {
        public MonitorLogWindow()
        {
            InitializeComponent();

            // Assina o evento de log em tempo real
            NfeMonitorService.Instance.OnLogMessage += AdicionarLog;
            NfeMonitorService.Instance.OnSyncStateChanged += AtualizarStatus;

            CarregarLogsDoDia();
            // Paints the current state now, because the event only reports later changes.
            AtualizarStatus(NfeMonitorService.Instance.IsSyncing);
        }

        private void CarregarLogsDoDia()
        {
            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalmeVo", "SolreRio", "Logs");
                // Only today's file is read, named from the local date in yyyyMMdd form.
                string arquivoHoje = Path.Combine(logDir, $"monitor_log_{DateTime.Now:yyyyMMdd}.txt");

                if (System.IO.File.Exists(arquivoHoje))
                {
                    string[] linhas = System.IO.File.ReadAllLines(arquivoHoje);
                    // Exibe os últimos 100 registros para evitar sobrecarga visual
                    int start = Math.Max(0, linhas.Length - 100);
                    // A 250-line file shows indexes 150 to 249, and a file shorter than 100 lines
                    // is shown whole.
                    for (int i = start; i < linhas.Length; i++)
                    {
                        txtLogs.AppendText(linhas[i] + Environment.NewLine);
                    }
                    txtLogs.ScrollToEnd();
                }
            }
            catch (Exception ex)
            {
                // A read failure is reported inside the log box instead of a dialog, and the
                // window still opens.
                txtLogs.AppendText("[Erro ao carregar logs históricos: " + ex.Message + "]" + Environment.NewLine);
            }
        }

        private void AdicionarLog(string mensagem)
        {
            // Messages raised off the UI thread are re-posted to the dispatcher and appended in
            // the order they are queued.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => AdicionarLog(mensagem)));
                return;
            }

            txtLogs.AppendText(mensagem + Environment.NewLine);
            txtLogs.ScrollToEnd();
        }

        private void AtualizarStatus(bool sincronizando)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => AtualizarStatus(sincronizando)));
                return;
            }

            // Follows the same state handling as the main window's status bar, but the idle text
            // always says the monitor is active and does not read the automatic sync switch.
            if (sincronizando)
            {
                lblStatusIndicador.Text = "🔄";
                lblStatusIndicador.Foreground = Brushes.Orange;
                lblStatusTexto.Text = "Sincronização de notas em andamento...";
                btnSincronizar.IsEnabled = false;
                btnSincronizar.Opacity = 0.6;
                btnSincronizar.Content = "⏳ SINCRONIZANDO...";
            }
            else
            {
                lblStatusIndicador.Text = "●";
                lblStatusIndicador.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105)); // Bom emerald green (#059669)
                
                if (App.CurrentCompany != null)
                {
                    // The last-sync time is read from the database on each idle update.
                    DateTime? lastSync = DatabaseService.ObterNfeUltimaConsultaSucesso(App.CurrentCompany.Cnpj);
                    string ultTxt = lastSync.HasValue ? $"Última sincronização em: {lastSync.Value:dd/MM/yyyy HH:mm:ss}" : "Aguardando próxima sincronização.";
                    lblStatusTexto.Text = $"Monitor ativo. {ultTxt}";
                }
                else
                {
                    lblStatusTexto.Text = "Monitor ativo. Nenhuma empresa selecionada.";
                }

                btnSincronizar.IsEnabled = true;
                btnSincronizar.Opacity = 1.0;
                btnSincronizar.Content = "Sincronizar Agora";
            }
        }

        private async void BtnSincronizar_Click(object sender, RoutedEventArgs e)
        {
            await NfeMonitorService.Instance.SincronizarNotasManualAsync();
        }

        private void BtnLimpar_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Tem certeza que deseja limpar o log físico? O histórico de mensagens do dia atual será permanentemente excluído.", 
                                         "Confirmar Exclusão de Log", 
                                         MessageBoxButton.YesNo, 
                                         MessageBoxImage.Warning);
            
            // The file is emptied rather than deleted. The on-screen box is cleared even if the
            // file could not be emptied, because Clear sits outside the try.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalmeVo", "SolreRio", "Logs");
                    string arquivoHoje = Path.Combine(logDir, $"monitor_log_{DateTime.Now:yyyyMMdd}.txt");

                    if (System.IO.File.Exists(arquivoHoje))
                    {
                        System.IO.File.WriteAllText(arquivoHoje, string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Não foi possível limpar o arquivo físico de logs: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                txtLogs.Clear();
            }
        }

        private void BtnPastaLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalmeVo", "SolreRio", "Logs");
                // The folder is opened through the shell, which shows it in the system file
                // browser.
                if (Directory.Exists(logDir))
                {
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = logDir,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("Nenhum log foi gravado ainda, portanto o diretório não existe.", "Informação", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir a pasta de logs: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The service instance is shared and outlives this window, so without unsubscribing it
        /// would keep calling handlers on a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Remove assinatura ao fechar janela para liberar RAM
            NfeMonitorService.Instance.OnLogMessage -= AdicionarLog;
            NfeMonitorService.Instance.OnSyncStateChanged -= AtualizarStatus;
            base.OnClosed(e);
        }
    }
}
