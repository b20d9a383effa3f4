using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Named values (table parameter). A global value is shared by every installation on the
    /// database (scope empty); a local one belongs to this installation (scope = machine name).
    /// A read takes the value of the scope asked for, else the other scope's. Values read are
    /// kept in a buffer per database until written again.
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
        /// The value of pStrKey ("" when missing). pBolForceDbRead reads the database instead of a
        /// value already read; pGlobal picks the shared value instead of this installation's;
        /// pAddIfMissing stores an empty value for a key not yet there, so it can be filled in later.
        /// </summary>
        public async Task<string> funcGetAsync(string pStrKey, bool pBolForceDbRead = false, bool pGlobal = true, bool pAddIfMissing = false)
        {
            string varScope = funcGetScope(pGlobal);
            string varBufferKey = funcGetBufferKey(varScope, pStrKey);
            string varValue;
            if (!pBolForceDbRead && _ValueBuffer.TryGetValue(varBufferKey, out varValue)) return varValue;

            // The value of the scope asked for, else the one of the other scope: this
            // installation's value stands before the shared one, and the shared one stands in
            // for an installation that has none.
            List<Parameter> varList = await funcGetListAsync<Parameter>("parkey = @ParKey AND parscope IN (@ParScope, @Other)",
                new { ParKey = pStrKey ?? "", ParScope = varScope, Other = funcGetScope(!pGlobal) });
            Parameter varItem = varList.FirstOrDefault(r => (r.ParScope ?? "") == varScope) ?? varList.FirstOrDefault();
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
            string varOld;
            // A read of the other scope may have taken this value in its place.
            _ValueBuffer.TryRemove(funcGetBufferKey(funcGetScope(!pGlobal), pStrKey), out varOld);
            if (pUseBuffer) _ValueBuffer[varBufferKey] = varValue;
            else _ValueBuffer.TryRemove(varBufferKey, out varOld);
            return true;
        }

        /// <summary>Adds one to the number stored under pStrKey and returns the new number.</summary>
        public async Task<int> funcAddCounterAsync(string pStrKey, bool pGlobal = true)
        {
            int varCounter;
            int.TryParse(await funcGetAsync(pStrKey, true, pGlobal, false), NumberStyles.Integer, CultureInfo.InvariantCulture, out varCounter);
            varCounter += 1;
            await funcSetAsync(pStrKey, varCounter.ToString(CultureInfo.InvariantCulture), pGlobal, false);
            return varCounter;
        }
    }
}
