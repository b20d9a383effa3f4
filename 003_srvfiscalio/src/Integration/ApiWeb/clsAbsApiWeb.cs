/*
 * Base for the HTTP integrations. It builds an HttpClient for a URL and security protocol, adding
 * a bearer token and extra headers, and sends POST or GET requests. Each request tries every
 * protocol that clsSrvGeral lists for the URL until one gets a response, then passes the protocol
 * that worked to clsSrvGeral.funcSetWebProtAsync. Outcomes travel in clsReturn: the client under
 * "HttpClient", the response under "HttpResponse", and failures as messages instead of thrown
 * exceptions. funcGetResponseContentAsync reads a body as text and, by default, disposes the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;
using Newtonsoft.Json;
using System.Net;
using System.Web;

namespace srv.fiscal.io.Integration.ApiWeb
{
    public abstract class clsAbsApiWeb
    {
        //---------------------------------------------------------------------
        protected async Task<clsReturn> funcGetHttpClientAsync(string pUrl, SecurityProtocolType pProtoc, Dictionary<string, string> pAuthList, string pBearerToken = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The client comes from clsSrvGeral for this URL and protocol; this method only
                // adds headers to it.
                var varHttpClient = await clsSrvGeral.funcGetHttpClientAsync(pUrl, pProtoc, true);

                // The Authorization header is set only when a token is given; an empty token
                // leaves it as the client has it.
                if (!clsFunction.IsEmpty(pBearerToken))
                { varHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pBearerToken); }

                // A null header list is treated as empty, so no extra headers are added.
                if (pAuthList == null)
                { pAuthList = new Dictionary<string, string>(); }

                foreach (var varclsItem in pAuthList)
                {
                    // A header the client already has keeps its existing value; a second value for
                    // the same name is not added.
                    if (!varHttpClient.DefaultRequestHeaders.Contains(varclsItem.Key))
                    { varHttpClient.DefaultRequestHeaders.Add(varclsItem.Key, varclsItem.Value); }
                }

                varclsReturnFunc.AddValue(new clsValue("HttpClient", varHttpClient));
            }
            catch (Exception ex)
            { varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex)); }

            return varclsReturnFunc;
        }

        //---------------------------------------------------------------------
        protected async Task<clsReturn> funcApiPostAsync(string pUrl, object pObject, Dictionary<string, string> pAuthList, string pBearerToken = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Serialized once, outside the loop, so every protocol attempt sends the same
                // body.
                // An HttpContent (clsOnvioService's multipart upload) is posted as it is.
                string varSerialObject = pObject is HttpContent ? string.Empty : JsonConvert.SerializeObject(pObject);
                // Stays an empty response unless a send completes; the status handling below reads
                // whichever response the loop left.
                HttpResponseMessage varHttpResponse = new HttpResponseMessage();

                //-> Testar em cada protocolo pq o servidor de destino pode implementar umm Proto novo
                var varProtoList = await clsSrvGeral.funcGetWebProtListAsync(pUrl, true);
                // Each pass replaces the result with a new client result, so errors from an
                // earlier protocol are dropped. Example: protocol A fails with a TLS error and B
                // succeeds, giving a result with no error. If both fail, only B's error is
                // returned.
                foreach (var varclsItem in varProtoList)
                {
                    try
                    {
                        varclsReturnFunc = await funcGetHttpClientAsync(pUrl, varclsItem, pAuthList, pBearerToken);
                        // A failure to build the client ends the whole post without trying the
                        // remaining protocols.
                        if (varclsReturnFunc.HasError)
                        { return varclsReturnFunc; }

                        //-> Posicionar o objeto de transferencia com token
                        var varHttpClient = (HttpClient)varclsReturnFunc.GetObject("HttpClient");
                        if (varHttpClient == null)
                        { return varclsReturnFunc; }

                        // A caller-built HttpContent is sent as given; any other object goes as
                        // the JSON string serialized above.
                        HttpContent varHttpContent = pObject as HttpContent ?? new StringContent(varSerialObject, Encoding.UTF8, "application/json");
                        varHttpResponse = await varHttpClient.PostAsync(pUrl, varHttpContent);

                        //-> Limpar a lista para nao exibir mensagens ruins caso descubra o protocolo que funciona
                        varclsReturnFunc.Clear();

                        // Runs only after PostAsync returned, whatever the status code, so a
                        // reachable server with an error status still counts as a working
                        // protocol.
                        await clsSrvGeral.funcSetWebProtAsync(pUrl, varclsItem);
                    }
                    catch (Exception ex)
                    {
                        // TLS/SSL failures get a message naming the protocol; other exceptions are
                        // added as they are. Either way the loop goes on to the next protocol.
                        if (clsFunction.funcIsTlsSslError(ex))
                        { varclsReturnFunc.AddError($"Error on funcApiPostAsync to use protocol {varclsItem}.", ex); }
                        else
                        { varclsReturnFunc.AddException(ex); }
                    }
                    
                    //-> Caso nao tenha erro vou processar a resposta e sair do loop dos protocolos
                    if (!varclsReturnFunc.HasError) { break; }
                }

                // Reached with an error only when every protocol failed; the last attempt's error
                // is what the caller sees.
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                // The enum name in upper case, for example HttpStatusCode.NotFound gives
                // "NOTFOUND", and it is used as the message code.
                var varStatusCode = varHttpResponse.StatusCode.ToString().ToUpper();
                var varReasonPhrase = HttpWorkerRequest.GetStatusDescription(Convert.ToInt32(varHttpResponse.StatusCode));

                // A 404 is reported as an "S" message and the result carries no "HttpResponse"
                // value.
                if (varStatusCode.Equals("NOTFOUND"))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varReasonPhrase));
                    return varclsReturnFunc;
                }
                else if (!varHttpResponse.IsSuccessStatusCode)
                {
                    //-> Adicionar o content da mensagem de retorno
                    varReasonPhrase = $"{varReasonPhrase}{Environment.NewLine}{await this.funcGetResponseContentAsync(varHttpResponse, true)}";
                    // The message text is the status description followed by the response body;
                    // funcGetResponseContentAsync disposes the response after reading it.
                    varclsReturnFunc.AddMessage(new clsMessage("E", varStatusCode, varReasonPhrase));
                    new clsMessage("E", "9999", $"Metodo PostAsync -> {pUrl}{Environment.NewLine}{varSerialObject}");
                }

                // For a success status, an "S" message with, for example, code "OK", and the
                // response for the caller to read.
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varReasonPhrase));
                varclsReturnFunc.AddValue(new clsValue("HttpResponse", varHttpResponse));
            }
            catch (Exception ex)
            { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// GET counterpart of funcApiPostAsync (clsOnvioService calls it): tries each security
        /// protocol in turn and returns the response as "HttpResponse", or an error with the body
        /// when the status is not a success.
        /// </summary>
        protected async Task<clsReturn> funcApiGetAsync(string pUrl, Dictionary<string, string> pAuthList, string pBearerToken = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                HttpResponseMessage varHttpResponse = null;
                // Each attempt replaces the result, so errors from earlier protocols are dropped,
                // as in funcApiPostAsync.
                foreach (var varclsItem in await clsSrvGeral.funcGetWebProtListAsync(pUrl, true))
                {
                    try
                    {
                        varclsReturnFunc = await funcGetHttpClientAsync(pUrl, varclsItem, pAuthList, pBearerToken);
                        if (varclsReturnFunc.HasError)
                        { return varclsReturnFunc; }
                        varHttpResponse = await ((HttpClient)varclsReturnFunc.GetObject("HttpClient")).GetAsync(pUrl);
                        // A fresh result drops the "HttpClient" value, so a successful GET returns
                        // only the response.
                        varclsReturnFunc = new clsReturn();
                        await clsSrvGeral.funcSetWebProtAsync(pUrl, varclsItem);
                        // The first protocol that gets any response ends the loop, whatever its
                        // status code.
                        break;
                    }
                    catch (Exception ex)
                    { varclsReturnFunc.AddError($"Error on funcApiGetAsync to use protocol {varclsItem}.", ex); }
                }
                // An empty protocol list leaves no response and returns a result with no error and
                // no "HttpResponse".
                if (varclsReturnFunc.HasError || varHttpResponse == null)
                { return varclsReturnFunc; }

                if (!varHttpResponse.IsSuccessStatusCode)
                {
                    // Uses the response's own ReasonPhrase plus the body, and reading the body
                    // disposes the response.
                    varclsReturnFunc.AddMessage(new clsMessage("E", varHttpResponse.StatusCode.ToString().ToUpper(), $"{varHttpResponse.ReasonPhrase}{Environment.NewLine}{await this.funcGetResponseContentAsync(varHttpResponse, true)}"));
                    return varclsReturnFunc;
                }
                varclsReturnFunc.AddValue(new clsValue("HttpResponse", varHttpResponse));
            }
            catch (Exception ex)
            { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        //---------------------------------------------------------------------
        protected async Task<string> funcGetResponseContentAsync(HttpResponseMessage pHttpResponse, bool pDispose = true)
        {
            // Returns "" for a null response or a failed read, so callers get a string, not an
            // exception.
            string varContent = string.Empty;

            try
            {
                //-> Validar se pHttpResponse é nulo e carregar o conteúdo da resposta
                if (pHttpResponse != null)
                {
                    varContent = await pHttpResponse.Content.ReadAsStringAsync();
                    // An empty JSON array body is replaced by the status name, so a 200 reply of
                    // "[]" returns "OK".
                    if (clsFunction.IsEqual(varContent, "[]"))
                    { varContent = pHttpResponse.StatusCode.ToString(); }
                }
                else
                { varContent = string.Empty; }
            }
            catch
            { varContent = string.Empty; }

            // With the default pDispose the response is disposed here and cannot be read again by
            // the caller.
            if (pDispose)
            {
                pHttpResponse?.Dispose();
                pHttpResponse = null;
            }

            return varContent;
        }
    }
}
