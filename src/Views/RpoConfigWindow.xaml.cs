/*
 * Modal dialog that will not close through the install button until the RPO field has non-blank
 * text, then stores that text in Rpo.
 */
using System.Windows;

namespace PDV_Launcher.Views
{
    public partial class RpoConfigWindow : Window
    {
        public string Rpo { get; private set; } = string.Empty;

        public RpoConfigWindow()
        {
            InitializeComponent();
            // Places the cursor in the field when the window opens.
            RpoTextBox.Focus();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input is rejected and the window stays open. Accepted text is stored
            // untrimmed.
            if (string.IsNullOrWhiteSpace(RpoTextBox.Text))
            {
                MessageBox.Show("O campo RPO é obrigatório.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                Rpo = RpoTextBox.Text;
                DialogResult = true;
                Close();
            }
        }
    }
}
