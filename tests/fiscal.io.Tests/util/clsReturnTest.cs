/*
 * Checks that AddRange copies one clsReturn's errors, warnings, message numbers and values into
 * another. Both ProcType values are kept in order, the source stays readable, and SetAsWarn then
 * clears HasError.
 */
using System;
using System.Linq;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class clsReturnTest
    {
        [Fact]
        public void AddRange_CarriesMessagesAndValues()
        {
            var varInner = new clsReturn();
            varInner.AddWarn("656", "Consumo indevido");
            // An exception counts as an error whose message is its Message.
            varInner.AddException(new InvalidOperationException("falhou"));
            varInner.AddValue("Object", 42);
            varInner.AddValue("ProcType", "B");

            var varOuter = new clsReturn();
            varOuter.AddValue("ProcType", "A");
            varOuter.AddRange(varInner);

            Assert.True(varOuter.HasError);
            Assert.True(varOuter.HasWarning);
            Assert.True(varOuter.funcHasNumber("656"));
            Assert.Equal("falhou", varOuter.FirstErrorMessage());
            Assert.Equal(42, varOuter.GetObject<int>("Object"));
            // Duplicate names are kept, outer value first, rather than replaced.
            Assert.Equal(new[] { "A", "B" }, varOuter.Values.Where(r => r.Name == "ProcType").Select(r => r.Value));
            Assert.Equal(42, varInner.GetObject<int>("Object"));
            // GetValue finds the name regardless of case and gives the value as text.
            Assert.Equal("42", varInner.GetValue("object"));

            varOuter.SetAsWarn();
            Assert.False(varOuter.HasError);
        }
    }
}
