/*
 * Tests clsFunction helpers: value and substring matching with an optional case flag, and date
 * reading and writing in SPED, XML and database forms. It also covers the parts of 44-digit access
 * keys and of a national NFS-e key, model checks, and number and flag conversions. Keys are built
 * by funcKey, which appends the check digit, so the key tests need no hand-computed digit.
 */
using System;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class clsFunctionTest
    {
        /// <summary>
        /// Chave de 44 posições com o dígito verificador (módulo 11, pesos 2 a 9 da direita)
        /// </summary>
        private static string funcKey(string pFirst43)
        {
            // Weights run 2 to 9 starting from the rightmost digit and then restart at 2.
            int varSum = 0, varWeight = 2;
            for (int i = pFirst43.Length - 1; i >= 0; i--)
            {
                varSum += (pFirst43[i] - '0') * varWeight;
                varWeight = varWeight == 9 ? 2 : varWeight + 1;
            }
            // For example, for "12": 2×2 + 1×3 = 7, and 11 − 7 = 4, giving "124".
            int varDigit = 11 - varSum % 11;
            // Remainders 0 and 1 give 11 and 10, and both become digit 0.
            return pFirst43 + (varDigit >= 10 ? 0 : varDigit);
        }

        // cUF 35, AAMM 2403, CNPJ 11222333000181, mod, série 001, nNF 000012345, tpEmis 1, cNF 87654321
        private static string funcKeyOf(string pModel) => funcKey("35" + "2403" + "11222333000181" + pModel + "001" + "000012345" + "1" + "87654321");

        [Fact]
        public void IsEqual_MatchesAnyValue_IgnoringCaseUnlessAsked()
        {
            // Without the flag the match ignores case, as it does with true.
            Assert.True(clsFunction.IsEqual("move", "MOVE", "KEEP"));
            Assert.True("KEEP".IsEqual("MOVE", "keep", "DELE", true));
            // With nCompare false the match is exact, so "null" equals none of "", "NULL" or
            // "Null".
            Assert.False(clsFunction.IsEqual("null", "", "NULL", "Null", nCompare: false));
            // A null value counts as equal to the empty string.
            Assert.True(clsFunction.IsEqual(null, ""));
            // The trailing false is the case flag, not a value, so "3" is compared with 0, 1 and 2
            // only.
            Assert.False(clsFunction.IsEqual("3", "0", "1", "2", false));
        }

        [Fact]
        public void Contains_FindsAnyPiece_IgnoringCaseUnlessAsked()
        {
            Assert.True(clsFunction.Contains("Certificado REVOGADO pela AC", "revogado", "inválido", "invalido", true));
            // With false the case must match, so lower-case revogado is not found in REVOGADO.
            Assert.False(clsFunction.Contains("Certificado REVOGADO", "revogado", false));
            Assert.True("PUCX-ER1001: cancelado".Contains("pucx-er1001", true));
            // A null text contains nothing.
            Assert.False(clsFunction.Contains(null, "x"));
        }

        [Fact]
        public void Dates_ReadSpedXmlAndDatabaseForms()
        {
            var varDay = new DateTime(2024, 3, 5);
            Assert.Equal(varDay, clsFunction.funcGetDate("05032024"));                    // SPED
            // The time and the offset are dropped, leaving the day.
            Assert.Equal(varDay, clsFunction.funcGetDate("2024-03-05T14:30:00-03:00"));   // XML
            Assert.Equal(varDay, clsFunction.funcGetDate("2024.03.05"));                  // banco
            Assert.Equal("2024.03.05", clsFunction.funcDbaDate("05/03/2024"));            // filtro da tela
            Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), clsFunction.funcGetDateTime("2024.03.05" + "T" + "14:30:00"));
            // Unreadable text gives 1 January 1999 instead of throwing.
            Assert.Equal(new DateTime(1999, 1, 1), clsFunction.funcGetDate("sem data"));
            // DDMMYYYY HHMMSS becomes the ISO date-time form.
            Assert.Equal("2017-11-06T17:14:29", clsFunction.funcGetHtmlDateTime("06112017 171429"));
        }

        [Fact]
        public void AccessKey_PartsComeFromTheirPositions()
        {
            string varKey = funcKeyOf("55");
            Assert.Equal(44, varKey.Length);
            // The key is found inside a file name and inside an event Id with letters and digits
            // around it.
            Assert.Equal(varKey, clsFunction.funcGetDFeKey("NFe" + varKey + "-procNFe.xml"));
            Assert.Equal(varKey, clsFunction.funcGetDFeKey("ID110111" + varKey + "01"));
            Assert.Equal("55", clsFunction.funcGetDFeModel(varKey));
            Assert.Equal("11222333000181", clsFunction.funcGetDFeIdent(varKey));
            Assert.Equal("24", clsFunction.funcGetDFeYear(varKey));
            Assert.Equal("03", clsFunction.funcGetDFeMonth(varKey));
            Assert.Equal("001", clsFunction.funcGetDFeSerie(varKey));
            Assert.Equal("000012345", clsFunction.funcGetDFeNum(varKey));
            // From AAMM 2403, the date is the first of that month in the database form.
            Assert.Equal("2024.03.01", clsFunction.funcGetDateFromDocKey(varKey));
            Assert.True(clsFunction.funcIsCNPJ(clsFunction.funcGetDFeIdent(varKey)));
            // Changing the last digit of the valid CNPJ to 2 fails its check digits.
            Assert.False(clsFunction.funcIsCNPJ("11222333000182"));
        }

        [Fact]
        public void AccessKey_ModelGivesTheDocumentKind()
        {
            Assert.True(clsFunction.funcIsNFe(funcKeyOf("55")));
            // funcIsNFCe is given the model, not the whole key.
            Assert.True(clsFunction.funcIsNFCe(clsFunction.funcGetDFeModel(funcKeyOf("65"))));
            Assert.True(clsFunction.funcIsCTe(funcKeyOf("57")));
            Assert.True(clsFunction.funcIsCTeOs(funcKeyOf("67")));
            Assert.True(clsFunction.funcIsMDFe(funcKeyOf("58")));
            Assert.True(clsFunction.funcIsCFeSat(funcKeyOf("59")));
            Assert.False(clsFunction.funcIsNFe(funcKeyOf("65")));
            Assert.Equal("CT-e OS", clsFunction.funcGetDocTypeFromKey(funcKeyOf("67"), true));
            Assert.Equal("NFe", clsFunction.funcGetDocType("55", false));

            // NFS-e nacional: cMun 7, amb 1, tpInsc 1, CNPJ 14, nNFSe 13, AAMM 4, cNum 9, DV 1
            string varNFSe = "3550308" + "1" + "2" + "11222333000181" + "0000000000123" + "2403" + "000000001" + "7";
            // In the NFS-e key the number is the 13 digits after the CNPJ, and AAMM 2403 gives
            // month 03.
            Assert.True(clsFunction.funcIsNFSe(clsFunction.funcGetDFeModel(varNFSe)));
            Assert.Equal("0000000000123", clsFunction.funcGetDFeNum(varNFSe));
            Assert.Equal("03", clsFunction.funcGetDFeMonth(varNFSe));
        }

        [Fact]
        public void Numbers_ReadDotAndBrazilianDecimals()
        {
            // The bool says whether the dot is the decimal point; with false, the dot groups
            // thousands and the comma is the decimal point.
            Assert.Equal(1234.56, clsFunction.funcConvStrToDouble("1234.56", true));
            Assert.Equal(1234.56, clsFunction.funcConvStrToDouble("1.234,56", false));
            // 99.5 gives 99, so the fraction is cut, not rounded.
            Assert.Equal(99, clsFunction.funcConvStrToInt("99.5"));
            // Comma and dot decimals compare equal by value.
            Assert.True(clsFunction.IsEqualDouble("1234,50", "1234.5"));
            // true is stored as X and read back from X.
            Assert.Equal("X", clsFunction.funcConvBoolToStr(true));
            Assert.True(clsFunction.funcConvStrToBool("X"));
        }

        [Fact]
        public void ConvStrToInt_ReadsABatchPercentWrittenInPtBr()
        {
            // clsBatchService.funcCalcPercent writes BthPerc in the thread's culture: one of three items is "33,33".
            Assert.Equal(33, clsFunction.funcConvStrToInt(33.33.ToString(System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))));
        }
    }
}
