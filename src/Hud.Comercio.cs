/*
 * Runs the trading part of the HUD: the entry points that open the global Market already set up,
 * and the whole Mail panel. Every Market opener first calls OpenMarket to reset the shared
 * selection fields, then fills in its own tab, item, search or sell values. DrawMailBody reads the
 * mailbox from Net.I.Mail and asks the server for it again with "mail_view". It sends read, take,
 * delete and send requests. Actions that remove or send something need two clicks: mailArmed holds
 * which one is armed (1 delete one, 2 delete read notices, 3 send), and the arm lapses after four
 * seconds. Hotkeys, the on-screen shortcut buttons and the cached text styles sit at the end and
 * share the same panel state.
 */
using UnityEngine;
using System;
using System.Linq;

namespace Tides
{
    /// <summary>
    /// Comércio: o Mercado global e o Correio.
    /// </summary>
    public sealed partial class Hud
    {
        /// <summary>
        /// Sets the HUD to the market panel and clears the previous selection. The tab is clamped
        /// to 0..4, so OpenMarket(9) opens tab 4. Clearing keyboardControl takes focus away from
        /// any text field, which StepComercio needs before it will accept hotkeys.
        /// </summary>
        public void OpenMarket(int tab = 0)
        {
            Panel = "market"; npc = null; selected = -1;
            mkTab = Mathf.Clamp(tab, 0, 4);
            mkSel = -1; mkArmed = 0;
            mkFrame = -99;
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        ///  Abre o Mercado já com um item escolhido pelo id, sem passar pela busca por texto.
        /// </summary>
        public void MarketOpenItem(string id)
        {
            // OpenMarket runs first so that its reset does not overwrite the item, price and
            // quantity fields set below.
            OpenMarket();
            mkItemQ = -1; mkItemE = -1;
            // A null id becomes an empty string, so the rest of the Market code never sees null
            // here.
            mkItem = id ?? "";
            mkPrice = "";
            mkPriceFor = "";
            mkQty = "5";
        }

        /// <summary>
        ///  Abre o Mercado com a lista filtrada por termo, categoria e tier.
        /// </summary>
        public void MarketSearch(string text, string cat = "", int tier = 0, bool offer = false)
        {
            OpenMarket();
            // The chosen item is cleared so that the filtered list shows instead of a single item,
            // and the page goes back to the first.
            mkItem = "";
            mkSearch = text ?? "";
            mkCat = cat ?? "";
            mkTier = tier;
            mkOffer = offer;
            mkPage = 0;
        }

        /// <summary>
        ///   Abre o Mercado na aba de venda já com uma pilha escolhida, o preço sugerido e a quantidade.
        /// </summary>
        public void MarketSellPick(int src, int index, int price, int qty)
        {
            // Opens on tab 1, the sell tab, with the given stack selected by source and index.
            OpenMarket(1);
            mkSrc = src; mkSel = index;
            mkSelId = "";                       // a pilha selecionada é esta, não pelo id
            // A price of zero or less leaves the field empty. For example, MarketSellPick(0, 3, 0,
            // 2) gives mkPrice "" and mkQty "2".
            mkPrice = price > 0 ? price.ToString() : "";
            mkQty = qty.ToString();
            mkPriceFor = "*";
        }

        /// <summary>
        /// Builds a rich-text title and falls back to the raw id for an unknown item. Quality is
        /// clamped to 0..3 before it indexes both tables, so Q=5 shows as quality 3. Quality and
        /// durability appear only for items that do not stack, and durability only below 100.
        /// </summary>
        static string ItemTitle(ItemStack st)
        {
            ItemDef d = GameData.Item(st.Id);
            if (d == null) return st.Id;
            string s = d.Name;
            if (!d.Stack) s += " <color=#" + ColorUtility.ToHtmlStringRGB(Ui.QualityColor[Mathf.Clamp(st.Q, 0, 3)]) + ">" + Rules.QualityName[Mathf.Clamp(st.Q, 0, 3)] + "</color>";
            if (st.E > 0) s += " <color=#c9a0ff>." + st.E + "</color>";
            if (!d.Stack && st.D < 100) s += " <size=13>(" + st.D + "% durab.)</size>";
            return s;
        }
        /// <summary>
        /// Turns a per-mille value into a percent with a decimal comma: 125 gives "12,5%", and 100
        /// gives "10%" because the "0.#" format drops a trailing zero.
        /// </summary>
        static string Pct(int permille) => (permille / 10f).ToString("0.#").Replace('.', ',') + "%";
        /// <summary>
        /// A zero or negative price shows as a dash instead of a number.
        /// </summary>
        static string Price(int v) => v <= 0 ? "—" : Num(v);
        /// <summary>Marca de facção: "só X" quando o item pertence a uma facção.</summary>
        static string FactionSeal(ItemDef d) => d.Faction == 0 ? "" :
            " <size=13><color=#" + ColorUtility.ToHtmlStringRGB(Ui.FactionColor(d.Faction)) + ">só " + Fac.Short(d.Faction) + "</color></size>";

        /// <summary>
        ///  Seleciona uma carta ou abre a escrita já com o destinatário e o texto.
        /// </summary>
        public void MailShow(int id,bool write=false,string to="",string text="") { mailSel=id; mailWrite=write; mailTo=to??""; mailText=text??""; mailArmed=0; }
        /// <summary>
        /// Turns an age in minutes into text, using integer division. 0 gives "agora", 45 gives "há
        /// 45 min", 130 gives "há 2 h", anything from 1440 to 2879 gives "há 1 dia", and 4500 gives
        /// "há 3 dias".
        /// </summary>
        static string MailAge(int min) => min<1?"agora":min<60?"há "+min+" min":min<1440?"há "+(min/60)+" h":min<2880?"há 1 dia":"há "+(min/1440)+" dias";
        /// <summary>
        /// Maps a mail kind to its icon, tag and hex colour; callers add the leading '#'. Any
        /// unknown kind counts as a notice, and its icon follows whether it has been read.
        /// </summary>
        static void MailKind(MailRow m,out string icon,out string tag,out string color) {
          switch(m.Kind) {
            case "sale": icon="ic_mk_sell"; tag="VENDA"; color="ffd27a"; break;
            case "buy": icon="ic_mk_buy"; tag="COMPRA"; color="8fd0ff"; break;
            case "order": icon="ic_mk_order"; tag="ORDEM"; color="d0d0d0"; break;
            case "hold": icon="ic_mk_history"; tag="RETIDA"; color="ffb080"; break;
            case "gold": icon="currency_icons_1"; tag="OURO"; color="ffd666"; break;
            case "box": icon="ic_mail_box"; tag="SOBRA"; color="9be29b"; break;
            case "player": icon="ic_mail_send"; tag="CARTA"; color="c9a0ff"; break;
            default: icon=m.Read?"ic_mail_open":"ic_mail_closed"; tag="AVISO"; color="e8d49a"; break;
          }
        }
        /// <summary>
        /// A message has an attachment if it carries silver or any items. This decides the badge,
        /// whether an expiry is shown, and whether the reader offers Retirar or Apagar.
        /// </summary>
        static bool MailAttach(MailRow m) => m.Silver>0||m.Items.Count>0;
        [HudPanel("mail","Correio")] void DrawMailPanel(Rect b)=>DrawMailBody(b);
        void DrawMailBody(Rect c) {
          var net=Net.I; var self=net.Self; MailView mv=net.Mail;
          float now=Time.unscaledTime;
          // More than three frames since the last draw means the panel has just been reopened, so
          // the box is requested at once. Otherwise it is refreshed every five seconds. mailFrame
          // is updated on every draw so this check stays valid.
          bool fresh=Time.frameCount-mailFrame>3;
          mailFrame=Time.frameCount;
          if (fresh||now-mailAsked>5) { mailAsked=now; net.Send("mail_view"); }
          // Ver 0 means no view has arrived from the server yet, so only a loading message is
          // drawn.
          if (mv.Ver==0) { Ui.Label(new Rect(c.x,c.y+10,600,30),"Abrindo o Correio...",Ui.Body); return; }
          // An armed confirmation older than four seconds is dropped, so a late second click
          // starts over.
          if (now-mailArmedAt>4) mailArmed=0;
          var rows=mv.Rows;
          int hold=rows.Count(MailAttach), unread=rows.Count(r=>!r.Read);
          Ui.Label(new Rect(c.x,c.y,470,30),"<b>Caixa de entrada</b>  <size=15><color=#bbbbbb>"+rows.Count+" de "+mv.Max+(unread>0?"  •  "+unread+(unread==1?" não lida":" não lidas"):"")+"</color></size>",Ui.H2);
          if (IconButton(new Rect(c.xMax-250,c.y-4,250,42),"ic_mail_send",mailWrite?"Voltar às mensagens":"Escrever carta",mailWrite,true,16)) { mailWrite=!mailWrite; mailArmed=0; GUIUtility.keyboardControl=0; }
          // At a desk with an empty Block the player is told they can withdraw. At a desk with a
          // Block, the Block text is shown. Away from a desk, a hint names the places where
          // withdrawing works.
          Ui.Label(new Rect(c.x+480,c.y+2,c.width-480-262,30),mv.AtDesk&&mv.Block==""?"<size=14><color=#9be29b>Você está num balcão: pode retirar os anexos.</color></size>":"<size=14><color=#ffd27a>"+(mv.AtDesk?mv.Block:"Ler vale em qualquer lugar. Retire no Mercado, no Banco ou em casa.")+"</color></size>",MkMid);
          // Lista, com rolagem.
          var listR=new Rect(c.x,c.y+44,470,c.height-44-56);
          // mailSel 0 means nothing is selected. Outside compose mode, the first row is picked
          // automatically.
          if (mailSel==0&&rows.Count>0&&!mailWrite) mailSel=rows[0].Id;
          // Each row takes 60 px, a 56 px row plus a 4 px gap. The content is never shorter than
          // the view.
          mailScroll=GUI.BeginScrollView(listR,mailScroll,new Rect(0,0,446,Mathf.Max(listR.height,rows.Count*60f)));
          if (rows.Count==0) Ui.Label(new Rect(8,12,430,90),"Nenhuma mensagem.\n<size=15><color=#bbbbbb>Compras do Mercado, itens que não couberam na mochila e avisos de venda chegam aqui.</color></size>",Ui.Body);
          for (int i=0;i<rows.Count;i++) {
            var m=rows[i]; var rr=new Rect(0,i*60f,446,56);
            // Rows outside the visible scroll window are skipped, so long inboxes draw only what
            // is on screen.
            if (rr.yMax<mailScroll.y||rr.y>mailScroll.y+listR.height) continue;
            bool on=m.Id==mailSel&&!mailWrite,over=rr.Contains(Ui.Mouse);
            Ui.Fill(rr,on?new Color(0.95f,0.78f,0.36f,0.22f):new Color(1,1,1,over?0.10f:(i%2==0?0.04f:0)));
            if (!m.Read) Ui.Fill(new Rect(rr.x,rr.y,4,rr.height),Ui.Gold);
            MailKind(m,out var icon,out var tag,out var col);
            // If the icon art is missing, the coloured kind tag is drawn as text in its place.
            if (!Art2D.DrawFit(new Rect(rr.x+10,rr.y+10,36,36),icon)) Ui.Label(new Rect(rr.x+6,rr.y+4,50,48),"<size=11><b><color=#"+col+">"+tag+"</color></b></size>",Ui.Center);
            bool hasA=MailAttach(m);
            // The title width leaves 58 px for the attachment badge when there is one, otherwise 8
            // px.
            float tw=rr.width-56-(hasA?58:8);
            string tcut=Ellip(L.T(m.Title),16,!m.Read,tw);
            GUI.Label(new Rect(rr.x+56,rr.y+4,tw,26),"<size=16>"+(m.Read?"<color=#cfd3da>"+tcut+"</color>":"<b>"+tcut+"</b>")+"</size>",MkMid);
            // The expiry shows only when Hours is at least 0 and there is no attachment. Below 48
            // it is given in hours, otherwise in whole days: 30 gives "30 h", 100 gives "4 dias".
            Ui.Label(new Rect(rr.x+56,rr.y+30,rr.width-64,22),"<size=13><color=#9aa6b5>"+MailAge(m.AgeMin)+(m.From!=""?"  •  de "+m.From:"")+(m.Hours<0||hasA?"":"  •  some em "+(m.Hours<48?m.Hours+" h":(m.Hours/24)+" dias"))+"</color></size>",MkMid);
            if (hasA) {
              var ic=new Rect(rr.xMax-52,rr.y+6,44,26);
              // The badge counts item stacks plus one for silver, so two items and some silver
              // show 3.
              int n=m.Items.Count+(m.Silver>0?1:0);
              if (Art2D.DrawFit(new Rect(ic.x,ic.y,24,24),"ic_mail_attach")) Ui.Label(new Rect(ic.x+24,ic.y,22,24),"<size=14><b>"+n+"</b></size>",MkMid);
              else Ui.Label(ic,"<size=13><b><color=#9be29b>+"+n+"</color></b></size>",MkRight);
            }
            // An invisible button covers the whole row. The row is marked read locally right after
            // mail_read is sent, so the bold title and gold bar go away before the next view
            // arrives.
            if (GUI.Button(rr,GUIContent.none,GUIStyle.none)) {
              mailSel=m.Id; mailWrite=false; mailArmed=0; mailScroll2=Vector2.zero;
              if (!m.Read) { net.Send("mail_read",null,m.Id); m.Read=true; }
              Sfx.Play("pick",0.4f);
            }
          }
          GUI.EndScrollView();
          // Rodapé da caixa: retirar tudo e apagar os avisos lidos.
          float btnY=c.yMax-48;
          // Withdrawing needs a desk with no Block. The same flag enables both the take-all button
          // and the single take button.
          bool askPl=mv.AtDesk&&mv.Block=="";
          if (IconButton(new Rect(c.x,btnY,250,48),"ic_mk_collect","Retirar tudo"+(hold>0?" ("+hold+")":""),false,askPl&&hold>0,16)) { net.Send("mail_take"); mailAsked=now; Sfx.Play("chest",0.6f); }
          // This button is enabled only if some read message has no attachment. The first click
          // arms state 2, and a second click within four seconds sends mail_del with -1.
          if (Ui.Button(new Rect(c.x+258,btnY,212,48),"<size=15>"+(mailArmed==2?"Confirmar?":"Apagar avisos lidos")+"</size>",mailArmed==2,rows.Any(r=>r.Read&&!MailAttach(r)))) {
            if (mailArmed==2) { net.Send("mail_del",null,-1); mailArmed=0; mailSel=0; mailAsked=now; Sfx.Play("pick",1); }
            else { mailArmed=2; mailArmedAt=now; }
          }
          // Leitor ou escrita.
          var reader=new Rect(c.x+470+24,c.y+44,c.width-470-24,c.height-44);
          Ui.Fill(new Rect(reader.x-12,reader.y,1,reader.height),new Color(1,1,1,0.10f));
          // Compose mode takes over the reader area and skips the message view.
          if (mailWrite) { MailCompose(reader,mv,self); return; }
          var m2=rows.FirstOrDefault(r=>r.Id==mailSel);
          // If the selected id is no longer in the list, for example after a delete, selection
          // falls back to the first row. That row is shown on the next frame.
          if (m2==null) { if (rows.Count>0) mailSel=rows[0].Id; Ui.Label(new Rect(reader.x,reader.y+8,reader.width,60),rows.Count==0?"":"Escolha uma mensagem na lista.",Ui.Body); return; }
          MailKind(m2,out var micon,out var mtag,out var mcol);
          Ui.Label(new Rect(reader.x,reader.y,reader.width,34),"<b>"+m2.Title+"</b>",Ui.H2);
          // Messages with attachments are marked as not expiring instead of showing a time left.
          Ui.Label(new Rect(reader.x,reader.y+34,reader.width,22),"<size=14><color=#"+mcol+"><b>"+mtag+"</b></color>  <color=#9aa6b5>•  "+MailAge(m2.AgeMin)+(m2.From!=""?"  •  de "+m2.From:"")+(MailAttach(m2)?"  •  com anexo: não vence":m2.Hours<0?"":"  •  some em "+(m2.Hours<48?m2.Hours+" h":(m2.Hours/24)+" dias"))+"</color></size>",Ui.Small);
          Ui.Fill(new Rect(reader.x,reader.y+60,reader.width,1),Ui.Line);
          float ty=reader.y+70;
          // The text height is measured, then clamped to 30..210 px so long messages leave room
          // for the attachments.
          float th=Mathf.Clamp(Ui.Body.CalcHeight(new GUIContent(L.T(m2.Text)),reader.width-8)+6,30,210);
          // Player letters are shown as written. Every other kind goes through L.T.
          GUI.Label(new Rect(reader.x,ty,reader.width-8,th),m2.Kind=="player"?m2.Text:L.T(m2.Text),Ui.Body);
          ty+=th+12;
          if (MailAttach(m2)) {
            // Anexos.
            Ui.Label(new Rect(reader.x,ty,reader.width,26),"<size=16><b>Anexos</b></size>",Ui.Body); ty+=30;
            const float isz=66;
            if (m2.Silver>0) { Art2D.DrawFit(new Rect(reader.x,ty,30,30),"currency_icons_1"); Ui.Label(new Rect(reader.x+38,ty,400,30),"<size=18><b><color=#ffd27a>"+Num(m2.Silver)+"</color></b> de prata</size>",MkMid); ty+=38; }
            // Works out how many 66 px slots with 6 px gaps fit in one row. A 420 px reader gives
            // (426)/72 = 5.9, so 5 per row, and 7 items then need 2 rows.
            int per=Mathf.Max(1,(int)((reader.width+6)/(isz+6)));
            int rows2=Mathf.CeilToInt(m2.Items.Count/(float)per);
            // The grid reaches down to 64 px above the reader's bottom edge and is always at least
            // one slot tall.
            var grid=new Rect(reader.x,ty,reader.width,Mathf.Max(isz,reader.yMax-64-ty));
            mailScroll2=GUI.BeginScrollView(grid,mailScroll2,new Rect(0,0,reader.width-24,Mathf.Max(grid.height,rows2*(isz+6))));
            for (int i=0;i<m2.Items.Count;i++) Ui.ItemSlot(new Rect(i%per*(isz+6),i/per*(isz+6),isz,isz),m2.Items[i],false);
            GUI.EndScrollView();
            float row2=reader.yMax-52;
            // Sends the message id, so only this message's attachments are taken.
            if (IconButton(new Rect(reader.x,row2,240,52),"ic_mk_collect","Retirar",false,askPl,18)) { net.Send("mail_take",null,m2.Id); mailAsked=now; Sfx.Play("chest",0.6f); }
            Ui.Label(new Rect(reader.x+252,row2,reader.width-252,52),askPl?"<size=14><color=#bbbbbb>Vai para a mochila o que couber; o resto continua aqui.</color></size>":"<size=15><color=#ffd27a>"+(mv.AtDesk?mv.Block:"Retire no Mercado, no Banco ou em casa.")+"</color></size>",MkMid);
          } else {
            float row2=reader.yMax-52;
            // A single delete uses armed state 1, separate from 2 and 3, so arming one action
            // never confirms another.
            if (Ui.Button(new Rect(reader.x,row2,200,52),mailArmed==1?"Confirmar?":"Apagar",mailArmed==1,true)) {
              if (mailArmed==1) { net.Send("mail_del",null,m2.Id); mailArmed=0; mailSel=0; mailAsked=now; Sfx.Play("pick",1); }
              else { mailArmed=1; mailArmedAt=now; }
            }
            // Reply is offered only for player letters that have a sender, and it opens compose
            // with that sender filled in.
            if (m2.Kind=="player"&&m2.From!=""&&Ui.Button(new Rect(reader.x+212,row2,200,52),"Responder",false,true)) { mailWrite=true; mailTo=m2.From; mailText=""; mailArmed=0; }
          }
        }
        /// <summary>Escrever carta: destinatário, texto e o custo em prata.</summary>
        void MailCompose(Rect b,MailView mv,SelfState self) {
          float now=Time.unscaledTime;
          float y=b.y;
          // A positive SendCost from the server overrides the Rules default.
          int cost=mv.SendCost>0?mv.SendCost:Rules.MailSendCost;
          Ui.Label(new Rect(b.x,y,b.width,34),"<b>Escrever carta</b>",Ui.H2); y+=44;
          Ui.Label(new Rect(b.x,y+8,130,30),"Para",Ui.Body);
          // The recipient name is limited to 16 characters.
          mailTo=GUI.TextField(new Rect(b.x+134,y,320,44),mailTo??"",16,Ui.Field);
          Ui.Label(new Rect(b.x+470,y,b.width-470,44),"<size=14><color=#bbbbbb>nome do personagem</color></size>",MkMid); y+=56;
          Ui.Label(new Rect(b.x,y,b.width,26),"<size=16>Mensagem</size>  <size=13><color=#9aa6b5>"+(mailText??"").Length+"/"+Rules.MailTextMax+"</color></size>",Ui.Body); y+=30;
          mailText=GUI.TextArea(new Rect(b.x,y,b.width-8,220),mailText??"",Rules.MailTextMax,MailArea); y+=232;
          string wait=mv.SendBlock??"";
          // Sending needs a recipient of at least two characters after trimming, some non-blank
          // text, enough silver and an empty SendBlock.
          bool ok=mailTo.Trim().Length>=2&&mailText.Trim().Length>0&&self.Silver>=cost&&wait=="";
          Ui.Label(new Rect(b.x,y,b.width,48),"<size=15>Enviar custa <b><color=#ffd27a>"+Num(cost)+"</color></b> de prata"+(self.Silver<cost?"  <color=#ff8a78>(prata insuficiente)</color>":"")+".\n<color=#bbbbbb>Só texto: itens e prata se negociam pelo Mercado.</color></size>",Ui.Body); y+=56;
          // The first click arms state 3. The second sends the trimmed name and text, clears the
          // text and leaves compose mode.
          if (IconButton(new Rect(b.x,y,260,52),"ic_mail_send",mailArmed==3?"Confirmar o envio?":"Enviar carta",mailArmed==3,ok,18)) {
            if (mailArmed==3) { Net.I.Send("mail_send",null,0,0,mailTo.Trim(),mailText.Trim()); mailArmed=0; mailWrite=false; mailText=""; mailAsked=now; GUIUtility.keyboardControl=0; Sfx.Play("pick",1); }
            else { mailArmed=3; mailArmedAt=now; Sfx.Play("pick",0.5f); }
          }
          if (wait!="") Ui.Label(new Rect(b.x+272,y,b.width-272,52),"<size=14><color=#ffd27a>"+wait+"</color></size>",MkMid);
        }

        /// <summary>Chegou correio: aviso no feed e, com o Correio aberto, pede a caixa de novo.</summary>
        [HudEv("mail")] void OnMailEv(Ev e) {
          // B==1 adds the attachment prefix. Text longer than 50 characters is cut to 49, trimmed
          // and ended with an ellipsis.
          string t=L.T(e.B==1?"Correio (com anexo): ":"Correio: ")+L.T(e.S);
          if (t.Length>50) t=t.Substring(0,49).TrimEnd()+"…";
          Feed(t,new Color(0.91f,0.83f,0.6f));
          Sfx.Play("mail_new",0.7f);
          // The box is requested again only while the mail panel or Market tab 3 is on screen.
          if (Panel=="mail"||(Panel=="market"&&mkTab==3)) { Net.I.Send("mail_view"); mailAsked=Time.unscaledTime; }
        }
        [HudEv("mk")] void OnMkEv(Ev e) { Sfx.Play("trade",0.5f); }
        // Teclas: abrem e fecham o Mercado e o Correio.
        [HudUpdate] void StepComercio() {
          // Hotkeys are ignored while dead, chatting, placing or capturing a key binding.
          if (Net.I.Self.Dead||Chatting||Placing||Binds.Capturing) return;
          bool inBoth=Panel=="market"||Panel=="mail";
          if (GUIUtility.keyboardControl!=0) return;   // numa caixa de texto, as teclas escrevem
          // The keys work only with no panel open, one of the two trading panels, or one of the
          // listed panels.
          if (!inBoth&&Panel!=""&&Panel!="inv"&&Panel!="mastery"&&Panel!="party"&&Panel!="map"&&Panel!="pass"&&Panel!="premium"&&Panel!="skins"&&Panel!="guild") return;
          // Each key toggles its own panel, and the Market reopens on its last tab. The return
          // makes sure only one key acts per frame.
          if (Keys.Act("market")) { if (Panel=="market") Panel=""; else OpenMarket(mkTab); return; }
          if (Keys.Act("mail")) { if (Panel=="mail") Panel=""; else OpenMail(); }
        }
        [HudDraw(Order=40)] void DrawComercioHud() {
          SelfState self=Net.I.Self;
          // The shortcut buttons are drawn only when no panel is open.
          if (self.Dead||Panel!="") return;
          // ScaleAround returns the previous GUI matrix. The finally restores it, including on the
          // early return when there is no mail button.
          var ps=ScaleAround(UiPrefs.Map,new Vector2(Ui.W,0));
          try {
          const float h=30;
          float right=Ui.W-322,top=412;
          bool show=self.MailUnread>0||self.MailItems>0;   // o botão do Correio aparece quando há carta nova ou anexo
          float ew=show?146:0;
          // Centres the pair on right+165. Alone, the Market button starts at right+102. With the
          // mail button it starts at right+165-(126+154)/2 = right+25.
          float x=right+165-(126+(show?8+ew:0))/2;
          var r=new Rect(x,top,126,h);
          Ui.Fill(r,new Color(0,0,0,0.42f));
          bool ic=Art2D.DrawFit(new Rect(r.x+4,r.y+3,24,24),"ic_mk_buy");
          Ui.Label(new Rect(r.x+(ic?32:8),r.y,r.width-(ic?36:12),h),"<size=13>Mercado  <color=#e8d49a><b>"+Binds.ShortOf("market")+"</b></color></size>",MkMid);
          if (GUI.Button(r,GUIContent.none,GUIStyle.none)) OpenMarket(mkTab);
          if (!show) return;
          var m0=new Rect(r.xMax+8,top,ew,h);
          Ui.Fill(m0,self.MailUnread>0?new Color(0.42f,0.30f,0.06f,0.78f):new Color(0,0,0,0.42f));
          bool im=Art2D.DrawFit(new Rect(m0.x+4,m0.y+3,24,24),self.MailUnread>0?"ic_mail_closed":"ic_mail_open");
          // The unread count takes precedence; the attachment count shows only when nothing is
          // unread.
          string ml=self.MailUnread>0?"<b>"+self.MailUnread+"</b> "+(self.MailUnread==1?"nova":"novas")
                                     :self.MailItems+(self.MailItems==1?" anexo":" anexos");
          // Without the icon art, the label starts with "Correio: " so the button still reads
          // clearly.
          Ui.Label(new Rect(m0.x+(im?32:8),m0.y,m0.width-(im?36:12),h),"<size=13>"+(im?"":"Correio: ")+ml+"  <color=#e8d49a><b>"+Binds.ShortOf("mail")+"</b></color></size>",MkMid);
          if (GUI.Button(m0,GUIContent.none,GUIStyle.none)) OpenMail();
          }finally { GUI.matrix=ps; }
        }
        /// <summary>Menu: Mercado e Correio.</summary>
        void MenuComercio(Rect b) {
          SelfState ci=Net.I.Self;
          float x=b.x+30,y=b.y+14;
          Ui.Label(new Rect(x,y,300,28),"<b>Comércio</b>",Ui.H2); y+=36;
          // Returns right after opening, so the rest of the menu is not drawn over the new panel
          // this frame.
          if (IconButton(new Rect(x,y,300,52),"ic_mk_buy","Mercado Global ("+Binds.ShortOf("market")+")",false,true,16)) { OpenMarket(); return; }
          y+=60;
          if (IconButton(new Rect(x,y,300,52),ci.MailUnread>0?"ic_mail_closed":"ic_mail_open","Correio ("+Binds.ShortOf("mail")+")"+(ci.MailUnread>0?"  •  "+ci.MailUnread:""),false,true,16)) { OpenMail(); return; }
          y+=60;
          Ui.Label(new Rect(x,y,300,70),"<size=13><color=#9aa6b5>Compre e consulte de qualquer lugar. Vender da mochila e retirar do Correio: só num balcão (Mercado, Banco ou a sua casa).</color></size>",Ui.Small);
        }
        /// <summary>Dentro do Banco: atalhos para o Correio e o Mercado.</summary>
        void BankComercio(Rect b) {
          SelfState ci=Net.I.Self;
          float y=b.y-62;
          if (IconButton(new Rect(b.xMax-300,y,230,42),ci.MailUnread>0?"ic_mail_closed":"ic_mail_open","Correio"+(ci.MailItems>0?" ("+ci.MailItems+")":""),false,true,16)) { OpenMail(); return; }
          // The Bank opens the Market straight on tab 1.
          if (IconButton(new Rect(b.xMax-540,y,230,42),"ic_mk_sell","Mercado Global",false,true,16)) OpenMarket(1);
        }
        /// <summary>
        /// Caches a middle-left, non-wrapping, clipped copy of Ui.Body, and builds the
        /// right-aligned style alongside it. Both are rebuilt whenever Ui.Body points to a
        /// different object.
        /// </summary>
        static GUIStyle MkMid {
          get {
            if (mkMid==null||!ReferenceEquals(mkMidBase,Ui.Body)) {
              mkMidBase=Ui.Body;
              mkMid=new GUIStyle(Ui.Body){alignment=TextAnchor.MiddleLeft,wordWrap=false,clipping=TextClipping.Clip};
              mkRight=new GUIStyle(mkMid){alignment=TextAnchor.MiddleRight};
            }
            return mkMid;
          }
        }
        /// <summary>
        /// MkMid is called first, so the cached styles exist before mkRight is returned.
        /// </summary>
        static GUIStyle MkRight => MkMid!=null&&mkRight!=null?mkRight:MkMid;
        /// <summary>
        ///  Botão de linha do Mercado: ícone dentro do retângulo fixo, texto reduzido se preciso.
        /// </summary>
        bool IconButton(Rect r,string icon,string text,bool selected=false,bool enabled=true,int size=17) {
          // The button is drawn with no text, and the icon and label are drawn over it so they can
          // be sized separately.
          bool clicked=Ui.Button(r,"",selected,enabled);
          bool hasIcon=!string.IsNullOrEmpty(icon)&&Art2D.Tex(icon)!=null;
          // An icon takes a square the button's height plus 2 px. Without one, only a 12 px margin
          // is left.
          float iw=hasIcon?r.height+2:12;
          float tw=r.width-iw-8;
          if (hasIcon) Art2D.DrawFit(new Rect(r.x+6,r.y+5,r.height-10,r.height-10),icon,enabled?Color.white:new Color(1,1,1,0.4f));
          string color=selected?"2a1a08":enabled?"ffffff":"8a8f98";
          string show=L.T(text);
          // The font size drops one step at a time until the bold text fits the width, stopping at
          // 12. Text 180 px wide at size 16 in a 150 px space shrinks until it fits or reaches 12.
          for (;size>12&&MkMid.CalcSize(new GUIContent("<size="+size+"><b>"+show+"</b></size>")).x>tw;size--) {}
          GUI.Label(new Rect(r.x+iw,r.y,tw,r.height-2),"<size="+size+"><b><color=#"+color+">"+show+"</color></b></size>",MkMid);
          return clicked;
        }
        /// <summary>Botão de linha dos painéis rolados do Mercado: texto reduzido para caber na largura.</summary>
        bool LineButton(Rect r,string text,int size,bool selected=false,bool enabled=true) {
          // Keeps non-wrapping copies of the normal and selected button styles, rebuilt when
          // Ui.Btn changes.
          if (mkBtn==null||!ReferenceEquals(mkBtnBase,Ui.Btn)) {
            mkBtnBase=Ui.Btn;
            mkBtn=new GUIStyle(Ui.Btn){wordWrap=false};
            mkBtnSel=new GUIStyle(Ui.BtnSel){wordWrap=false};
          }
          var st=selected?mkBtnSel:mkBtn;
          string show=L.T(text);
          // The same shrinking as in IconButton, but measured against the full button width and
          // stopping at size 11.
          for (;size>11&&st.CalcSize(new GUIContent("<size="+size+">"+show+"</size>")).x>r.width;size--) {}
          // GUI.enabled is saved and restored, so a disabled button does not disable the controls
          // drawn after it.
          bool was=GUI.enabled; GUI.enabled=was&&enabled;
          bool hit=GUI.Button(r,"<size="+size+">"+show+"</size>",st);
          GUI.enabled=was; return hit;
        }
    }
}
