namespace PDV_Launcher.Service.Launcher
{
    /// <summary>
    /// Por que o download de uma release falhou de um jeito que o técnico no balcão consegue LER e AGIR
    /// em vez de "tente novamente mais tarde" único e mudo.
    ///
    /// Cada valor diz para onde o problema olha, não o que o HTTP devolveu: o técnico precisa saber em que
    /// ponta agir, e "HTTP 401" não diz se a culpa é do cadastro do consumidor ou de uma chave que o servidor
    /// trocou — coisas que ele olha em lugares diferentes.
    /// </summary>
    public enum CausaFalhaDistribuicao
    {
        Nenhuma,

        /// <summary>
        /// No credentials are configured locally, so nothing is sent to the server and the fix is
        /// in the local setup.
        /// </summary>
        SemCredenciais,

        /// <summary>Servidor rejeitou o consumidor como desconhecido (401) ou bloqueado (403).</summary>
        CredencialInvalida,

        /// <summary>
        /// The server is throttling this consumer, so retrying later is the action, not changing
        /// credentials.
        /// </summary>
        RateLimit,

        ServidorIndisponivel,

        /// <summary>Servidor respondeu HTTP de erro fora dos que classificam causa (ex.: 502, 500) — não há
        /// contrato pra sugerir ação, então vai ao técnico como o que é: o servidor respondeu algo que o
        /// launcher não sabe interpretar.</summary>
        RespostaInesperada,

        /// <summary>
        /// These four are network failures with no HTTP response, so the technician looks at the
        /// local connection, TLS, DNS or firewall instead of at the server.
        /// </summary>
        SemConexao,
        FalhaTls,
        FalhaDns,
        ConexaoRecusadaOuTimeout,

        /// <summary>Servidor respondeu 404 — o caminho da API de releases não existe naquele endereço.
        /// NAO é erro de consumidor nem de rede: não adianta pedir credencial (o servidor não conhece a
        /// rota) e não é ponto cego de firewall (ele respondeu HTTP — caminho alcançável até o aplicativo).</summary>
        ApiAindaNaoExiste,

        /// <summary>Token válido mas a URL de download expirada.</summary>
        UrlExpiradaDownload,

        /// <summary>Token sem permissão pra aquele arquivo (plano) ou bloqueado.</summary>
        AccessNegadoDownload,

        /// <summary>
        /// The requested file is missing on the download side, which is separate from lacking
        /// permission to it.
        /// </summary>
        ArquivoNaoEncontrado,

        /// <summary>Download falhou de um jeito que não dá pra classificar.</summary>
        FalhaDownloadDesconhecida,
    }
}
