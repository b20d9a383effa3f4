/*
 * Holds a branch view and a clone of it taken at construction. Both funcExecuteAsync overloads,
 * with or without an NSU number, return a newly created clsReturn and do no further work.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;
using srv.fiscal.io.DFeData;

namespace srv.fiscal.io
{
    public class clsCFeSatConsNsu : clsAbsDFeService, intNSUScan
    {
        public clsCFeSatConsNsu(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        public async Task<clsReturn> funcExecuteAsync(string pBatchNum)
        {
            return new clsReturn();
        }

        public async Task<clsReturn> funcExecuteAsync(string pBatchNum, string pNSUNumber)
        {
            return new clsReturn();
        }
    }
}
