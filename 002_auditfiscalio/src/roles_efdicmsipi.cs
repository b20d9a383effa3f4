/*
 * Audits one line each of the EFD ICMS/IPI records D100, C176 and C116 against the fiscal
 * documents already stored, using one class per record code. Each funcExecuteAsync splits the raw
 * line into a typed line object by field position and skips lines whose document model it does not
 * handle. It then looks the document up by key and runs the checks in a fixed order, merging every
 * check's clsReturn into one. Each check compares a line value with the stored document value and,
 * on a mismatch, records it through funcAddAuditAsync under a rule code. The instance keeps the
 * current line position in _LinePos, which funcExecuteAsync sets before any check runs.
 */
using System;
using System.Collections.Generic;

using util.fiscal.io;
using data.fiscal.io;
using model.audit.fiscal.io;

namespace audit.fiscal.io
{
  /// <summary>
  /// BLOCO D - Documentos Fiscais II - Serviços (ICMS)
  /// </summary>
  public class clsEfdIcmsIpi007D100 : clsAbsEfdIcmsIpiRoles, intValRole
  {

    #region IMPLEMENTAR ABSTRATO básicos

    /// <summary>
    /// Record code this class answers to; funcIsMine matches incoming parts against it and
    /// funcGetProposal shows it in the progress text.
    /// </summary>
    protected override string funcObjPart() { return "D100"; }

    /// <summary>
    /// Position of the line now being processed, kept as text and returned through funcLinePos; it
    /// stays empty until funcExecuteAsync runs.
    /// </summary>
    string _LinePos = string.Empty;
    protected override string funcLinePos() { return this._LinePos; }

    /// <summary>
    /// Order of work: parse the line, filter by model, look up the stored document, run the
    /// duplicate and status checks, and stop there for cancelled-type situations; otherwise run the
    /// value, operation/emitter and manifest checks, save the link, and finally check referenced
    /// and main documents for a missing D100 link.
    /// </summary>
    public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(DocFiscal pclsFisc, string pDocLine, long pLinePos)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        // Set before any check so that funcLinePos reports this line while the checks below run.
        this._LinePos = pLinePos.ToString();

        //---
        // DOC
        clsEfdIcmsIpi007D100DocLine varDocLine = funcGetDocLine(pDocLine);

        // Only CT-e, CT-e OS and BP-e models continue; for example, a line whose model none of
        // these three tests accepts yields an empty result with no audit and no lookup.
        bool varDocModelFis = false;
        if (clsFunction.funcIsCTe(varDocLine.DocModel)) { varDocModelFis = true; }
        else if (clsFunction.funcIsCTeOs(varDocLine.DocModel)) { varDocModelFis = true; }
        else if (clsFunction.funcIsBPe(varDocLine.DocModel)) { varDocModelFis = true; }
        else { varDocModelFis = false; }

        if (!varDocModelFis) { return varclsReturnFunc; }

        // The result object is replaced, not merged, so whatever the existence check reported
        // becomes the base that later checks add to.
        varclsReturnFunc = await this.funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
        //Se encontrou o Documento, pega
        Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");
        // When no stored document is found, the existence check's result is returned as is and
        // none of the later checks or the link save run.
        if (varclsDoc == null) { return varclsReturnFunc; }

        //Se encontrou os itens, pega
        List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
        // An absent item list becomes an empty one, so funcCheckDocValuesAsync always receives a
        // non-null list for its Simples Nacional ICMS figures.
        if (varclsItemList == null) { varclsItemList = new List<DocItem>(); }

        //Se sim verificar POSTAR NO DOC-LINE-FISC
        varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, varDocLine.DocSitua, varDocLine));
        // Each awaited check's result is added to the returned one, so an error any step caught
        // reaches the caller; audits are recorded inside each check as it runs.
        varclsReturnFunc.AddRange(await funcAbsCheckDocStatusAsync(pclsFisc, varclsDoc, varDocLine.DocSitua, varDocLine));

        // A situation code matching 02, 03, 04 or 05 ends the audit after the duplicate and status
        // checks, so no value, manifest or link work is done for those lines.
        if (clsFunction.IsEqual(varDocLine.DocSitua, "02", "03", false)) { return varclsReturnFunc; }
        if (clsFunction.IsEqual(varDocLine.DocSitua, "04", "05", false)) { return varclsReturnFunc; }

        //---
        varclsReturnFunc.AddRange(await this.funcCheckDocValuesAsync(pclsFisc, varclsDoc, varclsItemList, varDocLine));
        // The line's operation and emitter indicators are passed on their own, apart from the line
        // object, to the shared check.
        varclsReturnFunc.AddRange(await funcAbsCheckDocOperEmitAsync(pclsFisc, varclsDoc, varDocLine.IndOper, varDocLine.IndEmit, varDocLine));
        varclsReturnFunc.AddRange(await this.funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));
        varclsReturnFunc.AddRange(await this.funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLine));

        // The link is saved only after every value and manifest check for the main document has
        // run.
        varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, varDocLine.DocSitua));

        // An empty referenced key skips this block, so only the main document gets the
        // missing-link check below.
        if (!string.IsNullOrEmpty(varDocLine.DocKeyRef))
        {
          //---
          varclsReturnFunc.ClearValues();
          // Values are cleared first, and the DocHeader and ItemList read next come from this
          // second lookup by the referenced key.
          varclsReturnFunc.AddRange(await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKeyRef));
          Document varclsDocRef = varclsReturnFunc.GetObject<Document>("DocHeader");
          // Returning here when the referenced document is not found also skips the main
          // document's check that follows the block.
          if (varclsDocRef == null) { return varclsReturnFunc; }

          List<DocItem> varclsItemListRef = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
          if (varclsItemListRef == null) { varclsItemListRef = new List<DocItem>(); }

          varclsReturnFunc.AddRange(await this.funcCheckDocOutRefManifestAsync(pclsFisc, varclsDocRef, varDocLine));
        }

        // Runs for the main document either when the line has no referenced key or after the
        // referenced document was checked.
        varclsReturnFunc.AddRange(await this.funcCheckDocOutRefManifestAsync(pclsFisc, varclsDoc, varDocLine));

        //---
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      // Exceptions from any step are caught into the result, so the caller always receives a
      // clsReturn instead of a thrown error.
      return varclsReturnFunc;
    }

    public string funcGetProposal() { return "Validando conteúdo do Bloco " + this.funcObjPart() + " ..."; }

    /// <summary>
    /// string.Equals compares ordinally and is case sensitive, so "d100" does not match; a null
    /// part throws before any comparison.
    /// </summary>
    public bool funcIsMine(string pDocPart) { return pDocPart.Equals(this.funcObjPart()); }

    #endregion

    /// <summary>
    /// Compares header fields of the D100 line with the stored CT-e/BP-e, one audit per mismatch;
    /// the date, value, freight, type and ICMS checks run only when the stored document has XML.
    /// </summary>
    async System.Threading.Tasks.Task<clsReturn> funcCheckDocValuesAsync(DocFiscal pclsFisc, Document pclsDoc, List<DocItem> pclsItemList, clsEfdIcmsIpi007D100DocLine pDocLine)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        // The model from the line must match the stored model exactly as IsEqual compares them.
        if (!clsFunction.IsEqual(pDocLine.DocModel, pclsDoc.Model))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-MODEL", pDocLine.DocModel, pclsDoc.Model, pDocLine, pclsDoc, false));
        }

        // The stored number is padded to nine digits like the parsed line number, so stored "123"
        // becomes "000000123" and matches a line value "123".
        string varDocNum = clsFunction.funcGetValue(pclsDoc.Num, "").PadLeft(9, '0');
        if (!clsFunction.IsEqual(pDocLine.DocNum, varDocNum))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc, false));
        }

        // Series are padded to three digits on both sides, so "1" and "001" compare equal.
        string varDocSerie = clsFunction.funcGetValue(pclsDoc.Serie, "").PadLeft(3, '0');
        if (!clsFunction.IsEqual(pDocLine.DocSerie, varDocSerie))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varDocSerie, pDocLine, pclsDoc, false));
        }

        //PelveTix NL não temos o XML da NFSe, neste caso deixar de comparar a data
        if (clsFunction.IsEmpty(pclsDoc.HasXml)) { return varclsReturnFunc; }

        //---Verificar a emissão do documento
        string varDtDocLine = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
        // Both dates are reduced to yyyy-MM-dd text before comparing, so differences in time of
        // day or input format do not raise FISC-ERROR-DTEMIT.
        string varDtDoc = clsFunction.funcGetDate(pclsDoc.DtEmi).ToString("yyyy-MM-dd");
        //---Determinar se os mesmos valores não são iguais
        if (!clsFunction.IsEqual(varDtDocLine, varDtDoc))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varDtDocLine, varDtDoc, pDocLine, pclsDoc, false));
        }

        //---
        if (!clsFunction.IsEqualDouble(pDocLine.DocValue, pclsDoc.Valor))
        {
          // Values are compared as numbers by IsEqualDouble, so text differences such as a
          // trailing zero are not what drive this audit.
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCVAL", pDocLine.DocValue, pclsDoc.Valor, pDocLine, pclsDoc, false));
        }

        //---
        // Verificar o participante de acordo com a Modalidade do Frete
        string varAudRole = string.Empty;
        // varAudRole is set only when the line's freight indicator disagrees with the parties on
        // the document; the two label strings carry the line-side and document-side readings into
        // the audit.
        string varAudRoleFis = string.Empty;
        string varAudRoleDoc = string.Empty;

        // Indicator 0 expects the taker to be the emitter, 1 expects recipient or sender, 2 flags
        // a taker who is any of the three parties, and 9 flags any taker at all; other codes never
        // raise this audit.
        if (clsFunction.IsEqual(pDocLine.DocIndFrt, "0") && !clsFunction.IsEqual(pclsDoc.TomaID, pclsDoc.EmitID))
        {
          varAudRole = "FISC-ERROR-MODFRETE";
          varAudRoleFis = "0 - Por conta do emitente";
        }
        else if (clsFunction.IsEqual(pDocLine.DocIndFrt, "1") && !clsFunction.IsEqual(pclsDoc.TomaID, pclsDoc.DestinID, pclsDoc.RemeteID, false))
        {
          varAudRole = "FISC-ERROR-MODFRETE";
          varAudRoleFis = "1 - Por conta do destinatário / remetente;";
        }
        else if (clsFunction.IsEqual(pDocLine.DocIndFrt, "2") && clsFunction.IsEqual(pclsDoc.TomaID, pclsDoc.EmitID, pclsDoc.DestinID, pclsDoc.RemeteID, false))
        {
          varAudRole = "FISC-ERROR-MODFRETE";
          varAudRoleFis = "2 - Por conta de terceiros";
        }
        else if (clsFunction.IsEqual(pDocLine.DocIndFrt, "9") && !clsFunction.IsEmpty(pclsDoc.TomaID))
        {
          varAudRole = "FISC-ERROR-MODFRETE";
          varAudRoleFis = "9 - Sem cobrança de frete";
        }

        //---
        if (clsFunction.IsEqual(pclsDoc.TomaID, pclsDoc.EmitID))
        {
          // The document-side label is worked out only from which party is the taker: emitter
          // gives 0, recipient or sender gives 1, a taker outside the branch-three comparison
          // gives 2, otherwise 9.
          varAudRoleDoc = "0 - Por conta do emitente";
        }
        else if (clsFunction.IsEqual(pclsDoc.TomaID, pclsDoc.DestinID, pclsDoc.RemeteID, false))
        {
          varAudRoleDoc = "1 - Por conta do destinatário / remetente;";
        }
        else if (!clsFunction.IsEqual(pclsDoc.TomaID, pclsDoc.EmitID, pclsDoc.DestinID, pclsDoc.RemeteID, ""))
        {
          varAudRoleDoc = "2 - Por conta de terceiros";
        }
        else
        {
          varAudRoleDoc = "9 - Sem cobrança de frete";
        }

        //---
        if (!clsFunction.IsEmpty(varAudRole))
        {
          // For example, a line with indicator 0 whose taker equals the recipient is audited with
          // "0 - Por conta do emitente" on the line side and "1 - Por conta do destinatário /
          // remetente;" on the document side.
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, varAudRole, varAudRoleFis, varAudRoleDoc, pDocLine, pclsDoc, false));
        }

        //---
        //---
        // Carregar o tipo do Documento FISCAL CTe
        if (!clsFunction.IsEqualDouble(pDocLine.TipoDoc, pclsDoc.TpDoc))
        {
          // Each side is shown as its code followed by the description funcGetTipoDoc gives for
          // that code under the stored document's model.
          string varValueFis = pDocLine.TipoDoc + " - " + this.varclsDFeCodes.funcGetTipoDoc(pclsDoc.Model, pDocLine.TipoDoc);
          string varValueDoc = pclsDoc.TpDoc + " - " + this.varclsDFeCodes.funcGetTipoDoc(pclsDoc.Model, pclsDoc.TpDoc);

          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-TPDOC", varValueFis, varValueDoc, pDocLine, pclsDoc, false));
        }

        // Carregar os Impostos do Documento FISCAL
        clsSimplesIcms varSimplesIcms = funcSimplesIcmsData(pclsDoc, pclsItemList);

        // The state ICMS base is preferred; the other-state base is used only when the first is
        // empty.
        string varDocBaseICMS = !clsFunction.IsEmpty(pclsDoc.BaseICMS) ? pclsDoc.BaseICMS : pclsDoc.BaseICMSOutraUF;
        // For Simples Nacional issuers with no numeric base on the header, the base from
        // funcSimplesIcmsData, built from the header and the items, is used instead.
        if (!clsFunction.IsEmpty(pclsDoc.IndSimplesNac) && clsFunction.IsEmptyDouble(varDocBaseICMS)) { varDocBaseICMS = varSimplesIcms.IcmsBase; }

        if (!clsFunction.IsEqualDouble(pDocLine.DocVlrBcIcms, varDocBaseICMS))
        {
          // The rule code depends on the Simples Nacional indicator, so the same mismatch is
          // reported as BASEICMS or as BASEICSN.
          string varAudRoleBase = clsFunction.IsEmpty(pclsDoc.IndSimplesNac) ? "FISC-ERROR-BASEICMS" : "FISC-ERROR-BASEICSN";
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, varAudRoleBase, pDocLine.DocVlrBcIcms, varDocBaseICMS, pDocLine, pclsDoc, false));
        }

        //---Verificar o Valor do ICMS
        string varDocValorICMS = !clsFunction.IsEmpty(pclsDoc.ValorICMS) ? pclsDoc.ValorICMS : pclsDoc.ValorICMSOutraUF;
        // Same fallback as for the base: state value, then other-state value, then the Simples
        // Nacional figure when the issuer is in that regime and the header value is numerically
        // empty.
        if (!clsFunction.IsEmpty(pclsDoc.IndSimplesNac) && clsFunction.IsEmptyDouble(varDocValorICMS)) { varDocValorICMS = varSimplesIcms.IcmsValor; }

        if (!clsFunction.IsEqualDouble(pDocLine.DocVlrIcms, varDocValorICMS))
        {
          string varAudRoleICMS = clsFunction.IsEmpty(pclsDoc.IndSimplesNac) ? "FISC-ERROR-VLRICMS" : "FISC-ERROR-VLRICSN";
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, varAudRoleICMS, pDocLine.DocVlrIcms, varDocValorICMS, pDocLine, pclsDoc, false));
        }
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Reports a stored document emitted by the taxpayer whose manifestation code shows a
    /// disagreement or unknown operation, unless it already has a D100 link.
    /// </summary>
    async System.Threading.Tasks.Task<clsReturn> funcCheckDocOutManifestAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi007D100DocLine pDocLine)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        // Documents not marked as emitted are never audited here.
        if (clsFunction.IsEmpty(pclsDoc.Emitida)) { return varclsReturnFunc; }

        string varAudRole = string.Empty;
        string varDocValue = string.Empty;
        string varFisValue = string.Empty;

        // The first matching test wins, so a code accepted by both the NF-e and the CT-e
        // disagreement tests is reported as an NF-e disagreement.
        if (this.varclsDFeCodes.IsNFeDisagree(pclsDoc.ManifCode))
        {
          varAudRole = "DOC-PROPR-NFE-DISAGR";
          varDocValue = "Operação não realizada";
          varFisValue = "Regular";
        }
        else if (this.varclsDFeCodes.IsNFeUnknow(pclsDoc.ManifCode))
        {
          varAudRole = "DOC-PROPR-NFE-UNKNOW";
          varDocValue = "Operação desconhecida";
          varFisValue = "Regular";
        }
        else if (this.varclsDFeCodes.IsCTeDisagree(pclsDoc.ManifCode))
        {
          varAudRole = "DOC-PROPR-CTE-DISAGR";
          varDocValue = "Desacordo do Serviço";
          varFisValue = "Regular";
        }

        // A code that matches none of the three tests raises nothing, and no link lookup is made.
        if (clsFunction.IsEmpty(varAudRole)) { return varclsReturnFunc; }
        // An existing D100 link for the document key suppresses the audit.
        if (await this.varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart(pclsFisc, pclsDoc.Chave, "D100", "", "") != null) { return varclsReturnFunc; }

        // The line's own value is passed as the fiscal side ("Regular") and the manifestation
        // reading as the document side, with the final flag set to true.
        varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, varAudRole, varFisValue, varDocValue, pDocLine, pclsDoc, true));
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Raises DOC-REFR-WHT-MAIN for an emitted document that has no D100 link for its key.
    /// </summary>
    async System.Threading.Tasks.Task<clsReturn> funcCheckDocOutRefManifestAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi007D100DocLine pDocLine)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        if (clsFunction.IsEmpty(pclsDoc.Emitida)) { return varclsReturnFunc; }
        if (await this.varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart(pclsFisc, pclsDoc.Chave, "D100", "", "") == null)
        {
          // Recorded under the stored document's own key rather than the line key, so a referenced
          // document is audited under its own key.
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pclsDoc.Chave, "DOC-REFR-WHT-MAIN", "", "", pDocLine, pclsDoc, true));
        }
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    //---
    clsEfdIcmsIpi007D100DocLine funcGetDocLine(string pLine)
    {
      // Fields are read by position in the split line: 2 to 7 are indicators, participant, model,
      // situation and series, and 9 to 20 are number, key, dates, type, referenced key, values,
      // freight indicator and ICMS figures.
      clsEfdIcmsIpi007D100DocLine varDocLine = new clsEfdIcmsIpi007D100DocLine {
        IndOper = clsAuditGeral.funcGetValue(pLine, 2),
        IndEmit = clsAuditGeral.funcGetValue(pLine, 3),
        CodPart = clsAuditGeral.funcGetValue(pLine, 4),
        DocModel = clsAuditGeral.funcGetValue(pLine, 5),
        DocSitua = clsAuditGeral.funcGetValue(pLine, 6),
        DocSerie = clsAuditGeral.funcGetValue(pLine, 7)
      };
      // Padding matches the three-digit width applied to the stored series in
      // funcCheckDocValuesAsync.
      varDocLine.DocSerie = varDocLine.DocSerie.PadLeft(3, '0');

      varDocLine.DocNum = clsAuditGeral.funcGetValue(pLine, 9);
      // Padding matches the nine-digit width applied to the stored number before comparison.
      varDocLine.DocNum = varDocLine.DocNum.PadLeft(9, '0');

      varDocLine.DocKey = clsAuditGeral.funcGetValue(pLine, 10);
      varDocLine.DocDate = clsAuditGeral.funcGetValue(pLine, 11);
      varDocLine.DocDtSrv = clsAuditGeral.funcGetValue(pLine, 12);
      varDocLine.TipoDoc = clsAuditGeral.funcGetValue(pLine, 13);
      // An empty referenced key is what makes funcExecuteAsync skip the referenced-document block.
      varDocLine.DocKeyRef = clsAuditGeral.funcGetValue(pLine, 14);

      varDocLine.DocValue = clsAuditGeral.funcGetValue(pLine, 15);
      varDocLine.DocVlrDesc = clsAuditGeral.funcGetValue(pLine, 16);
      varDocLine.DocIndFrt = clsAuditGeral.funcGetValue(pLine, 17);
      varDocLine.DocVlrMerc = clsAuditGeral.funcGetValue(pLine, 18);
      varDocLine.DocVlrBcIcms = clsAuditGeral.funcGetValue(pLine, 19);
      varDocLine.DocVlrIcms = clsAuditGeral.funcGetValue(pLine, 20);
      return varDocLine;
    }
  }

  /// <summary>
  /// BLOCO C - Documentos Fiscais I – Mercadorias (ICMS/IPI)
  /// Classe para Análise de Documento ProC176
  /// EFD-C176
  /// </summary>
  public class clsEfdIcmsIpi004C176 : clsAbsEfdIcmsIpiRoles, intValRole
  {

    #region IMPLEMENTAR ABSTRATO básicos
    /// <summary>
    /// Record code C176, used by funcIsMine and the proposal text.
    /// </summary>
    protected override string funcObjPart() { return "C176"; }

    string _LinePos = string.Empty;
    protected override string funcLinePos() { return this._LinePos; }

    /// <summary>
    /// One C176 line can name two documents, the last acquisition and the retention; each is
    /// audited in turn when it is an NF-e, and a missing stored document only skips that half's
    /// checks instead of ending the run.
    /// </summary>
    public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(DocFiscal pclsFisc, string pDocLine, long pLinePos)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        this._LinePos = pLinePos.ToString();

        //---ÚLTIMA AQUISIÇÃO--55--
        clsEfdIcmsIpi004C176DocLine varDocLineUlti = this.funcGetDocLineUltim(pDocLine);
        // The last-acquisition half is audited only when its model field passes the NF-e test.
        if (clsFunction.funcIsNFe(varDocLineUlti.DocModel))
        {
          // Replaces the result object, so the existence result becomes the base for this half.
          varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLineUlti.DocKey);
          Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");

          List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
          if (varclsItemList == null) { varclsItemList = new List<DocItem>(); }

          // Se sim verificar POSTAR NO DOC-LINE-FISC
          if (varclsDoc != null)
          {
            varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, string.Empty, varDocLineUlti));
            varclsReturnFunc.AddRange(await this.funcCheckDocValuesAsync(pclsFisc, varclsDoc, varDocLineUlti));
            varclsReturnFunc.AddRange(await this.funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLineUlti));
            varclsReturnFunc.AddRange(await this.funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLineUlti));
            // Both halves save their link with an empty situation, since the C176 line carries
            // none.
            varclsReturnFunc.AddRange(await this.funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, string.Empty));
          }
        }

        //---RETENÇÃO--55--
        clsEfdIcmsIpi004C176DocLine varDocLineReten = this.funcGetDocLineReten(pDocLine);
        // The retention half takes its model from its key, not from a model field.
        if (clsFunction.funcIsNFe(varDocLineReten.DocModel))
        {
          // Values are cleared before the second lookup so that the DocHeader read next comes from
          // the retention key, while messages already merged stay in the same result object.
          varclsReturnFunc.ClearValues();
          varclsReturnFunc.AddRange(await funcAbsCheckDocExistAsync(pclsFisc, varDocLineReten.DocKey));
          Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");

          List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
          if (varclsItemList == null) { varclsItemList = new List<DocItem>(); }

          // Se sim verificar POSTAR NO DOC-LINE-FISC
          if (varclsDoc != null)
          {
            varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, string.Empty, varDocLineReten));
            varclsReturnFunc.AddRange(await this.funcCheckDocValuesAsync(pclsFisc, varclsDoc, varDocLineReten));
            varclsReturnFunc.AddRange(await this.funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLineReten));
            varclsReturnFunc.AddRange(await this.funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLineReten));
            varclsReturnFunc.AddRange(await this.funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, string.Empty));
          }
        }
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    public string funcGetProposal() { return "Validando conteúdo do Bloco " + this.funcObjPart() + " ..."; }

    public bool funcIsMine(string pDocPart) { return pDocPart.Equals(this.funcObjPart()); }

    #endregion

    /// <summary>
    /// Compares number, series and participant of a C176 half with the stored NF-e, raising one
    /// audit per mismatch.
    /// </summary>
    async System.Threading.Tasks.Task<clsReturn> funcCheckDocValuesAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi004C176DocLine pDocLine)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {

        string varDocNum = clsFunction.funcGetValue(pclsDoc.Num, "").PadLeft(9, '0');
        if (!clsFunction.IsEqual(pDocLine.DocNum, varDocNum))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc, false));
        }

        string varDocSerie = clsFunction.funcGetValue(pclsDoc.Serie, "").PadLeft(3, '0');
        if (!clsFunction.IsEqual(pDocLine.DocSerie, varDocSerie))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varDocSerie, pDocLine, pclsDoc, false));
        }

        // The participant code from the line must equal the stored emitter identifier.
        if (!clsFunction.IsEqual(pDocLine.CodPart, pclsDoc.EmitID))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-PARTNER", pDocLine.CodPart, pclsDoc.EmitID, pDocLine, pclsDoc, false));
        }
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    /// <summary>
    /// For an emitted NF-e, raises DOC-REFR-WHT-MAIN when no C100 link exists for its key.
    /// </summary>
    async System.Threading.Tasks.Task<clsReturn> funcCheckDocOutManifestAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi004C176DocLine pDocLine)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        if (clsFunction.IsEmpty(pclsDoc.Emitida)) { return varclsReturnFunc; }
        if (await this.varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart(pclsFisc, pclsDoc.Chave, "C100", "", "") == null)
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "DOC-REFR-WHT-MAIN", "", "", pDocLine, pclsDoc, true));
        }
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    //---
    clsEfdIcmsIpi004C176DocLine funcGetDocLineUltim(string pLine)
    {
      // Last-acquisition fields come from positions 2, 3, 4, 6 and 10 of the line.
      clsEfdIcmsIpi004C176DocLine varDocLine = new clsEfdIcmsIpi004C176DocLine {
        DocModel = clsAuditGeral.funcGetValue(pLine, 2),
        DocNum = clsAuditGeral.funcGetValue(pLine, 3)
      };
      varDocLine.DocNum = varDocLine.DocNum.PadLeft(9, '0');

      varDocLine.DocSerie = clsAuditGeral.funcGetValue(pLine, 4);
      varDocLine.DocSerie = varDocLine.DocSerie.PadLeft(3, '0');

      varDocLine.CodPart = clsAuditGeral.funcGetValue(pLine, 6);
      varDocLine.DocKey = clsAuditGeral.funcGetValue(pLine, 10);

      return varDocLine;
    }

    /// <summary>
    /// Retention fields come from positions 20 to 23; the model is left to be derived below.
    /// </summary>
    clsEfdIcmsIpi004C176DocLine funcGetDocLineReten(string pLine)
    {
      clsEfdIcmsIpi004C176DocLine varDocLine = new clsEfdIcmsIpi004C176DocLine {
        DocKey = clsAuditGeral.funcGetValue(pLine, 20),       // 20 COD_DOC_IMP
        DocSerie = clsAuditGeral.funcGetValue(pLine, 22)
      };                                                    // 22 SERIE
      varDocLine.DocSerie = varDocLine.DocSerie.PadLeft(3, '0');

      varDocLine.DocNum = clsAuditGeral.funcGetValue(pLine, 23);        // 23 NUM_DOC
      varDocLine.DocNum = varDocLine.DocNum.PadLeft(9, '0');

      varDocLine.CodPart = clsAuditGeral.funcGetValue(pLine, 21);       // 21 COD_PART

      // The model is derived from the key itself, so an empty or unrecognised key gives whatever
      // funcGetDFeModel returns, and the NF-e test in funcExecuteAsync then decides whether this
      // half runs.
      varDocLine.DocModel = clsFunction.funcGetDFeModel(varDocLine.DocKey);

      return varDocLine;
    }
  }

  /// <summary>
  /// BLOCO C - Documentos Fiscais I – Mercadorias (ICMS/IPI)
  /// Classe para Análise de Documento ProC116
  /// EFD_SAT-C116
  /// </summary>
  public class clsEfdIcmsIpi003C116 : clsAbsEfdIcmsIpiRoles, intValRole
  {

    #region IMPLEMENTAR ABSTRATO básicos
    /// <summary>
    /// Record code C116, used by funcIsMine and the proposal text.
    /// </summary>
    protected override string funcObjPart() { return "C116"; }

    string _LinePos = string.Empty;
    protected override string funcLinePos() { return this._LinePos; }

    /// <summary>
    /// Audits a C116 line for a CF-e SAT: existence, duplicate, number and date, manifests, then
    /// link save; there is no status check and no situation-based early return.
    /// </summary>
    public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(DocFiscal pclsFisc, string pDocLine, long pLinePos)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        this._LinePos = pLinePos.ToString();

        //---
        // DOC
        clsEfdIcmsIpi003C116DocLine varDocLine = funcGetDocLine(pDocLine);

        // Models not accepted by the CF-e SAT test end the audit with an empty result.
        if (!clsFunction.funcIsCFeSat(varDocLine.DocModel)) { return varclsReturnFunc; }

        varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
        //Se encontrou o Documento, pega
        Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");
        if (varclsDoc == null) { return varclsReturnFunc; }

        //Se encontrou os itens, pega
        List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
        if (varclsItemList == null) { varclsItemList = new List<DocItem>(); }

        //Se sim verificar POSTAR NO DOC-LINE-FISC
        varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, string.Empty, varDocLine));

        //---
        varclsReturnFunc.AddRange(await this.funcCheckDocValuesAsync(pclsFisc, varclsDoc, varDocLine));
        varclsReturnFunc.AddRange(await this.funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));
        varclsReturnFunc.AddRange(await this.funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLine));

        // The link is saved with an empty situation after all checks.
        varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, string.Empty));
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    public string funcGetProposal() { return "Validando conteúdo do Bloco " + this.funcObjPart() + " ..."; }

    public bool funcIsMine(string pDocPart) { return pDocPart.Equals(this.funcObjPart()); }

    #endregion

    /// <summary>
    /// Only the number is always compared; the date comparison needs the stored XML flag.
    /// </summary>
    async System.Threading.Tasks.Task<clsReturn> funcCheckDocValuesAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi003C116DocLine pDocLine)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        // Verificar o número do documento
        string varDocNum = clsFunction.funcGetValue(pclsDoc.Num, "").PadLeft(9, '0');
        if (!clsFunction.IsEqual(pDocLine.DocNum, varDocNum))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc, false));
        }

        //PelveTix NL não temos o XML da NFSe, neste caso deixar de comparar a data
        if (clsFunction.IsEmpty(pclsDoc.HasXml)) { return varclsReturnFunc; }

        //---Verificar a emissão do documento
        string varDtDocLine = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
        // Both dates are formatted as yyyy-MM-dd text, so only the calendar day is compared.
        string varDtDoc = clsFunction.funcGetDate(pclsDoc.DtEmi).ToString("yyyy-MM-dd");
        //---Determinar se os mesmos valores não são iguais
        if (!clsFunction.IsEqual(varDtDocLine, varDtDoc))
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varDtDocLine, varDtDoc, pDocLine, pclsDoc, false));
        }
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    /// <summary>
    /// For an emitted CF-e, raises DOC-REFR-WHT-MAIN when no C800 link exists for its key.
    /// </summary>
    async System.Threading.Tasks.Task<clsReturn> funcCheckDocOutManifestAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi003C116DocLine pDocLine)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        // Verificar se a Nota está emitida
        if (clsFunction.IsEmpty(pclsDoc.Emitida)) { return varclsReturnFunc; }
        if (await this.varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart(pclsFisc, pclsDoc.Chave, "C800", "", "") == null)
        {
          varclsReturnFunc.AddRange(await this.funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "DOC-REFR-WHT-MAIN", "", "", pDocLine, pclsDoc, true));
        }
      }
      catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }

      return varclsReturnFunc;
    }

    //---
    clsEfdIcmsIpi003C116DocLine funcGetDocLine(string pLine)
    {
      // C116 fields come from positions 2 to 6: model, SAT serial number, key, number and date.
      clsEfdIcmsIpi003C116DocLine varDocLine = new clsEfdIcmsIpi003C116DocLine {
        DocModel = clsAuditGeral.funcGetValue(pLine, 2),
        NumSrSat = clsAuditGeral.funcGetValue(pLine, 3),
        DocKey = clsAuditGeral.funcGetValue(pLine, 4),
        DocNum = clsAuditGeral.funcGetValue(pLine, 5)
      };
      // The C116 number is padded to nine digits, the same width as the stored document number
      // padded before comparison in funcCheckDocValuesAsync.
      varDocLine.DocNum = varDocLine.DocNum.PadLeft(9, '0');

      varDocLine.DocDate = clsAuditGeral.funcGetValue(pLine, 6);

      return varDocLine;
    }
  }
}
