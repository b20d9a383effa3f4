using System;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io.Integration.ApiServer;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// POST /COMPANY of the program's API on a new database: the state given by its abbreviation is
    /// found in the states the data layer loads, and the company is stored with its IBGE code; an
    /// unknown abbreviation is refused.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsApiPostCompanyTest
    {
        [Fact]
        public async Task PostCompany_StoresTheCompanyWithItsStateCode()
        {
            clsTestServer.funcUseTempProgram();
            await new clsDataCertContent().funcInsertAsync(new CertContent { Serial = "0A1B2C", Password = "" });
            Channel varChannel = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "APIWEB" };
            intApiRequestData varRequest = new clsApiRequestFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), "POST", "/COMPANY");
            string varBody = "{\"CNPJ\":\"98765432000110\",\"Nome\":\"EMPRESA API\",\"Estado\":\"#UF\",\"Certificado\":\"0A1B2C\",\"Environment\":\"1\",\"GetNFeAndEvent\":\"X\"}";

            clsReturn varReturn = await varRequest.funcExecuteAsync("/COMPANY", varBody.Replace("#UF", "XX"));
            Assert.Equal("Sigla de Estado não encontrada.", varReturn.FirstErrorMessage());

            varReturn = await varRequest.funcExecuteAsync("/COMPANY", varBody.Replace("#UF", "sp"));
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            FilialView varFilial = await new clsDataFilial().funcGetItemByKeyAsync("98765432000110");
            Assert.Equal("35", varFilial.Estado);
            Assert.Equal("X", varFilial.GetNFeAndEvent);
        }
    }
}
