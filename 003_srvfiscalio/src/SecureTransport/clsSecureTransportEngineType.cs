/*
 * Names the transport engine choices and defines a contract whose implementers report their Engine
 * and send a clsSecureTransportRequest asynchronously.
 */
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.SecureTransport
{
    public enum ESecureTransportEngine
    {
        Auto,
        SChannel,
        BouncyCastle
    }


    public interface IClsSecureTransportEngine
    {
        ESecureTransportEngine Engine { get; }
        Task<clsReturn> funcSendAsync(clsSecureTransportRequest pRequest);
    }
}
