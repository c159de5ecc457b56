namespace PDV_Launcher.Service.Shared
{
    /// <summary>
    /// O que o launcher fez com a relançada depois de gravar os arquivos novos por ela.
    ///
    /// Não é um bool de propósito: o chamador precisa distinguir "abriu" de "a pessoa mandou
    /// ficar como está" — os dois são ok=true, e gravar "relancei" nos dois seria falso.
    /// </summary>
    public enum ResultadoRelance
    {
        /// <summary>
        /// Both Relancado and RecusadoPeloOperador follow a successful write, and only Relancado
        /// means the process was actually started.
        /// </summary>
        Relancado,
        RecusadoPeloOperador,
        Falhou,
    }
}
