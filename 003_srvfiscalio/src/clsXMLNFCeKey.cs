/*
 * Stores the document behind an access key for one filial. funcReadHeaderAsync builds a Document
 * mostly from the key itself plus the fields passed in through ParDocData, and drops keys that do
 * not concern the filial. funcSaveDocKeyAsync takes that header, checks the scan period, and
 * either inserts it or fills gaps in the stored copy. Outside reload it then calls the
 * status-query and analysis helpers, and it always requests the XML download. The result reports
 * NFCeDocOut or NFCeDocInb, or a ProcType for the early exits.
 */
using System;
using util.fiscal.io;
using data.fiscal.io;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using plugin.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLNFCeKey : clsAbsXmlObject, intXmlObject
    {
        public clsXMLNFCeKey(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// An error from the header read ends the save and that result is returned. Errors from the
        /// later steps are collected while the remaining steps still run.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            data.fiscal.io.clsDataDoc varclsDataDoc = new data.fiscal.io.clsDataDoc();

            try
            {
                // A missing ParDocData is replaced by an empty Document, so the header read finds
                // no key. It then throws when IsAdmin is set, which comes back as an error, and
                // otherwise the save ends with enWithoutLink.
                if (pOptions.ParDocData == null) pOptions.ParDocData = new data.fiscal.io.Document();

                // Keys containing this run of nines return an empty result, and nothing is stored
                // for them.
                if (util.fiscal.io.clsFunction.Contains(pOptions.ParDocData.Chave, "99999999999999999999999999"))
                {
                    return varclsReturnFunc;
                }

                clsReturn varclsReturnHeader = await funcReadHeaderAsync(pOptions);
                if (varclsReturnHeader.HasError)
                {
                    return varclsReturnHeader;
                }

                Document varDocHeader = (Document)varclsReturnHeader.GetObject("Object");

                // A null header covers every early exit of the header read: no filial, no key, an
                // incoming key not yet stored, or emitter equal to taker. All of these are
                // reported as the same warning with ProcType enWithoutLink.
                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varMessage;
                    varMessage = new clsMessage("W", "888", "Chave não pertence a nenhuma empresa cadastrada no Monitor.", null, "");

                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                if (await funcDFeInIsOnScanPeriodAsync(pOptions, varDocHeader) == false)
                {
                    varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // The stored copy is keyed by filial CNPJ and access key, so the same key can have
                // one row per filial.
                Document varDocData = await varclsDataDoc.funcGetItemByKeyAsync(varDocHeader.Filial, varDocHeader.Chave);

                if (varDocData == null)
                {
                    varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);
                    await varclsDataDoc.funcInsertAsync(varDocHeader);
                }
                else
                {
                    // Taking the clone before any change lets the update below run only when the
                    // event-link check or the gap filling actually altered the record. Only an
                    // empty TomaID, TomaNome or EmitNome is filled, and the values come from the
                    // caller's ParDocData, not from the header's partner lookup.
                    Document varDocClone = varDocData.GetClone();
                    varDocData = await funcCheckDocEventLinkAsync(varDocData);

                    if (util.fiscal.io.clsFunction.IsEmpty(varDocData.TomaID))
                    {
                        varDocData.TomaID = pOptions.ParDocData.TomaID;
                    }
                    if (util.fiscal.io.clsFunction.IsEmpty(varDocData.TomaNome))
                    {
                        varDocData.TomaNome = pOptions.ParDocData.TomaNome;
                    }
                    if (util.fiscal.io.clsFunction.IsEmpty(varDocData.EmitNome))
                    {
                        varDocData.EmitNome = pOptions.ParDocData.EmitNome;
                    }

                    if (((clsAbsDataAccess<Document>)varclsDataDoc).funcIsEqual(varDocData, varDocClone) == false)
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocData);
                    }
                }

                // The steps below use the freshly built header, not the merged stored record. The
                // status query is skipped on reload or when ParNotStQuery is set, and its errors
                // do not stop the analysis or the download.
                if ((_Reload == false) && (pOptions.ParNotStQuery == false))
                {
                    clsReturn varclsReturnTaskHandler = await funcTaskStatusQueryWebServiceAsync(pOptions.ParFilial, varDocHeader, pOptions.ParDFeSource, true, 3);
                    if (varclsReturnTaskHandler.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTaskHandler);
                    }
                }

                if (_Reload == false)
                {
                    clsReturn varclsReturnTaskDocHandler = await funcDocAnalizerAsync(varDocHeader);
                    if (varclsReturnTaskDocHandler.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTaskDocHandler);
                    }
                }

                // The download is requested on reload too, with the reload flag and batch number
                // passed to the helper.
                clsReturn varclsReturn = await funcTaskDownloadXmlAsync(varDocHeader, _Reload, pOptions.ParBatchNum);
                if (varclsReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn);
                }

                // Emitida is set by the header read when the key contains the filial CNPJ, and it
                // decides between the outgoing and incoming counters.
                if (util.fiscal.io.clsFunction.IsEmpty(varDocHeader.Emitida) == false)
                {
                    varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("NFCeDocOut", "1"));
                }
                else
                {
                    varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("NFCeDocInb", "1"));
                }
            }
            catch (System.Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Adds Object only when the key concerns this filial. Every other exit returns an empty
        /// result, which funcSaveDocKeyAsync treats as a key that belongs to no company.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcReadHeaderAsync(clsDocKeyOption pOptions)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            data.fiscal.io.clsDataDoc varclsDataDoc = new data.fiscal.io.clsDataDoc();

            try
            {
                Partner varPartner = null;

                if ((pOptions.ParFilial == null))
                {
                    return varclsReturnFunc;
                }

                Document varDocument = new Document();

                varDocument.Filial = ((Filial)pOptions.ParFilial).CNPJ;

                varDocument.Chave = pOptions.ParDocData.Chave;
                varDocument.cStat = pOptions.ParDocData.cStat;
                varDocument.xMotivo = pOptions.ParDocData.xMotivo;
                varDocument.Canceled = pOptions.ParDocData.Canceled;

                // An empty key throws only when IsAdmin is set. The catch turns that into an error
                // entry, so the caller returns the error instead of the warning.
                if (string.IsNullOrEmpty(varDocument.Chave))
                {
                    if (util.fiscal.io.clsFunction.IsAdmin)
                    {
                        throw new System.Exception("Falta a Chave de Acesso do Documento");
                    }
                    return varclsReturnFunc;
                }

                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                // The batch number from the options wins, and the channel's number is the
                // fallback. With neither, the field stays unset.
                if ((string.IsNullOrEmpty(pOptions.ParBatchNum) == false))
                {
                    varDocument.BatchNum = pOptions.ParBatchNum;
                }
                else
                {
                    if (((pOptions.ParChannel != null)))
                    {
                        varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                    }
                }


                string varXmlModel = varDocument.Chave.Substring(0, 2);
                string varFilial = ((Filial)pOptions.ParFilial).CNPJ;


                if (varDocument.Chave.Contains(varFilial))
                {
                    varDocument.Emitida = "X";
                }
                else
                {
                    varDocument.Emitida = string.Empty;
                }

                // An incoming key, one without the filial CNPJ in it, is accepted only if this
                // filial has already stored it, unless ParSkipEmit is set.
                if ((pOptions.ParSkipEmit == false) && string.IsNullOrEmpty(varDocument.Emitida))
                {
                    if (await varclsDataDoc.funcGetItemByKeyAsync(varDocument.Filial, varDocument.Chave) == null)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Names come from stored partners: the emitter's identifier is taken from the key,
                // and the taker's comes from ParDocData. A missing partner leaves the name unset.
                varDocument.EmitID = util.fiscal.io.clsFunction.funcGetDFeIdent(varDocument.Chave);
                varPartner = await new data.fiscal.io.clsDataPartner().funcGetItemByKeyAsync(varDocument.EmitID);
                if (varPartner != null)
                {
                    varDocument.EmitNome = varPartner.Name;
                }

                varDocument.TomaID = pOptions.ParDocData.TomaID;
                varPartner = await new data.fiscal.io.clsDataPartner().funcGetItemByKeyAsync(varDocument.TomaID);
                if (varPartner != null)
                {
                    varDocument.TomaNome = varPartner.Name;
                }

                // Both IDs go through funcGetValue before the comparison, and Equals is called on
                // EmitID. A document whose emitter and taker IDs match is dropped.
                varDocument.EmitID = util.fiscal.io.clsFunction.funcGetValue(varDocument.EmitID);
                varDocument.TomaID = util.fiscal.io.clsFunction.funcGetValue(varDocument.TomaID);

                if (varDocument.EmitID.Equals(varDocument.TomaID))
                {
                    return varclsReturnFunc;
                }

                varDocument.DtEmi = pOptions.ParDocData.DtEmi;
                varDocument.HrEmi = pOptions.ParDocData.HrEmi;

                //Data de Autorização
                varDocument.DtAut = util.fiscal.io.clsFunction.funcGetDateFromDocKey(varDocument.Chave);
                varDocument.Valor = pOptions.ParDocData.Valor;
                // Number and series are cut out of the key and round-tripped through
                // funcConvStrToLong, so a field read as 000000123 is stored as 123. cUF is the
                // first two characters of the key.
                varDocument.Num = util.fiscal.io.clsFunction.funcGetDFeNum(varDocument.Chave);
                varDocument.Num = util.fiscal.io.clsFunction.funcConvStrToLong(varDocument.Num).ToString();
                varDocument.Serie = util.fiscal.io.clsFunction.funcGetDFeSerie(varDocument.Chave);
                varDocument.Serie = util.fiscal.io.clsFunction.funcConvStrToLong(varDocument.Serie).ToString();
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                varDocument.Ano = util.fiscal.io.clsFunction.funcGetDFeYear(varDocument.Chave);
                varDocument.Mes = util.fiscal.io.clsFunction.funcGetDFeMonth(varDocument.Chave);
                varDocument.Model = util.fiscal.io.clsFunction.funcGetDFeModel(varDocument.Chave);

                // An empty status defaults to 100. _clsDFeCodes then derives the cancel flag and
                // status text from the finished Document, replacing the values copied from
                // ParDocData.
                if(util.fiscal.io.clsFunction.IsEmpty(varDocument.cStat))
                {
                    varDocument.cStat = "100";
                }

                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);
                varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);

                varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("Object", varDocument));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }
    }
}
