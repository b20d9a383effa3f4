using System;
using System.Collections.Generic;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Because there is no instance state, any instance gives the same answers, and one instance
    /// can be shared between callers.
    /// </summary>
    public class clsDFeCodes
    {
        /// <summary>
        /// Result type of funcCheckXMLType. Values are grouped per document family: DOCUMENT is the
        /// fiscal document itself, EVENT an event on it, RSEVT an event summary, INUT a
        /// number-voiding request or reply, BATCH a sending envelope, and DFE_ITEM a document
        /// summary taken from a distribution response.
        /// </summary>
        public enum enTypeXML
        {
            /// <summary>
            /// Returned when the XML is a whole distribution response, before any check of the
            /// documents it may hold.
            /// </summary>
            DFE_LIST,
            NFSE_LIST,
            NFE_DFE_ITEM, NFE_DOCUMENT, NFE_EVENT, NFE_RSEVT, NFE_INUT, NFE_BATCH,
            NFCE_DFE_ITEM, NFCE_DOCUMENT, NFCE_EVENT, NFCE_RSEVT, NFCE_INUT, NFCE_BATCH,
            CTE_DOCUMENT, CTE_EVENT, CTE_RSEVT, CTE_INUT, CTE_BATCH,
            MDFE_DOCUMENT, MDFE_EVENT, MDFE_RSEVT, MDFE_INUT, MDFE_BATCH,
            CFESAT_DOCUMENT, CFESAT_EVENT, CFESAT_RSEVT, CFESAT_INUT, CFESAT_BATCH,
            NFSE_DOCUMENT, NFSE_EVENT, NFSE_RSEVT, NFSE_INUT,
            /// <summary>
            /// Fallback when no rule matches, when the input is null or empty, or when a non-admin
            /// run hits an exception while classifying.
            /// </summary>
            NOT_IDENT
        }

        /// <summary>
        /// Adds up per-type object counts from the name/value pairs in pclsReturn.Values. Each pair
        /// whose Name exactly equals one of the 25 known counter names adds Convert.ToInt64(Value)
        /// to the property of the same name. Names that match nothing are skipped. Repeated names
        /// add up: entries ("NFeDocInb","3") and ("NFeDocInb","4") leave NFeDocInb at 7. After the
        /// loop, TotalObjects is set to the sum of all 25 counters.
        /// </summary>
        public clsDFeObjects funcGetDFeObjects(clsReturn pclsReturn)
        {
            clsDFeObjects varRetorno = new clsDFeObjects();

            // A null argument returns the newly built object untouched, with no counter added and
            // TotalObjects not assigned by this method.
            if (pclsReturn == null) { return varRetorno; }

            foreach (clsValue objValue in pclsReturn.Values)
            {
                // Name comparison uses string.Equals, so it is ordinal and case-sensitive:
                // "nfedocinb" is ignored. A Name of null throws NullReferenceException here.
                // Convert.ToInt64 throws FormatException for a non-numeric string.
                if (objValue.Name.Equals("NFeDocInb")) { varRetorno.NFeDocInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFeEventInb")) { varRetorno.NFeEventInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFeDocOut")) { varRetorno.NFeDocOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFeEventOut")) { varRetorno.NFeEventOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFCeDocInb")) { varRetorno.NFCeDocInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFCeEventInb")) { varRetorno.NFCeEventInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFCeDocOut")) { varRetorno.NFCeDocOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFCeEventOut")) { varRetorno.NFCeEventOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CTeDocOut")) { varRetorno.CTeDocOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CTeDocToma")) { varRetorno.CTeDocToma += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CTeDocOther")) { varRetorno.CTeDocOther += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CTeEventOut")) { varRetorno.CTeEventOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CTeEventInb")) { varRetorno.CTeEventInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("MDFeDocOut")) { varRetorno.MDFeDocOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("MDFeDocInb")) { varRetorno.MDFeDocInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("MDFeEventOut")) { varRetorno.MDFeEventOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("MDFeEventInb")) { varRetorno.MDFeEventInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CFeSatDocOut")) { varRetorno.CFeSatDocOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CFeSatDocInb")) { varRetorno.CFeSatDocInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CFeSatEventOut")) { varRetorno.CFeSatEventOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("CFeSatEventInb")) { varRetorno.CFeSatEventInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFSeDocOut")) { varRetorno.NFSeDocOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFSeDocInb")) { varRetorno.NFSeDocInb += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFSeEventOut")) { varRetorno.NFSeEventOut += Convert.ToInt64(objValue.Value); }
                else if (objValue.Name.Equals("NFSeEventInb")) { varRetorno.NFSeEventInb += Convert.ToInt64(objValue.Value); }
            }

            // soma de todos os objetos
            varRetorno.TotalObjects =
                varRetorno.NFeDocInb +
                varRetorno.NFeDocOut +
                varRetorno.NFeEventOut +
                varRetorno.NFeEventInb +
                varRetorno.CTeDocOut +
                varRetorno.CTeDocToma +
                varRetorno.CTeDocOther +
                varRetorno.CTeEventOut +
                varRetorno.CTeEventInb +
                varRetorno.MDFeDocInb +
                varRetorno.MDFeDocOut +
                varRetorno.MDFeEventOut +
                varRetorno.MDFeEventInb +
                varRetorno.NFCeDocInb +
                varRetorno.NFCeDocOut +
                varRetorno.NFCeEventOut +
                varRetorno.NFCeEventInb +
                varRetorno.CFeSatDocInb +
                varRetorno.CFeSatDocOut +
                varRetorno.CFeSatEventOut +
                varRetorno.CFeSatEventInb +
                varRetorno.NFSeDocInb +
                varRetorno.NFSeDocOut +
                varRetorno.NFSeEventOut +
                varRetorno.NFSeEventInb;

            // TotalObjects is assigned, not added to, so it holds exactly the sum of the 25
            // counters. Example: NFeDocInb 7, CTeDocOut 2 and NFSeEventInb 1, with every other
            // counter zero, give TotalObjects 10.
            return varRetorno;
        }

        /// <summary>
        /// Parameterless constructor; there is nothing to set up.
        /// </summary>
        public clsDFeCodes() { }

        /// <summary>
        /// Convenience overload that reads Model, cStat and xMotivo from the document. pclsDoc must
        /// not be null, because its members are read directly.
        /// </summary>
        public string GetStatusDesc(Document pclsDoc)
        {
            return GetStatusDesc(pclsDoc.Model, pclsDoc.cStat, pclsDoc.xMotivo);
        }

        /// <summary>
        /// "1" maps to "Produção" and "2" to "Homologação". Any other input, including an empty
        /// one, also yields "Produção", so callers cannot tell an unknown code from production by
        /// the text alone.
        /// </summary>
        public string GetTpAmbDesc(string pTpAmb)
        {
            if (clsFunction.IsEqual(pTpAmb, "1")) return "Produção";
            if (clsFunction.IsEqual(pTpAmb, "2")) return "Homologação";
            return "Produção";
        }

        /// <summary>
        /// Finds the display text for a status. An empty status counts as "100". A non-empty
        /// pMotivo is returned as is, ahead of any code lookup. Otherwise the code and the model
        /// pick a fixed phrase. Example: model NFC-e, status "", motivo "" gives "Autorizado o Uso
        /// da NFC-e". Status "204" with an empty motivo gives an empty string.
        /// </summary>
        public string GetStatusDesc(string pModel, string pStatus, string pMotivo)
        {
            // Defaulting here means a document with no status code is described as authorized, and
            // GetCanceled relies on the same default.
            if (clsFunction.IsEmpty(pStatus)) pStatus = "100";

            // The reason text from the document always wins, so "100" with motivo "Autorizado o
            // uso" returns that exact text and not the built-in phrase.
            if (!clsFunction.IsEmpty(pMotivo)) return pMotivo;

            // The model predicates are tried in order (NF-e, NFC-e, CT-e, MDF-e, CF-e, NFS-e) and
            // the first that holds decides. If none holds, as with an empty model, the result is
            // an empty string.
            if (pStatus.Equals("100"))
            {
                if (clsFunction.funcIsNFe(pModel)) return "Autorizado o Uso da NF-e";
                if (clsFunction.funcIsNFCe(pModel)) return "Autorizado o Uso da NFC-e";
                if (clsFunction.funcIsCTe(pModel)) return "Autorizado o Uso do CT-e";
                if (clsFunction.funcIsMDFe(pModel)) return "Autorizado o Uso do MDF-e";
                if (clsFunction.funcIsCFeSat(pModel)) return "Autorizado o Uso do CF-e";
                if (clsFunction.funcIsNFSe(pModel)) return "NFS-e Gerada";

                // An unrecognised model gives an empty string, not a generic authorization text.
                return string.Empty;
            }

            // Same model order as for "100". NFS-e reuses "101" for a substitution note, not for a
            // cancellation.
            if (pStatus.Equals("101"))
            {
                if (clsFunction.funcIsNFe(pModel)) return "Cancelamento de NF-e homologado";
                if (clsFunction.funcIsNFCe(pModel)) return "Cancelamento de NFC-e homologado";
                if (clsFunction.funcIsCTe(pModel)) return "Cancelamento de CT-e homologado";
                if (clsFunction.funcIsMDFe(pModel)) return "Cancelamento de MDF-e homologado";
                if (clsFunction.funcIsCFeSat(pModel)) return "Cancelamento de CF-e homologado";
                if (clsFunction.funcIsNFSe(pModel)) return "NFS-e de Substituição Gerada";
                    
                return string.Empty;
            }

            // Only NFS-e gets its own text for "102". Every other model, including an empty or
            // unknown one, gets the number-voiding text.
            if (pStatus.Equals("102"))
            {
                if (clsFunction.funcIsNFSe(pModel)) return "NFS-e de Decisão Judicial";
                else return "Inutilização de número homologado";
            }

            // "103" has text only for NFS-e; for every other model it yields an empty string.
            if (pStatus.Equals("103"))
            {
                if (clsFunction.funcIsNFSe(pModel))return "NFS-e Avulsa";
                return string.Empty;
            }

            // These four codes give the same denial text whatever the model is.
            if (pStatus.Equals("110")) return "Uso Denegado";
            if (pStatus.Equals("301")) return "Uso Denegado";
            if (pStatus.Equals("302")) return "Uso Denegado";
            if (pStatus.Equals("303")) return "Uso Denegado";

            // Any status not listed above gives an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Overload that reads Model, cStat and xMotivo from the document; pclsDoc must not be
        /// null.
        /// </summary>
        public string GetCanceled(Document pclsDoc)
        {
            return GetCanceled(pclsDoc.Model, pclsDoc.cStat, pclsDoc.xMotivo);
        }

        /// <summary>
        /// Builds a one-letter state flag: empty for authorized, "X" cancelled, "I" voided, "D"
        /// denied, "R" rejected. Known status codes decide first. Only an unlisted status falls
        /// through to a keyword search in the lowercased reason. Example: status "204" with
        /// "Rejeição: duplicidade" gives "R". Status "135" with "Evento registrado" gives an empty
        /// string.
        /// </summary>
        public string GetCanceled(string pModel, string pStatus, string pMotivo)
        {
            string varRetorno = string.Empty;
            // Each argument goes through funcGetValue with an empty default before string members
            // such as ToLower and Equals are called on it.
            pModel = clsFunction.funcGetValue(pModel, "");
            pStatus = clsFunction.funcGetValue(pStatus, "");
            pMotivo = clsFunction.funcGetValue(pMotivo, "");

            // Same default as GetStatusDesc: no status is read as "100", which maps to an empty
            // flag.
            if (clsFunction.IsEmpty(pStatus)) { pStatus = "100"; }
            // The reason is generated only when none was given. It changes the outcome only for
            // codes the status chain below does not list, such as "103". For "103" with an NFS-e
            // model the generated text is "NFS-e Avulsa", which holds no keyword, so the flag
            // stays empty.
            if (clsFunction.IsEmpty(pMotivo)) { pMotivo = this.GetStatusDesc(pModel, pStatus, pMotivo); }

            // Lowercasing lets "Cancelamento" match "cancela" and "Rejeição" match "rejei". The
            // keywords are plain ASCII prefixes, so accents later in the word do not matter.
            pMotivo = pMotivo.ToLower();

            // Order matters. A reason holding both words, such as "rejeição: cancelamento
            // pendente", yields "X" because "cancela" is tested before "rejei".
            if (pStatus.Equals("100")) { varRetorno = string.Empty; }
            else if (pStatus.Equals("101")) { varRetorno = "X"; }
            else if (pStatus.Equals("102")) { varRetorno = "I"; }
            else if (pStatus.Equals("110")) { varRetorno = "D"; }
            else if (pStatus.Equals("301")) { varRetorno = "D"; }
            else if (pStatus.Equals("302")) { varRetorno = "D"; }
            else if (pStatus.Equals("303")) { varRetorno = "D"; }
            else if (pMotivo.Contains("cancela")) { varRetorno = "X"; }
            else if (pMotivo.Contains("inuti")) { varRetorno = "I"; }
            else if (pMotivo.Contains("denega")) { varRetorno = "D"; }
            else if (pMotivo.Contains("rejei")) { varRetorno = "R"; }
            else { varRetorno = string.Empty; }

            // Never null: every branch assigns either a letter or string.Empty.
            return varRetorno;
        }

        /// <summary>
        /// Turns the document's CdCstICMS into a tax-situation phrase. A null document or an
        /// unlisted code gives an empty string. Code "90" is split further using two other fields
        /// of the same document.
        /// </summary>
        public string funcGetCteIcmsStDesc(Document pclsDoc)
        {
            string varRetorn = string.Empty;
            if (pclsDoc == null) { return string.Empty; }

            // The matching uses clsFunction.IsEqual, not string.Equals as most other lookups here
            // do.
            if (clsFunction.IsEqual(pclsDoc.CdCstICMS, "00")) { varRetorn = "Tributação normal ICMS"; }
            else if (clsFunction.IsEqual(pclsDoc.CdCstICMS, "20")) { varRetorn = "Tributação com BC reduzida do ICMS"; }
            else if (clsFunction.IsEqual(pclsDoc.CdCstICMS, "40")) { varRetorn = "ICMS isenção"; }
            else if (clsFunction.IsEqual(pclsDoc.CdCstICMS, "41")) { varRetorn = "ICMS não tributada"; }
            else if (clsFunction.IsEqual(pclsDoc.CdCstICMS, "51")) { varRetorn = "ICMS diferido"; }
            else if (clsFunction.IsEqual(pclsDoc.CdCstICMS, "60")) { varRetorn = "ICMS cobrado por substituição tributária"; }
            else if (clsFunction.IsEqual(pclsDoc.CdCstICMS, "90"))
            {
                // For "90", a non-empty IndSimplesNac takes precedence over ValorICMSOutraUF, and
                // with both empty the text is "Outros". Example: IndSimplesNac "1" with
                // ValorICMSOutraUF "12.50" still gives "ICMS Simples Nacional".
                if (!clsFunction.IsEmpty(pclsDoc.IndSimplesNac)) { varRetorn = "ICMS Simples Nacional"; }
                else if (!clsFunction.IsEmpty(pclsDoc.ValorICMSOutraUF)) { varRetorn = "90 - ICMS Outra UF"; }
                else { varRetorn = "Outros"; }
            }

            return varRetorn;
        }

        /// <summary>
        /// Merges a status code with the flag letter from GetCanceled into one word. The flag is
        /// checked first, then a fixed set of status codes, and anything left over reads
        /// "Autorizado". Example: status "100" with flag "X" gives "Cancelado". Status "204" with
        /// an empty flag gives "Autorizado".
        /// </summary>
        public string GetStatusResume(string pStatus, string pCanceled)
        {
            // Both inputs go through funcGetValue with an empty default so that Equals can be
            // called on pStatus.
            pStatus = clsFunction.funcGetValue(pStatus, "");
            pCanceled = clsFunction.funcGetValue(pCanceled, "");

            string varRetorno = string.Empty;

            // The letters match the output of GetCanceled, so the two are meant to be used in that
            // order: GetCanceled first, then this method with its result.
            if (clsFunction.IsEqual(pCanceled, "X")) { varRetorno = "Cancelado"; }
            else if (clsFunction.IsEqual(pCanceled, "I")) { varRetorno = "Inutilizado"; }
            else if (clsFunction.IsEqual(pCanceled, "D")) { varRetorno = "Denegado"; }
            else if (clsFunction.IsEqual(pCanceled, "R")) { varRetorno = "Rejeitado"; }
            else if (pStatus.Equals("100")) { varRetorno = "Autorizado"; }
            else if (pStatus.Equals("101")) { varRetorno = "Cancelado"; }
            else if (pStatus.Equals("102")) { varRetorno = "Inutilizado"; }
            else if (pStatus.Equals("110")) { varRetorno = "Denegado"; }
            else if (pStatus.Equals("301")) { varRetorno = "Denegado"; }
            else if (pStatus.Equals("302")) { varRetorno = "Denegado"; }
            else if (clsFunction.IsEmpty(varRetorno)) { varRetorno = "Autorizado"; }

            // Every path assigns a word, so the result is never empty.
            return varRetorno;
        }

        /// <summary>
        /// True for "101", "110", "301" and "302" only. Every other value, including empty, is
        /// false.
        /// </summary>
        public bool IsStatusCancel(string pStatus)
        {
            pStatus = clsFunction.funcGetValue(pStatus, "");
            if (pStatus.Equals("101")) return true;
            if (pStatus.Equals("110")) return true;
            if (pStatus.Equals("301")) return true;
            if (pStatus.Equals("302")) return true;
            return false;
        }

        /// <summary>
        /// Maps "1", "2" and "3" to export-registration change reasons; an empty or other code
        /// gives an empty string.
        /// </summary>
        public string GetMotAltAverb(string pMotCode)
        {
            if (clsFunction.IsEmpty(pMotCode)) return string.Empty;
            if (pMotCode.Equals("1")) return "Exportação Averbada";
            if (pMotCode.Equals("2")) return "Diminuição da Quantidade Averbada";
            if (pMotCode.Equals("3")) return "Cancelamento da Exportação";
            return string.Empty;
        }

        /// <summary>
        /// "C" and "P" are matched through IsEqual with a trailing true argument. Any value not
        /// matched as C or P, whatever the "S" check decides, yields "Sem registro de averbação".
        /// </summary>
        public string GetStatAverb(string pAverbStat)
        {
            if (clsFunction.IsEqual(pAverbStat, "C", true)) return "Completamente averbada";
            if (clsFunction.IsEqual(pAverbStat, "P", true)) return "Parcialmente Averbada";
            if (clsFunction.IsEqual(pAverbStat, "S", "", true)) return "Sem registro de averbação";
            return "Sem registro de averbação";
        }

        /// <summary>
        /// Builds a new list on each call, so callers may change it freely. It holds twelve
        /// entries, with the event code in Value and its label in Name. Labels match GetEventDesc
        /// for the same codes, except that 949494 and 747474 have no entry in GetEventDesc.
        /// </summary>
        public List<clsObjectType> funcGetManEvtList()
        {
            List<clsObjectType> oEvtList = new List<clsObjectType>();
            // Entry order is kept as added, so lists bound to the UI show the CT-e codes first,
            // then NF-e, then the pseudo codes, then NFS-e.
            oEvtList.Add(new clsObjectType() { Value = "610110", Name = "Prestação do Serviço em Desacordo" });
            oEvtList.Add(new clsObjectType() { Value = "610111", Name = "Cancelamento Prestação do Serviço em Desacordo" });
            oEvtList.Add(new clsObjectType() { Value = "210220", Name = "Operação desconhecida" });
            oEvtList.Add(new clsObjectType() { Value = "210240", Name = "Operação não realizada" });
            oEvtList.Add(new clsObjectType() { Value = "210210", Name = "Ciência da operação" });
            oEvtList.Add(new clsObjectType() { Value = "210200", Name = "Confirmação da operação" });
            oEvtList.Add(new clsObjectType() { Value = "959595", Name = "Download de XML com Manifestação" });
            oEvtList.Add(new clsObjectType() { Value = "757575", Name = "Download de XML sem Manifestação" });
            oEvtList.Add(new clsObjectType() { Value = "949494", Name = "Consulta Simples" });
            oEvtList.Add(new clsObjectType() { Value = "747474", Name = "Consulta Completa" });
            oEvtList.Add(new clsObjectType() { Value = "203202", Name = "Confirmação do Tomador" });
            oEvtList.Add(new clsObjectType() { Value = "203206", Name = "Rejeição do Tomador" });

            return oEvtList;
        }


        /// <summary>
        /// Returns the label for an event code. Most codes give a fixed text whatever the model is.
        /// Only "110111" and "757575" look at the model. An empty or unknown code gives an empty
        /// string.
        /// </summary>
        public string GetEventDesc(string pModel, string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return string.Empty;

            // NFe / NFCe / CTe / CFe
            if (pEvent.Equals("110111"))
            {
                // Only the cancellation code needs a model. With an empty model, or a model that
                // is not NF-e, NFC-e, CT-e or CF-e, it gives an empty string.
                if (clsFunction.IsEmpty(pModel)) return string.Empty;
                if (clsFunction.funcIsNFe(pModel)) return "Cancelamento de NF-e homologado";
                if (clsFunction.funcIsNFCe(pModel)) return "Cancelamento de NFC-e homologado";
                if (clsFunction.funcIsCTe(pModel)) return "Cancelamento de CT-e homologado";
                if (clsFunction.funcIsCFeSat(pModel)) return "Cancelamento de CF-e homologado";
                return string.Empty;
            }
            // CTe
            if (pEvent.Equals("610110")) return "Prestação do Serviço em Desacordo";
            if (pEvent.Equals("610111")) return "Cancelamento Prestação do Serviço em Desacordo";
            // NFe
            if (pEvent.Equals("210220")) return "Operação desconhecida";
            if (pEvent.Equals("210240")) return "Operação não realizada";
            if (pEvent.Equals("210210")) return "Ciência da operação";
            if (pEvent.Equals("210200")) return "Confirmação da operação";
            // NFe / CTe / MDFe / NFSe
            if (pEvent.Equals("959595")) return "Download de XML com Manifestação";
            if (pEvent.Equals("858585")) return "Download de XML via [Código de Segurança]";
            // With an NF-e model the label says the download had no manifestation. Any other
            // model, including empty, gets the plain "Download de XML".
            if (pEvent.Equals("757575"))
            {
                if (clsFunction.funcIsNFe(pModel)) { return "Download de XML sem Manifestação"; }
                else { return "Download de XML"; }
            }
            // Also accepts the literal word "Download" as an event value, giving the plain
            // download label.
            if (pEvent.Equals("Download")) { return "Download de XML"; }
            // NFSe
            if (pEvent.Equals("101101")) return "Evento de cancelamento";
            if (pEvent.Equals("105102")) return "Evento de cancelamento por substituição";
            if (pEvent.Equals("101103")) return "Solicitação de Análise Fiscal para Cancelamento de NFS-e";
            if (pEvent.Equals("105104")) return "Cancelamento de NFS-e Deferido por Análise Fiscal";
            if (pEvent.Equals("105105")) return "Cancelamento de NFS-e Indeferido por Análise Fiscal";
            if (pEvent.Equals("202201")) return "Confirmação do Prestador";
            if (pEvent.Equals("203202")) return "Confirmação do Tomador";
            if (pEvent.Equals("204203")) return "Confirmação do Intermediário";
            if (pEvent.Equals("205204")) return "Confirmação Tácita";
            if (pEvent.Equals("202205")) return "Rejeição do Prestador";
            if (pEvent.Equals("203206")) return "Rejeição do Tomador";
            if (pEvent.Equals("204207")) return "Rejeição do Intermediário";
            if (pEvent.Equals("205208")) return "Anulação da Rejeição";
            if (pEvent.Equals("305101")) return "Cancelamento de NFS-e por Ofício";
            if (pEvent.Equals("305102")) return "Bloqueio de NFS-e por Ofício";
            if (pEvent.Equals("305103")) return "Desbloqueio de NFS-e por Ofício";
            return string.Empty;
        }

        /// <summary>
        /// Labels the document type field per model. Both arguments are required. The same code
        /// means different things by model: "0" is "Entrada" for NF-e and "CT-e Normal" for CT-e. A
        /// recognised model with an unlisted code falls out of its branch and returns an empty
        /// string.
        /// </summary>
        public string funcGetTipoDoc(string pModel, string pTpDoc)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pTpDoc)) { return string.Empty; }

            // The branches are exclusive and checked in the same NF-e, NFC-e, CT-e, MDF-e, CF-e,
            // NFS-e order as elsewhere, so the first predicate that holds decides.
            if (clsFunction.funcIsNFe(pModel))
            {
                if (pTpDoc.Equals("0")) return "Entrada";
                if (pTpDoc.Equals("1")) return "Saída";
            }
            else if (clsFunction.funcIsNFCe(pModel))
            {
                if (pTpDoc.Equals("0")) return "Entrada";
                if (pTpDoc.Equals("1")) return "Saída";
            }
            else if (clsFunction.funcIsCTe(pModel))
            {
                if (pTpDoc.Equals("0")) return "CT-e Normal";
                if (pTpDoc.Equals("1")) return "CT-e de Complemento de Valores";
                if (pTpDoc.Equals("2")) return "CT-e de Anulação";
                if (pTpDoc.Equals("3")) return "CT-e Substituto";
                if (pTpDoc.Equals("4")) return "CT-e Simplificado";
                if (pTpDoc.Equals("5")) return "Substituição do CT-e Simplificado";
            }
            else if (clsFunction.funcIsMDFe(pModel))
            {
                if (pTpDoc.Equals("1")) return "Rodoviário";
                if (pTpDoc.Equals("2")) return "Aéreo";
                if (pTpDoc.Equals("3")) return "Aquaviário";
                if (pTpDoc.Equals("4")) return "Ferroviário";
            }
            else if (clsFunction.funcIsCFeSat(pModel))
            {
                if (pTpDoc.Equals("0")) return "Entrada";
                if (pTpDoc.Equals("1")) return "Saída";
            }
            else if (clsFunction.funcIsNFSe(pModel))
            {
                if (pTpDoc.Equals("1")) return "NFSe Normal";
            }

            return string.Empty;
        }

        /// <summary>
        /// Labels the purpose code. NF-e knows "1" to "6". NFS-e knows only "0". Any other model or
        /// code gives an empty string.
        /// </summary>
        public string funcGetFinalidade(string pModel, string pFinNFe)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pFinNFe)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (pFinNFe.Equals("1")) return "NF-e Normal";
                if (pFinNFe.Equals("2")) return "NF-e Complementar";
                if (pFinNFe.Equals("3")) return "NF-e de Ajuste";
                if (pFinNFe.Equals("4")) return "Devolução de Mercadorias";
                if (pFinNFe.Equals("5")) return "Nota de crédito";
                if (pFinNFe.Equals("6")) return "Nota de débito";
                    return string.Empty;
            }
            else if (clsFunction.funcIsNFSe(pModel))
            {
                if (pFinNFe.Equals("0")) return "NFS-e regular"; 

                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Debit-note type labels for NF-e codes "1" to "8". The model is not checked for emptiness
        /// here; a model that funcIsNFe rejects gives an empty string.
        /// </summary>
        public string funcGetTpNFeDebito(string pModel, string pTpNFeDebito)
        {
            if (clsFunction.IsEmpty(pTpNFeDebito)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (pTpNFeDebito.Equals("1")) return "Transferência de créditos para Cooperativas";
                if (pTpNFeDebito.Equals("2")) return "Anulação de Crédito por Saídas Imunes/Isentas";
                if (pTpNFeDebito.Equals("3")) return "Débitos de notas fiscais não processadas na apuração";
                if (pTpNFeDebito.Equals("4")) return "Multa e juros";
                if (pTpNFeDebito.Equals("5")) return "Transferência de crédito na sucessão";
                if (pTpNFeDebito.Equals("6")) return "Pagamento antecipado";
                if (pTpNFeDebito.Equals("7")) return "Perda em estoque";
                if (pTpNFeDebito.Equals("8")) return "Desenquadramento do SN";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Credit-note type labels for NF-e codes "1" to "5". As with the debit variant, only an
        /// empty type code is rejected up front.
        /// </summary>
        public string funcGetTpNFeCredito(string pModel, string pTpNFeCredito)
        {
            if (clsFunction.IsEmpty(pTpNFeCredito)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (pTpNFeCredito.Equals("1")) return "Multa e juros";
                if (pTpNFeCredito.Equals("2")) return "Apropriação de crédito presumido de IBS sobre o saldo devedor na ZFM (art. 450, § 1º, LC 214/25)";
                if (pTpNFeCredito.Equals("3")) return "Retorno por recusa total na entrega ou por não localização do destinatário na tentativa de entrega";
                if (pTpNFeCredito.Equals("4")) return "Redução de valores";
                if (pTpNFeCredito.Equals("5")) return "Transferência de crédito na sucessão";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Final-consumer flag: NF-e reads it as "Normal"/"Consumidor final", NFS-e as "Não"/"Sim".
        /// Other models and other codes give an empty string.
        /// </summary>
        public string funcGetIndOperConsumidorFinal(string pModel, string pIndFinal)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pIndFinal)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (pIndFinal.Equals("0")) return "Normal";
                if (pIndFinal.Equals("1")) return "Consumidor final";
                return string.Empty;
            }
            else if (clsFunction.funcIsNFSe(pModel))
            {
                if (pIndFinal.Equals("0")) return "Não";
                if (pIndFinal.Equals("1")) return "Sim";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Buyer-presence labels for NF-e only. Codes "0" to "5" and "9" are known, so "6", "7" and
        /// "8" give an empty string.
        /// </summary>
        public string funcGetIndPresDoComprador(string pModel, string pIndPres)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pIndPres)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (pIndPres.Equals("0")) return "Não se aplica (por exemplo, Nota Fiscal complementar ou de ajuste)";
                if (pIndPres.Equals("1")) return "Operação presencial";
                if (pIndPres.Equals("2")) return "Operação não presencial, pela Internet";
                if (pIndPres.Equals("3")) return "Operação não presencial, Teleatendimento";
                if (pIndPres.Equals("4")) return "NFC-e em operação com entrega a domicílio";
                if (pIndPres.Equals("5")) return "Operação presencial, fora do estabelecimento; (incluído NT2016/002)";
                if (pIndPres.Equals("9")) return "Operação não presencial, outros.";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Recipient indicator for NFS-e: "0" means the recipient is the service taker, "1" means
        /// it differs. Other models and codes give an empty string.
        /// </summary>
        public string funcGetIndDestinatario(string pModel, string pIndDest)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pIndDest)) { return string.Empty; }

            if (clsFunction.funcIsNFSe(pModel))
            {
                if (pIndDest.Equals("0")) return "O destinatário é o próprio tomador/adquirente identificado na NFS-e (tomador=adquirente=destinatário)";
                if (pIndDest.Equals("1")) return "o destinatário não é o próprio adquirente, podendo ser outra pessoa, física ou jurídica (ou equiparada), ou um estabelecimento diferente do indicado como tomador (tomador=adquirente≠destinatário)";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Marketplace-intermediary flag for NF-e: "0" no intermediary, "1" third-party platform.
        /// </summary>
        public string funcGetIndIntermediadorMarketplace(string pModel, string pIndIntermed)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pIndIntermed)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (pIndIntermed.Equals("0")) return "Operação sem intermediador (em site ou plataforma própria)";
                if (pIndIntermed.Equals("1")) return "Operação em site ou plataforma de terceiros (intermediadores/marketplace)";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Government-entity type. NF-e, NFS-e and CT-e share the same four labels for "1" to "4";
        /// any other model gives an empty string.
        /// </summary>
        public string funcGetTpEnteGov(string pModel, string ptpEnteGov)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(ptpEnteGov)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel) || clsFunction.funcIsNFSe(pModel) || clsFunction.funcIsCTe(pModel))
            {
                if (ptpEnteGov.Equals("1")) return "União";
                if (ptpEnteGov.Equals("2")) return "Estado";
                if (ptpEnteGov.Equals("3")) return "Distrito Federal";
                if (ptpEnteGov.Equals("4")) return "Município";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Government-operation type. The same code reads differently by model: "1" is
        /// "Fornecimento" for NF-e but " Fornecimento com pagamento posterior" for NFS-e, whose
        /// text starts with a space. NFS-e knows "1" to "5" and NF-e only "1" and "2".
        /// </summary>
        public string funcGetTpOperGov(string pModel, string ptpOperGov)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(ptpOperGov)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (ptpOperGov.Equals("1")) return "Fornecimento";
                if (ptpOperGov.Equals("2")) return "Recebimento do pagamento, conforme fato gerador do IBS/CBS definido no Art. 10 § 2º";
                return string.Empty;
            }
            else if (clsFunction.funcIsNFSe(pModel))
            {
                if (ptpOperGov.Equals("1")) return " Fornecimento com pagamento posterior";
                if (ptpOperGov.Equals("2")) return "Recebimento do pagamento com fornecimento já realizado";
                if (ptpOperGov.Equals("3")) return "Fornecimento com pagamento já realizado";
                if (ptpOperGov.Equals("4")) return "Recebimento do pagamento com fornecimento posterior";
                if (ptpOperGov.Equals("5")) return "Fornecimento e recebimento do pagamento concomitantes";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Presumed-credit class labels for "1" to "5" with no model check. An empty or unlisted
        /// code gives an empty string.
        /// </summary>
        public string funcGetCodClassCredPresumido(string pCredPresClassTrib)
        {
            if (!clsFunction.IsEmpty(pCredPresClassTrib))
            {
                if (pCredPresClassTrib.Equals("1")) return "Aquisição de Produtor Rural não contribuinte";
                if (pCredPresClassTrib.Equals("2")) return "Tomador de serviço de transporte de TAC PF não contrib";
                if (pCredPresClassTrib.Equals("3")) return "Aquisição de pessoa física com destino a reciclagem";
                if (pCredPresClassTrib.Equals("4")) return "Aquisição de bens móveis de PF não contrib. para revenda (veículos / brechó)";
                if (pCredPresClassTrib.Equals("5")) return "Regime opcional para cooperativa";

                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Presumed-credit type labels for "0" to "4". Each label carries its percentage in the
        /// text, and unlisted codes give an empty string.
        /// </summary>
        public string funcGetTpClassCreditoPresZFM(string pIBStpCredPresZFM)
        {
            if (!clsFunction.IsEmpty(pIBStpCredPresZFM))
            {
                if (pIBStpCredPresZFM.Equals("0")) return "Sem Crédito Presumido";
                if (pIBStpCredPresZFM.Equals("1")) return "ABens de consumo final (55%)";
                if (pIBStpCredPresZFM.Equals("2")) return "Bens de capital (75%)";
                if (pIBStpCredPresZFM.Equals("3")) return "Bens intermediários (90,25%)";
                if (pIBStpCredPresZFM.Equals("4")) return "Bens de informática e outros definidos em legislação (100%)";

                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reason for a missing foreign tax id, for NFS-e only, codes "0" to "2".
        /// </summary>
        public string funcGetCodNaoNIF(string pModel, string pCodNaoNIF)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pCodNaoNIF)) { return string.Empty; }

            if (clsFunction.funcIsNFSe(pModel))
            {
                if (pCodNaoNIF.Equals("0")) return "Não informado na nota de origem";
                if (pCodNaoNIF.Equals("1")) return "Dispensado do NIF";
                if (pCodNaoNIF.Equals("2")) return "Não exigência do NIF";
                return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Type of a referenced document key, for NFS-e only: "1" NFS-e, "2" NF-e, "3" CT-e, "9"
        /// other.
        /// </summary>
        public string funcGetTpChaveDFe(string pModel, string pTpRefNFe)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pTpRefNFe)) { return string.Empty; }

            if (clsFunction.funcIsNFSe(pModel))
            {
                if (pTpRefNFe.Equals("1")) return "NFS-e";
                if (pTpRefNFe.Equals("2")) return "NF-e";
                if (pTpRefNFe.Equals("3")) return "CT-e";
                if (pTpRefNFe.Equals("9")) return "Outro";
                return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reimbursement/pass-through type for NFS-e. Codes are two-digit strings compared with
        /// Equals, so "1" does not match "01" and gives an empty string.
        /// </summary>
        public string funcGetptpReeRepRes(string pModel, string ptpReeRepRes)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(ptpReeRepRes)) { return string.Empty; }

            if (clsFunction.funcIsNFSe(pModel))
            {
                if (ptpReeRepRes.Equals("01")) return " Repasse de remuneração por intermediação de imóveis a demais corretores envolvidos na operação";
                if (ptpReeRepRes.Equals("02")) return "Repasse de valores a fornecedor relativo a fornecimento intermediado por agência de turismo";
                if (ptpReeRepRes.Equals("03")) return "Reembolso ou ressarcimento recebido por agência de propaganda e publicidade por valores pagos relativos a serviços de produção externa por conta e ordem de terceiro";
                if (ptpReeRepRes.Equals("04")) return "Reembolso ou ressarcimento recebido por agência de propaganda e publicidade por valores pagos relativos a serviços de mídia por conta e ordem de terceiro";
                if (ptpReeRepRes.Equals("09")) return "Outros reembolsos ou ressarcimentos recebidos por valores pagos relativos a operações por conta e ordem de terceiro";

                return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends the freight-mode lookup to the NF-e or CT-e table. NF-e is tested first, and a
        /// model for which neither predicate holds gets an empty string.
        /// </summary>
        public string funcGetModFrete(string pModel, string pModFrete )
        {
            if (clsFunction.funcIsNFe(pModel)) return funcGetNFeModFrete(pModel, pModFrete );
            if (clsFunction.funcIsCTe(pModel)) return funcGetCTeModFrete(pModFrete);
            return string.Empty;
        }

        /// <summary>
        /// NF-e freight modes "0" to "4" and "9". The first two labels match the CT-e table, but
        /// "2", "3", "4" and "9" mean different parties.
        /// </summary>
        public string funcGetNFeModFrete(string pModel, string pModFrete )
        {
            // Normalised with an empty default before Equals is called.
            pModFrete = clsFunction.funcGetValue(pModFrete, "");

            if (pModFrete.Equals("0")) { return "Contratação do Frete por conta do Remetente(CIF)"; }
            if (pModFrete.Equals("1")) { return "Contratação do Frete por conta do Destinatário(FOB)"; }
            if (pModFrete.Equals("2")) { return "Contratação do Frete por conta de Terceiros"; }
            if (pModFrete.Equals("3")) { return "Transporte Próprio por conta do Remetente"; }
            if (pModFrete.Equals("4")) { return "Transporte Próprio por conta do Destinatário"; }
            if (pModFrete.Equals("9")) { return "Sem Ocorrência de Transporte"; }

            return string.Empty;
        }

        /// <summary>
        /// CT-e freight modes. Example: "9" is third-party contracting here but "Sem Ocorrência de
        /// Transporte" in the NF-e table.
        /// </summary>
        public string funcGetCTeModFrete(string pModFrete)
        {
            pModFrete = clsFunction.funcGetValue(pModFrete, "");

            if (pModFrete.Equals("0")) { return "Contratação do Frete por conta do Remetente(CIF)"; }
            if (pModFrete.Equals("1")) { return "Contratação do Frete por conta do Destinatário(FOB)"; }
            if (pModFrete.Equals("2")) { return "Contratação do Frete por conta do Expedidor"; }
            if (pModFrete.Equals("3")) { return "Contratação do Frete por conta do Recebedor"; }
            if (pModFrete.Equals("4")) { return "Contratação do Frete por conta do Emitente"; }
            if (pModFrete.Equals("9")) { return "Contratação do Frete por conta de Terceiros"; }

            return string.Empty;
        }

        /// <summary>
        /// CT-e service type labels for "0" to "4"; other models give an empty string.
        /// </summary>
        public string funcGetTpServ(string pModel, string pTpServ)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pTpServ)) { return string.Empty; }

            if (clsFunction.funcIsCTe(pModel))
            {
                if (pTpServ.Equals("0")) return "Normal";
                if (pTpServ.Equals("1")) return "Subcontratação";
                if (pTpServ.Equals("2")) return "Redespacho";
                if (pTpServ.Equals("3")) return "Redespacho Intermediário";
                if (pTpServ.Equals("4")) return "Serviço Vinculado a Multimodal";

                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// For NF-e, codes "1" to "3" name the tax regime. For any other non-empty model, only "1"
        /// gives "Sim" and everything else an empty string. Example: model CT-e with "1" gives
        /// "Sim", with "3" an empty string.
        /// </summary>
        public string funcGetIndSimples(string pModel, string pIndSimples)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pIndSimples)) { return string.Empty; }

            if (clsFunction.funcIsNFe(pModel))
            {
                if (clsFunction.IsEqual(pIndSimples, "1")) return "Simples Nacional";
                if (clsFunction.IsEqual(pIndSimples, "2")) return "Simples Nacional, excesso sublimite de receita bruta";
                if (clsFunction.IsEqual(pIndSimples, "3")) return "Regime Normal (v2.0)";
                return string.Empty;
            }

            if (clsFunction.IsEqual(pIndSimples, "1")) return "Sim";

            return string.Empty;
        }

        /// <summary>
        /// State-registration indicator: "1", "2" and "9". The model must be non-empty but does not
        /// change the result.
        /// </summary>
        public string funcGetindIEDest(string pModel, string pIndIEDest)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pIndIEDest)) { return string.Empty; }

            if (clsFunction.IsEqual(pIndIEDest, "1")) { return "Contribuinte ICMS"; }
            if (clsFunction.IsEqual(pIndIEDest, "2")) { return "Contribuinte Isento"; }
            if (clsFunction.IsEqual(pIndIEDest, "9")) { return "Não Contribuinte"; }
            
            return string.Empty;
        }

        /// <summary>
        /// Payment-term indicator "0" or "1". The model is required but not otherwise consulted.
        /// </summary>
        public string funcGetindPag(string pModel, string indPag)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(indPag)) { return string.Empty; }

            if (clsFunction.IsEqual(indPag, "0")) { return "Pagamento à Vista"; }
            if (clsFunction.IsEqual(indPag, "1")) { return "Pagamento à Prazo"; }

            return string.Empty;
        }

        /// <summary>
        /// Payment-method labels keyed by two-digit strings through IsEqual. Codes between the
        /// listed ones, such as "06" or "14", give an empty string. The model is required but not
        /// consulted.
        /// </summary>
        public string funcGetTPag(string pModel, string tPag)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(tPag)) { return string.Empty; }

            if (clsFunction.IsEqual(tPag, "01")) { return "Dinheiro"; }
            if (clsFunction.IsEqual(tPag, "02")) { return "Cheque"; }
            if (clsFunction.IsEqual(tPag, "03")) { return "Cartão de Crédito"; }
            if (clsFunction.IsEqual(tPag, "04")) { return "Cartão de Débito"; }
            if (clsFunction.IsEqual(tPag, "05")) { return "Crédito Loja"; }
            if (clsFunction.IsEqual(tPag, "10")) { return "Vale Alimentação"; }
            if (clsFunction.IsEqual(tPag, "11")) { return "Vale Refeição"; }
            if (clsFunction.IsEqual(tPag, "12")) { return "Vale Presente"; }
            if (clsFunction.IsEqual(tPag, "13")) { return "Vale Combustível"; }
            if (clsFunction.IsEqual(tPag, "15")) { return "Boleto Bancário"; }
            if (clsFunction.IsEqual(tPag, "16")) { return "Depósito Bancário"; }
            if (clsFunction.IsEqual(tPag, "17")) { return "Pagamento Instantâneo (PIX)"; }
            if (clsFunction.IsEqual(tPag, "18")) { return "Transferência Bancária, Carteira Digital"; }
            if (clsFunction.IsEqual(tPag, "19")) { return "Programa de Fidelidade, Cashback, Crédito Virtual"; }
            if (clsFunction.IsEqual(tPag, "90")) { return "Sem Pagamento"; }
            if (clsFunction.IsEqual(tPag, "99")) { return "Outros"; }

            return string.Empty;
        }

        /// <summary>
        /// Transport mode. MDF-e uses one-digit codes "1" to "4" and CT-e two-digit codes "01" to
        /// "06". With Equals, "1" under a CT-e model gives an empty string, and "01" under MDF-e
        /// gives an empty string too.
        /// </summary>
        public string funcGetModal(string pModel, string  pModal)
        {
            if (clsFunction.IsEmpty(pModel)) { return string.Empty; }
            if (clsFunction.IsEmpty(pModal)) { return string.Empty; }

            if (clsFunction.funcIsMDFe(pModel))
            {
                if (pModal.Equals("1")) return "Rodoviário";
                if (pModal.Equals("2")) return "Aéreo";
                if (pModal.Equals("3")) return "Aquaviário";
                if (pModal.Equals("4")) return "Ferroviário";
                return string.Empty;
            }
            else if (clsFunction.funcIsCTe(pModel))
            {
                if (pModal.Equals("01")) return "Rodoviário";
                if (pModal.Equals("02")) return "Aéreo";
                if (pModal.Equals("03")) return "Aquaviário";
                if (pModal.Equals("04")) return "Ferroviário";
                if (pModal.Equals("05")) return "Dutoviário";
                if (pModal.Equals("06")) return "MultiModal";
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns a quoted, comma-separated list with surrounding spaces, shaped to drop into an
        /// SQL IN clause. It holds the four codes returned by GetEvtDownloadXmlWebs/Full and
        /// GetEvtConsStatuWebs/Full, not the other two codes IsDummyEvent accepts.
        /// </summary>
        public string funcGetDummyEvtSqlList()
        {
            return " '757575', '959595', '747474', '949494' ";
        }

        /// <summary>
        /// Builds a new list of NFS-e justification codes "1" to "5" and "9" on each call. When
        /// pClearCharacter is true, each Name is replaced in place with the result of
        /// funcClearSpecialCaracter before the list is returned.
        /// </summary>
        public List<clsObjectType> funcNFSeJustCodeList(Boolean pClearCharacter)
        {
            List<clsObjectType> oReturn = new List<clsObjectType>();

            oReturn.Add(new clsObjectType() { Value = "1", Name = "NFS-e em duplicidade" });
            oReturn.Add(new clsObjectType() { Value = "2", Name = "NFS-e já emitida pelo tomador" });
            oReturn.Add(new clsObjectType() { Value = "3", Name = "Não ocorrência do fato gerador" });
            oReturn.Add(new clsObjectType() { Value = "4", Name = "Erro quanto a responsabilidade tributária" });
            oReturn.Add(new clsObjectType() { Value = "5", Name = "Erro quanto ao valor do serviço, valor das deduções ou serviço prestado ou data do fato gerador" });
            oReturn.Add(new clsObjectType() { Value = "9", Name = "Outros" });

            if (pClearCharacter)
            {
                // Modifying the items inside foreach is allowed because only their Name property
                // changes, not the list itself.
                foreach (clsObjectType item in oReturn)
                {
                    item.Name = clsFunction.funcClearSpecialCaracter(item.Name);
                }
            }

            return oReturn;
        }

        /// <summary>
        /// True only for "110110", the same code GetCCeEvent returns; empty input is false.
        /// </summary>
        public bool IsCorrectionLetter(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("110110")) return true;

            return false;
        }

        /// <summary>
        /// Metodo para identificar registros ficitícios do DF-e Dist
        /// Estes registros não são validados como eventos de manifestação
        /// </summary>
        public bool IsDummyEvent(string pEvent)
        {
            // Accepts six pseudo codes: the four used by the download and status-query getters,
            // plus "858585" and "848484". Empty input is false.
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("959595")) return true;
            if (pEvent.Equals("858585")) return true;
            if (pEvent.Equals("757575")) return true;
            if (pEvent.Equals("747474")) return true;
            if (pEvent.Equals("848484")) return true;
            if (pEvent.Equals("949494")) return true;


            return false;
        }

        /// <summary>
        /// True when the code is either the full download code "757575" or the web download code
        /// "959595".
        /// </summary>
        public bool IsEvtDownload(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (IsEvtDownloadFull(pEvent)) return true;
            if (IsEvtDownloadWebs(pEvent)) return true;

            return false;
        }

        /// <summary>
        /// Compares through IsEqual with the value of GetEvtDownloadXmlFull, so changing that
        /// getter changes this test too.
        /// </summary>
        public bool IsEvtDownloadFull(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (clsFunction.IsEqual(GetEvtDownloadXmlFull(), pEvent)) return true;

            return false;
        }

        /// <summary>
        /// Same pattern against GetEvtDownloadXmlWebs, that is "959595".
        /// </summary>
        public bool IsEvtDownloadWebs(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (clsFunction.IsEqual(GetEvtDownloadXmlWebs(), pEvent)) return true;

            return false;
        }

        /// <summary>
        /// True for either status-query pseudo code, "747474" or "949494".
        /// </summary>
        public bool IsEvtStatusQuery(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (IsEvtStatusQueryFull(pEvent)) return true;
            if (IsEvtStatusQueryWebs(pEvent)) return true;

            return false;
        }

        /// <summary>
        /// Compares through IsEqual against GetEvtConsStatusFull.
        /// </summary>
        public bool IsEvtStatusQueryFull(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (clsFunction.IsEqual(GetEvtConsStatusFull(), pEvent)) return true;

            return false;
        }

        /// <summary>
        /// Compares through IsEqual against GetEvtConsStatuWebs.
        /// </summary>
        public bool IsEvtStatusQueryWebs(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (clsFunction.IsEqual(GetEvtConsStatuWebs(), pEvent)) return true;

            return false;
        }

        /// <summary>
        /// Metodo para identificar evento de rejeição CTe / NFSe
        /// </summary>
        public bool IsEventReject(string pEvent)
        {
            // Accepts seven codes. Besides the CT-e disagreement "610110", the annulment "240150"
            // and the three NFS-e rejections, it also returns true for the NF-e codes "210220" and
            // "210240".
            if (clsFunction.IsEmpty(pEvent)) return false;
            //Desacordo
            if (pEvent.Equals("610110")) return true;
            //Anulacao
            if (pEvent.Equals("240150")) return true;
            //Operacao desconhecida
            if (pEvent.Equals("210220")) return true;
            //Opercao nao realizada
            if (pEvent.Equals("210240")) return true;
            //Rejeição do Prestador
            if (pEvent.Equals("202205")) return true;
            //Rejeição do Tomador
            if (pEvent.Equals("203206")) return true;
            //Rejeição do Intermediario
            if (pEvent.Equals("204207")) return true;
            return false;
        }

        /// <summary>
        /// Metodo para identificar evento de rejeição CTe / NFSe
        /// </summary>
        public bool IsEventRejectCancel(string pEvent)
        {
            // True only for "610111", which GetEventDesc labels as the cancellation of the
            // service-disagreement event "610110".
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("610111")) return true;

            return false;
        }

        /// <summary>
        /// Metodo para identificar evento de CTe vinculado a NFe
        /// </summary>
        public bool IsEventCTeLink(string pEvent)
        {
            // True only for "610600", the value GetCTeLinkedToNFe returns.
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("610600")) return true;

            return false;
        }

        /// <summary>
        /// True only for "610601", the code one above the link event.
        /// </summary>
        public bool IsEventCTeLinkCancel(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("610601")) return true;

            return false;
        }

        /// <summary>
        /// Three link codes are accepted; "610610" is also what GetMDFeLinkedToNFe returns.
        /// </summary>
        public bool IsEventMDFeLink(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("610610")) return true;
            if (pEvent.Equals("610614")) return true;
            if (pEvent.Equals("310610")) return true;

            return false;
        }

        /// <summary>
        /// Each accepted code is one above a code accepted by IsEventMDFeLink: 610610/610611,
        /// 610614/610615, 310610/310611.
        /// </summary>
        public bool IsEventMDFeLinkCancel(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("610611")) return true;
            if (pEvent.Equals("610615")) return true;
            if (pEvent.Equals("310611")) return true;

            return false;
        }

        /// <summary>
        /// Método para identificar evento de NFe Suframa
        /// </summary>
        public bool IsEventSuframa(string pEvent)
        {
            // Union of the two Suframa predicates. It does no empty check of its own, because each
            // delegate returns false on empty input.
            if (IsEventSufVistLink(pEvent)) return true;
            if (IsEventSufInteLink(pEvent)) return true;

            return false;
        }

        /// <summary>
        /// Accepts "990900" and "630690", the values of GetNFeSufVist990900 and
        /// GetNFeSufVist630690.
        /// </summary>
        public bool IsEventSufVistLink(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("990900")) return true;
            if (pEvent.Equals("630690")) return true;

            return false;
        }

        /// <summary>
        /// Accepts only "990910", the value of GetNFeSufInte.
        /// </summary>
        public bool IsEventSufInteLink(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("990910")) return true;

            return false;
        }

        /// <summary>
        /// Recipient-manifestation events: the four NF-e codes, CT-e disagreement "610110", and
        /// seven NFS-e confirmation or rejection codes. Empty input is false.
        /// </summary>
        public bool IsEventManifest(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            //NFE
            if (pEvent.Equals("210210")) return true;
            if (pEvent.Equals("210200")) return true;
            if (pEvent.Equals("210240")) return true;
            if (pEvent.Equals("210220")) return true;

            //CTE
            if (pEvent.Equals("610110")) return true;

            //NFSE
            if (pEvent.Equals("202201")) return true;//Confirmacao do Prestador
            if (pEvent.Equals("203202")) return true;//Confirmacao do Tomador
            if (pEvent.Equals("204203")) return true;//Confirmacao do Intermediario
            if (pEvent.Equals("205204")) return true;//Confirmacao Tacita
            if (pEvent.Equals("202205")) return true;//Rejeicao do Prestador
            if (pEvent.Equals("203206")) return true;//Rejeicao do Tomador
            if (pEvent.Equals("204207")) return true;//Rejeicao do Intermediario

            return false;
        }


        /// <summary>
        /// The Get* methods below return fixed event codes. Each pairs with an Is* predicate here,
        /// so changing one side without the other breaks the match; this one matches
        /// IsEventCTeLink.
        /// </summary>
        public string GetCTeLinkedToNFe()
        {
            return "610600";
        }

        /// <summary>
        /// Matches IsNFeAverbConfirm.
        /// </summary>
        public string GetNFeAverbConfirm()
        {
            return "790700";
        }

        /// <summary>
        /// One of the three codes IsEventMDFeLink accepts.
        /// </summary>
        public string GetMDFeLinkedToNFe()
        {
            return "610610";
        }


        /// <summary>
        /// Accepted by IsDocCancel. GetEventDesc labels it per model.
        /// </summary>
        public string GetCancelEvent()
        {
            return "110111";
        }

        /// <summary>
        /// Matches IsCorrectionLetter.
        /// </summary>
        public string GetCCeEvent()
        {
            return "110110";
        }

        /// <summary>
        /// Matches IsNFeConfirm and the "Confirmação da operação" label in GetEventDesc.
        /// </summary>
        public string GetNFeConfirm()
        {
            return "210200";
        }

        /// <summary>
        /// Matches IsNFeAcknow ("Ciência da operação").
        /// </summary>
        public string GetNFeAcknow()
        {
            return "210210";
        }

        /// <summary>
        /// Returns the same code as GetNFeUnknow; both match IsNFeUnknow.
        /// </summary>
        public string GetDescOperacao()
        {
            return "210220";
        }

        /// <summary>
        /// Returns the same code as GetNFeDisagree; both match IsNFeDisagree.
        /// </summary>
        public string GetOpNaoRealizada()
        {
            return "210240";
        }

        /// <summary>
        /// The service-taker confirmation, one of four codes IsNFSeConfirm accepts.
        /// </summary>
        public string GetNFSeConfirm()
        {
            return "203202";
        }

        /// <summary>
        /// The service-taker rejection, one of three codes IsNFSeDisagree accepts.
        /// </summary>
        public string GetNFSeDisagree()
        {
            return "203206";
        }

        /// <summary>
        /// Uses IsEqual rather than Equals, unlike IsNFeAcknow and most other single-code
        /// predicates.
        /// </summary>
        public Boolean IsNFeConfirm(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (clsFunction.IsEqual(pEvent, "210200")) return true;

            return false;
        }

        /// <summary>
        /// Accepts the four NFS-e confirmation codes, which GetEventDesc labels as provider, taker,
        /// intermediary and tacit confirmation.
        /// </summary>
        public Boolean IsNFSeConfirm(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (clsFunction.IsEqual(pEvent, "202201")) return true;
            if (clsFunction.IsEqual(pEvent, "203202")) return true;
            if (clsFunction.IsEqual(pEvent, "204203")) return true;
            if (clsFunction.IsEqual(pEvent, "205204")) return true;

            return false;
        }

        /// <summary>
        /// True only for "210210", the value of GetNFeAcknow.
        /// </summary>
        public bool IsNFeAcknow(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("210210")) return true;

            return false;
        }

        /// <summary>
        /// Same code as GetDescOperacao.
        /// </summary>
        public string GetNFeUnknow()
        {
            return "210220";
        }

        /// <summary>
        /// The four pseudo codes: Webs/Full pairs for download and for status query. They drive
        /// IsEvtDownload* and IsEvtStatusQuery*, and they are the codes funcGetDummyEvtSqlList
        /// emits.
        /// </summary>
        public string GetEvtDownloadXmlWebs() { return "959595"; }

        public string GetEvtDownloadXmlFull() { return "757575"; }

        public string GetEvtConsStatuWebs() { return "949494"; }

        public string GetEvtConsStatusFull() { return "747474"; }

        /// <summary>
        /// True only for "210220", labelled "Operação desconhecida".
        /// </summary>
        public bool IsNFeUnknow(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("210220")) return true;

            return false;
        }

        /// <summary>
        /// Same code as GetOpNaoRealizada.
        /// </summary>
        public string GetNFeDisagree()
        {
            return "210240";
        }

        /// <summary>
        /// True only for "210240", labelled "Operação não realizada".
        /// </summary>
        public bool IsNFeDisagree(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("210240")) return true;

            return false;
        }

        /// <summary>
        /// Matches IsCTeDisagree and IsEventReject.
        /// </summary>
        public string GetCTeDisagree()
        {
            return "610110";
        }

        /// <summary>
        /// Matches IsEventRejectCancel.
        /// </summary>
        public string GetCTeDisagreeCanc()
        {
            return "610111";
        }

        /// <summary>
        /// Also accepted by IsEventReject.
        /// </summary>
        public string GetCTeAnnulment()
        {
            return "240150";
        }

        /// <summary>
        /// Accepted by IsEventSufVistLink.
        /// </summary>
        public string GetNFeSufVist990900()
        {
            return "990900";
        }

        /// <summary>
        /// Accepted by IsEventSufVistLink.
        /// </summary>
        public string GetNFeSufVist630690()
        {
            return "630690";
        }

        /// <summary>
        /// Accepted by IsEventSufInteLink.
        /// </summary>
        public string GetNFeSufInte()
        {
            return "990910";
        }

        /// <summary>
        /// True only for "610110"; empty input is false.
        /// </summary>
        public bool IsCTeDisagree(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("610110")) return true;

            return false;
        }

        /// <summary>
        /// Accepts the three NFS-e rejections: provider, taker and intermediary. The annulment
        /// "205208" is not accepted.
        /// </summary>
        public bool IsNFSeDisagree(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("202205")) return true;
            if (pEvent.Equals("203206")) return true;
            if (pEvent.Equals("204207")) return true;

            return false;
        }

        /// <summary>
        /// Accepts "110111" and five NFS-e codes: "101101", "105102", "105104", "105105" and
        /// "305101". The analysis request "101103" is not among them.
        /// </summary>
        public bool IsDocCancel(string pEvent)
        {
            if (clsFunction.IsEmpty(pEvent)) return false;

            if (pEvent.Equals("110111")) return true;
            if (pEvent.Equals("101101")) return true;
            if (pEvent.Equals("105102")) return true;
            if (pEvent.Equals("105104")) return true;
            if (pEvent.Equals("105105")) return true;
            if (pEvent.Equals("305101")) return true;

            return false;
        }

        /// <summary>
        /// Accepts "100", "101", "102", "110", "301" and "302", the codes GetStatusDesc has text
        /// for, except "103" and "303".
        /// </summary>
        public bool IsStatusOKConsProt(string pStatus)
        {
            if (clsFunction.IsEmpty(pStatus)) return false;
            if (pStatus.Equals("100")) return true;
            if (pStatus.Equals("101")) return true;
            if (pStatus.Equals("102")) return true;
            if (pStatus.Equals("110")) return true;
            if (pStatus.Equals("301")) return true;
            if (pStatus.Equals("302")) return true;
            return false;
        }

        /// <summary>
        /// Accepts exactly "137" and "138"; any other value, or empty, is false.
        /// </summary>
        public bool IsStatusOKDFeDist(string pStatus)
        {
            if (clsFunction.IsEmpty(pStatus)) return false;
            if (pStatus.Equals("137")) return true;
            if (pStatus.Equals("138")) return true;
            return false;
        }

        /// <summary>
        /// True only for "790700", the value of GetNFeAverbConfirm.
        /// </summary>
        public bool IsNFeAverbConfirm(string pTpEvento)
        {
            if (clsFunction.IsEmpty(pTpEvento)) return false;
            if (pTpEvento.Equals("790700")) return true;
            return false;
        }

        /// <summary>
        /// Compares with IsEqual and accepts "100", "101" and "107".
        /// </summary>
        public bool IsStatusOKDFeDistSp(string pStatus)
        {
            if (clsFunction.IsEmpty(pStatus)) return false;
            if (clsFunction.IsEqual(pStatus, "100")) { return true; }
            if (clsFunction.IsEqual(pStatus, "101")) { return true; }
            if (clsFunction.IsEqual(pStatus, "107")) { return true; }
            return false;
        }

        /// <summary>
        /// Accepts only "138", one of the two codes IsStatusOKDFeDist allows.
        /// </summary>
        public bool IsStatusOKDownload(string pStatus)
        {
            if (clsFunction.IsEmpty(pStatus)) return false;
            if (pStatus.Equals("138")) return true;
            return false;
        }

        /// <summary>
        /// Accepts only "200".
        /// </summary>
        public bool IsStatusOKDownSp(string pStatus)
        {
            if (clsFunction.IsEmpty(pStatus)) return false;
            if (pStatus.Equals("200")) return true;
            return false;
        }

        /// <summary>
        /// Accepts "135" and "136".
        /// </summary>
        public bool IsStatusOKEvent(string pStatus)
        {
            if (clsFunction.IsEmpty(pStatus)) return false;
            if (pStatus.Equals("135")) return true;
            if (pStatus.Equals("136")) return true;
            return false;
        }

        /// <summary>
        /// Accepts only "128".
        /// </summary>
        public bool IsStatusOKBatch(string pStatus)
        {
            if (clsFunction.IsEmpty(pStatus)) return false;
            if (pStatus.Equals("128")) return true;
            return false;
        }

        /// <summary>
        /// Classifies an XML document by substring tests on its InnerXml. The tests run in a fixed
        /// order and the first that matches decides: list responses, batches, named events, MDF-e,
        /// CT-e, NF-e/NFC-e, CF-e, then NFS-e. Order matters because the tests are plain substring
        /// checks: XML holding both "enviCTe" and "infCte" is reported as CTE_BATCH, not
        /// CTE_DOCUMENT. For the NF-e family, the NFC-e/NF-e split comes from the model inside the
        /// access key.
        /// </summary>
        public enTypeXML funcCheckXMLType(System.Xml.XmlDocument pXMLDocument)
        {
            clsXmlHelper objXmlHelper = new clsXmlHelper();
            // Used only for the NFS-e rules, to spot the national NFS-e namespace in the text.
            string _NMSPC_XSD_NFSE = "http://www.sped.fazenda.gov.br/nfse";
            // Declared outside the try so the catch can put the XML text into its message.
            string varXml = String.Empty;

            try
            {
                // The null check sits inside the try, but it returns before anything could throw.
                if (pXMLDocument == null) return enTypeXML.NOT_IDENT;

                varXml = pXMLDocument.InnerXml;

                if (String.IsNullOrEmpty(varXml)) return enTypeXML.NOT_IDENT;

                // These checks come first, so a distribution response whose embedded content would
                // satisfy later rules is still reported as a list.
                if (clsFunction.Contains(varXml, "distDFeInt", "DistDFeInt", "loteDistDFeInt", false)) return enTypeXML.DFE_LIST;
                if (clsFunction.Contains(varXml, "LoteDistribuicaoNSUResponse",true)) return enTypeXML.NFSE_LIST;

                // Tipo de lote
                if (varXml.Contains("enviNFe") || varXml.Contains("<NFeLog")) return enTypeXML.NFE_BATCH;
                // Batch tests come before event and document tests, so an envelope that carries
                // documents is reported as a batch. "enviNFe" is not a substring of "enviNFCe", so
                // the NF-e test does not capture NFC-e batches.
                if (varXml.Contains("enviNFCe") || varXml.Contains("<NFCeLog")) return enTypeXML.NFCE_BATCH;
                if (varXml.Contains("enviCTe") || varXml.Contains("<CTeLog")) return enTypeXML.CTE_BATCH;
                if (varXml.Contains("enviMDFe") || varXml.Contains("<MDFeLog")) return enTypeXML.MDFE_BATCH;

                // Eventos de NFe
                if (varXml.Contains("procEventoNFe") || varXml.Contains("eventoNFe")) return enTypeXML.NFE_EVENT;
                //CTe
                if (varXml.Contains("procEventoCTe") || varXml.Contains("eventoCTe")) return enTypeXML.CTE_EVENT;
                //MDFe
                if (varXml.Contains("procEventoMDFe") || varXml.Contains("eventoMDFe")) return enTypeXML.MDFE_EVENT;

                // Documentos fiscais
                if (varXml.Contains("nMDF") && varXml.Contains("infMDFe")) return enTypeXML.MDFE_DOCUMENT;
                // Catches MDF-e events that lack the named wrappers above by looking for an event
                // body together with an MDF-e key.
                if (varXml.Contains("infEvento") && varXml.Contains("chMDFe")) return enTypeXML.MDFE_EVENT;
                if (varXml.Contains("resEvento") && varXml.Contains("chMDFe")) return enTypeXML.MDFE_RSEVT;
                // Either spelling of the voiding element counts.
                if (varXml.Contains("inutMDFe") || varXml.Contains("InutMDFe")) return enTypeXML.MDFE_INUT;

                // Documentos fiscais
                if (varXml.Contains("nCT") && varXml.Contains("infCte")) return enTypeXML.CTE_DOCUMENT;
                // CT-e rules run after MDF-e rules, so XML with infEvento plus both chMDFe and
                // chCTe is reported as MDFE_EVENT.
                if (varXml.Contains("infEvento") && varXml.Contains("chCTe")) return enTypeXML.CTE_EVENT;
                if (varXml.Contains("resEvento") && varXml.Contains("chCTe")) return enTypeXML.CTE_RSEVT;
                if (varXml.Contains("inutCTe") || varXml.Contains("InutCTe")) return enTypeXML.CTE_INUT;
                if (varXml.Contains("retInutCTe")) return enTypeXML.CTE_INUT;
                
                // Distribuição de NFe
                if (varXml.Contains("<resNFe") && varXml.Contains("</resNFe>"))
                {
                    // The same key lookup repeats in each NF-e block. It reads the chNFe element
                    // first. If that is empty, it takes the infNFe Id attribute and removes "NFe",
                    // so "NFe" followed by the key digits yields the bare key.
                    string varChave = objXmlHelper.Get(pXMLDocument, "", "chNFe", clsXmlHelper.enReturn.Nothing);

                    if (clsFunction.IsEmpty(varChave))
                    {
                        varChave = objXmlHelper.GetAtribute(pXMLDocument, "infNFe", "Id");
                        varChave = clsFunction.funcGetValue(varChave, "").Replace("NFe", "");
                    }

                    // The model is taken from the key by funcGetDFeModel. Only an NFC-e model
                    // changes the result, and any other outcome, including an empty key, falls to
                    // the NF-e value.
                    if (clsFunction.funcIsNFCe(clsFunction.funcGetDFeModel(varChave)))
                        return enTypeXML.NFCE_DFE_ITEM;

                    return enTypeXML.NFE_DFE_ITEM;
                }

                // A full document needs both the number element "nNF" and the "infNFe" block.
                if (varXml.Contains("nNF") && varXml.Contains("infNFe"))
                {
                    string varChave = objXmlHelper.Get(pXMLDocument, "", "chNFe", clsXmlHelper.enReturn.Nothing);

                    if (clsFunction.IsEmpty(varChave))
                    {
                        varChave = objXmlHelper.GetAtribute(pXMLDocument, "infNFe", "Id");
                        varChave = clsFunction.funcGetValue(varChave, "").Replace("NFe", "");
                    }

                    if (clsFunction.funcIsNFCe(clsFunction.funcGetDFeModel(varChave)))
                        return enTypeXML.NFCE_DOCUMENT;

                    return enTypeXML.NFE_DOCUMENT;
                }

                // Reached only by events that did not contain "procEventoNFe" or "eventoNFe"
                // earlier. NFC-e events can be detected only here, through the key's model.
                if (varXml.Contains("infEvento") && varXml.Contains("chNFe"))
                {
                    string varChave = objXmlHelper.Get(pXMLDocument, "", "chNFe", clsXmlHelper.enReturn.Nothing);

                    if (clsFunction.IsEmpty(varChave))
                    {
                        varChave = objXmlHelper.GetAtribute(pXMLDocument, "infNFe", "Id");
                        varChave = clsFunction.funcGetValue(varChave, "").Replace("NFe", "");
                    }

                    if (clsFunction.funcIsNFCe(clsFunction.funcGetDFeModel(varChave)))
                        return enTypeXML.NFCE_EVENT;

                    return enTypeXML.NFE_EVENT;

                }

                // Event summaries found in distribution responses, split between NF-e and NFC-e by
                // the same key logic.
                if (varXml.Contains("resEvento") && varXml.Contains("chNFe"))
                {
                    string varChave = objXmlHelper.Get(pXMLDocument, "", "chNFe", clsXmlHelper.enReturn.Nothing);

                    if (clsFunction.IsEmpty(varChave))
                    {
                        varChave = objXmlHelper.GetAtribute(pXMLDocument, "infNFe", "Id");
                        varChave = clsFunction.funcGetValue(varChave, "").Replace("NFe", "");
                    }

                    if (clsFunction.funcIsNFCe(clsFunction.funcGetDFeModel(varChave)))
                        return enTypeXML.NFCE_RSEVT;

                    return enTypeXML.NFE_RSEVT;
                }

                // Voiding requests carry no access key, so the split reads the "mod" element
                // directly.
                if (varXml.Contains("inutNFe") || varXml.Contains("InutNFe"))
                {
                    if (clsFunction.funcIsNFCe(objXmlHelper.Get(pXMLDocument, "", "mod", clsXmlHelper.enReturn.Nothing)))
                        return enTypeXML.NFCE_INUT;

                    return enTypeXML.NFE_INUT;
                }

                if (varXml.Contains("retInutNFe"))
                {
                    if (clsFunction.funcIsNFCe(objXmlHelper.Get(pXMLDocument, "", "mod", clsXmlHelper.enReturn.Nothing)))
                        return enTypeXML.NFCE_INUT;

                    return enTypeXML.NFE_INUT;
                }

                // CF-e SAT rules follow the same document/event/summary/voiding pattern, keyed on
                // "infCFe".
                if (varXml.Contains("LoteCFe")) { return enTypeXML.CFESAT_BATCH; }
                if (varXml.Contains("nCFe") && varXml.Contains("infCFe")) { return enTypeXML.CFESAT_DOCUMENT; }
                if (varXml.Contains("infEvento") && varXml.Contains("infCFe")) { return enTypeXML.CFESAT_EVENT; }
                if (varXml.Contains("resEvento") && varXml.Contains("infCFe")) { return enTypeXML.CFESAT_RSEVT; }
                if (varXml.Contains("inutCFe") || varXml.Contains("InutCFe")) { return enTypeXML.CFESAT_INUT; }
                if (varXml.Contains("retInutCFe")) { return enTypeXML.CFESAT_INUT; }

                //NFSe
                if (varXml.Contains(_NMSPC_XSD_NFSE) && varXml.Contains("infNFSe")) { return enTypeXML.NFSE_DOCUMENT; }
                // An NFS-e document is recognised by "infNFSe" together with any one of the
                // namespace, "xLocEmi", "infDPS" or "vLiq", tried in that order.
                if (varXml.Contains("infNFSe") && varXml.Contains("xLocEmi")) { return enTypeXML.NFSE_DOCUMENT; }
                if (varXml.Contains("infNFSe") && varXml.Contains("infDPS")) { return enTypeXML.NFSE_DOCUMENT; }
                if (varXml.Contains("infNFSe") && varXml.Contains("vLiq")) { return enTypeXML.NFSE_DOCUMENT; }
                // An NFS-e event needs both the namespace and "infEvento". A registration request
                // needs "infPedReg" together with "chNFSe".
                if (varXml.Contains(_NMSPC_XSD_NFSE) && varXml.Contains("infEvento")) { return enTypeXML.NFSE_EVENT; }
                if (varXml.Contains("infPedReg") && varXml.Contains("chNFSe")) { return enTypeXML.NFSE_EVENT; }

                // Nothing matched, so the document type is unknown to this classifier.
                return enTypeXML.NOT_IDENT;
            }
            catch (Exception e)
            {
                // When clsFunction.IsAdmin is set, the exception is rethrown wrapped, with the
                // whole XML text in the message. Otherwise it is swallowed and NOT_IDENT returned.
                if (clsFunction.IsAdmin)
                {
                    throw new Exception("Não foi possível identificar o tipo do XML " + varXml, e);
                }
                else
                {
                    return enTypeXML.NOT_IDENT;
                }
            }

        }

        /// <summary>
        /// NFS-e status labels for "100" to "103". Any other non-empty code is returned unchanged,
        /// so "204" gives "204", and an empty code gives an empty string. GetStatusDesc instead
        /// returns an empty string for unknown codes.
        /// </summary>
        public string funcGetCStat(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "100")) { return "NFS-e Gerada"; }
            if (clsFunction.IsEqual(pCode, "101")) { return "NFS-e de Substituição Gerada"; }
            if (clsFunction.IsEqual(pCode, "102")) { return "NFS-e de Decisão Judicial"; }
            if (clsFunction.IsEqual(pCode, "103")) { return "NFS-e Avulsa"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// Issuing-process labels for "1" to "3"; other non-empty codes are echoed back unchanged.
        /// </summary>
        public string funcGetProcEmi(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1")) { return "Emissão com aplicativo do contribuinte (via Web Service)"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Emissão com aplicativo disponibilizado pelo fisco (Web)"; }
            if (clsFunction.IsEqual(pCode, "3")) { return "Emissão com aplicativo disponibilizado pelo fisco (App)"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// Issuer role: "1" provider, "2" taker, "3" intermediary. Any other non-empty code is
        /// echoed back.
        /// </summary>
        public string funcGetTpEmit(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1")) { return "Prestador"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Tomador"; }
            if (clsFunction.IsEqual(pCode, "3")) { return "Intermediário"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// Substitution-reason labels for two-digit codes. Matching goes through IsEqual, and an
        /// unmatched non-empty code such as "06" is returned as is.
        /// </summary>
        public string funcGetCMotSub(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "01")) { return "Desenquadramento de NFS-e do Simples Nacional"; }
            if (clsFunction.IsEqual(pCode, "02")) { return "Enquadramento de NFS-e no Simples Nacional"; }
            if (clsFunction.IsEqual(pCode, "03")) { return "Inclusão Retroativa de Imunidade/Isenção para NFS-e"; }
            if (clsFunction.IsEqual(pCode, "04")) { return "Exclusão Retroativa de Imunidade/Isenção para NFS-e"; }
            if (clsFunction.IsEqual(pCode, "05")) { return "Rejeição de NFS-e pelo tomador ou pelo intermediário se responsável pelo recolhimento do tributo"; }
            if (clsFunction.IsEqual(pCode, "99")) { return "Outros"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// Simples Nacional calculation regime labels for "1" to "3"; other non-empty codes are
        /// echoed back.
        /// </summary>
        public string funcGetRegApTribSN(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1")) { return "Regime de apuração dos tributos federais e municipal pelo SN"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Regime de apuração dos tributos federais pelo SN e o ISSQN pela NFS-e conforme respectiva legislação municipal do tributo"; }
            if (clsFunction.IsEqual(pCode, "3")) { return "Regime de apuração dos tributos federais e municipal pela NFS-e conforme respectivas legilações federal e municipal de cada tributo"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// Special tax regime labels for "0" to "6"; other non-empty codes are echoed back.
        /// </summary>
        public string funcGetRegEspTrib(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "0")) { return "Nenhum"; }
            if (clsFunction.IsEqual(pCode, "1")) { return "Ato Cooperado (Cooperativa)"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Estimativa"; }
            if (clsFunction.IsEqual(pCode, "3")) { return "Microempresa Municipal"; }
            if (clsFunction.IsEqual(pCode, "4")) { return "Notário ou Registrador"; }
            if (clsFunction.IsEqual(pCode, "5")) { return "Profissional Autônomo"; }
            if (clsFunction.IsEqual(pCode, "6")) { return "Sociedade de Profissionais"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// Reason the ISSQN is suspended: "1" court decision, "2" administrative process. Other
        /// non-empty codes are echoed back.
        /// </summary>
        public string funcGetTpSusp(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1")) { return "Exigibilidade do ISSQN Suspensa por Decisão Judicial"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Exigibilidade do ISSQN Suspensa por Processo Administrativo"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// Immunity type labels for "0" to "5", each citing the matching item of the constitutional
        /// article in its text. Other non-empty codes are echoed back.
        /// </summary>
        public string funcGetTpUminidade(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "0")) { return "Imunidade (tipo não informado na nota de origem)"; }
            if (clsFunction.IsEqual(pCode, "1")) { return "Patrimônio, renda ou serviços, uns dos outros (CF88, Art 150, VI, a)"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Templos de qualquer culto (CF88, Art 150, VI, b)"; }
            if (clsFunction.IsEqual(pCode, "3")) { return "Patrimônio, renda ou serviços dos partidos políticos, inclusive suas fundações, das entidades sindicais dos trabalhadores, das instituições de educação e de assistência social, sem fins lucrativos, atendidos os requisitos da lei (CF88, Art 150, VI, c)"; }
            if (clsFunction.IsEqual(pCode, "4")) { return "Livros, jornais, periódicos e o papel destinado a sua impressão (CF88, Art 150, VI, d)"; }
            if (clsFunction.IsEqual(pCode, "5")) { return "Fonogramas e videofonogramas musicais produzidos no Brasil contendo obras musicais ou literomusicais de autores brasileiros e/ou obras em geral interpretadas por artistas brasileiros bem como os suportes materiais ou arquivos digitais que os contenham, salvo na etapa de replicação industrial de mídias ópticas de leitura a laser.   (CF88, Art 150, VI, e)"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// ISSQN taxation labels for "1" to "4"; other non-empty codes are echoed back.
        /// </summary>
        public string funcGetISSQNTribut(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1")) { return "Operação tributável"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Imunidade"; }
            if (clsFunction.IsEqual(pCode, "3")) { return "Exportação de serviço"; }
            if (clsFunction.IsEqual(pCode, "4")) { return "Não Incidência"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

        /// <summary>
        /// ISSQN withholding labels: "1" not withheld, "2" by the taker, "3" by the intermediary.
        /// Other non-empty codes are echoed back and empty gives an empty string.
        /// </summary>
        public string funcGetISSQNTPret(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1")) { return "Não Retido"; }
            if (clsFunction.IsEqual(pCode, "2")) { return "Retido pelo Tomador"; }
            if (clsFunction.IsEqual(pCode, "3")) { return "Retido pelo Intermediario"; }
            if (!clsFunction.IsEmpty(pCode)) { return pCode; }
            return string.Empty;
        }

    }
}
