using System;
using System.Text;
using data.fiscal.io;
using util.fiscal.io;
using System.Xml;
using System.Globalization;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe de execução de CTe EDI
    /// </summary>
    public class clsEdiConembLine06_323 : clsAbsEdiObject, intEdiLine
    {

        #region CONSTRUTORES E DESTRUTORES

        /// <summary>
        /// Builds the CONEMB 323 totals line, with a count of 1 and the document value.
        /// </summary>
        public clsEdiConembLine06_323() : base()
        {
        }

        public clsEdiConembLine06_323(bool withTrace) : base()
        {
            // Atribui as configurações de trace
            _withTrace = withTrace;
        }

        #endregion CONSTRUTORES E DESTRUTORES

        #region FUNCOES

        /// <summary>
        /// Funcao protegida para retorno do objeto do EDI Conemb linha tipo 06-323
        /// </summary>
        /// <returns></returns>
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Ajusta a Cultura para o Brasil (nosso padrão)
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("pt-BR");
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("pt-BR");

                // Cria a linha
                StringBuilder varFileLine = new StringBuilder();

                // Processamento
                varFileLine.Append("323");
                // The document count is fixed at 1 because each file covers a single document.
                varFileLine.Append("1".PadLeft(4, '0'));
                // Processamento
                string varCampValue = clsFunction.funcClearSpecialCaracter(pclsDocument.Valor);
                // Special characters are stripped from the value before it is cut to 15 and
                // zero-padded on the left, so any separators it contained are removed from the
                // field.
                varFileLine.Append(clsFunction.funcSubString(varCampValue, 0, 15).PadLeft(15, '0'));

                // Completa a linha
                varFileLine.Append(' ', 658);

                // Retorna o arquivo gerado
                varclsReturnFunc.AddValue(new clsValue("LINE", varFileLine));
            }
            catch (Exception e)
            {
                // Grava a mensagem de erro
                string varMessage = "Não possível gerar o EDI Conemb para o XML " + pclsDocument.Chave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, e));
            }

            return varclsReturnFunc;

        }

        /// <summary>
        /// Retorna titulo complementar do movimento
        /// </summary>
        /// <param name="pclsDocument"></param>
        /// <param name="pXmlObject"></param>
        /// <returns></returns>
        public string funcGetMeansOfTransport(Document pclsDocument, System.Xml.XmlDocument pXmlObject)
        {
            return string.Empty;
        }

        /// <summary>
        /// Retorna o valor de outras despesas
        /// </summary>
        /// <param name="pXmlObject"></param>
        /// <returns></returns>
        public string funcGetOthersExpenses(System.Xml.XmlDocument pXmlObject)
        {
            return string.Empty;
        }

        #endregion

        #region INTERFACES

        public override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

}
