/*
 * Builds a CONEMB EDI file for one CTe. The access key is checked for a CTe model. The Document
 * row is taken from the caller or loaded by branch CNPJ and key, and its stored XML file is
 * located and parsed. Six line handlers then each render records from the row and the parsed XML,
 * and the records are joined with line breaks. The text is either returned in simulation mode or
 * passed to funcCreatePhysicalFile. A handler error is returned as is and stops the build, and
 * exceptions are caught and turned into an error message carrying the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsEdiConemb : clsAbsEdiObject, intEdiObject
    {
        public clsEdiConemb(Configuration pclsConfig, intXmlObject pXmlObject)
        {
			_clsConfig = pclsConfig;
			_XmlObject = pXmlObject;
		}
		
        /// <summary>
        /// Passes the CONEMB type and true to the inherited overload, so callers supply only
        /// channel, name and simulation flag.
        /// </summary>
        public async Task<clsReturn> funcGetNameAsync(Channel pclsChannel, String pTransName, bool pSimulate)
		{
		    return await funcGetNameAsync(pclsChannel, pTransName, pSimulate, enEdiType.EditConemb, true);
		}
        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, String pChave, Document pclsDoc, bool pSimulate = false)
		{
			var varclsReturnFunc = new clsReturn();

			try
			{
                var varDocKey = clsFunction.funcGetDFeKey(pChave);
				// A key whose model is not CTe returns early with a W-type message and ActionDone
				// left unset, so nothing is written.
				if (!clsFunction.funcIsCTe(clsFunction.funcGetDFeModel(varDocKey)))
				{				
					var sMessage = "EDI Conemb deve ser gerado a partir de XML de CTe.";
					varclsReturnFunc.AddMessage(new clsMessage("W", "9999", sMessage, null, ""));	
					return varclsReturnFunc;
				}

				var varclsDoc = pclsDoc;
				// A document passed by the caller is used as is; only when it is null is it read
				// from the database by branch CNPJ and key.
				if (varclsDoc == null)
				{
                    varclsDoc =  await new clsDataDoc().funcGetItemByKeyAsync(pclsFilial.CNPJ, varDocKey);
				}

				if (varclsDoc == null)
				{
					var sMessage = $@"Documento não encontrado no banco de dados. Chave {varDocKey}";
					varclsReturnFunc.AddMessage(new clsMessage("E", "9999", sMessage, null, ""));
					return varclsReturnFunc;
				}

                var sDocFile = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, varclsDoc, "XML");
				// File.Exists also returns false for a null or empty path, so an empty lookup
				// result ends here too.
				if (!File.Exists(sDocFile))
				{
					var sMessage = $@"XML não encontrado para gerar o EDI Conemb. Arquivo : {sDocFile}";
					varclsReturnFunc.AddMessage(new clsMessage("E", "9999", sMessage, null, ""));	
					return varclsReturnFunc;
				}

				varclsReturnFunc = funcGetDocObject(sDocFile);
				var varXmlObject = (XmlDocument) varclsReturnFunc.GetObject("Object");

				var bIsTrace = false;
				// Tracing is switched on for every handler when the channel has a non-empty
				// Trace_Active value.
				if (pclsChannel != null && !clsFunction.IsEmpty(pclsChannel.Trace_Active))
				{
				    bIsTrace = true;
				}

				// The list order is the record order in the file: 000, 320, 321, 322, 329, 323.
				// Only the 322 handler receives the key.
				var varHandlerList = new List<intEdiLine>
				{
				    new clsEdiConembLine01_000(bIsTrace),
                    new clsEdiConembLine02_320(bIsTrace),
                    new clsEdiConembLine03_321(bIsTrace),
                    new clsEdiConembLine04_322(bIsTrace, pChave),
                    new clsEdiConembLine05_329(bIsTrace),
                    new clsEdiConembLine06_323(bIsTrace),
				};
                var cFileContent = string.Empty;
                var nLinesSource = 1;
                foreach (var objeto in varHandlerList)
                {				    
                    var cReturnLine = await objeto.funcGetLineAsync(pclsFilial, varclsDoc, varXmlObject);
				    if (cReturnLine.HasError)
				    {				        
				        return cReturnLine;
				    }

				    var sResulLine = (StringBuilder)cReturnLine.GetObject("LINE");
                    cFileContent = $@"{cFileContent}{sResulLine}";

                    // Adds a line break after every handler's output but the last: with six
                    // handlers, breaks follow outputs one to five and the file does not end with
                    // one.
                    if (nLinesSource < varHandlerList.Count)
                    {
                        cFileContent += Environment.NewLine;
                    }

                    nLinesSource += 1;
                }

                // Simulation returns the joined text under CONTENT and marks the action done
                // without creating a file.
                if (pSimulate)
                {
                    varclsReturnFunc.AddValue(new clsValue("CONTENT", cFileContent));
                    varclsReturnFunc.ActionDone = true;
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcCreatePhysicalFile(pclsFilial, pclsChannel, enEdiType.EditConemb, varclsDoc, cFileContent);
                if (!varclsReturnFunc.HasError)
				{
					varclsReturnFunc.ActionDone = true;
				}				
			}
			catch (Exception ex)
			{
				var sMessage = $@"Não possível gerar o EDI Conemb para o XML {pChave}";
				varclsReturnFunc.AddMessage(new clsMessage("E", "9999", sMessage, ex, ""));
			}
			return varclsReturnFunc;
		}
	}
}
