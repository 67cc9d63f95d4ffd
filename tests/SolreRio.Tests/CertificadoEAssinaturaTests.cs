using System;
using System.Security.Cryptography.Xml;
using System.Xml;
using SolreRio.Services;
using Xunit;

namespace SolreRio.Tests
{
    public class CertificadoEAssinaturaTests
    {
        [Fact]
        public void CnpjECpfSaoLidosDoCnNoFormatoIcpBrasil()
        {
            using var eCnpj = Apoio.CriarCertificado("EMPRESA TESTE LTDA:11222333000181");
            using var eCpf = Apoio.CriarCertificado("FULANO DE TAL:12345678909");
            using var semDocumento = Apoio.CriarCertificado("SERVIDOR QUALQUER");

            Assert.Equal("11222333000181", CertificadoHelper.ExtrairCnpj(eCnpj));
            Assert.False(CertificadoHelper.EhCertificadoCpf(eCnpj));
            Assert.Equal("12345678909", CertificadoHelper.ExtrairCpf(eCpf));
            Assert.True(CertificadoHelper.EhCertificadoCpf(eCpf));
            Assert.Equal("", CertificadoHelper.ExtrairCnpj(eCpf));
            Assert.Equal("", CertificadoHelper.ExtrairDocumento(semDocumento));
        }

        [Fact]
        public void XmlAssinadoEhVerificadoEElementoSemIdEhRecusado()
        {
            using var cert = Apoio.CriarCertificado("EMPRESA TESTE LTDA:11222333000181");
            string xml = "<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\"><evento><infEvento Id=\"ID1\"><tpEvento>210210</tpEvento></infEvento></evento></envEvento>";

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(AssinadorDigital.Assinar(xml, "infEvento", cert));
            var assinatura = new SignedXml(doc);
            assinatura.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
            Assert.True(assinatura.CheckSignature(cert, true));

            Assert.Throws<Exception>(() => AssinadorDigital.Assinar("<evento><infEvento>x</infEvento></evento>", "infEvento", cert));
        }
    }
}
