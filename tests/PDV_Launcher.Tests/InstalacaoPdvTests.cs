/*
 * Tests PdvUpdateService's install step, which extracts an update ZIP over the app folder, and the
 * first check made by its download. Packages are built on the fly by CriarZip inside a temporary
 * folder. One test shows that the local database and config.ini survive while other files are
 * replaced or added. Another shows that a damaged entry does not stop the rest and ends in
 * InstalacaoParcialException with a failure count. The last checks that a version with no URL
 * fails with a "Nenhuma URL" error.
 */
using System.IO.Compression;
using System.Text;
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Atualização e reparo do PDV: instalação do pacote preservando os dados locais.</summary>
    public class InstalacaoPdvTests
    {
        private static void CriarZip(string caminho, Dictionary<string, string> entradas)
        {
            using var zip = ZipFile.Open(caminho, ZipArchiveMode.Create);
            foreach (var (nome, conteudo) in entradas)
            {
                // Each entry is written and closed by the using block before the next entry is
                // created. ZipArchive in create mode allows only one open entry stream at a time.
                using var escrita = new StreamWriter(zip.CreateEntry(nome).Open());
                escrita.Write(conteudo);
            }
        }

        [Fact]
        public async Task Instalacao_PreservaBancoEConfig_ESubstituiOResto()
        {
            using var pasta = new PastaTemporaria();
            string app = Directory.CreateDirectory(pasta.Em("App")).FullName;
            File.WriteAllText(Path.Combine(app, "pdv_database.db"), "banco local");
            File.WriteAllText(Path.Combine(app, "config.ini"), "[Config]\nRPO=LOJA1");
            File.WriteAllText(Path.Combine(app, "PDV_Galdelia.exe"), "versao antiga");
            string zip = pasta.Em("pacote.zip");
            CriarZip(zip, new()
            {
                ["PDV_Galdelia.exe"] = "versao nova",
                ["pdv_database.db"] = "banco do pacote",
                ["config.ini"] = "[Config]\nRPO=PACOTE",
                ["Dados/tabela.txt"] = "tabela nova",
                ["CliSiTef.ini"] = "tef do pacote",
            });

            await new PdvUpdateService().InstalarUpdateComPreservacaoAsync(zip, app);

            // The database and config.ini keep their local content even though the package carries
            // its own copies. The exe is replaced, and the file in the new subfolder is created.
            Assert.Equal("banco local", File.ReadAllText(Path.Combine(app, "pdv_database.db")));
            Assert.Equal("[Config]\nRPO=LOJA1", File.ReadAllText(Path.Combine(app, "config.ini")));
            Assert.Equal("versao nova", File.ReadAllText(Path.Combine(app, "PDV_Galdelia.exe")));
            Assert.Equal("tabela nova", File.ReadAllText(Path.Combine(app, "Dados", "tabela.txt")));
            // Protegido, mas ausente no disco: é criado a partir do pacote.
            Assert.Equal("tef do pacote", File.ReadAllText(Path.Combine(app, "CliSiTef.ini")));
        }

        [Fact]
        public async Task Instalacao_EntradaQuebrada_ExtraiORestoETerminaEmInstalacaoParcial()
        {
            using var pasta = new PastaTemporaria();
            string app = Directory.CreateDirectory(pasta.Em("App")).FullName;
            string zip = pasta.Em("pacote.zip");
            // Writes 4000 segments of varying numbers, giving the first entry a compressed body
            // long enough that the bytes overwritten below fall inside it and not in the second
            // entry.
            string conteudoGrande = string.Concat(Enumerable.Range(0, 4000).Select(i => $"linha {i * 7919 % 10007};"));
            CriarZip(zip, new() { ["quebrado.dll"] = conteudoGrande, ["bom.txt"] = "ok" });

            // Estraga os dados comprimidos da primeira entrada, depois do cabeçalho local.
            byte[] bytes = File.ReadAllBytes(zip);
            // Overwrites 340 bytes, from offset 60 up to 399, with 0xFF.
            for (int i = 60; i < 400; i++) bytes[i] = 0xFF;
            File.WriteAllBytes(zip, bytes);

            var erro = await Assert.ThrowsAsync<InstalacaoParcialException>(
                () => new PdvUpdateService().InstalarUpdateComPreservacaoAsync(zip, app));

            // Only the damaged entry counts as a failure, and its name appears in the message;
            // bom.txt is still extracted.
            Assert.Equal(1, erro.ArquivosComFalha);
            Assert.Contains("quebrado.dll", erro.Message);
            Assert.Equal("ok", File.ReadAllText(Path.Combine(app, "bom.txt")));
        }

        [Fact]
        public async Task Download_SemNenhumaUrlNoJson_FalhaAntesDeQualquerPedido()
        {
            var erro = await Assert.ThrowsAsync<Exception>(() => new PdvUpdateService().DownloadUpdateAsync(
                new VersionInfo { Version = "2.0.0.0" }, new Progress<double>(), CancellationToken.None));
            Assert.Contains("Nenhuma URL", erro.Message);
        }
    }
}
