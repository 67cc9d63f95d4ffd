/*
 * Shows and edits the active company's automatic backup settings, its monitor certificate, and the
 * environment and TLS choices, and runs a manual backup or restore of that company's data as a ZIP
 * archive. The constructor reads the active company once into readonly fields and then loads
 * stored parameters into the controls; Save writes them back and updates the shared application
 * config. Backup and restore run on a worker thread and use the same ZIP layout: config.json at
 * the root plus Bancos/, Downloads_NFe/ and Downloads_NFSe/ entries. The certificate thumbprint is
 * kept in a field from loading through selection to saving, and in office mode it is stored under
 * the office CNPJ instead of the company's.
 */
using Microsoft.Win32;
using SolreRio.Services;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolreRio
{
    public partial class BackupSettingsWindow : Window
    {
        /// <summary>
        /// Raw CNPJ of the active company, used as the key for every local parameter read and
        /// write; it stays empty when the window opens with no company.
        /// </summary>
        private readonly string _cnpj = string.Empty;
        /// <summary>
        /// Digits-only form of the CNPJ, used in file and folder names; for example
        /// "12.345.678/0001-90" becomes "12345678000190".
        /// </summary>
        private readonly string _cnpjLimpo = string.Empty;
        /// <summary>
        /// Environment suffix added to database and download folder names: empty in "Producao" and
        /// "_homologacao" otherwise, so each environment keeps separate files.
        /// </summary>
        private readonly string _sufixo = string.Empty;

        /// <summary>
        /// If no company is active, the constructor returns before loading anything and the window
        /// closes itself as soon as it is shown. A caller that shows it must expect it to close at once.
        /// </summary>
        public BackupSettingsWindow()
        {
            InitializeComponent();

            // Every later step needs a company, so with none the constructor stops here and the
            // fields keep their empty defaults.
            if (App.CurrentCompany == null)
            {
                System.Windows.MessageBox.Show("Nenhuma empresa ativa selecionada no sistema. Selecione uma empresa antes de acessar as configurações.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                // A window closed here could no longer be shown, so it closes once loaded.
                this.Loaded += (s, e) => this.Close();
                return;
            }

            // The environment is read once here, so backup and restore in this window use the
            // suffix in force when it opened, even if the user changes the environment and saves.
            _cnpj = App.CurrentCompany.Cnpj;
            _cnpjLimpo = new string(_cnpj.Where(char.IsDigit).ToArray());
            _sufixo = AppConfig.Instance.Ambiente == "Producao" ? "" : "_homologacao";

            // Runs after InitializeComponent because it fills controls that must already exist.
            CarregarConfiguracoes();
        }

        /// <summary>
        /// Reads each stored parameter with a default, so a company with nothing saved gets
        /// automatic backup off, frequency "AoFechar", 18:00, Friday and automatic sync on. Any
        /// exception shows an error box and leaves the controls as loaded so far.
        /// </summary>
        private void CarregarConfiguracoes()
        {
            try
            {
                string habilitado = DatabaseService.ObterParametroLocal(_cnpj, "BackupAuto_Habilitado", "False");
                string destino = DatabaseService.ObterParametroLocal(_cnpj, "BackupAuto_Destino", "");
                string frequencia = DatabaseService.ObterParametroLocal(_cnpj, "BackupAuto_Frequencia", "AoFechar");
                string hora = DatabaseService.ObterParametroLocal(_cnpj, "BackupAuto_Hora", "18:00");
                string diaSemana = DatabaseService.ObterParametroLocal(_cnpj, "BackupAuto_DiaSemana", "Friday");
                // The default text also works as a marker: when it comes back unchanged, no
                // automatic backup has ever been recorded (see the check further down).
                string ultimoBackup = DatabaseService.ObterParametroLocal(_cnpj, "BackupAuto_UltimoBackupData", "Nenhum realizado");
                string ultimoStatus = DatabaseService.ObterParametroLocal(_cnpj, "BackupAuto_UltimoBackupStatus", "");
                
                string syncAuto = DatabaseService.ObterParametroLocal(_cnpj, "Monitor_SincronismoAutomatico", "True");
                string certThumb = "";
                // In office mode the monitor certificate belongs to the office, so the service is
                // switched to the office database for this read and then back to the active
                // company; if the switch back is left out, later calls run against the office
                // database.
                if (App.IsEscritorio && !string.IsNullOrEmpty(App.CnpjEscritorio))
                {
                    DatabaseService.Initialize(App.CnpjEscritorio);
                    certThumb = DatabaseService.ObterParametroLocal(App.CnpjEscritorio, "Monitor_CertificadoThumbprint", "");
                    DatabaseService.Initialize(_cnpj);
                }
                else
                {
                    certThumb = DatabaseService.ObterParametroLocal(_cnpj, "Monitor_CertificadoThumbprint", "");
                }
                // Kept in the field so that Save writes the same thumbprint back when the user
                // does not pick another certificate.
                _certificadoMonitorThumbprint = certThumb;
                if (!string.IsNullOrEmpty(certThumb))
                {
                    var cert = CarregarCertificadoPeloThumbprint(certThumb);
                    if (cert != null)
                    {
                        txtCertificadoMonitor.Text = ObterNomeAmigavelCertificado(cert);
                    }
                    else
                    {
                        // A thumbprint is stored but no matching certificate is in the current
                        // user's store, so the raw thumbprint is shown instead of a name.
                        txtCertificadoMonitor.Text = $"Não encontrado ({certThumb})";
                    }
                }
                else
                {
                    txtCertificadoMonitor.Text = "Nenhum certificado selecionado";
                }

                // Only "True" in any letter case checks the box; any other stored value, including
                // garbage, leaves it unchecked.
                chkBackupAuto.IsChecked = habilitado.Equals("True", StringComparison.OrdinalIgnoreCase);
                txtDestino.Text = destino;
                txtHora.Text = hora;
                chkSincronismoAutomatico.IsChecked = syncAuto.Equals("True", StringComparison.OrdinalIgnoreCase);

                // Preenche ComboBoxes de Ambiente e TLS
                string currentAmbiente = AppConfig.Instance.Ambiente ?? "Producao";
                // Selects the item whose Tag matches the stored value; if none matches, the combo
                // keeps whatever selection the XAML gave it.
                foreach (ComboBoxItem item in cbAmbienteSettings.Items)
                {
                    if (item.Tag?.ToString() == currentAmbiente)
                    {
                        cbAmbienteSettings.SelectedItem = item;
                        break;
                    }
                }

                string currentTlsNfse = AppConfig.Instance.TlsVersionNfse ?? "Tls13";
                foreach (ComboBoxItem item in cbTlsNfse.Items)
                {
                    if (item.Tag?.ToString() == currentTlsNfse)
                    {
                        cbTlsNfse.SelectedItem = item;
                        break;
                    }
                }

                string currentTlsNfe = AppConfig.Instance.TlsVersionNfe ?? "Ambos";
                foreach (ComboBoxItem item in cbTlsNfe.Items)
                {
                    if (item.Tag?.ToString() == currentTlsNfe)
                    {
                        cbTlsNfe.SelectedItem = item;
                        break;
                    }
                }

                // Preenche frequência
                foreach (ComboBoxItem item in cbFrequencia.Items)
                {
                    // Setting SelectedItem here fires CbFrequencia_SelectionChanged, which already
                    // updates the visibility of the time and weekday panels.
                    if (item.Tag?.ToString() == frequencia)
                    {
                        cbFrequencia.SelectedItem = item;
                        break;
                    }
                }

                // Preenche dia da semana
                foreach (ComboBoxItem item in cbDiaSemana.Items)
                {
                    if (item.Tag?.ToString() == diaSemana)
                    {
                        cbDiaSemana.SelectedItem = item;
                        break;
                    }
                }

                // Compares against the default passed above, so only a missing parameter, or one
                // stored with exactly this text, counts as no backup.
                if (ultimoBackup == "Nenhum realizado")
                {
                    lblUltimoBackup.Text = "Nenhum backup automático realizado anteriormente.";
                    lblUltimoStatus.Text = "O backup automático ajuda a prevenir perda acidental de dados fiscais.";
                }
                else
                {
                    lblUltimoBackup.Text = "Último backup em: " + ultimoBackup;
                    // An empty status next to a recorded date is shown as a successful run.
                    lblUltimoStatus.Text = string.IsNullOrEmpty(ultimoStatus) ? "Executado com sucesso." : ultimoStatus;
                }

                // Called explicitly so the panels also match when the stored frequency matches no
                // item and no selection event fired.
                AtualizarVisibilidadeCampos();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao carregar as configurações de backup: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the time panel for "Diario" and both the time and weekday panels for "Semanal",
        /// and hides both for "AoFechar" or no selection. A Tag outside these three values leaves
        /// visibility unchanged.
        /// </summary>
        private void AtualizarVisibilidadeCampos()
        {
            // Selection events can fire while InitializeComponent is still building the window,
            // before these named elements are assigned.
            if (cbFrequencia == null || panelHora == null || panelDiaSemana == null) return;

            var selected = cbFrequencia.SelectedItem as ComboBoxItem;
            string freq = selected?.Tag?.ToString() ?? "AoFechar";

            if (freq == "AoFechar")
            {
                panelHora.Visibility = Visibility.Collapsed;
                panelDiaSemana.Visibility = Visibility.Collapsed;
            }
            else if (freq == "Diario")
            {
                panelHora.Visibility = Visibility.Visible;
                panelDiaSemana.Visibility = Visibility.Collapsed;
            }
            else if (freq == "Semanal")
            {
                panelHora.Visibility = Visibility.Visible;
                panelDiaSemana.Visibility = Visibility.Visible;
            }
        }

        private void ChkBackupAuto_Changed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Keeps the time and weekday panels in step with the chosen frequency.
        /// </summary>
        private void CbFrequencia_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarVisibilidadeCampos();
        }

        /// <summary>
        /// Uses a save dialog as a folder picker: the user opens the folder and clicks save, and
        /// only the directory part of the placeholder file name is kept.
        /// </summary>
        private void BtnProcurarDestino_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Selecione a Pasta de Destino (Clique em salvar após selecionar a pasta desejada)",
                Filter = "Diretório|*.directory_selection",
                FileName = "Selecionar_Esta_Pasta"
            };

            if (dialog.ShowDialog() == true)
            {
                string folder = Path.GetDirectoryName(dialog.FileName) ?? "";
                // A path whose directory does not exist leaves the destination text unchanged.
                if (Directory.Exists(folder))
                {
                    txtDestino.Text = folder;
                }
            }
        }

        /// <summary>
        /// Asks for a target ZIP file and then runs the full backup off the UI thread. The three
        /// action buttons are disabled during the run so no second backup, restore or save can
        /// start, and the finally block enables them again on both success and failure.
        /// </summary>
        private async void BtnBackupManual_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name combines the digit-only CNPJ and a timestamp in yyyyMMdd_HHmmss
            // form, so repeated backups get distinct names.
            var dialog = new SaveFileDialog
            {
                Filter = "Arquivo ZIP de Backup (*.zip)|*.zip",
                Title = "Salvar Backup de Dados Unificado",
                FileName = $"Backup_Unificado_{_cnpjLimpo}_{DateTime.Now:yyyyMMdd_HHmmss}.zip"
            };

            if (dialog.ShowDialog() == true)
            {
                btnBackupManual.IsEnabled = false;
                btnRestaurarManual.IsEnabled = false;
                btnSalvar.IsEnabled = false;
                lblStatusJanela.Text = "Executando backup unificado, aguarde...";

                try
                {
                    string zipPath = dialog.FileName;
                    // The await hands control back to the UI while the worker thread writes the
                    // archive; the code after it runs back on the UI thread, so the labels can be
                    // updated directly.
                    await RealizarProcessoBackupCompletoAsync(zipPath);

                    lblStatusJanela.Text = "Backup realizado com sucesso!";
                    System.Windows.MessageBox.Show("Backup unificado concluído com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    lblStatusJanela.Text = "Erro ao realizar backup.";
                    System.Windows.MessageBox.Show("Ocorreu um erro ao gerar o backup: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    btnBackupManual.IsEnabled = true;
                    btnRestaurarManual.IsEnabled = true;
                    btnSalvar.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before opening the file dialog, so declining costs nothing. A
        /// successful restore closes the window with DialogResult true; on failure the error is
        /// shown and the window stays open.
        /// </summary>
        private async void BtnRestaurarManual_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("ATENÇÃO: A restauração substituirá todos os bancos de dados locais (NF-e/NFS-e), XMLs e configurações locais da empresa ativa pelos dados do arquivo de backup.\n\nEsta operação não pode ser desfeita. Deseja continuar?", "Confirmar Restauração", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Arquivo ZIP de Backup (*.zip)|*.zip",
                Title = "Selecionar Backup para Restauração"
            };

            if (dialog.ShowDialog() == true)
            {
                btnBackupManual.IsEnabled = false;
                btnRestaurarManual.IsEnabled = false;
                btnSalvar.IsEnabled = false;
                lblStatusJanela.Text = "Executando restauração de dados...";

                try
                {
                    string zipPath = dialog.FileName;
                    await RestaurarProcessoBackupCompletoAsync(zipPath);

                    lblStatusJanela.Text = "Restauração finalizada!";
                    System.Windows.MessageBox.Show("Restauração unificada concluída com sucesso! Os bancos de dados e XMLs locais foram restabelecidos.", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Tells the caller that local data was replaced, so it can react before the
                    // user goes on.
                    this.DialogResult = true;
                    this.Close();
                }
                catch (Exception ex)
                {
                    lblStatusJanela.Text = "Erro na restauração.";
                    System.Windows.MessageBox.Show("Erro catastrófico ao restaurar backup: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    btnBackupManual.IsEnabled = true;
                    btnRestaurarManual.IsEnabled = true;
                    btnSalvar.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Validates the input, writes environment and TLS to the shared config only when one of
        /// them changed, then writes the company parameters and the certificate thumbprint. Any
        /// exception after validation shows an error box, and the window stays open so the user can
        /// retry.
        /// </summary>
        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Only an empty destination is rejected; whether the folder still exists is not
            // checked at this point.
            if (chkBackupAuto.IsChecked == true && string.IsNullOrEmpty(txtDestino.Text))
            {
                System.Windows.MessageBox.Show("Selecione uma pasta de destino válida para habilitar o backup automático.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                string habilitado = chkBackupAuto.IsChecked == true ? "True" : "False";
                string destino = txtDestino.Text;
                string frequencia = (cbFrequencia.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "AoFechar";
                // The time is trimmed and then checked only when the frequency isn't "AoFechar":
                // one- or two-digit hours 0-23 and two-digit minutes pass, so "9:05" and "23:59"
                // pass while "24:00" and "18:5" fail. With "AoFechar" the text is saved unchecked.
                string hora = txtHora.Text.Trim();
                string diaSemana = (cbDiaSemana.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Friday";

                // Validação de hora
                if (frequencia != "AoFechar" && !System.Text.RegularExpressions.Regex.IsMatch(hora, @"^([0-1]?[0-9]|2[0-3]):[0-5][0-9]$"))
                {
                    System.Windows.MessageBox.Show("O horário inserido é inválido. Por favor, utilize o formato HH:mm (ex: 18:00).", "Erro de Validação", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Salva configurações de Ambiente e TLS no AppConfig
                string selectedAmbiente = (cbAmbienteSettings.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Producao";
                // The fallbacks here match the defaults used while loading, so a combo with no
                // selection saves the same value it would have shown.
                string selectedTlsNfse = (cbTlsNfse.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Tls13";
                string selectedTlsNfe = (cbTlsNfe.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Ambos";

                if (selectedAmbiente != AppConfig.Instance.Ambiente ||
                    selectedTlsNfse != AppConfig.Instance.TlsVersionNfse ||
                    selectedTlsNfe != AppConfig.Instance.TlsVersionNfe)
                {
                    // Worked out before the assignments below, which would otherwise make the old
                    // and new environment look equal.
                    bool isAmbienteChanged = selectedAmbiente != AppConfig.Instance.Ambiente;

                    // All three values are overwritten and saved together once any one of them
                    // differs.
                    AppConfig.Instance.Ambiente = selectedAmbiente;
                    AppConfig.Instance.TlsVersionNfse = selectedTlsNfse;
                    AppConfig.Instance.TlsVersionNfe = selectedTlsNfe;
                    AppConfig.Save();

                    // After an environment change the company's database is initialized again
                    // before the parameters below are written. This is skipped when the CNPJ is
                    // empty or holds the literal "---".
                    if (isAmbienteChanged && !string.IsNullOrEmpty(_cnpj) && _cnpj != "---")
                    {
                        DatabaseService.Initialize(_cnpj);
                    }
                }

                // Salva parâmetros específicos da empresa ativa
                DatabaseService.SalvarParametroLocal(_cnpj, "BackupAuto_Habilitado", habilitado);
                // Company parameters are keyed by the raw CNPJ, the same key CarregarConfiguracoes
                // reads them with.
                DatabaseService.SalvarParametroLocal(_cnpj, "BackupAuto_Destino", destino);
                DatabaseService.SalvarParametroLocal(_cnpj, "BackupAuto_Frequencia", frequencia);
                DatabaseService.SalvarParametroLocal(_cnpj, "BackupAuto_Hora", hora);
                DatabaseService.SalvarParametroLocal(_cnpj, "BackupAuto_DiaSemana", diaSemana);
                
                string syncAuto = chkSincronismoAutomatico.IsChecked == true ? "True" : "False";
                DatabaseService.SalvarParametroLocal(_cnpj, "Monitor_SincronismoAutomatico", syncAuto);
                
                // Follows the same office-mode switch as loading, so the thumbprint is written
                // where CarregarConfiguracoes will read it next time.
                if (App.IsEscritorio && !string.IsNullOrEmpty(App.CnpjEscritorio))
                {
                    DatabaseService.Initialize(App.CnpjEscritorio);
                    DatabaseService.SalvarParametroLocal(App.CnpjEscritorio, "Monitor_CertificadoThumbprint", _certificadoMonitorThumbprint);
                    DatabaseService.Initialize(_cnpj);
                }
                else
                {
                    DatabaseService.SalvarParametroLocal(_cnpj, "Monitor_CertificadoThumbprint", _certificadoMonitorThumbprint);
                }

                System.Windows.MessageBox.Show("Configurações salvas com sucesso!", "Configurações Salvas", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                // Both Save and a successful restore close with DialogResult true, while Cancel
                // closes without setting it.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao salvar configurações: " + ex.Message, "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Holds the thumbprint to save. It is empty until loading or a selection sets it, and an
        /// empty value is saved as-is.
        /// </summary>
        private string _certificadoMonitorThumbprint = string.Empty;

        /// <summary>
        /// Opens the certificate picker as a modal child. Cancelling it, or getting no certificate
        /// back, keeps the previous thumbprint and label.
        /// </summary>
        private void BtnSelecionarCertificadoMonitor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new CertificateSelectionWindow();
                win.Owner = this;
                if (win.ShowDialog() == true)
                {
                    var cert = win.SelectedCertificate;
                    if (cert != null)
                    {
                        _certificadoMonitorThumbprint = cert.Thumbprint;
                        txtCertificadoMonitor.Text = ObterNomeAmigavelCertificado(cert);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao selecionar certificado: " + ex.Message, "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Looks up the current user's personal store by thumbprint and returns the first match.
        /// validOnly is false, so expired or untrusted certificates are found too. Any failure,
        /// such as a store that can't be opened, returns null just like a missing certificate, and
        /// the store is closed on every path.
        /// </summary>
        internal static System.Security.Cryptography.X509Certificates.X509Certificate2? CarregarCertificadoPeloThumbprint(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint)) return null;

            System.Security.Cryptography.X509Certificates.X509Store? store = null;
            try
            {
                store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                var certs = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprint, false);
                if (certs.Count > 0)
                {
                    return certs[0];
                }
            }
            catch { }
            finally
            {
                store?.Close();
            }
            return null;
        }

        /// <summary>
        /// Builds the display label from the certificate's simple name, or from the full Subject
        /// when that is empty. The expiry date is compared with the local clock; for example, a
        /// certificate whose NotAfter has passed shows "Name (Expirado em dd/MM/yyyy)", and one
        /// still valid shows "Name (Validade: dd/MM/yyyy)".
        /// </summary>
        private string ObterNomeAmigavelCertificado(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            if (cert == null) return "Desconhecido";
            string cn = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
            if (string.IsNullOrEmpty(cn))
            {
                cn = cert.Subject;
            }

            if (DateTime.Now > cert.NotAfter)
            {
                return $"{cn} (Expirado em {cert.NotAfter:dd/MM/yyyy})";
            }

            return $"{cn} (Validade: {cert.NotAfter:dd/MM/yyyy})";
        }

        /// <summary>
        /// Runs on a thread-pool thread and writes the archive in a fixed order: config file,
        /// database copy, then both download trees. Missing sources are skipped, so an archive can
        /// hold only some of the sections. An exception propagates through the returned task to the
        /// caller.
        /// </summary>
        public Task RealizarProcessoBackupCompletoAsync(string zipPath)
        {
            return Task.Run(() =>
            {
                // Connection pools are cleared and unreferenced objects are finalized before the
                // database file is touched, so handles they still hold are released.
                DatabaseService.LimparPoolConexoes();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // ZipFile.Open in Create mode refuses a file that already exists, so the file the
                // user chose to overwrite is removed first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string configFile = Path.Combine(appData, "TalmeVo", "SolreRio", "config.json");
                    if (File.Exists(configFile))
                    {
                        archive.CreateEntryFromFile(configFile, "config.json");
                    }

                    // The live database path is only checked for existence; the archive gets a
                    // copy made by FazerBackupBancoSeguro in the temp folder, not the open file
                    // itself.
                    var dbFile = Path.Combine(appData, "TalmeVo", "SolreRio", "Bancos", _cnpjLimpo + _sufixo + ".db");
                    if (File.Exists(dbFile))
                    {
                        string tempBackup = Path.Combine(Path.GetTempPath(), "temp_bkp_unificado_" + _cnpjLimpo + _sufixo + ".db");
                        try
                        {
                            if (File.Exists(tempBackup)) File.Delete(tempBackup);
                            DatabaseService.FazerBackupBancoSeguro(_cnpj, tempBackup);

                            if (File.Exists(tempBackup))
                            {
                                // The entry name keeps the company and environment in the file
                                // name, for example "Bancos/12345678000190_homologacao.db", and
                                // restore writes it back under that same name.
                                archive.CreateEntryFromFile(tempBackup, "Bancos/" + _cnpjLimpo + _sufixo + ".db");
                            }
                        }
                        finally
                        {
                            // The temp copy is removed even when copying or zipping fails.
                            if (File.Exists(tempBackup))
                            {
                                File.Delete(tempBackup);
                            }
                        }
                    }

                    // Download folders live under the application directory, not AppData, one per
                    // company and environment.
                    var downloadNfePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", _cnpjLimpo + _sufixo);
                    if (Directory.Exists(downloadNfePath))
                    {
                        var files = Directory.GetFiles(downloadNfePath, "*.*", SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            // Entry names hold only the path below the company folder, with
                            // forward slashes; for example "<company folder>\sub\a.xml" becomes
                            // "Downloads_NFe/sub/a.xml". Restore then places these files under
                            // whichever company is active at that time.
                            string relativeName = Path.GetRelativePath(downloadNfePath, file);
                            archive.CreateEntryFromFile(file, "Downloads_NFe/" + relativeName.Replace('\\', '/'));
                        }
                    }

                    var downloadNfsePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFSe", _cnpjLimpo + _sufixo);
                    if (Directory.Exists(downloadNfsePath))
                    {
                        var files = Directory.GetFiles(downloadNfsePath, "*.*", SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            string relativeName = Path.GetRelativePath(downloadNfsePath, file);
                            archive.CreateEntryFromFile(file, "Downloads_NFSe/" + relativeName.Replace('\\', '/'));
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Resolves both paths to full form, so ".." segments are applied, and then tests the
        /// prefix without regard to case. The trailing separator keeps a sibling with a longer name
        /// out; for example, base "C:\D\Bancos" does not match "C:\D\BancosX\a.db", and
        /// "Bancos\..\x.db" resolves outside the base and returns false.
        /// </summary>
        private static bool CaminhoDentroDaPasta(string pastaBase, string caminho)
        {
            string baseCompleta = Path.GetFullPath(pastaBase);
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar))
            {
                baseCompleta += Path.DirectorySeparatorChar;
            }
            string caminhoCompleto = Path.GetFullPath(caminho);
            return caminhoCompleto.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Restores on a thread-pool thread, entry by entry, into the AppData folder and the
        /// application's download folders. Entries that fit no known section are ignored. Entries
        /// already written stay in place when a later one fails, and the exception reaches the
        /// caller through the task.
        /// </summary>
        public Task RestaurarProcessoBackupCompletoAsync(string zipPath)
        {
            return Task.Run(() =>
            {
                DatabaseService.LimparPoolConexoes();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string extractPath = Path.Combine(appData, "TalmeVo", "SolreRio");

                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // Checked before anything is written: an empty archive, or one holding only
                    // config.json, is refused without touching local files.
                    bool hasValidEntries = archive.Entries.Any(e => e.FullName.StartsWith("Downloads_NFe/") || 
                                                                    e.FullName.StartsWith("Downloads_NFSe/") || 
                                                                    e.FullName.StartsWith("Bancos/"));

                    if (!hasValidEntries)
                    {
                        throw new Exception("O arquivo de backup selecionado não é compatível ou está vazio.");
                    }

                    foreach (var entry in archive.Entries)
                    {
                        if (entry.FullName == "config.json")
                        {
                            string configFile = Path.Combine(extractPath, "config.json");
                            // config.json goes to a fixed path and overwrites the current
                            // configuration.
                            entry.ExtractToFile(configFile, true);
                        }
                        else if (entry.FullName.StartsWith("Bancos/") && entry.FullName.EndsWith(".db"))
                        {
                            // The entry name already begins with "Bancos/", so the file lands in
                            // the Bancos folder under the name stored in the archive, which need
                            // not be the active company's.
                            string dbPath = Path.Combine(extractPath, entry.FullName);
                            if (!CaminhoDentroDaPasta(Path.Combine(extractPath, "Bancos"), dbPath))
                            {
                                continue;
                            }
                            string? dbDir = Path.GetDirectoryName(dbPath);

                            if (dbDir != null && !Directory.Exists(dbDir))
                            {
                                Directory.CreateDirectory(dbDir);
                            }

                            // The current database is renamed aside first, so a failed extraction
                            // can put it back.
                            string dbBackupPath = dbPath + ".old";
                            bool hadOldDb = false;

                            if (File.Exists(dbPath))
                            {
                                try
                                {
                                    if (File.Exists(dbBackupPath)) File.Delete(dbBackupPath);
                                    File.Move(dbPath, dbBackupPath);
                                    // Set only after a successful rename; if the rename fails,
                                    // extraction overwrites the file in place and there is nothing
                                    // to roll back.
                                    hadOldDb = true;
                                }
                                catch { /* Prossegue mesmo se não conseguir renomear */ }
                            }

                            try
                            {
                                entry.ExtractToFile(dbPath, true);
                                
                                if (hadOldDb && File.Exists(dbBackupPath))
                                {
                                    File.Delete(dbBackupPath);
                                }
                            }
                            catch
                            {
                                // Rolls back to the renamed database and rethrows, so the caller
                                // reports the failure.
                                if (hadOldDb && File.Exists(dbBackupPath))
                                {
                                    if (File.Exists(dbPath)) File.Delete(dbPath);
                                    File.Move(dbBackupPath, dbPath);
                                }
                                throw;
                            }
                        }
                        else if (entry.FullName.StartsWith("Downloads_NFe/"))
                        {
                            // The path inside the archive is placed under the active company's
                            // folder for the current environment, whichever company made the
                            // backup.
                            string relativeInZip = entry.FullName.Substring("Downloads_NFe/".Length);
                            string destFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", _cnpjLimpo + _sufixo, relativeInZip);
                            // Entries whose resolved path leaves the company's download folder are
                            // skipped.
                            if (!CaminhoDentroDaPasta(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", _cnpjLimpo + _sufixo), destFile))
                            {
                                continue;
                            }
                            string? destDir = Path.GetDirectoryName(destFile);

                            if (destDir != null && !Directory.Exists(destDir))
                            {
                                Directory.CreateDirectory(destDir);
                            }

                            // A directory entry such as "Downloads_NFe/sub/" produces a path
                            // ending in a separator, with an empty file name, so only its folder
                            // is created.
                            if (!string.IsNullOrEmpty(Path.GetFileName(destFile)))
                            {
                                entry.ExtractToFile(destFile, true);
                            }
                        }
                        else if (entry.FullName.StartsWith("Downloads_NFSe/"))
                        {
                            // Handled the same way as the NF-e branch above, but under the NFS-e
                            // download folder.
                            string relativeInZip = entry.FullName.Substring("Downloads_NFSe/".Length);
                            string destFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFSe", _cnpjLimpo + _sufixo, relativeInZip);
                            if (!CaminhoDentroDaPasta(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFSe", _cnpjLimpo + _sufixo), destFile))
                            {
                                continue;
                            }
                            string? destDir = Path.GetDirectoryName(destFile);

                            if (destDir != null && !Directory.Exists(destDir))
                            {
                                Directory.CreateDirectory(destDir);
                            }

                            // Skips directory entries here too, after their folder has been
                            // created.
                            if (!string.IsNullOrEmpty(Path.GetFileName(destFile)))
                            {
                                entry.ExtractToFile(destFile, true);
                            }
                        }
                    }
                }
            });
        }
    }
}
