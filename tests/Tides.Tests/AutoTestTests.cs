using System.IO;
using System.Linq;
using Tides.Server;
using Xunit;

namespace Tides.Tests
{
    public class AutoTestTests
    {
        /// <summary>-autotest caso:correio through the start: the scenario runs to its report and the exit code follows its FAILs.</summary>
        [Fact]
        public void CasoCorreioWritesItsReportAndExitCode()
        {
            using var srv = new Server();
            var shots = Directory.CreateTempSubdirectory("tides-shots").FullName;
            using var c = new Client("-server", srv.Url, "-autotest", "caso:correio", "-shots", shots);
            // the session is kept: the client logs out when it quits
            Session session = null;
            for (int i = 0; i < 600 && session == null; i++, System.Threading.Thread.Sleep(100))
                lock (srv.Game) session = srv.Game.Sessions.Values.FirstOrDefault(s => s.Account.Login.StartsWith("TCaso"));
            Assert.NotNull(session);
            int code = c.WaitExit(120);

            var report = File.ReadAllLines(Path.Combine(shots, "report.txt"));
            Assert.StartsWith("Cenário: caso:correio   PASS=", report[0]);
            int pass = report.Count(l => l.StartsWith("PASS ")), fail = report.Count(l => l.StartsWith("FAIL "));
            Assert.Contains("PASS=" + pass + " FAIL=" + fail + " ", report[0]);
            Assert.Contains("PASS criar conta e conectar", report);
            Assert.Contains("INFO ---- caso correio ----", report);
            Assert.Contains("PASS correio: a tecla U abre a janela", report);
            Assert.DoesNotContain(report, l => l.Contains(" lançou "));
            Assert.Equal(fail == 0 ? 0 : 2, code);

            // its shot, and the dev chat commands that ask the server for the test mail
            Assert.True(File.Exists(Path.Combine(shots, "01_correio_hud_envelope.png")));
            lock (srv.Game)
            {
                var sent = session.Received;
                Assert.Contains(sent, m => m.K == "chat" && m.S == "/mail limpar");
                Assert.Contains(sent, m => m.K == "chat" && m.S == "/mail teste");
            }
        }

        /// <summary>-autotest sys: its steps are lost, so its report says so as a FAIL and the run exits 2.</summary>
        [Fact]
        public void SysReportsItsMissingStepsAsAFailure()
        {
            using var srv = new Server();
            var shots = Directory.CreateTempSubdirectory("tides-shots").FullName;
            using var c = new Client("-server", srv.Url, "-autotest", "sys", "-shots", shots);
            Assert.Equal(2, c.WaitExit(120));
            var report = File.ReadAllLines(Path.Combine(shots, "report.txt"));
            Assert.Contains(report, l => l.StartsWith("FAIL sys: os passos deste roteiro não estão nesta versão"));
        }
    }
}
