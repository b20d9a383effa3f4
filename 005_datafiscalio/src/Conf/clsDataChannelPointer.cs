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
    /// The pointers of web-API receiving channels (table channelpointer).
    /// </summary>
    public class clsDataChannelPointer : clsAbsEngineer
    {
        public clsDataChannelPointer() : base() { }
        public clsDataChannelPointer(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<ChannelPointer>> funcGetListByChannelAsync(string pChannel) { return funcGetListAsync<ChannelPointer>("channel = @Channel", new { Channel = pChannel ?? "" }); }
        public Task<ChannelPointer> funcUpdateAsync(ChannelPointer pclsPointer) { return funcSaveAsync(pclsPointer); }

        /// <summary>The document model (55 NF-e, 57 CT-e, 65 NFC-e, 58 MDF-e) of a pointer type of a channel type.</summary>
        public string funcGetDFeModel(string pTypeInt, string pDFeType)
        {
            string varType = (pDFeType ?? "").ToUpper();
            if (varType.Contains("NFCE")) return "65";
            if (varType.Contains("CTE")) return "57";
            if (varType.Contains("MDFE")) return "58";
            if (varType.Contains("NFSE")) return "99";
            return "55";
        }
    }
}
