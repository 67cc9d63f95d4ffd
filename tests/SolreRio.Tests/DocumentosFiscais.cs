using System;
using System.Globalization;
using System.Linq;

namespace SolreRio.Tests
{
    /// <summary>XMLs fiscais mínimos nos leiautes da SEFAZ (NF-e) e da NFS-e Nacional, escritos pelos testes.</summary>
    internal static class DocumentosFiscais
    {
        public static string ChaveNfe(string cnpjEmitente, int numero) =>
            "35" + "2503" + cnpjEmitente + "55" + "001" + numero.ToString("D9") + "1" + "12345678" + "0";

        public static string NfeProc(string chave, string emitCnpj, string emitNome, string destCnpj, string destNome, string vNF, params (string Codigo, string Descricao, string Quantidade, string ValorUnitario, string Total)[] produtos)
        {
            string dets = string.Concat(produtos.Select((p, i) =>
                $"<det nItem=\"{i + 1}\"><prod><cProd>{p.Codigo}</cProd><xProd>{p.Descricao}</xProd><NCM>00000000</NCM><CFOP>5102</CFOP><uCom>UN</uCom>" +
                $"<qCom>{p.Quantidade}</qCom><vUnCom>{p.ValorUnitario}</vUnCom><vProd>{p.Total}</vProd></prod></det>"));
            return "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\">" +
                   $"<ide><cUF>35</cUF><natOp>Venda de mercadoria</natOp><mod>55</mod><serie>1</serie><nNF>{int.Parse(chave.Substring(25, 9))}</nNF><dhEmi>2025-03-10T10:00:00-03:00</dhEmi><tpNF>1</tpNF></ide>" +
                   $"<emit><CNPJ>{emitCnpj}</CNPJ><xNome>{emitNome}</xNome><enderEmit><xLgr>Rua das Flores</xLgr><nro>10</nro><xBairro>Centro</xBairro><xMun>São Paulo</xMun><UF>SP</UF><CEP>01001000</CEP></enderEmit></emit>" +
                   $"<dest><CNPJ>{destCnpj}</CNPJ><xNome>{destNome}</xNome><enderDest><xLgr>Av. Brasil</xLgr><nro>200</nro><xBairro>Jardim</xBairro><xMun>Campinas</xMun><UF>SP</UF><CEP>13010000</CEP></enderDest></dest>" +
                   dets + $"<total><ICMSTot><vProd>{vNF}</vProd><vNF>{vNF}</vNF></ICMSTot></total></infNFe></NFe>" +
                   $"<protNFe versao=\"4.00\"><infProt><tpAmb>1</tpAmb><chNFe>{chave}</chNFe><dhRecbto>2025-03-10T10:05:00-03:00</dhRecbto><nProt>135250000000001</nProt><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>";
        }

        public static string ResNfe(string chave, string emitCnpj, string emitNome, string vNF) =>
            $"<resNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\"><chNFe>{chave}</chNFe><CNPJ>{emitCnpj}</CNPJ><xNome>{emitNome}</xNome><IE>123456789</IE>" +
            $"<dhEmi>2025-03-12T22:30:00-03:00</dhEmi><tpNF>1</tpNF><vNF>{vNF}</vNF><digVal>YWJj</digVal><dhRecbto>2025-03-12T22:31:00-03:00</dhRecbto><nProt>135250000000002</nProt><cSitNFe>1</cSitNFe></resNFe>";

        public static string CancelamentoNfe(string chave, string emitCnpj) =>
            $"<procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><evento versao=\"1.00\"><infEvento Id=\"ID110111{chave}01\"><cOrgao>35</cOrgao><tpAmb>1</tpAmb><CNPJ>{emitCnpj}</CNPJ>" +
            $"<chNFe>{chave}</chNFe><dhEvento>2025-03-11T09:00:00-03:00</dhEvento><tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento>" +
            "<detEvento versao=\"1.00\"><descEvento>Cancelamento</descEvento><nProt>135250000000001</nProt><xJust>Erro na emissao da nota</xJust></detEvento></infEvento></evento>" +
            $"<retEvento versao=\"1.00\"><infEvento><cStat>135</cStat><chNFe>{chave}</chNFe><tpEvento>110111</tpEvento></infEvento></retEvento></procEventoNFe>";

        public static string ChaveNfse(string cnpjPrestador, int numero) =>
            "3550308" + "2" + cnpjPrestador + numero.ToString("D13") + "2503123456789" + "9" + "0";

        /// <summary>
        /// NFS-e do padrão nacional, com ISS de 2% retido: o infNFSe traz os valores calculados antes do DPS.
        /// <paramref name="substituida"/> é a chave da nota que ela substitui.
        /// </summary>
        public static string Nfse(string chave, string prestCnpj, string prestNome, string tomaCnpj, string tomaNome, string vServ, string substituida = "")
        {
            decimal servico = decimal.Parse(vServ, CultureInfo.InvariantCulture), iss = Math.Round(servico * 0.02m, 2);
            return $"<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infNFSe Id=\"NFS{chave}\"><xLocEmi>São Paulo</xLocEmi><nNFSe>{int.Parse(chave.Substring(22, 13))}</nNFSe><dhProc>2025-03-10T22:40:00-03:00</dhProc>" +
            $"<emit><CNPJ>{prestCnpj}</CNPJ><xNome>{prestNome}</xNome><enderNac><xLgr>Rua dos Serviços</xLgr><nro>20</nro><xBairro>Centro</xBairro><cMun>3550308</cMun><UF>SP</UF><CEP>01001000</CEP></enderNac></emit>" +
            $"<valores><pAliqAplic>2.00</pAliqAplic><vISSQN>{iss.ToString(CultureInfo.InvariantCulture)}</vISSQN><vLiq>{(servico - iss).ToString(CultureInfo.InvariantCulture)}</vLiq></valores>" +
            $"<DPS><infDPS Id=\"DPS{chave.Substring(0, 42)}\"><dhEmi>2025-03-10T22:30:00-03:00</dhEmi><dCompet>2025-03-10</dCompet>" +
            (substituida == "" ? "" : $"<subst><chSubstda>{substituida}</chSubstda><cMotivo>01</cMotivo></subst>") +
            $"<prest><CNPJ>{prestCnpj}</CNPJ></prest><toma><CNPJ>{tomaCnpj}</CNPJ><xNome>{tomaNome}</xNome></toma>" +
            "<serv><cServ><cTribNac>010101</cTribNac><xDescServ>Consultoria em sistemas</xDescServ></cServ></serv>" +
            $"<valores><vServPrest><vServ>{vServ}</vServ></vServPrest><trib><tribMun><tribISSQN>1</tribISSQN><tpRetISSQN>2</tpRetISSQN></tribMun></trib></valores></infDPS></DPS></infNFSe></NFSe>";
        }

        public static string CancelamentoNfse(string chave, string autorCnpj) =>
            $"<evento xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infEvento Id=\"EVT{chave}101101001\"><pedRegEvento versao=\"1.00\"><infPedReg Id=\"PRE{chave}101101\">" +
            $"<tpAmb>1</tpAmb><dhEvento>2025-03-11T08:00:00-03:00</dhEvento><CNPJAutor>{autorCnpj}</CNPJAutor><chNFSe>{chave}</chNFSe><nPedRegEvento>1</nPedRegEvento>" +
            "<e101101><xDesc>Cancelamento de NFS-e</xDesc><cMotivo>1</cMotivo><xMotivo>Erro na emissão</xMotivo></e101101></infPedReg></pedRegEvento></infEvento></evento>";
    }
}
