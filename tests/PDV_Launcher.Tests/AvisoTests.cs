/*
 * Tests AvisoService, which reads a notice from a JSON cache under the user's local application
 * data, decides whether to show it, records acknowledgements and keeps a local copy of the
 * notice's image. Each case writes the cache file directly through CacheCom and reads it back with
 * LerDoCache, so the tests use the same file the service reads. The constructor saves any existing
 * cache and Dispose puts it back, or deletes the file if there was none.
 */
using System.Text.Json;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Launcher;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Aviso remoto: decisão de exibir a partir do cache local e registro do "CIENTE".</summary>
    public class AvisoTests : IDisposable
    {
        private static readonly string PastaCache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldeLia", "Launcher");
        private static readonly string ArquivoCache = Path.Combine(PastaCache, "aviso.json");
        /// <summary>
        /// This is read when the instance is built, before any test writes the file. xUnit creates
        /// a new instance for each test, so each test restores what was there before it ran.
        /// </summary>
        private readonly string? _cacheOriginal = File.Exists(ArquivoCache) ? File.ReadAllText(ArquivoCache) : null;
        private readonly AvisoService _servico = new();

        public void Dispose()
        {
            if (_cacheOriginal != null) File.WriteAllText(ArquivoCache, _cacheOriginal);
            else File.Delete(ArquivoCache);
            // Also removes the image file that the image test plants, so it is not left behind.
            File.Delete(Path.Combine(PastaCache, "aviso-teste-img.img"));
        }

        private AvisoCache? CacheCom(AvisoItem aviso)
        {
            Directory.CreateDirectory(PastaCache);
            // Every cache written here already holds one confirmed id, so the tests can check that
            // confirmations survive changes to the notice.
            File.WriteAllText(ArquivoCache, JsonSerializer.Serialize(new AvisoCache { Aviso = aviso, Confirmados = { "confirmado-antes" } }));
            return _servico.LerDoCache();
        }

        [Fact]
        public void Decisao_RespeitaJanelaDeDatas_EUmaVezDepoisDoCiente()
        {
            Assert.Null(_servico.DecidirExibicao(null));
            // A notice whose start is tomorrow is not shown.
            Assert.Null(_servico.DecidirExibicao(CacheCom(new AvisoItem { Id = "futuro", Inicio = DateTimeOffset.Now.AddDays(1) })));

            Assert.Null(_servico.DecidirExibicao(CacheCom(new AvisoItem { Id = "vencido", Fim = DateTimeOffset.Now.AddDays(-1) })));
            // Deciding on an expired notice also rewrites the cache: the notice is dropped, but
            // the confirmation list is kept.
            var depoisDoVencido = _servico.LerDoCache()!;
            Assert.Null(depoisDoVencido.Aviso);
            Assert.Contains("confirmado-antes", depoisDoVencido.Confirmados);

            var umaVez = new AvisoItem { Id = "uma", Frequencia = "uma_vez", Inicio = DateTimeOffset.Now.AddDays(-1), Fim = DateTimeOffset.Now.AddDays(1) };
            Assert.Equal("uma", _servico.DecidirExibicao(CacheCom(umaVez))?.Id);
            _servico.RegistrarConfirmacao("uma");
            // With frequency uma_vez, the notice stops appearing once its id is registered as
            // confirmed.
            Assert.Null(_servico.DecidirExibicao(_servico.LerDoCache()));

            // Outra frequência aparece a cada abertura, mesmo depois do CIENTE.
            Assert.Equal("sempre", _servico.DecidirExibicao(CacheCom(new AvisoItem { Id = "sempre", Frequencia = "sempre" }))?.Id);
            _servico.RegistrarConfirmacao("sempre");
            Assert.Equal("sempre", _servico.DecidirExibicao(_servico.LerDoCache())?.Id);
        }

        [Fact]
        public async Task Imagem_ForaDeHttpsOuDoDominioPermitidoNaoEBaixada_ESemImagemApagaACacheada()
        {
            Directory.CreateDirectory(PastaCache);
            // Four bytes are planted as the cached image for id teste-img, stored under the name
            // aviso-<id>.img.
            File.WriteAllBytes(Path.Combine(PastaCache, "aviso-teste-img.img"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            Assert.NotNull(AvisoService.CaminhoImagemLocal("teste-img"));

            // Neither the plain http URL nor the https URL on a host outside the allowed domain is
            // downloaded, and the cached image stays in place.
            await _servico.AtualizarImagemAsync(new AvisoItem { Id = "teste-img", Imagem = "http://res.cloudinary.com/a.png" });
            await _servico.AtualizarImagemAsync(new AvisoItem { Id = "teste-img", Imagem = "https://imagens.exemplo/a.png" });
            Assert.NotNull(AvisoService.CaminhoImagemLocal("teste-img"));

            // A notice with no image deletes the image that was cached.
            await _servico.AtualizarImagemAsync(new AvisoItem { Id = "teste-img", Imagem = null });
            Assert.Null(AvisoService.CaminhoImagemLocal("teste-img"));
        }
    }
}
