using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 2)]

namespace Tides.Tests
{
    public class EntryTests
    {
        [Fact]
        public void BootShowsTheLoginScreen()
        {
            using var c = new Client();
            var s = c.WaitFor("Entrar");
            Assert.Contains("TextField", s);
            Assert.Contains("PasswordField", s);
            Assert.Contains("Criar conta", s);
            Assert.Contains("v0.9.1", s);
        }

        [Fact]
        public void SeededCharacterEntersItsCapital()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "ana_1");
            using var c = new Client("-server", srv.Url);
            var s = Flows.EnterWorld(c, "ana_1");
            Assert.Contains("Porto Tormenta", s);
        }
    }
}
