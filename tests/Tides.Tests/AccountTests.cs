/*
 * Drives a client process against an in-test server through text commands ("click", "type", "key",
 * "screen") and checks both the screen text and the server's account and session data. Each test
 * makes its own Server and Client in using declarations, so both are disposed when the test ends.
 * Server data is read under lock on srv.Game, the same object EntrySteps.Empty locks when it adds
 * accounts. A wrong-password attempt is expected to leave the typed login in place, so the tests
 * erase it with a backspace count equal to its length before typing the next one.
 */
using System.Linq;
using Xunit;

namespace Tides.Tests
{
    /// <summary>The account jobs (B) from the start, against the server stand-in.</summary>
    public class AccountTests
    {
        // A wrong password shows the server's message; the e-mail signs in as well as the login.
        [Fact]
        public void SignInByLoginOrEmail()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "ana_b1");
            using var c = new Client("-server", srv.Url);
            var s = c.WaitFor("Entrar");
            Flows.Fill(c, s, "Login ou e-mail", "ana_b1");
            Flows.Fill(c, s, "Senha", "errada99");
            c.Do("click Entrar");
            s = c.WaitFor("Login ou senha incorretos.");
            // Six backspaces remove "ana_b1". The upper-case e-mail that follows is still expected
            // to sign in.
            EntrySteps.Erase(c, s, "Login ou e-mail", 6);
            c.Do("type ANA_B1@x.com");
            // Eight backspaces match the length of the wrong password "errada99".
            EntrySteps.Erase(c, s, "Senha", 8);
            c.Do("type " + Flows.Pass);
            c.Do("click Entrar");
            s = c.WaitFor("Trocar de conta");
            // The lobby label expected is the login with a leading P, the same form the other
            // lobby checks use.
            Assert.Contains("Label \"Pana_b1\"", s);
        }

        // The client's own sign-up checks, in their order; each shows its message and sends nothing,
        // then the account is made with the cleaned name and e-mail.
        [Fact]
        public void SignUpShowsEachMistakeAndSendsNothing()
        {
            using var srv = new Server();
            using var c = new Client("-server", srv.Url);
            c.WaitFor("Entrar");
            c.Do("click Criar conta");
            var s = c.WaitFor("Repita a senha");
            // Each refusal is a client-side check, so the server must still hold no accounts. This
            // holds only because this test seeds none.
            void Refused(string message)
            {
                c.Do("click Criar conta");
                c.WaitFor(message);
                lock (srv.Game) Assert.Empty(srv.Game.Accounts);
            }
            // "bo" has 2 characters, under the minimum of 3. Typing "_2" next makes "bo_2", so the
            // following refusal moves on to the name.
            Flows.Fill(c, s, "Login", "bo");
            Refused("Usuário inválido: 3 a 16 letras, números ou _.");
            c.Do("type _2");
            Refused("Nome inválido: de 2 a 40 letras.");
            // The spaces here are expected to come back trimmed and collapsed as "Bo Rocha".
            Flows.Fill(c, s, "Nome", " Bo   Rocha ");
            Flows.Fill(c, s, "E-mail", "bo@x");
            Refused("E-mail inválido.");
            c.Do("type .com");
            // "curta" has 5 characters. Appending "123" gives 8, which passes the length check,
            // but the empty repeat field then fails the match check.
            Flows.Fill(c, s, "Senha", "curta");
            Refused("A senha precisa ter de 8 a 80 caracteres.");
            c.Do("type 123");
            Refused("As senhas não são iguais.");
            Flows.Fill(c, s, "Repita a senha", "curta123");
            c.Do("click Criar conta");
            c.WaitFor("Crie seu primeiro personagem");
            lock (srv.Game)
            {
                var a = srv.Game.Accounts.Single();
                Assert.Equal(("bo_2", "Bo Rocha", "bo@x.com", "curta123"), (a.Login, a.FullName, a.Email, a.Secret));
            }
        }

        // The language links translate the screens from Resources/Lang/traducao.tsv; the choice is kept.
        [Fact]
        public void LanguageLinksTranslateTheScreens()
        {
            using var srv = new Server();
            string data;
            using (var c = new Client("-server", srv.Url))
            {
                // The data path is kept so the second client starts on the same data and must show
                // the language chosen here.
                data = c.Data;
                c.WaitFor("Entrar");
                c.Do("click English");
                var s = c.WaitFor("Button \"Sign in\"");
                Assert.Contains("Label \"Login or e-mail\"", s);
                Assert.Contains("Button \"Create account\"", s);
                Assert.DoesNotContain("Senha", s);
                // The first click opens the sign-up screen, and the second submits it empty, which
                // yields the English username message.
                c.Do("click Create account");
                c.Do("click Create account");
                s = c.WaitFor("Repeat the password");
                Assert.Contains("Invalid username: 3 to 16 letters, digits or _.", s);
                c.Do("click Español");
                c.WaitFor("Repite la contraseña");
                c.Do("quit");
                // The first client quits with code 0 before the second one starts on the same
                // data.
                Assert.Equal(0, c.WaitExit());
            }
            using var again = new Client(data, new[] { "-server", srv.Url });
            again.WaitFor("Button \"Entrar\"");
            Assert.Contains("Label \"Usuario o correo\"", again.Do("screen"));
        }

        // The account dialog shows the account and changes the password (the two new ones must match).
        [Fact]
        public void AccountDialogChangesThePassword()
        {
            using var srv = new Server();
            var acc = Flows.Seed(srv.Game, "caio_b4");
            using var c = new Client("-server", srv.Url);
            var s = Flows.SignIn(c, "caio_b4");
            EntrySteps.Press(c, s, "Button \"Conta\"");
            s = c.WaitFor("Senha atual");
            Assert.Contains("Label \"caio_b4@x.com\"", s);
            Flows.Fill(c, s, "Senha atual", Flows.Pass);
            Flows.Fill(c, s, "Nova senha", "novinha123");
            // The repeat value lacks the final "3". The later "type 3" completes it in the same
            // field.
            Flows.Fill(c, s, "Repita a senha", "novinha12");
            c.Do("click Trocar senha");
            c.WaitFor("As senhas não são iguais.");
            // After the mismatch the stored secret is still the seeded password.
            lock (srv.Game) Assert.Equal(Flows.Pass, acc.Secret);
            c.Do("type 3");
            c.Do("click Trocar senha");
            c.WaitFor("Senha trocada.");
            lock (srv.Game) Assert.Equal("novinha123", acc.Secret);
        }

        // "Trocar de conta" logs out (the server drops the session) and another account signs in;
        // "Sair" quits with exit code 0.
        [Fact]
        public void LogOutSwitchAccountAndQuit()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "dani_b6");
            Flows.Seed(srv.Game, "edu_b6");
            using var c = new Client("-server", srv.Url);
            Flows.SignIn(c, "dani_b6");
            c.Do("click Trocar de conta");
            var s = c.WaitFor("Criar conta");
            // Polls for up to 100 × 50 ms = 5 s, because the logout reaches the server after the
            // screen has already changed.
            for (int i = 0; i < 100 && srv.Game.SessionOf("dani_b6") != null; i++) System.Threading.Thread.Sleep(50);
            Assert.Null(srv.Game.SessionOf("dani_b6"));
            // Seven backspaces clear "dani_b6", which is expected to remain in the login field
            // after logout.
            EntrySteps.Erase(c, s, "Login ou e-mail", 7);
            c.Do("type edu_b6");
            EntrySteps.Erase(c, s, "Senha", Flows.Pass.Length);
            c.Do("type " + Flows.Pass);
            c.Do("click Entrar");
            s = c.WaitFor("Trocar de conta");
            Assert.Contains("Label \"Pedu_b6\"", s);
            c.Do("click Trocar de conta");
            c.WaitFor("Criar conta");
            c.Do("click Sair");
            Assert.Equal(0, c.WaitExit());
        }
    }
}
