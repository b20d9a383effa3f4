/*
 * Gives migration classes a shared way to report progress and to build SQL text from an object
 * name. Both funcShowItemStatus overloads format a 1-based record range, wrap it in
 * MigrationStatusProcessEventArgs and raise MigrationStatusProcess through
 * OnMigrationStatusProcess. The SQL helpers resolve the name to a Type with
 * clsDataGeral.funcGetType and hand that Type to clsObjectBuffer for the actual text.
 */
using System;

using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public abstract class clsAbsMigration
    {
        #region Status events and SQL helpers
        public event MigrationStatusProcessHandler MigrationStatusProcess;
        protected virtual void OnMigrationStatusProcess(MigrationStatusProcessEventArgs e)
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call cannot cause a null invocation.
            MigrationStatusProcessHandler vPEH = this.MigrationStatusProcess;
            if (vPEH != null)
            {
                vPEH(this, e);
            }
        }
        protected void funcShowItemStatus(int pListIndex, long pPageSize, long pTotalRows, long pStartPoint, TaskAction pclsTaskAction)
        {
            string varMsg = string.Empty;
            MigrationStatusProcessEventArgs varclsIntegrationStatusProcessEventArgs;

            // When the total reaches the page size, the message shows the clamped end and the
            // total. For example, start 50, page 50, total 120 gives "[ 51 até 100 ] em 120", and
            // start 100 gives "[ 101 até 120 ] em 120". Otherwise the range ends at the total and
            // the total is not repeated.
            if (pTotalRows >= pPageSize)
            {
                long varEndPoint = pStartPoint + pPageSize;
                if (varEndPoint > pTotalRows)
                {
                    varEndPoint = pTotalRows;
                }
                varMsg = string.Format("[ {0} até {1} ] em {2}", (pStartPoint + 1), varEndPoint, pTotalRows);
            }
            else
            {
                varMsg = string.Format("[ {0} até {1} ]", (pStartPoint + 1), pTotalRows);
            }

            varclsIntegrationStatusProcessEventArgs = new MigrationStatusProcessEventArgs();
            varclsIntegrationStatusProcessEventArgs.Message = "Processando registros : " + varMsg;
            // ObjIndex lets listeners match the message to the item at pListIndex; the title
            // overload below leaves it unset and puts pTitle in the text instead.
            varclsIntegrationStatusProcessEventArgs.ObjIndex = pListIndex;
            varclsIntegrationStatusProcessEventArgs.ObjTaskAction = pclsTaskAction;
            OnMigrationStatusProcess(varclsIntegrationStatusProcessEventArgs);
        }
        protected void funcShowItemStatus(string pTitle, long pPageSize, long pTotalRows, long pStartPoint, TaskAction pclsTaskAction)
        {
            string varMsg = string.Empty;
            MigrationStatusProcessEventArgs varclsIntegrationStatusProcessEventArgs;

            if (pTotalRows >= pPageSize)
            {
                long varEndPoint = pStartPoint + pPageSize;
                if (varEndPoint > pTotalRows)
                {
                    varEndPoint = pTotalRows;
                }
                varMsg = string.Format("[ {0} até {1} ] em {2}", (pStartPoint + 1), varEndPoint, pTotalRows);
            }
            else
            {
                varMsg = string.Format("[ {0} até {1} ]", (pStartPoint + 1), pTotalRows);
            }

            varclsIntegrationStatusProcessEventArgs = new MigrationStatusProcessEventArgs();
            varclsIntegrationStatusProcessEventArgs.Message = pTitle + " : Registros " + varMsg;
            varclsIntegrationStatusProcessEventArgs.ObjTaskAction = pclsTaskAction;
            OnMigrationStatusProcess(varclsIntegrationStatusProcessEventArgs);
        }

        protected string funcGetInsertSql(string pObjName, bool pIgnoreDuplic, string pDbaType)
        {
            Type varObjType = clsDataGeral.funcGetType(pObjName);
            // An unknown object name yields an empty string rather than an exception, so callers
            // must check for empty SQL before running it.
            if (varObjType == null)
            {
                return string.Empty;
            }
            return clsObjectBuffer.funcGetInsertSql(varObjType, pIgnoreDuplic, pDbaType);
        }

        protected string funcGetFieldsSql(string pObjName)
        {
            Type varObjType = clsDataGeral.funcGetType(pObjName);
            if (varObjType == null)
            {
                return string.Empty;
            }
            return clsObjectBuffer.funcGetFieldsSql(varObjType);
        }

        protected string funcGetOrderBySql(string pObjName, bool pAddOrderBy = true)
        {
            return clsObjectBuffer.funcGetOrderBySql(clsDataGeral.funcGetType(pObjName), pAddOrderBy);
        }
        #endregion
    }
}
