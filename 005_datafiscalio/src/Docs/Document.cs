/*
 * Defines the row shape of one fiscal document as it is read and written through intDatabase. Each
 * public property is a column matched by name, with case ignored. Every column is a string, so
 * numbers, dates and flags reach callers as text and must be parsed by them. The two [Key]
 * properties, Filial then Chave, identify a row together. DFeInScopeModel derives from this class
 * and adds item, event and link lists, so every column declared here also travels in the scope
 * handed to workflows. The three methods only copy the record or read ComexAverbStat, and none of
 * them touches the database.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Documento fiscal (NF-e, NFC-e, CT-e, MDF-e, NFS-e, CF-e) de uma filial. Tabela document; chave Filial + Chave; valores e datas como texto (datas "yyyy.MM.dd").
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Filial is the first half of the composite key. Fetching or updating one record needs
        /// both Filial and Chave, because Chave alone may match rows of several Filial values.
        /// </summary>
        [Key]
        public string Filial { get; set; }
        /// <summary>
        /// Chave completes the key. The pair Filial plus Chave must be unique, so inserting a row
        /// that repeats an existing pair collides with the stored row.
        /// </summary>
        [Key]
        public string Chave { get; set; }
        /// <summary>
        /// Party columns here and further down repeat a shared set of suffixes after a prefix (ID,
        /// Nome, IE, cMun, xMun, Uf, and for some parties IM, CEP or Bairro). Not every prefix has
        /// every suffix.
        /// </summary>
        public string EmitID { get; set; }
        public string EmitNome { get; set; }
        public string TomaID { get; set; }
        public string TomaNome { get; set; }
        /// <summary>
        /// DtEmi keeps the date in the fixed-width dotted format given for this class, so text
        /// order equals date order. The time sits apart in HrEmi, so ordering by exact instant
        /// needs both columns.
        /// </summary>
        public string DtEmi { get; set; }
        public string HrEmi { get; set; }
        public string TpDoc { get; set; }
        public string Num { get; set; }
        public string Serie { get; set; }
        public string cUF { get; set; }
        /// <summary>
        /// Ano and Mes are stored apart from DtEmi. Nothing in this class keeps them in step with
        /// it, so whoever writes one must write the others.
        /// </summary>
        public string Ano { get; set; }
        public string Mes { get; set; }
        public string Model { get; set; }
        public string DVenc { get; set; }
        /// <summary>
        /// Valor is text, so sorting or comparing it directly is lexical, not numeric. For example,
        /// "100" sorts before "9" even though it is the larger amount, so parse it before doing any
        /// arithmetic or range filter.
        /// </summary>
        public string Valor { get; set; }
        /// <summary>
        /// DtAut and HrAut follow the same split as DtEmi and HrEmi: a date column in the dotted
        /// format plus a separate time column.
        /// </summary>
        public string DtAut { get; set; }
        public string HrAut { get; set; }
        public string Protc { get; set; }
        /// <summary>
        /// cStat is text too, so a comparison with a number needs a conversion first. As text,
        /// "100" and "0100" are different values.
        /// </summary>
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        /// <summary>
        /// Canceled, HasEvent, HasXml and the other Has columns are strings, not bool. Callers test
        /// their text, and this class places no limit on which values they may hold.
        /// </summary>
        public string Canceled { get; set; }
        public string HasEvent { get; set; }
        public string HasXml { get; set; }
        public string FisIoApi { get; set; }
        public string HasCancelEvent { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// The tax, total and freight amounts from here on obey the same rule as Valor. They are
        /// stored as text and must be parsed by any code that needs the number.
        /// </summary>
        public string BaseICMS { get; set; }
        public string TaxaICMS { get; set; }
        public string ValorICMS { get; set; }
        public string ValorCarga { get; set; }
        public string BaseICMSOutraUF { get; set; }
        public string TaxaICMSOutraUF { get; set; }
        public string ValorICMSOutraUF { get; set; }
        public string CdCstICMS { get; set; }
        public string VlrICMSDeson { get; set; }
        public string VlrBCST { get; set; }
        public string VlrTotST { get; set; }
        public string VlrTotProd { get; set; }
        public string VlrTotFrete { get; set; }
        public string VlrTotSeg { get; set; }
        public string VlrTotDesc { get; set; }
        public string VlrTotII { get; set; }
        public string VlrTotIPI { get; set; }
        public string VlrTotIPIDevol { get; set; }
        public string VlrTotPIS { get; set; }
        public string VlrTotCOFINS { get; set; }
        public string VlrTotOutro { get; set; }
        public string VlrTotTrib { get; set; }
        public string VlrTotFCP { get; set; }
        public string VlrTotFCPUFDest { get; set; }
        public string VlrTotFCPST { get; set; }
        public string VlrTotFCPSTRet { get; set; }
        public string VlrTotICMSUFDest { get; set; }
        public string VlrTotICMSUFRemet { get; set; }
        public string NatOper { get; set; }
        public string Emitida { get; set; }
        public string IdToken { get; set; }
        public string HashQrCode { get; set; }
        public string FinNFe { get; set; }
        public string tpServ { get; set; }
        public string Modal { get; set; }
        public string cMunIni { get; set; }
        public string xMunIni { get; set; }
        public string UFIni { get; set; }
        public string cMunFim { get; set; }
        public string xMunFim { get; set; }
        public string UFFim { get; set; }
        public string HasDocA1 { get; set; }
        public string ModFrete { get; set; }
        /// <summary>
        /// The Destin party starts here; its other columns (Nome, IE, cMun, xMun, Uf, CEP, Bairro,
        /// IndIE) are spread further down rather than kept together. Column order in this class
        /// does not matter for the name-based mapping.
        /// </summary>
        public string DestinID { get; set; }
        public string RetiraID { get; set; }
        public string EntregID { get; set; }
        public string RemeteID { get; set; }
        public string RemeteNome { get; set; }
        public string RemeteIE { get; set; }
        public string RemetecMun { get; set; }
        public string RemetexMun { get; set; }
        public string RemeteUf { get; set; }
        public string cMunEnv { get; set; }
        public string xMunEnv { get; set; }
        public string UFEnv { get; set; }
        public string ExpediID { get; set; }
        public string ExpediNome { get; set; }
        public string ExpediIE { get; set; }
        public string ExpedicMun { get; set; }
        public string ExpedixMun { get; set; }
        public string ExpediUf { get; set; }
        public string TranspID { get; set; }
        public string TranspNome { get; set; }
        public string TranspIE { get; set; }
        public string TranspcMun { get; set; }
        public string TranspxMun { get; set; }
        public string TranspUf { get; set; }
        public string RecebeID { get; set; }
        public string RecebeNome { get; set; }
        public string RecebeIE { get; set; }
        public string RecebecMun { get; set; }
        public string RecebexMun { get; set; }
        public string RecebeUf { get; set; }
        public string CFOPList { get; set; }
        public string NCMList { get; set; }
        public string NSUGov { get; set; }
        public string XmlError { get; set; }
        public string DestinNome { get; set; }
        public string DestinIE { get; set; }
        public string DestincMun { get; set; }
        public string DestinxMun { get; set; }
        public string DestinUf { get; set; }
        public string TomaIE { get; set; }
        public string TomacMun { get; set; }
        public string TomaxMun { get; set; }
        public string TomaUf { get; set; }
        /// <summary>
        /// Synced is another text flag. Like the Has columns, its meaning lives in the code that
        /// sets and reads it, not here.
        /// </summary>
        public string Synced { get; set; }
        public string DtExptDFe { get; set; }
        public string DtExptXml { get; set; }
        public string DtExptPdf { get; set; }
        public string DtExptConemb { get; set; }
        public string DtExptNotFis { get; set; }
        public string EmitIE { get; set; }
        public string EmitcMun { get; set; }
        public string EmitxMun { get; set; }
        public string EmitUf { get; set; }
        public string DigVal { get; set; }
        public string ProcEmi { get; set; }
        public string CodISuf { get; set; }
        public string DtRegFisc { get; set; }
        public string UsRegFisc { get; set; }
        public string DtEntFisc { get; set; }
        public string DcNumFisc { get; set; }
        public string DateProc { get; set; }
        public string ProcSyst { get; set; }
        /// <summary>
        /// The DFe and Xml groups each keep their own source plus a date and a time column, so the
        /// two loads are tracked separately on the same row.
        /// </summary>
        public string DFeSource { get; set; }
        public string DFeDtLoad { get; set; }
        public string DFeHrLoad { get; set; }
        public string DFeDtStat { get; set; }
        public string DFeHrStat { get; set; }
        public string XmlSource { get; set; }
        public string XmlDtLoad { get; set; }
        public string XmlHrLoad { get; set; }
        public string BatchNum { get; set; }
        public string HasCTeEvent { get; set; }
        public string CTeEvtData { get; set; }
        public string CTeEvtHora { get; set; }
        public string HasMDFeEvent { get; set; }
        public string MDFeEvtData { get; set; }
        public string MDFeEvtHora { get; set; }
        public string HasSufVistEvent { get; set; }
        public string SufVistEvtData { get; set; }
        public string SufVistEvtHora { get; set; }
        public string HasSufInteEvent { get; set; }
        public string SufInteEvtData { get; set; }
        public string SufInteEvtHora { get; set; }
        public string ManifCode { get; set; }
        public string ManifData { get; set; }
        public string ManifHora { get; set; }
        public string TrnPlaca { get; set; }
        public string TrnUf { get; set; }
        public string TrnRntc { get; set; }
        public string VolQuant { get; set; }
        public string VolEspec { get; set; }
        public string VolMarca { get; set; }
        public string VolNumer { get; set; }
        public string VolPesoL { get; set; }
        public string VolPesoB { get; set; }
        public string CompraNEmp { get; set; }
        public string DocNote { get; set; }
        public string CompraXPed { get; set; }
        public string CompraXCont { get; set; }
        public string FretePesoTransp { get; set; }
        public string FreteUnidadePeso { get; set; }
        public string FreteValor { get; set; }
        public string FreteVlrPesoVol { get; set; }
        public string FreteVlrPedagio { get; set; }
        public string FreteVlrDespacho { get; set; }
        public string FreteVlrSecCat { get; set; }
        public string FreteVlrItr { get; set; }
        public string FreteVlrAdeme { get; set; }
        public string FreteVlrOutras { get; set; }
        public string IndSimplesNac { get; set; }
        public string ProPred { get; set; }
        public string IndPres { get; set; }
        /// <summary>
        /// indPag and tPag start in lower case. The name mapping ignores case, so they still match
        /// columns spelled with a capital.
        /// </summary>
        public string indPag { get; set; }
        public string tPag { get; set; }
        public string IndIntermed { get; set; }
        public string DestinCEP { get; set; }
        public string DestinBairro { get; set; }
        public string TagDtHr { get; set; }
        public string TagUser { get; set; }
        public string DocNoteDtHr { get; set; }
        public string DocNoteUser { get; set; }
        public string Version { get; set; }
        public string PrestID { get; set; }
        public string PrestNome { get; set; }
        public string PrestIE { get; set; }
        public string PrestcMun { get; set; }
        public string PrestxMun { get; set; }
        public string PrestUf { get; set; }
        public string InterID { get; set; }
        public string InterNome { get; set; }
        public string InterIE { get; set; }
        public string IntercMun { get; set; }
        public string InterxMun { get; set; }
        public string InterUf { get; set; }
        public string FreteVolTransp { get; set; }
        public string TpAmb { get; set; }
        public string TpEmit { get; set; }
        public string cMotSub { get; set; }
        public string xMotSub { get; set; }
        public string PrestIM { get; set; }
        public string RegApTribSN { get; set; }
        public string RegEspTrib { get; set; }
        public string TomaIM { get; set; }
        public string InterIM { get; set; }
        public string cLocPrest { get; set; }
        public string cMunNFSeMun { get; set; }
        public string cVerifNFSeMun { get; set; }
        public string tpSusp { get; set; }
        public string nProcesso { get; set; }
        public string tpImunidade { get; set; }
        public string TotalRet { get; set; }
        public string EmitIM { get; set; }
        public string nNFSeMun { get; set; }
        public string nDpsServ { get; set; }
        public string DtCompet { get; set; }
        public string cLocEmi { get; set; }
        public string xLocEmi { get; set; }
        public string xLocPrest { get; set; }
        public string cTribMun { get; set; }
        public string xTribMun { get; set; }
        public string DestinIndIE { get; set; }
        public string VPag { get; set; }
        /// <summary>
        /// Read by IsAverbCompleted and IsAverbExceeded, which match "C" and "E" without regard to
        /// case. Any other text, an empty string or null makes both methods return false.
        /// </summary>
        public string ComexAverbStat { get; set; }
        public string EntregNome { get; set; }
        public string EntregIE { get; set; }
        public string EntregcMun { get; set; }
        public string EntregxMun { get; set; }
        public string EntregUf { get; set; }
        public string RetiraNome { get; set; }
        public string RetiraIE { get; set; }
        public string RetiracMun { get; set; }
        public string RetiraxMun { get; set; }
        public string RetiraUf { get; set; }
        public string FretePesoBruto { get; set; }
        public string FretePesoLiquido { get; set; }
        public string FretePesoBrtUn { get; set; }
        public string FretePesoLiqUn { get; set; }
        public string FreteQuantidade { get; set; }
        public string FreteQuantidadeUn { get; set; }
        /// <summary>
        /// stepID begins in lower case unlike its neighbours, and with case ignored it still maps
        /// to a StepID column. Because of that same rule, adding a property that differs from an
        /// existing one only by case would make two properties claim one column.
        /// </summary>
        public string stepID { get; set; }
        public string StepDtHr { get; set; }
        public string StepUser { get; set; }
        public string ValorRec { get; set; }
        public string EmitxBairro { get; set; }
        public string DtPrevEntrega { get; set; }
        public string CMunFatoGerICMS { get; set; }
        /// <summary>
        /// The IBS and CBS columns below are amounts and codes kept as text like every other
        /// column, so totals built from them must parse each value first.
        /// </summary>
        public string CMunFatoGerIBSCBS { get; set; }
        public string TpNFDebito { get; set; }
        public string TpNFCredito { get; set; }
        public string IndFinal { get; set; }
        public string tpEnteGov { get; set; }
        public string RedutorTaxaCompraGov { get; set; }
        public string tpOperGov { get; set; }
        public string RefNFe { get; set; }
        public string ISValorTotal { get; set; }
        public string IBSCBSBase { get; set; }
        public string IBSUFValorDif { get; set; }
        public string IBSUFValorDevTrib { get; set; }
        public string IBSUFValorTotal { get; set; }
        public string IBSMunValorDif { get; set; }
        public string IBSMunValorDevTrib { get; set; }
        public string CBSValorDif { get; set; }
        public string CBSValorDevTrib { get; set; }
        public string CBSValorTotal { get; set; }
        public string CBSValorCredPres { get; set; }
        public string CBSValorCredPresCondSus { get; set; }
        public string IBSMonoValor { get; set; }
        public string CBSMonoValor { get; set; }
        public string IBSMonoValorRet { get; set; }
        public string CBSMonoValorRet { get; set; }
        public string IBSValorEstCred { get; set; }
        public string CBSValorEstCred { get; set; }
        public string IBSCBSISNFvTot { get; set; }
        public string IBSValorTotal { get; set; }
        public string IBSValorCredPres { get; set; }
        public string IBSValorCredPresCondSus { get; set; }
        public string cIndOp { get; set; }
        public string RefNFSe { get; set; }
        public string indDest { get; set; }
        public string IBSCBSDestCNPJ { get; set; }
        public string IBSCBSDestNIF { get; set; }
        public string IBSCBSDestCodNaoNIF { get; set; }
        public string IBSCBSDestNome { get; set; }
        public string IBSCBSinscImobFisc { get; set; }
        public string IBSCBSCodCIB { get; set; }
        public string TpRefNFe { get; set; }
        public string TpDescRefNFe { get; set; }
        public string IBSCBSDocFiscalCodMun { get; set; }
        public string IBSCBSDocFiscalNumFiscal { get; set; }
        public string IBSCBSDocFiscalDescDoc { get; set; }
        public string IBSCBSDocOutroNumero { get; set; }
        public string IBSCBSDocOutroDescricao { get; set; }
        public string IBSCBSFornecCNPJ { get; set; }
        public string IBSCBSFornecNIF { get; set; }
        public string IBSCBSFornecCodNaoNIF { get; set; }
        public string IBSCBSFornecNome { get; set; }
        public string IBSCBSFornecDtEmit { get; set; }
        public string IBSCBSFornecDtCompet { get; set; }
        public string IBSMunTotValor { get; set; }
        public string IBSMonoValorSujeitoReten { get; set; }
        public string CBSMonoValorSujeitoReten { get; set; }
        public string TpReeRepRes { get; set; }
        public string DescTpReeRepRes { get; set; }
        /// <summary>
        /// Under the intDatabase contract, funcInitializeAsync adds missing columns only when
        /// pAlterStrut is set. Without that flag, an existing table does not gain a column for a
        /// property added here, while a newly created table includes it.
        /// </summary>
        public string ValorReeRepRes { get; set; }

        /// <summary>
        /// Cópia rasa do registro (todas as colunas são texto).
        /// </summary>
        public Document GetClone()
        {
            // MemberwiseClone copies each field reference. The strings cannot change, so assigning
            // a property on the clone leaves the original untouched. Called on a DFeInScopeModel,
            // it returns a DFeInScopeModel whose Itens, Events and Links are the same list objects
            // as the source, so adding to a list shows in both.
            return (Document)this.MemberwiseClone();
        }

        /// <summary>
        /// Averbação de exportação completa: a soma exportada iguala a dos itens (ComexAverbStat "C").
        /// </summary>
        public bool IsAverbCompleted()
        {
            // The static string.Equals is used, so a null ComexAverbStat gives false instead of
            // throwing. Ordinal comparison that ignores case makes "c" count as "C", but " C" with
            // a space does not, since the value is not trimmed.
            return string.Equals(ComexAverbStat, "C", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Averbação de exportação excedida: exportado mais que os itens (ComexAverbStat "E").
        /// </summary>
        public bool IsAverbExceeded()
        {
            // The same comparison against "E". For any one value, this check and IsAverbCompleted
            // can never both be true, but both are false for null, empty or other text such as
            // "X".
            return string.Equals(ComexAverbStat, "E", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
