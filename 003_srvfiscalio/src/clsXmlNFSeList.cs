/*
 * Unpacks a batch of distributed documents. Each DistribuicaoNSU element carries an ArquivoXml
 * payload, which is base64-decoded, unzipped and parsed, then given to whichever handler the
 * factory picks for it. Each handler saves its document with its own copy of the caller's options,
 * and the values they return are merged into one result. The first failing save ends the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;
using Document = data.fiscal.io.Document;

namespace srv.fiscal.io
{
	public class clsXmlNFSeList : clsAbsXmlObject, intXmlObject
	{
		protected clsXmlHelper _clsXmlHelper = new clsXmlHelper();

		public clsXmlNFSeList(Configuration pclsConfig, bool pReload)
		{
			_clsConfig = pclsConfig;
			_Reload = pReload;
		}

		public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
		{
			clsReturn varclsReturnFunc = new clsReturn();
			var varclsFactory = new clsXmlFactory();
			var varclsDataFilial = new clsDataFilial();

			try
			{
				XmlNodeList varDistribuicaoList = pOptions.ParXmlObject.GetElementsByTagName("DistribuicaoNSU");

				// An empty list marks the file as not valid and adds message 888, and the error
				// check below then returns before the loop.
				if (varDistribuicaoList != null && varDistribuicaoList.Count <= 0)
				{
					varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
					varclsReturnFunc.AddMessage(new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, ""));
				}

				if (varclsReturnFunc.HasError) return varclsReturnFunc;

				foreach (XmlElement xmlDistribuicaoNSU in varDistribuicaoList)
				{
					// Entries whose decoded content comes back empty are skipped.
					var varXmlStr = _clsXmlHelper.Get(xmlDistribuicaoNSU, "DistribuicaoNSU", "ArquivoXml", clsXmlHelper.enReturn.Base64Decode);
					
					if (!clsFunction.IsEmpty(varXmlStr))
					{
						var varXmlText = clsCompress.funcUnzipText(varXmlStr);

						XmlDocument varXmlDocument = clsXmlHandler.funcGetStr(varXmlText);

						// A document no handler recognises is passed over; the entries after it
						// are still saved.
						intXmlObject varclsXmlObj = await varclsFactory.funcGetClassAsync(_clsConfig, varXmlDocument, _Reload);

						if (varclsXmlObj == null)
						{
							continue;
						}

						// Each entry gets its own clone of the options, with ParXmlObject pointed
						// at that entry's parsed document.
						clsXmlObjOption options = pOptions.GetClone();
						options.ParXmlObject = varXmlDocument;

						clsReturn varclsReturnSave = await varclsXmlObj.funcSaveXmlObjAsync(options);

						// Values merged from earlier entries are dropped here, since only the
						// failing save's result goes back.
						if (varclsReturnSave.HasError)
						{
							return varclsReturnSave;
						}

						varclsReturnFunc.Values.AddRange(varclsReturnSave.Values);
					}
				}
			}
			catch (Exception ex)
			{
				// An exception from any step, such as unzipping or parsing, ends the batch and is
				// reported through the result instead of propagating.
				varclsReturnFunc.AddException(ex);
			}
			return varclsReturnFunc;
		}
	}
}
