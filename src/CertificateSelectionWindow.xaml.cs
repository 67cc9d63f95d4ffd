using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace SolreRio
{
    public partial class CertificateSelectionWindow : Window
    {
        public X509Certificate2? SelectedCertificate { get; private set; }
        private X509Store? _store;

        public CertificateSelectionWindow()
        {
            InitializeComponent();
            CarregarCertificados();
        }

        private void CarregarCertificados()
        {
            try
            {
                // Acessa o armazenamento pessoal (onde ficam os certificados instalados)
                _store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                _store.Open(OpenFlags.OpenExistingOnly);

                // Busca apenas certificados válidos (data)
                var certificados = _store.Certificates.Find(
                    X509FindType.FindByTimeValid, 
                    DateTime.Now, 
                    false);

                var modelos = new List<CertificateViewModel>();
                foreach (var cert in certificados)
                {
                    modelos.Add(new CertificateViewModel(cert));
                }

                lstCertificados.ItemsSource = modelos;
                if (modelos.Count > 0)
                {
                    lstCertificados.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao carregar certificados digitais: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            try
            {
                // 1. Desvincular o ItemsSource para garantir que qualquer re-render pendente seja abortado
                if (lstCertificados != null)
                {
                    lstCertificados.ItemsSource = null;
                }
                
                // 2. Fechar o store
                _store?.Close();
            }
            catch
            {
                // Ignora erros na limpeza
            }
            finally
            {
                _store = null;
            }
        }

        private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
        {
            ConfirmarSelecao();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void LstCertificados_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ConfirmarSelecao();
        }

        private void ConfirmarSelecao()
        {
            if (lstCertificados.SelectedItem is CertificateViewModel selectedVm)
            {
                // Recupera o certificado original da coleção fresca desta janela, para garantir 
                // acesso correto ao contexto do certificado (principalmente em Smartcards)
               var certInicial = selectedVm.Certificate;
               X509Certificate2? certLimpo = null;

               if (_store != null)
               {
                   var certs = _store.Certificates.Find(X509FindType.FindByThumbprint, certInicial.Thumbprint, false);
                   if (certs.Count > 0) certLimpo = certs[0];
               }

               // Se não achou (algo muito raro), usa o original
               if (certLimpo == null) certLimpo = certInicial;

               // VALIDAÇÃO CRÍTICA DE PIN/TOKEN
               // Tenta acessar a chave privada e forçar uma operação (assinatura de teste) para garantir que o PIN foi validado agora
                bool autenticado = false;
                try
                {
                    using (RSA? rsaSrc = certLimpo.GetRSAPrivateKey())
                    {
                        if (rsaSrc != null)
                        {
                            byte[] dataTeste = new byte[] { 1, 2, 3, 4 };
                            rsaSrc.SignData(dataTeste, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                            autenticado = true;
                        }
                    }
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    MessageBox.Show("Falha ao autenticar no Certificado Digital.\n\n" +
                                    "O PIN do token A3 pode estar incorreto, o dispositivo foi removido ou a operação foi cancelada.\n\n" + 
                                    $"Detalhes: {ex.Message}", "Erro de Autenticação", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erro inesperado ao acessar o Certificado Digital: {ex.Message}", "Erro de Acesso", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Se chegou aqui, o PIN está validado
                if (autenticado)
                {
                    this.SelectedCertificate = certLimpo;
                    this.DialogResult = true;
                    this.Close();
                }

            }
            else
            {
                MessageBox.Show("Por favor, selecione um certificado digital da lista.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    public class CertificateViewModel
    {
        public X509Certificate2 Certificate { get; }
        public string Subject { get; }
        public string DocumentoLabel { get; } // "CNPJ: " ou "CPF: "
        public string DocumentoValor { get; } // Apenas o numero formatado
        public string Cnpj => DocumentoValor; // Temporariamente mantido para compatibilidade XAML
        public string Expiration { get; }
        public string Issuer { get; }

        public CertificateViewModel(X509Certificate2 cert)
        {
            Certificate = cert;
            Subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            
            ExtrairDocumento(cert.Subject, out string label, out string valor);
            DocumentoLabel = label;
            DocumentoValor = valor;
            
            Expiration = cert.NotAfter.ToString("dd/MM/yyyy");
            Issuer = cert.GetNameInfo(X509NameType.SimpleName, true); // true = issuer
        }

        private void ExtrairDocumento(string subject, out string label, out string valor)
        {
            try
            {
                // 1. Tenta buscar CPF com OID de Pessoa Física (ICP-Brasil) :\d{11}
                var cpfMatch = System.Text.RegularExpressions.Regex.Match(subject, @":(\d{11})\b");
                if (cpfMatch.Success)
                {
                    label = "CPF: ";
                    valor = FormatarCpf(cpfMatch.Groups[1].Value);
                    return;
                }

                // 2. Tenta buscar CNPJ como sequência isolada de 14 dígitos
                var cnpjMatch = System.Text.RegularExpressions.Regex.Match(subject, @"\b\d{14}\b");
                if (cnpjMatch.Success)
                {
                    label = "CNPJ: ";
                    valor = FormatarCnpj(cnpjMatch.Value);
                    return;
                }

                // 3. Fallback: Tenta pegar qualquer sequencia de 14 digitos no Subject Raw (OIDs)
                var tokenMatch = System.Text.RegularExpressions.Regex.Match(subject, @"\d{14}");
                if (tokenMatch.Success)
                {
                    label = "CNPJ: ";
                    valor = FormatarCnpj(tokenMatch.Value);
                    return;
                }
            }
            catch { }

            label = "Documento: ";
            valor = "Não identificado";
        }

        private string FormatarCnpj(string cnpj)
        {
            if (cnpj.Length == 14)
            {
                return System.Convert.ToUInt64(cnpj).ToString(@"00\.000\.000\/0000\-00");
            }
            return cnpj;
        }

        private string FormatarCpf(string cpf)
        {
            if (cpf.Length == 11)
            {
                return System.Convert.ToUInt64(cpf).ToString(@"000\.000\.000\-00");
            }
            return cpf;
        }
    }
}
