using Microsoft.Data.Sqlite;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.Launcher;

/// <summary>
/// Lê a credenciação do tenant diretamente de <c>pdv_database.db</c> (tabela <c>Configuracoes</c>),
/// usando o formato Base64(AES-CBC(texto, Key, IV)) com par Key/IV fixo, o mesmo que o PDV usa para
/// escrever essas chaves — divergência de Key/IV quebraria a descriptografia.
///
/// Usa ADO.NET puro (<c>Microsoft.Data.Sqlite</c>) com a conexão aberta somente para leitura.
/// </summary>
public static class PdvCredentialReader
{
    // Key (UTF-8, 32 bytes) e IV (UTF-8, 16 bytes) fixos para AES-256-CBC.
    // JAMAIS alterar este par sem coordenar uma migração em TODOS os consumidores em uma única entrega.
    private static readonly byte[] Key = System.Text.Encoding.UTF8.GetBytes("CHAVE_AES_256_PLACEHOLDER_32BYTE");
    private static readonly byte[] IV = System.Text.Encoding.UTF8.GetBytes("IV_PLACEHOLDER16");

    private const string ChaveClientId = "ApiNova_ClientId";
    private const string ChaveClientSecret = "ApiNova_ClientSecret";

    /// <summary>
    /// Lê e descriptografa <c>ApiNova_ClientId</c> e <c>ApiNova_ClientSecret</c> da tabela
    /// <c>Configuracoes</c>. Retorna ambos nulos quando o banco ainda não foi criado, a tabela não
    /// existe, ou as chaves não estão presentes — o chamador distingue isso de uma falha de rede/API.
    /// </summary>
    public static (string? clientId, string? clientSecret) LerCredenciais()
    {
        try
        {
            // If no installation path is found, the result is treated as "no credentials", not as
            // an error.
            var pastaInstalacao = SystemUtils.LerCaminhoInstalacao();
            if (string.IsNullOrWhiteSpace(pastaInstalacao))
                return (null, null);

            var caminhoBanco = Path.Combine(new AppPaths(pastaInstalacao).PastaApp, "pdv_database.db");
            if (!File.Exists(caminhoBanco))
                return (null, null);

            // Mode=ReadOnly keeps the launcher from ever writing to the PDV database. Opening it
            // also fails instead of creating an empty file.
            var connectionString = $"Data Source={caminhoBanco};Mode=ReadOnly;";
            using var conn = new SqliteConnection(connectionString);
            conn.Open();

            var clientIdCriptografado = LerValorConfig(conn, ChaveClientId);
            var clientSecretCriptografado = LerValorConfig(conn, ChaveClientSecret);

            // Both values are required: if either one is missing, both are returned as null.
            if (string.IsNullOrEmpty(clientIdCriptografado) || string.IsNullOrEmpty(clientSecretCriptografado))
                return (null, null);

            var clientId = DescriptografarTexto(clientIdCriptografado);
            var clientSecret = DescriptografarTexto(clientSecretCriptografado);

            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                return (null, null);

            return (clientId, clientSecret);
        }
        catch (Exception ex)
        {
            // Any failure here, such as a locked file or a missing table, returns the same (null,
            // null) as "not configured", with only a log line to tell them apart.
            LauncherLogger.Log($"[PdvCredentialReader] Não foi possível ler credencial do pdv_database.db: {ex.Message}");
            return (null, null);
        }
    }

    private static string? LerValorConfig(SqliteConnection conn, string chave)
    {
        using var command = conn.CreateCommand();
        // The key is passed as a parameter, never concatenated into the SQL.
        command.CommandText = "SELECT Valor FROM Configuracoes WHERE Chave = @chave";
        command.Parameters.AddWithValue("@chave", chave);
        // A missing row, a NULL Valor, or a non-text Valor all yield null.
        return command.ExecuteScalar() as string;
    }

    private static string? DescriptografarTexto(string base64)
    {
        try
        {
            // Invalid Base64, a wrong Key/IV, or bad padding all throw. They are caught below and
            // yield null, which LerCredenciais reports as missing credentials.
            var cipherBytes = Convert.FromBase64String(base64);
            using var aes = System.Security.Cryptography.Aes.Create();
            // Aes requires a 32-byte Key for AES-256 and a 16-byte IV, so changing the string
            // lengths breaks decryption.
            aes.Key = Key;
            aes.IV = IV;

            using var ms = new MemoryStream(cipherBytes);
            using var cs = new System.Security.Cryptography.CryptoStream(ms, aes.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read);
            using var reader = new StreamReader(cs);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            LauncherLogger.Log($"[PdvCredentialReader] Valor guardado não pôde ser descriptografado: {ex.Message}");
            return null;
        }
    }
}
