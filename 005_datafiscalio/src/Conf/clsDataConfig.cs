using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// The installation's configuration (table configuration). funcGetItemByKeyAsync("", true)
    /// gives the installation's row, created on the first read of a new database; reads with
    /// pUseBuffer take the copy kept per database until funcResetBuffer or an update.
    /// </summary>
    public class clsDataConfig : clsAbsEngineer
    {
        private static readonly ConcurrentDictionary<string, Configuration> _ConfigBuffer = new ConcurrentDictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);

        public clsDataConfig() : base() { }
        public clsDataConfig(intDatabase pclsDatabase) : base(pclsDatabase) { }

        private string funcGetBufferKey()
        {
            return _clsDatabase != null ? _clsDatabase.funcGetDbaGuid() : new clsDbaFactory().funcGetDbaGuid();
        }

        /// <summary>
        /// The configuration of ID pID; an empty ID is the installation's configuration (the first
        /// row, created when the table is empty).
        /// </summary>
        public async Task<Configuration> funcGetItemByKeyAsync(string pID = "", bool pUseBuffer = false)
        {
            bool varMain = clsFunction.IsEmpty(pID);
            Configuration varclsConfig;
            if (varMain && pUseBuffer && _ConfigBuffer.TryGetValue(funcGetBufferKey(), out varclsConfig)) return varclsConfig;

            if (varMain)
            {
                varclsConfig = await funcGetItemAsync<Configuration>();
                if (varclsConfig == null)
                {
                    varclsConfig = new Configuration { ID = Guid.NewGuid().ToString().ToUpper() };
                    await funcInsertAsync(varclsConfig);
                }
                _ConfigBuffer[funcGetBufferKey()] = varclsConfig;
                return varclsConfig;
            }
            return await funcGetItemAsync<Configuration>("id = @ID", new { ID = pID });
        }

        public Task<List<Configuration>> funcGetListAsync()
        {
            return funcGetListAsync<Configuration>();
        }

        /// <summary>Writes the configuration and keeps it as the buffered copy.</summary>
        public async Task<Configuration> funcUpdateAsync(Configuration pclsConfig)
        {
            await funcUpdateAsync<Configuration>(pclsConfig);
            Configuration varBuffered;
            if (_ConfigBuffer.TryGetValue(funcGetBufferKey(), out varBuffered) && varBuffered != null && clsFunction.IsEqual(varBuffered.ID, pclsConfig.ID))
                _ConfigBuffer[funcGetBufferKey()] = pclsConfig;
            return pclsConfig;
        }

        /// <summary>Forgets the buffered configuration (pAll: of every database).</summary>
        public void funcResetBuffer(bool pAll = true)
        {
            Configuration varOld;
            if (pAll) _ConfigBuffer.Clear();
            else _ConfigBuffer.TryRemove(funcGetBufferKey(), out varOld);
        }

        /// <summary>The machine's serial changed: both are known and they differ.</summary>
        public bool funcIsNewSerial(string pLocalSerial, string pRemoteSerial)
        {
            if (clsFunction.IsEmpty(pLocalSerial) || clsFunction.IsEmpty(pRemoteSerial)) return false;
            return !string.Equals(pLocalSerial.Trim(), pRemoteSerial.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The user of this device: the configuration ID with the Windows user.</summary>
        public string funcGetDevUserId(string pConfigId)
        {
            return (pConfigId ?? string.Empty) + "-" + Environment.UserName.ToUpper();
        }

        /// <summary>
        /// Turns the backup on with the defaults (differential backup to a folder in the user's
        /// documents) and saves the configuration.
        /// </summary>
        public async Task<Configuration> funcSetDefaultBackupAsync(Configuration pclsConfig)
        {
            pclsConfig.BackupActive = "X";
            if (clsFunction.IsEmpty(pclsConfig.BackupType)) pclsConfig.BackupType = "DIFR";
            if (clsFunction.IsEmpty(pclsConfig.BackupDestin)) pclsConfig.BackupDestin = "FOLDER";
            if (clsFunction.IsEmpty(pclsConfig.BackupFolder))
                pclsConfig.BackupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "fiscal.io", "backup");
            return await funcUpdateAsync(pclsConfig);
        }
    }
}
