/*
 * Exercises the CONEXÃO synchronisation against real external databases. Each test creates ERP
 * tables through the connection string in FISCALIO_TEST_PGSQL or FISCALIO_TEST_MYSQL, then
 * registers an ExtSyst of one SysType in a new SQLite program database. It runs either
 * clsTaskFunction.funcConectivityAsync by ExtSyst id or, in two tests, the connector from
 * clsConnectFactory directly. Assertions then read the imported branches, the booking fields
 * written onto Document rows, and the pointer parameters that the next run resumes from. The
 * culture is pt-BR for the whole test and is restored in Dispose. The ERP tables are dropped and
 * recreated by each test in the shared server database, and each test has its own ExtSyst id.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.erp
{
    /// <summary>
    /// The CONEXÃO job (clsTaskFunction -> clsConnectFactory -> intConnectType.funcExecuteAsync) against a real ERP
    /// database (PostgreSQL / MariaDB from .ci/run), writing into a temporary SQLite program
    /// database: the companies and the booking facts of the documents.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsConnectTest : IDisposable
    {
        /// <summary>
        /// CNPJ is written without punctuation, while the ERP rows carry it formatted
        /// (11.222.333/0001-81). The imports are expected to land on this same branch.
        /// </summary>
        private const string CNPJ = "11222333000181";
        private const string CHAVE = "35240311222333000181550010000001231000001234";
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-erp-" + Guid.NewGuid().ToString("N") + ".sqlite");
        /// <summary>
        /// A short random id per test. It is also part of every pointer parameter key read below,
        /// which start with EXTSYS- and this id.
        /// </summary>
        private readonly string _ExtSystId = "ERP-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The culture in force before the test, put back in Dispose.
        /// </summary>
        private readonly CultureInfo _Culture = CultureInfo.CurrentCulture;

        public clsConnectTest()
        {
            // the product's machines run in pt-BR: the connectors read dates as that culture writes them
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            // Each test gets its own SQLite file in the temp folder, deleted in Dispose.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _DbaFile, "erp", "erp", "ERP-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = _Culture;
            // The program database setting is cleared before the file is deleted. If the file is
            // still open, the IOException is swallowed and the file stays.
            clsDbaFactory.funcSetDba("", "");
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        /// <summary>The ERP database of the test (the connection string .ci/run exports), with the given statements run.</summary>
        private static async Task<string> funcSetErpAsync(string pDbaType, params string[] pSqlList)
        {
            // Any type other than POSTGRESQL reads the MySQL variable; the MariaDB test passes
            // MYSQL.
            string varEnv = pDbaType == "POSTGRESQL" ? "FISCALIO_TEST_PGSQL" : "FISCALIO_TEST_MYSQL";
            string varCStr = Environment.GetEnvironmentVariable(varEnv);
            // A missing or empty variable fails the test with this message instead of a connection
            // error.
            Assert.False(string.IsNullOrEmpty(varCStr), varEnv + " is not set (.ci/run sets it after starting the server)");
            // The database object is disposed after the statements. The connection string is
            // returned so the ExtSyst can point at the same database.
            using (intDatabase varclsDatabase = clsDbaFactory.funcGetClass(pDbaType, varCStr, "ERP"))
            {
                // Statements run one by one in the given order, so DROP comes before CREATE and
                // CREATE before INSERT. With no statements the loop does nothing.
                foreach (string varSql in pSqlList) await varclsDatabase.funcExecuteNonQueryAsync(varSql);
            }
            return varCStr;
        }

        /// <summary>An open branch and a document of it waiting for the ERP's booking facts.</summary>
        private static async Task funcSetProgramAsync(string pExtIdent)
        {
            // ExtIdent is empty where the import has to fill it. Otherwise it is set to the code
            // each test's ERP rows use for the branch.
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = CNPJ, Nome = "Loja", ExtIdent = pExtIdent });
            await new clsDataFilialOpen().funcInsertAsync(new FilialOpen { Filial = CNPJ });
            // The document holds only branch and key. DcNumFisc, DtRegFisc, DtEntFisc and
            // UsRegFisc are the booking fields the tests read back.
            await new clsDataDoc().funcInsertAsync(new Document { Filial = CNPJ, Chave = CHAVE });
        }

        private static void funcAssertOk(clsReturn pclsReturn)
        {
            // All messages of the return go into the assertion's failure text.
            Assert.False(pclsReturn.HasError, pclsReturn.funcGetAllMessageResult(true));
        }

        [Theory]
        [InlineData("SELECT filial, dockey, docnum, dtdigi, dtlanc, usuario FROM erp_entradas")]
        [InlineData("SELECT filial, dockey, docnum, dtdigi, dtlanc, usuario FROM erp_entradas where usuario <> ''")]
        [InlineData("SELECT filial, dockey, docnum, dtdigi, dtlanc, usuario FROM erp_entradas ORDER BY dtdigi")]
        public async Task SqlCustom_ImportsCompanyAndBooksInboundDocumentFromPostgres(string pSqlStr)
        {
            // The document's day, ten days back; the three queries differ only by a where clause
            // or an order by.
            string varDate = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd");
            // Company 7 carries the formatted CNPJ. Filial 7 has the document row (number 123,
            // user maria), and filial 8 has a row for the same key a day later. generate_series
            // then adds 1000 rows of filial 7 (keys lote1 to lote1000) eleven days back, a full
            // page before the document's day.
            string varCStr = await funcSetErpAsync("POSTGRESQL",
                "DROP TABLE IF EXISTS erp_empresas", "DROP TABLE IF EXISTS erp_entradas",
                "CREATE TABLE erp_empresas (codigo int, ident varchar(20), nome varchar(60), estuf char(2), ativo boolean)",
                "CREATE TABLE erp_entradas (filial int, dockey varchar(60), docnum varchar(20), dtdigi date, dtlanc date, usuario varchar(20))",
                "INSERT INTO erp_empresas VALUES (7, '11.222.333/0001-81', 'Loja ERP', 'SP', true)",
                "INSERT INTO erp_entradas VALUES (7, '" + CHAVE + "', '123', '" + varDate + "', '" + varDate + "', 'maria')",
                "INSERT INTO erp_entradas VALUES (8, '" + CHAVE + "', '999', '" + DateTime.Today.AddDays(-9).ToString("yyyy-MM-dd") + "', '" + varDate + "', 'outra')",
                // a full page (1000 rows) of the branch on one earlier day, before the document's row
                "INSERT INTO erp_entradas SELECT 7, 'lote' || g, g::text, current_date - 11, current_date - 11, 'lote' FROM generate_series(1, 1000) g");
            // Empty ExtIdent, so the company import has to set it.
            await funcSetProgramAsync("");
            clsDataChannelSql varclsDataSql = new clsDataChannelSql();
            // Two custom SQL channels. The company query uses pointer column codigo, and the query
            // under test uses pointer column dtdigi. Both belong to the ExtSyst inserted below.
            await varclsDataSql.funcInsertAsync(new ChannelSql { ExtSyst = _ExtSystId, Tipo = "por Empresa", Pointer = "codigo", SqlStr = "SELECT codigo, ident, nome, estuf, ativo FROM erp_empresas" });
            await varclsDataSql.funcInsertAsync(new ChannelSql { ExtSyst = _ExtSystId, Tipo = "Emitidos por Terceiro", Pointer = "dtdigi", SqlStr = pSqlStr });
            // The ExtSyst ties the channels to the PostgreSQL connection and the custom-SQL
            // SysType.
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "ERP", SysType = "PROC-FISCAL-SQL-CUSTOM", DbaType = "POSTGRESQL", DbaConStr = varCStr, ForAllCompanies = "X", DFeDocIn = "X" });

            // the CONEXÃO task names the ExtSyst in its Channel
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));

            // the company code became the branch's ERP identifier, and the branch's row (filial 7) booked the document,
            // also where the query has its own where clause or an order by, and after a full page on one day; the later row of filial 8 is left out
            Assert.Equal("7", (await new clsDataFilial().funcGetItemByKeyAsync(CNPJ, false)).ExtIdent);
            Document varclsDoc = await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, CHAVE);
            // The program stores booking dates with dots, so yyyy-MM-dd becomes yyyy.MM.dd.
            string varFiscDate = varDate.Replace("-", ".");
            // Number 123 and user maria come from filial 7's row. Had filial 8's row been taken,
            // DcNumFisc would read 999.
            Assert.Equal(new[] { "123", varFiscDate, varFiscDate, "maria" }, new[] { varclsDoc.DcNumFisc, varclsDoc.DtRegFisc, varclsDoc.DtEntFisc, varclsDoc.UsRegFisc });
            // The pointer stops at the document's day, ten days back. Filial 8's row, nine days
            // back, would have moved it further. The key ends in the CNPJ and ENTRADAS.
            Assert.Equal(varDate, await new clsDataParameter().funcGetAsync("EXTSYS-" + _ExtSystId + "-POINTER-DOC-TABLE-" + CNPJ + "-ENTRADAS", false, true, false));
        }

        [Theory]
        [InlineData("SELECT codigo, ident, nome, estuf, ativo FROM erp_empresas")]
        [InlineData("SELECT codigo, ident, nome, estuf, ativo FROM erp_empresas ORDER BY codigo")]
        public async Task SqlCustom_ImportsCompanyAddedAfterTheFirstSync(string pSqlStr)
        {
            // Only company 4 exists before the first sync.
            string varCStr = await funcSetErpAsync("POSTGRESQL", "DROP TABLE IF EXISTS erp_empresas",
                "CREATE TABLE erp_empresas (codigo int, ident varchar(20), nome varchar(60), estuf char(2), ativo boolean)",
                "INSERT INTO erp_empresas VALUES (4, '11.222.333/0001-81', 'Loja ERP', 'SP', true)");
            await new clsDataChannelSql().funcInsertAsync(new ChannelSql { ExtSyst = _ExtSystId, Tipo = "por Empresa", Pointer = "codigo", SqlStr = pSqlStr });
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "ERP", SysType = "PROC-FISCAL-SQL-CUSTOM", DbaType = "POSTGRESQL", DbaConStr = varCStr, ForAllCompanies = "X", DFeFilial = "X" });
            // The first sync imports company 4 and keeps codigo 4 as the pointer.
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));

            // the first sync saved pointer 4; the company added after it is read from there
            await funcSetErpAsync("POSTGRESQL", "INSERT INTO erp_empresas VALUES (5, '44.555.666/0001-81', 'Filial Nova', 'SP', true)");
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));
            // The new branch is read by its CNPJ without punctuation. ?. turns a missing branch
            // into null, which fails Assert.Equal instead of throwing.
            Assert.Equal("5", (await new clsDataFilial().funcGetItemByKeyAsync("44555666000181", false))?.ExtIdent);
        }

        [Fact]
        public async Task Winthor_ImportsBranchWhoseCodeSortsBelowThePointerAsText()
        {
            // codigo is varchar, so codes compare as text here.
            string varCStr = await funcSetErpAsync("POSTGRESQL", "DROP TABLE IF EXISTS pcfilial",
                "CREATE TABLE pcfilial (codigo varchar(2), razaosocial varchar(60), uf char(2), cgc varchar(20), ie varchar(20))",
                "INSERT INTO pcfilial VALUES ('9', 'Loja ERP', 'SP', '11.222.333/0001-81', '')");
            // TableSufixName is empty, so the tables are read by their bare names. The later tests
            // set c90_ and wsge_ to match their prefixed tables.
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "Winthor", SysType = "PROC-TOTVS-WINTHOR", DbaType = "POSTGRESQL", DbaConStr = varCStr, TableSufixName = "", ForAllCompanies = "X", DFeFilial = "X" });
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));

            // the first sync saved pointer 9; branch 10, created after it, is read from there
            await funcSetErpAsync("POSTGRESQL", "INSERT INTO pcfilial VALUES ('10', 'Filial Nova', 'SP', '44.555.666/0001-81', '')");
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));
            // As text '10' sorts below '9' because '1' comes before '9'. The assertion shows the
            // second run still read branch 10 after pointer 9.
            Assert.Equal("10", (await new clsDataFilial().funcGetItemByKeyAsync("44555666000181", false))?.ExtIdent);
        }

        [Fact]
        public async Task Protheus_ReadsCompanyTableNamedFromExtIdentOnMariaDb()
        {
            // Dates as yyyyMMdd text, the form the varchar(8) columns hold.
            string varDate = DateTime.Today.AddDays(-5).ToString("yyyyMMdd");
            // Two rows with the same key: recno 41 is live, and 42 is marked '*' in d_e_l_e_t_.
            string varCStr = await funcSetErpAsync("MYSQL",
                "DROP TABLE IF EXISTS sf1010",
                "CREATE TABLE sf1010 (r_e_c_n_o_ bigint, f1_filial varchar(4), f1_chvnfe varchar(44), f1_dtdigit varchar(8), f1_dtlanc varchar(8), f1_status varchar(1), d_e_l_e_t_ varchar(1))",
                "INSERT INTO sf1010 VALUES (41, '01', '" + CHAVE + "', '" + varDate + "', '" + varDate + "', 'A', '')",
                "INSERT INTO sf1010 VALUES (42, '01', '" + CHAVE + "', '" + varDate + "', '" + varDate + "', 'A', '*')");
            await funcSetProgramAsync("0101");
            ExtSyst varclsExtSyst = new ExtSyst { ID = _ExtSystId, Name = "Protheus", SysType = "PROC-TOTVS-PROTHEUS", DbaType = "MYSQL", DbaConStr = varCStr, ForAllCompanies = "X", DFeDocIn = "X" };

            // The connector is built straight from the factory with an ExtSyst that is never
            // saved, and runs with no document list, bypassing the task.
            intConnectType varclsConnect = new clsConnectFactory().funcGetClass(varclsExtSyst, new clsTraceService());
            funcAssertOk(await varclsConnect.funcExecuteAsync());

            // the page SQL named table sf1010 (company "01" of ExtIdent "0101") and the column list; the deleted row is left out
            Document varclsDoc = await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, CHAVE);
            // DcNumFisc takes the row's r_e_c_n_o_. 42 here would mean the deleted row was read.
            Assert.Equal("41", varclsDoc.DcNumFisc);
            Assert.False(string.IsNullOrEmpty(varclsDoc.DtRegFisc));
        }
        [Fact]
        public async Task Versa_OutboundPointerIsTheInvoiceDateTheQueryFiltersOn()
        {
            // The invoice date is ten days back and the confirmation five, so the stored pointer
            // shows which column it came from.
            string varDtNota = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd");
            string varDtConf = DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd");
            string varCStr = await funcSetErpAsync("POSTGRESQL",
                "DROP TABLE IF EXISTS empresa", "DROP TABLE IF EXISTS notaf", "DROP TABLE IF EXISTS usuario",
                "CREATE TABLE empresa (codempresa int, nomempresa varchar(60), codestado int, cgc varchar(20), inscrestadual varchar(20))",
                "CREATE TABLE notaf (dscnfe_chave varchar(60), codempresa int, datnota date, datconfirmacao date, codusuario int)",
                "CREATE TABLE usuario (codusuario int, nomusuario varchar(20))",
                "INSERT INTO notaf VALUES ('" + CHAVE + "', 7, '" + varDtNota + "', '" + varDtConf + "', 3)",
                "INSERT INTO usuario VALUES (3, 'maria')");
            // ExtIdent 7 matches codempresa 7 in notaf.
            await funcSetProgramAsync("7");
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "Versa", SysType = "PROC-VERSA-VERSATIL", DbaType = "POSTGRESQL", DbaConStr = varCStr, ForAllCompanies = "X", DFeDocOut = "X" });
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));

            // the next run filters on datnota, so the pointer is the invoice date (not the later confirmation date)
            Assert.Equal(varDtNota, await new clsDataParameter().funcGetAsync("EXTSYS-" + _ExtSystId + "-POINTER-DOC-TABLE-" + CNPJ + "-NOTAF", false, true, false));
            // DtRegFisc also takes the invoice date, written with dots.
            Assert.Equal(varDtNota.Replace("-", "."), (await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, CHAVE)).DtRegFisc);
        }

        [Fact]
        public async Task Sisab_SingleDocumentLookupReadsOnlyThatDocumentsRow()
        {
            // A second key, of model 65, for the same branch.
            const string CHAVE65 = "35240311222333000181650010000004561000004567";
            // desc_chave_acesso holds the keys prefixed with NFe. The model-65 key has number 456
            // two days back, and CHAVE has 123 one day back; both rows are branch 7.
            string varCStr = await funcSetErpAsync("POSTGRESQL",
                "DROP TABLE IF EXISTS tb_nota_cab", "DROP TABLE IF EXISTS tb_conhecimento_frete", "DROP TABLE IF EXISTS tb_operacao", "DROP TABLE IF EXISTS tb_usuario",
                "CREATE TABLE tb_nota_cab (desc_chave_acesso varchar(60), dt_emissao date, dt_recebimento date, cod_usuario int, cod_filial int, num_nota int, ind_entrada_saida char(1), cod_operacao int)",
                "CREATE TABLE tb_conhecimento_frete (desc_chave_acesso varchar(60), dt_recebimento date, dt_emissao_conhecimento date, cod_usuario int, cod_filial int, num_frete int, ind_entrada_saida char(1), cod_operacao int)",
                "CREATE TABLE tb_operacao (cod_operacao int, ind_emite varchar(1))", "CREATE TABLE tb_usuario (cod_usuario int, nome varchar(20))",
                "INSERT INTO tb_operacao VALUES (1, 'N')", "INSERT INTO tb_usuario VALUES (3, 'maria')",
                "INSERT INTO tb_nota_cab VALUES ('NFe" + CHAVE65 + "', current_date - 2, current_date - 2, 3, 7, 456, 'E', 1)",
                "INSERT INTO tb_nota_cab VALUES ('NFe" + CHAVE + "', current_date - 1, current_date - 1, 3, 7, 123, 'E', 1)");
            await funcSetProgramAsync("7");
            await new clsDataDoc().funcInsertAsync(new Document { Filial = CNPJ, Chave = CHAVE65, Model = "65" });
            ExtSyst varclsExtSyst = new ExtSyst { ID = _ExtSystId, Name = "Sisab", SysType = "ERP-Sisab", DbaType = "POSTGRESQL", DbaConStr = varCStr, TableSufixName = "", ForAllCompanies = "X", DFeDocIn = "X" };

            intConnectType varclsConnect = new clsConnectFactory().funcGetClass(varclsExtSyst, new clsTraceService());
            // Given a one-document list, the connector looks up that document instead of running
            // the full sync.
            funcAssertOk(await varclsConnect.funcExecuteAsync(new System.Collections.Generic.List<Document> { await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, CHAVE65) }));

            // the lookup of the NFC-e (model 65) reads its own row only, not the branch's other document
            Assert.Equal("456", (await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, CHAVE65)).DcNumFisc);
        }

        [Fact]
        public async Task Compor90_OutboundPageGoesOnPastAnotherIssuerAndAnUnknownUser()
        {
            // Day A is for the other issuer's invoice, and day B, a day later, for the company's.
            string varDtA = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"), varDtB = DateTime.Today.AddDays(-9).ToString("yyyy-MM-dd");
            string varCStr = await funcSetErpAsync("POSTGRESQL",
                "DROP TABLE IF EXISTS c90_empresa_financeiro", "DROP TABLE IF EXISTS c90_empresa", "DROP TABLE IF EXISTS c90_usuario", "DROP TABLE IF EXISTS c90_documento",
                "CREATE TABLE c90_empresa_financeiro (id int, cnpj varchar(20), razaosocial varchar(60), inscricaoestadual varchar(20))",
                "CREATE TABLE c90_empresa (empresafinanceiro_Id int, uf_demp char(2))",
                "CREATE TABLE c90_usuario (id int, login varchar(20))",
                "CREATE TABLE c90_documento (ChaveNotaEletronica varchar(60), dataregistrofiscal date, datainclusao date, idusuario varchar(10), empresa_id int, Numero varchar(20), Valor varchar(20), CGCEmitente varchar(20), SituacaoNFe varchar(20), ModeloDocumentoFiscal varchar(2), FormaMovimento int)",
                "INSERT INTO c90_empresa_financeiro VALUES (7, '" + CNPJ + "', 'Loja ERP', '')", "INSERT INTO c90_empresa VALUES (7, 'SP')",
                // first an invoice of another issuer (inbound), then one of the company (outbound); neither user has a row
                "INSERT INTO c90_documento VALUES ('35240399888777000166550010000000501000000505', '" + varDtA + "', '" + varDtA + "', '3', 7, '50', '0', '99888777000166', 'Autorizada', '55', 1)",
                "INSERT INTO c90_documento VALUES ('" + CHAVE + "', '" + varDtB + "', '" + varDtB + "', '5', 7, '123', '0', '" + CNPJ + "', 'Autorizada', '55', 1)");
            await funcSetProgramAsync("7");
            // The outbound pointer, keyed with SAIDAS, is preset to day A, so the page starts at
            // the other issuer's row.
            string varPointerKey = "EXTSYS-" + _ExtSystId + "-POINTER-DOC-TABLE-" + CNPJ + "-SAIDAS";
            await new clsDataParameter().funcSetAsync(varPointerKey, varDtA, true, false);
            // The c90_ prefix matches the created tables, and both inbound and outbound channels
            // are on.
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "Compor", SysType = "ERP-90-COMPOR", DbaType = "POSTGRESQL", DbaConStr = varCStr, TableSufixName = "c90_", ForAllCompanies = "X", DFeDocIn = "X", DFeDocOut = "X" });
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));

            // the company's invoice after the other issuer's is booked, with no user
            Document varclsDoc = await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, CHAVE);
            // UsRegFisc may be null; ?? "" makes null and empty pass alike. User 5 has no
            // c90_usuario row.
            Assert.Equal(new[] { varDtB.Replace("-", "."), "" }, new[] { varclsDoc.DtRegFisc, varclsDoc.UsRegFisc ?? "" });
            // The pointer moved from day A to day B, the date of the company's invoice.
            Assert.Equal(varDtB, await new clsDataParameter().funcGetAsync(varPointerKey, false, true, false));
        }

        [Fact]
        public async Task Wsge_PrefixedCityTableAndOutboundPagePastAHeaderOfAnotherMonth()
        {
            // The first day of the current month at midnight; the two headers are stamped one and
            // two hours after it.
            DateTime varDtBase = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // CHAVE with its characters 2 to 5 replaced by the yy and MM of this month. The
            // leading 35 and everything from the seventh character on are kept.
            string varKeyNow = "35" + varDtBase.ToString("yyMM") + CHAVE.Substring(6);
            // Branch 5 has a NULL city, and branch 8 has city 3550308, which wsge_ge013 maps to
            // SP.
            string varCStr = await funcSetErpAsync("POSTGRESQL",
                "DROP TABLE IF EXISTS wsge_ge018", "DROP TABLE IF EXISTS wsge_ge013", "DROP TABLE IF EXISTS wsge_ft118", "DROP TABLE IF EXISTS wsge_ne1106", "DROP TABLE IF EXISTS wsge_rm155",
                "CREATE TABLE wsge_rm155 (nr_nfe varchar(60), dt_emissao timestamp, dt_recebimento timestamp, de_usu_atu varchar(20), cd_filial int, nr_nota_fiscal int)",
                "CREATE TABLE wsge_ge018 (cd_filial int, dn_fantasia varchar(60), cd_cgcccpf varchar(20), cd_insc_est varchar(20), cd_municipio varchar(10))",
                "CREATE TABLE wsge_ge013 (cd_municipio varchar(10), cd_uf char(2))",
                "CREATE TABLE wsge_ft118 (dt_emissao timestamp, de_usuario varchar(20), cd_filial int, nr_nota_fiscal int, cd_especie varchar(5), cd_serie int)",
                "CREATE TABLE wsge_ne1106 (cd_chave varchar(60), cd_filial int, nr_nota_fiscal int, cd_especie int, cd_serie int)",
                "INSERT INTO wsge_ge018 VALUES (5, 'Sem Cidade', '11.222.333/0001-81', '', NULL)", "INSERT INTO wsge_ge018 VALUES (8, 'Filial Nova', '44.555.666/0001-81', '', '3550308')", "INSERT INTO wsge_ge013 VALUES ('3550308', 'SP')",
                // header 100 has only a key of another month; header 123 (no user) has the key of its emission month
                "INSERT INTO wsge_ft118 VALUES ('" + varDtBase.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss") + "', 'ana', 7, 100, 'NF', 1)",
                "INSERT INTO wsge_ft118 VALUES ('" + varDtBase.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss") + "', NULL, 7, 123, 'NF', 1)",
                "INSERT INTO wsge_ne1106 VALUES ('" + CHAVE + "', 7, 100, 55, 1)", "INSERT INTO wsge_ne1106 VALUES ('" + varKeyNow + "', 7, 123, 55, 1)");
            // ExtIdent 7 matches cd_filial 7 in the header and key tables.
            await funcSetProgramAsync("7");
            await new clsDataDoc().funcInsertAsync(new Document { Filial = CNPJ, Chave = varKeyNow });
            // Maps code 35 to SP, the uf the city table gives branch 8.
            await new clsDataEstado().funcInsertAsync(new Estado { Code = "35", Sigla = "SP", Nome = "São Paulo" });
            // the pointer, the last day of the month before, reaches the database in its own date form, not the day-first culture's
            await new clsDataParameter().funcSetAsync("EXTSYS-" + _ExtSystId + "-POINTER-DOC-TABLE-" + CNPJ + "-FT118", varDtBase.AddDays(-1).ToString("dd-MM-yyyy HH:mm:ss"), true, false);
            // The inbound pointer gets the same day-first value.
            await new clsDataParameter().funcSetAsync("EXTSYS-" + _ExtSystId + "-POINTER-DOC-TABLE-" + CNPJ + "-RM155", varDtBase.AddDays(-1).ToString("dd-MM-yyyy HH:mm:ss"), true, false);
            // All three channels are on, with wsge_ as the table prefix.
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "WSGE", SysType = "PROC-FISCAL-WSGE", DbaType = "POSTGRESQL", DbaConStr = varCStr, TableSufixName = "wsge_", ForAllCompanies = "X", DFeFilial = "X", DFeDocIn = "X", DFeDocOut = "X" });
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));

            // branch 5 has no city and is passed over; branch 8's state came from the prefixed city table, and header 123 was booked
            Assert.Equal("8", (await new clsDataFilial().funcGetItemByKeyAsync("44555666000181", false))?.ExtIdent);
            // For this connector DtRegFisc keeps dashes: the yyyy-MM-dd of the first of the month,
            // the emission day of header 123.
            Assert.Equal(varDtBase.ToString("yyyy-MM-dd"), (await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, varKeyNow)).DtRegFisc);
        }

        [Fact]
        public async Task AuditorNet_TableRunWithNoRowsKeepsThePointer()
        {
            // Both tables are created empty, so the entry query returns no rows.
            string varCStr = await funcSetErpAsync("POSTGRESQL", "DROP TABLE IF EXISTS GERJURID", "DROP TABLE IF EXISTS CMPNFREC01005",
                "CREATE TABLE GERJURID (CODIGO int, FANTASIA varchar(60), CGC varchar(20))",
                "CREATE TABLE CMPNFREC01005 (CONT_NOTA int, USUARIOCADASTROU int, DATAENTRADA varchar(10), DATACADASTRO varchar(10), CHAVEACESSONFE varchar(60))");
            await funcSetProgramAsync("1_5");
            // This key puts the table name and an underscore before the CNPJ, unlike the other
            // connectors' keys.
            string varPointerKey = "EXTSYS-" + _ExtSystId + "-POINTER-DOC-TABLE-CMPNFREC_" + CNPJ;
            // A pointer five days back in yyyy.MM.dd form; it must read back unchanged after the
            // run.
            string varPointer = DateTime.Today.AddDays(-5).ToString("yyyy.MM.dd");
            await new clsDataParameter().funcSetAsync(varPointerKey, varPointer, true, false);
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "Auditor", SysType = "AUDITOR_NET", DbaType = "POSTGRESQL", DbaConStr = varCStr, ForAllCompanies = "X", DFeDocIn = "X" });
            funcAssertOk(await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId));

            // no entry since the pointer: the next run still starts from it, not 90 days back
            Assert.Equal(varPointer, await new clsDataParameter().funcGetAsync(varPointerKey, false, true, false));
        }

        /// <summary>
        /// Runs once for each SysType.
        /// </summary>
        [Theory]
        [InlineData("ERP-Sisab")]
        [InlineData("ERP-90-COMPOR")]
        public async Task QueryErrorOfTheErpReachesTheTaskResult(string pSysType)
        {
            // an ERP database without the connector's tables: every query fails, and the CONEXÃO task says so
            string varCStr = await funcSetErpAsync("POSTGRESQL");
            // With no statements, funcSetErpAsync only checks the variable and returns the
            // connection string.
            await funcSetProgramAsync("7");
            await new clsDataExtSyst().funcInsertAsync(new ExtSyst { ID = _ExtSystId, Name = "ERP", SysType = pSysType, DbaType = "POSTGRESQL", DbaConStr = varCStr, ForAllCompanies = "X", DFeDocIn = "X", DFeDocOut = "X" });

            clsReturn varclsReturn = await new clsTaskFunction(new clsTraceService()).funcConectivityAsync(_ExtSystId);
            // The run's failure has to show as HasError on the task's return, with all messages in
            // the failure text.
            Assert.True(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult(true));
        }
    }
}
