/*
 * Renders the 318 record of a NOTFIS file from the document's Valor, VolPesoB, VolQuant,
 * VlrTotFrete and VlrTotSeg strings. Each is cut and zero-padded to its width, with a zero field
 * between weight and quantity. It returns the record under LINE, or an error message carrying the
 * key.
 */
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

				// Values are stripped of separators and cut to their width but not reformatted, so
				// the stored decimal places decide the implied decimals.
				varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.Valor), 0, 15).PadLeft(15, '0'));
				varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.VolPesoB), 0, 7).PadLeft(7, '0'));
				// Fifteen zeros fill a field that has no source value here.
				varFileLine.Append('0', 15);
				varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.VolQuant), 0, 15).PadLeft(15, '0'));
				varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.VlrTotFrete), 0, 15).PadLeft(15, '0'));
				varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.VlrTotSeg), 0, 15).PadLeft(15, '0'));
				// 147 spaces end the record; with every field at its width it is
				// 3+15+7+15+15+15+15+147 = 232 characters.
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
