using System;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class clsReturnTest
    {
        [Fact]
        public void AddRange_CarriesMessagesButNotValues()
        {
            var varInner = new clsReturn();
            varInner.AddWarn("656", "Consumo indevido");
            varInner.AddException(new InvalidOperationException("falhou"));
            varInner.AddValue("Object", 42);

            var varOuter = new clsReturn();
            varOuter.AddRange(varInner);

            Assert.True(varOuter.HasError);
            Assert.True(varOuter.HasWarning);
            Assert.True(varOuter.funcHasNumber("656"));
            Assert.Equal("falhou", varOuter.FirstErrorMessage());
            Assert.Null(varOuter.GetObject("Object"));
            Assert.Equal(42, varInner.GetObject<int>("Object"));
            Assert.Equal("42", varInner.GetValue("object"));

            varOuter.SetAsWarn();
            Assert.False(varOuter.HasError);
        }
    }
}
