/*
 * Opens inbound Windows Firewall rules for the Comanda LAN ports, TCP 8787 and UDP 8788, by
 * running netsh. GarantirRegrasComandaLan returns without touching the firewall in the test
 * sandbox or when the process isn't elevated, and otherwise rebuilds each rule through
 * RecriarRegra, which calls ExecutarNetsh once to delete and once to add.
 */
using System.Diagnostics;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.PDV
{
    public static class FirewallService
    {
        /// <summary>
        /// The rule name is the key netsh delete matches on, so changing a name here leaves any
        /// rule created under the old name in place.
        /// </summary>
        private const string NomeRegraTcp = "PDV GaldeLia - Comanda LAN (TCP 8787)";
        private const string NomeRegraUdp = "PDV GaldeLia - Comanda LAN (UDP 8788)";

        private const int PortaHttpComanda = 8787;
        private const int PortaUdpDescoberta = 8788;

        public static void GarantirRegrasComandaLan()
        {
            if (AmbienteDeTeste.Ativo)
            {
                LauncherLogger.Log("[Firewall] SANDBOX DE TESTE: faria as regras da Comanda LAN (TCP 8787 / UDP 8788) com netsh, mas nao toca no firewall real.");
                return;
            }

            // `netsh advfirewall firewall add rule` exige elevação. Sem ela, as regras
            // ficam para o operador liberar pela tela do PDV.
            if (!ElevacaoService.EstaElevado)
            {
                LauncherLogger.Log("[Firewall] processo NÃO elevado — as regras da Comanda LAN (TCP 8787 / UDP 8788) não foram criadas agora. A comanda no tablet fica indisponível até o operador clicar em \"Liberar a porta do tablet\" no PDV (Configurações > Comanda).");
                return;
            }

            try
            {
                // Each call catches its own errors, so a failure on the TCP rule doesn't stop the
                // UDP rule.
                RecriarRegra(NomeRegraTcp, "TCP", PortaHttpComanda);
                RecriarRegra(NomeRegraUdp, "UDP", PortaUdpDescoberta);
            }
            catch (Exception ex)
            {
                LauncherLogger.Log("[Firewall] Falha ao configurar regras da Comanda LAN: " + ex.Message);
            }
        }

        private static void RecriarRegra(string nomeRegra, string protocolo, int porta)
        {
            try
            {
                // Deleting first keeps reruns from stacking rules with the same name; this exit
                // code is ignored, so a rule that doesn't exist yet isn't treated as an error.
                ExecutarNetsh($"advfirewall firewall delete rule name=\"{nomeRegra}\"");

                // Allowed only on the private and domain profiles; public networks stay closed.
                string addArgs = $"advfirewall firewall add rule name=\"{nomeRegra}\" dir=in action=allow " +
                                 $"protocol={protocolo} localport={porta} profile=private,domain";
                int exitCode = ExecutarNetsh(addArgs);

                if (exitCode == 0)
                {
                    LauncherLogger.Log($"[Firewall] Regra aplicada: {nomeRegra}.");
                }
                else
                {
                    LauncherLogger.Log($"[Firewall] netsh retornou código {exitCode} ao aplicar '{nomeRegra}' — pode exigir liberação manual (ver tela Configurações > Comanda no PDV).");
                }
            }
            catch (Exception ex)
            {
                LauncherLogger.Log($"[Firewall] Erro ao aplicar regra '{nomeRegra}': {ex.Message}");
            }
        }

        private static int ExecutarNetsh(string argumentos)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "netsh.exe",
                Arguments = argumentos,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var p = Process.Start(psi);
            // -1 means no process was started, and is logged like any other non-zero netsh code.
            if (p == null) return -1;
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
