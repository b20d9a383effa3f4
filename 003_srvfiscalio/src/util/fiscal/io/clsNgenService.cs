/*
 * Runs the .NET native image generator (ngen) once per product version for two executables in the
 * running assembly's folder, then stores a registry marker so later starts skip the work. Errors
 * are collected into the returned clsReturn instead of being thrown.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

namespace util.fiscal.io
{
    public class clsNgenService
    {
        /// <summary>
        /// Exute a rotina Ngen do sistema operacional para otimizar a inicialização
        /// </summary>
        public static clsReturn funcExecuteNgenProcess()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The marker name is built from the product version, so a new version gets a new
                // name and ngen runs again.
                string varNgenParam = "NGEN_" + clsFunction.funcClearSpecialCaracter(Application.ProductVersion);
                varNgenParam = clsFunction.funcClearAllSpaces(varNgenParam).ToUpper();
                string varNgenParamValue = clsFunction.funcGetRegisterValue(varNgenParam, true, true);
                // Any non-empty stored value means this version was already processed.
                if (!string.IsNullOrEmpty(varNgenParamValue))
                {
                    return varclsReturnFunc;
                }
                clsReturn varNgenMonitor = funcExecuteNgenItem("monitor.exe");
                if (varNgenMonitor.HasError)
                {
                    varclsReturnFunc.AddRange(varNgenMonitor);
                }
                var varNgenMain = funcExecuteNgenItem("zalsaria_service.exe");
                if (varNgenMain.HasError)
                {
                    varclsReturnFunc.AddRange(varNgenMain);
                }
                // The marker is set even if either item reported an error. Only an exception
                // thrown in this method leaves it unset.
                clsFunction.funcSetRegisterValue(varNgenParam, "X", true);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Execute a rotina Ngen para um arquivo específico.
        /// Otimiza os arquivos Assemblys gerando código nativo.
        /// </summary>
        private static clsReturn funcExecuteNgenItem(string pFileName)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // ngen.exe is looked up in the current runtime's directory. If it is missing, the
                // item returns with no error.
                string varNgenApplication = RuntimeEnvironment.GetRuntimeDirectory();
                varNgenApplication = clsFunction.funcFixFilePath(varNgenApplication + "\\ngen.exe");
                if (!File.Exists(varNgenApplication))
                {
                    return varclsReturnFunc;
                }
                string varFileSource = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                varFileSource = clsFunction.funcFixFilePath(varFileSource + "\\" + pFileName);
                // A target executable that is not next to the running assembly is skipped without
                // an error.
                if (!File.Exists(varFileSource))
                {
                    return varclsReturnFunc;
                }
                string varPsInfoArgs = "Install \"" + varFileSource + "\"";
                ProcessStartInfo varPsInfo = new ProcessStartInfo();
                {
                    varPsInfo.FileName = varNgenApplication;
                    varPsInfo.Arguments = varPsInfoArgs;
                    varPsInfo.UseShellExecute = false;
                    varPsInfo.CreateNoWindow = true;
                }
                // The process is started without waiting, and its exit code is not read. Errors
                // here therefore come only from exceptions while starting it, not from ngen
                // failing later.
                Process.Start(varPsInfo);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
    }
}
