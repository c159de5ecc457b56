/*
 * Checks how DistribuicaoApiService turns download and network failures into a
 * CausaFalhaDistribuicao plus a text for the technician. Download errors are classified first by
 * the error code in an S3-style XML body and then by HTTP status. Exceptions with no status are
 * classified by their message, and an expiry message counts only when the URL's local expiry time
 * has passed or is unknown. Network exceptions are classified by the innermost exception of their
 * chain. Every cause except Nenhuma must have its own friendly message.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using PDV_Launcher.Service.Launcher;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Diagnóstico das falhas do canal fechado: o técnico lê a causa, não "tente mais tarde".</summary>
    public class DiagnosticoDistribuicaoTests
    {
        /// <summary>
        /// Builds a DownloadHttpException that carries a status and a response body, with a fixed
        /// message as the last argument.
        /// </summary>
        private static DownloadHttpException Http(HttpStatusCode status, string corpo) => new(status, corpo, "falha");

        /// <summary>
        /// Error body in the shape S3 returns, where only the Code element varies.
        /// </summary>
        private static string XmlS3(string codigo) => $"<?xml version=\"1.0\"?><Error><Code>{codigo}</Code><Message>m</Message></Error>";

        [Fact]
        public void DownloadHttp_CodigoXmlDoBucketDecideAntesDoStatus()
        {
            // Forbidden with ExpiredToken means an expired URL, while BadRequest with
            // SignatureDoesNotMatch means access denied, so the code in the XML wins over the
            // status. NoSuchKey under Forbidden is treated as a missing file.
            Assert.Equal(CausaFalhaDistribuicao.UrlExpiradaDownload, DistribuicaoApiService.ClassificarErroDownload(Http(HttpStatusCode.Forbidden, XmlS3("ExpiredToken")), null));
            Assert.Equal(CausaFalhaDistribuicao.AccessNegadoDownload, DistribuicaoApiService.ClassificarErroDownload(Http(HttpStatusCode.BadRequest, XmlS3("SignatureDoesNotMatch")), null));
            Assert.Equal(CausaFalhaDistribuicao.ArquivoNaoEncontrado, DistribuicaoApiService.ClassificarErroDownload(Http(HttpStatusCode.Forbidden, XmlS3("NoSuchKey")), null));
            // XML quebrado ainda tem o código lido pelo texto.
            Assert.Equal(CausaFalhaDistribuicao.UrlExpiradaDownload, DistribuicaoApiService.ClassificarErroDownload(Http(HttpStatusCode.Forbidden, "<Error><Code>ExpiredToken</Code>"), null));

            // With no code in the body, the status decides: 404 means not found, 401 means access
            // denied, and any other status, such as 502, means unknown.
            Assert.Equal(CausaFalhaDistribuicao.ArquivoNaoEncontrado, DistribuicaoApiService.ClassificarErroDownload(Http(HttpStatusCode.NotFound, ""), null));
            Assert.Equal(CausaFalhaDistribuicao.AccessNegadoDownload, DistribuicaoApiService.ClassificarErroDownload(Http(HttpStatusCode.Unauthorized, "negado"), null));
            Assert.Equal(CausaFalhaDistribuicao.FalhaDownloadDesconhecida, DistribuicaoApiService.ClassificarErroDownload(Http(HttpStatusCode.BadGateway, ""), null));
        }

        [Fact]
        public void DownloadSemStatus_TextoDeExpiracaoSoValeSeAUrlJaVenceuLocalmente()
        {
            var expirada = new Exception("The link has expired");
            // A null expiry counts as unknown, so the expiry text is accepted. An expiry one
            // minute in the past is also accepted, but one ten minutes ahead turns the same text
            // into an unknown failure.
            Assert.Equal(CausaFalhaDistribuicao.UrlExpiradaDownload, DistribuicaoApiService.ClassificarErroDownload(expirada, null));
            Assert.Equal(CausaFalhaDistribuicao.UrlExpiradaDownload, DistribuicaoApiService.ClassificarErroDownload(expirada, DateTime.UtcNow.AddMinutes(-1)));
            Assert.Equal(CausaFalhaDistribuicao.FalhaDownloadDesconhecida, DistribuicaoApiService.ClassificarErroDownload(expirada, DateTime.UtcNow.AddMinutes(10)));
            // A message that mentions 403 is read as access denied.
            Assert.Equal(CausaFalhaDistribuicao.AccessNegadoDownload, DistribuicaoApiService.ClassificarErroDownload(new Exception("HTTP 403 Forbidden"), null));
        }

        [Fact]
        public void ExcecaoDeRede_ClassificadaPelaCausaRaizDaCadeia()
        {
            (CausaFalhaDistribuicao causa, string mensagem) Diagnosticar(Exception interna) =>
                DistribuicaoApiService.DiagnosticarExcecaoDeRede("auth/login", "https://api.exemplo:8443/auth/login",
                    new HttpRequestException("envelope", new IOException("meio", interna)));

            // The exception nested two levels below the HttpRequestException decides the cause.
            // HostNotFound means DNS, ConnectionRefused or a TimeoutException means
            // refused-or-timeout, and NetworkUnreachable means no connection.
            Assert.Equal(CausaFalhaDistribuicao.FalhaDns, Diagnosticar(new SocketException((int)SocketError.HostNotFound)).causa);
            Assert.Equal(CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout, Diagnosticar(new SocketException((int)SocketError.ConnectionRefused)).causa);
            Assert.Equal(CausaFalhaDistribuicao.SemConexao, Diagnosticar(new SocketException((int)SocketError.NetworkUnreachable)).causa);
            Assert.Equal(CausaFalhaDistribuicao.ConexaoRecusadaOuTimeout, Diagnosticar(new TimeoutException()).causa);

            // A certificate error mentioning NotTimeValid yields a TLS cause. Its message points
            // to the machine's date and time, names the host and port from the URL, and lists the
            // chain by depth, with the authentication exception at index 2.
            var (tls, mensagemTls) = Diagnosticar(new AuthenticationException("RemoteCertificateChainErrors NotTimeValid"));
            Assert.Equal(CausaFalhaDistribuicao.FalhaTls, tls);
            Assert.Contains("data/hora da máquina", mensagemTls);
            Assert.Contains("api.exemplo:8443", mensagemTls);
            Assert.Contains("InnerException[2] AuthenticationException", mensagemTls);
        }

        [Fact]
        public void MensagemAmigavel_CadaCausaConhecidaTemTextoProprio()
        {
            // Every cause but Nenhuma must map to a distinct text, and none may be the generic
            // unknown-failure sentence.
            var causas = Enum.GetValues<CausaFalhaDistribuicao>().Where(c => c != CausaFalhaDistribuicao.Nenhuma).ToList();
            var mensagens = causas.Select(DistribuicaoApiService.MensagemAmigavel).ToList();

            Assert.Equal(causas.Count, mensagens.Distinct().Count());
            Assert.DoesNotContain("Falha desconhecida ao verificar atualização.", mensagens);
            // The RespostaInesperada text must say that it is not an internet problem.
            Assert.Contains("NÃO é problema de internet", DistribuicaoApiService.MensagemAmigavel(CausaFalhaDistribuicao.RespostaInesperada));
        }
    }
}
