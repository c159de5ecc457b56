using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Shared;
using PDV_Launcher.Service.Launcher;
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Views;

namespace PDV_Launcher
{
    public partial class MainWindow : Window
    {
        private UpdateService? _launcherUpdateService;
        private PdvUpdateService? _pdvUpdateService;
        private CancellationTokenSource? _ctsDownload;
        // Tarefa de limpeza da máquina roda em paralelo; o sandbox de teste a aguarda ao final
        private Task? _limpezaEmAndamento;

        // Definição das rotas do projeto
        private AppPaths? _paths;
        // Nome fixo para o executável do launcher, independentemente do nome do instalador
        private const string NomeApp = "PDV GaldeLia";

        // Arquivo que define se é instalação válida ou pasta suja
        private const string NomeArquivoMarcador = ".installed";

        private readonly bool _modoVitrine;
        private readonly string? _pastaCapturaVitrine;

        private static string VersaoLauncher => (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0)).ToString();

        public MainWindow() : this(null, false) { }

        // Modo vitrine: abre a janela em estado de demonstração. O parâmetro
        // pastaCapturaVitrine, quando informado, faz a própria janela se fotografar
        // renderizando o visual tree direto, sem captura de tela do sistema operacional.
        internal MainWindow(string? pastaCapturaVitrine) : this(pastaCapturaVitrine, true) { }

        // Stopwatch é monotônico e fica imune a alteração de relógio do sistema operacional
        private readonly Stopwatch _globalWatch = new Stopwatch();

        /// <summary>
        /// InitializeComponent must run first because AplicarIdentidadeDoAmbiente and the theme
        /// read named elements and window resources.
        /// </summary>
        private MainWindow(string? pastaCapturaVitrine, bool modoVitrine)
        {
            InitializeComponent();
            _modoVitrine = modoVitrine;
            _pastaCapturaVitrine = pastaCapturaVitrine;
            AplicarIdentidadeDoAmbiente(AppConstants.AmbienteAtual);
            TxtVersao.Text = "Launcher v" + VersaoLauncher;
            ThemeManager.AplicarTemaSazonal(ChristmasDecorations, RootBorder, RootShadow);
            Title = modoVitrine ? $"PDV GaldeLia Launcher | v{VersaoLauncher} (Staging)" : "PDV GaldeLia Launcher";
            // Only one Loaded handler is attached, so the showcase mode never runs the update or
            // install flow.
            Loaded += modoVitrine ? new RoutedEventHandler(Vitrine_Loaded) : MainWindow_Loaded;
        }

        // Diferenciação visual do ambiente: o rótulo e a paleta do cromeado vêm do
        // nome do ambiente (o do build na abertura, o do manifesto depois que ele chega);
        // Produção usa os pincéis de produção, o resto os de teste.
        private void AplicarIdentidadeDoAmbiente(string ambienteManifesto)
        {
            // A prefix match without case makes "Produção", "Producao" and "PRODUÇÃO" all count as
            // production. Anything else, including "Desconhecido", gets the test palette.
            bool isProducao = ambienteManifesto
                .StartsWith("Produ", StringComparison.OrdinalIgnoreCase);
            // FindResource throws when the key is missing, so these resource keys must exist in
            // the window's resources.
            Brush pincel = (Brush)FindResource(
                isProducao ? "AmbienteProducaoBrush" : "AmbienteTesteBrush");
            Brush pincelSuave = (Brush)FindResource(
                isProducao ? "AmbienteProducaoSuaveBrush" : "AmbienteTesteSuaveBrush");
            // Texto com contraste folgado sobre fundo escuro
            Brush textoContraste = isProducao
                ? (Brush)FindResource("PincelAcentoClaro")
                : (Brush)FindResource("AmbienteTesteClaroBrush");
            // For example "Homologação" is shown as "HOMOLOGAÇÃO".
            TxtAmbiente.Text = ambienteManifesto.ToUpperInvariant();
            ChipAmbiente.BorderBrush = pincel;
            ChipAmbiente.Background = pincelSuave;
            TxtAmbiente.Foreground = textoContraste;
            BarraAmbiente.Background = pincel;
            // Vetores do monitor no tom claro de contraste
            GlifoPreenche.Fill = textoContraste;
            GlifoTraco.Stroke = textoContraste;
            GlifoCodigo.Stroke = textoContraste;
            GlifoRoda1.Fill = textoContraste;
            GlifoRoda2.Fill = textoContraste;
            DownloadProgressBar.Foreground = pincel;
            TimeRemainingText.Foreground = textoContraste;
        }

        // O parâmetro 'logar' controla se a etapa também vai para o arquivo de log.
        private void Narrar(string etapa, string detalhe, bool logar = true)
        {
            // Sempre atualiza visual
            AtualizarInterface(etapa, detalhe, true);
            
            // Só grava em arquivo se solicitado
            if (logar)
            {
                // Before the boot starts the stopwatch, and after it stops, entries carry "[INIT]"
                // instead of elapsed milliseconds.
                string prefixo = _globalWatch.IsRunning ? $"[{_globalWatch.ElapsedMilliseconds}ms]" : "[INIT]";
                LauncherLogger.Log($"[NARRADOR] {prefixo} {etapa}: {detalhe}");
            }
        }

        // --- BOOTSTRAP (Segurança e Configuração) ---

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Started first so every later log entry carries the elapsed time since the window
            // loaded.
            _globalWatch.Start();
            try
            {
                Narrar("Iniciando Sistema", "Preparando motores...");

                Narrar("Bootstrap", "Inicializando serviços de atualização...");
                // Instanciando serviço de atualização do Launcher.
                _launcherUpdateService = new UpdateService();
                // This must complete before CurrentManifest and CurrentLauncherVersion are read
                // below.
                await _launcherUpdateService.InitializeAsync();

                Narrar("Configuração", "Lendo manifesto do Launcher...");
                // Garante que os endpoints estão carregados antes de qualquer request
                ConfigService.LoadConfiguration();

                // Checker da rota de api do gatekeeper do projeto
                Narrar("Gatekeeper de Rotas", "Iniciando interceptação de rotas...");
                var configSync = new PDV_Launcher.Service.Launcher.ConfigSyncService();
                string urlAlvo = ConfigService.Current.UrlConfigPdv;
                Narrar("Gatekeeper", $"Alvo detectado: {urlAlvo}");
                Narrar("Gatekeeper", $"Baixando JSON de rotas da nuvem...");
                var swRota = System.Diagnostics.Stopwatch.StartNew();
                bool rotasAtualizadas = await configSync.AtualizarRotasDoPdvAsync();
                swRota.Stop();
                if (rotasAtualizadas) {
                    string caminhoBin = PastasDoLauncher.CaminhoNsConfig;
                    // This assumes AtualizarRotasDoPdvAsync left the file on disk when it returned
                    // true. If the file is absent, FileInfo.Length throws and boot ends in the
                    // fatal handler below.
                    long tamanho = new FileInfo(caminhoBin).Length;
                    Narrar("Gatekeeper Sucesso", $"JSON baixado e Criptografado (Legacy) em {swRota.ElapsedMilliseconds}ms.");
                    Narrar("Gatekeeper Detalhes", $"Arquivo gerado: {caminhoBin} ({tamanho} bytes).");
                } else {
                    Narrar("Gatekeeper Alerta", "Falha ao baixar rotas. O PDV usará o cache local ou fallback.");
                }

                _pdvUpdateService = new PdvUpdateService();
                
                // Without a manifest the environment is "Desconhecido", which the chrome paints
                // with the test palette.
                string ambiente = _launcherUpdateService.CurrentManifest?.Ambiente ?? "Desconhecido";
                Title = $"PDV GaldeLia | v{_launcherUpdateService.CurrentLauncherVersion} ({ambiente})";
                AplicarIdentidadeDoAmbiente(ambiente);

                Narrar("Ambiente", $"Operando em: {ambiente}");

                SystemUtils.LimparUpdaterResidual();
                Narrar("Self-Update", "Verificando se o Launcher precisa de atualização...");

                // Progress created on the UI thread posts each report back to it. A value of 42.6
                // is shown as "43%".
                var progressoLauncher = new Progress<double>(p =>
                {
                    AtualizarInterface("Atualizando Launcher", $"Baixando nova versão... {p:F0}%", false, p);
                });
                // Só o launcher instalado se auto-atualiza; um instalador avulso não.
                if ((!AmbienteDeTeste.Ativo || AmbienteDeTeste.AutoAtualizarEmTeste)
                    && LimpezaService.DeveAutoAtualizar(
                        Environment.ProcessPath, SystemUtils.LerCaminhoInstalacao()))
                    await _launcherUpdateService.CheckForLauncherUpdate(progressoLauncher);
                else
                    PDV_Launcher.Service.Shared.LauncherLogger.Log(
                        "[Self-Update] ignorado: este executavel nao e o launcher instalado " +
                        "(instalador avulso) - o launcher instalado se mantem sozinho.");

                // Se o UpdateService disparou uma atualização do Launcher, este processo não segue.
                if (_launcherUpdateService.ReiniciandoLauncher) return;

                // Migração do nome visível do atalho: só quando este executável está na
                // pasta Launcher da instalação registrada na máquina
                string raizRegistrada = SystemUtils.LerCaminhoInstalacao();
                // An empty or blank registered path yields no Launcher folder, so the migration is
                // skipped.
                string? pastaLauncherInstalada = string.IsNullOrWhiteSpace(raizRegistrada)
                    ? null : new PDV_Launcher.Models.AppPaths(raizRegistrada).PastaLauncher;
                if (LimpezaService.ExecutavelEstaNaPasta(
                    Environment.ProcessPath, pastaLauncherInstalada))
                    MigracaoNomeExecutavelService.MigrarEmBackground(NomeApp);
                else
                    PDV_Launcher.Service.Shared.LauncherLogger.Log(
                        "[MigracaoNome] ignorada neste boot: este executavel nao esta na " +
                        "pasta Launcher da instalacao (instalador avulso ou instalacao ainda inexistente).");

                // Heurística de marcador
                string? caminhoInstalado = SystemUtils.LerCaminhoInstalacao();

                // A valid installation needs a non-null path, an existing folder and the marker
                // file inside it.
                if (ValidarInstalacao(caminhoInstalado))
                {
                    Narrar("Instalação", "Instalação válida encontrada. Iniciando fluxo...");
                    // Instância de gerenciamento de rotas

                    _paths = new AppPaths(caminhoInstalado!);
                    await FluxoDeInicializacaoNormal();
                }
                else
                {
                    Narrar("Instalação", "Nenhuma instalação válida detectada. Iniciando Setup.");
                    // The progress window stays hidden while the setup dialogs are open; setup
                    // shows it again once the choices are made.
                    Hide();

                    await ExecutarInstalacaoPrimeiraVezAsync();
                }
            }
            catch (Exception ex)
            {
                // async void cannot pass exceptions to a caller, so every boot failure ends here:
                // logged in full, shown, then shutdown.
                LauncherLogger.Log($"ERRO FATAL: {ex}");
                MessageBox.Show("Erro fatal na inicialização: " + ex.Message, "Erro Fatal", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// This requires _paths, so it is only valid after an installation root has been chosen or
        /// validated.
        /// </summary>
        private ContextoLimpeza CriarContextoDeLimpeza() =>
            LimpezaService.CriarContextoDeProducao(
                NomeApp,
                "Inicia o PDV GaldeLia",
                _paths!.RaizInstalacao,
                _paths.PastaLauncher,
                _paths.ExecutavelLauncher);

        // Trata os relatórios do Updater e exibe na faixa de aviso o que o operador precisa saber
        private void MostrarAvisoDoUpdater()
        {
            // Uma falha neste tratamento de aviso nunca derruba a abertura do PDV
            try
            {
                var resultadoLimpeza = LimpezaService.TratarRelatoriosDoUpdater(CriarContextoDeLimpeza());
                // Blank parts are dropped; "A" with null gives "A". When both are blank the banner
                // stays hidden.
                var avisoCombinado = string.Join(" ", new[]
                {
                    _launcherUpdateService?.AvisoDaTrava,
                    resultadoLimpeza.AvisoParaOperador
                }.Where(t => !string.IsNullOrWhiteSpace(t)));
                if (!string.IsNullOrWhiteSpace(avisoCombinado))
                {
                    FaixaAviso.Text = avisoCombinado;
                    FaixaAviso.Visibility = Visibility.Visible;
                    PDV_Launcher.Service.Shared.LauncherLogger.Log("[AVISO] " + avisoCombinado);
                }
            }
            catch (Exception ex)
            {
                PDV_Launcher.Service.Shared.LauncherLogger.Log(
                    "[Limpeza] aviso do updater nao pôde ser tratado (ignorado, o produto segue): " + ex.Message);
            }
        }

        // Toda a limpeza de resíduos da máquina do operador roda em tarefa em background,
        // fora do caminho crítico de abertura. Falhas vão para o log e nunca para o produto.
        private void IniciarLimpezaDaMaquina()
        {
            try
            {
                // Um instalador avulso fora da instalação é anotado para remoção
                string exeInicio = Environment.ProcessPath!;
                // _paths must already be set, because this is reached only from the normal flow.
                if (LimpezaService.EhInstaladorAvulso(exeInicio, _paths!.RaizInstalacao))
                    LimpezaService.RegistrarInstaladorAvulso(_paths.PastaLauncher, exeInicio);
                // The task is kept so the sandbox can wait for it before closing.
                _limpezaEmAndamento = LimpezaService.LimparEmBackground(CriarContextoDeLimpeza());
            }
            catch (Exception ex)
            {
                PDV_Launcher.Service.Shared.LauncherLogger.Log(
                    "[Limpeza] nao foi iniciada (ignorado, o produto segue): " + ex.Message);
            }
        }


        /// Fluxo normal de inicialização (verifica atualizações, integridades)
        private async Task FluxoDeInicializacaoNormal()
        {
            if (_paths == null) return;

            MostrarAvisoDoUpdater();

            // Verifica saúde basica do disco antes de tudo
            Narrar("Integridade", "Verificando saúde dos arquivos...");
            bool isSane = true;
            string? corruptFile = null;
            try
            {
                 (isSane, corruptFile) = await IntegrityService.VerificarSanidadeBasicaAsync(_paths.PastaApp);
            }
            catch (Exception exIntegridade)
            {
                // Uma falha da verificação não derruba a abertura do PDV
                LauncherLogger.Log("[Integridade] Verificação falhou e foi ignorada: " + exIntegridade.Message);
                isSane = true;
                corruptFile = null;
            }

            // Repair is attempted only when the check names the corrupt file.
            if (!isSane && corruptFile != null)
            {
                Narrar("Reparo", $"Arquivo corrompido detectado: {Path.GetFileName(corruptFile)}");
                await Task.Delay(1000);

                if (BackupService.TentarRestauracaoAutomatica(_paths.PastaApp, corruptFile))
                {
                    Narrar("Reparo", "Backup restaurado com sucesso!");
                    await Task.Delay(1500);
                }
                else
                {
                    var resp = MessageBox.Show("Arquivo corrompido e sem backup. Deseja resetar a instalação?", "Erro Crítico", MessageBoxButton.YesNo, MessageBoxImage.Error);
                    if (resp == MessageBoxResult.Yes)
                    {
                        // Apaga o arquivo corrompido
                        try { File.Delete(corruptFile); } catch { }
                    }
                    else
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                }
            }

            // Backup padrão
            BackupService.ExecuteBackup(_paths.PastaApp);
            // Repara o atalho sem assumir o objetivo só porque o nome do arquivo parece certo
            ShortcutService.GarantirAtalhoApontandoPara(
                NomeApp, _paths.ExecutavelLauncher, _paths.PastaLauncher);
            // Limpeza da máquina do operador sai do caminho crítico da abertura
            IniciarLimpezaDaMaquina();

            // Update do PDV
            Narrar("Update PDV", "Consultando servidor de versões...");
            VersionInfo? infoVersaoRemota = null;
            bool isOffline = false;
            try
            {
                if (_pdvUpdateService != null)
                    infoVersaoRemota = await _pdvUpdateService.ObterInformacoesVersaoAsync();
            }
            catch (Exception ex)
            {
                // Any failure of the version query counts as offline. In that case the PDV starts
                // without the manifest integrity check or an update.
                LauncherLogger.Log($"Offline: {ex.Message}");
                isOffline = true;
            }

            if (isOffline)
            {
                Narrar("Offline", "Sem conexão. Iniciando modo offline.");
                await Task.Delay(1500);
                await IniciarPDV();
            }
            else
            {
                // Integridade robusta (Manifest check)
                var urlManifesto = infoVersaoRemota?.ManifestUrl ?? throw new Exception("URL Manifesto inválida");
                var check = await IntegrityService.VerifyPdvIntegrity(_paths.PastaApp, urlManifesto);
                
                // Se falhou integridade, forca re-download mesmo se versao for igual (reparo)
                await VerificarAtualizacoesPdvAsync(!check.IsSuccess, infoVersaoRemota!);
            }
        }


        // --- LÓGICA DO PDV ---
        private async Task VerificarAtualizacoesPdvAsync(bool forcarReparo, VersionInfo info)
        {
            if (_paths == null) return;

            if (!SystemUtils.GarantirPdvFechado())
            {
                MessageBox.Show("O PDV parece estar aberto. Por favor, feche-o para atualizar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return;
            }

            // A missing version file reads as "0.0.0", which treats the PDV as never installed.
            string versaoLocal = File.Exists(_paths.ArquivoVersaoLocal) ? await File.ReadAllTextAsync(_paths.ArquivoVersaoLocal) : "0.0.0";

            bool diff = VersionUtils.AreVersionsDifferent(versaoLocal, info.Version);

            // The PDV is updated when the versions differ, when repair is forced, or when its
            // executable is missing. It is never updated when the server gave no version; that
            // case goes to "Pronto" and launches as is.
            if ((diff || forcarReparo || !File.Exists(_paths.ExecutavelPdv)) && info.Version != null)
            {
                Narrar("Update", $"Nova versão disponível: {info.Version}. Iniciando download...");
                BtnPular.Visibility = Visibility.Visible;
                _ctsDownload = new CancellationTokenSource();

                var progresso = new Progress<double>(p =>
                {
                    AtualizarInterface("Baixando Atualização", $"Baixando arquivos... {p:F0}%", false, p);
                });

                try
                {
                    if (_pdvUpdateService == null || _launcherUpdateService == null) throw new Exception("Serviços não iniciados.");

                    // 1. Download
                    string zip = await _pdvUpdateService.DownloadUpdateAsync(info, progresso, _ctsDownload.Token, _paths);

                    // 2. Instala (Extract) - Passando a pasta App correta
                    Narrar("Instalação", "Aplicando arquivos...");
                    // Cancellation only covers the download. After this point the skip button is
                    // gone and the install cannot be interrupted by the operator.
                    BtnPular.Visibility = Visibility.Collapsed; // Não deixar cancelar após download
                    
                    await _pdvUpdateService.InstalarUpdateComPreservacaoAsync(zip, _paths.PastaApp);
                    
                    // 3. Reparos pós-Extract
                    // Atualiza o registro do desinstalador no Windows
                    PDV_Launcher.Service.PDV.ShortcutService.RegistrarDesinstaladorNoWindows(NomeApp, _paths.RaizInstalacao, _paths.ExecutavelLauncher, info.Version!);

                    // Atualiza versão local
                    await File.WriteAllTextAsync(_paths.ArquivoVersaoLocal, info.Version!);
                    
                    // Limpeza
                    try { File.Delete(zip); } catch { }

                    
                    // Sincroniza as configurações (gerador do ns_config.bin)
                    Narrar("Gatekeeper", "Renovando rotas com a versão recém-instalada...");
                    // The bool result is ignored here; this refresh is tied to the version that
                    // was just installed.
                    await new PDV_Launcher.Service.Launcher.ConfigSyncService().AtualizarRotasDoPdvAsync();
                    
                    Narrar("Concluído", "Sistema atualizado com sucesso!");
                    await Task.Delay(1000);
                    await IniciarPDV();
                }
                catch (OperationCanceledException)
                {
                    Narrar("Cancelado", "Usuário pulou atualização.");
                    await Task.Delay(1000);
                    await IniciarPDV();
                }
                catch (Exception ex)
                {
                    // Any other update failure shuts the launcher down without launching the PDV.
                    MessageBox.Show($"Erro update: {ex.Message}", "Erro de Atualização", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                }
            }
            else
            {
                Narrar("Pronto", "Sistema atualizado.");
                await IniciarPDV();
            }
        }

        // --- O GATILHO ÚNICO DE INICIALIZAÇÃO ---

        private async Task IniciarPDV()
        {
            if (_paths == null) return;

            // Em ambiente de teste o PDV real nunca abre: aguarda a limpeza da máquina e fecha.
            if (AmbienteDeTeste.Ativo)
            {
                Narrar("Sandbox", "Teste: PDV não é aberto. Aguardando a limpeza da máquina...");
                // The sandbox waits for whichever finishes first, the cleanup or 60 s. A fault in
                // the cleanup task is not rethrown here.
                if (_limpezaEmAndamento != null)
                    await Task.WhenAny(_limpezaEmAndamento, Task.Delay(TimeSpan.FromSeconds(60)));
                _globalWatch.Stop();
                Close();
                return;
            }

            var avisoService = new PDV_Launcher.Service.Launcher.AvisoService();

            // Cache local de aviso na abertura, sem esperar a API
            var (avisoCache, veioFresco, _) =
                await avisoService.ObterCacheParaBootAsync();

            var avisoParaExibir = avisoService.DecidirExibicao(avisoCache);
            if (avisoParaExibir is not null)
            {
                // O diálogo modal roda na thread do Dispatcher da janela
                if (Dispatcher.CheckAccess())
                {
                    ExibirAvisoEConfirmar(avisoService, avisoParaExibir, this);
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                        ExibirAvisoEConfirmar(avisoService, avisoParaExibir, this));
                }
            }

            // A troca de imagem ocorre fora do boot: o launcher já segue fluxo sem
            // esperar essa atualização.
            if (veioFresco)
            {
                // The item is captured before Task.Run so the background work uses the cache read
                // at this boot.
                var avisoParaImagem = avisoCache?.Aviso;
                // The task is discarded on purpose; launching the PDV never waits for the image.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await avisoService.AtualizarImagemAsync(avisoParaImagem);
                    }
                    catch (Exception exAviso)
                    {
                        // Fire-and-forget nunca deixa a exceção escapar sem tratamento
                        LauncherLogger.Log(
                            "[Aviso] Imagem em segundo plano falhou de forma inesperada (não deveria — AtualizarImagemAsync não lança): " + exAviso.Message);
                    }
                });
            }

            // Injeção para o PDV.
            Narrar("Boot", "Preparando injeção de dependências no PDV...");

            if (File.Exists(_paths.ExecutavelPdv))
            {
                // ----------------------------------------------------------------------
                // 1. INJEÇÃO DE CONFIGURAÇÃO (Desacoplado)
                // ---------------------------------------------------------------------
                try 
                {
                    string configSource = PastasDoLauncher.CaminhoNsConfig;
                    
                    if (File.Exists(configSource)) 
                    {
                        Narrar("Injeção", "Arquivo de rotas criptografado encontrado no Launcher.");

                        // Garante que a pasta Security do PDV exista
                        string pastaSecurityPdv = Path.Combine(_paths.PastaApp, "Security");
                        if (!Directory.Exists(pastaSecurityPdv)) Directory.CreateDirectory(pastaSecurityPdv);

                        // Copia o arquivo tanto para a raiz quanto para Security.
                        // Copy + exclusão controlada, nunca File.Move, que falharia entre volumes diferentes.
                        string destinoRaiz = Path.Combine(_paths.PastaApp, "ns_config.bin");
                        string destinoSec = Path.Combine(pastaSecurityPdv, "ns_config.bin");

                        // overwrite replaces a copy left by an earlier boot. If either copy
                        // throws, the outer catch only narrates the failure and the launch
                        // continues.
                        File.Copy(configSource, destinoRaiz, overwrite: true);
                        File.Copy(configSource, destinoSec, overwrite: true);

                        Narrar("Injeção", $"Rotas transplantadas para: {destinoSec}");

                        // Remove a origem quando ela não é um dos destinos. Caminhos
                        // normalizados (GetFullPath) evitam falso "diferente" por barra final ou caixa.
                        try
                        {
                            string origemNormalizada = Path.GetFullPath(configSource);
                            string destinoRaizNormalizado = Path.GetFullPath(destinoRaiz);
                            string destinoSecNormalizado = Path.GetFullPath(destinoSec);
                            bool origemEhResiduo =
                                !string.Equals(origemNormalizada, destinoRaizNormalizado, StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(origemNormalizada, destinoSecNormalizado, StringComparison.OrdinalIgnoreCase);
                            // The source is deleted only after both copies succeeded, and never
                            // when it resolves to one of the two destinations.
                            if (origemEhResiduo)
                            {
                                File.Delete(configSource);
                                Narrar("Injeção", $"Resíduo de execução fora da instalação removido (ns_config.bin original apagado após o transplante).");
                            }
                        }
                        catch (Exception exLimpeza)
                        {
                            // Falha na limpeza nunca bloqueia a abertura do PDV; fica registrada em log
                            LauncherLogger.Log(
                                $"[IniciarPDV] Falha ao limpar resíduo de ns_config.bin fora da instalação: {exLimpeza.Message}");
                        }
                    }
                    else 
                    {
                        Narrar("Alerta", "Arquivo 'ns_config.bin' não encontrado. PDV usará Fallback.");
                    }
                }
                catch (Exception ex)
                {
                    Narrar("Erro Injeção", $"Falha ao copiar config: {ex.Message}");
                }

                // ----------------------------------------------------------------------
                // 2. HANDSHAKE SEGURO (Envio de Credenciais Efêmeras)
                // ----------------------------------------------------------------------
                
                // Lendo versão para decidir o formato do handshake
                string versaoLocalStr = File.Exists(_paths.ArquivoVersaoLocal)
                    ? await File.ReadAllTextAsync(_paths.ArquivoVersaoLocal) : "0.0.0";
                    
                versaoLocalStr = versaoLocalStr.Trim();
                Version versaoInstalada = Version.TryParse(versaoLocalStr, out var v) ? v : new Version(0, 0, 0, 0);
                Version versaoCorte = new Version("2.0.0.0");

                string argumentos = "";

                if (versaoInstalada < versaoCorte)
                {
                    // -----------------------------------------------------------------
                    // CENÁRIO LEGADO (V1.x): APENAS O TOKEN NUMÉRICO NO FORMATO ANTIGO
                    // -----------------------------------------------------------------
                    Narrar("Compatibilidade", $"Handshake V1 (v{versaoInstalada}) — formato de argumentos sem URL da API...");
                    
                    // V1 uses DateTime ticks (an 18-digit number of 100 ns units) where V2 uses
                    // Unix seconds (about 10 digits). The two formats are not interchangeable, and
                    // the token must hash the same value that is sent in the first field.
                    long timestampLegacy = DateTime.UtcNow.Ticks; // Ticks para precisão V1
                    string chaveAntiga = "CHAVE_HANDSHAKE_PLACEHOLDER";
                    string tokenLegacy = PdvUpdateService.CalcularHashString($"{timestampLegacy}{chaveAntiga}");
                    
                    // Sem URL da API para não confundir o parser antigo
                    argumentos = $"{timestampLegacy};{tokenLegacy}";
                }
                else
                {
                    // -----------------------------------------------------------------
                    // CENÁRIO ATUAL (V2.x+): HANDSHAKE COM URL DA API INJETADA
                    // -----------------------------------------------------------------
                    Narrar("Segurança", $"Handshake V2 (v{versaoInstalada}) — formato de argumentos com URL da API...");
                    
                    long tsNovo = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    string chaveNova = "CHAVE_HANDSHAKE_PLACEHOLDER";
                    string tokenNovo = PdvUpdateService.CalcularHashString($"{tsNovo}{chaveNova}");
                    
                    // URL central de rotas priorizada, com fallback fixo
                    string urlApiPdv = ConfigService.Current.UrlApiPdv;
                    // A null or empty central URL falls back to the fixed default; otherwise the
                    // PDV would receive an empty third field.
                    if (string.IsNullOrEmpty(urlApiPdv))
                        urlApiPdv = "https://aux.example/endpoint_pdv/";
                    
                    // Formato canônico: <ts>;<token>;<url_api>
                    argumentos = $"{tsNovo};{tokenNovo};{urlApiPdv}";
                }

                Narrar("Lançamento", "Sincronizando injeção de segurança (Handshake)...");

                var psi = new ProcessStartInfo(_paths.ExecutavelPdv)
                {
                    Arguments = "\"" + argumentos + "\"", // Argumentos passados com aspas
                    UseShellExecute = true,
                    WorkingDirectory = _paths.PastaApp
                };

                try 
                {
                    Process? pdvProcess = Process.Start(psi);
                    if (pdvProcess != null) 
                    {
                        // The loop polls at most 50 times, about 100 ms apart, so it gives up
                        // after roughly 5 s. It stops early when the PDV exits or shows a window,
                        // and the launcher closes in every case.
                        int tentativas = 0;
                        while (tentativas < 50) 
                        {
                            try 
                            {
                                if (pdvProcess.HasExited) 
                                {
                                    LauncherLogger.Log("[Lançamento] PDV abortou a inicialização.");
                                    break;
                                }
                                
                                // Atualiza os metadados do processo para pegar handles tardios
                                pdvProcess.Refresh();
                                if (pdvProcess.MainWindowHandle != IntPtr.Zero) 
                                {
                                    LauncherLogger.Log("[Lançamento] Janela do PDV detectada na memória!");
                                    await Task.Delay(500); // Delay de estabilidade
                                    break; 
                                }
                            } 
                            catch (Exception ex) 
                            {
                                // A failed probe still counts as an attempt, so repeated errors
                                // cannot extend the 50-try limit.
                                LauncherLogger.Log($"[Lançamento - Ignorado] {ex.Message}");
                            }
                            
                            await Task.Delay(100);
                            tentativas++;
                        }
                    }
                } 
                catch (Exception ex) 
                {
                    LauncherLogger.Log($"[Erro Crítico] Falha ao iniciar o processo do PDV: {ex.Message}");
                    MessageBox.Show($"Erro ao iniciar o PDV:\n{ex.Message}", "Erro de Lançamento", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // This runs even when Process.Start failed or no window appeared; the launcher
                // never waits longer for the PDV.
                Narrar("Sucesso", "PDV no ar. Encerrando Launcher...");
                await Task.Delay(400);
                _globalWatch.Stop();
                Close();
            }
            else
            {
                MessageBox.Show("Executável não encontrado.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // UI do aviso: monta o diálogo modal e registra a confirmação
        // SOMENTE depois de o operador confirmar
        private static void ExibirAvisoEConfirmar(
            PDV_Launcher.Service.Launcher.AvisoService avisoService,
            PDV_Launcher.Models.AvisoItem aviso,
            Window possivelOwner)
        {
            string caminhoImagem = PDV_Launcher.Service.Launcher.AvisoService.CaminhoImagemLocal(aviso.Id);
            // Composição e aparência do aviso vêm do objeto baixado pela API
            var janela = new PDV_Launcher.Views.AvisoAtendimentoWindow(
                aviso.Id,
                aviso.Titulo,
                aviso.Texto,
                aviso.ExigeCiente,
                caminhoImagem,
                aviso.Composicao,
                aviso.TextoBotao,
                aviso.Alinhamento,
                aviso.TamanhoTexto,
                aviso.PosicaoTexto);
            // The confirmation is recorded only when the operator confirmed, so an unconfirmed
            // notice can be shown again.
            janela.ExibirEAguardarConfirmacao(possivelOwner);
            if (janela.Confirmado)
            {
                avisoService.RegistrarConfirmacao(aviso.Id);
            }
        }


        // Instalação inicial da aplicação quando a máquina ainda não tem uma instalação válida
        private async Task ExecutarInstalacaoPrimeiraVezAsync()
        {
            string exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath!);
            string rpoConfig = "";
            bool rpoMagicoDetectado = false;

            // RPO embutido no nome do instalador (PDV_Launcher_<RPO>)
            if (exeName.StartsWith("PDV_Launcher_", StringComparison.OrdinalIgnoreCase) && exeName.Length > "PDV_Launcher_".Length)
            {
                rpoConfig = exeName.Substring("PDV_Launcher_".Length);
                rpoMagicoDetectado = true;
            }

            // Em ambiente de teste a instalação segue sem janelas
            bool semJanelas = AmbienteDeTeste.Ativo;
            // In the test environment the test RPO is used only when the file name carried none.
            if (semJanelas && !rpoMagicoDetectado)
            {
                rpoConfig = AmbienteDeTeste.RpoDeTeste;
                rpoMagicoDetectado = true;
            }

            // 0. Escolha do local (Wizard)
            string parentPath;
            if (semJanelas)
            {
                parentPath = AmbienteDeTeste.PastaDeInstalacao;
            }
            else
            {
                var loc = new InstallLocationWindow();
                // ShowDialog returns bool?, and anything but true (cancel or closing the window)
                // ends the application before anything is written.
                if (loc.ShowDialog() != true)
                {
                    Application.Current.Shutdown();
                    return;
                }
                parentPath = loc.SelectedParentPath!;
            }
            
            // Centraliza toda a estrutura de diretórios baseada na raiz escolhida
            _paths = new AppPaths(Path.Combine(parentPath, NomeApp));

            if (rpoMagicoDetectado)
            {
                Narrar("Instalação Assistida", $"RPO '{rpoConfig}' detectado no instalador. Avançando...");
                await Task.Delay(1000);
            }
            else
            {
                var rpo = new RpoConfigWindow();
                if (rpo.ShowDialog() != true)
                {
                    Application.Current.Shutdown();
                    return;
                }
                rpoConfig = rpo.Rpo!;
            }

            bool isServerConfig;
            string hostnameMasterConfig;
            if (semJanelas)
            {
                // Instala como PDV único
                isServerConfig = false;
                hostnameMasterConfig = "";
            }
            else
            {
                var tefConfig = new TefConfigWindow();
                if (tefConfig.ShowDialog() != true)
                {
                    Application.Current.Shutdown();
                    return;
                }
                isServerConfig = tefConfig.IsServer;
                hostnameMasterConfig = tefConfig.HostnameMaster;
            }

            Show(); // Garante que a janela de progresso esteja visível

            Narrar("Instalação", rpoMagicoDetectado ? "Montando ambiente customizado..." : "Preparando ambiente limpo...");
            await Task.Delay(1000);

            try
            {
                // Detecção de dados de uma instalação anterior na pasta de destino,
                // que seriam apagados sem aviso
                var arquivosDeDadosEncontrados = LocalizarArquivosDeDadosExistentes(_paths.RaizInstalacao);

                // With no data files, the whole root is removed recursively without asking,
                // including anything else that was there.
                if (arquivosDeDadosEncontrados.Count == 0)
                {
                    // Caminho feliz: pasta de destino sem dados, nenhum diálogo aparece
                    LauncherLogger.Log("[Instalação] Pasta de destino sem arquivos de dados preexistentes. Instalação limpa, sem diálogo.");
                    if (Directory.Exists(_paths.RaizInstalacao)) Directory.Delete(_paths.RaizInstalacao, true);
                    Directory.CreateDirectory(_paths.PastaApp);
                    Directory.CreateDirectory(_paths.PastaLauncher);
                }
                else
                {
                    LauncherLogger.Log($"[Instalação] ALERTA: {arquivosDeDadosEncontrados.Count} arquivo(s) de dados encontrados em pasta que seria apagada sem confirmação: {string.Join(", ", arquivosDeDadosEncontrados.Select(Path.GetFileName))}. Abrindo diálogo de decisão.");
                    var nomesEncontrados = arquivosDeDadosEncontrados.Select(caminho => Path.GetFileName(caminho) ?? caminho).ToList();
                    var dialogoDados = new PDV_Launcher.Views.InstalacaoDetectaDadosWindow(nomesEncontrados);
                    bool? resultadoDialogo = dialogoDados.ShowDialog();

                    // Closing the dialog counts as Cancelar. Nothing has been deleted at this
                    // point.
                    if (resultadoDialogo != true || dialogoDados.Resultado == PDV_Launcher.Views.EscolhaInstalacaoComDados.Cancelar)
                    {
                        LauncherLogger.Log("[Instalação] Usuário cancelou a instalação ao ver dados de uma instalação anterior.");
                        Application.Current.Shutdown();
                        return;
                    }

                    if (dialogoDados.Resultado == PDV_Launcher.Views.EscolhaInstalacaoComDados.Preservar)
                    {
                        // Preserva os arquivos de dados e apaga só o resto
                        LauncherLogger.Log("[Instalação] Usuário escolheu PRESERVAR os dados da instalação anterior.");
                        PreservarDadosEDeletarResto(_paths.RaizInstalacao, arquivosDeDadosEncontrados);
                        Directory.CreateDirectory(_paths.PastaApp);
                        Directory.CreateDirectory(_paths.PastaLauncher);
                    }
                    else
                    {
                        // Apagar tudo: gera antes um backup ZIP dos arquivos de dados
                        LauncherLogger.Log("[Instalação] Usuário confirmou (com segunda confirmação) APAGAR TUDO. Gerando backup antes de apagar...");
                        string caminhoBackup;
                        try
                        {
                            // The backup comes before any deletion; if it fails, the install
                            // aborts with the folder untouched.
                            caminhoBackup = GerarBackupDeDados(arquivosDeDadosEncontrados);
                        }
                        catch (Exception exBackup)
                        {
                            LauncherLogger.Log($"[Instalação] FALHA ao gerar backup — instalação ABORTADA para não perder dados: {exBackup.Message}");
                            MessageBox.Show($"Não foi possível criar o backup de segurança dos seus dados ({exBackup.Message}).\n\nA instalação foi cancelada para não colocar seus dados em risco. Tente novamente ou faça uma cópia manual da pasta antes de prosseguir.",
                                "Erro ao gerar backup", MessageBoxButton.OK, MessageBoxImage.Error);
                            Application.Current.Shutdown();
                            return;
                        }
                        LauncherLogger.Log($"[Instalação] Backup salvo em: {caminhoBackup}. Apagando pasta de instalação anterior...");
                        Directory.Delete(_paths.RaizInstalacao, true);
                        Directory.CreateDirectory(_paths.PastaApp);
                        Directory.CreateDirectory(_paths.PastaLauncher);
                    }
                }

                Narrar("Download", "Obtendo a versão mais recente...");
                
                // Unlike the normal boot, a failing version query here is not treated as offline;
                // it aborts the install through the catch below.
                if (_pdvUpdateService == null) throw new Exception("Serviço de PDV não iniciado.");
                var info = await _pdvUpdateService.ObterInformacoesVersaoAsync();

                _ctsDownload = new CancellationTokenSource();
                var prog = new Progress<double>(p => { 
                    AtualizarInterface("Baixando Sistema", $"Download em andamento... {p:F0}%", false, p); 
                });

                string zip = await _pdvUpdateService.DownloadUpdateAsync(info, prog, _ctsDownload.Token, _paths);
                Narrar("Configurando", "Descompactando arquivos...");
                await _pdvUpdateService.InstalarUpdateComPreservacaoAsync(zip, _paths.PastaApp);

                // Salva as escolhas de rede da instalação
                try 
                {
                    var networkConfig = new { Host = hostnameMasterConfig, IsServer = isServerConfig, Date = DateTime.Now };
                    string jsonNet = JsonSerializer.Serialize(networkConfig);
                    await File.WriteAllTextAsync(Path.Combine(_paths.PastaApp, "network_setup.json"), jsonNet);
                }
                catch (Exception ex) {
                    // Failing to save the network choices does not abort the install.
                    LauncherLogger.Log($"[Instalação] Erro ao salvar config de rede: {ex.Message}");
                }

                File.Copy(Environment.ProcessPath!, _paths.ExecutavelLauncher, true);
                // Written as "[Config]\nRPO=ABC" for an RPO of "ABC".
                await File.WriteAllTextAsync(Path.Combine(_paths.PastaApp, "config.ini"), $"[Config]\nRPO={rpoConfig}");
                await File.WriteAllTextAsync(_paths.ArquivoVersaoLocal, info.Version!);

                // The marker is written only after the download, install, version file and
                // registry path have succeeded. ValidarInstalacao checks this marker, so a failure
                // before this point makes the next start run setup again.
                SystemUtils.SalvarCaminhoInstalacao(_paths.RaizInstalacao);
                File.Create(Path.Combine(_paths.RaizInstalacao, NomeArquivoMarcador)).Close();

                // O atalho aponta para o launcher desta instalação
                PDV_Launcher.Service.PDV.ShortcutService.GarantirAtalhoApontandoPara(
                    NomeApp, _paths.ExecutavelLauncher, _paths.PastaLauncher);

                // Versao instalada e lida do info; fallback "1.0.0" so' quando ausente
                string versaoInstalada = info.Version ?? "1.0.0";
                PDV_Launcher.Service.PDV.ShortcutService.RegistrarDesinstaladorNoWindows(NomeApp, _paths.RaizInstalacao, _paths.ExecutavelLauncher, versaoInstalada);

                string exeInstalado = _paths.ExecutavelLauncher;
                string exeAtual = Environment.ProcessPath!;

                // Instalador que não é o launcher instalado: fica anotado para remoção
                // pelo produto instalado
                bool ehOutroArquivo = !PDV_Launcher.Service.PDV.ShortcutService.NormalizarCaminho(exeAtual)
                    .Equals(PDV_Launcher.Service.PDV.ShortcutService.NormalizarCaminho(exeInstalado), StringComparison.OrdinalIgnoreCase);
                if (ehOutroArquivo)
                {
                    Narrar("Limpeza", "Anotando o instalador para remoção pelo produto instalado...");
                    LimpezaService.RegistrarInstaladorAvulso(
                        _paths.PastaLauncher, exeAtual);
                }

                PDV_Launcher.Service.Shared.LauncherLogger.Log(
                    $"[Instalação] concluída. Log do produto: {Path.Combine(_paths.PastaLauncher, LauncherLogger.NomeArquivoLog)}");
                PDV_Launcher.Service.Shared.LauncherLogger.AnexarAoLogDoProduto(_paths.PastaLauncher);
                // Sobra de trabalho do instalador: a pasta Launcher do produto é o endereço oficial
                PDV_Launcher.Service.Shared.PastasDoLauncher.LimparTrabalhoDoInstalador();

                // The installed copy starts next, finds the marker and takes the normal flow; this
                // setup process then exits.
                Process.Start(new ProcessStartInfo(exeInstalado)
                    { Arguments = PDV_Launcher.Service.Shared.AmbienteDeTeste.ArgumentosParaFilhos(), WorkingDirectory = _paths.PastaLauncher, UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro instalação: " + ex.Message, "Erro de Instalação", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }
        
        // --- UTILITÁRIOS UI E SISTEMA ---

        private void AtualizarInterface(string titulo, string status, bool indeterminado, double valorBarra = 0)
        {
            // Invoke is synchronous, so this can be called from any thread and returns once the UI
            // has the new text.
            Dispatcher.Invoke(() => {
                if (TitleText != null) TitleText.Text = titulo;
                if (StatusTextBlock != null) StatusTextBlock.Text = status;
                if (DownloadProgressBar != null) {
                    DownloadProgressBar.IsIndeterminate = indeterminado;
                    // Determinate mode updates the bar value and shows it as text, for example 58
                    // as "58%". Indeterminate mode clears the text.
                    if (!indeterminado) DownloadProgressBar.Value = valorBarra;
                }
                if (TimeRemainingText != null) {
                    TimeRemainingText.Text = indeterminado ? "" : $"{valorBarra:F0}%";
                }
            });
        }

        private void BtnPular_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled after the first click, so a cancel is requested only once.
            _ctsDownload?.Cancel();
            BtnPular.IsEnabled = false;
            Narrar("Cancelamento", $"Solicitação de cancelamento recebida...");
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not pressed, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private bool ValidarInstalacao(string? caminho)
        {
            return caminho != null && Directory.Exists(caminho) && File.Exists(Path.Combine(caminho, NomeArquivoMarcador));
        }

        /// <summary>
        /// Localiza os arquivos de dados de uma instalação anterior (os arquivos preservados
        /// pelo updater), primeiro na pasta App e, se ausentes ali, na raiz da instalação.
        /// </summary>
        private static List<string> LocalizarArquivosDeDadosExistentes(string raizInstalacao)
        {
            var encontrados = new List<string>();
            // A missing root gives an empty list, which leads to the clean-install path.
            if (!Directory.Exists(raizInstalacao)) return encontrados;

            string pastaApp = Path.Combine(raizInstalacao, "App");
            // Each preserved name is reported at most once, and the copy in App wins over the one
            // at the root.
            foreach (string nomeArquivo in PDV_Launcher.Service.PDV.PdvUpdateService.ArquivosPreservados)
            {
                string caminhoArquivo = Path.Combine(pastaApp, nomeArquivo);
                if (File.Exists(caminhoArquivo))
                {
                    encontrados.Add(caminhoArquivo);
                }
                else
                {
                    string caminhoNaRaiz = Path.Combine(raizInstalacao, nomeArquivo);
                    if (File.Exists(caminhoNaRaiz)) encontrados.Add(caminhoNaRaiz);
                }
            }
            return encontrados;
        }

        /// <summary>
        /// Gera um backup ZIP datado, em Documentos, dos arquivos de dados que serão apagados,
        /// antes de qualquer exclusão.
        /// </summary>
        private static string GerarBackupDeDados(List<string> arquivosEncontrados)
        {
            string pastaExport = PDV_Launcher.Service.Shared.AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.MyDocuments);

            // The name changes every second. ZipFile.Open in Create mode refuses an existing file,
            // and that failure aborts the install.
            string caminhoZip = Path.Combine(pastaExport, $"PDV_Backup_Instalacao_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            using (var zip = ZipFile.Open(caminhoZip, ZipArchiveMode.Create))
            {
                foreach (var arquivo in arquivosEncontrados)
                {
                    zip.CreateEntryFromFile(arquivo, Path.GetFileName(arquivo));
                }
            }

            return caminhoZip; // Caminho do .zip salvo com sucesso
        }

        /// <summary>
        /// Opção "Preservar": copia os arquivos em risco para uma pasta temporária, apaga a
        /// pasta de instalação inteira, recria a pasta App e restaura os arquivos nela.
        /// </summary>
        private static void PreservarDadosEDeletarResto(string raizInstalacao, List<string> arquivosEncontrados)
        {
            // A Guid-named folder keeps concurrent or leftover runs from sharing the temporary
            // copies.
            string pastaTemporaria = Path.Combine(PDV_Launcher.Service.Shared.AmbienteDeTeste.PastaTemp(), $"pdv_preservar_{Guid.NewGuid()}");
            Directory.CreateDirectory(pastaTemporaria);

            try
            {
                // 1) Salva os arquivos em risco (Copy, nunca Move)
                var arquivosSalvos = new List<(string nomeArquivo, string caminhoTemporario)>();
                foreach (var caminhoOriginal in arquivosEncontrados)
                {
                    string nomeArquivo = Path.GetFileName(caminhoOriginal);
                    string caminhoTemporario = Path.Combine(pastaTemporaria, nomeArquivo);
                    // All copies finish before anything is deleted, so a copy failure throws with
                    // the installation untouched.
                    File.Copy(caminhoOriginal, caminhoTemporario, overwrite: true);
                    arquivosSalvos.Add((nomeArquivo, caminhoTemporario));
                }

                // 2) Deleta tudo o que sobrou da instalação anterior
                Directory.Delete(raizInstalacao, true);

                // 3) Recria a pasta App
                string pastaAppNova = Path.Combine(raizInstalacao, "App");
                Directory.CreateDirectory(pastaAppNova);

                // 4) Restaura os arquivos preservados na pasta App
                foreach (var (nomeArquivo, caminhoTemporario) in arquivosSalvos)
                {
                    string caminhoDestino = Path.Combine(pastaAppNova, nomeArquivo);
                    File.Copy(caminhoTemporario, caminhoDestino, overwrite: true);
                    LauncherLogger.Log($"[Instalação] Arquivo de dado restaurado após preservação: {nomeArquivo}");
                }
            }
            finally
            {
                // This runs whether or not the steps above succeeded, and a failure to remove the
                // folder is ignored.
                try { Directory.Delete(pastaTemporaria, true); } catch { }
            }
        }

        // --- CAPTURA DE INTERFACE (VITRINE / STAGING) ---
        // A janela se desenha direto do visual tree e encerra o processo ao terminar.
        private async void Vitrine_Loaded(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("[vitrine] janela construída e carregada. Ambiente=Staging Versao=" + VersaoLauncher);
            System.Console.Out.Flush();
            try
            {
                // Fixed progress values give the captures a determinate bar.
                AtualizarInterface("Procurando atualizações", "Consultando servidor de versões...", false, 58);
                await Task.Delay(150);
                await CapturarAsync("normal");
                FaixaAviso.Text = "A API de distribuição não respondeu (falha de conexão) — o PDV abre normalmente, mas o Launcher pode estar desatualizado.";
                FaixaAviso.Visibility = Visibility.Visible;
                AtualizarInterface("Verificando arquivos", "Conferindo a integridade da instalação...", false, 84);
                await Task.Delay(150);
                await CapturarAsync("aviso");
                System.Console.WriteLine("[vitrine] OK — janela abriu, estado normal e aviso renderizaram.");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[vitrine] FALHOU EM RUNTIME: {ex}");
                System.Console.Out.Flush();
                // The exit code tells the caller the result: 1 on failure and 0 on success.
                Environment.Exit(1);
            }
            System.Console.Out.Flush();
            Environment.Exit(0);
        }

        // Fotografa a própria janela renderizando a árvore visual em memória,
        // sem depender da captura de tela do sistema.
        private async Task CapturarAsync(string nome)
        {
            // Without a capture folder the states are still rendered, but no image is written.
            if (string.IsNullOrWhiteSpace(_pastaCapturaVitrine)) return;
            // Deixa o Dispatcher esvaziar a fila antes da captura
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            await Task.Delay(120);
            Directory.CreateDirectory(_pastaCapturaVitrine);

            // Ceiling keeps fractional sizes from cropping the edge; 480.4 becomes 481.
            int largura = (int)Math.Ceiling(RootBorder.ActualWidth);
            int altura = (int)Math.Ceiling(RootBorder.ActualHeight);
            if (largura <= 0 || altura <= 0)
                throw new InvalidOperationException($"RootBorder sem tamanho renderizado ({largura}x{altura}) — a janela não chegou a desenhar.");

            // At 96 DPI one device-independent unit is one pixel.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(largura, altura, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // Drawing through a VisualBrush places RootBorder at the origin regardless of its
                // margin in the window.
                dc.DrawRectangle(new VisualBrush(RootBorder), null, new Rect(0, 0, largura, altura));
            }
            bmp.Render(dv);

            var codificador = new System.Windows.Media.Imaging.PngBitmapEncoder();
            codificador.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // For example "normal-Staging.png". File.Create overwrites an existing capture.
            string destino = Path.Combine(_pastaCapturaVitrine, $"{nome}-Staging.png");
            using (var fs = File.Create(destino)) codificador.Save(fs);
            System.Console.WriteLine($"[vitrine] captura {largura}x{altura} -> {destino}");
            System.Console.Out.Flush();
        }
    }
}
