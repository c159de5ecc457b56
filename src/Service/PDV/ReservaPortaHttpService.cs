using System;
using System.Diagnostics;
using PDV_Launcher.Service.Shared;

namespace PDV_Launcher.Service.PDV
{
    /// <summary>
    /// Reserva a porta da Comanda LAN (http://+:8787/) no launcher, quando ele roda elevado.
    /// A reserva do urlacl dá o direito aos usuários da máquina, e assim o PDV abre a porta
    /// sem pedir administrador.
    /// </summary>
    public static class ReservaPortaHttpService
    {
        private const int PortaHttpComanda = 8787;
        // S-1-5-32-545 = BUILTIN\Users (todos os logins da estação), sem depender do nome
        // localizado do grupo.
        private const string SidUsuariosDaMaquina = "S-1-5-32-545";

        /// <summary>
        /// Reserva a porta da Comanda LAN. No ambiente de teste apenas loga; sem elevação
        /// apenas loga que a reserva não foi tentada.
        /// </summary>
        public static void GarantirReservaComandaLan()
        {
            // "+" is the strong wildcard, so the reservation covers every host name and address
            // the tablet may use to reach this port.
            var prefixo = $"http://+:{PortaHttpComanda}/";

            // The test environment never touches the real reservation, so a test run leaves the
            // machine's urlacl table as it was.
            if (AmbienteDeTeste.Ativo)
            {
                LauncherLogger.Log("[ReservaPorta] SANDBOX DE TESTE: faria a reserva de " + prefixo + " (netsh http add urlacl), mas nao toca na reserva real.");
                return;
            }

            // Adding a urlacl needs administrator rights; without them netsh would only fail, so
            // the attempt is skipped and logged.
            if (!ElevacaoService.EstaElevado)
            {
                LauncherLogger.Log($"[ReservaPorta] processo NÃO elevado — a reserva de {prefixo} não foi tentada agora. Não é falha silenciosa: a comanda LAN fica indisponível até o operador clicar em \"Liberar a porta do tablet\" no PDV (Configurações > Comanda), que pede a permissão do Windows uma única vez e já libera o firewall junto.");
                return;
            }

            try
            {
                // Its exit code is ignored: when no earlier reservation exists the delete fails,
                // and the add below still has to run. Deleting first avoids a failure because the
                // prefix is already reserved.
                ExecutarNetsh("http delete urlacl url=" + prefixo); // remove reserva anterior do mesmo prefixo
                // GX grants generic execute to BUILTIN\Users, which is the right needed to
                // register the prefix. A standard login can then open the listener.
                var args = $"http add urlacl url={prefixo} sddl=D:(A;;GX;;;{SidUsuariosDaMaquina})";
                var code = ExecutarNetsh(args);
                // A nonzero code does not stop the launcher; the operator can grant the port later
                // from the PDV.
                if (code == 0)
                {
                    LauncherLogger.Log($"[ReservaPorta] Porta da Comanda LAN reservada: {prefixo} (o PDV abre a porta sem administrador a partir de agora).");
                }
                else
                {
                    LauncherLogger.Log($"[ReservaPorta] netsh retornou código {code} ao reservar {prefixo} — o PDV vai pedir a liberação na tela Configurações > Comanda quando precisar.");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as netsh not being found, is logged and swallowed, so
                // reserving the port never stops installation.
                LauncherLogger.Log($"[ReservaPorta] Falha ao reservar {prefixo}: {ex.Message}. A instalação segue; a comanda pode exigir liberação manual no PDV.");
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
                RedirectStandardError = true
            };
            // -1 marks a process that never started, apart from any netsh exit code.
            using (var p = Process.Start(psi))
            {
                if (p == null) return -1;
                // Both streams are read to the end before waiting, so a full output pipe cannot
                // block netsh while the launcher waits for it to exit. stderr is read only after
                // stdout reaches its end.
                string saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (!string.IsNullOrWhiteSpace(saida))
                {
                    LauncherLogger.Log("[ReservaPorta] netsh " + argumentos + " -> " + saida.Trim());
                }
                return p.ExitCode;
            }
        }
    }
}
