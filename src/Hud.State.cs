using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    // Estado compartilhado do HUD: medidas de layout, cache de estilos, rolagens e o estado dos painéis
    // que as outras partes de Hud leem e escrevem.
    public sealed partial class Hud : MonoBehaviour
    {
        // ------------------------------------------------------------------ medidas (px, s)
        const float ChatX = 24f;             // margem do chat à esquerda (e altura de uma linha de texto pequena)
        const float ChatW = 640f;            // largura do chat (escala 1)
        const float ChatRowH = 56f;          // linha de entrada do chat / botão de linha
        const float ChatHistMax = 230f;      // altura máxima do histórico do chat
        const int ChatKeep = 200;            // linhas guardadas no chat
        const float DragSlop = 10f;          // arrasto abaixo disto ainda é clique (e o respiro padrão)
        const float EqCell = 62f;            // célula de item
        const float EqStep = 66f;            // passo vertical dos espaços de equipamento
        const float PassiveRowH = 78f;       // faixa das passivas na árvore de armas
        const float SlotSize = 88f;          // espaço da barra de habilidades
        const float SmallSlot = 64f;         // ícone médio / linha de lista
        const float TreeGap = 40f;           // respiro entre colunas e altura de título
        const float SwipeSec = 0.35f;        // toque rápido (swipe) e marquinha de acerto
        const float TipStick = 2f;           // quanto a dica fica depois de segurar
        const string BaitPref = "tides.fish.bait"; // PlayerPrefs: 0 automática, 1 sem isca, 2 comum, 3 fina

        // ------------------------------------------------------------------ estilos (cache; refeitos quando o estilo base muda)
        bool stylesMade;
        GUIStyle sName, sTitle, sZone, sWeapon, sCaps, sCapsC, sStat, sNum, sKey, sTiny, sTinyC, sTinyR, sDesc, sScore, sBig, sNetSmall;
        static GUIStyle annStyle, annBase, bankTabStyle, bankTabBase, barText, barTextBase, gatherLine, gatherBase;
        static GUIStyle lineTitle, lineWrap, loNum, loNumBase, mailArea, mailAreaBase, msgLow, msgLowBase, mkMid, mkMidBase, mkRight;
        GUIStyle abyssTag, abyssTagBase, bodyMid, bodyMidRtStyle, bodyMidRtBase, chatStyle, chatBase, chatRow, chatHint;
        GUIStyle clipLeftStyle, clipRightStyle, clipBase, ctlName, mechTag, stealthTag, mkBtn, mkBtnBase, mkBtnSel;
        GUIStyle mpTitle, mpBody, mpBase, paraBase, pickTinyL, rightSmall, siegeStyle, siegeBase;
        GUIStyle statRightStyle, statRightBase, subStyle, subBase, wevLineBase, zoomBtn, zoomBase;

        // ------------------------------------------------------------------ rolagens
        Vector2 scroll, scrollSpec, abyssScroll, bmScroll, cacaScroll, enchScroll, expScroll, gxLogScroll, gxMemberScroll, gxScroll, gxTerrScroll;
        Vector2 ilhaScroll, lgLogScroll, lgScroll, lootScroll, mailScroll, mailScroll2, mkScroll, mkScroll2, pescaScroll, rankScroll, wardScroll;
        float achScroll, agendaScroll, chatScroll, guildScroll, titleScroll;

        // ------------------------------------------------------------------ colunas e barra (refeitas a cada frame por Layout/LayoutColumns)
        float barX, barY, statusTop, focusY, buffY, questY, partyY, chatBottom, chalBottom, TopUsed;
        bool statusUp;

        // ------------------------------------------------------------------ arrastar itens (Hud.Input)
        bool press, pMoved, pLong, pScroll, pBar, pTouch, dragging;
        string pKey, pSlot, pPanel;
        DragKind pKind;
        int pTab, pIndex = -1, pFrame;
        ItemStack pItem;
        Vector2 pStart;
        DropZone pZone;
        float pT0, pScroll0, tipUntil;
        float dragY;                         // DragScroll: listas roladas com o dedo
        bool dragMoved;

        // ------------------------------------------------------------------ painéis
        public bool PotionPicking;
        public bool UseFocus;                // a receita escolhida gasta Foco
        public int LotIndex;
        int bankTab, goldTab, guildTab, gxStoreTab, masteryTab, wardTab, rankFac, gxArmed;
        bool premSeal, salvageTab, agendaAuto;
        float salvageConfirmUntil, guildConfirmT, learnHintCheck, learnHintNext;
        string bindWait;                     // ação esperando a tecla nova (Controles)
        Texture2D qrTex;
        ShopView seenShop;
        float seenShopAt;
        NpcDef boardNpc;
        ZoneRuntime boardZone;
        float propScanAt;
        int fanFrame;
        Rect fanAnchor;
        int pickFlashMask;
        float placeT0;
        FarmPlacer placer;
        SelfState repSynced;
        float repSyncT;
        RtToast rtToast;

        // chat
        int chatTab, chatSend;
        bool chatPick, chatPrefLoaded;
        Mp mpNow;
        float mpT0;

        // mercado, correio e mercado negro
        int mkTab, mkTier, mkMinQ, mkPage, mkArmed, mailArmed, mailSel;
        bool mkOffer, mkUsable, mailWrite, bmOnlyMine, bmOnlyCraft, bmOpenSent;
        GameObject blackStall;

        // saque
        int lootId, lootOpenFrame;
        bool lootSeen;
        float lootT0;

        // guarda-roupa
        WardrobeStage stage;
        List<SkinDef> wardList;
        string wardSel;                      // null: começa no que está vestido
        float wardYaw, wardZoom;
        bool wardDrag;

        // destino no mapa e tesouro
        Vector2 wp;
        bool wpOn;
        GameObject treasureX;
        float treasureRingAt, digDustAt, diggersAnimAt;
        bool digSent;
        public bool DigHoldForTest;

        // derrubado
        public EntityView DownTarget;
        public bool DownTargetAlly;
        bool downWas, downHoldDone;
        int downHoldId;
        float downEndAt, downHoldSentAt;
        DeathRule downRule;

        // arena, abismo, corredor, fendas, torres
        int arResultSeen, corrResultSeen, rfResultSeen, rfAskId, rfAskLethal;
        float corrBeatAt, rfAuraAt, ghostScan;
        ZoneRuntime abyssZone, corrShrineZone, rfBarsZone, towerZone;
        GameObject towerRoot, towerBanners;
        public static WorldEvView WevNow, WevResult;

        // pesca e rastros
        public bool FishAutoReel, FishCastNow;   // atalhos do AutoTest
        public bool TrackAutoLook;               // examina o rastro sem segurar a tecla (teste)
        public string FishTouch;                 // rótulo do botão de toque da pesca; null = nenhum
        int fishPhase, fishSchool, fishGotTier, aimSchool, lookId;
        float fishT0, fishFlight, fishBiteT0, fishBiteWin, nextNibble, reelNeed, trailAt, lookT0;
        float pasHoldUntil, pasIcdUntil, pasIcdTotal;
        bool aimOk, fishGotRare, reelHeld, lookSent;
        Vector3 aimPoint, fishPoint;
        ItemStack fishGot;
        FishReel reel;
        EntityView nearTrack;
    }
}
