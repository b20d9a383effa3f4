/*
 * Estimates a table's size for a new row count by scaling a reference entry. Subclasses fill
 * _TableList, and funcCalculate<T> finds the entry whose TableName matches the name of type T. It
 * then clones that entry, sets the new row count and scales the size in proportion.
 */
using System.Collections.Generic;
using System.Linq;
using util.fiscal.io;
using data.fiscal.io;
using System.Security.Cryptography;

namespace srv.fiscal.io.Storage
{
    public abstract class clsAbsDbaStoreService
    {
        protected List<clsAbsEngineer.clsDbaTableRowSizeModel> _TableList;

        protected clsAbsEngineer.clsDbaTableRowSizeModel funcCalculate<T>(
            long pTotalRows)
        {
            string varTableName = typeof(T).Name;
            clsAbsEngineer.clsDbaTableRowSizeModel varclsItemRef = _TableList
                .FirstOrDefault(r => clsFunction.IsEqual(r.TableName, varTableName, true));

            // A type with no matching entry gets a new default model, not an exception.
            if (varclsItemRef == null)
            {
                return new clsAbsEngineer.clsDbaTableRowSizeModel();
            }

            // Later changes go to the object returned by GetClone, not to the entry in _TableList.
            clsAbsEngineer.clsDbaTableRowSizeModel varclsItem = varclsItemRef.GetClone();

            varclsItem.TableRows = pTotalRows;

            // Reference 200 rows at size 10, asked for 50 rows: 50 * 10 / 200 = 2.5. The decimal
            // casts keep the fraction.
            if (varclsItemRef.TableRows > 0)
            {
                //Simple rule of three
                varclsItem.TableSize = (decimal)pTotalRows * varclsItemRef.TableSize / (decimal)varclsItemRef.TableRows;
            }
            else
            {
                // With zero reference rows there is no ratio to apply, so the reference size is
                // copied as is.
                varclsItem.TableSize = varclsItemRef.TableSize;
            }

            return varclsItem;
        }
    }
}
