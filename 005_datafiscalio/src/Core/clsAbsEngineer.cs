using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Base de todas as classes clsData*: ler, listar, contar, inserir, atualizar e apagar
    /// entidades. A entidade T é uma classe simples com propriedades públicas; sua tabela é
    /// typeof(T).Name em minúsculas, suas colunas são as propriedades (menos [NotMapped]) e sua
    /// chave são as propriedades [Key] (ou ID). A tabela é criada da classe quando falta (uma vez
    /// por tabela por processo). Sem banco informado, usa o banco do programa (clsDbaFactory).
    /// </summary>
    public abstract class clsAbsEngineer
    {
        #region MODELS
        /// <summary>Uma tabela do banco.</summary>
        public class clsDbaTableItemModel
        {
            public string TableName { get; set; }
        }

        /// <summary>Linhas e tamanho (MB) de uma tabela, e a categoria em que ela entra.</summary>
        public class clsDbaTableRowSizeModel
        {
            public string TableName { get; set; }
            public long TableRows { get; set; }
            public decimal TableSize { get; set; }
            public clsDbaCategorySizeModel Category { get; set; }

            /// <summary>Cópia rasa (a categoria é a mesma).</summary>
            public clsDbaTableRowSizeModel GetClone()
            {
                return (clsDbaTableRowSizeModel)this.MemberwiseClone();
            }
        }

        /// <summary>Uma categoria de armazenamento com o seu tamanho (MB) e percentual.</summary>
        public class clsDbaCategorySizeModel
        {
            public enStorageType CatIdent { get; set; }
            public string Category { get; set; }
            public string CateDesc { get; set; }
            public bool CatLock { get; set; }
            public decimal CateSize { get; set; }
            public decimal CatePerc { get; set; }
        }
        #endregion

        #region DECLARATION
        /// <summary>O banco informado no construtor (null = o banco do programa, aberto a cada operação).</summary>
        protected intDatabase _clsDatabase;
        /// <summary>O objeto como estava no banco antes da alteração (funcSetBuffer).</summary>
        protected object _Buffer;
        #endregion

        /// <summary>Usa o banco do programa (clsDbaFactory.funcGetClassAsync()).</summary>
        protected clsAbsEngineer()
        {
        }

        /// <summary>Usa o banco informado.</summary>
        protected clsAbsEngineer(intDatabase pclsDatabase)
        {
            _clsDatabase = pclsDatabase;
        }

        #region DATABASE
        /// <summary>
        /// Executa a ação no banco da classe; com pType, cria antes a tabela da entidade se ela
        /// falta. O banco do programa é fechado ao fim; o banco informado fica como está.
        /// </summary>
        protected async Task<TResult> funcRunAsync<TResult>(Type pType, Func<intDatabase, Task<TResult>> pAction)
        {
            intDatabase varclsDatabase = _clsDatabase ?? await new clsDbaFactory().funcGetClassAsync();
            try
            {
                clsAbsDatabase varclsAbsDatabase = varclsDatabase as clsAbsDatabase;
                if (pType != null && varclsAbsDatabase != null)
                {
                    await varclsAbsDatabase.funcCheckTableAsync(pType);
                }
                return await pAction(varclsDatabase);
            }
            finally
            {
                if (_clsDatabase == null) varclsDatabase.Dispose();
            }
        }

        /// <summary>O nome da tabela da entidade T.</summary>
        protected string funcGetTableName<T>()
        {
            return clsObjectBuffer.funcGet<T>().TableName;
        }

        /// <summary>Executa um comando (com parâmetros "@nome") e devolve as linhas afetadas.</summary>
        protected Task<int> funcExecuteSqlAsync(string pSql, object pParams = null)
        {
            return funcRunAsync<int>(null, db => db.funcExecuteNonQueryAsync(pSql, pParams));
        }

        /// <summary>Executa um comando sobre a tabela de T (criada se falta).</summary>
        protected Task<int> funcExecuteSqlAsync<T>(string pSql, object pParams = null)
        {
            return funcRunAsync<int>(typeof(T), db => db.funcExecuteNonQueryAsync(pSql, pParams));
        }

        /// <summary>Primeira coluna da primeira linha da consulta sobre a tabela de T.</summary>
        protected Task<object> funcEscalarAsync<T>(string pSql, object pParams = null)
        {
            return funcRunAsync<object>(typeof(T), db => db.funcEscalarAsync(pSql, pParams));
        }
        #endregion

        #region READ
        /// <summary>
        /// A primeira entidade que atende ao filtro (SQL depois de WHERE, valores em pParams),
        /// ou null.
        /// </summary>
        public async Task<T> funcGetItemAsync<T>(string pWhere = "", object pParams = null, string pOrderBy = "")
        {
            List<T> varList = await funcGetListAsync<T>(pWhere, pParams, pOrderBy, 1);
            return varList.FirstOrDefault();
        }

        /// <summary>A entidade com a mesma chave do objeto, ou null.</summary>
        public Task<T> funcGetItemByKeyAsync<T>(T pclsObject)
        {
            ObjItemBuffer varItem = clsObjectBuffer.funcGet<T>();
            return funcGetItemAsync<T>(clsObjectBuffer.funcGetKeyWhere(varItem), pclsObject);
        }

        /// <summary>
        /// As entidades que atendem ao filtro, na ordem dada (padrão: a chave), até pLimit
        /// linhas a partir de pStart (0 = todas).
        /// </summary>
        public Task<List<T>> funcGetListAsync<T>(string pWhere = "", object pParams = null, string pOrderBy = "", int pLimit = 0, long pStart = 0)
        {
            ObjItemBuffer varItem = clsObjectBuffer.funcGet<T>();
            string varOrderBy = clsFunction.IsEmpty(pOrderBy) ? clsObjectBuffer.funcGetOrderBySql(typeof(T), false) : pOrderBy;
            return funcRunAsync(typeof(T), db =>
            {
                string varSql;
                if (pLimit > 0)
                {
                    varSql = db.funcGetSqlPage<T>(pWhere, varOrderBy, pLimit, pStart, typeof(T), varItem.TableName, "*");
                }
                else
                {
                    varSql = "SELECT * FROM " + varItem.TableName
                        + (clsFunction.IsEmpty(pWhere) ? "" : " WHERE " + pWhere)
                        + (clsFunction.IsEmpty(varOrderBy) ? "" : " ORDER BY " + varOrderBy);
                }
                return db.funcQueryAsync<T>(varSql, pParams);
            });
        }

        /// <summary>As entidades T lidas por um SQL completo (com parâmetros "@nome").</summary>
        public Task<List<T>> funcGetListByFullSqlAsync<T>(string pSql, object pParams = null)
        {
            return funcRunAsync(typeof(T), db => db.funcQueryAsync<T>(pSql, pParams));
        }

        /// <summary>Quantas entidades T atendem ao filtro.</summary>
        public async Task<long> funcGetTotalAsync<T>(string pWhere = "", object pParams = null)
        {
            string varSql = "SELECT COUNT(*) FROM " + funcGetTableName<T>() + (clsFunction.IsEmpty(pWhere) ? "" : " WHERE " + pWhere);
            object varValue = await funcEscalarAsync<T>(varSql, pParams);
            return varValue == null ? 0 : Convert.ToInt64(varValue, CultureInfo.InvariantCulture);
        }
        #endregion

        #region WRITE
        /// <summary>
        /// Insere a entidade. Uma chave identidade ([DatabaseGenerated(Identity)]) é preenchida
        /// pelo banco e escrita de volta no objeto. Se a chave já está gravada, a linha é
        /// atualizada (quem chama insere sem procurar antes). Outros erros são lançados.
        /// </summary>
        public Task<T> funcInsertAsync<T>(T pclsObject)
        {
            ObjItemBuffer varItem = clsObjectBuffer.funcGet<T>();
            string varSql = clsObjectBuffer.funcGetInsertSql(typeof(T));
            ObjFieldBuffer varIdentity = varItem.FieldList.FirstOrDefault(r => r.IsIdentity);
            return funcRunAsync(typeof(T), async db =>
            {
                clsAbsDatabase varclsAbsDatabase = db as clsAbsDatabase;
                if (varIdentity != null && varclsAbsDatabase != null)
                {
                    long varId = await varclsAbsDatabase.funcInsertIdentityAsync(varSql, varIdentity.Name.ToLower(), pclsObject);
                    varIdentity.Property.SetValue(pclsObject, clsAbsDatabase.funcConvertValue(varId, varIdentity.Property.PropertyType));
                }
                else
                {
                    try
                    {
                        await db.funcExecuteNonQueryAsync(varSql, pclsObject);
                    }
                    catch (Exception ex) when (varItem.KeyList.Count > 0 && clsFunction.funcIsDuplicKey(ex.Message))
                    {
                        string varSqlUpdate = clsObjectBuffer.funcGetUpdateSql(varItem, varItem.FieldList.Where(r => !r.IsKey).ToList());
                        if (!clsFunction.IsEmpty(varSqlUpdate)) await db.funcExecuteNonQueryAsync(varSqlUpdate, pclsObject);
                    }
                }
                return pclsObject;
            });
        }

        /// <summary>
        /// Atualiza a entidade pela chave. Se funcSetBuffer deu o mesmo registro como estava no
        /// banco, só os campos alterados são gravados (nenhum alterado: nada é gravado).
        /// </summary>
        public Task<T> funcUpdateAsync<T>(T pclsObject)
        {
            ObjItemBuffer varItem = clsObjectBuffer.funcGet<T>();
            List<ObjFieldBuffer> varFields = varItem.FieldList.Where(r => !r.IsKey).ToList();
            if (_Buffer is T && funcIsSameKey(varItem, _Buffer, pclsObject))
            {
                varFields = varFields.Where(r => !funcIsEqualValue(r.Property.GetValue(_Buffer), r.Property.GetValue(pclsObject))).ToList();
                if (varFields.Count == 0) return Task.FromResult(pclsObject);
            }
            string varSql = clsObjectBuffer.funcGetUpdateSql(varItem, varFields);
            if (clsFunction.IsEmpty(varSql)) return Task.FromResult(pclsObject);
            return funcRunAsync(typeof(T), async db =>
            {
                await db.funcExecuteNonQueryAsync(varSql, pclsObject);
                return pclsObject;
            });
        }

        /// <summary>Insere, ou atualiza se a chave já existe.</summary>
        public async Task<T> funcSaveAsync<T>(T pclsObject)
        {
            T varStored = await funcGetItemByKeyAsync(pclsObject);
            if (varStored == null) return await funcInsertAsync(pclsObject);
            return await funcUpdateAsync(pclsObject);
        }

        /// <summary>Apaga a entidade pela chave; true se alguma linha foi apagada.</summary>
        public Task<bool> funcDeleteAsync<T>(T pclsObject)
        {
            ObjItemBuffer varItem = clsObjectBuffer.funcGet<T>();
            if (varItem.KeyList.Count == 0) throw new InvalidOperationException("A entidade " + typeof(T).Name + " não tem chave.");
            string varSql = "DELETE FROM " + varItem.TableName + " WHERE " + clsObjectBuffer.funcGetKeyWhere(varItem);
            return funcRunAsync(typeof(T), async db => await db.funcExecuteNonQueryAsync(varSql, pclsObject) > 0);
        }

        /// <summary>Apaga as entidades T que atendem ao filtro; devolve as linhas apagadas.</summary>
        public Task<int> funcDeleteByWhereAsync<T>(string pWhere, object pParams = null)
        {
            string varSql = "DELETE FROM " + funcGetTableName<T>() + (clsFunction.IsEmpty(pWhere) ? "" : " WHERE " + pWhere);
            return funcExecuteSqlAsync<T>(varSql, pParams);
        }

        /// <summary>Insere cada item da lista.</summary>
        public async Task<int> funcInsertByListAsync<T>(IEnumerable<T> pList)
        {
            int varTotal = 0;
            foreach (T varItem in pList ?? Enumerable.Empty<T>()) { await funcInsertAsync(varItem); varTotal++; }
            return varTotal;
        }

        /// <summary>Atualiza cada item da lista.</summary>
        public async Task<int> funcUpdateByListAsync<T>(IEnumerable<T> pList)
        {
            int varTotal = 0;
            foreach (T varItem in pList ?? Enumerable.Empty<T>()) { await funcUpdateAsync(varItem); varTotal++; }
            return varTotal;
        }

        /// <summary>Atualiza cada item da lista.</summary>
        public Task<int> funcUpdateRangeAsync<T>(IEnumerable<T> pList)
        {
            return funcUpdateByListAsync(pList);
        }

        /// <summary>Apaga cada item da lista.</summary>
        public async Task<int> funcDeleteByListAsync<T>(IEnumerable<T> pList)
        {
            int varTotal = 0;
            foreach (T varItem in pList ?? Enumerable.Empty<T>()) { if (await funcDeleteAsync(varItem)) varTotal++; }
            return varTotal;
        }
        #endregion

        #region OBJECTS
        /// <summary>
        /// Guarda o registro como estava no banco antes da alteração; o próximo funcUpdateAsync
        /// do mesmo registro grava só os campos que mudaram.
        /// </summary>
        public void funcSetBuffer(object pclsObject)
        {
            _Buffer = pclsObject;
        }

        /// <summary>Os dois objetos têm os mesmos valores em todas as colunas (texto nulo = vazio).</summary>
        public bool funcIsEqual<T>(T pObject1, T pObject2)
        {
            return funcIsEqual(typeof(T), pObject1, pObject2);
        }

        /// <summary>Os dois objetos têm os mesmos valores nas propriedades públicas do tipo dado.</summary>
        public bool funcIsEqual(Type pType, object pObject1, object pObject2)
        {
            if (pObject1 == null || pObject2 == null) return pObject1 == null && pObject2 == null;
            foreach (PropertyInfo varProp in pType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!varProp.CanRead || varProp.GetIndexParameters().Length > 0) continue;
                if (!clsObjectBuffer.funcIsColumnType(varProp.PropertyType)) continue;
                if (!funcIsEqualValue(varProp.GetValue(pObject1), varProp.GetValue(pObject2))) return false;
            }
            return true;
        }

        private static bool funcIsEqualValue(object pValue1, object pValue2)
        {
            if ((pValue1 == null || pValue1 is string) && (pValue2 == null || pValue2 is string))
            {
                return string.Equals((string)pValue1 ?? "", (string)pValue2 ?? "", StringComparison.Ordinal);
            }
            if (pValue1 is byte[] && pValue2 is byte[]) return ((byte[])pValue1).SequenceEqual((byte[])pValue2);
            return Equals(pValue1, pValue2);
        }

        private static bool funcIsSameKey(ObjItemBuffer pItem, object pObject1, object pObject2)
        {
            List<ObjFieldBuffer> varKeyList = pItem.KeyList;
            return varKeyList.Count > 0 && varKeyList.All(r => funcIsEqualValue(r.Property.GetValue(pObject1), r.Property.GetValue(pObject2)));
        }

        /// <summary>
        /// Novo TDest com os valores das propriedades de mesmo nome (sem distinção de
        /// maiúsculas) de pSource, convertidos para o tipo de destino.
        /// </summary>
        public TDest funcCopy<TSource, TDest>(TSource pSource)
        {
            if (pSource == null) return default(TDest);
            TDest varDest = Activator.CreateInstance<TDest>();
            Dictionary<string, PropertyInfo> varDestList = typeof(TDest).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(r => r.CanWrite && r.GetIndexParameters().Length == 0)
                .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo varProp in typeof(TSource).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!varProp.CanRead || varProp.GetIndexParameters().Length > 0) continue;
                PropertyInfo varDestProp;
                if (!varDestList.TryGetValue(varProp.Name, out varDestProp)) continue;
                object varValue = varProp.GetValue(pSource);
                if (varValue != null && !varDestProp.PropertyType.IsInstanceOfType(varValue))
                {
                    if (!clsObjectBuffer.funcIsColumnType(varDestProp.PropertyType)) continue;
                    try { varValue = clsAbsDatabase.funcConvertValue(varValue, varDestProp.PropertyType); }
                    catch (Exception) { continue; }
                }
                varDestProp.SetValue(varDest, varValue);
            }
            return varDest;
        }

        /// <summary>Troca por vazio as propriedades de texto nulas do objeto (o mesmo objeto volta).</summary>
        public T funcSetNullAsEmpty<T>(T pclsObject)
        {
            if (pclsObject == null) return pclsObject;
            foreach (PropertyInfo varProp in pclsObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (varProp.PropertyType != typeof(string) || !varProp.CanRead || !varProp.CanWrite || varProp.GetIndexParameters().Length > 0) continue;
                if (varProp.GetValue(pclsObject) == null) varProp.SetValue(pclsObject, string.Empty);
            }
            return pclsObject;
        }
        #endregion
    }
}
