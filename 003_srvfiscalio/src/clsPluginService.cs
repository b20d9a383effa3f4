using data.fiscal.io;
using plugin.fiscal.io;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPluginService
    {
        #region Classes para uso do Plugin ===================================================================

        private class clsIPluginAssembly
        {
            public IPlugin _Plugin { get; set; }
            public Assembly _Assembly { get; set; }

            //Construtor
            public clsIPluginAssembly() { }
        }

        #endregion

        #region Private Variables ===================================================================

        /// <summary>
        /// SemaphoreSlim Obj para controlar acessos concorrentes em Tasks
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        //Objetos Data
        private clsDataPlugin varclsDataPlugin = new clsDataPlugin();
        private clsDataDocBinary varclsDataDocBin = new clsDataDocBinary();

        #endregion

        #region Private Static Variables ===================================================================

        //Coleção de Plugins que serão usados
        private static List<plugin.fiscal.io.IPlugin> _PluginList = new List<IPlugin>();

        #endregion

        #region Public Functions =========================================================

        /// <summary>
        /// Retorna a relação de plugins sincronizados.
        /// </summary>
        /// <returns>Relação dos Plugins</returns>
        public List<IPlugin> funcGetPluginList()
        {
            return _PluginList;
        }

        /// <summary>
        /// Nome da Pasta para gerar o arquivo em Disco (underLine para facilitar visualização)
        /// </summary>
        /// <param name="pDbaGuid">Guid do Banco de Dados</param>
        /// <param name="pclsPlugin">Info do Plugin</param>
        /// <returns>Nome da pasta gerado</returns>

        private string funcGetFolderName(string pDbaGuid, Plugin pclsPlugin)
        {
            // The folder name is the database GUID, then the plugin GUID, then the version digits
            // only, in lower case. For example, db "ab", plugin "cd", version "1.2.3" gives
            // "ab_cd_123". Because it is versioned, a new version gets a new folder, and the old
            // folder is removed by the cleanup in funcSyncAsync.
            return clsFunction.funcFixFilePath(pDbaGuid + "_" + pclsPlugin.plGuid + "_" + Regex.Replace(pclsPlugin.plVersion, "[^0-9]", "")).ToLower();
        }

        /// <summary>
        /// Sincroniza Arquivos dos Plugins de Arquivos com o Banco de Dados
        /// </summary>
        /// <returns>Messages de processamento</returns>
        public async Task<clsReturn> funcSyncAsync()
        {
            string varDbaGuid;
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();

            try
            {
                //Pega o GUID do Banco de Dados, será usado para guardar o plugin apenas deste banco de dados
                clsDbaFactory varclsDbaFactory = new clsDbaFactory();
                intDatabase varclsDBA = await varclsDbaFactory.funcGetClassAsync();
                // The GUID is lowered so the StartsWith test in the cleanup loop matches the
                // lowered folder names.
                varDbaGuid = varclsDBA.funcGetDbaGuid().ToLower();

                //Carrega dados do Banco de Dados
                List<Plugin> varclsPlugList = await varclsDataPlugin.funcGetListAsync();

                //Pasta onde será armazenado os arquivos de Plugin
                string varDefaultFolder = varclsFileManager.funcGetFolderPath("Plugins");

                //Gerar arquivos que não existem como pasta
                foreach (Plugin varclsPlugin in varclsPlugList)
                {
                    //Nome da Pasta do Plugin
                    string varPluginFolder = varDefaultFolder + "\\" + funcGetFolderName(varDbaGuid, varclsPlugin);
                    varPluginFolder = clsFunction.funcFixFilePath(varPluginFolder);

                    //Verifica se pasta existe
                    if (!Directory.Exists(varPluginFolder))
                    {
                        //Cria Pasta
                        Directory.CreateDirectory(varPluginFolder);

                        //Faz extração de todos arquivos do binário
                        try
                        {
                            foreach (ZipArchiveEntry zipArchiveEntry in ZipArchive
                                .Open(await varclsDataDocBin.funcGetAsync(varclsPlugin.plGuid, false), null)
                                .Entries.Where(entry => !entry.IsDirectory))
                            {
                                //Escreve o arquivo na pasta correta
                                ExtractionOptions varExtOptions = new ExtractionOptions() { ExtractFullPath = false, Overwrite = true };
                                zipArchiveEntry.WriteToDirectory(varPluginFolder, varExtOptions);
                            }
                        }
                        catch
                        {
                            //Extração falhou: remove a pasta, para que a próxima sincronização extraia de novo
                            Directory.Delete(varPluginFolder, true);
                            throw;
                        }
                    }
                }

                //Limpar pastas que não tem no Banco de Dados, podem ter sido alterações antigas
                foreach (string varFolder in Directory.GetDirectories(varDefaultFolder))
                {
                    //Monta informações da pasta
                    DirectoryInfo varclsDirInfo = new DirectoryInfo(varFolder);

                    //Testa se o inicio da pasta corresponde ao Guid deste banco de dados e não tenha no Ban de Dados
                    if (varclsDirInfo.Name.StartsWith(varDbaGuid) && (!varclsPlugList.Any(r => clsFunction.IsEqual(funcGetFolderName(varDbaGuid, r), varclsDirInfo.Name))))
                    {
                        try
                        {
                            //Exclui a pasta
                            Directory.Delete(varFolder, true);
                        }
                        catch (Exception)
                        {
                            //Ignora esta pasta
                        }
                    }
                }

                //Limpa coleção correte e refaz
                _PluginList.Clear();

                //Listar pastas de plugins e montar estrutura de chamada
                foreach (Plugin varclsPlugin in varclsPlugList)
                {
                    //Nome da Pasta do Plugin
                    string varPluginFolder = varDefaultFolder + "\\" + funcGetFolderName(varDbaGuid, varclsPlugin);
                    varPluginFolder = clsFunction.funcFixFilePath(varPluginFolder);

                    //Carrega Assembly do Plugin e adiciona a coleção
                    if (Directory.Exists(varPluginFolder))
                    {
                        //Carrega Plugin
                        _PluginList.Add(funcLoadPluginToUse(varPluginFolder));
                    }
                }
            }
            catch (Exception ex)
            {
                //Propaga Erro
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Importa Plugin para o Banco de Dados
        /// </summary>
        /// <param name="pZipFile">Arquivo com o Plugin</param>
        /// <returns>Messages do processamento</returns>
        public async Task<clsReturn> funcImportAsync(string pZipFile)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();

            try
            {
                //Gerar pasta para extração
                string varTempFolder = varclsFileManager.funcGetTemporaryFolder();
                // A random suffix between 0 and 9999 keeps separate imports in separate folders.
                // With ExtractFullPath false and Overwrite true, an existing folder with the same
                // name would have its files replaced.
                varTempFolder += string.Format("\\Plugin{0}", new Random().Next(10000));

                //Cria a pasta temporária
                varTempFolder = clsFunction.funcFixFilePath(varTempFolder);
                Directory.CreateDirectory(varTempFolder);

                //Carrega pasta com os arquivos
                foreach (ZipArchiveEntry zipArchiveEntry in ZipArchive
                    .Open(pZipFile, null)
                    .Entries.Where(entry => !entry.IsDirectory))
                {
                    //Escreve o arquivo na pasta correta
                    ExtractionOptions varExtOptions = new ExtractionOptions() { ExtractFullPath = false, Overwrite = true };
                    zipArchiveEntry.WriteToDirectory(varTempFolder, varExtOptions);
                }

                //Nome correto da Pasta Final
                varTempFolder = clsFunction.funcFixFilePath(varTempFolder);

                //Carrega Plugin para buscar informações
                clsIPluginAssembly varclsPluginAssembly = funcLoadPluginToInstall(varTempFolder);

                //Passa informações para objeto Plugin
                Plugin varclsPlugin = new Plugin();
                // If the assembly lacks a GuidAttribute, or any attribute read below, this is a
                // null dereference. It ends up in the returned clsReturn.
                varclsPlugin.plGuid = varclsPluginAssembly._Assembly.GetCustomAttribute<GuidAttribute>().Value;

                // The assembly GUID must match the plugin class Guid. That value keys the binary,
                // the database record and the folder name.
                if (!clsFunction.IsEqual(varclsPlugin.plGuid, varclsPluginAssembly._Plugin.Guid))
                    throw new Exception("Propriedade [GUID] diferente entre o Assembly e a Classe Principal");

                varclsPlugin.plName = varclsPluginAssembly._Assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;

                if (!clsFunction.IsEqual(varclsPlugin.plName, varclsPluginAssembly._Plugin.Name))
                    throw new Exception("Propriedade [Name] diferente entre o Assembly e a Classe Principal");

                varclsPlugin.plVersion = varclsPluginAssembly._Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
                varclsPlugin.plDescript = varclsPluginAssembly._Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
                varclsPlugin.plAuthor = varclsPluginAssembly._Assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;

                //Carrega arquivo Binario, primeiro para validar se pode ser gravado no Bando de Dados
                await varclsDataDocBin.funcPutAsync(varclsPlugin.plGuid, pZipFile);

                //Faz inclusão do Registro no Banco de Dados
                if (await varclsDataPlugin.funcGetItemByKeyAsync(varclsPlugin.plGuid) == null)
                    await varclsDataPlugin.funcInsertAsync(varclsPlugin);
                else
                    await varclsDataPlugin.funcUpdateAsync(varclsPlugin);

                //Processa sincronização dos arquivos dos Plugin, agora tudo OK
                await funcSyncAsync();
            }
            catch (Exception ex)
            {
                //Propaga Erro
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Deleta um Plugin do Banco de Dados
        /// </summary>
        /// <param name="pclsObject">Objeto para processar</param>
        /// <returns>Retorno do Processamento</returns>
        public async Task<clsReturn> funcDeleteAsync(Plugin pclsObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The binary is removed before the record. If record deletion then fails, the
                // plugin row remains without its binary.
                await new clsDataDocBinary().funcDeleteAsync(pclsObject.plGuid);

                //Faz exclusão do Registro no Banco de Dados
                await varclsDataPlugin.funcDeleteAsync(pclsObject);

                //Processa sincronização dos arquivos dos Plugin, agora tudo OK
                await funcSyncAsync();
            }
            catch (Exception ex)
            {
                //Propaga Erro
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Private Functions =========================================================

        /// <summary>
        /// Faz carga do Plugin em uso
        /// </summary>
        /// <param name="pPluginFolder">Pasta do Plugin</param>
        /// <returns>Objeto carregado do Plugin</returns>
        private IPlugin funcLoadPluginToUse(string pPluginFolder)
        {
            //Carrega Assembly do Plugin e input de eventos
            Assembly varclsAssembly = funcLoadPluginFile(pPluginFolder);
            // The entry class must be named clsMainClass and must implement IPlugin. Any other
            // type makes the cast below throw.
            TypeInfo varclsInfoPlugin = varclsAssembly.DefinedTypes.FirstOrDefault(r => clsFunction.IsEqual(r.Name, "clsMainClass"));
            if (varclsInfoPlugin == null)
                throw new Exception("Classe obrigatória [clsMainClass] não encontrada no Plugin");
            IPlugin varclsIplugin = (IPlugin)varclsAssembly.CreateInstance(varclsInfoPlugin.FullName);
            // All five callbacks are wired here. Plugins loaded for install only are not wired.
            varclsIplugin.EventOnFiscalChanged += funcEventOnFiscalChanged;
            varclsIplugin.EventOnTagChanged += funcEventOnTagChanged;
            varclsIplugin.EventGetParameter += funcEventGetParameter;
            varclsIplugin.EventSetParameter += funcEventSetParameter;
            varclsIplugin.EventSetChannelIn += funcEventSetChannelIn;

            return varclsIplugin;
        }

        /// <summary>
        /// Carrega o Plugin para fazer instalação
        /// </summary>
        /// <param name="pPluginFolder">Pasta onde foi extraído o plugin</param>
        /// <returns>Classe com Assembly do Plugin</returns>
        private clsIPluginAssembly funcLoadPluginToInstall(string pPluginFolder)
        {
            Assembly varclsAssembly = funcLoadPluginFile(pPluginFolder);

            //Carrega Assembly do Plugin
            TypeInfo varclsInfoPlugin = varclsAssembly.DefinedTypes.FirstOrDefault(r => clsFunction.IsEqual(r.Name, "clsMainClass"));
            if (varclsInfoPlugin == null)
                throw new Exception("Classe obrigatória [clsMainClass] não encontrada no Plugin");
            IPlugin varclsIplugin = (IPlugin)varclsAssembly.CreateInstance(varclsInfoPlugin.FullName);

            return new clsIPluginAssembly() { _Plugin = varclsIplugin, _Assembly = varclsAssembly };
        }

        /// <summary>
        /// Carrega o arquivo do plugin Main
        /// </summary>
        /// <param name="pPluginFolder">Pasta do Plugin</param>
        /// <returns>Assembly carregado</returns>
        private Assembly funcLoadPluginFile(string pPluginFolder)
        {
            //Pasta do arquivo
            string varPluginFile = pPluginFolder + "\\MainFile.dll";
            varPluginFile = clsFunction.funcFixFilePath(varPluginFile);

            //Verifica se arquivo existe
            if (!File.Exists(varPluginFile))
                throw new Exception("O Arquivo MainFile.dll não foi encontrado !!!");

            // The fixed file name MainFile.dll is the only assembly loaded directly from the
            // folder.
            return Assembly.LoadFile(varPluginFile);
        }

        #endregion

        #region Channel/Event Functions ======================================================================

        /// <summary>
        /// Tem pelo menos um plugin pronto para publicar o arquivo
        /// </summary>
        /// <returns>True se existir um plugin que possa publicar o arquivo</returns>
        public bool HasChannelSender()
        {
            // The checks below read the static list, so they reflect the most recent sync.
            return _PluginList.Any(r => r.IsChannelSender);
        }

        /// <summary>
        /// Tem pelo menos um plugin pronto para receber o arquivo
        /// </summary>
        /// <returns>True se existir um plugin que possa receber o arquivo</returns>
        public bool HasChannelReceiver()
        {
            return _PluginList.Any(r => r.IsChannelReceiver);
        }

        /// <summary>
        /// Procura o plugin correspondente
        /// </summary>
        /// <param name="pGuid">Guid do plugin</param>
        /// <returns>Classe do Plugin</returns>
        public IPlugin funcGetByGuid(string pGuid)
        {
            // The final true argument of IsEqual is passed through as it stands.
            return _PluginList.FirstOrDefault(r => clsFunction.IsEqual(r.Guid, pGuid, true));
        }

        /// <summary>
        /// Esta informação foi alterada por um plugin, processar internamente para ficar OK
        /// </summary>
        /// <param name="sender">Plugin executor</param>
        /// <param name="e">Informações</param>
        /// <returns>Status</returns>
        private bool funcEventOnFiscalChanged(object sender, EventOnFiscalChangedEventArgs e)
        {
            // The plugin raises this event synchronously and expects a bool back. The async work
            // runs on a thread-pool task and .Result blocks until it finishes, so the plugin's
            // call returns only after the document has been saved.
            return Task.Run(async () => { return await funcSetDocFiscalRegAsync(e); }).Result;
        }

        /// <summary>
        /// Esta informação foi alterada por um plugin, processar internamente para ficar OK
        /// </summary>
        /// <param name="e">Info Evento</param>
        /// <returns>Status</returns>
        private async Task<bool> funcSetDocFiscalRegAsync(EventOnFiscalChangedEventArgs e)
        {
            clsTaskScheduler varclsScheduler = new clsTaskScheduler();
            bool varclsReturn = false;

            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            try
            {
                //Controle de Thread
                await _semaphore.WaitAsync();

                clsDataDoc varclsDataDoc = new clsDataDoc();

                //Verifica se documento existe
                Document varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(e.Filial, e.Chave);
                // An unknown document returns false without any change. The finally block still
                // releases the semaphore.
                if (varclsDoc == null) return false;

                //Atualiza e retorna
                varclsDoc.DtRegFisc = e.DtRegFisc;
                varclsDoc.UsRegFisc = e.UsRegFisc;
                varclsDoc.DtEntFisc = e.DtEntFisc;
                varclsDoc.DcNumFisc = e.DcNumFisc;
                await varclsDataDoc.funcUpdateAsync(varclsDoc);

                // Confirmation is scheduled only if every check below passes. The plugin must ask
                // for it, and the document must have an empty Emitida. It must also be an NF-e
                // model, and its ManifCode must not already be a confirmation code.
                bool varDoManifest = true;

                //Se não solicitado manifestação não processa registro de evento
                if (!e.DoManifest)
                {
                    //Não processa
                    varDoManifest = false;
                }
                //Se documento emitido não processa registro de evento
                else if (!clsFunction.IsEmpty(varclsDoc.Emitida))
                {
                    //Não processa
                    varDoManifest = false;
                }
                //Se não for NF-e não processa registro de evento
                else if (!clsFunction.funcIsNFe(varclsDoc.Model))
                {
                    //Não processa
                    varDoManifest = false;
                }
                //Se deu ciência não processa registro de evento
                else if (varclsDFeCodes.IsNFeConfirm(varclsDoc.ManifCode))
                {
                    //Não processa
                    varDoManifest = false;
                }

                //Se deve fazer processamento de manifestação
                if (varDoManifest)
                {
                    //Carrega filial
                    FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(e.Filial, false);

                    //Faz chamada de processamento
                    clsReturn varclsRetorno = await varclsScheduler.funcAddTaskToConfirmOperationAsync(varclsFilial, varclsDoc.Chave, string.Empty, string.Empty, e.ManifestDelay);

                    //Se deu erro
                    if (varclsRetorno.HasError) throw new Exception("Erro ao criar tarefa de confirmação:" + Environment.NewLine + varclsRetorno.funcGetAllMessageResult(true));
                }

                //Operação OK
                varclsReturn = true;
            }
            finally
            {
                _semaphore.Release();
            }

            return varclsReturn;
        }

        /// <summary>
        /// Esta informação foi alterada por um plugin, processar internamente para ficar OK
        /// </summary>
        /// <param name="sender">Plugin executor</param>
        /// <param name="e">Informações</param>
        /// <returns>Status</returns>
        private bool funcEventOnTagChanged(object sender, EventOnTagChangedEventArgs e)
        {
            // This uses the same blocking pattern as the fiscal event: the plugin waits
            // synchronously for the result.
            return Task.Run(async () => { return await funcSetDocTagNoteAsync(e); }).Result;
        }

        /// <summary>
        /// Esta informação foi alterada por um plugin, processar internamente para ficar OK
        /// </summary>
        /// <param name="e">Info Evento</param>
        /// <returns>Status</returns>
        private async Task<bool> funcSetDocTagNoteAsync(EventOnTagChangedEventArgs e)
        {
            bool varclsReturn = false;

            try
            {
                //Controle de Thread
                await _semaphore.WaitAsync();

                clsDataDoc varclsDataDoc = new clsDataDoc();
                List<Document> varclsDocList = new List<Document>();

                //Verifica se filial foi informada para não precisar buscar 
                if (!clsFunction.IsEmpty(e.Filial))
                {
                    //Carrega documento do Fiscal.io atingido
                    Document varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(e.Filial, e.Chave);
                    if (varclsDoc != null)
                        varclsDocList.Add(varclsDoc);
                }
                else
                    varclsDocList = await varclsDataDoc.funcGetListByChaveAsync(e.Chave);

                //Processa cada documento do Fiscal.io
                bool varIsChanged = false;
                foreach (Document varclsDoc in varclsDocList)
                {
                    //Se é pra setar tag e valor está vazio
                    if (e.SetTag && clsFunction.IsEmpty(varclsDoc.Tag))
                    {
                        varclsDoc.Tag = e.Tag;
                        varIsChanged = true;
                    }

                    //Se é pra setar docnote e valor está vazio
                    if (e.SetDocNote && clsFunction.IsEmpty(varclsDoc.DocNote))
                    {
                        varclsDoc.DocNote = e.DocNote;
                        varIsChanged = true;
                    }

                    //Atualiza se necessário
                    if (varIsChanged)
                        await varclsDataDoc.funcUpdateAsync(varclsDoc);

                    // The method returns false when no documents match or nothing was empty.
                    varclsReturn = varIsChanged;
                }
            }
            finally
            {
                _semaphore.Release();
            }

            return varclsReturn;
        }

        /// <summary>
        /// Chama informação de parâmetro
        /// </summary>
        /// <param name="sender">Plugin executor</param>
        /// <param name="e">Informações</param>
        /// <returns>Valor armazenado, podendo ser local ou global</returns>
        private string funcEventGetParameter(object sender, EventGetParameterEventArgs e)
        {
            clsDataParameter varclsDataParam = new clsDataParameter();

            //Processa parâmetro para usar o nome do plugin na tag
            IPlugin varclsCurrPlug = (IPlugin)sender;
            // The parameter name is prefixed with the plugin's name, so two plugins using the same
            // key do not collide.
            string varParameter = funcGetParameter(varclsCurrPlug, e.Param);

            // In e.Global, true and false choose the stored scope. The plugin waits synchronously
            // for the value.
            return Task.Run(async () => { return await varclsDataParam.funcGetAsync(varParameter, true, e.Global, false); }).Result;
        }

        /// <summary>
        /// Armazena valor em parâmetro
        /// </summary>
        /// <param name="sender">Plugin executor</param>
        /// <param name="e">Informações</param>
        /// <returns>Status da operação</returns>
        private bool funcEventSetParameter(object sender, EventSetParameterEventArgs e)
        {
            clsDataParameter varclsDataParam = new clsDataParameter();

            //Processa parâmetro para usar o nome do plugin na tag
            IPlugin varclsCurrPlug = (IPlugin)sender;
            string varParameter = funcGetParameter(varclsCurrPlug, e.Param);

            return Task.Run(async () => { return await varclsDataParam.funcSetAsync(varParameter, e.Value, e.Global, false); }).Result;
        }

        /// <summary>
        /// Monta o parâmetro que será usado para armazenar no banco de dados
        /// </summary>
        /// <param name="pclsPlugin">Plugin que foi chamado</param>
        /// <param name="pParam">Parametro informado</param>
        /// <returns>String a ser usada no Banco</returns>
        private string funcGetParameter(IPlugin pclsPlugin, string pParam)
        {
            //Busca o nome na lista de Plugins Sincronizados para então ter o nome correto
            //Usado no nome do parâmetro para não conflitar com outros informados pelo Fiscal.io
            pParam = funcGetByGuid(pclsPlugin.Guid).Name + "-" + pParam;
            // Spaces are stripped. For example, plugin "My Plug" with param "Last Run" becomes
            // "MyPlug-LastRun".
            pParam = clsFunction.funcClearAllSpaces(pParam);

            return pParam;
        }

        /// <summary>
        /// Processa Informação sobre Xml baixado pelo plugin
        /// </summary>
        /// <param name="sender">Plugin executor</param>
        /// <param name="e">Informações</param>
        /// <returns>Status</returns>
        private clsRetFunc funcEventSetChannelIn(object sender, EventSetChannelInEventArgs e)
        {
            IPlugin varclsPlugin = (IPlugin)sender;

            // The plugin is captured before Task.Run so that the sender is cast on the calling
            // thread.
            return Task.Run(async () => { return await funcEventSetChannelInItemAsync(varclsPlugin, e.Channel, e.XmlContent); }).Result;
        }

        /// <summary>
        /// Processa Informação sobre Xml baixado pelo plugin
        /// </summary>
        /// <param name="pclsPlugin">Plugin executor</param>
        /// <param name="pChannel">Canal de integração</param>
        /// <param name="pXmlContent">Xml a processar</param>
        /// <returns>Status</returns>
        private async Task<clsRetFunc> funcEventSetChannelInItemAsync(IPlugin pclsPlugin, string pChannel, string pXmlContent)
        {
            clsRetFunc varclsRetFunc = new clsRetFunc();

            try
            {
                //Carrega informações de configuração
                clsDataConfig varclsDataConfig = new clsDataConfig();
                // An empty key loads the general configuration that the XML factory needs.
                Configuration varclsCfg = await varclsDataConfig.funcGetItemByKeyAsync(string.Empty, true);

                //Carrega informações do canal de origem
                clsDataChannel varclsDataChannel = new clsDataChannel();
                Channel varclsChannel = await varclsDataChannel.funcGetItemByKeyAsync(pChannel);
                if (varclsChannel == null)
                    return new clsRetFunc() { Type = "E", Number = "9999", Message = "Canal de integração " + pChannel + " não encontrado." };

                //Converte XML para o objeto corretamente
                System.Xml.XmlDocument varclsDocXml = new System.Xml.XmlDocument();
                // Setting XmlResolver to null stops external entities and DTDs from being fetched
                // while loading.
                varclsDocXml.XmlResolver = null;
                // Whitespace is preserved so the document stays byte-for-byte as received.
                // Altering it could invalidate any signatures inside the document.
                varclsDocXml.PreserveWhitespace = true;
                varclsDocXml.LoadXml(pXmlContent);

                //Processa o XML passado, mas mantem basicamente tudo na estrutura de monitormento
                clsXmlFactory varclsFactoryXml = new clsXmlFactory();
                intXmlObject varclsXmlObject = await varclsFactoryXml.funcGetClassAsync(varclsCfg, varclsDocXml, false);

                //Se não gerou o Xml Object esta errado
                if (varclsXmlObject == null)
                    return new clsRetFunc() { Type = "E", Number = "9999", Message = "Conteúdo do XML inválido ou não interpretado pelo Fiscal.io Monitor." };

                //Gerar Configurações para  a chamada da rotina de Save
                bool varXmlJurVal = clsFunction.funcConvStrToBool(varclsChannel.DocInXmlJurVal);
                // ParDFeSource records the plugin name as the document's source.
                clsXmlObjOption varclsOption = new clsXmlObjOption() { ParXmlObject = varclsDocXml, ParChannel = varclsChannel, ParXmlJurVal = varXmlJurVal, ParDFeSource = pclsPlugin.Name, ParRetObject = false };

                //Processa Xml para interpretar informações corretamente e faz gravação
                //Processa apenas uma mensagem para saber se deu OK o processamento
                foreach (clsMessage varclsMessage in (await varclsXmlObject.funcSaveXmlObjAsync(varclsOption)).Messages)
                {
                    varclsRetFunc.Type = varclsMessage.Type;
                    varclsRetFunc.Number = varclsMessage.Number;
                    varclsRetFunc.Message = varclsMessage.Message;

                    break;
                }
            }
            catch (Exception ex)
            {
                // Every exception is turned into an error result, so nothing is thrown back into
                // the plugin.
                varclsRetFunc.Type = "E";
                varclsRetFunc.Number = "9999";
                varclsRetFunc.Message = ex.Message;
            }

            return varclsRetFunc;
        }

        #endregion
    }
}
