using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Named values (table parameter). A global value is shared by every installation on the
    /// database (scope empty); a local one belongs to this installation (scope = machine name).
    /// Values read are kept in a buffer per database until written again.
    /// </summary>
    public class clsDataParameter : clsAbsEngineer
    {
        private static readonly ConcurrentDictionary<string, string> _ValueBuffer = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public clsDataParameter() : base() { }
        public clsDataParameter(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>The scope of a value: empty for global, else this machine.</summary>
        public static string funcGetScope(bool pGlobal)
        {
            return pGlobal ? string.Empty : Environment.MachineName.ToUpper();
        }

        private string funcGetBufferKey(string pScope, string pKey)
        {
            string varDba = _clsDatabase != null ? _clsDatabase.funcGetDbaGuid() : new clsDbaFactory().funcGetDbaGuid();
            return varDba + "|" + pScope + "|" + pKey;
        }

        /// <summary>
        /// The value of pStrKey ("" when missing). pUseBuffer takes a value already read;
        /// pGlobal picks the shared value instead of this installation's; pAddIfMissing stores an
        /// empty value for a key not yet there, so it can be filled in later.
        /// </summary>
        public async Task<string> funcGetAsync(string pStrKey, bool pUseBuffer = true, bool pGlobal = true, bool pAddIfMissing = true)
        {
            string varScope = funcGetScope(pGlobal);
            string varBufferKey = funcGetBufferKey(varScope, pStrKey);
            string varValue;
            if (pUseBuffer && _ValueBuffer.TryGetValue(varBufferKey, out varValue)) return varValue;

            Parameter varItem = await funcGetItemAsync<Parameter>("parscope = @ParScope AND parkey = @ParKey", new { ParScope = varScope, ParKey = pStrKey ?? "" });
            if (varItem == null && pAddIfMissing)
            {
                varItem = new Parameter { ParScope = varScope, ParKey = pStrKey ?? "", ParValue = string.Empty, DtUpdate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") };
                await funcInsertAsync(varItem);
            }
            varValue = varItem == null ? string.Empty : (varItem.ParValue ?? string.Empty);
            _ValueBuffer[varBufferKey] = varValue;
            return varValue;
        }

        /// <summary>
        /// Stores pStrValue (as text) under pStrKey, shared (pGlobal) or for this installation;
        /// pUseBuffer also keeps it in the buffer, else the buffer forgets the key.
        /// </summary>
        public async Task<bool> funcSetAsync(string pStrKey, object pStrValue, bool pGlobal = true, bool pUseBuffer = true)
        {
            string varScope = funcGetScope(pGlobal);
            string varValue = pStrValue == null ? string.Empty : Convert.ToString(pStrValue, CultureInfo.InvariantCulture);
            Parameter varItem = new Parameter { ParScope = varScope, ParKey = pStrKey ?? "", ParValue = varValue, DtUpdate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") };
            await funcSaveAsync(varItem);
            string varBufferKey = funcGetBufferKey(varScope, pStrKey);
            if (pUseBuffer) _ValueBuffer[varBufferKey] = varValue;
            else { string varOld; _ValueBuffer.TryRemove(varBufferKey, out varOld); }
            return true;
        }

        /// <summary>Adds one to the number stored under pStrKey and returns the new number.</summary>
        public async Task<int> funcAddCounterAsync(string pStrKey, bool pGlobal = true)
        {
            int varCounter;
            int.TryParse(await funcGetAsync(pStrKey, false, pGlobal, false), NumberStyles.Integer, CultureInfo.InvariantCulture, out varCounter);
            varCounter += 1;
            await funcSetAsync(pStrKey, varCounter.ToString(CultureInfo.InvariantCulture), pGlobal, false);
            return varCounter;
        }
    }
}
