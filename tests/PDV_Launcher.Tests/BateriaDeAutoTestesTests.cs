using PDV_Launcher.Tests;
using Xunit;

namespace PDV_Launcher.Tests.Xunit
{
    public class BateriaDeAutoTestesTests
    {
        /// <summary>O --test-mode: a bateria roda todo [AutoTeste] linkado e todos passam.</summary>
        [Fact]
        public async Task BateriaDoModoDeTeste_PassaInteira()
        {
            Assert.True(await TestRunnerService.ExecutarBateriaDeTestes());
        }
    }
}
