/*
 * Picks the transfer implementation for a channel. The channel's Proposal value (tested here as
 * SENDER or RECEIV) and its TypeInt value are read once, then compared against a fixed list of
 * pairs, and the matching pair builds a new object returned as intInterfaceType. Every object
 * built receives the same configuration, channel and tracer that were passed in, so it works from
 * the caller's settings and reports through the caller's tracer. Nothing is cached, and each call
 * constructs a fresh instance.
 */
using System.Security.Cryptography.X509Certificates;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of channels; its only behaviour is the
    /// pair lookup below.
    /// </summary>
    public class clsInterfaceFactory
    {
        #region Methods

        /// <summary>
        /// Returns null when no pair matches, including the pairs that have no receiver or no
        /// sender here (such as RECEIV with QUESTOR, SENDER with MLIVRE or BLING), so
        /// callers must check for null before use.
        /// </summary>
        public intInterfaceType funcGetClass(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            string lstrProposal;
            string lstrTypeInt;

            // Both values are fetched into locals once, through clsFunction.funcGetValue with an
            // empty fallback, so every test below reads these locals rather than the channel.
            lstrProposal = clsFunction.funcGetValue(pclsChannel.Proposal, "");
            lstrTypeInt = clsFunction.funcGetValue(pclsChannel.TypeInt, "");

            //SENDER
            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "FOLDER")))
            {
                // Each test needs both strings to match at once. There are nineteen pairs and no
                // two name the same pair, so the order of the tests does not change which object
                // is built, and a new pair can be added anywhere before the final return.
                return new clsSenderByFolder(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "FOLDER")))
            {
                return new clsReceiverByFolder(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "FTP")))
            {
                return new clsSenderByFtp(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "FTP")))
            {
                return new clsReceiverByFtp(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "APISOC")))
            {
                return new clsSenderByApiSocket(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "APISOC")))
            {
                return new clsReceiverByApiSocket(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "APIWEB")))
            {
                return new clsSenderByApiWeb(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "APIWEB")))
            {
                return new clsReceiverByApiWeb(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "EMAIL")))
            {
                return new clsSenderByEmail(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "EMAIL")))
            {
                return new clsReceiverByEmail(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "PLUGIN")))
            {
                return new clsSenderByPlugin(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "PLUGIN")))
            {
                return new clsReceiverByPlugin(pclsConfig, pclsChannel, pclsTracer);
            }

            // From here the pairs are no longer grouped as sender then receiver: the OMIE and
            // CDRIVE receivers are tested further down, after their senders.
            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "QUESTOR")))
            {
                return new clsSenderByQuestor(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "OMIE")))
            {
                return new clsSenderByOmie(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "SENDER")) && (clsFunction.IsEqual(lstrTypeInt, "CDRIVE")))
            {
                return new clsSenderByCloudDrive(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "OMIE")))
            {                
                return new clsReceiverByOmie(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "MLIVRE")))
            {
                return new clsReceiverByMercLivre(pclsConfig, pclsChannel, pclsTracer);
            }

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "BLING")))
            {
                return new clsReceiverByBling(pclsConfig, pclsChannel, pclsTracer);
            }                   

            if ((clsFunction.IsEqual(lstrProposal, "RECEIV")) && (clsFunction.IsEqual(lstrTypeInt, "CDRIVE")))
            {
                return new clsReceiverByCloudDrive(pclsConfig, pclsChannel, pclsTracer);
            }            

            // Reached for a Proposal other than the two tested values, for an unrecognised
            // TypeInt, or for a pair with only one side. No exception is raised here, so the
            // caller decides how to handle the missing interface.
            return null;
        }

        #endregion
    }
}
