/*
 * Looks in the running executable's folder for another executable of the same product and company
 * at a target version, as a candidate to hand control to. Procurar checks first whether this
 * process already came from such a hand-off, so it does not hop again. It then filters the
 * candidate file names by existence, by version resources and by version. The outcome is a Busca
 * holding one of four verdicts, an optional path and a readable explanation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PDV_Launcher.Service.Shared
{
    public static class ConvergenciaDeLauncher
    {
        public const string VariavelDeSalto = "NS_LAUNCHER_SALTO_PARA";

        public enum Veredito
        {
            Candidato,
            SemCandidato,
            Ambiguo,
            SaltoJaFeito
        }

        public sealed class Busca
        {
            public Veredito Veredito { get; init; }
            public string? Caminho { get; init; }
            public string Detalhe { get; init; } = "";
        }

        public static Busca Procurar(string exeAtual, string versaoAlvo,
            IEnumerable<string> nomesNossos, string? saltoJaFeitoPara = null)
        {
            try
            {
                // When this process was itself started by a hand-off to the same target version,
                // the search stops here, which prevents hop loops.
                if (!string.IsNullOrWhiteSpace(saltoJaFeitoPara) && VersionUtils.MesmaVersao(saltoJaFeitoPara, versaoAlvo))
                    return new Busca
                    {
                        Veredito = Veredito.SaltoJaFeito,
                        Detalhe = "este processo ja e fruto de um salto para " + saltoJaFeitoPara + "; nao salta de novo."
                    };

                string? pasta = Path.GetDirectoryName(exeAtual);
                // Executables are recognised only by the ProductName and CompanyName in their
                // version resources; without both there is nothing to match against.
                var meu = FileVersionInfo.GetVersionInfo(exeAtual);
                string produto = (meu.ProductName ?? "").Trim();
                string empresa = (meu.CompanyName ?? "").Trim();
                if (produto.Length == 0 || empresa.Length == 0)
                    return new Busca
                    {
                        Veredito = Veredito.SemCandidato,
                        Detalhe = "o exe em execucao nao declara ProductName/CompanyName; sem como reconhecer um exe nosso."
                    };

                var achados = new List<string>();
                var excluidosPor = new List<string>();
                // Names are deduplicated case-insensitively, so a file listed twice cannot turn a
                // single match into Ambiguo.
                foreach (string nome in nomesNossos.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string caminho = Path.Combine(pasta!, nome);
                    // The running executable itself is never a candidate; full paths are compared
                    // so that relative and absolute forms still match.
                    if (string.Equals(Path.GetFullPath(caminho), Path.GetFullPath(exeAtual), StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!File.Exists(caminho)) { excluidosPor.Add($"{nome}: nao existe"); continue; }

                    var fvi = FileVersionInfo.GetVersionInfo(caminho);
                    bool mesmoProduto = string.Equals((fvi.ProductName ?? "").Trim(), produto, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals((fvi.CompanyName ?? "").Trim(), empresa, StringComparison.OrdinalIgnoreCase);
                    // Each rejected name is recorded with its reason, and these reasons form the
                    // SemCandidato detail.
                    if (!mesmoProduto) { excluidosPor.Add($"{nome}: produto/empresa diferentes ('{fvi.ProductName}'/'{fvi.CompanyName}')"); continue; }
                    if (!VersionUtils.MesmaVersao(fvi.FileVersion, versaoAlvo)) { excluidosPor.Add($"{nome}: versao {fvi.FileVersion} (nao e {versaoAlvo})"); continue; }

                    achados.Add(caminho);
                }

                // Exactly one match gives Candidato with its path. Two or more give Ambiguo with
                // no Caminho set, and zero give SemCandidato.
                if (achados.Count == 1)
                    return new Busca { Veredito = Veredito.Candidato, Caminho = achados[0], Detalhe = Path.GetFileName(achados[0]) + " esta na versao-alvo " + versaoAlvo + "." };
                if (achados.Count > 1)
                    return new Busca { Veredito = Veredito.Ambiguo, Detalhe = "mais de um candidato na versao-alvo: " + string.Join(", ", achados.Select(Path.GetFileName)) };
                return new Busca { Veredito = Veredito.SemCandidato, Detalhe = "nenhum exe nosso na versao-alvo (" + string.Join("; ", excluidosPor) + ")" };
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable file, becomes SemCandidato, so Procurar
                // never throws.
                return new Busca { Veredito = Veredito.SemCandidato, Detalhe = $"nao consegui procurar candidato ({ex.GetType().Name}: {ex.Message})" };
            }
        }
    }
}
