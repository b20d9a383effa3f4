/*
 * Scans one branch's outgoing CTe documents. funcExecuteAsync runs the paged internal scan and
 * then, if the Goiás service is active for model codes "57" and "67", a clsCTeDistOutGo scan, and
 * merges both results. The internal scan reads pages from the branch's stored CTeOutNSU, saves
 * each document key, persists the advanced NSU after each page, and finally plans a batch task.
 * funcDFeOutScanAsync is a separate one-shot path. Progress goes out through EventStatusProcess,
 * using one shared argument object per run.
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

    public class clsCTeDistOut : clsAbsDFeService, intDocScan
    {
        /// <summary>
        /// The clone is taken once, here. Every later funcUpdateAsync call passes this
        /// construction-time snapshot alongside the modified _Filial.
        /// </summary>
        public clsCTeDistOut(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        private clsDataFilial varclsDataFilial = new clsDataFilial();
        /// <summary>
        /// Only used to count active outputs for the given model codes; a count of zero or less
        /// skips the internal scan.
        /// </summary>
        private clsDataScanOutHead varclsDataScanOut = new clsDataScanOutHead();

        private String _ScanTitle = "CTes de Saída";

        public event EventStatusProcessHandler EventStatusProcess;

        /// <summary>
        /// Errors from the internal scan do not prevent the Goiás scan; both results land in the
        /// same clsReturn. Only an exception ends the method early.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsReturnFunc = await funcExecuteInternalAsync(pclsTaksAction);
                
                if (await funcIsDFeOutGoiasIsActive(this._Filial, "57", "67"))
                {
                    clsCTeDistOutGo varclsCTeOutGo = new clsCTeDistOutGo(this._Filial);
                    varclsReturnFunc.AddRange(await varclsCTeOutGo.funcExecuteAsync(pclsTaksAction));
                }
            }
            catch(Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Three guards run in order, and each returns an empty result without raising any status
        /// event or reaching batch planning: no CTe output/event setting, no active outputs, or a
        /// feature type containing "LOCK".
        /// </summary>
        private async Task<clsReturn> funcExecuteInternalAsync(TaskAction pclsTaksAction)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                // Valida se varFilial é válida
                if (clsFunction.IsEmpty(this._Filial.GetCTeOutAndEvent))
                {
                    return varclsReturnFunc;
                }
                // Verifica se a filial possui saídas ativas
                if (await varclsDataScanOut.funcGetTotalByFilialModelAsync(this._Filial.CNPJ, "57","67") <= 0)
                {
                    return varclsReturnFunc;
                }
                // Locked
                if (clsFunction.Contains(await this._clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocCTeOut), "LOCK"))
                {
                    return varclsReturnFunc;
                }
                
                var varArguments = new EventStatusProcessEventArgs();
                varArguments.ScanFilial = this._Filial;
                varArguments.ScanType = this._ScanTitle;
                varArguments.ScanTaskAction = pclsTaksAction;
                // The first event carries no message of its own. The same varArguments instance is
                // then mutated and raised again for every later status.
                this.OnEventStatusProcess(varArguments);

                varArguments.Message = "Verificando parâmetros de busca";
                this.OnEventStatusProcess(varArguments);

                // The check result becomes the accumulator. Any message in it, not only an error,
                // returns before a single page is read.
                varclsReturnFunc = await this.funcCheckWebApiConfigAsync(true);
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }

                var varExitLoop = false;
                int varTotalDocs = 0;
                // Each pass reads one page. The loop ends on a list error, a null ObjData, a save
                // error or an empty page.
                while (!varExitLoop)
                {
                    varArguments.TimeBeforeAction = DateTime.Now;
                    varArguments.Message = "Buscando documentos na SEFAZ ...";
                    // For example, after 3 saved documents the message reads "Buscando documentos
                    // na SEFAZ ... [ 3 ] ".
                    if (varTotalDocs > 0) varArguments.Message += " [ " + varTotalDocs.ToString() + " ] ";
                    this.OnEventStatusProcess(varArguments);

                    // The NSU sent is the one persisted at the end of the previous pass, so each
                    // pass continues where the last stopped.
                    var varclsReturn = await this.varclsDFeOutService.funcGetListAsync(
                        this._Filial.CNPJ, "CTe", this._Filial.CTeOutNSU);

                    if (varclsReturn.HasError)
                    {
                        varExitLoop = true;
                        // A failed list call ends the loop; that error is added to the returned
                        // result.
                        varclsReturnFunc.AddRange(varclsReturn);
                        break;
                    }

                    var varclsObjList = (List<SrvScanOutDataModel>)varclsReturn.GetObject("ObjData");                    
                    // A missing list exits without updating NSU or LastScanCTeOut, unlike an empty
                    // list.
                    if (varclsObjList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    var varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    long varLastNSUNumber = 0;

                    foreach (var varclsObject in varclsObjList)
                    {
                        varclsReturnFunc.AddRange(await this.funcSaveDocKeyAsync(
                            varclsObject));

                        // A failed save stops at that document, and the check after the foreach
                        // skips persisting this page entirely.
                        if (varclsReturnFunc.HasError)
                        {
                            break;
                        }

                        // The NSU kept is that of the last saved item in list order, not the
                        // largest one.
                        varLastNSUNumber = clsFunction.funcConvStrToLong(varclsObject.ScNsuNum);
                        varTotalDocs += 1;
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        break;
                    }

                    varArguments.TimeAfterAction = DateTime.Now;

                    // Example: stored "100" and a page ending at NSU 103 stores "103". An empty
                    // page leaves 0, so the stored NSU never moves back.
                    if (varLastNSUNumber > clsFunction.funcConvStrToLong(this._Filial.CTeOutNSU))
                    {
                        this._Filial.CTeOutNSU = varLastNSUNumber.ToString();
                    }

                    // Written for every completed page, empty ones included, so the last-scan time
                    // refreshes even when nothing new came.
                    this._Filial.LastScanCTeOut = varLastScan;
                    await this.varclsDataFilial.funcUpdateAsync(this._Filial, this._FilialClone, false);

                    if (varclsObjList.Count <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // Only with a task action; without one, the accumulator keeps whatever every
                    // page's saves added.
                    if (pclsTaksAction != null)
                    {
                        varclsReturnFunc.ClearValues();
                    }
                }

                // Reached after any loop exit, including list and save errors. Only a planning
                // error is added to the result.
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
        /// Unlike funcExecuteAsync, there is no active-output count and it uses a different feature
        /// key. It makes one funcScanDFeEmitAsync call, with no NSU paging, branch update or batch
        /// planning.
        /// </summary>
        public async Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaksAction)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                // Valida se varFilial é válida
                if (clsFunction.IsEmpty(this._Filial.GetCTeOutAndEvent))
                {
                    return varclsReturnFunc;
                }
                // Locked
                if (clsFunction.Contains(await this._clsFeatureService.funcGetFeatTypeAsync("MON-FUNC-560"), "LOCK"))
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
                    this._Filial.CNPJ, 
                    "CTe");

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
        /// Copying the delegate first means an unsubscribe between the null check and the call
        /// cannot leave a null delegate to invoke.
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
