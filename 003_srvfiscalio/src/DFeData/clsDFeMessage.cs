/*
 * Sorts the free-text result messages of fiscal document requests into outcomes by looking for
 * keyword fragments. Each string check first normalizes the text, then tests it for uppercase,
 * space-free fragments and returns on the first match. The overloads that take a clsReturn get the
 * combined message with funcGetAllMessageResult(true) and pass it to the string form.
 * funcIsCreditUsed joins the groups: the retry checks (image or captcha, session expiry,
 * unavailability) run before the finish checks. The class keeps no state, so calls can come in any
 * order.
 */
using System;
using util.fiscal.io;

namespace srv.fiscal.io.DFeData
{
    public class clsDFeMessage
    {
        /// <summary>
        /// Retry wins over finish, so a text matching both returns false. For example, a normalized
        /// text containing both EXPIROU and INEXISTENTE is caught by funcIsSessionExpired and
        /// returns false before funcIsToFinish is tried. A text matching neither group also returns
        /// false.
        /// </summary>
        public Boolean funcIsCreditUsed(clsReturn pclsReturn)
        {
            String lValue = pclsReturn.funcGetAllMessageResult(true);

            //Verifiicar se a mensagem informa que é para re-tentar
            if (this.funcIsMessageToRetry(lValue))
            {
                return false;
            }

            if (funcIsToFinish(lValue))
            {
                return true;
            }

            return false;
        }

        public Boolean funcIsMessageToRetry(String pAction, clsReturn pclsReturn)
        {
            String lValue = pclsReturn.funcGetAllMessageResult(true);
            return funcIsMessageToRetry(lValue);
        }

        /// <summary>
        /// Any one match is enough, so the order only decides which check runs first. Expiry
        /// wording counts either way, because EXPIRADO is matched by funcIsImageInvalid and EXPIROU
        /// by funcIsSessionExpired.
        /// </summary>
        public Boolean funcIsMessageToRetry(String pUserMessage)
        {
            if (this.funcIsImageInvalid(pUserMessage))
            {
                return true;
            }

            if (this.funcIsSessionExpired(pUserMessage))
            {
                return true;
            }

            if (this.funcIsNotAvaliable(pUserMessage))
            {
                return true;
            }

            return false;
        }

        public Boolean funcIsImageInvalid(clsReturn pclsReturn)
        {
            String lMessage = pclsReturn.funcGetAllMessageResult(true);
            return funcIsImageInvalid(lMessage);
        }

        /// <summary>
        /// This check is not part of funcIsMessageToRetry, so its keywords do not affect
        /// funcIsCreditUsed.
        /// </summary>
        public Boolean funcIsCFeMustRetry(String pUserMessage)
        {
            // The same four steps open every string classifier here, and the keywords are written
            // in the uppercase, space-free form that this ends in; a keyword added with spaces or
            // lowercase letters would not match.
            String lMessage = clsFunction.funcGetValue(pUserMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();

            if (lMessage.Contains("SUBJACENTE")) { return true; }
            if (lMessage.Contains("CANCELAMENTO")) { return true; }
            if (lMessage.Contains("INESPERADO")) { return true; }

            return false;
        }

        /// <summary>
        /// Like funcIsCFeMustRetry, this check is called by no other method in this class.
        /// </summary>
        public Boolean funcIsCFeSatNotReady(String pUserMessage)
        {
            String lMessage = clsFunction.funcGetValue(pUserMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();

            if (lMessage.Contains("NAOESTACADASTRADO")) { return true; }
            if (lMessage.Contains("NENHUMEQUIPAMENTO")) { return true; }
            
            return false;
        }

        public Boolean funcIsImageInvalid(String pUserMessage)
        {
            String lMessage = clsFunction.funcGetValue(pUserMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();

            if (lMessage.Contains("CODIGODAIMAGEM")) { return true; }
            if (lMessage.Contains("VALIDACAODAIMAGE")) { return true; }
            if (lMessage.Contains("IMAGEMINVALIDO")) { return true; }
            if (lMessage.Contains("CAPTCHAEOBRIGAT")) { return true; }
            if (lMessage.Contains("CAPTCHAINVALIDO")) { return true; }
            if (lMessage.Contains("VALIDACAODOCAPTCHA")) { return true; }
            // Because of this fragment, a text that also fits funcIsSessionExpired is already
            // treated as a retry at this first check.
            if (lMessage.Contains("EXPIRADO")) { return true; }

            // These fragments are broad: CAPTCHA matches any captcha text the checks above would
            // match, and FALHANA matches any text containing FALHANAVALIDACAO, so the earlier,
            // longer checks only decide which test succeeds first.
            if (lMessage.Contains("CAPTCHA")) { return true; }
            if (lMessage.Contains("FALHANA")) { return true; }
            if (lMessage.Contains("FALHANAVALIDACAO")) { return true; }

            if (lMessage.Contains("VERIFICACAOEXPIROU")) { return true; }

            return false;
        }

        public Boolean funcIsSessionExpired(clsReturn pclsReturn)
        {
            String lMessage = pclsReturn.funcGetAllMessageResult(true);
            return funcIsSessionExpired(lMessage);
        }

        public Boolean funcIsSessionExpired(String pUserMessage)
        {
            String lMessage = clsFunction.funcGetValue(pUserMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();

            if (lMessage.Contains("EXPIROU")) { return true; }
            if (lMessage.Contains("EXPIRED")) { return true; }

            return false;
        }

        public Boolean funcIsNotAvaliable(clsReturn pclsReturn)
        {
            String lMessage = pclsReturn.funcGetAllMessageResult(true);
            return funcIsNotAvaliable(lMessage);
        }

        public Boolean funcIsNotAvaliable(String pUserMessage)
        {
            String lMessage = clsFunction.funcGetValue(pUserMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();

            // The fragments match anywhere in the normalized text, not only as whole phrases.
            // ERROAOCONSULTAR is also tested in funcIsXmlLinkExpired, so one consult error makes
            // both methods return true.
            if (lMessage.Contains("MOMENTANEAMENTEINDISPONIVEL")) { return true; }
            if (lMessage.Contains("TEMPORARIAMENTEINDISPONIVEL")) { return true; }
            if (lMessage.Contains("FALHAINESPERADA")) { return true; }
            if (lMessage.Contains("INDISPNIVEL")) { return true; }
            if (lMessage.Contains("ERROAOCONSULTAR")) { return true; }
            if (lMessage.Contains("NOMEREMOTONAOPODESERRESOLVIDO")) { return true; }
            if (lMessage.Contains("FAZENDAGOVBR")) { return true; }

            return false;
        }
        
        public Boolean funcIsToFinish(clsReturn pclsReturn)
        {
            String lMessage = pclsReturn.funcGetAllMessageResult(true);
            return funcIsToFinish(lMessage);
        }

        /// <summary>
        /// The certificate-unavailable and not-found checks must stay before "CERTIFICADODIGITAL", which
        /// would otherwise match them and finish the request instead of leaving it waiting.
        /// </summary>
        public Boolean funcIsToFinish(String pMessage)
        {
            String lMessage = clsFunction.funcGetValue(pMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();

            if (lMessage.Contains("CERTIFICADODIGITALINDISPONIVEL")) { return false; }
            if (lMessage.Contains("NAOFOIENCONTRADOUMCERTIFICADODIGITAL")) { return false; }
            if (lMessage.Contains("CERTIFICADODIGITALNAOENCONTRADO")) { return false; }

            // From here on, any match ends the request. Broad fragments such as INEXISTENTE,
            // NAOEXISTE and CERTIFICADODIGITAL catch many longer phrases, so any exception to them
            // has to be tested above this line.
            if (lMessage.Contains("MENSAGEMDOPORTAL")) { return true; }
            if (lMessage.Contains("INEXISTENTE")) { return true; }
            if (lMessage.Contains("ERROAOREALIZARDOWNLOAD")) { return true; }
            if (lMessage.Contains("CERTIFICADONAOESTAAUTORIZAD")) { return true; }
            if (lMessage.Contains("CERTIFICADODIGITAL")) { return true; }
            if (lMessage.Contains("CERTIFICADONAOESTAAUTORIZAD")) { return true; }
            if (lMessage.Contains("DIGITOVERIFICADOR")) { return true; }
            if (lMessage.Contains("CNPJCPFINFORMADO")) { return true; }
            if (lMessage.Contains("CNPJINFORMADO")) { return true; }
            if (lMessage.Contains("CPFINFORMADO")) { return true; }
            if (lMessage.Contains("BASENACIONAL")) { return true; }
            if (lMessage.Contains("CODIGOUF")) { return true; }
            if (lMessage.Contains("DATAEMISSAO")) { return true; }
            if (lMessage.Contains("CHAVEDEACESSONAOENCONTRADA")) { return true; }
            if (lMessage.Contains("CHAVEDEACESSONAOENCONTRADO")) { return true; }
            if (lMessage.Contains("CHAVEDEACESSOINVALIDA")) { return true; }
            if (lMessage.Contains("MODELOINFORMADO")) { return true; }
            if (lMessage.Contains("SEFAZNAOLIBEROU")) { return true; }
            if (lMessage.Contains("NAOEXISTEREGISTRO")) { return true; }
            // This fragment also covers every text that NAOEXISTEREGISTRO matches.
            if (lMessage.Contains("NAOEXISTE")) { return true; }
            if (lMessage.Contains("NENHUMREGISTROENCONTRADO")) { return true; }
            if (lMessage.Contains("INUTILIZACAODECNPJ")) { return true; }
            
            return false;
        }

        public Boolean funcIsXmlLinkExpired(String pUrl, clsReturn pclsReturn)
        {
            String lMessage = pclsReturn.funcGetAllMessageResult(true);
            return funcIsXmlLinkExpired(pUrl, lMessage);
        }

        /// <summary>
        /// Three message fragments count as expired outright. The certificate-not-authorized text
        /// counts only if the URL passes the length test below.
        /// </summary>
        public Boolean funcIsXmlLinkExpired(String pUrl, String pMessage)
        {
            String lMessage = clsFunction.funcGetValue(pMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();

            String lUrl = clsFunction.funcGetValue(pUrl, "");
            lUrl.ToUpper();

            if (lMessage.Contains("ERROAOCONSULTAR")) { return true; }
            if (lMessage.Contains("ERROAOREALIZARDOWNLOAD")) { return true; }
            if (lMessage.Contains("EXPIROU")) { return true; }
            // The test searches the URL as given, case-sensitively, for lp=. With no lp= in the
            // URL the result is false.
            if (lMessage.Contains("CERTIFICADONAOESTAAUTORIZAD"))
            {
                String lLink = clsFunction.funcGetValue(pUrl, "");
                int lIndex = lLink.IndexOf("lp=");

                if (lIndex < 0) { return false; }

                // Takes the URL from lp= onward, asking for up to 9999 characters. A tail of 100
                // characters gives true and a tail of 200 gives false.
                if (clsFunction.funcSubString(lLink, lIndex, 9999).Length <= 120)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// This check reads the reverse of funcIsToFinish: a text containing
        /// CERTIFICADODIGITALNAOENCONTRADO returns true here, while funcIsToFinish returns false
        /// for it, so that message leads to waiting rather than finishing.
        /// </summary>
        public Boolean funcIsWaitCert(String pMessage)
        {
            String lMessage = clsFunction.funcGetValue(pMessage, "");
            lMessage = clsFunction.funcClearSpecialCaracter(lMessage);
            lMessage = clsFunction.funcClearAllSpaces(lMessage);
            lMessage = lMessage.ToUpper();
            if (clsFunction.Contains(lMessage, "CERTIFICADONAOENCONTRADO")) { return true; }
            if (clsFunction.Contains(lMessage, "CERTIFICADONAOINSTALADO")) { return true; }
            if (clsFunction.Contains(lMessage, "CERTIFICADODIGITALNAOENCONTRADO")) { return true; }

            return false;
        }
    }
}
