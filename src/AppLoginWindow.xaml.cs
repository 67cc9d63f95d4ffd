/*
 * Runs the login window: it masks the CNPJ as it is typed, checks the number's verifier digits,
 * then signs in either as a user or as an office, depending on the profile radio button. Results
 * from AuthService arrive as strings that start with "OK:" followed by JSON, or with an error form
 * that TratarErroLogin parses. On success it fills App's static session fields and either opens
 * MainWindow, opens a company selection dialog, or leaves the office session running in the tray.
 * Each failed attempt goes through RegistrarTentativaFalha, which adds to a counter shared across
 * clicks and may lock the button for a while.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using SolreRio.Services;
using SolreRio.Models;

namespace SolreRio
{
    public partial class AppLoginWindow : Window
    {
        /// <summary>
        /// One instance serves every login attempt made in this window.
        /// </summary>
        private readonly AuthService _authService;
        /// <summary>
        /// Holds the office's company list from the most recent successful office login; it is
        /// handed to CompanySelectionWindow.
        /// </summary>
        private System.Collections.Generic.List<EscritorioEmpresaDto>? _empresasEscritorio;

        // Proteção contra brute-force local
        private int _tentativasFalhas = 0;
        /// <summary>
        /// DateTime.MinValue means no lock is active, because DateTime.Now is always later.
        /// </summary>
        private DateTime _bloqueadoAte = DateTime.MinValue;
        /// <summary>
        /// After this many failures in a row, counted across both login profiles, the lock is set.
        /// </summary>
        private const int LimiteTentativas = 5;
        /// <summary>
        /// Length of each lock; every new failure at or above the limit restarts it from the
        /// current time.
        /// </summary>
        private const int SegundosBloqueio  = 60;

        /// <summary>
        /// Builds the window, shows the version, fills the CNPJ history and attaches the mask
        /// handler. The history is read from AppConfig.Instance, so AppConfig.Load must run before
        /// CarregarHistoricoCnpjs.
        /// </summary>
        public AppLoginWindow()
        {
            InitializeComponent();
            _authService = new AuthService();

            // Exibir versão dinâmica
            try {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                Version version = asm.GetName().Version;
                if (version != null) {
                    txtVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
                }
            } catch { /* Ignora se falhar */ }
            
            // Carrega histórico de CNPJs
            AppConfig.Load();
            // The handler is attached after the history is loaded, so the item selected here is
            // not reformatted by TxtCnpj_TextChanged at that moment.
            CarregarHistoricoCnpjs();

            // Aplica formatação de CNPJ dinamicamente
            txtCnpj.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(TxtCnpj_TextChanged));
        }

        /// <summary>
        /// Binds the CNPJ combo box to the saved history. SalvarCnpjNoHistorico inserts at index 0,
        /// so selecting index 0 shows the most recently used entry. An empty or null history leaves
        /// the box unchanged.
        /// </summary>
        private void CarregarHistoricoCnpjs()
        {
            try
            {
                if (AppConfig.Instance.HistoricoCnpjs != null && AppConfig.Instance.HistoricoCnpjs.Count > 0)
                {
                    // Clearing ItemsSource first makes the combo box rebuild its items even when
                    // the same list instance is assigned again.
                    txtCnpj.ItemsSource = null;
                    txtCnpj.ItemsSource = AppConfig.Instance.HistoricoCnpjs;
                    txtCnpj.SelectedIndex = 0;
                }
            }
            catch { /* falha silenciosa ao ler arquivo base */ }
        }

        /// <summary>
        /// Shutdown ends the whole process whatever ShutdownMode is set, unlike the Close calls
        /// used elsewhere in this window.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void RbProfile_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Aplica máscara de CNPJ dinamicamente conforme o usuário digita (limite 14 dígitos).
        /// </summary>
        private void TxtCnpj_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OriginalSource é o TextBox interno do ComboBox (IsEditable=True)
            if (e.OriginalSource is not TextBox txt) return;

            // Works on digits only, so the text can be pasted with or without punctuation. Any
            // characters past the 14th digit are dropped.
            string original = txt.Text;
            string digits = new string(original.Where(char.IsDigit).ToArray());
            if (digits.Length > 14) digits = digits.Substring(0, 14);

            string formatted = digits;
            // The mask grows with the digit count. With 10 digits, "1122233300" becomes
            // "11.222.333/00". With 14 digits, "11222333000181" becomes "11.222.333/0001-81". With
            // 2 or fewer digits the text is left as plain digits.
            if (digits.Length > 12)
            {
                formatted = $"{digits.Substring(0,2)}.{digits.Substring(2,3)}.{digits.Substring(5,3)}/{digits.Substring(8,4)}-{digits.Substring(12)}";
            }
            else if (digits.Length > 8)
            {
                formatted = $"{digits.Substring(0,2)}.{digits.Substring(2,3)}.{digits.Substring(5,3)}/{digits.Substring(8)}";
            }
            else if (digits.Length > 5)
            {
                formatted = $"{digits.Substring(0,2)}.{digits.Substring(2,3)}.{digits.Substring(5)}";
            }
            else if (digits.Length > 2)
            {
                formatted = digits.Substring(0,2) + "." + digits.Substring(2);
            }

            // Setting Text raises TextChanged again. On that second pass the text is already
            // formatted, so original equals formatted and the recursion stops. Moving the caret to
            // the end keeps typing going forward. An edit in the middle of the text therefore also
            // sends the caret to the end.
            if (original != formatted)
            {
                txt.Text = formatted;
                txt.CaretIndex = formatted.Length;
            }
        }

        /// <summary>
        /// Validates the input, then runs the user flow or the office flow. Every return inside the
        /// try still reaches the finally, which re-enables the button. An unexpected exception
        /// shows a generic message and is not counted toward the lockout.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Verifica bloqueio por tentativas excessivas
            if (DateTime.Now < _bloqueadoAte)
            {
                // The cast drops the fraction, so with 0.4 s left restante is 0 and the attempt
                // goes ahead. After a lock expires the counter is not cleared, so a single further
                // failure locks again for the full time.
                int restante = (int)(_bloqueadoAte - DateTime.Now).TotalSeconds;
                if (restante > 0)
                {
                    txtStatus.Text = $"Muitas tentativas. Tente novamente em {restante}s.";
                    txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                    return;
                }
            }

            // The trimmed text as typed, mask included, is what goes into the history. The
            // digits-only form is what gets validated and sent to the service.
            string cnpjEntrada = txtCnpj.Text.Trim();
            // Remove máscara para validar e buscar na API
            string cnpj = new string(cnpjEntrada.Where(char.IsDigit).ToArray());
            
            // An empty CNPJ here also covers input that has no digits at all.
            string senha = txtSenha.Password;

            // Validações Básicas
            if (string.IsNullOrEmpty(cnpj) || string.IsNullOrEmpty(senha))
            {
                txtStatus.Text = "Por favor, preencha CNPJ e Senha.";
                return;
            }

            // Validação real de CNPJ com algoritmo de dígitos verificadores
            if (!ValidarCnpj(cnpj))
            {
                txtStatus.Text    = "CNPJ inválido. Verifique o número digitado.";
                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }

            // The button stays disabled while awaiting, so a second click cannot start a parallel
            // login.
            btnLogin.IsEnabled = false;
            txtStatus.Text = "Autenticando...";
            txtStatus.Foreground = System.Windows.Media.Brushes.Gray;

            try
            {
                // Verifica perfil selecionado
                if (rbUsuario.IsChecked == true)
                {
                    // Login de USUÁRIO (api_nuvem_users)
                    string resultadoDetalhado = await _authService.LoginUsuarioDetalhadoAsync(cnpj, senha);
                    // Anything other than an "OK:" prefix is treated as an error string and handed
                    // to TratarErroLogin. The Substring(3) below removes exactly that prefix.
                    if (resultadoDetalhado.StartsWith("OK:"))
                    {
                        string jsonRaw = resultadoDetalhado.Substring(3);
                        try
                        {
                            // Property names are matched case-insensitively here. The office flow
                            // below uses the default options, so its JSON names must match
                            // exactly.
                            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                            var apiResponse = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<UsuarioLoginData>>(jsonRaw, options);

                            if (apiResponse != null && apiResponse.Success && apiResponse.Data != null)
                            {
                                var u = apiResponse.Data;
                                // A successful response is still refused when AcessoCustom is
                                // false. That case counts as a failed attempt.
                                if (u.AcessoCustom)
                                {
                                    // When the response has no company name, the label is built
                                    // from the CNPJ. SituacaoUsuario is fixed to "1" for every
                                    // user login.
                                    var usuario = new EscritorioEmpresaDto
                                    {
                                        RazaoSocial = !string.IsNullOrEmpty(u.RazaoSocial) ? u.RazaoSocial : "USUÁRIO: " + cnpj,
                                        Cnpj = cnpj,
                                        AcessoNfe = u.AcessoNfe,
                                        AcessoCustom = u.AcessoCustom,
                                        SituacaoUsuario = "1"
                                    };

                                    // The office fields are cleared so that values from an earlier
                                    // office session in this process do not remain next to the
                                    // user's company.
                                    ResetarTentativas();
                                    App.CurrentCompany = usuario;
                                    App.IsEscritorio = false;
                                    App.EmpresasEscritorio = null;
                                    App.NomeEscritorio = null;
                                    App.CnpjEscritorio = null;

                                    SalvarCnpjNoHistorico(cnpjEntrada);
                                    AvancarParaAplicacao();
                                    return;
                                }
                                else
                                {
                                    // The dialog and the status line show the same refusal.
                                    // RegistrarTentativaFalha then appends the remaining attempts
                                    // to the status text.
                                    System.Windows.MessageBox.Show("Este usuário não tem permissão de acesso ao sistema.", "Acesso Negado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                    txtStatus.Text = "Usuário sem permissão de acesso.";
                                    txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                                    RegistrarTentativaFalha();
                                    return;
                                }
                            }
                            else
                            {
                                txtStatus.Text = "Falha no login. Verifique suas credenciais.";
                                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                                RegistrarTentativaFalha();
                                return;
                            }
                        }
                        catch
                        {
                            // Any exception while deserializing or reading the response ends up
                            // here and counts as one failure.
                            txtStatus.Text = "Erro ao processar resposta do servidor.";
                            txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                            RegistrarTentativaFalha();
                            return;
                        }
                    }
                    else
                    {
                        // TratarErroLogin must set the status text before RegistrarTentativaFalha,
                        // because the latter appends "Restam N tentativa(s)." to whatever text is
                        // already there.
                        TratarErroLogin(resultadoDetalhado);
                        RegistrarTentativaFalha();
                        return;
                    }
                }

                // Se for ESCRITÓRIO (rbEscritorio.IsChecked == true) executa o fluxo antigo
                string resultadoDetalhadoEscritorio = await _authService.LoginEscritorioDetalhadoAsync(cnpj, senha);
                if (resultadoDetalhadoEscritorio.StartsWith("OK:"))
                {
                    string login_json = resultadoDetalhadoEscritorio.Substring(3);
                    LoginResponse? response = null;

                    // Tenta deserializar como Wrapper ApiResponse<LoginResponse>
                    try {
                        // First tries the ApiResponse wrapper. A wrapper with Success false leaves
                        // response null, and the code then falls through to the next parse.
                        var apiResponse = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<LoginResponse>>(login_json);
                        if (apiResponse != null && apiResponse.Success) {
                            response = apiResponse.Data;
                        }
                    } catch { /* Falha */ }

                    // Fallback: Tenta deserializar como objeto raiz antigo 
                    if (response == null)
                    {
                        // If the wrapper parse gives nothing, the same JSON is read as a bare
                        // LoginResponse. A null result from both parses ends in the
                        // credentials-failure dialog.
                        try { response = System.Text.Json.JsonSerializer.Deserialize<LoginResponse>(login_json); } catch { }
                    }

                    if (response != null)
                    {
                        // An empty token counts as a failed attempt even though the login call
                        // returned "OK:".
                        string token = response.GetToken();

                        if (!string.IsNullOrEmpty(token))
                        {
                            txtStatus.Text = "Buscando empresas...";
                            
                            // Busca lista de empresas do escritório
                            var resultadoDetalhadoEmpresas = await _authService.ObterEmpresasEscritorioDetalhadoAsync(cnpj, token);
                            
                            // The company list is requested with the digits-only CNPJ and the
                            // token just received.
                            if (resultadoDetalhadoEmpresas.StartsWith("OK:"))
                            {
                                string empresas_json = resultadoDetalhadoEmpresas.Substring(3);
                                try
                                {
                                    // Tenta deserializar como Wrapper ApiResponse<List<Empresa>>
                                    System.Collections.Generic.List<EscritorioEmpresaDto>? empresas = null;
                                    try {
                                        // Same two-step parse as for the login: first the
                                        // ApiResponse wrapper, then a bare JSON array.
                                        var apiResponse = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<System.Collections.Generic.List<EscritorioEmpresaDto>>>(empresas_json);
                                        if (apiResponse != null && apiResponse.Success) {
                                            empresas = apiResponse.Data;
                                        }
                                    } catch { }

                                    // Fallback: Lista direta
                                    if (empresas == null)
                                    {
                                        try { empresas = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<EscritorioEmpresaDto>>(empresas_json); } catch { }
                                    }

                                    // An empty list counts as a failure, so an office with no
                                    // linked companies cannot sign in.
                                    if (empresas != null && empresas.Count > 0)
                                    {
                                        ResetarTentativas();
                                        _empresasEscritorio = empresas;
                                        
                                        // When User is missing, the office's name falls back to a
                                        // fixed label and its CNPJ falls back to the digits that
                                        // were typed.
                                        string nomeEscritorio = response.User != null ? response.User.Name : "Escritório";
                                        string cnpjEscritorio = response.User != null ? response.User.Cnpj : cnpj;

                                        // Define as variáveis globais ANTES de abrir a janela,
                                        // caso o usuário seja redirecionado para o app principal.
                                        App.IsEscritorio = true;
                                        App.EmpresasEscritorio = empresas;
                                        App.NomeEscritorio = nomeEscritorio;
                                        App.CnpjEscritorio = cnpjEscritorio;

                                        // Abre a janela de seleção já com dados preenchidos
                                        CompanySelectionWindow selectionWindow = new CompanySelectionWindow(_empresasEscritorio, nomeEscritorio, cnpjEscritorio);
                                        selectionWindow.Owner = this;
                                        // ShowDialog blocks until the selection window closes, and
                                        // Owner keeps that window in front of this one.
                                        bool? dialogResult = selectionWindow.ShowDialog();
                                        
                                        if (dialogResult == true) // Empresa selecionada
                                        {
                                            EscritorioEmpresaDto? empresaSelecionada = selectionWindow.EmpresaSelecionada;
                                            // When the dialog returns true but EmpresaSelecionada
                                            // is null, nothing here returns. Control reaches the
                                            // finally, and the login window stays open with the
                                            // button enabled.
                                            if (empresaSelecionada != null)
                                            {
                                                App.CurrentCompany = empresaSelecionada;
                                                SalvarCnpjNoHistorico(cnpjEntrada);
                                                AvancarParaAplicacao();
                                                return;
                                            }
                                        }
                                        else // Continuar como Escritório (tray em background)
                                        {
                                            // A null CurrentCompany together with IsEscritorio
                                            // true marks an office-only session.
                                            App.CurrentCompany = null; // Vazio = modo escritório puro
                                            SalvarCnpjNoHistorico(cnpjEntrada);

                                            App.ExibirNotificacaoBandeira(
                                                "Peldenor NFe/NFSe", 
                                                "Sessão do escritório iniciada em segundo plano. O monitor automático de notas continuará ativo na bandeja.");
                                            // The await continuation runs on the UI thread, so
                                            // this Invoke runs inline. Switching to
                                            // OnExplicitShutdown before Close keeps the process
                                            // alive once no window is left.
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                // Muda para OnExplicitShutdown para que o Close() não encerre o app inteiro
                                                Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                                                Close();
                                            });
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // This path sets the status but does not return; the
                                        // method then leaves through the finally.
                                        txtStatus.Text = "Nenhuma empresa vinculada encontrada.";
                                        txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                                        RegistrarTentativaFalha();
                                    }
                                }
                                catch
                                {
                                    txtStatus.Text = "Erro ao processar lista de empresas.";
                                    txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                                    RegistrarTentativaFalha();
                                }
                            }
                            else
                            {
                                txtStatus.Text = "Falha ao buscar empresas.";
                                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                                RegistrarTentativaFalha();
                            }
                        }
                        else
                        {
                            txtStatus.Text = "Token de autenticação inválido.";
                            txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                            RegistrarTentativaFalha();
                        }
                    }
                    else
                    {
                        // A dialog and the status line are both shown, and the attempt counts
                        // toward the lockout.
                        MessageBox.Show("Falha no login. Verifique suas credenciais.", "Falha no Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtStatus.Text = "Falha na autenticação.";
                        txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                        RegistrarTentativaFalha();
                    }
                }
                else
                {
                    TratarErroLogin(resultadoDetalhadoEscritorio);
                    RegistrarTentativaFalha();
                }
            }
            catch (System.Exception)
            {
                txtStatus.Text = "Ocorreu um erro inesperado.";
                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                btnLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens MainWindow and closes the login window. Calling Show before Close means at least
        /// one window stays open throughout. A failure is reported in a dialog with the stack
        /// trace, and the login window then stays open.
        /// </summary>
        private void AvancarParaAplicacao()
        {
            // Garante que estamos na thread de UI antes de tocar em janelas
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow main = new MainWindow();
                    main.Show();
                    Close();
                });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro CRÍTICO ao abrir o sistema: " + ex.Message + "\n\nStack: " + ex.StackTrace, "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Keeps a most-recent-first list of at most 10 CNPJ entries and saves the config. Matching
        /// uses the exact trimmed text, so the same number typed with and without the mask is
        /// stored as two entries. Errors are ignored and do not affect the login.
        /// </summary>
        private void SalvarCnpjNoHistorico(string cnpj)
        {
            if (string.IsNullOrWhiteSpace(cnpj)) return;
            string c = cnpj.Trim();

            try
            {
                // Creates the list when the config has none, so the Remove and Insert calls that
                // follow have a list to work on.
                if (AppConfig.Instance.HistoricoCnpjs == null)
                    AppConfig.Instance.HistoricoCnpjs = new System.Collections.Generic.List<string>();

                // Remove caso já exista para colocar no topo
                AppConfig.Instance.HistoricoCnpjs.Remove(c);
                
                // Adiciona no início da lista
                AppConfig.Instance.HistoricoCnpjs.Insert(0, c);

                // Limita aos últimos 10
                if (AppConfig.Instance.HistoricoCnpjs.Count > 10)
                {
                    // Take(10) keeps the first ten entries, which are the newest ones because new
                    // entries are inserted at index 0.
                    AppConfig.Instance.HistoricoCnpjs = AppConfig.Instance.HistoricoCnpjs.Take(10).ToList();
                }

                // Saving happens only after a successful login, so failed CNPJs never enter the
                // history.
                AppConfig.Save();
            }
            catch { /* Silencioso */ }
        }

        /// <summary>
        /// Turns an error string into a message for the user. Strings starting with "Erro (" are
        /// read as a status name plus JSON. Anything else is shown as a connection error.
        /// </summary>
        private void TratarErroLogin(string resultadoDebug)
        {
            // Formato esperado: "Erro (STATUS_CODE): JSON_CONTENT" ou "Erro: Mensagem Exception"
            if (resultadoDebug.StartsWith("Erro ("))
            {
                // This default is kept when the separator is missing, when the JSON has no
                // message, or when the status is not one of the three listed below.
                string mensagemFinal = "Credenciais inválidas ou erro no processamento.";

                try 
                {
                    // Extrai o JSON após os dois pontos
                    int idxSeparador = resultadoDebug.IndexOf("): ");
                    if (idxSeparador >= 0)
                    {
                        // "Erro (" is 6 characters, so the status name lies between index 6 and
                        // the separator. For "Erro (Unauthorized): {\"message\":\"x\"}", statusMsg
                        // is "Unauthorized" and jsonContent starts at the opening brace.
                        string statusMsg = resultadoDebug.Substring(6, idxSeparador - 6);
                        string jsonContent = resultadoDebug.Substring(idxSeparador + 3);

                        // Tenta fazer parse do JSON de erro do backend
                        using var doc = System.Text.Json.JsonDocument.Parse(jsonContent);
                        var root = doc.RootElement;

                        // 1. Tenta pegar a propriedade "message" em minúsculas (Padrão do Backend atual)
                        if (root.TryGetProperty("message", out var msgElement) && msgElement.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            // A message that is present but empty leaves the default text in
                            // place.
                            var val = msgElement.GetString() ?? "";
                            if (!string.IsNullOrEmpty(val)) mensagemFinal = val;
                        }
                        // 2. Caso não exista, tenta por "Message" com inicial maiúscula (Padrão Legado)
                        else if (root.TryGetProperty("Message", out var msgMaiusculoElement) && msgMaiusculoElement.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            var val = msgMaiusculoElement.GetString() ?? "";
                            if (!string.IsNullOrEmpty(val)) mensagemFinal = val;
                        }
                        // 3. Fallback pelo código de status HTTP
                        else if (statusMsg.Equals("Unauthorized", System.StringComparison.OrdinalIgnoreCase) || 
                                 statusMsg.Equals("BadRequest", System.StringComparison.OrdinalIgnoreCase) ||
                                 statusMsg.Equals("Forbidden", System.StringComparison.OrdinalIgnoreCase))
                        {
                            mensagemFinal = "Usuário ou senha incorretos. Verifique suas credenciais e tente novamente.";
                        }
                    }
                }
                catch
                {
                    // Se falhar o parse, mantem a mensagem padrão de usuario ou tenta mostrar algo legivel
                    if (resultadoDebug.Contains("Unauthorized") || resultadoDebug.Contains("BadRequest") || resultadoDebug.Contains("Forbidden"))
                    {
                        // Used when the text after the separator is not valid JSON. The status
                        // words are then searched anywhere in the raw string.
                        mensagemFinal = "Usuário ou senha incorretos. Verifique suas credenciais e tente novamente.";
                    }
                }

                // The dialog and the status line show the same text. The caller then appends the
                // remaining attempt count to the status line.
                MessageBox.Show(mensagemFinal, "Falha no Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtStatus.Text = mensagemFinal;
                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                // Erro de exceção (Rede, Timeout, Crash)
                MessageBox.Show("Não foi possível conectar ao servidor de autenticação.\nVerifique sua conexão com a internet e tente novamente.", "Erro de Conexão", MessageBoxButton.OK, MessageBoxImage.Error);
                // Any result that does not start with "Erro (" ends here, whatever it contains.
                txtStatus.Text = "Erro de conexão ou servidor indisponível.";
                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        /// <summary>
        /// Incrementa contagem de falhas e bloqueia o login após LimiteTentativas.
        /// </summary>
        private void RegistrarTentativaFalha()
        {
            // With LimiteTentativas 5, the fifth failure sets the lock. Earlier failures append
            // the remaining count: after the second failure the status ends with "Restam 3
            // tentativa(s)." The counter is never reset on its own; only ResetarTentativas clears
            // it.
            _tentativasFalhas++;
            if (_tentativasFalhas >= LimiteTentativas)
            {
                _bloqueadoAte    = DateTime.Now.AddSeconds(SegundosBloqueio);
                txtStatus.Text   = $"Bloqueado por muitas tentativas incorretas ({SegundosBloqueio}s).";
                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                int restam = LimiteTentativas - _tentativasFalhas;
                // The count is appended to the status line set by the caller, so that status must
                // be written before this method runs.
                txtStatus.Text = $"{txtStatus.Text} Restam {restam} tentativa(s).";
                txtStatus.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        /// <summary>Reseta o contador após login bem-sucedido.</summary>
        private void ResetarTentativas()
        {
            // Called only on the success paths that have already passed the permission and
            // company-list checks.
            _tentativasFalhas = 0;
            _bloqueadoAte     = DateTime.MinValue;
        }

        /// <summary>
        /// Valida CNPJ pelo algoritmo dos dígitos verificadores da Receita Federal.
        /// </summary>
        private static bool ValidarCnpj(string cnpj)
        {
                // Strips any mask, requires 14 digits and rejects a single digit repeated 14
                // times. It then recomputes both verifier digits from the first 12 digits and
                // compares them with the last two.
                if (string.IsNullOrEmpty(cnpj)) return false;

                // Remove máscara caso ainda exista
                cnpj = new string(cnpj.Where(char.IsDigit).ToArray());

                if (cnpj.Length != 14) return false;

                // Rejeita sequências repetidas (ex: 00000000000000)
                if (new string(cnpj[0], 14) == cnpj) return false;

                // The second weight list is the first one with a 6 placed at the front, so it
                // covers 13 digits: the 12 base digits plus the first verifier digit.
                int[] pesos1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
                int[] pesos2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

                string semDV1 = cnpj.Substring(0, 12);

            int soma = 0;
            for (int i = 0; i < 12; i++)
                soma += int.Parse(semDV1[i].ToString()) * pesos1[i];

            // For base digits 112223330001, the weighted sum is 102 and 102 % 11 is 3, so dv1 is
            // 11 - 3 = 8. A remainder of 0 or 1 gives 0.
            int r1 = soma % 11;
            int dv1 = r1 < 2 ? 0 : 11 - r1;

            string semDV2 = semDV1 + dv1.ToString();
            soma = 0;
            for (int i = 0; i < 13; i++)
                soma += int.Parse(semDV2[i].ToString()) * pesos2[i];

                int r2 = soma % 11;
                // Continuing the example, 1122233300018 gives a sum of 120 and 120 % 11 is 10, so
                // dv2 is 1. The number 11222333000181 therefore passes.
                int dv2 = r2 < 2 ? 0 : 11 - r2;

                // Each verifier digit is always a single digit from 0 to 9, so EndsWith compares
                // exactly the last two characters.
                return cnpj.EndsWith(dv1.ToString() + dv2.ToString());
        }
    }
}
