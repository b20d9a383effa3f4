/*
 * Builds the transport-document PDF (DACTE) for one key: the XML is located through _XmlObject,
 * deserialized as cteProc, rewritten first into the cteProc layout when it uses the
 * CTeOS/cteOSProc or CTeSimp variants, patched so the generator gets the sections it reads, and
 * wrapped in a DacteFrCte. funcGenerateAsync exports that generator to the path from
 * funcGetFilePath, while funcGetReportAsync hands back the prepared report object instead. Both
 * public methods make a second attempt when the first returns an error, by setting the isRetry
 * property that funcGetDacteFrCteAsync reads as the flag passed to GetDoc. funcGetFixedProc offers
 * a separate deserialization that falls back to a bare CTe element.
 */
using CTe.Classes;
using CTe.Dacte.Base;
using CTe.Dacte.Fast;
using data.fiscal.io;
using System;
using System.IO;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Implementa a montagem do PDF para o Documento de Conhecimento de Transporte
    /// </summary>
    /// <seealso cref="srv.fiscal.io.clsAbsPdfObject" />
    /// <seealso cref="srv.fiscal.io.intPdfObject" />
    public class clsPDFCTeDoc : clsAbsPdfObject, intPdfObject
    {

        /// <summary>
        /// Instance-wide retry flag, read by funcGetDacteFrCteAsync as the starting value of the
        /// flag passed to GetDoc. Only the public methods set it, and nothing here sets it back to
        /// false, so after one failed attempt every later call on the same instance starts in retry
        /// mode.
        /// </summary>
        bool isRetry { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="clsPDFCTeDoc"/> class.
        /// </summary>
        /// <param name="pXmlObject">The p XML object.</param>
        public clsPDFCTeDoc(intXmlObject pXmlObject)
        {
            _XmlObject = pXmlObject;
        }

        /// <summary>
        /// Função criar o arquivo do documento de Transporte.
        /// </summary>
        /// <param name="pclsFilial">The p Filial.</param>
        /// <param name="pChave"></param>
        /// <returns></returns>
        public override async Task<clsReturn> funcGenerateAsync(data.fiscal.io.FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Sets the thread culture before any XML is read or any report is built.
                clsFunction.funcSetThreadCulture();
                //
                string varPdfPath = funcGetFilePath(pclsFilial, pChave);
                // The first attempt runs with whatever isRetry currently holds. On a fresh
                // instance that is false.
                varclsReturnFunc = await funcGetDacteFrCteAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturnFunc.HasError)
                {
                    // Switches the second attempt to retry mode. If the second attempt also fails,
                    // its clsReturn, not the first one, goes back to the caller.
                    isRetry = true;
                    varclsReturnFunc = await funcGetDacteFrCteAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
                // funcGetDacteFrCteAsync stores the generator under the key "Object" when it
                // succeeds, so this cast relies on that key.
                DacteFrCte varGeradorPdf = (DacteFrCte)varclsReturnFunc.GetObject("Object");
                // Writes the PDF straight to the path computed above. The second argument is the
                // library's own export option and is passed as false here.
                varGeradorPdf.ExportarPdf(varPdfPath, false);
                // The generator's report is disposed as soon as the file exists, because the
                // caller gets back only the path and not the generator.
                if (varGeradorPdf.Relatorio != null)
                    varGeradorPdf.Relatorio.Dispose();
                varGeradorPdf = null;
                //
                varclsReturnFunc.Clear();
                // The return is cleared first so it holds only FILEPATH: the "Object" entry from
                // the lookup would otherwise stay in it next to the disposed report.
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varPdfPath));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception exc)
            {
                string varErrorMSG = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG, exc));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Funcs the get report asynchronous.
        /// </summary>
        /// <param name="pclsFilial">The p Filial.</param>
        /// <param name="pChave">The p chave.</param>
        /// <param name="pclsDoc">The p CLS document.</param>
        /// <returns></returns>
        public async Task<clsReturn> funcGetReportAsync(data.fiscal.io.FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Uses the same two-attempt sequence as funcGenerateAsync, but keeps the lookup
                // result separate so that only the report object goes back to the caller.
                clsReturn varclsReturnFunc2 = await funcGetDacteFrCteAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturnFunc2.HasError)
                {
                    isRetry = true;
                    varclsReturnFunc2 = await funcGetDacteFrCteAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varclsReturnFunc2.HasError)
                    return varclsReturnFunc2;
                DacteFrCte varGeradorPdf = (DacteFrCte)varclsReturnFunc2.GetObject("Object");
                // Returns the generator's report under "Object" without disposing it, so the
                // caller owns and must dispose the report.
                varclsReturnFunc.AddValue(new clsValue("Object", varGeradorPdf.GetReport()));
            }
            catch (Exception exc)
            {
                string varErrorMSG = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG, exc));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Funcs the convert CTe others to CTe proc.
        /// </summary>
        /// <param name="pDFeChave">The p d fe chave.</param>
        /// <param name="pXmlPath">The p XML path.</param>
        /// <returns></returns>
        private string funcConvertCTeOthersToCTeProc(string pDFeChave, string pXmlPath)
        {
            clsFileManager varclsFileManager = new clsFileManager();
            // Reads the whole file as text so the element names can be renamed before the file is
            // deserialized again as cteProc.
            string varXmlString = System.IO.File.ReadAllText(pXmlPath);
            // A CT-e OS file renames both the document element and its processing wrapper. For
            // example, an element named CTeOS becomes CTe and cteOSProc becomes cteProc. Replace
            // is case-sensitive and matches every occurrence, closing tags included.
            if (clsFunction.Contains(varXmlString, "CTeOS", "cteOSProc"))
            {
                varXmlString = varXmlString.Replace("CTeOS", "CTe");
                varXmlString = varXmlString.Replace("cteOSProc", "cteProc");
            }
            else if (clsFunction.Contains(varXmlString, "CTeSimp"))
            {
                // A simplified CT-e only needs its document element renamed, because nothing else
                // is replaced in this branch.
                varXmlString = varXmlString.Replace("CTeSimp", "CTe");
            }
            else
                return pXmlPath;
            // The rewritten text goes into a copy, so the source XML is never changed. If no
            // temporary folder is available, the unconverted path is returned and the caller's
            // next deserialization works on the original file.
            string varTempFolder = varclsFileManager.funcGetTemporaryFolder();
            if (clsFunction.IsEmpty(varTempFolder))
                return pXmlPath;
            // The copy keeps the source file name, so converting the same file again overwrites
            // the earlier copy in the temporary folder.
            string varFilePath = clsFunction.funcFixFilePath(varTempFolder + @"\" + new System.IO.FileInfo(pXmlPath).Name);
            System.IO.File.WriteAllText(varFilePath, varXmlString);
            return varFilePath;
        }

        /// <summary>
        /// Funcs the get report from CTe asynchronous.
        /// </summary>
        /// <param name="pclsFilial">The p Filial.</param>
        /// <param name="pChave">The p chave.</param>
        /// <param name="pCLSDoc">The p clean document.</param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetDacteFrCteAsync(data.fiscal.io.FilialView pclsFilial, string pChave, data.fiscal.io.Document pCLSDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                //
                ConfiguracaoDacte varConfigDacte = new ConfiguracaoDacte();
                varConfigDacte.Desenvolvedor = "https://zalsaria";
                // Resolves the key to a local XML file path. A missing file ends the attempt with
                // an error message, and no exception is raised.
                string varXmlPath = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pCLSDoc, "XML");
                if (!System.IO.File.Exists(varXmlPath))
                {
                    string varErrorMSG = "XML não encontrado para gerar o PDF. Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG));
                    return varclsReturnFunc;
                }
                //
                bool varRetryDoc = isRetry;
                // Jump target for the single retry pass further down. Jumping back here
                // deserializes the file again using the retry flag.
                ReadDoc:
                cteProc varCteProc = GetDoc<CTe.Classes.cteProc>(varXmlPath, varRetryDoc);
                // Any missing link in the chain cteProc → CTe → infCte means the file did not
                // match the standard layout, so the variant conversion is tried and the file is
                // read once more.
                if (varCteProc == null || varCteProc?.CTe == null || varCteProc?.CTe?.infCte == null)
                {
                    //
                    varXmlPath = funcConvertCTeOthersToCTeProc(pChave, varXmlPath);
                    varCteProc = GetDoc<CTe.Classes.cteProc>(varXmlPath, varRetryDoc);
                }
                //
                if (varCteProc == null || varCteProc?.CTe == null || varCteProc?.CTe?.infCte == null)
                {
                    string varErrorMSG = "Não foi possível deserializar o XML do documento. Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG));
                    return varclsReturnFunc;
                }
                //
                if (varCteProc.CTe?.infCte?.ide?.toma4 == null)
                {
                    // When the identification block has no "other payer" entry but infCte carries
                    // a payer (toma), one is built from it. The type is set to Outros and the
                    // CNPJ, CPF, IE, name and address are copied, so the generator finds the payer
                    // under ide.toma4.
                    if (varCteProc?.CTe?.infCte?.toma != null)
                    {
                        // ide is created only when it is missing, so the other identification
                        // fields already read from the XML are kept.
                        if(varCteProc.CTe.infCte.ide == null)
                        {
                            varCteProc.CTe.infCte.ide = new CTe.Classes.Informacoes.Identificacao.ide();
                        }
                        varCteProc.CTe.infCte.ide.toma4 = new CTe.Classes.Informacoes.Identificacao.toma4();
                        varCteProc.CTe.infCte.ide.toma4.toma = CTe.Classes.Informacoes.Tipos.toma.Outros;
                        varCteProc.CTe.infCte.ide.toma4.CNPJ = varCteProc.CTe.infCte.toma.CNPJ;
                        varCteProc.CTe.infCte.ide.toma4.CPF = varCteProc.CTe.infCte.toma.CPF;
                        varCteProc.CTe.infCte.ide.toma4.IE = varCteProc.CTe.infCte.toma.IE;
                        varCteProc.CTe.infCte.ide.toma4.xNome = varCteProc.CTe.infCte.toma.xNome;
                        varCteProc.CTe.infCte.ide.toma4.enderToma = varCteProc.CTe.infCte.toma.enderToma;
                    }
                }
                if (varCteProc.CTe?.infCte?.ide?.toma4 != null)
                {
                    if (varCteProc.CTe.infCte.ide.toma4.enderToma != null)
                    {
                        // Gives the payer address a postal code of 0 when the XML has none, so the
                        // nullable CEP reaches the generator with a value.
                        if (!varCteProc.CTe.infCte.ide.toma4.enderToma.CEP.HasValue)
                        {
                            varCteProc.CTe.infCte.ide.toma4.enderToma.CEP = 0;
                        }
                    }
                }
                //
                if(varCteProc.CTe == null)
                {
                    varCteProc.CTe = new CTe.Classes.CTe();
                }
                if (varCteProc.CTe.infCte == null)
                {
                    varCteProc.CTe.infCte = new CTe.Classes.Informacoes.infCte();

                }
                //
                if(varCteProc.CTe.infCte.receb == null)
                {
                    // The receiver, recipient, sender and shipper sections are optional in the
                    // XML. Empty objects are put in place so the generator receives a non-null
                    // instance for each party.
                    varCteProc.CTe.infCte.receb = new CTe.Classes.Informacoes.Recebedor.receb();
                }
                if (varCteProc.CTe.infCte.dest == null)
                {
                    varCteProc.CTe.infCte.dest = new CTe.Classes.Informacoes.Destinatario.dest();
                }
                if (varCteProc.CTe.infCte.rem == null)
                {
                    varCteProc.CTe.infCte.rem = new CTe.Classes.Informacoes.Remetente.rem();
                }
                if (varCteProc.CTe.infCte.exped == null)
                {
                    varCteProc.CTe.infCte.exped = new CTe.Classes.Informacoes.Expedidor.exped();
                }

                // Builds the generator from the patched cteProc and the configuration set above.
                DacteFrCte varGeradorPdf = new DacteFrCte(varCteProc, varConfigDacte);
                //
                if (!varRetryDoc && DoRetry(varGeradorPdf.GetReport()))
                {
                    // DoRetry looks at the first report. If it asks for another pass, the file is
                    // read again with the flag set to true. Because the check needs the flag to be
                    // false, there is at most one extra pass. For example, pass 1 runs with false,
                    // DoRetry returns true, pass 2 runs with true, and the check is skipped.
                    varRetryDoc = true;
                    goto ReadDoc;
                }

                // On success the generator is stored under "Object", which is the key the two
                // public methods read back.
                if (varGeradorPdf != null)
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varGeradorPdf));
                    return varclsReturnFunc;
                }

                string varErrorMSG2 = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG2));
            }
            catch (Exception exc)
            {
                string varErrorMSG = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG, exc));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Deserializes a file as cteProc, and if that throws, wraps a bare CTe read from the same
        /// file in a new cteProc. The fallback's exceptions are not caught, and a null from the
        /// first read is returned as it is.
        /// </summary>
        public cteProc funcGetFixedProc(string varXmlPath, bool doRetry)
        {
            cteProc varCteProc = null;
            try
            {
                // doRetry is passed through unchanged to GetDoc on both paths.
                varCteProc = GetDoc<CTe.Classes.cteProc>(varXmlPath, doRetry);
            }
            catch
            {
                // The new wrapper carries only the CTe element, so wrapper-level data such as the
                // protocol is absent.
                varCteProc = new cteProc();
                varCteProc.CTe = GetDoc<CTe.Classes.CTe>(varXmlPath, doRetry);
            }
            return varCteProc;
        }
    }
}
