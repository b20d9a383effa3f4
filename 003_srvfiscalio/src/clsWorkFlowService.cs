/*
 * Runs workflows stored as XAML through the data layer against fiscal documents, to decide tags,
 * notes, whether to integrate, and whether to skip an EFD ICMS/IPI audit rule. Each workflow is
 * found by key or by work type, loaded into an Activity on first use, and kept in a static cache
 * that all instances share until funcResetBufferAsync empties it. Before a document workflow runs,
 * funcGetScopeAsync gathers the document with its items, events and linked documents. If the
 * workflow rejects that input, the run is retried with smaller argument sets. The workflow methods
 * report results and failures in a clsReturn, and funcSetTagAsync writes the outputs back to the
 * documents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    public class clsWorkFlowService
    {
        /// <summary>
        /// Data-layer helpers, created per service instance. They handle workflow definitions,
        /// tags, documents, items, events and document links.
        /// </summary>
        private data.fiscal.io.clsDataWorkFlow _clsDataWork = new data.fiscal.io.clsDataWorkFlow();
        private data.fiscal.io.clsDataTag _clsDataTag = new data.fiscal.io.clsDataTag();
        private data.fiscal.io.clsDataDoc _clsDataDoc = new data.fiscal.io.clsDataDoc();
        private data.fiscal.io.clsDataDocItem _clsDataItem = new data.fiscal.io.clsDataDocItem();
        private data.fiscal.io.clsDataEvent _clsDataEvent = new data.fiscal.io.clsDataEvent();
        private data.fiscal.io.clsDataDocLink _clsDataLink = new data.fiscal.io.clsDataDocLink();

        #region Métodos Private

        /// <summary>
        /// Static, so a single permit guards writes to the workflow cache across every instance of
        /// the service.
        /// </summary>
        private static System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Cache of loaded Activity objects, keyed by the workflow key or by the EFD work type
        /// string. It is read without the semaphore, and writes go through funcAddToBufferAsync.
        /// </summary>
        private static Hashtable _WorkList = new Hashtable();

        /// <summary>
        /// Empties the cache so the next workflow call reloads its XAML from the data layer; used
        /// after a workflow definition changes. It always returns true once the lock has been
        /// taken.
        /// </summary>
        public async Task<bool> funcResetBufferAsync()
        {
            try
            {
                // The wait is inside the try, so the finally releases the permit even when Clear
                // throws.
                await _semaphore.WaitAsync();
                _WorkList.Clear();
            }
            catch { throw; }
            finally { _semaphore.Release(); }

            return true;
        }

        /// <summary>
        /// Stores a freshly loaded Activity under its key while holding the semaphore.
        /// </summary>
        private async Task<bool> funcAddToBufferAsync(string pWorkId, System.Activities.Activity pActivity)
        {
            try
            {
                await _semaphore.WaitAsync();
                // Two callers can both miss the cache and load the same workflow. The first to
                // store it keeps its entry, and the later one is dropped without throwing.
                if (!_WorkList.ContainsKey(pWorkId))
                    _WorkList.Add(pWorkId, pActivity);
            }
            catch { throw; }
            finally { _semaphore.Release(); }

            return true;
        }

        /// <summary>
        /// Método para retornar o escopo de um determinado documento fiscal.
        /// </summary>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        public async Task<data.fiscal.io.DFeInScopeModel> funcGetScopeAsync(data.fiscal.io.Document pclsDoc)
        {
            try
            {
                // A null document gives a null scope; there is no exception.
                if (pclsDoc == null) return null;

                data.fiscal.io.DFeInScopeModel varclsInScope = null;
                // The document is normalized first, so the copied scope and the key lookups below
                // work on empty values instead of nulls.
                data.fiscal.io.Document varclsDocMain = _clsDataDoc.funcSetNullAsEmpty(pclsDoc);

                // alimentando escopo de documentos
                varclsInScope = _clsDataDoc.funcCopy<data.fiscal.io.Document, data.fiscal.io.DFeInScopeModel>(varclsDocMain);
                // The copy may leave these collections null. They are replaced with empty lists so
                // the loops below and the workflows can enumerate them.
                if (varclsInScope.Itens == null) varclsInScope.Itens = new List<data.fiscal.io.DocItem>();
                if (varclsInScope.Events == null) varclsInScope.Events = new List<data.fiscal.io.Event>();
                if (varclsInScope.Links == null) varclsInScope.Links = new List<data.fiscal.io.LinkScopeModel>();

                // alimentando escopo do documento atual
                string varDFeMain = util.fiscal.io.clsFunction.funcGetDFeModel(varclsDocMain.Chave);
                // CT-e and MDF-e keys skip the item lookup, and their Itens stay as copied from
                // the document, or empty. Any other model replaces Itens with the items stored for
                // the key.
                if (util.fiscal.io.clsFunction.funcIsCTe(varDFeMain) == false && util.fiscal.io.clsFunction.funcIsMDFe(varDFeMain) == false)
                {
                    varclsInScope.Itens = await _clsDataItem.funcGetListByChaveAsync(varclsDocMain.Chave);
                }
                for (int i = 0; i < varclsInScope.Itens.Count; i++)
                {
                    data.fiscal.io.DocItem varclsItem = varclsInScope.Itens[i];
                    varclsInScope.Itens[i] = _clsDataItem.funcSetNullAsEmpty(varclsItem);
                }
                // Events are always reloaded by key for every model, then each entry is normalized
                // in place.
                varclsInScope.Events = await _clsDataEvent.funcGetListByChaveAsync(varclsDocMain.Chave);
                for (int i = 0; i < varclsInScope.Events.Count; i++)
                {
                    data.fiscal.io.Event varclsItem = varclsInScope.Events[i];
                    varclsInScope.Events[i] = _clsDataEvent.funcSetNullAsEmpty(varclsItem);
                }

                // alimentando escopo de documentos relacionados a este
                List<data.fiscal.io.DocLink> varListLink = await _clsDataLink.funcGetListByDocKeyAsync(varclsDocMain.Chave);
                foreach (data.fiscal.io.DocLink varclsItem in varListLink)
                {
                    data.fiscal.io.Document varclsDocLink = await _clsDataDoc.funcGetItemByChaveAsync(varclsItem.RefKey);
                    // If the referenced document is not stored, a document is built from the
                    // reference key using the main document's branch, so a link is never dropped
                    // for being missing.
                    if (varclsDocLink == null) varclsDocLink = _clsDataDoc.funcGetDocFromKey(varclsDocMain.Filial, varclsItem.RefKey);
                    varclsDocLink = _clsDataDoc.funcSetNullAsEmpty(varclsDocLink);
                    data.fiscal.io.LinkScopeModel varclsDocLinkScope = _clsDataDoc.funcCopy<data.fiscal.io.Document, data.fiscal.io.LinkScopeModel>(varclsDocLink);
                    if (varclsDocLinkScope.Itens == null) varclsDocLinkScope.Itens = new List<data.fiscal.io.DocItem>();
                    if (varclsDocLinkScope.Events == null) varclsDocLinkScope.Events = new List<data.fiscal.io.Event>();
                    // This reuses varDFeMain for the linked document's model. It has no effect on
                    // the main document, whose items are already loaded.
                    varDFeMain = util.fiscal.io.clsFunction.funcGetDFeModel(varclsDocLink.Chave);
                    if (util.fiscal.io.clsFunction.funcIsCTe(varDFeMain) == false && util.fiscal.io.clsFunction.funcIsMDFe(varDFeMain) == false)
                    {
                        varclsDocLinkScope.Itens = await _clsDataItem.funcGetListByChaveAsync(varclsDocLink.Chave);
                    }
                    for (int i = 0; i < varclsDocLinkScope.Itens.Count; i++)
                    {
                        data.fiscal.io.DocItem varclsLinkItem = varclsDocLinkScope.Itens[i];
                        varclsDocLinkScope.Itens[i] = _clsDataItem.funcSetNullAsEmpty(varclsLinkItem);
                    }
                    varclsDocLinkScope.Events = await _clsDataEvent.funcGetListByChaveAsync(varclsDocLink.Chave);
                    for (int i = 0; i < varclsDocLinkScope.Events.Count; i++)
                    {
                        data.fiscal.io.Event varclsLinkEvent = varclsDocLinkScope.Events[i];
                        varclsDocLinkScope.Events[i] = _clsDataEvent.funcSetNullAsEmpty(varclsLinkEvent);
                    }

                    varclsInScope.Links.Add(varclsDocLinkScope);
                }

                return varclsInScope;
            }
            catch { throw; }
        }

        /// <summary>
        /// Método para aplicar etiquetas ao um determinado documento fiscal
        /// </summary>
        /// <param name="pclsDoc"></param>
        /// <param name="pTagCode"></param>
        public async Task<util.fiscal.io.clsReturn> funcSetTagAsync(data.fiscal.io.Document pclsDoc, string pTagCode, bool pSyncFromDbaFirst)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                List<data.fiscal.io.Document> varDocList = new List<data.fiscal.io.Document>() { pclsDoc };
                varclsReturnFunc = await funcSetTagAsync(varDocList, pTagCode, pSyncFromDbaFirst);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Método para aplicar etiquetas ao um determinado documento fiscal
        /// </summary>
        /// <param name="pDocList"></param>
        /// <param name="pTagCode"></param>
        public async Task<util.fiscal.io.clsReturn> funcSetTagAsync(List<data.fiscal.io.Document> pDocList, string pTagCode, bool pSyncFromDbaFirst)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // buscando os documentos mais atualizados (vindos do DBA)
                if (pSyncFromDbaFirst) pDocList = await _clsDataDoc.funcGetSyncListByListAsync(pDocList);

                // verificando se o código é vazio para simplesmente limpar o TagCode
                if (util.fiscal.io.clsFunction.IsEmpty(pTagCode))
                {
                    // An empty code clears the tag on all documents and returns without any
                    // workflow lookup.
                    await _clsDataDoc.funcSetTagAsync(pDocList, pTagCode, false);
                    return varclsReturnFunc;
                }

                // caso a etiqueta informada seja encontrada, apenas aplica ela aos documentos
                data.fiscal.io.Tag varclsTag = await _clsDataTag.funcGetItemByKeyAsync(pTagCode);
                if (varclsTag != null)
                {
                    await _clsDataDoc.funcSetTagAsync(pDocList, pTagCode, false);
                    return varclsReturnFunc;
                }

                // do contrário, processa o workflow de etiquetas informado
                foreach (data.fiscal.io.Document varclsDoc in pDocList)
                {
                    util.fiscal.io.clsReturn varReturnTag = await funcGetTagCodeDocNoteAsync(pTagCode, varclsDoc);
                    if (varReturnTag.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnTag);
                        continue;
                    }
                    // This is reached when the run produced nothing, for instance when no workflow
                    // exists for the key. Such a document is left unchanged.
                    if (varReturnTag.Values.Count == 0) continue;
                    string varTagCode = varReturnTag.GetValue("TagCode");
                    string varDocNote = varReturnTag.GetValue("DocNote");
                    // TagCode and DocNote are written separately, and only when the workflow set
                    // them, so a workflow can set either one alone.
                    if (varTagCode != null) await _clsDataDoc.funcSetTagAsync(varclsDoc, varTagCode);
                    if (varDocNote != null) await _clsDataDoc.funcSetDocNoteAsync(varclsDoc, varDocNote);
                }

            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }

        #region Métodos para Executar Workflows

        /// <summary>
        /// Runs the EFD ICMS/IPI workflow for a block line. It returns SkipRole, taken from the
        /// workflow's PularRegra output, or an empty result when there is no part, role, workflow
        /// or stream.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcCheckEfdIcmsRoleAsync(string pDocPart, string pAuditRole, object pFisObjLine, object pDocObjLine)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // The workflow is chosen and cached by work type and not by key. For example,
                // pDocPart "C100" selects "PROC-EFD-ICMS-IPI-C100".
                string varWorkType = "PROC-EFD-ICMS-IPI-" + pDocPart;

                if (util.fiscal.io.clsFunction.IsEmpty(pDocPart))
                    return varclsReturnFunc;

                if (util.fiscal.io.clsFunction.IsEmpty(pAuditRole))
                    return varclsReturnFunc;

                data.fiscal.io.WorkFlow varclsWork = await _clsDataWork.funcGetItemByWorkTypeAsync(varWorkType);
                if (varclsWork == null)
                    return varclsReturnFunc;

                // Cache lookup. An unknown key gives null, which causes a load from the stored
                // stream.
                System.Activities.Activity varActivity = (System.Activities.Activity)_WorkList[varWorkType];

                if (varActivity == null)
                {
                    System.IO.MemoryStream varStreamWork = await _clsDataWork.funcGetStreamAsync(varclsWork);
                    if (varStreamWork == null) return varclsReturnFunc;
                    varActivity = System.Activities.XamlIntegration.ActivityXamlServices.Load(varStreamWork);
                    await funcAddToBufferAsync(varWorkType, varActivity);
                }

                if (varActivity == null) return varclsReturnFunc;

                // These argument names must match the input arguments declared in the workflow
                // XAML. WorkflowInvoker throws on an unknown argument name.
                Dictionary<string, object> varDic = new Dictionary<string, object>
            {
                { "BlockLine", pDocPart },
                { "AuditRole", pAuditRole },
                { "EfdDocLine", pFisObjLine },
                { "XmlDocLine", pDocObjLine }
            };
                IDictionary<string, object> varIDic = null;
                try
                {
                    varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic);
                }
                catch (Exception varEx) { varclsReturnFunc.AddException(varEx); }
                // On failure, one more error with code 9999 is added, holding the workflow ID and
                // the serialized inputs, so the failing case can be reproduced.
                if (varclsReturnFunc.HasError)
                {
                    string varInputs = "WorkID = " + varclsWork.ID + Environment.NewLine;
                    varInputs += "DocPart = " + pDocPart + Environment.NewLine;
                    varInputs += "AuditRole = " + pAuditRole + Environment.NewLine;
                    varInputs += "EfdDocLine = " + Newtonsoft.Json.JsonConvert.SerializeObject(pFisObjLine) + Environment.NewLine;
                    varInputs += "XmlDocLine = " + Newtonsoft.Json.JsonConvert.SerializeObject(pDocObjLine) + Environment.NewLine;
                    varclsReturnFunc.AddError("9999", varInputs, null);
                }

                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                if (varIDic == null) return varclsReturnFunc;
                // Clear discards anything gathered before the outputs are read, so a successful
                // run returns only values.
                varclsReturnFunc.Clear();

                object varSkipRole;
                varIDic.TryGetValue("PularRegra", out varSkipRole);
                // The output is cast straight to bool, so the workflow has to assign PularRegra.
                // If the cast throws, the outer catch records it as an exception.
                varclsReturnFunc.AddValue("SkipRole", (bool)varSkipRole);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the workflow with key pWorkId on one document's scope and returns its Etiqueta and
        /// Comentario outputs as TagCode and DocNote. funcSetTagAsync uses it for documents whose
        /// code is not a stored tag.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcGetTagCodeDocNoteAsync(string pWorkId, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                data.fiscal.io.WorkFlow varclsWork = await _clsDataWork.funcGetItemByKeyAsync(pWorkId);
                if (varclsWork == null)
                    return varclsReturnFunc;

                System.Activities.Activity varActivity = (System.Activities.Activity)_WorkList[pWorkId];

                if (varActivity == null)
                {
                    System.IO.MemoryStream varStreamWork = await _clsDataWork.funcGetStreamAsync(varclsWork);
                    if (varStreamWork == null) return varclsReturnFunc;
                    varActivity = System.Activities.XamlIntegration.ActivityXamlServices.Load(varStreamWork);
                    await funcAddToBufferAsync(pWorkId, varActivity);
                }

                if (varActivity == null) return varclsReturnFunc;

                // The scope is built before the invocation attempts, and every argument set below
                // draws on it.
                data.fiscal.io.DFeInScopeModel varclsDocScope = await funcGetScopeAsync(pclsDoc);
                string varXmlInput = Newtonsoft.Json.JsonConvert.SerializeObject(varclsDocScope);
                // Workflows are tried with four input shapes, from richest to plainest: the whole
                // scope as DFe; the raw document with Itens and Events; with Itens only; and the
                // document alone. Each shape is used only if the one before it threw, so the first
                // argument set the workflow accepts wins.
                Dictionary<string, object> varDic1 = new Dictionary<string, object>
                {
                    { "DFe", varclsDocScope }
                };
                Dictionary<string, object> varDic3 = new Dictionary<string, object>
                {
                    { "DFe", pclsDoc },
                    { "Itens", varclsDocScope.Itens },
                    { "Events", varclsDocScope.Events }
                };
                Dictionary<string, object> varDic4 = new Dictionary<string, object>
                {
                    { "DFe", pclsDoc },
                    { "Itens", varclsDocScope.Itens }
                };
                Dictionary<string, object> varDic5 = new Dictionary<string, object>
                {
                    { "DFe", pclsDoc }
                };
                IDictionary<string, object> varIDic = null;
                try
                {
                    varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic1);
                }
                catch (Exception varEx) 
                {
                    varclsReturnFunc.AddException(varEx);
                    try
                    {
                        varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic3);
                        // After a fallback succeeds, Clear drops the exceptions from the earlier
                        // attempts, so the HasError check below sees only a complete failure.
                        varclsReturnFunc.Clear();
                    }
                    catch (Exception varEx1) 
                    { 
                        varclsReturnFunc.AddException(varEx1);
                        try
                        {
                            varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic4);
                            varclsReturnFunc.Clear();
                        }
                        catch (Exception varEx2)
                        {
                            varclsReturnFunc.AddException(varEx2);
                            // This Clear runs before the last attempt. If the document-only call
                            // also fails, only its exception is left in the result.
                            varclsReturnFunc.Clear();
                            try
                            {
                                varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic5);
                                varclsReturnFunc.Clear();
                            }
                            catch (Exception varEx3)
                            {
                                varclsReturnFunc.AddException(varEx3);
                            }
                        }
                    }
                }
                // This is reached only when every argument set failed. A 9999 error is added with
                // the key, the document and the scope serialized, as a diagnostic.
                if (varclsReturnFunc.HasError)
                {
                    string varInputs = "WorkID = " + pWorkId + Environment.NewLine;
                    varInputs += "Document = " + Newtonsoft.Json.JsonConvert.SerializeObject(pclsDoc) + Environment.NewLine;
                    varInputs += "DocScope = " + Newtonsoft.Json.JsonConvert.SerializeObject(varclsDocScope) + Environment.NewLine;
                    varclsReturnFunc.AddError("9999", varInputs, null);
                }

                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                if (varIDic == null) return varclsReturnFunc;
                varclsReturnFunc.Clear();

                // iniciando variáveis auxiliares
                object varTagCode;
                object varDocNote;
                // TryGetValue leaves the value null when the workflow does not declare that
                // output. The null then passes to funcSetTagAsync, which skips writing that field.
                varIDic.TryGetValue("Etiqueta", out varTagCode);
                varIDic.TryGetValue("Comentario", out varDocNote);

                varclsReturnFunc.AddValue("TagCode", (string)varTagCode);
                varclsReturnFunc.AddValue("DocNote", (string)varDocNote);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Método para verificar se um documento fiscal deve ser integrado
        /// </summary>
        /// <param name="pWorkId"></param>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        public async Task<util.fiscal.io.clsReturn> funcIsToIntegrateAsync(string pWorkId, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                data.fiscal.io.WorkFlow varclsWork = await _clsDataWork.funcGetItemByKeyAsync(pWorkId);
                if (varclsWork == null)
                    return varclsReturnFunc;

                System.Activities.Activity varActivity = (System.Activities.Activity)_WorkList[pWorkId];

                if (varActivity == null)
                {
                    System.IO.MemoryStream varStreamWork = await _clsDataWork.funcGetStreamAsync(varclsWork);
                    if (varStreamWork == null) return varclsReturnFunc;
                    varActivity = System.Activities.XamlIntegration.ActivityXamlServices.Load(varStreamWork);
                    await funcAddToBufferAsync(pWorkId, varActivity);
                }
                                    
                if (varActivity == null) return varclsReturnFunc;

                data.fiscal.io.DFeInScopeModel varclsDocScope = await funcGetScopeAsync(pclsDoc);
                Dictionary<string, object> varDic1 = new Dictionary<string, object>
                {
                    { "DFe", varclsDocScope }
                };
                Dictionary<string, object> varDic3 = new Dictionary<string, object>
                {
                    { "DFe", pclsDoc },
                    { "Itens", varclsDocScope.Itens },
                    { "Events", varclsDocScope.Events }
                };
                Dictionary<string, object> varDic4 = new Dictionary<string, object>
                {
                    { "DFe", pclsDoc },
                    { "Itens", varclsDocScope.Itens }
                };
                Dictionary<string, object> varDic5 = new Dictionary<string, object>
                {
                    { "DFe", pclsDoc }
                };
                IDictionary<string, object> varIDic = null;
                try
                {
                    varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic1);
                }
                catch (Exception varEx) 
                { 
                    varclsReturnFunc.AddException(varEx);
                    // This chain does not clear between attempts, so exceptions from the rejected
                    // argument sets build up. They are discarded by the Clear below only if some
                    // attempt returned outputs.
                    try
                    {
                        varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic3);
                    }
                    catch (Exception varEx1) { varclsReturnFunc.AddException(varEx1);
                        try
                        {
                            varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic4);
                        }
                        catch (Exception varEx2)
                        {
                            varclsReturnFunc.AddException(varEx2);
                            try
                            {
                                varIDic = System.Activities.WorkflowInvoker.Invoke(varActivity, varDic5);
                            }
                            catch (Exception varEx3) { varclsReturnFunc.AddException(varEx3); }
                        }
                    }
                }
                // If every attempt failed, no outputs exist, and the result keeps all the
                // exceptions that were gathered.
                if (varIDic == null) return varclsReturnFunc;

                varclsReturnFunc.Clear();

                object varShouldBeProcessed;
                // Enviar takes precedence. Receber is consulted only when Enviar is missing or
                // null, so a single workflow can serve either the send or the receive direction.
                varIDic.TryGetValue("Enviar", out varShouldBeProcessed);
                if (varShouldBeProcessed == null)
                    varIDic.TryGetValue("Receber", out varShouldBeProcessed);

                // With neither output present, the result carries no Result value and no error.
                // The caller has to treat the missing value as undecided.
                if (varShouldBeProcessed == null) return varclsReturnFunc;
                varclsReturnFunc.AddValue("Result", (bool)varShouldBeProcessed);

            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }
        #endregion

        #endregion
    }
}
