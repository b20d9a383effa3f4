/*
 * Chooses the mail client for a channel: the channel's Email_Protocol text selects an IMAP, POP3
 * or SMTP object, and each is built from the same configuration, channel, tracer, task action and
 * scope list.
 */
using data.fiscal.io;
using util.fiscal.io;
using System.Collections.Generic;

namespace srv.fiscal.io.email
{
    public class clsEmailFactory
    {
        public intEmailType funcGetClass
        (
            Configuration pclsConfig,
            Channel pclsChannel,
            clsTraceService pclsTracer,
            TaskAction pclsTaskAction,
            List<ChannelScope> pclsScopeList
        )
        {
            // The comparisons are exact and case-sensitive, so a value such as "imap" matches no
            // branch.
            if (pclsChannel.Email_Protocol.Equals("IMAP"))
            {
                return new clsEmailImap(pclsConfig,pclsChannel, pclsTracer, pclsTaskAction, pclsScopeList);
            }
            else if (pclsChannel.Email_Protocol.Equals("POP3"))
            {
                return new clsEmailPop3(pclsConfig, pclsChannel, pclsTracer, pclsTaskAction, pclsScopeList);
            }
            else if (pclsChannel.Email_Protocol.Equals("SMTP"))
            {
                return new clsEmailSmtp(pclsConfig, pclsChannel, pclsTracer, pclsTaskAction, pclsScopeList);
            }
            // Any other protocol value yields null, so callers must check the result before using
            // it.
            return null;
        }
    }
}
