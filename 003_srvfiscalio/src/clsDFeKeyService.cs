/*
 * Sends DFe key requests to the remote fiscal API and stores the documents and events it returns
 * against local batches. Result pages arrive in one of two ways: by batch, paging on the batch's
 * last NSU, or from a named queue. Each page goes through funcSaveDataListAsync, which first
 * fetches XML and events for all items concurrently, then saves each item in turn, recomputes each
 * touched batch's percentage and posts the finished task ids back as received. Errors are gathered
 * in clsReturn objects, and every public method catches exceptions into its return as a 9999
 * message. The batch data-access and service fields are shared by all methods of an instance.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
  /// <summary>
  /// HTTP calls and response reading come from clsFiscalApi. Each raw response travels inside the
  /// returned clsReturn under the key "HttpResponse", and the response-reading methods here take it
  /// from there.
  /// </summary>
  public class clsDFeKeyService : clsFiscalApi
  {
    /// <summary>
    /// Batch-head data access, used to look batches up by GUID (when saving items) or by id (when
    /// re-reading a batch between pages).
    /// </summary>
    private data.fiscal.io.clsDataBatchHead varclsDataBatch = new data.fiscal.io.clsDataBatchHead();
    /// <summary>
    /// Batch-item data access, used to read a batch's items and to write status, task id, message
    /// and rescan flag back to them.
    /// </summary>
    private data.fiscal.io.clsDataBatchItem varclsDataItem = new data.fiscal.io.clsDataBatchItem();
    /// <summary>
    /// Recomputes a batch's completion percentage after its items change, and plans task requests
    /// during recovery.
    /// </summary>
    private clsBatchService varclsBatchService = new clsBatchService();
    /// <summary>
    /// Synchronises balances after a successful list or done post when the caller asks for it.
    /// </summary>
    private clsBalanceService varclsBalanceService = new clsBalanceService();

    /// <summary>
    /// Base route for the batch-page and queue GET requests; the POST methods use their own literal
    /// paths under the same prefix.
    /// </summary>
    private const string consApiService = "v1/dfekey";
    public event EventDFeKeyHandler EventDFeKeyService;
    /// <summary>
    /// Raised by funcSaveDataItemAsync once per item, after that item's status has been written.
    /// </summary>
    protected virtual void OnEventTabManager(EventDFeKeyEventArgs e)
    {
      // Copying the delegate to a local first means an unsubscribe between the null check and the
      // call cannot leave a null handler to invoke.
      EventDFeKeyHandler EventRedirect = EventDFeKeyService;
      if (EventRedirect != null)
      {
        EventRedirect(this, e);
      }
    }

    //********************************************
    // Funções gerais 
    //********************************************

    // Função para recuperar lotes atrasados
    public async Task<clsReturn> funcRecoveryAsync()
    {
      // Re-plans items of open batches that are still planned or ended in error, so their tasks
      // can be requested again.
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        data.fiscal.io.Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync();

        clsBatchService varclsBatchService = new clsBatchService();
        clsDataBatchHead varclsDataBatch = new data.fiscal.io.clsDataBatchHead();
        List<BatchHead> varBatchListToPost = new List<BatchHead>();

        // Only batches still open for the Fiscal API server are looked at; finished batches are
        // never revisited here.
        List<BatchHead> varBatchList = await varclsDataBatch.funcGetListOpenAsync(data.fiscal.io.clsDataBatchHead.enApiServer.Fiscal);        
        for (int varIndex = 0; varIndex < varBatchList.Count; varIndex++)
        {
          BatchHead varclsBatch = varBatchList[varIndex];
          List<BatchItem> varclsList = await varclsDataItem.funcGetListByBatchAsync(varclsBatch.BthId);
          List<BatchItem> varclsProcList = new List<BatchItem>();
          decimal varNumPerc = clsFunction.funcConvStrToDec(varclsBatch.BthPerc);

          foreach (BatchItem varclsItem in varclsList)
          {
            bool varIsToProc = false;

            // The chain checks planned first, then error, then finished. An item in any other
            // state keeps varIsToProc false and is left unchanged.
            if (varclsItem.IsPlan())
            {
              varIsToProc = true;
            }
            else if (varclsItem.HasError())
            {
              varIsToProc = true;
            }
            else if (varclsItem.IsFinished())
            {
              varIsToProc = false;
            }

            if (varIsToProc)
            {
              // Errored items get the rescan flag before being reset to PLANNED; items that were
              // already planned keep whatever flag they had.
              if (varclsItem.HasError())
              {
                varclsItem.BtiReScan = "X";
              }
              varclsItem.BtiStatus = "PLANNED";
              varclsProcList.Add(varclsItem);
            }
          }

          // A batch with nothing to re-plan is skipped entirely. Otherwise the items are written
          // first, then the batch percentage is recomputed, and only then is a task request
          // planned for just the re-planned items.
          if (varclsProcList.Count > 0)
          {
            await varclsDataItem.funcUpdateAsync(varclsProcList);
            varclsBatch = await varclsBatchService.funcDefinePercAsync(varclsBatch);
            varBatchListToPost.Add(varclsBatch);
            clsReturn varclsReturn = await varclsBatchService.funcPlanTaskRequestAsync(varclsBatch, varclsProcList);
            // A failing plan result is merged but does not stop the loop; only an exception ends
            // the remaining batches early.
            varclsReturnFunc.AddRange(varclsReturn);
          }
        }

      }
      catch (Exception E)
      {
        varclsReturnFunc.AddException(E);
      }
      return varclsReturnFunc;
    }

    //********************************************
    // Funções API
    //********************************************

    public async Task<clsReturn> funcPostListAsync(DFeKeyListModel pDFeKeyModel, bool pSyncBalance)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        string varApiUrlService = "v1/dfekey/list";
        // Retry loop: the post is repeated only when the error says the local data is out of sync
        // with the API, after the filial's web data has been resynchronised.
        bool varExitLoop = false;
        int varCounter = 0;

        while (!varExitLoop)
        {
          varCounter = varCounter + 1;
          varclsReturnFunc = await this.funcApiPostAsync(varApiUrlService, pDFeKeyModel);
          if (varclsReturnFunc.HasError)
          {
            if (varclsReturnFunc.funcIsNotSyncWithApi())
            {
              await clsSrvGeral.funcSyncWebDataAsync(pDFeKeyModel.BtdFilial, true);
              // Counter 1 and counter 2 retry, and counter 3 gives up, so at most three posts are
              // made. If all three fail, the third post's error is returned.
              if (varCounter <= 2)
              {
                continue;
              }
              else
              {
                varExitLoop = true;
                break;
              }
            }
          }
          // Success, or any error that is not the sync kind, ends the loop after the current post.
          varExitLoop = true;
          break;
        }
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        HttpResponseMessage varclsHttpMsg = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");
        String varJSonResult = await funcGetResponseContentAsync(varclsHttpMsg);

        // A body that does not parse as a list gives null. A non-empty unparsed body is then
        // reported as the error text itself.
        List<SrvDFeListItemGetModel> varClsObj = this.funcGetObject<List<SrvDFeListItemGetModel>>(varJSonResult);
        if (varClsObj != null)
        {
          // The save result replaces the post result from here on, so the HTTP response object is
          // no longer carried in the returned value.
          varclsReturnFunc = await funcSaveDataListAsync(varClsObj);
        }
        else if (!clsFunction.IsEmpty(varJSonResult))
        {
          varclsReturnFunc.AddError(varJSonResult, null);
        }
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        // Balances are synced only after the save produced no error. The sync result is not merged
        // into the return.
        if (pSyncBalance)
        {
          await varclsBalanceService.funcSyncAsync();
        }
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));        
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcPostDoneAsync(DFeKeyDoneModel pDFeKeyModel, bool pSyncBalance)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        // A null or empty key list returns an empty result without calling the API.
        if (pDFeKeyModel.DFeKeyList == null)
        {
          return varclsReturnFunc;
        }
        if (pDFeKeyModel.DFeKeyList.Count <= 0)
        {
          return varclsReturnFunc;
        }

        string varApiUrlService = "v1/dfekey/done";
        varclsReturnFunc = await funcApiPostAsync(varApiUrlService, pDFeKeyModel);
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        HttpResponseMessage varclsHttpMsg = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        // Reached only when the post reported no error.
        if (pSyncBalance)
        {
          await varclsBalanceService.funcSyncAsync();
        }
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcPostReceivedAsync(List<SrvDFeTaskReceivedModel> pTaskListModel)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        // funcSaveDataListAsync calls this with only the finished tasks of a page, so an empty
        // list is a normal case and makes no request.
        if (pTaskListModel == null)
        {
          return varclsReturnFunc;
        }
        if (pTaskListModel.Count <= 0)
        {
          return varclsReturnFunc;
        }

        string varApiUrlService = "v1/dfekey/received";
        varclsReturnFunc = await funcApiPostAsync(varApiUrlService, pTaskListModel);
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        HttpResponseMessage varclsHttpMsg = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcGetFromQueueAsync(String pRQueue)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        data.fiscal.io.Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync();
        bool varExitLoop = false;
        // Pages are pulled until about 1000 items have been saved. For example, pages of 300 leave
        // 700, 400, 100 and then -200, so the loop stops after the fourth page.
        int varTotalSize = 1000;
        while (!varExitLoop)
        {
          // Every page result is merged, so the loop's result keeps the messages of all pages
          // read.
          clsReturn varclsReturn = await funcGetApiQueueAsync(pRQueue);
          varclsReturnFunc.AddRange(varclsReturn);
          if (varclsReturnFunc.HasError)
          {
            varExitLoop = true;
            break;
          }
          // A page that found nothing to save returns before funcSaveDataListAsync runs, so only a
          // page that reached the save carries ActionDone.
          if (!varclsReturn.ActionDone)
          {
            varExitLoop = true;
            break;
          }

          // TotalList is added only when a non-empty page was saved without error. A count of zero
          // or less stops the loop.
          int varTotalList = clsFunction.funcConvStrToInt(varclsReturn.GetValue("TotalList"));
          if (varTotalList <= 0)
          {
            varExitLoop = true;
            break;
          }
          varTotalSize -= varTotalList;
          if (varTotalSize <= 0)
          {
            varExitLoop = true;
            break;
          }
        }
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcGetFromListAsync(BatchHead pclsBatch)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        // The budget is the batch's pending count. For example, BthPendt 120 with pages of 50, 50
        // and 20 leaves 70, 20 and then 0, which stops the loop.
        int varTotalSize = clsFunction.funcConvStrToInt(pclsBatch.BthPendt);
        bool varExitLoop = false;
        while (!varExitLoop)
        {
          // Each page is requested from the batch's stored last NSU. The batch is re-read at the
          // end of every round, so the next request uses whatever value storage holds by then.
          int varLstNsu = clsFunction.funcConvStrToInt(pclsBatch.BthLstNsu);
          clsReturn varclsReturn = await funcGetFromListAsync(pclsBatch, varLstNsu);
          // A page's result is merged only when it has errors, so the loop's result carries no
          // TotalList of the pages that went well (and ActionDone is never merged).
          if (varclsReturn.HasError)
          {
            varclsReturnFunc.AddRange(varclsReturn);
          }
          if (varclsReturnFunc.HasError)
          {
            varExitLoop = true;
            break;
          }

          // ActionDone is set by funcSaveDataListAsync, so an empty or unparsed page ends the
          // paging.
          if (!varclsReturn.ActionDone)
          {
            varExitLoop = true;
            break;
          }
          int varTotalList = clsFunction.funcConvStrToInt(varclsReturn.GetValue("TotalList"));
          if (varTotalList <= 0)
          {
            varExitLoop = true;
            break;
          }
          varTotalSize -= varTotalList;
          if (varTotalSize <= 0)
          {
            varExitLoop = true;
            break;
          }
          // Re-reading the batch picks up its stored state after this page's save. A batch now
          // finished stops paging even if budget remains.
          pclsBatch = await varclsDataBatch.funcGetItemByKeyAsync(pclsBatch.BthId);
          if (pclsBatch.IsFinished())
          {
            varExitLoop = true;
            break;
          }
        }
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    private async Task<clsReturn> funcGetFromListAsync(BatchHead pclsBatch, int pLstNsu)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        // The route is prefix/data/batch/{guid}/{last NSU}; for example, GUID G and NSU 15 give
        // "v1/dfekey/data/batch/G/15".
        String varApiUrlService = string.Format("{0}/data/batch/{1}/{2}", consApiService, pclsBatch.BthGuid, pLstNsu);
        // When the batch names a queue server, it is appended as one more path segment.
        if (!clsFunction.IsEmpty(pclsBatch.BtdQueSrv))
        {
          varApiUrlService = varApiUrlService + "/" + pclsBatch.BtdQueSrv;
        }

        varclsReturnFunc = await funcApiGetAsync(varApiUrlService);
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        HttpResponseMessage varclsHttpMsg = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
        String varJSonResult = await funcGetResponseContentAsync(varclsHttpMsg);
        // Malformed JSON gives null here, and the GET result is then returned unchanged with no
        // count.
        List<SrvDFeListItemGetModel> varclsObjList = this.funcGetObject<List<SrvDFeListItemGetModel>>(varJSonResult);
        if (varclsObjList == null)
        {
          return varclsReturnFunc;
        }
        if (varclsObjList.Count <= 0)
        {
          return varclsReturnFunc;
        }

        // The save result replaces the GET result, so the count below is attached to the save
        // outcome.
        varclsReturnFunc = await funcSaveDataListAsync(varclsObjList);
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        // The count is the number of items in this page. The caller subtracts it from its
        // remaining budget.
        String varTotalList = varclsObjList.Count.ToString();
        varclsReturnFunc.AddValue(new clsValue("TotalList", varTotalList));
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    private async Task<clsReturn> funcGetApiQueueAsync(String pQueueName)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        // The route is prefix/queue/{name}, with the queue name inserted as given.
        String varApiUrlService = string.Format("{0}/queue/{1}", consApiService, pQueueName);

        varclsReturnFunc = await funcApiGetAsync(varApiUrlService);
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }
        // A NOTFOUND message is returned as it stands, before any body is read, and carries no
        // TotalList.
        if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
        {
          return varclsReturnFunc;
        }

        HttpResponseMessage varclsHttpMsg = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
        String varJSonResult = await funcGetResponseContentAsync(varclsHttpMsg);
        // Unlike the batch-page path, this deserialises directly, so a malformed body throws and
        // is caught below as a 9999 message.
        List<SrvDFeListItemGetModel> varclsObjList = JsonConvert.DeserializeObject<List<SrvDFeListItemGetModel>>(varJSonResult);
        if (varclsObjList == null)
        {
          return varclsReturnFunc;
        }
        if (varclsObjList.Count <= 0)
        {
          return varclsReturnFunc;
        }

        varclsReturnFunc = await funcSaveDataListAsync(varclsObjList);
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        String varTotalList = varclsObjList.Count.ToString();
        varclsReturnFunc.AddValue(new clsValue("TotalList", varTotalList));
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcSaveDataListAsync(List<SrvDFeListItemGetModel> pObjList)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        // A null or empty list returns an empty result without ActionDone, which ends the caller's
        // paging loop.
        if (pObjList == null)
        {
          return varclsReturnFunc;
        }
        if (pObjList.Count <= 0)
        {
          return varclsReturnFunc;
        }

        data.fiscal.io.Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync();

        // Distinct batch GUIDs are collected up front, so each batch's percentage is recomputed
        // once at the end however many items it has.
        List<string> varBatchList = new List<string>();
        foreach (SrvDFeListItemGetModel varclsObj in pObjList)
        {
          if (!varBatchList.Contains(varclsObj.BtdGuid))
          {
            varBatchList.Add(varclsObj.BtdGuid);
          }
        }

        List<SrvDFeTaskReceivedModel> varReceivedList = new List<SrvDFeTaskReceivedModel>();

        // MODO PARALLEL 

        varclsReturnFunc = await funcGetXmlEvtLisAsync(varclsConfig, pObjList);
        // The fetch step returns the item list under "Object" with XML and events filled in. Its
        // error messages stay in varclsReturnFunc, and item errors below are added to them.
        List<SrvDFeListItemGetModel> varList = varclsReturnFunc.GetObject<List<SrvDFeListItemGetModel>>("Object");
        if (varList != null)
        {
          pObjList = varList;
        }

        foreach (SrvDFeListItemGetModel varclsItem in pObjList)
        {
          // Items are saved one after another in list order. Only failing item results are merged.
          clsReturn varclsReturn = await funcSaveDataItemAsync(varclsItem);
          if (varclsReturn.HasError)
          {
            varclsReturnFunc.AddRange(varclsReturn);
          }

          // funcSaveDataItemAsync writes the item's final status back into Status. Items it turned
          // into FINRESTR or FINERROR therefore also count as received, while an item left PLANNED
          // does not.
          if (clsFunction.funcGetValue(varclsItem.Status, "").StartsWith("FIN"))
          {
            SrvDFeTaskReceivedModel varclsTaskObj = new SrvDFeTaskReceivedModel();
            varclsTaskObj.BtdGuid = varclsItem.BtdGuid;
            varclsTaskObj.TaskId = varclsItem.TaskId;
            varReceivedList.Add(varclsTaskObj);
          }
        }

        // A GUID with no local batch is skipped. Percentages are computed only after all items of
        // the page are saved.
        foreach (String varBtdGuid in varBatchList)
        {
          data.fiscal.io.BatchHead varclsBatch = await varclsDataBatch.funcGetItemByGuidAsync(varBtdGuid);
          if (varclsBatch != null)
          {
            await varclsBatchService.funcDefinePercAsync(varclsBatch);
          }
        }

        // Received tasks are posted after the percentages are updated. A failure there is merged
        // but the page still counts as done.
        clsReturn varclsReturnPost = await funcPostReceivedAsync(varReceivedList);
        if (varclsReturnPost.HasError)
        {
          varclsReturnFunc.AddRange(varclsReturnPost);
        }

        // ActionDone is set even when messages were collected; the paging loops check HasError
        // before they look at it.
        varclsReturnFunc.ActionDone = true;
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcSaveDataItemAsync(SrvDFeListItemGetModel pclsObject)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      DFeData.clsDFeMessage varclsDFeMessage = new DFeData.clsDFeMessage();
      clsEventService varclsEventService = new clsEventService();
      try
      {
        // A missing object, batch or batch item returns an empty result without ActionDone, and
        // the item is not updated.
        if (pclsObject == null)
        {
          return varclsReturnFunc;
        }

        data.fiscal.io.BatchHead varclsBatch = await varclsDataBatch.funcGetItemByGuidAsync(pclsObject.BtdGuid);
        if (varclsBatch == null)
        {
          return varclsReturnFunc;
        }

        data.fiscal.io.BatchItem varclsDFeItem = await varclsDataItem.funcGetItemByKeyAsync(varclsBatch.BthId, pclsObject.DocKey);
        if (varclsDFeItem == null)
        {
          return varclsReturnFunc;
        }

        varclsDFeItem.BtiTaskId = pclsObject.TaskId;
        varclsDFeItem.BtiStatus = pclsObject.Status;
        varclsDFeItem.BtiMessage = pclsObject.Message;
        // The rescan flag is set only when the server status is PLANNED and is cleared for any
        // other status.
        varclsDFeItem.BtiReScan = clsFunction.IsEqual(pclsObject.Status, "PLANNED") ? "X" : String.Empty;

        // Both the XML save and the event save always run. Only the XML result counts for normal
        // batches, and only the event result counts for event-only batches.
        clsReturn varclsRetXml = await funcSaveXmlFileAsync(pclsObject, varclsBatch, varclsDFeItem);
        if (varclsBatch.IsOnlyEvt())
        {
          varclsRetXml.Clear();
        }
        else
        {
          varclsReturnFunc.AddRange(varclsRetXml);
        }

        clsReturn varclsRetEvt = await funcSaveEvtListAsync(varclsBatch, pclsObject);
        if (!varclsBatch.IsOnlyEvt())
        {
          varclsRetEvt.Clear();
        }
        else
        {
          varclsReturnFunc.AddRange(varclsRetEvt);
        }

        // A result classed as finishing takes priority and gives FINRESTR. Any other error gives
        // FINERROR. In both cases the status is replaced with the result's message.
        if (varclsDFeMessage.funcIsToFinish(varclsReturnFunc))
        {
          varclsDFeItem.BtiStatus = "FINRESTR";
          varclsDFeItem.BtiMessage = varclsReturnFunc.funcGetMessageResult();
        }
        else if (varclsReturnFunc.HasError)
        {
          varclsDFeItem.BtiStatus = "FINERROR";
          varclsDFeItem.BtiMessage = varclsReturnFunc.funcGetMessageResult();
        }

        // The message is cut to 1000 characters before the item is written.
        varclsDFeItem.BtiMessage = clsFunction.funcSubString(varclsDFeItem.BtiMessage, 1000);
        await varclsDataItem.funcUpdateAsync(varclsDFeItem);

        // An event record is saved from the updated item. Its errors are merged, but they do not
        // change the status already stored.
        clsReturn varclsRetEvent = await varclsEventService.funcSaveEventAsync(varclsBatch, varclsDFeItem);
        if (varclsRetEvent.HasError)
        {
          varclsReturnFunc.AddRange(varclsRetEvent);
        }

        // Subscribers get a fresh, empty return object, not this method's collected messages.
        EventDFeKeyEventArgs varEventArgs = new EventDFeKeyEventArgs { ObjBatch = varclsBatch, ObjItem = varclsDFeItem, ObjReturn = new clsReturn() };
        OnEventTabManager(varEventArgs);

        // Writing the final status back lets funcSaveDataListAsync decide from the model alone
        // whether to report the task as received.
        pclsObject.Status = varclsDFeItem.BtiStatus;
        varclsReturnFunc.ActionDone = true;
        // Clear runs only on this path. An exception thrown earlier still reaches the caller as a
        // 9999 message.
        varclsReturnFunc.Clear();
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcGetXmlEvtLisAsync(data.fiscal.io.Configuration pclsConfig, List<SrvDFeListItemGetModel> pclsObjList)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      // Guards merging into the shared result, which several item tasks may do concurrently.
      object varObjLock = new object();
      SemaphoreSlim varSemaphore;
      try
      {
        // If ParallelThreads does not convert to a positive number while parallel mode is on, the
        // semaphore admits one item at a time.
        int varNumThreads = clsFunction.funcConvStrToInt(pclsConfig.ParallelThreads);
        if (!pclsConfig.IsParallel() || varNumThreads <= 0)
        {
          varNumThreads = 1;
        }

        // The semaphore bounds concurrent fetches. ParallelThreads "4" with parallel on allows
        // four at a time; parallel off forces one.
        varSemaphore = new SemaphoreSlim(varNumThreads);
        // All item tasks start at once through Select, and each waits its turn on the semaphore
        // before fetching.
        await Task.WhenAll(pclsObjList.Select(async varObjItem =>
        {
          clsReturn varclsRetItem = new clsReturn();
          try
          {
            await varSemaphore.WaitAsync();
            // Each fetch fills in its own list item in place, so the input list already holds the
            // results when all tasks end.
            varclsRetItem = await funcGetXmlEvtItemAsync(varObjItem);
          }
          catch (Exception E)
          {
            varclsReturnFunc.AddException(E);
          }
          finally
          {
            varSemaphore.Release();
          }

          // Only failing item results are merged, under the lock.
          if (varclsRetItem.HasError)
          {
            lock (varObjLock)
            {
              varclsReturnFunc.AddRange(varclsRetItem);
            }
          }
        }));
        // Values merged from item results are dropped so that "Object" holds only the item list.
        varclsReturnFunc.ClearValues();
        varclsReturnFunc.AddValue("Object", pclsObjList);
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcGetXmlEvtItemAsync(SrvDFeListItemGetModel pclsObject)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      DFeData.clsDFeMessage varclsDFeMessage = new DFeData.clsDFeMessage();
      data.fiscal.io.clsDataEvent varclsDataEvent = new data.fiscal.io.clsDataEvent();
      data.fiscal.io.clsDataEvent790700 varclsDataEvent790700 = new data.fiscal.io.clsDataEvent790700();
      try
      {
        // With no local batch or no filial for it, the item is returned untouched and without an
        // "Object" value.
        data.fiscal.io.BatchHead varclsBatch = await varclsDataBatch.funcGetItemByGuidAsync(pclsObject.BtdGuid);
        if (varclsBatch == null)
        {
          return varclsReturnFunc;
        }

        data.fiscal.io.FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsBatch.BthFilial);
        if (varclsFilial == null)
        {
          return varclsReturnFunc;
        }
        DFeData.clsDownLink varclsDownLink = new DFeData.clsDownLink(varclsFilial);

        // The download link is built for the batch's filial. Its result carries the compressed XML
        // under "Object" and the event lists under their own keys.
        var varclsRetXmlEvt = await varclsDownLink.funcGetXmlEvtDataAsync(varclsBatch, pclsObject);
        // XML already supplied by the server is kept; only an empty XmlWJur is filled from the
        // fetch.
        if (clsFunction.IsEmpty(pclsObject.XmlWJur))
        {
          pclsObject.XmlWJur = clsCompress.funcZipTextToString(varclsRetXmlEvt.GetValue("Object"));
        }
        // Fetch errors are reported only when no XML was obtained and clsFunction.IsAdmin is
        // false; otherwise they are dropped.
        if (clsFunction.IsEmpty(pclsObject.XmlWJur) && !clsFunction.IsAdmin && varclsRetXmlEvt.HasError)
        {
          varclsReturnFunc.AddRange(varclsRetXmlEvt);
        }

        // The certificate check comes before all status checks. With no certificate the item
        // becomes FINERROR, with whatever message has been collected, possibly none.
        if (!await varclsDownLink.funcHasCertAsync())
        {
          pclsObject.Status = "FINERROR";
          pclsObject.Message = varclsReturnFunc.funcGetMessageResult();
          varclsReturnFunc.Values.Clear();
          varclsReturnFunc.AddValue("Object", pclsObject);
          return varclsReturnFunc;
        }

        // An expired link puts the item back to PLANNED. funcSaveDataItemAsync then sets the
        // rescan flag for it.
        if (varclsDFeMessage.funcIsXmlLinkExpired(pclsObject.XmlLink, varclsReturnFunc))
        {
          pclsObject.Status = "PLANNED";
          pclsObject.Message = varclsReturnFunc.funcGetMessageResult();
          varclsReturnFunc.Values.Clear();
          varclsReturnFunc.AddValue("Object", pclsObject);
          return varclsReturnFunc;
        }

        // The order matters: expired link is checked first, then finishing errors (FINRESTR), and
        // only then any remaining error (FINERROR).
        if (varclsDFeMessage.funcIsToFinish(varclsReturnFunc))
        {
          pclsObject.Status = "FINRESTR";
          pclsObject.Message = varclsReturnFunc.funcGetMessageResult();
          varclsReturnFunc.Values.Clear();
          varclsReturnFunc.AddValue("Object", pclsObject);
          return varclsReturnFunc;
        }

        if (varclsReturnFunc.HasError)
        {
          pclsObject.Status = "FINERROR";
          pclsObject.Message = varclsReturnFunc.funcGetMessageResult();

          varclsReturnFunc.Values.Clear();
          varclsReturnFunc.AddValue("Object", pclsObject);
          return varclsReturnFunc;
        }

        // Missing event lists from the fetch are treated as empty, so the copy loops below simply
        // run zero times.
        List<Event> varclsEvtList = (List<Event>)varclsRetXmlEvt.GetObject("EvtList");
        if (varclsEvtList == null)
        {
          varclsEvtList = new List<Event>();
        }

        List<Event790700> varEvt790700List = varclsRetXmlEvt.GetObject<List<Event790700>>("Evt790700List");
        if (varEvt790700List == null)
        {
          varEvt790700List = new List<Event790700>();
        }

        if (pclsObject.EvtList == null)
        {
          pclsObject.EvtList = new List<SrvDFeEvtItemGetModel>();
        }

        if (pclsObject.Evt790700List == null)
        {
          pclsObject.Evt790700List = new List<SrvDFeEvt790700ItemGetModel>();
        }

        // Fetched events are appended to any events the server model already had, not put in their
        // place.
        foreach (data.fiscal.io.Event varItem in varclsEvtList)
        {

          SrvDFeEvtItemGetModel varModel = varclsDataEvent.funcCopy<Event, SrvDFeEvtItemGetModel>(varItem);
          pclsObject.EvtList.Add(varModel);
        }

        foreach (data.fiscal.io.Event790700 varItem in varEvt790700List)
        {
          SrvDFeEvt790700ItemGetModel varModel = varclsDataEvent790700.funcCopy<Event790700, SrvDFeEvt790700ItemGetModel>(varItem);
          pclsObject.Evt790700List.Add(varModel);
        }

        // Only the item is left in the values, so callers read it back under "Object".
        varclsReturnFunc.Values.Clear();
        varclsReturnFunc.AddValue("Object", pclsObject);
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcSaveXmlFileAsync(SrvDFeListItemGetModel pclsObject, data.fiscal.io.BatchHead pclsBatch, data.fiscal.io.BatchItem pclsDFeItem)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      String varMgCode = "31";
      data.fiscal.io.clsDataDoc varclsDataDoc = new data.fiscal.io.clsDataDoc();

      try
      {
        data.fiscal.io.FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsBatch.BthFilial);
        if (varclsFilial == null)
        {
          return varclsReturnFunc;
        }

        // A missing local document is replaced by an empty one, so the checks below see empty
        // fields rather than null.
        data.fiscal.io.Document varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(pclsBatch.BthFilial, pclsDFeItem.BtiDocKey);
        if (varclsDoc == null)
        {
          varclsDoc = new data.fiscal.io.Document();
        }
        // A document that already has XML and no XML error needs nothing more, so it returns with
        // an empty result.
        if (!clsFunction.IsEmpty(varclsDoc.HasXml) && clsFunction.IsEmpty(varclsDoc.XmlError))
        {
          return varclsReturnFunc;
        }

        DFeData.clsDownLink varclsDownLink = new DFeData.clsDownLink(varclsFilial);
        bool varHasDownCert = await varclsDownLink.funcHasCertAsync();

        // XML validation is requested unless the XML came from XmlWJur. The flag is passed to the
        // save through ParXmlJurVal.
        bool varParXmlJurVal = true;
        String varXmlLoad = String.Empty;
        String varDfeModel = clsFunction.funcGetDFeModel(pclsDFeItem.BtiDocKey);
        // XmlWJur is tried first. Without it, an item flagged for validation ("Y") and no
        // certificate gets a message tagged CERTIFICATE.
        if (!clsFunction.IsEmpty(pclsObject.XmlWJur))
        {
          varXmlLoad = clsCompress.funcUnzipText(pclsObject.XmlWJur);
          varParXmlJurVal = false;
        }
        else if (clsFunction.IsEqual(pclsDFeItem.BtiHasVal, "Y") && !varHasDownCert)
        {
          clsMessage varclsMessage = new clsMessage("E", "9999", "Certificado digital indisponível.", null, "CERTIFICATE");
          varclsReturnFunc.AddMessage(varclsMessage);
        }

        // XmlNotV is a fallback used only when nothing was loaded yet. Event-only batches return
        // here, and the fallback applies to items marked "N" or to NFCe keys starting with
        // varMgCode.
        if (clsFunction.IsEmpty(varXmlLoad) && !clsFunction.IsEmpty(pclsObject.XmlNotV))
        {
          if (pclsBatch.IsOnlyEvt())
          {
            return varclsReturnFunc;
          }
          else if (clsFunction.IsEqual(pclsDFeItem.BtiHasVal, "N"))
          {
            varXmlLoad = clsCompress.funcUnzipText(pclsObject.XmlNotV);
          }
          else if (clsFunction.funcIsNFCe(varDfeModel) && pclsDFeItem.BtiDocKey.StartsWith(varMgCode))
          {
            varXmlLoad = clsCompress.funcUnzipText(pclsObject.XmlNotV);
          }
          else
          {
            varXmlLoad = String.Empty;
          }
        }
        // With no XML from either source there is nothing to save, and any certificate message is
        // returned.
        if (clsFunction.IsEmpty(varXmlLoad))
        {
          return varclsReturnFunc;
        }

        XmlDocument varclsXmlDoc = clsXmlHandler.funcGetStr(varXmlLoad);
        if (varclsXmlDoc == null)
        {
          varclsReturnFunc.AddError("9999", "XML inválido " + varXmlLoad + ".", null);
        }
        // This also catches the certificate message above: for a "Y" item with no certificate,
        // even fallback XML is not saved.
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        data.fiscal.io.Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync();

        clsXmlFactory varclsXmlFactory = new clsXmlFactory();
        // The factory chooses the handler from the parsed XML. The options tag the save with the
        // batch id and the source "Sefaz".
        intXmlObject varclsIntXmlObject = await varclsXmlFactory.funcGetClassAsync(varclsConfig, varclsXmlDoc, false);

        clsXmlObjOption varclsXmlObjOption = new clsXmlObjOption { ParXmlObject = varclsXmlDoc, ParXmlJurVal = varParXmlJurVal, ParDFeSource = "Sefaz", ParBatchNum = pclsBatch.BthId, ParNotStQuery = true, ParFiscIoApi = true };
        var varRetSave = await varclsIntXmlObject.funcSaveXmlObjAsync(varclsXmlObjOption);
        varclsReturnFunc.AddRange(varRetSave);

      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    public async Task<clsReturn> funcSaveEvtListAsync(data.fiscal.io.BatchHead pclsBatch, SrvDFeListItemGetModel pclsObject)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      data.fiscal.io.clsDataEvent varclsDataEvent = new data.fiscal.io.clsDataEvent();
      try
      {
        if (pclsObject == null)
        {
          return varclsReturnFunc;
        }

        // Null event lists are replaced by empty ones, so the save still runs, with zero events.
        if (pclsObject.EvtList == null)
        {
          pclsObject.EvtList = new List<SrvDFeEvtItemGetModel>();
        }
        if (pclsObject.Evt790700List == null)
        {
          pclsObject.Evt790700List = new List<SrvDFeEvt790700ItemGetModel>();
        }

        List<data.fiscal.io.Event> varEventList = new List<data.fiscal.io.Event>();
        foreach (SrvDFeEvtItemGetModel varItem in pclsObject.EvtList)
        {
          // Each server event model is copied field by field into a data entity before saving.
          data.fiscal.io.Event varModel = varclsDataEvent.funcCopy<SrvDFeEvtItemGetModel, data.fiscal.io.Event>(varItem);
          varEventList.Add(varModel);
        }

        List<data.fiscal.io.Event790700> varEvent790700List = new List<data.fiscal.io.Event790700>();
        foreach (SrvDFeEvt790700ItemGetModel varItem in pclsObject.Evt790700List)
        {
          data.fiscal.io.Event790700 varModel = varclsDataEvent.funcCopy<SrvDFeEvt790700ItemGetModel, data.fiscal.io.Event790700>(varItem);
          varEvent790700List.Add(varModel);
        }

        data.fiscal.io.Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync();

        clsXmlFactory varclsXmlFactory = new clsXmlFactory();
        // The handler is chosen from the document key. The event lists are then saved under the
        // batch id.
        intXmlObject varclsXmlService = varclsXmlFactory.funcGetClassByKey(varclsConfig, pclsObject.DocKey, false);
        var varRetSaved = await varclsXmlService.funcSaveEventListFromDowSec(pclsObject.DocKey, varEventList, varEvent790700List, pclsBatch.BthId);
        varclsReturnFunc.AddRange(varRetSaved);
      }
      catch (Exception E)
      {
        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", E.Message, E));
      }
      return varclsReturnFunc;
    }

    /// <summary>
    /// Gives default(T) on malformed JSON instead of throwing (as the other API clients do).
    /// </summary>
    private T funcGetObject<T>(string pObjJson)
    {
      try
      {
        return JsonConvert.DeserializeObject<T>(pObjJson);
      }
      catch (Exception)
      {
        return default(T);
      }
    }
  }
}
