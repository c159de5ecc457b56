// Servidor de teste: substituto local dos servidores de distribuição (versões, pacotes,
// manifesto, auth/login e atualizacao), da API de rotas e do serviço de avisos, que não existem
// fora da produção. O launcher em modo sandbox (--servidor-teste=http://127.0.0.1:PORTA) manda
// para cá todo pedido HTTP, com o caminho e a query originais. As respostas são calculadas a
// partir dos arquivos da pasta de dados (--dados DIR).
//
// Uso: dotnet run --project stubs/ServidorDeTeste -- --urls http://127.0.0.1:5080 [--dados DIR]
// (sem --dados, a pasta dados/ ao lado deste arquivo)
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string pasta = Path.GetFullPath(builder.Configuration["dados"] ?? "dados", builder.Environment.ContentRootPath);
var tokensEmitidos = new HashSet<string>();

JsonNode? LerJson(string relativo) => JsonNode.Parse(File.ReadAllText(Path.Combine(pasta, relativo)));
string Sha256(byte[] dados) => Convert.ToHexString(SHA256.HashData(dados)).ToLowerInvariant();
Version VersaoOuZero(string? texto) => Version.TryParse(texto, out var v)
    ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : new Version(0, 0, 0, 0);

// Pacote do PDV publicado: PDVVersionMaster.json -> pasta atual -> PDVVersion.json -> zip da Url.
(string versao, string zip) PacotePdv()
{
    string master = Directory.EnumerateFiles(pasta, "PDVVersionMaster.json", SearchOption.AllDirectories).First();
    string atual = (string)JsonNode.Parse(File.ReadAllText(master))!["CurrentFolder"]!;
    var detalhe = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(master)!, atual, "PDVVersion.json")))!;
    string url = (string?)detalhe["UrlR2"] ?? (string)detalhe["Url"]!;
    return ((string)detalhe["Version"]!, Path.Combine(pasta, new Uri(url).AbsolutePath.TrimStart('/')));
}

app.Use(async (contexto, proximo) =>
{
    Console.WriteLine($"{contexto.Request.Method} {contexto.Request.Path}{contexto.Request.QueryString} (host original: {contexto.Request.Headers["X-Host-Original"]})");
    await proximo();
});

app.MapPost("/auth/login", async (HttpRequest pedido) =>
{
    var corpo = await JsonNode.ParseAsync(pedido.Body);
    var credencial = LerJson("credenciais.json")!;
    bool aceita = (string?)corpo?["grant_type"] == "client_credentials"
                  && (string?)corpo?["client_id"] == (string?)credencial["client_id"]
                  && (string?)corpo?["client_secret"] == (string?)credencial["client_secret"]
                  && (string?)credencial["client_id"] != null;
    if (!aceita) return Results.Json(new { erro = "credencial recusada" }, statusCode: 401);

    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    lock (tokensEmitidos) tokensEmitidos.Add(token);
    return Results.Json(new { access_token = token });
});

app.MapPost("/app/softwares/pdv/v1/atualizacao", async (HttpRequest pedido) =>
{
    string autorizacao = pedido.Headers.Authorization.ToString();
    bool valido;
    lock (tokensEmitidos) valido = autorizacao.StartsWith("Bearer ") && tokensEmitidos.Contains(autorizacao[7..]);
    if (!valido) return Results.Json(new { erro = "token invalido" }, statusCode: 401);

    var corpo = await JsonNode.ParseAsync(pedido.Body);
    var (versao, zip) = PacotePdv();
    if (VersaoOuZero((string?)corpo?["versao_atual"]) >= VersaoOuZero(versao))
        return Results.Json(new { atualizar = false, versao });

    using var arquivo = ZipFile.OpenRead(zip);
    var manifesto = arquivo.Entries.Where(e => e.Name.Length > 0).Select(e =>
    {
        using var conteudo = e.Open();
        return new { Name = e.FullName, Sha256 = Convert.ToHexString(SHA256.HashData(conteudo)) };
    }).ToList();

    return Results.Json(new
    {
        atualizar = true,
        versao,
        url_download = $"{pedido.Scheme}://{pedido.Host}/{Path.GetRelativePath(pasta, zip).Replace('\\', '/')}",
        expira_em = DateTime.UtcNow.AddMinutes(15).ToString("yyyy-MM-ddTHH:mm:ssZ"),
        checksum_zip = Sha256(File.ReadAllBytes(zip)),
        manifesto
    });
});

app.MapPost("/app/softwares/pdv/v1/rotas", async (HttpRequest pedido) =>
{
    var corpo = await JsonNode.ParseAsync(pedido.Body);
    var rota = LerJson("rotas.json")?[(string?)corpo?["rpo"] ?? ""];
    return rota == null
        ? Results.Json(new { sucesso = false })
        : Results.Json(new JsonObject { ["sucesso"] = true, ["data"] = rota.DeepClone() });
});

// Qualquer outro GET: o arquivo no mesmo caminho dentro da pasta de dados. O download_gate.php
// entrega o arquivo da query "file", relativo à pasta dele.
app.MapGet("/{**caminho}", (string? caminho, HttpRequest pedido) =>
{
    string relativo = caminho ?? "";
    if (relativo.EndsWith("download_gate.php"))
        relativo = Path.Combine(Path.GetDirectoryName(relativo) ?? "", pedido.Query["file"].ToString());

    string arquivo = Path.GetFullPath(Path.Combine(pasta, relativo));
    if (!arquivo.StartsWith(pasta + Path.DirectorySeparatorChar) || !File.Exists(arquivo))
        return Results.NotFound();

    // URL assinada: sig tem de ser o SHA-256 de ts + token de acesso.
    string? ts = pedido.Query["ts"], sig = pedido.Query["sig"];
    if ((ts != null || sig != null) && sig != Sha256(Encoding.UTF8.GetBytes(ts + (string?)LerJson("credenciais.json")!["token_acesso"])))
        return Results.StatusCode(403);

    return Results.File(arquivo, new FileExtensionContentTypeProvider().TryGetContentType(arquivo, out var tipo) ? tipo : "application/octet-stream");
});

app.Run();
