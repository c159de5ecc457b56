/*
 * Decides once, at startup, whether the process runs in a sandboxed test mode, and redirects its
 * effects when it does. The static constructor reads the command line: `--sandbox-teste=<folder>`
 * turns test mode on, and `--servidor-teste=<url>` may name a loopback server. In test mode,
 * special folders, temp, registry key paths and HTTP traffic are sent under that folder or to that
 * server, and HTTP is refused when no server is given. ArgumentosParaFilhos passes the same
 * switches on to child processes, and ArmarTetoDeExecucao starts a watchdog that ends the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace PDV_Launcher.Service.Shared
{
    public static class AmbienteDeTeste
    {
        /// <summary>
        /// Prefix that ChaveRegistro puts in front of every registry path while test mode is on.
        /// </summary>
        public const string RaizRegistro = @"SOFTWARE\GaldeLia_SANDBOX";
        /// <summary>
        /// Used outside test mode, or in test mode when no `--mutex-teste` value is given.
        /// </summary>
        private const string MutexPadrao = @"Global\PDV_GaldeLia_Launcher_Mutex";

        private static readonly string[] _args;
        private static readonly string? _pasta;
        private static readonly Uri? _servidor;

        static AmbienteDeTeste()
        {
            // Skip(1) drops the first element, which is the executable path, so only real switches
            // are searched.
            _args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            string? raiz = Arg("sandbox-teste");
            // A relative folder is resolved against the current directory at startup. An absent or
            // empty value leaves _pasta null, and that is what keeps Ativo false.
            _pasta = string.IsNullOrEmpty(raiz) ? null : Path.GetFullPath(raiz);
            string? servidor = Arg("servidor-teste");
            _servidor = (!string.IsNullOrEmpty(servidor) && Uri.TryCreate(servidor, UriKind.Absolute, out var u) && u.IsLoopback)
                ? u
                : null;
        }

        private static string? Arg(string nome)
        {
            // Returns the first case-insensitive match, with spaces and surrounding quotes
            // removed: `--rpo-teste= "X"` gives `X`. An absent switch gives null and
            // `--rpo-teste=` gives an empty string.
            string prefixo = "--" + nome + "=";
            string? a = _args.FirstOrDefault(x => x.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase));
            return a == null ? null : a[prefixo.Length..].Trim().Trim('"');
        }

        public static string? Pasta => _pasta;

        public static bool Ativo => _pasta != null;

        public static bool AutoAtualizarEmTeste => Ativo
            && _args.Any(x => x.Equals("--autoatualizar-teste", StringComparison.OrdinalIgnoreCase));

        public static string RpoDeTeste
        {
            // Not gated by Ativo; an absent or empty value falls back to "TESTE".
            get { string? r = Arg("rpo-teste"); return string.IsNullOrEmpty(r) ? "TESTE" : r; }
        }

        public static string NomeDoMutex
        {
            // The mutex override is honoured only in test mode, so a normal run always uses the
            // fixed name.
            get { if (!Ativo) return MutexPadrao; string? m = Arg("mutex-teste"); return string.IsNullOrEmpty(m) ? MutexPadrao : m; }
        }

        /// <summary>
        /// Valid only when Ativo: with no sandbox folder, Path.Combine receives null and throws.
        /// </summary>
        public static string PastaDeInstalacao => Path.Combine(_pasta!, "Instalacao");

        /// <summary>
        /// Forwards only these five switches, never `--autoatualizar-teste`. Inner quotes are
        /// stripped and the whole switch is wrapped, so `--sandbox-teste="C:\a b"` becomes
        /// `"--sandbox-teste=C:\a b"`.
        /// </summary>
        public static string ArgumentosParaFilhos()
        {
            if (!Ativo) return "";
            return string.Join(" ", _args
                .Where(a => a.StartsWith("--sandbox-teste=", StringComparison.OrdinalIgnoreCase)
                             || a.StartsWith("--servidor-teste=", StringComparison.OrdinalIgnoreCase)
                             || a.StartsWith("--rpo-teste=", StringComparison.OrdinalIgnoreCase)
                             || a.StartsWith("--mutex-teste=", StringComparison.OrdinalIgnoreCase)
                             || a.StartsWith("--max-segundos=", StringComparison.OrdinalIgnoreCase))
                .Select(a => "\"" + a.Replace("\"", "") + "\""));
        }

        public static void ArmarTetoDeExecucao()
        {
            if (!Ativo) return;
            // Missing, non-numeric, zero or negative values all give 120 seconds.
            int segundos = int.TryParse(Arg("max-segundos"), out var s) && s > 0 ? s : 120;
            // A background thread does not keep the process alive if it finishes before the limit.
            var t = new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(segundos));
                // Logging is guarded so that a failure there cannot stop the forced exit that
                // follows.
                try { LauncherLogger.Log($"[Sandbox] teto de {segundos}s estourou - encerrando o processo de teste."); } catch { }
                Environment.Exit(3);
            })
            { IsBackground = true, Name = "teto-sandbox" };
            t.Start();
        }

        public static string PastaEspecial(Environment.SpecialFolder pasta)
        {
            if (_pasta == null) return Environment.GetFolderPath(pasta);
            // Each supported folder maps to a fixed subfolder of the sandbox; any other folder
            // throws instead of falling back to the real location.
            string nome = pasta switch
            {
                Environment.SpecialFolder.DesktopDirectory => "Desktop",
                Environment.SpecialFolder.Desktop => "Desktop",
                Environment.SpecialFolder.Programs => "Menu Iniciar",
                Environment.SpecialFolder.CommonDesktopDirectory => "Desktop Publico",
                Environment.SpecialFolder.CommonPrograms => "Menu Iniciar Publico",
                Environment.SpecialFolder.MyDocuments => "Documentos",
                Environment.SpecialFolder.LocalApplicationData => "LocalAppData",
                _ => throw new NotSupportedException($"Pasta especial '{pasta}' nao e redirecionada pelo sandbox.")
            };
            string dir = Path.Combine(_pasta, nome);
            // Created on demand so callers can write to it straight away.
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string PastaTemp()
        {
            if (_pasta == null) return Path.GetTempPath();
            string dir = Path.Combine(_pasta, "Temp");
            Directory.CreateDirectory(dir);
            // The trailing separator matches the shape returned by Path.GetTempPath outside test
            // mode.
            return dir + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// In test mode a path such as \SOFTWARE\X becomes SOFTWARE\GaldeLia_SANDBOX\SOFTWARE\X.
        /// </summary>
        public static string ChaveRegistro(string caminhoReal) =>
            _pasta == null ? caminhoReal : RaizRegistro + @"\" + caminhoReal.TrimStart('\\');

        /// <summary>
        /// Outside test mode the handler is returned unchanged.
        /// </summary>
        public static HttpMessageHandler Envolver(HttpMessageHandler interno) =>
            _pasta == null ? interno : new DesviarParaServidorDeTeste(interno);

        private sealed class DesviarParaServidorDeTeste : DelegatingHandler
        {
            public DesviarParaServidorDeTeste(HttpMessageHandler interno) : base(interno) { }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                // With test mode on but no server given, every request fails here.
                if (_servidor == null) throw new HttpRequestException("Sandbox de teste sem --servidor-teste: rede bloqueada de proposito.");
                Uri original = request.RequestUri ?? throw new HttpRequestException("Requisicao sem URI.");
                request.Headers.TryAddWithoutValidation("X-Host-Original", original.Host);
                request.RequestUri = new Uri(_servidor, original.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
