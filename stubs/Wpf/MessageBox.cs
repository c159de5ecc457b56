// Substituto do System.Windows.MessageBox do WPF para os testes no Linux, onde o WPF não existe:
// o LauncherLogger (linkado de src/ no projeto de testes) o chama ao falhar em limpar o log.
// Aqui a mensagem vai para o console.
namespace System.Windows
{
    public enum MessageBoxButton { OK }
    public enum MessageBoxImage { Warning }

    public static class MessageBox
    {
        public static void Show(string texto, string titulo, MessageBoxButton botoes, MessageBoxImage icone)
            => Console.WriteLine($"[{titulo}] {texto}");
    }
}
