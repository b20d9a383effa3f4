/*
 * Turns a CTe event summary XML (resEvento) into a stored event record, tied to every registered
 * branch it concerns. funcSaveXmlObjAsync calls funcReadHeaderAsync, which reads the header tags
 * into an Event and builds the branch list from the event author, the branches already holding the
 * referenced document and the identifier in the access key. funcReadHeaderAsync then asks
 * funcHandleDocKeyAsync to link and save that document key per branch. funcSaveXmlObjAsync then
 * checks scope, compares with any stored event, inserts or updates it, analyses the main document
 * and runs the per-branch status, file and interface steps. Results travel back in a clsReturn
 * under keys such as "ProcType", "NSU", "Object" and the inbound/outbound counters.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe utilizada para processar os resumos de eventos do CTe
    /// </summary>
    public class clsXMLCTeRsEvt : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Data access for configuration, used only to load the configuration when the constructor
        /// received null.
        /// </summary>
        private data.fiscal.io.clsDataConfig clsDataConfig = new data.fiscal.io.clsDataConfig();
        /// <summary>
        /// Construtor padrão da classe
        /// </summary>
        /// <param name="pclsConfig">Objeto com as configurações do sistema</param>
        /// <param name="pReload">Indica se é uma ação de reload para sobreescrever os dados existentes independe do status do CTe</param>
        public clsXMLCTeRsEvt(data.fiscal.io.Configuration pclsConfig, bool pReload)
        {
            // Both values go into inherited fields that every method here reads; _Reload switches
            // off source stamping, file saving and interface tasks during saving.
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Método responsável pelo download e gravação das informações contidas no arquvo de XML que ainda não foi baixado e lido
        /// </summary>
        /// <param name="pOptions">Objeto com as opções para salvar a chave do documento</param>
        /// <returns>Indica se os dados foram salvos com os parâmetros informados</returns>
        public async Task<util.fiscal.io.clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            // varNewRecord selects insert or update later; varReturnedSaved makes the counter and
            // object values be added only once, even when several branches are processed.
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            bool varNewRecord = false;
            bool varReturnedSaved = false;
            var varclsDataEvent = new clsDataEvent();
            try
            {
                // Configuration is loaded before reading the header because funcReadHeaderAsync
                // passes _clsConfig to the branch lookup and the handler factory.
                if (_clsConfig == null) { _clsConfig = await clsDataConfig.funcGetItemByKeyAsync("", true); }
                // CAPTURA OS METADADOS DO CTE PARA GRAVAÇÃO NA TABELA DE LEITURA DO XML
                clsReturn varFuncReturn = await funcReadHeaderAsync(pOptions);
                if (varFuncReturn.HasError) { return varFuncReturn; }
                // The header and the branch list are added together by funcReadHeaderAsync, so a
                // missing list means the lookup found no registered branch and the header was
                // never returned.
                Event varEventHeader = varFuncReturn.GetObject("Object") as Event;
                List<FilialView> varclsFilialList = varFuncReturn.GetObject("ObjFilialList") as List<FilialView>;
                // A null list is reported as a warning with enWithoutLink, not as an error, so the
                // caller can move on to the next document.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    varclsReturnFunc.AddMessage(new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.", null, ""));
                    return varclsReturnFunc;
                }
                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    varclsReturnFunc.AddMessage(new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, ""));
                    return varclsReturnFunc;
                }
                // Configuration must be present here because its UserEmail is copied onto the
                // event; a null UserEmail becomes an empty string.
                if (_clsConfig == null) { _clsConfig = await clsDataConfig.funcGetItemByKeyAsync("", true); }
                varEventHeader.Email = clsFunction.funcGetValue(_clsConfig.UserEmail, "");
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;

                // Events rejected by this check still echo the government NSU, when one was given,
                // so the caller can advance its NSU position while marking the event
                // enOutOfEscope.
                if (!await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader))
                {
                    if (!string.IsNullOrEmpty(pOptions.ParNSUGov)) { varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov)); }
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // The stored event is looked up using the new header as the key; a miss means the
                // event will be inserted.
                Event varclsEvent = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);
                if (varclsEvent == null) { varNewRecord = true; }
                else
                {
                    // funcIsEvtToReplace decides, with the reload flag, whether the incoming event
                    // replaces the stored one; if not, nothing is written and the result is
                    // enXmlLoaded.
                    bool varEvtIsNewerThanStored = funcIsEvtToReplace(varclsEvent, varEventHeader, _Reload);
                    if (!varEvtIsNewerThanStored)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }
                    else
                        varEventHeader = funcSetEvtData(varclsEvent, varEventHeader, varEvtIsNewerThanStored);
                }

                // On reload the existing XML source and load date/time are kept; otherwise they
                // are stamped with the source and the current date (dotted year.month.day) and
                // 24-hour time.
                if (!_Reload) { varEventHeader.XmlSource = pOptions.ParDFeSource; varEventHeader.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd"); varEventHeader.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss"); }
                if (varNewRecord) { await varclsDataEvent.funcInsertAsync(varEventHeader); }
                else { await varclsDataEvent.funcUpdateAsync(varEventHeader); }
                // Errors from the document analysis are collected but do not stop the event from
                // being processed for each branch.
                clsReturn varFuncReturn2 = await funcAnalizeMainDocumentAsync(varEventHeader, pOptions);
                if (varFuncReturn2.HasError) { varclsReturnFunc.AddRange(varFuncReturn2); }
                // These three flags from the analysis are passed unchanged to the interface task
                // of every branch.
                bool varDocIsValid = varFuncReturn2.GetObject<bool>("DocIsValid");
                bool varDocIsApproved = varFuncReturn2.GetObject<bool>("DocIsApproved");
                bool varDocHasXML = varFuncReturn2.GetObject<bool>("DocHasXML");

                // The event status is saved for every branch, even on reload; the binary XML file
                // and the interface task are skipped on reload.
                foreach (var varFilialItem in varclsFilialList)
                {
                    await funcSaveEvtStatusAsync(varFilialItem, varEventHeader);
                    if (!_Reload)
                        await funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);

                    if (!_Reload)
                    {
                        var varFuncTask = await funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved, null);
                        if (varFuncTask.HasError) { varclsReturnFunc.AddRange(varFuncTask); }
                    }

                    // Only the first branch in the list decides the counter: if the access key
                    // contains its CNPJ, the CTe is counted as outbound, otherwise as inbound.
                    if (!varReturnedSaved)
                    {
                        if (varEventHeader.Chave.Contains(varFilialItem.CNPJ)) { varclsReturnFunc.AddValue(new clsValue("CTeEventOut", "1")); }
                        else { varclsReturnFunc.AddValue(new clsValue("CTeEventInb", "1")); }
                        // The saved event is returned to the caller only when the options ask for
                        // it.
                        if (pOptions.ParRetObject) { varclsReturnFunc.AddValue(new clsValue("Object", varEventHeader)); }
                        varReturnedSaved = true;
                    }
                }

                // NÃO SALVOU NAS FILIAS ENVOLVIDAS NO EVENTO OU DOCUMENTO PASSA PARA O PRÓXIMO
                if (!varReturnedSaved) { return varclsReturnFunc; }

                // The NSU is echoed only after at least one branch was processed, which happens
                // whenever the list reached the loop non-empty.
                if (!string.IsNullOrEmpty(pOptions.ParNSUGov)) { varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov)); }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Extrai as principais informações do xml de resumo de evento do CTe
        /// </summary>
        /// <param name="pOptions">Parâmetros de geração do objeto</param>
        /// <returns></returns>
        private async Task<util.fiscal.io.clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varData = string.Empty;
                Event varDocument = new Event();
                // The access key is read from chCTe under resEvento and is later used to find
                // stored documents, the issuer identifier and the document handler.
                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "chCTe", clsXmlHelper.enReturn.enValueNode);
                varDocument.NSUGov = pOptions.ParNSUGov;

                // IDENTIFICAÇÃO DA FONTE
                string varSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                // Status date and time are stamped only when the source, uppercased, equals SEFAZ;
                // other sources leave them unset.
                if (clsFunction.IsEqual(varSource, "SEFAZ", true)) { varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd"); varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss"); }

                // A PARTIR DESTE PONTO, BUSCA AS TAGS OBRIGATÓRIAS DO CABEÇALHO
                varDocument.tpEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpEvento", clsXmlHelper.enReturn.enValueNode);
                varDocument.nSeqEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nSeqEvento", clsXmlHelper.enReturn.enValueNode);
                // dhEvento holds date and time in one value, split by the helper into DtEmi and
                // HrEmi; dhRecbto below is split into DtAut and HrAut the same way.
                varData = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhEvento", clsXmlHelper.enReturn.enValueNode);
                varDocument.DtEmi = _clsHelper.funcGetData(varData);
                varDocument.HrEmi = _clsHelper.funcGetHora(varData);
                varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "xEvento", clsXmlHelper.enReturn.enValueNode);
                // xJust and xObs are read with no parent element name, unlike the other tags,
                // which are read under resEvento.
                varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xJust", clsXmlHelper.enReturn.enValueNode);
                varDocument.xObs = _clsHelper.Get(pOptions.ParXmlObject, "", "xObs", clsXmlHelper.enReturn.enValueNode);
                varData = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhRecbto", clsXmlHelper.enReturn.enValueNode);
                varDocument.DtAut = _clsHelper.funcGetData(varData);
                varDocument.HrAut = _clsHelper.funcGetHora(varData);
                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nProt", clsXmlHelper.enReturn.enValueNode);
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cStat", clsXmlHelper.enReturn.enValueNode);
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "xMotivo", clsXmlHelper.enReturn.enValueNode);
                varDocument.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ", clsXmlHelper.enReturn.enValueNode);
                varDocument.cOrgao = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cOrgao", clsXmlHelper.enReturn.enValueNode);
                varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "resEvento", "versao");
                varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpAmb", clsXmlHelper.enReturn.enValueNode);
                // When tpAmb is missing under resEvento, it is read again with no parent element
                // name.
                if (clsFunction.IsEmpty(varDocument.tpAmb)) { varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb", clsXmlHelper.enReturn.enValueNode); }
                // The event author is taken from CNPJ, falling back to CPF when the CNPJ tag is
                // empty.
                string varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ", clsXmlHelper.enReturn.enValueNode);
                if (string.IsNullOrEmpty(varCnpjCpf)) { varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CPF", clsXmlHelper.enReturn.enValueNode); }

                // Candidate identifiers for branch lookup: the event author, the branch of each
                // stored document with this key, and the identifier the key carries. Duplicates
                // are not removed here.
                List<string> varPartIdentList = new List<string>();
                varPartIdentList.Add(varCnpjCpf);
                List<Document> varDocList = await funcGetDocListAsync(varDocument.Chave);
                foreach (var varDocItem in varDocList) { varPartIdentList.Add(varDocItem.Filial); }
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList, "");
                // A null or empty branch list returns without the "Object" and "ObjFilialList"
                // values, which funcSaveXmlObjAsync reports as enWithoutLink.
                if (varclsFilialList == null) { return varclsReturnFunc; }
                if (varclsFilialList.Count == 0) { return varclsReturnFunc; }

                // The author identifier is passed on only for event type 610110; for every other
                // type it is blanked first.
                if (!varDocument.tpEvento.Equals("610110")) { varCnpjCpf = string.Empty; }
                var varclsClassReturn = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument.Chave, varCnpjCpf);
                // Only the messages of the linking step are copied; the header and branch list are
                // still added below.
                if (varclsClassReturn.HasError) { varclsReturnFunc.AddRange(varclsClassReturn.Messages); }
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Cria o link do evento com o cte caso o mesmo exista dentro do sistema
        /// </summary>
        /// <param name="pOptions">Parâmetros de geração do objeto</param>
        /// <param name="pclsFilialList">Lista de filiais envolvidas no evento</param>
        /// <param name="pDocKey">Chave de acesso do CTe</param>
        /// <param name="pCnpjCpf">CNPJ/CPF do interessado do evento</param>
        /// <returns></returns>
        private async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions,
                                                            List<FilialView> pclsFilialList,
                                                            string pDocKey,
                                                            string pCnpjCpf)
        {
            // Nothing is linked when there are no branches or no access key; an empty return is
            // given back.
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                if (pclsFilialList == null) { return varclsReturnFunc; }
                if (pclsFilialList.Count == 0) { return varclsReturnFunc; }
                if (string.IsNullOrEmpty(pDocKey)) { return varclsReturnFunc; }
                foreach (data.fiscal.io.FilialView varFilialItem in pclsFilialList)
                {
                    // A handler is chosen from the access key for each branch; if none matches,
                    // the method returns at once and the remaining branches are skipped.
                    clsXmlFactory varclsXmlFactory = new clsXmlFactory();
                    intXmlObject varHandler = varclsXmlFactory.funcGetClassByKey(_clsConfig, pDocKey, _Reload);
                    if (varHandler == null) { return varclsReturnFunc; }
                    // The document data carries only the key and HasEvent "X", marking that the
                    // document has an event.
                    data.fiscal.io.Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.HasEvent = "X";

                    // The link is saved with the same access key passed as both arguments.
                    clsReturn varFuncReturn = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);
                    if (varFuncReturn.HasError) { varclsReturnFunc.AddRange(varFuncReturn.Messages); }
                    // Options are built per branch so the handler saves the document key for that
                    // branch, with the NSU, channel, source and batch number of the event.
                    clsDocKeyOption varOptions = new clsDocKeyOption
                    {
                        ParFilial = varFilialItem,
                        ParRootKey = pDocKey,
                        ParDocData = varDocData,
                        ParNSUGov = pOptions.ParNSUGov,
                        ParChannel = pOptions.ParChannel,
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };
                    clsReturn varReturn = await varHandler.funcSaveDocKeyAsync(varOptions);
                    if (varReturn.HasError) { varclsReturnFunc.AddRange(varReturn.Messages); }
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }
    }

    /// <summary>
    /// Objeto que contém os parametros do evento
    /// </summary>
    public class EventStatusProcessEventArgs : EventArgs
    {
        /// <summary>
        /// Filial em processamento
        /// </summary>
        public data.fiscal.io.FilialView ScanFilial { get; set; }

        /// <summary>
        /// Tipo da varredura
        /// </summary>
        public string ScanType { get; set; }

        /// <summary>
        /// Indica se o progresso é calculado por data
        /// </summary>
        public bool DatePercent { get; set; }

        /// <summary>
        /// Retorno da varredura
        /// </summary>
        public util.fiscal.io.clsReturn ScanReturn { get; set; }

        /// <summary>
        /// Primeiro NSU
        /// </summary>
        public long NSU_FirstOne { get; set; }

        /// <summary>
        /// Último NSU carregado
        /// </summary>
        public long NSU_LastLoad { get; set; }

        /// <summary>
        /// Maior NSU disponível no governo
        /// </summary>
        public long NSU_MaxInGov { get; set; }

        /// <summary>
        /// Número de série do SAT
        /// </summary>
        public string CFe_SatSerial { get; set; }

        /// <summary>
        /// Data do primeiro documento
        /// </summary>
        public DateTime DFe_FirstOne { get; set; }

        /// <summary>
        /// Data do último documento carregado
        /// </summary>
        public DateTime DFe_LastLoad { get; set; }

        /// <summary>
        /// Maior data disponível no governo
        /// </summary>
        public DateTime DFe_MaxInGov { get; set; }

        /// <summary>
        /// Ação da tarefa em processamento
        /// </summary>
        public data.fiscal.io.TaskAction ScanTaskAction { get; set; }

        /// <summary>
        /// Indica se o evento atual está no inicio do processamento
        /// </summary>
        public bool Starting { get; set; }

        /// <summary>
        /// Indica a data de termino da tarefa
        /// </summary>
        public DateTime TimeAfterAction { get; set; }

        /// <summary>
        /// Indica a data de iníco da tarefa
        /// </summary>
        public DateTime TimeBeforeAction { get; set; }

        /// <summary>
        /// Mensagem de relatorio de termino
        /// </summary>
        public string Message { get; set; }
    }
}
