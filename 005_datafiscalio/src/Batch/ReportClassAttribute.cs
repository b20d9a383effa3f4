using System;

namespace data.fiscal.io
{
    /// <summary>
    /// Marca uma classe de relatório (aba de dados); a lista de relatórios é lida das classes
    /// marcadas, das suas propriedades TabName e TabText (clsAuthService.funcGetReportList).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ReportClassAttribute : Attribute
    {
    }
}
