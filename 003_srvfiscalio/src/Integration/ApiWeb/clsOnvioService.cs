/*
 * Uploads fiscal document XML files to the Onvio API and reads back the status of uploaded batches
 * for a branch. Before each upload or status query, funcCheckAsync checks the branch's external
 * API key against the activation info endpoint, then calls the enable endpoint to get an
 * integration key and save it on the branch. The bearer token is fetched through
 * clsOnvioTokenService the first time it is needed and kept in a static field that every instance
 * shares. Each public method returns a clsReturn holding either errors or the named values
 * "Request" and "Response", and any exception is caught and added to it instead of being thrown.
 */
namespace srv.fiscal.io.Integration.ApiWeb
{
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Text;
	using System.Threading.Tasks;

	using data.fiscal.io;
	using util.fiscal.io;

	/// <summary>
	/// Every call builds its request headers from the channel's stored headers, then adds
	/// x-integration-key. That header carries the branch's ExtApiKey during activation and its
	/// OnvioIntKey for batch calls.
	/// </summary>
	public class clsOnvioService : clsAbsApiWeb
	{
		/// <summary>
		/// Shape of the activation info response. Only clientNationalIdentity is read, and it is
		/// compared with the branch CNPJ.
		/// </summary>
		private class clsModelRetClientInfo
		{
			public string accountantOfficeName { get; set; }
			public string accountantOfficeNationalIdentity { get; set; }
			public string clientNationalIdentity { get; set; }
			public string clientName { get; set; }
		}
		/// <summary>
		/// Shape of the enable response. The integrationKey is saved on the branch as OnvioIntKey.
		/// </summary>
		private class clsModelRetClientEnable
		{
			public string integrationKey { get; set; }
		}
		/// <summary>
		/// Shape of the batch upload response. An empty or missing id counts as a failed upload.
		/// </summary>
		public class clsModelPostFileContent
		{
			public string type { get; set; }
			public string lastStatusOn { get; set; }
			public string apiVersion { get; set; }
			public string boxeFile { get; set; }
			public string id { get; set; }
			public List<clsModelFileExpand> filesExpanded { get; set; } = new List<clsModelFileExpand>();
			public clsModelModelStatus status { get; set; } = new clsModelModelStatus();
		}
		/// <summary>
		/// Shape of the batch status response. funcGetResultAsync returns it as-is under
		/// "Response".
		/// </summary>
		public class clsModelGetFileResult
		{
			public string type { get; set; }
			public string lastStatusOn { get; set; }
			public string apiVersion { get; set; }
			public bool boxeFile { get; set; }
			public string id { get; set; }
			public List<clsModelFileExpand> filesExpanded { get; set; } = new List<clsModelFileExpand>();
			public clsModelModelStatus status { get; set; } = new clsModelModelStatus();
		}
		/// <summary>
		/// Status entries for one file in a batch, one for the API side and one for the boxe side.
		/// </summary>
		public class clsModelFileExpand
		{
			public string lastApiStatusOn { get; set; }
			public string lastBoxeStatusOn { get; set; }
			public clsModelModelStatus apiStatus { get; set; } = new clsModelModelStatus();
			public clsModelModelStatus boxeStatus { get; set; } = new clsModelModelStatus();
		}
		public class clsModelModelStatus
		{
			public string code { get; set; }
			public string message { get; set; }
		}
		/// <summary>
		/// Shared by all instances and calls. Each method fills it from clsOnvioTokenService only
		/// while it is null and never clears it afterwards.
		/// </summary>
		private static clsSrvOnvioModel _clsSrvOnvioModel;
		/// <summary>
		/// Base URL; each method appends its own path, e.g. "/invoice/v3/batches/{id}".
		/// </summary>
		private const string consApiEndPoint = "https://api.onvio.com.br/dominio";
		private clsDataChannelHttpHeader _clsDataHttpHeader = new clsDataChannelHttpHeader();


		/// <summary>
		/// If the branch already has an OnvioIntKey, this returns an empty success without any
		/// network call. Otherwise it needs ExtApiKey, confirms through the info endpoint that the
		/// key belongs to this branch, and then runs activation.
		/// </summary>
		public async Task<clsReturn> funcCheckAsync(Channel pclsChannel, FilialView pclsFilial)
		{
			clsReturn varclsReturnFunc = new clsReturn();

			try
			{
				if (!clsFunction.IsEmpty(pclsFilial.OnvioIntKey))
				{
					return varclsReturnFunc;
				}

				if (clsFunction.IsEmpty(pclsFilial.ExtApiKey))
				{
					varclsReturnFunc.AddError($"Falta Chave de APi do Onvio. Filial {pclsFilial.CNPJ}");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				// The token service result replaces varclsReturnFunc, so its errors pass straight
				// to the caller through the check below.
				if (_clsSrvOnvioModel == null)
				{
					clsOnvioTokenService varclsOnvioToken = new clsOnvioTokenService();
					varclsReturnFunc = await varclsOnvioToken.funcGetAsync();
					_clsSrvOnvioModel = varclsReturnFunc.GetObject<clsSrvOnvioModel>("Object");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				string varUrlService = $"{consApiEndPoint}/integration/v1/activation/info";

				string varTokenOnvio = _clsSrvOnvioModel.Token;

				// Dictionary.Add throws if the channel headers already contain x-integration-key.
				// The catch below records that as an exception entry.
				Dictionary<string, string> varHeaders = await _clsDataHttpHeader.funcGetDictByChannelAsync(pclsChannel.ID);

				varHeaders.Add("x-integration-key", pclsFilial.ExtApiKey);

				varclsReturnFunc = await funcApiGetAsync(varUrlService, varHeaders, varTokenOnvio);
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				HttpResponseMessage varHttpResponse = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");

				string varFileContent = await funcGetResponseContentAsync(varHttpResponse);

				// funcGetObject returns null when the JSON can't be parsed. An empty model takes
				// its place, so a bad reply reaches the missing-identity error instead of a null
				// reference.
				clsModelRetClientInfo varObjModelRetClientInfo = this.funcGetObject<clsModelRetClientInfo>(varFileContent);

				if (varObjModelRetClientInfo == null)
				{
					varObjModelRetClientInfo = new clsModelRetClientInfo();
				}

				if (clsFunction.IsEmpty(varObjModelRetClientInfo.clientNationalIdentity))
				{
					varclsReturnFunc.AddError($"Informação não retornada pela API Onvio. Filial {pclsFilial.CNPJ}");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				// The returned client identity must match the branch CNPJ under
				// clsFunction.IsEqual. Otherwise the API key belongs to another client.
				if (!clsFunction.IsEqual(pclsFilial.CNPJ, varObjModelRetClientInfo.clientNationalIdentity))
				{
					varclsReturnFunc.AddError($"A Chave de API informanda não pertence a Filial {pclsFilial.CNPJ}");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				// Only activation errors are copied into the result. On success the caller gets
				// the info call's result, which still holds its HttpResponse.
				clsReturn varRet = await this.funcGetOnvioKeyAsync(pclsChannel, pclsFilial);

				if (varRet.HasError)
				{
					varclsReturnFunc.AddRange(varRet);
				}
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}
		/// <summary>
		/// Repeats the guards of funcCheckAsync, so it returns early once OnvioIntKey is set. On
		/// success it writes the new key into the passed FilialView and saves it, and later code in
		/// the same call reads that key from the same object.
		/// </summary>
		private async Task<clsReturn> funcGetOnvioKeyAsync(Channel pclsChannel, FilialView pclsFilial)
		{
			clsReturn varclsReturnFunc = new clsReturn();

			try
			{
				if (!clsFunction.IsEmpty(pclsFilial.OnvioIntKey))
				{
					return varclsReturnFunc;
				}

				if (clsFunction.IsEmpty(pclsFilial.ExtApiKey))
				{
					varclsReturnFunc.AddError($"Falta Chave de APi do Onvio. Filial {pclsFilial.CNPJ}");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				if (_clsSrvOnvioModel == null)
				{
					clsOnvioTokenService varclsOnvioToken = new clsOnvioTokenService();
					varclsReturnFunc = await varclsOnvioToken.funcGetAsync();
					_clsSrvOnvioModel = varclsReturnFunc.GetObject<clsSrvOnvioModel>("Object");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				string varUrlService = $"{consApiEndPoint}/integration/v1/activation/enable";

				string varTokenOnvio = _clsSrvOnvioModel.Token;

				Dictionary<string, string> varHeaders = await _clsDataHttpHeader.funcGetDictByChannelAsync(pclsChannel.ID);

				varHeaders.Add("x-integration-key", pclsFilial.ExtApiKey);

				// The enable endpoint is called as a POST with no body. The API key travels only
				// in the header.
				varclsReturnFunc = await this.funcApiPostAsync(varUrlService, null, varHeaders, varTokenOnvio);
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				HttpResponseMessage varHttpResponse = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");

				string varFileContent = await funcGetResponseContentAsync(varHttpResponse);

				clsModelRetClientEnable varObjModelRetClientEnable = this.funcGetObject<clsModelRetClientEnable>(varFileContent);

				if (varObjModelRetClientEnable == null)
				{
					varObjModelRetClientEnable = new clsModelRetClientEnable();
				}

				if (clsFunction.IsEmpty(varObjModelRetClientEnable.integrationKey))
				{
					varclsReturnFunc.AddError($"Informação não retoranda pela API Onvio. Filial {pclsFilial.CNPJ}");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				pclsFilial.OnvioIntKey = varObjModelRetClientEnable.integrationKey;
				clsDataFilial varDataFilial = new clsDataFilial();

				// Once this is saved, later checks for this branch return early and skip both API
				// calls.
				await varDataFilial.funcUpdateAsync(pclsFilial);
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}

		/// <summary>
		/// Steps: load the branch, run the activation check, check the file exists, skip "_DFeDist"
		/// files, find the document by the key taken from the file name, then post it. An unknown
		/// branch or a skipped file returns an empty success with no "Response" value.
		/// </summary>
		public async Task<clsReturn> funcPostFileAsync(Channel pclsChannel, string pFileType, string pFilial, string pFileSource)
		{
			clsReturn varclsReturnFunc = new clsReturn();

			try
			{
				FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pFilial);

				if (varclsFilial == null)
				{
					return varclsReturnFunc;
				}

				varclsReturnFunc = await this.funcCheckAsync(pclsChannel, varclsFilial);

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				// Checked before any read. A missing file yields an "E" message instead of an
				// exception from File.ReadAllBytes.
				if (!File.Exists(pFileSource))
				{
					clsMessage varMessage2 = new clsMessage("E", "9999", "Arquivo não encontrado. " + pFileSource);
					varclsReturnFunc.AddMessage(varMessage2);
					return varclsReturnFunc;
				}

				string varFileSource = clsFunction.funcGetValue(pFileSource);

				// Files whose path contains "_DFeDist" are not uploaded and produce no error.
				if (varFileSource.Contains("_DFeDist"))
				{
					return varclsReturnFunc;
				}

				string varFileName = Path.GetFileNameWithoutExtension(varFileSource);

				clsDataDoc varDataDoc = new clsDataDoc();

				// The document key comes from the file name without extension. The document must
				// exist in the local store for this branch, or the upload stops with an error.
				string varDocKey = clsFunction.funcGetDFeKey(varFileName);

				Document varDocView = await varDataDoc.funcGetItemByKeyAsync(pFilial, varDocKey);

				if (varDocView == null)
				{
					varclsReturnFunc.AddError($"Documento não encontrado. {pFilial}/{varDocKey}");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				if (_clsSrvOnvioModel == null)
				{
					clsOnvioTokenService varclsOnvioToken = new clsOnvioTokenService();
					varclsReturnFunc = await varclsOnvioToken.funcGetAsync();
					_clsSrvOnvioModel = varclsReturnFunc.GetObject<clsSrvOnvioModel>("Object");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				string varUrlService = $"{consApiEndPoint}/invoice/v3/batches";

				string varTokenOnvio = _clsSrvOnvioModel.Token;

				Dictionary<string, string> varHeaders = await _clsDataHttpHeader.funcGetDictByChannelAsync(pclsChannel.ID);

				// The integration key saved during activation is used here, not ExtApiKey.
				varHeaders.Add("x-integration-key", varclsFilial.OnvioIntKey);

				// The request has two parts: the XML bytes in part "file[]", named after the file,
				// and a JSON part "query" carrying the boxe flag.
				MultipartFormDataContent varContentToPost = new MultipartFormDataContent();
				varContentToPost.Headers.ContentType.MediaType = "multipart/form-data";
				ByteArrayContent varFileContent = new ByteArrayContent(File.ReadAllBytes(varFileSource));
				varFileContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
				varContentToPost.Add(varFileContent, "file[]", varFileName);

				// An empty Onvio_HasBoxe gives "false" and any other value gives "true". For
				// example, an empty value makes the query part {"boxe/File": false}.
				string varBoxe = clsFunction.IsEmpty(pclsChannel.Onvio_HasBoxe) ? "false" : "true";
					
				var varFileMetadados = "{\"boxe/File\": " + varBoxe + "}";
				Encoding varEncoding = Encoding.ASCII;
				byte[] varFileByteMetadados = varEncoding.GetBytes(varFileMetadados);
				ByteArrayContent varFileJsonContent = new ByteArrayContent(varFileByteMetadados);
				varFileJsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
				varContentToPost.Add(varFileJsonContent, "query");

				varclsReturnFunc = await this.funcApiPostAsync(varUrlService, varContentToPost, varHeaders, varTokenOnvio);

				// The request contents are disposed right after the post, whether it succeeded or
				// failed, before the response is read.
				varFileJsonContent?.Dispose();
				varFileContent?.Dispose();
				varContentToPost?.Dispose();

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				HttpResponseMessage varHttpResponse = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");

				string varFileContentResult = await funcGetResponseContentAsync(varHttpResponse);

				clsModelPostFileContent varObjModelPostFileContent = this.funcGetObject<clsModelPostFileContent>(varFileContentResult);

				if (varObjModelPostFileContent == null)
				{
					varObjModelPostFileContent = new clsModelPostFileContent();
				}

				// A reply without an id is an upload failure. The raw response text goes into the
				// error so it can be diagnosed.
				if (clsFunction.IsEmpty(varObjModelPostFileContent.id))
				{
					string varMenssage = $"Falha ao enviar os dados ao Onvio API. Arquivo : {pFileSource}. Resposta: {varFileContentResult}";
					varclsReturnFunc.AddError(varMenssage);
					return varclsReturnFunc;
				}

				// The "Response" value is the parsed batch. Its id is what funcGetResultAsync
				// later takes as pPointer.
				varclsReturnFunc.AddValue(new clsValue("Request", $"End Point : {varUrlService}. Arquivo : {pFileSource}"));
				varclsReturnFunc.AddValue(new clsValue("Response", varObjModelPostFileContent));
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}
		/// <summary>
		/// Runs the same branch lookup and activation check as the upload, then queries the batch
		/// whose id is pPointer. The response is not validated: if parsing fails, an empty
		/// clsModelGetFileResult is returned as a success.
		/// </summary>
		public async Task<clsReturn> funcGetResultAsync(Channel pclsChannel, string pFilial, string pPointer)
		{
			clsReturn varclsReturnFunc = new clsReturn();

			try
			{
				FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pFilial);

				if (varclsFilial == null)
				{
					return varclsReturnFunc;
				}

				varclsReturnFunc = await this.funcCheckAsync(pclsChannel, varclsFilial);

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				if (_clsSrvOnvioModel == null)
				{
					clsOnvioTokenService varclsOnvioToken = new clsOnvioTokenService();
					varclsReturnFunc = await varclsOnvioToken.funcGetAsync();
					_clsSrvOnvioModel = varclsReturnFunc.GetObject<clsSrvOnvioModel>("Object");
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				// pPointer is appended to the URL as it is, with no encoding or empty check.
				string varUrlService = $"{consApiEndPoint}/invoice/v3/batches/{pPointer}";

				string varTokenOnvio = _clsSrvOnvioModel.Token;

				Dictionary<string, string> varHeaders = await _clsDataHttpHeader.funcGetDictByChannelAsync(pclsChannel.ID);

				varHeaders.Add("x-integration-key", varclsFilial.OnvioIntKey);

				varclsReturnFunc = await funcApiGetAsync(varUrlService, varHeaders, varTokenOnvio);
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				HttpResponseMessage varHttpResponse = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");

				string varFileContentResult = await funcGetResponseContentAsync(varHttpResponse);

				clsModelGetFileResult varObjModelGetFileResult = this.funcGetObject<clsModelGetFileResult>(varFileContentResult);

				if (varObjModelGetFileResult == null)
				{
					varObjModelGetFileResult = new clsModelGetFileResult();
				}

				varclsReturnFunc.AddValue(new clsValue("Request", $"End Point : {varUrlService}. ID : {pPointer}"));
				varclsReturnFunc.AddValue(new clsValue("Response", varObjModelGetFileResult));
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
		}
		/// <summary>
		/// Any exception from deserialization is swallowed and default(T) is returned, which is
		/// null for the model classes here. Callers replace that null with an empty model and
		/// decide from its fields.
		/// </summary>
		private T funcGetObject<T>(string pObjJson)
		{
			try
			{
				T obj = JsonConvert.DeserializeObject<T>(pObjJson);
				return obj;
			}
			catch (Exception)
			{
				return default(T);
			}
		}
	}
}
