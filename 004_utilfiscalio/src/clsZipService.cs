/*
 * Builds zip archives with SharpCompress and Deflate, and extracts archives back to disk. A zip
 * can be built from a file list into a path from clsFileManager's "Zipped" folder, from a whole
 * folder into that same folder, or into a MemoryStream. Extraction works either from one stream
 * with a destination-folder check, or over a whole folder. Folder extraction finds archives by
 * name through clsFunction.funcIsCompact and recurses into nested archives through in-memory
 * copies. It writes every other entry flat into one output folder under a unique name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace util.fiscal.io
{
    public class clsZipService
    {
        /// <summary>
        /// funcGetZipPathAsync has already deleted any existing file at this path. So
        /// File.OpenWrite, which does not truncate, starts from an empty file. Names in pFileList
        /// that do not exist are skipped without error.
        /// </summary>
        public async Task<string> funcZipContentAsync(List<string> pFileList, string pZipName)
        {
            var varZipPath = await funcGetZipPathAsync(pZipName);

            using (var varOut = File.OpenWrite(varZipPath))
            using (var varWriter = WriterFactory.Open(varOut, SharpCompress.Common.ArchiveType.Zip, new WriterOptions(CompressionType.Deflate)))
            {
                foreach (string fileName in pFileList)
                {
                    if (File.Exists(fileName))
                    {
                        // Each entry is named by the bare file name, so folders are dropped. Two
                        // inputs such as a\x.txt and b\x.txt both become entries named x.txt.
                        varWriter.Write(Path.GetFileName(fileName), fileName);
                    }
                }
            }

            return varZipPath;
        }

        /// <summary>
        /// Writes the zip inside the folder it compresses and reports errors through the returned
        /// clsReturn instead of throwing. An archive that ends up with no entries is deleted.
        /// </summary>
        public clsReturn funcZipFolder(string pFolderSource, string pZipName, string pExt01, string pExt02 = "")
        {
            clsReturn varclsReturn = new clsReturn();

            try
            {
                // Caminho do ficheiro ZIP de saída
                var varZipFileName   = Path.Combine(pFolderSource, pZipName);
                var varSourceFolder  = pFolderSource;

                // Configurações de compressão
                var varWriterOptions = new WriterOptions(CompressionType.Deflate);
                var varZipFullPath   = Path.GetFullPath(varZipFileName);

                // Cria o ZIP com os ficheiros
                using (var varOut = File.Create(varZipFileName))
                using (var varWriter = WriterFactory.Open(varOut, SharpCompress.Common.ArchiveType.Zip, varWriterOptions))
                {
                    Func<string, bool> varSearchPattern = null;

                    // With both extensions given, a file matches either one. Otherwise only pExt01
                    // is tested.
                    if (!clsFunction.IsEmpty(pExt01) && !clsFunction.IsEmpty(pExt02))
                    {
                        // The full-path comparison stops the zip being written from adding itself,
                        // since it sits in the searched folder. Matching lower-cases the path but
                        // not pExt01 or pExt02, and looks anywhere in the path, not only at its
                        // end.
                        varSearchPattern = s => !string.IsNullOrEmpty(s) && !string.Equals(Path.GetFullPath(s), varZipFullPath, StringComparison.OrdinalIgnoreCase) && (s.ToLower().Contains(pExt01) || s.ToLower().Contains(pExt02));
                    }
                    else
                    {
                        varSearchPattern = s => !string.IsNullOrEmpty(s) && !string.Equals(Path.GetFullPath(s), varZipFullPath, StringComparison.OrdinalIgnoreCase) && s.ToLower().Contains(pExt01);
                    }

                    // Every file under the source folder, subfolders included, is passed through
                    // varSearchPattern before it is added.
                    varWriter.WriteAll(varSourceFolder, ".", varSearchPattern, SearchOption.AllDirectories);
                };

                // The FileInfo is created after the writer and stream are disposed, so Length is
                // the size of the finished file.
                var varFileInfo = new FileInfo(varZipFileName);

                // Only archives of 1024 bytes or less are reopened to count entries, because a
                // larger one certainly holds something.
                if (varFileInfo.Length <= 1024)
                {
                    bool varDeleteAndSearch = false;

                    using (var varArchive = ArchiveFactory.Open(varZipFileName))
                    {
                        if (varArchive.Entries.Count() <= 0)
                        {
                            varDeleteAndSearch = true;
                        }
                    }

                    // The delete waits until the archive opened to count entries has been
                    // disposed, because it still has the file open inside that block.
                    if (varDeleteAndSearch)
                    {
                        varFileInfo.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }

            return varclsReturn;
        }

        /// <summary>
        /// Builds the zip entirely in memory and returns it as the "Object" value of the clsReturn.
        /// The caller receives the MemoryStream undisposed and is responsible for it.
        /// </summary>
        public clsReturn funcZipStream(List<string> pFileList)
        {
            clsReturn varclsReturn = new clsReturn();
            MemoryStream varclsStream = null;

            try
            {
                varclsStream = new MemoryStream();
                {
                    using (IWriter varWriter = WriterFactory.Open(varclsStream, SharpCompress.Common.ArchiveType.Zip, new WriterOptions(CompressionType.Deflate)))
                    {
                        foreach (string fileName in pFileList)
                        {
                            if (File.Exists(fileName))
                            {
                                varWriter.Write(Path.GetFileName(fileName), fileName);
                            }
                        }
                    }

                    // The writer has been disposed at this point, which completes the archive
                    // before the stream is rewound.
                    varclsStream.Flush();
                    // Rewinding lets the caller read the zip from its first byte without seeking.
                    varclsStream.Position = 0;

                    varclsReturn.AddValue(new clsValue("Object", varclsStream));
                }
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }

            return varclsReturn;
        }

        /// <summary>
        /// Extracts every file entry into pDestinat, keeping its relative path and overwriting
        /// existing files, and returns pDestinat.
        /// </summary>
        public string funcUnzipFile(MemoryStream pclsStream, string pDestinat)
        {
            using (var varArchive = ArchiveFactory.Open(pclsStream))
            {
                foreach (var varEntry in varArchive.Entries.Where(varEntry => !varEntry.IsDirectory))
                {
                    // Entries are checked one at a time while extracting. If a later entry such as
                    // ..\x.txt resolves outside pDestinat, the entries before it are already
                    // written when the ExtractionException is thrown.
                    if (!funcIsInsideFolder(pDestinat, varEntry.Key))
                    {
                        throw new ExtractionException("Entrada fora da pasta de destino: " + varEntry.Key);
                    }

                    varEntry.WriteToDirectory(pDestinat, new ExtractionOptions()
                    {
                        ExtractFullPath = true,
                        Overwrite = true
                    });
                }

                return pDestinat;
            }
        }

        /// <summary>
        /// Returns the paths of plain files found in pFolder plus the paths of all files extracted
        /// from archives there, nested archives included. pAction then decides what happens to each
        /// archive: "MOVE" moves it, "DELE" deletes it, and anything else leaves it in place.
        /// </summary>
        public async Task<List<string>> ExtractAndListAllFilesFromFolderAsync(string pFolder, bool pIgnoreZalsariaCompact = true, bool pAllDirectories = false, string pOutputFolder = "", string pAction = "KEEP")
        {
            // Seleciona os ficheiros da pasta
            var varFileNameList = Directory.GetFiles(pFolder, "*.*", pAllDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
            var varOutputFileList = new List<string>();

            if (pIgnoreZalsariaCompact)
            {
                // Drops files whose directory name contains ZALSARIA_COMPACTADOS, as judged by
                // clsFunction.Contains. The MOVE branch below stores archives in a folder with the
                // same name in different case.
                varFileNameList = varFileNameList.Where(r => !clsFunction.Contains(Path.GetDirectoryName(r), "ZALSARIA_COMPACTADOS", true)).ToList();
            }

            foreach (var varFile in varFileNameList)
            {
                // Verifica se é zip
                var varFileName = Path.GetFileName(varFile).ToUpper();

                // varFileName is upper-cased, so archive detection and any later moved name both
                // use the upper-case form.
                if (clsFunction.funcIsCompact(varFileName))
                {
                    // Abre o ficheiro
                    var varOutputFolder = clsFunction.IsEmpty(pOutputFolder) ? Path.GetDirectoryName(varFile) : pOutputFolder;

                    // The read stream is closed at the end of this block, before the archive is
                    // moved or deleted below, since a file still open cannot be moved or deleted.
                    using (var varFileStream = File.OpenRead(varFile))
                    {
                        var varExtractedFileList = await funcExtractAndListAllEntriesRecursiveAsync(varFileStream, varFileName, pOutputFolder: varOutputFolder);

                        varOutputFileList.AddRange(varExtractedFileList);
                    }

                    if (clsFunction.IsEqual(pAction, "MOVE"))
                    {
                        var varZipFolder = Path.Combine(Path.GetDirectoryName(varFile), "ZalsaRia_Compactados");
                        if (!Directory.Exists(varZipFolder))
                        {
                            Directory.CreateDirectory(varZipFolder);
                        }

                        var varZipDestination = Path.Combine(varZipFolder, varFileName);

                        int varCounter = 1;

                        // Each try rebuilds the name from varFileName, so a taken A.ZIP leads to
                        // A_1.ZIP and then A_2.ZIP, never A_1_2.ZIP.
                        while (File.Exists(varZipDestination)) 
                        {
                            string varFileNameWithoutExt = Path.GetFileNameWithoutExtension(varFileName);
                            string varExtension = Path.GetExtension(varFileName);
                            varZipDestination = Path.Combine(varZipFolder, $"{varFileNameWithoutExt}_{varCounter}{varExtension}");
                            varCounter++;
                        }

                        File.Move(varFile, varZipDestination);
                    }
                    else if(clsFunction.IsEqual(pAction, "DELE"))
                    {
                        if(File.Exists(varFile))
                            File.Delete(varFile);
                    }
                }
                else
                {
                    varOutputFileList.Add(varFile);
                }
            }

            return varOutputFileList;
        }

        /// <summary>
        /// Extracts every file entry of the archive in pStream into pOutputFolder and returns the
        /// written paths. An archive with no file entries gives an empty list.
        /// </summary>
        private async Task<List<string>> funcExtractAndListAllEntriesRecursiveAsync(Stream pStream, string pFileName, string pOutputFolder)
        {
            var varOutputFileList = new List<string>();

            using (var varArchive = ArchiveFactory.Open(pStream))
            using (varArchive.ExtractAllEntries())
            {
                var varEntryList = varArchive.Entries.Where(varEntry => !varEntry.IsDirectory);

                if (!varEntryList.Any())
                    return varOutputFileList;

                foreach (var varEntry in varEntryList)
                {
                    var varEntryFileName = varEntry.Key.ToUpper();
                    
                    // A nested archive is copied whole into memory and processed by the same
                    // method. Its files land in the same output folder, so the result is flat
                    // however deep the nesting goes.
                    if (clsFunction.funcIsCompact(varEntryFileName))
                    {
                        using (var varMemoryStream = new MemoryStream())
                        {
                            varEntry.WriteTo(varMemoryStream);
                            // ArchiveFactory reads from the current position, so the copied stream
                            // must be rewound before recursing.
                            varMemoryStream.Position = 0;

                            var varNestedFileList = await funcExtractAndListAllEntriesRecursiveAsync(varMemoryStream, varEntryFileName, pOutputFolder);
                            varOutputFileList.AddRange(varNestedFileList);
                        }
                    }
                    else
                    {
                        // Only the file name of the entry key is kept. Any folders inside the
                        // archive are dropped and every file goes straight into pOutputFolder.
                        var varOutputFileName = Path.GetFileName(varEntry.Key);
                        var varOutputPath     = Path.Combine(pOutputFolder, varOutputFileName);

                        int varCounter = 1;

                        // Name clashes, with existing files or with earlier entries, get a counter
                        // suffix. Two entries a/x.txt and b/x.txt in an empty folder become x.txt
                        // and x_1.txt.
                        while (File.Exists(varOutputPath))
                        {
                            string varFileNameWithoutExt = Path.GetFileNameWithoutExtension(varOutputFileName);
                            string varExtension = Path.GetExtension(varOutputFileName);
                            varOutputPath = Path.Combine(pOutputFolder, $"{varFileNameWithoutExt}_{varCounter}{varExtension}");
                            varCounter++;
                        }

                        using (var varOutputStream = File.Create(varOutputPath))
                        using (var varEntryStream = varEntry.OpenEntryStream())
                        {
                            await varEntryStream.CopyToAsync(varOutputStream);
                        }

                        varOutputFileList.Add(varOutputPath);
                    }
                }
            }

            return varOutputFileList;
        }

        /// <summary>
        /// Resolves the entry key against the base folder and accepts it only if the result still
        /// starts with that folder, compared case-insensitively. An empty or null pFolder means the
        /// current directory, and a null key resolves to the base itself and is accepted.
        /// </summary>
        private static bool funcIsInsideFolder(string pFolder, string pEntryKey)
        {
            var varBase = Path.GetFullPath(string.IsNullOrEmpty(pFolder) ? "." : pFolder);
            if (!varBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator makes the prefix test exact at folder level. With base
                // C:\out\, a key ..\outside\f.txt resolves to C:\outside\f.txt and is rejected,
                // which a bare C:\out prefix would not catch for C:\out2\f.txt.
                varBase += Path.DirectorySeparatorChar;
            }

            var varTarget = Path.GetFullPath(Path.Combine(varBase, pEntryKey ?? string.Empty));
            return varTarget.StartsWith(varBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the zip path in the "Zipped" folder and deletes any file already there. It
        /// retries while the folder is not accessible or the file is in use, and otherwise throws
        /// with the path and the original exception.
        /// </summary>
        private async Task<string> funcGetZipPathAsync(string pZipName)
        {
            Exception ex = null;
            int varCounter = 0;
            var varclsFileManager = new clsFileManager();
            var varZipFolderPath = varclsFileManager.funcGetFolderPath("Zipped");
            var varZipFilePath = varZipFolderPath + "\\" + pZipName;

            varZipFilePath = clsFunction.funcFixFilePath(varZipFilePath);

            bool varExitLoop = false;
            // Both retry kinds share varCounter, so the retries allowed while it is 0 to 8 give at
            // most nine retries, ten attempts in all.
            int varMaxRetries = 9;

            while (!varExitLoop)
            {
                ex = null;

                try
                {
                    varclsFileManager.funcHasAccessToReadWrite(varZipFolderPath, true);

                    if (File.Exists(varZipFilePath))
                    {
                        File.Delete(varZipFilePath);
                    }

                    varExitLoop = true;
                    varCounter = 999;
                }
                catch (UnauthorizedAccessException unAuAcc)
                {
                    if (varCounter < varMaxRetries)
                    {
                        var varFileInfo = new FileInfo(varZipFilePath);
                        // On an access error, full-control rights are set on the folder and the
                        // attempt is retried at once, with no delay.
                        varclsFileManager.funcSetRuleFullControl(varFileInfo.DirectoryName);
                        varCounter++;
                        continue;
                    }

                    throw new Exception("Erro ao excluir o arquivo " + varZipFilePath, unAuAcc);
                }
                catch (Exception exc)
                {
                    ex = exc;
                }

                if (ex != null)
                {
                    // A file-in-use error waits 100 ms per retry, so at most about 0.9 s in total.
                    // Any other error is thrown straight away.
                    if (clsFunction.funcIsFileInUse(ex.Message) && varCounter < varMaxRetries)
                    {
                        await Task.Delay(100);
                        varCounter++;
                        continue;
                    }

                    throw new Exception("Erro ao excluir o arquivo " + varZipFilePath, ex);
                }
            }

            return varZipFilePath;
        }
    }
}
