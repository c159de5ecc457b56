using System;
using System.Diagnostics;
using System.IO;
using PDV_Launcher.Models;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.PDV
{
    /// <summary>
    /// Fonte única da versão declarada do PDV instalado, a partir do local_version.txt
    /// e da FileVersion do executável do PDV.
    /// </summary>
    public static class VersaoInstaladaPdv
    {
        // 0.0.0 sinaliza à API uma primeira instalação; também é usado no reparo.
        public const string SemInstalacao = "0.0.0";

        /// <summary>
        /// Versão declarada do PDV instalado na estação e a fonte usada.
        /// Sem nenhuma versão válida: (null, "sem instalacao").
        /// </summary>
        public static (string instalada, string fonte) Ler(AppPaths paths)
        {
            if (paths == null) return (null, "sem instalacao");
            string textoLocal = null;
            string fileVersionExe = null;
            try
            {
                if (File.Exists(paths.ArquivoVersaoLocal))
                    textoLocal = File.ReadAllText(paths.ArquivoVersaoLocal);
            }
            catch { /* ilegível: segue para FileVersion */ }
            try
            {
                if (File.Exists(paths.ExecutavelPdv))
                    fileVersionExe = FileVersionInfo.GetVersionInfo(paths.ExecutavelPdv).FileVersion;
            }
            catch { /* exe corrompido ou em uso: ilegível como qualquer outro caso */ }
            return Resolver(textoLocal, fileVersionExe);
        }

        /// <summary>Decisão pura do par (local_version.txt, FileVersion).</summary>
        public static (string instalada, string fonte) Resolver(string textoLocalVersion, string fileVersionExe)
        {
            // Empty text, unparseable text and all-zero versions all count as missing, so they
            // cannot win the comparison below.
            string local = Valida(textoLocalVersion);
            string fv = Valida(fileVersionExe);
            // Both sources missing is the same result Ler gives for null paths, so callers see one
            // "no installation" shape.
            if (local == null && fv == null) return (null, "sem instalacao");
            if (local == null) return (fv, "PDV_Galdelia.exe (FileVersion; local_version.txt ausente ou ilegivel)");
            if (fv == null) return (local, "local_version.txt");

            // Only the sign of the result is used; 0 means both sources agree.
            int cmp = VersionUtils.Comparar(local, fv);
            if (cmp == 0) return (local, "local_version.txt");
            // Quando as fontes divergem, vale a menor das duas.
            return cmp < 0
                ? (local, $"local_version.txt (menor que a FileVersion {fv} do PDV_Galdelia.exe)")
                : (fv, $"PDV_Galdelia.exe (FileVersion; menor que o local_version.txt {local})");
        }

        /// <summary>
        /// Versão instalada reportada à API: instalada menor que a alvo é devolvida como está;
        /// igual ou maior que a alvo é reparo e reporta 0.0.0; sem versão também reporta 0.0.0.
        /// </summary>
        public static (string valor, string motivo) EscolherParaApi(string instalada, string fonte, string alvo)
        {
            // Null or blank becomes 0.0.0, which the API reads as a first installation.
            if (string.IsNullOrWhiteSpace(instalada))
                return (SemInstalacao, $"nao instalada, primeira instalacao");
            // The version is trimmed once here, so the comparison and the message use the same
            // text.
            string declarada = instalada.Trim();
            // Reparo: a versão declarada já é igual ou maior que a alvo.
            if (!string.IsNullOrWhiteSpace(alvo) && VersionUtils.Comparar(declarada, alvo) >= 0)
                return (SemInstalacao, $"reparo: instalada {declarada} ja e a alvo {alvo.Trim()}; 0.0.0 faz a API entregar o pacote");
            return (declarada, $"instalada, fonte={fonte}");
        }

        // Versão reconhecida: texto que Version.TryParse aceita e que não é 0.0.0.0.
        private static string Valida(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return null;
            t = t.Trim();
            if (!System.Version.TryParse(t, out var v)) return null;
            return (v.Major == 0 && v.Minor == 0 && Math.Max(v.Build, 0) == 0 && Math.Max(v.Revision, 0) == 0)
                ? null
                : t;
        }
    }
}
