using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.PDV
{
    /// <summary>
    /// Atalhos (.lnk) e a entrada de desinstalação do produto no Windows.
    ///
    /// <para>Os .lnk são gravados e lidos aqui mesmo, no formato binário Shell Link (cabeçalho,
    /// LinkInfo com o caminho local do alvo e as strings de descrição e pasta de trabalho), sem
    /// COM. Na leitura, a lista de IDs do alvo (que o Windows grava) é pulada.</para>
    /// </summary>
    public static class ShortcutService
    {
        // CLSID fixo do Shell Link: 00021401-0000-0000-C000-000000000046.
        private static readonly Guid ClsidShellLink = new("00021401-0000-0000-C000-000000000046");

        private const uint TemListaDeIds = 0x1;
        private const uint TemLinkInfo = 0x2;
        private const uint TemDescricao = 0x4;
        private const uint TemPastaDeTrabalho = 0x10;
        private const uint TemIcone = 0x40;
        private const uint EhUnicode = 0x80;

        private const uint LinkInfoComCaminhoLocal = 0x1;

        // ---------------------------------------------------------------------
        // ATALHOS DO PRODUTO

        /// <summary>
        /// Garante os atalhos "{nomeApp}.lnk" da Área de Trabalho e do Menu Iniciar apontando para
        /// <paramref name="exe"/>. Nunca lança: falha só vai para o log.
        /// </summary>
        public static void GarantirAtalhoApontandoPara(string nomeApp, string exe, string? pastaTrabalho = null)
        {
            foreach (var pasta in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                try
                {
                    string lnk = Path.Combine(AmbienteDeTeste.PastaEspecial(pasta), nomeApp + ".lnk");
                    if (GarantirAtalhoNoCaminho(lnk, exe, pastaTrabalho ?? Path.GetDirectoryName(exe) ?? "", "Inicia o " + nomeApp))
                        LauncherLogger.Log($"[Atalho] '{lnk}' agora aponta para '{exe}'.");
                }
                catch (Exception ex)
                {
                    LauncherLogger.Log($"[Atalho] atalho em {pasta} NAO garantido ({ex.GetType().Name}: {ex.Message}).");
                }
            }
        }

        /// <summary>
        /// Cria o atalho, ou o reaponta quando o alvo gravado não é <paramref name="alvo"/>;
        /// já correto, não mexe. Devolve true quando gravou.
        /// </summary>
        public static bool GarantirAtalhoNoCaminho(string lnk, string alvo, string pastaTrabalho, string descricao)
        {
            string? atual = LerAlvoDoAtalho(lnk);
            if (atual != null && string.Equals(NormalizarCaminho(atual), NormalizarCaminho(alvo), StringComparison.OrdinalIgnoreCase))
                return false;

            EscreverAtalho(lnk, alvo, pastaTrabalho, descricao, null);
            return true;
        }

        /// <summary>Grava o atalho exatamente como pedido, mesmo com alvo inexistente.</summary>
        public static void CriarAtalhoParaTeste(string lnk, string alvo, string pastaTrabalho, string descricao, string? icone)
            => EscreverAtalho(lnk, alvo, pastaTrabalho, descricao, icone);

        /// <summary>Alvo gravado no atalho; null se o arquivo não existe ou não é legível.</summary>
        public static string? LerAlvoDoAtalho(string lnk) => LerAtalhoCompleto(lnk).alvo;

        /// <summary>Alvo e descrição gravados no atalho; (null, null) se não é legível.</summary>
        public static (string? alvo, string? descricao) LerAtalhoCompleto(string lnk)
        {
            try
            {
                if (!File.Exists(lnk)) return (null, null);
                using var leitor = new BinaryReader(File.OpenRead(lnk), Encoding.Unicode);

                if (leitor.ReadUInt32() != 0x4C || new Guid(leitor.ReadBytes(16)) != ClsidShellLink)
                    return (null, null);
                uint flags = leitor.ReadUInt32();
                leitor.BaseStream.Position = 0x4C;

                if ((flags & TemListaDeIds) != 0)
                {
                    int tamanhoDaLista = leitor.ReadUInt16();
                    leitor.BaseStream.Position += tamanhoDaLista;
                }

                string? alvo = null;
                if ((flags & TemLinkInfo) != 0)
                {
                    long inicio = leitor.BaseStream.Position;
                    uint tamanho = leitor.ReadUInt32();
                    uint tamanhoCabecalho = leitor.ReadUInt32();
                    uint flagsInfo = leitor.ReadUInt32();
                    leitor.ReadUInt32(); // VolumeIDOffset
                    uint offsetLocal = leitor.ReadUInt32();
                    leitor.ReadUInt32(); // CommonNetworkRelativeLinkOffset
                    uint offsetSufixo = leitor.ReadUInt32();
                    uint offsetLocalUnicode = tamanhoCabecalho >= 0x24 ? leitor.ReadUInt32() : 0;
                    uint offsetSufixoUnicode = tamanhoCabecalho >= 0x24 ? leitor.ReadUInt32() : 0;

                    if ((flagsInfo & LinkInfoComCaminhoLocal) != 0)
                    {
                        alvo = offsetLocalUnicode != 0
                            ? LerTextoTerminado(leitor, inicio + offsetLocalUnicode, true) + LerTextoTerminado(leitor, inicio + offsetSufixoUnicode, true)
                            : LerTextoTerminado(leitor, inicio + offsetLocal, false) + LerTextoTerminado(leitor, inicio + offsetSufixo, false);
                    }
                    leitor.BaseStream.Position = inicio + tamanho;
                }

                string? descricao = (flags & TemDescricao) != 0 ? LerStringData(leitor, flags) : null;
                return (alvo, descricao);
            }
            catch
            {
                return (null, null);
            }
        }

        private static string LerTextoTerminado(BinaryReader leitor, long posicao, bool unicode)
        {
            leitor.BaseStream.Position = posicao;
            var bytes = new List<byte>();
            while (true)
            {
                byte[] caractere = leitor.ReadBytes(unicode ? 2 : 1);
                if (caractere.All(b => b == 0)) break;
                bytes.AddRange(caractere);
            }
            return (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(bytes.ToArray());
        }

        private static string LerStringData(BinaryReader leitor, uint flags)
        {
            int caracteres = leitor.ReadUInt16();
            byte[] bytes = leitor.ReadBytes((flags & EhUnicode) != 0 ? caracteres * 2 : caracteres);
            return ((flags & EhUnicode) != 0 ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
        }

        private static void EscreverAtalho(string lnk, string alvo, string pastaTrabalho, string descricao, string? icone)
        {
            uint flags = TemLinkInfo | EhUnicode | TemDescricao | TemPastaDeTrabalho | (icone != null ? TemIcone : 0);

            using var memoria = new MemoryStream();
            using var escritor = new BinaryWriter(memoria);

            // Cabeçalho (76 bytes).
            escritor.Write(0x4Cu);
            escritor.Write(ClsidShellLink.ToByteArray());
            escritor.Write(flags);
            escritor.Write(0x20u);           // FILE_ATTRIBUTE_ARCHIVE
            escritor.Write(new byte[24]);    // datas de criação, acesso e escrita
            escritor.Write(0u);              // tamanho do alvo
            escritor.Write(0);               // índice do ícone
            escritor.Write(1u);              // SW_SHOWNORMAL
            escritor.Write(new byte[12]);    // tecla de atalho e reservados

            // LinkInfo: VolumeID de disco fixo, caminho local em ANSI e em Unicode.
            byte[] caminhoAnsi = Encoding.Latin1.GetBytes(alvo + "\0");
            byte[] caminhoUnicode = Encoding.Unicode.GetBytes(alvo + "\0");
            const uint cabecalho = 0x24;
            const uint tamanhoVolume = 0x11;
            uint offsetLocal = cabecalho + tamanhoVolume;
            uint offsetSufixo = offsetLocal + (uint)caminhoAnsi.Length;
            uint offsetLocalUnicode = offsetSufixo + 1;
            uint offsetSufixoUnicode = offsetLocalUnicode + (uint)caminhoUnicode.Length;
            uint tamanho = offsetSufixoUnicode + 2;

            escritor.Write(tamanho);
            escritor.Write(cabecalho);
            escritor.Write(LinkInfoComCaminhoLocal);
            escritor.Write(cabecalho);       // VolumeIDOffset
            escritor.Write(offsetLocal);
            escritor.Write(0u);              // sem caminho de rede
            escritor.Write(offsetSufixo);
            escritor.Write(offsetLocalUnicode);
            escritor.Write(offsetSufixoUnicode);
            escritor.Write(tamanhoVolume);
            escritor.Write(3u);              // DRIVE_FIXED
            escritor.Write(0u);              // número de série
            escritor.Write(0x10u);           // rótulo vazio logo a seguir
            escritor.Write((byte)0);
            escritor.Write(caminhoAnsi);
            escritor.Write((byte)0);
            escritor.Write(caminhoUnicode);
            escritor.Write((short)0);

            // StringData, na ordem do formato: descrição, pasta de trabalho, ícone.
            foreach (string? texto in new[] { descricao, pastaTrabalho, icone })
            {
                if (texto == null) continue;
                escritor.Write((ushort)texto.Length);
                escritor.Write(Encoding.Unicode.GetBytes(texto));
            }

            escritor.Write(0u); // fim dos blocos extras
            File.WriteAllBytes(lnk, memoria.ToArray());
        }

        // ---------------------------------------------------------------------
        // CAMINHOS

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathName(string caminhoCurto, StringBuilder caminhoLongo, uint tamanho);

        /// <summary>
        /// Caminho completo, com os nomes curtos 8.3 expandidos quando o caminho existe. Nunca
        /// lança e nunca loga (o LauncherLogger chega aqui pelo PastasDoLauncher).
        /// </summary>
        public static string NormalizarCaminho(string caminho)
        {
            if (string.IsNullOrWhiteSpace(caminho)) return caminho;
            try
            {
                string completo = Path.GetFullPath(caminho);
                if (!OperatingSystem.IsWindows() || (!File.Exists(completo) && !Directory.Exists(completo)))
                    return completo;

                var longo = new StringBuilder(1024);
                uint tamanho = GetLongPathName(completo, longo, (uint)longo.Capacity);
                return tamanho > 0 && tamanho < longo.Capacity ? longo.ToString() : completo;
            }
            catch
            {
                return caminho;
            }
        }

        // ---------------------------------------------------------------------
        // REGISTRO DE DESINSTALAÇÃO

        private static string ChaveDesinstalacao(string nomeApp) =>
            AmbienteDeTeste.ChaveRegistro(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + nomeApp.Replace(" ", ""));

        /// <summary>
        /// Grava (HKCU) a entrada de "Aplicativos instalados" que o DesinstalarWindow remove.
        /// Falha só vai para o log.
        /// </summary>
        public static void RegistrarDesinstaladorNoWindows(string nomeApp, string raiz, string exeLauncher, string versao)
        {
            try
            {
                using RegistryKey? chave = Registry.CurrentUser.CreateSubKey(ChaveDesinstalacao(nomeApp));
                if (chave == null) return;
                chave.SetValue("DisplayName", nomeApp);
                chave.SetValue("DisplayVersion", versao);
                chave.SetValue("InstallLocation", raiz);
                chave.SetValue("DisplayIcon", exeLauncher);
                chave.SetValue("UninstallString", $"\"{exeLauncher}\" --desinstalar");
                LauncherLogger.Log($"[Desinstalador] registrado no Windows: {nomeApp} {versao} ({exeLauncher}).");
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Desinstalador] NAO registrado no Windows: {ex.Message}");
            }
        }

        /// <summary>
        /// Na entrada de desinstalação, os valores que nomeiam o executável legado (na pasta do
        /// canônico) passam a nomear o canônico. Falha só vai para o log.
        /// </summary>
        public static void RepontarRegistroSePreciso(string nomeApp, string exeCanonico, string nomeExeLegado)
        {
            try
            {
                using RegistryKey? chave = Registry.CurrentUser.OpenSubKey(ChaveDesinstalacao(nomeApp), writable: true);
                if (chave == null) return;

                string legado = Path.Combine(Path.GetDirectoryName(exeCanonico)!, nomeExeLegado);
                foreach (string nome in chave.GetValueNames())
                {
                    if (chave.GetValue(nome) is not string valor
                        || valor.IndexOf(legado, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    chave.SetValue(nome, valor.Replace(legado, exeCanonico, StringComparison.OrdinalIgnoreCase));
                    LauncherLogger.Log($"[Desinstalador] valor '{nome}' reapontado de '{nomeExeLegado}' para '{Path.GetFileName(exeCanonico)}'.");
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Desinstalador] registro NAO reapontado: {ex.Message}");
            }
        }
    }
}
