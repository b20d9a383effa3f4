/*
 * Builds the DAMDFE report for an MDFe from its stored XML, either exporting it to a PDF file or
 * returning the report object. Both public methods call funcGetDamdfeFrMDFeAsync. If that fails
 * they set isRetry and try once more, which makes the second attempt parse the XML through
 * funcGetFixedProc with the retry flag set. funcGetFixedProc accepts either a processed mdfeProc
 * document or a bare MDFe root, wrapping the latter so the report builder always receives an
 * MDFeProcMDFe.
 */
using data.fiscal.io;
using System;
using System.IO;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    //-------------------------------------------------------------------------------------
    // -- Classes para tratar os PDF dos eventos
    //-------------------------------------------------------------------------------------
    public class clsPDFMDFeDoc : clsAbsPdfObject, intPdfObject
    {
        /// <summary>
        /// Read by funcGetDamdfeFrMDFeAsync as the doRetry argument of its first parse. It is set
        /// to true before a public method's second attempt.
        /// </summary>
        private bool isRetry { get; set; }
        public clsPDFMDFeDoc(intXmlObject pXmlObject)
        {
            this._XmlObject = pXmlObject;
        }
        //-------------------------------------------------------------------------
        //-- Metodo para gerar o PDF
        //-------------------------------------------------------------------------
        public async override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                //
                string varPdfPath = this.funcGetFilePath(pclsFilial, pChave);
                // One retry at most: a failed first build sets isRetry and tries again, and a
                // second failure is returned as it stands.
                varclsReturnFunc = await this.funcGetDamdfeFrMDFeAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturnFunc.HasError == true)
                {
                    isRetry = true;
                    varclsReturnFunc = await this.funcGetDamdfeFrMDFeAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varclsReturnFunc.HasError == true)
                {
                    return varclsReturnFunc;
                }
                MDFe.Damdfe.Fast.DamdfeFrMDFe varDamdfeFrMDFe = (MDFe.Damdfe.Fast.DamdfeFrMDFe)varclsReturnFunc.GetObject("Object");
                // The PDF is written before the report is disposed. Disposing first would leave
                // nothing to export.
                varDamdfeFrMDFe.ExportarPdf(varPdfPath);
                //
                if (varDamdfeFrMDFe.Relatorio != null)
                {
                    varDamdfeFrMDFe.Relatorio.Dispose();
                }
                varDamdfeFrMDFe = null;
                varclsReturnFunc.Clear();
                // The caller reads the output path from FILEPATH and checks ActionDone to confirm
                // the export.
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varPdfPath));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                string varMessage = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
            }
            return varclsReturnFunc;
        }
        //-------------------------------------------------------------------------
        //-- Metodo para gerar o PDF
        //-------------------------------------------------------------------------
        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //
                //-- gera o DamdfeFrMDFe
                clsReturn varclsReturn = await this.funcGetDamdfeFrMDFeAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturn.HasError == true)
                {
                    isRetry = true;
                    varclsReturn = await this.funcGetDamdfeFrMDFeAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varclsReturn.HasError == true)
                {
                    return varclsReturn;
                }
                MDFe.Damdfe.Fast.DamdfeFrMDFe varDamdfeFrMDFe = (MDFe.Damdfe.Fast.DamdfeFrMDFe)varclsReturn.GetObject("Object");
                // Returns the report object under "Object" without exporting it or disposing the
                // builder, unlike funcGenerateAsync.
                varclsReturnFunc.AddValue(new clsValue("Object", varDamdfeFrMDFe.GetReport()));
            }
            catch (Exception ex)
            {
                string varMessage = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
            }
            return varclsReturnFunc;
        }
        //-------------------------------------------------------------------------
        //-- Metodo para gerar o DANFEFrMDFe com o tratamento de Replace
        //-------------------------------------------------------------------------
        private async Task<clsReturn> funcGetDamdfeFrMDFeAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //
                //-- Instancia variaveis
                util.fiscal.io.clsFunction.funcSetThreadCulture();
                MDFe.Damdfe.Base.ConfiguracaoDamdfe varConfig = new MDFe.Damdfe.Base.ConfiguracaoDamdfe();
                varConfig.Desenvolvedor = "https://emissor.example";
                //
                //-- Busca o arquivo
                string varXmlPath = await this._XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "XML");
                if (File.Exists(varXmlPath) == false)
                {
                    string varMessage = "XML não encontrado para gerar o PDF. Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage));
                    return varclsReturnFunc;
                }
                // A null from the parse gives a "could not deserialize" error. A parse that throws
                // falls to the outer catch.
                MDFe.Classes.Retorno.MDFeProcMDFe varMDFeProc = funcGetFixedProc(varXmlPath, isRetry);
                if (varMDFeProc == null)
                {
                    string varMessage = "Não foi possível deserializar o XML do documento. Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage));
                    return varclsReturnFunc;
                }
                //
                //-- remove o espaco no memo no IPI
                try
                {
                    varMDFeProc.MDFe.InfMDFe.InfAdic.InfAdFisco = funcRemoveCaracter(varMDFeProc.MDFe.InfMDFe.InfAdic.InfAdFisco);
                }
                catch { }
                try
                {
                    varMDFeProc.MDFe.InfMDFe.InfAdic.InfCpl = funcRemoveCaracter(varMDFeProc.MDFe.InfMDFe.InfAdic.InfCpl);
                }
                catch { }
                //
                //--Refaz o XML 
                MDFe.Damdfe.Fast.DamdfeFrMDFe varDamdfeFrMDFe = new MDFe.Damdfe.Fast.DamdfeFrMDFe(varMDFeProc, varConfig, null);

                // When the inherited DoRetry check flags the built report, the XML is parsed again
                // with doRetry true and the report is rebuilt from it. This can happen even on a
                // first attempt.
                if (DoRetry(varDamdfeFrMDFe.GetReport()) == true)
                {
                    varMDFeProc = funcGetFixedProc(varXmlPath, true);
                    varDamdfeFrMDFe = new MDFe.Damdfe.Fast.DamdfeFrMDFe(varMDFeProc, varConfig, null);
                }

                if (varDamdfeFrMDFe != null)
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varDamdfeFrMDFe));
                }
                else
                {
                    string varMessage = "Não possível gerar PDF para o XML " + pChave;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage));
                }
            }

            catch (Exception ex)
            {
                string varMessage = "Não possível gerar PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Tries the processed mdfeProc form first. On any exception it parses the file as a bare
        /// MDFe and wraps it, with only MDFe set. An exception from the second parse goes to the
        /// caller's catch.
        /// </summary>
        public MDFe.Classes.Retorno.MDFeProcMDFe funcGetFixedProc(string varXmlPath, bool doRetry)
        {
            MDFe.Classes.Retorno.MDFeProcMDFe varMDFeProc;
            try
            {
                varMDFeProc = GetDoc<MDFe.Classes.Retorno.MDFeProcMDFe>(varXmlPath, doRetry);
            }
            catch
            {
                var mdfeRoot = GetDoc<MDFe.Classes.Informacoes.MDFe>(varXmlPath, doRetry);
                varMDFeProc = new MDFe.Classes.Retorno.MDFeProcMDFe() { MDFe = mdfeRoot };
            }
            return varMDFeProc;
        }
    }
}
