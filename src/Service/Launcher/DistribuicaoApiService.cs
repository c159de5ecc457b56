/*
 * Checks for launcher updates against the distribution API and turns every failure into a
 * CausaFalhaDistribuicao plus a technical message. ObterAtualizacaoAsync gets a bearer token from
 * ObterTokenAsync, which serves it from an in-memory cache or logs in with the client credentials,
 * then posts the current version through ConsultarAtualizacaoAsync. A credential failure on that
 * call forces one token renewal and one repeat of the call. Network exceptions from either request
 * go through DiagnosticarExcecaoDeRede, whose cause decides whether the request is tried once more
 * after a short wait. The static helpers hold no state: they build user messages and classify
 * download errors from the bucket's XML error code or the exception text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.Launcher;

/// <summary>
/// Cliente HTTP do contrato fixado com a infra v1.2 (launcher/contrato-atualizacao-v1.md).
/// Cada operação devolve diagnóstico próprio: nunca colapsa 401 / erro de rede / resposta inesperada
/// em uma mensagem genérica única.
/// </summary>
public class DistribuicaoApiService
{
    /// <summary>
    /// One client per service instance, reused by login and update calls. The token cache below
    /// also lives per instance, so a new instance always logs in again on its first call.
    /// </summary>
    private readonly HttpClient _httpClient;

    // Cache em MEMÓRIA de access_token (lifetime efêmero: nunca persistir em PDV.db).
    private string? _tokenDispositivo;

    // Validade fixa aplicada ao token em cache (4 horas) a partir do momento do login.
    private static readonly TimeSpan ValidadeConservadoraToken = TimeSpan.FromHours(4);
    /// <summary>
    /// MinValue makes the first cache check in ObterTokenAsync fail, so the first call always logs
    /// in. A cached token is reused only while it is non-empty and UtcNow is before this instant.
    /// </summary>
    private DateTime _tokenExpiraEm = DateTime.MinValue;

    /// <summary>Limite de pedidos de nova URL quando a URL de download expira.</summary>
    private const int MaxTentativasUrlExpirada = 2;
    public const int LimiteTentativasUrlExpirada = 2;

    // Ambiente em que este launcher roda; define o campo `ambiente` enviado na consulta de atualização.
    private const string AmbienteAtual = "Staging";

    // Rotas do contrato: /auth/login (campo `client_id`) e /app/softwares/pdv/v1/atualizacao.
    private static string UrlAuthLogin() => "https://api.distribuicao.example/auth/login";
    private static string UrlAtualizacao() => "https://api.distribuicao.example/app/softwares/pdv/v1/atualizacao";

    /// <summary>
    /// Only a case-insensitive match of AmbienteAtual with "Produção" yields "producao". Any other
    /// value maps to "staging", so with AmbienteAtual set to "Staging" the payload carries
    /// "staging".
    /// </summary>
    private static string AmbienteParaPayload() =>
        string.Equals(AmbienteAtual, "Produção", StringComparison.OrdinalIgnoreCase) ? "producao" : "staging";

    public DistribuicaoApiService()
    {
        // The handler passes through AmbienteDeTeste.Envolver before the client uses it. A request
        // that exceeds the 30-second timeout surfaces as a cancellation or timeout exception,
        // which DiagnosticarExcecaoDeRede maps to ConexaoRecusadaOuTimeout, a cause that is
        // retried.
        _httpClient = new HttpClient(AmbienteDeTeste.Envolver(new HttpClientHandler()))
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        // A default header, so every login and update request from this client carries the same
        // User-Agent.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", AppConstants.UserAgent);
    }

    public async Task<ResultadoAtualizacao> ObterAtualizacaoAsync(string clientId, string clientSecret, string versaoAtual)
    {
        // A login failure is returned as-is, and the update endpoint is not called at all.
        var (token, erroToken) = await ObterTokenAsync(clientId, clientSecret);
        if (erroToken is not null) return erroToken;

        var resultado = await ConsultarAtualizacaoAsync(clientId, clientSecret, versaoAtual, token!);

        // 401 no endpoint protegido: o cache em memória pode estar stale (token revogado/expirado
        // antes do TTL conservador) — invalida e renova UMA vez antes de concluir falha de credencial.
        if (!resultado.Sucesso && resultado.Causa == CausaFalhaDistribuicao.CredencialInvalida)
        {
            // forcarRenovacao skips the cache check and overwrites _tokenDispositivo. This happens
            // at most once per call: if the repeated query is also refused, that second
            // CredencialInvalida result is returned.
            var (tokenNovo, erroRenovacao) = await ObterTokenAsync(clientId, clientSecret, forcarRenovacao: true);
            if (erroRenovacao is not null) return erroRenovacao;
            resultado = await ConsultarAtualizacaoAsync(clientId, clientSecret, versaoAtual, tokenNovo!);
        }

        return resultado;
    }

    /// <summary>Pede uma nova URL de download quando a anterior expirou, até o limite de tentativas.</summary>
    public async Task<ResultadoAtualizacao> RenovarUrlSeExpiradaAsync(string clientId, string clientSecret, string versaoAtual, int tentativa)
    {
        // tentativa counts URL expirations already handled. With a limit of 2, tentativa 0 and 1
        // ask for a new URL and tentativa 2 gives up with ServidorIndisponivel, without any
        // request.
        if (tentativa >= MaxTentativasUrlExpirada)
            return Falha(CausaFalhaDistribuicao.ServidorIndisponivel, $"URL expirou {tentativa}x seguidas — desistindo (limite {MaxTentativasUrlExpirada}).");

        LauncherLogger.Log($"[Distribuicao] URL de download expirada, pedindo nova (tentativa {tentativa + 1}/{MaxTentativasUrlExpirada})...");
        // Runs the full flow again, so a still-valid cached token is reused and only the update
        // query is repeated.
        return await ObterAtualizacaoAsync(clientId, clientSecret, versaoAtual);
    }

    /// <summary>
    /// Exactly one element of the returned pair is non-null: the token on success, or a failure
    /// already logged by Falha.
    /// </summary>
    private async Task<(string? token, ResultadoAtualizacao? erro)> ObterTokenAsync(string clientId, string clientSecret, bool forcarRenovacao = false)
    {
        // Cache hit: no request is made while the token is non-empty and not past its local
        // expiry.
        if (!forcarRenovacao && !string.IsNullOrEmpty(_tokenDispositivo) && DateTime.UtcNow < _tokenExpiraEm)
            return (_tokenDispositivo, null);

        var payload = new
        {
            produto = "pdv", // alinhado com contrato-atualizacao-v1.md
            grant_type = "client_credentials",
            client_id = clientId,
            client_secret = clientSecret
        };

        // Logs only the secret's length, never its value; a null secret logs as 0 chars.
        LauncherLogger.Log($"[Distribuicao] auth/login | client_id='{clientId}' | secret={clientSecret?.Length ?? 0} chars");

        // Only a caught exception can lead to another attempt. Any HTTP response, successful or
        // not, returns within the same iteration.
        for (var tentativa = 1; tentativa <= MaxTentativasRedeTransitoria; tentativa++)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload);
                using var req = new HttpRequestMessage(HttpMethod.Post, UrlAuthLogin())
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                using var resp = await _httpClient.SendAsync(req);

                // The body is read before the status checks so the non-2xx branch can include a
                // truncated copy of it in the message.
                var corpo = await resp.Content.ReadAsStringAsync();

                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                    return (null, Falha(CausaFalhaDistribuicao.RateLimit, "auth/login: rate limit (429)."));

                // 404 direto de auth/login significa “endpoint inexistente neste ambiente/dispositivo”,
                // não “token expirado” nem “pacote já downloadado ausente”.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                    return (null, Falha(CausaFalhaDistribuicao.ApiAindaNaoExiste, "auth/login: 404 (endpoint ainda não publicado?)."));

                // 403 is treated the same as 401. A login refusal goes straight back to the
                // caller, because the forced renewal in ObterAtualizacaoAsync only reacts to the
                // update call.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    return (null, Falha(CausaFalhaDistribuicao.CredencialInvalida, $"auth/login recusou credenciais (HTTP {(int)resp.StatusCode})."));

                // Any other non-2xx status, including 5xx, becomes ServidorIndisponivel with at
                // most 300 characters of the body.
                if (!resp.IsSuccessStatusCode)
                    return (null, Falha(CausaFalhaDistribuicao.ServidorIndisponivel, $"auth/login (HTTP {(int)resp.StatusCode}): {Truncar(corpo)}"));

                // LerCampoString returns null for invalid JSON, a missing field or a non-string
                // value; all three become RespostaInesperada below.
                var token = LerCampoString(corpo, "access_token");
                if (string.IsNullOrEmpty(token))
                    return (null, Falha(CausaFalhaDistribuicao.RespostaInesperada, "auth/login: resposta 2xx sem access_token."));

                _tokenDispositivo = token;
                // The token gets a fixed 4-hour validity from now. No expiry value from the login
                // response is read.
                _tokenExpiraEm = DateTime.UtcNow.Add(ValidadeConservadoraToken);
                return (_tokenDispositivo, null);
            }
            catch (Exception ex)
            {
                var (causa, mensagem) = DiagnosticarExcecaoDeRede("auth/login", UrlAuthLogin(), ex);

                // A retry happens only on a network cause and when attempts remain. On the last
                // attempt, or for TLS, JSON or other causes, the failure is returned at once.
                var podeTentarDeNovo = tentativa < MaxTentativasRedeTransitoria
                    && causa is CausaFalhaDistribuicao.SemConexao
                        or CausaFalhaDistribuicao.FalhaDns
                        or CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout;

                if (podeTentarDeNovo)
                {
                    LauncherLogger.Log($"[Distribuicao] auth/login: falha transitória, tentando de novo em {EsperaEntreTentativasRede.TotalSeconds:0}s (tentativa {tentativa}/{MaxTentativasRedeTransitoria})...");
                    await Task.Delay(EsperaEntreTentativasRede);
                    continue;
                }

                return (null, Falha(causa, $"auth/login: {mensagem}"));
            }
        }

        return (null, Falha(CausaFalhaDistribuicao.SemConexao, "auth/login: falha de rede após todas as tentativas."));
    }

    /// <summary>Limite de tentativas para falhas de rede transitórias em cada chamada específica (auth/login e
    /// atualizacao) — independente do limite de renovação de URL expirada (MaxTentativasUrlExpirada, acima).</summary>
    private const int MaxTentativasRedeTransitoria = 2;
    /// <summary>
    /// With at most two attempts per call, a transient network failure adds a single 2-second wait
    /// before the second attempt.
    /// </summary>
    private static readonly TimeSpan EsperaEntreTentativasRede = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Does not renew the token itself. A 401 or 403 here returns CredencialInvalida, and
    /// ObterAtualizacaoAsync decides whether to log in again.
    /// </summary>
    private async Task<ResultadoAtualizacao> ConsultarAtualizacaoAsync(string clientId, string clientSecret, string versaoAtual, string token)
    {
        // The payload is built once and serialized again on each attempt, so a retry sends the
        // same body.
        var payload = new AtualizacaoRequest
        {
            Produto = AppConstants.DistribuicaoProduto,
            VersaoAtual = versaoAtual,
            Ambiente = AmbienteParaPayload()
        };

        LauncherLogger.Log($"[Distribuicao] atualizacao: produto={payload.Produto} versao_atual={versaoAtual} ambiente={payload.Ambiente}");

        for (var tentativa = 1; tentativa <= MaxTentativasRedeTransitoria; tentativa++)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload);
                using var req = new HttpRequestMessage(HttpMethod.Post, UrlAtualizacao())
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // The token is set per request rather than as a default header, so the renewal in
                // ObterAtualizacaoAsync can pass a different token on the same client.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await _httpClient.SendAsync(req);

                var corpo = await resp.Content.ReadAsStringAsync();

                // A 429 is not retried here; the caller gets RateLimit immediately.
                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                    return Falha(CausaFalhaDistribuicao.RateLimit, "atualizacao: rate limit (429). Aguarde antes de tentar de novo.");

                // 404 direto na rota de atualização continua sendo “endpoint ainda não publicado/habilitado”
                // neste ambiente, nunca “download expirado”.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                    return Falha(CausaFalhaDistribuicao.ApiAindaNaoExiste, "atualizacao: 404 (endpoint ainda não publicado pela infra).");

                // This result is what triggers the single forced token renewal in
                // ObterAtualizacaoAsync.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    return Falha(CausaFalhaDistribuicao.CredencialInvalida, $"atualizacao recusou credenciais (HTTP {(int)resp.StatusCode}).");

                // 5xx: bucket R2 fora do ar / indisponibilidade temporária do servidor, NÃO é problema do cliente.
                if (!resp.IsSuccessStatusCode)
                    return Falha(CausaFalhaDistribuicao.ServidorIndisponivel, $"atualizacao (HTTP {(int)resp.StatusCode}): {Truncar(corpo)}");

                AtualizacaoResponse? dados;
                try
                {
                    // Uses the case-insensitive options. A JsonException here is caught by the
                    // inner catch, so a malformed body never reaches the outer catch and is never
                    // retried.
                    dados = JsonSerializer.Deserialize<AtualizacaoResponse>(corpo, _jsonOptions);
                }
                catch (JsonException exJson)
                {
                    // Diferencia enum inesperado, campo obrigatório ausente e erro de tipo de um erro de rede
                    // genérico, informando caminho/linha/posição do JSON que não casou com o contrato.
                    return Falha(CausaFalhaDistribuicao.RespostaInesperada,
                        $"atualizacao: corpo 2xx fora do contrato — campo={exJson.Path ?? "?"} linha={exJson.LineNumber?.ToString() ?? "?"} posição={exJson.BytePositionInLine?.ToString() ?? "?"} | {exJson.Message}");
                }

                // Deserialize yields null when the body is the JSON literal null.
                if (dados is null)
                    return Falha(CausaFalhaDistribuicao.RespostaInesperada, "atualizacao: corpo 2xx não decodificou.");

                // atualizar=true exige versao/url_download preenchidos segundo o contrato.
                if (dados.Atualizar && (string.IsNullOrWhiteSpace(dados.UrlDownload) || string.IsNullOrWhiteSpace(dados.Versao)))
                    return Falha(CausaFalhaDistribuicao.RespostaInesperada, "atualizacao: atualizar=true mas faltam campos obrigatórios (versao/url_download).");

                // atualizar=false is still a success, carrying an explanatory message instead of
                // an empty one. Causa keeps its default value on this path.
                return new ResultadoAtualizacao
                {
                    Sucesso = true,
                    Resposta = dados,
                    MensagemTecnico = dados.Atualizar ? string.Empty : "atualizacao: servidor respondeu atualizar=false (já na versão mais recente, sem url_download)."
                };
            }
            catch (Exception ex)
            {
                // Reached by failures while sending or reading the body, including the client
                // timeout. The loop's retry decision rests entirely on the cause returned here.
                var (causa, mensagem) = DiagnosticarExcecaoDeRede("atualizacao", UrlAtualizacao(), ex);

                // Só tenta de novo em causas de rede (sem conexão, DNS, timeout/conexão recusada) —
                // TLS e resposta fora do contrato não se resolvem repetindo a chamada.
                var podeTentarDeNovo = tentativa < MaxTentativasRedeTransitoria
                    && causa is CausaFalhaDistribuicao.SemConexao
                        or CausaFalhaDistribuicao.FalhaDns
                        or CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout;

                if (podeTentarDeNovo)
                {
                    LauncherLogger.Log($"[Distribuicao] atualizacao: falha transitória, tentando de novo em {EsperaEntreTentativasRede.TotalSeconds:0}s (tentativa {tentativa}/{MaxTentativasRedeTransitoria})...");
                    await Task.Delay(EsperaEntreTentativasRede);
                    continue;
                }

                return Falha(causa, $"atualizacao: {mensagem}");
            }
        }

        return Falha(CausaFalhaDistribuicao.SemConexao, "atualizacao: falha de rede após todas as tentativas.");
    }

    /// <summary>
    /// Every failure is logged here once, with its cause, so callers building results through Falha
    /// do not log again.
    /// </summary>
    private static ResultadoAtualizacao Falha(CausaFalhaDistribuicao causa, string mensagemTecnico)
    {
        LauncherLogger.Log($"[Distribuicao] Falha ({causa}): {mensagemTecnico}");
        return new ResultadoAtualizacao { Sucesso = false, Causa = causa, MensagemTecnico = mensagemTecnico };
    }

    /// <summary>
    /// Diferencia DNS/TLS/Socket/Timeout reportando TODA a cadeia da exceção (não só o InnerException
    /// mais externo), porque HttpClient/WinHTTP costumam envelopar a causa real em várias camadas.
    /// </summary>
    internal static (CausaFalhaDistribuicao causa, string mensagem) DiagnosticarExcecaoDeRede(string operacao, string urlDestino, Exception ex)
    {
        // The chain starts with the outer exception and appends each inner one with its depth.
        // Example: "HttpRequestException: msg | InnerException[1] SocketException: msg".
        var cadeia = new StringBuilder();
        cadeia.Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        var atual = ex;
        // After the loop, raiz is the innermost exception. Each check below except the JSON one
        // tests only raiz, in this order: TLS, socket, Win32, cancellation or timeout, then the
        // fallback.
        var raiz = ex;
        var indice = 0;
        while (atual.InnerException is not null)
        {
            atual = atual.InnerException;
            raiz = atual;
            indice++;
            cadeia.Append($" | InnerException[{indice}] {atual.GetType().Name}: {atual.Message}");
        }

        var destino = DescreverDestino(urlDestino);

        // A resposta chegou, mas não casou com o contrato esperado — NÃO é falha de rede, e por isso
        // NÃO deve ser re-tentada: o Launcher CONSEGUIU falar com o servidor.
        if (ex is JsonException || raiz is JsonException)
        {
            // When the outer exception is the JsonException but the innermost is not, the cast of
            // ex supplies the path, line and position.
            var jsonReal = raiz as JsonException ?? (JsonException)ex;
            var causaJson = CausaFalhaDistribuicao.RespostaInesperada;
            var nomeCausaJson = $"Resposta do servidor fora do contrato esperado (JSON) — caminho={jsonReal.Path ?? "?"} linha={jsonReal.LineNumber?.ToString() ?? "?"} posição={jsonReal.BytePositionInLine?.ToString() ?? "?"}. NÃO é falha de rede: a resposta chegou, só não casou com o contrato. Não deve ser re-tentada.";
            return (causaJson, $"{operacao} | destino={destino} | causa={causaJson} ({nomeCausaJson}) | cadeia=[{cadeia}]");
        }

        if (raiz is System.Security.Authentication.AuthenticationException tls)
        {
            // Data/hora errada é a causa mais comum e mais barata de descartar: certificado “NotTimeValid”
            // costuma ser, na verdade, relógio da máquina adiantado/atrasado, não um certificado realmente ruim.
            var dataHoraAtual = DateTime.Now;
            // The hint is chosen by searching the TLS message for "NotTimeValid". The current
            // local time is embedded so the log shows what the clock read at the failure.
            var dica = tls.Message.Contains("NotTimeValid", StringComparison.OrdinalIgnoreCase)
                ? $"TLS recusado: {tls.Message}. CAUSA MAIS PROVÁVEL: data/hora da máquina incorreta (agora: {dataHoraAtual:dd/MM/yyyy HH:mm}). O certificado é validado contra o relógio local — se ele estiver errado, certificado válido parece expirado ou ainda não emitido. Corrija em Configurações > Hora e Idioma (ligue o ajuste automático) ou rode 'w32tm /resync /force' como administrador."
                : $"TLS recusado: {tls.Message}. Verifique antivírus/EDR com inspeção de HTTPS (SSL bump) e proxy corporativo — ambos substituem o certificado do servidor por um próprio, que o cliente não reconhece.";
            return (CausaFalhaDistribuicao.FalhaTls, $"{operacao} | destino={destino} | causa={CausaFalhaDistribuicao.FalhaTls} ({dica}) | cadeia=[{cadeia}]");
        }

        if (raiz is System.Net.Sockets.SocketException se)
        {
            var nomeCausa = $"SocketErrorCode={se.SocketErrorCode} ({(int)se.SocketErrorCode})";
            // HostNotFound, TryAgain and NoData all map to FalhaDns, which the callers treat as
            // retryable.
            if (se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound || se.SocketErrorCode == System.Net.Sockets.SocketError.TryAgain || se.SocketErrorCode == System.Net.Sockets.SocketError.NoData)
            {
                nomeCausa += " — nome não resolvido (DNS).";
                return (CausaFalhaDistribuicao.FalhaDns, $"{operacao} | destino={destino} | causa={CausaFalhaDistribuicao.FalhaDns} ({nomeCausa}) | cadeia=[{cadeia}]");
            }
            // Refused and timed-out connections share one cause, so both are retried; only the
            // appended text tells them apart.
            if (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused || se.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
            {
                nomeCausa += se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused
                    ? " — conexão recusada (nada escutando na porta, ou firewall bloqueando)."
                    : " — tempo esgotado (servidor não respondeu; possível firewall descartando pacotes silenciosamente).";
                return (CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout, $"{operacao} | destino={destino} | causa={CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout} ({nomeCausa}) | cadeia=[{cadeia}]");
            }
            // Any other socket error code falls back to SemConexao, which is still retryable.
            nomeCausa += " — erro de socket não classificado com mais precisão.";
            return (CausaFalhaDistribuicao.SemConexao, $"{operacao} | destino={destino} | causa={CausaFalhaDistribuicao.SemConexao} ({nomeCausa}) | cadeia=[{cadeia}]");
        }

        if (raiz is System.ComponentModel.Win32Exception w32)
        {
            // The native error code is shown both in decimal and as eight hex digits to ease
            // lookup.
            var nomeCausaW32 = $"Win32Exception NativeErrorCode={w32.NativeErrorCode} (0x{w32.NativeErrorCode:X8}): {w32.Message}";
            return (CausaFalhaDistribuicao.SemConexao, $"{operacao} | destino={destino} | causa={CausaFalhaDistribuicao.SemConexao} ({nomeCausaW32}) | cadeia=[{cadeia}]");
        }

        // TaskCanceledException derives from OperationCanceledException. All three types map to a
        // retryable timeout cause.
        if (raiz is TaskCanceledException or OperationCanceledException or TimeoutException)
        {
            return (CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout, $"{operacao} | destino={destino} | causa={CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout} (Timeout do HttpClient — servidor não respondeu a tempo.) | cadeia=[{cadeia}]");
        }

        // Fallback for unknown innermost types. It is SemConexao, so the callers will retry it
        // once.
        return (CausaFalhaDistribuicao.SemConexao, $"{operacao} | destino={destino} | causa={CausaFalhaDistribuicao.SemConexao} (Causa raiz não classificada com mais precisão pelos tipos conhecidos (TLS/Socket/Win32/Timeout).) | cadeia=[{cadeia}]");
    }

    /// <summary>Extrai host:porta da URL de destino para diagnóstico de “qual servidor pedir auxílio ao DNS”.</summary>
    internal static string DescreverDestino(string urlDestino)
    {
        try
        {
            // Example: the update URL gives "api.distribuicao.example:443
            // (/app/softwares/pdv/v1/atualizacao)", with the port filled in from the https scheme.
            var uri = new Uri(urlDestino);
            return $"{uri.Host}:{uri.Port} ({uri.AbsolutePath})";
        }
        catch
        {
            // A string that does not parse as an absolute URI is returned unchanged.
            return urlDestino;
        }
    }

    /// <summary>
    /// Example: a 500-character body becomes its first 300 characters plus "...", 303 in total.
    /// Null, empty or short text is returned unchanged.
    /// </summary>
    private static string? Truncar(string? texto, int max = 300) =>
        string.IsNullOrEmpty(texto) || texto.Length <= max ? texto : texto[..max] + "...";

    /// <summary>
    /// Looks only at top-level properties of the root element; a parse error or a non-object root
    /// yields null.
    /// </summary>
    private static string? LerCampoString(string json, string campo)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(campo, out var val) && val.ValueKind == JsonValueKind.String
                ? val.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Mensagem curta, sem jargão, para o usuário final — nunca "erro de rede genérico".</summary>
    public static string MensagemAmigavel(CausaFalhaDistribuicao causa) => causa switch
    {
        CausaFalhaDistribuicao.SemCredenciais => "Configuração de pareamento (ID do cliente / chave do tenant) ausente. Reinstale ou reconfigure.",
        CausaFalhaDistribuicao.CredencialInvalida => "Credencial do tenant recusada pelo servidor (401). Confirme o ID do cliente e a chave secreta.",
        CausaFalhaDistribuicao.RateLimit => "Muitas tentativas em pouco tempo (429). Aguarde alguns minutos e tente novamente.",
        CausaFalhaDistribuicao.ServidorIndisponivel => "Servidor de distribuição indisponível no momento (erro 5xx ou bucket fora do ar). Tente novamente mais tarde.",
        CausaFalhaDistribuicao.RespostaInesperada => "O servidor de distribuição respondeu, mas em um formato que esta versão não entende. NÃO é problema de internet — a conexão funcionou. Provável incompatibilidade entre esta instalação e a versão da API; contate o suporte com o log do Launcher.",
        CausaFalhaDistribuicao.SemConexao => "Não foi possível contatar o servidor de distribuição. Verifique a conexão com a internet.",
        CausaFalhaDistribuicao.FalhaTls => $"A conexão segura (HTTPS) foi recusada. A causa mais comum é a DATA E HORA da máquina estarem erradas — o certificado do servidor é conferido contra o relógio local. Agora esta máquina marca {DateTime.Now:dd/MM/yyyy HH:mm}; se estiver errado, corrija em Configurações > Hora e Idioma e tente de novo. Se a data estiver certa, verifique antivírus com inspeção de HTTPS ou proxy corporativo.",
        CausaFalhaDistribuicao.FalhaDns => "O servidor de distribuição não foi encontrado (falha de DNS). Verifique a conexão com a internet e o DNS configurado nesta máquina.",
        CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout => "O servidor de distribuição não respondeu (conexão recusada ou tempo esgotado). Verifique o firewall local/da rede e se a porta 443 está liberada para saída.",
        CausaFalhaDistribuicao.ApiAindaNaoExiste => "O endpoint de distribuição ainda não está disponível neste ambiente.",
        CausaFalhaDistribuicao.UrlExpiradaDownload => "A URL de download expirou antes de terminar o download.",
        CausaFalhaDistribuicao.AccessNegadoDownload => "O servidor de armazenamento (bucket) recusou o acesso ao arquivo (permissão/credencial). Não é expiração — contate o suporte técnico.",
        CausaFalhaDistribuicao.ArquivoNaoEncontrado => "O arquivo de instalação não foi encontrado no servidor (pode ter sido removido ou o link é inválido).",
        CausaFalhaDistribuicao.FalhaDownloadDesconhecida => "Falha ao baixar o arquivo de instalação por um motivo não identificado.",
        _ => "Falha desconhecida ao verificar atualização."
    };

    /// <summary>Mensagem curta e específica quando a falha é um erro de TLS durante o DOWNLOAD do instalador
    /// (host do bucket de armazenamento), distinta da falha no host principal da API.</summary>
    public static string MensagemAmigavelFalhaTlsDownload(string hostDownload, string mensagemTecnica) =>
        $"Falha ao baixar o arquivo de instalação: a conexão segura (HTTPS) com o servidor de armazenamento ({hostDownload}) foi recusada, mas o servidor principal (https://api.distribuicao.example) funcionou normalmente (ou a fonte clássica funcionou). Isso aponta para um bloqueio ou interceptação específica desse domínio, não um problema geral de TLS nesta máquina. Verifique: (1) antivírus/EDR com inspeção de HTTPS ativada — Kaspersky, Avast/AVG, ESET, Bitdefender e similares costumam interceptar e trocar o certificado por um próprio; tente desativar temporariamente a inspeção HTTPS/SSL desse antivírus e testar de novo; (2) proxy corporativo ou firewall que libere a API mas bloqueie domínios *.r2.cloudflarestorage.com; (3) se nada disso resolver, contate o suporte com o log completo (detalhe técnico: {mensagemTecnica}).";

    /// <summary>Classifica um download falho por sinal objetivo: código de erro XML do próprio bucket e status
    /// HTTP bruto; para exceções sem status HTTP, o texto da mensagem combinado com a expiração local da URL.</summary>
    public static CausaFalhaDistribuicao ClassificarErroDownload(Exception ex, DateTime? expiraEmUtc)
    {
        // The bucket's XML error code is checked before the HTTP status. A 403 whose body says
        // ExpiredToken is therefore classified as an expired URL, not as access denied; an
        // unrecognized code falls through to the status checks.
        if (ex is DownloadHttpException http)
        {
            var codigoXml = LerCodigoErroXml(http.CorpoResposta);
            if (codigoXml is not null)
            {
                if (codigoXml.Equals("ExpiredToken", StringComparison.OrdinalIgnoreCase)
                    || codigoXml.Equals("RequestTimeTooSkewed", StringComparison.OrdinalIgnoreCase)
                    || codigoXml.Equals("AuthenticationExpired", StringComparison.OrdinalIgnoreCase))
                    return CausaFalhaDistribuicao.UrlExpiradaDownload;

                if (codigoXml.Equals("AccessDenied", StringComparison.OrdinalIgnoreCase)
                    || codigoXml.Equals("SignatureDoesNotMatch", StringComparison.OrdinalIgnoreCase)
                    || codigoXml.Equals("InvalidAccessKeyId", StringComparison.OrdinalIgnoreCase))
                    return CausaFalhaDistribuicao.AccessNegadoDownload;

                if (codigoXml.Equals("NoSuchKey", StringComparison.OrdinalIgnoreCase)
                    || codigoXml.Equals("NoSuchBucket", StringComparison.OrdinalIgnoreCase))
                    return CausaFalhaDistribuicao.ArquivoNaoEncontrado;
            }

            if (http.StatusCode == HttpStatusCode.NotFound)
                return CausaFalhaDistribuicao.ArquivoNaoEncontrado;

            // With no recognized XML code, 401 and 403 are treated as a permission refusal, not as
            // expiration.
            if (http.StatusCode == HttpStatusCode.Forbidden || http.StatusCode == HttpStatusCode.Unauthorized)
            {
                return CausaFalhaDistribuicao.AccessNegadoDownload;
            }

            // Any other status, for example 500, ends here.
            return CausaFalhaDistribuicao.FalhaDownloadDesconhecida;
        }

        // Exceptions without an HTTP status are classified only by their message text.
        var mensagem = ex.Message ?? string.Empty;
        var sinalExpirado = mensagem.Contains("expired", StringComparison.OrdinalIgnoreCase)
                            || mensagem.Contains("expirad", StringComparison.OrdinalIgnoreCase);
        // True only when an expiry is known and is still in the future. A null expiry or one
        // already past leaves it false.
        var expiradaLocalmente = expiraEmUtc.HasValue && DateTime.UtcNow < expiraEmUtc.Value;

        // Trace: the message contains "expired" and expiraEmUtc is null or already past, so the
        // result is UrlExpiradaDownload. With an expiry 10 minutes ahead, this check is skipped
        // and the 403/404 text checks decide.
        if (sinalExpirado && !expiradaLocalmente) return CausaFalhaDistribuicao.UrlExpiradaDownload;
        // "403" and "404" are ordinal substring matches, so these digits anywhere in the message
        // count.
        if (mensagem.Contains("403") || mensagem.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
            return CausaFalhaDistribuicao.AccessNegadoDownload;
        if (mensagem.Contains("404") || mensagem.Contains("NotFound", StringComparison.OrdinalIgnoreCase))
            return CausaFalhaDistribuicao.ArquivoNaoEncontrado;
        return CausaFalhaDistribuicao.FalhaDownloadDesconhecida;
    }

    /// <summary>Extrai o campo &lt;Code&gt; do corpo XML de erro padrão S3/R2 (ex.: ExpiredToken, AccessDenied,
    /// NoSuchKey). Tolerante a corpo vazio/inválido (ex.: HEAD devolve -- legitimamente -- corpo vazio).</summary>
    private static string? LerCodigoErroXml(string? corpo)
    {
        // An empty or whitespace body, such as from a HEAD request, gives null, so the HTTP status
        // alone decides.
        if (string.IsNullOrWhiteSpace(corpo)) return null;

        try
        {
            var doc = XDocument.Parse(corpo);
            // Reads the Code child of the root with no XML namespace. It yields null when the root
            // has no such element.
            return doc.Root?.Element("Code")?.Value;
        }
        catch
        {
            // Used only when the body is not well-formed XML. It takes the first <Code> element's
            // text found anywhere in the body.
            var m = System.Text.RegularExpressions.Regex.Match(corpo, @"<Code>([^<]+)</Code>");
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    // Nomes de propriedade casam por comparação INSENSÍVEL A CAIXA — sem precisar de
    // [JsonPropertyName] manual para cada campo novo que a infra adicionar.
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
}
