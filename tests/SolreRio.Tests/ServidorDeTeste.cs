using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Servidores;

namespace SolreRio.Tests
{
    /// <summary>
    /// Os servidores stand-in (API do fornecedor, SEFAZ e ADN) num porto livre de 127.0.0.1, com uma
    /// pasta de dados nova, e as configurações do app apontadas para eles.
    /// </summary>
    internal sealed class ServidorDeTeste : IAsyncDisposable
    {
        private readonly WebApplication _app;
        public string Pasta { get; }

        private ServidorDeTeste(WebApplication app, string pasta)
        {
            _app = app;
            Pasta = pasta;
        }

        public static async Task<ServidorDeTeste> IniciarAsync()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "servidores_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            var app = ServidoresStandIn.Criar(pasta, "http://127.0.0.1:0");
            await app.StartAsync();
            string url = app.Urls.First();

            AppConfig.Instance.Ambiente = "Producao";
            AppConfig.Instance.ApiBaseUrl = url;
            AppConfig.Instance.NfeDistribuicaoDFeUrl = url + "/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";
            AppConfig.Instance.NfeRecepcaoEventoUrl = url + "/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx";
            AppConfig.Instance.AdnBaseUrl = url;
            return new ServidorDeTeste(app, pasta);
        }

        /// <summary>Grava um documento na pasta do serviço ("nfe" ou "nfse") para o CNPJ/CPF consultado.</summary>
        public void Gravar(string servico, string documento, string arquivo, string xml)
        {
            string pasta = Path.Combine(Pasta, servico, documento);
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, arquivo), xml, Encoding.UTF8);
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            Directory.Delete(Pasta, true);
        }
    }
}
