using System.Reflection;
using audit.fiscal.io;
using model.audit.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.audit
{
    /// <summary>
    /// SPED EFD ICMS/IPI lines read into their DocLine models through the audit roles' own
    /// funcGetDocLine, field by field in the layout's order.
    /// </summary>
    public class clsEfdIcmsIpiDocLineTest
    {
        /// <summary>
        /// The method is non-public, so it is reached by reflection. A rename leaves GetMethod
        /// returning null, and an exception thrown inside arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static T funcGetDocLine<T>(object pRole, string pLine)
        {
            MethodInfo varMethod = pRole.GetType().GetMethod("funcGetDocLine", BindingFlags.NonPublic | BindingFlags.Instance);
            return (T)varMethod.Invoke(pRole, new object[] { pLine });
        }

        [Fact]
        public void C100_EveryFieldAtItsPosition_SerieAndNumberPadded()
        {
            // Every value differs from its neighbours, so a field read one position early or late
            // fails an assertion. DT_E_S "16052024" and the "0" after 10,00 are skipped by the
            // model.
            string varLine = "|C100|0|1|P001|55|00|1|123|35240512345678000190550010000001231000001234|15052024|16052024|1000,00|1|10,00|0|900,00|9|20,00|5,00|3,00|800,00|144,00|50,00|9,00|7,00|6,60|30,40|0|0|";

            var varDocLine = funcGetDocLine<clsEfdIcmsIpi002C100DocLine>(new clsEfdIcmsIpi002C100(), varLine);

            // Serie "1" comes back padded to three digits ("001") and number "123" to nine
            // ("000000123"). Amounts stay as text with the decimal comma.
            Assert.Equal(new[] { "0", "1", "P001", "55", "00", "001", "000000123", "35240512345678000190550010000001231000001234", "15052024" },
                new[] { varDocLine.IndOper, varDocLine.IndEmit, varDocLine.CodPart, varDocLine.DocModel, varDocLine.DocSitua, varDocLine.DocSerie, varDocLine.DocNum, varDocLine.DocKey, varDocLine.DocDate });
            Assert.Equal(new[] { "1000,00", "1", "10,00", "900,00", "9", "20,00", "5,00", "3,00", "800,00", "144,00", "50,00", "9,00", "7,00" },
                new[] { varDocLine.DocValue, varDocLine.DocIndPag, varDocLine.DocVlrDesc, varDocLine.DocVlrMerc, varDocLine.DocIndFrt, varDocLine.DocVlrFrt, varDocLine.DocVlrSeg, varDocLine.DocVlrOutr,
                    varDocLine.DocVlrBcIcms, varDocLine.DocVlrIcms, varDocLine.DocVlrBcSt, varDocLine.DocVlrTotSt, varDocLine.DocVlrIPI });
        }

        [Fact]
        public void C800_EveryFieldAtItsPosition_NumberPaddedToSix()
        {
            // The "1,00" and "4,00" after the document value are not asserted. The number "4567"
            // is padded to six digits ("004567"), not nine as in C100.
            string varLine = "|C800|59|00|4567|15052024|250,00|1,00|4,00|12345678909|900001234|35240512345678000190590000012340045671234|5,00|255,00|0,00|45,00|0|0|";

            var varDocLine = funcGetDocLine<clsEfdIcmsIpi006C800DocLine>(new clsEfdIcmsIpi006C800(), varLine);

            Assert.Equal(new[] { "59", "00", "004567", "15052024", "250,00", "12345678909", "900001234", "35240512345678000190590000012340045671234", "5,00", "255,00", "0,00", "45,00" },
                new[] { varDocLine.DocModel, varDocLine.DocSitua, varDocLine.DocNum, varDocLine.DocDate, varDocLine.DocValue, varDocLine.DestinId, varDocLine.NumSrSat, varDocLine.DocKey,
                    varDocLine.DocVlrDesc, varDocLine.DocVlrMerc, varDocLine.DocVlrOutr, varDocLine.DocVlrIcms });
        }
    }
}
