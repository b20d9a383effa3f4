using System;
using data.fiscal.io;
using System.Text;
using System.Xml;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{

    /// <summary>
    /// Classe de execução de CTe EDI
    /// </summary>
    public class clsEdiConembLine02_320 : clsAbsEdiObject, intEdiLine
    {

        #region CONSTRUTORES E DESTRUTORES

        /// <summary>
        /// Builds the CONEMB 320 header line. Its width is the sum of the fixed parts below.
        /// </summary>
        public clsEdiConembLine02_320() : base()
        {
        }

        public clsEdiConembLine02_320(bool withTrace) : base()
        {
            // Atribui as configurações de trace
            _withTrace = withTrace;
        }

        #endregion CONSTRUTORES E DESTRUTORES

        #region FUNCOES

        /// <summary>
        /// Funcao protegida para retorno do objeto do EDI Conemb linha tipo 02-320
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

                // Constroi o Arquivo para o conhecimento
                varFileLine.Append("320");

                // Identificação do documento
                varFileLine.Append(string.Format("CONHE{0:ddMMHHmm}1", DateTime.Now));
                // 3 + 14 + 663 = 680 characters in all.
                varFileLine.Append(' ', 663);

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

        #endregion

        #region INTERFACES

        public override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false)
        {
            throw new NotSupportedException();
        }

        #endregion

    }

}
