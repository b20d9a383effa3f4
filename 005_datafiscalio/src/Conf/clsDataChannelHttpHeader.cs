/*
 * Reads and deletes the HTTP header rows of one channel through the query helpers inherited from
 * clsAbsEngineer. The rows come back as a dictionary from header name to value. A null channel is
 * sent to the query as an empty string.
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
    /// The HTTP headers of channels (table channelhttpheader).
    /// </summary>
    public class clsDataChannelHttpHeader : clsAbsEngineer
    {
        public clsDataChannelHttpHeader() : base() { }
        public clsDataChannelHttpHeader(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public async Task<Dictionary<string, string>> funcGetDictByChannelAsync(string pChannel)
        {
            // Header names are compared without regard to case, so rows named "Accept" and
            // "ACCEPT" share one entry and the row read later overwrites the earlier one.
            Dictionary<string, string> varDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ChannelHttpHeader varItem in await funcGetListAsync<ChannelHttpHeader>("channel = @Channel", new { Channel = pChannel ?? "" }))
                varDic[varItem.HeaderName ?? ""] = varItem.HeaderValue ?? "";
            return varDic;
        }

        public Task<int> funcDeleteByChannelAsync(string pChannel) { return funcDeleteByWhereAsync<ChannelHttpHeader>("channel = @Channel", new { Channel = pChannel ?? "" }); }
    }
}
