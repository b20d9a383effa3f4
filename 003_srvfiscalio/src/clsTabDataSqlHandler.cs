/*
 * Resolves a report table name to an intSqlHandler instance by reflection. funcGetTabName turns
 * names that carry "-FUNC-" into a Tab name by testing feature constants in a fixed order.
 * funcGetClass then looks for the type named "clsSrv" plus that name among this assembly's
 * clsSrvTab types and creates it with its parameterless constructor.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsTabDataSqlHandler
    {
        /// <summary>
        /// Static and filled on first use. GetTypes runs once, while the Where filter is deferred
        /// and evaluated again on each search. Two threads making the first call may each assign
        /// it, and both assignments hold the same types.
        /// </summary>
        private static IEnumerable<Type> _TypeList = null;

        public intSqlHandler funcGetClass(string pTabName)
        {
            intSqlHandler varclsResume = null;

            // A null pTabName throws inside funcGetTabName here, outside the try below.
            string varTabName = funcGetTabName(pTabName);
            if (clsFunction.IsEmpty(varTabName)) { return varclsResume; }
          
            try
            {
                if (_TypeList is null) { _TypeList = Assembly.GetExecutingAssembly().GetTypes().Where(r => r.Name.StartsWith("clsSrvTab")); }
                // Example: "TabDocJump" matches clsSrvTabDocJump. When nothing matches, null
                // reaches Activator.CreateInstance; that exception, a failing constructor and a
                // failed cast are all caught, and the method returns null.
                varclsResume = (intSqlHandler)Activator.CreateInstance(_TypeList.FirstOrDefault(r => r.Name.Equals("clsSrv" + varTabName)));
            }
            catch
            {
                varclsResume = null;
            }            

            return varclsResume;
        }

        public string funcGetTabName(string pTabName)
        {
            // Names without the marker pass through unchanged. For marked names the first
            // contained constant wins, so when one constant contains another, the earlier check
            // decides. A marked name that matches no constant is returned as given.
            if (!pTabName.Contains("-FUNC-")) { return pTabName; }

            if (pTabName.Contains(clsFeatureService.consReportDocCanc)) { return "TabDocCanc"; }
            if (pTabName.Contains(clsFeatureService.consReportDocCCe)) { return "TabDocCCe"; }
            if (pTabName.Contains(clsFeatureService.consReportDocRetPropr)) { return "TabDocRetPropr"; }
            if (pTabName.Contains(clsFeatureService.consReportDocRetTercr)) { return "TabDocRetTercr"; }
            if (pTabName.Contains(clsFeatureService.consReportDocReject)) { return "TabDocReject"; }
            if (pTabName.Contains(clsFeatureService.consReportDocConf)) { return "TabDocConf"; }
            if (pTabName.Contains(clsFeatureService.consReportDocNFePendCTe)) { return "TabDocNFePendCTe"; }
            if (pTabName.Contains(clsFeatureService.consReportDocNFePendCLC)) { return "TabDocNFePendCLC"; }
            if (pTabName.Contains(clsFeatureService.consReportDocNFePendSND)) { return "TabDocNFePendSND"; }
            if (pTabName.Contains(clsFeatureService.consReportDocCTeError)) { return "TabDocCTeError"; }
            if (pTabName.Contains(clsFeatureService.consReportDocNFeRptInCTe)) { return "TabDocNFeRptInCTe"; }
         
            if (pTabName.Contains(clsFeatureService.consReportDocPrtSrv)) { return "TabDocPrtSrv"; }

            if (pTabName.Contains(clsFeatureService.consReportExpDueControl)) { return "TabExpDueControl"; }
            if (pTabName.Contains(clsFeatureService.consReportDocNFeAverConf)) { return "TabDocNFeAverConf"; }
            if (pTabName.Contains(clsFeatureService.consReportDocExpIndRemBal)) { return "TabExpIndRem"; }
            if (pTabName.Contains(clsFeatureService.consReportDocExpDirRemBal)) { return "TabExpDirRem"; }

            if (pTabName.Contains(clsFeatureService.consReportDocExportBalance)) { return "TabExpBalance"; }

            if (pTabName.Contains(clsFeatureService.consReportJumpOut)) { return "TabDocJump"; }            

            return pTabName;
        }
    }
}
