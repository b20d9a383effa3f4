/*
 * Picks the connector for an external system by comparing the system's SysType text against a
 * fixed list of type strings. On a match it builds that connector, handing it the same ExtSyst
 * record and tracer it received, and returns it as intConnectType. Each call creates a fresh
 * connector, and null comes back when nothing matches.
 */
using System.Net.Http;
using data.fiscal.io;
using util.fiscal.io;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Security.Cryptography;
using System.Security.Policy;
using static System.Net.WebRequestMethods;
using System.Security.Cryptography.Xml;

namespace srv.fiscal.io
{
    /// <summary>
    /// Holds no fields, so it keeps no state between calls and any number of callers can share one
    /// instance.
    /// </summary>
    public class clsConnectFactory
    {
        /// <summary>
        /// Checks run top to bottom and the first match returns at once, so if a string were listed
        /// twice the later entry could never be reached. For example, SysType "KSAGRO" fails the
        /// first six checks and returns a new clsKsAgroService at the seventh.
        /// </summary>
        public intConnectType funcGetClass(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            // Reads SysType once and reuses it in every comparison; a null pclsExtSyst throws
            // NullReferenceException here, before any check runs.
            var type = pclsExtSyst.SysType;

            // Every comparison goes through clsFunction.IsEqual rather than ==, so how case and
            // null are treated depends on that helper. The listed strings are not all upper case
            // ("Questor", "ERP-Sisab").
            if (util.fiscal.io.clsFunction.IsEqual(type, "FISC-DOMINIO-FISC"))
                return new clsDomFiscService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "SAP-BUSINESS-ONE"))
                return new clsSapBOneService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "UNI-SYSTEM-AGRO"))
                return new Connect.clsUniSystemAgro(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-TOTVS-PROTHEUS"))
                return new clsTotvsProtheusService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-TOTVS-RMSISTEM"))
                return new clsTotvsRmService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-ALTERDATA-FISCAL"))
                return new clsAlterDataService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "KSAGRO"))
                return new Connect.clsKsAgroService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "AUDITOR_NET"))
                return new Connect.AuditorNet.clsAuditorNetService(pclsExtSyst , pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-ECOSIS-GERENCIAL"))
                return new clsEcoSisService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "DATAPAR-RODOPAR"))
                return new clsRodoParService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-INFOR-LNSISTEM"))
                return new clsInforLnService(pclsExtSyst, pclsTracer);
            // The generic and SQL-custom types are plain list entries, not a fallback: a SysType
            // missing from the list does not reach them.
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-FISCAL-GENERIC"))
                return new clsExtSystGenService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-AGROTI-AGROTIS"))
                return new Connect.clsAgrotisService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-VERSA-VERSATIL"))
                return new Connect.clsVersaService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-STARSOFT"))
                return new Connect.Starsoft.clsStarSoftService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "Questor"))
                return new Connect.clsQuestorService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-FISCAL-SSPLUS"))
                return new clsSSplusService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-FISCAL-WSGE"))
                return new clsWSGEService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-GENESIS-ERP"))
                return new clsGenesisService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-LINX-APOLLO"))
                return new clsLinxServiceApollo(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-FISCAL-AGROGESTAO"))
                return new clsAgroGestaoService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "SCI-UNICO"))
                return new Connect.clsSCIUnicoService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-FISCAL-VISTOSISTCALLISTO"))
                return new Connect.clsVistoSistCallistoService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "ERP-Sisab"))
                return new clsErpSisabService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "ERP-90-COMPOR"))
                return new cls90ComporService(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-FISCAL-SQL-CUSTOM"))
                return new clsExtSystSQLCustom(pclsExtSyst, pclsTracer);
            if (util.fiscal.io.clsFunction.IsEqual(type, "PROC-TOTVS-WINTHOR"))
                return new clsTotvsWinthorService(pclsExtSyst, pclsTracer);

            // When no listed string matches, the method returns null instead of throwing, so
            // callers must check the result before using it as a connector.
            return null;
        }
    }
}
