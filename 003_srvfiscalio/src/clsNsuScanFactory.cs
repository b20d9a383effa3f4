/*
 * Maps a document type to the matching intNSUScan implementation, built for the given filial.
 */
using System;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNsuScanFactory
    {
        public intNSUScan funcGetClass(string pDocType, FilialView pFilial)
        {
            // Upper-casing makes the match case-insensitive, so "cte" gives clsCTeConsNsu; a null
            // pDocType throws here.
            var varModel = pDocType.ToUpper();
            if (varModel.Equals("NFE"))
            {
                return new clsNFeConsNsu(pFilial);
            }
            else if (varModel.Equals("CTE"))
            {
                return new clsCTeConsNsu(pFilial);
            }
            else if (varModel.Equals("MDFE"))
            {
                return new clsMDFeConsNsu(pFilial);
            }
            else if (varModel.Equals("NFCE"))
            {
                return new clsNFCeConsNsu(pFilial);
            }

            // Any other type yields null, which callers must check.
            return null;
        }
    }
}
