/*
 * Scans one branch's outgoing NFCe documents. funcExecuteAsync runs the paged internal scan for
 * model code "65". It then runs a clsNFCeDistOutGoias scan when that service is active, and a
 * clsNFCeDistOutSaoPaulo scan when the branch's Estado is "35", appending every result. Both
 * sub-scanners' status events are re-raised through this class's EventStatusProcess. The internal
 * scan pages from the stored NFCeOutNSU, saves document keys, persists the advanced NSU per page
 * and then plans a batch task. funcDFeOutScanAsync is a separate one-shot emitted-document scan.
 */
namespace srv.fiscal.io
{
    using data.fiscal.io;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using util.fiscal.io;

    public class clsNFCeDistOut : clsAbsDFeService, intDocScan
    {
        public clsNFCeDistOut(FilialView pFilial)
        {
            // The clone is captured once, and every later funcUpdateAsync call receives this
            // construction-time snapshot with the modified branch.
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Writes NFCeOutNSU and LastScanNFCeOut back after each completed page.
        /// </summary>
        private clsDataFilial varclsDataFilial = new clsDataFilial();
        /// <summary>
        /// Counts the branch's active outputs for "65"; zero or less skips the internal scan.
        /// </summary>
        private clsDataScanOutHead varclsDataScanOut = new clsDataScanOutHead();

        private String _ScanTitle = "NFCes de Saída";

        public event EventStatusProcessHandler EventStatusProcess;

        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // Consultas SEFAZ
                varclsReturnFunc = await funcExecuteInternalAsync(pclsTaksAction);

                if (await funcIsDFeOutGoiasIsActive(this._Filial, "65"))
                {
                    clsNFCeDistOutGoias varNFCeInGoias = new clsNFCeDistOutGoias(this._Filial);
                    // Subscribing before funcExecuteAsync means the sub-scanner's very first
                    // status event already reaches this class's subscribers.
                    varNFCeInGoias.EventStatusProcess += funcEventStatusProcessAsync;
                    varclsReturnFunc.AddRange(await varNFCeInGoias.funcExecuteAsync(pclsTaksAction));
                }

                if (clsFunction.IsEqual(this._Filial.Estado, "35"))
                {
                    clsNFCeDistOutSaoPaulo varNFCeInSaoPaulo = new clsNFCeDistOutSaoPaulo(this._Filial);
                    varNFCeInSaoPaulo.EventStatusProcess += funcEventStatusProcessAsync;
                    varclsReturnFunc.AddRange(await varNFCeInSaoPaulo.funcExecuteAsync(pclsTaksAction));
                }
                
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Despite its name it is synchronous. It re-raises the sub-scanner's argument object with
        /// this instance as sender, so subscribers cannot tell which scanner produced it.
        /// </summary>
        private void funcEventStatusProcessAsync(object sender, EventStatusProcessEventArgs e)
        {
            OnEventStatusProcess(e);
        }

        /// <summary>
        /// The guards return an empty result, with no status event and no batch planning, when the
        /// NFCe output/event setting is empty, when there are no active outputs, or when the
        /// consFeatScanDocNFCeOut feature type contains "LOCK".
        /// </summary>
        private async Task<clsReturn> funcExecuteInternalAsync(TaskAction pclsTaksAction)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                // Valida se varFilial é válida
                if (clsFunction.IsEmpty(this._Filial.GetNFCeOutAndEvent))
                {
                    return varclsReturnFunc;
                }
                // Verifica se a filial possui saídas ativas
                if (await varclsDataScanOut.funcGetTotalByFilialModelAsync(this._Filial.CNPJ, "65") <= 0)
                {
                    return varclsReturnFunc;
                }
                // Locked
                if (clsFunction.Contains(await this._clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocNFCeOut), "LOCK"))
                {
                    return varclsReturnFunc;
                }

                var varArguments = new EventStatusProcessEventArgs();
                varArguments.ScanFilial = this._Filial;
                varArguments.ScanType = this._ScanTitle;
                varArguments.ScanTaskAction = pclsTaksAction;
                // The first event announces the scan with no message set. The same argument object
                // is reused and mutated for every later event.
                this.OnEventStatusProcess(varArguments);

                varArguments.Message = "Verificando parâmetros de busca";
                this.OnEventStatusProcess(varArguments);

                // The configuration check result becomes the accumulator. Any message in it, even
                // a non-error, ends the scan before the loop.
                varclsReturnFunc = await this.funcCheckWebApiConfigAsync(true);
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }

                var varExitLoop = false;
                int varTotalDocs = 0;
                // One page per pass. Exits on a list error, a null ObjData, a failed save or an
                // empty page.
                while (!varExitLoop)
                {
                    varArguments.TimeBeforeAction = DateTime.Now;
                    varArguments.Message = "Buscando documentos na SEFAZ ...";
                    // E.g. after 5 saved documents the message gains " [ 5 ] ".
                    if (varTotalDocs > 0) varArguments.Message += " [ " + varTotalDocs.ToString() + " ] ";
                    this.OnEventStatusProcess(varArguments);

                    // Sends the NSU persisted by the previous pass, so paging resumes from it.
                    var varclsReturn = await this.varclsDFeOutService.funcGetListAsync(
                        this._Filial.CNPJ, "NFCe", this._Filial.NFCeOutNSU);

                    if (varclsReturn.HasError)
                    {
                        varExitLoop = true;
                        // A failed list call ends the loop; that error is added to the returned
                        // result.
                        varclsReturnFunc.AddRange(varclsReturn);
                        break;
                    }

                    var varclsObjList = (List<SrvScanOutDataModel>)varclsReturn.GetObject("ObjData");
                    // A null list exits without persisting anything, whereas an empty list still
                    // updates LastScanNFCeOut.
                    if (varclsObjList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // Taken after the page arrives and before saving, so it marks when this page's
                    // processing began.
                    var varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    long varLastNSUNumber = 0;

                    foreach (var varclsObject in varclsObjList)
                    {
                        varclsReturnFunc.AddRange(await this.funcSaveDocKeyAsync(
                            varclsObject));

                        // A failed save stops the page, and the check after the foreach then skips
                        // persisting the page.
                        if (varclsReturnFunc.HasError)
                        {
                            break;
                        }

                        // Ends up as the NSU of the last saved item in list order.
                        varLastNSUNumber = clsFunction.funcConvStrToLong(varclsObject.ScNsuNum);
                        varTotalDocs += 1;
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        break;
                    }

                    varArguments.TimeAfterAction = DateTime.Now;

                    // Example: stored "200", page ending at NSU 207, gives "207". For an empty
                    // page the value stays 0 and nothing changes, so the NSU only increases.
                    if (varLastNSUNumber > clsFunction.funcConvStrToLong(this._Filial.NFCeOutNSU))
                    {
                        this._Filial.NFCeOutNSU = varLastNSUNumber.ToString();
                    }

                    // Saved for every completed page, even an empty one.
                    this._Filial.LastScanNFCeOut = varLastScan;
                    await this.varclsDataFilial.funcUpdateAsync(this._Filial, this._FilialClone, false);

                    if (varclsObjList.Count <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // Without a task action, the accumulator keeps what every page added.
                    if (pclsTaksAction != null)
                    {
                        varclsReturnFunc.ClearValues();
                    }
                }

                // Runs after any loop exit, including list and save errors; only a failed planning
                // call adds to the result.
                var varclsBatchService = new clsBatchService();
                var varclsReturnBatch = await varclsBatchService.funcPlanTaskRequestAsync(
                    this._Filial);

                if (varclsReturnBatch.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnBatch);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Skips the active-output count, checks a different feature key, and makes one
        /// funcScanDFeEmitAsync call with no paging, NSU update or batch planning.
        /// </summary>
        public async Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaksAction)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                // Valida se varFilial é válida
                if (clsFunction.IsEmpty(this._Filial.GetNFCeOutAndEvent))
                {
                    return varclsReturnFunc;
                }
                
                // Locked
                if (clsFunction.Contains(await this._clsFeatureService.funcGetFeatTypeAsync("MON-FUNC-550"), "LOCK"))
                {
                    return varclsReturnFunc;
                }

                var varArguments = new EventStatusProcessEventArgs();
                varArguments.ScanFilial = this._Filial;
                varArguments.ScanType = this._ScanTitle;
                varArguments.ScanTaskAction = pclsTaksAction;
                this.OnEventStatusProcess(varArguments);

                varArguments.Message = "Verificando parâmetros de busca ...";
                this.OnEventStatusProcess(varArguments);

                varclsReturnFunc = await this.funcCheckWebApiConfigAsync(true);
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }

                varArguments.Message = "Buscando documentos na SEFAZ ";
                this.OnEventStatusProcess(varArguments);

                var varclsReturn = await this.varclsDFeOutService.funcScanDFeEmitAsync(
                    this._Filial.CNPJ, "NFCe");

                // On success the configuration-check result is returned unchanged.
                if (varclsReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The local copy keeps a concurrent unsubscribe from nulling the delegate between the
        /// check and the call.
        /// </summary>
        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            EventStatusProcessHandler handler = EventStatusProcess;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
