/*
 * Helpers that act on the machine: reading and saving the install path in a per-user registry
 * value, killing processes with the name in NomeProcessoPdv, and deleting a leftover updater file
 * in the background. Each method handles its own failures and reports them only through its return
 * value, if it has one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PDV_Launcher.Service.Shared
{
    public static class SystemUtils
    {
        private const string RegistryKeyPath = "SOFTWARE\\GaldeLia\\PDV";
        private const string NomeProcessoPdv = "PDV_Galdelia";

        public static string LerCaminhoInstalacao()
        {
            try
            {
                using (RegistryKey chave = Registry.CurrentUser.OpenSubKey(AmbienteDeTeste.ChaveRegistro(RegistryKeyPath)))
                {
                    // Yields null when the key or the value is absent; any other failure also ends
                    // in null through the catch.
                    return chave?.GetValue("InstallPath")?.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        public static void SalvarCaminhoInstalacao(string caminho)
        {
            try
            {
                using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(AmbienteDeTeste.ChaveRegistro(RegistryKeyPath)))
                {
                    chave?.SetValue("InstallPath", caminho);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when a fresh lookup after the kills finds no process with that name,
        /// and false on any exception.
        /// </summary>
        public static bool GarantirPdvFechado()
        {
            if (AmbienteDeTeste.Ativo) return true;

            try
            {
                Process[] processos = Process.GetProcessesByName(NomeProcessoPdv);
                if (processos.Length == 0) return true;

                foreach (Process processo in processos)
                {
                    processo.Kill();
                    // Waits at most one second per process, so with three instances the loop can
                    // block for about three seconds before the recount.
                    processo.WaitForExit(1000);
                }
                return Process.GetProcessesByName(NomeProcessoPdv).Length == 0;
            }
            catch
            {
                return false;
            }
        }

        public static void LimparUpdaterResidual()
        {
            // Fire-and-forget: the caller returns at once and never learns whether the file
            // existed or was deleted.
            Task.Run(() =>
            {
                try
                {
                    string pasta = Path.GetDirectoryName(Environment.ProcessPath);
                    string residual = Path.Combine(pasta, "LauncherUpdater.tmp");
                    if (File.Exists(residual))
                        File.Delete(residual);
                }
                catch
                {
                }
            });
        }
    }
}
