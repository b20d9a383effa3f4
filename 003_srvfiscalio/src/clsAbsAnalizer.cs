/*
 * Base class for the document analysis tasks. It holds per-instance data-access objects for
 * documents, document links, document statuses and code lookups, and the status tags the tasks
 * write. Subclasses use the link helpers to move between an NFe and the CTe or MDFe tied to it.
 * They use the removal helpers to clear status rows keyed by Filial, Chave and status text when a
 * condition no longer holds. None of the helpers catch exceptions; the public task methods in the
 * subclasses do.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public abstract class clsAbsAnalizer
    {
        /// <summary>
        /// Deletes the given status from each document in turn, one awaited call per document. An
        /// empty list deletes nothing, and the result is always true.
        /// </summary>
        protected async Task<bool> funcRemoveByStatusAsync(List<Document> pDocList, string pStatus)
        {
            foreach (Document varclsDoc in pDocList)
            {
                await varclsDataDocStat.funcDeleteByStatusAsync(varclsDoc.Filial, varclsDoc.Chave, pStatus);
            }
            return true;
        }
        /// <summary>
        /// Single-document form of the call above; it also always returns true.
        /// </summary>
        protected async Task<bool> funcRemoveByStatusAsync(Document pclsDoc, string pStatus)
        {
            await varclsDataDocStat.funcDeleteByStatusAsync(pclsDoc.Filial, pclsDoc.Chave, pStatus);
            return true;
        }
        /// <summary>
        /// Clears several statuses in one data-layer call and passes its integer result back
        /// unchanged.
        /// </summary>
        protected async Task<int> funcRemoveByStatusListAsync(Document pclsDoc, List<string> pStatusList)
        {
            int varRetActive = await varclsDataDocStat.funcDeleteByStatusListAsync(pclsDoc.Filial, pclsDoc.Chave, pStatusList);
            return varRetActive;
        }
        /// <summary>
        /// Follows link rows whose RefKey is pRefKey, keeps only those whose DocKey is a CTe, and
        /// loads each CTe. Links to documents not found in storage are skipped. Cancelled CTe are
        /// not filtered out here, so callers check Canceled themselves.
        /// </summary>
        protected async Task<List<Document>> funcGetCTeListByRefKeyAsync(string pRefKey)
        {
            List<Document> varRetList = new List<Document>();

            List<DocLink> varDocLinkList = await varclsDataDocLink.funcGetListRefKeyAsync(pRefKey);
            foreach (DocLink varDocLink in varDocLinkList)
            {
                string varDocLinkMod = clsFunction.funcGetDFeModel(varDocLink.DocKey);
                if (!clsFunction.funcIsCTe(varDocLinkMod))
                {
                    continue;
                }
                Document varDocCTe = await varclsDataDoc.funcGetItemByChaveAsync(varDocLink.DocKey);
                if (varDocCTe == null)
                {
                    continue;
                }
                varRetList.Add(varDocCTe);
            }
            return varRetList;
        }
        /// <summary>
        /// Same walk as the CTe lookup, but keeps only DocKeys whose model is MDFe.
        /// </summary>
        protected async Task<List<Document>> funcGetMDFeListByRefKeyAsync(string pRefKey)
        {
            List<Document> varRetList = new List<Document>();
            List<DocLink> varDocLinkList = await varclsDataDocLink.funcGetListRefKeyAsync(pRefKey);
            foreach (DocLink varDocLink in varDocLinkList)
            {
                string varDocLinkMod = clsFunction.funcGetDFeModel(varDocLink.DocKey);
                if (!clsFunction.funcIsMDFe(varDocLinkMod))
                {
                    continue;
                }
                Document varDocCTe = await varclsDataDoc.funcGetItemByChaveAsync(varDocLink.DocKey);
                if (varDocCTe == null)
                {
                    continue;
                }
                varRetList.Add(varDocCTe);
            }
            return varRetList;
        }
        /// <summary>
        /// Walks the links in the opposite direction: rows whose DocKey is pDocKey, keeping the
        /// RefKey side when it is an NFe. This lets a task given a CTe or MDFe reach the NFe it
        /// references.
        /// </summary>
        protected async Task<List<Document>> funcGetNFeListByDocKeyAsync(string pDocKey)
        {
            List<Document> varRetList = new List<Document>();
            List<DocLink> varDocLinkList = await varclsDataDocLink.funcGetListByDocKeyAsync(pDocKey);
            foreach (DocLink varDocLink in varDocLinkList)
            {
                string varDocLinkMod = clsFunction.funcGetDFeModel(varDocLink.RefKey);
                if (!clsFunction.funcIsNFe(varDocLinkMod))
                {
                    continue;
                }
                Document varDocNFe = await varclsDataDoc.funcGetItemByChaveAsync(varDocLink.RefKey);
                // Any non-empty Canceled value counts as cancelled, so cancelled NFe never reach
                // the analysis.
                if (varDocNFe == null || !clsFunction.IsEmpty(varDocNFe.Canceled))
                {
                    continue;
                }

                varRetList.Add(varDocNFe);
            }
            return varRetList;
        }

        /// <summary>
        /// Status tags for the document status store. The three pending-transport tags are also
        /// written as literal strings in clsTaskNFePendCTe, so a change here must be matched there.
        /// </summary>
        public static string consNFE_REPEATED_IN_CTES = "NFE_REPEATED_IN_CTES";
        public static string consEVENT_DOCUMENT_CANCL = "EVENT_DOCUMENT_CANCL";
        public static string consEVENT_CORRECT_LETTER = "EVENT_CORRECT_LETTER";
        public static string consEVENT_DOCUMENT_REJEC = "EVENT_DOCUMENT_REJEC";
        public static string consEVENT_DOCUMENT_ACEPT = "EVENT_DOCUMENT_ACEPT";
        public static string consEVENT_DISAGREE_SERVC = "EVENT_DISAGREE_SERVC";
        public static string consEVENT_CONFIRM_RECEIV = "EVENT_CONFIRM_RECEIV";
        public static string consCTE_WITH_NFE_MODELA1 = "CTE_WITH_NFE_MODELA1";
        public static string consCTE_WITHOUT_NFE_TOMA = "CTE_WITHOUT_NFE_TOMA";
        public static string consCTE_NFE_MODFRETE_ERR = "CTE_NFE_MODFRETE_ERR";
        public static string consNFE_RETURN_NFE_PROPR = "NFE_RETURN_NFE_PROPR";
        public static string consNFE_RETURN_NFE_TERCR = "NFE_RETURN_NFE_TERCR";
        public static string consNFE_TRANSPORT_PENDEN = "NFE_TRANSPORT_PENDEN";
        public static string consNFE_COLLECT_PENDENCY = "NFE_COLLECT_PENDENCY";
        public static string consNFE_SENDERT_PENDENCY = "NFE_SENDERT_PENDENCY";
        public static string consEVENT_AVERBA_CONFIRM = "EVENT_AVERBA_CONFIRM";

        /// <summary>
        /// Each task instance creates its own data-access objects; nothing is shared between tasks
        /// through these fields.
        /// </summary>
        protected clsDataDocLink varclsDataDocLink = new clsDataDocLink();
        protected clsDataDoc varclsDataDoc = new clsDataDoc();
        protected clsDataDocStatus varclsDataDocStat = new clsDataDocStatus();
        protected clsDFeCodes varclsDFeCodes = new clsDFeCodes();
    }
}
