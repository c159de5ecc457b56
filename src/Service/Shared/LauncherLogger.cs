/*
 * Appends timestamped lines to a log file in PastasDoLauncher.PastaDoLog. It can also merge that
 * log into a product's launcher folder, read it back and delete it. The path is computed on first
 * use and then cached, and every method except ClearLog swallows its errors so that logging never
 * breaks its caller.
 */
using System;
using System.IO;
using System.Windows;

namespace PDV_Launcher.Service.Shared
{
    public static class LauncherLogger
    {
        public const string NomeArquivoLog = "laucher_log.txt";

        /// <summary>
        /// Cached after the first access, so later changes to PastaDoLog do not move the log.
        /// </summary>
        private static string? _caminho;
        private static string LogFilePath =>
            _caminho ??= Path.Combine(PastasDoLauncher.PastaDoLog, NomeArquivoLog);

        public static string CaminhoDoLog => LogFilePath;

        public static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                // A line looks like `[05/03/2024 14:02:09] - message`.
                string linhaLog = $"[{DateTime.Now:dd/MM/yyyy HH:mm:ss}] - {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, linhaLog);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves the current log into the product's log under a header line, then deletes the
        /// source. Nothing happens when both paths are the same file or when there is no source
        /// log.
        /// </summary>
        public static void AnexarAoLogDoProduto(string pastaLauncherDoProduto)
        {
            try
            {
                string deStatus = LogFilePath;
                string paraProduto = Path.Combine(pastaLauncherDoProduto, NomeArquivoLog);
                if (string.Equals(Path.GetFullPath(deStatus), Path.GetFullPath(paraProduto), StringComparison.OrdinalIgnoreCase))
                    return;
                if (!File.Exists(deStatus)) return;

                string pedacoDeStatus = File.ReadAllText(deStatus);
                Directory.CreateDirectory(pastaLauncherDoProduto);
                File.AppendAllText(paraProduto,
                    $"----- log do instalador, anexado em {DateTime.Now:dd/MM/yyyy HH:mm:ss} -----{Environment.NewLine}" +
                    pedacoDeStatus + (pedacoDeStatus.EndsWith("\n") ? "" : Environment.NewLine));
                // The source is deleted after appending, so a later call does not copy the same
                // text again.
                File.Delete(deStatus);
            }
            catch (Exception) { }
        }

        public static string ReadLogContent()
        {
            try
            {
                // Returns a message text instead of throwing when the log is absent or unreadable.
                return File.Exists(LogFilePath) ? File.ReadAllText(LogFilePath) : "Log não encontrado.";
            }
            catch (Exception ex)
            {
                return "Erro ao ler log: " + ex.Message;
            }
        }

        public static void ClearLog()
        {
            try
            {
                if (File.Exists(LogFilePath)) File.Delete(LogFilePath);
            }
            catch (Exception ex)
            {
                // The only method that reports its failure, and it does so in a WPF message box.
                MessageBox.Show("Falha ao limpar log: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
