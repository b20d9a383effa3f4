using System;
using data.fiscal.io;
using System.Text;
using System.Xml;
using util.fiscal.io;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe de execução de CTe EDI
    /// </summary>
    public class clsEdiConembLine05_329 : clsAbsEdiObject, intEdiLine
    {

        #region CONSTRUTORES E DESTRUTORES

        /// <summary>
        /// Builds the CONEMB 329 complement line. Its fields and widths add up to 680 characters,
        /// so any change to one width has to be balanced in the trailing filler.
        /// </summary>
        public clsEdiConembLine05_329() : base()
        {
        }

        public clsEdiConembLine05_329(bool withTrace) : base()
        {
            // Atribui as configurações de trace
            _withTrace = withTrace;
        }

        #endregion CONSTRUTORES E DESTRUTORES

        #region FUNCOES

        /// <summary>
        /// Funcao protegida para retorno do objeto do EDI Conemb linha tipo 05-329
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

                // Tipo de linha
                varFileLine.Append("329");

                // Modal da Tranportadora
                string varCampvalue01 = funcGetMeansOfTransport(pclsDocument, pXmlObject);
                // The modal field always returns an empty string here, so these 5 characters are
                // blanks.
                varFileLine.Append(clsFunction.funcSubString(varCampvalue01, 0, 5).PadRight(5, ' '));

                // Recupera o objeto
                clsReturn varclsReturn01 = await funcGetDocExtValueListAsync(pclsDocument, pXmlObject);
                if (varclsReturn01.HasError)
                {
                    return varclsReturn01;
                }
                clsEdiObjTypeList varDocValList = (clsEdiObjTypeList)varclsReturn01.GetObject("DOCLIST");

                // Valores do documento
                varFileLine.Append(varDocValList.funcGet(enEdiValueType.DocOutOtherExpValue, 15, '0'));


                // Campo reservado
                varFileLine.Append('0', 15);

                // Cidade onde será feita a retirada da mecadoria
                string varCampValue02 = clsFunction.funcClearSpecialCaracter(pclsDocument.EmitxMun);
                varFileLine.Append(clsFunction.funcSubString(varCampValue02, 0, 10).PadRight(10, ' '));

                // EDI compatibilidade com os calculos - Numero de referencia
                string varCampValue03 = clsFunction.funcClearSpecialCaracter(pclsDocument.Serie);
                varFileLine.Append(clsFunction.funcSubString(varCampValue03, 0, 5).PadRight(5, ' '));

                // EDI compatibilidade com os calculos - Numero de referencia
                string varCampValue04 = clsFunction.funcClearSpecialCaracter(pclsDocument.Num);
                varFileLine.Append(clsFunction.funcSubString(varCampValue04, 0, 12).PadRight(12, ' '));

                // Campo reservado - Número do pedido
                varFileLine.Append(' ', 15);

                // Campo reservado - Número do pedido
                varFileLine.Append(' ', 20);

                // Campo reservado - Número da fatura
                varFileLine.Append(' ', 20);

                // TomaID é o CNPJ/CPF do tomador
                string varCampValue05 = clsFunction.funcClearSpecialCaracter(pclsDocument.TomaID);
                // The payer's CNPJ or CPF is zero-padded on the left to 14 digits, so an 11-digit
                // CPF keeps its digits right-aligned.
                varFileLine.Append(clsFunction.funcSubString(varCampValue05, 0, 14).PadLeft(14, '0'));

                // Modelo do documento
                string varCampValue06 = clsFunction.funcClearSpecialCaracter(pclsDocument.Model);
                varFileLine.Append(clsFunction.funcSubString(varCampValue06, 0, 2).PadRight(2, ' '));

                // Chave do documento
                string varCampValue07 = clsFunction.funcClearSpecialCaracter(pclsDocument.Chave);
                // The 44-character access key fills this field exactly once special characters are
                // removed.
                varFileLine.Append(clsFunction.funcSubString(varCampValue07, 0, 44).PadRight(44, ' '));

                // Campo reservado
                varFileLine.Append(' ', 500);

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
        /// Retorna o objeto de documento com os valores extendidos
        /// </summary>
        /// <param name="pclsDocument"></param>
        /// <param name="pXmlObject"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetDocExtValueListAsync(Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Cria a lista
                clsEdiObjTypeList varDocValList = new clsEdiObjTypeList();

                // Valores do documento
                varDocValList.funcAdd(enEdiValueType.DocOutOtherExpValue, string.Empty);

                // Recupera os componentes de frete
                varDocValList = await funcGetDocValueListAsync(pXmlObject, varDocValList);

                // Adiciona o objeto na coleção de retorno
                varclsReturnFunc.AddValue(new clsValue("DOCLIST", varDocValList));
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
