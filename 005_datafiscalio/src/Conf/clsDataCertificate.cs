using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// The certificates (table certificate).
    /// </summary>
    public class clsDataCertificate : clsAbsEngineer
    {
        public clsDataCertificate() : base() { }
        public clsDataCertificate(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>The certificate of the serial; with pCNPJCPF and no serial, the newest one of that holder.</summary>
        public async Task<Certificate> funcGetItemByKeyAsync(string pSerial, string pCNPJCPF = "")
        {
            if (!clsFunction.IsEmpty(pSerial)) return await funcGetItemAsync<Certificate>("crtserial = @Serial", new { Serial = pSerial });
            if (clsFunction.IsEmpty(pCNPJCPF)) return null;
            return await funcGetItemAsync<Certificate>("crtident = @Ident", new { Ident = pCNPJCPF }, "crtdtendof DESC");
        }

        public Task<List<Certificate>> funcGetListAsync() { return funcGetListAsync<Certificate>(); }

        /// <summary>The certificate of the serial and those of the holder.</summary>
        public Task<List<Certificate>> funcGetListAsync(string pSerial, string pCNPJCPF)
        {
            return funcGetListAsync<Certificate>("crtserial = @Serial OR crtident = @Ident", new { Serial = pSerial ?? "", Ident = pCNPJCPF ?? "" });
        }

        public Task<List<Certificate>> funcGetListByTypeAsync(string pType) { return funcGetListAsync<Certificate>("crttype = @Type", new { Type = pType ?? "" }); }

        /// <summary>The certificates that expire between pStartDays and pEndDays days from today (dates as text yyyy-MM-dd...).</summary>
        public Task<List<Certificate>> funcGetListToExpiredAsync(int pStartDays, int pEndDays)
        {
            return funcGetListAsync<Certificate>("crtdtendof >= @Begin AND crtdtendof < @End",
                new { Begin = DateTime.Today.AddDays(pStartDays).ToString("yyyy-MM-dd"), End = DateTime.Today.AddDays(pEndDays + 1).ToString("yyyy-MM-dd") });
        }
    }
}
