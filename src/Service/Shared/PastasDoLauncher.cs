/*
 * Resolves where the launcher keeps logs, working files and persisted state. It switches between
 * the executable's own folder and a per-user local application data root, depending on whether the
 * running process counts as the installed launcher. That check runs once and is cached, so every
 * path property answers the same way for the rest of the process.
 */
using System;
using System.IO;

namespace PDV_Launcher.Service.Shared
{
    public static class PastasDoLauncher
    {
        /// <summary>
        /// Null until EhLauncherInstalado is first read; afterwards it holds the cached answer,
        /// including a false produced by an exception.
        /// </summary>
        private static bool? _instalado;

        public static bool EhLauncherInstalado
        {
            get
            {
                if (_instalado.HasValue) return _instalado.Value;

                bool instalado;
                try
                {
                    instalado = LimpezaService.DeveAutoAtualizar(Environment.ProcessPath, SystemUtils.LerCaminhoInstalacao());
                }
                catch
                {
                    instalado = false;
                }
                _instalado = instalado;
                return instalado;
            }
        }

        private static string RaizLocal()
        {
            return Path.Combine(AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.LocalApplicationData), "GaldeLia", "PDV");
        }

        public static string PastaDoLog
        {
            get { return EhLauncherInstalado ? AppDomain.CurrentDomain.BaseDirectory : Path.Combine(RaizLocal(), "logs"); }
        }

        public static string PastaDeTrabalho
        {
            get { return EhLauncherInstalado ? AppDomain.CurrentDomain.BaseDirectory : Path.Combine(RaizLocal(), "launcher"); }
        }

        /// <summary>
        /// Unlike PastaDeTrabalho, this never switches to the base directory, so when not installed
        /// both resolve to the same folder.
        /// </summary>
        public static string PastaDoEstado
        {
            get { return Path.Combine(RaizLocal(), "launcher"); }
        }

        public static string CaminhoNsConfig
        {
            get { return Path.Combine(PastaDeTrabalho, "ns_config.bin"); }
        }

        public static void LimparTrabalhoDoInstalador()
        {
            try
            {
                // An installed launcher keeps ns_config.bin in its own folder, so only the
                // per-user working copy is ever removed.
                if (EhLauncherInstalado) return;
                if (File.Exists(CaminhoNsConfig))
                    File.Delete(CaminhoNsConfig);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("[Instalação] cópia de trabalho do ns_config.bin não removida (ignorado): " + ex.Message);
            }
        }
    }
}
