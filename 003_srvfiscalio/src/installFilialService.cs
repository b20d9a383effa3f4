/*
 * Keeps the server's record of this installation's filiais in step with the local database, and
 * mirrors back which filiais the server reports as open. Each public method loads the
 * configuration and builds an InstallFilialPostModel from one filial or from every local filial.
 * It posts that model to a sync, add or delete endpoint, then passes the HTTP response to
 * funcSaveAsync, which rewrites the local FilialOpen table from the response body. Failures come
 * back in the returned clsReturn instead of being thrown; exceptions become an "E"/"9999" message.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsInstallFilialService: clsFiscalApi
    {
        #region Declaration

        clsDataConfig _clsDataConfig = new clsDataConfig();
        clsDataFilial _clsDataFilial = new clsDataFilial();
        clsDataFilialOpen _clsDataFilialOpen = new clsDataFilialOpen();
        /// <summary>
        /// Base path for every endpoint here; each method appends "/sync", "/add" or "/delete" to
        /// it.
        /// </summary>
        private const string consApiService = "v1/installfilial";

        #endregion

        #region Sync

        /// <summary>
        /// Sends every local filial, so the server receives the whole current set; a failed post is
        /// returned as is and the local open list is left untouched.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                await _clsDataConfig.funcGetItemByKeyAsync("", true);

                InstallFilialPostModel varModelHeader = await funcGetDataAsync();

                string varEndPoint = $"{consApiService}/sync";
                varclsReturnFunc = await funcApiPostAsync(varEndPoint, varModelHeader);
                if(varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                // Save errors are appended to the post result, so the caller gets one clsReturn
                // carrying both.
                clsReturn varclsReturnSave = await funcSaveAsync(varHttpResponse);
                if(varclsReturnSave.HasError)
                    varclsReturnFunc.AddRange(varclsReturnSave);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e));
            }
            return varclsReturnFunc;
        }

        #endregion

        #region Add

        /// <summary>
        /// Sends only the given filial to the add endpoint, then applies the open list the server
        /// returns, as the sync path does.
        /// </summary>
        public async Task<clsReturn> funcAddAsync(FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                await _clsDataConfig.funcGetItemByKeyAsync("", true);

                InstallFilialPostModel varModelHeader = await funcGetDataAsync(pclsFilial);

                string varEndPoint = $"{consApiService}/add";
                varclsReturnFunc = await funcApiPostAsync(varEndPoint, varModelHeader);
                HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                clsReturn varclsReturnSave = await funcSaveAsync(varHttpResponse);
                if (varclsReturnSave.HasError)
                    varclsReturnFunc.AddRange(varclsReturnSave);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e));
            }
            return varclsReturnFunc;
        }

        #endregion

        #region Delete

        /// <summary>
        /// Same flow as funcAddAsync but against the delete endpoint; the filial is still described
        /// by CNPJ, name and state.
        /// </summary>
        public async Task<clsReturn> funcDeleteAsync(FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                await _clsDataConfig.funcGetItemByKeyAsync("", true);

                InstallFilialPostModel varModelHeader = await funcGetDataAsync(pclsFilial);

                string varEndPoint = $"{consApiService}/delete";
                varclsReturnFunc = await funcApiPostAsync(varEndPoint, varModelHeader);
                HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                clsReturn varclsReturnSave = await funcSaveAsync(varHttpResponse);
                if (varclsReturnSave.HasError)
                    varclsReturnFunc.AddRange(varclsReturnSave);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e));
            }
            return varclsReturnFunc;
        }

        #endregion

        #region Auxiliar

        /// <summary>
        /// Builds the post body. With a filial, the body holds just that one; with null, it holds
        /// every filial funcGetListFromDbAsync(false) returns. Each entry maps CNPJ to Filial and
        /// Estado to State, and InsId comes from the configuration's InstallId.
        /// </summary>
        private async Task<InstallFilialPostModel> funcGetDataAsync(FilialView pclsFilial = null)
        {
            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);

            InstallFilialPostModel varModelHeader = new InstallFilialPostModel();
            varModelHeader.InsId = varclsConfig.InstallId;
            varModelHeader.FilialList = new List<InstallFilialPostFilialModel>();

            List<FilialView> varFilialList = new List<FilialView>();
            if (pclsFilial != null)
                varFilialList.Add(pclsFilial);

            // The list can only be empty here when no filial was passed, so this is the load-all
            // case.
            if (varFilialList.Count == 0)
                varFilialList = await _clsDataFilial.funcGetListFromDbAsync(false);

            foreach (FilialView varFilial in varFilialList)
            {
                InstallFilialPostFilialModel varModelFilial = new InstallFilialPostFilialModel();
                varModelFilial.Filial = varFilial.CNPJ;
                varModelFilial.Nome = varFilial.Nome;
                varModelFilial.State = varFilial.Estado;
                varModelHeader.FilialList.Add(varModelFilial);
            }

            return varModelHeader;
        }

        /// <summary>
        /// Makes the local FilialOpen table match the server's answer: a filial is kept only when
        /// the response lists it with a non-empty IsOpen. Example: the response has A (IsOpen "S")
        /// and B (IsOpen empty), and the local table holds B and C; A is inserted, B and C are
        /// deleted. A null response, or a body that deserializes to null, leaves the table
        /// unchanged.
        /// </summary>
        private async Task<clsReturn> funcSaveAsync(HttpResponseMessage pHttpResponse)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pHttpResponse == null)
                    return varclsReturnFunc;

                string varHttpResult = await funcGetResponseContentAsync(pHttpResponse);
                List<InstallFilialGetModel> varInstalFilialList = JsonConvert.DeserializeObject<List<InstallFilialGetModel>>(varHttpResult);
                if (varInstalFilialList == null)
                    return varclsReturnFunc;

                // Entries whose IsOpen clsFunction.IsEmpty treats as empty count as closed and are
                // dropped before both passes.
                varInstalFilialList = varInstalFilialList.Where(r => !clsFunction.IsEmpty(r.IsOpen)).ToList();
                // Loaded once, before the inserts, so rows added in the first loop are not in this
                // list and cannot be deleted by the second.
                List<FilialOpen> varclsFilialOpenList = await _clsDataFilialOpen.funcGetListAsync();
                foreach (InstallFilialGetModel varInstalFilial in varInstalFilialList)
                {
                    FilialOpen varclsFilialOpen = varclsFilialOpenList.FirstOrDefault(r => clsFunction.IsEqual(r.Filial, varInstalFilial.Filial));
                    if (varclsFilialOpen == null)
                    {
                        varclsFilialOpen = new FilialOpen { Filial = varInstalFilial.Filial };
                        await _clsDataFilialOpen.funcInsertAsync(varclsFilialOpen);
                    }
                }

                // Deletes local rows that the filtered response no longer names, matching on
                // Filial with clsFunction.IsEqual.
                foreach (FilialOpen varclsFilialOpen in varclsFilialOpenList)
                {
                    InstallFilialGetModel varInstalFilial = varInstalFilialList.FirstOrDefault(r => clsFunction.IsEqual(r.Filial, varclsFilialOpen.Filial));
                    if (varInstalFilial == null)
                        await _clsDataFilialOpen.funcDeleteAsync(varclsFilialOpen);
                }

            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e));
            }

            return varclsReturnFunc;
        }

        #endregion

    }

    /// <summary>
    /// One response item: a filial identifier and its IsOpen flag as text.
    /// </summary>
    public class InstallFilialGetModel
    {
        public string Filial { get; set; }
        public string IsOpen { get; set; }
    }

    /// <summary>
    /// Request body: the installation id and the filiais being reported.
    /// </summary>
    public class InstallFilialPostModel
    {
        public string InsId { get; set; }
        public List<InstallFilialPostFilialModel> FilialList = new List<InstallFilialPostFilialModel>();
    }

    /// <summary>
    /// One filial in the request: Filial carries the CNPJ, and State carries the Estado value.
    /// </summary>
    public class InstallFilialPostFilialModel
    {
        public string Filial { get; set; }
        public string Nome { get; set; }
        public string State { get; set; }
    }

}
