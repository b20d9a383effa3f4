/*
 * Runs the analysis tasks over one document or a list and merges their messages into one return. A
 * parameter can switch all analysis off.
 */
using data.fiscal.io;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsAnalizer : clsAbsAnalizer
    {
        private clsDataParameter _clsDataParam = new clsDataParameter();

        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(Document pDocument)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            // When this parameter holds any value, no task runs and an empty return comes back.
            string varHideIestData = await _clsDataParam.funcGetAsync("HIDE-IESTGROUP-DATA", true, true, true);
            if (!clsFunction.IsEmpty(varHideIestData))
            {
                return varclsReturnFunc;
            }

            // Tasks run one after another, each awaited before the next starts, so their status
            // reads and writes never overlap.
            List<intTaskAnalizer> varTaskList = funcTaskList(pDocument.Model);
            foreach (intTaskAnalizer varClsTask in varTaskList)
            {
                clsReturn varclsReturnTask = await varClsTask.funcExecuteAsync(pDocument);
                varclsReturnFunc.AddRange(varclsReturnTask.Messages);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Documents are analysed sequentially through the single-document overload, so the
        /// parameter check repeats for each one.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            foreach (Document varDoc in pDocList)
            {
                clsReturn varclsReturnTask = await funcExecuteAsync(varDoc);
                varclsReturnFunc.AddRange(varclsReturnTask.Messages);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// The model argument does not affect the list: every document gets three fresh task
        /// instances in this fixed order.
        /// </summary>
        private List<intTaskAnalizer> funcTaskList(string pModel)
        {
            return new List<intTaskAnalizer>()
            {
                new clsTaskNFePendCTe(),
                new clsTaskNFeRptInCTe(),
                new clsTaskCheckModFrete()
			};
        }
    }
}
