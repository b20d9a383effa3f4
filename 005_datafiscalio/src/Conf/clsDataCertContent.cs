using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// The certificate files (table certcontent: serial, password and the PFX bytes as a binary
    /// column content). The entity carries the content as a stream; the rows are read and written
    /// through the stored form below.
    /// </summary>
    public class clsDataCertContent : clsAbsEngineer
    {
        /// <summary>
        /// The row as stored (table certcontent, named after this class), with the content as
        /// bytes.
        /// </summary>
        public class CertContent
        {
            [Key]
            public string Serial { get; set; }
            public string Password { get; set; }
            public byte[] Content { get; set; }
        }

        public clsDataCertContent() : base() { }
        public clsDataCertContent(intDatabase pclsDatabase) : base(pclsDatabase) { }

        private static data.fiscal.io.CertContent funcGetItem(CertContent pRow)
        {
            if (pRow == null) return null;
            return new data.fiscal.io.CertContent { Serial = pRow.Serial, Password = pRow.Password, Content = new MemoryStream(pRow.Content ?? new byte[0]) };
        }

        public async Task<data.fiscal.io.CertContent> funcGetItemByKeyAsync(string pSerial)
        {
            return funcGetItem(await funcGetItemAsync<CertContent>("serial = @Serial", new { Serial = pSerial ?? "" }));
        }

        public async Task<List<data.fiscal.io.CertContent>> funcGetListAsync()
        {
            return (await funcGetListAsync<CertContent>()).Select(funcGetItem).ToList();
        }

        /// <summary>Stores the file of the certificate and, when given, its certificate row (each replacing the one of the same serial).</summary>
        public async Task<data.fiscal.io.CertContent> funcInsertAsync(data.fiscal.io.CertContent pclsContent, object pCertificate = null)
        {
            await funcDeleteAsync(pclsContent);
            await funcInsertAsync(new CertContent { Serial = pclsContent.Serial, Password = pclsContent.Password, Content = pclsContent.Content == null ? new byte[0] : pclsContent.Content.ToArray() });
            if (pCertificate is Certificate varclsCertificate)
            {
                await funcDeleteByWhereAsync<Certificate>("crtserial = @Serial", new { Serial = varclsCertificate.CrtSerial ?? "" });
                await funcInsertAsync(varclsCertificate);
            }
            return pclsContent;
        }

        public Task<int> funcDeleteAsync(data.fiscal.io.CertContent pclsContent)
        {
            return funcDeleteByWhereAsync<CertContent>("serial = @Serial", new { Serial = pclsContent?.Serial ?? "" });
        }
    }
}
