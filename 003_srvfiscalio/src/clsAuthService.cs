using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsAuthService
    {
        /// <summary>
        /// Parameter store read by funcGetEditListAsync; one instance is kept per service object.
        /// </summary>
        private data.fiscal.io.clsDataParameter varclsDataParameter = new data.fiscal.io.clsDataParameter();

        /// <summary>
        /// Fixed code/description pairs returned for the DOCMODELLIST type; the code becomes the
        /// option value and the description its display name.
        /// </summary>
        private List<Tuple<string, string>> varDocumentList = new List<Tuple<string, string>>
        {
            new Tuple<string, string>("55", "NF-e (Nota Fiscal Eletrônica)"),
            new Tuple<string, string>("57", "CT-e (Conhecimento de Transporte Eletrônico)"),
            new Tuple<string, string>("58", "MDF-e (Manifesto Eletrônico de Documentos Fiscais)"),
            new Tuple<string, string>("59", "CF-e SAT (Cupom Fiscal Eletrônico)"),
            new Tuple<string, string>("65", "NFC-e (Nota Fiscal de Consumidor Eletrônica)"),
            new Tuple<string, string>("67", "CTOs-e (Conhecimento de Transporte Eletrônico para Outros Serviços)"),
            new Tuple<string, string>("95", "NFS-e (Nota Fiscal de Serviços Eletrônica)")
        };

        /// <summary>
        /// pParType is matched with clsFunction.IsEqual against each supported list type, and an
        /// unmatched type leaves the list empty, which the tail turns into a single "*" entry.
        /// pAhaId is used only by EDTLIST. pJoin prefixes each name with its value, and pAddAll
        /// adds the "*" entry even when items exist.
        /// </summary>
        public async Task<List<clsObjectType>> funcGetParamListAsync(string pParType, string pAhaId = null, bool pJoin = false, bool pAddAll = false)
        {
            List<clsObjectType> varObjtList = new List<clsObjectType>();

            if (clsFunction.IsEqual(pParType, "FILIAL"))
            {
                var varStatus = true;

                var varFilialList = await new data.fiscal.io.clsDataFilial().funcGetListAsync(true, varStatus);

                foreach (var varclsFilial in varFilialList)
                {
                    // Each branch is offered by its CNPJ, with the branch name as label.
                    varObjtList.Add(new clsObjectType() { Value = varclsFilial.CNPJ, Name = varclsFilial.Nome });
                }
            }
            else if (clsFunction.IsEqual(pParType, "EVTLIST"))
            {
                // This branch and EDTLIST replace the list object rather than filling it, so they
                // return whatever list their source builds.
                varObjtList = new clsDFeCodes().funcGetManEvtList();
            }
            else if (clsFunction.IsEqual(pParType, "TAGLIST"))
            {
                var varTagList = await new data.fiscal.io.clsDataTag().funcGetListAsync(false);
                foreach (var varitem in varTagList)
                {
                    varObjtList.Add(new clsObjectType() { Value = varitem.Code, Name = varitem.Nome });
                }
            }
            else if (clsFunction.IsEqual(pParType, "PROCESS_STEP_LIST"))
            {
                var varTagList = await funcGetStepProcessListAsync();
                foreach (var varitem in varTagList)
                {
                    // Keys arrive from funcGetStepProcessListAsync in the form stepID-ProcID.
                    varObjtList.Add(new clsObjectType() { Value = varitem.Key, Name = varitem.Value });
                }
            }
            else if (clsFunction.IsEqual(pParType, "USRLIST"))
            {
                var varUserList = await new data.fiscal.io.clsDataConfig().funcGetListAsync();

                foreach (var varclsItem in varUserList)
                {
                    // Several configuration rows can share one email; only the first row's user
                    // name is kept for each email.
                    var varclsExist = varObjtList.Any(r => clsFunction.IsEqual(r.Value, varclsItem.UserEmail));

                    if (varclsExist)
                    {
                        continue;
                    }

                    varObjtList.Add(new clsObjectType() { Value = varclsItem.UserEmail, Name = varclsItem.UserName });
                }
            }
            else if (clsFunction.IsEqual(pParType, "TRACECLASS"))
            {
                var varClassList = new data.fiscal.io.clsDataObjectChange().funcGetTypeList();
                foreach (var varItem in varClassList)
                {
                    var varClassName = varItem.Value.Name;
                    // Here the type's short name is the value and the dictionary key is shown as
                    // the label.
                    varObjtList.Add(new clsObjectType() { Value = varClassName, Name = varItem.Key });
                }
            }
            else if (clsFunction.IsEqual(pParType, "REPORTLIST"))
            {
                var varReportList = funcGetReportList();
                foreach (var varItem in varReportList)
                {
                    varObjtList.Add(new clsObjectType() { Value = varItem.Key, Name = varItem.Value });
                }
            }
            else if (clsFunction.IsEqual(pParType, "DOCMODELLIST"))
            {
                var varDocList = varDocumentList;
                foreach (var varItem in varDocList)
                {
                    varObjtList.Add(new clsObjectType() { Value = varItem.Item1, Name = varItem.Item2 });
                }
            }
            else if (clsFunction.IsEqual(pParType, "EDTLIST"))
            {
                varObjtList = await funcGetEditListAsync(pParType, pAhaId);
            }

            // Runs before the "*" entry is added, so that entry is never joined; Value "12345"
            // with Name "Matriz" becomes Name "12345 (Matriz)".
            if (pJoin)
            {
                foreach (var objList in varObjtList)
                {
                    objList.Name = objList.Value + " (" + objList.Name + ")";
                }
            }

            if (varObjtList.Count <= 0)
            {
                varObjtList.Add(new clsObjectType() { Value = "*", Name = "Todos" });
            }
            else if (pAddAll)
            {
                varObjtList.Add(new clsObjectType() { Value = "*", Name = "Todos" });
            }

            // Runs after joining, so an item with an empty value is dropped even though its joined
            // name is not empty.
            varObjtList.RemoveAll(r => clsFunction.IsEqual(r.Value, ""));

            // Ordering is by display name, so with pJoin the sort effectively follows the value
            // prefix.
            varObjtList = varObjtList.OrderBy(r => r.Name).ToList();

            return varObjtList;
        }

        /// <summary>
        /// The parameter key is the type and id joined by a dash, for example "EDTLIST-42", and the
        /// stored value is read as a JSON array of clsObjectType. A null deserialization result
        /// falls back to an empty list.
        /// </summary>
        public async Task<List<clsObjectType>> funcGetEditListAsync(string pParType, string pAhaId)
        {
            //Le os paginas html que contem edições para limitar acesso ao formulário
            var varParItem = pParType + "-" + pAhaId;
            var varParValue = await varclsDataParameter.funcGetAsync(varParItem, true, true);
            varParValue = clsFunction.funcGetValue(varParValue, "");
            return JsonConvert.DeserializeObject<List<clsObjectType>>(varParValue) ?? new List<clsObjectType>();
        }

        /// <summary>
        /// Splits on '#' and drops empty pieces, so "INSERT#EDIT#" gives two entries: INSERT
        /// labeled Adicionar and EDIT labeled Editar. Each value keeps the code exactly as passed.
        /// </summary>
        public List<clsObjectType> funcGetActionList(string pActList)
        {
            List<clsObjectType> varObjList = new List<clsObjectType>();

            pActList = clsFunction.funcGetValue(pActList, "");

            var arrActList = pActList.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var varItem in arrActList)
            {
                clsObjectType varclsObject = new clsObjectType();
                varclsObject.Value = varItem;
                varclsObject.Name = this.funcGetActionName(varItem);
                varObjList.Add(varclsObject);
            }

            return varObjList;
        }

        /// <summary>
        /// Codes outside the known set are returned unchanged as their own label.
        /// </summary>
        private string funcGetActionName(string pValue)
        {
            string varActName = pValue;

            if (clsFunction.IsEqual(pValue, "INSERT"))
            {
                varActName = "Adicionar";
            }
            else if (clsFunction.IsEqual(pValue, "EDIT"))
            {
                varActName = "Editar";
            }
            else if (clsFunction.IsEqual(pValue, "DELETE"))
            {
                varActName = "Excluir";
            }
            else if (clsFunction.IsEqual(pValue, "VIEW"))
            {
                varActName = "Exibir";
            }
            else if (clsFunction.IsEqual(pValue, "EXECUTE"))
            {
                varActName = "Executar";
            }
            else if (clsFunction.IsEqual(pValue, "ASSIGN"))
            {
                varActName = "Atribuir";
            }
            else if (clsFunction.IsEqual(pValue, "MANAGER"))
            {
                varActName = "Gerenciar";
            }
            else if (clsFunction.IsEqual(pValue, "REWORK"))
            {
                varActName = "Reprocessar";
            }
            else if (clsFunction.IsEqual(pValue, "AUDIT"))
            {
                varActName = "Auditar";
            }
            else if (clsFunction.IsEqual(pValue, "RESET"))
            {
                varActName = "Reiniciar";
            }
            else if (clsFunction.IsEqual(pValue, "ADMIN"))
            {
                varActName = "Administrador";
            }

            return varActName;
        }

        /// <summary>
        /// Scans the entry assembly for classes marked with ReportClassAttribute, creates each one
        /// and reads its TabName and TabText properties through clsObjectBuffer field metadata.
        /// Each report class needs a parameterless constructor for Activator.CreateInstance.
        /// TabName values must be distinct, because Dictionary.Add throws on a repeated key.
        /// Classes lacking either property are skipped.
        /// </summary>
        public Dictionary<string, string> funcGetReportList()
        {
            IEnumerable<Type> varTClass = Assembly.GetEntryAssembly().GetTypes().Where(r => r.IsClass &&
                            r.GetCustomAttribute<data.fiscal.io.ReportClassAttribute>() != null);

            Dictionary<string, string> varDicClass = new Dictionary<string, string>();
            foreach (Type varTItem in varTClass)
            {
                var varObjItem = Activator.CreateInstance(varTItem);
                var varObjIB = data.fiscal.io.clsObjectBuffer.funcGet(varTItem);
                var varObjFB_TabIndex = varObjIB.Fields.FirstOrDefault(r => clsFunction.IsEqual(r.Name, "TabName"));
                if (varObjFB_TabIndex != null)
                {
                    var varObjFB_Text = varObjIB.Fields.FirstOrDefault(r => clsFunction.IsEqual(r.Name, "TabText"));
                    if (varObjFB_Text != null)
                    {
                        // Both properties are cast to string, so a property of another type makes
                        // the cast throw.
                        string key = (string)varObjFB_TabIndex.Property.GetValue(varObjItem);
                        string val = (string)varObjFB_Text.Property.GetValue(varObjItem);
                        varDicClass.Add(key, val);
                    }
                }
            }

            return varDicClass;
        }

        /// <summary>
        /// Pairs each process with its steps by ProcID in a nested loop, so the work grows with
        /// processes times steps. Step 3 of process 10, with names Import and Validate, becomes key
        /// "3-10" with value "Import | Validate". Steps whose ProcID matches no process are left
        /// out, and a repeated step and process pair makes Dictionary.Add throw.
        /// </summary>
        private async Task<Dictionary<string, string>> funcGetStepProcessListAsync()
        {
            Dictionary<string, string> varTypeList = new Dictionary<string, string>();

            var varProcessList = await new data.fiscal.io.clsDataProcesses().funcGetListAsync();

            var varStepList = await new data.fiscal.io.clsDataProcStep().funcGetListAsync();

            foreach (var varclsProc in varProcessList)
            {
                foreach (var varclsStep in varStepList)
                {
                    if (varclsStep.ProcID != varclsProc.ProcID)
                    {
                        continue;
                    }
                    varTypeList.Add(varclsStep.stepID + "-" + varclsStep.ProcID, varclsProc.ProcName + " | " + varclsStep.stepName);
                }
            }

            return varTypeList;
        }

        /// <summary>
        /// Adds pFilial to every FILIAL-MANAGER/INSERT access entry of the current user's groups.
        /// It returns an empty result when the user has no groups or no such entries. Failures are
        /// recorded in the result rather than thrown, and entries updated before a failure stay
        /// updated.
        /// </summary>
        public async Task<clsReturn> funcAddFilialOnProfilesAsync(string pFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            data.fiscal.io.clsDataAuthGroup dbAuthGroup = new data.fiscal.io.clsDataAuthGroup();
            data.fiscal.io.clsDataAuthAccess dbAuthAccess = new data.fiscal.io.clsDataAuthAccess();

            try
            {
                //Le configurações do usuario
                var config = await new data.fiscal.io.clsDataConfig().funcGetItemByKeyAsync("");

                var grpRapList = await dbAuthGroup.funcGetListByEmailAync(config.UserEmail);

                if (grpRapList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                var varList = await dbAuthAccess.funcGetListAsync(grpRapList, "FILIAL-MANAGER", "INSERT", "");

                if (varList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                foreach (var varItem in varList)
                {
                    // An entry holding "*" already covers every branch, so it is left as it is.
                    if (clsFunction.IsEqual(varItem.ahaObjList, "*"))
                    {
                        continue;
                    }

                    // Contains tests the whole list text, so any entry whose text already includes
                    // pFilial is skipped.
                    if (clsFunction.Contains(varItem.ahaObjList, pFilial))
                    {
                        continue;
                    }

                    // Keeps the '#'-terminated list format: "111#" with branch "222" becomes
                    // "111#222#".
                    varItem.ahaObjList = varItem.ahaObjList + pFilial + "#";

                    await dbAuthAccess.funcUpdateAsync(varItem);
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

    }

}
