using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Base dos provedores de banco de dados (ADO.NET): conexão, consultas com parâmetros
    /// "@nome", mapeamento das linhas para objetos e o SQL de tabela das entidades.
    /// Cada provedor dá a conexão e o que é do seu dialeto.
    /// </summary>
    public abstract class clsAbsDatabase : intDatabase
    {
        #region DECLARATION
        protected string _DbaType;
        protected string _ConnectionString;
        protected string _DbaGuid;
        protected DbConnection _Connection;

        // Tabelas de entidades já criadas (ou já vistas) neste processo, por banco.
        private static ConcurrentDictionary<string, bool> _TableChecked = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Propriedades de cada tipo por nome, sem distinção de maiúsculas.
        private static ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> _PropertyList = new ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>>();
        private static readonly Regex _ParamRegex = new Regex(@"(?<![@\w])@(\w+)", RegexOptions.Compiled);
        // A tabela do INSERT (também INSERT OR IGNORE / INSERT IGNORE).
        private static readonly Regex _InsertRegex = new Regex(@"^\s*INSERT\s+(?:OR\s+IGNORE\s+|IGNORE\s+)?INTO\s+(\w+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>Formato das datas gravadas em colunas de texto.</summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        #endregion

        protected clsAbsDatabase(string pDbaType, string pConnectionString, string pDbaGuid)
        {
            _DbaType = pDbaType;
            _ConnectionString = pConnectionString;
            _DbaGuid = pDbaGuid;
        }

        #region PROVIDER
        /// <summary>Nova conexão (fechada) do provedor.</summary>
        protected abstract DbConnection funcCreateConnection();

        /// <summary>Tipo da coluna no banco para o campo da entidade.</summary>
        protected abstract string funcGetColumnType(ObjFieldBuffer pField);

        /// <summary>O CREATE TABLE da entidade, só se a tabela não existe.</summary>
        protected virtual string funcGetCreateTableSql(ObjItemBuffer pItem)
        {
            return "CREATE TABLE IF NOT EXISTS " + pItem.TableName + " (" + funcGetColumnListSql(pItem) + ")";
        }

        /// <summary>As colunas e a chave primária do CREATE TABLE.</summary>
        protected virtual string funcGetColumnListSql(ObjItemBuffer pItem)
        {
            List<string> varList = pItem.FieldList.Select(r => r.Name.ToLower() + " " + funcGetColumnType(r)
                + (r.IsKey && !r.IsIdentity ? " NOT NULL" : "")).ToList();
            List<ObjFieldBuffer> varKeyList = pItem.KeyList;
            if (varKeyList.Count > 0 && !varKeyList.Any(r => r.IsIdentity && funcIdentityIsPrimaryKey()))
            {
                varList.Add("PRIMARY KEY (" + string.Join(", ", varKeyList.Select(r => r.Name.ToLower())) + ")");
            }
            return string.Join(", ", varList);
        }

        /// <summary>O tipo da coluna identidade já traz o PRIMARY KEY (SQLite).</summary>
        protected virtual bool funcIdentityIsPrimaryKey() { return false; }

        /// <summary>O SQL que insere e devolve o valor gerado da coluna identidade.</summary>
        protected abstract string funcGetInsertIdentitySql(string pInsertSql, string pIdentityColumn);

        /// <summary>A cláusula de paginação do dialeto, depois do ORDER BY.</summary>
        protected virtual string funcGetPageClause(int pPageSize, long pStart, bool pHasOrderBy)
        {
            return "LIMIT " + pPageSize + " OFFSET " + pStart + " ";
        }
        #endregion

        #region CONNECTION
        /// <summary>Abre a conexão, se ainda não está aberta.</summary>
        public async Task<clsReturn> funcOpenAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                await funcGetOpenConnectionAsync();
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>Fecha a conexão.</summary>
        public Task<clsReturn> funcCloseAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (_Connection != null)
                {
                    _Connection.Close();
                    _Connection.Dispose();
                    _Connection = null;
                }
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return Task.FromResult(varclsReturnFunc);
        }

        public void Dispose()
        {
            funcCloseAsync().Wait();
        }

        /// <summary>A conexão aberta (abre na primeira vez; erros são lançados).</summary>
        protected async Task<DbConnection> funcGetOpenConnectionAsync()
        {
            if (_Connection == null)
            {
                _Connection = funcCreateConnection();
            }
            if (_Connection.State != ConnectionState.Open)
            {
                await _Connection.OpenAsync();
            }
            return _Connection;
        }
        #endregion

        #region COMMANDS
        /// <summary>Comando com o SQL e os parâmetros "@nome" que nele aparecem.</summary>
        protected async Task<DbCommand> funcGetCommandAsync(string pSql, object pParams, DbTransaction pTransaction = null)
        {
            DbConnection varConnection = await funcGetOpenConnectionAsync();
            DbCommand varCommand = varConnection.CreateCommand();
            varCommand.CommandText = pSql;
            varCommand.Transaction = pTransaction;
            funcSetParameters(varCommand, pParams);
            return varCommand;
        }

        /// <summary>
        /// Cria um parâmetro para cada "@nome" do SQL, com o valor da propriedade (ou chave de
        /// dicionário) de mesmo nome, sem distinção de maiúsculas.
        /// </summary>
        protected void funcSetParameters(DbCommand pCommand, object pParams)
        {
            pCommand.Parameters.Clear();
            if (pParams == null) return;
            IDictionary<string, object> varDic = funcGetParamDictionary(pParams);
            HashSet<string> varDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match varMatch in _ParamRegex.Matches(pCommand.CommandText))
            {
                string varName = varMatch.Groups[1].Value;
                if (!varDone.Add(varName)) continue;
                object varValue;
                if (!varDic.TryGetValue(varName, out varValue)) continue;
                DbParameter varParam = pCommand.CreateParameter();
                varParam.ParameterName = "@" + varName;
                funcSetParamValue(varParam, varValue);
                pCommand.Parameters.Add(varParam);
            }
        }

        /// <summary>O valor gravado: datas como texto, lógicos como 1/0, enum como número, stream como bytes.</summary>
        protected virtual void funcSetParamValue(DbParameter pParam, object pValue)
        {
            if (pValue == null)
            {
                pParam.Value = DBNull.Value;
                return;
            }
            if (pValue is DateTime) pValue = ((DateTime)pValue).ToString(DateFormat, CultureInfo.InvariantCulture);
            else if (pValue is bool) pValue = ((bool)pValue) ? 1 : 0;
            else if (pValue is Enum) pValue = Convert.ToInt32(pValue);
            else if (pValue is Guid) pValue = pValue.ToString();
            else if (pValue is Stream) pValue = funcGetBytes((Stream)pValue);
            if (pValue is byte[]) pParam.DbType = DbType.Binary;
            pParam.Value = pValue;
        }

        private static byte[] funcGetBytes(Stream pStream)
        {
            if (pStream.CanSeek) pStream.Position = 0;
            using (MemoryStream varMemory = new MemoryStream())
            {
                pStream.CopyTo(varMemory);
                return varMemory.ToArray();
            }
        }

        private static IDictionary<string, object> funcGetParamDictionary(object pParams)
        {
            Dictionary<string, object> varDic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            IDictionary<string, object> varSource = pParams as IDictionary<string, object>;
            if (varSource != null)
            {
                foreach (KeyValuePair<string, object> varItem in varSource) varDic[varItem.Key] = varItem.Value;
                return varDic;
            }
            foreach (PropertyInfo varProp in funcGetPropertyList(pParams.GetType()).Values)
            {
                varDic[varProp.Name] = varProp.GetValue(pParams);
            }
            return varDic;
        }

        private static Dictionary<string, PropertyInfo> funcGetPropertyList(Type pType)
        {
            return _PropertyList.GetOrAdd(pType, t =>
            {
                Dictionary<string, PropertyInfo> varList = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyInfo varProp in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (varProp.GetIndexParameters().Length > 0 || !varProp.CanRead) continue;
                    if (!varList.ContainsKey(varProp.Name)) varList.Add(varProp.Name, varProp);
                }
                return varList;
            });
        }

        /// <summary>Executa a consulta e mapeia cada linha em T.</summary>
        public async Task<List<T>> funcQueryAsync<T>(string pSql, object pParams = null)
        {
            List<T> varList = new List<T>();
            using (DbCommand varCommand = await funcGetCommandAsync(pSql, pParams))
            using (DbDataReader varReader = await varCommand.ExecuteReaderAsync())
            {
                while (await varReader.ReadAsync())
                {
                    varList.Add(funcGetRowObject<T>(varReader));
                }
            }
            return varList;
        }

        /// <summary>Uma linha como T: tipo simples = primeira coluna; object = dicionário; classe = propriedades por nome de coluna.</summary>
        private static T funcGetRowObject<T>(DbDataReader pReader)
        {
            Type varType = typeof(T);
            if (varType == typeof(object))
            {
                IDictionary<string, object> varRow = new ExpandoObject();
                for (int i = 0; i < pReader.FieldCount; i++)
                {
                    object varValue = pReader.IsDBNull(i) ? null : pReader.GetValue(i);
                    varRow[pReader.GetName(i)] = varValue;
                }
                return (T)(object)varRow;
            }
            if (clsObjectBuffer.funcIsColumnType(varType))
            {
                return (T)funcConvertValue(pReader.IsDBNull(0) ? null : pReader.GetValue(0), varType);
            }
            T varObject = Activator.CreateInstance<T>();
            Dictionary<string, PropertyInfo> varProps = funcGetPropertyList(varType);
            for (int i = 0; i < pReader.FieldCount; i++)
            {
                PropertyInfo varProp;
                if (!varProps.TryGetValue(pReader.GetName(i), out varProp) || !varProp.CanWrite) continue;
                object varValue = pReader.IsDBNull(i) ? null : pReader.GetValue(i);
                varProp.SetValue(varObject, funcConvertValue(varValue, varProp.PropertyType));
            }
            return varObject;
        }

        /// <summary>Converte o valor lido do banco para o tipo da propriedade.</summary>
        public static object funcConvertValue(object pValue, Type pType)
        {
            Type varType = Nullable.GetUnderlyingType(pType) ?? pType;
            if (pValue == null || pValue is DBNull)
            {
                return pType.IsValueType && Nullable.GetUnderlyingType(pType) == null ? Activator.CreateInstance(pType) : null;
            }
            if (varType.IsInstanceOfType(pValue)) return pValue;
            if (varType == typeof(string))
            {
                if (pValue is DateTime) return ((DateTime)pValue).ToString(DateFormat, CultureInfo.InvariantCulture);
                if (pValue is byte[]) return Convert.ToBase64String((byte[])pValue);
                return Convert.ToString(pValue, CultureInfo.InvariantCulture);
            }
            if (varType == typeof(byte[]))
            {
                if (pValue is string) return Convert.FromBase64String((string)pValue);
                return pValue;
            }
            if (varType == typeof(bool))
            {
                string varText = Convert.ToString(pValue, CultureInfo.InvariantCulture).Trim();
                if (varText == "1" || string.Equals(varText, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(varText, "S", StringComparison.OrdinalIgnoreCase)) return true;
                if (varText == "0" || varText == "" || string.Equals(varText, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(varText, "N", StringComparison.OrdinalIgnoreCase)) return false;
                return Convert.ToDouble(varText, CultureInfo.InvariantCulture) != 0;
            }
            if (varType == typeof(DateTime))
            {
                if (pValue is string) return DateTime.Parse((string)pValue, CultureInfo.InvariantCulture);
                return Convert.ToDateTime(pValue, CultureInfo.InvariantCulture);
            }
            if (varType == typeof(Guid)) return Guid.Parse(Convert.ToString(pValue, CultureInfo.InvariantCulture));
            if (varType.IsEnum)
            {
                if (pValue is string) return Enum.Parse(varType, (string)pValue, true);
                return Enum.ToObject(varType, Convert.ToInt64(pValue, CultureInfo.InvariantCulture));
            }
            if (pValue is string && ((string)pValue).Trim() == "") return Activator.CreateInstance(varType);
            return Convert.ChangeType(pValue, varType, CultureInfo.InvariantCulture);
        }

        /// <summary>Executa um comando e devolve as linhas afetadas.</summary>
        public async Task<int> funcExecuteNonQueryAsync(string pSql, object pParams = null)
        {
            using (DbCommand varCommand = await funcGetCommandAsync(pSql, pParams))
            {
                return await varCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>Executa a consulta e devolve a primeira coluna da primeira linha (null se não há).</summary>
        public async Task<object> funcEscalarAsync(string pSql, object pParams = null)
        {
            using (DbCommand varCommand = await funcGetCommandAsync(pSql, pParams))
            {
                object varValue = await varCommand.ExecuteScalarAsync();
                return varValue is DBNull ? null : varValue;
            }
        }

        /// <summary>
        /// Executa o comando uma vez para cada item da lista (um objeto só, se não é lista),
        /// numa transação: um erro desfaz a lista toda. Devolve o total de linhas afetadas.
        /// </summary>
        public async Task<int> funcExecuteAsync(string pSql, IEnumerable pItemList)
        {
            List<object> varItems = pItemList == null ? new List<object> { null }
                : (pItemList is string || pItemList is IDictionary<string, object>) ? new List<object> { pItemList }
                : pItemList.Cast<object>().ToList();
            int varTotal = 0;
            Match varInsert = _InsertRegex.Match(pSql ?? "");
            if (varInsert.Success) await funcCheckTableAsync(clsDataGeral.funcGetType(varInsert.Groups[1].Value));
            DbConnection varConnection = await funcGetOpenConnectionAsync();
            using (DbTransaction varTransaction = varConnection.BeginTransaction())
            {
                try
                {
                    using (DbCommand varCommand = await funcGetCommandAsync(pSql, null, varTransaction))
                    {
                        foreach (object varItem in varItems)
                        {
                            funcSetParameters(varCommand, varItem);
                            varTotal += await varCommand.ExecuteNonQueryAsync();
                        }
                    }
                    varTransaction.Commit();
                }
                catch
                {
                    try { varTransaction.Rollback(); } catch { }
                    throw;
                }
            }
            return varTotal;
        }

        /// <summary>Insere e devolve o valor da coluna identidade gerado pelo banco.</summary>
        public async Task<long> funcInsertIdentityAsync(string pInsertSql, string pIdentityColumn, object pParams)
        {
            object varValue = await funcEscalarAsync(funcGetInsertIdentitySql(pInsertSql, pIdentityColumn), pParams);
            return Convert.ToInt64(varValue, CultureInfo.InvariantCulture);
        }
        #endregion

        #region PAGE
        /// <summary>
        /// "SELECT campos FROM tabela WHERE filtro ORDER BY ordem" e a paginação do dialeto, com
        /// um espaço de cada lado da tabela e dos campos (os conectores trocam " tabela " e " * "
        /// no texto devolvido; SQL-Custom passa a tabela "#null#" e tira "FROM #null#").
        /// </summary>
        public string funcGetSqlPage<T>(string pWhere, string pOrderBy, int pPageSize, long pStart, Type pType = null, string pTableName = null, string pFields = "*")
        {
            string varTable = string.IsNullOrWhiteSpace(pTableName) ? (pType ?? typeof(T)).Name : pTableName.Trim();
            string varFields = string.IsNullOrWhiteSpace(pFields) ? "*" : pFields.Trim();
            string varSql = funcGetSelectStart(pPageSize, pStart) + varFields + " FROM " + varTable + " ";
            if (!string.IsNullOrWhiteSpace(pWhere)) varSql += "WHERE " + pWhere.Trim() + " ";
            bool varHasOrderBy = !string.IsNullOrWhiteSpace(pOrderBy);
            if (varHasOrderBy) varSql += "ORDER BY " + pOrderBy.Trim() + " ";
            return varSql + funcGetPageClause(pPageSize, pStart, varHasOrderBy);
        }

        /// <summary>O começo do SELECT (com um espaço no fim), onde o dialeto pagina ali (TOP).</summary>
        protected virtual string funcGetSelectStart(int pPageSize, long pStart)
        {
            return "SELECT ";
        }
        #endregion

        #region DATABASE
        public string funcGetDbaType() { return _DbaType; }

        /// <summary>Banco local: SQLite ou SQL Server LocalDB.</summary>
        public bool funcIsLocalDba()
        {
            return clsFunction.IsEqual(_DbaType, "SQLLITE", "SQLSRVLOC", true);
        }

        public string funcGetDbaGuid() { return _DbaGuid; }

        public abstract string funcGetCreationDate();
        public abstract Task<long> funcGetDbaSizeAsync();
        public abstract Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcGetTableRowSizeAsync();
        public abstract Task<List<clsAbsEngineer.clsDbaTableItemModel>> funcGetTablesAsync();
        public abstract Task<clsReturn> funcDatabaseShrinkAsync(bool pReindex = false);

        /// <summary>Os bancos com INSERT que ignora duplicadas (SQLite, PostgreSQL, MariaDB) aceitam em qualquer tabela.</summary>
        public virtual Task<bool> funcHasIgnoreDuplicAsync(string pTableName)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// INSERT de uma linha: os pares (campo, valor) e o último par com o conteúdo binário
        /// (Stream ou byte[]). Chave já gravada: nada é inserido e volta 0.
        /// </summary>
        public async Task<int> funcInsertBinaryAsync(string pTableName, params object[] pFieldValueList)
        {
            if (pFieldValueList == null || pFieldValueList.Length < 2 || pFieldValueList.Length % 2 != 0)
                throw new ArgumentException("funcInsertBinaryAsync: informe pares de campo e valor.");
            Dictionary<string, object> varParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<string> varFields = new List<string>();
            for (int i = 0; i < pFieldValueList.Length; i += 2)
            {
                string varField = Convert.ToString(pFieldValueList[i]).ToLower();
                varFields.Add(varField);
                varParams["p" + varField] = pFieldValueList[i + 1];
            }
            string varSql = "INSERT INTO " + pTableName.ToLower() + " (" + string.Join(", ", varFields)
                + ") VALUES (" + string.Join(", ", varFields.Select(r => "@p" + r)) + ")";
            await funcCheckTableAsync(clsDataGeral.funcGetType(pTableName));
            try
            {
                return await funcExecuteNonQueryAsync(varSql, varParams);
            }
            catch (Exception ex) when (clsFunction.funcIsDuplicKey(ex.Message))
            {
                return 0;
            }
        }

        /// <summary>UPDATE da coluna binária da linha de chave pKeyValue.</summary>
        public async Task<int> funcUpdateBinaryAsync(string pTableName, string pKeyField, object pKeyValue, string pBinaryField, Stream pContent)
        {
            string varSql = "UPDATE " + pTableName.ToLower() + " SET " + pBinaryField.ToLower() + " = @pcontent WHERE " + pKeyField.ToLower() + " = @pkey";
            return await funcExecuteNonQueryAsync(varSql, new Dictionary<string, object> { { "pcontent", pContent }, { "pkey", pKeyValue } });
        }

        /// <summary>
        /// Esquece as tabelas já vistas neste processo: cada tabela de entidade que falta é criada
        /// de novo no próximo uso (depois de um DROP TABLE, por exemplo).
        /// </summary>
        public async Task<clsReturn> funcInitializeAsync(bool pAlterDatabase = false, bool pAlterStrut = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            string varPrefix = funcGetTableKeyPrefix();
            foreach (string varKey in _TableChecked.Keys.Where(r => r.StartsWith(varPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                bool varOut;
                _TableChecked.TryRemove(varKey, out varOut);
            }
            varclsReturnFunc.AddRange(await funcOpenAsync());
            varclsReturnFunc.ActionDone = !varclsReturnFunc.HasError;
            return varclsReturnFunc;
        }

        private string funcGetTableKeyPrefix()
        {
            return _DbaType + "|" + _ConnectionString + "|";
        }

        /// <summary>
        /// Cria a tabela da entidade se ela falta (uma vez por tabela por processo e banco: o do
        /// programa ou outro, como o de destino de uma migração). Sem tipo, nada faz.
        /// </summary>
        public async Task funcCheckTableAsync(Type pType)
        {
            if (pType == null) return;
            ObjItemBuffer varItem = clsObjectBuffer.funcGet(pType);
            string varKey = funcGetTableKeyPrefix() + varItem.TableName;
            if (_TableChecked.ContainsKey(varKey)) return;
            if (varItem.FieldList.Count > 0)
            {
                try
                {
                    await funcExecuteNonQueryAsync(funcGetCreateTableSql(varItem));
                    await funcLoadTableDataAsync(varItem);
                }
                // Outra conexão criou a mesma tabela ao mesmo tempo (PostgreSQL: pg_type_typname_nsp_index).
                catch (Exception ex) when (clsFunction.funcIsDuplicKey(ex.Message) || clsFunction.Contains(ex.Message, "already exists", true))
                {
                }
            }
            _TableChecked[varKey] = true;
        }

        /// <summary>
        /// Os dados que o programa traz para a tabela (recurso TableData/&lt;tabela&gt;.csv: nomes das
        /// colunas na primeira linha, campos separados por ";"), gravados quando a tabela está vazia.
        /// </summary>
        private async Task funcLoadTableDataAsync(ObjItemBuffer pItem)
        {
            using (Stream varStream = typeof(clsAbsDatabase).Assembly.GetManifestResourceStream("data.fiscal.io.TableData." + pItem.TableName + ".csv"))
            {
                if (varStream == null || Convert.ToInt64(await funcEscalarAsync("SELECT COUNT(*) FROM " + pItem.TableName)) > 0) return;
                string[] varLines = new StreamReader(varStream, System.Text.Encoding.UTF8).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string[] varColumns = varLines[0].Split(';');
                string varSql = "INSERT INTO " + pItem.TableName + " (" + string.Join(", ", varColumns.Select(r => r.ToLower())) + ") VALUES (" + string.Join(", ", varColumns.Select(r => "@" + r)) + ")";
                foreach (string varLine in varLines.Skip(1))
                {
                    string[] varValues = varLine.Split(';');
                    await funcExecuteNonQueryAsync(varSql, varColumns.Select((r, i) => new { r, i }).ToDictionary(r => r.r, r => (object)varValues[r.i]));
                }
            }
        }
        #endregion
    }
}
