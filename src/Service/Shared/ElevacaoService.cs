/*
 * Decides whether the process needs administrator rights to write to a folder and, if it does,
 * restarts the same executable through UAC. PrecisaElevarParaGravarEm combines the role check with
 * a real write probe. RelancarElevado reports the outcome as a ResultadoRelance, and after
 * Relancado the log states that the current instance will end.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace PDV_Launcher.Service.Shared
{
    public static class ElevacaoService
    {
        /// <summary>
        /// Win32 error code for an operation cancelled by the user, which is what the shell reports
        /// when the UAC prompt is declined.
        /// </summary>
        private const int ErroWin32Cancelado = 1223;

        /// <summary>
        /// Default parent folder for a new install, resolved through AmbienteDeTeste so that test
        /// mode redirects it.
        /// </summary>
        public static string ParentPadraoParaNovaInstalacao =>
            Path.Combine(AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.LocalApplicationData), "Programs");

        /// <summary>
        /// An elevated process never needs elevation; otherwise the folder is actually probed.
        /// </summary>
        public static bool PrecisaElevarParaGravarEm(string pasta) => !EstaElevado && !RaizEhGravavel(pasta);

        public static bool EstaElevado
        {
            get
            {
                try
                {
                    using var identidade = WindowsIdentity.GetCurrent();
                    return new WindowsPrincipal(identidade).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception ex)
                {
                    // Any failure to query the identity is treated as not elevated.
                    LauncherLogger.Log("[Elevacao] não foi possível determinar elevação (" + ex.Message + ") — seguindo como NÃO elevado.");
                    return false;
                }
            }
        }

        public static bool RaizEhGravavel(string raiz)
        {
            if (string.IsNullOrWhiteSpace(raiz)) return false;
            try
            {
                // The target may not exist yet, so the walk climbs to the nearest existing
                // ancestor: for a missing `C:\A\B\C` with an existing `C:\A`, `C:\A` is probed.
                string? atual = Path.GetFullPath(raiz);
                while (!string.IsNullOrEmpty(atual) && !Directory.Exists(atual))
                    atual = Path.GetDirectoryName(atual);

                if (string.IsNullOrEmpty(atual))
                {
                    LauncherLogger.Log("[Elevacao] nenhum ancestral de '" + raiz + "' existe — tratando como NÃO gravável.");
                    return false;
                }

                // A random name avoids collisions, and CreateNew fails instead of overwriting an
                // existing file.
                string sonda = Path.Combine(atual, $".pdv_escrita_{Guid.NewGuid():N}.tmp");
                // DeleteOnClose removes the probe when the stream closes, so nothing is left
                // behind.
                using (var fluxo = new FileStream(sonda, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                           FileOptions.DeleteOnClose))
                {
                    // One byte is written so the probe tests write access, not only file creation.
                    fluxo.WriteByte(0);
                }

                LauncherLogger.Log("[Elevacao] '" + atual + "' é gravável por este processo — nenhuma elevação necessária.");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including access denied, counts as not writable.
                LauncherLogger.Log($"[Elevacao] '{raiz}' NÃO é gravável por este processo ({ex.GetType().Name}: {ex.Message}) — vai precisar de elevação.");
                return false;
            }
        }

        public static ResultadoRelance RelancarElevado(string[] argumentos)
        {
            string? executavel = Environment.ProcessPath;
            if (string.IsNullOrEmpty(executavel))
            {
                LauncherLogger.Log("[Elevacao] Environment.ProcessPath vazio — não foi possível relançar elevado.");
                return ResultadoRelance.Falhou;
            }

            // UseShellExecute together with the "runas" verb is what makes Windows show the UAC
            // prompt.
            var inicio = new ProcessStartInfo(executavel)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(executavel)!
            };
            // ArgumentList quotes each argument separately, so arguments containing spaces arrive
            // intact.
            foreach (string? a in argumentos ?? Array.Empty<string>())
                inicio.ArgumentList.Add(a);

            try
            {
                LauncherLogger.Log("[Elevacao] pedindo elevação para continuar (UAC): " + executavel);
                var proc = Process.Start(inicio);
                if (proc == null)
                {
                    LauncherLogger.Log("[Elevacao] o Windows não devolveu processo para a instância elevada.");
                    return ResultadoRelance.Falhou;
                }
                // Relancado only means the process started; it is not waited on.
                LauncherLogger.Log("[Elevacao] instância elevada iniciada; esta instância vai encerrar.");
                return ResultadoRelance.Relancado;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErroWin32Cancelado)
            {
                LauncherLogger.Log("[Elevacao] o operador recusou o UAC — nada foi alterado na máquina.");
                return ResultadoRelance.RecusadoPeloOperador;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("[Elevacao] falha ao relançar elevado: " + ex.GetType().Name + ": " + ex.Message);
                return ResultadoRelance.Falhou;
            }
        }
    }
}
