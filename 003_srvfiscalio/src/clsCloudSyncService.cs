/*
 * Uploads the local cloud sync folder to an S3 bucket and removes files once they are sent.
 * funcSendToCloudAsync runs only for an active backup with a CLOUD destination on a local database
 * and gets bucket credentials from clsStorageService. It zips and uploads the Database subfolder
 * under "{ID}/Database" with a three-month Expires value. It then zips XML and PDF files, deletes
 * all subfolders and uploads what remains under "{ID}" with a five-year value. The progress
 * handler queues each fully sent file in a static list, and funcDeleteFileListDoneAsync deletes
 * queued files on later events and after each upload. Finally, empty folders are pruned and the
 * caller's task action message is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using util.fiscal.io;
using Amazon.S3.Transfer;
using Amazon.S3;
using Amazon.S3.Model;

namespace srv.fiscal.io
{
    // SERVIÇO S3 ----------------------------------------------------------------------------------------
    public class clsCloudSyncService : clsAbsAwsService
    {
        private string _TracerLogger = string.Empty;
        private string _TracerSource = string.Empty;
        private clsTraceService varclsTracer = new clsTraceService();
        private bool _TracerActive = false;
        public TaskAction _clsTaskAction;
        private clsDataTaskAction _clsDataTaskAction = new clsDataTaskAction();
        /// <summary>
        /// Static, so files queued by any instance are shared and deleted by whichever instance
        /// flushes next; an entry stays until its deletion succeeds.
        /// </summary>
        private static List<string> _FileListToDelete = new List<string>();

        private clsZipService varclsZipService = new clsZipService();

        // MÉTODOS PÚBLICOS -------------------------------------------------------------------------------
        public async Task<clsReturn> funcSendToCloudAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDataConfig varclsDataConfig = new clsDataConfig();
            Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();

            // Returns an empty result without messages when backups are off, the destination is
            // not CLOUD, or the database is not local.
            if (clsFunction.IsEmpty(varclsConfig.BackupActive))
                return varclsReturnFunc;

            if (!clsFunction.IsEqual(varclsConfig.BackupDestin, "CLOUD"))
                return varclsReturnFunc;

            // DATABASE FACTORY
            var varclsDbaFactory = await new clsDbaFactory().funcGetClassAsync();

            if (!varclsDbaFactory.funcIsLocalDba())
                return varclsReturnFunc;

            // _clsTaskAction is set here, but the message update at the end saves pclsTaskAction
            // itself.
            funcSetTaskAction(pclsTaskAction);

            clsFileManager varclsFileManager = new clsFileManager();
            string varSourceFolder = varclsFileManager.funcGetCloudSyncFolder();

            if (varSourceFolder.EndsWith("\\"))
                varSourceFolder = varSourceFolder.Substring(0, varSourceFolder.Length - 1);

            _TracerActive = clsFunction.funcConvStrToBool(varclsConfig.BackupTracActive);
            _TracerLogger = varclsConfig.BackupTracLogger;
            _TracerSource = "CloudSync";

            if (_TracerActive)
                varclsTracer.funcTrace(LogLevel.Warn, _TracerLogger, _TracerSource, new string('-', 90), "funcSendToCloudAsync");

            // CREDENCIAIS DE ENVIO PARA S3
            clsStorageService varclsStorageService = new clsStorageService();
            // The sync result replaces varclsReturnFunc, so its messages are carried into the
            // returned result.
            varclsReturnFunc = await varclsStorageService.funcSyncAsync();

            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            StorageModel varclsStorageModel = varclsReturnFunc.GetObject("Object") as StorageModel;

            // A missing model becomes an empty one, so the bucket check below reports missing
            // credentials instead of failing on null.
            if (varclsStorageModel == null)
                varclsStorageModel = new StorageModel();

            if (clsFunction.IsEmpty(varclsStorageModel.InsAwsBucket))
            {
                const string tempVar = "Falta credenciais de conexão no Fiscal.io CloudSync";
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", tempVar));
            }

            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            var varAmazonS3Client = funcGetAwsS3Client(varclsStorageModel);

            var varTransferUtility = new TransferUtility(varAmazonS3Client);

            // Sets TLS 1.2 process-wide through the static ServicePointManager, which also affects
            // other connections this process opens afterwards.
            System.Net.ServicePointManager.SecurityProtocol
                = System.Net.SecurityProtocolType.Tls12;

            // Uploading files one at a time means each progress event describes a single current
            // file; AllDirectories includes every subfolder under Directory.
            TransferUtilityUploadDirectoryRequest varTransferRequestDirectory = new TransferUtilityUploadDirectoryRequest
            {
                BucketName = varclsStorageModel.InsAwsBucket,
                UploadFilesConcurrently = false,
                SearchOption = SearchOption.AllDirectories,
            };

            // The same request object is reused for both uploads, so this handler receives
            // progress for both.
            varTransferRequestDirectory.UploadDirectoryProgressEvent
                += new EventHandler<UploadDirectoryProgressArgs>(Aws_OnUploadDirectoryProgressEvent);

            string varDirDest = Path.Combine(varSourceFolder, @"Database"); // Database
            // Archive names carry the local time to the second, in the pattern
            // Database_yyyy-MM-ddTHHmmss.zip.
            string varZipFile = $"Database_{DateTime.Now:yyyy-MM-ddTHHmmss}.zip";

            // Zips only the .bkp files of the Database folder; if zipping fails, nothing is
            // uploaded and the method returns.
            varclsReturnFunc = varclsZipService.funcZipFolder(varDirDest, varZipFile,
                ".bkp");

            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            // Removes the .bkp originals after zipping succeeded; its own result is not checked.
            funcClearDatabase(varDirDest);

            // Expiry is sent as metadata text in yyyy-MM-ddTHHmmss form, three months ahead for
            // the database upload.
            DateTime varDtExpire = DateTime.Now.AddMonths(3);
            // Metadata.Add sets the key through the collection's indexer, so the later value set
            // on this same request replaces this one.
            varTransferRequestDirectory.Metadata.Add("Expires",
                 varDtExpire.ToString("yyyy-MM-ddTHHmmss"));

            varTransferRequestDirectory.KeyPrefix = $"{varclsConfig.ID}/Database";
            varTransferRequestDirectory.Directory = varDirDest;

            // The progress handler queues fully sent files; this flush deletes any still queued
            // after the last event.
            await varTransferUtility.UploadDirectoryAsync(varTransferRequestDirectory);
            await funcDeleteFileListDoneAsync();

            string varZipFileXml = $"XML_{DateTime.Now:yyyy-MM-ddTHHmmss}.zip";
            // Zips the XML and PDF files found in the sync folder.
            varclsReturnFunc = varclsZipService.funcZipFolder(varSourceFolder, varZipFileXml,
                ".xml", ".pdf");

            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            DirectoryInfo varDirInfoSource = new DirectoryInfo(varSourceFolder);
            // Deletes every subfolder, Database included, with its contents, so the second upload
            // covers only files at the top of the sync folder.
            foreach (var dir in varDirInfoSource.GetDirectories())
            {
                dir.Delete(true); // DELETE COND
            }

            // Top-level files get a five-year expiry value and keys directly under the
            // configuration ID.
            varDtExpire = DateTime.Now.AddYears(5);
            varTransferRequestDirectory.Metadata["Expires"] =
                 varDtExpire.ToString("yyyy-MM-ddTHHmmss");

            varTransferRequestDirectory.KeyPrefix = $"{varclsConfig.ID}";
            varTransferRequestDirectory.Directory = varSourceFolder;

            await varTransferUtility.UploadDirectoryAsync(varTransferRequestDirectory);
            await funcDeleteFileListDoneAsync();

            // Prunes empty folders; its messages are merged only when it reports an error.
            clsReturn varclsReturnFuncLocal = funcClearSyncFolder(varSourceFolder);
            if (varclsReturnFuncLocal.HasError)
                varclsReturnFunc.AddRange(varclsReturnFuncLocal);

            string varDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            // The message goes on the caller's object, not on the clone, and is saved through a
            // new data accessor.
            pclsTaskAction.Message = "Concluído em " + varDateTime;

            clsDataTaskAction varclsDataTaskAction = new clsDataTaskAction();
            await varclsDataTaskAction.funcUpdateAsync(pclsTaskAction);

            return varclsReturnFunc;
        }

        // MÉTODOS PRIVADOS -------------------------------------------------------------------------------
        private void funcSetTaskAction(TaskAction pclsTaskAction)
        {
            _clsTaskAction = pclsTaskAction.GetClone();
        }

        /// <summary>
        /// An async void handler: it first deletes files queued by earlier events, then queues the
        /// current file once its transferred bytes reach its total. For example, for a 1000-byte
        /// file, an event at 400 bytes queues nothing, an event at 1000 queues it, and the next
        /// event or flush deletes it.
        /// </summary>
        private async void Aws_OnUploadDirectoryProgressEvent(Object sender, UploadDirectoryProgressArgs e)
        {
            bool varMustDelete = false;

            if (_TracerActive && e.CurrentFile != null)
                varclsTracer.funcTrace(LogLevel.Info, _TracerLogger, _TracerSource, e.CurrentFile, "Aws_OnUploadDirectoryProgressEvent");

            await funcDeleteFileListDoneAsync();

            // Events with no current file or with no bytes sent yet never queue anything.
            if (e.CurrentFile == null)
                varMustDelete = false;
            else if (e.TransferredBytesForCurrentFile <= 0)
                varMustDelete = false;
            else if (e.TransferredBytesForCurrentFile >= e.TotalNumberOfBytesForCurrentFile)
                varMustDelete = true;

            try
            {
                if (varMustDelete)
                {
                    _FileListToDelete.Add(e.CurrentFile);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Deletes files with a .bkp extension directly in psource, not in subfolders; the first
        /// failure stops the loop and is returned as a message.
        /// </summary>
        private clsReturn funcClearDatabase(string psource)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                DirectoryInfo varInfoSource = new DirectoryInfo(psource);
                foreach (FileInfo fi in varInfoSource.GetFiles())
                {
                    if (clsFunction.IsEqual(fi.Extension, ".bkp", true))
                        fi.Delete();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns false when nothing is queued and true after trying every entry. It works on a
        /// snapshot, so entries can be removed while iterating. Each delete runs on the thread
        /// pool, and a failed one stays queued for the next call.
        /// </summary>
        private async Task<bool> funcDeleteFileListDoneAsync()
        {
            try
            {
                if (_FileListToDelete.Count <= 0)
                    return false;

                var varFileList = _FileListToDelete.ToList();
                foreach (var varclsItem in varFileList)
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            File.Delete(varclsItem);
                            return;
                        });

                        _FileListToDelete.Remove(varclsItem);
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            catch
            {
                // Outer failures are rethrown only when clsFunction.IsAdmin is true and are
                // ignored otherwise.
                if (clsFunction.IsAdmin)
                    throw;
            }

            return true;
        }

        private clsReturn funcClearSyncFolder(string pSourceFolder)
        {
            DirectoryInfo varDirInfoSource = new DirectoryInfo(pSourceFolder);
            return funcClearSyncFolder(varDirInfoSource);
        }

        /// <summary>
        /// Deletes a folder only when it holds no files and no subfolder remains after its children
        /// are pruned first; a missing folder gives an empty result. For example, with A holding
        /// empty B and C holding x.xml, B is deleted while C and A stay. If the sync folder itself
        /// ends up empty, it is deleted too.
        /// </summary>
        private clsReturn funcClearSyncFolder(DirectoryInfo pDirInfo)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            if (!pDirInfo.Exists)
                return varclsReturnFunc;

            if (pDirInfo.GetFiles().Length > 0)
                return varclsReturnFunc;

            foreach (var dir in pDirInfo.GetDirectories())
            {
                var varclsReturnSubdirsFunc = funcClearSyncFolder(dir);
                varclsReturnFunc.AddRange(varclsReturnSubdirsFunc);
            }

            if (pDirInfo.GetDirectories().Length > 0)
                return varclsReturnFunc;

            try
            {
                // The folder is empty by this point; a failure to delete it is returned as a
                // message instead of thrown.
                pDirInfo.Delete(true); // DELETE COND
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
