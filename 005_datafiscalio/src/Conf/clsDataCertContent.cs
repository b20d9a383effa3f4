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
    /// The certificate files (table certcontent, content as a binary column).
    /// </summary>
    public class clsDataCertContent : clsAbsEngineer
    {
        public clsDataCertContent() : base() { }
        public clsDataCertContent(intDatabase pclsDatabase) : base(pclsDatabase) { }

        private static CertContent funcGetItem(IDictionary<string, object> pRow)
        {
            Dictionary<string, object> varRow = new Dictionary<string, object>(pRow, StringComparer.OrdinalIgnoreCase);
            object varContent;
            varRow.TryGetValue("content", out varContent);
            byte[] varBytes = varContent as byte[] ?? (varContent is string ? Convert.FromBase64String((string)varContent) : new byte[0]);
            return new CertContent { Serial = Convert.ToString(varRow["serial"]), Password = varRow.ContainsKey("password") ? Convert.ToString(varRow["password"]) : null, Content = new MemoryStream(varBytes) };
        }

        public async Task<CertContent> funcGetItemByKeyAsync(string pSerial)
        {
            return (await funcGetListByFullSqlAsync<object>("SELECT serial, password, content FROM certcontent WHERE serial = @Serial", new { Serial = pSerial ?? "" }))
                .Select(r => funcGetItem((IDictionary<string, object>)r)).FirstOrDefault();
        }

        public async Task<List<CertContent>> funcGetListAsync()
        {
            return (await funcGetListByFullSqlAsync<object>("SELECT serial, password, content FROM certcontent ORDER BY serial")).Select(r => funcGetItem((IDictionary<string, object>)r)).ToList();
        }

        /// <summary>Stores the file of the certificate (replacing the one of the same serial).</summary>
        public async Task<CertContent> funcInsertAsync(CertContent pclsContent, object pCertificate = null)
        {
            await funcDeleteAsync(pclsContent);
            await funcRunAsync<int>(null, db => db.funcInsertBinaryAsync("certcontent", "serial", pclsContent.Serial, "password", pclsContent.Password, "content", pclsContent.Content));
            return pclsContent;
        }

        public Task<int> funcDeleteAsync(CertContent pclsContent) { return funcExecuteSqlAsync("DELETE FROM certcontent WHERE serial = @Serial", new { pclsContent.Serial }); }
    }
}
