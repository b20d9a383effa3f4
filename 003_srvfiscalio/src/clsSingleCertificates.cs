/*
 * Keeps a process-wide cache of certificates as clsSrvCertFull entries and resolves a certificate
 * by serial number or by CNPJ/CPF. A full load reads encrypted PFX content from the database and
 * turns it into X509Certificate2 objects. Unless running as a service, it also scans every
 * StoreName/StoreLocation pair, orders the result, replaces the cache, writes it to a JSON buffer
 * file and inserts unknown certificates into the database. At startup the cache can instead be
 * restored from that file; such entries are flagged IsFromBuffer, and lookups rebuild them from
 * the database on demand. All state is static and shared through the lazily created Instance, and
 * _FirstLoadDone controls whether funcGetListAsync loads again.
 */
using Newtonsoft.Json;
using srv.fiscal.io;
using util.fiscal.io;
using data.fiscal.io;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace srv.fiscal.io
{
    /// <summary>
    /// Sealed singleton; every field is static, so all callers of Instance share one cache and one
    /// first-load flag.
    /// </summary>
    public sealed class clsSingleCertificates
    {
        /// <summary>
        /// Volatile so that the double-checked lock in Instance never hands out a reference before
        /// construction has finished.
        /// </summary>
        private static volatile clsSingleCertificates _Instance;
        private static object syncRoot = new object();
        /// <summary>
        /// Set after a full load, not after a buffer-file restore; funcInitializeAsync skips the
        /// full load once it is true.
        /// </summary>
        private static bool _FirstLoadDone = false;
        private static clsDataCertContent _clsDataCont = new clsDataCertContent();
        private static clsDataCertificate _clsDataCert = new clsDataCertificate();
        /// <summary>
        /// The shared cache. Each single Add, Remove or Clear is synchronized, but a check followed
        /// by an add, as in funcAdddItemToBuffer, is two separate operations.
        /// </summary>
        private static SynchronizedCollection<clsSrvCertFull> _SafeList = new SynchronizedCollection<clsSrvCertFull>();

        /// <summary>
        /// With pBuffer true it only restores the cache from the buffer file, whether or not a full
        /// load already happened. With pBuffer false it runs one full load and returns an empty
        /// result on later calls.
        /// </summary>
        public async Task<clsReturn> funcInitializeAsync(bool pBuffer)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pBuffer)
                    return funcLoadBufferList();

                if (_FirstLoadDone)
                    return varclsReturnFunc;

                // With no filial and no reload, database content is read only when this machine is
                // the fiscal server; the Windows store scan still runs.
                varclsReturnFunc = await funcLoadListAsync(CancellationToken.None, null);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        #region Properties

        public static clsSingleCertificates Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_Instance == null)
                            _Instance = new clsSingleCertificates();
                    }
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while other threads change
        /// _SafeList, and edits to the returned list never reach the cache.
        /// </summary>
        private List<clsSrvCertFull> _List
        {
            get { return _SafeList.ToList(); }
        }

        #endregion Properties

        #region Function && Methods

        /// <summary>
        /// Functions
        /// </summary>

        private static void funcSetList(List<clsSrvCertFull> list, bool pOverride = true)
        {
            // pOverride true replaces the whole cache. False appends each item without a serial
            // check, unlike funcAdddItemToBuffer, so funcAddCertificate can add a serial that is
            // already cached.
            if (pOverride)
                _SafeList.Clear();

            foreach (var item in list)
            {
                _SafeList.Add(item);
            }
        }

        public void funcRemoveCertificate(string pSerialNumber)
        {
            funcRemoveItemFromBuffer(pSerialNumber);
        }

        /// <summary>
        /// Remove Item From Buffer
        /// </summary>
        /// <param name="pSerialNumber"></param>
        private static void funcRemoveItemFromBuffer(string pSerialNumber)
        {
            // Only the first entry whose serial matches by clsFunction.IsEqual is removed; an
            // unknown serial leaves the cache unchanged.
            var f = _SafeList.Where(c => clsFunction.IsEqual(c.SerialNumber, pSerialNumber)).FirstOrDefault();

            if (f == null)
                return;

            _SafeList.Remove(f);
        }

        /// <summary>
        /// Add Item From Buffer
        /// </summary>
        /// <param name="pclsCert"></param>
        private static void funcAdddItemToBuffer(clsSrvCertFull pclsCert)
        {
            if (pclsCert == null)
                return;

            // An entry whose serial is already cached is ignored, even if the cached one came from
            // the buffer file.
            var f = _SafeList.Where(c => clsFunction.IsEqual(c.SerialNumber, pclsCert.SerialNumber)).FirstOrDefault();            

            if (f != null) 
                return;

            _SafeList.Add(pclsCert);
        }

        /// <summary>
        /// A token already cancelled returns the current snapshot without loading. The first load
        /// happens only when the cache is empty and no full load has run. After a buffer restore
        /// the cache is not empty, so nothing loads until pReload is true.
        /// </summary>
        public async Task<List<clsSrvCertFull>> funcGetListAsync(CancellationToken pTokenToCancel, FilialView pclsFilial, bool pReload = false)
        {
            if (pTokenToCancel.IsCancellationRequested)
                return _List;

            if (_SafeList.Count == 0 && !_FirstLoadDone)
            {
                await funcLoadListAsync(pTokenToCancel, pclsFilial, pReload);
                // Set whatever the load returned, because its clsReturn is discarded; a failed or
                // cancelled first load is retried only through pReload.
                _FirstLoadDone = true;
            }
            else
            {
                if(pReload)
                {
                    await funcLoadListAsync(pTokenToCancel, pclsFilial, pReload);
                    _FirstLoadDone = true;
                }
            }
            
            return _List;
        }

        /// <summary>
        /// The WaitAsync result is read as true when the load finished within 30 seconds. False
        /// becomes an exception, which funcLoadListAsync records per item.
        /// </summary>
        public async Task<List<clsSrvCertFull>> funcGetCertificateAsync(CertContent pclsCertContent)
        {
            var varTaskLoadCert = funcGetCertDataAsync(pclsCertContent);

            var varResult = await varTaskLoadCert.WaitAsync(TimeSpan.FromSeconds(30));

            if (!varResult)
                throw new Exception(string.Format("Tempo de leitura do certificado superior a {0} segundos.", 30));

            // Reached only after the wait reported completion, so Result returns the list or
            // rethrows the load's exception.
            return varTaskLoadCert.Result;
        }

        /// <summary>
        /// A null argument gives an empty list. A certificate outside its validity window also
        /// gives an empty list. If it expired more than 40 days ago or is not yet valid, its
        /// content record is deleted as well.
        /// </summary>
        public async Task<List<clsSrvCertFull>> funcGetCertDataAsync(CertContent pclsCertContent)
        {
            clsSecurity varclsSecurity = new clsSecurity();
            List<clsSrvCertFull> varCertList = new List<clsSrvCertFull>();

            if (pclsCertContent == null)
                return varCertList;

            string varCerPass = varclsSecurity.funcDecryptSymetric(pclsCertContent.Password, false);

            var varContent = pclsCertContent.Content.ToArray();

            // A wrong password or corrupt bytes make this constructor throw; the exception goes to
            // the caller, not into the returned list.
            X509Certificate2 varCertificate = new X509Certificate2(varContent, varCerPass);

            if (!funcIsExpired(varCertificate))
            {
                Task<List<clsSrvCertFull>> varTaskCertificate = Task.Run(() =>
                {
                    try
                    {
                        // No store is passed and no A3-only filter applies, so any A1 to A4
                        // certificate with a private key is accepted; any exception here yields
                        // null and so an empty list.
                        return funcGetCertificate(null, varCertificate, false);
                    }
                    catch { return null;  }
                });

                // Result blocks this thread until the worker finishes.
                List<clsSrvCertFull> varCertificateList = varTaskCertificate.Result;

                if (varCertificateList != null)
                    varCertList.AddRange(varCertificateList);
            }
            else if (funcNeedDelete(varCertificate))
            {
                // Example: a certificate that expired 10 days ago passes funcIsExpired but not
                // funcNeedDelete, so its content is kept; one that expired 50 days ago is deleted.
                await _clsDataCont.funcDeleteAsync(pclsCertContent);
            }

            return varCertList;
        }

        /// <summary>
        /// Uses local time, which matches the local-time NotBefore and NotAfter of
        /// X509Certificate2; outside that window counts as expired.
        /// </summary>
        private bool funcIsExpired(X509Certificate2 pCert)
        {
            if (pCert.NotAfter < DateTime.Now)
                return true;

            if (pCert.NotBefore > DateTime.Now)
                return true;

            return false;
        }

        /// <summary>
        /// Gives expired certificates 40 days of grace before deletion; certificates that are not
        /// yet valid qualify at once.
        /// </summary>
        private bool funcNeedDelete(X509Certificate2 pCert)
        {
            if (pCert.NotAfter < DateTime.Now.AddDays(-40))
                return true;

            if (pCert.NotBefore > DateTime.Now)
                return true;

            return false;
        }

        /// <summary>
        /// Synchronously decrypts the password, builds the certificate and appends its entries to
        /// the cache. It neither writes the buffer file nor touches the database. A null argument
        /// or a bad password ends up as an exception in the returned clsReturn.
        /// </summary>
        public clsReturn funcAddCertificate(CertContent pclsCertContent)
        {
            clsSecurity varclsSecurity = new clsSecurity();
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varCerPass = varclsSecurity.funcDecryptSymetric(pclsCertContent.Password, false);

                X509Certificate2 varCertificateAtual = new X509Certificate2(pclsCertContent.Content.ToArray(), varCerPass);

                var varCertList = funcGetCertificate(null, varCertificateAtual, false);

                if (varCertList != null)
                    funcSetList(varCertList, false);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Local Methods
        /// </summary>
        private async Task<clsReturn> funcLoadListAsync(CancellationToken pTokenToCancel, FilialView pclsFilial, bool pReload = false)
        {
            // Builds the complete list, replaces the cache, rewrites the buffer file and saves to
            // the database. Returning early on cancellation leaves the cache, file and database
            // untouched.
            clsReturn varclsReturnFunc = new clsReturn();
            clsSecurity varclsSecurity = new clsSecurity();
            clsWorkProcService varclsWorkProcSrv = new clsWorkProcService();
            clsDataParameter varDataParam = new clsDataParameter();

            try
            {
                List<clsSrvCertFull> varCertList = new List<clsSrvCertFull>();
                bool varIsFiscalServer = false;

                // The fiscal-server role is checked only when the installation reports that it has
                // a fiscal server; otherwise varIsFiscalServer stays false.
                bool varHasFiscalServer = await varclsWorkProcSrv.funcHasFiscalServerAsync();

                if (varHasFiscalServer)
                {
                    varIsFiscalServer = await varclsWorkProcSrv.funcIsFiscalServerAsync();
                }

                bool varRunLoadCertList = false;

                // Chooses the database source. A filial with a certificate or CNPJ loads only its
                // own records. Otherwise the whole content table is read on the fiscal server or
                // on reload. In every other case nothing is read from the database.
                if (!clsFunction.IsEmpty(pclsFilial?.Certificado))
                    varRunLoadCertList = false;
                else if (!clsFunction.IsEmpty(pclsFilial?.CNPJ))
                    varRunLoadCertList = false;
                else if (varIsFiscalServer)
                    varRunLoadCertList = true;
                else if(pReload)
                    varRunLoadCertList = true;

                List<CertContent> varContList = new List<CertContent>();

                if (varRunLoadCertList)
                    varContList = await _clsDataCont.funcGetListAsync();
                else if (!clsFunction.IsEmpty(pclsFilial?.Certificado) || !clsFunction.IsEmpty(pclsFilial?.CNPJ))
                {
                    // Reached only when the filial's certificate or CNPJ is non-empty. Each
                    // matching record is resolved to its stored content by serial, and records
                    // without content are skipped.
                    var varDbaItemList = await _clsDataCert.funcGetListAsync(pclsFilial.Certificado, pclsFilial.CNPJ);

                    foreach (var varItem in varDbaItemList)
                    {
                        var varCertContent = await _clsDataCont.funcGetItemByKeyAsync(varItem.CrtSerial);
                        if (varCertContent != null) varContList.Add(varCertContent);
                    }
                }

                // One unreadable item is recorded in the result and the loop moves on, so a bad
                // password does not stop the others.
                foreach (CertContent varItem in varContList)
                {
                    try
                    {
                        if (pTokenToCancel.IsCancellationRequested)
                            return varclsReturnFunc;

                        var varCertData = await funcGetCertificateAsync(varItem);

                        if (varCertData != null)
                            varCertList.AddRange(varCertData);
                    }
                    catch (Exception ex)
                    {
                        varclsReturnFunc.AddException(ex);
                    }
                }

                //NOVO (LER TODOS CERTIFICADOS)
                List<clsSrvCertFull> varDbaCertList = varCertList.ToList();

                // varDbaCertList, just above, holds only the database-sourced certificates, taken
                // before any store results are added. The ScanWinCert parameter decides whether
                // store-found certificates are also persisted.
                string varScanWinCertNew = await varDataParam.funcGetAsync("ScanWinCert", true);
                string varScanWinCertOld = string.Empty;

                // Without the parameter, this looks for A1 database records that have no master
                // key and whose serial was not loaded from content. If any remain,
                // varScanWinCertOld is set, enabling a full store scan and persistence of the
                // store results.
                if (clsFunction.IsEmpty(varScanWinCertNew))
                {
                    List<Certificate> varDbaList = await _clsDataCert.funcGetListByTypeAsync("A1");

                    varDbaList.RemoveAll(r => { return !clsFunction.IsEmpty(r.CrtMastKey); });

                    foreach (var varclsItem in varCertList)
                    {
                        varDbaList.RemoveAll(r => { return clsFunction.IsEqual(r.CrtSerial, varclsItem.SerialNumber); });
                    }
                    if (varDbaList.Count > 0)
                        varScanWinCertOld = "X";
                }

                // Starts true, and the fiscal-server branch keeps it true. Only the parameter or
                // leftover A1 records switch it off, so by default the store scan adds only A3
                // certificates.
                bool varOnlyLoadA3 = true;

                if (varHasFiscalServer)
                {
                    varOnlyLoadA3 = true;
                }

                if (!clsFunction.IsEmpty(varScanWinCertNew))
                    varOnlyLoadA3 = false;

                if (!clsFunction.IsEmpty(varScanWinCertOld))
                    varOnlyLoadA3 = false;

                // Every StoreName is combined with every StoreLocation; as a service the name list
                // is empty and no store is opened.
                StoreName[] varNameList = (StoreName[])Enum.GetValues(typeof(StoreName));

                if (clsFunction.IsService)
                    varNameList = new StoreName[] { };

                StoreLocation[] varLocationList = (StoreLocation[])Enum.GetValues(typeof(StoreLocation));

                foreach (StoreName varName in varNameList)
                {
                    if (pTokenToCancel.IsCancellationRequested)
                        return varclsReturnFunc;

                    foreach (StoreLocation varLocation in varLocationList)
                    {
                        if (pTokenToCancel.IsCancellationRequested)
                            return varclsReturnFunc;

                        // A new X509Store is created for each pair; funcGetCertList opens it and
                        // closes it.
                        var varStoreCertList = funcGetCertList(pTokenToCancel, new X509Store(varName, varLocation), varOnlyLoadA3);

                        foreach (var varclsItem in varStoreCertList)
                        {
                            if (pTokenToCancel.IsCancellationRequested)
                                return varclsReturnFunc;

                            // Matching by serial means a certificate already loaded from the
                            // database keeps its entry, and the store copy is dropped.
                            if (!varCertList.Any(r => { return clsFunction.IsEqual(r.SerialNumber, varclsItem.SerialNumber); }))
                                varCertList.Add(varclsItem);
                        }
                    }
                }

                // Ordered by the displayed holder name, which in demo mode is the masked
                // "Certificado DEMO" text.
                varCertList = varCertList.OrderBy(r => { return r.TitularView; }).ToList();

                //ADD LIST TO BUFFER
                funcSetList(varCertList, true);

                //SAVE ON BUFFER
                funcSaveBuffer(varCertList);

                //ADD FIRST MARK
                _FirstLoadDone = true;

                // With either scan flag set, the store results are persisted too; otherwise only
                // the database-sourced snapshot is written back. In both cases only serials not
                // already in the database are inserted.
                if (!clsFunction.IsEmpty(varScanWinCertNew))
                {
                    await funcSaveOnDataBaseAsync(varCertList);
                }
                else if (!clsFunction.IsEmpty(varScanWinCertOld))
                {
                    await funcSaveOnDataBaseAsync(varCertList);
                }
                else
                {
                    await funcSaveOnDataBaseAsync(varDbaCertList);
                }
                
                // Set even if individual items failed; those failures are in the same result.
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The file path comes from the database GUID. A missing file, empty text or a null
        /// deserialization returns without ActionDone and leaves the cache unchanged. The function
        /// never sets _FirstLoadDone.
        /// </summary>
        private clsReturn funcLoadBufferList()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();
            clsDbaFactory varclsDbaFactory = new clsDbaFactory();

            try
            {
                var varDbaGuid = varclsDbaFactory.funcGetDbaGuid();

                string varCertFile = varclsFileManager.funcGetCertBufferFile(varDbaGuid);

                if (!(File.Exists(varCertFile)))
                    return varclsReturnFunc;

                string varData = File.ReadAllText(varCertFile);

                if (string.IsNullOrEmpty(varData))
                    return varclsReturnFunc;

                List<clsSrvCertFull> varBufferList = JsonConvert.DeserializeObject<List<clsSrvCertFull>>(varData);

                if (varBufferList == null)
                    return varclsReturnFunc;

                foreach (var varItem in varBufferList)
                {
                    // The flag makes funcGetItemBySerialAsync and funcGetItemByCnpjCpfAsync skip
                    // these entries and rebuild them from database content instead of returning
                    // them.
                    varItem.IsFromBuffer = true;
                }

                // Replaces the whole cache with the restored list.
                funcSetList(varBufferList, true);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Serializes the whole list with Json.NET and replaces the per-database file by deleting
        /// it and creating it again. A null list writes nothing. I/O errors are returned in the
        /// result, and the caller in funcLoadListAsync ignores that result.
        /// </summary>
        private clsReturn funcSaveBuffer(List<clsSrvCertFull> pCertList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();
            clsDbaFactory varclsDbaFactory = new clsDbaFactory();


            try
            {
                if (pCertList == null)
                    return varclsReturnFunc;

                string varData = JsonConvert.SerializeObject(pCertList);

                var varDbaGuid = varclsDbaFactory.funcGetDbaGuid();

                string varCertFile = varclsFileManager.funcGetCertBufferFile(varDbaGuid);
                
                if (File.Exists(varCertFile))
                    File.Delete(varCertFile);                

                using (StreamWriter varStreamWriter = File.CreateText(varCertFile))
                {
                    varStreamWriter.Write(varData);
                    varStreamWriter.Close();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Inserts a Certificate record for each non-expired entry whose serial is not yet in the
        /// database; existing records are never updated. The first exception stops the remaining
        /// items and is returned.
        /// </summary>
        private async Task<clsReturn> funcSaveOnDataBaseAsync(List<clsSrvCertFull> pCertList)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (var varclsCert in pCertList)
                {
                    if (!varclsCert.Expired)
                    {
                        var varCertDBase = await _clsDataCert.funcGetItemByKeyAsync(varclsCert.SerialNumber);

                        if (varCertDBase == null)
                        {
                            varCertDBase = new Certificate();
                            varCertDBase.CrtSerial = varclsCert.SerialNumber;
                            varCertDBase.CrtType = varclsCert.Tipo.ToString();

                            if (!clsFunction.IsEmpty(varclsCert.CNPJ))
                                varCertDBase.CrtIdent = varclsCert.CNPJ;

                            // The identification is the CNPJ when present, otherwise the CPF.
                            if (clsFunction.IsEmpty(varCertDBase.CrtIdent))
                                varCertDBase.CrtIdent = varclsCert.CPF ;

                            varCertDBase.CrtTitular = varclsCert.Titular;
                            varCertDBase.CrtEmail = varclsCert.Email;
                            varCertDBase.CrtIssuer = varclsCert.Issuer;
                            // Dates are stored as text with the UTC offset, in the form
                            // yyyy-MM-ddTHH:mm:ss+hh:mm.
                            varCertDBase.CrtDtBegin = varclsCert.Certificate.NotBefore.ToString("yyyy-MM-ddTHH:mm:sszzz");
                            varCertDBase.CrtDtEndOf = varclsCert.Certificate.NotAfter.ToString("yyyy-MM-ddTHH:mm:sszzz");

                            await _clsDataCert.funcInsertAsync(varCertDBase);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Global Methods
        /// </summary>

        private List<clsSrvCertFull> funcGetCertList(CancellationToken pTokenToCancel, X509Store pX509Store, bool pOnlyLoadA3 = false)
        {
            // Returns the usable certificates of one store; with pOnlyLoadA3 only A3 ones are
            // kept.
            List<clsSrvCertFull> varCertList = new List<clsSrvCertFull>();

            try
            {
                // OpenExistingOnly keeps a missing store from being created; any open failure
                // yields an empty list.
                pX509Store.Open(OpenFlags.OpenExistingOnly);
            }
            catch { return varCertList; }

            var varCertificateList = pX509Store.Certificates;

            X509Certificate2Enumerator varX509Enum = varCertificateList.GetEnumerator();

            while (varX509Enum.MoveNext())
            {
                X509Certificate2 varCertificate = varX509Enum.Current;

                if (pTokenToCancel.IsCancellationRequested)
                    break;

                // Skips a certificate whose serial was already collected from this same store.
                if (varCertList.Any(r => { return r.SerialNumber.Equals(varCertificate.SerialNumber); }))
                    continue;

                // Each certificate is read on a worker, and Result blocks until it finishes; an
                // exception gives null, and that certificate is skipped.
                Task<List<clsSrvCertFull>> varTaskCertificate = Task.Run(() =>
                {
                    try
                    {
                        return funcGetCertificate(pX509Store, varCertificate, pOnlyLoadA3);
                    }
                    catch { return null; }
                });

                List<clsSrvCertFull> varCertLoadList = varTaskCertificate.Result;

                if (varCertLoadList != null)
                    varCertList.AddRange(varCertLoadList);
            }

            // Closed only on this path; the early return above never opened the store.
            pX509Store.Close();

            return varCertList;
        }

        /// <summary>
        /// Entries without a private key or outside their validity window give an empty list. The
        /// collection holds only pCertificate, so the loop runs once and yields at most one entry.
        /// Types other than A1 to A4 are dropped. The A3 filter compares
        /// varclsBaseAssinatura.TipoCert, not the varTipoCert returned by funcGetTipo.
        /// </summary>
        private List<clsSrvCertFull> funcGetCertificate(X509Store pX509Store, X509Certificate2 pCertificate, bool pOnlyLoadA3)
        {
            List<clsSrvCertFull> varCertList = new List<clsSrvCertFull>();

            //IGNORA CERTIFICADOS SEM CHAVE PRIVADA
            if (!pCertificate.HasPrivateKey)
                return varCertList;

            //IGNORA CERTIFICADOS EXPIRADOS
            if (pCertificate.NotAfter < DateTime.Now
                || pCertificate.NotBefore > DateTime.Now)
                return varCertList;

            X509Certificate2Collection varCertListChain = new X509Certificate2Collection(pCertificate);

            X509Certificate2Enumerator varechainEnum = varCertListChain.GetEnumerator();

            while (varechainEnum.MoveNext())
            {
                ETipoCertificado varTipoCert = ETipoCertificado.Indefinido;

                X509Certificate2 varchain = varechainEnum.Current;

                clsBaseAssinatura varclsBaseAssinatura = new clsBaseAssinatura();
                varTipoCert = varclsBaseAssinatura.funcGetTipo(varchain);

                switch (varTipoCert)
                {
                    case ETipoCertificado.A1:
                    case ETipoCertificado.A2:
                    case ETipoCertificado.A3:
                    case ETipoCertificado.A4:
                        if (pOnlyLoadA3)
                        {
                            if (!varclsBaseAssinatura.TipoCert.Equals(ETipoCertificado.A3))
                                break;
                        }

                        clsSrvCertFull varclsSrvCertFull = new clsSrvCertFull();

                        varclsBaseAssinatura.funcGetData(varchain);

                        varclsSrvCertFull.Tipo = varclsBaseAssinatura.TipoCert;

                        // StringBuilder.Insert with a count repeats the funcGetValueMinusNine
                        // result varCount times. Example: a one-character result such as "7" with
                        // an 11-character ECPF gives a view of eleven 7s. The CNPJ branch runs
                        // whenever ECPF is null or empty.
                        if (clsFunction.isDemoMode)
                        {
                            string varValueMinusNine = string.Empty;

                            if (!string.IsNullOrEmpty(varclsBaseAssinatura.ECPF))
                            {
                                varValueMinusNine = clsFunction.funcGetValueMinusNine(varclsBaseAssinatura.ECPF);

                                var varCount = varclsBaseAssinatura.ECPF.Length;

                                varclsSrvCertFull.CPFView = new StringBuilder(varCount).Insert(0, varValueMinusNine, varCount).ToString();
                            }
                            else
                            {
                                varValueMinusNine = clsFunction.funcGetValueMinusNine(varclsBaseAssinatura.ECNPJ);

                                var varCount = varclsBaseAssinatura.ECNPJ.Length;

                                varclsSrvCertFull.CNPJView = new StringBuilder(varCount).Insert(0, varValueMinusNine, varCount).ToString();
                            }

                            varclsSrvCertFull.TitularView = "Certificado DEMO " + varValueMinusNine;
                        }
                        else
                        {
                            varclsSrvCertFull.CPFView = varclsBaseAssinatura.ECPF;
                            varclsSrvCertFull.CNPJView = varclsBaseAssinatura.ECNPJ;
                            varclsSrvCertFull.TitularView = varclsBaseAssinatura.Titular;
                        }

                        // The real CPF, CNPJ and holder are always kept, so lookups and database
                        // inserts work in demo mode too; only the *View fields are masked.
                        varclsSrvCertFull.CPF = varclsBaseAssinatura.ECPF;
                        varclsSrvCertFull.CNPJ = varclsBaseAssinatura.ECNPJ;                        
                        varclsSrvCertFull.Titular = varclsBaseAssinatura.Titular;
                        varclsSrvCertFull.Issuer = varclsBaseAssinatura.Issuer;
                        varclsSrvCertFull.Email = varclsBaseAssinatura.Email;
                        varclsSrvCertFull.Cidade = varclsBaseAssinatura.Cidade;
                        varclsSrvCertFull.CodUf = varclsBaseAssinatura.CodUf;
                        varclsSrvCertFull.CodPais = varclsBaseAssinatura.CodPais;
                        varclsSrvCertFull.Expired = varclsBaseAssinatura.Expired;
                        varclsSrvCertFull.Certificate = pCertificate;

                        // Certificates built from database content have no store, so both store
                        // fields are empty strings.
                        if (pX509Store != null)
                        {
                            varclsSrvCertFull.StoreName = pX509Store.Name;
                            varclsSrvCertFull.StoreLocation = pX509Store.Location.ToString();
                        }
                        else
                        {
                            varclsSrvCertFull.StoreName = string.Empty;
                            varclsSrvCertFull.StoreLocation = string.Empty;
                        }                        

                        varclsSrvCertFull.SerialNumber = varchain.SerialNumber;

                        if (!varCertList.Exists(r => { return r.SerialNumber.Equals(varclsSrvCertFull.SerialNumber); }))                            
                            varCertList.Add(varclsSrvCertFull);

                        break;
                }
            }

            return varCertList;
        }
        #endregion Function

        #region NEW  Functions

        /// <summary>
        /// Get Data From One Item
        /// </summary>

        /// <param name="pSerialNumber"></param>
        /// <returns></returns>
        public async Task<clsSrvCertFull> funcGetCertDataAsync(string pSerialNumber)
        {
            return await funcGetItemBySerialAsync(pSerialNumber);
        }

        /// <summary>
        /// Searches by serial first. That result is dropped when its CNPJ, or CPF if there is no
        /// CNPJ, lacks the first 8 characters of pCNPJCPF, and the CNPJ/CPF lookup is then tried.
        /// Without pPrivateKey the certificate is returned unchecked. Otherwise it is returned only
        /// if a private key with a positive size is read within 10 seconds.
        /// </summary>
        public async Task<X509Certificate2> funcGetCertificateAsync(string pSerialNumber, string pCNPJCPF, bool pPrivateKey, bool pCheckPin)
        {            
            clsSrvCertFull varclsSrvCertFull = null;

            if (!clsFunction.IsEmpty(pSerialNumber))
                varclsSrvCertFull = await funcGetItemBySerialAsync(pSerialNumber);

            if(varclsSrvCertFull != null)
            {
                //MESMO CNPJ RAIZ DA EMPRESA
                string varCNPJRoot = clsFunction.funcSubString(pCNPJCPF, 0, 8);

                string varCNPJCPF = varclsSrvCertFull.CNPJ;
                if (clsFunction.IsEmpty(varCNPJCPF))
                    varCNPJCPF = varclsSrvCertFull.CPF;
                     
                // Example: pCNPJCPF "11222333000181" gives root "11222333". A certificate with
                // CNPJ "11222333000262" is kept, one with a different root is discarded, and one
                // with neither CNPJ nor CPF is kept.
                if (!varCNPJCPF.Contains(varCNPJRoot) && !clsFunction.IsEmpty(varCNPJCPF) )
                    varclsSrvCertFull = null;
            }

            if (varclsSrvCertFull == null && !clsFunction.IsEmpty(pCNPJCPF))
                varclsSrvCertFull = await funcGetItemByCnpjCpfAsync(pCNPJCPF);

            if (varclsSrvCertFull == null)
                return null;            

            if (pPrivateKey == false)
                return varclsSrvCertFull.Certificate;

            // With pCheckPin, a certificate for which HasPin reports false is rejected before the
            // key is touched.
            if (pCheckPin && varclsSrvCertFull.HasPin() == false)            
                return null;      

            // CHECK FOR INVALID PIN
            bool varCheckPin = false;

            // Reading PrivateKey runs on a worker so the wait can be bounded at 10 seconds; any
            // exception becomes a null key.
            Task<AsymmetricAlgorithm> varTaskKey = Task.Run(() =>
            {
                try
                {
                    return varclsSrvCertFull.Certificate.PrivateKey;
                }
                catch { return null; }
            });

            var varResult = await varTaskKey.WaitAsync(TimeSpan.FromSeconds(10));

            if (!varResult)
                varCheckPin = false;
            else
            {
                if (varTaskKey.Result != null)
                {
                    int varKeySize = 0;

                    try
                    {
                        // Some key objects throw or report zero here, so the largest LegalKeySizes
                        // entry is used as a second test.
                        varKeySize = varTaskKey.Result.KeySize;
                    }catch { varKeySize = 0; }

                    if (varKeySize <= 0)
                    {
                        try
                        {
                            varKeySize = varTaskKey.Result.LegalKeySizes.First().MaxSize;
                        }
                        catch { varKeySize = 0; }
                    }

                    if (varKeySize > 0)
                        varCheckPin = true;
                    else
                        varCheckPin = false;
                }
                else
                    varCheckPin = false;
            }

            // A timeout, a null key or no positive key size all return null rather than a
            // certificate without a usable key.
            if (varCheckPin == false)
                return null;

            return varclsSrvCertFull.Certificate;
        }

        /// <summary>
        /// Matches the cache case-insensitively and returns a live entry at once. Otherwise it
        /// rebuilds the entry from the database record and its content and adds it to the cache. A
        /// cached buffer entry with the same serial stays in place, so later lookups take the
        /// database path again.
        /// </summary>
        private async Task<clsSrvCertFull> funcGetItemBySerialAsync(string pSerial)
        {
            if (clsFunction.IsEmpty(pSerial))
                return null;

            var varCertContent = _List.FirstOrDefault(r => { return r.SerialNumber.Equals(pSerial, StringComparison.InvariantCultureIgnoreCase); });

            //BUSCA O BUFFER
            if (varCertContent != null && !varCertContent.IsFromBuffer)
                return varCertContent;

            //CHECK IF HAS CERT IN DATABASE
            var varclsCert = await _clsDataCert.funcGetItemByKeyAsync(pSerial);

            if (varclsCert == null)
                return null;

            var varclsCont = await _clsDataCont.funcGetItemByKeyAsync(varclsCert.CrtSerial);

            if (varclsCont == null)
                return null;

            // Copies the content password into the record's master key when it is empty, and
            // persists that before use.
            if (clsFunction.IsEmpty(varclsCert.CrtMastKey) && !clsFunction.IsEmpty(varclsCont.Password))
            {
                varclsCert.CrtMastKey = varclsCont.Password;
                await _clsDataCert.funcUpdateAsync(varclsCert);
            }

            if (clsFunction.IsEmpty(varclsCert.CrtMastKey))
                return null;

            // An expired certificate gives an empty list, so FirstOrDefault returns null,
            // funcAdddItemToBuffer ignores it, and the caller gets null.
            var varCertList = await funcGetCertificateAsync(varclsCont);

            if (varCertList == null)
                return null;

            varCertContent = varCertList.FirstOrDefault();

            funcAdddItemToBuffer(varCertContent);

            return varCertContent;
        }

        /// <summary>
        /// Same flow as the serial lookup, except that the database record is looked up by CNPJ/CPF
        /// with an empty serial. After the backfill there is no check for an empty master key.
        /// </summary>
        private async Task<clsSrvCertFull> funcGetItemByCnpjCpfAsync(string pCNPJCPF, bool pRunWithLog = false)
        {
            clsSrvCertFull varCertContent = null;

            if (clsFunction.IsEmpty(pCNPJCPF))
                return null;

            // A 14-character value is matched against CNPJ; any other length is matched against
            // CPF.
            if (pCNPJCPF.Length == 14)
                varCertContent = _List.FirstOrDefault(r => { return clsFunction.IsEqual(r.CNPJ, pCNPJCPF, true); });
            else
                varCertContent = _List.FirstOrDefault(r => { return clsFunction.IsEqual(r.CPF, pCNPJCPF); });

            if (varCertContent == null)
            {
                string varCNPJRoot = clsFunction.funcSubString(pCNPJCPF, 0, 8);

                // If no exact match is found, the first cached CNPJ starting with the first 8
                // characters is used. This applies even to a CPF input.
                varCertContent = _List.FirstOrDefault(r => { return r.CNPJ != null && r.CNPJ.StartsWith(varCNPJRoot); });
            }

            //BUSCA O BUFFER
            if (varCertContent != null && !varCertContent.IsFromBuffer)
                return varCertContent;

            //CHECK IF HAS CERT IN DATABASE
            var varclsCert = await _clsDataCert.funcGetItemByKeyAsync("", pCNPJCPF);

            if (varclsCert == null)
                return null;

            var varclsCont = await _clsDataCont.funcGetItemByKeyAsync(varclsCert.CrtSerial);

            if (varclsCont == null)
                return null;

            if (clsFunction.IsEmpty(varclsCert.CrtMastKey) && !clsFunction.IsEmpty(varclsCont.Password))
            {
                varclsCert.CrtMastKey = varclsCont.Password;
                await _clsDataCert.funcUpdateAsync(varclsCert);
            }

            var varCertList = await funcGetCertificateAsync(varclsCont);

            if (varCertList == null)
                return null;

            varCertContent = varCertList.FirstOrDefault();

            funcAdddItemToBuffer(varCertContent);

            return varCertContent;
        }

        #endregion
    }
}
