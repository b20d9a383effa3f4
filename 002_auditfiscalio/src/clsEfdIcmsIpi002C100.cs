/*
 * Audits one C100 record of an EFD ICMS/IPI file against the fiscal document stored under its key.
 * funcExecuteAsync records the line position, parses the record, and goes on only for models that
 * clsFunction recognises as NFe or NFCe. It runs the base-class existence, duplicate and status
 * checks and stops early for certain situation codes. Otherwise it adds the value,
 * operation/emitter and both manifest checks, then links the document to the file. Each check
 * returns its own clsReturn, merged with AddRange into the one built by the existence check, and
 * exceptions are stored in the result instead of being thrown.
 */
using data.fiscal.io;
using model.audit.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public class clsEfdIcmsIpi002C100 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        //Globais;
        private string _LinePos = string.Empty;

        /// <summary>
        /// The part code drives both funcIsMine, which claims records, and the funcGetProposal
        /// text.
        /// </summary>
        protected override string funcObjPart()
        {
            return "C100";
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
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Set first, because any audit recorded later in the run reads this position
                // through funcLinePos; a later call on the same instance overwrites it.
                _LinePos = pLinePos.ToString();

                clsEfdIcmsIpi002C100DocLine varDocLine = funcGetDocLine(pDocLine);
                bool varProcess = false;
                // Models that are neither NFe nor NFCe return an empty result: no lookup, no audit
                // and no link.
                if (clsFunction.funcIsNFe(varDocLine.DocModel)) { varProcess = true; }
                else if (clsFunction.funcIsNFCe(varDocLine.DocModel)) { varProcess = true; }
                else { varProcess = false; }


                if (!varProcess)
                {
                    return varclsReturnFunc;
                }

                //Verificando se o Documento Existe no database;
                varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
                // The existence check's object becomes the result for the whole run; if it carries
                // no DocHeader, the run ends with only what that check reported.
                Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");
                if (varclsDoc == null)
                {
                    return varclsReturnFunc;
                }


                //Carregando os Itens do Documento;
                List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
                // A missing item list is replaced by an empty one, so funcSimplesIcmsData always
                // receives a list.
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
                if (clsFunction.IsEqual(varDocLine.DocSitua, "04", "05", false))
                {
                    return varclsReturnFunc;
                }


                //Validando dados do Documento;
                varclsReturnFunc.AddRange(await funcCheckDocValuesAsync(pclsFisc, varclsDoc, varclsItemList, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsCheckDocOperEmitAsync(pclsFisc, varclsDoc, varDocLine.IndOper, varDocLine.IndEmit, varDocLine));


                //Verifica Manifestação do Desinatario - Entradas;
                varclsReturnFunc.AddRange(await funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));


                //Verificando se o Documento esta inserido corretamente no arquivo efd;
                varclsReturnFunc.AddRange(await funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLine));


                //Salvando o Documento na tabela de ligação documento/arquivo;
                varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, varDocLine.DocSitua));
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }


            // After an exception, the result holds the checks completed before it, plus the
            // exception.
            return varclsReturnFunc;
        }


        public string funcGetProposal()
        {
            // Produces "Validando conteúdo do Bloco C100 ...".
            return "Validando conteúdo do Bloco " + funcObjPart() + " ...";
        }


        public bool funcIsMine(string pDocPart)
        {
            // Ordinal, case-sensitive match with "C100"; calling Equals on a null pDocPart throws
            // NullReferenceException.
            return pDocPart.Equals(funcObjPart());
        }


        /// <summary>
        /// Compares the parsed record field by field with the stored document and appends one audit
        /// per mismatch, so several differences yield several entries. Model, number and series are
        /// always checked. Everything from the issue date onward is checked only when the stored
        /// document has XML data, and the ICMS checks also draw on the item list through
        /// funcSimplesIcmsData.
        /// </summary>
        private async Task<clsReturn> funcCheckDocValuesAsync(DocFiscal pclsFisc, Document pclsDoc, List<DocItem> pclsItemList, clsEfdIcmsIpi002C100DocLine pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (!clsFunction.IsEqual(pDocLine.DocModel, pclsDoc.Model))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-MODEL", pDocLine.DocModel, pclsDoc.Model, pDocLine, pclsDoc, false));
                }


                //Verificando a Numeração do Documento;
                string varFisValue = clsFunction.funcGetValue(pclsDoc.Num, "").PadLeft(9, '0');
                // The stored number is padded to nine digits like the record value, so "123" from
                // the database matches "000000123" from the file; PadLeft never shortens longer
                // values.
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


                // Without XML data the run stops here, so none of the date, total or tax
                // comparisons below apply.
                if (clsFunction.IsEmpty(pclsDoc.HasXml))
                {
                    //Sem XML;
                    return varclsReturnFunc;
                }

                //Verificando se Data de Emissão do Documento;
                string varDocValue = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
                // Both dates are reformatted to yyyy-MM-dd, each by its own parser, so the string
                // compare ignores any time part and differences in source format.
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


                //Verificando se Modalidade do Frete;
                if (!clsFunction.IsEqual(pDocLine.DocIndFrt, pclsDoc.ModFrete))
                {
                    // Each side is shown as code plus description, for example "1 - " followed by
                    // the looked-up text. In both cases the description is looked up using the
                    // stored document's model.
                    string varDocValue1 = pDocLine.DocIndFrt + " - " + varclsDFeCodes.funcGetNFeModFrete(pclsDoc.Model, pDocLine.DocIndFrt);
                    string varFisValue1 = pclsDoc.ModFrete + " - " + varclsDFeCodes.funcGetNFeModFrete(pclsDoc.Model, pclsDoc.ModFrete);
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-MODFRETE", varDocValue1, varFisValue1, pDocLine, pclsDoc, false));
                }


                //Verificando se o campo Total do Desconto no Documento;
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrDesc, pclsDoc.VlrTotDesc))
                {
                    // Discount, freight, insurance and other totals are each compared numerically
                    // with their own header field, with no fallback, and each mismatch adds its
                    // own audit.
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRDESC", pDocLine.DocVlrDesc, pclsDoc.VlrTotDesc, pDocLine, pclsDoc, false));
                }


                //Verificando se o campo Total de Frete no Documento;
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrFrt, pclsDoc.VlrTotFrete))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRFRET", pDocLine.DocVlrFrt, pclsDoc.VlrTotFrete, pDocLine, pclsDoc, false));
                }

                //Verificando se o campo Total do Seguro no Documento;
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrSeg, pclsDoc.VlrTotSeg))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRSEGR", pDocLine.DocVlrSeg, pclsDoc.VlrTotSeg, pDocLine, pclsDoc, false));
                }


                //Verificando se o campo Total de Outros no Documento;
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrOutr, pclsDoc.VlrTotOutro))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLROTRS", pDocLine.DocVlrOutr, pclsDoc.VlrTotOutro, pDocLine, pclsDoc, false));
                }


                //Verificando se Simples Nacional;
                var varSimplesIcms = funcSimplesIcmsData(pclsDoc, pclsItemList);


                //Verificando se o campo Base ICMS no Documento; 
                varFisValue = !clsFunction.IsEmpty(pclsDoc.BaseICMS) ? pclsDoc.BaseICMS : pclsDoc.BaseICMSOutraUF;
                // The expected base is BaseICMS, or BaseICMSOutraUF when BaseICMS is empty. For a
                // document with IndSimplesNac set whose chosen value IsEmptyDouble reports as
                // empty, the base from funcSimplesIcmsData is used instead. For example, BaseICMS
                // "" and BaseICMSOutraUF "150.00" compares the record against 150.00.
                if ((!clsFunction.IsEmpty(pclsDoc.IndSimplesNac) && clsFunction.IsEmptyDouble(varFisValue)))
                {
                    varFisValue = varSimplesIcms.IcmsBase;
                }
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrBcIcms, varFisValue))
                {
                    // The role depends only on IndSimplesNac, so a document with it set gets the
                    // ICSN role even when its base came from the header fields rather than from
                    // funcSimplesIcmsData.
                    string varAudRole = (clsFunction.IsEmpty(pclsDoc.IndSimplesNac) ? "FISC-ERROR-BASEICMS" : "FISC-ERROR-BASEICSN");
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, varAudRole, pDocLine.DocVlrBcIcms, varFisValue, pDocLine, pclsDoc, false));
                }


                //Verificando se o campo Valor do ICMS no Documento;   
                varFisValue = !clsFunction.IsEmpty(pclsDoc.ValorICMS) ? pclsDoc.ValorICMS : pclsDoc.ValorICMSOutraUF;
                // The ICMS value follows the same fallback order: ValorICMS, then
                // ValorICMSOutraUF, then the Simples value when IndSimplesNac is set and the
                // chosen value is empty.
                if ((!clsFunction.IsEmpty(pclsDoc.IndSimplesNac) && clsFunction.IsEmptyDouble(varFisValue)))
                {
                    varFisValue = varSimplesIcms.IcmsValor;
                }
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrIcms, varFisValue))
                {
                    // The role is chosen the same way as for the base.
                    string varAudRole = (clsFunction.IsEmpty(pclsDoc.IndSimplesNac) ? "FISC-ERROR-VLRICMS" : "FISC-ERROR-VLRICSN");
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, varAudRole, pDocLine.DocVlrIcms, varFisValue, pDocLine, pclsDoc, false));
                }


                //Verificando se o campo Base ST. no Documento;  
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrBcSt, pclsDoc.VlrBCST))
                {
                    // ST base and ST total are compared directly with their header fields, with no
                    // fallback.
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-BASEICST", pDocLine.DocVlrBcSt, pclsDoc.VlrBCST, pDocLine, pclsDoc, false));
                }


                //Verificando se o campo Total.do ST no Documento; 
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrTotSt, pclsDoc.VlrTotST))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRICST", pDocLine.DocVlrTotSt, pclsDoc.VlrTotST, pDocLine, pclsDoc, false));
                }


                //Verificando se o campo Total do IPI no Documento
                varFisValue = (clsFunction.funcConvStrToDouble(pclsDoc.VlrTotIPI, false) + clsFunction.funcConvStrToDouble(pclsDoc.VlrTotIPIDevol, false)).ToString();
                // The expected IPI is the header IPI plus the returned IPI, so 10.5 and 2 give
                // 12.5. double.ToString uses the current culture, so the decimal separator in the
                // audit text follows it.
                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrIPI, varFisValue))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRIPI", pDocLine.DocVlrIPI, varFisValue, pDocLine, pclsDoc, false));
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }


            // Holds every mismatch found before the end, or before an exception.
            return varclsReturnFunc;
        }


        /// <summary>
        /// Documents with Emitida empty return an empty result. Otherwise the first matching
        /// manifest category chooses the role and the two texts, so a code matching several
        /// predicates gets the NFe disagreement role.
        /// </summary>
        private async Task<clsReturn> funcCheckDocOutManifestAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi002C100DocLine pDocLine)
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
        /// Reads fields by index from pLine. Number and series are zero-padded to match the padded
        /// stored values in funcCheckDocValuesAsync. Each assignment is independent, so the order
        /// of the field reads does not matter.
        /// </summary>
        private clsEfdIcmsIpi002C100DocLine funcGetDocLine(string pLine)
        {
            clsEfdIcmsIpi002C100DocLine varclsDocLine = new clsEfdIcmsIpi002C100DocLine();

            //Definindo indicador de operação
            varclsDocLine.IndOper = clsAuditGeral.funcGetValue(pLine, 2);

            //Definindo indicador do emitente
            varclsDocLine.IndEmit = clsAuditGeral.funcGetValue(pLine, 3);

            //Definindo codigo do participante
            varclsDocLine.CodPart = clsAuditGeral.funcGetValue(pLine, 4);

            //Definindo modelo do Documento;
            varclsDocLine.DocModel = clsAuditGeral.funcGetValue(pLine, 5);

            //Definindo situação do Documento;
            varclsDocLine.DocSitua = clsAuditGeral.funcGetValue(pLine, 6);

            //Definindo serie do Documento;
            varclsDocLine.DocSerie = clsAuditGeral.funcGetValue(pLine, 7);
            // For example "1" becomes "001"; longer values are kept whole.
            varclsDocLine.DocSerie = varclsDocLine.DocSerie.PadLeft(3, '0');

            //Definindo numero do Documento;
            varclsDocLine.DocNum = clsAuditGeral.funcGetValue(pLine, 8);
            // For example "123" becomes "000000123".
            varclsDocLine.DocNum = varclsDocLine.DocNum.PadLeft(9, '0');

            //Definindo chave do Documento;
            varclsDocLine.DocKey = clsAuditGeral.funcGetValue(pLine, 9);

            //Definindo data de emissão do Documento Fiscal;
            varclsDocLine.DocDate = clsAuditGeral.funcGetValue(pLine, 10);

            //Definindo valor do Documento Fiscal;
            varclsDocLine.DocValue = clsAuditGeral.funcGetValue(pLine, 12);

            //Definindo valor da mercadoria do Documento Fiscal;
            varclsDocLine.DocVlrMerc = clsAuditGeral.funcGetValue(pLine, 16);

            //Definindo Indicador de Pagamento do Documento Fiscal;
            varclsDocLine.DocIndPag = clsAuditGeral.funcGetValue(pLine, 13);

            //Definindo Modalidade do Frete;
            varclsDocLine.DocIndFrt = clsAuditGeral.funcGetValue(pLine, 17);

            //Definindo Valor para Desconto;
            varclsDocLine.DocVlrDesc = clsAuditGeral.funcGetValue(pLine, 14);

            //Definindo Valor para Frete;
            varclsDocLine.DocVlrFrt = clsAuditGeral.funcGetValue(pLine, 18);

            //Definindo Valor para Seguro;
            varclsDocLine.DocVlrSeg = clsAuditGeral.funcGetValue(pLine, 19);

            //Definindo Valor para Outros;
            varclsDocLine.DocVlrOutr = clsAuditGeral.funcGetValue(pLine, 20);

            //Definindo Valor da Base ICMS;
            varclsDocLine.DocVlrBcIcms = clsAuditGeral.funcGetValue(pLine, 21);

            //Definindo Valor do ICMS;
            varclsDocLine.DocVlrIcms = clsAuditGeral.funcGetValue(pLine, 22);

            //Definindo Valor da Base ST;
            varclsDocLine.DocVlrBcSt = clsAuditGeral.funcGetValue(pLine, 23);

            //Definindo Valor Total do ST;
            varclsDocLine.DocVlrTotSt = clsAuditGeral.funcGetValue(pLine, 24);

            //Definindo Valor do IPI;
            varclsDocLine.DocVlrIPI = clsAuditGeral.funcGetValue(pLine, 25);

            return varclsDocLine;
        }
    }
}
