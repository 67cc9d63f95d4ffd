using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SolreRio.Services;
using Xunit;

namespace SolreRio.Tests
{
    public class DatabaseServiceTests
    {
        public DatabaseServiceTests()
        {
            Apoio.UsarCulturaPtBr();
            AppConfig.Instance.Ambiente = "Producao";
        }

        [Fact]
        public void NotasSaoListadasPorPeriodoETipoDaMaisRecenteParaAMaisAntiga()
        {
            string cnpj = "22.333.444/0001-81";
            Apoio.RemoverBancos(cnpj);
            DatabaseService.Initialize(cnpj);

            DatabaseService.SalvarNota("NFSE-P", cnpj, "10", "05/03/2025", "22333444000181", "Empresa", "33444555000181", "Cliente A", 100.5m, "Prestados", null, null, null, 1);
            DatabaseService.SalvarNota("NFSE-T", cnpj, "20", "2025-03-10T09:00:00-03:00", "44555666000181", "Fornecedor B", "22333444000181", "Empresa", 50m, "Tomados", null, null, null, 2);
            DatabaseService.SalvarNota("NFSE-ABRIL", cnpj, "30", "01/04/2025", "44555666000181", "Fornecedor B", "22333444000181", "Empresa", 70m, "Tomados", null, null, null, 3);

            var marco = DatabaseService.ListarNotasLocais(cnpj, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), true, true);
            Assert.Equal(new[] { "NFSE-T", "NFSE-P" }, marco.Select(n => n.ChaveAcesso));
            // Na nota prestada a contraparte é o tomador.
            var prestada = marco[1];
            Assert.Equal("33.444.555/0001-81", prestada.Prestador);
            Assert.Equal("Cliente A", prestada.RazaoSocial);
            Assert.Equal("05/03/2025", prestada.DataEmissao);
            Assert.Equal(100.5m.ToString("C2"), prestada.Valor);
            Assert.Equal("Fornecedor B", marco[0].RazaoSocial);
            Assert.Equal(new[] { "NFSE-T" }, DatabaseService.ListarNotasLocais(cnpj, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), false, true).Select(n => n.ChaveAcesso));
            Assert.Empty(DatabaseService.ListarNotasLocais(cnpj, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), false, false));

            DatabaseService.SalvarNfeNota("NFE-S", cnpj, "7", "02/03/2025", "22333444000181", "Empresa", "55666777000181", "Comprador C", 10m, "Saída", null, null, null, 1, temXmlCompleto: true);
            DatabaseService.SalvarNfeNota("NFE-E", cnpj, "8", "20/03/2025", "66777888000181", "Vendedor D", "22333444000181", "Empresa", 20m, "Entrada", null, null, null, 2, "Ciencia", 210210);

            var nfe = DatabaseService.ListarNfeNotasLocais(cnpj, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), true, true);
            Assert.Equal(new[] { "NFE-E", "NFE-S" }, nfe.Select(n => n.ChaveAcesso));
            Assert.Equal("Comprador C", nfe[1].RazaoSocial);
            Assert.Equal("55.666.777/0001-81", nfe[1].Prestador);
            Assert.True(nfe[1].TemXmlCompleto);
            Assert.Equal("Sem Manifestação", nfe[1].SituacaoManifestacao);
            Assert.Equal("Vendedor D", nfe[0].RazaoSocial);
            Assert.Equal(210210, nfe[0].CodigoManifestacao);
            Assert.Equal(new[] { "NFE-S" }, DatabaseService.ListarNfeNotasLocais(cnpj, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), false, true).Select(n => n.ChaveAcesso));
        }

        [Fact]
        public void EventoDeCancelamentoCancelaANotaMesmoQuandoChegaAntesDela()
        {
            string cnpj = "33444555000181";
            Apoio.RemoverBancos(cnpj);
            DatabaseService.Initialize(cnpj);
            var dia = new DateTime(2025, 5, 2);

            DatabaseService.SalvarNota("NFSE-1", cnpj, "1", "02/05/2025", cnpj, "Empresa", "", "", 1m, "Prestados", null, null, null, 1);
            DatabaseService.SalvarEvento("NFSE-1", 2, "EVENTO", null, true, cnpj);
            Assert.Equal("Cancelado", DatabaseService.ListarNotasLocais(cnpj, dia, dia, true, true).Single().Status);

            DatabaseService.SalvarEvento("NFSE-2", 3, "EVENTO", null, true, cnpj);
            DatabaseService.SalvarEvento("NFSE-3", 4, "EVENTO", null, false, cnpj);
            Assert.True(DatabaseService.ExisteChaveCancelada("NFSE-2", cnpj));
            Assert.False(DatabaseService.ExisteChaveCancelada("NFSE-3", cnpj));

            DatabaseService.SalvarNfeNota("NFE-1", cnpj, "1", "02/05/2025", "", "", cnpj, "Empresa", 1m, "Entrada", null, null, null, 1);
            DatabaseService.SalvarNfeEvento("NFE-1", 2, "110111", null, true, cnpj);
            Assert.Equal("Cancelado", DatabaseService.ListarNfeNotasLocais(cnpj, dia, dia, true, true).Single().Status);
            Assert.True(DatabaseService.ExisteNfeChaveCancelada("NFE-1", cnpj));
            Assert.False(DatabaseService.ExisteNfeChaveCancelada("NFSE-2", cnpj));
        }

        [Fact]
        public void BackupSeguroGeraCopiaQueAbreComAsNotas()
        {
            string cnpj = "55666777000181";
            Apoio.RemoverBancos(cnpj);
            DatabaseService.Initialize(cnpj);
            DatabaseService.SalvarNota("NFSE-BKP", cnpj, "1", "01/01/2025", cnpj, "Empresa", "", "", 1m, "Prestados", null, null, null, 1);
            string destino = Path.Combine(Path.GetTempPath(), $"bkp_{Guid.NewGuid():N}.db");
            try
            {
                DatabaseService.FazerBackupBancoSeguro(cnpj, destino);

                using var conexao = new SqliteConnection($"Data Source={destino};Pooling=False");
                conexao.Open();
                using var cmd = new SqliteCommand("SELECT ChaveAcesso FROM NotasFiscais", conexao);
                Assert.Equal("NFSE-BKP", cmd.ExecuteScalar());
            }
            finally
            {
                File.Delete(destino);
            }
        }
    }
}
