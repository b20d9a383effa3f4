/*
 * Registers a fiscal document known only by its access key for one branch. funcSaveDocKeyAsync
 * asks funcReadHeaderAsync to build a Document header from the key and the caller's options. It
 * then inserts or updates the stored document and, on first load (reload flag false), runs the
 * status query and the document analysis before the XML download. The header passes between the
 * two methods inside a clsReturn under the "Object" value, and a missing "Object" means the key
 * was dropped, not that it failed. The configuration and reload flag stored by the constructor are
 * shared by every step, and step failures are merged into the result so later steps still run.
 */
using data.fiscal.io;
using util.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    public partial class clsXMLNFeKey : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Keeps the configuration and reload flag in the inherited fields; the reload flag decides
        /// which steps funcSaveDocKeyAsync skips.
        /// </summary>
        public clsXMLNFeKey(Configuration pclsConfig, Boolean pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        public async Task<clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                // Callers may omit ParDocData; an empty Document stands in so the key check and
                // the later copies of TomaID, TomaNome and EmitNome read fields instead of
                // throwing.
                if (pOptions.ParDocData == null)
                {
                    pOptions.ParDocData = new Document();
                }

                // A key containing this run of nines ends processing with an empty result: no
                // error, no ProcType and nothing saved.
                if (clsFunction.Contains(pOptions.ParDocData.Chave, "99999999999999999999999999"))
                {
                    return varclsReturnFunc;
                }

                clsReturn varclsReadReturn = await funcReadHeaderAsync(pOptions);
                if (varclsReadReturn.HasError)
                {
                    return varclsReadReturn;
                }

                // A null header is not an error: funcReadHeaderAsync leaves "Object" out when the
                // branch is missing, the key is empty, an inbound key is not yet stored (unless
                // ParSkipEmit is set), or emitter and taker are the same.
                Document varDocHeader = (Document)varclsReadReturn.GetObject("Object");
                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    varclsReturnFunc.AddMessage(new clsMessage("W", "888", "Chave não pertence a nenhuma empresa cadastrada no Monitor.", null, ""));
                    return varclsReturnFunc;
                }

                // Documents rejected by funcDFeInIsOnScanPeriodAsync are reported as enOutOfEscope
                // without touching storage.
                if (!await funcDFeInIsOnScanPeriodAsync(pOptions, varDocHeader))
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // Stored documents are looked up by branch CNPJ plus access key, so the same key
                // can exist once per branch.
                Document varclsDocData = await varclsDataDoc.funcGetItemByKeyAsync(varDocHeader.Filial, varDocHeader.Chave);
                if (varclsDocData == null)
                {
                    // A new document gets its event link checked before the insert, so the
                    // inserted row carries what funcCheckDocEventLinkAsync returns.
                    varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);
                    await varclsDataDoc.funcInsertAsync(varDocHeader);
                }
                else
                {
                    // The clone is taken before any change so the comparison below can tell
                    // whether the link check or the blank-field filling altered the stored record.
                    Document varDocClone = varclsDocData.GetClone();
                    varclsDocData = await funcCheckDocEventLinkAsync(varclsDocData);

                    // Only blank fields are filled from the caller's data; values already stored
                    // are not overwritten here.
                    if (clsFunction.IsEmpty(varclsDocData.TomaID)) { varclsDocData.TomaID = pOptions.ParDocData.TomaID; }
                    if (clsFunction.IsEmpty(varclsDocData.TomaNome)) { varclsDocData.TomaNome = pOptions.ParDocData.TomaNome; }
                    if (clsFunction.IsEmpty(varclsDocData.EmitNome)) { varclsDocData.EmitNome = pOptions.ParDocData.EmitNome; }

                    //Não precisa atualizar toda vez
                    if (!varclsDataDoc.funcIsEqual(varclsDocData, varDocClone))
                    {
                        await varclsDataDoc.funcUpdateAsync(varclsDocData);
                    }
                }



                // ParNotStQuery lets a caller skip the status web service call on first load; on
                // reload it never runs.
                if (!_Reload && !pOptions.ParNotStQuery)
                {
                    //Soamente execute se for primeiro acesso (Tem que fazer primeiro pq depende posteriormente da Carta de Correção do emitente)
                    clsReturn varclsStatQueryReturn = await funcTaskStatusQueryWebServiceAsync(pOptions.ParFilial, varDocHeader, pOptions.ParDFeSource, true, 3);//Consulta do STATUS do DOCUMENTO na SEFAZ
                    if (varclsStatQueryReturn.HasError)
                    {
                        // Failures of this and the following tasks are merged into the result
                        // instead of returned, so the download still runs and the caller sees
                        // every error together.
                        varclsReturnFunc.AddRange((clsReturn)varclsStatQueryReturn);
                    }
                }

                //Nunca execute quando pRecarga==True (Apenas no primeiro acesso)
                if (!_Reload)
                {
                    clsReturn varclsAnalizerReturn = await funcDocAnalizerAsync(varDocHeader);//Regras de análise do documento(varDocHeader) => se precisa de outras chaves de acesso e manifestação
                    if (varclsAnalizerReturn.HasError)
                    {
                        varclsReturnFunc.AddRange((clsReturn)varclsAnalizerReturn);
                    }
                }

                // The download runs on every call, first load or reload, and receives the reload
                // flag and batch number.
                clsReturn varclsDownloadReturn = await funcTaskDownloadXmlAsync(varDocHeader, _Reload, pOptions.ParBatchNum);
                if (varclsDownloadReturn.HasError)
                {
                    varclsReturnFunc.AddRange((clsReturn)varclsDownloadReturn);
                }

                // Emitida was set by funcReadHeaderAsync to "X" when the key contains the branch
                // CNPJ, so this flag reports outgoing versus incoming documents.
                if (!clsFunction.IsEmpty(varDocHeader.Emitida))
                {
                    //Documento Saída
                    varclsReturnFunc.AddValue(new clsValue("NFeDocOut", "1"));
                }
                else
                {
                    //Documento Entrada
                    varclsReturnFunc.AddValue(new clsValue("NFeDocInb", "1"));
                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        } // Fim SaveDocKeyAsync

        /// <summary>
        /// Builds a Document header from the access key and the caller's data without saving
        /// anything; on success the header is returned under "Object", otherwise the result carries
        /// no object and usually no error. ParDocData must be non-null here, which
        /// funcSaveDocKeyAsync ensures.
        /// </summary>
        public async Task<clsReturn> funcReadHeaderAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDocument = new clsDataDoc();
            try
            {
                if (pOptions.ParFilial == null) return varclsReturnFunc;

                Document varDocument = new Document();
                varDocument.Filial = pOptions.ParFilial.CNPJ;
                varDocument.Chave = pOptions.ParDocData.Chave;
                varDocument.cStat = pOptions.ParDocData.cStat;
                varDocument.xMotivo = pOptions.ParDocData.xMotivo;
                varDocument.Canceled = pOptions.ParDocData.Canceled;

                if (String.IsNullOrEmpty(varDocument.Chave))
                {
                    // In admin mode a missing key raises an exception, which the catch below turns
                    // into an error result; other users get a silent empty result.
                    if (clsFunction.IsAdmin) { throw new Exception("Falta a Chave de Acesso do Documento"); }
                    return varclsReturnFunc;
                        
                }


                varDocument.DFeSource = pOptions.ParDFeSource;
                // Load date and time are stamped from the local clock as text in the yyyy.MM.dd
                // and HH:mm:ss patterns.
                varDocument.DFeDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = System.DateTime.Now.ToString("HH:mm:ss");
                // An explicit batch number takes precedence over the channel's; with neither,
                // BatchNum keeps its default.
                if (!String.IsNullOrEmpty(pOptions.ParBatchNum))
                {
                    varDocument.BatchNum = pOptions.ParBatchNum;
                }
                else if (pOptions.ParChannel != null)
                {
                    varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                }

                varDocument.Chave.Substring(0, 2);
                // The direction test is a plain substring search: if the branch CNPJ appears
                // anywhere in the key, the document counts as issued by the branch.
                if (varDocument.Chave.Contains(varDocument.Filial))
                {
                    //Documento Saída
                    varDocument.Emitida = "X";
                }
                else
                {
                    //Documento Entrada
                    varDocument.Emitida = String.Empty;
                }

                // Incoming keys are accepted only when the branch already has the document stored,
                // unless ParSkipEmit lifts the check; outgoing keys skip this lookup.
                if ((!pOptions.ParSkipEmit) && (String.IsNullOrEmpty(varDocument.Emitida)))
                {
                    Document varClone = await varclsDataDocument.funcGetItemByKeyAsync(varDocument.Filial, varDocument.Chave);
                    if (varClone == null)
                    {
                        return varclsReturnFunc;
                    }
                }


                clsDataPartner varclsDataPartner = new clsDataPartner();
                // The emitter identifier comes from the key itself, while the taker identifier
                // comes from the caller; each name is filled only when a matching partner exists.
                varDocument.EmitID = clsFunction.funcGetDFeIdent(varDocument.Chave);
                Partner varPartnerTmp = await varclsDataPartner.funcGetItemByKeyAsync(varDocument.EmitID);
                if (varPartnerTmp != null)
                {
                    varDocument.EmitNome = varPartnerTmp.Name;
                }

                varDocument.TomaID = pOptions.ParDocData.TomaID;
                varPartnerTmp = await varclsDataPartner.funcGetItemByKeyAsync(varDocument.TomaID);
                if (varPartnerTmp != null)
                {
                    varDocument.TomaNome = varPartnerTmp.Name;
                }

                varDocument.EmitID = clsFunction.funcGetValue(varDocument.EmitID, "");
                varDocument.TomaID = clsFunction.funcGetValue(varDocument.TomaID, "");
                // A document whose emitter and taker identifiers match yields no header, so it is
                // not saved.
                if (clsFunction.IsEqual(varDocument.EmitID, varDocument.TomaID))
                {
                    return varclsReturnFunc;
                }

                varDocument.DtEmi = pOptions.ParDocData.DtEmi;
                varDocument.HrEmi = pOptions.ParDocData.HrEmi;
                varDocument.DtAut = clsFunction.funcGetDateFromDocKey(varDocument.Chave);
                varDocument.Valor = pOptions.ParDocData.Valor;
                // Number and series are cut from the key, then passed through funcConvStrToLong
                // and back to text, so a segment that converts to 123 is stored as "123" whatever
                // its padding in the key.
                varDocument.Num = clsFunction.funcGetDFeNum(varDocument.Chave);
                varDocument.Num = clsFunction.funcConvStrToLong(varDocument.Num).ToString();
                varDocument.Serie = clsFunction.funcGetDFeSerie(varDocument.Chave);
                varDocument.Serie = clsFunction.funcConvStrToLong(varDocument.Serie).ToString();
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                varDocument.Ano = clsFunction.funcGetDFeYear(varDocument.Chave);
                varDocument.Mes = clsFunction.funcGetDFeMonth(varDocument.Chave);
                varDocument.Model = clsFunction.funcGetDFeModel(varDocument.Chave);
                // Status code 100 is assumed when the caller gave none; Canceled and xMotivo are
                // then recomputed from the status, replacing the values copied from the caller.
                if (clsFunction.IsEmpty(varDocument.cStat))
                {
                    varDocument.cStat = "100";
                }

                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);
                varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);

                //Inserts into "Object" key...
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        } // Fim funcReadHeaderAsync

    }
}
