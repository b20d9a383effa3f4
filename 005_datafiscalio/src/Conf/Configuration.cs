using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// The installation's configuration: one row per database (key ID), read through
    /// clsDataConfig.funcGetItemByKeyAsync("", true). Flags are text: empty is off, "X" is on; numbers
    /// and dates are text.
    /// </summary>
    public class Configuration
    {
        [Key]
        public string ID { get; set; }
        public string InstallId { get; set; }
        public string DeviceId { get; set; }
        public string ContactId { get; set; }
        public string MauticId { get; set; }
        public string UserID { get; set; }
        public string Senha { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string UserPhone { get; set; }
        public string UserCompany { get; set; }
        public string UserBusiness { get; set; }
        public string UserPosition { get; set; }
        public string UserTrain { get; set; }
        public string PartnerCode { get; set; }
        public string PartnerName { get; set; }
        public string PartnerEmail { get; set; }
        public string PartnerPhone { get; set; }
        public string PartnerSite { get; set; }
        public string PartnerSecKey { get; set; }
        public string FirstAccessDate { get; set; }
        public string TrialBeginDate { get; set; }
        public string TrialEndDate { get; set; }
        /// <summary>Task mode: "2" runs one task at a time; "1" (or a tuned "6") runs up to ParallelThreads at once.</summary>
        public string ParallelProcess { get; set; }
        /// <summary>Number of tasks run at once in parallel mode.</summary>
        public string ParallelThreads { get; set; }
        public string DocScanType { get; set; }
        public string LastDocScan { get; set; }
        public string NotAutAddFilial { get; set; }
        public string NotAutoStartup { get; set; }
        public string EmailForDocs { get; set; }
        public string EmailForEvents { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyPort { get; set; }
        public string DatabaseSize { get; set; }
        public string DbaFileStore { get; set; }
        public string DbaFileFolder { get; set; }
        public string BackupActive { get; set; }
        public string BackupType { get; set; }
        public string BackupDestin { get; set; }
        public string BackupFolder { get; set; }
        public string BackupFrequency { get; set; }
        public string BackupDataSize { get; set; }
        public string BackupTracActive { get; set; }
        public string BackupTracLogger { get; set; }
        public string StorageBucket { get; set; }
        public string StorageAccKey { get; set; }
        public string StorageAccPwd { get; set; }

        /// <summary>
        /// True when the tasks run in parallel: ParallelProcess is set and is not "2", the serial mode
        /// clsSrvGeral.funcTryToSetParallelProcessAsync gives to machines with up to 2 cores.
        /// </summary>
        public bool IsParallel()
        {
            string varMode = (ParallelProcess ?? string.Empty).Trim();
            return varMode.Length > 0 && varMode != "2";
        }
    }
}
