/*
 * Imports an NFC-e summary (resNFe) XML. funcReadHeaderAsync turns the summary's tags into a
 * Document header and finds the FilialView entries linked to the access key. funcSaveXmlObjAsync
 * then stores one copy of that header per FilialView. Each copy must pass a scan-period check and
 * an interface check, and is compared with any stored document that has the same Filial and key.
 * It is then inserted or updated through one shared clsDataDoc, whose buffer holds the prior state
 * of the record. Unless the instance is in reload mode, the XML file is also saved and analyzed,
 * and the outcome is reported through clsReturn values such as ProcType, NSU and the
 * outbound/inbound counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;
using static util.fiscal.io.clsXmlHelper;

namespace srv.fiscal.io
{
    public class clsXMLNFCeDFe : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// pReload marks a reload run. It is passed to the replacement check and to the download
        /// task, and it suppresses saving the XML file and running the analyzer.
        /// </summary>
        public clsXMLNFCeDFe(Configuration pclsConfig, Boolean pReload) : base()
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Set once the first FilialView reaches the download step. Later ones are still
            // stored, but they skip the download and add no counter or Object value.
            Boolean varReturnedSaved = false;
            // One data object serves every FilialView. funcSetBuffer is called before each insert
            // or update, so the object holds the prior state of the current record (null for a new
            // one).
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                clsReturn varclsReturn = await this.funcReadHeaderAsync(pOptions);
                if (varclsReturn.HasError)
                {
                    return varclsReturn;
                }
                Document varDocHeader = (Document)varclsReturn.GetObject("Object");
                List<FilialView> varclsFilialList = (List<FilialView>)varclsReturn.GetObject("ObjFilialList");
                // A null list covers two cases: a key that matched no FilialView, and a header
                // with an empty TomaID, because funcReadHeaderAsync nulls the list for the latter.
                // That is why the list is tested before the header.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Resumo não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }
                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varclsMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // The header may be replaced here before any copy is made, so every FilialView
                // starts from the same linked header.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);

                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    Boolean varNewHeader = false;

                    // Each FilialView works on its own clone, so setting Filial, Emitida or merged
                    // data never carries into the next iteration.
                    Document varDocItem = varDocHeader.GetClone();
                    varDocItem.Filial = varFilialItem.CNPJ;

                    // The scope check is made against the shared header, not the copy. When it
                    // fails, ProcType is set, the NSU is still reported if present, and this
                    // FilialView is skipped.
                    Boolean InscopeResult = await this.funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader);
                    if (!InscopeResult)
                    {
                        if (!String.IsNullOrEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                        }
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    // An NFe access key embeds the issuer's CNPJ, so a key containing this CNPJ
                    // marks the document as issued here ("X"); otherwise Emitida is cleared.
                    if (varDocItem.Chave.Contains(varDocItem.Filial))
                    {
                        varDocItem.Emitida = "X";
                    }
                    else
                    {
                        varDocItem.Emitida = String.Empty;
                    }

                    Boolean varInterface = await this.funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocItem);
                    if (!varInterface)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    Document varDocBuffer = null;
                    Boolean IsDocToReplace = false;

                    clsReturn varclsReturn1 = null;
                    clsReturn varclsReturn5 = null;

                    // With no stored record, the document is a new insert and always counts as a
                    // replacement. With a stored record, a clone goes into varDocBuffer before
                    // funcIsDocToReplace decides, and a document that should not be replaced ends
                    // this iteration as enXmlLoaded.
                    Document varDocItemBuffer = await varclsDataDoc.funcGetItemByKeyAsync(varDocItem.Filial, varDocItem.Chave);
                    if (varDocItemBuffer == null)
                    {
                        varNewHeader = true;
                        IsDocToReplace = true;
                    }
                    else
                    {
                        varDocBuffer = varDocItemBuffer.GetClone();
                        IsDocToReplace = this.funcIsDocToReplace(varDocItemBuffer, varDocItem, _Reload);
                        if (!IsDocToReplace)
                        {
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                            continue;
                        }
                        // Merges the stored record with the new header; the merged document is the
                        // one that gets tagged and written.
                        varDocItem = this.funcSetDocData(varDocItemBuffer, varDocItem, IsDocToReplace);
                    }

                    // Tag errors are collected but do not stop the save, and a document returned
                    // by the tagging step replaces the current one.
                    varclsReturn1 = await this.funcTagSettingAsync(varDocItem, pOptions.ParChannel);
                    if (varclsReturn1.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturn1.Messages);
                    }

                    Document varObjDoc1 = varclsReturn1.GetObject<Document>("Object");
                    if (varObjDoc1 != null)
                    {
                        varDocItem = varObjDoc1;
                    }

                    varclsDataDoc.funcSetBuffer(varDocBuffer);
                    if (varNewHeader)
                    {
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                    }

                    // Every path that reaches this point leaves IsDocToReplace true, so the file
                    // save and the analyzer run whenever the instance is not in reload mode.
                    if (!_Reload && IsDocToReplace)
                    {
                        await this.funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocItem, true);
                    }

                    if (!_Reload && IsDocToReplace)
                    {
                        clsReturn varclsReturnFuncAnalyzer = await this.funcDocAnalizerAsync(varDocItem);
                        if (varclsReturnFuncAnalyzer.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnFuncAnalyzer);
                        }
                    }

                    // Only the first FilialView gets here. For example, when a key matches two
                    // FilialView entries, both records are inserted or updated, but the download
                    // task, the counter and the returned Object come from the first one only.
                    if (!varReturnedSaved)
                    {

                        varclsReturn5 = await this.funcTaskDownloadXmlAsync(varFilialItem, varDocItem, _Reload, pOptions.ParBatchNum, false);
                        if (varclsReturn5.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturn5);
                        }

                        // Uses the same key-contains-CNPJ test as Emitida: the document counts as
                        // outbound when this CNPJ is in the key, and inbound otherwise.
                        if (varDocItem.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFCeDocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFCeDocInb", "1"));
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocItem));
                        }

                        varReturnedSaved = true;
                        varDocBuffer = null;
                    }
                }
                // When no FilialView got this far, the result may still hold ProcType values and
                // an NSU from skipped iterations, but the final NSU is not added.
                if (!varReturnedSaved)
                {
                    return varclsReturnFunc;
                }

                if (!String.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the header under "Object" and the FilialView list under "ObjFilialList". A
        /// missing key or an empty or null list returns with no values and no message, except that
        /// when IsAdmin is set a missing key throws, and the catch below records that exception.
        /// </summary>
        private async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                String varBuffer = String.Empty;

                Document varDocument = new Document();

                varDocument.Chave = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "chNFe", enReturn.Necessario);

                if (String.IsNullOrEmpty(varDocument.Chave))
                {
                    if (clsFunction.IsAdmin)
                    {
                        throw new Exception("Falta a Chave de Acesso do Documento");
                    }

                    return varclsReturnFunc;
                }

                varDocument.NSUGov = pOptions.ParNSUGov;
                varDocument.DFeSource = pOptions.ParDFeSource;

                // The load and status stamps both take the current local time, stored as text in
                // yyyy.MM.dd and HH:mm:ss form.
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");

                // An explicit batch number wins over the channel's. With neither, BatchNum keeps
                // whatever the new Document starts with.
                if (!String.IsNullOrEmpty(pOptions.ParBatchNum))
                {
                    varDocument.BatchNum = pOptions.ParBatchNum;
                }
                else if (pOptions.ParChannel != null)
                {
                    varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                }

                // The issuer ID is taken from the CNPJ tag and falls back to the CPF tag when CNPJ
                // is empty.
                varDocument.EmitID = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "CNPJ", enReturn.Necessario);
                if (String.IsNullOrEmpty(varDocument.EmitID))
                {
                    varDocument.EmitID = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "CPF", enReturn.Necessario);
                }

                varDocument.EmitNome = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "xNome", enReturn.Necessario);
                varDocument.EmitIE = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "IE", enReturn.Necessario);

                // The emission stamp comes from dhEmi, or from dEmi when dhEmi is empty, and the
                // same text feeds both the date and the time.
                varBuffer = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dhEmi", enReturn.Necessario);
                if (String.IsNullOrEmpty(varBuffer))
                {
                    varBuffer = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dEmi", enReturn.Necessario);
                }

                varDocument.DtEmi = this._clsHelper.funcGetData(varBuffer);
                varDocument.HrEmi = this._clsHelper.funcGetHora(varBuffer);
                varDocument.TpDoc = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "tpNF", enReturn.Necessario);

                // Number and series are cut from the access key and passed through a long
                // conversion that drops leading zeros; for example, a segment "000001234" becomes
                // "1234".
                varDocument.Num = clsFunction.funcGetDFeNum(varDocument.Chave);
                varDocument.Num = clsFunction.funcConvStrToLong(varDocument.Num).ToString();
                varDocument.Serie = clsFunction.funcGetDFeSerie(varDocument.Chave);
                varDocument.Serie = clsFunction.funcConvStrToLong(varDocument.Serie).ToString();
                // In the NFe access key layout, the first two digits are the state code.
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                varDocument.Ano = clsFunction.funcGetDFeYear(varDocument.Chave);
                varDocument.Mes = clsFunction.funcGetDFeMonth(varDocument.Chave);
                varDocument.Model = clsFunction.funcGetDFeModel(varDocument.Chave);

                varDocument.DVenc = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dVenc", enReturn.Necessario);
                varBuffer = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "vNF", enReturn.Necessario);
                varDocument.Valor = this._clsHelper.funcGetValor(varBuffer);

                varBuffer = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dhRecbto", enReturn.Necessario);
                varDocument.DtAut = this._clsHelper.funcGetData(varBuffer);
                varDocument.HrAut = this._clsHelper.funcGetHora(varBuffer);
                varDocument.Protc = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "nProt", enReturn.Necessario);
                varDocument.cStat = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "cStat", enReturn.Necessario);
                varDocument.xMotivo = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "xMotivo", enReturn.Necessario);
                varDocument.DigVal = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "digVal", enReturn.Necessario);
                varDocument.FinNFe = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "finNFe", enReturn.Necessario);

                // The summary's situation code overrides the cStat tag: 1 becomes 100, 2 becomes
                // 110 and 3 becomes 101, and any other value keeps the tag's cStat. This happens
                // before Canceled and the fallback xMotivo are computed from the document.
                String varStatus = this._clsHelper.Get(pOptions.ParXmlObject, "resNFe", "cSitNFe", enReturn.Necessario);
                if (varStatus.Equals("1"))
                {
                    varDocument.cStat = "100";
                }
                else if (varStatus.Equals("2"))
                {
                    varDocument.cStat = "110";
                }
                else if (varStatus.Equals("3"))
                {
                    varDocument.cStat = "101";
                }

                varDocument.Canceled = this._clsDFeCodes.GetCanceled(varDocument);
                if (String.IsNullOrEmpty(varDocument.xMotivo))
                {
                    varDocument.xMotivo = this._clsDFeCodes.GetStatusDesc(varDocument);
                }

                // The partner is saved from the summary; its ID, when present, joins the
                // identifiers used in the FilialView search.
                Partner varPartnerDist = await this.funcSavePartnerAsync(pOptions.ParXmlObject, "resNFe", "");

                List<String> varPartIdentList = new List<String>();
                List<Partner> varPartObjctList = new List<Partner>();

                // The identifiers are the Filial of each document already stored under this key,
                // the one funcGetDFeIdent takes from the key, and the partner ID.
                List<Document> varDocListInv = await this.funcGetDocListAsync(varDocument.Chave);
                foreach (Document varDocInvItem in varDocListInv)
                {
                    varPartIdentList.Add(varDocInvItem.Filial);
                }
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                if (varPartnerDist != null)
                {
                    varPartIdentList.Add(varPartnerDist.ID);
                }

                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(this._clsConfig, pOptions.ParFilial, varPartIdentList, "");
                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                if (varPartnerDist != null)
                {
                    varPartObjctList.Add(varPartnerDist);
                }

                // The partner is linked to every FilialView found before the list may be discarded
                // below.
                await this.funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                varDocument.TomaID = pOptions.ParFilial?.CNPJ;
                varDocument.TomaNome = pOptions.ParFilial?.Nome;

                // Without a TomaID from pOptions.ParFilial, the list is nulled while the header is
                // still returned, so funcSaveXmlObjAsync reports the summary as enWithoutLink.
                if (clsFunction.IsEmpty(varDocument.TomaID))
                {
                    varclsFilialList = null;
                }

                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }
    }
}
