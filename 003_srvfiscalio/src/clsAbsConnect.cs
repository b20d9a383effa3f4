/*
 * Base behaviour shared by connections to an external system: it decides which branches (Filial)
 * the connection serves, saves their external identifiers, and pushes fiscal data from an external
 * document model onto stored documents. Documents enter through funcProcessDocAsync or
 * funcProcessDocNumAsync, and both end in funcProcessDocListAsync. That method updates each
 * document and then calls funcRecycleAsync, funcConfirmDocOperationAsync and funcDFeExportAsync,
 * in that order. Progress pointers are kept as named parameters keyed by the external system ID.
 * Nearly every method reads varclsExtSyst and varclsTracer without null checks, so both must be
 * set first, and the document methods catch exceptions and gather them into clsReturn results.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using util.fiscal.io;
using srv.fiscal.io.Connect;
using NLog;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe Abstrata para qualquer tipo de conexão
    /// </summary>
    public abstract class clsAbsConnect : clsAbsXmlObject
    {
        #region Variaveis locais

        /// <summary>
        /// External system this connection serves. Its ID builds every pointer key, and its flag
        /// fields (DFeRecycle, DFeExport, DFeFilial, ForAllCompanies, NoAddExtId and others) turn
        /// the steps below on or off.
        /// </summary>
        protected ExtSyst varclsExtSyst;
        /// <summary>
        /// Creates the per-channel interfaces in funcRecycleAsync; this one instance is reused on
        /// every call.
        /// </summary>
        private readonly clsInterfaceFactory varclsInterfaceFactory = new clsInterfaceFactory();
        /// <summary>
        /// Receives every trace written here; like varclsExtSyst, it is used without a null check.
        /// </summary>
        protected clsTraceService varclsTracer;

        /// <summary>
        /// Parametros em Cache
        /// </summary>
        protected clsDataParameter varclsDataParameter = new clsDataParameter();

        /// <summary>
        /// Connection type label that LogSource puts into each trace entry.
        /// </summary>
        protected string _ConType = string.Empty;

        /// <summary>
        /// Channels of this external system, loaded on the first funcRecycleAsync call and then
        /// kept for the life of the instance. Channels added later are not read again by the same
        /// instance.
        /// </summary>
        private List<Channel> _clsChannelList = null;

        protected clsDataChannel _clsDataChannel = new clsDataChannel();
        protected clsDataDoc _clsDataDoc = new clsDataDoc();
        protected clsDataFilial _clsDataFilial = new clsDataFilial();
        private clsDataFilialExt _clsDataFilialExt = new clsDataFilialExt();
        protected clsDataExtSyst _clsDataExtSyst = new clsDataExtSyst();
        protected clsDataExtSystFilial _clsDataExtSystFilial = new clsDataExtSystFilial();
        protected clsDataEstado _clsDataEstado = new clsDataEstado();
        private clsDataConfig _clsDataConfig = new clsDataConfig();

        protected Channel varclsChannel = null;
        /// <summary>
        /// Level used by funcSetLog; the other traces in this class pass their level explicitly.
        /// </summary>
        protected NLog.LogLevel DefaultLogLevel = LogLevel.Info;
        /// <summary>
        /// Item data used by funcProcessDocNumAsync to keep only matches with a positive ISS base
        /// total.
        /// </summary>
        protected clsDataDocItem varclsDataDocItem = new clsDataDocItem();

        protected const int PERPAGE = 1000;
        protected const int UNDONE_POINTER_SAVE_INTERVAL = 20;
        #endregion

        #region Propriedades

        /// <summary>
        /// Source tag for trace entries; for example, _ConType "SQL" gives "Conexão via SQL".
        /// </summary>
        protected string LogSource
        {
            get
            {
                return "Conexão via " + _ConType;
            }
        }

        #endregion

        #region Interfaces

        /// <summary>
        /// Verificar se a conexão tem interface de busca de Filiais
        /// </summary>
        /// <returns></returns>
        public bool funcHasFilialSync()
        {
            return true;
        }

        /// <summary>
        /// Fixed capability answers that read no state; of this group, only funcHasFilialSync
        /// answers true.
        /// </summary>
        public bool funcHasInOutSync()
        {
            return false;
        }

        public bool funcHasNFeFieldName()
        {
            return false;
        }

        public bool funcHasCaseSensitiveCollation()
        {
            return false;
        }

        public bool funcHasCTeFieldName()
        {
            return false;
        }

        public bool funcHasTablePrefixName()
        {
            return false;
        }

        #endregion

        #region Filiais

        /// <summary>
        /// Salve uma Filial para conexões que usam inscrição estadual
        /// </summary>
        /// <param name="pclsFilial">Instância de uma Filial</param>
        /// <param name="pIsNew">Informar se é uma nova Filial</param>
        /// <param name="pObjKey">Objeto de Chave do Filial</param>
        /// <returns></returns>
        protected async Task<FilialView> funcSaveFilialExtByIEAsync(FilialView pclsFilial, bool pIsNew, string pObjKey)
        {
            // ObjType "IE" makes funcSaveFilialAsync always write this record to FilialExt and
            // clear the branch's ExtIdent, whatever the number of systems linked to the branch.
            FilialExt clsExt = new FilialExt()
            {
                Filial = pclsFilial.CNPJ,
                ObjType = "IE",
                ObjDesc = "Inscrição Estadual",
                ObjKey = pObjKey,
                ExtIdent = pclsFilial.ExtIdent,
                ExtSyst = varclsExtSyst.ID
            };

            pclsFilial = await funcSaveFilialAsync(pclsFilial, pIsNew, clsExt);

            return pclsFilial;
        }

        protected async Task<FilialView> funcSaveFilialExtByExtSystAsync(FilialView pclsFilial, bool pIsNew)
        {
            // ObjType "Connect" is keyed by the external system ID. Unlike the IE variant, this
            // record is written to FilialExt only when funcSaveFilialAsync counts more than one
            // system for the branch.
            FilialExt clsExt = new FilialExt() { Filial = pclsFilial.CNPJ, ObjType = "Connect", ObjKey = varclsExtSyst.ID, ObjDesc = varclsExtSyst.Name, ExtIdent = pclsFilial.ExtIdent, ExtSyst = varclsExtSyst.ID };
            pclsFilial = await funcSaveFilialAsync(pclsFilial, pIsNew, clsExt);

            return pclsFilial;
        }

        /// <summary>
        /// The condition that leaves out rows whose column is empty or NULL. Oracle takes '' as NULL,
        /// so there only the NULL test is written.
        /// </summary>
        protected static string funcGetSqlNotEmpty(string pDbaType, string pColumn)
        {
            // Example: non-Oracle with column CNPJ gives " AND CNPJ <> '' AND CNPJ IS NOT NULL ".
            // The leading " AND " means the text is meant to be appended to an existing WHERE
            // clause.
            return clsFunction.IsEqual(pDbaType, "ORACLE") ? $" AND {pColumn} IS NOT NULL " : $" AND {pColumn} <> '' AND {pColumn} IS NOT NULL ";
        }

        /// <summary>
        /// Shortcut for traces at DefaultLogLevel; every entry is tagged with funcSetLog as the
        /// method name, whoever the caller is.
        /// </summary>
        protected void funcSetLog(string message)
        {
            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, message, "funcSetLog");
        }

        /// <summary>
        /// Creates a document key record for pDocKey when its issuer identifier maps to a known
        /// branch and an XML interface exists for the key. A result with neither an error nor
        /// ActionDone means one of those lookups came back empty. ActionDone is set only when the
        /// interface saved the key without error.
        /// </summary>
        protected async Task<clsReturn> funcTryAddDocKeyAsync(string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varDCnpj = clsFunction.funcGetDFeIdent(pDocKey);
                if (clsFunction.IsEmpty(varDCnpj))
                {
                    return varclsReturnFunc;
                }

                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varDCnpj, false);
                if (varclsFilial == null)
                {
                    return varclsReturnFunc;
                }

                Configuration varConf = await new clsDataConfig().funcGetItemByKeyAsync("", true);
                // The factory chooses the document interface from the key itself. A key it does
                // not recognise gives null, and the method ends there without an error.
                intXmlObject varclsInterface = new clsXmlFactory().funcGetClassByKey(varConf, pDocKey, false);
                if (varclsInterface == null)
                {
                    return varclsReturnFunc;
                }

                //Criar o DocKey
                Document varDocData = _clsDataDoc.funcGetDocFromKey(varclsFilial.CNPJ, pDocKey);
                clsDocKeyOption varclsOptions = new clsDocKeyOption()
                {
                    ParFilial = varclsFilial,
                    ParRootKey = pDocKey,
                    ParDocData = varDocData,
                    ParDFeSource = varclsExtSyst.SysType
                };

                // The interface's result replaces the local one, so its errors and values are what
                // the caller receives.
                varclsReturnFunc = await varclsInterface.funcSaveDocKeyAsync(varclsOptions);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddException(Ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Faz a leitura das Filiais Válidas para essa conexão
        /// </summary>
        /// <param name="pclsFilial">Instância de uma Filial que altera o comportamento</param>
        /// <returns></returns>
        protected async Task<List<FilialView>> funcGetFilialListAsync(FilialView pclsFilial = null)
        {
            // The result can hold several entries for one branch, one per FilialExt identifier.
            // Branches with no identifier at all are left out.
            List<FilialView> varFilialList = new List<FilialView>();

            List<FilialView> varFilialListAll = new List<FilialView>();
            if (pclsFilial == null)
            {
                // Without an argument, every stored branch is considered.
                varFilialListAll = await _clsDataFilial.funcGetListAsync(true, true);
            }
            else
            {
                varFilialListAll.Add(pclsFilial);
            }

            foreach (FilialView varclsItem in varFilialListAll)
            {
                // Branches that are not open are skipped before any other check.
                if (!varclsItem.funcIsOpen())
                {
                    continue;
                }

                //Observar se essa Filial pertence ao sistema para o caso de não ser todo para todos
                if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                {
                    // When the system does not serve all companies, a missing link row for this
                    // system and branch drops the branch.
                    ExtSystFilial varclsExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varclsItem.CNPJ);
                    if (varclsExtSystFilial == null)
                    {
                        continue;
                    }
                }

                bool varInserted = false;

                //Verificar no FilialExt se existe identificado para esse sistema nessa Filial
                List<FilialExt> varclsFilialExtList = await _clsDataFilialExt.funcGetListByFilialAsync(varclsItem.CNPJ, varclsExtSyst.ID);
                // Example: FilialExt rows with ExtIdent "10" and "20" give two entries for the
                // same branch, each a GetClone result carrying one of those values. Rows with an
                // empty ExtIdent add nothing.
                foreach (FilialExt varclsFilialExt in varclsFilialExtList)
                {
                    FilialView varclsFilialEx = varclsItem.GetClone();
                    if (!clsFunction.IsEmpty(varclsFilialExt.ExtIdent))
                    {
                        varclsFilialEx.ExtIdent = varclsFilialExt.ExtIdent;
                        varFilialList.Add(varclsFilialEx);
                        varInserted = true;
                    }
                }

                //Este caso é de versão antiga antes de existir FilialExt
                if (!varInserted && !clsFunction.IsEmpty(varclsItem.ExtIdent))
                {
                    // Reached only when no FilialExt row supplied an identifier, so the branch's
                    // own ExtIdent is used instead.
                    varFilialList.Add(varclsItem.GetClone());
                }
            }

            return varFilialList;
        }

        /// <summary>
        /// Decides where the external identifier is stored, builds the display name, and then
        /// either updates or inserts the branch.
        /// </summary>
        private async Task<FilialView> funcSaveFilialAsync(FilialView pclsFilial, bool pIsNew, FilialExt pclsExt)
        {
            //Validar se a Filial já não está cadastrada como outro número de ExtIdent
            long varChannelCount = (await _clsDataExtSyst.funcGetListAsync()).LongCount(r => !clsFunction.IsEmpty(r.ForAllCompanies));
            List<ExtSystFilial> varExtSystList = await _clsDataExtSystFilial.funcGetListByFilialAsync(pclsFilial.CNPJ);
            varChannelCount += varExtSystList.Count();

            // Once the identifier is stored in FilialExt, the branch's own ExtIdent is cleared, so
            // the naming step below takes the funcGetFilialName path.
            if (varChannelCount > 1 || clsFunction.IsEqual(pclsExt.ObjType, "IE"))
            {
                await _clsDataFilialExt.funcSyncAsync(pclsExt);
                pclsFilial.ExtIdent = string.Empty;
            }

            //Identificar qual Filial é
            if (!clsFunction.IsEmpty(pclsFilial.ExtIdent) && clsFunction.IsEmpty(varclsExtSyst.NoAddExtId))
            {
                // Example: ExtIdent "7" with Nome "Loja" gives "0007 : Loja". PadLeft never
                // shortens, so "12345" keeps all five digits.
                pclsFilial.Nome = pclsFilial.ExtIdent.PadLeft(4, '0') + " : " + pclsFilial.Nome;
            }
            else
            {
                pclsFilial.Nome = clsFunction.funcGetFilialName(pclsFilial.CNPJ, pclsFilial.Nome);
            }

            // For an existing branch that is found in storage, the stored name overrides the one
            // just built, so the prefix above only lasts for new branches.
            if (!pIsNew)
            {
                //Se já existir precisa preservar o nome para não dar erro no registro
                FilialView varclsFilialBase = await _clsDataFilial.funcGetItemByKeyAsync(pclsFilial.CNPJ, false);
                if (varclsFilialBase != null)
                {
                    pclsFilial.Nome = varclsFilialBase.Nome;
                }

                await _clsDataFilial.funcUpdateAsync(pclsFilial, true);
            }
            else
            {
                //Apenas quando ativado, cria a Filial na base de dados
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeFilial))
                {
                    await _clsDataFilial.funcInsertAsync(pclsFilial);
                    await clsSrvGeral.funcSetFilialConfigAsync(pclsFilial, pIsNew, true);
                }
            }

            return pclsFilial;
        }

        #endregion

        #region Recycle

        /// <summary>
        /// Hands the document to every channel interface of this system. Errors from one channel
        /// are kept and the loop goes on, but an exception stops the remaining channels.
        /// </summary>
        protected async Task<clsReturn> funcRecycleAsync(Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Returning here skips both the Begin and the End traces, because the End trace is
                // reached only after the try block finishes or catches.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeRecycle))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Begin Of Recycle Process", "funcRecycleAsync");

                Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                if (_clsChannelList == null)
                {
                    _clsChannelList = await _clsDataChannel.funcGetListByConnectAsync(varclsExtSyst.ID);
                }

                foreach (Channel varclsChannelItem in _clsChannelList)
                {
                    intInterfaceType varclsInterface = varclsInterfaceFactory.funcGetClass(varclsConfig, varclsChannelItem, varclsTracer);
                    // Channels for which the factory has no interface are skipped without any
                    // trace.
                    if (varclsInterface != null)
                    {
                        clsReturn varclsReturnTask = await varclsInterface.funcRecycleAsync(pclsDoc);

                        if (varclsReturnTask.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTask);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddException(Ex);
            }

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> End Of Recycle Process", "funcRecycleAsync");
            return varclsReturnFunc;
        }

        /// <summary>
        /// Only errors from funcTaskInterfaceDocAsync are copied into the result; its other values
        /// and ActionDone are not passed on.
        /// </summary>
        protected async Task<clsReturn> funcDFeExportAsync(FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // As in funcRecycleAsync, a disabled flag returns before either trace is written.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeExport))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Begin Of Export Document Process", "funcDFeExportAsync");

                clsReturn varclsReturnTask = await funcTaskInterfaceDocAsync(pclsFilial, pclsDoc, null);
                if (varclsReturnTask.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTask);
                }
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddException(Ex);
            }

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> End Of Export Document Process", "funcDFeExportAsync");
            return varclsReturnFunc;
        }

        #endregion

        #region Documents

        /// <summary>
        /// Finds the stored document for the branch and key, and tries to create it through
        /// clsSrvGeral when it is missing. The document is returned as the "Document" value. When
        /// it can be neither found nor created, the result has no such value and, unless the add
        /// step failed, no error.
        /// </summary>
        protected async Task<clsReturn> funcGetDocAsync(FilialView pclsFilial, ExtDocModel pModel)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Get Document " + pclsFilial.CNPJ + "/" + pModel.Chave, "funcGetDocAsync");

                //Verificar se o Documento existe na base
                Document varclsDoc = await _clsDataDoc.funcGetItemByKeyAsync(pclsFilial.CNPJ, pModel.Chave);
                if (varclsDoc == null)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> If Not Found try to Add Document in Database", "funcGetDocAsync");

                    clsReturn varclsReturnTask = await clsSrvGeral.funcTryAddDocKeyAsync(pclsFilial.CNPJ, pModel.Chave, varclsExtSyst.SysType);
                    if (varclsReturnTask.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTask);
                    }

                    // The document is read again only after ActionDone. Errors from the add step
                    // are kept even if a document is found afterwards.
                    if (varclsReturnTask.ActionDone)
                    {
                        varclsDoc = await _clsDataDoc.funcGetItemByKeyAsync(pclsFilial.CNPJ, pModel.Chave);
                    }
                }

                if (varclsDoc != null)
                {
                    varclsReturnFunc.AddValue("Document", varclsDoc);
                }
                else
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Document not found", "funcGetDocAsync");
                }
            }
            catch (Exception exData)
            {
                varclsReturnFunc.AddException(exData);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes one document, fetching it by pModel.Chave when pclsDoc is null.
        /// </summary>
        protected async Task<clsReturn> funcProcessDocAsync(FilialView pclsFilial, ExtDocModel pModel, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Document varclsDoc = pclsDoc;

                if (varclsDoc == null)
                {
                    varclsReturnFunc = await funcGetDocAsync(pclsFilial, pModel);

                    varclsDoc = varclsReturnFunc.GetObject<Document>("Document");
                }

                // This check matters only when the lookup ran; a supplied document leaves the
                // result empty at this point.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                if (varclsDoc == null)
                {
                    // A missing document returns the lookup result, which in that case carries no
                    // error unless the add step failed.
                    return varclsReturnFunc;
                }

                List<Document> varclsDocList = new List<Document>() { varclsDoc };

                // The list result replaces the lookup result, so the "Document" value is not in
                // what the caller receives.
                varclsReturnFunc = await funcProcessDocListAsync(pclsFilial, pModel, varclsDocList);
            }
            catch (Exception exData)
            {
                varclsReturnFunc.AddException(exData);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Works like funcProcessDocAsync, but without a supplied document it searches by fiscal
        /// number, issuer, amounts and emission date, and that search can match several documents.
        /// </summary>
        protected async Task<clsReturn> funcProcessDocNumAsync(FilialView pclsFilial, ExtDocModel pModel, Document pclsDoc, string InOutDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                List<Document> varclsDocList = new List<Document>();

                //Verificar se o Documento existe na base
                if (pclsDoc != null)
                {
                    varclsDocList.Add(pclsDoc);
                }

                if (varclsDocList.Count <= 0)
                {
                    varclsDocList = await _clsDataDoc.funcGetListByExtDocModelFieldsAsync(pModel.DcNumFisc, "95", pModel.CnpjEmit, pModel.Valor, pModel.DtEmi, pModel.ValorLiq, InOutDoc);
                    // With InOutDoc set, each match must also have items whose total for
                    // pModel.vlBaseISS is above zero; the other matches are dropped.
                    if (!clsFunction.IsEmpty(InOutDoc) && varclsDocList.Count > 0)
                    {
                        List<Document> varDocNewList = new List<Document>();
                        foreach (Document varItem in varclsDocList)
                        {
                            long totalByISSBase = await varclsDataDocItem.funcGetTotalByISSBase(varItem.Chave, "0001", pModel.vlBaseISS);
                            if (totalByISSBase > 0)
                            {
                                varDocNewList.Add(varItem);
                            }
                        }
                        varclsDocList = varDocNewList;
                    }
                }

                // Finding no match is not an error; the result simply stays empty.
                if (varclsDocList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Sincronize Document Data", "funcProcessDocNumAsync");

                varclsReturnFunc = await funcProcessDocListAsync(pclsFilial, pModel, varclsDocList);
            }
            catch (Exception exData)
            {
                varclsReturnFunc.AddException(exData);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// For each document, this sets the buffer, copies the fiscal fields from pModel, updates,
        /// and then runs recycle, operation confirm and export. Errors from any step are gathered
        /// and the loop goes on, but an exception stops all the remaining documents.
        /// </summary>
        private async Task<clsReturn> funcProcessDocListAsync(FilialView pclsFilial, ExtDocModel pModel, List<Document> pclsDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (Document varclsDoc in pclsDocList)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Sincronize Document Data " + varclsDoc.Filial + "/" + varclsDoc.Chave, "funcProcessDocListAsync");

                    // The buffer (a copy) is set before the fields change, so the update writes
                    // the fields that changed.
                    _clsDataDoc.funcSetBuffer(varclsDoc);

                    // These four fields always come from pModel, overwriting whatever the document
                    // held before.
                    varclsDoc.DcNumFisc = clsFunction.funcGetValue(pModel.DcNumFisc, "");
                    varclsDoc.DtRegFisc = clsFunction.funcGetValue(pModel.DtRegFisc, "");
                    varclsDoc.DtEntFisc = clsFunction.funcGetValue(pModel.DtEntFisc, "");
                    varclsDoc.UsRegFisc = clsFunction.funcGetValue(pModel.UsRegFisc, "");
                    // Emission date is filled only for documents without XML that have no date
                    // yet, so dates taken from XML are kept.
                    if (clsFunction.IsEmpty(varclsDoc.HasXml) && clsFunction.IsEmpty(varclsDoc.DtEmi))
                    {
                        varclsDoc.DtEmi = clsFunction.funcGetValue(pModel.DtEmi, "");
                    }

                    await _clsDataDoc.funcUpdateAsync(varclsDoc);

                    // The later steps receive the same object that was just updated.
                    clsReturn varclsReturnRecycle = await funcRecycleAsync(varclsDoc);

                    if (varclsReturnRecycle.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnRecycle);
                    }

                    clsReturn varclsReturnConfirm = await funcConfirmDocOperationAsync(pclsFilial, varclsDoc);
                    if (varclsReturnConfirm.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnConfirm);
                    }

                    //Exportar Documento e Eventos
                    clsReturn varclsReturnFuncExp = await funcDFeExportAsync(pclsFilial, varclsDoc);
                    if (varclsReturnFuncExp.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnFuncExp);
                    }
                }
            }
            catch (Exception exData)
            {
                varclsReturnFunc.AddException(exData);
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Schedules an operation-confirm task only when clsSrvGeral.funcIsToManifest accepts the
        /// document under this system's DFeOperationConfirm setting.
        /// </summary>
        protected async Task<clsReturn> funcConfirmDocOperationAsync(FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsTaskScheduler varclsTask = new clsTaskScheduler();
            try
            {
                if (!clsSrvGeral.funcIsToManifest(pclsDoc, varclsExtSyst.DFeOperationConfirm))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Begin Of Operation Confirm Process", "funcConfirmDocOperationAsync");

                // The delay is DFeRunConfirmAfterHours converted from text to an integer; the
                // other arguments are passed through as given.
                clsReturn varclsReturn = await varclsTask.funcAddTaskToConfirmOperationAsync(pclsFilial, pclsDoc.Chave, varclsExtSyst.ID, string.Empty, clsFunction.funcConvStrToInt(varclsExtSyst.DFeRunConfirmAfterHours), 144);

                if (varclsReturn.HasError)
                {
                    varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "--> Erro ao criar tarefa " + varclsReturn.funcGetAllMessageResult(true), "funcConfirmDocOperationAsync");
                    varclsReturnFunc.AddRange(varclsReturn);
                }
            }
            catch (Exception ex)
            {
                // The exception is traced at Info level, not Error, and is also kept in the
                // result.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Excessão: " + ex.Message + ". " + ex.StackTrace, "funcConfirmDocOperationAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                // Because it sits in finally, the End trace is written even when no confirmation
                // was needed, whereas the Begin trace is not.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> End Of Operation Confirm Process", "funcConfirmDocOperationAsync");
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Pointer

        /// <summary>
        /// Each pointer key joins the system ID with a fixed suffix; for example, ID "3" gives
        /// "EXTSYS-3-POINTER-COMPANIES". The getter and setter must build the same string.
        /// </summary>
        public async Task<string> funcGetFilialPointerAsync()
        {
            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-COMPANIES";
            return await varclsDataParameter.funcGetAsync(varParSeek, false, true, false);
        }

        public async Task<bool> funcSetFilialPointerAsync(string pPointer)
        {
            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-COMPANIES";
            await varclsDataParameter.funcSetAsync(varParSeek, pPointer, true, false);
            return true;
        }

        public async Task<string> funcGetDFePointerAsync(string pTable)
        {
            // Upper-casing makes the key independent of the case of the table name. Example: ID
            // "3" with "nfe" reads "EXTSYS-3-POINTER-DOC-TABLE-NFE".
            string varTable = pTable.ToUpper();

            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-DOC-TABLE-" + varTable;
            return await varclsDataParameter.funcGetAsync(varParSeek, false, true, false);
        }

        
        /// <summary>
        /// Counts processed records and saves varPointerStr about every 100 calls. The caller must
        /// pass the returned value back in as varCounter on the next call.
        /// </summary>
        public async Task<int> funcCheckRecordPoint(FilialView pclsFilial, int varCounter, string varPointerStr, string pTable, Document pclsDoc)
        {
            string varTable = pTable.ToUpper();
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Check Record Pointer Pointer", "funcCheckRecordPoint");
            //Guarda o ponteiro a cada parcial para que, se estourar o processo, continue exatamente o que não foi baixado de forma segura
            if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
            {
                // A supplied document skips both the save and the reset, so the counter keeps
                // rising past 100.
                if (pclsDoc == null)
                {
                    // The table part saved here is CNPJ + "-" + table, so reading it back needs
                    // funcGetDFePointerAsync called with that same joined text; for example,
                    // branch "AB" with table "nfe" is stored under the key ending
                    // "-POINTER-DOC-TABLE-AB-NFE".
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + varTable, varPointerStr);
                    varCounter = 0;
                }
            }

            // Example: 99 returns 100. 100 with a pointer and no document saves, resets to 0 and
            // returns 1. 100 with an empty pointer returns 101.
            varCounter = varCounter + 1;

            return varCounter;
        }

        /// <summary>
        /// Returns true once the parameter write has completed without throwing.
        /// </summary>
        public async Task<bool> funcSetDFePointerAsync(string pTable, string pPointer)
        {
            string varTable = pTable.ToUpper();

            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-DOC-TABLE-" + varTable;
            await varclsDataParameter.funcSetAsync(varParSeek, pPointer, true, false);
            return true;
        }

        public async Task<string> funcGetDFeInPointerAsync()
        {
            // The inbound and outbound pointers are not split by branch or table; each system has
            // one value for each direction.
            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-DOC-INBOUND";
            return await varclsDataParameter.funcGetAsync(varParSeek, false, true, false);
        }

        public async Task<bool> funcSetDFeInPointerAsync(string pPointer)
        {
            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-DOC-INBOUND";
            await varclsDataParameter.funcSetAsync(varParSeek, pPointer, true, false);
            return true;
        }

        public async Task<string> funcGetDFeOutPointerAsync()
        {
            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-DOC-OUTBOUND";
            return await varclsDataParameter.funcGetAsync(varParSeek, false, true, false);
        }

        public async Task<bool> funcSetDFeOutPointerAsync(string pPointer)
        {
            string varParSeek = "EXTSYS-" + varclsExtSyst.ID + "-POINTER-DOC-OUTBOUND";
            await varclsDataParameter.funcSetAsync(varParSeek, pPointer, true, false);
            return true;
        }

        #endregion

        #region Task

        /// <summary>
        /// Only traces the collected messages at Error level; the result is left unchanged and
        /// nothing is thrown.
        /// </summary>
        public void FuncCheckHasError(clsReturn varclsReturnFunc)
        {
            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Erro " + varMessage, "FuncCheckHasError");
            }
        }

        #endregion
    }
}
