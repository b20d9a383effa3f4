using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.data
{
    /// <summary>Entidade de teste: chave texto, colunas de vários tipos e um campo fora da tabela.</summary>
    public class DcSample
    {
        [Key] public string Code { get; set; }
        public string Name { get; set; }
        public int Qty { get; set; }
        public decimal Price { get; set; }
        public DateTime? DtLoad { get; set; }
        public bool Active { get; set; }
        public byte[] Content { get; set; }
        [NotMapped] public string Temp { get; set; }
    }

    /// <summary>Entidade de teste com chave identidade.</summary>
    public class DcSampleLog
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)] public long ID { get; set; }
        public string Text { get; set; }
    }

    public class clsDataDcSample : clsAbsEngineer
    {
        public clsDataDcSample(intDatabase pclsDatabase) : base(pclsDatabase) { }
    }

    // Nome de tabela de ERP que o conector Protheus troca no texto da página.
    public class sf1table { }

    public class clsDatabaseTest
    {
        /// <summary>A conexão de teste: SQLite num arquivo temporário; PostgreSQL e MariaDB pelas variáveis que .ci/run define.</summary>
        private static intDatabase funcGetDatabase(string pDbaType)
        {
            string varCStr;
            if (pDbaType == "SQLLITE")
            {
                varCStr = "Data Source=" + Path.Combine(Path.GetTempPath(), "fiscalio-test-" + Guid.NewGuid().ToString("N") + ".sqlite");
            }
            else
            {
                string varEnv = pDbaType == "POSTGRESQL" ? "FISCALIO_TEST_PGSQL" : "FISCALIO_TEST_MYSQL";
                varCStr = Environment.GetEnvironmentVariable(varEnv);
                Assert.False(string.IsNullOrEmpty(varCStr), varEnv + " is not set (.ci/run sets it after starting the server)");
            }
            return clsDbaFactory.funcGetClass(pDbaType, varCStr, "TEST");
        }

        [Theory]
        [InlineData("SQLLITE")]
        [InlineData("POSTGRESQL")]
        [InlineData("MYSQL")]
        public async Task Entity_CreateInsertQueryPageUpdateDelete(string pDbaType)
        {
            using (intDatabase varclsDatabase = funcGetDatabase(pDbaType))
            {
                var varclsReturn = await varclsDatabase.funcOpenAsync();
                Assert.False(varclsReturn.HasError, string.Join("; ", varclsReturn.Messages.Select(r => r.Message)));
                var varData = new clsDataDcSample(varclsDatabase);

                // create (the table is made from the class on first use) and start empty
                await varData.funcDeleteByWhereAsync<DcSample>("");
                foreach (string varCode in new[] { "C", "A", "B" })
                {
                    await varData.funcInsertAsync(new DcSample { Code = varCode, Name = "n" + varCode, Qty = 3, Price = 12.34m, DtLoad = new DateTime(2024, 5, 6, 7, 8, 9), Active = true, Content = new byte[] { 1, 2, 255 }, Temp = "x" });
                }
                var varLog = await varData.funcInsertAsync(new DcSampleLog { Text = "t" });
                Assert.True(varLog.ID > 0);

                // query: column names map back case-insensitively, with their types
                var varB = await varData.funcGetItemByKeyAsync(new DcSample { Code = "B" });
                Assert.Equal("nB", varB.Name);
                Assert.Equal(3, varB.Qty);
                Assert.Equal(12.34m, varB.Price);
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), varB.DtLoad);
                Assert.True(varB.Active);
                Assert.Equal(new byte[] { 1, 2, 255 }, varB.Content);
                Assert.Null(varB.Temp);

                // page: second and third rows by code
                var varPage = await varData.funcGetListAsync<DcSample>("qty = @qty", new { qty = 3 }, "code", 2, 1);
                Assert.Equal(new[] { "B", "C" }, varPage.Select(r => r.Code));

                // update: only the changed column of the buffered row is written
                var varBuffer = await varData.funcGetItemByKeyAsync(new DcSample { Code = "B" });
                varData.funcSetBuffer(varBuffer);
                varB.Name = "changed";
                await varData.funcUpdateAsync(varB);
                Assert.Equal("changed", (await varData.funcGetItemByKeyAsync(new DcSample { Code = "B" })).Name);

                // delete
                Assert.True(await varData.funcDeleteAsync(varB));
                Assert.Equal(2, await varData.funcGetTotalAsync<DcSample>());
                Assert.Null(await varData.funcGetItemByKeyAsync(new DcSample { Code = "B" }));
            }
        }

        [Theory]
        [InlineData("SQLLITE", "LIMIT 1000 OFFSET 2000")]
        [InlineData("POSTGRESQL", "LIMIT 1000 OFFSET 2000")]
        [InlineData("MYSQL", "LIMIT 1000 OFFSET 2000")]
        [InlineData("SQLSERVER", "OFFSET 2000 ROWS FETCH NEXT 1000 ROWS ONLY")]
        public void SqlPage_TextKeepsTheSpacesTheConnectorsReplace(string pDbaType, string pPaging)
        {
            intDatabase varclsDatabase = clsDbaFactory.funcGetClass(pDbaType, "", "TEST");

            // Protheus: the type name and the star are swapped for the real table and columns
            string varSql = varclsDatabase.funcGetSqlPage<sf1table>("d_e_l_e_t_ = ''", "r_e_c_n_o_", 1000, 2000);
            varSql = varSql.Replace(" sf1table ", " sf1010 ").Replace(" * ", " r_e_c_n_o_, f1_chvnfe ");
            Assert.Equal("SELECT r_e_c_n_o_, f1_chvnfe FROM sf1010 WHERE d_e_l_e_t_ = '' ORDER BY r_e_c_n_o_ " + pPaging, varSql.Trim());

            // SQL-Custom: the table "#null#" is stripped, leaving the FROM of the configured select list
            varSql = varclsDatabase.funcGetSqlPage<object>("id >= 5", "id", 1000, 2000, null, "#null#", "id, chave FROM notas");
            Assert.Equal("SELECT id, chave FROM notas  WHERE id >= 5 ORDER BY id " + pPaging, varSql.Replace("FROM #null#", "").Trim());
        }

        [Fact]
        public async Task Factory_TypeWithoutProviderGivesAnErrorOnOpen()
        {
            intDatabase varclsDatabase = clsDbaFactory.funcGetClass("SAPHANA", "Server=127.0.0.1", "TEST");
            var varclsReturn = await varclsDatabase.funcOpenAsync();
            Assert.True(varclsReturn.HasError);
            Assert.Contains("SAPHANA", varclsReturn.Messages[0].Message);
        }
    }
}
