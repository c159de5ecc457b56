using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.Launcher
{
    /// <summary>
    /// Exibe um aviso/comunicado vindo do servidor master, sem nunca travar o boot:
    /// (1) o cache local em disco é a fonte primária, lido na hora;
    /// (2) a busca nova roda em paralelo, com teto curto de espera (<see cref="TimeoutEsperaBoot"/>);
    /// (3) se o teto estourar, segue com o cache local e deixa a busca terminar em segundo plano
    ///     só para atualizar o cache (vale a partir da próxima abertura);
    /// (4) a imagem do aviso (opcional) é baixada por <see cref="BaixarImagemAsync"/>, que nunca lança.
    /// Redirecionamentos HTTP nunca são seguidos. A imagem só é aceita via HTTPS, de um host da lista fixa
    /// <see cref="DominiosImagemPermitidos"/>, dentro do limite de tamanho e com magic bytes de PNG ou JPEG.
    /// </summary>
    public class AvisoService
    {
        /// <summary>
        /// Host fixo do servidor master usado por este serviço.
        /// </summary>
        private const string HostPermitido = "galdelia.example";

        /// <summary>
        /// Teto de tamanho do corpo da resposta da busca do aviso (64 KB). Corpo maior é tratado
        /// como falha de atualização: o cache anterior é mantido.
        /// </summary>
        private const int TamanhoMaximoCorpoBytes = 65536;

        /// <summary>
        /// Site fixo consultado no endpoint de slides.
        /// </summary>
        private const string SiteAviso = "launcher-aviso-teste";

        /// <summary>
        /// Teto de tamanho da imagem do aviso (1 MB). Download maior é descartado e o aviso segue sem imagem.
        /// </summary>
        private const int TamanhoMaximoImagemBytes = 1048576;

        /// <summary>
        /// URL base do endpoint de slides (sem o argumento <c>site=</c>).
        /// </summary>
        private static string UrlBase
        {
            get => $"https://{HostPermitido}/api/app/master-admin/v1/slides";
        }

        /// <summary>
        /// Caminho do cache local do aviso: `%LOCALAPPDATA%\NewSystem\Launcher\aviso.json`.
        /// A pasta é criada sob demanda.
        /// </summary>
        private static string CaminhoArquivoCache()
        {
            var pastaBase = Path.Combine(
                AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.LocalApplicationData),
                "GaldeLia", "Launcher");
            Directory.CreateDirectory(pastaBase);
            return Path.Combine(pastaBase, "aviso.json");
        }

        /// <summary>
        /// Caminho da imagem cacheada do aviso: `%LOCALAPPDATA%\NewSystem\Launcher\aviso-{id}.img`,
        /// com o Id sem os caracteres inválidos para nome de arquivo. A pasta é criada sob demanda.
        /// </summary>
        private static string CaminhoImagem(string idAviso)
        {
            var pastaBase = Path.Combine(
                AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.LocalApplicationData),
                "GaldeLia", "Launcher");
            Directory.CreateDirectory(pastaBase);
            // Remove só os caracteres inválidos para nome de arquivo.
            var invalidos = Path.GetInvalidFileNameChars();
            // Only characters invalid in a file name are dropped, so an Id like "a/b" and one like
            // "ab" map to the same image path.
            var idLimpo = new string(idAviso.Where(c => !invalidos.Contains(c)).ToArray());
            // Every character of the Id can be invalid for a file name; without this fallback the
            // name would become "aviso-.img". Different Ids that reduce to the same cleaned text
            // share one image file.
            if (string.IsNullOrWhiteSpace(idLimpo)) idLimpo = "sem-id";
            return Path.Combine(pastaBase, $"aviso-{idLimpo}.img");
        }

        /// <summary>
        /// Caminho da imagem em cache de um aviso, ou null se não existir no disco.
        /// </summary>
        public static string? CaminhoImagemLocal(string idAviso)
        {
            // Null, empty or whitespace Ids are answered with null before any path is built, so
            // the Where below never runs on a null string.
            if (string.IsNullOrWhiteSpace(idAviso)) return null;
            var caminho = CaminhoImagem(idAviso);
            return File.Exists(caminho) ? caminho : null;
        }

        /// <summary>
        /// Apaga o arquivo de imagem cacheado do aviso `idAviso`, se existir. Falhas só são logadas.
        /// </summary>
        private static void ApagarImagemSeExistir(string idAviso)
        {
            if (string.IsNullOrWhiteSpace(idAviso)) return;
            try
            {
                var caminho = CaminhoImagem(idAviso);
                if (File.Exists(caminho))
                {
                    File.Delete(caminho);
                    LauncherLogger.Log($"[Aviso] Imagem antiga apagada ('{caminho}').");
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Aviso] Falha ao apagar imagem antiga (id='{idAviso}'): {ex.Message}.");
            }
        }

        /// <summary>
        /// Reconhece PNG (`89 50 4E 47`) ou JPEG (`FF D8 FF`) pelos magic bytes do início dos dados.
        /// Devolve em <paramref name="formato"/> "PNG" ou "JPEG"; qualquer outra coisa devolve false.
        /// </summary>
        private static bool FormatoReconhecido(byte[] bytes, out string formato)
        {
            formato = string.Empty;
            // PNG needs its four signature bytes and JPEG its three; an empty or shorter array
            // returns false, and that keeps an empty download out of the cache.
            if (bytes.Length >= 4 &&
                bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                formato = "PNG";
                return true;
            }
            if (bytes.Length >= 3 &&
                bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                formato = "JPEG";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Baixa a imagem do aviso e grava no cache local. Recusa URL inválida, esquema diferente de HTTPS,
        /// host fora da lista fixa, redirecionamento, resposta sem sucesso, tamanho acima do limite
        /// (declarado ou real) e formato que não seja PNG/JPEG. Qualquer falha só é logada; nunca lança.
        /// </summary>
        private static async Task BaixarImagemAsync(string urlImagem, string idAviso)
        {
            // URL inválida ou com esquema diferente de HTTPS é recusada antes de qualquer pedido.
            if (!Uri.TryCreate(urlImagem, UriKind.Absolute, out var uri))
            {
                LauncherLogger.Log($"[Aviso] Imagem recusada: URL inválida ('{urlImagem}').");
                return;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                LauncherLogger.Log($"[Aviso] Imagem recusada: esquema '{uri.Scheme}' não é HTTPS ('{urlImagem}').");
                return;
            }
            // Só hosts da lista fixa.
            var dominioPermitido = DominiosImagemPermitidos
                .Any(d => string.Equals(uri.Host, d, StringComparison.OrdinalIgnoreCase));
            if (!dominioPermitido)
            {
                LauncherLogger.Log($"[Aviso] Imagem recusada: domínio '{uri.Host}' fora da lista permitida ({string.Join(", ", DominiosImagemPermitidos)}).");
                return;
            }
            try
            {
                // Redirecionamento recusado de propósito.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var http = new HttpClient(AmbienteDeTeste.Envolver(handler));
                http.Timeout = TimeoutImagem;
                http.DefaultRequestHeaders.Add("User-Agent", AppConstants.UserAgent);

                // ResponseHeadersRead returns once the headers arrive, so status and
                // Content-Length can be checked before the body is read and a large body never
                // goes through the default buffering.
                using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                // Resposta 3xx é recusada, nunca seguida.
                var codeInt = (int)resp.StatusCode;
                // AllowAutoRedirect is false, so a 3xx reaches this point as a normal response. It
                // is refused here because IsSuccessStatusCode alone would also reject it, but
                // under a less specific log message.
                if (codeInt >= 300 && codeInt < 400)
                {
                    LauncherLogger.Log($"[Aviso] Imagem recusada: servidor respondeu redirecionamento (HTTP {codeInt}) — não seguido por segurança ('{urlImagem}').");
                    return;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    LauncherLogger.Log($"[Aviso] Imagem recusada: HTTP {codeInt} ao baixar '{urlImagem}'.");
                    return;
                }
                var declaredLen = resp.Content.Headers.ContentLength;
                // The declared length is only a fast early rejection. When Content-Length is
                // missing the pattern does not match, and the running check in the read loop then
                // enforces the cap.
                if (declaredLen is > TamanhoMaximoImagemBytes)
                {
                    LauncherLogger.Log($"[Aviso] Imagem recusada: tamanho declarado ({declaredLen} bytes) excede o limite de {TamanhoMaximoImagemBytes} bytes ('{urlImagem}').");
                    return;
                }
                await using var origem = await resp.Content.ReadAsStreamAsync();
                using var buffer = new MemoryStream();
                var bloco = new byte[8192];
                int lidos;
                while ((lidos = await origem.ReadAsync(bloco)) > 0)
                {
                    // Limite contínuo no corpo, mesmo sem Content-Length: passou do teto, aborta.
                    if (buffer.Length + lidos > TamanhoMaximoImagemBytes)
                    {
                        LauncherLogger.Log($"[Aviso] Imagem recusada: download excedeu {TamanhoMaximoImagemBytes} bytes (abortado) — '{urlImagem}'.");
                        return;
                    }
                    buffer.Write(bloco, 0, lidos);
                }
                var bytes = buffer.ToArray();
                // Só PNG ou JPEG são gravados; outro formato deixa o aviso sem imagem.
                if (!FormatoReconhecido(bytes, out var formato))
                {
                    LauncherLogger.Log($"[Aviso] Imagem recusada: bytes iniciais não são PNG nem JPEG (possível WebP/AVIF — o WPF não decodifica; a infra já foi avisada de que o painel deveria recusar 'f_auto' na URL) — '{urlImagem}'.");
                    return;
                }
                var caminho = CaminhoImagem(idAviso);
                // The image is written only after every check has passed, so a partial or rejected
                // download never overwrites an image that is already cached.
                await File.WriteAllBytesAsync(caminho, bytes);
                LauncherLogger.Log($"[Aviso] Imagem baixada com sucesso ({formato}, {bytes.Length} bytes) para '{caminho}'. Vale a partir da PRÓXIMA abertura.");
            }
            catch (Exception ex)
            {
                // Qualquer outra falha (timeout, DNS, TLS, socket, disco cheio) → loga e segue. O aviso abre sem imagem.
                LauncherLogger.Log($"[Aviso] Imagem: falha ao baixar ('{urlImagem}'): {ex.GetType().Name}: {ex.Message}.");
            }
        }

        /// <summary>
        /// Cache local do aviso, ou null se o arquivo não existe, está vazio ou não desserializa
        /// como <see cref="AvisoCache"/>. Nunca lança: falha de leitura vira "sem aviso" com log.
        /// </summary>
        public AvisoCache? LerDoCache()
        {
            var caminho = CaminhoArquivoCache();
            try
            {
                if (!File.Exists(caminho)) return null;
                var conteudo = File.ReadAllText(caminho);
                if (string.IsNullOrWhiteSpace(conteudo)) return null;
                // The JSON text "null" deserializes to null without throwing, so it is also
                // treated as "no notice". Malformed JSON falls through to the catch.
                return JsonSerializer.Deserialize<AvisoCache>(conteudo, JsonOptionsLeitura);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Aviso] Falha ao ler cache local ({caminho}): {ex.Message}. Tratando como 'sem aviso'.");
                return null;
            }
        }

        /// <summary>
        /// Grava o cache local inteiro (aviso + lista de confirmados) de forma "best effort": se
        /// falhar (disco cheio, permissão, processo segurando arquivo), só loga.
        /// </summary>
        private static void GravarCache(AvisoCache cache)
        {
            var caminho = CaminhoArquivoCache();
            try
            {
                var json = JsonSerializer.Serialize(cache, JsonOptionsGravacao);
                // The file is overwritten in place. If a write fails partway, the next LerDoCache
                // may find invalid JSON, and that is read as "no notice".
                File.WriteAllText(caminho, json);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Aviso] Falha ao gravar cache local ({caminho}): {ex.Message}.");
            }
        }

        /// <summary>
        /// Registra, no cache local, que o usuário confirmou ciência ("CIENTE") do aviso `id`.
        /// </summary>
        public void RegistrarConfirmacao(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            // The whole cache is read and written again, so a confirmation keeps the current
            // notice. When the cache is unreadable it starts over with only this Id.
            var cache = LerDoCache() ?? new AvisoCache();
            // Confirming the same Id again does not write to disk, but it is still logged below.
            if (!cache.Confirmados.Contains(id))
            {
                cache.Confirmados.Add(id);
                GravarCache(cache);
            }
            LauncherLogger.Log($"[Aviso] Usuário confirmou ciência (CIENTE) do aviso id='{id}'.");
        }

        /// <summary>
        /// Decide se existe algo a exibir agora:
        /// (a) sem cache ou cache sem aviso → null;
        /// (b) <c>Inicio</c> no futuro → null;
        /// (c) <c>Fim</c> no passado → null, e o aviso é apagado do cache;
        /// (d) "uma_vez" com o id já em <c>Confirmados</c> → null;
        /// (e) caso contrário, retorna o <see cref="AvisoItem"/> a exibir.
        /// </summary>
        public AvisoItem? DecidirExibicao(AvisoCache? cache)
        {
            if (cache?.Aviso == null)
            {
                LauncherLogger.Log("[Aviso] Boot: cache sem aviso registrado — nada a exibir.");
                return null;
            }
            var item = cache.Aviso;
            var agora = DateTimeOffset.Now;
            // Inicio and Fim are optional. A missing bound puts no limit on that side, and an
            // instant equal to a bound counts as inside the window.
            if (item.Inicio.HasValue && agora < item.Inicio.Value)
            {
                LauncherLogger.Log($"[Aviso] Boot: aviso id='{item.Id}' programado para começar em {item.Inicio.Value:O} — ainda não chegou, não exibindo.");
                return null;
            }
            if (item.Fim.HasValue && agora > item.Fim.Value)
            {
                LauncherLogger.Log($"[Aviso] Boot: aviso id='{item.Id}' venceu em {item.Fim.Value:O} (cache desatualizado, provável loja há dias sem internet) — não exibindo e apagando do cache.");
                // Only an expired notice changes the cache during the decision. Its list of
                // confirmations is kept and written back with it.
                cache.Aviso = null;
                GravarCache(cache);
                return null;
            }
            // Confirmations only stop a repeat when Frequencia is "uma_vez", case ignored. Any
            // other frequency shows again on every boot, even after "CIENTE".
            if (string.Equals(item.Frequencia, "uma_vez", StringComparison.OrdinalIgnoreCase) && cache.Confirmados.Contains(item.Id))
            {
                LauncherLogger.Log($"[Aviso] Boot: aviso id='{item.Id}' é 'uma_vez' e este id já foi confirmado — não exibindo.");
                return null;
            }
            LauncherLogger.Log($"[Aviso] Boot: exibindo aviso id='{item.Id}' (frequencia='{item.Frequencia}', exige_ciente={item.ExigeCiente}).");
            return item;
        }

        /// <summary>
        /// Busca o aviso no servidor para o <see cref="SiteAviso"/> e atualiza o cache local.
        /// Qualquer falha (rede, HTTP fora de 2xx, redirecionamento, corpo acima de
        /// <see cref="TamanhoMaximoCorpoBytes"/>, JSON inválido, <c>sucesso:false</c>) é logada e devolve null,
        /// mantendo o cache anterior. <c>data: []</c> limpa o aviso do cache e apaga a imagem dele;
        /// um aviso novo com Id diferente apaga a imagem do anterior e substitui o cache.
        /// </summary>
        public async Task<AvisoCache?> AtualizarCacheTextoAsync()
        {
            // Host e caminho fixos; o site vai só na query string.
            var url = $"{UrlBase}?site={SiteAviso}";
            try
            {
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var http = new HttpClient(AmbienteDeTeste.Envolver(handler));
                http.Timeout = TimeoutBusca;
                http.DefaultRequestHeaders.Add("User-Agent", AppConstants.UserAgent);

                // The buffered GetAsync reads the whole body before the size check, so the 64 KB
                // cap limits what gets parsed, not what gets downloaded. TimeoutBusca still bounds
                // the total time.
                using var resp = await http.GetAsync(url);
                var codeInt = (int)resp.StatusCode;
                if (codeInt >= 300 && codeInt < 400)
                {
                    LauncherLogger.Log($"[Aviso] Atualização: servidor respondeu redirecionamento (HTTP {codeInt}) — não seguido por segurança, mantendo cache.");
                    return null;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    LauncherLogger.Log($"[Aviso] Atualização: HTTP {codeInt} — mantendo cache.");
                    return null;
                }
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                // Corpo acima do limite é tratado como falha de atualização: mantém o cache.
                if (bytes.Length > TamanhoMaximoCorpoBytes)
                {
                    LauncherLogger.Log($"[Aviso] Atualização: corpo com {bytes.Length} bytes excede o limite de {TamanhoMaximoCorpoBytes} (provável portal cativo de wi-fi) — mantendo cache.");
                    return null;
                }
                var corpo = Encoding.UTF8.GetString(bytes);

                AvisoSlidesResponse? resposta;
                try
                {
                    resposta = JsonSerializer.Deserialize<AvisoSlidesResponse>(corpo, JsonOptionsLeitura);
                }
                catch (JsonException jsonEx)
                {
                    LauncherLogger.Log($"[Aviso] Atualização: corpo não é JSON válido (provável portal cativo de wi-fi respondendo HTML com HTTP 200) — mantendo cache. Detalhe: {jsonEx.Message}");
                    return null;
                }
                // The update only counts with sucesso:true and a data field present. A missing
                // data field keeps the cache, while an empty array clears it.
                if (resposta is not { Sucesso: true } || resposta.Data is null)
                {
                    LauncherLogger.Log("[Aviso] Atualização: JSON válido mas sem 'sucesso:true'/'data' — mantendo cache.");
                    return null;
                }

                var cacheAtual = LerDoCache() ?? new AvisoCache();
                if (resposta.Data.Count == 0)
                {
                    var motivo = cacheAtual.Aviso is null
                        ? "cache já estava sem aviso"
                        : $"apagando aviso id='{cacheAtual.Aviso.Id}' do cache";
                    LauncherLogger.Log($"[Aviso] Atualização: servidor confirmou 'sem aviso' (data: []) — {motivo}.");
                    // The image is deleted before the cache is written. If the write then fails,
                    // the old notice stays in the cache without its image.
                    ApagarImagemSeExistir(cacheAtual.Aviso?.Id);
                    cacheAtual.Aviso = null;
                    GravarCache(cacheAtual);
                    return cacheAtual;
                }
                // Only the first element is used; any other notices in data are ignored.
                var avisoNovo = resposta.Data[0];
                LauncherLogger.Log($"[Aviso] Atualização: aviso recebido (id='{avisoNovo.Id}', frequencia='{avisoNovo.Frequencia}', exige_ciente={avisoNovo.ExigeCiente}, inicio={avisoNovo.Inicio:O}, fim={avisoNovo.Fim:O}, imagem={(string.IsNullOrWhiteSpace(avisoNovo.Imagem) ? "não" : "sim")}, composicao='{avisoNovo.Composicao ?? "centro"}') — substituindo cache.");
                // The image is deleted only when the Id changes. A notice re-sent with the same Id
                // keeps its cached image until AtualizarImagemAsync replaces or removes it.
                if (cacheAtual.Aviso is not null && !string.Equals(cacheAtual.Aviso.Id, avisoNovo.Id, StringComparison.Ordinal))
                {
                    ApagarImagemSeExistir(cacheAtual.Aviso.Id);
                }
                cacheAtual.Aviso = avisoNovo;
                GravarCache(cacheAtual);
                return cacheAtual;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Aviso] Atualização: falha ao contatar o servidor ({ex.GetType().Name}: {ex.Message}) — mantendo cache.");
                return null;
            }
        }

        /// <summary>
        /// Baixa a imagem do aviso quando ele tem URL de imagem; sem imagem, apaga a imagem cacheada dele.
        /// </summary>
        public async Task AtualizarImagemAsync(AvisoItem? aviso)
        {
            if (aviso is null) return;
            if (!string.IsNullOrWhiteSpace(aviso.Imagem))
            {
                await BaixarImagemAsync(aviso.Imagem, aviso.Id);
            }
            else
            {
                // Aviso sem imagem: apaga a imagem cacheada, se houver.
                ApagarImagemSeExistir(aviso.Id);
            }
        }

        /// <summary>
        /// Ponto de entrada do boot para o aviso, sem nunca bloquear:
        /// (1) sem rede disponível, devolve o cache local na hora;
        /// (2) caso contrário, dispara a busca no servidor e espera no máximo <see cref="TimeoutEsperaBoot"/>;
        /// (3) se a busca termina a tempo com resultado, devolve o cache novo; se termina sem resultado, o cache local;
        /// (4) se o teto estoura, devolve o cache local e deixa a busca terminar em segundo plano.
        /// Retorna <c>(cache, atualizouNestaAbertura, elapsedMs)</c>.
        /// </summary>
        public async Task<(AvisoCache? cache, bool atualizouNestaAbertura, long elapsedMs)> ObterCacheParaBootAsync()
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // This only checks that some interface is up, not that the server can be reached.
            // Without one, the boot returns with 0 ms and no request is made.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                LauncherLogger.Log("[Aviso] Boot: nenhuma interface de rede disponível — pulando busca no servidor, usando cache local.");
                return (LerDoCache(), false, 0L);
            }
            // AtualizarCacheTextoAsync não lança: toda falha vira null com o cache intacto.
            var tarefaBusca = AtualizarCacheTextoAsync();
            // TimeoutBusca (2 s) is shorter than TimeoutEsperaBoot (2.5 s), so a fetch that hits
            // the HttpClient timeout normally finishes inside the wait. The later branch is left
            // for delays outside the HttpClient timeout.
            var vencedora = await Task.WhenAny(tarefaBusca, Task.Delay(TimeoutEsperaBoot));
            stopwatch.Stop();
            if (ReferenceEquals(vencedora, tarefaBusca))
            {
                // Result does not block here because WhenAny returned this task, so it has already
                // finished.
                var resultado = tarefaBusca.Result;
                if (resultado is not null)
                {
                    LauncherLogger.Log($"[Aviso] Boot: conteúdo fresco do servidor ({stopwatch.ElapsedMilliseconds}ms).");
                    return (resultado, true, stopwatch.ElapsedMilliseconds);
                }
                // Busca terminou antes do teto, mas não trouxe nada útil (falha de rede, 404, corrompido) — usa o cache velho.
                LauncherLogger.Log($"[Aviso] Boot: servidor respondeu em {stopwatch.ElapsedMilliseconds}ms sem conteúdo utilizável — usando cache local.");
                return (LerDoCache(), false, stopwatch.ElapsedMilliseconds);
            }
            // Estourou o teto: prossegue com o cache local e deixa a busca terminar em background (só pra atualizar o cache, vale a partir da próxima abertura).
            LauncherLogger.Log($"[Aviso] Boot: servidor não respondeu em {TimeoutEsperaBoot.TotalMilliseconds:F0}ms — usando cache local.");
            // This task is not awaited on purpose. ContinuarBuscaAtrasadaEmSegundoPlanoAsync
            // catches everything, so no exception goes unobserved.
            _ = ContinuarBuscaAtrasadaEmSegundoPlanoAsync(tarefaBusca);
            // The cache is read again after the timeout. The fetch running in the background may
            // write the same file at the same time, and a half-written file is read as "no
            // notice".
            return (LerDoCache(), false, stopwatch.ElapsedMilliseconds);
        }

        private async Task ContinuarBuscaAtrasadaEmSegundoPlanoAsync(Task<AvisoCache?> tarefaBusca)
        {
            try
            {
                var resultado = await tarefaBusca;
                if (resultado is not null)
                {
                    LauncherLogger.Log("[Aviso] Boot: busca atrasada terminou depois do teto — cache atualizado para a PRÓXIMA abertura.");
                    // A imagem também é atualizada em segundo plano.
                    await AtualizarImagemAsync(resultado.Aviso);
                }
            }
            catch (Exception ex)
            {
                // Guarda extra: qualquer exceção que escape fica só no log.
                LauncherLogger.Log($"[Aviso] Boot: busca atrasada terminou com falha inesperada (não deveria — AtualizarCacheTextoAsync não lança): {ex.Message}");
            }
        }

        /// <summary>
        /// Timeout da busca do aviso no servidor (<see cref="TimeoutBusca"/>) e teto da espera no boot
        /// (<see cref="TimeoutEsperaBoot"/>).
        /// </summary>
        private static readonly TimeSpan TimeoutBusca = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// It is public so callers can compare elapsedMs against the same ceiling.
        /// </summary>
        public static readonly TimeSpan TimeoutEsperaBoot = TimeSpan.FromSeconds(2.5);

        private static readonly JsonSerializerOptions JsonOptionsLeitura = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Opções de gravação do cache local.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptionsGravacao = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Hosts permitidos para a imagem do aviso (comparação de <c>Uri.Host</c> com
        /// <see cref="StringComparison.OrdinalIgnoreCase"/>).
        /// </summary>
        private static readonly string[] DominiosImagemPermitidos = { "res.cloudinary.com", "images.unsplash.com" };

        /// <summary>
        /// Timeout do download da imagem do aviso (20s).
        /// </summary>
        private static readonly TimeSpan TimeoutImagem = TimeSpan.FromSeconds(20);
    }
}
