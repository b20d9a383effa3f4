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
    /// The permissions of groups (table authaccess).
    /// </summary>
    public class clsDataAuthAccess : clsAbsEngineer
    {
        public clsDataAuthAccess() : base() { }
        public clsDataAuthAccess(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>The permissions of the groups for an object and action (pObjList not empty: only those whose list holds it).</summary>
        public async Task<List<AuthAccess>> funcGetListAsync(List<AuthGroup> pGroupList, string pObject, string pAction, string pObjList)
        {
            List<string> varGroups = (pGroupList ?? new List<AuthGroup>()).Select(r => r.grpId).Distinct().ToList();
            List<AuthAccess> varList = await funcGetListAsync<AuthAccess>("ahaobject = @Object AND ahaaction = @Action", new { Object = pObject ?? "", Action = pAction ?? "" });
            return varList.Where(r => varGroups.Contains(r.ahaGroup) && (clsFunction.IsEmpty(pObjList) || (r.ahaObjList ?? "").Split('#').Contains(pObjList))).ToList();
        }

        /// <summary>The groups of the installation user (Configuration.UserEmail).</summary>
        private async Task<List<AuthGroup>> funcGetUserGroupsAsync()
        {
            Configuration varclsConfig = await new clsDataConfig(_clsDatabase).funcGetItemByKeyAsync("", true);
            return await new clsDataAuthGroup(_clsDatabase).funcGetListByEmailAync(varclsConfig?.UserEmail);
        }

        /// <summary>The objects the user may use for the object type and action ("*" = all); empty when the user has no group.</summary>
        public async Task<List<string>> funcGetAhaObjList(string pObject, string pAction)
        {
            List<AuthAccess> varList = await funcGetListAsync(await funcGetUserGroupsAsync(), pObject, pAction, "");
            return varList.SelectMany(r => (r.ahaObjList ?? "").Split('#')).Where(r => !clsFunction.IsEmpty(r)).Distinct().ToList();
        }

        /// <summary>The user may use the object (listed or "*").</summary>
        public async Task<bool> funcHasAccessAsync(string pObject, string pAction, string pItem)
        {
            List<string> varList = await funcGetAhaObjList(pObject, pAction);
            return varList.Contains("*") || varList.Any(r => clsFunction.IsEqual(r, pItem));
        }
    }
}
