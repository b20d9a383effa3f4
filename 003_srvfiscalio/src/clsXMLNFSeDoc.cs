/*
 * Converts one service-invoice XML into stored fiscal records for each company it concerns.
 * funcSaveXmlObjAsync first calls funcReadDataAsync. That method reads the header and a single
 * item from the XML, saves the parties it names, creates and looks up the matching filials, and
 * links referenced document keys through funcHandleDocKeyAsync and funcSaveDocKeyAsync. Back in
 * funcSaveXmlObjAsync, each filial gets its own copy of the header and must pass a scan-period
 * check and an interface check. It is then inserted or updated with its item, status and file, and
 * follow-up tasks are queued. The configuration and reload flag given to the constructor are read
 * throughout, and each method here catches exceptions into the clsReturn it hands back instead of
 * throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;






namespace srv.fiscal.io
{
    /// <summary>
    /// Implements intXmlObject, the same interface through which funcSaveDocKeyAsync drives the
    /// handlers for referenced keys. It uses _clsConfig, _Reload, _clsHelper, _clsDFeCodes and
    /// _clsDataDocHeadText, which it does not declare and so inherits from clsAbsXmlObject.
    /// </summary>
    public class clsXMLNFSeDoc : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Parser built in the constructor from the same configuration and reload flag as this
        /// handler.
        /// </summary>
        private clsNFeXmlParser _clsDFeParser;

        #region Constructors
        /// <summary>
        /// pReload marks a reprocessing run. It is kept in _Reload and given to the parser, to
        /// funcIsDocToReplace and to every handler created for referenced keys. In
        /// funcSaveXmlObjAsync it keeps the stored source and load stamps, and it skips the binary
        /// file, the queued tasks and the analyzer.
        /// </summary>
        public clsXMLNFSeDoc(data.fiscal.io.Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            // Must be set before the parser is created on the next line, because the parser
            // receives the same flag.
            _Reload = pReload;
            _clsDFeParser = new clsNFeXmlParser(_clsConfig, pReload);
        }
        #endregion Constructors

        #region Methods and Functions
        /// <summary>
        /// Stores the document for every filial returned by funcReadDataAsync. ProcType in the
        /// result tells why a filial was skipped or why the whole document stopped. NFSeDocOut or
        /// NFSeDocInb, and the optional Object, come from the first filial that completes. NSU
        /// echoes ParNSUGov. Errors from sub-steps are appended as messages while the loop moves on
        /// to the next filial.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Turns true once the first filial finishes, so the direction flag and Object are
            // added only once, however many filials are saved after it.
            Boolean varReturnedSaved = false;
            // The two data-access objects are shared by all filial iterations. The document object
            // also holds the buffer handed to it right before each insert or update.
            data.fiscal.io.clsDataDoc varclsDataDoc = new data.fiscal.io.clsDataDoc();
            data.fiscal.io.clsDataDocItem varclsDataDocItem = new data.fiscal.io.clsDataDocItem();

            try
            {
                #region read header and items data and create filial list
                // An error from the read step is handed back unchanged before any filial is
                // touched.
                clsReturn varclsReadDataReturn = await funcReadDataAsync(pOptions);
                if (varclsReadDataReturn.HasError) { return varclsReadDataReturn; }

                // The header, the item and the filial list are all produced by funcReadDataAsync,
                // which adds the three values together at its very end.
                data.fiscal.io.Document varDocHeader = varclsReadDataReturn.GetObject<data.fiscal.io.Document>("DocHeader");
                data.fiscal.io.DocItem varDocItem = varclsReadDataReturn.GetObject<data.fiscal.io.DocItem>("DocItem");
                List<data.fiscal.io.FilialView> varclsFilialList = varclsReadDataReturn.GetObject<List<data.fiscal.io.FilialView>>("ObjFilialList");
                // The filial list is tested before the header. A read that stopped early, because
                // the key was empty for a non-admin run or no filial was found, leaves
                // ObjFilialList unset. That case is reported here as enWithoutLink with a warning
                // rather than as invalid XML.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varMessage = new clsMessage("W", "888", "Documento não pertence a nenhuma empresa cadastrada no Monitor.");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }
                else if (varDocHeader == null)
                {
                    // Reached only when a filial list came back without a header. It is flagged as
                    // enXmlNotValid with an error message and nothing is saved.
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }
                #endregion

                #region validate if DFe comes from Fisco of DalreRa API
                // Null becomes empty and the text is upper-cased, so the SEFAZ comparisons here
                // and in the task section compare one normalized value.
                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                // Juridic validation applies to documents that did not come from SEFAZ, and to any
                // source when ParFiscIoApi is set. It also needs either the ParXmlJurVal option or
                // a non-empty DocInXmlJurVal on the channel. Both branches make the same call and
                // replace the shared header with its result before the per-filial loop.
                if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true) || pOptions.ParFiscIoApi)
                {
                    if (pOptions.ParXmlJurVal)//rotina de fechar tabelao
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                    else if (pOptions.ParChannel != null && !clsFunction.IsEmpty(pOptions.ParChannel.DocInXmlJurVal))//rotina de fechar tabelao
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                }
                #endregion

                #region check event link
                // Runs once on the shared header, after the juridic validation, so every filial
                // copy made below starts from the header as this call returns it.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);
                #endregion

                #region handle header and items
                foreach (data.fiscal.io.FilialView varFilialItem in varclsFilialList)
                {
                    Boolean varNewHeader = false;
                    // Each filial works on the GetClone result of the shared header and sets its
                    // own Filial CNPJ there. The scope check below still reads the shared header,
                    // not this copy.
                    data.fiscal.io.Document varDocument = varDocHeader.GetClone();
                    varDocument.Filial = varFilialItem.CNPJ;

                    #region check out of escope
                    // A document outside this filial's scan period is skipped as enOutOfEscope.
                    // The NSU is still reported when present, and the remaining filials continue.
                    if (!await funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader))
                    {
                        if (!clsFunction.IsEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                        }

                        // ProcType may be added once per skipped filial. A document with several
                        // filials can therefore carry several ProcType values.
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }
                    #endregion

                    #region validate interface
                    //ep.2.55.10
                    if (clsFunction.IsEqual(varDocument.Filial, varDocument.EmitID))
                    {
                        // Emitida is "X" when this filial is the issuer, meaning Filial equals
                        // EmitID, and empty otherwise. It is set before the interface check, so
                        // the document passed there already carries it.
                        varDocument.Emitida = "X";
                    }
                    else
                    {
                        varDocument.Emitida = string.Empty;
                    }


                    // Interface check for this filial, channel and document. A false result skips
                    // the filial with the same enOutOfEscope ProcType as the scan-period check.
                    if (!await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocument, 3))
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }
                    #endregion

                    #region save doc data
                    // Stays null for a new record. For an existing record it holds a copy of the
                    // stored row taken before merging, and that copy is later given to
                    // funcSetBuffer.
                    data.fiscal.io.Document varDocBuffer = null;
                    // The existing record is looked up by the pair of Filial and Chave. The same
                    // key under two filials therefore gives two separate rows.
                    data.fiscal.io.Document varDocData = await varclsDataDoc.funcGetItemByKeyAsync(varDocument.Filial, varDocument.Chave);
                    if (varDocData == null)
                    {
                        varNewHeader = true;
                    }
                    else
                    {
                        varDocBuffer = varDocData.GetClone();
                        // funcIsDocToReplace decides from the stored row, the new row and the
                        // reload flag. When it says no, the filial counts as already loaded
                        // (enXmlLoaded), and nothing else is written or queued for it.
                        Boolean varToReplace = funcIsDocToReplace(varDocData, varDocument, _Reload);
                        if (!varToReplace)
                        {
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                            continue;
                        }

                        // Merges the stored and the new data. From here on, inserts and updates
                        // share the same steps until the write itself.
                        varDocument = funcSetDocData(varDocData, varDocument, varToReplace);
                    }
                    // Applies to both inserts and updates: the row is marked as having XML, and
                    // ParFiscIoApi is stored through funcConvBoolToStr.
                    varDocument.HasXml = "X";
                    varDocument.FisIoApi = clsFunction.funcConvBoolToStr(pOptions.ParFiscIoApi);
                    // XmlError 0010 is assigned only when there is neither a protocol nor an
                    // earlier error. funcReadDataAsync copies the dhProc or dhEmi text into Protc,
                    // so on a freshly read document this happens only when the XML has neither
                    // tag.
                    if (clsFunction.IsEmpty(varDocument.Protc) && clsFunction.IsEmpty(varDocument.XmlError))
                    { varDocument.XmlError = "0010"; }
                    // On a reload the stored source and load date and time are kept. On a first
                    // load they are stamped now, in yyyy.MM.dd and HH:mm:ss format.
                    if (!_Reload)
                    {
                        varDocument.XmlSource = pOptions.ParDFeSource;
                        varDocument.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                        varDocument.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                    }
                    // Batch number precedence is ParBatchNum when given, then the channel's
                    // BatchNum, and otherwise whatever the document already holds.
                    if (!clsFunction.IsEmpty(pOptions.ParBatchNum))
                    {
                        varDocument.BatchNum = pOptions.ParBatchNum;
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                    }

                    // Tag settings can fail without stopping the save, and their messages are
                    // appended. If they return a document under Object, that document replaces the
                    // current one, so the write below stores that version.
                    clsReturn varclsTagSettingReturn = await funcTagSettingAsync(varDocument, pOptions.ParChannel);
                    if (varclsTagSettingReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsTagSettingReturn.Messages);
                    }

                    data.fiscal.io.Document varDocObject = varclsTagSettingReturn.GetObject<data.fiscal.io.Document>("Object");
                    if (varDocObject != null) { varDocument = varDocObject; }

                    // The buffer is set right before the write. It is null for a new record and
                    // the pre-merge copy for an update.
                    varclsDataDoc.funcSetBuffer(varDocBuffer);
                    if (varNewHeader) //insert item
                    {
                        // For a new header the document is inserted and the single item is saved.
                        // The same item object from funcReadDataAsync is reused for every filial.
                        await varclsDataDoc.funcInsertAsync(varDocument);
                        await funcSaveDocItemAsync(varDocItem);
                    }
                    else //update item
                    {
                        // On update, the items already stored for this key decide the next step.
                        // With no items, the item is saved as new; otherwise it is updated.
                        await varclsDataDoc.funcUpdateAsync(varDocument);

                        List<data.fiscal.io.DocItem> varclsDocItemList = await varclsDataDocItem.funcGetListByChaveAsync(varDocument.Chave);
                        if (varclsDocItemList == null || varclsDocItemList.Count == 0)
                        { await funcSaveDocItemAsync(varDocItem); }
                        else
                        { await varclsDataDocItem.funcUpdateAsync(varDocItem); }
                    }



                    // The status is saved after the document write on both paths, so it always
                    // follows the stored row.
                    await funcSaveDocStatusAsync(varDocument);

                    if (!_Reload)
                    {
                        // The binary XML is stored per filial only on a first load. A reload never
                        // rewrites it.
                        await funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocument, false);
                    }

                    #endregion

                    #region task handling
                    // Follow-up tasks are queued only for non-SEFAZ sources, and never on a
                    // reload. The order of the cases matters. Without a channel, a status query
                    // runs unless ParNotStQuery is set. With a channel, a document with XmlError
                    // goes to download when DocInNoValDown is set, and one without errors goes to
                    // a status query when DocInValdQuery is set. Anything else gets the web
                    // service status query with extra arguments.
                    if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true))
                    {
                        if (pOptions.ParChannel == null)
                        {
                            if (!_Reload && !pOptions.ParNotStQuery)
                            {
                                // This branch passes the normalized upper-case source, while the
                                // last branch passes ParDFeSource exactly as given.
                                clsReturn varclsTaskReturn = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocument, varDFeSource);
                                if (varclsTaskReturn.HasError) { varclsReturnFunc.AddRange(varclsTaskReturn); }
                            }
                        }
                        else if (!clsFunction.IsEmpty(varDocument.XmlError)
                            && !clsFunction.IsEmpty(pOptions.ParChannel.DocInNoValDown))
                        {
                            if (!_Reload)
                            {
                                // The download task is keyed by the access key and batch number of
                                // this filial's document.
                                clsReturn varclsTaskReturn = await funcAddTaskToDownloadWithoutManAsync(varFilialItem,
                                                                                    varDocument.Chave, varDocument.BatchNum);
                                if (varclsTaskReturn.HasError) { varclsReturnFunc.AddRange(varclsTaskReturn); }
                            }
                        }
                        else if (clsFunction.IsEmpty(varDocument.XmlError)
                            && !clsFunction.IsEmpty(pOptions.ParChannel.DocInValdQuery))
                        {
                            if (!_Reload)
                            {
                                // This status query passes the document's batch number, which was
                                // already resolved above from the options or the channel.
                                clsReturn varclsTaskReturn = await funcTaskStatusQueryWithouManAsync(varFilialItem,
                                                                                    varDocument, varDocument.BatchNum);
                                if (varclsTaskReturn.HasError) { varclsReturnFunc.AddRange(varclsTaskReturn); }
                            }
                        }
                        else if (!_Reload)
                        {
                            // Also catches channel cases whose option for their error state is
                            // empty. For example, a document with XmlError but an empty
                            // DocInNoValDown lands here.
                            clsReturn varclsTaskReturn = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocument, pOptions.ParDFeSource
                                                                                , false, 3);
                            if (varclsTaskReturn.HasError) { varclsReturnFunc.AddRange(varclsTaskReturn); }
                        }
                    }
                    if (!_Reload)
                    {
                        // The interface task runs for every source, SEFAZ included, unless
                        // reloading. Its errors are only collected.
                        clsReturn varclsTaskReturn = await funcTaskInterfaceDocAsync(varFilialItem, varDocument);
                        if (varclsTaskReturn.HasError) { varclsReturnFunc.AddRange(varclsTaskReturn); }
                    }
                    #endregion

                    #region document analyzer
                    if (!_Reload)
                    {
                        // The analyzer runs last for each saved filial, after the document, item,
                        // status and tasks are in place.
                        clsReturn varclsTaskReturn = await funcDocAnalizerAsync(varDocument);
                        if (varclsTaskReturn.HasError) { varclsReturnFunc.AddRange(varclsTaskReturn); }
                    }
                    #endregion

                    #region return variables
                    //return flags
                    if (!varReturnedSaved)
                    {
                        // The direction flag comes from the first completed filial. If the access
                        // key contains that filial's CNPJ, the document counts as outgoing
                        // (NFSeDocOut); otherwise it counts as inbound (NFSeDocInb). For example,
                        // with filials A and B both saved, only A's result is reported.
                        if (varDocument.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFSeDocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFSeDocInb", "1"));
                        }

                        //not return object in order to release memory
                        if (pOptions.ParRetObject)
                        {
                            // The document object is added only when ParRetObject asks for it.
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                        }

                        varReturnedSaved = true;
                        varDocBuffer = null;
                    }
                    #endregion
                }
                #endregion

                #region return variables
                //return flags
                if (!varReturnedSaved) { return varclsReturnFunc; }

                // Reached only when at least one filial was saved, because otherwise the method
                // returned just above. A skipped out-of-scope filial may already have added an NSU
                // value earlier.
                if (!clsFunction.IsEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
                #endregion
            }
            catch (Exception ex)
            { varclsReturnFunc.AddException(ex); }

            // Exceptions raised anywhere in the flow become messages on this same result,
            // alongside anything gathered before them.
            return varclsReturnFunc;
        }


        /// <summary>
        /// Builds the header Document and the single DocItem from the XML and returns them with the
        /// filial list under DocHeader, DocItem and ObjFilialList. Before returning, it saves
        /// partners, creates missing filials, stores partner-filial links, links referenced keys
        /// and saves extra texts. The three values are added only at the end, so any early return
        /// carries none of them.
        /// </summary>
        public async Task<clsReturn> funcReadDataAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Scratch value reused first for the date and time text and later for the document
                // value chain.
                string varAux = string.Empty;
                data.fiscal.io.Document varDocument = new data.fiscal.io.Document();
                data.fiscal.io.DocItem varDocItem = new data.fiscal.io.DocItem();

                //documentos ok
                varDocument.Chave = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infNFSe", "Id");
                // The key comes from the Id attribute of infNFSe with every "NFS" removed, and a
                // missing attribute becomes empty. For example, an Id of "NFS" followed by digits
                // yields just the digits.
                varDocument.Chave = clsFunction.funcGetValue(varDocument.Chave, "").Replace("NFS", "");
                if (clsFunction.IsEmpty(varDocument.Chave))
                {
                    // An empty key throws on admin runs, and the catch below turns that into an
                    // exception message. On other runs an empty result is returned without a
                    // message.
                    if (clsFunction.IsAdmin)
                    {
                        throw new Exception("Falta a Chave de Acesso do Documento");
                    }
                    else
                    {
                        return varclsReturnFunc;
                    }
                }


                // The NSU and the source are copied onto the header as given, so they travel with
                // every filial copy made later.
                varDocument.NSUGov = pOptions.ParNSUGov;

                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;
                // Load date and time are stamped on every read, and the status stamp is set only
                // when the source is SEFAZ.
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                if (clsFunction.IsEqual(varDFeSource, "SEFAZ", true))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }

                //dados na NFSE
                varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "emit", "CNPJ", clsXmlHelper.enReturn.Nil);
                // A party ID prefers CNPJ and falls back to CPF when CNPJ is empty. The same
                // pattern is repeated for toma, prest, interm, dest and fornec.
                if (clsFunction.IsEmpty(varDocument.EmitID))
                {
                    varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "emit", "CPF", clsXmlHelper.enReturn.Nil);
                }

                varDocument.EmitNome = _clsHelper.Get(pOptions.ParXmlObject, "emit", "xNome", clsXmlHelper.enReturn.Nil);
                // The municipal registration of the issuer is read as an attribute of emit, while
                // the other parties' IM values below are read as child tags.
                varDocument.EmitIM = _clsHelper.GetAtribute(pOptions.ParXmlObject, "emit", "IM");
                varDocument.IndSimplesNac = _clsHelper.Get(pOptions.ParXmlObject, "regTrib", "opSimpNac", clsXmlHelper.enReturn.Nil);
                varDocument.TomaID = _clsHelper.Get(pOptions.ParXmlObject, "toma", "CNPJ", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varDocument.TomaID))
                {
                    varDocument.TomaID = _clsHelper.Get(pOptions.ParXmlObject, "toma", "CPF", clsXmlHelper.enReturn.Nil);
                }
                varDocument.TomaNome = _clsHelper.Get(pOptions.ParXmlObject, "toma", "xNome", clsXmlHelper.enReturn.Nil);
                varDocument.PrestID = _clsHelper.Get(pOptions.ParXmlObject, "prest", "CNPJ", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varDocument.PrestID))
                {
                    varDocument.PrestID = _clsHelper.Get(pOptions.ParXmlObject, "prest", "CPF", clsXmlHelper.enReturn.Nil);
                }
                varDocument.PrestNome = _clsHelper.Get(pOptions.ParXmlObject, "prest", "xNome", clsXmlHelper.enReturn.Nil);

                varDocument.InterID = _clsHelper.Get(pOptions.ParXmlObject, "interm", "CNPJ", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varDocument.InterID))
                {
                    varDocument.InterID = _clsHelper.Get(pOptions.ParXmlObject, "interm", "CPF", clsXmlHelper.enReturn.Nil);
                }
                varDocument.InterNome = _clsHelper.Get(pOptions.ParXmlObject, "interm", "xNome", clsXmlHelper.enReturn.Nil);

                // Reforma Tributária (IBS/CBS) - Destinatario
                varDocument.IBSCBSDestCNPJ = _clsHelper.Get(pOptions.ParXmlObject, "dest", "CNPJ", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varDocument.IBSCBSDestCNPJ))
                {
                    varDocument.IBSCBSDestCNPJ = _clsHelper.Get(pOptions.ParXmlObject, "dest", "CPF", clsXmlHelper.enReturn.Nil);
                }
                varDocument.IBSCBSDestNIF = _clsHelper.Get(pOptions.ParXmlObject, "dest", "NIF", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSDestCodNaoNIF = _clsHelper.Get(pOptions.ParXmlObject, "dest", "cNaoNIF", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSDestNome = _clsHelper.Get(pOptions.ParXmlObject, "dest", "xNome", clsXmlHelper.enReturn.Nil);

                // Reforma Tributária - Imóvel
                varDocument.IBSCBSinscImobFisc = _clsHelper.Get(pOptions.ParXmlObject, "imovel", "inscImobFisc", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSCodCIB = _clsHelper.Get(pOptions.ParXmlObject, "imovel", "cCIB", clsXmlHelper.enReturn.Nil);

                // Reforma Tributária - DFe de Referência
                varDocument.TpRefNFe = _clsHelper.Get(pOptions.ParXmlObject, "dFeNacional", "tipoChaveDFe", clsXmlHelper.enReturn.Nil);
                varDocument.TpDescRefNFe = _clsHelper.Get(pOptions.ParXmlObject, "dFeNacional", "xTipoChaveDFe", clsXmlHelper.enReturn.Nil);
                varDocument.RefNFe = _clsHelper.Get(pOptions.ParXmlObject, "dFeNacional", "chaveDFe", clsXmlHelper.enReturn.Nil);

                // Reforma Tributária - Documento Fiscal
                varDocument.IBSCBSDocFiscalCodMun = _clsHelper.Get(pOptions.ParXmlObject, "docFiscalOutro", "cMunDocFiscal", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSDocFiscalNumFiscal = _clsHelper.Get(pOptions.ParXmlObject, "docFiscalOutro", "nDocFiscal", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSDocFiscalDescDoc = _clsHelper.Get(pOptions.ParXmlObject, "docFiscalOutro", "xDocFiscal", clsXmlHelper.enReturn.Nil);

                // Reforma Tributária - Outro Documento
                varDocument.IBSCBSDocOutroNumero = _clsHelper.Get(pOptions.ParXmlObject, "docOutro", "nDoc", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSDocOutroDescricao = _clsHelper.Get(pOptions.ParXmlObject, "docOutro", "xDoc", clsXmlHelper.enReturn.Nil);

                // Reforma Tributária - Fornecedor
                varDocument.IBSCBSFornecCNPJ = _clsHelper.Get(pOptions.ParXmlObject, "fornec", "CNPJ", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varDocument.IBSCBSFornecCNPJ))
                {
                    varDocument.IBSCBSFornecCNPJ = _clsHelper.Get(pOptions.ParXmlObject, "fornec", "CPF", clsXmlHelper.enReturn.Nil);
                }
                varDocument.IBSCBSFornecNIF = _clsHelper.Get(pOptions.ParXmlObject, "fornec", "NIF", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSFornecCodNaoNIF = _clsHelper.Get(pOptions.ParXmlObject, "fornec", "cNaoNIF", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSFornecNome = _clsHelper.Get(pOptions.ParXmlObject, "fornec", "xNome", clsXmlHelper.enReturn.Nil);
                // Both dates of the supplier document come from the documentos block and pass
                // through funcGetData like the issue date.
                varDocument.IBSCBSFornecDtEmit = _clsHelper.funcGetData(_clsHelper.Get(pOptions.ParXmlObject, "documentos", "dtEmiDoc", clsXmlHelper.enReturn.Nil));
                varDocument.IBSCBSFornecDtCompet = _clsHelper.funcGetData(_clsHelper.Get(pOptions.ParXmlObject, "documentos", "dtCompDoc", clsXmlHelper.enReturn.Nil));

                varDocument.TpReeRepRes = _clsHelper.Get(pOptions.ParXmlObject, "documentos", "tpReeRepRes", clsXmlHelper.enReturn.Nil);
                varDocument.DescTpReeRepRes = _clsHelper.Get(pOptions.ParXmlObject, "documentos", "xTpReeRepRes", clsXmlHelper.enReturn.Nil);
                varDocument.ValorReeRepRes = _clsHelper.funcGetValor(_clsHelper.Get(pOptions.ParXmlObject, "documentos", "vlrReeRepRes", clsXmlHelper.enReturn.Nil));

                // The emission and authorization date and time both come from dhProc in infNFSe,
                // or from dhEmi in infDPS when dhProc is absent. The same raw text is also kept as
                // Protc.
                varAux = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "dhProc", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varAux))
                {
                    varAux = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "dhEmi", clsXmlHelper.enReturn.Nil);
                }

                varDocument.DtEmi = _clsHelper.funcGetData(varAux);
                varDocument.HrEmi = _clsHelper.funcGetHora(varAux);
                varDocument.DtAut = _clsHelper.funcGetData(varAux);
                varDocument.HrAut = _clsHelper.funcGetHora(varAux);
                varDocument.Protc = varAux;


                // TpDoc and Model are fixed values for every document handled by this class.
                varDocument.TpDoc = "1";//NFS
                varDocument.ProcEmi = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "procEmi", clsXmlHelper.enReturn.Nil);
                varDocument.NatOper = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "xTribNac", clsXmlHelper.enReturn.Nil);
                varDocument.Num = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "nNFSe", clsXmlHelper.enReturn.Nil);
                varDocument.Serie = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "serie", clsXmlHelper.enReturn.Nil);

                #region ano e mes
                // cUF, Ano and Mes are cut from fixed positions of the key: characters 0–1, 36–37
                // and 38–39. A key shorter than 40 characters makes Substring throw, and the catch
                // turns the whole read into an exception result.
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                varDocument.Ano = varDocument.Chave.Substring(36, 2);
                varDocument.Mes = varDocument.Chave.Substring(38, 2);
                #endregion

                varDocument.Model = "95";//NFS
                // The version comes from the versao attribute of the NFSe root tag.
                varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "NFSe", "versao");

                // The document value falls back from vLiq, to vBC, to vServ under vServPrest. For
                // example, with vLiq missing and vBC "100.00", Valor is read from vBC.
                varAux = _clsHelper.Get(pOptions.ParXmlObject, "valores", "vLiq", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varAux))
                {
                    varAux = _clsHelper.Get(pOptions.ParXmlObject, "valores", "vBC", clsXmlHelper.enReturn.Nil);
                }
                if (clsFunction.IsEmpty(varAux))
                {
                    varAux = _clsHelper.Get(pOptions.ParXmlObject, "vServPrest", "vServ", clsXmlHelper.enReturn.Nil);
                }
                varDocument.Valor = _clsHelper.funcGetValor(varAux);
                // The total withheld is read independently of the value chain above.
                varDocument.TotalRet = _clsHelper.funcGetValor(pOptions.ParXmlObject, "valores", "vTotalRet", clsXmlHelper.enReturn.Nil);


                varDocument.TpAmb = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "tpAmb", clsXmlHelper.enReturn.Nil);
                varDocument.nDpsServ = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "nDPS", clsXmlHelper.enReturn.Nil);//dps
                varDocument.DtCompet = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "dCompet", clsXmlHelper.enReturn.Nil);
                varDocument.TpEmit = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "tpEmit", clsXmlHelper.enReturn.Nil);
                // Substitution, municipal note, suspension and immunity fields are plain tag
                // copies. Any of them may be empty when its block is absent.
                varDocument.cMotSub = _clsHelper.Get(pOptions.ParXmlObject, "subst", "cMotSub", clsXmlHelper.enReturn.Nil);
                varDocument.xMotSub = _clsHelper.Get(pOptions.ParXmlObject, "subst", "xMotivo", clsXmlHelper.enReturn.Nil);
                varDocument.PrestIM = _clsHelper.Get(pOptions.ParXmlObject, "prest", "IM", clsXmlHelper.enReturn.Nil);
                varDocument.RegApTribSN = _clsHelper.Get(pOptions.ParXmlObject, "regTrib", "regApTribSN", clsXmlHelper.enReturn.Nil);
                varDocument.RegEspTrib = _clsHelper.Get(pOptions.ParXmlObject, "regTrib", "regEspTrib", clsXmlHelper.enReturn.Nil);
                varDocument.TomaIM = _clsHelper.Get(pOptions.ParXmlObject, "toma", "IM", clsXmlHelper.enReturn.Nil);
                varDocument.InterIM = _clsHelper.Get(pOptions.ParXmlObject, "interm", "IM", clsXmlHelper.enReturn.Nil);
                // cancelamento e nota substituta
                varDocument.cMunNFSeMun = _clsHelper.Get(pOptions.ParXmlObject, "NFSeMun", "cMunNFSeMun", clsXmlHelper.enReturn.Nil);
                varDocument.nNFSeMun = _clsHelper.Get(pOptions.ParXmlObject, "NFSeMun", "nNFSeMun", clsXmlHelper.enReturn.Nil);
                varDocument.cVerifNFSeMun = _clsHelper.Get(pOptions.ParXmlObject, "NFSeMun", "cVerifNFSeMun", clsXmlHelper.enReturn.Nil);
                varDocument.tpSusp = _clsHelper.Get(pOptions.ParXmlObject, "exigSusp", "tpSusp", clsXmlHelper.enReturn.Nil);
                varDocument.nProcesso = _clsHelper.Get(pOptions.ParXmlObject, "exigSusp", "nProcesso", clsXmlHelper.enReturn.Nil);
                varDocument.tpImunidade = _clsHelper.Get(pOptions.ParXmlObject, "tribMun", "tpImunidade", clsXmlHelper.enReturn.Nil);
                // The NBS code is stored in the header's NCMList, and the item's NCM below
                // receives the same code.
                varDocument.NCMList = _clsHelper.Get(pOptions.ParXmlObject, "cServ", "cNBS", clsXmlHelper.enReturn.Nil);
                varDocument.FinNFe = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "finNFSe", clsXmlHelper.enReturn.Nil);
                varDocument.IndFinal = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "indFinal", clsXmlHelper.enReturn.Nil);
                varDocument.cIndOp = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "cIndOp", clsXmlHelper.enReturn.Nil);
                varDocument.tpEnteGov = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "tpEnteGov", clsXmlHelper.enReturn.Nil);
                varDocument.indDest = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "indDest", clsXmlHelper.enReturn.Nil);
                varDocument.tpOperGov = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "tpOper", clsXmlHelper.enReturn.Nil);
                varDocument.RefNFSe = _clsHelper.Get(pOptions.ParXmlObject, "gRefNFSe", "refNFSe", clsXmlHelper.enReturn.Nil);

                // Reforma Tributária - IBS/CBS
                varDocument.IBSValorTotal = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBS", "vIBSTot", clsXmlHelper.enReturn.Nil);
                // The header totals for IBS, CBS and the note total are repeated on the item
                // further down from the same tags.
                varDocument.CBSValorTotal = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gCBS", "vCBS", clsXmlHelper.enReturn.Nil);
                varDocument.IBSCBSISNFvTot = _clsHelper.funcGetValor(pOptions.ParXmlObject, "totCIBS", "vTotNF", clsXmlHelper.enReturn.Nil);

                //manual 2.2.6 campo nao preenchido
                varDocument.cLocEmi = _clsHelper.Get(pOptions.ParXmlObject, "infDPS", "cLocEmi", clsXmlHelper.enReturn.Nil);
                varDocument.xLocEmi = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "xLocEmi", clsXmlHelper.enReturn.Nil);

                varDocument.cLocPrest = _clsHelper.Get(pOptions.ParXmlObject, "locPrest", "cLocPrestacao", clsXmlHelper.enReturn.Nil);
                varDocument.xLocPrest = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "xLocPrestacao", clsXmlHelper.enReturn.Nil);

                varDocument.cTribMun = _clsHelper.Get(pOptions.ParXmlObject, "cServ", "cTribMun", clsXmlHelper.enReturn.Nil);
                varDocument.xTribMun = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "xTribMun", clsXmlHelper.enReturn.Nil);

                // cStat is taken from the XML, defaults to 100 when absent, and is forced to 101
                // when ParSetCancel is set. xMotivo is looked up afterwards, so it follows the
                // final cStat, and Canceled is always cleared here.
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "infNFSe", "cStat", clsXmlHelper.enReturn.Nil);
                if (clsFunction.IsEmpty(varDocument.cStat)) { varDocument.cStat = "100"; }
                if (pOptions.ParSetCancel) { varDocument.cStat = "101"; }
                varDocument.Canceled = string.Empty;
                varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);
                varDocument.HasXml = "X";

                //ep1.2.41.4
                varDocument.DigVal = _clsHelper.Get(pOptions.ParXmlObject, "Reference", "DigestValue", clsXmlHelper.enReturn.Nil);
                // DigestValue is read under Reference first, then with no parent tag as a
                // fallback.
                if (clsFunction.IsEmpty(varDocument.DigVal))
                {
                    varDocument.DigVal = _clsHelper.Get(pOptions.ParXmlObject, "", "DigestValue", clsXmlHelper.enReturn.Nil);
                }

                // Each party block is saved as a partner. A null result leaves the values read
                // above in place. X509Data yields a certificate partner that is only linked to the
                // filials.
                data.fiscal.io.Partner varPartnerEmite = await funcSavePartnerAsync(pOptions.ParXmlObject, "emit");
                data.fiscal.io.Partner varPartnerToma = await funcSavePartnerAsync(pOptions.ParXmlObject, "toma");
                data.fiscal.io.Partner varPartnerPrest = await funcSavePartnerAsync(pOptions.ParXmlObject, "prest");
                data.fiscal.io.Partner varPartnerInter = await funcSavePartnerAsync(pOptions.ParXmlObject, "interm");
                // Reforma Tributária - Parceiros adicionais
                data.fiscal.io.Partner varPartnerDest = await funcSavePartnerAsync(pOptions.ParXmlObject, "dest");
                data.fiscal.io.Partner varPartnerFornec = await funcSavePartnerAsync(pOptions.ParXmlObject, "fornec");
                data.fiscal.io.Partner varPartnerCertf = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data");//certificado

                #region grava dados direto no documento enviado
                // Partner data overwrites document fields. For emit only the state registration,
                // municipality and state are taken. For toma, prest and interm the ID and name are
                // replaced as well. For dest and fornec only the ID and name are replaced.
                if (varPartnerEmite != null)
                {
                    varDocument.EmitIE = varPartnerEmite.InscEst;
                    varDocument.EmitcMun = varPartnerEmite.CodMun;
                    varDocument.EmitxMun = varPartnerEmite.DesMun;
                    varDocument.EmitUf = varPartnerEmite.CodUf;
                }
                if (varPartnerToma != null)
                {
                    varDocument.TomaID = varPartnerToma.ID;
                    varDocument.TomaNome = varPartnerToma.Name;
                    varDocument.TomaIE = varPartnerToma.InscEst;
                    varDocument.TomacMun = varPartnerToma.CodMun;
                    varDocument.TomaxMun = varPartnerToma.DesMun;
                    varDocument.TomaUf = varPartnerToma.CodUf;
                }
                if (varPartnerPrest != null)
                {
                    varDocument.PrestID = varPartnerPrest.ID;
                    varDocument.PrestNome = varPartnerPrest.Name;
                    varDocument.PrestIE = varPartnerPrest.InscEst;
                    varDocument.PrestcMun = varPartnerPrest.CodMun;
                    varDocument.PrestxMun = varPartnerPrest.DesMun;
                    varDocument.PrestUf = varPartnerPrest.CodUf;
                }
                if (varPartnerDest != null)
                {
                    varDocument.IBSCBSDestCNPJ = varPartnerDest.ID;
                    varDocument.IBSCBSDestNome = varPartnerDest.Name;
                }
                if (varPartnerFornec != null)
                {
                    varDocument.IBSCBSFornecCNPJ = varPartnerFornec.ID;
                    varDocument.IBSCBSFornecNome = varPartnerFornec.Name;
                }
                if (varPartnerInter != null)
                {
                    varDocument.InterID = varPartnerInter.ID;
                    varDocument.InterNome = varPartnerInter.Name;
                    varDocument.InterIE = varPartnerInter.InscEst;
                    varDocument.IntercMun = varPartnerInter.CodMun;
                    varDocument.InterxMun = varPartnerInter.DesMun;
                    varDocument.InterUf = varPartnerInter.CodUf;
                }
                #endregion


                #region create filial if not exists
                // The identifier list drives the filial lookup and the object list drives filial
                // creation. Both gain one entry per partner found.
                List<string> varPartIdentList = new List<string>();

                List<data.fiscal.io.Partner> varPartObjctList = new List<data.fiscal.io.Partner>();

                // The first identifier is derived from the key itself, so a filial can be matched
                // even when no partner block was saved.
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                if (varPartnerEmite != null)
                {
                    varPartIdentList.Add(varPartnerEmite.ID);
                    varPartObjctList.Add(varPartnerEmite);
                }
                if (varPartnerToma != null)
                {
                    varPartIdentList.Add(varPartnerToma.ID);
                    varPartObjctList.Add(varPartnerToma);
                }
                if (varPartnerPrest != null)
                {
                    varPartIdentList.Add(varPartnerPrest.ID);
                    varPartObjctList.Add(varPartnerPrest);
                }
                if (varPartnerInter != null)
                {
                    varPartIdentList.Add(varPartnerInter.ID);
                    varPartObjctList.Add(varPartnerInter);
                }
                // Reforma Tributária - Destinatario e Fornecedor no CBS
                if (varPartnerDest != null)
                {
                    varPartIdentList.Add(varPartnerDest.ID);
                    varPartObjctList.Add(varPartnerDest);
                }
                if (varPartnerFornec != null)
                {
                    varPartIdentList.Add(varPartnerFornec.ID);
                    varPartObjctList.Add(varPartnerFornec);
                }

                //create filial
                clsReturn varClsReturn = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);
                // Errors from filial creation are collected but do not stop the read.
                if (varClsReturn.HasError) { varclsReturnFunc.AddRange(varClsReturn.Messages); }

                #endregion

                #region define filial list
                // Filials are selected from ParFilial and the identifier list. A null or empty
                // list ends the read without values, which the caller reports as enWithoutLink.
                List<data.fiscal.io.FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList);
                if (varclsFilialList == null) { return varclsReturnFunc; }
                if (varclsFilialList.Count == 0) { return varclsReturnFunc; }
                #endregion

                #region insert/update partners in database
                // The certificate partner is appended only after the lookup. It never creates or
                // selects a filial, but it is still linked to the filials found.
                if (varPartnerCertf != null)//certificado
                {
                    varPartIdentList.Add(varPartnerCertf.ID);
                    varPartObjctList.Add(varPartnerCertf);
                }

                // Partner-filial links are saved only for the filials actually found, so this must
                // come after the lookup.
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);
                #endregion

                #region save documents reference
                // Referenced keys are linked from five tag pairs: subst/chSubstda,
                // docDedRed/chNFSe, docDedRed/chNFe, dFeNacional/chaveDFe and gRefNFSe/refNFSe.
                // Each call's errors are collected, and the remaining calls still run.
                clsReturn varclsReturn01 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument
                                                                , "subst", "chSubstda");
                if (varclsReturn01.HasError) { varclsReturnFunc.AddRange(varclsReturn01.Messages); }

                clsReturn varclsReturn02 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument
                                                                , "docDedRed", "chNFSe");
                if (varclsReturn02.HasError) { varclsReturnFunc.AddRange(varclsReturn02.Messages); }

                clsReturn varclsReturn03 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument
                                                                , "docDedRed", "chNFe");
                if (varclsReturn03.HasError) { varclsReturnFunc.AddRange(varclsReturn03.Messages); }

                // Reforma Tributária - Chave referenciada conforme documentação
                clsReturn varclsReturn04 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument
                                                                , "dFeNacional", "chaveDFe");
                if (varclsReturn04.HasError) { varclsReturnFunc.AddRange(varclsReturn04.Messages); }

                clsReturn varclsReturn05 = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument
                                                                , "gRefNFSe", "refNFSe");
                if (varclsReturn05.HasError) { varclsReturnFunc.AddRange(varclsReturn05.Messages); }

                #endregion

                #region extra XML tag values
                // The three free-text fields have their line breaks cleared. The row is saved only
                // when at least one of them is non-empty.
                data.fiscal.io.DocHeadText varDocHeadText = new data.fiscal.io.DocHeadText();
                varDocHeadText.Chave = varDocument.Chave;
                varDocHeadText.infAdFisco = clsFunction.funcClearBreakLine(_clsHelper.Get(pOptions.ParXmlObject, "valores", "xOutInf", clsXmlHelper.enReturn.Nil));
                varDocHeadText.infCpl = clsFunction.funcClearBreakLine(_clsHelper.Get(pOptions.ParXmlObject, "infoCompl", "xInfComp", clsXmlHelper.enReturn.Nil));
                varDocHeadText.XObsCont = clsFunction.funcClearBreakLine(funcGetXObsContValues(pOptions.ParXmlObject));

                if (!clsFunction.IsEmpty(varDocHeadText.infAdFisco)
                    || !clsFunction.IsEmpty(varDocHeadText.infCpl)
                    || !clsFunction.IsEmpty(varDocHeadText.XObsCont))
                {
                    // The extra text is keyed by the access key alone, not per filial, and is
                    // written once per read.
                    await _clsDataDocHeadText.funcSaveAsync(varDocHeadText);
                }
                #endregion

                #region exercício in developer

                // The invoice is stored as one item numbered 0001. It carries the ISSQN,
                // PIS/COFINS, federal withholding and IBS/CBS values.
                varDocItem.Chave = varDocument.Chave;
                varDocItem.nItem = "0001";
                // The national service code and the municipal taxation and withholding codes sit
                // beside the ISSQN base, rate and value on this one item.
                varDocItem.ISSQNCdSrv = _clsHelper.Get(pOptions.ParXmlObject, "cServ", "cTribNac", clsXmlHelper.enReturn.Nil);
                varDocItem.ISSQNTribut = _clsHelper.Get(pOptions.ParXmlObject, "tribMun", "tribISSQN", clsXmlHelper.enReturn.Nil);
                varDocItem.ISSQNTPret = _clsHelper.Get(pOptions.ParXmlObject, "tribMun", "tpRetISSQN", clsXmlHelper.enReturn.Nil);
                varDocItem.ISSQNBase = _clsHelper.funcGetValor(pOptions.ParXmlObject, "valores", "vBC", clsXmlHelper.enReturn.Nil);
                varDocItem.ISSQNTaxa = _clsHelper.funcGetValor(pOptions.ParXmlObject, "valores", "pAliqAplic", clsXmlHelper.enReturn.Nil);
                varDocItem.ISSQNValor = _clsHelper.funcGetValor(pOptions.ParXmlObject, "valores", "vISSQN", clsXmlHelper.enReturn.Nil);

                //PisCofins          
                varDocItem.COFINSBase = _clsHelper.funcGetValor(pOptions.ParXmlObject, "piscofins", "vBCPisCofins", clsXmlHelper.enReturn.Nil);
                varDocItem.COFINSTaxa = _clsHelper.funcGetValor(pOptions.ParXmlObject, "piscofins", "pAliqCofins", clsXmlHelper.enReturn.Nil);
                varDocItem.COFINSValor = _clsHelper.funcGetValor(pOptions.ParXmlObject, "piscofins", "vCofins", clsXmlHelper.enReturn.Nil);

                varDocItem.COFINSCdCst = _clsHelper.Get(pOptions.ParXmlObject, "piscofins", "CST", clsXmlHelper.enReturn.Nil);
                varDocItem.PISBase = _clsHelper.funcGetValor(pOptions.ParXmlObject, "piscofins", "vBCPisCofins", clsXmlHelper.enReturn.Nil);
                varDocItem.PISTaxa = _clsHelper.funcGetValor(pOptions.ParXmlObject, "piscofins", "pAliqPis", clsXmlHelper.enReturn.Nil);
                varDocItem.PISValor = _clsHelper.funcGetValor(pOptions.ParXmlObject, "piscofins", "vPis", clsXmlHelper.enReturn.Nil);
                varDocItem.PISCdCst = _clsHelper.Get(pOptions.ParXmlObject, "piscofins", "CST", clsXmlHelper.enReturn.Nil);
                varDocItem.PISCoftPret = _clsHelper.Get(pOptions.ParXmlObject, "piscofins", "tpRetPisCofins", clsXmlHelper.enReturn.Nil);

                // The federal withholdings come from tribFed and are stored on the PIS/COFINS
                // fields of the item.
                varDocItem.PISCofvRetCP = _clsHelper.funcGetValor(pOptions.ParXmlObject, "tribFed", "vRetCP", clsXmlHelper.enReturn.Nil);
                varDocItem.PISCofvRetIRRF = _clsHelper.funcGetValor(pOptions.ParXmlObject, "tribFed", "vRetIRRF", clsXmlHelper.enReturn.Nil);
                varDocItem.PISCofvRetCSLL = _clsHelper.funcGetValor(pOptions.ParXmlObject, "tribFed", "vRetCSLL", clsXmlHelper.enReturn.Nil);

                // Init - Reforma Tributária (IBS/CBS)
                varDocItem.IBSCBCdCst = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSCBS", "CST", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCBSClassTrib = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSCBS", "cClassTrib", clsXmlHelper.enReturn.Nil);
                varDocItem.CredPresClassTrib =  _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSCBS", "cCredPres", clsXmlHelper.enReturn.Nil);
                // Cálculo - IBS
                varDocItem.IBSCBSTribRegCdCst = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "CSTReg", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCBSTribRegClassTrib = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "cClassTribReg", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCBSTaxaDifUF = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gDif", "pDifUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCBSTaxaDifMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gDif", "pDifMun", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSValorDif = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gDif", "pDifCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCBSCodLocalidadeIncid = _clsHelper.funcGetValor(pOptions.ParXmlObject, "IBSCBS", "cLocalidadeIncid", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCBSDescLocalidadeIncid = _clsHelper.funcGetValor(pOptions.ParXmlObject, "IBSCBS", "xLocalidadeIncid", clsXmlHelper.enReturn.Nil);
                varDocItem.RedutorTaxaCompraGov = _clsHelper.funcGetValor(pOptions.ParXmlObject, "IBSCBS", "pRedutor", clsXmlHelper.enReturn.Nil);
                // The IBS/CBS base uses the three-level path IBSCBS/valores/vBC, not the ISSQN vBC
                // read directly from valores above. The cast to object selects the funcGetValor
                // overload that takes an already fetched value.
                varDocItem.IBSCBSBase = _clsHelper.funcGetValor((object)_clsHelper.GetChildren(pOptions.ParXmlObject, "IBSCBS", "valores", "vBC", clsXmlHelper.enReturn.Nil));
                varDocItem.IBSCBSValorCalcReeRepRes = _clsHelper.funcGetValor((object)_clsHelper.GetChildren(pOptions.ParXmlObject, "IBSCBS", "valores", "vCalcReeRepRes", clsXmlHelper.enReturn.Nil));

                // Cálculo - IBS
                varDocItem.IBSTaxaUF = _clsHelper.funcGetValor(pOptions.ParXmlObject, "uf", "pIBSUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTaxaRedAliqUF = _clsHelper.funcGetValor(pOptions.ParXmlObject, "uf", "pRedAliqUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTaxaEfetUF = _clsHelper.funcGetValor(pOptions.ParXmlObject, "uf", "pAliqEfetUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTaxaMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "mun", "pIBSMun", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTaxaRedAliqMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "mun", "pRedAliqMun", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTaxaEfetMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "mun", "pAliqEfetMun", clsXmlHelper.enReturn.Nil);

                // Cálculo - CBS
                varDocItem.CBSTaxa = _clsHelper.funcGetValor(pOptions.ParXmlObject, "fed", "pCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSTaxaRed = _clsHelper.funcGetValor(pOptions.ParXmlObject, "fed", "pRedAliqCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSTaxaEfet = _clsHelper.funcGetValor(pOptions.ParXmlObject, "fed", "pAliqEfetCBS", clsXmlHelper.enReturn.Nil);

                varDocItem.IBSCBSISNFvTot =  _clsHelper.funcGetValor(pOptions.ParXmlObject, "totCIBS", "vTotNF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTribRegTaxaUF =_clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "pAliqEfeRegIBSUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTribRegValorUF = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "vTribRegIBSUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTribRegTaxaMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "pAliqEfeRegIBSMun", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTribRegValorMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "vTribRegIBSMun", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSTribRegTaxa = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "pAliqEfeRegCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSTribRegValor =  _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribRegular", "vTribRegCBS", clsXmlHelper.enReturn.Nil);

                //compra governo
                varDocItem.IBSTaxaCompUf =  _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribCompraGov", "pIBSUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSValorCompUf = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribCompraGov", "vIBSUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSTaxaCompMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribCompraGov", "pIBSMun", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSValorCompMun = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribCompraGov", "vIBSMun", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSTaxaCompraGov = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribCompraGov", "pCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSValorCompraGov = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gTribCompraGov", "vCBS", clsXmlHelper.enReturn.Nil);


                // The IBS and CBS item totals repeat the header totals read earlier from gIBS and
                // gCBS.
                varDocItem.IBSValor = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBS", "vIBSTot", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCredPresTaxa = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSCredPres", "pCredPresIBS", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSCredPresValor = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSCredPres", "vCredPresIBS", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSUFValorDif = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSUFTot", "vDifUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSUFValorTotal = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSUFTot", "vIBSUF", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSMunValorDif = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSMunTot", "vDifMun", clsXmlHelper.enReturn.Nil);
                varDocItem.IBSMunTotValor = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gIBSMunTot", "vIBSMun", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSTaxaCredPres = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gCBSCredPres", "pCredPresCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSValorCredPres = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gCBSCredPres", "vCredPresCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSTotalValorDif = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gCBS", "vDifCBS", clsXmlHelper.enReturn.Nil);
                varDocItem.CBSValorTotal = _clsHelper.funcGetValor(pOptions.ParXmlObject, "gCBS", "vCBS", clsXmlHelper.enReturn.Nil);

                // Fim - Reforma Tributária (IBS/CBS)

                string varDescServProd = _clsHelper.Get(pOptions.ParXmlObject, "cServ", "xDescServ", clsXmlHelper.enReturn.Nil);
                // The service description has its diacritics removed and is passed through
                // funcSubString with 245 before being stored as xProd.
                varDescServProd = clsFunction.funcClearDiacritics(varDescServProd);
                varDocItem.xProd = clsFunction.funcSubString(varDescServProd, 245);
                varDocItem.NCM = _clsHelper.Get(pOptions.ParXmlObject, "cServ", "cNBS", clsXmlHelper.enReturn.Nil);
                #endregion
                // The three values are added only here, after every side effect above has run.
                varclsReturnFunc.AddValue(new clsValue("DocHeader", varDocument));
                varclsReturnFunc.AddValue(new clsValue("DocItem", varDocItem));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception ex)
            { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Finds every element named pTagHeader anywhere in the XML and saves the non-empty
        /// pTagDocKey found under each one. For example, two docDedRed blocks that each hold a
        /// chNFe give two funcSaveDocKeyAsync calls.
        /// </summary>
        private async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<data.fiscal.io.FilialView> pclsFilialList
                                                                           , data.fiscal.io.Document pDocument
                                                                           , string pTagHeader, string pTagDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                XmlNodeList varRefNFeNodeList = pOptions.ParXmlObject.GetElementsByTagName(pTagHeader);
                foreach (XmlNode varRefNFeNodeItem in varRefNFeNodeList)
                {
                    // Each matched node is reloaded as a standalone document with whitespace kept,
                    // so the key lookup is confined to that block. A node that fails to load is
                    // skipped.
                    XmlDocument varRefNFe = new XmlDocument();
                    varRefNFe.PreserveWhitespace = true;
                    try
                    {
                        varRefNFe.LoadXml(varRefNFeNodeItem.OuterXml);
                    }
                    catch
                    {
                        continue;
                    }


                    // The empty parent tag makes the key lookup search the whole block without
                    // naming a parent.
                    string varDocKey = _clsHelper.Get(varRefNFe, "", pTagDocKey, clsXmlHelper.enReturn.Nil);
                    if (!string.IsNullOrEmpty(varDocKey))
                    {
                        // Errors from one key are collected, and the loop continues with the next
                        // matching block.
                        clsReturn varclsReturn = await funcSaveDocKeyAsync(pOptions, pclsFilialList, pDocument, varDocKey);
                        if (varclsReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturn.Messages);
                        }
                    }
                }
            }
            catch (Exception ex)
            { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        /// <summary>
        /// An empty filial list or key returns an empty result. For each filial, a handler is
        /// chosen by clsXmlFactory from the referenced key itself, and nothing is saved for a
        /// filial when no handler comes back.
        /// </summary>
        private async Task<clsReturn> funcSaveDocKeyAsync(clsXmlObjOption pOptions
                                                                , List<data.fiscal.io.FilialView> pclsFilialList, data.fiscal.io.Document pDocument, string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilialList == null) { return varclsReturnFunc; }
                if (pclsFilialList.Count == 0) { return varclsReturnFunc; }
                if (string.IsNullOrEmpty(pDocKey)) { return varclsReturnFunc; }

                foreach (data.fiscal.io.FilialView varFilialItem in pclsFilialList)
                {
                    // A new factory and handler are made per filial with the same reload flag. A
                    // key seen with two filials is therefore linked and saved twice.
                    intXmlObject varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);
                    if (varHandler != null)
                    {
                        #region save link
                        data.fiscal.io.Document varDocData = new data.fiscal.io.Document();
                        varDocData.Chave = pDocKey; //data ira de dentro dehandler, devido ao correlacinamento

                        // The link runs from this document's key to the referenced key and is
                        // saved before the referenced document itself is handled.
                        clsReturn varclsReturn = await varHandler.funcSaveDocLinkAsync(pDocument.Chave, varDocData.Chave);
                        if (varclsReturn.HasError) { varclsReturnFunc.AddRange(varclsReturn.Messages); }
                        #endregion

                        // The option carries this filial and the root key, plus the caller's NSU,
                        // channel, source and batch, so the referenced document is processed in
                        // the same context.
                        clsDocKeyOption varclsDocKeyOption = new clsDocKeyOption()
                        {
                            ParFilial = varFilialItem
                            ,
                            ParRootKey = pDocument.Chave
                            ,
                            ParDocData = varDocData
                            ,
                            ParNSUGov = pOptions.ParNSUGov
                            ,
                            ParChannel = pOptions.ParChannel
                            ,
                            ParDFeSource = pOptions.ParDFeSource
                            ,
                            ParBatchNum = pOptions.ParBatchNum
                        };

                        // Errors from the handler are appended, and the next filial is still
                        // processed.
                        clsReturn varclsSaveDocKeyReturn = await varHandler.funcSaveDocKeyAsync(varclsDocKeyOption);
                        if (varclsSaveDocKeyReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsSaveDocKeyReturn.Messages);
                        }
                    }
                }
            }
            catch (Exception ex)
            { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }
        #endregion Methods and Functions
    }
}
