using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace SolreRio
{
    public partial class LoginWindow : Window
    {
        public string CapturedCookie { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            InitializeWebView();
        }

        private async void InitializeWebView()
        {
            try
            {
                // Define um diretório de dados de usuário local para persistência
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolreRio", "WebView2UserData");
                if (!Directory.Exists(userDataFolder))
                {
                    Directory.CreateDirectory(userDataFolder);
                }

                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(environment);
                
                // Navega para o login do Emissor Nacional
                webView.Source = new Uri("https://www.nfse.gov.br/EmissorNacional/Login?ReturnUrl=%2fEmissorNacional");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao inicializar navegador: " + ex.Message, "Erro de Inicialização", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
                return;
            }

            // Monitora mudanças de URL para verificar login
            webView.NavigationCompleted += WebView_NavigationCompleted;
            
            // Também monitora mudanças de fragmento ou histórico (SPA behaviors)
            webView.SourceChanged += WebView_SourceChanged;
        }

        private void WebView_SourceChanged(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2SourceChangedEventArgs e)
        {
            CheckLoginStatus();
        }

        private void WebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                CheckLoginStatus();
            }
        }

        private void BtnManualConfirm_Click(object sender, RoutedEventArgs e)
        {
            CheckLoginStatus(force: true);
        }

        private async void CheckLoginStatus(bool force = false)
        {
            try 
            {
                // Se o botão foi clicado, forçamos a tentativa
                // Se foi automático, exigimos que a URL já não seja de login
                bool isLoginPage = webView.Source.ToString().Contains("Login") || webView.Source.ToString().Contains("Entrar");
                
                if (force || (webView.Source.ToString().Contains("nfse.gov.br") && !isLoginPage))
                {
                    var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync("https://www.nfse.gov.br");
                    
                    // Verifica se tem cookies de autenticação (.AspNetCore.Antiforgery ou .ASPXAUTH)
                    var authCookie = cookies.FirstOrDefault(c => c.Name == ".ASPXAUTH" || c.Name.StartsWith(".AspNetCore."));
                    var sessionCookie = cookies.FirstOrDefault(c => c.Name == "ASP.NET_SessionId");
                    var csrfCookie = cookies.FirstOrDefault(c => c.Name == "__RequestVerificationToken");
                    
                    // Se encontrou os cookies principais OU o usuário forçou a confirmação
                    if ((authCookie != null || sessionCookie != null || csrfCookie != null) || force)
                    {
                        // Concatena cookies relevantes 
                        var cookieList = cookies.Select(c => $"{c.Name}={c.Value}").ToList();
                            
                        string fullCookie = string.Join("; ", cookieList);
                        
                        if (!string.IsNullOrEmpty(fullCookie))
                        {
                            CapturedCookie = fullCookie;
                            this.DialogResult = true;
                            this.Close();
                        }
                        else if (force)
                        {
                            MessageBox.Show("Nenhum cookie encontrado ainda. Tente navegar mais um pouco ou recarregar a página.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
            catch 
            {
                // Ignora erros de verificação silenciosos
            }
        }
    }
}
