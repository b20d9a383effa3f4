/*
 * Rebuilds stored fiscal documents, and optionally their events, by reading XML files saved on
 * disk back into the system. funcReloadDocsAsync announces the run and passes the list, the event
 * flag and a progress template to the inherited funcExecuteAsync. The override funcRunItemAsync
 * handles one document: it finds the branch, locates the document's XML file, picks a handler from
 * the file's content and saves it, then does the same for each of its events. Failures are
 * gathered into a clsReturn rather than thrown.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsRebuildService : clsAbsLongRunner
    {
        /// <summary>
        /// When pEvt is false, only document XML is reloaded and events are left alone. Any
        /// exception from the run is added to the returned result instead of being thrown.
        /// </summary>
        public async Task<clsReturn> funcReloadDocsAsync(List<Document> pDocList, Boolean pEvt)
        {

            clsReturn varclsReturnFunc = new clsReturn();
            // Progress text template: {0} and {1} are format slots, and the "%" after {1} shows it
            // holds a percentage.
            var pMessageItem = "Recarga de {0} documentos...  [ {1} % ]";

            try
            {

                OnEventLongRunner("Recarregando documentos...", null);
                varclsReturnFunc = await funcExecuteAsync(pDocList, pEvt, pMessageItem);

            }
            catch (Exception ex)
            {

                varclsReturnFunc.AddException(ex);

            }

            return varclsReturnFunc;

        }

        /// <summary>
        /// With no branch record for pclsDoc.Filial, this returns an empty result, which reports no
        /// error.
        /// </summary>
        protected override async Task<clsReturn> funcRunItemAsync(Configuration pclsConfig, Document pclsDoc, Boolean pEvt, IEnumerable<Channel> pChannelList = null)
        {

            clsReturn varclsReturnFunc = new clsReturn();

            clsXmlFactory varXMLFactory = new clsXmlFactory();

            string varFileName = string.Empty;

            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            try
            {

                //Carrega a filial
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsDoc.Filial);

                if (varclsFilial == null)
                    return varclsReturnFunc;


                //Tenta carregar os arquivos de documento XML da pasta apropriada
                intXmlObject varXmlObjectDoc = varXMLFactory.funcGetDocClass(pclsConfig, pclsDoc.Model, true);

                // The XML handler chosen by model gives the file path. A missing document file
                // adds nothing to the result, and event processing still runs.
                varFileName = await varXmlObjectDoc.funcGetBinaryFileAsync(varclsFilial, pclsDoc.Chave, pclsDoc, "XML");

                if (File.Exists(varFileName))
                {

                    var varXmlDocument = clsXmlHandler.funcGetFile(varFileName);

                    // The handler used to save is chosen again from the parsed XML content, not
                    // from pclsDoc.Model.
                    var varFactoryXmlDoc = await varXMLFactory.funcGetClassAsync(pclsConfig, varXmlDocument, false);

                    clsXmlObjOption varOption = new clsXmlObjOption
                    {
                        ParFilial = varclsFilial,
                        ParXmlObject = varXmlDocument,
                        ParDFeSource = pclsDoc.DFeSource
                    };

                    var varclsReturn = await varFactoryXmlDoc.funcSaveXmlObjAsync(varOption);
                    // Only results with errors are merged, so successful saves leave the returned
                    // result empty.
                    if (varclsReturn.HasError)
                        varclsReturnFunc.AddRange(varclsReturn);
                }

                if (!pEvt)
                    return varclsReturnFunc;


                //Tenta carregar os arquivos de evento XML da pasta apropriada
                intXmlObject varXmlObjectEvt = varXMLFactory.funcGetEventClass(pclsConfig, pclsDoc.Model, true);

                //Carrega os eventos da nota
                var varEventList = await varclsDataEvent.funcGetListByDocAsync(pclsDoc);

                foreach (Event varEvent in varEventList)
                {

                    // Dummy event types have no XML of their own and are skipped.
                    if (varclsDFeCodes.IsDummyEvent(varEvent.tpEvento))
                        continue;

                    // Event file key, for example Chave "ABC", tpEvento 110111 and nSeqEvento 1
                    // give "ABC-110111-1".
                    var varChave = varEvent.Chave + "-" + varEvent.tpEvento + "-" + varEvent.nSeqEvento;

                    varFileName = await varXmlObjectEvt.funcGetBinaryFileAsync(varclsFilial, varChave, pclsDoc, "XML");

                    if (!File.Exists(varFileName))
                    {

                        // With no event file, the event goes to the document handler's analysis
                        // with only the batch number set, and the loop moves on.
                        clsXmlObjOption varOptionEvent = new clsXmlObjOption() { ParBatchNum = pclsDoc.BatchNum };

                        var varclsReturn = await varXmlObjectDoc.funcAnalizeMainDocumentAsync(varEvent, varOptionEvent);

                        if (varclsReturn.HasError)
                            varclsReturnFunc.AddRange(varclsReturn);

                        continue;

                    }

                    var varXmlDocument = clsXmlHandler.funcGetFile(varFileName);

                    var varFactoryXmlEvent = await varXMLFactory.funcGetClassAsync(pclsConfig, varXmlDocument, false);

                    var varOptionFactory = new clsXmlObjOption
                    {
                        ParFilial = varclsFilial,
                        ParXmlObject = varXmlDocument,
                        ParDFeSource = varEvent.DFeSource
                    };

                    var varReturn = await varFactoryXmlEvent.funcSaveXmlObjAsync(varOptionFactory);

                    if (varReturn.HasError)
                        varclsReturnFunc.AddRange(varReturn);


                }

            }
            catch (Exception ex)
            {

                // varFileName holds the last path tried, so it is empty if the failure happened
                // before any path was resolved.
                String varMsg = "Erro ao carregar o documento " + varFileName + ". " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", varMsg, ex.InnerException));

            }

            return varclsReturnFunc;


        }

    }

}
