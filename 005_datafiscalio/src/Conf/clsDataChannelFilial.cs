/*
 * Reads and deletes the links between channels and branches in channelfilial, and decides which
 * channels serve a branch: either the channel is marked for all companies, or a link row to the
 * branch exists. Every query goes through the base class helpers with named parameters, and null
 * arguments become empty strings.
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
    /// The links of channels to branches (table channelfilial).
    /// </summary>
    public class clsDataChannelFilial : clsAbsEngineer
    {
        public clsDataChannelFilial() : base() { }
        public clsDataChannelFilial(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<ChannelFilial>> funcGetListByChannelAsync(string pChannel) { return funcGetListAsync<ChannelFilial>("channel = @Channel", new { Channel = pChannel ?? "" }); }
        public Task<List<ChannelFilial>> funcGetListByFilialAsync(string pFilial) { return funcGetListAsync<ChannelFilial>("filialid = @Filial", new { Filial = pFilial ?? "" }); }
        public Task<int> funcDeleteByChannelAsync(string pChannel) { return funcDeleteByWhereAsync<ChannelFilial>("channel = @Channel", new { Channel = pChannel ?? "" }); }

        /// <summary>The channel serves the branch: it is for all companies, or a link to the branch exists.</summary>
        public async Task<bool> funcIsActiveByFilialAsync(Channel pclsChannel, string pFilial)
        {
            if (pclsChannel == null) return false;
            // Any non-empty ForAllCompanies value answers true without querying the link table.
            if (!clsFunction.IsEmpty(pclsChannel.ForAllCompanies)) return true;
            // A null channel ID or branch becomes "", so it only matches link rows whose values
            // are empty.
            return await funcGetTotalAsync<ChannelFilial>("channel = @Channel AND filialid = @Filial", new { Channel = pclsChannel.ID ?? "", Filial = pFilial ?? "" }) > 0;
        }

        /// <summary>The sending channels that serve the branch (for all companies, or linked).</summary>
        public async Task<List<Channel>> funcGetActiveSenderListAsync(string pFilial)
        {
            // The condition matches no row, so this call only touches channelfilial before the
            // hand-written SQL below reads it.
            await funcGetTotalAsync<ChannelFilial>("1 = 0");
            // Only SENDER channels are returned, sorted by id, and here forallcompanies must equal
            // "X" exactly.
            return await funcGetListByFullSqlAsync<Channel>(
                "SELECT c.* FROM channel c WHERE c.proposal = @Proposal AND (c.forallcompanies = @X OR EXISTS (SELECT 1 FROM channelfilial l WHERE l.channel = c.id AND l.filialid = @Filial)) ORDER BY c.id",
                new { Proposal = "SENDER", X = "X", Filial = pFilial ?? "" });
        }
    }
}
