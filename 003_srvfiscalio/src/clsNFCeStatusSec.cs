using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Pedido de consulta completa de situação (747474) do NFCe pela API: o mesmo de clsNFeStatusSec
    /// (a chave entra no lote do tipo do evento).
    /// </summary>
    public class clsNFCeStatusSec : clsNFeStatusSec
    {
        public clsNFCeStatusSec(FilialView pFilial, Event pEvent) : base(pFilial, pEvent)
        {
        }
    }
}
