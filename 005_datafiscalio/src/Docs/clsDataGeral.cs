using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Funções gerais do banco: limite das consultas, tipos das entidades, filial fictícia e os
    /// arquivos XML/PDF dos documentos, guardados numa pasta (Configuration.DbaFileStore
    /// "FOLDER") ou na tabela docbinary ("DBASRV").
    /// </summary>
    public static class clsDataGeral
    {
        /// <summary>Linhas por consulta quando o parâmetro DbaQueryLimit não está definido.</summary>
        private const int _DefaultQueryLimit = 1000;

        /// <summary>Linhas por consulta nas rotinas de lotes (parâmetro DbaQueryLimit, padrão 1000).</summary>
        public static async Task<int> funcGetQueryLimitAsync()
        {
            int varLimit = clsFunction.funcConvStrToInt(await new clsDataParameter().funcGetAsync("DbaQueryLimit"));
            return varLimit > 0 ? varLimit : _DefaultQueryLimit;
        }

        /// <summary>O tipo da entidade com o nome (sem distinção de maiúsculas), ou null.</summary>
        public static Type funcGetType(string pObjName)
        {
            if (string.IsNullOrEmpty(pObjName)) return null;
            return typeof(clsDataGeral).Assembly.GetTypes().FirstOrDefault(r =>
                r.IsClass && !r.IsAbstract && r.Namespace == typeof(clsDataGeral).Namespace && string.Equals(r.Name, pObjName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>CNPJ da filial fictícia que recebe os documentos sem filial conhecida.</summary>
        public static string funcGetFilialDummnyIdnt()
        {
            return "00000000000000";
        }

        /// <summary>Nome da filial fictícia.</summary>
        public static string funcGetFilialDummnyName()
        {
            return "Filial não identificada";
        }

        /// <summary>Onde ficam os arquivos: "FOLDER" (padrão) ou "DBASRV".</summary>
        public static string funcGetDbaFileStore(Configuration pclsConfig)
        {
            string varStore = clsFunction.funcGetValue(pclsConfig?.DbaFileStore, "");
            return clsFunction.IsEmpty(varStore) ? "FOLDER" : varStore.Trim().ToUpper();
        }

        /// <summary>Nome do arquivo do documento: chave (+ "-dfe" para o resumo) e extensão do tipo.</summary>
        public static string funcGetFileName(string pChave, bool pIsDFe, string pType)
        {
            return (pChave ?? "") + (pIsDFe ? "-dfe" : "") + "." + clsFunction.funcGetValue(pType, "XML").ToLower();
        }

        /// <summary>
        /// Caminho do arquivo do documento: na pasta de arquivos (DbaFileFolder ou a pasta do
        /// programa) por CNPJ da filial, em "FOLDER"; na pasta temporária, em "DBASRV".
        /// </summary>
        public static string funcGetFilePath(Configuration pclsConfig, FilialView pclsFilial, string pChave, bool pIsDFe, string pType)
        {
            clsFileManager varclsFileManager = new clsFileManager();
            string varFolder;
            if (funcGetDbaFileStore(pclsConfig) == "FOLDER")
            {
                string varRoot = clsFunction.funcGetValue(pclsConfig?.DbaFileFolder, "");
                if (clsFunction.IsEmpty(varRoot)) varRoot = varclsFileManager.funcGetFolderPath("");
                varFolder = varRoot + "\\" + clsFunction.funcGetValue(pclsFilial?.CNPJ, funcGetFilialDummnyIdnt());
            }
            else
            {
                varFolder = varclsFileManager.funcGetTemporaryFolder();
            }
            varFolder = clsFunction.funcFixFilePath(varFolder);
            Directory.CreateDirectory(varFolder);
            return clsFunction.funcFixFilePath(varFolder + "\\" + funcGetFileName(pChave, pIsDFe, pType));
        }

        /// <summary>
        /// Caminho local do arquivo do documento (o completo; se falta, o resumo): em "DBASRV" o
        /// arquivo é escrito na pasta temporária a partir da tabela docbinary (liberar com
        /// funcReleaseBinary). Se o arquivo não existe, o caminho volta mesmo assim.
        /// </summary>
        public static async Task<string> funcGetBinaryFileAsync(Configuration pclsConfig, FilialView pclsFilial, string pChave, Document pclsDoc, string pType)
        {
            FilialView varclsFilial = pclsFilial;
            if (varclsFilial == null && pclsDoc != null) varclsFilial = new FilialView { CNPJ = pclsDoc.Filial };
            string varFullPath = funcGetFilePath(pclsConfig, varclsFilial, pChave, false, pType);
            if (funcGetDbaFileStore(pclsConfig) == "FOLDER")
            {
                if (File.Exists(varFullPath)) return varFullPath;
                string varDFePath = funcGetFilePath(pclsConfig, varclsFilial, pChave, true, pType);
                return File.Exists(varDFePath) ? varDFePath : varFullPath;
            }
            clsDataDocBinary varclsData = new clsDataDocBinary();
            string varPath = await varclsData.funcGetInLocalAsync(funcGetFileName(pChave, false, pType), varFullPath);
            if (varPath == null)
            {
                string varDFePath = funcGetFilePath(pclsConfig, varclsFilial, pChave, true, pType);
                varPath = await varclsData.funcGetInLocalAsync(funcGetFileName(pChave, true, pType), varDFePath);
            }
            return varPath ?? varFullPath;
        }

        /// <summary>Apaga a cópia temporária de um arquivo lido do banco ("DBASRV"); em "FOLDER" nada muda.</summary>
        public static void funcReleaseBinary(Configuration pclsConfig, string pFilePath)
        {
            if (funcGetDbaFileStore(pclsConfig) == "FOLDER" || clsFunction.IsEmpty(pFilePath)) return;
            try { File.Delete(clsFunction.funcFixFilePath(pFilePath)); }
            catch (Exception) { }
        }
    }
}
