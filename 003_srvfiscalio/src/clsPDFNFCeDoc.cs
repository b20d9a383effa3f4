/*
 * Builds the DANFE print layout for an NFC-e from its stored XML, either writing it to a PDF file
 * or returning the report object. Both public entry points of clsPDFNFCeDoc call
 * funcGetDanfeFrNfceAsync. That method gets the XML path through the injected XML object,
 * deserializes the file with funcGetFixedProc and builds a DanfeFrNfce with a fixed layout. When
 * the first attempt fails, the entry point sets isRetry and tries once more, and the flag reaches
 * GetDoc on the second read. Results travel as clsReturn values keyed "Object" or "FILEPATH", and
 * failures come back as E/9999 messages instead of exceptions.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using data.fiscal.io;
using NFe.Classes;
using NFe.Classes.Informacoes.Identificacao;
using NFe.Danfe.Base.NFCe;
using NFe.Danfe.Fast.NFCe;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Reads its XML through the intXmlObject passed to the constructor, which is kept in
    /// _XmlObject and used by every load.
    /// </summary>
    public class clsPDFNFCeDoc : clsAbsPdfObject, intPdfObject
    {
        public clsPDFNFCeDoc(intXmlObject pXmlObject) : base()
        {
            _XmlObject = pXmlObject;
        }

        /// <summary>
        /// Becomes true after a failed first load and is passed to funcGetFixedProc as doRetry;
        /// nothing in this class sets it back to false, so later calls on the same instance also
        /// read with it set.
        /// </summary>
        private bool isRetry { get; set; }

        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, String pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                // The target path is worked out before loading, but the file is written only after
                // a DanfeFrNfce has been obtained.
                String varPdfPath = this.funcGetFilePath(pclsFilial, pChave);

                // At most two load attempts are made: after a first error, isRetry is set and the
                // load runs again, and only the second attempt's error result is returned.
                varclsReturnFunc = await this.funcGetDanfeFrNfceAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturnFunc.HasError)
                {
                    this.isRetry = true;
                    //Tente recarregar o documento.
                    varclsReturnFunc = await this.funcGetDanfeFrNfceAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                DanfeFrNfce varDanfeFrNfce = (DanfeFrNfce)varclsReturnFunc.GetObject("Object");

                varDanfeFrNfce.ExportarPdf(varPdfPath, false);

                // The empty using block only disposes the report held in Relatorio, once the PDF
                // has been exported.
                using (varDanfeFrNfce.Relatorio)
                {}

                varDanfeFrNfce = null;

                // Clear drops the "Object" value left by the load, so the caller gets only
                // FILEPATH and ActionDone.
                varclsReturnFunc.Clear();
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varPdfPath));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception e)
            {
                // Any exception, including a failed cast or export, becomes an E/9999 message that
                // carries the access key and the exception itself.
                String varMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, e, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Uses the same two-attempt load as funcGenerateAsync, but returns the result of GetReport
        /// under "Object" instead of writing a file, and disposes nothing.
        /// </summary>
        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, String pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsReturn varclsReturn = await funcGetDanfeFrNfceAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturn.HasError)
                {
                    this.isRetry = true;
                    //Tente recarregar o documento.
                    varclsReturn = await funcGetDanfeFrNfceAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varclsReturn.HasError)
                {
                    return varclsReturn;
                }

                DanfeFrNfce varDanfeFrNfce = (DanfeFrNfce)varclsReturn.GetObject("Object");

                varclsReturnFunc.AddValue(new clsValue("Object", varDanfeFrNfce.GetReport()));
            }
            catch (Exception e)
            {
                String varMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, e, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns a DanfeFrNfce under "Object", or a result with one error message when the XML
        /// file is absent, cannot be deserialized, or any step throws.
        /// </summary>
        private async Task<clsReturn> funcGetDanfeFrNfceAsync(FilialView pclsFilial, String pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                #region Configuração do Danfe
                ConfiguracaoDanfeNfce varConfig = null;
                // Fixed layout: two-line item detail in both normal and contingency mode, portrait
                // printing, and the QR code placed below, using QR code version 1.
                varConfig = new ConfiguracaoDanfeNfce(
                    NfceDetalheVendaNormal.DuasLinhas
                    , NfceDetalheVendaContigencia.DuasLinhas
                    , null
                    , false
                    , 4.5f
                    , 4.5f
                    , NfceModoImpressao.Retrato
                    , false
                    , NfceLayoutQrCode.Abaixo
                    , VersaoQrCode.QrCodeVersao1);
                #endregion

                // Asks the XML object for the local path of the stored XML. A path whose file does
                // not exist ends in an error message rather than an exception.
                string varXmlPath = await this._XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "XML");

                if (!File.Exists(varXmlPath))
                {
                    String varMsg = "XML não encontrado para gerar o PDF. "
                                    + "Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, null, ""));
                    return varclsReturnFunc;
                }

                nfeProc varProc = this.funcGetFixedProc(varXmlPath, this.isRetry);

                if (varProc == null)
                {
                    String varMsg = "Não foi possível deserializar o XML do documento. Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, null, ""));
                    return varclsReturnFunc;
                }
                // Replaces a missing infNFeSupl with an empty one, so DanfeFrNfce always receives
                // a supplement block.
                varProc.NFe.infNFeSupl = varProc.NFe.infNFeSupl ?? new infNFeSupl();

                // Each free-text field is cleaned inside its own try. If infAdic is absent and
                // access throws, only that field is skipped and the PDF is still built.
                try
                {
                    varProc.NFe.infNFe.infAdic.infAdFisco = this.funcRemoveCaracter(varProc.NFe.infNFe.infAdic.infAdFisco);
                }
                catch (Exception) { }

                try
                {
                    varProc.NFe.infNFe.infAdic.infCpl = this.funcRemoveCaracter(varProc.NFe.infNFe.infAdic.infCpl);
                }
                catch (Exception) { }

                DanfeFrNfce varDanfeFrNfce = new DanfeFrNfce(varProc, varConfig, String.Empty, String.Empty, String.Empty, String.Empty);
                if (varDanfeFrNfce != null)
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varDanfeFrNfce));
                    return varclsReturnFunc;
                }
                String varLabelErr = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varLabelErr, null, ""));
            }
            catch (Exception e)
            {
                String varMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, e, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// First tries to read the XML as an nfeProc. If that throws, it reads the file as a bare
        /// NFe and wraps it in a new nfeProc whose only set member is NFe. An exception from the
        /// second read propagates to the caller.
        /// </summary>
        public nfeProc funcGetFixedProc(String varXmlPath, bool doRetry)
        {
            nfeProc varProc = null;
            try
            {
                varProc = GetDoc<nfeProc>(varXmlPath, doRetry);
            }
            catch
            {
                varProc = new nfeProc { NFe = GetDoc<NFe.Classes.NFe>(varXmlPath, doRetry) };
            }
            return varProc;
        }
    }

    public class clsPDFNFCeEven : clsAbsPdfObject, intPdfObject
    {
        public clsPDFNFCeEven(intXmlObject pXmlObject) : base()
        {
            _XmlObject = pXmlObject;
        }

        private bool isRetry { get; set; }

        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, String pChave, Document pclsDoc)
        {
            return new clsReturn();
        }

        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, String pChave, Document pclsDoc)
        {
            return new clsReturn();
        }
    }
}
