using System;
using System.IO;
using PDV_Launcher.Service.PDV;

namespace PDV_Launcher.Tests;

/// <summary>
/// Testes da migracao de nome de executavel no codigo real: monta a instalacao em pasta
/// temporaria, migra de verdade e le o alvo do atalho de volta.
/// </summary>
public class MigracaoNomeTests
{
    private const string NomeApp = "PDV GaldeLia Teste";

    private static string CriarPastaDeTeste()
    {
        // A unique folder per test, holding both executables and the shortcut, so migration never
        // touches the real install.
        var pasta = Path.Combine(Path.GetTempPath(), "MigNome_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>
    /// Fake executables differ in content and size per build, so a copy can be told from a stale
    /// file by comparing text and length.
    /// </summary>
    private static void EscreverFalsoExe(string caminho, string marcador, int tamanho)
    {
        // conteudo distinto por build, preenchido ate o tamanho pedido
        File.WriteAllText(caminho, marcador.PadRight(tamanho, 'x'));
    }

    /// <summary>
    /// Instalacao ANTIGA com atalho apontando para PDV_Launcher.exe. Depois da migracao
    /// o atalho aponta para pdv.exe.
    /// </summary>
    [AutoTeste]
    public bool Migracao_InstalacaoAntiga_ReapontaAtalhoParaNomeNovo()
    {
        var pasta = CriarPastaDeTeste();
        try
        {
            var velho = Path.Combine(pasta, "PDV_Launcher.exe");
            var novo = Path.Combine(pasta, "pdv.exe");
            var atalho = Path.Combine(pasta, NomeApp + ".lnk");
            EscreverFalsoExe(velho, "BUILD-VELHO", 100);
            EscreverFalsoExe(novo, "BUILD-NOVO", 200);

            // Se o atalho nao nasce apontando pro exe velho o SETUP ja esta errado e o
            // resto do teste nao provaria nada.
            ShortcutService.GarantirAtalhoNoCaminho(atalho, velho, pasta, "teste");
            var alvoAntesDaMigracao = ShortcutService.LerAlvoDoAtalho(atalho);
            if (!string.Equals(alvoAntesDaMigracao, velho, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"   SETUP FALHOU: o atalho nasceu apontando para '{alvoAntesDaMigracao}'");
                return false;
            }

            // The final false argument is passed the same way in every test here; its meaning
            // lives in the service.
            MigracaoNomeExecutavelService.Migrar(velho, NomeApp, new[] { atalho }, false);

            var alvoDepois = ShortcutService.LerAlvoDoAtalho(atalho);
            Console.WriteLine($"   atalho: '{alvoAntesDaMigracao}' -> '{alvoDepois}'");
            return string.Equals(alvoDepois, novo, StringComparison.OrdinalIgnoreCase);
        }
        finally { try { Directory.Delete(pasta, true); } catch { } }
    }

    /// <summary>Rodar a migracao duas vezes nao muda nada na 2a.</summary>
    [AutoTeste]
    public bool Migracao_RodarDuasVezes_NaoMudaNada()
    {
        var pasta = CriarPastaDeTeste();
        try
        {
            var velho = Path.Combine(pasta, "PDV_Launcher.exe");
            var novo = Path.Combine(pasta, "pdv.exe");
            var atalho = Path.Combine(pasta, NomeApp + ".lnk");
            EscreverFalsoExe(velho, "BUILD-VELHO", 100);
            EscreverFalsoExe(novo, "BUILD-NOVO", 200);
            // O atalho nasce APONTANDO pro exe velho.
            ShortcutService.GarantirAtalhoNoCaminho(atalho, velho, pasta, "teste");

            MigracaoNomeExecutavelService.Migrar(velho, NomeApp, new[] { atalho }, false);
            var depois1 = ShortcutService.LerAlvoDoAtalho(atalho);

            // 2a passada, agora rodando pelo nome novo.
            var relatorio2 = MigracaoNomeExecutavelService.Migrar(novo, NomeApp, new[] { atalho }, false);
            var depois2 = ShortcutService.LerAlvoDoAtalho(atalho);

            Console.WriteLine($"   1a passada -> '{depois1}'");
            Console.WriteLine($"   2a passada -> '{depois2}'");
            bool identica = relatorio2.Contains("atalho ja correto");
            Console.WriteLine($"   relatorio da 2a reconheceu atalho ja correto: {identica}");
            bool alcancaCanonico1 = string.Equals(depois1, novo, StringComparison.OrdinalIgnoreCase);
            bool alcancaCanonico2 = string.Equals(depois2, novo, StringComparison.OrdinalIgnoreCase);
            // The new executable must still exist after both passes, so the migration never
            // removes its own target.
            return alcancaCanonico1 && alcancaCanonico2 && identica && File.Exists(novo);
        }
        finally { try { Directory.Delete(pasta, true); } catch { } }
    }

    /// <summary>Instalacao nova (so pdv.exe): o atalho aponta para pdv.exe e o nome velho nao e criado.</summary>
    [AutoTeste]
    public bool Migracao_InstalacaoNova_NasceLimpaSemEspelho()
    {
        var pasta = CriarPastaDeTeste();
        try
        {
            var novo = Path.Combine(pasta, "pdv.exe");
            var espelho = Path.Combine(pasta, "PDV_Launcher.exe");
            EscreverFalsoExe(novo, "BUILD-NOVO", 200);
            var atalho = Path.Combine(pasta, NomeApp + ".lnk");

            // No shortcut exists yet; migration has to create it pointing at pdv.exe and must not
            // create the old-name mirror.
            MigracaoNomeExecutavelService.Migrar(novo, NomeApp, new[] { atalho }, false);
            var alvo = ShortcutService.LerAlvoDoAtalho(atalho);

            Console.WriteLine($"   atalho criado apontando para '{alvo}'");
            Console.WriteLine($"   nome velho NAO foi criado: {!File.Exists(espelho)}");

            return string.Equals(alvo, novo, StringComparison.OrdinalIgnoreCase)
                   && !File.Exists(espelho);
        }
        finally { try { Directory.Delete(pasta, true); } catch { } }
    }

    /// <summary>Espelho defasado vira copia do canonico, e a 2a passada o deixa em paz.</summary>
    [AutoTeste]
    public bool Migracao_EspelhoDefasado_EhAtualizadoComOBinarioAtual()
    {
        var pasta = CriarPastaDeTeste();
        try
        {
            var novo = Path.Combine(pasta, "pdv.exe");
            var espelho = Path.Combine(pasta, "PDV_Launcher.exe");
            EscreverFalsoExe(novo, "BUILD-NOVO", 200);
            // The mirror starts as a different, smaller build (100 bytes against 200) so that
            // equal content after migration proves it was copied over.
            EscreverFalsoExe(espelho, "BUILD-VELHO", 100);
            var atalho = Path.Combine(pasta, NomeApp + ".lnk");

            MigracaoNomeExecutavelService.Migrar(novo, NomeApp, new[] { atalho }, false);

            var conteudoNovo = File.ReadAllText(novo);
            var conteudoEspelho = File.ReadAllText(espelho);
            bool identico = conteudoNovo == conteudoEspelho;
            Console.WriteLine($"   espelho ficou identico ao canonico: {identico} ({new FileInfo(espelho).Length} bytes)");

            var relatorio = MigracaoNomeExecutavelService.Migrar(novo, NomeApp, new[] { atalho }, false);
            // The second run must recognize the mirror as identical and leave it alone, instead of
            // copying it again each boot.
            bool emPaz = relatorio.Contains("ja identico ao canonico");
            Console.WriteLine($"   2a passada deixou o espelho em paz: {emPaz}");
            return identico && emPaz;
        }
        finally { try { Directory.Delete(pasta, true); } catch { } }
    }

    /// <summary>Instalacao estrangeira (nome que nao e o antigo nem o novo): a migracao nao inventa arquivo.</summary>
    [AutoTeste]
    public bool Migracao_ExeComNomeEstranhoSemCanonico_NaoMexeEmNada()
    {
        var pasta = CriarPastaDeTeste();
        try
        {
            // A name that is neither the old nor the new one; migration must create no files and
            // no shortcut for it.
            var estranho = Path.Combine(pasta, "PDV_Instalador_RPO123.exe");
            EscreverFalsoExe(estranho, "INSTALADOR", 50);
            var atalho = Path.Combine(pasta, NomeApp + ".lnk");

            var relatorio = MigracaoNomeExecutavelService.Migrar(estranho, NomeApp, new[] { atalho }, false);

            bool nadaCriado = !File.Exists(Path.Combine(pasta, "pdv.exe")) && !File.Exists(Path.Combine(pasta, "PDV_Launcher.exe")) && !File.Exists(atalho);
            Console.WriteLine($"   nada foi criado: {nadaCriado}");
            Console.WriteLine($"   relatorio: {relatorio.Replace(Environment.NewLine, " | ")}");
            return nadaCriado && relatorio.Contains("Nada a migrar");
        }
        finally { try { Directory.Delete(pasta, true); } catch { } }
    }

    /// <summary>
    /// Se nao da pra criar o canonico (o nome dele esta ocupado, por exemplo), aborta ANTES
    /// de tocar no atalho - o atalho continua apontando para o exe que existe.
    /// </summary>
    [AutoTeste]
    public bool Migracao_SemConseguirCriarCanonico_AbortaSemMexerNoAtalho()
    {
        var pasta = CriarPastaDeTeste();
        try
        {
            var velho = Path.Combine(pasta, "PDV_Launcher.exe");
            EscreverFalsoExe(velho, "BUILD-VELHO", 100);
            // ocupa o nome do canonico com uma PASTA: a copia do exe falha
            Directory.CreateDirectory(Path.Combine(pasta, "pdv.exe"));
            var atalho = Path.Combine(pasta, NomeApp + ".lnk");
            ShortcutService.GarantirAtalhoNoCaminho(atalho, velho, pasta, "teste");

            var relatorio = MigracaoNomeExecutavelService.Migrar(velho, NomeApp, new[] { atalho }, false);
            var alvo = ShortcutService.LerAlvoDoAtalho(atalho);

            bool abortou = relatorio.Contains("ABORTADO");
            // The shortcut must still point to the old executable, which still exists, so the
            // launcher keeps working after an aborted migration.
            bool atalhoIntacto = string.Equals(alvo, velho, StringComparison.OrdinalIgnoreCase);
            Console.WriteLine($"   abortou com log explicito: {abortou}");
            Console.WriteLine($"   atalho continua funcionando (aponta para '{Path.GetFileName(alvo)}'): {atalhoIntacto}");
            return abortou && atalhoIntacto;
        }
        finally { try { Directory.Delete(pasta, true); } catch { } }
    }
}
