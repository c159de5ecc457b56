using System.Security.Cryptography;
using System.Text;
using PDV_Launcher.Models;

namespace PDV_Launcher.Service.PDV
{
    /// <summary>
    /// Formato do ns_config.bin que o PDV lê: o JSON de rotas em UTF-8, cifrado com AES-256-CBC
    /// (PKCS7), bytes crus no arquivo. Chave (32 bytes) e IV (16 bytes) saem do PBKDF2
    /// (HMAC-SHA1, 1000 iterações) de <see cref="AppConstants.CryptoKey"/> com o sal
    /// <see cref="AppConstants.CryptoSalt"/>.
    /// </summary>
    public static class PdvLegacyCrypto
    {
        private const int Iteracoes = 1000;

        private static (byte[] chave, byte[] iv) DerivarChaveEIv()
        {
            byte[] material = Rfc2898DeriveBytes.Pbkdf2(
                AppConstants.CryptoKey, Encoding.UTF8.GetBytes(AppConstants.CryptoSalt),
                Iteracoes, HashAlgorithmName.SHA1, 48);
            return (material[..32], material[32..]);
        }

        /// <summary>Cifra o JSON para o PDV. Falha de criptografia lança.</summary>
        public static byte[] EncryptForPdv(string json)
        {
            var (chave, iv) = DerivarChaveEIv();
            using var aes = Aes.Create();
            aes.Key = chave;
            return aes.EncryptCbc(Encoding.UTF8.GetBytes(json), iv, PaddingMode.PKCS7);
        }

        /// <summary>
        /// Decifra um ns_config.bin. Devolve null, sem lançar, quando os bytes não decifram com
        /// esta chave ou não formam texto UTF-8 válido.
        /// </summary>
        public static string? DecryptForLauncher(byte[] dados)
        {
            try
            {
                var (chave, iv) = DerivarChaveEIv();
                using var aes = Aes.Create();
                aes.Key = chave;
                byte[] texto = aes.DecryptCbc(dados, iv, PaddingMode.PKCS7);
                return new UTF8Encoding(false, true).GetString(texto);
            }
            catch
            {
                return null;
            }
        }
    }
}
