using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PDV_Launcher.Service.PDV;

namespace PDV_Launcher.Service.Shared
{
    public static class LimpezaService
    {
        // Lixo que so o proprio launcher grava, em pastas de escrita dele.
        private const string PrefixoSandboxUpdater = "PDV_Upd_Sand_";
        private const string NomeExeDoUpdater = "LauncherUpdater.exe";

        // Relatorios do updater (so na pasta do Launcher).
        public const string NomeRelatorioUpdater = "updater_relatorio.txt";
        public const string NomeAvisoFalhaUpdater = "updater_falha.txt";

        // Lista de remocoes pendentes, na pasta do Launcher.
        public const string NomeArquivoPendencias = "limpeza_pendente.txt";

        // Cabecalho que marca o inicio de cada ciclo no relatorio do updater.
        private const string CabecalhoDoRelatorioDoUpdater = "INICIO DA ATUALIZA";

        // Relatorio antigo do updater que era largado na Area de Trabalho.
        private static readonly string[] RelatoriosLegadosNoDesktop =
        {
            "RELATORIO_UPDATER.txt",
        };

        // Pasta de staging do updater (um por processo).
        private static readonly Regex NomeStagingUpdater = new(
            "^LauncherUpd_Stg_[0-9a-f]{8}$", RegexOptions.IgnoreCase);

        // .zip baixado esquecido no Temp: so os nossos, nunca outro .zip qualquer.
        private static readonly Regex NomeZipBaixado = new(
            "^(launcher_pkg|pdv_dl)_[0-9a-fA-F\\-]{36}\\.zip$", RegexOptions.IgnoreCase);

        // Nome de executavel nosso: pdv.exe, PDV_Launcher.exe ou PDV_Launcher_<produto>.exe.
        private static readonly Regex NomeExeNosso = new(
            "^(pdv|PDV_Launcher)(_[A-Za-z0-9]+)?\\.exe$", RegexOptions.IgnoreCase);

        // Nome tipico de instalador avulso que a gente gera/distribui.
        private static readonly Regex NomeInstaladorAvulso = new(
            "^PDV_Launcher_[A-Za-z0-9]+\\.exe$", RegexOptions.IgnoreCase);

        // Companheiros que o .exe avulso deixa na PASTA DELE.
        private static readonly string[] CompanheirosDoLauncherAvulso = { "ns_config.bin", LauncherLogger.NomeArquivoLog };

        // A unica linha que o Launcher sabe escrever no log: [dd/MM/yyyy HH:mm:ss] - ...
        private static readonly Regex LinhaDeLogNossa = new(
            @"^\[\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2}\] - ");

        public static ContextoLimpeza CriarContextoDeProducao(
            string nomeApp,
            string descricaoAtalho,
            string raizInstalacao,
            string pastaLauncher,
            string exeLauncherInstalado)
        {
            string desktop = AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.DesktopDirectory);
            string programas = AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.Programs);

            return new ContextoLimpeza
            {
                NomeApp = nomeApp,
                DescricaoAtalho = descricaoAtalho,
                PastaTemp = AmbienteDeTeste.PastaTemp(),
                PastaDesktop = desktop,
                // Pastas onde atalhos do PDV sao procurados.
                PastasDeAtalhos = new[]
                {
                    desktop,
                    programas,
                    AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.CommonDesktopDirectory),
                    AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.CommonPrograms)
                },
                PastasDeResiduoSolto = new[] { desktop, AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.CommonDesktopDirectory) },
                // Onde o atalho OFICIAL tem de estar: Desktop e Programs.
                AtalhosCanonicos = new[]
                {
                    Path.Combine(desktop, nomeApp + ".lnk"),
                    Path.Combine(programas, nomeApp + ".lnk"),
                },
                PastaLauncher = pastaLauncher,
                RaizInstalacao = raizInstalacao,
                ExecutavelLauncherInstalado = exeLauncherInstalado,
                ExecutavelEmExecucao = Environment.ProcessPath,
                TentativasEmUso = 10,
                EsperaEntreTentativas = TimeSpan.FromSeconds(1)
            };
        }

        /// <summary>Dispara a limpeza em background. NAO aguarda.</summary>
        public static Task LimparEmBackground(ContextoLimpeza ctx)
        {
            // Every exception is caught inside the task, so the returned Task never faults, and
            // callers may leave it unobserved.
            return Task.Run(() =>
            {
                try
                {
                    ResultadoLimpeza resultado = LimparResiduos(ctx);
                    ctx.Log($"[Limpeza] concluida: {resultado.Removidos} removido(s), {resultado.Falhas} falha(s).");
                }
                catch (Exception ex)
                {
                    // Nada escapa daqui como task nao-observada - o produto segue.
                    ctx.Log($"[Limpeza] falha inesperada (ignorada, o produto segue): {ex}");
                }
            });
        }

        /// <summary>
        /// Recolhe o relatorio legado do updater deixado na Area de Trabalho e
        /// consome o aviso de falha do updater na pasta do Launcher.
        /// </summary>
        public static ResultadoLimpeza TratarRelatoriosDoUpdater(ContextoLimpeza ctx)
        {
            var res = new ResultadoLimpeza();

            try
            {
                ArquivarRelatorioLegadoDoDesktop(ctx, res);
                ConsumirAvisoDeFalha(ctx, res);
            }
            catch (Exception ex)
            {
                Falhou(ctx, res, "[Limpeza] relatorios do updater: falha inesperada: " + ex.Message);
            }

            return res;
        }

        // Relatorio legado na Area de Trabalho: guarda-se no ...\Launcher\ e apaga
        // da desktop. Conteudo fora de padrao = mantido.
        private static void ArquivarRelatorioLegadoDoDesktop(ContextoLimpeza ctx, ResultadoLimpeza res)
        {
            if (string.IsNullOrWhiteSpace(ctx.PastaDesktop)) return;

            foreach (string nome in RelatoriosLegadosNoDesktop)
            {
                string caminho = Path.Combine(ctx.PastaDesktop, nome);

                try
                {
                    if (!File.Exists(caminho)) continue;

                    string texto = LerTextoSemTravar(caminho);
                    // The header is the proof of ownership. A file with the same name but other
                    // content is never archived or deleted.
                    if (texto.IndexOf(CabecalhoDoRelatorioDoUpdater, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // Tem o nome do arquivo do updater mas o conteudo nao e o dele.
                        Registrar(ctx, res, $"[Limpeza] '{caminho}' tem o nome do relatorio do updater mas conteudo nao reconhecido - mantido.");
                        continue;
                    }

                    string destino = Path.Combine(ctx.PastaLauncher, NomeRelatorioUpdater);
                    // Only the tail is kept, up to 65536 characters, so a huge report cannot make
                    // the archive grow without limit. For a 100000-character report, the first
                    // 34464 characters are dropped.
                    string trecho = texto.Length > MaxBytesArquivados
                        ? texto.Substring(texto.Length - MaxBytesArquivados)
                        : texto;

                    var cab = new StringBuilder();
                    cab.AppendLine($"----- arquivado da Area de Trabalho ({caminho}) em {DateTime.Now:dd/MM/yyyy HH:mm:ss} -----");
                    cab.Append(trecho);
                    // This makes sure the next appended block starts on its own line.
                    if (!trecho.EndsWith("\n")) cab.AppendLine();
                    // The content is appended to the archive before the desktop file is deleted.
                    // If the delete fails, the report is archived again on the next run.
                    File.AppendAllText(destino, cab.ToString());

                    // Se o relatorio tinha um erro de verdade, deixa o aviso para o operador.
                    string? erro = ExtrairFalhaDoUltimoCiclo(texto);
                    // Only the first desktop report that has an error sets the warning. Later
                    // reports in the list never overwrite it.
                    if (erro !=  null && res.AvisoParaOperador is null)
                        res.AvisoParaOperador = "A ultima atualizacao nao foi concluida: " + erro;

                    // Conteudo ja copiado; agora o arquivo precisa SAIR da desktop.
                    if (ApagarArquivoVerificado(ctx, res, caminho, "relatorio do updater na Area de Trabalho"))
                        Registrar(ctx, res, $"[Limpeza] relatorio do updater tirado da Area de Trabalho; conteudo guardado em '{destino}'.");
                }
                catch (Exception ex)
                {
                    Falhou(ctx, res, $"[Limpeza] relatorio '{caminho}' NAO tratado ({ex.GetType().Name}: {ex.Message}). Mantido onde esta; nova tentativa no proximo boot.");
                }
            }
        }

        // Limite do trecho arquivado (64KB, o final do arquivo).
        private const int MaxBytesArquivados = 64 * 1024;

        // Extrai do ultimo ciclo do relatorio a primeira linha relevante depois
        // do "ERRO CR"; null se o ciclo nao tem erro.
        private static string? ExtrairFalhaDoUltimoCiclo(string texto)
        {
            // Only the last cycle is checked, so an error from an older cycle that was followed by
            // a clean one gives null. With no header at all, the whole text is treated as one
            // cycle.
            int inicio = texto.LastIndexOf(CabecalhoDoRelatorioDoUpdater, StringComparison.OrdinalIgnoreCase);
            string ciclo = inicio >= 0 ? texto.Substring(inicio) : texto;

            int idxErro = ciclo.IndexOf("ERRO CR", StringComparison.OrdinalIgnoreCase);
            if (idxErro < 0) return null;

            int fimDaLinha = ciclo.IndexOf('\n', idxErro);
            // The error is looked for in the lines after the one with "ERRO CR". If that is the
            // last line and has no newline, the search starts at the marker itself.
            string faltou = ciclo.Substring(fimDaLinha < 0 ? idxErro : fimDaLinha + 1);

            // Ignora linhas vazias, linhas "!!!" e entradas "[...]".
            var linhasRelevantes = faltou
                .Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("!!!") && !l.StartsWith("["))
                .ToList();

            // When every following line is filtered out, the operator is pointed to the report
            // file. Longer lines are cut at 240 characters plus "...".
            string primeira = linhasRelevantes.FirstOrDefault() ?? "ver updater_relatorio.txt";
            return primeira.Length > 240 ? primeira.Substring(0, 240) + "..." : primeira;
        }

        // Aviso de falha gravado pelo updater. Le, avisa o operador e apaga:
        // e consumido UMA vez.
        private static void ConsumirAvisoDeFalha(ContextoLimpeza ctx, ResultadoLimpeza res)
        {
            string falha = Path.Combine(ctx.PastaLauncher, NomeAvisoFalhaUpdater);
            if (!File.Exists(falha)) return;

            string linha = LerTextoSemTravar(falha).Trim();
            // The expected format is "when|what|report". With one field the whole line becomes the
            // reason and the report path defaults to updater_relatorio.txt. With an empty file,
            // "when" becomes "" because Split returns one empty element.
            string[] p = linha.Split('|');
            string quando = p.Length > 0 ? p[0] : "?";
            string que = p.Length > 1 ? p[1] : linha;
            string rel = p.Length > 2 ? p[2] : Path.Combine(ctx.PastaLauncher, NomeRelatorioUpdater);

            Registrar(ctx, res, $"[Updater] A ultima atualizacao FALHOU em {quando}: {que} (detalhe: {rel}).");
            // This runs after ArquivarRelatorioLegadoDoDesktop and assigns without a null check.
            // So the warning from updater_falha.txt replaces any warning taken from the archived
            // desktop report.
            res.AvisoParaOperador = "A ultima atualizacao nao foi concluida (" + quando + "): " + que;

            // The warning is already in res when this runs. If the delete fails, the file stays
            // and the same warning is shown again on the next run.
            ApagarArquivoVerificado(ctx, res, falha, "aviso de falha do updater");
        }

        /// <summary>
        /// Limpeza com TODOS os passos: relatorios do updater e depois os residuos.
        /// Tambem alimenta AvisoParaOperador.
        /// </summary>
        public static ResultadoLimpeza Executar(ContextoLimpeza ctx)
        {
            // Relatorios primeiro, depois LimparResiduos.
            ResultadoLimpeza relatoriosDoUpdater = TratarRelatoriosDoUpdater(ctx);
            // The reports are handled first. Their lines are inserted at the front, so the result
            // reads in execution order.
            ResultadoLimpeza resto = LimparResiduos(ctx);

            resto.Removidos += relatoriosDoUpdater.Removidos;
            resto.Falhas += relatoriosDoUpdater.Falhas;
            resto.Linhas.InsertRange(0, relatoriosDoUpdater.Linhas);

            // This overwrites any warning from the residue steps with the one from the updater
            // reports. Those reports are the only place in this class that sets AvisoParaOperador.
            resto.AvisoParaOperador = relatoriosDoUpdater.AvisoParaOperador;

            return resto;
        }

        // ---------------------------------------------------------------------
        public static ResultadoLimpeza LimparResiduos(ContextoLimpeza ctx)
        {
            var res = new ResultadoLimpeza();

            // Passo por passo dentro de try/catch: se um passo falhar, os outros rodam.
            foreach ((string nome, Action<ContextoLimpeza, ResultadoLimpeza> passo) in new (string, Action<ContextoLimpeza, ResultadoLimpeza>)[]
            {
                ("temp", LimparResiduosDoTemp),
                ("atalhos", LimparAtalhosMortos),
                ("instalador", ProcessarInstaladoresPendentes),
                ("residuo-desktop", LimparResiduoSoltoDaAreaDeTrabalho)
            })
            {
                // Each step has its own try/catch. An exception in one step counts as one failure,
                // and the next step still runs.
                try { passo(ctx, res); }
                catch (Exception ex) { Falhou(ctx, res, $"[Limpeza] passo '{nome}' falhou: {ex.GetType().Name}: {ex.Message}"); }
            }

            return res;
        }

        // ---------------------------------------------------------------------
        // TEMP
        //
        // Apaga a sandbox e o staging do updater e os .zip baixados, so depois da
        // idade minima e so se nada dentro foi mexido recentemente.
        private static void LimparResiduosDoTemp(ContextoLimpeza ctx, ResultadoLimpeza res)
        {
            if (!Directory.Exists(ctx.PastaTemp)) return;

            DateTime limite = DateTime.Now - ctx.IdadeMinimaResiduoTemp;

            foreach (string pasta in Directory.EnumerateDirectories(ctx.PastaTemp))
            {
                string nome = Path.GetFileName(pasta);
                // The sandbox name must be the prefix plus exactly 5 hex digits. Staging needs
                // exactly 8 hex digits. Any other folder in Temp is ignored.
                bool ehSandbox = Regex.IsMatch(nome, "^" + Regex.Escape(PrefixoSandboxUpdater) + "[0-9a-f]{5}$", RegexOptions.IgnoreCase);
                bool ehStaging = NomeStagingUpdater.IsMatch(nome);
                if (!ehSandbox && !ehStaging) continue;

                try
                {
                    // Mesmo com o nome, a sandbox so sai se tiver cara de pasta nossa.
                    if (ehSandbox && !ContemSomenteArquivosDoUpdater(pasta))
                        continue;

                    DateTime ultimaEscrita = Directory.GetLastWriteTime(pasta);
                    // The folder's own LastWriteTime changes only when direct entries change.
                    // Files that are only rewritten do not change it, hence the second check over
                    // all files inside.
                    if (ultimaEscrita > limite) continue;

                    // Se qualquer arquivo dentro dela foi mexido agora ha pouco, e uma
                    // atualizacao em andamento - deixa para depois.
                    if (MaisRecenteDentroDe(pasta) > limite) continue;

                    ApagarPastaVerificada(ctx, res, pasta, ehSandbox ? "sandbox do updater" : "staging do updater");
                }
                catch (Exception ex)
                {
                    Falhou(ctx, res, $"[Limpeza] '{pasta}' NAO tratado: {ex.GetType().Name}: {ex.Message}");
                }
            }

            foreach (string zip in Directory.EnumerateFiles(ctx.PastaTemp, "*.zip"))
            {
                // EnumerateFiles("*.zip") can match more than names ending in .zip. The regex
                // restricts deletion to launcher_pkg_/pdv_dl_ followed by a 36-character GUID-like
                // name.
                if (!NomeZipBaixado.IsMatch(Path.GetFileName(zip))) continue;

                try
                {
                    if (File.GetLastWriteTime(zip) > limite) continue;
                    if (ApagarArquivoVerificado(ctx, res, zip, "pacote baixado esquecido no Temp"))
                        Registrar(ctx, res, "[Limpeza] pacote baixado esquecido no Temp removido: " + zip);
                }
                catch (Exception ex) { Falhou(ctx, res, $"[Limpeza] '{zip}' NAO tratado: {ex.GetType().Name}: {ex.Message}"); }
            }
        }

        // Pasta vazia ou com o exe do updater dentro.
        private static bool ContemSomenteArquivosDoUpdater(string dir)
        {
            var arquivos = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList();
            if (arquivos.Count == 0) return true;   // sandbox ja limpa pelo proprio updater

            return arquivos.Any(f => Path.GetFileName(f).Equals(NomeExeDoUpdater, StringComparison.OrdinalIgnoreCase));
        }

        // LastWriteTime mais recente entre todos os arquivos dentro da pasta.
        private static DateTime MaisRecenteDentroDe(string dir)
        {
            var maisRecente = DateTime.MinValue;
            foreach (string arquivo in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                DateTime t = File.GetLastWriteTime(arquivo);
                if (t > maisRecente) maisRecente = t;
            }
            return maisRecente;
        }

        // ---------------------------------------------------------------------
        // ATALHOS
        //
        // Atalho morto = aponta para algo que nao existe. Atalho que aponta para um
        // .exe que NAO e nosso ninguem toca (pode ser de outro software no PC).
        private static void LimparAtalhosMortos(ContextoLimpeza ctx, ResultadoLimpeza res)
        {
            var canonicos = new HashSet<string>(
                ctx.AtalhosCanonicos.Select(PDV_Launcher.Service.PDV.ShortcutService.NormalizarCaminho),
                StringComparer.OrdinalIgnoreCase);

            // Nao varre a mesma pasta duas vezes.
            var jaVarreu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string pasta in ctx.PastasDeAtalhos)
            {
                if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) continue;
                // Paths are compared after GetFullPath and case-insensitively. Desktop and
                // CommonDesktop could resolve to the same folder and would otherwise be scanned
                // twice.
                if (!jaVarreu.Add(Path.GetFullPath(pasta))) continue;

                foreach (string lnk in Directory.EnumerateFiles(pasta, "*.lnk", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        // Canonical shortcuts are compared after NormalizarCaminho on both sides.
                        // The official Desktop and Programs .lnk are skipped before the target is
                        // even read.
                        if (canonicos.Contains(PDV_Launcher.Service.PDV.ShortcutService.NormalizarCaminho(lnk)))
                        {
                            continue; // e o atalho OFICIAL do produto - nunca mexe
                        }

                        var (alvo, descricao) = ShortcutService.LerAtalhoCompleto(lnk);
                        if (string.IsNullOrWhiteSpace(alvo)) continue;

                        string destino = Environment.ExpandEnvironmentVariables(alvo);

                        // The target must be pdv.exe or PDV_Launcher[_x].exe. Shortcuts to any
                        // other program are never deleted, even dead ones.
                        if (!NomeExeNosso.IsMatch(Path.GetFileName(destino))) continue; // de outro software: nao mexe

                        // Atalho NOSSO: pelo nome do produto ou pela descricao nossa.
                        bool ehOficial =
                            Path.GetFileName(lnk).Equals(ctx.NomeApp + ".lnk", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(descricao, ctx.DescricaoAtalho, StringComparison.Ordinal);
                        if (!ehOficial) continue;

                        if (File.Exists(destino)) continue; // ta no lugar certo

                        // Se o destino e numa unidade que nao esta conectada, nao apaga.
                        string? raiz = Path.GetPathRoot(destino);
                        // When the drive root is missing (unplugged USB or network drive), the
                        // target may only be unreachable. The shortcut is kept and only logged.
                        if (string.IsNullOrEmpty(raiz) || !Directory.Exists(raiz))
                        {
                            Registrar(ctx, res, $"[Limpeza] atalho '{lnk}' aponta para unidade indisponivel ('{destino}') - mantido (pode ser pendrive/rede).");
                            continue;
                        }

                        if (ApagarArquivoVerificado(ctx, res, lnk, "atalho morto (alvo inexistente: " + destino + ")"))
                            Registrar(ctx, res, $"[Limpeza] atalho morto removido: '{lnk}' -> '{destino}'.");
                    }
                    catch (Exception ex) { Falhou(ctx, res, $"[Limpeza] atalho '{lnk}' NAO tratado: {ex.GetType().Name}: {ex.Message}"); }
                }
            }
        }

        // ---------------------------------------------------------------------
        // Copia de instalador do PDV_Launcher esquecida SOLTA na Area de Trabalho,
        // e os companheiros dela, quando o launcher instalado existe.
        private static void LimparResiduoSoltoDaAreaDeTrabalho(ContextoLimpeza ctx, ResultadoLimpeza res)
        {
            // Sem launcher instalado nao remove nada.
            if (string.IsNullOrWhiteSpace(ctx.ExecutavelLauncherInstalado) ||
                !File.Exists(ctx.ExecutavelLauncherInstalado))
                return;

            // Idade minima: nunca toca o que acabou de nascer.
            DateTime limiteIdade = DateTime.Now - ctx.IdadeMinimaResiduoSolto;
            var jaVarreu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string pasta in ctx.PastasDeResiduoSolto)
            {
                if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) continue;
                if (!jaVarreu.Add(Path.GetFullPath(pasta))) continue;

                foreach (string exe in Directory.EnumerateFiles(pasta, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (!NomeExeNosso.IsMatch(Path.GetFileName(exe))) continue;
                        if (File.GetLastWriteTime(exe) > limiteIdade) continue; // acabou de aparecer: nao toca
                        // Any refusal counts here, including ADIAR ones. Loose installers on the
                        // desktop are only deleted when every identity check passes.
                        if (ValidarInstaladorAvulso(ctx, exe) is not null) continue;

                        if (ApagarComTentativas(ctx, res, exe, "instalador antigo solto na Area de Trabalho"))
                            Registrar(ctx, res, "[Limpeza] instalador antigo solto na Area de Trabalho removido: " + exe);
                    }
                    catch (Exception ex) { Falhou(ctx, res, $"[Limpeza] '{exe}' NAO tratado: {ex.GetType().Name}: {ex.Message}"); }
                }

                // Companheiros: so saem se o conteudo prova que sao nossos.
                foreach (string alvo in CompanheirosDoLauncherAvulso)
                {
                    string caminho = Path.Combine(pasta, alvo);
                    try
                    {
                        // Companions inside the install root belong to the installed launcher and
                        // are never touched.
                        if (!File.Exists(caminho) || EstaDentroDe(caminho, ctx.RaizInstalacao)) continue;
                        if (File.GetLastWriteTime(caminho) > limiteIdade) continue;
                        if (!ConteudoEhNosso(caminho)) continue; // de outro software: nao apaga

                        // O log do avulso e arquivado antes de apagar.
                        if (alvo.Equals(LauncherLogger.NomeArquivoLog, StringComparison.OrdinalIgnoreCase) &&
                            !ArquivarLogDoInstalador(ctx, res, caminho))
                            continue;

                        if (ApagarComTentativas(ctx, res, caminho, "'" + alvo + "' antigo solto na Area de Trabalho"))
                            Registrar(ctx, res, "[Limpeza] '" + alvo + "' antigo solto na Area de Trabalho removido: " + caminho);
                    }
                    catch (Exception ex) { Falhou(ctx, res, $"[Limpeza] '{caminho}' NAO tratado: {ex.GetType().Name}: {ex.Message}"); }
                }
            }
        }

        // Nome nao basta: o conteudo tem de dizer que e do Launcher.
        private static bool ConteudoEhNosso(string caminho)
        {
            string nome = Path.GetFileName(caminho);

            // So le o conteudo, sem travar o arquivo.
            if (nome.Equals(LauncherLogger.NomeArquivoLog, StringComparison.OrdinalIgnoreCase))
            {
                using var log = new FileStream(
                    caminho, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var leitor = new StreamReader(log, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                // Only the first line is checked. It must be in the launcher's timestamp format
                // "[dd/MM/yyyy HH:mm:ss] - ".
                string? primeira = leitor.ReadLine();
                return primeira is not null && LinhaDeLogNossa.IsMatch(primeira);
            }

            if (nome.Equals("ns_config.bin", StringComparison.OrdinalIgnoreCase))
            {
                byte[] bin = File.ReadAllBytes(caminho);
                // The file counts as ours only if PdvLegacyCrypto can decrypt it and the result
                // contains "BaseUrl". A failed decrypt returns false, and the file is kept.
                string? json = PdvLegacyCrypto.DecryptForLauncher(bin);
                return json is not null && json.Contains("BaseUrl", StringComparison.Ordinal);
            }

            return false; // so atua onde sabe que e nosso
        }

        // ---------------------------------------------------------------------
        // ARQUIVO DE PENDENCIAS DE REMOCAO

        /// <summary>
        /// Anota um instalador avulso (e os companheiros na pasta dele) para ser
        /// removido numa limpeza posterior.
        /// </summary>
        public static void RegistrarInstaladorAvulso(
            string pastaLauncher, string caminhoInstalador, Action<string>? log = null)
        {
            log ??= LauncherLogger.Log;

            try
            {
                string pendencias = Path.Combine(pastaLauncher, NomeArquivoPendencias);
                // The full path is stored so that CancelarRegistroDoInstaladorAvulso and the later
                // run compare the same string.
                string completo = Path.GetFullPath(caminhoInstalador);

                List<string> atuais = File.Exists(pendencias)
                    ? File.ReadAllLines(pendencias).ToList()
                    : new List<string>();

                var novas = new List<string>();

                string linha = "instalador=" + completo;
                // Lines that are already listed are not appended again (case-insensitive), so
                // registering twice leaves one entry.
                if (!atuais.Any(l => l.Equals(linha, StringComparison.OrdinalIgnoreCase)))
                    novas.Add(linha);

                string? pasta = Path.GetDirectoryName(completo);
                if (pasta is not null)
                {
                    foreach (string nome in CompanheirosDoLauncherAvulso)
                    {
                        string arq = Path.Combine(pasta, nome);
                        if (!File.Exists(arq)) continue;

                        // The companion line ends with the installer path after '|'. This lets the
                        // companion wait for its installer, and lets a cancel by EndsWith remove
                        // both.
                        string linhaCompanheiro = "companheiro=" + arq + "|" + completo;
                        if (!atuais.Any(l => l.Equals(linhaCompanheiro, StringComparison.OrdinalIgnoreCase)))
                            novas.Add(linhaCompanheiro);
                    }
                }

                // Nothing new means no write, and the file keeps its current content.
                if (novas.Count == 0) return;

                File.AppendAllLines(pendencias, novas);
                log($"[Limpeza] instalador avulso anotado para remocao: {caminhoInstalador} ({novas.Count} anotacao(oes))");
            }
            catch (Exception ex)
            {
                log($"[Limpeza] nao foi possivel anotar o instalador avulso '{caminhoInstalador}' para remocao: {ex.Message}");
            }
        }

        /// <summary>
        /// Tira de <paramref name="pastaLauncher"/>\limpeza_pendente.txt as
        /// anotacoes que terminam em <paramref name="caminhoInstalador"/>.
        /// </summary>
        public static void CancelarRegistroDoInstaladorAvulso(
            string pastaLauncher, string caminhoInstalador, Action<string>? log = null)
        {
            log ??= LauncherLogger.Log;

            try
            {
                string pendencias = Path.Combine(pastaLauncher, NomeArquivoPendencias);
                if (!File.Exists(pendencias)) return;

                string instalador = Path.GetFullPath(caminhoInstalador);

                // EndsWith: pega a linha do instalador e as dos companheiros amarrados a ele.
                List<string> restantes = File.ReadAllLines(pendencias)
                    .Where(l => !l.EndsWith(instalador, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // An empty list deletes the file instead of leaving an empty one, so
                // ProcessarInstaladoresPendentes returns early next time.
                if (restantes.Count == 0)
                    File.Delete(pendencias);
                else
                    File.WriteAllLines(pendencias, restantes);

                log($"[Limpeza] anotacao de remocao do instalador cancelada: {caminhoInstalador}");
            }
            catch (Exception ex)
            {
                log($"[Limpeza] nao foi possivel cancelar a anotacao do instalador '{caminhoInstalador}': {ex.Message}");
            }
        }

        private const string PrefixoAdiar = "ADIAR:";

        public static bool EhInstaladorAvulso(string caminhoExe, string raizInstalacao)
        {
            if (string.IsNullOrWhiteSpace(caminhoExe)) return false;
            if (!NomeInstaladorAvulso.IsMatch(Path.GetFileName(caminhoExe))) return false;
            return !EstaDentroDe(caminhoExe, raizInstalacao);
        }

        private static void ProcessarInstaladoresPendentes(ContextoLimpeza ctx, ResultadoLimpeza res)
        {
            string pendencias = Path.Combine(ctx.PastaLauncher, NomeArquivoPendencias);
            if (!File.Exists(pendencias)) return;

            string[] linhas = File.ReadAllLines(pendencias);
            var manter = new List<string>();

            // Installers run before companions. A companion stays listed as long as its installer
            // file still exists.
            foreach (string linha in linhas.Where(l => l.StartsWith("instalador=", StringComparison.OrdinalIgnoreCase)))
            {
                string caminho = linha.Substring("instalador=".Length).Trim();

                // A missing installer drops the line. Its companions are then handled in the
                // second loop.
                if (!File.Exists(caminho))
                {
                    Registrar(ctx, res, "[Limpeza] instalador avulso ja removido: " + caminho);
                    continue;
                }

                string? recusa = ValidarInstaladorAvulso(ctx, caminho);

                // Adiado: a anotacao fica para a proxima limpeza.
                if (recusa is not null && recusa.StartsWith(PrefixoAdiar))
                {
                    Registrar(ctx, res, $"[Limpeza] instalador '{caminho}' adiado: {recusa.Substring(PrefixoAdiar.Length)}.");
                    manter.Add(linha);
                    continue;
                }

                // Nunca apaga algo que nao reconhecemos como nosso.
                if (recusa is not null)
                {
                    Registrar(ctx, res, $"[Limpeza] instalador '{caminho}' NAO sera removido: {recusa}.");
                    continue;
                }

                if (!ApagarComTentativas(ctx, res, caminho, "instalador avulso"))
                    manter.Add(linha);
                else
                    Registrar(ctx, res, "[Limpeza] instalador avulso removido: " + caminho);
            }

            foreach (string linha in linhas.Where(l => l.StartsWith("companheiro=", StringComparison.OrdinalIgnoreCase)))
            {
                string[] partes = linha.Substring("companheiro=".Length).Split('|');
                // Lines without exactly one '|' are dropped from the list without action.
                if (partes.Length != 2) continue;

                string caminho = partes[0].Trim();
                string instaladorAvulso = partes[1].Trim();
                string nome = Path.GetFileName(caminho);

                // A missing companion also drops the line, since it is not added to manter.
                if (!File.Exists(caminho)) continue;

                if (File.Exists(instaladorAvulso))
                {
                    manter.Add(linha); // o avulso ainda existe: o companheiro espera por ele
                    continue;
                }

                // The file name must still be a known companion, and it must be outside the
                // install root. Otherwise the line is dropped and the file kept.
                if (!CompanheirosDoLauncherAvulso.Contains(nome, StringComparer.OrdinalIgnoreCase)) continue;
                if (EstaDentroDe(caminho, ctx.RaizInstalacao)) continue;

                if (nome.Equals(LauncherLogger.NomeArquivoLog, StringComparison.OrdinalIgnoreCase) &&
                    !ArquivarLogDoInstalador(ctx, res, caminho))
                {
                    manter.Add(linha); // arquivamento falhou: nao apaga
                    continue;
                }

                if (ApagarComTentativas(ctx, res, caminho, "'" + nome + "' deixado pelo instalador avulso"))
                    Registrar(ctx, res, "[Limpeza] '" + nome + "' deixado pelo instalador avulso removido: " + caminho);
                else
                    manter.Add(linha);
            }

            // Lines with other prefixes are not kept in manter, so rewriting the file drops them.
            if (manter.Count == 0)
                ApagarArquivoVerificado(ctx, res, pendencias, "lista de pendencias de limpeza");
            else
                File.WriteAllLines(pendencias, manter);
        }

        /// <summary>
        /// Guarda o final do log do avulso no log da pasta do Launcher antes de
        /// o original ser apagado.
        /// </summary>
        private static bool ArquivarLogDoInstalador(ContextoLimpeza ctx, ResultadoLimpeza res, string logAvulso)
        {
            try
            {
                string texto = LerTextoSemTravar(logAvulso);
                string trecho = texto.Length > MaxBytesArquivados
                    ? texto.Substring(texto.Length - MaxBytesArquivados)
                    : texto;

                string destino = Path.Combine(ctx.PastaLauncher, LauncherLogger.NomeArquivoLog);
                // A newline is added only when the excerpt does not end with one, so the next
                // archived block starts on its own line.
                string separador = trecho.EndsWith("\n") ? "" : Environment.NewLine;
                File.AppendAllText(destino, $"----- log do instalador avulso ({logAvulso}), arquivado em {DateTime.Now:dd/MM/yyyy HH:mm:ss} -----{Environment.NewLine}{trecho}{separador}");
                return true;
            }
            catch (Exception ex)
            {
                Falhou(ctx, res, $"[Limpeza] nao foi possivel guardar o log do instalador '{logAvulso}' ({ex.Message}) - original mantido.");
                return false;
            }
        }

        private static string? ValidarInstaladorAvulso(ContextoLimpeza ctx, string caminho)
        {
            if (!NomeExeNosso.IsMatch(Path.GetFileName(caminho)))
                return "o nome nao e o de um executavel nosso (pdv.exe / PDV_Launcher*.exe)";

            if (EstaDentroDe(caminho, ctx.RaizInstalacao))
                return "esta dentro da pasta de instalacao";

            // The running executable cannot be deleted now. It is postponed with ADIAR: so the
            // pending line stays for the next run.
            if (SaoOMesmoArquivo(caminho, ctx.ExecutavelEmExecucao))
                return PrefixoAdiar + "e o executavel em execucao agora (sera tentado de novo no proximo boot)";

            if (SaoOMesmoArquivo(caminho, ctx.ExecutavelLauncherInstalado))
                return "e o launcher instalado";

            // Instalador em unidade removivel/rede nao e residuo esquecido.
            try
            {
                // A root that is neither a fixed drive (removable, network, CD) counts as a
                // technician's installer and is refused without ADIAR. A DriveInfo error is also a
                // refusal.
                string unidade = Path.GetPathRoot(Path.GetFullPath(caminho)) ?? "";
                if (!string.IsNullOrEmpty(unidade))
                {
                    var info = new DriveInfo(unidade);
                    if (info.DriveType != DriveType.Fixed)
                        return "esta em unidade removivel/rede (instalador de tecnico, nao e esquecido)";
                }
            }
            catch (Exception ex) { return "nao foi possivel identificar a unidade (" + ex.Message + ")"; }

            // ProductName + CompanyName tem de ser os do launcher instalado.
            // Arquivo sem esses campos = nao e nosso, nao apaga.
            try
            {
                var infoArquivo = System.Diagnostics.FileVersionInfo.GetVersionInfo(caminho);
                // This relies on ExecutavelLauncherInstalado being set. If it is missing or null,
                // the call throws, and the catch below turns that into a refusal.
                var infoAtual = System.Diagnostics.FileVersionInfo.GetVersionInfo(ctx.ExecutavelLauncherInstalado!);

                if (string.IsNullOrWhiteSpace(infoArquivo.ProductName))
                {
                    // Sem ProductName: se o arquivo esta preso por outro processo, adia.
                    try
                    {
                        // A file opened exclusively by another process, with no ProductName read,
                        // is postponed instead of refused. If it opens, the match below fails and
                        // it is refused.
                        using (new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { }
                    }
                    catch (IOException)
                    {
                        return PrefixoAdiar + "arquivo preso por outro processo, identidade nao conferida";
                    }
                }
                bool casa =
                    !string.IsNullOrWhiteSpace(infoArquivo.ProductName) &&
                    string.Equals(infoArquivo.ProductName, infoAtual.ProductName, StringComparison.Ordinal) &&
                    string.Equals(infoArquivo.CompanyName, infoAtual.CompanyName, StringComparison.Ordinal);
                if (!casa)
                    return "ProductName/CompanyName nao sao os do launcher instalado (nao e arquivo nosso)";
            }
            catch (Exception ex)
            {
                return "nao foi possivel conferir a identidade do arquivo (" + ex.Message + ")";
            }

            return null; // sem problema
        }

        // Tenta apagar ate TentativasEmUso vezes, esperando entre as tentativas.
        // So a ultima tentativa registra a falha.
        private static bool ApagarComTentativas(ContextoLimpeza ctx, ResultadoLimpeza res, string caminho, string oQue)
        {
            // Math.Max keeps at least one attempt even if TentativasEmUso is zero or negative.
            int tentativas = Math.Max(1, ctx.TentativasEmUso);

            for (int tentativa = 1; tentativa <= tentativas; tentativa++)
            {
                // Every attempt except the last one runs silently, so a file that unlocks on try 3
                // adds no failures. With the production values (10 tries, 1 s apart), a file that
                // stays locked blocks this thread for about 9 s before one failure is logged.
                if (ApagarArquivoVerificado(ctx, res, caminho, oQue, silencioso: tentativa < tentativas)) return true;

                if (tentativa < tentativas)
                    Thread.Sleep(ctx.EsperaEntreTentativas);
            }

            return false;
        }

        // Apagar, e confirmar que sumiu. Se nao sumiu, conta como falha.
        // silencioso: a falha nao e registrada (tentativa que vai ser repetida).
        private static bool ApagarArquivoVerificado(ContextoLimpeza ctx, ResultadoLimpeza res, string caminho, string oQue, bool silencioso = false)
        {
            try
            {
                if (!File.Exists(caminho)) return true;

                File.SetAttributes(caminho, FileAttributes.Normal);

                
                // FileOptions.DeleteOnClose with FileShare.None deletes the file only if no other
                // process holds it open. If another process has it open, the constructor throws
                // and the file stays. Attributes were reset just before because a read-only file
                // cannot be opened for ReadWrite.
                using (var aberto = new FileStream(caminho, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    // Fechar o handle ja dispara o delete on close.
                }

                // This check is what makes the delete "verified": a handle that another process
                // opened with FileShare.Delete can keep the name alive after close. In that case
                // the attempt counts as a failure, not as a removal.
                if (File.Exists(caminho))
                {
                    if (!silencioso) Falhou(ctx, res, $"[Limpeza] {oQue}: '{caminho}' continua existindo depois de apagar.");
                    return false;
                }

                res.Removidos++;
                return true;
            }
            catch (Exception ex)
            {
                if (!silencioso)
                {
                    string motivo = ex is IOException ? "em uso por outro processo" : ex.GetType().Name;
                    Falhou(ctx, res, $"[Limpeza] {oQue}: nao foi possivel apagar '{caminho}' ({motivo}: {ex.Message}). Tentara de novo no proximo boot.");
                }
                return false;
            }
        }

        // Confere que nenhum arquivo da pasta esta em uso antes de apagar tudo.
        private static bool ApagarPastaVerificada(ContextoLimpeza ctx, ResultadoLimpeza res, string pasta, string oQue)
        {
            try
            {
                if (!Directory.Exists(pasta)) return true;

                foreach (string arquivo in Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories))
                {
                    // Opening every file with FileShare.None is a probe. One file in use throws
                    // IOException, and the catch below then reports the folder as in use. This
                    // happens before anything is deleted, so a folder in use is not left half
                    // removed.
                    using var aberto = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.None, 1);
                }

                Directory.Delete(pasta, recursive: true);

                if (Directory.Exists(pasta))
                {
                    Falhou(ctx, res, $"[Limpeza] {oQue}: '{pasta}' continua existindo depois de apagar.");
                    return false;
                }

                res.Removidos++;
                Registrar(ctx, res, "[Limpeza] " + oQue + " removido: " + pasta);
                return true;
            }
            catch (Exception ex)
            {
                string motivo = ex is IOException ? "em uso por outro processo" : ex.GetType().Name;
                Falhou(ctx, res, $"[Limpeza] {oQue}: nao foi possivel apagar '{pasta}' ({motivo}: {ex.Message}). Tentara de novo no proximo boot.");
                return false;
            }
        }

        // Le o arquivo mesmo com outro processo com ele aberto.
        private static string LerTextoSemTravar(string caminho)
        {
            using var stream = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var leitor = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return leitor.ReadToEnd();
        }

        // ---------------------------------------------------------------------
        // Executavel diretamente na pasta (comparacao da pasta inteira, nao
        // StartsWith: "...\launcher" x "...\launcher_temp").
        public static bool ExecutavelEstaNaPasta(string caminhoExe, string pasta)
        {
            if (string.IsNullOrWhiteSpace(caminhoExe) || string.IsNullOrWhiteSpace(pasta)) return false;

            try
            {
                // The trailing separator is trimmed from both sides so that "C:\x\" and "C:\x"
                // compare equal.
                string dir = ShortcutService.NormalizarCaminho(Path.GetDirectoryName(Path.GetFullPath(caminhoExe))!)
                    .TrimEnd(Path.DirectorySeparatorChar);
                string alvo = ShortcutService.NormalizarCaminho(Path.GetFullPath(pasta)).TrimEnd(Path.DirectorySeparatorChar);

                return dir.Equals(alvo, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // O executavel esta em <InstallPath>\Launcher (do registro), ou numa pasta
        // "Launcher" cuja pasta-mae tem o marcador .installed.
        public static bool DeveAutoAtualizar(string caminhoExe, string? installPathRegistrado)
        {
            if (string.IsNullOrWhiteSpace(caminhoExe)) return false;

            if (!string.IsNullOrWhiteSpace(installPathRegistrado) &&
                ExecutavelEstaNaPasta(caminhoExe, Path.Combine(installPathRegistrado, "Launcher")))
                return true;

            try
            {
                string dir = ShortcutService.NormalizarCaminho(Path.GetDirectoryName(Path.GetFullPath(caminhoExe))!)
                    .TrimEnd(Path.DirectorySeparatorChar);

                // The fallback needs the exe's folder to be named Launcher, and its parent folder
                // to contain a .installed file.
                if (!Path.GetFileName(dir).Equals("Launcher", StringComparison.OrdinalIgnoreCase))
                    return false;

                string? raiz = Path.GetDirectoryName(dir);
                return raiz is not null && File.Exists(Path.Combine(raiz, ".installed"));
            }
            catch { return false; }
        }
        private static bool EstaDentroDe(string caminho, string pasta)
        {
            if (string.IsNullOrWhiteSpace(pasta)) return false;

            string c = ShortcutService.NormalizarCaminho(Path.GetFullPath(caminho));
            string p = ShortcutService.NormalizarCaminho(Path.GetFullPath(pasta)).TrimEnd(Path.DirectorySeparatorChar);
            // A separator is added to the folder prefix, so "...\PDV" does not contain
            // "...\PDV_old\x". The folder itself is not "inside" itself.
            return c.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SaoOMesmoArquivo(string a, string? b)
        {
            if (string.IsNullOrWhiteSpace(b)) return false;
            return string.Equals(
                ShortcutService.NormalizarCaminho(Path.GetFullPath(a)),
                ShortcutService.NormalizarCaminho(Path.GetFullPath(b)),
                StringComparison.OrdinalIgnoreCase);
        }

        private static void Registrar(ContextoLimpeza ctx, ResultadoLimpeza res, string linha)
        {
            res.Linhas.Add(linha);
            // A failing logger is ignored, so a cleanup step is never aborted by logging. The line
            // still goes into res.Linhas.
            try { ctx.Log(linha); } catch { }
        }

        private static void Falhou(ContextoLimpeza ctx, ResultadoLimpeza res, string linha)
        {
            res.Falhas++;
            Registrar(ctx, res, linha);
        }
    }
}
