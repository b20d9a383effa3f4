/*
 * Checks that each CTe linked to an NFe matches the NFe's freight mode (ModFrete) and flags
 * mismatches on the CTe. An NFe is analysed directly. Any other document is mapped to the
 * non-cancelled NFe it references, and each is analysed in turn. Cancelled CTe have the mismatch
 * status removed; live ones get CTE_NFE_MODFRETE_ERR inserted when the taker or issuer contradicts
 * the mode. Exceptions become messages in the returned clsReturn.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
	public class clsTaskCheckModFrete : clsAbsAnalizer, intTaskAnalizer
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
					// A CTe or MDFe passed in is mapped to the NFe it references, and their
					// messages are merged.
					foreach (Document varNFeItem in await funcGetNFeListByDocKeyAsync(pDocument.Chave))
					{
						clsReturn varclsReturnTemp = await funcAnalizeDocAsync(varNFeItem);
						varclsReturnFunc.AddRange(varclsReturnTemp.Messages);
					}
				}
			}
			catch (Exception exception)
			{
				// Status changes made before the failure are not undone.
				varclsReturnFunc.AddException(exception);
			}
			return varclsReturnFunc;
		}
		/// <summary>
		/// The returned clsReturn is always empty; the only effect is the status inserts and
		/// deletes.
		/// </summary>
		private async Task<clsReturn> funcAnalizeDocAsync(Document pDocNFe)
		{
			clsReturn varclsReturn = new clsReturn();
			if (!clsFunction.funcIsNFe(pDocNFe.Model))
			{
				return varclsReturn;
			}
			// An NFe without XML or without a freight mode is left untouched, and no statuses
			// change.
			if (clsFunction.IsEmpty(pDocNFe.HasXml))
			{
				return varclsReturn;
			}
			if (clsFunction.IsEmpty(pDocNFe.ModFrete))
			{
				return varclsReturn;
			}
			List<Document> varCTeList = await funcGetCTeListByRefKeyAsync(pDocNFe.Chave);
			List<Document> varCTeListStep02 = new List<Document>();
			string varModFrete = clsFunction.funcGetValue(pDocNFe.ModFrete, "");
			foreach (Document varCTe in varCTeList)
			{
				// A cancelled CTe drops any earlier mismatch flag and is excluded from the checks
				// below.
				if (!clsFunction.IsEmpty(varCTe.Canceled))
				{
					await funcRemoveByStatusAsync(varCTe, clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR);
				}
				else
				{
					varCTeListStep02.Add(varCTe);
				}
			}
			foreach (Document varCTe in varCTeListStep02)
			{
				string destinId = clsFunction.funcGetValue(pDocNFe.DestinID, "");
				string emitID = clsFunction.funcGetValue(pDocNFe.EmitID, "");
				clsFunction.funcGetValue(pDocNFe.TranspID, "");
				string tomaId = clsFunction.funcGetValue(varCTe.TomaID, "");
				string emitIdCTe = clsFunction.funcGetValue(varCTe.EmitID, "");
				// Modes 0 and 1 flag a CTe whose taker is the party that should not pay. Mode 2
				// flags a taker equal to either the recipient or the NFe emitter. For example,
				// ModFrete "1" with NFe EmitID "A" and CTe TomaID "A" takes the second branch and
				// inserts a flag. When no branch matches, nothing is written or removed for that
				// CTe.
				if (clsFunction.IsEqual(varModFrete, "0") && clsFunction.IsEqual(tomaId, destinId))
				{
					DocStatus varclsDocStatus = new DocStatus()
					{
						Filial = varCTe.Filial,
						Chave = varCTe.Chave,
						Status = clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR,
						Reason = "Frete por conta do Remetente(CIF) mas CTe emitido para Destinatário(FOB)"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStatus);
				}
				else if (clsFunction.IsEqual(varModFrete, "1") && clsFunction.IsEqual(tomaId, emitID))
				{
					DocStatus varclsDocStatus = new DocStatus()
					{
						Filial = varCTe.Filial,
						Chave = varCTe.Chave,
						Status = clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR,
						Reason = "Frete por conta do Destinatário(FOB) mas CTe emitido para Remetente(CIF)"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStatus);
				}
				else if (clsFunction.IsEqual(varModFrete, "2") && clsFunction.IsEqual(tomaId, destinId))
				{
					DocStatus varclsDocStatus = new DocStatus()
					{
						Filial = varCTe.Filial,
						Chave = varCTe.Chave,
						Status = clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR,
						Reason = "Frete por conta do Terceiros mas CTe emitido para Destinatário(FOB)"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStatus);
				}
				else if (clsFunction.IsEqual(varModFrete, "2") && clsFunction.IsEqual(tomaId, emitID))
				{
					DocStatus varclsDocStatus = new DocStatus()
					{
						Filial = varCTe.Filial,
						Chave = varCTe.Chave,
						Status = clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR,
						Reason = "Frete por conta do Terceiros mas CTe emitido para Remetente(CIF)"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStatus);
				}
				else if (clsFunction.IsEqual(varModFrete, "3") && !clsFunction.IsEqual(emitIdCTe, emitID))
				{
					DocStatus varclsDocStatus = new DocStatus()
					{
						Filial = varCTe.Filial,
						Chave = varCTe.Chave,
						Status = clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR,
						Reason = "Transporte Próprio por conta do Remetente mas CTe emitido por Terceiros"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStatus);
				}
				else if (clsFunction.IsEqual(varModFrete, "4") && !clsFunction.IsEqual(emitIdCTe, destinId))
				{
					DocStatus varclsDocStatus = new DocStatus()
					{
						Filial = varCTe.Filial,
						Chave = varCTe.Chave,
						Status = clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR,
						Reason = "Transporte Próprio por conta do Destinatário, mas CTe emitido por Terceiros"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStatus);
				}
				else if (clsFunction.IsEqual(varModFrete, "9"))
				{
					DocStatus varclsDocStatus = new DocStatus()
					{
						Filial = varCTe.Filial,
						Chave = varCTe.Chave,
						Status = clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR,
						Reason = "CTE emitido para uma NFe sem incidência de Frete"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStatus);
				}
			}
			return varclsReturn;
		}
	}
}
