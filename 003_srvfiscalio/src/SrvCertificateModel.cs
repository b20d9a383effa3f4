namespace srv.fiscal.io
{
    /// <summary>
    /// A certificate sent to the cloud API by clsObjSyncService.funcPostCertAsync
    /// ("v1/datasync/certificate"). No caller fills it, so it names no fields.
    /// </summary>
    public class SrvCertificateModel
    {
    }
}
