/*
 * Builds a detail query that joins document columns to docitem rows. The rows are filtered by a
 * WHERE clause assembled from fifteen clsSqlFilter fragments, and the query ends with group-by
 * text. funcGetSqlStrSelectAsync first gets the condition from funcGetSqlConditionListAsync and
 * then writes the fixed column list, the inner join on Chave, the optional WHERE and the group-by.
 * The total condition and the summary SQL are string.Empty, so only the list condition feeds
 * queries built here.
 */
using System;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// clsTabDataSqlHandler.funcGetClass finds this class for the table name TabDocNFSeDet. That
    /// name has no -FUNC- marker, so funcGetTabName returns it unchanged, and "clsSrv" plus the
    /// name matches this type.
    /// </summary>
    public class clsSrvTabDocNFSeDet : clsSrvAbsTabData, intSqlHandler
    {
        /// <summary>
        /// Sets no feature identifier. This parameterless constructor is the one
        /// Activator.CreateInstance calls in funcGetClass.
        /// </summary>
        public clsSrvTabDocNFSeDet()
        {
            _FeatExtIdent = string.Empty;
        }

        /// <summary>
        /// Returned for the LOCK branch of funcResumeAsync, which therefore adds no condition from
        /// this class.
        /// </summary>
        public async override Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            return string.Empty;
        }

        /// <summary>
        /// Each async fragment is awaited in turn, so the lookups run one after another. The
        /// fragments are concatenated with nothing added between them, which leaves any separators
        /// to clsSqlFilter.
        /// </summary>
        public async override Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            string varTempSql = string.Empty;
            
            // Compared with clsSrvTabDocJump, this list adds the InscEst, DocKey, NFSeOnly,
            // OwnerInOut, Emitter, Tag, AprCan, HasXml, XmlSta, HasLancFisc, Manifest and Logistic
            // fragments and drops Model and Toma/emitter. Filial, search term and DtAut are common
            // to both.
            varTempSql += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            // DtAut, OwnerInOut, Tag, AprCan, HasXml, XmlSta, HasLancFisc and Manifest are built
            // synchronously; the other fragments are awaited.
            varTempSql += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDocFilterByNFSeOnlySqlAsync(pclsDataFilter);
            // The same pclsDataFilter object goes to every fragment, so one setting on it can
            // reach several of them.
            varTempSql += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            varTempSql += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);

            varTempSql += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            varTempSql += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            varTempSql += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            varTempSql += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
      
            // The manifest and logistic fragments come last, so their text ends the condition
            // before the funcClearEnd pass.
            varTempSql += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // The combined text goes through funcClearEnd with " AND " before it is returned.
            // funcGetSqlStrSelectAsync puts the result after WHERE.
            varTempSql = clsFunction.funcClearEnd(varTempSql, " AND ");
            return varTempSql;
        }

        /// <summary>
        /// Summary SQL is string.Empty for this class.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType)
        {
            return string.Empty;
        }

        /// <summary>
        /// The condition is built before the column list, and the same pclsDataFilter is passed
        /// afterwards to the group-by builder.
        /// </summary>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The WHERE keyword below is written only when the condition is not empty.
            string varclsSqlWhereClause = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Selects document columns followed by docitem columns. document.chave and
            // docitem.chave are both selected without an alias. Columns with an Item alias rename
            // docitem values. Many of them, such as ibsmunvalordif, cbsvalortotal and
            // ibsmonovalor, share a name with a document column selected here, and the alias keeps
            // both in the result. Others, such as docitem.ibsvalor, have no same-named document
            // column. A new docitem column that matches a document column name needs an alias in
            // the same way.
            string varFinalSQL = @"select document.filial,document.chave,document.emitid,document.emitnome,
            document.tomaid,document.tomanome,document.dtemi,document.hremi,
            document.tpdoc,document.num,document.serie,document.cuf,
            document.ano,document.mes,document.model,document.dvenc,
            document.valor,document.dtaut,document.hraut,document.protc,
            document.cstat,document.xmotivo,document.canceled,document.hasevent,
            document.hasxml,document.fisioapi,document.hascancelevent,document.tag,
            document.baseicms,document.taxaicms,document.valoricms,document.valorcarga,
            document.baseicmsoutrauf,document.taxaicmsoutrauf,document.valoricmsoutrauf,document.cdcsticms,
            document.vlricmsdeson,document.vlrbcst,document.vlrtotst,document.vlrtotprod,
            document.vlrtotfrete,document.vlrtotseg,document.vlrtotdesc,document.vlrtotii,
            document.vlrtotipi,document.vlrtotipidevol,document.vlrtotpis,document.vlrtotcofins,
            document.vlrtotoutro,document.vlrtottrib,document.vlrtotfcp,document.vlrtotfcpufdest,
            document.vlrtotfcpst,document.vlrtotfcpstret,document.vlrtoticmsufdest,document.vlrtoticmsufremet,
            document.natoper,document.emitida,document.idtoken,document.hashqrcode,
            document.finnfe,document.tpserv,document.modal,document.cmunini,
            document.xmunini,document.ufini,document.cmunfim,document.xmunfim,
            document.uffim,document.hasdoca1,document.modfrete,document.destinid,
            document.retiraid,document.entregid,document.remeteid,document.remetenome,
            document.remeteie,document.remetecmun,document.remetexmun,document.remeteuf,
            document.cmunenv,document.xmunenv,document.ufenv,document.expediid,
            document.expedinome,document.expediie,document.expedicmun,document.expedixmun,
            document.expediuf,document.transpid,document.transpnome,document.transpie,
            document.transpcmun,document.transpxmun,document.transpuf,document.recebeid,
            document.recebenome,document.recebeie,document.recebecmun,document.recebexmun,
            document.recebeuf,document.cfoplist,document.ncmlist,document.nsugov,
            document.xmlerror,document.destinnome,document.destinie,document.destincmun,
            document.destinxmun,document.destinuf,document.tomaie,document.tomacmun,
            document.tomaxmun,document.tomauf,document.synced,document.dtexptdfe,
            document.dtexptxml,document.dtexptpdf,document.dtexptconemb,
            document.dtexptnotfis,document.emitie,document.emitcmun,document.emitxmun,
            document.emituf,document.digval,document.procemi,document.codisuf,
            document.dtregfisc,document.usregfisc,document.dtentfisc,document.dcnumfisc,
            document.dateproc,document.procsyst,document.dfesource,document.dfedtload,
            document.dfehrload,document.dfedtstat,document.dfehrstat,document.xmlsource,
            document.xmldtload,document.xmlhrload,document.batchnum,document.hascteevent,
            document.cteevtdata,document.cteevthora,document.hasmdfeevent,document.mdfeevtdata,
            document.mdfeevthora,document.hassufvistevent,document.sufvistevtdata,document.sufvistevthora,
            document.hassufinteevent,document.sufinteevtdata,document.sufinteevthora,document.manifcode,
            document.manifdata,document.manifhora,document.trnplaca,document.trnuf,
            document.trnrntc,document.volquant,document.volespec,document.volmarca,
            document.volnumer,document.volpesol,document.volpesob,document.compranemp,
            document.docnote,document.compraxped,document.compraxcont,document.fretepesotransp,
            document.freteunidadepeso,document.fretevalor,document.fretevlrpesovol,document.fretevlrpedagio,
            document.fretevlrdespacho,document.fretevlrseccat,document.fretevlritr,document.fretevlrademe,
            document.fretevlroutras,document.indsimplesnac,document.propred,document.indpres,
            document.indpag,document.tpag,document.indintermed,document.destincep,
            document.destinbairro,document.tagdthr,document.taguser,document.docnotedthr,
            document.docnoteuser,document.version,document.prestid,document.prestnome,
            document.prestie,document.prestcmun,document.prestxmun,document.prestuf,
            document.interid,document.internome,document.interie,document.intercmun,
            document.interxmun,document.interuf,document.fretevoltransp,document.tpamb,
            document.tpemit,document.cmotsub,document.xmotsub,document.prestim,
            document.regaptribsn,document.regesptrib,document.tomaim,document.interim,
            document.clocprest,document.cmunnfsemun,document.cverifnfsemun,document.tpsusp,
            document.nprocesso,document.tpimunidade,document.totalret,document.emitim,
            document.nnfsemun,document.ndpsserv,document.dtcompet,document.clocemi,
            document.xlocemi,document.xlocprest,document.ctribmun,document.xtribmun,
            document.destinindie,document.vpag,document.comexaverbstat,document.entregnome,
            document.entregie,document.entregcmun,document.entregxmun,document.entreguf,
            document.retiranome,document.retiraie,document.retiracmun,document.retiraxmun,
            document.retirauf,document.fretepesobruto,document.fretepesoliquido,document.fretepesobrtun,
            document.fretepesoliqun,document.fretequantidade,document.fretequantidadeun,document.stepid,
            document.stepdthr,document.stepuser,document.valorrec,document.emitxbairro,
            document.dtpreventrega,document.cmunfatogericms,document.cmunfatogeribscbs,document.tpnfdebito,
            document.tpnfcredito,document.indfinal,document.tpentegov,document.redutortaxacompragov,
            document.tpopergov,document.refnfe,document.isvalortotal,document.ibscbsbase,
            document.ibsufvalordif,document.ibsufvalordevtrib,document.ibsufvalortotal,document.ibsmunvalordif,
            document.ibsmunvalordevtrib,document.cbsvalordif,document.cbsvalordevtrib,document.CBSValorTotal,
            document.cbsvalorcredpres,document.cbsvalorcredprescondsus,document.ibsmonovalor,document.cbsmonovalor,
            document.ibsmonovalorret,document.cbsmonovalorret,document.ibsvalorestcred,document.cbsvalorestcred,
            document.ibscbsisnfvtot,document.ibsvalortotal,document.ibsvalorcredpres,document.ibsvalorcredprescondsus,
            document.cindop,document.refnfse,document.inddest,document.ibscbsdestcnpj,
            document.ibscbsdestnif,document.ibscbsdestcodnaonif,document.ibscbsdestnome,document.ibscbsinscimobfisc,
            document.ibscbscodcib,document.tprefnfe,document.tpdescrefnfe,document.ibscbsdocfiscalcodmun,
            document.ibscbsdocfiscalnumfiscal,document.ibscbsdocfiscaldescdoc,document.ibscbsdocoutronumero,
            document.ibscbsdocoutrodescricao,document.ibscbsforneccnpj,document.ibscbsfornecnif,document.ibscbsforneccodnaonif,
            document.ibscbsfornecnome,document.ibscbsfornecdtemit,document.ibscbsfornecdtcompet,document.ibsmuntotvalor,
            document.ibsmonovalorsujeitoreten,document.cbsmonovalorsujeitoreten,document.tpreerepres,document.desctpreerepres,
            document.valorreerepres,docitem.chave,docitem.nitem,docitem.cprod,
            docitem.cean,docitem.xprod,docitem.ncm,docitem.nve,
            docitem.extipi,docitem.cest,docitem.cfop,docitem.ucom,
            docitem.qcom,docitem.vuncom,docitem.vprod,docitem.ceantrib,
            docitem.utrib,docitem.qtrib,docitem.vuntrib,docitem.vfrete,
            docitem.vseg,docitem.vdesc,docitem.voutro,docitem.indtot,
            docitem.nfci,docitem.xped,docitem.nitemped,docitem.infadprod,
            docitem.vtottrib,docitem.icmsbase,docitem.icmstaxa,docitem.icmsvalor,
            docitem.icmscdcst,docitem.icmsmodbc,docitem.icmsorig,docitem.icmscsosn,
            docitem.icmsdeson,docitem.icmsmotdes,docitem.icmsfcpbase,docitem.icmsfcptaxa,
            docitem.icmsfcpvalor,docitem.icmsstmod,docitem.icmsstmva,docitem.icmsstredbase,
            docitem.icmsstbase,docitem.icmssttaxa,docitem.icmsstvalor,docitem.icmsstfcpbase,
            docitem.icmsstfcptaxa,docitem.icmsstfcpvalor,docitem.icmscredsntaxa,docitem.icmscredsnvalor,
            docitem.icmsufdestbase,docitem.icmsufdesttaxa,docitem.icmsufintrtaxa,docitem.icmsufdestvalor,
            docitem.icmsufremevalor,docitem.icmsufdestfcpbase,docitem.icmsufdestfcptaxa,docitem.icmsufdestfcpvalor,
            docitem.ipicenq,docitem.ipicdcst,docitem.ipibase,docitem.ipitaxa,
            docitem.ipivalor,docitem.ipidevol,docitem.iibase,docitem.iivalor,
            docitem.iidespadu,docitem.iiiof,docitem.piscdcst,docitem.pisbase,
            docitem.pistaxa,docitem.pisvalor,docitem.cofinscdcst,docitem.cofinsbase,
            docitem.cofinstaxa,docitem.cofinsvalor,docitem.issqncdsrv,docitem.issqnbase,
            docitem.issqntaxa,docitem.issqnvalor,docitem.veicprodtpop,docitem.veicprodchassi,
            docitem.veicprodccor,docitem.veicprodxcor,docitem.veicprodpot,docitem.veicprodcilin,
            docitem.veicprodpesol,docitem.veicprodpesob,docitem.veicprodnserie,docitem.veicprodtpcomb,
            docitem.veicprodnmotor,docitem.veicprodcmt,docitem.veicproddist,docitem.veicprodanomod,
            docitem.veicprodanofab,docitem.veicprodtppint,docitem.veicprodtpveic,docitem.veicprodespveic,
            docitem.veicprodvin,docitem.veicprodcondveic,docitem.veicprodcmod,docitem.veicprodccordenatran,
            docitem.veicprodlota,docitem.veicprodtprest,docitem.icmsredbc,docitem.issqntribut,
            docitem.issqntpret,docitem.piscoftpret,docitem.piscofvretcp,docitem.piscofvretirrf,
            docitem.piscofvretcsll,docitem.icmsstretbase,docitem.icmsstretvalor,docitem.icmsstrettaxa,
            docitem.icmsstsubvalor,docitem.icmsvalordif,docitem.icmstaxadif,docitem.icmsvaloroper,
            docitem.icmsmonoretbaseqtd,docitem.icmsadremrettaxa,docitem.icmsmonoretvalor,docitem.cprodanp,
            docitem.comexqtdaverb,docitem.icmsaliqadrem,docitem.cbenef,docitem.ccredpresumido,
            docitem.pcredpresumido,docitem.vcredpresumido,docitem.ibstipocredpreszfm,docitem.indbemmovelusado,
            docitem.iscdcst,docitem.isclasstrib,docitem.isbase,docitem.istaxa,
            docitem.istaxaespec,docitem.isutrib,docitem.isqtrib,docitem.isvalor,
            docitem.ibscbscdcst,docitem.ibscbsclasstrib as ItemIBSCBSClassTrib,docitem.ibscbsinddoacao,docitem.ibscbsbase as ItemIBSCBSBase,
            docitem.ibsuftaxa,docitem.ibscbstaxadif,docitem.ibscbsvalordif,docitem.ibscbsdevtribvalordev,
            docitem.ibsuftaxared,docitem.ibsuftaxaefet,docitem.ibsufvalor,docitem.ibsmuntaxa,
            docitem.ibsmuntaxadif,docitem.ibsmunvalordif as ItemIBSMunValorDif,docitem.ibsmunvalordevtrib as ItemIBSMunValorDevTrib,docitem.ibsmuntaxared,
            docitem.ibsmuntaxaefet,docitem.ibsvalor as ItemIBSValor,docitem.cbstaxa,
            docitem.cbstaxadif,docitem.cbsvalordif as ItemCBSValorDif,docitem.cbsvalordevtrib as ItemCBSValorDevTrib,docitem.cbstaxared,
            docitem.cbstaxaefet,docitem.cbsvalor,docitem.ibscbstribregcdcst as ItemIBSCBSTribRegCdCst,docitem.ibscbstribregclasstrib as ItemIBSCBSTribRegClassTrib,
            docitem.ibstribregtaxauf,docitem.ibstribregvaloruf as ItemIBSTribRegValorUF,docitem.ibstribregtaxamun,docitem.ibstribregvalormun as ItemIBSTribRegValorMun,
            docitem.cbstribregtaxa,docitem.cbstribregvalor as ItemCBSTribRegValor,docitem.ibstaxacompuf,docitem.ibsvalorcompuf as ItemIBSValorCompUf,
            docitem.ibstaxacompmun,docitem.ibsvalorcompmun as ItemIBSValorCompMun,docitem.cbstaxacompragov,docitem.cbsvalorcompragov as ItemCBSValorCompraGov,
            docitem.bcmonoquant,docitem.ibstaxaadrem,docitem.cbstaxaadrem,docitem.ibsmonovalor as ItemIBSMonoValor,
            docitem.cbsmonovalor as ItemCBSMonoValor,docitem.bcmonoretenquant,docitem.ibstaxaadremreten,docitem.cbstaxaadremreten,
            docitem.bcmonoretquant,docitem.ibstaxaadremret,docitem.ibsvalormonoret,docitem.cbstaxaadremret,
            docitem.cbsvalormonoret,docitem.ibstaxadif,docitem.ibsmonovalordif,docitem.cbsmonotaxadif,
            docitem.cbsmonovalordif,docitem.ibsmonovalortotalitem,docitem.cbsmonovalortotalitem,docitem.ibsvalortransf,
            docitem.cbsvalortransf,docitem.datacompetapur,docitem.ibsvalorcompetapur,docitem.cbsvalorcompetapur,
            docitem.ibsvalorcredestornado,docitem.cbsvalorcredestornado,docitem.credpresbase,docitem.credpresclasstrib as ItemCredPresClassTrib,
            docitem.ibscredprestaxa,docitem.ibscredpresvalor,docitem.ibscredprescondsusvalor,docitem.cbscredprestaxa,
            docitem.cbscredpresvalor,docitem.cbscredprescondsusvalor,docitem.ibszfmdatacompapur,docitem.ibstpcredpreszfm,
            docitem.ibsvalorcredpreszfm,docitem.valortotitem,docitem.refdfekey,docitem.numitemref,
            docitem.ibscbstaxadifuf,docitem.ibscbstaxadifmun,docitem.ibscbscodlocalidadeincid,docitem.ibscbsdesclocalidadeincid,
            docitem.ibscbsvalorcalcreerepres,docitem.ibstaxauf,docitem.ibstaxaredaliquf,docitem.ibstaxaefetuf,
            docitem.ibstaxamun,docitem.ibstaxaredaliqmun,docitem.ibstaxaefetmun,docitem.cbstaxacredpres,
            docitem.cbstotalvalordif,docitem.ibscbcdcst,docitem.redutortaxacompragov as ItemRedutorTaxaCompraGov,docitem.ibscbsisnfvtot as ItemIBSCBSISNFvTot,
            docitem.ibsufvalordif as ItemIBSUFValorDif,docitem.ibsufvalortotal as ItemIBSUFValorTotal,docitem.cbsvalorcredpres as ItemCBSValorCredPres,
            docitem.cbsvalortotal as Itemcbsvalortotal,docitem.ibsmuntotvalor as ItemIBSMunTotValor,docitem.ibsmonovalorsujeitoreten as ItemIBSMonoValorSujeitoReten,docitem.cbsmonovalorsujeitoreten as ItemCBSMonoValorSujeitoReten";

            // The inner join leaves out documents that have no docitem row. It also repeats the
            // document columns once for each matching item, before any grouping applies.
            varFinalSQL += " FROM document INNER JOIN docitem ";
            varFinalSQL += " ON document.Chave = docitem.Chave";
            if (!string.IsNullOrEmpty(varclsSqlWhereClause))
                varFinalSQL += " WHERE " + varclsSqlWhereClause;
            // Agrupamento de dados
            varFinalSQL += await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, true);
            // The returned SQL ends with the text from funcGetDocGroupBySqlAsync, called with
            // true. That text is appended with no added space, after the WHERE clause or, when
            // there is none, directly after the join condition.
            return varFinalSQL;
        }
    }
}
