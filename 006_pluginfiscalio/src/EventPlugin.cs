using System;

namespace plugin.fiscal.io
{
    public delegate bool EventOnFiscalChangedHandler(object sender, EventOnFiscalChangedEventArgs e);
    public delegate bool EventOnTagChangedHandler(object sender, EventOnTagChangedEventArgs e);
    public delegate string EventGetParameterHandler(object sender, EventGetParameterEventArgs e);
    public delegate bool EventSetParameterHandler(object sender, EventSetParameterEventArgs e);
    public delegate clsRetFunc EventSetChannelInHandler(object sender, EventSetChannelInEventArgs e);

    /// <summary>
    /// Fiscal registration of a document (Filial + Chave) in the ERP; DoManifest asks for the
    /// operation confirmation to be scheduled after ManifestDelay hours.
    /// </summary>
    public class EventOnFiscalChangedEventArgs : EventArgs
    {
        public string Filial { get; set; }
        public string Chave { get; set; }
        public string DtRegFisc { get; set; }
        public string UsRegFisc { get; set; }
        public string DtEntFisc { get; set; }
        public string DcNumFisc { get; set; }
        public bool DoManifest { get; set; }
        public int ManifestDelay { get; set; }
    }

    /// <summary>
    /// Tag and note for a document; an empty Filial means every document with the key. Only the
    /// parts flagged by SetTag / SetDocNote are written, and only where still empty.
    /// </summary>
    public class EventOnTagChangedEventArgs : EventArgs
    {
        public string Filial { get; set; }
        public string Chave { get; set; }
        public bool SetTag { get; set; }
        public string Tag { get; set; }
        public bool SetDocNote { get; set; }
        public string DocNote { get; set; }
    }

    /// <summary>
    /// Parameter read by an extension; the service stores it as "&lt;plugin name&gt;-&lt;Param&gt;".
    /// </summary>
    public class EventGetParameterEventArgs : EventArgs
    {
        public string Param { get; set; }
        public bool Global { get; set; }
    }

    /// <summary>
    /// Parameter stored by an extension.
    /// </summary>
    public class EventSetParameterEventArgs : EventArgs
    {
        public string Param { get; set; }
        public string Value { get; set; }
        public bool Global { get; set; }
    }

    /// <summary>
    /// XML received by an extension for a channel (Channel ID), to be imported as if the channel
    /// had read it.
    /// </summary>
    public class EventSetChannelInEventArgs : EventArgs
    {
        public string Channel { get; set; }
        public string XmlContent { get; set; }
    }
}
