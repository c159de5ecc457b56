/*
 * Drives IntegrityService and BackupService against real files in temporary folders, in the order
 * the boot uses: back up, detect a damaged database, restore. SQLite databases are created and
 * read through two helpers that turn pooling off, so no connection keeps the file open between
 * steps. Other tests cover backup retention, refusal to restore from a missing or broken backup,
 * and manifest checks. Those checks use an in-memory manifest in one test and a manifest fetched
 * from a local HTTP server in another.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Integridade da instalação e backup com restauração automática, como no boot.</summary>
    public class IntegridadeEBackupTests
    {
        private static void CriarBanco(string caminho, string valor)
        {
            // With Pooling=False, disposing the connection releases the file, so it can be
            // overwritten or replaced afterwards.
            using var conexao = new SqliteConnection($"Data Source={caminho};Pooling=False");
            conexao.Open();
            using var comando = conexao.CreateCommand();
            comando.CommandText = "CREATE TABLE Vendas (Id INTEGER PRIMARY KEY, Valor TEXT); INSERT INTO Vendas (Valor) VALUES ($valor);";
            comando.Parameters.AddWithValue("$valor", valor);
            comando.ExecuteNonQuery();
        }

        private static string LerVenda(string caminho)
        {
            // Read-only mode neither creates nor changes the file it checks.
            using var conexao = new SqliteConnection($"Data Source={caminho};Mode=ReadOnly;Pooling=False");
            conexao.Open();
            using var comando = conexao.CreateCommand();
            comando.CommandText = "SELECT Valor FROM Vendas";
            return (string)comando.ExecuteScalar()!;
        }

        [Fact]
        public async Task Boot_BancoCorrompido_EhDetectadoERestauradoDoBackup()
        {
            using var pasta = new PastaTemporaria();
            string app = Directory.CreateDirectory(pasta.Em("App")).FullName;
            string banco = Path.Combine(app, "pdv_database.db");
            CriarBanco(banco, "venda 1");
            File.WriteAllText(Path.Combine(app, "config.ini"), "[Config]\nRPO=LOJA1");
            File.WriteAllText(Path.Combine(app, "local_version.txt"), "2.0.0.0");

            // The backup runs while the database is valid. The file is then overwritten with plain
            // text, so it is no longer a SQLite database.
            BackupService.ExecuteBackup(app);
            File.WriteAllBytes(banco, Encoding.ASCII.GetBytes("isto nao e mais um banco SQLite"));

            // The sanity check returns false plus the path of the damaged file, and that path goes
            // straight to the restore.
            var (sanidadeOk, corrompido) = await IntegrityService.VerificarSanidadeBasicaAsync(app);
            Assert.False(sanidadeOk);
            Assert.Equal(banco, corrompido);

            Assert.True(BackupService.TentarRestauracaoAutomatica(app, corrompido));
            Assert.Equal("venda 1", LerVenda(banco));
            // O arquivo substituído fica em quarentena, e a cópia pré-atualização leva a versão.
            Assert.Single(Directory.GetFiles(Path.Combine(app, "Backups", "Corrompidos"), "pdv_database.db", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(app, "Backups", "PreAtualizacao", "pre-atualizacao_v2.0.0.0.db")));
        }

        [Fact]
        public void Restauracao_SemBackupOuSoComBackupCorrompido_NaoRestaura()
        {
            using var pasta = new PastaTemporaria();
            string app = Directory.CreateDirectory(pasta.Em("App")).FullName;
            string banco = Path.Combine(app, "pdv_database.db");
            File.WriteAllText(banco, "corrompido");

            // With no Backups folder at all, the restore returns false.
            Assert.False(BackupService.TentarRestauracaoAutomatica(app, banco));

            Directory.CreateDirectory(Path.Combine(app, "Backups"));
            // A backup whose content is not a database is rejected too, and the damaged file is
            // left as it was.
            File.WriteAllText(Path.Combine(app, "Backups", "pdv_database_backup_2026-01-01_00-00-00.db"), "tambem corrompido");
            Assert.False(BackupService.TentarRestauracaoAutomatica(app, banco));
            Assert.Equal("corrompido", File.ReadAllText(banco));
        }

        [Fact]
        public void Backup_MantemSoOsSeteBancosEOsDoisConfigsMaisRecentes()
        {
            using var pasta = new PastaTemporaria();
            string app = Directory.CreateDirectory(pasta.Em("App")).FullName;
            CriarBanco(Path.Combine(app, "pdv_database.db"), "venda");
            File.WriteAllText(Path.Combine(app, "config.ini"), "RPO=1");
            string backups = Directory.CreateDirectory(Path.Combine(app, "Backups")).FullName;
            // Creates nine dated backups of each kind, for days 01 to 09. ExecuteBackup then adds
            // today's, giving ten of each. Keeping seven databases drops days 01 to 03 and keeps
            // days 04 to 09 plus the new one, while the configs keep only two.
            for (int dia = 1; dia <= 9; dia++)
            {
                File.WriteAllText(Path.Combine(backups, $"pdv_database_backup_2020-01-0{dia}_00-00-00.db"), "");
                File.WriteAllText(Path.Combine(backups, $"config_backup_2020-01-0{dia}_00-00-00.ini"), "");
            }

            BackupService.ExecuteBackup(app);

            var bancos = Directory.GetFiles(backups, "pdv_database_backup_*.db").Select(Path.GetFileName).ToList();
            Assert.Equal(7, bancos.Count);
            Assert.DoesNotContain("pdv_database_backup_2020-01-03_00-00-00.db", bancos);
            Assert.Contains("pdv_database_backup_2020-01-04_00-00-00.db", bancos);
            Assert.Equal(2, Directory.GetFiles(backups, "config_backup_*.ini").Length);
        }

        [Fact]
        public async Task Manifesto_ArquivoAusenteReprova_EVolateisSaoIgnorados()
        {
            using var pasta = new PastaTemporaria();
            File.WriteAllText(pasta.Em("PDV_Galdelia.exe"), "galdelia");
            File.WriteAllText(pasta.Em("config.ini"), "mudou com o uso");
            const string hashGaldelia = "4cbedeb3fac37f9010626d215bea4efff52085f54e28679dcf0c279af4d5069b";
            ManifestFile Arquivo(string nome, string hash) => new() { Name = nome, Sha256 = hash };

            // config.ini with a wrong hash and erros.log, which does not exist on disk, still pass
            // because both are treated as volatile. The exe's hash is given in upper case.
            var integro = new PdvFileManifest { Files = { Arquivo("PDV_Galdelia.exe", hashGaldelia.ToUpperInvariant()), Arquivo("config.ini", "hash-de-fabrica"), Arquivo("erros.log", "x") } };
            Assert.True((await IntegrityService.ValidarArquivosPeloManifestoAsync(pasta.Caminho, integro)).IsSuccess);

            // A listed file that is missing from disk fails validation.
            var ausente = new PdvFileManifest { Files = { Arquivo("Dados/sumiu.dll", hashGaldelia) } };
            Assert.False((await IntegrityService.ValidarArquivosPeloManifestoAsync(pasta.Caminho, ausente)).IsSuccess);
        }

        [Fact]
        public async Task VerificacaoPeloManifestoRemoto_BaixaEConfere_OuReprovaQuandoNaoAlcanca()
        {
            using var pasta = new PastaTemporaria();
            File.WriteAllText(pasta.Em("PDV_Galdelia.exe"), "galdelia");
            string manifesto = "{\"Files\":[{\"Name\":\"PDV_Galdelia.exe\",\"Sha256\":\"4cbedeb3fac37f9010626d215bea4efff52085f54e28679dcf0c279af4d5069b\"}]}";
            using var servidor = new ServidorLocal(new() { ["/2.0.0.0/manifest.json"] = Encoding.UTF8.GetBytes(manifesto) });

            var ok = await IntegrityService.VerifyPdvIntegrity(pasta.Caminho, servidor.Base + "2.0.0.0/manifest.json");
            Assert.True(ok.IsSuccess, ok.Report);

            // A URL the server has nothing for gives a failed result whose report starts with ERRO
            // FATAL, rather than an exception.
            var inalcancavel = await IntegrityService.VerifyPdvIntegrity(pasta.Caminho, servidor.Base + "nao-existe/manifest.json");
            Assert.False(inalcancavel.IsSuccess);
            Assert.StartsWith("ERRO FATAL", inalcancavel.Report);
        }
    }
}
