/*
 * Looks up the custom SQL row for one external system and one type through the inherited
 * single-item query; null arguments are sent as empty strings, and the result is whatever
 * funcGetItemAsync returns for that filter.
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
    /// The custom SQL of external systems (table channelsql).
    /// </summary>
    public class clsDataChannelSql : clsAbsEngineer
    {
        public clsDataChannelSql() : base() { }
        public clsDataChannelSql(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<ChannelSql> funcGetItemByKeyAndTypeAsync(string pExtSyst, string pTipo) { return funcGetItemAsync<ChannelSql>("extsyst = @ExtSyst AND tipo = @Tipo", new { ExtSyst = pExtSyst ?? "", Tipo = pTipo ?? "" }); }
    }
}
