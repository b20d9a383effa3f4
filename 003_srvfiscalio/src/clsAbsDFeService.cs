using data.fiscal.io;
using util.fiscal.io;
using System.Collections;
using System.Xml;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
	public abstract class clsAbsDFeService : IDisposable
	{
		#region [ PROPRIEDADES ]

		protected clsXmlHelper _clsXmlHelper = new clsXmlHelper();
		protected clsTaskScheduler _TaskScheduler = new clsTaskScheduler();
		protected clsDFeDistOutService varclsDFeOutService = new clsDFeDistOutService(null);
		protected object varObjLock = new object();

		protected FilialView _Filial;
		protected FilialView _FilialClone;
		private Configuration _clsConfig;
		protected clsFeatureService _clsFeatureService = new clsFeatureService();
		protected X509Certificate2 _Certificado;
		protected bool _Disposed;
		private int varTotalLicense;
		static protected clsDataConfig _clsDataConfig = new clsDataConfig();
		private bool _WebConfigChecked;
		/// <summary>
		/// Shared by all instances, keyed by string to a time.
		/// </summary>
		static protected System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _List656Message = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>();

        #endregion [ PROPRIEDADES ]

        /// <summary>
        /// <para> Faz a liberação recursos para o GC </para>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// <para> Faz a liberação recursos para o GC </para>
        /// </summary>
        /// <param name="disposing"> Variável de controle da liberação de recursos </param>
        protected virtual void Dispose(bool disposing)
        {

            // Repeated calls are no-ops once disposed.
            if (_Disposed)
                return;
            if (disposing)
            {
                _Filial = null;
                _Certificado = null;
                varObjLock = null;
                _clsXmlHelper = null;
            }
            _Disposed = true;
        }

        protected async Task<Configuration> funcGetConfigAsync()
        {
            return (await _clsDataConfig.funcGetItemByKeyAsync());
        }


        /// <summary>
        /// <para> Faz a checagem se o ambiente de consulta de documenttos em outras filiais está ativo</para>
        /// </summary>
        /// <param name="pclsFilial"> Objeto da CLASS  </param>
        /// <returns> true/false </returns>
        protected async Task<bool> funcIsDFeOutGoiasIsActive(FilialView pclsFilial, string pModel)
        {
            return await funcIsDFeOutGoiasIsActive(pclsFilial, pModel, string.Empty);
        }

        /// <summary>
        /// <para> Faz a checagem se o ambiente de consulta de documenttos em outras filiais está ativo</para>
        /// </summary>
        /// <param name="pclsFilial"> Objeto da CLASS  </param>
        /// <returns> true/false </returns>
        protected async Task<bool> funcIsDFeOutGoiasIsActive(FilialView pclsFilial, string pModel01, string pModel02)
        {
            long varTotalScanned = 0;

            //2.5.23 verifica se parametro está ativo
            if (clsFunction.IsEqual("55", pModel01, pModel02)) //NFe
            {
                if (clsFunction.IsEmpty(pclsFilial.GetNFeOutAndEvent))
                    return false;
            }
            else if (clsFunction.IsEqual("57", pModel01, pModel02) || clsFunction.IsEqual("67", pModel01, pModel02)) //CTe
            {
                // CTe models 57 and 67 are only queried for CNPJ holders; a CPF branch returns
                // false here.
                if (clsFunction.IsEqual(pclsFilial.TipoDoc, "CPF")) //must be CNPJ
                    return false;

                if (clsFunction.IsEmpty(pclsFilial.GetCTeOutAndEvent))
                    return false;
            }
            else if (clsFunction.IsEqual("65", pModel01, pModel02)) //NFCe
            {
                if (clsFunction.IsEmpty(pclsFilial.GetNFCeOutAndEvent))
                    return false;
            }

            //checa se é de Goiás
            if (clsFunction.IsEqual(pclsFilial.Estado, "52"))
                return true;

            if (clsFunction.IsEmpty(pclsFilial.EnableGoaisScan))
                return false;

            //checa se tem registro pendente de consulta em outra filial no GOIAS
            clsDataScanOutHead varclsDataScanOutHead = new clsDataScanOutHead();
            if (clsFunction.IsEmpty(pModel02))
                pModel02 = pModel01;
            // Counts pending scans for this object's _Filial CNPJ, not for pclsFilial; the two can
            // differ. With a single model, pModel02 was set to pModel01 above so both filters
            // match the same model.
            varTotalScanned += await varclsDataScanOutHead.funcGetTotalByFilialDocStateModelAsync(_Filial.CNPJ, "52", pModel01, pModel02);
            if (varTotalScanned <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// <para> Faz a checagem se o documento DFe será consultado na API ou localmente</para>
        /// </summary>
        /// <param name="pDocType"> Tipo do documento  </param>
        /// <returns> true/false </returns>
        protected async Task<bool> funcMustUseDFeInApiAsync(string pDocType)
        {
            clsDataParameter varclsDataParam = new clsDataParameter();

            // Only A1 certificates can use the API channel; any other type keeps the query local.
            if (!clsFunction.IsEqual(_Filial.CertifType, "A1", true))
                return false;

			//2.5.29 - verifica se está conseguindo setar o certificado
            var varReturnFunc = await funcSetCertificateAsync(_Filial, true);
			// A certificate that cannot be loaded or is not registered in the base forces the
			// local channel instead of failing.
			if (varReturnFunc.HasMessage())
				return false; 

			//2.5.23 verifica se está ativo e configurado para ler DFe na API. Sempre consulta NFe na API
			string varScanChannel = await varclsDataParam.funcGetAsync("DFeScanChannel", true);
			// Any value other than LOCAL, including empty or unknown values, leaves the API
			// channel enabled.
			bool varMustUseDFeInApi = true; //padrão é provisório até o lançamento do refactory
			if (clsFunction.IsEqual(varScanChannel, "LOCAL"))
				varMustUseDFeInApi = false;
			else if(clsFunction.IsEqual(varScanChannel, "API"))
                varMustUseDFeInApi = true;
			else if (clsFunction.IsEqual(varScanChannel, "AUTO"))
				varMustUseDFeInApi = true;
			else if (clsFunction.IsEqual(varScanChannel, ""))
				varMustUseDFeInApi = true;

			if (!varMustUseDFeInApi)
				return varMustUseDFeInApi;

			//checa se é para baixar documento específico
			string pDocNotInApiType = await varclsDataParam.funcGetAsync(pDocType+ "InScanChannel", true);
			
			// NFe always goes through the API once the channel is enabled; any other type needs
			// its own non-empty "<type>InScanChannel" parameter or it stays local.
			if (clsFunction.IsEqual(pDocType, "NFe"))
				varMustUseDFeInApi = true;
            else if(clsFunction.IsEmpty(pDocNotInApiType))
				varMustUseDFeInApi = false;

			return varMustUseDFeInApi;
		}

		/// <summary>
		/// <para> Faz a checagem se já decorreu tempo que seja seguro para uma nova consulta na Sefaz</para>
		/// </summary>
		/// <param name="pclsFilial"> Objeto da CLASS, FilialView  </param>
		/// <param name="pLastScan"> Alimentado com a data do último registro </param>
		/// <param name="pScanTitle"> Descrição da ação sendo efetuada</param>
		/// <returns> true/false </returns>
		/// <example>
		/// <code>
		/// 	var varIsTimeToScan = await funcIsTimeToScanAsync(_Filial, varLastScanDt, "a busca por CTeOs na Sefaz nacional");
		///		if (!varIsTimeToScan.ActionDone)
		///		    continue;
		/// </code>
		/// </example>
		protected async Task<clsReturn> funcIsTimeToScanAsync(FilialView pclsFilial, string pLastScan, string pScanTitle)
        {
			clsReturn varclsReturnFunc = new clsReturn();
			try
			{
                // The per-branch interval check runs first; its result is returned as is when it
                // blocks the scan.
                varclsReturnFunc = await clsSrvGeral.funcIsOnIntervalToScanAsync(pclsFilial, pScanTitle);
                if (!varclsReturnFunc.ActionDone)
					return varclsReturnFunc;

				// Formatted only for the message; pLastScan must parse as a date or this throws
				// and the exception is recorded in the return.
				var varLastScanDt = clsFunction.funcGetDateTime(pLastScan).ToString("dd/MM HH:mm");

				varclsReturnFunc = new clsReturn();
                // Independently of that interval, scans closer than one hour apart are refused
                // with warning code 656, so callers can tell this case from others.
                if (!clsSrvGeral.funcIsTimeToScan("EACH_1HOUR", pLastScan))
                {
                    var varMessage = pScanTitle + ". Intervalo entre buscas não pode ser inferior a 1 hora. Última busca : " + varLastScanDt + ".";

                    varclsReturnFunc.AddMessage(new clsMessage("W", "656", varMessage, null, "DFE-SCAN-INTERVAL"));
					return varclsReturnFunc;
                }

				varclsReturnFunc.ActionDone = true;
			}
			catch (Exception varErro)
			{
				varclsReturnFunc.AddException(varErro);
			}
			return varclsReturnFunc;
		}

		/// <summary>
		/// <para> Busca e seta o XML protocolar</para>
		/// </summary>
		/// <param name="pDocResponse"> XMLDocument resposta  </param>
		/// <param name="pclsEvent"> Objeto da CLASS, Evento </param>
		/// <param name="pclsWebService"> Objeto da CLASS, WebService </param>
		/// <returns> clsReturn </returns>
		protected async Task<clsReturn> funcCheckXmlProtocolAsync(XmlDocument pDocResponse, Event pclsEvent, WebService pclsWebService)
        {			
			clsReturn varclsReturnFunc = new clsReturn();
			clsDataDoc varclsDataDoc = new clsDataDoc();
			try
			{
                //checa se retorno tem protocolo e se o doc é para mod NFe,CTe,MDFe e NFSe
                //sondar protocolo
                if (clsFunction.IsEmpty(_clsXmlHelper.Get(pDocResponse, "infProt", "nProt", clsXmlHelper.enReturn.Value)))
                    return varclsReturnFunc;

                Configuration varclsConfigItem = await (new clsDataConfig()).funcGetItemByKeyAsync();
                string varDocTag = string.Empty;
                string varDocType = string.Empty;
                string varDocModel = clsFunction.funcGetDFeModel(pclsEvent.Chave);

                string varDocMod = clsFunction.funcGetDocType(varDocModel);
                if (clsFunction.funcIsNFe(varDocModel))
                {
                    varDocTag = "nfe"; //do protocolo
                    varDocType = "NFe"; //tag xml do xml
                }
                else if (clsFunction.funcIsNFCe(varDocModel))
                {
                    varDocTag = "nfe";
                    varDocType = "NFe";
                }
                else if (clsFunction.funcIsCTeOs(varDocModel))
                {
                    varDocTag = "cteos";
                    varDocType = "CTeOs";
                }
                else if (clsFunction.funcIsCTe(varDocModel))
                {
                    varDocTag = "cte";
                    varDocType = "CTe";
                }
                else if (clsFunction.funcIsMDFe(varDocModel))
                {
                    varDocTag = "mdfe";
                    varDocType = "MDFe";
                }
                else if (clsFunction.funcIsNFSe(varDocModel))
                {
                    varDocTag = "nfse";
                    varDocType = "NFSe";
                }
                else
                    return varclsReturnFunc;

                intXmlObject varclsDocHandler = (new clsXmlFactory()).funcGetDocClass(varclsConfigItem, varDocModel, false);
                if (varclsDocHandler == null)
                    return varclsReturnFunc;

                Document varclsDocItem = await varclsDataDoc.funcGetItemByKeyAsync(_Filial.CNPJ, pclsEvent.Chave);
                if (varclsDocItem == null)
                    return varclsReturnFunc;

                // Only documents stored with XmlError "0010" are rebuilt with their protocol; any
                // other state is left as is.
                if (!clsFunction.IsEqual(varclsDocItem.XmlError, "0010"))
                    return varclsReturnFunc;

                var varXmlBase64 = await clsDataGeral.funcGetBinaryFileAsync(varclsConfigItem, _Filial, varclsDocItem.Chave, varclsDocItem, "XML");
                if (string.IsNullOrEmpty(varXmlBase64))
                    return varclsReturnFunc;

                XmlDocument varleitura = clsXmlHandler.funcGetFile(varXmlBase64);
                if (varleitura == null)
                    return varclsReturnFunc;

                // A stored XML with no certificate is unsigned, so its digest cannot be compared
                // and it is skipped.
                if (clsFunction.IsEmpty(_clsXmlHelper.Get(varleitura, "", "X509Certificate", clsXmlHelper.enReturn.Value)))
                {
                    //valida se tem assinatura
                    return varclsReturnFunc;
                }

                //checa assinatura de quem recebeu a DistF2B
                var varDigstVal = _clsXmlHelper.Get(varleitura, "", "DigestValue", clsXmlHelper.enReturn.Value);//do nfe local
                var varDigValNfe = _clsXmlHelper.Get(pDocResponse, "", "digVal", clsXmlHelper.enReturn.Value); //vem na distribuicao f2b do nfe

                //Valida Assinatura eletronica do XML
                if (!clsFunction.IsEqual(varDigstVal, varDigValNfe))
                {
                    return varclsReturnFunc;
                }

                XmlDocument varDocRequest = new XmlDocument();
                // Whitespace is kept so the imported signed element stays byte-identical and its
                // signature remains valid.
                varDocRequest.PreserveWhitespace = true;
                
                var varxmldecl = varDocRequest.CreateXmlDeclaration("1.0", "UTF-8", null);

                varDocRequest.AppendChild(varxmldecl);


                // Builds the "<tag>Proc" envelope: the signed document first, then its protocol
                // element, in that order.
                XmlElement varElemento = varDocRequest.CreateElement(varDocTag + "Proc");
                // The namespace is taken from the stored document of the same type.
                varElemento.SetAttribute("xmlns", varleitura.DocumentElement.NamespaceURI);
                varElemento.SetAttribute("versao", pclsWebService.WBSVRS);
                varDocRequest.AppendChild(varElemento);

                //insere nfe
                XmlNode varNodeFrom = null;
                // Only the first element with the document type's tag is taken.
                foreach (XmlElement varElement in varleitura.GetElementsByTagName(varDocType))
                {
                    varNodeFrom = varDocRequest.ImportNode(varElement, true);
                    break;
                }

                if (varNodeFrom == null)
                    return varclsReturnFunc;

                varElemento.AppendChild(varNodeFrom);

                //insere protocolo
                XmlNode varNode = null;
                // The protocol element is looked up as "prot" plus the document type, e.g.
                // "protCTe"; if absent nothing is saved.
                foreach (XmlElement varElement in pDocResponse.GetElementsByTagName("prot" + varDocType))
                {
                    varNode = varDocRequest.ImportNode(varElement, true);
                    break;
                }

                if (varNode == null)
                    return varclsReturnFunc;

                varElemento.AppendChild(varNode);

                clsXmlObjOption newclsXmlObjOption = new clsXmlObjOption()
                {
                    ParXmlObject = varDocRequest,
                    ParChannel = null,
                    ParXmlJurVal = true,
                    ParNotStQuery = true,
                    ParDFeSource = varclsDocItem.DFeSource,
                    ParRetObject = false,
                    ParFilial = _Filial
                };

                varclsReturnFunc = await varclsDocHandler.funcSaveXmlObjAsync(newclsXmlObjOption);
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
		}

        /// <summary>
        /// Checa se é para usar o web site Zalsaria ou a Sefaz local para consultas
        /// </summary>
        /// <param name="pCertCont">Checa se há quantidade de certificados instalados para uso (1), Default=true. False, não checa</param>
        /// <returns></returns>
        protected async Task<clsReturn> funcCheckWebApiConfigAsync(bool pCertCont = true)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataConfig varclsDataConfig = new clsDataConfig();
            clsDataCertificate varclsDataCertificate = new clsDataCertificate();
            clsDataScanOutHead varclsDataScanOutHead = new clsDataScanOutHead();
            clsDataSyncService varclsDataSyncService = new clsDataSyncService();

            try
            {
                //22/10/2019 - bypass
                if (_WebConfigChecked)
                    return varclsReturnFunc;

                varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled(null);
                if (varclsReturnFunc.HasMessage())
                    return varclsReturnFunc;

				//2.5.29 - verifica se está conseguindo setar o certificado
				varclsReturnFunc = await funcSetCertificateAsync(_Filial, pCertCont);
				if (varclsReturnFunc.HasMessage())
					return varclsReturnFunc;

				Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();

				//checa parametros para conexão na api fiscal - atualização - v2.0
				if (clsFunction.IsEmpty(varclsConfig.ContactId))
                    varclsReturnFunc.AddError("Dados de contato ainda não sincronizados com https://app.portal-monitor.example", null);
                if (clsFunction.IsEmpty(varclsConfig.InstallId))
                    varclsReturnFunc.AddError("Dados de instalação ainda não sincronizados com https://app.portal-monitor.example", null);
                // Both missing ids are reported together before returning.
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                //atualiza configurações
                varclsReturnFunc = await funcSyncWebDataAsync(_Filial, false, _Certificado.SerialNumber);

                //bypass de atualização
                _WebConfigChecked = true;
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        }

        protected async Task<clsReturn> funcSyncWebDataAsync(string pFilial, bool pHardSync, string pCertSerial = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pFilial, false);
                // An unknown branch returns an empty result rather than an error.
                if (varclsFilial == null)
                    return varclsReturnFunc;

                varclsReturnFunc = await clsSrvGeral.funcSyncWebDataAsync(varclsFilial, pHardSync, pCertSerial);
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        }

        protected async Task<clsReturn> funcSyncWebDataAsync(FilialView pclsFilial, bool pHardSync, string pCertSerial = "")
        {
            return await clsSrvGeral.funcSyncWebDataAsync(pclsFilial, pHardSync, pCertSerial);
        }

        /// <summary>
        /// <para> Faz a inclusão de um documento que foi encontrado na Sefaz </para>
        /// </summary>
        /// <param name="pclsObject"> Objeto da CLASS, SrvScanOutDataModel </param>
        /// <returns> clsReturn </returns>
        protected async Task<clsReturn> funcSaveDocKeyAsync(SrvScanOutDataModel pclsObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes(); //v2.5.23
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                Configuration varclsConfigItem = await (new clsDataConfig()).funcGetItemByKeyAsync();
                intXmlObject varclsDocHandler = (new clsXmlFactory()).funcGetClassByKey(varclsConfigItem, pclsObject.ScDocKey, false);
                if (varclsDocHandler == null)
                    return varclsReturnFunc;

                // Rebuilds the document from its access key and marks it as issued by this branch
                // with the dates and protocol found at the authority.
                Document varclsDocData = varclsDataDoc.funcGetDocFromKey(_Filial.CNPJ, pclsObject.ScDocKey);
                varclsDocData.EmitID = _Filial.CNPJ;
                varclsDocData.EmitNome = _Filial.Nome;
                varclsDocData.Emitida = "X";
                varclsDocData.DtEmi = pclsObject.ScDtEmi;
                varclsDocData.HrEmi = pclsObject.ScHrEmi;
                varclsDocData.DtAut = pclsObject.ScDtAut;
                varclsDocData.HrAut = pclsObject.ScHrAut;
                varclsDocData.Protc = pclsObject.ScProtc;
				// Unused keys get status 102; otherwise an existing status is kept and an empty
				// one becomes 100.
				if (clsFunction.IsEqual(pclsObject.ScDcType, "NotUsed", true))
				{
                    varclsDocData.cStat = "102";
				}
                else if(clsFunction.IsEmpty(varclsDocData.cStat))
                    varclsDocData.cStat = "100";

                // Cancel flag and description are derived after the status is final, so this order
                // must be kept.
                varclsDocData.Canceled = varclsDFeCodes.GetCanceled(varclsDocData);
                varclsDocData.xMotivo = varclsDFeCodes.GetStatusDesc(varclsDocData);

                clsDocKeyOption newclsDocKeyOption = new clsDocKeyOption()
                {
                    ParFilial = _Filial,
                    ParRootKey = varclsDocData.Chave,
                    ParDocData = varclsDocData,
                    ParDFeSource = "Sefaz",
                    ParNotStQuery = false,
                    ParSkipEmit = false
                };

                varclsReturnFunc = await varclsDocHandler.funcSaveDocKeyAsync(newclsDocKeyOption);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// <para> Faz a inclusão do total de notas lidas na Sefaz </para>
        /// </summary>
        /// <param name="pEventArgs"> EventStatusProcessEventArgs </param>
        /// <param name="pFirstNSU"> Número do primeiro NSU </param>
        /// <param name="pUltNSU"> Número do último NSU retornado </param>
        /// <param name="pMaxNSU"> Maior NSU liberado pela Sefaz </param>
        /// <returns> EventStatusProcessEventArgs </returns>
        protected EventStatusProcessEventArgs funcGetNumbers(EventStatusProcessEventArgs pEventArgs, long pFirstNSU, long pUltNSU, long pMaxNSU)
        {
            #region ULTIMA NSU VERIFICADA

            // When the first NSU is unknown and more exist upstream, start 50 below the last
            // returned NSU; with pUltNSU 1000 this gives 950. A pUltNSU under 50 yields a negative
            // start.
            if (pFirstNSU == 0 && pMaxNSU > pUltNSU)
                pFirstNSU = pUltNSU - 50;
            else if (pFirstNSU > pUltNSU && pUltNSU != 0)
                //corrige quando tem mais de 200 dfes e o ult ret é maior que o ult NSU enviado
                pFirstNSU = pUltNSU - 50;

            pEventArgs.NSU_FirstOne = pFirstNSU;
            pEventArgs.NSU_LastLoad = pUltNSU;
            // A zero last-loaded NSU means nothing came back, so the range collapses onto the
            // first NSU instead of reporting zero.
            if (pEventArgs.NSU_LastLoad == 0)
                pEventArgs.NSU_LastLoad = pEventArgs.NSU_FirstOne;
            #endregion
            #region ULTIMA NSU PARA O EMITENTE

            pEventArgs.NSU_MaxInGov = pMaxNSU;
            // A zero maximum from the authority is replaced by the first NSU so the reported
            // maximum never stays at zero.
            if (pEventArgs.NSU_MaxInGov == 0)
                pEventArgs.NSU_MaxInGov = pEventArgs.NSU_FirstOne;
            #endregion

            return pEventArgs;
        }

        /// <summary>
        /// <para> Faz a instalação e a checagem do certificado digital</para>
        /// </summary>
        /// <param name="pclsFilial"> Objeto da classe FilialView </param>
        /// <param name="pOnBase"> True, valida se o certificado está na base</param>
        /// <returns> clsReturn </returns>
        /// <example>
        /// <code>
        /// 	<clsReturn varclsReturnFunc = await funcSetCertificateAsync ( _Filial, false );>
        /// </code>
        /// </example>
        protected async Task<clsReturn> funcSetCertificateAsync(FilialView pclsFilial, bool pOnBase = false, bool pIsCertSpec = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataCertContent varclsDataCertContent = new clsDataCertContent();
            try
            {
                // Replaces the shared certificate field even when later checks fail, so signing
                // uses whatever was loaded last.
                _Certificado = await clsSrvGeral.funcGetCertificateAsync(pclsFilial, true, true);
                if (_Certificado == null)
                {
                    string varMessage = "Certificado Digital não encontrado na máquina local. Função: funcSetCertificateAsync -> funcGetCertificate. Filial: " + pclsFilial?.CNPJ + ".";
                    clsMessage varclsMessage1 = new clsMessage("W", "9999", varMessage, null, "CERTIFICATE");
                    varclsReturnFunc.AddMessage(varclsMessage1);
                    return varclsReturnFunc;

                }
                else
                {
                    // With pOnBase the method returns here, so the per-CNPJ check below never runs
                    // in that case.
                    if (pOnBase)
                    {
                        var varclsDataCertContent1 = await varclsDataCertContent.funcGetItemByKeyAsync(_Certificado.SerialNumber);
                        if (varclsDataCertContent1 != null)
                            return varclsReturnFunc;

                        //não existe registro na base de certificados
                        string varMessage = "Certificado Digital não instalado na base do Zalsaria Monitor.";
                        clsMessage varclsMessage2 = new clsMessage("W", "9999", varMessage, null, "");
                        varclsReturnFunc.AddMessage(varclsMessage2);
                        return varclsReturnFunc;
                    }
                }

                if (pIsCertSpec)
                {
                    var varclsSrvCertFull = await clsSingleCertificates.Instance.funcGetCertDataAsync(_Certificado.SerialNumber);
                    // The branch CNPJ must match the certificate's CNPJ or CPF exactly; a
                    // certificate of the same root is rejected.
                    if (!clsFunction.IsEqual(pclsFilial.CNPJ, varclsSrvCertFull.CNPJ, varclsSrvCertFull.CPF))
                    {
                        string varMessage = "Este serviço requer certificados específicos para cada CNPJ, não aceitando certificados de outro CNPJ mesmo que tenham a mesma Raiz.";
                        clsMessage varclsMessage3 = new clsMessage("W", "9999", varMessage, null, "DFE_CERT_ESPEC");
                        varclsReturnFunc.AddMessage(varclsMessage3);
                        return varclsReturnFunc;
                    }
                }

            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        }

        #region [A - FUNÇÕES <XML> ENVELOPE SOAP]

        /// <summary>
        /// <para> Cria a estrutura do cabeçalho do XML com a codificação definida na filial </para>
        /// </summary>
        /// <returns> XmlDocument </returns>
        public XmlDocument funcGetDocRequest()
        {
            XmlDocument varDocRequest = new XmlDocument()
            { PreserveWhitespace = true };

			XmlDeclaration varDecl = varDocRequest.CreateXmlDeclaration("1.0", "utf-8", null);

            // The document is still empty, so DocumentElement is null and the declaration is
            // simply inserted as the first node.
            XmlElement varElemento = varDocRequest.DocumentElement;
            varDocRequest.InsertBefore(varDecl, varElemento);

			return varDocRequest;
        }

        /// <summary>
        /// <para> Insere a estrutura do cabeçalho de Envelope </para>
        /// </summary>
        /// <param name="pDocRequest"> XmlDocument que receberá o cabeçalho </param>
        /// <param name="pWbsSoap"> WBS namespace da Sefaz</param>
        /// <returns> XmlNode </returns>
        public XmlNode funcSetEnvelope(XmlDocument pDocRequest, string pWbsSoap)
        {
            // Elements use the SOAP 1.2 namespace under the prefix given in pWbsSoap.
            XmlElement varEnvelope = pDocRequest.CreateElement(pWbsSoap, "Envelope", "http://www.w3.org/2003/05/soap-envelope");
            varEnvelope.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            varEnvelope.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");

            pDocRequest.AppendChild(varEnvelope);

            return varEnvelope;
        }

        /// <summary>
        /// <para> Insere o header na estrutura do Envelope e Documento</para>
        /// </summary>
        /// <param name="pDocRequest"> XmlDocument principal </param>
        /// <param name="pParentNode"> XmlNode pai da estrutura</param>
        /// <param name="pWbsSoap"> WBS namespace da Sefaz</param>
        /// <param name="pWbsAct"> WBS namespace da Sefaz</param>
        /// <returns> XmlNode </returns>
        public XmlNode funcSetHeader(XmlDocument pDocRequest, XmlNode pParentNode, string pWbsSoap, string pWbsAct)
        {
            XmlElement varHeader = pDocRequest.CreateElement(pWbsSoap, "Header", "http://www.w3.org/2003/05/soap-envelope");

            pParentNode.AppendChild(varHeader);

            return varHeader;
        }

        /// <summary>
        /// <para> Insere o body na estrutura </para>
        /// </summary>
        /// <param name="pDocRequest"> XmlDocument principal </param>
        /// <param name="pParentNode"> XmlNode pai da estrutura</param>
        /// <param name="pWbsSoap"> WBS namespace da Sefaz</param>
        /// <param name="pWbsAct"> WBS namespace da Sefaz</param>
        /// <returns> XmlNode </returns>
        public XmlNode funcSetBody(XmlDocument pDocRequest, XmlNode pParentNode, string pWbsSoap, string pWbsAct)
        {
            XmlElement varBody = pDocRequest.CreateElement(pWbsSoap, "Body", "http://www.w3.org/2003/05/soap-envelope");

            pParentNode.AppendChild(varBody);

            return varBody;
        }

        /// <summary>
        /// <para> Insere o serviço na estrutura </para>
        /// </summary>
        /// <param name="pDocRequest"> XmlDocument principal </param>
        /// <param name="pParentNode"> XmlNode pai da estrutura</param>
        /// <param name="pWbsTag"> Tag do serviço</param>
        /// <param name="pWbsAct"> WBS namespace da Sefaz</param>
        /// <returns> XmlNode </returns>
        public XmlNode funcSetService(XmlDocument pDocRequest, XmlNode pParentNode, string pWbsTag, string pWbsAct)
        {
            XmlElement varServ = pDocRequest.CreateElement(pWbsTag);
            
            // Setting xmlns as a plain attribute declares the service namespace in the text output
            // while the element itself is created with no namespace.
            varServ.SetAttribute("xmlns", pWbsAct);

            pParentNode.AppendChild(varServ);

            return varServ;
        }

		/// <summary>
		/// <para> Insere o cabeçalho da mensagem na estrutura </para>
		/// </summary>
		/// <param name="pDocRequest"> XmlDocument principal </param>
		/// <param name="pParentNode"> XmlNode pai da estrutura</param>
		/// <param name="pModel"> Prefixo do modelo</param>
		/// <param name="pWbsAct"> WBS namespace da Sefaz</param>
		/// <returns> XmlNode </returns>
		public XmlNode funcSetCabecMsg(XmlDocument pDocRequest, XmlNode pParentNode, string pModel, string pWbsAct)
		{
			XmlElement varServ = pDocRequest.CreateElement(pModel + "CabecMsg");

			varServ.SetAttribute("xmlns", pWbsAct);

			pParentNode.AppendChild(varServ);

			return varServ;
		}

		/// <summary>
		/// <para> Insere os dados da mensagem na estrutura </para>
		/// </summary>
		/// <param name="pDocRequest"> XmlDocument principal </param>
		/// <param name="pParentNode"> XmlNode pai da estrutura</param>
		/// <param name="pModel"> Prefixo do modelo</param>
		/// <param name="pWbsAct"> WBS namespace da Sefaz</param>
		/// <returns> XmlNode </returns>
		public XmlNode funcSetDadosMsg(XmlDocument pDocRequest, XmlNode pParentNode, string pModel, string pWbsAct)
		{
			XmlElement varServ = pDocRequest.CreateElement(pModel + "DadosMsg");

			varServ.SetAttribute("xmlns", pWbsAct);

			pParentNode.AppendChild(varServ);

			return varServ;
		}

		/// <summary>
		/// <para> Insere um novo nó </para>
		/// </summary>
		/// <param name="pDocRequest"> XmlDocument principal </param>
		/// <param name="pParentNode"> XmlNode pai da estrutura</param>
		/// <param name="pNode"> Nome do nó</param>
		/// <param name="pValue"> Valor</param>
		public void funcAddNode(XmlDocument pDocRequest, XmlNode pParentNode, string pNode, string pValue)
        {
            XmlNode varNode = pDocRequest.CreateElement(pNode);
            varNode.InnerText = pValue;
            pParentNode.AppendChild(varNode);
        }

        /// <summary>
        /// <para> Faz a assinatura de documento xml </para>
        /// </summary>
        /// <param name="pXmlElement"> XmlElement que será assinado </param>
        /// <param name="pIDTag"> XmlNode referência da Tag </param>
        /// <param name="pURITag"> Id do documento</param>
        /// <returns> clsReturn </returns>
        public clsReturn funcSignature(XmlElement pXmlElement, string pIDTag, string pURITag)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                XmlDocument varDoc = new XmlDocument
                {
                    PreserveWhitespace = true
                };

                //Carrega o XML que deve ser assinado
                varDoc.LoadXml(pXmlElement.OuterXml);

                // Subject and key algorithm are read but not used; accessing them fails early if
                // the certificate field is null.
                string varx509subject = _Certificado.Subject.ToString();
                var varalghkey = _Certificado.GetKeyAlgorithm().ToString();

                SignedXml varSignedXml = new SignedXml(varDoc);

                varSignedXml.SigningKey = _Certificado.PrivateKey;

                Reference varReference = new Reference();
                // The reference URI is "#" plus the value of the pURITag attribute on the first
                // pIDTag element; the first element must exist or this throws.
                foreach (XmlAttribute varAtt in pXmlElement.GetElementsByTagName(pIDTag).Item(0).Attributes)
                {
                    if (varAtt.Name.Equals(pURITag))
                    {
                        varReference.Uri = "#" + varAtt.InnerText;
                        break;
                    }
                }

				#region transforms
				// Enveloped transform first so the signature element is left out of the digest,
				// then C14N canonicalization.
				XmlDsigEnvelopedSignatureTransform varenvXSLT = new XmlDsigEnvelopedSignatureTransform();
				varReference.AddTransform(varenvXSLT);

				XmlDsigC14NTransform varC14NTransform = new XmlDsigC14NTransform();
				varReference.AddTransform(varC14NTransform);
				#endregion

				varSignedXml.AddReference(varReference);

				//chave para autenticar documento 
				KeyInfo keyInfo = new KeyInfo();
                // The certificate is embedded so the receiver can verify the signature without a
                // separate lookup.
                keyInfo.AddClause(new KeyInfoX509Data(_Certificado));
                varSignedXml.KeyInfo = keyInfo;

                //Computa Assinatura
                varSignedXml.ComputeSignature();

                //recupera a string do xml assinado
                XmlElement varXmlDigitalSignature = varSignedXml.GetXml();

                // Only the Signature element is returned; the caller must append it to the
                // document itself.
                varclsReturnFunc.AddValue(new clsValue("Object", varXmlDigitalSignature));
            }
            catch (CryptographicException varcexp)
            {
                string varMessage = "Não foi possível concluir a operação de criptografia." + Environment.NewLine;
                varMessage = funcGetExceptData(varMessage, varcexp.Data);
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, varcexp, "CERTIFICATE"));
            }
            catch (InvalidOperationException varInvOpExp)
            {
                string varMessage = "Certificado de autenticação não especificado." + Environment.NewLine;
                varMessage = funcGetExceptData(varMessage, varInvOpExp.Data);
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, varInvOpExp, "CERTIFICATE"));
            }
            catch (Exception varerror)
            {
                string varMessage = "Erro ao assinar o arquivo XML." + Environment.NewLine;
                varMessage = funcGetExceptData(varMessage, varerror.Data);
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, varerror, "CERTIFICATE"));
            }
            if (varclsReturnFunc.HasError)
            {
                // Certificate errors replace all messages with one user-facing hint about
                // reconnecting an A3 or reinstalling an A1.
                if (clsFunction.funcIsCertError(varclsReturnFunc.FirstErrorMessage()))
                {
                    varclsReturnFunc.ClearMessages();
                    string varMessage = "Não foi possível assinar o arquivo XML para enviar a SEFAZ." + Environment.NewLine;
                    varMessage += "Se o certificado for to tipo A3, execute os passos : retire o mesmo da leitora ";
                    varMessage += "e conecte novamente. A nova conexão fará com que ele seja novamente reconhecido." + Environment.NewLine;
                    varMessage += "Caso seu certificado seja um do modelo A1, reinstale o mesmo e tente novamente.";
                    varclsReturnFunc.AddMessage(new clsMessage("E", "CERTIF", varMessage, null, "CERTIFICATE"));
                }
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// <para> Preenche os dados da exceção</para>
        /// </summary>
        /// <param name="pMessage"> Mensagem da exceção </param>
        /// <param name="pData"> IDictionary da exceção do XMLDocument</param>
        /// <returns> string </returns>
        private string funcGetExceptData(string pMessage, IDictionary pData)
        {
            // Null or empty exception data leaves the message unchanged; a serialization failure
            // appends its own text instead.
            if (pData == null)
                return pMessage;
            if (pData.Count == 0)
                return pMessage;
            try
            {
                pMessage += JsonConvert.SerializeObject(pData) + Environment.NewLine;
            }
            catch (Exception varerror)
            {
                pMessage += varerror.Message;
            }
            return pMessage;
        }
        #endregion

        public class clsWbsObjType
        {
            public System.Net.SecurityProtocolType Protoc { get; set; }
            public Exception Except { get; set; }
        }
    }
}
