using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Tides.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tides.Tests
{
    /// <summary>Steps of the entry screens that Flows doesn't have: pressing a control by its exact text,
    /// erasing a field, and a run of commands whose output (the game's log lines too) is kept.</summary>
    public static class EntrySteps
    {
        /// <summary>The screen's first line that starts with the text.</summary>
        public static string Line(string screen, string start)
            => screen.Split('\n').FirstOrDefault(l => l.StartsWith(start)) ?? throw new InvalidOperationException("no " + start + " on:\n" + screen);

        /// <summary>Clicks the control whose line starts with the text (`click` takes the first that contains it).</summary>
        public static void Press(Client c, string screen, string start) => Flows.Press(c, Line(screen, start));

        /// <summary>Clicks the field under the label and erases n characters from its end.</summary>
        public static void Erase(Client c, string screen, string label, int n)
        {
            Flows.Field(c, screen, label);
            for (int i = 0; i < n; i++) c.Do("key Backspace");
        }

        /// <summary>Polls the screen without pauses (for screens that stay up a moment only), keeping every line.</summary>
        public static string Catch(Client c, StringBuilder log, string text, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string s;
            while (!(s = c.Do("screen")).Contains(text))
            {
                log.Append(s);
                if (DateTime.UtcNow > until) throw new TimeoutException("no \"" + text + "\" on screen:\n" + s);
            }
            log.Append(s);
            return s;
        }

        public static Account Empty(GameServer g, string login)
        {
            var a = new Account { Login = login, Email = login + "@x.com", Secret = Flows.Pass, FullName = "Teste" };
            lock (g) g.Accounts.Add(a);
            return a;
        }

        public static Cmd[] Sent(GameServer g, string login, string kind)
        {
            lock (g) return g.SessionOf(login).Received.Where(x => x.K == kind).ToArray();
        }
    }

    public class EntryTests
    {
        // The start boots the client to the login screen; click, type and key reach its controls.
        [Fact]
        public void BootShowsTheLoginScreen()
        {
            using var srv = new Server();
            using var c = new Client("-server", srv.Url);
            var s = c.WaitFor("Entrar");
            Assert.Contains("Label \"Login ou e-mail\"", s);
            Assert.Contains("PasswordField", s);
            Assert.Contains("Button \"Criar conta\"", s);
            Assert.Contains("v0.9.1", s);
            Flows.Fill(c, s, "Login ou e-mail", "ninguem");
            Assert.Contains("TextField \"ninguem\"", c.Do("screen"));
            c.Do("key Return");
            c.WaitFor("Login ou senha incorretos.");
            c.Do("click Criar conta");
            c.WaitFor("Repita a senha");
        }

        // -server wins; without it the file StreamingAssets/server-url.txt beside the build names the server.
        [Fact]
        public void ServerComesFromTheArgumentElseFromTheFile()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "ana_a2");
            var dir = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            var file = Path.Combine(dir, "server-url.txt");
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, srv.Url + "\n");
            try
            {
                using (var c = new Client())
                    Flows.SignIn(c, "ana_a2");
                void TrySignIn(Client c)
                {
                    var s = c.WaitFor("Entrar");
                    Flows.Fill(c, s, "Login ou e-mail", "ana_a2");
                    Flows.Fill(c, s, "Senha", Flows.Pass);
                    c.Do("click Entrar");
                }
                using var off = new Client("-server", "http://127.0.0.1:9");
                TrySignIn(off);
                off.WaitFor("Servidor indisponível. Tente de novo em instantes.");
                // a page that isn't the server's reply (a proxy's) ends the sign-in instead of leaving it connecting
                int port = Server.FreePort();
                using var proxy = new System.Net.HttpListener();
                proxy.Prefixes.Add("http://127.0.0.1:" + port + "/");
                proxy.Start();
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { while (true) { var x = proxy.GetContext(); x.Response.OutputStream.Write(Encoding.UTF8.GetBytes("<html>502 Bad Gateway</html>")); x.Response.Close(); } }
                    catch (Exception) { }
                });
                using var page = new Client("-server", "http://127.0.0.1:" + port);
                TrySignIn(page);
                page.WaitFor("Resposta inválida do servidor.", 20);
            }
            finally { File.Delete(file); }
        }

        // Signed up and with a new character, a client enters its capital and sees a second
        // client's character there and its Local chat.
        [Fact]
        public void NewPlayerSeesAnotherPlayerAndItsChatInTheCapital()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "bia_8");
            using var a = new Client("-server", srv.Url);
            var s = a.WaitFor("Entrar");
            a.Do("click Criar conta");
            s = a.WaitFor("Repita a senha");
            Flows.Fill(a, s, "Login", "ana_8");
            Flows.Fill(a, s, "Nome", "Ana Lima");
            Flows.Fill(a, s, "E-mail", "ana8@x.com");
            Flows.Fill(a, s, "Senha", Flows.Pass);
            Flows.Fill(a, s, "Repita a senha", Flows.Pass);
            a.Do("click Criar conta");
            a.WaitFor("Criar novo personagem");
            a.Do("click Criar novo personagem");
            a.Do("click Continuar");
            a.Do("click Irmandade da Maré Negra");
            a.Do("click Continuar");
            a.Do("click Pistoleiro");
            EntrySteps.Press(a, a.Do("screen"), "TextField \"\"");
            a.Do("type Anita");
            a.Do("click Criar personagem");
            a.WaitFor("ENTRAR NO MUNDO");
            a.Do("click ENTRAR NO MUNDO");
            a.WaitFor("Enter para falar", 120);

            using var b = new Client("-server", srv.Url);
            Flows.EnterWorld(b, "bia_8");
            a.Do("key M");
            a.WaitFor("Label \"Pbia_8\"");
            a.Do("key M");
            b.Do("key Return");
            b.Do("type Olá, porto!");
            b.Do("key Return");
            a.WaitFor("Pbia_8: Olá, porto!");
        }

        // The lobby lists the account's characters; the one picked enters the world.
        [Fact]
        public void PickedCharacterEntersTheWorld()
        {
            using var srv = new Server();
            var acc = Flows.Seed(srv.Game, "caio_c1");
            lock (srv.Game) acc.Chars.Add(new CharInfo { Name = "Bruna", Faction = Fac.Pirates, Weapon = "w_rifle_t1", Zone = "porto",
                Appearance = CharacterBuilder.ToCsv(new AvatarData()) });
            using var c = new Client("-server", srv.Url);
            var s = Flows.SignIn(c, "caio_c1");
            Assert.Contains("Conta jurada à Irmandade da Maré Negra", s);
            Assert.Contains("Label \"Pcaio_c1\"", s);
            Assert.Contains("Fuzileiro • Mosquete", s);
            c.Do("click Bruna");
            c.Do("click ENTRAR NO MUNDO");
            s = c.WaitFor("Enter para falar", 120);
            Assert.Contains("Label \"Bruna\"", s);
            Assert.Equal(1, EntrySteps.Sent(srv.Game, "caio_c1", "char_select").Single().A);
        }

        // A new character through its three steps, the preview built by the character builder through
        // the Sidekick stand-in; a name under 3 letters is refused.
        [Fact]
        public void CharacterIsCreatedThroughItsThreeSteps()
        {
            using var srv = new Server();
            EntrySteps.Empty(srv.Game, "duda_c2");
            using var c = new Client("-server", srv.Url);
            var log = new StringBuilder();
            var s = Flows.SignIn(c, "duda_c2");
            Assert.Contains("Crie seu primeiro personagem", s);
            log.Append(c.Do("click Criar novo personagem"));
            log.Append(c.Do("click Feminino"));
            log.Append(c.Do("click Cabelo"));
            log.Append(c.Do("click ›"));
            log.Append(c.Do("wait 0.3"));
            c.Do("click Continuar");
            s = c.WaitFor("2. Facção");
            Assert.EndsWith(" off", EntrySteps.Line(s, "Button \"Continuar\"").Trim());
            c.Do("click Aliança de Sylvaris");
            c.Do("click Continuar");
            s = c.WaitFor("3. Classe inicial");
            Assert.Contains("Arqueiro", s);
            Assert.DoesNotContain("Pistoleiro", s);
            c.Do("click Arqueiro");
            EntrySteps.Press(c, s, "TextField \"\"");
            c.Do("type Li");
            Assert.Contains(" off", c.Do("click Criar personagem"));
            c.Do("wait 0.5");
            Assert.Empty(EntrySteps.Sent(srv.Game, "duda_c2", "char_create"));
            c.Do("type a");
            c.Do("click Criar personagem");
            s = c.WaitFor("Conta jurada à Aliança de Sylvaris");
            Assert.Contains("Label \"Lia\"", s);
            log.Append(c.Do("wait 0.3"));
            var sent = EntrySteps.Sent(srv.Game, "duda_c2", "char_create").Single();
            Assert.Equal((Fac.Elves, "Lia", "bow"), (sent.A, sent.S, sent.S2));
            var look = CharacterBuilder.Parse(sent.Id);
            Assert.Equal(AvatarGender.Female, look.Gender);
            Assert.Equal(CharacterBuilder.Parse(null).Customization.Hair + 1, look.Customization.Hair);
            Assert.DoesNotContain("Sidekick falhou", log.ToString());
            Assert.DoesNotContain("[exception]", log.ToString());
        }

        // The faction lock and the three-character limit: a sworn account skips the faction step (both
        // ways) and sees its own faction's classes only; with three characters there is no create button.
        [Fact]
        public void SwornAccountCreatesInItsFactionUpToThreeCharacters()
        {
            using var srv = new Server();
            var acc = Flows.Seed(srv.Game, "eva_3");
            lock (srv.Game) acc.Chars.Add(new CharInfo { Name = "Segunda", Faction = Fac.Pirates, Weapon = "w_bomb_t1", Zone = "porto" });
            using var c = new Client("-server", srv.Url);
            Flows.SignIn(c, "eva_3");
            c.Do("click Criar novo personagem");
            c.Do("click Continuar");
            var s = c.WaitFor("3. Classe inicial");
            Assert.Contains("Fuzileiro", s);
            Assert.DoesNotContain("Arqueiro", s);
            c.Do("click Voltar");
            c.WaitFor("1. Aparência");
            c.Do("click Continuar");
            s = c.WaitFor("3. Classe inicial");
            c.Do("click Fuzileiro");
            EntrySteps.Press(c, s, "TextField \"\"");
            c.Do("type Terceira");
            c.Do("click Criar personagem");
            s = c.WaitFor("Label \"Terceira\"");
            Assert.DoesNotContain("Criar novo personagem", s);
            Assert.Equal(Fac.Pirates, EntrySteps.Sent(srv.Game, "eva_3", "char_create").Single().A);
        }

        // Deleting a character needs its name typed; the card goes and the account is unsworn again.
        [Fact]
        public void CharacterIsDeletedOnlyWithItsNameTyped()
        {
            using var srv = new Server();
            var acc = Flows.Seed(srv.Game, "fabi_c3");
            using var c = new Client("-server", srv.Url);
            Flows.SignIn(c, "fabi_c3");
            c.Do("click Apagar personagem");
            c.WaitFor("Para confirmar, digite o nome do personagem:");
            c.Do("type pfabi");
            Assert.Contains(" off", c.Do("click Apagar para sempre"));
            c.Do("key Return");
            c.Do("wait 0.5");
            Assert.Empty(EntrySteps.Sent(srv.Game, "fabi_c3", "char_delete"));
            c.Do("type _c3");
            c.Do("click Apagar para sempre");
            var s = c.WaitFor("Crie seu primeiro personagem");
            Assert.DoesNotContain("Pfabi_c3", s);
            Assert.DoesNotContain("Conta jurada", s);
            lock (srv.Game) Assert.Equal((0, 0), (acc.Chars.Count, acc.Faction));
        }

        // The game menu's "Trocar de personagem" goes back to the lobby.
        [Fact]
        public void GameMenuGoesBackToCharacterSelect()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "gil_c4");
            using var c = new Client("-server", srv.Url);
            Flows.EnterWorld(c, "gil_c4");
            c.Do("key Escape");
            c.WaitFor("Trocar de personagem");
            c.Do("click Trocar de personagem");
            var s = c.WaitFor("ENTRAR NO MUNDO");
            Assert.Contains("Label \"Pgil_c4\"", s);
            Assert.Single(EntrySteps.Sent(srv.Game, "gil_c4", "lobby"));
        }

        // Entering shows the loading screen for the zone, builds it, then the zone's toast.
        [Fact]
        public void EnteringShowsTheLoadingScreenThenTheZoneToast()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "iris_c5", Fac.Elves, "bow");
            using var c = new Client("-server", srv.Url);
            Flows.SignIn(c, "iris_c5");
            var log = new StringBuilder();
            log.Append(c.Do("click ENTRAR NO MUNDO"));
            EntrySteps.Catch(c, log, "Viajando para Elarion, Cidade das Folhas...");
            var s = EntrySteps.Catch(c, log, "Enter para falar");
            Assert.Contains("Label \"Elarion, Cidade das Folhas\" 0 ", s);
            Assert.Contains(GameData.Zones["elarion"].Desc.Split('\n')[0].Substring(0, 20), s);
            Assert.DoesNotContain("[exception]", log.ToString());
        }
    }
}
