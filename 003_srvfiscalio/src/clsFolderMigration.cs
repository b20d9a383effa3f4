/*
 * Empties a source folder. Each file that is an NFSe document or has an xml extension is stored
 * either in a destination folder or in the DocBinary table of the destination database, and each
 * file is then deleted from the source. funcCopyFolderAsync reads the configuration to choose the
 * target and reports progress every 50 files through the inherited status event. It hands each
 * file to funcMoveFileToFolderAsync or funcMoveFileToDbaAsync. Per-file errors are collected as
 * messages in the returned clsReturn instead of stopping the loop.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;

using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsFolderMigration : clsAbsMigration
    {
        #region public async Task<clsReturn> funcCopyFolderAsync(int pListIndex, string pFolderName, intDatabase pDataDestin, TaskAction pclsTaskAction = null)
        public async Task<clsReturn> funcCopyFolderAsync(int pListIndex, string pFolderName, intDatabase pDataDestin, TaskAction pclsTaskAction = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            
            clsFileManager varclsFileManager = new clsFileManager();

            try
            {
                int varStartPos = 0;
                string varDbaFileStore = "";
                string varDbaFileFolder = "";

                // DbaFileStore from the configuration picks the storage mode, and DbaFileFolder is
                // the path used when no branch below replaces it.
                Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);

                varDbaFileStore = clsFunction.funcGetValue(varclsConfig.DbaFileStore, "");
                varDbaFileFolder = clsFunction.funcGetValue(varclsConfig.DbaFileFolder, "");

                string varDbaType = pDataDestin.funcGetDbaType();
                // A non-empty configured store keeps its value but takes its folder from
                // funcGetFolderPath(""). With no store, SQLSRVLOC and SQLLITE destinations are
                // forced to folder mode. Any other case, including a store other than FOLDER,
                // sends files to the database.
                if (!clsFunction.IsEmpty(varDbaFileStore))
                {
                    varDbaFileFolder = varclsFileManager.funcGetFolderPath("");
                }
                else if (clsFunction.IsEqual(varDbaType, "SQLSRVLOC", true))
                {
                    varDbaFileFolder = varclsFileManager.funcGetFolderPath("");
                    varDbaFileStore = "FOLDER";
                }
                else if (clsFunction.IsEqual(varDbaType, "SQLLITE", true))
                {
                    varDbaFileFolder = varclsFileManager.funcGetFolderPath("");
                    varDbaFileStore = "FOLDER";
                }


                DirectoryInfo varDirInfo = new DirectoryInfo(pFolderName);
                // GetFiles lists only the top level, so subfolders are not copied. A missing
                // source folder throws here and ends up as a single error message.
                FileInfo[] varFileInfos = varDirInfo.GetFiles();
                int varTotalFiles = varFileInfos.Length;

                if (clsFunction.IsEqual(varDbaFileStore, "FOLDER", true))
                {
                    // The destination gets a subfolder named after the source folder, so files
                    // from a folder named Docs land in the base folder plus \Docs.
                    varDbaFileFolder = clsFunction.funcFixEmail(varDbaFileFolder + "\\" + varDirInfo.Name);

                    try
                    {
                        if (!Directory.Exists(varDbaFileFolder))
                        {
                            Directory.CreateDirectory(varDbaFileFolder);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed creation is only recorded; the run continues, and the later
                        // copies then fail one file at a time.
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Error in Directory " + varDbaFileFolder, e, ""));
                    }

                    DirectoryInfo varDestinDirInfo = new DirectoryInfo(varDbaFileFolder);

                    // Both paths are upper-cased and end with a backslash, so the comparison
                    // ignores case and trailing separators. If the source already is the
                    // destination, the method returns before touching any file. Otherwise the
                    // folder move would find each file existing, skip the copy and still delete
                    // it.
                    string varSourceDir = clsFunction.funcFixFilePath(varDirInfo.FullName.ToUpper() + "\\");
                    string varDestinDir = varDestinDirInfo.FullName.ToUpper();
                        varDestinDir = clsFunction.funcFixFilePath(varDestinDir + "\\");

                    if (varSourceDir.Equals(varDestinDir))
                    {
                        return varclsReturnFunc; // SE MESMA PASTA NÃO MOVE
                    }
                }

                foreach (FileInfo varFileItem in varFileInfos)
                {
                    // Progress is reported before files 1, 51, 101 and so on. Passing the file
                    // count as both page size and total makes the message read, for example, "[ 51
                    // até 120 ] em 120".
                    if (varStartPos % 50 == 0 || varStartPos == 0)
                    {
                        this.funcShowItemStatus(pListIndex, varTotalFiles, varTotalFiles, varStartPos, pclsTaskAction);
                    }
                    varStartPos++;

                    clsReturn varMesnsFunc = new clsReturn();
                    if (clsFunction.IsEqual(varDbaFileStore, "FOLDER", true))
                    {
                        varMesnsFunc = await this.funcMoveFileToFolderAsync(varFileItem, varDbaFileFolder);
                    }
                    else
                    {
                        varMesnsFunc = await funcMoveFileToDbaAsync(varFileItem, pDataDestin);
                    }

                    // Only the messages are merged, so one file's failure does not stop the
                    // remaining files.
                    varclsReturnFunc.AddRange(varMesnsFunc.Messages);
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e, ""));
            }

            return varclsReturnFunc;
        }
        #endregion

        #region private async Task<clsReturn> funcMoveFileToDbaAsync(FileInfo pFileItem, intDatabase pDataDestin)
        private async Task<clsReturn> funcMoveFileToDbaAsync(FileInfo pFileItem, intDatabase pDataDestin)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                bool varInsertNFSeDocPDF = false;

                // Only NFSe documents or files whose extension contains xml, ignoring case, are
                // stored; any other file is deleted without being stored.
                if (clsFunction.funcIsNFSe(clsFunction.funcGetDFeModel(pFileItem.Name)))
                {
                    varInsertNFSeDocPDF = true;
                }
                else if (clsFunction.Contains(pFileItem.Extension, "xml", true))
                {
                    varInsertNFSeDocPDF = true;
                }

                if (varInsertNFSeDocPDF)
                {
                    // --------------- XML
                    using (MemoryStream varMemoryStream = new MemoryStream())
                    {
                        using (FileStream varFileStream = File.OpenRead(pFileItem.FullName))
                        {
                            // The whole file is buffered in memory, and the read stream is closed
                            // before the source is deleted below.
                            await varFileStream.CopyToAsync(varMemoryStream);
                        }


                        // An insert result of zero or less leads to an update of the row with the
                        // same DocName, so a rerun overwrites content stored earlier.
                        if (await pDataDestin.funcInsertBinaryAsync("DocBinary", "DocName", pFileItem.Name, "Content", varMemoryStream) <= 0)
                        {
                            await pDataDestin.funcUpdateBinaryAsync("DocBinary", "DocName", pFileItem.Name, "Content", varMemoryStream);
                        }
                    }
                }

                // Deletion runs only after storing finished; an exception while reading or storing
                // skips it and leaves the file in the source folder.
                File.Delete(pFileItem.FullName);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Error in File " + pFileItem.FullName, e, ""));
            }

            return varclsReturnFunc;
        }
        #endregion

        #region private async Task<clsReturn> funcMoveFileToFolderAsync(FileInfo pFileItem, string pDbaFileFolder)
        private async Task<clsReturn> funcMoveFileToFolderAsync(FileInfo pFileItem, string pDbaFileFolder)
        {
            // File.Copy and File.Delete are synchronous, so the work runs on a thread-pool thread,
            // keeping the caller's await from blocking on disk access.
            return await Task.Run(() =>
            {
                clsReturn varclsReturnFunc = new clsReturn();

                try
                {
                    bool varInsertNFSeDocPDF = false;
                    string varFileName = pFileItem.Name;

                    if (clsFunction.funcIsNFSe(clsFunction.funcGetDFeModel(varFileName)))
                    {
                        varInsertNFSeDocPDF = true;
                    }
                    else if (clsFunction.Contains(pFileItem.Extension, "xml", true))
                    {
                        varInsertNFSeDocPDF = true;
                    }

                    if (varInsertNFSeDocPDF)
                    {
                        string varDestinFile = clsFunction.funcFixEmail(pDbaFileFolder + "\\" + pFileItem.Name);
                        // An existing file of the same name in the destination is kept unchanged,
                        // yet the source is still deleted below.
                        if (!File.Exists(varDestinFile))
                        {
                            File.Copy(pFileItem.FullName, varDestinFile, true);
                        }
                    }
                    File.Delete(pFileItem.FullName);
                }
                catch (Exception e)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Error in File " + pFileItem.FullName, e, ""));
                }

                return varclsReturnFunc;
            });
        }
        #endregion

    }


}
