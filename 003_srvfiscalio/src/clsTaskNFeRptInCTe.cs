/*
 * Flags CTe when one NFe appears in more than one normal CTe with the same CFOP list and route.
 * Each CTe in such a group gets NFE_REPEATED_IN_CTES, and any CTe that drops out at any filtering
 * step has that status removed. Non-NFe input is mapped to the NFe it references, and exceptions
 * become messages.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
	public class clsTaskNFeRptInCTe : clsAbsAnalizer, intTaskAnalizer
	{
		public async Task<clsReturn> funcExecuteAsync(Document pDocument)
		{
			clsReturn varclsReturnFunc = new clsReturn();
			try
			{
				if (pDocument == null)
				{
					return varclsReturnFunc;
				}
				if (clsFunction.funcIsNFe(pDocument.Model))
				{
					// For an NFe, the analysis result replaces the empty return object.
					varclsReturnFunc = await funcAnalizeDocAsync(pDocument);
				}
				else
				{
					foreach (Document varNFeItem2 in await funcGetNFeListByDocKeyAsync(pDocument.Chave))
					{
						clsReturn varclsReturnTemp = await this.funcAnalizeDocAsync(varNFeItem2);
						varclsReturnFunc.AddRange(varclsReturnTemp.Messages);
					}
				}
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}
			return varclsReturnFunc;
		}
		/// <summary>
		/// Returns an empty clsReturn; all effects are status inserts and deletes on the CTe.
		/// </summary>
		private async Task<clsReturn> funcAnalizeDocAsync(Document pDocNFe)
		{
			clsReturn varclsReturnFunc = new clsReturn();
			if (!clsFunction.funcIsNFe(pDocNFe.Model))
			{
				return varclsReturnFunc;
			}
			List<Document> varCTeList = await funcGetCTeListByRefKeyAsync(pDocNFe.Chave);
			// With zero or one linked CTe nothing can repeat, so any flag on that CTe is cleared.
			if (varCTeList.Count < 2)
			{
				await this.funcRemoveByStatusAsync(varCTeList, clsAbsAnalizer.consNFE_REPEATED_IN_CTES);
				return varclsReturnFunc;
			}
			List<Document> varCTeListStep02 = new List<Document>();
			// A CTe takes part only if it is not cancelled, its TpDoc equals "0", and it has both
			// a start and an end municipality. Any failing check removes its flag.
			foreach (Document varCTeItem in varCTeList)
			{
				bool varRemover = false;
				if (clsFunction.IsEmpty(varCTeItem.TpDoc))
				{
					varRemover = true;
				}
				if (!clsFunction.IsEmpty(varCTeItem.Canceled))
				{
					varRemover = true;
				}
				if (!clsFunction.IsEqual(varCTeItem.TpDoc, "0"))
				{
					varRemover = true;
				}
				if (clsFunction.IsEmpty(varCTeItem.cMunIni))
				{
					varRemover = true;
				}
				else if (clsFunction.IsEmpty(varCTeItem.cMunFim))
				{
					varRemover = true;
				}
				if (varRemover)
				{
					await funcRemoveByStatusAsync(varCTeItem, clsAbsAnalizer.consNFE_REPEATED_IN_CTES);
				}
				else
				{
					varCTeListStep02.Add(varCTeItem);
				}
			}
			List<Document> varCTeListStep03 = new List<Document>();
			foreach (Document varDocCTe in varCTeListStep02)
			{
				// Each CTe is compared with every other remaining CTe. For example, CTe A and B
				// with equal CFOPList and the same SP to RJ route are both flagged, while C with a
				// different cMunFim loses its flag.
				if (Enumerable.Any(varCTeListStep02, delegate (Document r)
				{
					return !clsFunction.IsEqual(r.Chave, varDocCTe.Chave) && clsFunction.IsEqual(r.CFOPList, varDocCTe.CFOPList) && clsFunction.IsEqual(r.cMunIni, varDocCTe.cMunIni) && clsFunction.IsEqual(r.cMunFim, varDocCTe.cMunFim);
				}))
				{
					varCTeListStep03.Add(varDocCTe);
				}
				else
				{
					await this.funcRemoveByStatusAsync(varDocCTe, clsAbsAnalizer.consNFE_REPEATED_IN_CTES);
				}
			}
			if (varCTeListStep03.Count < 1)
			{
				return varclsReturnFunc;
			}
			// Every member of a repeated group gets its own status row, so a pair produces two
			// inserts.
			foreach (Document varClsDoc in varCTeListStep03)
			{
				DocStatus varclsDocStat = new DocStatus
				{
					Filial = varClsDoc.Filial,
					Chave = varClsDoc.Chave,
					Status = clsAbsAnalizer.consNFE_REPEATED_IN_CTES,
					Reason = "NF's destacadas em mais de um CTe com mesma rota."
				};
				await varclsDataDocStat.funcInsertAsync(varclsDocStat);
			}
			return varclsReturnFunc;
		}
	}
}
