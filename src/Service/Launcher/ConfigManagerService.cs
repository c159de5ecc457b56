/*
 * Downloads the launcher manifest JSON and turns it into a LauncherManifest, falling back to
 * ConfigService.Current when anything fails. SincronizarConfiguracoesAsync drives the flow:
 * BaixarComRetry adds a unique query argument and makes one GET through the shared client,
 * throwing on a non-success status. Any exception from the download or the parsing lands in the
 * single catch. The HttpClient is built once per instance with a timeout and fixed headers.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.Launcher
{
    /// <summary>
    /// Mestre das Configurações:
    /// Lê o manifesto do Launcher pelo Porteiro Público (download_gate.php) e o devolve como
    /// <see cref="LauncherManifest"/>. Se o download ou a leitura falhar, devolve a configuração
    /// atual em memória (<c>ConfigService.Current</c>).
    /// </summary>
    public class ConfigManagerService
    {
        private const string UrlBootstrap = "https://aux.galdelia.example/endpoint_pdv/download_gate.php?env=staging&file=LaucherVersions/configs/LauncherConfig.json";
        
        private readonly HttpClient _http;

        public ConfigManagerService()
        {
            // The client lives as long as the instance. Its 15-second timeout bounds each request,
            // and hitting it surfaces as an exception caught in SincronizarConfiguracoesAsync.
            _http = new HttpClient(AmbienteDeTeste.Envolver(new System.Net.Http.HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(15) };
            _http.DefaultRequestHeaders.Add("Token-Acesso", AppConstants.TokenAcesso);
            _http.DefaultRequestHeaders.Add("User-Agent", "PDV-Launcher-ConfigManager");
        }

        public async Task<LauncherManifest> SincronizarConfiguracoesAsync()
        {
            try
            {
                var manifestJson = await BaixarComRetry(UrlBootstrap);
                // Property names match without regard to case. A body of literal null deserializes
                // to null, and the check below turns that into the fallback path.
                var novoManifesto = JsonSerializer.Deserialize<LauncherManifest>(manifestJson, _jsonOptions);
                
                if (novoManifesto == null)
                    throw new Exception("Configuração vazia.");

                return novoManifesto;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[ConfigManager] Erro ao falar com o Porteiro: {ex.Message}");
                // Se tudo bater errado, devolve a configuração da memória (a original)
                return ConfigService.Current; 
            }
        }

        private async Task<string> BaixarComRetry(string url)
        {
            // The bootstrap URL already has a query string, so the separator is "&". The final URL
            // ends in "&t=" plus a new GUID, which makes every request URL distinct.
            string charSeparador = url.Contains("?") ? "&" : "?";
            string urlFinal = $"{url}{charSeparador}t={Guid.NewGuid()}";

            using var response = await _http.GetAsync(urlFinal);
            if (!response.IsSuccessStatusCode)
            {
                var erroPhp = await response.Content.ReadAsStringAsync();
                throw new Exception($"Erro HTTP {response.StatusCode}");
            }
            return await response.Content.ReadAsStringAsync();
        }

        private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
    }
}
