/*
 * Exercises ShortcutService by writing .lnk files with it and reading them back. One test takes a
 * shortcut through creation, a call that changes nothing, and a change of target. Another splices
 * an item-ID list into a written file, the way Windows stores it, and checks that reading skips
 * past it; it also checks that a non-link file and a missing file both read as null. A third
 * checks that NormalizarCaminho hands back its input instead of throwing.
 */
using PDV_Launcher.Service.PDV;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    /// <summary>Atalhos .lnk gravados e lidos pelo próprio ShortcutService.</summary>
    public class AtalhoTests
    {
        [Fact]
        public void Atalho_CriaReapontaOuDeixaComoEsta_ELeAlvoEDescricao()
        {
            using var pasta = new PastaTemporaria();
            string lnk = pasta.Em("PDV GaldeLia.lnk");
            string velho = pasta.Em("Instalação", "PDV_Launcher.exe");
            string novo = pasta.Em("Instalação", "pdv.exe");

            // The call returns true when it wrote the file, so the first call creates the link.
            Assert.True(ShortcutService.GarantirAtalhoNoCaminho(lnk, velho, pasta.Caminho, "Inicia o PDV GaldeLia"));
            Assert.Equal((velho, "Inicia o PDV GaldeLia"), ShortcutService.LerAtalhoCompleto(lnk));

            byte[] antes = File.ReadAllBytes(lnk);
            // The target is the same and only the description differs, so the call returns false
            // and leaves the file byte for byte unchanged. Only the target decides whether the
            // link is rewritten.
            Assert.False(ShortcutService.GarantirAtalhoNoCaminho(lnk, velho, pasta.Caminho, "outra descricao"));
            Assert.Equal(antes, File.ReadAllBytes(lnk));

            // A new target rewrites the same file and returns true again.
            Assert.True(ShortcutService.GarantirAtalhoNoCaminho(lnk, novo, pasta.Caminho, "Inicia o PDV GaldeLia"));
            Assert.Equal(novo, ShortcutService.LerAlvoDoAtalho(lnk));
        }

        [Fact]
        public void Leitura_PulaAListaDeIdsDoWindows_EArquivoAusenteOuInvalidoDaNulo()
        {
            using var pasta = new PastaTemporaria();
            string lnk = pasta.Em("com-ids.lnk");
            ShortcutService.CriarAtalhoParaTeste(lnk, @"C:\PDV\Launcher\pdv.exe", @"C:\PDV\Launcher", "Inicia o PDV GaldeLia", @"C:\PDV\Launcher\pdv.exe");

            // Como o Windows grava: flag HasLinkTargetIDList e a lista logo depois do cabeçalho.
            byte[] original = File.ReadAllBytes(lnk);
            byte[] listaDeIds = { 6, 0, 4, 0, 0x1F, 0x50, 0, 0 };
            // Offset 0x4C is the end of the fixed shell-link header, so the list goes between the
            // header and the rest of the original bytes.
            byte[] comIds = original[..0x4C].Concat(listaDeIds).Concat(original[0x4C..]).ToArray();
            // Byte 0x14 begins the LinkFlags field, and bit 0x01 there declares the inserted list.
            // Without the bit, a reader would take the inserted bytes for the next structure.
            comIds[0x14] |= 0x01;
            File.WriteAllBytes(lnk, comIds);
            Assert.Equal((@"C:\PDV\Launcher\pdv.exe", "Inicia o PDV GaldeLia"), ShortcutService.LerAtalhoCompleto(lnk));

            File.WriteAllText(pasta.Em("texto.lnk"), "nao e um atalho");
            Assert.Null(ShortcutService.LerAlvoDoAtalho(pasta.Em("texto.lnk")));
            Assert.Null(ShortcutService.LerAlvoDoAtalho(pasta.Em("nao-existe.lnk")));
        }

        [Fact]
        public void NormalizarCaminho_NuncaLanca()
        {
            Assert.Equal("", ShortcutService.NormalizarCaminho(""));
            // A path that does not exist yet still resolves against the current directory.
            Assert.Equal(Path.GetFullPath("ainda/nao/existe.exe"), ShortcutService.NormalizarCaminho("ainda/nao/existe.exe"));
            // Path.GetFullPath rejects an embedded NUL, yet the input comes back unchanged rather
            // than as an exception.
            Assert.Equal("caminho\0invalido", ShortcutService.NormalizarCaminho("caminho\0invalido"));
        }
    }
}
