namespace plugin.fiscal.io
{
    /// <summary>
    /// Result passed between the service and an extension, in the form of one clsMessage:
    /// Type "E", "W" or "S", a Number ("9999" for an exception) and the Message.
    /// </summary>
    public class clsRetFunc
    {
        public string Type { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
