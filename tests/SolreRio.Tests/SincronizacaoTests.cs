using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolreRio.Models;
using SolreRio.Services;
using Xunit;

namespace SolreRio.Tests
{
    public class SincronizacaoTests : IDisposable
    {
        private static readonly DateTime Inicio = new DateTime(2025, 1, 1);
        private static readonly DateTime Fim = new DateTime(2025, 12, 31);

        public SincronizacaoTests() => Apoio.UsarCulturaPtBr();

        public void Dispose()
        {
            App.CurrentCompany = null!;
            App.IsEscritorio = false;
            App.CnpjEscritorio = null!;
            App.EmpresasEscritorio = null!;
        }

        /// <summary>Remove os bancos e os downloads de execuções anteriores (os downloads ficam na pasta do aplicativo).</summary>
        private static void LimparExecucaoAnterior(params string[] cnpjs)
        {
            Apoio.RemoverBancos(cnpjs);
            foreach (string cnpj in cnpjs)
                foreach (string raiz in new[] { "Downloads_NFe", "Downloads_NFSe" })
                {
                    string pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, raiz, cnpj);
                    if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
                }
        }

        [Fact]
        public async Task SincronizacaoManualBaixaNfeENfseDaEmpresaERespeitaOIntervaloDaSefaz()
        {
            const string empresa = "66777888000181", fornecedor = "77888999000181", cliente = "12131415000183";
            LimparExecucaoAnterior(empresa);
            await using var servidor = await ServidorDeTeste.IniciarAsync();
            using var certificado = new CertificadoInstalado("EMPRESA SYNC LTDA:" + empresa);
            DatabaseService.Initialize(empresa);
            DatabaseService.SalvarParametroLocal(empresa, "Monitor_CertificadoThumbprint", certificado.Certificado.Thumbprint);
            // A consulta manual das janelas só fica liberada com o sincronismo automático desligado.
            DatabaseService.SalvarParametroLocal(empresa, "Monitor_SincronismoAutomatico", "False");
            App.CurrentCompany = new EscritorioEmpresaDto { Cnpj = empresa, RazaoSocial = "EMPRESA SYNC LTDA", AcessoCustom = true };

            string emitida = DocumentosFiscais.ChaveNfe(empresa, 101), recebida = DocumentosFiscais.ChaveNfe(fornecedor, 7);
            // O cancelamento chega antes da nota: ela é gravada já como "Cancelado".
            servidor.Gravar("nfe", empresa, "01.xml", DocumentosFiscais.CancelamentoNfe(emitida, empresa));
            servidor.Gravar("nfe", empresa, "02.xml", DocumentosFiscais.NfeProc(emitida, empresa, "EMPRESA SYNC LTDA", cliente, "CLIENTE FINAL SA", "1500.00", ("P1", "Parafuso", "10.0000", "150.0000000000", "1500.00")));
            servidor.Gravar("nfe", empresa, "03.xml", DocumentosFiscais.ResNfe(recebida, fornecedor, "FORNECEDOR DE PECAS LTDA", "250.75"));
            string prestada = DocumentosFiscais.ChaveNfse(empresa, 55), tomada = DocumentosFiscais.ChaveNfse(fornecedor, 9), substituida = DocumentosFiscais.ChaveNfse(fornecedor, 8);
            servidor.Gravar("nfse", empresa, "01.xml", DocumentosFiscais.Nfse(prestada, empresa, "EMPRESA SYNC LTDA", cliente, "CLIENTE FINAL SA", "800.00"));
            servidor.Gravar("nfse", empresa, "02.xml", DocumentosFiscais.Nfse(tomada, fornecedor, "FORNECEDOR DE PECAS LTDA", empresa, "EMPRESA SYNC LTDA", "300.00", substituida));
            servidor.Gravar("nfse", empresa, "03.xml", DocumentosFiscais.CancelamentoNfse(prestada, empresa));

            await NfeMonitorService.Instance.SincronizarNotasManualAsync();

            var nfe = DatabaseService.ListarNfeNotasLocais(empresa, Inicio, Fim, true, true).ToDictionary(n => n.ChaveAcesso);
            Assert.Equal(2, nfe.Count);
            Assert.Equal(("Saída", "Cancelado", true), (nfe[emitida].Tipo, nfe[emitida].Status, nfe[emitida].TemXmlCompleto));
            Assert.Equal("CLIENTE FINAL SA", nfe[emitida].RazaoSocial);
            Assert.Equal(("Entrada", "Concluído", false), (nfe[recebida].Tipo, nfe[recebida].Status, nfe[recebida].TemXmlCompleto));
            Assert.Equal(250.75m.ToString("C2"), nfe[recebida].Valor);
            // Emitida às 22h30 de Brasília: a data é a da nota, qualquer que seja o fuso da máquina.
            Assert.Equal("12/03/2025", nfe[recebida].DataEmissao);
            string pastaNfe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", empresa);
            Assert.Equal(Path.Combine(pastaNfe, "Saída", "XML", emitida + ".xml"), nfe[emitida].CaminhoXml);
            Assert.True(File.Exists(nfe[emitida].CaminhoXml));
            Assert.True(File.Exists(Path.Combine(pastaNfe, "Entrada", "XML", recebida + ".xml")));

            var nfse = DatabaseService.ListarNotasLocais(empresa, Inicio, Fim, true, true).ToDictionary(n => n.ChaveAcesso);
            Assert.Equal(2, nfse.Count);
            Assert.Equal(("Prestados", "Cancelado"), (nfse[prestada].Tipo, nfse[prestada].Status));
            Assert.Equal(("Tomados", "Concluído", substituida), (nfse[tomada].Tipo, nfse[tomada].Status, nfse[tomada].NotaSubstituida));
            Assert.True(File.Exists(nfse[tomada].CaminhoXml));
            Assert.Equal("10/03/2025", nfse[tomada].DataEmissao);

            // Uma nota nova na SEFAZ não é buscada de novo antes de uma hora da última consulta.
            servidor.Gravar("nfe", empresa, "04.xml", DocumentosFiscais.ResNfe(DocumentosFiscais.ChaveNfe(fornecedor, 8), fornecedor, "FORNECEDOR DE PECAS LTDA", "10.00"));
            await NfeMonitorService.Instance.SincronizarNotasManualAsync();
            Assert.Equal(2, DatabaseService.ListarNfeNotasLocais(empresa, Inicio, Fim, true, true).Count);
        }

        [Fact]
        public async Task EscritorioComECpfConsultaPeloCpfEArquivaCadaNotaNoSeuCliente()
        {
            const string escritorio = "13141516000106", clienteA = "99000111000165", clienteB = "10111213000144", terceiro = "77888999000181", cpf = "98765432100";
            // "" é onde a nota sem cliente iria parar se fosse arquivada (banco ".db" e a própria Downloads_NFe).
            LimparExecucaoAnterior(escritorio, clienteA, clienteB, "");
            // O escritório usa um Windows em inglês: os valores do XML, com ponto, são lidos do mesmo jeito.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            await using var servidor = await ServidorDeTeste.IniciarAsync();
            using var certificado = new CertificadoInstalado("CONTADOR RESPONSAVEL:" + cpf);
            DatabaseService.Initialize(escritorio);
            DatabaseService.SalvarParametroLocal(escritorio, "Monitor_CertificadoThumbprint", certificado.Certificado.Thumbprint);
            App.IsEscritorio = true;
            App.CnpjEscritorio = escritorio;
            App.EmpresasEscritorio = new List<EscritorioEmpresaDto>
            {
                new EscritorioEmpresaDto { Cnpj = clienteA, RazaoSocial = "CLIENTE UM LTDA", AcessoCustom = true },
                new EscritorioEmpresaDto { Cnpj = clienteB, RazaoSocial = "CLIENTE DOIS LTDA", AcessoCustom = true },
            };

            string vendaA = DocumentosFiscais.ChaveNfe(clienteA, 1), compraB = DocumentosFiscais.ChaveNfe(terceiro, 2), semCliente = DocumentosFiscais.ChaveNfe(terceiro, 3);
            servidor.Gravar("nfe", cpf, "01.xml", DocumentosFiscais.NfeProc(vendaA, clienteA, "CLIENTE UM LTDA", "12131415000183", "CONSUMIDOR SA", "99.90", ("A1", "Caneta", "1.0000", "99.9000000000", "99.90")));
            servidor.Gravar("nfe", cpf, "02.xml", DocumentosFiscais.NfeProc(compraB, terceiro, "DISTRIBUIDORA LTDA", clienteB, "CLIENTE DOIS LTDA", "45.00", ("B1", "Papel", "5.0000", "9.0000000000", "45.00")));
            servidor.Gravar("nfe", cpf, "03.xml", DocumentosFiscais.NfeProc(semCliente, terceiro, "DISTRIBUIDORA LTDA", "12131415000183", "CONSUMIDOR SA", "5.00", ("C1", "Clipe", "1.0000", "5.0000000000", "5.00")));

            await NfeMonitorService.Instance.SincronizarNotasManualAsync();

            var notasA = DatabaseService.ListarNfeNotasLocais(clienteA, Inicio, Fim, true, true);
            var notasB = DatabaseService.ListarNfeNotasLocais(clienteB, Inicio, Fim, true, true);
            Assert.Equal((vendaA, "Saída"), (notasA.Single().ChaveAcesso, notasA.Single().Tipo));
            Assert.Equal((compraB, "Entrada"), (notasB.Single().ChaveAcesso, notasB.Single().Tipo));
            Assert.Equal(("$99.90", "$45.00"), (notasA.Single().Valor, notasB.Single().Valor));
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", clienteA, "Saída", "XML", vendaA + ".xml")));
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", clienteB, "Entrada", "XML", compraB + ".xml")));
            // A nota sem cliente correspondente não vai para banco nem pasta nenhuma.
            foreach (string banco in Directory.GetFiles(Path.GetDirectoryName(DatabaseService.GetDbFilePath(escritorio))!, "*.db"))
                Assert.DoesNotContain(DatabaseService.ListarNfeNotasLocais(Path.GetFileNameWithoutExtension(banco), Inicio, Fim, true, true), n => n.ChaveAcesso == semCliente);
            Assert.Empty(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe"), semCliente + ".xml", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task MonitorAutomaticoBaixaOClienteComCertificadoEDeixaDeForaOQueDesligouOSincronismo()
        {
            const string escritorio = "15161718000137", clienteUm = "20212223000120", clienteDois = "30313233000105", fornecedor = "77888999000181";
            LimparExecucaoAnterior(escritorio, clienteUm, clienteDois);
            await using var servidor = await ServidorDeTeste.IniciarAsync();
            using var certEscritorio = new CertificadoInstalado("ESCRITORIO CONTABIL LTDA:" + escritorio);
            using var certClienteUm = new CertificadoInstalado("CLIENTE UM LTDA:" + clienteUm);
            DatabaseService.Initialize(escritorio);
            DatabaseService.SalvarParametroLocal(escritorio, "Monitor_CertificadoThumbprint", certEscritorio.Certificado.Thumbprint);
            DatabaseService.Initialize(clienteUm);
            DatabaseService.SalvarParametroLocal(clienteUm, "Monitor_CertificadoThumbprint", certClienteUm.Certificado.Thumbprint);
            // Sem certificado próprio o cliente dois usaria o do escritório, mas desligou o sincronismo automático.
            DatabaseService.Initialize(clienteDois);
            DatabaseService.SalvarParametroLocal(clienteDois, "Monitor_SincronismoAutomatico", "False");
            App.IsEscritorio = true;
            App.CnpjEscritorio = escritorio;
            App.EmpresasEscritorio = new List<EscritorioEmpresaDto>
            {
                new EscritorioEmpresaDto { Cnpj = clienteUm, RazaoSocial = "CLIENTE UM LTDA", AcessoCustom = true },
                new EscritorioEmpresaDto { Cnpj = clienteDois, RazaoSocial = "CLIENTE DOIS LTDA", AcessoCustom = true },
            };
            string compraUm = DocumentosFiscais.ChaveNfe(fornecedor, 11), compraDois = DocumentosFiscais.ChaveNfe(fornecedor, 12);
            servidor.Gravar("nfe", clienteUm, "01.xml", DocumentosFiscais.ResNfe(compraUm, fornecedor, "FORNECEDOR DE PECAS LTDA", "10.00"));
            servidor.Gravar("nfe", clienteDois, "01.xml", DocumentosFiscais.ResNfe(compraDois, fornecedor, "FORNECEDOR DE PECAS LTDA", "20.00"));

            var primeiraRodada = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<bool> aoMudarEstado = sincronizando => { if (!sincronizando) primeiraRodada.TrySetResult(); };
            NfeMonitorService.Instance.OnSyncStateChanged += aoMudarEstado;
            try
            {
                NfeMonitorService.Instance.StartMonitor();
                await primeiraRodada.Task.WaitAsync(TimeSpan.FromMinutes(2));
            }
            finally
            {
                NfeMonitorService.Instance.StopMonitor();
                NfeMonitorService.Instance.OnSyncStateChanged -= aoMudarEstado;
            }

            Assert.Equal(compraUm, DatabaseService.ListarNfeNotasLocais(clienteUm, Inicio, Fim, true, true).Single().ChaveAcesso);
            Assert.Empty(DatabaseService.ListarNfeNotasLocais(clienteDois, Inicio, Fim, true, true));
        }
    }
}
