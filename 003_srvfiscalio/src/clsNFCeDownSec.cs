/*
 * Appends the key of an NFCe event to a batch: the constructor saves the filial, a clone of it and
 * the event, and funcExecuteAsync gets the batch head before adding the key.
 */
using System;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeDownSec : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }
        private string _HasVal { get; set; }


        public clsNFCeDownSec(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }


        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            var varReturn = new clsReturn();

            try
            {
                var varBatchService = new clsBatchService();

                var varBatchHead = await varBatchService.funcGetBatchHeadAsync(_Filial, _Event, pBatchNum, true);
                // If no batch head comes back, the untouched result is returned without a message
                // and without ActionDone.
                if (varBatchHead == null)
                {
                    return varReturn;
                }

                varReturn = await varBatchService.funcAddItemAsync(varBatchHead, _Event.Chave);
                if (varReturn.HasError)
                {
                    return varReturn;
                }

                // ActionDone is set only after the head exists and adding the key reported no
                // error.
                varReturn.ActionDone = true;
            }
            catch (Exception varError)
            {
                // A thrown exception is reported as an error message with code 9999 in the
                // returned result.
                varReturn.AddMessage(new clsMessage("E", "9999", varError.Message, varError, ""));
            }

            return varReturn;
        }
    }
}
