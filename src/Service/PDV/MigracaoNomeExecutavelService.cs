using PDV_Launcher.Service.Shared;
using System.Diagnostics;

namespace PDV_Launcher.Service.PDV
{
    /// <summary>
    /// Migração do nome do executável: o produto passa a chamar-se "PDV GaldeLia"
    /// e o executável canônico passa a ser <c>pdv.exe</c>.
    ///
    /// <para>Os atalhos e o registro passam a apontar para o canônico; o nome antigo
    /// (<c>PDV_Launcher.exe</c>) fica como espelho do canônico. Quando o executável em
    /// execução tem o nome antigo e versão diferente do canônico, nada é alterado.</para>
    /// </summary>
    public static class MigracaoNomeExecutavelService
    {
        private const string PdvExeCanonico = "pdv.exe";
        private const string ExeLegado = "PDV_Launcher.exe";

        /// <summary>
        /// Roda a migração em segundo plano, com os atalhos padrão (Desktop + Menu
        /// Iniciar) e o registro do Windows.
        /// </summary>
        public static void MigrarEmBackground(string nomeApp)
        {
            // Fire and forget: the launcher does not wait, and every outcome, including failures,
            // only reaches the log.
            _ = Task.Run(() =>
            {
                try
                {
                    string resultado = Migrar(
                        Environment.ProcessPath,
                        nomeApp,
                        AtalhosPadrao(nomeApp),
                        repontarRegistro: true);
                    LauncherLogger.Log(resultado);
                }
                catch (Exception ex)
                {
                    // Background migration: never break the launcher.
                    LauncherLogger.Log($"[MigracaoNome] Falha inesperada: {ex}");
                }
            });
        }

        /// <summary>
        /// Atalhos do usuário atual: Desktop + Menu Iniciar.
        /// </summary>
        public static IReadOnlyList<string> AtalhosPadrao(string nomeApp)
        {
            return new[]
            {
                Path.Combine(AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.DesktopDirectory), nomeApp + ".lnk"),
                Path.Combine(AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.Programs), nomeApp + ".lnk"),
            };
        }

        /// <summary>
        /// Core idempotente e parametrizado — o que o teste exercita contra pasta
        /// temporária, sem tocar em Desktop/Menu Iniciar/HKLM reais.
        /// </summary>
        public static string Migrar(
            string exeAtual,
            string nomeApp,
            IReadOnlyList<string> atalhos,
            bool repontarRegistro)
        {
            var log = new System.Text.StringBuilder();
            log.AppendLine("[MigracaoNome] ----- inicio -----");

            // Everything is resolved in the folder of the running executable; a path without a
            // directory part makes the null-forgiving result fail here.
            string pasta = Path.GetDirectoryName(exeAtual)!;
            string canonico = Path.Combine(pasta, PdvExeCanonico);
            string antigo = Path.Combine(pasta, ExeLegado);
            bool rodandoComNomeVelho = Path.GetFileName(exeAtual)
                .Equals(ExeLegado, StringComparison.OrdinalIgnoreCase);

            log.AppendLine($"[MigracaoNome] rodando como '{Path.GetFileName(exeAtual)}' em {pasta}");

            // 1) Garantir o executável canônico. Sem ele, o executável em execução com o
            //    nome velho é copiado para o nome canônico.
            if (!File.Exists(canonico))
            {
                // The canonical file is created only by copying the running binary when it has the
                // old name; a run under any other name with no pdv.exe changes nothing.
                if (rodandoComNomeVelho)
                {
                    try
                    {
                        File.Copy(exeAtual, canonico, true);
                        log.AppendLine($"[MigracaoNome] '{PdvExeCanonico}' criado a partir do executavel em execucao.");
                    }
                    catch (Exception ex)
                    {
                        log.AppendLine($"[MigracaoNome] ABORTADO: nao foi possivel criar '{PdvExeCanonico}': {ex.Message}");
                        log.AppendLine("[MigracaoNome] Nada foi alterado. O produto continua abrindo pelo nome velho.");
                        log.Append("[MigracaoNome] ----- fim -----");
                        return log.ToString();
                    }
                }
                else
                {
                    log.AppendLine($"[MigracaoNome] Nada a migrar: esta pasta nao tem o executavel canonico e nao estou rodando com o nome velho.");
                    log.Append("[MigracaoNome] ----- fim -----");
                    return log.ToString();
                }
            }

            // 2) Rodando pelo nome velho em versão diferente do canônico: nada é alterado.
            if (rodandoComNomeVelho && VersoesDiferentes(exeAtual, canonico))
            {
                log.AppendLine("[MigracaoNome] este executavel (nome velho) esta em versao diferente do canonico: foi escolhido pelo self-update (convergencia). Atalhos e espelho ficam como estao.");
                log.Append("[MigracaoNome] ----- fim -----");
                return log.ToString();
            }

            // 3) Atalhos: passam a apontar para o canônico.
            foreach (var atalho in atalhos)
            {
                try
                {
                    // The target is read before and after only to log whether the shortcut was
                    // created, repointed or already correct.
                    string? apontadoAntes = File.Exists(atalho)
                        ? ShortcutService.LerAlvoDoAtalho(atalho)
                        : null;

                    ShortcutService.GarantirAtalhoNoCaminho(
                        atalho,
                        canonico,
                        pasta,
                        Path.GetFileName(atalho));

                    string? apontadoDepois = File.Exists(atalho)
                        ? ShortcutService.LerAlvoDoAtalho(atalho)
                        : null;

                    if (apontadoAntes is null && apontadoDepois is not null)
                        log.AppendLine($"[MigracaoNome] atalho criado: {atalho}");
                    else if (apontadoAntes is not null &&
                             !string.Equals(
                                 ShortcutService.NormalizarCaminho(apontadoAntes),
                                 ShortcutService.NormalizarCaminho(apontadoDepois ?? ""),
                                 StringComparison.OrdinalIgnoreCase))
                        log.AppendLine($"[MigracaoNome] atalho reapontado: {atalho} ('{Path.GetFileName(apontadoAntes)}' -> '{Path.GetFileName(apontadoDepois)}')");
                    else
                        log.AppendLine($"[MigracaoNome] atalho ja correto: {atalho}");
                }
                catch (Exception ex)
                {
                    // Atalho isolado: um que falhe não impede os outros nem a execução.
                    log.AppendLine($"[MigracaoNome] atalho NAO tratado ({atalho}): {ex.Message}");
                }
            }

            // 4) Registro do Windows
            if (repontarRegistro)
            {
                try
                {
                    ShortcutService.RepontarRegistroSePreciso(nomeApp, canonico, ExeLegado);
                    log.AppendLine("[MigracaoNome] registro conferido.");
                }
                catch (Exception ex)
                {
                    log.AppendLine($"[MigracaoNome] registro NAO conferido: {ex.Message}");
                }
            }

            // 5) Espelho antigo: se "PDV_Launcher.exe" sobrar com binário diferente, é
            //    atualizado a partir do canônico. Se for o executável em execução, fica
            //    para o próximo boot.
            if (!File.Exists(antigo))
            {
                log.AppendLine("[MigracaoNome] sem espelho do nome velho nesta pasta (instalacao limpa) - nada a fazer.");
            }
            else if (rodandoComNomeVelho)
            {
                log.AppendLine("[MigracaoNome] o espelho e o binario em execucao neste boot - sera conferido no proximo, ja rodando como pdv.exe.");
            }
            else if (MesmoBinario(canonico, antigo))
            {
                log.AppendLine("[MigracaoNome] espelho do nome velho ja identico ao canonico.");
            }
            else
            {
                try
                {
                    File.Copy(canonico, antigo, true);
                    log.AppendLine($"[MigracaoNome] espelho '{ExeLegado}' atualizado para o binario atual.");
                }
                catch (Exception ex)
                {
                    // Comum: o launcher ANTIGO ainda roda por esse nome.
                    // Não bloqueia — tenta de novo no próximo boot.
                    log.AppendLine($"[MigracaoNome] espelho NAO atualizado ({ex.GetType().Name}: {ex.Message}). Sera tentado no proximo boot.");
                }
            }

            log.Append("[MigracaoNome] ----- fim -----");
            return log.ToString();
        }

        /// <summary>
        /// Os dois executáveis têm versões de arquivo diferentes? Sem versão legível em
        /// algum deles, responde false.
        /// </summary>
        private static bool VersoesDiferentes(string a, string b)
        {
            try
            {
                string va = FileVersionInfo.GetVersionInfo(a).FileVersion ?? "";
                string vb = FileVersionInfo.GetVersionInfo(b).FileVersion ?? "";
                return va.Length > 0 && vb.Length > 0 && !VersionUtils.MesmaVersao(va, vb);
            }
            catch { return false; }
        }

        /// <summary>
        /// Mesmo binário = mesmo tamanho E mesma versão. Tamanho diferente decide antes de
        /// checar a versão.
        /// </summary>
        private static bool MesmoBinario(string a, string b)
        {
            try
            {
                var fa = new FileInfo(a);
                var fb = new FileInfo(b);
                if (!fa.Exists || !fb.Exists) return false;
                if (fa.Length != fb.Length) return false;

                string va = FileVersionInfo.GetVersionInfo(a).FileVersion ?? "";
                string vb = FileVersionInfo.GetVersionInfo(b).FileVersion ?? "";
                return va == vb;
            }
            catch { return false; }
        }

    }
}
