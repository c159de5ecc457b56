/*
 * Exercises ns_config.bin end to end: it is written encrypted with a manifest, ConfigSyncService
 * downloads routes into it from a local server, PdvLegacyCrypto reads it back, and the last test
 * checks which loose copies LimpezaService deletes. The first two tests work on the launcher's
 * real ns_config.bin path and on the static ConfigService. Each of them deletes the file and
 * reloads ConfigService in finally, so the next test starts from the fallback configuration.
 */
using System.Text;
using System.Text.Json;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Launcher;
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Service.Shared;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>O ns_config.bin: gravado cifrado pela sincronização de rotas e lido de volta.</summary>
    public class ArquivoDeRotasTests
    {
        /// <summary>
        /// This is the real launcher path, not a temporary one, which is why every test that writes
        /// it removes it in finally.
        /// </summary>
        private static readonly string CaminhoBin = PastasDoLauncher.CaminhoNsConfig;

        private static void GravarManifestoApontandoPara(string urlConfigPdv)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CaminhoBin)!);
            string json = JsonSerializer.Serialize(new LauncherManifest { UrlConfigPdv = urlConfigPdv, Ambiente = "Teste" });
            File.WriteAllBytes(CaminhoBin, PdvLegacyCrypto.EncryptForPdv(json));
            // Reload must follow the write; otherwise ConfigService.Current would still hold the
            // previous manifest and its UrlConfigPdv.
            ConfigService.Reload();
        }

        [Fact]
        public async Task SincronizacaoDeRotas_BaixaOPdvConfigEGravaOBinCifrado_EJsonSemBaseUrlNaoApagaOAnterior()
        {
            const string rotas = "{\"Ambiente\":\"Teste\",\"BaseUrl\":\"https://api.exemplo/pdv/\",\"Endpoints\":{\"vendas\":\"vendas\"}}";
            var arquivos = new Dictionary<string, byte[]>
            {
                ["/configs/PdvConfig.json"] = Encoding.UTF8.GetBytes(rotas),
                ["/invalido/PdvConfig.json"] = Encoding.UTF8.GetBytes("{\"Ambiente\":\"Teste\"}"),
            };
            using var servidor = new ServidorLocal(arquivos);
            try
            {
                // The manifest names the route source. The sync is expected to fetch that URL and
                // store its body, encrypted, in this same file.
                GravarManifestoApontandoPara(servidor.Base + "configs/PdvConfig.json");
                Assert.Equal("Teste", ConfigService.Current.Ambiente);

                Assert.True(await new ConfigSyncService().AtualizarRotasDoPdvAsync());
                // Decrypting gives back exactly the served JSON, so the routes replaced the
                // manifest bytes word for word.
                Assert.Equal(rotas, PdvLegacyCrypto.DecryptForLauncher(File.ReadAllBytes(CaminhoBin)));

                GravarManifestoApontandoPara(servidor.Base + "invalido/PdvConfig.json");
                // This snapshot is taken after the new manifest is written. A rejected JSON
                // without BaseUrl must leave these bytes exactly as they are.
                byte[] anterior = File.ReadAllBytes(CaminhoBin);
                Assert.False(await new ConfigSyncService().AtualizarRotasDoPdvAsync());
                Assert.Equal(anterior, File.ReadAllBytes(CaminhoBin));
            }
            finally
            {
                File.Delete(CaminhoBin);
                ConfigService.Reload();
            }
        }

        [Fact]
        public void BinIlegivel_VoltaNulo_EOConfigServiceCaiNoFallback()
        {
            byte[] cifrado = PdvLegacyCrypto.EncryptForPdv("{\"BaseUrl\":\"https://x/\"}");
            Assert.Equal("{\"BaseUrl\":\"https://x/\"}", PdvLegacyCrypto.DecryptForLauncher(cifrado));
            // Plain UTF-8 bytes (24 here, not a multiple of the 16-byte AES block) fail to decrypt
            // and give null, and so does an empty array.
            Assert.Null(PdvLegacyCrypto.DecryptForLauncher(Encoding.UTF8.GetBytes("{\"BaseUrl\":\"texto puro\"}")));
            Assert.Null(PdvLegacyCrypto.DecryptForLauncher(Array.Empty<byte>()));

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CaminhoBin)!);
                // These 64 bytes were not produced by EncryptForPdv, so no manifest can be read
                // from them. ConfigService is expected to fall back to the URL and environment
                // checked below.
                File.WriteAllBytes(CaminhoBin, Enumerable.Range(0, 64).Select(i => (byte)i).ToArray());
                ConfigService.Reload();
                Assert.EndsWith("PDVVersions/configs/PdvConfig.json", ConfigService.Current.UrlConfigPdv);
                Assert.Equal("Staging", ConfigService.Current.Ambiente);
            }
            finally
            {
                File.Delete(CaminhoBin);
                ConfigService.Reload();
            }
        }

        [Fact]
        public void Limpeza_SoApagaONsConfigSoltoQueDecifraParaRotasComBaseUrl()
        {
            using var pasta = new PastaTemporaria();
            string[] desktops = { pasta.Em("nosso"), pasta.Em("alheio"), pasta.Em("sem-baseurl") };
            byte[][] conteudos =
            {
                PdvLegacyCrypto.EncryptForPdv("{\"BaseUrl\":\"https://api.exemplo/\"}"),
                Encoding.UTF8.GetBytes("BaseUrl de outro programa"),
                PdvLegacyCrypto.EncryptForPdv("{\"Outro\":1}"),
            };
            for (int i = 0; i < desktops.Length; i++)
            {
                string bin = Path.Combine(Directory.CreateDirectory(desktops[i]).FullName, "ns_config.bin");
                File.WriteAllBytes(bin, conteudos[i]);
                // All three files get the same two-hour-old timestamp, so only their content
                // decides what happens to each.
                File.SetLastWriteTime(bin, DateTime.Now.AddHours(-2));
            }
            // Every folder the cleanup may touch lies inside the temporary folder, and the running
            // test process stands in as the installed launcher executable.
            var contexto = new ContextoLimpeza
            {
                PastaTemp = pasta.Em("temp"),
                PastasDeResiduoSolto = desktops,
                PastaLauncher = pasta.Em("Launcher"),
                RaizInstalacao = pasta.Em("Instalacao"),
                ExecutavelLauncherInstalado = Environment.ProcessPath!,
                Log = _ => { },
            };

            LimpezaService.LimparResiduos(contexto);

            // Only the file that decrypts to routes containing BaseUrl is removed. Plain text that
            // merely contains the word, and encrypted JSON without BaseUrl, both stay.
            Assert.False(File.Exists(Path.Combine(desktops[0], "ns_config.bin")));
            Assert.True(File.Exists(Path.Combine(desktops[1], "ns_config.bin")));
            Assert.True(File.Exists(Path.Combine(desktops[2], "ns_config.bin")));
        }
    }
}
