using System;

namespace model.audit.fiscal.io
{
    /// <summary>
    /// Fields of one B020 line that clsEfdIcmsIpi001B020 reads (ISS-DF invoice); the
    /// workflow PROC-EFD-ICMS-IPI-B020 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi001B020DocLine
    {
        public string IndOper { get; set; }         // 02 IND_OPER
        public string IndEmit { get; set; }         // 03 IND_EMIT
        public string CodPart { get; set; }         // 04 COD_PART
        public string DocModel { get; set; }        // 05 COD_MOD
        public string DocSitua { get; set; }        // 06 COD_SIT
        public string DocSerie { get; set; }        // 07 SER
        public string DocNum { get; set; }          // 08 NUM_DOC
        public string DocKey { get; set; }          // 09 CHV_NFE
        public string DocDate { get; set; }         // 10 DT_DOC
        public string DocValue { get; set; }        // 12 VL_CONT
    }

    /// <summary>
    /// Fields of one C100 line that clsEfdIcmsIpi002C100 reads (NF-e/NFC-e); the
    /// workflow PROC-EFD-ICMS-IPI-C100 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi002C100DocLine
    {
        public string IndOper { get; set; }         // 02 IND_OPER
        public string IndEmit { get; set; }         // 03 IND_EMIT
        public string CodPart { get; set; }         // 04 COD_PART
        public string DocModel { get; set; }        // 05 COD_MOD
        public string DocSitua { get; set; }        // 06 COD_SIT
        public string DocSerie { get; set; }        // 07 SER
        public string DocNum { get; set; }          // 08 NUM_DOC
        public string DocKey { get; set; }          // 09 CHV_NFE
        public string DocDate { get; set; }         // 10 DT_DOC
        public string DocValue { get; set; }        // 12 VL_DOC
        public string DocIndPag { get; set; }       // 13 IND_PGTO
        public string DocVlrDesc { get; set; }      // 14 VL_DESC
        public string DocVlrMerc { get; set; }      // 16 VL_MERC
        public string DocIndFrt { get; set; }       // 17 IND_FRT
        public string DocVlrFrt { get; set; }       // 18 VL_FRT
        public string DocVlrSeg { get; set; }       // 19 VL_SEG
        public string DocVlrOutr { get; set; }      // 20 VL_OUT_DA
        public string DocVlrBcIcms { get; set; }    // 21 VL_BC_ICMS
        public string DocVlrIcms { get; set; }      // 22 VL_ICMS
        public string DocVlrBcSt { get; set; }      // 23 VL_BC_ICMS_ST
        public string DocVlrTotSt { get; set; }     // 24 VL_ICMS_ST
        public string DocVlrIPI { get; set; }       // 25 VL_IPI
    }

    /// <summary>
    /// Fields of one C113 line that clsEfdIcmsIpi003C113 reads (referenced document); the
    /// workflow PROC-EFD-ICMS-IPI-C113 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi003C113DocLine
    {
        public string IndOper { get; set; }         // 02 IND_OPER
        public string IndEmit { get; set; }         // 03 IND_EMIT
        public string CodPart { get; set; }         // 04 COD_PART
        public string DocModel { get; set; }        // 05 COD_MOD
        public string DocSerie { get; set; }        // 06 SER
        public string DocNum { get; set; }          // 08 NUM_DOC
        public string DocDate { get; set; }         // 09 DT_DOC
        public string DocKey { get; set; }          // 10 CHV_DOCe
    }

    /// <summary>
    /// Fields of one C116 line that clsEfdIcmsIpi003C116 reads (CF-e SAT referenced); the
    /// workflow PROC-EFD-ICMS-IPI-C116 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi003C116DocLine
    {
        public string DocModel { get; set; }        // 02 COD_MOD
        public string NumSrSat { get; set; }        // 03 NR_SAT
        public string DocKey { get; set; }          // 04 CHV_CFE
        public string DocNum { get; set; }          // 05 NUM_CFE
        public string DocDate { get; set; }         // 06 DT_DOC
    }

    /// <summary>
    /// Fields of one C176 line that clsEfdIcmsIpi004C176 reads (last entry and retention invoice of ST refund; one line fills two models); the
    /// workflow PROC-EFD-ICMS-IPI-C176 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi004C176DocLine
    {
        public string DocModel { get; set; }        // 02 COD_MOD_ULT_E
        public string DocNum { get; set; }          // 03 NUM_DOC_ULT_E / 23 NUM_NFE_RET
        public string DocSerie { get; set; }        // 04 SER_ULT_E / 22 SER_NFE_RET
        public string CodPart { get; set; }         // 06 COD_PART_ULT_E / 21 COD_PART_NFE_RET
        public string DocKey { get; set; }          // 10 CHAVE_NFE_ULT_E / 20 CHAVE_NFE_RET
    }

    /// <summary>
    /// Fields of one C465 line that clsEfdIcmsIpi005C465 reads (coupon complement); the
    /// workflow PROC-EFD-ICMS-IPI-C465 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi005C465DocLine
    {
        public string DocKey { get; set; }          // 02 CHV_CFE
        public string DocModel { get; set; }        // model taken from the key
    }

    /// <summary>
    /// Fields of one C800 line that clsEfdIcmsIpi006C800 reads (CF-e SAT); the
    /// workflow PROC-EFD-ICMS-IPI-C800 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi006C800DocLine
    {
        public string DocModel { get; set; }        // 02 COD_MOD
        public string DocSitua { get; set; }        // 03 COD_SIT
        public string DocNum { get; set; }          // 04 NUM_CFE
        public string DocDate { get; set; }         // 05 DT_DOC
        public string DocValue { get; set; }        // 06 VL_CFE
        public string DestinId { get; set; }        // 09 CNPJ_CPF
        public string NumSrSat { get; set; }        // 10 NR_SAT
        public string DocKey { get; set; }          // 11 CHV_CFE
        public string DocVlrDesc { get; set; }      // 12 VL_DESC
        public string DocVlrMerc { get; set; }      // 13 VL_MERC
        public string DocVlrOutr { get; set; }      // 14 VL_OUT_DA
        public string DocVlrIcms { get; set; }      // 15 VL_ICMS
    }

    /// <summary>
    /// Fields of one D100 line that clsEfdIcmsIpi007D100 reads (CT-e); the
    /// workflow PROC-EFD-ICMS-IPI-D100 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi007D100DocLine
    {
        public string IndOper { get; set; }         // 02 IND_OPER
        public string IndEmit { get; set; }         // 03 IND_EMIT
        public string CodPart { get; set; }         // 04 COD_PART
        public string DocModel { get; set; }        // 05 COD_MOD
        public string DocSitua { get; set; }        // 06 COD_SIT
        public string DocSerie { get; set; }        // 07 SER
        public string DocNum { get; set; }          // 09 NUM_DOC
        public string DocKey { get; set; }          // 10 CHV_CTE
        public string DocDate { get; set; }         // 11 DT_DOC
        public string DocDtSrv { get; set; }        // 12 DT_A_P
        public string TipoDoc { get; set; }         // 13 TP_CT-e
        public string DocKeyRef { get; set; }       // 14 CHV_CTE_REF
        public string DocValue { get; set; }        // 15 VL_DOC
        public string DocVlrDesc { get; set; }      // 16 VL_DESC
        public string DocIndFrt { get; set; }       // 17 IND_FRT
        public string DocVlrMerc { get; set; }      // 18 VL_SERV
        public string DocVlrBcIcms { get; set; }    // 19 VL_BC_ICMS
        public string DocVlrIcms { get; set; }      // 20 VL_ICMS
    }

    /// <summary>
    /// Fields of one E113 line that clsEfdIcmsIpi008E113 reads (document of an ICMS adjustment); the
    /// workflow PROC-EFD-ICMS-IPI-E113 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi008E113DocLine
    {
        public string CodPart { get; set; }         // 02 COD_PART
        public string DocModel { get; set; }        // 03 COD_MOD
        public string DocSerie { get; set; }        // 04 SER
        public string DocNum { get; set; }          // 06 NUM_DOC
        public string DocDate { get; set; }         // 07 DT_DOC
        public string DocKey { get; set; }          // 10 CHV_DOCe
    }

    /// <summary>
    /// Fields of one E240 line that clsEfdIcmsIpi009E240 reads (document of an ICMS ST adjustment); the
    /// workflow PROC-EFD-ICMS-IPI-E240 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi009E240DocLine
    {
        public string CodPart { get; set; }         // 02 COD_PART
        public string DocModel { get; set; }        // 03 COD_MOD
        public string DocSerie { get; set; }        // 04 SER
        public string DocNum { get; set; }          // 06 NUM_DOC
        public string DocDate { get; set; }         // 07 DT_DOC
        public string DocKey { get; set; }          // 10 CHV_DOCe
    }

    /// <summary>
    /// Fields of one E313 line that clsEfdIcmsIpi010E313 reads (document of a DIFAL/FCP adjustment); the
    /// workflow PROC-EFD-ICMS-IPI-E313 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi010E313DocLine
    {
        public string CodPart { get; set; }         // 02 COD_PART
        public string DocModel { get; set; }        // 03 COD_MOD
        public string DocSerie { get; set; }        // 04 SER
        public string DocNum { get; set; }          // 06 NUM_DOC
        public string DocKey { get; set; }          // 07 CHV_DOCe
        public string DocDate { get; set; }         // 08 DT_DOC
    }

    /// <summary>
    /// Fields of one E531 line that clsEfdIcmsIpi011E531 reads (document of an IPI adjustment); the
    /// workflow PROC-EFD-ICMS-IPI-E531 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi011E531DocLine
    {
        public string CodPart { get; set; }         // 02 COD_PART
        public string DocModel { get; set; }        // 03 COD_MOD
        public string DocSerie { get; set; }        // 04 SER
        public string DocNum { get; set; }          // 06 NUM_DOC
        public string DocDate { get; set; }         // 07 DT_DOC
        public string DocKey { get; set; }          // 10 CHV_NFE
    }

    /// <summary>
    /// Fields of one G130 line that clsEfdIcmsIpi012G130 reads (CIAP document); the
    /// workflow PROC-EFD-ICMS-IPI-G130 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi012G130DocLine
    {
        public string IndEmit { get; set; }         // 02 IND_EMIT
        public string CodPart { get; set; }         // 03 COD_PART
        public string DocModel { get; set; }        // 04 COD_MOD
        public string DocSerie { get; set; }        // 05 SERIE
        public string DocNum { get; set; }          // 06 NUM_DOC
        public string DocKey { get; set; }          // 07 CHV_NFE_CTE
        public string DocDate { get; set; }         // 08 DT_DOC
    }

    /// <summary>
    /// Fields of one 1105 line that clsEfdIcmsIpi0131105 reads (export invoice); the
    /// workflow PROC-EFD-ICMS-IPI-1105 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi0131105DocLine
    {
        public string DocModel { get; set; }        // 02 COD_MOD
        public string DocSerie { get; set; }        // 03 SERIE
        public string DocNum { get; set; }          // 04 NUM_DOC
        public string DocKey { get; set; }          // 05 CHV_NFE
        public string DocDate { get; set; }         // 06 DT_DOC
    }

    /// <summary>
    /// Fields of one 1110 line that clsEfdIcmsIpi0141110 reads (shipment for export); the
    /// workflow PROC-EFD-ICMS-IPI-1110 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi0141110DocLine
    {
        public string CodPart { get; set; }         // 02 COD_PART
        public string DocModel { get; set; }        // 03 COD_MOD
        public string DocSerie { get; set; }        // 04 SER
        public string DocNum { get; set; }          // 05 NUM_DOC
        public string DocDate { get; set; }         // 06 DT_DOC
        public string DocKey { get; set; }          // 07 CHV_NFE
    }

    /// <summary>
    /// Fields of one 1923 line that clsEfdIcmsIpi0151923 reads (document of a sub-ledger adjustment); the
    /// workflow PROC-EFD-ICMS-IPI-1923 receives it as EfdDocLine. Values stay as text, as in the line
    /// (number and series already padded by the role).
    /// </summary>
    public class clsEfdIcmsIpi0151923DocLine
    {
        public string CodPart { get; set; }         // 02 COD_PART
        public string DocModel { get; set; }        // 03 COD_MOD
        public string DocSerie { get; set; }        // 04 SER
        public string DocNum { get; set; }          // 06 NUM_DOC
        public string DocDate { get; set; }         // 07 DT_DOC
        public string DocKey { get; set; }          // 10 CHV_DOCe
    }
}
