using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace data.fiscal.io
{
    /// <summary>
    /// Fila de objetos a enviar à nuvem (tabela objectsync; chave DsObject + DsObjKey).
    /// Datas dos períodos em "yyyy-MM-dd".
    /// </summary>
    public class clsDataObjectSync : clsAbsEngineer
    {
        public clsDataObjectSync() : base() { }
        public clsDataObjectSync(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Os primeiros pLimit objetos da fila (0 = todos), na ordem de entrada.</summary>
        public Task<List<ObjectSync>> funcGetListAsync(int pLimit)
        {
            return funcGetListAsync<ObjectSync>("", null, "dsdate, dsobject, dsobjkey", pLimit);
        }

        /// <summary>Tira os objetos da fila.</summary>
        public Task<int> funcDeleteAsync(List<ObjectSync> pList)
        {
            return funcDeleteByListAsync(pList ?? new List<ObjectSync>());
        }

        /// <summary>Quantos objetos entraram na fila no período.</summary>
        public Task<long> funcGetTotalAsync(string pDateStart, string pDateEndOf)
        {
            return funcGetTotalAsync<ObjectSync>("dsdate >= @DateStart AND dsdate <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = (pDateEndOf ?? "") + "T99" });
        }

        /// <summary>Tira da fila os objetos que entraram no período.</summary>
        public Task<int> funcReleaseAsync(string pDateStart, string pDateEndOf)
        {
            return funcDeleteByWhereAsync<ObjectSync>("dsdate >= @DateStart AND dsdate <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = (pDateEndOf ?? "") + "T99" });
        }
    }

    /// <summary>
    /// Alterações de objetos registradas (tabela objectchange; chave ObcId). Datas em "yyyy-MM-dd".
    /// </summary>
    public class clsDataObjectChange : clsAbsEngineer
    {
        public clsDataObjectChange() : base() { }
        public clsDataObjectChange(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Quantas alterações foram registradas no período.</summary>
        public Task<long> funcGetTotalAsync(string pDateStart, string pDateEndOf)
        {
            return funcGetTotalAsync<ObjectChange>("obcdate >= @DateStart AND obcdate <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = (pDateEndOf ?? "") + "T99" });
        }

        /// <summary>Apaga as alterações registradas no período.</summary>
        public Task<int> funcReleaseAsync(string pDateStart, string pDateEndOf)
        {
            return funcDeleteByWhereAsync<ObjectChange>("obcdate >= @DateStart AND obcdate <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = (pDateEndOf ?? "") + "T99" });
        }

        /// <summary>
        /// As classes de tabela do banco (as entidades com chave) pelo nome, para escolher quais
        /// alterações rastrear.
        /// </summary>
        public SortedDictionary<string, Type> funcGetTypeList()
        {
            SortedDictionary<string, Type> varList = new SortedDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (Type varType in typeof(clsDataObjectChange).Assembly.GetTypes())
            {
                if (!varType.IsClass || varType.IsAbstract || !varType.IsPublic || varType.Namespace != typeof(clsDataObjectChange).Namespace) continue;
                if (varType.Name.StartsWith("cls")) continue;
                if (clsObjectBuffer.funcGet(varType).KeyList.Count == 0) continue;
                varList[varType.Name] = varType;
            }
            return varList;
        }
    }

    /// <summary>
    /// Leitura e gravação de qualquer entidade pela sua chave, para a sincronização com a nuvem:
    /// o objeto-chave (desserializado de ObjectSync.DsObjKey) diz o tipo e a tabela.
    /// </summary>
    public class clsDataGeneric : clsAbsEngineer
    {
        public clsDataGeneric() : base() { }
        public clsDataGeneric(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>A linha da chave como dicionário coluna → valor (sem distinção de maiúsculas), ou null.</summary>
        public async Task<object> funcGetItemAsync(object pObjKey)
        {
            if (pObjKey == null) return null;
            ObjItemBuffer varItem = clsObjectBuffer.funcGet(pObjKey.GetType());
            string varSql = "SELECT * FROM " + varItem.TableName + " WHERE " + clsObjectBuffer.funcGetKeyWhere(varItem);
            List<object> varRows = await funcRunAsync(pObjKey.GetType(), db => db.funcQueryAsync<object>(varSql, pObjKey));
            IDictionary<string, object> varRow = varRows.FirstOrDefault() as IDictionary<string, object>;
            if (varRow == null) return null;
            return new Dictionary<string, object>(varRow, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>O objeto do tipo da chave com os valores do conteúdo (coluna → valor).</summary>
        private static object funcGetObject(object pObjKey, IDictionary<string, object> pContent)
        {
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(pContent ?? new Dictionary<string, object>()), pObjKey.GetType());
        }

        /// <summary>Insere o objeto do tipo da chave com os valores do conteúdo.</summary>
        public Task<int> funcInsertAsync(object pObjKey, IDictionary<string, object> pContent)
        {
            object varObject = funcGetObject(pObjKey, pContent);
            string varSql = clsObjectBuffer.funcGetInsertSql(pObjKey.GetType());
            return funcRunAsync(pObjKey.GetType(), db => db.funcExecuteNonQueryAsync(varSql, varObject));
        }

        /// <summary>Atualiza a linha da chave com os valores do conteúdo.</summary>
        public Task<int> funcUpdateAsync(object pObjKey, IDictionary<string, object> pContent)
        {
            object varObject = funcGetObject(pObjKey, pContent);
            string varSql = clsObjectBuffer.funcGetUpdateSql(pObjKey.GetType());
            return funcRunAsync(pObjKey.GetType(), db => db.funcExecuteNonQueryAsync(varSql, varObject));
        }

        /// <summary>Apaga a linha da chave.</summary>
        public Task<int> funcDeleteAsync(object pObjKey)
        {
            ObjItemBuffer varItem = clsObjectBuffer.funcGet(pObjKey.GetType());
            string varSql = "DELETE FROM " + varItem.TableName + " WHERE " + clsObjectBuffer.funcGetKeyWhere(varItem);
            return funcRunAsync(pObjKey.GetType(), db => db.funcExecuteNonQueryAsync(varSql, pObjKey));
        }

        /// <summary>Marca a linha da chave como sincronizada (coluna Synced = "X").</summary>
        public Task<int> funcSetSyncedAsync(object pObjKey)
        {
            ObjItemBuffer varItem = clsObjectBuffer.funcGet(pObjKey.GetType());
            string varSql = "UPDATE " + varItem.TableName + " SET synced = 'X' WHERE " + clsObjectBuffer.funcGetKeyWhere(varItem);
            return funcRunAsync(pObjKey.GetType(), db => db.funcExecuteNonQueryAsync(varSql, pObjKey));
        }

        /// <summary>
        /// Põe o objeto na fila de envio (ObjectSync) com a ação; a chave vai como JSON só com
        /// as propriedades da chave. Devolve a linha da fila.
        /// </summary>
        public async Task<ObjectSync> funcAddSyncAsync(object pclsObject, enSyncType pSyncType)
        {
            Type varType = pclsObject.GetType();
            ObjItemBuffer varItem = clsObjectBuffer.funcGet(varType);
            Dictionary<string, object> varKey = new Dictionary<string, object>();
            foreach (ObjFieldBuffer varField in varItem.KeyList) varKey[varField.Name] = varField.Property.GetValue(pclsObject);
            ObjectSync varSync = new ObjectSync
            {
                DsObject = varType.Name,
                DsObjKey = JsonConvert.SerializeObject(varKey),
                DsAction = pSyncType.ToString(),
                DsDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
            };
            clsDataObjectSync varclsData = _clsDatabase == null ? new clsDataObjectSync() : new clsDataObjectSync(_clsDatabase);
            return await varclsData.funcSaveAsync(varSync);
        }
    }
}
