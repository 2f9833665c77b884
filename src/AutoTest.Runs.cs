using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tides
{
    // Membros que o AutoTest chama e que não existem na árvore: os roteiros que o despachante
    // (Run) chama, as partidas dos iteradores descompilados (LatTargetIterator, LooksRunIterator) com os seus fechos, e
    // ajudantes curtos escritos a partir de quem os chama.
    public sealed partial class AutoTest : MonoBehaviour
    {
        IEnumerator LooksRun() => new LooksRunIterator(0) { owner = this };

        IEnumerator LatTarget(EntityView cur, Action<EntityView> got) => new LatTargetIterator(0) { owner = this, cur = cur, got = got };

        /// <summary>Fecho de LatTarget (LatTargetIterator): espera um golem novo e vivo depois do /spawn golem.</summary>
        private sealed class LatTargetClosure
        {
            public AutoTest owner;
            public EntityView cur, old;
            public bool FindFreshGolem() => (cur = owner.Nearest(v => v.Type == EntityType.Monster && v.Key == "golem" && v != old
                && v.State != EntityType.Dead)) != null;
        }

        /// <summary>Fecho de LooksRun (LooksRunIterator): o palco, a câmera e as esperas.</summary>
        private sealed class LooksRunClosure
        {
            public AutoTest owner;
            public Camera cam;
            public Transform stage;
            public bool IsConnected() => owner.net.Connected;
            public bool HasCharacters() => owner.net.Chars.Count > 0;
            public bool IsInWorld() => owner.game.State == Game.St.World;
            // Câmera a dist m à frente do palco, na altura h, olhando o centro da fileira
            public void AimCamera(float dist, float h)
            {
                cam.transform.localPosition = new Vector3(0, h, -dist);
                cam.transform.LookAt(stage.position + Vector3.up * h);
            }
        }

        /// <summary>Caixa que junta os pontos de uma cabeça (LooksRunIterator, estado 15).</summary>
        private struct HeadBox
        {
            public Bounds bb;
            public GameObject figure;
            public bool first;
        }

        static void AddToHeadBox(Vector3 p, ref HeadBox box)
        {
            if (box.first) { box.bb = new Bounds(p, Vector3.zero); box.first = false; }
            else box.bb.Encapsulate(p);
        }

        /// <summary>Roteiro "sys": o corpo original não está na árvore (só o iterador ly, sem
        /// MoveNext). Entra no mundo como os outros roteiros e encerra com uma FALHA que diz
        /// que os passos do roteiro faltam.</summary>
        IEnumerator SystemsRun()
        {
            bool elf = scenario.EndsWith("elf");
            var entry = game.GetComponent<EntryUi>();
            yield return new WaitForSeconds(CidCell);
            entry.Submit(true, "TSys" + UnityEngine.Random.Range(1000, 9999), "teste123", null, null);
            yield return Until(() => net.Connected, 10f);
            Check(net.Connected, "criar conta e conectar");
            if (net.Connected)
            {
                entry.AutoCreate("Sys" + UnityEngine.Random.Range(100, 999), elf ? 2 : 1, elf ? "bow" : "pistol");
                yield return Until(() => net.Chars.Count > 0, 8f);
                net.Send("char_select");
                yield return Until(() => game.State == Game.St.World, 60f);
                Check(game.State == Game.St.World, "entrar no mundo");
            }
            Check(false, "sys: os passos deste roteiro não estão nesta versão (nada dos sistemas foi conferido)");
            Finish();
        }

        // ---- mão secundária e conjuntos (AutoTest.Loadouts.cs) ----
        int EqInv(string id) => net.Self.Inv.FindIndex(i => i.Id == id);
        int EqTem(string id) => Have(id);
        // Veste uma peça da mochila e espera ela sair da mochila
        IEnumerator EqVestir(string id)
        {
            yield return Until(() => EqInv(id) >= 0, 3f);
            if (EqInv(id) >= 0) net.Send("equip", null, EqInv(id), 0);
            yield return Until(() => EqInv(id) < 0, 3f);
            yield return new WaitForSeconds(0.5f);
        }

        // ---- caso cidades (AutoTest.Cities.cs) ----
        // Bola colorida com rótulo h m acima do ponto, para a foto de cima
        void CidBall(float x, float y, float z, float h, Color c, string label, CidLabels rot, GameObject parent)
        {
            var p = new Vector3(x, y + h, z);
            Mats.Prim(PrimitiveType.Sphere, parent.transform, p, Vector3.one * 1.2f, Mats.Unlit(c), false, false);
            rot.Items.Add((p, label, c));
        }
        string CidSpotName(string cap, CityPlan.Spot s) =>
            s.Kind == "livre" && CidFuturo.TryGetValue(s.Key, out var n) ? n : s.Kind + " " + s.Key;

        // ---- habilidades e fx ----
        bool FxCharReady() => net.Chars.Count > 0;
        bool FxMastered(WeaponFamily w) => net.Self.MasteryOf(w.Id) >= 60;
        bool FxSoloFits(string key) => GameData.Zones[fxZone].Camps.Any(c => c.Mob == key);
        bool SkUsable(EntityView m) => m && m.State != EntityType.Dead && m.Hp > 0;
        EntityView SkFind(string key) => Nearest(v => v.Type == EntityType.Monster && v.Key == key && SkUsable(v));
        static bool SkEvIs(SkEv e, int id, string s) => e.A == id && e.S == s;
        bool SkFits(EntityView v, string key, float needHp) =>
            v && v.Type == EntityType.Monster && SkUsable(v) && v.Hp >= needHp && (key == null || v.Key == key);
        string Describe(EntityView m) => m ? m.Name + " vida " + m.Hp + "/" + m.MaxHp + " estado " + m.State : "sumiu";

        // FxAcquire (AutoTest.FxHelpers.cs): coordenadas e números para os comandos de chat
        // CellSize é a célula de ZoneRuntime.Pack (RadiusCells = tamanho da zona / 2 / 5)
        const float CellSize = 5f, FxSeekStep = 10f;
        static string R(float v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        string Chat(Vector3 p) => R(p.x) + " " + R(p.z);
        // O marco de teste: onde está o alvo escolhido (ou o personagem, sem alvo)
        Vector3 Mark(string id) => skTarget ? skTarget.transform.position : Pc.transform.position;
        static bool IsBossKey(string key) => GameData.Mobs.TryGetValue(key, out var m) && m.Rank == 2;

        // FxMobs (AutoTest.FxCombat.cs)
        void FxTune(SkillDef sk) => Info("matk_melee: referência " + sk.Id + " (" + sk.Name + ")");
        // Chama o monstro do evento, caça e fotografa (golpe dele, morte)
        IEnumerator FxEvent(string shot, string mob, string[] notes, string tag)
        {
            Qa("/spawn " + mob);
            yield return FxFindMob(new[] { mob });
            if (fxMob) yield return FxHunt(fxMob, tag, true);
            else lines.Add("INFO " + shot + ": nenhum " + mob + " vivo (" + string.Join(", ", notes) + ")");
        }
        IEnumerator FxWarDuel(string shot, string mob, string[] colors, int hp) => FxEvent(shot, mob, colors, shot);
    }
}
