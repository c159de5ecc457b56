/*
 * Keeps rotating copies of the PDV folder's SQLite database and config.ini under Backups/, and
 * restores them when a file is found corrupted. ExecuteBackup writes a timestamped database copy
 * through CopiarBancoComConsistencia, duplicates it into PreAtualizacao/ named by installed
 * version, copies config.ini under the same timestamp, then trims old files with
 * CleanupOldBackups. TentarRestauracaoAutomatica walks those timestamped copies newest first,
 * accepting a database only if BancoEstaIntegro passes, and RestaurarBanco swaps it in while
 * moving the replaced file and its -wal/-shm into a timestamped Corrompidos/ folder.
 * Timestamp-based rotation relies on the yyyy-MM-dd_HH-mm-ss stamp, whose zero-padded
 * year-to-second fields make ordinal name order match time order.
 */
using Microsoft.Data.Sqlite;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.PDV
{
    public static class BackupService
    {
        /// <summary>
        /// Number of newest timestamped database copies CleanupOldBackups keeps; older ones are
        /// deleted only after a run that produced a new verified copy.
        /// </summary>
        private const int MaxDbBackupsToKeep = 7;
        /// <summary>
        /// Number of config copies kept; this rotation runs on every backup, whether or not the
        /// database was copied.
        /// </summary>
        private const int MaxConfigBackupsToKeep = 2;

        // PreAtualizacao/ guarda uma cópia consistente do banco por versão instalada;
        // Corrompidos/ guarda o banco substituído numa restauração automática.
        private const string PastaPreAtualizacao = "PreAtualizacao";
        private const string PastaCorrompidos = "Corrompidos";
        /// <summary>
        /// Number of PreAtualizacao/ files kept, ranked by parsed version rather than by name.
        /// </summary>
        private const int MaxPreAtualizacaoToKeep = 5;
        /// <summary>
        /// Number of quarantine folders kept in Corrompidos/, pruned after each restore.
        /// </summary>
        private const int MaxCorrompidosToKeep = 3;

        public static void ExecuteBackup(string pdvDirectory)
        {
            // These fixed names are the same ones TentarRestauracaoAutomatica and the integrity
            // checks look for, so renaming one here breaks restore matching.
            string dbPath = Path.Combine(pdvDirectory, "pdv_database.db");
            string configPath = Path.Combine(pdvDirectory, "config.ini");
            string backupFolderPath = Path.Combine(pdvDirectory, "Backups");

            // The outer catch only sees folder and config failures; database errors are caught
            // inside, so a failed database copy still lets config.ini be copied and rotated.
            try
            {
                Directory.CreateDirectory(backupFolderPath);
                // One stamp is shared by both copies of this run; with second resolution, two runs
                // in the same second replace each other's copies because both the copy and the
                // move overwrite.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

                // Set only after CopiarBancoComConsistencia returns, so the database rotation
                // never deletes older copies when no new verified one exists.
                bool copiouDb = false;
                if (File.Exists(dbPath))
                {
                    try
                    {
                        string backupDbPath = Path.Combine(backupFolderPath, "pdv_database_backup_" + timestamp + ".db");
                        CopiarBancoComConsistencia(dbPath, backupDbPath);
                        copiouDb = true;
                        // Runs after the verified copy exists, so PreAtualizacao/ receives a file
                        // that already passed quick_check; its own failures are logged inside and
                        // don't reset copiouDb.
                        GuardarPreAtualizacao(backupDbPath, pdvDirectory, backupFolderPath);
                    }
                    catch (Exception dbEx)
                    {
                        LauncherLogger.Log("AVISO: Falha ao criar backup do banco: " + dbEx.Message);
                    }
                }

                if (File.Exists(configPath))
                {
                    string backupConfigPath = Path.Combine(backupFolderPath, "config_backup_" + timestamp + ".ini");
                    File.Copy(configPath, backupConfigPath, true);
                }

                CleanupOldBackups(backupFolderPath, copiouDb);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("AVISO: Falha ao criar backup: " + ex.Message);
            }
        }

        /// <summary>
        /// Troca um banco corrompido pelo mais recente que passa em PRAGMA quick_check,
        /// preservando o conteúdo alterado (WAL/SHM) para análise forense.
        /// Retorna false se nenhum backup íntegro existir.
        /// </summary>
        public static bool TentarRestauracaoAutomatica(string pastaApp, string arquivoCorrompido)
        {
            string backupFolderPath = Path.Combine(pastaApp, "Backups");
            if (!Directory.Exists(backupFolderPath)) return false;

            // The extension alone chooses the family: a .db path restores from database copies,
            // anything else from config copies.
            bool restaurandoBanco = arquivoCorrompido.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
            string padraoBackup = restaurandoBanco ? "pdv_database_backup_*.db" : "config_backup_*.ini";

            // Ordinal descending order on the timestamped names puts the newest copy first.
            var backups = new DirectoryInfo(backupFolderPath)
                .GetFiles(padraoBackup)
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .ToList();

            foreach (var candidato in backups)
            {
                try
                {
                    // Only database candidates are checked; a config copy is accepted as is.
                    if (restaurandoBanco && !BancoEstaIntegro(candidato.FullName))
                    {
                        LauncherLogger.Log($"Backup {candidato.Name} não passou na verificação de integridade; tentando o anterior.");
                        continue;
                    }

                    if (restaurandoBanco)
                        RestaurarBanco(candidato.FullName, arquivoCorrompido, backupFolderPath);
                    else
                        File.Copy(candidato.FullName, arquivoCorrompido, true);

                    LauncherLogger.Log($"Backup restaurado: {candidato.Name}");
                    return true;
                }
                catch (Exception ex)
                {
                    // An exception while restoring a candidate ends the search with false rather
                    // than moving on to older candidates.
                    LauncherLogger.Log($"Erro ao restaurar backup {candidato.Name}: {ex.Message}");
                    return false;
                }
            }

            // Reached when no copies match the pattern or every database copy failed quick_check.
            return false;
        }

        /// <summary>
        /// Cópia consistente do banco pela API de backup do SQLite
        /// (<c>SqliteConnection.BackupDatabase</c>). A cópia é gravada num temporário,
        /// passa para <c>journal_mode=DELETE</c> (um arquivo único, sem <c>-wal</c>),
        /// é validada por <c>PRAGMA quick_check</c> e só então é movida para <c>destino</c>.
        /// Se a validação falhar, o temporário é descartado e a falha segue.
        /// </summary>
        public static void CopiarBancoComConsistencia(string dbOrigem, string destino)
        {
            // The temporary sits beside the destination, so the final File.Move stays within one
            // folder.
            string temporario = destino + ".tmp";
            try
            {
                // A leftover from an earlier failed run is removed so the backup writes into a
                // fresh file.
                if (File.Exists(temporario)) File.Delete(temporario);

                // The source is opened ReadWrite, not ReadOnly; with pooling off (see Conexao),
                // disposing these connections releases the file handles before the check and move
                // below.
                using (var origem = new SqliteConnection(Conexao(dbOrigem, SqliteOpenMode.ReadWrite)))
                using (var copia = new SqliteConnection(Conexao(temporario, SqliteOpenMode.ReadWriteCreate)))
                {
                    origem.Open();
                    copia.Open();
                    origem.BackupDatabase(copia); // bloqueio curto, página por página

                    // Deixa a cópia como um arquivo único, sem -wal/-shm.
                    using (var cmd = copia.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode=DELETE;";
                        cmd.ExecuteNonQuery();
                    }
                }

                // Checked after both connections are disposed, through a fresh read-only
                // connection to the temporary.
                if (!BancoEstaIntegro(temporario))
                    throw new InvalidOperationException("a cópia gerada não passou na verificação de integridade");

                // Publicação atômica: o destino só aparece depois que a cópia está pronta.
                File.Move(temporario, destino, true);
            }
            finally
            {
                // No caminho de erro o temporário não pode virar um arquivo que ninguém apaga.
                try { if (File.Exists(temporario)) File.Delete(temporario); } catch { }
            }
        }

        /// <summary>
        /// Pooling = false makes Dispose close the underlying SQLite handle, which the later
        /// File.Move, File.Delete and quarantine moves need in order to succeed on Windows.
        /// </summary>
        private static string Conexao(string caminho, SqliteOpenMode modo)
            => new SqliteConnectionStringBuilder
            {
                DataSource = caminho,
                Mode = modo,
                Pooling = false,
            }.ToString();

        /// <summary>
        /// True only when quick_check's first row reads "ok"; a file that can't be opened, isn't a
        /// database, or reports any problem yields false, since every exception maps to false.
        /// </summary>
        private static bool BancoEstaIntegro(string caminho)
        {
            try
            {
                using var cnn = new SqliteConnection(Conexao(caminho, SqliteOpenMode.ReadOnly));
                cnn.Open();
                using var cmd = cnn.CreateCommand();
                cmd.CommandText = "PRAGMA quick_check;";
                return string.Equals(Convert.ToString(cmd.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void RestaurarBanco(string backup, string dbDestino, string pastaBackup)
        {
            // Each restore gets its own timestamped quarantine folder, so earlier quarantined
            // files are kept unless two restores fall in the same second.
            string quarentena = Path.Combine(pastaBackup, PastaCorrompidos, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            Directory.CreateDirectory(quarentena);

            // O backup é copiado ao lado do banco antes de qualquer coisa ser movida.
            string pendente = dbDestino + ".restaurando";
            File.Copy(backup, pendente, true);

            // O banco atual vai para Corrompidos/ junto com seus -wal e -shm.
            foreach (string sufixo in new[] { "-wal", "-shm" })
            {
                // The sidecars move before the database so the old -wal isn't left next to the
                // restored file, where SQLite would apply it on the next open.
                string sidecar = dbDestino + sufixo;
                if (File.Exists(sidecar))
                    File.Move(sidecar, Path.Combine(quarentena, Path.GetFileName(sidecar)), true);
            }

            // A missing database is allowed; the restore then only places the copy.
            if (File.Exists(dbDestino))
                File.Move(dbDestino, Path.Combine(quarentena, Path.GetFileName(dbDestino)), true);

            File.Move(pendente, dbDestino); // rename atomico no mesmo diretorio

            // Runs after the swap and keeps the 3 newest quarantine folders by their timestamp
            // names.
            LimparPastasAntigas(Path.Combine(pastaBackup, PastaCorrompidos), MaxCorrompidosToKeep);
        }

        /// <summary>
        /// Guarda uma cópia do backup consistente recém-gerado, nomeada pela versão
        /// instalada, em PreAtualizacao/. Mantém as mais recentes por ordem de versão.
        /// </summary>
        private static void GuardarPreAtualizacao(string backupConsistente, string pdvDirectory, string backupFolderPath)
        {
            try
            {
                // Falls back to "desconhecida" when the version file is missing, unreadable or
                // fails the character check.
                string versao = LerVersaoInstalada(pdvDirectory);
                string pasta = Path.Combine(backupFolderPath, PastaPreAtualizacao);
                Directory.CreateDirectory(pasta);

                string destino = Path.Combine(pasta, "pre-atualizacao_v" + versao + ".db");
                string temporario = destino + ".tmp";
                // Copied under .tmp and then moved, so a partial copy never appears under a
                // pre-atualizacao_v*.db name; a second backup for the same version replaces the
                // earlier one.
                File.Copy(backupConsistente, temporario, true);
                File.Move(temporario, destino, true);

                // Keeps the 5 highest versions; equal versions (1.2.0 and 1.2.0-beta both rank as
                // 1.2.0) are then ordered by name, and names whose version won't parse rank as 0.0
                // and are the first deleted.
                foreach (var sobra in new DirectoryInfo(pasta).GetFiles("pre-atualizacao_v*.db")
                             .OrderByDescending(f => OrdemDeVersao(f.Name))
                             .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                             .Skip(MaxPreAtualizacaoToKeep))
                {
                    // A file that can't be deleted is left for a later run.
                    try { sobra.Delete(); } catch { }
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("AVISO: Falha ao guardar backup pré-atualização: " + ex.Message);
            }
        }

        private static string LerVersaoInstalada(string pdvDirectory)
        {
            try
            {
                string caminho = Path.Combine(pdvDirectory, "local_version.txt");
                if (File.Exists(caminho))
                {
                    string versao = File.ReadAllText(caminho).Trim();
                    // Accepts only 1 to 32 letters, digits, dots and hyphens, so the text can't
                    // put path separators into the file name.
                    if (versao.Length > 0 && versao.Length <= 32
                        && versao.All(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-'))
                        return versao;
                }
            }
            catch { }
            return "desconhecida";
        }

        private static Version OrdemDeVersao(string nomeArquivo)
        {
            // Example: pre-atualizacao_v1.10.2.db gives 1.10.2, which outranks 1.9.0 even though
            // it sorts lower by name; a single number such as v3 fails Version.TryParse and
            // becomes 0.0.
            string nucleo = nomeArquivo.Replace("pre-atualizacao_v", "").Replace(".db", "");
            int hifen = nucleo.IndexOf('-');
            if (hifen >= 0) nucleo = nucleo[..hifen]; // cai no segundo critério (nome)
            return Version.TryParse(nucleo, out var v) ? v : new Version(0, 0);
        }

        private static void LimparPastasAntigas(string pasta, int manter)
        {
            try
            {
                if (!Directory.Exists(pasta)) return;
                // Folders are sorted by name, newest stamp first, and those past the newest manter
                // are deleted; a folder that can't be deleted is skipped silently.
                var pastas = new DirectoryInfo(pasta).GetDirectories()
                    .OrderByDescending(d => d.Name, StringComparer.Ordinal)
                    .Skip(manter);
                foreach (var p in pastas)
                {
                    try { p.Delete(recursive: true); } catch { }
                }
            }
            catch { }
        }

        private static void CleanupOldBackups(string backupFolderPath, bool limparBanco)
        {
            try
            {
                // Só mexe na rotação do banco se o backup dele foi de fato gerado agora.
                if (limparBanco)
                {
                    // Example: with 9 copies the 2 oldest by name are deleted; with 7 or fewer
                    // nothing happens.
                    var dbBackups = new DirectoryInfo(backupFolderPath).GetFiles("pdv_database_backup_*.db")
                        .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                        .ToList();

                    if (dbBackups.Count > MaxDbBackupsToKeep)
                    {
                        // A delete that throws stops the rotation, including the config rotation
                        // below, and is logged by the catch.
                        foreach (var f in dbBackups.Skip(MaxDbBackupsToKeep)) f.Delete();
                    }
                }

                var configBackups = new DirectoryInfo(backupFolderPath).GetFiles("config_backup_*.ini")
                    .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                    .ToList();

                if (configBackups.Count > MaxConfigBackupsToKeep)
                {
                    foreach (var f in configBackups.Skip(MaxConfigBackupsToKeep)) f.Delete();
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("AVISO: Falha ao limpar backups antigos: " + ex.Message);
            }
        }
    }
}
