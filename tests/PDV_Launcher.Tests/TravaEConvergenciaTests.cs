/*
 * Tests the two guards of the launcher's self-update. TravaDeAtualizacao keeps an attempt count
 * per remote version in a JSON file, with the clock and random source injected. It lets the first
 * tries through, then spaces them out, and starts over when a newer version appears.
 * ConvergenciaDeLauncher.Procurar looks through a fixed list of file names next to the current exe
 * for a copy of our product at the target version, so the launcher can switch to it without
 * downloading.
 */
using PDV_Launcher.Service.Shared;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Auto-atualização do launcher: a trava de tentativas e a convergência sem download.</summary>
    public class TravaEConvergenciaTests
    {
        [Fact]
        public void Trava_EspacaAsTentativasNaMesmaRemota_EVersaoNovaTentaNaHora()
        {
            using var pasta = new PastaTemporaria();
            var agora = new DateTime(2026, 10, 7, 12, 0, 0, DateTimeKind.Utc);
            // The clock, the log and the random source are injected. agora is captured so the test
            // can move time forward, and the random source always returns 0.9.
            var trava = new TravaDeAtualizacao(pasta.Em("trava.json"), () => agora, _ => { }, () => 0.9);

            // The first two attempts for 1.1.0 pass at once. The third must wait ten minutes and
            // comes with a notice for the operator.
            Assert.True(trava.Avaliar("1.0.0", "1.1.0").PodeAtualizar);
            Assert.True(trava.Avaliar("1.0.0", "1.1.0").PodeAtualizar);
            var aguardando = trava.Avaliar("1.0.0", "1.1.0");
            Assert.Equal(TravaDeAtualizacao.Decisao.Aguardar, aguardando.Decisao);
            Assert.Equal(agora.AddMinutes(10), aguardando.ProximaTentativaUtc);
            Assert.NotNull(aguardando.AvisoParaOperador);

            // The blocked call did not count, so after eleven minutes this call is attempt 3 and
            // pushes the next one thirty minutes ahead.
            agora = agora.AddMinutes(11);
            var terceira = trava.Avaliar("1.0.0", "1.1.0");
            Assert.Equal(3, terceira.Tentativas);
            Assert.Equal(agora.AddMinutes(30), terceira.ProximaTentativaUtc);

            // A different remote version resets the count to 1 and may update at once.
            var novaPublicacao = trava.Avaliar("1.0.0", "1.2.0");
            Assert.True(novaPublicacao.PodeAtualizar);
            Assert.Equal(1, novaPublicacao.Tentativas);

            // Zerar deletes the state file.
            trava.Zerar("convergiu");
            Assert.False(File.Exists(pasta.Em("trava.json")));
        }

        [Fact]
        public void Convergencia_SoSaltaParaUmUnicoExeNossoNaVersaoAlvo()
        {
            using var pasta = new PastaTemporaria();
            // Assemblies gerenciados declaram produto, empresa e versão de arquivo, legíveis aqui.
            string nosso = typeof(TravaEConvergenciaTests).Assembly.Location;
            // xUnit's assembly declares a different product, so it never qualifies.
            string deOutroProduto = typeof(FactAttribute).Assembly.Location;
            string versao = System.Diagnostics.FileVersionInfo.GetVersionInfo(nosso).FileVersion!;
            string atual = pasta.Em("pdv.exe");
            File.Copy(nosso, atual);
            string[] nomes = { "pdv.exe", "PDV_Launcher.exe", "PDV_Launcher_LOJA1.exe" };

            File.Copy(deOutroProduto, pasta.Em("PDV_Launcher_LOJA1.exe"));
            // Only a foreign file sits under the listed names, and the current exe itself is not
            // counted, so there is no candidate.
            Assert.Equal(ConvergenciaDeLauncher.Veredito.SemCandidato, ConvergenciaDeLauncher.Procurar(atual, versao, nomes).Veredito);

            File.Copy(nosso, pasta.Em("PDV_Launcher.exe"));
            var busca = ConvergenciaDeLauncher.Procurar(atual, versao, nomes);
            Assert.Equal(ConvergenciaDeLauncher.Veredito.Candidato, busca.Veredito);
            Assert.Equal(pasta.Em("PDV_Launcher.exe"), busca.Caminho);

            Assert.Equal(ConvergenciaDeLauncher.Veredito.SemCandidato, ConvergenciaDeLauncher.Procurar(atual, "9.9.9.9", nomes).Veredito);
            Assert.Equal(ConvergenciaDeLauncher.Veredito.SaltoJaFeito, ConvergenciaDeLauncher.Procurar(atual, versao, nomes, versao).Veredito);

            // Two copies of ours at the target version give Ambiguo with no path.
            File.Copy(nosso, pasta.Em("PDV_Launcher_LOJA1.exe"), true);
            var ambigua = ConvergenciaDeLauncher.Procurar(atual, versao, nomes);
            Assert.Equal(ConvergenciaDeLauncher.Veredito.Ambiguo, ambigua.Veredito);
            Assert.Null(ambigua.Caminho);
        }
    }
}
