/*
 * Holds a branch (FilialView) and its GetClone copy for the intNSUScan contract. Both
 * funcExecuteAsync overloads return a new clsReturn with no messages or values added.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeConsNsu : clsAbsDFeService, intNSUScan
    {
        public clsNFCeConsNsu(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        public async Task<clsReturn> funcExecuteAsync(string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcExecuteAsync(string pBatchNum, string pNSUNumber)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            return varclsReturnFunc;
        }
    }
}
