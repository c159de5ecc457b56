/*
 * Loads the launcher manifest into a static cache on first use. It reads the encrypted config
 * file, decrypts it with PdvLegacyCrypto and deserializes the JSON. The result is kept only if
 * UrlConfigPdv mentions PdvConfig.json. Anything else falls back to a Staging manifest built in
 * code: a missing file, an empty decryption, a rejected manifest or any exception. Nothing here
 * writes the file back.
 */
using System;
using System.IO;
using System.Text.Json;
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;

namespace PDV_Launcher.Service.Shared
{
    public static class ConfigService
    {
        /// <summary>
        /// Null only until the first load; every path through LoadConfiguration leaves it set,
        /// either to the file's manifest or to the fallback.
        /// </summary>
        private static LauncherManifest _currentConfig;

        private static string ConfigPath => PastasDoLauncher.CaminhoNsConfig;

        public static LauncherManifest Current
        {
            get
            {
                // Because LoadConfiguration always assigns the field, later reads return the
                // cached object without touching the disk.
                if (_currentConfig == null) LoadConfiguration();
                return _currentConfig;
            }
        }

        public static void LoadConfiguration()
        {
            try 
            {
                if (File.Exists(ConfigPath))
                {
                    byte[] cipherBytes = File.ReadAllBytes(ConfigPath);
                    string json = PdvLegacyCrypto.DecryptForLauncher(cipherBytes);
                    if (!string.IsNullOrEmpty(json))
                    {
                        var cfg = JsonSerializer.Deserialize<LauncherManifest>(json);
                        // A manifest that deserializes but whose UrlConfigPdv lacks PdvConfig.json
                        // is rejected here and replaced by the fallback below.
                        if (cfg != null && !string.IsNullOrEmpty(cfg.UrlConfigPdv) && cfg.UrlConfigPdv.Contains("PdvConfig.json"))
                        {
                            _currentConfig = cfg;
                            LauncherLogger.Log("[ConfigService] Cache VÁLIDO carregado: " + _currentConfig.Ambiente);
                            return;
                        }
                        else
                        {
                            LauncherLogger.Log("[ConfigService] Cache antigo/inválido detectado. Recriando Fallback...");
                        }
                    }
                }
            }
            catch (Exception ex) 
            { 
                LauncherLogger.Log("[ConfigService] Erro cache local: " + ex.Message + ". Ignorando."); 
            }

            // Fallback gerado localmente
            // TODO O SISTEMA É BASEADO NA PASTA DE STAGING PARA TESTES
            string ambiente = "Staging";
            string pastaUpdate = "updates_staging/";

            string baseUrl = "https://updates.example/endpoint_pdv/";
            // Ensures one trailing slash so each concatenation forms a valid path, e.g. host +
            // "updates_staging/" + "PDVVersions/".
            string host = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";

            string urlHash = host + pastaUpdate + "PDVVersions/configs/PdvConfig.json";
            string urlPainel = host + pastaUpdate + "PDVVersions/";
            string urlLauncher = host + pastaUpdate + "LaucherVersions/";
            string urlUpdater = host + pastaUpdate + "LauncherUpdaterVersions/";

            // Criamos as configs manualmente
            _currentConfig = new LauncherManifest
            {
                Ambiente = ambiente,
                NomeExecutavelUpdater = "LauncherUpdater.exe",
                UrlApiPdv = baseUrl,
                UrlUpdateLauncher = urlLauncher,
                UrlUpdateUpdater = urlUpdater,
                UrlConfigPdv = urlHash,
                UrlUpdatePdv = urlPainel,
                RotaPrincipal = urlPainel
            };

            LauncherLogger.Log("[ConfigService] Fallback Gerado Corretamente. Alvo: " + _currentConfig.UrlConfigPdv);
        }
        
        /// <summary>
        /// Clearing the cache first forces LoadConfiguration to read the file again instead of
        /// keeping the current manifest.
        /// </summary>
        public static void Reload()
        {
            _currentConfig = null;
            LoadConfiguration();
        }
    }
}
