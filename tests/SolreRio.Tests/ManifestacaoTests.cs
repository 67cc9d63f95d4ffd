using System;
using System.Linq;
using System.Threading.Tasks;
using SolreRio.Services;
using Xunit;

namespace SolreRio.Tests
{
    public class ManifestacaoTests
    {
        [Fact]
        public async Task CienciaDaOperacaoRegistradaAtualizaANotaEChaveDesconhecidaNaoMudaNada()
        {
            Apoio.UsarCulturaPtBr();
            const string empresa = "12131415000183", fornecedor = "77888999000181";
            await using var servidor = await ServidorDeTeste.IniciarAsync();
            using var certificado = new CertificadoInstalado("EMPRESA MANIFESTANTE SA:" + empresa);
            string conhecida = DocumentosFiscais.ChaveNfe(fornecedor, 501), desconhecida = DocumentosFiscais.ChaveNfe(fornecedor, 502);
            servidor.Gravar("nfe", empresa, "01.xml", DocumentosFiscais.ResNfe(conhecida, fornecedor, "FORNECEDOR DE PECAS LTDA", "80.00"));
            Apoio.RemoverBancos(empresa);
            DatabaseService.Initialize(empresa);
            foreach (string chave in new[] { conhecida, desconhecida })
                DatabaseService.SalvarNfeNota(chave, empresa, "501", "12/03/2025", fornecedor, "FORNECEDOR DE PECAS LTDA", empresa, "EMPRESA MANIFESTANTE SA", 80m, "Entrada", null, null, null, 1);

            var registrada = await NfeMonitorService.Instance.ManifestarNfeAsync(conhecida, empresa, certificado.Certificado, 210210);
            var rejeitada = await NfeMonitorService.Instance.ManifestarNfeAsync(desconhecida, empresa, certificado.Certificado, 210210);

            Assert.True(registrada.Sucesso);
            Assert.Equal("135", registrada.CStat);
            Assert.False(rejeitada.Sucesso);
            Assert.Equal("217", rejeitada.CStat);
            var notas = DatabaseService.ListarNfeNotasLocais(empresa, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), true, false).ToDictionary(n => n.ChaveAcesso);
            Assert.Equal(("Ciencia", 210210, registrada.Protocolo), (notas[conhecida].SituacaoManifestacao, notas[conhecida].CodigoManifestacao, notas[conhecida].ProtocoloManifestacao));
            Assert.False(string.IsNullOrEmpty(notas[conhecida].DataManifestacao));
            Assert.Equal(("Sem Manifestação", 0), (notas[desconhecida].SituacaoManifestacao, notas[desconhecida].CodigoManifestacao));
        }
    }
}
