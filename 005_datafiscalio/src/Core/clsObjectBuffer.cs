using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Categoria de armazenamento de uma tabela (tela de espaço do banco de dados).
    /// </summary>
    public enum enStorageType
    {
        Internal,
        Change,
        Comex,
        DocFiscal,
        Proc,
        Audit,
        Binary
    }

    /// <summary>
    /// Marca um campo da entidade que é da aplicação (não vem do XML do documento).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class clsAppFieldAttribute : Attribute { }

    /// <summary>
    /// Marca um campo da entidade que é atualizado pelos eventos do documento.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class clsEvtFieldAttribute : Attribute { }

    /// <summary>
    /// Um campo (coluna) de uma entidade.
    /// </summary>
    public class ObjFieldBuffer
    {
        /// <summary>Nome da propriedade, que é o nome da coluna.</summary>
        public string Name { get; set; }
        /// <summary>A propriedade da entidade.</summary>
        public PropertyInfo Property { get; set; }
        /// <summary>Faz parte da chave ([Key], ou a propriedade ID quando não há [Key]).</summary>
        public bool IsKey { get; set; }
        /// <summary>Chave numérica preenchida pelo banco no insert ([DatabaseGenerated(Identity)]).</summary>
        public bool IsIdentity { get; set; }
        /// <summary>Campo da aplicação ([clsAppField]).</summary>
        public bool IsAppField { get; set; }
        /// <summary>Campo de eventos ([clsEvtField]).</summary>
        public bool IsEvtField { get; set; }
        /// <summary>Posição do campo na classe.</summary>
        public int Order { get; set; }
    }

    /// <summary>
    /// A descrição de uma entidade: tabela, campos e chave.
    /// </summary>
    public class ObjItemBuffer
    {
        /// <summary>O tipo da entidade.</summary>
        public Type ObjType { get; set; }
        /// <summary>Nome da tabela: nome do tipo em minúsculas.</summary>
        public string TableName { get; set; }
        /// <summary>Categoria de armazenamento (texto de enStorageType).</summary>
        public string StorageType { get; set; }
        /// <summary>Os campos (colunas).</summary>
        public ConcurrentBag<ObjFieldBuffer> Fields { get; set; } = new ConcurrentBag<ObjFieldBuffer>();
        /// <summary>Os campos na ordem da classe.</summary>
        public List<ObjFieldBuffer> FieldList { get; set; } = new List<ObjFieldBuffer>();
        /// <summary>Os campos da chave na ordem da classe.</summary>
        public List<ObjFieldBuffer> KeyList { get { return FieldList.Where(r => r.IsKey).ToList(); } }
    }

    /// <summary>
    /// Guarda a descrição de cada entidade (lida por reflexão uma vez) e monta o SQL simples
    /// de cada uma. Os valores vão como parâmetros "@Campo".
    /// </summary>
    public static class clsObjectBuffer
    {
        private static ConcurrentDictionary<Type, ObjItemBuffer> _Buffer = new ConcurrentDictionary<Type, ObjItemBuffer>();

        // As tabelas de cada categoria, como as calculam os serviços de espaço (Storage/clsDbaStore*Service).
        private static readonly Dictionary<string, enStorageType> _StorageTypeList = new Dictionary<string, enStorageType>(StringComparer.OrdinalIgnoreCase)
        {
            { "ObjectChange", enStorageType.Change }, { "ObjectSync", enStorageType.Change },
            { "DocFiscal", enStorageType.Audit }, { "DocAudit", enStorageType.Audit }, { "DocFiscLink", enStorageType.Audit },
            { "DueHeader", enStorageType.Comex }, { "DueItem", enStorageType.Comex }, { "DueItemRem", enStorageType.Comex },
            { "DueLink", enStorageType.Comex }, { "LpcoDueLink", enStorageType.Comex }, { "LpcoHeader", enStorageType.Comex },
            { "BatchHead", enStorageType.DocFiscal }, { "BatchItem", enStorageType.DocFiscal }, { "BatchScan", enStorageType.DocFiscal },
            { "DocDuplicate", enStorageType.DocFiscal }, { "DocHeadText", enStorageType.DocFiscal }, { "DocItem", enStorageType.DocFiscal },
            { "DocLink", enStorageType.DocFiscal }, { "DocStatus", enStorageType.DocFiscal }, { "Document", enStorageType.DocFiscal },
            { "Event", enStorageType.DocFiscal },
            { "SubProc", enStorageType.Proc }, { "SubProcDfe", enStorageType.Proc }, { "SubProcStep", enStorageType.Proc },
            { "DocBinary", enStorageType.Binary },
        };

        /// <summary>Descrição da entidade T.</summary>
        public static ObjItemBuffer funcGet<T>()
        {
            return funcGet(typeof(T));
        }

        /// <summary>Descrição da entidade do tipo dado (null para tipo null).</summary>
        public static ObjItemBuffer funcGet(Type pType)
        {
            if (pType == null) return null;
            return _Buffer.GetOrAdd(pType, funcBuild);
        }

        /// <summary>Esvazia o buffer: as descrições são lidas de novo.</summary>
        public static void funcResetBuffer()
        {
            _Buffer.Clear();
        }

        private static ObjItemBuffer funcBuild(Type pType)
        {
            ObjItemBuffer varItem = new ObjItemBuffer { ObjType = pType, TableName = (pType.Name.EndsWith("View") && pType.BaseType != typeof(object) ? pType.BaseType : pType).Name.ToLower() };
            enStorageType varStorageType;
            varItem.StorageType = (_StorageTypeList.TryGetValue(pType.Name, out varStorageType) ? varStorageType : enStorageType.Internal).ToString();

            int varOrder = 0;
            foreach (PropertyInfo varProp in pType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!varProp.CanRead || !varProp.CanWrite) continue;
                if (varProp.GetIndexParameters().Length > 0) continue;
                if (varProp.GetCustomAttribute<NotMappedAttribute>(true) != null) continue;
                if (!funcIsColumnType(varProp.PropertyType)) continue;
                DatabaseGeneratedAttribute varGen = varProp.GetCustomAttribute<DatabaseGeneratedAttribute>(true);
                varItem.FieldList.Add(new ObjFieldBuffer
                {
                    Name = varProp.Name,
                    Property = varProp,
                    IsKey = varProp.GetCustomAttribute<KeyAttribute>(true) != null,
                    IsIdentity = varGen != null && varGen.DatabaseGeneratedOption == DatabaseGeneratedOption.Identity,
                    IsAppField = varProp.GetCustomAttribute<clsAppFieldAttribute>(true) != null,
                    IsEvtField = varProp.GetCustomAttribute<clsEvtFieldAttribute>(true) != null,
                    Order = varOrder++
                });
            }
            // Sem [Key], a chave é a propriedade ID.
            if (!varItem.FieldList.Any(r => r.IsKey))
            {
                ObjFieldBuffer varId = varItem.FieldList.FirstOrDefault(r => string.Equals(r.Name, "ID", StringComparison.OrdinalIgnoreCase));
                if (varId != null) varId.IsKey = true;
            }
            foreach (ObjFieldBuffer varField in varItem.FieldList) varItem.Fields.Add(varField);
            return varItem;
        }

        /// <summary>Tipos que são colunas: texto, números, data, lógico, binário (e seus anuláveis).</summary>
        public static bool funcIsColumnType(Type pType)
        {
            Type varType = Nullable.GetUnderlyingType(pType) ?? pType;
            return varType == typeof(string) || varType.IsPrimitive || varType == typeof(decimal)
                || varType == typeof(DateTime) || varType == typeof(byte[]) || varType.IsEnum || varType == typeof(Guid);
        }

        /// <summary>A lista de campos do SELECT da entidade.</summary>
        public static string funcGetFieldsSql(Type pType)
        {
            ObjItemBuffer varItem = funcGet(pType);
            if (varItem == null || varItem.FieldList.Count == 0) return "*";
            return string.Join(", ", varItem.FieldList.Select(r => r.Name.ToLower()));
        }

        /// <summary>O ORDER BY pela chave da entidade (vazio se não tem chave).</summary>
        public static string funcGetOrderBySql(Type pType, bool pAddOrderBy = true)
        {
            ObjItemBuffer varItem = funcGet(pType);
            if (varItem == null) return string.Empty;
            List<ObjFieldBuffer> varKeyList = varItem.KeyList;
            if (varKeyList.Count == 0) return string.Empty;
            string varOrder = string.Join(", ", varKeyList.Select(r => r.Name.ToLower()));
            return pAddOrderBy ? " ORDER BY " + varOrder : varOrder;
        }

        /// <summary>
        /// O INSERT da entidade com parâmetros "@Campo". Com pIgnoreDuplic, a forma do banco que
        /// ignora chave duplicada (INSERT OR IGNORE, INSERT IGNORE, ON CONFLICT DO NOTHING).
        /// Uma chave identidade fica de fora (o banco a preenche).
        /// </summary>
        public static string funcGetInsertSql(Type pType, bool pIgnoreDuplic = false, string pDbaType = "")
        {
            ObjItemBuffer varItem = funcGet(pType);
            if (varItem == null || varItem.FieldList.Count == 0) return string.Empty;
            List<ObjFieldBuffer> varFields = varItem.FieldList.Where(r => !r.IsIdentity).ToList();
            string varCols = string.Join(", ", varFields.Select(r => r.Name.ToLower()));
            string varVals = string.Join(", ", varFields.Select(r => "@" + r.Name));
            string varInsert = "INSERT INTO ";
            string varSufix = string.Empty;
            if (pIgnoreDuplic)
            {
                if (clsFunction.IsEqual(pDbaType, "SQLLITE", true)) varInsert = "INSERT OR IGNORE INTO ";
                else if (clsFunction.IsEqual(pDbaType, "MYSQL", true)) varInsert = "INSERT IGNORE INTO ";
                else if (clsFunction.IsEqual(pDbaType, "POSTGRESQL", true)) varSufix = " ON CONFLICT DO NOTHING";
            }
            return varInsert + varItem.TableName + " (" + varCols + ") VALUES (" + varVals + ")" + varSufix;
        }

        /// <summary>O UPDATE da entidade: todos os campos fora da chave, filtrado pela chave.</summary>
        public static string funcGetUpdateSql(Type pType)
        {
            ObjItemBuffer varItem = funcGet(pType);
            if (varItem == null) return string.Empty;
            return funcGetUpdateSql(varItem, varItem.FieldList.Where(r => !r.IsKey).ToList());
        }

        internal static string funcGetUpdateSql(ObjItemBuffer pItem, List<ObjFieldBuffer> pFields)
        {
            if (pFields.Count == 0 || pItem.KeyList.Count == 0) return string.Empty;
            return "UPDATE " + pItem.TableName + " SET " + string.Join(", ", pFields.Select(r => r.Name.ToLower() + " = @" + r.Name))
                + " WHERE " + funcGetKeyWhere(pItem);
        }

        internal static string funcGetKeyWhere(ObjItemBuffer pItem)
        {
            return string.Join(" AND ", pItem.KeyList.Select(r => r.Name.ToLower() + " = @" + r.Name));
        }

        /// <summary>
        /// Os campos de um SQL de atualização (os de "campo = @Campo"); sem SQL, todos os campos
        /// da entidade do objeto pObjKey.
        /// </summary>
        public static List<string> funcGetFieldList(object pObjKey, string pUpdateSql)
        {
            if (!clsFunction.IsEmpty(pUpdateSql))
            {
                return System.Text.RegularExpressions.Regex.Matches(pUpdateSql, @"@(\w+)")
                    .Cast<System.Text.RegularExpressions.Match>().Select(r => r.Groups[1].Value).Distinct().ToList();
            }
            ObjItemBuffer varItem = funcGet(pObjKey?.GetType());
            if (varItem == null) return new List<string>();
            return varItem.FieldList.Select(r => r.Name).ToList();
        }
    }
}
