/*
 * Holds the launcher's fixed settings, its install paths and the data shapes it exchanges with the
 * version, notice and distribution services. AppConstants supplies URLs, folder and manifest names
 * and request headers. AppPaths derives every install path from one root folder. The other classes
 * are plain property bags that System.Text.Json fills from JSON or writes to JSON, with
 * JsonPropertyName tying each property to its wire key. None of these types has behavior beyond
 * derived properties and the path-building constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace PDV_Launcher.Models
{
    #region Constantes Globais
    /// <summary>
    /// Every member except the two expression-bodied flags is a compile-time const, so its value is
    /// copied into each caller at build time and a change needs a rebuild of those callers.
    /// </summary>
    public static class AppConstants
    {
        // Segredo compartilhado enviado no header Token-Acesso.
        public const string TokenAcesso = "<TOKEN_ACESSO>";
        public const string CryptoKey = "<CRYPTO_KEY>";
        public const string CryptoSalt = "<CRYPTO_SALT>";
        public const string UserAgent = "PDV-GaldeLia-Launcher/1.0";
        public const bool AvisoRemotoHabilitado = true;
        public const string ChaveLauncher = "";

        public const string UrlRotasPdvApi = "https://servicos.example/app/softwares/pdv/v1/rotas";

        // Identificador do ambiente ativo.
        public const string AmbienteAtual = "Staging";

        // --- DEFINIÇÕES DO ENDPOINT ---
        public const string BaseUrlApi = "https://arquivos.example/endpoint_pdv/";
        /// <summary>
        /// Both base URLs end with a slash, so folder and file names can be appended directly
        /// without a separator.
        /// </summary>
        public const string BaseUrlUpdate = "https://arquivos.example/endpoint_pdv/updates_staging/";

        // Nomes das pastas de versão (devem bater com os nomes no servidor)
        public const string FolderPdvVersions = "PDVVersions";
        public const string FolderLauncherVersions = "LaucherVersions";
        public const string FolderUpdaterVersions = "LauncherUpdaterVersions";
        public const string FolderConfigs = "Configs";

        // Nomes dos arquivos de manifesto (devem bater com os nomes no servidor)
        public const string FileMasterPdv = "PDVVersionMaster.json";
        public const string FileDetailPdv = "PDVVersion.json";

        // Distribuição centralizada.
        public const string DistribuicaoApiHost = "https://servicos.example";
        public const string DistribuicaoServiceName = "pdv";
        public const string DistribuicaoProduto = "pdv-app";

        /// <summary>
        /// True only when ChaveLauncher holds non-whitespace text; null, empty and blank values all
        /// read as no key.
        /// </summary>
        public static bool TemChaveLauncher => !string.IsNullOrWhiteSpace(ChaveLauncher);

        /// <summary>
        /// Distribution counts as enabled whenever the host constant is non-blank, so clearing
        /// DistribuicaoApiHost is what turns it off.
        /// </summary>
        public static bool DistribuicaoHabilitada => !string.IsNullOrWhiteSpace(DistribuicaoApiHost);
    }
    #endregion

    #region Paths

    /// <summary>
    /// Caminhos da instalação, resolvidos a partir de uma pasta raiz.
    /// </summary>
    public class AppPaths
    {
        /// <summary>Nome do launcher no novo padrão pt-BR.</summary>
        public const string NomeExecutavelLauncher = "pdv.exe";

        /// <summary>Nome antigo, mantido só para migração e compatibilidade.</summary>
        public const string NomeExecutavelLauncherLegado = "PDV_Launcher.exe";

        public string RaizInstalacao { get; }
        public string PastaApp { get; }
        public string PastaLauncher { get; }
        public string ArquivoVersaoLocal { get; }
        public string ExecutavelPdv { get; }
        public string ExecutavelLauncher { get; }
        public string ExecutavelLauncherLegado { get; }

        /// <summary>
        /// Builds every path with Path.Combine from raiz, without checking that the folder exists.
        /// For raiz C:\PDV, ExecutavelPdv is C:\PDV\App\PDV_Galdelia.exe and ExecutavelLauncher is
        /// C:\PDV\Launcher\pdv.exe.
        /// </summary>
        public AppPaths(string raiz)
        {
            RaizInstalacao = raiz;
            PastaApp = Path.Combine(raiz, "App");
            PastaLauncher = Path.Combine(raiz, "Launcher");
            ArquivoVersaoLocal = Path.Combine(PastaApp, "local_version.txt");
            ExecutavelPdv = Path.Combine(PastaApp, "PDV_Galdelia.exe");
            ExecutavelLauncher = Path.Combine(PastaLauncher, NomeExecutavelLauncher);
            // The canonical and legacy launcher names resolve into the same Launcher folder, so
            // code can look for either name side by side.
            ExecutavelLauncherLegado = Path.Combine(PastaLauncher, NomeExecutavelLauncherLegado);
        }
    }
    #endregion

    #region Aviso remoto

    /// <summary>
    /// Resposta do serviço de avisos remotos.
    /// </summary>
    public class AvisoSlidesResponse
    {
        /// <summary>
        /// Data stays null when the key is absent, so readers must check it as well as Sucesso.
        /// </summary>
        [JsonPropertyName("sucesso")]
        public bool Sucesso { get; set; }

        [JsonPropertyName("data")]
        public List<AvisoItem>? Data { get; set; }
    }

    /// <summary>
    /// Um anúncio entregue pelo serviço de avisos.
    /// </summary>
    public class AvisoItem
    {
        /// <summary>
        /// Non-nullable strings start empty, so a key missing from the JSON leaves an empty string
        /// rather than null.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("titulo")]
        public string Titulo { get; set; } = string.Empty;

        [JsonPropertyName("texto")]
        public string Texto { get; set; } = string.Empty;

        [JsonPropertyName("texto_botao")]
        public string? TextoBotao { get; set; }

        [JsonPropertyName("alinhamento")]
        public string? Alinhamento { get; set; }

        [JsonPropertyName("tamanho_texto")]
        public string? TamanhoTexto { get; set; }

        [JsonPropertyName("posicao_texto")]
        public string? PosicaoTexto { get; set; }

        /// <summary>
        /// When the key is absent, the frequency falls back to "sempre".
        /// </summary>
        [JsonPropertyName("frequencia")]
        public string Frequencia { get; set; } = "sempre";

        [JsonPropertyName("exige_ciente")]
        public bool ExigeCiente { get; set; }

        /// <summary>
        /// Inicio and Fim stay null when absent, which leaves that side of the window open. Present
        /// values must be in a format System.Text.Json accepts for DateTimeOffset, or
        /// deserialization throws.
        /// </summary>
        [JsonPropertyName("inicio")]
        public DateTimeOffset? Inicio { get; set; }

        [JsonPropertyName("fim")]
        public DateTimeOffset? Fim { get; set; }

        [JsonPropertyName("imagem")]
        public string? Imagem { get; set; }

        [JsonPropertyName("composicao")]
        public string? Composicao { get; set; }
    }

    /// <summary>
    /// Cache local do aviso: o anúncio entregue mais a lista de ids já confirmados.
    /// </summary>
    public class AvisoCache
    {
        [JsonPropertyName("aviso")]
        public AvisoItem? Aviso { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new cache or one saved without the key can be appended to
        /// without a null check.
        /// </summary>
        [JsonPropertyName("confirmados")]
        public List<string> Confirmados { get; set; } = new();
    }
    #endregion

    #region Distribuição centralizada

    public class AtualizacaoRequest
    {
        [JsonPropertyName("produto")]
        public string Produto { get; set; } = string.Empty;

        [JsonPropertyName("versao_atual")]
        public string VersaoAtual { get; set; } = string.Empty;

        [JsonPropertyName("ambiente")]
        public string Ambiente { get; set; } = string.Empty;
    }

    /// <summary>
    /// ExpiraEm is kept as raw text; nothing here parses it as a time.
    /// </summary>
    public class AtualizacaoResponse
    {
        [JsonPropertyName("atualizar")]
        public bool Atualizar { get; set; }

        [JsonPropertyName("versao")]
        public string? Versao { get; set; }

        [JsonPropertyName("url_download")]
        public string? UrlDownload { get; set; }

        [JsonPropertyName("expira_em")]
        public string? ExpiraEm { get; set; }

        [JsonPropertyName("checksum_zip")]
        public string? ChecksumZip { get; set; }

        /// <summary>
        /// This key is read through ManifestoJsonConverter rather than the default list handling.
        /// </summary>
        [JsonPropertyName("manifesto")]
        [JsonConverter(typeof(ManifestoJsonConverter))]
        public List<ManifestoArquivo>? Manifesto { get; set; }
    }

    public class ManifestoArquivo
    {
        /// <summary>
        /// The C# name Arquivo is bound to the JSON key Name, so renaming the property does not
        /// change the wire format.
        /// </summary>
        [JsonPropertyName("Name")]
        public string Arquivo { get; set; } = string.Empty;

        [JsonPropertyName("Sha256")]
        public string Sha256 { get; set; } = string.Empty;
    }
    #endregion

    #region Integridade e Manifesto (Classes Unificadas)

    /// <summary>
    /// No JsonPropertyName attributes appear here, so JSON keys must match the property names,
    /// subject to the serializer's case options.
    /// </summary>
    public class PdvFileManifest
    {
        public List<ManifestFile> Files { get; set; } = new();
    }

    public class ManifestFile
    {
        public string Name { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }

    /// <summary>
    /// Defaults read as a failed check with an empty report until a caller sets both values.
    /// </summary>
    public class IntegrityCheckResult
    {
        public bool IsSuccess { get; set; }
        public string Report { get; set; } = string.Empty;
    }

    /// <summary>
    /// UpdateService reads UrlUpdateLauncher, UrlUpdateUpdater and NomeExecutavelUpdater from this
    /// manifest. The updater name's default equals UpdaterExeNameDefault, and InitializeAsync also
    /// falls back to that default when the name is null or empty.
    /// </summary>
    public class LauncherManifest
    {
        public string UrlUpdateLauncher { get; set; } = string.Empty;
        public string UrlUpdateUpdater { get; set; } = string.Empty;
        public string UrlConfigPdv { get; set; } = string.Empty;
        public string UrlApiPdv { get; set; } = string.Empty;
        public string UrlUpdatePdv { get; set; } = string.Empty;
        public string RotaPrincipal { get; set; } = string.Empty;
        public string NomeExecutavelUpdater { get; set; } = "LauncherUpdater.exe";
        public string Ambiente { get; set; } = "Produção";
    }
    #endregion
}
