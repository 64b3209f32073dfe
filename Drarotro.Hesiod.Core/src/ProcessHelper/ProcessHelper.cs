using System;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace Drarotro.Hesiod.Core.ProcessHelper
{
    /// <summary>
    /// Utilitário que abstrai a execução de programas externos.
    /// </summary>
    public sealed class ProcessHelper
    {

        #region Public Methods

        /// <summary>
        /// Executa um comando de forma assincrona sem esperar que o dito termine de executar
        /// </summary>
        /// <param name="command">Comando </param>
        /// <param name="parameters">Parâmetros</param>
        /// <param name="processShortName">nome do processo sem a extensão</param>
        /// <param name="allowMultipleInstances">Permite multiplas instancias do processo a correr</param>
        public static void ExecuteAsyncCommand(string command, string parameters, string processShortName, bool allowMultipleInstances)
        {

            // Nothing is started when no "explorer" process exists in any session.
            try
            {
                // se nao existe um explorer a correr entao nao mostramos qq. janela
                if (Process.GetProcessesByName("explorer").Length == 0)
                    return;

                // With UseShellExecute false, command must name an executable. File associations
                // and verbs do not apply.
                ProcessStartInfo procStartInfo = new ProcessStartInfo(command);
                procStartInfo.RedirectStandardOutput = false;
                procStartInfo.RedirectStandardError = false;
                procStartInfo.RedirectStandardInput = false;
                procStartInfo.UseShellExecute = false;
                procStartInfo.CreateNoWindow = true;
                // parameters must not be null. An empty string leaves Arguments unset.
                if (parameters.Length > 0)
                    procStartInfo.Arguments = parameters;

                if (allowMultipleInstances)
                {
                    ExecuteAsyncProcess(procStartInfo);
                }
                else
                {
                    // verifica se existe alguma instancia do programa a correr na mesma sessao, nao devem ser executadas mais do que uma
                    Process[] processes = Process.GetProcessesByName(processShortName);
                    bool isRunning = false;
                    // Only instances in the active console session block a launch. The same
                    // program running in any other session is ignored.
                    int sessionId = ProcessHelper.WTSGetActiveConsoleSessionId();
                    // One matching instance is enough to skip the start.
                    foreach (Process p in processes)
                    {
                        if (p.SessionId.Equals(sessionId))
                        {
                            isRunning = true;
                            break;
                        }
                    }

                    if (!isRunning)
                    {
                        ExecuteAsyncProcess(procStartInfo);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Executa um comando e espera que o dito termine de executar
        /// </summary>
        /// <param name="command">Comando </param>
        /// <param name="parameters">Parâmetros</param>
        public static int ExecuteSyncCommand(string command, string parameters)
        {
            try
            {
                ProcessStartInfo procStartInfo = new ProcessStartInfo(command);
                procStartInfo.RedirectStandardOutput = false;
                procStartInfo.RedirectStandardError = false;
                procStartInfo.RedirectStandardInput = false;
                procStartInfo.UseShellExecute = false;
                procStartInfo.CreateNoWindow = true;
                if (parameters.Length > 0)
                    procStartInfo.Arguments = parameters;

                return ExecuteProcess(procStartInfo);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Executa um comando e espera que o dito termine de executar
        /// 
        /// 
        /// Note: https://www.experts-exchange.com/questions/28468510/CreateProcessAsUser-Invalid-parameter-in-Win32.aspx and search for "Invalid parameter"
        /// 
        /// To fix this we can execute it directly into cmd line.
        /// </summary>
        /// <param name="command">Comando </param>
        public static int ExecuteSyncCommandLine(string command)
        {
            try
            {
                // Running through "cmd /c" lets the shell parse the whole line, including quoting,
                // pipes and redirection. The value returned is cmd's exit code.
                return ExecuteProcess(new ProcessStartInfo("cmd", "/c " + command)
                {
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    RedirectStandardInput = false,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// processo que executa um programa de forma assincrona sem esperar que o mesmo termine
        /// </summary>
        /// <param name="procStartInfo">informação sobre o programa a executar e como deve ser executado</param>
        private static void ExecuteAsyncProcess(ProcessStartInfo procStartInfo)
        {
            try
            {
                Process p = new Process
                {
                    StartInfo = procStartInfo
                };
                // Returns as soon as the process starts. Its exit code is never observed.
                p.Start();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// processo que executa um programa esperando que o mesmo termine a sua execução
        /// </summary>
        /// <param name="procStartInfo">informação sobre o programa a executar e como deve ser executado</param>
        /// <returns>Código de saída do processo</returns>
        private static int ExecuteProcess(ProcessStartInfo procStartInfo)
        {
            try
            {
                Process proc = new Process
                {
                    StartInfo = procStartInfo
                };
                proc.Start();
                // Blocks with no timeout until the child exits.
                proc.WaitForExit();
                return proc.ExitCode;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion Private Methods
        /// <summary>
        /// Returns 0xFFFFFFFF when no console session is attached. Read as int this is -1, which
        /// matches no process SessionId, so a new instance is started.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern int WTSGetActiveConsoleSessionId();
    }
}
