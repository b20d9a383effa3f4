/*
 * Decides whether an NFe with a freight mode still lacks its transport document, and writes or
 * clears pending statuses on that NFe. Modes 0–2 look for linked non-cancelled CTe, and modes 3–4
 * look for linked non-cancelled MDFe. Any of these clears the three pending statuses: a registered
 * link event, a linked MDFe, a linked document when the NFe names no carrier, or a CTe from the
 * carrier named in the NFe. Otherwise NFE_TRANSPORT_PENDEN plus a sender or collect pending status
 * is inserted. Non-NFe input is mapped to the NFe it references, as in the other tasks.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
	public class clsTaskNFePendCTe : clsAbsAnalizer, intTaskAnalizer
	{
		/// <summary>
		/// Reads events recorded against the NFe, used to see whether a CTe or MDFe link event
		/// exists.
		/// </summary>
		private clsDataEvent varclsDataEvent = new clsDataEvent();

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
					foreach (Document varNFeItem3 in await funcGetNFeListByDocKeyAsync(pDocument.Chave))
					{
						clsReturn varclsReturnModA1 = await funcAnalizeDocAsync(varNFeItem3);
						varclsReturnFunc.AddRange(varclsReturnModA1.Messages);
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
		/// The checks run in a fixed order, and each early return skips everything after it. The
		/// returned clsReturn is always empty; the effects are status writes only.
		/// </summary>
		private async Task<clsReturn> funcAnalizeDocAsync(Document pDocNFe)
		{
			clsReturn varclsReturn = new clsReturn();
			DocStatus varclsDocStat = new DocStatus();

			//检查是否是NFe文档
			if (!clsFunction.funcIsNFe(pDocNFe.Model)) return varclsReturn;
			//检查XML是否存在
			if (clsFunction.IsEmpty(pDocNFe.HasXml)) return varclsReturn;
			//检查运费模式是否为空
			if (clsFunction.IsEmpty(pDocNFe.ModFrete)) return varclsReturn;
			//检查文档是否已取消
			if (!clsFunction.IsEmpty(pDocNFe.Canceled))
			{
				// A cancelled NFe has its pending statuses cleared and is not checked further.
				await this.funcRemoveStatusIntAsync(pDocNFe);
				return varclsReturn;
			}
			string varModFrete = clsFunction.funcGetValue(pDocNFe.ModFrete, "");
			//检查是否无运费模式
			if (clsFunction.IsEqual(varModFrete, "9"))
			{
				// Mode 9 returns without touching any status, so earlier pending rows stay as they
				// are.
				return varclsReturn;
			}
			//获取承运商CNPJ根
			string varNFeTranspRoot = this.funcGetCNPJRoot(pDocNFe.TranspID);
			bool varHasCTeDocOrMDFeDoc = false;
			//获取CTe列表
			List<Document> varCTeList = new List<Document>();
			List<Document> varCTeListStep02 = new List<Document>();
			//FOB/CIF
			if (clsFunction.IsEqual(varModFrete, "0", "1", "2", false))
			{
				varCTeList = await funcGetCTeListByRefKeyAsync(pDocNFe.Chave);
				varCTeListStep02 = new List<Document>();
				foreach (Document varCTeItem in varCTeList)
				{
					if (clsFunction.IsEmpty(varCTeItem.Canceled))
					{
						varCTeListStep02.Add(varCTeItem);
					}
				}
				// A link event on the NFe clears pending statuses even if no linked CTe is stored.
				string varCodPad = varclsDFeCodes.GetCTeLinkedToNFe();
				Event varEventItem = await this.varclsDataEvent.funcGetItemByChaveTpEventoAsync(pDocNFe.Chave, varCodPad);
				if (varEventItem != null)
				{
					await this.funcRemoveStatusIntAsync(pDocNFe);
					return varclsReturn;
				}
				//检查是否有CTe列表
				if (varCTeListStep02.Count != 0)
				{
					varHasCTeDocOrMDFeDoc = true;
				}
			}
			//获取MDFe列表
			List<Document> varMDFeList = new List<Document>();
			List<Document> varMDFeListStep02 = new List<Document>();
			//Own transport
			if (clsFunction.IsEqual(varModFrete, "3", "4", false))
			{
				varMDFeList = await funcGetMDFeListByRefKeyAsync(pDocNFe.Chave);
				varMDFeListStep02 = new List<Document>();
				foreach (Document varMDFeItem in varMDFeList)
				{
					if (clsFunction.IsEmpty(varMDFeItem.Canceled))
					{
						varMDFeListStep02.Add(varMDFeItem);
					}
				}
				string varCodPad = varclsDFeCodes.GetMDFeLinkedToNFe();
				Event varEventItem = await this.varclsDataEvent.funcGetItemByChaveTpEventoAsync(pDocNFe.Chave, varCodPad);
				if (varEventItem != null)
				{
					await this.funcRemoveStatusIntAsync(pDocNFe);
					return varclsReturn;
				}
				//检查是否有MDFe列表
				if (varMDFeListStep02.Count != 0)
				{
					varHasCTeDocOrMDFeDoc = true;
				}
			}
			string collectType = "";
			// With no carrier, a linked document clears the pending statuses. Without one, control
			// falls through to the final pending insert.
			if (clsFunction.IsEmpty(varNFeTranspRoot))
			{
				if (varHasCTeDocOrMDFeDoc)
				{
					await this.funcRemoveStatusIntAsync(pDocNFe);
					return varclsReturn;
				}
			}
			else
			{
				// With a carrier named but no linked document, both pending statuses are inserted
				// here and the method returns.
				if (!varHasCTeDocOrMDFeDoc)
				{
					varclsDocStat = new DocStatus()
					{
						Filial = pDocNFe.Filial,
						Chave = pDocNFe.Chave,
						Status = "NFE_TRANSPORT_PENDEN",
						Reason = "NFe com Modalidade de Frete mas sem CTe vinculado na SEFAZ"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStat);
					// When the emitter is the branch itself it is the sender, so the second status
					// is NFE_SENDERT_PENDENCY; otherwise it is NFE_COLLECT_PENDENCY.
					if (clsFunction.IsEqual(pDocNFe.EmitID, pDocNFe.Filial))
					{
						collectType = "NFE_SENDERT_PENDENCY";
					}
					else
					{
						collectType = "NFE_COLLECT_PENDENCY";
					}
					varclsDocStat = new DocStatus()
					{
						Filial = pDocNFe.Filial,
						Chave = pDocNFe.Chave,
						Status = collectType,
						Reason = "NFe com Modalidade de Frete mas sem CTe vinculado na SEFAZ"
					};
					await this.varclsDataDocStat.funcInsertAsync(varclsDocStat);
					return varclsReturn;
				}
			}

			// Any live linked MDFe is enough; its issuer is not compared with the carrier.
			if (varMDFeListStep02.Count != 0)
			{
				await this.funcRemoveStatusIntAsync(pDocNFe);
				return varclsReturn;
			}
			//检查CTe列表
			foreach (Document varCTeListStep in varCTeListStep02)
			{
				string varCTeRoot = this.funcGetCNPJRoot(varCTeListStep.EmitID);
				if (clsFunction.IsEqual(varNFeTranspRoot, varCTeRoot))
				{
					await this.funcRemoveStatusIntAsync(pDocNFe);
					return varclsReturn;
				}
			}
			// Reached when no linked document came from the named carrier, or when the NFe names
			// no carrier and has no linked document.
			varclsDocStat = new DocStatus();
			{
				varclsDocStat.Filial = pDocNFe.Filial;
				varclsDocStat.Chave = pDocNFe.Chave;
				varclsDocStat.Status = "NFE_TRANSPORT_PENDEN";
				varclsDocStat.Reason = "NFe sem CTe. Falta CTe da transportadora descrita no XML";
				await this.varclsDataDocStat.funcInsertAsync(varclsDocStat);
			}
			if (clsFunction.IsEqual(pDocNFe.EmitID, pDocNFe.Filial))
			{
				collectType = "NFE_SENDERT_PENDENCY";
			}
			else
			{
				collectType = "NFE_COLLECT_PENDENCY";
			}
			varclsDocStat = new DocStatus()
			{
				Filial = pDocNFe.Filial,
				Chave = pDocNFe.Chave,
				Status = collectType,
				Reason = "NFe com Modalidade de Frete mas sem CTe vinculado na SEFAZ"
			};
			await this.varclsDataDocStat.funcInsertAsync(varclsDocStat);
			return varclsReturn;
		}

		/// <summary>
		/// Clears all three pending statuses for the NFe in one call and returns the data layer's
		/// count.
		/// </summary>
		private async Task<int> funcRemoveStatusIntAsync(Document pclsDoc)
		{
			List<string> varStatusList = new List<string>
			{
				"NFE_TRANSPORT_PENDEN",
				"NFE_SENDERT_PENDENCY",
				"NFE_COLLECT_PENDENCY"
			};
			return await this.funcRemoveByStatusListAsync(pclsDoc, varStatusList);
		}

		/// <summary>
		/// Returns the first eight characters of the id. A null or empty id gives an empty string,
		/// and an id shorter than eight characters makes Substring throw, which is caught and also
		/// gives an empty string.
		/// </summary>
		private string funcGetCNPJRoot(string pPartnerId)
		{
			try
			{
				if (string.IsNullOrEmpty(pPartnerId))
				{
					return string.Empty;
				}
				return pPartnerId.Substring(0, 8);
			}
			catch
			{
			}
			return string.Empty;
		}
	}
}
