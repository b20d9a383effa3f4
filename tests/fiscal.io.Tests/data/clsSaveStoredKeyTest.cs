/*
 * Tests that repeated inserts of a stored key leave one row, across several entity data classes on
 * SQLite, PostgreSQL and MySQL, and that clsTableMigration copies tables from one database to
 * another. Each test builds its own connections, writes through the clsData* classes or the
 * database object, and then counts or reads back the rows. The second test also sets the
 * process-wide database through clsDbaFactory.funcSetDba before it builds any connection.
 */
using System;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.data
{
    /// <summary>
    /// The callers insert without looking first: an insert of a stored key updates the row, a
    /// binary insert of a stored name gives 0, and MIGRATION TABLE creates the entity's table in
    /// the external system's database on its first write.
    /// </summary>
    public class clsSaveStoredKeyTest
    {
        /// <summary>
        /// Builds a connection for the given type. SQLite gets a new temporary file on each call,
        /// so that database starts empty. Any other type reads its connection string from
        /// FISCALIO_TEST_PGSQL for POSTGRESQL, or from FISCALIO_TEST_MYSQL for every other value,
        /// and fails the test at once when the variable is unset or empty.
        /// </summary>
        private static intDatabase funcGetDatabase(string pDbaType)
        {
            if (pDbaType == "SQLLITE") return clsDbaFactory.funcGetClass(pDbaType, "Data Source=" + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fiscalio-key-" + Guid.NewGuid().ToString("N") + ".sqlite"), "TEST");
            string varEnv = pDbaType == "POSTGRESQL" ? "FISCALIO_TEST_PGSQL" : "FISCALIO_TEST_MYSQL";
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable(varEnv)), varEnv + " is not set (.ci/run sets it after starting the server)");
            return clsDbaFactory.funcGetClass(pDbaType, Environment.GetEnvironmentVariable(varEnv), "TEST");
        }

        [Theory]
        [InlineData("SQLLITE")]
        [InlineData("POSTGRESQL")]
        [InlineData("MYSQL")]
        public async Task Insert_StoredKeyIsUpdated_TablesMadeInTheDestinationDatabase(string pDbaType)
        {
            // Fourteen characters of a fresh GUID serve as filial and key in every table below.
            // Rows left by earlier runs in a reused server database therefore never match this
            // run's filters.
            string varId = Guid.NewGuid().ToString("N").Substring(0, 14);
            // varDba is the database under test. varSource is always a separate new SQLite file
            // and is used only as the source of the migration.
            using (intDatabase varDba = funcGetDatabase(pDbaType))
            using (intDatabase varSource = funcGetDatabase("SQLLITE"))
            {
                // partnerfilial after a restart (the in-memory buffer is empty): the pair stays one row
                var varDataPartFil = new clsDataPartnerFilial(varDba);
                // The same filial and partner pair is inserted twice with no lookup in between, so
                // the count by filial must stay 1.
                await varDataPartFil.funcInsertAsync(new PartnerFilial { Filial = varId, Partner = "P1" });
                await varDataPartFil.funcInsertAsync(new PartnerFilial { Filial = varId, Partner = "P1" });
                Assert.Equal(1, await varDataPartFil.funcGetTotalAsync<PartnerFilial>("filial = @Filial", new { Filial = varId }));

                // doclink of a CT-e saved again, docfisclink of a second audit: the row is updated
                var varDataLink = new clsDataDocLink(varDba);
                // Both inserts use the same DocKey and RefKey with a different Channel. The second
                // must update the stored row, so the single row read back carries B.
                await varDataLink.funcInsertAsync(new DocLink { DocKey = varId, RefKey = "NFE", Channel = "A" });
                await varDataLink.funcInsertAsync(new DocLink { DocKey = varId, RefKey = "NFE", Channel = "B" });
                Assert.Equal("B", Assert.Single(await varDataLink.funcGetListByDocKeyAsync(varId)).Channel);
                var varDataFisc = new clsDataDocFiscLink(varDba);
                // Both inserts use the same DocFisc, DocKey and DocPart. Only DocStat changes,
                // from 00 to 02, and the single row read back must hold 02.
                await varDataFisc.funcInsertAsync(new DocFiscLink { DocFisc = varId, DocKey = "NFE", DocPart = "C100", DocStat = "00" });
                await varDataFisc.funcInsertAsync(new DocFiscLink { DocFisc = varId, DocKey = "NFE", DocPart = "C100", DocStat = "02" });
                Assert.Equal("02", Assert.Single(await varDataFisc.funcGetListAsync<DocFiscLink>("docfisc = @DocFisc", new { DocFisc = varId })).DocStat);
                // docaudit of a second audit (five key columns: on MariaDB the key fits the index)
                var varDataAudit = new clsDataDocAudit(varDba);
                // Two identical inserts on the five-column key; the count by docid must stay 1.
                for (int i = 0; i < 2; i++) await varDataAudit.funcInsertAsync(new DocAudit { DocId = varId, DocPart = "C100", AudRole = "DOC-DUPLIC-CURRENT", DocKey = "NFE", LinePos = "4", StaType = "W" });
                Assert.Equal(1, await varDataAudit.funcGetTotalAsync<DocAudit>("docid = @DocId", new { DocId = varId }));

                // a binary insert of a stored name gives 0 (the folder migration then updates)
                Assert.Equal(1, await varDba.funcInsertBinaryAsync("docbinary", "docname", varId, "content", new byte[] { 1 }));
                Assert.Equal(0, await varDba.funcInsertBinaryAsync("docbinary", "docname", varId, "content", new byte[] { 2 }));

                // MIGRATION TABLE into a database without the table, twice (the second finds the rows)
                await varDba.funcExecuteNonQueryAsync("DROP TABLE IF EXISTS satserial");
                await varDba.funcInitializeAsync();
                // Two source rows share the filial and have serials 1 and 2. Only the second sets
                // ManName, which is read back from the destination after the copies.
                await new clsDataSatSerial(varSource).funcInsertByListAsync(new[] { new SatSerial { Filial = varId, Serial = "1" }, new SatSerial { Filial = varId, Serial = "2", ManName = "M" } });
                for (int i = 0; i < 2; i++)
                {
                    // The copy runs twice over the same rows. The second pass must not fail, and
                    // the final total of 2 shows it added no duplicates.
                    clsReturn varReturn = await new clsTableMigration().funcCopyTableAsync(0, "satserial", varSource, varDba);
                    Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult(true));
                }
                Assert.Equal("M", (await new clsDataSatSerial(varDba).funcGetItemByKeyAsync(varId, "2")).ManName);
                Assert.Equal(2, await new clsDataSatSerial(varDba).funcGetTotalAsync());
            }
        }

        /// <summary>
        /// The source docbinary table holds three documents, and the one in the middle has no
        /// content; the document after it must still reach the destination.
        /// </summary>
        [Fact]
        public async Task MigrationDocBinary_DocumentWithoutContent_LaterDocumentsOfThePageStillCopied()
        {
            string varConn = "Data Source=" + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fiscalio-mig-" + Guid.NewGuid().ToString("N") + ".sqlite");
            // The same connection string is passed to funcSetDba and to the source connection
            // below, so both refer to one SQLite file.
            clsDbaFactory.funcSetDba("SQLLITE", varConn, "fiscal", "migration tests", "MIG-" + Guid.NewGuid().ToString("N"));
            using (intDatabase varSource = clsDbaFactory.funcGetClass("SQLLITE", varConn, "TEST"))
            using (intDatabase varDba = funcGetDatabase("SQLLITE"))
            {
                var varDataSource = new clsDataDocBinary(varSource);
                await varDataSource.funcInsertAsync(new DocBinary { DocName = "A.xml", Content = new byte[] { 1 } });
                // B.xml is inserted with Content left null.
                await varDataSource.funcInsertAsync(new DocBinary { DocName = "B.xml" });
                await varDataSource.funcInsertAsync(new DocBinary { DocName = "C.xml", Content = new byte[] { 3 } });

                clsReturn varReturn = await new clsTableMigration().funcCopyTableAsync(0, "docbinary", varSource, varDba);

                Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult(true));
                // Only C.xml, the document after the empty B.xml, is checked. It is read from the
                // destination with false as the second argument.
                Assert.Equal(new byte[] { 3 }, (await new clsDataDocBinary(varDba).funcGetAsync("C.xml", false)).ToArray());
            }
        }
    }
}
