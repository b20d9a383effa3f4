/*
 * Lists certificate kinds with implicit values running from A1 = 0 through Indefinido = 10.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public enum ETipoCertificado
    {
        A1,
        A2,
        A3,
        A4,
        S1,
        S2,
        S3,
        S4,
        T3,
        T4,
        Indefinido
    }
}
