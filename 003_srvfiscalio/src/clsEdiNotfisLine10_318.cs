using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
	/// <summary>
	/// Builds the "318" totals line from document values.
	/// </summary>
	public class clsEdiNotfisLine10_318 : clsAbsEdiObject, intEdiLine
	{
		public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
		{
			var varclsReturnFunc = new clsReturn();
			try
			{
				Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
				Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

				var varFileLine = new StringBuilder();
				varFileLine.Append("318");

				// Values are stripped of separators but neither cut nor reformatted, so a value
				// longer than its width widens the line, and the stored decimal places decide the
				// implied decimals.
				varFileLine.Append(clsFunction.funcClearSpecialCaracter(pclsDocument.Valor).PadLeft(15, '0'));
				varFileLine.Append(clsFunction.funcClearSpecialCaracter(pclsDocument.VolPesoB).PadLeft(7, '0'));
				// A field of 15 zeros is written here without reading any document value.
				varFileLine.Append('0', 15);
				varFileLine.Append(clsFunction.funcClearSpecialCaracter(pclsDocument.VolQuant).PadLeft(15, '0'));
				varFileLine.Append(clsFunction.funcClearSpecialCaracter(pclsDocument.VlrTotFrete).PadLeft(15, '0'));
				varFileLine.Append(clsFunction.funcClearSpecialCaracter(pclsDocument.VlrTotSeg).PadLeft(15, '0'));
				varFileLine.Append(' ', 147);

				varclsReturnFunc.AddValue(new clsValue("LINE", varFileLine));
			}
			catch (Exception ex)
			{
				var sMessage = "Não possível gerar o EDI Notfis para o XML " + pclsDocument.Chave;
				varclsReturnFunc.AddMessage(new clsMessage("E", "9999", sMessage, ex, ""));
			}
			return varclsReturnFunc;
		}

		public override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false)
		{
			throw new NotSupportedException();
		}
	}
}
