/*
 * Holds the branch, a clone of it and an event for an MDFe manifestation. Its execution does not
 * contact SEFAZ and always hands back a new, empty result.
 */
using data.fiscal.io;
using System.ServiceModel;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsMDFeEvent : clsAbsDFeService, intDocEvent
    {
        //-------------------------------------------------------------------------------------
        //--Acoes da Classe
        //-------------------------------------------------------------------------------------
        private Event _Event { get; set; }
        //-------------------------------------------------------------------------------------
        //-- Construtor
        //-------------------------------------------------------------------------------------
        public clsMDFeEvent(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }
        //-------------------------------------------------------------------------------------
        //--Metodo para realizar a Manifestacao na SEFAZ
        //-------------------------------------------------------------------------------------
        public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            // There is no certificate setup and no web service call, so callers get a result with
            // no messages and HasError false.
            return new clsReturn();
        }
    }
}
