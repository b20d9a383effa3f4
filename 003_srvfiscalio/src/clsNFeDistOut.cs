/*
 * Scans the filial's outgoing NFe documents (model "55") from SEFAZ one page at a time and saves
 * each returned document key, keeping the filial's NSU cursor and last-scan time up to date.
 * funcExecuteAsync runs the internal paged scan. Then, when funcIsDFeOutGoiasIsActive reports true
 * for model "55", it also runs clsNFeDistOutGo and merges that return into its own.
 * funcDFeOutScanAsync is a separate path that makes one call to funcScanDFeEmitAsync. Progress is
 * reported through EventStatusProcess with one argument object per run, which is changed between
 * raises. _Filial is edited in place and saved together with _FilialClone, which the constructor
 * takes once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;

namespace srv.fiscal.io

{
    public class clsNFeDistOut : clsAbsDFeService, intDocScan
    {

        /// <summary>
        /// Persists the filial's NSU cursor and last-scan time after each page of the scan loop.
        /// </summary>
        clsDataFilial varclsDataFilial = new clsDataFilial();
        /// <summary>
        /// Counts the scan-out entries for the filial and model. The paged scan runs only when that
        /// count is above zero.
        /// </summary>
        clsDataScanOutHead varclsDataScanOut = new clsDataScanOutHead();

        public event EventStatusProcessHandler EventStatusProcess;

        /// <summary>
        /// Sent as ScanType in every status event raised by this class.
        /// </summary>
        private string _ScanTitle = "NFes de Saída";


        public clsNFeDistOut(FilialView pFilial) 
        {
            _Filial = pFilial;
            // The clone is captured once here and passed alongside the edited _Filial on every
            // funcUpdateAsync call in the scan loop.
            _FilialClone = _Filial.GetClone();

        }


        /// <summary>
        /// The follow-up scan runs whatever the internal scan returned, even when that scan stopped
        /// early with a message or an error. Both results end up in one clsReturn. An exception
        /// from either step is added to that return instead of being thrown.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {

            clsReturn varclsReturnFunc = new clsReturn();

            try 
            {

                varclsReturnFunc = await funcExecuteInternalAsync(pclsTaksAction);

                // The follow-up is checked for model "55" only.
                if (await funcIsDFeOutGoiasIsActive(_Filial, "55"))
                {

                    clsNFeDistOutGo varclsNFeDistOutGo = new clsNFeDistOutGo(_Filial);
                    varclsReturnFunc.AddRange(await varclsNFeDistOutGo.funcExecuteAsync(pclsTaksAction)); ;
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }


            return varclsReturnFunc;


        }


        /// <summary>
        /// The gates are checked in this order: SEFAZ connection enabled, GetNFeOutAndEvent set, at
        /// least one scan-out entry, feature not locked, and web API configuration valid. Only
        /// after all of them pass does the page loop run, followed by the batch plan request.
        /// </summary>
        private async Task<clsReturn> funcExecuteInternalAsync(TaskAction pclsTaksAction)
        {

            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                //Verifica a configuração de conexão com o SEFAZ:
                //ATENÇÃO: SE CADASTRADO COM 0 AS CONSULTAS DFe NÃO FUNCIONAM
                varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled();
                // A message of any severity from the connection check stops the scan and is
                // returned unchanged.
                if (varclsReturnFunc.HasMessage()) return varclsReturnFunc;


                //Verifica se o serviço foi ativado
                if (clsFunction.IsEmpty(((Filial)_Filial).GetNFeOutAndEvent))
                {
                    return varclsReturnFunc;
                }



                Int64 varTotalScanDocs = await varclsDataScanOut.funcGetTotalByFilialModelAsync(((Filial)_Filial).CNPJ, "55");
                // Stops quietly when the scan-out data holds no entries for this CNPJ and model
                // "55". An empty return then means nothing ran.
                if (varTotalScanDocs <= 0) return varclsReturnFunc;


                // A feature type containing "LOCK" turns this scan off before any status event is
                // raised.
                if (clsFunction.Contains(await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocNFeOut, true), "LOCK"))
                {
                    return varclsReturnFunc;
                }



                // This one object is reused for every raise below. Only Message and the time
                // fields change, so a handler that keeps a reference will see later values.
                EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs();
                varArguments.ScanFilial = _Filial;
                varArguments.ScanType = _ScanTitle;
                varArguments.ScanTaskAction = pclsTaksAction;
                OnEventStatusProcess(varArguments);

                varArguments.Message = "Verificando parâmetros de busca";
                OnEventStatusProcess(varArguments);



                varclsReturnFunc = await funcCheckWebApiConfigAsync(true);
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }

                Boolean varExitLoop = false;
                Int32 varTotalDocs = 0;

                // Each pass asks for one page starting at the stored NFeOutNSU, saves its items,
                // moves the cursor forward and persists the filial. The loop ends on a service
                // error, a null list, a save error or an empty page.
                while (!varExitLoop)
                {


                    varArguments.TimeBeforeAction = DateTime.Now;
                    varArguments.Message = "Buscando documentos na SEFAZ ";
                    // Example: after 40 saved documents the message reads "Buscando documentos na
                    // SEFAZ  ... [ 40 encontrados ]".
                    if (varTotalDocs > 0) varArguments.Message += " ... [ " + varTotalDocs.ToString() + " encontrados ]";
                    OnEventStatusProcess(varArguments);

                    clsReturn varclsListReturn = await varclsDFeOutService.funcGetListAsync(((Filial)_Filial).CNPJ, "NFe", ((Filial)_Filial).NFeOutNSU);


                    // A service error ends the loop; that error is added to the return.
                    if (varclsListReturn.HasError)
                    {
                        varExitLoop = true;
                        varclsReturnFunc.AddRange(varclsListReturn);
                        break;
                    }

                    List<SrvScanOutDataModel> varclsObjList = (List<SrvScanOutDataModel>)varclsListReturn.GetObject("ObjData");
                    // A null list ends the loop with no message and no filial update. An empty
                    // list, by contrast, still updates the last-scan time before leaving.
                    if (varclsObjList == null)
                    {
                        varExitLoop = true;
                        break;
                    }


                    // Captured before the page is saved, so LastScanNFeOut records when the page
                    // arrived, not when its processing ended.
                    String varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    Int64 varLastNSUNumber = 0;


                    foreach (SrvScanOutDataModel varclsObject in varclsObjList)
                    {

                        var varclsItemReturn = await funcSaveDocKeyAsync(varclsObject);
                        varclsReturnFunc.AddRange(varclsItemReturn);
                        // The check is on the accumulated return, so the first failing save stops
                        // the page and the later items in the list are not saved.
                        if (varclsReturnFunc.HasError)
                        {
                            break;
                        }

                        // Keeps the NSU of the last item saved in list order, not necessarily the
                        // largest one in the page.
                        varLastNSUNumber = clsFunction.funcConvStrToLong(varclsObject.ScNsuNum);

                        varTotalDocs += 1;

                    }

                    // Leaving here skips the cursor and filial update below. A page with a failed
                    // save therefore does not advance NFeOutNSU or LastScanNFeOut.
                    if (varclsReturnFunc.HasError)
                    {
                        break;
                    }



                    varArguments.TimeAfterAction = DateTime.Now;


                    //Atualizar o número do NSU atual:
                    Int64 varNFeOutNSU = clsFunction.funcConvStrToLong(((Filial)_Filial).NFeOutNSU);
                    // The cursor only moves forward. With a stored "120" and a last item of "135"
                    // it becomes "135". On an empty page varLastNSUNumber stays 0, so the cursor
                    // is unchanged.
                    if (varLastNSUNumber > varNFeOutNSU)
                    {
                        ((Filial)_Filial).NFeOutNSU = varLastNSUNumber.ToString();
                    }



                    ((Filial)_Filial).LastScanNFeOut = varLastScan;
                    // Saved after every page, so the progress of earlier pages is kept if a later
                    // page fails.
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);



                    // An empty page is the normal end of the scan. The filial update above has
                    // already run for it.
                    if (varclsObjList.Count <= 0)
                    {
                        //Acabou os documento, deve sair do loop:
                        varExitLoop = true;
                        break;
                    }
                    else
                    {
                        // ClearValues runs between pages only when a task action was passed in.
                        if (pclsTaksAction != null)
                        {
                            varclsReturnFunc.ClearValues();
                        }
                    }


                }


                // Runs after the loop however it ended, since each break leaves only the while
                // loop. Only an error from the batch request is added to the return.
                clsBatchService varclsBatchService = new clsBatchService();
                var varclsReturnBatchReq = await varclsBatchService.funcPlanTaskRequestAsync(_Filial);
                if (varclsReturnBatchReq.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnBatchReq);
                }




            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;

        }


        /// <summary>
        /// Uses the same activation and lock gates as the internal scan, but with the literal
        /// feature key "MON-FUNC-540". It skips the SEFAZ connection and scan-count checks. It
        /// makes one funcScanDFeEmitAsync call without an NSU, and only an error result from that
        /// call is copied into the return.
        /// </summary>
        public async Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaksAction)
        {

            clsReturn varclsReturnFunc = new clsReturn();

            try
            {



                //Verifica se o serviço foi ativado
                if (clsFunction.IsEmpty(((Filial)_Filial).GetNFeOutAndEvent))
                {
                    return varclsReturnFunc;
                }


                if (clsFunction.Contains(await _clsFeatureService.funcGetFeatTypeAsync("MON-FUNC-540", true), "LOCK"))
                {
                    return varclsReturnFunc;
                }



                EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs();
                varArguments.ScanFilial = _Filial;
                varArguments.ScanType = _ScanTitle;
                varArguments.ScanTaskAction = pclsTaksAction;
                OnEventStatusProcess(varArguments);

                varArguments.Message = "Verificando parâmetros de busca ...";
                OnEventStatusProcess(varArguments);



                varclsReturnFunc = await funcCheckWebApiConfigAsync(true);
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }


                varArguments.Message = "Buscando documentos na SEFAZ ";
                OnEventStatusProcess(varArguments);


                var varclsListReturn = await varclsDFeOutService.funcScanDFeEmitAsync(((Filial)_Filial).CNPJ, "NFe");
                if (varclsListReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsListReturn);
                    return varclsReturnFunc;
                }



            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;

        }



        /// <summary>
        /// The delegate is copied to a local before the null test, so a subscriber removed between
        /// the test and the call cannot cause a null invocation. Handlers run on the calling thread
        /// before the scan continues.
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
