/*
 * Builds the XML strings the fiscal tests parse and validate: an authorized NF-e process with two
 * items, a CT-e process, an MDF-e process, a CT-e number voiding with its return, and an NF-e
 * cancellation event with its registration. Each method concatenates fixed literals with the
 * shared Emit and Dest tax IDs and the key constants. The CT-e lists the NF-e key, the MDF-e lists
 * the CT-e key, and the event refers to the NF-e, so the samples link to each other through these
 * constants. NFeProc takes the key and digVal as arguments, which lets clsXmlValidatorTest sign it
 * and then write the computed digest into digVal.
 */
namespace fiscal.io.Tests.xml
{
    /// <summary>
    /// Small NF-e, CT-e, MDF-e and NF-e event documents made for the tests (valid key check
    /// digits; issuer 12345678000195, recipient 98765432000110).
    /// </summary>
    internal static class clsXmlSamples
    {
        /// <summary>
        /// Written as the CNPJ of emit in every sample and of the voiding request and return.
        /// </summary>
        public const string Emit = "12345678000195";
        /// <summary>
        /// Used as the recipient in the NF-e and as the rem party in the CT-e.
        /// </summary>
        public const string Dest = "98765432000110";
        /// <summary>
        /// Appears in the CT-e's infCte Id (after the CTe prefix), in its protocol's chCTe and in
        /// the chCTe that the MDF-e lists, so all three change together.
        /// </summary>
        public const string CTeKey = "35240112345678000195570010000000771000000774";
        /// <summary>
        /// Fills both the infMDFe Id (after the MDFe prefix) and chMDFe in protMDFe.
        /// </summary>
        public const string MDFeKey = "35240112345678000195580010000000121000000129";

        /// <summary>
        /// pKey goes into the infNFe Id after the NFe prefix, which is the fragment the signature
        /// Reference names, and into protNFe chNFe; pDigVal is inserted as is. The figures are
        /// consistent: item values 25.00 and 5.00 give vProd and vNF of 30.00, the two 15.00
        /// installments sum to 30.00, ICMS 3.00 is 12% of the 25.00 base, and PIS is 1.65% of 25.00
        /// (0.4125), rounded to 0.41.
        /// </summary>
        public static string NFeProc(string pKey, string pDigVal)
        {
            return "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">"
                + "<infNFe Id=\"NFe" + pKey + "\" versao=\"4.00\"><ide><cUF>35</cUF><natOp>VENDA</natOp><mod>55</mod><serie>1</serie><nNF>1234</nNF>"
                + "<dhEmi>2024-01-15T10:30:00-03:00</dhEmi><tpNF>1</tpNF><idDest>2</idDest><cMunFG>3550308</cMunFG><tpAmb>2</tpAmb><finNFe>1</finNFe><indPres>1</indPres></ide>"
                + "<emit><CNPJ>" + Emit + "</CNPJ><xNome>EMITENTE TESTE LTDA</xNome><enderEmit><xBairro>CENTRO</xBairro><cMun>3550308</cMun><xMun>SAO PAULO</xMun><UF>SP</UF></enderEmit><IE>111222333444</IE><CRT>3</CRT></emit>"
                + "<dest><CNPJ>" + Dest + "</CNPJ><xNome>DESTINATARIO TESTE SA</xNome><enderDest><xBairro>JARDIM</xBairro><cMun>3304557</cMun><xMun>RIO DE JANEIRO</xMun><UF>RJ</UF><CEP>20040002</CEP></enderDest><indIEDest>1</indIEDest><IE>77665544</IE></dest>"
                + "<det nItem=\"1\"><prod><cProd>P001</cProd><xProd>PARAFUSO</xProd><NCM>73181500</NCM><CFOP>6102</CFOP><uCom>UN</uCom><qCom>10.0000</qCom><vUnCom>2.50</vUnCom><vProd>25.00</vProd></prod>"
                + "<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>25.00</vBC><pICMS>12.00</pICMS><vICMS>3.00</vICMS></ICMS00></ICMS>"
                + "<PIS><PISAliq><CST>01</CST><vBC>25.00</vBC><pPIS>1.65</pPIS><vPIS>0.41</vPIS></PISAliq></PIS></imposto></det>"
                + "<det nItem=\"2\"><prod><cProd>P002</cProd><xProd>PORCA</xProd><NCM>73181600</NCM><CFOP>6102</CFOP><uCom>UN</uCom><qCom>5.0000</qCom><vUnCom>1.00</vUnCom><vProd>5.00</vProd></prod>"
                + "<imposto><ICMS><ICMSSN102><orig>1</orig><CSOSN>102</CSOSN></ICMSSN102></ICMS></imposto></det>"
                + "<total><ICMSTot><vBC>25.00</vBC><vICMS>3.00</vICMS><vProd>30.00</vProd><vPIS>0.41</vPIS><vNF>30.00</vNF></ICMSTot></total>"
                + "<transp><modFrete>0</modFrete><vol><qVol>2</qVol><pesoB>3.500</pesoB></vol></transp>"
                + "<cobr><dup><nDup>001</nDup><dVenc>2024-02-15</dVenc><vDup>15.00</vDup></dup><dup><nDup>002</nDup><dVenc>2024-03-15</dVenc><vDup>15.00</vDup></dup></cobr>"
                + "<infAdic><infCpl>PEDIDO 55</infCpl></infAdic></infNFe></NFe>"
                + "<protNFe versao=\"4.00\"><infProt><tpAmb>2</tpAmb><chNFe>" + pKey + "</chNFe><dhRecbto>2024-01-15T10:31:00-03:00</dhRecbto>"
                + "<nProt>135240000012345</nProt><digVal>" + pDigVal + "</digVal><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>";
        }

        /// <summary>
        /// The ICMS of 18.00 is 12% of the 150.00 base, and vCarga of 30.00 equals the NF-e's vNF.
        /// The CTe element declares no namespace of its own and inherits the cte namespace from
        /// cteProc.
        /// </summary>
        public static string CTeProc()
        {
            return "<cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\"><CTe><infCte Id=\"CTe" + CTeKey + "\" versao=\"4.00\">"
                + "<ide><cUF>35</cUF><CFOP>6353</CFOP><natOp>FRETE</natOp><mod>57</mod><serie>1</serie><nCT>77</nCT><dhEmi>2024-01-16T08:00:00-03:00</dhEmi>"
                + "<tpCTe>0</tpCTe><tpServ>0</tpServ><cMunIni>3550308</cMunIni><xMunIni>SAO PAULO</xMunIni><UFIni>SP</UFIni><cMunFim>3304557</cMunFim><xMunFim>RIO DE JANEIRO</xMunFim><UFFim>RJ</UFFim>"
                + "<modal>01</modal><toma3><toma>0</toma></toma3></ide>"
                + "<emit><CNPJ>" + Emit + "</CNPJ><IE>111222333444</IE><xNome>EMITENTE TESTE LTDA</xNome><enderEmit><xMun>SAO PAULO</xMun><UF>SP</UF></enderEmit></emit>"
                + "<rem><CNPJ>" + Dest + "</CNPJ><xNome>DESTINATARIO TESTE SA</xNome><enderReme><xMun>RIO DE JANEIRO</xMun><UF>RJ</UF></enderReme></rem>"
                + "<vPrest><vTPrest>150.00</vTPrest><vRec>150.00</vRec></vPrest>"
                + "<imp><ICMS><ICMS00><CST>00</CST><vBC>150.00</vBC><pICMS>12.00</pICMS><vICMS>18.00</vICMS></ICMS00></ICMS></imp>"
                + "<infCTeNorm><infCarga><vCarga>30.00</vCarga><proPred>PARAFUSOS</proPred></infCarga>"
                + "<infDoc><infNFe><chave>" + clsXmlValidatorTest.NFeKey + "</chave></infNFe></infDoc></infCTeNorm></infCte></CTe>"
                + "<protCTe versao=\"4.00\"><infProt><chCTe>" + CTeKey + "</chCTe><dhRecbto>2024-01-16T08:01:00-03:00</dhRecbto><nProt>135240000000077</nProt>"
                + "<cStat>100</cStat><xMotivo>Autorizado o uso do CT-e</xMotivo></infProt></protCTe></cteProc>";
        }

        /// <summary>
        /// The single infCTe matches qCTe 1, and vCarga of 30.00 repeats the CT-e's cargo value.
        /// </summary>
        public static string MDFeProc()
        {
            return "<mdfeProc xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"3.00\"><MDFe><infMDFe Id=\"MDFe" + MDFeKey + "\" versao=\"3.00\">"
                + "<ide><cUF>35</cUF><tpAmb>2</tpAmb><mod>58</mod><serie>1</serie><nMDF>12</nMDF><modal>1</modal><dhEmi>2024-01-17T07:00:00-03:00</dhEmi><UFIni>SP</UFIni><UFFim>RJ</UFFim></ide>"
                + "<emit><CNPJ>" + Emit + "</CNPJ><IE>111222333444</IE><xNome>EMITENTE TESTE LTDA</xNome><enderEmit><xMun>SAO PAULO</xMun><UF>SP</UF></enderEmit></emit>"
                + "<infDoc><infMunDescarga><cMunDescarga>3304557</cMunDescarga><xMunDescarga>RIO DE JANEIRO</xMunDescarga><infCTe><chCTe>" + CTeKey + "</chCTe></infCTe></infMunDescarga></infDoc>"
                + "<tot><qCTe>1</qCTe><vCarga>30.00</vCarga><cUnid>01</cUnid><qCarga>3.5000</qCarga></tot></infMDFe></MDFe>"
                + "<protMDFe versao=\"3.00\"><infProt><chMDFe>" + MDFeKey + "</chMDFe><dhRecbto>2024-01-17T07:01:00-03:00</dhRecbto><nProt>958240000000012</nProt>"
                + "<cStat>100</cStat><xMotivo>Autorizado o uso do MDF-e</xMotivo></infProt></protMDFe></mdfeProc>";
        }

        /// <summary>Voiding of CT-e numbers 5 to 6 of series 1, with its registration.</summary>
        public static string CTeInutProc()
        {
            // The Id attribute is a fixed literal, so changing Emit, the series or the range
            // leaves it as it is. The request and the return repeat the same mod, series, CNPJ and
            // nCTIni/nCTFin range.
            return "<procInutCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\"><inutCTe versao=\"4.00\"><infInut Id=\"ID351234567800019557001000000005000000006\">"
                + "<tpAmb>2</tpAmb><xServ>INUTILIZAR</xServ><cUF>35</cUF><ano>24</ano><CNPJ>" + Emit + "</CNPJ><mod>57</mod><serie>1</serie><nCTIni>5</nCTIni><nCTFin>6</nCTFin>"
                + "<xJust>Falha no sistema emissor</xJust></infInut></inutCTe><retInutCTe versao=\"4.00\"><infInut><tpAmb>2</tpAmb><cUF>35</cUF><cStat>102</cStat>"
                + "<xMotivo>Inutilizacao de numero homologado</xMotivo><ano>24</ano><CNPJ>" + Emit + "</CNPJ><mod>57</mod><serie>1</serie><nCTIni>5</nCTIni><nCTFin>6</nCTFin>"
                + "<dhRecbto>2024-01-20T10:00:00-03:00</dhRecbto><nProt>135240000000099</nProt></infInut></retInutCTe></procInutCTe>";
        }

        /// <summary>Cancellation (110111) of the NF-e, with its registration.</summary>
        public static string NFeEventProc()
        {
            // The key is taken from clsXmlValidatorTest.NFeKey rather than passed in, and the
            // nProt inside detEvento equals the authorization nProt in NFeProc's protNFe.
            string varKey = clsXmlValidatorTest.NFeKey;
            // The Id is "ID", then tpEvento 110111, then the key, then "01", which matches the
            // tpEvento and nSeqEvento 1 in the body.
            return "<procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><evento versao=\"1.00\"><infEvento Id=\"ID110111" + varKey + "01\">"
                + "<cOrgao>35</cOrgao><tpAmb>2</tpAmb><CNPJ>" + Emit + "</CNPJ><chNFe>" + varKey + "</chNFe><dhEvento>2024-01-15T11:00:00-03:00</dhEvento>"
                + "<tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento><detEvento versao=\"1.00\"><descEvento>Cancelamento</descEvento>"
                + "<nProt>135240000012345</nProt><xJust>Erro na digitacao do pedido</xJust></detEvento></infEvento></evento>"
                + "<retEvento versao=\"1.00\"><infEvento><tpAmb>2</tpAmb><cOrgao>35</cOrgao><cStat>135</cStat><xMotivo>Evento registrado e vinculado a NF-e</xMotivo>"
                + "<chNFe>" + varKey + "</chNFe><tpEvento>110111</tpEvento><xEvento>Cancelamento registrado</xEvento><nSeqEvento>1</nSeqEvento>"
                + "<dhRegEvento>2024-01-15T11:00:05-03:00</dhRegEvento><nProt>135240000012399</nProt></infEvento></retEvento></procEventoNFe>";
        }
    }
}
