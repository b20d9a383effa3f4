/*
 * Saves one parsed document XML for each branch (FilialView) that the header parser links it to,
 * and reports the outcome as values on a clsReturn. funcSaveXmlObjAsync reads the header and item
 * list through clsNFeXmlParser. For each branch it then clones the header, filters it by scan
 * period and interface rules, merges it with any stored row found by Filial and Chave, and inserts
 * or updates it through clsDataDoc. Items are saved at most once per call. The reload flag skips
 * the load stamps, the binary file save, the interface task and the analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    public class clsXMLCFeSatDoc : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Built in the constructor with the same configuration and reload flag; used here for both
        /// the header read and the item read.
        /// </summary>
        private clsNFeXmlParser _clsDFeParser;
        private clsFeatureService _clsFeatureService = new clsFeatureService();
        private clsDataParameter _clsDataParameter = new clsDataParameter();

        /// <summary>
        /// _clsConfig must be assigned before the parser is created, because the parser receives
        /// it.
        /// </summary>
        public clsXMLCFeSatDoc(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
            _clsDFeParser = new clsNFeXmlParser(_clsConfig, pReload);
        }

        /// <summary>
        /// Exceptions are caught and added to the returned clsReturn instead of propagating, so
        /// callers must check HasError.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            // Set after the first branch is written, so only that branch adds the
            // CFeSatDocOut/CFeSatDocInb flag and the Object value.
            bool varReturnedSaved = false;
            clsDataDoc varclsDataDoc = new clsDataDoc();
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The header result carries the Document under "Object" and the matching branches
                // under "ObjFilialList"; a parser error is handed back unchanged.
                clsReturn varclsReturnHeader = await _clsDFeParser.funcReadCFeSatHeaderAsync(pOptions);
                if (varclsReturnHeader.HasError)
                {
                    return varclsReturnHeader;
                }

                Document varDocHeader = (Document)varclsReturnHeader.GetObject("Object");
                List<FilialView> varclsFilialList = (List<FilialView>)varclsReturnHeader.GetObject("ObjFilialList");
                // The branch list is checked before the header, so an unlinked document gets the
                // enWithoutLink warning (code 888) even when its header is also null.
                if (varclsFilialList == null)
                {
                    //Adiciona o tipo de processamento ao retorno
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));

                    //Monta a mensagem
                    clsMessage varclsMessage2 = new clsMessage("W", "888", "Documento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage2);
                    return varclsReturnFunc;
                }

                if (varDocHeader == null)
                {
                    //Adiciona o tipo de processamento ao retorno
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));

                    //Monta a mensagem
                    clsMessage varclsMessage2 = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage2);
                    return varclsReturnFunc;
                }

                // Items are read once from the shared header and raw XML, and reused for every
                // branch.
                clsReturn varclsReturnItens = _clsDFeParser.funcReadItens(varDocHeader, pOptions.ParXmlObject);
                if (varclsReturnItens.HasError)
                {
                    return varclsReturnItens;
                }
                List<DocItem> varDocItens = (List<DocItem>)varclsReturnItens.GetObject("Object");

                bool varDocItemIsAdded = false;
                var varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                // The event link check runs once on the shared header before cloning, so every
                // branch copy inherits its result.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);

                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    bool varNewHeader = false;

                    // Each branch gets its own clone, so branch-specific fields such as Filial and
                    // Emitida do not carry over into the next iteration.
                    Document varDocItem = varDocHeader.GetClone();
                    varDocItem.Filial = varFilialItem.CNPJ;

                    //Check if filial take effect
                    if (await funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader) == false)
                    {
                        // The NSU is still reported for a document skipped as out of scan period.
                        if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                        }
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    // Emitida is "X" when the branch CNPJ equals the emitter ID; for example, a
                    // branch and an emitter of 123 give "X".
                    if (clsFunction.IsEqual(varDocItem.Filial, varDocItem.EmitID))
                    {
                        varDocItem.Emitida = "X";
                    }
                    else
                    {
                        varDocItem.Emitida = string.Empty;
                    }

                    //Check if doc to out process
                    if (await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocItem, 3) == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    Document varDocBuffer = null;
                    bool varIsToReplace = false;
                    //Procura buffer
                    Document varDocSaved = await varclsDataDoc.funcGetItemByKeyAsync(varDocItem.Filial, varDocItem.Chave);
                    if (varDocSaved == null)
                    {
                        varNewHeader = true;
                    }
                    else
                    {
                        // The untouched copy of the stored row becomes the buffer handed to
                        // clsDataDoc before the update.
                        varDocBuffer = varDocSaved.GetClone();
                        // When the stored row should not be replaced, the branch is counted as
                        // enXmlLoaded and skipped; otherwise the stored data is merged into the
                        // new item.
                        varIsToReplace = funcIsDocToReplace(varDocSaved, varDocItem, _Reload);
                        if (varIsToReplace == false)
                        {
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                            continue;
                        }
                        varDocItem = funcSetDocData(varDocSaved, varDocItem, varIsToReplace);
                    }

                    //Salva os itens em seguida
                    if (varDocItemIsAdded == false && (varNewHeader || varIsToReplace))
                    {
                        varDocItemIsAdded = await funcSaveDocItensAsync(varDocItens);
                    }

                    varDocItem.HasXml = "X";

                    varDocItem.FisIoApi = clsFunction.funcConvBoolToStr(pOptions.ParFiscIoApi);

                    // The source and the load date/time (local clock, "yyyy.MM.dd" and "HH:mm:ss")
                    // are stamped only on a first load, so a reload keeps the stamps already
                    // stored.
                    if (!_Reload)
                    {
                        varDocItem.XmlSource = pOptions.ParDFeSource;
                        varDocItem.XmlDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                        varDocItem.XmlHrLoad = System.DateTime.Now.ToString("HH:mm:ss");
                    }

                    // An explicit batch number takes precedence over the channel's; with neither,
                    // the value from the header clone stays.
                    if (!string.IsNullOrEmpty(pOptions.ParBatchNum))
                    {
                        varDocItem.BatchNum = pOptions.ParBatchNum;
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        varDocItem.BatchNum = pOptions.ParChannel.BatchNum;
                    }

                    //Tag Setting (Tag Resonsável por analizar e ajustar algumas tags da tabela)
                    clsReturn varclsReturnTagSetting = await funcTagSettingAsync(varDocItem, pOptions.ParChannel);
                    // Tag setting errors are collected but do not stop the save.
                    if (varclsReturnTagSetting.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTagSetting.Messages);
                    }

                    //Passa o objeto modificado na tag setting para o varDocItem
                    Document varDocModif = varclsReturnTagSetting.GetObject<Document>("Object");
                    // A document returned by tag setting replaces the working item, so every later
                    // step sees the adjusted tags.
                    if (varDocModif != null)
                    {
                        varDocItem = varDocModif;
                    }

                    // The buffer is null on the insert path and holds the pre-merge stored row on
                    // the update path.
                    varclsDataDoc.funcSetBuffer(varDocBuffer);

                    if (varNewHeader)
                    {
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                    }

                    // The status is saved after the row write for every branch, including on
                    // reload.
                    await funcSaveDocStatusAsync(varDocItem);

                    if (!_Reload)
                        await funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocItem, false);

                    //Envia a task para interface, se houver
                    if (!_Reload)
                    {
                        clsReturn varclsReturnTaskInterface = await funcTaskInterfaceDocAsync(varFilialItem, varDocItem, null);
                        if (varclsReturnTaskInterface.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTaskInterface);
                        }
                    }

                    //Faz a análise do documento
                    if (!_Reload)
                    {
                        clsReturn varclsReturnAnalizer = await funcDocAnalizerAsync(varDocItem);
                        if (varclsReturnAnalizer.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnAnalizer);
                        }
                    }

                    // Only the first written branch decides the direction flag: a Chave containing
                    // the branch CNPJ counts as outgoing, anything else as inbound.
                    if (!varReturnedSaved)
                    {
                        //Adiciona no retorno o docid
                        if (varDocItem.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("CFeSatDocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("CFeSatDocInb", "1"));
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocItem));
                        }
                        varReturnedSaved = true;
                    }

                    varDocBuffer = null;
                }

                // This parameter is set after the loop whether or not any branch was written; it
                // is skipped only if an exception occurred.
                await _clsDataParameter.funcSetAsync("IS-CFE-SEARCH", "", true, false);

                // When no branch was written, the method returns here without the final NSU value,
                // though a skipped out-of-period branch may already have added it.
                if (!varReturnedSaved)
                {
                    return varclsReturnFunc;
                }

                //NSU
                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }

            return varclsReturnFunc;
        }
    }
}
