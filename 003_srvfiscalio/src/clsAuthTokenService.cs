/*
 * Calls the v1/authtoken endpoints of the inherited API client to request, fetch, renew and delete
 * token records by auth guid. It keeps fetched records in a static buffer shared by every
 * instance, so a repeat lookup skips the network. funcGetAsync reads that buffer only when no new
 * token is asked for, and writes each fetched record back to it. funcDeleteAsync drops the entry
 * after a successful delete, and funcRequest never touches the buffer. Each method reports through
 * a clsReturn and returns early on an error or a NOTFOUND number; otherwise it adds the
 * deserialized record under the value name "Object".
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    /// <summary>
    /// Inherits funcApiPostAsync, funcApiGetAsync, funcApiDeleteAsync and
    /// funcGetResponseContentAsync from clsFiscalApi, and passes them relative paths such as
    /// v1/authtoken/request.
    /// </summary>
    public class clsAuthTokenService : clsFiscalApi
    {
        //--------------------------------------------------------------------------------------------
        // Classe para gerenciar chamadas de metodos da API sem a necessidade do cliente final (chamador)
        // Preparada para ser buferizada para que seja mais rapida
        //--------------------------------------------------------------------------------------------

        private const string consApiService = "v1/authtoken";
        /// <summary>
        /// Keyed by auth guid; entries are replaced by funcGetAsync, removed by funcDeleteAsync and
        /// emptied by funcResetBuffer, never expired by time.
        /// </summary>
        protected static Dictionary<string, AuthTokenResponseModel> _BufferList = new Dictionary<string, AuthTokenResponseModel>();
        /// <summary>
        /// Guards the buffer lookups and updates in funcGetAsync and funcDeleteAsync. The
        /// dictionary is static, so all instances share both it and this lock.
        /// </summary>
        private static object varObjLock = new object();

        //--------------------------------------------------------------------------------------------
        public void funcResetBuffer()
            => _BufferList.Clear();
        //--------------------------------------------------------------------------------------------
        public async Task<util.fiscal.io.clsReturn> funcRequest(AuthTokenRequestModel pclsModel)
        {
            // Posts the model to v1/authtoken/request and deserializes the body into an
            // AuthTokenResponseModel stored as "Object". The buffer is not updated here, so the
            // record is cached only if funcGetAsync fetches it later.
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                string varUrlEndPoint = consApiService + "/request";
                varclsReturnFunc = await funcApiPostAsync(varUrlEndPoint, pclsModel);
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                // A NOTFOUND number returns before any body is read, so no "Object" value is
                // added.
                if (varclsReturnFunc.funcHasNumber("NOTFOUND")) return varclsReturnFunc;

                // The raw HttpResponseMessage comes from the "HttpResponse" value left by the base
                // post. A body of JSON null deserializes to null, and that null is still added as
                // "Object".
                var varHttpRespNew = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");
                var varclsAuthResponseNew = JsonConvert.DeserializeObject<AuthTokenResponseModel>(await funcGetResponseContentAsync(varHttpRespNew));

                varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("Object", varclsAuthResponseNew));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        public async Task<util.fiscal.io.clsReturn> funcGetAsync(string pAuthGuid, bool pGetNewToken)
        {
            // With pGetNewToken false, a buffered record is returned at once; on a miss the record
            // comes from getitem, so guid "abc" gives v1/authtoken/getitem/abc. With true, the
            // buffer is skipped and the newtoken endpoint is called instead.
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                AuthTokenResponseModel varclsAuthResponse = null;

                if (!pGetNewToken)
                {
                    
                    // TryGetValue leaves varclsAuthResponse null on a miss, which sends control on
                    // to the network call. A null pAuthGuid throws ArgumentNullException here, and
                    // the exception is caught into the return.
                    lock (varObjLock) _BufferList.TryGetValue(pAuthGuid, out varclsAuthResponse);

                    if (varclsAuthResponse != null)
                    {
                        // A buffer hit returns a new clsReturn that holds only "Object", with no
                        // HttpResponse value and no messages.
                        varclsReturnFunc.AddValue("Object", varclsAuthResponse);
                        return varclsReturnFunc;
                    }
                }


                string varUrlEndPoint = string.Empty;

                if (pGetNewToken)
                {
                    varUrlEndPoint = consApiService + "/newtoken/" + pAuthGuid;
                }
                else
                {
                    varUrlEndPoint = consApiService + "/getitem/" + pAuthGuid;
                }

                varclsReturnFunc = await funcApiGetAsync(varUrlEndPoint);
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                // NOTFOUND leaves the buffer as it was. On the newtoken path, any older entry for
                // this guid therefore stays in place.
                if (varclsReturnFunc.funcHasNumber("NOTFOUND")) return varclsReturnFunc;

                var varHttpResponse = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");
                var varclsAuthResponseNew = JsonConvert.DeserializeObject<AuthTokenResponseModel>(await funcGetResponseContentAsync(varHttpResponse));

                // Remove followed by Add replaces the entry under the lock, because Add alone
                // throws on an existing key. A null record is only removed, so this method never
                // stores null.
                lock (varObjLock)
                {
                    _BufferList.Remove(pAuthGuid);
                    if (varclsAuthResponseNew != null)
                    {
                        _BufferList.Add(pAuthGuid, varclsAuthResponseNew);
                    }
                }

                varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("Object", varclsAuthResponseNew));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        public async Task<util.fiscal.io.clsReturn> funcDeleteAsync(string pAuthGuid)
        {
            // Calls v1/authtoken/delete/{guid} and drops the buffered record only if the call
            // reported no error.
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                string varUrlEndPoint = consApiService + "/delete/" + pAuthGuid;
                varclsReturnFunc = await funcApiDeleteAsync(varUrlEndPoint);
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                // The entry is removed before the NOTFOUND check, so a record the service no
                // longer has is also dropped locally.
                lock (varObjLock) _BufferList.Remove(pAuthGuid);

                if (varclsReturnFunc.funcHasNumber("NOTFOUND")) return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
    }
}
