namespace srv.fiscal.io
{
    /// <summary>
    /// JSON body of an NFS-e event sent to the national service: the signed event request (pedRegEvento) gzipped
    /// and in base 64.
    /// </summary>
    public class clsGZipContent
    {
        public string pedidoRegistroEventoXmlGZipB64 { get; set; }

        public clsGZipContent(string pXmlGZipB64)
        {
            pedidoRegistroEventoXmlGZipB64 = pXmlGZipB64;
        }
    }
}
