using System;
using System.Xml;
using System.Linq;
using data.fiscal.io;
using util.fiscal.io;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace srv.fiscal.io
{
    #region CLASSE ABSTRATA

    /// <summary>
    /// Base for the EDI generators. Each subclass supplies funcGenerateAsync; this class holds the
    /// shared steps for naming, writing and copying the file and for reading freight values and
    /// cargo quantities from the XML.
    /// </summary>
    public abstract class clsAbsEdiObject
    {

        #region PROPRIEDADES

        /// <summary>
        /// Instance fields are created per object, so each subclass instance carries its own
        /// helpers and trace service.
        /// </summary>
        protected clsDFeCodes _clsDFeCodes = new clsDFeCodes();

        protected Configuration _clsConfig;

        protected FilialView _clsFilial;

        protected clsXmlHelper _clsXmlHelper = new clsXmlHelper();

        protected clsEdiService _clsEdiService = new clsEdiService();

        protected bool _withTrace;

        private clsTraceService _clsTraceService = new clsTraceService();

        /// <summary>
        /// The cached branch in funcGetFilialAsync is keyed on the branch CNPJ; a different id
        /// replaces it.
        /// </summary>
        protected intXmlObject _XmlObject;

        #endregion

        #region CONSTRUTOR

        public clsAbsEdiObject()
        {
            // The trace source name separates EDI service entries from other traces; the other
            // constructor appends a suffix.
            _clsTraceService.Source = "EDI_SERVICE";
        }

        public clsAbsEdiObject(string name_complement)
        {
            _clsTraceService.Source = "EDI_SERVICE_" + name_complement;
        }

        #endregion CONSTRUTOR

        #region FUNÇÕES

        /// <summary>
        /// Grava uma linha no TRACE. Esta trace é por CTe, pode variar se for chamada de uma API ou do XML
        /// </summary>
        /// <param name="message"></param>
        /// <param name="member"></param>
        protected void funcTrace(string message, [CallerMemberName] string member = "")
        {
            // Verifica se deve gravar trace ou não
            if (!_withTrace)
            {
                // Tracing is opt-in per instance; the line classes set _withTrace only through
                // their bool constructor.
                return;
            }
            // Grava o trace
            _clsTraceService.funcTrace("-> " + message, member, false);
        }

        /// <summary>
        /// Grava um divisor de trace
        /// </summary>
        protected void funcTraceDivider()
        {
            // Verifica se deve gravar trace ou não
            if (!_withTrace)
            {
                return;
            }
            // Grava o trace
            _clsTraceService.funcTrace("-------------------------------------------", "funcTraceDivider", false);
        }

        /// <summary>
        /// Cria o arquivo físico em disco
        /// </summary>
        /// <param name="pclsFilial"></param>
        /// <param name="pclsChannel"></param>
        /// <param name="pclsDocument"></param>
        /// <param name="pFileContent"></param>
        protected async Task<clsReturn> funcCreatePhysicalFile(FilialView pclsFilial, Channel pclsChannel,
                                              enEdiType pEdiType, Document pclsDocument, string pFileContent)
        {
            // Each attempt asks for a fresh name, and outside simulation every name request
            // advances the stored sequence, so a collision uses up a sequence number.
            clsReturn varclsReturnFunc = new clsReturn();
            string varFilePath = string.Empty;
            int varLoopCounter = 0;
            bool varFileCreated = false;

            try
            {
                // Loop de tentativas
                while (varLoopCounter < 20)
                {
                    // Recupera o nome do arquivo
                    varclsReturnFunc = await funcGetNameAsync(pclsChannel, pclsDocument.EmitNome, false, pEdiType, false);

                    // Verifica se houve sucesso
                    if (varclsReturnFunc.HasError)
                    {
                        // A naming failure ends the loop at once, because retrying would not
                        // change the channel configuration.
                        return varclsReturnFunc;
                    }

                    // Id do arquivo
                    string varFileName = varclsReturnFunc.GetValue("FILENAME");

                    // Monta o caminho físico do arquivo
                    varFilePath = funcGetFilePath(pclsFilial, varFileName);

                    // Verifica se o arquivo já existe no diretório
                    if (File.Exists(varFilePath))
                    {
                        varLoopCounter++;
                    }
                    else
                    {
                        // Cria o arquivo
                        varclsReturnFunc = await funcCreatePhysicalFileAsync(varFilePath, pFileContent);

                        // Verifica se houve erro
                        if (!varclsReturnFunc.HasError)
                        {
                            // Setting the counter to 999 is redundant with the break;
                            // varFileCreated is what the result check relies on.
                            varLoopCounter = 999;
                            varFileCreated = true;
                            break;
                        }
                        else
                        {
                            varLoopCounter++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception thrown after some failed attempts ends the loop; the error is
                // returned with no FILEPATH value.
                varclsReturnFunc.AddException(e);
            }

            // Verifica o retorno da função
            if (varFileCreated)
            {
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varFilePath));
                return varclsReturnFunc;
            }
            else if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }
            else
            {
                // This is reached when all 20 names already existed on disk, so no write was ever
                // attempted.
                varclsReturnFunc.AddException(new Exception("Erro não identificado ao salvar o arquivo " + varFilePath));
                return varclsReturnFunc;
            }
        }

        /// <summary>
        /// Cria o arquivo físico em disco
        /// </summary>
        /// <param name="pFilePath"></param>
        /// <param name="pFileContent"></param>
        private async Task<clsReturn> funcCreatePhysicalFileAsync(string pFilePath, string pFileContent)
        {
            // This method writes to a fixed path. It retries only while the file is in use,
            // waiting 100 ms each time, so at most about 2 seconds in total.
            clsReturn varclsReturnFunc = new clsReturn();
            int varLoopCounter = 0;
            bool varFileCreated = false;
            Exception varLastException = null;

            try
            {
                
                // Loop de tentativas
                while (varLoopCounter < 20)
                {
                    try
                    {
                        // Grava conteúdo do arquivo
                        StreamWriter varStreamWriter = File.CreateText(pFilePath);
                        varStreamWriter.Write(pFileContent);
                        varStreamWriter.Close();

                        varLoopCounter = 999;
                        varFileCreated = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        varLastException = e;

                        // Any other I/O error is rethrown, wrapped with the path, and goes
                        // straight to the outer catch with no further attempts.
                        if (clsFunction.funcIsFileInUse(e.Message))
                        {
                            await Task.Delay(100);
                            varLoopCounter++;
                        }
                        else
                        {
                            throw new Exception("Erro ao salvar o arquivo EDI " + pFilePath, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            // Verifica o retorno da função
            if (varFileCreated)
            {
                return varclsReturnFunc;
            }
            else if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }
            else if (varLastException != null)
            {
                varclsReturnFunc.AddException(varLastException);
                return varclsReturnFunc;
            }
            else
            {
                varclsReturnFunc.AddException(new Exception("Erro não identificado ao salvar o arquivo " + pFilePath));
                return varclsReturnFunc;
            }
        }

        /// <summary>
        /// Retorna o tipo de EDI a ser gerado
        /// </summary>
        /// <param name="pDocKey"></param>
        /// <returns></returns>
        private string funcGetEdiType(string pDocKey)
        {
            // Obtém o modelo do documento
            string varDFeModel = clsFunction.funcGetDFeModel(pDocKey);

            string varEdiType = string.Empty;

            // Define o tipo de EDI pelo modelo
            if (clsFunction.funcIsNFe(varDFeModel))
            {
                varEdiType = "NOTFIS";
            }
            else
            {
                varEdiType = "CONEMB";
            }
            return varEdiType;
        }

        /// <summary>
        /// Rotina de download de arquivo EDI
        /// </summary>
        /// <param name="pclsFilial"></param>
        /// <param name="pChave"></param>
        /// <param name="pFolderPath"></param>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcDownloadAsync(FilialView pclsFilial, string pChave, string pFolderPath, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Obtém o tipo de EDI que será gerado
                var varEdiType = funcGetEdiType(pChave);

                // Faz a geração do Arquivo EDI
                varclsReturnFunc = await funcGenerateAsync(pclsFilial, null, pChave, pclsDoc);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Recupera o diretório de origem
                string varFilePathOrigin = varclsReturnFunc.GetValue("FILEPATH");
                // The generator must return FILEPATH. A missing file is reported as an error
                // rather than passed to File.Copy.
                if (!File.Exists(varFilePathOrigin))
                {
                    string varMessage = "Arquivo EDI não encontrado " + varFilePathOrigin;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage));
                    return varclsReturnFunc;
                }

                // Recupera o diretório raiz de destino
                string varRootDestin = pFolderPath + "\\";

                // Recupera a lista de destino
                var varDestList = await clsSrvGeral.funcGetFolderPathAsync(null, varRootDestin, varFilePathOrigin,
                                                                    pChave, pclsFilial.CNPJ, varEdiType, pclsDoc);

                // Percorre a lista de destino
                foreach (string varDestItem in varDestList)
                {
                    // The file name list does not depend on varDestItem, so the same names are
                    // fetched again for each folder.
                    var varDestFileNameList = await clsSrvGeral.funcGetFileNameAsync(null, varRootDestin, varFilePathOrigin,
                                                                           pChave, pclsFilial.CNPJ, varEdiType, pclsDoc);
                    foreach (var varFileName in varDestFileNameList)
                    {
                        var varFilePathDest = varDestItem + "\\" + varFileName;
                        varFilePathDest = clsFunction.funcFixFilePath(varFilePathDest);
                        // Grava o arquivo no disco
                        System.IO.File.Copy(varFilePathOrigin, varFilePathDest, true);

                    }
                }

            }
            catch (Exception e)
            {
                // Grava a mensagem de erro
                string varMessage = "Não foi possível gerar EDI para o documento " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, e));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Retorna os valores deste documento transforma em uma lista de objetos
        /// </summary>
        /// <param name="pclsDocument"></param>
        /// <param name="pXmlObject"></param>
        protected async Task<clsReturn> funcGetDocValueListAsync(Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Cria a lista
                clsEdiObjTypeList varDocValList = new clsEdiObjTypeList();

                // Valores do documento
                varDocValList.funcAdd(enEdiValueType.DocOutEdiWeight, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutVolume, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutGrossWeight, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutNetWeight, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocAmountValue, string.Empty);

                // Valor de peso e medida
                varDocValList = await funcGetDocWeigthListAsync(pXmlObject, varDocValList);

                // Valores adicionais de frete
                varDocValList.funcAdd(enEdiValueType.DocOutFreightWgtVol, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutFreightValue, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutTollValue, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutDispatchValue, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutSecCatValue, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutItrValue, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutAdemeValue, string.Empty);
                varDocValList.funcAdd(enEdiValueType.DocOutOtherExpValue, string.Empty);

                // Recupera os componentes de frete
                varDocValList = await funcGetDocValueListAsync(pXmlObject, varDocValList);

                // Adiciona o objeto na coleção de retorno
                varclsReturnFunc.AddValue(new clsValue("DOCLIST", varDocValList));
            }
            catch (Exception e)
            {
                // Grava a mensagem de erro
                string varMessage = "Não possível extrair os valores de frete do XML " + pclsDocument.Chave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, e));
            }

            return varclsReturnFunc;

        }

        /// <summary>
        /// Soma os componentes de frete do XML na lista de valores
        /// </summary>
        /// <returns></returns>
        protected async Task<clsEdiObjTypeList> funcGetDocValueListAsync(XmlDocument pXmlObject, clsEdiObjTypeList pDocValList)
        {
            // Recupera a lista de ocorrencias
            XmlNodeList varXmlNodeList = pXmlObject.GetElementsByTagName("vPrest");
            // GetElementsByTagName returns an empty list rather than null, so a document with no
            // vPrest simply leaves every value unchanged.
            if (varXmlNodeList == null)
            {
                return pDocValList;
            }

            // Percorre a lista recuperada
            foreach (var varXmlNode in varXmlNodeList)
            {
                // Recupera os nós filhos
                XmlNodeList varXmlNode01 = ((XmlNode)varXmlNode).ChildNodes;

                // Percorre os nós filhos
                foreach (XmlNode varXmlNode02 in varXmlNode01)
                {
                    // Recupera o campo para verificar
                    if (!clsFunction.funcGetValue(varXmlNode02.Name, "").Equals("Comp"))
                    {
                        continue;
                    }

                    // Verifica se os nodos existem
                    if (varXmlNode02["xNome"] == null || varXmlNode02["vComp"] == null)
                    {
                        continue;
                    }

                    // Obtém os valores do nodo
                    string varCompName = clsFunction.funcGetValue(varXmlNode02["xNome"].InnerText, "");
                    if (varCompName == null)
                    {
                        continue;
                    }

                    // Obtém o valor do componente
                    string varCompValue = clsFunction.funcGetValue(varXmlNode02["vComp"].InnerText, "");
                    if (varCompValue == null)
                    {
                        continue;
                    }

                    // Percorre os tipos de valores de interesse
                    foreach (clsEdiObjType varDocValue in pDocValList.ObjList)
                    {
                        // Verifica se o tipo do componente está na lista de tipos de interesse
                        if (!await _clsEdiService.funcIsAsync(varDocValue.stType, varCompName))
                        {
                            continue;
                        }

                        // Obtém o valor
                        string varValorFrete = _clsXmlHelper.funcGetValor(varCompValue);

                        // Converte os valores
                        double varValue1 = clsFunction.funcConvStrToDouble(varDocValue.stValue, false);
                        double varValue2 = clsFunction.funcConvStrToDouble(varValorFrete, false);

                        // Soma os valores
                        double varValue3 = varValue1 + varValue2;

                        // Atribui o novo valor para o objeto
                        varDocValue.stValue = varValue3.ToString();

                    }
                }
            }

            // Retorna o objeto
            return pDocValList;
        }


        /// <summary>
        /// Atribui as quantidades de carga do XML na lista de valores
        /// </summary>
        /// <returns></returns>
        protected async Task<clsEdiObjTypeList> funcGetDocWeigthListAsync(XmlDocument pXmlObject, clsEdiObjTypeList pDocValList)
        {
            // Recupera a lista de ocorrencias
            XmlNodeList varXmlNodeList = pXmlObject.GetElementsByTagName("infCarga");
            if (varXmlNodeList == null)
            {
                return pDocValList;
            }

            // Percorre a lista recuperada
            foreach (var varXmlNode in varXmlNodeList)
            {
                // Recupera os nós filhos
                XmlNodeList varXmlNode01 = ((XmlNode)varXmlNode).ChildNodes;

                // Percorre os nós filhos
                foreach (XmlNode varXmlNode02 in varXmlNode01)
                {
                    // Recupera o nó de interesse
                    if (!clsFunction.funcGetValue(varXmlNode02.Name, "").Equals("infQ"))
                    {
                        continue;
                    }

                    // Verifica se os nodos existem
                    if (varXmlNode02["tpMed"] == null || varXmlNode02["qCarga"] == null)
                    {
                        continue;
                    }

                    // Obtém os valores do nodo
                    string varTpMed = clsFunction.funcGetValue(varXmlNode02["tpMed"].InnerText, "");
                    if (varTpMed == null)
                    {
                        continue;
                    }

                    // Obtém o valor do componente
                    string varTpValue = clsFunction.funcGetValue(varXmlNode02["qCarga"].InnerText, "");
                    if (varTpValue == null)
                    {
                        continue;
                    }

                    // Percorre os tipos de valores de interesse
                    foreach (clsEdiObjType varDocValue in pDocValList.ObjList)
                    {
                        // Verifica se pode adicionar o nodo
                        if (!await _clsEdiService.funcIsAsync(varDocValue.stType, varTpMed))
                        {
                            continue;
                        }

                        // Obtém o valor
                        varDocValue.stValue = _clsXmlHelper.funcGetValor(varTpValue);

                        // Verifica a unidade de medida
                        if (varXmlNode02["cUnid"] != null)
                        {
                            // Recupera o código da unidade de medida
                            string varCUnidade = clsFunction.funcGetValue(varXmlNode02["cUnid"].InnerText, "");

                            // Verifica a unidade de medida
                            if (clsFunction.IsEqual(varCUnidade, "00"))
                            {
                                varDocValue.stUnit = "M3";
                            }
                            else if (clsFunction.IsEqual(varCUnidade, "01"))
                            {
                                varDocValue.stUnit = "KG";
                            }
                            else if (clsFunction.IsEqual(varCUnidade, "02"))
                            {
                                varDocValue.stUnit = "TON";
                            }
                            else if (clsFunction.IsEqual(varCUnidade, "03"))
                            {
                                varDocValue.stUnit = "UNIDADE";
                            }
                            else if (clsFunction.IsEqual(varCUnidade, "04"))
                            {
                                varDocValue.stUnit = "LITROS";
                            }
                            else if (clsFunction.IsEqual(varCUnidade, "05"))
                            {
                                varDocValue.stUnit = "MMBTU";
                            }
                            else
                            {
                                varDocValue.stUnit = string.Empty;
                            }
                        }
                    }
                }
            }

            // Retorna o objeto
            return pDocValList;
        }

        /// <summary>
        /// Retorna um objeto de filial dentro do cluster
        /// </summary>
        /// <param name="pFilialId"></param>
        /// <returns></returns>
        protected async Task<FilialView> funcGetFilialAsync(string pFilialId)
        {
            // Recupera o ID da filial
            string varFilialId = clsFunction.funcGetValue(pFilialId, "");

            // Recupera a filial de acordo com a chave
            if (_clsFilial == null)
            {
                // A lookup that returns null leaves the cache empty, so the next call loads it
                // again.
                _clsFilial = await new clsDataFilial().funcGetItemByKeyAsync(varFilialId, false);
            }
            else
            {
                // Verifica se a filial é diferente da filial do objeto
                if (!_clsFilial.CNPJ.Equals(varFilialId))
                {
                    _clsFilial = await new clsDataFilial().funcGetItemByKeyAsync(varFilialId, false);
                }
            }
            return _clsFilial;
        }

        /// <summary>
        /// Monta o caminho do arquivo a partir do nome
        /// </summary>
        /// <param name="pclsFilial"></param>
        /// <param name="pEdiName"></param>
        /// <returns></returns>
        protected string funcGetFilePath(FilialView pclsFilial, string pEdiName)
        {
            return clsFunction.funcFixFilePath(new clsFileManager().funcGetFolderPath(pclsFilial.CNPJ) + @"\" + pEdiName + ".txt");
        }

        /// <summary>
        /// Retorna o nome do arquivo EDI a partir do nome da transportadora
        /// </summary>
        /// <param name="pclsChannel"></param>
        /// <param name="pTransName"></param>
        /// <returns></returns>
        protected async Task<clsReturn> funcGetNameAsync(Channel pclsChannel, string pTransName, bool pSimulate, enEdiType pEdiType, bool pWithExt = true)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataParameter varclsDataParameter = new clsDataParameter();

            try
            {
                // Recupera a configuração do EDI
                pclsChannel = await _clsEdiService.funcGetFileMaskAsync(pclsChannel);

                // Verifica o tipo de EDI
                string varCampPrefix = string.Empty;
                int varCampTotDigits = 0;
                string varCampDateExp = string.Empty;
                int varTotSeq = 0;
                string varParamKey = string.Empty;

                // Verifica o tipo de edi
                if (pEdiType.Equals(enEdiType.EdiNotFis))
                {
                    varCampPrefix = pclsChannel.DocOutNotFisPFix;
                    varCampTotDigits = clsFunction.funcConvStrToInt(pclsChannel.DocOutNotFisTDig);
                    varCampDateExp = pclsChannel.DocOutNotFisDExt;
                    varTotSeq = clsFunction.funcConvStrToInt(pclsChannel.DocOutNotFisSeqc);
                    varParamKey = "NOTFIS-FILENAME-SEQ";
                }
                else
                {
                    varCampPrefix = pclsChannel.DocOutConembPFix;
                    varCampTotDigits = clsFunction.funcConvStrToInt(pclsChannel.DocOutConembTDig);
                    varCampDateExp = pclsChannel.DocOutConembDExt;
                    varTotSeq = clsFunction.funcConvStrToInt(pclsChannel.DocOutConembSeqc);
                    varParamKey = "CONEMB-FILENAME-SEQ";
                }

                // Nome do arquivo
                string varFileName = varCampPrefix;

                // Controi o nome do arquivo
                string varTransName = clsFunction.funcClearSpecialCaracter(pTransName);
                varTransName = clsFunction.funcClearAllSpaces(varTransName);
                // A name shorter than TDig is padded with spaces, so generated names can contain
                // spaces.
                varFileName += clsFunction.funcSubString(varTransName, varCampTotDigits).PadRight(varCampTotDigits, ' ');

                // Controi a data de exportação do arquivo
                varCampDateExp = varCampDateExp.Replace("AAAA", "yyyy");
                varCampDateExp = varCampDateExp.Replace("YYYY", "yyyy");
                varCampDateExp = varCampDateExp.Replace("DD", "dd");
                varCampDateExp = varCampDateExp.Replace("SS", "ss");
                // An empty mask adds no date part, and ToString is not called with an empty
                // format.
                if (varCampDateExp != string.Empty)
                {
                    varFileName += DateTime.Now.ToString(varCampDateExp);
                }

                // Sequencial do arquivo
                int varSeqFile = 0;
                // A simulation uses sequence 1 and does not touch the stored counter, so simulated
                // names do not consume numbers.
                if (pSimulate)
                {
                    varSeqFile = 1;
                }
                else
                {
                    varSeqFile = await varclsDataParameter.funcAddCounterAsync(varParamKey, true);
                }
                // PadLeft only pads; a sequence longer than Seqc digits is kept whole and
                // lengthens the name.
                varFileName += varSeqFile.ToString().PadLeft(varTotSeq, '0');

                // Verifica se deve considerar a extensão do arquivo
                if (pWithExt)
                {
                    varFileName += ".txt";
                }

                // Atribui os dados de retorno
                varclsReturnFunc.AddValue(new clsValue("FILENAME", varFileName));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            // Retorna o valor
            return varclsReturnFunc;

        }


        /// <summary>
        /// Retorna o objeto de documento para consultas
        /// </summary>
        /// <param name="XmlSource"></param>
        /// <returns></returns>
        protected clsReturn funcGetDocObject(string XmlSource)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Lê o arquivo XML
                XmlDocument varMsg = new XmlDocument();
                varMsg.PreserveWhitespace = true;
                varMsg.Load(XmlSource);

                // Obtém o objeto
                varclsReturnFunc.AddValue(new clsValue("Object", varMsg));
            }
            catch (Exception e)
            {
                // Grava a mensagem de erro
                string varMessage = "Não possível gerar o EDI para o XML " + XmlSource;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, e));
            }

            // Retorna o objeto
            return varclsReturnFunc;
        }

        /// <summary>
        /// Retorna o o tipo de ação do frete
        /// </summary>
        /// <param name="pclsDocument"></param>
        /// <returns></returns>
        protected string funcGetCTeAction(Document pclsDocument)
        {
            pclsDocument.TpDoc = clsFunction.funcGetValue(pclsDocument.TpDoc, "");

            string varAction = string.Empty;
            if (pclsDocument.TpDoc.Equals("0"))
            {
                // Inclui CTe Normal
                varAction = "I";
            }
            else if (pclsDocument.TpDoc.Equals("1"))
            {
                // Complementar
                varAction = "C";
            }
            else if (pclsDocument.TpDoc.Equals("2"))
            {
                // Exclusão
                varAction = "E";
            }
            else if (pclsDocument.TpDoc.Equals("3"))
            {
                // Inclui CTe substituto
                varAction = "I";
            }
            else
            {
                varAction = " ";
            }
            return varAction;
        }

        /// <summary>
        /// Retorna o tipo do CTe
        /// </summary>
        /// <param name="pclsDocument"></param>
        /// <returns></returns>
        protected string funcGetCTeType(Document pclsDocument)
        {
            pclsDocument.TpDoc = clsFunction.funcGetValue(pclsDocument.TpDoc, "");

            string varAction = string.Empty;
            if (pclsDocument.TpDoc.Equals("0"))
            {
                // Normal
                varAction = "N";
            }
            else if (pclsDocument.TpDoc.Equals("1"))
            {
                // Complementar
                varAction = "C";
            }
            else if (pclsDocument.TpDoc.Equals("2"))
            {
                // Normal
                varAction = "N";
            }
            else if (pclsDocument.TpDoc.Equals("3"))
            {
                // Normal
                varAction = "N";
            }
            else
            {
                varAction = " ";
            }
            return varAction;
        }

        #endregion

        #region INTERFACES

        /// <summary>
        /// Line classes and the XML value parser generate nothing themselves: an empty result.
        /// </summary>
        public virtual Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel,
                                             string pChave, Document pclsDoc, bool pSimulate = false)
        {
            return Task.FromResult(new clsReturn());
        }


        #endregion

    }


    /// <summary>
    /// Classe para tipos de valores de arquivo EDI
    /// </summary>
    public class clsEdiObjType
    {
        /// <summary>
        /// Tipo de valor de EDI
        /// </summary>
        public enEdiValueType stType { get; set; }

        /// <summary>
        /// Valor do EDI
        /// </summary>
        public string stValue { get; set; }

        /// <summary>
        /// Unidade de medida
        /// </summary>
        public string stUnit { get; set; }

    }

    /// <summary>
    /// Classe para tipo de registros de EDI
    /// </summary>
    public class clsEdiObjTypeList
    {

        /// <summary>
        /// Cultura corrente
        /// </summary>
        private System.Globalization.CultureInfo _CurrentCulture;

        /// <summary>
        /// Lista dos tipos de arquivos
        /// </summary>
        public List<clsEdiObjType> ObjList { get; set; }

        /// <summary>
        /// Variável para trava de objetos
        /// </summary>
        static object varObjLock = new object();

        /// <summary>
        /// Construtor
        /// </summary>
        public clsEdiObjTypeList()
        {
            // Instancia o objeto
            ObjList = new List<clsEdiObjType>();

            // Creating a list switches the calling thread to pt-BR, which affects every later
            // number formatting and parsing on that thread.
            try
            {
                // Ajusta a Cultura
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("pt-BR");
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("pt-BR");
                _CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            }
            catch (System.Globalization.CultureNotFoundException)
            {
            }
            catch (System.ArgumentException)
            {
            }

        }

        /// <summary>
        /// Limpa a lista de objetos
        /// </summary>
        public void funcClear()
        {
            // Trava o objeto
            lock (varObjLock)
            {
                // Limpa a lista
                ObjList.Clear();
            }
        }

        /// <summary>
        /// Adiciona objeto a lista
        /// </summary>
        public void funcAdd(enEdiValueType pType, string pValue)
        {
            // Instancia o objeto
            clsEdiObjType varObj = new clsEdiObjType();
            varObj.stType = pType;
            varObj.stValue = pValue;

            // Grava a lista
            lock (varObjLock)
            {
                // Grava o objeto na lista
                ObjList.Add(varObj);
            }
        }

        /// <summary>
        /// Recupera o parâmetro da lista
        /// </summary>
        /// <param name="pType"></param>
        /// <returns></returns>
        public clsEdiObjType funcGetRaw(enEdiValueType pType)
        {
            lock (varObjLock)
            {
                // Recupera o registro
                clsEdiObjType varClsObjType = ObjList.FirstOrDefault(r => r.stType.Equals(pType));

                // Verifica se obteve registro
                if (varClsObjType == null)
                {
                    varClsObjType = new clsEdiObjType();
                }

                // Retorna o valor
                return varClsObjType;
            }
        }

        /// <summary>
        /// Formata o valor retornado na formatacao de EDI
        /// </summary>
        /// <param name="pType"></param>
        /// <returns></returns>
        public string funcGet(enEdiValueType pType, int pSize, char pComp)
        {
            // Recupera o objeto
            double varDValue = clsFunction.funcConvStrToDouble(clsFunction.funcGetValue(this.funcGetRaw(pType).stValue, ""), true);

            // Ajusta o valor
            string varStValue = clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter($"{varDValue:0.00}"), 0, pSize).PadLeft(pSize, pComp);

            // Retorna o valor
            return varStValue;
        }

        /// <summary>
        /// Retorna o valor como no formato de moeda
        /// </summary>
        /// <param name="pType"></param>
        /// <returns></returns>
        public string funcGetValor(enEdiValueType pType)
        {
            // Obtém o valor
            string varStValue = clsFunction.funcGetValue(funcGetRaw(pType).stValue, "");
            varStValue = varStValue.Replace(".", ",");
            varStValue = $"{varStValue:#,##}";

            // Recupera as informações de moeda
            var varCurrencyValues = System.Globalization.NumberFormatInfo.GetInstance(_CurrentCulture);

            // Ajusta a saída
            varStValue.Replace(varCurrencyValues.CurrencyDecimalSeparator, ",");

            // Retorna o valor
            return varStValue;
        }

        /// <summary>
        /// Retorna a unidade de medida
        /// </summary>
        /// <param name="pType"></param>
        /// <returns></returns>
        public string funcGetUnit(enEdiValueType pType)
        {
            // Obtém o valor
            string varStValue = clsFunction.funcGetValue(funcGetRaw(pType).stUnit, "");

            // Retorna o valor
            return varStValue;
        }

    }

    #endregion

}
