/*
 * Checks and sends e-mail through one mail API client held in a field. The address check adds the
 * configured user's address to the given list, removes duplicates, queries the API for each
 * address and collects a warning text for each contact returned with a status. Both public send
 * overloads fill a private EmailModel and pass it to one helper, which turns the recipient lists
 * into semicolon-joined strings before posting. Each method catches exceptions and returns them as
 * an error message in its clsReturn instead of throwing.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using util.fiscal.io;

namespace srv.fiscal.io.email
{
    public class clsEmailService
    {
        #region Variáveis da Classe ...
        /// <summary>
        /// The validation path and the send path share this client, one per service instance.
        /// </summary>
        private clsMailApiService varclsService = new clsMailApiService();
        #endregion

        #region Funções da Aplicação ...
        /// <summary>
        /// Returns an empty result for a null or empty list. Otherwise the result holds an
        /// "EmailList" value of warning texts, plus any errors from the API calls.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcCheckEmailAsync(List<string> pMailList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            List<ContactStatusModel> varclsContactList = new List<ContactStatusModel>();
            try
            {
                if (pMailList == null) { pMailList = new List<string>(); }
                if (pMailList.Count <= 0) { return varclsReturnFunc; }

                // The configuration supplies the user's own address, which is checked along with
                // the given ones.
                Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
                List<string> EmailToList = new List<string>();
                EmailToList.Add(clsFunction.funcFixEmail(varclsConfig.UserEmail));
                foreach (String varEmail in pMailList)
                {
                    if (!clsFunction.IsEmpty(varEmail)) 
                    { EmailToList.Add(clsFunction.funcFixEmail(varEmail)); }
                }
                // Duplicates are removed after fixing, so the user's address also passed in the
                // list is queried only once.
                EmailToList = EmailToList.Distinct().ToList();
                foreach (String varEmail in EmailToList)
                {
                    clsReturn varReturn = await varclsService.funcIsValidAsync(varEmail);
                    // An error for one address does not stop the loop: its messages are merged and
                    // the remaining addresses are still checked.
                    if (varReturn.HasError) { varclsReturnFunc.AddRange(varReturn); }
                    ContactStatusModel varStatus = varReturn.GetObject<ContactStatusModel>("Object");
                    if (varStatus != null) { varclsContactList.Add(varStatus); }
                }
                List<String> varMailList = new List<string>();
                foreach (ContactStatusModel varItem in varclsContactList)
                {
                    // A non-empty status marks the contact as invalid or reported as spam.
                    // Contacts with an empty status produce no text.
                    if (!clsFunction.IsEmpty(varItem.ctsStatus))
                    {
                        String varMsg = $"Email [{varItem.ctsEmail}] inválido ou reportado como SPAM. {varItem.ctsReason}";
                        varMailList.Add(varMsg);
                    }
                }
                varclsReturnFunc.AddValue("EmailList", varMailList);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Sends a plain-text message from pFrom to a single recipient, with replies going back to
        /// the sender.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcSendEmailAsync
        (
            String pFrom, 
            String pTo,
            String pSubject, 
            String pBody
        )
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFilemanager = new clsFileManager();
            try
            {
                String varFrom = clsFunction.funcFixEmail(pFrom);
                String varTo = clsFunction.funcFixEmail(pTo);
                String varReplyTo = clsFunction.funcFixEmail(varFrom);
                EmailModel varEmailModel = new EmailModel();
                varEmailModel.MailFrom = varFrom;
                varEmailModel.MailToList.Add(varTo);
                varEmailModel.ReplyTo = varReplyTo;
                varEmailModel.Subject = pSubject;
                varEmailModel.TextBody = pBody;
                String varScreenFile = clsSrvGeral.funcGetUserScreen();
                // An empty screen path means the message goes out without an attachment.
                if (!clsFunction.IsEmpty(varScreenFile))
                { varEmailModel.AttachList.Add(varScreenFile); }
                varclsReturnFunc = await funcSendEmailByApiAsync(varEmailModel);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Sends an HTML message as the configured user, who is both sender and reply-to. The
        /// caller's lists are assigned to the model directly, replacing its empty ones.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcSendEmailAsync
        (
            List<String> pToList, 
            List<String> pCcList,
            String pSubject, 
            String pHtmlView,
            List<String> pAttachList
        )
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
                EmailModel varEmailModel = new EmailModel();
                varEmailModel.MailFrom = clsFunction.funcFixEmail(varclsConfig.UserEmail);
                varEmailModel.NameFrom = clsFunction.funcGetValue(varclsConfig.UserName, "");
                varEmailModel.MailToList = pToList;
                varEmailModel.MailCcList = pCcList;
                varEmailModel.ReplyTo = clsFunction.funcFixEmail(varclsConfig.UserEmail);
                varEmailModel.Subject = pSubject;
                varEmailModel.HtmlBody = pHtmlView;
                varEmailModel.AttachList = pAttachList;
                varclsReturnFunc = await funcSendEmailByApiAsync(varEmailModel);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Converts the model to the API form. Each non-empty To or Cc address is fixed and
        /// appended with a trailing semicolon. For example, recipients a@x and b@y add "a@x;b@y;"
        /// when fixing leaves them unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcSendEmailByApiAsync(EmailModel pEmailModel)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                MailApiModel varMailApiData = new MailApiModel();
                varMailApiData.maiMailFrom = clsFunction.funcFixEmail(pEmailModel.MailFrom);
                varMailApiData.maiNameFrom = pEmailModel.NameFrom;
                foreach (String varMail in pEmailModel.MailToList)
                {
                    if (!clsFunction.IsEmpty(varMail)) {
                        varMailApiData.maiMailTo = varMailApiData.maiMailTo + clsFunction.funcFixEmail(varMail) + ";";
                    }
                }
                foreach (String varMail in pEmailModel.MailCcList)
                {
                    if (!clsFunction.IsEmpty(varMail))
                    {
                        varMailApiData.maiMailCc = varMailApiData.maiMailCc + clsFunction.funcFixEmail(varMail) + ";";
                    }
                }
                varMailApiData.maiReplyTo = clsFunction.funcFixEmail(pEmailModel.ReplyTo);
                varMailApiData.maiSubject = pEmailModel.Subject;
                varMailApiData.maiHtmlBody = pEmailModel.HtmlBody;
                varMailApiData.maiTextBody = pEmailModel.TextBody;
                // Attachments are passed beside the API data as a separate list.
                varclsReturnFunc = await varclsService.funcPostEmailAsync(varMailApiData, pEmailModel.AttachList);
            }
            catch (Exception e)
            {
                // Unlike the public methods, this one reports a fixed message instead of the
                // exception text, and it still attaches the exception.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Ocorreu um erro durante o envio do e-mail", e));
            }
            return varclsReturnFunc;
        }
        #endregion

        #region Classes da Aplicação

        /// <summary>
        /// Carries data between the public overloads and the send helper. The three lists start
        /// empty, so the text overload can add to them directly.
        /// </summary>
        private class EmailModel
        {
            public String MailFrom;
            public String NameFrom;
            public String ReplyTo { get; set; }
            public String Subject { get; set; }
            public String TextBody { get; set; }
            public String HtmlBody { get; set; }
            public List<String> MailToList = new List<string>();
            public List<String> MailCcList = new List<string>();
            public List<String> AttachList = new List<string>();
        }
        #endregion
    }
}
