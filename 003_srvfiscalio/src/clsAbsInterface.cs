/*
 * Picks up XML files, or archives holding them, from a folder tree, saves each one through the XML
 * class that clsXmlFactory picks for its content, and then either deletes the file or moves it
 * into a Zalsaria_* result folder. funcProcessFolderDataAsync drives the run. It lists and caches
 * the folder's XML/XSD files, then processes them in parallel through funcProcessFolderItemAsync,
 * funcProcessFileAsync and funcExecuteFileAsync, and then walks the subfolders. Each step adds
 * ProcType values to its clsReturn, and funcGetProcessTypeCode turns those values into the name of
 * the target folder. Separate public helpers build EDI and PDF outputs for a stored document and
 * stamp its export dates, and they share one cached branch record. The PDF helper leaves a file
 * lock held until funcReleasePdfFile is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Xml;
using util.fiscal.io;
using data.fiscal.io;
using System.Security;
using FluentFTP;
using NLog;
using System.Text.RegularExpressions;
using SharpCompress.Archives;

namespace srv.fiscal.io
{
    public abstract class clsAbsInterface
    {
        //Propriedades da Classe Abstrata
        protected Configuration varclsConfig;
        /// <summary>
        /// Channel settings for the run. TypeInt chooses the folder behaviour, the Folder_* values
        /// give the subfolder flag, the credentials and the post-processing action, and the type
        /// description labels every trace line.
        /// </summary>
        protected Channel varclsChannel;
        /// <summary>
        /// Tracer that every step writes to, tagged with the channel and the name of the calling
        /// method.
        /// </summary>
        protected clsTraceService varclsTracer;

        /// <summary>
        /// Last branch loaded by funcGetFilialAsync, kept for reuse across calls on this instance.
        /// </summary>
        private FilialView _clsFilial = null;
        /// <summary>
        /// Returns the branch for pFilialId and only queries clsDataFilial when nothing is cached
        /// or when the cached CNPJ differs from the id. For example, two PDF calls for the same id
        /// load the branch once, and a call for another id replaces the cache. A lookup that
        /// returns null leaves the cache empty, so the next call queries again. The EDI, PDF and
        /// export-date helpers treat a null result as a reason to return an empty clsReturn.
        /// </summary>
        private async Task<FilialView> funcGetFilialAsync(string pFilialId)
        {
            // The id falls back to "" through funcGetValue before it is compared or looked up.
            string varFilialId = clsFunction.funcGetValue(pFilialId, "");
            if (_clsFilial == null)
            {
                _clsFilial = await new clsDataFilial().funcGetItemByKeyAsync(varFilialId, false);
            }
            else
            {
                // The comparison is exact and case-sensitive, so ids that differ only in
                // formatting, such as punctuation, cause a fresh load.
                if (!_clsFilial.CNPJ.Equals(varFilialId))
                {
                    _clsFilial = await new clsDataFilial().funcGetItemByKeyAsync(varFilialId, false);
                }
            }
            return _clsFilial;
        }

        /// <summary>
        /// Builds and returns a new clsReturn without reading pclsDoc or awaiting anything.
        /// </summary>
        public async Task<clsReturn> funcRecycleAsync(data.fiscal.io.Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            return varclsReturnFunc;
        }

        /// <summary>
        /// A file counts as an event when its file name has a hyphen and its path is not a
        /// "_DFeDist" distribution file.
        /// </summary>
        public bool funcIsEventFile(String pXmlSource)
        {
            bool varRetorno = false;
            pXmlSource = clsFunction.funcGetValue(pXmlSource, "");
            string varFileName = Path.GetFileNameWithoutExtension(pXmlSource);

            // The distribution check looks at the whole path, so a "_DFeDist" folder name also
            // counts, while the hyphen check looks only at the file name. For example,
            // "in\_DFeDist\key-1.xml" gives false, "in\key-1.xml" gives true and "in-2\key.xml"
            // gives false.
            if (clsFunction.Contains(pXmlSource, "_DFeDist"))
            {
                varRetorno = false;
            }
            else
            {
                if (!clsFunction.Contains(varFileName, "-"))
                {
                    varRetorno = false;
                }
                else
                {
                    varRetorno = true;
                }
            }

            return varRetorno;
        }

        /// <summary>
        /// Builds the EDI file of type pEdiType for one stored document and returns its path as
        /// "EDI-FILE". The DFe key comes from the XML file name and the model from the key.
        /// clsXmlFactory then picks the XML class and clsEdiFactory picks the EDI class for it. The
        /// generator receives the cached branch, the channel and the key. A missing file yields an
        /// error message, while a distribution file or an unknown branch yields an empty result
        /// with no message, so an empty result carries no EDI-FILE value.
        /// </summary>
        public async Task<clsReturn> funcGetEdiFileNameAsync(String pXmlSource, String pFilialId, enEdiType pEdiType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // 1 - Validar o parametro pXmlSource

                if (!File.Exists(pXmlSource))
                {
                    // File.Exists returns false for null or empty paths, so those inputs also end
                    // here with the 9999 error.
                    clsMessage varclsMessage = new clsMessage("E", "9999", "Arquivo não encontrado. " + pXmlSource, null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                pXmlSource = clsFunction.funcGetValue(pXmlSource, "");

                // 3 - Se o arquivo for de distribuição, retornar sem ação.
                if (pXmlSource.Contains("_DFeDist"))
                {
                    return varclsReturnFunc;
                }

                // 3 - Obter dados da filial
                FilialView varclsFilial = await funcGetFilialAsync(pFilialId);
                if (varclsFilial == null)
                { return varclsReturnFunc; }


                // 5 - Obter a chave e modelo
                String varDFeKey = clsFunction.funcGetDFeKey(Path.GetFileNameWithoutExtension(pXmlSource));
                // The key is taken from the file name, not from the XML content, so a renamed file
                // selects a different document and model.
                String varDFeModel = clsFunction.funcGetDFeModel(varDFeKey);

                // 6 - Obter o tipo de documento XML
                intXmlObject varclsXmlObject = new clsXmlFactory().funcGetDocClass(varclsConfig, varDFeModel, false);

                // 7 - Obter o tipo de documento EDI
                intEdiObject varclsEdiObject = new clsEdiFactory().funcGetDocClass(varclsConfig, varclsXmlObject, pEdiType);

                // 8 - Gerar o EDI do arquivo
                try
                {
                    // If the generator throws NotImplementedException, varclsReturnFunc stays the
                    // fresh result built at the top. The 8888 warning below is then its only
                    // message, and the generator sets no FILEPATH.
                    varclsReturnFunc = await varclsEdiObject.funcGenerateAsync(varclsFilial, varclsChannel, varDFeKey, null, false);
                }
                catch (NotImplementedException)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("W", "8888", "Gerador de EDI não implementado para este tipo de arquivo.", null, ""));
                }

                // 9 - Montar o retorno com a informação de dados retornados
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                // The generator's FILEPATH value is added again under the name EDI-FILE, and both
                // names stay in the result.
                String varEdiFileName = varclsReturnFunc.GetValue("FILEPATH");

                varclsReturnFunc.AddValue(new clsValue("EDI-FILE", varEdiFileName));
            }
            catch (Exception e)
            {
                // Exceptions from the factories, the branch lookup or the generator are recorded
                // in the result instead of being thrown.
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns the ProcType values gathered for one input into the name of its result folder.
        /// Only an input with at least one enXmlLoaded entry and at least one entry that is neither
        /// loaded nor enInvalidFile counts as partial. For example, an archive giving {enXmlLoaded,
        /// enOutOfEscope} goes to Zalsaria_Parcialmente. An archive giving {enXmlLoaded,
        /// enInvalidFile} is not partial and falls through to the single-value checks below.
        /// </summary>
        protected string funcGetProcessTypeCode(clsReturn pclsReturn)
        {
            bool varHasInValid = false;
            bool varHasValid = false;
            // A missing Values list is replaced with an empty one so the scan below can run. Such
            // an input has no ProcType and ends in Zalsaria_Com_Erro or Zalsaria_Invalidos.
            if (pclsReturn.Values == null) { pclsReturn.Values = new List<clsValue>(); }
            // Each ProcType value is counted. Several of them come from an archive whose entries
            // were merged with AddRange in funcProcessFileAsync.
            foreach (var item in pclsReturn.Values.Where(r => clsFunction.IsEqual(r.Name, "ProcType", true)))
            {
                object varValue = item.ObjDoc;
                if (clsFunction.IsEqual(item.Name, "ProcType", true) && (varValue != null))
                {
                    // ObjDoc holds the boxed enum that the processing steps stored, so the cast is
                    // direct.
                    enProcessType varProcType = (enProcessType)varValue;

                    if (varProcType.Equals(enProcessType.enXmlLoaded))
                    {
                        varHasValid = true;
                    }
                    else
                    {
                        // enInvalidFile sets neither flag, so unreadable entries in an archive
                        // never make it partial on their own.
                        if (!varProcType.Equals(enProcessType.enInvalidFile))
                        {
                            varHasInValid = true;
                        }
                    }
                }
            }


            // With no partial mix, the result hangs on the single value GetObject returns. Errors
            // only choose Zalsaria_Com_Erro when no known ProcType matched. Anything else ends in
            // Zalsaria_Invalidos.
            // A result without ProcType (the save threw) is enNotDefined, not the enum's first value
            // (enXmlLoaded), so a failed file goes to Zalsaria_Com_Erro instead of being taken as processed.
            enProcessType varProcType2 = pclsReturn.HasValue("ProcType") ? pclsReturn.GetObject<enProcessType>("ProcType") : enProcessType.enNotDefined;
            // Example: {enXmlLoaded, enXmlNotValid} sets both flags and returns
            // Zalsaria_Parcialmente before any single-value check runs.
            if (varHasInValid && varHasValid)
            { return "Zalsaria_Parcialmente"; }
            else
            {
                // Each enum value maps to one folder name. funcProcessFolderDataAsync matches
                // these same names, uppercased, to skip result folders when it walks subfolders.
                if (varProcType2 == enProcessType.enXmlLoaded)
                {
                    return "Zalsaria_Processados";
                }
                else
                {
                    if (varProcType2 == enProcessType.enOutOfEscope)
                    {
                        return "Zalsaria_Sem_Escopo";
                    }
                    else
                    {
                        if (varProcType2 == enProcessType.enXmlNotValid)
                        {
                            return "Zalsaria_Sem_Validade";
                        }
                        else
                        {
                            if (varProcType2 == enProcessType.enWithoutLink)
                            {
                                return "Zalsaria_Sem_Vinculo";
                            }
                            else
                            {
                                if (varProcType2 == enProcessType.enInvalidFile)
                                {
                                    return "Zalsaria_Invalidos";
                                }
                                else
                                {
                                    // Reached for enNotDefined and for any other enum value not
                                    // mapped above.
                                    if (pclsReturn.HasError)
                                    {
                                        return "Zalsaria_Com_Erro";
                                    }
                                    else
                                    {
                                        return "Zalsaria_Invalidos";
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the PDF for one XML and returns its path as "PDF-FILE". Names with a hyphen are
        /// treated as events and use the event XML and PDF classes. The file stays locked for this
        /// instance until funcReleasePdfFile, so the caller sends it before another task rebuilds it.
        /// </summary>
        public async Task<clsReturn> funcGetPdfFileNameAsync(String pXmlSource, String pFilialId)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // 1 - Validar o parametro pXmlSource
                pXmlSource = clsFunction.funcGetValue(pXmlSource, "");

                // 2 - Se o arquivo for de distribuição, retornar sem ação.
                if (pXmlSource.Contains("_DFeDist"))
                {
                    // Distribution files get no PDF. The empty result carries no PDF-FILE value
                    // and no lock is taken.
                    return varclsReturnFunc;
                }

                // 3 - Obter dados da filial
                FilialView varclsFilial = await funcGetFilialAsync(pFilialId);
                // An unknown branch returns an empty result before any lock is taken. Unlike the
                // EDI path, no File.Exists check is made; the name alone drives the choice of
                // model and classes.
                if (varclsFilial == null)
                { return varclsReturnFunc; }

                // 4 - Obter o nome do arquivo XML
                String varFileName = Path.GetFileNameWithoutExtension(pXmlSource);

                // 5 - Obter o modelo do documento fiscal
                String varDFeModel = clsFunction.funcGetDFeModel(clsFunction.funcGetDFeKey(varFileName));

                // 6 - Obter o tipo de documento XML
                intXmlObject varclsXmlObject;
                intPdfObject varclsPdfObject;
                // A hyphen in the name marks an event, which matches funcIsEventFile apart from
                // the _DFeDist check already done above. Events therefore get the event XML and
                // PDF classes for the same model.
                if (!clsFunction.Contains(varFileName, "-"))
                {
                    varclsXmlObject = new clsXmlFactory().funcGetDocClass(varclsConfig, varDFeModel, false);
                    varclsPdfObject = new clsPdfFactory().funcGetDocClass(varclsXmlObject, varDFeModel);

                }
                else
                {
                    varclsXmlObject = new clsXmlFactory().funcGetEventClass(varclsConfig, varDFeModel, false);
                    varclsPdfObject = new clsPdfFactory().funcGetEventClass(varclsXmlObject, varDFeModel);
                }

                // 8 - Gerar o PDF do arquivo
                _PdfFileLock = await clsAbsPdfObject.funcLockFileAsync(varclsPdfObject.funcGetFilePath(varclsFilial, varFileName));
                try
                {
                    varclsReturnFunc = await varclsPdfObject.funcGenerateAsync(varclsFilial, varFileName, null);
                }
                catch (NotImplementedException)
                {
                    // Same fallback as the EDI path: the fresh result gets only a warning, and the
                    // lock stays held.
                    varclsReturnFunc.AddMessage(new clsMessage("W", "8888", "Gerador de PDF não implementado para este tipo de arquivo.", null, ""));
                }

                // 9 - Montar o retorno com a informação de dados retornados
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                // FILEPATH is copied to PDF-FILE, while the file itself stays locked until the
                // caller releases it.
                String varPdfFileName = varclsReturnFunc.GetValue("FILEPATH");

                varclsReturnFunc.AddValue(new clsValue("PDF-FILE", varPdfFileName));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Lock taken by the latest funcGetPdfFileNameAsync call that reached generation, or null
        /// when none is held.
        /// </summary>
        private SemaphoreSlim _PdfFileLock = null;

        /// <summary>
        /// Releases that lock once and clears the field, so a second call, or a call when no PDF
        /// was built, does nothing.
        /// </summary>
        public void funcReleasePdfFile()
        {
            _PdfFileLock?.Release();
            _PdfFileLock = null;
        }

        /// <summary>
        /// Stamps the current local time on the stored document for the exported file type. XML
        /// from a _DFeDist path sets DtExptDFe, other XML sets DtExptXml, and PDF, CONEMB and
        /// NOTFIS set their own fields. Event files (with a hyphen in the name) and documents not
        /// found by branch and key are left alone. Any other pFileType still saves the document,
        /// unchanged.
        /// </summary>
        public async Task<clsReturn> funcSetExportDateAsync(String pXmlSource, String pFilialId, String pFileType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                // The branch result only gates the call. The document lookup below uses pFilialId
                // exactly as passed.
                FilialView varclsFilial = await funcGetFilialAsync(pFilialId);
                if (varclsFilial == null)
                { return varclsReturnFunc; }

                String varFileName = Path.GetFileNameWithoutExtension(pXmlSource);
                String varDFeKey = clsFunction.funcGetDFeKey(varFileName);

                // Event names return before the lookup, so no document is updated for them.
                if (clsFunction.Contains(varFileName, "-"))
                {
                    return varclsReturnFunc;
                }

                Document varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(pFilialId, varDFeKey);
                if (varclsDoc == null) { return varclsReturnFunc; }

                if (clsFunction.IsEqual(pFileType, "XML"))
                {
                    if (clsFunction.Contains(pXmlSource, "_DFeDist", true))
                    {
                        // The format "yyyy-MM-ddTHH:mm:sszzz" writes the local time with its UTC
                        // offset as ±hh:mm at the end. Every date field below uses the same
                        // layout.
                        varclsDoc.DtExptDFe = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    }
                    else
                    {
                        varclsDoc.DtExptXml = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    }
                }
                else if (clsFunction.IsEqual(pFileType, "PDF"))
                {
                    varclsDoc.DtExptPdf = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                }
                else if (clsFunction.IsEqual(pFileType, "CONEMB"))
                {
                    varclsDoc.DtExptConemb = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                }
                else if (clsFunction.IsEqual(pFileType, "NOTFIS"))
                {
                    varclsDoc.DtExptNotFis = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                }

                // The update runs once after the type switch, and a failure there is recorded in
                // the result.
                await varclsDataDoc.funcUpdateAsync(varclsDoc);

            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }

        #region "=== Folder ==="

        /// <summary>
        /// Extracts archives and lists files whenever the cached list for a folder is empty.
        /// </summary>
        private clsZipService _clsZipService = new clsZipService();
        protected CredentialCache _CredentialCache = new CredentialCache();
        /// <summary>
        /// Guards the merging of per-file messages into the shared result while files run in
        /// parallel.
        /// </summary>
        protected object varObjLock = new object();

        /// <summary>
        /// Loads one file from disk and saves it. An unreadable file gets ProcType enInvalidFile
        /// without reaching the factory. funcGetProcessTypeCode reads the returned result to choose
        /// the target folder.
        /// </summary>
        protected async Task<clsReturn> funcProcessFileAsync(String pFileName)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            String varTypeDesc = varclsChannel.funcGetTypeDesc();
            try
            {
                var varXmlDoc = funcLoadXmlFromFile(pFileName);
                if (varXmlDoc == null)
                {
                    // Caso não seja um arquivo XML válido, marcar o retorno como Inválido
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                }
                else
                {
                    varclsReturnFunc = await funcExecuteFileAsync(varXmlDoc, pFileName);
                }
                varXmlDoc = null;
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao processar o arquivo " + pFileName + ". Mensagem " + e.Message, "funcProcessFileAsync");
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes a stream named pFileName. It opens the stream as an archive when the
        /// uppercased name passes funcIsCompact, and otherwise loads it as XML when the name
        /// contains XML or XSD. Archive entries are handled one by one: nested archives are copied
        /// to memory and processed by a recursive call, XML entries are loaded and saved, and any
        /// other entry is skipped without a ProcType. All sub-results are merged with AddRange, so
        /// one archive can carry several ProcType values, which is how funcGetProcessTypeCode
        /// detects a partial load.
        /// </summary>
        protected async Task<clsReturn> funcProcessFileAsync(Stream pStream, String pFileName)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            String varTypeDesc = varclsChannel.funcGetTypeDesc();

            try
            {
                // A null or empty name returns an empty result with no ProcType.
                // funcGetProcessTypeCode sends that result to Zalsaria_Invalidos unless an error
                // is present.
                if (clsFunction.IsEmpty(pFileName))
                    return varclsReturnFunc;

                // Only the uppercased name is used, both for the archive test and for the XML/XSD
                // substring tests.
                var varFileExt = pFileName.ToUpper();

                // Se o arquivo for Compactado
                if (clsFunction.funcIsCompact(varFileExt))
                {
                    // obter os dados do compactado
                    using (var archive = SharpCompress.Archives.ArchiveFactory.Open(pStream))
                    {
                        using (archive.ExtractAllEntries())
                        {
                            // Directories inside the archive are excluded, so an archive holding
                            // only folders, or nothing, is marked invalid as a whole.
                            var varFileEntries = archive.Entries.Where(varEntry => !varEntry.IsDirectory);
                            if (varFileEntries.Count() <= 0)
                            {
                                // Caso não seja um arquivo XML válido, marcar o retorno como Inválido
                                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                                return varclsReturnFunc;
                            }

                            foreach (var varEntry in varFileEntries)
                            {
                                String varEntryFileExt = varEntry.Key.ToUpper();
                                // A nested archive is copied into a MemoryStream, and its
                                // uppercased entry key becomes the name passed to the recursive
                                // call.
                                if (clsFunction.funcIsCompact(varEntryFileExt))
                                {
                                    using (var varMemoryStream = new MemoryStream())
                                    {
                                        varEntry.WriteTo(varMemoryStream);
                                        // The position is reset after WriteTo because the
                                        // recursive call reads from the current position.
                                        varMemoryStream.Position = 0;

                                        var varclsReturnSubFile = await funcProcessFileAsync(varMemoryStream, varEntryFileExt);
                                        varclsReturnFunc.AddRange(varclsReturnSubFile);
                                    }
                                }
                                else
                                {
                                    // The test is a substring match on the whole key, so
                                    // "XMLDATA.TXT" passes while "nota.json" does not. The name
                                    // passed on is the outer pFileName, so the branch lookup uses
                                    // the archive's own path.
                                    if ((varEntryFileExt.Contains("XML")) || (varEntryFileExt.Contains("XSD")))
                                    {
                                        using (var varFileStream = varEntry.OpenEntryStream())
                                        {
                                            var varXmlDoc = funcLoadXmlFromStream(varFileStream, pFileName);
                                            if (varXmlDoc == null)
                                            {
                                                // Caso não seja um arquivo XML válido, marcar o retorno como Inválido
                                                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                                            }
                                            else
                                            {
                                                var varclsReturnSubFile = await funcExecuteFileAsync(varXmlDoc, pFileName);
                                                varclsReturnFunc.AddRange(varclsReturnSubFile);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Outside archives the same substring test applies, and a name without XML or
                    // XSD is marked invalid without being read.
                    if ((varFileExt.Contains("XML")) || (varFileExt.Contains("XSD")))
                    {
                        // Carregando o MemoryStream de forma completa para processamento
                        var varXmlDoc = funcLoadXmlFromStream(pStream, pFileName);
                        if (varXmlDoc == null)
                        {
                            // Caso não seja um arquivo XML válido, marcar o retorno como Inválido
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                            return varclsReturnFunc;
                        }

                        clsReturn varclsReturnSubFile = await funcExecuteFileAsync(varXmlDoc, pFileName);
                        varclsReturnFunc.AddRange(varclsReturnSubFile);
                    }
                    else
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                    }
                }

            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao processar o arquivo " + pFileName + ". Mensagem " + e.Message, "funcProcessFileAsync");
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Parses the file into an XmlDocument. It returns null instead of throwing when the
        /// content is not well-formed or any other step fails, so callers treat null as an invalid
        /// file.
        /// </summary>
        protected XmlDocument funcLoadXmlFromFile(String pFileName)
        {
            String varTypeDesc = varclsChannel.funcGetTypeDesc();
            try
            {
                // Carregar o Xml em memoria para processamento
                XmlDocument varXmlDoc = new XmlDocument();
                // Whitespace is kept as it is in the file, and with XmlResolver set to null no
                // external DTDs or entities are fetched while loading.
                varXmlDoc.PreserveWhitespace = true;
                varXmlDoc.XmlResolver = null;
                try
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Carregando XML via XmlDocument", "funcLoadXmlFromFile");
                    varXmlDoc.Load(pFileName);
                }
                catch (Exception e)
                {
                    // Parse failures are logged as an invalid file rather than as a processing
                    // error.
                    varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo é inválido. " + e.Message, "funcLoadXmlFromFile");
                    return null;
                }

                return varXmlDoc;
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao processar o arquivo " + pFileName + ". Mensagem " + e.Message, "funcLoadXmlFromFile");
                return null;
            }
        }

        /// <summary>
        /// Stream version of the loader above, with the same settings and the same null-on-failure
        /// contract. pFileName appears only in the outer error trace, and the stream is read from
        /// its current position.
        /// </summary>
        protected XmlDocument funcLoadXmlFromStream(Stream pStream, String pFileName)
        {
            String varTypeDesc = varclsChannel.funcGetTypeDesc();
            try
            {
                // Carregar o Xml em memoria para processamento
                XmlDocument varXmlDoc = new XmlDocument();
                varXmlDoc.PreserveWhitespace = true;
                varXmlDoc.XmlResolver = null;
                try
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Carregando XML via XmlDocument", "funcLoadXmlFromStream");
                    varXmlDoc.Load(pStream);
                }
                catch (Exception e)
                {
                    varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo é inválido. " + e.Message, "funcLoadXmlFromStream");
                    return null;
                }

                return varXmlDoc;
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao processar o arquivo " + pFileName + ". Mensagem " + e.Message, "funcLoadXmlFromStream");
                return null;
            }
        }

        /// <summary>
        /// Finds the branch from the folder path, not from the XML. Backslashes and double slashes
        /// become '|', so the path splits into its folder names. Each folder name keeps only its
        /// digits. A result of 11 to 14 characters is looked up, from the root folder
        /// downward, and the first hit wins. For example, folder "12.345.678-0001.90" becomes
        /// "12345678000190" (14 digits) and is looked up. "Loja 12345678000190" also becomes
        /// "12345678000190" and is looked up. Returns null when no folder matches.
        /// </summary>
        private async Task<FilialView> funcGetFilialView(String pFileName)
        {
            // Obter dados a partir do nome do diretório

            clsDataFilial varclsDataFilial = new clsDataFilial();

            // Path.GetDirectoryName gives "" for a bare name such as an archive entry key, which
            // splits into one empty name and finds no branch. Single forward slashes are not
            // split.
            String varDirectory = Path.GetDirectoryName(pFileName).Replace("\\", "|").Replace("//", "|");
            FilialView varclsFilial = null;
            String[] varDirectories = varDirectory.Split(new char[] { '|' });

            foreach (var varDir in varDirectories)
            {
                // Only digits are kept, so only they count toward the 11 to 14 length window.
                String varCNPJ = Regex.Replace(varDir, @"[^0-9]", "");
                // Folders with fewer than 11 or more than 14 digits are skipped, so a name such as
                // "123" or a 15-digit folder never reaches the database.
                if ((clsFunction.IsEmpty(varCNPJ)) || (varCNPJ.Length < 11) || (varCNPJ.Length > 14))
                { continue; }

                varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varCNPJ, false);
                // Stops at the first folder whose digits match a stored branch, so a match higher
                // in the path wins over a deeper one.
                if (varclsFilial != null)
                { break; }
            }
            return varclsFilial;
        }

        /// <summary>
        /// Identifies the XML class from the content, finds the branch from the folder path, and
        /// hands both, together with the channel settings, to funcSaveXmlObjAsync. After the save
        /// it picks a log level and then sets ProcType. A ProcType that the save set itself is
        /// kept, an event without protocol or a result with neither a Document nor an Event becomes
        /// enInvalidFile, and anything else becomes enXmlLoaded.
        /// </summary>
        private async Task<clsReturn> funcExecuteFileAsync(XmlDocument pXmlDoc, String pFileName)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsXmlFactory varclsFacXml = new clsXmlFactory();
            String varTypeDesc = varclsChannel.funcGetTypeDesc();

            // Arquivos com formato não mapeado ainda, devem ser descartados
            // Identificar formato e chamar função para processamento do XML
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Identificando o conteúdo do documento", "funcExecuteFileAsync");
                // A null class means the content matched no known layout, so the file is marked
                // invalid without a branch lookup.
                var varclsXMLObj = await varclsFacXml.funcGetClassAsync(varclsConfig, pXmlDoc, false);
                if (varclsXMLObj == null)
                { // Arquivo inválidos ou não mapeados
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo é inválido : " + pFileName, "funcExecuteFileAsync");
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                    return varclsReturnFunc;
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Conteúdo identificado com sucesso", "funcExecuteFileAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Identificando Filial com base na estrutura de diretórios", "funcExecuteFileAsync");
                // No null check is made here, so the options carry whatever branch was found,
                // including none.
                var varclsFilial = await funcGetFilialView(pFileName);

                // Obter configuração de parametro de Xml Jurídico
                bool varXmlJurVal = clsFunction.funcConvStrToBool(varclsChannel.DocInXmlJurVal);

                clsXmlObjOption varclsXmlObjOption = new clsXmlObjOption
                {
                    ParXmlObject = pXmlDoc,
                    ParChannel = varclsChannel,
                    ParXmlJurVal = varXmlJurVal,
                    ParDFeSource = varTypeDesc,
                    ParRetObject = true,
                    ParFilial = varclsFilial
                };

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Processando conteúdo do arquivo XML", "funcExecuteFileAsync");
                // The save result replaces the result built above, and every later step reads and
                // extends it.
                varclsReturnFunc = await varclsXMLObj.funcSaveXmlObjAsync(varclsXmlObjOption);
                var varExecDesc = varclsReturnFunc.funcGetAllMessageResult(true);
                // Read now, before any ProcType is added, from the "Object" values that the save
                // returned.
                var varObjKey = funcGetDocKey(varclsReturnFunc);
                // The event-without-protocol test comes first, so such an event logs at Info even
                // when the result also holds errors.
                LogLevel varErrLevel;

                // Correção: Eventos sem protocolo de autorização disponível, deve ser apenas informativo. 
                if (clsFunction.funcIsEventWithoutProtoc(varclsReturnFunc))
                {
                    varErrLevel = LogLevel.Info;
                }
                else if (varclsReturnFunc.HasError)
                {
                    varErrLevel = LogLevel.Error;
                }
                else if (varclsReturnFunc.HasWarning)
                {
                    varErrLevel = LogLevel.Warn;
                }
                else
                {
                    varErrLevel = LogLevel.Info;
                }


                if (varclsReturnFunc.HasMessage())
                {
                    varclsTracer.funcTrace(varErrLevel, varclsChannel, "Integração via " + varTypeDesc, "-> " + varclsReturnFunc.funcGetAllMessageResult(true), "funcExecuteFileAsync");
                }

                // Correção: Arquivos processados não devem gerar log, pois há a informação no banco de dados e log gera ocupação indevida. 
                if (varclsReturnFunc.HasValue("ProcType"))
                {
                    // A ProcType that the save set itself is returned as it is, which skips both
                    // the invalid checks and the success trace.
                    return varclsReturnFunc;
                }

                // An event without protocol is marked invalid, so the file moves to
                // Zalsaria_Invalidos instead of being counted as processed.
                if ((varObjKey == null) || (clsFunction.funcIsEventWithoutProtoc(varclsReturnFunc)))
                {
                    // Arquivo invalidos ou não mapeados
                    if (!String.IsNullOrEmpty(varExecDesc))
                    {
                        varclsTracer.funcTrace(varErrLevel, varclsChannel, "Integração via " + varTypeDesc, "--> " + varExecDesc + " : " + pFileName, "funcExecuteFileAsync");
                    }
                    else
                    {
                        varclsTracer.funcTrace(varErrLevel, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo é inválido : " + pFileName, "funcExecuteFileAsync");
                    }
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                    return varclsReturnFunc;
                }
                else
                {
                    // A save that returned neither a Document nor an Event object is treated as
                    // not processed.
                    if ((varObjKey.clsDocument == null) && (varObjKey.clsEvent == null))
                    {
                        // Arquivo invalidos ou não mapeados
                        if (!String.IsNullOrEmpty(varExecDesc))
                        {
                            varclsTracer.funcTrace(varErrLevel, varclsChannel, "Integração via " + varTypeDesc, "--> " + varExecDesc + " : " + pFileName, "funcExecuteFileAsync");
                        }
                        else
                        {
                            varclsTracer.funcTrace(varErrLevel, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo não processado : " + pFileName, "funcExecuteFileAsync");
                        }
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                        return varclsReturnFunc;
                    }
                }
                // The success trace uses the level chosen above, so a save with warnings logs this
                // line as Warn.
                varclsTracer.funcTrace(varErrLevel, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo processado com sucesso : " + pFileName, "funcExecuteFileAsync");
                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao processar o arquivo " + pFileName + ". Mensagem " + e.Message, "funcExecuteFileAsync");
                // The exception joins whatever the save returned. With no ProcType set,
                // funcGetProcessTypeCode falls back to enNotDefined.
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Pair of objects taken from the "Object" values of a save result; either one, or both,
        /// may be null.
        /// </summary>
        protected class clsObjectKey
        {
            public Document clsDocument { get; set; }
            public Event clsEvent { get; set; }
        }

        /// <summary>
        /// Scans all values named exactly "Object" (case-sensitive) and keeps the last Document and
        /// the last Event it finds. The type test is exact, so a subclass of Document or Event is
        /// not picked up. A null result gives null; otherwise a pair is returned, possibly with
        /// both members null.
        /// </summary>
        protected clsObjectKey funcGetDocKey(clsReturn varclsReturn)
        {
            if (varclsReturn == null)
            {
                return null;
            }

            clsObjectKey varRetorno = new clsObjectKey();

            foreach (var varItem in varclsReturn.Values)
            {
                if (varItem.Name.Equals("Object"))
                {
                    if (typeof(Document).Equals(varItem.ObjDoc.GetType()))
                    {
                        varRetorno.clsDocument = (Document)varItem.ObjDoc;
                    }
                    else
                    {
                        if (typeof(Event).Equals(varItem.ObjDoc.GetType()))
                        {
                            varRetorno.clsEvent = (Event)varItem.ObjDoc;
                        }
                    }
                }
            }

            return varRetorno;
        }

        /// <summary>
        /// Processes one folder and then its subfolders. Files come from a static cache keyed by
        /// folder path, or, when that entry is empty, from the zip service, which extracts archives
        /// and lists files; only .xml and .xsd names are kept and cached. Each file runs through
        /// funcProcessFolderItemAsync with at most ParallelThreads running at once. Only messages
        /// are merged back, and the cache entry is dropped afterwards. pFromRoboCopy turns on
        /// deletion of non-XML and processed files and lets the walk enter Zalsaria_Compactados and
        /// Zalsaria_Processados.
        /// </summary>
        protected async Task<clsReturn> funcProcessFolderDataAsync(String pFolderPath, String pFilialId, bool pFromRoboCopy)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsNetworkService varNetworkService = null;
            String varTypeDesc = varclsChannel.funcGetTypeDesc();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "-> Inicio ---------------------------------------------------", "funcProcessFolderDataAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Diretório a Processar : " + pFolderPath, "funcProcessFolderDataAsync");

                var varChannelSubDirIn = string.Empty;

                // FTP channels always walk subfolders, because "X" only serves as a non-empty
                // value. FOLDER channels walk them only when Folder_SubDirIn is set, and any other
                // channel type returns an empty result straight away.
                if (clsFunction.IsEqual(varclsChannel.TypeInt, "FTP"))
                {
                    varChannelSubDirIn = "X";
                }
                else if (clsFunction.IsEqual(varclsChannel.TypeInt, "FOLDER"))
                {
                    varChannelSubDirIn = varclsChannel.Folder_SubDirIn;
                }
                else
                {
                    return varclsReturnFunc;
                }

                // Credentials are used only for paths that start with a backslash and only when a
                // user id is configured. The service is disposed at the end and again in finally,
                // where the null check prevents a second dispose.
                if (!(clsFunction.IsEmpty(varclsChannel.Folder_UserId)) && pFolderPath.StartsWith(@"\"))
                {
                    varNetworkService = new clsNetworkService(pFolderPath, varclsChannel.Folder_UserId, varclsChannel.Folder_Password);
                }


                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Obtem arquivos com extensões *.XML e *.XSD", "funcProcessFolderDataAsync");
                // A non-empty cached list, left by a pass on this path that has not yet cleared
                // it, is reused without extracting again. Files already gone by then are skipped
                // later by File.Exists.
                List<string> varFiles = funcGetCacheFileList(pFolderPath);
                if (varFiles.Count <= 0)
                {
                    // RoboCopy runs pass "DELE" and false for the zip-folder flag, while other
                    // runs pass "MOVE" and true. What the zip service does with these values is
                    // decided inside that service.
                    string varSourceMethod = pFromRoboCopy ? "DELE" : "MOVE";
                    bool varIsZipFolder = !pFromRoboCopy;
                    varFiles = await _clsZipService.ExtractAndListAllFilesFromFolderAsync(pFolderPath, varIsZipFolder, false, "", varSourceMethod);

                    if (pFromRoboCopy)
                    {
                        // In RoboCopy mode, every listed file that is not .xml or .xsd is deleted
                        // from disk before processing.
                        foreach (var varNoXmlFile in varFiles.Where(s => !s.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !s.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)).ToList())
                        {
                            funcFolderDeleteFileItem(varNoXmlFile);
                        }
                    }

                    // Matching here is on the file extension, ignoring case, unlike the substring
                    // test in funcProcessFileAsync.
                    varFiles = varFiles.Where(s => s.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)).ToList();
                    // An empty list is not cached, so the next pass on an empty folder runs the
                    // zip service again.
                    funcSetCacheFileList(pFolderPath, varFiles);
                }

                // Example: ParallelThreads "4" with parallel enabled lets four files run at once.
                // With parallel off, or with a value that converts to 0 or less, files run one at
                // a time.
                int varIntThreads = clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
                if (!(varclsConfig.IsParallel()) || varIntThreads <= 0)
                {
                    varIntThreads = 1;
                }

                SemaphoreSlim varSemaphore = new SemaphoreSlim(varIntThreads);
                // Select starts a task for every file at once, and the semaphore holds all but
                // varIntThreads of them waiting.
                await Task.WhenAll(varFiles.Select(async varObjItem =>
                {
                    var varclsRetItem = new clsReturn();
                    try
                    {
                        await varSemaphore.WaitAsync();
                        varclsRetItem = await funcProcessFolderItemAsync(pFolderPath, varObjItem, pFromRoboCopy);
                    }
                    catch (Exception e)
                    {
                        varclsReturnFunc.AddException(e);
                    }
                    finally
                    {
                        varSemaphore.Release();
                    }
                    // Only messages are merged, under varObjLock because tasks finish
                    // concurrently. The per-file ProcType values stay in the item results.
                    lock (varObjLock)
                    {
                        varclsReturnFunc.AddRange(varclsRetItem.Messages);
                    }
                }));

                // Cleared after every file has finished, so the next pass builds the list again
                // from disk.
                funcDeleteCacheFileList(pFolderPath);

                if (!clsFunction.IsEmpty(varChannelSubDirIn))
                {
                    // Subfolders are read after the files, so result folders created by this pass
                    // are listed too, and the name checks below skip them.
                    string[] varSubDirs = Directory.GetDirectories(pFolderPath);
                    foreach (string varDirName in varSubDirs)
                    {
                        try
                        {
                            string varFolName = new DirectoryInfo(varDirName).Name.ToUpper();
                            // Names are matched as uppercased substrings, so any folder whose name
                            // contains a result name, such as "OLD_ZALSARIA_INVALIDOS", is skipped
                            // as well.
                            if (clsFunction.Contains(varFolName, "ZALSARIA_COM_ERRO", true))
                            { continue; }
                            if (clsFunction.Contains(varFolName, "ZALSARIA_SEM_ESCOPO", true))
                            { continue; }
                            if (clsFunction.Contains(varFolName, "ZALSARIA_SEM_VALIDADE", true))
                            { continue; }
                            if (clsFunction.Contains(varFolName, "ZALSARIA_SEM_VINCULO", true))
                            { continue; }
                            if (clsFunction.Contains(varFolName, "ZALSARIA_INVALIDOS", true))
                            { continue; }
                            if (clsFunction.Contains(varFolName, "ZALSARIA_PARCIALMENTE", true))
                            { continue; }

                            // Outside RoboCopy mode these two folders are skipped too, while
                            // RoboCopy runs descend into them.
                            if (clsFunction.Contains(varFolName, "ZALSARIA_COMPACTADOS", true) && !(pFromRoboCopy))
                            { continue; }

                            if (clsFunction.Contains(varFolName, "ZALSARIA_PROCESSADOS", true) && !(pFromRoboCopy))
                            { continue; }

                            // The nested call's returned result is not merged here. A nested
                            // failure shows up only in its own trace, or as a message here when
                            // the call itself throws.
                            await funcProcessFolderDataAsync(varDirName, pFilialId, pFromRoboCopy);
                        }
                        catch (Exception e)
                        {
                            // A failing subfolder is logged and recorded, and the loop moves on to
                            // the next one.
                            varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "-> Diretório : " + varDirName + ".Erro " + e.Message + " - " + e.StackTrace, "funcProcessFolderDataAsync");
                            string varSinErro = "Erro na Integração via " + varTypeDesc + ". " + e.Message;
                            varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varSinErro, e, ""));
                        }
                    }
                }

                if (varNetworkService != null)
                {
                    varNetworkService.Dispose();
                    varNetworkService = null;
                }

            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "-> Erro " + e.Message + " - " + e.StackTrace, "funcProcessFolderDataAsync");
                string varSinErro = "Erro na Integração via " + varTypeDesc + ". " + e.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varSinErro, e, ""));
            }
            finally
            {
                if (varNetworkService != null)
                {
                    varNetworkService.Dispose();
                    varNetworkService = null;
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "-> Fim ------------------------------------------------------- ", "funcProcessFolderDataAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes one listed file and then moves or deletes it according to
        /// funcGetProcessTypeCode. A file that no longer exists returns an empty result without any
        /// move. Loaded files are deleted in RoboCopy mode. Otherwise they go to
        /// Zalsaria_Processados when the IsEqual check of Folder_ActionIn against "MOVE" and "KEEP"
        /// passes, and are deleted when it does not. Every other outcome moves the file into the
        /// folder named by the code.
        /// </summary>
        private async Task<clsReturn> funcProcessFolderItemAsync(String pFolderPath, String pFileName, bool pFromRoboCopy)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            String varTypeDesc = varclsChannel.funcGetTypeDesc();

            try
            {
                //Processar o arquivo de entrada
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> " + "Procurando o arquivo : " + pFileName, "funcProcessFolderItemAsync");
                // This check covers files removed since the list was built, including files listed
                // in a reused cache.
                if (File.Exists(pFileName))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> " + "Processando o arquivo : " + pFileName, "funcProcessFolderItemAsync");
                    varclsReturnFunc = await funcProcessFileAsync(pFileName);
                    // Folder_ActionIn falls back to "" through funcGetValue.
                    string varActionIn = clsFunction.funcGetValue(varclsChannel.Folder_ActionIn, "");

                    string varProcTypeCode = funcGetProcessTypeCode(varclsReturnFunc);
                    if (clsFunction.IsEqual(varProcTypeCode, "Zalsaria_Processados", true))
                    {
                        if (pFromRoboCopy)
                        {
                            funcFolderDeleteFileItem(pFileName);
                            return varclsReturnFunc;
                        }
                        else
                        {
                            if (clsFunction.IsEqual(varActionIn, "MOVE", "KEEP", false))
                            {
                                funcFolderMoveFileItem(pFolderPath, pFileName, varProcTypeCode);
                                return varclsReturnFunc;
                            }
                            else
                            {
                                funcFolderDeleteFileItem(pFileName);
                                return varclsReturnFunc;
                            }
                        }
                    }
                    else
                    {
                        // Example: a file whose save set enOutOfEscope gets "Zalsaria_Sem_Escopo"
                        // and is moved into that folder under pFolderPath, whatever pFromRoboCopy
                        // is.
                        if (!clsFunction.IsEmpty(varProcTypeCode))
                        {
                            funcFolderMoveFileItem(pFolderPath, pFileName, varProcTypeCode);
                            return varclsReturnFunc;
                        }
                        else
                        {
                            if (varclsReturnFunc.HasError)
                            {
                                funcFolderMoveFileItem(pFolderPath, pFileName, "Zalsaria_Com_Erro");
                                return varclsReturnFunc;
                            }
                            funcFolderMoveFileItem(pFolderPath, pFileName, "Zalsaria_Invalidos");
                            return varclsReturnFunc;
                        }

                    }
                }
                return varclsReturnFunc;
            }
            catch (Exception e)
            {
                // Move and delete failures are not caught here, because those helpers log them and
                // return false themselves.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "-> Arquivo : " + pFileName + ".Erro " + e.Message + " - " + e.StackTrace, "funcProcessFolderItemAsync");
                string varSinErro = "Erro na Integração via " + varTypeDesc + ". " + e.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varSinErro, e, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Moves pFileName into the subfolder pFolder of pFolderPath and creates that subfolder if
        /// needed. It logs and returns false when the folder can't be created or the move fails.
        /// Example: pFolderPath "C:\in", pFolder "Zalsaria_Invalidos" and file "C:\in\a.xml" give
        /// "C:\in\Zalsaria_Invalidos\a.xml", after funcFixFilePath adjusts the folder path.
        /// </summary>
        protected bool funcFolderMoveFileItem(String pFolderPath, String pFileName, String pFolder)
        {
            String varTypeDesc = varclsChannel.funcGetTypeDesc();
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Procurando pasta [" + pFolder + "]", "funcFolderMoveFileItem");

            String varFolderName = pFolderPath + "\\" + pFolder;
            varFolderName = clsFunction.funcFixFilePath(varFolderName);
            if (!Directory.Exists(varFolderName))
            {
                try
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Criando pasta [" + pFolder + "]. " + varFolderName, "funcFolderMoveFileItem");
                    Directory.CreateDirectory(varFolderName);
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Pasta criada com sucesso", "funcFolderMoveFileItem");
                }
                catch (Exception e)
                {
                    varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao criar a pasta. " + e.Message, "funcFolderMoveFileItem");
                    // Não foi possível criar o diretório de saida.
                    return false;
                }
            }

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Movendo arquivo para pasta [" + pFolder + "]. " + varFolderName, "funcFolderMoveFileItem");
                FileInfo varclsFile = new FileInfo(pFileName);
                // Only the file name is kept, so files with the same name from different source
                // folders land on the same target.
                String varTargetFileName = varFolderName + "\\" + varclsFile.Name;
                // When a file of that name is already in the target folder, it is replaced by the
                // source.
                if (File.Exists(varTargetFileName))
                {
                    File.Delete(varTargetFileName);
                }
                // Delete and move are two separate steps. If the move fails after the delete, the
                // earlier target copy is already gone and the source stays where it is.
                File.Move(pFileName, varTargetFileName);
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo movido com sucesso !!!", "funcFolderMoveFileItem");
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao mover o arquivo. " + e.Message, "funcFolderMoveFileItem");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes one file and logs the outcome. It returns false only when File.Delete throws,
        /// and File.Delete does not throw when the file is already gone.
        /// </summary>
        private bool funcFolderDeleteFileItem(String pFileName)
        {
            String varTypeDesc = varclsChannel.funcGetTypeDesc();
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Excluindo arquivo após processamento", "funcFolderDeleteFileItem");
            try
            {
                File.Delete(pFileName);
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via " + varTypeDesc, "--> Arquivo excluido com sucesso.", "funcFolderDeleteFileItem");
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via " + varTypeDesc, "--> Erro ao excluir o arquivo. " + e.Message, "funcFolderDeleteFileItem");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Static, so every instance shares one list per folder path. Keys are the paths exactly as
        /// passed, so two spellings of the same folder get separate entries.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, List<string>> _CachedFileList = new System.Collections.Generic.Dictionary<string, List<string>>();
        /// <summary>
        /// Returns the cached list for the folder, or a new empty list. TryGetValue sets the out
        /// value to null on a miss, which the check below replaces. An exception is rethrown only
        /// when clsFunction.IsAdmin is true; otherwise the method returns varFileList as it stands.
        /// </summary>
        private List<string> funcGetCacheFileList(string pFolderPath)
        {
            List<string> varFileList = new List<string>();
            try
            {
                _CachedFileList.TryGetValue(pFolderPath, out varFileList);
                if (varFileList == null )
                {
                    varFileList = new List<string>();
                }
            }
            catch
            {
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
            }
            return varFileList;
        }

        /// <summary>
        /// Replaces the folder's entry and stores only non-empty lists. The caller's list instance
        /// is stored, not a copy. It returns false on an exception unless clsFunction.IsAdmin makes
        /// it rethrow.
        /// </summary>
        private bool funcSetCacheFileList(string pFolderPath, List<string> pFileList)
        {
            try
            {
                if (_CachedFileList.ContainsKey(pFolderPath))
                {
                    _CachedFileList.Remove(pFolderPath);
                }

                if (pFileList.Count > 0)
                {
                    _CachedFileList.Add(pFolderPath, pFileList);
                }
            }
            catch
            {
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Drops the folder's entry if one is present, and a missing key is not an error. The same
        /// IsAdmin rethrow rule applies as in the other cache helpers.
        /// </summary>
        private bool funcDeleteCacheFileList(string pFolderPath)
        {
            try
            {
                if (_CachedFileList.ContainsKey(pFolderPath))
                {
                    _CachedFileList.Remove(pFolderPath);
                }
            }
            catch
            {
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

    }


}
