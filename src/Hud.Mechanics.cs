using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tides
{
public sealed partial class Hud : MonoBehaviour
{
    // ===== mecânicas v2 (BUGS2.md) =====================

    [HudDraw(Order = 30)]
    private void DrawBurstMarks()
    {
        // tempo restante cravado na cabeça de quem está queimando/sangrando — todo mundo lê
        Entities ents = Game.I.Entities;
        PlayerController pc = Game.I.Player;
        if (!ents || !pc) return;
        if (mechTag == null) mechTag = new GUIStyle(Ui.Small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        float now = Time.time;
        burstDrop.Clear();
        // Every known key starts as a drop candidate. A key survives only if its entity is in
        // range and still has the state this frame, so a state that lapses or leaves range
        // restarts its countdown when seen again.
        foreach (string k in burstSeen.Keys) burstDrop.Add(k);
        foreach (EntityView ev in ents.Views.Values)
        {
            if (!ev || string.IsNullOrEmpty(ev.StatesB)) continue;
            // Only entities within 40 m of the player count; the distance is compared squared
            // against 1600.
            if ((ev.transform.position - pc.transform.position).sqrMagnitude > 40f * 40f) continue;
            string[] st = ev.StatesB.Split(',');
            for (int i = 0; i < st.Length; i++)
            {
                if (!IsBurst(st[i])) continue;
                string key = ev.Id + "|" + st[i];
                burstDrop.Remove(key);
                // The start time is when this client first saw the state, not when it was applied,
                // so a state already running on first sight shows its full duration.
                if (!burstSeen.TryGetValue(key, out float t0)) burstSeen[key] = t0 = now;
                float left = GameData.Buffs[st[i]].Dur - (now - t0);
                // An expired state keeps its key so it does not restart while the state lingers;
                // it is just not drawn.
                if (left < 0f) continue;
                if (!Screen2(ev.Top, out Vector2 sc, out _)) continue;
                // Swapping '.' for ',' makes the text use a decimal comma, e.g. 2.4 s left reads
                // "2,4 s".
                Outline(new Rect(sc.x - 50f, sc.y - 82f, 100f, 26f), "<size=19>" + left.ToString("0.0").Replace('.', ',') + " s</size>",
                    mechTag, new Color(1f, 0.7f, 0.3f));
            }
        }
        // Keys were copied into burstDrop first, so entries can be removed here without changing
        // burstSeen while it is being enumerated.
        for (int i = 0; i < burstDrop.Count; i++) burstSeen.Remove(burstDrop[i]);
    }

    // ícones de carga: uma caixinha por carga da habilidade (Sobrecarga); a próxima enche conforme recarga
    private void SkillSlotMech(Rect r, SkillDef sk, int slot)
    {
        if (sk == null) return;
        WeaponSystem w = Game.I.Player ? Game.I.Player.Weapons : null;
        if (w != null && sk.Charges > 1)
        {
            int ready = w.ChargesReady(slot);
            // Pips are 9 px with 4 px gaps. With 3 charges they span 3*13-4 = 35 px, which is also
            // the full width of the refill bar above them.
            float box = 9f, gap = 4f, x0 = r.x + 9f, yPip = r.yMax - 27f;
            for (int i = 0; i < sk.Charges; i++)
            {
                Rect pip = new Rect(x0 + i * (box + gap), yPip, box, box);
                Ui.Fill(new Rect(pip.x - 1f, pip.y - 1f, pip.width + 2f, pip.height + 2f), new Color(0f, 0f, 0f, 0.85f));
                Ui.Fill(pip, i < ready ? new Color(1f, 0.82f, 0.3f) : new Color(0.25f, 0.28f, 0.32f));
            }
            float nx = w.ChargeNext01(slot);
            // The refill bar shows only while the next charge is partway; at exactly 0 or 1
            // nothing is drawn.
            if (nx > 0f && nx < 1f)
                Ui.Fill(new Rect(x0, yPip - 5f, (sk.Charges * (box + gap) - gap) * nx, 3f), new Color(1f, 0.82f, 0.3f, 0.8f));
        }
        if (r.Contains(Ui.Mouse))
        {
            string m = GameData.MechText(sk);
            // This appends to the tooltip instead of replacing it, so the mechanic text goes below
            // what the slot already set.
            if (m != "") Ui.Tooltip += "\n<size=14><color=#ffd890>" + m + "</color></size>";
        }
    }

    public int DebugTrapMarks { get { return trapMarks.Count; } }                                       // quantas armadilhas estão riscadas no piso
    public int DebugTrapVisible                                                                         // quantas delas estão desenhadas (anel ou futuro)
    {
        get
        {
            int n = 0;
            foreach (TrapMark m in trapMarks)
                if ((m.Fx && m.Fx.activeSelf) || (m.Ring && m.Ring.gameObject.activeSelf)) n++;
            return n;
        }
    }

    // ===== feitiços de Fadas v36/108 (BUGS6.md): invisibilidade (emenda 69) + torreta + reflexo =====
    private static bool StealthState(string id)
    {
        BuffDef b;
        return id != null && GameData.Buffs.TryGetValue(id, out b) && b.Stealth;
    }

    // invisibilidade chega como batida única: vira visual CENTRALIZADO na tela (névoa + aviso) e
    // um guarda roxo fixo no lugar — o aliado some, o alvo não é anunciado (BUGS6 r18)
    [HudEv("stealth")]
    private void OnStealthEv(Ev e)
    {
        Vector3 c = new Vector3(e.X, e.Y, e.Z);
        // Snaps to the ground, probing from 3 m above the event height.
        c.y = ZoneRuntime.GroundY(c.x, c.z, e.Y + 3f);
        Fx.Play("fx_smoke", c + Vector3.up * 0.3f, Quaternion.identity, TipStick, e.B == 1 ? 1.1f : 0.7f);
        Sfx.PlayAt(e.B == 1 ? "magic" : "pick", c, e.B == 1 ? 0.7f : 0.4f);
        // Only the affected player gets the message. B == 1 means becoming invisible and any other
        // value means revealed.
        if (e.A == Net.I.MyId)
            Message(e.B == 1 ? "Você está invisível: atacar, usar habilidade ou levar dano revela." : "Você foi revelado.");
    }

    [HudUpdate]
    private void StepStealthGhosts()
    {
        // Scans at most once every 0.2 s.
        if (Time.time < ghostScan) return;
        ghostScan = Time.time + 0.2f;
        Entities ents = Game.I ? Game.I.Entities : null;
        if (!ents) return;
        ghostDrop.Clear();
        foreach (int id in ghosts.Keys) ghostDrop.Add(id);
        foreach (EntityView ev in ents.Views.Values)
        {
            // emenda 69: com a barra de "discreto" de v36 (auraStealth) o corpo ainda sobrava —
            // invisibilidade fecha 100%: QUALQUER buff de furtividade manda o jogador de volta
            // pro corpo inteiro e o guarda roxo tapa pelo CENTRO (StealthGhost)
            if (!ev || ev.Type != 0 || !ev.Visual) continue;                  // BUGS-v44 #10: só jogador — mob invisível continua visível
            bool on = false;
            if (!string.IsNullOrEmpty(ev.StatesB))
            {
                string[] ss = ev.StatesB.Split(',');
                for (int i = 0; i < ss.Length; i++) if (StealthState(ss[i])) { on = true; break; }
            }
            if (on)
            {
                ghostDrop.Remove(ev.Id);
                // The Unity null check also catches a ghost component destroyed elsewhere, which
                // is then added again.
                if (!ghosts.TryGetValue(ev.Id, out StealthGhost g) || !g)
                    ghosts[ev.Id] = g = ev.gameObject.AddComponent<StealthGhost>();
                // Bind runs on every scan, so the ghost follows a replaced Visual.
                g.Bind(ev.Visual);
            }
        }
        for (int i = 0; i < ghostDrop.Count; i++)
        {
            // The key is removed even when the component is already gone.
            if (ghosts.TryGetValue(ghostDrop[i], out StealthGhost g) && g) Destroy(g);
            ghosts.Remove(ghostDrop[i]);
        }
    }

    // BUGS4 bug 4: "OCULTO" de v36 virou "INVISÍVEL" e passou a girar no CENTRO da tela, com
    // moldura roxa gigante — o jogador se enxerga de dentro, então o aviso agora é experiência
    [HudDraw(Order = 31)]
    private void DrawSelfStealth()
    {
        SelfState self = Net.I ? Net.I.Self : null;
        if (self == null || self.Buffs == null || self.Dead) return;
        // emenda 69: qualquer buff de furtividade (stealth ou emaranhado) conta
        float left = 0f;
        foreach (BuffState b in self.Buffs)
            if (b != null && StealthState(b.Id)) left = Mathf.Max(left, b.Left);
        if (left <= 0f) return;
        if (stealthTag == null) stealthTag = new GUIStyle(Ui.Small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 18 };
        // The margin is 8% of the shorter screen side, e.g. 86.4 px on 1920x1080.
        float w = Ui.W, h = Ui.H, margin = Mathf.Min(w, h) * 0.08f;
        Color frame = new Color(0.08f, 0.1f, 0.16f, 0.35f);          // névoa escura — "invisível" não forma corpo completo na própria tela
        Ui.Fill(new Rect(0f, 0f, w, margin), frame);
        Ui.Fill(new Rect(0f, h - margin, w, margin), frame);
        // The side bands span only between the top and bottom bands, so the translucent corners
        // are not painted twice.
        Ui.Fill(new Rect(0f, margin, margin, h - 2f * margin), frame);
        Ui.Fill(new Rect(w - margin, margin, margin, h - 2f * margin), frame);
        Outline(new Rect(w * 0.5f - 160f, h * 0.5f - 96f, 320f, 28f),
            "INVISÍVEL  " + left.ToString("0.0").Replace('.', ',') + " s", stealthTag, new Color(0.75f, 0.85f, 1f));
    }

    // uma LISTA de torretas: cada conjurador monta a DELE; o HUD guarda (id,habilidade) -> estado
    // (antes era um campo só — com duas torretas vivas a segunda tirava a barreira da primeira)
    [HudEv("fx")]
    private void OnTurretFx(Ev e)
    {
        if (e.S == null || !GameData.Skills.TryGetValue(e.S, out SkillDef sk) || !sk.Turret) return;
        // o mesmo conjurador recasta -> a torreta antiga some (dono mantém só uma dessa habilidade)
        for (int i = turrets.Count - 1; i >= 0; i--)
            if (turrets[i].Owner == e.A && turrets[i].SkId == sk.Id) { DropTurret(turrets[i]); turrets.RemoveAt(i); }
        Vector3 at = new Vector3(e.X, e.Y, e.Z);
        at.y = ZoneRuntime.GroundY(at.x, at.z, e.Y + 3f);
        // Lifetime is at least 1 s, even when the skill duration is zero or negative.
        Turret t = new Turret { Owner = e.A, SkId = sk.Id, Pos = at, Until = Time.time + Mathf.Max(1f, sk.Dur) };
        t.Go = SpawnCannon(at, out t.Barrel);
        Fx.Play("fx_dust", at, Quaternion.identity, 1.2f, 0.8f);
        Sfx.PlayAt("hit", at, 0.7f);
        turrets.Add(t);
    }

    // prefab 3D do asset pack (terr_cannon.glb), gravado com a MESMA recompensa de v35 — colisor
    // descartado (o dano é por dogma), base no chão, ~1.6 m de maior eixo, yaw remapeado:
    // barrel.forward = frente do modelo (treino_alvo_movel v44)
    private static GameObject SpawnCannon(Vector3 at, out Transform barrel)
    {
        barrel = null;
        foreach (string plugin in new[] { "terr_cannon", "siege_cannon" })        // terremoto, fallback: sítio
        {
            GameObject go = Art.Spawn(plugin, at, Quaternion.identity);
            if (!go) continue;
            // Colliders are stripped so the model has no physics presence.
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            Renderer[] rs = go.GetComponentsInChildren<Renderer>();
            // A model with no renderers cannot be sized, so it is destroyed and the next name is
            // tried.
            if (rs.Length == 0) { Destroy(go); continue; }
            Bounds bounds = rs[0].bounds;
            foreach (Renderer mr in rs) bounds.Encapsulate(mr.bounds);
            // Scales so the larger horizontal extent becomes 1.6 m, e.g. a 4 m wide model gets k =
            // 0.4. The 0.01 floor avoids dividing by zero.
            float k = 1.6f / Mathf.Max(bounds.size.x, bounds.size.z, 0.01f);
            go.transform.localScale *= k;
            // Bounds were measured before scaling, so the offset from the pivot is scaled by k as
            // well. The y offset uses bounds.min so the base rests at at.y.
            Vector3 off = (bounds.center - at) * k;
            off.y = (bounds.min.y - at.y) * k;
            go.transform.position = at - off;
            barrel = go.transform;                       // v44 #7: o prefab vira a própria arma — o tiro APONTA (sem eixo canhão dentro da art)
            return go;
        }
        // fallback sem asset (GLB ausente na árvore): eixo canhão = cano das primitivas — mira igual
        GameObject root = new GameObject("Canhão (reserva)");
        root.transform.position = at;
        GameObject baseCyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);      // base: cubo alto e esguio lia como torre (printf21 v8)
        Destroy(baseCyl.GetComponent<Collider>());
        baseCyl.transform.SetParent(root.transform, false);
        baseCyl.transform.localPosition = new Vector3(0f, 0.25f, 0f);
        baseCyl.transform.localScale = new Vector3(0.9f, 0.25f, 0.9f);
        GameObject cano = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Destroy(cano.GetComponent<Collider>());
        // The barrel hangs off an empty pivot at 0.6 m, so rotating the pivot swings the barrel
        // around the turret centre.
        Transform turretAx = new GameObject("Cano").transform;
        turretAx.SetParent(root.transform, false);
        turretAx.localPosition = new Vector3(0f, 0.6f, 0f);
        cano.transform.SetParent(turretAx, false);
        cano.transform.localPosition = new Vector3(0f, 0f, 0.45f);
        // A Unity cylinder runs along Y. Rotating it 90° on X lays it along the pivot's forward,
        // which is the axis LookRotation aims.
        cano.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        cano.transform.localScale = new Vector3(0.3f, 0.5f, 0.3f);
        foreach (Renderer mr in root.GetComponentsInChildren<Renderer>()) mr.material.color = new Color(SwipeSec, SwipeSec, 0.2f);
        barrel = turretAx;                               // v44 #7: o eixo COMPLETO aponta — torreta e canhão saem juntos do alvo
        return root;
    }

    private static void DropTurret(Turret t) { if (t.Go) Destroy(t.Go); }

    // tiro aplicado (pós-RPG): barragem teatral — três balas até o alvo + pipoco no alvo + booms
    [HudEv("turret")]
    private void OnTurretEv(Ev e)
    {
        Turret t = null;
        // If several entries match, the last one in the list wins.
        foreach (Turret cand in turrets) if (cand.Owner == e.A && cand.SkId == e.S) t = cand;
        Vector3 from = new Vector3(e.X, e.Y, e.Z);
        // Target position: the target's view if it exists, else the local player when it is the
        // target, else the event coordinates.
        EntityView tev = Game.I.Entities ? Game.I.Entities.Get(e.B) : null;
        if (tev)
            from = tev.Center;
        else if (e.B == Net.I.MyId)
            from = MechPos(e.B, 1.1f);
        // With no matching turret, the shot comes from 6 m above the target.
        Vector3 muzzle = t != null ? t.Pos + Vector3.up * 0.8f : from + Vector3.up * 6f;
        if (t != null && t.Barrel)                                   // mira TRAVADA no liberador: a boca olha pro alvo
        {
            Vector3 swing = from - t.Pos;
            swing.y = 0f;
            // Yaw only. It is skipped under 0.1 m horizontal distance, where the direction is
            // undefined.
            if (swing.sqrMagnitude > 0.01f) t.Barrel.rotation = Quaternion.LookRotation(swing.normalized, Vector3.up);
        }
        Fx.Tracer(muzzle, from, new Color(1f, 0.75f, 0.35f), 0.08f, 0.12f);
        // The same 0.1 m guard keeps LookRotation from getting a zero vector.
        Fx.Play("fx_muzzle_big", muzzle, Quaternion.LookRotation((from - muzzle).sqrMagnitude > 0.01f ? (from - muzzle).normalized : Vector3.forward), 1f, 0.6f);
        Fx.Play("fx_explosion", from, Quaternion.identity, 1.5f, 0.7f);
        Sfx.PlayAt("boom", muzzle, 0.6f);
    }

    // eco do Ricochete (pós-RPG). A=atirador, B=alvo secundário: rajada do tiro + impacto nele
    [HudEv("bounce")]
    private void OnBounceEv(Ev e)
    {
        Vector3 from = MechPos(e.A, 1.2f);
        Vector3 to = new Vector3(e.X, e.Y, e.Z);
        EntityView tev = Game.I.Entities ? Game.I.Entities.Get(e.B) : null;
        if (tev)
            to = tev.Center;
        else if (e.B == Net.I.MyId)
            to = MechPos(e.B, 1.1f);
        // A zero position from MechPos is treated as an unknown shooter, so the tracer drops from
        // 1 m above the target.
        if (from == Vector3.zero) from = to + Vector3.up;            // atirador fora do AOI
        Fx.Tracer(from, to, new Color(1f, 0.85f, 0.4f), 0.06f, 0.15f);
        Fx.Play("fx_hit_big", to, Quaternion.identity, 1f, 0.6f);
        Sfx.PlayAt("hit", to, 0.6f);
        // Only player C sees the text.
        if (e.C == Net.I.MyId)
            FloatNumber(to + Vector3.up * 0.9f, "Ricochete!", new Color(1f, 0.85f, 0.4f));
    }

    [HudUpdate]
    private void StepMecanicas2()
    {
        float now = Time.time;
        for (int i = turrets.Count - 1; i >= 0; i--)                  // a torreta se cumpre sozinha
            if (now > turrets[i].Until)
            {
                DropTurret(turrets[i]);
                turrets.RemoveAt(i);
            }
    }

    public int DebugTurrets { get { return turrets.Count; } }                    // quantas torretas o HUD carrega
    public int DebugGhosts                                                       // quantos fantasmas (vivos) o HUD tem
    {
        get
        {
            int n = 0;
            foreach (StealthGhost g in ghosts.Values) if (g) n++;
            return n;
        }
    }

    // ===== montaria: toque muda o estado na hora (sem esperar pacote); avisa visual de quem sobe/desce =====
    [HudEv("mountup")]
    private void OnMountUpEv(Ev e)
    {
        PlayerController pc = Game.I.Player;
        // Own packets with B <= 0 end here. An own packet with B > 0 matches neither branch and
        // does nothing.
        if (e.A == Net.I.MyId && pc && e.B <= 0)
        {
            pc.MountCast = -1f;                                  // BUGS-v49 #13: "montando" SEMPRE apaga na hora — montou (B=1), desmontou (B=0) ou INTERROMPEU (B=-1): a barra voltava mudo a cada parada do cast (o processo melhorou, a barra do 48 é outro sintoma)
            // An interrupted cast (B < 0) that already shows as mounted is toggled back.
            if (e.B < 0 && pc.Mounted) pc.ToggleMount();         // cast interrompido -> desmonta de volta (BUGS §8)
            return;
        }
        // Other players get the floating text only when mounting starts.
        if (e.A != Net.I.MyId && e.B > 0)                        // montando (o ganho do ● vem do ESTADO; montagem instantânea é BUGS-v31 #5)
        {
            EntityView ev = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
            if (ev) FloatNumber(ev.Top, "montando...", MountGold, 0.8f);
        }
    }

    // efeitos ad hoc das habilidades de montaria (sem anim dedicada: sprite reaproveitado)
    [HudEv("mskill")]
    private void OnMountSkillEv(Ev e)
    {
        EntityView ev = Game.I.Entities ? Game.I.Entities.Get(e.A) : null;
        bool mine = e.A == Net.I.MyId;
        PlayerController pc = Game.I.Player;
        // Start point: the own controller when the caster is this player, else the entity view,
        // else the event coordinates.
        Vector3 from = (mine && pc) ? pc.transform.position : (ev ? ev.transform.position : new Vector3(e.X, e.Y, e.Z));
        Vector3 at = new Vector3(e.X, ZoneRuntime.GroundY(e.X, e.Z, from.y + 3f), e.Z);
        // A null skill id is looked up as "". An unknown id skips all effects and the animation.
        MountSkillDef msk = GameData.MountSkillDefs.TryGetValue(e.S ?? "", out var mskd) ? mskd : null;
        if (msk == null) return;
        switch (msk.Id)
        {
            case "msk_charge":           // combate-29: reroll v15 bug 3 — o corcel avançou e ninguém viu; agora ele
                if (mine && pc)          // impulsiona DE VERDADE (barra fantasma de v36 #58), com estela de vento
                {
                    Vector3 dash = at - from;
                    dash.y = 0f;
                    // Duration is distance over 30, clamped to 0.25–0.6 s: 12 m gives 0.4 s, and
                    // 18 m or more gives 0.6 s.
                    pc.Charge(dash, dash.magnitude, Mathf.Clamp(dash.magnitude / 30f, 0.25f, 0.6f));
                }
                FieldOrBurst("FX_Dust_Small_01", from, 1.4f, 1.5f, "fx_dust");
                FieldOrBurst("GroundSlamRed", at, 0.7f, 2f, "fx_dust");
                Sfx.PlayAt("boom", at, 0.9f);
                break;
            case "msk_stomp":            // RPG: feixe de impacto CELESTE (maçã v10) — INVOCAÇÃO DA NATUREZA (BUGS v47 inv.1)
                FieldOrBurst("GroundSlamYellow", from, 1.1f, 2f, "fx_dust");
                Fx.Ring(from, new Color(0.75f, 0.55f, 0.3f), msk.Radius, 0.6f);   // ondas de choque antigas = sprites estourados (fotosset2) → anel 3D
                Sfx.PlayAt("boom", from, 1f);
                break;
            case "msk_ram":              // piruet v11 (GroundSlamRed) + clarão da batida na ponta da lança (Flash)
                FieldOrBurst("GroundSlamRed", at, 0.8f, 2f, "fx_dust");
                Fx.Flash(at + Vector3.up, MountRed, 6f, 0.2f);
                Sfx.PlayAt("hit", at, 1f);
                break;
            case "msk_sweep":            // RPG (BUGS v46): o rasante é VENTO varrendo o campo (Storm Sweeper), não poeira
                FieldOrBurst("FX_Wind_01", from, 1.2f, 2f, "fx_dust");
                Fx.Ring(from, MountGold, msk.Range, 0.5f);
                Sfx.PlayAt("swing", from, 1f);
                break;
            case "msk_banner":           // estandarte na anim da montaria (v7): MAÇÃ — HOLY NOVA dourado
                FieldOrBurst("HolyNova", from, 1f, TipStick, "fx_magic_hit");   // RPG: KB_HolyNova_1_1s
                Fx.Ring(from, MountGold, msk.Radius, 0.8f);
                if (ev || mine) FloatNumber(mine && pc ? pc.transform.position + Vector3.up * 3f : ev.Top, "Estandarte de Guerra", MountGold, 1f);
                break;
            case "msk_roar":             // BUGS-v39 #5 (b): "Chamado de Guerra" NÃO é sopro nem montaria — é feitiço de mago (MISTERIOSOS vol.2 Icefield → fx_magic_hit, sem montaria no frame), domínio Wind, BEM MAIOR que o golpe (BUGS-v39 alcance #12)
                FieldOrBurst("GroundSlamBlue", from, 1.2f, 2f, "fx_magic_hit");
                Fx.Ring(from, new Color(0.7f, 0.4f, 1f), msk.Radius, 0.7f);   // sopro AMEAÇADOR roxo (domínio Wind, icefield mv2)
                Sfx.PlayAt("boom", from, 1f);
                break;
        }
        // Only other players' mounts are animated here.
        if (ev && !mine) ev.Anim?.Play("attack", 1.1f);
    }

    // Estábulo (BUGS-v30 #6b): montaria de batalha substitui as 4 habilidades de classe na hotbar
    // — clicar nos retratos dos BICHOS (BUGS-v31 #7 follow), não nos botões de macaco v5 (pareciam arma)
    private bool BattleMountSlot(Rect r, int i)
    {
        // Returning false lets the caller draw the normal class slot.
        if (!MountLook.RidingBattle) return false;
        SelfState self = Net.I.Self;
        ItemDef mi = GameData.Item(self.Mount.Id);
        MountSkillDef ms = GameData.MountSkillOf(mi, i);
        if (ms == null) return false;
        // The icon is null when no texture exists under the skill id.
        string icon = Art2D.Tex(ms.Id) ? ms.Id : null;                             // retrato = crop do bicho na skill (BUGS-v31 #7); fallback v5 = monograma já no portão
        // BUGS-v36 #52 (task 36.6): a hotbar MOSTRA a recarga restante (MountLook.Left), não o Cd cheio — bate com o tempo que o goldShard do skillslot já tocava.
        SkillSlot(r, icon, ms.Name, Binds.ShortOf("skill" + (i + 1)), !self.Silenced,        // populacionais (v131 #59/#62): reticências quando já caiu recarga
            MountLook.Left(i), MountLook.CdTotal[i] > 0f ? MountLook.CdTotal[i] : ms.Cd);
        // This replaces the tooltip entirely instead of appending to it.
        if (r.Contains(Ui.Mouse)) Ui.Tooltip = "<b>" + ms.Name + "</b>  <size=14>(" + mi.Name + " • recarga " + ms.Cd.ToString("0") + "s)</size>\n" + ms.Desc;
        return true;
    }

    private void MountRepairButton(Rect r)                       // montaria quebrada (D=0): conserto no Estábulo
    {
        SelfState self = Net.I.Self;
        ItemDef mi = GameData.Item(self.Mount.Id);
        // Nothing is drawn at full durability (D of 100 or more).
        if (mi == null || self.Mount.D >= 100) return;
        // Cost scales with missing durability. With value 200, MountRepairPct 0.25, D 40 and a
        // multiplier of 1, it is 200*0.25*60/100 = 30. It is never below 1, and D is clamped so
        // the missing share stays within 0–100%.
        int cost = Mathf.Max(1, Mathf.RoundToInt(mi.Value * Rules.MountRepairPct * (100 - Mathf.Clamp(self.Mount.D, 0, 100)) / 100f * Rules.RepRepairMul(self.Rep)));  // BUGS-v47 #14: Reputação Dinâmica — Cavaleiro da Ordem metade (mesmo multiplicador de repairCost do servidor)
        // The button is disabled while silver is below the cost.
        if (Ui.Button(r, "<size=15>Consertar montaria (" + Routine.Num(cost) + " prata)</size>", enabled: self.Silver >= cost))
            Net.I.Send("mount_repair");
        if (r.Contains(Ui.Mouse))
            Ui.Tooltip = "<b>Montaria ferida</b>\nA vida dela zerou em combate: não aguenta ninguém até o conserto (" + Mathf.RoundToInt(Rules.MountRepairPct * 100f) + "% do valor).";
    }

    [HudDraw(Order = 45)]
    private void DrawMountHurt()
    {
        SelfState self = Net.I.Self;
        // Shown only when no panel is open, the mount is a battle mount and D is 0 or below.
        if (self == null || self.Dead || Panel != "" || !MountLook.Battle(self) || self.Mount.D > 0) return;
        ItemDef mi = GameData.Item(self.Mount.Id);
        Rect r = new Rect(Ui.W / 2f - 260f, Ui.H - 250f, 520f, 34f);
        Art2D.Panel(r, "hud_panel_soft", 12);
        Ui.Shadow(r, "<size=16><b>" + mi.Name + " ferida</b> — conserte no Estábulo para montar de novo</size>", Ui.Center, MountRed);
    }

    // ===== evento de mundo (v24): barra discreta (faixa do telão) + resultado passageiro =====
    [HudEv("wev")]
    private void OnWorldEv(Ev e)
    {
        WorldEvView v = WorldEvView.Decode(e.S);
        if (v == null) return;
        // Phase 0 is a running update. Any other phase is a result, with 1 meaning victory.
        if (v.Phase == 0)
        {
            // The stinger plays only when the kind changes, so repeated updates of the same event
            // stay quiet.
            if (WevNow == null || WevNow.Kind != v.Kind)     // BUGS6 #9c: cada evento tem cara própria
            {
                if (v.Kind == "boss")                                             // v62 #9: STINGER próprio — hit + stinger_02 (Dark Chord 03) do PNP
                { Music.Stinger("boss_spawn", 0.8f, "magic"); }
                else if (v.Kind == "invasion") { Music.Stinger("alarm", 0.7f, "magic"); }
                else Sfx.Play("magic", 0.5f);
            }
            // Every update refreshes wevAt, and WevLive hides the bar 3 s after the last one.
            WevNow = v; wevAt = Time.time;
        }
        else
        {
            // BUGS-v31 #5c (reroll #1 do v18/#1): o tema de evento TOCA durante a horda e PARA
            // quando o resultado aparece — antes a fanfarra empilhava por cima da música da Morada.
            // wevAt antigo (3s) apagava a barra E o aviso no centro da tela assim que a fanfarra
            // parava — o aviso passageiro some de mecanismo quando acaba (WevResultShown cobre o caso vazio)
            bool news = WevResult == null || Time.time - wevResultAt > 12f || WevResult.Kind != v.Kind;  // v39 autópsia: Phase 2 faltava no DISPARO — fanfarra/mensagem repetiam a cada ~5 s
            // Clearing WevNow hides the running bar at once. The zone is stored so the result
            // shows only where it was seen.
            WevResult = v; wevResultAt = Time.time; wevResultZone = Net.I.Zone; WevNow = null;   // zona da sessão que viu o fim (v25: evento NÃO atravessa mapa)
            if (news)
            {
                Sfx.Play(v.Phase == 1 ? "level" : "hit", 0.8f);   // BUGS-v31 #6: vitória/derrota catártica (level/hit antes prioritySoft e perdia pro step da caminhada)
                Feed(v.Name + ": " + (v.Phase == 1 ? "vitória!" : "fim"), v.Phase == 1 ? Ui.Gold : Ui.Red);
            }
        }
    }

    /// <summary>
    /// The result shows for 12 s, never alongside a live event, and only in the recorded zone. When
    /// arena state exists, it shows only inside the arena or when no accept window is pending.
    /// </summary>
    private static bool WevResultShown =>                                                       // resultado SÓ na zona de quem viu (v25)
        WevResult != null && Time.time - wevResultAt < 12f && !WevLive && wevResultZone == Net.I.Zone && (Net.I.Self.Arena == null || Net.I.Self.Arena.In || !(Net.I.Self.Arena.AcceptUntil > 0f));
    /// <summary>
    /// Expeditions show in any zone; other kinds show only in their own zone. Either way, an update
    /// must have arrived in the last 3 s.
    /// </summary>
    private static bool WevLive =>                                                              // v60 024.15: expedição aparece de qualquer lugar do mundo
        WevNow != null && Time.time - wevAt < 3f && Game.I.Zone && (WevNow.Kind == "exp" || WevNow.Zone == Game.I.Zone.Def.Id);

    /// <summary>
    /// Unknown kinds fall back to the expedition title, and WevIcon falls back the same way.
    /// </summary>
    private static string WevTitle(string kind) => kind == "boss" ? "CHEFE DE MUNDO" : kind == "caravan" ? "CARAVANA" : kind == "invasion" ? "INVASÃO DE MORGATH" : "EXPEDIÇÃO";
    private static string WevIcon(WorldEvView v)                                                // v60 024.15: ícones dedicados (antes fx_magic_hit placeholder)
    {
        if (v.Kind == "boss") return "ic_agenda_world_boss";
        if (v.Kind == "invasion") return "ic_agenda_invasion";
        if (v.Kind == "caravan") return v.Zone == "charco" ? "ic_agenda_caravan_e" : "ic_agenda_caravan_p";
        return "ic_exp_board";
    }
}
}
