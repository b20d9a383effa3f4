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
    /// The channels (table channel).
    /// </summary>
    public class clsDataChannel : clsAbsEngineer
    {
        public clsDataChannel() : base() { }
        public clsDataChannel(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<Channel> funcGetItemByKeyAsync(string pID) { return funcGetItemAsync<Channel>("id = @ID", new { ID = pID ?? "" }); }

        public Task<Channel> funcGetItemByKeyAndChannelAdHocAsync(string pID, string pChannelAdHoc)
        {
            return funcGetItemAsync<Channel>("id = @ID AND channeladhoc = @AdHoc", new { ID = pID ?? "", AdHoc = pChannelAdHoc ?? "" });
        }

        public Task<List<Channel>> funcGetReceivListAsync() { return funcGetListAsync<Channel>("proposal = @Proposal", new { Proposal = "RECEIV" }); }
        public Task<List<Channel>> funcGetSenderListAsync() { return funcGetListAsync<Channel>("proposal = @Proposal", new { Proposal = "SENDER" }); }
        public Task<List<Channel>> funcGetAutoCreatedListAsync() { return funcGetListAsync<Channel>("isautocreated = @X", new { X = "X" }); }
        public Task<List<Channel>> funcGetListByBatchAsync(string pBatchNum) { return funcGetListAsync<Channel>("batchnum = @BatchNum", new { BatchNum = pBatchNum ?? "" }); }

        /// <summary>The channels tied to an external system (ExtSystId).</summary>
        public Task<List<Channel>> funcGetListByConnectAsync(string pExtSyst) { return funcGetListAsync<Channel>("extsystid = @ExtSyst", new { ExtSyst = pExtSyst ?? "" }); }

        /// <summary>The receiving e-mail channel of the mailbox.</summary>
        public Task<Channel> funcGetChannelByDocEmailChannelsAsync(string pEmail)
        {
            return funcGetItemAsync<Channel>("proposal = @Proposal AND typeint = @TypeInt AND LOWER(email_userid) = @Email", new { Proposal = "RECEIV", TypeInt = "EMAIL", Email = (pEmail ?? "").Trim().ToLower() });
        }

        /// <summary>A new channel of the proposal (SENDER or RECEIV); the caller fills in the rest.</summary>
        public Channel funcNewChannelAsync(string pProposal)
        {
            return new Channel { Proposal = pProposal };
        }

        /// <summary>Nothing is kept between reads, so there is nothing to clear.</summary>
        public Task funcResetBufferAsync() { return Task.CompletedTask; }
    }
}
