/*
 * Prints fiscal documents that have XML and asks for printer settings once per batch.
 * funcSendDocsAsync filters the selection, hands it to the inherited long-runner execution and
 * turns the outcome into one error, cancel or success message. funcRunItemAsync handles a single
 * document: it resolves the branch, builds the report through the XML and PDF factories, and
 * prints either a FastReport Report or a PdfiumViewer PdfDocument. The varPrintSettings field
 * carries the chosen printer from the first printed document to the rest of the batch.
 */
using FastReport;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using data.fiscal.io;
using PdfiumViewer;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPrinterService : clsAbsLongRunner
    {
        /// <summary>
        /// Null means no printer has been chosen yet. The first dialog of a batch sets it, and each
        /// later document reuses it, so the user is asked only once.
        /// </summary>
        private PrinterSettings varPrintSettings;

        public async Task<clsReturn> funcSendDocsAsync(List<Document> pDocList)
        {
            var varclsReturnFunc = new clsReturn();
            string msgForm = "Imprimindo documentos... [ {1} % ]";

            try
            {
                // Cleared at the start of every batch so that a new batch shows the print dialog
                // again.
                varPrintSettings = null;
                OnEventLongRunner("Imprimindo documentos ...", null);
                // Only documents whose HasXml converts to true are sent. If none qualify, the user
                // gets a message and nothing is executed.
                var varList = pDocList.Where(doc => doc.HasXml.funcConvStrToBool()).ToList();
                if (varList.Count() <= 0)
                {
                    varclsReturnFunc.Clear();
                    varclsReturnFunc.AddMessage(new clsMessage("S", "999", "O(s) documento(s) selecionado(s) não possui(em) XML."));
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcExecuteAsync(varList, true, msgForm, null);
                // Errors are returned as they are. Cancellation is checked only after that, and
                // both the cancel and the success outcome replace earlier messages with a single
                // message.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                if (varclsReturnFunc.UserCancel)
                {
                    varclsReturnFunc.Clear();
                    varclsReturnFunc.AddMessage(new clsMessage("S", "999", "Impressão cancelada com sucesso."));
                    return varclsReturnFunc;
                }

                varclsReturnFunc.Clear();
                varclsReturnFunc.AddMessage(new clsMessage("S", "999", "Impressão realizada com sucesso."));

            }
            catch (Exception varException)
            {
                varclsReturnFunc.AddException(varException);
            }

            return varclsReturnFunc;

        }

        protected override async Task<clsReturn> funcRunItemAsync(Configuration pclsConfig, Document pclsDoc, bool pEvt, IEnumerable<Channel> pChannelList = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varclsFilView = await clsSrvGeral.funcGetFilialAsync(pclsDoc.Filial);
                // A missing branch or an empty HasXml ends this item with a fresh result and
                // prints nothing.
                if (varclsFilView == null)
                {
                    return varclsReturnFunc;
                }

                if (pclsDoc.HasXml.IsEmpty())
                    return varclsReturnFunc;

                var varclsXmlObject = new clsXmlFactory().funcGetDocClass(pclsConfig, pclsDoc.Model);


                varclsReturnFunc = await new clsPdfFactory().funcGetDocClass(varclsXmlObject, pclsDoc.Model).funcGetReportAsync(varclsFilView, pclsDoc.Chave, pclsDoc);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // The factory result holds the printable object under the key Object. Its exact
                // runtime type picks the printing path, so a subclass of either type matches
                // neither branch and nothing is printed.
                var varobjDocument = varclsReturnFunc.GetObject("Object");
                if (varobjDocument == null)
                {
                    return varclsReturnFunc;
                }

                if (varobjDocument.GetType().Equals(typeof(Report)))
                {
                    var varDocument = (Report)varobjDocument;
                    // ShowPrintDialog is called only for the first Report of a batch; a null
                    // setting afterwards is treated as user cancellation.
                    if (varPrintSettings == null)
                    {
                        varDocument.ShowPrintDialog(out varPrintSettings);
                    }

                    if (varPrintSettings == null)
                    {
                        varclsReturnFunc.UserCancel = true;
                        return varclsReturnFunc;
                    }

                    // The chosen printer, copies and duplex are copied onto the report, and its
                    // own dialog is switched off so that Print does not prompt again.
                    varDocument.PrintSettings.Printer = varPrintSettings.PrinterName;
                    varDocument.PrintSettings.Copies = varPrintSettings.Copies;
                    varDocument.PrintSettings.Duplex = varPrintSettings.Duplex;
                    varDocument.PrintSettings.ShowDialog = false;

                    varDocument.Print();
                    return varclsReturnFunc;
                }

                if (varobjDocument.GetType().Equals(typeof(PdfDocument)))
                {

                    // The same once-per-batch rule applies here through a WinForms PrintDialog;
                    // any result other than OK leaves the settings null and cancels.
                    if (varPrintSettings == null)
                    {
                        var dialog = new PrintDialog();
                        if (dialog.ShowDialog().Equals(DialogResult.OK))
                        {
                            varPrintSettings = dialog.PrinterSettings;
                        }
                        else
                        {
                            varPrintSettings = null;
                        }
                    }

                    if (varPrintSettings == null)
                    {
                        varclsReturnFunc.UserCancel = true;
                        return varclsReturnFunc;
                    }

                    PrintDocument varDocument = ((PdfDocument)varobjDocument).CreatePrintDocument();
                    varDocument.DocumentName = pclsDoc.Chave;
                    varDocument.PrinterSettings = varPrintSettings;
                    // StandardPrintController prints without the progress window that the default
                    // WinForms print controller shows.
                    varDocument.PrintController = new StandardPrintController();
                    varDocument.Print();
                }

            }
            catch (Exception varException)
            {
                // Exceptions are added to the returned result instead of being rethrown.
                varclsReturnFunc.AddException(varException);
            }


            return varclsReturnFunc;

        }
    }
}
