/*
 * Audits one B020 record of an EFD ICMS/IPI file against the fiscal document stored under its key.
 * funcExecuteAsync records the line position, parses the record through funcGetDocLine, and goes
 * on only for models that clsFunction recognises as NFe or NFCe. It then chains the base-class
 * existence, duplicate, status, operation/emitter and entry-manifest checks with this class's
 * value and issued-document manifest checks. Every result is merged into one clsReturn, and the
 * document is finally linked to the file. Exceptions are caught and added to the returned object
 * instead of being thrown.
 */
using data.fiscal.io;
using model.audit.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public class clsEfdIcmsIpi001B020 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        //Globais;
        private string _LinePos = string.Empty;

        /// <summary>
        /// The part code drives both funcIsMine, which claims records, and the text built by
        /// funcGetProposal.
        /// </summary>
        protected override string funcObjPart()
        {
            return "B020";
        }


        protected override string funcLinePos()
        {
            return _LinePos;
        }


        /// <summary>
        /// Metodo assincrono para Executar Regras de Auditoria de Documento;
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(DocFiscal pclsFisc, string pDocLine, long pLinePos)
        {
            clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Stored before any check runs, because the audits recorded below read the
                // position back through funcLinePos.
                _LinePos = pLinePos.ToString();
                clsEfdIcmsIpi001B020DocLine varDocLine = funcGetDocLine(pDocLine);
                bool varProcess = false;
                // Any model that is neither NFe nor NFCe returns an empty result: no lookup, no
                // audit and no link saved.
                if (clsFunction.funcIsNFe(varDocLine.DocModel)) { varProcess = true; }
                else if (clsFunction.funcIsNFCe(varDocLine.DocModel)) { varProcess = true; }
                else { varProcess = false; }


                if (!varProcess)
                {
                    return varclsReturnFunc;
                }

                //Verificando se o Documento Existe no database;
                varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
                // The existence check's object replaces the empty one and becomes the result for
                // the whole run, with every later check appended by AddRange; if it carries no
                // DocHeader, the run ends with only what that check reported.
                Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");
                if (varclsDoc == null)
                {
                    return varclsReturnFunc;
                }


                //Carregando os Itens do Documento;
                List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
                if (varclsItemList == null)
                {
                    varclsItemList = new List<DocItem>();
                }


                //Verificando se há duplicidade 
                varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, varDocLine.DocSitua, varDocLine));


                //Verifica Status da Indentidade do Documento; 
                varclsReturnFunc.AddRange(await funcAbsCheckDocStatusAsync(pclsFisc, varclsDoc, varDocLine.DocSitua, varDocLine));
                // Situation codes matched here and in the next check end the run after the
                // duplicate and status checks, so those documents get no value or manifest audit
                // and are not linked by funcAbsSaveDocLinkAsync.
                if (clsFunction.IsEqual(varDocLine.DocSitua, "02", "03", false))
                {
                    return varclsReturnFunc;
                }
                // Same early exit for a second pair of situation codes.
                if (clsFunction.IsEqual(varDocLine.DocSitua, "04", "05", false))
                {
                    return varclsReturnFunc;
                }

                //Validando dados do Documento;
                varclsReturnFunc.AddRange(await funcCheckDocValuesAsync(pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsCheckDocOperEmitAsync(pclsFisc, varclsDoc, varDocLine.IndOper, varDocLine.IndEmit, varDocLine));

                //Verifica Manifestação do Desinatario - Entradas;
                varclsReturnFunc.AddRange(await funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));


                //Verificando se o Documento esta inserido corretamente no arquivo efd;
                varclsReturnFunc.AddRange(await funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLine));


                //Salvando o Documento na tabela de ligação documento/arquivo;
                varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, varDocLine.DocSitua));
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }


            // After an exception, the object holds the checks that completed before it, plus the
            // exception.
            return varclsReturnFunc;
        }


        public string funcGetProposal()
        {
            // Produces "Validando conteúdo do Bloco B020 ...".
            return "Validando conteúdo do Bloco " + funcObjPart() + " ...";
        }


        public bool funcIsMine(string pDocPart)
        {
            // Ordinal, case-sensitive match with "B020"; calling Equals on a null pDocPart throws
            // NullReferenceException.
            return pDocPart.Equals(funcObjPart());
        }


        /// <summary>
        /// Compares the parsed record with the stored document and appends one audit per mismatch,
        /// so several differences produce several entries. Model, number and series are always
        /// compared, but issue date and total only when the stored document has XML data.
        /// </summary>
        private async Task<clsReturn> funcCheckDocValuesAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi001B020DocLine pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // A model mismatch is reported but does not stop the remaining comparisons.
                if (!clsFunction.IsEqual(pDocLine.DocModel, pclsDoc.Model))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-MODEL", pDocLine.DocModel, pclsDoc.Model, pDocLine, pclsDoc, false));
                }


                //Verificando a Numeração do Documento;
                string varFisValue = clsFunction.funcGetValue(pclsDoc.Num, "").PadLeft(9, '0');
                // The stored number is padded to nine digits, as funcGetDocLine pads the record
                // value, so "123" from the database matches "000000123" from the file; PadLeft
                // never shortens longer values, which are compared whole.
                if (!clsFunction.IsEqual(pDocLine.DocNum, varFisValue))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varFisValue, pDocLine, pclsDoc, false));
                }


                //Verificando se Serie do Documento;
                varFisValue = clsFunction.funcGetValue(pclsDoc.Serie, "").PadLeft(3, '0');
                // Series gets the same treatment at three digits, so "1" and "001" compare equal.
                if (!clsFunction.IsEqual(pDocLine.DocSerie, varFisValue))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varFisValue, pDocLine, pclsDoc, false));
                }


                // Without XML data the run stops here, so only model, number and series can raise
                // audits.
                if (clsFunction.IsEmpty(pclsDoc.HasXml))
                {
                    //Sem XML;
                    return varclsReturnFunc;
                }

                //Verificando se Data de Emissão do Documento;
                string varDocValue = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
                // Each side is parsed by its own helper and reformatted to yyyy-MM-dd, so any time
                // part or difference in source format is dropped before the string compare.
                string varFisDoc = clsFunction.funcGetDate(pclsDoc.DtEmi).ToString("yyyy-MM-dd");
                if (!clsFunction.IsEqual(varDocValue, varFisDoc))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varDocValue, varFisDoc, pDocLine, pclsDoc, false));
                }


                //Verificando se Valor Total do Documento;
                if (!clsFunction.IsEqualDouble(pDocLine.DocValue, pclsDoc.Valor))
                {
                    // Totals are compared numerically through IsEqualDouble rather than as text.
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCVAL", pDocLine.DocValue, pclsDoc.Valor, pDocLine, pclsDoc, false));
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }


            return varclsReturnFunc;
        }


        /// <summary>
        /// Documents with Emitida empty return an empty result. Otherwise the first matching
        /// manifest category picks the audit role and the two texts, so a code that matches several
        /// predicates gets the NFe disagreement role.
        /// </summary>
        private async Task<clsReturn> funcCheckDocOutManifestAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi001B020DocLine pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsFunction.IsEmpty(pclsDoc.Emitida))
                {
                    //Documento de Entrada;
                    return varclsReturnFunc;
                }


                string varAudRole = string.Empty;
                string varDocValue = string.Empty;
                string varFisValue = string.Empty;

                if (varclsDFeCodes.IsNFeDisagree(pclsDoc.ManifCode))
                {
                    varAudRole = "DOC-PROPR-NFE-DISAGR";
                    varDocValue = "Operação não realizada";
                    varFisValue = "Regular";
                }
                else if (varclsDFeCodes.IsNFeUnknow(pclsDoc.ManifCode))
                {
                    varAudRole = "DOC-PROPR-NFE-UNKNOW";
                    varDocValue = "Operação desconhecida";
                    varFisValue = "Regular";
                }
                else if (varclsDFeCodes.IsCTeDisagree(pclsDoc.ManifCode))
                {
                    varAudRole = "DOC-PROPR-CTE-DISAGR";
                    varDocValue = "Desacordo do Serviço";
                    varFisValue = "Regular";
                }


                // No category matched, so there is nothing to report.
                if (clsFunction.IsEmpty(varAudRole))
                {
                    return varclsReturnFunc;
                }


                //Pesquisando ajustes efd;
                var varDocFiscLink = await varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart(pclsFisc, pclsDoc.Chave, "C113", "", "");
                // A C113 link found for this document key suppresses the audit.
                if (varDocFiscLink != null)
                {
                    return varclsReturnFunc;
                }


                //Cadastrando a Inconsistencia e Salvando as mudanças;
                varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, varAudRole, varFisValue, varDocValue, pDocLine, pclsDoc, true));
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }


            return varclsReturnFunc;
        }


        /// <summary>
        /// Reads the record by field index from pLine. Series and number are zero-padded to 3 and 9
        /// characters so they line up with the padded stored values compared in
        /// funcCheckDocValuesAsync.
        /// </summary>
        private clsEfdIcmsIpi001B020DocLine funcGetDocLine(string pLine)
        {
            clsEfdIcmsIpi001B020DocLine varclsDocLine = new clsEfdIcmsIpi001B020DocLine()
            {

                //Definindo indicador de operação
                IndOper = clsAuditGeral.funcGetValue(pLine, 2),

                //Definindo indicador do emitente
                IndEmit = clsAuditGeral.funcGetValue(pLine, 3),

                //Definindo codigo do participante
                CodPart = clsAuditGeral.funcGetValue(pLine, 4),

                //Definindo modelo do Documento;
                DocModel = clsAuditGeral.funcGetValue(pLine, 5),

                //Definindo situação do Documento;
                DocSitua = clsAuditGeral.funcGetValue(pLine, 6),

                //Definindo serie do Documento;
                DocSerie = clsAuditGeral.funcGetValue(pLine, 7)
            };

            varclsDocLine.DocSerie = varclsDocLine.DocSerie.PadLeft(3, '0');

            //Definindo numero do Documento;
            varclsDocLine.DocNum = clsAuditGeral.funcGetValue(pLine, 8);
            // For example "123" becomes "000000123"; longer values are kept whole.
            varclsDocLine.DocNum = varclsDocLine.DocNum.PadLeft(9, '0');

            //Definindo chave do Documento;
            varclsDocLine.DocKey = clsAuditGeral.funcGetValue(pLine, 9);

            //Definindo data de emissão do Documento Fiscal;
            varclsDocLine.DocDate = clsAuditGeral.funcGetValue(pLine, 10);

            //Definindo valor do Documento Fiscal;
            varclsDocLine.DocValue = clsAuditGeral.funcGetValue(pLine, 12);

            return varclsDocLine;
        }
    }
}
