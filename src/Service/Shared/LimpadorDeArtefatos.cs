/*
 * Declares the settings and the result types for removing leftover launcher artifacts.
 * ContextoLimpeza carries inputs with defaults, and ResultadoLimpeza collects log lines, counters
 * and an optional warning for the operator.
 */
using System;
using System.Collections.Generic;

namespace PDV_Launcher.Service.Shared
{
    public sealed class ContextoLimpeza
    {
        public string? ExecutavelEmExecucao { get; set; }
        public string NomeApp { get; set; } = "";
        public string DescricaoAtalho { get; set; } = "";

        /// <summary>
        /// Evaluated when the object is created, so in test mode the sandbox Temp folder is created
        /// at that moment.
        /// </summary>
        public string PastaTemp { get; set; } = AmbienteDeTeste.PastaTemp();

        public string PastaDesktop { get; set; } = "";
        public IReadOnlyList<string> PastasDeAtalhos { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> PastasDeResiduoSolto { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Defaults to one hour here, against ten minutes for temp residue below.
        /// </summary>
        public TimeSpan IdadeMinimaResiduoSolto { get; set; } = TimeSpan.FromHours(1);
        public IReadOnlyList<string> AtalhosCanonicos { get; set; } = Array.Empty<string>();

        public string PastaLauncher { get; set; } = "";
        public string RaizInstalacao { get; set; } = "";
        public string ExecutavelLauncherInstalado { get; set; } = "";
        public TimeSpan IdadeMinimaResiduoTemp { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The default of one attempt means no retry.
        /// </summary>
        public int TentativasEmUso { get; set; } = 1;
        public TimeSpan EsperaEntreTentativas { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// A replaceable delegate that defaults to appending to the launcher log.
        /// </summary>
        public Action<string> Log { get; set; } = LauncherLogger.Log;
    }

    public sealed class ResultadoLimpeza
    {
        public List<string> Linhas { get; } = new();
        public int Removidos { get; set; }
        public int Falhas { get; set; }
        public string? AvisoParaOperador { get; set; }
    }
}
