using System;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
	/// <summary>
	/// Handles a distribution list: each docZip entry is unzipped, turned into its own XML document
	/// and saved by the handler the factory picks for it.
	/// </summary>
	public class clsXmlDFeList : clsAbsXmlObject, intXmlObject
	{
		#region Construtor

		public clsXmlDFeList(Configuration pclsConfig, bool pReload)
		{
			_clsConfig = pclsConfig;
			_Reload = pReload;
		}

		#endregion

		#region Métodos

		public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
		{
			clsReturn varclsReturnFunc = new clsReturn();
			clsXmlFactory varclsFactory = new clsXmlFactory();
			clsDataFilial varclsDataFilial = new clsDataFilial();

			try
			{
				XmlDocument varXmlDocument = pOptions.ParXmlObject;

				// Obtém a lista de documentos
				XmlNodeList varXmlDetList = varXmlDocument.GetElementsByTagName(@"docZip");

				// With a null node list this comparison is false, so only an empty list is
				// rejected here.
				if (varXmlDetList?.Count < 1)
				{
					varclsReturnFunc.AddValue(
						new clsValue(@"ProcType", enProcessType.enXmlNotValid));

					clsMessage varclsMessage = new clsMessage(
						@"E", @"888", @"Não foi possível ler uma ou mais tags do arquivo XML.", null, string.Empty);
					varclsReturnFunc.AddMessage(varclsMessage);
				}

				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				// Recupera o cnpj da filial
				string varString;

				varString = _clsHelper.Get(pOptions.ParXmlObject, @"distDFeInt", @"CNPJ");

				if (clsFunction.IsEmpty(varString) && pOptions.ParFilial == null)
				{
					varclsReturnFunc.AddValue(
						new clsValue(@"ProcType", enProcessType.enXmlNotValid));

					clsMessage varclsMessage = new clsMessage(
						@"E", @"888", @"Não foi possível ler uma ou mais tags do arquivo XML.", null, string.Empty);
					varclsReturnFunc.AddMessage(varclsMessage);
					return varclsReturnFunc;
				}
				else
				{
					// When the branch CNPJ tag is read, the branch found for it takes precedence
					// over any branch already in the options.
					FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varString);

					if (varclsFilial != null)
					{
						pOptions.ParFilial = varclsFilial;
					}
				}

				// Executa o loop na lista para processar cada xml
				foreach (XmlElement varchildNode in varXmlDetList)
				{
					// Descompacta o arquivo para obter seu conteúdo original
					string varDecompactedString = clsCompress.funcUnzipText(varchildNode.InnerXml);

					// Cria o documento xml de acordo com o conteúdo
					XmlDocument varXmlDocumentChild = clsXmlHandler.funcGetStr(varDecompactedString);

					// Cria o objeto que irá tratar o xml
					intXmlObject varclsXmlObj = await varclsFactory.funcGetClassAsync(_clsConfig, varXmlDocumentChild, _Reload);

					if (varclsXmlObj == null)
					{
						// An entry no handler recognises is passed over; the entries after it
						// are still saved.
						continue;
					}

					// Outras propriedades que atendem ao processo
					clsXmlObjOption varclsXmlObjOption = pOptions.GetClone();
					// Each entry gets its own options clone so replacing the XML does not change
					// the caller's options.
					varclsXmlObjOption.ParXmlObject = varXmlDocumentChild;

					// Trata o objeto
					clsReturn varclsReturnObj = await varclsXmlObj.funcSaveXmlObjAsync(varclsXmlObjOption);

					if (varclsReturnObj.HasError)
					{
						// The first failing entry ends the loop and its result replaces the values
						// collected so far.
						return varclsReturnObj;
					}

					varclsReturnFunc.Values.AddRange(varclsReturnObj.Values);
				}
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddException(ex);
			}

			return varclsReturnFunc;
        }

        #endregion
    }
}
