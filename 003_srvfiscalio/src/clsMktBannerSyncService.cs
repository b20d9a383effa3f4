/*
 * Keeps the local marketing banner table in step with the server. funcSyncAsync reads InstallId
 * and ContactId from configuration, pushes pending banner events, then posts each local banner id
 * with its pointer. It applies the returned upserts through funcSaveSrvItemAsync and the returned
 * delete ids through funcDeleteLocalBannerAsync, and finally re-evaluates mbIsLocked for every
 * local banner. funcSyncByIdAsync is a single-banner path: it fetches one banner with
 * funcGetByIdAsync and stores it the same way. Saving maps the server model to a MktBanner, stores
 * the decompressed image and button icon as doc_binary entries named after the banner id, keeps
 * local display and statistics fields, and re-evaluates the lock flag. Each public method catches
 * exceptions and reports them through a clsReturn instead of throwing.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// The HTTP helpers funcApiGetAsync, funcApiPostAsync and funcGetResponseContentAsync used
    /// below come from clsFiscalApi. This class holds only the helper objects declared below and
    /// keeps no sync state between calls.
    /// </summary>
    public class clsMktBannerSyncService : clsFiscalApi
    {
        /// <summary>
        /// Each instance creates its own helpers: configuration, banner rows and events, binary
        /// documents for images and icons, and the metric service that supplies the paid plans
        /// string used for lock evaluation.
        /// </summary>
        private clsDataConfig _clsDataConfig = new clsDataConfig();
        private clsDataMktBanner _clsDataMktBanner = new clsDataMktBanner();
        private clsDataDocBinary _clsDataDocBinary = new clsDataDocBinary();
        private clsMetricService _clsMetricService = new clsMetricService();

        /// <summary>
        /// Relative route for every call here. Doc names are built as prefix plus lower-cased
        /// banner id plus .img, so banner AbC1 gets mktbanner-abc1.img for its image and
        /// mktbanner-btnicon-abc1.img for its button icon.
        /// </summary>
        private const string consApiService = "v1/marketbanner";
        private const string consImageDocPrefix = "mktbanner-";
        private const string consButtonIconDocPrefix = "mktbanner-btnicon-";

        //---------------------------------------------------------------------
        //Sincroniza os banners locais com o servidor.
        //Envia os eventos pendentes, depois os mktBannerIds + mktpointer locais,
        //recebe upsert[] e deleteIds[] e regrava local.
        //Ultimo passo: reavalia mbIsLocked para todos os banners locais conforme o
        //estado atualizado dos planos.
        //---------------------------------------------------------------------
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //ler configuração (InstallId + ContactId)
                Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);

                // Both ids are path segments of the events and sync routes. If either is empty,
                // the sync ends as a success with nothing done and no Object value.
                if (clsFunction.IsEmpty(varclsConfig.InstallId))
                {
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(varclsConfig.ContactId))
                {
                    return varclsReturnFunc;
                }

                //push eventos pendentes
                clsReturn varReturnPush = await funcPushEventsAsync(varclsConfig.InstallId, varclsConfig.ContactId);
                // Events go out before the banner exchange. If the push fails, no banner is
                // requested or changed, the push error is returned, and the events stay pending
                // for the next run.
                if (varReturnPush.HasError)
                {
                    return varReturnPush;
                }

                //ler banners locais
                List<MktBanner> varLocalList = await _clsDataMktBanner.funcGetListAsync();
                // A null list is treated as no local banners, so the request still goes out with
                // an empty localBanners array.
                if (varLocalList == null)
                {
                    varLocalList = new List<MktBanner>();
                }

                //montar request com mktBannerIds + mktpointer
                SrvMktBannerSyncRequestModel varRequest = new SrvMktBannerSyncRequestModel();
                varRequest.localBanners = new List<SrvMktBannerLocalSyncModel>();

                foreach (MktBanner varLocal in varLocalList)
                {
                    // Rows without a banner id are left out of the request. mbPointer is stored as
                    // text and is converted to long here, matching the mktpointer.ToString() done
                    // in funcMapToLocal.
                    if ((varLocal != null) && (!clsFunction.IsEmpty(varLocal.mbBannerId)))
                    {
                        SrvMktBannerLocalSyncModel varModel = new SrvMktBannerLocalSyncModel();
                        varModel.mktBannerId = varLocal.mbBannerId;
                        varModel.mktpointer = clsFunction.funcConvStrToLong(varLocal.mbPointer);
                        varRequest.localBanners.Add(varModel);
                    }
                }

                //chamar rota POST /{inscricao}/{contato}/sync
                varclsReturnFunc = await funcPostSyncAsync(varclsConfig.InstallId, varclsConfig.ContactId, varRequest);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // On success, funcPostSyncAsync stores a non-null response model under Object and
                // substitutes empty lists for an empty or JSON-null body. The null checks below
                // also cover lists that are absent from a parsed body.
                SrvMktBannerSyncResponseModel varSyncResult = varclsReturnFunc.GetObject<SrvMktBannerSyncResponseModel>("Object");

                //aplicar upserts
                List<SrvMktBannerModel> varUpsert = varSyncResult?.upsert;
                if (varUpsert == null)
                {
                    varUpsert = new List<SrvMktBannerModel>();
                }

                // Each upsert is forced (pForceUpdate true), so an existing row is rewritten
                // without the pointer or equality check. An item flagged deleted is removed
                // instead. Any exception from one item stops the loop and lands in the catch.
                foreach (SrvMktBannerModel varItem in varUpsert)
                {
                    if ((varItem != null) && (!clsFunction.IsEmpty(varItem.mktBannerId)))
                    {
                        await funcSaveSrvItemAsync(varItem, true);
                    }
                }

                //aplicar deleteIds
                List<string> varDeleteIds = varSyncResult?.deleteIds;
                if (varDeleteIds == null)
                {
                    varDeleteIds = new List<string>();
                }

                // Ids are trimmed and collected case-insensitively, so " AB " and "ab" collapse
                // into the single entry AB, and the local lookup receives each distinct id once.
                HashSet<string> varDeleteIdSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string varId in varDeleteIds)
                {
                    if (!clsFunction.IsEmpty(varId))
                    {
                        varDeleteIdSet.Add(varId.Trim());
                    }
                }

                if (varDeleteIdSet.Count > 0)
                {
                    // Only ids that still exist locally come back. funcDeleteLocalBannerAsync then
                    // skips permanent banners and popup targets, so those survive a server delete.
                    List<MktBanner> varEmptyLocalList = await _clsDataMktBanner.funcGetItemsByBannerIdsAsync(varDeleteIdSet);

                    foreach (MktBanner varLocal in varEmptyLocalList)
                    {
                        if ((varLocal != null) && (!clsFunction.IsEmpty(varLocal.mbBannerId)))
                        {
                            await funcDeleteLocalBannerAsync(varLocal);
                        }
                    }
                }
                //reavaliar mbIsLocked para TODOS os banners locais
                clsReturn varReturnReevaluate = await funcReevaluateLocalMktIsLockedAsync();
                if (varReturnReevaluate.HasError)
                {
                    return varReturnReevaluate;
                }
            }
            catch (Exception varEx)
            {
                // Any exception, including one from a single upsert or delete, ends the sync here.
                // The remaining steps, including the lock re-evaluation, are skipped until the
                // next run.
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        //---------------------------------------------------------------------
        //Reavalia MktIsLocked de todos os banners da base local.
        //Carrega string de planos pagos UMA VEZ e injeta em cada banner a partir
        //da lista carregada (sem N+1).
        //---------------------------------------------------------------------
        private async Task<clsReturn> funcReevaluateLocalMktIsLockedAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                List<MktBanner> varLocalList = await _clsDataMktBanner.funcGetListAsync();
                if (varLocalList == null) { varLocalList = new List<MktBanner>(); }
                // An empty table returns before the server date sync and the paid plans lookup.
                if (varLocalList.Count == 0) { return varclsReturnFunc; }

                // The server date is refreshed before it is read. The date and the paid plans
                // string are fetched once and shared by every banner in the loop.
                await clsSrvGeral.funcSyncServerDateAsync();
                DateTime varRefDate = await clsSrvGeral.funcGetServerDateTimeAsync();
                string varPayedPlans = await _clsMetricService.funcGetPayedPlansAsync();

                foreach (MktBanner varBanner in varLocalList)
                {
                    if (varBanner != null)
                    {
                        await _clsDataMktBanner.funcEvaluateMktIsLockedAsync(varBanner, varPayedPlans, varRefDate);
                    }
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }
            return varclsReturnFunc;
        }
        //---------------------------------------------------------------------
        //Busca um banner especifico no servidor pelo bannerid.
        //Rota: GET v1/marketbanner/{bannerid}
        //Retorna { NOTFOUND: 1 } caso servidor nao tenha o registro (404).
        //---------------------------------------------------------------------
        public async Task<clsReturn> funcGetByIdAsync(string pBannerId)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // An empty id returns a clsReturn with no error and no Object, which
                // funcSyncByIdAsync treats as nothing to save.
                if (clsFunction.IsEmpty(pBannerId))
                {
                    return varclsReturnFunc;
                }

                string varUrl = consApiService + "/" + pBannerId;
                varclsReturnFunc = await funcApiGetAsync(varUrl);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //404: banner nao existe no servidor
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                {
                    return varclsReturnFunc;
                }

                HttpResponseMessage varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                string varContent = await funcGetResponseContentAsync(varResponse, true);

                // A blank body, a null parse or a parsed model without mktBannerId all end without
                // an Object. Only a model with an id replaces any Object value already present.
                if (clsFunction.IsEmpty(varContent))
                {
                    return varclsReturnFunc;
                }

                SrvMktBannerModel varItem = JsonConvert.DeserializeObject<SrvMktBannerModel>(varContent);

                if (varItem == null)
                {
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(varItem.mktBannerId))
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ClearValues("Object");
                varclsReturnFunc.AddValue(new clsValue("Object", varItem));
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        //---------------------------------------------------------------------
        //Busca banner no servidor pelo bannerid e regrava local.
        //Se 404: nao toca no local (n remove banner local existente).
        //---------------------------------------------------------------------
        public async Task<clsReturn> funcSyncByIdAsync(string pBannerId)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // funcGetByIdAsync adds no Object on NOTFOUND or on an unusable body. In those
                // cases varItem is null and any existing local row is left as it is.
                varclsReturnFunc = await funcGetByIdAsync(pBannerId);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                SrvMktBannerModel varItem = varclsReturnFunc.GetObject<SrvMktBannerModel>("Object");

                if (varItem == null)
                {
                    return varclsReturnFunc;
                }

                // Saving is forced, so an existing row is rewritten. A server item flagged deleted
                // yields null here, unless the banner is a linked popup target, in which case the
                // kept local row is returned.
                MktBanner varLocal = await funcSaveSrvItemAsync(varItem, true);

                if (varLocal == null)
                {
                    return varclsReturnFunc;
                }

                // On success, Object changes from the server model to the stored local row, as
                // re-read after lock evaluation.
                varclsReturnFunc.ClearValues("Object");
                varclsReturnFunc.AddValue(new clsValue("Object", varLocal));
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        //---------------------------------------------------------------------
        //Envia o array de ids e pontadores locais para o servidor consultar.
        //Rota: POST v1/marketbanner/{inscricao}/{contato}/sync
        //---------------------------------------------------------------------
        private async Task<clsReturn> funcPostSyncAsync(string pInsId, string pCntId, SrvMktBannerSyncRequestModel pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The install and contact ids are path segments, e.g. v1/marketbanner/I1/C9/sync.
                string varUrl = consApiService + "/" + pInsId + "/" + pCntId + "/sync";
                varclsReturnFunc = await funcApiPostAsync(varUrl, pRequest);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                HttpResponseMessage varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                string varContent = await funcGetResponseContentAsync(varResponse, true);

                // An empty body yields an empty response model rather than an error. The caller
                // then applies no upserts or deletes but still re-evaluates locks.
                if (clsFunction.IsEmpty(varContent))
                {
                    SrvMktBannerSyncResponseModel varEmpty = new SrvMktBannerSyncResponseModel();
                    varEmpty.upsert = new List<SrvMktBannerModel>();
                    varEmpty.deleteIds = new List<string>();
                    varclsReturnFunc.AddValue(new clsValue("Object", varEmpty));
                    return varclsReturnFunc;
                }

                // A JSON null body also becomes an empty model below. A malformed body makes
                // Newtonsoft throw, and the exception is returned in the catch.
                SrvMktBannerSyncResponseModel varSyncResult = JsonConvert.DeserializeObject<SrvMktBannerSyncResponseModel>(varContent);

                if (varSyncResult == null)
                {
                    varSyncResult = new SrvMktBannerSyncResponseModel();
                    varSyncResult.upsert = new List<SrvMktBannerModel>();
                    varSyncResult.deleteIds = new List<string>();
                }

                varclsReturnFunc.ClearValues("Object");
                varclsReturnFunc.AddValue(new clsValue("Object", varSyncResult));
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        //---------------------------------------------------------------------
        //Envia a lista pendente de eventos para o servidor.
        //Rota: POST v1/marketbanner/{inscricao}/{contato}/events
        //---------------------------------------------------------------------
        private async Task<clsReturn> funcPushEventsAsync(string pInsId, string pCntId)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                List<MktBannerEvent> varPendingList = await _clsDataMktBanner.funcGetPendingEventSyncListAsync();
                if (varPendingList == null) { varPendingList = new List<MktBannerEvent>(); }

                // With nothing pending, the method returns success without making a request.
                if (varPendingList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                List<SrvMktBannerEventModel> varEventList = new List<SrvMktBannerEventModel>();

                foreach (MktBannerEvent varItem in varPendingList)
                {
                    // Events lacking an id or a banner id are not sent. Only sent events are
                    // marked later, so these stay pending.
                    if ((varItem != null) && (!clsFunction.IsEmpty(varItem.mbeId)) && (!clsFunction.IsEmpty(varItem.mbeBannerId)))
                    {
                        SrvMktBannerEventModel varEvent = new SrvMktBannerEventModel();
                        varEvent.EventId = varItem.mbeId;
                        varEvent.mktBannerId = varItem.mbeBannerId;
                        varEvent.EventType = varItem.mbeEventType;
                        varEvent.EventDateTime = varItem.mbeDateTime;
                        varEventList.Add(varEvent);
                    }
                }

                // If every pending row was filtered out, no request is made.
                if (varEventList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcPostEventsAsync(pInsId, pCntId, varEventList);

                // On a failed post nothing is marked, so the whole batch is sent again on the next
                // sync.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //marca todos como enviados
                foreach (SrvMktBannerEventModel varItem in varEventList)
                {
                    if ((varItem != null) && (!clsFunction.IsEmpty(varItem.EventId)))
                    {
                        // Each sent event is matched back to its pending row by id. An exception
                        // partway through leaves the remaining rows pending, so they can be sent
                        // again.
                        MktBannerEvent varRow = varPendingList
                            .FirstOrDefault(EventParam => clsFunction.IsEqual(EventParam?.mbeId, varItem.EventId, true));

                        if (varRow != null)
                        {
                            await _clsDataMktBanner.funcMarkEventSentAsync(varRow);
                        }
                    }
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        //---------------------------------------------------------------------
        private async Task<clsReturn> funcPostEventsAsync(string pInsId, string pCntId, List<SrvMktBannerEventModel> pEventList)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The event list is posted as-is. The caller inspects only HasError on the result.
                string varUrl = consApiService + "/" + pInsId + "/" + pCntId + "/events";
                varclsReturnFunc = await funcApiPostAsync(varUrl, pEventList);
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        //---------------------------------------------------------------------
        private MktBanner funcMapToLocal(SrvMktBannerModel pItem)
        {
            // Builds a new MktBanner from the server model. The image and icon doc names start
            // empty and are filled by funcSaveImageAsync and funcSaveButtonIconAsync. Local
            // display and statistics fields are left for funcPreserveLocalState to copy from an
            // existing row.
            MktBanner varLocal = new MktBanner();
            varLocal.mbBannerId = pItem.mktBannerId;
            varLocal.mbLocal = pItem.Local;
            varLocal.mbTitle = pItem.Title;
            varLocal.mbImageDocName = string.Empty;
            varLocal.mbRedirectLink = pItem.RedirectLink;
            varLocal.mbMessage = pItem.Message;
            varLocal.mbButtonText = pItem.ButtonText;
            varLocal.mbButtonIcon = string.Empty;
            varLocal.mbButtonColor = pItem.mktbtcolor;
            varLocal.mbBannerColor = pItem.mktbannercolor;
            varLocal.mbActionType = clsMktBannerMetadata.funcNormalizeActionType(pItem.ActionType);
            varLocal.mbFeatureAction = pItem.feataction;
            varLocal.mbPopupBannerId = pItem.popupBannerId;
            // Numeric server fields are stored as text via ToString. mbPointer is converted back
            // to long for the sync request and for the pointer comparison on save.
            varLocal.mbPointer = pItem.mktpointer.ToString();
            varLocal.mbFeatExclude = pItem.FeatExclude;
            varLocal.mbFeatExcludeAll = clsMktBannerMetadata.funcFormatFeatExcludeAll(pItem.mktfeatexcludeall);
            varLocal.mbPlanExt = pItem.mktPlanExt;
            varLocal.mbStartDate = pItem.mktStartDate;
            varLocal.mbEndDate = pItem.mktEndDate;
            varLocal.mbFirstAppear = pItem.mktfirstappear.ToString();
            varLocal.mbNextAppear = pItem.mktnextappear.ToString();
            varLocal.mbHideAppear = pItem.mkthideappear.ToString();
            varLocal.mbMaxDisplays = pItem.mktmaxdisplays.ToString();
            varLocal.mbAfterLeadDeal = pItem.mktafterleaddeal.ToString();
            varLocal.mbAfterLastBanner = pItem.mktafterlastbanner.ToString();
            varLocal.mbSqlFilterData = pItem.mktsqlfilterdata;
            varLocal.mbSqlFilterDataGtZero = clsMktBannerMetadata.funcFormatSqlFilterDataGtZero(pItem.mktsqlfilterdatagtzero);
            varLocal.mbMeasureExtId = pItem.mktmeasureextid;
            varLocal.mbMeasureUsagePct = clsMktBannerMetadata.funcFormatMeasureUsagePct(pItem.mktmeasureusagepct);
            // Only an explicit false gives N; true and null both give Y.
            varLocal.mbShowReminder = pItem.mktshowreminder.GetValueOrDefault() == false && pItem.mktshowreminder.HasValue
                ? "N"
                : "Y";
            varLocal.mbPermanent = clsMktBannerMetadata.funcFormatPermanentFlag(pItem.mktpermanent);

            return varLocal;
        }
        //---------------------------------------------------------------------
        //Regra do pointer ao vir do servidor: srv maior que local -> salva.
        //---------------------------------------------------------------------
        private async Task<MktBanner> funcSaveSrvItemAsync(SrvMktBannerModel pItem, bool pForceUpdate = false)
        {
            // Returns null for a null item or one without an id, so callers can pass raw server
            // items.
            if (pItem == null)
            {
                return null;
            }

            if (clsFunction.IsEmpty(pItem.mktBannerId))
            {
                return null;
            }

            //deleted = true: apaga local (exceto se for alvo de popup de outro banner)
            if (pItem.deleted)
            {
                // A server delete is skipped for a banner that another banner points to as its
                // popup, and that existing row is returned. Otherwise funcDeleteLocalBannerAsync
                // runs, which may still keep a permanent banner, and null is returned either way.
                MktBanner varExistingDelete = await _clsDataMktBanner.funcGetItemByBannerIdAsync(pItem.mktBannerId);
                if (varExistingDelete != null)
                {
                    bool varIsLinkedTargetDel = await funcIsLinkedPopupTargetAsync(pItem.mktBannerId);
                    if (varIsLinkedTargetDel)
                    {
                        return varExistingDelete;
                    }

                    await funcDeleteLocalBannerAsync(varExistingDelete);
                }

                return null;
            }

            MktBanner varLocalItem = funcMapToLocal(pItem);
            MktBanner varExisting = await _clsDataMktBanner.funcGetItemByBannerIdAsync(varLocalItem.mbBannerId);

            // Images are stored before the row is written, so varLocalItem already carries the new
            // doc names. When the server sends no image or icon, the existing doc is deleted and
            // the name cleared.
            await funcSaveImageAsync(pItem, varLocalItem, varExisting);
            await funcSaveButtonIconAsync(pItem, varLocalItem, varExisting);

            bool varWasSaved = false;

            if (varExisting == null)
            {
                await _clsDataMktBanner.funcInsertAsync(varLocalItem);
                varWasSaved = true;
            }
            else
            {
                //preserva o estado local do registro existente (antes do update)
                funcPreserveLocalState(varExisting, varLocalItem, pItem);

                // With pForceUpdate false, an update needs a higher server pointer or, failing
                // that, any difference found by funcIsEqual. For example, stored 5 and incoming 7
                // updates at once, while 7 and 7 updates only if some field differs.
                bool varShouldUpdate = pForceUpdate;

                if (!varShouldUpdate)
                {
                    long varExistingPointer = clsFunction.funcConvStrToLong(varExisting.mbPointer);
                    long varNewPointer = clsFunction.funcConvStrToLong(varLocalItem.mbPointer);

                    if (varExistingPointer < varNewPointer)
                    {
                        varShouldUpdate = true;
                    }
                }

                if (!varShouldUpdate)
                {
                    // The comparison sees the local fields just copied by funcPreserveLocalState,
                    // so only server-side or doc name changes can make the rows differ.
                    if (!((clsAbsDataAccess<MktBanner>)_clsDataMktBanner).funcIsEqual(varExisting, varLocalItem))
                    {
                        varShouldUpdate = true;
                    }
                }

                if (varShouldUpdate)
                {
                    await _clsDataMktBanner.funcUpdateAsync(varLocalItem);
                    varWasSaved = true;
                }
            }

            //reavalia MktIsLocked como parte integrada do save:
            //garante que o mbIsLocked local fique coerente com o estado dos planos no momento da gravacao
            MktBanner varAfterSave = await _clsDataMktBanner.funcGetItemByBannerIdAsync(varLocalItem.mbBannerId);

            // Lock evaluation runs only when a row was inserted or updated. The row is read again
            // afterwards, so the returned banner comes from the store after evaluation. If nothing
            // was saved, the current stored row is returned.
            if ((varAfterSave != null) && (varWasSaved))
            {
                await funcEvaluateBannerMktIsLockedAsync(varAfterSave);
                varAfterSave = await _clsDataMktBanner.funcGetItemByBannerIdAsync(varLocalItem.mbBannerId);
            }

            return varAfterSave;
        }
        //---------------------------------------------------------------------
        //Avalia mbIsLocked de um banner especifico usando o estado atual dos planos pagos.
        //Util apos save para manter coerencia imediata de bloqueio/desbloqueio.
        //---------------------------------------------------------------------
        private async Task funcEvaluateBannerMktIsLockedAsync(MktBanner pBanner)
        {
            if (pBanner == null)
            {
                return;
            }
            // Unlike the bulk re-evaluation, this reads the server date without syncing it first.
            // The date and paid plans are fetched on every call, once per saved banner.
            DateTime varRefDate = await clsSrvGeral.funcGetServerDateTimeAsync();
            string varPayedPlans = await _clsMetricService.funcGetPayedPlansAsync();

            await _clsDataMktBanner.funcEvaluateMktIsLockedAsync(pBanner, varPayedPlans, varRefDate);
        }
        //---------------------------------------------------------------------
        private async Task<bool> funcIsLinkedPopupTargetAsync(string pBannerId)
        {
            if (clsFunction.IsEmpty(pBannerId))
            {
                return false;
            }

            // A banner counts as a linked popup target when funcGetReferencingBannersAsync returns
            // any banner for its id. A null list counts as none.
            List<MktBanner> varList = await _clsDataMktBanner.funcGetReferencingBannersAsync(pBannerId);
            if (varList == null)
            {
                return false;
            }

            return (varList.Count > 0);
        }
        //---------------------------------------------------------------------
        //Remove registro + imagens fisicas locais.
        //Banners permanentes e alvos de popup sao ignorados (proteção local).
        //---------------------------------------------------------------------
        private async Task funcDeleteLocalBannerAsync(MktBanner pBanner)
        {
            if (pBanner == null)
            {
                return;
            }

            // Permanent banners and popup targets are left untouched, including their image and
            // icon docs.
            if (clsMktBannerMetadata.funcIsPermanent(pBanner))
            {
                return;
            }

            bool varIsLinkedTarget = await funcIsLinkedPopupTargetAsync(pBanner.mbBannerId);
            if (varIsLinkedTarget)
            {
                return;
            }

            // Binary docs are removed before the row, and only when the row names them.
            if (!clsFunction.IsEmpty(pBanner.mbImageDocName))
            {
                await _clsDataDocBinary.funcDeleteAsync(pBanner.mbImageDocName);
            }

            if (!clsFunction.IsEmpty(pBanner.mbButtonIcon))
            {
                await _clsDataDocBinary.funcDeleteAsync(pBanner.mbButtonIcon);
            }

            await _clsDataMktBanner.funcDeleteAsync(pBanner);
        }
        //---------------------------------------------------------------------
        //Pega o campo GZipButtonIcon (string compactada enviada pelo server),
        //descomprime pra bytes, grava em doc_binary local com nome gerado a partir do mktBannerId.
        //Se vazio no server: limpa o doc local existente.
        //---------------------------------------------------------------------
        private async Task funcSaveButtonIconAsync(SrvMktBannerModel pItem, MktBanner pLocal, MktBanner pExisting)
        {
            // The icon doc name comes from the banner id, not from any existing row, so a re-save
            // overwrites the same doc.
            string varDocName = funcGetButtonIconDocName(pItem.mktBannerId);

            // No icon from the server clears the name and deletes the doc that the existing row
            // named.
            if (clsFunction.IsEmpty(pItem.GZipButtonIcon))
            {
                pLocal.mbButtonIcon = string.Empty;

                if ((pExisting != null) && (!clsFunction.IsEmpty(pExisting.mbButtonIcon)))
                {
                    await _clsDataDocBinary.funcDeleteAsync(pExisting.mbButtonIcon);
                }

                return;
            }

            // If decompression yields null or no bytes, mbButtonIcon stays empty.
            // funcPreserveLocalState later restores the existing row's name, since the server did
            // send an icon.
            byte[] varBytes = clsCompress.funcUnzipStringToBytes(pItem.GZipButtonIcon);

            if (varBytes == null)
            {
                return;
            }

            if (varBytes.Length == 0)
            {
                return;
            }

            // The bytes are wrapped in a stream for funcPutAsync, and the doc name is set only
            // after the put returns.
            using (MemoryStream varStream = new MemoryStream(varBytes))
            {
                await _clsDataDocBinary.funcPutAsync(varDocName, varStream);
            }

            pLocal.mbButtonIcon = varDocName;
        }
        //---------------------------------------------------------------------
        private async Task funcSaveImageAsync(SrvMktBannerModel pItem, MktBanner pLocal, MktBanner pExisting)
        {
            // Same flow as the button icon: no image from the server clears the name and deletes
            // the doc that the existing row named.
            if (clsFunction.IsEmpty(pItem.GZipImage))
            {
                pLocal.mbImageDocName = string.Empty;

                if ((pExisting != null) && (!clsFunction.IsEmpty(pExisting.mbImageDocName)))
                {
                    await _clsDataDocBinary.funcDeleteAsync(pExisting.mbImageDocName);
                }

                return;
            }

            string varDocName = funcGetImageDocName(pItem.mktBannerId);

            // A null or empty decompression result leaves mbImageDocName empty, for
            // funcPreserveLocalState to fill from the existing row.
            byte[] varBytes = clsCompress.funcUnzipStringToBytes(pItem.GZipImage);

            if (varBytes == null)
            {
                return;
            }

            if (varBytes.Length == 0)
            {
                return;
            }

            using (MemoryStream varStream = new MemoryStream(varBytes))
            {
                await _clsDataDocBinary.funcPutAsync(varDocName, varStream);
            }

            pLocal.mbImageDocName = varDocName;
        }
        //---------------------------------------------------------------------
        private string funcGetButtonIconDocName(string pBannerId)
        {
            // An empty id gives an empty name rather than a bare prefix, so no doc is written
            // under the prefix alone.
            if (clsFunction.IsEmpty(pBannerId))
            {
                return string.Empty;
            }

            return consButtonIconDocPrefix + pBannerId.ToLower() + ".img";
        }
        //---------------------------------------------------------------------
        private string funcGetImageDocName(string pBannerId)
        {
            if (clsFunction.IsEmpty(pBannerId))
            {
                return string.Empty;
            }

            return consImageDocPrefix + pBannerId.ToLower() + ".img";
        }
        //---------------------------------------------------------------------
        //Preserva nomes de docs e estado local (exibicao/estatisticas) do registro existente.
        //---------------------------------------------------------------------
        private void funcPreserveLocalState(MktBanner pExisting, MktBanner pNew, SrvMktBannerModel pItem)
        {
            //se servidor enviou imagem mas ela nao foi gravada, preserva o nome do doc existente
            bool varServerHasNoImage = (pItem != null) && (clsFunction.IsEmpty(pItem.GZipImage));
            // Each flag is true only when the server sent no data for that asset. That is the case
            // where funcSaveImageAsync or funcSaveButtonIconAsync has already cleared the name on
            // purpose, so it must not be restored.
            bool varServerHasNoButtonIcon = (pItem != null) && (clsFunction.IsEmpty(pItem.GZipButtonIcon));

            // The existing name is restored only when three things hold: the server sent data, the
            // new name is still empty because storing the bytes did not happen, and the old row
            // has a name. For example, an undecodable image keeps mktbanner-abc1.img.
            if ((!varServerHasNoImage) && (clsFunction.IsEmpty(pNew.mbImageDocName)) && (!clsFunction.IsEmpty(pExisting.mbImageDocName)))
            {
                pNew.mbImageDocName = pExisting.mbImageDocName;
            }

            if ((!varServerHasNoButtonIcon) && (clsFunction.IsEmpty(pNew.mbButtonIcon)) && (!clsFunction.IsEmpty(pExisting.mbButtonIcon)))
            {
                pNew.mbButtonIcon = pExisting.mbButtonIcon;
            }

            //preserva estado local (nao vem do servidor)
            pNew.mbLastShow = pExisting.mbLastShow;
            // Together with mbLastShow, the next show and the open, action, close and lead deal
            // counters, plus their sent counterparts, are copied from the existing row.
            // funcMapToLocal never sets them, so an update would otherwise overwrite them with the
            // new object's defaults.
            pNew.mbNextShow = pExisting.mbNextShow;
            pNew.mbStatOpen = pExisting.mbStatOpen;
            pNew.mbStatAction = pExisting.mbStatAction;
            pNew.mbStatClose = pExisting.mbStatClose;
            pNew.mbStatLeadDeal = pExisting.mbStatLeadDeal;
            pNew.mbStatSentOpen = pExisting.mbStatSentOpen;
            pNew.mbStatSentAction = pExisting.mbStatSentAction;
            pNew.mbStatSentClose = pExisting.mbStatSentClose;
            pNew.mbStatSentLeadDeal = pExisting.mbStatSentLeadDeal;
        }
    }
}
