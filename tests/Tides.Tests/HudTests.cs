using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine.StandIn;
using Xunit;

namespace Tides.Tests
{
    /// <summary>The client booted in this process, signed in to a server stand-in as the login screen does.</summary>
    internal static class RulesBoot
    {
        public static void SignIn(Server srv, string login)
        {
            Environment.SetEnvironmentVariable("TIDES_DATA", Directory.CreateTempSubdirectory("tides-rules").FullName);
            Host.Reset();
            Host.Boot(typeof(Game).Assembly);
            Host.Frame();
            Flows.Seed(srv.Game, login);
            Net.I.Url = srv.Url;
            bool ok = false;
            Net.I.Auth(login, Flows.Pass, false, (o, _) => ok = o);
            Until(() => ok && Game.I.State == Game.St.Lobby);
        }

        /// <summary>Runs frames until the condition holds.</summary>
        public static void Until(Func<bool> done, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
                Host.Frame();
                Thread.Sleep(5);
            }
        }

        public static bool Shows(string text) => GuiHost.Controls.Any(c => c.Text != null && c.Text.Contains(text));
    }

    [Collection("Engine")]
    public class HudTests
    {
        [Fact]
        public void AttributePanelOpensAndEventHandlerRuns()
        {
            using var srv = new Server();
            RulesBoot.SignIn(srv, "hud_1");
            Net.I.Send("char_select");
            RulesBoot.Until(() => Game.I.State == Game.St.World && Game.I.Player && RulesBoot.Shows("Enter para falar"));

            // "mail" is a [HudPanel] only: its title and body come from HudExt, not the built-in menu.
            var hud = Game.I.Hud;
            hud.Panel = "mail";
            RulesBoot.Until(() => RulesBoot.Shows("Correio"), 5);
            Assert.Equal("mail", hud.Panel);
            Assert.DoesNotContain(GuiHost.Controls, c => c.Text == "Menu");

            // The server's "mail" event goes to the [HudEv("mail")] handler: a feed line, and with the
            // mail panel open the box is asked for again.
            var s = srv.Game.SessionOf("hud_1");
            s.Push(new Ev { K = "mail", S = "Carta do porto", B = 1 });
            RulesBoot.Until(() => RulesBoot.Shows("Correio (com anexo): Carta do porto"), 10);
            RulesBoot.Until(() => { lock (srv.Game) return s.Received.Any(c => c.K == "mail_view"); }, 10);
        }
    }
}
