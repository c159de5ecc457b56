/*
 * Modal dialog shown when files from a previous installation are found. It only records the user's
 * choice in Resultado (Cancelar, Preservar or ApagarTudo) and leaves the caller to act on it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace PDV_Launcher.Views
{
    public partial class InstalacaoDetectaDadosWindow : Window
    {
        /// <summary>
        /// Starts as Cancelar, so closing the window by any route other than the two buttons
        /// reports a cancel.
        /// </summary>
        public EscolhaInstalacaoComDados Resultado { get; private set; } = EscolhaInstalacaoComDados.Cancelar;

        public InstalacaoDetectaDadosWindow(IReadOnlyList<string> arquivosEncontrados)
        {
            InitializeComponent();

            // With a null or empty list, the description text defined in the XAML is left
            // unchanged.
            if (arquivosEncontrados != null && arquivosEncontrados.Count > 0)
            {
                string descricao = string.Join(", ", arquivosEncontrados);
                TxtDescricaoAchados.Text = $"Encontramos, nesta pasta, arquivos de uma instalação anterior do PDV GaldeLia: {descricao}. Isso normalmente inclui o histórico de vendas (dado fiscal com obrigação legal de guarda) e configurações.";
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = EscolhaInstalacaoComDados.Cancelar;
            DialogResult = false;
            Close();
        }

        private void BtnContinuar_Click(object sender, RoutedEventArgs e)
        {
            // Choosing to erase needs a second confirmation whose default button is No.
            if (OptApagarTudo.IsChecked == true)
            {
                var confirmacao = MessageBox.Show(
                    "Tem certeza que deseja apagar os dados da instalação anterior (banco de vendas e configurações)?\n\nUm backup .zip será salvo em Documentos antes de apagar, mas a pasta original será removida definitivamente.\n\nEsta ação não pode ser desfeita.",
                    "Confirmação obrigatória",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                // Declining leaves the dialog open and Resultado unchanged.
                if (confirmacao != MessageBoxResult.Yes) return;

                Resultado = EscolhaInstalacaoComDados.ApagarTudo;
            }
            else
            {
                Resultado = EscolhaInstalacaoComDados.Preservar;
            }

            // DialogResult is true for both Preservar and ApagarTudo, so callers must read
            // Resultado to tell them apart.
            DialogResult = true;
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        }
    }
}
