using FastReport;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public sealed partial class clsNFSePdfNacionalService
    {
        /// <summary>
        /// Watermark of the DANFSe: "CANCELADA" for a cancelled NFS-e (cStat 101), "SUBSTITUIÇÃO"
        /// for a substitution NFS-e (finNFSe 2), none otherwise; handed to the report as the
        /// parameter "MarcaDagua".
        /// </summary>
        private static void funcAplicarMarcaDaguaDanfse(Report pReport, clsNFSePdfNacionalModel pModel)
        {
            string varTexto = string.Empty;
            if (funcMarcaDaguaCancelamento(pModel))
                varTexto = "CANCELADA";
            else if (funcMarcaDaguaSubstituicao(pModel))
                varTexto = "SUBSTITUIÇÃO";
            pReport.SetParameterValue("MarcaDagua", varTexto);
        }
    }
}
