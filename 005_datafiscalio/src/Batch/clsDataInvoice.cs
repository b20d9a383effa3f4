using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Faturas do cliente, cópia local da sincronização (tabela invoice; chave InvId).
    /// </summary>
    public class clsDataInvoice : clsAbsEngineer
    {
        public clsDataInvoice() : base() { }
        public clsDataInvoice(intDatabase pclsDatabase) : base(pclsDatabase) { }
        /// <summary>Com a configuração lida do banco do programa: usa o mesmo banco.</summary>
        public clsDataInvoice(Configuration pclsConfig) : base() { }

        /// <summary>A fatura, ou null.</summary>
        public Task<Invoice> funcGetItemByKeyAsync(string pInvId)
        {
            return funcGetItemAsync<Invoice>("invid = @InvId", new { InvId = pInvId ?? "" });
        }

        /// <summary>Todas as faturas.</summary>
        public Task<List<Invoice>> funcGetListAsync()
        {
            return funcGetListAsync<Invoice>("", null);
        }

        /// <summary>As faturas emitidas (InvDate) entre hoje + pStartDays e hoje + pEndDays.</summary>
        public Task<List<Invoice>> funcGetInvoicesIssuedBetweenDays(int pStartDays, int pEndDays)
        {
            return funcGetListAsync<Invoice>("invdate >= @DateStart AND invdate <= @DateEndOf", funcGetPeriod(pStartDays, pEndDays));
        }

        /// <summary>As faturas que vencem (InvDueDate) entre hoje + pStartDays e hoje + pEndDays.</summary>
        public Task<List<Invoice>> funcGetInvoicesDueBetweenDays(int pStartDays, int pEndDays)
        {
            return funcGetListAsync<Invoice>("invduedate >= @DateStart AND invduedate <= @DateEndOf", funcGetPeriod(pStartDays, pEndDays));
        }

        /// <summary>Período em "yyyy-MM-dd"; o fim vale até o último horário do dia.</summary>
        private static object funcGetPeriod(int pStartDays, int pEndDays)
        {
            DateTime varStart = DateTime.Today.AddDays(Math.Min(pStartDays, pEndDays));
            DateTime varEndOf = DateTime.Today.AddDays(Math.Max(pStartDays, pEndDays));
            return new { DateStart = varStart.ToString("yyyy-MM-dd"), DateEndOf = varEndOf.ToString("yyyy-MM-dd") + "T99" };
        }
    }

    /// <summary>
    /// Avisos já dados sobre faturas (tabela invoicealert; chave InvId + AlertType).
    /// </summary>
    public class clsDataInvoiceAlert : clsAbsEngineer
    {
        public clsDataInvoiceAlert() : base() { }
        public clsDataInvoiceAlert(intDatabase pclsDatabase) : base(pclsDatabase) { }
        /// <summary>Com a configuração lida do banco do programa: usa o mesmo banco.</summary>
        public clsDataInvoiceAlert(Configuration pclsConfig) : base() { }

        /// <summary>O aviso do tipo (banner) para a fatura, ou null.</summary>
        public Task<InvoiceAlert> funcGetItemByKeyAsync(string pInvId, string pAlertType)
        {
            return funcGetItemAsync<InvoiceAlert>("invid = @InvId AND alerttype = @AlertType", new { InvId = pInvId ?? "", AlertType = pAlertType ?? "" });
        }
    }

    /// <summary>
    /// Avisos já dados sobre certificados (tabela certalert; chave CrtSerial + AlertType).
    /// </summary>
    public class clsDataCertAlert : clsAbsEngineer
    {
        public clsDataCertAlert() : base() { }
        public clsDataCertAlert(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O aviso do tipo (banner) para o certificado, ou null.</summary>
        public Task<CertAlert> funcGetItemByKeyAsync(string pCrtSerial, string pAlertType)
        {
            return funcGetItemAsync<CertAlert>("crtserial = @CrtSerial AND alerttype = @AlertType", new { CrtSerial = pCrtSerial ?? "", AlertType = pAlertType ?? "" });
        }
    }

    /// <summary>
    /// Uso diário do programa por perfil (tabela userusage; chave Profile + uuDateDay + uuPointer).
    /// </summary>
    public class clsDataUserUsage : clsAbsEngineer
    {
        public clsDataUserUsage() : base() { }
        public clsDataUserUsage(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O uso do perfil no dia para o ponteiro (sessão), ou null.</summary>
        public Task<UserUsage> funcGetItemByKeyAsync(string pProfile, string pDateDay, string pPointer)
        {
            return funcGetItemAsync<UserUsage>("profile = @Profile AND uudateday = @DateDay AND uupointer = @Pointer", new { Profile = pProfile ?? "", DateDay = pDateDay ?? "", Pointer = pPointer ?? "" });
        }

        /// <summary>Insere o uso, gerando o ponteiro da sessão (uuPointer) quando vem vazio.</summary>
        public Task<UserUsage> funcInsertAsync(UserUsage pclsUsage)
        {
            if (string.IsNullOrEmpty(pclsUsage.uuPointer)) pclsUsage.uuPointer = Guid.NewGuid().ToString().ToUpper();
            return funcInsertAsync<UserUsage>(pclsUsage);
        }

        /// <summary>Os usos do perfil, por dia.</summary>
        public Task<List<UserUsage>> funcGetListbyProfileAsync(string pProfile)
        {
            return funcGetListAsync<UserUsage>("profile = @Profile", new { Profile = pProfile ?? "" }, "uudateday");
        }

        /// <summary>Apaga os usos do perfil anteriores ao dia informado.</summary>
        public Task<int> funcDeleteByProfileDateAsync(string pProfile, string pDateDay)
        {
            return funcDeleteByWhereAsync<UserUsage>("profile = @Profile AND uudateday < @DateDay", new { Profile = pProfile ?? "", DateDay = pDateDay ?? "" });
        }
    }

    /// <summary>
    /// E-mails de indicação enviados (tabela referralemail; chave Email).
    /// </summary>
    public class clsDataReferralEmail : clsAbsEngineer
    {
        public clsDataReferralEmail() : base() { }
        public clsDataReferralEmail(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Quantos e-mails de indicação foram enviados.</summary>
        public Task<long> funcGetTotalAsync()
        {
            return funcGetTotalAsync<ReferralEmail>();
        }
    }
}
