/*
 * Keeps the signed-in session (user, current company, office data and its company list) in static
 * properties, and routes unhandled exceptions from the dispatcher, the app domain and unobserved
 * tasks to one logger that appends to a crash file and shows a message box. Startup builds a tray
 * icon whose menu restores the main window, runs a manual sync, opens the monitor log window, logs
 * out or exits. It then starts the background monitor and subscribes to its events to show
 * balloons and swap the tooltip and badge icon. On exit the monitor is stopped, the tray icon is
 * disposed and, when a company is selected, the automatic backup for the on-close frequency zips
 * config, a database snapshot and the downloaded document folders.
 */
namespace SolreRio
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Collections.Generic;
    using System.IO;
    using System.Diagnostics;
    using System.IO.Compression;
    using SolreRio.Models;
    using System.Drawing;
    using System.Windows.Forms;
    using SolreRio.Services;
    using System.Linq;

    public partial class App : System.Windows.Application
    {
        // Variáveis globais
        public static UserDto CurrentUser { get; set; } = null!;
        /// <summary>
        /// Starts as null despite the null! initializer, so readers such as OnExit and the
        /// sync-state handler check it before use.
        /// </summary>
        public static EscritorioEmpresaDto CurrentCompany { get; set; } = null!;
        public static bool IsEscritorio { get; set; }
        public static string NomeEscritorio { get; set; } = null!;
        public static string CnpjEscritorio { get; set; } = null!;
        /// <summary>
        /// Cleared back to null together with the other session properties when logout runs without
        /// an open main window.
        /// </summary>
        public static List<EscritorioEmpresaDto> EmpresasEscritorio { get; set; } = null!;

        /// <summary>
        /// Null until InicializarTrayIcon creates it and again after OnExit disposes it; the public
        /// tray helpers check it and do nothing while it is null.
        /// </summary>
        private static NotifyIcon? _notifyIcon;
        /// <summary>
        /// Resolved once at startup from a fallback chain and restored whenever syncing ends or
        /// badge drawing fails.
        /// </summary>
        private static Icon? _originalIcon;
        /// <summary>
        /// Holds the last badge icon built by DefinirIconeTray so it can be disposed when the next
        /// badge replaces it.
        /// </summary>
        private static Icon? _iconeSincronizando;
        /// <summary>
        /// Set to true while tray actions close windows; logout resets it to false afterwards, but
        /// full exit leaves it true because the app is shutting down.
        /// </summary>
        public static bool EncerramentoPeloTray { get; set; } = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Subscreve handlers globais no início de tudo
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // The handlers are attached before base.OnStartup so that errors raised during the
            // rest of startup are also logged.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            base.OnStartup(e);
            InicializarTrayIcon();
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            RegistrarErroCritico(e.Exception, "DispatcherUnhandledException");
            // Marking the exception handled keeps the application running after a UI-thread error
            // instead of letting it terminate.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so values that are not Exception are skipped;
            // this event cannot stop the process from terminating, so logging is all it does.
            if (e.ExceptionObject is Exception ex)
            {
                RegistrarErroCritico(ex, "UnhandledException");
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            RegistrarErroCritico(e.Exception, "UnobservedTaskException");
            // Marks the task exception as observed once it has been logged.
            e.SetObserved();
        }

        /// <summary>
        /// Writes a timestamped block with the origin, message, stack trace, first-level inner
        /// message and a 50-dash separator, then shows the same details in a message box.
        /// Everything is wrapped in an empty catch so a failure while logging or showing the box
        /// never throws again from inside an exception handler.
        /// </summary>
        private static void RegistrarErroCritico(Exception ex, string origem)
        {
            try
            {
                var appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TalmeVo", "SolreRio", "Logs");

                // CreateDirectory builds every missing level of the path.
                if (!Directory.Exists(appDataPath)) Directory.CreateDirectory(appDataPath);
                var caminho = Path.Combine(appDataPath, "crash_log.txt");
                var msg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{origem}] {ex.Message}\r\nStack Trace:\r\n{ex.StackTrace}\r\nInner Exception: {ex.InnerException?.Message}\r\n{new string('-', 50)}\r\n";
                File.AppendAllText(caminho, msg);
                System.Windows.MessageBox.Show($"Ocorreu um erro crítico ({origem}):\n{ex.Message}\n\nDetalhes salvos em: {caminho}\n\nStack: {ex.StackTrace}", "Erro Crítico de Inicialização", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Failures while stopping the monitor are swallowed so that tray disposal and the
            // backup still run.
            try { NfeMonitorService.Instance.StopMonitor(); } catch { }
            if (_notifyIcon != null)
            {
                // The icon is hidden before disposal so it is removed from the notification area.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }

            // Dispara o backup automático principal desta instalação desktop
            if (CurrentCompany != null)
            {
                // The "AoFechar" filter means this only runs when the stored frequency equals that
                // value. It runs synchronously before base.OnExit, so exit waits for the zip to
                // finish.
                ExecutarBackupAutomaticoEmpresa(CurrentCompany, "AoFechar");
            }

            base.OnExit(e);
        }


        /// <summary>
        /// A null or empty frequenciaFiltro skips the frequency check. Any exception inside is
        /// caught and stored as a failure status, so callers never see it.
        /// </summary>
        public static void ExecutarBackupAutomaticoEmpresa(EscritorioEmpresaDto empresa, string? frequenciaFiltro)
        {
            try
            {
                string cnpj = empresa.Cnpj;
                // Keeps only the digits for file names, e.g. "12.345.678/0001-90" becomes
                // "12345678000190", while the raw value is still passed to DatabaseService.
                string cnpjLimpo = new string(cnpj.Where(char.IsDigit).ToArray());

                // 1. Inicializa o banco SQLite da instância
                DatabaseService.Initialize(cnpj);

                // Settings are stored as strings; the case-insensitive check accepts "True" or
                // "true", and a missing setting defaults to "False", which disables the backup.
                string habilitado = DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_Habilitado", "False");
                string pathDestino = DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_Destino", "");
                // Defaulting to "AoFechar" means a company with no stored frequency matches the
                // on-close call.
                string frequencia = DatabaseService.ObterParametroLocal(cnpj, "BackupAuto_Frequencia", "AoFechar");

                // Condições de execução
                if (!habilitado.Equals("True", StringComparison.OrdinalIgnoreCase))
                    return; // Desabilitado

                // The comparison is exact and case-sensitive.
                if (!string.IsNullOrEmpty(frequenciaFiltro) && frequencia != frequenciaFiltro)
                    return; // não corresponde à frequência exigida (ex: chamado para DiarioOuInicio, mas está em AoFechar)

                // The destination folder is never created here; a missing folder silently skips
                // the backup without updating the status.
                if (string.IsNullOrEmpty(pathDestino) || !Directory.Exists(pathDestino))
                    return; // Diretório inválido ou não mapeado

                // Build tag de sufixo de ambiente
                string buildSuffix = AppConfig.Instance.Ambiente == "Producao" ? "" : "_homologacao";

                // The name is precise to the second. Opening the archive in Create mode fails if a
                // file with that name already exists, and the catch records that failure.
                string nomeArquivoZip = $"Backup_Auto_{cnpjLimpo}_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
                string caminhoZip = Path.Combine(pathDestino, nomeArquivoZip);

                // Fecha conexões ativas do banco na memória antes de zipar (Evita DB Corrompido no backup ao vivo)
                DatabaseService.LimparPoolConexoes();
                // After the pool is cleared, forcing a collection and waiting for finalizers lets
                // any undisposed connection objects release their file handles before the database
                // is copied.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Cria o ZIP
                using (var zipArchive = ZipFile.Open(caminhoZip, ZipArchiveMode.Create))
                {
                    // A) Incluir config.json
                    string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    // config.json is shared by all companies and is included in every company's
                    // backup when it exists.
                    string configPath = Path.Combine(appDataPath, "TalmeVo", "SolreRio", "config.json");
                    if (File.Exists(configPath))
                    {
                        zipArchive.CreateEntryFromFile(configPath, "config.json");
                    }

                    // B) Incluir Banco de Dados SQLite da Instância
                    string dbPath = Path.Combine(appDataPath, "TalmeVo", "SolreRio", "Bancos", cnpjLimpo + buildSuffix + ".db");
                    // Outside production the file carries the "_homologacao" suffix, e.g.
                    // "12345678000190_homologacao.db", so each environment backs up its own
                    // database.
                    if (File.Exists(dbPath))
                    {
                        // A snapshot is zipped instead of the live file. Any leftover temp file is
                        // deleted first so a stale copy is never zipped if the backup call writes
                        // nothing, and the finally block removes it even when zipping throws.
                        string tempDbBackupPath = Path.Combine(Path.GetTempPath(), "temp_auto_bkp_" + cnpjLimpo + buildSuffix + ".db");
                        try
                        {
                            if (File.Exists(tempDbBackupPath)) File.Delete(tempDbBackupPath);
                            DatabaseService.FazerBackupBancoSeguro(cnpj, tempDbBackupPath);

                            // The entry is added only if the backup call actually produced the
                            // file.
                            if (File.Exists(tempDbBackupPath))
                            {
                                zipArchive.CreateEntryFromFile(tempDbBackupPath, "Bancos/" + cnpjLimpo + buildSuffix + ".db");
                            }
                        }
                        finally
                        {
                            if (File.Exists(tempDbBackupPath)) File.Delete(tempDbBackupPath);
                        }
                    }

                    // C) Incluir XMLs de NFe
                    string pathDownloadsNfe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", cnpjLimpo + buildSuffix);
                    // The download folders sit under the application's base directory, not
                    // AppData, and use the same digits-plus-suffix folder name as the database.
                    if (Directory.Exists(pathDownloadsNfe))
                    {
                        var nfeFiles = Directory.GetFiles(pathDownloadsNfe, "*.*", SearchOption.AllDirectories);
                        foreach (var file in nfeFiles)
                        {
                            // The relative path keeps the subfolder layout, and backslashes become
                            // '/' because zip entry names use forward slashes, e.g. "sub\nota.xml"
                            // becomes "Downloads_NFe/sub/nota.xml".
                            string relativePath = Path.GetRelativePath(pathDownloadsNfe, file);
                            zipArchive.CreateEntryFromFile(file, "Downloads_NFe/" + relativePath.Replace('\\', '/'));
                        }
                    }

                    // D) Incluir XMLs de NFSe
                    string pathDownloadsNfse = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFSe", cnpjLimpo + buildSuffix);
                    // Same recursive copy as the NFe block, under the "Downloads_NFSe/" prefix.
                    if (Directory.Exists(pathDownloadsNfse))
                    {
                        var nfseFiles = Directory.GetFiles(pathDownloadsNfse, "*.*", SearchOption.AllDirectories);
                        foreach (var file in nfseFiles)
                        {
                            string relativePath = Path.GetRelativePath(pathDownloadsNfse, file);
                            zipArchive.CreateEntryFromFile(file, "Downloads_NFSe/" + relativePath.Replace('\\', '/'));
                        }
                    }
                }

                // Atualiza a data da execução com sucesso no SQLite
                DatabaseService.SalvarParametroLocal(cnpj, "BackupAuto_UltimoBackupData", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                DatabaseService.SalvarParametroLocal(cnpj, "BackupAuto_UltimoBackupStatus", "Sucesso (Automático)");
            }
            catch (Exception ex)
            {
                // The nested try keeps a failure to record the status from escaping into OnExit.
                try
                {
                    DatabaseService.SalvarParametroLocal(empresa.Cnpj, "BackupAuto_UltimoBackupStatus", "Falha (Automático): " + ex.Message);
                }
                catch { }
            }
        }
        /// <summary>
        /// Any exception is only written to debug output. If it happens before the last step, the
        /// monitor is never started.
        /// </summary>
        private static void InicializarTrayIcon()
        {
            try
            {
                _notifyIcon = new NotifyIcon();
                _notifyIcon.Text = "Peldenor NFe/NFSe";

                // Tenta carregar o icon.ico original da pasta da aplicação
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                // Fallback order is icon.ico beside the executable, then the executable's
                // associated icon, then the system application icon, so _originalIcon is always
                // set after this chain.
                if (File.Exists(iconPath))
                {
                    try { _originalIcon = new Icon(iconPath); } catch { }
                }

                // Se não achou na pasta, tenta carregar o ícone embutido do próprio .exe ativo
                if (_originalIcon == null)
                {
                    try
                    {
                        string? exePath = Environment.ProcessPath;
                        if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                        {
                            _originalIcon = Icon.ExtractAssociatedIcon(exePath);
                        }
                    }
                    catch { }
                }

                // Se ainda assim não achar nada, usa o ícone padrão do sistema Windows
                if (_originalIcon == null)
                {
                    _originalIcon = SystemIcons.Application;
                }

                _notifyIcon.Icon = _originalIcon;

                // Menu de Opções da Bandeja
                var contextMenu = new ContextMenuStrip();

                var menuAbrir = new ToolStripMenuItem("Abrir Painel");
                menuAbrir.Click += (s, e) => RestaurarMainWindow();
                contextMenu.Items.Add(menuAbrir);

                var menuSincronizar = new ToolStripMenuItem("Sincronizar Notas Agora");
                // The balloon is shown before the sync is awaited, so the user gets feedback at
                // once.
                menuSincronizar.Click += async (s, e) =>
                {
                    ExibirNotificacaoBandeira("Peldenor NFe/NFSe", "Sincronização em segundo plano iniciada...");
                    await NfeMonitorService.Instance.SincronizarNotasManualAsync();
                };
                contextMenu.Items.Add(menuSincronizar);

                var menuLogs = new ToolStripMenuItem("Visualizar Logs do Monitor");
                menuLogs.Click += (s, e) => AbrirMonitorLogWindow();
                contextMenu.Items.Add(menuLogs);

                contextMenu.Items.Add(new ToolStripSeparator());

                var menuLogout = new ToolStripMenuItem("Trocar de Empresa / Logout");
                menuLogout.Click += (s, e) => ExecutarLogout();
                contextMenu.Items.Add(menuLogout);

                var menuSair = new ToolStripMenuItem("Sair");
                menuSair.Click += (s, e) => EncerrarAplicacaoTotal();
                contextMenu.Items.Add(menuSair);

                _notifyIcon.ContextMenuStrip = contextMenu;

                // Clique duplo restaura a janela principal
                _notifyIcon.DoubleClick += (s, e) => RestaurarMainWindow();

                // Habilita a bandeja na barra do Windows
                _notifyIcon.Visible = true;

                // Assina os eventos globalizados do monitor
                NfeMonitorService.Instance.OnSincronizacaoSucesso += (cnpj, mensagem) =>
                {
                    // The CNPJ argument is ignored; every successful sync shows the monitor's
                    // message.
                    ExibirNotificacaoBandeira("Novas Notas Sincronizadas", mensagem);
                };

                NfeMonitorService.Instance.OnSyncStateChanged += (sincronizando) =>
                {
                    // The handler switches to the UI dispatcher so the tooltip, icon and database
                    // read run on the UI thread, whichever thread raises the event.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (sincronizando)
                        {
                            AtualizarTextoTray("Peldenor NFe/NFSe - Sincronizando notas...");
                            DefinirIconeTray(true);
                        }
                        else
                        {
                            string textoIdle = "Peldenor NFe/NFSe - Monitor Ativo";
                            if (CurrentCompany != null)
                            {
                                // When a last successful query is recorded, it is appended on a
                                // second line, e.g. "Último: 05/03 14:20"; AtualizarTextoTray
                                // trims the combined text if it grows too long.
                                var dt = DatabaseService.ObterNfeUltimaConsultaSucesso(CurrentCompany.Cnpj);
                                if (dt.HasValue)
                                {
                                    textoIdle += $"\nÚltimo: {dt.Value:dd/MM HH:mm}";
                                }
                            }
                            AtualizarTextoTray(textoIdle);
                            DefinirIconeTray(false);
                        }
                    });
                };

                // Liga o monitor de modo silencioso em segundo plano
                NfeMonitorService.Instance.StartMonitor();
            }
            catch (Exception ex)
            {
                // Debug.WriteLine only emits in debug builds, so in release a tray failure leaves
                // no trace.
                System.Diagnostics.Debug.WriteLine("Erro ao carregar bandeja: " + ex.Message);
            }
        }

        public static void ExibirNotificacaoBandeira(string titulo, string mensagem)
        {
            if (_notifyIcon != null)
            {
                // Requests a 3000 ms display time.
                _notifyIcon.ShowBalloonTip(3000, titulo, mensagem, ToolTipIcon.Info);
            }
        }

        public static void AbrirMonitorLogWindow()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Only one log window is kept: an existing one is brought forward and un-minimized
                // instead of opening a second.
                var existente = System.Windows.Application.Current.Windows.OfType<MonitorLogWindow>().FirstOrDefault();
                if (existente != null)
                {
                    existente.Activate();
                    if (existente.WindowState == WindowState.Minimized)
                        existente.WindowState = WindowState.Normal;
                }
                else
                {
                    var logWin = new MonitorLogWindow();
                    logWin.Show();
                }
            });
        }

        // Utilitários para atualização dinâmica da bandeja
        public static void AtualizarTextoTray(string texto)
        {
            if (_notifyIcon != null)
            {
                // Caps the tooltip at 63 characters: longer text is cut to 60 characters plus
                // "...", e.g. 70 characters become 63.
                if (texto.Length > 63)
                    texto = texto.Substring(0, 60) + "...";

                _notifyIcon.Text = texto;
            }
        }

        /// <summary>
        /// Used to release the unmanaged handle returned by Bitmap.GetHicon after it has been
        /// cloned.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static void DefinirIconeTray(bool sincronizando)
        {
            // Does nothing until the tray has been initialized.
            if (_notifyIcon == null || _originalIcon == null) return;

            try
            {
                if (sincronizando)
                {
                    using var bmp = _originalIcon.ToBitmap();
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        using (Brush b = new SolidBrush(System.Drawing.Color.FromArgb(255, 37, 99, 235))) // Azul de sincronização
                        {
                            // Indicador circular no canto direito inferior
                            int penSize = Math.Max(6, bmp.Width / 3);
                            // The dot is a third of the bitmap width with a minimum of 6, e.g. 32
                            // px gives a 10 px dot at (21,21) and 16 px gives 6 px at (9,9), one
                            // pixel in from the corner.
                            g.FillEllipse(b, bmp.Width - penSize - 1, bmp.Height - penSize - 1, penSize, penSize);
                        }
                        using (Pen p = new Pen(System.Drawing.Color.White, 1))
                        {
                            int penSize = Math.Max(6, bmp.Width / 3);
                            // The white outline uses the same rectangle as the filled dot, so it
                            // rings the badge.
                            g.DrawEllipse(p, bmp.Width - penSize - 1, bmp.Height - penSize - 1, penSize, penSize);
                        }
                    }
                    // GetHicon creates an unmanaged handle that Icon.FromHandle does not take
                    // ownership of, so the icon is cloned into one that owns its handle, the
                    // handle is destroyed, and the previous badge is disposed once replaced.
                    IntPtr hIcon = bmp.GetHicon();
                    Icon modIcon = (Icon)Icon.FromHandle(hIcon).Clone();
                    DestroyIcon(hIcon);
                    _notifyIcon.Icon = modIcon;
                    _iconeSincronizando?.Dispose();
                    _iconeSincronizando = modIcon;
                }
                else
                {
                    // The last badge is not disposed here; it stays in _iconeSincronizando until
                    // the next sync replaces it.
                    _notifyIcon.Icon = _originalIcon;
                }
            }
            catch (Exception)
            {
                // Any drawing or handle failure falls back to the plain icon, so the tray is never
                // left without one.
                _notifyIcon.Icon = _originalIcon;
            }
        }

        /// <summary>
        /// Show covers a window hidden to the tray, Normal undoes minimizing and Activate brings it
        /// forward; if no MainWindow exists, a new one is created.
        /// </summary>
        private static void RestaurarMainWindow()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWin = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWin != null)
                {
                    mainWin.Show();
                    mainWin.WindowState = WindowState.Normal;
                    mainWin.Activate();
                }
                else
                {
                    // Se a janela principal estava fechada, tenta re-abrir
                    var main = new MainWindow();
                    main.Show();
                }
            });
        }

        /// <summary>
        /// With a main window open, it is closed while the flag is true, because Close raises its
        /// closing events synchronously; session state is not cleared in that branch here. Without
        /// a main window, every static session property is cleared and the login window opens.
        /// </summary>
        private static void ExecutarLogout()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                EncerramentoPeloTray = true;
                var mainWin = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWin != null)
                {
                    mainWin.Close();
                }
                else
                {
                    CurrentCompany = null!;
                    CurrentUser = null!;
                    IsEscritorio = false;
                    EmpresasEscritorio = null!;
                    NomeEscritorio = null!;
                    CnpjEscritorio = null!;

                    var login = new AppLoginWindow();
                    login.Show();
                }
                EncerramentoPeloTray = false;
            });
        }

        /// <summary>
        /// Shutdown raises OnExit, so stopping the monitor, disposing the tray icon and the
        /// on-close backup all still run after the windows close.
        /// </summary>
        private static void EncerrarAplicacaoTotal()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                EncerramentoPeloTray = true;
                // Fecha todas as janelas ativas SEM desfazer o monitor
                var windows = System.Windows.Application.Current.Windows.OfType<Window>().ToList();
                foreach (var win in windows)
                {
                    try { win.Close(); } catch { }
                }
                System.Windows.Application.Current.Shutdown();
            });
        }
    }
}
