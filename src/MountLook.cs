using UnityEngine;

namespace Tides
{
    // Montarias: altura do olho, escala e assento do cavaleiro, e as habilidades
    // Q/W/E da montaria de combate com suas recargas no HUD.
    public static class MountLook
    {
        /// Altura do olho na montaria: a def manda, o padrão é 2,35.
        public static float Eye(ItemDef d) =>
            d != null && d.MountEye > 0 ? d.MountEye : 2.35f;

        /// A escala visível de uma montaria: a def manda, senão vale o fallback.
        public static float Scale(ItemDef d, float fallback) =>
            d != null && d.MountScale > 0 ? d.MountScale : fallback;

        /// Aplica a escala da montaria e assenta o visual do cavaleiro na altura da sela.
        public static void Seat(EntityView v, ItemDef md)
        {
            if (!v || md == null) return;
            if (!v.MountGo) return;
            // This multiplies the current scale, so calling Seat twice on the same MountGo
            // compounds it: 1.5 becomes 2.25.
            if (md.MountScale > 0) v.MountGo.transform.localScale *= md.MountScale;
            // The seat height replaces the whole local position. A MountSeat of zero or below
            // leaves the rider visual where it is.
            if (v.Visual && md.MountSeat > 0) v.Visual.transform.localPosition = Vector3.up * md.MountSeat;
        }

        /// Montaria de combate: as habilidades Q/W/E são dela, não da classe.
        public static bool Battle(SelfState self) =>
            self != null && Rules.IsBattleMount(GameData.Item(self.Mount.Id));
        public static bool RidingBattle =>
            Game.I && Game.I.Player && Game.I.Player.Mounted && Battle(Net.I.Self);

        /// O gate de quem monta, no cliente (o server repete): zona vermelha/preta fora
        /// de instância e montaria inteira. Falta uma: devolve false e avisa no chat.
        public static bool MayStart(SelfState self)
        {
            var d = GameData.Item(self.Mount.Id);
            // Mounts that are not battle mounts skip the zone and damage checks and send nothing
            // from here.
            if (!Rules.IsBattleMount(d)) return true;
            var z = Game.I.Zone ? Game.I.Zone.Def : null;
            // A missing zone, any instance, or a color that BattleColor rejects blocks mounting.
            if (z == null || z.Instance != "" || !Rules.BattleColor(ZoneColor.Of(z)))
                { Game.I.Hud.Message(d.Name + " só entra nos mapas vermelhos e no preto."); return false; }
            if (self.Mount.D <= 0)
                { Game.I.Hud.Message(d.Name + " está ferida: conserte no Estábulo."); return false; }
            // mount_up is sent only after both checks pass.
            Net.I.Send("mount_up", null);
            return true;
        }

        // estado das habilidades: o servidor é quem manda, estes são só as réguas do HUD
        public static readonly float[] ReadyAt = new float[3], CdTotal = new float[3];
        /// <summary>
        /// Compared by reference: MountCd is read once for each SelfState object. A new object from
        /// the server triggers a fresh sync.
        /// </summary>
        static SelfState synced;

        /// Ao chegar um novo estado do jogador, puxa dele as recargas em curso.
        static void Sync(SelfState self)
        {
            if (synced == self || self.MountCd == null) return;
            synced = self; float now = Time.time;
            // Only the first three slots are read, and values of 0.05 or below count as ready. Max
            // keeps a longer cooldown that was started locally.
            for (int i = 0; i < 3 && i < self.MountCd.Length; i++)
                if (self.MountCd[i] > 0.05f) ReadyAt[i] = Mathf.Max(ReadyAt[i], now + self.MountCd[i]);
        }

        /// Tecla i da montaria de combate (0=Q 1=W 2=E). True consumiu; só tem efeito
        /// montado numa montaria de combate.
        public static bool Key(int i)
        {
            // i must be 0, 1 or 2. Any other value goes past the three-slot arrays.
            if (!RidingBattle) return false;
            var self = Net.I.Self; Sync(self);
            var sk = GameData.MountSkillOf(GameData.Item(self.Mount.Id), i);
            var pc = Game.I.Player;
            // Returning true without casting keeps the key from falling through while riding a
            // battle mount.
            if (sk == null || self.Dead) return true;
            if (self.Silenced) { Game.I.Hud.Message("Silenciado: sem habilidades por um instante."); return true; }
            float now = Time.time;
            if (now < ReadyAt[i]) return true;     // ainda recarregando: a tecla não cai pro laço
            // The local cooldown starts when the skill is sent, before the server confirms it.
            ReadyAt[i] = now + sk.Cd; CdTotal[i] = sk.Cd;
            // mira para onde a câmera olha, no plano; sem direção, a frente do corpo
            Vector3 aim = pc.Cam.transform.forward; aim.y = 0;
            // A camera looking almost straight down leaves a flat vector shorter than 0.1, so the
            // body's forward is used instead.
            aim = aim.sqrMagnitude > 0.01f ? aim.normalized : pc.transform.forward;
            Net.I.Send("mount_skill", null, i, 0, null, null,
                pc.transform.position + aim * Mathf.Max(5f, sk.Range));
            return true;
        }

        /// <summary>
        /// Syncing here lets the HUD show server cooldowns even before any key is pressed. The
        /// result is never negative.
        /// </summary>
        public static float Left(int i) { Sync(Net.I.Self); return Mathf.Max(0f, ReadyAt[i] - Time.time); }
    }
}
