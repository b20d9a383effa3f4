/*
 * Manages the Windows services that process fiscal documents for company branches: it names and
 * numbers them, spreads branches across them by load, installs, removes, starts, stops, pauses and
 * kills them, and watches over them as a guardian. Service records come from clsDataWorkProc and
 * branch records from clsDataFilial. Branch assignment starts in funcExecuteLoadBalance or
 * funcDefineWorkProcAsync, goes through funcGetNextWorkIdent and funcGetWorkProcLoad, and ends by
 * saving the branch and resyncing its scan task. Whether server or local services exist is cached
 * in four static strings shared by every instance in the process, and funcResetBufferAsync clears
 * them. Service control goes through ServiceController and WMI, and each control method returns
 * its failures as messages in a clsReturn instead of throwing.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;
using util.fiscal.io;

#pragma warning disable CS1591
namespace srv.fiscal.io
{
    /// <summary>
    /// Its only instance state is the two data-access helpers, so callers can create instances
    /// freely. The four cache fields are static, so every instance in the process reads and clears
    /// the same values.
    /// </summary>
    public class clsWorkProcService
    {

        /// <summary>
        /// Reads and updates service records. Used by the numbering, presence, load and guardian
        /// code.
        /// </summary>
        private clsDataWorkProc varclsDataWorkProc = new clsDataWorkProc();
        /// <summary>
        /// Reads and updates branch records for load balancing and load counting.
        /// funcDefineWorkProcAsync saves through its own local instance instead.
        /// </summary>
        private clsDataFilial varclsDataFilial = new clsDataFilial();

        /// <summary>
        /// Static caches of the presence checks. Null means not yet computed, "X" records a
        /// positive database count and an empty string a zero count. They are set by
        /// funcHasFiscalServiceAsync and funcIsFiscalServiceAsync and cleared only by
        /// funcResetBufferAsync.
        /// </summary>
        private static String _HasFiscalServer;
        private static String _HasFiscalLocal;
        private static String _IsFiscalServer;
        private static String _IsFiscalLocal;

        /// <summary>
        /// Clears all four cached flags so the next Has or Is check queries the database again. It
        /// contains no await, so the returned task is already complete and its value is always
        /// true.
        /// </summary>
        public async Task<bool> funcResetBufferAsync()
        {

            _IsFiscalServer = null;
            _HasFiscalServer = null;

            _IsFiscalLocal = null;
            _HasFiscalLocal = null;

            return true;            

        }

        /// <summary>
        /// Builds the Windows service name from type and identity. "Server" gives the FISCAL-WORK
        /// prefix and any other type gives FISCAL-USER, e.g. Server with 007 gives FISCAL-WORK-007.
        /// funcHasServiceLinked searches for services by these prefixes.
        /// </summary>
        public String funcGetServiceName(String pSrvType, String pIdent)
        {
            String varReFunc = string.Empty;
            if (clsFunction.IsEqual(pSrvType, "Server"))
            {
                varReFunc = "FISCAL-WORK-" + pIdent;
            }
            else
            {
                varReFunc = "FISCAL-USER-" + pIdent;
            }

            return varReFunc;
        }

        /// <summary>
        /// Pads the number to a fixed width. Server "7" becomes "007" and any other type "7"
        /// becomes "U07". PadLeft leaves a longer number unchanged, and a null pIdent throws.
        /// </summary>
        public String funcGetIdentity(String pSrvType, String pIdent)
        {
            String varReFunc = string.Empty;
            if (clsFunction.IsEqual(pSrvType, "Server"))
            {
                varReFunc = pIdent.PadLeft(3, '0');
            }
            else
            {
                varReFunc = "U" + pIdent.PadLeft(2, '0');
            }

            return varReFunc;

        }

        /// <summary>
        /// Finds the first free identity for a new service of the given type. It walks numbers
        /// upward and skips any that are already in the service table or already installed as a
        /// Windows service.
        /// </summary>
        public async Task<String> funcGetNextAsync(String pSrvType)
        {

            String varIdentity = "";

            List<data.fiscal.io.WorkProc> varWorkProcList = await varclsDataWorkProc.funcGetListByTypeAsync(pSrvType);

            // Local identities have two digits after the U, so they stop at 99. Every other type
            // uses three digits and stops at 999.
            int varMaxWorkProc = 999;
            if (clsFunction.IsEqual(pSrvType, "Local"))
            {
                varMaxWorkProc = 99;
            }

            for (int varCounter = 1; varCounter <= varMaxWorkProc; varCounter++)
            {
                varIdentity = funcGetIdentity(pSrvType, String.Format("{0}", varCounter));

                // For Server records the identity may be stored unpadded or padded, so both "7"
                // and "007" count as taken. Other types are matched only on the padded form, such
                // as "U07".
                if (clsFunction.IsEqual(pSrvType, "Server"))
                {
                    if (varWorkProcList.Any(r => clsFunction.IsEqual(r.Ident, String.Format("{0}", varCounter)))){
                        continue;
                    }
                    else
                    {
                        if (varWorkProcList.Any(r => clsFunction.IsEqual(r.Ident, String.Format("{0}", varIdentity)))){
                            continue;
                        }
                    }
                }
                else
                {
                    if (varWorkProcList.Any(r => clsFunction.IsEqual(r.Ident, String.Format("{0}", varIdentity)))){
                        continue;
                    }
                }

                // Reading Status throws when no service with that name is installed. If the read
                // succeeds the number is in use, so the identity is cleared and the loop moves on.
                // The first name that throws breaks the loop, leaving varIdentity set to that free
                // identity.
                try
                {
                    ServiceController sc = new ServiceController(funcGetServiceName(pSrvType, varIdentity));
                    ServiceControllerStatus varStatus = sc.Status;
                    varIdentity = string.Empty;
                }
                catch (Exception)
                {
                    //the first to not have a service is our next id 
                    break;
                }

            }


            // Example: Server records "1" and "002" plus an installed FISCAL-WORK-003 make the
            // result "004".
            return varIdentity;

        }

        /// <summary>
        /// Redistributes every branch among the services of one type. It clears each branch's
        /// assignment for that type, saves it, then assigns branches one by one to the least loaded
        /// service. With no branches, or fewer than two services, it returns a warning and changes
        /// nothing. Any exception is added to the result and ActionDone stays false.
        /// </summary>
        public async Task<clsReturn> funcExecuteLoadBalance(String pSrvType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsMessage varclsMessage = null;
            try
            {
                await varclsDataFilial.funcResetBufferAsync();
                var varclsFilialList = await varclsDataFilial.funcGetListAsync(true, false);

                if (varclsFilialList.Count == 0)
                {
                    varclsMessage = new clsMessage("W", "8888", "Nenhuma empresa cadastrada para distribuição de carga.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                var varclsWorkProcList = await varclsDataWorkProc.funcGetListByTypeAsync(pSrvType);
                if (varclsWorkProcList.Count < 2)
                {
                    varclsMessage = new clsMessage("W", "8888", "Devem existir no minimo dois serviços para distribuir carga.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                //limpa a associação das filiais para uma nova distribuição da carga
                foreach (var varclsFilial in varclsFilialList)
                {
                    // Only the field for the given type is cleared, so balancing server services
                    // leaves local assignments as they are, and the reverse.
                    if (clsFunction.IsEqual(pSrvType, "Server"))
                    {
                        varclsFilial.WorkProcIdent = string.Empty;
                    }
                    else
                    {
                        varclsFilial.WorkProcLocal = string.Empty;
                    }

                    // Every branch is saved empty before any reassignment. funcGetWorkProcLoad
                    // counts branches per service through the data layer, so it does not start
                    // from the old distribution.
                    await varclsDataFilial.funcUpdateAsync(varclsFilial, false);
                }
                await varclsDataFilial.funcResetBufferAsync();


                foreach (var varclsFilial in varclsFilialList)
                {
                    // The assignment field is now empty, so each branch goes through the existence
                    // check and the least-loaded pick. Each pick is saved before the next branch,
                    // so later counts can include earlier picks.
                    await funcDefineWorkProcAsync(pSrvType, varclsFilial);
                }

                varclsReturnFunc.ActionDone = true;

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Assigns a branch to a server service and then to a local service. Both results are
        /// ignored and true is always returned.
        /// </summary>
        public async Task<bool> funcDefineWorkProcAsync(FilialView pclsFilial)
        {

            await funcDefineWorkProcAsync("Server", pclsFilial);
            await funcDefineWorkProcAsync("Local", pclsFilial);

            return true;

        }


        /// <summary>
        /// Keeps the branch's current service of the given type while that service exists.
        /// Otherwise it assigns the least loaded service, saves the branch and resyncs its document
        /// scan task. Returns false for a null branch or when no service is available, and true
        /// otherwise.
        /// </summary>
        public async Task<bool> funcDefineWorkProcAsync(String pSrvType, FilialView pclsFilial)
        {

            if (pclsFilial == null)
            {
                return false;
            }

            string varWorkProcIdentFunc = string.Empty;

            if (clsFunction.IsEqual(pSrvType, "Server"))
            {
                varWorkProcIdentFunc = pclsFilial.WorkProcIdent;
            }
            else
            {
                varWorkProcIdentFunc = pclsFilial.WorkProcLocal;
            }

            //se o serviço Responsável por executar os documentos desta esta filial já existir nada a fazer
            if (await varclsDataWorkProc.funcExistAsync(varWorkProcIdentFunc))
            {
                return true;
            }

            //pegar o próximo servidor disponível
            varWorkProcIdentFunc = await funcGetNextWorkIdent(pSrvType);

            // An empty identity means funcGetWorkProcLoad found no candidate service, so the
            // branch is neither changed nor saved.
            if (clsFunction.IsEmpty(varWorkProcIdentFunc))
            {
                return false;
            }

            //atualizo a filial com o serviço de trabalho nos dois registros (principal e busca)
            clsDataFilial varclsDataFilial = new clsDataFilial();
            if (clsFunction.IsEqual(pSrvType, "Server"))
            {
                pclsFilial.WorkProcIdent = varWorkProcIdentFunc;
            }
            else
            {
                pclsFilial.WorkProcLocal = varWorkProcIdentFunc;
            }

            await varclsDataFilial.funcUpdateAsync(pclsFilial, false);

            // The scan task is synced with the server-presence flag read through the static cache.
            // That flag keeps its first computed value until funcResetBufferAsync clears it.
            bool varHasFiscalServerFunc = await funcHasFiscalServerAsync();
            clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();
            await varclsTaskScheduler.funcSyncTaskToScanDocAsync(pclsFilial, varHasFiscalServerFunc);

            return true;

        }

        /// <summary>
        /// Returns the identity at the head of the load ordering, or an empty string when no
        /// candidate exists.
        /// </summary>
        private async Task<String> funcGetNextWorkIdent(String pSrvType)
        {

            var varWorkLoad = await funcGetWorkProcLoad(pSrvType);

            var varWorkProcFunc = varWorkLoad.FirstOrDefault();

            if (varWorkProcFunc != null)
            {
                return varWorkProcFunc.WorkProc;
            }

            return string.Empty;
        }



        /// <summary>
        /// Builds one load entry per candidate service of the given type. TotItems counts the
        /// branches assigned to the service, and WorkLoad sums their NFe, CTe and MDFe NSU values
        /// converted to long.
        /// </summary>
        private async Task<IOrderedEnumerable<clsObjWorkLoad>> funcGetWorkProcLoad(String pSrvType)
        {

            List<data.fiscal.io.WorkProc> varWorkProcList = await varclsDataWorkProc.funcGetListByTypeAsync(pSrvType);

            //o ultimo é do tipo dois === manutenção 100% dedicado ====, não corre o risco de ser excluido. 
            if (varWorkProcList.Count > 1)
            {
                // With two or more services the last one in the list is never a candidate, so for
                // services A, B and C only A and B can receive branches. A single service stays a
                // candidate.
                varWorkProcList.RemoveAt(varWorkProcList.Count - 1);
            }

            List<clsObjWorkLoad> varWorkLoadList = new List<clsObjWorkLoad>();
            foreach (data.fiscal.io.WorkProc varclsWorkProc in varWorkProcList)
            {

                var varclsWorkLoad = new clsObjWorkLoad();
                varclsWorkLoad.WorkProc = varclsWorkProc.Ident;

                var varFilialList = await varclsDataFilial.funcGetListByWorkProcAsync(pSrvType, varclsWorkProc.Ident);

                foreach (var varclsFilial in varFilialList)
                {
                    varclsWorkLoad.TotItems += 1;
                    varclsWorkLoad.WorkLoad += varclsFilial.NSUNFe.funcConvStrToLong();
                    varclsWorkLoad.WorkLoad += varclsFilial.NSUCTe.funcConvStrToLong();
                    varclsWorkLoad.WorkLoad += varclsFilial.NSUMDFe.funcConvStrToLong();
                }

                varWorkLoadList.Add(varclsWorkLoad);
            }

            // LINQ OrderBy is a stable sort, so the second OrderBy makes branch count the primary
            // key and keeps the WorkLoad order among ties. Example: A with 2 branches and load
            // 500, B with 2 and load 300, C with 3 and load 10 order as B, A, C, so B is chosen.
            var varWorkLoadOrder = varWorkLoadList.OrderBy(r => r.WorkLoad).OrderBy(r => r.TotItems);

            return varWorkLoadOrder;
        }

        /// <summary>
        /// Per-service tally used only to rank candidates in funcGetWorkProcLoad.
        /// </summary>
        private class clsObjWorkLoad
        {
            public String WorkProc { get; set; }
            public long WorkLoad { get; set; }
            public int TotItems { get; set; }
        }


        /* verifica se a emprsa tem serviços */
        public async Task<bool> funcHasFiscalServerAsync()
        {
            // No server name is passed, so every server service counts regardless of machine.
            return await funcHasFiscalServiceAsync("Server");
        }

        public async Task<bool> funcHasFiscalLocalAsync()
        {
            // Local services are counted only under this machine's name.
            return await funcHasFiscalServiceAsync("Local", Environment.MachineName);
        }

        /// <summary>
        /// Reports whether the database has services of the given type, optionally for one server
        /// name. A local database type answers false before any cache is read. Otherwise a cached
        /// flag for the type is returned when set, and the first real query stores its answer until
        /// funcResetBufferAsync clears it.
        /// </summary>
        public async Task<bool> funcHasFiscalServiceAsync(String pSrvType, String pServerName = "")
        {

            if (new clsDbaFactory().funcIsLocalDba()){
                return false;
            }
            if (clsFunction.IsEqual(pSrvType, "Server") && _HasFiscalServer != null){
                return _HasFiscalServer.funcConvStrToBool();
            }
            if (clsFunction.IsEqual(pSrvType, "Local") && _HasFiscalLocal != null){
                return _HasFiscalLocal.funcConvStrToBool();
            }

            long varCountFunc = 0;
            string varIsHasFiscal = string.Empty;

            //verifico se existe algum serviço
            if (clsFunction.IsEqual(pSrvType, "Server")){

                // The cached flag is keyed only by type. Whichever Server query runs first, with
                // or without a server name, answers every later Server call until the cache is
                // reset.
                if (clsFunction.IsEmpty(pServerName)){
                    varCountFunc = await varclsDataWorkProc.funcGetTotalByTypeAsync("Server");
                }
                else{
                    varCountFunc = await varclsDataWorkProc.funcGetTotalByServerAsync("Server", pServerName);
                }

                if (varCountFunc <= 0){
                    varIsHasFiscal = _HasFiscalServer = "";
                }
                else{
                    varIsHasFiscal = _HasFiscalServer = "X";
                }
            }else{
                // Any type other than Server is handled and cached as Local, using this machine's
                // name when no name is given.
                string varServerNameLocal = !clsFunction.IsEmpty(pServerName) ? pServerName : Environment.MachineName;
                varCountFunc = await varclsDataWorkProc.funcGetTotalByServerAsync("Local", varServerNameLocal);
                if (varCountFunc <= 0){
                    varIsHasFiscal = _HasFiscalLocal = "";
                }
                else{
                    varIsHasFiscal = _HasFiscalLocal = "X";
                }
            }

            return varIsHasFiscal.funcConvStrToBool();

        }

        /*verifica se o Zalsaria Server presente nesta máquina*/
        public async Task<bool> funcIsFiscalServerAsync()
        {
            // Checks for a server service registered under this machine's name.
            return await funcIsFiscalServiceAsync("Server", Environment.MachineName);
        }

        public async Task<bool> funcIsFiscalLocalAsync()
        {
            return await funcIsFiscalServiceAsync("Local", Environment.MachineName);
        }

        /// <summary>
        /// Like funcHasFiscalServiceAsync, but always filtered by server name and without the
        /// local-database shortcut. Its own two caches are keyed only by type, so the server name
        /// asked first decides the cached answer until reset.
        /// </summary>
        public async Task<bool> funcIsFiscalServiceAsync(String pSrvType, String pServerName)
        {

            if (clsFunction.IsEqual(pSrvType, "Server") && _IsFiscalServer != null){
                return _IsFiscalServer.funcConvStrToBool();
            }          
            if (clsFunction.IsEqual(pSrvType, "Local") && _IsFiscalLocal != null){
                return _IsFiscalLocal.funcConvStrToBool();
            }

            long varCountFunc = await varclsDataWorkProc.funcGetTotalByServerAsync(pSrvType, pServerName);

            string varIsFiscalServiceFunc = string.Empty;
            if (clsFunction.IsEqual(pSrvType, "Server"))
            {
                if (varCountFunc <= 0){
                    varIsFiscalServiceFunc = _IsFiscalServer = "";
                }else{
                    varIsFiscalServiceFunc = _IsFiscalServer = "X";
                }
            }
            else{
                if (varCountFunc <= 0){
                    varIsFiscalServiceFunc = _IsFiscalLocal = "";
                }
                else{
                    varIsFiscalServiceFunc = _IsFiscalLocal = "X";
                }
            }

            return varIsFiscalServiceFunc.funcConvStrToBool();
        }

        /// <summary>
        /// Decides whether a service record belongs to this computer. It is true when SrvName
        /// matches the machine name or SrvAddr matches this machine's internal IP. Both names are
        /// upper-cased, and null record fields are read as empty strings.
        /// </summary>
        public bool funcIsCurrentMachine(WorkProc pclsWorkProc)
        {

            //verifica pelo nome da maquina
            string varMachineDev = Environment.MachineName.ToUpper();

            //verifica pelo IP
            string varLocalIp = clsFunction.funcGetInternalIp();


            string varSrvName = clsFunction.funcGetValue(pclsWorkProc.SrvName, "").ToUpper();
            string varSrvAddr = clsFunction.funcGetValue(pclsWorkProc.SrvAddr, "").ToUpper();

            if (clsFunction.IsEqual(varMachineDev, varSrvName, true))
            {
                return true;
            }

            if (clsFunction.IsEqual(varLocalIp, varSrvAddr))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills StatCode and StatDesc on the given record from the live Windows service status and
        /// returns the same object. Records for other machines come back unchanged, because
        /// ServiceController here queries the local computer.
        /// </summary>
        public WorkProc funcGetStatus(WorkProc pclsWorkProc)
        {
            if (!funcIsCurrentMachine(pclsWorkProc))
            {
                return pclsWorkProc;
            }

            ServiceControllerStatus varStatus;
            // Status throws for a missing service. The fallback 0 matches no
            // ServiceControllerStatus value, so StatCode becomes "0" and the description falls
            // through to not installed.
            try
            {
                ServiceController sc = new ServiceController(pclsWorkProc.Name);
                varStatus = sc.Status;
            }
            catch (Exception)
            {
                //assume o not install
                varStatus = 0;
            }

            // StatCode holds the numeric enum value: Stopped gives "1" and Running gives "4".
            // funcGuardianItemAsync tests for "1".
            pclsWorkProc.StatCode = ((int)varStatus).ToString();

            if (varStatus.Equals(ServiceControllerStatus.Running))
            {
                pclsWorkProc.StatDesc = "Em execução";
            }
            else if (varStatus.Equals(ServiceControllerStatus.Stopped))
            {
                pclsWorkProc.StatDesc = "Parado";
            }
            else if (varStatus.Equals(ServiceControllerStatus.StopPending))
            {
                pclsWorkProc.StatDesc = "Parada Pendente";
            }
            else if (varStatus.Equals(ServiceControllerStatus.Paused))
            {
                pclsWorkProc.StatDesc = "Em Pausa";
            }
            else if (varStatus.Equals(ServiceControllerStatus.PausePending))
            {
                pclsWorkProc.StatDesc = "Pausa Pendente";
            }
            else if (varStatus.Equals(ServiceControllerStatus.StartPending))
            {
                pclsWorkProc.StatDesc = "Execução Pendente";
            }
            else
            {
                pclsWorkProc.StatDesc = "Não instalado";
            }


            return pclsWorkProc;
        }

        /// <summary>
        /// Installs the service described by the record, running as LocalSystem with automatic
        /// start, and passes the database settings on its command line. Local database types are
        /// refused with an error. A missing executable returns an empty result, and install
        /// failures become an error message. The static caches are cleared at the end except after
        /// the two early returns.
        /// </summary>
        public clsReturn funcInstall(WorkProc pclsWorkProc)
        {

            clsReturn varReturn = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();
            clsDbaFactory varclsDbaFactoryLittle = new clsDbaFactory();

            string varTypeFunc = varclsDbaFactoryLittle.funcGetDbaType();

            if (varclsDbaFactoryLittle.funcIsLocalDba())
            {
                string varMessageFunc = string.Format("Tipo de banco de dados {0} não permitido no Zalsaria Server.", varTypeFunc);
                varReturn.AddError("9999", varMessageFunc, null);
                return varReturn;
            }

            System.ServiceProcess.ServiceProcessInstaller ProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            ProcessInstaller.Account = ServiceAccount.LocalSystem;

            System.ServiceProcess.ServiceInstaller varServiceInstaller = new System.ServiceProcess.ServiceInstaller();

            string fscmdfName = string.Empty;

            // Server records use one executable and every other type uses the local one.
            // clsFileManager resolves the full path.
            if (clsFunction.IsEqual(pclsWorkProc.SrvType, "Server")) {
                fscmdfName = "zalsaria_service.exe";
            }
            else
            {
                fscmdfName = "local_zalsaria.exe";
            }

            string asseblyPathFunc = varclsFileManager.funcGetSrvPathFile(fscmdfName);

            if (!System.IO.File.Exists(asseblyPathFunc))
            {
                return varReturn;
            }

            //create the connectionstring and encrypt
            string dbaConstrFunc = varclsDbaFactoryLittle.funcGetDbaCStr();
            clsSecurity varclsSecurity = new clsSecurity();
            // The connection string is encrypted before it goes on the command line.
            // funcIsRelatedToThisDba repeats the same encryption call to find this database in a
            // service path.
            dbaConstrFunc = varclsSecurity.funcEncryptTextSymetric(dbaConstrFunc, false);

            //using commandline to install the service
            string cmdPath = "/assemblypath=" + asseblyPathFunc;
            // Each option is appended inside the /assemblypath value, so WORKPROC, DBATYPE,
            // DBACONSTR, DBANAME, DBADESC and DBAGUID end up in the path registered for the
            // service. The PathName checks in funcIsRelatedToThisDba and funcHasServiceLinked
            // search that path.
            cmdPath += " \"/[WORKPROC=" + pclsWorkProc.Name;
            cmdPath += " \"/DBATYPE=" + varclsDbaFactoryLittle.funcGetDbaType();
            cmdPath += " \"/DBACONSTR=" + dbaConstrFunc;
            cmdPath += " \"/DBANAME=" + varclsDbaFactoryLittle.funcGetDbaName();
            cmdPath += " \"/DBADESC=" + varclsDbaFactoryLittle.funcGetDbaDesc();
            cmdPath += " \"/DBAGUID=" + varclsDbaFactoryLittle.funcGetDbaGuid();

            string[] cmdList = { cmdPath };
            System.Configuration.Install.InstallContext Context = new System.Configuration.Install.InstallContext("", cmdList);
            varServiceInstaller.Context = Context;

            varServiceInstaller.DisplayName = pclsWorkProc.Name; //displays in services.msc
            varServiceInstaller.Description = "Zalsaria : Segurança, Agilidade e Conformidade. : " + varclsDbaFactoryLittle.funcGetDbaDesc(); //displays as service description in services.msc (only win8+)
            varServiceInstaller.ServiceName = pclsWorkProc.Name;  
            varServiceInstaller.StartType = ServiceStartMode.Automatic;
            // Parent links the service to the process installer, which supplies the LocalSystem
            // account set above.
            varServiceInstaller.Parent = ProcessInstaller;

            ListDictionary state = new ListDictionary();

            //install the service
            try
            {
                varServiceInstaller.Install(state);
            }
            catch (Exception exp)
            {
                string varMessageFunc = "Erro ao instalar o serviço." + exp.Message;
                varReturn.AddMessage(new clsMessage("E", "9999", varMessageFunc, exp, ""));
            }

            //forca recarregar todos os Serviços
            funcResetBufferAsync();

            return varReturn;

        }

        /// <summary>
        /// Removes the Windows service with the record's name through ServiceInstaller, which needs
        /// only the name. A failure becomes an error message, and the static caches are cleared
        /// afterwards in either case.
        /// </summary>
        public clsReturn funcUninstall(WorkProc pclsWorkProc)
        {

            clsReturn varReturn = new clsReturn();

            System.ServiceProcess.ServiceInstaller varServiceInstaller = new System.ServiceProcess.ServiceInstaller();

            System.Configuration.Install.InstallContext Context = new System.Configuration.Install.InstallContext("", null);
            varServiceInstaller.Context = Context;
            varServiceInstaller.ServiceName = pclsWorkProc.Name;

            try
            {
                varServiceInstaller.Uninstall(null);
            }
            catch (Exception exp)
            {
                string varMessageFunc = "Erro ao desinstalar o serviço." + exp.Message;
                varReturn.AddMessage(new clsMessage("E", "9999", varMessageFunc, exp, ""));
            }

            //forca recarregar todos os Serviços
            funcResetBufferAsync();

            return varReturn;
        }

        /// <summary>
        /// Starts the service and waits up to 30 seconds for Running. An exception from Start, or
        /// the wait timing out, comes back as an error message instead of being thrown.
        /// </summary>
        public clsReturn funcStart(WorkProc pclsWorkProc)
        {

            clsReturn varReturn = new clsReturn();

            ServiceController varServiceController = new ServiceController(pclsWorkProc.Name);
            TimeSpan varServiceManagerTimeOut = TimeSpan.FromMilliseconds(30000);

            try
            {
                varServiceController.Start();
                varServiceController.WaitForStatus(ServiceControllerStatus.Running, varServiceManagerTimeOut);
            }
            catch (System.Exception exp)
            {
                string varMessageFunc = "Erro ao iniciar o serviço." + exp.Message;
                varReturn.AddMessage(new clsMessage("E", "9999", varMessageFunc, exp, ""));
            }

            return varReturn;
        }

        /// <summary>
        /// Stops the service and waits up to 30 seconds for Stopped. Failures and timeouts come
        /// back as error messages in the result.
        /// </summary>
        public clsReturn funcStop(WorkProc pclsWorkProc)
        {

            clsReturn varReturn = new clsReturn();

            ServiceController varServiceController = new ServiceController(pclsWorkProc.Name);
            TimeSpan varServiceManagerTimeOut = TimeSpan.FromMilliseconds(30000);

            try
            {
                varServiceController.Stop();
                varServiceController.WaitForStatus(ServiceControllerStatus.Stopped, varServiceManagerTimeOut);
            }
            catch (System.Exception exp)
            {
                string varMessageFunc = "Erro ao parar o serviço." + exp.Message;
                varReturn.AddMessage(new clsMessage("E", "9999", varMessageFunc, exp, ""));
            }

            return varReturn;
        }

        /// <summary>
        /// Pauses the service and waits up to 30 seconds for Paused. A service that does not accept
        /// pause makes Pause throw, which also comes back as an error.
        /// </summary>
        public clsReturn funcPause(WorkProc pclsWorkProc)
        {

            clsReturn varReturn = new clsReturn();

            ServiceController varServiceController = new ServiceController(pclsWorkProc.Name);
            TimeSpan varServiceManagerTimeOut = TimeSpan.FromMilliseconds(30000);

            try
            {
                varServiceController.Pause();
                varServiceController.WaitForStatus(ServiceControllerStatus.Paused, varServiceManagerTimeOut);
            }
            catch (System.Exception exp)
            {
                string varMessageFunc = "Erro ao pausar o serviço." + exp.Message;
                varReturn.AddMessage(new clsMessage("E", "9999", varMessageFunc, exp, ""));
            }

            return varReturn;
        }

        /// <summary>
        /// Tells whether the installed service with the record's name was set up for the current
        /// database. It reads the service's registered path through WMI and looks for the database
        /// GUID, then the description, then the encrypted connection string. The first match ends
        /// the search; no such service, or no match, gives false.
        /// </summary>
        public bool funcIsRelatedToThisDba(WorkProc pclsWorkProc)
        {

            bool varIsRelated = false;
            clsDbaFactory varclsDbaFactory = new clsDbaFactory();


            string varCStrCrypt = varclsDbaFactory.funcGetDbaCStr();
            clsSecurity varclsSecurity = new clsSecurity();
            varCStrCrypt = varclsSecurity.funcEncryptTextSymetric(varCStrCrypt, false);
                                
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (clsFunction.IsEqual(clsFunction.funcGetValue(service.ServiceName, ""), pclsWorkProc.Name))
                {
                    // PathName of the Win32_Service entry holds the executable path followed by
                    // the options funcInstall appended.
                    ManagementObject _service = new ManagementObject("Win32_service.Name='"+ service.ServiceName + "'");
                    if (_service != null)
                    {
                        string varPathName = clsFunction.funcGetValue(_service.GetPropertyValue("PathName"), ""); ;
                        if (clsFunction.Contains(varPathName, varclsDbaFactory.funcGetDbaGuid()))
                        {
                            varIsRelated = true;
                            break;
                        }
                        else if (clsFunction.Contains(varPathName, varclsDbaFactory.funcGetDbaDesc()))
                        {
                            varIsRelated = true;
                            break;
                        }
                        else if (clsFunction.Contains(varPathName, varCStrCrypt))
                        {
                            varIsRelated = true;
                            break;
                        }
                    }
                }
            }

            return varIsRelated;
        }

        /// <summary>
        /// Tells whether any service whose name carries one of the two fiscal prefixes has the
        /// given database GUID in its path. An empty GUID returns false without enumerating
        /// services.
        /// </summary>
        public bool funcHasServiceLinked(String pDbaGuid)
        {

            bool varIsLinked = false;

            if (clsFunction.IsEmpty(pDbaGuid))
            {
                return varIsLinked;
            }

            ServiceController[] varServices = ServiceController.GetServices();
            if (varServices == null)
            {
                return varIsLinked;
            }

            foreach (ServiceController service in varServices)
            {
                if (clsFunction.Contains(clsFunction.funcGetValue(service.ServiceName, ""), "FISCAL-WORK", "FISCAL-USER", false))
                {
                    ManagementObject _service = new ManagementObject("Win32_service.Name='" + service.ServiceName + "'");
                    if (_service != null)
                    {
                        String varPathName = clsFunction.funcGetValue(_service.GetPropertyValue("PathName"), "");
                        if (clsFunction.Contains(varPathName, pDbaGuid))
                        {
                            varIsLinked = true;
                            break;
                        }

                    }
                }
            }

            return varIsLinked;
        }

        /// <summary>
        /// Forcibly ends the process hosting the service, found through the ProcessId of its
        /// Win32_Service entry. WMI reports 0 for a service with no running process, and that case
        /// returns an empty result. Lookup and kill failures become an error message.
        /// </summary>
        public clsReturn funcKill(WorkProc pclsWorkProc)
        {
            clsReturn varReturn = new clsReturn();
            TimeSpan varServiceManagerTimeOut = TimeSpan.FromMilliseconds(30000);

            try
            {

                ManagementObject varManagementObject = new ManagementObject("Win32_service.Name='" + pclsWorkProc.Name + "'");
                if (varManagementObject == null)
                {
                    return varReturn;
                }

                object varprocessIdFunc = varManagementObject.GetPropertyValue("ProcessId");
                if (varprocessIdFunc == null)
                {
                    return varReturn;
                }


                int varProcessId = clsFunction.funcConvStrToInt(varprocessIdFunc.ToString());

                if (varProcessId <= 0)
                {
                    return varReturn;
                }

                Process varProcessFunc = Process.GetProcessById(varProcessId);

                if (varProcessFunc == null)
                {
                    return varReturn;
                }

                varProcessFunc.Kill();

            }
            catch (System.Exception exp)
            {
                string varMessageFunc = "Erro ao derrubar(kill) o serviço." + exp.Message;
                varReturn.AddMessage(new clsMessage("E", "9999", varMessageFunc, exp, ""));
            }

            return varReturn;
        }
        /// <summary>
        /// Resumes a paused service and waits up to 30 seconds for Running. Failures and timeouts
        /// come back as error messages in the result.
        /// </summary>
        public clsReturn funcContinue(WorkProc pclsWorkProc)
        {

            clsReturn varReturn = new clsReturn();

            ServiceController varServiceController = new ServiceController(pclsWorkProc.Name);
            TimeSpan varServiceManagerTimeOut = TimeSpan.FromMilliseconds(30000);

            try
            {
                varServiceController.Continue();
                varServiceController.WaitForStatus(ServiceControllerStatus.Running, varServiceManagerTimeOut);
            }
            catch (System.Exception exp)
            {
                string varMessageFunc = "Erro ao continuar o serviço." + exp.Message;
                varReturn.AddMessage(new clsMessage("E", "9999", varMessageFunc, exp, ""));
            }

            return varReturn;
        }


        /// <summary>
        /// Runs one guardian pass over the services of the type in name order, skipping the calling
        /// service and services of other machines. Each item's messages are merged into one result.
        /// A failure reading the list ends the pass with an error message.
        /// </summary>
        public async Task<clsReturn> funcGuardianCheckAsync(NLog.ILogger pclsLogger, String pSrvType, String pServiceName)
        {

            clsReturn varclsReturnFunc = new clsReturn();



            try
            {

                var varWorkProcList = await varclsDataWorkProc.funcGetListByTypeAsync(pSrvType);

                var varWorkProcOrderList = varWorkProcList.OrderBy(r => r.Name);

                foreach (var varclsWorkProc in varWorkProcOrderList)
                {

                    //desconsiderar se for Self
                    if (clsFunction.IsEqual(varclsWorkProc.Name, pServiceName, true))
                    {
                        continue;
                    }

                    //verifica se esse serviço pertence a esta máquina
                    if (!funcIsCurrentMachine(varclsWorkProc))
                    {
                        continue;
                    }

                    // funcGuardianItemAsync catches its own exceptions, so one failing service
                    // does not stop the pass for the rest.
                    clsReturn varclsReturnItem = await funcGuardianItemAsync(pclsLogger, varclsWorkProc);

                    varclsReturnFunc.AddRange(varclsReturnItem);


                }


            }
            catch (System.Exception exp)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", exp.Message, exp, ""));
            }



            return varclsReturnFunc;

        }

        /// <summary>
        /// Checks one service and acts on it. A stopped service is started. Otherwise a service
        /// whose last stop check is over 12 hours old is stopped and restarted, or one whose last
        /// pause check is over an hour old is paused and continued. If the stop or pause fails, the
        /// process is killed and started again. After a successful action the check timestamps are
        /// saved.
        /// </summary>
        private async Task<clsReturn> funcGuardianItemAsync(NLog.ILogger pclsLogger, WorkProc pclsWorkProc)
        {

            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                // The clone keeps the record as it was read, so funcUpdateAsync receives both the
                // original and the changed values.
                WorkProc varclsWorkProcInicial = pclsWorkProc.GetClone();

                // funcGetStatus returns the object it was given, so varclsWorkProc and
                // pclsWorkProc are one instance and each later refresh updates both.
                WorkProc varclsWorkProc = funcGetStatus(pclsWorkProc);

                // Status code before any action. After a start it is compared with the new code to
                // see whether the state changed.
                string varWorkProcStatCode = varclsWorkProc.StatCode;

                string varStatusGuardian = string.Empty;

                // The record is stamped with this machine's name and IP, so the saved row shows
                // where the guardian ran.
                varclsWorkProc.SrvName = Environment.MachineName;
                varclsWorkProc.SrvAddr = clsFunction.funcGetInternalIp();


                //Stop
                if (clsFunction.IsEqual(varclsWorkProc.StatCode, "1"))
                {

                    // StatCode "1" is ServiceControllerStatus.Stopped.
                    pclsLogger.Warn("Zalsaria Guardian - Serviço ( " + varclsWorkProc.Name + " ) está parado.");
                    pclsLogger.Warn("Zalsaria Guardian - Tentando iniciar o serviço ( " + varclsWorkProc.Name + " ).");

                    varStatusGuardian = "START";
                    clsReturn varclsReturnItemFunc = funcStart(varclsWorkProc);
                    if (varclsReturnItemFunc.HasError)
                    {
                        pclsLogger.Warn("Zalsaria Guardian - Erro ao iniciar o serviço ( " + varclsWorkProc.Name + " )." + varclsReturnItemFunc.funcGetAllMessageResult(true));
                    }

                    varclsWorkProc = funcGetStatus(pclsWorkProc);
                    // Any change from the stopped code counts as success, including StartPending.
                    if (!varclsWorkProc.StatCode.Equals(varWorkProcStatCode)) {
                        pclsLogger.Warn("Zalsaria Guardian - Serviço ( " + varclsWorkProc.Name + " ) inicado com sucesso.");
                    }
                    else
                    {
                        pclsLogger.Error("Zalsaria Guardian - Não foi possível iniciar o ( " + varclsWorkProc.Name + " ).");
                    }

                    // A failed start clears the action, so no timestamps are saved and the next
                    // pass tries again.
                    if (varclsReturnItemFunc.HasError)
                    {
                        varStatusGuardian = string.Empty;
                    }
                }
                else
                {

                    //Stop
                    DateTime varDateTimeDtCkStop = varclsWorkProc.DtCkStop.funcGetDateTime().AddHours(12);

                    //Pause
                    DateTime varDateTimeDtCkCkPause = varclsWorkProc.DtCkPause.funcGetDateTime().AddHours(1);

                    // Example: DtCkStop 08:00 and now 21:00 gives 20:00, which has passed, so the
                    // service is stopped. With DtCkStop 10:00 it has not passed, and a DtCkPause
                    // of 19:30 then triggers a pause because 20:30 has passed.
                    clsReturn varclsReturnItemFunc = new clsReturn();
                    string operStopPause = "";
                    string operStopPauseT = "";

                    //Stop
                    if (varDateTimeDtCkStop < DateTime.Now)
                    {
                        varclsReturnItemFunc = funcStop(varclsWorkProc);
                        varStatusGuardian = "STOP";
                        operStopPause = "parar";
                        operStopPauseT = "iniciado";
                    }
                    //Pause
                    else if (varDateTimeDtCkCkPause < DateTime.Now)
                    {
                        varclsReturnItemFunc = funcPause(varclsWorkProc);
                        varStatusGuardian = "PAUSE";

                        operStopPause = "pausar";
                        operStopPauseT = "continuado";

                    }
                    else
                    {
                        // Neither interval has elapsed, so nothing is done and nothing is saved.
                        return varclsReturnFunc;
                    }

                    // After a failed stop or pause the process is killed and the case is treated
                    // as a stop, so the next step starts the service instead of continuing it.
                    if (varclsReturnItemFunc.HasError)
                    {
                        pclsLogger.Warn("Zalsaria Guardian - Erro ao " + operStopPause + " o serviço ( " + varclsWorkProc.Name + " )." + varclsReturnItemFunc.funcGetAllMessageResult(true));
                        //Tenta Derrubar esse serviço
                        clsReturn varclsReturnItemKill = funcKill(varclsWorkProc);
                        if (varclsReturnItemKill.HasError)
                        {
                            pclsLogger.Warn("Zalsaria Guardian - Erro ao derrubar(kill) o serviço ( " + varclsWorkProc.Name + " )." + varclsReturnItemKill.funcGetAllMessageResult(true));
                        }
                        else
                        {
                            pclsLogger.Warn("Zalsaria Guardian - Serviço ( " + varclsWorkProc.Name + " ) derrubado(kill) com sucesso.");
                        }


                        varStatusGuardian = "STOP";
                        operStopPause = "parar";
                        operStopPauseT = "iniciado";
                    }


                    // A stop, clean or by kill, is followed by a start, and a pause by a continue.
                    if (clsFunction.IsEqual(varStatusGuardian, "STOP"))
                    {
                        varclsReturnItemFunc = funcStart(varclsWorkProc);
                    }
                    else
                    {
                        varclsReturnItemFunc = funcContinue(varclsWorkProc);
                    }


                    if (varclsReturnItemFunc.HasError)
                    {
                        pclsLogger.Warn("Zalsaria Guardian - Erro ao " + operStopPauseT + " o serviço ( " + varclsWorkProc.Name + " )." + varclsReturnItemFunc.funcGetAllMessageResult(true));
                    }
                    else
                    {
                        pclsLogger.Warn("Zalsaria Guardian - Serviço ( " + varclsWorkProc.Name + " ) " + operStopPauseT + " com sucesso.");
                    }


                    // A failed restart clears the action, so the timestamps stay unchanged and the
                    // service is retried on the next pass.
                    if (varclsReturnItemFunc.HasError)
                    {
                        varStatusGuardian = string.Empty;
                    }


                }


                // Refreshes StatCode and StatDesc so the saved record shows the state after the
                // action.
                varclsWorkProc = funcGetStatus(pclsWorkProc);

                bool varHasUpdate = false;
                // A start or stop resets both timers, so the next forced stop is 12 hours away and
                // the next pause one hour away. A pause resets only the pause timer.
                if (clsFunction.IsEqual(varStatusGuardian, "STOP", "START", false))
                {
                    varclsWorkProc.DtCkStop = varclsWorkProc.DtCkPause = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    varHasUpdate = true;
                }
                else if (clsFunction.IsEqual(varStatusGuardian, "PAUSE"))
                {
                    varclsWorkProc.DtCkPause = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    varHasUpdate = true;
                }



                if (varHasUpdate)
                {
                    // Runs only after a successful action. The initial clone is passed together
                    // with the changed record.
                    await varclsDataWorkProc.funcUpdateAsync(varclsWorkProc, varclsWorkProcInicial);
                }




            }
            catch (System.Exception exp)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", exp.Message, exp, ""));
            }



            return varclsReturnFunc;
        }


    }
}
