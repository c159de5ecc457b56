/*
 * Finds, downloads, verifies and installs updates for the PDV application.
 * ObterInformacoesVersaoAsync reads a master JSON that names the current release folder, then
 * reads the release details from that folder. DownloadUpdateAsync takes those details and tries up
 * to three sources in turn, first a URL from the distribution API, then UrlR2, then the signed
 * legacy Url. Each source streams into a uniquely named zip in the temp folder and checks its
 * SHA-256 when a checksum is known. InstalarUpdateComPreservacaoAsync then extracts that zip over
 * the install folder and keeps the listed local files. All HTTP traffic shares one HttpClient,
 * built in the constructor with its access headers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Launcher;
using PDV_Launcher.Service.Shared;
using PDV_Launcher.Tests;

namespace PDV_Launcher.Service.PDV
{
    public class PdvUpdateService
    {
        /// <summary>
        /// Built once per service instance and used for the version JSONs and every download, so
        /// the access-token and User-Agent headers travel on each request.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Prefix for the master and detail JSON URLs; the file names are appended directly, so it
        /// is expected to end with a path separator.
        /// </summary>
        private readonly string _urlBaseDireta;
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // Estimativa do tamanho do pacote baixado/extraído; o fator de folga abaixo
        // multiplica essa estimativa para chegar ao espaço livre exigido.
        private const long EstimativaTamanhoPacoteBytes = 400L * 1024 * 1024;
        /// <summary>
        /// With the 400 MiB estimate, 400 × 1024 × 1024 × 2.5 = 1,048,576,000 bytes must be free,
        /// which the error message prints as about 1.0 GB.
        /// </summary>
        private const double FatorFolgaEspaco = 2.5;

        /// <summary>
        /// Shared budget for proactive and reactive renewals of the closed-path URL; once two
        /// renewals have been spent, a third expiry ends that source.
        /// </summary>
        private const int MaxTentativasRenovacaoUrl = 2;

        /// <summary>
        /// Matched against the entry's file name only, case-insensitively, so a file with one of
        /// these names is protected in any subfolder of the zip.
        /// </summary>
        public static readonly string[] ArquivosPreservados = {
            "CliSiTef.ini","ns_config.bin","config.ini","pdv_database.db","tef_setup.key", ".installed"
        };

        public PdvUpdateService()
        {
            // Ambiente de teste: handler padrão; fora dele, o handler com diagnóstico de TLS.
            var handler = AmbienteDeTeste.Ativo ? (HttpMessageHandler)new HttpClientHandler() : CriarHandlerComDiagnosticoTls();
            // Every request made through this client, including each download, is limited to ten
            // minutes.
            _httpClient = new HttpClient(AmbienteDeTeste.Envolver(handler)) { Timeout = TimeSpan.FromMinutes(10) };
            if (!_httpClient.DefaultRequestHeaders.Contains("Token-Acesso"))
            {
                _httpClient.DefaultRequestHeaders.Add("Token-Acesso", AppConstants.TokenAcesso);
                _httpClient.DefaultRequestHeaders.Add("User-Agent", AppConstants.UserAgent);
            }
            // Reads the base URL once at construction; a later change to the configuration does
            // not reach an existing instance.
            var manifest = ConfigService.Current;
            _urlBaseDireta = manifest.UrlUpdatePdv;
            LauncherLogger.Log($"[PdvUpdateService] URL Base Direta: {_urlBaseDireta}");
        }

        /// <summary>
        /// Handler com diagnóstico de TLS: abre a conexão manualmente, registra os detalhes do
        /// certificado recebido e, após o handshake, o protocolo e a cifra negociados.
        /// A validação do certificado continua a padrão (aceita só quando não há erros de política).
        /// </summary>
        private static SocketsHttpHandler CriarHandlerComDiagnosticoTls()
        {
            // Only the connection step is replaced; SocketsHttpHandler keeps its own pooling and
            // request handling on top of the stream returned here.
            return new SocketsHttpHandler
            {
                ConnectCallback = async (context, cancellationToken) =>
                {
                    // NoDelay turns off Nagle's algorithm, so small TLS handshake records go out
                    // at once.
                    var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
                    {
                        NoDelay = true
                    };
                    try
                    {
                        await socket.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);
                        // Ownership chains outward: the NetworkStream owns the socket and the
                        // SslStream, with leaveInnerStreamOpen false, owns the NetworkStream, so
                        // disposing the SslStream closes all three.
                        var networkStream = new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                        var sslStream = new System.Net.Security.SslStream(
                            networkStream,
                            leaveInnerStreamOpen: false,
                            userCertificateValidationCallback: (sender, cert, chain, sslPolicyErrors) =>
                                ValidarERegistrarCertificado(context.DnsEndPoint.Host, cert, chain, sslPolicyErrors));
                        try
                        {
                            // SslProtocols.None lets the operating system pick the protocol
                            // version. The TargetHost is needed for SNI and for matching the
                            // certificate name.
                            var opcoes = new System.Net.Security.SslClientAuthenticationOptions
                            {
                                TargetHost = context.DnsEndPoint.Host,
                                EnabledSslProtocols = System.Security.Authentication.SslProtocols.None
                            };
                            await sslStream.AuthenticateAsClientAsync(opcoes, cancellationToken).ConfigureAwait(false);
                            LauncherLogger.Log($"[Download][TLS] Handshake OK | host={context.DnsEndPoint.Host} | protocolo={sslStream.SslProtocol} | cifra={sslStream.CipherAlgorithm}/{sslStream.CipherStrength}bits");
                            // The already authenticated SslStream becomes the connection stream
                            // that the handler reads and writes.
                            return sslStream;
                        }
                        catch
                        {
                            // A failed handshake disposes the SslStream, and through it the
                            // socket. The outer catch then disposes the socket again before
                            // rethrowing.
                            await sslStream.DisposeAsync().ConfigureAwait(false);
                            throw;
                        }
                    }
                    catch
                    {
                        // Covers a failed ConnectAsync, when no stream has taken ownership of the
                        // socket yet.
                        socket.Dispose();
                        throw;
                    }
                }
            };
        }

        private static bool ValidarERegistrarCertificado(string host, System.Security.Cryptography.X509Certificates.X509Certificate? certificate, System.Security.Cryptography.X509Certificates.X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Logging sits in its own try block, so an error while describing the certificate is
            // logged and cannot change the accept or reject result below.
            try
            {
                // A null certificate logs "(indisponível)".
                string emissor = certificate?.Issuer ?? "(indisponível)";
                string assunto = certificate?.Subject ?? "(indisponível)";
                string statusCadeia = "(sem X509Chain)";
                // A chain with statuses joins them as "Status: info; Status: info". An empty chain
                // logs as valid, and a null chain logs "(sem X509Chain)".
                if (chain != null && chain.ChainStatus.Length > 0)
                {
                    statusCadeia = string.Join("; ", chain.ChainStatus.Select(s => $"{s.Status}: {s.StatusInformation.Trim()}"));
                }
                else if (chain != null)
                {
                    statusCadeia = "Valid (nenhum problema reportado)";
                }
                LauncherLogger.Log($"[Download][TLS] Certificado | host={host} | emissor='{emissor}' | assunto='{assunto}' | sslPolicyErrors={sslPolicyErrors} | chainStatus=[{statusCadeia}]");
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Download][TLS] Falha ao registrar detalhes do certificado ({ex.Message}).");
            }
            // The verdict depends only on the policy errors: any name mismatch, chain error or
            // missing certificate rejects the connection.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public async Task<VersionInfo> ObterInformacoesVersaoAsync()
        {
            // A new GUID in the query string makes every request URL unique, so caches keyed on
            // the full URL cannot serve an older master file.
            var urlMaster = $"{_urlBaseDireta}{AppConstants.FileMasterPdv}?c={Guid.NewGuid()}";
            LauncherLogger.Log($"[PDV] Master: {urlMaster}");

            // Network and HTTP errors from GetStringAsync are not caught here and reach the caller
            // as they are.
            string jsonMaster = await _httpClient.GetStringAsync(urlMaster);
            var masterInfo = JsonSerializer.Deserialize<MasterVersionInfo>(jsonMaster);

            // A master with no CurrentFolder, or a body that deserializes to null, stops the
            // lookup before any details URL is built.
            if (string.IsNullOrWhiteSpace(masterInfo?.CurrentFolder)) throw new Exception("Master inválido");

            // The details file lives inside the folder that the master points to. For example,
            // CurrentFolder "v5" gives base + "v5/" + the detail file name.
            var urlDetalhes = $"{_urlBaseDireta}{masterInfo.CurrentFolder}/{AppConstants.FileDetailPdv}?c={Guid.NewGuid()}";
            LauncherLogger.Log($"[PDV] Detalhes: {urlDetalhes}");

            string jsonDetalhes = await _httpClient.GetStringAsync(urlDetalhes);
            var versionInfo = JsonSerializer.Deserialize<VersionInfo>(jsonDetalhes);

            // Only a null result is rejected; the fields inside VersionInfo are not checked here.
            if (versionInfo == null) throw new Exception("Detalhes da versão inválidos");
            return versionInfo;
        }

        /// <summary>
        /// Baixa o pacote de atualização para a pasta temporária. Tenta primeiro o caminho fechado
        /// (quando disponível), depois a fonte `UrlR2` e por fim a fonte legada `Url`, com gate assinado.
        /// </summary>
        public async Task<string> DownloadUpdateAsync(VersionInfo info, IProgress<double> progress, CancellationToken token, AppPaths paths = null)
        {
            // Fontes candidatas, em ordem. Cada entrada é (url, assinarGate, checksumResponsavel).
            var candidatas = new List<(string Url, bool AssinarGate, string Checksum)>();

            // Caminho fechado: URL obtida da API de distribuição. Ver
            // `TentarObterUrlDistribuicaoFechadaAsync` para a lógica de credenciais/fallback.
            var fechada = await TentarObterUrlDistribuicaoFechadaAsync(info.Version, paths);
            // The closed source comes first and carries the API's checksum. UrlR2 and Url both use
            // the checksum from the version JSON.
            if (fechada != null)
                candidatas.Add((fechada.Url, false, fechada.Checksum));
            if (!string.IsNullOrWhiteSpace(info.UrlR2))
                candidatas.Add((info.UrlR2, false, info.Checksum));
            // Only the legacy Url gets assinarGate = true, which makes BaixarDeUrlAsync append the
            // ts and sig parameters.
            if (!string.IsNullOrWhiteSpace(info.Url))
                candidatas.Add((info.Url, true, info.Checksum));

            // Reached when the API gives no URL and the version JSON has neither UrlR2 nor Url.
            if (candidatas.Count == 0)
                throw new Exception("Nenhuma URL de download disponível no JSON de versão.");

            Exception? ultimoErro = null;
            foreach (var (url, assinarGate, checksum) in candidatas)
            {
                try
                {
                    // Só o caminho fechado usa a renovação de URL expirada.
                    if (fechada != null && url == fechada.Url)
                    {
                        return await BaixarComRenovacaoDeUrlAsync(fechada, progress, token);
                    }

                    return await BaixarDeUrlAsync(url, assinarGate, checksum, progress, token);
                }
                catch (OperationCanceledException)
                {
                    throw; // cancelamento do usuário: não tenta próxima fonte
                }
                catch (EspacoEmDiscoInsuficienteException)
                {
                    throw; // falta de espaço em disco: trocar de fonte não resolve
                }
                catch (Exception ex)
                {
                    // Only the last failure is kept; earlier source errors exist only in the log.
                    ultimoErro = ex;
                    LauncherLogger.Log($"[Download] Fonte falhou ({url}): {ex.Message}. Tentando próxima...");
                }
            }

            // Never null here: the list is non-empty, and each pass through the loop either
            // returns, rethrows or sets ultimoErro.
            throw ultimoErro!;
        }

        /// <summary>
        /// Tenta obter a URL do caminho fechado pela API de distribuição. Só se aplica quando a
        /// distribuição está habilitada, o RPO é Mundo Novo e há credenciais legíveis. Qualquer
        /// falha retorna <c>null</c> e o download segue pelas fontes clássicas.
        /// </summary>
        /// <param name="paths">
        /// Caminhos da instalação conhecidos pelo chamador; quando <c>null</c>, usa os da
        /// instalação registrada (<see cref="PathsDaInstalacaoRegistrada"/>).
        /// </param>
        private static async Task<FonteFechadaInfo?> TentarObterUrlDistribuicaoFechadaAsync(string versaoAlvo, AppPaths? paths)
        {
            // The checks run from cheapest to costliest: the feature flag, then the RPO query,
            // then the credentials, then the API call. The first one that fails returns null.
            if (!AppConstants.DistribuicaoHabilitada)
                return null;

            try
            {
                var mundoNovo = await new ConfigSyncService().RpoEhMundoNovoAsync();
                if (!mundoNovo)
                    return null;

                var (clientId, clientSecret) = PdvCredentialReader.LerCredenciais();
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                {
                    LauncherLogger.Log($"[Download] Caminho fechado indisponível: {DistribuicaoApiService.MensagemAmigavel(CausaFalhaDistribuicao.SemCredenciais)}");
                    return null;
                }

                // The installed version is read from the caller's paths or, if none were given,
                // from the registered install folder. EscolherParaApi then picks the version
                // string sent to the API and gives a reason that is logged.
                var (instalada, fonte) = VersaoInstaladaPdv.Ler(paths ?? PathsDaInstalacaoRegistrada());
                var (versaoEnviar, motivoEnviar) = VersaoInstaladaPdv.EscolherParaApi(instalada, fonte, versaoAlvo);
                LauncherLogger.Log($"[Download] versao_atual enviada={versaoEnviar} ({motivoEnviar}) | alvo anunciado={versaoAlvo ?? "n/d"}");
                // Guarda o serviço concreto para poder renovar a URL depois.
                var servico = new DistribuicaoApiService();
                var resultado = await servico.ObterAtualizacaoAsync(clientId, clientSecret, versaoEnviar);
                if (!resultado.Sucesso)
                {
                    LauncherLogger.Log($"[Download] Caminho fechado indisponível (causa={resultado.Causa}): {DistribuicaoApiService.MensagemAmigavel(resultado.Causa)} | detalhe: {resultado.MensagemTecnico}. Seguindo para as fontes clássicas.");
                    return null;
                }

                var resposta = resultado.Resposta;
                // "Atualizar" false means this channel has nothing newer. That case, and a reply
                // with no URL, both fall back to the classic sources.
                if (resposta == null || !resposta.Atualizar || string.IsNullOrWhiteSpace(resposta.UrlDownload))
                {
                    LauncherLogger.Log("[Download] Caminho fechado: já na versão mais recente por esse canal, ou resposta sem URL. Seguindo para as fontes clássicas.");
                    return null;
                }

                LauncherLogger.Log($"[Download] Caminho fechado disponível: versão {resposta.Versao}.");
                // The service instance and credentials travel with the URL so that
                // BaixarComRenovacaoDeUrlAsync can ask the same API for a fresh link.
                return new FonteFechadaInfo
                {
                    Url = resposta.UrlDownload,
                    Checksum = resposta.ChecksumZip,
                    ExpiraEm = resposta.ExpiraEm,
                    Servico = servico,
                    ClientId = clientId,
                    ClientSecret = clientSecret
                };
            }
            catch (Exception ex)
            {
                // Every unexpected exception, including one from the RPO check or the credential
                // reader, turns into null, so the closed path can only ever remove a candidate.
                LauncherLogger.Log($"[Download] Caminho fechado indisponível (exceção não classificada: {ex.GetType().Name}: {ex.Message}). Seguindo para as fontes clássicas.");
                return null;
            }
        }

        /// <summary>
        /// <see cref="AppPaths"/> da instalação registrada, ou <c>null</c> se não houver caminho registrado.
        /// </summary>
        private static AppPaths? PathsDaInstalacaoRegistrada()
        {
            var pasta = SystemUtils.LerCaminhoInstalacao();
            // A blank or missing registry path gives null, which VersaoInstaladaPdv.Ler receives
            // as is.
            return string.IsNullOrWhiteSpace(pasta) ? null : new AppPaths(pasta);
        }

        /// <summary>
        /// Baixa pela URL do caminho fechado. Se a URL estiver perto de expirar, renova antes de
        /// tentar; se o download falhar por URL expirada, pede uma URL nova e tenta de novo, até
        /// <see cref="MaxTentativasRenovacaoUrl"/> renovações. Outras falhas são repassadas.
        /// </summary>
        private async Task<string> BaixarComRenovacaoDeUrlAsync(FonteFechadaInfo fonte, IProgress<double> progress, CancellationToken token)
        {
            var urlAtual = fonte.Url;
            var checksumAtual = fonte.Checksum;
            // A missing or unparseable expiry gives null, which turns off the proactive check for
            // this link.
            var expiraEmAtual = ParseExpiraEm(fonte.ExpiraEm);
            int tentativa = 0;

            while (true)
            {
                // Proativo: se a URL já expirou (ou expira em até 30 s), pede uma nova antes de baixar.
                if (expiraEmAtual.HasValue && DateTime.UtcNow >= expiraEmAtual.Value.AddSeconds(-30) && tentativa < MaxTentativasRenovacaoUrl)
                {
                    LauncherLogger.Log($"[Download] URL do caminho fechado expira em {expiraEmAtual.Value:O} (ou já expirou) — renovando proativamente antes de tentar, sem gastar um download fadado a cortar no meio.");
                    // The post-increment sends the current attempt index, 0 or 1, and counts this
                    // renewal against the shared budget.
                    var renovadoProativo = await fonte.Servico.RenovarUrlSeExpiradaAsync(fonte.ClientId, fonte.ClientSecret, "0.0.0", tentativa++);
                    if (renovadoProativo.Sucesso && renovadoProativo.Resposta?.UrlDownload != null)
                    {
                        urlAtual = renovadoProativo.Resposta.UrlDownload;
                        checksumAtual = renovadoProativo.Resposta.ChecksumZip;
                        expiraEmAtual = ParseExpiraEm(renovadoProativo.Resposta.ExpiraEm);
                    }
                    // Se a renovação falhar, segue com a URL atual e o tratamento abaixo decide.
                }

                try
                {
                    // The closed path never uses the signed gate, and it validates against
                    // whichever checksum came with the current link.
                    return await BaixarDeUrlAsync(urlAtual, false, checksumAtual, progress, token);
                }
                catch (EspacoEmDiscoInsuficienteException)
                {
                    throw; // falta de espaço em disco: renovar a URL não resolve
                }
                catch (DownloadFalhaRedeException exRede)
                {
                    // Falha de rede/TLS não tem a ver com expiração de URL: repassa para a próxima fonte.
                    LauncherLogger.Log($"[Download] Caminho fechado: falha de rede/TLS (causa={exRede.Causa}). Não vai renovar URL — repassando para a cascata tentar a próxima fonte.");
                    // The error is wrapped in a plain Exception with the original as
                    // InnerException, so DownloadUpdateAsync records it and moves on to the next
                    // candidate.
                    throw new Exception(exRede.Message, exRede);
                }
                catch (Exception ex)
                {
                    // Any other error, including a DownloadHttpException from a non-success
                    // status, is classified using the current expiry time. Only the expired-URL
                    // cause leads to a renewal.
                    var causa = DistribuicaoApiService.ClassificarErroDownload(ex, expiraEmAtual);
                    if (causa != CausaFalhaDistribuicao.UrlExpiradaDownload)
                    {
                        LauncherLogger.Log($"[Download] Caminho fechado: falha e NÃO é expiração (causa={causa}): {ex.Message}. Não vai renovar URL — repassando para a cascata tentar a próxima fonte.");
                        throw new Exception(DistribuicaoApiService.MensagemAmigavel(causa) + " (detalhe técnico: " + ex.Message + ")", ex);
                    }
                    // Once tentativa has reached the limit, whether through proactive or reactive
                    // renewals, a further expiry gives up on this source.
                    if (tentativa >= MaxTentativasRenovacaoUrl)
                    {
                        LauncherLogger.Log($"[Download] URL do caminho fechado expirou {tentativa}x seguidas — desistindo (limite {MaxTentativasRenovacaoUrl}). Repassando para a cascata tentar a próxima fonte.");
                        throw new Exception($"A URL de download expirou repetidamente ({tentativa}x) e o limite de novas tentativas foi atingido. Detalhe técnico: {ex.Message}", ex);
                    }

                    tentativa++;
                    LauncherLogger.Log($"[Download] Caminho fechado: URL expirou (tentativa {tentativa}/{MaxTentativasRenovacaoUrl}). Pedindo URL nova da MESMA fonte e retomando — não degrada para a próxima fonte.");

                    // Passes tentativa - 1, the same zero-based index that the proactive call
                    // sends.
                    var renovado = await fonte.Servico.RenovarUrlSeExpiradaAsync(fonte.ClientId, fonte.ClientSecret, "0.0.0", tentativa - 1);
                    if (!renovado.Sucesso || renovado.Resposta?.UrlDownload == null)
                    {
                        // The exception text has three possible forms: the server's technical
                        // message, a note that a successful reply had no URL, or a note that the
                        // server gave no cause.
                        var detalhe = string.IsNullOrWhiteSpace(renovado.MensagemTecnico)
                            ? (renovado.Sucesso ? "servidor respondeu sem uma URL de download (resposta incompleta)." : $"causa não informada pelo servidor.")
                            : renovado.MensagemTecnico;
                        throw new Exception("Não foi possível renovar a URL de download expirada: " + detalhe);
                    }

                    // The new link, checksum and expiry replace the current ones, and the loop
                    // starts over with the proactive check.
                    urlAtual = renovado.Resposta.UrlDownload;
                    checksumAtual = renovado.Resposta.ChecksumZip;
                    expiraEmAtual = ParseExpiraEm(renovado.Resposta.ExpiraEm);
                }
            }
        }

        /// <summary>
        /// Converte o `expira_em` (ISO 8601) em um <see cref="DateTime"/> em UTC.
        /// `null`/vazio/inválido vira `null`, e então a renovação proativa não dispara.
        /// </summary>
        private static DateTime? ParseExpiraEm(string? expiraEm)
        {
            if (string.IsNullOrWhiteSpace(expiraEm))
                return null;

            // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal shifts a
            // string with an offset to UTC. For example, 10:00 at -03:00 becomes 13:00 UTC.
            return DateTime.TryParse(expiraEm, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var resultado)
                ? resultado
                : null;
        }

        /// <summary>
        /// Aborta o download antes de começar se a unidade do destino não tem espaço livre
        /// suficiente (estimativa do pacote multiplicada pelo fator de folga).
        /// </summary>
        private static void VerificarEspacoEmDiscoOuFalhar(string caminhoDestino)
        {
            long requerido = (long)(EstimativaTamanhoPacoteBytes * FatorFolgaEspaco);
            // Checks the drive that holds the temp folder, where the zip is written, not the
            // install folder.
            var raiz = Path.GetPathRoot(Path.GetFullPath(caminhoDestino));
            // A path with no root, or a drive that cannot be queried, skips the check rather than
            // blocking the download.
            if (string.IsNullOrWhiteSpace(raiz))
            {
                LauncherLogger.Log($"[Download] Não foi possível determinar a unidade de destino para checar espaço em disco. Prosseguindo sem a checagem.");
                return;
            }

            long disponivel;
            try
            {
                disponivel = new DriveInfo(raiz).AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Download] Não foi possível consultar espaço livre em '{raiz}': {ex.Message}. Prosseguindo sem a checagem.");
                return;
            }

            if (disponivel < requerido)
            {
                double requeridoGb = requerido / 1024.0 / 1024.0 / 1024.0;
                double disponivelGb = disponivel / 1024.0 / 1024.0 / 1024.0;
                var msg = $"Espaço insuficiente: são necessários {requeridoGb:F1} GB e há {disponivelGb:F1} GB livres em {raiz}.";
                LauncherLogger.Log($"[Download] {msg}");
                // This exception type is rethrown without changes by the download loops, so a full
                // disk stops the whole cascade instead of trying another source.
                throw new EspacoEmDiscoInsuficienteException(msg);
            }
        }

        private async Task<string> BaixarDeUrlAsync(string urlDoJson, bool assinarGate, string checksumEsperado, IProgress<double> progress, CancellationToken token)
        {
            string urlAssinada = urlDoJson;
            // The space check runs before any request, so every source and every renewal attempt
            // checks the disk again.
            VerificarEspacoEmDiscoOuFalhar(AmbienteDeTeste.PastaTemp());

            if (assinarGate)
            {
                // A fonte legada exige `?ts=&sig=` (gate assinado).
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The signature is the lowercase SHA-256 hex of the Unix seconds followed by the
                // access token. For example, ts=1000 signs "1000" + token.
                var assinatura = CalcularHashString($"{timestamp}{AppConstants.TokenAcesso}");
                // Keeps any existing query string: "a.zip" becomes "a.zip?ts=…&sig=…", and
                // "a.zip?x=1" becomes "a.zip?x=1&ts=…&sig=…".
                var separador = urlDoJson.Contains('?') ? "&" : "?";
                urlAssinada = $"{urlDoJson}{separador}ts={timestamp}&sig={assinatura}";
            }

            // The log shows the URL without the signature parameters.
            LauncherLogger.Log($"[Download] Iniciando download: {urlDoJson}");

            // A new GUID per attempt means a retry or renewal never writes into the file of an
            // earlier attempt.
            var tempPath = Path.Combine(AmbienteDeTeste.PastaTemp(), $"pdv_dl_{Guid.NewGuid()}.zip");

            try
            {
                // ResponseHeadersRead hands back the response once the headers arrive, so the body
                // is streamed to disk instead of held in memory.
                using (var response = await _httpClient.GetAsync(urlAssinada, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var erroMsg = await response.Content.ReadAsStringAsync(token);
                        LauncherLogger.Log($"[Download] Falha HTTP {(int)response.StatusCode} {response.StatusCode}. Corpo: {Truncar(erroMsg)}");
                        // Exceção tipada para separar falha HTTP de falha de rede/TLS.
                        throw new DownloadHttpException(response.StatusCode, erroMsg, $"Erro no Download (HTTP {response.StatusCode}): {Truncar(erroMsg)}");
                    }

                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var contentStream = await response.Content.ReadAsStreamAsync(token))
                    using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        // Copies 8 KB at a time, writing each chunk before reading the next.
                        var buffer = new byte[8192];
                        long totalRead = 0;
                        int read;
                        bool isMoreToRead = true;

                        do
                        {
                            read = await contentStream.ReadAsync(buffer, 0, buffer.Length, token);
                            if (read == 0) isMoreToRead = false;
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read, token);
                                totalRead += read;
                                // Progress is a percentage and is reported only when
                                // Content-Length is known. For example, 4,096 of 8,192 bytes
                                // reports 50.
                                if (progress != null && totalBytes.HasValue)
                                    progress.Report((double)totalRead / totalBytes.Value * 100);
                            }
                        } while (isMoreToRead);
                    }
                }
            }
            catch (DownloadHttpException)
            {
                // Falha HTTP já diagnosticada acima: apaga o parcial e repropaga.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
            catch (EspacoEmDiscoInsuficienteException)
            {
                throw; // não é falha de rede: repropaga intacta
            }
            catch (Exception ex)
            {
                // Qualquer outra falha é tratada como possível falha de rede/TLS: classifica, registra
                // e repropaga preservando a exceção original como `InnerException`.
                var (causaRede, logCru) = DistribuicaoApiService.DiagnosticarExcecaoDeRede("download", urlAssinada, ex);
                // Only TLS failures get the host-specific message. All other causes use the
                // generic message for that cause, with ex.Message appended.
                var hostDownload = DistribuicaoApiService.DescreverDestino(urlAssinada);
                LauncherLogger.Log($"[Download] Falha de rede/TLS: {logCru}");
                var mensagemFinal = causaRede == CausaFalhaDistribuicao.FalhaTls
                    ? DistribuicaoApiService.MensagemAmigavelFalhaTlsDownload(hostDownload, ex.Message)
                    : DistribuicaoApiService.MensagemAmigavel(causaRede) + " (detalhe técnico: " + ex.Message + ")";
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                // Deleting the partial file before throwing means no failed attempt leaves a zip
                // in the temp folder.
                throw new DownloadFalhaRedeException(causaRede, mensagemFinal, ex);
            }

            // With no expected checksum, the file is returned without any integrity check.
            if (!string.IsNullOrWhiteSpace(checksumEsperado))
            {
                LauncherLogger.Log($"[Download] Validando integridade (Hash)...");
                var hashBaixado = await CalcularHashArquivoAsync(tempPath);
                // The expected value is trimmed and compared case-insensitively with the lowercase
                // hex hash, so uppercase checksums also match.
                if (!hashBaixado.Equals(checksumEsperado.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatching download is deleted. The plain Exception goes to the cascade's
                    // general catch, or through classification on the closed path.
                    try { File.Delete(tempPath); } catch { }
                    throw new Exception($"Hash inválido! Esperado: {checksumEsperado}, Baixado: {hashBaixado}");
                }
            }

            return tempPath;
        }

        private static string Truncar(string texto, int max = 500) =>
            (!string.IsNullOrEmpty(texto) && texto.Length > max) ? texto.Substring(0, max) + "..." : texto;

        /// <summary>
        /// Detecta falha de extração que deve abortar a instalação inteira (sem permissão ou disco
        /// cheio), separando-a das falhas toleradas em arquivos individuais.
        /// Disco cheio é reconhecido pelo código Win32 no HRESULT (39/112) ou pelo texto da mensagem.
        /// </summary>
        private static bool EhErroFatalDeExtracao(Exception ex)
        {
            // These errors would repeat for the remaining entries, so the caller aborts the
            // install instead of counting them one by one.
            if (ex is UnauthorizedAccessException)
                return true;

            if (ex is IOException ioex)
            {
                // Os 16 bits baixos do HRESULT trazem o código Win32.
                int win32Code = ioex.HResult & 0xFFFF;
                if (win32Code == 112 || win32Code == 39)
                    return true;

                // The message check catches disk-full errors whose HRESULT does not carry those
                // codes, in English or in Portuguese.
                var ioErroMsg = ioex.Message ?? string.Empty;
                if (ioErroMsg.IndexOf("disk full", StringComparison.OrdinalIgnoreCase) >= 0
                    || ioErroMsg.IndexOf("there is not enough space", StringComparison.OrdinalIgnoreCase) >= 0
                    || ioErroMsg.IndexOf("espaço em disco", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        public async Task InstalarUpdateComPreservacaoAsync(string zipPath, string pastaDestino)
        {
            LauncherLogger.Log($"[Instalacao] Iniciando extração em: {pastaDestino}");

            await Task.Run(() =>
            {
                // The trailing separator makes the prefix check exact: "C:\App\" does not match a
                // path in "C:\App2".
                string destinoNormalizado = Path.GetFullPath(pastaDestino + Path.DirectorySeparatorChar);
                var falhasExtracao = 0;
                var nomesComFalha = new List<string>();

                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Resolving the full path collapses ".." segments, so an entry such as
                        // "../x.dll" lands outside the destination and is skipped.
                        string caminhoCompleto = Path.GetFullPath(Path.Combine(pastaDestino, entry.FullName));
                        if (!caminhoCompleto.StartsWith(destinoNormalizado, StringComparison.OrdinalIgnoreCase))
                        {
                            LauncherLogger.Log($"[SEGURANÇA] Entrada de zip fora do destino IGNORADA: {entry.FullName}");
                            continue;
                        }

                        // An entry with an empty Name is a directory entry, whose FullName ends in
                        // "/", so only the folder is created.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(caminhoCompleto);
                        }
                        else
                        {
                            // Parent folders are created even when the zip lists no separate
                            // directory entries.
                            Directory.CreateDirectory(Path.GetDirectoryName(caminhoCompleto)!);
                            bool existe = File.Exists(caminhoCompleto);

                            bool proteger = ArquivosPreservados.Any(x => x.Equals(entry.Name, StringComparison.OrdinalIgnoreCase));
                            // Log files are protected the same way as the listed names, in any
                            // folder.
                            if (!proteger && entry.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) proteger = true;

                            if (proteger)
                            {
                                // An existing protected file is never overwritten. A missing one
                                // is extracted from the zip, so a fresh install still gets default
                                // copies.
                                if (existe)
                                {
                                    LauncherLogger.Log($"[PRESERVAR] Arquivo mantido (Local já existe): {entry.Name}");
                                    continue;
                                }
                                else
                                {
                                    LauncherLogger.Log($"[PRESERVAR] Arquivo protegido não existia, criando novo: {entry.Name}");
                                }
                            }

                            try
                            {
                                // Overwrite is allowed because protected files have already been
                                // skipped when they exist.
                                entry.ExtractToFile(caminhoCompleto, overwrite: true);
                            }
                            catch (Exception ex) when (EhErroFatalDeExtracao(ex))
                            {
                                LauncherLogger.Log($"[ERRO EXTRAÇÃO][FATAL] Abortando instalação inteira — falha ao extrair {entry.Name}: {ex.Message}");
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Log detalhado se falhar
                                falhasExtracao++;
                                nomesComFalha.Add(entry.Name);
                                LauncherLogger.Log($"[ERRO EXTRAÇÃO] Falha ao extrair {entry.Name}: {ex.Message}");
                            }
                        }
                    }
                }

                // Tolerated failures are reported together after all entries have been tried, so
                // every file that could be extracted has been written by then.
                if (falhasExtracao > 0)
                {
                    var lista = string.Join(", ", nomesComFalha);
                    throw new InstalacaoParcialException(falhasExtracao, $"Instalação incompleta: {falhasExtracao} arquivo(s) não foram extraídos ({lista}). A atualização NÃO pode ser considerada bem-sucedida.");
                }
            });
            // The firewall and port-reservation steps run only when extraction completes without
            // throwing.
            FirewallService.GarantirRegrasComandaLan();
            ReservaPortaHttpService.GarantirReservaComandaLan();
        }

        /// <summary>
        /// SHA-256 em hex minúsculo.
        /// </summary>
        [AutoTeste("46070d4bf934fb0d4b06d9e2c46e346944e322444900a435d7d9a95e6d7435f5", "teste")]
        [AutoTeste("4cbedeb3fac37f9010626d215bea4efff52085f54e28679dcf0c279af4d5069b", "galdelia")]
        public static string CalcularHashString(string texto)
        {
            // UTF-8 encoding followed by SHA-256 gives 32 bytes, which print as 64 lowercase hex
            // characters. The same format is used by CalcularHashArquivoAsync and by the gate
            // signature.
            byte[] dados = Encoding.UTF8.GetBytes(texto);
            byte[] hash = SHA256.HashData(dados);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        public static async Task<string> CalcularHashArquivoAsync(string path)
        {
            // The file is hashed in one pass on a thread-pool thread, so a large zip does not
            // block the caller.
            return await Task.Run(() =>
            {
                using (var stream = File.OpenRead(path))
                {
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(stream);
                        return Convert.ToHexString(hash).ToLowerInvariant();
                    }
                }
            });
        }

        /// <summary>
        /// Keeps the closed-path link together with the API client and credentials that can renew
        /// it. The required members must be set when an instance is created.
        /// </summary>
        private sealed class FonteFechadaInfo
        {
            public required string Url { get; init; }
            public string? Checksum { get; init; }
            /// <summary>
            /// Kept as the raw string from the API and parsed by ParseExpiraEm only when used.
            /// </summary>
            public string? ExpiraEm { get; init; }
            public required DistribuicaoApiService Servico { get; init; }
            public required string ClientId { get; init; }
            public required string ClientSecret { get; init; }
        }
    }
}
