using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Service.Shared;
using L = PDV_Launcher.Service.Shared.LimpezaService;

namespace PDV_Launcher.Tests;

/// <summary>
/// Testes da limpeza de residuos do launcher e do updater.
///
/// Montam um ambiente descartavel (pasta temp, desktop, menu, downloads e instalacao do
/// produto) e provam o ciclo inteiro contra o codigo real: sujar, rodar a limpeza e
/// conferir que so sai o que e nosso.
///
/// Nada toca na maquina de verdade: a seam (<see cref="L.Executar"/>) recebe pastas de mentira.
/// </summary>
public class LimpezaTests
{
    private const string NomeApp = "PDV GaldeLia Teste";

    // Relatorio do updater com um bloco "ERRO CRITICO" de verdade.
    private const string RelatorioComFalha =
        "[10:00:00] --- INICIO DA ATUALIZAÇÃO (V2.2): 07/10/2026 10:00:00 ---\n" +
        "[10:00:01] Args: --pid=1\n" +
        "[10:00:02] \n" +
        "!!! ERRO CRÍTICO !!!\n" +
        "System.IO.InvalidDataException: SHA-256 do pacote NÃO confere.\n" +
        "   em LauncherUpdater.Program.X()\n";

    private sealed class Cenario
    {
        public string Raiz = "";
        public string Desktop = "";
        public string Menu = "";
        public string Temp = "";
        public string Instalacao = "";
        public string Launcher = "";
        public string Downloads = "";
        public string ExeInstalado = "";   // o proprio executavel do processo de teste
        public List<string> Log = new();
        /// <summary>
        /// Every path in the context points inside the disposable root, so the service only ever
        /// sees fake folders.
        /// </summary>
        public ContextoLimpeza Ctx = new();
    }

    /// <summary>Monta o ambiente e devolve as pastas. O exe instalado e o proprio runtime do teste.</summary>
    private static Cenario Montar()
    {
        var c = new Cenario();
        // Each run gets its own root under the system temp folder, built from the first 8 hex
        // digits of a fresh GUID, so parallel or leftover runs never share folders and teardown
        // can delete the whole root with no risk.
        c.Raiz = Path.Combine(Path.GetTempPath(), "LimpTeste_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        c.Desktop = Path.Combine(c.Raiz, "desktop");
        c.Menu = Path.Combine(c.Raiz, "menu");
        c.Temp = Path.Combine(c.Raiz, "temp");
        c.Instalacao = Path.Combine(c.Raiz, "PDV GaldeLia");
        c.Launcher = Path.Combine(c.Instalacao, "Launcher");
        c.Downloads = Path.Combine(c.Raiz, "downloads");
        // The install root itself is not listed because creating the Launcher folder also creates
        // its parent.
        foreach (var d in new[] { c.Desktop, c.Menu, c.Temp, c.Launcher, c.Downloads })
            Directory.CreateDirectory(d);

        // The running test process stands in for the installed launcher, so a real image exists on
        // disk for the checks that compare a downloaded file against the installed one.
        c.ExeInstalado = Environment.ProcessPath!;
        c.Ctx = new ContextoLimpeza
        {
            NomeApp = NomeApp,
            DescricaoAtalho = "Inicia o PDV GaldeLia",
            PastaTemp = c.Temp,
            PastaDesktop = c.Desktop,
            PastasDeAtalhos = new[] { c.Desktop, c.Menu },
            AtalhosCanonicos = new[]
            {
                Path.Combine(c.Desktop, NomeApp + ".lnk"),
                Path.Combine(c.Menu, NomeApp + ".lnk")
            },
            PastaLauncher = c.Launcher,
            RaizInstalacao = c.Instalacao,
            ExecutavelLauncherInstalado = c.ExeInstalado,
            ExecutavelEmExecucao = null,
            IdadeMinimaResiduoTemp = TimeSpan.FromMinutes(10),
            TentativasEmUso = 1, // teste rapido
            Log = linha => c.Log.Add(linha)
        };
        return c;
    }

    private static void Desmontar(Cenario c)
    {
        // Teardown swallows errors: a file still locked at the end must not turn a passing test
        // into a crash of the whole self-test run.
        try { Directory.Delete(c.Raiz, true); } catch { /* lixo de teste nao derruba o autoteste */ }
    }

    /// <summary>
    /// A full 36-character GUID, matching the shape of the real package file names the cleanup
    /// looks for.
    /// </summary>
    private static string Guid36() => Guid.NewGuid().ToString();

    /// <summary>Envelhece uma pasta/arquivo para alem da idade minima (2h, sobra em relacao aos 10min).</summary>
    private static void EnvelhecerArquivo(string caminho)
        => File.SetLastWriteTime(caminho, DateTime.Now.AddHours(-2));

    /// <summary>
    /// Suja a maquina do teste com tudo que a limpeza deve saber tratar e com o que ela
    /// NAO pode tocar. Devolve os caminhos.
    /// </summary>
    private static (string RelatorioDesktop, string Sandbox, string ZipTemp, string Staging,
        string AtalhoMorto, string AtalhoVivo, string AtalhoAlheio, string ZipRecente, string EspelhoAntigo) SujarTudo(Cenario c)
    {
        // 1) Relatorio que o updater deixou no DESKTOP - com falha REAL dentro.
        var relDesktop = Path.Combine(c.Desktop, "RELATORIO_UPDATER.txt");
        File.WriteAllText(relDesktop, RelatorioComFalha);

        // 2) Sandbox do updater esquecido na temp, envelhecido como um run abandonado.
        var sandboxDir = Path.Combine(c.Temp, "PDV_Upd_Sand_ab12c");
        Directory.CreateDirectory(sandboxDir);
        var exeDesnecessario = Path.Combine(sandboxDir, "LauncherUpdater.exe");
        File.WriteAllText(exeDesnecessario, "fake");
        // Two hours is well past the 10-minute minimum age set in the context, so the entry is
        // clearly old however slow the test machine runs.
        EnvelhecerArquivo(exeDesnecessario);
        // The folder date is set on its own after the file is written, because writing the file
        // refreshes the directory's last-write time and would make it look fresh again.
        Directory.SetLastWriteTime(sandboxDir, DateTime.Now.AddHours(-2));

        // 3) Zip de pacote antigo esquecido na temp.
        var zipAntigo = Path.Combine(c.Temp, "launcher_pkg_" + Guid36() + ".zip");
        File.WriteAllText(zipAntigo, "zip");
        EnvelhecerArquivo(zipAntigo);

        // 4) Staging do updater esquecido.
        var staging = Path.Combine(c.Temp, "LauncherUpd_Stg_1a2b3c4d");
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Combine(staging, "pdv.exe"), "x");
        EnvelhecerArquivo(Path.Combine(staging, "pdv.exe"));
        // Same order as the sandbox: age the file first, then the folder, since creating the file
        // moves the folder's date forward.
        Directory.SetLastWriteTime(staging, DateTime.Now.AddHours(-2));

        // 3b) Contraprova: um zip RECENTE - o updater/launcher pode estar trabalhando
        // com ele AGORA. A limpeza so pode olhar para o passado.
        var zipRecente = Path.Combine(c.Temp, "launcher_pkg_" + Guid36() + ".zip");
        // Left with the current time, so it is under the 10-minute minimum age; if the cleanup
        // removed it, that would prove it ignores age.
        File.WriteAllText(zipRecente, "em andamento"); // data de agora

        // 5) Atalho do PDV APONTANDO para pasta que sumiu: tem que morrer.
        var atalhoMorto = Path.Combine(c.Desktop, "PDV GaldeLia (antigo).lnk");
        var pastaQueSumiu = Path.Combine(c.Raiz, "pasta_que_nao_existe_mais");
        // The shortcut carries the product description but its target folder does not exist, which
        // is the "ours and dead" case.
        ShortcutService.CriarAtalhoParaTeste(atalhoMorto, Path.Combine(pastaQueSumiu, "PDV_Launcher.exe"),
            c.Raiz, "Inicia o PDV GaldeLia", null);

        // 6) Atalho do PDV APONTANDO para outro exe do PDV que ainda EXISTE: nao morre.
        var exeExiste = Path.Combine(c.Raiz, "pdv.exe");
        File.WriteAllText(exeExiste, "vivo");
        var atalhoVivo = Path.Combine(c.Menu, "PDV Vivo.lnk");
        // Same description as ours, but the target file exists, so being ours alone must not be
        // enough to delete it.
        ShortcutService.CriarAtalhoParaTeste(atalhoVivo, exeExiste, c.Raiz, "Inicia o PDV GaldeLia", null);

        // 7) Atalho de outro programa, morto, que nao e do PDV: nao e tocado.
        var atalhoAlheio = Path.Combine(c.Desktop, "Outro Programa.lnk");
        // Dead target but a different description, so it must be treated as another program's
        // shortcut.
        ShortcutService.CriarAtalhoParaTeste(atalhoAlheio, Path.Combine(pastaQueSumiu, "OutroPrograma.exe"),
            c.Raiz, "Outro programa", null);

        // 7b) Espelho com o NOME ANTIGO dentro da pasta do launcher: nao pode ser
        // APAGADO pela limpeza.
        var espelhoAntigo = Path.Combine(c.Launcher, "PDV_Launcher.exe");
        // Holds the old executable name inside the launcher folder; the migration keeps this
        // mirror, so the cleanup must not treat it as leftover.
        File.WriteAllText(espelhoAntigo, "espelho");

        return (relDesktop, sandboxDir, zipAntigo, staging, atalhoMorto, atalhoVivo, atalhoAlheio, zipRecente, espelhoAntigo);
    }

    /// <summary>
    /// Maquina suja -> limpeza -> ficou exatamente como deve: o relatorio saiu do
    /// desktop e foi guardado na pasta do produto, residuos sumiram, e o que tem
    /// dono ou dono que manda ficar (atalho vivo, atalho alheio, espelho antigo,
    /// zip recente) continua onde esta.
    /// </summary>
    [AutoTeste]
    public bool Limpeza_EstadoSujo_FicaLimpoESoTiraOQueENosso()
    {
        var c = Montar();
        try
        {
            var s = SujarTudo(c);

            // Executar runs the full cycle (updater reports plus leftovers), unlike the narrower
            // entry points used in the other tests.
            var r = L.Executar(c.Ctx);
            foreach (var linha in r.Linhas)
                Console.WriteLine("   " + linha);

            // Reading the content back proves the report was moved with its text intact and not
            // just deleted and recreated.
            var relatorioGuardado = Path.Combine(c.Launcher, "updater_relatorio.txt");
            // Saiu do desktop e esta no lugar novo, com a falha REAL (SHA-256) dentro.
            bool relatorioSaiu = !File.Exists(s.RelatorioDesktop);
            bool estaNoLugarNovo = File.Exists(relatorioGuardado)
                                   && File.ReadAllText(relatorioGuardado).Contains("SHA-256 do pacote");
            // O operador e avisado da falha.
            bool operadorAvisado = r.AvisoParaOperador != null && r.AvisoParaOperador.Contains("SHA-256");

            bool sandboxSaiu = !Directory.Exists(s.Sandbox);
            bool zipSaiu = !File.Exists(s.ZipTemp);
            bool stagingSaiu = !Directory.Exists(s.Staging);
            bool atalhoMortoSaiu = !File.Exists(s.AtalhoMorto);

            bool atalhoVivoFica = File.Exists(s.AtalhoVivo);
            bool atalhoAlheioFica = File.Exists(s.AtalhoAlheio);
            bool zipRecenteFica = File.Exists(s.ZipRecente);
            bool espelhoAntigoFica = File.Exists(s.EspelhoAntigo);

            Console.WriteLine($"   relatorio saiu do desktop={relatorioSaiu} | guardado na pasta do produto={estaNoLugarNovo} | operador avisado={operadorAvisado}");
            Console.WriteLine($"   sandbox saiu={sandboxSaiu} zip saiu={zipSaiu} staging saiu={stagingSaiu} atalho morto nosso saiu={atalhoMortoSaiu}");
            Console.WriteLine($"   ficaram: zip recente={zipRecenteFica} atalho vivo={atalhoVivoFica} atalho morto alheio={atalhoAlheioFica} espelho do nome antigo={espelhoAntigoFica}");

            return relatorioSaiu && estaNoLugarNovo && operadorAvisado
                   && sandboxSaiu && zipSaiu && stagingSaiu && atalhoMortoSaiu
                   && zipRecenteFica && atalhoVivoFica && atalhoAlheioFica && espelhoAntigoFica
                   && r.Falhas == 0;
        }
        finally { Desmontar(c); }
    }

    /// <summary>
    /// Rodar de novo nao faz nada e nao quebra - e o mesmo exercicio do boot/update do
    /// dia a dia, repetido.
    /// </summary>
    [AutoTeste]
    public bool Limpeza_RodarDeNovo_NaoFazNadaENaoQuebra()
    {
        var c = Montar();
        try
        {
            SujarTudo(c);
            L.Executar(c.Ctx);

            // The log is cleared so the second pass has to be completely silent, not just free of
            // removals.
            c.Log.Clear();
            var r2 = L.Executar(c.Ctx);

            Console.WriteLine($"   2a passada: removidos={r2.Removidos} falhas={r2.Falhas} linhas de log={c.Log.Count} aviso={r2.AvisoParaOperador ?? "nenhum"}");
            // O aviso sai uma vez so: a 2a passada nao avisa de novo.
            return r2.Removidos == 0 && r2.Falhas == 0 && c.Log.Count == 0
                   && r2.AvisoParaOperador == null;
        }
        finally { Desmontar(c); }
    }

    /// <summary>
    /// Arquivo/pasta em uso nao apaga, nao LANCA excecao, registra falha - e na passada
    /// seguinte, se o cadeado sumiu, ai sim tira.
    /// </summary>
    [AutoTeste]
    public bool Limpeza_ArquivoEmUso_NaoApagaNaoLancaERegistraFalha()
    {
        var c = Montar();
        try
        {
            var s = SujarTudo(c);

            ResultadoLimpeza r1;
            // FileShare.None keeps an exclusive handle on a file inside the sandbox, so deleting
            // the folder must fail for as long as the using block runs.
            using (new FileStream(Path.Combine(s.Sandbox, "LauncherUpdater.exe"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // The lock is held only during this call; the checks after the block run with the
                // handle already closed.
                r1 = L.Executar(c.Ctx); // tem que rodar inteira apesar do cadeado
            }
            bool ficouIntacto = Directory.Exists(s.Sandbox) && File.Exists(Path.Combine(s.Sandbox, "LauncherUpdater.exe"));
            bool registrou = c.Log.Any(l => l.Contains("sandbox do updater") && l.Contains("em uso"));
            // The other entries must still go, which shows a single locked item does not stop the
            // rest of the pass.
            bool restoSaiu = !File.Exists(s.ZipTemp) && !File.Exists(s.AtalhoMorto) && !File.Exists(s.RelatorioDesktop);

            Console.WriteLine($"   sandbox intacto={ficouIntacto} | falha registrada com motivo={registrou} | resto limpou={restoSaiu} | falhas={r1.Falhas}");

            // Agora o cadeado foi solto: a passada seguinte termina o servico.
            var r2 = L.Executar(c.Ctx);
            bool sandboxSaiu = !Directory.Exists(s.Sandbox) && r2.Falhas == 0;
            Console.WriteLine($"   depois de soltar: sandbox saiu={!Directory.Exists(s.Sandbox)} falhas={r2.Falhas}");

            // At least one failure is required because the locked sandbox must be counted, not
            // skipped without notice.
            return ficouIntacto && registrou && restoSaiu && r1.Falhas >= 1 && sandboxSaiu;
        }
        finally { Desmontar(c); }
    }

    /// <summary>
    /// Instalador avulso esquecido em Downloads: tira o .exe e os arquivos que ele
    /// deixou junto (ns_config, log), arquivando o log na pasta do launcher - e nao
    /// quebra enquanto o instalador esta preso (lock).
    /// </summary>
    [AutoTeste]
    public bool Limpeza_InstaladorAvulso_SomeComOsCompanheirosELogFicaArquivado()
    {
        var c = Montar();
        try
        {
            var baixado = Path.Combine(c.Downloads, "PDV_Launcher_123.exe");
            // A byte-for-byte copy of the installed image is the evidence the service uses to
            // accept a downloaded file as ours.
            File.Copy(c.ExeInstalado, baixado, true); // mesma imagem do instalado = nosso por prova
            var config = Path.Combine(c.Downloads, "ns_config.bin");
            var log = Path.Combine(c.Downloads, "laucher_log.txt");
            File.WriteAllText(config, "cifrado");
            File.WriteAllText(log, "[07/10/2026 10:00:00] - log do instalador\n");
            // An unrelated file in Downloads; only the registered installer and the files left
            // beside it may go.
            File.WriteAllText(Path.Combine(c.Downloads, "foto.jpg"), "foto"); // alheio - nao pode tocar
            // The installer has to be registered first; the cleanup only acts on what was
            // recorded, not on a name pattern in Downloads.
            L.RegistrarInstaladorAvulso(c.Launcher, baixado, s => c.Log.Add(s));

            // Primeiro: com o instalador preso num lock, a limpeza NAO pode quebrar -
            // a pendencia fica e, no proximo ciclo sem o lock, tira tudo.
            ResultadoLimpeza r1;
            // Locking the installer must leave its companion files in place as well, and keep the
            // pending record for the next pass.
            using (new FileStream(baixado, FileMode.Open, FileAccess.Read, FileShare.None))
                r1 = L.LimparResiduos(c.Ctx);

            bool intacto = File.Exists(baixado) && File.Exists(config) && File.Exists(log);
            foreach (var l in c.Log) Console.WriteLine("   [log] " + l);
            Console.WriteLine($"   com instalador preso: tudo no lugar={intacto} falhas={r1.Falhas} pendencia mantida={File.Exists(Path.Combine(c.Launcher, "limpeza_pendente.txt"))}");

            var r2 = L.LimparResiduos(c.Ctx);
            foreach (var l in r2.Linhas) Console.WriteLine("   " + l);
            bool instaladorSaiu = !File.Exists(baixado);
            bool companheirosSairam = !File.Exists(config) && !File.Exists(log);
            bool logArquivado = File.Exists(Path.Combine(c.Launcher, "laucher_log.txt"))
                                && File.ReadAllText(Path.Combine(c.Launcher, "laucher_log.txt")).Contains("log do instalador");
            bool alheioFicou = File.Exists(Path.Combine(c.Downloads, "foto.jpg"));
            // Once the work is done, the pending record in the launcher folder has to be gone, or
            // every boot would try again.
            bool pendenciaLimpa = !File.Exists(Path.Combine(c.Launcher, "limpeza_pendente.txt"));

            Console.WriteLine($"   instalador saiu={instaladorSaiu} companheiros sairam={companheirosSairam} log arquivado={logArquivado} arquivo alheio ficou={alheioFicou} pendencia encerrada={pendenciaLimpa}");

            // Terceira: nada mais a fazer -> nada removido, nada registrado.
            c.Log.Clear();
            var r3 = L.LimparResiduos(c.Ctx);
            // The third pass proves a finished pending item is not processed a second time.
            bool pastaCheia = r3.Removidos == 0 && r3.Falhas == 0 && c.Log.Count == 0;

            return intacto && instaladorSaiu && companheirosSairam && logArquivado && alheioFicou && pendenciaLimpa && pastaCheia;
        }
        finally { Desmontar(c); }
    }

    /// <summary>
    /// Rede de seguranca: a limpeza nunca apaga um arquivo que o proprio launcher nao
    /// provou ser dele, nem o que esta em execucao.
    /// Protege contra instalador de outro fabricante com nome parecido.
    /// </summary>
    [AutoTeste]
    public bool Limpeza_NomeParecidoMasNaoENosso_NaoApaga()
    {
        var c = Montar();
        try
        {
            // "Registrado" por acidente apontando para um exe que NAO e nosso dentro de Downloads.
            var falso = Path.Combine(c.Downloads, "PDV_Launcher_999.exe");
            // Text content, so the file cannot match the installed image even though its name fits
            // the installer pattern.
            File.WriteAllText(falso, "sou de outro fabricante");
            L.RegistrarInstaladorAvulso(c.Launcher, falso, s => c.Log.Add(s));

            // E um nosso de verdade (mesma imagem do launcher) que esta em execucao.
            var nosso = Path.Combine(c.Downloads, "PDV_Launcher_555.exe");
            File.Copy(c.ExeInstalado, nosso, true);
            L.RegistrarInstaladorAvulso(c.Launcher, nosso, s => c.Log.Add(s));
            // The genuine copy is marked as running, so the running-executable check, not the
            // image check, is what must keep it.
            c.Ctx.ExecutavelEmExecucao = nosso;

            var r = L.LimparResiduos(c.Ctx);
            bool falsoFicou = File.Exists(falso);
            bool nossoFicou = File.Exists(nosso);
            // The refusal must be logged with the file's path so a wrongly registered entry can be
            // traced.
            bool motivoNoLog = c.Log.Any(l => l.Contains("NAO sera removido") && l.Contains(falso));

            Console.WriteLine($"   falso ficou={falsoFicou} em execucao ficou={nossoFicou} motivo no log={motivoNoLog} falhas={r.Falhas}");
            return falsoFicou && nossoFicou && motivoNoLog;
        }
        finally { Desmontar(c); }
    }

    /// <summary>
    /// Falha registrada do updater vira aviso para o operador UMA vez: o arquivo da falha
    /// e consumido e a segunda passada nao avisa de novo. Um arquivo pessoal no desktop
    /// que por acaso tem o nome do relatorio nao e tocado.
    /// </summary>
    [AutoTeste]
    public bool Limpeza_FalhaDoUpdater_ViraAvisoUmaVezESoUma()
    {
        var c = Montar();
        try
        {
            // O arquivo no formato do launcher: data|erro curto|caminho do relatorio.
            var aviso = Path.Combine(c.Launcher, "updater_falha.txt");
            // Fields are pipe-separated: date, short error, report path; the assertion looks for
            // the short error inside the warning.
            File.WriteAllText(aviso, "07/10/2026 10:00|SHA-256 do pacote NAO confere|" + Path.Combine(c.Launcher, "updater_relatorio.txt"));

            var pessoal = Path.Combine(c.Desktop, "RELATORIO_UPDATER.txt");
            // A personal file that happens to use the report's name; only a real updater failure
            // file may trigger a warning.
            File.WriteAllText(pessoal, "meu relatorio pessoal que por acaso tem esse nome");

            var r = L.TratarRelatoriosDoUpdater(c.Ctx);

            bool avisou = r.AvisoParaOperador != null && r.AvisoParaOperador.Contains("SHA-256");
            bool avisoConsumido = !File.Exists(aviso);
            bool logDaFalha = c.Log.Any(l => l.Contains("FALHOU") && l.Contains("SHA-256"));
            bool desktopIntocado = File.Exists(pessoal);

            // Segunda passada: o aviso ja foi dado.
            var r2 = L.TratarRelatoriosDoUpdater(c.Ctx);
            bool naoRepete = r2.AvisoParaOperador == null;

            Console.WriteLine($"   avisou={avisou} consumiu={avisoConsumido} log={logDaFalha} conteudo estranho ficou={desktopIntocado} nao repete={naoRepete}");
            return avisou && avisoConsumido && logDaFalha && desktopIntocado && naoRepete;
        }
        finally { Desmontar(c); }
    }

    /// <summary>
    /// A limpeza nunca toca em atalho CANONICO: esse e territorio do ShortcutService
    /// (repara mesmo morto). Se a limpeza tratasse como "nosso morto", apagaria o atalho
    /// que o boot acabou de consertar.
    /// </summary>
    [AutoTeste]
    public bool Limpeza_AtalhoCanonico_NaoETocadoPelaLimpeza()
    {
        var c = Montar();
        try
        {
            // Index 0 is the desktop canonical shortcut set in Montar; its target is dead on
            // purpose.
            var atalho = c.Ctx.AtalhosCanonicos[0];
            ShortcutService.CriarAtalhoParaTeste(atalho, Path.Combine(c.Raiz, "sumiu", "PDV_Launcher.exe"), c.Raiz, "Inicia o PDV GaldeLia", null);

            L.Executar(c.Ctx);

            // Only survival is checked; repairing the target is not part of this test.
            bool repa = File.Exists(atalho); // o ShortcutService e que conserta - aqui so confirmamos que a limpeza nao sumiu com ele
            Console.WriteLine($"   atalho canonico (mesmo morto) ficou para o ShortcutService consertar={repa}");
            return repa;
        }
        finally { Desmontar(c); }
    }

    /// <summary>
    /// O portao de auto-atualizacao: so se atualiza o launcher que roda de uma pasta
    /// instalada (com o marcador .installed); um .exe solto no desktop ou numa pasta
    /// 'Launcher' sem marcador nunca se atualiza por conta propria.
    /// </summary>
    [AutoTeste]
    public bool Portao_SoOLauncherInstaladoSeAtualiza()
    {
        // A raiz e normalizada para o nome longo; o caminho cru da temp pode chegar em 8.3.
        var raizTeste = Path.Combine(Path.GetTempPath(), "PortaoTeste_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            var raizCanonica = ShortcutService.NormalizarCaminho(Directory.CreateDirectory(raizTeste).FullName);
            var instalacao = Path.Combine(raizCanonica, "Desktop", "teste", "PDV GaldeLia");
            var launcher = Path.Combine(instalacao, "Launcher");
            Directory.CreateDirectory(launcher);
            // Marcador de pasta instalada.
            File.WriteAllText(Path.Combine(instalacao, ".installed"), "");
            var meuExe = Path.Combine(launcher, "pdv.exe");
            File.WriteAllText(meuExe, "x");
            // Loose copy next to the install, inside a folder also named Desktop, so the gate
            // cannot decide by the folder name alone.
            var exeSoltoNoDesktop = Path.Combine(raizCanonica, "Desktop", "PDV_Launcher_123.exe");
            File.WriteAllText(exeSoltoNoDesktop, "x");

            // O mesmo exe pelo caminho cru da temp (pode vir em 8.3) -> continua sendo atualizador.
            var meuExeEm8dot3 = Path.Combine(raizTeste, "Desktop", "teste", "PDV GaldeLia", "Launcher", "pdv.exe");

            bool instaladoComRegistro = LimpezaService.DeveAutoAtualizar(meuExe, instalacao);
            bool instaladoCom8dot3 = LimpezaService.DeveAutoAtualizar(meuExeEm8dot3, instalacao);
            // Sem registro: o marcador de instalada vale como prova.
            bool instaladoSemRegistroComMarcador = LimpezaService.DeveAutoAtualizar(meuExe, null);
            bool soltoNoDesktop = LimpezaService.DeveAutoAtualizar(exeSoltoNoDesktop, instalacao);
            bool soltoSemRegistro = LimpezaService.DeveAutoAtualizar(exeSoltoNoDesktop, null);
            // Pasta 'Launcher' SEM marcador -> bloqueia.
            bool pastaLauncherSoltaBloqueia = !LimpezaService.DeveAutoAtualizar(
                Path.Combine(Directory.CreateDirectory(Path.Combine(raizCanonica, "Launcher")).FullName, "pdv.exe"), null);

            Console.WriteLine($"   instalado (dentro de pasta Desktop), com registro: {instaladoComRegistro} (esperado True)");
            Console.WriteLine($"   instalado, caminho 8.3:                             {instaladoCom8dot3} (esperado True)");
            Console.WriteLine($"   instalado, sem registro (marcador .installed):     {instaladoSemRegistroComMarcador} (esperado True)");
            Console.WriteLine($"   solto no Desktop, produto instalado:               {soltoNoDesktop} (esperado False)");
            Console.WriteLine($"   solto, maquina limpa sem registro:                 {soltoSemRegistro} (esperado False)");
            Console.WriteLine($"   pasta 'Launcher' sem .installed:                   {!pastaLauncherSoltaBloqueia} (esperado False)");

            return instaladoComRegistro && instaladoCom8dot3 && instaladoSemRegistroComMarcador
                   && !soltoNoDesktop && !soltoSemRegistro && pastaLauncherSoltaBloqueia;
        }
        finally
        {
            // Cleanup failures are ignored here as well; the root is removed on every outcome.
            try { Directory.Delete(raizTeste, true); } catch { }
        }
    }
}
