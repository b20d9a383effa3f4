/*
 * Resolves the EDI component-name lists and output file-name masks for the fiscal service. Each
 * list is a comma-separated string read from the parameter store, with a built-in default per
 * parameter name when the stored value is empty, and line breaks removed. funcIsAsync asks
 * funcGetVarListAsync for the thirteen lists and tests a component name against the list for the
 * requested value type. funcGetVarListAsync loads those lists once into a static dictionary under
 * a static semaphore, and every instance then shares it. funcGetFileMaskAsync fills the empty mask
 * fields of a channel, first from a source channel and then from fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using util.fiscal.io;
using data.fiscal.io;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading;

namespace srv.fiscal.io
{
    public class clsEdiService
    {
        /// <summary>
        /// Lets only one caller fill varBufferList at a time, so two first calls cannot both add
        /// the same keys, which Dictionary.Add would reject with an exception.
        /// </summary>
        private static SemaphoreSlim _Semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared by all instances. Once filled it is only cleared on a failed fill, so values
        /// changed later through funcSetValueAsync are not seen by funcIsAsync in this process.
        /// </summary>
        private static Dictionary<enEdiValueType, String> varBufferList = new Dictionary<enEdiValueType, string>();
        private clsDataParameter varclsDataParam = new clsDataParameter();

        /// <summary>
        /// An empty stored value falls back to funcGetDefault. The result, stored or default, then
        /// has its line breaks removed.
        /// </summary>
        public async Task<String> funcGetValueAsync(String pParameter, Boolean pBuffer = true)
        {
            var vReturn = await varclsDataParam.funcGetAsync(pParameter, pBuffer, true, false);
            if (clsFunction.IsEmpty(vReturn))
            {
                vReturn = funcGetDefault(pParameter);
            }
            vReturn = clsFunction.funcClearBreakLine(vReturn);
            return vReturn;
        }

        /// <summary>
        /// Line breaks are removed before the empty check. A value that is empty after that is
        /// refused with false and the store is not called.
        /// </summary>
        public async Task<Boolean> funcSetValueAsync(String pParameter, String pValue)
        {
            pValue = clsFunction.funcClearBreakLine(pValue);
            if (clsFunction.IsEmpty(pValue))
            {
                return false;
            }
            return await varclsDataParam.funcSetAsync(pParameter, pValue, true, false);
        }

        private async Task<Dictionary<enEdiValueType, String>> funcGetVarListAsync()
        {
            try
            {
                // Every exit, including the early return of an already filled buffer, passes
                // through the finally that releases this.
                await _Semaphore.WaitAsync();
                //
                if (varBufferList.Count > 0)
                {
                    // The shared dictionary itself is returned, so callers read it after the
                    // semaphore is released. It is only written during this first fill.
                    return varBufferList;
                }
                //
                varBufferList.Add(enEdiValueType.DocOutEdiWeight, await funcGetValueAsync("DocOutEdiWeight", true));
                varBufferList.Add(enEdiValueType.DocOutFreightWgtVol, await funcGetValueAsync("DocOutFreightWgtVol", true));
                varBufferList.Add(enEdiValueType.DocOutFreightValue, await funcGetValueAsync("DocOutFreightValue", true));
                varBufferList.Add(enEdiValueType.DocOutTollValue, await funcGetValueAsync("DocOutTollValue", true));
                varBufferList.Add(enEdiValueType.DocOutDispatchValue, await funcGetValueAsync("DocOutDispatchValue", true));
                varBufferList.Add(enEdiValueType.DocOutSecCatValue, await funcGetValueAsync("DocOutSecCatValue", true));
                varBufferList.Add(enEdiValueType.DocOutItrValue, await funcGetValueAsync("DocOutItrValue", true));
                varBufferList.Add(enEdiValueType.DocOutAdemeValue, await funcGetValueAsync("DocOutAdemeValue", true));
                varBufferList.Add(enEdiValueType.DocOutOtherExpValue, await funcGetValueAsync("DocOutOtherExpValue", true));
                varBufferList.Add(enEdiValueType.DocOutVolume, await funcGetValueAsync("DocOutVolume", true));
                varBufferList.Add(enEdiValueType.DocOutGrossWeight, await funcGetValueAsync("DocOutGrossWeight", true));
                varBufferList.Add(enEdiValueType.DocOutNetWeight, await funcGetValueAsync("DocOutNetWeight", true));
                varBufferList.Add(enEdiValueType.DocAmountValue, await funcGetValueAsync("DocAmountValue", true));
                //
                return varBufferList;

            }
            catch
            {
                // A partial fill is discarded, so the next call starts from an empty buffer and
                // retries every parameter instead of returning an incomplete list.
                varBufferList.Clear();
                throw;
            }
            finally
            {
                _Semaphore.Release();
            }
        }

        /// <summary>
        /// With a channel given, that same object is completed in place and returned; with null,
        /// the stored sender list is scanned and a new Channel is returned. Each empty NotFis or
        /// Conemb mask field takes the source channel's value first and the fixed default second.
        /// </summary>
        public async Task<Channel> funcGetFileMaskAsync(Channel pclsChannel)
        {
            clsDataChannel varclsDataChannel = new clsDataChannel();

            Channel varclsChannelNotFis = null;
            Channel varclsChannelConemb = null;

            if (pclsChannel != null)
            {
                // Both fallback sources are the given channel's GetClone result, so the stored
                // sender list is not consulted in this case.
                varclsChannelConemb = varclsChannelNotFis = pclsChannel.GetClone();
            }
            else
            {
                List<Channel> varclsItemDocInList = await varclsDataChannel.funcGetSenderListAsync();
                // The last channel in the list that has a NotFis file wins. Because of the
                // else-if, a channel with both file names set is only taken as the NotFis source.
                foreach (Channel varChannel in varclsItemDocInList)
                {
                    if (!String.IsNullOrEmpty(varChannel.DocOutNotFisFile))
                    {
                        varclsChannelNotFis = varChannel.GetClone();
                    }
                    else if (!String.IsNullOrEmpty(varChannel.DocOutConembFile))
                    {
                        varclsChannelConemb = varChannel.GetClone();
                    }
                }
            }


            // The null check is repeated after the scan because pclsChannel is still the caller's
            // null and needs an object to fill.
            if (pclsChannel == null)
            {
                pclsChannel = new Channel();
            }

            // An empty Channel when no source was found lets the copy steps below run without null
            // checks and leaves those fields to the defaults.
            if (varclsChannelNotFis == null)
            {
                varclsChannelNotFis = new Channel();
            }

            if (varclsChannelConemb == null)
            {
                varclsChannelConemb = new Channel();
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisPFix))
            {
                pclsChannel.DocOutNotFisPFix = varclsChannelNotFis.DocOutNotFisPFix;
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisTDig))
            {
                pclsChannel.DocOutNotFisTDig = varclsChannelNotFis.DocOutNotFisTDig;
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisDExt))
            {
                pclsChannel.DocOutNotFisDExt = varclsChannelNotFis.DocOutNotFisDExt;
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisSeqc))
            {
                pclsChannel.DocOutNotFisSeqc = varclsChannelNotFis.DocOutNotFisSeqc;
            }

            // These run after the copy from the source channel, so the defaults only apply when
            // both the channel and its source leave the field empty. With nothing set, the NotFis
            // mask becomes NOT, 6, DDMMYYYY, 6.
            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisPFix))
            {
                pclsChannel.DocOutNotFisPFix = "NOT";
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisTDig))
            {
                pclsChannel.DocOutNotFisTDig = "6";
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisDExt))
            {
                pclsChannel.DocOutNotFisDExt = "DDMMYYYY";
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutNotFisSeqc))
            {
                pclsChannel.DocOutNotFisSeqc = "6";
            }

            // The Conemb fields get the same two-step fill, with CON as the default prefix.
            if (String.IsNullOrEmpty(pclsChannel.DocOutConembPFix))
            {
                pclsChannel.DocOutConembPFix = varclsChannelConemb.DocOutConembPFix;
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutConembTDig))
            {
                pclsChannel.DocOutConembTDig = varclsChannelConemb.DocOutConembTDig;
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutConembDExt))
            {
                pclsChannel.DocOutConembDExt = varclsChannelConemb.DocOutConembDExt;
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutConembSeqc))
            {
                pclsChannel.DocOutConembSeqc = varclsChannelConemb.DocOutConembSeqc;
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutConembPFix))
            {
                pclsChannel.DocOutConembPFix = "CON";
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutConembTDig))
            {
                pclsChannel.DocOutConembTDig = "6";
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutConembDExt))
            {
                pclsChannel.DocOutConembDExt = "DDMMYYYY";
            }

            if (String.IsNullOrEmpty(pclsChannel.DocOutConembSeqc))
            {
                pclsChannel.DocOutConembSeqc = "6";
            }

            return pclsChannel;

        }

        /// <summary>
        /// pCompName must not be null, since it is upper-cased directly. A null list answers false.
        /// A list whose text is not a valid regular expression makes the Regex constructor throw.
        /// </summary>
        public async Task<Boolean> funcIsAsync(enEdiValueType pEnValueType, String pCompName)
        {
            var kkk = await funcGetVarListAsync();
            // Throws KeyNotFoundException for a value type that is not one of the thirteen keys
            // loaded by funcGetVarListAsync.
            String p = kkk[pEnValueType];
            if (p == null)
            {
                return false;
            }

            String pUpper = p.ToUpper();

            String vTarger = pCompName.ToUpper();

            // Three forms of the name are tried, each upper-cased: as given, with special
            // characters removed, and with special characters and all spaces removed.
            String pSpec = clsFunction.funcClearSpecialCaracter(pCompName).ToUpper();
            String pAlfa = clsFunction.funcClearAllSpaces(pSpec).ToUpper();

            // The whole comma-separated list is compiled as one pattern. For "FRETE VALOR, VALOR
            // FRETE" the name must contain that exact text, comma included, so in practice the
            // entry checks do the matching.
            Regex vRgx = new Regex(pUpper);

            // Each form of the name must equal a whole entry of the list. For example, "PEDAGIO"
            // matches "VALOR PEDAGIO, PEDAGIO", but "VALOR", "PEDAGIO TOTAL" or "" does not.
            List<String> pItems = pUpper.Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
            if (pItems.Contains(vTarger)) { return true; }
            if (pItems.Contains(pSpec)) { return true; }
            if (pItems.Contains(pAlfa)) { return true; }
            if (vRgx.IsMatch(vTarger)) { return true; }

            return false;
        }

        /// <summary>
        /// Unknown parameter names get an empty string. DocOutEdiWeight and DocOutGrossWeight share
        /// the same default, so with defaults a component named PESO BRUTO is reported for both
        /// value types.
        /// </summary>
        private String funcGetDefault(String pParamter)
        {

            if (pParamter.Equals("DocOutEdiWeight")) { return "PESO BRUTO"; }
            if (pParamter.Equals("DocOutFreightWgtVol")) { return "FRETE PESO"; }
            if (pParamter.Equals("DocOutFreightValue")) { return "FRETE VALOR, VALOR FRETE"; }
            if (pParamter.Equals("DocOutTollValue")) { return "VALOR PEDAGIO, PEDAGIO"; }
            if (pParamter.Equals("DocOutDispatchValue")) { return "VALOR DESPACHO, DESPACHO"; }
            if (pParamter.Equals("DocOutSecCatValue")) { return "VALOR SEC, VALOR CAT, SEC, CAT"; }
            if (pParamter.Equals("DocOutItrValue")) { return "ITR, VALOR ITR"; }
            if (pParamter.Equals("DocOutAdemeValue")) { return "ADEME, GRIS, VALOR GRIS, VALOR ADEME"; }
            if (pParamter.Equals("DocOutOtherExpValue")) { return "DIARIA, PERNOITE"; }
            if (pParamter.Equals("DocOutVolume")) { return "VOLUME"; }
            if (pParamter.Equals("DocOutGrossWeight")) { return "PESO BRUTO"; }
            if (pParamter.Equals("DocOutNetWeight")) { return "PESO LIQUIDO"; }
            if (pParamter.Equals("DocAmountValue")) { return "UNIDADES"; }

            return String.Empty;

        }

    }
}
