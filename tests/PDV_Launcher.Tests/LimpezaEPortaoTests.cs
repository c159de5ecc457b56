/*
 * Covers LimpezaService, which removes leftovers of the launcher and its updater from the
 * operator's machine, and the gate that decides whether a launcher copy may update itself.
 * Contexto builds a fake layout under a temporary folder plus a ContextoLimpeza whose folders all
 * point into it, with a managed assembly copied in as the installed launcher. The cleanup tests
 * plant updater reports, sandboxes, downloaded zips, stray installers and shortcuts. They then
 * check what is removed, what is kept, and that a second run does nothing. The gate test varies
 * the executable's folder and the .installed marker.
 */
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Service.Shared;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Limpeza da máquina do operador e o portão da auto-atualização.</summary>
    public class LimpezaEPortaoTests
    {
        private const string Descricao = "Inicia o PDV GaldeLia";

        private static ContextoLimpeza Contexto(PastaTemporaria pasta, List<string> log)
        {
            foreach (var d in new[] { "desktop", "menu", "temp", "Instalacao/Launcher", "downloads" })
                Directory.CreateDirectory(pasta.Em(d));
            // O launcher instalado é um assembly gerenciado: nome de produto e empresa legíveis aqui.
            string instalado = pasta.Em("Instalacao", "Launcher", "pdv.exe");
            // Copying this test assembly gives the installed exe real version resources. A later
            // copy of it, such as the stray installer, can then be recognised as ours, while a
            // plain text file cannot.
            File.Copy(typeof(LimpezaEPortaoTests).Assembly.Location, instalado);
            return new ContextoLimpeza
            {
                NomeApp = "PDV GaldeLia",
                DescricaoAtalho = Descricao,
                PastaTemp = pasta.Em("temp"),
                PastaDesktop = pasta.Em("desktop"),
                PastasDeAtalhos = new[] { pasta.Em("desktop"), pasta.Em("menu") },
                PastasDeResiduoSolto = new[] { pasta.Em("desktop") },
                AtalhosCanonicos = new[] { pasta.Em("desktop", "PDV GaldeLia.lnk"), pasta.Em("menu", "PDV GaldeLia.lnk") },
                PastaLauncher = pasta.Em("Instalacao", "Launcher"),
                RaizInstalacao = pasta.Em("Instalacao"),
                ExecutavelLauncherInstalado = instalado,
                Log = log.Add,
            };
        }

        /// <summary>
        /// Moves the modification time two hours back. In these tests, that age gets an old pdv_dl_
        /// zip and the sandbox removed, while a fresh zip stays.
        /// </summary>
        private static void Envelhecer(string caminho) => File.SetLastWriteTime(caminho, DateTime.Now.AddHours(-2));

        [Fact]
        public void Limpeza_TiraSoOQueENosso_EAvisaAFalhaDoUpdaterUmaVez()
        {
            using var pasta = new PastaTemporaria();
            var log = new List<string>();
            var ctx = Contexto(pasta, log);

            // An updater report with a critical error is placed on the desktop. Cleanup moves it
            // into the launcher folder as updater_relatorio.txt and passes its SHA-256 line on to
            // the operator.
            File.WriteAllText(pasta.Em("desktop", "RELATORIO_UPDATER.txt"),
                "--- INICIO DA ATUALIZAÇÃO ---\n!!! ERRO CRÍTICO !!!\nSHA-256 do pacote NÃO confere.\n");
            // An old updater sandbox in temp, with both its file and its folder aged, is removed
            // as a whole.
            string sandbox = Directory.CreateDirectory(pasta.Em("temp", "PDV_Upd_Sand_ab12c")).FullName;
            File.WriteAllText(Path.Combine(sandbox, "LauncherUpdater.exe"), "x");
            Envelhecer(Path.Combine(sandbox, "LauncherUpdater.exe"));
            Directory.SetLastWriteTime(sandbox, DateTime.Now.AddHours(-2));
            string zipVelho = pasta.Em("temp", $"pdv_dl_{Guid.NewGuid()}.zip");
            string zipRecente = pasta.Em("temp", $"pdv_dl_{Guid.NewGuid()}.zip");
            // fotos.zip is old but lacks the pdv_dl_ prefix, so it stays.
            string zipAlheio = pasta.Em("temp", "fotos.zip");
            foreach (var zip in new[] { zipVelho, zipRecente, zipAlheio }) File.WriteAllText(zip, "z");
            Envelhecer(zipVelho);
            Envelhecer(zipAlheio);

            string sumiu = pasta.Em("sumiu");
            string morto = pasta.Em("desktop", "PDV antigo.lnk");
            string alheio = pasta.Em("desktop", "Outro.lnk");
            string canonico = pasta.Em("menu", "PDV GaldeLia.lnk");
            string vivo = pasta.Em("menu", "PDV vivo.lnk");
            // All four links share the description. morto points to a missing PDV_Launcher.exe and
            // is removed. alheio targets another exe name, canonico is one of the AtalhosCanonicos
            // paths and vivo targets the installed launcher, so all three stay.
            ShortcutService.CriarAtalhoParaTeste(morto, Path.Combine(sumiu, "PDV_Launcher.exe"), sumiu, Descricao, null);
            ShortcutService.CriarAtalhoParaTeste(alheio, Path.Combine(sumiu, "Outro.exe"), sumiu, Descricao, null);
            ShortcutService.CriarAtalhoParaTeste(canonico, Path.Combine(sumiu, "pdv.exe"), sumiu, Descricao, null);
            ShortcutService.CriarAtalhoParaTeste(vivo, ctx.ExecutavelLauncherInstalado, sumiu, Descricao, null);

            var resultado = LimpezaService.Executar(ctx);

            Assert.Equal(0, resultado.Falhas);
            Assert.Contains("SHA-256 do pacote", resultado.AvisoParaOperador);
            Assert.False(File.Exists(pasta.Em("desktop", "RELATORIO_UPDATER.txt")));
            Assert.Contains("ERRO CRÍTICO", File.ReadAllText(pasta.Em("Instalacao", "Launcher", "updater_relatorio.txt")));
            Assert.False(Directory.Exists(sandbox));
            Assert.False(File.Exists(zipVelho));
            Assert.False(File.Exists(morto));
            Assert.All(new[] { zipRecente, zipAlheio, alheio, canonico, vivo }, c => Assert.True(File.Exists(c), c));

            // A second run finds nothing to do: no notice, nothing removed and no log lines, so
            // the updater failure is reported only once.
            log.Clear();
            var segunda = LimpezaService.Executar(ctx);
            Assert.Null(segunda.AvisoParaOperador);
            Assert.Equal(0, segunda.Removidos);
            Assert.Empty(log);
        }

        [Fact]
        public void InstaladorAvulso_AnotadoSaiComOsCompanheiros_EOQueNaoProvaSerNossoFica()
        {
            using var pasta = new PastaTemporaria();
            var ctx = Contexto(pasta, new List<string>());
            // A stray installer copied from the installed launcher, with its log beside it.
            // foto.jpg and falso, a text file with an installer-like name, are not ours.
            string instalador = pasta.Em("downloads", "PDV_Launcher_LOJA1.exe");
            File.Copy(ctx.ExecutavelLauncherInstalado, instalador);
            File.WriteAllText(pasta.Em("downloads", "laucher_log.txt"), "[07/10/2026 10:00:00] - log do instalador\n");
            File.WriteAllText(pasta.Em("downloads", "foto.jpg"), "foto");
            string falso = pasta.Em("downloads", "PDV_Launcher_999.exe");
            File.WriteAllText(falso, "de outro fabricante");

            // The copy in downloads counts as a stray installer; the installed exe inside the
            // install root does not.
            Assert.True(LimpezaService.EhInstaladorAvulso(instalador, ctx.RaizInstalacao));
            Assert.False(LimpezaService.EhInstaladorAvulso(ctx.ExecutavelLauncherInstalado, ctx.RaizInstalacao));
            // Both files are recorded as pending in the launcher folder, but only the one proved
            // to be ours is removed later.
            LimpezaService.RegistrarInstaladorAvulso(ctx.PastaLauncher, instalador, ctx.Log);
            LimpezaService.RegistrarInstaladorAvulso(ctx.PastaLauncher, falso, ctx.Log);

            // The stray installer is deleted, its laucher_log.txt is moved into the launcher
            // folder, and the pending-list file is gone once processed.
            LimpezaService.LimparResiduos(ctx);

            Assert.False(File.Exists(instalador));
            Assert.False(File.Exists(pasta.Em("downloads", "laucher_log.txt")));
            Assert.Contains("log do instalador", File.ReadAllText(pasta.Em("Instalacao", "Launcher", "laucher_log.txt")));
            Assert.True(File.Exists(falso));
            Assert.True(File.Exists(pasta.Em("downloads", "foto.jpg")));
            Assert.False(File.Exists(pasta.Em("Instalacao", "Launcher", LimpezaService.NomeArquivoPendencias)));
        }

        [Fact]
        public void Portao_SoOLauncherDaPastaInstaladaSeAutoAtualiza()
        {
            using var pasta = new PastaTemporaria();
            string launcher = Directory.CreateDirectory(pasta.Em("PDV GaldeLia", "Launcher")).FullName;
            string exe = Path.Combine(launcher, "pdv.exe");
            string solto = pasta.Em("PDV_Launcher_LOJA1.exe");
            string launcherSemMarcador = Directory.CreateDirectory(pasta.Em("outro", "Launcher")).FullName;

            // An exe in Launcher under a given install root may update itself. With no root given,
            // it needs the .installed marker in the parent folder.
            Assert.True(LimpezaService.DeveAutoAtualizar(exe, pasta.Em("PDV GaldeLia")));
            Assert.False(LimpezaService.DeveAutoAtualizar(exe, null));
            File.WriteAllText(pasta.Em("PDV GaldeLia", ".installed"), "");
            Assert.True(LimpezaService.DeveAutoAtualizar(exe, null));
            // A loose installer outside Launcher does not update itself, and neither does a copy
            // in a Launcher folder without the marker.
            Assert.False(LimpezaService.DeveAutoAtualizar(solto, pasta.Em("PDV GaldeLia")));
            Assert.False(LimpezaService.DeveAutoAtualizar(Path.Combine(launcherSemMarcador, "pdv.exe"), null));
            // The folder check compares whole folder names: Launcher_temp starts with Launcher but
            // is not the same folder.
            Assert.False(LimpezaService.ExecutavelEstaNaPasta(pasta.Em("PDV GaldeLia", "Launcher_temp", "pdv.exe"), launcher));
        }
    }
}
