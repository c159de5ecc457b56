/*
 * Self-tests, marked AutoTeste, for ConvergenciaDeLauncher.Procurar and VersionUtils.MesmaVersao.
 * Each search test makes a throwaway temp folder and copies the running executable into it under
 * chosen names, so the copies share its version metadata. It then calls Procurar with the current
 * exe path, a target version, the candidate names and an optional last-jump version, and checks
 * the verdict and path returned. Tests return true or false instead of asserting, and Limpar runs
 * in finally so the folder is removed even when a check fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Tests
{
    public class ConvergenciaDeLauncherTests
    {
        /// <summary>
        /// Candidate names; "pdv.exe" is also the name every test gives the current exe, so the
        /// first test only passes if Procurar leaves the current file out and settles on
        /// PDV_Launcher.exe.
        /// </summary>
        private static readonly string[] Nomes = { "pdv.exe", "PDV_Launcher.exe" };

        private static string Pasta()
        {
            // An 8-hex-digit Guid suffix keeps repeated or parallel runs from sharing a folder.
            string pasta = Path.Combine(Path.GetTempPath(), "ConvTeste_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        private static void Limpar(string pasta)
        {
            // Cleanup errors, such as a copied exe still locked, are swallowed so teardown can't
            // throw out of a test.
            try { Directory.Delete(pasta, true); } catch { }
        }

        [AutoTeste]
        public bool AcharOExeDoPacoteNaVersaoAlvo()
        {
            string pasta = Pasta();
            try
            {
                string exeAtual = Path.Combine(pasta, "pdv.exe");
                // Copying the running executable gives both files identical version info and
                // product/company, which is what lets PDV_Launcher.exe qualify.
                File.Copy(Environment.ProcessPath!, exeAtual);
                File.Copy(Environment.ProcessPath!, Path.Combine(pasta, "PDV_Launcher.exe"));
                // The target version is read back from the copy, so the test holds whatever
                // version the build carries.
                string versao = FileVersionInfo.GetVersionInfo(exeAtual).FileVersion!;
                var busca = ConvergenciaDeLauncher.Procurar(exeAtual, versao, Nomes, null);
                // Candidato must come with the sibling's path; the name is compared
                // case-insensitively, as Windows file names are.
                return busca.Veredito == ConvergenciaDeLauncher.Veredito.Candidato
                    && string.Equals(Path.GetFileName(busca.Caminho), "PDV_Launcher.exe", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                Limpar(pasta);
            }
        }

        [AutoTeste]
        public bool NaoAdivinhaSemCandidatoNaVersaoAlvo()
        {
            string pasta = Pasta();
            try
            {
                string exeAtual = Path.Combine(pasta, "pdv.exe");
                File.Copy(Environment.ProcessPath!, exeAtual);
                File.Copy(Environment.ProcessPath!, Path.Combine(pasta, "PDV_Launcher.exe"));
                var comNomes = ConvergenciaDeLauncher.Procurar(exeAtual, "9.9.9.9", Nomes, null);
                // A listed name with no file on disk must also end in SemCandidato, not an error.
                var comOutrosNomes = ConvergenciaDeLauncher.Procurar(exeAtual, "9.9.9.9", new[] { "pdv.exe", "nao_existe.exe" }, null);
                return comNomes.Veredito == ConvergenciaDeLauncher.Veredito.SemCandidato
                    && comOutrosNomes.Veredito == ConvergenciaDeLauncher.Veredito.SemCandidato;
            }
            finally
            {
                Limpar(pasta);
            }
        }

        [AutoTeste]
        public bool ExeDeOutroProdutoNaoEhCandidatoMesmoComAVersaoCerta()
        {
            string pasta = Pasta();
            try
            {
                string exeAtual = Path.Combine(pasta, "pdv.exe");
                File.Copy(Environment.ProcessPath!, exeAtual);
                string outroProduto = Path.Combine(pasta, "PDV_Launcher.exe");
                // cmd.exe from the system folder has a different product and company; taking the
                // target version from it makes the version match, so only the product/company
                // check can reject it.
                File.Copy(Path.Combine(Environment.SystemDirectory, "cmd.exe"), outroProduto);
                string versao = FileVersionInfo.GetVersionInfo(outroProduto).FileVersion!;
                var busca = ConvergenciaDeLauncher.Procurar(exeAtual, versao, Nomes, null);
                // Detalhe is matched on a text fragment, so rewording that message in Procurar
                // breaks this test.
                return busca.Veredito == ConvergenciaDeLauncher.Veredito.SemCandidato
                    && busca.Detalhe.Contains("produto/empresa diferentes");
            }
            finally
            {
                Limpar(pasta);
            }
        }

        [AutoTeste]
        public bool MaisDeUmCandidatoNaoAdivinha()
        {
            string pasta = Pasta();
            try
            {
                string exeAtual = Path.Combine(pasta, "pdv.exe");
                File.Copy(Environment.ProcessPath!, exeAtual);
                File.Copy(Environment.ProcessPath!, Path.Combine(pasta, "PDV_Launcher.exe"));
                // Two identical copies under different listed names both match; Ambiguo with a
                // null Caminho means Procurar declines to pick either.
                File.Copy(Environment.ProcessPath!, Path.Combine(pasta, "Outro_Launcher.exe"));
                string versao = FileVersionInfo.GetVersionInfo(exeAtual).FileVersion!;
                var busca = ConvergenciaDeLauncher.Procurar(exeAtual, versao,
                    new[] { "pdv.exe", "PDV_Launcher.exe", "Outro_Launcher.exe" }, null);
                return busca.Veredito == ConvergenciaDeLauncher.Veredito.Ambiguo && busca.Caminho == null;
            }
            finally
            {
                Limpar(pasta);
            }
        }

        [AutoTeste]
        public bool NuncaSaltaDuasVezesParaAMesmaVersao()
        {
            string pasta = Pasta();
            try
            {
                string exeAtual = Path.Combine(pasta, "pdv.exe");
                File.Copy(Environment.ProcessPath!, exeAtual);
                File.Copy(Environment.ProcessPath!, Path.Combine(pasta, "PDV_Launcher.exe"));
                string versao = FileVersionInfo.GetVersionInfo(exeAtual).FileVersion!;
                var jaFeito = ConvergenciaDeLauncher.Procurar(exeAtual, versao, Nomes, versao);
                var novo = ConvergenciaDeLauncher.Procurar(exeAtual, versao, Nomes, "0.0.1.0");
                return jaFeito.Veredito == ConvergenciaDeLauncher.Veredito.SaltoJaFeito
                    && novo.Veredito == ConvergenciaDeLauncher.Veredito.Candidato;
            }
            finally
            {
                Limpar(pasta);
            }
        }

        [AutoTeste]
        public bool VersaoComOuSemZeroFinalEhAMesma()
        {
            return VersionUtils.MesmaVersao("1.0.62", "1.0.62.0")
                && VersionUtils.MesmaVersao("1.0.62.0", "1.0.62.0")
                && !VersionUtils.MesmaVersao("1.0.62.0", "1.0.76.0")
                && !VersionUtils.MesmaVersao("", "1.0.62.0");
        }
    }
}
