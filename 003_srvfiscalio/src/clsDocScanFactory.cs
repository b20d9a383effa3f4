/*
 * Builds the intDocScan that fetches documents of one model for a branch, choosing an outbound
 * scanner when pOut is true and an inbound one otherwise. Before any model is examined, it throws
 * when clsFunction reports an invoice lock or no storage space. Models with no entry in the chosen
 * list yield null.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsDocScanFactory
    {
        public async System.Threading.Tasks.Task<intDocScan> funcGetClassAsync(string pModel, FilialView pFilial, bool pOut = false)
        {
            // Both guards throw a plain Exception with a Portuguese message. They fire even for
            // models that would otherwise return null.
            if (clsFunction.HasInvoiceLocker)
                throw new System.Exception("Faturas em atraso. Efetue o pagamento junto Time Financeiro !!!");

            if (!clsFunction.HasStorageSpace)
                throw new System.Exception("Limite de armazenamento atingido. Libere espaço ou contrate mais armazenamento !!!");

            if (pOut)
            {
                // Branches whose Estado equals "52" get dedicated outbound classes for NFe, NFCe
                // and CTe only. MDFe, CFeSat and any other model fall through to the general
                // outbound list below.
                if (clsFunction.IsEqual(pFilial.Estado, "52"))
                {
                    if (clsFunction.funcIsNFe(pModel))
                        return new clsNFeDistOutGo((FilialView)pFilial);
                    else if (clsFunction.funcIsNFCe(pModel))
                        return new clsNFCeDistOutGoias((FilialView)pFilial);
                    else if (clsFunction.funcIsCTe(pModel))
                        return new clsCTeDistOutGo((FilialView)pFilial);
                }

                if (clsFunction.funcIsNFe(pModel))
                    return new clsNFeDistOut((FilialView)pFilial);
                else if (clsFunction.funcIsNFCe(pModel))
                    return new clsNFCeDistOut((FilialView)pFilial);
                else if (clsFunction.funcIsCTe(pModel))
                    return new clsCTeDistOut((FilialView)pFilial);
                else if (clsFunction.funcIsMDFe(pModel))
                    return new clsMDFeDistOut((FilialView)pFilial);
                else if (clsFunction.funcIsCFeSat(pModel))
                    return new clsCFeSatDistOut((FilialView)pFilial);
                else
                    return null;
            }
            else
            {
                // The inbound list has no NFCe or CFeSat entry, so those models return null here
                // even though they have outbound scanners.
                if (clsFunction.funcIsNFe(pModel))
                    return new clsNFeDistIn((FilialView)pFilial);
                else if (clsFunction.funcIsCTe(pModel))
                    return new clsCTeDistIn((FilialView)pFilial);
                else if (clsFunction.funcIsMDFe(pModel))
                    return new clsMDFeDistIn((FilialView)pFilial);
                else if (clsFunction.funcIsNFSe(pModel))
                    return new clsNFSeDistIn((FilialView)pFilial);
                else
                    return null;
            }
        }
    }
}
