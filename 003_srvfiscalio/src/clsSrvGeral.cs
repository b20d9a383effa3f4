/*
 * Merges party data from CT-e and NF-e XML into stored partners, picks and caches TLS protocols
 * and pooled HttpClients for web calls, syncs branches, certificates and scan headers to a web
 * service, creates branches from partners or a placeholder branch, expands #TOKEN# destination
 * templates into file and folder names, and decides when scans and syncs are due. Static fields
 * hold the shared state: a one-slot semaphore for client creation, an in-memory protocol map per
 * host, and cached server-date and timeout strings that live for the whole process. Most methods
 * collect messages and exceptions in a clsReturn instead of throwing. Several helpers
 * (funcGetFilialAsync, funcGetIEFormat, funcClearFolderCaracter, funcGetEventByKeyAsync) feed the
 * template expansion in funcDynValueAsync, which both funcGetFileNameAsync and
 * funcGetFolderPathAsync call.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using System.IO;
using plugin.fiscal.io;
using FluentFTP;
using Newtonsoft.Json.Linq;
using WinSCP;
using System.Reflection.Emit;
using Microsoft.Identity.Client;

namespace srv.fiscal.io
{
    /// <summary>
    /// Every member is static, so the fields below are shared by all callers in the process and
    /// keep their values between calls; only the methods that write them change them.
    /// </summary>
    public static class clsSrvGeral
    {
        #region PRIVATE VARIABLES
        /// <summary>
        /// Shared status-code helper that funcDynValueAsync reads for the #DOC:STATUS# and
        /// #DOC:STDESC# tokens; funcIsToManifest builds its own instance instead of using this one.
        /// </summary>
        private static clsDFeCodes varclsDFeCodes = new clsDFeCodes();

        /// <summary>
        /// Shared branch data access. funcGetFilialAsync, funcGetFilialByRootAsync,
        /// funcCreateFromPartnerAsync, funcCreateDummyFilialAsync and the branch-list step of
        /// funcSyncWebDataAsync all go through this one instance.
        /// </summary>
        private static clsDataFilial _clsDataFilial = new clsDataFilial();
        private static clsFeatureService _clsFeatureService = new clsFeatureService();
        /// <summary>
        /// Shared parameter store used for the banner dates, the export certificate type in
        /// funcIsA3CertAsync and the external-IP address; most other methods create their own
        /// clsDataParameter.
        /// </summary>
        private static clsDataParameter _clsDataParam = new clsDataParameter();
        /// <summary>
        /// Configuration access; every configuration read in this class passes key "" with the
        /// second argument true, so they all ask for the same record in the same way.
        /// </summary>
        private static clsDataConfig _clsDataConfig = new clsDataConfig();
        /// <summary>
        /// Event lookup used only by funcGetEventByKeyAsync, keyed by identifier, model and event
        /// id.
        /// </summary>
        private static clsDataEvent _clsDataEvent = new clsDataEvent();

        private static clsDataPartner _clsDataPartner = new clsDataPartner();

        /// <summary>
        /// Cached server date as text. Empty means not fetched yet; funcGetServerDateAsync fills it
        /// once, and only funcSyncServerDateAsync replaces a value that is already there.
        /// </summary>
        private static string _ServerDate = string.Empty;
        /// <summary>
        /// Timeout in seconds, as text. Null means the parameter has not been read yet:
        /// funcGetWebTimeOutAsync reads it only while it is null, and an empty or failed read is
        /// replaced by "100", so the read happens at most once per process.
        /// </summary>
        private static string _WebRequestTimeOut = null;

        /// <summary>
        /// Starts with one free slot and allows at most one, so funcGetHttpClientAsync uses it as a
        /// mutex; each WaitAsync there is paired with the Release in its finally block.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Per-host TLS choice, keyed "API-PROTOCOL-" plus the host, holding the protocol's integer
        /// value as text, e.g. "3072" for Tls12. funcSetWebProtAsync adds entries and
        /// funcGetWebProtListAsync reads them; entries are never removed or replaced here.
        /// </summary>
        private static ConcurrentDictionary<string, string> _ProtocList = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Maps a two-digit month to the lowercase Portuguese three-letter abbreviation for the
        /// #SIGLAMES tokens. Keys must stay zero-padded, because funcDynValueAsync indexes the map
        /// with "MM" output and a missing key would throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, string> _months = new Dictionary<string, string>()
        {
            { "01","jan"},
            { "02","fev"},
            { "03","mar"},
            { "04","abr"},
            { "05","mai"},
            { "06","jun"},
            { "07","jul"},
            { "08","ago"},
            { "09","set"},
            { "10","out"},
            { "11","nov"},
            { "12","dez"}
        };

        #endregion PRIVATE VARIABLES

        
        /// <summary>
        /// Builds the CT-e issuer partner. It starts from the stored record for EmitID, or a new
        /// one, and overwrites each field with the XML value when that value is non-empty. Name,
        /// IE, municipality and UF fall back to the document's own fields. Phone, CEP, street,
        /// number and complement come only from the XML, so an empty XML value keeps the stored
        /// value.
        /// </summary>
        public static async Task<Partner> funcGetCTePartnerEmitAsync(Document pclsDoc, CTe.Classes.cteProc pclsCTeProc)
        {
            clsDataPartner varclsDataPartner = new clsDataPartner();

            // pclsDoc is dereferenced here without '?.', so it must not be null, even though later
            // reads use pclsDoc?.; the key is the issuer identifier stored on the document.
            Partner varPartner = await varclsDataPartner.funcGetItemByKeyAsync(pclsDoc.EmitID);
            if (varPartner == null)
            {
                // A partner not found in storage starts as a new, empty object. This method never
                // assigns the partner's ID, so a new Partner is returned without one.
                varPartner = new Partner();
            }

            // Each field follows the same precedence. The XML value is used when non-empty, then
            // the document's value when non-empty; otherwise the stored value is left as it was.
            // With an empty xNome and EmitNome "X", Name becomes "X"; with both empty, the stored
            // name survives.
            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.xNome))
            {
                varPartner.Name = pclsCTeProc?.CTe?.infCte?.emit?.xNome;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitNome))
            {
                varPartner.Name = pclsDoc?.EmitNome;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.IE))
            {
                varPartner.InscEst = pclsCTeProc?.CTe?.infCte?.emit?.IE;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitIE))
            {
                varPartner.InscEst = pclsDoc?.EmitIE;
            }

            // cMun is turned into text through ToString. The ?. chain gives null when the proc,
            // CTe, infCte, emit or address is missing, and that null is handled the same way as an
            // empty value.
            string varCod = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.cMun?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodMun = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitcMun))
            {
                varPartner.CodMun = pclsDoc?.EmitcMun;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xMun))
            {
                varPartner.DesMun = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xMun;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitxMun))
            {
                varPartner.DesMun = pclsDoc?.EmitxMun;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xBairro))
            {
                varPartner.Bairro = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xBairro;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitxBairro))
            {
                varPartner.Bairro = pclsDoc?.EmitxBairro;
            }

            // The same variable is reused for the UF. CodUf receives whatever ToString yields for
            // the XML's UF value, while the fallback copies EmitUf as stored.
            // funcCreateFromPartnerAsync later accepts either a numeric code or a letter
            // abbreviation in CodUf.
            varCod = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.UF?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodUf = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitUf))
            {
                varPartner.CodUf = pclsDoc?.EmitUf;
            }

            // The phone has no document fallback, so a missing XML phone keeps whatever the stored
            // partner already had.
            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.fone))
            {
                varPartner.FoneNum = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.fone;
            }

            // CEP, street, number and complement also come only from the address block; this merge
            // reads no document field for them.
            varCod = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.CEP?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodCep = varCod;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xLgr))
            {
                varPartner.Lograd = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xLgr;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.nro))
            {
                varPartner.Numero = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.nro;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xCpl))
            {
                varPartner.Complt = pclsCTeProc?.CTe?.infCte?.emit?.enderEmit?.xCpl;
            }

            // The partner is only built, not saved; this method writes nothing to storage.
            return varPartner;
        }
        /// <summary>
        /// Same merge as the issuer version, for the CT-e sender (rem), keyed by RemeteID. Phone is
        /// read from rem itself, not from its address.
        /// </summary>
        public static async Task<Partner> funcGetCTePartnerRemeteAsync(Document pclsDoc, CTe.Classes.cteProc pclsCTeProc)
        {
            clsDataPartner varclsDataPartner = new clsDataPartner();


            // Keyed by the sender identifier on the document; pclsDoc must not be null for the
            // same reason as in the issuer merge.
            Partner varPartner = await varclsDataPartner.funcGetItemByKeyAsync(pclsDoc.RemeteID);
            if (varPartner == null)
            {
                varPartner = new Partner();
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.rem?.xNome))
            {
                varPartner.Name = pclsCTeProc?.CTe?.infCte?.rem?.xNome;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.RemeteNome))
            {
                varPartner.Name = pclsDoc?.RemeteNome;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.rem?.IE))
            {
                varPartner.InscEst = pclsCTeProc?.CTe?.infCte?.rem?.IE;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.RemeteIE))
            {
                varPartner.InscEst = pclsDoc?.RemeteIE;
            }

            // Address fields come from rem.enderReme, while name and IE are read from rem
            // directly.
            string varCod = pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.cMun?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodMun = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.RemetecMun))
            {
                varPartner.CodMun = pclsDoc?.RemetecMun;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.xMun))
            {
                varPartner.DesMun = pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.xMun;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.RemetexMun))
            {
                varPartner.DesMun = pclsDoc?.RemetexMun;
            }

            varCod = pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.UF?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodUf = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.RemeteUf))
            {
                varPartner.CodUf = pclsDoc?.RemeteUf;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.rem?.fone))
            {
                varPartner.FoneNum = pclsCTeProc?.CTe?.infCte?.rem?.fone;
            }

            // CEP, street, number and complement have no document fallback here either.
            varCod = pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.CEP?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodCep = varCod;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.xLgr))
            {
                varPartner.Lograd = pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.xLgr;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.nro))
            {
                varPartner.Numero = pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.nro;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.xCpl))
            {
                varPartner.Complt = pclsCTeProc?.CTe?.infCte?.rem?.enderReme?.xCpl;
            }

            return varPartner;
        }
        /// <summary>
        /// Same merge for the CT-e recipient (dest), keyed by DestinID.
        /// </summary>
        public static async Task<Partner> funcGetCTePartnerDestinAsync(Document pclsDoc, CTe.Classes.cteProc pclsCTeProc)
        {
            clsDataPartner varclsDataPartner = new clsDataPartner();


            // Keyed by DestinID. When storage does not know the recipient, a new empty Partner is
            // filled from the XML and the document alone.
            Partner varPartner = await varclsDataPartner.funcGetItemByKeyAsync(pclsDoc.DestinID);
            if (varPartner == null)
            {
                varPartner = new Partner();
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.dest?.xNome))
            {
                varPartner.Name = pclsCTeProc?.CTe?.infCte?.dest?.xNome;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinNome))
            {
                varPartner.Name = pclsDoc?.DestinNome;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.dest?.IE))
            {
                varPartner.InscEst = pclsCTeProc?.CTe?.infCte?.dest?.IE;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinIE))
            {
                varPartner.InscEst = pclsDoc?.DestinIE;
            }

            // Address values come from dest.enderDest, and the phone below comes from dest itself.
            string varCod = pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.cMun?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodMun = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestincMun))
            {
                varPartner.CodMun = pclsDoc?.DestincMun;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.xMun))
            {
                varPartner.DesMun = pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.xMun;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinxMun))
            {
                varPartner.DesMun = pclsDoc?.DestinxMun;
            }

            varCod = pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.UF?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodUf = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinUf))
            {
                varPartner.CodUf = pclsDoc?.DestinUf;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.dest?.fone))
            {
                varPartner.FoneNum = pclsCTeProc?.CTe?.infCte?.dest?.fone;
            }

            // CEP, street, number and complement come from the XML only.
            varCod = pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.CEP?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodCep = varCod;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.xLgr))
            {
                varPartner.Lograd = pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.xLgr;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.nro))
            {
                varPartner.Numero = pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.nro;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.xCpl))
            {
                varPartner.Complt = pclsCTeProc?.CTe?.infCte?.dest?.enderDest?.xCpl;
            }

            return varPartner;
        }
        /// <summary>
        /// Same merge for the CT-e payer (toma), keyed by TomaID. Bairro is filled here only from
        /// the XML, and the phone is not copied.
        /// </summary>
        public static async Task<Partner> funcGetCTePartnerTomadorAsync(Document pclsDoc, CTe.Classes.cteProc pclsCTeProc)
        {
            clsDataPartner varclsDataPartner = new clsDataPartner();

            // Keyed by TomaID; the toma block supplies the name, the IE and the enderToma address.
            Partner varPartner = await varclsDataPartner.funcGetItemByKeyAsync(pclsDoc.TomaID);
            if (varPartner == null)
            {
                varPartner = new Partner();
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.toma?.xNome))
            {
                varPartner.Name = pclsCTeProc?.CTe?.infCte?.toma?.xNome;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TomaNome))
            {
                varPartner.Name = pclsDoc?.TomaNome;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.toma?.IE))
            {
                // After the null-conditional on pclsCTeProc, CTe is accessed with '.', so a null
                // CTe would throw here. The IsEmpty guard above is false when CTe is null, though,
                // so this line is reached only when CTe exists.
                varPartner.InscEst = pclsCTeProc?.CTe.infCte?.toma?.IE;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TomaIE))
            {
                varPartner.InscEst = pclsDoc?.TomaIE;
            }

            // The municipality code and name and the UF keep the document fallback; the CEP and
            // street fields below do not.
            string varCod = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.cMun?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodMun = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TomacMun))
            {
                varPartner.CodMun = pclsDoc?.TomacMun;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xMun))
            {
                varPartner.DesMun = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xMun;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TomaxMun))
            {
                varPartner.DesMun = pclsDoc?.TomaxMun;
            }

            varCod = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.UF?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodUf = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TomaUf))
            {
                varPartner.CodUf = pclsDoc?.TomaUf;
            }

            varCod = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.CEP?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodCep = varCod;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xBairro))
            {
                varPartner.Bairro = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xBairro;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xLgr))
            {
                varPartner.Lograd = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xLgr;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.nro))
            {
                varPartner.Numero = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.nro;
            }

            if (!clsFunction.IsEmpty(pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xCpl))
            {
                varPartner.Complt = pclsCTeProc?.CTe?.infCte?.toma?.enderToma?.xCpl;
            }

            return varPartner;
        }

        /// <summary>
        /// Merges an NF-e issuer into the stored partner for EmitID. This version also copies the
        /// municipal registration (IM), with a fallback to the document.
        /// </summary>
        public static async Task<Partner> funcGetNFePartnerEmitAsync(Document pclsDoc, NFe.Classes.nfeProc pclsNFeProc)
        {
            clsDataPartner varclsDataPartner = new clsDataPartner();

            // Keyed by the issuer identifier, as in the CT-e issuer merge; pclsDoc must not be
            // null.
            Partner varPartner = await varclsDataPartner.funcGetItemByKeyAsync(pclsDoc.EmitID);
            if (varPartner == null)
            {
                varPartner = new Partner();
            }

            // Each field uses the same precedence as the CT-e merges: XML first, then the
            // document, then the stored value.
            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.xNome))
            {
                varPartner.Name = pclsNFeProc?.NFe?.infNFe?.emit?.xNome;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitNome))
            {
                varPartner.Name = pclsDoc?.EmitNome;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.IE))
            {
                varPartner.InscEst = pclsNFeProc?.NFe?.infNFe?.emit?.IE;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitIE))
            {
                varPartner.InscEst = pclsDoc?.EmitIE;
            }

            string varCod = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.cMun?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodMun = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitcMun))
            {
                varPartner.CodMun = pclsDoc?.EmitcMun;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xMun))
            {
                varPartner.DesMun = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xMun;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitxMun))
            {
                varPartner.DesMun = pclsDoc?.EmitxMun;
            }

            varCod = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.UF?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodUf = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitUf))
            {
                varPartner.CodUf = pclsDoc?.EmitUf;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.IM))
            {
                varPartner.CodIMun = pclsNFeProc?.NFe?.infNFe?.emit?.IM;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.EmitIM))
            {
                varPartner.CodIMun = pclsDoc?.EmitIM;
            }

            // The NF-e phone is converted with ToString before the check, so a non-text phone
            // value is stored as its text form.
            varCod = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.fone?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.FoneNum = varCod;
            }

            // CEP is compared and copied as it stands, with no ToString, unlike the CT-e merges.
            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.CEP))
            {
                varPartner.CodCep = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.CEP;
            }

            // Bairro comes only from the XML here; this NF-e issuer merge reads no document field
            // for it, while the CT-e issuer merge falls back to EmitxBairro.
            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xBairro))
            {
                varPartner.Bairro = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xBairro;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xLgr))
            {
                varPartner.Lograd = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xLgr;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.nro))
            {
                varPartner.Numero = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.nro;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xCpl))
            {
                varPartner.Complt = pclsNFeProc?.NFe?.infNFe?.emit?.enderEmit?.xCpl;
            }

            return varPartner;
        }
        /// <summary>
        /// Merges an NF-e recipient into the stored partner for DestinID. CEP and Bairro also fall
        /// back to the document; IM comes only from the XML.
        /// </summary>
        public static async Task<Partner> funcGetNFePartnerDestinAsync(Document pclsDoc, NFe.Classes.nfeProc pclsNFeProc)
        {
            clsDataPartner varclsDataPartner = new clsDataPartner();

            // Keyed by DestinID; pclsDoc must not be null.
            Partner varPartner = await varclsDataPartner.funcGetItemByKeyAsync(pclsDoc.DestinID);
            if (varPartner == null)
            {
                varPartner = new Partner();
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.xNome))
            {
                varPartner.Name = pclsNFeProc?.NFe?.infNFe?.dest?.xNome;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinNome))
            {
                varPartner.Name = pclsDoc?.DestinNome;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.IE))
            {
                varPartner.InscEst = pclsNFeProc?.NFe?.infNFe?.dest?.IE;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinIE))
            {
                varPartner.InscEst = pclsDoc?.DestinIE;
            }

            string varCod = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.cMun?.ToString();
            if (!clsFunction.IsEmpty(varCod))
            {
                varPartner.CodMun = varCod;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestincMun))
            {
                varPartner.CodMun = pclsDoc?.DestincMun;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xMun))
            {
                varPartner.DesMun = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xMun;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinxMun))
            {
                varPartner.DesMun = pclsDoc?.DestinxMun;
            }

            // UF is used directly as text here, without ToString.
            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.UF))
            {
                varPartner.CodUf = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.UF;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinUf))
            {
                varPartner.CodUf = pclsDoc?.DestinUf;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.IM))
            {
                varPartner.CodIMun = pclsNFeProc?.NFe?.infNFe?.dest?.IM;
            }
            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.CEP))
            {
                varPartner.CodCep = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.CEP;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinCEP))
            {
                varPartner.CodCep = pclsDoc?.DestinCEP;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xBairro))
            {
                varPartner.Bairro = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xBairro;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.DestinBairro))
            {
                varPartner.Bairro = pclsDoc?.DestinBairro;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xLgr))
            {
                varPartner.Lograd = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xLgr;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.nro))
            {
                varPartner.Numero = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.nro;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xCpl))
            {
                varPartner.Complt = pclsNFeProc?.NFe?.infNFe?.dest?.enderDest?.xCpl;
            }

            return varPartner;
        }
        /// <summary>
        /// Merges an NF-e carrier into the stored partner for TranspID. The municipality code comes
        /// only from the document, because it is not read from transporta.
        /// </summary>
        public static async Task<Partner> funcGetNFePartnerTranspAsync(Document pclsDoc, NFe.Classes.nfeProc pclsNFeProc)
        {
            clsDataPartner varclsDataPartner = new clsDataPartner();

            // Keyed by TranspID; pclsDoc must not be null.
            Partner varPartner = await varclsDataPartner.funcGetItemByKeyAsync(pclsDoc.TranspID);
            if (varPartner == null)
            {
                varPartner = new Partner();
            }

            // Only name, IE, municipality name and UF are read from transp.transporta. Address,
            // CEP, Bairro and phone are not set by this merge.
            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.xNome))
            {
                varPartner.Name = pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.xNome;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TranspNome))
            {
                varPartner.Name = pclsDoc?.TranspNome;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.IE))
            {
                varPartner.InscEst = pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.IE;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TranspIE))
            {
                varPartner.InscEst = pclsDoc?.TranspIE;
            }

            if (!clsFunction.IsEmpty(pclsDoc?.TranspcMun))
            {
                varPartner.CodMun = pclsDoc?.TranspcMun;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.xMun))
            {
                varPartner.DesMun = pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.xMun;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TranspxMun))
            {
                varPartner.DesMun = pclsDoc?.TranspxMun;
            }

            if (!clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.UF))
            {
                varPartner.CodUf = pclsNFeProc?.NFe?.infNFe?.transp?.transporta?.UF;
            }
            else if (!clsFunction.IsEmpty(pclsDoc?.TranspUf))
            {
                varPartner.CodUf = pclsDoc?.TranspUf;
            }

            // transporta carries no IM; dest's IM is the carrier's only when the carrier is the recipient.
            if (!clsFunction.IsEmpty(pclsDoc?.TranspID) && clsFunction.IsEqual(pclsDoc?.TranspID, pclsDoc?.DestinID) && !clsFunction.IsEmpty(pclsNFeProc?.NFe?.infNFe?.dest?.IM))
            {
                // TranspID and DestinID both "A" with dest.IM "B" gives CodIMun "B"; when the
                // carrier is a different party, the stored CodIMun is kept.
                varPartner.CodIMun = pclsNFeProc?.NFe?.infNFe?.dest?.IM;
            }

            return varPartner;
        }

        /// <summary>
        /// An empty return means the connection is allowed. A branch whose Environment is "2"
        /// returns early without the checks. The vendor test databases (matched by
        /// connection-string name) and demo mode add a warning that callers treat as blocking.
        /// </summary>
        public static clsReturn funcConnectToSefazIsEnabled(Filial pclsFilial = null)
        {
            // Warnings are the only messages this method adds. The connection-string read below
            // sits outside any try block, so its exceptions reach the caller.
            clsReturn varclsReturnFunc = new clsReturn();

            // A null branch skips this early exit, so the checks below always run when no branch
            // is given.
            if (pclsFilial != null && clsFunction.IsEqual(pclsFilial.Environment, "2"))
            {
                return varclsReturnFunc;
            }

            clsDbaFactory varclsDbaFactory = new clsDbaFactory();
            // The connection string is lowered, so the lowercase database names listed below match
            // however the string is cased.
            string varFilter = varclsDbaFactory.funcGetDbaCStr().ToLower();

            // The test-database check runs first; when it matches, the demo-mode check is skipped
            // and only one warning is added.
            if (clsFunction.Contains(varFilter, "zalsaria_comercial", "zalsaria_produto", "zalsaria_suporte", false))
            {
                varclsReturnFunc.AddWarn("Não possível conectar na SEFAZ via Ambiente de Testes da Zalsaria");
            }
            else if (clsFunction.isDemoMode)
            {
                varclsReturnFunc.AddWarn("Não possível conectar na SEFAZ via Ambiente de Demonstração da Zalsaria");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Appends a diagnostic message of type "E" and number "99999" listing the branch, the
        /// filter and the date range. The same clsReturn is returned for chaining.
        /// </summary>
        public static clsReturn funcDFeGoStackMessage(clsReturn pclsReturn, FilialView pclsFilial, DateTime pDateBegin, DateTime pDateEndOf)
        {
            // The filter text is whatever an earlier step stored under "WebFilter" in the same
            // return object.
            string varTheFilter = pclsReturn.GetValue("WebFilter");

            string varMessage = "Filial : " + pclsFilial.CNPJ + " - " + pclsFilial.Nome + Environment.NewLine;
            varMessage += "Filtro : " + varTheFilter + Environment.NewLine;
            // Only the date part of each bound is printed, in yyyy-MM-dd form; the time is
            // dropped.
            varMessage += string.Format("Início : {0:yyyy-MM-dd}{1}", pDateBegin, Environment.NewLine);
            varMessage += string.Format("Fim : {0:yyyy-MM-dd}{1}", pDateEndOf, Environment.NewLine);

            // The message is appended to the caller's return object itself, so pclsReturn is
            // changed in place.
            clsMessage varclsMessage = new clsMessage("E", "99999", varMessage, null, "");
            pclsReturn.AddMessage(varclsMessage);

            return pclsReturn;
        }
        /// <summary>
        /// Returns a pooled HttpClient keyed by host and TLS protocol. The semaphore serializes
        /// creation, because ServicePointManager.SecurityProtocol is process-wide and the pool must
        /// not build the same key twice.
        /// </summary>
        public static async Task<HttpClient> funcGetHttpClientAsync(string pUrl, SecurityProtocolType pProtoc, bool pUseBuffer)
        {
            // Assigned on every path that reaches the final return; the cached-client path returns
            // from inside the try.
            HttpClient varHttpClient;
            try
            {

                bool varExitLoop = false;
                while (!varExitLoop)
                {
                    // The semaphore is polled once a second rather than awaited directly. Between
                    // the CurrentCount check and WaitAsync another caller can still take the slot;
                    // WaitAsync then simply waits.
                    if (_semaphore.CurrentCount <= 0)
                    {
                        // Each poll waits a full second even when the slot frees sooner, so a busy
                        // pool can add up to a second of delay per waiter.
                        await Task.Delay(TimeSpan.FromSeconds(1));
                        continue;
                    }
                    else
                    {
                        // WaitAsync has no timeout or cancellation, so a caller that gets here
                        // waits until the current holder releases the slot.
                        await _semaphore.WaitAsync();
                        break;
                    }
                }

                // The URL must be absolute, or new Uri throws UriFormatException; the slot is
                // already held at that point and the finally block still releases it.
                Uri ur = new Uri(pUrl);
                // The pool key is the host plus the enum name of the protocol, so host H with
                // Tls12 gives "H-Tls12". Different paths on one host share a client, and one host
                // used with two protocols gets two clients.
                string varHttpKey = string.Format("{0}-{1}", ur.Host, pProtoc);

                // When pUseBuffer is false, the cached client for this host and protocol is
                // discarded so that a fresh handler (new proxy and timeout) is built.
                if (!pUseBuffer)
                {
                    clsHttpClientManager.Remove(varHttpKey);
                }

                // A null result means no client is pooled under this key yet, so a new handler is
                // built below.
                varHttpClient = clsHttpClientManager.Get(varHttpKey);
                if (varHttpClient != null)
                {
                    return varHttpClient;
                }

                // The protocol is set globally right before the handler is created, so the new
                // connection negotiates with it.
                ServicePointManager.SecurityProtocol = pProtoc;
                HttpClientHandler handler = new HttpClientHandler();
                // The proxy from the proxy service is fixed into this handler. A cached client
                // keeps it until a call with pUseBuffer false removes the key.
                handler.Proxy = await clsProxyService.funcGetWebProxyAsync();
                varHttpClient = clsHttpClientManager.Get(varHttpKey, handler);
                // The timeout comes from the cached parameter, so every new client gets the same
                // value: 100 seconds unless it is configured.
                varHttpClient.Timeout = await funcGetWebTimeOutAsync();

            }
            finally
            {
                // The finally block also runs on the early return of a cached client, so the slot
                // is always released.
                _semaphore.Release(); // Libera o semáforo no final
            }

            return varHttpClient;
        }
        /// <summary>
        /// The timeout parameter is read once and cached for the life of the process. A missing
        /// value or a read failure falls back to 100 seconds.
        /// </summary>
        public static async Task<TimeSpan> funcGetWebTimeOutAsync()
        {
            try
            {
                if (_WebRequestTimeOut == null)
                {
                    clsDataParameter varclsDataParam = new clsDataParameter();
                    // The parameter is read only while the cache is null; once the cache is set,
                    // even to "100", it is not read again.
                    _WebRequestTimeOut = await varclsDataParam.funcGetAsync("HttpClientRequestTimeout", true, true, false);
                }

                if (clsFunction.IsEmpty(_WebRequestTimeOut))
                {
                    _WebRequestTimeOut = "100";
                }
            }
            catch
            {
                _WebRequestTimeOut = "100";
            }

            // "100" becomes TimeSpan.FromSeconds(100); the parameter is whole seconds.
            return TimeSpan.FromSeconds(clsFunction.funcConvStrToInt(_WebRequestTimeOut));
        }
        /// <summary>
        /// Remembers the first TLS protocol that worked for a host, both in memory and as a stored
        /// parameter. Later calls for the same host return at once without overwriting it.
        /// </summary>
        public static async Task<bool> funcSetWebProtAsync(string pUrlService, SecurityProtocolType pclsProtoc)
        {
            clsDataParameter varclsDataParam = new clsDataParameter();

            // new Uri throws on a relative or malformed address before any cache or parameter is
            // touched.
            Uri varUrl = new Uri(pUrlService);
            string varWebHost = varUrl.Host;
            // The enum is stored as its integer, e.g. Tls12 as "3072", which
            // funcGetWebProtListAsync casts back with int.Parse.
            string varProtoc = Convert.ToInt32(pclsProtoc).ToString();
            string varObjKey = "API-PROTOCOL-" + varWebHost;

            try
            {
                // A host already known in memory is left untouched: neither the memory entry nor
                // the stored parameter is updated, so a later, different protocol for that host is
                // ignored for the rest of the process.
                if (_ProtocList.ContainsKey(varObjKey))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                _ProtocList.TryAdd(varObjKey, varProtoc);
            }
            catch
            {
            }

            try
            {
                // The stored parameter lets a later process start with the same choice through
                // funcGetWebProtListAsync. A failed write is ignored, and the method still returns
                // true.
                await varclsDataParam.funcSetAsync(varObjKey, varProtoc);
            }
            catch
            {
            }

            return true;
        }
        /// <summary>
        /// Chooses the TLS protocols to try for a host. The order is: the in-memory cache (only
        /// when pUserBuffer is set), then the stored parameter, then a default. Hosts whose key
        /// contains "satsp." default to Tls12; all others default to SystemDefault.
        /// </summary>
        public static async Task<List<SecurityProtocolType>> funcGetWebProtListAsync(string pUrlService, bool pUserBuffer = true)
        {
            clsDataParameter varclsDataParam = new clsDataParameter();

            Uri varUrl = new Uri(pUrlService);
            string varWebHost = varUrl.Host;
            string varProtoc = string.Empty;

            List<SecurityProtocolType> varProtocolTypes = new List<SecurityProtocolType>();

            string varObjKey = "API-PROTOCOL-" + varWebHost;

            try
            {
                // With pUserBuffer false the memory map is skipped, so the stored parameter and
                // the defaults decide even when a protocol is cached.
                if (pUserBuffer)
                {
                    _ProtocList.TryGetValue(varObjKey, out varProtoc);
                }
            }
            catch
            {
                varProtoc = string.Empty;
            }
            // TryGetValue leaves null in the out value when the key is missing; funcGetValue turns
            // that null into "".
            varProtoc = clsFunction.funcGetValue(varProtoc, "");

            if (!clsFunction.IsEmpty(varProtoc))
            {
                // The cached value is the integer form written by funcSetWebProtAsync. A value
                // that is not an integer makes int.Parse throw here.
                varProtocolTypes.Add((SecurityProtocolType)int.Parse(varProtoc));
            }

            // A cached protocol is returned alone, with no alternatives to try.
            if (varProtocolTypes.Count > 0)
            {
                return varProtocolTypes;
            }

            try
            {
                // The stored parameter is read on every call that gets past the memory check. Its
                // value is not copied into the memory map here.
                varProtoc = await varclsDataParam.funcGetAsync(varObjKey, true, false, false);
            }
            catch
            {
                varProtoc = string.Empty;
            }

            SecurityProtocolType varProtocType = SecurityProtocolType.SystemDefault;
            if (!clsFunction.IsEmpty(varProtoc))
            {
                // A stored value is cast back from the integer text that funcSetWebProtAsync
                // writes.
                varProtocType = (SecurityProtocolType)int.Parse(varProtoc);
            }
            else if (funcIsApiProtocolIsSATSsSAPandProtocolIsEmpty(varProtoc, varObjKey))
            {
                varProtocType = SecurityProtocolType.Tls12;
            }

            // The single choice is expanded by funcGetProtocolTypeList into the list returned to
            // the caller.
            varProtocolTypes = clsFunction.funcGetProtocolTypeList(varProtocType);

            return varProtocolTypes;
        }
        /// <summary>
        /// True only when no protocol is stored and the host key contains "satsp.".
        /// </summary>
        private static bool funcIsApiProtocolIsSATSsSAPandProtocolIsEmpty(string pProtoc, string pObjKey)
        {
            if (clsFunction.IsEmpty(pProtoc))
            {
                if (pObjKey.Contains("satsp."))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves a JPEG of the desktop into the temp folder, but only while the application is
        /// active; otherwise an empty path is returned. Errors are swallowed except for admins, who
        /// get the exception.
        /// </summary>
        public static string funcGetUserScreen()
        {
            string varRelativeFile = string.Empty;
            try
            {
                clsWindowsHelper varclsWindowsHelper = new clsWindowsHelper();
                // An inactive application returns "" before anything is captured.
                if (!varclsWindowsHelper.isActiveApplication())
                {
                    return varRelativeFile;
                }

                clsFileManager varclsFileManager = new clsFileManager();

                System.Drawing.Image varImage;
                varImage = clsPrintScreen.CaptureDesktop();

                varRelativeFile = varclsFileManager.funcGetTemporaryFolder();
                // The file name is fixed, so each call overwrites the previous capture in the temp
                // folder.
                varRelativeFile += @"\ScreenData.jpg";
                varRelativeFile = clsFunction.funcFixFilePath(varRelativeFile);

                // The previous capture is deleted first so that Save never fails on an existing
                // file.
                if (File.Exists(varRelativeFile))
                {
                    File.Delete(varRelativeFile);
                }

                varImage.Save(varRelativeFile, ImageFormat.Jpeg);
            }
            catch
            {
                // Non-admins have the error swallowed. A failure after the path was built, for
                // example while saving, still returns that path, so a returned path does not prove
                // the file was written.
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
            }

            return varRelativeFile;
        }
        /// <summary>
        /// Full hard sync of every branch and certificate, used for recovery. A null branch selects
        /// all of them.
        /// </summary>
        public static async Task<clsReturn> funcRecoveryWebDataAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The cast selects the FilialView overload; a bare null would match both the
                // string and the FilialView overloads and the call would be ambiguous.
                varclsReturnFunc = await funcSyncWebDataAsync((FilialView)null, true);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
            }
            catch (Exception ex)
            {
                // This catch only guards the call itself, because the FilialView overload already
                // turns its own exceptions into messages on its result.
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Resolves the identifier to a branch and delegates to the FilialView overload. When the
        /// lookup returns null, that overload syncs every branch and certificate, not none.
        /// </summary>
        public static async Task<clsReturn> funcSyncWebDataAsync(string pFilial, bool pHardSync, string pCertSerial = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();
            
            try
            {
                FilialView varclsFilial = await funcGetFilialAsync(pFilial);
                varclsReturnFunc = await funcSyncWebDataAsync(varclsFilial, pHardSync, pCertSerial);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Throttles marketing banners. No banner is shown within 15 minutes of any banner, none
        /// while this banner is suspended, and none until pDaysToWait days have passed since this
        /// banner was last shown.
        /// </summary>
        public static async Task<bool> funcIsToShowBannerTimerAsync(string pBannerID, int pDaysToWait = 1)
        {
            Boolean varIsToShowBanner = false;
            clsDataConfig varclsDataConfig = new clsDataConfig();

            // The configuration is loaded first, most likely so that its buffered read is primed
            // before the parameter reads below. The result is not used.
            await varclsDataConfig.funcGetItemByKeyAsync("", true);

            DateTime varDtCurrent = DateTime.Now;
            // This last-show date is one global parameter for all banners, which is what enforces
            // the 15-minute gap between any two banners.
            string varDtLastShowBanner = await _clsDataParam.funcGetAsync("BANNER-LAST-SHOW-DATE", true, false, false);
            // With no stored last-show date, the default is 15 minutes ago, which passes the "<
            // 15" test exactly.
            DateTime varDtLimToShowBanner = varDtCurrent.AddMinutes(-15);
            if (!clsFunction.IsEmpty(varDtLastShowBanner))
            {
                varDtLimToShowBanner = clsFunction.funcGetDateTime(varDtLastShowBanner);
            }
            // A banner shown 10 minutes ago gives 10 < 15, so the method returns false; after 20
            // minutes this check passes.
            if (varDtCurrent.Subtract(varDtLimToShowBanner).TotalMinutes < 15)
            {
                return false;
            }

            DateTime varDtSuspUntil = varDtCurrent;
            // The suspension date is per banner, stored under the key that clsMktBannerMetadata
            // builds for pBannerID.
            string varDtSuspBanner = await _clsDataParam.funcGetAsync(clsMktBannerMetadata.funcGetLegacyNextShowParamKey(pBannerID), true, false, false);
            if (!clsFunction.IsEmpty(varDtSuspBanner))
            {
                varDtSuspUntil = clsFunction.funcGetDateTime(varDtSuspBanner);
            }
            // A suspension date later than now blocks the banner; one at or before now lets the
            // checks continue.
            if (varDtSuspUntil > varDtCurrent)
            {
                return false;
            }

            // The default of one day ago lets a never-shown banner pass with the default
            // pDaysToWait of 1, since 1 >= 1.
            DateTime varDtLastShow = varDtCurrent.AddDays(-1);
            string varDtLastShowStr = await _clsDataParam.funcGetAsync(clsMktBannerMetadata.funcGetLegacyLastShowParamKey(pBannerID), true, false, false);
            if (!clsFunction.IsEmpty(varDtLastShowStr))
            {
                varDtLastShow = clsFunction.funcGetDateTime(varDtLastShowStr);
            }
            // A last-show date in the future is treated as one day ago, so clock skew cannot block
            // the banner indefinitely.
            if (varDtLastShow > varDtCurrent)
            {
                varDtLastShow = varDtCurrent.AddDays(-1);
            }

            // Fractional days count: a last show 36 hours ago gives 1.5, which passes for
            // pDaysToWait 1 and fails for 2.
            double varDays = varDtCurrent.Subtract(varDtLastShow).TotalDays;

            if (varDays >= pDaysToWait)
            {
                varIsToShowBanner = true;
            }
            else
            {
                varIsToShowBanner = false;
            }

            // The method only reads dates; it writes no new show date, so recording the show is
            // left to the caller.
            return varIsToShowBanner;
        }
        /// <summary>
        /// Pushes branches, certificates and outbound scan headers to the web service. With a null
        /// branch everything is sent. Errors from each stage are collected, and later stages still
        /// run.
        /// </summary>
        public static async Task<clsReturn> funcSyncWebDataAsync(FilialView pclsFilial, bool pHardSync, string pCertSerial = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // An exception at any stage lands in the single catch below and skips every later
            // stage; only HasError results let the later stages continue.
            clsDataSyncService varclsDataSync = new clsDataSyncService();
            clsDataParameter varclsDataParam = new clsDataParameter();

            try
            {
                List<FilialView> varFilialList = new List<FilialView>();
                if (pclsFilial == null)
                {
                    // With no branch, the whole branch list is read and every later stage works on
                    // all branches.
                    varFilialList = await _clsDataFilial.funcGetListAsync(true);
                }
                else
                {
                    varFilialList.Add(pclsFilial);
                }

                clsReturn varclsReturnTem = await varclsDataSync.funcSendListNowAsync(varFilialList, pHardSync);
                // Only failing results are merged, so success messages from the sync service are
                // not kept.
                if (varclsReturnTem.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTem);
                }

                clsDataCertContent varclsDataCertContent = new clsDataCertContent();
                clsDataCertificate varclsDataCertificate = new clsDataCertificate();

                List<CertContent> varCertContList = new List<CertContent>();
                if (pclsFilial == null)
                {
                    varCertContList = await varclsDataCertContent.funcGetListAsync();
                }
                else
                {
                    // The branch's Certificado value is the key into the certificate-content
                    // store.
                    CertContent varclsCertContent = await varclsDataCertContent.funcGetItemByKeyAsync(pclsFilial.Certificado);
                    if (varclsCertContent != null)
                    {
                        varCertContList.Add(varclsCertContent);
                    }
                }

                // A certificate serial passed by the caller is added even when it is not the
                // branch's current certificate, so a newly chosen certificate reaches the server
                // too.
                if (!clsFunction.IsEmpty(pCertSerial))
                {
                    if (!varCertContList.Any(r => clsFunction.IsEqual(r.Serial, pCertSerial)))
                    {
                        CertContent varclsCertContent = await varclsDataCertContent.funcGetItemByKeyAsync(pCertSerial);
                        if (varclsCertContent != null)
                        {
                            varCertContList.Add(varclsCertContent);
                        }
                    }
                }

                // Certificate contents are converted into Certificate rows only when no row exists
                // yet. Existing rows are never refreshed here.
                foreach (CertContent varclsCertContent in varCertContList)
                {
                    // funcGetCertificateAsync returns the stored row when the serial is already
                    // known, so the check below finds it and only newly built rows are inserted.
                    // Opening a PFX with a wrong password throws, which ends the whole sync in the
                    // catch.
                    Certificate varclsCertificate = await funcGetCertificateAsync(varclsCertContent);
                    if (varclsCertificate != null)
                    {
                        Certificate varclsCertCheck = await varclsDataCertificate.funcGetItemByKeyAsync(varclsCertificate.CrtSerial);
                        if (varclsCertCheck == null)
                        {
                            await varclsDataCertificate.funcInsertAsync(varclsCertificate);
                        }
                    }
                }

                List<Certificate> varCertificateList = new List<Certificate>();
                if (pclsFilial == null)
                {
                    varCertificateList = await varclsDataCertificate.funcGetListAsync();
                }
                else
                {
                    // With a branch given, the list sent holds only the Certificate stored under
                    // the branch's Certificado key.
                    Certificate varclsCertificate = await varclsDataCertificate.funcGetItemByKeyAsync(pclsFilial.Certificado);
                    if (varclsCertificate != null)
                    {
                        varCertificateList.Add(varclsCertificate);
                    }
                }

                varclsReturnTem = await varclsDataSync.funcSendListNowAsync(varCertificateList, pHardSync);
                if (varclsReturnTem.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTem);
                }

                clsDataScanOutHead varclsDataOutHead = new clsDataScanOutHead();
                List<ScanOutHead> varObjList = new List<ScanOutHead>();
                foreach (FilialView varclsFilial in varFilialList)
                {
                    // Scan headers are read per branch CNPJ and merged into one list, which is
                    // sent in a single call.
                    List<ScanOutHead> varObjListTem = await varclsDataOutHead.funcGetListAsync(varclsFilial.CNPJ);
                    foreach (ScanOutHead varObj in varObjListTem)
                    {
                        // Scan headers with no state inherit the branch's state before they are
                        // sent.
                        if (clsFunction.IsEmpty(varObj.DocState))
                        {
                            varObj.DocState = varclsFilial.Estado;
                        }

                        // The DocState change is made only on the objects being sent; nothing here
                        // saves it back locally.
                        varObjList.Add(varObj);
                    }
                }

                varclsReturnTem = await varclsDataSync.funcSendListNowAsync(varObjList, pHardSync);
                if (varclsReturnTem.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTem);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// A document needs manifestation only when all of these hold: the setting is not a
        /// negative word, the document was received rather than issued, its model is NF-e, it has a
        /// fiscal registration date, and it has no confirmation manifest yet.
        /// </summary>
        public static bool funcIsToManifest(Document pclsDoc, string pIsToConfirm)
        {
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            // An empty setting disables manifestation. Any other text that is not one of the four
            // negative words below, such as "X" or "yes", enables it.
            if (clsFunction.IsEmpty(pIsToConfirm))
            {
                return false;
            }

            if (clsFunction.IsEqual(pIsToConfirm, "no", true))
            {
                return false;
            }

            if (clsFunction.IsEqual(pIsToConfirm, "false", true))
            {
                return false;
            }

            if (clsFunction.IsEqual(pIsToConfirm, "não", true))
            {
                return false;
            }

            if (clsFunction.IsEqual(pIsToConfirm, "nao", true))
            {
                return false;
            }

            // A non-empty Emitida marks a document the branch issued itself, which is excluded.
            if (!clsFunction.IsEmpty(pclsDoc.Emitida))
            {
                return false;
            }

            if (!clsFunction.funcIsNFe(pclsDoc.Model))
            {
                return false;
            }

            // A document without a fiscal registration date is not manifested, so registration
            // must come first.
            if (clsFunction.IsEmpty(pclsDoc.DtRegFisc))
            {
                return false;
            }

            // A ManifCode that IsNFeConfirm accepts means confirmation was already sent, so the
            // document is not manifested again.
            if (varclsDFeCodes.IsNFeConfirm(pclsDoc.ManifCode))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Saves a document key under the issuing branch. When the payer is a different known
        /// branch, the key is also saved under that branch with the issuer step skipped. Unknown
        /// issuers, unknown key types and unknown payers return quietly without an error.
        /// </summary>
        public static async Task<clsReturn> funcTryAddDocKeyAsync(string pTomaId, string pDocKey, string pSysType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDataDoc varclsDataDoc = new clsDataDoc();

            try
            {
                // The issuer identifier is read from the key itself. A key it cannot read yields
                // an empty value and a quiet return.
                string varEmitCNPJ = clsFunction.funcGetDFeIdent(pDocKey);
                if (clsFunction.IsEmpty(varEmitCNPJ))
                {
                    return varclsReturnFunc;
                }

                FilialView varclsFilialEmit = await funcGetFilialAsync(varEmitCNPJ);
                if (varclsFilialEmit == null)
                {
                    return varclsReturnFunc;
                }

                // The handler is chosen from the configuration and the key, so each document type
                // saves its key through its own intXmlObject.
                Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                clsXmlFactory varclsXmlFactory = new clsXmlFactory();

                intXmlObject varHandler = varclsXmlFactory.funcGetClassByKey(varclsConfig, pDocKey, false);
                if (varHandler == null)
                {
                    return varclsReturnFunc;
                }

                // The Document is built from the key for the issuer's branch and handed to the
                // handler together with that branch.
                Document varclsDoc = varclsDataDoc.funcGetDocFromKey(varclsFilialEmit.CNPJ, pDocKey);
                clsDocKeyOption varclsOption = new clsDocKeyOption()
                {
                    ParFilial = varclsFilialEmit,
                    ParRootKey = pDocKey,
                    ParDocData = varclsDoc,
                    ParDFeSource = pSysType
                };

                varclsReturnFunc = await varHandler.funcSaveDocKeyAsync(varclsOption);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // ActionDone is set after the first save, so it stays true even when the payer
                // copy is skipped.
                varclsReturnFunc.ActionDone = true;

                // When the payer is the issuer itself, the second save is not needed and the
                // method stops here.
                if (clsFunction.IsEqual(pTomaId, varclsFilialEmit.CNPJ))
                {
                    return varclsReturnFunc;
                }

                FilialView varclsFilialTom = await funcGetFilialAsync(pTomaId);
                if (varclsFilialTom == null)
                {
                    return varclsReturnFunc;
                }

                // The payer copy is a separate Document built for the payer's branch. TomaID and
                // EmitID are set on it explicitly so that both parties appear on that record.
                varclsDoc = varclsDataDoc.funcGetDocFromKey(pTomaId, pDocKey);
                varclsDoc.TomaID = pTomaId;
                varclsDoc.EmitID = varclsFilialEmit.CNPJ;

                varclsOption = new clsDocKeyOption()
                {
                    ParFilial = varclsFilialTom,
                    ParRootKey = pDocKey,
                    ParDocData = varclsDoc,
                    ParDFeSource = pSysType,
                    ParSkipEmit = true
                };

                varclsReturnFunc = await varHandler.funcSaveDocKeyAsync(varclsOption);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Downloads the alert page, strips the embedded chat-widget script snippets, and writes
        /// the result to a temp HTML file whose path is returned. Errors leave an empty path,
        /// except for admins.
        /// </summary>
        public static async Task<string> funcGetAlertContentAsync(string pAltPageUrl)
        {
            string varFilePath = string.Empty;
            try
            {
                WebClient varWebClient = new WebClient();
                varWebClient.Proxy = await clsProxyService.funcGetWebProxyAsync();
                Uri varNewsAlert = new Uri(pAltPageUrl);
                // The download runs synchronously on the calling thread; only the proxy lookup is
                // awaited.
                string varContent = varWebClient.DownloadString(varNewsAlert);

                // A null download becomes "", so the Replace calls below cannot throw.
                varContent = clsFunction.funcGetValue(varContent, "");
                // Each Replace removes one exact fragment. A fragment that differs by even one
                // space or quote stays in the page.
                varContent = varContent.Replace(@"var $zoho=$zoho || {};$zoho.salesiq = $zoho.salesiq ||" , "");
                varContent = varContent.Replace(@"{widgetcode:""<SALESIQ_WIDGET_CODE>"", values:{},ready:function(){}};" , "");
                varContent = varContent.Replace(@"var d=document;s=d.createElement(""script"");s.type=""text / javascript"";s.id=""zsiqscript"";s.defer=true;" , "");
                varContent = varContent.Replace(@"s.src=""https://salesiq.zoho.com/widget"";t=d.getElementsByTagName(""script"")[0];t.parentNode.insertBefore(s,t);d.write(""<div id='zsiqwidget'>"");" , "");

                clsFileManager varclsFileManager = new clsFileManager();
                varFilePath = varclsFileManager.funcGetTemporaryFolder();
                // A fixed name in the temp folder, so each call replaces the previous page.
                varFilePath += @"\AlertContent.html";
                varFilePath = clsFunction.funcFixFilePath(varFilePath);

                if (File.Exists(varFilePath))
                {
                    File.Delete(varFilePath);
                }

                using (StreamWriter varStreamTem = File.CreateText(varFilePath))
                {
                    varStreamTem.Write(varContent);
                    varStreamTem.Close();
                }
            }
            catch
            {
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
            }

            return varFilePath;
        }

        /// <summary>
        /// Returns the stored Certificate for this content's serial. Otherwise it builds one from
        /// the PFX bytes, using the decrypted password to open the file. The CNPJ is preferred as
        /// the identity, with the CPF used only when no CNPJ is present.
        /// </summary>
        public static async Task<Certificate> funcGetCertificateAsync(CertContent pclsObject)
        {
            clsDataCertificate varclsDataCertificate = new clsDataCertificate();
            clsSecurity varclsSecurity = new clsSecurity();

            if (pclsObject == null)
            {
                return null;
            }

            // The lookup uses the content's serial. A hit returns the stored row unchanged, so
            // nothing below is rebuilt for known certificates.
            Certificate varclsReturn = await varclsDataCertificate.funcGetItemByKeyAsync(pclsObject.Serial);
            if (varclsReturn != null)
            {
                return varclsReturn;
            }

            varclsReturn = new Certificate();

            // The stored password is decrypted only to open the PFX; the decrypted value is not
            // kept on the result.
            string varSecret = varclsSecurity.funcDecryptSymetric(pclsObject.Password, false);
            // X509Certificate2 throws a CryptographicException when the bytes or the password are
            // wrong, and this method does not catch it.
            var varCrtTem = new System.Security.Cryptography.X509Certificates.X509Certificate2(pclsObject.Content.ToArray(), varSecret);

            clsBaseAssinatura varclsBaseAssinatura = new clsBaseAssinatura();
            varclsBaseAssinatura.funcGetData(varCrtTem);

            // SerialNumber is the certificate serial as hex text, and it becomes the CrtSerial key
            // that funcSyncWebDataAsync looks rows up by.
            varclsReturn.CrtSerial = varCrtTem.SerialNumber;
            varclsReturn.CrtType = varclsBaseAssinatura.TipoCert.ToString();

            // With ECNPJ set, CrtIdent is the ECNPJ; with ECNPJ empty, the next check sets
            // CrtIdent to the ECPF.
            if (!clsFunction.IsEmpty(varclsBaseAssinatura.ECNPJ))
            {
                varclsReturn.CrtIdent = varclsBaseAssinatura.ECNPJ;
            }

            if (clsFunction.IsEmpty(varclsReturn.CrtIdent))
            {
                varclsReturn.CrtIdent = varclsBaseAssinatura.ECPF;
            }

            varclsReturn.CrtTitular = varclsBaseAssinatura.Titular;
            varclsReturn.CrtEmail = varclsBaseAssinatura.Email;
            varclsReturn.CrtIssuer = varclsBaseAssinatura.Issuer;

            // NotBefore and NotAfter are local times, and "zzz" appends the local UTC offset, such
            // as "-03:00".
            varclsReturn.CrtDtBegin = varCrtTem.NotBefore.ToString("yyyy-MM-ddTHH:mm:sszzz");
            varclsReturn.CrtDtEndOf = varCrtTem.NotAfter.ToString("yyyy-MM-ddTHH:mm:sszzz");

            // The certificate bytes are stored encrypted, and the password is copied in its
            // still-encrypted form.
            varclsReturn.CrtContent = varclsSecurity.funcEncryptBytesSymetric(pclsObject.Content.ToArray(), true);
            varclsReturn.CrtMastKey = pclsObject.Password;

            return varclsReturn;
        }

        /// <summary>
        /// Options for automatic inbound NF-e download. "X" is offered only when pDowComMan is true
        /// and "W" only when pDowComJur is true, and the blank choice is always added last.
        /// </summary>
        public static List<clsObjectType> funcGetInDowAutoNFeList(bool pDowComMan, bool pDowComJur)
        {
            List<clsObjectType> varResult = new List<clsObjectType>();

            if (pDowComMan)
            {
                varResult.Add(new clsObjectType { Value = "X", Name = "Download : Ciência da Operação + Download de XML" });
            }

            if (pDowComJur)
            {
                varResult.Add(new clsObjectType { Value = "W", Name = "Download : SEM Manifestação + COM validade jurídica" });
            }

            // The blank entry lets a combo box show "no automatic download".
            varResult.Add(new clsObjectType { Value = "", Name = "" });

            return varResult;
        }
        /// <summary>
        /// Unfiltered form: both download options, then the blank choice, in that order.
        /// </summary>
        public static List<clsObjectType> funcGetInDowAutoNFeList()
        {
            return new List<clsObjectType>
            {
                new clsObjectType{ Value="X", Name="Download : Ciência da Operação + Download de XML"}
                , new clsObjectType{ Value="W", Name="Download : SEM Manifestação + COM validade jurídica" }
                , new clsObjectType{ Value="", Name="" }
            };
        }
        /// <summary>
        /// Outbound documents offer only the "W" option plus the blank choice; "X" is not offered.
        /// </summary>
        public static List<clsObjectType> funcGetOutDowAutoDFeList()
        {
            return new List<clsObjectType>
            {
                new clsObjectType{ Value="W", Name="Download : SEM Manifestação + COM validade jurídica" }
                , new clsObjectType{ Value="", Name="" }
            };
        }

        /// <summary>
        /// Writes the configuration list as JSON to the temp config file, replacing any previous
        /// file. Errors are returned rather than thrown.
        /// </summary>
        public static clsReturn funcSaveTempConfigBuffer(List<Configuration> pConfigList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();

            try
            {
                // A null list serializes to the text "null", which funcLoadTempConfigBuffer reads
                // back as an empty list.
                string varJsonContent = JsonConvert.SerializeObject(pConfigList);

                string varConfigFilter = varclsFileManager.funcGetTempConfigFile();
                // If the write fails after this delete, no file is left behind, and the loader
                // treats a missing file as an empty list.
                if (File.Exists(varConfigFilter))
                {
                    File.Delete(varConfigFilter);
                }

                using (StreamWriter varStreamTem = File.CreateText(varConfigFilter))
                {
                    varStreamTem.Write(varJsonContent);
                    varStreamTem.Close();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// An empty list is returned when the file is missing or empty, or when it deserializes to
        /// null. Malformed JSON still throws.
        /// </summary>
        public static List<Configuration> funcLoadTempConfigBuffer()
        {
            clsFileManager varclsFileManager = new clsFileManager();
            List<Configuration> varConfigList = new List<Configuration>();
            string varConfigFilter = varclsFileManager.funcGetTempConfigFile();
            if (!File.Exists(varConfigFilter))
            {
                return varConfigList;
            }

            string varContent = File.ReadAllText(varConfigFilter);
            if (clsFunction.IsEmpty(varContent))
            {
                return varConfigList;
            }

            // Newtonsoft fills only the properties present in the file, so any others keep the
            // values the Configuration constructor gives them.
            varConfigList = JsonConvert.DeserializeObject<List<Configuration>>(varContent);
            if (varConfigList == null)
            {
                varConfigList = new List<Configuration>();
            }

            return varConfigList;
        }
        /// <summary>
        /// Removes the temp config file if it exists, so the next funcLoadTempConfigBuffer returns
        /// an empty list. Errors are returned in the result rather than thrown.
        /// </summary>
        public static clsReturn funcDeleteConfigBuffer()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();

            try
            {
                string varConfigFilter = varclsFileManager.funcGetTempConfigFile();
                if (File.Exists(varConfigFilter))
                {
                    File.Delete(varConfigFilter);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The base channel types are always offered. QUESTOR is offered only for SENDER, and the
        /// two marketplaces only for RECEIV. PLUGIN is offered when a loaded extension supports the
        /// requested direction, or either direction when none is requested.
        /// </summary>
        public static List<clsObjectType> funcGetChannelTypeList(string pProposal = "")
        {
            List<clsObjectType> varResult = new List<clsObjectType>();

            // The six base channel types are added in this fixed order, and the list is never
            // sorted, so this is the order in which they are shown.
            varResult.Add(new clsObjectType { Value = "FOLDER", Name = "Integração via Diretório" });
            varResult.Add(new clsObjectType { Value = "FTP", Name = "Integração via Ftp" });
            varResult.Add(new clsObjectType { Value = "EMAIL", Name = "Integração via E-mail" });
            varResult.Add(new clsObjectType { Value = "APIWEB", Name = "Integração via Api Web" });
            varResult.Add(new clsObjectType { Value = "APISOC", Name = "Integração via Api Socket" });
            varResult.Add(new clsObjectType { Value = "CDRIVE", Name = "Integração via Cloud Drive" });

            if (clsFunction.IsEqual(pProposal, "SENDER", "", false))
            {
                varResult.Add(new clsObjectType { Value = "QUESTOR", Name = "Integração via Questor SYN" });
            }

            varResult.Add(new clsObjectType { Value = "OMIE", Name = "Integração via Omie" });

            if (clsFunction.IsEqual(pProposal, "RECEIV", "", false))
            {
                varResult.Add(new clsObjectType { Value = "MLIVRE", Name = "Integração via Mercado Livre" });
            }

            if (clsFunction.IsEqual(pProposal, "RECEIV", "", false))
            {
                varResult.Add(new clsObjectType { Value = "BLING", Name = "Integração via Bling" });
            }

            // A plugin service is created on each call to ask whether any loaded extension offers
            // a sending or receiving channel.
            clsPluginService varclsPluginService = new clsPluginService();

            // The else-if chain adds the PLUGIN entry at most once, whatever the mix of proposal
            // and extension support.
            if (clsFunction.IsEmpty(pProposal) && varclsPluginService.HasChannelSender())
            {
                varResult.Add(new clsObjectType { Value = "PLUGIN", Name = "Integração via Extensão" });
            }
            else if (clsFunction.IsEmpty(pProposal) && varclsPluginService.HasChannelReceiver())
            {
                varResult.Add(new clsObjectType { Value = "PLUGIN", Name = "Integração via Extensão" });
            }
            else if (pProposal.Equals("SENDER") && varclsPluginService.HasChannelSender())
            {
                varResult.Add(new clsObjectType { Value = "PLUGIN", Name = "Integração via Extensão" });
            }
            else if (pProposal.Equals("RECEIV") && varclsPluginService.HasChannelReceiver())
            {
                varResult.Add(new clsObjectType { Value = "PLUGIN", Name = "Integração via Extensão" });
            }

            return varResult;
        }
        /// <summary>
        /// The two channel directions. Their values are the codes that funcGetChannelTypeList and
        /// funcIsTaskWithRoboCopy compare pProposal and Proposal against.
        /// </summary>
        public static List<clsObjectType> funcGetChannelProposalList()
        {
            return new List<clsObjectType>
            {
                new clsObjectType { Value = "RECEIV", Name = "Receber arquivos XML" },
                new clsObjectType { Value = "SENDER", Name = "Enviar arquivos XML" }
            };
        }

        /// <summary>
        /// External-system choices. Each Value is the code returned to the caller, and Name is only
        /// the display text.
        /// </summary>
        public static List<clsObjectType> funcGetExtSystTypeList()
        {
            List<clsObjectType> varResult = new List<clsObjectType>() {
                new clsObjectType{ Value="FISC-DOMINIO-FISC", Name="Thomson Reuters : Domínio Fiscal" },
                new clsObjectType{ Value="SAP-BUSINESS-ONE", Name="SAP : Business One" },
                new clsObjectType{ Value="SAP-ECC-HANA", Name="SAP : ECC / HANA" },
                new clsObjectType{ Value="UNI-SYSTEM-AGRO", Name="Unisystem : Compass e Mosayco" },
                new clsObjectType{ Value="PROC-TOTVS-PROTHEUS", Name="TOTVS : Protheus" },
                new clsObjectType{ Value="PROC-TOTVS-RMSISTEM", Name="TOTVS : RM Sistemas" },
                new clsObjectType{ Value="PROC-ALTERDATA-FISCAL", Name="ALTERDATA : Fiscal" },
                new clsObjectType{ Value="KSAGRO", Name="Kacique Sistemas : KSAgro" },
                new clsObjectType{ Value="AUDITOR_NET", Name="AS Sistemas: Auditor Net" },
                new clsObjectType{ Value="PROC-ECOSIS-GERENCIAL", Name="ECOSIS : Gerencial" },
                new clsObjectType{ Value="DATAPAR-RODOPAR", Name="DataPar : RodoPar Visual" },
                new clsObjectType{ Value="PROC-INFOR-LNSISTEM", Name="INFOR : LN Sistemas" },
                new clsObjectType{ Value="PROC-FISCAL-GENERIC", Name="ZALSARIA : Padrão" }
                , new clsObjectType{ Value="PROC-AGROTI-AGROTIS", Name="Agrotis : Gerencial" },
                new clsObjectType{ Value="PROC-VERSA-VERSATIL", Name="Versa : Versatil" },
                new clsObjectType{ Value="PROC-STARSOFT", Name="StarSoft: Gestão Fiscal" },
                new clsObjectType{ Value="Questor", Name="Questor : Questor" },
                new clsObjectType{ Value="PROC-FISCAL-SSPLUS", Name="SSPLUS : JHM" },
                new clsObjectType{ Value="PROC-FISCAL-AGROGESTAO", Name="Agro1 : AgroGestão" },
                new clsObjectType{ Value="PROC-FISCAL-WSGE", Name="WSGE : JDSystem" },
                new clsObjectType{ Value="PROC-GENESIS-ERP", Name="GENESIS : ERP" },
                new clsObjectType{ Value="PROC-LINX-APOLLO", Name="LINX : Linx Apollo" },
                new clsObjectType{ Value="SCI-UNICO", Name="SCI : Único" },
                new clsObjectType{ Value="PROC-FISCAL-VISTOSISTCALLISTO", Name="Visto Sistemas : Callisto" },
                new clsObjectType{ Value="ERP-Sisab", Name="ERP Sisab" },
                new clsObjectType{ Value="ERP-90-COMPOR", Name="90TI : ERP 90 Compor" },
                new clsObjectType{ Value="PROC-FISCAL-SQL-CUSTOM", Name="ZALSARIA : Customizada (SQL)" },
                new clsObjectType{ Value="PROC-TOTVS-WINTHOR", Name="TOTVS : WINTHOR" }
            };

            // Entries are sorted by display name, so their declaration order does not matter.
            varResult = varResult.OrderBy(r => r.Name).ToList();

            return varResult;
        }
        /// <summary>
        /// Database engine choices. pLocal adds two local engines and pMonitor hides five further
        /// types, and the result is sorted by display name.
        /// </summary>
        public static List<clsObjectType> funcGetExtSystDbaTypeList(bool pLocal = false, bool pMonitor = false)
        {
            List<clsObjectType> varResult = new List<clsObjectType>();

            varResult.Add(new clsObjectType { Value = "POSTGRESQL", Name = "POSTGRE SQL" });
            varResult.Add(new clsObjectType { Value = "MYSQL", Name = "MYSQL *ORACLE" });
            varResult.Add(new clsObjectType { Value = "SQLSERVER", Name = "SQL SERVER" });
            varResult.Add(new clsObjectType { Value = "ORACLE", Name = "ORACLE" });

            if (pLocal)
            {
                varResult.Add(new clsObjectType { Value = "SQLSRVLOC", Name = "SQL SERVER LOCALDB" });
                varResult.Add(new clsObjectType { Value = "SQLLITE", Name = "SQLLITE" });
            }

            if (!pMonitor)
            {
                varResult.Add(new clsObjectType { Value = "SYBASE", Name = "SYBASE SQL ANYWHERE" });
                varResult.Add(new clsObjectType { Value = "FIREBIRD", Name = "FIREBIRD" });
                varResult.Add(new clsObjectType { Value = "SAPHANA", Name = "SAP Hana" });
                varResult.Add(new clsObjectType { Value = "OLEDCON", Name = "MICROSOFT OLEDB" });
                varResult.Add(new clsObjectType { Value = "ODBCCON", Name = "MICROSOFT ODBC" });
            }

            varResult = varResult.OrderBy(r => r.Name).ToList();

            return varResult;
        }

        /// <summary>
        /// Scan intervals of one day or more. Each value carries its hour count, which
        /// funcGetTotalHours reads; for example, "EACH_120HOUR" gives 120.
        /// </summary>
        public static List<clsObjectType> funcGetDateList(bool pHasFiscalServer, bool pShowDisable = true)
        {
            List<clsObjectType> varResult = new List<clsObjectType>();

            varResult.Add(new clsObjectType { Value = "EACH_24HOUR", Name = "Buscar a cada 1 dia" });
            varResult.Add(new clsObjectType { Value = "EACH_36HOUR", Name = "Buscar a cada 1,5 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_48HOUR", Name = "Buscar a cada 2 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_72HOUR", Name = "Buscar a cada 3 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_96HOUR", Name = "Buscar a cada 4 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_120HOUR", Name = "Buscar a cada 5 dias" });

            // The manual-only option is hidden when a fiscal server runs the scans, or when the
            // caller suppresses it.
            if (!pHasFiscalServer & pShowDisable)
            {
                varResult.Add(new clsObjectType { Value = "SCAN_DISAB", Name = "Buscar manualmente" });
            }

            return varResult;
        }
        /// <summary>
        /// Same as funcGetDateList, with the intervals from 1 to 12 hours placed in front, so the
        /// list runs from the shortest interval to the longest.
        /// </summary>
        public static List<clsObjectType> funcGetTimeList(bool pHasFiscalServer, bool pShowDisable = true)
        {
            List<clsObjectType> varResult = new List<clsObjectType>();

            varResult.Add(new clsObjectType { Value = "EACH_1HOUR", Name = "Buscar a cada 1 hora" });
            varResult.Add(new clsObjectType { Value = "EACH_2HOUR", Name = "Buscar a cada 2 horas" });
            varResult.Add(new clsObjectType { Value = "EACH_3HOUR", Name = "Buscar a cada 3 horas" });
            varResult.Add(new clsObjectType { Value = "EACH_6HOUR", Name = "Buscar a cada 6 horas" });
            varResult.Add(new clsObjectType { Value = "EACH_12HOUR", Name = "Buscar a cada 12 horas" });
            varResult.Add(new clsObjectType { Value = "EACH_24HOUR", Name = "Buscar a cada 1 dia" });
            varResult.Add(new clsObjectType { Value = "EACH_36HOUR", Name = "Buscar a cada 1,5 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_48HOUR", Name = "Buscar a cada 2 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_72HOUR", Name = "Buscar a cada 3 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_96HOUR", Name = "Buscar a cada 4 dias" });
            varResult.Add(new clsObjectType { Value = "EACH_120HOUR", Name = "Buscar a cada 5 dias" });

            // The manual option appears only when there is no fiscal server and pShowDisable is
            // true.
            if (!pHasFiscalServer & pShowDisable)
            {
                varResult.Add(new clsObjectType { Value = "SCAN_DISAB", Name = "Buscar manualmente" });
            }

            return varResult;
        }

        /// <summary>
        /// Loads the branch's certificate through the shared certificate cache, by its Certificado
        /// key and CNPJ. pclsFilial must not be null, and both flags are passed through unchanged.
        /// </summary>
        public static async Task<System.Security.Cryptography.X509Certificates.X509Certificate2> funcGetCertificateAsync(FilialView pclsFilial, Boolean pCheckKey, Boolean pCheckPin = false)
        {
            return await clsSingleCertificates.Instance.funcGetCertificateAsync(pclsFilial.Certificado, pclsFilial.CNPJ, pCheckKey, pCheckPin);
        }
        /// <summary>
        /// Reports to the API which downloaded documents have XML, in batches of 30 keys. The
        /// branch is synced first and nothing is posted if that fails. Afterwards the "Object"
        /// values are removed from the shared return, so the documents are not reported twice.
        /// </summary>
        public static async Task<clsReturn> funcPostDoneToApiServerAsync(FilialView pclsFilial, clsReturn pclsReturn)
        {
            // The caller's return object is used directly, so added errors and the removal of
            // "Object" values change pclsReturn itself.
            clsReturn varclsReturnFunc = pclsReturn;

            clsDataSyncService varclsDataSync = new clsDataSyncService();
            clsDFeKeyService varclsService = new clsDFeKeyService();

            try
            {
                // 65 qualifying documents form batches of 30, 30 and 5, which gives three posts.
                int varBatchSize = 30;
                Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                List<List<DFeKeyItemModel>> varGlobalList = new List<List<DFeKeyItemModel>>();
                List<DFeKeyItemModel> varItemList = new List<DFeKeyItemModel>();

                foreach (clsValue varclsValue in varclsReturnFunc.Values)
                {
                    if (!clsFunction.IsEqual(varclsValue.Name, "Object"))
                    {
                        continue;
                    }

                    if (varclsValue.ObjDoc == null)
                    {
                        continue;
                    }

                    // Only exact Document instances are counted; subclasses and other payloads are
                    // skipped.
                    if (!typeof(Document).IsEquivalentTo(varclsValue.ObjDoc.GetType()))
                    {
                        continue;
                    }

                    Document varclsDoc = (Document)varclsValue.ObjDoc;
                    // Documents with an empty HasXml flag are not reported.
                    if (clsFunction.IsEmpty(varclsDoc.HasXml))
                    {
                        continue;
                    }

                    varItemList.Add(new DFeKeyItemModel { BtiDocKey = varclsDoc.Chave, BtiHasVal = "Y" });

                    if (varItemList.Count >= varBatchSize)
                    {
                        // ToList copies the batch before Clear, so the stored batch is not emptied
                        // with it.
                        varGlobalList.Add(varItemList.ToList());
                        varItemList.Clear();
                    }
                }

                if (varItemList.Count > 0)
                {
                    varGlobalList.Add(varItemList.ToList());
                }

                if (varGlobalList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                // The branch is sent only when at least one batch exists, so an empty result makes
                // no network call.
                clsReturn varclsReturnTem = await varclsDataSync.funcSendItemNowAsync<FilialView>(pclsFilial, false);
                if (varclsReturnTem.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTem);
                }

                // This checks the whole shared return, so an error that was already in pclsReturn
                // before this call also stops the posting.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                DFeKeyDoneModel varDFeHeaderModel = new DFeKeyDoneModel()
                {
                    BtdFilial = pclsFilial.CNPJ,
                    BtdCrType = pclsFilial.CertifType,
                    BtdInsId = varclsConfig.InstallId,
                    BtdCntId = varclsConfig.ContactId
                };

                foreach (List<DFeKeyItemModel> varDFeKeyList in varGlobalList)
                {
                    // The same header object is reused, with only its key list swapped for each
                    // post.
                    varDFeHeaderModel.DFeKeyList = varDFeKeyList;
                    // A failed batch does not stop the others; each failure is merged, and the
                    // loop moves on to the next batch.
                    clsReturn varclsReturnLoc = await varclsService.funcPostDoneAsync(varDFeHeaderModel, true);
                    if (varclsReturnLoc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnLoc);
                    }
                }

                // The "Object" values are removed only on this path. An early return, either with
                // nothing to post or after an error, leaves them in place.
                varclsReturnFunc.Values.RemoveAll(r => clsFunction.IsEqual(r.Name, "Object"));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Applies a branch's scheduling and work-process setup, then starts a web sync. The caller
        /// waits at most 3 seconds for that sync. If it is still running after that, it continues
        /// in the background and its errors are not reported here.
        /// </summary>
        public static async Task<clsReturn> funcSetFilialConfigAsync(FilialView pclsFilial, bool pIsNewFilial, bool pSyncToWeb)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataParameter varclsDataParam = new clsDataParameter();
            clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();

            try
            {
                clsWorkProcService varclsWorkProcSrv = new clsWorkProcService();
                // The fiscal-server check decides whether a work process is defined for the branch
                // and also how the scan task is scheduled below.
                Boolean varHasFiscalServer = await varclsWorkProcSrv.funcHasFiscalServerAsync();

                if (varHasFiscalServer)
                {
                    await varclsWorkProcSrv.funcDefineWorkProcAsync(pclsFilial);
                }

                clsReturn varclsReturnTem = await varclsTaskScheduler.funcSyncTaskToScanDocAsync(pclsFilial, varHasFiscalServer);
                if (varclsReturnTem.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTem);
                }

                // The funcSyncTaskSiscomexAsync step runs whatever the scan-task step returned,
                // and the errors from both steps are merged.
                clsReturn varclsReturnSiscomex = await varclsTaskScheduler.funcSyncTaskSiscomexAsync(pclsFilial);
                if (varclsReturnSiscomex.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnSiscomex);
                }

                // The sync starts here as a hard sync of this branch only, and it keeps running
                // while the bounded wait below proceeds.
                System.Threading.Tasks.Task<clsReturn> varTaskSetFilial = funcSyncWebDataAsync(pclsFilial, true);

                if (!await varTaskSetFilial.WaitAsync(TimeSpan.FromSeconds(3)))
                {
                    if (clsFunction.IsAdmin)
                    {
                        // The slow-sync warning is added only for admins; other users get no
                        // message about it.
                        varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Tempo de sincronização superior a 3 segundos."));
                    }
                }
                else
                {
                    clsReturn varclsReturnTask = varTaskSetFilial.Result;
                    if (varclsReturnTask.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTask);
                    }
                }

                // A new branch starts selected in the branch filter and marked active.
                if (pIsNewFilial)
                {
                    await varclsDataParam.funcSetAsync("Filial-Filter-" + pclsFilial.CNPJ, "X");
                    await varclsDataParam.funcSetAsync("ActFilial-" + pclsFilial.CNPJ, "X");
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Lists the branches involved with a document: the given branch (unless the source is the
        /// folder channel) plus any partners that are buffered branches. When none match, the dummy
        /// branch is used, and it is created on demand.
        /// </summary>
        public static async Task<List<FilialView>> funcGetFilialListAsync(Configuration pclsConfig, FilialView pclsFilial, List<string> pPartnerList, string pDFeSource = "")
        {
            List<FilialView> varFiliaList = new List<FilialView>();
            string varFilialDummnyIdnt = clsDataGeral.funcGetFilialDummnyIdnt();

            // For the "Diretório" source the given branch is left out, so only the partner
            // identifiers can put a branch in the list.
            if (pclsFilial != null && !(clsFunction.IsEqual(pDFeSource, "Diretório", true)))
            {
                varFiliaList.Add(pclsFilial);
            }

            foreach (string varPartner in pPartnerList)
            {
                if (clsFunction.IsEmpty(varPartner))
                {
                    continue;
                }

                // CNPJ is compared with Equals, an exact ordinal match, so partner and branch
                // identifiers must be formatted alike to be treated as the same.
                if (varFiliaList.Any(r => r.CNPJ.Equals(varPartner)))
                {
                    continue;
                }

                FilialView varclsFilial = await funcGetFilialAsync(varPartner, true);

                if (varclsFilial != null)
                {
                    varFiliaList.Add(varclsFilial);
                }
            }

            if (varFiliaList.Count <= 0)
            {
                // The dummy branch is the fallback only when no real branch matched. With
                // NotAutAddFilial set it cannot be created, and the list comes back empty.
                FilialView varclsFilial = await funcGetFilialAsync(varFilialDummnyIdnt, true);
                if (varclsFilial == null)
                {
                    varclsFilial = await funcCreateDummyFilialAsync(pclsConfig);
                }
                if (varclsFilial != null)
                {
                    varFiliaList.Add(varclsFilial);
                }
            }

            // Distinct relies on FilialView's own equality; duplicates by CNPJ are already kept
            // out by the check inside the loop.
            return varFiliaList.Distinct().ToList();
        }
        /// <summary>
        /// Thin wrapper over the shared branch data access. Callers across this class treat a null
        /// return as "no branch with this identifier".
        /// </summary>
        public static async Task<FilialView> funcGetFilialAsync(string pIdent, bool pOnlyInBuffer = false)
        {
            return await _clsDataFilial.funcGetItemByKeyAsync(pIdent, pOnlyInBuffer);
        }
        /// <summary>
        /// Looks up a branch by the root of the given identifier; funcCreateFromPartnerAsync uses
        /// it to find the branch to clone.
        /// </summary>
        public static async Task<FilialView> funcGetFilialByRootAsync(string pIdent, bool pOnlyInBuffer = false)
        {
            return await _clsDataFilial.funcGetItemByRootAsync(pIdent, pOnlyInBuffer);
        }
        /// <summary>
        /// Outside the comex path, the answer is CertifType equal to "A3". In the comex path, A1
        /// wins when either the branch's ComexCertType or the "Export-Digital-CertType" parameter
        /// is "A1"; anything else, including both empty, counts as A3.
        /// </summary>
        public static async Task<Boolean> funcIsA3CertAsync(FilialView pclsFilial, Boolean pComexCert = false)
        {
            Boolean varIsA3 = false;

            if (pclsFilial == null)
            {
                return varIsA3;
            }

            if (!pComexCert)
            {
                varIsA3 = clsFunction.IsEqual(pclsFilial.CertifType, "A3");
            }
            else
            {
                string varFilialCerType = clsFunction.funcGetValue(pclsFilial.ComexCertType, "");
                string varExportCerType = await _clsDataParam.funcGetAsync("Export-Digital-CertType", true, true, false);

                if (clsFunction.IsEqual(varFilialCerType, "A1"))
                {
                    varIsA3 = false;
                }
                else if (clsFunction.IsEqual(varExportCerType, "A1"))
                {
                    varIsA3 = false;
                }
                else
                {
                    varIsA3 = true;
                }
            }

            return varIsA3;
        }

        /// <summary>
        /// True only for a receiving FOLDER channel whose input action is KEEP; any other
        /// combination, or empty values, gives false. pclsChannel must not be null.
        /// </summary>
        public static bool funcIsTaskWithRoboCopy(Channel pclsChannel)
        {
            Boolean varResult = false;

            string varProposal = clsFunction.funcGetValue(pclsChannel.Proposal, "");
            string varTypeInt = clsFunction.funcGetValue(pclsChannel.TypeInt, "");
            string varActionIn = clsFunction.funcGetValue(pclsChannel.Folder_ActionIn, "");

            if (clsFunction.IsEqual(varProposal, "RECEIV") && clsFunction.IsEqual(varTypeInt, "FOLDER") && clsFunction.IsEqual(varActionIn, "KEEP"))
            {
                varResult = true;
            }
            else
            {
                varResult = false;
            }

            return varResult;
        }
        /// <summary>
        /// Wraps a single partner in a list and runs the list version with the stored
        /// configuration.
        /// </summary>
        public static async Task<clsReturn> funcCreateFilialBasedOnPartner(Partner pclsPartner)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                List<Partner> varParterList = new List<Partner>();
                varParterList.Add(pclsPartner);

                varclsReturnFunc = await funcCreateFilialBasedOnPartner(varclsConfig, varParterList);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Auto-creates a branch only for partners that are not yet branches but share a CNPJ root
        /// with an existing branch. Nothing is created when NotAutAddFilial is set.
        /// </summary>
        public static async Task<clsReturn> funcCreateFilialBasedOnPartner(Configuration pclsConfig, List<Partner> pclsPartnerList)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Any non-empty NotAutAddFilial turns auto-creation off for the whole list.
                if (!clsFunction.IsEmpty(pclsConfig.NotAutAddFilial))
                {
                    return varclsReturnFunc;
                }

                if (pclsPartnerList == null)
                {
                    pclsPartnerList = new List<Partner>();
                }

                foreach (Partner varPartner in pclsPartnerList)
                {
                    // Partners that already are branches are skipped.
                    FilialView varclsFilial = await funcGetFilialAsync(varPartner.ID, true);
                    if (varclsFilial != null)
                    {
                        continue;
                    }

                    // A partner whose root matches no branch is skipped, so only partners that
                    // share a root with an existing branch are created.
                    FilialView varclsRoot = await funcGetFilialByRootAsync(varPartner.ID, true);
                    if (varclsRoot == null)
                    {
                        continue;
                    }

                    // The created branch is not used here, and a null result from
                    // funcCreateFromPartnerAsync is not reported.
                    await funcCreateFromPartnerAsync(varPartner);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Creates a new branch for a partner by cloning the root branch with the same CNPJ root.
        /// Every scan cursor is cleared and the first-scan flags are set, so the new branch does a
        /// full initial scan. Identifiers starting with eight 9s are never turned into branches.
        /// </summary>
        public static async Task<FilialView> funcCreateFromPartnerAsync(Partner pclsPartner)
        {
            // pclsPartner.ID must not be null, because it is read here before the empty check
            // further down.
            if (pclsPartner.ID.StartsWith("99999999"))
            {
                return null;
            }

            // This lookup uses the default pOnlyInBuffer false, so an existing branch is returned
            // as it is instead of being created again.
            FilialView varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(pclsPartner.ID);

            if (varclsFilial != null)
            {
                return varclsFilial;
            }

            FilialView varclsFilialRoot = await _clsDataFilial.funcGetItemByRootAsync(pclsPartner.ID);

            if (varclsFilialRoot == null)
            {
                return null;
            }

            if (clsFunction.IsEmpty(pclsPartner.ID))
            {
                return null;
            }

            // A partner without a UF cannot give the new branch a state, so no branch is created.
            if (clsFunction.IsEmpty(pclsPartner.CodUf))
            {
                return null;
            }

            // The clone starts from the root branch's settings; identity, name, scan cursors and
            // state are then overwritten below.
            varclsFilial = varclsFilialRoot.GetClone();

            varclsFilial.CNPJ = pclsPartner.ID;

            if (!clsFunction.IsEmpty(pclsPartner.Name))
            {
                varclsFilial.Nome = pclsPartner.Name;
            }
            else if (!clsFunction.IsEmpty(pclsPartner.NmFant))
            {
                varclsFilial.Nome = pclsPartner.NmFant;
            }

            // funcGetFilialName has the final say on the name, and an empty result stops the
            // creation.
            varclsFilial.Nome = clsFunction.funcGetFilialName(pclsPartner.ID, varclsFilial.Nome);

            if (clsFunction.IsEmpty(varclsFilial.Nome))
            {
                return null;
            }

            // The chained assignment clears both the NSU cursor and the last-scan time for each
            // inbound type.
            varclsFilial.NSUNFe = varclsFilial.LastScanNFe = string.Empty;
            varclsFilial.NFeInFirstScan = "X";

            varclsFilial.NSUCTe = varclsFilial.LastScanCTe = string.Empty;
            varclsFilial.CTeInFirstScan = "X";

            varclsFilial.NSUNFSe = varclsFilial.LastScanNFSe = string.Empty;
            varclsFilial.NFSeInFirstScan = "X";

            varclsFilial.NSUNFSe = varclsFilial.LastScanNFSe = string.Empty;
            varclsFilial.NFSeInFirstScan = "X";

            // Outbound types have only a last-scan time to clear.
            varclsFilial.LastScanNFeOut = string.Empty;

            varclsFilial.LastScanNFCeOut = string.Empty;

            varclsFilial.LastScanCTeOut = string.Empty;

            varclsFilial.LastScanCFeOut = string.Empty;

            // A two-letter UF abbreviation is converted to the numeric state code. A numeric value
            // is stored as given, and an unknown abbreviation leaves the cloned root's state.
            if (!System.Text.RegularExpressions.Regex.IsMatch(pclsPartner.CodUf, @"^\d+$"))
            {
                clsDataEstado varclsDataEstado = new clsDataEstado();
                Estado varEstado = await varclsDataEstado.funcGetItemBySiglaAsync(pclsPartner.CodUf);
                if (varEstado != null)
                {
                    varclsFilial.Estado = varEstado.Code;
                }
            }
            else
            {
                varclsFilial.Estado = pclsPartner.CodUf;
            }

            // The branch is inserted first and then configured as a new branch with web sync
            // turned on.
            await _clsDataFilial.funcInsertAsync(varclsFilial);
            await funcSetFilialConfigAsync(varclsFilial, true, true);

            // The install registration and the metric sync below are chained with ContinueWith,
            // which runs the sync whether funcAddAsync succeeds or fails.
            clsInstallFilialService _clsInstallFilialService = new clsInstallFilialService();
            clsMeasureService _clsMeasureService = new clsMeasureService(null);

            // Registration of the install and the follow-up metric sync run without being awaited,
            // so their failures do not reach the caller.
            _clsInstallFilialService
                .funcAddAsync(varclsFilial)
                .ContinueWith(e => _clsMeasureService.funcSyncAsync());

            return varclsFilial;
        }

        public static string funcGetDomain(string pUserData)
        {
            string varDomain = string.Empty;
            string varUserName = clsFunction.funcGetValue(pUserData, "");

            int varPos = varUserName.IndexOf(@"\");

            if (varPos < 0)
            {
                return varDomain;
            }

            varDomain = clsFunction.funcSubString(varUserName, varPos);

            return varDomain;
        }
        public static string funcGetUserId(string pUserData)
        {
            string varUserId = clsFunction.funcGetValue(pUserData, "");

            int varPos = varUserId.IndexOf(@"\");

            if (varPos < 0)
            {
                return varUserId;
            }

            varUserId = clsFunction.funcSubString(varUserId, varPos + 1, 99999);

            return varUserId;
        }

        /// <summary>
        /// Passes an empty document key, so funcDynValueAsync takes the key from the file name in
        /// pFilePath.
        /// </summary>
        public static async Task<List<string>> funcGetFileNameAsync(Channel pclsChannel, string pDestination, string pFilePath, string pFilialId, string pFileType, Document pclsDoc)
        {
            return await funcGetFileNameAsync(pclsChannel, pDestination, pFilePath, "", pFilialId, pFileType, pclsDoc);
        }
        /// <summary>
        /// Builds output file names from a destination template. If the template has no '{' block,
        /// "{#NOME:ARQUIVO#}" is appended so the original file name is kept. A backslash in the
        /// destination marks a local path; otherwise the destination is treated as FTP-style.
        /// </summary>
        public static async Task<List<string>> funcGetFileNameAsync(Channel pclsChannel, string pDestinat, string pFilePath, string pDocKey, string pFilialId, string pFileType, Document pclsDoc)
        {
            string varDestination = clsFunction.funcGetValue(pDestinat, "");

            // Text after the last '}' is dropped before the block check, as funcDynValueAsync also
            // does.
            int varPosEnd = varDestination.LastIndexOf("}");
            if (varPosEnd >= 0)
            {
                varDestination = clsFunction.funcSubString(varDestination, 0, (varPosEnd + 1));
            }

            // Position of the first '{'; a negative value means the template has no file-name
            // block.
            int varPosFim = varDestination.IndexOf("{");

            if (varPosFim < 0)
            {
                if (varDestination.Contains(@"\"))
                {
                    // "C:\out\#ANO:XML#" becomes "C:\out\#ANO:XML#\{#NOME:ARQUIVO#}". Its last
                    // segment, "{name.xml}" after expansion, later loses its braces and leaves
                    // "name.xml".
                    varDestination += @"\{#NOME:ARQUIVO#}";
                    varDestination = clsFunction.funcFixFilePath(varDestination);
                }
                else
                {
                    varDestination += @"//{#NOME:ARQUIVO#}";
                    // FTP-style destinations get "//" before the block, and funcFixFtpFolder
                    // normalizes the result.
                    varDestination = clsFunction.funcFixFtpFolder(varDestination, false);
                }
            }

            // Expansion can yield several destinations, one per external identifier, so one file
            // name is produced for each of them.
            List<string> varDestinList = await funcDynValueAsync(pclsChannel, varDestination, pFilePath, pDocKey, pFilialId, pFileType, pclsDoc);

            List<string> varResult = new List<string>();
            foreach (string varDest in varDestinList)
            {
                // Only the last path segment is kept, and characters that are illegal in Windows
                // file names are removed from it.
                string varName = System.IO.Path.GetFileName(varDest);
                // Stripping the braces turns an expanded "{#NOME:ARQUIVO#}" block into the plain
                // file name.
                varName = varName.Replace("{", "").Replace("}", "");
                varName = varName.Replace(@"\", "").Replace(@"/", "").Replace(":", "");
                varName = varName.Replace("?", "").Replace("<", "").Replace(">", "");
                varName = varName.Replace("|", "").Replace("\"", "");

                // When the expanded name has no extension, the source file's extension is reused.
                // The ".." replacement then removes the double dot this can leave behind.
                if (clsFunction.IsEmpty(System.IO.Path.GetExtension(varName)))
                {
                    varName = varName + System.IO.Path.GetExtension(pFilePath);
                }

                // "abc." has no extension according to Path.GetExtension, so it becomes "abc..xml"
                // above, and this replacement turns it into "abc.xml".
                varName = varName.Replace("..", ".");

                varResult.Add(varName);
            }

            return varResult;
        }

        /// <summary>
        /// Same as the main overload, with an empty document key, so funcDynValueAsync reads the
        /// key from pFilePath.
        /// </summary>
        public static async Task<List<string>> funcGetFolderPathAsync(Channel pclsChannel, string pDestination, string pFilePath, string pFilialId, string pFileType, Document pclsDoc)
        {
            return await funcGetFolderPathAsync(pclsChannel, pDestination, pFilePath, "", pFilialId, pFileType, pclsDoc);
        }
        /// <summary>
        /// Resolves a destination template to existing folders, creating any missing levels one by
        /// one. A destination without '#' is returned as is, with no check and no creation.
        /// </summary>
        public static async Task<List<string>> funcGetFolderPathAsync(Channel pclsChannel, string pDestination, string pFilePath, string pDocKey, string pFilialId, string pFileType, Document pclsDoc)
        {
            string varDestination = pDestination;

            // No '#' means no tokens. Even a '{' block is left in, and the path is not checked on
            // disk.
            if (!varDestination.Contains("#"))
            {
                return new List<string>() { varDestination };
            }

            // Cuts the template just before its '{' file-name block. The character right before
            // '{' (usually the separator) is dropped as well.
            int varEndPos = varDestination.IndexOf("{");
            // "C:\out\#ANO:XML#\{#NOME:ARQUIVO#}" is cut to "C:\out\#ANO:XML#". A '{' at index 0
            // leaves the template uncut.
            if (varEndPos > 0)
            {
                varDestination = clsFunction.funcSubString(varDestination, 0, (varEndPos - 1));
            }

            // FTP-style "//" separators become backslashes, so the result is always handled as a
            // Windows path.
            varDestination = varDestination.Replace("//", @"\");

            List<string> varDestinList = await funcDynValueAsync(pclsChannel, varDestination, pFilePath, pDocKey, pFilialId, pFileType, pclsDoc);

            List<string> varResult = new List<string>();
            foreach (string varDest in varDestinList)
            {
                string varDestFix = clsFunction.funcFixFilePath(varDest);

                // A folder that already exists is only normalized and returned; its levels are not
                // walked.
                if (Directory.Exists(varDestFix))
                {
                    varResult.Add(varDestFix);
                    continue;
                }

                string[] varFolderList = varDestFix.Split('\\');
                string varPrevFolder = string.Empty;
                foreach (string varFolder in varFolderList)
                {
                    // Each level is built with a trailing backslash, so "C:\out\2024" gives "C:\",
                    // then "C:\out\", then "C:\out\2024\".
                    varPrevFolder += varFolder + @"\";
                    // Empty segments, such as the leading ones of a UNC path, are appended to the
                    // path but not checked.
                    if (!clsFunction.IsEmpty(varFolder))
                    {
                        DirectoryInfo varDir = null;
                        try
                        {
                            // On a UNC path the "\\server\share" prefix segments can fail to build
                            // a DirectoryInfo. Those segments are skipped; failures on any other
                            // path are rethrown.
                            varDir = new DirectoryInfo(varPrevFolder);
                        }
                        catch
                        {
                            if (varPrevFolder.StartsWith(@"\\"))
                            {
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }

                        if (!varDir.Exists)
                        {
                            varDir = Directory.CreateDirectory(varPrevFolder);
                        }

                        // CreateDirectory can still leave the folder missing, for example on a
                        // share without rights, so the result is checked again.
                        if (!varDir.Exists)
                        {
                            throw new Exception("Diretório " + varPrevFolder + "não encontrado");
                        }
                    }
                }

                // The path is normalized once more before it is returned.
                varPrevFolder = clsFunction.funcFixFilePath(varPrevFolder);

                varResult.Add(varPrevFolder);
            }

            return varResult;
        }

        /// <summary>
        /// Returns the placeholder branch used when no real branch applies, creating it once. It is
        /// created with automatic scanning disabled and no download options enabled.
        /// </summary>
        public static async Task<FilialView> funcCreateDummyFilialAsync(Configuration pclsConfig)
        {
            if (!clsFunction.IsEmpty(pclsConfig.NotAutAddFilial))
            {
                return null;
            }

            string varFilialDummnyIdnt = clsDataGeral.funcGetFilialDummnyIdnt();

            // This lookup uses the default pOnlyInBuffer false, so an existing dummy is returned
            // instead of being inserted again.
            FilialView varDummyFilial = await funcGetFilialAsync(varFilialDummnyIdnt);
            if (varDummyFilial != null)
            {
                return varDummyFilial;
            }

            // A new FilialView, not a clone, so only the fields set below differ from its
            // defaults.
            varDummyFilial = new FilialView();

            varDummyFilial.CNPJ = varFilialDummnyIdnt;
            varDummyFilial.Nome = clsDataGeral.funcGetFilialDummnyName();

            varDummyFilial.NSUNFe = varDummyFilial.LastScanNFe = string.Empty;
            varDummyFilial.NSUCTe = varDummyFilial.LastScanCTe = string.Empty;
            varDummyFilial.NSUNFSe = varDummyFilial.LastScanNFSe = string.Empty;
            varDummyFilial.NSUNFSe = varDummyFilial.LastScanNFSe = string.Empty;

            varDummyFilial.Estado = string.Empty;
            // Auto scan is disabled, and the get-and-event flags below are cleared, so
            // funcIsTimeToScan returns false for the NF-e, CT-e, NFS-e and NFC-e types whose flags
            // are emptied here.
            varDummyFilial.DisableAutoScan = "X";

            varDummyFilial.GetNFeAndEvent = varDummyFilial.GetCTeAndEvent = string.Empty;
            varDummyFilial.GetMDFeAndEvent = varDummyFilial.GetNFSeAndEvent = string.Empty;
            varDummyFilial.GetNFeOutAndEvent = varDummyFilial.GetNFCeOutAndEvent = varDummyFilial.GetCTeOutAndEvent = string.Empty;
            varDummyFilial.NFeDownAuto = varDummyFilial.NFeOutDownAuto = varDummyFilial.CTeOutDownAuto = string.Empty;

            // The record returned by funcInsertAsync replaces the local object, and the parameters
            // below are keyed on its CNPJ.
            varDummyFilial = await _clsDataFilial.funcInsertAsync(varDummyFilial);

            clsDataParameter varclsDataParam = new clsDataParameter();
            // The dummy is marked as selected and active, like any new branch.
            await varclsDataParam.funcSetAsync("Filial-Filter-" + varDummyFilial.CNPJ, "X");
            await varclsDataParam.funcSetAsync("ActFilial-" + varDummyFilial.CNPJ, "X");

            return varDummyFilial;
        }

        /// <summary>
        /// Tokens offered for destination templates; funcDynValueAsync replaces each Value.
        /// #NOME:ARQUIVO# is not listed, and funcGetFileNameAsync appends it itself when a template
        /// has no '{' block.
        /// </summary>
        public static List<clsObjectType> funcGetDynFieldList()
        {
            List<clsObjectType> varResult = new List<clsObjectType>();

            varResult.Add(new clsObjectType { Value = "#EMPRAIZ#", Name = "#Empresa : Raiz do CNPJ#" });
            varResult.Add(new clsObjectType { Value = "#EMPRESA#", Name = "#Empresa : CNPJ Completo#" });
            varResult.Add(new clsObjectType { Value = "#EMPNOME#", Name = "#Empresa : Nome Completo#" });
            varResult.Add(new clsObjectType { Value = "#EMPEXTID#", Name = "#Empresa : Identificador Externo#" });
            varResult.Add(new clsObjectType { Value = "#DIA:XMLAUT#", Name = "#Dia de Autorização [DD]#" });
            varResult.Add(new clsObjectType { Value = "#MES:XMLAUT#", Name = "#Mês de Autorização [MM]#" });
            varResult.Add(new clsObjectType { Value = "#SIGLAMES:XMLAUT#", Name = "#Sigla do Mês de Autorização [MMM]#" });
            varResult.Add(new clsObjectType { Value = "#ANO:XMLAUT#", Name = "#Ano de Autorização [AAAA]#" });
            varResult.Add(new clsObjectType { Value = "#ANOMES:XMLAUT#", Name = "#Ano/Mês de Autorização [AAAA-MM]#" });
            varResult.Add(new clsObjectType { Value = "#MESANO:XMLAUT#", Name = "#Mês/Ano de Autorização [MMAAAA]#" });
            varResult.Add(new clsObjectType { Value = "#DATA:XMLAUT#", Name = "#Data de Autorização [AAAA-MM-DD]#" });
            varResult.Add(new clsObjectType { Value = "#DIA:XMLEMIT#", Name = "#Dia de Emissão [DD]#" });
            varResult.Add(new clsObjectType { Value = "#MES:XMLEMIT#", Name = "#Mês de Emissão [MM]#" });
            varResult.Add(new clsObjectType { Value = "#SIGLAMES:XMLEMIT#", Name = "#Sigla do Mês de Emissão [MMM]#" });
            varResult.Add(new clsObjectType { Value = "#ANO:XMLEMIT#", Name = "#Ano de Emissão [AAAA]#" });
            varResult.Add(new clsObjectType { Value = "#ANOMES:XMLEMIT#", Name = "#Ano/Mês de emissão [AAAA-MM]#" });
            varResult.Add(new clsObjectType { Value = "#MESANO:XMLEMIT#", Name = "#Mês/Ano de emissão [MMAAAA]#" });
            varResult.Add(new clsObjectType { Value = "#DATA:XMLEMIT#", Name = "#Data de emissão [AAAA-MM-DD]#" });
            varResult.Add(new clsObjectType { Value = "#ENTR-SAID#", Name = "#Emitidos/Recebidos#" });
            varResult.Add(new clsObjectType { Value = "#MODELO#", Name = "#Modelo do Documento Fiscal#" });
            varResult.Add(new clsObjectType { Value = "#TIPODOC#", Name = "#Tipo do Documento Fiscal#" });
            varResult.Add(new clsObjectType { Value = "#TIPOARQ#", Name = "#Formato do Arquivo#" });
            varResult.Add(new clsObjectType { Value = "#LOTEPROC#", Name = "#Lote de Processamento#" });
            varResult.Add(new clsObjectType { Value = "#ETIQUETA#", Name = "#Etiqueta#" });
            varResult.Add(new clsObjectType { Value = "#DOC:SERIE#", Name = "#Série do Documento#" });
            varResult.Add(new clsObjectType { Value = "#DOC:NUMERO#", Name = "#Número do Documento#" });
            varResult.Add(new clsObjectType { Value = "#DOC:CHAVE#", Name = "#Chave do Documento#" });
            varResult.Add(new clsObjectType { Value = "#DOC:STATUS#", Name = "#Status do Documento#" });
            varResult.Add(new clsObjectType { Value = "#DOC:STDESC#", Name = "#Descrição do Status#" });
            varResult.Add(new clsObjectType { Value = "#EMISSOR#", Name = "#CNPJ/CPF do Emissor#" });
            varResult.Add(new clsObjectType { Value = "#EMINOME#", Name = "#Nome do Emissor#" });
            varResult.Add(new clsObjectType { Value = "#EMIIEST#", Name = "#IE do Emissor#" });
            varResult.Add(new clsObjectType { Value = "#EMICODUF#", Name = "#Estado do Emissor#" });
            varResult.Add(new clsObjectType { Value = "#TOMADOR#", Name = "#CNPJ/CPF do Tomador#" });
            varResult.Add(new clsObjectType { Value = "#TOMANOME#", Name = "#Nome do Tomador#" });
            varResult.Add(new clsObjectType { Value = "#TOMAIEST#", Name = "#IE do Tomador#" });
            varResult.Add(new clsObjectType { Value = "#TOMACODUF#", Name = "#Estado do Tomador#" });
            varResult.Add(new clsObjectType { Value = "#DESTINATARIO#", Name = "#CNPJ/CPF do Destinatário#" });
            varResult.Add(new clsObjectType { Value = "#DESTNOME#", Name = "#Nome do Destinatário#" });
            varResult.Add(new clsObjectType { Value = "#DESTIEST#", Name = "#IE do Destinatário#" });
            varResult.Add(new clsObjectType { Value = "#DESTCODUF#", Name = "#Estado do Destinatário#" });
            varResult.Add(new clsObjectType { Value = "#REMETENTE#", Name = "#Remetente: CNPJ/CPF#" });
            varResult.Add(new clsObjectType { Value = "#REMNOME#", Name = "#Remetente: Nome Completo#" });
            varResult.Add(new clsObjectType { Value = "#REMIEST#", Name = "#Remetente: Inscrição Estadual#" });
            varResult.Add(new clsObjectType { Value = "#REMCODUF#", Name = "#Remetente: Estado#" });
            varResult.Add(new clsObjectType { Value = "#TRANSPORTADOR#", Name = "#CNPJ do Transportador#" });
            varResult.Add(new clsObjectType { Value = "#TRANSPNOME#", Name = "#Nome do Transportador#" });
            varResult.Add(new clsObjectType { Value = "#ANO:XML#", Name = "#Ano de Emissão [AAAA]#" });
            varResult.Add(new clsObjectType { Value = "#MES:XML#", Name = "#Mês de Emissão [MM]#" });
            varResult.Add(new clsObjectType { Value = "#ANO:ATUAL#", Name = "#Ano Atual [AAAA]#" });
            varResult.Add(new clsObjectType { Value = "#MES:ATUAL#", Name = "#Mês Atual [MM]#" });
            varResult.Add(new clsObjectType { Value = "#DIA:ATUAL#", Name = "#Dia Atual [DD]#" });
            varResult.Add(new clsObjectType { Value = "#DOC:DTVENC#", Name = "#Data de Vencimento [AAAA-MM-DD]#" });
            varResult.Add(new clsObjectType { Value = "#EVT:DESC#", Name = "#Descrição do Evento#" });
            varResult.Add(new clsObjectType { Value = "#DATA:LANCFISC#", Name = "#Data de Lançamento Fiscal [AAAA-MM-DD]#" });
            varResult.Add(new clsObjectType { Value = "#DIA:LANCFISC#", Name = "#Dia de Lançamento Fiscal [DD]#" });
            varResult.Add(new clsObjectType { Value = "#MES:LANCFISC#", Name = "#Mês de Lançamento Fiscal [MM]#" });
            varResult.Add(new clsObjectType { Value = "#ANO:LANCFISC#", Name = "#Ano de Lançamento Fiscal [AAAA]#" });
            varResult.Add(new clsObjectType { Value = "#ANOMES:LANCFISC#", Name = "#Ano/Mês de Lançamento Fiscal [AAAA-MM]#" });

            // The list is sorted by display name, so the order above does not matter.
            varResult = varResult.OrderBy(r => r.Name).ToList();

            return varResult;
        }

        /// <summary>
        /// A null channel behaves as if NewCleanPathChar were set, so the folder-safe cleaner is
        /// used. Channels without the flag use the older special-character cleaner.
        /// </summary>
        private static string funcClearFolderCaracter(Channel pclsChannel, string pFolderName)
        {
            if (pclsChannel == null)
            {
                // A throwaway Channel takes the place of the null one, so nothing outside this
                // method is changed.
                pclsChannel = new Channel();
                pclsChannel.NewCleanPathChar = "X";
            }

            if (clsFunction.IsEmpty(pclsChannel.NewCleanPathChar))
            {
                pFolderName = clsFunction.funcClearSpecialCaracter(pFolderName);
            }
            else
            {
                pFolderName = clsFunction.funcClearFolderCaracter(pFolderName);
            }

            return pFolderName;
        }
        /// <summary>
        /// Expands a destination template by replacing each #TOKEN# with a value taken from the
        /// document key, the branch, the stored document and its event. It returns more than one
        /// path only when #EMPEXTID# appears and the branch has several external identifiers.
        /// </summary>
        public static async Task<List<string>> funcDynValueAsync(Channel pclsChannel, string pDestination, string pFilePath, string pDocKey, string pFilial, string pFileType, Document pclsDoc)
        {
            clsDataDoc varclsDataDoc = new clsDataDoc();

            string varDestination = pDestination;

            if (pclsChannel == null)
            {
                // Only the local parameter is replaced; the caller's channel, if one was passed,
                // is never modified.
                pclsChannel = new Channel();
                pclsChannel.NewCleanPathChar = "X";
            }

            string varFileName = string.Empty;
            // Takes the file name from the path. A backslash is tried first, then "//"; with
            // neither, the whole path is used as the name.
            int varBarLastPos = pFilePath.LastIndexOf(@"\");
            if (varBarLastPos < 0)
            {
                varBarLastPos = pFilePath.LastIndexOf(@"//");
            }

            if (varBarLastPos >= 0)
            {
                // "C:\in\key.xml" gives "key.xml". With "dir//key.xml" the cut starts one
                // character after the first slash of "//", so the name keeps a leading '/', which
                // funcGetFileNameAsync later strips from names.
                varFileName = clsFunction.funcSubString(pFilePath, varBarLastPos + 1, 99999);
            }
            else
            {
                varFileName = pFilePath;
            }

            // Anything after the last '}' is dropped, so trailing text after a template block
            // never reaches the output.
            varBarLastPos = varDestination.LastIndexOf("}");
            if (varBarLastPos >= 0)
            {
                varDestination = clsFunction.funcSubString(varDestination, 0, (varBarLastPos + 1));
            }

            // Without a branch no values can be resolved. Only #NOME:ARQUIVO# is filled, and
            // everything from the first '#' through the last '#' is cut out, so "C:\x\#ANO:XML#\y"
            // becomes "C:\x\\y".
            if (clsFunction.IsEmpty(pFilial))
            {
                varDestination = varDestination.Replace("#NOME:ARQUIVO#", varFileName);

                int varPos = varDestination.IndexOf("#");
                if (varPos < 0)
                {
                    return new List<string>() { varDestination };
                }

                int varPos2 = varDestination.LastIndexOf("#");

                string varFixChar = clsFunction.funcSubString(varDestination, 0, varPos);
                string varFixChar2 = clsFunction.funcSubString(varDestination, (varPos2 + 1), 9999);
                varDestination = varFixChar + varFixChar2;

                return new List<string>() { varDestination };
            }

            string varDocKey = string.Empty;
            if (!clsFunction.IsEmpty(pDocKey))
            {
                // FileInfo.Name keeps only the last path segment, so a full path passed as the key
                // still yields just its file name.
                varDocKey = new System.IO.FileInfo(pDocKey).Name;
            }
            else
            {
                varDocKey = varFileName;
            }

            // The document key is normalized from the explicit key when one is given, otherwise
            // from the file name. Year, month, issuer and model are all read from this key.
            varDocKey = clsFunction.funcGetDFeKey(varDocKey);

            // The key carries a two-digit year, so "20" is prefixed; a key year of "24" yields
            // "2024".
            string varAnoXml = "20" + clsFunction.funcGetDFeYear(varDocKey);
            // The ATUAL tokens use the local clock at the moment of expansion, so the same file
            // expanded on two different days can land in different folders.
            string varAnoAtual = DateTime.Now.ToString("yyyy");

            // The month is taken from the key as two digits and, unlike the year, gets no prefix.
            string varMesXml = clsFunction.funcGetDFeMonth(varDocKey);
            string varMesAtual = DateTime.Now.ToString("MM");

            string varDiaAtual = DateTime.Now.ToString("dd");

            // #EMISSOR# is the identifier read from the key, not the document's EmitID.
            string varEmissor = clsFunction.funcGetDFeIdent(varDocKey);

            string varDocModel = clsFunction.funcGetDFeModel(varDocKey);
            string varDocType = clsFunction.funcGetDocType(varDocModel, true);

            // #EMPRAIZ# takes the first eight characters of the branch identifier, which is the
            // CNPJ root.
            varDestination = varDestination.Replace("#EMPRAIZ#", clsFunction.funcSubString(pFilial, 8));
            varDestination = varDestination.Replace("#EMPRESA#", pFilial);
            // The branch is looked up with no null check. Its Nome and CNPJ are read further down,
            // so the branch must exist.
            FilialView varclsFilial = await funcGetFilialAsync(pFilial);
            string varFilialName = funcClearFolderCaracter(pclsChannel, varclsFilial.Nome);
            varDestination = varDestination.Replace("#EMPNOME#", varFilialName);

            varDestination = varDestination.Replace("#ANO:XML#", varAnoXml);
            varDestination = varDestination.Replace("#ANO:ATUAL#", varAnoAtual);

            varDestination = varDestination.Replace("#MES:XML#", varMesXml);
            varDestination = varDestination.Replace("#MES:ATUAL#", varMesAtual);

            varDestination = varDestination.Replace("#DIA:ATUAL#", varDiaAtual);

            // Identifiers and codes go in verbatim; only names pass through
            // funcClearFolderCaracter.
            varDestination = varDestination.Replace("#EMISSOR#", varEmissor);

            varDestination = varDestination.Replace("#MODELO#", varDocModel);

            varDestination = varDestination.Replace("#TIPODOC#", varDocType);

            // The file type is inserted verbatim, with no cleaning of folder characters.
            varDestination = varDestination.Replace("#TIPOARQ#", pFileType);

            // The stored document is fetched only when the caller did not pass one. An empty
            // Document stands in when both are missing, so every later token falls back to its
            // SEM-* placeholder.
            Document varclsDoc = pclsDoc;
            if (varclsDoc == null)
            {
                // The stored document is looked up by branch and by the normalized key.
                varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(pFilial, varDocKey);
            }

            if (varclsDoc == null)
            {
                varclsDoc = new Document();
            }

            // String.Replace does nothing when a token is absent, so every token is tried whether
            // or not the template uses it; a SEM-* text appears only where the template asked for
            // that token.
            if (!clsFunction.IsEmpty(varclsDoc.TranspID))
            {
                varDestination = varDestination.Replace("#TRANSPORTADOR#", varclsDoc.TranspID);
            }
            else
            {
                varDestination = varDestination.Replace("#TRANSPORTADOR#", "SEM-CNPJ-TRANSPORTADOR");
            }

            if (!clsFunction.IsEmpty(varclsDoc.TranspNome))
            {
                varDestination = varDestination.Replace("#TRANSPNOME#", varclsDoc.TranspNome);
            }
            else
            {
                varDestination = varDestination.Replace("#TRANSPNOME#", "SEM-NOME-TRANSPORTADOR");
            }

            // A document with Emitida set counts as issued ("Emitidos"); otherwise it counts as
            // received.
            if (varDestination.Contains("#ENTR-SAID#"))
            {
                if (!clsFunction.IsEmpty(varclsDoc.Emitida))
                {
                    varDestination = varDestination.Replace("#ENTR-SAID#", "Emitidos");
                }
                else
                {
                    varDestination = varDestination.Replace("#ENTR-SAID#", "Recebidos");
                }
            }

            if (!clsFunction.IsEmpty(varclsDoc.BatchNum))
            {
                varDestination = varDestination.Replace("#LOTEPROC#", varclsDoc.BatchNum);
            }
            else
            {
                varDestination = varDestination.Replace("#LOTEPROC#", "SEM-LOTEPROC");
            }

            // A tag with Code "7" and name "Urgent" gives "7-Urgent"; the name is cleaned like the
            // other names.
            if (!clsFunction.IsEmpty(varclsDoc.Tag))
            {
                clsDataTag varclsDataTag = new clsDataTag();
                Tag varTag = await varclsDataTag.funcGetItemByKeyAsync(varclsDoc.Tag);
                if (varTag != null)
                {
                    string varEtiqueta = varTag.Code + "-" + funcClearFolderCaracter(pclsChannel, varTag.Nome);
                    varDestination = varDestination.Replace("#ETIQUETA#", varEtiqueta);
                }
                else
                {
                    varDestination = varDestination.Replace("#ETIQUETA#", "SEM-ETIQUETA");
                }
            }
            else
            {
                varDestination = varDestination.Replace("#ETIQUETA#", "SEM-ETIQUETA");
            }

            if (!clsFunction.IsEmpty(varclsDoc.EmitNome))
            {
                string varEmitNome = clsFunction.funcGetValue(varclsDoc.EmitNome, "");
                varEmitNome = funcClearFolderCaracter(pclsChannel, varEmitNome);
                varDestination = varDestination.Replace("#EMINOME#", varEmitNome);
            }
            else
            {
                varDestination = varDestination.Replace("#EMINOME#", "SEM-NOME-EMISSOR");
            }

            // IEs are zero-padded by funcGetIEFormat, so "12345" appears as "00000000012345".
            if (!clsFunction.IsEmpty(varclsDoc.EmitIE))
            {
                string varEmitIEFix = funcGetIEFormat(varclsDoc.EmitIE);
                varDestination = varDestination.Replace("#EMIIEST#", varEmitIEFix);
            }
            else
            {
                varDestination = varDestination.Replace("#EMIIEST#", "SEM-IE-EMISSOR");
            }

            // UF values other than the payer's are inserted as stored, without padding.
            if (!clsFunction.IsEmpty(varclsDoc.EmitUf))
            {
                varDestination = varDestination.Replace("#EMICODUF#", varclsDoc.EmitUf);
            }
            else
            {
                varDestination = varDestination.Replace("#EMICODUF#", "SEM-UF-EMISSOR");
            }

            if (!clsFunction.IsEmpty(varclsDoc.TomaID))
            {
                varDestination = varDestination.Replace("#TOMADOR#", varclsDoc.TomaID);
            }
            else
            {
                varDestination = varDestination.Replace("#TOMADOR#", "SEM-TOMADOR");
            }

            if (!clsFunction.IsEmpty(varclsDoc.TomaNome))
            {
                string varTomaNome = clsFunction.funcGetValue(varclsDoc.TomaNome, "");
                varTomaNome = funcClearFolderCaracter(pclsChannel, varTomaNome);
                varDestination = varDestination.Replace("#TOMANOME#", varTomaNome);
            }
            else
            {
                varDestination = varDestination.Replace("#TOMANOME#", "SEM-NOME-TOMADOR");
            }

            // The recipient-side IE is held in a variable because the #EMPEXTID# expansion below
            // compares it against external identifiers of type IE.
            string varTomadorIE = string.Empty;

            if (!clsFunction.IsEmpty(varclsDoc.TomaIE))
            {
                varTomadorIE = funcGetIEFormat(varclsDoc.TomaIE);
            }
            else
            {
                varTomadorIE = "SEM-IE-TOMADOR";
            }

            varDestination = varDestination.Replace("#TOMAIEST#", varTomadorIE);

            // The UF value passes through the IE formatter. Because that formatter zero-pads
            // all-digit input, a numeric UF code comes out 14 characters wide.
            if (!clsFunction.IsEmpty(varclsDoc.TomaUf))
            {
                string varTomaUfIE = funcGetIEFormat(varclsDoc.TomaUf);
                varDestination = varDestination.Replace("#TOMACODUF#", varTomaUfIE);
            }
            else
            {
                varDestination = varDestination.Replace("#TOMACODUF#", "SEM-UF-TOMADOR");
            }

            if (!clsFunction.IsEmpty(varclsDoc.DestinID))
            {
                varDestination = varDestination.Replace("#DESTINATARIO#", varclsDoc.DestinID);
            }
            else
            {
                varDestination = varDestination.Replace("#DESTINATARIO#", "SEM-DESTINATARIO");
            }

            if (!clsFunction.IsEmpty(varclsDoc.DestinNome))
            {
                string varDestinNome = clsFunction.funcGetValue(varclsDoc.DestinNome, "");
                varDestinNome = funcClearFolderCaracter(pclsChannel, varDestinNome);
                varDestination = varDestination.Replace("#DESTNOME#", varDestinNome);
            }
            else
            {
                varDestination = varDestination.Replace("#DESTNOME#", "SEM-NOME-DESTINATARIO");
            }

            if (!clsFunction.IsEmpty(varclsDoc.DestinIE))
            {
                string varDestinIE = funcGetIEFormat(varclsDoc.DestinIE);
                varDestination = varDestination.Replace("#DESTIEST#", varDestinIE);
            }
            else
            {
                varDestination = varDestination.Replace("#DESTIEST#", "SEM-IE-DESTINATARIO");
            }

            if (!clsFunction.IsEmpty(varclsDoc.DestinUf))
            {
                varDestination = varDestination.Replace("#DESTCODUF#", varclsDoc.DestinUf);
            }
            else
            {
                varDestination = varDestination.Replace("#DESTCODUF#", "SEM-UF-DESTINATARIO");
            }

            if (!clsFunction.IsEmpty(varclsDoc.RemeteID))
            {
                varDestination = varDestination.Replace("#REMETENTE#", varclsDoc.RemeteID);
            }
            else
            {
                varDestination = varDestination.Replace("#REMETENTE#", "SEM-REMETENTE");
            }

            if (!clsFunction.IsEmpty(varclsDoc.RemeteNome))
            {
                string varRemeteNome = clsFunction.funcGetValue(varclsDoc.RemeteNome, "");
                varRemeteNome = funcClearFolderCaracter(pclsChannel, varRemeteNome);
                varDestination = varDestination.Replace("#REMNOME#", varRemeteNome);
            }
            else
            {
                varDestination = varDestination.Replace("#REMNOME#", "SEM-NOME-REMETENTE");
            }

            if (!clsFunction.IsEmpty(varclsDoc.RemeteIE))
            {
                string varDestinIE = funcGetIEFormat(varclsDoc.RemeteIE);
                varDestination = varDestination.Replace("#REMIEST#", varDestinIE);
            }
            else
            {
                varDestination = varDestination.Replace("#REMIEST#", "SEM-IE-REMETENTE");
            }

            if (!clsFunction.IsEmpty(varclsDoc.RemeteUf))
            {
                varDestination = varDestination.Replace("#REMCODUF#", varclsDoc.RemeteUf);
            }
            else
            {
                varDestination = varDestination.Replace("#REMCODUF#", "SEM-UF-REMETENTE");
            }

            if (!clsFunction.IsEmpty(varclsDoc.DtAut))
            {
                // funcGetDate is called again for each format, and all six values come from the
                // same DtAut.
                string varDiaXmlAut = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("dd");
                varDestination = varDestination.Replace("#DIA:XMLAUT#", varDiaXmlAut);
                string varMesXmlAut = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("MM");
                varDestination = varDestination.Replace("#MES:XMLAUT#", varMesXmlAut);
                string varAnoXmlAut = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("yyyy");
                varDestination = varDestination.Replace("#ANO:XMLAUT#", varAnoXmlAut);
                string varAnoMesXmlAut = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("yyyy-MM");
                varDestination = varDestination.Replace("#ANOMES:XMLAUT#", varAnoMesXmlAut);
                string varDataXmlAut = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("yyyy-MM-dd");
                varDestination = varDestination.Replace("#DATA:XMLAUT#", varDataXmlAut);
                string varMesAnoXmlAut = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("MMyyyy");
                varDestination = varDestination.Replace("#MESANO:XMLAUT#", varMesAnoXmlAut);
                // _months is keyed "01".."12", so the "MM" output always matches a key. For
                // example, month "03" gives "mar".
                string varSiglaMes = _months[varMesXmlAut];
                varDestination = varDestination.Replace("#SIGLAMES:XMLAUT#", varSiglaMes);
            }
            else
            {
                varDestination = varDestination.Replace("#DIA:XMLAUT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#MES:XMLAUT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#ANO:XMLAUT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#ANOMES:XMLAUT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#DATA:XMLAUT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#MESANO:XMLAUT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#SIGLAMES:XMLAUT#", "SEM-DATAAUT");
            }

            if (!clsFunction.IsEmpty(varclsDoc.DtEmi))
            {
                string varDiaXmlEmit = clsFunction.funcGetDate(varclsDoc.DtEmi).ToString("dd");
                varDestination = varDestination.Replace("#DIA:XMLEMIT#", varDiaXmlEmit);
                string varMesXmlEmit = clsFunction.funcGetDate(varclsDoc.DtEmi).ToString("MM");
                varDestination = varDestination.Replace("#MES:XMLEMIT#", varMesXmlEmit);
                string varAnoXmlEmit = clsFunction.funcGetDate(varclsDoc.DtEmi).ToString("yyyy");
                varDestination = varDestination.Replace("#ANO:XMLEMIT#", varAnoXmlEmit);
                string varAnoMesXmlEmit = clsFunction.funcGetDate(varclsDoc.DtEmi).ToString("yyyy-MM");
                varDestination = varDestination.Replace("#ANOMES:XMLEMIT#", varAnoMesXmlEmit);
                string varDataXmlEmit = clsFunction.funcGetDate(varclsDoc.DtEmi).ToString("yyyy-MM-dd");
                varDestination = varDestination.Replace("#DATA:XMLEMIT#", varDataXmlEmit);
                string varMesAnoXmlEmit = clsFunction.funcGetDate(varclsDoc.DtEmi).ToString("MMyyyy");
                varDestination = varDestination.Replace("#MESANO:XMLEMIT#", varMesAnoXmlEmit);
                // The same lookup as for the authorization date, keyed this time by the emission
                // month.
                string varSiglaMes = _months[varMesXmlEmit];
                varDestination = varDestination.Replace("#SIGLAMES:XMLEMIT#", varSiglaMes);
            }
            else
            {
                varDestination = varDestination.Replace("#DIA:XMLEMIT#", "SEM-DATAEMIT");
                varDestination = varDestination.Replace("#MES:XMLEMIT#", "SEM-DATAEMIT");
                varDestination = varDestination.Replace("#ANO:XMLEMIT#", "SEM-DATAEMIT");
                // In the no-emission-date branch, these four tokens get the SEM-DATAAUT
                // placeholder rather than SEM-DATAEMIT.
                varDestination = varDestination.Replace("#ANOMES:XMLEMIT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#DATA:XMLEMIT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#MESANO:XMLEMIT#", "SEM-DATAAUT");
                varDestination = varDestination.Replace("#SIGLAMES:XMLEMIT#", "SEM-DATAAUT");
            }

            if (!clsFunction.IsEmpty(varclsDoc.Serie))
            {
                // The series is left-padded to three digits ("1" becomes "001"), and the number
                // below to nine, so names sort by their text.
                string varSerie = clsFunction.funcGetValue(varclsDoc.Serie, "").PadLeft(3, '0');
                varDestination = varDestination.Replace("#DOC:SERIE#", varSerie);
            }
            else
            {
                varDestination = varDestination.Replace("#DOC:SERIE#", "SEM-SERIE");
            }

            // The number is padded even when it is empty, so a missing number gives "000000000"
            // rather than a SEM-* text; "123" gives "000000123".
            string varDocNum = clsFunction.funcGetValue(varclsDoc.Num, "").PadLeft(9, '0');
            varDestination = varDestination.Replace("#DOC:NUMERO#", varDocNum);

            string varDocChave = clsFunction.funcGetValue(varclsDoc.Chave, "");
            varDestination = varDestination.Replace("#DOC:CHAVE#", varDocChave);

            // GetStatusResume receives both cStat and the Canceled flag, and an empty answer
            // becomes SEM-STATUS.
            string varDocStatus = varclsDFeCodes.GetStatusResume(varclsDoc.cStat, varclsDoc.Canceled);
            if (clsFunction.IsEmpty(varDocStatus))
            {
                varDocStatus = "SEM-STATUS";
            }
            varDestination = varDestination.Replace("#DOC:STATUS#", varDocStatus);

            // With no status code, "100" is passed to the description lookup and is also written
            // into #DOC:STDESC#.
            string varDocCodStatus = clsFunction.funcGetValue(varclsDoc.cStat, "");
            if (clsFunction.IsEmpty(varDocCodStatus))
            {
                varDocCodStatus = "100";
            }
            string varDocStatusDesc = varclsDFeCodes.GetStatusDesc(varclsDoc.Model, varDocCodStatus, varclsDoc.xMotivo);
            if (clsFunction.IsEmpty(varDocStatusDesc))
            {
                varDocStatusDesc = "SEM-STATUS-DESC";
            }
            // With no cStat, the text is "100 - " followed by whatever GetStatusDesc returns for
            // the model and code "100".
            varDestination = varDestination.Replace("#DOC:STDESC#", varDocCodStatus + " - " + varDocStatusDesc);

            // DVenc is inserted as stored, without date formatting, unlike the other date tokens.
            if (!clsFunction.IsEmpty(varclsDoc.DVenc))
            {
                string varDocDtVenc = clsFunction.funcGetValue(varclsDoc.DVenc, "");
                varDestination = varDestination.Replace("#DOC:DTVENC#", varDocDtVenc);
            }
            else
            {
                varDestination = varDestination.Replace("#DOC:DTVENC#", "SEM-DATA-VENC");
            }

            // DtEntFisc feeds the LANCFISC tokens, and each missing part gets its own SEM-* text.
            if (!clsFunction.IsEmpty(varclsDoc.DtEntFisc))
            {
                string varAno = clsFunction.funcGetDate(varclsDoc.DtEntFisc).ToString("yyyy-MM-dd");
                varDestination = varDestination.Replace("#DATA:LANCFISC#", varAno);
                string varDia = clsFunction.funcGetDate(varclsDoc.DtEntFisc).ToString("dd");
                varDestination = varDestination.Replace("#DIA:LANCFISC#", varDia);
                string varMes = clsFunction.funcGetDate(varclsDoc.DtEntFisc).ToString("MM");
                varDestination = varDestination.Replace("#MES:LANCFISC#", varMes);
                string varAnoAlone = clsFunction.funcGetDate(varclsDoc.DtEntFisc).ToString("yyyy");
                varDestination = varDestination.Replace("#ANO:LANCFISC#", varAnoAlone);
                string varAnoMes = clsFunction.funcGetDate(varclsDoc.DtEntFisc).ToString("yyyy-MM");
                varDestination = varDestination.Replace("#ANOMES:LANCFISC#", varAnoMes);
            }
            else
            {
                varDestination = varDestination.Replace("#DATA:LANCFISC#", "SEM-DATA-LANC");
                varDestination = varDestination.Replace("#DIA:LANCFISC#", "SEM-DIA-LANCFISC");
                varDestination = varDestination.Replace("#MES:LANCFISC#", "SEM-MES-LANCFISC");
                varDestination = varDestination.Replace("#ANO:LANCFISC#", "SEM-ANO-LANCFISC");
                varDestination = varDestination.Replace("#ANOMES:LANCFISC#", "SEM-ANOMES-LANCFISC");
            }

            // The file name goes in after every token except #EVT:DESC# and #EMPEXTID#, so text in
            // a file name that looks like one of the earlier tokens stays literal.
            varDestination = varDestination.Replace("#NOME:ARQUIVO#", varFileName);

            // The event lookup uses the raw pDocKey, not the normalized key. When no event is
            // found, an empty Event comes back, so xEvento can be read safely.
            Event varEvent = await funcGetEventByKeyAsync(pDocKey);
            if (!clsFunction.IsEmpty(varEvent.xEvento))
            {
                varDestination = varDestination.Replace("#EVT:DESC#", varEvent.xEvento);
            }
            else
            {
                varDestination = varDestination.Replace("#EVT:DESC#", "SEM-DESC-EVENT");
            }

            List<string> varDestList = new List<string>();

            // Produces one destination per external identifier. Identifiers of type IE are used
            // only when they match the recipient-side IE, or when that IE is unknown. If nothing
            // qualifies, the branch's own ExtIdent is used.
            if (clsFunction.Contains(varDestination, "#EMPEXTID#", true))
            {
                clsDataFilialExt varclsDataFilialExt = new clsDataFilialExt();
                // The external identifiers belong to the branch found earlier and are looked up by
                // its CNPJ.
                List<FilialExt> varFilialExtList = await varclsDataFilialExt.funcGetListByFilialAsync(varclsFilial.CNPJ);
                foreach (FilialExt varclsFilialExt in varFilialExtList)
                {
                    if (!clsFunction.IsEmpty(varclsFilialExt.ExtIdent))
                    {
                        string varIdent = funcClearFolderCaracter(pclsChannel, varclsFilialExt.ExtIdent);

                        if (clsFunction.IsEqual(varclsFilialExt.ObjType, "IE"))
                        {
                            // Both sides are zero-padded, so an external IE "12345" matches a
                            // payer IE stored as "00000000012345".
                            if (clsFunction.IsEqual(funcGetIEFormat(varclsFilialExt.ObjKey), varTomadorIE))
                            {
                                varDestList.Add(varDestination.Replace("#EMPEXTID#", varIdent));
                            }
                            else
                            {
                                // When the payer's IE is unknown, every IE-type identifier
                                // qualifies, and each one gets its own destination.
                                if (clsFunction.IsEqual(varTomadorIE, "SEM-IE-TOMADOR"))
                                {
                                    varDestList.Add(varDestination.Replace("#EMPEXTID#", varIdent));
                                }
                            }
                        }
                        else
                        {
                            // Identifiers of any other type always produce a destination.
                            varDestList.Add(varDestination.Replace("#EMPEXTID#", varIdent));
                        }
                    }
                }

                if (varDestList.Count <= 0)
                {
                    // The branch's own ExtIdent fills the token as the single fallback
                    // destination.
                    string varextIdent = funcClearFolderCaracter(pclsChannel, varclsFilial.ExtIdent);
                    varDestList.Add(varDestination.Replace("#EMPEXTID#", varextIdent));
                }
            }
            else
            {
                varDestList.Add(varDestination);
            }

            return varDestList;
        }
        /// <summary>
        /// Pads an all-digit IE with leading zeros to 14 characters so that IEs compare equal
        /// regardless of how they were stored; "12345" becomes "00000000012345". Non-numeric or
        /// longer values are returned unchanged.
        /// </summary>
        public static string funcGetIEFormat(string pCodIE)
        {
            if (clsFunction.IsEmpty(pCodIE))
            {
                return string.Empty;
            }

            // Digits only: an IE written with dots or dashes is returned as it is, so it does not
            // match the padded digits-only form of the same number.
            System.Text.RegularExpressions.Regex varRegex = new System.Text.RegularExpressions.Regex(@"^[0-9]+$");
            if (!varRegex.IsMatch(pCodIE))
            {
                return pCodIE;
            }

            if (pCodIE.Length > 14)
            {
                return pCodIE;
            }

            pCodIE = pCodIE.PadLeft(14, '0');

            return pCodIE;
        }

        /// <summary>
        /// Null-safe wrapper: a null view is never the dummy; otherwise its CNPJ is compared.
        /// </summary>
        public static bool funcIsDummnyFilial(FilialView pclsFilialView)
        {
            if (pclsFilialView == null)
            {
                return false;
            }

            return funcIsDummnyFilial(pclsFilialView.CNPJ);
        }
        /// <summary>
        /// The same check for a Filial record.
        /// </summary>
        public static bool funcIsDummnyFilial(Filial pclsFilial)
        {
            if (pclsFilial == null)
            {
                return false;
            }

            return funcIsDummnyFilial(pclsFilial.CNPJ);
        }
        /// <summary>
        /// Compares the value ordinally against the dummy identifier; null counts as empty.
        /// </summary>
        public static bool funcIsDummnyFilial(string pFilialIdnt)
        {
            string varFilialDummnyIdnt = clsDataGeral.funcGetFilialDummnyIdnt();

            if (clsFunction.funcGetValue(pFilialIdnt, "").Equals(varFilialDummnyIdnt))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Splits a key such as "ident-model-eventId" on '-'. Missing parts stay empty, and an
        /// empty Event is returned when nothing matches, so the result is never null.
        /// </summary>
        public static async Task<Event> funcGetEventByKeyAsync(string pDocKey)
        {
            // pDocKey must not be null, because Split is called on it directly. "A-B-C" gives
            // identifier "A", model "B" and event id "C", and parts after the third are ignored;
            // an empty key splits into one empty part, so all three stay empty.
            string[] varDFeKey = pDocKey.Split('-');

            int varPos = 0;
            string varDFeIdent = string.Empty;
            string varDFeModel = string.Empty;
            string varEventId = string.Empty;

            foreach (string varFix in varDFeKey)
            {
                if (varPos == 0)
                {
                    varDFeIdent = varFix;
                }

                // Position 0 is handled by its own if, so this if / else-if pair only acts on
                // positions 1 and 2.
                if (varPos == 1)
                {
                    varDFeModel = varFix;
                }
                else if (varPos == 2)
                {
                    varEventId = varFix;
                }

                varPos++;
            }

            Event varclsEvent = await _clsDataEvent.funcGetItemByKeyAsync(varDFeIdent, varDFeModel, varEventId);
            if (varclsEvent == null)
            {
                varclsEvent = new Event();
            }

            return varclsEvent;
        }
        /// <summary>
        /// True for a warning whose text contains either the unaccented or the accented
        /// spelling of the phrase.
        /// </summary>
        public static bool funcIsWarningPrestServ(clsReturn pclsReturn)
        {
            bool varResult = false;

            foreach (clsMessage varMessage in pclsReturn.Messages)
            {
                // Only warnings with type "W" count, and errors with the same text are ignored.
                // Both the type check and the text checks are case-sensitive.
                if (!varMessage.Type.Equals("W"))
                {
                    continue;
                }

                if (varMessage.Message.Contains("Prestacao do Servico em Desacordo") || varMessage.Message.Contains("Prestação do Serviço em Desacordo"))
                {
                    varResult = true;
                    break;
                }
            }

            return varResult;
        }
        /// <summary>
        /// True when any message has number "635", whatever its type or text.
        /// </summary>
        public static bool funcIsIncorrectDate(clsReturn pclsReturn)
        {
            bool varResult = false;
            if (pclsReturn.Messages.FirstOrDefault(r => r.Number.Equals("635")) == null)
            {
                varResult = false;
            }
            else
            {
                varResult = true;
            }

            return varResult;
        }
        /// <summary>
        /// Treats codes 137, 109 and 656, or a "NENHUM DOCUMENTO" text, as "nothing available yet"
        /// rather than as an error.
        /// </summary>
        public static bool funcIsDownNotRelease(clsReturn pclsReturn)
        {
            bool varResult = false;
            // All message texts are combined once and searched as plain substrings.
            string varAllMessage = pclsReturn.funcGetAllMessageResult(true);

            // The number checks come first, and any one of the three codes is enough. "656" is
            // also the warning that funcIsOnIntervalToScanAsync returns for a time outside the
            // scan window, so that result counts here as nothing available.
            if (pclsReturn.funcHasNumber("137"))
            {
                varResult = true;
            }
            else if (pclsReturn.funcHasNumber("109"))
            {
                varResult = true;
            }
            else if (pclsReturn.funcHasNumber("656"))
            {
                varResult = true;
            }
            else if (varAllMessage.Contains("NENHUM DOCUMENTO"))
            {
                varResult = true;
            }
            else if (varAllMessage.Contains("NENHUM DOCUMENTO LOCALIZADO"))
            {
                varResult = true;
            }
            else
            {
                varResult = false;
            }

            return varResult;
        }

        /// <summary>
        /// The server date is fetched once and cached. If it cannot be fetched, the local time is
        /// cached instead and the server is not asked again in this process.
        /// </summary>
        public static async Task<string> funcGetServerDateAsync()
        {
            if (clsFunction.IsEmpty(_ServerDate))
            {
                // Only a call that finds the cache empty asks the server; funcSyncServerDateAsync
                // also writes the cache itself.
                _ServerDate = await funcSyncServerDateAsync();
            }

            if (clsFunction.IsEmpty(_ServerDate))
            {
                _ServerDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            }

            return _ServerDate;
        }
        /// <summary>
        /// Parses the cached server-date text with funcGetDateTime.
        /// </summary>
        public static async Task<DateTime> funcGetServerDateTimeAsync()
        {
            string varDateStr = await funcGetServerDateAsync();
            if (!clsFunction.IsEmpty(varDateStr))
            {
                return clsFunction.funcGetDateTime(varDateStr);
            }
            return DateTime.Now;
        }
        /// <summary>
        /// Always asks the server and overwrites the cache with the "Object" value, even when that
        /// value is empty. An exception leaves the cache as it was and returns "".
        /// </summary>
        public static async Task<string> funcSyncServerDateAsync()
        {
            clsDFeService varclsService = new clsDFeService();
            string varServerDate = string.Empty;

            try
            {
                clsReturn varclsReturn = await varclsService.funcGetDateAsync();
                varServerDate = clsFunction.funcGetValue(varclsReturn.GetValue("Object"), "");
                _ServerDate = varServerDate;
            }
            catch
            {
                varServerDate = string.Empty;
            }

            return varServerDate;
        }

        /// <summary>
        /// The server must scan on its own, so an empty or disabled scan type is forced to hourly.
        /// </summary>
        public static async Task<bool> funcDefinenServerTimerScan()
        {
            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            // The normalized value is written onto the configuration object, but the record is
            // saved only when the scan type is changed to hourly.
            varclsConfig.DocScanType = clsFunction.funcGetValue(varclsConfig.DocScanType, "");
            if (clsFunction.IsEmpty(varclsConfig.DocScanType) || varclsConfig.DocScanType.Equals("SCAN_DISAB"))
            {
                varclsConfig.DocScanType = "EACH_1HOUR";
                await _clsDataConfig.funcUpdateAsync(varclsConfig);
            }

            // The result is always true.
            return true;
        }
        /// <summary>
        /// Already-tuned settings ("2" or "6") are kept. Otherwise machines with more than 2 cores
        /// get mode "1". At least 10 threads are guaranteed, and the thread count is reset to 10
        /// once for mode "1", guarded by the ParallelProcess_Fix01 flag.
        /// </summary>
        public static async Task<bool> funcTryToSetParallelProcessAsync()
        {
            clsDataParameter varclsDataParam = new clsDataParameter();

            bool varResult = false;
            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);

            varclsConfig.ParallelProcess = clsFunction.funcGetValue(varclsConfig.ParallelProcess, "");
            if (clsFunction.IsEqual(varclsConfig.ParallelProcess, "2", "6", false))
            {
                return true;
            }

            // 4 cores give mode "1" and a true result; 2 cores give mode "2" and false.
            if (Environment.ProcessorCount > 2)
            {
                varclsConfig.ParallelProcess = "1";
                varResult = true;
            }
            else
            {
                varclsConfig.ParallelProcess = "2";
                varResult = false;
            }

            // "4" threads become "10", and "16" is kept by this check.
            if (clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads) < 10)
            {
                varclsConfig.ParallelThreads = "10";
            }

            string varFix01 = await varclsDataParam.funcGetAsync("ParallelProcess_Fix01", true, false, false);

            // The one-time reset also applies to higher counts: "16" drops to "10" the first time
            // mode "1" is set, and the stored flag stops it from happening again.
            if (clsFunction.IsEmpty(varFix01) && clsFunction.IsEqual(varclsConfig.ParallelProcess, "1"))
            {
                varclsConfig.ParallelThreads = "10";
                await varclsDataParam.funcSetAsync("ParallelProcess_Fix01", "X");
            }

            // The configuration is saved on every path that gets past the early return.
            await _clsDataConfig.funcUpdateAsync(varclsConfig);

            return varResult;
        }

        /// <summary>
        /// A license sync is due 2 hours after the last one; an unparseable date counts as due, per
        /// funcGetDateTime.
        /// </summary>
        public static bool funcIsTimeToSyncLicense(string pLastSyncDate)
        {
            DateTime varDtSyncFix = clsFunction.funcGetDateTime(pLastSyncDate);
            TimeSpan varTimeSpan = DateTime.Now.Subtract(varDtSyncFix);
            bool varIsToScan = (varTimeSpan.TotalHours >= 2);

            return varIsToScan;
        }
        /// <summary>
        /// Same rule as funcIsTimeToSyncLicense, but a sync is due 6 hours after the last one.
        /// </summary>
        public static bool funcIsTimeToSyncWorkLoad(string pLastSyncDate)
        {
            DateTime varDtSyncFix = clsFunction.funcGetDateTime(pLastSyncDate);
            TimeSpan varTimeSpan = DateTime.Now.Subtract(varDtSyncFix);
            bool varIsToScan = (varTimeSpan.TotalHours >= 6);

            return varIsToScan;
        }
        /// <summary>
        /// Chooses the last-scan time for a document type and direction. A pending first scan
        /// clears it, so the scan runs at once. Unknown types, types without "and events" enabled,
        /// and SCAN_DISAB all return false.
        /// </summary>
        public static bool funcIsTimeToScan(Configuration pclsConfig, FilialView pclsFilial, string pDocType)
        {
            // The type is upper-cased, so "nfein" and "NFEIN" select the same branch fields.
            string varDocType = clsFunction.funcGetValue(pDocType, "").ToUpper();

            string varAndEvent = string.Empty;
            string varLastScan = string.Empty;
            if (clsFunction.IsEqual(varDocType, "NFEIN", true))
            {
                varAndEvent = pclsFilial.GetNFeAndEvent;
                varLastScan = pclsFilial.LastScanNFe;
                if (!clsFunction.IsEmpty(pclsFilial.NFeInFirstScan))
                {
                    varLastScan = string.Empty;
                }
            }
            else if (clsFunction.IsEqual(varDocType, "NFEOUT", true))
            {
                varAndEvent = pclsFilial.GetNFeOutAndEvent;
                varLastScan = pclsFilial.LastScanNFeOut;
                if (!clsFunction.IsEmpty(pclsFilial.NFeOutFirstScan))
                {
                    varLastScan = string.Empty;
                }
            }
            else if (clsFunction.IsEqual(varDocType, "CTEIN", true))
            {
                varAndEvent = pclsFilial.GetCTeAndEvent;
                varLastScan = pclsFilial.LastScanCTe;
                if (!clsFunction.IsEmpty(pclsFilial.CTeInFirstScan))
                {
                    varLastScan = string.Empty;
                }
            }
            else if (clsFunction.IsEqual(varDocType, "CTEOUT", true))
            {
                varAndEvent = pclsFilial.GetCTeOutAndEvent;
                varLastScan = pclsFilial.LastScanCTeOut;
                if (!clsFunction.IsEmpty(pclsFilial.CTeOutFirstScan))
                {
                    varLastScan = string.Empty;
                }
            }
            else if (clsFunction.IsEqual(varDocType, "NFCEOUT", true))
            {
                varAndEvent = pclsFilial.GetNFCeOutAndEvent;
                varLastScan = pclsFilial.LastScanNFCeOut;
                if (!clsFunction.IsEmpty(pclsFilial.NFCeOutFirstScan))
                {
                    varLastScan = string.Empty;
                }
            }
            else if (clsFunction.IsEqual(varDocType, "CFEOUT", true))
            {
                varAndEvent = pclsFilial.GetCFeOutAndEvent;
                varLastScan = pclsFilial.LastScanCFeOut;
                if (!clsFunction.IsEmpty(pclsFilial.CFeOutFirstScan))
                {
                    varLastScan = string.Empty;
                }
            }
            else if (clsFunction.IsEqual(varDocType, "NFSEIN", true))
            {
                varAndEvent = pclsFilial.GetNFSeAndEvent;
                varLastScan = pclsFilial.LastScanNFSe;
                if (!clsFunction.IsEmpty(pclsFilial.NFSeInFirstScan))
                {
                    varLastScan = string.Empty;
                }
            }
            else
            {
                return false;
            }

            // A type whose get-and-event flag is empty is never scanned, whatever its timing.
            if (clsFunction.IsEmpty(varAndEvent))
            {
                return false;
            }

            // The branch's own DFeScanType decides; the configuration's DocScanType is not
            // consulted here.
            string varScanType = clsFunction.funcGetValue(pclsFilial.DFeScanType, "");
            if (clsFunction.IsEmpty(varScanType))
            {
                varScanType = "EACH_1HOUR";
            }

            if (clsFunction.IsEqual(varScanType, "SCAN_DISAB"))
            {
                return false;
            }

            return funcIsTimeToScan(varScanType, varLastScan);
        }
        /// <summary>
        /// Global schedule check, using the configuration's scan type and last-scan time.
        /// </summary>
        public static bool funcIsTimeToScan(Configuration pclsConfig)
        {
            return funcIsTimeToScan(pclsConfig.DocScanType, pclsConfig.LastDocScan);
        }
        /// <summary>
        /// Returns the last scan plus the interval hours, as "yyyy-MM-ddTHH:mm:ss". SCAN_DISAB
        /// yields 0 hours and an empty string, and a type that cannot be parsed counts as 1 hour.
        /// </summary>
        public static string funcNextDateToScan(string pDocScanType, string pLastDocScan)
        {
            int varHours = funcGetTotalHours(pDocScanType, pLastDocScan);
            if (varHours <= 0)
            {
                return string.Empty;
            }

            DateTime varDtLastScan = clsFunction.funcGetDate(clsFunction.funcGetValue(pLastDocScan, ""));

            return varDtLastScan.AddHours(varHours).ToString("yyyy-MM-ddTHH:mm:ss");
        }
        /// <summary>
        /// A last-scan value of 12 characters or less holds only a date, so it is compared with
        /// today's midnight rather than with the current time.
        /// </summary>
        public static bool funcIsTimeToScan(string pDocScanType, string pLastDocScan)
        {
            int varHours = funcGetTotalHours(pDocScanType, pLastDocScan);
            if (varHours <= 0)
            {
                return false;
            }

            string varScanHourFix = clsFunction.funcGetValue(pLastDocScan, "");
            DateTime varDtLastScan = clsFunction.funcGetDateTime(varScanHourFix);

            DateTime varDtToday;
            // "yyyy-MM-dd" is 10 characters. With EACH_24HOUR and yesterday's date, today's
            // midnight minus yesterday's midnight is exactly 24 hours, so the scan is due.
            if (varScanHourFix.Length <= 12)
            {
                varDtToday = clsFunction.funcGetDate(DateTime.Now.ToString("yyyy-MM-dd"));
            }
            else
            {
                varDtToday = DateTime.Now;
            }

            TimeSpan varTimeSpan = varDtToday.Subtract(varDtLastScan);
            // The comparison is >=, so an interval that has just been reached counts as due.
            bool varIsToScan = (varTimeSpan.TotalHours >= varHours);

            return varIsToScan;
        }
        /// <summary>
        /// Derives the interval in hours from the scan type, e.g. "EACH_36HOUR" → 36. A value that
        /// cannot be parsed gives 1 hour, and SCAN_DISAB gives 0. Because the empty check reassigns
        /// the parameter and not the filter, an empty type also parses to 0 and then becomes 1.
        /// </summary>
        private static int funcGetTotalHours(string pDocScanType, string pLastDocScan)
        {
            string varDocScanFilter = clsFunction.funcGetValue(pDocScanType, "");
            string varLastDocScanFilter = clsFunction.funcGetValue(pLastDocScan, "");

            if (clsFunction.IsEmpty(varDocScanFilter))
            {
                pDocScanType = "EACH_1HOUR";
            }

            if (clsFunction.IsEqual(varDocScanFilter, "SCAN_DISAB"))
            {
                return 0;
            }

            // The removals run in order: "EACH_120HOUR" becomes "_120HOUR", then "_120", then
            // "120".
            int varHours = clsFunction.funcConvStrToInt(varDocScanFilter.Replace("EACH", "").Replace("IN", "").Replace("HOUR", "").Replace("_", ""));
            if (varHours <= 0)
            {
                varHours = 1;
            }

            return varHours;
        }
        /// <summary>
        /// Same parsing as funcGetTotalHours, times 60: "EACH_12HOUR" → "720".
        /// </summary>
        public static string funcGetMinutes(string pScanType)
        {
            int varHours = clsFunction.funcConvStrToInt(clsFunction.funcGetValue(pScanType, "").Replace("IN", "").Replace("EACH", "").Replace("HOUR", "").Replace("_", ""));
            int varMinutes = varHours * 60;
            return varMinutes.ToString();
        }

        /// <summary>
        /// Checks whether the current time falls inside the branch's scan window. The branch
        /// setting comes first, then a global parameter, then 00:01–23:59. A warning "656" is
        /// returned when the time is outside the window, and ActionDone is set when it is inside.
        /// </summary>
        public static async Task<clsReturn> funcIsOnIntervalToScanAsync(FilialView pclsFilial, string pScanTitle)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataParameter varclsDataParam = new clsDataParameter();

            try
            {
                string varUserMessage = string.Empty;

                if (!clsFunction.IsEmpty(pScanTitle))
                {
                    varUserMessage = pScanTitle + ". ";
                }

                DateTime varDateNow = DateTime.Now;
                // 24-hour "HH:mm" text compares correctly with the window bounds as plain text.
                string varDatePoint = varDateNow.ToString("HH:mm") ?? "";

                // The normalized values are written back onto the caller's branch object.
                pclsFilial.DFeScanBegin = clsFunction.funcGetValue(pclsFilial.DFeScanBegin, "");
                // A lone ":" is what an empty masked time field saves, so it is treated as unset.
                if (clsFunction.IsEqual(pclsFilial.DFeScanBegin.Trim(), ":"))
                {
                    pclsFilial.DFeScanBegin = string.Empty;
                }

                string varDFeScanBegin = pclsFilial.DFeScanBegin;
                if (clsFunction.IsEmpty(varDFeScanBegin))
                {
                    // The global parameter is read only when the branch has no start time of its
                    // own.
                    varDFeScanBegin = await varclsDataParam.funcGetAsync("DFeScanBegin", false, true, false);
                }
                if (clsFunction.IsEmpty(varDFeScanBegin))
                {
                    varDFeScanBegin = "00:01";
                }

                pclsFilial.DFeScanEndOf = clsFunction.funcGetValue(pclsFilial.DFeScanEndOf, "");
                if (clsFunction.IsEqual(pclsFilial.DFeScanEndOf.Trim(), ":"))
                {
                    pclsFilial.DFeScanEndOf = string.Empty;
                }

                string varDFeScanEndOf = pclsFilial.DFeScanEndOf;
                if (clsFunction.IsEmpty(varDFeScanEndOf))
                {
                    varDFeScanEndOf = await varclsDataParam.funcGetAsync("DFeScanEndOf", false, true, false);
                }
                if (clsFunction.IsEmpty(varDFeScanEndOf))
                {
                    varDFeScanEndOf = "23:59";
                }

                // A window whose start is later than its end crosses midnight. For 22:00–06:00 at
                // 23:00 the window is today 22:00 to tomorrow 06:00; at 03:00 it is yesterday
                // 22:00 to today 06:00. The "HH:mm" strings compare correctly as text.
                if (varDFeScanBegin.CompareTo(varDFeScanEndOf) > 0)
                {
                    if (varDatePoint.CompareTo(varDFeScanEndOf) > 0)
                    {
                        varDFeScanBegin = varDateNow.ToString("yyyy-MM-dd") + "T" + varDFeScanBegin + ":00";
                        varDFeScanEndOf = varDateNow.AddDays(1).ToString("yyyy-MM-dd") + "T" + varDFeScanEndOf + ":00";
                    }
                    else
                    {
                        varDFeScanBegin = varDateNow.AddDays(-1).ToString("yyyy-MM-dd") + "T" + varDFeScanBegin + ":00";
                        varDFeScanEndOf = varDateNow.ToString("yyyy-MM-dd") + "T" + varDFeScanEndOf + ":00";
                    }
                }
                else
                {
                    varDFeScanBegin = varDateNow.ToString("yyyy-MM-dd") + "T" + varDFeScanBegin + ":00";
                    varDFeScanEndOf = varDateNow.ToString("yyyy-MM-dd") + "T" + varDFeScanEndOf + ":00";
                }

                // Both bounds now carry a date, so the checks below compare full date-times.
                DateTime varDtFeScanBegin = clsFunction.funcGetDateTime(varDFeScanBegin);
                DateTime varDtFeScanEndOf = clsFunction.funcGetDateTime(varDFeScanEndOf);

                // For a window of 08:00–18:00 at 07:00, the time is before the start, so warning
                // 656 names today's window.
                if (varDateNow < varDtFeScanBegin)
                {
                    varDFeScanBegin = varDtFeScanBegin.ToString("dd/MM HH:mm");
                    varDFeScanEndOf = varDtFeScanEndOf.ToString("dd/MM HH:mm");

                    varUserMessage += "Busca fora do intervalo pré-configurado.";
                    varUserMessage += " Próximo intervalo " + varDFeScanBegin + " e " + varDFeScanEndOf + ".";
                    varclsReturnFunc.AddMessage(new clsMessage("W", "656", varUserMessage, null, "DFE-SCAN-INTERVAL"));
                    return varclsReturnFunc;
                }
                else if (varDateNow > varDtFeScanEndOf)
                {
                    // For a window of 08:00–18:00 at 19:00, the time is after the end, so a day is
                    // added to both bounds and the warning names tomorrow's window.
                    varDFeScanBegin = varDtFeScanBegin.AddDays(1).ToString("dd/MM HH:mm");
                    varDFeScanEndOf = varDtFeScanEndOf.AddDays(1).ToString("dd/MM HH:mm");

                    varUserMessage += "Busca fora do intervalo pré-configurado.";
                    varUserMessage += " Próximo intervalo " + varDFeScanBegin + " e " + varDFeScanEndOf + ".";
                    varclsReturnFunc.AddMessage(new clsMessage("W", "656", varUserMessage, null, "DFE-SCAN-INTERVAL"));
                    return varclsReturnFunc;
                }
                else
                {
                    // Inside the window no message is added; ActionDone alone signals the result.
                    varclsReturnFunc.ActionDone = true;
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads the public IP from the first dotted quad in the page. An empty string is returned
        /// on failure, except for admins.
        /// </summary>
        public static async Task<string> funcGetExternalIpAsync()
        {
            try
            {
                string varExternalIpString = String.Empty;

                WebClient varWebClient = new WebClient();
                varWebClient.Proxy = await clsProxyService.funcGetWebProxyAsync();
                // The address is the parameter ExternalIp-ServerUrl, or the service the code names.
                varExternalIpString = varWebClient.DownloadString(clsFunction.funcGetValue(await _clsDataParam.funcGetAsync("ExternalIp-ServerUrl"), "http://checkip.dyndns.org/"));

                // The pattern accepts any four dotted groups of 1 to 3 digits; it does not check
                // that each group is at most 255.
                var varMatchValue = new System.Text.RegularExpressions.Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");

                // With no match, Matches[0] throws ArgumentOutOfRangeException, which the catch
                // turns into "" for non-admins.
                varExternalIpString = varMatchValue.Matches(varExternalIpString)[0].ToString();

                return varExternalIpString;
            }
            catch
            {
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns the type code of the most recent manifestation event, ordered by load date and
        /// time, or an empty string when there is none.
        /// </summary>
        public static string funcProcessManifestEventByChave(Document pclsDoc, List<Event> pEvtList)
        {
            List<string> varManifEventCodeList = new List<string> { "210200", "210210", "210220", "210240" };

            // OrderBy is stable, so events with the same load date and time keep their list order,
            // and the later one in the list wins. An empty or unmatched list falls back to a new
            // Event, whose tpEvento becomes "".
            return clsFunction.funcGetValue((pEvtList.Where(e => varManifEventCodeList.Contains(e.tpEvento)).OrderBy(e => clsFunction.funcGetDateTime(e.DFeDtLoad + "T" + e.DFeHrLoad)).ToList().LastOrDefault() ?? new Event()).tpEvento, "");
        }
        /// <summary>
        /// Builds the contact block for support messages. SQLLITE is assumed when no database type
        /// can be read, and an empty configuration is used when it cannot be loaded.
        /// </summary>
        public static async Task<string> funcGetStrAppUserDataAsync()
        {
            string varUser = string.Empty;

            Configuration varclsConfig = new Configuration();

            string varDbaType = string.Empty;
            // The database object is disposed when the block ends; it is opened here only to read
            // its type.
            using (intDatabase varclsDataBase = await new clsDbaFactory().funcGetClassAsync())
            {
                if (varclsDataBase != null)
                {
                    varDbaType = varclsDataBase.funcGetDbaType();
                }
                if (clsFunction.IsEmpty(varDbaType))
                {
                    varDbaType = "SQLLITE";
                }

                try
                {
                    varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                }
                catch
                {
                    varclsConfig = new Configuration();
                }

                // The block starts with a dashed separator line, followed by e-mail, name, phone
                // and database type, one per line.
                string varMail = "---------------------------------------------------" + Environment.NewLine;
                string varUserEmail = clsFunction.funcFixEmail(clsFunction.funcGetValue(varclsConfig.UserEmail, ""));
                varMail += "E-mail : " + varUserEmail + Environment.NewLine;
                varMail += "Nome : " + clsFunction.funcGetValue(varclsConfig.UserName, "") + Environment.NewLine;
                varMail += "Telefone : " + clsFunction.funcFixEmail(varclsConfig.UserPhone) + Environment.NewLine;

                varUser += varMail;
                varUser += "Base Dados : " + clsFunction.funcGetValue(varDbaType, "") + Environment.NewLine;
            }

            return varUser;
        }

        /// <summary>
        /// Frequency codes for scheduling, in a fixed order from minute to one-time.
        /// </summary>
        public static List<clsObjectType> funcGetFrequencylList()
        {
            List<clsObjectType> varResult = new List<clsObjectType>();

            varResult.Add(new clsObjectType { Value = "MINUTE", Name = "Minuto" });
            varResult.Add(new clsObjectType { Value = "HOUR", Name = "Hora" });
            varResult.Add(new clsObjectType { Value = "DAILY", Name = "Diária" });
            varResult.Add(new clsObjectType { Value = "WEEKLY", Name = "Semanal" });
            varResult.Add(new clsObjectType { Value = "MONTHLY", Name = "Mensal" });
            varResult.Add(new clsObjectType { Value = "ONETIME", Name = "Somente uma vez" });

            return varResult;
        }
        /// <summary>
        /// The fiscal server is listed first when present, then the configured machine (unless it
        /// is "."), then this machine if it is not already in the list.
        /// </summary>
        public static async Task<List<clsObjectType>> funcGetMachineListAsync(string pDefaultMachine)
        {
            List<clsObjectType> varMachineList = new List<clsObjectType>();
            clsWorkProcService varclsWorkProcessService = new clsWorkProcService();

            if (await varclsWorkProcessService.funcHasFiscalServerAsync())
            {
                string varMachineName = @"ZALSARIA SERVER";
                // The fiscal-server entry uses a fixed value that is not a machine name, so it
                // stays apart from the real machine entries.
                varMachineList.Add(new clsObjectType { Value = "ZALSARIA_SERVER", Name = varMachineName });
            }

            if (!clsFunction.IsEmpty(pDefaultMachine) && !clsFunction.IsEqual(pDefaultMachine, "."))
            {
                varMachineList.Add(new clsObjectType { Value = pDefaultMachine, Name = pDefaultMachine });
            }

            // The current machine is added last, unless an earlier entry already has its name as
            // Value.
            if (!varMachineList.Any(r => clsFunction.IsEqual(r.Value, Environment.MachineName)))
            {
                varMachineList.Add(new clsObjectType { Value = Environment.MachineName, Name = Environment.MachineName });
            }

            return varMachineList;
        }
    }
}
