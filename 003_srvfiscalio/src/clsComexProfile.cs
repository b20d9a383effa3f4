namespace srv.fiscal.io
{
    /// <summary>
    /// What clsComexApi signs in to the export portal with: the certificate, its serial (the key
    /// of the token cache) and the portal profile sent as Role-Type (parameter
    /// Export-Siscomex-Profile, "IMPEXP" when empty).
    /// </summary>
    public class clsComexProfile
    {
        public clsSrvCertFull CertFull { get; set; }
        public string CrtSerial { get; set; }
        public string Profile { get; set; }
    }

    /// <summary>
    /// Error body of the export portal ({"message", "code", "severity"}); the names match the
    /// JSON keys.
    /// </summary>
    public class clsComexApiStatus
    {
        public string message { get; set; }
        public string code { get; set; }
        public string severity { get; set; }
    }
}
