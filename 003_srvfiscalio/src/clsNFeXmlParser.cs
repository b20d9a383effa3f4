/*
 * Turns an NF-e, NFC-e or CF-e SAT XML into the records the program stores. The header readers
 * take the key, parties, dates, totals and status, call the partner routines and ask clsSrvGeral
 * which branches the document belongs to. Only when a branch is found do they link partners,
 * referenced keys and header texts and return the values. funcReadItens is a separate pass that
 * reloads each det element as a small document of its own and fills tax groups whose element names
 * change with the tax situation. Results travel as named clsReturn values rather than as return
 * types, and each public method catches its own exceptions into its result. The helper and data
 * fields used here (_clsHelper, _clsDFeCodes, _clsDataDocHeadText, _clsConfig) are not declared in
 * this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Reads an NF-e, NFC-e (nfeProc/NFe) or CF-e SAT (CFe) XML into the Document header, its
    /// DocItem lines and its DocDuplicate installments, registering the partners and finding the
    /// branches the document belongs to. Used by clsXMLNFeDoc, clsXMLNFCeDoc and clsXMLCFeSatDoc.
    /// </summary>
    public class clsNFeXmlParser : clsAbsXmlObject
    {
        /// <summary>
        /// Keeps the configuration for the branch routines of clsSrvGeral, which receive it as
        /// _clsConfig. The reload flag is stored in the same way, in an inherited field.
        /// </summary>
        public clsNFeXmlParser(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        #region Cabeçalho NF-e / NFC-e

        /// <summary>
        /// Reads the NF-e or NFC-e header. On success the result holds "Object" (Document),
        /// "ObjFilialList" and "ObjDuplicateList"; without an access key or without a branch it
        /// holds none of them, which the caller reports as not linked.
        /// </summary>
        public async Task<clsReturn> funcReadNFeHeaderAsync(clsXmlObjOption pOptions)
        {
            // The result starts with no values. Each early return below hands back this object
            // without "Object", which is how callers tell that nothing was linked.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varXml = pOptions.ParXmlObject;
                string varData = string.Empty;
                Document varDocument = new Document();

                // Chave: protocol first, then the infNFe Id without its "NFe" prefix.
                varDocument.Chave = _clsHelper.Get(varXml, "infProt", "chNFe", clsXmlHelper.enReturn.RawValue);
                // A document without a protocol (an unsent or bare NFe XML) has no chNFe, so the
                // key falls back to the signed Id attribute.
                if (clsFunction.IsEmpty(varDocument.Chave))
                {
                    // Example: an Id of "NFe" followed by 44 digits gives the 44 digits. A missing
                    // attribute becomes "" first, so Replace never runs on null.
                    varDocument.Chave = clsFunction.funcGetValue(_clsHelper.GetAtribute(varXml, "infNFe", "Id"), "").Replace("NFe", "");
                }

                // With no key, an admin session gets an exception, which the catch below turns
                // into an error message in the result. Other users get a silent empty result.
                if (clsFunction.IsEmpty(varDocument.Chave))
                {
                    if (clsFunction.IsAdmin)
                    {
                        throw new Exception("Falta a Chave de Acesso do Documento");
                    }
                    return varclsReturnFunc;
                }

                // Stamps the source, the NSU and the load date and time before any field is read,
                // so they are set even on documents that later find no branch.
                funcSetSource(pOptions, varDocument);

                // Emitente
                varDocument.EmitID = funcGetIdent(varXml, "emit");
                varDocument.EmitNome = _clsHelper.Get(varXml, "emit", "xNome", clsXmlHelper.enReturn.RawValue);
                varDocument.EmitIE = _clsHelper.Get(varXml, "emit", "IE", clsXmlHelper.enReturn.RawValue);
                varDocument.EmitIM = _clsHelper.Get(varXml, "emit", "IM", clsXmlHelper.enReturn.RawValue);

                // Destinatário: the taker of an NF-e is its recipient.
                varDocument.DestinID = funcGetIdent(varXml, "dest");
                varDocument.DestinNome = _clsHelper.Get(varXml, "dest", "xNome", clsXmlHelper.enReturn.RawValue);
                varDocument.DestinIE = _clsHelper.Get(varXml, "dest", "IE", clsXmlHelper.enReturn.RawValue);
                varDocument.DestinIndIE = _clsHelper.Get(varXml, "dest", "indIEDest", clsXmlHelper.enReturn.RawValue);
                varDocument.CodISuf = _clsHelper.Get(varXml, "dest", "ISUF", clsXmlHelper.enReturn.RawValue);
                varDocument.DestinCEP = _clsHelper.Get(varXml, "enderDest", "CEP", clsXmlHelper.enReturn.RawValue);
                varDocument.DestinBairro = _clsHelper.Get(varXml, "enderDest", "xBairro", clsXmlHelper.enReturn.RawValue);
                varDocument.TomaID = varDocument.DestinID;
                varDocument.TomaNome = varDocument.DestinNome;
                varDocument.TomaIE = varDocument.DestinIE;
                varDocument.TomaIM = _clsHelper.Get(varXml, "dest", "IM", clsXmlHelper.enReturn.RawValue);

                // Identificação
                varData = _clsHelper.Get(varXml, "ide", "dhEmi", clsXmlHelper.enReturn.RawValue);
                if (clsFunction.IsEmpty(varData))
                {
                    varData = _clsHelper.Get(varXml, "ide", "dEmi", clsXmlHelper.enReturn.RawValue);
                }
                // Date and time come from the same string, so a date-only dEmi gives whatever time
                // funcGetHora makes of it.
                varDocument.DtEmi = _clsHelper.funcGetData(varData);
                varDocument.HrEmi = _clsHelper.funcGetHora(varData);
                varDocument.TpDoc = _clsHelper.Get(varXml, "ide", "tpNF", clsXmlHelper.enReturn.RawValue);
                varDocument.Num = _clsHelper.Get(varXml, "ide", "nNF", clsXmlHelper.enReturn.RawValue);
                varDocument.Serie = _clsHelper.Get(varXml, "ide", "serie", clsXmlHelper.enReturn.RawValue);
                varDocument.cUF = _clsHelper.Get(varXml, "ide", "cUF", clsXmlHelper.enReturn.RawValue);
                // "yyyy.MM.dd": year and month by position, as the sibling parsers do.
                varDocument.Ano = varDocument.DtEmi.Substring(2, 2);
                // Both values are cut by position from DtEmi. For "2024.03.15", Ano is "24" and
                // Mes is "03". A DtEmi shorter than seven characters makes Substring throw, and
                // the catch turns that into an error with no "Object".
                varDocument.Mes = varDocument.DtEmi.Substring(5, 2);
                varDocument.Model = _clsHelper.Get(varXml, "ide", "mod", clsXmlHelper.enReturn.RawValue);
                // The layout version is an attribute of infNFe, not a child tag, so it goes
                // through GetAtribute.
                varDocument.Version = _clsHelper.GetAtribute(varXml, "infNFe", "versao");
                varDocument.NatOper = _clsHelper.Get(varXml, "ide", "natOp", clsXmlHelper.enReturn.RawValue);
                varDocument.FinNFe = _clsHelper.Get(varXml, "ide", "finNFe", clsXmlHelper.enReturn.RawValue);
                varDocument.ProcEmi = _clsHelper.Get(varXml, "ide", "procEmi", clsXmlHelper.enReturn.RawValue);
                varDocument.TpAmb = _clsHelper.Get(varXml, "ide", "tpAmb", clsXmlHelper.enReturn.RawValue);
                varDocument.IndPres = _clsHelper.Get(varXml, "ide", "indPres", clsXmlHelper.enReturn.RawValue);
                varDocument.IndIntermed = _clsHelper.Get(varXml, "ide", "indIntermed", clsXmlHelper.enReturn.RawValue);
                varDocument.IndFinal = _clsHelper.Get(varXml, "ide", "indFinal", clsXmlHelper.enReturn.RawValue);
                varDocument.indDest = _clsHelper.Get(varXml, "ide", "idDest", clsXmlHelper.enReturn.RawValue);
                varDocument.CMunFatoGerICMS = _clsHelper.Get(varXml, "ide", "cMunFG", clsXmlHelper.enReturn.RawValue);
                varDocument.CMunFatoGerIBSCBS = _clsHelper.Get(varXml, "ide", "cMunFGIBS", clsXmlHelper.enReturn.RawValue);
                varDocument.TpNFDebito = _clsHelper.Get(varXml, "ide", "tpNFDebito", clsXmlHelper.enReturn.RawValue);
                varDocument.TpNFCredito = _clsHelper.Get(varXml, "ide", "tpNFCredito", clsXmlHelper.enReturn.RawValue);
                // The forecast delivery date is optional. It goes through the same date conversion
                // as the issue date.
                varDocument.DtPrevEntrega = _clsHelper.funcGetData(_clsHelper.Get(varXml, "ide", "dPrevEntrega", clsXmlHelper.enReturn.RawValue));
                // The government-purchase values are children of gCompraGov inside ide, and are
                // read through that nested path.
                varDocument.tpEnteGov = _clsHelper.GetChildren(varXml, "ide", "gCompraGov", "tpEnteGov", clsXmlHelper.enReturn.RawValue);
                varDocument.RedutorTaxaCompraGov = _clsHelper.funcGetValor(_clsHelper.GetChildren(varXml, "ide", "gCompraGov", "pRedutor", clsXmlHelper.enReturn.RawValue));
                varDocument.tpOperGov = _clsHelper.GetChildren(varXml, "ide", "gCompraGov", "tpOperGov", clsXmlHelper.enReturn.RawValue);

                // Pagamento: layout 3.10 keeps indPag in ide, 4.00 in detPag.
                varDocument.indPag = _clsHelper.Get(varXml, "ide", "indPag", clsXmlHelper.enReturn.RawValue);
                if (clsFunction.IsEmpty(varDocument.indPag))
                {
                    varDocument.indPag = _clsHelper.Get(varXml, "detPag", "indPag", clsXmlHelper.enReturn.RawValue);
                }
                varDocument.tPag = _clsHelper.Get(varXml, "detPag", "tPag", clsXmlHelper.enReturn.RawValue);
                varDocument.VPag = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "detPag", "vPag", clsXmlHelper.enReturn.RawValue));

                // Vencimento: first installment.
                varDocument.DVenc = _clsHelper.funcGetData(_clsHelper.Get(varXml, "dup", "dVenc", clsXmlHelper.enReturn.RawValue));

                // Totais
                varDocument.Valor = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "ICMSTot", "vNF", clsXmlHelper.enReturn.RawValue));
                // Every funcGetTotal call reads its tag inside ICMSTot only, so item values with
                // the same names (vBC, vICMS, vProd) are not taken.
                varDocument.BaseICMS = funcGetTotal(varXml, "vBC");
                varDocument.ValorICMS = funcGetTotal(varXml, "vICMS");
                varDocument.VlrICMSDeson = funcGetTotal(varXml, "vICMSDeson");
                varDocument.VlrBCST = funcGetTotal(varXml, "vBCST");
                varDocument.VlrTotST = funcGetTotal(varXml, "vST");
                varDocument.VlrTotProd = funcGetTotal(varXml, "vProd");
                varDocument.VlrTotFrete = funcGetTotal(varXml, "vFrete");
                varDocument.VlrTotSeg = funcGetTotal(varXml, "vSeg");
                varDocument.VlrTotDesc = funcGetTotal(varXml, "vDesc");
                varDocument.VlrTotII = funcGetTotal(varXml, "vII");
                varDocument.VlrTotIPI = funcGetTotal(varXml, "vIPI");
                varDocument.VlrTotIPIDevol = funcGetTotal(varXml, "vIPIDevol");
                varDocument.VlrTotPIS = funcGetTotal(varXml, "vPIS");
                varDocument.VlrTotCOFINS = funcGetTotal(varXml, "vCOFINS");
                varDocument.VlrTotOutro = funcGetTotal(varXml, "vOutro");
                varDocument.VlrTotTrib = funcGetTotal(varXml, "vTotTrib");
                varDocument.VlrTotFCP = funcGetTotal(varXml, "vFCP");
                varDocument.VlrTotFCPUFDest = funcGetTotal(varXml, "vFCPUFDest");
                varDocument.VlrTotFCPST = funcGetTotal(varXml, "vFCPST");
                varDocument.VlrTotFCPSTRet = funcGetTotal(varXml, "vFCPSTRet");
                varDocument.VlrTotICMSUFDest = funcGetTotal(varXml, "vICMSUFDest");
                varDocument.VlrTotICMSUFRemet = funcGetTotal(varXml, "vICMSUFRemet");

                // Totais IBS/CBS/IS (reforma tributária), read inside their total groups so that
                // the same tag names of the items are not taken.
                XmlDocument varXmlTot = funcGetNodeDoc(varXml, "IBSCBSTot");
                // varXmlTot holds only the IBSCBSTot group, or is an empty document when that
                // group is absent, and then these reads find no elements to match.
                varDocument.IBSCBSBase = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "IBSCBSTot", "vBCIBSCBS", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSUFValorDif = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBSUF", "vDif", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSUFValorDevTrib = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBSUF", "vDevTrib", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSUFValorTotal = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBSUF", "vIBSUF", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSMunValorDif = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBSMun", "vDif", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSMunValorDevTrib = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBSMun", "vDevTrib", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSMunTotValor = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBSMun", "vIBSMun", clsXmlHelper.enReturn.RawValue));
                // gIBS, gIBSUF and gIBSMun are separate groups inside IBSCBSTot, so the state,
                // municipal and overall IBS totals are kept apart.
                varDocument.IBSValorTotal = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBS", "vIBS", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSValorCredPres = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBS", "vCredPres", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSValorCredPresCondSus = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gIBS", "vCredPresCondSus", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSValorDif = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gCBS", "vDif", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSValorDevTrib = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gCBS", "vDevTrib", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSValorTotal = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gCBS", "vCBS", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSValorCredPres = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gCBS", "vCredPres", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSValorCredPresCondSus = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gCBS", "vCredPresCondSus", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSMonoValor = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gMono", "vIBSMono", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSMonoValor = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gMono", "vCBSMono", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSMonoValorSujeitoReten = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gMono", "vIBSMonoReten", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSMonoValorSujeitoReten = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gMono", "vCBSMonoReten", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSMonoValorRet = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gMono", "vIBSMonoRet", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSMonoValorRet = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gMono", "vCBSMonoRet", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSValorEstCred = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gEstornoCred", "vIBSEstCred", clsXmlHelper.enReturn.RawValue));
                varDocument.CBSValorEstCred = _clsHelper.funcGetValor(_clsHelper.Get(varXmlTot, "gEstornoCred", "vCBSEstCred", clsXmlHelper.enReturn.RawValue));
                // ISTot and vNFTot are outside IBSCBSTot, so these two reads go back to the whole
                // document.
                varDocument.ISValorTotal = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "ISTot", "vIS", clsXmlHelper.enReturn.RawValue));
                varDocument.IBSCBSISNFvTot = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "total", "vNFTot", clsXmlHelper.enReturn.RawValue));

                // Protocolo: without one, the authorization time is the issue time.
                varData = _clsHelper.Get(varXml, "infProt", "dhRecbto", clsXmlHelper.enReturn.RawValue);
                // Fallback order is protocol receipt, then dhEmi, then dEmi. Example: an unsent
                // XML with only dhEmi gets DtAut and HrAut equal to the issue date and time.
                if (clsFunction.IsEmpty(varData))
                {
                    varData = _clsHelper.Get(varXml, "ide", "dhEmi", clsXmlHelper.enReturn.RawValue);
                }
                if (clsFunction.IsEmpty(varData))
                {
                    varData = _clsHelper.Get(varXml, "ide", "dEmi", clsXmlHelper.enReturn.RawValue);
                }
                varDocument.DtAut = _clsHelper.funcGetData(varData);
                varDocument.HrAut = _clsHelper.funcGetHora(varData);
                // Without infProt, Protc, cStat and xMotivo stay empty here, and funcSetStatus
                // then fills the status.
                varDocument.Protc = _clsHelper.Get(varXml, "infProt", "nProt", clsXmlHelper.enReturn.RawValue);
                varDocument.cStat = _clsHelper.Get(varXml, "infProt", "cStat", clsXmlHelper.enReturn.RawValue);
                varDocument.xMotivo = _clsHelper.Get(varXml, "infProt", "xMotivo", clsXmlHelper.enReturn.RawValue);
                // Must run after cStat and xMotivo are read, because it fills only what is still
                // empty and derives Canceled from the final cStat.
                funcSetStatus(pOptions, varDocument);

                // "X" is the database marker for true, meaning the full XML is held for this key.
                varDocument.HasXml = "X";
                varDocument.DigVal = _clsHelper.Get(varXml, "infProt", "digVal", clsXmlHelper.enReturn.RawValue);
                // Without a protocol there is no digVal, so the DigestValue of the signature is
                // used. The empty parent lets the helper look for that tag wherever the signature
                // puts it.
                if (clsFunction.IsEmpty(varDocument.DigVal))
                {
                    varDocument.DigVal = _clsHelper.Get(varXml, "", "DigestValue", clsXmlHelper.enReturn.RawValue);
                }

                // NFC-e: token and hash of the QR code ("p=chave|versão|amb|...|idToken|hash", or
                // the cIdToken/cHashQRCode parameters of the first QR code version).
                funcSetQrCode(_clsHelper.Get(varXml, "infNFeSupl", "qrCode", clsXmlHelper.enReturn.RawValue), varDocument);

                // Transporte
                varDocument.ModFrete = _clsHelper.Get(varXml, "transp", "modFrete", clsXmlHelper.enReturn.RawValue);
                // The transporter's identifier follows the same CNPJ, CPF and foreign-id order as
                // the other parties.
                varDocument.TranspID = funcGetIdent(varXml, "transporta");
                varDocument.TranspNome = _clsHelper.Get(varXml, "transporta", "xNome", clsXmlHelper.enReturn.RawValue);
                varDocument.TranspIE = _clsHelper.Get(varXml, "transporta", "IE", clsXmlHelper.enReturn.RawValue);
                varDocument.TranspxMun = _clsHelper.Get(varXml, "transporta", "xMun", clsXmlHelper.enReturn.RawValue);
                varDocument.TranspUf = _clsHelper.Get(varXml, "transporta", "UF", clsXmlHelper.enReturn.RawValue);
                varDocument.TrnPlaca = _clsHelper.Get(varXml, "veicTransp", "placa", clsXmlHelper.enReturn.RawValue);
                varDocument.TrnUf = _clsHelper.Get(varXml, "veicTransp", "UF", clsXmlHelper.enReturn.RawValue);
                varDocument.TrnRntc = _clsHelper.Get(varXml, "veicTransp", "RNTC", clsXmlHelper.enReturn.RawValue);
                varDocument.VolQuant = _clsHelper.Get(varXml, "vol", "qVol", clsXmlHelper.enReturn.RawValue);
                varDocument.VolEspec = _clsHelper.Get(varXml, "vol", "esp", clsXmlHelper.enReturn.RawValue);
                varDocument.VolMarca = _clsHelper.Get(varXml, "vol", "marca", clsXmlHelper.enReturn.RawValue);
                varDocument.VolNumer = _clsHelper.Get(varXml, "vol", "nVol", clsXmlHelper.enReturn.RawValue);
                // Weights go through the value conversion. Quantity, kind, brand and numbering are
                // kept as raw text.
                varDocument.VolPesoL = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "vol", "pesoL", clsXmlHelper.enReturn.RawValue));
                varDocument.VolPesoB = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "vol", "pesoB", clsXmlHelper.enReturn.RawValue));

                // Compra
                varDocument.CompraNEmp = _clsHelper.Get(varXml, "compra", "xNEmp", clsXmlHelper.enReturn.RawValue);
                varDocument.CompraXPed = _clsHelper.Get(varXml, "compra", "xPed", clsXmlHelper.enReturn.RawValue);
                varDocument.CompraXCont = _clsHelper.Get(varXml, "compra", "xCont", clsXmlHelper.enReturn.RawValue);

                // Local de retirada e de entrega
                varDocument.RetiraID = funcGetIdent(varXml, "retirada");
                varDocument.RetiraNome = _clsHelper.Get(varXml, "retirada", "xNome", clsXmlHelper.enReturn.RawValue);
                varDocument.RetiraIE = _clsHelper.Get(varXml, "retirada", "IE", clsXmlHelper.enReturn.RawValue);
                varDocument.RetiracMun = _clsHelper.Get(varXml, "retirada", "cMun", clsXmlHelper.enReturn.RawValue);
                varDocument.RetiraxMun = _clsHelper.Get(varXml, "retirada", "xMun", clsXmlHelper.enReturn.RawValue);
                varDocument.RetiraUf = _clsHelper.Get(varXml, "retirada", "UF", clsXmlHelper.enReturn.RawValue);
                varDocument.EntregID = funcGetIdent(varXml, "entrega");
                varDocument.EntregNome = _clsHelper.Get(varXml, "entrega", "xNome", clsXmlHelper.enReturn.RawValue);
                varDocument.EntregIE = _clsHelper.Get(varXml, "entrega", "IE", clsXmlHelper.enReturn.RawValue);
                varDocument.EntregcMun = _clsHelper.Get(varXml, "entrega", "cMun", clsXmlHelper.enReturn.RawValue);
                varDocument.EntregxMun = _clsHelper.Get(varXml, "entrega", "xMun", clsXmlHelper.enReturn.RawValue);
                varDocument.EntregUf = _clsHelper.Get(varXml, "entrega", "UF", clsXmlHelper.enReturn.RawValue);

                // Referências: the first referenced NF-e on the header, every one as a link.
                List<string> varRefNFeList = funcGetRefNFeList(varXml);
                // FirstOrDefault gives null when the document references no NF-e, so RefNFe stays
                // null instead of empty.
                varDocument.RefNFe = varRefNFeList.FirstOrDefault();

                // Partners
                List<string> varAutXMLList = funcGetAutXmlList(varXml);
                // All six partner calls run before the branch check below, so they take place even
                // when the method later returns without a branch.
                Partner varPartnerEmite = await funcSavePartnerAsync(varXml, "emit", "enderEmit");
                Partner varPartnerDesti = await funcSavePartnerAsync(varXml, "dest", "enderDest");
                Partner varPartnerTrans = await funcSavePartnerAsync(varXml, "transporta", "");
                Partner varPartnerRetir = await funcSavePartnerAsync(varXml, "retirada", "");
                Partner varPartnerEntre = await funcSavePartnerAsync(varXml, "entrega", "");
                Partner varPartnerCertf = await funcSavePartnerAsync(varXml, "X509Data", "");

                // The emitter's municipality, state and district come from the Partner object
                // rather than straight from the XML, so they only appear when that call returned a
                // partner.
                if (varPartnerEmite != null)
                {
                    varDocument.EmitcMun = varPartnerEmite.CodMun;
                    varDocument.EmitxMun = varPartnerEmite.DesMun;
                    varDocument.EmitUf = varPartnerEmite.CodUf;
                    varDocument.EmitxBairro = varPartnerEmite.Bairro;
                }

                if (varPartnerDesti != null)
                {
                    varDocument.DestincMun = varPartnerDesti.CodMun;
                    varDocument.DestinxMun = varPartnerDesti.DesMun;
                    varDocument.DestinUf = varPartnerDesti.CodUf;
                    // The taker's place mirrors the recipient's, in the same way that the taker's
                    // identity was copied from dest above.
                    varDocument.TomacMun = varPartnerDesti.CodMun;
                    varDocument.TomaxMun = varPartnerDesti.DesMun;
                    varDocument.TomaUf = varPartnerDesti.CodUf;
                }

                if (varPartnerTrans != null)
                {
                    varDocument.TranspcMun = varPartnerTrans.CodMun;
                }

                // Branches: the identifier in the key, the authorised parties and every party of
                // the document. The certificate holder is linked afterwards but never makes a
                // branch receive the document.
                List<string> varPartIdentList = new List<string>();
                // Identifiers decide which branches receive the document. The Partner objects are
                // used to create branches and to link partners to the branches found.
                List<Partner> varPartObjctList = new List<Partner>();
                // The identifier taken from the access key goes first, so a branch can match even
                // when the matching party block is missing or its partner call returned null.
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                varPartIdentList.AddRange(varAutXMLList);
                // Only the five document parties are considered here. A null entry (a party absent
                // from the XML) is skipped, so neither list receives nulls.
                foreach (Partner varPartner in new Partner[] { varPartnerEmite, varPartnerDesti, varPartnerTrans, varPartnerRetir, varPartnerEntre })
                {
                    if (varPartner == null) { continue; }
                    varPartIdentList.Add(varPartner.ID);
                    varPartObjctList.Add(varPartner);
                }

                // A failure to create branches from partners is only recorded. Reading goes on,
                // and these messages stay in the result even when no branch is found afterwards.
                clsReturn varclsReturnPartner = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);
                if (varclsReturnPartner.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnPartner.Messages);
                }

                // The lookup also gets the branch chosen by the caller and the source, so the same
                // identifiers can lead to a different list depending on how the document arrived.
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList, pOptions.ParDFeSource);
                // No branch means no partner-branch links, no document links, no header texts and
                // no values. The caller sees the document as not linked.
                if (varclsFilialList == null) { return varclsReturnFunc; }
                if (varclsFilialList.Count == 0) { return varclsReturnFunc; }

                if (varPartnerCertf != null)
                {
                    varPartObjctList.Add(varPartnerCertf);
                }
                // Runs only after branches are known, because each partner is linked to the
                // branches found for this document.
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                // Each referenced key becomes its own link, while the header field kept only the
                // first one.
                foreach (string varRefKey in varRefNFeList)
                {
                    await funcSaveDocLinkAsync(varDocument.Chave, varRefKey);
                }

                // Textos do cabeçalho, only when there is any.
                DocHeadText varclsHeadText = new DocHeadText();
                varclsHeadText.Chave = varDocument.Chave;
                // Line breaks are removed from both texts before the emptiness check, so a text
                // made only of line breaks may count as empty.
                varclsHeadText.infAdFisco = clsFunction.funcClearBreakLine(_clsHelper.Get(varXml, "infAdic", "infAdFisco", clsXmlHelper.enReturn.RawValue));
                varclsHeadText.infCpl = clsFunction.funcClearBreakLine(_clsHelper.Get(varXml, "infAdic", "infCpl", clsXmlHelper.enReturn.RawValue));
                if (!clsFunction.IsEmpty(varclsHeadText.infAdFisco) || !clsFunction.IsEmpty(varclsHeadText.infCpl))
                {
                    await _clsDataDocHeadText.funcSaveAsync(varclsHeadText);
                }

                // Duplicatas
                List<DocDuplicate> varclsDuplicateList = new List<DocDuplicate>();
                // Every dup element in the document is visited in document order, and each becomes
                // one installment of this key.
                foreach (XmlNode varNodeDup in varXml.GetElementsByTagName("dup"))
                {
                    // Each installment is reloaded as a small document so that nDup, dVenc and
                    // vDup are read from that dup alone. A dup that fails to load is skipped and
                    // takes no number.
                    XmlDocument varXmlDup = funcGetNodeDoc(varNodeDup);
                    if (varXmlDup == null) { continue; }

                    DocDuplicate varDuplicate = new DocDuplicate();
                    varDuplicate.Chave = varDocument.Chave;
                    varDuplicate.nDup = _clsHelper.Get(varXmlDup, "dup", "nDup", clsXmlHelper.enReturn.RawValue);
                    varDuplicate.dVenc = _clsHelper.funcGetData(_clsHelper.Get(varXmlDup, "dup", "dVenc", clsXmlHelper.enReturn.RawValue));
                    varDuplicate.vDup = _clsHelper.funcGetValor(_clsHelper.Get(varXmlDup, "dup", "vDup", clsXmlHelper.enReturn.RawValue));
                    if (clsFunction.IsEmpty(varDuplicate.nDup))
                    {
                        // A missing number becomes the position in the list, padded to three
                        // digits. Example: a third installment without nDup, after two added,
                        // becomes "003".
                        varDuplicate.nDup = (varclsDuplicateList.Count + 1).ToString().PadLeft(3, '0');
                    }
                    varclsDuplicateList.Add(varDuplicate);
                }

                // The values are added only on this path, after the branches and links.
                // "ObjDuplicateList" may be an empty list when the NF-e has no installments.
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
                varclsReturnFunc.AddValue(new clsValue("ObjDuplicateList", varclsDuplicateList));
            }
            catch (Exception ex)
            {
                // Any exception, including the missing-key one thrown for admins, ends up as a
                // message here. Values added before the failure would stay, but all three are
                // added only at the very end.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Cabeçalho CF-e SAT

        /// <summary>
        /// Reads the CF-e SAT header. The CF-e has no protocol: its status is taken from the
        /// portal's list (ParStatList) when the key is there, otherwise it counts as authorized.
        /// Returns "Object" and "ObjFilialList", or neither when there is no key or branch.
        /// </summary>
        public async Task<clsReturn> funcReadCFeSatHeaderAsync(clsXmlObjOption pOptions)
        {
            // Follows the same steps as the NF-e header, with CF-e tag names and without protocol,
            // transport, delivery, reference or installment parts.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varXml = pOptions.ParXmlObject;
                Document varDocument = new Document();

                // The CF-e key is taken only from the infCFe Id attribute. Example: "CFe" followed
                // by 44 digits gives the 44 digits.
                varDocument.Chave = clsFunction.funcGetValue(_clsHelper.GetAtribute(varXml, "infCFe", "Id"), "").Replace("CFe", "");
                if (clsFunction.IsEmpty(varDocument.Chave))
                {
                    // As in the NF-e reader, an admin gets an exception turned into an error
                    // message, and anyone else gets an empty result.
                    if (clsFunction.IsAdmin)
                    {
                        throw new Exception("Falta a Chave de Acesso do Documento");
                    }
                    return varclsReturnFunc;
                }

                funcSetSource(pOptions, varDocument);

                varDocument.EmitID = funcGetIdent(varXml, "emit");
                varDocument.EmitNome = _clsHelper.Get(varXml, "emit", "xNome", clsXmlHelper.enReturn.RawValue);
                varDocument.EmitIE = _clsHelper.Get(varXml, "emit", "IE", clsXmlHelper.enReturn.RawValue);
                varDocument.EmitIM = _clsHelper.Get(varXml, "emit", "IM", clsXmlHelper.enReturn.RawValue);
                varDocument.DestinID = funcGetIdent(varXml, "dest");
                varDocument.DestinNome = _clsHelper.Get(varXml, "dest", "xNome", clsXmlHelper.enReturn.RawValue);
                // As in the NF-e, the taker is the recipient. Only the identifier and the name are
                // copied, because the CF-e dest block is read without an address.
                varDocument.TomaID = varDocument.DestinID;
                varDocument.TomaNome = varDocument.DestinNome;

                // The CF-e keeps the date (yyyyMMdd) and the time (HHmmss) apart.
                varDocument.DtEmi = _clsHelper.funcGetData(_clsHelper.Get(varXml, "ide", "dEmi", clsXmlHelper.enReturn.RawValue));
                // hEmi is a time without separators, so it goes through funcGetHoraFormat instead
                // of funcGetHora, which splits a combined date-time.
                varDocument.HrEmi = _clsHelper.funcGetHoraFormat(_clsHelper.Get(varXml, "ide", "hEmi", clsXmlHelper.enReturn.RawValue));
                // With no protocol, the authorisation date and time are the issue date and time.
                varDocument.DtAut = varDocument.DtEmi;
                varDocument.HrAut = varDocument.HrEmi;
                varDocument.Num = _clsHelper.Get(varXml, "ide", "nCFe", clsXmlHelper.enReturn.RawValue);
                // The series field holds the SAT equipment serial number, because the CF-e has no
                // document series.
                varDocument.Serie = _clsHelper.Get(varXml, "ide", "nserieSAT", clsXmlHelper.enReturn.RawValue);
                varDocument.cUF = _clsHelper.Get(varXml, "ide", "cUF", clsXmlHelper.enReturn.RawValue);
                varDocument.Ano = varDocument.DtEmi.Substring(2, 2);
                varDocument.Mes = varDocument.DtEmi.Substring(5, 2);
                varDocument.Model = _clsHelper.Get(varXml, "ide", "mod", clsXmlHelper.enReturn.RawValue);
                varDocument.Version = _clsHelper.GetAtribute(varXml, "infCFe", "versao");
                varDocument.TpAmb = _clsHelper.Get(varXml, "ide", "tpAmb", clsXmlHelper.enReturn.RawValue);
                // Every CF-e is stored with document type "1" (outgoing). The XML does not carry
                // tpNF.
                varDocument.TpDoc = "1";

                // The document value comes from total/vCFe, and the tax totals still come from
                // ICMSTot through funcGetTotal.
                varDocument.Valor = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "total", "vCFe", clsXmlHelper.enReturn.RawValue));
                varDocument.ValorICMS = funcGetTotal(varXml, "vICMS");
                varDocument.VlrTotProd = funcGetTotal(varXml, "vProd");
                varDocument.VlrTotDesc = funcGetTotal(varXml, "vDesc");
                varDocument.VlrTotPIS = funcGetTotal(varXml, "vPIS");
                varDocument.VlrTotCOFINS = funcGetTotal(varXml, "vCOFINS");
                varDocument.VlrTotOutro = funcGetTotal(varXml, "vOutro");
                // The approximate tax total of a CF-e sits in total/vCFeLei12741, not in
                // ICMSTot/vTotTrib.
                varDocument.VlrTotTrib = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "total", "vCFeLei12741", clsXmlHelper.enReturn.RawValue));
                // Payment method and amount are read from the MP group, which the CF-e uses in
                // place of detPag.
                varDocument.tPag = _clsHelper.Get(varXml, "MP", "cMP", clsXmlHelper.enReturn.RawValue);
                varDocument.VPag = _clsHelper.funcGetValor(_clsHelper.Get(varXml, "MP", "vMP", clsXmlHelper.enReturn.RawValue));

                clsDocStatOption varclsStat = null;
                // The status list is optional. A key found in it supplies cStat and xMotivo, and a
                // key not in it leaves both empty so that funcSetStatus treats it as authorised.
                if (pOptions.ParStatList != null)
                {
                    // The first entry with an equal key is used, so when a key appears twice in
                    // the list the later entry is ignored.
                    varclsStat = pOptions.ParStatList.FirstOrDefault(r => clsFunction.IsEqual(r.Chave, varDocument.Chave));
                }
                if (varclsStat != null)
                {
                    varDocument.cStat = varclsStat.cStat;
                    varDocument.xMotivo = varclsStat.xMotivo;
                }
                // funcSetStatus recomputes Canceled from cStat, so the portal's own mark has to be
                // applied after it or it would be overwritten.
                funcSetStatus(pOptions, varDocument);
                // A key the portal rejected keeps the portal's mark.
                if (varclsStat != null && !clsFunction.IsEmpty(varclsStat.Canceled))
                {
                    varDocument.Canceled = varclsStat.Canceled;
                }

                varDocument.HasXml = "X";
                // A CF-e has no protocol digest, so the signature's DigestValue is used directly.
                varDocument.DigVal = _clsHelper.Get(varXml, "", "DigestValue", clsXmlHelper.enReturn.RawValue);

                Partner varPartnerEmite = await funcSavePartnerAsync(varXml, "emit", "enderEmit");
                // The recipient's address is not read. A CF-e's dest may carry only an identifier
                // and a name.
                Partner varPartnerDesti = await funcSavePartnerAsync(varXml, "dest", "");
                Partner varPartnerCertf = await funcSavePartnerAsync(varXml, "X509Data", "");

                if (varPartnerEmite != null)
                {
                    varDocument.EmitcMun = varPartnerEmite.CodMun;
                    varDocument.EmitxMun = varPartnerEmite.DesMun;
                    varDocument.EmitUf = varPartnerEmite.CodUf;
                    varDocument.EmitxBairro = varPartnerEmite.Bairro;
                }

                // Unlike the NF-e, no authorised-party identifiers and no transport, pickup or
                // delivery parties take part in choosing branches.
                List<string> varPartIdentList = new List<string>();
                List<Partner> varPartObjctList = new List<Partner>();
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                foreach (Partner varPartner in new Partner[] { varPartnerEmite, varPartnerDesti })
                {
                    if (varPartner == null) { continue; }
                    varPartIdentList.Add(varPartner.ID);
                    varPartObjctList.Add(varPartner);
                }

                clsReturn varclsReturnPartner = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);
                if (varclsReturnPartner.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnPartner.Messages);
                }

                // Same lookup and same early returns as the NF-e. Without a branch, no partner
                // links or header text are saved.
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList, pOptions.ParDFeSource);
                if (varclsFilialList == null) { return varclsReturnFunc; }
                if (varclsFilialList.Count == 0) { return varclsReturnFunc; }

                // The certificate holder is added only after the branch lookup, so it is linked to
                // the branches found but takes no part in finding them.
                if (varPartnerCertf != null)
                {
                    varPartObjctList.Add(varPartnerCertf);
                }
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                DocHeadText varclsHeadText = new DocHeadText();
                varclsHeadText.Chave = varDocument.Chave;
                // Only infCpl is read. The text is saved only when it is not empty after its line
                // breaks are removed.
                varclsHeadText.infCpl = clsFunction.funcClearBreakLine(_clsHelper.Get(varXml, "infAdic", "infCpl", clsXmlHelper.enReturn.RawValue));
                if (!clsFunction.IsEmpty(varclsHeadText.infCpl))
                {
                    await _clsDataDocHeadText.funcSaveAsync(varclsHeadText);
                }

                // No "ObjDuplicateList" is returned, because CF-e installments are not read.
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Itens

        /// <summary>
        /// Reads every det element of an NF-e, NFC-e or CF-e into a DocItem of the header's key,
        /// numbered by its nItem attribute ("0001"). Each det is read on its own so that no value
        /// comes from another line. Returns the list under "Object".
        /// </summary>
        public clsReturn funcReadItens(Document pDocHeader, XmlDocument pXmlDoc)
        {
            // The item list is built up in memory and returned only when all det elements have
            // been read.
            clsReturn varclsReturnFunc = new clsReturn();
            List<DocItem> varDocItens = new List<DocItem>();

            try
            {
                // Every det element of the whole document is visited, in document order.
                foreach (XmlNode varNodeDet in pXmlDoc.GetElementsByTagName("det"))
                {
                    // A det that cannot be reloaded as its own document is skipped. Later lines
                    // without nItem are then numbered from the count of lines actually added.
                    XmlDocument varXml = funcGetNodeDoc(varNodeDet);
                    if (varXml == null) { continue; }

                    DocItem varItem = new DocItem();
                    varItem.Chave = pDocHeader.Chave;
                    // The line number comes from the det nItem attribute. A missing attribute is
                    // numbered by position.
                    varItem.nItem = clsFunction.funcGetValue(_clsHelper.GetAtribute(varXml, "det", "nItem"), "");
                    if (clsFunction.IsEmpty(varItem.nItem))
                    {
                        varItem.nItem = (varDocItens.Count + 1).ToString();
                    }
                    // Every number is padded to four digits, whether it came from the attribute or
                    // from the count. Example: "7" becomes "0007", and the 12th line without nItem
                    // becomes "0012".
                    varItem.nItem = varItem.nItem.PadLeft(4, '0');

                    // Produto
                    varItem.cProd = funcGet(varXml, "prod", "cProd");
                    varItem.cEAN = funcGet(varXml, "prod", "cEAN");
                    varItem.xProd = funcGet(varXml, "prod", "xProd");
                    varItem.NCM = funcGet(varXml, "prod", "NCM");
                    varItem.NVE = funcGet(varXml, "prod", "NVE");
                    varItem.EXTIPI = funcGet(varXml, "prod", "EXTIPI");
                    varItem.CEST = funcGet(varXml, "prod", "CEST");
                    varItem.cBenef = funcGet(varXml, "prod", "cBenef");
                    varItem.CFOP = funcGet(varXml, "prod", "CFOP");
                    varItem.uCom = funcGet(varXml, "prod", "uCom");
                    // Quantities and amounts go through the value conversion. Codes and
                    // descriptions stay as raw text.
                    varItem.qCom = funcGetValor(varXml, "prod", "qCom");
                    varItem.vUnCom = funcGetValor(varXml, "prod", "vUnCom");
                    varItem.vProd = funcGetValor(varXml, "prod", "vProd");
                    varItem.cEANTrib = funcGet(varXml, "prod", "cEANTrib");
                    varItem.uTrib = funcGet(varXml, "prod", "uTrib");
                    varItem.qTrib = funcGetValor(varXml, "prod", "qTrib");
                    varItem.vUnTrib = funcGetValor(varXml, "prod", "vUnTrib");
                    varItem.vFrete = funcGetValor(varXml, "prod", "vFrete");
                    varItem.vSeg = funcGetValor(varXml, "prod", "vSeg");
                    varItem.vDesc = funcGetValor(varXml, "prod", "vDesc");
                    varItem.vOutro = funcGetValor(varXml, "prod", "vOutro");
                    varItem.indTot = funcGet(varXml, "prod", "indTot");
                    varItem.nFCI = funcGet(varXml, "prod", "nFCI");
                    varItem.xPed = funcGet(varXml, "prod", "xPed");
                    varItem.nItemPed = funcGet(varXml, "prod", "nItemPed");
                    varItem.IndBemMovelUsado = funcGet(varXml, "prod", "indBemMovelUsado");
                    // The fuel product code sits in prod/comb. Lines without comb leave it empty.
                    varItem.cProdANP = funcGet(varXml, "comb", "cProdANP");
                    // Line breaks are removed from the line's additional text, as is done for the
                    // header texts.
                    varItem.infAdProd = clsFunction.funcClearBreakLine(funcGet(varXml, "det", "infAdProd"));
                    varItem.vTotTrib = funcGetValor(varXml, "imposto", "vTotTrib");
                    varItem.ValorTotItem = funcGetValor(varXml, "det", "vItem");
                    // The CF-e gives the line total in prod/vItem.
                    if (clsFunction.IsEmpty(varItem.ValorTotItem))
                    {
                        varItem.ValorTotItem = funcGetValor(varXml, "prod", "vItem");
                    }

                    // Each group reader works on the same single-line document and fills its own
                    // fields of the same DocItem. A group absent from the line leaves its fields
                    // at the converted empty value.
                    funcReadItemICMS(varXml, varItem);
                    funcReadItemTaxes(varXml, varItem);
                    funcReadItemVeic(varXml, varItem);
                    funcReadItemIBSCBS(varXml, varItem);

                    varDocItens.Add(varItem);
                }

                // Added only after the loop ends. An exception in any line stops the loop, and
                // then no "Object" is returned at all.
                varclsReturnFunc.AddValue(new clsValue("Object", varDocItens));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// ICMS: the group is the first element under ICMS (ICMS00, ICMS10, ..., ICMSSN102), whose
        /// name varies with the tax situation; the interstate sharing sits in ICMSUFDest.
        /// </summary>
        private void funcReadItemICMS(XmlDocument pXml, DocItem pItem)
        {
            string varGroup = string.Empty;
            // GetElementsByTagName matches the exact name, so "ICMS" does not pick up ICMSUFDest
            // or ICMS00 themselves.
            XmlNodeList varIcmsList = pXml.GetElementsByTagName("ICMS");
            if (varIcmsList.Count > 0)
            {
                // OfType<XmlElement> skips whitespace and text nodes, which the reloaded document
                // keeps. Example: <ICMS><ICMS00>…</ICMS00></ICMS> gives the group "ICMS00".
                XmlElement varFirst = varIcmsList[0].ChildNodes.OfType<XmlElement>().FirstOrDefault();
                if (varFirst != null) { varGroup = varFirst.Name; }
            }
            // A line without an ICMS group, or with an empty one, fills no ICMS field and skips
            // the ICMSUFDest block below as well.
            if (clsFunction.IsEmpty(varGroup)) { return; }

            pItem.ICMSOrig = funcGet(pXml, varGroup, "orig");
            // CF-e writes the origin as "Orig".
            if (clsFunction.IsEmpty(pItem.ICMSOrig)) { pItem.ICMSOrig = funcGet(pXml, varGroup, "Orig"); }
            // Only the fields that the group's layout carries are filled. For example, CST stays
            // empty in a Simples Nacional group that has CSOSN, and CSOSN stays empty in a normal
            // group.
            pItem.ICMSCdCst = funcGet(pXml, varGroup, "CST");
            pItem.ICMSCSOSN = funcGet(pXml, varGroup, "CSOSN");
            pItem.ICMSModBC = funcGet(pXml, varGroup, "modBC");
            pItem.ICMSRedBC = funcGetValor(pXml, varGroup, "pRedBC");
            pItem.ICMSBase = funcGetValor(pXml, varGroup, "vBC");
            pItem.ICMSTaxa = funcGetValor(pXml, varGroup, "pICMS");
            pItem.ICMSValor = funcGetValor(pXml, varGroup, "vICMS");
            pItem.ICMSDeson = funcGetValor(pXml, varGroup, "vICMSDeson");
            pItem.ICMSMotDes = funcGet(pXml, varGroup, "motDesICMS");
            pItem.ICMSFCPBase = funcGetValor(pXml, varGroup, "vBCFCP");
            pItem.ICMSFCPTaxa = funcGetValor(pXml, varGroup, "pFCP");
            pItem.ICMSFCPValor = funcGetValor(pXml, varGroup, "vFCP");
            pItem.ICMSSTMod = funcGet(pXml, varGroup, "modBCST");
            pItem.ICMSSTMva = funcGetValor(pXml, varGroup, "pMVAST");
            pItem.ICMSSTRedBase = funcGetValor(pXml, varGroup, "pRedBCST");
            pItem.ICMSSTBase = funcGetValor(pXml, varGroup, "vBCST");
            pItem.ICMSSTTaxa = funcGetValor(pXml, varGroup, "pICMSST");
            pItem.ICMSSTValor = funcGetValor(pXml, varGroup, "vICMSST");
            pItem.ICMSSTFCPBase = funcGetValor(pXml, varGroup, "vBCFCPST");
            pItem.ICMSSTFCPTaxa = funcGetValor(pXml, varGroup, "pFCPST");
            pItem.ICMSSTFCPValor = funcGetValor(pXml, varGroup, "vFCPST");
            pItem.ICMSCredSnTaxa = funcGetValor(pXml, varGroup, "pCredSN");
            pItem.ICMSCredSnValor = funcGetValor(pXml, varGroup, "vCredICMSSN");
            pItem.ICMSSTRetBase = funcGetValor(pXml, varGroup, "vBCSTRet");
            pItem.ICMSSTRetValor = funcGetValor(pXml, varGroup, "vICMSSTRet");
            pItem.ICMSSTRetTaxa = funcGetValor(pXml, varGroup, "pST");
            pItem.ICMSSTSubValor = funcGetValor(pXml, varGroup, "vICMSSubstituto");
            pItem.ICMSValorDif = funcGetValor(pXml, varGroup, "vICMSDif");
            pItem.ICMSTaxaDif = funcGetValor(pXml, varGroup, "pDif");
            pItem.ICMSValorOper = funcGetValor(pXml, varGroup, "vICMSOp");
            pItem.ICMSAliqAdRem = funcGetValor(pXml, varGroup, "adRemICMS");
            pItem.ICMSMonoRetBaseQtd = funcGetValor(pXml, varGroup, "qBCMonoRet");
            pItem.ICMSAdRemRetTaxa = funcGetValor(pXml, varGroup, "adRemICMSRet");
            pItem.ICMSMonoRetValor = funcGetValor(pXml, varGroup, "vICMSMonoRet");
            // gCred is read by its own name rather than under the situation group, so it is found
            // wherever it sits in the line.
            pItem.cCredPresumido = funcGet(pXml, "gCred", "cCredPresumido");
            pItem.pCredPresumido = funcGetValor(pXml, "gCred", "pCredPresumido");
            pItem.vCredPresumido = funcGetValor(pXml, "gCred", "vCredPresumido");

            // ICMSUFDest is a sibling of ICMS, not a situation group, so it is read by its fixed
            // name. It is only reached when an ICMS situation group was found.
            pItem.ICMSUFDestBase = funcGetValor(pXml, "ICMSUFDest", "vBCUFDest");
            pItem.ICMSUFDestTaxa = funcGetValor(pXml, "ICMSUFDest", "pICMSUFDest");
            pItem.ICMSUFIntrTaxa = funcGetValor(pXml, "ICMSUFDest", "pICMSInter");
            pItem.ICMSUFDestValor = funcGetValor(pXml, "ICMSUFDest", "vICMSUFDest");
            pItem.ICMSUFRemeValor = funcGetValor(pXml, "ICMSUFDest", "vICMSUFRemet");
            pItem.ICMSUFDestFCPBase = funcGetValor(pXml, "ICMSUFDest", "vBCFCPUFDest");
            pItem.ICMSUFDestFCPTaxa = funcGetValor(pXml, "ICMSUFDest", "pFCPUFDest");
            pItem.ICMSUFDestFCPValor = funcGetValor(pXml, "ICMSUFDest", "vFCPUFDest");
        }

        /// <summary>
        /// IPI, II, PIS, COFINS and ISSQN. PIS and COFINS groups are named by situation
        /// (PISAliq, PISOutr, ...), so they are read by grandparent.
        /// </summary>
        private void funcReadItemTaxes(XmlDocument pXml, DocItem pItem)
        {
            pItem.IPIcEnq = funcGet(pXml, "IPI", "cEnq");
            // The IPI CST sits either in IPITrib or in IPINT, so the nested path is tried for the
            // taxed group first and for the non-taxed group next.
            pItem.IPICdCst = _clsHelper.GetChildren(pXml, "IPI", "IPITrib", "CST", clsXmlHelper.enReturn.RawValue);
            if (clsFunction.IsEmpty(pItem.IPICdCst)) { pItem.IPICdCst = _clsHelper.GetChildren(pXml, "IPI", "IPINT", "CST", clsXmlHelper.enReturn.RawValue); }
            // Base, rate and amount exist only in IPITrib, so a non-taxed line leaves them empty.
            pItem.IPIBase = funcGetValor(pXml, "IPITrib", "vBC");
            pItem.IPITaxa = funcGetValor(pXml, "IPITrib", "pIPI");
            pItem.IPIValor = funcGetValor(pXml, "IPITrib", "vIPI");
            pItem.IPIDevol = funcGetValor(pXml, "IPI", "vIPIDevol");

            // Import tax values come from the fixed II group. Lines without an import leave them
            // empty.
            pItem.IIBase = funcGetValor(pXml, "II", "vBC");
            pItem.IIValor = funcGetValor(pXml, "II", "vII");
            pItem.IIDespAdu = funcGetValor(pXml, "II", "vDespAdu");
            pItem.IIIOF = funcGetValor(pXml, "II", "vIOF");

            // Example: a line with <PIS><PISAliq>…</PISAliq></PIS> reads CST, vBC, pPIS and vPIS
            // inside PISAliq. With no PIS group the name is empty, and funcGet returns empty
            // values.
            string varPisGroup = funcGetChildName(pXml, "PIS");
            pItem.PISCdCst = funcGet(pXml, varPisGroup, "CST");
            pItem.PISBase = funcGetValor(pXml, varPisGroup, "vBC");
            pItem.PISTaxa = funcGetValor(pXml, varPisGroup, "pPIS");
            pItem.PISValor = funcGetValor(pXml, varPisGroup, "vPIS");

            string varCofinsGroup = funcGetChildName(pXml, "COFINS");
            pItem.COFINSCdCst = funcGet(pXml, varCofinsGroup, "CST");
            pItem.COFINSBase = funcGetValor(pXml, varCofinsGroup, "vBC");
            pItem.COFINSTaxa = funcGetValor(pXml, varCofinsGroup, "pCOFINS");
            pItem.COFINSValor = funcGetValor(pXml, varCofinsGroup, "vCOFINS");

            // ISSQN uses vAliq for its rate. These fields are filled for service lines only.
            pItem.ISSQNCdSrv = funcGet(pXml, "ISSQN", "cListServ");
            pItem.ISSQNBase = funcGetValor(pXml, "ISSQN", "vBC");
            pItem.ISSQNTaxa = funcGetValor(pXml, "ISSQN", "vAliq");
            pItem.ISSQNValor = funcGetValor(pXml, "ISSQN", "vISSQN");
        }

        /// <summary>
        /// Vehicle data of a new-vehicle line (prod/veicProd).
        /// </summary>
        private void funcReadItemVeic(XmlDocument pXml, DocItem pItem)
        {
            // Lines that are not new vehicles return here, so none of the vehicle fields are
            // touched.
            if (pXml.GetElementsByTagName("veicProd").Count == 0) { return; }

            pItem.VeicProdTpOp = funcGet(pXml, "veicProd", "tpOp");
            pItem.VeicProdChassi = funcGet(pXml, "veicProd", "chassi");
            pItem.VeicProdCCor = funcGet(pXml, "veicProd", "cCor");
            pItem.VeicProdXCor = funcGet(pXml, "veicProd", "xCor");
            pItem.VeicProdPot = funcGet(pXml, "veicProd", "pot");
            pItem.VeicProdCilin = funcGet(pXml, "veicProd", "cilin");
            pItem.VeicProdPesoL = funcGet(pXml, "veicProd", "pesoL");
            pItem.VeicProdPesoB = funcGet(pXml, "veicProd", "pesoB");
            pItem.VeicProdNSerie = funcGet(pXml, "veicProd", "nSerie");
            pItem.VeicProdTpComb = funcGet(pXml, "veicProd", "tpComb");
            pItem.VeicProdNMotor = funcGet(pXml, "veicProd", "nMotor");
            pItem.VeicProdCMT = funcGet(pXml, "veicProd", "CMT");
            pItem.VeicProdDist = funcGet(pXml, "veicProd", "dist");
            pItem.VeicProdAnoMod = funcGet(pXml, "veicProd", "anoMod");
            pItem.VeicProdAnoFab = funcGet(pXml, "veicProd", "anoFab");
            pItem.VeicProdTpPint = funcGet(pXml, "veicProd", "tpPint");
            pItem.VeicProdTpVeic = funcGet(pXml, "veicProd", "tpVeic");
            pItem.VeicProdEspVeic = funcGet(pXml, "veicProd", "espVeic");
            pItem.VeicProdVIN = funcGet(pXml, "veicProd", "VIN");
            pItem.VeicProdCondVeic = funcGet(pXml, "veicProd", "condVeic");
            pItem.VeicProdCMod = funcGet(pXml, "veicProd", "cMod");
            pItem.VeicProdCCorDenatran = funcGet(pXml, "veicProd", "cCorDENATRAN");
            pItem.VeicProdLota = funcGet(pXml, "veicProd", "lota");
            pItem.VeicProdTpRest = funcGet(pXml, "veicProd", "tpRest");
        }

        /// <summary>
        /// IS, IBS and CBS of the line, with the same group reads as the CT-e item.
        /// </summary>
        private void funcReadItemIBSCBS(XmlDocument pXml, DocItem pItem)
        {
            // The IS (selective tax) values come from the line's IS group. Its CST and class tags
            // carry an "IS" suffix, unlike the IBSCBS ones.
            pItem.ISCdCst = funcGet(pXml, "IS", "CSTIS");
            pItem.ISClassTrib = funcGet(pXml, "IS", "cClassTribIS");
            pItem.ISBase = funcGetValor(pXml, "IS", "vBCIS");
            pItem.ISTaxa = funcGetValor(pXml, "IS", "pIS");
            pItem.ISTaxaEspec = funcGetValor(pXml, "IS", "pISEspec");
            pItem.ISuTrib = funcGet(pXml, "IS", "uTrib");
            pItem.ISqTrib = funcGetValor(pXml, "IS", "qTrib");
            pItem.ISValor = funcGetValor(pXml, "IS", "vIS");

            // CST, class and donation flag sit directly in IBSCBS. The amounts sit in the nested
            // gIBSCBS group.
            pItem.IBSCBSCdCst = funcGet(pXml, "IBSCBS", "CST");
            pItem.IBSCBSClassTrib = funcGet(pXml, "IBSCBS", "cClassTrib");
            pItem.IBSCBSindDoacao = funcGet(pXml, "IBSCBS", "indDoacao");
            pItem.IBSCBSBase = funcGetValor(pXml, "gIBSCBS", "vBC");

            pItem.IBSUFTaxa = funcGetValor(pXml, "gIBSUF", "pIBSUF");
            // gDif, gDevTrib and gRed occur under gIBSUF, gIBSMun and gCBS alike, so each read
            // names the parent group to keep the three apart.
            pItem.IBSUFTaxaDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSUF", "gDif", "pDif", clsXmlHelper.enReturn.RawValue));
            pItem.IBSUFValorDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSUF", "gDif", "vDif", clsXmlHelper.enReturn.RawValue));
            pItem.IBSUFValorDevTrib = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSUF", "gDevTrib", "vDevTrib", clsXmlHelper.enReturn.RawValue));
            pItem.IBSUFTaxaRed = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSUF", "gRed", "pRedAliq", clsXmlHelper.enReturn.RawValue));
            pItem.IBSUFTaxaEfet = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSUF", "gRed", "pAliqEfet", clsXmlHelper.enReturn.RawValue));
            pItem.IBSUFValor = funcGetValor(pXml, "gIBSUF", "vIBSUF");

            pItem.IBSMunTaxa = funcGetValor(pXml, "gIBSMun", "pIBSMun");
            pItem.IBSMunTaxaDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSMun", "gDif", "pDif", clsXmlHelper.enReturn.RawValue));
            pItem.IBSMunValorDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSMun", "gDif", "vDif", clsXmlHelper.enReturn.RawValue));
            pItem.IBSMunValorDevTrib = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSMun", "gDevTrib", "vDevTrib", clsXmlHelper.enReturn.RawValue));
            pItem.IBSMunTaxaRed = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSMun", "gRed", "pRedAliq", clsXmlHelper.enReturn.RawValue));
            pItem.IBSMunTaxaEfet = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gIBSMun", "gRed", "pAliqEfet", clsXmlHelper.enReturn.RawValue));
            pItem.IBSMunTotValor = funcGetValor(pXml, "gIBSMun", "vIBSMun");
            // The line's total IBS sits in gIBSCBS/vIBS, next to the state and municipal parts
            // that are read above.
            pItem.IBSValor = funcGetValor(pXml, "gIBSCBS", "vIBS");

            pItem.CBSTaxa = funcGetValor(pXml, "gCBS", "pCBS");
            pItem.CBSTaxaDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gCBS", "gDif", "pDif", clsXmlHelper.enReturn.RawValue));
            pItem.CBSValorDif = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gCBS", "gDif", "vDif", clsXmlHelper.enReturn.RawValue));
            pItem.CBSValorDevTrib = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gCBS", "gDevTrib", "vDevTrib", clsXmlHelper.enReturn.RawValue));
            pItem.CBSTaxaRed = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gCBS", "gRed", "pRedAliq", clsXmlHelper.enReturn.RawValue));
            pItem.CBSTaxaEfet = _clsHelper.funcGetValor(_clsHelper.GetChildren(pXml, "gCBS", "gRed", "pAliqEfet", clsXmlHelper.enReturn.RawValue));
            pItem.CBSValor = funcGetValor(pXml, "gCBS", "vCBS");

            // Regular-taxation values are kept separately from the main group, with their own CST
            // and class.
            pItem.IBSCBSTribRegCdCst = funcGet(pXml, "gTribRegular", "CSTReg");
            pItem.IBSCBSTribRegClassTrib = funcGet(pXml, "gTribRegular", "cClassTribReg");
            pItem.IBSTribRegTaxaUF = funcGetValor(pXml, "gTribRegular", "pAliqEfetRegIBSUF");
            pItem.IBSTribRegValorUF = funcGetValor(pXml, "gTribRegular", "vTribRegIBSUF");
            pItem.IBSTribRegTaxaMun = funcGetValor(pXml, "gTribRegular", "pAliqEfetRegIBSMun");
            pItem.IBSTribRegValorMun = funcGetValor(pXml, "gTribRegular", "vTribRegIBSMun");
            pItem.CBSTribRegTaxa = funcGetValor(pXml, "gTribRegular", "pAliqEfetRegCBS");
            pItem.CBSTribRegValor = funcGetValor(pXml, "gTribRegular", "vTribRegCBS");

            // Government-purchase rates and amounts come from gTribCompraGov and do not replace
            // the main IBS and CBS values.
            pItem.IBSTaxaCompUf = funcGetValor(pXml, "gTribCompraGov", "pAliqIBSUF");
            pItem.IBSValorCompUf = funcGetValor(pXml, "gTribCompraGov", "vTribIBSUF");
            pItem.IBSTaxaCompMun = funcGetValor(pXml, "gTribCompraGov", "pAliqIBSMun");
            pItem.IBSValorCompMun = funcGetValor(pXml, "gTribCompraGov", "vTribIBSMun");
            pItem.CBSTaxaCompraGov = funcGetValor(pXml, "gTribCompraGov", "pAliqCBS");
            pItem.CBSValorCompraGov = funcGetValor(pXml, "gTribCompraGov", "vTribCBS");

            // Credit reversal amounts at line level. The header reads the same tag names inside
            // IBSCBSTot.
            pItem.IBSValorCredEstornado = funcGetValor(pXml, "gEstornoCred", "vIBSEstCred");
            pItem.CBSValorCredEstornado = funcGetValor(pXml, "gEstornoCred", "vCBSEstCred");
        }

        #endregion

        #region Auxiliares

        /// <summary>
        /// Origin and load stamps; a document fetched from SEFAZ also gets its status stamp.
        /// </summary>
        private void funcSetSource(clsXmlObjOption pOptions, Document pDocument)
        {
            // NSU and source are copied as given. Documents that did not come from SEFAZ
            // distribution keep whatever the caller passed.
            pDocument.NSUGov = pOptions.ParNSUGov;
            pDocument.DFeSource = pOptions.ParDFeSource;
            // Load date and time use the same "yyyy.MM.dd" and "HH:mm:ss" forms as the other
            // stored dates.
            pDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
            pDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");

            // Only documents whose source is "SEFAZ" get the status stamp, since their status
            // comes from the authority at load time.
            if (clsFunction.IsEqual(clsFunction.funcGetValue(pOptions.ParDFeSource, ""), "SEFAZ", true))
            {
                pDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                pDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
            }
        }

        /// <summary>
        /// A missing status counts as authorized ("100"); ParSetCancel forces "101" before the
        /// canceled flag and the description are derived.
        /// </summary>
        private void funcSetStatus(clsXmlObjOption pOptions, Document pDocument)
        {
            // Example: an unsent NF-e or a CF-e missing from the portal list has no cStat and is
            // stored as "100".
            if (clsFunction.IsEmpty(pDocument.cStat))
            {
                pDocument.cStat = "100";
            }

            // The forced cancel also overrides a cStat read from the protocol or the portal list.
            if (pOptions.ParSetCancel) { pDocument.cStat = "101"; }

            // Canceled is always derived from the final cStat here. The CF-e reader replaces it
            // afterwards when the portal gave its own mark.
            pDocument.Canceled = _clsDFeCodes.GetCanceled(pDocument);

            // An xMotivo already read is kept, even when ParSetCancel changed cStat. Only an empty
            // one is filled from the status description.
            if (clsFunction.IsEmpty(pDocument.xMotivo))
            {
                pDocument.xMotivo = _clsDFeCodes.GetStatusDesc(pDocument);
            }
        }

        private void funcSetQrCode(string pQrCode, Document pDocument)
        {
            // A missing QR code becomes "", so both branches below work on a non-null string and
            // leave token and hash empty.
            pQrCode = clsFunction.funcGetValue(pQrCode, "");
            // Newer QR codes carry "p=" with fields split by "|". Older ones carry named URL
            // parameters.
            int varPos = pQrCode.IndexOf("p=", StringComparison.Ordinal);
            if (varPos >= 0)
            {
                // Example: "…?p=A|B|C|D|E&x=1" is cut at "&" and gives five parts, so IdToken is
                // "D" and HashQrCode is "E".
                string[] varParts = pQrCode.Substring(varPos + 2).Split('&')[0].Split('|');
                if (varParts.Length >= 5)
                {
                    // Token and hash are taken from the end, so a different number of leading
                    // fields does not shift them.
                    pDocument.IdToken = varParts[varParts.Length - 2];
                    pDocument.HashQrCode = varParts[varParts.Length - 1];
                }
                // A "p=" code with fewer than five parts sets neither field and does not fall back
                // to the named parameters.
                return;
            }

            // Without "p=", token and hash are read as URL parameters. A parameter that is absent
            // gives an empty value.
            pDocument.IdToken = funcGetQueryValue(pQrCode, "cIdToken");
            pDocument.HashQrCode = funcGetQueryValue(pQrCode, "cHashQRCode");
        }

        private string funcGetQueryValue(string pUrl, string pName)
        {
            // The name is matched without regard to case, and "=" is included in the search so
            // that the name alone does not match.
            int varPos = pUrl.IndexOf(pName + "=", StringComparison.OrdinalIgnoreCase);
            if (varPos < 0) { return string.Empty; }
            // Example: in "…&cIdToken=000001&cHashQRCode=AB12", cIdToken gives "000001", taking
            // the text up to the next "&" or to the end.
            return pUrl.Substring(varPos + pName.Length + 1).Split('&')[0];
        }

        /// <summary>
        /// CNPJ, else CPF, else foreign id of a party.
        /// </summary>
        private string funcGetIdent(XmlDocument pXml, string pTagPartner)
        {
            // The first identifier found wins. A party with none of the three gets an empty
            // identifier.
            string varIdent = _clsHelper.Get(pXml, pTagPartner, "CNPJ", clsXmlHelper.enReturn.RawValue);
            if (clsFunction.IsEmpty(varIdent)) { varIdent = _clsHelper.Get(pXml, pTagPartner, "CPF", clsXmlHelper.enReturn.RawValue); }
            if (clsFunction.IsEmpty(varIdent)) { varIdent = _clsHelper.Get(pXml, pTagPartner, "idEstrangeiro", clsXmlHelper.enReturn.RawValue); }
            return varIdent;
        }

        private string funcGetTotal(XmlDocument pXml, string pTag)
        {
            // Used by both header readers, so every value taken through it comes from inside
            // ICMSTot.
            return _clsHelper.funcGetValor(_clsHelper.Get(pXml, "ICMSTot", pTag, clsXmlHelper.enReturn.RawValue));
        }

        private string funcGet(XmlDocument pXml, string pParent, string pTag)
        {
            // An empty group name (no ICMS, PIS or COFINS child was found) returns empty without
            // calling Get. The header readers call Get with an empty parent on purpose for
            // DigestValue.
            if (clsFunction.IsEmpty(pParent)) { return string.Empty; }
            return _clsHelper.Get(pXml, pParent, pTag, clsXmlHelper.enReturn.RawValue);
        }

        private string funcGetValor(XmlDocument pXml, string pParent, string pTag)
        {
            // Runs the value conversion even when the tag is absent, so missing amounts come out
            // in the same form as empty ones.
            return _clsHelper.funcGetValor(funcGet(pXml, pParent, pTag));
        }

        /// <summary>
        /// Name of the first element under the first pTag element (the situation group).
        /// </summary>
        private string funcGetChildName(XmlDocument pXml, string pTag)
        {
            // Only the first pTag element is looked at. In an item document that is the line's own
            // group.
            XmlNodeList varList = pXml.GetElementsByTagName(pTag);
            if (varList.Count == 0) { return string.Empty; }
            // Whitespace nodes are skipped. An empty group gives an empty name.
            XmlElement varFirst = varList[0].ChildNodes.OfType<XmlElement>().FirstOrDefault();
            return varFirst == null ? string.Empty : varFirst.Name;
        }

        /// <summary>
        /// The first pTag element as a document of its own; an empty document when absent.
        /// </summary>
        private XmlDocument funcGetNodeDoc(XmlDocument pXml, string pTag)
        {
            // Returns an empty document instead of null, so reads on a missing group have no
            // elements to match and need no null check.
            XmlNodeList varList = pXml.GetElementsByTagName(pTag);
            if (varList.Count == 0) { return new XmlDocument(); }
            // A group that fails to reload also becomes an empty document.
            return funcGetNodeDoc(varList[0]) ?? new XmlDocument();
        }

        private XmlDocument funcGetNodeDoc(XmlNode pNode)
        {
            XmlDocument varXml = new XmlDocument();
            // Whitespace text nodes are kept in the reloaded document, which is why the child-name
            // lookups filter with OfType<XmlElement>.
            varXml.PreserveWhitespace = true;
            try
            {
                varXml.LoadXml(pNode.OuterXml);
            }
            catch
            {
                // null signals a node that did not load. The item and installment loops skip it,
                // and the tag overload swaps it for an empty document.
                return null;
            }
            return varXml;
        }

        #endregion
    }
}
