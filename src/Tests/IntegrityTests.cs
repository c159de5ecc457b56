/*
 * Checks IntegrityService's validators against small files built in the temp folder: the config
 * INI checker, the SQLite header checker and the per-file SHA-256 comparison driven by a
 * PdvFileManifest. Each test returns the service's verdict unchanged, so the bool given to
 * AutoTeste is the outcome that case is built to produce. Every file or folder a test creates is
 * removed in its finally block, whichever way the check ends.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;

namespace PDV_Launcher.Tests
{
    /// <summary>
    /// Valida a robustez das verificações de integridade do sistema.
    /// </summary>
    public class IntegrityTests
    {
        [AutoTeste(true)]
        public bool TestarConfig_Valido()
        {
            // GetTempFileName already creates an empty file, so WriteAllText overwrites it and the
            // finally block always has a file to delete.
            var tempFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(tempFile, "[Sistema]\nRPO=123\nOutro=0");
                return IntegrityService.ValidarConfigIni(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        [AutoTeste(false)]
        public bool TestarConfig_Invalido()
        {
            var tempFile = Path.GetTempFileName();
            try
            {
                // Same section as the valid case but with no RPO entry, so the two cases differ
                // only in that key.
                File.WriteAllText(tempFile, "[Sistema]\nVersao=1.0");
                return IntegrityService.ValidarConfigIni(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        [AutoTeste(true)]
        public bool TestarConfig_Ausente()
        {
            // A fresh Guid name under the temp folder is never created, so this case sets the
            // expectation that a missing config file counts as valid.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            return IntegrityService.ValidarConfigIni(path);
        }

        [AutoTeste(true)]
        public async Task<bool> TestarSQLite_Valido()
        {
            var tempFile = Path.GetTempFileName();
            try
            {
                // Cabecalho SQLite (16 bytes): "SQLite format 3" + \0
                byte[] header = [
                    0x53, 0x51, 0x4C, 0x69, 0x74, 0x65, 0x20, 0x66, 0x6F,
                    0x72, 0x6D, 0x61, 0x74, 0x20, 0x33, 0x00
                ];
                await File.WriteAllBytesAsync(tempFile, header);
                return await IntegrityService.ValidarHeaderSqlite(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        [AutoTeste(false)]
        public async Task<bool> TestarSQLite_Corrompido()
        {
            var tempFile = Path.GetTempFileName();
            try
            {
                // Sixteen zero bytes match the valid header's length, so rejection can rest only
                // on content and not on size.
                await File.WriteAllBytesAsync(tempFile, new byte[16]);
                return await IntegrityService.ValidarHeaderSqlite(tempFile);
            }
            finally { File.Delete(tempFile); }
        }

        [AutoTeste(true)]
        public async Task<bool> TestarManifesto_Sucesso()
        {
            // The Guid suffix keeps parallel or repeated runs from sharing a folder.
            var tempDir = Path.Combine(Path.GetTempPath(), "Test_Manifest_" + Guid.NewGuid());
            Directory.CreateDirectory(tempDir);
            try
            {
                var conteudo = "galdelia";
                // WriteAllTextAsync writes UTF-8 without a byte-order mark, and the declared hash
                // below has to match exactly those bytes.
                await File.WriteAllTextAsync(Path.Combine(tempDir, "pdv.exe"), conteudo);
                
                var manifest = new PdvFileManifest
                {
                    Files =
                    [
                        new ManifestFile { Name = "pdv.exe", Sha256 = "4cbedeb3fac37f9010626d215bea4efff52085f54e28679dcf0c279af4d5069b" }
                    ]
                };

                // The manifest's Name is combined with tempDir, so the entry is looked up as a
                // file directly inside that folder.
                var result = await IntegrityService.ValidarArquivosPeloManifestoAsync(tempDir, manifest);
                return result.IsSuccess;
            }
            finally
            {
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }

        [AutoTeste(false)]
        public async Task<bool> TestarManifesto_HashIncorreto()
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "Test_Manifest_Fail_" + Guid.NewGuid());
            Directory.CreateDirectory(tempDir);
            try
            {
                await File.WriteAllTextAsync(Path.Combine(tempDir, "pdv.exe"), "A");

                // The declared value is not even a 64-character hex string, so it cannot equal the
                // hash of the one-byte file "A".
                var manifest = new PdvFileManifest
                {
                    Files =
                    [
                        new ManifestFile { Name = "pdv.exe", Sha256 = "hash_completamente_errado_123" }
                    ]
                };

                var result = await IntegrityService.ValidarArquivosPeloManifestoAsync(tempDir, manifest);
                return result.IsSuccess;
            }
            finally
            {
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }
    }
}
