/*
 * Provides the DANFSe PDF for an NFSe key. It looks for a local file first, then for a file taken
 * from the XML object's stored binaries, and finally generates one with clsNFSeDownPdf and fetches
 * it again. funcGenerateAsync returns the path as FILEPATH, while funcGetReportAsync loads the
 * same file into a PdfiumViewer document returned as Object. Both report failures as message 9999
 * instead of throwing.
 */
using data.fiscal.io;
using PdfiumViewer;
using System;
using System.IO;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPDFNFSeDoc : clsAbsPdfObject, intPdfObject
    {
        #region ..: Construtor :..

        /// <summary>
        /// The XML object supplies stored binaries and is also handed to the DANFSe generator.
        /// </summary>
        public clsPDFNFSeDoc(intXmlObject pXmlObject)
        {
            _XmlObject = pXmlObject;
        }

        #endregion

        #region ..: Método :..

        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The thread culture is set before any path or file is built.
                clsFunction.funcSetThreadCulture();

                //Obtém o arquivo PDF para xml passado
                string varPDFPath = funcGetFilePath(pclsFilial, pChave);

                if (!File.Exists(varPDFPath))
                {
                    //Tenta obter um XML do banco de dados
                    varPDFPath = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "PDF");
                }

                if (!File.Exists(varPDFPath))
                {
                    var DANFSE = new clsNFSeDownPdf(pclsFilial, _XmlObject);
                    varclsReturnFunc = await DANFSE.funcGenerateDANFSeAsync(pChave);
                    // A failed generation is returned as it is; otherwise the file is looked up
                    // again.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;

                    varPDFPath = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "PDF"); 
                }

                // Clearing drops any generation messages, so a successful call carries only the
                // FILEPATH value.
                varclsReturnFunc.Clear();
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varPDFPath));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                String exMessage = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", exMessage, ex, ""));
            }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();

                //Obtém o arquivo PDF para xml passado
                string varPDFPath = funcGetFilePath(pclsFilial, pChave);

                if (!File.Exists(varPDFPath))
                {
                    //Tenta obter um XML do banco de dados
                    varPDFPath = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "PDF");
                }

                if (!File.Exists(varPDFPath))
                {
                    var DANFSE = new clsNFSeDownPdf(pclsFilial, _XmlObject);
                    // Generation errors are not checked here; if the file is still missing, the
                    // read below throws and the result gets message 9999.
                    await DANFSE.funcGenerateDANFSeAsync(pChave);

                    varPDFPath = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "PDF");
                }

                // The whole file is read into memory first, so the loaded document does not hold
                // the file open.
                PdfiumViewer.IPdfDocument varOjbReturn = PdfiumViewer.PdfDocument.Load(new MemoryStream(System.IO.File.ReadAllBytes(varPDFPath)));

                varclsReturnFunc.AddValue(new clsValue("Object", varOjbReturn));
            }
            catch (Exception ex)
            {
                String exMessage = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", exMessage, ex, ""));
            }

            return varclsReturnFunc;
        }

        #endregion

    }
}
