/*
 * Self-tests for VersaoInstaladaPdv. Resolver combines the version file's raw text and the exe's
 * FileVersion into an installed version plus its source, EscolherParaApi compares that with a
 * target to pick the value sent to the API, and Ler takes the same inputs from disk through
 * AppPaths. The tests give Resolver and EscolherParaApi plain strings, and only the last test uses
 * the file system. Igual prints expected and actual values with a label when they differ, so a
 * false result shows which check failed.
 */
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Service.Shared;

// --------------------------------------------------------------------------
// Cobertura: a versão INSTALADA vale a do disco; a da NUVEM, nunca.
// --------------------------------------------------------------------------

namespace PDV_Launcher.Tests
{
    public class VersaoInstaladaTests
    {
        /// <summary>Esperado e real na mensagem da falha.</summary>
        private static bool Igual(string esperado, string real, string rotulo)
        {
            if (esperado == real) return true;
            Console.WriteLine($"   [{rotulo}] esperado='{esperado}' real='{real}'");
            return false;
        }

        // ---------------- Resolver (pura: sem disco, sem rede, sem hostname) --------------------

        [AutoTeste]
        public bool Atualizacao_EnviaAInstalada_NaoAAlvo()
        {
            // The raw file text keeps its CRLF and Resolver trims it; the installed version
            // "1.0.75" is what is sent, not the target, and the source is the file name.
            var (inst, fonte) = VersaoInstaladaPdv.Resolver("1.0.75\r\n", null);
            var (v, _) = VersaoInstaladaPdv.EscolherParaApi(inst, fonte, "1.0.88.0");
            return Igual("1.0.75", v, "atualizacao") && fonte == "local_version.txt";
        }

        [AutoTeste]
        public bool Reparo_InstaladaIgualAlvo_Envia000()
        {
            var (inst, fonte) = VersaoInstaladaPdv.Resolver("1.0.88", null);
            // Installed equal to the target, even without the fourth ".0", sends "0.0.0" with a
            // reason starting "reparo", so the package is fetched again.
            var (v, motivo) = VersaoInstaladaPdv.EscolherParaApi(inst, fonte, "1.0.88.0");
            return Igual("0.0.0", v, "reparo") && motivo.StartsWith("reparo");
        }

        [AutoTeste]
        public bool PrimeiraInstalacao_Envia000()
        {
            // With neither source, installed is null and "0.0.0" goes out.
            var (inst, fonte) = VersaoInstaladaPdv.Resolver(null, null);
            var (v, _) = VersaoInstaladaPdv.EscolherParaApi(inst, fonte, "1.0.88.0");
            return inst == null && Igual("0.0.0", v, "primeira");
        }

        [AutoTeste]
        public bool LocalVersionIlegivel_TrataComoAusente()
        {
            // Blank, non-numeric and all-zero texts all count as an absent file.
            string? a = VersaoInstaladaPdv.Resolver("   ", null).instalada;
            string? b = VersaoInstaladaPdv.Resolver("abc", null).instalada;
            string? c = VersaoInstaladaPdv.Resolver("0.0.0", null).instalada;
            return a == null && b == null && c == null;
        }

        [AutoTeste]
        public bool SoExe_UsaFileVersion()
        {
            // With only the exe, its four-part FileVersion is used as given and the source starts
            // with the exe name.
            var (inst, fonte) = VersaoInstaladaPdv.Resolver(null, "1.0.75.0");
            return Igual("1.0.75.0", inst ?? "", "so-exe") && fonte.StartsWith("PDV_Galdelia.exe");
        }

        [AutoTeste]
        public bool Divergencia_ValeAMenor()
        {
            // When the two sources differ the lower version wins and the source says which; when
            // equal (case c) the file's three-part form and its plain name are kept.
            var (a, fa) = VersaoInstaladaPdv.Resolver("1.0.88", "1.0.75.0");
            var (b, fb) = VersaoInstaladaPdv.Resolver("1.0.75", "1.0.88.0");
            var (c, fc) = VersaoInstaladaPdv.Resolver("1.0.75", "1.0.75.0");
            return Igual("1.0.75.0", a ?? "", "div-a") && fa.StartsWith("PDV_Galdelia.exe")
                && Igual("1.0.75", b ?? "", "div-b") && fb.StartsWith("local_version.txt")
                && Igual("1.0.75", c ?? "", "div-c") && fc == "local_version.txt";
        }

        [AutoTeste]
        public bool InstaladaMaiorQueAlvo_PedePacote()
        {
            // Instalada acima da alvo: pede o pacote com 0.0.0.
            string v = VersaoInstaladaPdv.EscolherParaApi("1.0.90", "local_version.txt", "1.0.88.0").valor;
            return Igual("0.0.0", v, "rollback");
        }

        // ---------------- Ler (I/O): disco, jamais a rede ------------------------------

        [AutoTeste]
        public bool LerDoDisco_UsaLocalVersionComTrim()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "VerInst_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                // AppPaths derives the app folder and version-file path from the root, and the
                // folder must exist before the file is written.
                var paths = new AppPaths(pasta);
                Directory.CreateDirectory(paths.PastaApp);
                // Leading space and trailing CRLF check that Ler trims like Resolver.
                File.WriteAllText(paths.ArquivoVersaoLocal, " 1.0.75\r\n");
                var (inst, fonte) = VersaoInstaladaPdv.Ler(paths);

                // Sem arquivo e com null não sobra nada.
                var semRel = VersaoInstaladaPdv.Ler(new AppPaths(Path.Combine(pasta, "nao-existe")));
                var semPaths = VersaoInstaladaPdv.Ler(null);

                return Igual("1.0.75", inst ?? "", "disco") && fonte == "local_version.txt"
                    && semRel.instalada == null && semPaths.instalada == null;
            }
            finally
            {
                // Cleanup errors are swallowed so teardown can't throw out of the test.
                try { Directory.Delete(pasta, true); } catch { }
            }
        }
    }
}
