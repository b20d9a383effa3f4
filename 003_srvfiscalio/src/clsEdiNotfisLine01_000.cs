/*
 * Builds the 000 header record of the EDI Notfis file as one fixed-width line: record type, sender
 * and recipient names, generation date and time, and a sequence code built from the clock. The
 * line is returned under "LINE" for clsEdiNotfis to join with the other records, and any exception
 * becomes an error message instead.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io {
    public class clsEdiNotfisLine01_000 : clsAbsEdiObject, intEdiLine {
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject) {
            clsReturn varclsReturnFunc = new clsReturn();

            try {
                // Sets pt-BR on the running thread itself, not only for this method, so the
                // culture stays in force for whatever runs on that thread afterwards, including
                // later builders.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("pt-BR");
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder varsbLineContent  = new StringBuilder();

                // 00. Tipo de registro
                varsbLineContent.Append("000");

                // 01. Razão social do emissor
                string varEmitName          = clsFunction.funcClearSpecialCaracter(pclsDocument.EmitNome);
                // Names are cleaned of special characters, and names shorter than 35 characters
                // are padded with spaces on the right.
                varsbLineContent.Append(clsFunction.funcSubString(varEmitName, 0, 35).PadRight(35, ' '));

                // 02. Razão social do Destinatario
                string varDestinName        = clsFunction.funcClearSpecialCaracter(pclsDocument.DestinNome);
                varsbLineContent.Append(clsFunction.funcSubString(varDestinName, 0, 35).PadRight(35, ' '));

                // 03. Data geração do EDI-NOTFIS
                varsbLineContent.Append(DateTime.Now.ToString("ddMMyy"));

                // 04. Hora geração do EDI-NOTFIS
                varsbLineContent.Append(DateTime.Now.ToString("HHmm"));

                // 05. Sequencial da resposta
                varsbLineContent.Append("NOT" + DateTime.Now.ToString("ddMMHHmm") + "1");

                // OK / COMPLETAR ATÉ TAMANHO DA LINHA
                varsbLineContent.Append(' ', 145);

                // With both names at 35 characters the record is 240 long: 3 type + 35 + 35 + 6
                // date + 4 time + 12 sequence ("NOT", eight clock digits, "1") + 145 spaces.
                varclsReturnFunc.AddValue(new clsValue("LINE", varsbLineContent));
            } catch (Exception ex) {
                string varMessage = "Não possível gerar o EDI Notfis para o XML " + pclsDocument.Chave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Only satisfies the abstract base: it generates nothing and returns an empty result.
        /// </summary>
        public override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false) {
            return Task.FromResult(new clsReturn());
        }
    }
}
