/*
 * Shows the active company's name and CNPJ, enables or dims the NF-e and NFS-e module buttons from
 * the company's AcessoCustom flag, and mirrors the shared NfeMonitorService sync state in a status
 * dot, status text and sync button. The constructor loads the company data and subscribes
 * AtualizarStatusMonitor to OnSyncStateChanged. Loading company data also starts a background
 * check that runs a scheduled backup when the last recorded backup is older than the most recent
 * scheduled moment. Switching company, from the button or on a tray-driven close, writes
 * App.CurrentCompany and then rebuilds what the window shows. A plain close only hides the window,
 * so the instance and its subscription stay alive.
 */
using SolreRio.Models;
using SolreRio.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SolreRio
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            CarregarInformacoesEmpresa();

            // Registra-se no monitor global para controlar o indicador visual de sincronização e ícones
            NfeMonitorService.Instance.OnSyncStateChanged += AtualizarStatusMonitor;
            // Paints the current state immediately, because the event only reports changes that
            // happen after the subscription.
            AtualizarStatusMonitor(NfeMonitorService.Instance.IsSyncing);
        }

        private void CarregarInformacoesEmpresa()
        {
            // Repaints the status bar from App.CurrentCompany, which BtnTrocarEmpresa_Click has
            // already replaced when it calls this method.
            AtualizarStatusMonitor(NfeMonitorService.Instance.IsSyncing);

            if (App.CurrentCompany != null)
            {
                txtNomeEmpresa.Text = App.CurrentCompany.RazaoSocial.ToUpper();
                // FormatarCnpj returns values that are not exactly 14 characters unchanged.
                txtCnpjEmpresa.Text = FormatarCnpj(App.CurrentCompany.Cnpj);

                // Configura as permissões de busca para NFe
                ConfigurarAcessoModulo(btnNfe, App.CurrentCompany.AcessoCustom);

                // Configura as permissões de busca para NFSe
                ConfigurarAcessoModulo(btnNfse, App.CurrentCompany.AcessoCustom);

                // Verificação e execução proativa de backups agendados atrasados ou não executados
                VerificarBackupsAgendadosAtrasados();
            }
            else
            {
                txtNomeEmpresa.Text = "NENHUMA EMPRESA SELECIONADA";
                txtCnpjEmpresa.Text = "";

                // With no company both module buttons are disabled and dimmed, and the click
                // handlers recheck the same condition before opening anything.
                ConfigurarAcessoModulo(btnNfe, false);
                ConfigurarAcessoModulo(btnNfse, false);
            }

            // Exibe o botão "Trocar Empresa" apenas se o login for de escritório
            if (btnTrocarEmpresa != null)
            {
                btnTrocarEmpresa.Visibility = App.IsEscritorio ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Decides on a worker thread whether a scheduled backup was missed and, if so, runs it
        /// through App.ExecutarBackupAutomaticoEmpresa. The company and CNPJ are captured before
        /// Task.Run, so a later company switch does not change which company is checked. Any
        /// exception inside the task is caught and ignored.
        /// </summary>
        private void VerificarBackupsAgendadosAtrasados()
        {
            if (App.CurrentCompany == null) return;

            var empresa = App.CurrentCompany;
            string cnpj = empresa.Cnpj;

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Called before any of the ObterParametroLocal reads for the same CNPJ.
                    Services.DatabaseService.Initialize(cnpj);
                    
                    // Only the text True, in any letter case, enables the check. A missing
                    // parameter defaults to False and ends the task.
                    bool habilitado = Services.DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_Habilitado", "False").Equals("True", StringComparison.OrdinalIgnoreCase);
                    if (!habilitado) return;

                    string freq = Services.DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_Frequencia", "AoFechar");
                    // AoFechar, the default, is not a time-of-day schedule, so nothing is checked
                    // here. Any frequency other than Diario or Semanal leaves momentoProgramado at
                    // MinValue below, so no backup starts.
                    if (freq == "AoFechar") return;

                    string hrStr = Services.DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_Hora", "18:00");
                    // An unparseable hour falls back to 18:00, which matches the default.
                    if (!TimeSpan.TryParse(hrStr, out TimeSpan hrAgendado))
                    {
                        hrAgendado = new TimeSpan(18, 0, 0);
                    }

                    // Obtém a data da última execução bem-sucedida
                    string lastBackupStr = Services.DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_UltimoBackupData", "");
                    DateTime lastBackup = DateTime.MinValue;
                    // lastBackup stays at MinValue when the value is empty, equals Nenhum
                    // realizado, or fails to parse, because TryParse writes MinValue on failure.
                    // Any computed schedule moment then counts as missed.
                    if (!string.IsNullOrEmpty(lastBackupStr) && lastBackupStr != "Nenhum realizado")
                    {
                        DateTime.TryParse(lastBackupStr, out lastBackup);
                    }

                    DateTime agoraLoc = DateTime.Now;
                    DateTime momentoProgramado = DateTime.MinValue;

                    // Diario picks the most recent scheduled moment not later than now. With the
                    // hour set to 18:00, a check at 19:30 uses 18:00 that day, and a check at
                    // 09:00 uses 18:00 the previous day.
                    if (freq == "Diario")
                    {
                        DateTime hojeProgramado = agoraLoc.Date.Add(hrAgendado);
                        if (agoraLoc >= hojeProgramado)
                        {
                            momentoProgramado = hojeProgramado;
                        }
                        else
                        {
                            momentoProgramado = hojeProgramado.AddDays(-1);
                        }
                    }
                    else if (freq == "Semanal")
                    {
                        // An unknown day name, matched case-insensitively, falls back to Friday.
                        string diaStr = Services.DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_DiaSemana", "Friday");
                        if (!Enum.TryParse(diaStr, true, out DayOfWeek diaSemana))
                        {
                            diaSemana = DayOfWeek.Friday;
                        }

                        DateTime hojePrograma = agoraLoc.Date;
                        // Walks back at most six days to the latest date, today included, that
                        // falls on the chosen weekday.
                        while (hojePrograma.DayOfWeek != diaSemana)
                        {
                            hojePrograma = hojePrograma.AddDays(-1);
                        }

                        DateTime agendadoDestaSemana = hojePrograma.Add(hrAgendado);
                        // Only when that weekday is today and the hour has not arrived yet is the
                        // previous week's slot used. For Friday 18:00, a check on Friday at 10:00
                        // uses the Friday seven days earlier at 18:00, and a check on Saturday
                        // uses the day before at 18:00.
                        if (agoraLoc < agendadoDestaSemana)
                        {
                            agendadoDestaSemana = agendadoDestaSemana.AddDays(-7);
                        }

                        momentoProgramado = agendadoDestaSemana;
                    }

                    // Example for a daily 18:00 schedule checked at 19:30: a last backup recorded
                    // yesterday at 18:05 is before today's 18:00, so the backup runs. A backup
                    // recorded today at 18:02 means nothing runs.
                    if (lastBackup < momentoProgramado)
                    {
                        // O programador perdeu a janela de execução ou o último foi realizado em data mais antiga.
                        // Executa a cópia de segurança isolada proativamente.
                        App.ExecutarBackupAutomaticoEmpresa(empresa, freq);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Disabled buttons are also dimmed to half opacity and given the denial tooltip. Enabling
        /// clears the tooltip, so the message does not stay after switching to a company that has
        /// access.
        /// </summary>
        private void ConfigurarAcessoModulo(System.Windows.Controls.Button botao, bool temAcesso)
        {
            botao.IsEnabled = temAcesso;
            botao.Opacity = temAcesso ? 1.0 : 0.5;

            if (!temAcesso)
            {
                botao.ToolTip = "Sem permissão de acesso para este módulo.";
            }
            else
            {
                botao.ToolTip = null;
            }
        }

        /// <summary>
        /// Inserts the CNPJ punctuation into a 14-character string, so 11222333000181 becomes
        /// 11.222.333/0001-81. Null, empty or other-length values are returned as given, and no
        /// check is made that the characters are digits.
        /// </summary>
        private string FormatarCnpj(string cnpj)
        {
            if (string.IsNullOrEmpty(cnpj) || cnpj.Length != 14)
                return cnpj;

            return $"{cnpj.Substring(0, 2)}.{cnpj.Substring(2, 3)}.{cnpj.Substring(5, 3)}/{cnpj.Substring(8, 4)}-{cnpj.Substring(12, 2)}";
        }

        private void BtnNfe_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the condition that disables the button and shows a warning instead of
            // opening the module.
            if (App.CurrentCompany == null || !App.CurrentCompany.AcessoCustom)
            {
                MessageBox.Show("Você não tem permissão para acessar o módulo NF-e.", "Acesso Negado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Opens a scraper window of this type only when none exists. An existing one is
            // brought to the front and restored from minimized instead.
            var win = Application.Current.Windows.OfType<ScraperNfeWindow>().FirstOrDefault();
            if (win != null)
            {
                win.Activate();
                if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            }
            else
            {
                new ScraperNfeWindow().Show();
            }
        }

        private void BtnNfse_Click(object sender, RoutedEventArgs e)
        {
            if (App.CurrentCompany == null || !App.CurrentCompany.AcessoCustom)
            {
                MessageBox.Show("Você não tem permissão para acessar o módulo NFS-e Nacional.", "Acesso Negado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Same single-instance pattern as BtnNfe_Click, applied to the NFS-e window.
            var win = Application.Current.Windows.OfType<ScraperNotasWindow>().FirstOrDefault();
            if (win != null)
            {
                win.Activate();
                if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            }
            else
            {
                new ScraperNotasWindow().Show();
            }
        }

        private void BtnConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without an active company the window warns and closes itself once shown.
                var configuracoes = new BackupSettingsWindow();
                configuracoes.Owner = this;
                // ShowDialog blocks until the settings window closes, so the repaint below sees
                // any saved change.
                configuracoes.ShowDialog();
                // The automatic sync switch may have changed, so the status line is repainted.
                AtualizarStatusMonitor(NfeMonitorService.Instance.IsSyncing);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir as configurações: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnManual_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The manual is looked up next to the executable. UseShellExecute opens it with
                // the program the system associates with .html files.
                string caminhoManual = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MANUAL.html");
                if (System.IO.File.Exists(caminhoManual))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = caminhoManual,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("O arquivo de manual de utilização ('MANUAL.html') não foi encontrado no diretório do sistema.", "Manual não encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir o manual: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnManualPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Salvar Manual do Usuário em PDF",
                    FileName = "Manual_SolreRio",
                    DefaultExt = ".pdf",
                    Filter = "Arquivo PDF (*.pdf)|*.pdf"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    string caminhoDestino = saveFileDialog.FileName;
                    // The wait cursor covers the synchronous generation. The inner finally
                    // restores the cursor before the success message, and the outer catch resets
                    // it again for errors raised elsewhere in the block.
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    try
                    {
                        SolreRio.Services.ManualPdfGenerator.GerarManualPdf(caminhoDestino);
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                    
                    // Opening the generated file is optional and goes through the shell
                    // association for .pdf.
                    var result = MessageBox.Show($"Manual gerado com sucesso!\n\n{caminhoDestino}\n\nDeseja abrir o arquivo agora?", "PDF do Manual Gerado", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = caminhoDestino,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Erro ao gerar o PDF do manual:\n" + ex.Message, "Erro na Geração do PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnTrocarEmpresa_Click(object sender, RoutedEventArgs e)
        {
            // Only an office login with a loaded company list can switch companies; otherwise the
            // click does nothing.
            if (App.IsEscritorio && App.EmpresasEscritorio != null)
            {
                var selectionWindow = new CompanySelectionWindow(App.EmpresasEscritorio, App.NomeEscritorio ?? "Escritório", App.CnpjEscritorio ?? "");
                selectionWindow.Owner = this;

                if (selectionWindow.ShowDialog() == true)
                {
                    var escolhida = selectionWindow.EmpresaSelecionada;
                    if (escolhida != null)
                    {
                        // Fecha telas de trabalho dependentes da empresa atual se estiverem abertas
                        Application.Current.Windows.OfType<ScraperNfeWindow>()
                            .FirstOrDefault()?.Close();
                        Application.Current.Windows.OfType<ScraperNotasWindow>()
                            .FirstOrDefault()?.Close();

                        // The new company is set only after the dependent windows are closed.
                        // DatabaseService is initialized for it before CarregarInformacoesEmpresa
                        // repaints the window and starts the backup check, which initializes again
                        // on its worker thread.
                        App.CurrentCompany = escolhida;
                        string cnpjEscolhida = escolhida.Cnpj;
                        if (!string.IsNullOrEmpty(cnpjEscolhida))
                        {
                            DatabaseService.Initialize(cnpjEscolhida);
                        }

                        // Atualiza a tela principal (MainWindow)
                        CarregarInformacoesEmpresa();
                    }
                }
            }
        }

        /// <summary>
        /// When App.EncerramentoPeloTray is set, the window really closes and unsubscribes from the
        /// monitor. It then hands over to the company picker for an office login, or to the login
        /// window otherwise, while the process is kept running.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Apenas cancelar o fechamento (ocultar a janela) caso ele venha do botão "X" ou Alt+F4 comum
            if (!App.EncerramentoPeloTray)
            {
                e.Cancel = true;
                this.Hide(); // Oculta a tela mantendo o objeto vivo em memória
                App.ExibirNotificacaoBandeira("Peldenor NFe/NFSe", "O aplicativo continua em execução na bandeja do sistema para monitorar novas notas fiscais.");
                return;
            }

            // Se o encerramento foi forçado pelo menu da bandeja, processa a reabertura do login normal:
            NfeMonitorService.Instance.OnSyncStateChanged -= AtualizarStatusMonitor;
            base.OnClosing(e);
            
            // Garantir que o processo não encerre ao trocar para a tela de login
            var app = Application.Current;
            // currentMode is written back only when a new MainWindow or the login window is about
            // to be shown. Every path that leaves no window open keeps OnExplicitShutdown, so the
            // process keeps running with no window.
            var currentMode = app.ShutdownMode;
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (App.IsEscritorio && App.EmpresasEscritorio != null)
            {
                // This picker has no Owner because this window is closing, and ShowDialog blocks
                // inside OnClosing until a choice is made.
                var selectionWindow = new CompanySelectionWindow(App.EmpresasEscritorio, App.NomeEscritorio ?? "Escritório", App.CnpjEscritorio ?? "");
                
                if (selectionWindow.ShowDialog() == true)
                {
                    var escolhida = selectionWindow.EmpresaSelecionada;
                    if (escolhida != null)
                    {
                        App.CurrentCompany = escolhida;
                        app.ShutdownMode = currentMode;

                        // A fresh MainWindow is built instead of reusing this one, which is in the
                        // middle of closing. Its constructor subscribes to the monitor again.
                        var mainWindow = new MainWindow();
                        mainWindow.Show();
                    }
                    else
                    {
                        App.CurrentCompany = null;
                        app.ShutdownMode = ShutdownMode.OnExplicitShutdown; // Mantém minimizado no tray
                        App.ExibirNotificacaoBandeira("Peldenor NFe/NFSe", "Sessão do escritório mantida em segundo plano. O monitoramento de notas continua ativo na bandeja.");
                    }
                }
                else
                {
                    // Cancelling the picker is treated like choosing nothing: no company is active
                    // and the process keeps running without a window.
                    App.CurrentCompany = null;
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown; // Mantém minimizado no tray
                    App.ExibirNotificacaoBandeira("Peldenor NFe/NFSe", "Sessão do escritório mantida em segundo plano. O monitoramento de notas continua ativo na bandeja.");
                }
            }
            else
            {
                // A non-office session is fully cleared, so the login window starts with no user,
                // company or office data.
                App.CurrentCompany = null;
                App.CurrentUser = null;
                App.IsEscritorio = false;
                App.EmpresasEscritorio = null;
                App.NomeEscritorio = null;
                App.CnpjEscritorio = null;

                var loginWindow = new AppLoginWindow();
                app.ShutdownMode = currentMode;
                loginWindow.Show();
            }
        }

        /// <summary>
        /// Atualiza o status textual, cor do indicador LED e habilitação dos botões na MainWindow.
        /// </summary>
        private void AtualizarStatusMonitor(bool sincronizando)
        {
            // When called from a thread other than the window's own, the call is re-posted to the
            // dispatcher with the same argument. BeginInvoke does not wait, so the repaint happens
            // later.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => AtualizarStatusMonitor(sincronizando)));
                return;
            }

            // While syncing, the main button is disabled so a second manual sync cannot be started
            // from this window.
            if (sincronizando)
            {
                statusDot.Fill = System.Windows.Media.Brushes.Orange;
                statusText.Text = "Sincronizando notas...";
                statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                
                btnSincronizarPrincipal.IsEnabled = false;
                btnSincronizarPrincipal.Opacity = 0.6;
                btnSincronizarPrincipal.Content = "⏳ SINCRONIZANDO...";
            }
            else
            {
                // Verifica se o sincronismo automático parametrizado está ativo no DB
                if (App.CurrentCompany != null)
                {
                    string cnpj = App.CurrentCompany.Cnpj;
                    // A missing parameter counts as enabled. Only the text True, in any letter
                    // case, turns the dot green, and any other stored text shows automatic sync as
                    // disabled.
                    string autoEnabledStr = DatabaseService.ObterParametroLocal(cnpj, "Monitor_SincronismoAutomatico", "True");
                    bool autoEnabled = autoEnabledStr.Equals("True", StringComparison.OrdinalIgnoreCase);

                    if (autoEnabled)
                    {
                        statusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
                        statusText.Text = "Monitor automático ativo.";
                    }
                    else
                    {
                        statusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
                        statusText.Text = "Sincronismo automático desativado.";
                    }

                    // The last-sync time is read from the stored record for this CNPJ, not from
                    // the event, which only carries the syncing flag.
                    DateTime? lastSync = DatabaseService.ObterNfeUltimaConsultaSucesso(cnpj);
                    if (lastSync.HasValue)
                    {
                        statusLastSync.Text = $"|   Última sincronização: {lastSync.Value:dd/MM/yyyy HH:mm:ss}";
                    }
                    else
                    {
                        statusLastSync.Text = "|   Sem sincronizações nesta sessão.";
                    }
                }
                else
                {
                    statusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
                    statusText.Text = "Sem empresa ativa selecionada.";
                    statusLastSync.Text = "";
                }

                // The idle colour and button state are applied in both company branches, undoing
                // the syncing state set above.
                statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                
                btnSincronizarPrincipal.IsEnabled = true;
                btnSincronizarPrincipal.Opacity = 1.0;
                btnSincronizarPrincipal.Content = "Sincronizar Notas";
            }
        }

        private void BtnAbrirLogs_Click(object sender, RoutedEventArgs e)
        {
            App.AbrirMonitorLogWindow();
        }

        private async void BtnSincronizarPrincipal_Click(object sender, RoutedEventArgs e)
        {
            // The button is not disabled here; it is greyed only when the monitor reports
            // IsSyncing through OnSyncStateChanged.
            await NfeMonitorService.Instance.SincronizarNotasManualAsync();
        }
    }
}
