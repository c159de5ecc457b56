namespace PDV_Launcher.Service.PDV
{
    /// <summary>
    /// A unidade de destino não tem espaço livre para baixar e extrair o pacote; trocar de fonte
    /// não resolve, por isso o download inteiro para.
    /// </summary>
    public class EspacoEmDiscoInsuficienteException : Exception
    {
        public EspacoEmDiscoInsuficienteException(string mensagem) : base(mensagem) { }
    }

    /// <summary>
    /// A extração terminou com arquivos que não puderam ser gravados: a atualização não conta
    /// como concluída.
    /// </summary>
    public class InstalacaoParcialException : Exception
    {
        public int ArquivosComFalha { get; }

        public InstalacaoParcialException(int arquivosComFalha, string mensagem) : base(mensagem)
        {
            ArquivosComFalha = arquivosComFalha;
        }
    }
}
