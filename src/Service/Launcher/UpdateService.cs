/*
 * Updates the running launcher in place. InitializeAsync loads the launcher manifest;
 * CheckForLauncherUpdate then fetches a master JSON and a version JSON and compares versions. On a
 * mismatch it first tries to relaunch from an executable already at the target version, then asks
 * the Trava circuit breaker, and otherwise downloads the package and hands it to a separately
 * downloaded updater process before shutting the application down. Downloads go through
 * BaixarComFontesAsync, which walks alternate sources and checks SHA-256, and
 * BaixarArquivoComRetryAsync, which signs origin URLs and retries. The URL fields stay null until
 * InitializeAsync succeeds, so it must run first; ReiniciandoLauncher and AvisoDaTrava report the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.ComponentModel;
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.Launcher
{
    public class UpdateService
    {
        /// <summary>
        /// These three fields are set only by InitializeAsync. While _urlLauncher is null or empty,
        /// CheckForLauncherUpdate returns without doing anything.
        /// </summary>
        private string _urlLauncher;
        private string _urlUpdater;
        private string _exeUpdaterName;
        private const string UpdaterExeNameDefault = "LauncherUpdater.exe";
        /// <summary>
        /// Case-insensitive matching lets keys such as currentFolder or CurrentFolder bind to the
        /// same property in the version JSON files.
        /// </summary>
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public UpdateService() 
        {
            // Field initializers run before this body, so _httpClient already exists here. The
            // headers added below are sent with every manifest and download request this instance
            // makes.
            if (!_httpClient.DefaultRequestHeaders.Contains("Token-Acesso"))
            {
                _httpClient.DefaultRequestHeaders.Add("Token-Acesso", AppConstants.TokenAcesso);
                _httpClient.DefaultRequestHeaders.Add("User-Agent", AppConstants.UserAgent);
            }

            // When the assembly carries no version, a fixed fallback is used instead. The value is
            // later compared as text against the remote version.
            CurrentLauncherVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version("35.35.34.34");
        }

        public Version CurrentLauncherVersion { get; }
        /// <summary>
        /// Stays null until InitializeAsync succeeds; if configuration sync throws, it remains
        /// unset.
        /// </summary>
        public LauncherManifest CurrentManifest { get; private set; } = default!;

        // Circuit breaker do self-update do launcher: decide se uma nova tentativa de atualização é permitida.
        public TravaDeAtualizacao Trava { get; set; } = TravaDeAtualizacao.Padrao();
        /// <summary>Aviso para o operador quando o update está travado ou não pôde ser aplicado.</summary>
        public string? AvisoDaTrava { get; private set; }
        /// <summary>
        /// Set to true only right before Application.Current.Shutdown, on the convergence path and
        /// on the updater hand-off path.
        /// </summary>
        public bool ReiniciandoLauncher { get; private set; }
        public string NomeApp { get; set; } = "PDV GaldeLia";

        /// <summary>
        /// One client per UpdateService instance; every request in this class shares its default
        /// headers.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient(AmbienteDeTeste.Envolver(new HttpClientHandler()));
        /// <summary>
        /// Filled after the launcher package download and read by ExecutarAtualizacaoAvancada. When
        /// that method is reached without a prior download, this is still null and the hash is
        /// computed from the zip instead.
        /// </summary>
        private string _checksumPacoteLauncher;

        /// <summary>
        /// Exceptions are logged and swallowed, leaving the URL fields unset.
        /// CheckForLauncherUpdate then returns early, and PrepareUpdaterSandbox calls this method
        /// again.
        /// </summary>
        public async Task InitializeAsync()
        {
            LauncherLogger.Log("[UpdateService] Inicializando...");
            try
            {
                var configManager = new ConfigManagerService();
                CurrentManifest = await configManager.SincronizarConfiguracoesAsync();
                _urlLauncher = CurrentManifest.UrlUpdateLauncher;
                
                _urlUpdater = CurrentManifest.UrlUpdateUpdater; 
                _exeUpdaterName = CurrentManifest.NomeExecutavelUpdater; 
                
                // Falls back when the manifest gives a null or empty updater name.
                if (string.IsNullOrEmpty(_exeUpdaterName)) _exeUpdaterName = UpdaterExeNameDefault;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[UpdateService] Erro na inicialização: {ex.Message}");
            }
        }

        public async Task CheckForLauncherUpdate(IProgress<double>? progress = null)
        {
            // Se a URL ainda for nula, aborta
            if (string.IsNullOrEmpty(_urlLauncher)) return;

            LauncherLogger.Log($"[CheckUpdate] Versão local: {CurrentLauncherVersion}");

            try
            {
                // Each fetch appends c= with a fresh GUID so caches cannot serve an old manifest.
                // For a base without '?', the URL becomes base +
                // LaucherVersionMaster.json?c=<guid>.
                string charSep = _urlLauncher.Contains("?") ? "&" : "?";
                string urlMaster = $"{_urlLauncher}LaucherVersionMaster.json{charSep}c={Guid.NewGuid()}";
                string masterJson = await _httpClient.GetStringAsync(urlMaster);
                var masterInfo = JsonSerializer.Deserialize<MasterVersionInfo>(masterJson, jsonOptions);

                // A master without CurrentFolder ends the check without touching the Trava or
                // setting a warning.
                if (string.IsNullOrWhiteSpace(masterInfo?.CurrentFolder))
                {
                    return;
                }

                // The master file only names a folder; the actual version details are read from a
                // file inside that folder.
                string urlDetalhes = $"{_urlLauncher}{masterInfo.CurrentFolder}/LaucherVersions.json{charSep}c={Guid.NewGuid()}";
                string detalhesJson = await _httpClient.GetStringAsync(urlDetalhes);
                var remoteVersionInfo = JsonSerializer.Deserialize<VersionInfo>(detalhesJson, jsonOptions);

                // A details file that lacks Version or Url is ignored without any log entry.
                if (remoteVersionInfo?.Version != null && remoteVersionInfo.Url != null)
                {
                    string remoteVerString = remoteVersionInfo.Version.Trim();
                    string localVerString = CurrentLauncherVersion.ToString().Trim();

                    if (localVerString == remoteVerString)
                    {
                        // Remota nova + local nova = convergido: a trava zera a partir daqui, sem ritual manual.
                        Trava.Zerar($"local {localVerString} passou a bater com a remota");
                        return;
                    }

                    // The update decision rests entirely on VersionUtils.AreVersionsDifferent; no
                    // newer-than comparison is done in this method.
                    if (VersionUtils.AreVersionsDifferent(localVerString, remoteVerString))
                    {
                        LauncherLogger.Log($"[CheckUpdate] Nova versão encontrada: {remoteVerString} (local {localVerString}, exe {Path.GetFileName(Environment.ProcessPath!)})");

                        // CONVERGÊNCIA: antes de baixar qualquer coisa, procura um executável do launcher que
                        // JÁ seja a versão-alvo e relança dele.
                        if (TentarConvergir(remoteVerString))
                        {
                            return;
                        }

                        // When Avaliar refuses, its operator message is exposed through
                        // AvisoDaTrava and nothing is downloaded.
                        var decisao = Trava.Avaliar(localVerString, remoteVerString);
                        if (!decisao.PodeAtualizar)
                        {
                            AvisoDaTrava = decisao.AvisoParaOperador;
                            LauncherLogger.Log($"[CheckUpdate] Self-update adiado: {decisao.Motivo}");
                            return;
                        }

                        LauncherLogger.Log($"[CheckUpdate] Vou baixar e aplicar: local {localVerString} -> alvo {remoteVerString}; o updater vai relancar '{Path.GetFileName(Environment.ProcessPath!)}'; se esta tentativa falhar, a proxima so em {(decisao.ProximaTentativaUtc.HasValue ? decisao.ProximaTentativaUtc.Value.ToString("u") : "n/d")}.");
                        // The zip name includes a fresh GUID, so repeated attempts never write
                        // over each other's files.
                        string tempZipPath = Path.Combine(AmbienteDeTeste.PastaTemp(), $"launcher_pkg_{Guid.NewGuid()}.zip");
                        
                        byte[] zipBytes = await BaixarComFontesAsync(remoteVersionInfo, progress);
                        await File.WriteAllBytesAsync(tempZipPath, zipBytes);
                        // BaixarComFontesAsync has already checked this checksum when it is
                        // present. Storing it lets the updater step reuse the same value instead
                        // of hashing the zip again.
                        _checksumPacoteLauncher = remoteVersionInfo.Checksum;

                        // The target folder and executable name come from the running process, so
                        // the updater replaces whichever launcher file is running, whether it has
                        // the canonical or the legacy name.
                        await ExecutarAtualizacaoAvancada(
                            tempZipPath,
                            remoteVerString,
                            Path.GetDirectoryName(Environment.ProcessPath!)!,
                            Path.GetFileName(Environment.ProcessPath!));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any fetch, parse, download or hand-off error ends up here. The launcher keeps
                // running without updating, and this catch sets no AvisoDaTrava.
                LauncherLogger.Log($"[CheckUpdate] Erro: {ex.Message}");
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // CONVERGÊNCIA: procura outro executável do launcher que já esteja na versão-alvo e, se achar,
        // relança dele em vez de baixar a atualização.
        // Retorna true quando relançou (o chamador sai; este processo encerra logo a seguir).
        private bool TentarConvergir(string versaoAlvo)
        {
            try {
                var atual = Environment.ProcessPath!;
                // Passes the current path, the target version, both launcher file names and this
                // process's copy of the jump variable. A child started below receives that
                // variable set to versaoAlvo, so it hands the previous target back into Procurar.
                var busca = ConvergenciaDeLauncher.Procurar(
                    atual,
                    versaoAlvo,
                    new[] { AppPaths.NomeExecutavelLauncher, AppPaths.NomeExecutavelLauncherLegado },
                    Environment.GetEnvironmentVariable(ConvergenciaDeLauncher.VariavelDeSalto));
                LauncherLogger.Log($"[Convergencia] local {CurrentLauncherVersion}, alvo {versaoAlvo}: {busca.Veredito} - {busca.Detalhe}");
                // Only a Candidato verdict leads to a relaunch; any other verdict returns false,
                // and the caller goes on to the Trava policy.
                if (busca.Veredito != ConvergenciaDeLauncher.Veredito.Candidato) {
                    return false;
                }
                var caminho = busca.Caminho!;
                var pasta = Path.GetDirectoryName(caminho);

                // Shortcuts are repointed only when the candidate has the canonical pdv.exe name;
                // a candidate with the legacy name leaves existing shortcuts untouched.
                if (string.Equals(Path.GetFileName(caminho), AppPaths.NomeExecutavelLauncher, StringComparison.OrdinalIgnoreCase))
                {
                    ShortcutService.GarantirAtalhoApontandoPara(NomeApp, caminho, pasta);
                }
                else
                {
                    LauncherLogger.Log("[Convergencia] candidato tem o nome velho: atalhos permanecem no exe canonico.");
                }

                var argumentos = AmbienteDeTeste.ArgumentosParaFilhos() + (AmbienteDeTeste.AutoAtualizarEmTeste ? " --autoatualizar-teste" : "");

                var psi = new ProcessStartInfo
                {
                    FileName = caminho,
                    Arguments = argumentos,
                    WorkingDirectory = pasta,
                    UseShellExecute = false
                };
                // Sets the jump variable only in the child's environment, not in this process.
                psi.Environment[ConvergenciaDeLauncher.VariavelDeSalto] = versaoAlvo;

                var app = System.Windows.Application.Current as PDV_Launcher.App;
                // The mutex is released just before Process.Start and reclaimed through
                // ReassumirMutex if the start throws, so this process gives it up only when a
                // child was actually launched.
                app?.LiberarMutexParaRelancar();
                try
                {
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    LauncherLogger.Log($"[Convergencia] nao consegui relancar '{Path.GetFileName(caminho)}': {ex.Message}. Segue para a politica de tentativas.");
                    app?.ReassumirMutex();
                    return false;
                }
                // The Trava is reset only after the child has started.
                Trava.Zerar($"convergiu: relancado {Path.GetFileName(caminho)} na versao-alvo {versaoAlvo}");
                LauncherLogger.Log($"[Convergencia] relancado '{Path.GetFileName(caminho)}' (versao {versaoAlvo}) sem baixar nada; este processo ({Path.GetFileName(atual)} {CurrentLauncherVersion}) encerra.");
                ReiniciandoLauncher = true;
                // After Shutdown is requested this returns true, and CheckForLauncherUpdate
                // returns immediately without downloading.
                System.Windows.Application.Current.Shutdown();
                return true;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Convergencia] erro inesperado (segue para a politica de tentativas): {ex.Message}");
                // Any unexpected error returns false, so a failure here falls back to the normal
                // download-and-apply path.
                return false;
            }
        }

        public async Task ExecutarAtualizacaoAvancada(string caminhoZipBaixado, string novaVersaoTexto, string targetDir, string targetExeName)
        {
            try
            {
                // The updater is fetched first; if this throws, the outer catch sets a generic
                // warning and no process is started.
                var (updaterExePath, sandboxFolder) = await PrepareUpdaterSandbox();

                int pid = Environment.ProcessId;
                string mutexName = PDV_Launcher.App.LauncherMutexName;
                // Pipe-separated file names handed to the updater in a single argument.
                string preservar = "config.ini|pdv_database.db|ns_config.bin|.installed";
                // Path values are wrapped in quotes so spaces keep each argument whole, for
                // example --target-dir="C:\Program Files\PDV\Launcher".
                List<string> argumentosUpdater = [$"--pid={pid}", $"--zip-path=\"{caminhoZipBaixado}\"", $"--target-dir=\"{targetDir}\"", $"--exe-name=\"{targetExeName}\"", $"--mutex=\"{mutexName}\"", $"--preserve=\"{preservar}\""];
                
                var args = string.Join(" ", argumentosUpdater);

                // Reusa o checksum informado pelo servidor para o pacote do launcher; sem ele
                // (ausente ou em branco), calcula aqui o hash do zip local antes de entregar ao
                // processo externo.
                string checksum = string.IsNullOrWhiteSpace(_checksumPacoteLauncher)
                    ? await PdvUpdateService.CalcularHashArquivoAsync(caminhoZipBaixado)
                    : _checksumPacoteLauncher;
                // The checksum is trimmed and lower-cased before use, so " ABC1 " is sent as
                // --zip-sha256=abc1.
                args += $" --zip-sha256={checksum.Trim().ToLowerInvariant()}";

                // Elevation is requested only when the target folder needs it; otherwise the
                // updater starts with the launcher's own rights.
                bool pedirElevacao = ElevacaoService.PrecisaElevarParaGravarEm(targetDir);
                LauncherLogger.Log($"[UpdateService] Iniciando Updater (UAC proprio: {(pedirElevacao ? "sim, runas" : "nao")}).");

                // UseShellExecute must be true for the runas verb to take effect. The working
                // folder is the one holding the updater executable.
                var psi = new ProcessStartInfo
                {
                    FileName = updaterExePath,
                    Arguments = args,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = sandboxFolder
                };

                if (pedirElevacao)
                {
                    psi.Verb = "runas";
                }

                try
                {
                    Process.Start(psi);
                }
                catch (Exception startEx)
                {
                    // Win32 error 1223 is ERROR_CANCELLED, which is what Process.Start raises when
                    // the UAC prompt is declined. It is the only case given the refused-permission
                    // message.
                    bool recusou = startEx is Win32Exception w && w.NativeErrorCode == 1223;
                    LauncherLogger.Log($"[UpdateService] Updater NAO iniciado ({(recusou ? "UAC recusado pelo operador" : startEx.GetType().Name + ": " + startEx.Message)}). Boot segue sem atualizar; a trava ja contou esta tentativa.");
                    AvisoDaTrava = recusou
                        ? "A atualizacao do launcher precisa da permissao do Windows e foi recusada. O PDV abriu normalmente; ela sera pedida de novo mais tarde."
                        : "Nao foi possivel iniciar a atualizacao do launcher agora. O PDV abriu normalmente; ela sera tentada de novo mais tarde.";
                    // Best-effort cleanup of the updater folder; errors are ignored, and the
                    // method returns so the launcher keeps running.
                    try { Directory.Delete(sandboxFolder, true); } catch { }
                    return;
                }

                // Apenas fecha o Launcher e deixa o Updater terminar a atualizacao
                ReiniciandoLauncher = true;
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Covers failures in PrepareUpdaterSandbox, in hashing and in building the
                // arguments.
                LauncherLogger.Log($"[UpdateService] Erro ao preparar a atualizacao (boot segue; a trava ja contou a tentativa): {ex.Message}");
                AvisoDaTrava = "Nao foi possivel baixar a atualizacao do launcher agora. O PDV abriu normalmente; ela sera tentada de novo mais tarde.";
            }
        }

        /// <summary>
        /// Tenta as fontes em ordem (R2 primeiro, origem assinada depois) e devolve os BYTES do pacote;
        /// quando o JSON de versão informa checksum, o SHA-256 do pacote baixado é validado aqui.
        /// </summary>
        private async Task<byte[]> BaixarComFontesAsync(VersionInfo info, IProgress<double>? progress = null)
        {
            // Candidates are tried in order: UrlR2 unsigned, then Url with a signature. When both
            // are present, UrlR2 goes first and Url is tried only if it fails.
            var candidatas = new List<(string Url, bool AssinarGate)>();
            if (!string.IsNullOrWhiteSpace(info.UrlR2)) candidatas.Add((info.UrlR2, false));
            if (!string.IsNullOrWhiteSpace(info.Url)) candidatas.Add((info.Url, true));
            if (candidatas.Count == 0) throw new Exception("Nenhuma URL de download no JSON de versão.");

            Exception? ultimoErro = null;
            foreach (var (url, assinarGate) in candidatas)
            {
                try
                {
                    byte[] bytes = await BaixarArquivoComRetryAsync(url, progress, assinarGate);

                    // A checksum mismatch throws inside the try, so it is caught below and the
                    // next source is tried, just like a network failure.
                    if (!string.IsNullOrWhiteSpace(info.Checksum))
                    {
                        // Convert.ToHexString returns uppercase hex; lower-casing it and comparing
                        // case-insensitively makes the letter case of the expected value
                        // irrelevant.
                        string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                        if (!hash.Equals(info.Checksum.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new Exception($"Checksum inválido (esperado {info.Checksum}, obtido {hash}).");
                        }
                    }

                    return bytes;
                }
                catch (Exception ex)
                {
                    ultimoErro = ex;
                    LauncherLogger.Log($"[Download] Fonte falhou ({url}): {ex.Message}. Tentando próxima...");
                }
            }
            // ultimoErro is non-null here, because the list is never empty at this point and every
            // failed pass assigns it.
            throw ultimoErro!;
        }

        private async Task<byte[]> BaixarArquivoComRetryAsync(string url, IProgress<double>? progress = null, bool assinarGate = true)
        {
            // Assina a URL da origem com timestamp e hash, a menos que ela já venha assinada.
            string urlFinal = url;
            // Signing is skipped only when both ts= and sig= are already present. The signature is
            // built once, before the retry loop, so retries reuse the same timestamp, yielding
            // ...?ts=<seconds>&sig=<hash> for a URL without a query.
            if (assinarGate && (!url.Contains("ts=") || !url.Contains("sig=")))
            {
                long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string sig = PdvUpdateService.CalcularHashString($"{ts}{AppConstants.TokenAcesso}");
                string sep = url.Contains("?") ? "&" : "?";
                urlFinal = $"{url}{sep}ts={ts}&sig={sig}";
            }

            int tentativas = 0;
            while (true)
            {
                try
                {
                    tentativas++;

                    // ResponseHeadersRead returns as soon as headers arrive, so the body can be
                    // streamed in chunks with progress. A non-success status throws and is retried
                    // like any other error.
                    using var response = await _httpClient.GetAsync(urlFinal, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    var totalBytes = response.Content.Headers.ContentLength;
                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    using var memoryStream = new MemoryStream();

                    var buffer = new byte[8192];
                    long totalRead = 0;
                    int read;

                    while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await memoryStream.WriteAsync(buffer, 0, read);
                        totalRead += read;
                        if (progress != null && totalBytes.HasValue)
                        {
                            // Progress is reported as a percentage only when Content-Length is
                            // known; for example, 4096 of 8192 bytes reports 50.
                            progress.Report((double)totalRead / totalBytes.Value * 100);
                        }
                    }

                    // The whole package is held in memory before being returned.
                    return memoryStream.ToArray();
                }
                catch (Exception)
                {
                    // At most three attempts in total, with waits of 1 s after the first failure
                    // and 2 s after the second; the third failure is rethrown.
                    if (tentativas >= 3) throw;
                    await Task.Delay(1000 * tentativas);
                }
            }
        }

        private async Task<(string updaterExePath, string sandboxFolder)> PrepareUpdaterSandbox()
        {
            // Garante que a URL do updater esteja carregada
            if (string.IsNullOrEmpty(_urlUpdater)) await InitializeAsync();

            if (string.IsNullOrEmpty(_urlUpdater)) throw new Exception("URL Updater não config.");

            // The folder name uses the first five characters of a fresh GUID.
            string sandboxFolder = Path.Combine(AmbienteDeTeste.PastaTemp(), "PDV_Upd_Sand_" + Guid.NewGuid().ToString()[..5]);
            Directory.CreateDirectory(sandboxFolder);

            string charSep = _urlUpdater.Contains("?") ? "&" : "?";
            string urlMaster = $"{_urlUpdater}LauncherUpdaterVersionMaster.json{charSep}c={Guid.NewGuid()}";

            try
            {
                string masterJson = await _httpClient.GetStringAsync(urlMaster);
                var masterInfo = JsonSerializer.Deserialize<MasterVersionInfo>(masterJson, jsonOptions);
                if (string.IsNullOrWhiteSpace(masterInfo?.CurrentFolder)) throw new Exception("Master Updater inválido.");

                string urlDetalhes = $"{_urlUpdater}{masterInfo.CurrentFolder}/LauncherUpdaterVersion.json{charSep}c={Guid.NewGuid()}";
                string detalhesJson = await _httpClient.GetStringAsync(urlDetalhes);
                var remoteVersionInfo = JsonSerializer.Deserialize<VersionInfo>(detalhesJson, jsonOptions);
                if (remoteVersionInfo == null) throw new Exception("Detalhes do Updater inválidos.");

                byte[] zipBytes = await BaixarComFontesAsync(remoteVersionInfo, null);

                string tempZipPath = Path.Combine(sandboxFolder, "UpdaterPkg.zip");
                await File.WriteAllBytesAsync(tempZipPath, zipBytes);

                // Existing files are overwritten during extraction; the zip is deleted afterwards
                // so only the extracted files remain.
                ZipFile.ExtractToDirectory(tempZipPath, sandboxFolder, true);
                File.Delete(tempZipPath);

                string exeEsperado = string.IsNullOrEmpty(_exeUpdaterName) ? UpdaterExeNameDefault : _exeUpdaterName;
                // Searches every subfolder; if several files match, the first one returned is
                // used.
                var foundExes = Directory.GetFiles(sandboxFolder, exeEsperado, SearchOption.AllDirectories);

                if (foundExes.Length == 0)
                {
                    throw new FileNotFoundException(
                        $"Updater '{exeEsperado}' não encontrado no pacote — atualização abortada por segurança.");
                }
                
                return (foundExes[0], Path.GetDirectoryName(foundExes[0])!);
            }
            catch
            {
                // The partial sandbox is removed, with errors ignored, before the original
                // exception is rethrown to ExecutarAtualizacaoAvancada.
                try { Directory.Delete(sandboxFolder, true); } catch { }
                throw;
            }
        }
    }
}
