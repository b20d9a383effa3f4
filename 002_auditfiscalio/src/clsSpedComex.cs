/*
 * Reads a pipe-delimited SPED ICMS/IPI text file into a tree of record objects, fills the tree's
 * export records (1100, 1105, 1110) from stored DUE and NF-e data, updates the line counters, and
 * writes a copy of the file next to the source. A caller first runs funcGetDataAsync on the path
 * to parse it, then passes the path and the returned tree to funcSetDataAsync. funcSetDataAsync
 * runs funcGetComexDataAsync, which uses funcGetDueListAsync and changes the tree in place, and
 * then funcSetComexDataAsync, which reads the source again and swaps regenerated records for
 * serialized tree content. Results travel in clsReturn values named "Object" or "DocFilePath", and
 * progress text goes out through the status event. Encoding detection writes its trial copies to
 * the same destination path that the final output uses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;
using model.audit.fiscal.io.Comex;

namespace audit.fiscal.io
{
  /// <summary>
  /// Holds only data-access helpers and an event, so all the data for one run lives in the
  /// clsBlockLine0000 tree that the caller passes between funcGetDataAsync and funcSetDataAsync.
  /// </summary>
  public class clsSpedComex
  {
    /// <summary>
    /// Raised through OnEventDocFileSrvStatus with Portuguese progress text at each stage: encoding
    /// detection, reading, per-DUE generation and writing.
    /// </summary>
    public event EventDocFileSrvStatusHandler EventDocFileStatusSrv;

    /// <summary>
    /// Data-access helpers shared by every method of the instance; funcGetComexDataAsync also
    /// creates fresh clsDataDueItem and clsDataDueItemRem objects for some queries instead of using
    /// these fields.
    /// </summary>
    private clsDataDueHeader varclsDataDueHeader = new clsDataDueHeader();
    private clsDataDueItem varclsDataDueItem = new clsDataDueItem();
    private clsDataDoc varclsDataDoc = new clsDataDoc();
    private clsDataDocItem varclsDataDocItem = new clsDataDocItem();
    /// <summary>
    /// Reads the CFOP parameter lists and the remembered code page, and writes the detected code
    /// page back, so it carries state from one run to the next.
    /// </summary>
    private clsDataParameter varclsDataParam = new clsDataParameter();


    /// <summary>
    /// Second step for a caller that already holds the tree from funcGetDataAsync. It fills in the
    /// export block, and only when that step ends without messages it writes the output file; the
    /// returned clsReturn carries either those messages or the path of the new file.
    /// </summary>
    public async Task<clsReturn> funcSetDataAsync(
      string pSourceFile
      , model.audit.fiscal.io.Comex.clsBlockLine0000 pObjSource)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        // funcGetComexDataAsync changes pObjSource itself and hands back that same object under
        // "Object", so the tree the caller holds also changes, even when the write is later
        // skipped.
        varclsReturnFunc = await funcGetComexDataAsync(
          pObjSource);
        // Warnings such as a missing NF-e or an empty DUE list come back as messages, and this
        // return stops the file from being written with an incomplete export block.
        if (varclsReturnFunc.HasMessage())
        {
          return varclsReturnFunc;
        }

        var varclsObject = varclsReturnFunc.GetObject<model.audit.fiscal.io.Comex.clsBlockLine0000>("Object");
        // funcGetComexDataAsync returns a result with no tree when the parsed file had no 1001
        // record, and this check ends the run there without writing anything.
        if (varclsObject == null)
        {
          return varclsReturnFunc;
        }

        varclsReturnFunc = await funcSetComexDataAsync(pSourceFile, varclsObject);
      }
      catch (Exception clsError)
      {
        varclsReturnFunc.AddException(clsError);
      }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Picks the DUE headers for the file's period and taxpayer that carry at least one item tied
    /// to a direct-export NF-e of that taxpayer. funcGetComexDataAsync calls it and then walks the
    /// same items again with the same test to build the records. The list is returned under
    /// "Object" and may be empty.
    /// </summary>
    public async Task<clsReturn> funcGetDueListAsync(
      model.audit.fiscal.io.Comex.clsBlockLine0000 pclsObject)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      List<DueHeader> varDueList = new List<DueHeader>();

      try
      {
        // The period comes from the 0000 record, and the dates are sent to the data layer as text
        // in the year.month.day format with dots.
        string varDateBegin = clsAuditGeral.funcGetDate(pclsObject.DT_INI).ToString("yyyy.MM.dd");
        string varDateEndOf = clsAuditGeral.funcGetDate(pclsObject.DT_FIN).ToString("yyyy.MM.dd");

        // The CNPJ is used whenever it is not empty, and the CPF only as a fallback; this value is
        // matched against NF-e keys below.
        string varIdent = !clsFunction.IsEmpty(pclsObject.CNPJ) ?
          pclsObject.CNPJ : pclsObject.CPF;

        // This error is reached only when the CNPJ is empty and the CPF field is null.
        if (varIdent == null)
        {
          varclsReturnFunc.AddError(
            "Não foi possível encontrar CPF ou CNPJ, " +
            "verifique se o arquivo não está corrompido ou incompleto.");
          return varclsReturnFunc;
        }

        // Headers come from funcGetListDtAverbAsync for the taxpayer and period; the list may hold
        // the same DUE number more than once, and the loop below removes repeats.
        List<DueHeader> varTempList = await varclsDataDueHeader.funcGetListDtAverbAsync(
          varIdent, varDateBegin, varDateEndOf);

        // The CFOP list is a single parameter string, and the test below searches for the item's
        // CFOP inside that text instead of splitting it into separate codes.
        string varDirectCfopList = await varclsDataParam.funcGetAsync(
          "Exp-Dir-NFe-Mae-Cfop-List", true, true, false);

        string varIndirectCfopList = await varclsDataParam.funcGetAsync(
          "Exp-Ind-NFe-Reme-Cfop-List", true, true, false);

        foreach (var varclsDueHeader in varTempList)
        {
          // A DUE number that was already accepted is skipped, so a repeated header, for example
          // under another Filial, appears in the result only once.
          if (!varDueList.Any(r => clsFunction.IsEqual(r.Num, varclsDueHeader.Num)))
          {
            // The items are loaded by Filial and DUE number and checked one by one until one
            // passes the export test.
            foreach (var varclsDueItem in await varclsDataDueItem.funcGetListByKeyAsync(
              varclsDueHeader.Filial, varclsDueHeader.Num))
            { 
              string varExpCfop = clsFunction.funcGetValue(varclsDueItem.ExpNFeItemCfop, "");
              if (varDirectCfopList.Contains(varExpCfop) &&
                !clsFunction.IsEmpty(varclsDueItem.ExpNFe) &&
                varclsDueItem.ExpNFe.Contains(varIdent))
              {
                varDueList.Add(varclsDueHeader);
                // One qualifying item is enough to keep the header, so the remaining items of that
                // DUE are not checked.
                break;
              }
            }
          }
        }

        // Values are cleared first so that "Object" holds only the DUE list, even when it is
        // empty.
        varclsReturnFunc.ClearValues();
        varclsReturnFunc.AddValue(new clsValue("Object", varDueList));
      }
      catch (Exception clsError)
      {
        varclsReturnFunc.AddException(clsError);
      }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Adds the export records for every qualifying DUE to the tree and then updates each counter
    /// record for the lines it added. It returns early, without touching any counter, when there is
    /// no 1001 record, no DUE, or any warning or error. On success the same tree object is returned
    /// under "Object" for funcSetComexDataAsync to write.
    /// </summary>
    private async Task<clsReturn> funcGetComexDataAsync(
      model.audit.fiscal.io.Comex.clsBlockLine0000 pclsObject)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        // The number of records of each type added in this run; after the loop these amounts are
        // added to the 0990, 1990, 9900, 9990 and 9999 counts.
        int varLines0150 = 0;
        int varLines0200 = 0;
        int varLines1100 = 0;
        int varLines1105 = 0;
        int varLines1110 = 0;

        model.audit.fiscal.io.Comex.clsBlockLine1001 varLine1001Item = pclsObject.Line1001Item;
        // A file without a 1001 record gets no export block, and the returned empty result makes
        // funcSetDataAsync stop.
        if (varLine1001Item == null)
        {
          return varclsReturnFunc;
        }

        string varDateBegin = clsAuditGeral.funcGetDate(pclsObject.DT_INI).ToString("yyyy.MM.dd");
        string varDateEndOf = clsAuditGeral.funcGetDate(pclsObject.DT_FIN).ToString("yyyy.MM.dd");
        OnEventDocFileSrvStatus(
          "Obtendo exportações concluídas entre " + varDateBegin + " e " + varDateEndOf + " ...");

        string varIdent = !clsFunction.IsEmpty(pclsObject.CNPJ) ?
          pclsObject.CNPJ : pclsObject.CPF;

        // The result object is replaced here, so warnings from the DUE query stay in it; only an
        // error stops the run at this point.
        varclsReturnFunc = await funcGetDueListAsync(pclsObject);
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        List<DueHeader> varDueList = varclsReturnFunc.GetObject<List<DueHeader>>("Object");
        // With no qualifying DUE in the period, the method returns a warning and the file is left
        // as it is.
        if (varDueList.Count <= 0)
        {
          string varMensagem =
          "Nenhuma DUE com exportação concluída entre " + varDateBegin + " e " + varDateEndOf + ".";
          varclsReturnFunc.AddWarn(varMensagem);
          return varclsReturnFunc;
        }

        funcGetPaisList();

        // The 1001 and 1010 flags are set to fixed values because the block is about to receive
        // export records; the 1010 record is created when the source file had none.
        varLine1001Item.REG = "1001";
        varLine1001Item.IND_MOV = "0";

        if (varLine1001Item.Line1010Item == null)
        {
          varLine1001Item.Line1010Item = new model.audit.fiscal.io.Comex.clsBlockLine1010();
        }

        varLine1001Item.Line1010Item.REG = "1010";
        varLine1001Item.Line1010Item.IND_EXP = "S";

        string varDirectCfopList = await varclsDataParam.funcGetAsync(
          "Exp-Dir-NFe-Mae-Cfop-List", true, true, false);

        string varIndirectCfopList = await varclsDataParam.funcGetAsync(
          "Exp-Ind-NFe-Reme-Cfop-List", true, true, false);

        // A new list replaces any 1100 list in the tree; funcGetDataAsync has already refused
        // files that contained 1100 records, so none are lost here.
        varLine1001Item.Line1010Item.Line1100List = new List<model.audit.fiscal.io.Comex.clsBlockLine1100>();
        foreach (var varclsDueHeader in varDueList)
        {
          OnEventDocFileSrvStatus(
            "Gerando dados do SPED para DUE " + varclsDueHeader.Num + " ...");

          // One 1100 record is built per DUE. IND_DOC "2" is the code that funcGetTipoDocDesc
          // describes as a single export declaration.
          model.audit.fiscal.io.Comex.clsBlockLine1100 varLine1100Item = new model.audit.fiscal.io.Comex.clsBlockLine1100();
          varLine1100Item.REG = "1100";
          varLine1100Item.IND_DOC = "2";
          varLine1100Item.NRO_DE = varclsDueHeader.Num;
          // Dates are written as day, month and a four-digit year with no separators, which is a
          // different format from the dotted period dates used for the queries.
          varLine1100Item.DT_DE = clsFunction.funcGetDate(varclsDueHeader.DataDue).ToString("ddMMyyyy");
          varLine1100Item.NAT_EXP = varclsDueHeader.NatOper;
          // NRO_RE and DT_RE are written as empty fields, which funcGetDataFromObject turns into
          // adjacent pipes.
          varLine1100Item.NRO_RE = string.Empty;
          varLine1100Item.DT_RE = string.Empty;
          varLine1100Item.CHC_EMB = varclsDueHeader.ConEmbNum;

          // The bill-of-lading date is filled only when the DUE has one; otherwise the field is
          // left empty rather than given a converted default date.
          if (!clsFunction.IsEmpty(varclsDueHeader.ConEmbData))
          {
            varLine1100Item.DT_CHC = clsFunction.funcGetDate(varclsDueHeader.ConEmbData).ToString("ddMMyyyy");
          }
          else
          { 
            varLine1100Item.DT_CHC = string.Empty;
          }

          varLine1100Item.DT_AVB = clsFunction.funcGetDate(varclsDueHeader.DataAverb).ToString("ddMMyyyy");
          varLine1100Item.TP_CHC = varclsDueHeader.ConEmbTipo;
          varLine1100Item.PAIS = varclsDueHeader.PaisDest;

          // The 1100 record is added before its items are processed, so it is written and counted
          // even when every one of its items is later skipped with a warning.
          varLine1001Item.Line1010Item.Line1100List.Add(varLine1100Item);
          varLines1100 += 1;

          // The items are loaded again with the same filter as funcGetDueListAsync, so every DUE
          // that reaches this point has at least one item that passes the test below.
          List<DueItem> varDueItemList = await new clsDataDueItem().funcGetListByKeyAsync(
            varclsDueHeader.Filial, varclsDueHeader.Num);

          varLine1100Item.Line1105List = new List<model.audit.fiscal.io.Comex.clsBlockLine1105>();
          foreach (var varclsDueItem in varDueItemList)
          {
            string varExpCfop = clsFunction.funcGetValue(varclsDueItem.ExpNFeItemCfop, "");
            if (varDirectCfopList.Contains(varExpCfop) &&
              !clsFunction.IsEmpty(varclsDueItem.ExpNFe) &&
              varclsDueItem.ExpNFe.Contains(varIdent))
            {
              Document varclsDocNFeExp = await varclsDataDoc.funcGetItemByKeyAsync(
                varIdent, varclsDueItem.ExpNFe);
              // A missing note adds a warning and skips the item; that warning later makes the
              // method return before the counters are updated.
              if (varclsDocNFeExp == null)
              {
                string varMessage = "NFe não encontrada. " +
                  varIdent + " / " + varclsDueItem.ExpNFe;
                varclsReturnFunc.AddWarn(varMessage);
                continue;
              }

              model.audit.fiscal.io.Comex.clsBlockLine1105 varLine1105Item =
                new model.audit.fiscal.io.Comex.clsBlockLine1105();
              varLine1105Item.REG = "1105";
              varLine1105Item.COD_MOD = varclsDocNFeExp.Model;
              varLine1105Item.SERIE = varclsDocNFeExp.Serie;
              varLine1105Item.NUM_DOC = varclsDocNFeExp.Num;
              varLine1105Item.CHV_NFE = varclsDocNFeExp.Chave;
              varLine1105Item.DT_DOC = clsFunction.funcGetDate(varclsDocNFeExp.DtEmi).ToString("ddMMyyyy");

              // The NF-e item is looked up by note key and item number. If it is missing, the 1105
              // record already built is dropped and a warning is added.
              DocItem varclsDocItem = await varclsDataDocItem.funcGetItemByKeyAsync(
                varclsDueItem.ExpNFe, varclsDueItem.ExpNFeItem);
              if (varclsDocItem == null)
              {
                string varMessage = "XML não encontrado. " +
                  varIdent + " / " + varclsDueItem.ExpNFe;
                varclsReturnFunc.AddWarn(varMessage);
                continue;
              }

              // An existing 0200 record with the same product code is reused, so each product code
              // appears only once. Otherwise a new record is built from the NF-e item and counted
              // for the block 0 totals.
              clsBlockLine0200 varLine0200Item = pclsObject.Line0200List.FirstOrDefault(
                r => clsFunction.IsEqual(r.COD_ITEM, varclsDocItem.cProd));
              if (varLine0200Item == null)
              {
                varLine0200Item = funcGetBlock0200Item(varclsDocItem);
                pclsObject.Line0200List.Add(varLine0200Item);
                varLines0200 += 1;
              }

              // COD_ITEM links this 1105 record to the 0200 record that was found or added above.
              varLine1105Item.COD_ITEM = varclsDocItem.cProd;

              varLine1100Item.Line1105List.Add(varLine1105Item);
              varLines1105 += 1;

              // Verificar se a natureza da Exportação é REMESSA INDIRETA
              if (!clsFunction.IsEqual(varclsDueHeader.NatOper, "0"))
              {
                // Obtêm a lista de NFes de remessa utilizadas na exportação 
                // para a DUE e o item da DUE.
                List<DueItemRem> varDueItemRemList = await new clsDataDueItemRem().funcGetListByDocDueItemAsync(varclsDueItem);
                // The 1110 list is created only when remittance notes exist, so a 1105 record with
                // none keeps a null list, and the serializer then writes no child lines for it.
                if (varDueItemRemList.Count > 0) 
                {
                  varLine1105Item.Line1110List = new List<model.audit.fiscal.io.Comex.clsBlockLine1110>();
                  foreach (var varclsItemRem in varDueItemRemList)
                  {
                    string varRemCfop = clsFunction.funcGetValue(varclsItemRem.RemNFeItemCfop, "");
                    // Only remittance items whose CFOP text appears in the indirect-export
                    // parameter value become 1110 records; the others are skipped without a
                    // warning.
                    if (varIndirectCfopList.Contains(varRemCfop))
                    {
                      Document varclsDocNFeRem = await varclsDataDoc.funcGetItemByKeyAsync(
                        varIdent, varclsItemRem.RemNFe);
                      if (varclsDocNFeRem == null)
                      {
                        string varMessage = "NFe não encontrada. " +
                          varIdent + " / " + varclsItemRem.RemNFe;
                        varclsReturnFunc.AddWarn(varMessage);
                        continue;
                      }

                      model.audit.fiscal.io.Comex.clsBlockLine1110 varLine1110Item =
                        new model.audit.fiscal.io.Comex.clsBlockLine1110();
                      varLine1110Item.REG = "1110";

                      // The participant is looked up first by CNPJ and then by CPF against the
                      // note's issuer ID, so an issuer already in block 0 is not added again.
                      clsBlockLine0150 varLine0150Item = pclsObject.Line0150List.FirstOrDefault(
                        r => clsFunction.IsEqual(r.CNPJ, varclsDocNFeRem.EmitID));
                      if (varLine0150Item == null)
                      {
                        varLine0150Item = pclsObject.Line0150List.FirstOrDefault(
                          r => clsFunction.IsEqual(r.CPF, varclsDocNFeRem.EmitID));
                      }

                      if (varLine0150Item == null)
                      {
                        // An issuer not yet known gets a new 0150 record added to the tree's list
                        // and counted, and later notes from the same issuer in this run find it
                        // through the lookups above.
                        varLine0150Item = await funcGetBlock0150ItemAsync(varclsDocNFeRem);
                        pclsObject.Line0150List.Add(varLine0150Item);
                        varLines0150 += 1;
                      }

                      // COD_PART links the 1110 record to the participant's 0150 record, which may
                      // carry a generated code.
                      varLine1110Item.COD_PART = varLine0150Item.COD_PART;
                      varLine1110Item.COD_MOD = varclsDocNFeRem.Model;
                      varLine1110Item.SERIE = varclsDocNFeRem.Serie;
                      varLine1110Item.NUM_DOC = varclsDocNFeRem.Num;
                      varLine1110Item.DT_DOC = clsFunction.funcGetDate(varclsDocNFeRem.DtEmi).ToString("ddMMyyyy");
                      varLine1110Item.CHV_NFE = varclsDocNFeRem.Chave;
                      varLine1110Item.NR_MEMO = string.Empty;
                      // The quantity and unit come from the remittance item record rather than
                      // from the NF-e, and NR_MEMO is left empty.
                      varLine1110Item.QTD = varclsItemRem.RemNFeItemQuant;
                      varLine1110Item.UNID = varclsItemRem.RemNFeItemUnit;

                      varLine1105Item.Line1110List.Add(varLine1110Item);
                      varLines1110 += 1;
                    }
                  }
                }
              }
            }
          }
        }

        // Any warning from the loop ends the run here, before any counter changes, so the counters
        // stay as they were read even though lists in the tree have already been extended.
        if (varclsReturnFunc.HasError || varclsReturnFunc.HasWarning)
        {
          return varclsReturnFunc;
        }

        // The block 0 line count grows by the 0150 and 0200 records added; for example, a QTD_LIN
        // of "40" with 2 new participants and 3 new products becomes "45".
        int varLine0Total = varLines0150 + varLines0200;
        long varLine0990 = clsFunction.funcConvStrToLong(pclsObject.Line0990Item.QTD_LIN);
        pclsObject.Line0990Item.QTD_LIN = (varLine0990	+ varLine0Total).ToString();

        // The block 1 count grows by every 1100, 1105 and 1110 record created. The 1001 and 1010
        // records are not added to it because they already existed or, for 1010, were created in
        // place.
        int varLine1Total = varLines1100 + varLines1105 + varLines1110;
        long varLine1990 = clsFunction.funcConvStrToLong(pclsObject.Line1990Item.QTD_LIN);
        pclsObject.Line1990Item.QTD_LIN = (varLine1990 + varLine1Total).ToString();

        // New 9900 counters go right after the 1010 counter to keep the record order; if no 1010
        // counter exists, FindIndex returns -1 and the first insert lands at position 0.
        int varIndex = pclsObject.Line9900List.FindIndex(
          r => clsFunction.IsEqual(r.REG_BLC, "1010"));

        // This counts the 9900 lines inserted, and each of them adds one line to the 9900
        // self-count, to block 9 and to the file total.
        long varLine9ZZZ = 0;
        if (varLines1100 > 0) 
        {
          model.audit.fiscal.io.Comex.clsBlockLine9900 varLine9900Item =
            new model.audit.fiscal.io.Comex.clsBlockLine9900();
          varLine9900Item.REG = "9900";
          varLine9900Item.REG_BLC = "1100";
          varLine9900Item.QTD_REG_BLC = varLines1100.ToString();
          // The index moves forward before each insert so that the counters come in order; with
          // the 1010 counter at index 20, the 1100, 1105 and 1110 counters land at 21, 22 and 23.
          varIndex = varIndex + 1;
          pclsObject.Line9900List.Insert(varIndex, varLine9900Item);
          varLine9ZZZ += 1;
        }

        // A 1105 counter is added only when at least one 1105 record was created; a DUE whose
        // items were all skipped adds none.
        if (varLines1105 > 0)
        {
          model.audit.fiscal.io.Comex.clsBlockLine9900 varLine9900Item =
            new model.audit.fiscal.io.Comex.clsBlockLine9900();
          varLine9900Item.REG = "9900";
          varLine9900Item.REG_BLC = "1105";
          varLine9900Item.QTD_REG_BLC = varLines1105.ToString();
          varIndex = varIndex + 1;
          pclsObject.Line9900List.Insert(varIndex, varLine9900Item);
          varLine9ZZZ += 1;
        }

        if (varLines1110 > 0)
        {
          model.audit.fiscal.io.Comex.clsBlockLine9900 varLine9900Item =
            new model.audit.fiscal.io.Comex.clsBlockLine9900();
          varLine9900Item.REG = "9900";
          varLine9900Item.REG_BLC = "1110";
          varLine9900Item.QTD_REG_BLC = varLines1110.ToString();
          varIndex = varIndex + 1;
          pclsObject.Line9900List.Insert(varIndex, varLine9900Item);
          varLine9ZZZ += 1;
        }

        model.audit.fiscal.io.Comex.clsBlockLine9900 varLine9900Item0150 = pclsObject.Line9900List.FirstOrDefault(
          r => clsFunction.IsEqual(r.REG, "9900") &&
            clsFunction.IsEqual(r.REG_BLC, "0150"));
        // This assumes the file already has 9900 counters for 0150 and 9900; a missing one yields
        // null and the access throws.
        long varLine9900_0150 = clsFunction.funcConvStrToLong(varLine9900Item0150.QTD_REG_BLC);
        // The 0150 counter is increased by the same number of participants that was added to the
        // 0990 count.
        varLine9900Item0150.QTD_REG_BLC = (varLine9900_0150 + varLines0150).ToString();

        model.audit.fiscal.io.Comex.clsBlockLine9900 varLine9900Item0200 = pclsObject.Line9900List.FirstOrDefault(
          r => clsFunction.IsEqual(r.REG, "9900") &&
            clsFunction.IsEqual(r.REG_BLC, "0200"));
        // A file with no 0200 line has no 0200 counter: it goes after the counters of the records
        // before 0200 and, like the counters above, adds one line to block 9.
        if (varLine9900Item0200 == null)
        {
          // For example, with counters for 0000, 0001, 0005, 0100, 0150, 0190 and 0300, the last
          // counter below 0200 in ordinal order is 0190, so the new counter goes before 0300.
          varLine9900Item0200 = new model.audit.fiscal.io.Comex.clsBlockLine9900() { REG = "9900", REG_BLC = "0200", QTD_REG_BLC = "0" };
          pclsObject.Line9900List.Insert(pclsObject.Line9900List.FindLastIndex(
            r => string.CompareOrdinal(r.REG_BLC, "0200") < 0) + 1, varLine9900Item0200);
          varLine9ZZZ += 1;
        }
        long varLine9900_0200 = clsFunction.funcConvStrToLong(varLine9900Item0200.QTD_REG_BLC);
        // An added 0200 counter starts at "0", so it ends up holding only the products added in
        // this run.
        varLine9900Item0200.QTD_REG_BLC = (varLine9900_0200 + varLines0200).ToString();

        model.audit.fiscal.io.Comex.clsBlockLine9900 varLine9900Item9900 = pclsObject.Line9900List.FirstOrDefault(
          r => clsFunction.IsEqual(r.REG, "9900") &&
            clsFunction.IsEqual(r.REG_BLC, "9900"));
        // The 9900 counter that counts 9900 lines goes up by one for each counter line inserted
        // above.
        long varLine9900_9900 = clsFunction.funcConvStrToLong(varLine9900Item9900.QTD_REG_BLC);
        varLine9900Item9900.QTD_REG_BLC =
          (varLine9900_9900 + varLine9ZZZ).ToString();

        long varLine9990 = clsFunction.funcConvStrToLong(pclsObject.Line9990Item.QTD_LIN_9);
        // Block 9's line count and the file's total both grow by the 9900 lines added; the total
        // also includes every record added to blocks 0 and 1.
        pclsObject.Line9990Item.QTD_LIN_9 = (varLine9990 + varLine9ZZZ).ToString();

        long varLine9999 = clsFunction.funcConvStrToLong(pclsObject.Line9999Item.QTD_LIN);
        // For example, 1 participant, 2 products, 3 new counters and 5 block 1 records raise
        // QTD_LIN by 11.
        pclsObject.Line9999Item.QTD_LIN =
          (varLine9999 + varLines0150 + varLines0200 + varLine9ZZZ + varLine1Total).ToString();

        varclsReturnFunc.ClearValues();
        // The same tree object that came in goes back under "Object"; funcSetDataAsync reads it
        // from there.
        varclsReturnFunc.AddValue(new clsValue("Object", pclsObject));
      }
      catch (Exception clsError)
      {
        varclsReturnFunc.AddException(clsError);
      }

      return varclsReturnFunc;
    }
 
    /// <summary>
    /// Builds a participant record from the remittance note's issuer, taking the address from the
    /// partner table when it has an entry for the issuer's ID. A missing partner gives a blank
    /// Partner, so the address fields take that object's default values.
    /// </summary>
    private async Task<model.audit.fiscal.io.Comex.clsBlockLine0150> funcGetBlock0150ItemAsync(
      Document pclsObject)
    {
      model.audit.fiscal.io.Comex.clsBlockLine0150 varclsModel = 
        new model.audit.fiscal.io.Comex.clsBlockLine0150();

      Partner varclsPartner = await new clsDataPartner().funcGetItemByKeyAsync(
        pclsObject.EmitID);
      if (varclsPartner == null)
      {
        varclsPartner = new Partner();
      }

      varclsModel.REG = "0150";
      // The code is "RND" followed by a number from 34000 to 64999, since Random.Next excludes its
      // upper bound; a new Random is created on every call.
      varclsModel.COD_PART = string.Format("RND{0}", new Random().Next(34000, 65000));
      varclsModel.NOME = pclsObject.EmitNome;
      // The country code is fixed for every participant built here, whatever the issuer's data
      // holds.
      varclsModel.COD_PAIS = "1058";

      // An ID of up to 11 characters is stored as a CPF and a longer one as a CNPJ; a null ID
      // counts as length 0 and goes to CPF.
      if (clsFunction.funcGetValue(pclsObject.EmitID, "").Length <= 11)
      {
        varclsModel.CPF = pclsObject.EmitID;
      }
      else 
      { 
        varclsModel.CNPJ = pclsObject.EmitID;
      }

      varclsModel.IE = pclsObject.EmitIE;
      varclsModel.COD_MUN = pclsObject.EmitcMun;
      varclsModel.SUFRAMA = string.Empty;
      varclsModel.END = varclsPartner.Lograd;
      varclsModel.NUM = varclsPartner.Numero;
      varclsModel.COMPL = varclsPartner.Complt;
      varclsModel.BAIRRO = varclsPartner.Bairro;

      return varclsModel;
    }

    /// <summary>
    /// Builds a product record from an NF-e item. It is called only when no 0200 record with the
    /// same product code exists, and the fields it does not fill are left as empty strings.
    /// </summary>
    private model.audit.fiscal.io.Comex.clsBlockLine0200 funcGetBlock0200Item(
      DocItem pclsObject)
    {
      model.audit.fiscal.io.Comex.clsBlockLine0200 varclsModel = 
        new model.audit.fiscal.io.Comex.clsBlockLine0200();

      varclsModel.REG = "0200";
      varclsModel.COD_ITEM = pclsObject.cProd;
      varclsModel.DESCR_ITEM = pclsObject.xProd;
      varclsModel.COD_BARRA = string.Empty;
      varclsModel.COD_ANT_ITEM = string.Empty;

      // The taxable unit is used when the taxable unit price converts to a positive number;
      // otherwise the commercial unit is used.
      if (clsFunction.funcConvStrToDec(pclsObject.vUnTrib) > 0)
      {
        varclsModel.UNID_INV = pclsObject.uTrib;
      }
      else
      {
        varclsModel.UNID_INV = pclsObject.uCom;
      }

      // The item type is fixed, and the classification codes come straight from the NF-e item.
      varclsModel.TIPO_ITEM = "04";
      varclsModel.COD_NCM = pclsObject.NCM;
      varclsModel.EX_IPI = pclsObject.EXTIPI;
      varclsModel.COD_GEN = string.Empty;
      varclsModel.COD_LST = string.Empty;
      varclsModel.ALIQ_ICMS = string.Empty;
      varclsModel.CEST = pclsObject.CEST;

      return varclsModel;
    }

    /// <summary>
    /// Parses the file line by line into a clsBlockLine0000 tree, keeping only the record types
    /// that later steps rebuild or count. Child records attach to the most recently read parent of
    /// their type through the local "current" variables. It refuses files that do not start with
    /// 0000 and files that already hold 1100 records.
    /// </summary>
    public async Task<clsReturn> funcGetDataAsync(string pSourceFile)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        FileInfo varFileSource = new FileInfo(pSourceFile);

        // These objects stand in for the current parent of each level. A child read before any
        // real parent attaches to one of these placeholders, which never joins the tree.
        model.audit.fiscal.io.Comex.clsBlockLine0000 varLine0000Item = new model.audit.fiscal.io.Comex.clsBlockLine0000();
        model.audit.fiscal.io.Comex.clsBlockLine0150 varLine0150Item = new model.audit.fiscal.io.Comex.clsBlockLine0150();
        model.audit.fiscal.io.Comex.clsBlockLine0200 varLine0200Item = new model.audit.fiscal.io.Comex.clsBlockLine0200();
        model.audit.fiscal.io.Comex.clsBlockLine1001 varLine1001Item = new model.audit.fiscal.io.Comex.clsBlockLine1001();
        model.audit.fiscal.io.Comex.clsBlockLine1010 varLine1010Item = new model.audit.fiscal.io.Comex.clsBlockLine1010();
        model.audit.fiscal.io.Comex.clsBlockLine1100 varLine1100Item = new model.audit.fiscal.io.Comex.clsBlockLine1100();
        model.audit.fiscal.io.Comex.clsBlockLine1105 varLine1105Item = new model.audit.fiscal.io.Comex.clsBlockLine1105();

        OnEventDocFileSrvStatus(
          "Obtendo a codificação do arquivo " + pSourceFile + " ...");

        // Encoding detection reads the whole file at least once and leaves a trial copy at the
        // destination path.
        Encoding varclsEncoding = await funcGetEncodingAsync(pSourceFile);

        OnEventDocFileSrvStatus(
         "Lendo conteúdo do SPED ICMS/IPI. Arquivo " + varFileSource.Name + "...");

        long varLineCount = 0;

        using (StreamReader varFileReader =
        new StreamReader(pSourceFile, varclsEncoding))
        {
          string varLineReader = string.Empty;
          string varDataLine = string.Empty;

          while ((varLineReader = varFileReader.ReadLine()) != null)
          {
            varLineCount += 1;
            // Field 1 of the pipe-split line is the record code, since each line starts with a
            // pipe before the code.
            string varFileBlock = clsAuditGeral.funcGetValue(varLineReader, 1);
            // Only the first line is checked, so a file that starts with 0000 is accepted even if
            // other lines are malformed.
            if (varLineCount == 1 && varFileBlock != "0000")
            {
              string varMessage =
              "Erro ao importar arquivo.\r\n\r\n" +
              "O arquivo selecionado parece não ser compatível com o SPED.\r\n" +
              "Por favor, verifique os seguintes pontos:\r\n\r\n" +
              "- Certifique-se de que o arquivo anexado é realmente um arquivo SPED.\r\n" +
              "- O arquivo deve começar com o identificador correto, como |0000| na primeira linha.\r\n" +
              "- Verifique se o arquivo não está corrompido ou incompleto.\r\n\r\n" +
              "Caso precise de ajuda, consulte a Central de Ajuda ou entre em contato com o suporte.";
              varclsReturnFunc.AddWarn(varMessage);
              return varclsReturnFunc;
            }

            // Lines with no record code are skipped, and records not named below are not stored at
            // all; funcSetComexDataAsync copies those lines from the source unchanged.
            if (!clsFunction.IsEmpty(varFileBlock))
            { 
              if (clsFunction.IsEqual(varFileBlock, "0000"))
              {
                // 0000 fills the root object in place, and the lists under it are created lazily
                // on the first child of each kind.
                varLine0000Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0000>(varLine0000Item, varLineReader);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0150"))
              {
                // The new 0150 record becomes the current participant, so the 0175 lines that
                // follow attach to it.
                varLine0150Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0150>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0150(), varLineReader);
                if (varLine0000Item.Line0150List == null) 
                {
                  varLine0000Item.Line0150List = new List<model.audit.fiscal.io.Comex.clsBlockLine0150>();
                }

                varLine0000Item.Line0150List.Add(varLine0150Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0175"))
              {
                model.audit.fiscal.io.Comex.clsBlockLine0175 varLine0175Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0175>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0175(), varLineReader);
                if (varLine0150Item.Line0175List == null) 
                {
                  varLine0150Item.Line0175List = new List<model.audit.fiscal.io.Comex.clsBlockLine0175>();
                }
                varLine0150Item.Line0175List.Add(varLine0175Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0200"))
              {
                // The new 0200 record becomes the current product, and the 0205, 0206, 0210 and
                // 0220 lines that follow attach to it.
                varLine0200Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0200>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0200(), varLineReader);
                if (varLine0000Item.Line0200List == null)
                {
                  varLine0000Item.Line0200List = new List<model.audit.fiscal.io.Comex.clsBlockLine0200>();
                }
                varLine0000Item.Line0200List.Add(varLine0200Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0205"))
              {
                model.audit.fiscal.io.Comex.clsBlockLine0205 varLine0205Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0205>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0205(), varLineReader);
                if (varLine0200Item.Line0205List == null) 
                {
                  varLine0200Item.Line0205List = new List<model.audit.fiscal.io.Comex.clsBlockLine0205>();
                }
                varLine0200Item.Line0205List.Add(varLine0205Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0206"))
              {
                model.audit.fiscal.io.Comex.clsBlockLine0206 varLine0206Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0206>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0206(), varLineReader);
                if (varLine0200Item.Line0206List == null) 
                {
                  varLine0200Item.Line0206List = new List<model.audit.fiscal.io.Comex.clsBlockLine0206>();
                }
                varLine0200Item.Line0206List.Add(varLine0206Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0210"))
              {
                model.audit.fiscal.io.Comex.clsBlockLine0210 varLine0210Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0210>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0210(), varLineReader);
                if (varLine0200Item.Line0210List == null) 
                {
                  varLine0200Item.Line0210List = new List<model.audit.fiscal.io.Comex.clsBlockLine0210>();
                }
                varLine0200Item.Line0210List.Add(varLine0210Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0220"))
              {
                model.audit.fiscal.io.Comex.clsBlockLine0220 varLine0220Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0220>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0220(), varLineReader);
                if (varLine0200Item.Line0220List == null) 
                {
                  varLine0200Item.Line0220List = new List<model.audit.fiscal.io.Comex.clsBlockLine0220>();
                }
                varLine0200Item.Line0220List.Add(varLine0220Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1001"))
              {
                // The 1001 record is attached to the root before it is filled; funcGetDataLine
                // returns the same object, so the record in the tree holds the parsed values.
                varLine0000Item.Line1001Item = new model.audit.fiscal.io.Comex.clsBlockLine1001();
                varLine1001Item = varLine0000Item.Line1001Item;
                varLine1001Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine1001>(varLine1001Item, varLineReader);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1010"))
              {
                // 1010 attaches to the current 1001 object, which is the placeholder if no 1001
                // line came first.
                varLine1001Item.Line1010Item = new model.audit.fiscal.io.Comex.clsBlockLine1010();
                varLine1010Item = varLine1001Item.Line1010Item;
                varLine1010Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine1010>(varLine1010Item, varLineReader);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1100"))
              {
                // Each 1100 line becomes the current DUE record for the 1105 lines that follow it.
                varLine1100Item = new model.audit.fiscal.io.Comex.clsBlockLine1100();
                varLine1100Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine1100>(varLine1100Item, varLineReader);
                if (varLine1010Item.Line1100List == null) 
                {
                  varLine1010Item.Line1100List = new List<model.audit.fiscal.io.Comex.clsBlockLine1100>();
                }
                varLine1010Item.Line1100List.Add(varLine1100Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1105"))
              {
                varLine1105Item = new model.audit.fiscal.io.Comex.clsBlockLine1105();
                varLine1105Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine1105>(varLine1105Item, varLineReader);
                if (varLine1100Item.Line1105List == null) 
                {
                  varLine1100Item.Line1105List = new List<model.audit.fiscal.io.Comex.clsBlockLine1105>();
                }
                varLine1100Item.Line1105List.Add(varLine1105Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1110"))
              {
                model.audit.fiscal.io.Comex.clsBlockLine1110 varLine1110Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine1110>(
                  new model.audit.fiscal.io.Comex.clsBlockLine1110(), varLineReader);
                if (varLine1105Item.Line1110List == null) 
                {
                  varLine1105Item.Line1110List = new List<model.audit.fiscal.io.Comex.clsBlockLine1110>();
                }
                varLine1105Item.Line1110List.Add(varLine1110Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "0990"))
              {
                // The single-record totals 0990, 1990, 9990 and 9999 are stored so that
                // funcGetComexDataAsync can add to their counts.
                varLine0000Item.Line0990Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine0990>(
                  new model.audit.fiscal.io.Comex.clsBlockLine0990(), varLineReader);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1990"))
              {
                varLine0000Item.Line1990Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine1990>(
                  new model.audit.fiscal.io.Comex.clsBlockLine1990(), varLineReader);
              }
              else if (clsFunction.IsEqual(varFileBlock, "9900"))
              {
                // Every 9900 line is kept in file order, because funcGetComexDataAsync inserts new
                // counters by position in this list.
                model.audit.fiscal.io.Comex.clsBlockLine9900 varLine9900Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine9900>(
                  new model.audit.fiscal.io.Comex.clsBlockLine9900(), varLineReader);
                if (varLine0000Item.Line9900List == null) 
                {
                  varLine0000Item.Line9900List = new List<model.audit.fiscal.io.Comex.clsBlockLine9900>();
                }
                varLine0000Item.Line9900List.Add(varLine9900Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "9990"))
              {
                varLine0000Item.Line9990Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine9990>(
                  new model.audit.fiscal.io.Comex.clsBlockLine9990(), varLineReader);
              }
              else if (clsFunction.IsEqual(varFileBlock, "9999"))
              {
                varLine0000Item.Line9999Item = funcGetDataLine<model.audit.fiscal.io.Comex.clsBlockLine9999>(
                  new model.audit.fiscal.io.Comex.clsBlockLine9999(), varLineReader);
              }
            }
          }
        }

        // The check looks at the last 1010 object used, and any 1100 list on it means the file
        // already has export records, so the run stops. This is what lets funcGetComexDataAsync
        // replace the 1100 list without losing data.
        if (varLine1010Item.Line1100List != null)
        {
          string varMensagem =
            "Operação cancelada. O Arquivo selecionado já contém registros de exportações averbadas.";
          varclsReturnFunc.AddWarn(varMensagem);
          return varclsReturnFunc;
        }

        varclsReturnFunc.ClearValues();
        varclsReturnFunc.AddValue(new clsValue("Object", varLine0000Item));

      }
      catch (Exception clsError)
      {
        varclsReturnFunc.AddException(clsError);
      }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Streams the source again and writes each line to the destination, replacing the regenerated
    /// record groups with text serialized from the tree. Each group's whole list is written at its
    /// first record, and the group's later lines and nested children in the source are skipped.
    /// Lines with no record code are dropped, and all other records are copied unchanged.
    /// </summary>
    private async Task<clsReturn> funcSetComexDataAsync(string pSourceFile, model.audit.fiscal.io.Comex.clsBlockLine0000 pclsObject) 
    {
      clsReturn varclsReturnFunc = new clsReturn();

      try
      {
        OnEventDocFileSrvStatus(
          "Gerando bloco de exportação ...");

        OnEventDocFileSrvStatus(
          "Obtendo a codificação do arquivo " + pSourceFile + " ...");

        // Detection runs again because the encoding is not kept from the parse; it also leaves a
        // trial copy at the destination, which funcGetDestFileName deletes on the next line before
        // writing starts.
        Encoding varclsEncoding = await funcGetEncodingAsync(pSourceFile);

        // The path must be obtained after encoding detection so that its delete clears the trial
        // copy; the writer below opens in append mode and would otherwise add to it.
        string varDestinFile = funcGetDestFileName(pSourceFile);
        FileInfo varFileSource = new FileInfo(varDestinFile);

        OnEventDocFileSrvStatus(
          "Gerando Bloco de Exportação no SPED ICMS/IPI. Arquivo Final " + varFileSource.Name + "...");

        long varLineCount = 0;

        // Each flag ensures that its group is written once, at the first line of that record type,
        // and that later lines of the same type are dropped.
        bool varLine0150Done = false;
        bool varLine0200Done = false;
        bool varLine9990Done = false;

        string varLineReader = string.Empty;
        string varLineWriter = string.Empty;

        StreamWriter varFileWriter = null;
        using (StreamReader varStreamReader =
        new StreamReader(pSourceFile, varclsEncoding))
        {
          while ((varLineReader = await varStreamReader.ReadLineAsync()) != null)
          {
            varLineCount += 1;
            // The writer opens on the first line read, in append mode and with the detected
            // encoding.
            if (varFileWriter == null) 
            { 
              varFileWriter = new StreamWriter(varDestinFile, true, varclsEncoding);
            }

            string varFileBlock = clsAuditGeral.funcGetValue(varLineReader, 1);
            if (!clsFunction.IsEmpty(varFileBlock))
            { 
              // By default the source line is copied unchanged; the branches below either replace
              // it or skip it.
              varLineWriter = varLineReader;

              // A file with no 0200 line gets the added ones before its first block 0 record that
              // follows 0200 (0300 to 0990).
              if (!varLine0200Done && varFileBlock.StartsWith("0") &&
                string.CompareOrdinal(varFileBlock, "0200") > 0 && pclsObject.Line0200List.Count > 0)
              {
                // The products are written ahead of the current line, which is still handled by
                // the branches below and written out after them.
                await varFileWriter.WriteLineAsync(funcGetDataFromList(pclsObject.Line0200List));
                varLine0200Done = true;
              }

              if (clsFunction.IsEqual(varFileBlock, "0150"))
              {
                if (varLine0150Done) 
                {
                  continue;
                }

                // The whole 0150 list, with each participant's nested 0175 children, replaces the
                // first 0150 line, including participants added in this run.
                varLineWriter = funcGetDataFromList(pclsObject.Line0150List);
                varLine0150Done = true;
              }
              else if (clsFunction.IsEqual(varFileBlock, "0175"))
              { 
                // The source 0175 lines are dropped because the serialized 0150 list already
                // contains them.
                continue;
              }
              else if (clsFunction.IsEqual(varFileBlock, "0200"))
              {
                if (varLine0200Done)
                {
                  continue;
                }

                varLineWriter = funcGetDataFromList(pclsObject.Line0200List);
                varLine0200Done = true;
              }
              else if (clsFunction.IsEqual(varFileBlock, "0205") || 
                clsFunction.IsEqual(varFileBlock, "0206") || 
                clsFunction.IsEqual(varFileBlock, "0210") || 
                clsFunction.IsEqual(varFileBlock, "0220"))
              { 
                // These source lines are dropped because the serialized 0200 list already writes
                // each product's nested children.
                continue;
              }
              else if (clsFunction.IsEqual(varFileBlock, "1001"))
              {
                // The single 1001 line is replaced by the whole 1001 subtree: 1010, and under it
                // the new 1100, 1105 and 1110 records reached through public fields.
                varLineWriter = funcGetDataFromObject<model.audit.fiscal.io.Comex.clsBlockLine1001>(pclsObject.Line1001Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1010") || 
                clsFunction.IsEqual(varFileBlock, "1100") || 
                clsFunction.IsEqual(varFileBlock, "1105") || 
                clsFunction.IsEqual(varFileBlock, "1110"))
              {
                // The original lines of these types are dropped because the 1001 subtree written
                // above already holds the records for them.
                continue;
              }
              else if (clsFunction.IsEqual(varFileBlock, "0990"))
              {
                varLineWriter = funcGetDataFromObject<model.audit.fiscal.io.Comex.clsBlockLine0990>(pclsObject.Line0990Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "1990"))
              {
                varLineWriter = funcGetDataFromObject<model.audit.fiscal.io.Comex.clsBlockLine1990>(pclsObject.Line1990Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "9900"))
              {
                // The first 9900 line is replaced by the full updated counter list, including the
                // inserted counters; the rest of the source's 9900 lines are skipped.
                if (varLine9990Done)
                { 
                  continue;
                }

                varLineWriter = funcGetDataFromList(pclsObject.Line9900List);
                varLine9990Done = true;
              }
              else if (clsFunction.IsEqual(varFileBlock, "9990"))
              {
                // The updated totals replace the single 0990, 1990, 9990 and 9999 lines.
                varLineWriter = funcGetDataFromObject<model.audit.fiscal.io.Comex.clsBlockLine9990>(pclsObject.Line9990Item);
              }
              else if (clsFunction.IsEqual(varFileBlock, "9999"))
              {
                varLineWriter = funcGetDataFromObject<model.audit.fiscal.io.Comex.clsBlockLine9999>(pclsObject.Line9999Item);
              }

              await varFileWriter.WriteLineAsync(varLineWriter);
            }
          }
        }

        // The writer is closed only after the reader finishes, so the destination holds every line
        // written.
        varFileWriter.Close();
        varFileWriter.Dispose();

        varclsReturnFunc.ClearValues();
        // The result holds only the path of the generated file, and ActionDone marks that the
        // write completed.
        varclsReturnFunc.AddValue(new clsValue("DocFilePath", varDestinFile));
        varclsReturnFunc.ActionDone = true;
      }
      catch (Exception clsError)
      {
        varclsReturnFunc.AddException(clsError);
      }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Turns a record object into pipe-delimited text. Its properties become the record's own
    /// fields, in the order reflection returns them, which must match the order funcGetDataLine
    /// assigned them. Its public fields become child lines, which are serialized recursively and
    /// joined with newlines.
    /// </summary>
    private string funcGetDataFromObject<T>(T pclsObject) 
    {
      if (pclsObject == null) 
      {
        return string.Empty;
      }

      Type varType = pclsObject.GetType();
      PropertyInfo[] varPropertyInfo = varType.GetProperties();
      FieldInfo[] varFieldInfo = varType.GetFields();

      string varLine = string.Empty;

      foreach (PropertyInfo varItem in varPropertyInfo)
      {
        object varValue = varItem.GetValue(pclsObject);
        // Null property values become empty text; for example, REG "0990" with QTD_LIN "45" gives
        // "|0990|45|".
        varValue = clsFunction.funcGetValue(varValue, "");
        varLine += string.Format("|{0}", varValue);
      }

      // The closing pipe is added only when there was at least one property, so an object made
      // only of child fields produces no empty record line.
      if (!clsFunction.IsEmpty(varLine)) 
      {
        varLine += "|";
      }

      foreach (FieldInfo varItem in varFieldInfo)
      {
        object varValue = varItem.GetValue(pclsObject);
        // A null child field is skipped, which is how a missing 1010 record or a null 1110 list is
        // left out of the output.
        if (varValue == null) 
        {
          continue;
        }

        string varLineTemp = string.Empty;
        if (varValue is System.Collections.IEnumerable)
        {
          // Collections go through funcGetDataFromList, which casts them to IList, so child
          // collections must implement IList.
          varLineTemp = funcGetDataFromList(varValue);
        }
        else 
        { 
          varLineTemp = funcGetDataFromObject(varValue);
        }

        // Newlines are added only between non-empty parts, so no blank line is written for a child
        // that has no content.
        if (!clsFunction.IsEmpty(varLineTemp)) 
        {
          if (!clsFunction.IsEmpty(varLine))
          {
            varLine += Environment.NewLine;
          }

          varLine += varLineTemp;
        }
      }

      return varLine;
    }

    /// <summary>
    /// Serializes each element with funcGetDataFromObject and joins the non-empty results with
    /// newlines, with no trailing newline, so that the caller's WriteLineAsync ends the last line.
    /// A null list gives empty text.
    /// </summary>
    private string funcGetDataFromList(object pclsObject)
    {
      if (pclsObject == null)
      {
        return string.Empty;
      }

      string varLine = string.Empty;

      System.Collections.IList varIList = (System.Collections.IList)pclsObject;
      foreach (object varItem in varIList)
      {
        string varLineTemp = funcGetDataFromObject(varItem);
        if (!clsFunction.IsEmpty(varLineTemp))
        {
          if (!clsFunction.IsEmpty(varLine))
          {
            varLine += Environment.NewLine;
          }

          varLine += varLineTemp;
        }
      }

      return varLine;
    }

    /// <summary>
    /// Fills an object's properties from one pipe-delimited line, in the order reflection returns
    /// them, and returns the same object. Element 0 of the split is the empty text before the first
    /// pipe, so the first property gets element 1. For example, "|0990|45|" splits into "", "0990",
    /// "45" and "", which sets the first three properties to "0990", "45" and "".
    /// </summary>
    private T funcGetDataLine<T>(T pclsObject, string pDocLine)
    {
      int varCount = 0;
      Type varType = pclsObject.GetType();
      PropertyInfo[] varPropertyInfo = varType.GetProperties();

      string[] varArrayLine = pDocLine.Split('|');

      foreach (PropertyInfo varItem in varPropertyInfo)
      {
        varCount += 1;
        // Properties beyond the available fields keep their existing values, and extra fields
        // beyond the properties are ignored.
        if (varCount >= varArrayLine.Length)
        {
          break;
        }

        // Every value is set as a string, so each mapped property must be of type string or
        // SetValue throws.
        varItem.SetValue(pclsObject, varArrayLine[varCount]);
      }

      return pclsObject;
    }

    protected virtual void OnEventDocFileSrvStatus(
      string pRetMessage
      , clsReturn pReturnFunc = null)
    {
      // The delegate is copied to a local first, so a handler removed after the null test cannot
      // make the call fail.
      EventDocFileSrvStatusHandler varHandler = EventDocFileStatusSrv;
      if (varHandler == null)
      {
        return;
      }

      varHandler(this, new EventDocFileSrvEventArgs()
      {
        RetMessage = pRetMessage,
        ReturnFunc = pReturnFunc
      });
    }

    /// <summary>
    /// Maps the document-type codes "0" to "2" to Portuguese descriptions; any other value gives
    /// empty text.
    /// </summary>
    public string funcGetTipoDocDesc(
      string pTipoDoc)
    { 
      string varTipoDocDesc = string.Empty;
      
      if (clsFunction.IsEqual(pTipoDoc, "0"))
      { 
        varTipoDocDesc = "0 – Declaração de Exportação";
      }
      else if (clsFunction.IsEqual(pTipoDoc, "1"))
      {
        varTipoDocDesc = "1 – Declaração Simplificada de Exportação";
      }
      else if (clsFunction.IsEqual(pTipoDoc, "2"))
      {
        varTipoDocDesc = "2 – Declaração Única de Exportação";
      }

      return varTipoDocDesc;
    }

    /// <summary>
    /// Builds a new list of code pairs on each call, with a three-character code in Name and a
    /// four-character code in Value.
    /// </summary>
    public List<clsObjectType> funcGetPaisList()
    {
      List<clsObjectType> varList = new List<clsObjectType>
      { 
        new clsObjectType() { Name = "013", Value = "0132" },
        new clsObjectType() { Name = "756", Value = "7560" },
        new clsObjectType() { Name = "017", Value = "0175" },
        new clsObjectType() { Name = "023", Value = "0230" },
        new clsObjectType() { Name = "037", Value = "0370" },
        new clsObjectType() { Name = "040", Value = "0400" },
        new clsObjectType() { Name = "041", Value = "0418" },
        new clsObjectType() { Name = "043", Value = "0434" },
        new clsObjectType() { Name = "053", Value = "0531" },
        new clsObjectType() { Name = "059", Value = "0590" },
        new clsObjectType() { Name = "063", Value = "0639" },
        new clsObjectType() { Name = "064", Value = "0647" },
        new clsObjectType() { Name = "065", Value = "0655" },
        new clsObjectType() { Name = "069", Value = "0698" },
        new clsObjectType() { Name = "072", Value = "0728" },
        new clsObjectType() { Name = "073", Value = "0736" },
        new clsObjectType() { Name = "077", Value = "0779" },
        new clsObjectType() { Name = "081", Value = "0817" },
        new clsObjectType() { Name = "083", Value = "0833" },
        new clsObjectType() { Name = "080", Value = "0809" },
        new clsObjectType() { Name = "085", Value = "0850" },
        new clsObjectType() { Name = "087", Value = "0876" },
        new clsObjectType() { Name = "088", Value = "0884" },
        new clsObjectType() { Name = "229", Value = "2291" },
        new clsObjectType() { Name = "090", Value = "0906" },
        new clsObjectType() { Name = "097", Value = "0973" },
        new clsObjectType() { Name = "099", Value = "0990" },
        new clsObjectType() { Name = "098", Value = "0981" },
        new clsObjectType() { Name = "101", Value = "1015" },
        new clsObjectType() { Name = "102", Value = "1098" },
        new clsObjectType() { Name = "105", Value = "1058" },
        new clsObjectType() { Name = "108", Value = "1082" },
        new clsObjectType() { Name = "111", Value = "1112" },
        new clsObjectType() { Name = "031", Value = "0310" },
        new clsObjectType() { Name = "115", Value = "1155" },
        new clsObjectType() { Name = "119", Value = "1198" },
        new clsObjectType() { Name = "127", Value = "1279" },
        new clsObjectType() { Name = "145", Value = "1457" },
        new clsObjectType() { Name = "141", Value = "1414" },
        new clsObjectType() { Name = "149", Value = "1490" },
        new clsObjectType() { Name = "154", Value = "1546" },
        new clsObjectType() { Name = "137", Value = "1376" },
        new clsObjectType() { Name = "153", Value = "1538" },
        new clsObjectType() { Name = "788", Value = "7889" },
        new clsObjectType() { Name = "158", Value = "1589" },
        new clsObjectType() { Name = "160", Value = "1600" },
        new clsObjectType() { Name = "163", Value = "1635" },
        new clsObjectType() { Name = "511", Value = "5118" },
        new clsObjectType() { Name = "741", Value = "7412" },
        new clsObjectType() { Name = "165", Value = "1651" },
        new clsObjectType() { Name = "169", Value = "1694" },
        new clsObjectType() { Name = "173", Value = "1732" },
        new clsObjectType() { Name = "177", Value = "1775" },
        new clsObjectType() { Name = "183", Value = "1830" },
        new clsObjectType() { Name = "187", Value = "1872" },
        new clsObjectType() { Name = "190", Value = "1902" },
        new clsObjectType() { Name = "193", Value = "1937" },
        new clsObjectType() { Name = "196", Value = "1961" },
        new clsObjectType() { Name = "195", Value = "1953" },
        new clsObjectType() { Name = "199", Value = "1996" },
        new clsObjectType() { Name = "200", Value = "2003" },
        new clsObjectType() { Name = "232", Value = "2321" },
        new clsObjectType() { Name = "783", Value = "7838" },
        new clsObjectType() { Name = "235", Value = "2356" },
        new clsObjectType() { Name = "240", Value = "2402" },
        new clsObjectType() { Name = "687", Value = "6874" },
        new clsObjectType() { Name = "244", Value = "2445" },
        new clsObjectType() { Name = "239", Value = "2399" },
        new clsObjectType() { Name = "243", Value = "2437" },
        new clsObjectType() { Name = "247", Value = "2470" },
        new clsObjectType() { Name = "246", Value = "2461" },
        new clsObjectType() { Name = "245", Value = "2453" },
        new clsObjectType() { Name = "249", Value = "2496" },
        new clsObjectType() { Name = "251", Value = "2518" },
        new clsObjectType() { Name = "754", Value = "7544" },
        new clsObjectType() { Name = "253", Value = "2534" },
        new clsObjectType() { Name = "255", Value = "2550" },
        new clsObjectType() { Name = "259", Value = "2593" },
        new clsObjectType() { Name = "870", Value = "8702" },
        new clsObjectType() { Name = "267", Value = "2674" },
        new clsObjectType() { Name = "271", Value = "2712" },
        new clsObjectType() { Name = "275", Value = "2755" },
        new clsObjectType() { Name = "281", Value = "2810" },
        new clsObjectType() { Name = "285", Value = "2852" },
        new clsObjectType() { Name = "289", Value = "2895" },
        new clsObjectType() { Name = "291", Value = "2917" },
        new clsObjectType() { Name = "293", Value = "2933" },
        new clsObjectType() { Name = "297", Value = "2976" },
        new clsObjectType() { Name = "301", Value = "3018" },
        new clsObjectType() { Name = "305", Value = "3050" },
        new clsObjectType() { Name = "309", Value = "3093" },
        new clsObjectType() { Name = "313", Value = "3131" },
        new clsObjectType() { Name = "317", Value = "3174" },
        new clsObjectType() { Name = "321", Value = "1504" },
        new clsObjectType() { Name = "337", Value = "3379" },
        new clsObjectType() { Name = "325", Value = "3255" },
        new clsObjectType() { Name = "329", Value = "3298" },
        new clsObjectType() { Name = "334", Value = "3344" },
        new clsObjectType() { Name = "331", Value = "3310" },
        new clsObjectType() { Name = "341", Value = "3417" },
        new clsObjectType() { Name = "573", Value = "5738" },
        new clsObjectType() { Name = "345", Value = "3450" },
        new clsObjectType() { Name = "351", Value = "3514" },
        new clsObjectType() { Name = "355", Value = "3557" },
        new clsObjectType() { Name = "357", Value = "3573" },
        new clsObjectType() { Name = "361", Value = "3611" },
        new clsObjectType() { Name = "365", Value = "3654" },
        new clsObjectType() { Name = "372", Value = "3727" },
        new clsObjectType() { Name = "369", Value = "3697" },
        new clsObjectType() { Name = "375", Value = "3751" },
        new clsObjectType() { Name = "379", Value = "3794" },
        new clsObjectType() { Name = "383", Value = "3832" },
        new clsObjectType() { Name = "386", Value = "3867" },
        new clsObjectType() { Name = "391", Value = "3913" },
        new clsObjectType() { Name = "399", Value = "3999" },
        new clsObjectType() { Name = "393", Value = "1508" },
        new clsObjectType() { Name = "396", Value = "3964" },
        new clsObjectType() { Name = "403", Value = "4030" },
        new clsObjectType() { Name = "411", Value = "4111" },
        new clsObjectType() { Name = "198", Value = "1988" },
        new clsObjectType() { Name = "420", Value = "4200" },
        new clsObjectType() { Name = "426", Value = "4260" },
        new clsObjectType() { Name = "427", Value = "4278" },
        new clsObjectType() { Name = "431", Value = "4316" },
        new clsObjectType() { Name = "434", Value = "4340" },
        new clsObjectType() { Name = "438", Value = "4383" },
        new clsObjectType() { Name = "440", Value = "4405" },
        new clsObjectType() { Name = "442", Value = "4421" },
        new clsObjectType() { Name = "445", Value = "4456" },
        new clsObjectType() { Name = "447", Value = "4472" },
        new clsObjectType() { Name = "449", Value = "4421" },
        new clsObjectType() { Name = "450", Value = "4502" },
        new clsObjectType() { Name = "455", Value = "4553" },
        new clsObjectType() { Name = "458", Value = "4588" },
        new clsObjectType() { Name = "461", Value = "4618" },
        new clsObjectType() { Name = "464", Value = "4642" },
        new clsObjectType() { Name = "467", Value = "4677" },
        new clsObjectType() { Name = "359", Value = "3595" },
        new clsObjectType() { Name = "472", Value = "4723" },
        new clsObjectType() { Name = "474", Value = "4740" },
        new clsObjectType() { Name = "476", Value = "4766" },
        new clsObjectType() { Name = "477", Value = "4774" },
        new clsObjectType() { Name = "485", Value = "4855" },
        new clsObjectType() { Name = "488", Value = "4880" },
        new clsObjectType() { Name = "493", Value = "4936" },
        new clsObjectType() { Name = "093", Value = "0930" },
        new clsObjectType() { Name = "499", Value = "4995" },
        new clsObjectType() { Name = "505", Value = "5053" },
        new clsObjectType() { Name = "494", Value = "4944" },
        new clsObjectType() { Name = "495", Value = "4952" },
        new clsObjectType() { Name = "497", Value = "4979" },
        new clsObjectType() { Name = "498", Value = "4985" },
        new clsObjectType() { Name = "501", Value = "5010" },
        new clsObjectType() { Name = "507", Value = "5070" },
        new clsObjectType() { Name = "508", Value = "5088" },
        new clsObjectType() { Name = "517", Value = "5177" },
        new clsObjectType() { Name = "521", Value = "5215" },
        new clsObjectType() { Name = "525", Value = "5258" },
        new clsObjectType() { Name = "528", Value = "5282" },
        new clsObjectType() { Name = "531", Value = "5312" },
        new clsObjectType() { Name = "535", Value = "5355" },
        new clsObjectType() { Name = "538", Value = "5380" },
        new clsObjectType() { Name = "542", Value = "5428" },
        new clsObjectType() { Name = "548", Value = "5487" },
        new clsObjectType() { Name = "556", Value = "5568" },
        new clsObjectType() { Name = "566", Value = "5665" },
        new clsObjectType() { Name = "575", Value = "5754" },
        new clsObjectType() { Name = "578", Value = "5780" },
        new clsObjectType() { Name = "580", Value = "5800" },
        new clsObjectType() { Name = "545", Value = "5452" },
        new clsObjectType() { Name = "576", Value = "5762" },
        new clsObjectType() { Name = "586", Value = "5860" },
        new clsObjectType() { Name = "589", Value = "5894" },
        new clsObjectType() { Name = "593", Value = "5932" },
        new clsObjectType() { Name = "599", Value = "5991" },
        new clsObjectType() { Name = "603", Value = "6033" },
        new clsObjectType() { Name = "611", Value = "6114" },
        new clsObjectType() { Name = "607", Value = "6076" },
        new clsObjectType() { Name = "623", Value = "6238" },
        new clsObjectType() { Name = "625", Value = "6254" },
        new clsObjectType() { Name = "628", Value = "6289" },
        new clsObjectType() { Name = "640", Value = "6408" },
        new clsObjectType() { Name = "888", Value = "8885" },
        new clsObjectType() { Name = "647", Value = "6475" },
        new clsObjectType() { Name = "791", Value = "7919" },
        new clsObjectType() { Name = "660", Value = "6602" },
        new clsObjectType() { Name = "670", Value = "6700" },
        new clsObjectType() { Name = "675", Value = "6750" },
        new clsObjectType() { Name = "676", Value = "6769" },
        new clsObjectType() { Name = "685", Value = "6858" },
        new clsObjectType() { Name = "677", Value = "6777" },
        new clsObjectType() { Name = "690", Value = "6904" },
        new clsObjectType() { Name = "691", Value = "6912" },
        new clsObjectType() { Name = "697", Value = "6971" },
        new clsObjectType() { Name = "710", Value = "7102" },
        new clsObjectType() { Name = "715", Value = "7153" },
        new clsObjectType() { Name = "695", Value = "6955" },
        new clsObjectType() { Name = "698", Value = "6980" },
        new clsObjectType() { Name = "699", Value = "6998" },
        new clsObjectType() { Name = "700", Value = "7005" },
        new clsObjectType() { Name = "720", Value = "7200" },
        new clsObjectType() { Name = "705", Value = "7056" },
        new clsObjectType() { Name = "731", Value = "7315" },
        new clsObjectType() { Name = "728", Value = "7285" },
        new clsObjectType() { Name = "735", Value = "7358" },
        new clsObjectType() { Name = "737", Value = "7370" },
        new clsObjectType() { Name = "744", Value = "7447" },
        new clsObjectType() { Name = "748", Value = "7480" },
        new clsObjectType() { Name = "750", Value = "7501" },
        new clsObjectType() { Name = "759", Value = "7595" },
        new clsObjectType() { Name = "760", Value = "7600" },
        new clsObjectType() { Name = "764", Value = "7641" },
        new clsObjectType() { Name = "767", Value = "7676" },
        new clsObjectType() { Name = "770", Value = "7706" },
        new clsObjectType() { Name = "755", Value = "7552" },
        new clsObjectType() { Name = "772", Value = "7722" },
        new clsObjectType() { Name = "776", Value = "7765" },
        new clsObjectType() { Name = "161", Value = "1619" },
        new clsObjectType() { Name = "780", Value = "7803" },
        new clsObjectType() { Name = "782", Value = "7820" },
        new clsObjectType() { Name = "795", Value = "7951" },
        new clsObjectType() { Name = "800", Value = "8001" },
        new clsObjectType() { Name = "810", Value = "8109" },
        new clsObjectType() { Name = "805", Value = "8052" },
        new clsObjectType() { Name = "815", Value = "8150" },
        new clsObjectType() { Name = "820", Value = "8206" },
        new clsObjectType() { Name = "823", Value = "8230" },
        new clsObjectType() { Name = "824", Value = "8249" },
        new clsObjectType() { Name = "827", Value = "8273" },
        new clsObjectType() { Name = "828", Value = "8281" },
        new clsObjectType() { Name = "831", Value = "8311" },
        new clsObjectType() { Name = "833", Value = "8338" },
        new clsObjectType() { Name = "845", Value = "8451" },
        new clsObjectType() { Name = "847", Value = "8478" },
        new clsObjectType() { Name = "551", Value = "5517" },
        new clsObjectType() { Name = "848", Value = "8486" },
        new clsObjectType() { Name = "850", Value = "8508" },
        new clsObjectType() { Name = "858", Value = "8583" },
        new clsObjectType() { Name = "863", Value = "8630" },
        new clsObjectType() { Name = "866", Value = "8664" },
        new clsObjectType() { Name = "875", Value = "8753" },
        new clsObjectType() { Name = "890", Value = "8907" },
        new clsObjectType() { Name = "665", Value = "6653" }
      };

      return varList;
    }

    /// <summary>
    /// Picks the first candidate encoding whose decode and re-encode reproduces the source file
    /// byte for byte, trying the code page stored in the DefaultEncodingPage parameter before all
    /// encodings the system reports. The chosen encoding's Windows code page is saved back to the
    /// parameter, so the next run tries it first.
    /// </summary>
    private async Task<Encoding> funcGetEncodingAsync(
      string pSourceFile)
    {
      Encoding varEncoding = null;

      string varFileSourceHash = funcGetFileHashCode(pSourceFile);
      using (var md5 = MD5.Create())
      {
        using (var stream = File.OpenRead(pSourceFile))
        {
          var varHashCode = md5.ComputeHash(stream);
          varFileSourceHash = BitConverter.ToString(varHashCode);
        }
      }

      // The stored code page is read as text and converted to a number before GetEncoding uses it.
      string varDefaultEncode = await varclsDataParam.funcGetAsync(
        "DefaultEncodingPage", true, false, false);

      List<Encoding> varEncodingList = new List<Encoding>();
      if (!clsFunction.IsEmpty(varDefaultEncode))
      {
        int varCodePage = clsFunction.funcConvStrToInt(varDefaultEncode);
        varEncodingList.Add(Encoding.GetEncoding(varCodePage));
      }

      foreach (EncodingInfo varitem in Encoding.GetEncodings())
      {
        varEncodingList.Add(varitem.GetEncoding());
      }

      // Each trial reads and writes the whole file, so in the worst case the file is copied once
      // per available encoding; the loop ends at the first match.
      foreach (Encoding varclsItem in varEncodingList)
      {
        bool varIsOk = await funcIsEncodingAsync(
          pSourceFile, varclsItem, varFileSourceHash);
        if (varIsOk)
        {
          // A copy of the matched encoding is kept, and the search stops at the first match, so
          // the stored code page wins whenever it round-trips.
          varEncoding = (Encoding)varclsItem.Clone();
          break;
        }
      }

      int varCodePageTemp = varEncoding.WindowsCodePage;
      string varStrCodePage = varCodePageTemp.ToString();
      await varclsDataParam.funcSetAsync(
        "DefaultEncodingPage", varStrCodePage, false, false);

      return varEncoding;
    }

    /// <summary>
    /// Checks whether an encoding is lossless for this file: it decodes the file with the encoding,
    /// writes the text back with the same encoding to the destination path, and compares MD5
    /// hashes. Equal hashes mean the bytes came back unchanged.
    /// </summary>
    private async Task<bool> funcIsEncodingAsync(
      string pSourceFile, Encoding pEncoding, string pSourceFileHash)
    {
      // funcGetDestFileName deletes any earlier copy, and the writer opens with append set to
      // false, so each trial starts from an empty file.
      string varDestinFile = funcGetDestFileName(pSourceFile);
      using (StreamReader varStreamReader =
        new StreamReader(pSourceFile, pEncoding))
      {
        using (StreamWriter varStreamWriter =
        new StreamWriter(varDestinFile, false, pEncoding))
        {
          string varFileContent = string.Empty;
          await varStreamWriter.WriteAsync(await varStreamReader.ReadToEndAsync());
        }
      }

      string varDestinFileHash = funcGetFileHashCode(varDestinFile);

      return clsFunction.IsEqual(pSourceFileHash, varDestinFileHash);
    }

    /// <summary>
    /// Returns the output path in the source's folder, with "_zalsaria" placed before the
    /// extension, so "sped.txt" becomes "sped_zalsaria.txt". It deletes any file already at that
    /// path, and both the encoding trials and the final write rely on that delete.
    /// </summary>
    private string funcGetDestFileName(string pSourceFile)
    {
      FileInfo varInfo = new FileInfo(pSourceFile);
      string varFilename = "_zalsaria" + varInfo.Extension;
      // Replace swaps every occurrence of the extension text inside the name, not only the suffix;
      // "a.txt.txt" becomes "a_zalsaria.txt_zalsaria.txt".
      varFilename = varInfo.Name.Replace(varInfo.Extension, varFilename);
      string varDestinFile = clsFunction.funcFixFilePath(varInfo.DirectoryName + @"\" + varFilename);
      if (File.Exists(varDestinFile))
      {
        File.Delete(varDestinFile);
      }

      return varDestinFile;
    }

    /// <summary>
    /// Returns the file's MD5 hash as hyphen-separated hex pairs from BitConverter; the text is
    /// only compared for equality.
    /// </summary>
    private string funcGetFileHashCode(string pFileName)
    {
      string varFileNameHash = string.Empty;

      using (var md5 = MD5.Create())
      {
        using (var stream = File.OpenRead(pFileName))
        {
          var varBytes = md5.ComputeHash(stream);
          varFileNameHash = BitConverter.ToString(varBytes);
        }
      }

      return varFileNameHash;
    }
  }
}
