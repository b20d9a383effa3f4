/*
 * Stores an NFe summary (the resNFe block of a distributed document) for every registered branch
 * it belongs to. funcReadHeaderAsync reads the header fields from the XML and works out which
 * branches the summary is linked to. It passes the document and the branch list back in one
 * clsReturn, under the keys "Object" and "ObjFilialList". funcSaveXmlObjAsync then gives each
 * branch its own clone of the header, filters that clone by scan period and interface rules, and
 * inserts or updates the stored header. Outside reload mode it also queues backup, interface,
 * analyzer and download tasks. The reload flag set in the constructor decides which of these side
 * steps run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLNFeDFe : clsAbsXmlObject, intXmlObject
    {      
        /// <summary>
        /// Keeps the configuration and the reload flag in base-class fields. When pReload is true,
        /// the XML backup, interface and analyzer steps are skipped, and the flag is also passed to
        /// funcIsDocToReplace and funcTaskDownloadXmlAsync.
        /// </summary>
        public clsXMLNFeDFe(data.fiscal.io.Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        //#################################################################################
        public async Task<clsReturn> funcDownload(string pChave, string pFolderPath)
        {
            return new clsReturn();
        }

        //#################################################################################
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            // varReturnedSaved makes sure the per-document outputs come from the first saved
            // branch only. These outputs are the download task, the direction flag and the
            // returned object.
            clsReturn varclsReturnFunc = new clsReturn();
            bool varReturnedSaved = false;
            // One data-access instance serves every branch. Its buffer is reset before each save,
            // so the buffer from one branch never reaches the next.
            data.fiscal.io.clsDataDoc varclsDataDoc = new data.fiscal.io.clsDataDoc();

            try
            {
                // Return
                clsReturn varclsReturnReadHeader = await funcReadHeaderAsync(pOptions);

                // An error from reading the header is handed back to the caller unchanged, and
                // nothing is saved.
                if (varclsReturnReadHeader.HasError == true)
                {
                    return varclsReturnReadHeader;
                }

                // Return
                data.fiscal.io.Document varDocHeader = (data.fiscal.io.Document)varclsReturnReadHeader.GetObject("Object");
                List<data.fiscal.io.FilialView> varclsFilialList = (List<data.fiscal.io.FilialView>)varclsReturnReadHeader.GetObject("ObjFilialList");

                // The branch list is checked before the header. The reader leaves the list out in
                // several cases: the access key is missing, no branch matches, or the chosen
                // branch has no CNPJ. In the last case the list is nulled even though the header
                // was read, so the summary is reported as without link rather than as invalid XML.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMessageProc = new clsMessage("W", "888", "Resumo não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessageProc);

                    return varclsReturnFunc;
                }
                else if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varclsMessageProc = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessageProc);

                    return varclsReturnFunc;
                }

                // The event link is resolved once on the shared header, so every branch clone made
                // below inherits the result.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);

                // Loop de Filiais
                foreach (data.fiscal.io.FilialView varFilialItem in varclsFilialList)
                {
                    bool varNewHeader = false;
                    // Each branch works on its own clone. Setting Filial and Emitida, or merging
                    // with stored data, therefore never leaks into the next iteration.
                    data.fiscal.io.Document varDocItem = varDocHeader.GetClone();
                    varDocItem.Filial = varFilialItem.CNPJ;

                    // Check DFe IsOnScanPeriod
                    bool varDFeInIsOnScanPeriod = await funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader);
                    if (varDFeInIsOnScanPeriod == false)
                    {
                        if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                        }

                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    // A branch counts as the issuer when its CNPJ appears anywhere in the access
                    // key as a substring. The standard 44-digit NFe key carries the issuer CNPJ in
                    // positions 7 to 20.
                    if (varDocItem.Chave.Contains(varDocItem.Filial) == true)
                    {
                        varDocItem.Emitida = "X";
                    }
                    else
                    {
                        varDocItem.Emitida = string.Empty;
                    }

                    // Return Check Interface
                    var varInterfaceFlow = 3;

                    // If the interface check rejects the document for this branch, the branch is
                    // marked out of scope and skipped.
                    bool varCheck = await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocItem, varInterfaceFlow);
                    if (varCheck == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    data.fiscal.io.Document varDocBuffer = null;

                    // The lookup by branch and access key decides between insert and update. No
                    // stored record means a new header.
                    data.fiscal.io.Document varDocVerRepeat = await varclsDataDoc.funcGetItemByKeyAsync(varDocItem.Filial, varDocItem.Chave);

                    // Novo Header
                    if (varDocVerRepeat == null)
                    {
                        varNewHeader = true;
                    }
                    else
                    {
                        // A copy of the stored record is kept so it can be handed to the data
                        // layer's buffer just before the update.
                        varDocBuffer = varDocVerRepeat.GetClone();

                        // If the stored record should not be replaced, the branch is reported as
                        // already loaded and nothing is written for it.
                        bool varIsToReplace = funcIsDocToReplace(varDocVerRepeat, varDocItem, _Reload);
                        if (varIsToReplace == false)
                        {
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                            continue;
                        }

                        // Stored and incoming data are merged, and the merged document is what
                        // gets saved.
                        varDocItem = funcSetDocData(varDocVerRepeat, varDocItem, varIsToReplace);
                    }

                    // Return
                    clsReturn varclsReturnTagSetting = await funcTagSettingAsync(varDocItem, pOptions.ParChannel);
                    if (varclsReturnTagSetting.HasError == true)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTagSetting.Messages);
                    }

                    data.fiscal.io.Document varDocConv = varclsReturnTagSetting.GetObject<data.fiscal.io.Document>("Object");
                    if (varDocConv != null)
                    {
                        varDocItem = varDocConv;
                    }

                    // Save Header
                    varclsDataDoc.funcSetBuffer(varDocBuffer);

                    // The buffer set just above is null for a new header and holds the pre-merge
                    // copy for an update.
                    if (varNewHeader)
                    {
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                    }

                    // Xml Backup
                    if (_Reload == false)
                    {
                        // The raw XML is backed up per branch only outside reload. The trailing
                        // true is passed through to the backup routine.
                        await funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocItem, true);
                    }

                    // Check Interface Doc
                    if (_Reload == false)
                    {
                        // Interface and analyzer task errors are merged into the result, and the
                        // loop goes on to the next branch.
                        clsReturn varclsReturnTaskInterface = await funcTaskInterfaceDocAsync(varFilialItem, varDocItem, null);
                        if (varclsReturnTaskInterface.HasError == true)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTaskInterface);
                        }
                    }

                    // Doc Analizer
                    if (_Reload == false)
                    {
                        clsReturn varclsReturnTask = await funcDocAnalizerAsync(varDocItem);
                        if (varclsReturnTask.HasError == true)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTask);
                        }
                    }

                    // Retorna as Informações do Doc
                    if (varReturnedSaved == false)
                    {
                        // The download task is queued once, for the first branch that reaches this
                        // point. It receives the reload flag and the batch number from the
                        // options.
                        clsReturn varclsReturnTask = await funcTaskDownloadXmlAsync(varFilialItem, varDocItem, _Reload, pOptions.ParBatchNum, false);
                        if (varclsReturnTask.HasError == true)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTask);
                        }

                        // The direction flag uses the same key-contains-CNPJ test as Emitida. A
                        // match adds NFeDocOut, otherwise NFeDocInb.
                        if (varDocItem.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFeDocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFeDocInb", "1"));
                        }

                        // The saved document is returned only on request, and only the copy from
                        // the first saved branch.
                        if (pOptions.ParRetObject == true)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocItem));
                        }

                        varReturnedSaved = true;
                        varDocBuffer = null;
                    }
                } // Fim Loop de Filiais

                // Nada Feito !
                if (varReturnedSaved == false)
                {
                    // No branch was saved, so only the ProcType, NSU and messages collected during
                    // the loop are returned.
                    return varclsReturnFunc;
                }

                // Registra no Retorno o NSU
                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    // Adds the NSU once more after a successful save. Values added for skipped
                    // branches stay in the result as well.
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including the one thrown for a missing key in admin mode, are stored
                // in the result rather than rethrown.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //#################################################################################
        async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varValue = string.Empty;
                data.fiscal.io.Document varDocument = new data.fiscal.io.Document();

                // Without an access key nothing can be derived. In admin mode an exception is
                // raised, which the catch below turns into an error result. Otherwise an empty
                // result comes back with neither "Object" nor "ObjFilialList".
                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "chNFe");
                if (String.IsNullOrEmpty(varDocument.Chave))
                {
                    if (clsFunction.IsAdmin == true)
                    {
                        throw new Exception("Falta a Chave de Acesso do Documento");
                    }

                    return varclsReturnFunc;
                }

                varDocument.NSUGov = pOptions.ParNSUGov;
                // The upper-cased copy is used only for comparison. The source stored on the
                // document keeps the caller's spelling.
                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();

                varDocument.DFeSource = pOptions.ParDFeSource;
                // Load date and time are stamped when the summary is read, in the formats
                // "yyyy.MM.dd" and "HH:mm:ss".
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");

                // The status timestamp is set only when the source is SEFAZ, compared without
                // regard to case.
                if (clsFunction.IsEqual(varDFeSource, "SEFAZ", true) == true)
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }

                // Batch number precedence: an explicit option first, then the channel's batch
                // number, otherwise left unset.
                if (! string.IsNullOrEmpty(pOptions.ParBatchNum))
                {
                    varDocument.BatchNum = pOptions.ParBatchNum;
                }
                else if (pOptions.ParChannel != null)
                {
                    varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                }

                // The issuer identifier falls back from CNPJ to CPF.
                varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "CNPJ");
                if (string.IsNullOrEmpty(varDocument.EmitID))
                {
                    varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "CPF");
                }

                varDocument.EmitNome = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "xNome");
                varDocument.EmitIE = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "IE");

                // The emission value comes from dhEmi, or from dEmi when dhEmi is empty. The same
                // string feeds both the date and the time parsers.
                varValue = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dhEmi");
                if (String.IsNullOrEmpty(varValue))
                {
                    varValue = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dEmi");
                }
                    
                varDocument.DtEmi = _clsHelper.funcGetData(varValue);
                varDocument.HrEmi = _clsHelper.funcGetHora(varValue);

                varDocument.TpDoc = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "tpNF");

                // Number and series are cut from the access key, then passed through
                // funcConvStrToLong and back to string.
                varDocument.Num = clsFunction.funcGetDFeNum(varDocument.Chave);
                varDocument.Num = clsFunction.funcConvStrToLong(varDocument.Num).ToString();
                varDocument.Serie = clsFunction.funcGetDFeSerie(varDocument.Chave);
                varDocument.Serie = clsFunction.funcConvStrToLong(varDocument.Serie).ToString();

                // The UF code is the first two characters of the key. A key shorter than two
                // characters would throw here and end in the catch.
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                varDocument.Ano = clsFunction.funcGetDFeYear(varDocument.Chave);
                varDocument.Mes = clsFunction.funcGetDFeMonth(varDocument.Chave);
                varDocument.Model = clsFunction.funcGetDFeModel(varDocument.Chave);

                varDocument.DVenc = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dVenc");
                varValue = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "vNF");            
                varDocument.Valor = _clsHelper.funcGetValor(varValue);

                varValue = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "dhRecbto");
                varDocument.DtAut = _clsHelper.funcGetData(varValue);
                varDocument.HrAut = _clsHelper.funcGetHora(varValue);
                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "nProt");
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "cStat");
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "xMotivo");
                varDocument.DigVal = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "digVal");

                varDocument.FinNFe = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "finNFe");
                
                string varcSitNFe = _clsHelper.Get(pOptions.ParXmlObject, "resNFe", "cSitNFe");
                // cSitNFe overrides any cStat read from the tag: 1 becomes 100, 2 becomes 110 and
                // 3 becomes 101. Any other value keeps the tag's cStat.
                if (varcSitNFe.Equals("1"))
                {
                    varDocument.cStat = "100";
                }
                else if (varcSitNFe.Equals("2"))
                {
                    varDocument.cStat = "110";
                }
                else if (varcSitNFe.Equals("3"))
                {
                    varDocument.cStat = "101";
                }

                // The canceled flag is worked out only after the cSitNFe mapping, so the mapped
                // cStat is what it sees.
                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);

                // A status description is filled in from the codes table only when the XML
                // supplied no xMotivo.
                if (string.IsNullOrEmpty(varDocument.xMotivo))
                {
                    varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);
                }

                // Partners
                data.fiscal.io.Partner varPartnerDist = await funcSavePartnerAsync(pOptions.ParXmlObject, "resNFe");

                // Candidate identifiers are built from three sources: the branches that already
                // hold a document with this key, the identifier taken from the key itself, and the
                // partner returned by funcSavePartnerAsync.
                List<string> varPartIdentList = new List<string>();
                List<data.fiscal.io.Partner> varPartObjctList = new List<data.fiscal.io.Partner>();

                List<data.fiscal.io.Document> varclsResumoList = await funcGetDocListAsync(varDocument.Chave);
                foreach (data.fiscal.io.Document varDFeItem in varclsResumoList)
                {
                    varPartIdentList.Add(varDFeItem.Filial);
                }

                // Uma Parte é a Destinatária no caso da Distribuição esta na Chave !!
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));

                if (varPartnerDist != null)
                {
                    varPartIdentList.Add(varPartnerDist.ID);
                }

                // The candidates are resolved into registered branches, with ParFilial passed
                // along. A null or empty result returns with no values set.
                List<data.fiscal.io.FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList, "");
                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                else if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                if (varPartnerDist != null)
                {
                    varPartObjctList.Add(varPartnerDist);
                }

                // The partner, when one exists, is linked to every resolved branch before the
                // document is handed back.
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                // The taker is taken from ParFilial. When it has no CNPJ, the branch list is
                // dropped, so the caller treats the summary as not linked to any company.
                varDocument.TomaID = pOptions.ParFilial?.CNPJ;
                varDocument.TomaNome = pOptions.ParFilial?.Nome;

                if (clsFunction.IsEmpty(varDocument.TomaID))
                {
                    varclsFilialList = null;
                }

                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
