/*
 * Reads a CT-e XML document into a Document header and one DocItem, saves its parties as partners,
 * and stores the result once for each filial the document involves. funcSaveXmlObjAsync drives the
 * flow. It runs the exception-rule check and calls funcReadHeaderAsync for the parsed header, item
 * and filial list. Then, for every filial, it takes a clone of the header, decides whether to
 * insert, update or skip, persists header, item and status, and queues follow-up tasks unless the
 * object is in reload mode. funcReadHeaderAsync also walks referenced document keys through
 * funcHandleDocKeyAsync, which passes each NFe, NFCe or CTe key to a handler built by
 * clsXmlFactory. The async methods catch exceptions and report them inside the returned clsReturn
 * instead of throwing.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// _clsConfig and _Reload are set once in the constructor. _Reload puts the save path into a
    /// mode that refreshes stored data without stamping load source and time, without saving the
    /// binary XML file, and without queuing status, interface or analyzer tasks.
    /// </summary>
    public class clsXMLCTeDoc : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// pReload defaults to false, so a plain construction performs a normal first load.
        /// pclsConfig is passed on to the clsSrvGeral filial calls and to every handler
        /// clsXmlFactory creates for referenced keys.
        /// </summary>
        public clsXMLCTeDoc (data.fiscal.io.Configuration pclsConfig, bool pReload = false)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Returns a clsReturn whose values describe the outcome. ProcType marks documents that are
        /// not linked, not valid, out of scope or already loaded. CTeDocToma or CTeDocOther, and
        /// optionally Object, describe the first filial that was saved. NSU is added when a
        /// government NSU was supplied. Errors from the later per-filial steps are collected as
        /// messages while processing continues.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Turns true after the first filial is fully written, so the CTeDocToma/CTeDocOther
            // flag and the returned Object describe that filial only. It also decides whether NSU
            // is added after the loop.
            bool varReturnedSaved = false;
            // One data accessor is shared by every filial in the loop. funcSetBuffer is called on
            // it right before each insert or update, so the buffer it holds belongs to the filial
            // currently being written.
            clsDataDoc varclsDataDoc = new clsDataDoc();
            clsDataDocItem varclsDataDocItem = new clsDataDocItem();
            try
            {
                // The exception-rule check runs first, and an error from it stops everything.
                // ActionDone false means the document matched no registered company. That case is
                // reported as a warning with code 888 and no ProcType value.
                var varreturnCTeXmlExceptFunc = await funcCTeXmlExceptAsync(pOptions.ParXmlObject);
                if (varreturnCTeXmlExceptFunc.HasError)
                {
                    return varreturnCTeXmlExceptFunc;
                }

                if (!varreturnCTeXmlExceptFunc.ActionDone)
                {
                    clsMessage varMessage = new clsMessage("W", "888", "Regras de Excessão ! Doc. não vinculado a empresa cadastrada no Monitor. ");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                // The check may return a replacement XmlDocument under Object. When present, it
                // becomes the XML used by header reading, validation and the binary save below.
                var varOriginalObj = varreturnCTeXmlExceptFunc.GetObject("Object");

                if (varOriginalObj != null) { pOptions.ParXmlObject = (XmlDocument)varOriginalObj; }

                // funcReadHeaderAsync returns the header under Object, the item under DocItem and
                // the matching filials under ObjFilialList. When it leaves early, for example with
                // no access key or no filial found, none of these three are set.
                var varReadHeadExec = await funcReadHeaderAsync(pOptions);
                if (varReadHeadExec.HasError)
                {
                    return varReadHeadExec;
                }

                Document varDocHeader = (Document)varReadHeadExec.GetObject("Object");
                DocItem varRetDocItem = (DocItem)varReadHeadExec.GetObject("DocItem");
                List<FilialView> varclsFilialList = (List<FilialView>)varReadHeadExec.GetObject("ObjFilialList");

                // The filial list is checked before the header. A document whose header reading
                // stopped early is therefore reported as enWithoutLink rather than enXmlNotValid.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue("ProcType", enProcessType.enWithoutLink);
                    clsMessage varMessage = new clsMessage("W", "888", "Documento não pertence a nenhuma empresa cadastrada no Monitor.");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                // A missing header with a filial list present is reported as enXmlNotValid with an
                // error-level message instead of a warning.
                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue("ProcType", enProcessType.enXmlNotValid);
                    clsMessage varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                // The source is upper-cased once, so the SEFAZ comparisons below all see the same
                // value. A null source becomes an empty string here.
                var varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                /* Valida Xml Somente se for chamada externa */
                if (!(clsFunction.IsEqual(varDFeSource, "SEFAZ", true) && !pOptions.ParFiscIoApi))
                {
                    // Validation is skipped only when the source is SEFAZ and the call did not
                    // come through the fiscal IO API. For example, source SEFAZ with ParFiscIoApi
                    // true still validates. ParXmlJurVal forces the check; otherwise a channel
                    // with a non-empty DocInXmlJurVal enables it.
                    if (pOptions.ParXmlJurVal)
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        if (!String.IsNullOrEmpty(pOptions.ParChannel.DocInXmlJurVal))
                        {
                            /* Valida Serie Correta */
                            varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                        }
                    }
                }

                // Event links are checked once, on the shared header, before the loop. Every
                // filial starts from the header this call returns.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);

                /* Isso tem que acontecer depois de salvar os parceiros...*/
                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    // Records whether no stored record exists yet for this filial and key. It
                    // selects insert or update for both header and item further down.
                    var varNewHeader = false;
                    // Each pass starts from a GetClone of the shared header and stamps the filial
                    // CNPJ into Filial. The stored record is therefore identified by filial plus
                    // access key.
                    Document varDocItem = (Document)varDocHeader.GetClone();
                    varDocItem.Filial = varFilialItem.CNPJ;
                    // Documents outside the filial's scan period are skipped with enOutOfEscope.
                    // The NSU, when given, is still added to the result before moving on.
                    if (!await funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader))
                    {
                        if (!String.IsNullOrEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue("NSU", pOptions.ParNSUGov);
                        }

                        varclsReturnFunc.AddValue("ProcType", enProcessType.enOutOfEscope);
                        continue;
                    }

                    // Emitida is X only when this filial is the issuer, that is, when the filial
                    // CNPJ equals EmitID. For a taker or any other party it is set to empty.
                    if (clsFunction.IsEqual(varDocItem.Filial, varDocItem.EmitID))
                    {
                        varDocItem.Emitida = "X";
                    }
                    else
                    {
                        varDocItem.Emitida = String.Empty;
                    }

                    // A failed interface check for this filial and channel also ends in
                    // enOutOfEscope, and the loop moves to the next filial without saving.
                    if (!await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocItem))
                    {
                        varclsReturnFunc.AddValue("ProcType", enProcessType.enOutOfEscope);
                        continue;
                    }

                    Document varDocBuffer = null;

                    // Looks up an existing record by filial and access key. Null means this is the
                    // first load for this filial.
                    Document varObjDocItem = await varclsDataDoc.funcGetItemByKeyAsync(varDocItem.Filial, varDocItem.Chave);
                    if (varObjDocItem == null)
                    {
                        varNewHeader = true;
                    }
                    else
                    {
                        // For an existing record, a copy taken before any change becomes the
                        // buffer for the data layer. funcIsDocToReplace, given the reload flag,
                        // decides whether the new XML may overwrite it. If not, enXmlLoaded is
                        // reported and nothing is written for this filial.
                        varDocBuffer = (Document)varObjDocItem.GetClone();
                        var varIsDocToReplaceFunc = funcIsDocToReplace(varObjDocItem, varDocItem, _Reload);
                        if (!varIsDocToReplaceFunc)
                        {
                            varclsReturnFunc.AddValue("ProcType", enProcessType.enXmlLoaded);
                            continue;
                        }
                        // funcSetDocData combines the stored record with the freshly parsed one,
                        // and its result is the record that gets updated.
                        varDocItem = funcSetDocData(varObjDocItem, varDocItem, varIsDocToReplaceFunc);
                    }

                    // HasXml and FisIoApi are set after the merge, so they reflect this load
                    // whatever the stored record held.
                    varDocItem.HasXml = "X";
                    varDocItem.FisIoApi = clsFunction.funcConvBoolToStr(pOptions.ParFiscIoApi);
                    // A document without a protocol number gets XmlError 0010 unless an error is
                    // already present. XmlError later decides which follow-up task a channel load
                    // queues.
                    if (clsFunction.IsEmpty(varDocItem.Protc) && clsFunction.IsEmpty(varDocItem.XmlError))
                    {
                        varDocItem.XmlError = "0010";
                    }

                    // Not Reload XmlSource
                    if (!_Reload)
                    {
                        // In reload mode the original load source, date and time are kept.
                        // Otherwise they are stamped with the current source and the local clock,
                        // the date as yyyy.MM.dd and the time as HH:mm:ss.
                        varDocItem.XmlSource = pOptions.ParDFeSource;
                        varDocItem.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                        varDocItem.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                    }

                    // An explicit batch number takes precedence over the channel's. With neither,
                    // BatchNum keeps whatever the header or the merge left in it.
                    if (!String.IsNullOrEmpty(pOptions.ParBatchNum))
                    {
                        varDocItem.BatchNum = pOptions.ParBatchNum;
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        varDocItem.BatchNum = pOptions.ParChannel.BatchNum;
                    }

                    // Tag settings may return a rewritten Document under Object, which then
                    // replaces the working record. Its errors are copied into the result but do
                    // not stop the save.
                    var varTagSettingFunc = await funcTagSettingAsync(varDocItem, pOptions.ParChannel);
                    if (varTagSettingFunc.HasError)
                    {
                        varclsReturnFunc.AddRange(varTagSettingFunc.Messages);
                    }
                    var varDocConfCte = varTagSettingFunc.GetObject<Document> ("Object");
                    if (varDocConfCte != null) { varDocItem = varDocConfCte; }

                    // The buffer is null for a new record and the pre-change copy otherwise. It is
                    // set before the insert or update that follows.
                    varclsDataDoc.funcSetBuffer (varDocBuffer);
                    // For a new header, the header is inserted and the item saved. For an existing
                    // header, the header is updated; the item is then inserted if no items exist
                    // for the key, and updated otherwise.
                    if (varNewHeader)
                    {
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                        await funcSaveDocItemAsync(varRetDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                        var varDocItemList = await varclsDataDocItem.funcGetListByChaveAsync(varDocItem.Chave);
                        if (varDocItemList == null || varDocItemList.Count == 0)
                        {
                            await funcSaveDocItemAsync(varRetDocItem);
                        }
                        else
                        {
                            await varclsDataDocItem.funcUpdateAsync(varRetDocItem);
                        }
                    }

                    // Status is saved for every record written, new or updated.
                    await funcSaveDocStatusAsync(varDocItem);

                    if (!_Reload)
                    {
                        // The XML file is saved per filial only on first loads; reloads skip it.
                        await funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocItem);
                    }

                    // Follow-up queries are queued only for sources other than SEFAZ. Without a
                    // channel, a web-service status query runs unless reloading or ParNotStQuery
                    // is set. With a channel, an XmlError plus DocInNoValDown queues a download
                    // without manifest. No XmlError plus DocInValdQuery queues a status query
                    // without manifest. Any other combination falls back to the web-service query.
                    // For example, XmlError 0010 with an empty DocInNoValDown takes the fallback.
                    if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true))
                    {
                        if (pOptions.ParChannel == null)
                        {
                            if (!_Reload && !pOptions.ParNotStQuery)
                            {
                                var varManifValidateTask = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocItem, varDFeSource);
                                if (varManifValidateTask.HasError)
                                {
                                    varclsReturnFunc.AddRange(varManifValidateTask);
                                }
                            }
                        }
                        else
                        {
                            if (!String.IsNullOrEmpty(varDocItem.XmlError) && !String.IsNullOrEmpty(pOptions.ParChannel.DocInNoValDown))
                            {
                                if (!_Reload)
                                {
                                    var varManifValidateTask = await funcAddTaskToDownloadWithoutManAsync(varFilialItem, varDocItem.Chave, varDocItem.BatchNum);
                                    if (varManifValidateTask.HasError)
                                    {
                                        varclsReturnFunc.AddRange(varManifValidateTask);
                                    }
                                }
                            }
                            else
                            {
                                if (String.IsNullOrEmpty(varDocItem.XmlError) && !String.IsNullOrEmpty(pOptions.ParChannel.DocInValdQuery))
                                {
                                    if (!_Reload)
                                    {
                                        var varManifValidateTask = await funcTaskStatusQueryWithouManAsync(varFilialItem, varDocItem, varDocItem.BatchNum);
                                        if (varManifValidateTask.HasError)
                                        {
                                            varclsReturnFunc.AddRange(varManifValidateTask);
                                        }
                                    }
                                }
                                else
                                {
                                    if (!_Reload)
                                    {
                                        var varManifValidateTask = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocItem, pOptions.ParDFeSource);
                                        if (varManifValidateTask.HasError)
                                        {
                                            varclsReturnFunc.AddRange(varManifValidateTask);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!_Reload)
                    {
                        // Interface and analyzer tasks run only on first loads. Their errors join
                        // the result while the loop continues with the next filial.
                        var varTaskInterface = await funcTaskInterfaceDocAsync(varFilialItem, varDocItem, null);
                        if (varTaskInterface.HasError)
                        {
                            varclsReturnFunc.AddRange(varTaskInterface);
                        }
                    }

                    if (!_Reload)
                    {
                        var varDocAnalizerTask = await funcDocAnalizerAsync(varDocItem);
                        if (varDocAnalizerTask.HasError)
                        {
                            varclsReturnFunc.AddRange(varDocAnalizerTask);
                        }
                    }

                    // Only the first filial that reaches this point writes result values. It
                    // writes CTeDocToma when that filial is the taker and CTeDocOther otherwise,
                    // plus the record itself under Object when ParRetObject asks for it.
                    if (!varReturnedSaved)
                    {
                        if (varDocItem.TomaID.Equals(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue("CTeDocToma", "1");
                        }
                        else
                        {
                            varclsReturnFunc.AddValue("CTeDocOther", "1");
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue("Object", varDocItem);
                        }

                        varReturnedSaved = true;
                        varDocBuffer = null;
                    }
                }

                // If every filial was skipped, the result holds only ProcType values and any NSU
                // added inside the loop.
                if (!varReturnedSaved) { return varclsReturnFunc; }

                if (!String.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue("NSU", pOptions.ParNSUGov);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including those from data access, is stored in the result instead
                // of propagating to the caller.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the header and a single item from the XML, saves all parties as partners,
        /// resolves which filials are involved and links referenced documents. Object, DocItem and
        /// ObjFilialList are returned only on full success. A missing access key outside admin
        /// runs, an empty or null filial list, or an EDI parser error returns without them.
        /// </summary>
        public async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            String varTextEnd = String.Empty;
            String varDecCST = String.Empty;

            try
            {
                String varData = String.Empty;

                Document varDocument = new Document();
                // Header and item are built side by side and handed back together at the end.
                DocItem varDocItem = new DocItem();

                // The access key comes from the protocol's chCTe. Unprotocoled XML falls back to
                // the infCte Id attribute with its prefix removed. CTeOs is stripped before CTe,
                // because stripping CTe first would leave Os at the front of an OS key.
                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "chCTe", clsXmlHelper.enReturn.RawValue);
                if (clsFunction.IsEmpty(varDocument.Chave))
                {
                    varDocument.Chave = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infCte", "Id");
                    varDocument.Chave = clsFunction.funcGetValue(
                        varDocument.Chave, "").Replace("CTeOs", "");
                    varDocument.Chave = clsFunction.funcGetValue(
                        varDocument.Chave, "").Replace("CTe", "");
                }

                // Without a key nothing can be stored. Admin runs turn this into an exception,
                // which is caught below and reported. Other runs return an empty result, which
                // funcSaveXmlObjAsync treats as not linked.
                if (clsFunction.IsEmpty(varDocument.Chave))
                {
                    if (clsFunction.IsAdmin)
                    {
                        throw new System.Exception("Falta a Chave de Acesso do Documento");
                    }
                    return varclsReturnFunc;
                }

                varDocument.NSUGov = pOptions.ParNSUGov;

                var varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();

                // DFeSource keeps the caller's spelling; the upper-cased copy is used only for the
                // SEFAZ test. Status date and time are stamped only for a SEFAZ source.
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");

                if (clsFunction.IsEqual (varDFeSource, "SEFAZ", true))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }

                /* Alimenta Campos Emissor */
                varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "emit", "CNPJ", clsXmlHelper.enReturn.RawValue);
                // Issuer identity is the CNPJ, or the CPF when no CNPJ is present.
                if (clsFunction.IsEmpty(varDocument.EmitID))
                {
                    varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "emit", "CPF", clsXmlHelper.enReturn.RawValue);
                }
                varDocument.EmitNome = _clsHelper.Get(pOptions.ParXmlObject, "emit", "xNome", clsXmlHelper.enReturn.RawValue);

                // The taker code is searched in toma3, toma03, toma4 and toma04, in that order.
                // When none is found, the document is treated as CTeOs, whose taker sits in a toma
                // element.
                String varTomado = _clsHelper.Get(pOptions.ParXmlObject, "toma3", "toma", clsXmlHelper.enReturn.RawValue);
                if (clsFunction.IsEmpty(varTomado))
                {
                    varTomado = _clsHelper.Get(pOptions.ParXmlObject, "toma03", "toma", clsXmlHelper.enReturn.RawValue);
                }
                if (clsFunction.IsEmpty(varTomado))
                {
                    varTomado = _clsHelper.Get(pOptions.ParXmlObject, "toma4", "toma", clsXmlHelper.enReturn.RawValue);
                    if (clsFunction.IsEmpty(varTomado))
                    {
                        varTomado = _clsHelper.Get(pOptions.ParXmlObject, "toma04", "toma", clsXmlHelper.enReturn.RawValue);
                    }
                }

                if (clsFunction.IsEmpty(varTomado))
                {
                    varTomado = "CTeOs";
                }

                String varTagToma = String.Empty;
                String varTagEnder = String.Empty;
                // The taker code selects which party tag and address tag describe the taker; for
                // example, code 2 reads receb and enderReceb. Any value other than 0 to 4 or CTeOs
                // leaves both names empty.
                if (varTomado.Equals("0")) { varTagToma = "rem"; varTagEnder = "enderReme"; }
                else if (varTomado.Equals("1")) { varTagToma = "exped"; varTagEnder = "enderExped"; }
                else if (varTomado.Equals("2")) { varTagToma = "receb"; varTagEnder = "enderReceb"; }
                else if (varTomado.Equals("3")) { varTagToma = "dest"; varTagEnder = "enderDest"; }
                else if (varTomado.Equals("4")) { varTagToma = "toma4"; varTagEnder = "enderToma"; }
                else if (varTomado.Equals("CTeOs")) { varTagToma = "toma"; varTagEnder = "enderToma"; }

                // Taker identity follows the issuer pattern: CNPJ first, then CPF when the CNPJ is
                // empty.
                varDocument.TomaID = _clsHelper.Get(pOptions.ParXmlObject, varTagToma, "CNPJ", clsXmlHelper.enReturn.RawValue);
                if (String.IsNullOrEmpty (varDocument.TomaID))
                {
                    varDocument.TomaID = _clsHelper.Get(pOptions.ParXmlObject, varTagToma, "CPF", clsXmlHelper.enReturn.RawValue);
                }
                varDocument.TomaNome = _clsHelper.Get(pOptions.ParXmlObject, varTagToma, "xNome", clsXmlHelper.enReturn.RawValue);

                /* Alimenta Campos Documento */

                varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dhEmi", clsXmlHelper.enReturn.RawValue);
                // The issue moment uses dhEmi and falls back to the dEmi tag. funcGetData and
                // funcGetHora split it into date and time.
                if (String.IsNullOrEmpty(varData))
                {
                    varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dEmi", clsXmlHelper.enReturn.RawValue);
                }

                varDocument.DtEmi = _clsHelper.funcGetData(varData);
                varDocument.HrEmi = _clsHelper.funcGetHora(varData);
                varDocument.TpDoc = _clsHelper.Get(pOptions.ParXmlObject, "ide", "tpCTe", clsXmlHelper.enReturn.RawValue);
                varDocument.Modal = _clsHelper.Get(pOptions.ParXmlObject, "ide", "modal", clsXmlHelper.enReturn.RawValue);
                varDocument.ProcEmi = _clsHelper.Get(pOptions.ParXmlObject, "ide", "procEmi", clsXmlHelper.enReturn.RawValue);
                varDocument.NatOper = _clsHelper.Get(pOptions.ParXmlObject, "ide", "natOp", clsXmlHelper.enReturn.RawValue);
                varDocument.Num = _clsHelper.Get(pOptions.ParXmlObject, "ide", "nCT", clsXmlHelper.enReturn.RawValue);
                varDocument.Serie = _clsHelper.Get(pOptions.ParXmlObject, "ide", "serie", clsXmlHelper.enReturn.RawValue);
                varDocument.cUF = _clsHelper.Get(pOptions.ParXmlObject, "ide", "cUF", clsXmlHelper.enReturn.RawValue);

                // Year and month are cut from fixed positions of DtEmi. For a yyyy.MM.dd layout,
                // positions 2-3 give the two-digit year and positions 5-6 the month. A DtEmi
                // shorter than seven characters throws, and the outer catch reports it.
                varDocument.Ano = varDocument.DtEmi.Substring(2, 2);
                varDocument.Mes = varDocument.DtEmi.Substring(5, 2);

                varDocument.Model =_clsHelper.Get(pOptions.ParXmlObject, "ide", "mod", clsXmlHelper.enReturn.RawValue);
                varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infCte", "versao");

                // The due date comes from dup/dVenc through the same date helper. vTPrest, vRec
                // and vCarga are each passed through funcGetValor.
                varData = _clsHelper.Get(pOptions.ParXmlObject, "dup", "dVenc", clsXmlHelper.enReturn.RawValue);
                varDocument.DVenc = _clsHelper.funcGetData(varData);


                varData = _clsHelper.Get(pOptions.ParXmlObject, "vPrest", "vTPrest", clsXmlHelper.enReturn.RawValue);
                varDocument.Valor = _clsHelper.funcGetValor(varData);
                varDocument.ValorRec =  _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "vPrest", "vRec", clsXmlHelper.enReturn.RawValue));
                varDocument.ValorCarga = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "infCarga", "vCarga", clsXmlHelper.enReturn.RawValue));

                varTextEnd = String.Empty;
                varDecCST = String.Empty;
                // Base and CST come from inside the first element named ICMS, whichever ICMS group
                // it wraps. pICMS, vICMS and the other-UF fields are searched across the whole
                // document with an empty parent tag.
                XmlNodeList xmlNList = pOptions.ParXmlObject.GetElementsByTagName("ICMS");
                if (xmlNList.Count > 0)
                {
                    var varHtmlElement = xmlNList[0] as XmlElement;
                    if (varHtmlElement != null)
                    {
                        varTextEnd = _clsHelper.funcGetValor(_clsHelper.Get(varHtmlElement, "", "vBC", clsXmlHelper.enReturn.RawValue));
                        varDecCST = _clsHelper.Get(varHtmlElement, "", "CST", clsXmlHelper.enReturn.RawValue);
                    }
                }
                varDocument.BaseICMS = varTextEnd;
                varDocument.TaxaICMS = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "", "pICMS", clsXmlHelper.enReturn.RawValue));
                varDocument.ValorICMS = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "", "vICMS", clsXmlHelper.enReturn.RawValue));
                varDocument.CdCstICMS = varDecCST;

                varDocument.VlrTotTrib = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "", "vTotTrib", clsXmlHelper.enReturn.RawValue));

                varDocument.BaseICMSOutraUF = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "", "vBCOutraUF", clsXmlHelper.enReturn.RawValue));
                varDocument.TaxaICMSOutraUF = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "", "pICMSOutraUF", clsXmlHelper.enReturn.RawValue));
                varDocument.ValorICMSOutraUF = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "", "vICMSOutraUF", clsXmlHelper.enReturn.RawValue));

                // Authorisation time prefers the protocol receipt dhRecbto and falls back to the
                // issue date fields, so unprotocoled XML gets its issue moment.
                varData = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "dhRecbto", clsXmlHelper.enReturn.RawValue);
                if (String.IsNullOrEmpty(varData))
                {
                    varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dhEmi", clsXmlHelper.enReturn.RawValue);
                }
                if (String.IsNullOrEmpty(varData))
                {
                    varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dEmi", clsXmlHelper.enReturn.RawValue);
                }
                varDocument.DtAut = _clsHelper.funcGetData(varData);
                varDocument.HrAut = _clsHelper.funcGetHora(varData);

                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "nProt", clsXmlHelper.enReturn.RawValue);
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "cStat", clsXmlHelper.enReturn.RawValue);

                // A missing protocol status defaults to 100, and ParSetCancel overrides any value
                // with 101. Canceled, and the status text when xMotivo is absent, are derived from
                // this cStat afterwards, so the override has to come first.
                if (clsFunction.IsEmpty(varDocument.cStat))
                {
                    varDocument.cStat = "100";
                }

                if (pOptions.ParSetCancel) { varDocument.cStat = "101"; }

                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "xMotivo", clsXmlHelper.enReturn.RawValue);

                if (clsFunction.IsEmpty(varDocument.xMotivo))
                {
                    varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);
                }

                varDocument.HasXml = "X";
                // The digest value comes from the protocol, or from the signature's DigestValue
                // element when the protocol lacks it.
                varDocument.DigVal = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "digVal", clsXmlHelper.enReturn.RawValue);
                if (String.IsNullOrEmpty(varDocument.DigVal))
                {
                    varDocument.DigVal = _clsHelper.Get(pOptions.ParXmlObject, "", "DigestValue", clsXmlHelper.enReturn.RawValue);
                }

                varDocument.tpServ = _clsHelper.Get(pOptions.ParXmlObject, "ide", "tpServ", clsXmlHelper.enReturn.RawValue);

                varDocument.cMunIni = _clsHelper.Get(pOptions.ParXmlObject, "ide", "cMunIni", clsXmlHelper.enReturn.RawValue);
                varDocument.xMunIni = _clsHelper.Get(pOptions.ParXmlObject, "ide", "xMunIni", clsXmlHelper.enReturn.RawValue);
                varDocument.UFIni = _clsHelper.Get(pOptions.ParXmlObject, "ide", "UFIni", clsXmlHelper.enReturn.RawValue);

                varDocument.cMunFim = _clsHelper.Get(pOptions.ParXmlObject, "ide", "cMunFim", clsXmlHelper.enReturn.RawValue);
                varDocument.xMunFim = _clsHelper.Get(pOptions.ParXmlObject, "ide", "xMunFim", clsXmlHelper.enReturn.RawValue);
                varDocument.UFFim = _clsHelper.Get(pOptions.ParXmlObject, "ide", "UFFim", clsXmlHelper.enReturn.RawValue);

                // Government purchase data is read from the children of ide/gCompraGov.
                varDocument.tpEnteGov = _clsHelper.GetChildren(pOptions.ParXmlObject,"ide", "gCompraGov", "tpEnteGov", clsXmlHelper.enReturn.RawValue);
                varDocument.RedutorTaxaCompraGov = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "ide", "gCompraGov", "pRedutor", clsXmlHelper.enReturn.RawValue));

                varDocument.IBSCBSISNFvTot = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "imp", "vTotDFe", clsXmlHelper.enReturn.RawValue));

                // CFOP is a single value taken from ide, and NCMList is set to empty.
                varDocument.CFOPList = _clsHelper.Get(pOptions.ParXmlObject, "ide", "CFOP", clsXmlHelper.enReturn.RawValue);
                varDocument.NCMList = String.Empty;

                // HasDocA1 is set when an infNF reference has model 01 and a number, or when an
                // infOutros reference has a non-empty nDoc.
                String varNFNDOC = _clsHelper.Get(pOptions.ParXmlObject, "infNF", "mod", clsXmlHelper.enReturn.RawValue);
                String varNFNNDOC = _clsHelper.Get(pOptions.ParXmlObject, "infNF", "nDoc", clsXmlHelper.enReturn.RawValue);
                if ((varNFNDOC.Equals("01")) && (!String.IsNullOrEmpty(varNFNNDOC)))
                {
                    varDocument.HasDocA1 = "X";
                }

                String varOUDOC = _clsHelper.Get(pOptions.ParXmlObject, "infOutros", "nDoc", clsXmlHelper.enReturn.RawValue);
                String varOUTDDOC = _clsHelper.Get(pOptions.ParXmlObject, "infOutros", "tpDoc", clsXmlHelper.enReturn.RawValue);
                if (!String.IsNullOrEmpty(varOUDOC) || !String.IsNullOrEmpty(varOUDOC))
                {
                    varDocument.HasDocA1 = "X";
                }

                // autXML identifiers are gathered here so they count toward filial matching below.
                var varAutXMLList = funcGetAutXmlList(pOptions.ParXmlObject);

                // Each party is saved as a Partner, and a null result is skipped wherever it is
                // used. The taker is saved with the tag pair chosen above. The last three calls
                // pass only a tag: the occurrence issuer, the previous-document issuer and the
                // certificate data.
                Partner varPartnerEmite = await funcSavePartnerAsync(pOptions.ParXmlObject, "emit", "enderEmit");
                Partner varPartnerRemes = await funcSavePartnerAsync(pOptions.ParXmlObject, "rem", "enderReme");
                Partner varPartnerExped = await funcSavePartnerAsync(pOptions.ParXmlObject, "exped", "enderExped");
                Partner varPartnerReceb = await funcSavePartnerAsync(pOptions.ParXmlObject, "receb", "enderReceb");
                Partner varPartnerDesti = await funcSavePartnerAsync(pOptions.ParXmlObject, "dest", "enderDest");
                Partner varPartnerTomad = await funcSavePartnerAsync(pOptions.ParXmlObject, varTagToma, varTagEnder);
                Partner varPartnerFerro = await funcSavePartnerAsync(pOptions.ParXmlObject, "ferroEnv", "enderFerro");
                Partner varPartnerEmiOc = await funcSavePartnerAsync(pOptions.ParXmlObject, "emiOcc");
                Partner varPartnerEmiDc = await funcSavePartnerAsync(pOptions.ParXmlObject, "emiDocAnt");
                Partner varPartnerCertf = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data");

                if (varPartnerRemes != null)
                {
                    varDocument.RemeteID = varPartnerRemes.ID;
                }

                if (varPartnerExped != null)
                {
                    varDocument.ExpediID = varPartnerExped.ID;
                }

                if (varPartnerReceb != null)
                {
                    varDocument.RecebeID = varPartnerReceb.ID;
                }

                // ModFrete records which party is the taker. Checks run in the order emit 4, exped
                // 2, rem 0, dest 1, receb 3, and a later match overwrites an earlier one. A taker
                // that is both rem and dest ends with 1. With no match at all, the value becomes
                // 9.
                if (varPartnerEmite != null)
                {
                    if (clsFunction.IsEqual(varPartnerEmite.ID, varDocument.TomaID))
                    {
                        varDocument.ModFrete = "4";
                    }
                    varDocument.EmitIE = varPartnerEmite.InscEst;
                    varDocument.EmitcMun = varPartnerEmite.CodMun;
                    varDocument.EmitxMun = varPartnerEmite.DesMun;
                    varDocument.EmitUf = varPartnerEmite.CodUf;
                    varDocument.EmitxBairro = varPartnerEmite.Bairro;
                }

                if (varPartnerExped != null)
                {
                    if (clsFunction.IsEqual(varPartnerExped.ID, varDocument.TomaID))
                    {
                        varDocument.ModFrete = "2";
                    }
                    varDocument.ExpediID = varPartnerExped.ID;
                    varDocument.ExpediNome = varPartnerExped.Name;
                    varDocument.ExpediIE = varPartnerExped.InscEst;
                    varDocument.ExpedicMun = varPartnerExped.CodMun;
                    varDocument.ExpedixMun = varPartnerExped.DesMun;
                    varDocument.ExpediUf = varPartnerExped.CodUf;
                }

                if (varPartnerRemes != null)
                {
                    if (clsFunction.IsEqual(varPartnerRemes.ID, varDocument.TomaID))
                    {
                        varDocument.ModFrete = "0";
                    }
                    varDocument.RemeteID = varPartnerRemes.ID;
                    varDocument.RemeteNome = varPartnerRemes.Name;
                    varDocument.RemeteIE = varPartnerRemes.InscEst;
                    varDocument.RemetecMun = varPartnerRemes.CodMun;
                    varDocument.RemetexMun = varPartnerRemes.DesMun;
                    varDocument.RemeteUf = varPartnerRemes.CodUf;
                }

                if (varPartnerDesti != null)
                {
                    if (clsFunction.IsEqual(varPartnerDesti.ID, varDocument.TomaID))
                    {
                        varDocument.ModFrete = "1";
                    }
                    varDocument.DestinID = varPartnerDesti.ID;
                    varDocument.DestinNome = varPartnerDesti.Name;
                    varDocument.DestinIE = varPartnerDesti.InscEst;
                    varDocument.DestincMun = varPartnerDesti.CodMun;
                    varDocument.DestinxMun = varPartnerDesti.DesMun;
                    varDocument.DestinUf = varPartnerDesti.CodUf;
                }

                if (varPartnerReceb != null)
                {
                    if (clsFunction.IsEqual(varPartnerReceb.ID, varDocument.TomaID))
                    {
                        varDocument.ModFrete = "3";
                    }
                    varDocument.RecebeID = varPartnerReceb.ID;
                    varDocument.RecebeNome = varPartnerReceb.Name;
                    varDocument.RecebeIE = varPartnerReceb.InscEst;
                    varDocument.RecebecMun = varPartnerReceb.CodMun;
                    varDocument.RecebexMun = varPartnerReceb.DesMun;
                    varDocument.RecebeUf = varPartnerReceb.CodUf;
                }

                if (varPartnerTomad != null)
                {
                    varDocument.TomaIE = varPartnerTomad.InscEst;
                    varDocument.TomacMun = varPartnerTomad.CodMun;
                    varDocument.TomaxMun = varPartnerTomad.DesMun;
                    varDocument.TomaUf = varPartnerTomad.CodUf;
                }

                if (clsFunction.IsEmpty(varDocument.ModFrete))
                {
                    varDocument.ModFrete = "9";
                }

                // These are two parallel collections. Identifiers drive the filial lookup, while
                // partner objects drive filial creation and the partner-filial links. autXML
                // identifiers have no Partner object, so the two lists can differ in length.
                var varPartIdentList = new List<String>();
                var varPartObjctList = new List<Partner>();
                if (varAutXMLList.Count > 0)
                {
                    varPartIdentList.AddRange(varAutXMLList);
                }

                if (varPartnerEmite != null)
                {
                    varPartIdentList.Add(varPartnerEmite.ID);
                    varPartObjctList.Add(varPartnerEmite);
                }

                if (varPartnerTomad != null)
                {
                    varPartIdentList.Add(varPartnerTomad.ID);
                    varPartObjctList.Add(varPartnerTomad);
                }

                if (varPartnerExped != null)
                {
                    varPartIdentList.Add(varPartnerExped.ID);
                    varPartObjctList.Add(varPartnerExped);
                }

                if (varPartnerRemes != null)
                {
                    varPartIdentList.Add(varPartnerRemes.ID);
                    varPartObjctList.Add(varPartnerRemes);
                }

                if (varPartnerDesti != null)
                {
                    varPartIdentList.Add(varPartnerDesti.ID);
                    varPartObjctList.Add(varPartnerDesti);
                }

                if (varPartnerReceb != null)
                {
                    varPartIdentList.Add(varPartnerReceb.ID);
                    varPartObjctList.Add(varPartnerReceb);
                }

                if (varPartnerFerro != null)
                {
                    varPartIdentList.Add(varPartnerFerro.ID);
                    varPartObjctList.Add(varPartnerFerro);
                }

                if (varPartnerEmiOc != null)
                {
                    varPartIdentList.Add(varPartnerEmiOc.ID);
                    varPartObjctList.Add(varPartnerEmiOc);
                }

                if (varPartnerEmiDc != null)
                {
                    varPartIdentList.Add(varPartnerEmiDc.ID);
                    varPartObjctList.Add(varPartnerEmiDc);
                }

                // Filial creation from the partner objects runs before the lookup. Its errors only
                // add messages and do not stop the method.
                var varCheckPartner = await clsSrvGeral.funcCreateFilialBasedOnPartner (_clsConfig, varPartObjctList);
                if (varCheckPartner.HasError)
                {
                    varclsReturnFunc.AddRange (varCheckPartner.Messages);
                }

                // The lookup combines ParFilial with every gathered identifier. A null or empty
                // result ends the method without the three return values, which
                // funcSaveXmlObjAsync reports as enWithoutLink.
                var varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList);
                if (varclsFilialList == null) { return varclsReturnFunc; }
                if (varclsFilialList.Count == 0) { return varclsReturnFunc; }

                // The certificate partner is added only after the lookup. It is linked to the
                // filials found but has no influence on which filials are found.
                if (varPartnerCertf != null)
                {
                    varPartIdentList.Add(varPartnerCertf.ID);
                    varPartObjctList.Add(varPartnerCertf);
                }
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                varDocument.cMunEnv = _clsHelper.Get(pOptions.ParXmlObject, "ide", "cMunEnv", clsXmlHelper.enReturn.RawValue);
                varDocument.xMunEnv = _clsHelper.Get(pOptions.ParXmlObject, "ide", "xMunEnv", clsXmlHelper.enReturn.RawValue);
                varDocument.UFEnv = _clsHelper.Get(pOptions.ParXmlObject, "ide", "UFEnv", clsXmlHelper.enReturn.RawValue);

                varDocument.ProPred = _clsHelper.Get(pOptions.ParXmlObject, "infCarga","proPred", clsXmlHelper.enReturn.RawValue);

                /* Trata Atributos Especiais */
                srv.fiscal.io.EDI.clsXmlEdiParse varEdiParse = new srv.fiscal.io.EDI.clsXmlEdiParse();
                // The EDI parser supplies freight weights, values and units. A parser error
                // returns the parser's own result directly, so messages gathered earlier in this
                // method are not included. A missing DOCLIST becomes an empty list, so the reads
                // below always have an object to call.
                var varFuncReturn = await varEdiParse.funcGetValuesAsync(varDocument, pOptions.ParXmlObject);
                if (varFuncReturn.HasError)
                {
                    return varFuncReturn;
                }
                clsEdiObjTypeList varEdiDocObj = (clsEdiObjTypeList)varFuncReturn.GetObject("DOCLIST");
                if (varEdiDocObj == null) { varEdiDocObj = new clsEdiObjTypeList(); }
                varDocument.FretePesoTransp = varEdiDocObj.funcGetRaw(enEdiValueType.DocOutEdiWeight).stValue;
                varDocument.FreteUnidadePeso = varEdiDocObj.funcGetRaw(enEdiValueType.DocOutEdiWeight).stUnit;

                varDocument.FreteValor = varEdiDocObj.funcGetValor(enEdiValueType.DocOutFreightValue);
                varDocument.FreteVlrPesoVol = varEdiDocObj.funcGetValor(enEdiValueType.DocOutFreightWgtVol);
                varDocument.FreteVlrPedagio = varEdiDocObj.funcGetValor(enEdiValueType.DocOutTollValue);
                varDocument.FreteVlrDespacho = varEdiDocObj.funcGetValor(enEdiValueType.DocOutDispatchValue);
                varDocument.FreteVlrSecCat = varEdiDocObj.funcGetValor(enEdiValueType.DocOutSecCatValue);
                varDocument.FreteVlrItr = varEdiDocObj.funcGetValor(enEdiValueType.DocOutItrValue);
                varDocument.FreteVlrAdeme = varEdiDocObj.funcGetValor(enEdiValueType.DocOutAdemeValue);
                varDocument.FreteVlrOutras = varEdiDocObj.funcGetValor(enEdiValueType.DocOutOtherExpValue);
                varDocument.FreteVolTransp =  varEdiDocObj.funcGetValor(enEdiValueType.DocOutVolume);
                varDocument.FretePesoBruto = varEdiDocObj.funcGetValor(enEdiValueType.DocOutGrossWeight);
                varDocument.FretePesoBrtUn = varEdiDocObj.funcGetUnit(enEdiValueType.DocOutGrossWeight);
                varDocument.FretePesoLiquido = varEdiDocObj.funcGetValor(enEdiValueType.DocOutNetWeight);
                varDocument.FretePesoLiqUn = varEdiDocObj.funcGetUnit(enEdiValueType.DocOutNetWeight);
                varDocument.FreteQuantidade = varEdiDocObj.funcGetValor(enEdiValueType.DocAmountValue);
                varDocument.FreteQuantidadeUn = varEdiDocObj.funcGetUnit(enEdiValueType.DocAmountValue);

                varDocument.IndSimplesNac = _clsHelper.Get(pOptions.ParXmlObject, "ICMSSN", "indSN", clsXmlHelper.enReturn.RawValue);

                // The cargo value vCarga is passed to the referenced-NFe handlers only when
                // exactly one infNFe, or exactly one tomaICMS element, exists. For example, two
                // infNFe and no tomaICMS leave it empty.
                var varTotalValue = String.Empty;
                if (pOptions.ParXmlObject.GetElementsByTagName("infNFe").Count == 1)
                {
                    var varTotal = _clsHelper.Get(pOptions.ParXmlObject, "infCarga", "vCarga", clsXmlHelper.enReturn.RawValue);
                    varTotalValue = _clsHelper.funcGetValor(varTotal);
                }

                if (pOptions.ParXmlObject.GetElementsByTagName("tomaICMS").Count == 1)
                {
                    var varTotal = _clsHelper.Get(pOptions.ParXmlObject, "infCarga", "vCarga", clsXmlHelper.enReturn.RawValue);
                    varTotalValue = _clsHelper.funcGetValor(varTotal);
                }

                // Each call scans one container tag for one key child and links every key found.
                // The pairs cover NFe keys, taker ICMS references, and complement, annulment,
                // multimodal, substitution, rail traffic and previous-document keys. Errors are
                // collected and the next call still runs. Only the NFe-related calls carry the
                // cargo value.
                clsReturn varclsReturn01 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infNFe", "chave", varTotalValue);
                if( varclsReturn01.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn01.Messages);
                }

                var varclsReturn02 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "tomaICMS", "refNFe", varTotalValue);
                if (varclsReturn02.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn02.Messages);
                }

                var varclsReturn03 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "tomaICMS", "refCte", string.Empty);
                if (varclsReturn03.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn03.Messages);
                }

                var varclsReturn04 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCteComp", "chCTe", string.Empty);
                if (varclsReturn04.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn04.Messages);
                }

                var varclsReturn05 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCteAnu", "chCTe", string.Empty);
                if (varclsReturn05.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn05.Messages);
                }

                var varclsReturn06 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCTeMultimodal", "chCTeMultimodal", string.Empty);
                if (varclsReturn06.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn06.Messages);
                }

                var varclsReturn07 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCteSub", "chCteSub", string.Empty);
                if (varclsReturn07.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn07.Messages);
                }

                var varclsReturn08 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCteSub", "chCte", string.Empty);
                if (varclsReturn08.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn08.Messages);
                }

                var varclsReturn09 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCteSub", "refCte", string.Empty);
                if (varclsReturn09.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn09.Messages);
                }

                var varclsReturn10 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCteSub", "refCteAnu", string.Empty);
                if (varclsReturn10.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn10.Messages);
                }

                var varclsReturn11 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "trafMut", "chCTeFerroOrigem", string.Empty);
                if (varclsReturn11.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn11.Messages);
                }

                var varclsReturn12 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "idDocAntEle", "chCTe", string.Empty);
                if (varclsReturn12.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn12.Messages);
                }

                var varclsReturn97 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infNFe", "chNFe", varTotalValue);
                if (varclsReturn97.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn97.Messages);
                }

                // Free text is kept in a separate record keyed by access key, with line breaks
                // removed. It is saved only when at least one of the fiscal info, complementary
                // observation or xObsCont texts is non-empty.
                DocHeadText varclsHeadText = new DocHeadText();
                varclsHeadText.Chave = varDocument.Chave;
                varclsHeadText.infAdFisco = clsFunction.funcClearBreakLine(_clsHelper.Get(pOptions.ParXmlObject, "imp", "infAdFisco", clsXmlHelper.enReturn.RawValue));
                varclsHeadText.infCpl = clsFunction.funcClearBreakLine(_clsHelper.Get(pOptions.ParXmlObject, "compl", "xObs", clsXmlHelper.enReturn.RawValue));
                varclsHeadText.XObsCont = clsFunction.funcClearBreakLine(funcGetXObsContValues(pOptions.ParXmlObject));

                /* Registra as mensagens do documento */
                if (!clsFunction.IsEmpty(varclsHeadText.infAdFisco) ||
                   !clsFunction.IsEmpty(varclsHeadText.infCpl) ||
                   !clsFunction.IsEmpty(varclsHeadText.XObsCont))
                {
                    await _clsDataDocHeadText.funcSaveAsync(varclsHeadText);
                }

                // The document is stored with a single item, numbered 0001, that carries the IBS
                // and CBS tax groups.
                varDocItem.Chave = varDocument.Chave;
                varDocItem.nItem = "0001";

                varDocItem.IBSCBSCdCst = _clsHelper.Get(pOptions.ParXmlObject, "IBSCBS", "CST", clsXmlHelper.enReturn.RawValue);
                varDocItem.IBSCBSClassTrib = _clsHelper.Get(pOptions.ParXmlObject, "IBSCBS", "cClassTrib", clsXmlHelper.enReturn.RawValue);
                varDocItem.IBSCBSindDoacao = _clsHelper.Get(pOptions.ParXmlObject, "IBSCBS", "indDoacao", clsXmlHelper.enReturn.RawValue);

                // IBS values are read from their groups. Deferral, returned-tax, reduction and
                // effective-rate values come from child groups through GetChildren, and every
                // amount passes through funcGetValor.
                varDocItem.IBSCBSBase = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gIBSCBS", "vBC", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSUFTaxa = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gIBSUF", "pIBSUF", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSUFTaxaDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSUF", "gDif", "pDif", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSUFValorDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSUF", "gDif", "vDif", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSUFValorDevTrib = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSUF", "gDevTrib", "vDevTrib", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSUFTaxaRed = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSUF", "gRed", "pRedAliq", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSUFTaxaEfet = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSUF", "gRed", "pAliqEfet", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSUFValor = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gIBSUF", "vIBSUF", clsXmlHelper.enReturn.RawValue));


                varDocItem.IBSMunTaxa = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gIBSMun", "pIBSMun", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSMunTaxaDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSMun", "gDif", "pDif", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSMunValorDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSMun", "gDif", "vDif", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSMunValorDevTrib = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSMun", "gDevTrib", "vDevTrib", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSMunTaxaRed = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSMun", "gRed", "pRedAliq", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSMunTaxaEfet = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gIBSMun", "gRed", "pAliqEfet", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSMunTotValor = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gIBSMun", "vIBSMun", clsXmlHelper.enReturn.RawValue));

                // The IBS and CBS totals are stored on the header rather than on the item.
                varDocument.IBSValorTotal = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gIBSCBS", "vIBS", clsXmlHelper.enReturn.RawValue));



                varDocItem.CBSTaxa = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gCBS", "pCBS", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSTaxaDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gCBS", "gDif", "pDif", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSValorDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gCBS", "gDif", "vDif", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSValorDevTrib = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gCBS", "gDevTrib", "vDevTrib", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSTaxaRed = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gCBS", "gRed", "pRedAliq", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSTaxaEfet = _clsHelper.funcGetValor(_clsHelper.GetChildren(pOptions.ParXmlObject, "gCBS", "gRed", "pAliqEfet", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSValorTotal = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gCBS", "vCBS", clsXmlHelper.enReturn.RawValue));

                // Regular-taxation and government-purchase rates and values, then the credit
                // reversal amounts, complete the item.
                varDocItem.IBSCBSTribRegCdCst = _clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "CSTReg", clsXmlHelper.enReturn.RawValue);
                varDocItem.IBSCBSTribRegClassTrib = _clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "cClassTribReg", clsXmlHelper.enReturn.RawValue);
                varDocItem.IBSTribRegTaxaUF = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "pAliqEfetRegIBSUF", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSTribRegValorUF = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "vTribRegIBSUF", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSTribRegTaxaMun = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "pAliqEfetRegIBSMun", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSTribRegValorMun = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "vTribRegIBSMun", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSTribRegTaxa = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "pAliqEfetRegCBS", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSTribRegValor = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribRegular", "vTribRegCBS", clsXmlHelper.enReturn.RawValue));

                varDocItem.IBSTaxaCompUf = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribCompraGov", "pAliqIBSUF", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSValorCompUf = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribCompraGov", "vTribIBSUF", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSTaxaCompMun = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribCompraGov", "pAliqIBSMun", clsXmlHelper.enReturn.RawValue));
                varDocItem.IBSValorCompMun = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribCompraGov", "vTribIBSMun", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSTaxaCompraGov = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribCompraGov", "pAliqCBS", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSValorCompraGov = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gTribCompraGov", "vTribCBS", clsXmlHelper.enReturn.RawValue));

                varDocItem.IBSValorCredEstornado = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gEstornoCred", "vIBSEstCred", clsXmlHelper.enReturn.RawValue));
                varDocItem.CBSValorCredEstornado = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "gEstornoCred", "vCBSEstCred", clsXmlHelper.enReturn.RawValue));

                // These three keys are the values funcSaveXmlObjAsync reads back.
                varclsReturnFunc.AddValue("Object", varDocument);
                varclsReturnFunc.AddValue("DocItem", varDocItem);
                varclsReturnFunc.AddValue("ObjFilialList", varclsFilialList);
            }
            catch (Exception ex)
            {
                // Exceptions, including the admin missing-key one, end the method with the
                // exception recorded and none of the three values present.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Finds every element named pTagHeader anywhere in the XML and reparses each one on its
        /// own, with whitespace preserved. It then reads the pTagDocKey child as a referenced key.
        /// The key's model selects the NFe, NFCe or CTe handler. Keys of other models, and elements
        /// without the key, are ignored.
        /// </summary>
        async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, Document pDocument, String pTagHeader, String pTagDocKey, String pValue)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                XmlNodeList varXmlNodeList = pOptions.ParXmlObject.GetElementsByTagName(pTagHeader);

                foreach (var vNodeItem in varXmlNodeList)
                {
                    XmlNode varNode = (XmlNode)vNodeItem;

                    XmlDocument varXmlObjDade = new XmlDocument();
                    varXmlObjDade.PreserveWhitespace = true;

                    try
                    {
                        // An element whose markup cannot be loaded on its own is skipped without a
                        // message, and the loop continues.
                        varXmlObjDade.LoadXml(varNode.OuterXml);
                    }
                    catch
                    {
                        /* Sem tratamento */
                        continue;
                    }

                    // The search runs inside this one-element fragment, so each node yields at
                    // most its own key.
                    var varDocKey = _clsHelper.Get(varXmlObjDade, "", pTagDocKey, clsXmlHelper.enReturn.RawValue);
                    if (!String.IsNullOrEmpty(varDocKey))
                    {
                        // The model is derived from the key and tested as NFe first, NFCe second
                        // and CTe last. A matching branch continues straight to the next element.
                        var varDocModel = clsFunction.funcGetDFeModel(varDocKey);

                        /* Salva NFe */
                        if (clsFunction.funcIsNFe(varDocModel))
                        {
                            var varHandleNFeKeyFunc = await funcHandleNFeKeyAsync(pOptions, pclsFilialList, pDocument, varDocKey, pValue);
                            if (varHandleNFeKeyFunc.HasError)
                            {
                                varclsReturnFunc.AddRange(varHandleNFeKeyFunc.Messages);
                            }
                            continue;
                        }

                        /* Salva NFCe */
                        if (clsFunction.funcIsNFCe (varDocModel))
                        {
                            var varHandleNFCeKeyFunc = await funcHandleNFCeKeyAsync(pOptions, pclsFilialList, pDocument, varDocKey, pValue);
                            if (varHandleNFCeKeyFunc.HasError)
                            {
                                varclsReturnFunc.AddRange(varHandleNFCeKeyFunc.Messages);
                            }
                            continue;
                        }

                        /* Salva CTe, pois todo o resto foi desconsiderado */
                        if (clsFunction.funcIsCTe(varDocModel))
                        {
                            var varHandleCTeKeyFunc = await funcHandleCTeKeyAsync(pOptions, pclsFilialList, pDocument, varDocKey, pValue);
                            if (varHandleCTeKeyFunc.HasError)
                            {
                                varclsReturnFunc.AddRange(varHandleCTeKeyFunc.Messages);
                            }
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// For every filial, a fresh handler is created from the key and the root-to-key link is
        /// saved. The key is then saved with a clsDocKeyOption carrying that filial, the root key,
        /// NSU, channel, source and batch. A null or empty filial list, or an empty key, returns an
        /// empty result. Handler errors are collected and the loop goes on.
        /// </summary>
        async Task<clsReturn> funcHandleNFeKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, Document pDocument, String pDocKey, String pValue)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilialList == null) { return varclsReturnFunc; }
                if (pclsFilialList.Count == 0) { return varclsReturnFunc; }
                if (String.IsNullOrEmpty(pDocKey)) { return varclsReturnFunc; }

                foreach (var varFilialItem in pclsFilialList)
                {
                    var varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);

                    // Only the key and the value are filled; the other fields of this Document
                    // stay at their defaults.
                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.Valor = pValue;

                    // The root-to-key link is requested in every pass, so with two filials it is
                    // saved twice.
                    var varManager = await varHandler.funcSaveDocLinkAsync (pDocument.Chave, varDocData.Chave);
                    if (varManager.HasError)
                    {
                        varclsReturnFunc.AddRange(varManager.Messages);
                    }

                    // NSU, channel, source and batch are forwarded unchanged from the caller's
                    // options, next to the current filial and the root key.
                    var varOption = new clsDocKeyOption()
                    {
                        ParFilial = varFilialItem,
                        ParRootKey = pDocument.Chave,
                        ParDocData = varDocData,
                        ParNSUGov = pOptions.ParNSUGov,
                        ParChannel = pOptions.ParChannel,
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };

                    var varSaveKey = await varHandler.funcSaveDocKeyAsync (varOption);
                    if (varSaveKey.HasError)
                    {
                        varclsReturnFunc.AddRange(varSaveKey.Messages);
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Follows the NFe handler's flow, with pValue optional and defaulting to empty.
        /// </summary>
        async Task<clsReturn> funcHandleNFCeKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, Document pDocument, String pDocKey, String pValue = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilialList == null) { return varclsReturnFunc; }
                if (pclsFilialList.Count == 0) { return varclsReturnFunc; }
                if (String.IsNullOrEmpty(pDocKey)) { return varclsReturnFunc; }

                foreach (var varFilialItem in pclsFilialList)
                {
                    var varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);

                    var varPartner = funcGetPartner(pOptions.ParXmlObject, "receb");
                    var varPartnerD = funcGetPartner (pOptions.ParXmlObject, "dest");

                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.Valor = pValue;

                    var varManager = await varHandler.funcSaveDocLinkAsync(pDocument.Chave, varDocData.Chave);
                    if (varManager.HasError)
                    {
                        varclsReturnFunc.AddRange(varManager.Messages);
                    }

                    var varOption = new clsDocKeyOption()
                    {
                        ParFilial = varFilialItem,
                        ParRootKey = pDocument.Chave,
                        ParDocData = varDocData,
                        ParNSUGov = pOptions.ParNSUGov,
                        ParChannel = pOptions.ParChannel,
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };

                    var varSaveKey = await varHandler.funcSaveDocKeyAsync(varOption);
                    if (varSaveKey.HasError)
                    {
                        varclsReturnFunc.AddRange(varSaveKey.Messages);
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Follows the NFe handler's flow, but the referenced CTe also receives the root document's
        /// taker identity and name.
        /// </summary>
        async Task<clsReturn> funcHandleCTeKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, Document pDocument, String pDocKey, String pValue = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilialList == null) { return varclsReturnFunc; }
                if (pclsFilialList.Count == 0) { return varclsReturnFunc; }
                if (String.IsNullOrEmpty(pDocKey)) { return varclsReturnFunc; }

                foreach (var varFilialItem in pclsFilialList)
                {
                    var varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);
                    // If the factory returns no handler, the method returns at once, so the
                    // remaining filials are not processed.
                    if (varHandler == null) { return varclsReturnFunc; }

                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.TomaID = pDocument.TomaID;
                    varDocData.TomaNome = pDocument.TomaNome;
                    varDocData.Valor = pValue;

                    var varManager = await varHandler.funcSaveDocLinkAsync(
                        pDocument.Chave, varDocData.Chave);
                    if (varManager.HasError)
                    {
                        varclsReturnFunc.AddRange(varManager.Messages);
                    }

                    var varOption = new clsDocKeyOption()
                    {
                        ParFilial = varFilialItem,
                        ParRootKey = pDocument.Chave,
                        ParDocData = varDocData,
                        ParNSUGov = pOptions.ParNSUGov,
                        ParChannel = pOptions.ParChannel,
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };

                    var varSaveKey = await varHandler.funcSaveDocKeyAsync(varOption);
                    if (varSaveKey.HasError)
                    {
                        varclsReturnFunc.AddRange(varSaveKey.Messages);
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
    }
}
