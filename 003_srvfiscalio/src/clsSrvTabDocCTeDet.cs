/*
 * Builds a detailed CTe listing query in which each document is widened with its tax item columns
 * and with the columns of the documents it links to. funcGetSqlStrSelectAsync first gets the WHERE
 * fragment from funcGetSqlConditionListAsync. It then takes the base column list from
 * funcProcessDocColumnNamesSync and appends the aliased docitem and docref columns and three LEFT
 * JOINs. Last come an optional WHERE and the grouping clause from clsSqlFilter. The total and
 * resume builders return empty strings, so only the list query carries content.
 */
using System;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabDocCTeDet : clsSrvAbsTabData, intSqlHandler
	{
        /// <summary>
        /// Leaves _FeatExtIdent empty, as the plain CTe list class does.
        /// </summary>
        public clsSrvTabDocCTeDet()
        {
            _FeatExtIdent = string.Empty;
        }

        //Return a string with the condition part of SQL string Ex. (parDoc.Chave = docLink.DocKey)
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The filter is not read here, and the method always returns an empty condition.
            return string.Empty;
        }

        //Return a string with the condition part of SQL string
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Same filter chain, in the same order, as the plain CTe list. Any filter that names a
            // table outside document, docitem, doclink or docref needs that table joined in the
            // select below.
            string strWhere = string.Empty;
            strWhere += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByCTeOnlySqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // The trailing " AND " is cut so the fragment can follow WHERE directly. If no filter
            // applies the result is empty and the select leaves out the WHERE.
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        // Return a string with the resume total part of SQL string
        public override string funcGetSqlStrResume(string pFeatType)
        {
            // Returns an empty resume query for every feature type.
            return string.Empty;
        }

        // Return a string with the SQL
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The condition is built before the column text so it can be appended after the joins.
            string strWhere = await funcGetSqlConditionListAsync(pclsDataFilter);

            // The column list comes from the generic helper for Document and DocLink. The text
            // appended next starts with ", ", so it extends that list and needs the list to end
            // without a trailing comma.
            string strSQL = this.funcProcessDocColumnNamesSync<Document, DocLink>();
            // The docitem columns keep their own names as aliases, except ItemIBSCBSBase,
            // ItemIBSUFValorDif and ItemIBSMunValorDif, which gain an Item prefix. The docref
            // columns take a DFe prefix, except DestinCEP and volpesob, which come back under
            // their bare column names. Code that reads the result by column name depends on these
            // exact aliases. The three LEFT JOINs keep documents that have no items or links, with
            // nulls in those columns. They also multiply rows: a document with 2 items and 3 links
            // gives 2 × 3 = 6 rows before grouping. docref is the document table joined to itself
            // through doclink.refkey.
            strSQL += ", doclink.refkey as LinkRefKey " +
                    ", docitem.IBSCBSCdCst as IBSCBSCdCst " +
                    ", docitem.IBSCBSClassTrib as IBSCBSClassTrib " +
                    ", docitem.IBSCBSindDoacao as IBSCBSindDoacao " +
                    ", docitem.IBSCBSBase as ItemIBSCBSBase " +
                    ", docitem.IBSUFTaxa as IBSUFTaxa " +
                    ", docitem.IBSUFTaxaDif as IBSUFTaxaDif " +
                    ", docitem.IBSUFValorDif as ItemIBSUFValorDif " +
                    ", docitem.IBSUFValorDevTrib as IBSUFValorDevTrib " +
                    ", docitem.IBSUFTaxaRed as IBSUFTaxaRed " +
                    ", docitem.IBSUFTaxaEfet as IBSUFTaxaEfet " +
                    ", docitem.IBSUFValor as IBSUFValor " +
                    ", docitem.IBSMunTaxa as IBSMunTaxa " +
                    ", docitem.IBSMunTaxaDif as IBSMunTaxaDif " +
                    ", docitem.IBSMunValorDif as ItemIBSMunValorDif " +
                    ", docitem.IBSMunValorDevTrib as IBSMunValorDevTrib " +
                    ", docitem.IBSMunTaxaRed as IBSMunTaxaRed " +
                    ", docitem.IBSMunTaxaEfet as IBSMunTaxaEfet " +
                    ", docitem.IBSMunTotValor as IBSMunTotValor " +
                    ", docitem.CBSTaxa as CBSTaxa " +
                    ", docitem.CBSTaxaDif as CBSTaxaDif " +
                    ", docitem.CBSValorDif as CBSValorDif " +
                    ", docitem.CBSValorDevTrib as CBSValorDevTrib " +
                    ", docitem.CBSTaxaRed as CBSTaxaRed " +
                    ", docitem.CBSTaxaEfet as CBSTaxaEfet " +
                    ", docitem.IBSCBSTribRegCdCst as IBSCBSTribRegCdCst " +
                    ", docitem.IBSCBSTribRegClassTrib as IBSCBSTribRegClassTrib " +
                    ", docitem.IBSTribRegTaxaUF as IBSTribRegTaxaUF " +
                    ", docitem.IBSTribRegValorUF as IBSTribRegValorUF " +
                    ", docitem.IBSTribRegTaxaMun as IBSTribRegTaxaMun " +
                    ", docitem.IBSTribRegValorMun as IBSTribRegValorMun " +
                    ", docitem.CBSTribRegTaxa as CBSTribRegTaxa " +
                    ", docitem.CBSTribRegValor as CBSTribRegValor " +
                    ", docitem.IBSTaxaCompUF as IBSTaxaCompUF " +
                    ", docitem.IBSValorCompUF as IBSValorCompUF " +
                    ", docitem.IBSTaxaCompMun as IBSTaxaCompMun " +
                    ", docitem.IBSValorCompMun as IBSValorCompMun " +
                    ", docitem.CBSTaxaCompraGov as CBSTaxaCompraGov " +
                    ", docitem.CBSValorCompraGov as CBSValorCompraGov " +
                    ", docitem.IBSValorCredEstornado as IBSValorCredEstornado " +
                    ", docitem.CBSValorCredEstornado as CBSValorCredEstornado " +
                    ", docitem.IBSCBSISNFvTot as IBSCBSISNFvTot " +
                    ", docref.Chave as DFeChave," +
                    " docref.Num as DFeNum, " +
                    " docref.Serie as DFeSerie," +
                    " docref.Valor as DFeValor, " +
                    " docref.DtAut as DFeDtAut," +
                    " docref.DtEmi as DFeDtEmi," +
                    " docref.Model as DFeModel, " +
                    " docref.Version as DFeVersion," +
                    " docref.DVenc as DFeDVenc, " +
                    " docref.xMotivo as DFexMotivo," +
                    " docref.cUf as DFecUf, " +
                    " docref.TpDoc as DFeTpDoc," +
                    " docref.NatOper as DFeNatOper," +
                    " docref.CFOPList as DFeCFOPList, " +
                    " docref.BaseICMS as DFeBaseICMS," +
                    " docref.VlrICMSDeson as DFeVlrICMSDeson, " +
                    " docref.VlrBCST as DFeVlrBCST," +
                    " docref.VlrTotST as DFeVlrTotST, " +
                    " docref.VlrTotProd as DFeVlrTotProd," +
                    " docref.VlrTotFrete as DFeVlrTotFrete, " +
                    " docref.VlrTotSeg as DFeVlrTotSeg," +
                    " docref.VlrTotDesc as DFeVlrTotDesc, " +
                    " docref.VlrTotII as DFeVlrTotII," +
                    " docref.VlrTotIPI as DFeVlrTotIPI, " +
                    " docref.VlrTotIPIDevol as DFeVlrTotIPIDevol," +
                    " docref.VlrTotPIS as DFeVlrTotPIS, " +
                    " docref.VlrTotCOFINS as DFeVlrTotCOFINS," +
                    " docref.VlrTotOutro as DFeVlrTotOutro, " +
                    " docref.VlrTotTrib as DFeVlrTotTrib," +
                    " docref.EmitId as DFeEmitId, " +
                    " docref.EmitNome as DFeEmitNome," +
                    " docref.EmitIE as DFeEmitIE," +
                    " docref.EmitCmun as DFeEmitCmun, " +
                    " docref.EmitXmun as DFeEmitXmun," +
                    " docref.EmitUf as DFeEmitUf," +
                    " docref.TomaId as DFeTomaId, " +
                    " docref.TomaNome as DFeTomaNome," +
                    " docref.TomaIE as DFeTomaIE," +
                    " docref.TomaCmun as DFeTomaCmun, " +
                    " docref.TomaXmun as DFeTomaXmun," +
                    " docref.TomaUf as DFeTomaUf," +
                    " docref.DestinID as DFeDestinId, " +
                    " docref.DestinNome as DFeDestinNome," +
                    " docref.DestinIE as DFeDestinIE," +
                    " docref.DestinCmun as DFeDestinCmun, " +
                    " docref.DestinXmun as DFeDestinXmun," +
                    " docref.DestinCEP," +
                    " docref.DestinUf as DFeDestinUf," +
                    " docref.TranspId as DFeTranspId, " +
                    " docref.TranspNome as DFeTranspNome," +
                    " docref.TranspIE as DFeTranspIE," +
                    " docref.TranspCmun as DFeTranspCmun, " +
                    " docref.TranspXmun as DFeTranspXmun," +
                    " docref.TranspUf as DFeTranspUf," +
                    " docref.DtEntFisc as DFeDtEntFisc, " +
                    " docref.DocNote as DFeDocNote," +
                    " docref.ModFrete as DFeModFrete," +
                    " docref.volpesob" +
                    " FROM document" +
                    " LEFT JOIN docitem on document.chave = docitem.chave " +
                    " LEFT JOIN doclink ON document.chave = doclink.dockey " +
                    " LEFT JOIN document docref ON doclink.refkey = docref.chave " +
                    (string.IsNullOrEmpty(strWhere) ? string.Empty : " WHERE " + strWhere);
            // false is passed on unchanged, and the result is appended as is after the optional
            // WHERE.
            string strGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            
            strSQL += strGroupBy;
            // Returns the full statement: column list, joins, an optional WHERE, then the grouping
            // clause.
            return strSQL;
        }
	}
}
