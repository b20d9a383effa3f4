/*
 * Shared import and audit pipeline for SPED text files. Subclasses supply header parsing through
 * funcLoadDocHeaderAsync and the list of audit rules through funcGetRoles. funcImportAsync reads
 * the first line through funcGetDocFiscal, asks subscribers of EventDocFileFilialSrv for help when
 * no filial came back, and inserts or updates the DocFiscal keyed by DocIdnt. It then stores the
 * file as binary and resets earlier audit data on a re-import. funcAuditAsync later copies the
 * stored file to a temp folder and sends each line to the rule whose funcIsMine accepts its record
 * code. It then totals errors and warnings from the grouped audit rows and marks the document
 * AUDIT. Progress goes out through EventDocFileStatusSrv, and failures are collected in clsReturn
 * instead of being thrown.
 */
using data.fiscal.io;
using srv.fiscal.io;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public abstract class clsAbsDocFile
    {
        /// <summary>
        /// Data-access objects shared by the instance's methods: binary storage of the file, the
        /// fiscal document row and its audit rows.
        /// </summary>
        clsDataDocBinary varclsDataDocBinary = new clsDataDocBinary();
        clsDataDocFiscal varclsDataDocFiscal = new clsDataDocFiscal();
        clsDataDocAudit varclsDataDocAudit = new clsDataDocAudit();
        public clsDataFilial varclsDataFilial = new clsDataFilial();

        protected abstract Task<clsReturn> funcLoadDocHeaderAsync(string pFileLine);
        protected abstract List<intValRole> funcGetRoles();

        public event EventDocFileSrvStatusHandler EventDocFileStatusSrv;

        public event EventDocFileSrvFilialHandler EventDocFileFilialSrv;

        /// <summary>
        /// Builds a Partner from the header line by pipe position, where position 1 is the record
        /// code. It then finds the matching filial, or creates it from that partner, and returns
        /// both as "DocFilial" and "DocPartner".
        /// </summary>
        protected async Task<clsReturn> funcGetFilialDataAsync(string pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Partner varclsPartner = new Partner();
                // Loaded up front, but used only when the filial has to be created below.
                Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);


                // The EFD-Contribuições 0000 line has two more fields before the name (name 8,
                // CNPJ 9, UF 10, no CPF nor IE) than the EFD ICMS/IPI one.
                bool varIsPisCofins = this is clsEfdPisCofinsSrv;

                // Pega o nome do fantasia
                varclsPartner.ID = clsAuditGeral.funcGetValue(pDocLine, varIsPisCofins ? 9 : 7);
                // For the ICMS/IPI layout, an empty CNPJ at position 7 falls back to the CPF at
                // position 8.
                if (clsFunction.IsEmpty(varclsPartner.ID))
                    varclsPartner.ID = clsAuditGeral.funcGetValue(pDocLine, 8);

                varclsPartner.Name = clsAuditGeral.funcGetValue(pDocLine, varIsPisCofins ? 8 : 6);
                // The name read from the line goes through funcGetFilialName together with the ID,
                // and the result also fills NmFant.
                varclsPartner.Name = clsFunction.funcGetFilialName(varclsPartner.ID, varclsPartner.Name);
                varclsPartner.NmFant = varclsPartner.Name;

                varclsPartner.CodUf = clsAuditGeral.funcGetValue(pDocLine, varIsPisCofins ? 10 : 9);
                varclsPartner.IEAtual = varIsPisCofins ? "" : clsAuditGeral.funcGetValue(pDocLine, 10);
                varclsPartner.CodMun = clsAuditGeral.funcGetValue(pDocLine, 11);

                List<Partner> varPartObjctList = new List<Partner>() { varclsPartner };

                // The ID is the lookup key. When nothing is found, the filial is created from the
                // partner list and read again, and if that second read also finds nothing,
                // DocFilial is returned as null.
                FilialView varclsFilialDB = await clsSrvGeral.funcGetFilialAsync(varclsPartner.ID, false);
                if (varclsFilialDB == null)
                {
                    await clsSrvGeral.funcCreateFilialBasedOnPartner(varclsConfig, varPartObjctList);
                    varclsFilialDB = await clsSrvGeral.funcGetFilialAsync(varclsPartner.ID, false);

                }
                varclsReturnFunc.AddValue(new clsValue("DocFilial", varclsFilialDB));
                varclsReturnFunc.AddValue(new clsValue("DocPartner", varclsPartner));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The handler is copied to a local first, so a subscriber that unsubscribes between the
        /// null check and the call cannot cause a null call.
        /// </summary>
        protected virtual void OnEventDocFileSrvStatus(string pRetMessage, clsReturn pReturnFunc)
        {
            EventDocFileSrvEventArgs varArgs = new EventDocFileSrvEventArgs();
            varArgs.RetMessage = pRetMessage;
            varArgs.ReturnFunc = pReturnFunc;

            EventDocFileSrvStatusHandler varEvFunc = EventDocFileStatusSrv;
            if (varEvFunc != null)
                varEvFunc(this, varArgs);
        }

        /// <summary>
        /// Passes the import result to the subscriber and returns the subscriber's clsReturn. With
        /// no subscriber, it returns a fresh clsReturn.
        /// </summary>
        protected virtual async Task<clsReturn> OnEventDocFileSrvFilial(clsReturn pReturnFunc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                EventDocFileSrvEventArgs varArgs = new EventDocFileSrvEventArgs();
                varArgs.ReturnFunc = pReturnFunc;

                EventDocFileSrvFilialHandler varEvFunc = EventDocFileFilialSrv;
                if (varEvFunc == null)
                    return varclsReturnFunc;

                // The awaited handler result replaces the local result, so ActionDone seen by
                // funcImportAsync comes from the subscriber.
                varclsReturnFunc = await varEvFunc(this, varArgs);

            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }


        public async Task<clsReturn> funcImportAsync(string pFileName)
        {

            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                OnEventDocFileSrvStatus("Identificando o tipo do arquivo...", null);

                // Reconhece o arquivo
                varclsReturnFunc = await funcGetDocFiscal(pFileName);
                DocFiscal varDocReader = (DocFiscal)varclsReturnFunc.GetObject("DocFiscal");
                if (varDocReader == null) return varclsReturnFunc;

                // A missing filial is left to the EventDocFileFilialSrv subscriber, and the import
                // goes on only if that result reports ActionDone.
                if ((FilialView)varclsReturnFunc.GetObject("DocFilial") == null)
                {
                    clsReturn varclsRetFilial = await OnEventDocFileSrvFilial(varclsReturnFunc);
                    if (!varclsRetFilial.ActionDone) return varclsReturnFunc;
                }

                varDocReader.DocStat = "NEW";

                bool varIsNew = false;
                // DocIdnt is the natural key, so re-importing a file with the same identity
                // updates the existing row. The update reuses that row's DocId and removes the
                // stored binary before the new copy is written.
                DocFiscal varclsDocFiscal = await varclsDataDocFiscal.funcGetItemByDocIdntAsync(varDocReader.DocIdnt);
                if (varclsDocFiscal == null)
                {
                    varclsDocFiscal = await varclsDataDocFiscal.funcInsertAsync(varDocReader);
                    varIsNew = true;
                }
                else
                {
                    varDocReader.DocId = varclsDocFiscal.DocId;
                    varclsDocFiscal = await varclsDataDocFiscal.funcUpdateAsync(varDocReader);
                    varIsNew = false;
                    await varclsDataDocBinary.funcDeleteAsync(varclsDocFiscal.DocIdnt);
                }

                OnEventDocFileSrvStatus("Salvando arquivo no banco de dados", null);
                // The file is stored under DocIdnt, and funcAuditAsync retrieves it with the same
                // key.
                await varclsDataDocBinary.funcPutAsync(varclsDocFiscal.DocIdnt, pFileName);

                // Only a re-import clears the earlier audit results. Reset errors are added to the
                // result, but the import still returns the stored document.
                if (!varIsNew)
                {
                    OnEventDocFileSrvStatus("Reiniciando status de auditoria", null);
                    clsReturn varclsRetReset = await funcResetAsync(varclsDocFiscal);
                    if (varclsRetReset.HasError)
                        varclsReturnFunc.AddRange(varclsRetReset);
                }

                // Drops the header values such as DocFilial and DocPartner, so the caller gets
                // only the saved DocFiscal, which carries its DocId.
                varclsReturnFunc.ClearValues();
                varclsReturnFunc.AddValue(new clsValue("DocFiscal", varclsDocFiscal));

            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Each rule first clears its own audit data. Any rule error returns before the counters
        /// change, though rules that succeeded have already cleared their data. After that, the
        /// method zeroes the totals, sets the status back to NEW, and deletes document links and
        /// audit rows by DocId.
        /// </summary>
        public async Task<clsReturn> funcResetAsync(DocFiscal pclsDocFiscal)
        {

            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                OnEventDocFileSrvStatus("Carregando regras de auditoria ...", null);
                // The rules are fetched again on every call, from the subclass.
                List<intValRole> varRoleList = funcGetRoles();

                OnEventDocFileSrvStatus("Limpando registros atuais de auditoria ...", null);
                foreach (intValRole r in varRoleList)
                {
                    clsReturn varexecRet = await r.funcResetAudit(pclsDocFiscal);
                    if (varexecRet.HasError)
                        varclsReturnFunc.AddRange(varexecRet);
                }

                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                pclsDocFiscal.TErrors = "0";
                pclsDocFiscal.TWarnin = "0";
                pclsDocFiscal.DocStat = "NEW";
                await varclsDataDocFiscal.funcUpdateAsync(pclsDocFiscal);

                OnEventDocFileSrvStatus("Limpando vinculado a documentos ...", null);
                await new clsDataDocFiscLink().funcDeleteAsyncByDocFisc(pclsDocFiscal.DocId);

                await new clsDataDocAudit().funcDeleteByDocIdAsync(pclsDocFiscal.DocId);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Audits the stored file line by line. With pReset false, earlier audit rows stay in
        /// place, and the totals below, which are grouped over the whole document, include them.
        /// </summary>
        public async Task<clsReturn> funcAuditAsync(DocFiscal pclsDocFiscal, bool pReset = true)
        {

            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varGetFile = new clsFileManager();
            try
            {
                // The temp file name is DocIdnt with special characters cleared plus ".txt",
                // inside the Temp folder.
                string varCaminhoOrg = clsFunction.funcClearSpecialCaracter(pclsDocFiscal.DocIdnt) + ".txt";
                string varFileName = varGetFile.funcGetFolderPath("Temp") + "\\" + varCaminhoOrg;
                varFileName = clsFunction.funcFixFilePath(varFileName);

                OnEventDocFileSrvStatus("Carregando o arquivo fiscal para processamento ...", null);
                // Takes the path returned by funcGetInLocalAsync, which is the file actually read
                // below.
                varFileName = await varclsDataDocBinary.funcGetInLocalAsync(pclsDocFiscal.DocIdnt, varFileName);

                OnEventDocFileSrvStatus("Carregando regras de auditoria ...", null);
                List<intValRole> varRoleList = funcGetRoles();

                if (pReset)
                    varclsReturnFunc = await funcResetAsync(pclsDocFiscal);

                // When pReset is false, the result is still new at this point, so the method goes
                // on.
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                intValRole varclsValidation = null;
                // Counts every line, including blank and skipped ones, so the number passed to a
                // rule matches the line's position in the file.
                long varLineCount = 0;

                using (System.IO.StreamReader varReader = File.OpenText(varFileName))
                {
                    string varLineStr = string.Empty;
                    string varBlockName = string.Empty;
                    while ((varLineStr = varReader.ReadLine()) != null)
                    {
                        varLineCount += 1;

                        // Field 1 is the record code, because each line starts with a pipe.
                        string varFileBlock = clsAuditGeral.funcGetValue(varLineStr, 1);
                        if (string.IsNullOrEmpty(varFileBlock)) continue;

                        // A rule is looked up only when the code changes. For example, the codes
                        // C100, C170, C170 cause lookups for C100 and C170, and the second C170
                        // reuses the cached rule.
                        if (!varBlockName.Equals(varFileBlock))
                        {
                            varclsValidation = varRoleList.FirstOrDefault(r => r.funcIsMine(varFileBlock));
                            if (varclsValidation == null)
                            {
                                // With no rule for the code, the cache is cleared and the line
                                // skipped, so the next line with the same code looks for a rule
                                // again.
                                varBlockName = string.Empty;
                                continue;
                            }

                            OnEventDocFileSrvStatus(varclsValidation.funcGetProposal(), null);
                        }

                        // Rule errors are collected and do not stop the loop.
                        clsReturn varexecRet = await varclsValidation.funcExecuteAsync(pclsDocFiscal, varLineStr, varLineCount);

                        if (varexecRet.HasError)
                            varclsReturnFunc.AddRange(varexecRet);

                        varBlockName = varFileBlock;
                    }
                }

                List<DocAuditGroup> varDocAuditGroupList = await varclsDataDocAudit.funcGetGroupListByDocAsync(pclsDocFiscal);

                long intTotalErr = 0;
                long intTotalWarn = 0;

                foreach (DocAuditGroup grup in varDocAuditGroupList)
                {
                    // Only StaType "E" and "W" are counted, and other types are ignored. For
                    // example, the groups (E,3), (W,2), (E,1) give TErrors "4" and TWarnin "2".
                    if (clsFunction.IsEqual(grup.StaType, "E"))
                        intTotalErr += clsFunction.funcConvStrToLong(grup.StTotal);
                    else if (clsFunction.IsEqual(grup.StaType, "W"))
                        intTotalWarn += clsFunction.funcConvStrToLong(grup.StTotal);
                }

                pclsDocFiscal.TErrors = intTotalErr.ToString();
                pclsDocFiscal.TWarnin = intTotalWarn.ToString();
                // AUDIT is written even when rules reported errors, because those errors were only
                // collected.
                pclsDocFiscal.DocStat = "AUDIT";
                await varclsDataDocFiscal.funcUpdateAsync(pclsDocFiscal);

                varclsReturnFunc.ClearValues();
                varclsReturnFunc.AddValue(new clsValue("DocFiscal", pclsDocFiscal));

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Reads the file on a worker task. Every path through the loop ends in a break, so only
        /// the first line is examined.
        /// </summary>
        public async Task<clsReturn> funcGetDocFiscal(string pFileName)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsReturnFunc = await Task.Run(async () =>
                {
                    clsReturn varclsReturnTask = new clsReturn();
                    try
                    {
                        using (System.IO.StreamReader varReader = File.OpenText(pFileName))
                        {
                            string varLineStr = string.Empty;

                            while ((varLineStr = varReader.ReadLine()) != null)
                            {
                                string varRegistro = clsFunction.funcSubString(varLineStr, 5);
                                // A first line that does not start with "|0000", or an empty file,
                                // returns an empty clsReturn with no DocFiscal, and
                                // funcImportAsync stops on that.
                                if (!varRegistro.StartsWith("|0000")) break;

                                varclsReturnTask = await funcLoadDocHeaderAsync(varLineStr);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        varclsReturnTask.AddException(ex);
                    }
                    return varclsReturnTask;
                });
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Joins DocType, Filial, Target and DocDate, each passed through clsFunction.funcGetValue
        /// with "", using three "|" separators in that fixed order.
        /// </summary>
        protected string funcGetIdentity(DocFiscal pclsObject)
        {
            string varReturn = string.Empty;

            varReturn =
                                           clsFunction.funcGetValue(pclsObject.DocType, "")
                                           + "|" + clsFunction.funcGetValue(pclsObject.Filial, "")
                                           + "|" + clsFunction.funcGetValue(pclsObject.Target, "")
                                           + "|" + clsFunction.funcGetValue(pclsObject.DocDate, "");

            return varReturn;

        }
    }
}
