namespace plugin.fiscal.io
{
    /// <summary>
    /// Contract of an extension. The extension is a zip stored in the database whose MainFile.dll
    /// holds a class clsMainClass implementing this interface; clsPluginService loads it, keeps it
    /// in its list and wires the five events below to the service.
    /// </summary>
    public interface IPlugin
    {
        //** Property *//

        /// <summary>
        /// Must equal the GuidAttribute of the assembly: it keys the stored binary, the Plugin
        /// record, the folder name, the EXTENSION task (DocKey) and Channel.Plugin_Guid.
        /// </summary>
        string Guid { get; }

        /// <summary>
        /// Must equal the AssemblyTitleAttribute; without spaces it names the extension's tasks
        /// (DocType) and prefixes its parameters.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Minutes between runs of the extension's task; 0 or less means 60.
        /// </summary>
        int TaskFrequency { get; }

        /// <summary>
        /// True to keep an EXTENSION task for the extension, false to have it deleted.
        /// </summary>
        bool IsTaskEnabled { get; }

        /// <summary>
        /// The extension can publish documents of a SENDER channel of type PLUGIN.
        /// </summary>
        bool IsChannelSender { get; }

        /// <summary>
        /// The extension can fetch documents for a RECEIV channel of type PLUGIN.
        /// </summary>
        bool IsChannelReceiver { get; }

        //** Function *//

        /// <summary>
        /// Runs the extension's scheduled task (EXTENSION task action).
        /// </summary>
        clsRetFunc funcExecuteTask();

        /// <summary>
        /// Fetches the documents of the receiving channel; each XML found is handed back through
        /// EventSetChannelIn.
        /// </summary>
        /// <param name="pChannel">Channel ID</param>
        clsRetFunc funcExecuteChannelReceiver(string pChannel);

        /// <summary>
        /// Publishes one document of the sending channel.
        /// </summary>
        /// <param name="pChannel">Channel ID</param>
        /// <param name="pFilePath">XML file of the document</param>
        clsRetFunc funcExecuteChannelSender(string pChannel, string pFilePath);

        //** Event *//

        /// <summary>
        /// The extension recorded a document in the ERP's books (date, user, number).
        /// </summary>
        event EventOnFiscalChangedHandler EventOnFiscalChanged;

        /// <summary>
        /// The extension sets the tag or note of a document.
        /// </summary>
        event EventOnTagChangedHandler EventOnTagChanged;

        /// <summary>
        /// The extension reads one of its parameters.
        /// </summary>
        event EventGetParameterHandler EventGetParameter;

        /// <summary>
        /// The extension stores one of its parameters.
        /// </summary>
        event EventSetParameterHandler EventSetParameter;

        /// <summary>
        /// The extension hands over an XML received for a channel, to be imported.
        /// </summary>
        event EventSetChannelInHandler EventSetChannelIn;
    }
}
