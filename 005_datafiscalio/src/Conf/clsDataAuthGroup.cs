/*
 * Looks up the permission groups a user belongs to, by email, for the permission checks in
 * clsDataAuthAccess.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// The permission groups of users (table authgroup).
    /// </summary>
    public class clsDataAuthGroup : clsAbsEngineer
    {
        public clsDataAuthGroup() : base() { }
        public clsDataAuthGroup(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<AuthGroup>> funcGetListByEmailAync(string pEmail) { return funcGetListAsync<AuthGroup>("LOWER(grpemail) = @Email", new { Email = (pEmail ?? "").Trim().ToLower() }); }
    }
}
