using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using audit.fiscal.io;
using data.fiscal.io;
using model.audit.fiscal.io.Comex;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.audit
{
    /// <summary>
    /// clsSpedComex on a small SPED ICMS/IPI file: read into the Comex block tree, and written back
    /// with the export block (1100/1105) built from the DU-E and invoices stored in a fresh SQLite
    /// program database (the encoding found is kept there too). The DU-E item number is stored as
    /// clsComexApi stores it ("001"), the NF-e item as the XML readers store it ("0001").
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsSpedComexTest
    {
        private const string _Cnpj = "12345678000190";
        private const string _Key = "35240512345678000190550010000001231000001234";

        /// <summary>
        /// Counts are consistent as written: 0990 is 6 (0000 to 0990), 1990 is 3, thirteen 9900
        /// records, 9990 is 16 (9001 + 13 + 9990 + 9999) and 9999 is 25. The writer raises these,
        /// so the expected output is derived from them.
        /// </summary>
        private static readonly string[] _SpedLines =
        {
            "|0000|017|0|01052024|31052024|EMPRESA TESTE LTDA|" + _Cnpj + "||SP|111111111111|3550308|||A|1|",
            "|0001|0|",
            "|0150|P001|CLIENTE EXTERIOR|5860||||||RUA A|1||CENTRO|",
            "|0175|01052024|03|NOME ANTIGO|",
            "|0200|PROD1|PRODUTO 1|||UN|04|84713012||||||",
            "|0990|6|",
            "|1001|1|",
            "|1010|N|N|N|N|N|N|N|N|N|N|N|N|N|",
            "|1990|3|",
            "|9001|0|",
            "|9900|0000|1|",
            "|9900|0001|1|",
            "|9900|0150|1|",
            "|9900|0175|1|",
            "|9900|0200|1|",
            "|9900|0990|1|",
            "|9900|1001|1|",
            "|9900|1010|1|",
            "|9900|1990|1|",
            "|9900|9001|1|",
            "|9900|9900|13|",
            "|9900|9990|1|",
            "|9900|9999|1|",
            "|9990|16|",
            "|9999|25|",
        };

        /// <summary>
        /// Each call makes a new folder and SQLite file, so no parameter, DU-E or document carries
        /// over between tests. BaseFolder and the DBA factory are static, which is why the class is
        /// in the shared serialized collection.
        /// </summary>
        private static async Task<string> funcSetDbaAsync()
        {
            string varFolder = Path.Combine(Path.GetTempPath(), "fiscalio-audit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(varFolder);
            clsFileManager.BaseFolder = varFolder;
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + Path.Combine(varFolder, "fiscal.sqlite"), "fiscal", "audit tests", "AUDIT-" + Guid.NewGuid().ToString("N"));
            string varFile = Path.Combine(varFolder, "efd.txt");
            File.WriteAllLines(varFile, _SpedLines);
            // Code page tried first; without it the first encoding that copies the file byte for
            // byte is taken, and in Encoding.GetEncodings() that is EBCDIC (37) for a plain-ASCII file.
            await new clsDataParameter().funcSetAsync("DefaultEncodingPage", "1252", false);
            return varFile;
        }

        [Fact]
        public async Task GetData_LinesReadIntoBlockTree_FieldByField()
        {
            string varFile = await funcSetDbaAsync();

            clsReturn varReturn = await new clsSpedComex().funcGetDataAsync(varFile);

            Assert.False(varReturn.HasMessage(), varReturn.funcGetAllMessageResult(true));
            var varTree = varReturn.GetObject<clsBlockLine0000>("Object");
            Assert.Equal(new[] { "0000", "017", "01052024", "31052024", "EMPRESA TESTE LTDA", _Cnpj, "", "SP", "A", "1" },
                new[] { varTree.REG, varTree.COD_VER, varTree.DT_INI, varTree.DT_FIN, varTree.NOME, varTree.CNPJ, varTree.CPF, varTree.UF, varTree.IND_PERFIL, varTree.IND_ATIV });
            clsBlockLine0150 varPart = Assert.Single(varTree.Line0150List);
            Assert.Equal(new[] { "P001", "CLIENTE EXTERIOR", "5860", "RUA A", "1", "CENTRO" }, new[] { varPart.COD_PART, varPart.NOME, varPart.COD_PAIS, varPart.END, varPart.NUM, varPart.BAIRRO });
            Assert.Equal("NOME ANTIGO", Assert.Single(varPart.Line0175List).CONT_ANT);
            Assert.Equal(new[] { "PROD1", "UN", "04", "84713012" }, new[] { varTree.Line0200List[0].COD_ITEM, varTree.Line0200List[0].UNID_INV, varTree.Line0200List[0].TIPO_ITEM, varTree.Line0200List[0].COD_NCM });
            Assert.Equal("N", varTree.Line1001Item.Line1010Item.IND_EXP);
            Assert.Equal("6", varTree.Line0990Item.QTD_LIN);
            Assert.Equal(13, varTree.Line9900List.Count);
            // Index 10 is the 9900 record counting the 9900 records themselves.
            Assert.Equal(new[] { "9900", "9900", "13" }, new[] { varTree.Line9900List[10].REG, varTree.Line9900List[10].REG_BLC, varTree.Line9900List[10].QTD_REG_BLC });
            Assert.Equal("25", varTree.Line9999Item.QTD_LIN);
        }

        [Fact]
        public async Task GetData_FileWithExportsAlready_Refused()
        {
            string varFile = await funcSetDbaAsync();
            // The 1100 line goes after 1010 (the first eight lines) and before 1990. Counts are
            // left as they were, and the file must be refused with a warning and no tree.
            File.WriteAllLines(varFile, _SpedLines.Take(8).Concat(new[] { "|1100|2|24BR0000001|10052024|0|||CE1|12052024|20052024|01|249|" }).Concat(_SpedLines.Skip(8)));

            clsReturn varReturn = await new clsSpedComex().funcGetDataAsync(varFile);

            Assert.True(varReturn.HasWarning);
            Assert.Null(varReturn.GetObject<clsBlockLine0000>("Object"));
        }

        /// <summary>The DU-E of the company, its item on the export NF-e and the NF-e with its item (a product not in 0200).</summary>
        private static async Task funcSetExportAsync()
        {
            // CFOP 7101 of the DU-E item must be in this list for the NF-e to be taken as the
            // export's.
            await new clsDataParameter().funcSetAsync("Exp-Dir-NFe-Mae-Cfop-List", "7101;7102", true);
            // Dates are stored dotted ("2024.05.10") and written into 1100 as ddMMyyyy
            // ("10052024").
            await new clsDataDueHeader().funcInsertAsync(new DueHeader { Filial = _Cnpj, Num = "24BR0000001", DataDue = "2024.05.10", DataAverb = "2024.05.20", NatOper = "0",
                ConEmbNum = "CE1", ConEmbData = "2024.05.12", ConEmbTipo = "01", PaisDest = "249" });
            // "001" here still has to pair with nItem "0001" of the document item, or no 1105 is
            // written.
            await new clsDataDueItem().funcInsertAsync(new DueItem { Filial = _Cnpj, Num = "24BR0000001", Item = "1", ExpNFe = _Key, ExpNFeItem = "001", ExpNFeItemCfop = "7101" });
            await new clsDataDoc().funcInsertAsync(new Document { Filial = _Cnpj, Chave = _Key, Model = "55", Serie = "1", Num = "123", DtEmi = "2024.05.15" });
            // PROD2 is not in the file's 0200, so the writer adds a 0200 for it from these fields.
            await new clsDataDocItem().funcInsertRangeAsync(new[] { new DocItem { Chave = _Key, nItem = "0001", cProd = "PROD2", xProd = "PRODUTO 2", uCom = "KG", NCM = "84713019" } });
        }

        [Fact]
        public async Task SetData_ExportBlockWrittenInFieldOrder_CountsRaised()
        {
            string varFile = await funcSetDbaAsync();
            await funcSetExportAsync();
            var varComex = new clsSpedComex();
            var varTree = (await varComex.funcGetDataAsync(varFile)).GetObject<clsBlockLine0000>("Object");

            clsReturn varReturn = await varComex.funcSetDataAsync(varFile, varTree);

            Assert.False(varReturn.HasMessage(), varReturn.funcGetAllMessageResult(true));
            string varDestin = varReturn.GetValue("DocFilePath");
            // The written file sits beside the input, named with the "_zalsaria" suffix.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(varFile), "efd_zalsaria.txt"), varDestin);
            string[] varLines = File.ReadAllLines(varDestin);
            // 0990 goes 6→7 for the added 0200. 1001 turns to 0 now that block 1 has data, and
            // IND_EXP turns to S. 1990 goes 3→5 (1001, 1010, 1100, 1105, 1990).
            Assert.Equal(new[]
            {
                _SpedLines[0], _SpedLines[1], _SpedLines[2], _SpedLines[3], _SpedLines[4],
                "|0200|PROD2|PRODUTO 2|||KG|04|84713019||||||",
                "|0990|7|",
                "|1001|0|",
                "|1010|S|N|N|N|N|N|N|N|N|N|N|N|N|",
                "|1100|2|24BR0000001|10052024|0|||CE1|12052024|20052024|01|249|",
                "|1105|55|1|123|" + _Key + "|15052024|PROD2|",
                "|1990|5|",
                "|9001|0|",
            }, varLines.Take(13));
            // The 9900 records start at index 13, so index 17 is the one for 0200, now counting 2.
            Assert.Equal("|9900|0200|2|", varLines[17]);
            Assert.Equal(new[] { "|9900|1010|1|", "|9900|1100|1|", "|9900|1105|1|", "|9900|1990|1|" }, varLines.Skip(20).Take(4));
            // The 9900 self-count is 13 + 1100 + 1105 = 15, and 9990 is 9001 + 15 + 2 = 18. 9999
            // is 25 + 0200 + 1100 + 1105 + two new 9900 records = 30.
            Assert.Equal(new[] { "|9900|9900|15|", "|9900|9990|1|", "|9900|9999|1|", "|9990|18|", "|9999|30|" }, varLines.Skip(25));
            Assert.Equal(30, varLines.Length);
        }

        [Fact]
        public async Task SetData_FileWithNo0200_ProductWrittenBefore0990_CountsRaised()
        {
            string varFile = await funcSetDbaAsync();
            // The removed 0200 and its 9900 record are taken out of every count: 0990 6→5, 9900
            // 13→12, 9990 16→15, 9999 25→23.
            File.WriteAllLines(varFile, _SpedLines.Where(r => !r.StartsWith("|0200|") && r != "|9900|0200|1|").Select(r => r.Replace("|0990|6|", "|0990|5|")
                .Replace("|9900|9900|13|", "|9900|9900|12|").Replace("|9990|16|", "|9990|15|").Replace("|9999|25|", "|9999|23|")));
            await funcSetExportAsync();
            var varComex = new clsSpedComex();

            clsReturn varReturn = await varComex.funcSetDataAsync(varFile, (await varComex.funcGetDataAsync(varFile)).GetObject<clsBlockLine0000>("Object"));

            Assert.False(varReturn.HasMessage(), varReturn.funcGetAllMessageResult(true));
            string[] varLines = File.ReadAllLines(varReturn.GetValue("DocFilePath"));
            // The new 0200 lands after 0175 and before 0990, which returns to 6.
            Assert.Equal(new[] { "|0175|01052024|03|NOME ANTIGO|", "|0200|PROD2|PRODUTO 2|||KG|04|84713019||||||", "|0990|6|", "|1001|0|" }, varLines.Skip(3).Take(4));
            Assert.Equal(new[] { "|1100|2|24BR0000001|10052024|0|||CE1|12052024|20052024|01|249|", "|1105|55|1|123|" + _Key + "|15052024|PROD2|", "|1990|5|" }, varLines.Skip(8).Take(3));
            // A new 9900 record for 0200 is inserted in register order, after the one for 0175.
            Assert.Equal(new[] { "|9900|0175|1|", "|9900|0200|1|", "|9900|0990|1|" }, varLines.Skip(15).Take(3));
            // 9999 is 23 + 0200 + 1100 + 1105 + three new 9900 records (0200, 1100, 1105) = 29.
            Assert.Equal(new[] { "|9900|9900|15|", "|9900|9990|1|", "|9900|9999|1|", "|9990|18|", "|9999|29|" }, varLines.Skip(24));
        }
    }
}
