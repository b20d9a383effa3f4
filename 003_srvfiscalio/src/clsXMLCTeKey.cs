using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using util.fiscal.io;
using static srv.fiscal.io.clsAbsXmlObject;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe responsável por realizar a leitura do cabeçalho a partir da chave de acesso do CTe e salvar o documento.
    /// </summary>
    public class clsXMLCTeKey : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Construtor padrão da classe
        /// </summary>
        /// <param name="pclsConfig">Objeto com as configurações do sistema</param>
        /// <param name="pReload">Indica se é uma ação de reload para sobreescrever os dados existentes independe do status do CTe</param>
        public clsXMLCTeKey(data.fiscal.io.Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        public async Task<util.fiscal.io.clsReturn> funcDownload(string pChave, string pFolderPath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            return varclsReturnFunc;
        }

        /// <summary>
        /// Método responsável pelo download e gravação das informações contidas no arquvo de XML dado uma chave referência.
        /// </summary>
        /// <param name="pOptions">Objeto com as opções para salvar a chave do documento</param>
        /// <returns>Indica se os dados foram salvos com os parâmetros informados</returns>
        public async Task<util.fiscal.io.clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                // CHAVES INVÁLIDAS PARA GRAVAÇÃO
                if (pOptions.ParDocData == null) { pOptions.ParDocData = new data.fiscal.io.Document(); }
                // A key holding the all-nines run is never saved; the call returns an empty result
                // with no ProcType.
                if (clsFunction.Contains(pOptions.ParDocData.Chave, "99999999999999999999999999")) { return varclsReturnFunc; }

                // CAPTURA OS METADADOS DO CTE PARA GRAVAÇÃO NA TABELA DE LEITURA DO XML
                clsReturn varFuncReturn = await funcReadHeaderAsync(pOptions);
                if (varFuncReturn.HasError) { return varFuncReturn; }
                Document varDocHeader = varFuncReturn.GetObject("Object") as Document;
                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    varclsReturnFunc.AddMessage(new clsMessage("W", "888", "Chave não pertence a nenhuma empresa cadastrada no Monitor.", null, ""));
                    return varclsReturnFunc;
                }

                // VERIFICA SE O CTE ESTÁ DENTRO DO PERÍODO DE EXPURGO
                if (!await funcDFeInIsOnScanPeriodAsync(pOptions, varDocHeader))
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // INCIALIZA OS OBJETOS
                Document varclsDocument = await varclsDataDoc.funcGetItemByKeyAsync(varDocHeader.Filial, varDocHeader.Chave);
                if (varclsDocument == null)
                {
                    // The event link is checked before insert so the new row carries the link
                    // state from the first write.
                    varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);
                    await varclsDataDoc.funcInsertAsync(varDocHeader);
                }
                else
                {
                    // The clone taken before linking and filling gaps lets the update run only
                    // when something actually changed.
                    var varDocClone = varclsDocument.GetClone();
                    varclsDocument = await funcCheckDocEventLinkAsync(varclsDocument);
                    // Taker and emitter values from the caller only fill empty fields; stored
                    // values are never overwritten.
                    if (clsFunction.IsEmpty(varclsDocument.TomaID)) { varclsDocument.TomaID = pOptions.ParDocData.TomaID; }
                    if (clsFunction.IsEmpty(varclsDocument.TomaNome)) { varclsDocument.TomaNome = pOptions.ParDocData.TomaNome; }
                    if (clsFunction.IsEmpty(varclsDocument.EmitNome)) { varclsDocument.EmitNome = pOptions.ParDocData.EmitNome; }
                    if (!varclsDataDoc.funcIsEqual(varclsDocument, varDocClone)) { await varclsDataDoc.funcUpdateAsync(varclsDocument); }
                }

                // REALIZA A CONSULTA VIA WEB SERVICE SE NÃO FOR RELOAD E SE ACOES EM TASK PERMITIR
                if (!_Reload && !pOptions.ParNotStQuery)
                {
                    // The status query and the analysis below run against the header, not the
                    // stored row, and their errors are collected without stopping the download.
                    clsReturn varFunc = await funcTaskStatusQueryWebServiceAsync(pOptions.ParFilial, varDocHeader, pOptions.ParDFeSource, true, 3);
                    if (varFunc.HasError) { varclsReturnFunc.AddRange(varFunc); }
                }

                // ANALISA O DOCUMENTO NO SISTEMA
                if (!_Reload)
                {
                    clsReturn varFunc = await funcDocAnalizerAsync(varDocHeader);
                    if (varFunc.HasError) { varclsReturnFunc.AddRange(varFunc); }
                }

                // DOWNLOAD DO XML DO CTE E SALVAR NO PROCESSADOS
                clsReturn varFuncDown = await funcTaskDownloadXmlAsync(varDocHeader, _Reload, pOptions.ParBatchNum);
                if (varFuncDown.HasError) { varclsReturnFunc.AddRange(varFuncDown); }

                // Emitida is "X" only when the key contains the branch CNPJ, so this counts
                // own-issued versus inbound documents.
                if (!clsFunction.IsEmpty(varDocHeader.Emitida)) { varclsReturnFunc.AddValue(new clsValue("CTeDocOut", "1")); }
                else { varclsReturnFunc.AddValue(new clsValue("CTeDocInb", "1")); }

                return varclsReturnFunc;
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Extrai as principais informações do CTe a partir da chave de acesso
        /// </summary>
        /// <param name="pOptions">Parêmetros de geração do objeto</param>
        /// <returns></returns>
        public async Task<util.fiscal.io.clsReturn> funcReadHeaderAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                string varErrorMessage = string.Empty;
                Document varDocument = new Document();
                Partner varPartner = null;

                // DADOS ORIUNDOS DA CLASSE QUE LEU A CHAVE
                if (pOptions.ParFilial == null) { return varclsReturnFunc; }
                varDocument.Filial = pOptions.ParFilial.CNPJ;
                varDocument.Chave = pOptions.ParDocData.Chave;
                varDocument.cStat = pOptions.ParDocData.cStat;
                varDocument.xMotivo = pOptions.ParDocData.xMotivo;
                varDocument.Canceled = pOptions.ParDocData.Canceled;
                if (string.IsNullOrEmpty(varDocument.Chave))
                {
                    // A missing key throws only for admin users, so the exception surfaces as an
                    // error; others get an empty result.
                    if (clsFunction.IsAdmin) { throw new Exception("Falta a Chave de Acesso do Documento"); }
                    return varclsReturnFunc;
                }
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                if (!String.IsNullOrEmpty(pOptions.ParBatchNum)) { varDocument.BatchNum = pOptions.ParBatchNum; }
                else if ((pOptions.ParChannel != null)) { varDocument.BatchNum = pOptions.ParChannel.BatchNum; }

                // CHECA EMISSÃO PRÓPRIA
                if (varDocument.Chave.Contains(varDocument.Filial)) { varDocument.Emitida = "X"; }
                else { varDocument.Emitida = string.Empty; }

                // CHECA SE JÁ EXISTE O REGISTRO NO SISTEMA QUANDO NÃO FOR EMISSÃO PRÓPRIA
                if (!pOptions.ParSkipEmit)
                {
                    if (string.IsNullOrEmpty(varDocument.Emitida))
                    {
                        if (await varclsDataDoc.funcGetItemByKeyAsync(varDocument.Filial, varDocument.Chave) == null)
                        {
                            return varclsReturnFunc;
                        }
                    }
                }

                // BUSCAR EMITENTE
                varDocument.EmitID = clsFunction.funcGetDFeIdent(varDocument.Chave);
                varPartner = await new clsDataPartner().funcGetItemByKeyAsync(varDocument.EmitID);
                if (varPartner != null) { varDocument.EmitNome = varPartner.Name; }

                // TENTAR BUSCAR PELA ÁREA DE TOMADOR
                varDocument.TomaID = pOptions.ParDocData.TomaID;
                varPartner = await new clsDataPartner().funcGetItemByKeyAsync(varDocument.TomaID);
                if (varPartner != null) { varDocument.TomaNome = varPartner.Name; }

                // SE O EMITENTE FOR IGUAL AO TOMADOR, NÃO GERA O CABEÇALHO
                varDocument.EmitID = clsFunction.funcGetValue(varDocument.EmitID, "");
                varDocument.TomaID = clsFunction.funcGetValue(varDocument.TomaID, "");
                if (varDocument.EmitID.Equals(varDocument.TomaID)) { return varclsReturnFunc; }

                // BUSCAR OUTROS CAMPOS DO CABEÇALHO
                varDocument.DtEmi = pOptions.ParDocData.DtEmi;
                varDocument.HrEmi = pOptions.ParDocData.HrEmi;
                varDocument.DtAut = clsFunction.funcGetDateFromDocKey(varDocument.Chave);
                varDocument.Valor = pOptions.ParDocData.Valor;

                // ANALISAR CAMPO CHAVE PARA IDENTIFICAÇÃO DOS ATRIBUTOS
                varDocument.Num = clsFunction.funcGetDFeNum(varDocument.Chave);
                // Round-tripping through long strips leading zeros, e.g. "000001234" becomes
                // "1234".
                varDocument.Num = clsFunction.funcConvStrToLong(varDocument.Num).ToString();
                varDocument.Serie = clsFunction.funcGetDFeSerie(varDocument.Chave);
                varDocument.Serie = clsFunction.funcConvStrToLong(varDocument.Serie).ToString();
                varDocument.cUF = varDocument.Chave.Substring(0, 2);
                varDocument.Ano = clsFunction.funcGetDFeYear(varDocument.Chave);
                varDocument.Mes = clsFunction.funcGetDFeMonth(varDocument.Chave);
                varDocument.Model = clsFunction.funcGetDFeModel(varDocument.Chave);
                // An empty status defaults to "100" before the cancel flag and description are
                // derived from it.
                if ((clsFunction.IsEmpty(varDocument.cStat))) { varDocument.cStat = "100"; }
                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);
                varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            return varclsReturnFunc;
        }
    }
}
