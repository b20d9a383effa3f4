/*
 * Registers an MDF-e access key for one branch when only the key and a few summary values are
 * known, as when an event refers to the document. funcReadHeaderAsync builds a Document from the
 * options and the fields packed into the key, and funcSaveDocKeyAsync inserts it or fills gaps in
 * the stored copy. It then queues status, analysis and download work and returns an outbound or
 * inbound counter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLMDFeKey : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// pReload marks reprocessing; it suppresses the web-service status query and the document
        /// analysis and is passed to the download task.
        /// </summary>
        public clsXMLMDFeKey(data.fiscal.io.Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        public async Task<clsReturn> funcDownload(string pChave, string pFolderPath)
        {
            return new clsReturn();
        }

        /// <summary>
        /// Keys that contain the digit run tested here return an empty result before anything is
        /// read. When the header reader yields no Object, the result is reported as enWithoutLink.
        /// Documents outside the scan period end as enOutOfEscope, and exceptions become errors on
        /// the result.
        /// </summary>
        public async Task<clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
        {   //   Task<clsReturn> intXmlObject.funcSaveDocKeyAsync
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDataDoc obj = new clsDataDoc();

                if (pOptions.ParDocData == null)
                {
                    // A missing ParDocData is replaced with an empty Document, which the header
                    // reader then treats as having no key.
                    pOptions.ParDocData = new Document();
                }

                if (clsFunction.Contains(pOptions.ParDocData.Chave, "99999999999999999999999999"))
                {
                    return varclsReturnFunc;
                }

                //   Chama função para ler o Header do XML.
                clsReturn varHeaderReturn = await this.funcReadHeaderAsync(pOptions);
                if (varHeaderReturn.HasError == true)
                {
                    return varHeaderReturn;
                }

                //   Cria novo objeto com os dados do Header.
                Document varDocHeader = (Document)varHeaderReturn.GetObject("Object");

                // The header reader gives no Object when the branch is missing, when the key is
                // empty and the user is not an admin, or when an unlinked inbound key is not
                // already stored.
                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Chave não pertence a nenhuma empresa cadastrada no Monitor.");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                if (await this.funcDFeInIsOnScanPeriodAsync(pOptions, varDocHeader) == false)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                Document varSaved = await obj.funcGetItemByKeyAsync(varDocHeader.Filial, varDocHeader.Chave);
                if (varSaved == null)
                {
                    // New records pass through the event-link check before insertion, so the
                    // stored row already reflects any linked events.
                    varDocHeader = await this.funcCheckDocEventLinkAsync(varDocHeader);

                    //   Insere a nova chave de acesso.
                    await obj.funcInsertAsync(varDocHeader);
                }

                else
                {
                    // The clone is taken before the link check and the gap filling, so the
                    // comparison below catches changes from either step.
                    Document varDocClone = varSaved.GetClone();
                    varSaved = await this.funcCheckDocEventLinkAsync(varSaved);

                    //   Caso nas informações do evento vier mais completo, atualiza dados que faltantes.
                    if (clsFunction.IsEmpty(varSaved.TomaID) == true) { varSaved.TomaID = pOptions.ParDocData.TomaID; }
                    if (clsFunction.IsEmpty(varSaved.TomaNome) == true) { varSaved.TomaNome = pOptions.ParDocData.TomaNome; }
                    if (clsFunction.IsEmpty(varSaved.EmitNome) == true) { varSaved.EmitNome = pOptions.ParDocData.EmitNome; }

                    // The record is written only when something differs, avoiding needless updates
                    // for keys seen again.
                    if (obj.funcIsEqual(varSaved, varDocClone) == false)
                    {
                        await obj.funcUpdateAsync(varSaved);
                    }
                }

                //   Atualiza o status do xml na SEFAZ.
                if (_Reload == false && pOptions.ParNotStQuery == false)
                {
                    // ParNotStQuery lets callers skip the web-service status query even outside a
                    // reload.
                    clsReturn varRetWS = await this.funcTaskStatusQueryWebServiceAsync(pOptions.ParFilial, varDocHeader, pOptions.ParDFeSource, true, 3);
                    if (varRetWS.HasError == true)
                    {
                        varclsReturnFunc.AddRange(varRetWS);
                    }
                }

                if (_Reload == false)
                {
                    clsReturn varRetDocAna = await this.funcDocAnalizerAsync(varDocHeader);
                    if (varRetDocAna.HasError == true)
                    {
                        varclsReturnFunc.AddRange(varRetDocAna);
                    }
                }

                //   Caso necessite de arquivo, cria uma tarefa para download do arquivo .XML .
                clsReturn varResult = await this.funcTaskDownloadXmlAsync(varDocHeader, this._Reload, pOptions.ParBatchNum);
                if (varResult.HasError == true)
                {
                    varclsReturnFunc.AddRange(varResult);
                }

                // A non-empty Emitida, set when the branch CNPJ is inside the key, makes the key
                // count as outbound.
                if (clsFunction.IsEmpty(varDocHeader.Emitida) == false)
                {
                    varclsReturnFunc.AddValue(new clsValue("MDFeDocOut", "1"));
                }
                else
                {
                    varclsReturnFunc.AddValue(new clsValue("MDFeDocInb", "1"));
                }
            }

            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //   Retorno.
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds a Document for the branch in ParFilial from the caller's ParDocData and values
        /// packed into the key, without saving anything. An absent branch returns an empty result.
        /// An empty key throws, and so becomes an error, for admins and returns an empty result for
        /// other users. A key from another issuer may also end the read early unless the
        /// GetMDFeLinked parameter or ParSkipEmit allows it.
        /// </summary>
        public async Task<clsReturn> funcReadHeaderAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Partner varPartner = null;

                //   Verifica se a empresa está no escopo de leitura.
                if (pOptions.ParFilial == null)
                {
                    return varclsReturnFunc;
                }

                //   Cria um objeto para receber alguns dados do arquivo.
                Document varDocument = new Document();
                varDocument.Filial = pOptions.ParFilial.CNPJ;
                varDocument.Chave = pOptions.ParDocData.Chave;
                varDocument.cStat = pOptions.ParDocData.cStat;
                varDocument.xMotivo = pOptions.ParDocData.xMotivo;
                varDocument.Canceled = pOptions.ParDocData.Canceled;

                if (string.IsNullOrEmpty(varDocument.Chave))
                {
                    if (clsFunction.IsAdmin == true)
                    {
                        throw new System.Exception("Falta a Chave de Acesso do Documento");
                    }
                    else
                    {
                        return varclsReturnFunc;
                    }
                }

                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");

                // An explicit batch number takes precedence over the channel's batch number, and
                // with neither the batch stays unset.
                if (string.IsNullOrEmpty(pOptions.ParBatchNum) == false)
                {
                    varDocument.BatchNum = pOptions.ParBatchNum;
                }
                else if (pOptions.ParChannel != null)
                {
                    varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                }

                //   Verifica se o documento foi emitido pela empresa.
                string varDocPos = varDocument.Chave.Substring(0, 2);
                if (varDocument.Chave.Contains(varDocument.Filial))
                {
                    varDocument.Emitida = "X";
                }
                else
                {
                    varDocument.Emitida = string.Empty;
                }

                //  Verifica se o documento será linkado com o emitente.
                var varMDFeLinked = await new clsDataParameter().funcGetAsync("GetMDFeLinked");
                // With the GetMDFeLinked parameter empty and ParSkipEmit false, an inbound key is
                // accepted only if this branch already stores it; otherwise the read ends without
                // an Object.
                if (pOptions.ParSkipEmit == false && string.IsNullOrEmpty(varMDFeLinked) && string.IsNullOrEmpty(varDocument.Emitida))
                {
                    Document varchkDoc = await new clsDataDoc().funcGetItemByKeyAsync(varDocument.Filial, varDocument.Chave);
                    if (varchkDoc == null)
                    {
                        return varclsReturnFunc;
                    }
                }

                varDocument.EmitID = clsFunction.funcGetDFeIdent(varDocument.Chave);
                varPartner = await new clsDataPartner().funcGetItemByKeyAsync(varDocument.EmitID);
                if (varPartner != null)
                {
                    varDocument.EmitNome = varPartner.Name;
                }

                // The taker's ID comes from the caller, and its name is looked up even when that
                // ID is empty.
                varDocument.TomaID = pOptions.ParDocData.TomaID;
                varPartner = await new clsDataPartner().funcGetItemByKeyAsync(varDocument.TomaID);
                if (varPartner != null)
                {
                    varDocument.TomaNome = varPartner.Name;
                }

                varDocument.DtEmi = pOptions.ParDocData.DtEmi;
                varDocument.HrEmi = pOptions.ParDocData.HrEmi;

                // The authorization date comes from the key, not from the caller's data.
                varDocument.DtAut = clsFunction.funcGetDateFromDocKey(varDocument.Chave);

                varDocument.Valor = pOptions.ParDocData.Valor;
                varDocument.Num = clsFunction.funcGetDFeNum(varDocument.Chave);
                // Converting to a long and back to text drops padding zeros, so a number such as
                // 000123 is stored as 123; the series goes through the same step.
                varDocument.Num = clsFunction.funcConvStrToLong(varDocument.Num).ToString();
                varDocument.Serie = clsFunction.funcGetDFeSerie(varDocument.Chave);
                varDocument.Serie = clsFunction.funcConvStrToLong(varDocument.Serie).ToString();

                //   Código SEFAZ UF.
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                varDocument.Ano = clsFunction.funcGetDFeYear(varDocument.Chave);
                varDocument.Mes = clsFunction.funcGetDFeMonth(varDocument.Chave);
                varDocument.Model = clsFunction.funcGetDFeModel(varDocument.Chave);

                //   Traz o código de Status do documento.
                if (clsFunction.IsEmpty(varDocument.cStat))
                {
                    // An empty status code defaults to 100 before the cancel flag and the
                    // description are derived.
                    varDocument.cStat = "100";
                }

                //   Verifica o código de Status.
                varDocument.Canceled = this._clsDFeCodes.GetCanceled(varDocument);
                varDocument.xMotivo = this._clsDFeCodes.GetStatusDesc(varDocument);

                //   Retorno.
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
            }

            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //   Retorno.
            return varclsReturnFunc;
        }


    }
}
