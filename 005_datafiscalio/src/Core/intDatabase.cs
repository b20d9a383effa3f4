using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Acesso a um banco de dados (o banco do programa ou o banco de um ERP), como devolvido por
    /// clsDbaFactory. A conexão é aberta por funcOpenAsync ou pela primeira operação, e fechada
    /// por funcCloseAsync ou Dispose. Os valores das consultas vão como parâmetros "@nome".
    /// </summary>
    public interface intDatabase : IDisposable
    {
        /// <summary>Abre a conexão (erros voltam no clsReturn).</summary>
        Task<clsReturn> funcOpenAsync();
        /// <summary>Fecha a conexão.</summary>
        Task<clsReturn> funcCloseAsync();
        /// <summary>Executa a consulta e mapeia cada linha em T (colunas para propriedades, sem distinção de maiúsculas; object dá um dicionário por linha).</summary>
        Task<List<T>> funcQueryAsync<T>(string pSql, object pParams = null);
        /// <summary>Executa um comando e devolve o número de linhas afetadas.</summary>
        Task<int> funcExecuteNonQueryAsync(string pSql, object pParams = null);
        /// <summary>Executa a consulta e devolve a primeira coluna da primeira linha.</summary>
        Task<object> funcEscalarAsync(string pSql, object pParams = null);
        /// <summary>Executa o comando uma vez para cada item da lista, com os parâmetros tirados das propriedades do item (ou das chaves do dicionário).</summary>
        Task<int> funcExecuteAsync(string pSql, System.Collections.IEnumerable pItemList);
        /// <summary>Monta o SQL de uma página: "SELECT campos FROM tabela WHERE filtro ORDER BY ordem" com a paginação do dialeto.</summary>
        string funcGetSqlPage<T>(string pWhere, string pOrderBy, int pPageSize, long pStart, Type pType = null, string pTableName = null, string pFields = "*");
        /// <summary>Tipo do banco: SQLLITE, SQLSRVLOC, SQLSERVER, POSTGRESQL, MYSQL, ...</summary>
        string funcGetDbaType();
        /// <summary>Indica banco local (SQLite ou SQL Server LocalDB).</summary>
        bool funcIsLocalDba();
        /// <summary>GUID do banco (o da fábrica para o banco do programa).</summary>
        string funcGetDbaGuid();
        /// <summary>Data de criação do banco (yyyy-MM-dd HH:mm:ss), vazio se não se sabe.</summary>
        string funcGetCreationDate();
        /// <summary>Tamanho do banco em MB.</summary>
        Task<long> funcGetDbaSizeAsync();
        /// <summary>Linhas e tamanho (MB) de cada tabela.</summary>
        Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcGetTableRowSizeAsync();
        /// <summary>Tabelas do banco.</summary>
        Task<List<clsAbsEngineer.clsDbaTableItemModel>> funcGetTablesAsync();
        /// <summary>Devolve o espaço livre do banco ao sistema (VACUUM, SHRINKDATABASE, OPTIMIZE).</summary>
        Task<clsReturn> funcDatabaseShrinkAsync(bool pReindex = false);
        /// <summary>Indica se o banco aceita um INSERT que ignora chaves duplicadas nesta tabela.</summary>
        Task<bool> funcHasIgnoreDuplicAsync(string pTableName);
        /// <summary>Insere uma linha com uma coluna binária: (tabela, campo1, valor1, [campo2, valor2,] campoBinário, stream). Devolve as linhas inseridas.</summary>
        Task<int> funcInsertBinaryAsync(string pTableName, params object[] pFieldValueList);
        /// <summary>Atualiza a coluna binária da linha cuja chave é pKeyValue. Devolve as linhas atualizadas.</summary>
        Task<int> funcUpdateBinaryAsync(string pTableName, string pKeyField, object pKeyValue, string pBinaryField, Stream pContent);
        /// <summary>Cria as tabelas das entidades que faltam (pAlterStrut: também as colunas que faltam).</summary>
        Task<clsReturn> funcInitializeAsync(bool pAlterDatabase = false, bool pAlterStrut = false);
    }
}
