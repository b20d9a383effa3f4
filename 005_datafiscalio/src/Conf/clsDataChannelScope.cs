/*
 * Lists the scope rows of one channel through the list query inherited from clsAbsEngineer; a null
 * channel is sent as an empty string, so it matches the rows whose channel is empty.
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
    /// The OAuth scopes of channels (table channelscope).
    /// </summary>
    public class clsDataChannelScope : clsAbsEngineer
    {
        public clsDataChannelScope() : base() { }
        public clsDataChannelScope(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<ChannelScope>> funcGetListByChannelAsync(string pChannel) { return funcGetListAsync<ChannelScope>("channel = @Channel", new { Channel = pChannel ?? "" }); }
    }
}
