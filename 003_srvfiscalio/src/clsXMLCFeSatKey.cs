/*
 * Records a document known only by its Chave, with no XML, building the row from the key text and
 * the option data. funcSaveDocKeyAsync calls funcReadHeaderAsync, which leaves out the Object when
 * the key cannot be linked. It then checks the scan period, inserts a new row or fills empty party
 * fields on the stored row, runs the analyzer and queues a download task. The reload flag skips
 * the analyzer and is also passed to the download task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace srv.fiscal.io
{
    public class clsXMLCFeSatKey : clsAbsXmlObject, intXmlObject
    {
        public clsXMLCFeSatKey(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Exceptions, including the one funcReadHeaderAsync can raise, are caught and added to the
        /// returned clsReturn.
        /// </summary>
        public async Task<clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                // A missing ParDocData is replaced with an empty Document, so the key and party
                // reads below never dereference null.
                if (pOptions.ParDocData == null)
                {
                    pOptions.ParDocData = new Document();
                }

                // A Chave containing this run of nines returns an empty result at once, before any
                // read or write.
                if (clsFunction.Contains(pOptions.ParDocData.Chave, "99999999999999999999999999"))
                {
                    return varclsReturnFunc;
                }

                //Leitura do XML
                clsReturn varclsReturnHeader = await funcReadHeaderAsync(pOptions);
                if (varclsReturnHeader.HasError)
                {
                    return varclsReturnHeader;
                }

                Document varDocHeader = (Document)varclsReturnHeader.GetObject("Object");
                //Verifica se a liena existe na emitente ou tomadora
                if (varDocHeader == null)
                {
                    //Adiciona o tipo de processamento ao retorno
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));

                    //Monta a mensagem
                    clsMessage varclsMessage2 = new clsMessage("W", "888", "Chave não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage2);
                    return varclsReturnFunc;
                }

                if (await funcDFeInIsOnScanPeriodAsync(pOptions, varDocHeader) == false)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // The stored row is looked up by the branch and key that funcReadHeaderAsync
                // placed on the header.
                Document varDocBuffer = await varclsDataDoc.funcGetItemByKeyAsync(varDocHeader.Filial, varDocHeader.Chave);

                if (varDocBuffer == null)
                {
                    // On the insert path the event link check is applied to the freshly built
                    // header.
                    varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);

                    await varclsDataDoc.funcInsertAsync(varDocHeader);
                }
                else
                {
                    // The snapshot is taken before any change, so the comparison below updates the
                    // row only when the link check or the filled fields actually changed it.
                    Document varDocClone = varDocBuffer.GetClone();

                    varDocBuffer = await funcCheckDocEventLinkAsync(varDocBuffer);

                    // Only empty party fields are filled from the option data; for example, an
                    // empty stored TomaNome takes "ABC" from ParDocData, while a non-empty one is
                    // kept.
                    if (clsFunction.IsEmpty(varDocBuffer.TomaID))
                    {
                        varDocBuffer.TomaID = pOptions.ParDocData.TomaID;
                    }
                    if (clsFunction.IsEmpty(varDocBuffer.TomaNome))
                    {
                        varDocBuffer.TomaNome = pOptions.ParDocData.TomaNome;
                    }
                    if (clsFunction.IsEmpty(varDocBuffer.EmitNome))
                    {
                        varDocBuffer.EmitNome = pOptions.ParDocData.EmitNome;
                    }

                    if (varclsDataDoc.funcIsEqual(varDocBuffer, varDocClone) == false)
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocBuffer);
                    }
                }
                //Faz a análise do documento
                if (!_Reload)
                {
                    // The analyzer and the download task both receive the freshly built header,
                    // not the stored row.
                    clsReturn varclsReturnAnalizer = await funcDocAnalizerAsync(varDocHeader);
                    if (varclsReturnAnalizer.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnAnalizer);
                    }
                }

                //Faz a atualização ou salva o evento de download da chave NFe 4.0
                clsReturn varclsReturnDownloadXml = await funcTaskDownloadXmlAsync(varDocHeader, _Reload, pOptions.ParBatchNum);
                if (varclsReturnDownloadXml.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnDownloadXml);
                }

                // Emitida comes from funcReadHeaderAsync, which sets it to "X" when the key text
                // contains the branch CNPJ.
                if (!clsFunction.IsEmpty(varDocHeader.Emitida))
                {
                    varclsReturnFunc.AddValue(new clsValue("CFeSatDocOut", "1"));
                }
                else
                {
                    varclsReturnFunc.AddValue(new clsValue("CFeSatDocInb", "1"));
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds a Document from the options and the digits of the Chave. Several cases return a
        /// result with no Object and no error, which the caller treats as an unlinked key.
        /// </summary>
        public async Task<clsReturn> funcReadHeaderAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                Partner varObjPartner = null;

                if (pOptions.ParFilial == null)
                {
                    return varclsReturnFunc;
                }

                Document varDocument = new Document();
                varDocument.Filial = pOptions.ParFilial.CNPJ;
                varDocument.Chave = pOptions.ParDocData.Chave;
                varDocument.cStat = pOptions.ParDocData.cStat;
                varDocument.xMotivo = pOptions.ParDocData.xMotivo;
                varDocument.Canceled = pOptions.ParDocData.Canceled;

                // An empty Chave throws when IsAdmin is set, and the catch turns that into an
                // error; otherwise the result is simply empty.
                if (clsFunction.IsEmpty(varDocument.Chave))
                {
                    if (clsFunction.IsAdmin)
                    {
                        throw new Exception("Falta a Chave de Acesso do Documento");
                    }
                    return varclsReturnFunc;
                }

                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = System.DateTime.Now.ToString("HH:mm:ss");

                // An explicit batch number takes precedence over the channel's.
                if (!clsFunction.IsEmpty(pOptions.ParBatchNum))
                {
                    varDocument.BatchNum = pOptions.ParBatchNum;
                }
                else if (pOptions.ParChannel != null)
                {
                    varDocument.BatchNum = pOptions.ParChannel.BatchNum;
                }

                string varEmitIni = varDocument.Chave.Substring(0, 2);
                // Emitida is "X" whenever the branch CNPJ appears anywhere in the key text.
                if (varDocument.Chave.Contains(varDocument.Filial))
                {
                    varDocument.Emitida = "X";
                }
                else
                {
                    varDocument.Emitida = string.Empty;
                }

                // Unless ParSkipEmit is set, a branch that is not the emitter is accepted only if
                // a row for this branch and key is already stored.
                if (!pOptions.ParSkipEmit)
                {
                    if (string.IsNullOrEmpty(varDocument.Emitida))
                    {
                        //Somente a Emitente pode fazer download de documentos de eventos
                        if (await varclsDataDoc.funcGetItemByKeyAsync(varDocument.Filial, varDocument.Chave) == null)
                        {
                            return varclsReturnFunc;
                        }
                    }
                }

                //Pega o Identificador da Chave
                varDocument.EmitID = clsFunction.funcGetDFeIdent(varDocument.Chave);

                //Pegar a empresa que emitiu o evento
                varObjPartner = await new clsDataPartner().funcGetItemByKeyAsync(varDocument.EmitID);
                if (varObjPartner != null)
                {
                    varDocument.EmitNome = varObjPartner.Name;
                }

                //Pegar a empresa que está recebendo o evento de cancelamento
                varDocument.TomaID = pOptions.ParDocData.TomaID;
                varObjPartner = await new clsDataPartner().funcGetItemByKeyAsync(varDocument.TomaID);
                if (varObjPartner != null)
                {
                    varDocument.TomaNome = varObjPartner.Name;
                }

                // Both IDs pass through funcGetValue with an empty default before they are
                // compared.
                varDocument.EmitID = clsFunction.funcGetValue(varDocument.EmitID, "");
                varDocument.TomaID = clsFunction.funcGetValue(varDocument.TomaID, "");
                //Se tanto o emitente e a tomadora forem da Filial
                //Tem alguma coisa errada... Provavelmente a chave veio errada
                if (varDocument.EmitID.Equals(varDocument.TomaID))
                {
                    return varclsReturnFunc;
                }

                varDocument.DtEmi = pOptions.ParDocData.DtEmi;
                varDocument.HrEmi = pOptions.ParDocData.HrEmi;

                varDocument.DtAut = clsFunction.funcGetDateFromDocKey(varDocument.Chave);
                varDocument.Valor = pOptions.ParDocData.Valor;
                //Concerta o Número
                varDocument.Num = clsFunction.funcGetDFeNum(varDocument.Chave);
                varDocument.Num = clsFunction.funcConvStrToLong(varDocument.Num).ToString();
                //Concerta a Série
                varDocument.Serie = clsFunction.funcGetDFeSerie(varDocument.Chave);
                varDocument.Serie = clsFunction.funcConvStrToLong(varDocument.Serie).ToString();
                //Pega a UF de Emissão
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                //Pega o Ano de Emissão
                varDocument.Ano = clsFunction.funcGetDFeYear(varDocument.Chave);
                //Pega o Mês de Emissão
                varDocument.Mes = clsFunction.funcGetDFeMonth(varDocument.Chave);

                varDocument.Model = clsFunction.funcGetDFeModel(varDocument.Chave);

                // An empty cStat defaults to "100" before GetCanceled and GetStatusDesc derive
                // Canceled and xMotivo from the document.
                if (clsFunction.IsEmpty(varDocument.cStat))
                {
                    varDocument.cStat = "100";
                }
                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);
                varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);

                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }

            return varclsReturnFunc;
        }
    }
}
