using PDV_Launcher.Service.Shared;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Runtime.InteropServices; // Adicionado: Para DllImport
using PDV_Launcher.Views;
using System.Diagnostics;
using PDV_Launcher.Tests; // Adicionado para o TestRunnerService

namespace PDV_Launcher;
/// <summary>
/// Ponto de entrada da aplicação Launcher (WPF).
/// Herda de Application e sobrescreve o método OnStartup para configurar o main frame
/// Controla o ciclo de vida don processo, modo de execução.
/// </summary>
public partial class App : Application
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    private const int ATTACH_PARENT_PROCESS = -1;
    /// <summary>
    /// This stays null on the test, preview and uninstall paths. On the normal path it is held for
    /// the life of the process.
    /// </summary>
    private System.Threading.Mutex? _mutex = null;

    /// <summary>Nome do Mutex do Launcher — ver AmbienteDeTeste.NomeDoMutex.</summary>
    public static string LauncherMutexName => AmbienteDeTeste.NomeDoMutex;


    /// <summary>
    /// Libera o Mutex para a nova instancia de Launcher provavelmente criada abrir, ou seja, "solta a trava" 
    /// </summary>
    public void LiberarMutexParaRelancar()
    {
        try
        {
            // ReleaseMutex throws if the calling thread does not own the mutex. The catch swallows
            // that, and the field is nulled regardless.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }
        catch { }
        _mutex = null;
    }


    /// <summary>
    /// Volta a segurar OMutex do Laucher (reverte LiberarMutexParaRelancar).
    /// </summary>
    public void ReassumirMutex()
    {
        // The createdNew flag is discarded here. If another instance took the name in the
        // meantime, this call does not detect it.
        try
        {
            // Tenta pegar a posse do mutex novamente silenciosamente
            _mutex = new System.Threading.Mutex(true, LauncherMutexName, out _);
        }
        catch { }
    }

/// <summary>
/// The handler is hooked in the constructor, before Run, so exceptions raised on the dispatcher
/// during OnStartup are covered too.
/// </summary>
public App()
    {
        // Hook for global exception handling in WPF
        this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
    }

    /// <summary>
    /// Ponto de Entrada da Aplicação.
    /// Chamada quando a aplicação inicia (Application.Run).
    /// </summary>
    /// <param name="e">Argumentos da linha de comando.</param>
    protected override async void OnStartup(StartupEventArgs e)
    {
        #region Tests Flags
        // --test-mode -> roda a bateria de testes headless e fecha com exit code
        if (e.Args.Any(arg => arg.Trim().Equals("--test-mode", StringComparison.OrdinalIgnoreCase)))
        {
            // A WPF process starts with no console. Attaching to the parent's console lets
            // Console.WriteLine reach the terminal that ran the command. The return value is
            // ignored, so output is silently lost when there is no parent console.
            AttachConsole(ATTACH_PARENT_PROCESS);

            Console.WriteLine("\n=======================================");
            Console.WriteLine("🧪 LAUNCHER EM MODO DE TESTE (HEADLESS)");
            Console.WriteLine("=======================================");
            
            try
            {
                // Chama a bateria de testes e aguarda o resultado (true ou false)
                bool sucesso = await TestRunnerService.ExecutarBateriaDeTestes();

                Console.WriteLine($"\nFinalizando processo. Status: {(sucesso ? "SUCESSO" : "FALHA")}");
                
                // O Environment.Exit fecha o programa de console e passa o Status Code
                Environment.Exit(sucesso ? 0 : 1); 
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\n💀 ERRO FATAL NO RUNNER: {ex}");
                Environment.Exit(1);
            }
            // Environment.Exit ends the process on both branches above. This return only keeps the
            // compiler and readers from assuming the flow falls into the UI path below.
            return; // Trava absoluta! Impede que abra a tela do Launcher
        }

        // --preview-ui -> abre a Vitrine de Telas (MainWindow) sem checar update
        if (e.Args.Any(arg => arg.Trim().Equals("--preview-ui", StringComparison.OrdinalIgnoreCase)))
        {
            // The preview path skips the execution ceiling, elevation and the single-instance
            // mutex. It can therefore open beside a running Launcher.
            AttachConsole(ATTACH_PARENT_PROCESS);
            base.OnStartup(e);

            try
            {
                // The value is taken from an argument such as "--saida=C:\out" and becomes
                // "C:\out". The value is null when the argument is absent.
                var caminhoSaida = ObterValorArg("--saida", ref e);
                // força a abertura da MainWindow diretamente
                var vitrine = new MainWindow(caminhoSaida);
                vitrine.Show();
            }
            catch (Exception ex)
            {
                // imprime na cara se quebrar o XAML da MainWindow
                Console.WriteLine($"FALHA AO CONSTRUIR A JANELA: {ex.ToString()}");
                Console.Out.Flush();
                Environment.Exit(1);
            }
            return; // Travanago Main padrão para esta execução
        }

        // --desinstalar -> tela de desinstalacao dedicada.
        if (e.Args.Any(arg => arg.Trim().Equals("--desinstalar", StringComparison.OrdinalIgnoreCase)))
        {
            // Uninstall runs after elevation but never takes the mutex, so it does not block, and
            // is not blocked by, a running Launcher.
            if (!GarantirPrivilegioSeNecessario(e.Args)) { Current.Shutdown(); return; }

            base.OnStartup(e);

            var janela = new Views.DesinstalarWindow();
            janela.Show();
            return;
        }
        #endregion

        // ==========================================
        // ARMAR_TETO_ANTES_DO_UI_THREAD
        // ==========================================
        // Arma o teto de execução ANTES de o Mutex ser criado. Ver AmbienteDeTeste.
        AmbienteDeTeste.ArmarTetoDeExecucao();

        // ==========================================
        // COMPORTAMENTO PADRÃO (UI FLUIDA)
        // ==========================================

        // Se a pasta de instalação exige administrador (Program Files, etc.): eleva
        // ANTES de virar instância da instalação.
        if (!GarantirPrivilegioSeNecessario(e.Args)) { Current.Shutdown(); return; }

        // The mutex is created only after elevation is settled. A non-elevated process that
        // relaunches itself exits before claiming the name, which leaves it free for the elevated
        // copy.
        try
        {
            // 2. Cria o Mutex
            _mutex = new System.Threading.Mutex(true, LauncherMutexName, out bool createdNew);

            // A false createdNew means another process already holds this name, so this instance
            // must not continue.
            if (!createdNew)
            {
                // Se o Mutex já existe, encerramos esta nova instância imediatamente.
                MessageBox.Show("O Launcher do PDV GaldeLia já está em execução.", "Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
                Current.Shutdown();
                return; 
            }
        }
        catch (Exception ex)
        {
            // Any failure while creating the mutex aborts startup rather than risking two
            // instances.
            MessageBox.Show($"Ocorreu um erro ao verificar instâncias: {ex.Message}", "Erro de Inicialização", MessageBoxButton.OK, MessageBoxImage.Error);
            Current.Shutdown();
            return;
        }

        // 3. Continua o processamento normal do WPF (OnStartup)
        base.OnStartup(e);

        // 4. Abre a Janela Principal
        var mainWindow = new MainWindow();
        mainWindow.Show();
    }

    /// <summary>
    /// The split is limited to 2 parts, so any later '=' stays in the value. For example,
    /// "--saida=a=b" gives "a=b". Surrounding quotes and spaces are stripped, so "--saida=\"C:\x
    /// y\"" gives C:\x y. When several arguments match, the first one wins.
    /// </summary>
    private static string? ObterValorArg(string chave, ref StartupEventArgs e)
    {
        // Acha a string completa (ex: "--saida=C:\calc.exe")
        var argumentoCompleto = e.Args.FirstOrDefault(arg => arg.TrimStart().StartsWith(chave + "=", StringComparison.OrdinalIgnoreCase));

        // Se encontrou, divide no "=" e pega APENAS o que está depois (o caminho)
        return argumentoCompleto?.Split('=', 2)[1].Trim().Trim('"');
    }

    /// <summary>
    /// Se a pasta de instalação exige privilégio de administrador (Program Files e
    /// afins), relança este processo ELEVADO — antes de tocar em qualquer coisa — e
    /// devolve false para quem chamou encerrar este.
    ///
    /// Sem caminho de instalação registrado, avalia a pasta padrão de uma nova instalação.
    ///
    /// Se o operador recusa a permissão, o PDV não abre e isso é DITO — a alternativa
    /// que existe (reinstalar fora de Program Files) é entregue junto.
    /// </summary>
    private static bool GarantirPrivilegioSeNecessario(string[] args)
    {
        // With no recorded install path, the check runs against the folder a fresh install would
        // use. That way the first run elevates too when needed.
        var raiz = SystemUtils.LerCaminhoInstalacao();
        if (string.IsNullOrWhiteSpace(raiz))
            raiz = Path.Combine(ElevacaoService.ParentPadraoParaNovaInstalacao, "PDV GaldeLia");

        // An elevated process returns before the writability probe, so it never relaunches itself
        // in a loop.
        if (ElevacaoService.EstaElevado)                        // já é admin: segue direto
        {
            LauncherLogger.Log("[Elevacao] processo já elevado — seguindo sem pedir UAC de novo.");
            return true;
        }
        if (ElevacaoService.RaizEhGravavel(raiz)) return true;  // pasta acessível: nada a pedir

        LauncherLogger.Log($"[Elevacao] a instalação em '{raiz}' exige administrador para ser atualizada e para o PDV gravar o banco — pedindo elevação.");

        // All three outcomes return false, so the caller shuts this process down even when the
        // elevated copy started fine.
        switch (ElevacaoService.RelancarElevado(args))
        {
            case ResultadoRelance.Relancado:
                // A outra versão já foi relançada elevada — este processo só encerra.
                return false;

            // The operator declined the UAC prompt. They are told that nothing changed and what
            // the alternative is.
            case ResultadoRelance.RecusadoPeloOperador:
                MessageBox.Show(
                    "O PDV não foi aberto porque a permissão do Windows foi recusada.\n\n" +
                    $"Esta instalação está em uma pasta protegida do sistema:\n{raiz}\n\n" +
                    "Para abrir e atualizar o PDV a partir dessa pasta, o Windows exige confirmação de administrador. " +
                    "Nada foi alterado na máquina.\n\n" +
                    "Abra o PDV novamente e responda \"Sim\" à pergunta do Windows. Se esta máquina não tem senha de administrador, " +
                    "fale com o suporte: o PDV pode ser reinstalado em uma pasta do usuário, e aí não pergunta mais nada.",
                    "Permissão recusada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;

            // Any other result, including values added later, is treated as a failure.
            default: // ResultadoRelance.Falhou
                MessageBox.Show(
                    "Não foi possível obter a permissão de administrador que esta instalação exige.\n\n" +
                    $"Pasta da instalação:\n{raiz}\n\n" +
                    "Nada foi alterado na máquina. Fale com o suporte — o log do Launcher (laucher_log.txt) tem o detalhe técnico.",
                    "Não foi possível elevar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
        }
    }

    /// <summary>
    /// Handler que captura exceções não tratadas na UI.
    /// Essencial para o suporte técnico.
    /// </summary>
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Evita o crash padrão de "Your App Has Stopped Working"
        e.Handled = true;

        // Formata a mensagem detalhada para o log (Mensagem, Stack Trace e Inner Exception)
        string errorDetails =
            "===================== LAUNCHER CRASH REPORT =====================\n\n" +
            $"Um erro fatal e inesperado ocorreu no LAUNCHER:\n\n" +
            $"Mensagem: {e.Exception.Message}\n\n" +
            $"Rastreamento (Stack Trace):\n{e.Exception.StackTrace}\n\n";

        // Only one level of inner exception is reported. Deeper causes appear only in the outer
        // exception's message.
        if (e.Exception.InnerException != null)
        {
            errorDetails +=
                $"--- Causa Raiz (Inner Exception) ---\n" +
                $"Mensagem: {e.Exception.InnerException.Message}\n\n" +
                $"Rastreamento: {e.Exception.InnerException.StackTrace}\n";
        }
        errorDetails += "========================================================";

        // Registra no log global usando o Service
        try
        {
            // The log is written before the dialog, so the details persist even if the operator
            // closes the process at the dialog.
            LauncherLogger.Log(errorDetails);

            MessageBox.Show(
                $"Ocorreu um erro crítico no Launcher. Um log foi criado em {LauncherLogger.CaminhoDoLog}.",
                "Erro Fatal do Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception logEx)
        {
            // This path is reached if logging or the first dialog throws. The operator still sees
            // something before shutdown.
            MessageBox.Show($"Erro ao salvar log: {logEx.Message}", "Falha no Log", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Guarantees that the application terminates after the crash.
            Current.Shutdown();
        }
    }
}
