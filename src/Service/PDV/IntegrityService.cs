/*
 * Checks installed PDV files against a JSON manifest of SHA-256 hashes and runs quick physical
 * checks on config.ini and the SQLite database. VerifyPdvIntegrity downloads the manifest with
 * BaixarManifestoAsync and hands it to ValidarArquivosPeloManifestoAsync, which hashes files in
 * parallel through CalcularHashArquivoAsync and builds a per-file report; any exception becomes a
 * failed result with a fatal-error report. VerificarSanidadeBasicaAsync stands apart: it runs
 * ValidarConfigIni then ValidarHeaderSqlite and returns the path of the first file that fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PDV_Launcher.Models; // Referência aos Models

namespace PDV_Launcher.Service.PDV
{
    public class IntegrityService
    {
        /// <summary>
        /// One static client shared by every manifest download; its handler passes through
        /// AmbienteDeTeste.Envolver before use.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(
            PDV_Launcher.Service.Shared.AmbienteDeTeste.Envolver(new HttpClientHandler()));

        // Arquivos que mudam em uso normal e por isso nunca reproduzem o hash publicado.
        private static readonly string[] _arquivosIgnoradosIntegridade =
        {
            "CliSiTef.ini",
            "ns_config.bin",
            "config.ini",
            "pdv_database.db"
        };

        // Hash em paralelo, limitado a 8 para não saturar o disco.
        private static readonly int _maxParalelismoHash = Math.Clamp(Environment.ProcessorCount, 1, 8);

        // Valida tanto os arquivos .prg (hash) quanto o banco de dados e o ini
        public static async Task<IntegrityCheckResult> VerifyPdvIntegrity(string pdvDirectory, string manifestUrl)
        {
            var sb = new StringBuilder();
            sb.AppendLine("--- INICIANDO VERIFICAÇÃO ---");

            try
            {
                // 1. Baixar manifesto
                sb.AppendLine("1. Baixando manifesto...");
                // Download or JSON errors throw into the catch below, so the report then holds
                // only the error message, not the steps written so far.
                PdvFileManifest manifest = await BaixarManifestoAsync(manifestUrl);
                sb.AppendLine("Manifesto baixado.");

                // 2. Validar arquivos PRG/CLP
                sb.AppendLine("2. Verificando arquivos...");
                var result = await ValidarArquivosPeloManifestoAsync(pdvDirectory, manifest);
                sb.Append(result.Report);

                return new IntegrityCheckResult { IsSuccess = result.IsSuccess, Report = sb.ToString() };
            }
            catch (Exception ex)
            {
                return new IntegrityCheckResult { IsSuccess = false, Report = "ERRO FATAL: " + ex.Message };
            }
        }

        public static async Task<PdvFileManifest> BaixarManifestoAsync(string url)
        {
            // Cache Buster
            string urlComCacheBuster = url + "?cache=" + Guid.NewGuid().ToString();
            // A fresh GUID query value makes every request URL unique, so a cache along the way
            // can't serve an older manifest.
            string json = await _httpClient.GetStringAsync(urlComCacheBuster);

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Property names match regardless of case; a JSON literal null deserializes to null
            // and is turned into an exception here.
            return JsonSerializer.Deserialize<PdvFileManifest>(json, options)
                   ?? throw new Exception("JSON do manifesto veio vazio ou inválido.");
        }

        public static async Task<IntegrityCheckResult> ValidarArquivosPeloManifestoAsync(string diretorio, PdvFileManifest manifest)
        {
            // A null manifest, a null list or an empty list fails before any file is read.
            if (manifest?.Files == null || manifest.Files.Count == 0)
            {
                return new IntegrityCheckResult { IsSuccess = false, Report = "Manifesto vazio/inválido." };
            }

            // Hash por arquivo em paralelo. Resultados indexados por posicao para preservar
            // a ordem do manifesto no report.
            var linhasPorArquivo = new ConcurrentDictionary<int, string>();
            // An int so Interlocked can clear it from the parallel bodies; it only moves from 1 to
            // 0, so any missing or mismatched file makes the whole result false.
            int sucessoGeralFlag = 1;

            // At most _maxParalelismoHash files are hashed at once (ProcessorCount clamped to
            // 1..8, so 4 cores give 4 and 16 give 8); an exception in any body, such as a read
            // error, propagates out of this call.
            await Parallel.ForEachAsync(
                manifest.Files.Select((arquivo, indice) => (arquivo, indice)),
                new ParallelOptions { MaxDegreeOfParallelism = _maxParalelismoHash },
                async (item, ct) =>
                {
                    var (serverFile, indice) = item;

                    // Names on the volatile list and any .log file are reported as skipped and
                    // never affect the result.
                    if (_arquivosIgnoradosIntegridade.Any(x => x.Equals(serverFile.Name, StringComparison.OrdinalIgnoreCase)) ||
                        serverFile.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                    {
                        linhasPorArquivo[indice] = $"Ignorando checagem (Volátil): {serverFile.Name}{Environment.NewLine}";
                        return;
                    }

                    // Manifest names are combined under diretorio as given, so a name with folders
                    // points into subfolders.
                    string localPath = Path.Combine(diretorio, serverFile.Name);
                    var linha = new StringBuilder();
                    linha.AppendLine($"Checando: {serverFile.Name}");

                    // 1. Verifica existência (Falha Rápida)
                    if (!File.Exists(localPath))
                    {
                        linha.AppendLine(" -> [X] Arquivo não existe localmente.");
                        Interlocked.Exchange(ref sucessoGeralFlag, 0);
                        linhasPorArquivo[indice] = linha.ToString();
                        return;
                    }

                    // 2. Calcula Hash
                    string hashLocal = await CalcularHashArquivoAsync(localPath);
                    // Lowercased only for the report; the comparison below ignores case anyway.
                    string hashEsperado = serverFile.Sha256.ToLowerInvariant();

                    if (hashLocal.Equals(hashEsperado, StringComparison.OrdinalIgnoreCase))
                    {
                        linha.AppendLine(" -> [OK] Hash confere.");
                    }
                    else
                    {
                        linha.AppendLine($" -> [X] Hash DIFERENTE. (Local: {hashLocal} | Server: {hashEsperado})");
                        Interlocked.Exchange(ref sucessoGeralFlag, 0);
                    }

                    linhasPorArquivo[indice] = linha.ToString();
                });

            // Reagrega o report na ordem original do manifesto.
            var sb = new StringBuilder();
            // Walks the indices in manifest order, so the report doesn't depend on which task
            // finished first.
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                if (linhasPorArquivo.TryGetValue(i, out var linha))
                    sb.Append(linha);
            }

            return new IntegrityCheckResult { IsSuccess = sucessoGeralFlag == 1, Report = sb.ToString() };
        }

        public static async Task<(bool sanidadeOk, string caminhoCorrompido)> VerificarSanidadeBasicaAsync(string pastaApp)
        {
            string cfg = Path.Combine(pastaApp, "config.ini");
            // config.ini is checked before the database, so only the first failing path is
            // returned and (true, null) means both passed; a returned path ending in .db is what
            // TentarRestauracaoAutomatica takes as a database restore.
            if (!ValidarConfigIni(cfg)) return (false, cfg);

            string db = Path.Combine(pastaApp, "pdv_database.db");
            if (!await ValidarHeaderSqlite(db)) return (false, db);

            return (true, null);
        }

        // --- Validações Físicas Auxiliares ---
        public static bool ValidarConfigIni(string path)
        {
            if (!File.Exists(path)) return true; // Se não existe, assume true (será tratado na criação)
            try
            {
                // Compartilhamento total para evitar conflito com apps abertos
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs))
                {
                    // An empty file, or one with no RPO= anywhere, counts as invalid; the match
                    // ignores case.
                    string content = sr.ReadToEnd();
                    // Se tiver tamanho mas não tiver chaves, é inválido
                    return content.Contains("RPO=", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (IOException) { return true; } // Se está travado, é porque está aberto (VÁLIDO!)
            catch (UnauthorizedAccessException) { return true; }
        }

        public static async Task<bool> ValidarHeaderSqlite(string path)
        {
            // A missing database counts as passing, like a missing config.ini.
            if (!File.Exists(path)) return true;

            // Header SQLite: "SQLite format 3\0"
            byte[] headerMagic = { 0x53, 0x51, 0x4C, 0x69, 0x74, 0x65, 0x20, 0x66, 0x6F, 0x72, 0x6D, 0x61, 0x74, 0x20, 0x33, 0x00 };
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file shorter than the 16-byte header fails; a locked file (IOException) or
                    // denied access counts as passing.
                    if (fs.Length < 16) return false; // Arquivo muito pequeno para ser DB

                    byte[] buffer = new byte[16];
                    await fs.ReadAsync(buffer.AsMemory(0, 16));
                    // Compared byte by byte with headerMagic; the first mismatch fails the check.
                    for (int i = 0; i < 16; i++) { if (buffer[i] != headerMagic[i]) return false; }
                    return true;
                }
            }
            catch (IOException) { return true; } // Travado = Válido
            catch (UnauthorizedAccessException) { return true; }
        }

        public static Task<string> CalcularHashArquivoAsync(string filePath)
        {
            // SHA-256 roda fora da thread chamadora. FileShare amplo evita falha quando o
            // arquivo está aberto por outro processo.
            return Task.Run(() =>
            {
                using (var sha256 = SHA256.Create())
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] hashBytes = sha256.ComputeHash(fs);
                    // BitConverter yields dash-separated uppercase hex; dropping the dashes and
                    // lowercasing gives 64 lowercase characters for the 32-byte digest, the form
                    // compared with the manifest.
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            });
        }
    }
}
