/*
 * Sends DFe SOAP requests to a SEFAZ web service on behalf of one branch, using its client
 * certificate, and turns distribution responses into saved XML objects. funcRequestAsync runs a
 * chain of attempts that share one clsDFeRequestContext: a preferred API route, then a direct
 * SecureTransport call, then a last-resort API route. funcMapTransportResponse turns each direct
 * HTTP reply into either a parsed XmlDocument or a classified error. funcDistInProcessResultAsync
 * reads status and NSU values from a distribution reply and passes every docZip node through
 * funcProcessNodeListAsync and funcProcessNodeItemAsync, which unzip and save each document.
 * funcPostResultToApiAsync separately posts a local scan's outcome to an API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using srv.fiscal.io.SecureTransport;
using util.fiscal.io;

namespace srv.fiscal.io
{
	public class clsDFeWebService : clsAbsWebService
	{
		#region [ CONSTRUCTORS ]

		/// <summary>
		/// Stores the branch and certificate used by every request built in this class. The
		/// certificate is attached to every SOAP transport request.
		/// </summary>
		public clsDFeWebService(data.fiscal.io.FilialView pclsFilial, X509Certificate2 pclsCert)
		{
			_Filial = pclsFilial;
			_Certificado = pclsCert;

		}

		#endregion

		#region [ CTOR HTTP ]

		/// <summary>
		/// Builds an HttpWebRequest with the same URL, headers, certificate and timeout as the
		/// direct attempt, but with no body, and returns it under the "WebRequest" key. Nothing is
		/// sent here.
		/// </summary>
		public async Task<clsReturn> funcGetWebRequestAsync(data.fiscal.io.WebService pclsWebService)
		{
			clsReturn varclsReturn = new clsReturn();

			TimeSpan varRequestTimeout = await funcGetRequestTimeoutAsync();

			HttpWebRequest varWebRequest = await clsSecureTransportFactory.funcBuildHttpWebRequestAsync(
				funcBuildSoapTransportRequest(pclsWebService, null, varRequestTimeout));

			varWebRequest.PreAuthenticate = true;
			varclsReturn.AddValue("WebRequest", varWebRequest);
			return varclsReturn;
		}

		/// <summary>
		/// Reads the HttpClientRequestTimeout parameter as a number of seconds. When the parameter
		/// is empty, "100" is used, giving 100 seconds; a value of "30" gives 30 seconds.
		/// </summary>
		private async Task<TimeSpan> funcGetRequestTimeoutAsync()
		{
			string varStrTimeOut = await _clsDataParam.funcGetAsync("HttpClientRequestTimeout", true);
			if (clsFunction.IsEmpty(varStrTimeOut)) varStrTimeOut = "100";
			return TimeSpan.FromSeconds(clsFunction.funcConvStrToInt(varStrTimeOut));
		}

		#endregion

		#region [ CTOR SCAN ]

		/// <summary>
		/// Gravar a consulta de ultima distrbuicao na API
		/// </summary>
		/// <param name="pDocResponse"></param>
		/// <param name="pDocType"></param>
		/// <param name="pNsuPoint"></param>
		/// <param name="pLastScan"></param>
		/// <param name="pLocalScan"></param>
		/// <returns></returns>
		public async Task<clsReturn> funcPostResultToApiAsync(XmlDocument pDocResponse, string pDocType, long pNsuPoint, string pLastScan, bool pLocalScan)
		{
			// Each early exit below returns this empty result, so the caller sees no message when
			// nothing is posted.
			clsReturn varclsReturnFunc = new clsReturn();

			clsDFeDistInService varclsService = new clsDFeDistInService();

			try
			{
				// Only fully local scans are reported to the API.
				if (!pLocalScan)
				{
					// SAIR POIS NAO EH UMA CONSULTA TOTALMENTE LOCAL
					return varclsReturnFunc;
				}

				data.fiscal.io.Configuration varclsConfig = await funcGetConfigAsync();

				// InstallId becomes InstId in the posted model, so without it there is nothing to
				// identify the installation.
				if (clsFunction.IsEmpty(varclsConfig.InstallId))
				{
					// SAIR POIS NAO EXISTE DADOS PARA COMUNICAR A API
					return varclsReturnFunc;
				}

				// Unlike funcRequestAsync, this check is made without the branch. Any message it
				// returns is passed back to the caller unchanged.
				varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled();
				if (varclsReturnFunc.HasMessage())
				{
					// SAIR POIS NAO CONSEGUIU VALIDAR CONEXAO COM A SEFAZ
					return varclsReturnFunc;
				}

				// The response's cStat and xMotivo become LastStat and Message in the posted
				// model.
				string varCStat = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.Id);
				string varXMotivo = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.Id);

				// The long NSU point is sent as text, so 1234 is posted as "1234".
				SrvScanInstModel varclsScanInst = new SrvScanInstModel
				{
					CNPJ = _Filial.CNPJ,
					DocType = pDocType,
					InstId = varclsConfig.InstallId,
					NsuPoint = pNsuPoint.ToString(),
					LastScan = pLastScan,
					LastStat = varCStat,
					Message = varXMotivo
				};

				varclsReturnFunc = await varclsService.funcPostScanInstAsync(varclsScanInst);

			}
			catch (Exception ex)
			{
				// Exceptions are recorded in the returned object instead of being thrown to the
				// caller.
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}

		#endregion

		#region [ CTOR Request ]

		/// <summary>
		/// Envia Requisicao Http, recebe o retorno e interpreta o conteudo
		/// </summary>
		/// <param name="pDocRequest"></param>
		/// <param name="pclsWebService"></param>
		/// <returns></returns>
		public async Task<clsReturn> funcRequestAsync(XmlDocument pDocRequest, data.fiscal.io.WebService pclsWebService)
		{
			// Messages from failed attempts build up here, so a final failure reports every route
			// that was tried.
			clsReturn varclsReturnFunc = new clsReturn();

			try
			{

				// The connection gate is checked per branch; when it reports a message, no attempt
				// is made.
				varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled(_Filial);
				if (varclsReturnFunc.HasMessage()) return varclsReturnFunc;

				// The context is built once and shared by all three attempts. Building it may
				// clear BYWAPI when the kill switch is set.
				clsDFeRequestContext varclsCtx = await funcBuildRequestContextAsync(pDocRequest, pclsWebService);

				// A successful preferred attempt is returned as it stands. A failed one keeps its
				// messages. A skipped one adds nothing.
				clsAttemptResult varclsPerfectAttempt = await funcTryApiPreferredAsync(varclsCtx);
				if (varclsPerfectAttempt.Status == EAttemptStatus.Succeeded) return varclsPerfectAttempt.Result;
				if (varclsPerfectAttempt.Status == EAttemptStatus.Failed)
					varclsReturnFunc.AddRange(varclsPerfectAttempt.Result.Messages);

				// The direct transport attempt runs whenever the preferred API attempt did not
				// succeed.
				clsAttemptResult varclsLocalAttempt = await funcTryLocalAsync(varclsCtx);
				if (varclsLocalAttempt.Status == EAttemptStatus.Succeeded)
				{
					// Clearing drops the messages of a failed preferred attempt, so a successful
					// direct call is not reported alongside stale errors.
					varclsReturnFunc.Clear();
					varclsReturnFunc.AddRange(varclsLocalAttempt.Result);
					return varclsReturnFunc;
				}
				// A certificate rejection sets ActionDone, which ends the chain here, so the
				// last-resort API is never used for a response that is already definitive.
				varclsReturnFunc.AddRange(varclsLocalAttempt.Result.Messages);
				// ActionDone do funcMapTransportResponse = resposta definitiva. Nao adianta fallback API.
				// ActionDone cobre: certificado invalido/revogado ou sem permissao.
				if (varclsLocalAttempt.Result.ActionDone) return varclsReturnFunc;

				// The last-resort attempt skips itself unless the kill switch is empty, BYWAPI is
				// empty and the service is not a distribution one.
				clsAttemptResult varclsResortAttempt = await funcTryApiLastResortAsync(varclsCtx);
				if (varclsResortAttempt.Status == EAttemptStatus.Succeeded) return varclsResortAttempt.Result;
				if (varclsResortAttempt.Status == EAttemptStatus.Failed)
					varclsReturnFunc.AddRange(varclsResortAttempt.Result.Messages);

				// When the collected messages carry no error, the result is returned without the
				// connection diagnostic.
				if (!varclsReturnFunc.HasError) return varclsReturnFunc;

				// The diagnostic includes the XML that was sent and the attempt log left by the
				// direct call.
				string varStrParData = "XML enviado a SEFAZ : " + clsFunction.funcGetValue(varclsCtx.ServiceXml, "") + System.Environment.NewLine;
				clsReturn varclsRetErrorConnect = funcBuildSefazConnectionErrorReturn(varclsReturnFunc, varclsCtx.WebService.WBSADR, null, varclsCtx.LastTransportAttempts, varStrParData);
				funcAddRangeIfHasMessage(varclsReturnFunc, varclsRetErrorConnect);
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}

		/// <summary>
		/// Any non-empty value of the NOT-USE-DFE-WBS-API parameter turns off both API routes.
		/// </summary>
		private async Task<clsDFeRequestContext> funcBuildRequestContextAsync(XmlDocument pDocRequest, data.fiscal.io.WebService pclsWebService)
		{
			string varApiKillSwitch = await _clsDataParam.funcGetAsync("NOT-USE-DFE-WBS-API", true);
			// With BYWAPI cleared, the preferred attempt skips itself. The kill-switch value is
			// also stored in the context so that the last-resort attempt skips as well.
			if (!clsFunction.IsEmpty(varApiKillSwitch))
				pclsWebService.BYWAPI = string.Empty;

			return new clsDFeRequestContext
			{
				DocRequest = pDocRequest,
				ServiceXml = pDocRequest.OuterXml,
				WebService = pclsWebService,
				ApiKillSwitch = varApiKillSwitch,
				Timeout = await funcGetRequestTimeoutAsync()
			};
		}

		/// <summary>
		/// Skips when WBSIDN contains "distr" or when BYWAPI is empty. Otherwise it calls the API
		/// with a fixed 120-second bound instead of the configured timeout.
		/// </summary>
		private async Task<clsAttemptResult> funcTryApiPreferredAsync(clsDFeRequestContext pCtx)
		{
			if (clsFunction.Contains(pCtx.WebService.WBSIDN, "distr", true))
				return new clsAttemptResult { Status = EAttemptStatus.Skipped, Result = new clsReturn() };

			if (clsFunction.IsEmpty(pCtx.WebService.BYWAPI))
				return new clsAttemptResult { Status = EAttemptStatus.Skipped, Result = new clsReturn() };

			clsReturn varclsRetWebApi = await funcCallApiAsync(pCtx, TimeSpan.FromSeconds(120));
			return funcWrapAttempt(varclsRetWebApi);
		}

		private async Task<clsAttemptResult> funcTryLocalAsync(clsDFeRequestContext pCtx)
		{
			// The body is the UTF-8 encoding of the request XML.
			clsSecureTransportRequest varSecReq = funcBuildSoapTransportRequest(
				pCtx.WebService, Encoding.UTF8.GetBytes(pCtx.ServiceXml), pCtx.Timeout);

			clsSecureTransport varSecTransport = new clsSecureTransport(_Certificado, pTimeout: pCtx.Timeout);
			Task<clsReturn> varTaskRequest = varSecTransport.funcSendAsync(varSecReq);
			clsReturn varclsRetTransport;
			// The wait is a fixed 30 seconds, whatever the configured timeout. When the send has
			// not finished, a warning message is used as the transport result, and
			// funcMapTransportResponse then turns that into an error.
			if (!await varTaskRequest.WaitAsync(TimeSpan.FromSeconds(30)))
			{
				varclsRetTransport = new clsReturn();
				varclsRetTransport.AddMessage(new clsMessage("W", "9999", "Tente novamente. Tempo de resposta superior a 30 segundos."));
			}
			else
			{
				varclsRetTransport = varTaskRequest.Result;
			}

			// funcWrapAttempt sets the status from HasError on the mapped result, not on the raw
			// transport result.
			clsAttemptResult varclsAttempt = funcWrapAttempt(funcMapTransportResponse(varclsRetTransport, pCtx.WebService.WBSADR));
			// The attempt log is kept for the final diagnostic in funcRequestAsync. It is null
			// when the transport result holds no List<string> under "TransportAttempts".
			pCtx.LastTransportAttempts = varclsRetTransport.GetObject("TransportAttempts") as List<string>;

			// Sincroniza o protocolo do webservice apos sucesso
			if (varclsAttempt.Status == EAttemptStatus.Succeeded)
			{
				// Protocol sync runs only after success. Its messages are added to the attempt
				// result without changing the attempt's status.
				clsReturn varclsRetSync = await clsSecureTransportPolicy.funcSyncWebServiceProtocolAsync(pCtx.WebService, varclsRetTransport);
				funcAddRangeIfHasMessage(varclsAttempt.Result, varclsRetSync);
			}

			// O body ja foi parseado em XmlDocument, o buffer original nao e mais usado.
			clsSecureTransportPolicy.funcReleaseTransportBuffers(varclsRetTransport);

			return varclsAttempt;
		}

		/// <summary>
		/// Sends a SOAP 1.2 POST with the certificate and redirects allowed. pBody is null when
		/// funcGetWebRequestAsync is the caller.
		/// </summary>
		private clsSecureTransportRequest funcBuildSoapTransportRequest(data.fiscal.io.WebService pclsWebService, byte[] pBody, TimeSpan pTimeout)
		{
			clsSecureTransportRequest varclsSecReq = new clsSecureTransportRequest
			{
				Url = pclsWebService.WBSADR,
				Method = "POST",
				Body = pBody,
				ContentType = "application/soap+xml; charset=utf-8;",
				Accept = "text/xml",
				Certificate = _Certificado,
				Timeout = pTimeout,
				AllowAutoRedirect = true
			};

			// The SOAPAction header is added only when WBSOAP holds a value.
			if (!clsFunction.IsEmpty(pclsWebService.WBSOAP))
				varclsSecReq.Headers["SOAPAction"] = pclsWebService.WBSOAP;

			return varclsSecReq;
		}

		/// <summary>
		/// Ultimo recurso: API do ZalsaRia.
		/// 
		/// So dispara se passar pelos guards abaixo.
		/// </summary>
		private async Task<clsAttemptResult> funcTryApiLastResortAsync(clsDFeRequestContext pCtx)
		{
			// 1) Kill switch global: nao queremos usar servico terceiro como fallback.
			if (!clsFunction.IsEmpty(pCtx.ApiKillSwitch))
				return new clsAttemptResult { Status = EAttemptStatus.Skipped, Result = new clsReturn() };

			// 2) BYWAPI setado: a API ja foi tentada como preferencial.
			if (!clsFunction.IsEmpty(pCtx.WebService.BYWAPI))
				return new clsAttemptResult { Status = EAttemptStatus.Skipped, Result = new clsReturn() };

			// 3) Distribuicao (DF-e / ConsultaDFe) rejeita roteamento via API
			if (clsFunction.Contains(pCtx.WebService.WBSIDN, "distr", true))
				return new clsAttemptResult { Status = EAttemptStatus.Skipped, Result = new clsReturn() };

			// Sends the same XML to the same address as the direct call. Unlike the preferred
			// route, no time bound is applied here.
			clsReturn varclsRetWebApi = await funcApiRequestAsync(
				pCtx.WebService, pCtx.WebService.WBSADR, pCtx.ServiceXml);

			return funcWrapAttempt(varclsRetWebApi);
		}

		/// <summary>
		/// Bound temporal na chamada da API. Evita espera sem limite na API ZalsaRia.
		/// </summary>
		private async Task<clsReturn> funcCallApiAsync(clsDFeRequestContext pCtx, TimeSpan pTimeout)
		{
			// The request task is started before the wait, so the timeout is measured from the
			// moment the call is made.
			Task<clsReturn> varTask = funcApiRequestAsync(pCtx.WebService, pCtx.WebService.WBSADR, pCtx.ServiceXml);
			// A timeout produces an "E" message formatted with no decimals, e.g. 120 seconds gives
			// "120 segundos". Because the message is an error, funcWrapAttempt marks the attempt
			// Failed.
			if (!await varTask.WaitAsync(pTimeout))
			{
				clsReturn varclsReturnFunc = new clsReturn();
				varclsReturnFunc.AddMessage(new clsMessage("E", "9999",
					string.Format("Tente novamente. Tempo de resposta superior a {0:0} segundos.", pTimeout.TotalSeconds)));
				return varclsReturnFunc;
			}
			return varTask.Result;
		}

		/// <summary>
		/// The status is Failed only when the result has an error; a result that carries only
		/// warnings counts as Succeeded.
		/// </summary>
		private static clsAttemptResult funcWrapAttempt(clsReturn pclsReturn)
		{
			return new clsAttemptResult
			{
				Status = pclsReturn.HasError ? EAttemptStatus.Failed : EAttemptStatus.Succeeded,
				Result = pclsReturn
			};
		}

		/// <summary>
		/// Interpreta a resposta HTTP devolvida pelo SecureTransport.
		/// </summary>
		private clsReturn funcMapTransportResponse(clsReturn pclsRetTransport, string pUrlAddress)
		{
			// A parsed body yields ActionDone with DocResponse. Certificate rejections yield
			// ActionDone with an error. Every other outcome yields an error without ActionDone,
			// which lets funcRequestAsync go on to the last resort.
			clsReturn varclsReturnFunc = new clsReturn();

			if (pclsRetTransport == null)
			{
				varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "SecureTransport returned a null response. " + pUrlAddress));
				return varclsReturnFunc;
			}

			// The raw bytes are used for parsing, while the Body text is used only to build error
			// messages.
			byte[] varBodyBytes = pclsRetTransport.GetObject("BodyBytes") as byte[];
			string varBody = pclsRetTransport.GetValue("Body");
			string varTransportError = pclsRetTransport.FirstErrorMessage();

			// The body is parsed only when the transport reported no error and the body is not
			// empty. If parsing fails, the exception text becomes the error unless a transport
			// error already exists.
			if (!pclsRetTransport.HasError && varBodyBytes != null && varBodyBytes.Length > 0)
			{
				// Sem Encoding: varBodyBytes veio do socket, bytes exatos que o XmlReader precisa.
				// PreserveWhitespace evita corromper whitespace entre tags na montagem do fLote.
				try
				{
					XmlDocument docXmlResponse = new XmlDocument { PreserveWhitespace = true };
					using (MemoryStream varMsBody = new MemoryStream(varBodyBytes))
					{
						docXmlResponse.Load(varMsBody);
					}

					varclsReturnFunc.AddValue("DocResponse", docXmlResponse);
					// ActionDone also marks success here, but funcRequestAsync only looks at it
					// after a failed attempt.
					varclsReturnFunc.ActionDone = true;
					return varclsReturnFunc;
				}
				catch (Exception ex)
				{
					// cai no caminho de erro HTTP abaixo
					if (clsFunction.IsEmpty(varTransportError)) varTransportError = ex.Message;
				}
			}

			// Monta mensagem amigável com base no conteúdo da resposta
			string varMsgError = "";
			// The branches are checked in order and the first one that matches wins. A page that
			// mentions "nota técnica" together with TLS or SSL is reported as is, without
			// ActionDone, even if it also mentions an invalid certificate.
			string varHtmlText = funcGetHtmlText(clsFunction.funcGetValue(varBody, ""));
			if (clsFunction.Contains(varHtmlText, "nota técnica", true) && clsFunction.Contains(varHtmlText, "tls", "ssl", true))
			{
				varMsgError = varHtmlText + "." + Environment.NewLine + varTransportError + ".";
			}
			else if (clsFunction.Contains(varHtmlText, "revogado", "inválido", "invalido", true) ||
					 clsFunction.Contains(varHtmlText, "revoked", "invalid", true))
			{
				varMsgError = "Certificado inválido ou revogado. Acesso negado pela SEFAZ.";
				varMsgError += Environment.NewLine + varHtmlText + ".";
				varMsgError += Environment.NewLine + varTransportError + ".";
				// Certificate rejection is final, so ActionDone stops funcRequestAsync from trying
				// the last-resort API.
				varclsReturnFunc.ActionDone = true;
			}
			else if (clsFunction.Contains(varTransportError, "revogado", "inválido", "invalido", true) ||
					 clsFunction.Contains(varTransportError, "revoked", "invalid", true))
			{
				varMsgError = "Certificado inválido ou revogado. Acesso negado pela SEFAZ.";
				varMsgError += Environment.NewLine + varTransportError + ".";
				varclsReturnFunc.ActionDone = true;
			}
			else if (clsFunction.Contains(varHtmlText, "permissão", "permissao", "negada", true) ||
					 clsFunction.Contains(varHtmlText, "permission", "denied", true))
			{
				varMsgError = "Certificado sem permissão de acesso. Acesso negado pela SEFAZ.";
				varMsgError += Environment.NewLine + varHtmlText + ".";
				varMsgError += Environment.NewLine + varTransportError + ".";
				varclsReturnFunc.ActionDone = true;
			}
			else if (clsFunction.Contains(varTransportError, "permissão", "permission", "negada", true) ||
					 clsFunction.Contains(varTransportError, "permission", "denied", true))
			{
				varMsgError = "Certificado sem permissão de acesso. Acesso negado pela SEFAZ.";
				varMsgError += Environment.NewLine + varTransportError + ".";
				varclsReturnFunc.ActionDone = true;
			}
			else if (!clsFunction.IsEmpty(varHtmlText))
			{
				varMsgError = varHtmlText + "." + Environment.NewLine + varTransportError + ".";
			}
			else
			{
				// With no HTML text, only the transport error is reported.
				varMsgError = varTransportError + ".";
			}

			// Every error message ends with the URL and the protocol label, e.g. "<url>. [ <label>
			// ]".
			varMsgError += Environment.NewLine + pUrlAddress + ". [ " + funcGetProtocolLabel(pclsRetTransport) + " ]";
			varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgError));

			return varclsReturnFunc;
		}
		#endregion

		#region [ CTOR Result ]
		
		/// <summary>
		/// Converter resultado do consulta do DFeDistInServiceSoap
		/// </summary>
		/// <param name="pDocResponse"></param>
		/// <param name="pReturn"></param>
		/// <param name="pScanTitle"></param>
		/// <param name="pBatchNum"></param>
		/// <returns></returns>
		public async Task<clsReturn> funcDistInProcessResultAsync(XmlDocument pDocResponse, clsReturn pReturn, string pScanTitle, string pBatchNum, string pCNPJ = null)
		{
			// This result is always a new object, so the previous-value lookups below start from
			// an empty set of values.
			clsReturn varclsReturnFunc = new clsReturn();
			clsDFeCodes varclsCodesDFe = new clsDFeCodes();
			string varTpWarn = string.Empty;

			try
			{
				// OBTER O CNPJ
				var varCNPJ = clsFunction.IsEmpty(pCNPJ) ? string.Empty : pCNPJ;

				// OBTER O STATUS
				string varStat = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.Id);
				string varMotivo = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.Id);
				varStat = clsFunction.IsEmpty(varStat) ? string.Empty : varStat.Trim();
				varMotivo = clsFunction.IsEmpty(varMotivo) ? "Sem mensagem de retorno" : varMotivo.Trim();

				// OBTER O NUMERO DO ULTIMO NSU
				var varLastNsu = _clsXmlHelper.Get(pDocResponse, "", "ultNSU", clsXmlHelper.enReturn.Id);

				// OBTER O NUMERO DO MAXIMO NSU
				var varMaxNsu = _clsXmlHelper.Get(pDocResponse, "", "maxNSU", clsXmlHelper.enReturn.Id);

				// With pScanTitle "NFe" and CNPJ "123", the key becomes "NFeInStCode123".
				string varKeyStat = pScanTitle + "InStCode" + varCNPJ; 
				string varKeyMotivo = pScanTitle + "InStDesc" + varCNPJ; 

				// When the caller passes messages, the first message's number fills a missing
				// cStat, and its text fills a missing xMotivo. Example: "27 - CSTAT INVALIDO"
				// becomes "CSTAT INVALIDO" once the leading number and dash are removed.
				if (pReturn != null && pReturn.HasMessage())
				{
					// SE NAO RETORNOU WEBSERVICE VALIDO... A MENSAGEM DE ERRO E INFORMADA NO MOTIVO DE RETORNO!!!
					varStat = clsFunction.IsEmpty(varStat) ? pReturn.Messages.FirstOrDefault().Number.Trim() : varStat.Trim();
					var varMensagem1 = pReturn.Messages.FirstOrDefault().Message.Trim();

					// ENCONTRAR O PADRAO DA MENSAGEM DE ERRO, EX. '27 - CSTAT INVALIDO'
					var varPattern = @"^\d+\s*-\s*";
					varMotivo = clsFunction.IsEqual(varMotivo, "Sem mensagem de retorno") ? clsFunction.funcRemovePattern(varMensagem1, varPattern) : varMotivo.Trim();
				}

				// A missing response with no caller messages ends in a warning. A missing response
				// with caller messages goes on to the status check using the values taken from
				// those messages.
				if (pDocResponse == null)
				{
					if (pReturn == null || !pReturn.HasMessage())
					{
						// OBTER O ULTIMO RETORNO
						var varPrevStat = varclsReturnFunc.GetValue(varKeyStat);
						var varPrevMotivo = varclsReturnFunc.GetValue(varKeyMotivo);

						// Both keys are rewritten only when the new status and the new motive each
						// differ from the stored ones.
						if (!object.Equals(varPrevStat, varStat) && !object.Equals(varPrevMotivo, varMotivo))
						{
							varclsReturnFunc.ClearValues(varKeyStat);
							varclsReturnFunc.ClearValues(varKeyMotivo);
							varclsReturnFunc.AddValue(new clsValue(varKeyStat, varStat));
							varclsReturnFunc.AddValue(new clsValue(varKeyMotivo, varMotivo));
						}

						// DEFINIR A MENSAGEM DE ERRO
						var varMessage = pScanTitle + ". Informação não retornada pela SEFAZ";
						varclsReturnFunc.AddMessage(new clsMessage("W", "9999", varMessage));
						return varclsReturnFunc;
					}


				}

				// Only a cStat that IsStatusOKDFeDist accepts goes on to NSU handling and document
				// processing; every other status returns a warning.
				if (varclsCodesDFe.IsStatusOKDFeDist(varStat))
				{
					// DEFINIR A MENSAGEM DE RETORNO
					var varMessage = pScanTitle + ". " + varMotivo;
					varclsReturnFunc.AddMessage(new clsMessage("S", varStat, varMessage));
				}
				else
				{
					if (!clsFunction.IsEmpty(varMotivo))
					{
						// OBTER O ULTIMO RETORNO
						var varPrevStat = varclsReturnFunc.GetValue(varKeyStat);
						var varPrevMotivo = varclsReturnFunc.GetValue(varKeyMotivo);

						if (!object.Equals(varPrevStat, varStat) && !object.Equals(varPrevMotivo, varMotivo))
						{
							varclsReturnFunc.ClearValues(varKeyStat);
							varclsReturnFunc.ClearValues(varKeyMotivo);
							varclsReturnFunc.AddValue(new clsValue(varKeyStat, varStat));
							varclsReturnFunc.AddValue(new clsValue(varKeyMotivo, varMotivo));
						}

						// FORMATAR WARNING P/ MELHOR PRESENTAR NO ERRO API
						if (clsFunction.IsEqual(varStat, "656"))
							varTpWarn = "DFE-SCAN-INTERVAL";

						// SOMAR ULTIMO NSU SE INFORMADO
						if (clsFunction.funcConvStrToLong(varLastNsu) > 0)
							varMotivo = varMotivo + ". Último NSU : " + varLastNsu;

						// DEFINIR A MENSAGEM DE ERRO
						var varMessage = pScanTitle + ". " + varMotivo;
						varclsReturnFunc.AddMessage(new clsMessage("W", varStat, varMessage, null, varTpWarn));
						return varclsReturnFunc;
					}
					else
					{
						// When there is neither a status motive nor any other detail, the whole
						// response is serialized into the message to help diagnosis.
						var varStrDocResp = Newtonsoft.Json.JsonConvert.SerializeObject(pDocResponse);
						var varMessageErro = pScanTitle + ". Erro não identificado. " + varStrDocResp;
						varclsReturnFunc.AddMessage(new clsMessage("W", "9999", varMessageErro));

						return varclsReturnFunc;
					}
				}

				// DEFINIR O PONTO DE PAUSA
				varclsReturnFunc.AddValue(new clsValue("ultNSU", varLastNsu));
				// ultNSU and maxNSU are returned exactly as read, which gives an empty value when
				// a tag is missing.
				varclsReturnFunc.AddValue(new clsValue("maxNSU", varMaxNsu));

				// OBTER O ULTIMO RETORNO
				var varPrevState = varclsReturnFunc.GetValue(varKeyStat);
				var varPrevMotive = varclsReturnFunc.GetValue(varKeyMotivo);

				if (!object.Equals(varPrevState, varStat) && !object.Equals(varPrevMotive, varMotivo))
				{
					varclsReturnFunc.ClearValues(varKeyStat);
					varclsReturnFunc.ClearValues(varKeyMotivo);
					varclsReturnFunc.AddValue(new clsValue(varKeyStat, varStat));
					varclsReturnFunc.AddValue(new clsValue(varKeyMotivo, varMotivo));
				}

				// With a null response, the list is null and funcProcessNodeListAsync returns the
				// result unchanged. Documents here are always treated as zipped, from source
				// "Sefaz", with no agent.
				using (XmlNodeList varXmlNodeList = pDocResponse?.GetElementsByTagName("docZip"))
				{
					// PROCESSAR TODOS OS <docZip> da resposta
					varclsReturnFunc = await funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, true, false, "Sefaz", pBatchNum, "");
				}
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}

		/// <summary>
		/// Processar o retorno em formato de lista de XmlNode
		/// </summary>
		/// <param name="pclsReturnFunc"></param>
		/// <param name="pXmlNodeList"></param>
		/// <param name="pZipFormat"></param>
		/// <param name="pRetObject"></param>
		/// <returns></returns>
		public async Task<clsReturn> funcProcessNodeListAsync(clsReturn pclsReturnFunc, XmlNodeList pXmlNodeList, bool pZipFormat, bool pRetObject, string pDFeSource, string pBatchNum, string pAgent = "")
		{
			// Changes and returns the object passed in. Each node's result is appended in document
			// order. An exception stops the loop but keeps the results already added.
			try
			{

				if (pXmlNodeList == null)
					return pclsReturnFunc;

				foreach (XmlNode varXmlNode in pXmlNodeList)
				{
					// Nodes are processed one at a time, and each one is awaited before the next
					// begins.
					var varclsReturnNodeItem = await funcProcessNodeItemAsync(varXmlNode, pZipFormat, pRetObject, pDFeSource, pBatchNum, pAgent);
					pclsReturnFunc.AddRange(varclsReturnNodeItem);
				};

			}
			catch (Exception ex)
			{
				pclsReturnFunc.AddException(ex);
			}

			return pclsReturnFunc;
		}

		/// <summary>
		/// Processar o retorno em formato de item XmlElement
		/// </summary>
		/// <param name="pXmlNode"></param>
		/// <param name="pZipFormat"></param>
		/// <param name="pRetObject"></param>
		/// <returns></returns>
		public async Task<clsReturn> funcProcessNodeItemAsync(XmlNode pXmlNode, bool pZipFormat, bool pRetObject, string pDFeSource, string pBatchNum, string pAgent)
		{
			// Returns only the values from a successful save. A save that reports an error is
			// returned as it stands, and an unrecognized document returns an empty result.
			clsReturn varclsReturnFunc = new clsReturn();

			try
			{

				// The configuration is loaded again for every node.
				data.fiscal.io.Configuration varclsConfig = await funcGetConfigAsync();

				// NSU DO GOVERNO
				string varNSUGov = funcGetNSUNumber(pXmlNode);

				// XML STRING
				string xml = string.Empty;

				// DESCOMPACTAR CONTEUDO CASO NECESSÁRIO
				if (pZipFormat)
				{
					// In zipped mode, the compressed text is the node's inner content; otherwise
					// the whole node, tag included, is used.
					xml = clsCompress.funcUnzipText(pXmlNode.InnerXml);
				}
				else
				{
					xml = pXmlNode.OuterXml;
				}

				var varXmlDoc = clsXmlHandler.funcGetStr(xml);

				// DETERMINAR O TIPO DE OBJETO LOCALMENTE...
				// OBTER O OBJETO DA CAMADA DE DADOS. XmlFactory
				var varclsXmlObject = await new clsXmlFactory().funcGetClassAsync(varclsConfig, varXmlDoc, false);
				if (varclsXmlObject == null) return varclsReturnFunc;

				// CARREGAR AS OPCOES...
				clsXmlObjOption varclsXmlObjOption = new clsXmlObjOption
				{
					ParFilial = _Filial,
					ParXmlObject = varXmlDoc,
					ParChannel = null,
					ParNSUGov = varNSUGov,
					ParRetObject = pRetObject,
					ParXmlJurVal = false,
					ParDFeSource = pDFeSource,
					ParBatchNum = pBatchNum,
					ParEvtAgent = pAgent
				};

				// INICIAR O PROCESSAMENTO DO INTERNAMENTE CONHECIMENTO...
				var varclsReturn = await varclsXmlObject.funcSaveXmlObjAsync(varclsXmlObjOption);

				// Drops the references to the document and handler before the result is checked.
				varXmlDoc = null;
				varclsXmlObject = null;

				// VERIFICAR SE HOUVE ERRO...
				if (varclsReturn.HasError) return varclsReturn;

				// ESTE VALUES DEVE RETORNA ALERT POIS QUAL O CONTEUDO E O ARQUIVO DISTRIBUIDO
				varclsReturnFunc.Values.AddRange(varclsReturn.Values);
			}
			catch (Exception ex)
			{
				// A failure on one node is recorded in that node's result, so the loop in
				// funcProcessNodeListAsync can go on to the next node.
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}

		/// <summary>
		/// Obter o numero do NSU do Xml
		/// </summary>
		/// <param name="pXmlNode"></param>
		/// <returns></returns>
		public string funcGetNSUNumber(XmlNode pXmlNode)
		{
			// A missing NSU attribute, a node with no attributes or a null node throws inside the
			// try and yields an empty string.
			string varNSUGov = string.Empty;

			try
			{
				varNSUGov = clsFunction.funcGetValue(pXmlNode.Attributes["NSU"].Value, "");
			}
			catch
			{
				varNSUGov = string.Empty;
			}

			return varNSUGov;
		}

		#endregion

		/// <summary>
		/// Contexto da requisicao compartilhado entre as tentativas
		/// </summary>
		private class clsDFeRequestContext
		{
			public XmlDocument DocRequest;
			public string ServiceXml;
			public data.fiscal.io.WebService WebService;
			/// <summary>
			/// Kept so the last-resort attempt can skip itself even after BYWAPI was cleared.
			/// </summary>
			public string ApiKillSwitch;
			public TimeSpan Timeout;
			/// <summary>
			/// Set by the direct attempt and read by the final diagnostic; it stays null if the
			/// direct attempt never set it.
			/// </summary>
			public List<string> LastTransportAttempts;

			public clsDFeRequestContext()
			{
			}
		}

		/// <summary>
		/// Result is never null in the results created here, so callers read Result.Messages
		/// without checking for null.
		/// </summary>
		private class clsAttemptResult
		{
			public EAttemptStatus Status;
			public clsReturn Result;

			public clsAttemptResult()
			{
			}
		}

		/// <summary>
		/// Skipped means the route was not tried and adds no messages. Failed carries messages that
		/// funcRequestAsync collects.
		/// </summary>
		private enum EAttemptStatus
		{
			Skipped = 0,
			Succeeded = 1,
			Failed = 2
		}
	}
}
