using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Views
{
    /// <summary>
    /// Janela modal de aviso de atendimento.
    /// </summary>
    public partial class AvisoAtendimentoWindow : Window
    {
        private readonly bool _exigeCiente;
        private readonly string _idAviso;
        private bool _confirmado;
        private bool _usarCamadaFundo;
        private DispatcherTimer? _timerHabilitarBotao;
        // Posição do bloco de texto quando a arte cobre o cartão todo (modo "fundo").
        private string _posicaoTexto = "topo";
        // Bitmap da arte em modo "fundo", guardado pra calcular o contraste automático.
        private BitmapSource? _bitmapFundo;

        public bool Confirmado => _confirmado;

        /// <param name="imagemLocalPath">Caminho local de um arquivo de imagem já baixado — se nulo/vazio,
        /// a janela NÃO tenta exibir nada de imagem; falha de decode ⇒ aviso exibido só com texto, sem
        /// erro visível ao cliente.</param>
        /// <param name="composicao">"centro"|"esquerda"|"direita"|"fundo" lido do
        /// <c>aviso_imagem_composicao</c> do manifesto.</param>
        /// <param name="textoBotao">Rótulo opcional do botão (máx. 20 caracteres) — quando nulo/vazio, cai no padrão.</param>
        /// <param name="alinhamento">"esquerda"|"centro"|"direita" do bloco de texto, lido de <c>titulo_alinhamento</c>/<c>texto_alinhamento</c> do manifesto.</param>
        /// <param name="tamanhoTexto">"normal"|"grande" do bloco de texto, lido de <c>titulo_tamanho</c>/<c>texto_tamanho</c> do manifesto.</param>
        /// <param name="posicaoTexto">"topo"|"centro"|"rodape" — onde o título+corpo ficam POSICIONADOS dentro do cartão quando
        /// a arte cobre o cartão todo (modo "fundo"); nos modos normais ("centro"/"esquerda"/"direita") não tem efeito prático (a imagem já
        /// ocupa um lado inteiro e o texto fica do outro lado, sem sobreposição). Nulo/vazio/inválido ⇒ "topo".</param>
        public AvisoAtendimentoWindow(string idAviso, string titulo, string texto, bool exigeCiente,
            string? imagemLocalPath = null, string? composicao = null, string? textoBotao = null,
            string? alinhamento = null, string? tamanhoTexto = null, string? posicaoTexto = null)
        {
            InitializeComponent();

            _idAviso = idAviso;
            _exigeCiente = exigeCiente;

            var posicaoEfetiva = string.IsNullOrWhiteSpace(posicaoTexto) ? "topo" : posicaoTexto.Trim().ToLowerInvariant();
            // Any value other than the three known positions becomes "topo", so the switches
            // further down only ever see these values.
            _posicaoTexto = posicaoEfetiva is "topo" or "centro" or "rodape" ? posicaoEfetiva : "topo";

            var comTitulo = !string.IsNullOrWhiteSpace(titulo);
            TxtTitulo.Text = titulo;
            TxtTitulo.Visibility = comTitulo ? Visibility.Visible : Visibility.Collapsed;
            TxtTexto.Text = texto;

            var alinhamentoEfetivo = TraduzAlinhamento(alinhamento);
            TxtTitulo.HorizontalAlignment = HorizontalAlignment.Stretch;
            TxtTitulo.TextAlignment = alinhamentoEfetivo;
            TxtTexto.HorizontalAlignment = HorizontalAlignment.Stretch;
            TxtTexto.TextAlignment = alinhamentoEfetivo;

            var grande = string.Equals(tamanhoTexto, "grande", StringComparison.OrdinalIgnoreCase);
            TxtTitulo.FontSize = grande ? 26 : 20;
            TxtTexto.FontSize = grande ? 18 : 14;

            var rotuloBotao = !string.IsNullOrWhiteSpace(textoBotao) ? textoBotao.Trim() : (exigeCiente ? "CIENTE" : "FECHAR");
            // The label is cut to 20 characters after trimming, and the font size is chosen from
            // this final length.
            if (rotuloBotao.Length > 20) rotuloBotao = rotuloBotao[..20];
            DefinirTextoBotao(rotuloBotao);

            ConfigurarImagem(imagemLocalPath, composicao);

            Loaded += AvisoAtendimentoWindow_Loaded;
            Closing += AvisoAtendimentoWindow_Closing;
            PreviewKeyDown += AvisoAtendimentoWindow_PreviewKeyDown;
        }

        private static TextAlignment TraduzAlinhamento(string? alinhamento) => alinhamento?.Trim().ToLowerInvariant() switch
        {
            "centro" => TextAlignment.Center,
            "direita" => TextAlignment.Right,
            _ => TextAlignment.Left,
        };

        // Tamanho de fonte do botão proporcional ao comprimento do rótulo (base 14px, piso 11px);
        // sem quebra de linha — se o rótulo ainda assim estourar a largura útil do botão, é cortado com reticências.
        private void DefinirTextoBotao(string rotulo)
        {
            // Length bands: up to 8 characters use 14px, 9–12 use 13px, 13–16 use 12px, and 17–20
            // use 11px; the label is already cut to 20 characters.
            var fonte = rotulo.Length <= 8 ? 14 : rotulo.Length <= 12 ? 13 : rotulo.Length <= 16 ? 12 : 11;
            BtnCiente.Content = new TextBlock
            {
                Text = rotulo,
                FontSize = fonte,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 176,
            };
        }

        private void ConfigurarImagem(string? imagemLocalPath, string? composicao)
        {
            if (string.IsNullOrWhiteSpace(imagemLocalPath))
            {
                LauncherLogger.Log($"[AvisoAtendimento] Aviso id='{_idAviso}': sem imagem local disponível — exibindo só texto.");
                return;
            }

            BitmapImage imagem;
            try
            {
                imagem = new BitmapImage();
                imagem.BeginInit();
                // OnLoad reads the whole file during EndInit, so decode errors are caught here and
                // the file is not kept open; Freeze makes the bitmap read-only.
                imagem.CacheOption = BitmapCacheOption.OnLoad;
                // A relative or badly formed path throws here and is handled like a decode
                // failure: the notice shows text only.
                imagem.UriSource = new Uri(imagemLocalPath, UriKind.Absolute);
                imagem.EndInit();
                imagem.Freeze();
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[AvisoAtendimento] Aviso id='{_idAviso}': falha ao decodificar imagem local ('{imagemLocalPath}'): {ex.GetType().Name}: {ex.Message} — exibindo só texto.");
                return;
            }

            var modo = string.IsNullOrWhiteSpace(composicao) ? "centro" : composicao.Trim().ToLowerInvariant();
            switch (modo)
            {
                case "fundo":
                    // Guarda o bitmap e só marca o modo — o desenho da camada (que precisa do tamanho REAL do
                    // cartão, já em layout) é adiado pra depois do primeiro layout pass (Loaded), em
                    // vez de fazer o mesmo cálculo aqui antes da janela ter tamanho definido.
                    ImgFundo.Source = imagem;
                    _bitmapFundo = imagem;
                    _usarCamadaFundo = true;
                    break;
                case "esquerda":
                case "direita":
                    ImgLateral.Source = imagem;
                    DockPanel.SetDock(ImgLateral, modo == "direita" ? Dock.Right : Dock.Left);
                    TextoLateralPanel.Margin = modo == "direita" ? new Thickness(0, 0, 20, 0) : new Thickness(20, 0, 0, 0);
                    // In the side layouts the title and body move into the DockPanel next to the
                    // image. A UIElement can have only one parent, so each is removed before it is
                    // added.
                    StackConteudo.Children.Remove(TxtTitulo);
                    StackConteudo.Children.Remove(TxtTexto);
                    TextoLateralPanel.Children.Add(TxtTitulo);
                    TextoLateralPanel.Children.Add(TxtTexto);
                    PainelLateral.Visibility = Visibility.Visible;
                    break;
                default: // "centro" (e qualquer valor inválido/ausente)
                    ImgCentro.Source = imagem;
                    ImgCentro.Visibility = Visibility.Visible;
                    break;
            }

            LauncherLogger.Log($"[AvisoAtendimento] Aviso id='{_idAviso}': imagem local usada na exibição (composicao='{modo}', arquivo='{imagemLocalPath}').");
        }

        /// <summary>
        /// Runs from Loaded, after the first layout pass, because it needs the real size of
        /// GridConteudo; at zero width or height it returns and the background layer stays
        /// collapsed.
        /// </summary>
        private void AplicarCamadaFundo()
        {
            var largura = GridConteudo.ActualWidth;
            var altura = GridConteudo.ActualHeight;
            if (largura <= 0 || altura <= 0) return;

            CamadaFundo.Width = largura;
            CamadaFundo.Height = altura;
            // The clip uses radius 6, the same as the outer Border's CornerRadius, so the art does
            // not spill past the rounded corners of the card.
            CamadaFundo.Clip = new RectangleGeometry(new System.Windows.Rect(0, 0, largura, altura), 6, 6);
            CamadaFundo.Visibility = Visibility.Visible;

            // Order matters: the text position is set first, because the contrast measurement
            // samples the band chosen by the same _posicaoTexto.
            AjustarPosicaoTextoSobreFundo(altura);
            AjustarContrasteSobreFundo(largura, altura);
        }

        // O bloco de texto + botão (dentro do ScrollViewer) ocupa o topo do cartão
        // POR PADRÃO. Aqui, e só aqui (o caso único de modo "fundo" com arte cobrindo o cartão
        // todo), ele pode PARAR no topo, CENTRO ou RODAPÉ conforme `aviso_texto_posicao` — quando
        // o conteúdo inteiro cabe na área visível, o StackPanel ganha um VerticalAlignment
        // explícito pra mover o bloco; quando NÃO cabe (conteúdo comprido, precisa da barra de
        // rolagem), o bloco segue colado no topo e o conteúdo rola normalmente.
        private void AjustarPosicaoTextoSobreFundo(double alturaCartao)
        {
            var alturaConteudo = StackConteudo.ActualHeight;
            // ViewportHeight is 0 before the ScrollViewer has measured, so the card height is used
            // instead.
            var alturaDisponivel = ScrollConteudo.ViewportHeight > 0 ? ScrollConteudo.ViewportHeight : alturaCartao;
            // If the content is at least as tall as the viewport, it stays at the top so the
            // ScrollViewer can scroll it; a value of 0 means it has not been measured, and top is
            // used as well.
            if (alturaConteudo <= 0 || alturaConteudo >= alturaDisponivel)
            {
                StackConteudo.VerticalAlignment = VerticalAlignment.Top;
                return;
            }
            StackConteudo.VerticalAlignment = _posicaoTexto switch
            {
                "centro" => VerticalAlignment.Center,
                "rodape" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top,
            };
        }

        // Contraste automático: mede a luminância média (coeficientes Rec. 601) da faixa da arte
        // que fica ATRÁS do bloco de texto (faixa com altura = 1/3 da região visível da arte,
        // posicionada no topo/centro/rodapé conforme `aviso_texto_posicao`, largura total da
        // região visível) e, se a faixa é predominantemente clara, troca o véu escuro por um véu
        // branco translúcido e título/corpo pra preto; faixa escura mantém o véu escuro + texto
        // branco padrão. Falhou em calcular (sem imagem, bitmap inválido, região zero): mantém o
        // padrão, sem derrubar a janela nem a composição que já está sendo mostrada.
        private void AjustarContrasteSobreFundo(double larguraCartao, double alturaCartao)
        {
            try
            {
                if (_bitmapFundo is null) return;
                var regiaoVisivel = CalcularRegiaoVisivelDaArte(_bitmapFundo.PixelWidth, _bitmapFundo.PixelHeight, larguraCartao, alturaCartao);
                var faixaTexto = ExtrairFaixaVertical(regiaoVisivel, _posicaoTexto);
                var luminancia = MedirLuminanciaMedia(_bitmapFundo, faixaTexto);
                if (!luminancia.HasValue) return;

                // Luminance is on a 0–255 scale; only an average strictly above 150 switches to
                // black text and a white veil. Otherwise the XAML defaults, white text and the
                // dark #59000000 veil, stay in place.
                var ehClara = luminancia.Value > 150;
                if (ehClara)
                {
                    TxtTitulo.Foreground = System.Windows.Media.Brushes.Black;
                    TxtTexto.Foreground = System.Windows.Media.Brushes.Black;
                    VeuFundo.Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF));
                }
                LauncherLogger.Log($"[AvisoAtendimento] Aviso id='{_idAviso}': contraste automático calculado (luminância média={luminancia.Value:F0}/255, região='{(ehClara ? "clara" : "escura")}', posicao_texto='{_posicaoTexto}').");
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[AvisoAtendimento] Aviso id='{_idAviso}': falha ao calcular contraste automático (mantendo véu escuro + texto branco padrão): {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Calcula a região da arte que ESTÁ VISÍVEL quando ela cobre o contêiner inteiro onde é
        // desenhada (UniformToFill: mantém proporção, recorta o que passar).
        private static System.Windows.Int32Rect CalcularRegiaoVisivelDaArte(int pixelWidth, int pixelHeight, double containerWidth, double containerHeight)
        {
            // Degenerate sizes return the whole image, with negatives clamped to 0; a zero-sized
            // region then makes MedirLuminanciaMedia return null, and the default colours are
            // kept.
            if (pixelWidth <= 0 || pixelHeight <= 0 || containerWidth <= 0 || containerHeight <= 0)
                return new System.Windows.Int32Rect(0, 0, Math.Max(pixelWidth, 0), Math.Max(pixelHeight, 0));

            var razaoContainer = containerWidth / containerHeight;
            var razaoImagem = (double)pixelWidth / pixelHeight;

            int cropWidth, cropHeight;
            int cropX, cropY;
            // When the image is wider than the container, UniformToFill fills the height and crops
            // the sides. For example, a 2000x1000 image in a 600x400 card has ratio 1.5 against
            // 2.0, so the visible width is 1500 and starts at x = 250.
            if (razaoImagem > razaoContainer)
            {
                cropHeight = pixelHeight;
                cropWidth = Math.Max(1, (int)Math.Round(pixelHeight * razaoContainer));
                cropX = (pixelWidth - cropWidth) / 2;
                cropY = 0;
            }
            else
            {
                cropWidth = pixelWidth;
                cropHeight = Math.Max(1, (int)Math.Round(pixelWidth / razaoContainer));
                cropY = (pixelHeight - cropHeight) / 2;
                cropX = 0;
            }

            // Clamping keeps the rectangle inside the bitmap even when rounding pushes cropWidth
            // or cropHeight one pixel past the edge, because CopyPixels rejects rectangles that
            // are out of bounds.
            cropWidth = Math.Min(cropWidth, pixelWidth - cropX);
            cropHeight = Math.Min(cropHeight, pixelHeight - cropY);
            return new System.Windows.Int32Rect(cropX, cropY, cropWidth, cropHeight);
        }

        // Faixa do terço vertical da região visível correspondente à posição do bloco de texto
        // (topo → primeiro terço, centro → terço do meio, rodapé → último terço) — largura total
        // da região visível.
        private static System.Windows.Int32Rect ExtrairFaixaVertical(System.Windows.Int32Rect regiaoVisivel, string posicaoTexto)
        {
            // Integer division: a region shorter than 3 pixels gives a height of 0 and falls back
            // to the whole region. For example, a height of 1000 gives bands of 333, and the
            // "centro" band starts at offset 333.
            var alturaFaixa = regiaoVisivel.Height / 3;
            if (alturaFaixa <= 0) return regiaoVisivel;

            var offsetY = posicaoTexto switch
            {
                "rodape" => regiaoVisivel.Height - alturaFaixa,
                "centro" => (regiaoVisivel.Height - alturaFaixa) / 2,
                _ => 0,
            };
            return new System.Windows.Int32Rect(regiaoVisivel.X, regiaoVisivel.Y + offsetY, regiaoVisivel.Width, alturaFaixa);
        }

        private static double? MedirLuminanciaMedia(BitmapSource bitmap, System.Windows.Int32Rect regiao)
        {
            if (regiao.Width <= 0 || regiao.Height <= 0) return null;

            // Converting to Bgra32 fixes the byte order as B, G, R, A at 4 bytes per pixel, which
            // the stride and the offsets below depend on whatever the source format was.
            var convertido = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            var stride = regiao.Width * 4;
            var buffer = new byte[stride * regiao.Height];
            convertido.CopyPixels(regiao, buffer, stride, 0);

            // Amostragem espaçada (~20x20 no máximo) — mais do que suficiente pra medir luminância
            // média de uma faixa de banner, mantém o custo O(constante) em cima do tamanho da arte.
            var total = regiao.Width * regiao.Height;
            // The step keeps the sample count near 400. For example, a 1200x300 band has 360000
            // pixels, so passo = sqrt(900) = 30, giving 40x10 = 400 samples; bands of 400 pixels
            // or fewer use step 1 and read every pixel.
            var passo = Math.Max(1, (int)Math.Sqrt(total / 400.0));

            long somaLuminancia = 0;
            int contagem = 0;
            for (int y = 0; y < regiao.Height; y += passo)
            {
                var linhaOffset = y * stride;
                for (int x = 0; x < regiao.Width; x += passo)
                {
                    var offset = linhaOffset + x * 4;
                    var b = buffer[offset];
                    var g = buffer[offset + 1];
                    var r = buffer[offset + 2];
                    // Each sample is truncated to a whole number before it is added, so the
                    // average can be up to one unit below the exact value; the 150 threshold is
                    // compared against this truncated average.
                    somaLuminancia += (long)(0.299 * r + 0.587 * g + 0.114 * b);
                    contagem++;
                }
            }

            return contagem > 0 ? (double)somaLuminancia / contagem : null;
        }

        /// <summary>
        /// Exibe a janela como modal (bloqueando a thread/Dispatcher atual) e retorna somente
        /// depois de a janela do aviso ser fechada.
        /// </summary>
        public void ExibirEAguardarConfirmacao(Window? possivelOwner)
        {
            LauncherLogger.Log($"[AvisoAtendimento] Aviso id='{_idAviso}' exibido (exige_ciente={_exigeCiente}), aguardando confirmação.");
            // Owner só se a janela pai estiver visível — atribuir Owner a uma janela ainda não visível
            // lança InvalidOperationException; sem owner visível, a janela do aviso se centraliza na tela.
            if (possivelOwner is not null && possivelOwner.IsVisible)
            {
                Owner = possivelOwner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // ShowDialog blocks here and runs a nested message loop until the window closes;
            // Confirmado then reports whether the user acknowledged the notice.
            ShowDialog();
        }

        private void AvisoAtendimentoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_usarCamadaFundo)
            {
                AplicarCamadaFundo();
            }

            if (!_exigeCiente)
            {
                BtnCiente.IsEnabled = true;
                BtnCiente.Focus();
                return;
            }

            // A mandatory notice keeps its button disabled for 1.5 seconds so it cannot be
            // dismissed by a click or key press that was already under way.
            _timerHabilitarBotao = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _timerHabilitarBotao.Tick += TimerHabilitarBotao_Tick;
            _timerHabilitarBotao.Start();
        }

        private void TimerHabilitarBotao_Tick(object? sender, EventArgs e)
        {
            // The timer is stopped and unhooked on the first tick, so it fires only once; it is
            // also stopped if the button is clicked first.
            PararTimer();
            BtnCiente.IsEnabled = true;
            BtnCiente.Focus();
        }

        private void PararTimer()
        {
            if (_timerHabilitarBotao is null) return;
            _timerHabilitarBotao.Stop();
            _timerHabilitarBotao.Tick -= TimerHabilitarBotao_Tick;
            _timerHabilitarBotao = null;
        }

        private void AvisoAtendimentoWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is always marked handled, so it never reaches any other handler.
            if (e.Key != Key.Escape) return;
            // A mandatory notice ignores Escape completely and can only be closed with the button.
            if (_exigeCiente)
            {
                e.Handled = true;
                return;
            }
            // Aviso sem exigência de ciente: Esc fecha assim que o botão estiver habilitado
            if (BtnCiente.IsEnabled)
            {
                _confirmado = true;
                Close();
            }
            e.Handled = true;
        }

        private void AvisoAtendimentoWindow_Closing(object? sender, CancelEventArgs e)
        {
            // A mandatory notice cancels every close, including Alt+F4 or closing from the owner,
            // until BtnCiente_Click sets _confirmado.
            if (_exigeCiente && !_confirmado)
            {
                e.Cancel = true;
            }
        }

        private void BtnCiente_Click(object sender, RoutedEventArgs e)
        {
            // _confirmado must be set before Close, otherwise the Closing handler would cancel the
            // close of a mandatory notice.
            _confirmado = true;
            LauncherLogger.Log($"[AvisoAtendimento] Usuário confirmou o aviso id='{_idAviso}' (exige_ciente={_exigeCiente}).");
            PararTimer();
            Close();
        }
    }
}
