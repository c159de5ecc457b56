/*
 * Uninstalls the application in two stages: in-process work, then a detached command script that
 * deletes files once this process has ended. The constructor resolves the install root (with a
 * default) and the uninstall registry key, and both are shared with every later step. The
 * uninstall button runs the steps in order: an optional zip backup, removing shortcuts and
 * registry keys, writing and launching the script, and exiting. The _arquivosDeDados list decides
 * both what is backed up and which files the script keeps when data is preserved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Views
{
    public partial class DesinstalarWindow : Window
    {
        /// <summary>
        /// Used for the default install folder and the shortcut file names, and, with spaces
        /// removed, for the uninstall registry key name.
        /// </summary>
        private const string NomeApp = "PDV GaldeLia";
        /// <summary>
        /// Supplies PastaApp, PastaLauncher and RaizInstalacao, which are read by both the backup
        /// and the removal script.
        /// </summary>
        private readonly AppPaths _paths;
        private readonly string _caminhoRegistro;

        public DesinstalarWindow()
        {
            InitializeComponent();

            // When no install path is recorded, this falls back to "<Program Files>\PDV GaldeLia",
            // so removal targets that folder.
            var caminhoInstalacao = SystemUtils.LerCaminhoInstalacao();
            if (string.IsNullOrWhiteSpace(caminhoInstalacao))
            {
                caminhoInstalacao = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), NomeApp);
            }
            _paths = new AppPaths(caminhoInstalacao);

            string nomeAppSemEspacos = NomeApp.Replace(" ", "");
            // Yields "Software\Microsoft\Windows\CurrentVersion\Uninstall\PDVGaldeLia", opened
            // under HKEY_CURRENT_USER in RemoverAtalhosERegistro.
            _caminhoRegistro = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{nomeAppSemEspacos}";
        }

        /// <summary>
        /// Changing this list changes both which files go into the backup and which files survive a
        /// data-preserving uninstall. The script matches these names case-insensitively on name
        /// plus extension.
        /// </summary>
        private static readonly string[] _arquivosDeDados = { "ns_config.bin", "config.ini", "pdv_database.db", ".installed" };

        private void ChkApagarDados_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate state
            // as unchecked.
            TxtAvisoBackup.Visibility = ChkApagarDados.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Exits with code 0 without removing anything.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => Environment.Exit(0);

        /// <summary>
        /// This is an async void handler, so every failure is caught here. The controls are
        /// disabled first so the process cannot be started twice.
        /// </summary>
        private async void DesinstalarButton_Click(object sender, RoutedEventArgs e)
        {
            BtnDesinstalar.IsEnabled = false;
            BtnCancelar.IsEnabled = false;
            ChkApagarDados.IsEnabled = false;
            PainelPerguntas.Visibility = Visibility.Collapsed;
            PainelProgresso.Visibility = Visibility.Visible;

            // Read once on the UI thread, before any await.
            bool apagarDados = ChkApagarDados.IsChecked == true;

            try
            {
                string caminhoBackup = null;
                if (apagarDados)
                {
                    AtualizarProgresso("Fazendo backup dos seus dados antes de apagar...");
                    // Runs on the thread pool so the window keeps updating. Backup comes before
                    // any removal, so a backup failure jumps to the catch and nothing has been
                    // deleted yet.
                    caminhoBackup = await Task.Run(() => GerarBackupDeDados());
                }

                AtualizarProgresso("Removendo atalhos e registro do Windows...");
                // Failures inside this call are only logged, so they do not abort the uninstall.
                RemoverAtalhosERegistro();

                AtualizarProgresso(apagarDados
                    ? "Removendo programa e dados..."
                    : "Removendo o programa (seus dados serão mantidos)...");

                string script = MontarScriptDeRemocao(apagarDados);
                // Not awaited: the script polls for this process ID and starts deleting only after
                // Environment.Exit below.
                DispararRemocaoExterna(script);

                if (!string.IsNullOrEmpty(caminhoBackup))
                {
                    AtualizarProgresso($"Backup salvo em: {caminhoBackup}");
                    // Keeps the backup path on screen for 2.5 seconds while the script keeps
                    // waiting.
                    await Task.Delay(2500);
                }
                // Ending the process releases the executable, which lets the script's wait loop
                // finish.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Desinstalar] Erro: {ex.Message}");
                MessageBox.Show($"Ocorreu um erro ao desinstalar: {ex.Message}\n\nTente novamente ou remova manualmente.", "Erro na Desinstalação", MessageBoxButton.OK, MessageBoxImage.Error);
                // If the failure happens after RemoverAtalhosERegistro, the shortcuts and registry
                // keys are already gone even though no files were deleted.
                Environment.Exit(1);
            }
        }

        private void AtualizarProgresso(string texto) => TxtProgresso.Text = texto;

        private string GerarBackupDeDados()
        {
            try
            {
                // Only files that exist are kept. For example, if only config.ini and
                // pdv_database.db are present, the zip gets two entries.
                var arquivos = _arquivosDeDados
                    .Select(nome => Path.Combine(_paths.PastaApp, nome))
                    .Where(File.Exists)
                    .ToList();

                if (arquivos.Count == 0)
                {
                    LauncherLogger.Log("[Desinstalar] Nenhum arquivo de dado encontrado para backup.");
                    // A null result tells the click handler to skip the "backup saved" message.
                    return null;
                }

                var docs = AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.MyDocuments);
                // The timestamp goes down to the second and is taken from local time.
                string nomeArquivo = $"PDV_Backup_Desinstalacao_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip";
                string caminhoBackup = Path.Combine(docs, nomeArquivo);

                using (ZipArchive zip = ZipFile.Open(caminhoBackup, ZipArchiveMode.Create))
                {
                    foreach (string arquivo in arquivos)
                        zip.CreateEntryFromFile(arquivo, Path.GetFileName(arquivo));
                }
                LauncherLogger.Log($"[Desinstalar] Backup de dados criado em: {caminhoBackup}");
                return caminhoBackup;
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Desinstalar] Falha ao gerar backup: {ex.Message}");
                // The original message is wrapped, and the click handler shows it and exits with
                // code 1 before anything is removed.
                throw new Exception($"Não foi possível criar o backup dos dados ({ex.Message}). Desinstalação cancelada para não perder informação.");
            }
        }

        /// <summary>
        /// Each of the three steps has its own try block, so one failure does not skip the others;
        /// failures are only logged.
        /// </summary>
        private void RemoverAtalhosERegistro()
        {
            try
            {
                var desktop = AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.DesktopDirectory);
                var atalhoDesktop = Path.Combine(desktop, $"{NomeApp}.lnk");
                if (File.Exists(atalhoDesktop)) File.Delete(atalhoDesktop);

                var menu = AmbienteDeTeste.PastaEspecial(Environment.SpecialFolder.Programs);
                var atalhoMenu = Path.Combine(menu, $"{NomeApp}.lnk");
                if (File.Exists(atalhoMenu)) File.Delete(atalhoMenu);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Desinstalar] Falha ao remover atalhos: {ex.Message}");
            }

            try
            {
                // Passing false means a key that is already missing is not treated as an error.
                Registry.CurrentUser.DeleteSubKeyTree(AmbienteDeTeste.ChaveRegistro(_caminhoRegistro), false);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Desinstalar] Falha ao remover chave de Uninstall: {ex.Message}");
            }

            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(AmbienteDeTeste.ChaveRegistro("SOFTWARE\\GaldeLia\\PDV"), false);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Desinstalar] Falha ao remover chave SOFTWARE\\GaldeLia\\PDV: {ex.Message}");
            }
        }

        /// <summary>
        /// Monta o script .cmd que realmente remove o programa. Precisa rodar depois que o
        /// desinstalador terminar (o .exe precisa estar liberado para ser apagado), por isso
        /// espera esse processo encerrar antes de começar a apagar.
        /// </summary>
        private string MontarScriptDeRemocao(bool apagarDados)
        {
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("chcp 65001 > NUL");
            sb.AppendLine(":espera");
            // The process ID is fixed into the script when it is built. find sets errorlevel 0
            // while tasklist still lists that ID.
            sb.AppendLine($"tasklist /fi \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" > NUL");
            // While the process is still listed, the script waits one second and checks again.
            sb.AppendLine("if not errorlevel 1 (timeout /t 1 /nobreak > NUL & goto espera)");
            // One extra second after the process is gone, before any deletion.
            sb.AppendLine("timeout /t 1 /nobreak > NUL");

            if (apagarDados)
            {
                // Removes the whole install root, data included; the backup was made beforehand in
                // this mode.
                sb.AppendLine($"rmdir /s /q \"{_paths.RaizInstalacao}\"");
            }
            else
            {
                // Apaga o launcher inteiro, mas preserva os arquivos de dados na pasta do app (banco de dados, config)
                sb.AppendLine($"if exist \"{_paths.PastaLauncher}\" rmdir /s /q \"{_paths.PastaLauncher}\"");
                sb.AppendLine($"if exist \"{_paths.PastaApp}\" (");
                sb.AppendLine($"  for %%F in (\"{_paths.PastaApp}\\*\") do (");
                // Builds a chain of conditions, one per data file, such as if /i not
                // "%%~nxF"=="config.ini". The del runs only when a file's name matches none of the
                // four.
                string condicoesPreserva = string.Join(" ", _arquivosDeDados.Select(a => $"if /i not \"%%~nxF\"==\"{a}\""));
                sb.AppendLine($"    {condicoesPreserva} del /q /f \"%%F\" 2>NUL");
                sb.AppendLine("  )");
                // Every subfolder of the app folder is removed, whatever it contains.
                sb.AppendLine($"  for /d %%D in (\"{_paths.PastaApp}\\*\") do rmdir /s /q \"%%D\" 2>NUL");
                sb.AppendLine(")");
                // rmdir without /s removes the root only if it is empty, so it stays when
                // preserved data remains; the error is hidden.
                sb.AppendLine($"rmdir \"{_paths.RaizInstalacao}\" 2>NUL");
            }

            // %~f0 is the script's own full path, so the script deletes itself last.
            sb.AppendLine("del /q /f \"%~f0\"");

            // A GUID in the name keeps each run's script file distinct.
            string caminhoScript = Path.Combine(AmbienteDeTeste.PastaTemp(), $"pdv_uninstall_{Guid.NewGuid()}.cmd");
            // UTF-8 sem BOM: depois do chcp 65001 o cmd lê o arquivo como UTF-8, e um BOM
            // quebraria o "@echo off".
            File.WriteAllText(caminhoScript, sb.ToString(), new UTF8Encoding(false));
            return caminhoScript;
        }

        private void DispararRemocaoExterna(string caminhoScript)
        {
            // With shell execution off and CreateNoWindow set, no console appears. The started
            // process is not awaited and keeps running after this one exits.
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{caminhoScript}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(startInfo);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down; any exception it raises is
            // swallowed.
            if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
        }
    }
}
