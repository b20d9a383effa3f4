namespace util.fiscal.io
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    public class clsWindowsHelper
    {
        private const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// The message id is registered at type load. Every process that registers the same name
        /// gets the same id, so a broadcast reaches any running copy that listens for it.
        /// </summary>
        public static readonly int WM_OPEN_WINDOW = RegisterWindowMessage("OPEN_WINDOW");

        public enum enReturn
        {
            enCloseApplication = 1,
            enOpenApplication = 2
        }

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        public static extern nint GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(int hWnd);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        private static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int GetWindowThreadProcessId(nint handle, out int processId);

        /// <summary>
        /// User32 - Get foreground window
        /// </summary>
        /// <returns></returns>
        public nint funcGetForegroundWindow()
        {
            return GetForegroundWindow();
        }

        /// <param name="hWnd"></param>
        /// <returns></returns>
        public bool bringAppToFront(int hWnd)
        {
            return SetForegroundWindow(hWnd);
        }

        public void funcShowInstance()
        {
            // Broadcasts to every top-level window. Only a window that handles WM_OPEN_WINDOW acts
            // on it.
            PostMessage(HWND_BROADCAST, clsWindowsHelper.WM_OPEN_WINDOW, 0, 0);
        }

        /// <param name="hWnd"></param>
        public void funcShowInstance(int hWnd)
        {
            PostMessage(hWnd, clsWindowsHelper.WM_OPEN_WINDOW, 0, 0);
        }

        /// <param name="pCurrent"></param>
        /// <returns></returns>
        public List<Process> funcGetProcesses(Process pCurrent)
        {
            var vList = new List<Process>();
            // The list leaves out the current process and any process in another session. It also
            // leaves out any process whose executable path differs, so only copies of this same
            // exe for this user are returned.
            foreach (var vProcess in Process.GetProcessesByName(pCurrent.ProcessName))
            {
                if (vProcess.Id == pCurrent.Id) continue;
                if (vProcess.SessionId != pCurrent.SessionId) continue;
                try
                {
                    // Reading MainModule can throw for a process that has exited or that this one
                    // cannot access. Such processes are skipped, not treated as matches.
                    if (!pCurrent.MainModule.FileName.Equals(vProcess.MainModule.FileName)) continue;
                }
                catch
                {
                    continue;
                }
                vList.Add(vProcess);
            }
            return vList;
        }

        /// <summary>
        /// Verificar se já existe uma instancia do Aplicativo sendo Executado
        /// </summary>
        /// <param name="pCurrent"></param>
        /// <param name="pMutex"></param>
        /// <param name="pLaunchedViaStartup"></param>
        /// <returns></returns>
        public enReturn funcCheckInstances(Process pCurrent, Mutex pMutex, bool pLaunchedViaStartup)
        {
            bool vMutexExiste = false;
            bool vIsFront = false;

            // 1 - Verificar se o Mutex está em aberto
            try
            {
                // A zero timeout tests the mutex without blocking. If the wait succeeds, this
                // process now owns the mutex. If the call throws, it counts as "no mutex open".
                if (!pMutex.WaitOne(TimeSpan.Zero, true)) vMutexExiste = true;
            }
            catch
            {
            }

            // A copy started at logon never takes over an existing one. It just exits.
            if (vMutexExiste & pLaunchedViaStartup)
            {
                // SE JÁ TEM UM MUTEX ABERTO E O APLICATIVO FOI INICIADO NA INICIALIZAÇÃO, CANCELAR
                return enReturn.enCloseApplication;
            }

            var vProcessList = funcGetProcesses(pCurrent);

            if (vProcessList.Count > 0 & pLaunchedViaStartup)
            {
                // SE JÁ EXISTE OUTRO PROCESSO COM ESSE CAMINHO E O APLICATIVO FOI INICIADO NA INICIALIZAÇÃO, CANCELAR
                return enReturn.enCloseApplication;
            }

            // For a manual launch, the existing copy is asked to show itself, and it gets 2
            // seconds to react before the window checks.
            if (vMutexExiste)
            {
                // SE NÃO FOI INICIADO NA INICIALIZAÇÃO PEDIR PARA ABRIR A JANELA
                funcShowInstance();
                Thread.Sleep(2000);
            }

            nint foreground;

            // vamos verificar se bate a janela na frente
            foreach (var vProcess in vProcessList)
            {
                // Finding any other copy counts as an existing instance, even if the mutex wait
                // succeeded.
                vMutexExiste = true;
                foreground = funcGetForegroundWindow();
                if (foreground.Equals(vProcess.MainWindowHandle))
                {
                    vIsFront = true;
                    break;
                }

                // vamos colocar a janela do processo na frente e verificar novamente
                bringAppToFront((int)vProcess.MainWindowHandle);
                Thread.Sleep(2000);

                // novamente verificar se está na frente
                foreground = funcGetForegroundWindow();
                if (foreground.Equals(vProcess.MainWindowHandle))
                {
                    vIsFront = true;
                    break;
                }

                // vamos enviar uma mensagem para o processo abrir a janela
                funcShowInstance((int)vProcess.MainWindowHandle);
                Thread.Sleep(2000);

                // novamente verificar se está na frente
                foreground = funcGetForegroundWindow();
                if (foreground.Equals(vProcess.MainWindowHandle))
                {
                    vIsFront = true;
                    break;
                }
            }

            // se não tinha um mutex com esse nome esse process é o PAI
            if (!vMutexExiste) return enReturn.enOpenApplication;

            // se a janela do outro processo ficou na frente, fechar este
            if (vIsFront) return enReturn.enCloseApplication;

            // vamos eliminar todos os processos e Falar que é o Pai
            vProcessList = funcGetProcesses(pCurrent);
            foreach (var vProcess in vProcessList)
            {
                try
                {
                    vProcess.CloseMainWindow();
                }
                catch
                { }
            }
            vProcessList = funcGetProcesses(pCurrent);
            foreach (var vProcess in vProcessList)
            {
                try
                {
                    vProcess.Kill();
                }
                catch
                { }
            }
            return enReturn.enOpenApplication;
        }

        /// <returns></returns>
        public bool isActiveApplication()
        {
            var activatedHandle = GetForegroundWindow();

            if (activatedHandle == IntPtr.Zero) return false; // No window is currently activated

            var procId = Process.GetCurrentProcess().Id;

            int activeProcId;
            // The return value is the thread id and is ignored. Only the owning process id is
            // compared.
            GetWindowThreadProcessId(activatedHandle, out activeProcId);

            return activeProcId == procId;
        }
    }
}
