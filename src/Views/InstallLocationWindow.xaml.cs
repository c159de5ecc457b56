/*
 * Asks for a parent folder; the application always goes into a "PDV GaldeLia" subfolder beneath
 * it. On Next, the typed parent is created if it is missing, and the app folder must pass
 * ElevacaoService.RaizEhGravavel before the dialog closes with true. The caller reads InstallPath
 * after that.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using PDV_Launcher.Service.Shared;
using Forms = System.Windows.Forms;

namespace PDV_Launcher.Views
{
    public partial class InstallLocationWindow : Window
    {
        /// <summary>
        /// Starts from ElevacaoService.ParentPadraoParaNovaInstalacao and is finally replaced by
        /// the text box contents on a successful Next.
        /// </summary>
        public string SelectedParentPath { get; private set; }

        /// <summary>
        /// For example, a parent of D:\Lojas gives D:\Lojas\PDV GaldeLia.
        /// </summary>
        public string InstallPath => Path.Combine(SelectedParentPath, "PDV GaldeLia");

        public InstallLocationWindow()
        {
            InitializeComponent();
            SelectedParentPath = ElevacaoService.ParentPadraoParaNovaInstalacao;
            PathTextBox.Text = SelectedParentPath;
            AtualizarCaminhoFinal();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowserDialog = new Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "Selecione a pasta RAIZ para instalação";
                // The browser opens at whatever is currently typed in the text box.
                folderBrowserDialog.SelectedPath = PathTextBox.Text;
                folderBrowserDialog.ShowNewFolderButton = true;

                if (folderBrowserDialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    SelectedParentPath = folderBrowserDialog.SelectedPath;
                    PathTextBox.Text = SelectedParentPath;
                    AtualizarCaminhoFinal();
                }
            }
        }

        private void AtualizarCaminhoFinal()
        {
            // Does nothing when the FinalPathText element is null.
            if (FinalPathText != null) FinalPathText.Text = InstallPath;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation uses the text box, not SelectedParentPath, so a path typed by hand is
            // what gets checked and saved.
            if (!Directory.Exists(PathTextBox.Text))
            {
                try
                {
                    // Creates the parent folder and any missing ancestors before the write check.
                    // Any failure shows the warning and keeps the window open.
                    Directory.CreateDirectory(PathTextBox.Text);
                }
                catch
                {
                    MessageBox.Show("Não foi possível acessar ou criar esta pasta. Tente outra.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            string pastaDoApp = Path.Combine(PathTextBox.Text, "PDV GaldeLia");
            // Checks the app subfolder, not the parent folder.
            if (!ElevacaoService.RaizEhGravavel(pastaDoApp))
            {
                MessageBox.Show(
                    "Esta pasta é protegida pelo Windows e o PDV não conseguiria gravar nela.\n\n" +
                    $"Pasta escolhida:\n{pastaDoApp}\n\n" +
                    "O PDV guarda o banco de vendas, os backups e os comprovantes dentro da pasta de instalação. Numa pasta protegida isso só falharia depois, no meio do uso.\n\n" +
                    $"Use a pasta sugerida:\n{ElevacaoService.ParentPadraoParaNovaInstalacao}\n\n" +
                    "Se a instalação precisa mesmo ficar em uma pasta do sistema, feche e abra o instalador com \"Executar como administrador\" — aí esta pasta passa a ser aceita.",
                    "Pasta sem permissão de gravação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Commits the typed path as the parent.
            SelectedParentPath = PathTextBox.Text;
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

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
