namespace PDV_Launcher.Views
{
    /// <summary>
    /// O que a pessoa pediu para a instalação de lado, estando no estado de "tem venda pendente na pasta".
    ///
    /// Não é um bool de fato: "Não" e "desisto" não podem virar a mesma chave, porque a ação atrás das duas
    /// é oposta — "Não" leva a limpeza da pasta, "Cancelar" aborta sem tocar em nada.
    /// </summary>
    public enum EscolhaInstalacaoComDados
    {
        /// <summary>
        /// Cancelar is the default value of the enum, so an uninitialized choice aborts without
        /// touching the folder.
        /// </summary>
        Cancelar,
        Preservar,
        ApagarTudo,
    }
}
