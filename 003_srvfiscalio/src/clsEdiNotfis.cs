/*
 * Turns one NFe, stored as XML, into a fixed-width EDI Notfis text file. funcGenerateAsync first
 * checks that the access key names an NFe. It then loads the document record when the caller did
 * not pass one, finds the XML file on disk and parses it. The same filial, document and
 * XmlDocument go to ten line builders in a fixed order, and their output is joined. The text is
 * either returned as is (simulation) or handed to funcCreatePhysicalFile, and every failure comes
 * back as a message in the result rather than as an exception.
 */
using System;
using data.fiscal.io;
using NLog;
using util.fiscal.io;
using ut=util.fiscal.io;
using data=data.fiscal.io;
using System.Threading.Tasks;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;

namespace srv.fiscal.io {
    public class clsEdiNotfis : clsAbsEdiObject, intEdiObject {
        public clsEdiNotfis(Configuration pclsConfig, intXmlObject pXmlObject) {
            _clsConfig = pclsConfig;
            _XmlObject = pXmlObject;
        }

        public async Task<clsReturn> funcGetNameAsync(Channel pclsChannel, string pTransName, bool pSimulate)
        {
            // Fixes the EDI type to Notfis for the name lookup; the trailing true is passed
            // through unchanged.
            return await funcGetNameAsync(pclsChannel, pTransName, pSimulate, enEdiType.EdiNotFis, true);
        }

        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false) {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The document key is derived from pChave first, and its model code decides the
                // path: any model other than NFe returns at once with only a warning ("W") message
                // and no content.
                string varDocKey = clsFunction.funcGetDFeKey(pChave);
                if (!clsFunction.funcIsNFe(clsFunction.funcGetDFeModel(varDocKey)))
                {
                    string varMessage = "EDI Notfis deve ser gerado a partir de XML de NFe.";
                    varclsReturnFunc.AddMessage(new clsMessage("W", "9999", varMessage, null, ""));
                    return varclsReturnFunc;
                }

                // A document passed in by the caller is used as is. Only when it is null is it
                // read from the database by the filial's CNPJ and the derived key, and a miss on
                // both ends with an error.
                Document varclsDoc = pclsDoc;
                if (varclsDoc == null)
                {
                    varclsDoc = await new clsDataDoc().funcGetItemByKeyAsync(((Filial)pclsFilial).CNPJ, varDocKey);
                }
                if (varclsDoc == null)
                {
                    string varMessage = "Documento não encontrado no banco de dados. Chave " + varDocKey;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, null, ""));
                    return varclsReturnFunc;
                }

                // The XML path comes from the XML object given to the constructor. The existence
                // check runs before parsing, so a missing file is reported with its path.
                string filePath   = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, varclsDoc, "XML");
                if (!System.IO.File.Exists(filePath))
                {
                    string varMessage = "XML não encontrado para gerar o EDI Notfis. Arquivo : " + filePath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, null, ""));
                    return varclsReturnFunc;
                }

                // The result object is replaced here, so messages from the parse step travel with
                // the rest of the run; the parsed document is read back under the key "Object".
                varclsReturnFunc = funcGetDocObject(filePath);
                XmlDocument varXmlObject = (XmlDocument)varclsReturnFunc.GetObject("Object");

                // This list fixes the record order: header 000, then 310, 311, 312, 313, 333, 314,
                // 315, 317 and 318. Every builder receives the same three inputs and returns its
                // text under "LINE".
                List<intEdiLine> varHandlerList = new List<intEdiLine>();
                varHandlerList.Add(new clsEdiNotfisLine01_000());
                varHandlerList.Add(new clsEdiNotfisLine02_310());
                varHandlerList.Add(new clsEdiNotfisLine03_311());
                varHandlerList.Add(new clsEdiNotfisLine04_312());
                varHandlerList.Add(new clsEdiNotfisLine05_313());
                varHandlerList.Add(new clsEdiNotfisLine06_333());
                varHandlerList.Add(new clsEdiNotfisLine07_314());
                varHandlerList.Add(new clsEdiNotfisLine08_315());
                varHandlerList.Add(new clsEdiNotfisLine09_317());
                varHandlerList.Add(new clsEdiNotfisLine10_318());

                // The counter adds a line break after every record except the last, so ten records
                // give nine breaks and no trailing newline. The first builder that reports an
                // error ends the run, and its result is returned in place of the file.
                string varFileContent = string.Empty;
                int varCounter = 1;
                foreach (intEdiLine varHandlerItem in varHandlerList) {
                    clsReturn varclsRetItem = await varHandlerItem.funcGetLineAsync(pclsFilial, varclsDoc, varXmlObject);
                    if (varclsRetItem.HasError) {
                        return varclsRetItem;
                    }

                    StringBuilder varsbLineContent = (StringBuilder)varclsRetItem.GetObject("LINE");
                    varFileContent += varsbLineContent;
                    if(varCounter < varHandlerList.Count) {
                        varFileContent += Environment.NewLine;
                    }
                    varCounter += 1;
                }

                // Simulation stops before any file is written and returns the joined text under
                // "CONTENT", marked as done.
                if (pSimulate) {
                    varclsReturnFunc.AddValue(new clsValue("CONTENT", varFileContent));
                    varclsReturnFunc.ActionDone = true;
                    return varclsReturnFunc;
                }

                // The write result, with its messages, becomes the return value; ActionDone is set
                // only when the write raised no error.
                varclsReturnFunc = await funcCreatePhysicalFile(pclsFilial, pclsChannel, enEdiType.EdiNotFis, varclsDoc, varFileContent);
                if (!varclsReturnFunc.HasError) {
                    varclsReturnFunc.ActionDone = true;
                }
            } catch (Exception ex) {
                string varMessage = "Não possível gerar o EDI Notfis para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }

            return varclsReturnFunc;
        }
    }
}
