/*
 * Picks the intDocEvent handler for one event on one document. It checks the document model first,
 * through clsFunction predicates in the order NFe, NFCe, CTe, MDFe, CFeSat and NFSe, and then
 * checks the event's tpEvento code. Every handler is built from the same FilialView and Event
 * pair. The codes "959595", "757575", "949494" and "747474" are the ones clsEventTemplate maps to
 * DownloadXmlWbs, DownloadXmlAut, ConsStatusDFeSimple and ConsStatusDFeFull, so events built there
 * are routed to dedicated download and status classes here.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsDocEventFactory
    {
        /// <summary>
        /// Returns null when no model predicate matches pModel, so callers need a null check. Once
        /// a model matches, a handler is returned for every code, except in the CTe branch, which
        /// can throw.
        /// </summary>
        public intDocEvent  funcGetClass(string pModel, FilialView pFilial, Event pEvent, string pHasVal = "")
        {
            if (clsFunction.funcIsNFe(pModel))
            {
                // Every code other than the four download and status codes, such as the 2102xx
                // codes built by clsEventTemplate, goes to the generic clsNFeEvent.
                if (clsFunction.IsEqual(pEvent.tpEvento, "959595"))
                    return new clsNFeDownWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "757575"))
                    return new clsNFeDownSec(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "949494"))
                    return new clsNFeStatusWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "747474"))
                    return new clsNFeStatusSec(pFilial, pEvent);
                else 
                    return new clsNFeEvent(pFilial, pEvent);
            }
            else if (clsFunction.funcIsNFCe(pModel))
            {
                // This test must stay ahead of the plain download checks. When funcSubString of
                // the key with 2 equals "35" and the four-argument IsEqual accepts the code
                // against "959595" and "757575", clsNFCeDownSaoPaulo is chosen. Moving it down
                // would let clsNFCeDownWbs and clsNFCeDownSec claim those codes first.
                if (clsFunction.IsEqual(clsFunction.funcSubString(pEvent.Chave, 2), "35")
                    && clsFunction.IsEqual(pEvent.tpEvento, "959595", "757575" , false))
                    return new clsNFCeDownSaoPaulo(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "959595"))
                    return new clsNFCeDownWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "757575"))
                    return new clsNFCeDownSec(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "949494"))
                    return new clsNFCeStatusWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "747474"))
                    return new clsNFCeStatusSec(pFilial, pEvent);
                else
                    return new clsNFCeEvent(pFilial, pEvent);
            }
            else if (clsFunction.funcIsCTe(pModel))
            {
                // Unlike the other models, CTe has no generic event class. Only the four download
                // and status codes plus "610110" and "610111" (ServicoEmDesacordo and its
                // cancellation in clsEventTemplate) are accepted, and any other code throws
                // NotSupportedException.
                if (clsFunction.IsEqual(pEvent.tpEvento, "959595"))
                    return new clsCTeDownWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "757575"))
                    return new clsCTeDownSec(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "949494"))
                    return new clsCTeStatusWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "747474"))
                    return new clsCTeStatusSec(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "610110"))
                    return new clsCTeEvtDesServ(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "610111"))
                    return new clsCTeEvtDesServCanc(pFilial, pEvent);
                else
                    throw new System.NotSupportedException();
            }
            else if (clsFunction.funcIsMDFe(pModel))
            {
                // MDFe follows the NFe layout: the four download and status codes get dedicated
                // classes, and every other code goes to clsMDFeEvent.
                if (clsFunction.IsEqual(pEvent.tpEvento, "959595"))
                    return new clsMDFeDownWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "757575"))
                    return new clsMDFeDownSec(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "949494"))
                    return new clsMDFeStatusWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "747474"))
                    return new clsMDFeStatusSec(pFilial, pEvent);
                else
                    return new clsMDFeEvent(pFilial, pEvent);
            }
            else if (clsFunction.funcIsCFeSat(pModel))
            {
                // Same layout for CFeSat, with clsCFeSatEvent taking every code that is not a
                // download or status code.
                if (clsFunction.IsEqual(pEvent.tpEvento, "959595"))
                    return new clsCFeSatDownWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "757575"))
                    return new clsCFeSatDownSec(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "949494"))
                    return new clsCFeSatStatusWbs(pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "747474"))
                    return new clsCFeSatStatusSec(pFilial, pEvent);
                else
                    return new clsCFeSatEvent(pFilial, pEvent);
            }
            else if (clsFunction.funcIsNFSe(pModel))
            {
                // NFSe also falls back to its generic class, which is where the "203202" and
                // "203206" events from clsEventTemplate end up.
                if (clsFunction.IsEqual(pEvent.tpEvento, "959595"))
                    return new clsNFSeDownWbs (pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "757575"))
                    return new clsNFSeDownSec (pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "949494"))
                    return new clsNFSeStatusWbs (pFilial, pEvent);
                else if (clsFunction.IsEqual(pEvent.tpEvento, "747474"))
                    return new clsNFSeStatusSec (pFilial, pEvent);
                else
                    return new clsNFSeEvent(pFilial, pEvent);
            }
            else
                return null;
        }
    }
}
