using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolreRio.Services;

// Os testes compartilham AppConfig.Instance, a sessão de App e a instância única do monitor.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolreRio.Tests
{
    internal static class Apoio
    {
        /// <summary>Os usuários rodam Windows em pt-BR: datas e valores são lidos e escritos assim.</summary>
        public static void UsarCulturaPtBr()
        {
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
        }

        /// <summary>
        /// Remove os bancos que uma execução anterior deixou para estes CNPJs: o AppData é o mesmo a
        /// cada `dotnet test`, com seus cursores de NSU, notas e o intervalo de 1 hora da SEFAZ.
        /// </summary>
        public static void RemoverBancos(params string[] cnpjs)
        {
            DatabaseService.LimparPoolConexoes();
            foreach (string banco in cnpjs.Select(DatabaseService.GetDbFilePath).Where(File.Exists))
                File.Delete(banco);
        }

        /// <summary>Certificado autoassinado com o CN no formato ICP-Brasil "NOME:DÍGITOS".</summary>
        public static X509Certificate2 CriarCertificado(string cn)
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest($"CN={cn}, S=SP, C=BR", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            // Exportado e reimportado para que a chave privada siga o certificado ao repositório.
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx, ""), "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
    }

    /// <summary>Certificado instalado em CurrentUser\My enquanto o teste roda, removido no Dispose.</summary>
    internal sealed class CertificadoInstalado : IDisposable
    {
        public X509Certificate2 Certificado { get; }

        public CertificadoInstalado(string cn)
        {
            Certificado = Apoio.CriarCertificado(cn);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(Certificado);
        }

        public void Dispose()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(Certificado);
        }
    }
}
