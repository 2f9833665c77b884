/*
 * Defines skill data for several weapons, with texts in Portuguese. First, BuildOptionsOnda1b
 * calls Buff to list timed effects by string id. It then calls O once per skill option, passing a
 * weapon id, a number from 1 to 4, a letter and the result of an S(...) call. In these calls the
 * numbers match the skill texts, so the text is the best guide to what each argument holds.
 * MechText turns a skill definition's extra mechanics into one line of readable text and ends with
 * whatever MechTextE7 yields.
 */
namespace Tides
{
    public static partial class GameData
    {
        /// <summary>
        /// Every call here uses literal values in a fixed order, so changing a skill means editing
        /// its arguments. The Buff calls come first, and later skill calls refer to some of them by
        /// string: quick, rush, bloodlust, shield15 and crippled30.
        /// </summary>
        private static void BuildOptionsOnda1b()
        {
            // Each Buff call passes an id, a label, a number and a lambda that sets one field on
            // b. The number matches the durations in the skill texts: crippled30 has 2.5 and
            // Espinhos says lentidão de 30% por 2,5s, while quick has 3 and Lâmina Veloz says por
            // 3s.
            Buff("wound_light", "Corte Mutilador (-30% de cura recebida)", 3, b => b.HealMul = TitanDpsShare);
            Buff("crippled30", "Tornozelo Ferido (-30% velocidade)", 2.5f, b => b.SpeedMul = TitanDpsShare);
            Buff("rush", "Ímpeto (+30% de velocidade)", 3, b => b.SpeedMul = 1.30f);
            Buff("rush2", "Passo Rápido (+20% de velocidade)", 2, b => b.SpeedMul = 1.20f);
            Buff("quick", "Lâmina Veloz (+30% de velocidade de ataque)", 3, b => b.AtkMul = 1.30f);
            Buff("quick20", "Fúria Crescente (+10% de velocidade de ataque)", 4, b => b.AtkMul = 1.10f);
            Buff("bloodlust", "Sede do Abordador (25% de roubo de vida)", 6, b => b.Leech = 0.25f);
            // RegenPct takes the percent itself, 0.6 for the label's 0,6%/s. Leech and Shield take
            // fractions instead, such as 0.25 for 25% and 0.15 for 15% of life.
            Buff("secondwind", "Segundo Fôlego (cura 0,6%/s)", 5, b => b.RegenPct = 0.6f);
            Buff("shield10", "Escudo (4% da vida)", 4, b => b.Shield = 0.04f);
            Buff("shield15", "Escudo (15% da vida)", 4, b => b.Shield = 0.15f);
            Buff("shield25", "Escudo (25% da vida)", 5, b => b.Shield = 0.25f);
            // Multipliers above 1 pair with a gain in the label and those below 1 with a loss:
            // TakenMul 0.8 stands for -20% damage taken, and DmgMul 1.08 for +8%.
            Buff("steel", "Nervos de Aço (-20% de dano sofrido)", 4, b => b.TakenMul = 0.8f);
            Buff("bounty", "Recompensa (+20% de dano)", 6, b => b.DmgMul = 1.20f);
            Buff("fury15", "Preço de Sangue (+8% de dano)", 6, b => b.DmgMul = 1.08f);
            // SpeedMul is set to 0 here, compared with 1.20 and 1.30 for the +20% and +30% entries
            // above.
            Buff("stonegrip", "Preso na Pedra", 2.5f, b => b.SpeedMul = 0);

            // The S arguments line up with the text. After the name and a type string come a
            // number, the damage (3.7 for 370%), the reach (34 for até 34 m) and a radius (0 for a
            // single target), then an fx string and the description. The O number is 4 only for
            // texts marked ULTIMATE, and every one of those passes 60 as S's first number.
            O("pistol", 1, 'b', S("Tiro Certeiro", "bolt", 6f, 3.7f, 34f, 0, "fx_hit_big",
                "Um tiro forte num alvo só: 370% no primeiro inimigo do caminho (até 34 m).",
                null, null, 0, 1.6f, 0, .5f));
            // The string after the text names the enemy effect the text lists, here silence for
            // silêncio de 2s. The next slot, null here, holds a Buff id when the caster gains one.
            O("pistol", 2, 'b', S("Bala de Sal", "bolt", 13f, 3.8f, LakeX, 0, "fx_hit_big",
                "Tiro que cala o alvo: 380% no primeiro inimigo do caminho e silêncio de 2s (interrompe a conjuração).",
                "silence", null, 0, 1.6f, 0, .5f));
            // Named arguments fill the trailing slots. The lambda passed to O sets Reload to true,
            // matching the text's instant reload of the magazine.
            O("pistol", 3, 'b', S("Cambalhota e Recarga", "backstep", 12f, 0f, 7f, 0, "fx_dust",
                "Rola 7 m para trás, ignora quase todo o dano por um instante e recarrega o pente na hora.",
                buff: "dodge"), k => k.Reload = true);

            O("rifle", 1, 'c', S("Chumbo Quente", "bolt", 6f, 1.45f, 60f, 0, "fx_hit_big",
                "Bala incandescente: 145% no primeiro inimigo do caminho e queimadura (15% por segundo, 4s).",
                "burn", null, 0, 1.6f, 0, .6f));
            // Field skills add fieldDur, interval and fieldFrac; here 6f and 1f match the text's
            // 6s and por segundo. debuff2 names the effect for enemies who stay inside, here the
            // same hamstring slow that the impact applies.
            O("rifle", 2, 'b', S("Estrepes", "field", 14f, RollStart, 25f, 5f, "fx_dust",
                "Espalha estrepes de ferro no ponto mirado (5 m) por 6s: 40% ao cair e 40% por segundo em quem ficar, com lentidão de 40%.",
                "hamstring", null, 0, 0, 0, .6f, debuff2: "hamstring", fieldDur: 6f, interval: 1f, fieldFrac: RollStart));
            O("rifle", 2, 'c', S("Tiro Debilitante", "bolt", 12f, 1.2f, 60f, 0, "fx_hit_big",
                "Tiro que abre uma ferida: 120% no primeiro inimigo do caminho, que recebe 50% menos cura por 6s.",
                "wound", null, 0, 1.6f, 0, TitanDpsShare));
            O("rifle", 3, 'b', S("Recuo Tático", "backstep", 12f, 0f, 8f, 0, "fx_dust",
                "Salta 8 m para trás e ignora quase todo o dano por um instante.", buff: "dodge"));

            // The damage 1.1 is the 110% on landing. fieldDur 4 and interval .5f are the 4s of
            // burning ground and the half second between its ticks.
            O("bomb", 1, 'c', S("Coquetel Incendiário", "field", 9f, 1.1f, 24f, 4f, "fx_explosion",
                "Garrafa em chamas no ponto mirado: 110% em 4 m e queimadura; o chão fica pegando fogo por 4s, 13% a cada meio segundo.",
                "burn", null, 0, 0, 0, TitanDpsShare, debuff2: "burn", fieldDur: 4, interval: .5f, fieldFrac: TitanHitPct));
            O("bomb", 2, 'b', S("Bomba de Concussão", "proj", 18f, .95f, 24f, 4f, "fx_explosion",
                "Estouro no ponto mirado: 95% em 4 m e atordoa por 1s.",
                "stun1", null, 0, 0, 0, .8f));

            // arc 110 is the text's cone width in degrees. quick, in the slot after the debuff, is
            // the Buff above giving +30% attack speed for 3s, which matches e os seus ataques
            // ficam 30% mais rápidos por 3s.
            O("sabre", 1, 'c', S("Lâmina Veloz", "cone", 6f, 2.7f, 4.2f, 0, "fx_slash",
                "Corte em arco: 270% num leque de 110° e os seus ataques ficam 30% mais rápidos por 3s.",
                null, "quick", 110, 0, 0, .5f));
            // debuff2 adds a second effect on the same targets: hamstring gives the slow and wound
            // gives the cut to healing.
            O("sabre", 2, 'b', S("Corte nos Tendões", "cone", 10f, 5f, 4.2f, 0, "fx_slash",
                "Golpe baixo num leque de 110°: 500%, lentidão de 40% por 3s e ferida aberta (o alvo recebe 50% menos cura por 6s).",
                "hamstring", null, 110, 0, 0, .5f, debuff2: "wound"));
            O("sabre", 2, 'c', S("Tiro de Cinto", "bolt", 11f, 6.7f, 22f, 0, "fx_hit_big",
                "Saca a pistola de cinto: 670% no primeiro inimigo do caminho (até 22 m) e silêncio de 2s (interrompe a conjuração).",
                "silence", null, 0, 1.6f, 0, .5f));
            // bleed_deep goes on the enemies, and bloodlust, the 25% leech Buff lasting 6s, goes
            // on the caster, as the ULTIMATE text lists.
            O("sabre", 4, 'b', S("Abordagem Sangrenta", "leap", 60f, 4, 16f, 5f, "fx_slash",
                "ULTIMATE — salta sobre o ponto mirado (até 16 m): 400% em 5 m, hemorragia (40% por segundo, 5s) e 25% de roubo de vida por 6s.",
                "bleed_deep", "bloodlust", 0, 0, 0, 1.2f));

            // Volley skills pass 0 as damage and put the per-burst share in fieldFrac: 2f for
            // bursts of 200%, over fieldDur 1.6 for the text's 1,6s.
            O("dualpistol", 1, 'b', S("Fogo Cerrado", "volley", 5.3f, 0, 28f, 1.5f, "fx_muzzle_big",
                "Descarrega andando por 1,6s: 5 rajadas de 200% (1,5 m) na direção em que você olha.",
                null, null, 0, 1.6f, 0, .5f, fieldDur: 1.6f, interval: RollStart, fieldFrac: 2f));
            O("dualpistol", 1, 'c', S("Tiro Marcado", "bolt", 6f, 6.2f, LakeX, 0, "fx_hit_big",
                "Tiro num alvo só: 620% no primeiro inimigo do caminho, que sofre 15% mais dano de todos por 5s.",
                "mark", null, 0, 1.6f, 0, .5f));
            O("dualpistol", 2, 'b', S("Avanço Atirando", "leap", 10f, 5f, 10f, 0, "fx_muzzle_big",
                "Corre até o ponto mirado (até 10 m) atirando: 500% em quem estiver no caminho.",
                null, null, 0, 3f, 0, .5f));
            O("dualpistol", 2, 'c', S("Chuva de Chumbo", "ground", 11f, 4.2f, 28f, 5f, "fx_explosion",
                "Descarga para o alto que cai no ponto mirado: 420% em 5 m e lentidão de 40% por 2s.",
                "volley", null, 0, 0, 0, TitanDpsShare));
            // fieldFrac 2.2 gives the 220% per burst. rush is the Buff granting +30% speed for 3s,
            // matching correndo 30% mais rápido.
            O("dualpistol", 4, 'b', S("Dança do Pistoleiro", "volley", 60f, 0, 26f, 2.5f, "fx_explosion_big",
                "ULTIMATE — 3s atirando sem parar: 8 rajadas de 220% (2,5 m) na direção em que você olha, correndo 30% mais rápido.",
                null, "rush", 0, 1.6f, 0, 1.2f, fieldDur: 2.8f, interval: RollStart, fieldFrac: 2.2f));

            O("rapier", 1, 'c', S("Toque de Mestre", "line", 7f, 3.4f, 5.5f, 0, "fx_slash",
                "Estocada no pulso: 340% em quem estiver na linha, que passa a causar 20% menos dano por 4s.",
                "weaken", null, 0, 1.2f, 0, .5f));
            O("rapier", 2, 'c', S("Desarme", "cone", 12f, 5.8f, 4f, 0, "fx_slash",
                "Engancha a arma do inimigo: 580% num leque de 70° e silêncio de 2s (interrompe a conjuração).",
                "silence", null, 70, 0, 0, .5f));

            O("blunderbuss", 2, 'b', S("Rede de Abordagem", "proj", 14f, .8f, 14f, 3f, "fx_dust",
                "Dispara uma rede no ponto mirado (até 14 m): 80% em 3 m e prende os inimigos (velocidade 25%) por 2,5s.",
                "rooted", null, 0, 0, 0, .6f));
            O("blunderbuss", 2, 'c', S("Sal Grosso", "cone", 25f, 1.2f, 9f, 0, "fx_muzzle_big",
                "Carga de sal num leque de 50°: 120%, e os alvos causam 20% menos dano por 4s e recebem 50% menos cura por 6s.",
                "weaken", null, 50, 0, 0, .5f, debuff2: "wound"));
            // arc 60 sets the text's 60° cone and the S reach of 6f matches até 6 m. The lambda's
            // Step of 6f matches the 6 m the kick throws you back.
            O("blunderbuss", 3, 'b', S("Coice de Recuo", "backstep", 12f, 1.6f, 6f, 0, "fx_muzzle_big",
                "Atira à frente e deixa o coice jogar você 6 m para trás: 160% num leque de 60° até 6 m, e você ignora quase todo o dano por um instante.",
                buff: "dodge", arc: 60), k => k.Step = 6f);

            O("spear", 1, 'b', S("Estocada Veloz", "line", 3.5f, 2.3f, 6f, 0, "fx_slash",
                "Estocada curta e bem mais frequente: 230% em quem estiver numa linha de 6 m.",
                null, null, 0, 1.6f, 0, .5f));
            O("spear", 1, 'c', S("Arremesso de Lança", "bolt", 7f, 3.7f, 24f, 0, "fx_hit_big",
                "Arremessa a lança: 370% no primeiro inimigo do caminho (até 24 m).",
                null, null, 0, 1.6f, 0, .6f));
            O("spear", 2, 'b', S("Floresta de Lanças", "ground", 11f, 3.6f, 12f, 5f, "fx_nova",
                "Lanças brotam do chão no ponto mirado (até 12 m): 360% em 5 m e lentidão de 50% por 4s.",
                "smoke", null, 0, 0, 0, TitanDpsShare));
            O("spear", 2, 'c', S("Rasteira", "cone", 14f, 2.4f, 5f, 0, "fx_slash",
                "Varre as pernas de quem está à sua frente e dos lados (180°, 5 m): 240% e derruba (atordoa por 1s).",
                "stun1", null, 180, 0, 0, .6f));
            O("spear", 4, 'b', S("Salto do Arpoador", "leap", 60f, 2.4f, 16f, 5f, "fx_nova",
                "ULTIMATE — salta até o ponto mirado (até 16 m) e crava a lança: 240% em 5 m e atordoa por 1,2s.",
                "stun", null, 0, 0, 0, 1.2f));

            O("coral", 1, 'b', S("Bolha Estourante", "bolt", 4f, 3.5f, 36f, 3f, "fx_magic_hit",
                "Bolha que estoura no primeiro inimigo do caminho: 350% em 3 m.",
                null, null, 0, 1.6f, 0, .5f));
            // Damage is 0, so all harm comes from the field: fieldFrac .5 deals 50% every .5s
            // interval over fieldDur 4, and chill in debuff2 applies the 40% slow.
            O("coral", 2, 'b', S("Redemoinho", "field", 9f, 0, LakeX, 5f, "fx_nova",
                "Redemoinho no ponto mirado (5 m) por 4s: 50% a cada meio segundo e lentidão de 40% em quem ficar dentro.",
                null, null, 0, 0, 0, TitanDpsShare, debuff2: "chill", fieldDur: 4f, interval: .5f, fieldFrac: .5f));
            O("coral", 2, 'c', S("Afogamento", "bolt", 7f, 2.8f, LakeX, 0, "fx_magic_hit",
                "Enche a boca do alvo de água: 280% no primeiro inimigo do caminho e silêncio de 2s (interrompe a conjuração).",
                "silence", null, 0, 1.6f, 0, .6f));
            // A self skill with no damage. Its only effect is the shield15 Buff, a shield of 0.15
            // of life for 4s.
            O("coral", 3, 'b', S("Escudo de Bolha", "self", LakeX, 0, 0, 0, "fx_shield",
                "Uma bolha em volta de você absorve dano: escudo de 15% da vida por 4s.",
                null, "shield15", 0, 0, 0, .5f));

            O("staff", 1, 'b', S("Raio de Fogo", "volley", 3.2f, 0, LakeX, 2f, "fx_explosion",
                "Canaliza por 1,2s (pode andar): 4 rajadas de fogo de 75% (2 m) na direção em que você olha.",
                null, null, 0, 1.6f, 0, .5f, fieldDur: 1.2f, interval: RollStart, fieldFrac: .75f));
            O("staff", 1, 'c', S("Centelha Explosiva", "bolt", 4f, 1.8f, 35f, 3f, "fx_explosion",
                "Projétil que explode no primeiro inimigo do caminho: 180% em 3 m, sem queimadura.",
                null, null, 0, 1.6f, 0, .5f));
            // fieldDur and interval are both 1.8, matching the text's single meteor falling after
            // 1,8s. fieldFrac 4.8 is its 480%, and stun1 in debuff2 is the 1s stun.
            O("staff", 4, 'b', S("Meteoro", "field", 60f, 0, 40f, 6f, "fx_explosion_big",
                "ULTIMATE — marca uma área de 6 m no ponto mirado; depois de 1,8s cai um meteoro: 480% e atordoa por 1s.",
                null, null, 0, 0, 0, 1.2f, debuff2: "stun1", fieldDur: 1.8f, interval: 1.8f, fieldFrac: 4.8f));

            O("frost", 2, 'b', S("Nova de Gelo", "self", 14f, 1.5f, 0, 6f, "fx_nova",
                "Explosão de gelo em volta de você (6 m): 150% e prende os inimigos no lugar por 2s.",
                "frozen", null, 0, 0, 0, .5f));
            O("frost", 2, 'c', S("Campo Gélido", "field", 12f, 0, LakeX, 5f, "fx_nova",
                "Geada no ponto mirado (5 m) por 5s: 45% a cada meio segundo e lentidão de 40% em quem ficar dentro.",
                null, null, 0, 0, 0, .6f, debuff2: "chill", fieldDur: 5f, interval: .5f, fieldFrac: .45f));
            O("frost", 4, 'b', S("Nevasca", "field", 60f, 0, 35f, 8f, "fx_nova",
                "ULTIMATE — tempestade de gelo de 8 m no ponto mirado por 6s: 50% a cada meio segundo e lentidão de 50%.",
                null, null, 0, 0, 0, 1.3f, debuff2: "chill_deep", fieldDur: 6f, interval: .5f, fieldFrac: .5f));

            // drain .3 is the 30% of direct damage that the text says comes back as life.
            O("occult", 1, 'b', S("Foice Amaldiçoada", "line", 5f, 2.3f, LakeX, 0, "fx_magic_hit",
                "Foice numa linha de 30 m: 230% e decomposição (22% por segundo, 5s); 30% do dano direto volta como vida.",
                "decay", null, 0, 2.5f, 0, .6f, drain: .3f));
            O("occult", 1, 'c', S("Seta Sombria", "bolt", 3.5f, 2.7f, 40f, 0, "fx_magic_hit",
                "Projétil rápido: 270% no primeiro inimigo do caminho.",
                null, null, 0, 1.6f, 0, .5f));
            // pvCost .06 is the 6% of maximum life the text says this costs, and drain is passed
            // explicitly as 0.
            O("occult", 3, 'b', S("Pele de Sombras", "self", 18f, 0, 0, 0, "fx_shield",
                "Custa 6% da sua vida máxima: um véu de sombra absorve dano (escudo de 12% da vida por 4s).",
                null, "shield20", 0, 0, 0, .5f, pvCost: .06f, drain: 0));
            // pvCost .1 and drain .3 give the 10% life cost and the 30% return. Damage is 0, and
            // fieldFrac .42 is the 42% per half second.
            O("occult", 4, 'b', S("Poço de Almas", "field", 60f, 0, 35f, 7f, "fx_explosion_big",
                "ULTIMATE — custa 10% da sua vida máxima: um poço de 7 m fica 6s no ponto mirado, 42% a cada meio segundo, e 30% do dano volta como vida.",
                null, null, 0, 0, 0, 1.4f, fieldDur: 6f, interval: .5f, fieldFrac: .42f, pvCost: .1f, drain: .3f));

            // Healing skills pass 0 damage and put the heal in the slot after the arc and the
            // following 0: here .22 for 22% of maximum life.
            O("life", 1, 'b', S("Cura Súbita", "proj", 6f, 0, 40f, 3f, "fx_heal",
                "Clarão no ponto mirado: cura 22% da vida máxima dos aliados em 3 m (em você, 30% disso).",
                null, null, 0, 0, .22f, .9f));
            O("life", 1, 'c', S("Espinhos", "bolt", 5f, 2.4f, 40f, 0, "fx_magic_hit",
                "Espinhos num alvo só: 240% no primeiro inimigo do caminho e lentidão de 30% por 2,5s.",
                "crippled30", null, 0, 1.6f, 0, .6f));
            // cleanse: true adds the removal of negative effects, and .08 is the 8% heal.
            O("life", 2, 'b', S("Purificação da Seiva", "proj", 14f, 0, 40f, 5f, "fx_heal",
                "Remove os efeitos negativos dos aliados em 5 m do ponto mirado e cura 8% da vida máxima (em você, 30% disso).",
                null, null, 0, 0, .08f, TitanDpsShare, cleanse: true));
        }

        // Mecânica extra de cada habilidade, em linguagem simples
        public static string MechText(SkillDef k)
        {
            // A null skill gives an empty string, the same result as a skill for which no check
            // below adds anything.
            if (k == null) return "";
            string t = "";
            // Add puts the bullet separator only before the second and later parts, so Push 3 with
            // Charges 2 reads empurra 3 m • 2 cargas.
            void Add(string x) => t += (t.Length > 0 ? " • " : "") + x;
            // The sign of Push picks the wording and 0 adds nothing. A negative value prints its
            // absolute value, so -2.5 reads puxa até 2.5 m para o centro, using the current
            // culture's decimal mark. The 0.# format keeps at most one decimal.
            if (k.Push > 0) Add("empurra " + k.Push.ToString("0.#") + " m");
            if (k.Push < 0) Add("puxa até " + (-k.Push).ToString("0.#") + " m para o centro");
            // Execute and VsControl are fractions shown as whole percents, so 0.25 becomes até
            // +25% em alvo ferido.
            if (k.Execute > 0) Add("até +" + (k.Execute * 100f).ToString("0") + "% em alvo ferido");
            if (k.VsControl > 0) Add("+" + (k.VsControl * 100f).ToString("0") + "% em alvo sob controle");
            // The multiplier suffix appears only when StackMult is positive: Stacks 3 with
            // StackMult 0.1 reads 3 acúmulos (+10%), while StackMult 0 gives just 3 acúmulos.
            if (k.Stacks > 0) Add(k.Stacks + " acúmulos" + (k.StackMult > 0 ? " (+" + (k.StackMult * 100f).ToString("0") + "%)" : ""));
            // A count of 1 or less adds nothing; only counts above 1 are listed.
            if (k.Charges > 1) Add(k.Charges + " cargas");
            // ArmTime is shown only when Trap is set, so ArmTime 1.5 reads armadilha (arma em
            // 1.5s).
            if (k.Trap) Add("armadilha (arma em " + k.ArmTime.ToString("0.#") + "s)");
            // TickHeal is a fraction shown as a percent with at most one decimal, so 0.05 reads
            // cura 5% por pulso.
            if (k.TickHeal > 0) Add("cura " + (k.TickHeal * 100f).ToString("0.#") + "% por pulso");
            // Entries from MechTextE7 come after the fixed checks, in the order it yields them,
            // joined with the same separator.
            foreach (var m in MechTextE7(k)) Add(m);
            return t;
        }
    }
}
