/*
 * Declares the branch entity as a flat row of text properties keyed by CNPJ alone. Every setting,
 * counter and date is read and written as a string. FilialView extends it with the open flag and
 * display forms. No logic lives here, so any parsing of numbers, dates or "X" flags happens in the
 * code that reads the row.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A company branch (key CNPJ) with its certificate, the per-model scan switches (Get*AndEvent, "X"
    /// = on), NSU counters and last scan dates (text), and its link to the service process
    /// (WorkProcIdent).
    /// </summary>
    public class Filial
    {
        /// <summary>
        /// This is the only key, so the CNPJ alone identifies a branch row. FilialView.CNPJView
        /// formats it when it has 14 digits (e.g. 12345678000190 becomes 12.345.678/0001-90) or 11
        /// digits, and shows any other value unchanged.
        /// </summary>
        [Key]
        public string CNPJ { get; set; }
        /// <summary>
        /// When Nome is null or blank, FilialView.NomeView shows the formatted CNPJ instead.
        /// </summary>
        public string Nome { get; set; }
        /// <summary>IBGE code of the state (Estado.Code).</summary>
        public string Estado { get; set; }
        public string Environment { get; set; }
        public string TipoDoc { get; set; }
        /// <summary>Serial of the branch's certificate (Certificate.CrtSerial).</summary>
        public string Certificado { get; set; }
        public string CertifType { get; set; }
        public string ExtIdent { get; set; }
        public string ExtApiKey { get; set; }
        public string OnvioIntKey { get; set; }
        /// <summary>Ident of the service process (WorkProc) that runs this branch's tasks.</summary>
        public string WorkProcIdent { get; set; }
        public string WorkProcLocal { get; set; }
        public string DisableAutoScan { get; set; }
        public string DFeScanType { get; set; }
        public string DFeScanBegin { get; set; }
        public string DFeScanEndOf { get; set; }
        public string DFeOutTimerScan { get; set; }
        /// <summary>
        /// NSUNFe through ScanNFeFault keep the state of the incoming NFe scan. Most document
        /// models below repeat this pattern of a Get*AndEvent switch, an NSU value, and first and
        /// last scan dates, each with its own fields.
        /// </summary>
        public string NSUNFe { get; set; }
        public string NFeDownAuto { get; set; }
        public string NFeDownCont { get; set; }
        public string GetNFeAndEvent { get; set; }
        public string NFeInFirstScan { get; set; }
        public string NFeInLastScan { get; set; }
        public string NFeInNsuMax { get; set; }
        public string NFeInStCode { get; set; }
        public string NFeInStDesc { get; set; }
        public string LastScanNFe { get; set; }
        public string FirstScanNFeIn { get; set; }
        public string ScanNFeFault { get; set; }
        public string GetNFeInBot { get; set; }
        public string NFeInBotDownAuto { get; set; }
        public string NFeInBotPoint { get; set; }
        public string EnableGoaisScan { get; set; }
        /// <summary>
        /// NFeOutNSU through FirstScanNFeOut mirror the NFe fields for the outgoing direction, with
        /// a separate NSU and separate dates, so the two directions are tracked independently.
        /// </summary>
        public string NFeOutNSU { get; set; }
        public string GetNFeOutAndEvent { get; set; }
        public string NFeOutDownAuto { get; set; }
        public string NFeOutFirstScan { get; set; }
        public string NFeOutLastScan { get; set; }
        public string LastScanNFeOut { get; set; }
        public string FirstScanNFeOut { get; set; }
        /// <summary>
        /// The NFCe outgoing fields follow the same pattern, with their own NSU and scan dates.
        /// </summary>
        public string NFCeOutNSU { get; set; }
        public string GetNFCeOutAndEvent { get; set; }
        public string NFCeOutDownAuto { get; set; }
        public string NFCeOutFirstScan { get; set; }
        public string NFCeOutLastScan { get; set; }
        public string LastScanNFCeOut { get; set; }
        public string FirstScanNFCeOut { get; set; }
        /// <summary>
        /// NSUCTe through ScanCTeFault hold the incoming CTe scan state, laid out like the incoming
        /// NFe group.
        /// </summary>
        public string NSUCTe { get; set; }
        public string GetCTeAndEvent { get; set; }
        public string CTeInFirstScan { get; set; }
        public string CTeInNsuMax { get; set; }
        public string CTeInStCode { get; set; }
        public string CTeInStDesc { get; set; }
        public string LastScanCTe { get; set; }
        public string FirstScanCTeIn { get; set; }
        public string ScanCTeFault { get; set; }
        /// <summary>
        /// CTeOutNSU through FirstScanCTeOut are the outgoing CTe counterpart, kept apart from the
        /// incoming CTe fields.
        /// </summary>
        public string CTeOutNSU { get; set; }
        public string GetCTeOutAndEvent { get; set; }
        public string CTeOutDownAuto { get; set; }
        public string CTeOutFirstScan { get; set; }
        public string CTeOutLastScan { get; set; }
        public string LastScanCTeOut { get; set; }
        public string FirstScanCTeOut { get; set; }
        /// <summary>
        /// NSUMDFe through ScanMDFeFault hold the MDFe scan state, laid out like the incoming NFe
        /// and CTe groups.
        /// </summary>
        public string NSUMDFe { get; set; }
        public string GetMDFeAndEvent { get; set; }
        public string MDFeInFirstScan { get; set; }
        public string MDFeInLastScan { get; set; }
        public string MDFeInNsuMax { get; set; }
        public string MDFeInStCode { get; set; }
        public string MDFeInStDesc { get; set; }
        public string LastScanMDFe { get; set; }
        public string FirstScanMDFeIn { get; set; }
        public string ScanMDFeFault { get; set; }
        /// <summary>
        /// The NFSe group has an NSU, a first-scan date, a last-scan date and a fault field, but no
        /// NsuMax or status fields.
        /// </summary>
        public string NSUNFSe { get; set; }
        public string GetNFSeAndEvent { get; set; }
        public string NFSeInFirstScan { get; set; }
        public string LastScanNFSe { get; set; }
        public string ScanNFSeFault { get; set; }
        /// <summary>
        /// The CFe outgoing group has no NSU field, unlike the other models; it keeps only the
        /// switch and the scan dates.
        /// </summary>
        public string GetCFeOutAndEvent { get; set; }
        public string CFeOutFirstScan { get; set; }
        public string CFeOutLastScan { get; set; }
        public string LastScanCFeOut { get; set; }
        public string FirstScanCFeOut { get; set; }
        public string ComexScanDue { get; set; }
        public string ComexScanNFe { get; set; }
        public string ComexScanFrequency { get; set; }
        public string ComexDuePointer { get; set; }
        /// <summary>
        /// ComexCertSerial and ComexCertType are separate from Certificado and CertifType, so this
        /// group can name a different certificate from the branch's own.
        /// </summary>
        public string ComexCertSerial { get; set; }
        public string ComexCertType { get; set; }
        public string ComexEmailAlert { get; set; }
        public string Synced { get; set; }
    }
}
