/*
 * Keeps the PDV's encrypted route file, ns_config.bin, up to date from one of two sources.
 * AtualizarRotasDoPdvAsync reads the RPO from the installation's config.ini and, when there is
 * one, posts it with the installed PDV version to the routes API. The reply is reshaped into the
 * schema the PDV reads and written through GravarBin. If there is no RPO, the API call fails or
 * the write fails, it downloads PdvConfig.json from the configured URL and writes that instead.
 * RpoEhMundoNovoAsync sends the same kind of request only to read the "versao" flag, and writes
 * nothing. Network, parse and file errors are caught and become false or null rather than being
 * thrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.Launcher
{
    // Busca as rotas do PDV (API de rotas ou PdvConfig.json) e grava o ns_config.bin
    public class ConfigSyncService
    {
        /// <summary>
        /// Every request made by an instance goes through this client. Its 15-second timeout bounds
        /// the PdvConfig.json download, while the API calls add their own shorter 5-second token.
        /// </summary>
        private readonly HttpClient _client;

        public ConfigSyncService()
        {
            // The handler is passed through AmbienteDeTeste.Envolver, and whatever that returns
            // becomes the pipeline for every call made on _client.
            _client = new HttpClient(AmbienteDeTeste.Envolver(new HttpClientHandler()));
            _client.Timeout = TimeSpan.FromSeconds(15);
            _client.DefaultRequestHeaders.Add("User-Agent", "PDV-Launcher-ConfigSync");
        }

        /// <summary>
        /// Returns true only when ns_config.bin was written by one of the two sources. Example: the
        /// RPO is present but the API replies HTTP 500, so ConsultarRotasApiAsync returns null, no
        /// write is tried, and the result is whatever BaixarPdvConfigJsonAsync returns.
        /// </summary>
        public async Task<bool> AtualizarRotasDoPdvAsync()
        {
            string? rpo = LerRpoInstalado();

            if (!string.IsNullOrEmpty(rpo))
            {
                string? jsonPdv = await ConsultarRotasApiAsync(rpo);

                if (jsonPdv != null)
                {
                    // A failed write of the API result does not return false here; it falls
                    // through to the PdvConfig.json download below.
                    if (GravarBin(jsonPdv, "rotas.php")) return true;
                }
            }
            else
            {
                // This branch is also reached when config.ini has "RPO=" with an empty value,
                // because LerRpoInstalado then returns an empty string.
                LauncherLogger.Log("[ConfigSync] RPO não encontrado (primeira instalação?). Seguindo para o fallback.");
            }

            return await BaixarPdvConfigJsonAsync();
        }

        // Consulta se a base desta empresa é o mundo novo ("versao" == "novo").
        // Melhor esforço com timeout curto: qualquer falha de rede/protocolo/parse
        // retorna false (= trata como legado).
        public async Task<bool> RpoEhMundoNovoAsync()
        {
            try
            {
                string? rpo = LerRpoInstalado();
                // Without an RPO the API cannot be asked, so the legacy world is assumed.
                if (string.IsNullOrEmpty(rpo)) return false;

                string url = ResolverUrlRotasApi();
                string? versaoPdv = LerVersaoPdvInstalada();

                JsonObject corpoReq = new JsonObject { ["rpo"] = rpo };
                // The version is added only when the local marker gives one, so the request still
                // goes out when no marker exists yet.
                if (!string.IsNullOrWhiteSpace(versaoPdv)) corpoReq["versao_pdv"] = versaoPdv;
                var payload = new StringContent(corpoReq.ToJsonString(), Encoding.UTF8, "application/json");

                // The 5-second token covers both the POST and the body read. When it fires, the
                // cancellation exception lands in the catch and yields false.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var response = await _client.PostAsync(url, payload, cts.Token))
                {
                    if (!response.IsSuccessStatusCode) return false;

                    string corpo = await response.Content.ReadAsStringAsync(cts.Token);
                    var raiz = JsonNode.Parse(corpo)?.AsObject();

                    // A missing or false "sucesso" gives false. A non-boolean value makes GetValue
                    // throw, which the catch also turns into false.
                    if (raiz?["sucesso"]?.GetValue<bool>() != true) return false;

                    // A missing data or versao becomes an empty string, which never equals "novo".
                    // The comparison ignores case, so "NOVO" also counts.
                    string mundo = raiz?["data"]?.AsObject()?["versao"]?.GetValue<string>() ?? "";
                    return mundo.Equals("novo", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigSync] RpoEhMundoNovoAsync: falha ({ex.Message}). Assumindo mundo legado (seguro).");
                return false;
            }
        }

        /// <summary>
        /// Sends the same request body as RpoEhMundoNovoAsync plus an optional chave_launcher
        /// field. Any non-success status or exception returns null, so the caller moves on to the
        /// fallback; a readable reply goes to TransformarParaSchemaPdv, which can also return null.
        /// </summary>
        private async Task<string?> ConsultarRotasApiAsync(string rpo)
        {
            try
            {
                string url = ResolverUrlRotasApi();

                string? versaoPdv = LerVersaoPdvInstalada();
                var corpoReq = new JsonObject { ["rpo"] = rpo };
                if (!string.IsNullOrWhiteSpace(versaoPdv)) corpoReq["versao_pdv"] = versaoPdv;

                if (AppConstants.TemChaveLauncher) corpoReq["chave_launcher"] = "";

                LauncherLogger.Log($"[ConfigSync] Consultando rotas na API: {url} (rpo={rpo}, versao_pdv={versaoPdv ?? "n/d"}, chave_launcher={(AppConstants.TemChaveLauncher ? "enviada" : "ausente")})");

                var payload = new StringContent(corpoReq.ToJsonString(), Encoding.UTF8, "application/json");

                // Here too, one 5-second budget covers both the request and reading the reply;
                // timing out lands in the catch and returns null.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var response = await _client.PostAsync(url, payload, cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    LauncherLogger.Log($"[ConfigSync] rotas.php indisponível (HTTP {(int)response.StatusCode}). Usando fallback.");
                    return null;
                }

                string corpo = await response.Content.ReadAsStringAsync(cts.Token);
                return TransformarParaSchemaPdv(corpo);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigSync] Falha na consulta ao rotas.php: {ex.Message}. Usando fallback.");
                return null;
            }
        }

        /// <summary>
        /// In the fallback source the body is written unchanged, so PdvConfig.json must already be
        /// in the PDV schema; the only check is GravarBin's "BaseUrl" substring test.
        /// </summary>
        private async Task<bool> BaixarPdvConfigJsonAsync()
        {
            try
            {
                string urlConfig = ConfigService.Current.UrlConfigPdv;
                if (string.IsNullOrEmpty(urlConfig))
                {
                    LauncherLogger.Log("[ConfigSync] URL de configuração do PDV não definida no LauncherConfig.");
                    return false;
                }

                LauncherLogger.Log($"[ConfigSync] Baixando rotas de: {urlConfig}");

                // A non-success status makes GetStringAsync throw, which ends in the catch and
                // returns false.
                string jsonRotas = await _client.GetStringAsync(urlConfig);

                return GravarBin(jsonRotas, "PdvConfig.json");
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigSync] ERRO ao atualizar rotas: {ex.Message}");
                return false;
            }
        }

        // A API devolve {sucesso, data:{versao,base_url,endpoints,credencial}}.
        // O PDV espera {Ambiente, BaseUrl, Endpoints, Credencial{ClientId,ClientSecret}}.
        private static string? TransformarParaSchemaPdv(string corpoResposta)
        {
            try
            {
                // Root-level PascalCase keys take priority over the snake_case ones inside data.
                // Example: {sucesso:true, data:{versao:"novo", base_url:"u", endpoints:{a:"x"}}}
                // with no Ambiente produces {Ambiente:"producao", BaseUrl:"u", Endpoints:{a:"x"}}.
                var raiz = JsonNode.Parse(corpoResposta)?.AsObject();
                if (raiz?["sucesso"]?.GetValue<bool>() != true) return null;

                var data = raiz?["data"]?.AsObject();
                string? baseUrl = raiz?["BaseUrl"]?.GetValue<string>()
                               ?? data?["base_url"]?.GetValue<string>();
                var endpointsOrigem = raiz?["Endpoints"]?.AsObject()
                                   ?? data?["endpoints"]?.AsObject();
                string ambiente = raiz?["Ambiente"]?.GetValue<string>() ?? "producao";
                string versaoPacote = data?["versao"]?.GetValue<string>() ?? "?";

                // This runs before validation, so a mismatch is logged even for replies that are
                // discarded just below.
                AlertarSeAmbientesDivergirem(ambiente);

                if (string.IsNullOrWhiteSpace(baseUrl) || endpointsOrigem == null ||
                    endpointsOrigem.Count == 0)
                {
                    LauncherLogger.Log("[ConfigSync] Resposta do rotas.php sem BaseUrl/Endpoints válidos. Descartada.");
                    return null;
                }

                // Endpoints is deep-cloned because a JsonNode already attached to raiz cannot be
                // added to a second parent; System.Text.Json throws in that case.
                var pdv = new JsonObject
                {
                    ["Ambiente"] = ambiente,
                    ["BaseUrl"] = baseUrl,
                    ["Endpoints"] = endpointsOrigem.DeepClone()
                };

                // Credencial: objeto PascalCase na raiz da resposta OU
                // snake_case dentro de data — aceita os dois.
                var credencialRaiz = raiz?["Credencial"]?.AsObject();
                var credencialData = data?["credencial"]?.AsObject();
                string? clientId = credencialRaiz?["ClientId"]?.GetValue<string>()
                                ?? credencialData?["client_id"]?.GetValue<string>();
                string? clientSecret = credencialRaiz?["ClientSecret"]?.GetValue<string>()
                                    ?? credencialData?["client_secret"]?.GetValue<string>();
                bool temCredencial = !string.IsNullOrWhiteSpace(clientId)
                                  && !string.IsNullOrWhiteSpace(clientSecret);
                // Credencial is written only when both id and secret are non-blank. A credential
                // with only one part is left out entirely rather than written in part.
                if (temCredencial)
                {
                    pdv["Credencial"] = new JsonObject
                    {
                        ["ClientId"] = clientId,
                        ["ClientSecret"] = clientSecret
                    };
                }

                // Only the lengths of the id and the secret reach the log, never their values.
                string infoCredencial = temCredencial
                    ? $", credencial recebida (id {clientId!.Length} chars, secret {clientSecret!.Length} chars)"
                    : string.Empty;
                LauncherLogger.Log($"[ConfigSync] rotas.php respondeu: mundo={versaoPacote}, ambiente={ambiente}, {endpointsOrigem.Count} endpoints{infoCredencial}.");
                return pdv.ToJsonString();
            }
            catch (Exception ex)
            {
                // Also reached when a field has an unexpected type, for example a numeric BaseUrl,
                // because GetValue<string> throws.
                LauncherLogger.Log($"[ConfigSync] Resposta do rotas.php ilegível: {ex.Message}");
                return null;
            }
        }

        // Só registra quando o ambiente do build e o devolvido pelo rotas.php divergem
        // (após normalizar). Em "debug" não compara.
        private static void AlertarSeAmbientesDivergirem(string ambienteRotas)
        {
            try
            {
                // The build environment is the AppConstants.AmbienteAtual constant, so the "debug"
                // early return applies only if that constant is changed to "debug".
                string ambienteLauncher = NormalizarAmbiente(AppConstants.AmbienteAtual);
                if (ambienteLauncher == "debug") return;

                string ambienteRotasNormalizado = NormalizarAmbiente(ambienteRotas);

                // Both sides are normalized first. Example: "Produção" and "producao" both become
                // "producao", so nothing is logged.
                if (ambienteLauncher != ambienteRotasNormalizado)
                {
                    LauncherLogger.Log(
                        $"[ConfigSync] ⚠️ AMBIENTES DIVERGENTES: Launcher compilado para " +
                        $"\"{AppConstants.AmbienteAtual}\" (decide de onde baixar atualização), mas " +
                        $"rotas.php devolveu ambiente=\"{ambienteRotas}\" (decide o BaseUrl gravado no " +
                        $"ns_config.bin). Consequência: o PDV vai consumir a API do ambiente " +
                        $"\"{ambienteRotas}\" — o que veio do servidor, não o do build do Launcher. " +
                        $"Não bloqueado (decisão do dono do produto) — só registrado.");
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigSync] Falha ao comparar ambientes (build x rotas.php): {ex.Message}");
            }
        }

        // Lê a versao_pdv gravada no marcador local. Null quando a pasta ainda não foi
        // determinada, o marcador não existe ou está vazio/ilegível.
        private static string? LerVersaoPdvInstalada()
        {
            try
            {
                string? pastaLoja = SystemUtils.LerCaminhoInstalacao();
                if (string.IsNullOrEmpty(pastaLoja)) return null;

                // The marker's path comes from AppPaths for the installation folder, and its whole
                // trimmed content is taken as the version.
                string marcador = new PDV_Launcher.Models.AppPaths(pastaLoja).ArquivoVersaoLocal;
                if (!File.Exists(marcador)) return null;

                string? versao = File.ReadAllText(marcador).Trim();
                return string.IsNullOrWhiteSpace(versao) ? null : versao;
            }
            catch
            {
                return null;
            }
        }

        // rotas_api_override.txt ao lado do executável aponta a consulta de rotas
        // pra outra URL. Ausente, ou com URL inválida, usa a URL padrão.
        private static string ResolverUrlRotasApi()
        {
            try
            {
                string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rotas_api_override.txt");
                if (File.Exists(arquivo))
                {
                    string conteudo = File.ReadAllText(arquivo).Trim();
                    // Any text starting with "http", in any case, is used as-is. Blank or other
                    // content, or an I/O error swallowed below, falls back to the default URL.
                    if (conteudo.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return conteudo;
                }
            }
            catch { }
            return "https://api.pdv-rotas.example/app/softwares/pdv/v1/rotas";
        }

        // Lê o RPO do config.ini da instalação. Vazio/ausente leva ao fallback do PdvConfig.json.
        private static string? LerRpoInstalado()
        {
            try
            {
                string? pastaLoja = SystemUtils.LerCaminhoInstalacao();
                if (string.IsNullOrEmpty(pastaLoja)) return null;

                string iniPath = Path.Combine(new PDV_Launcher.Models.AppPaths(pastaLoja).PastaApp, "config.ini");
                if (!File.Exists(iniPath)) return null;

                // The first line starting with "RPO=" wins, ignoring case and leading spaces.
                // Example: "  rpo=ABC " gives "ABC"; "RPO = ABC" does not match because of the
                // space before "=".
                foreach (var linha in File.ReadAllLines(iniPath))
                {
                    var limpa = linha.Trim();
                    if (limpa.StartsWith("RPO=", StringComparison.OrdinalIgnoreCase))
                        return limpa.Substring(4).Trim();
                }
            }
            catch (Exception ex) { LauncherLogger.Log($"[ConfigSync] Erro lendo RPO do config.ini: {ex.Message}"); }

            return null;
        }

        private static bool GravarBin(string jsonRotas, string origem)
        {
            try
            {
                // This is a plain substring check, not a parse: any text containing "BaseUrl"
                // passes. The throw is caught below and returns false.
                if (string.IsNullOrWhiteSpace(jsonRotas) || !jsonRotas.Contains("BaseUrl"))
                    throw new Exception($"JSON inválido ou vazio ({origem}).");

                byte[] encrypted = PdvLegacyCrypto.EncryptForPdv(jsonRotas);
                string binPath = PastasDoLauncher.CaminhoNsConfig;
                // Creates the target folder on first run; CreateDirectory does nothing when it
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(binPath)!);

                // The old file is removed first, so if the delete succeeds but the write then
                // fails, no ns_config.bin is left.
                if (File.Exists(binPath)) File.Delete(binPath);
                File.WriteAllBytes(binPath, encrypted);

                LauncherLogger.Log($"[ConfigSync] ns_config.bin gravado via {origem} ({encrypted.Length} bytes).");
                return true;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigSync] ERRO ao gravar ns_config.bin: {ex.Message}");
                return false;
            }
        }

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        // Normaliza nomes de ambiente (caixa, espaços e acentuação) para comparação.
        internal static string NormalizarAmbiente(string? valor)
        {
            // Example: " Produção " becomes "produção" and then "producao". Only ç and ã are
            // replaced, so other accents such as "é" stay as they are.
            string normalizado = (valor ?? string.Empty).Trim().ToLowerInvariant();
            normalizado = normalizado.Replace("ç", "c").Replace("ã", "a");
            return normalizado;
        }
    }
}
