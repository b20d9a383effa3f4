using System;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Pedido de consulta completa de situação (747474) pela API: a chave entra no lote do tipo do evento (clsBatchService), que é
    /// enviado e recolhido depois pelo serviço de chaves.
    /// </summary>
    public class clsCTeStatusSec : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }

        public clsCTeStatusSec(FilialView pFilial, Event pEvent)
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
                if (varBatchHead == null)
                    return varReturn;

                varReturn = await varBatchService.funcAddItemAsync(varBatchHead, _Event.Chave);
                if (varReturn.HasError)
                    return varReturn;

                varReturn.ActionDone = true;
            }
            catch (Exception varError)
            {
                varReturn.AddMessage(new clsMessage("E", "9999", varError.Message, varError, ""));
            }
            return varReturn;
        }
    }
}
