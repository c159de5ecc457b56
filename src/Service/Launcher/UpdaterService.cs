/*
 * Declares the result object of an update attempt and two exception types for download failures.
 * One exception carries the HTTP status and response body of a failed download. The other carries
 * a distribution failure cause and wraps the underlying exception.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using PDV_Launcher.Models;
using PDV_Launcher.Service.PDV;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.Launcher
{
    public class ResultadoAtualizacao
    {
        public bool Sucesso { get; set; }
        public AtualizacaoResponse? Resposta { get; set; }
        /// <summary>
        /// Starts as Nenhuma, so a result whose cause is never assigned reports no failure cause.
        /// </summary>
        public CausaFalhaDistribuicao Causa { get; set; } = CausaFalhaDistribuicao.Nenhuma;
        public string MensagemTecnico { get; set; } = string.Empty;
    }

    public class DownloadHttpException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public string CorpoResposta { get; }

        public DownloadHttpException(HttpStatusCode statusCode, string corpoResposta, string message)
            : base(message)
        {
            StatusCode = statusCode;
            // A null body is stored as an empty string, so readers of CorpoResposta never get
            // null.
            CorpoResposta = corpoResposta ?? string.Empty;
        }
    }

    public class DownloadFalhaRedeException : Exception
    {
        public CausaFalhaDistribuicao Causa { get; }

        public DownloadFalhaRedeException(CausaFalhaDistribuicao causa, string mensagemAmigavel, Exception innerException)
            : base(mensagemAmigavel, innerException)
        {
            Causa = causa;
        }
    }
}
