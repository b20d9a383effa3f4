/*
 * Abstract base for the fiscal XML handlers. It holds the shared logic that stores documents,
 * events, item rows, partner links, status rows and binary XML files, and it decides whether a
 * stored record is replaced by incoming data. Incoming XML nodes enter through
 * funcSaveXmlObjItemAsync, which hands each node to the handler class that clsXmlFactory picks for
 * it. Saved events flow through funcAnalizeMainDocumentAsync, which re-derives document flags from
 * the event, applies workflow tags, updates the row and runs the analyser. The interface methods
 * then select the active output channels of a filial and queue one scheduler task per matching
 * channel. Instance fields hold per-handler data helpers, while a static partner-filial buffer
 * guarded by a static semaphore is shared by all instances.
 */
using System;
using System.Data;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Each instance builds its own data-access and service helpers in the field initialisers
    /// below, so instances never share them. Only the two static fields are shared across every
    /// handler.
    /// </summary>
    public abstract class clsAbsXmlObject
    {

        protected util.fiscal.io.clsXmlHelper _clsHelper = new util.fiscal.io.clsXmlHelper();
        protected clsDFeCodes _clsDFeCodes = new clsDFeCodes();
        protected clsAnalizer _clsAnalizer = new clsAnalizer();
        private data.fiscal.io.clsDataDoc _clsDataDoc = new data.fiscal.io.clsDataDoc();
        private data.fiscal.io.clsDataDocItem _clsDataDocItem = new data.fiscal.io.clsDataDocItem();
        private data.fiscal.io.clsDataEvent _clsDataEvent = new data.fiscal.io.clsDataEvent();
        private data.fiscal.io.clsDataDocBinary _clsDataDocBin = new data.fiscal.io.clsDataDocBinary();
        protected clsWorkFlowService _clsWorkService = new clsWorkFlowService();
        protected clsTaskScheduler _clsScheduler = new clsTaskScheduler();
        protected data.fiscal.io.clsDataParameter _clsDataParam = new data.fiscal.io.clsDataParameter();
        private data.fiscal.io.clsDataPartnerFilial _clsDataPartnerFilial = new data.fiscal.io.clsDataPartnerFilial();
        private data.fiscal.io.clsDataChannelFilial _clsDataChannelFilial = new data.fiscal.io.clsDataChannelFilial();
        protected data.fiscal.io.clsDataDocHeadText _clsDataDocHeadText = new data.fiscal.io.clsDataDocHeadText();

        /// <summary>
        /// Read in two places. funcSaveXmlObjItemAsync passes it to the factory, and in
        /// funcAnalizeMainDocumentAsync a true value skips the analyser run. Nothing in this class
        /// assigns it.
        /// </summary>
        protected bool _Reload;
        /// <summary>
        /// Passed to the factory, to the file-path and binary helpers of clsDataGeral and to the
        /// filial list lookup. Nothing in this class assigns it, so it holds whatever the deriving
        /// handler or its caller put there.
        /// </summary>
        protected data.fiscal.io.Configuration _clsConfig;

        /// <summary>
        /// Shared by every instance. It remembers the partner-filial pairs already written, up to
        /// 200 of them, so that a repeated pair skips the database insert. All access goes through
        /// _semaphore.
        /// </summary>
        private static SynchronizedCollection<data.fiscal.io.PartnerFilial> _PartFilialBufferList = new SynchronizedCollection<data.fiscal.io.PartnerFilial>();
        /// <summary>
        /// Initial and maximum count are both 1, so only one caller at a time, across all
        /// instances, reads or changes the partner-filial buffer.
        /// </summary>
        private static System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);

        #region Métodos relacionados com a gravação da Mensagem Principal + Eventos + Complementar

        /// <summary>
        /// Handlers that store only whole XMLs, or only keys, keep this empty answer for the other
        /// kind of save (nothing done, no error).
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            return await Task.FromResult(new util.fiscal.io.clsReturn());
        }

        public async Task<util.fiscal.io.clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
        {
            return await Task.FromResult(new util.fiscal.io.clsReturn());
        }

        /// <summary>
        /// Splits a batch response into its XML nodes and saves each node through the handler that
        /// clsXmlFactory picks for it. Each node's OuterXml is rewritten by funcFixXmlSefazParana
        /// and reparsed into its own XmlDocument. The node is then saved with a clone of pOptions
        /// whose ParXmlObject points at that document, so the caller's options object is never
        /// changed. A null node list returns an empty success.
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcSaveXmlObjItemAsync(clsXmlObjOption pOptions, XmlNodeList pclsXmlNodeList, string pDocType)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            clsXmlFactory varclsFactory = new clsXmlFactory();

            try
            {
                if (pclsXmlNodeList == null) { return varclsReturnFunc; }

                foreach (XmlElement varXmlItem in pclsXmlNodeList)
                {
                    string varxmlStr = util.fiscal.io.clsFunction.funcGetValue(varXmlItem.OuterXml, "");
                    varxmlStr = funcFixXmlSefazParana(varxmlStr, pDocType);
                    System.Xml.XmlDocument varXmlDocument = util.fiscal.io.clsXmlHandler.funcGetStr(varxmlStr);
                    intXmlObject varclsFactorySave = await varclsFactory.funcGetClassAsync(_clsConfig, varXmlDocument, _Reload);
                    // A node that no factory class handles is passed over; the nodes after it
                    // are still saved.
                    if (varclsFactorySave == null) { continue; }
                    // A clone per node gives each save its own ParXmlObject, while the other
                    // option values are carried over from pOptions unchanged.
                    clsXmlObjOption varclsOptionsItem = pOptions.GetClone();
                    varclsOptionsItem.ParXmlObject = varXmlDocument;
                    util.fiscal.io.clsReturn varclsRetItem = await varclsFactorySave.funcSaveXmlObjAsync(varclsOptionsItem);
                    // The first failing node stops the loop and its own clsReturn is returned. The
                    // Values gathered from earlier nodes are therefore not in the result, even
                    // though those nodes were already saved.
                    if (varclsRetItem.HasError)
                    {
                        return varclsRetItem;
                    }
                    // The Values of every successful node accumulate in one result, in node order.
                    varclsReturnFunc.Values.AddRange(varclsRetItem.Values);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop and is recorded. Nodes saved before it stay saved.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //Esse é um ajuste essencial para processar os eventos e consultas do Paraná.

        private string funcFixXmlSefazParana(string pXmlStr, string pDocType)
        {
            // Renames wrapper elements to the names the handlers expect. With pDocType "NFe",
            // varModel is "nfe". An opening "<procNFe>" with no attributes becomes "<nfeProc" plus
            // an xmlns built from the portal base and "nfe", and any remaining "<procNFe" or
            // "</procNFe" becomes "<nfeProc" or "</nfeProc". Event wrappers "<eveNFe" become
            // "<procEventoNFe" in the same way. The proc test runs first, so a string holding both
            // shapes only gets the proc rename. A string with neither comes back unchanged, with
            // null turned into empty.
            pXmlStr = util.fiscal.io.clsFunction.funcGetValue(pXmlStr, "");
            string varModel = util.fiscal.io.clsFunction.funcGetValue(pDocType, "");
            varModel = varModel.ToLower();
            string varXMLBaseDataNamespace = "http://www.portalfiscal.inf.br/" + varModel;
            if (util.fiscal.io.clsFunction.Contains(pXmlStr, "<proc" + pDocType))
            {
                // The exact attribute-free opening tag is replaced first so that only it receives
                // the namespace. The broader replace on the next line then renames tags that
                // already carry attributes without adding a second xmlns. In the reverse order,
                // "<procNFe>" would be renamed before it could be matched and would get no
                // namespace.
                pXmlStr = pXmlStr.Replace("<proc" + pDocType + ">", "<" + varModel + "Proc xmlns=\"" + varXMLBaseDataNamespace + "\">");
                pXmlStr = pXmlStr.Replace("<proc" + pDocType, "<" + varModel + "Proc");
                pXmlStr = pXmlStr.Replace("</proc" + pDocType, "</" + varModel + "Proc");
            }
            else if (util.fiscal.io.clsFunction.Contains(pXmlStr, "<eve" + pDocType))
            {
                pXmlStr = pXmlStr.Replace("<eve" + pDocType + ">", "<procEvento" + pDocType + " xmlns=\"" + varXMLBaseDataNamespace + "\">");
                pXmlStr = pXmlStr.Replace("<eve" + pDocType, "<procEvento" + pDocType);
                pXmlStr = pXmlStr.Replace("</eve" + pDocType, "</procEvento" + pDocType);
            }
            return pXmlStr;
        }

        /// <summary>
        /// Builds "field:text" pairs from the ObsCont entries. The xCampo attributes and the xTexto
        /// values are each read as one string, cleared of line breaks, split on ';' and paired by
        /// position. For example, fields "A;B" with texts "1;2" give "A:1;B:2". Pairs with an empty
        /// side are skipped, and the empty string is returned when no pair remains.
        /// </summary>
        protected string funcGetXObsContValues(XmlDocument pXmlDoc)
        {
            string varObsContCampo = util.fiscal.io.clsFunction.funcClearBreakLine(_clsHelper.GetMultipleAttribute(pXmlDoc, "ObsCont", "xCampo"));
            string varObsContTexdo = util.fiscal.io.clsFunction.funcClearBreakLine(_clsHelper.GetMultiple(pXmlDoc, "ObsCont", "xTexto", util.fiscal.io.clsXmlHelper.enReturn.GetValue));
            List<string> varObsContLinesList = new List<string>();

            string[] varCampos = util.fiscal.io.clsFunction.funcGetValue(varObsContCampo, "").Trim().Split(';');
            string[] varTextos = util.fiscal.io.clsFunction.funcGetValue(varObsContTexdo, "").Trim().Split(';');

            // Pairing is only attempted when both splits have the same length. One missing text
            // therefore drops every pair rather than shifting them.
            if (varCampos.Length == varTextos.Length)
            {
                for (int i = 0; i < varCampos.Length; i++)
                {
                    if (!util.fiscal.io.clsFunction.IsEmpty(varCampos[i]) && !util.fiscal.io.clsFunction.IsEmpty(varTextos[i]))
                    {
                        varObsContLinesList.Add(varCampos[i] + ":" + varTextos[i]);
                    }
                }
            }

            if (varObsContLinesList.Count > 0)
            {
                return string.Join(";", varObsContLinesList);
            }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether the XML-derived document should overwrite the stored row. It answers
        /// true for a new row, for a reload, for a stored row missing EmitID, DtEmi, Protc or
        /// HasXml, and for a stored row that carries an XmlError. There are only two false cases: a
        /// null XML document, and a complete stored row without XmlError facing an XML document
        /// that has one. A clean stored copy is thus never replaced by a faulty one.
        /// </summary>
        protected bool funcIsDocToReplace(data.fiscal.io.Document pDbaDoc, data.fiscal.io.Document pXmlDoc, bool pReload)
        {
            //Essa rotina etermina se o registro do banco deve ser atualizado pelo 
            //registro do XML recebido. 

            if (pDbaDoc == null) { return true; }
            if (pXmlDoc == null) { return false; }

            if (pReload) { return true; }

            if (util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.EmitID) || util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.DtEmi) || util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.Protc))
            {
                return true;
            }

            if (util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.HasXml)) { return true; }

            if (util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.XmlError) && util.fiscal.io.clsFunction.IsEmpty(pXmlDoc.XmlError))
            {
                return true;
            }

            if (util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.XmlError) && !util.fiscal.io.clsFunction.IsEmpty(pXmlDoc.XmlError))
            {
                return false;
            }

            // Both remaining paths return true, so a stored row with an error is replaced whether
            // or not the incoming document also has one.
            if (!util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.XmlError))
            {
                if (util.fiscal.io.clsFunction.IsEmpty(pXmlDoc.XmlError))
                {
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Merges the XML document into the stored one and returns a clone of the result. When no
        /// replace is due, the result is an unchanged clone of pDbaDoc. Otherwise the load-origin
        /// fields are first carried from the stored row onto pXmlDoc. Then every buffered Document
        /// field, except application-only fields not also marked as event fields, is copied by
        /// reflection from pXmlDoc onto pDbaDoc. pDbaDoc is therefore changed in place as well as
        /// cloned.
        /// </summary>
        protected data.fiscal.io.Document funcSetDocData(data.fiscal.io.Document pDbaDoc, data.fiscal.io.Document pXmlDoc, bool pIsToReplace)
        {
            //isso será usado quando o documento do banco for menos restritivo que o documento
            //do xml. Dessa forma recuperamos os valores do banco. 

            if (!pIsToReplace) { return pDbaDoc.GetClone(); }

            // Because the stored origin values are put onto pXmlDoc before the field loop, the
            // loop writes the stored origin back rather than the incoming one, as long as those
            // fields are not skipped as application fields.
            if (!util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.DFeSource))
            {
                pXmlDoc.DFeSource = pDbaDoc.DFeSource;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.DFeDtLoad))
            {
                pXmlDoc.DFeDtLoad = pDbaDoc.DFeDtLoad;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pDbaDoc.DFeHrLoad))
            {
                pXmlDoc.DFeHrLoad = pDbaDoc.DFeHrLoad;
            }

            foreach (data.fiscal.io.ObjFieldBuffer varObjBuffer in data.fiscal.io.clsObjectBuffer.funcGet<Document>().Fields)
            {
                // A field flagged IsAppField keeps its database value. A field flagged as both an
                // app field and an event field is still taken from the XML.
                if (varObjBuffer.IsAppField && !varObjBuffer.IsEvtField) { continue; }

                System.Reflection.PropertyInfo varPropertyInfo = varObjBuffer.Property;
                // The cast requires every buffered property to be a string. A non-string property
                // would throw InvalidCastException here.
                string varValue = (string)varPropertyInfo.GetValue(pXmlDoc);

                // When the incoming document has no XML, only non-empty values are copied. A
                // record built only from an event therefore cannot blank fields that are already
                // stored.
                if (util.fiscal.io.clsFunction.IsEmpty(pXmlDoc.HasXml) && util.fiscal.io.clsFunction.IsEmpty(varValue))
                {
                    //Acontece quando é um registro criado para evento - ISSUE #32 - e ainda não foi carregado o XML.
                    continue;
                }

                varPropertyInfo.SetValue(pDbaDoc, varValue);
            }

            pXmlDoc = pDbaDoc.GetClone();
            return pXmlDoc;
        }

        /// <summary>
        /// Follows the same pattern as funcIsDocToReplace, for events. It returns true for a new
        /// row, a reload or a stored row without a protocol. It returns false for a null incoming
        /// event, or when the stored row has a protocol and the incoming one has none. Every other
        /// case, including both having a protocol, is true.
        /// </summary>
        protected bool funcIsEvtToReplace(data.fiscal.io.Event pDbaEvt, data.fiscal.io.Event pXmlEvt, bool pReload)
        {
            if (pDbaEvt == null) { return true; }
            if (pXmlEvt == null) { return false; }

            if (pReload) { return true; }

            if (util.fiscal.io.clsFunction.IsEmpty(pDbaEvt.Protc)) { return true; }

            if (!util.fiscal.io.clsFunction.IsEmpty(pDbaEvt.Protc) && util.fiscal.io.clsFunction.IsEmpty(pXmlEvt.Protc))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies non-application Event fields by reflection from pXmlEvt onto pDbaEvt, then
        /// returns a clone of pDbaEvt. The rule for each field depends on the stored protocol.
        /// Without one, each field is overwritten, even by an empty incoming value. With one, only
        /// non-empty incoming values are copied, so an incoming blank never erases a stored value.
        /// When no replace is due, the result is an unchanged clone.
        /// </summary>
        protected data.fiscal.io.Event funcSetEvtData(data.fiscal.io.Event pDbaEvt, data.fiscal.io.Event pXmlEvt, bool pIsToReplace)
        {

            if (!pIsToReplace) { return pDbaEvt.GetClone(); }

            foreach (data.fiscal.io.ObjFieldBuffer varObjBuffer in data.fiscal.io.clsObjectBuffer.funcGet<Event>().Fields)
            {
                if (varObjBuffer.IsAppField)
                {
                    continue;
                }

                System.Reflection.PropertyInfo varPropertyInfo = varObjBuffer.Property;
                string varValue = (string)varPropertyInfo.GetValue(pXmlEvt);

                string db_value = (string)varPropertyInfo.GetValue(pDbaEvt);

                // pDbaEvt.Protc is read again on every pass. If Protc is among the copied fields,
                // a protocol written earlier in the loop switches the remaining fields to the
                // keep-non-empty rule.
                if (util.fiscal.io.clsFunction.IsEmpty(pDbaEvt.Protc))
                {
                    varPropertyInfo.SetValue(pDbaEvt, varValue);
                    continue;
                }

                // Both of the following checks copy only non-empty incoming values. Together they
                // mean that an incoming value, when present, wins whatever the stored value is.
                if (!util.fiscal.io.clsFunction.IsEmpty(varValue) && util.fiscal.io.clsFunction.IsEmpty(db_value))
                {
                    varPropertyInfo.SetValue(pDbaEvt, varValue);
                    continue;
                }

                if (!util.fiscal.io.clsFunction.IsEmpty(varValue) && !util.fiscal.io.clsFunction.IsEmpty(db_value))
                {
                    varPropertyInfo.SetValue(pDbaEvt, varValue);
                    continue;
                }
            }

            pXmlEvt = pDbaEvt.GetClone();
            return pXmlEvt;
        }
     
        /// <summary>
        /// Chooses which data-hiding rule applies to an NFe XML. Three parameters are read in a
        /// fixed order: HIDE-DESTIN-DATA first, then the two others in the order written. The first
        /// non-empty one decides, and its handler's result is returned as is. When none is set,
        /// ActionDone is true and no value is added. A null document returns a fresh result without
        /// setting ActionDone.
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcNFeXmlExceptAsync(XmlDocument pclsXmlDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if (pclsXmlDoc == null) { return varclsReturnFunc; }
                string varTriumphData = await _clsDataParam.funcGetAsync("HIDE-DESTIN-DATA", true, true, true);
                string varSeltenorData = await _clsDataParam.funcGetAsync("HIDE-SELTENOR-DATA", true, true, true);
                string varPelbeZaData = await _clsDataParam.funcGetAsync("HIDE-PELBEZA-DATA", true, true, true);
                
                if (!util.fiscal.io.clsFunction.IsEmpty(varTriumphData))
                {
                    varclsReturnFunc = await funcNFeXmlExceptTriumphAsync(pclsXmlDoc);
                    return varclsReturnFunc;
                }

                if (!util.fiscal.io.clsFunction.IsEmpty(varSeltenorData))
                {
                    varclsReturnFunc = funcNFeXmlExceptSeltenor(pclsXmlDoc);
                    return varclsReturnFunc;
                }

                if (!util.fiscal.io.clsFunction.IsEmpty(varPelbeZaData))
                {
                    varclsReturnFunc = await funcNFeXmlExceptPelbeZaAsync(pclsXmlDoc);
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = true;
                return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Only the PelbeZa rule applies to CTe. The other two flags are never read here.
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcCTeXmlExceptAsync(XmlDocument pclsXmlDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if (pclsXmlDoc == null) { return varclsReturnFunc; }
                string varPelbeZaData = await _clsDataParam.funcGetAsync("HIDE-PELBEZA-DATA", true, true, true);

                if (!util.fiscal.io.clsFunction.IsEmpty(varPelbeZaData))
                {
                    varclsReturnFunc = await funcCTeXmlExceptPelbeZaAsync(pclsXmlDoc);
                    return varclsReturnFunc;
                }

                // With no rule configured, the XML is accepted unchanged: ActionDone is true and
                // there is no Object value.
                varclsReturnFunc.ActionDone = true;
                return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Masks party data in the NFe when any autXML entry matches a filial by its first eight
        /// characters. For example, an entry "AAAAAAAABBBBBB" is looked up as "AAAAAAAA" with
        /// funcGetFilialByRootAsync. On a match, the dest, retirada, entrega and transporta
        /// children under infNFe and transp are masked in place, and the same XmlDocument is
        /// returned under "Object". Without autXML entries, or without a match, ActionDone is true
        /// and no Object value is added.
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcNFeXmlExceptTriumphAsync(XmlDocument pclsXmlDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                varclsReturnFunc.ActionDone = true;

                List<string> varAutXmlList = funcGetAutXmlList(pclsXmlDoc);
                if (varAutXmlList == null) { return varclsReturnFunc; }
                if (varAutXmlList.Count <= 0) { return varclsReturnFunc; }

                bool varMustExecute = false;
                foreach (string varCgc in varAutXmlList)
                {
                    Filial varclsFilial = await clsSrvGeral.funcGetFilialByRootAsync(util.fiscal.io.clsFunction.funcSubString(varCgc, 0, 8));
                    if (varclsFilial != null)
                    {
                        varMustExecute = true;
                        break;
                    }
                }

                if (!varMustExecute) { return varclsReturnFunc; }

                // GetElementsByTagName returns live nodes of pclsXmlDoc. The edits made through
                // these lists therefore change the very document that is returned.
                XmlNodeList varInfNFeList = pclsXmlDoc.GetElementsByTagName("infNFe");
                varInfNFeList = funcXmlNodeListClear(varInfNFeList);

                XmlNodeList varTranspList = pclsXmlDoc.GetElementsByTagName("transp");
                varTranspList = funcXmlNodeListClear(varTranspList);

                varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("Object", pclsXmlDoc));
                return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            // After an exception, the error is recorded and ActionDone is still set to true.
            varclsReturnFunc.ActionDone = true;
            return varclsReturnFunc;
        }

        /// <summary>
        /// Decides whether the NFe passes by comparing its refNFe keys with its autXML entries.
        /// ActionDone stays true when there are no autXML entries, when there are no refNFe keys,
        /// or when some refNFe key contains some autXML entry as a substring. It becomes false only
        /// when both lists are non-empty and no key contains any entry. Unlike the other rules,
        /// this one never edits the XML.
        /// </summary>
        protected util.fiscal.io.clsReturn funcNFeXmlExceptSeltenor(XmlDocument pclsXmlDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                varclsReturnFunc.ActionDone = true;

                List<string> varAutXmlList = funcGetAutXmlList(pclsXmlDoc);

                if (varAutXmlList == null) { varAutXmlList = new List<string>(); }
                if (varAutXmlList.Count <= 0) { return varclsReturnFunc; }

                List<string> varRefNFeList = funcGetRefNFeList(pclsXmlDoc);
                if (varRefNFeList == null) { varRefNFeList = new List<string>(); }
                if (varRefNFeList.Count <= 0) { return varclsReturnFunc; }

                // The double loop stops at the first match. The inner break only leaves the autXML
                // loop, so the outer loop checks the flag again and breaks too.
                bool varMustExecute = false;

                foreach (string varRefItem in varRefNFeList)
                {
                    foreach (string varAuthItem in varAutXmlList)
                    {
                        if (varRefItem.Contains(varAuthItem))
                        {
                            varMustExecute = true;
                            break;
                        }
                    }

                    if (varMustExecute) { break; }
                }

                if (varMustExecute)
                {
                    varclsReturnFunc.ActionDone = true;
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = false;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Accepts the NFe (ActionDone true) when either the emitter or the recipient is a filial
        /// found by funcGetFilialAsync. Each party is taken as its CNPJ, or its CPF when the CNPJ
        /// is empty, and the emitter is checked first. ActionDone becomes false only when neither
        /// lookup finds a filial.
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcNFeXmlExceptPelbeZaAsync(XmlDocument pclsXmlDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            
            try
            {
                varclsReturnFunc.ActionDone = true;
                string varEmitID = _clsHelper.Get(pclsXmlDoc, "emit", "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varEmitID)) { varEmitID = _clsHelper.Get(pclsXmlDoc, "emit", "CPF", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }

                string varDestinID = _clsHelper.Get(pclsXmlDoc, "dest", "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varDestinID)) { varDestinID = _clsHelper.Get(pclsXmlDoc, "dest", "CPF", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }

                Filial varclsEmit = await clsSrvGeral.funcGetFilialAsync(varEmitID);
                if (varclsEmit != null)
                {
                    varclsReturnFunc.ActionDone = true;
                    return varclsReturnFunc;
                }

                Filial varclsDestin = await clsSrvGeral.funcGetFilialAsync(varDestinID);
                if (varclsDestin != null)
                {
                    varclsReturnFunc.ActionDone = true;
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = false;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// CTe counterpart of the rule above, where the second party is the service taker named by
        /// the toma code. The code is read from toma3, toma03, toma4 or toma04 in that order, and
        /// an empty code is treated as the "CTeOs" case. Code "0" maps to rem, "1" to exped, "2" to
        /// receb, "3" to dest, "4" to toma4 and "CTeOs" to toma. For example, toma "2" makes the
        /// taker id come from the CNPJ or CPF under receb.
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcCTeXmlExceptPelbeZaAsync(XmlDocument pclsXmlDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                varclsReturnFunc.ActionDone = true;

                string varEmitID = _clsHelper.Get(pclsXmlDoc, "emit", "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varEmitID)) { varEmitID = _clsHelper.Get(pclsXmlDoc, "emit", "CPF", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }

                string varForma = _clsHelper.Get(pclsXmlDoc, "toma3", "toma", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varForma)) { varForma = _clsHelper.Get(pclsXmlDoc, "toma03", "toma", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }
                if (util.fiscal.io.clsFunction.IsEmpty(varForma)) { varForma = _clsHelper.Get(pclsXmlDoc, "toma4", "toma", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }
                if (util.fiscal.io.clsFunction.IsEmpty(varForma)) { varForma = _clsHelper.Get(pclsXmlDoc, "toma04", "toma", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }
                if (util.fiscal.io.clsFunction.IsEmpty(varForma)) { varForma = "CTeOs"; }

                string varExtraTag = string.Empty;

                if (util.fiscal.io.clsFunction.IsEqual(varForma, "0")) { varExtraTag = "rem"; }
                else if (util.fiscal.io.clsFunction.IsEqual(varForma, "1")) { varExtraTag = "exped"; }
                else if (util.fiscal.io.clsFunction.IsEqual(varForma, "2")) { varExtraTag = "receb"; }
                else if (util.fiscal.io.clsFunction.IsEqual(varForma, "3")) { varExtraTag = "dest"; }
                else if (util.fiscal.io.clsFunction.IsEqual(varForma, "4")) { varExtraTag = "toma4"; }
                else if (util.fiscal.io.clsFunction.IsEqual(varForma, "CTeOs")) { varExtraTag = "toma"; }

                // Any other code leaves varExtraTag empty, and the id lookup then runs with an
                // empty parent tag.
                string varTomaID = _clsHelper.Get(pclsXmlDoc, varExtraTag, "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varTomaID)) { varTomaID = _clsHelper.Get(pclsXmlDoc, varExtraTag, "CPF", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }

                // As in the NFe rule, the emitter is tested before the taker, and either match is
                // enough to accept.
                Filial varclsEmit = await clsSrvGeral.funcGetFilialAsync(varEmitID);
                if (varclsEmit != null)
                {
                    varclsReturnFunc.ActionDone = true;
                    return varclsReturnFunc;
                }

                Filial varclsDestin = await clsSrvGeral.funcGetFilialAsync(varTomaID);
                if (varclsDestin != null)
                {
                    varclsReturnFunc.ActionDone = true;
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = false;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Masks, in place, the direct children of each listed node whose names are keys of
        /// varNodesList. The value tells funcXmlNodeItemClear where the address fields live: dest
        /// keeps them in its enderDest child, while retirada, entrega and transporta hold them
        /// directly. The same list object is returned, and a null list returns null.
        /// </summary>
        private System.Xml.XmlNodeList funcXmlNodeListClear(System.Xml.XmlNodeList pclsXmlNodeList)
        {
            if (pclsXmlNodeList == null) { return pclsXmlNodeList; }

            Dictionary<string, string> varNodesList = new Dictionary<string, string>();
            varNodesList.Add("dest", "enderDest");
            varNodesList.Add("retirada", "");
            varNodesList.Add("entrega", "");
            varNodesList.Add("transporta", "");

            foreach (XmlNode varXmlNode in pclsXmlNodeList)
            {
                for (int i = 0; i < varXmlNode.ChildNodes.Count; i++)
                {
                    // Only direct children are visited, so a matching element nested deeper is not
                    // masked.
                    XmlNode varChild = varXmlNode.ChildNodes[i];
                    string varTag = string.Empty;
                    if (varNodesList.TryGetValue(varChild.Name, out varTag))
                    {
                        varChild = funcXmlNodeItemClear(varChild, varTag);
                    }
                }
            }

            return pclsXmlNodeList;
        }

        /// <summary>
        /// Overwrites the identifying fields of one party element with fixed filler values. CNPJ
        /// and CPF are encrypted with clsSecurity and then passed to funcSubString with 20. Names
        /// become "-" and registration numbers become "0000000". The address lines get "-", "S/N",
        /// "00000000" and an empty e-mail. Each assignment sits in its own try, so a missing
        /// element, whose indexer yields null and makes the access throw, skips only that field.
        /// </summary>
        private System.Xml.XmlNode funcXmlNodeItemClear(System.Xml.XmlNode pclsXmlNode, string pXmlTag)
        {
            clsSecurity varclsSecurity = new clsSecurity();

            try { pclsXmlNode["CNPJ"].InnerText = varclsSecurity.funcEncryptTextSymetric(pclsXmlNode["CNPJ"].InnerText, false); pclsXmlNode["CNPJ"].InnerText = util.fiscal.io.clsFunction.funcSubString(pclsXmlNode["CNPJ"].InnerText, 20); }
            catch { }

            try { pclsXmlNode["CPF"].InnerText = varclsSecurity.funcEncryptTextSymetric(pclsXmlNode["CPF"].InnerText, false); pclsXmlNode["CPF"].InnerText = util.fiscal.io.clsFunction.funcSubString(pclsXmlNode["CPF"].InnerText, 20); }
            catch { }

            try { pclsXmlNode["xNome"].InnerText = "-"; }
            catch { }

            try { pclsXmlNode["xFant"].InnerText = "-"; }
            catch { }

            try { pclsXmlNode["IE"].InnerText = "0000000"; }
            catch { } 

            try { pclsXmlNode["ISUF"].InnerText = "0000000"; }
            catch { }

            try { pclsXmlNode["IM"].InnerText = "0000000"; }
            catch { }

            try { pclsXmlNode["CNAE"].InnerText = "0000000"; }
            catch { }

            try { pclsXmlNode["email"].InnerText = "-"; }
            catch { }

            // With a tag, the address fields are edited under pclsXmlNode[pXmlTag]. Without one,
            // they are edited on the party element itself.
            if (!util.fiscal.io.clsFunction.IsEmpty(pXmlTag))
            {
                try { pclsXmlNode[pXmlTag]["xLgr"].InnerText = "-"; }
                catch { }

                try { pclsXmlNode[pXmlTag]["nro"].InnerText = "S/N"; }
                catch { }

                try { pclsXmlNode[pXmlTag]["xCpl"].InnerText = "-"; }
                catch { }

                try { pclsXmlNode[pXmlTag]["fone"].InnerText = "00000000"; }
                catch { }

                try { pclsXmlNode[pXmlTag]["email"].InnerText = ""; }
                catch { }
            }
            else
            {
                try { pclsXmlNode["xLgr"].InnerText = "-"; }
                catch { }

                try { pclsXmlNode["nro"].InnerText = "S/N"; }
                catch { }

                try { pclsXmlNode["xCpl"].InnerText = "-"; }
                catch { }

                try { pclsXmlNode["fone"].InnerText = "00000000"; }
                catch { }

                try { pclsXmlNode["email"].InnerText = ""; }
                catch { }
            }

            return pclsXmlNode;
        }

        /// <summary>
        /// Stores a locally made event whose status and motive come from the caller. The event
        /// passed in is changed in place: Protc gets the value of funcGetRandom(15), and the
        /// emission and authorisation date and time are all set from the current local time, split
        /// into date and time by the helper. After the insert, a counter parameter named
        /// "monitor_event_" plus tpEvento is raised; for example, tpEvento "123" updates
        /// "monitor_event_123". The returned clsReturn carries no values or messages.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSaveDumnyEventAsync(data.fiscal.io.Event pEvent, string pStat, string pMotivo, string pFeature = null)
        {
            util.fiscal.io.clsReturn varclsReturn = new util.fiscal.io.clsReturn();
            util.fiscal.io.clsXmlHelper varclsHelper = new util.fiscal.io.clsXmlHelper();
            string varDate = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

            pEvent.Protc = util.fiscal.io.clsFunction.funcGetRandom(15);
            pEvent.DtEmi = varclsHelper.funcGetData(varDate);
            pEvent.HrEmi = varclsHelper.funcGetHora(varDate);
            pEvent.DtAut = varclsHelper.funcGetData(varDate);
            pEvent.HrAut = varclsHelper.funcGetHora(varDate);

            pEvent.cStat = pStat;
            pEvent.xMotivo = pMotivo;

            await _clsDataEvent.funcInsertAsync(pEvent);

            string varParameter = "monitor_event_" + pEvent.tpEvento;
            await _clsDataParam.funcAddCounterAsync(varParameter, true);

            return varclsReturn;
        }

        /// <summary>
        /// Single-item wrapper that puts the item in a one-element list and reuses the list logic
        /// below.
        /// </summary>
        protected async Task<bool> funcSaveDocItemAsync(DocItem pclsDocItem)
        {
            List<DocItem> varDocumentList = new List<DocItem>() { pclsDocItem };
            return await funcSaveDocItensAsync(varDocumentList);
        }

        /// <summary>
        /// Replaces the stored items of one document. The document key is taken from the first item
        /// only, so all items are expected to share it. The stored count decides the path: none
        /// stored means insert them all, a different count (say 3 stored and 5 given) means delete
        /// by key and insert the new list, and an equal count means update the rows in place. A
        /// null or empty list, or a null first item, does nothing. Every path returns true.
        /// </summary>
        protected async Task<bool> funcSaveDocItensAsync(List<DocItem> pclsDocItens)
        {
            if (pclsDocItens == null) { return true; }
            if (pclsDocItens.Count <= 0) { return true; }

            DocItem varDocItem = pclsDocItens.FirstOrDefault();
            if (varDocItem == null) { return true; }

            long varLenght = await _clsDataDocItem.funcGetTotalByDocKeyAsync(varDocItem.Chave);
            if (varLenght <= 0)
            {
                await _clsDataDocItem.funcInsertRangeAsync(pclsDocItens);
                return true;
            }

            if (varLenght != pclsDocItens.Count)
            {
                await _clsDataDocItem.funcDeleteByDocKeyAsync(varDocItem.Chave);
                await _clsDataDocItem.funcInsertRangeAsync(pclsDocItens);
                return true;
            }
            else
            {
                await _clsDataDocItem.funcUpdateRangeAsync(pclsDocItens);
                return true;
            }
        }

    #endregion /Métodos relacionados com a gravação da Mensagem Principal + Eventos + Complementar

    #region Métodos de Status das Notas Fiscais

        /// <summary>
        /// Assigns the workflow tag and document note of a document before it is saved. First, the
        /// channel's DocInTagValue is applied when the document has no tag, or replaces an existing
        /// tag when DocInTagReplc is set. Without WORKFLOW-TAG-SETTING the method stops there. If
        /// WORKFLOW-TAG-REPLACE is empty and the document already has a tag, the workflow is not
        /// consulted. Otherwise the workflow service returns TagCode and DocNote. Every exit except
        /// an exception puts the document under "Object".
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcTagSettingAsync(Document pclsDoc, Channel pclsChannel)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if (pclsChannel != null)
                {
                    if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.DocInTagValue))
                    {
                        if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Tag))
                        {
                            pclsDoc.Tag = pclsChannel.DocInTagValue;
                        }
                        else
                        {
                            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.DocInTagReplc))
                            {
                                pclsDoc.Tag = pclsChannel.DocInTagValue;
                            }
                        }
                    }
                }

                string varTagSetting = await _clsDataParam.funcGetAsync("WORKFLOW-TAG-SETTING", true, true, false);

                if (util.fiscal.io.clsFunction.IsEmpty(varTagSetting))
                {
                    varclsReturnFunc.AddValue("Object", pclsDoc);
                    return varclsReturnFunc;
                }

                if (util.fiscal.io.clsFunction.IsEmpty(await _clsDataParam.funcGetAsync("WORKFLOW-TAG-REPLACE", true, true, false)))
                {
                    if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Tag))
                    {
                        varclsReturnFunc.AddValue("Object", pclsDoc);
                        return varclsReturnFunc;
                    }
                }

                // On a workflow error, the messages are merged and the document goes back with
                // whatever the channel step set.
                util.fiscal.io.clsReturn varclsRetItem = await _clsWorkService.funcGetTagCodeDocNoteAsync(varTagSetting, pclsDoc);
                if (varclsRetItem.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetItem);
                    varclsReturnFunc.AddValue("Object", pclsDoc);
                    return varclsReturnFunc;
                }

                string varTagCode = varclsRetItem.GetValue("TagCode");
                // A null TagCode keeps the current tag. Only a value that differs from the current
                // tag is written and triggers the user-and-date stamp; DocNote below follows the
                // same rule.
                if (varTagCode != null)
                {
                    if (!util.fiscal.io.clsFunction.IsEqual(pclsDoc.Tag, varTagCode))
                    {
                        pclsDoc.Tag = varTagCode;
                        pclsDoc = await _clsDataDoc.funcSetUserAndDateTagAsync(pclsDoc);
                    }
                }

                string varDocNote = varclsRetItem.GetValue("DocNote");
                if (varDocNote != null)
                {
                    if (!util.fiscal.io.clsFunction.IsEqual(pclsDoc.DocNote, varDocNote))
                    {
                        pclsDoc.DocNote = varDocNote;
                        pclsDoc = await _clsDataDoc.funcSetUserAndDateDocNoteAsync(pclsDoc);
                    }
                }

                varclsReturnFunc.AddValue("Object", pclsDoc);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Applies a status-query response to every stored row with that key. The authorisation
        /// date, time and protocol from the response overwrite only when non-empty. cStat and
        /// xMotivo are copied the same way, and an empty motive is rebuilt by GetStatusDesc from
        /// the row. Canceled is then recomputed from the merged row. A non-empty digVal is checked
        /// with clsCheckDigestValue before the row is saved.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSaveDocStatusAsync(string pDocKey, XmlDocument pDocResponse)
        {
            clsCheckDigestValue varclsCheckDigest = new clsCheckDigestValue();
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            Document varXmlData = new Document();

            try
            {
                varXmlData = funcGetDocXmlData(pDocResponse);
                if (varXmlData == null) { return varclsReturnFunc; }
                // A response whose cStat is "656" changes nothing.
                if (util.fiscal.io.clsFunction.IsEqual(varXmlData.cStat, "656")) { return varclsReturnFunc; }

                List<Document> varDocList = await funcGetDocListAsync(pDocKey);
                if (varDocList == null) { return varclsReturnFunc; }

                foreach (Document varDocDb in varDocList)
                {
                    data.fiscal.io.Document varUpdDoc = varDocDb.GetClone();
                    _clsDataDoc.funcSetBuffer(varUpdDoc);

                    if (!util.fiscal.io.clsFunction.IsEmpty(varXmlData.DtAut)) { varUpdDoc.DtAut = varXmlData.DtAut; }
                    if (!util.fiscal.io.clsFunction.IsEmpty(varXmlData.HrAut)) { varUpdDoc.HrAut = varXmlData.HrAut; }
                    if (!util.fiscal.io.clsFunction.IsEmpty(varXmlData.Protc)) { varUpdDoc.Protc = varXmlData.Protc; }

                    // When GetCanceled would mark the row "R" from the response's status, and the
                    // row already has a protocol, cStat and xMotivo are blanked so that the stored
                    // status is kept. The blanking is done on the shared response object, so it
                    // also applies to the rows handled after this one.
                    if (util.fiscal.io.clsFunction.IsEqual(_clsDFeCodes.GetCanceled(varUpdDoc.Model, varXmlData.cStat, varXmlData.xMotivo), "R") && !util.fiscal.io.clsFunction.IsEmpty(varUpdDoc.Protc))
                    {
                        varXmlData.cStat = varXmlData.xMotivo = string.Empty;
                    }

                    // After that blanking xMotivo is empty, so the motive is rebuilt from the kept
                    // status.
                    if (!util.fiscal.io.clsFunction.IsEmpty(varXmlData.cStat)) { varUpdDoc.cStat = varXmlData.cStat; }
                    if (!util.fiscal.io.clsFunction.IsEmpty(varXmlData.xMotivo)) { varUpdDoc.xMotivo = varXmlData.xMotivo; }
                    else
                    {
                        varUpdDoc.xMotivo = _clsDFeCodes.GetStatusDesc(varUpdDoc);
                    }

                    varUpdDoc.Canceled = _clsDFeCodes.GetCanceled(varUpdDoc);
                    if (varUpdDoc.cStat == "656") { return varclsReturnFunc; }

                    if (!util.fiscal.io.clsFunction.IsEmpty(varXmlData.DigVal))
                    {
                        varUpdDoc = varclsCheckDigest.funcCheckDigestValue(varUpdDoc, varXmlData.DigVal);
                    }

                    await _clsDataDoc.funcUpdateAsync(varUpdDoc);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Extracts the status fields of a response into a new Document; the result is never null.
        /// The dhRecbto value of infProt is split into DtAut and HrAut by the helper. cStat and
        /// xMotivo are first looked up with an empty parent tag, and are read from infProt only
        /// when that yields nothing.
        /// </summary>
        protected data.fiscal.io.Document funcGetDocXmlData(XmlDocument pDocResponse)
        {
            data.fiscal.io.Document varDocument = new data.fiscal.io.Document();

            string varDtData = _clsHelper.Get(pDocResponse, "infProt", "dhRecbto", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

            varDocument.DtAut = _clsHelper.funcGetData(varDtData);
            varDocument.HrAut = _clsHelper.funcGetHora(varDtData);
            varDocument.Protc = _clsHelper.Get(pDocResponse, "infProt", "nProt", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

            varDocument.cStat = _clsHelper.Get(pDocResponse, "", "cStat", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

            if (util.fiscal.io.clsFunction.IsEmpty(varDocument.cStat))
            {
                varDocument.cStat = _clsHelper.Get(pDocResponse, "infProt", "cStat", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
            }

            varDocument.xMotivo = _clsHelper.Get(pDocResponse, "", "xMotivo", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

            if (util.fiscal.io.clsFunction.IsEmpty(varDocument.xMotivo))
            {
                varDocument.xMotivo = _clsHelper.Get(pDocResponse, "infProt", "xMotivo", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
            }

            varDocument.DigVal = _clsHelper.Get(pDocResponse, "infProt", "digVal", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

            return varDocument;
        }

        /// <summary>
        /// Order matters: each event is saved, then its documents are re-analysed, then status rows
        /// are written. After the loop, the 790700 detail rows are stored, then the Comex balance and
        /// scheduling steps are requested.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSaveEventListFromDowSec(string pDocKey, List<data.fiscal.io.Event> pEventList, List<data.fiscal.io.Event790700> pEvent790700List, string pBatchNum)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if (util.fiscal.io.clsFunction.IsEmpty(pDocKey)) { return varclsReturnFunc; }
                if (pEventList == null) { return varclsReturnFunc; }
                if (pEventList.Count <= 0) { return varclsReturnFunc; }

                // The document list is read once here and reused for every event and for the Comex
                // calls below.
                List<data.fiscal.io.Document> varDocList = await funcGetDocListAsync(pDocKey);

                foreach (data.fiscal.io.Event varclsEvent in pEventList)
                {
                    // Each event gets the current local date and time as its status stamp, in the
                    // yyyy.MM.dd and HH:mm:ss formats used throughout this class.
                    varclsEvent.DFeDtStat = System.DateTime.Now.ToString("yyyy.MM.dd");
                    varclsEvent.DFeHrStat = System.DateTime.Now.ToString("HH:mm:ss");

                    // Evitar que seja recuperado e mantida a integridade do registro

                    data.fiscal.io.Event varDbaEventItem = await _clsDataEvent.funcGetItemByKeyAsync(varclsEvent);
                    // An event not yet stored is inserted with Sefaz as its source and with the
                    // current time as its load stamp.
                    if (varDbaEventItem == null)
                    {
                        varclsEvent.DFeSource = "Sefaz";
                        varclsEvent.DFeDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                        varclsEvent.DFeHrLoad = System.DateTime.Now.ToString("HH:mm:ss");

                        await _clsDataEvent.funcInsertAsync(varclsEvent);
                    }
                    else
                    {
                        //Pode ocorrer de um registro do evento ser criado e nunca ser atualizado o XML (ISSUE #32), dessa forma
                        //faz o ajuste da origem com Sefaz e hora do DFeLoad
                        if (util.fiscal.io.clsFunction.IsEmpty(varDbaEventItem.DFeSource))
                        {
                            varclsEvent.DFeSource = "Sefaz";
                        }

                        if (util.fiscal.io.clsFunction.IsEmpty(varDbaEventItem.DFeDtLoad))
                        {
                            varclsEvent.DFeDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                        }

                        if (util.fiscal.io.clsFunction.IsEmpty(varDbaEventItem.DFeHrLoad))
                        {
                            varclsEvent.DFeHrLoad = System.DateTime.Now.ToString("HH:mm:ss");
                        }

                        // The XML origin and load stamps are always taken from the stored row, so
                        // this update never changes where or when the event's XML was loaded.
                        varclsEvent.XmlSource = varDbaEventItem.XmlSource;
                        varclsEvent.XmlDtLoad = varDbaEventItem.XmlDtLoad;
                        varclsEvent.XmlHrLoad = varDbaEventItem.XmlHrLoad;

                        await _clsDataEvent.funcUpdateAsync(varclsEvent);
                    }
                    // Only the batch number is passed on. With ParChannel left null,
                    // funcTagSettingAsync skips its channel tag step.
                    clsXmlObjOption varclsOptionsEvent = new clsXmlObjOption()
                    {
                        ParBatchNum = pBatchNum
                    };

                    util.fiscal.io.clsReturn varclsRetItemAnalize = await funcAnalizeMainDocumentAsync(varclsEvent, varclsOptionsEvent);
                    // Only the messages are copied from the analysis. Its DocIsValid,
                    // DocIsApproved and DocHasXML values are not used here.
                    varclsReturnFunc.AddRange(varclsRetItemAnalize.Messages);

                    // Status rows are written for each stored document whose filial is found, and
                    // only when the analysis had no error.
                    if (!varclsRetItemAnalize.HasError)
                    {
                        foreach (data.fiscal.io.Document varclsDocument in varDocList)
                        {
                            data.fiscal.io.FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDocument.Filial);

                            if (varclsFilial != null)
                            {
                                await funcSaveEvtStatusAsync(varclsFilial, varclsEvent);
                            }
                        }
                    }
                }

                // nItem is left-padded to three digits before the lookup; for example, "7" becomes
                // "007". The item is then inserted or updated depending on whether the lookup
                // found it.
                foreach (data.fiscal.io.Event790700 varclsItem in pEvent790700List)
                {
                    varclsItem.nItem = varclsItem.nItem.PadLeft(3, '0');
                    data.fiscal.io.clsDataEvent790700 varclsDataEvt790700 = new data.fiscal.io.clsDataEvent790700();
                    data.fiscal.io.Event790700 varclsEvtItem = await varclsDataEvt790700.funcGetItemByKeyAsync(varclsItem);

                    if (varclsEvtItem == null)
                    {
                        await varclsDataEvt790700.funcInsertAsync(varclsItem);
                    }
                    else
                    {
                        await varclsDataEvt790700.funcUpdateAsync(varclsItem);
                    }
                }

                //Solicita o balanceamento automático - ISSUE #38.

                Siscomex.clsComexAverbService varclsComexService = new Siscomex.clsComexAverbService();

                // Each Comex step runs even if an earlier one failed. Their errors are gathered
                // into the result.
                util.fiscal.io.clsReturn varclsRetItemBalanc = await varclsComexService.funcDoBalanceAsync(varDocList, true);
                if (varclsRetItemBalanc.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetItemBalanc);
                }

                //Solicita as tratativas dos eventos relacionados à avericação - Cancelamento e Retificaçao - ISSUE #27/#31.

                util.fiscal.io.clsReturn varclsRetItemCancel = await varclsComexService.funcScheduleTaskToDownNFeOnSefazAsync(varDocList, pBatchNum);
                if (varclsRetItemCancel.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetItemCancel);
                }

                //Solicita as tratativas dos eventos relacionados à averbação.

                util.fiscal.io.clsReturn varclsRetItemConlsCE = await varclsComexService.funcScheduleTaskToQueryDueOnComexAsync(varDocList, pEvent790700List, pBatchNum);
                if (varclsRetItemConlsCE.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetItemConlsCE);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Collects the inner text of every child node of every refNFe element, skipping empty
        /// ones. A refNFe element that holds just a key has a single text child, so its key is
        /// collected. An element with child elements contributes one entry per child.
        /// </summary>
        protected List<string> funcGetRefNFeList(XmlDocument pXmlDocument)
        {
            List<string> varRefNFeNodePropitriaList = new List<string>();

            XmlNodeList varList = pXmlDocument.GetElementsByTagName("refNFe");
            if (varList.Count == 0) { return varRefNFeNodePropitriaList; }

            foreach (XmlNode varXmlNodeRefNFeSuper in varList)
            {
                foreach (XmlNode varNode in varXmlNodeRefNFeSuper.ChildNodes)
                {
                    string varValue = varNode.InnerText;

                    if (!util.fiscal.io.clsFunction.IsEmpty(varValue))
                    {
                        varRefNFeNodePropitriaList.Add(varValue);
                    }
                }
            }

            return varRefNFeNodePropitriaList;
        }

        /// <summary>
        /// Performs the same walk over autXML elements. Each child, such as CNPJ or CPF, adds its
        /// text, so one autXML block can yield several entries. When no element exists, the result
        /// is an empty list, never null.
        /// </summary>
        protected List<string> funcGetAutXmlList(XmlDocument pXmlDocument)
        {
            List<string> varXmlList = new List<string>();

            XmlNodeList varList = pXmlDocument.GetElementsByTagName("autXML");

            foreach (XmlNode varXmlNodeRefNFeSuper in varList)
            {
                foreach (XmlNode varNode in varXmlNodeRefNFeSuper.ChildNodes)
                {
                    string varValue = varNode.InnerText;

                    if (!util.fiscal.io.clsFunction.IsEmpty(varValue))
                    {
                        varXmlList.Add(varValue);
                    }
                }
            }

            return varXmlList;
        }

        /// <summary>
        /// Writes the fixed status rows implied by the document's own fields. A non-empty HasDocA1
        /// adds consCTE_WITH_NFE_MODELA1. FinNFe "4" adds a return status chosen by TpDoc: "1"
        /// gives the third-party code and "0" the own-return code, while other TpDoc values add
        /// nothing. The two checks are independent, so one document can get two rows. The method
        /// always returns true.
        /// </summary>
        protected async Task<bool> funcSaveDocStatusAsync(data.fiscal.io.Document pDocument)
        {
            string varMessage = string.Empty;

            //Regra para gerar o status de NF de devolução
            if (!util.fiscal.io.clsFunction.IsEmpty(pDocument.HasDocA1))
            {
                varMessage = "Referência incorreta de NF Modelo A1";
                await funcSaveDocStatusAsync(pDocument.Filial, pDocument.Chave, clsAbsAnalizer.consCTE_WITH_NFE_MODELA1, varMessage);
            }

            string varFinNFe = util.fiscal.io.clsFunction.funcGetValue(pDocument.FinNFe, "");
            string varDocType = util.fiscal.io.clsFunction.funcGetValue(pDocument.TpDoc, "");

            if (varFinNFe.Equals("4") && varDocType.Equals("1"))
            {
                varMessage = "Nota Fiscal de Devolução";
                await funcSaveDocStatusAsync(pDocument.Filial, pDocument.Chave, clsAbsAnalizer.consNFE_RETURN_NFE_TERCR, varMessage);
            }
            else if (varFinNFe.Equals("4") && varDocType.Equals("0"))
            {
                varMessage = "Nota Fiscal de Devolução Própria";
                await funcSaveDocStatusAsync(pDocument.Filial, pDocument.Chave, clsAbsAnalizer.consNFE_RETURN_NFE_PROPR, varMessage);
            }

            return true;
        }

        /// <summary>
        /// Maps an event type to a status row for the filial and the event's key. The types from
        /// _clsDFeCodes are tested in the order shown, stopping at the first match. Most matches
        /// insert a row. The CTe disagreement cancel instead deletes the row that the CTe
        /// disagreement event inserts. NFe disagree and NFe unknown both map to the same rejection
        /// status. Unlisted types write nothing, and every path returns true.
        /// </summary>
        protected async Task<bool> funcSaveEvtStatusAsync(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Event pEvent)
        {
            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetCancelEvent()))
            {
                await funcSaveDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_DOCUMENT_CANCL, "");
                return true;
            }

            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetCCeEvent()))
            {
                await funcSaveDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_CORRECT_LETTER, "");
                return true;
            }

            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetCTeDisagree()))
            {
                await funcSaveDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_DISAGREE_SERVC, "");
                return true;
            }

            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetCTeDisagreeCanc()))
            {
                await funcRemoveFromDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_DISAGREE_SERVC, "");
                return true;
            }

            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetNFeDisagree()))
            {
                await funcSaveDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_DOCUMENT_REJEC, "");
                return true;
            }

            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetNFeUnknow()))
            {
                await funcSaveDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_DOCUMENT_REJEC, "");
                return true;
            }

            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetNFeConfirm()))
            {
                await funcSaveDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_CONFIRM_RECEIV, "");
                return true;
            }

            if (pEvent.tpEvento.Equals(_clsDFeCodes.GetNFeAverbConfirm()))
            {
                await funcSaveDocStatusAsync(pclsFilial.CNPJ, pEvent.Chave, clsAbsAnalizer.consEVENT_AVERBA_CONFIRM, "");
                return true;
            }

            return true;
        }

        /// <summary>
        /// Builds one DocStatus row from the four arguments and inserts it, with a fresh data
        /// helper for each call.
        /// </summary>
        private async Task<bool> funcSaveDocStatusAsync(string pFilial, string pChave, string pStatus, string pReason = "")
        {
            data.fiscal.io.DocStatus varclsDocStat = new data.fiscal.io.DocStatus();
            data.fiscal.io.clsDataDocStatus varclsDataDocStat = new data.fiscal.io.clsDataDocStatus();

            varclsDocStat.Filial = pFilial;
            varclsDocStat.Chave = pChave;
            varclsDocStat.Status = pStatus;
            varclsDocStat.Reason = pReason;

            await varclsDataDocStat.funcInsertAsync(varclsDocStat);
            return true;
        }

        /// <summary>
        /// Mirrors the insert above with the same four values, but calls funcDeleteAsync instead.
        /// </summary>
        private async Task<bool> funcRemoveFromDocStatusAsync(string pFilial, string pChave, string pStatus, string pReason = "")
        {
            data.fiscal.io.DocStatus varclsDocStat = new data.fiscal.io.DocStatus();
            data.fiscal.io.clsDataDocStatus varclsDataDocStat = new data.fiscal.io.clsDataDocStatus();

            varclsDocStat.Filial = pFilial;
            varclsDocStat.Chave = pChave;
            varclsDocStat.Status = pStatus;
            varclsDocStat.Reason = pReason;

            await varclsDataDocStat.funcDeleteAsync(varclsDocStat);
            return true;
        }

    #endregion  /Métodos de Status das Notas Fiscais

    #region Métodos Relacionados com Parceiros de Negócio

        /// <summary>
        /// Checks the shared buffer for a pair with the same Filial and Partner, compared with
        /// clsFunction.IsEqual. A null pair returns false without taking the semaphore. The finally
        /// block releases the semaphore even if the comparison throws.
        /// </summary>
        protected async Task<bool> funcExistInPartFilialBufferAsync(data.fiscal.io.PartnerFilial pclsPartnerFilial)
        {
            if (pclsPartnerFilial == null) { return false; }

            try
            {
                await _semaphore.WaitAsync();
                return _PartFilialBufferList.Any(r => util.fiscal.io.clsFunction.IsEqual(r.Filial, pclsPartnerFilial.Filial) && util.fiscal.io.clsFunction.IsEqual(r.Partner, pclsPartnerFilial.Partner));
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Appends a pair to the shared buffer under the semaphore and caps the buffer at 200
        /// entries by removing the oldest: the 201st addition drops the entry at index 0.
        /// Duplicates are not checked here; funcSavePartnerFilialAsync tests with the method above
        /// first. A null pair returns false.
        /// </summary>
        protected async Task<bool> funcAddInPartFilialObjBufferAsync(data.fiscal.io.PartnerFilial pclsPartnerFilial)
        {
            try
            {
                await _semaphore.WaitAsync();

                if (pclsPartnerFilial == null) { return false; }

                _PartFilialBufferList.Add(pclsPartnerFilial);

                //Garante que até limina 200 itens em memória apenas
                if (_PartFilialBufferList.Count > 200)
                {
                    _PartFilialBufferList.RemoveAt(0);
                }

                return true;
            }
            finally
            {
                _semaphore.Release();
            }

        }

        /// <summary>
        /// Links one partner to one filial. The pair (filial CNPJ, partner ID) is inserted unless
        /// the shared buffer already holds it, and it is buffered after the insert so that later
        /// calls skip the database. A null partner or filial returns false, and a pair already
        /// buffered returns true without an insert.
        /// </summary>
        protected async Task<bool> funcSavePartnerFilialAsync(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Partner pclsPartner)
        {
            if (pclsPartner == null) { return false; }
            if (pclsFilial == null) { return false; }

            data.fiscal.io.PartnerFilial varclsPartnerFilial = new data.fiscal.io.PartnerFilial();
            varclsPartnerFilial.Filial = pclsFilial.CNPJ;
            varclsPartnerFilial.Partner = pclsPartner.ID;

            if (await funcExistInPartFilialBufferAsync(varclsPartnerFilial)) { return true; }

            await _clsDataPartnerFilial.funcInsertAsync(varclsPartnerFilial);

            await funcAddInPartFilialObjBufferAsync(varclsPartnerFilial);

            return true;
        }

        /// <summary>
        /// Links every filial with every partner; for example, 2 filials and 3 partners give 6
        /// calls to the single-pair method. A null or empty list returns false. Otherwise the
        /// method returns true, whatever the single calls returned.
        /// </summary>
        protected async Task<bool> funcSavePartnerFilialAsync(List<data.fiscal.io.FilialView> pFilialList, List<data.fiscal.io.Partner> pclsPartnerList)
        {
            if (pFilialList == null) { return false; }
            if (pFilialList.Count == 0) { return false; }

            if (pclsPartnerList == null) { return false; }
            if (pclsPartnerList.Count == 0) { return false; }

            foreach (data.fiscal.io.FilialView varclsFilial in pFilialList)
            {
                foreach (data.fiscal.io.Partner varclsPartner in pclsPartnerList)
                {
                    await funcSavePartnerFilialAsync(varclsFilial, varclsPartner);
                }
            }

            return true;
        }

    #endregion /Métodos Relacionados com Parceiros de Negócio

    #region Métodos de Ligação entre Documentos e Eventos

        /// <summary>
        /// Stores a link between two document keys in both directions, DocKey to RefKey and RefKey
        /// to DocKey, so either key finds the other. Nothing is stored when either key is empty,
        /// when either contains a run of 26 nines, or when both keys are equal. The result is
        /// always an empty clsReturn, and insert errors are not caught here.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSaveDocLinkAsync(string pDocKey, string pRefKey)
        {
            util.fiscal.io.clsReturn varclsReturn = new util.fiscal.io.clsReturn();

            if (util.fiscal.io.clsFunction.IsEmpty(pDocKey)) { return varclsReturn; }
            if (pDocKey.Contains("99999999999999999999999999")) { return varclsReturn; }

            if (util.fiscal.io.clsFunction.IsEmpty(pRefKey)) { return varclsReturn; }
            if (pRefKey.Contains("99999999999999999999999999")) { return varclsReturn; }

            if (util.fiscal.io.clsFunction.IsEqual(pDocKey, pRefKey)) { return varclsReturn; }

            data.fiscal.io.DocLink varObjDocLink = new data.fiscal.io.DocLink();
            varObjDocLink.DocKey = pDocKey;
            varObjDocLink.RefKey = pRefKey;

            data.fiscal.io.clsDataDocLink varclsDataDocLink = new data.fiscal.io.clsDataDocLink();
            await varclsDataDocLink.funcInsertAsync(varObjDocLink);

            data.fiscal.io.DocLink varObjDocLinkRev = new data.fiscal.io.DocLink();
            varObjDocLinkRev.DocKey = pRefKey;
            varObjDocLinkRev.RefKey = pDocKey;

            await varclsDataDocLink.funcInsertAsync(varObjDocLinkRev);

            return varclsReturn;
        }

        /// <summary>
        /// Saves the partner found under pTagPartner and returns it. The helper gives the tag's XML
        /// as a string, clsXmlPartnerFactory picks a saver for that tag and the optional address
        /// tag, and the saver's "Object" value is cast to Partner. A missing step, and any
        /// exception, both end in null, so callers get null rather than an error.
        /// </summary>
        public async Task<data.fiscal.io.Partner> funcSavePartnerAsync(XmlDocument pXmlDoc, string pTagPartner, string pTagEnder = "")
        {
            clsXmlPartnerFactory varclsFactory = new clsXmlPartnerFactory();
            data.fiscal.io.Partner varPartnerResult = null;

            try
            {
                string varxmlStr = _clsHelper.Get(pXmlDoc, "", pTagPartner, util.fiscal.io.clsXmlHelper.enReturn.GetObject);
                if (util.fiscal.io.clsFunction.IsEmpty(varxmlStr)) { return null; }

                intXmlPartner varclsFactorySave = varclsFactory.funcGetClass(varxmlStr, pTagPartner, pTagEnder);
                if (varclsFactorySave == null) { return null; }

                clsReturn varclsRetItem = await varclsFactorySave.funcSaveXmlObjAsync(varxmlStr, true);
                object varResult = varclsRetItem.GetObject("Object");
                if (varResult != null) { return (data.fiscal.io.Partner)varResult; }
            }
            catch
            {
                varPartnerResult = null;
            }

            return varPartnerResult;
        }

        /// <summary>
        /// Builds a Partner from the tag's CNPJ, or its CPF when the CNPJ is empty, plus xNome,
        /// without saving it. With neither id it returns null rather than an empty Partner.
        /// </summary>
        public data.fiscal.io.Partner funcGetPartner(XmlDocument pXmlDocument, string pPartnerTag)
        {
            data.fiscal.io.Partner varPartner = new data.fiscal.io.Partner();
            varPartner.ID = _clsHelper.Get(pXmlDocument, pPartnerTag, "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
            if (util.fiscal.io.clsFunction.IsEmpty(varPartner.ID)) { varPartner.ID = _clsHelper.Get(pXmlDocument, pPartnerTag, "CPF", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }
            if (util.fiscal.io.clsFunction.IsEmpty(varPartner.ID)) { return null; }

            varPartner.Name = _clsHelper.Get(pXmlDocument, pPartnerTag, "xNome", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
            return varPartner;
        }

        /// <summary>
        /// Runs clsValidatorService over the document and its XML and, on success, returns the
        /// validator's "Document" value. A failed cast or a null value falls back to pDocument. A
        /// validation error throws only when clsFunction.IsAdmin is set, with all messages joined
        /// into the exception text; otherwise the input document comes back unchanged.
        /// </summary>
        public data.fiscal.io.Document funcXmlJuridicValidation(XmlDocument pXmlDoc, data.fiscal.io.Document pDocument)
        {
            clsValidatorService varclsValidator = new clsValidatorService();
            data.fiscal.io.Document varDocument = pDocument;
            util.fiscal.io.clsReturn varclsRetItem = varclsValidator.funcExecute(varDocument, pXmlDoc);

            if (!varclsRetItem.HasError)
            {
                try
                {
                    varDocument = (data.fiscal.io.Document)varclsRetItem.GetObject("Document");
                }
                catch
                {
                    varDocument = pDocument;
                }

                if (varDocument == null) { varDocument = pDocument; }
            }
            else if (util.fiscal.io.clsFunction.IsAdmin)
            {
                throw new Exception(varclsRetItem.funcGetAllMessageResult(true));
            }

            return varDocument;
        }
        
    #endregion /Métodos de Ligação entre Documentos e Eventos

    #region Métodos de Gravação do Arquivo Binário

        /// <summary>
        /// Returns the string that clsDataGeral gives for the document's stored binary, using this
        /// handler's configuration. funcDownloadAsync below treats that string as a file path.
        /// </summary>
        public async Task<string> funcGetBinaryFileAsync(data.fiscal.io.FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc, string pType = "XML")
        {
            return await data.fiscal.io.clsDataGeral.funcGetBinaryFileAsync(_clsConfig, pclsFilial, pChave, pclsDoc, pType);
        }

        /// <summary>
        /// Stores a document's XML either as a file or through the binary data helper, depending on
        /// whether funcGetDbaFileStore reports "FOLDER" (case ignored). In folder mode the save is
        /// retried. An UnauthorizedAccessException grants full control on the target folder and
        /// tries again, and a file-in-use error waits 100 ms and tries again. Any other error is
        /// rethrown, wrapped with the path. The counter caps these retries at nine.
        /// </summary>
        public async Task<bool> funcSaveBinaryFileDocAsync(data.fiscal.io.FilialView pclsFilial, XmlDocument pXmlDoc, data.fiscal.io.Document pDocument, bool pIsDFe = false)
        {
            string varFilePath = string.Empty;
            int varCounter = 0;
            clsFileManager varclsFileManager = new clsFileManager();

            try
            {
                varFilePath = data.fiscal.io.clsDataGeral.funcGetFilePath(_clsConfig, pclsFilial, pDocument.Chave, pIsDFe, "XML");

                if (util.fiscal.io.clsFunction.IsEqual(data.fiscal.io.clsDataGeral.funcGetDbaFileStore(_clsConfig), "FOLDER", true))
                {
                    while (varCounter < 9)
                    {
                        try
                        {
                            await Task.Run(() => { pXmlDoc.Save(varFilePath); });
                            // Setting the counter past the limit ends the loop after a successful
                            // save.
                            varCounter = 999;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            if (varCounter < 9)
                            {
                                FileInfo varFile = new FileInfo(varFilePath);
                                varclsFileManager.funcSetRuleFullControl(varFile.DirectoryName);
                                varCounter = varCounter + 1;
                                continue;
                            }

                            throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, ex);
                        }
                        catch (Exception ex)
                        {
                            if (util.fiscal.io.clsFunction.funcIsFileInUse(ex.Message) && varCounter < 9)
                            {
                                await Task.Delay(100);
                                varCounter = varCounter + 1;
                            }
                            else
                            {
                                throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, ex);
                            }
                        }
                    }
                }
                else
                {
                    // When the binary put reports more than zero, the file at varFilePath is
                    // deleted, and a failed delete is ignored.
                    if (await _clsDataDocBin.funcPutAsync(varFilePath, pXmlDoc) > 0)
                    {
                        try
                        {
                            await Task.Run(() => { File.Delete(varFilePath); });
                        }
                        catch
                        {
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Errors whose upper-cased message contains "OUTRO PROCESSO", "ANOTHER PROCESS" or
                // "UNC" count as success and return true. A file held by another process therefore
                // does not fail the save. Any other error is rethrown with the file path.
                string varMessage = ex.Message.ToUpper();
                if (varMessage.Contains("OUTRO PROCESSO")) { return true; }
                if (varMessage.Contains("ANOTHER PROCESS")) { return true; }
                if (varMessage.Contains("UNC")) { return true; }
                throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, ex);
            }
        }

        /// <summary>
        /// Event counterpart of the method above. The file key joins Chave, tpEvento and nSeqEvento
        /// with '-', as in "K-123-1". Folder mode follows the same retry rules and gives up by
        /// throwing once nine retries have been used. Database mode stores through the binary
        /// helper without deleting any file.
        /// </summary>
        public async Task<bool> funcSaveBinaryFileEventAsync(data.fiscal.io.FilialView pclsFilial, XmlDocument pXmlDoc, data.fiscal.io.Event pEvent)
        {
            string varChave = string.Empty;
            string varFilePath = string.Empty;
            int varCounter = 0;
            bool varExitLoop = false;
            clsFileManager varclsFileManager = new clsFileManager();

            try
            {
                varChave = pEvent.Chave + "-" + pEvent.tpEvento + "-" + pEvent.nSeqEvento;
                varFilePath = data.fiscal.io.clsDataGeral.funcGetFilePath(_clsConfig, pclsFilial, varChave, false, "XML");

                if (util.fiscal.io.clsFunction.IsEqual(data.fiscal.io.clsDataGeral.funcGetDbaFileStore(_clsConfig), "FOLDER", true))
                {
                    while (!varExitLoop)
                    {
                        try
                        {
                            await Task.Run(() => { pXmlDoc.Save(varFilePath); });
                            varExitLoop = true;
                            varCounter = 999;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            if (varCounter < 9)
                            {
                                FileInfo varFile = new FileInfo(varFilePath);
                                varclsFileManager.funcSetRuleFullControl(varFile.DirectoryName);
                                varCounter = varCounter + 1;
                                continue;
                            }

                            throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, ex);
                        }
                        catch (Exception ex)
                        {
                            if (util.fiscal.io.clsFunction.funcIsFileInUse(ex.Message) && varCounter < 9)
                            {
                                await Task.Delay(100);
                                varCounter = varCounter + 1;
                            }
                            else
                            {
                                throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, ex);
                            }
                        }
                    }     
                }
                else
                {
                    await _clsDataDocBin.funcPutAsync(varFilePath, pXmlDoc);
                }

                return true;
            }
            catch (Exception ex)
            {
                string varMessage = ex.Message.ToUpper();
                if (varMessage.Contains("OUTRO PROCESSO")) { return true; }
                if (varMessage.Contains("ANOTHER PROCESS")) { return true; }
                if (varMessage.Contains("UNC")) { return true; }
                throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, ex);
            }

        }

    #endregion /Métodos de Gravação do Arquivo Binário

    #region Métodos de Interface entre diversos Papeis

        /// <summary>
        /// Returns the filial's first scan date for the model, as yyyyMMdd. NFe reads
        /// FirstScanNFeIn, CTe and CTeOs read FirstScanCTeIn, and MDFe reads FirstScanMDFeIn. When
        /// the matching first-scan flag is empty, or the model is none of these, the default
        /// DateTime is used. It formats as "00010101" and so sets no lower bound.
        /// </summary>
        private string funcGetDFeInFirstDate(data.fiscal.io.FilialView pclsFilial, string pDocModel)
        {
            DateTime varDateTime = new DateTime();

            if (util.fiscal.io.clsFunction.funcIsNFe(pDocModel))
            {
                varDateTime = util.fiscal.io.clsFunction.funcGetDateTime(pclsFilial.FirstScanNFeIn);
                if (util.fiscal.io.clsFunction.IsEmpty(pclsFilial.NFeInFirstScan))
                {
                    varDateTime = new DateTime();
                }
            }
            else if (util.fiscal.io.clsFunction.funcIsCTe(pDocModel) || util.fiscal.io.clsFunction.funcIsCTeOs(pDocModel))
            {
                varDateTime = util.fiscal.io.clsFunction.funcGetDateTime(pclsFilial.FirstScanCTeIn);
                if (util.fiscal.io.clsFunction.IsEmpty(pclsFilial.CTeInFirstScan))
                {
                    varDateTime = new DateTime();
                }
            }
            else if (util.fiscal.io.clsFunction.funcIsMDFe(pDocModel))
            {
                varDateTime = util.fiscal.io.clsFunction.funcGetDateTime(pclsFilial.FirstScanMDFeIn);
                if (util.fiscal.io.clsFunction.IsEmpty(pclsFilial.MDFeInFirstScan))
                {
                    varDateTime = new DateTime();
                }
            }

            return varDateTime.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Returns the last scan date as yyyyMMdd. NFe reads LastScanNFe and MDFe reads
        /// LastScanMDFe, each replaced by a date 100 years ahead when its flag is empty, which
        /// removes the upper bound. CTe and CTeOs read LastScanCTe, also under a flag test. Any
        /// other model keeps the current date.
        /// </summary>
        private string funcGetDFeInLastDate(data.fiscal.io.FilialView pclsFilial, string pDocModel)
        {
            DateTime varDateTime = DateTime.Now;

            if (util.fiscal.io.clsFunction.funcIsNFe(pDocModel))
            {
                varDateTime = util.fiscal.io.clsFunction.funcGetDateTime(pclsFilial.LastScanNFe);
                if (util.fiscal.io.clsFunction.IsEmpty(pclsFilial.NFeInLastScan))
                {
                    varDateTime = DateTime.Now.AddYears(100);
                }
            }
            else if (util.fiscal.io.clsFunction.funcIsCTe(pDocModel) || util.fiscal.io.clsFunction.funcIsCTeOs(pDocModel))
            {
                varDateTime = util.fiscal.io.clsFunction.funcGetDateTime(pclsFilial.LastScanCTe);
                if (util.fiscal.io.clsFunction.IsEmpty(pclsFilial.MDFeInLastScan))
                {
                    varDateTime = DateTime.Now.AddYears(100);
                }
            }
            else if (util.fiscal.io.clsFunction.funcIsMDFe(pDocModel))
            {
                varDateTime = util.fiscal.io.clsFunction.funcGetDateTime(pclsFilial.LastScanMDFe);
                if (util.fiscal.io.clsFunction.IsEmpty(pclsFilial.MDFeInLastScan))
                {
                    varDateTime = DateTime.Now.AddYears(100);
                }
            }

            return varDateTime.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Decides whether an event is kept, based on the first filial of the list only, because
        /// the loop exits on that filial in every branch. Without a channel, the event must lie in
        /// the filial's scan period. With a channel, funcCheckInterfaceEvtAsync must accept it for
        /// that filial. An empty list returns true.
        /// </summary>
        protected async Task<bool> funcCheckIfEventMustBeSavedAsync(clsXmlObjOption pOptions, List<data.fiscal.io.FilialView> pclsFilialList, data.fiscal.io.Event pclsEvent)
        {
            bool varMustSaveBaseOnChannel = true;
            bool varMustSaveBasedOnPeriod = true;
            foreach (data.fiscal.io.FilialView varclsFilial in pclsFilialList)
            {
                if (pOptions.ParChannel == null)
                {
                    if (await funcDFeInIsOnScanPeriodAsync(pOptions, varclsFilial, pclsEvent))
                    {
                        break;
                    }
                    varMustSaveBasedOnPeriod = false;
                    break;
                }

                if (await funcCheckInterfaceEvtAsync(varclsFilial, pOptions.ParChannel, pclsEvent))
                {
                    break;
                }

                varMustSaveBaseOnChannel = false;
                break;
            }

            if (!varMustSaveBaseOnChannel) { return false; }
            if (!varMustSaveBasedOnPeriod) { return false; }
            return true;
        }

        /// <summary>
        /// Overload for callers without a filial; the filial is then looked up from the document.
        /// </summary>
        protected async Task<bool> funcDFeInIsOnScanPeriodAsync(clsXmlObjOption pOptions, data.fiscal.io.Document pclsDoc)
        {
            return await funcDFeInIsOnScanPeriodAsync(pOptions, null, pclsDoc);
        }

        /// <summary>
        /// Key-option overload. Only ParNSUGov is copied into new XML options, so ParChannel is
        /// null and the channel shortcut never applies.
        /// </summary>
        protected async Task<bool> funcDFeInIsOnScanPeriodAsync(clsDocKeyOption pOptions, data.fiscal.io.Document pclsDoc)
        {
            clsXmlObjOption varclsOptXml = new clsXmlObjOption()
            {
                ParNSUGov = pOptions.ParNSUGov
            };
            return await funcDFeInIsOnScanPeriodAsync(varclsOptXml, null, pclsDoc);
        }

        /// <summary>
        /// Looks up the filial from pclsDoc.Filial when none is given, and returns false when it
        /// cannot be found. The document is then tested by DtEmi, or by DtAut when DtEmi is empty.
        /// A document with neither date is accepted.
        /// </summary>
        protected async Task<bool> funcDFeInIsOnScanPeriodAsync(clsXmlObjOption pOptions, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            //Nao restringe o ciclo se o canal de DFe for informado
            if (pOptions.ParChannel != null) { return true; }

            if (pclsFilial == null)
            {
                pclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsDoc.Filial);
            }

            if (pclsFilial == null) { return false; }

            //Valida se o documento está dentro do periodo de sincronizacao
            if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.DtEmi))
            {
                return (await funcDFeInIsOnScanPeriodAsync(pOptions, pclsFilial, pclsDoc.Chave, pclsDoc.DtEmi));
            }
            else if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.DtAut))
            {
                return (await funcDFeInIsOnScanPeriodAsync(pOptions, pclsFilial, pclsDoc.Chave, pclsDoc.DtAut));
            }

            return true;
        }

        /// <summary>
        /// Event variant. A null filial or event returns false; otherwise the event gets the same
        /// DtEmi-then-DtAut choice as a document.
        /// </summary>
        private async Task<bool> funcDFeInIsOnScanPeriodAsync(clsXmlObjOption pOptions, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Event pclsEvent)
        {
            if (pOptions.ParChannel != null) { return true; }

            if (pclsFilial == null || pclsEvent == null) { return false; }

            //Valida se o documento está dentro do periodo de sincronizacao
            if (!util.fiscal.io.clsFunction.IsEmpty(pclsEvent.DtEmi))
            {
                return (await funcDFeInIsOnScanPeriodAsync(pOptions, pclsFilial, pclsEvent.Chave, pclsEvent.DtEmi));
            }
            else if (!util.fiscal.io.clsFunction.IsEmpty(pclsEvent.DtAut))
            {
                return (await funcDFeInIsOnScanPeriodAsync(pOptions, pclsFilial, pclsEvent.Chave, pclsEvent.DtAut));
            }

            return true;
        }

        /// <summary>
        /// Core range test. It accepts when a channel is set, when ParNSUGov is empty, or when
        /// there is no filial. Otherwise the date is stripped of '.' and '/', so "yyyy.MM.dd"
        /// becomes "yyyyMMdd", and compared as text with the first and last dates for the model
        /// read from the key. Fixed-width digit strings compare like dates, so a date before the
        /// first or after the last is out of range, and an equal date is in range.
        /// </summary>
        private async Task<bool> funcDFeInIsOnScanPeriodAsync(clsXmlObjOption pOptions, data.fiscal.io.FilialView pclsFilial, string pDocKey, string pDocDate)
        {
            if (pOptions.ParChannel != null) { return true; }
            if (util.fiscal.io.clsFunction.IsEmpty(pOptions.ParNSUGov)) { return true; }

            if (pclsFilial == null) { return true; }

            Boolean varInFilialRange = true;

            string varDocDate = util.fiscal.io.clsFunction.funcGetValue(pDocDate, "").Replace(".", "").Replace("/", "");
            string varModel = util.fiscal.io.clsFunction.funcGetDFeModel(pDocKey);

            if (funcGetDFeInFirstDate(pclsFilial, varModel).CompareTo(varDocDate) > 0)
            {
                varInFilialRange = false;
            }

            if (funcGetDFeInLastDate(pclsFilial, varModel).CompareTo(varDocDate) < 0)
            {
                varInFilialRange = false;
            }

            return varInFilialRange;
        }

        /// <summary>
        /// Says whether a document may go through a given channel. No channel means yes, no filial
        /// means no, and a document with NSUGov set is accepted at once. Otherwise the channel must
        /// be active for the filial and must accept the document's direction and type. When the
        /// channel names a workflow, funcIsToIntegrateAsync must also return a Result of true, and
        /// a null Result counts as no.
        /// </summary>
        public async Task<bool> funcCheckInterfaceDocAsync(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Channel pclsChannel, data.fiscal.io.Document pclsDoc, int pTimes = 3)
        {
            if (pclsChannel == null) { return true; }
            if (pclsFilial == null) { return false; }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.NSUGov)) { return true; }

            bool varReturnFunc = true;

            if (!await _clsDataChannelFilial.funcIsActiveByFilialAsync(pclsChannel, pclsFilial.CNPJ)) { return false; }

            enContDirect varDirect = funcGetContDirect(pclsFilial, pclsDoc.Chave);
            enContType varType = funcGetDocContType(pclsFilial, pclsDoc);

            if (!funcDocDirectActive(pclsChannel, varDirect)) { varReturnFunc = false; }
            if (!funcDocTypeActive(pclsChannel, varType)) { varReturnFunc = false; }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.WorkFlowIdent))
            {
                util.fiscal.io.clsReturn varclsRetItemResult = await _clsWorkService.funcIsToIntegrateAsync(pclsChannel.WorkFlowIdent, pclsDoc);
                bool? varResult = (bool?)varclsRetItemResult.GetObject("Result");
                if (varResult == null) { varReturnFunc = false; }
                else if (varResult == false) { varReturnFunc = false; }
            }

            return varReturnFunc;
        }

        /// <summary>
        /// Event version of the check above, with two differences. A null channel means no. The
        /// workflow is asked about the stored document for that filial and the event's key rather
        /// than about the event itself. Direction comes from the key alone, and the type from the
        /// model of the event's key.
        /// </summary>
        public async Task<bool> funcCheckInterfaceEvtAsync(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Channel pclsChannel, data.fiscal.io.Event pEvent, int pTimes = 3)
        {
            if (pclsChannel == null) { return false; }
            if (pclsFilial == null) { return false; }

            bool varReturnFunc = true;
            if (pclsFilial == null) { return false; }
            if (pEvent == null) { return false; }

            data.fiscal.io.clsDataChannelFilial varclsDataChannelFilial = new data.fiscal.io.clsDataChannelFilial();
            if (!await varclsDataChannelFilial.funcIsActiveByFilialAsync(pclsChannel, pclsFilial.CNPJ)) { return false; }

            enContDirect varDirect = funcGetContDirect(pclsFilial, pEvent.Chave);

            enContType varType = funcGetEvtContType(pEvent);
            if (!funcDocDirectActive(pclsChannel, varDirect)) { varReturnFunc = false; }
            if (!funcDocTypeActive(pclsChannel, varType)) { varReturnFunc = false; }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.WorkFlowIdent))
            {
                data.fiscal.io.Document varDbaDoc = await _clsDataDoc.funcGetItemByKeyAsync(pclsFilial.CNPJ, pEvent.Chave);
                util.fiscal.io.clsReturn varclsRetItemResult = await _clsWorkService.funcIsToIntegrateAsync(pclsChannel.WorkFlowIdent, varDbaDoc);
                bool? varResult = (bool?)varclsRetItemResult.GetObject("Result");
                if (varResult == null) { varReturnFunc = false; }
                else if (varResult == false) { varReturnFunc = false; }
            }

            return varReturnFunc;
        }

        /// <summary>
        /// Runs clsAnalizer on the document; callers decide what to do with its errors.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcDocAnalizerAsync(Document pDocument)
        {
            return (await _clsAnalizer.funcExecuteAsync(pDocument));
        }

        /// <summary>
        /// Queues interface tasks for a document. It works out the direction, content type,
        /// validity, approval and XML presence, then passes the key as the object key and an empty
        /// event type to funcTaskInterfaceAsync. A null filial or document returns an empty result.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcTaskInterfaceDocAsync(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc, IEnumerable<data.fiscal.io.Channel> pChannels = null)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if (pclsFilial == null) { return varclsReturnFunc; }
                if (pclsDoc == null) { return varclsReturnFunc; }

                bool varDocHasXML = false;

                if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.HasXml)) { varDocHasXML = false; }
                else { varDocHasXML = true; }

                enContDirect varDirect = funcGetContDirect(pclsFilial, pclsDoc);
                enContType varType = funcGetDocContType(pclsFilial, pclsDoc);
                bool varDocIsValid = funcDocIsValid(pclsDoc);
                bool varDocIsApproved = funcDocIsApproved(pclsDoc);

                varclsReturnFunc = await funcTaskInterfaceAsync(pclsFilial, varDirect, varType, pclsDoc, pclsDoc.Chave, string.Empty, varDocHasXML, varDocIsValid, varDocIsApproved, pChannels);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Queues interface tasks for an event, skipping dummy event types. The stored document for
        /// the filial and key chooses the direction. When none is stored, funcGetDocFromKey builds
        /// one from the key, and only if that is also null is the direction taken from the key
        /// alone. The object key is Chave-tpEvento-nSeqEvento, and the XML, validity and approval
        /// flags come from the caller.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcTaskInterfaceEventAsync(data.fiscal.io.FilialView pclsFilial, Event pEvent, bool pDocHasXml, bool pDocIsValid, bool pDocIsApproved, IEnumerable<data.fiscal.io.Channel> pChannels = null)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {

                if (pclsFilial == null) { return varclsReturnFunc; }
                if (pEvent == null) { return varclsReturnFunc; }

                if (_clsDFeCodes.IsDummyEvent(pEvent.tpEvento))
                {
                    // evento postado localmente para orientar o usuário, não deve ser
                    // tratato nos outros organismos e nem na integração
                    return varclsReturnFunc; 
                }

                data.fiscal.io.Document varclsDoc = await _clsDataDoc.funcGetItemByKeyAsync(pclsFilial.CNPJ, pEvent.Chave);

                if (varclsDoc == null)
                {
                    varclsDoc = _clsDataDoc.funcGetDocFromKey(pclsFilial.CNPJ, pEvent.Chave);
                }

                string varDFeSource = pEvent.Chave + "-" + pEvent.tpEvento + "-" + pEvent.nSeqEvento;

                string varModel = util.fiscal.io.clsFunction.funcGetDFeModel(pEvent.Chave);
                enContDirect varDirect = enContDirect.NotDefined;

                if (varclsDoc != null)
                {
                    varDirect = funcGetContDirect(pclsFilial, varclsDoc);
                }
                else
                {
                    varDirect = funcGetContDirect(pclsFilial, pEvent.Chave);
                }

                enContType varType = funcGetEvtContType(pEvent);
                
                // A new empty Document is passed when none was found, so the later workflow call
                // receives an object instead of null.
                if (varclsDoc == null) { varclsDoc = new Document(); }

                varclsReturnFunc = await funcTaskInterfaceAsync(pclsFilial, varDirect, varType, varclsDoc, varDFeSource, pEvent.tpEvento, pDocHasXml, pDocIsValid, pDocIsApproved, pChannels);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Direction rule for a document. It is outgoing when the key contains the filial's CNPJ,
        /// when Emitida is set, or when the row's Filial equals its EmitID, and incoming otherwise.
        /// NotDefined is never returned.
        /// </summary>
        private enContDirect funcGetContDirect(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            enContDirect varDirect = enContDirect.NotDefined;

            if (util.fiscal.io.clsFunction.Contains(pclsDoc.Chave, pclsFilial.CNPJ))
            {
                varDirect = enContDirect.DocOut;
            }
            else if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Emitida))
            {
                varDirect = enContDirect.DocOut;
            }
            else if (util.fiscal.io.clsFunction.IsEqual(pclsDoc.Filial, pclsDoc.EmitID))
            {
                varDirect = enContDirect.DocOut;
            }
            else
            {
                varDirect = enContDirect.DocIn;
            }

            return varDirect;
        }

        /// <summary>
        /// Key-only version: the direction is outgoing exactly when the key contains the filial's
        /// CNPJ.
        /// </summary>
        private enContDirect funcGetContDirect(data.fiscal.io.FilialView pclsFilial, string pChave)
        {
            enContDirect varDirect = enContDirect.NotDefined;

            if (util.fiscal.io.clsFunction.Contains(pChave, pclsFilial.CNPJ))
            {
                varDirect = enContDirect.DocOut;
            }
            else
            {
                varDirect = enContDirect.DocIn;
            }

            return varDirect;
        }

        /// <summary>
        /// Replays every stored event of the key onto the document, in the order the data helper
        /// returns them, through funcCheckDocEventLink. The same document object is changed and
        /// returned.
        /// </summary>
        public async Task<data.fiscal.io.Document> funcCheckDocEventLinkAsync(data.fiscal.io.Document pclsDoc)
        {
            List<data.fiscal.io.Event> varDbaEventList = await _clsDataEvent.funcGetEventListByKeyAsync(pclsDoc.Chave);
            foreach (data.fiscal.io.Event varclsDbaItem in varDbaEventList)
            {
                pclsDoc = funcCheckDocEventLink(pclsDoc, varclsDbaItem);
            }
            return pclsDoc;
        }

        /// <summary>
        /// Updates the document's event flags and dates from one event and returns the same object.
        /// A cancel event sets cStat to "101", sets HasCancelEvent and derives Canceled and
        /// xMotivo. A rejection sets HasCancelEvent, and a rejection cancel clears it and empties
        /// the manifest fields. The CTe, MDFe, two Suf and manifest sections each keep the event
        /// with the latest authorisation stamp.
        /// </summary>
        protected data.fiscal.io.Document funcCheckDocEventLink(data.fiscal.io.Document pclsDoc, data.fiscal.io.Event pclsEvent)
        {
            string varSqlList = _clsDFeCodes.funcGetDummyEvtSqlList();

            if (_clsDFeCodes.IsDocCancel(pclsEvent.tpEvento))
            {
                pclsDoc.cStat = "101";
                pclsDoc.HasCancelEvent = "X";
                pclsDoc.Canceled = _clsDFeCodes.GetCanceled(pclsDoc);
                pclsDoc.xMotivo = _clsDFeCodes.GetStatusDesc(pclsDoc.Model, pclsDoc.cStat, "");
            }
            else if (_clsDFeCodes.IsEventReject(pclsEvent.tpEvento))
            {
                pclsDoc.HasCancelEvent = "X";
            }
            else if (_clsDFeCodes.IsEventRejectCancel(pclsEvent.tpEvento))
            {
                pclsDoc.HasCancelEvent = "";
                pclsDoc.ManifData = pclsDoc.ManifHora = pclsDoc.ManifCode = string.Empty;
            }

            // varSqlList is one string, so this test is a substring match of tpEvento inside it.
            if (!varSqlList.Contains(pclsEvent.tpEvento))
            {
                pclsDoc.HasEvent = "X";
            }
            else
            {
                pclsDoc.HasEvent = string.Empty;
            }

            if (_clsDFeCodes.IsEventCTeLink(pclsEvent.tpEvento))
            {
                // Date and time are joined and compared as plain strings, which orders by time
                // only when both sides use the same fixed formats. An empty stored stamp loses to
                // any event that has one, since a non-empty string sorts after an empty one.
                string varLast = util.fiscal.io.clsFunction.funcGetValue(pclsEvent.DtAut, "") + util.fiscal.io.clsFunction.funcGetValue(pclsEvent.HrAut, "");
                string varNew = util.fiscal.io.clsFunction.funcGetValue(pclsDoc.CTeEvtData, "") + util.fiscal.io.clsFunction.funcGetValue(pclsDoc.CTeEvtHora, "");
                if (varLast.CompareTo(varNew) > 0)
                {
                    // The newest CTe link event decides the flag: a cancel type clears HasCTeEvent
                    // and any other type sets it. An older event changes nothing.
                    if (_clsDFeCodes.IsEventCTeLinkCancel(pclsEvent.tpEvento))
                    {
                        pclsDoc.HasCTeEvent = string.Empty;
                    }
                    else
                    {
                        pclsDoc.HasCTeEvent = "X";
                    }

                    pclsDoc.CTeEvtData = pclsEvent.DtAut;
                    pclsDoc.CTeEvtHora = pclsEvent.HrAut;
                }
            }

            if (_clsDFeCodes.IsEventMDFeLink(pclsEvent.tpEvento))
            {
                string varLast = util.fiscal.io.clsFunction.funcGetValue(pclsEvent.DtAut, "") + util.fiscal.io.clsFunction.funcGetValue(pclsEvent.HrAut, "");
                string varNew = util.fiscal.io.clsFunction.funcGetValue(pclsDoc.MDFeEvtData, "") + util.fiscal.io.clsFunction.funcGetValue(pclsDoc.MDFeEvtHora, "");
                if (varLast.CompareTo(varNew) > 0)
                {
                    if (_clsDFeCodes.IsEventMDFeLinkCancel(pclsEvent.tpEvento))
                    {
                        pclsDoc.HasMDFeEvent = string.Empty;
                    }
                    else
                    {
                        pclsDoc.HasMDFeEvent = "X";
                    }

                    pclsDoc.MDFeEvtData = pclsEvent.DtAut;
                    pclsDoc.MDFeEvtHora = pclsEvent.HrAut;
                }
            }

            if (_clsDFeCodes.IsEventSufVistLink(pclsEvent.tpEvento))
            {
                // Unlike the CTe and MDFe sections, HasSufVistEvent is set for any such event,
                // even an older one; only the dates wait for a newer stamp.
                pclsDoc.HasSufVistEvent = "X";

                string varLast = util.fiscal.io.clsFunction.funcGetValue(pclsEvent.DtAut, "") + util.fiscal.io.clsFunction.funcGetValue(pclsEvent.HrAut, "");
                string varNew = util.fiscal.io.clsFunction.funcGetValue(pclsDoc.SufVistEvtData, "") + util.fiscal.io.clsFunction.funcGetValue(pclsDoc.SufVistEvtHora, "");
                if (varLast.CompareTo(varNew) > 0)
                {
                    pclsDoc.SufVistEvtData = pclsEvent.DtAut;
                    pclsDoc.SufVistEvtHora = pclsEvent.HrAut;
                }
            }

            if (_clsDFeCodes.IsEventSufInteLink(pclsEvent.tpEvento))
            {
                pclsDoc.HasSufInteEvent = "X";

                string varLast = util.fiscal.io.clsFunction.funcGetValue(pclsEvent.DtAut, "") + util.fiscal.io.clsFunction.funcGetValue(pclsEvent.HrAut, "");
                string varNew = util.fiscal.io.clsFunction.funcGetValue(pclsDoc.SufInteEvtData, "") + util.fiscal.io.clsFunction.funcGetValue(pclsDoc.SufInteEvtHora, "");
                if (varLast.CompareTo(varNew) > 0)
                {
                    pclsDoc.SufInteEvtData = pclsEvent.DtAut;
                    pclsDoc.SufInteEvtHora = pclsEvent.HrAut;
                }
            }

            if (_clsDFeCodes.IsEventManifest(pclsEvent.tpEvento))
            {
                string varLast = util.fiscal.io.clsFunction.funcGetValue(pclsEvent.DtAut, "") + util.fiscal.io.clsFunction.funcGetValue(pclsEvent.HrAut, "");
                string varNew = util.fiscal.io.clsFunction.funcGetValue(pclsDoc.ManifData, "") + util.fiscal.io.clsFunction.funcGetValue(pclsDoc.ManifHora, "");
                // An empty ManifCode takes the event even when its stamp is not newer, so the
                // first manifest event always fills the fields.
                if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.ManifCode) || varLast.CompareTo(varNew) > 0)
                {
                    pclsDoc.ManifCode = pclsEvent.tpEvento;
                    pclsDoc.ManifData = pclsEvent.DtAut;
                    pclsDoc.ManifHora = pclsEvent.HrAut;
                }
            }
            return pclsDoc;
        }

        /// <summary>
        /// Reapplies one event to every stored document with its key and saves each one. For each
        /// document it clones the row, updates the flags from the event, sets the status stamp when
        /// a batch number is given, derives validity and approval, applies the tag step, passes the
        /// original row to funcSetBuffer, saves the clone and, unless _Reload is set, runs the
        /// analyser. Errors are collected and the loop keeps going.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcAnalizeMainDocumentAsync(data.fiscal.io.Event pEventHeader, clsXmlObjOption pOptions)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            // With no stored documents, the defaults are returned: DocIsValid true, DocIsApproved
            // false and DocHasXML false. Otherwise DocHasXML is true if any document had XML,
            // while the other two hold the last document's values.
            bool varDocIsValid = true;
            bool varDocIsApproved = false;
            bool varDocHasXML = false;

            try
            {
                List<data.fiscal.io.Document> varDocList = await funcGetDocListAsync(pEventHeader.Chave);

                foreach (data.fiscal.io.Document varclsItem in varDocList)
                {
                    data.fiscal.io.Document varDocUpdate = varclsItem.GetClone();
                    varDocUpdate = funcCheckDocEventLink(varDocUpdate, pEventHeader);

                    if (!util.fiscal.io.clsFunction.IsEmpty(pOptions.ParBatchNum))
                    {
                        varDocUpdate.DFeDtStat = System.DateTime.Now.ToString("yyyy.MM.dd");
                        varDocUpdate.DFeHrStat = System.DateTime.Now.ToString("HH:mm:ss");
                    }

                    if (!util.fiscal.io.clsFunction.IsEmpty(varDocUpdate.HasXml)) { varDocHasXML = true; }
                    varDocIsValid = funcDocIsValid(varDocUpdate);
                    varDocIsApproved = funcDocIsApproved(varDocUpdate);

                    //Verifica se a NF será registrada com o Ticket
                    util.fiscal.io.clsReturn varclsRetItemTag = await funcTagSettingAsync(varDocUpdate, pOptions.ParChannel);
                    if (varclsRetItemTag.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRetItemTag.Messages);
                    }

                    // The tag step returns the document under "Object". When that value is
                    // missing, the clone is saved as it was.
                    data.fiscal.io.Document item = varclsRetItemTag.GetObject<Document>("Object");
                    if (item != null) { varDocUpdate = item; }

                    _clsDataDoc.funcSetBuffer(varclsItem);
                    await _clsDataDoc.funcUpdateAsync(varDocUpdate);

                    //Solicita a analize da chave
                    if (!_Reload)
                    {
                        util.fiscal.io.clsReturn varclsRetItemAnalize = await funcDocAnalizerAsync(varDocUpdate);
                        if (varclsRetItemAnalize.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetItemAnalize);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("DocIsValid", varDocIsValid));
            varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("DocIsApproved", varDocIsApproved));
            varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("DocHasXML", varDocHasXML));
            return varclsReturnFunc;
        }

        /// <summary>
        /// A document with an XML error still counts as valid when FisIoApi is set.
        /// </summary>
        public bool funcDocIsValid(data.fiscal.io.Document pDocument)
        {
            if (pDocument == null) { return false; }
            if (util.fiscal.io.clsFunction.IsEmpty(pDocument.XmlError)) { return true; }

            //A NFe veio com erros, porém foi interpretada pelo organismo
            if (!util.fiscal.io.clsFunction.IsEmpty(pDocument.FisIoApi)) { return true; }

            return false;
        }

        /// <summary>
        /// A document counts as approved unless its Canceled code is "X", "D" or "R", its code is
        /// "I" with no protocol, or it carries a cancel event. A null document is not approved,
        /// while "I" with a protocol is.
        /// </summary>
        public bool funcDocIsApproved(data.fiscal.io.Document pDocument)
        {
            if (pDocument == null) { return false; }

            if (util.fiscal.io.clsFunction.IsEqual(pDocument.Canceled, "X", "D", "R", false)) { return false; }
            if (util.fiscal.io.clsFunction.IsEqual(pDocument.Canceled, "I") && util.fiscal.io.clsFunction.IsEmpty(pDocument.Protc)) { return false; }
            if (!util.fiscal.io.clsFunction.IsEmpty(pDocument.HasCancelEvent)) { return false; }

            return true;
        }

        /// <summary>
        /// Classifies a document by the model inside its key. For NFe, a row without XML is
        /// NFeDist, a row whose taker is the filial is NFeDocTom, and any other is NFeDocTer. CTe
        /// splits the same way by taker but has no distribution case. NFCe, MDFe, CFe-SAT and NFSe
        /// each map to one type. Any other model stays NotDefined, which makes
        /// funcTaskInterfaceAsync return at once.
        /// </summary>
        private enContType funcGetDocContType(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pDocument)
        {
            enContType varType = enContType.NotDefined;
            string varDocModel = util.fiscal.io.clsFunction.funcGetDFeModel(pDocument.Chave);

            if (util.fiscal.io.clsFunction.funcIsNFe(varDocModel))
            {

                if (util.fiscal.io.clsFunction.IsEmpty(pDocument.HasXml))
                {
                    varType = enContType.NFeDist;
                }
                else if (util.fiscal.io.clsFunction.IsEqual(pDocument.TomaID, pclsFilial.CNPJ))
                {
                    varType = enContType.NFeDocTom;
                }
                else
                {
                    varType = enContType.NFeDocTer;
                }
            }
            else if (util.fiscal.io.clsFunction.funcIsNFCe(varDocModel))
            {
                varType = enContType.NFCeDoc;
            }
            else if (util.fiscal.io.clsFunction.funcIsCTe(varDocModel))
            {
                if (util.fiscal.io.clsFunction.IsEqual(pDocument.TomaID, pclsFilial.CNPJ))
                {
                    varType = enContType.CTeDocTom;
                }
                else
                {
                    varType = enContType.CTeDocTer;
                }
            }
            else if (util.fiscal.io.clsFunction.funcIsMDFe(varDocModel))
            {
                varType = enContType.MDFeDoc;
            }
            else if (util.fiscal.io.clsFunction.funcIsCFeSat(varDocModel))
            {
                varType = enContType.CFeSatDoc;
            }
            else if (util.fiscal.io.clsFunction.funcIsNFSe(varDocModel))
            {
                varType = enContType.NFSeDoc;
            }

            return varType;
        }

        /// <summary>
        /// Event classification by the model of the event's key: one event type per model, and
        /// NotDefined for a null event or an unknown model.
        /// </summary>
        private enContType funcGetEvtContType(data.fiscal.io.Event pEvent)
        {
            enContType varType = enContType.NotDefined;
            if (pEvent == null) { return varType; }
            string varDocModel = util.fiscal.io.clsFunction.funcGetDFeModel(pEvent.Chave);

            if (util.fiscal.io.clsFunction.funcIsNFe(varDocModel))
            {
                varType = enContType.NFeEvt;
            }
            else if (util.fiscal.io.clsFunction.funcIsNFCe(varDocModel))
            {
                varType = enContType.NFCeEvt;
            }
            else if (util.fiscal.io.clsFunction.funcIsCTe(varDocModel))
            {
                varType = enContType.CTeEvt;
            }
            else if (util.fiscal.io.clsFunction.funcIsMDFe(varDocModel))
            {
                varType = enContType.MDFeEvt;
            }
            else if (util.fiscal.io.clsFunction.funcIsCFeSat(varDocModel))
            {
                varType = enContType.CFeSatEvt;
            }
            else if (util.fiscal.io.clsFunction.funcIsNFSe(varDocModel))
            {
                varType = enContType.NFSeEvt;
            }

            return varType;
        }

        /// <summary>
        /// Queues one interface task for each active sender channel of the filial that accepts this
        /// object. Each channel passes, in order, the direction, event filter, content type,
        /// XML-presence, validity and approval, legal-validation and workflow checks; the first
        /// failing check skips it. A passing channel is scheduled by its TypeInt, and ActionDone is
        /// set whenever a task is scheduled. A NotDefined type returns before any lookup.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcTaskInterfaceAsync(data.fiscal.io.FilialView pclsFilial, enContDirect pDirect, enContType pType, Document pclsDoc, string pclsObjKey, string pTpEvento, bool pDocHasXml, bool pDocIsValid, bool pDocIsApproved, IEnumerable<data.fiscal.io.Channel> pChannelList = null)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if (pType == enContType.NotDefined) { return varclsReturnFunc; }
                // A non-empty NotExportWithoutJurVal makes every non-receiving channel refuse
                // invalid documents, even channels without DocOutOnlyValid.
                string varNotExportWithoutJurVal = await _clsDataParam.funcGetAsync("NotExportWithoutJurVal", true, true, false);

                data.fiscal.io.clsDataChannelFilial varclsDataChannelFilial = new data.fiscal.io.clsDataChannelFilial();
                List<data.fiscal.io.Channel> varChannelList = await varclsDataChannelFilial.funcGetActiveSenderListAsync(pclsFilial.CNPJ);

                if (pChannelList != null && varChannelList != null)
                {
                    // Filtering keeps the order of the filial's list. A null pChannelList keeps
                    // every channel, while an empty one leaves none.
                    varChannelList = varChannelList.Where(c => pChannelList.Any(sc => util.fiscal.io.clsFunction.IsEqual(sc.ID, c.ID))).ToList();
                }

                if (varChannelList == null) { return varclsReturnFunc; }
                util.fiscal.io.clsReturn varclsRetSrvItem = new util.fiscal.io.clsReturn();

                foreach (data.fiscal.io.Channel varChannel in varChannelList)
                {
                    string varChannelType = util.fiscal.io.clsFunction.funcGetValue(varChannel.TypeInt, "");

                    if (!funcDocDirectActive(varChannel, pDirect)) { continue; }
                    if (!funcCheckEventFilter(varChannel, pDirect, pTpEvento)) { continue; }
                    if (!funcDocTypeActive(varChannel, pType)) { continue; }
                    if (!funcEventHasDocWithXml(varChannel, pDirect, pTpEvento, pDocHasXml)) { continue; }
                    // Validity and approval are only enforced on channels with DocOutOnlyValid
                    // set.
                    if (!util.fiscal.io.clsFunction.IsEmpty(varChannel.DocOutOnlyValid))
                    {
                        if (!funcDocOutOnlyValid(varChannel, pDirect, pDocIsValid)) { continue; }
                        if (!funcDocOutOnlyApproved(varChannel, pDirect, pDocIsApproved)) { continue; }
                    }

                    if (!util.fiscal.io.clsFunction.IsEmpty(varNotExportWithoutJurVal))
                    {
                        if (!funcDocOutOnlyValid(varChannel, pDirect, pDocIsValid, true)) { continue; }
                    }

                    if (!util.fiscal.io.clsFunction.IsEmpty(varChannel.WorkFlowIdent))
                    {
                        util.fiscal.io.clsReturn varclsRetItemResult = await _clsWorkService.funcIsToIntegrateAsync(varChannel.WorkFlowIdent, pclsDoc);
                        // A workflow error is recorded but does not stop the loop. The channel is
                        // skipped unless Result is exactly true.
                        if (varclsRetItemResult.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetItemResult);
                        }

                        bool? varResult = (bool?)varclsRetItemResult.GetObject("Result");
                        if (varResult == null) { continue; }
                        else if (varResult == false) { continue; }
                    }

                    // Each recognised TypeInt, compared case-sensitively with Equals, maps to a
                    // scheduler method name ending in "-SAIDA". An unknown type schedules nothing
                    // and leaves ActionDone as it was.
                    if (varChannelType.Equals("FOLDER"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "PASTA-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("FTP"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "FTP-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("EMAIL"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "EMAIL-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("APIWEB"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "APIWEB-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("APISOC"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "APISOCKET-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }


                    if (varChannelType.Equals("PLUGIN"))
                    {
                        clsPluginService varclsPlugSrv = new clsPluginService();
                        IPlugin varclsPlugin = varclsPlugSrv.funcGetByGuid(varChannel.Plugin_Guid);
                        // A plugin that is not found skips only this channel, so channels later
                        // in the list are still processed.
                        if (varclsPlugin == null) { continue; }

                        // The method name is the plugin's Name with its spaces cleared plus
                        // "-SAIDA"; for example, "My Plugin" gives "MyPlugin-SAIDA".
                        string varPluginMethod = util.fiscal.io.clsFunction.funcClearAllSpaces(varclsPlugin.Name) + "-SAIDA";

                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, varPluginMethod, pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("QUESTOR"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "QUESTOR-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("OMIE"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "OMIE-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("MLIVRE"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "MLIVRE-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("BLING"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "BLING-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
                        }
                    }

                    if (varChannelType.Equals("CDRIVE"))
                    {
                        varclsRetSrvItem = await funcScheduleInterfaceAsync(pclsFilial, "CDRIVE-SAIDA", pclsObjKey, varChannel);
                        varclsReturnFunc.ActionDone = true;
                        if (varclsRetSrvItem.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetSrvItem);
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

        private bool funcCheckEventFilter(Channel pclsChannel, enContDirect pDirect, string ptpEvento)
        {
            string varEvtFilter = util.fiscal.io.clsFunction.funcGetValue(pclsChannel.EventFilter, "").ToUpper();
            string varproposal = util.fiscal.io.clsFunction.funcGetValue(pclsChannel.Proposal, "");

            if (util.fiscal.io.clsFunction.IsEmpty(ptpEvento)) { return true; }
            if (util.fiscal.io.clsFunction.IsEqual(varEvtFilter, "TODOS")) { return true; }
            if (util.fiscal.io.clsFunction.IsEqual(varproposal, "RECEIV")) { return true; }
            if (util.fiscal.io.clsFunction.IsEmpty(varEvtFilter)) { return true; }
            if (util.fiscal.io.clsFunction.Contains(varEvtFilter, ptpEvento)) { return true; }
            return false;
        }

        /// <summary>
        /// A channel accepts a direction only when the matching flag, DocIn or DocOut, is set.
        /// NotDefined never passes.
        /// </summary>
        private bool funcDocDirectActive(Channel pclsChannel, enContDirect pDirect)
        {
            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.DocIn) && pDirect.Equals(enContDirect.DocIn))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.DocOut) && pDirect.Equals(enContDirect.DocOut))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validity gate. Receiving channels always pass. With pForceNotExportInvalid, an invalid
        /// document fails on any other channel; otherwise it fails only where DocOutOnlyValid is
        /// set.
        /// </summary>
        private bool funcDocOutOnlyValid(Channel pclsChannel, enContDirect pDirect, bool pIsDocValid, bool pForceNotExportInvalid = false)
        {
            if (util.fiscal.io.clsFunction.IsEqual(util.fiscal.io.clsFunction.funcGetValue(pclsChannel.Proposal, ""), "RECEIV")) { return true; }

            if (pForceNotExportInvalid && !pIsDocValid) { return false; }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.DocOutOnlyValid) && !pIsDocValid)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Approval gate, governed by the same DocOutOnlyValid flag as the validity gate. Receiving
        /// channels always pass.
        /// </summary>
        private bool funcDocOutOnlyApproved(Channel pclsChannel, enContDirect pDirect, bool pIsDocApproved)
        {
            if (util.fiscal.io.clsFunction.IsEqual(util.fiscal.io.clsFunction.funcGetValue(pclsChannel.Proposal, ""), "RECEIV")) { return true; }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.DocOutOnlyValid) && !pIsDocApproved)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// On channels with EventIfDocHasXML set, an event passes only when its document has XML.
        /// Documents and receiving channels always pass.
        /// </summary>
        private bool funcEventHasDocWithXml(Channel pclsChannel, enContDirect pDirect, string ptpEvento, bool pDocHasXml)
        {
            if (util.fiscal.io.clsFunction.IsEqual(util.fiscal.io.clsFunction.funcGetValue(pclsChannel.Proposal, ""), "RECEIV")) { return true; }

            if (util.fiscal.io.clsFunction.IsEmpty(ptpEvento)) { return true; }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.EventIfDocHasXML) && !pDocHasXml)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches a content type against the channel's flags. Each specific flag admits its own
        /// type, while the broader NFeDoc and CTeDoc flags admit both the taker and third-party
        /// variants of their model. NFeDist is admitted only by its own flag, and NotDefined never
        /// matches.
        /// </summary>
        private bool funcDocTypeActive(Channel pclsChannel, enContType pType)
        {
            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFeDocTom) && pType.Equals(enContType.NFeDocTom))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFeDocTer) && pType.Equals(enContType.NFeDocTer))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFeDoc))
            {
                if (pType.Equals(enContType.NFeDocTom) || pType.Equals(enContType.NFeDocTer))
                {
                    return true;
                }
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFeDist) && pType.Equals(enContType.NFeDist))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFeEvt) && pType.Equals(enContType.NFeEvt))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFCeDoc) && pType.Equals(enContType.NFCeDoc))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFCeEvt) && pType.Equals(enContType.NFCeEvt))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.CFeSatDoc) && pType.Equals(enContType.CFeSatDoc))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.CFeSatEvt) && pType.Equals(enContType.CFeSatEvt))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.CTeDocTom) && pType.Equals(enContType.CTeDocTom))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.CTeDocTer) && pType.Equals(enContType.CTeDocTer))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.CTeDoc))
            {
                if (pType.Equals(enContType.CTeDocTom) || pType.Equals(enContType.CTeDocTer))
                {
                    return true;
                }
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.CTeEvt) && pType.Equals(enContType.CTeEvt))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.MDFeDoc) && pType.Equals(enContType.MDFeDoc))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.MDFeEvt) && pType.Equals(enContType.MDFeEvt))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFSeDoc) && pType.Equals(enContType.NFSeDoc))
            {
                return true;
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.NFSeEvt) && pType.Equals(enContType.NFSeEvt))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forwards to the scheduler, adding a fixed 3 as the last argument.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcScheduleInterfaceAsync(data.fiscal.io.FilialView pclsFilial, string pDocType, string pDocKey, data.fiscal.io.Channel pclsChannel)
        {
            return (await _clsScheduler.funcAddTaskToInterfaceAsync(pclsFilial, pDocType, pDocKey, pclsChannel, 3));
        }

        /// <summary>
        /// Finds the document's filial and runs the main download rule with pNFeInBot false. An
        /// unknown filial returns an empty result.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcTaskDownloadXmlAsync(Document pclsDoc, bool pReload, string pBatchNum)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                data.fiscal.io.FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsDoc.Filial);
                if (varclsFilial == null) { return varclsReturnFunc; }
                varclsReturnFunc = await funcTaskDownloadXmlAsync(varclsFilial, pclsDoc, pReload, pBatchNum, false);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Decides whether to queue an XML download for a document, and which scheduler task to
        /// use. Nothing happens on reload or when any skip rule below holds. A filial setting must
        /// then enable auto download for the case: NFeInBotDownAuto on the bot path, NFeDownAuto
        /// for received NFe, or NFeOutDownAuto, NFCeOutDownAuto or CTeOutDownAuto for emitted
        /// documents. Received documents whose setting is "X" get funcAddTaskToCienciaOperacaoAsync
        /// unless Canceled is "X" or "C"; all other enabled cases download without manifest.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcTaskDownloadXmlAsync(data.fiscal.io.FilialView pclsFilial, Document pclsDoc, bool pReload, string pBatchNum, bool pNFeInBot = false)
        {
            //Percorre os canais ligados à NFe, caso algum esteja marcado para salvar o XML automaticamente criar regra
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if (pReload == true) { return varclsReturnFunc; }

                bool varMustExecute = true;

                // The skips, in order: Canceled "I"; a stored XML without error; a stored XML read
                // through FisIoApi; a received document whose taker is not the filial; a received
                // document with any Canceled code; and, outside the bot path, a source other than
                // SEFAZ.
                if (util.fiscal.io.clsFunction.IsEqual(pclsDoc.Canceled, "I")) { varMustExecute = false; }
                else if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.HasXml) && util.fiscal.io.clsFunction.IsEmpty(pclsDoc.XmlError)) { varMustExecute = false; }
                else if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.HasXml) && !util.fiscal.io.clsFunction.IsEmpty(pclsDoc.FisIoApi)) { varMustExecute = false; }
                else if (!util.fiscal.io.clsFunction.IsEqual(pclsFilial.CNPJ, pclsDoc.TomaID) && util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Emitida)) { varMustExecute = false; }
                else if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Emitida) && !util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Canceled)) { varMustExecute = false; }
                else if (!util.fiscal.io.clsFunction.IsEqual(pclsDoc.DFeSource, "SEFAZ", true) && !pNFeInBot) { varMustExecute = false; }

                if (!varMustExecute) { return varclsReturnFunc; }

                bool varBaseOnFilialConfig = false;
                string varModel = util.fiscal.io.clsFunction.funcGetDFeModel(pclsDoc.Chave);

                if (pNFeInBot)
                {
                    if (!util.fiscal.io.clsFunction.IsEmpty(pclsFilial.NFeInBotDownAuto))
                    {
                        varBaseOnFilialConfig = true;
                    }
                }
                else
                {
                    if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Emitida))
                    {
                        if (util.fiscal.io.clsFunction.funcIsNFe(varModel) && !util.fiscal.io.clsFunction.IsEmpty(pclsFilial.NFeDownAuto))
                        {
                            varBaseOnFilialConfig = true;
                        }
                    }
                    else
                    {
                        if (util.fiscal.io.clsFunction.funcIsNFe(varModel) && !util.fiscal.io.clsFunction.IsEmpty(pclsFilial.NFeOutDownAuto))
                        {
                            varBaseOnFilialConfig = true;
                        }
                        else if (util.fiscal.io.clsFunction.funcIsNFCe(varModel) && !util.fiscal.io.clsFunction.IsEmpty(pclsFilial.NFCeOutDownAuto))
                        {
                            varBaseOnFilialConfig = true;
                        }
                        else if (util.fiscal.io.clsFunction.funcIsCTe(varModel) && !util.fiscal.io.clsFunction.IsEmpty(pclsFilial.CTeOutDownAuto))
                        {
                            varBaseOnFilialConfig = true;
                        }
                    }
                }

                if (!varBaseOnFilialConfig) { return varclsReturnFunc; }

                if (pNFeInBot && util.fiscal.io.clsFunction.IsEqual(pclsFilial.NFeInBotDownAuto, "X"))
                {
                    if (util.fiscal.io.clsFunction.IsEqual(pclsDoc.Canceled, "X", "C", false)) { return varclsReturnFunc; }

                    //Enfilera na data limite igual a 01 março 1900 para que seja processada como os dados meses antigos aquele mais próximo da data atual (240)
                    varclsReturnFunc = await _clsScheduler.funcAddTaskToCienciaOperacaoAsync(pclsFilial, pclsDoc.Chave, pBatchNum, 240);
                }
                else if (pNFeInBot && util.fiscal.io.clsFunction.IsEqual(pclsFilial.NFeInBotDownAuto, "W"))
                {
                    varclsReturnFunc = await _clsScheduler.funcAddTaskToDownloadWithoutManAsync(pclsFilial, pclsDoc.Chave, pBatchNum);
                }
                else if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Emitida) && util.fiscal.io.clsFunction.IsEqual(pclsFilial.NFeDownAuto, "X"))
                {
                    if (util.fiscal.io.clsFunction.IsEqual(pclsDoc.Canceled, "X", "C", false)) { return varclsReturnFunc; }

                    //Enfilera na data limite igual a 01 março 1900 para que seja processada como os dados meses antigos aquele mais próximo da data atual (240)
                    varclsReturnFunc = await _clsScheduler.funcAddTaskToCienciaOperacaoAsync(pclsFilial, pclsDoc.Chave, pBatchNum, 240);
                }
                else
                {
                    varclsReturnFunc = await _clsScheduler.funcAddTaskToDownloadWithoutManAsync(pclsFilial, pclsDoc.Chave, pBatchNum);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        public async Task<util.fiscal.io.clsReturn> funcAddTaskToDownloadWithoutManAsync(data.fiscal.io.FilialView pclsFilial, string pDocKey, string pBatchNum)
        {
            return (await _clsScheduler.funcAddTaskToDownloadWithoutManAsync(pclsFilial, pDocKey, pBatchNum));
        }

        /// <summary>
        /// Queues a status query unless the NotStatusQuery parameter is set, or the document is a
        /// received one and pDFeSource is SEFAZ. The document's own BatchNum is used, and
        /// pSystemAct and pTimes are forwarded together with true.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcTaskStatusQueryWebServiceAsync(data.fiscal.io.FilialView pclsFilial, Document pclsDoc, string pDFeSource, bool pSystemAct = false, int pTimes = 3)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            data.fiscal.io.clsDataParameter varclsDataParameter = new data.fiscal.io.clsDataParameter();

            if (!util.fiscal.io.clsFunction.IsEmpty(await varclsDataParameter.funcGetAsync("NotStatusQuery", true, true, false)))
            {
                return varclsReturnFunc;
            }

            if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.Emitida) && util.fiscal.io.clsFunction.IsEqual(pDFeSource, "SEFAZ", true)) { return varclsReturnFunc; }
            return await _clsScheduler.funcTaskStatusQueryWebServiceAsync(pclsFilial, pclsDoc.Chave, pclsDoc.BatchNum, pSystemAct, pTimes, true);
        }

        public async Task<util.fiscal.io.clsReturn> funcTaskStatusQueryWithouManAsync(data.fiscal.io.FilialView pclsFilial, Document pclsDoc, string pBatchNum)
        {
            return await _clsScheduler.funcAddTaskStatusQueryWithouManAsync(pclsFilial, pclsDoc.Chave, pBatchNum);
        }

        /// <summary>
        /// Copies a stored XML to every destination folder and file name that clsSrvGeral derives
        /// under pFolderPath, overwriting existing files; two folders and two names give four
        /// copies. A missing source adds error "9999" with the path and stops. funcReleaseBinary
        /// runs only after all copies succeed, and an exception skips it and is recorded.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcDownloadAsync(data.fiscal.io.FilialView pclsFilial, string pChave, string pFolderPath, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varFilePathOrigin = await data.fiscal.io.clsDataGeral.funcGetBinaryFileAsync(_clsConfig, pclsFilial, pChave, pclsDoc, "XML");
                if (!System.IO.File.Exists(varFilePathOrigin))
                {
                    string varMessage = "Arquivo XML não encontrado " + varFilePathOrigin;
                    varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage));
                    return varclsReturnFunc;
                }

                string varRootDestin = pFolderPath + "\\";
                List<string> varPathList = await clsSrvGeral.funcGetFolderPathAsync(null, varRootDestin, varFilePathOrigin, pChave, pclsFilial.CNPJ, "XML", pclsDoc);
                foreach (string varDestItem in varPathList)
                {
                    // The file-name list is rebuilt for each folder from the same arguments.
                    List<string> varFileList = await clsSrvGeral.funcGetFileNameAsync(null, varRootDestin, varFilePathOrigin, pChave, pclsFilial.CNPJ, "XML", pclsDoc);
                    foreach (string varFileName in varFileList)
                    {
                        string varFilePathDestin = varDestItem + "\\" + varFileName;
                        varFilePathDestin = util.fiscal.io.clsFunction.funcFixFilePath(varFilePathDestin);
                        System.IO.File.Copy(varFilePathOrigin, varFilePathDestin, true);
                    }
                }

                data.fiscal.io.clsDataGeral.funcReleaseBinary(_clsConfig, varFilePathOrigin);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

    #endregion /Métodos de Interface entre diversos Papeis

    #region Métodos de Verificação de Documentos no Banco de Dados

        /// <summary>
        /// Key-only lookup. The status, event and analysis paths above each loop over every row it
        /// returns.
        /// </summary>
        public async Task<List<Document>> funcGetDocListAsync(string pChave)
        {
            return (await _clsDataDoc.funcGetListByChaveAsync(pChave));
        }

        /// <summary>
        /// True when a row exists for this filial and key.
        /// </summary>
        protected async Task<bool> funcDocumentExistAsync(string pFilial, string pChave)
        {
            Document varclsDoc = await _clsDataDoc.funcGetItemByKeyAsync(pFilial, pChave);
            if (varclsDoc == null) { return false; }
            else { return true; }
        }

        /// <summary>
        /// An event is identified by its key, type and sequence number.
        /// </summary>
        protected async Task<bool> funcEventExistAsync(Event pEvent)
        {
            Event varclsEvent = await _clsDataEvent.funcGetItemByKeyAsync(pEvent.Chave, pEvent.tpEvento, pEvent.nSeqEvento);
            if (varclsEvent == null) { return false; }
            else { return true; }
        }

    #endregion /Métodos de Verificação de Documentos no Banco de Dados

        /// <summary>
        /// Turns a number-voiding record into one Document per voided number and returns them as
        /// "ObjectList" without saving anything. The range comes from nNFIni and nNFFin, or from
        /// the nCT tags when those are empty. Common fields come from infInut. The filial is found
        /// from the emitter CNPJ or the certificate partner saved from X509Data, and only a record
        /// emitted by that filial goes on. Each number gets a clone with that Num and a key built
        /// by clsDFeNumService.
        /// </summary>
        protected async Task<util.fiscal.io.clsReturn> funcReadDFeInutAsync(clsXmlObjOption pOptions)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                #region  Preenche a variável first_number e last_number NSe

                string varTemp = string.Empty;
                varTemp = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "nNFIni", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                // CT-e voiding records (clsXMLCTeInut) carry the range as nCTIni/nCTFin.
                if (util.fiscal.io.clsFunction.IsEmpty(varTemp)) { varTemp = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "nCTIni", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }
                // With a first number of 10 and a last of 12, the loop below builds three
                // documents numbered "10", "11" and "12". A last number below the first builds
                // none.
                int varFirstNumber = util.fiscal.io.clsFunction.funcConvStrToInt(varTemp);

                varTemp = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "nNFFin", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varTemp)) { varTemp = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "nCTFin", util.fiscal.io.clsXmlHelper.enReturn.GetValue); }
                int varLastNumber = util.fiscal.io.clsFunction.funcConvStrToInt(varTemp);

                #endregion /Preenche a variável first_number e last_number NSe

                Document varDocument = new Document();

                string varDFeSource = util.fiscal.io.clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();

                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = System.DateTime.Now.ToString("HH:mm:ss");
                varDocument.XmlSource = pOptions.ParDFeSource;
                varDocument.XmlDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.XmlHrLoad = System.DateTime.Now.ToString("HH:mm:ss");

                // Only a SEFAZ source, case ignored, sets the status stamp.
                if (util.fiscal.io.clsFunction.IsEqual(varDFeSource, "SEFAZ", true))
                {
                    varDocument.DFeDtStat = System.DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = System.DateTime.Now.ToString("HH:mm:ss");
                }

                // ParBatchNum takes precedence over the channel's batch number.
                if (!util.fiscal.io.clsFunction.IsEmpty(pOptions.ParBatchNum))
                {
                    varDocument.BatchNum = pOptions.ParBatchNum;
                }
                else if (pOptions.ParChannel != null)
                {
                    varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                }

                varDocument.Serie = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "serie", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                varDocument.cUF = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "cUF", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                varDocument.Ano = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "ano", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

                string varData = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "dhRecbto", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                varDocument.DtAut = _clsHelper.funcGetData(varData);
                varDocument.HrAut = _clsHelper.funcGetHora(varData);
                // Emission date and time are copied from the receipt time.
                varDocument.DtEmi = varDocument.DtAut;
                varDocument.HrEmi = varDocument.HrAut;

                varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

                varDocument.Mes = util.fiscal.io.clsFunction.funcSubString(varDocument.DtAut, 5, 2);
                varDocument.Model = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "mod", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                varDocument.HasXml = "X";

                // An empty receipt time sets XmlError but does not stop processing.
                if (util.fiscal.io.clsFunction.IsEmpty(varData))
                {
                    varDocument.XmlError = "0010"; // Data Invalida
                }

                // The certificate partner is saved here as a side effect, and its ID is the second
                // candidate for finding the filial.
                Partner varclsPartner = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data", "");

                List<string> varCgcList = new List<string>();
                varCgcList.Add(varDocument.EmitID);
                if (varclsPartner != null) { varCgcList.Add(varclsPartner.ID); }

                List<data.fiscal.io.FilialView> varFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, null, varCgcList, "");

                if (varFilialList == null) { return varclsReturnFunc; }
                if (varFilialList.Count == 0) { return varclsReturnFunc; }
                data.fiscal.io.FilialView varclsFilial = varFilialList.FirstOrDefault();
                if (varclsFilial == null) { return varclsReturnFunc; }

                varDocument.Filial = varclsFilial.CNPJ;

                if (util.fiscal.io.clsFunction.IsEqual(varDocument.EmitID, varDocument.Filial))
                {
                    varDocument.Emitida = "X";
                }
                else
                {
                    varDocument.Emitida = string.Empty;
                }

                // A record not emitted by the resolved filial yields a result with no ObjectList.
                // This happens, for example, when only the certificate partner matched a filial.
                if (util.fiscal.io.clsFunction.IsEmpty(varDocument.Emitida)) { return varclsReturnFunc; }

                varDocument.EmitNome = varclsFilial.Nome;
                varDocument.TomaID = string.Empty;
                varDocument.TomaNome = string.Empty;
                varDocument.Valor = string.Empty;

                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "cStat", util.fiscal.io.clsXmlHelper.enReturn.GetValue);
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "xMotivo", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

                // Without a cStat, the record gets "102" and the description GetStatusDesc gives
                // for it.
                if (util.fiscal.io.clsFunction.IsEmpty(varDocument.cStat))
                {
                    varDocument.cStat = "102";
                    varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument.Model, varDocument.cStat, "");
                }

                // Canceled is derived once on the template, so every generated document shares the
                // same value.
                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);
                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "nProt", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

                string varAmb = _clsHelper.Get(pOptions.ParXmlObject, "infInut", "tpAmb", util.fiscal.io.clsXmlHelper.enReturn.GetValue);

                clsDFeNumService varclsSrv = new clsDFeNumService();
                List<Document> varDocList = new List<Document>();

                for (int i = varFirstNumber; i <= varLastNumber; i++)
                {
                    Document varNewDocInv = varDocument.GetClone();
                    varNewDocInv.Num = i.ToString();
                    varNewDocInv.Chave = varclsSrv.funcGetDocKey(varNewDocInv, varAmb);

                    // When the receipt time was missing, each document instead takes its date from
                    // its own key.
                    if (util.fiscal.io.clsFunction.IsEmpty(varNewDocInv.DtAut))
                    {
                        varNewDocInv.DtAut = util.fiscal.io.clsFunction.funcGetDateFromDocKey(varNewDocInv.Chave);
                        varNewDocInv.DtEmi = varNewDocInv.DtAut;
                    }

                    varDocList.Add(varNewDocInv);
                }

                varclsReturnFunc.AddValue(new clsValue("ObjectList", varDocList));
            }
            catch (Exception ex)
            {
                // On an exception the error is returned without an ObjectList, so no partial list
                // is handed back.
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }

            return varclsReturnFunc;
        }

    }
}
