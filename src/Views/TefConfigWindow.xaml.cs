/*
 * Lets the user choose between server and client TEF roles. The server role always yields
 * "localhost". The client role requires a host name, which can be typed or filled in from the name
 * of an imported .key file. IsServer and HostnameMaster are meant to be read after the dialog
 * returns true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace PDV_Launcher.Views
{
    public partial class TefConfigWindow : Window
    {
        public bool IsServer { get; private set; } = true;
        public string HostnameMaster { get; private set; } = "localhost";

        public TefConfigWindow()
        {
            InitializeComponent();
        }

        private void Radio_Checked(object sender, RoutedEventArgs e)
        {
            // The Checked event can fire during InitializeComponent, before the named elements are
            // assigned, so it is ignored until both exist.
            if (PanelClientConfig == null || RadioServer == null) return;

            if (RadioServer.IsChecked == true)
            {
                PanelClientConfig.Visibility = Visibility.Collapsed;
                IsServer = true;
            }
            else
            {
                PanelClientConfig.Visibility = Visibility.Visible;
                IsServer = false;
            }
        }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog 
            { 
                Filter = "Chave TEF (*.key)|*.key", 
                Title = "Selecione a chave gerada no Servidor" 
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // A read failure leads to the "invalid key" message. The host name is taken
                    // only from the file name, upper-cased: caixa01.key gives CAIXA01.
                    string content = File.ReadAllText(openFileDialog.FileName);
                    TxtHostname.Text = System.IO.Path.GetFileNameWithoutExtension(openFileDialog.FileName).ToUpper();
                    MessageBox.Show("Configuração importada!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch
                {
                    MessageBox.Show("Arquivo de chave inválido.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnInstalar_Click(object sender, RoutedEventArgs e)
        {
            // Only the client role needs a host name.
            if (!IsServer && string.IsNullOrWhiteSpace(TxtHostname.Text))
            {
                MessageBox.Show("Digite o nome do servidor ou IP.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // A typed host name is trimmed, while the server role ignores the text box.
                HostnameMaster = IsServer ? "localhost" : TxtHostname.Text.Trim();
                DialogResult = true;
                Close();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
