/*
 * Turns a national NFS-e XML document into a one-page DANFSE PDF built with FastReport. The public
 * entry points read and check the XML. funcMontarModelo copies every printed value into a
 * clsNFSePdfNacionalModel through _clsHelper lookups and fallback chains, and an optional event
 * lookup may then replace the status code. funcMontarFrx writes a complete FRX report definition
 * as a string, placing boxes, rules, labels and values at absolute millimetre positions converted
 * to pixels, block by block from the header down. Blocks that end up shorter or taller than their
 * nominal slot adjust a shared skew value passed by ref, which moves every later block up or down.
 * The FRX is loaded, the logo bitmap is attached, funcAplicarMarcaDaguaDanfse receives the model,
 * and the prepared report is exported and returned as a MemoryStream value.
 */
using FastReport;
using FastReport.Export.Pdf;
using FastReport.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using srv.fiscal.io.Properties;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Geração do DANFSE de NFS-e Nacional em PDF (FastReport), com layout paginado do leiaute oficial NT 2025.002_1.00_1.01.
    /// </summary>
    public sealed partial class clsNFSePdfNacionalService
    {
        #region Classes

        /// <summary>
        /// Modelo com os valores do XML usados na impressão (evita chamadas de _clsHelper durante o preenchimento do report).
        /// </summary>
        private sealed class clsNFSePdfNacionalModel
        {
            public string Versao { get; set; }
            public string TpAmb { get; set; }
            /// <summary>
            /// Municipality text shown in the header right column, both on its own and combined
            /// with EmitUF in the second header line.
            /// </summary>
            public string XLocEmi { get; set; }
            public string AmbGer { get; set; }
            public string EmitCMun { get; set; }
            public string EmitUF { get; set; }
            /// <summary>
            /// Access key from the infNFSe Id attribute with a leading "NFS" removed;
            /// funcChaveAcessoImpressao later keeps only its digits for printing and for the QR
            /// text.
            /// </summary>
            public string Chave { get; set; }
            public string NNFSe { get; set; }
            public string NDFSe { get; set; }
            public string DCompet { get; set; }
            public string DhEmiNFSe { get; set; }
            public string NDPS { get; set; }
            public string Serie { get; set; }
            public string DhEmi { get; set; }
            public string TpEmit { get; set; }
            /// <summary>
            /// Starts as the XML cStat, but the content overload replaces it with the cStat
            /// returned by the event lookup when that is non-empty; "101" is the cancellation test
            /// used by funcMarcaDaguaCancelamento.
            /// </summary>
            public string CStat { get; set; }
            public string XMotivo { get; set; }
            /// <summary>
            /// Taken from infDPS/finNFSe, or from the finNFSe inside infDPS/IBSCBS when the first
            /// is empty; "2" marks substitution for the watermark test and the FINALIDADE cell.
            /// </summary>
            public string FinNFSe { get; set; }
            public string VerAplic { get; set; }
            public string TpEmis { get; set; }
            public string DhProc { get; set; }
            public string XLocPrestacao { get; set; }
            public string XLocIncid { get; set; }
            /// <summary>
            /// Filled from infNFSe first and then overwritten by tribMun/xLocIncid when that one is
            /// present; CLocIncid follows the same rule.
            /// </summary>
            public string CLocIncid { get; set; }
            public string CPaisResultIss { get; set; }
            public string EmitCNPJ { get; set; }
            public string EmitIM { get; set; }
            public string EmitNome { get; set; }
            public string EmitXLgr { get; set; }
            public string EmitNro { get; set; }
            public string EmitXCpl { get; set; }
            public string EmitXBairro { get; set; }
            public string EmitCEP { get; set; }
            public string EmitFone { get; set; }
            public string EmitEmail { get; set; }
            /// <summary>
            /// Holds whichever of CNPJ, CPF or NIF was found first under prest, and is filled from
            /// EmitCNPJ when tpEmit is "1" and prest carried none.
            /// </summary>
            public string PrestCNPJ { get; set; }
            public string PrestIM { get; set; }
            public string PrestFone { get; set; }
            public string PrestEmail { get; set; }
            public string PrestNome { get; set; }
            public string PrestXLgr { get; set; }
            public string PrestNro { get; set; }
            public string PrestXCpl { get; set; }
            public string PrestXBairro { get; set; }
            public string PrestCEP { get; set; }
            public string PrestCMun { get; set; }
            public string PrestXCidade { get; set; }
            /// <summary>
            /// Foreign postal code; it is printed only when both the national cMun and CEP of the
            /// prestador are empty.
            /// </summary>
            public string PrestCEndPost { get; set; }
            public string PrestXEstProvReg { get; set; }
            public string OpSimpNac { get; set; }
            public string RegEspTrib { get; set; }
            public string RegApTribSN { get; set; }
            public string TomaCNPJ { get; set; }
            public string TomaIM { get; set; }
            public string TomaFone { get; set; }
            public string TomaNome { get; set; }
            public string TomaEmail { get; set; }
            public string TomaXLgr { get; set; }
            public string TomaNro { get; set; }
            public string TomaXCpl { get; set; }
            public string TomaXBairro { get; set; }
            public string TomaCEP { get; set; }
            public string TomaCMun { get; set; }
            public string TomaXCidade { get; set; }
            public string TomaCEndPost { get; set; }
            public string TomaXEstProvReg { get; set; }
            public string DestCNPJ { get; set; }
            public string DestNome { get; set; }
            public string DestIM { get; set; }
            public string DestFone { get; set; }
            public string DestEmail { get; set; }
            public string DestXLgr { get; set; }
            public string DestNro { get; set; }
            public string DestXCpl { get; set; }
            public string DestXBairro { get; set; }
            public string DestCEP { get; set; }
            public string DestCMun { get; set; }
            public string DestXCidade { get; set; }
            public string DestCEndPost { get; set; }
            public string DestXEstProvReg { get; set; }
            /// <summary>
            /// The value "0" makes the destinatário block print a one-line band saying the
            /// destinatário is the tomador itself.
            /// </summary>
            public string IndDest { get; set; }
            public string InterCNPJ { get; set; }
            public string InterNome { get; set; }
            public string InterIM { get; set; }
            public string InterFone { get; set; }
            public string InterEmail { get; set; }
            public string InterXLgr { get; set; }
            public string InterNro { get; set; }
            public string InterXCpl { get; set; }
            public string InterXBairro { get; set; }
            public string InterCEP { get; set; }
            public string InterCMun { get; set; }
            public string InterXCidade { get; set; }
            public string InterCEndPost { get; set; }
            public string InterXEstProvReg { get; set; }
            public string CLocPrestacao { get; set; }
            public string CPaisPrestacao { get; set; }
            public string XTribNac { get; set; }
            public string XTribMun { get; set; }
            public string CTribNac { get; set; }
            public string CTribMun { get; set; }
            public string XDescServ { get; set; }
            public string CNBS { get; set; }
            public string VServ { get; set; }
            public string VDesCond { get; set; }
            public string VDesIncond { get; set; }
            /// <summary>
            /// First non-empty value among seven XML locations, tried in a fixed order inside
            /// funcMontarModelo.
            /// </summary>
            public string VDedRed { get; set; }
            public string TribISSQN { get; set; }
            public string TpRetISSQN { get; set; }
            public string TpImunidade { get; set; }
            public string TpSusp { get; set; }
            public string NProcesso { get; set; }
            /// <summary>
            /// A single digit is decoded by funcDescTpBM; any other text, such as a benefit name or
            /// number, is printed as it stands.
            /// </summary>
            public string TribMunBenefMun { get; set; }
            public string TribMunCalcBM { get; set; }
            public string VRetIRRF { get; set; }
            public string VRetCP { get; set; }
            public string VRetCSLL { get; set; }
            public string VPis { get; set; }
            public string VCofins { get; set; }
            public string TpRetPisCofins { get; set; }
            public string PisCST { get; set; }
            public string CIndOp { get; set; }
            public string IbscbsCst { get; set; }
            public string IbscbsCClassTrib { get; set; }
            public string IbsCbsCLocalIncid { get; set; }
            public string IbsCbsXLocalIncid { get; set; }
            public string IbsCbsPRedutor { get; set; }
            public string IbsCbsVBC { get; set; }
            public string IbsDifPUf { get; set; }
            public string IbsDifPMun { get; set; }
            public string IbsDifPCbs { get; set; }
            public string IbsUfPIbs { get; set; }
            public string IbsMunPIbs { get; set; }
            public string IbsUfPAliqEfet { get; set; }
            public string IbsMunPAliqEfet { get; set; }
            public string IbsMunVApur { get; set; }
            public string IbsUfVApur { get; set; }
            /// <summary>
            /// Summed with VCbsTotXml for the "Total do IBS/CBS" cell when both parse as numbers.
            /// </summary>
            public string VIbsTotXml { get; set; }
            public string CbsPFed { get; set; }
            public string CbsPAliqEfet { get; set; }
            public string VCbsTotXml { get; set; }
            /// <summary>
            /// Sole source of the "Valor Líquido da NFS-e + IBS/CBS" cell; when empty that cell
            /// prints "-".
            /// </summary>
            public string VTotCibsNf { get; set; }
            /// <summary>
            /// The six TribReg values are preferred over the plain effective-rate and apurado
            /// values in the IBS/CBS block through funcPreferNonEmpty.
            /// </summary>
            public string TribRegPAliqIbsUf { get; set; }
            public string TribRegVIbsUf { get; set; }
            public string TribRegPAliqIbsMun { get; set; }
            public string TribRegVIbsMun { get; set; }
            public string TribRegPAliqCbs { get; set; }
            public string TribRegVCbs { get; set; }
            public string VBC { get; set; }
            public string PAliqAplic { get; set; }
            public string VISSQN { get; set; }
            public string VTotalRet { get; set; }
            public string VLiq { get; set; }
            /// <summary>
            /// Read from the signature Reference element, or from any DigestValue when Reference
            /// gives nothing.
            /// </summary>
            public string DigestValue { get; set; }
            /// <summary>Texto para o quadro "Informações Complementares" montado a partir do XML.</summary>
            public string InfComplNt { get; set; }
            public string EmailPrefeitura { get; set; }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Single helper instance used by the instance lookup methods; the static render methods
        /// never touch it, so every printed value must already sit in the model before
        /// funcMontarFrx runs.
        /// </summary>
        private readonly clsXmlHelper _clsHelper = new clsXmlHelper();
        /// <summary>Pixels (96 dpi) por milímetro.</summary>
        private const float PX_PER_MM = 3.7795f;

        /// <summary>Largura útil da grade do leiaute (mm).</summary>
        private const float NT_USABLE_W_MM = 204f;
        /// <summary>Margem do report (mm).</summary>
        private const float NT_PAGE_MARGIN_MM = 2f;
        /// <summary>Largura útil efetiva no PDF: área entre margens interna do report (2 mm cada lado).</summary>
        private const float NT_PRINTABLE_W_MM = 206f;
        /// <summary>Deslocamento horizontal da grade do layout nacional (+1 mm à direita).</summary>
        private const float NT_GRID_SHIFT_X_MM = 1f;
        /// <summary>
        /// Top inset of the gray header box; the header text top is page margin plus this inset, 2
        /// + 1.2 = 3.2 mm.
        /// </summary>
        private const float NT_HDR_GRAY_INSET_MM = 1.2f;
        /// <summary>Afastamento entre o texto do logo (borda cinza do cabeçalho) e a linha de início do bloco de identificação.</summary>
        private const float NT_HDR_BOTTOM_LINE_GAP_MM = 0.2f;
        /// <summary>Ajuste da régua horizontal curta acima da faixa cinza “DADOS DA NFS-e”.</summary>
        private const float NT_HDR_ABOVE_LINE_MM = 0.35f;
        /// <summary>Quatro colunas alinhadas ao PDF de referência (grupo NFS-e / DPS), topos do bloco YN=14,8…29,6 mm (conferência nacional).</summary>
        private const float NT_X_COL0_MM = 3f;
        /// <summary>
        /// Column starts step about 51 mm (3, 54.1, 105.1, 156.2); with a cell width of 50.9 mm
        /// this leaves a gutter of roughly 0.2 mm between cells.
        /// </summary>
        private const float NT_X_COL1_MM = 54.1f;
        private const float NT_X_COL2_MM = 105.1f;
        private const float NT_X_COL3_MM = 156.2f;
        /// <summary>
        /// Standard cell width for the three left columns; the last column uses 47.8 mm, which is
        /// 204 − 156.2, so it ends at the usable width.
        /// </summary>
        private const float NT_COL_W_MM = 50.9f;
        /// <summary>Largura da última coluna da grade.</summary>
        private const float NT_COL_LAST_W_MM = 47.8f;
        /// <summary>Coluna larga início em X=3 (nome, Logradouro, descrição TR).</summary>
        private const float NT_COL_LARGE_W_MM = 101.9f;
        /// <summary>Última coluna larga (E-mail, regime do SN) ao lado da coluna larga em X=3.</summary>
        private const float NT_COL_LARGE_LAST_W_MM = 98.7f;
        /// <summary>
        /// Standard field cell height; with a 2.6 mm label and two 0.08 mm insets the value area
        /// becomes 6.3 − 2.6 − 0.16 = 3.54 mm, just above the 3.5 mm minimum.
        /// </summary>
        private const float NT_ROW_H_MM = 6.3f;
        /// <summary>“NÚMERO DA NFS-e”, “SÉRIE DA DPS” e “EMITENTE DA NFS-e” no bloco YN≈22,7…36,5.</summary>
        private const float NT_ROW_H_IDENT_MM = 6.7f;
        /// <summary>Célula maior para “CHAVE DE ACESSO DA NFS-e” (maior que as demais da linha 1).</summary>
        private const float NT_ROW_H_CHAVE_MM = 7.7f;
        /// <summary>Linha “Descrição do Tributo Municipal” (blocos reduzidos).</summary>
        private const float NT_ROW_H_DESC_TR_MM = 3.8f;
        /// <summary>
        /// Height of the centered one-line summary bands and of the "Descrição do Serviço" label.
        /// </summary>
        private const float NT_ROW_H_RESUMO_NT_MIN_MM = 3.2f;
        /// <summary>
        /// Space between a summary band and the rule drawn under it; band plus gap is 3.2 + 0.2 =
        /// 3.4 mm.
        /// </summary>
        private const float NT_RESUMO_LINHA_GAP_MM = 0.2f;
        /// <summary>
        /// Lower bound for the value text height in funcKvCalcValueHeightMm, so a short row never
        /// yields a value box smaller than 3.5 mm.
        /// </summary>
        private const float NT_KV_VALUE_MIN_H_MM = 3.5f;
        /// <summary>
        /// Height per estimated text line; both wrap estimators multiply their line counts by it.
        /// </summary>
        private const float NT_ENDERECO_LINHA_H_MM = 3.15f;
        /// <summary>
        /// Cap on estimated address lines, so the address row grows to at most 2.6 + 2 × 3.15 +
        /// 0.16 = 9.06 mm.
        /// </summary>
        private const int NT_ENDERECO_MAX_LINHAS = 2;
        /// <summary>
        /// Small vertical inset added above labels and values inside a cell.
        /// </summary>
        private const float NT_KV_INSET_MM = 0.08f;
        /// <summary>Posição X do QR da consulta pública (mm).</summary>
        private const float NT_QR_LEFT_MM = 174.8f;
        /// <summary>Lado do QR (mm).</summary>
        private const float NT_QR_SIZE_MM = 15.2f;
        /// <summary>
        /// Left edge, width and height of the QR legend text box placed under the QR code.
        /// </summary>
        private const float NT_QR_LEG_LEFT_MM = 158f;
        private const float NT_QR_LEG_W_MM = 45.8f;
        private const float NT_QR_LEG_H_MM = 6.8f;
        /// <summary>
        /// The YNT_ values are nominal tops in mm; each block adds the header-derived offset and
        /// subtracts the running skew through funcNtYb to get the real top.
        /// </summary>
        private const float YNT_BLOCO_DADOS_NFSE_TOP = 14.8f;
        /// <summary>
        /// Rows of the identification block step 6.9 mm (22.7, 29.6, 36.5), matching the 6.7 mm
        /// identification cell height plus a small gap.
        /// </summary>
        private const float YNT_DADOS_LINHA1 = 22.7f;
        private const float YNT_DADOS_LINHA2 = 29.6f;
        private const float YNT_DADOS_LINHA3 = 36.5f;
        /// <summary>ADN referência: bloco identificação ~ 12–46 mm; QR e legenda abaixo na mesma região.</summary>
        private const float YNT_QR_TOP = 16.7f;
        /// <summary>
        /// Legend top under the QR; with the QR starting at 16.7 mm and 15.2 mm tall, the code ends
        /// at 31.9 mm, leaving 1.7 mm before the legend.
        /// </summary>
        private const float YNT_QR_LEG_TOP = 33.6f;
        /// <summary>
        /// Participant blocks use row steps of about 6.4 to 6.6 mm, one 6.3 mm cell per row plus a
        /// thin gap.
        /// </summary>
        private const float YNT_PRESTADOR_TOP = 43.4f;
        private const float YNT_PRESTADOR_L2 = 49.8f;
        private const float YNT_PRESTADOR_L3 = 56.2f;
        private const float YNT_PRESTADOR_L4 = 62.8f;
        /// <summary>
        /// Tomador, destinatário and intermediário each have three nominal rows; when a block
        /// collapses into a summary band the unused height is handed back through the skew.
        /// </summary>
        private const float YNT_TOMADOR_TOP = 69.2f;
        private const float YNT_TOMADOR_L2 = 75.6f;
        private const float YNT_TOMADOR_L3 = 82.2f;
        private const float YNT_DESTIN_TOP = 88.6f;
        private const float YNT_DESTIN_L2 = 95f;
        private const float YNT_DESTIN_L3 = 101.6f;
        private const float YNT_INTERM_TOP = 108f;
        private const float YNT_INTERM_L2 = 114.4f;
        private const float YNT_INTERM_L3 = 120.9f;
        /// <summary>
        /// The service block has a title row, a short tax description row 6.5 mm lower, and the
        /// free description starting 4 mm below that.
        /// </summary>
        private const float YNT_SERV_TOP = 127.4f;
        private const float YNT_SERV_DESC_TRIB = 133.9f;
        private const float YNT_SERV_DESC = 137.9f;
        private const float YNT_TRIBM_TOP = 144.3f;
        private const float YNT_TRIBM_L2 = 150.8f;
        private const float YNT_TRIBM_L3 = 157.3f;
        private const float YNT_TRIBM_L4 = 163.7f;
        private const float YNT_TRIBF_TOP = 170.2f;
        private const float YNT_TRIBF_L2 = 176.7f;
        private const float YNT_IBSCBS_TOP = 183.2f;
        private const float YNT_IBSCBS_L2 = 189.6f;
        private const float YNT_IBSCBS_L3 = 196.1f;
        private const float YNT_IBSCBS_L4 = 202.6f;
        private const float YNT_VTOT_TOP = 209f;
        private const float YNT_VTOT_L2 = 215.9f;
        /// <summary>
        /// Title of the complementary information block; the body starts 7.8 mm lower.
        /// </summary>
        private const float YNT_INFCOMP_TOP = 222.7f;
        private const float YNT_INFCOMP_BODY = 230.5f;
        /// <summary>
        /// Nominal top of the stub area; the complementary text height is derived from the distance
        /// between this value and the body top.
        /// </summary>
        private const float YNT_CANHOTO_TOP = 281f;
        /// <summary>
        /// RGB light gray used as cell and header background, 255 × 0.95 ≈ 242 on each channel.
        /// </summary>
        private const string FILL_NT_CINZA_5 = "242, 242, 242";
        /// <summary>Cinza = 35% preto em escala de cinza (255 × (1 − 0,35)).</summary>
        private const int NT_K35_GRAY = 166;
        /// <summary>Marca d'água de cancelamento.</summary>
        private const float NT_WATERMARK_FONT_PT = 50f;
        private const int NT_WATERMARK_K35_ALPHA = 90;
        /// <summary>
        /// Font strings are written verbatim into the FRX Font attribute, in FastReport's "name,
        /// size, style" form.
        /// </summary>
        private const string FONT_BLOCO_TIT = "Arial, 7pt, style=Bold";
        private const string FONT_LB_CAMPO = "Arial, 6pt, style=Bold";
        private const string FONT_LB_IDENT = "Arial, 7pt, style=Bold";
        private const string FONT_VL_CAMPO = "Microsoft Sans Serif, 7pt";
        private const string FONT_HDR_CENTRO = "Arial, 9pt, style=Bold";
        private const string FONT_HDR_MUN = "Microsoft Sans Serif, 8pt";
        private const string FONT_HDR_AMB = "Microsoft Sans Serif, 6pt";
        #endregion

        #region Public Methods

        /// <summary>
        /// Lê o XML a partir do caminho e gera o PDF DANFSE Nacional com FastReport.
        /// </summary>
        /// <param name="pXmlPath">Caminho do XML da NFS-e.</param>
        /// <param name="pDocKey">Chave de acesso da NFS-e (usada para carregar o CStat, por ex. 101 = cancelada).</param>
        /// <returns>Retorno com ActionDone e o valor PDF-STREAM (stream do PDF) quando sucesso.</returns>
        public async Task<clsReturn> funcGenerePdfWithXmlAsync(string pXmlPath, string pDocKey, intXmlObject pXmlObject)
        {
            // Local result; once the file is found it is replaced wholesale by the result of
            // funcGerarPdfDeConteudoXmlAsync.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // An empty path or a missing file adds a "9999" error and returns before any read
                // is tried.
                if (clsFunction.IsEmpty(pXmlPath) || !File.Exists(pXmlPath))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", string.Format("Arquivo XML não encontrado: {0}", pXmlPath)));
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Reads the whole file as UTF-8 text; read failures such as a denied access fall
                // to the catch below.
                var varXmlContent = File.ReadAllText(pXmlPath, Encoding.UTF8);
                varclsReturnFunc = await funcGerarPdfDeConteudoXmlAsync(varXmlContent, pDocKey, pXmlObject);
            }
            catch (Exception ex)
            {
                // The content overload catches its own exceptions, so this handler mainly reports
                // failures of the file read itself.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Falha ao ler o XML da NFS-e.", ex));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Faz o parse do XML (leiaute SPED NFS-e Nacional) e renderiza o PDF via FastReport usando um relatório FRX montado em memória.
        /// </summary>
        /// <param name="pXmlContent">Conteúdo texto do XML da NFS-e.</param>
        /// <param name="pDocKey">Chave de acesso da NFS-e (usada para carregar o CStat, por ex. 101 = cancelada).</param>
        /// <returns>Retorno com o valor PDF-STREAM contendo um MemoryStream do PDF.</returns>
        public async Task<clsReturn> funcGerarPdfDeConteudoXmlAsync(string pXmlContent, string pDocKey, intXmlObject pXmlObject)
        {
            // Result filled with either error messages or the PDF stream value and ActionDone.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varXmlDoc = new XmlDocument();
                // A null resolver stops the document from fetching external entities or DTDs while
                // loading.
                varXmlDoc.XmlResolver = null;
                // Keeps whitespace text nodes exactly as they appear in the input.
                varXmlDoc.PreserveWhitespace = true;
                varXmlDoc.LoadXml(pXmlContent);

                XmlElement varRoot = varXmlDoc.DocumentElement;

                // Only the local name is compared, so a namespace prefix on the root element does
                // not matter.
                if (varRoot == null || !clsFunction.IsEqual(varRoot.LocalName, "NFSe", true))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "XML inválido: elemento raiz NFSe não encontrado."));
                    return varclsReturnFunc;
                }

                // The root namespace must contain the national NFS-e marker; any other namespace
                // is rejected before the model is built.
                if (!clsFunction.Contains(clsFunction.funcGetValue(varRoot.NamespaceURI, ""), "sped.fazenda.gov.br/nfse", true))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "XML não reconhecido como NFS-e nacional (namespace esperado do SPED NFS-e)."));
                    return varclsReturnFunc;
                }

                // Builds the full model from the XML before the optional event lookup, so the
                // lookup can only override CStat.
                var varModel = funcMontarModelo(varXmlDoc);

                // The event lookup runs only when both an XML object and a document key are given.
                // Example: the XML says cStat 100 and the lookup returns 101, so CStat becomes 101
                // and the cancellation test becomes true.
                if (pXmlObject != null && !clsFunction.IsEmpty(pDocKey))
                {
                    data.fiscal.io.Document varDocument = new data.fiscal.io.Document() { Chave = pDocKey };
                    varDocument = await pXmlObject.funcCheckDocEventLinkAsync(varDocument);
                    if (!clsFunction.IsEmpty(varDocument.cStat))
                    {
                        varModel.CStat = varDocument.cStat;
                    }
                }

                // The FRX is produced as one string from the finished model and then loaded from a
                // UTF-8 byte copy.
                string varFrxContent = funcMontarFrx(varModel);
                byte[] varFrxBytes = Encoding.UTF8.GetBytes(varFrxContent);

                using (Report varReport = new Report())
                {
                    // FastReport's static Config is process-wide; the progress window is turned
                    // off before loading so no UI is shown.
                    Config.ReportSettings.ShowProgress = false;

                    using (var varFrxStream = new MemoryStream(varFrxBytes))
                    {
                        // The FRX stream can be disposed right after Load because the report
                        // definition is then held by the Report object.
                        varReport.Load(varFrxStream);
                    }

                    // Must come after Load, because it finds the PictureObject by the name that
                    // funcRenderCabecalhoDanfse wrote into the FRX.
                    funcCarregarLogoOficialNfse(varReport);
                    // Runs before Prepare, so changes made to the loaded report are part of the
                    // prepared pages.
                    funcAplicarMarcaDaguaDanfse(varReport, varModel);
                    // Prepare lays out the pages; export without it would have nothing to render.
                    varReport.Prepare();

                    byte[] varPdfBytes;

                    using (var varMemoryStream = new MemoryStream())
                    {
                        // Progress display is also disabled on the exporter itself.
                        PDFExport varPdfExport = new PDFExport();
                        varPdfExport.ShowProgress = false;
                        varReport.Export(varPdfExport, varMemoryStream);
                        // Copies the exported bytes out before the export stream is disposed.
                        varPdfBytes = varMemoryStream.ToArray();
                    }

                    // A fresh MemoryStream over the copied bytes starts at position 0; the caller
                    // takes ownership of it under the key "PDF-STREAM".
                    varclsReturnFunc.AddValue(new clsValue("PDF-STREAM", new MemoryStream(varPdfBytes)));
                    // Set only after a successful export; every failure path leaves it untouched
                    // and adds a message instead.
                    varclsReturnFunc.ActionDone = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing, model building, lookup, loading or export ends here with
                // one generic "9999" message carrying the exception.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Falha ao montar ou exportar o PDF da NFS-e.", ex));
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Private Methods

        /// <summary>Marca d'água de NFS-e cancelada (cStat 101), alinhada ao FR3 de referência.</summary>
        private static bool funcMarcaDaguaCancelamento(clsNFSePdfNacionalModel pModel)
        {
            // A null CStat is read as an empty string, which never equals "101".
            return clsFunction.IsEqual(clsFunction.funcGetValue(pModel.CStat, ""), "101", true);
        }

        /// <summary>Marca d'água para NFS-e de substituição (finNFSe=2), exceto quando cancelada.</summary>
        private static bool funcMarcaDaguaSubstituicao(clsNFSePdfNacionalModel pModel)
        {
            // Cancellation wins: a cancelled substitute note gets only the cancellation mark.
            if (funcMarcaDaguaCancelamento(pModel))
            {
                return false;
            }

            // A null FinNFSe is read as an empty string, which never equals "2".
            return clsFunction.IsEqual(clsFunction.funcGetValue(pModel.FinNFSe, ""), "2", true);
        }

        /// <summary>
        /// Faz o parse do XML e preenche o modelo usado pelo relatório FRX.
        /// </summary>
        /// <param name="pDoc">Documento XML da NFS-e.</param>
        /// <returns>Modelo com os valores extraídos.</returns>
        private clsNFSePdfNacionalModel funcMontarModelo(XmlDocument pDoc)
        {
            // Each property is read by name from the XML through _clsHelper; an element that is
            // not found leaves the property empty, and the render methods print "-" for most empty
            // values.
            clsNFSePdfNacionalModel varModel = new clsNFSePdfNacionalModel();

            // Version comes from an attribute of the root NFSe element, not from a child element.
            varModel.Versao = _clsHelper.GetAtribute(pDoc, "NFSe", "versao");
            varModel.TpAmb = _clsHelper.Get(pDoc, "infDPS", "tpAmb");
            varModel.XLocEmi = _clsHelper.Get(pDoc, "infNFSe", "xLocEmi");
            varModel.AmbGer = _clsHelper.Get(pDoc, "infNFSe", "ambGer");
            varModel.EmitCMun = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "cMun");
            varModel.EmitUF = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "UF");
            // The Id usually looks like "NFS" followed by digits; the prefix is cut only when the
            // Id is longer than three characters.
            string varChaveId = _clsHelper.GetAtribute(pDoc, "infNFSe", "Id");

            if (!clsFunction.IsEmpty(varChaveId) && varChaveId.Length > 3 && clsFunction.IsEqual(varChaveId.Substring(0, 3), "NFS", true))
            {
                varChaveId = varChaveId.Substring(3);
            }

            // A null key becomes an empty string, so later digit stripping and QR text building
            // get a non-null value.
            varModel.Chave = clsFunction.funcGetValue(varChaveId, "");
            varModel.NNFSe = _clsHelper.Get(pDoc, "infNFSe", "nNFSe");
            varModel.NDFSe = _clsHelper.Get(pDoc, "infNFSe", "nDFSe");
            varModel.DCompet = _clsHelper.Get(pDoc, "infDPS", "dCompet");
            varModel.DhEmiNFSe = _clsHelper.Get(pDoc, "infNFSe", "dhEmi");
            varModel.NDPS = _clsHelper.Get(pDoc, "infDPS", "nDPS");
            varModel.Serie = _clsHelper.Get(pDoc, "infDPS", "serie");
            varModel.DhEmi = _clsHelper.Get(pDoc, "infDPS", "dhEmi");
            varModel.TpEmit = _clsHelper.Get(pDoc, "infDPS", "tpEmit");
            // XML status; the content overload may replace it after this method returns.
            varModel.CStat = _clsHelper.Get(pDoc, "infNFSe", "cStat");
            varModel.XMotivo = _clsHelper.Get(pDoc, "infNFSe", "xMotivo");
            varModel.FinNFSe = _clsHelper.Get(pDoc, "infDPS", "finNFSe");
            // Fallback to the finNFSe nested under infDPS/IBSCBS when infDPS carries none
            // directly.
            if (clsFunction.IsEmpty(varModel.FinNFSe))
            {
                varModel.FinNFSe = _clsHelper.GetChildren(pDoc, "infDPS", "IBSCBS", "finNFSe");
            }

            varModel.VerAplic = _clsHelper.Get(pDoc, "infNFSe", "verAplic");
            varModel.TpEmis = _clsHelper.Get(pDoc, "infNFSe", "tpEmis");
            varModel.DhProc = _clsHelper.Get(pDoc, "infNFSe", "dhProc");
            varModel.XLocPrestacao = _clsHelper.Get(pDoc, "infNFSe", "xLocPrestacao");
            varModel.XLocIncid = _clsHelper.Get(pDoc, "infNFSe", "xLocIncid");
            varModel.CLocIncid = _clsHelper.Get(pDoc, "infNFSe", "cLocIncid");

            // Emitter document: CNPJ first, CPF when the CNPJ is empty.
            varModel.EmitCNPJ = _clsHelper.Get(pDoc, "emit", "CNPJ");
            if (clsFunction.IsEmpty(varModel.EmitCNPJ))
            {
                varModel.EmitCNPJ = _clsHelper.Get(pDoc, "emit", "CPF");
            }

            varModel.EmitIM = _clsHelper.Get(pDoc, "emit", "IM");
            varModel.EmitNome = _clsHelper.Get(pDoc, "emit", "xNome");
            varModel.EmitXLgr = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "xLgr");
            varModel.EmitNro = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "nro");
            varModel.EmitXCpl = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "xCpl");
            varModel.EmitXBairro = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "xBairro");
            varModel.EmitCMun = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "cMun");
            varModel.EmitUF = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "UF");
            varModel.EmitCEP = _clsHelper.GetChildren(pDoc, "emit", "enderNac", "CEP");
            varModel.EmitFone = _clsHelper.Get(pDoc, "emit", "fone");
            varModel.EmitEmail = _clsHelper.Get(pDoc, "emit", "email");
            // Prestador document is tried as CNPJ, then CPF, then NIF; the first non-empty value
            // wins and is formatted later by funcFormatDoc.
            varModel.PrestCNPJ = _clsHelper.Get(pDoc, "prest", "CNPJ");
            if (clsFunction.IsEmpty(varModel.PrestCNPJ))
            {
                varModel.PrestCNPJ = _clsHelper.Get(pDoc, "prest", "CPF");
            }

            if (clsFunction.IsEmpty(varModel.PrestCNPJ))
            {
                varModel.PrestCNPJ = _clsHelper.Get(pDoc, "prest", "NIF");
            }

            varModel.PrestIM = _clsHelper.Get(pDoc, "prest", "IM");
            varModel.PrestFone = _clsHelper.Get(pDoc, "prest", "fone");
            varModel.PrestEmail = _clsHelper.Get(pDoc, "prest", "email");
            varModel.PrestNome = _clsHelper.Get(pDoc, "prest", "xNome");
            varModel.PrestXLgr = _clsHelper.GetChildren(pDoc, "prest", "end", "xLgr");
            varModel.PrestNro = _clsHelper.GetChildren(pDoc, "prest", "end", "nro");
            varModel.PrestXCpl = _clsHelper.GetChildren(pDoc, "prest", "end", "xCpl");
            varModel.PrestXBairro = _clsHelper.GetChildren(pDoc, "prest", "end", "xBairro");
            // National address codes go through funcGetParticipanteEndChild, which looks for an
            // end element whose parent is prest before trying the helper path.
            varModel.PrestCEP = funcGetParticipanteEndChild(pDoc, "prest", "endNac", "CEP");
            varModel.PrestCMun = funcGetParticipanteEndChild(pDoc, "prest", "endNac", "cMun");
            varModel.PrestXCidade = funcGetParticipanteEndChild(pDoc, "prest", "endExt", "xCidade");
            varModel.PrestCEndPost = funcGetParticipanteEndChild(pDoc, "prest", "endExt", "cEndPost");
            varModel.PrestXEstProvReg = funcGetParticipanteEndChild(pDoc, "prest", "endExt", "xEstProvReg");
            // Tax regime values are read under prest/regTrib first and then from any regTrib
            // element when that is empty.
            varModel.OpSimpNac = _clsHelper.GetChildren(pDoc, "prest", "regTrib", "opSimpNac");
            if (clsFunction.IsEmpty(varModel.OpSimpNac))
            {
                varModel.OpSimpNac = _clsHelper.Get(pDoc, "regTrib", "opSimpNac");
            }

            varModel.RegEspTrib = _clsHelper.GetChildren(pDoc, "prest", "regTrib", "regEspTrib");
            if (clsFunction.IsEmpty(varModel.RegEspTrib))
            {
                varModel.RegEspTrib = _clsHelper.Get(pDoc, "regTrib", "regEspTrib");
            }

            varModel.RegApTribSN = _clsHelper.GetChildren(pDoc, "prest", "regTrib", "regApTribSN");
            if (clsFunction.IsEmpty(varModel.RegApTribSN))
            {
                varModel.RegApTribSN = _clsHelper.Get(pDoc, "regTrib", "regApTribSN");
            }

            // Must run after all prest and emit fields are read and before any rendering, because
            // it copies emit values into empty prest fields when tpEmit is "1".
            funcAplicarPrestFallbackEmitQuandoTpEmit1(varModel);

            // Tomador document follows the same CNPJ, CPF, NIF order as the prestador.
            varModel.TomaCNPJ = _clsHelper.Get(pDoc, "toma", "CNPJ");
            if (clsFunction.IsEmpty(varModel.TomaCNPJ))
            {
                varModel.TomaCNPJ = _clsHelper.Get(pDoc, "toma", "CPF");
            }

            if (clsFunction.IsEmpty(varModel.TomaCNPJ))
            {
                varModel.TomaCNPJ = _clsHelper.Get(pDoc, "toma", "NIF");
            }

            varModel.TomaIM = _clsHelper.Get(pDoc, "toma", "IM");
            varModel.TomaFone = _clsHelper.Get(pDoc, "toma", "fone");
            varModel.TomaNome = _clsHelper.Get(pDoc, "toma", "xNome");
            varModel.TomaEmail = _clsHelper.Get(pDoc, "toma", "email");
            varModel.TomaXLgr = _clsHelper.GetChildren(pDoc, "toma", "end", "xLgr");
            varModel.TomaNro = _clsHelper.GetChildren(pDoc, "toma", "end", "nro");
            varModel.TomaXCpl = _clsHelper.GetChildren(pDoc, "toma", "end", "xCpl");
            varModel.TomaXBairro = _clsHelper.GetChildren(pDoc, "toma", "end", "xBairro");
            varModel.TomaCEP = funcGetParticipanteEndChild(pDoc, "toma", "endNac", "CEP");
            varModel.TomaCMun = funcGetParticipanteEndChild(pDoc, "toma", "endNac", "cMun");
            varModel.TomaXCidade = funcGetParticipanteEndChild(pDoc, "toma", "endExt", "xCidade");
            varModel.TomaCEndPost = funcGetParticipanteEndChild(pDoc, "toma", "endExt", "cEndPost");
            varModel.TomaXEstProvReg = funcGetParticipanteEndChild(pDoc, "toma", "endExt", "xEstProvReg");
            // Destinatário values come first from the dest inside an IBSCBS element and only then
            // from a plain dest element.
            varModel.DestCNPJ = funcGetDestCampo(pDoc, "CNPJ");
            if (clsFunction.IsEmpty(varModel.DestCNPJ))
            {
                varModel.DestCNPJ = funcGetDestCampo(pDoc, "CPF");
            }

            if (clsFunction.IsEmpty(varModel.DestCNPJ))
            {
                varModel.DestCNPJ = funcGetDestCampo(pDoc, "NIF");
            }

            varModel.DestNome = funcGetDestCampo(pDoc, "xNome");
            varModel.DestIM = funcGetDestCampo(pDoc, "IM");
            varModel.DestFone = funcGetDestCampo(pDoc, "fone");
            varModel.DestEmail = funcGetDestCampo(pDoc, "email");
            varModel.DestXLgr = funcGetDestEndCampo(pDoc, "xLgr");
            varModel.DestNro = funcGetDestEndCampo(pDoc, "nro");
            varModel.DestXCpl = funcGetDestEndCampo(pDoc, "xCpl");
            varModel.DestXBairro = funcGetDestEndCampo(pDoc, "xBairro");
            varModel.DestCEP = funcGetDestEndChild(pDoc, "endNac", "CEP");
            varModel.DestCMun = funcGetDestEndChild(pDoc, "endNac", "cMun");
            varModel.DestXCidade = funcGetDestEndChild(pDoc, "endExt", "xCidade");
            varModel.DestCEndPost = funcGetDestEndChild(pDoc, "endExt", "cEndPost");
            varModel.DestXEstProvReg = funcGetDestEndChild(pDoc, "endExt", "xEstProvReg");
            // Read from infDPS; funcRenderBlocoDestinatario checks it before drawing any
            // destinatário fields.
            varModel.IndDest = _clsHelper.Get(pDoc, "infDPS", "indDest");
            // Intermediário document uses the same CNPJ, CPF, NIF order.
            varModel.InterCNPJ = _clsHelper.Get(pDoc, "interm", "CNPJ");
            if (clsFunction.IsEmpty(varModel.InterCNPJ))
            {
                varModel.InterCNPJ = _clsHelper.Get(pDoc, "interm", "CPF");
            }

            if (clsFunction.IsEmpty(varModel.InterCNPJ))
            {
                varModel.InterCNPJ = _clsHelper.Get(pDoc, "interm", "NIF");
            }

            varModel.InterNome = _clsHelper.Get(pDoc, "interm", "xNome");
            varModel.InterIM = _clsHelper.Get(pDoc, "interm", "IM");
            varModel.InterFone = _clsHelper.Get(pDoc, "interm", "fone");
            varModel.InterEmail = _clsHelper.Get(pDoc, "interm", "email");
            varModel.InterXLgr = _clsHelper.GetChildren(pDoc, "interm", "end", "xLgr");
            varModel.InterNro = _clsHelper.GetChildren(pDoc, "interm", "end", "nro");
            varModel.InterXCpl = _clsHelper.GetChildren(pDoc, "interm", "end", "xCpl");
            varModel.InterXBairro = _clsHelper.GetChildren(pDoc, "interm", "end", "xBairro");
            varModel.InterCEP = funcGetParticipanteEndChild(pDoc, "interm", "endNac", "CEP");
            varModel.InterCMun = funcGetParticipanteEndChild(pDoc, "interm", "endNac", "cMun");
            varModel.InterXCidade = funcGetParticipanteEndChild(pDoc, "interm", "endExt", "xCidade");
            varModel.InterCEndPost = funcGetParticipanteEndChild(pDoc, "interm", "endExt", "cEndPost");
            varModel.InterXEstProvReg = funcGetParticipanteEndChild(pDoc, "interm", "endExt", "xEstProvReg");
            varModel.CLocPrestacao = _clsHelper.Get(pDoc, "locPrest", "cLocPrestacao");
            varModel.CPaisPrestacao = _clsHelper.Get(pDoc, "locPrest", "cPaisPrestacao");
            // Tax service descriptions come from infNFSe; funcMontarDescTribServico prefers the
            // municipal one.
            varModel.XTribNac = _clsHelper.Get(pDoc, "infNFSe", "xTribNac");
            varModel.XTribMun = _clsHelper.Get(pDoc, "infNFSe", "xTribMun");
            varModel.CTribNac = _clsHelper.Get(pDoc, "cServ", "cTribNac");
            varModel.CTribMun = _clsHelper.Get(pDoc, "cServ", "cTribMun");
            varModel.XDescServ = _clsHelper.Get(pDoc, "cServ", "xDescServ");
            varModel.CNBS = _clsHelper.Get(pDoc, "cServ", "cNBS");
            varModel.VServ = _clsHelper.Get(pDoc, "vServPrest", "vServ");
            // Unconditional discount: the vDescCondIncond group under valores first, then
            // vServPrest.
            varModel.VDesIncond = funcGetValoresDescCondIncond(pDoc, "vDescIncond");
            if (clsFunction.IsEmpty(varModel.VDesIncond))
            {
                varModel.VDesIncond = _clsHelper.Get(pDoc, "vServPrest", "vDescIncond");
            }

            varModel.VDesCond = funcGetValoresDescCondIncond(pDoc, "vDescCond");
            if (clsFunction.IsEmpty(varModel.VDesCond))
            {
                varModel.VDesCond = _clsHelper.Get(pDoc, "vServPrest", "vDescCond");
            }

            // Deductions are tried in this order: infDPS/valores/vDedRed, infNFSe valores vCalcDR
            // and vDedRed, IBSCBS valores vDR, vCalcDR and vCalcReeRepRes, any valores/vDedRed,
            // and a last lookup with an empty parent name.
            varModel.VDedRed = _clsHelper.GetChildren(pDoc, "infDPS", "valores", "vDedRed");
            if (clsFunction.IsEmpty(varModel.VDedRed))
            {
                varModel.VDedRed = funcGetValoresInfNfse(pDoc, "vCalcDR");
            }

            if (clsFunction.IsEmpty(varModel.VDedRed))
            {
                varModel.VDedRed = funcGetValoresInfNfse(pDoc, "vDedRed");
            }

            if (clsFunction.IsEmpty(varModel.VDedRed))
            {
                varModel.VDedRed = funcGetIbscbsValores(pDoc, "vDR");
            }

            if (clsFunction.IsEmpty(varModel.VDedRed))
            {
                varModel.VDedRed = funcGetIbscbsValores(pDoc, "vCalcDR");
            }

            if (clsFunction.IsEmpty(varModel.VDedRed))
            {
                varModel.VDedRed = funcGetIbscbsValores(pDoc, "vCalcReeRepRes");
            }

            if (clsFunction.IsEmpty(varModel.VDedRed))
            {
                varModel.VDedRed = _clsHelper.Get(pDoc, "valores", "vDedRed");
            }

            if (clsFunction.IsEmpty(varModel.VDedRed))
            {
                varModel.VDedRed = _clsHelper.Get(pDoc, "", "vDedRed");
            }

            // An empty tribISSQN makes the municipal tax block collapse into a "not subject to
            // ISSQN" band.
            varModel.TribISSQN = _clsHelper.Get(pDoc, "tribMun", "tribISSQN");
            // Incidence location from tribMun overrides the infNFSe value only when tribMun has
            // one.
            string varTribMunXLocInc = _clsHelper.Get(pDoc, "tribMun", "xLocIncid");
            if (!clsFunction.IsEmpty(varTribMunXLocInc))
            {
                varModel.XLocIncid = varTribMunXLocInc;
            }

            string varTribMunCLocInc = _clsHelper.Get(pDoc, "tribMun", "cLocIncid");
            if (!clsFunction.IsEmpty(varTribMunCLocInc))
            {
                varModel.CLocIncid = varTribMunCLocInc;
            }

            // Country code for the ISSQN result; when empty the incidence cell prints "BR" after a
            // known municipality.
            varModel.CPaisResultIss = _clsHelper.Get(pDoc, "tribMun", "cPaisResult");
            varModel.TpRetISSQN = _clsHelper.Get(pDoc, "tribMun", "tpRetISSQN");
            varModel.TpImunidade = _clsHelper.Get(pDoc, "tribMun", "tpImunidade");
            varModel.TpSusp = _clsHelper.Get(pDoc, "exigSusp", "tpSusp");
            varModel.NProcesso = _clsHelper.Get(pDoc, "exigSusp", "nProcesso");
            // Municipal benefit: infNFSe valores tpBM, then any valores/tpBM, then tribMun xBenef,
            // then tribMun nBM.
            varModel.TribMunBenefMun = funcGetValoresInfNfse(pDoc, "tpBM");
            if (clsFunction.IsEmpty(varModel.TribMunBenefMun))
            {
                varModel.TribMunBenefMun = _clsHelper.Get(pDoc, "valores", "tpBM");
            }

            if (clsFunction.IsEmpty(varModel.TribMunBenefMun))
            {
                varModel.TribMunBenefMun = _clsHelper.Get(pDoc, "tribMun", "xBenef");
            }

            if (clsFunction.IsEmpty(varModel.TribMunBenefMun))
            {
                varModel.TribMunBenefMun = _clsHelper.Get(pDoc, "tribMun", "nBM");
            }

            // BM calculation text: BM/vCalcBM, then BM/vRedBCBM, then tpCalcBM, then xCalcBM under
            // tribMun.
            varModel.TribMunCalcBM = _clsHelper.GetChildren(pDoc, "tribMun", "BM", "vCalcBM");
            if (clsFunction.IsEmpty(varModel.TribMunCalcBM))
            {
                varModel.TribMunCalcBM = _clsHelper.GetChildren(pDoc, "tribMun", "BM", "vRedBCBM");
            }

            if (clsFunction.IsEmpty(varModel.TribMunCalcBM))
            {
                varModel.TribMunCalcBM = _clsHelper.Get(pDoc, "tribMun", "tpCalcBM");
            }

            if (clsFunction.IsEmpty(varModel.TribMunCalcBM))
            {
                varModel.TribMunCalcBM = _clsHelper.Get(pDoc, "tribMun", "xCalcBM");
            }

            varModel.VRetIRRF = _clsHelper.Get(pDoc, "tribFed", "vRetIRRF");
            varModel.VRetCP = _clsHelper.Get(pDoc, "tribFed", "vRetCP");
            varModel.VRetCSLL = _clsHelper.Get(pDoc, "tribFed", "vRetCSLL");
            varModel.VPis = _clsHelper.Get(pDoc, "piscofins", "vPis");
            varModel.VCofins = _clsHelper.Get(pDoc, "piscofins", "vCofins");
            varModel.TpRetPisCofins = _clsHelper.Get(pDoc, "piscofins", "tpRetPisCofins");
            varModel.PisCST = _clsHelper.Get(pDoc, "piscofins", "CST");
            varModel.CIndOp = _clsHelper.Get(pDoc, "infDPS", "cIndOp");
            // IBS/CBS classification pair; funcFmtCstClassTribPar prints both joined by " / " or
            // whichever one exists.
            varModel.IbscbsCst = _clsHelper.Get(pDoc, "gIBSCBS", "CST");
            varModel.IbscbsCClassTrib = _clsHelper.Get(pDoc, "gIBSCBS", "cClassTrib");
            varModel.IbsCbsCLocalIncid = _clsHelper.Get(pDoc, "IBSCBS", "cLocalidadeIncid");
            varModel.IbsCbsXLocalIncid = _clsHelper.Get(pDoc, "IBSCBS", "xLocalidadeIncid");
            varModel.IbsCbsPRedutor = _clsHelper.Get(pDoc, "IBSCBS", "pRedutor");
            varModel.IbsCbsVBC = _clsHelper.GetChildren(pDoc, "IBSCBS", "valores", "vBC");
            varModel.IbsDifPUf = _clsHelper.Get(pDoc, "gDif", "pDifUF");
            varModel.IbsDifPMun = _clsHelper.Get(pDoc, "gDif", "pDifMun");
            varModel.IbsDifPCbs = _clsHelper.Get(pDoc, "gDif", "pDifCBS");
            varModel.IbsUfPIbs = _clsHelper.Get(pDoc, "uf", "pIBSUF");
            varModel.IbsMunPIbs = _clsHelper.Get(pDoc, "mun", "pIBSMun");
            varModel.IbsUfPAliqEfet = _clsHelper.Get(pDoc, "uf", "pAliqEfetUF");
            varModel.IbsMunPAliqEfet = _clsHelper.Get(pDoc, "mun", "pAliqEfetMun");
            varModel.IbsMunVApur = _clsHelper.Get(pDoc, "gIBSMunTot", "vIBSMun");
            varModel.IbsUfVApur = _clsHelper.Get(pDoc, "gIBSUFTot", "vIBSUF");
            // IBS total is read from totCIBS/gIBS first, then from any gIBS element.
            varModel.VIbsTotXml = _clsHelper.GetChildren(pDoc, "totCIBS", "gIBS", "vIBSTot");
            if (clsFunction.IsEmpty(varModel.VIbsTotXml))
            {
                varModel.VIbsTotXml = _clsHelper.Get(pDoc, "gIBS", "vIBSTot");
            }

            varModel.CbsPFed = _clsHelper.Get(pDoc, "fed", "pCBS");
            varModel.CbsPAliqEfet = _clsHelper.Get(pDoc, "fed", "pAliqEfetCBS");
            // CBS total is read from totCIBS/gCBS first, then from any gCBS element.
            varModel.VCbsTotXml = _clsHelper.GetChildren(pDoc, "totCIBS", "gCBS", "vCBS");
            if (clsFunction.IsEmpty(varModel.VCbsTotXml))
            {
                varModel.VCbsTotXml = _clsHelper.Get(pDoc, "gCBS", "vCBS");
            }

            varModel.VTotCibsNf = _clsHelper.Get(pDoc, "totCIBS", "vTotNF");
            // Regular-taxation rates and values, preferred over the plain ones in the IBS/CBS
            // block.
            varModel.TribRegPAliqIbsUf = _clsHelper.Get(pDoc, "gTribRegular", "pAliqEfeRegIBSUF");
            varModel.TribRegVIbsUf = _clsHelper.Get(pDoc, "gTribRegular", "vTribRegIBSUF");
            varModel.TribRegPAliqIbsMun = _clsHelper.Get(pDoc, "gTribRegular", "pAliqEfeRegIBSMun");
            varModel.TribRegVIbsMun = _clsHelper.Get(pDoc, "gTribRegular", "vTribRegIBSMun");
            varModel.TribRegPAliqCbs = _clsHelper.Get(pDoc, "gTribRegular", "pAliqEfeRegCBS");
            varModel.TribRegVCbs = _clsHelper.Get(pDoc, "gTribRegular", "vTribRegCBS");
            // Municipal tax values for the ISSQN block and the total block, all read under a
            // valores element.
            varModel.VBC = _clsHelper.Get(pDoc, "valores", "vBC");
            varModel.PAliqAplic = _clsHelper.Get(pDoc, "valores", "pAliqAplic");
            varModel.VISSQN = _clsHelper.Get(pDoc, "valores", "vISSQN");
            varModel.VTotalRet = _clsHelper.Get(pDoc, "valores", "vTotalRet");
            varModel.VLiq = _clsHelper.Get(pDoc, "valores", "vLiq");

            // The digest value is read from the signature Reference element first.
            varModel.DigestValue = _clsHelper.Get(pDoc, "Reference", "DigestValue");

            if (clsFunction.IsEmpty(varModel.DigestValue))
            {
                varModel.DigestValue = _clsHelper.Get(pDoc, "", "DigestValue");
            }

            // The complementary text is built last from the same document and already limited to
            // 2000 characters.
            varModel.InfComplNt = funcMontarInfComplConformeNt008(pDoc);
            return varModel;
        }

        /// <summary>
        /// Quadro "Informações Complementares" no PDF, a partir do XML: complementos
        /// (Subst., Doc./ped., obra, etc.) + linha de totais aproximados dos tributos.
        /// </summary>
        private string funcMontarInfComplConformeNt008(XmlDocument pDoc)
        {
            // Collects "label value" pairs in a fixed order; pairs with empty values are skipped
            // by funcInfComplPush.
            List<string> varPartes = new List<string>();
            funcInfComplPush(varPartes, "Inf. Cont.:", _clsHelper.Get(pDoc, "infoCompl", "xInfComp"));
            funcInfComplPush(varPartes, "NFS-e Subst.:", _clsHelper.Get(pDoc, "subst", "chSubstda"));
            funcInfComplPush(varPartes, "Doc. Ref.:", _clsHelper.Get(pDoc, "infoCompl", "docRef"));
            funcInfComplPush(varPartes, "Cod. Obra:", _clsHelper.Get(pDoc, "obra", "cObra"));
            funcInfComplPush(varPartes, "Insc. Imob.:", _clsHelper.Get(pDoc, "imovel", "inscImobFisc"));
            funcInfComplPush(varPartes, "Cod. Evt.:", _clsHelper.Get(pDoc, "atvEvento", "idAtvEvt"));
            funcInfComplPush(varPartes, "Doc. Tec.:", _clsHelper.Get(pDoc, "infoCompl", "idDocTec"));
            funcInfComplPush(varPartes, "Núm. Ped.:", _clsHelper.Get(pDoc, "infoCompl", "xPed"));
            // Item values come from GetMultiple as one string and are added only when non-empty.
            string varItemPed = _clsHelper.GetMultiple(pDoc, "gItemPed", "xItemPed");
            if (!clsFunction.IsEmpty(varItemPed))
            {
                funcInfComplPush(varPartes, "Item Ped.:", varItemPed);
            }

            // Municipal extra information from infNFSe, falling back to valores/xOutInf when that
            // cleans to empty.
            string varOutInfRaw = funcInfComplSan(_clsHelper.Get(pDoc, "infNFSe", "xOutInf"));
            if (clsFunction.IsEmpty(varOutInfRaw))
            {
                varOutInfRaw = funcInfComplSan(_clsHelper.Get(pDoc, "valores", "xOutInf"));
            }

            funcInfComplPush(varPartes, "Inf. A. T. Mun.:", varOutInfRaw);

            // Pairs are joined with " | "; with no pairs the result is an empty string and only
            // the tax line is used.
            string varLinhaNuances = string.Join(" | ", varPartes.ToArray());
            // The tax totals line is always present, with "-" placeholders when no totals exist.
            string varLinhaTributos = funcMontarLinhaTotAproxTributosNt(pDoc, _clsHelper);

            // First cap on the pairs: above 1997 characters they are cut to 1994 and "..." is
            // appended.
            const int varMaxInf = 1997;
            if (varLinhaNuances.Length > varMaxInf)
            {
                varLinhaNuances = varLinhaNuances.Substring(0, varMaxInf - 3) + "...";
            }

            // The same " | " separator joins the pairs to the tax line.
            const string varSepGlob = " | ";
            string varComposto = clsFunction.IsEmpty(varLinhaNuances)
                ? varLinhaTributos
                : string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", varLinhaNuances, varSepGlob, varLinhaTributos);

            // Second cap on the combined text, which is what funcRenderBlocoInfCompl prints.
            const int varMaxCampo = 2000;
            if (varComposto.Length > varMaxCampo)
            {
                // Room left for the pairs is 2000 minus the tax line and the 3-character
                // separator. Example: a 100-character tax line leaves 1897, so 1997 characters of
                // pairs are cut to 1894 plus "...", and the total is exactly 2000.
                int varPrefixoLen = varLinhaTributos.Length + varSepGlob.Length;
                int varMaxNuances = Math.Max(0, varMaxCampo - varPrefixoLen);
                // With 3 or fewer characters of room the pairs are dropped and only the tax line
                // remains, itself cut to 2000 if needed.
                if (varMaxNuances <= 3)
                {
                    varComposto = varLinhaTributos.Length <= varMaxCampo ? varLinhaTributos : varLinhaTributos.Substring(0, varMaxCampo);
                }
                else
                {
                    // The pairs are cut only when they exceed the room; the tax line is kept whole
                    // in this branch.
                    if (varLinhaNuances.Length > varMaxNuances)
                    {
                        varLinhaNuances = varLinhaNuances.Substring(0, varMaxNuances - 3) + "...";
                    }

                    varComposto = string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}{1}{2}",
                        varLinhaNuances,
                        varSepGlob,
                        varLinhaTributos);
                }
            }

            // Either the tax line alone, or pairs, separator and tax line, never longer than 2000
            // characters.
            return varComposto;
        }

        /// <summary>Acrescenta um par rótulo:valor, filtrando vazios e caracteres de controle que quebram o FRX.</summary>
        private static void funcInfComplPush(List<string> pList, string pLabel, string pRaw)
        {
            // Cleaning runs before the emptiness test, so a value made only of line breaks or
            // spaces adds nothing.
            string varVal = funcInfComplSan(pRaw);
            if (clsFunction.IsEmpty(varVal))
            {
                return;
            }

            // Example: label "Cod. Obra:" with value "123" adds "Cod. Obra: 123".
            pList.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1}", pLabel, varVal));
        }

        /// <summary>Remove quebras de linha e CR que o FastReport não expõe bem no texto único.</summary>
        private static string funcInfComplSan(string pRaw)
        {
            // Null or empty input returns an empty string before clsFunction.funcClearBreakLine is
            // called.
            if (clsFunction.IsEmpty(pRaw))
            {
                return string.Empty;
            }

            // Removes line breaks through clsFunction.funcClearBreakLine and then trims the ends.
            return clsFunction.funcClearBreakLine(pRaw).Trim();
        }

        /// <summary>Uma linha do leiaute oficial para totais aproximados (valores ou percentuais de tributos).</summary>
        private static string funcMontarLinhaTotAproxTributosNt(XmlDocument pDoc, clsXmlHelper pH)
        {
            // Value totals are tried first; any one of the three being present selects the value
            // format for all three.
            string varVf = funcTotTribGet(pH, pDoc, "vTotTribFed");
            string varEst = funcTotTribGet(pH, pDoc, "vTotTribEst");
            string varMun = funcTotTribGet(pH, pDoc, "vTotTribMun");

            // Missing parts in the chosen group print "-". Example: federal 12.5 only gives
            // "Federais: R$ 12,50 ; Estaduais: - ; Municipais: -".
            if (!clsFunction.IsEmpty(varVf) || !clsFunction.IsEmpty(varEst) || !clsFunction.IsEmpty(varMun))
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "Totais Aproximados dos Tributos cfe. Lei nº 12.741/2012: Federais: {0} ; Estaduais: {1} ; Municipais: {2}",
                    funcMoneyInfComplTot(varVf),
                    funcMoneyInfComplTot(varEst),
                    funcMoneyInfComplTot(varMun));
            }

            // Percentage totals are used only when no value total was found.
            string varPf = funcTotTribGet(pH, pDoc, "pTotTribFed");
            string varPe = funcTotTribGet(pH, pDoc, "pTotTribEst");
            string varPm = funcTotTribGet(pH, pDoc, "pTotTribMun");
            if (!clsFunction.IsEmpty(varPf) || !clsFunction.IsEmpty(varPe) || !clsFunction.IsEmpty(varPm))
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "Totais Aproximados dos Tributos cfe. Lei nº 12.741/2012: Federais: {0} ; Estaduais: {1} ; Municipais: {2}",
                    funcPctInfComplTot(varPf),
                    funcPctInfComplTot(varPe),
                    funcPctInfComplTot(varPm));
            }

            // Fixed line with three dashes when the XML carries neither values nor percentages.
            return "Totais Aproximados dos Tributos cfe. Lei nº 12.741/2012: Federais: - ; Estaduais: - ; Municipais: -";
        }

        /// <summary>Busca em <c>totTrib</c>, depois <c>vTotTrib</c>, <c>pTotTrib</c> e <c>trib</c>.</summary>
        private static string funcTotTribGet(clsXmlHelper pH, XmlDocument pDoc, string pChild)
        {
            // Parents are tried in the order totTrib, vTotTrib, pTotTrib, trib, and the first
            // non-empty value wins.
            string varV = pH.Get(pDoc, "totTrib", pChild);
            if (!clsFunction.IsEmpty(varV))
            {
                return varV;
            }

            varV = pH.Get(pDoc, "vTotTrib", pChild);
            if (!clsFunction.IsEmpty(varV))
            {
                return varV;
            }

            varV = pH.Get(pDoc, "pTotTrib", pChild);
            if (!clsFunction.IsEmpty(varV))
            {
                return varV;
            }

            return pH.Get(pDoc, "trib", pChild);
        }

        /// <summary>
        /// Money for the totals line: empty gives "-", unparseable text is returned trimmed, and
        /// zero still prints "R$ 0,00", unlike funcMoney.
        /// </summary>
        private static string funcMoneyInfComplTot(string pRaw)
        {
            if (clsFunction.IsEmpty(pRaw))
            {
                return "-";
            }

            double varV;
            // Parses with invariant culture, so a dot is the decimal separator in the XML value.
            if (!double.TryParse(pRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out varV))
            {
                return pRaw.Trim();
            }

            // Brazilian formatting: 1234.5 becomes "R$ 1.234,50".
            return string.Format(CultureInfo.GetCultureInfo("pt-BR"), "R$ {0:N2}", varV);
        }

        /// <summary>
        /// Percentage for the totals line: 5 becomes "5,00 %"; empty gives "-"; unparseable text is
        /// returned trimmed.
        /// </summary>
        private static string funcPctInfComplTot(string pRaw)
        {
            if (clsFunction.IsEmpty(pRaw))
            {
                return "-";
            }

            double varV;
            if (!double.TryParse(pRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out varV))
            {
                return pRaw.Trim();
            }

            return string.Format(CultureInfo.GetCultureInfo("pt-BR"), "{0:N2} %", varV);
        }

        /// <summary>
        /// Monta a definição FRX do relatório DANFSE Nacional, com posicionamento absoluto de todos os objetos.
        /// </summary>
        /// <remarks>
        /// O gerador abaixo monta um .frx programaticamente porque, adicionalmente ao layout, preenche textos a partir do
        /// modelo já resolvido do XML (evitando expressões FastReport [Numero DA NFS-e] etc.). Campos novos
        /// devem ser adicionados tanto aqui (visual/posição) quanto em funcMontarModelo (origem dos dados).
        /// </remarks>
        private static string funcMontarFrx(clsNFSePdfNacionalModel pModel)
        {
            // Builds the FRX as plain text; every numeric attribute is written with invariant
            // culture so decimals use a dot.
            StringBuilder varSb = new StringBuilder();
            varSb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            varSb.AppendLine("<Report ScriptLanguage=\"CSharp\">");
            // A4 page of 210 × 297 mm with 2 mm margins, so the printable area is 206 × 293 mm,
            // which sizes the single title band below.
            varSb.AppendLine("  <ReportPage Name=\"Page1\" PaperWidth=\"210\" PaperHeight=\"297\" LeftMargin=\"2\" TopMargin=\"2\" RightMargin=\"2\" BottomMargin=\"2\" Border.Lines=\"All\" Border.Width=\"1\">");
            // One ReportTitleBand holds every object; all positions inside it are absolute pixel
            // values relative to the band.
            varSb.AppendFormat(
                CultureInfo.InvariantCulture,
                "    <ReportTitleBand Name=\"ReportTitle1\" Width=\"{0}\" Height=\"{1}\">\r\n",
                funcFmt(funcMm(NT_PRINTABLE_W_MM)),
                funcFmt(funcMm(293f)));

            // Offset that moves the nominal layout under the header. Example: production header 24
            // mm gives 24 − 14.8 = 9.2, so the identification block starts at 24 mm; homologation
            // gives 31 − 14.8 = 16.2.
            float varYBlocoNfse = funcRenderCabecalhoDanfse(varSb, pModel) - YNT_BLOCO_DADOS_NFSE_TOP;
            // Shared vertical correction: positive values pull later blocks up, negative values
            // push them down.
            float varSkewMm = 0f;

            // The identification block ignores the skew; it always sits directly below the header.
            funcRenderBlocoDadosIdentificacao(varSb, pModel, varYBlocoNfse);
            // Order matters from here on: each block reads the skew left by the blocks above it
            // and may change it for the blocks below.
            funcRenderBlocoPrestador(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoTomador(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoDestinatario(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoIntermediario(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoServico(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoTribMunicipal(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoTribFederal(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoIbsCbs(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            funcRenderBlocoValorTotal(varSb, pModel, varYBlocoNfse, ref varSkewMm);
            // Last block drawn; everything after it only closes the FRX elements.
            funcRenderBlocoInfCompl(varSb, pModel, varYBlocoNfse, ref varSkewMm);

            varSb.AppendLine("    </ReportTitleBand>");
            varSb.AppendLine("  </ReportPage>");
            varSb.AppendLine("</Report>");
            return varSb.ToString();
        }

        /// <summary>Converte Y do bloco nacional (origem local do report) para mm absoluto no FRX.</summary>
        private static float funcNtYb(float pOffsetMm, float pYntMm, float pSkewMm)
        {
            // Example: offset 9.2, nominal 43.4 and skew 0 give 52.6 mm; a skew of 15.8 would give
            // 36.8 mm.
            return pOffsetMm + pYntMm - pSkewMm;
        }

        /// <summary>Texto em faixa cinza centralizada e régua de fim da faixa; recupera o atraso vertical (skew) da coluna.</summary>
        private static void funcFecharFaixaResumoNt(StringBuilder pSb, float pYTextoMm, string pTexto, float pYLinhaDivisorNominalMm, ref float pSkewMm)
        {
            // Draws the centered band text at the block's current top.
            funcTextoBlocoVazio(pSb, pYTextoMm, pTexto);
            // The band plus its gap is 3.4 mm tall; the closing rule goes right under it.
            float varYDiv = pYTextoMm + NT_ROW_H_RESUMO_NT_MIN_MM + NT_RESUMO_LINHA_GAP_MM;
            funcHLineEmYMm(pSb, varYDiv);
            // How much space the collapsed block leaves unused. Example: a tomador band at nominal
            // 69.2 puts the rule at 72.6, while the nominal rule was 88.4, so 15.8 mm is added to
            // the skew.
            float varShortfall = pYLinhaDivisorNominalMm - varYDiv;
            // Differences of 0.05 mm or less are ignored, so rounding alone never moves later
            // blocks.
            if (varShortfall > 0.05f)
            {
                pSkewMm += varShortfall;
            }
        }

        /// <summary>
        /// Draws the gray header with logo, title lines and municipality details, and returns its
        /// height, which the caller turns into the offset for every block below.
        /// </summary>
        private static float funcRenderCabecalhoDanfse(StringBuilder pSb, clsNFSePdfNacionalModel pModel)
        {
            float varHdrInset = NT_HDR_GRAY_INSET_MM;
            // Homologation gets a taller header, 31 mm instead of 24 mm, to fit the extra red
            // line.
            bool varIsHomologacao = clsFunction.IsEqual(pModel.TpAmb, "2", true);
            float varHdrH = varIsHomologacao ? 31f : 24f;
            // Inner height used for the gray box and logo. Example: 24 − 0.2 − 0.35 = 23.45 mm in
            // production.
            float varHdrInnerH = varHdrH - NT_HDR_BOTTOM_LINE_GAP_MM - NT_HDR_ABOVE_LINE_MM;
            // Top of the header content, 2 + 1.2 = 3.2 mm.
            float varHdrYTop = NT_PAGE_MARGIN_MM + varHdrInset;
            float varLogoW = 46f;
            // Logo height from the inner height. Example: 23.45 − 3.2 − 1.6 = 18.65 mm in
            // production, 25.65 mm in homologation.
            float varLogoH = varHdrInnerH - varHdrYTop - 1.6f;
            float varRightColW = 62f;
            float varHdrBoxX = 3f;
            // Right column start: 204 − 3 − 62 = 139 mm.
            float varRightX = NT_USABLE_W_MM - varHdrBoxX - varRightColW;
            float varCenterX = varHdrBoxX + varLogoW + 1.5f;
            // Center column width is 139 − 1.5 − 50.5 = 87 mm here, with a 28 mm floor should the
            // columns ever overlap.
            float varCenterW = System.Math.Max(28f, varRightX - 1.5f - varCenterX);
            // Gray box height, 23.45 − 1.2 = 22.25 mm in production, with a 1 mm floor.
            float varCinzaH = System.Math.Max(1f, varHdrInnerH - varHdrInset);
            // The gray box is a borderless, text-free TextObject filled with the light gray,
            // spanning 198 mm from logical X 3.
            funcBox(pSb, "BxHdrOut", varHdrBoxX, varHdrInset, NT_USABLE_W_MM - 2f * varHdrBoxX, varCinzaH, FILL_NT_CINZA_5, "None");
            // The PictureObject is empty in the FRX; funcCarregarLogoOficialNfse assigns the image
            // by this exact name after loading.
            funcPicture(pSb, "PicLogoNfseHorizontal", varHdrBoxX + 0.8f, varHdrYTop + 0.8f, varLogoW - 1.6f, System.Math.Max(1f, varLogoH - 1.6f));
            const string varPadHdr = "2,2,2,2";
            // Title lines move up in homologation to leave room for the third, red line.
            funcText(pSb, "TxDanf", varCenterX, varHdrYTop + (varIsHomologacao ? 0.8f : NT_HDR_GRAY_INSET_MM), varCenterW, 7f, "DANFSe v2.0", FONT_HDR_CENTRO, "Center", "Center", false, null, varPadHdr, false);
            funcText(pSb, "TxAux", varCenterX, varHdrYTop + (varIsHomologacao ? 7.5f : 9.5f), varCenterW, 7f, "Documento Auxiliar da NFS-e", FONT_HDR_CENTRO, "Center", "Center", false, null, varPadHdr, false);
            if (varIsHomologacao)
            {
                // Extra red warning line shown only when tpAmb is "2".
                funcText(pSb, "TxHom", varCenterX, varHdrYTop + 14.5f, varCenterW, 6f, funcEsc("NFS-e SEM VALIDADE JURÍDICA"), FONT_HDR_CENTRO, "Center", "Center", false, "255, 0, 0", varPadHdr, false);
            }

            string varMunTxt = string.Format("Município: {0}", funcOrDash(pModel.XLocEmi));
            string varMunUfTxt = funcMontarCabecalhoMunicipioUf(pModel);
            // Right-aligned municipality lines at X 139 mm, 61.5 mm wide, each escaped for the FRX
            // attribute.
            funcText(pSb, "TxMun1", varRightX, varHdrYTop + 0.3f, varRightColW - 0.5f, 5.5f, funcEsc(varMunTxt), FONT_HDR_MUN, "Right", "Top", true, "0, 0, 0", varPadHdr, false);
            funcText(pSb, "TxMun2", varRightX, varHdrYTop + 5.8f, varRightColW - 0.5f, 4.5f, funcEsc(varMunUfTxt), FONT_HDR_AMB, "Right", "Top", true, "0, 0, 0", varPadHdr, false);
            // Generator and environment codes are turned into text by funcDescAmbGer and
            // funcDescTpAmb.
            funcText(pSb, "TxAmbG", varRightX, varHdrYTop + 10.5f, varRightColW - 0.5f, 4.5f, funcEsc(string.Format("Ambiente gerador: {0}", funcDescAmbGer(pModel.AmbGer))), FONT_HDR_AMB, "Right", "Top", true, "0, 0, 0", varPadHdr, false);
            funcText(pSb, "TxAmbN", varRightX, varHdrYTop + 15.0f, varRightColW - 0.5f, 5.0f, funcEsc(string.Format("Tipo de ambiente: {0}", funcDescTpAmb(pModel.TpAmb))), FONT_HDR_AMB, "Right", "Top", true, "0, 0, 0", varPadHdr, false);
            // The returned height, not the drawn box height, defines where the identification
            // block begins.
            return varHdrH;
        }

        private static void funcRenderBlocoDadosIdentificacao(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset)
        {
            // Rule 0.2 mm above the identification block top; with offset 9.2 it sits at 23.8 mm.
            funcHLineEmYMm(pSb, pOffset + YNT_BLOCO_DADOS_NFSE_TOP - 0.2f);
            // The key cell spans 153 mm from X 3 and is 7.7 mm tall, leaving the right side free
            // for the QR code.
            funcKvIdent(pSb, "Chave", NT_X_COL0_MM, pOffset + YNT_BLOCO_DADOS_NFSE_TOP, 153f, NT_ROW_H_CHAVE_MM, "CHAVE DE ACESSO DA NFS-E", funcChaveAcessoImpressao(pModel.Chave), FONT_VL_CAMPO);
            funcKvIdent(pSb, "NumNfse", NT_X_COL0_MM, pOffset + YNT_DADOS_LINHA1, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "NÚMERO DA NFS-e", pModel.NNFSe, FONT_VL_CAMPO);
            funcKvIdent(pSb, "Compet", NT_X_COL1_MM, pOffset + YNT_DADOS_LINHA1, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "COMPETÊNCIA DA NFS-e", funcFmtDtOnly(pModel.DCompet), FONT_VL_CAMPO);
            // Emission time shown is dhProc first, then the NFS-e dhEmi, then the DPS dhEmi.
            funcKvIdent(pSb, "DhNfse", NT_X_COL2_MM, pOffset + YNT_DADOS_LINHA1, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "DATA E HORA DA EMISSÃO DA NFS-E", funcFmtDt(funcDhEmiNfseExibicao(pModel)), FONT_VL_CAMPO);
            funcKvIdent(pSb, "NumDps", NT_X_COL0_MM, pOffset + YNT_DADOS_LINHA2, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "NÚMERO DA DPS", pModel.NDPS, FONT_VL_CAMPO);
            funcKvIdent(pSb, "SerDps", NT_X_COL1_MM, pOffset + YNT_DADOS_LINHA2, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "SÉRIE DA DPS", pModel.Serie, FONT_VL_CAMPO);
            funcKvIdent(pSb, "DhDps", NT_X_COL2_MM, pOffset + YNT_DADOS_LINHA2, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "DATA E HORA DA EMISSÃO DA DPS", funcFmtDt(pModel.DhEmi), FONT_VL_CAMPO);
            float varDatasBdY = pOffset + YNT_DADOS_LINHA3;
            // Gray background behind the emitter cell, 51.1 mm wide, one column pitch.
            funcBox(pSb, "EmitNfseBg", NT_X_COL0_MM, varDatasBdY, 51.1f, NT_ROW_H_IDENT_MM, FILL_NT_CINZA_5, "None");
            funcKvIdent(pSb, "EmitNfse", NT_X_COL0_MM, varDatasBdY, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "EMITENTE DA NFS-e", funcDescTpEmit(pModel), FONT_VL_CAMPO);
            // The situation text prefers xMotivo; a cStat replaced by the event lookup shows here
            // only when xMotivo is empty.
            funcKvIdent(pSb, "Situ", NT_X_COL1_MM, pOffset + YNT_DADOS_LINHA3, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "SITUAÇÃO DA NFS-e", funcDescSituacao(pModel), FONT_VL_CAMPO);
            funcKvIdent(pSb, "Final", NT_X_COL2_MM, pOffset + YNT_DADOS_LINHA3, NT_COL_W_MM, NT_ROW_H_IDENT_MM, "FINALIDADE", funcDescFinNFSe(pModel.FinNFSe), FONT_VL_CAMPO);
            // The QR text is the public query address with the digit-only key appended.
            string varUrlConsulta = string.Format(
                CultureInfo.InvariantCulture,
                "https://www.nfse.gov.br/ConsultaPublica/?tpc=1&chave={0}",
                funcChaveAcessoImpressao(pModel.Chave));
            // Square QR at physical X 175.8 mm (174.8 plus the 1 mm grid shift), 15.2 mm per side;
            // AllowExpressions false keeps FastReport from evaluating bracketed text.
            pSb.AppendFormat(
                CultureInfo.InvariantCulture,
                "      <BarcodeObject Name=\"QrNfse\" Left=\"{0}\" Top=\"{1}\" Width=\"{2}\" Height=\"{2}\" Text=\"{3}\" AutoSize=\"false\" ShowText=\"false\" AllowExpressions=\"false\" Border.Lines=\"None\" Border.Width=\"0\" Barcode=\"QR Code\"/>\r\n",
                funcFmt(funcMm(funcXmPhys(NT_QR_LEFT_MM))),
                funcFmt(funcMm(pOffset + YNT_QR_TOP)),
                funcFmt(funcMm(NT_QR_SIZE_MM)),
                funcEsc(varUrlConsulta));
            const string varTextoConsulta = "A autenticidade desta NFS-e pode ser verificadapela leitura deste código QR oupela consulta da chave de acesso no portal nacional da NFS-e";
            float varQrLegY = pOffset + YNT_QR_LEG_TOP;
            // Space for the legend down to the prestador rule: (43.4 − 0.2) − 33.6 − 0.25 = 9.35
            // mm, independent of the offset.
            float varQrLegPermitido = (pOffset + YNT_PRESTADOR_TOP - NT_HDR_BOTTOM_LINE_GAP_MM) - varQrLegY - 0.25f;
            // The legend height is the allowed space capped at 9.6 mm and never below 6.8 mm; here
            // it is 9.35 mm.
            float varQrLegH = System.Math.Max(NT_QR_LEG_H_MM, System.Math.Min(varQrLegPermitido, 9.6f));
            funcText(pSb, "QrLeg", NT_QR_LEG_LEFT_MM, varQrLegY, NT_QR_LEG_W_MM, varQrLegH, funcEsc(varTextoConsulta), FONT_HDR_AMB, "Left", "Top", true, null, "4, 0, 4, 2", true);
            // Closing rule just above the prestador block, also without skew.
            funcHLineEmYMm(pSb, pOffset + YNT_PRESTADOR_TOP - 0.2f);
        }

        /// <summary>
        /// Draws four rows: title and document data, name and location, address and e-mail, then
        /// Simples Nacional data; only the address row can change the skew.
        /// </summary>
        private static void funcRenderBlocoPrestador(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            // The title fills column 0 of the first row, so that row's fields start at column 1.
            funcTituloBloco(pSb, "PRESTADOR / FORNECEDOR", funcNtYb(pOffset, YNT_PRESTADOR_TOP, pSkewMm));
            funcKv(pSb, "PrCnpj", NT_X_COL1_MM, funcNtYb(pOffset, YNT_PRESTADOR_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "CNPJ / CPF / NIF", clsFunction.funcFormatDoc(pModel.PrestCNPJ), null);
            funcKv(pSb, "PrIm", NT_X_COL2_MM, funcNtYb(pOffset, YNT_PRESTADOR_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Indicador Municipal (Inscrição)", funcOrDash(pModel.PrestIM), null);
            funcKv(pSb, "PrFone", NT_X_COL3_MM, funcNtYb(pOffset, YNT_PRESTADOR_TOP, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Telefone", funcFmtTel(pModel.PrestFone), null);
            // Names are cut at 80 characters, 77 plus "...".
            funcKv(pSb, "PrNome", NT_X_COL0_MM, funcNtYb(pOffset, YNT_PRESTADOR_L2, pSkewMm), NT_COL_LARGE_W_MM, NT_ROW_H_MM, "Nome / Nome Empresarial", funcAbreviar(pModel.PrestNome, 80), null);
            funcKv(pSb, "PrMun", NT_X_COL2_MM, funcNtYb(pOffset, YNT_PRESTADOR_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Município / Sigla UF", funcMontarMunicipioParticipante(pModel.PrestXCidade, pModel.PrestCMun, pModel.PrestXEstProvReg), null);
            funcKv(pSb, "PrIbgeCep", NT_X_COL3_MM, funcNtYb(pOffset, YNT_PRESTADOR_L2, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Código IBGE / CEP", funcMontarIbgeCepPrestador(pModel), null);
            // The address can take two lines; the helper lowers the skew by the extra height so
            // the fourth row moves down.
            funcKvLinhaEnderecoEmail(pSb, "Pr", funcNtYb(pOffset, YNT_PRESTADOR_L3, pSkewMm), NT_COL_LARGE_W_MM, NT_X_COL2_MM, NT_COL_LARGE_LAST_W_MM, funcMontarEndereco(pModel.PrestXLgr, pModel.PrestNro, pModel.PrestXCpl, pModel.PrestXBairro), pModel.PrestEmail, ref pSkewMm);
            // Evaluated after the address call, so this row already uses the updated skew.
            funcKv(pSb, "PrSimp", NT_X_COL0_MM, funcNtYb(pOffset, YNT_PRESTADOR_L4, pSkewMm), NT_COL_LARGE_W_MM, NT_ROW_H_MM, "Simples Nacional na Data de Competência", funcDescOpSimpNac(pModel.OpSimpNac), null);
            funcKv(pSb, "PrRegSN", NT_X_COL2_MM, funcNtYb(pOffset, YNT_PRESTADOR_L4, pSkewMm), NT_COL_LARGE_LAST_W_MM, NT_ROW_H_MM, "Regime de Apuração Tributária pelo SN", funcFmtRegApTribSn(pModel.RegApTribSN), null);
            // Closing rule placed 0.2 mm above the tomador top, shifted by the current skew.
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_TOMADOR_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Draws the tomador fields, or a single centered band when neither document nor name
        /// exists.
        /// </summary>
        private static void funcRenderBlocoTomador(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            // Without document and name the whole block collapses; the band helper adds the unused
            // height to the skew and the block ends.
            if (clsFunction.IsEmpty(pModel.TomaCNPJ) && clsFunction.IsEmpty(pModel.TomaNome))
            {
                float varYTom = funcNtYb(pOffset, YNT_TOMADOR_TOP, pSkewMm);
                // The nominal divider is computed with the skew before the band raises it, so the
                // shortfall measures only this block.
                funcFecharFaixaResumoNt(pSb, varYTom, "TOMADOR/ADQUIRENTE DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e", funcNtYb(pOffset, YNT_DESTIN_TOP - 0.2f, pSkewMm), ref pSkewMm);
                return;
            }
            funcTituloBloco(pSb, "TOMADOR / ADQUIRENTE", funcNtYb(pOffset, YNT_TOMADOR_TOP, pSkewMm));
            funcKv(pSb, "ToCnpj", NT_X_COL1_MM, funcNtYb(pOffset, YNT_TOMADOR_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "CNPJ / CPF / NIF", clsFunction.funcFormatDoc(pModel.TomaCNPJ), null);
            funcKv(pSb, "ToIm", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TOMADOR_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Indicador Municipal (Inscrição)", funcOrDash(pModel.TomaIM), null);
            funcKv(pSb, "ToFone", NT_X_COL3_MM, funcNtYb(pOffset, YNT_TOMADOR_TOP, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Telefone", funcFmtTel(pModel.TomaFone), null);
            funcKv(pSb, "ToNome", NT_X_COL0_MM, funcNtYb(pOffset, YNT_TOMADOR_L2, pSkewMm), NT_COL_LARGE_W_MM, NT_ROW_H_MM, "Nome / Nome Empresarial", funcAbreviar(pModel.TomaNome, 80), null);
            funcKv(pSb, "ToMun", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TOMADOR_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Município / Sigla UF", funcMontarMunicipioParticipante(pModel.TomaXCidade, pModel.TomaCMun, pModel.TomaXEstProvReg), null);
            funcKv(pSb, "ToIbgeCep", NT_X_COL3_MM, funcNtYb(pOffset, YNT_TOMADOR_L2, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Código IBGE / CEP", funcMontarIbgeCepTomador(pModel), null);
            // Address row with the same growth rule as the prestador.
            funcKvLinhaEnderecoEmail(pSb, "To", funcNtYb(pOffset, YNT_TOMADOR_L3, pSkewMm), NT_COL_LARGE_W_MM, NT_X_COL2_MM, NT_COL_LARGE_LAST_W_MM, funcMontarEndereco(pModel.TomaXLgr, pModel.TomaNro, pModel.TomaXCpl, pModel.TomaXBairro), pModel.TomaEmail, ref pSkewMm);
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_DESTIN_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Chooses among three summary bands and the full destinatário block.
        /// </summary>
        private static void funcRenderBlocoDestinatario(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            // The first check is about the tomador, not the destinatário: without a tomador the
            // destinatário is also reported as not identified.
            if (!funcTomadorOperacaoIdentificado(pModel))
            {
                float varYGap = funcNtYb(pOffset, YNT_DESTIN_TOP, pSkewMm);
                funcFecharFaixaResumoNt(pSb, varYGap, "DESTINATÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e", funcNtYb(pOffset, YNT_INTERM_TOP - 0.2f, pSkewMm), ref pSkewMm);
                return;
            }
            // indDest "0" means the destinatário is the tomador, so only a band is drawn.
            if (clsFunction.IsEqual(pModel.IndDest, "0", true))
            {
                float varYProprio = funcNtYb(pOffset, YNT_DESTIN_TOP, pSkewMm);
                funcFecharFaixaResumoNt(pSb, varYProprio, "O DESTINATÁRIO É O PRÓPRIO TOMADOR/ADQUIRENTE DA OPERAÇÃO", funcNtYb(pOffset, YNT_INTERM_TOP - 0.2f, pSkewMm), ref pSkewMm);
                return;
            }
            // Without destinatário document and name the same "not identified" band is drawn.
            if (!funcDestOperacaoIdentificado(pModel))
            {
                float varYNi = funcNtYb(pOffset, YNT_DESTIN_TOP, pSkewMm);
                funcFecharFaixaResumoNt(pSb, varYNi, "DESTINATÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e", funcNtYb(pOffset, YNT_INTERM_TOP - 0.2f, pSkewMm), ref pSkewMm);
                return;
            }
            funcTituloBloco(pSb, "DESTINATÁRIO DA OPERAÇÃO", funcNtYb(pOffset, YNT_DESTIN_TOP, pSkewMm));
            funcKv(pSb, "DsCnpj", NT_X_COL1_MM, funcNtYb(pOffset, YNT_DESTIN_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "CNPJ / CPF / NIF", clsFunction.funcFormatDoc(pModel.DestCNPJ), null);
            funcKv(pSb, "DsIm", NT_X_COL2_MM, funcNtYb(pOffset, YNT_DESTIN_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Indicador Municipal (Inscrição)", funcOrDash(pModel.DestIM), null);
            funcKv(pSb, "DsFone", NT_X_COL3_MM, funcNtYb(pOffset, YNT_DESTIN_TOP, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Telefone", funcFmtTel(pModel.DestFone), null);
            funcKv(pSb, "DsNome", NT_X_COL0_MM, funcNtYb(pOffset, YNT_DESTIN_L2, pSkewMm), NT_COL_LARGE_W_MM, NT_ROW_H_MM, "Nome / Nome Empresarial", funcAbreviar(pModel.DestNome, 80), null);
            funcKv(pSb, "DsMun", NT_X_COL2_MM, funcNtYb(pOffset, YNT_DESTIN_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Município / Sigla UF", funcMontarMunicipioParticipante(pModel.DestXCidade, pModel.DestCMun, pModel.DestXEstProvReg), null);
            // IBGE code and CEP, or the foreign postal code when both national values are empty.
            funcKv(pSb, "DsIbgeCep", NT_X_COL3_MM, funcNtYb(pOffset, YNT_DESTIN_L2, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Código IBGE / CEP", funcMontarIbgeCepEndParticipante(pModel.DestCMun, pModel.DestCEP, pModel.DestCEndPost), null);
            funcKvLinhaEnderecoEmail(pSb, "Ds", funcNtYb(pOffset, YNT_DESTIN_L3, pSkewMm), NT_COL_LARGE_W_MM, NT_X_COL2_MM, NT_COL_LARGE_LAST_W_MM, funcMontarEndereco(pModel.DestXLgr, pModel.DestNro, pModel.DestXCpl, pModel.DestXBairro), pModel.DestEmail, ref pSkewMm);
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_INTERM_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Same layout as the tomador block, collapsing when the intermediário has neither document
        /// nor name.
        /// </summary>
        private static void funcRenderBlocoIntermediario(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            if (clsFunction.IsEmpty(pModel.InterCNPJ) && clsFunction.IsEmpty(pModel.InterNome))
            {
                float varYInt = funcNtYb(pOffset, YNT_INTERM_TOP, pSkewMm);
                funcFecharFaixaResumoNt(pSb, varYInt, "INTERMEDIÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e", funcNtYb(pOffset, YNT_SERV_TOP - 0.2f, pSkewMm), ref pSkewMm);
                return;
            }
            funcTituloBloco(pSb, "INTERMEDIÁRIO DA OPERAÇÃO", funcNtYb(pOffset, YNT_INTERM_TOP, pSkewMm));
            funcKv(pSb, "InCnpj", NT_X_COL1_MM, funcNtYb(pOffset, YNT_INTERM_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "CNPJ / CPF / NIF", clsFunction.funcFormatDoc(pModel.InterCNPJ), null);
            funcKv(pSb, "InIm", NT_X_COL2_MM, funcNtYb(pOffset, YNT_INTERM_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Indicador Municipal (Inscrição)", funcOrDash(pModel.InterIM), null);
            funcKv(pSb, "InFone", NT_X_COL3_MM, funcNtYb(pOffset, YNT_INTERM_TOP, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Telefone", funcFmtTel(pModel.InterFone), null);
            funcKv(pSb, "InNome", NT_X_COL0_MM, funcNtYb(pOffset, YNT_INTERM_L2, pSkewMm), NT_COL_LARGE_W_MM, NT_ROW_H_MM, "Nome / Nome Empresarial", funcAbreviar(pModel.InterNome, 80), null);
            funcKv(pSb, "InMun", NT_X_COL2_MM, funcNtYb(pOffset, YNT_INTERM_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Município / Sigla UF", funcMontarMunicipioParticipante(pModel.InterXCidade, pModel.InterCMun, pModel.InterXEstProvReg), null);
            funcKv(pSb, "InIbgeCep", NT_X_COL3_MM, funcNtYb(pOffset, YNT_INTERM_L2, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Código IBGE / CEP", funcMontarIbgeCepEndParticipante(pModel.InterCMun, pModel.InterCEP, pModel.InterCEndPost), null);
            funcKvLinhaEnderecoEmail(pSb, "In", funcNtYb(pOffset, YNT_INTERM_L3, pSkewMm), NT_COL_LARGE_W_MM, NT_X_COL2_MM, NT_COL_LARGE_LAST_W_MM, funcMontarEndereco(pModel.InterXLgr, pModel.InterNro, pModel.InterXCpl, pModel.InterXBairro), pModel.InterEmail, ref pSkewMm);
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_SERV_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Draws the service codes, a short tax description line and the free service description,
        /// which may push the following blocks down.
        /// </summary>
        private static void funcRenderBlocoServico(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            funcTituloBloco(pSb, "SERVIÇO PRESTADO", funcNtYb(pOffset, YNT_SERV_TOP, pSkewMm));
            funcKv(pSb, "SvTrib", NT_X_COL1_MM, funcNtYb(pOffset, YNT_SERV_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Código de Tributação Nacional / Municipal", funcMontarCodTribNacMun(pModel), null);
            funcKv(pSb, "SvNbs", NT_X_COL2_MM, funcNtYb(pOffset, YNT_SERV_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Código da NBS", funcOrDash(pModel.CNBS), null);
            funcKv(pSb, "SvLoc", NT_X_COL3_MM, funcNtYb(pOffset, YNT_SERV_TOP, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Local da Prestação / Sigla UF / País", funcMontarLocPaisPrest(pModel), null);
            // Short description line, 198 mm wide and 3.8 mm tall, cut at 170 characters.
            funcText(pSb, "SvDescTrib", NT_X_COL0_MM, funcNtYb(pOffset, YNT_SERV_DESC_TRIB, pSkewMm), 198f, NT_ROW_H_DESC_TR_MM, funcEsc(funcAbreviar(funcMontarDescTribServico(pModel), 170)), FONT_VL_CAMPO, "Left", "Top", true, null, null, false);
            float varYSv = funcNtYb(pOffset, YNT_SERV_DESC, pSkewMm);
            // Nominal rule position for the next block, including the current skew.
            float varYTrMNominal = funcNtYb(pOffset, YNT_TRIBM_TOP - 0.2f, pSkewMm);
            float varDescSvW = 198f;
            // Space for the description under its label. Example: 144.1 − 137.9 − 3.2 − 0.12 =
            // 2.88 mm, never less than 2.5 mm.
            float varHGapSv = varYTrMNominal - (varYSv + NT_ROW_H_RESUMO_NT_MIN_MM) - 0.12f;
            if (varHGapSv < 2.5f)
                varHGapSv = 2.5f;
            // The description is cut at 1297 characters, 1294 plus "...", and "-" stands in for an
            // empty one.
            string varDescSvSan = funcAbreviar(funcOrDash(pModel.XDescServ), 1297);
            // Estimated wrapped height, never below the available space. Example: 300 characters
            // at 92 per line give 4 lines, 4 × 3.15 + 0.08 = 12.68 mm.
            float varDescSvVmm = funcCalcAlturaTextoWrapMm(varDescSvSan, varDescSvW, varHGapSv);
            float varShortSv = varDescSvVmm - varHGapSv;
            // The excess over the available space lowers the skew. Example: 12.68 − 2.88 = 9.8 mm
            // moves every later block down by 9.8 mm.
            if (varShortSv > 0.01f)
                pSkewMm -= varShortSv;
            funcText(pSb, "SvDescL", NT_X_COL0_MM, varYSv, varDescSvW, NT_ROW_H_RESUMO_NT_MIN_MM, funcEsc("Descrição do Serviço"), FONT_LB_CAMPO, "Left", "Top", false, null, null, false);
            // The value box gets the estimated height and CanGrow, so FastReport can still enlarge
            // it if the estimate is short.
            funcText(pSb, "SvDescV", NT_X_COL0_MM, varYSv + NT_ROW_H_RESUMO_NT_MIN_MM, varDescSvW, varDescSvVmm, funcEsc(varDescSvSan), FONT_VL_CAMPO, "Left", "Top", true, null, null, true);
            // This rule already uses the lowered skew, so it sits under the grown description.
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_TRIBM_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Draws four rows of ISSQN data, or a band when tribISSQN is empty.
        /// </summary>
        private static void funcRenderBlocoTribMunicipal(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            if (clsFunction.IsEmpty(pModel.TribISSQN))
            {
                float varYTm = funcNtYb(pOffset, YNT_TRIBM_TOP, pSkewMm);
                funcFecharFaixaResumoNt(pSb, varYTm, "TRIBUTAÇÃO MUNICIPAL (ISSQN) - OPERAÇÃO NÃO SUJEITA AO ISSQN", funcNtYb(pOffset, YNT_TRIBF_TOP - 0.2f, pSkewMm), ref pSkewMm);
                return;
            }
            funcTituloBloco(pSb, "TRIBUTAÇÃO MUNICIPAL (ISSQN)", funcNtYb(pOffset, YNT_TRIBM_TOP, pSkewMm));
            funcKv(pSb, "TmTrib", NT_X_COL1_MM, funcNtYb(pOffset, YNT_TRIBM_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Tipo de Tributação do ISSQN", funcDescTribISSQN(pModel.TribISSQN), null);
            // Incidence cell spans the two right columns, 98.7 mm wide.
            funcKv(pSb, "TmMunInc", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TRIBM_TOP, pSkewMm), NT_COL_LARGE_LAST_W_MM, NT_ROW_H_MM, "Município / Sigla UF / País da Incidência do ISSQN", funcMontarIncidenciaIssqnMunUfPais(pModel), null);
            funcKv(pSb, "TmRegEsp", NT_X_COL0_MM, funcNtYb(pOffset, YNT_TRIBM_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Regime Especial de Tributação do ISSQN", funcDescRegEspTrib(pModel.RegEspTrib), null);
            funcKv(pSb, "TmImun", NT_X_COL1_MM, funcNtYb(pOffset, YNT_TRIBM_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Tipo de Imunidade do ISSQN", funcOrDash(pModel.TpImunidade), null);
            funcKv(pSb, "TmSusp", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TRIBM_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Suspensão da Exigibilidade do ISSQN", funcDescTpSusp(pModel.TpSusp), null);
            funcKv(pSb, "TmProc", NT_X_COL3_MM, funcNtYb(pOffset, YNT_TRIBM_L2, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Número Processo Suspensão", funcOrDash(pModel.NProcesso), null);
            // Benefit codes made of one digit are decoded; longer text prints as it stands.
            funcKv(pSb, "TmBM", NT_X_COL0_MM, funcNtYb(pOffset, YNT_TRIBM_L3, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Benefício Municipal", funcMontarExibicaoBeneficioMunicipal(pModel), null);
            funcKv(pSb, "TmCBM", NT_X_COL1_MM, funcNtYb(pOffset, YNT_TRIBM_L3, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Cálculo do BM", funcOrDash(pModel.TribMunCalcBM), null);
            // Money cells print "-" for empty, unparseable-free zero values; see funcMoney.
            funcKv(pSb, "TmDed", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TRIBM_L3, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Total Deduções/Reduções", funcMoney(pModel.VDedRed), null);
            funcKv(pSb, "TmDescInc", NT_X_COL3_MM, funcNtYb(pOffset, YNT_TRIBM_L3, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Desconto Incondicionado", funcMoney(pModel.VDesIncond), null);
            funcKv(pSb, "TmBc", NT_X_COL0_MM, funcNtYb(pOffset, YNT_TRIBM_L4, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "BC ISSQN", funcMoney(pModel.VBC), null);
            funcKv(pSb, "TmAliq", NT_X_COL1_MM, funcNtYb(pOffset, YNT_TRIBM_L4, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Alíquota Aplicada", funcPct(pModel.PAliqAplic), null);
            funcKv(pSb, "TmRet", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TRIBM_L4, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Retenção do ISSQN", funcDescRetISSQN(pModel.TpRetISSQN), null);
            funcKv(pSb, "TmIssApur", NT_X_COL3_MM, funcNtYb(pOffset, YNT_TRIBM_L4, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "ISSQN Apurado", funcMoney(pModel.VISSQN), null);
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_TRIBF_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Fixed two-row block; it never collapses and never changes the skew.
        /// </summary>
        private static void funcRenderBlocoTribFederal(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            funcTituloBloco(pSb, "TRIBUTAÇÃO FEDERAL (EXCETO CBS)", funcNtYb(pOffset, YNT_TRIBF_TOP, pSkewMm));
            funcKv(pSb, "TfIrrf", NT_X_COL1_MM, funcNtYb(pOffset, YNT_TRIBF_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "IRRF", funcMoney(pModel.VRetIRRF), null);
            funcKv(pSb, "TfCp", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TRIBF_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Contribuição Previdenciária - Retida", funcMoney(pModel.VRetCP), null);
            funcKv(pSb, "TfCs", NT_X_COL3_MM, funcNtYb(pOffset, YNT_TRIBF_TOP, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Contribuições Sociais - Retidas", funcMoney(pModel.VRetCSLL), null);
            funcKv(pSb, "TfPis", NT_X_COL0_MM, funcNtYb(pOffset, YNT_TRIBF_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "PIS - Débito Apuração Própria", funcMoney(pModel.VPis), null);
            funcKv(pSb, "TfCofins", NT_X_COL1_MM, funcNtYb(pOffset, YNT_TRIBF_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "COFINS - Débito Apuração Própria", funcMoney(pModel.VCofins), null);
            // Description of the retention type spans the two right columns.
            funcKv(pSb, "TfDescRet", NT_X_COL2_MM, funcNtYb(pOffset, YNT_TRIBF_L2, pSkewMm), NT_COL_LARGE_LAST_W_MM, NT_ROW_H_MM, "Descrição Contrib. Sociais - Retidas", funcDescRetPisCofins(pModel.TpRetPisCofins), null);
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_IBSCBS_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Fixed four-row IBS/CBS block; values fall back from the regular-taxation fields to the
        /// plain ones.
        /// </summary>
        private static void funcRenderBlocoIbsCbs(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            funcTituloBloco(pSb, "TRIBUTAÇÃO IBS / CBS", funcNtYb(pOffset, YNT_IBSCBS_TOP, pSkewMm));
            funcKv(pSb, "IbCst", NT_X_COL1_MM, funcNtYb(pOffset, YNT_IBSCBS_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "CST / cClassTrib", funcFmtCstClassTribPar(pModel), null);
            // Operation indicator and incidence municipality joined in one cell up to 120
            // characters.
            funcKv(pSb, "IbInd", NT_X_COL2_MM, funcNtYb(pOffset, YNT_IBSCBS_TOP, pSkewMm), NT_COL_LARGE_LAST_W_MM, NT_ROW_H_MM, "Indicador de Operação / Código IBGE Incidência / Município / UF", funcMontarIbsCbsIndicadorLinha(pModel), null);
            funcKv(pSb, "IbExcl", NT_X_COL0_MM, funcNtYb(pOffset, YNT_IBSCBS_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Exclusões e Reduções da Base de Cálculo", funcAbreviar(funcMontarIbsExclusaoRedBcLinha(pModel), 80), null);
            funcKv(pSb, "IbBc", NT_X_COL1_MM, funcNtYb(pOffset, YNT_IBSCBS_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Base de Cálculo Após Exclusões e Reduções", funcMoney(pModel.IbsCbsVBC), null);
            funcKv(pSb, "IbRedA", NT_X_COL2_MM, funcNtYb(pOffset, YNT_IBSCBS_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Red. Alíquota IBS / Red. Alíquota CBS", funcAbreviar(funcMontarRedAliqIbsCbsLinha(pModel), 80), null);
            // UF and municipal IBS rates as a pair, omitting whichever side is empty.
            funcKv(pSb, "IbAliq", NT_X_COL3_MM, funcNtYb(pOffset, YNT_IBSCBS_L2, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Alíquota - IBS UF / IBS Mun", funcFmtPctPar(pModel.IbsUfPIbs, pModel.IbsMunPIbs), null);
            // The regular-taxation rate is preferred; the plain effective rate is used only when
            // it is empty.
            funcKv(pSb, "IbEfetMun", NT_X_COL0_MM, funcNtYb(pOffset, YNT_IBSCBS_L3, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Alíq. Efetiva Municipal - IBS", funcPct(funcPreferNonEmpty(pModel.TribRegPAliqIbsMun, pModel.IbsMunPAliqEfet)), null);
            funcKv(pSb, "IbApMun", NT_X_COL1_MM, funcNtYb(pOffset, YNT_IBSCBS_L3, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Valor Apurado Municipal - IBS", funcMoney(funcPreferNonEmpty(pModel.TribRegVIbsMun, pModel.IbsMunVApur)), null);
            funcKv(pSb, "IbEfetUf", NT_X_COL2_MM, funcNtYb(pOffset, YNT_IBSCBS_L3, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Alíq. Efetiva Estadual - IBS", funcPct(funcPreferNonEmpty(pModel.TribRegPAliqIbsUf, pModel.IbsUfPAliqEfet)), null);
            funcKv(pSb, "IbApUf", NT_X_COL3_MM, funcNtYb(pOffset, YNT_IBSCBS_L3, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Valor Apurado Estadual - IBS", funcMoney(funcPreferNonEmpty(pModel.TribRegVIbsUf, pModel.IbsUfVApur)), null);
            funcKv(pSb, "IbTotIbs", NT_X_COL0_MM, funcNtYb(pOffset, YNT_IBSCBS_L4, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Valor Total Apurado - IBS", funcMoney(pModel.VIbsTotXml), null);
            funcKv(pSb, "IbAliqCbs", NT_X_COL1_MM, funcNtYb(pOffset, YNT_IBSCBS_L4, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Alíquota - CBS", funcPct(pModel.CbsPFed), null);
            funcKv(pSb, "IbEfetCbs", NT_X_COL2_MM, funcNtYb(pOffset, YNT_IBSCBS_L4, pSkewMm), NT_COL_W_MM, NT_ROW_H_MM, "Alíquota Efetiva - CBS", funcPct(funcPreferNonEmpty(pModel.TribRegPAliqCbs, pModel.CbsPAliqEfet)), null);
            funcKv(pSb, "IbTotCbs", NT_X_COL3_MM, funcNtYb(pOffset, YNT_IBSCBS_L4, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_MM, "Valor Total Apurado - CBS", funcMoney(pModel.VCbsTotXml), null);
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_VTOT_TOP - 0.2f, pSkewMm));
        }

        /// <summary>
        /// Two rows of totals using the taller 6.7 mm cell height.
        /// </summary>
        private static void funcRenderBlocoValorTotal(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            funcTituloBloco(pSb, "VALOR TOTAL DA NFS-e", funcNtYb(pOffset, YNT_VTOT_TOP, pSkewMm));
            funcKv(pSb, "VtServ", NT_X_COL1_MM, funcNtYb(pOffset, YNT_VTOT_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_IDENT_MM, "Valor da Operação / Serviço", funcMoney(pModel.VServ), null);
            funcKv(pSb, "VtDescInc", NT_X_COL2_MM, funcNtYb(pOffset, YNT_VTOT_TOP, pSkewMm), NT_COL_W_MM, NT_ROW_H_IDENT_MM, "Desconto Incondicionado", funcMoney(pModel.VDesIncond), null);
            funcKv(pSb, "VtDescCond", NT_X_COL3_MM, funcNtYb(pOffset, YNT_VTOT_TOP, pSkewMm), NT_COL_LAST_W_MM, NT_ROW_H_IDENT_MM, "Desconto Condicionado", funcMoney(pModel.VDesCond), null);
            funcKv(pSb, "VtTotRet", NT_X_COL0_MM, funcNtYb(pOffset, YNT_VTOT_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_IDENT_MM, "Total das Retenções (ISSQN / Federais)", funcMoney(pModel.VTotalRet), null);
            funcKv(pSb, "VtLiq", NT_X_COL1_MM, funcNtYb(pOffset, YNT_VTOT_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_IDENT_MM, "Valor Líquido da NFS-e", funcMoney(pModel.VLiq), null);
            // Sum of the IBS and CBS totals when both parse, otherwise whichever one is usable.
            funcKv(pSb, "VtIbsCbs", NT_X_COL2_MM, funcNtYb(pOffset, YNT_VTOT_L2, pSkewMm), NT_COL_W_MM, NT_ROW_H_IDENT_MM, "Total do IBS/CBS", funcMontarTotIbsCbsValorQuadro(pModel), null);
            // Last cell width: 204 − 156.2 − 3 = 44.8 mm.
            float varVtLiqIbsW = NT_USABLE_W_MM - NT_X_COL3_MM - NT_X_COL0_MM;
            // Gray background inset 0.5 mm from the cell's left edge and 44.3 mm wide.
            funcBox(pSb, "VtLiqIbsBg", NT_X_COL3_MM + 0.5f, funcNtYb(pOffset, YNT_VTOT_L2, pSkewMm), varVtLiqIbsW - 0.5f, NT_ROW_H_IDENT_MM, FILL_NT_CINZA_5, "None");
            funcKv(pSb, "VtLiqIbs", NT_X_COL3_MM, funcNtYb(pOffset, YNT_VTOT_L2, pSkewMm), varVtLiqIbsW, NT_ROW_H_IDENT_MM, "Valor Líquido da NFS-e + IBS/CBS", funcMontarValorLiquidoMaisIbsCbs(pModel), null);
            funcHLineEmYMm(pSb, funcNtYb(pOffset, YNT_INFCOMP_TOP - 0.2f, pSkewMm));
        }

        /// <summary>Quadro de Informações complementares (texto montado do XML, limitado a 2000 caracteres).</summary>
        private static void funcRenderBlocoInfCompl(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            funcTituloBloco(pSb, "INFORMAÇÕES COMPLEMENTARES", funcNtYb(pOffset, YNT_INFCOMP_TOP, pSkewMm));
            // Empty text prints a single "-".
            string varIc = clsFunction.IsEmpty(pModel.InfComplNt) ? "-" : pModel.InfComplNt;
            // Caps the printed text at 2000 characters.
            if (varIc.Length > 2000)
            {
                varIc = varIc.Substring(0, 2000);
            }

            float varYInf = funcNtYb(pOffset, YNT_INFCOMP_BODY, pSkewMm);
            // Offset and skew appear in both terms and cancel, so with these constants the height
            // is 281 − 230.5 − 13.5 = 37 mm; the two bounds hold it between 10 and 52 mm.
            float varCanG = funcNtYb(pOffset, YNT_CANHOTO_TOP, pSkewMm) - varYInf - 13.5f;
            if (varCanG < 10f)
            {
                varCanG = 10f;
            }

            if (varCanG > 52f)
            {
                varCanG = 52f;
            }

            // Justified, wrapped text with CanGrow, so FastReport may enlarge the box when the
            // text needs more room.
            funcText(pSb, "InfComp", NT_X_COL0_MM, varYInf, 198f, varCanG, funcEsc(varIc), FONT_VL_CAMPO, "Justify", "Top", true, null, null, true);
        }

        private static void funcRenderBlocoCanhotoAssinatura(StringBuilder pSb, clsNFSePdfNacionalModel pModel, float pOffset, ref float pSkewMm)
        {
            float varCy = funcNtYb(pOffset, YNT_CANHOTO_TOP, pSkewMm);
            funcHLineEmYMm(pSb, varCy - NT_HDR_ABOVE_LINE_MM);
            string varCanVal = funcMontarNumeroChaveCanhoto(pModel);
            funcKvIdent(pSb, "CnNvCh", NT_X_COL0_MM, varCy, 198f, NT_ROW_H_IDENT_MM, "Nº NFS-E / CHAVE NFS-E", varCanVal, FONT_VL_CAMPO);
            if (!clsFunction.IsEmpty(pModel.DigestValue))
            {
                float varDigY = varCy + NT_ROW_H_IDENT_MM + 0.25f;
                string varDig = pModel.DigestValue.Trim();
                if (varDig.Length > 100)
                {
                    varDig = varDig.Substring(0, 97) + "...";
                }

                funcText(pSb, "CnDigest", NT_X_COL0_MM, varDigY, 198f, 4.2f, funcEsc(string.Format(CultureInfo.InvariantCulture, "Digest Value: {0}", varDig)), FONT_HDR_AMB, "Left", "Top", true, null, null, false);
            }
        }

        /// <summary>cTribNac ou cod trib nacional do serviço (6 dígitos, PDF notas 1–2) + TabServMun quando informado.</summary>
        private static string funcMontarCodTribNacMun(clsNFSePdfNacionalModel pModel)
        {
            // Six-digit national codes are dotted by funcFmtCTrib; the municipal code is appended
            // after " / " only when present.
            string varN = funcFmtCTrib(pModel.CTribNac);
            string varM = clsFunction.funcGetValue(pModel.CTribMun, "");
            if (!clsFunction.IsEmpty(varM))
            {
                return string.Format("{0} / {1}", varN, varM);
            }

            return varN;
        }

        /// <summary>Município + UF + País (prestação / resultado do ISSQN), conforme PDF nota 3.</summary>
        private static string funcMontarLocPaisPrest(clsNFSePdfNacionalModel pModel)
        {
            // The UF is derived from the first two digits of the location code.
            string varMun = funcMontarMunicipio(pModel.XLocPrestacao, funcUFDeCMun(pModel.CLocPrestacao), pModel.CLocPrestacao);
            // An empty country code prints as "BR".
            string varPais = clsFunction.IsEmpty(pModel.CPaisPrestacao) ? "BR" : pModel.CPaisPrestacao.Trim();
            return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", varMun, varPais);
        }

        /// <summary>Código IBGE do município + CEP (prestador/tomador/intermediário em endereço nacional).</summary>
        private static string funcMontarIbgeCep(string pCMun, string pCEP)
        {
            // Empty municipality code prints "-"; the CEP is formatted separately.
            string varC = clsFunction.IsEmpty(pCMun) ? "-" : pCMun;
            string varCep = funcFmtCep(pCEP);
            return string.Format("{0} / {1}", varC, varCep);
        }

        /// <summary>IBGE + CEP do endNac (cMun/CEP); sem eles, o cEndPost do endExt.</summary>
        private static string funcMontarIbgeCepEndParticipante(string pCMun, string pCEP, string pCEndPost)
        {
            // National data wins when either the code or the CEP exists. Example: code present,
            // CEP empty gives "code / -".
            if (!clsFunction.IsEmpty(pCMun) || !clsFunction.IsEmpty(pCEP))
            {
                return funcMontarIbgeCep(pCMun, pCEP);
            }

            // Foreign address: "-" stands in for the IBGE code before the trimmed postal code.
            if (!clsFunction.IsEmpty(pCEndPost))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", "-", pCEndPost.Trim());
            }

            return "-";
        }

        /// <summary>Município / UF: em endNac o SPED traz só cMun (IBGE); em endExt, xCidade + xEstProvReg.</summary>
        private static string funcMontarMunicipioParticipante(string pXCidadeExt, string pCMunNac, string pXEstProvRegExt = null)
        {
            // A national code wins; the name comes from the built-in IBGE lookup and the UF from
            // the code prefix.
            if (!clsFunction.IsEmpty(pCMunNac))
            {
                return funcMontarMunicipio("", funcUFDeCMun(pCMunNac), pCMunNac);
            }

            // Foreign city with its region text as the second part, when present.
            if (!clsFunction.IsEmpty(pXCidadeExt))
            {
                string varUf = clsFunction.funcGetValue(pXEstProvRegExt, "");
                return funcMontarMunicipio(pXCidadeExt, varUf, "");
            }

            return "-";
        }

        /// <summary>Segunda linha do cabeçalho DANFSE: emitente da NFS-e (município + UF), conforme o XML.</summary>
        private static string funcMontarCabecalhoMunicipioUf(clsNFSePdfNacionalModel pModel)
        {
            // The emitter UF is appended only when present; with no municipality name the UF alone
            // is printed.
            string varMun = funcOrDash(pModel.XLocEmi);
            if (clsFunction.IsEmpty(pModel.EmitUF))
            {
                return varMun;
            }

            if (clsFunction.IsEqual(varMun, "-"))
            {
                return pModel.EmitUF.Trim();
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", varMun, pModel.EmitUF.Trim());
        }

        /// <summary>Código IBGE (7 dígitos) e CEP como NT (PDF nota 5); usa o mesmo endNac/endExt do XML.</summary>
        private static string funcMontarIbgeCepPrestador(clsNFSePdfNacionalModel pModel)
        {
            // Prestador and tomador reuse the generic IBGE/CEP rule with their own fields.
            return funcMontarIbgeCepEndParticipante(pModel.PrestCMun, pModel.PrestCEP, pModel.PrestCEndPost);
        }

        private static string funcMontarIbgeCepTomador(clsNFSePdfNacionalModel pModel)
        {
            return funcMontarIbgeCepEndParticipante(pModel.TomaCMun, pModel.TomaCEP, pModel.TomaCEndPost);
        }

        /// <summary>Município da incidência + UF + país ISSQN (PDF nota 8 / TabPaisSISS).</summary>
        private static string funcMontarIncidenciaIssqnMunUfPais(clsNFSePdfNacionalModel pModel)
        {
            // Same municipality rule as the service location, using the incidence fields.
            string varMun = funcMontarMunicipio(pModel.XLocIncid, funcUFDeCMun(pModel.CLocIncid), pModel.CLocIncid);
            string varPaisIss = clsFunction.IsEmpty(pModel.CPaisResultIss) ? "BR" : pModel.CPaisResultIss.Trim();
            // Without a known municipality only an explicit country code is printed; the "BR"
            // default is not shown on its own.
            if (clsFunction.IsEqual(varMun, "-"))
            {
                if (clsFunction.IsEmpty(pModel.CPaisResultIss))
                {
                    return "-";
                }

                return varPaisIss;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", varMun, varPaisIss);
        }

        /// <summary>PDF nota 22: número NFS-e + chave da NFS-e no recibo do sacado.</summary>
        private static string funcMontarNumeroChaveCanhoto(clsNFSePdfNacionalModel pModel)
        {
            string varN = clsFunction.funcGetValue(pModel.NNFSe, "");
            string varC = funcChaveAcessoImpressao(pModel.Chave);
            if (clsFunction.IsEmpty(varN) && clsFunction.IsEmpty(varC))
            {
                return "-";
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", funcOrDash(varN), funcOrDash(varC));
        }

        /// <summary>Valor total da NFS-e com IBS/CBS (totCIBS/vTotNF).</summary>
        private static string funcMontarValorLiquidoMaisIbsCbs(clsNFSePdfNacionalModel pModel)
        {
            // The value is shown only from vTotNF; no sum is computed here.
            if (!clsFunction.IsEmpty(pModel.VTotCibsNf))
            {
                return funcMoney(pModel.VTotCibsNf);
            }

            return "-";
        }

        /// <summary>TabBenefMun: tpBM numérico (leiaute 1.01) quando <c>valores/tpBM</c>.</summary>
        private static string funcMontarExibicaoBeneficioMunicipal(clsNFSePdfNacionalModel pModel)
        {
            // Null becomes an empty string and prints "-".
            string varV = clsFunction.funcGetValue(pModel.TribMunBenefMun, "");
            if (clsFunction.IsEmpty(varV))
            {
                return "-";
            }

            // Only a single digit is decoded; "12" or a benefit name prints as it stands.
            if (varV.Length == 1 && char.IsDigit(varV[0]))
            {
                return funcDescTpBM(varV);
            }

            return varV;
        }

        /// <summary>1=Isenção; 2, 3 e 4: referência ao leiaute RTC.</summary>
        private static string funcDescTpBM(string pV)
        {
            // "1" prints "Isenção"; "2" to "4" print the code with a layout note; other values
            // print as they are.
            if (clsFunction.IsEqual(pV, "1", true))
            {
                return "Isenção";
            }

            if (clsFunction.IsEqual(pV, "2", true) || clsFunction.IsEqual(pV, "3", true) || clsFunction.IsEqual(pV, "4", true))
            {
                return string.Format(CultureInfo.InvariantCulture, "tpBM {0} (conforme leiaute RTC)", pV.Trim());
            }

            return funcOrDash(pV);
        }

        /// <summary>Somente os dígitos da chave da NFS-e, limitados a 50.</summary>
        private static string funcChaveAcessoImpressao(string pChave)
        {
            if (clsFunction.IsEmpty(pChave))
            {
                return string.Empty;
            }

            // Keeps only the digits of the key, so letters or separators never reach the print or
            // the QR text.
            string varOnlyDig = Regex.Replace(pChave, "[^0-9]", string.Empty);
            if (varOnlyDig.Length <= 50)
            {
                return varOnlyDig;
            }

            // Keys longer than 50 digits are cut to their first 50.
            return varOnlyDig.Substring(0, 50);
        }

        /// <summary>
        /// The three helpers below read one child under a fixed two-level parent path for the value
        /// fallbacks in funcMontarModelo.
        /// </summary>
        private string funcGetValoresDescCondIncond(XmlDocument pDoc, string pChild)
        {
            return _clsHelper.GetChildren(pDoc, "valores", "vDescCondIncond", pChild);
        }

        private string funcGetValoresInfNfse(XmlDocument pDoc, string pChild)
        {
            return _clsHelper.GetChildren(pDoc, "infNFSe", "valores", pChild);
        }

        private string funcGetIbscbsValores(XmlDocument pDoc, string pChild)
        {
            return _clsHelper.GetChildren(pDoc, "IBSCBS", "valores", pChild);
        }

        /// <summary>Destinatário: IBSCBS/dest/* (SPED NT 2025.002) ou dest/* de outro layout.</summary>
        private string funcGetDestCampo(XmlDocument pDoc, string pChild)
        {
            // The IBSCBS/dest path is tried first; a plain dest element is used only when it gives
            // nothing.
            string varV = funcGetIbscbsDestCampo(pDoc, pChild);
            if (!clsFunction.IsEmpty(varV))
            {
                return varV;
            }

            return _clsHelper.Get(pDoc, "dest", pChild);
        }

        /// <summary>CPF/CNPJ/NIF etc. em IBSCBS/dest, percorrendo os elementos <c>IBSCBS</c> (primeira ocorrência preenchida).</summary>
        private string funcGetIbscbsDestCampo(XmlDocument pDoc, string pChild)
        {
            try
            {
                // A null document yields an empty string.
                if (pDoc == null)
                {
                    return string.Empty;
                }

                // Walks every IBSCBS element in document order and returns the first non-empty
                // value found under its dest.
                using (XmlNodeList varIbscbsList = pDoc.GetElementsByTagName("IBSCBS"))
                {
                    for (int varI = 0; varI < varIbscbsList.Count; varI++)
                    {
                        XmlElement varIbscbs = varIbscbsList[varI] as XmlElement;
                        if (varIbscbs != null)
                        {
                            string varV = _clsHelper.Get(varIbscbs, "dest", pChild);
                            if (!clsFunction.IsEmpty(varV))
                            {
                                return varV;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>Endereço do destinatário: dest/end ou IBSCBS/dest/end .../* (evita falso positivo ao combinar .//dest//end e dest/end).</summary>
        private string funcGetDestEndCampo(XmlDocument pDoc, string pChild)
        {
            // Address parts come from an end element inside IBSCBS/dest first, then from the
            // dest/end path through the helper.
            string varV = funcGetDestEndIbscbsCampo(pDoc, pChild);
            if (!clsFunction.IsEmpty(varV))
            {
                return varV;
            }

            return _clsHelper.GetChildren(pDoc, "dest", "end", pChild);
        }

        /// <summary>Endereço de um bloco NAC/ext.: dest/endNac|endExt ou IBSCBS/dest/endNac|endExt.</summary>
        private string funcGetDestEndChild(XmlDocument pDoc, string pEndGroup, string pChild)
        {
            // National or foreign address group under IBSCBS/dest first, then the general
            // participant lookup for dest.
            string varV = funcGetDestEndIbscbsGrupo(pDoc, pEndGroup, pChild);
            if (!clsFunction.IsEmpty(varV))
            {
                return varV;
            }

            return funcGetParticipanteEndChild(pDoc, "dest", pEndGroup, pChild);
        }

        /// <summary>Elemento <c>end</c> válido: pai é <c>dest</c> e avô é <c>IBSCBS</c> (ignora outros usos de <c>dest</c>).</summary>
        private static bool funcEndIbscbsDest(XmlElement pEnd)
        {
            // Accepts only an end element whose parent node is named dest; anything else returns
            // false right away.
            if (pEnd == null || pEnd.ParentNode?.Name == null || !clsFunction.IsEqual(pEnd.ParentNode.Name, "dest", true))
            {
                return false;
            }

            XmlElement varParent = pEnd.ParentNode as XmlElement;
            // The dest must itself sit under an element named IBSCBS for the end to count.
            return varParent?.ParentNode != null && clsFunction.IsEqual(varParent.ParentNode.Name, "IBSCBS", true);
        }

        private string funcGetDestEndIbscbsCampo(XmlDocument pDoc, string pChild)
        {
            try
            {
                if (pDoc == null)
                {
                    return string.Empty;
                }

                // Scans every end element in the document but only reads those accepted by
                // funcEndIbscbsDest.
                using (XmlNodeList varList = pDoc.GetElementsByTagName("end"))
                {
                    for (int varI = 0; varI < varList.Count; varI++)
                    {
                        XmlElement varEnd = varList[varI] as XmlElement;
                        if (funcEndIbscbsDest(varEnd))
                        {
                            // Reads the child directly under the matched end element.
                            string varV = _clsHelper.Get(varEnd, "end", pChild);
                            if (!clsFunction.IsEmpty(varV))
                            {
                                return varV;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private string funcGetDestEndIbscbsGrupo(XmlDocument pDoc, string pEndGroup, string pChild)
        {
            try
            {
                if (pDoc == null)
                {
                    return string.Empty;
                }

                // Same scan as above, but reads the child inside an endNac or endExt group of the
                // matched end.
                using (XmlNodeList varList = pDoc.GetElementsByTagName("end"))
                {
                    for (int varI = 0; varI < varList.Count; varI++)
                    {
                        XmlElement varEnd = varList[varI] as XmlElement;
                        if (funcEndIbscbsDest(varEnd))
                        {
                            // The first matching end with a non-empty value wins; later ones are
                            // not read.
                            string varV = _clsHelper.Get(varEnd, pEndGroup, pChild);
                            if (!clsFunction.IsEmpty(varV))
                            {
                                return varV;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private string funcGetParticipanteEndChild(XmlDocument pDoc, string pParticipante, string pEndGroup, string pChild)
        {
            try
            {
                // A null document or any empty name argument returns an empty string before
                // scanning.
                if (pDoc == null || clsFunction.IsEmpty(pParticipante) || clsFunction.IsEmpty(pEndGroup) || clsFunction.IsEmpty(pChild))
                {
                    return string.Empty;
                }

                // Looks for an end whose parent has the participant's name, such as prest, toma or
                // interm.
                using (XmlNodeList varList = pDoc.GetElementsByTagName("end"))
                {
                    for (int varI = 0; varI < varList.Count; varI++)
                    {
                        XmlElement varEnd = varList[varI] as XmlElement;
                        if (varEnd != null)
                        {
                            // Only the direct parent is compared, so an end nested deeper under
                            // the participant is not matched here.
                            if (varEnd.ParentNode?.Name != null && clsFunction.IsEqual(varEnd.ParentNode.Name, pParticipante, true))
                            {
                                string varV = _clsHelper.Get(varEnd, pEndGroup, pChild);
                                if (!clsFunction.IsEmpty(varV))
                                {
                                    return varV;
                                }
                            }
                        }
                    }
                }

                // When no matching end gives a value, the helper's participant/group/child path is
                // the last attempt.
                return _clsHelper.GetChildren(pDoc, pParticipante, pEndGroup, pChild);
            }
            catch
            {
            }

            return string.Empty;
        }
      
        /// <summary>tpEmit=1 (prestador): completa o <c>prest</c> vazio com a pessoa e o endereço do emitente do XML.</summary>
        private static void funcAplicarPrestFallbackEmitQuandoTpEmit1(clsNFSePdfNacionalModel pModel)
        {
            // Nothing changes unless tpEmit is "1".
            if (!clsFunction.IsEqual(clsFunction.funcGetValue(pModel.TpEmit, ""), "1", true))
            {
                return;
            }

            // Each identity field is copied from the emitter only when the prestador field is
            // empty, so values from prest are never overwritten.
            if (clsFunction.IsEmpty(pModel.PrestCNPJ))
            {
                pModel.PrestCNPJ = pModel.EmitCNPJ;
            }

            if (clsFunction.IsEmpty(pModel.PrestNome))
            {
                pModel.PrestNome = pModel.EmitNome;
            }

            if (clsFunction.IsEmpty(pModel.PrestIM))
            {
                pModel.PrestIM = pModel.EmitIM;
            }

            if (clsFunction.IsEmpty(pModel.PrestFone))
            {
                pModel.PrestFone = pModel.EmitFone;
            }

            if (clsFunction.IsEmpty(pModel.PrestEmail))
            {
                pModel.PrestEmail = pModel.EmitEmail;
            }

            // If prest carried any address part, national or foreign, the address is left exactly
            // as read.
            if (funcPrestEnderecoInformado(pModel))
            {
                return;
            }

            // Otherwise the whole national address comes from the emitter, including CEP and
            // municipality code.
            pModel.PrestXLgr = pModel.EmitXLgr;
            pModel.PrestNro = pModel.EmitNro;
            pModel.PrestXCpl = pModel.EmitXCpl;
            pModel.PrestXBairro = pModel.EmitXBairro;
            pModel.PrestCEP = pModel.EmitCEP;
            pModel.PrestCMun = pModel.EmitCMun;
        }

        /// <summary>True se o bloco prest no XML trouxe alguma linha de endereço (nacional ou exterior).</summary>
        private static bool funcPrestEnderecoInformado(clsNFSePdfNacionalModel pModel)
        {
            // True when any one of the eight address fields is non-empty.
            return
                !clsFunction.IsEmpty(pModel.PrestXLgr) || !clsFunction.IsEmpty(pModel.PrestNro)
                || !clsFunction.IsEmpty(pModel.PrestXBairro) || !clsFunction.IsEmpty(pModel.PrestCEP)
                || !clsFunction.IsEmpty(pModel.PrestCMun) || !clsFunction.IsEmpty(pModel.PrestXCidade)
                || !clsFunction.IsEmpty(pModel.PrestCEndPost) || !clsFunction.IsEmpty(pModel.PrestXEstProvReg);
        }

        /// <summary>Prioriza dhProc (ADN) quando preenchido, depois dhEmi da NFS-e, `dhEmi` da DPS.</summary>
        private static string funcDhEmiNfseExibicao(clsNFSePdfNacionalModel pModel)
        {
            // Processing time first, then the NFS-e emission time, then the DPS emission time,
            // which may itself be empty.
            if (!clsFunction.IsEmpty(pModel.DhProc))
            {
                return pModel.DhProc;
            }

            if (!clsFunction.IsEmpty(pModel.DhEmiNFSe))
            {
                return pModel.DhEmiNFSe;
            }

            return pModel.DhEmi;
        }

        /// <summary>
        /// Codes 1 to 3 map to Prestador, Tomador and Intermediário.
        /// </summary>
        private static string funcDescTpEmit(clsNFSePdfNacionalModel pModel)
        {
            string varV = clsFunction.funcGetValue(pModel.TpEmit, "");
            if (clsFunction.IsEqual(varV, "1", true))
            {
                return "Prestador";
            }

            if (clsFunction.IsEqual(varV, "2", true))
            {
                return "Tomador";
            }

            if (clsFunction.IsEqual(varV, "3", true))
            {
                return "Intermediário";
            }

            // Any other non-empty code prints with its value.
            if (!clsFunction.IsEmpty(varV))
            {
                return string.Format(CultureInfo.InvariantCulture, "Emitente (código {0})", varV);
            }

            // With no code, a known prestador or emitter name still yields "Prestador"; otherwise
            // "-".
            if (!clsFunction.IsEmpty(pModel.PrestNome) || !clsFunction.IsEmpty(pModel.EmitNome))
            {
                return "Prestador";
            }

            return "-";
        }

        /// <summary>
        /// The reason text from the XML wins over any status code.
        /// </summary>
        private static string funcDescSituacao(clsNFSePdfNacionalModel pModel)
        {
            // Cut at 37 characters to fit the cell, 34 plus "...".
            if (!clsFunction.IsEmpty(pModel.XMotivo))
            {
                return funcAbreviar(pModel.XMotivo.Trim(), 37);
            }

            string varC = clsFunction.funcGetValue(pModel.CStat, "");
            if (clsFunction.IsEqual(varC, "100", true))
            {
                return "NFS-e autorizada";
            }

            if (clsFunction.IsEqual(varC, "101", true))
            {
                return "Cancelada";
            }

            // Statuses 110, 301 and 302 all print "Denegada".
            if (clsFunction.IsEqual(varC, "110", true) || clsFunction.IsEqual(varC, "301", true) || clsFunction.IsEqual(varC, "302", true))
            {
                return "Denegada";
            }

            if (clsFunction.IsEqual(varC, "128", true))
            {
                return "Processada com evento";
            }

            // Unknown codes print as "cStat" followed by the code.
            if (!clsFunction.IsEmpty(varC))
            {
                return string.Format("cStat {0}", varC);
            }

            return "-";
        }

        /// <summary>
        /// Purpose codes 0 to 3 map to text; other codes print as "Código" and the value.
        /// </summary>
        private static string funcDescFinNFSe(string pFin)
        {
            if (clsFunction.IsEmpty(pFin))
            {
                return "-";
            }

            if (clsFunction.IsEqual(pFin, "0", true))
            {
                return "NFS-e regular";
            }

            if (clsFunction.IsEqual(pFin, "1", true))
            {
                return "NFS-e complementar";
            }

            if (clsFunction.IsEqual(pFin, "2", true))
            {
                return "NFS-e de substituição";
            }

            if (clsFunction.IsEqual(pFin, "3", true))
            {
                return "NFS-e de ajuste";
            }

            return string.Format("Código {0}", pFin);
        }

        /// <summary>
        /// "1" and "2" map to text; other non-empty values print as they are.
        /// </summary>
        private static string funcDescAmbGer(string pAmbGer)
        {
            if (clsFunction.IsEmpty(pAmbGer))
            {
                return "-";
            }

            if (clsFunction.IsEqual(pAmbGer, "1", true))
            {
                return "Sistema Nacional (ADN)";
            }

            if (clsFunction.IsEqual(pAmbGer, "2", true))
            {
                return "Emissor municipal";
            }

            return pAmbGer;
        }

        /// <summary>
        /// "1" and "2" map to text; any other non-empty value prints unchanged and empty prints
        /// "-".
        /// </summary>
        private static string funcDescTpAmb(string pTpAmb)
        {
            if (clsFunction.IsEqual(pTpAmb, "1", true))
            {
                return "Produção";
            }

            if (clsFunction.IsEqual(pTpAmb, "2", true))
            {
                return "Homologação";
            }

            if (!clsFunction.IsEmpty(pTpAmb))
            {
                return pTpAmb;
            }

            return "-";
        }

        /// <summary>
        /// Codes 1 to 3 map to the option text; any other value, empty included, prints "-".
        /// </summary>
        private static string funcDescOpSimpNac(string pV)
        {
            if (clsFunction.IsEqual(pV, "1", true))
            {
                return "Não optante";
            }

            if (clsFunction.IsEqual(pV, "2", true))
            {
                return "Optante - MEI";
            }

            if (clsFunction.IsEqual(pV, "3", true))
            {
                return "Optante - ME/EPP";
            }

            return "-";
        }

        private static string funcFmtRegApTribSn(string pCode)
        {
            // The description comes from the clsDFeCodes lookup; an empty result prints "-" and a
            // long one is cut at 80 characters.
            string varD = new clsDFeCodes().funcGetRegApTribSN(pCode);
            if (clsFunction.IsEmpty(varD))
            {
                return "-";
            }

            return funcAbreviar(varD, 80);
        }

        /// <summary>
        /// Codes 1 to 4 map to text; anything else prints "-".
        /// </summary>
        private static string funcDescTribISSQN(string pV)
        {
            if (clsFunction.IsEqual(pV, "1", true))
            {
                return "Operação Tributável";
            }

            if (clsFunction.IsEqual(pV, "2", true))
            {
                return "Imunidade";
            }

            if (clsFunction.IsEqual(pV, "3", true))
            {
                return "Exportação de Serviço";
            }

            if (clsFunction.IsEqual(pV, "4", true))
            {
                return "Não Incidência";
            }

            return "-";
        }

        /// <summary>
        /// Codes 1 and 2 map to the suspension type; anything else prints "-".
        /// </summary>
        private static string funcDescTpSusp(string pV)
        {
            if (clsFunction.IsEqual(pV, "1", true))
            {
                return "Exigibilidade Suspensa por Decisão Judicial";
            }

            if (clsFunction.IsEqual(pV, "2", true))
            {
                return "Exigibilidade Suspensa por Processo Administrativo";
            }

            return "-";
        }

        /// <summary>
        /// "1" is not retained and "2" is retained; anything else prints "-".
        /// </summary>
        private static string funcDescRetISSQN(string pV)
        {
            if (clsFunction.IsEqual(pV, "1", true))
            {
                return "Não Retido";
            }

            if (clsFunction.IsEqual(pV, "2", true))
            {
                return "Retido";
            }

            return "-";
        }

        /// <summary>
        /// Codes 1 and 2 keep their number in the printed text.
        /// </summary>
        private static string funcDescRetPisCofins(string pV)
        {
            if (clsFunction.IsEqual(pV, "1", true))
            {
                return "1 - PIS/COFINS Retidos";
            }

            if (clsFunction.IsEqual(pV, "2", true))
            {
                return "2 - PIS/COFINS Não Retidos";
            }

            return "-";
        }

        /// <summary>
        /// Codes 0 to 6 map to the special regime name; anything else prints "-".
        /// </summary>
        private static string funcDescRegEspTrib(string pV)
        {
            if (clsFunction.IsEqual(pV, "0", true))
            {
                return "Nenhum";
            }

            if (clsFunction.IsEqual(pV, "1", true))
            {
                return "Ato Cooperado";
            }

            if (clsFunction.IsEqual(pV, "2", true))
            {
                return "Estimativa";
            }

            if (clsFunction.IsEqual(pV, "3", true))
            {
                return "Microempresa Municipal";
            }

            if (clsFunction.IsEqual(pV, "4", true))
            {
                return "Notário ou Registrador";
            }

            if (clsFunction.IsEqual(pV, "5", true))
            {
                return "Profissional Autônomo";
            }

            if (clsFunction.IsEqual(pV, "6", true))
            {
                return "Sociedade de Profissionais";
            }

            return "-";
        }

        /// <summary>
        /// Draws a block title as a gray cell over column 0 of the block's first row.
        /// </summary>
        private static void funcTituloBloco(StringBuilder pSb, string pTitulo, float pYTopMm)
        {
            // Width of one column pitch, matching the emitter background in the identification
            // block.
            float varW = 51.1f;
            funcBox(pSb, funcFrxId("BTbg"), NT_X_COL0_MM, pYTopMm, varW, NT_ROW_H_MM, FILL_NT_CINZA_5, "None");
            // Box and text get unique generated names, so repeated titles never clash inside the
            // FRX.
            funcText(pSb, funcFrxId("BTt"), funcXmPhys(NT_X_COL0_MM) + 0.5f, pYTopMm + 0.2f, System.Math.Max(1f, varW - 1f), NT_ROW_H_MM, funcEsc(pTitulo), FONT_BLOCO_TIT, "Left", "Center", true, null, null, false);
        }

        /// <summary>
        /// Draws a label above a value inside one cell, both as separate TextObjects named from
        /// pName with "L" and "V" appended.
        /// </summary>
        private static void funcKv(StringBuilder pSb, string pName, float pXMm, float pYMm, float pWMm, float pHMm, string pLabel, string pValor, string pValorPadding = null)
        {
            // Label height; the value starts right under it plus the inset.
            float varLabelH = 2.6f;
            // Blank padding is treated as none, which makes funcText use its default padding.
            string varPad = string.IsNullOrWhiteSpace(pValorPadding) ? null : pValorPadding;
            // Value height for a 6.3 mm row is 3.54 mm; a 9.06 mm address row gives 6.3 mm.
            float varVH = funcKvCalcValueHeightMm(pHMm, varLabelH);
            // X goes through funcXmPhys here and again inside funcText, so labels start 2.5 mm
            // right of the logical column: 1 + 0.5 + 1.
            funcText(pSb, pName + "L", funcXmPhys(pXMm) + 0.5f, pYMm + NT_KV_INSET_MM, System.Math.Max(1f, pWMm - 1f), varLabelH, funcEsc(pLabel), FONT_LB_CAMPO, "Left", "Top", false, null, varPad, false);
            // Empty values print "-"; the value text wraps inside the cell width minus 1 mm.
            funcText(pSb, pName + "V", funcXmPhys(pXMm) + 0.5f, pYMm + varLabelH + NT_KV_INSET_MM, System.Math.Max(1f, pWMm - 1f), varVH, funcEsc(funcOrDash(pValor)), FONT_VL_CAMPO, "Left", "Top", true, null, varPad, false);
        }

        /// <summary>Estimativa de altura do texto quebrado em linhas conforme a largura disponível.</summary>
        private static float funcCalcAlturaTextoWrapMm(string pTexto, float pLarguraMm, float pAlturaMinMm)
        {
            // Empty text or "-" needs no more than the given minimum.
            string varT = clsFunction.funcGetValue(pTexto, "");
            if (clsFunction.IsEmpty(varT) || clsFunction.IsEqual(varT, "-", true))
            {
                return pAlturaMinMm;
            }

            // Estimated characters per line from the width, never below 22. Example: 198 mm gives
            // floor(197 × 0.47) = 92.
            int varCpl = System.Math.Max(22, (int)System.Math.Floor(System.Math.Max(10f, pLarguraMm - 1f) * 0.47f));
            // Integer ceiling of length over characters per line. Example: 185 characters at 92
            // per line give 3 lines, 9.53 mm.
            float varV = ((varT.Length + varCpl - 1) / varCpl) * NT_ENDERECO_LINHA_H_MM + NT_KV_INSET_MM;
            return System.Math.Max(pAlturaMinMm, varV);
        }

        /// <summary>Altura do campo de endereço: uma linha quando cabe; duas apenas se o texto não couber na célula.</summary>
        private static float funcCalcAlturaLinhaEnderecoMm(string pEndereco, float pLarguraMm)
        {
            // Empty or "-" keeps the standard 6.3 mm row.
            string varEnd = clsFunction.funcGetValue(pEndereco, "");
            if (clsFunction.IsEmpty(varEnd) || clsFunction.IsEqual(varEnd, "-", true))
            {
                return NT_ROW_H_MM;
            }

            // Same width estimate as above. Example: 101.9 mm gives floor(100.9 × 0.47) = 47
            // characters per line.
            int varCharsPer = System.Math.Max(22, (int)System.Math.Floor(System.Math.Max(10f, pLarguraMm - 1f) * 0.47f));
            int varLines = (varEnd.Length + varCharsPer - 1) / varCharsPer;
            // Lines are capped at two, so the row never exceeds 9.06 mm.
            if (varLines > NT_ENDERECO_MAX_LINHAS)
            {
                varLines = NT_ENDERECO_MAX_LINHAS;
            }

            // Text that fits on one line keeps the standard row height.
            if (varLines <= 1)
            {
                return NT_ROW_H_MM;
            }

            float varLabelH = 2.6f;
            float varLh = varLines * NT_ENDERECO_LINHA_H_MM;
            // Two lines give 2.6 + 6.3 + 0.16 = 9.06 mm.
            return varLabelH + varLh + 0.16f;
        }

        /// <summary>
        /// Draws the address and e-mail cells side by side and reports extra address height through
        /// the skew.
        /// </summary>
        private static void funcKvLinhaEnderecoEmail(StringBuilder pSb, string pPrefixo, float pYMm, float pWMmEnd, float pXMmEmail, float pWMmEmail, string pEndereco, string pEmail, ref float pSkewMm)
        {
            // The address is cut at 80 characters before the height estimate, so the estimate
            // matches the printed text.
            string varEnd = funcAbreviar(funcOrDash(pEndereco), 80);
            // Example: a 60-character address at 47 per line needs 2 lines, so the row is 9.06 mm.
            float varHLinha = funcCalcAlturaLinhaEnderecoMm(varEnd, pWMmEnd);
            funcKv(pSb, pPrefixo + "End", NT_X_COL0_MM, pYMm, pWMmEnd, varHLinha, "Endereço", varEnd);
            // The e-mail cell keeps the standard height regardless of the address.
            funcKv(pSb, pPrefixo + "Email", pXMmEmail, pYMm, pWMmEmail, NT_ROW_H_MM, "E-mail", funcAbreviar(funcOrDash(pEmail), 80));
            // Extra height lowers the skew. Example: 9.06 − 6.3 = 2.76 mm moves all later rows
            // down by 2.76 mm.
            float varShortfall = varHLinha - NT_ROW_H_MM;
            if (varShortfall > 0.01f)
            {
                pSkewMm -= varShortfall;
            }
        }

        /// <summary>
        /// Identification variant of funcKv with a 3 mm bold label and a caller-chosen value font.
        /// </summary>
        private static void funcKvIdent(StringBuilder pSb, string pName, float pXMm, float pYMm, float pWMm, float pHMm, string pLabel, string pValor, string pValueFont)
        {
            // Taller label; a 6.7 mm cell leaves 6.7 − 3 − 0.16 = 3.54 mm for the value, and the
            // 7.7 mm key cell leaves 4.54 mm.
            float varLabelH = 3f;
            float varVH = funcKvCalcValueHeightMm(pHMm, varLabelH);
            funcText(pSb, pName + "L", funcXmPhys(pXMm) + 0.5f, pYMm + NT_KV_INSET_MM, System.Math.Max(1f, pWMm - 1f), varLabelH, funcEsc(pLabel), FONT_LB_IDENT, "Left", "Top", false, null, null, false);
            funcText(pSb, pName + "V", funcXmPhys(pXMm) + 0.5f, pYMm + varLabelH + NT_KV_INSET_MM, System.Math.Max(1f, pWMm - 1f), varVH, funcEsc(funcOrDash(pValor)), pValueFont, "Left", "Top", true, null, null, false);
        }

        /// <summary>Altura do valor no campo genérico. Pequena diferença em funcKvIdent.</summary>
        private static float funcKvCalcValueHeightMm(float pRowHMm, float pLabelHMm)
        {
            // Row height minus label and both insets, floored at 3.5 mm.
            float varVh = pRowHMm - pLabelHMm - NT_KV_INSET_MM * 2f;
            return System.Math.Max(NT_KV_VALUE_MIN_H_MM, varVh);
        }

        /// <summary>
        /// Full-width centered band used by collapsed blocks.
        /// </summary>
        private static void funcTextoBlocoVazio(StringBuilder pSb, float pYTopMm, string pTexto)
        {
            // Logical X 0 becomes physical X 1 mm; the band then spans the 204 mm usable width.
            float varX = funcXmPhys(0f);
            float varW = NT_USABLE_W_MM;
            funcText(pSb, funcFrxId("NtResTx"), varX, pYTopMm, varW, NT_ROW_H_RESUMO_NT_MIN_MM, funcEsc(pTexto), FONT_BLOCO_TIT, "Center", "Center", true, null, "4, 0, 4, 0", false);
        }

        /// <summary>
        /// A tomador counts as identified when either its document or its name exists.
        /// </summary>
        private static bool funcTomadorOperacaoIdentificado(clsNFSePdfNacionalModel pModel)
        {
            return !clsFunction.IsEmpty(pModel.TomaCNPJ) || !clsFunction.IsEmpty(pModel.TomaNome);
        }

        /// <summary>
        /// Same rule for the destinatário.
        /// </summary>
        private static bool funcDestOperacaoIdentificado(clsNFSePdfNacionalModel pModel)
        {
            return !clsFunction.IsEmpty(pModel.DestCNPJ) || !clsFunction.IsEmpty(pModel.DestNome);
        }

        /// <summary>Associa o logo oficial NFS-e à imagem do FRX (XML FastReport usa PictureObject "Image", não "Picture").</summary>
        private static void funcCarregarLogoOficialNfse(Report pReport)
        {
            // Does nothing when the report has no PictureObject with the name written by
            // funcRenderCabecalhoDanfse.
            if (!(pReport.FindObject("PicLogoNfseHorizontal") is PictureObject varPic))
            {
                return;
            }

            // A missing logo resource leaves the picture empty and the PDF is still produced.
            Bitmap varRes = Properties.Resources.logo_nfse_horizontal;
            if (varRes == null)
            {
                return;
            }

            // A clone is assigned, so the report holds its own bitmap instead of the resource
            // object.
            varPic.Image = (Image)varRes.Clone();
        }

        /// <summary>
        /// Draws a horizontal rule across the usable width at the given Y.
        /// </summary>
        private static void funcHLineEmYMm(StringBuilder pSb, float pYMm)
        {
            string varId = funcFrxId("HL");
            // Rule from logical X 3, physical 4 mm, with width 204 − 6 = 198 mm.
            float varLm = 3f;
            float varWm = NT_USABLE_W_MM - 2f * varLm;
            pSb.AppendFormat(
                CultureInfo.InvariantCulture,
                "      <LineObject Name=\"{0}\" Left=\"{1}\" Top=\"{2}\" Width=\"{3}\" Border.Width=\"0.5\"/>\r\n",
                varId,
                funcFmt(funcMm(funcXmPhys(varLm))),
                funcFmt(funcMm(pYMm)),
                funcFmt(funcMm(varWm)));
        }
        /// <summary>
        /// Draws a rectangle as a TextObject with empty text, optional fill and the requested
        /// border lines.
        /// </summary>
        private static void funcBox(StringBuilder pSb, string pName, float pXMm, float pYMm, float pWMm, float pHMm, string pFillColor = null, string pBorderLines = "None")
        {
            // The fill attribute is omitted entirely when no color is given.
            string varFillPart = clsFunction.IsEmpty(pFillColor)
                ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, " Fill.Color=\"{0}\"", pFillColor);

            // Name, position and size are written into the FRX; position and size are converted
            // from mm to pixels.
            pSb.AppendFormat(
                CultureInfo.InvariantCulture,
                "      <TextObject Name=\"{0}\" Left=\"{1}\" Top=\"{2}\" Width=\"{3}\" Height=\"{4}\" Text=\"\" Border.Lines=\"{5}\" Border.Width=\"0.5\"{6}/>\r\n",
                pName,
                funcFmt(funcMm(funcXmPhys(pXMm))),
                funcFmt(funcMm(pYMm)),
                funcFmt(funcMm(pWMm)),
                funcFmt(funcMm(pHMm)),
                pBorderLines,
                varFillPart);
        }

        /// <summary>
        /// Writes one TextObject with the given alignment, wrap, grow and optional text color;
        /// callers must pass text already escaped by funcEsc.
        /// </summary>
        private static void funcText(StringBuilder pSb, string pName, float pXMm, float pYMm, float pWMm, float pHMm, string pText, string pFont, string pHAlign, string pVAlign, bool pWrap = false, string pTextFillColor = null, string pPadding = null, bool pCanGrow = true)
        {
            string varFillPart = clsFunction.IsEmpty(pTextFillColor)
                ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, " TextFill.Color=\"{0}\"", pTextFillColor);
            // Default padding used whenever no padding text is given.
            string varPadVal = clsFunction.IsEmpty(pPadding) ? "8, 0, 8, 0" : pPadding;

            // AllowExpressions is false on every text, so bracketed text from the XML prints
            // literally.
            pSb.AppendFormat(
                CultureInfo.InvariantCulture,
                "      <TextObject Name=\"{0}\" Left=\"{1}\" Top=\"{2}\" Width=\"{3}\" Height=\"{4}\" Text=\"{5}\" HorzAlign=\"{6}\" VertAlign=\"{7}\" WordWrap=\"{8}\" CanGrow=\"{9}\" AllowExpressions=\"false\" Font=\"{10}\" Border.Lines=\"None\" Border.Width=\"0\" Padding=\"{12}\"{11}/>\r\n",
                pName,
                funcFmt(funcMm(funcXmPhys(pXMm))),
                funcFmt(funcMm(pYMm)),
                funcFmt(funcMm(pWMm)),
                funcFmt(funcMm(pHMm)),
                pText,
                pHAlign,
                pVAlign,
                pWrap ? "true" : "false",
                pCanGrow ? "true" : "false",
                pFont,
                varFillPart,
                varPadVal);
        }

        /// <summary>
        /// Writes an empty PictureObject that zooms the image to fit; the image itself is attached
        /// after loading.
        /// </summary>
        private static void funcPicture(StringBuilder pSb, string pName, float pXMm, float pYMm, float pWMm, float pHMm)
        {
            pSb.AppendFormat(
                CultureInfo.InvariantCulture,
                "      <PictureObject Name=\"{0}\" Left=\"{1}\" Top=\"{2}\" Width=\"{3}\" Height=\"{4}\" SizeMode=\"ZoomImage\" Border.Lines=\"None\" Border.Width=\"0\" Padding=\"0,0,0,0\"/>\r\n",
                pName,
                funcFmt(funcMm(funcXmPhys(pXMm))),
                funcFmt(funcMm(pYMm)),
                funcFmt(funcMm(pWMm)),
                funcFmt(funcMm(pHMm)));
        }

        /// <summary>
        /// Unique object names for elements drawn many times, such as rules and titles.
        /// </summary>
        private static string funcFrxId(string pPrefix)
        {
            // Prefix plus the first 10 hex characters of a new GUID, for example "HL" followed by
            // 10 characters.
            return string.Concat(pPrefix, Guid.NewGuid().ToString("N").Substring(0, 10));
        }

        /// <summary>
        /// Millimetres to pixels at 96 dpi, where 96 / 25.4 ≈ 3.7795. Example: 10 mm becomes 37.795
        /// px.
        /// </summary>
        private static float funcMm(float pMm)
        {
            return pMm * PX_PER_MM;
        }

        /// <summary>Converte X lógico para a posição FRX com a grade deslocada.</summary>
        private static float funcXmPhys(float pLogicalXMm)
        {
            // Every logical X is moved 1 mm right. Example: column 0 at 3 mm is written at 4 mm.
            return pLogicalXMm + NT_GRID_SHIFT_X_MM;
        }

        /// <summary>
        /// At most two decimals with a dot. Example: 7.559 becomes "7.56"; whole values print
        /// without decimals.
        /// </summary>
        private static string funcFmt(float pValue)
        {
            return pValue.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Escapes text for an XML attribute value inside the FRX; null or empty yields an empty
        /// string.
        /// </summary>
        private static string funcEsc(string pText)
        {
            if (string.IsNullOrEmpty(pText))
            {
                return string.Empty;
            }

            StringBuilder varSb = new StringBuilder(pText.Length);
            foreach (char varChar in pText)
            {
                switch (varChar)
                {
                    case '&': varSb.Append("&amp;"); break;
                    case '<': varSb.Append("&lt;"); break;
                    case '>': varSb.Append("&gt;"); break;
                    case '"': varSb.Append("&quot;"); break;
                    case '\'': varSb.Append("&apos;"); break;
                    // Line breaks become character references because literal breaks inside an XML
                    // attribute are normalized to spaces when parsed.
                    case '\r': varSb.Append("&#13;"); break;
                    case '\n': varSb.Append("&#10;"); break;
                    default: varSb.Append(varChar); break;
                }
            }
            return varSb.ToString();
        }

        /// <summary>
        /// Shared placeholder for empty values across the layout.
        /// </summary>
        private static string funcOrDash(string pValue)
        {
            if (clsFunction.IsEmpty(pValue))
            {
                return "-";
            }

            return pValue;
        }

        /// <summary>
        /// Empty text becomes "-"; longer text keeps pMax − 3 characters plus "...". Example: 85
        /// characters with max 80 give 77 plus "...".
        /// </summary>
        private static string funcAbreviar(string pText, int pMax)
        {
            if (clsFunction.IsEmpty(pText))
            {
                return "-";
            }

            if (pText.Length > pMax)
            {
                // At least one character is kept even when pMax is 3 or less.
                return pText.Substring(0, System.Math.Max(1, pMax - 3)) + "...";
            }

            return pText;
        }

        /// <summary>
        /// Joins street, number, complement and district with ", ", skipping empty parts; all empty
        /// gives "-".
        /// </summary>
        private static string funcMontarEndereco(string pXLgr, string pNro, string pXCpl, string pXBairro)
        {
            StringBuilder varSb = new StringBuilder();
            if (!clsFunction.IsEmpty(pXLgr))
            {
                varSb.Append(pXLgr);
            }

            if (!clsFunction.IsEmpty(pNro))
            {
                varSb.Append(", ");
                varSb.Append(pNro);
            }

            if (!clsFunction.IsEmpty(pXCpl))
            {
                varSb.Append(", ");
                varSb.Append(pXCpl);
            }

            if (!clsFunction.IsEmpty(pXBairro))
            {
                varSb.Append(", ");
                varSb.Append(pXBairro);
            }

            string varEnd = varSb.ToString();

            if (!clsFunction.IsEmpty(varEnd))
            {
                return varEnd;
            }

            return "-";
        }

        /// <summary>
        /// Combines name and UF when both exist, then the name alone, then "IBGE" with the code and
        /// optional UF, and finally "-".
        /// </summary>
        private static string funcMontarMunicipio(string pXNome, string pUF, string pCMun)
        {
            string varNome = funcResolverNomeMunicipio(pXNome, pCMun);
            if (!clsFunction.IsEmpty(varNome) && !clsFunction.IsEmpty(pUF))
            {
                return string.Format("{0} / {1}", varNome, pUF);
            }

            if (!clsFunction.IsEmpty(varNome))
            {
                return varNome;
            }

            // Reached only when the name is empty and the code lookup found nothing.
            if (!clsFunction.IsEmpty(pCMun))
            {
                if (!clsFunction.IsEmpty(pUF))
                {
                    return string.Format("IBGE {0} / {1}", pCMun, pUF);
                }

                return string.Format("IBGE {0}", pCMun);
            }

            return "-";
        }

        /// <summary>XML da NFS-e carrega o nome do município; se vazio, usa a tabela IBGE embutida.</summary>
        private static string funcResolverNomeMunicipio(string pXNomeXml, string pCMun)
        {
            // A name from the XML wins and is trimmed.
            if (!clsFunction.IsEmpty(pXNomeXml))
            {
                return pXNomeXml.Trim();
            }

            // Otherwise the name comes from clsIbgeMunicipio for the code.
            return clsIbgeMunicipio.funcGetNome(pCMun);
        }

        /// <summary>
        /// UF from the first two digits of a municipality code. Example: a code starting "35"
        /// yields "SP".
        /// </summary>
        private static string funcUFDeCMun(string pCMun)
        {
            if (clsFunction.IsEmpty(pCMun) || pCMun.Length < 2)
            {
                return string.Empty;
            }

            // Unknown prefixes, and codes shorter than two characters, yield an empty UF.
            switch (pCMun.Substring(0, 2))
            {
                case "11": return "RO";
                case "12": return "AC";
                case "13": return "AM";
                case "14": return "RR";
                case "15": return "PA";
                case "16": return "AP";
                case "17": return "TO";
                case "21": return "MA";
                case "22": return "PI";
                case "23": return "CE";
                case "24": return "RN";
                case "25": return "PB";
                case "26": return "PE";
                case "27": return "AL";
                case "28": return "SE";
                case "29": return "BA";
                case "31": return "MG";
                case "32": return "ES";
                case "33": return "RJ";
                case "35": return "SP";
                case "41": return "PR";
                case "42": return "SC";
                case "43": return "RS";
                case "50": return "MS";
                case "51": return "MT";
                case "52": return "GO";
                case "53": return "DF";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Formats Brazilian phone numbers from their digits only.
        /// </summary>
        private static string funcFmtTel(string pFone)
        {
            if (clsFunction.IsEmpty(pFone))
            {
                return "-";
            }

            string varD = Regex.Replace(pFone, "[^0-9]", "");
            // Eleven digits become "(11) 98765-4321"; ten digits become "(11) 3456-7890".
            if (varD.Length == 11)
            {
                return string.Format("({0}) {1}-{2}", varD.Substring(0, 2), varD.Substring(2, 5), varD.Substring(7));
            }

            if (varD.Length == 10)
            {
                return string.Format("({0}) {1}-{2}", varD.Substring(0, 2), varD.Substring(2, 4), varD.Substring(6));
            }

            // Any other digit count returns the input unchanged.
            return pFone;
        }

        /// <summary>
        /// Eight digits become "01310-100"; any other length returns the input unchanged; empty
        /// prints "-".
        /// </summary>
        private static string funcFmtCep(string pCep)
        {
            if (clsFunction.IsEmpty(pCep))
            {
                return "-";
            }

            string varD = Regex.Replace(pCep, "[^0-9]", "");
            if (varD.Length == 8)
            {
                return string.Format("{0}-{1}", varD.Substring(0, 5), varD.Substring(5));
            }

            return pCep;
        }

        /// <summary>
        /// Six digits become "01.01.01"; other lengths return the input unchanged; empty prints
        /// "-".
        /// </summary>
        private static string funcFmtCTrib(string pCod)
        {
            if (clsFunction.IsEmpty(pCod))
            {
                return "-";
            }

            string varD = Regex.Replace(pCod, "[^0-9]", "");
            if (varD.Length == 6)
            {
                return string.Format("{0}.{1}.{2}", varD.Substring(0, 2), varD.Substring(2, 2), varD.Substring(4));
            }

            return pCod;
        }

        /// <summary>
        /// Tries a date with offset first, then a plain date, and prints day/month/year with time.
        /// </summary>
        private static string funcFmtDt(string pRaw)
        {
            if (clsFunction.IsEmpty(pRaw))
            {
                return "-";
            }

            DateTimeOffset varDto;

            // DateTime of the offset value keeps the clock time as written, without converting it
            // to the server's time zone.
            if (DateTimeOffset.TryParse(pRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out varDto))
            {
                return varDto.DateTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }

            DateTime varDt;

            // Second attempt without offset handling, for plain date and time text.
            if (DateTime.TryParse(pRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out varDt))
            {
                return varDt.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // Text that parses in neither form is printed as it stands.
            return pRaw;
        }

        /// <summary>Só a data (dd/mm/aaaa), sem horário; fallback quando o valor não é data.</summary>
        private static string funcFmtDtOnly(string pRaw)
        {
            // Date only, formatted day/month/year; empty prints "-" and unparseable text prints
            // unchanged.
            if (clsFunction.IsEmpty(pRaw))
            {
                return "-";
            }

            DateTime varDt;
            if (DateTime.TryParse(pRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out varDt))
            {
                return varDt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            }

            return pRaw;
        }

        /// <summary>
        /// Money for the field cells: empty prints "-", unparseable text prints as it stands, and
        /// 1500.5 becomes "R$ 1.500,50".
        /// </summary>
        private static string funcMoney(string pRaw)
        {
            if (clsFunction.IsEmpty(pRaw))
            {
                return "-";
            }

            double varV;

            if (!double.TryParse(pRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out varV))
            {
                return pRaw;
            }

            // Zero prints "-" here, unlike funcMoneyInfComplTot and funcMoneyTotIbsCbs, which
            // print "R$ 0,00".
            if (varV == 0d)
            {
                return "-";
            }

            return string.Format(CultureInfo.GetCultureInfo("pt-BR"), "R$ {0:N2}", varV);
        }

        /// <summary>
        /// Percentage: 2.5 becomes "2,50 %"; empty prints "-"; unparseable text prints unchanged;
        /// zero prints "0,00 %".
        /// </summary>
        private static string funcPct(string pRaw)
        {
            if (clsFunction.IsEmpty(pRaw))
            {
                return "-";
            }

            double varV;

            if (!double.TryParse(pRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out varV))
            {
                return pRaw;
            }

            return string.Format(CultureInfo.GetCultureInfo("pt-BR"), "{0:N2} %", varV);
        }

        /// <summary>
        /// Descrição curta do serviço logo abaixo do código de tributação (xTribMun ou xTribNac do XML).
        /// </summary>
        private static string funcMontarDescTribServico(clsNFSePdfNacionalModel pModel)
        {
            string varTm = clsFunction.funcGetValue(pModel.XTribMun, "");
            if (!clsFunction.IsEmpty(varTm))
            {
                return varTm;
            }

            string varTn = clsFunction.funcGetValue(pModel.XTribNac, "");
            if (!clsFunction.IsEmpty(varTn))
            {
                return varTn;
            }

            return "-";
        }

        /// <summary>Par de percentuais separados por barra (omitindo o lado vazio).</summary>
        private static string funcFmtPctPar(string pA, string pB)
        {
            // Each side is formatted first, so "-" marks an empty or missing side.
            string varA = funcPct(pA);
            string varB = funcPct(pB);
            // Both empty give "-"; one empty gives the other alone; both present give "A / B".
            if (clsFunction.IsEqual(varA, "-") && clsFunction.IsEqual(varB, "-"))
            {
                return "-";
            }
            if (clsFunction.IsEqual(varB, "-"))
            {
                return varA;
            }
            if (clsFunction.IsEqual(varA, "-"))
            {
                return varB;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", varA, varB);
        }

        /// <summary>
        /// Both present give "CST / cClassTrib"; one missing gives the other; none gives "-".
        /// </summary>
        private static string funcFmtCstClassTribPar(clsNFSePdfNacionalModel pModel)
        {
            string varCst = clsFunction.funcGetValue(pModel.IbscbsCst, "");
            string varCc = clsFunction.funcGetValue(pModel.IbscbsCClassTrib, "");
            if (!clsFunction.IsEmpty(varCst) && !clsFunction.IsEmpty(varCc))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", varCst, varCc);
            }

            if (!clsFunction.IsEmpty(varCst))
            {
                return varCst;
            }
            if (!clsFunction.IsEmpty(varCc))
            {
                return varCc;
            }

            return "-";
        }

        /// <summary>Linha do quadro: indicador de operação (cIndOp) e município da incidência com UF.</summary>
        private static string funcMontarIbsCbsIndicadorLinha(clsNFSePdfNacionalModel pModel)
        {
            // Parts are collected only when present, so the cell never shows a dangling separator.
            List<string> varLista = new List<string>();
            if (!clsFunction.IsEmpty(pModel.CIndOp))
            {
                varLista.Add(string.Format(CultureInfo.InvariantCulture, "cIndOp {0}", pModel.CIndOp.Trim()));
            }

            // Incidence municipality with the UF derived from its code.
            string varMunLoc = funcMontarMunicipio(pModel.IbsCbsXLocalIncid, funcUFDeCMun(pModel.IbsCbsCLocalIncid), pModel.IbsCbsCLocalIncid);
            if (!clsFunction.IsEqual(varMunLoc, "-"))
            {
                varLista.Add(varMunLoc);
            }

            if (varLista.Count == 0)
            {
                return "-";
            }

            // Parts are joined with a dash and the result is cut at 120 characters.
            return funcAbreviar(string.Join(" — ", varLista.ToArray()), 120);
        }

        /// <summary>IBS + CBS (valores do SEFIN / totCIBS na ordem do leiaute 1.01).</summary>
        private static string funcMontarTotIbsCbsValorQuadro(clsNFSePdfNacionalModel pModel)
        {
            // Null totals become empty strings before parsing.
            string varI = clsFunction.funcGetValue(pModel.VIbsTotXml, "");
            string varC = clsFunction.funcGetValue(pModel.VCbsTotXml, "");
            double varVi = 0d;
            double varVc = 0d;
            // Each flag is true only when the value exists and parses; failed parses leave the
            // number at 0.
            bool varIo = !clsFunction.IsEmpty(varI) && double.TryParse(varI.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out varVi);
            bool varCo = !clsFunction.IsEmpty(varC) && double.TryParse(varC.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out varVc);
            if (varIo && varCo)
            {
                // Both parse: the sum is formatted. Example: 10.5 and 20 give "R$ 30,50".
                return funcMoneyTotIbsCbs((varVi + varVc).ToString(CultureInfo.InvariantCulture));
            }

            if (varIo)
            {
                return funcMoneyTotIbsCbs(varI);
            }

            if (varCo)
            {
                return funcMoneyTotIbsCbs(varC);
            }

            return "-";
        }

        /// <summary>
        /// Unlike funcMoney, zero prints "R$ 0,00" and unparseable text is trimmed before it is
        /// returned.
        /// </summary>
        private static string funcMoneyTotIbsCbs(string pRaw)
        {
            if (clsFunction.IsEmpty(pRaw))
            {
                return "-";
            }

            double varV;

            if (!double.TryParse(pRaw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out varV))
            {
                return pRaw.Trim();
            }

            return string.Format(CultureInfo.GetCultureInfo("pt-BR"), "R$ {0:N2}", varV);
        }

        /// <summary>Retorna o valor preferido; se vazio, o alternativo.</summary>
        private static string funcPreferNonEmpty(string pPrefer, string pFallback)
        {
            // Empty preferred value falls back to the alternative, which may itself be empty.
            if (clsFunction.IsEmpty(pPrefer))
            {
                return pFallback;
            }

            return pPrefer;
        }

        /// <summary>
        /// A reducer value from the XML is printed raw and wins over the deferral percentages.
        /// </summary>
        private static string funcMontarIbsExclusaoRedBcLinha(clsNFSePdfNacionalModel pModel)
        {
            if (!clsFunction.IsEmpty(pModel.IbsCbsPRedutor))
            {
                return pModel.IbsCbsPRedutor.Trim();
            }

            // UF and municipal deferral percentages as a pair, then the CBS percentage.
            string varU = funcFmtPctPar(pModel.IbsDifPUf, pModel.IbsDifPMun);
            string varC = funcPct(pModel.IbsDifPCbs);
            if (clsFunction.IsEqual(varU, "-") && clsFunction.IsEqual(varC, "-"))
            {
                return "-";
            }
            if (clsFunction.IsEqual(varC, "-"))
            {
                return varU;
            }

            // Example: UF 10, municipal empty and CBS 5 give "10,00 % | CBS 5,00 %".
            return string.Format(CultureInfo.InvariantCulture, "{0} | CBS {1}", varU, varC);
        }

        /// <summary>
        /// Same combination as above, built from the regular-taxation rates.
        /// </summary>
        private static string funcMontarRedAliqIbsCbsLinha(clsNFSePdfNacionalModel pModel)
        {
            string varU = funcFmtPctPar(pModel.TribRegPAliqIbsUf, pModel.TribRegPAliqIbsMun);
            string varC = funcPct(pModel.TribRegPAliqCbs);
            if (clsFunction.IsEqual(varU, "-") && clsFunction.IsEqual(varC, "-"))
            {
                return "-";
            }
            if (clsFunction.IsEqual(varC, "-"))
            {
                return varU;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} | CBS {1}", varU, varC);
        }

        #endregion
    }
}
