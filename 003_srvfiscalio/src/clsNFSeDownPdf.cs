/*
 * Builds the PDF for an NFSe from its stored XML and saves it next to that XML or in the binary
 * document store. funcGenerateDANFSeAsync reads the XML through the injected intXmlObject and
 * passes it, with the key, to clsNFSePdfNacionalService. It then takes the "PDF-STREAM"
 * MemoryStream out of the result and hands it to funcSaveBinaryFileDocAsync. Exceptions thrown by
 * the save reach the generator's catch and are recorded in the returned clsReturn.
 */
using data.fiscal.io;
using System;
using System.IO;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFSeDownPdf : clsAbsDFeService
    {
        /// <summary>
        /// Set only by the constructor and used both for reading the XML and by the PDF service.
        /// </summary>
        private intXmlObject _XmlObject;

        /// <summary>
        /// Used only when the configured file store is not "FOLDER".
        /// </summary>
        private clsDataDocBinary _clsDataDocBinary = new clsDataDocBinary();

        public clsNFSeDownPdf(FilialView pFilial, intXmlObject pXmlObject)
        {
            _Filial = pFilial;
            _XmlObject = pXmlObject;
        }
        public async Task<clsReturn> funcGenerateDANFSeAsync(string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Busca o XML
                string varXmlFile = await _XmlObject.funcGetBinaryFileAsync(_Filial, pDocKey, null, "XML");
                // Cria o PDF com o Service específico
                clsNFSePdfNacionalService varclsNFSePdfService = new clsNFSePdfNacionalService();
                // This replaces the empty result, so from here on only the generator's messages
                // and values are returned.
                varclsReturnFunc = await varclsNFSePdfService.funcGenerePdfWithXmlAsync(varXmlFile, pDocKey, _XmlObject);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                // A missing stream is recorded as an E message; the check that follows is what
                // stops the save when that message makes the result an error.
                MemoryStream varPdfStream = varclsReturnFunc.GetObject<MemoryStream>("PDF-STREAM");
                if (varPdfStream == null)
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Stream PDF não retornado pela geração do DANFSe."));

                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                // Salva o arquivo PDF
                await funcSaveBinaryFileDocAsync(pDocKey, varPdfStream);

                // Set only when the save returned without throwing, so a save that ignored a
                // locked-file or UNC error still counts as done.
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varE)
            {
                // This also catches the wrapped exceptions from funcSaveBinaryFileDocAsync, so
                // callers get failures as messages rather than as exceptions.
                varclsReturnFunc.AddException(varE);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// On success the PDF is written and the stream disposed. It returns true when saved or
        /// when a known lock or UNC message is ignored, and throws otherwise.
        /// </summary>
        private async Task<bool> funcSaveBinaryFileDocAsync(string pDocKey, MemoryStream pPdfStream)
        {
            string varFilePath = string.Empty;
            int varCounter = 0;
            clsFileManager varclsFileManager = new clsFileManager();
            bool isSaveOk = false;
            try
            {
                // The configuration is read with an empty key and supplies both the path and the
                // storage mode.
                Configuration varclsDataConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                varFilePath = clsDataGeral.funcGetFilePath(varclsDataConfig, _Filial, pDocKey, false, "XML");
                // The path is computed for the XML and then only the text ".xml" is swapped, so a
                // path ending "\123.xml" becomes "\123.pdf". string.Replace is case-sensitive, so
                // the swap depends on a lowercase extension.
                varFilePath = varFilePath.Replace(".xml", ".pdf");
                if (clsFunction.IsEqual(clsDataGeral.funcGetDbaFileStore(varclsDataConfig), "FOLDER", true))
                {
                    // Each access-denied or file-in-use failure adds one to the counter and
                    // success sets it to 999. After nine failures the counter stops at 9, the loop
                    // ends and the check below throws.
                    while (varCounter < 9)
                    {
                        try
                        {
                            await Task.Run(() =>
                            {
                                // The stream is rewound on every attempt so the whole PDF is
                                // copied, wherever the generator or a failed attempt left the
                                // position.
                                pPdfStream.Position = 0;
                                // FileMode.Create truncates any existing file at this path, so a
                                // regenerated PDF replaces the old one.
                                using (var varFileStream = new FileStream(varFilePath, FileMode.Create, FileAccess.Write))
                                {
                                    pPdfStream.CopyTo(varFileStream);
                                }
                            });

                            varCounter = 999;
                        }
                        catch (UnauthorizedAccessException varE0)
                        {
                            if (varCounter < 9)
                            {
                                FileInfo varFileInfo = new FileInfo(varFilePath);
                                // On access denied the directory is given full-control rights and
                                // the write is retried at once, with no delay.
                                varclsFileManager.funcSetRuleFullControl(varFileInfo.DirectoryName);
                                varCounter += 1;
                            }
                            else
                                throw new Exception("Erro ao salvar o arquivo PDF " + varFilePath, varE0);
                        }
                        catch (Exception varE)
                        {
                            // A locked file is recognized only by the exception message; any other
                            // error is wrapped and thrown at once.
                            if (clsFunction.funcIsFileInUse(varE.Message) && varCounter < 9) // 100 * 9 = 900 milésimos = 0.9 segund
                            {
                                await Task.Delay(100); // (uma décima de segundo) e tentar novamente
                                varCounter += 1;
                            }
                            else
                                throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, varE);
                        }
                    }
                    if (varCounter != 999)
                        throw new Exception("Erro ao salvar o arquivo PDF " + varFilePath);
                }
                else
                {
                    // A count above zero is taken as stored. Any local file at the computed path
                    // is then removed, and a failed delete is ignored.
                    if (await _clsDataDocBinary.funcPutAsync(varFilePath, pPdfStream) > 0)
                    {
                        try
                        {
                            await Task.Run(() =>
                            {
                                File.Delete(varFilePath);
                            });
                        }
                        catch
                        {
                        }
                    }
                }

                // The caller's stream is disposed here on both storage paths. Clearing the
                // parameter affects only this method's copy.
                pPdfStream.Dispose();
                pPdfStream = null;
                isSaveOk = true;
            }
            catch (Exception varE0)
            {
                // For admins the original exception goes up unwrapped, skipping the tolerated
                // cases below.
                if (clsFunction.IsAdmin)
                    throw;

                // These checks, in Portuguese and English, make a file held by another process
                // count as saved. The stream is not disposed on this path.
                if (clsFunction.Contains(varE0.Message, "OUTRO PROCESSO", true))
                    return true;
                if (clsFunction.Contains(varE0.Message, "ANOTHER PROCESS", true))
                    return true;
                if (clsFunction.Contains(varE0.Message, "UNC", true))
                    return true; // Isso pode ocorrer na atualização de BAT em EXE mapeado em UNC, ou vice-versa.

                throw new Exception("Erro ao salvar o arquivo XML " + varFilePath, varE0);
            }

            return isSaveOk;
        }
    }
}
