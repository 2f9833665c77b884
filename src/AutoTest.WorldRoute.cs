/*
 * Runs a scripted route through the game world as one coroutine, taking screenshots and recording
 * pass/fail results through Check or INFO entries in lines. It revives the player and equips the
 * base weapon, then goes through the stages in order: a common monster kill and loot pickup, an
 * elite's jump warning and a mastery gain, a chest, gathering, then potion, food, mount and
 * running, and finally a deliberate death and respawn. The chest, gathering, consumables and death
 * stages each run only while the player is alive in fxZone. Stages share the fields fxMob,
 * fxHuntDead, fxHold and fxOnPurpose. Each stage reads skEvs.Count before it acts, so that
 * SkEvents(since, ...) sees only the events that arrive afterwards.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using UnityEngine;
using UnityEngine.UI; using UnityEngine.SceneManagement;
namespace Tides{
 public sealed partial class AutoTest:MonoBehaviour{
  // roteiro do mundo: monstro comum e saque, elite e maestria, baú, coleta, poção, comida, montaria, corrida, morte e renascimento
  IEnumerator FxWorldRoute(){
   yield return FxRevive();
   yield return FxEquip(fxBase);
   var w=Pc.Weapons;var fam=w.Fam;
   // Without the base weapon the whole route stops here, because later checks name fam.Name and
   // depend on that weapon's attack.
   if(fam==null||fam.Id!=fxBase){Check(false,"monstros: equipar a arma-base "+fxBase);yield break;}
   // These grants stock the potion, the food and the horse that the consumables stage uses further
   // down.
   Qa("/give potion_t1 2");Qa("/give food_pie_t1 1");Qa("/give mount_horse 1");
   yield return FxFindMob(new[]{"goblin","boar","wolf"});
   if(fxMob){
    // The name is copied before the hunt because the monster's view may no longer be usable once
    // it dies.
    string mobName=fxMob.Name;
    yield return FxHunt(fxMob,"monstro_comum",true);
    Check(fxHuntDead,"monstros: matar um monstro comum ("+mobName+") com o ataque básico de "+fam.Name);
    if(fxHuntDead){
     EntityView bag=null;
     // The lambda assigns bag as a side effect while Until polls for up to 2.5 s, so bag holds the
     // first loot view found, or null on timeout.
     yield return Until(()=>(bag=FindObjectsOfType<EntityView>().FirstOrDefault(v=>v.Def!=null&&v.Def.Type==EntityType.Loot))!=null,2.5f);
     if(bag){
      var pos=bag.transform.position;
      Face(pos+Vector3.up*0.3f);
      yield return new WaitForSeconds(0.3f);
      yield return Shot("saque_no_chao");
      yield return SkSideShot("saque_no_chao_lado",pos,3.2f,true);
      // This snapshot makes the loot check count only pickups caused by the teleport onto the bag.
      int since=skEvs.Count;
      // pisa no saco para recolher
      Pc.Teleport(pos+Vector3.up*0.3f);
      yield return Until(()=>SkEvents(since,"loot").Any(),2.5f);
      // The camera tilts down to frame the pickup, and pitch goes back to 0 right after the shot.
      Pc.Pitch=55f;
      yield return new WaitForSeconds(0.1f);
      yield return Shot("saque_pegar");
      Pc.Pitch=0f;
      Check(SkEvents(since,"loot").Any(),"saque: o saco ficou no chão para a foto e foi recolhido ao pisar nele ("+string.Join(", ",SkEvents(since,"loot").Select(e=>e.S))+")");
     }
     else lines.Add("INFO saque: o monstro não deixou saco de saque (ou ele não chegou em 2,5 s); sem foto do saque no chão");
    }
   }
   else Check(false,"monstros: achar um monstro comum vivo (goblin, boar ou wolf)");
   // Heal and revive between stages so that the elite stage starts from a living player at full
   // health.
   Qa("/heal");
   yield return FxRevive();

   // elite na maestria 1: aviso no chão da habilidade, queda e subida de maestria ao matar
   Qa("/mastery "+fxBase+" 1");
   Qa("/spawn alpha_wolf");
   yield return new WaitForSeconds(0.8f);
   yield return FxFindMob(new[]{"alpha_wolf","skeleton_captain"});
   if(fxMob){
    // The snapshot em serves the warn, land and lvl lookups, and each of them is filtered by the
    // elite's id eid.
    var el=fxMob;int eid=el.Id;int em=skEvs.Count;string eliteName=el.Name;
    yield return SkPlace(el,13f);
    // ep is the fallback target if the elite's view is destroyed, and aim returns the live
    // position or that last known one.
    var ep=el?el.transform.position:Pc.transform.position+Pc.transform.forward*13f;
    Func<Vector3> aim=()=>el?el.transform.position:ep;
    float t0=Time.time;
    // For 0.15 s, basic fire "b" is requested every frame while facing the elite.
    while(Time.time<t0+0.15f){Face(aim());w.FireRequest="b";yield return null;}
    Func<SkEv> warn=()=>SkEvents(em,"warn").FirstOrDefault(e=>e.A==eid);
    // until is a 10 s deadline, and moved records the last re-placement so that re-placements are
    // throttled.
    float until=Time.time+10f,moved=Time.time;
    // The loop ends on a warn event from this elite, on the deadline, on the view disappearing, or
    // on State 4.
    while(warn()==null&&Time.time<until&&el&&el.State!=4){
     Face(aim());
     // When the elite comes within 8 units on the flat plane, it is placed back at 13, at most
     // once every 1.2 s.
     if(SkFlat(el.transform.position,Pc.transform.position)<8f&&Time.time-moved>1.2f){moved=Time.time;yield return SkPlace(el,13f);}
     else yield return null;
    }
    var ab=warn();
    if(ab!=null){
     var spot=new Vector3(ab.P.x,0f,ab.P.z);
     // Ground height is probed from 3 units above the player, so the spot sits on the terrain
     // under the warning position.
     spot.y=ZoneRuntime.GroundY(spot.x,spot.z,Pc.transform.position.y+3f);
     // Waits until the warning time plus half of B, with B read as milliseconds and the wait
     // capped at 0.35 s; for example B=400 gives 0.2 s, and B=1000 gives 0.5, capped to 0.35.
     yield return SkUntilT(ab.T+Mathf.Min(0.35f,ab.B/1000f*0.5f),aim);
     yield return SkSideShot("monstro_elite_"+ab.S+"_aviso",spot,6f,true);
     Func<SkEv> land=()=>SkEvents(em,"land").FirstOrDefault(e=>e.A==eid);
     until=Time.time+3f;
     // Waits up to 3 s for this elite's land event while facing the warning spot.
     while(land()==null&&Time.time<until){Face(spot+Vector3.up*0.3f);yield return null;}
     if(land()!=null){
      yield return new WaitForSeconds(0.05f);
      yield return Shot("monstro_elite_"+ab.S+"_queda");
      yield return SkSideShot("monstro_elite_"+ab.S+"_queda_lado",spot,6f,true);
     }
    }
    else lines.Add("INFO monstro_elite: "+eliteName+" não usou habilidade (salto) em 10 s; sem foto do aviso no chão");
    Qa("/heal");
    yield return FxHunt(el,"monstro_elite",false);
    Check(fxHuntDead,"monstros: matar um elite ("+eliteName+") com o ataque básico de "+fam.Name+" na maestria 1");
    if(fxHuntDead){
     // The mastery event gets 1.2 s after the kill before the check decides.
     yield return Until(()=>SkEvents(em,"lvl").Any(),1.2f);
     var lvl=SkEvents(em,"lvl").FirstOrDefault();
     if(lvl!=null){
      Pc.Pitch=35f;
      yield return new WaitForSeconds(0.1f);
      yield return Shot("jogador_subiu_maestria");
      Pc.Pitch=0f;
      yield return SkSideShot("jogador_subiu_maestria_lado",Pc.transform.position+Pc.transform.forward*0.8f,3.8f,true);
     }
     // The message shows lvl.S → lvl.A when the event arrived.
     Check(lvl!=null,"subir de maestria: o abate do elite com a arma na maestria 1 rendeu o evento \"lvl\" ("+(lvl==null?"não veio":lvl.S+" → "+lvl.A)+")");
    }
   }
   else Check(false,"monstros: achar um elite vivo (alpha_wolf ou skeleton_captain)");
   Qa("/mastery "+fxBase+" 60");
   Qa("/heal");

   // baú: o do elite ou um dos 2 primeiros pontos de baú da zona
   if(!net.Self.Dead&&game.LoadedZone==fxZone){
    EntityView chest=null;
    // An unopened chest that is already loaded, such as the elite's, is preferred over searching
    // spawn points.
    yield return Until(()=>(chest=FindObjectsOfType<EntityView>().FirstOrDefault(v=>v.Def!=null&&v.Def.Type==EntityType.Chest&&!v.Opened))!=null,3f);
    if(!chest){
     // Otherwise it tries at most the first two chest points: it lands 4 units east of each, on
     // ground probed from height 600 plus 0.2, and waits 2.5 s at each point.
     foreach(var cs in game.Zone.Def.Chests.Take(2)){
      var p=new Vector3(cs.X+4f,0f,cs.Z);
      p.y=ZoneRuntime.GroundY(p.x,p.z,600f)+0.2f;
      Pc.Teleport(p);
      Qa("/heal");
      yield return Until(()=>(chest=FindObjectsOfType<EntityView>().FirstOrDefault(v=>v.Def!=null&&v.Def.Type==EntityType.Chest&&!v.Opened))!=null,2.5f);
      if(chest)break;
     }
    }
    if(chest){
     // The id and rarity are captured before interaction, because the view can change once the
     // chest opens.
     var pos=chest.transform.position;int cid=chest.Id;int cm=skEvs.Count;int rarity=chest.Rarity;
     yield return TeleportNear(pos,4.2f);
     Face(pos+Vector3.up*0.7f);
     yield return new WaitForSeconds(0.7f);
     yield return Shot("bau_fechado");
     yield return SkSideShot("bau_fechado_lado",pos,3.6f,true);
     // Clearing Hud.Current and setting CurrentEnt makes Interact target this chest.
     Hud.Current=null;Hud.CurrentEnt=chest;Hud.Interact();
     yield return Until(()=>SkEvents(cm,"chest_open").Any(e=>e.A==cid),2f);
     yield return new WaitForSeconds(0.25f);
     Face(pos+Vector3.up*0.7f);
     yield return Shot("bau_abrindo");
     yield return new WaitForSeconds(0.5f);
     yield return SkSideShot("bau_abrindo_lado",pos,3.6f,true);
     yield return new WaitForSeconds(0.8f);
     yield return Shot("bau_aberto");
     // The view is fetched again by id, and the check passes if the view is gone or marked Opened,
     // along with a matching chest_open event.
     var view=game.Entities.Get(cid);
     Check(SkEvents(cm,"chest_open").Any(e=>e.A==cid)&&(!view||view.Opened),"baú (raridade "+rarity+"): abriu pela interação e o servidor mandou \"chest_open\"; itens recebidos: "+string.Join(", ",SkEvents(cm,"loot").Select(e=>e.S)));
    }
    else lines.Add("INFO baú: nenhum baú fechado por perto (nem o do elite, nem nos 2 primeiros pontos de baú da zona); sem fotos de baú");
   }

   // coleta: um nó de cada recurso; o primeiro é esgotado para a foto
   if(!net.Self.Dead&&game.LoadedZone==fxZone){
    bool first=true;
    // Tier-1 nodes are grouped by resource and the first of each group is taken, giving one node
    // per resource; ToList fixes the set before any yield.
    foreach(var nc in game.Zone.Def.Nodes.Where(n=>n.Tier==1).GroupBy(n=>n.Res).Select(g=>g.First()).ToList()){
     // Rechecked on each node, because the teleports and waits below can leave the player dead or
     // in another zone.
     if(net.Self.Dead||game.LoadedZone!=fxZone)break;
     // key matches the node's Def.Id, and since only tier 1 is kept, a resource "wood" would give
     // "wood_t1".
     string key=nc.Res+"_t"+nc.Tier;
     string item=GameData.NodeItem(nc.Res,nc.Tier);
     var p=new Vector3(nc.X,0f,nc.Z);
     p.y=ZoneRuntime.GroundY(p.x,p.z,600f)+0.2f;
     Pc.Teleport(p);
     Qa("/heal");
     EntityView node=null;
     // State 0 is required here, and the later checks treat any other state as no longer
     // harvestable.
     yield return Until(()=>(node=FindObjectsOfType<EntityView>().FirstOrDefault(v=>v.Def!=null&&v.Def.Id==key&&v.State==0))!=null,4f);
     if(!node){lines.Add("INFO coleta: nenhum nó de "+nc.Res+" disponível perto de ("+nc.X+", "+nc.Z+")");continue;}
     int have0=Have(item);
     int nodeId=node.Id;
     var pos=node.transform.position;
     yield return TeleportNear(pos,2.2f);
     Face(pos+Vector3.up);
     yield return new WaitForSeconds(0.3f);
     // The view is fetched again by id after the waits, in case the one found earlier was replaced
     // or removed.
     node=game.Entities.Get(nodeId);
     if(node){Hud.Current=null;Hud.CurrentEnt=node;Hud.Interact();}
     yield return new WaitForSeconds(0.25f);
     yield return Shot("coleta_"+nc.Res+"_golpe");
     yield return new WaitForSeconds(0.9f);
     node=game.Entities.Get(nodeId);
     // The second strike happens only if the node is still in state 0, which matches the "2
     // strikes" in the check.
     if(node&&node.State==0){Hud.Current=null;Hud.CurrentEnt=node;Hud.Interact();}
     yield return new WaitForSeconds(0.2f);
     yield return SkSideShot("coleta_"+nc.Res+"_lado",pos,3.6f,true);
     // Waits up to CidCell seconds for the item count to rise above the count taken before
     // harvesting.
     yield return Until(()=>Have(item)>have0,CidCell);
     Check(Have(item)>have0,"coleta de "+nc.Res+": "+(Have(item)-have0)+"× "+item+" em 2 golpes pela interação (tecla F)");
     if(first){
      first=false;
      // For the first resource only, it keeps interacting every 1.12 s for up to 5 s until the
      // node leaves state 0, then photographs it depleted.
      float end=Time.time+5f;
      while(Time.time<end){
       node=game.Entities.Get(nodeId);
       if(!node||node.State!=0)break;
       Hud.Current=null;Hud.CurrentEnt=node;Hud.Interact();
       yield return new WaitForSeconds(1.12f);
      }
      node=game.Entities.Get(nodeId);
      if(node&&node.State!=0){
       Face(pos+Vector3.up*0.6f);
       yield return new WaitForSeconds(0.15f);
       yield return Shot("coleta_"+nc.Res+"_esgotado");
      }
     }
    }
   }

   // poção com a vida pela metade, comida, montaria e corrida
   if(!net.Self.Dead&&game.LoadedZone==fxZone){
    Func<Vector3> front=()=>Pc.transform.position+Pc.transform.forward*0.8f;
    fxHold=true;
    // Half of MaxHp, truncated and at least 1; for example MaxHp 150 gives 75, and MaxHp 1 gives
    // 0, raised to 1.
    int low=Mathf.Max(1,(int)(net.Self.MaxHp*0.5f));
    Qa("/hp "+low);
    yield return Until(()=>net.Self.Hp<=low,CidCell);
    int since=skEvs.Count;
    // Zeroing PotionReadyAt clears any cooldown, so that UsePotion is not refused.
    w.PotionReadyAt=0f;
    w.UsePotion();
    yield return new WaitForSeconds(0.3f);
    Pc.Pitch=55f;
    yield return new WaitForSeconds(0.1f);
    yield return Shot("jogador_pocao");
    Pc.Pitch=0f;
    yield return SkSideShot("jogador_pocao_lado",front(),3.4f,true);
    // The message sums B over the heal events aimed at the player's own id.
    Check(SkEvents(since,"heal").Any(e=>e.A==net.Self.Id),"poção: usada pelo atalho do jogo e o servidor curou (evento \"heal\" de +"+SkEvents(since,"heal").Where(e=>e.A==net.Self.Id).Sum(e=>e.B)+")");
    fxHold=false;
    w.UseFood();
    yield return new WaitForSeconds(0.35f);
    Pc.Pitch=55f;
    yield return new WaitForSeconds(0.1f);
    yield return Shot("jogador_comida");
    Pc.Pitch=0f;
    yield return SkSideShot("jogador_comida_lado",front(),3.4f,true);
    lines.Add("INFO comida: buffs em mim depois de comer: "+string.Join(", ",net.Self.Buffs.Where(b=>!string.IsNullOrEmpty(b.Id)).Select(b=>b.Id)));
    int slot=net.Self.Inv.FindIndex(s=>s.Id=="mount_horse");
    // Equipping is asked of the server by slot, and the horse leaving the inventory confirms that
    // it was equipped.
    if(slot>=0)net.Send("equip",null,slot,0,null,null,default(Vector3));
    yield return Until(()=>net.Self.Inv.FindIndex(s=>s.Id=="mount_horse")<0,2f);
    // After ToggleMount, Pc.Mounted gets 2.5 s, and mounted records the result before any
    // dismount.
    Pc.ToggleMount();
    yield return Until(()=>Pc.Mounted,2.5f);
    yield return new WaitForSeconds(0.12f);
    bool mounted=Pc.Mounted;
    Pc.Pitch=30f;
    yield return new WaitForSeconds(0.1f);
    yield return Shot("jogador_montaria");
    Pc.Pitch=0f;
    yield return SkSideShot("jogador_montaria_lado",front(),4.5f,true);
    Check(mounted,"montaria: chamada com a montaria equipada (1,5 s de preparo)");
    // Dismounts before the run, so the run shot is taken on foot.
    if(Pc.Mounted)Pc.ToggleMount();
    Pc.Yaw=0f;
    // With yaw 0 and BotMove forward, the player runs for 0.9 s before the side shot ahead.
    Pc.BotMove=Vector3.forward;
    yield return new WaitForSeconds(0.9f);
    yield return SkSideShot("jogador_corrida_lado",Pc.transform.position+Vector3.forward*CidCell,4f,true);
    Pc.BotMove=Vector3.zero;
   }
   // Reset again outside the block, because it may have been skipped or left early.
   fxHold=false;
   Pc.BotMove=Vector3.zero;

   // morte de propósito ao lado de um monstro comum e renascimento na capital da facção
   if(!net.Self.Dead&&game.LoadedZone==fxZone){
    yield return FxFindMob(new[]{"goblin","boar","wolf"});
    if(fxMob){
     var killer=fxMob;
     fxOnPurpose=true;
     fxHold=true;
     // The monster is placed 2.5 units away, and fxOnPurpose and fxHold stay true until after the
     // death stage.
     yield return SkPlace(killer,2.5f);
     yield return new WaitForSeconds(0.5f);
     Qa("");
     var kp=killer?killer.transform.position:Pc.transform.position+Pc.transform.forward*2f;
     Func<Vector3> aim=()=>killer?killer.transform.position:kp;
     float t0=Time.time;
     while(Time.time<t0+0.15f){Face(aim());w.FireRequest="b";yield return null;}
     // The monster has 12 s to kill the player, and last spaces the repeated command below to once
     // a second.
     float until=Time.time+12f,last=Time.time;
     while(!net.Self.Dead&&Time.time<until){
      Face(aim());
      if(net.Self.Hp>1&&Time.time-last>1f){last=Time.time;Qa("");}
      yield return null;
     }
     if(net.Self.Dead){
      yield return new WaitForSeconds(0.2f);
      yield return Shot("jogador_morte");
      yield return SkSideShot("jogador_morte_lado",Pc.transform.position+Pc.transform.forward*0.8f,4f,true);
      // The capital is taken from fxFaction before respawning, and it is both the zone awaited and
      // the zone named in the check.
      var capital=Fac.Capital(fxFaction);
      net.Send("respawn",null,0,0,null,null,default(Vector3));
      // Respawn and zone loading get up to 40 s, then 0.8 s more before the check.
      yield return Until(()=>!net.Self.Dead&&game.LoadedZone==capital,40f);
      yield return new WaitForSeconds(0.8f);
      bool back=!net.Self.Dead&&game.LoadedZone==capital;
      if(back){
       Pc.Pitch=30f;
       yield return new WaitForSeconds(0.1f);
       yield return Shot("jogador_renascer");
       Pc.Pitch=0f;
       FxBuildDoll(fxBase);
       yield return SkSideShot("jogador_renascer_lado",Pc.transform.position+Pc.transform.forward*0.8f,4f,true);
      }
      Check(back,"morte e renascimento do jogador (de propósito, com a vida em 1 ao lado de um monstro): renasceu em "+capital);
     }
     else{
      lines.Add("INFO morte do jogador: o monstro não me matou em 12 s; sem fotos de morte e renascimento");
      Qa("/heal");
     }
     fxHold=false;
     fxOnPurpose=false;
    }
    else lines.Add("INFO morte do jogador: nenhum monstro comum vivo para a morte de propósito");
   }
   // Final reset so that neither flag stays set, whichever branch ran.
   fxHold=false;
   fxOnPurpose=false;
  }
 }
}
