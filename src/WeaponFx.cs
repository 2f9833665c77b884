/*
 * Plays the particle dressing for weapon skills and for plain weapon attacks: charge-ups, muzzle
 * flashes, missiles, swings, bursts on bodies and ground, area rings and sounds. Each skill id
 * maps to a Look whose E entries carry a phase (When) and a placement (At). A public entry point
 * builds a per-cast Ctx through Make, Run picks the entries for one phase, Place dispatches on At
 * to a placement helper, and most paths end in Put, which caps size, wraps held effects, tints
 * through Dress and mutes extra copies. Staggered and delayed pieces are queued on one
 * WeaponFxClock per cast, and their lambdas capture the Ctx, so they see its cached Foes and
 * Travel. Plain attacks bypass the skill table and use the family's Basic entry through Gun,
 * BasicHit, Slash, MeleeHit and RemoteBasic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tides {

    /// <summary>Charge, shot, line and hit for each skill.</summary>
    public static class WeaponFx {

        private const float SlashYaw = 180f;
        private const float SlashLead = 40f;
        /// <summary>
        /// Factor MuzzleScale applies to the local player's own muzzle effects, before the
        /// OwnMuzzleRadius cap below.
        /// </summary>
        private const float OwnMuzzle = 0.7f;
        /// <summary>
        /// Cap on the player's own muzzle in meters: MuzzleScale limits the scale to this value
        /// divided by the entry's measured radius, so an entry of radius 0.7 can grow to at most
        /// 0.5.
        /// </summary>
        private const float OwnMuzzleRadius = 0.35f;
        private const float OwnBody = 0.6f;
        /// <summary>
        /// Height threshold for the player's own view. OnGround moves a ground effect taller than
        /// this out ahead of the player, the Ring placement uses it as the distance of the muzzle
        /// copies, and Impact and HookHit put their made-up muzzle this high above the feet.
        /// </summary>
        private const float OwnTall = 1.4f;
        private const float OwnTallMax = 2f;
        private const float OwnSlashMax = 1f;
        private const float OwnSlashDist = 0.8f;
        /// <summary>
        /// Scale factor the Allies placement passes to OnBody when the ally is the local player, so
        /// the aura on their own body stays small.
        /// </summary>
        private const float OwnAlly = 0.4f;
        /// <summary>
        /// Meters ahead of the player that OnBody places an effect marked Front, when the body is
        /// the local player's own.
        /// </summary>
        private const float FrontDist = 3f;
        private const float NearDist = 4f;
        /// <summary>
        /// Alpha multiplier OnGround applies to a see-through effect (alpha below 1) when the
        /// player stands within the skill's radius plus 1.5 m, so smoke does not hide the view from
        /// inside it.
        /// </summary>
        private const float InsideFade = 0.45f;
        private const float AwayDist = 3f;
        /// <summary>
        /// Target sizes in meters for a charge-up in Prepare: the chosen value is divided by the
        /// effect's measured radius to get its scale. Tip on the player's own weapon, body seen
        /// from first person, and a tip seen on another caster.
        /// </summary>
        private const float PrepTipOwn = 0.14f;
        private const float PrepBodyOwn = 0.18f;
        private const float PrepTipOther = 0.2f;
        /// <summary>
        /// Seconds a charge-up holder lingers past the wait, passed to SkillFields.Holder and added
        /// to the holder's destroy time in Prepare.
        /// </summary>
        private const float PrepTail = 0.25f;
        /// <summary>
        /// Default missile speed in meters per second when a Look sets no Speed; flight time is
        /// distance over speed, clamped to at most ShotMaxTime.
        /// </summary>
        private const float ShotSpeed = 140f;
        private const float ShotMaxTime = 0.3f;
        /// <summary>
        /// Speed and time cap used for shots reported from the server for other players, in Shoot
        /// with late set and in RemoteBasic for bow and staff.
        /// </summary>
        private const float RemoteSpeed = 120f;
        private const float RemoteMaxTime = 0.18f;
        /// <summary>
        /// Tail in seconds a held effect's holder keeps after its hold ends, passed to
        /// SkillFields.Holder by Put.
        /// </summary>
        private const float HoldTail = 1.2f;
        /// <summary>
        /// Multiplier Rush applies to every particle system's simulation speed when a held effect
        /// is released, so a loop at speed 1 finishes at speed 6.
        /// </summary>
        private const float Hurry = 6f;
        /// <summary>
        /// Lifetime in seconds passed to SkillFields.Spawn for a one-shot effect that has no hold.
        /// </summary>
        private const float OneShotLife = 5f;
        /// <summary>
        /// Seconds the per-cast clock object lives; every delayed or staggered callback of a cast
        /// hangs on it.
        /// </summary>
        private const float ClockLife = 8f;
        /// <summary>
        /// Cap on how many bodies Foes and Allies collect, so a crowd is dressed without spawning
        /// an effect per body in a large fight.
        /// </summary>
        private const int MaxTargets = 8;
        /// <summary>
        /// Prefab name shared by the gun families' body hits in the basics table.
        /// </summary>
        private const string Blood = "BloodExplosionDirectional";

        /// <summary>
        /// Phase an entry plays in. Run is only called with Fire and Hit; Prep entries are read by
        /// PrepOf, PrepareZone and PrepareAround.
        /// </summary>
        private enum When { Prep, Fire, Hit }

        /// <summary>
        /// Where an entry is placed. Place has a case for each value except Tip, AimZone and Rain,
        /// which are only read by the Prepare methods, so such an entry does nothing when Run
        /// reaches it.
        /// </summary>
        private enum At {
            Tip, Body, AimZone, Rain,
            Weapon, Ring, Toss, Fall, Feet,
            Ahead, Slash, Spin, Dash, Trail,
            Point, Air, Scatter, Foes, FoesFeet, Allies
        }

        /// <summary>One particle in the book. Every setting on it is optional.</summary>
        private sealed class E {
            /// <summary>
            /// Phase, placement and library prefab name; set by the Prep, Fire and Hit helpers and
            /// read by Run, Find and Place.
            /// </summary>
            public When When;
            public At At;
            public string Name;
            /// <summary>Part of the radius the effect should fill.</summary>
            public float fit;
            /// <summary>Seconds left looping after release.</summary>
            public float hold;
            /// <summary>Seconds to wait before playing.</summary>
            public float delay;
            /// <summary>Extra height in meters.</summary>
            public float up;
            /// <summary>Seconds between copies.</summary>
            public float stagger;
            /// <summary>Measured height cap in meters.</summary>
            public float tall;
            /// <summary>Copies in a fan.</summary>
            public int fill;
            /// <summary>Only if the shot hit something.</summary>
            public bool onHit;
            /// <summary>Straight down instead of upright.</summary>
            public bool down;
            /// <summary>The centre is left free.</summary>
            public bool hollow;
            /// <summary>Out in front of the caster, not on their feet.</summary>
            public bool front;
            /// <summary>Played as it is.</summary>
            public bool plain;
            /// <summary>The caster's space is left empty.</summary>
            public bool clear;
            /// <summary>
            /// scale multiplies every size; max is the cap handed to SkillFields.Fit; near caps the
            /// size when the player is within a few meters; spread is the share of the radius a
            /// Scatter placement fills.
            /// </summary>
            public float scale = 1f, max = 1.5f, near = 1f, spread = 0.72f;
            /// <summary>
            /// alpha is the opacity Dress writes into the tint; thin below 1 makes Shade cut
            /// emission rates and bursts by that factor.
            /// </summary>
            public float alpha = 1f, thin = 1f;
            /// <summary>Spacing ring as a share of the radius.</summary>
            public float fillAt = 0.6f;
            /// <summary>
            /// Number of copies for Ring, Ahead, Slash, Dash, Scatter and the Rain charge-up; each
            /// placement treats a value below its minimum as that minimum.
            /// </summary>
            public int n = 1;
            /// <summary>
            /// tint is multiplied into particle colors by Shade and is filled from the family theme
            /// by the static constructor; paint is handed to Fx.Tint and, when set, keeps the theme
            /// from being applied.
            /// </summary>
            public Color? tint, paint;

            /// <summary>
            /// Sets fit, which makes Size measure the effect against the skill radius: part is the
            /// share of the radius to fill and cap the largest scale allowed.
            /// </summary>
            public E Fit(float part = 1f, float cap = 1.5f) {
                fit = part; max = cap; return this;
            }

            /// <summary>A wide cap that also holds beside the player, e.g. a nova hugging the floor.</summary>
            public E Flat(float part = 1f) {
                fit = part; max = 8f; near = 8f; return this;
            }
            /// <summary>
            /// Plain multiplier on the final size, applied after any fit.
            /// </summary>
            public E Size(float s) { scale = s; return this; }

            /// <summary>Cap when the player is standing there.</summary>
            public E Near(float cap) { near = cap; return this; }
            /// <summary>
            /// Height cap: Put shrinks the scale so the prefab's measured High times scale does not
            /// exceed these meters.
            /// </summary>
            public E Tall(float meters) { tall = meters; return this; }
            /// <summary>
            /// Seconds Put keeps the effect looping in a holder before it is rushed out.
            /// </summary>
            public E Hold(float s) { hold = s; return this; }
            /// <summary>
            /// Run queues the entry on the cast's clock for this many seconds instead of placing it
            /// at once.
            /// </summary>
            public E After(float s) { delay = s; return this; }
            /// <summary>
            /// Height added above the ground by OnGround; pointDown also turns the effect to face
            /// straight down. Fall reads up as its drop height, and PrepareAround as its spawn
            /// height.
            /// </summary>
            public E Up(float m, bool pointDown = false) {
                up = m; down = pointDown; return this;
            }
            /// <summary>
            /// Copy count and the seconds between copies; within sets spread. Calling Times without
            /// within resets spread to 0.72 even if it had been changed.
            /// </summary>
            public E Times(int count, float every = 0f, float within = 0.72f) {
                n = count; stagger = every; spread = within; return this;
            }
            /// <summary>
            /// Number of extra copies Filled places on a ring around the centre, at this share of
            /// the skill radius.
            /// </summary>
            public E Fill(int count, float at = 0.6f) {
                fill = count; fillAt = at; return this;
            }
            /// <summary>
            /// Run skips the entry when Foes finds nobody in the skill's shape.
            /// </summary>
            public E IfHit() { onHit = true; return this; }
            public E Tint(Color c) { tint = c; return this; }
            public E Paint(Color c) { paint = c; return this; }
            public E Hollow() { hollow = true; return this; }
            public E Clear() { clear = true; return this; }
            public E Front() { front = true; return this; }
            public E Plain() { plain = true; return this; }

            /// <summary>How opaque, and how much smoke is left out.</summary>
            public E Sheer(float opacity, float amount = 1f) {
                // Sets alpha, and thin, which Shade uses to scale down emission and bursts.
                alpha = opacity; thin = amount; return this;
            }
        }

        /// <summary>A skill's look. Add lines here to give a skill an animation.</summary>
        private sealed class Look {
            /// <summary>Flying prefab.</summary>
            public string Missile;
            /// <summary>
            /// Scale and tint for the flying missile; the static constructor gives MissileTint the
            /// family theme when it is unset.
            /// </summary>
            public float MissileScale = 1f;
            public Color? MissileTint;
            /// <summary>Straight line and speed. A slow one lets a throw land on time.</summary>
            public float Speed;
            /// <summary>
            /// Color of a straight line drawn from the muzzle to the end point by Pierce and Shoot;
            /// none when null. TraceWidth is its width.
            /// </summary>
            public Color? Trace;
            public float TraceWidth = 0.09f;
            /// <summary>Seconds the effect waits before landing.</summary>
            public float Delay;
            /// <summary>Models on a cone, for arrows.</summary>
            public int Fan;
            /// <summary>Tracers on a cone.</summary>
            public int Pellets;

            /// <summary>
            /// Starts empty so every loop over Fx works on a Look that lists no entries.
            /// </summary>
            public E[] Fx = Array.Empty<E>();
            /// <summary>Model the projectile is built around.</summary>
            public string Model;
            /// <summary>Trail carried behind the model.</summary>
            public string Trail;
            /// <summary>Ring color.</summary>
            public Color? Ring;
        }

        /// <summary>
        /// Builders that create a fresh entry of one phase and placement; the chain methods on E
        /// then adjust it.
        /// </summary>
        private static E Prep(At at, string name) { return new E { When = When.Prep, At = at, Name = name }; }
        private static E Fire(At at, string name) { return new E { When = When.Fire, At = at, Name = name }; }
        private static E Hit(At at, string name) { return new E { When = When.Hit, At = at, Name = name }; }

        /// <summary>The family color a skill's effects take when they carry none of their own.</summary>
        private static Color? ThemeOf(string skillId) {
            // Takes the text before the last underscore as the family, so "sword_4" gives "sword"
            // and Blue. An id without an underscore, or with one only in first place, gives the
            // empty text and therefore no theme; families not listed also get none.
            int u = skillId != null ? skillId.LastIndexOf('_') : -1;
            switch (u > 0 ? skillId.Substring(0, u) : "") {
                case "sword":
                case "hammer":
                    return Blue;
                case "axes":
                case "bow":
                case "life":
                    return Green;
                case "occult":
                    return Purple;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Multipliers used by Shade and Dress, so each channel scales the prefab's own colors
        /// rather than replacing them.
        /// </summary>
        private static readonly Color Red = new Color(0.72f, 0.09f, 0.04f);
        private static readonly Color Ember = new Color(0.62f, 0.20f, 0.05f);
        private static readonly Color Gold = new Color(0.6f, 0.33f, 0f);
        private static readonly Color Iron = new Color(0.30f, 0.29f, 0.28f);
        private static readonly Color Blue = new Color(0.03f, 0.20f, 0.70f);
        private static readonly Color Green = new Color(0.05f, 0.50f, 0.08f);
        private static readonly Color Purple = new Color(0.20f, 0.03f, 0.68f);
        private static readonly Color Teal = new Color(0.02f, 0.50f, 0.55f);
        /// <summary>
        /// Ring colors picked by RingColor, and RingFlask also by BasicHit for the flask family.
        /// </summary>
        private static readonly Color RingRed = new Color(1f, 0.32f, 0.22f);
        private static readonly Color RingGreen = new Color(0.5f, 1f, 0.55f);
        private static readonly Color RingHeal = new Color(0.62f, 1f, 0.45f);
        private static readonly Color RingGold = new Color(1f, 0.85f, 0.4f);
        private static readonly Color RingPurple = new Color(0.62f, 0.25f, 0.9f);
        private static readonly Color RingFlask = new Color(0.5f, 0.9f, 0.4f);

        private static readonly Color RingBlue = new Color(0.35f, 0.6f, 1f);
        /// <summary>
        /// Line colors for traces; TraceYellow is also the fallback line Fly draws when no missile
        /// could be built.
        /// </summary>
        private static readonly Color TraceRed = new Color(1f, 0.4f, 0.22f);
        private static readonly Color TraceYellow = new Color(1f, 0.85f, 0.45f);
        private static readonly Color TraceGreen = new Color(0.75f, 1f, 0.65f);

        /// <summary>
        /// Skill looks keyed by full skill id; LookOf also tries the id passed through
        /// WeaponAlias.Sk. Within a phase, Run plays entries in listed order, and Find and Pellets
        /// take the first match. The E objects are shared by every cast and nothing in this file
        /// changes them after the static constructor.
        /// </summary>
        private static readonly Dictionary<string, Look> skills = new Dictionary<string, Look> {
            ["pistol_1"] = new Look {
                Pellets = 9,
                Fx = new[] {
                    Fire(At.Weapon, "ShotgunMuzzleStandard"),
                    Hit(At.Foes, "ShotgunExplosionStandard").Size(1.2f)
                }
            },
            ["pistol_2"] = new Look {
                Missile = "BulletRed", MissileScale = 3f, MissileTint = Red, Trace = TraceRed,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereRed").Tint(Red),
                    Hit(At.Point, "RocketExplosionStandard").Fit().Fill(4, 0.6f).Tint(Red),
                    Hit(At.Point, "FX_Smoke_Black_Small_01").Tall(3f).Hold(2.5f).Sheer(0.6f)
                }
            },
            ["pistol_3"] = new Look {
                Delay = 0.45f,
                Fx = new[] {
                    Fire(At.Toss, "FX_Grenade_Smoke_Toss_01").Size(2f),
                    Hit(At.Point, "SmokeGrenadeExplosion").Size(0.6f).Sheer(0.6f),
                    Hit(At.Point, "FX_Grenade_Smoke_01").Size(0.85f).Tall(2.5f).Fill(4, 0.5f).Hold(4f).Sheer(0.3f, 0.3f)
                }
            },
            ["pistol_4"] = new Look {
                Pellets = 20,
                Fx = new[] {
                    Prep(At.Body, "SwirlAuraRed"),
                    Fire(At.Feet, "BarrageNovaShell").Size(0.35f).Tint(Red),
                    Fire(At.Ring, "PistolMuzzleStandard").Times(8).Size(0.8f),
                    Hit(At.Foes, "MinigunExplosionStandard").Size(1.2f).Tint(Red)
                }
            },
            ["rifle_1"] = new Look {
                Missile = "SniperBulletYellow", MissileScale = 4f, Speed = 220f,
                Trace = TraceYellow, TraceWidth = 0.12f,
                Fx = new[] {
                    Fire(At.Weapon, "SniperMuzzleStandard"),
                    Hit(At.Foes, "SniperExplosionStandard")
                }
            },
            ["rifle_2"] = new Look {
                Missile = "BulletYellow", MissileScale = 3f, Speed = 220f, Trace = TraceYellow,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereYellow"),
                    Hit(At.Point, "FlashGrenadeExplosion").Fit(1f, 4f).Near(4f)
                }
            },
            ["rifle_3"] = new Look {
                Fx = new[] { Fire(At.Body, "BuffYellow") }
            },
            ["rifle_4"] = new Look {
                Delay = 0.4f,
                Fx = new[] {
                    Prep(At.AimZone, "GlowZoneRed"),
                    Fire(At.Weapon, "FX_CannonShot_01").Size(0.12f),
                    Fire(At.Fall, "FX_ArtilleryShell_01").Up(14f).Size(4f),
                    Hit(At.Point, "FX_ArtilleryStrike_01").Size(0.45f).Hold(1f).Sheer(0.6f),
                    Hit(At.Point, "SurfaceExplosionDirtStone").Fit().Fill(6, 0.6f),
                    Hit(At.Scatter, "FX_Smoke_Black_Large_01").Size(0.22f).Times(3, 0f, 0.4f).Hold(3f).Sheer(0.6f)
                }
            },
            ["bomb_1"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "MoltenExplosion").Fit().Fill(5, 0.6f).Tint(Ember),
                    Hit(At.Point, "SurfaceExplosionWood").Fill(3, 0.4f),
                    Hit(At.Scatter, "FireSmallRed").Fit(0.3f, 3f).Times(5).Hold(2f)
                }
            },
            ["bomb_2"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "SmokeGrenadeExplosion").Size(0.6f).Sheer(0.6f),
                    Hit(At.Point, "FX_Grenade_Smoke_01").Size(0.85f).Tall(2.5f).Fill(4, 0.5f).Hold(4f).Sheer(0.3f, 0.3f)
                }
            },
            ["bomb_3"] = new Look {
                Pellets = 9,
                Fx = new[] {
                    Fire(At.Weapon, "ShotgunMuzzleStandard"),
                    Hit(At.Foes, "SharpExplosionRed").Tint(Red)
                }
            },
            ["bomb_4"] = new Look {
                Delay = 0.35f,
                Fx = new[] {
                    Prep(At.AimZone, "GlowZoneRed"),
                    Fire(At.Scatter, "BarrageMolten").Size(1.2f).Times(5, 0.05f, 0.45f).Up(3f),
                    Hit(At.Point, "IncendiaryGrenadeExplosion").Fit().Tint(Red),
                    Hit(At.Scatter, "IncendiaryGrenadeExplosion").Size(1.3f).Times(7, 0.05f).Tint(Red),
                    Hit(At.Scatter, "FireBigRed").Fit(0.2f, 2.2f).Times(5).Hold(3f)
                }
            },
            ["sabre_1"] = new Look {
                Fx = new[] {
                    Fire(At.Slash, "SlashWideGold").Size(1.2f),
                    Hit(At.Foes, "BloodExplosion").Size(0.7f)
                }
            },
            ["sabre_2"] = new Look {
                Fx = new[] {
                    Fire(At.Dash, "DashRed").Times(3, 0.1f),
                    Fire(At.Trail, "FX_Trail_Dust_01").Hold(0.32f),
                    Hit(At.Ahead, "SwordImpactEpicGold").Up(1.1f)
                }
            },
            ["sabre_3"] = new Look {
                Fx = new[] { Fire(At.Dash, "DashYellow").Size(0.7f).Times(2, 0.1f) }
            },
            ["sabre_4"] = new Look {
                Fx = new[] {
                    Fire(At.Spin, "SwordTornado").Fit(0.5f, 4f).Hold(0.9f).Paint(Gold),
                    Fire(At.Spin, "SlashSpinThickGold").Fit(0.8f, 6f).Hold(0.7f),
                    Hit(At.Foes, "BloodGoreExplosionSimple").Size(0.7f)
                }
            },
            ["boardaxe_1"] = new Look {
                Fx = new[] { Fire(At.Ahead, "GroundSlamRed").Size(0.5f).Times(3) }
            },
            ["boardaxe_2"] = new Look {
                Fx = new[] {
                    Hit(At.Foes, "Chained").Hold(1.2f).Paint(Iron),
                    Hit(At.FoesFeet, "ChainTargetCircle").After(0.35f).Paint(Gold)
                }
            },
            ["boardaxe_3"] = new Look {
                Fx = new[] { Fire(At.Body, "ShieldYellow").Hold(1f) }
            },
            ["boardaxe_4"] = new Look {
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereBlue"),
                    Hit(At.Feet, "GroundSlamBlue").Fit(0.5f, 4f).Near(2f),
                    Hit(At.Feet, "WaterExplosion").Fit(1f, 4f).Near(2f).Fill(5, 0.7f),
                    Hit(At.Scatter, "FX_Impact_Water_01").Size(3f).Times(8, 0.04f).Near(3f)
                }
            },
            ["flask_1"] = new Look {
                Fx = new[] { Hit(At.Point, "HealNova").Flat(0.55f) }
            },
            ["flask_2"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "MiniExploHoly").Size(1.5f).Near(1.5f),
                    Hit(At.Scatter, "MiniExploHoly").Size(1.3f).Times(8, 0.04f).Near(1.3f)
                }
            },
            ["flask_3"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "AcidExplosion").Fit().Fill(4, 0.6f),
                    Hit(At.Scatter, "FX_Poison_Green_01").Size(2f).Times(6).Hold(5f).Sheer(0.35f).Near(2f)
                }
            },
            ["flask_4"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "HealAuraField").Size(2f).Near(2f).Hold(3f),
                    Hit(At.Scatter, "HealAuraField").Size(1.5f).Times(8).Near(1.5f).Hold(3f)
                }
            },
            ["bow_1"] = new Look {
                Missile = "ArrowMissileYellow", MissileScale = 1.6f, MissileTint = Gold, Speed = 160f,
                Trace = TraceGreen, TraceWidth = 0.05f,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereGreen"),
                    Hit(At.Foes, "SharpExplosionYellow").Size(0.8f).Tint(Gold)
                }
            },
            ["bow_2"] = new Look {
                Missile = "ArrowMissileGreen", Fan = 5, Speed = 110f,
                Fx = new[] { Hit(At.Foes, "ArrowExplosionGreen") }
            },
            ["bow_3"] = new Look {
                Fx = new[] {
                    Fire(At.Dash, "DashGreen").Size(0.7f).Times(2, 0.1f),
                    Fire(At.Feet, "LeavesFalling").Size(1.5f).Up(0.9f).Hold(0.8f).Plain()
                }
            },
            ["bow_4"] = new Look {
                Delay = 0.33f,
                Fx = new[] {
                    Prep(At.AimZone, "GlowZoneGreen"),
                    Fire(At.Scatter, "BarrageArrow").Size(1.2f).Times(6, 0.04f, 0.5f).Up(5f),
                    Hit(At.Scatter, "SharpExplosionGreen").Size(1.3f).Times(8, 0.05f).Up(0.8f)
                }
            },
            ["sword_1"] = new Look {
                Fx = new[] { Fire(At.Spin, "SlashSpinThinBlue").Fit(0.8f, 6f).Hold(0.5f) }
            },
            ["sword_2"] = new Look {
                Fx = new[] { Hit(At.Foes, "ChainedNatureVines").Size(1.8f).Hold(1.2f).Plain() }
            },
            ["sword_3"] = new Look {
                Fx = new[] {
                    Fire(At.Dash, "DashBlue").Times(3, 0.12f),
                    Hit(At.Point, "GroundSlamBlue").Size(0.8f).Fill(4, 0.6f)
                }
            },
            ["sword_4"] = new Look {
                Ring = RingGold,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereYellow").Tint(Gold),
                    Fire(At.Body, "ShieldDefenseYellow").Tint(Gold),
                    Hit(At.Feet, "HolyNova").Flat(0.8f).Tint(Gold),
                    Hit(At.Feet, "HolyBigExplosion").Size(1.5f).Fill(5, 0.6f).Hollow().Tint(Gold)
                }
            },
            ["hammer_1"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "ClubSlamGold").Fit().Fill(3, 0.6f).Tint(Gold),
                    Hit(At.Point, "SpikeFieldStone").Size(0.8f).Tall(0.7f).Fill(4, 0.55f).Clear().Hold(0.4f).Plain()
                }
            },
            ["hammer_2"] = new Look {
                Fx = new[] {
                    Fire(At.Slash, "SlashWideBlue").Size(1.3f),
                    Fire(At.Ahead, "SlashSpinThickBlue").Size(0.7f).Up(1f).Hold(0.4f),
                    Hit(At.FoesFeet, "SurfaceImpactStone").Plain()
                }
            },
            ["hammer_3"] = new Look {
                Fx = new[] {
                    Fire(At.Dash, "DashYellow").Times(3, 0.12f).Tint(Gold),
                    Hit(At.Point, "GroundSlamYellow").Size(0.8f).Fill(4, 0.6f).Tint(Gold)
                }
            },
            ["hammer_4"] = new Look {
                Ring = RingGold,
                Fx = new[] {
                    Prep(At.Rain, "FallingPebbles").Size(1.5f).Times(6).Up(6f).Plain(),
                    Hit(At.Feet, "FX_GroundCrack_Blast_01").Size(0.5f).Tall(1f).Plain(),
                    Hit(At.Feet, "SpikeWaveStoneBig").Size(0.6f).Fill(6, 0.55f).Hollow().Hold(0.7f).Plain(),
                    Hit(At.Scatter, "Rockslide").Size(1.5f).Times(6, 0.06f).Up(8f).Hollow().Plain(),
                    Hit(At.Feet, "FX_Dust_Big_01").Tall(1f).Hold(1.5f).Sheer(0.4f).Plain()
                }
            },
            ["axes_1"] = new Look {
                Fx = new[] {
                    Fire(At.Slash, "SlashWideGreen").Size(1.2f).Times(2, 0.12f),
                    Hit(At.Body, "RegenerateRed").Hold(1f).IfHit().Tint(Red)
                }
            },
            ["axes_2"] = new Look {
                Model = "w_axes_1", Trail = "SparklyTrail", Speed = 70f,
                Fx = new[] { Hit(At.Foes, "SwordImpactEpicGreen").Size(0.6f).Near(0.4f) }
            },
            ["axes_3"] = new Look {
                Fx = new[] { Fire(At.Body, "BuffRed").Size(1.4f).Front().Tint(Red) }
            },
            ["axes_4"] = new Look {
                Fx = new[] {
                    Fire(At.Spin, "SlashFrenzyGreen").Fit(0.6f, 6f).Hold(0.8f),
                    Fire(At.Spin, "SlashSpinThickGreen").Fit(0.8f, 6f).Hold(0.8f),
                    Hit(At.Foes, "BloodGoreExplosionBig").Size(0.7f).Plain()
                }
            },
            ["occult_1"] = new Look {
                Missile = "SkullMissilePurple",
                Fx = new[] {
                    Prep(At.Tip, "ChargeSpherePurple"),
                    Hit(At.Air, "SkullExplosionPurple").Fit(),
                    Hit(At.Scatter, "SkullExplosionPurple").Times(3, 0.04f),
                    Hit(At.Body, "ChainedShadow").Hold(1f).IfHit()
                }
            },
            ["occult_2"] = new Look {
                Fx = new[] {
                    Fire(At.Body, "BloodCurse").Plain(),
                    Hit(At.Point, "BloodBoneExplosionBig").Fit().Fill(4, 0.6f).Plain()
                }
            },
            ["occult_3"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "ShadowNova").Flat(0.8f),
                    Hit(At.Point, "FX_Ritual_Circle_01").Flat(1f).Hold(4.5f).Plain(),
                    Hit(At.Point, "FX_Ritual_Circle_01").Flat(0.97f).Hold(4.5f).After(0.05f).Plain()
                }
            },
            ["occult_4"] = new Look {
                Fx = new[] {
                    Prep(At.Body, "ChannelPurple"),
                    Hit(At.Scatter, "GhostStream").Tall(2.2f).Times(5).Hold(1.5f),
                    Hit(At.Point, "BoneWaveSimple").Flat(0.8f).Plain(),
                    Hit(At.Point, "DeathSuperEvil").Size(0.8f).Fill(5, 0.6f).Hollow(),
                    Hit(At.FoesFeet, "BonePrison").Hold(1.2f).Plain()
                }
            },
            ["life_1"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "LifeNova").Flat(0.8f),
                    Hit(At.Scatter, "HealLoop").Tall(1.2f).Times(4).Hold(3f)
                }
            },
            ["life_2"] = new Look {
                Fx = new[] {
                    Prep(At.AimZone, "GlowZoneGreen"),
                    Hit(At.Point, "NatureExplosionGreen").Fit(),
                    Hit(At.Scatter, "EntangleVine").Size(1.6f).Times(7, 0.04f).Hold(1.5f)
                }
            },
            ["life_3"] = new Look {
                Fx = new[] {
                    Hit(At.Point, "MiniExploNature").Size(1.5f).Near(1.5f),
                    Hit(At.Scatter, "MiniExploNature").Size(1.3f).Times(8, 0.04f),
                    Hit(At.Allies, "ElementalAuraThorns").Hold(1.5f)
                }
            },
            ["life_4"] = new Look {
                Fx = new[] {
                    Prep(At.Body, "ChannelGreen"),
                    Hit(At.Point, "BeamupCylinderGreen").Size(1.5f).Tall(1.6f).Fill(5, 0.6f).Clear(),
                    Hit(At.Point, "HealNova").Flat(0.55f),
                    Hit(At.Allies, "RegenerateGreen").Hold(1.5f),
                    Hit(At.Scatter, "FairiesGreen").Size(1.2f).Times(5).Hold(3f)
                }
            },
            ["dualpistol_1"] = new Look {
                Missile = "BulletRed", MissileScale = 3f, MissileTint = Red, Speed = 200f, Trace = TraceRed,
                Fx = new[] {
                    Fire(At.Weapon, "PistolMuzzleStandard").Times(2, 0.12f),
                    Hit(At.Foes, "SharpExplosionRed").Size(0.8f).Tint(Red)
                }
            },
            ["dualpistol_2"] = new Look {
                Missile = "BulletYellow", MissileScale = 3f, Speed = 200f, Trace = TraceYellow,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereRed").Tint(Red),
                    Hit(At.Point, "SurfaceExplosionDirtStone").Fit().Fill(3, 0.6f),
                    Hit(At.Foes, "BloodDrip").Hold(1.5f).Plain()
                }
            },
            ["dualpistol_3"] = new Look {
                Fx = new[] {
                    Fire(At.Dash, "DashRed").Size(0.7f).Times(2, 0.1f),
                    Fire(At.Trail, "FX_Trail_Dust_01").Hold(0.3f)
                }
            },
            ["dualpistol_4"] = new Look {
                Pellets = 14,
                Fx = new[] {
                    Prep(At.Body, "SwirlAuraRed"),
                    Fire(At.Weapon, "ShotgunMuzzleStandard").Times(3, 0.15f),
                    Hit(At.Foes, "MinigunExplosionStandard").Size(1.2f).Tint(Red),
                    Hit(At.Foes, "BloodExplosion").Size(0.6f)
                }
            },
            ["rapier_1"] = new Look {
                Fx = new[] {
                    Fire(At.Slash, "SlashSmallGold").Size(0.8f),
                    Hit(At.Foes, "SwordImpactEpicGold").Size(0.6f)
                }
            },
            ["rapier_2"] = new Look {
                Fx = new[] {
                    Fire(At.Dash, "DashBlue").Times(3, 0.08f),
                    Fire(At.Trail, "SparklyTrail").Hold(0.3f),
                    Hit(At.Ahead, "SwordImpactBlue").Up(1.1f)
                }
            },
            ["rapier_3"] = new Look {
                Fx = new[] { Fire(At.Body, "ShieldDefenseYellow").Size(0.8f).Hold(1f).Tint(Gold) }
            },
            ["rapier_4"] = new Look {
                Fx = new[] {
                    Fire(At.Slash, "SlashSmallGold").Size(1.1f).Times(6, 0.08f),
                    Hit(At.Foes, "SwordImpactEpicGold").Size(0.6f).Times(3, 0.12f),
                    Hit(At.Foes, "BloodGoreExplosionSimple").Size(0.6f)
                }
            },
            ["blunderbuss_1"] = new Look {
                Pellets = 11,
                Fx = new[] {
                    Fire(At.Weapon, "ShotgunMuzzleStandard").Size(1.3f),
                    Hit(At.Foes, "ShotgunExplosionStandard").Size(1.3f)
                }
            },
            ["blunderbuss_2"] = new Look {
                Fx = new[] {
                    Fire(At.Weapon, "ShotgunMuzzleStandard").Size(1.6f),
                    Fire(At.Ahead, "GroundSlamYellow").Size(0.6f),
                    Hit(At.Foes, "StarExplosionGold").Size(0.7f)
                }
            },
            ["blunderbuss_3"] = new Look {
                Fx = new[] { Fire(At.Body, "ShieldDefenseRed").Hold(1f) }
            },
            ["blunderbuss_4"] = new Look {
                Pellets = 12,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereRed").Tint(Red),
                    Fire(At.Weapon, "FX_CannonShot_01").Size(0.15f),
                    Hit(At.Foes, "RocketExplosionStandard").Size(1.2f).Tint(Red),
                    Hit(At.Foes, "FX_Smoke_Black_Small_01").Hold(2f).Sheer(0.6f)
                }
            },
            ["spear_1"] = new Look {
                Fx = new[] {
                    Fire(At.Slash, "SlashSmallBlue").Size(1.3f),
                    Hit(At.Foes, "SwordImpactBlue").Size(0.6f),
                    Hit(At.Foes, "BloodDrip").Hold(1.2f).Plain()
                }
            },
            ["spear_2"] = new Look {
                Fx = new[] {
                    Hit(At.Foes, "Chained").Hold(1.2f).Paint(Iron),
                    Hit(At.Foes, "FX_Impact_Water_01").Size(1.5f),
                    Hit(At.FoesFeet, "ChainTargetCircle").After(0.35f).Paint(Blue)
                }
            },
            ["spear_3"] = new Look {
                Fx = new[] {
                    Fire(At.Spin, "SlashSpinThinBlue").Fit(0.8f, 6f).Hold(0.5f),
                    Hit(At.Foes, "SwordImpactBlue").Size(0.6f)
                }
            },
            ["spear_4"] = new Look {
                Delay = 0.35f,
                Fx = new[] {
                    Prep(At.AimZone, "GlowZoneBlue"),
                    Fire(At.Scatter, "BarrageArrow").Size(1.4f).Times(7, 0.04f, 0.5f).Up(6f).Paint(Iron),
                    Hit(At.Scatter, "FX_Impact_Water_01").Size(2.5f).Times(8, 0.05f),
                    Hit(At.FoesFeet, "ChainTargetCircle").Hold(2.5f).Paint(Iron)
                }
            },
            ["coral_1"] = new Look {
                Missile = "IceMissile", MissileScale = 1.6f, MissileTint = Teal, Speed = 60f,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereBlue").Tint(Teal),
                    Hit(At.Foes, "WaterExplosion").Size(0.8f),
                    Hit(At.Foes, "FX_Impact_Water_01").Size(2f)
                }
            },
            ["coral_2"] = new Look {
                Missile = "IceMissileBig", MissileTint = Teal,
                Fx = new[] {
                    Prep(At.Tip, "ChargeSphereBlue").Tint(Teal),
                    Hit(At.Point, "WaterExplosion").Fit().Fill(4, 0.6f),
                    Hit(At.Point, "FX_Ritual_Circle_01").Flat(0.8f).Hold(2f).Tint(Teal),
                    Hit(At.Foes, "CurseDebuff").Hold(1.5f).Plain()
                }
            },
            ["coral_3"] = new Look {
                Fx = new[] {
                    Prep(At.AimZone, "GlowZoneBlue"),
                    Hit(At.Point, "BubblesSurfaceWater").Fit().Hold(2.5f).Plain(),
                    Hit(At.FoesFeet, "IcePrison").Hold(2.5f).Tint(Teal)
                }
            },
            ["coral_4"] = new Look {
                Delay = 0.4f,
                Fx = new[] {
                    Prep(At.Body, "ChannelBlue"),
                    Prep(At.AimZone, "GlowZoneBlue"),
                    Hit(At.Point, "WaterExplosion").Fit().Fill(6, 0.6f),
                    Hit(At.Scatter, "FX_Impact_Water_01").Size(3f).Times(10, 0.04f),
                    Hit(At.Point, "GroundSlamBlue").Fit(0.5f, 4f)
                }
            },
        };

        /// <summary>
        /// What a weapon family's plain attack looks like: muzzle, missile,
        /// swing, trail and the burst where it lands.
        /// </summary>
        private sealed class Basic {
            /// <summary>
            /// Muzzle is played by Gun and Muzzle; Smoke, when set, is spawned at the muzzle by
            /// Gun.
            /// </summary>
            public string Muzzle;
            public string Smoke;
            /// <summary>The player's own shot is a flash, nothing more.</summary>
            public string OwnFlash;
            /// <summary>
            /// Missile prefab and its scale for Carrier when a shot has no missile of its own; a
            /// skill shot uses 1.5 times this scale.
            /// </summary>
            public float MissileScale = 1f;
            public string Missile;
            /// <summary>
            /// Swing prefab and its scale factor for Slash, on top of the reach computed from the
            /// family's range.
            /// </summary>
            public string Slash;
            public float SlashScale = 1f;
            /// <summary>
            /// Trail prefab BladeTrail hangs on the held weapon, recolored with TrailTint by
            /// TrailStyle.
            /// </summary>
            public string Trail;
            public Color TrailTint = Color.white;
            /// <summary>
            /// Burst played by BasicHit and MeleeHit, and by Gun on a body hit; HitScale multiplies
            /// its size.
            /// </summary>
            public string Hit;
            public float HitScale = 1f;
            /// <summary>
            /// Bursts Surface chooses from when a gunshot meets a wall or the ground.
            /// </summary>
            public string Stone, Wood, Dirt;
            /// <summary>
            /// Distance passed to Cut to push the swing out along the facing.
            /// </summary>
            public float Ahead;
            /// <summary>
            /// Copies BasicHit places on a ring at 60% of the family radius; only played when the
            /// radius is above zero.
            /// </summary>
            public int Fill;
            /// <summary>
            /// Largest scale BasicHit lets SkillFields.Fit reach; at 2 or less the burst is also
            /// kept small near the player.
            /// </summary>
            public float Cap = 1.5f;
            /// <summary>
            /// Low puts MeleeHit's burst at the target's feet instead of its centre; Ring makes
            /// BasicHit draw an area ring.
            /// </summary>
            public bool Low, Ring;
            /// <summary>
            /// Tint, when set, is what BasicHit multiplies in, and Theme is then ignored there;
            /// Theme also tints the plain missile in Carrier and every Themed result.
            /// </summary>
            public Color? Tint;
            public Color? Theme;
        }
        /// <summary>
        /// Plain attack looks keyed by family id; BasicOf also tries the id passed through
        /// WeaponAlias.Fam.
        /// </summary>
        private static readonly Dictionary<string, Basic> basics = new Dictionary<string, Basic> {
            ["pistol"] = new Basic {
                Muzzle = "PistolMuzzleStandard",
                Hit = Blood, Stone = "SurfaceImpactStone",
                Wood = "SurfaceImpactWood", Dirt = "SurfaceImpactDirt"
            },
            ["rifle"] = new Basic {
                Muzzle = "RifleMuzzleStandard", OwnFlash = "PistolMuzzleStandard",
                Hit = Blood, Stone = "SurfaceImpactStone",
                Wood = "SurfaceImpactWood", Dirt = "SurfaceImpactDirt"
            },
            ["bomb"] = new Basic { Hit = "GrenadeExplosionRed", Cap = 4f, Tint = Red },
            ["flask"] = new Basic { Hit = "SlimeExplosion", Fill = 4, Ring = true },
            ["sabre"] = new Basic {
                Slash = "SlashSmallGold", Trail = "SwordTrailStandard",
                TrailTint = Gold, Hit = "SwordImpactGold"
            },
            ["boardaxe"] = new Basic {
                Slash = "SlashWideGold", Ahead = 0.6f, Hit = "SwordImpactGold"
            },
            ["bow"] = new Basic {
                Missile = "ArrowMissileGreen", Hit = "ArrowExplosionGreen", Theme = Green
            },
            ["sword"] = new Basic {
                Slash = "SlashSmallBlue", Trail = "SwordTrailMagicBlue",
                TrailTint = Blue, Hit = "SwordImpactBlue", HitScale = 0.6f, Theme = Blue
            },
            ["hammer"] = new Basic {
                Slash = "SlashWideBlue", SlashScale = 0.6f, Ahead = 0.6f,
                Hit = "ClubSlamBlue", HitScale = 0.6f, Low = true, Theme = Blue
            },
            ["axes"] = new Basic {
                Slash = "SlashSmallGreen", Hit = "SwordImpactGreen", Theme = Green
            },
            ["occult"] = new Basic {
                Missile = "ShadowPurpleMissile", Hit = "ShadowPurpleExplosion", Cap = 1.6f, Theme = Purple
            },
            ["life"] = new Basic {
                Missile = "NatureMissileGreen", Hit = "NatureExplosionGreen", Cap = 1.6f, Theme = Green
            },
            ["staff"] = new Basic {
                Muzzle = "FireballMuzzleRed", Missile = "FireballRed",
                Hit = "FireballExplosionRed", Cap = 2f
            },
            ["frost"] = new Basic { Missile = "IceMissile", Hit = "IceExplosion", Cap = 2f },
            ["dualpistol"] = new Basic {
                Muzzle = "PistolMuzzleStandard", Hit = Blood,
                Stone = "SurfaceImpactStone", Wood = "SurfaceImpactWood", Dirt = "SurfaceImpactDirt",
                Tint = Red
            },
            ["rapier"] = new Basic {
                Slash = "SlashSmallGold", SlashScale = 0.7f,
                Trail = "SwordTrailMagicBlue", TrailTint = Blue, Hit = "SwordImpactBlue", HitScale = 0.6f
            },
            ["blunderbuss"] = new Basic {
                Muzzle = "ShotgunMuzzleStandard", OwnFlash = "PistolMuzzleStandard",
                Hit = Blood, HitScale = 1.3f,
                Stone = "SurfaceImpactStone", Wood = "SurfaceImpactWood", Dirt = "SurfaceImpactDirt"
            },
            ["spear"] = new Basic {
                Slash = "SlashSmallBlue", SlashScale = 0.9f, Ahead = 0.8f,
                Hit = "SwordImpactBlue", HitScale = 0.6f, Theme = Blue
            },
            ["coral"] = new Basic {
                Missile = "IceMissile", Hit = "WaterExplosion", HitScale = 0.5f, Cap = 1.6f, Theme = Teal
            },
        };

        /// <summary>Whether an entry already carries sound.</summary>
        private static readonly Dictionary<string, bool> loud = new Dictionary<string, bool>();
        /// <summary>
        /// Materials built once by ChainMaterial, one for iron and one for vines.
        /// </summary>
        private static Material chainIron, chainVine;

        /// <summary>The charge-up a family falls back on when its skill has none.</summary>
        private static readonly Dictionary<string, E> plainPrep = new Dictionary<string, E>();

        /// <summary>
        /// Gives each skill of a themed family its theme color: the missile tint and each entry
        /// that is not plain and has neither tint nor paint. For "sword_1" the SlashSpinThinBlue
        /// entry gets Blue, while "sword_4"'s charge sphere keeps its Gold.
        /// </summary>
        static WeaponFx() {
            foreach (KeyValuePair<string, Look> kv in skills) {
                Color? theme = ThemeOf(kv.Key);
                if (!theme.HasValue) continue;
                Look lk = kv.Value;
                if (!lk.MissileTint.HasValue) lk.MissileTint = theme;
                foreach (E e in lk.Fx) {
                    if (!e.plain && !e.tint.HasValue && !e.paint.HasValue) e.tint = theme;
                }
            }
        }

        /// <summary>
        /// Returns the cached material when it still exists; the Unity bool test also treats a
        /// destroyed material as absent and rebuilds it.
        /// </summary>
        public static Material ChainMaterial(bool vines) {
            Material cached = vines ? chainVine : chainIron;
            if (cached) return cached;

            // A small texture with repeat wrap and point filtering, so the links keep hard edges
            // when the line tiles it.
            Texture2D tex = new Texture2D(8, 2, TextureFormat.RGBA32, false) {
                name = "Elos", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Point
            };
            for (int y = 0; y < 2; y++) {
                for (int x = 0; x < 8; x++) {
                    // Five texels of link, three of gap.
                    tex.SetPixel(x, y, x < 5 ? Color.white : new Color(1, 1, 1, 0));
                }
            }
            tex.Apply();

            // The material's main texture is repeated three times across each unit, which with
            // LineTextureMode.Tile gives the chain its link spacing.
            Material m = new Material(Mats.Transparent(vines
                ? new Color(0.3f, 0.62f, 0.25f, 1f) : new Color(0.34f, 0.32f, 0.31f, 1f))) {
                name = vines ? "Corrente de vinhas" : "Corrente",
                mainTexture = tex, mainTextureScale = new Vector2(3f, 1f)
            };
            // Stored in the cache field matching the kind, so the next call for that kind returns
            // it.
            if (vines) chainVine = m; else chainIron = m;
            return m;
        }

        /// <summary>A chain drawn between two points for a given number of seconds.</summary>
        private static void ChainLine(Vector3 a, Vector3 b, bool vines, float life) {
            // Builds a two-point line between a and b with the chain material, tiled along its
            // length and casting no shadows.
            GameObject line = new GameObject("Corrente") { layer = 12 };
            LineRenderer lr = line.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startWidth = lr.endWidth = 0.1f;
            lr.sharedMaterial = ChainMaterial(vines);
            lr.textureMode = LineTextureMode.Tile;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The whole object is destroyed after life seconds.
            UnityEngine.Object.Destroy(line, life);
        }

        /// <summary>
        /// Says whether a prefab carries its own sound, by looking for an FxSound child with a
        /// prefabSound set, including inactive children; the answer is cached per name. Null names
        /// give false without caching.
        /// </summary>
        private static bool Loud(string name) {
            if (name == null) return false;
            if (loud.TryGetValue(name, out bool cached)) return cached;
            GameObject go = FxLib.Prefab(name);
            bool has = false;
            if (go) foreach (FxSound f in go.GetComponentsInChildren<FxSound>(true)) {
                if (f.prefabSound) { has = true; break; }
            }
            loud[name] = has;
            return has;
        }

        /// <summary>Sound for an effect that has no sound to play of its own. Never doubles one that has.</summary>
        private static void Snd(string key, Vector3 pos, float volume, GameObject fx) {
            // When the played effect already has a sound, SkillFields.HasSound stops a second one
            // from the named key.
            if (SkillFields.HasSound(fx)) return;
            SkillFields.Sound(key, pos, volume);
        }

        /// <summary>Empties an effect's own sounds, which stack into one loud clip.</summary>
        private static void Mute(GameObject go) {
            // Clears prefabSound on every FxSound in the object, so copies after the first stay
            // silent.
            if (!go) return;
            foreach (FxSound f in go.GetComponentsInChildren<FxSound>(true)) f.prefabSound = null;
        }

        /// <summary>
        /// True when any particle system in the object, active or not, is set to loop; Put uses it
        /// to give such effects an end.
        /// </summary>
        private static bool Loops(GameObject go) {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
                if (ps.main.loop) return true;
            }
            return false;
        }

        /// <summary>Faster simulation, so a released loop finishes quickly.</summary>
        private static void Rush(GameObject root) {
            // Speeds every particle system so a released loop empties fast instead of lingering
            // its full particle life.
            if (!root) return;
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule m = ps.main;
                m.simulationSpeed *= Hurry;
            }
        }

        /// <summary>
        /// Multiplies a constant color or both colors of a two-color range by m; gradient modes are
        /// returned as they were.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Mul(
            ParticleSystem.MinMaxGradient g, Color m) {
            switch (g.mode) {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(g.color * m);
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(g.colorMin * m, g.colorMax * m);
                default: return g;
            }
        }

        /// <summary>
        /// Multiplies each particle system's start color by mul and each light's color by its RGB,
        /// leaving the light's alpha alone.
        /// </summary>
        private static void Shade(GameObject go, Color mul, float thin = 1f) {
            if (!go) return;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule m = ps.main;
                m.startColor = Mul(m.startColor, mul);
                // Thinning cuts emission, for smoke laid over an effect that already
                // flies its own.
                if (thin < 0.999f) {
                    // Rate over time is scaled, and each burst becomes a constant count of its max
                    // times thin, never below one. A burst of 10 at thin 0.3 becomes 3; a burst of
                    // 2 becomes 1.
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.rateOverTimeMultiplier *= thin;
                    int nb = em.burstCount;
                    if (nb > 0) {
                        ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[nb];
                        em.GetBursts(bursts);
                        for (int k = 0; k < nb; k++) {
                            ParticleSystem.Burst b = bursts[k];
                            b.count = new ParticleSystem.MinMaxCurve(Mathf.Max(1f, b.count.constantMax * thin));
                            bursts[k] = b;
                        }
                        em.SetBursts(bursts);
                    }
                }
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                l.color = new Color(l.color.r * mul.r, l.color.g * mul.g, l.color.b * mul.b, l.color.a);
        }

        /// <summary>A skill's own color and how opaque it reads.</summary>
        private static void Dress(GameObject go, E e, float alpha) {
            // Paint goes through Fx.Tint first; Shade then applies tint and alpha only when one of
            // them changes something.
            if (!go) return;
            if (e.paint.HasValue) Fx.Tint(go, e.paint.Value);
            // No tint, full opacity and no thinning means Shade would leave the colors as they
            // are, so it is skipped.
            if (!e.tint.HasValue && alpha >= 0.999f && e.thin >= 0.999f) return;
            // Without a tint, white keeps the colors and only the alpha takes effect.
            Color c = e.tint ?? Color.white;
            c.a = alpha;
            Shade(go, c, e.thin);
        }

        /// <summary>
        /// Retints a trail prefab that bakes its own color: keeps the shape
        /// and takes the given color, fading along the trail.
        /// </summary>
        public static void TrailStyle(GameObject go, Color c) {
            // Every particle gets the given color at alpha 0.55, and every trail module that is on
            // gets a white-to-clear fade and a width that tapers to zero.
            if (!go) return;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule m = ps.main;
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(c.r, c.g, c.b, 0.55f));

                ParticleSystem.TrailModule tr = ps.trails;
                if (!tr.enabled) continue;

                ParticleSystem.MinMaxCurve w = tr.widthOverTrail;
                // The trail's starting width is read from its constant or its curve multiplier;
                // zero or less is treated as 1, then the new width is 60% of it.
                float width = w.mode == ParticleSystemCurveMode.Constant
                    ? w.constant : w.curveMultiplier;
                if (width <= 0f) width = 1f;
                // With inheritParticleColor the trail takes the new particle color and the fade
                // gradient only varies its opacity along the trail.
                tr.inheritParticleColor = true;
                tr.colorOverTrail = new ParticleSystem.MinMaxGradient(fade);
                tr.widthOverTrail = new ParticleSystem.MinMaxCurve(
                    width * 0.6f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            }
        }

        /// <summary>
        /// Null when the skill or its id is null or when neither the id nor its WeaponAlias.Sk form
        /// is in the table; the &amp;&amp; binds tighter than ||, so the alias is only tried after
        /// the direct lookup fails.
        /// </summary>
        private static Look LookOf(SkillDef sk) {
            if (sk == null || sk.Id == null || !skills.TryGetValue(sk.Id, out Look lk)
                && !skills.TryGetValue(WeaponAlias.Sk(sk.Id), out lk))
                return null;
            return lk;
        }

        /// <summary>
        /// Same lookup order as LookOf: the id itself, then its WeaponAlias.Fam form.
        /// </summary>
        private static Basic BasicOf(string famId) {
            if (famId == null || !basics.TryGetValue(famId, out Basic b) && !basics.TryGetValue(WeaponAlias.Fam(famId), out b))
                return null;
            return b;
        }

        /// <summary>
        /// Family data from GameData.Weapons, or null for a null or unknown id.
        /// </summary>
        private static WeaponFamily FamilyOf(string famId) {
            return famId != null && GameData.Weapons.TryGetValue(famId, out WeaponFamily fam) ? fam : null;
        }

        /// <summary>
        /// The family comes from the skill id's text before its last underscore, as in ThemeOf.
        /// </summary>
        private static WeaponFamily FamilyOf(SkillDef sk) {
            if (sk == null || sk.Id == null) return null;
            int u = sk.Id.LastIndexOf('_');
            return u > 0 ? FamilyOf(sk.Id.Substring(0, u)) : null;
        }

        /// <summary>
        /// First entry of the phase and placement, in listed order, or null.
        /// </summary>
        private static E Find(Look lk, When when, At at) {
            foreach (E e in lk.Fx) if (e.When == when && e.At == at) return e;
            return null;
        }

        /// <summary>
        /// True when any entry of the phase has a prefab FxLib can find; Launch and Impact refuse
        /// to play otherwise.
        /// </summary>
        private static bool Ready(Look lk, When when) {
            foreach (E e in lk.Fx) {
                if (e.When == when && FxLib.Prefab(e.Name)) return true;
            }
            return false;
        }

        /// <summary>True when an animation has anything it can actually play.</summary>
        private static bool Usable(Look lk) {
            // A missile prefab, a model Art reports, or any entry with a prefab is enough for
            // Skill, Shoot and Remote to go ahead.
            if (FxLib.Prefab(lk.Missile) || lk.Model != null && Art.Has(lk.Model)) return true;
            foreach (E e in lk.Fx) if (FxLib.Prefab(e.Name)) return true;
            return false;
        }

        // ---- placing ------------------------------------------------------

        private sealed class Ctx {
            /// <summary>
            /// Per-cast state built by Make. Foes and Clock are filled lazily and shared by all
            /// later placements of the cast; Travel is set by Fan and Pierce before Land runs, so
            /// foe bursts can wait for their shot.
            /// </summary>
            public SkillDef Sk;
            public Look Look;
            public WeaponFamily Fam;
            public Transform Caster;
            /// <summary>
            /// Own marks the local player's cast; it shrinks and moves effects so they do not fill
            /// the player's view.
            /// </summary>
            public bool Own;
            public int Faction;
            public Vector3 Feet;
            /// <summary>Flat, along the caster's facing.</summary>
            public Vector3 Flat;
            public Vector3 Muzzle;
            public Vector3 Point;
            /// <summary>The aimed direction.</summary>
            public Vector3 Aim;
            public float Radius;
            /// <summary>
            /// Seconds a shot takes to cross the skill's full range; zero means foe bursts play at
            /// once.
            /// </summary>
            public float Travel;
            public List<Target> Foes;
            public WeaponFxClock Clock;
        }

        /// <summary>
        /// A body an effect lands on. Feet is its position when gathered; Me marks the local
        /// player, whose effects are kept small and at the feet.
        /// </summary>
        private struct Target {
            public Transform T;
            public Vector3 Feet;
            public float Height;
            public bool Me;
        }

        /// <summary>
        /// True beyond 75 m of the player by SkillFields.FarFromPlayer; such effects are not
        /// spawned.
        /// </summary>
        private static bool Far(Vector3 p) {
            return SkillFields.FarFromPlayer(p, 75f);
        }

        /// <summary>
        /// Families whose arch is pistol or rifle; they get gun muzzles and gun sounds.
        /// </summary>
        private static bool Gunner(WeaponFamily fam) {
            return fam != null && (fam.Arch == "pistol" || fam.Arch == "rifle");
        }

        /// <summary>The effect's size this time, however it came about.</summary>
        private static float Size(E e, float radius) {
            // With fit set and a radius, SkillFields.Fit sizes the effect to radius times fit
            // within 0.3 and max; scale is then applied. For fit 0.8 on a 5 m radius the effect is
            // fitted to 4 m.
            return (e.fit > 0f && radius > 0f
                ? SkillFields.Fit(e.Name, radius * e.fit, 0.3f, e.max) : 1f) * e.scale;
        }

        // The reach a sweep is drawn at, whatever the data says: a long pole
        // would otherwise draw its blow far past what the eye follows. The combat
        // still hits what it always did; only the drawing is clamped.
        private static float Reach(float range) {
            // 40% of the range, clamped to 0.8..2.2: range 3 gives 1.2, range 1 gives 0.8 and
            // range 10 gives 2.2.
            return Mathf.Clamp(range * 0.4f, 0.8f, 2.2f);
        }

        /// <summary>A gap's length across the ground, up or down ignored.</summary>
        private static float FlatDist(Vector3 a, Vector3 b) {
            // Horizontal distance between two points.
            a -= b;
            a.y = 0f;
            return a.magnitude;
        }

        /// <summary>True when an effect would land on the player's own body.</summary>
        private static bool NearPlayer(Vector3 p, float dist) {
            // False when there is no player, so effects are then placed without the near-player
            // limits.
            PlayerController p1 = Game.I ? Game.I.Player : null;
            return p1 && FlatDist(p1.transform.position, p) < dist;
        }

        /// <summary>
        /// Switches off any child named "Smoke", so a flash can be played without
        /// its smoke. Anything without such a child is returned untouched.
        /// </summary>
        private static GameObject Smokeless(GameObject go) {
            // Looks at every child transform, inactive ones too, but not the root itself; the name
            // match ignores case.
            if (go) foreach (Transform c in go.GetComponentsInChildren<Transform>(true)) {
                if (c != go.transform && c.name.Equals("Smoke", StringComparison.OrdinalIgnoreCase))
                    c.gameObject.SetActive(false);
            }
            return go;
        }

        /// <summary>The player's own muzzle is kept small; an enemy's is left as it is.</summary>
        private static float MuzzleScale(string name, float scale, bool own) {
            // Another caster's muzzle keeps its scale. The player's own is multiplied by OwnMuzzle
            // and then capped by OwnMuzzleRadius over the measured radius: scale 1 and radius 0.7
            // give min(0.7, 0.5) = 0.5.
            if (!own) return scale;
            FxLibrary.Entry entry = FxLib.Entry(name);
            scale *= OwnMuzzle;
            return entry != null && entry.Radius > 0.05f
                ? Mathf.Min(scale, OwnMuzzleRadius / entry.Radius) : scale;
        }

        private static Ctx Make(SkillDef sk, Look lk, Transform caster, bool own, Vector3 feet,
            Vector3 flat, Vector3 point, Vector3 muzzle, Vector3 aim) {
            // Flat is the horizontal facing; when it is too short to normalize, the caster's
            // forward is used, and world forward if that is vertical too or there is no caster.
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) {
                flat.Normalize();
            } else {
                flat = caster ? caster.forward : Vector3.forward;
                flat.y = 0f;
                flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
            }
            Ctx c = new Ctx {
                Sk = sk, Look = lk, Fam = FamilyOf(sk), Caster = caster, Own = own,
                Feet = feet, Flat = flat, Point = point, Muzzle = muzzle
            };
            // A zero aim falls back to the flat facing.
            c.Aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : flat;
            // The skill's radius, or for a cone with no radius its range, so a 6 m cone counts as
            // a 6 m area for sizing.
            c.Radius = sk.Radius > 0f ? sk.Radius : sk.Kind == "cone" ? sk.Range : 0f;
            // Another caster's faction comes from its EntityView; the player's own cast, or a
            // caster without a view, takes Net.I's own faction, and zero without either.
            EntityView view = caster && !own ? caster.GetComponent<EntityView>() : null;
            c.Faction = view ? view.Faction : Net.I ? Net.I.Self.Faction : 0;
            return c;
        }

        /// <summary>A short-lived timer the skill's delayed effects hang on.</summary>
        private static WeaponFxClock Clock(Ctx c) {
            // One clock per cast, placed at the skill point and destroyed after ClockLife seconds,
            // which ends any callbacks still waiting on it.
            if (c.Clock) return c.Clock;
            GameObject holder = new GameObject("Efeitos " + c.Sk.Id) { layer = 12 };
            holder.transform.position = c.Point;
            UnityEngine.Object.Destroy(holder, ClockLife);
            return c.Clock = holder.AddComponent<WeaponFxClock>();
        }

        // ---- where things stand -------------------------------------------

        /// <summary>
        /// Whether a point lies in the skill's shape, with some padding so that
        /// a body at the edge still counts.
        /// </summary>
        private static bool Inside(Ctx c, Vector3 p, float pad) {
            // All distances are flat; height is ignored.
            SkillDef sk = c.Sk;
            Vector3 off = p - c.Feet;
            off.y = 0f;
            float dx = off.magnitude;

            // A cone counts a body within range plus pad; a full circle, or anything closer than
            // 1.2 m, is inside. Otherwise the angle test has 0.08 of slack: a 90° cone accepts a
            // dot product of 0.707 - 0.08 = 0.627 or more.
            if (sk.Kind == "cone") {
                if (dx > sk.Range + pad) return false;
                if (sk.Angle >= 359f || dx < 1.2f) return true;
                return Vector3.Dot(off / dx, c.Flat)
                    >= Mathf.Cos(sk.Angle * 0.5f * Mathf.Deg2Rad) - 0.08f;
            }
            // A line, or a leap with a width, is a strip along the facing; for a leap the strip
            // runs from the feet to the landing point, and a leap of under 0.1 m matches nobody.
            if (sk.Kind == "line" || (sk.Kind == "leap" && sk.Width > 0f)) {
                Vector3 fwd = c.Flat;
                float len = sk.Range, s;
                if (sk.Kind == "leap") {
                    Vector3 ahead = c.Point - c.Feet;
                    ahead.y = 0f;
                    len = ahead.magnitude;
                    if (len < 0.1f) return false;
                    fwd = ahead / len;
                }
                s = Vector3.Dot(off, fwd);
                // Allows half a meter behind the caster and one meter past the end.
                if (s < -0.5f || s > len + 1f) return false;
                // The 2D cross product is the sideways distance from the strip's centre line,
                // compared with half the width plus pad.
                return Mathf.Abs(off.x * fwd.z - off.z * fwd.x) <= sk.Width * 0.5f + pad;
            }
            // Every other kind is a circle of the radius around the skill point.
            return FlatDist(p, c.Point) <= c.Radius + pad;
        }

        /// <summary>
        /// The foes inside the skill's shape. Mobs always, and in pvp zones
        /// every player of another faction.
        /// </summary>
        private static List<Target> Foes(Ctx c) {
            // Computed once per cast and reused, so Run's IfHit check and the Foes placements see
            // the same list.
            if (c.Foes != null) return c.Foes;
            List<Target> list = c.Foes = new List<Target>();
            Game g = Game.I;
            if (!g || !g.Entities) return list;

            bool pvp = g.Zone && g.Zone.Def != null && g.Zone.Def.Pvp;
            foreach (EntityView v in g.Entities.Views.Values) {
                if (list.Count >= MaxTargets) break;          // enough to dress a crowd, not a raid.
                // Entities with State 4 are skipped, and so is the caster's own view.
                if (!v || v.State == 4
                    || v.transform == c.Caster) continue;

                bool mob = v.Type == 1;
                // Type 1 always counts; type 0 counts only in a pvp zone and only when its faction
                // differs from the caster's.
                if (!mob && !(v.Type == 0 && pvp && v.Faction != c.Faction)) continue;

                // Type 1 bodies get 0.8 m of padding, players 0.4 m.
                if (!Inside(c, v.transform.position, mob ? 0.8f : 0.4f)) continue;
                list.Add(new Target { T = v.transform, Feet = v.transform.position, Height = v.Height });
            }
            // The local player is not an `EntityView`, but a pvp-zone strike on them
            // ought to look the same as one on a rival.
            PlayerController p1 = g.Player;
            SelfState self = Net.I ? Net.I.Self : null;
            // The local player is added only for another caster's cast, in a pvp zone, when alive,
            // of another faction, inside the shape and while the cap is not reached.
            if (!c.Own && pvp && p1 && self != null && !self.Dead
                && self.Faction != c.Faction && list.Count < MaxTargets
                && Inside(c, p1.transform.position, 0.4f)) {
                list.Add(new Target {
                    T = p1.transform, Feet = p1.transform.position, Height = 1.8f, Me = true
                });
            }
            return list;
        }

        /// <summary>The players on the caster's side within the skill's radius.</summary>
        private static List<Target> Allies(Ctx c) {
            // Not cached; each call builds a new list.
            List<Target> list = new List<Target>();
            Game g = Game.I;
            if (!g || !g.Entities) return list;

            // Allies within the radius plus half a meter of the skill point, measured flat.
            float reach = c.Radius + 0.5f;
            foreach (EntityView v in g.Entities.Views.Values) {
                if (list.Count >= MaxTargets) break;  // enough to dress a crowd, not a raid.
                // Only type 0 views of the caster's faction with State other than 4; the caster's
                // own view is not excluded.
                if (!v || v.Type != 0 || v.State == 4) continue;
                if (v.Faction != c.Faction) continue;
                if (FlatDist(v.transform.position, c.Point) > reach) continue;
                list.Add(new Target { T = v.transform, Feet = v.transform.position, Height = v.Height });
            }
            PlayerController p1 = g.Player;
            SelfState self = Net.I ? Net.I.Self : null;
            // The local player is added when alive, of the same faction and in reach, including
            // when they cast the skill.
            if (p1 && self != null && !self.Dead && self.Faction == c.Faction
                && FlatDist(p1.transform.position, c.Point) <= reach) {
                list.Add(new Target {
                    T = p1.transform, Feet = p1.transform.position, Height = 1.8f, Me = true
                });
            }
            return list;
        }

        /// <summary>Who an id names right now: the local player or an entity.</summary>
        private static bool Resolve(int id, out Target t) {
            // Zero and a missing game give false. The local player's id maps to the player
            // controller at a fixed 1.8 m height; other ids go through Entities.Get.
            t = default;
            Game g = Game.I;
            if (id == 0 || !g) return false;
            if (Net.I && id == Net.I.MyId) {
                if (!g.Player) return false;
                t = new Target {
                    T = g.Player.transform, Feet = g.Player.transform.position,
                    Height = 1.8f, Me = true
                };
                return true;
            }
            EntityView v = g.Entities ? g.Entities.Get(id) : null;
            if (!v) return false;
            t = new Target { T = v.transform, Feet = v.transform.position, Height = v.Height };
            return true;
        }

        /// <summary>
        /// Plays each entry of the phase whose prefab exists; an IfHit entry asks Foes, which also
        /// fills the cast's cache.
        /// </summary>
        private static void Run(Ctx c, When when) {
            foreach (E e in c.Look.Fx) {
                if (e.When != when || !FxLib.Prefab(e.Name)) continue;
                if (e.onHit && Foes(c).Count == 0) continue;

                if (e.delay > 0f) {
                    E later = e;
                    // A delayed entry is placed by the clock later, still with the same Ctx.
                    Clock(c).In(e.delay, () => Place(c, later));
                } else {
                    Place(c, e);
                }
            }
        }

        /// <summary>
        /// Places one entry according to its At. Placements follow the caster's live position where
        /// there is one, and fall back to the cast's feet.
        /// </summary>
        private static void Place(Ctx c, E e) {
            Vector3 up = Vector3.up;
            Vector3 at = c.Caster ? c.Caster.position : c.Feet;
            Quaternion look = Quaternion.LookRotation(c.Flat);

            switch (e.At) {
                // At the muzzle, facing the aim, at MuzzleScale size, with smoke children switched
                // off.
                case At.Weapon:
                    Smokeless(Put(e, c.Muzzle, Quaternion.LookRotation(c.Aim),
                        MuzzleScale(e.Name, e.scale, c.Own), false));
                    return;
                // At least three copies around the caster at chest height, starting from a random
                // angle; copies from the third on are muted. The player's own ring sits wider, at
                // OwnTall, than another's at 0.9 m.
                case At.Ring: {
                    // Encircles the caster rather than leaving them under it.
                    int n = Mathf.Max(3, e.n);
                    Vector3 origin = at + up * (c.Own ? 1.1f : 1.3f);
                    float reach = c.Own ? OwnTall : 0.9f;
                    float turn = UnityEngine.Random.value * 360f;
                    for (int i = 0; i < n; i++) {
                        Vector3 dir = Quaternion.Euler(0f, turn + i * 360f / n, 0f) * Vector3.forward;
                        Smokeless(Put(e, origin + dir * reach, Quaternion.LookRotation(dir),
                            MuzzleScale(e.Name, e.scale, c.Own), false,
                            null, i >= 2));
                    }
                    return;
                }
                // Toss and Fall fly a prefab to the skill point over the Look's delay.
                case At.Toss:
                    Toss(c, e);
                    return;
                case At.Fall:
                    Fall(c, e);
                    return;
                case At.Body:
                    OnBody(e, c.Caster, at, c.Own, false);
                    return;
                case At.Feet:
                    // At the cast's feet, with any fill ring around them, facing the flat
                    // direction.
                    Filled(c, e, c.Feet, look);
                    return;
                // A leap's landing is centred on the landing point, anything else on the feet. One
                // copy sits at 45% of the radius within 1.2..3 m; several sit at the larger of 2 m
                // and 62% of the radius, fanned across 32% of a cone's angle or ±30° otherwise.
                // Radius 4 with three copies gives 2.48 m; a 90° cone gives yaws -28.8, 0 and
                // 28.8.
                case At.Ahead: {
                    // Kept out in front of the caster, so the burst reads as what
                    // they hit rather than their own body.
                    Vector3 base0 = (c.Sk.Kind == "leap" && e.When == When.Hit) ? c.Point : c.Feet;

                    int n = Mathf.Max(1, e.n);
                    Vector3 dir;
                    float lead = n > 1 ? Mathf.Max(2f, c.Radius * 0.62f) : Mathf.Clamp(c.Radius * 0.45f, 1.2f, 3f);
                    float turn = c.Sk.Kind == "cone" && c.Sk.Angle < 359f
                        ? c.Sk.Angle * 0.32f : 30f;
                    for (int i = 0; i < n; i++) {
                        dir = Quaternion.Euler(0f, n > 1
                            ? Mathf.Lerp(-turn, turn, i / (float)(n - 1)) : 0f, 0f) * c.Flat;
                        OnGround(c, e, base0 + dir * lead, Quaternion.LookRotation(dir),
                            i >= 2, 1f, false);
                    }
                    return;
                }
                // Each blade rolls 28° the other way from the last and is sized by Reach of the
                // range; the first plays at once and later ones wait stagger times their index.
                case At.Slash: {
                    // Alternating blades, one after another.
                    int n = Mathf.Max(1, e.n);
                    for (int i = 0; i < n; i++) {
                        int k = i;
                        float roll = k % 2 == 0 ? 28f : -28f;
                        float scale = e.scale * Reach(c.Sk.Range);
                        if (k == 0 || e.stagger <= 0f)
                            Dress(Cut(e.Name, c.Caster, c.Own, c.Feet, c.Flat, roll, scale, 0f), e, e.alpha);
                        else Clock(c).In(k * e.stagger, () =>
                            Dress(Cut(e.Name, c.Caster, c.Own, c.Feet, c.Flat, roll, scale, 0f), e, e.alpha));
                    }
                    return;
                }
                // Follows the caster through the held wrapper, sized against the radius.
                case At.Spin:
                    // Stands off the floor and follows the caster.
                    Put(e, at + up * (c.Own ? 0.9f : 1.05f), look,
                        Size(e, c.Radius), true, c.Caster);
                    return;
                // Spacing follows the run from the feet to the skill point; a run under 0.1 m uses
                // the facing and the skill's range. Size is run/9 clamped to 0.6..1.2, so a 9 m
                // run keeps scale 1 and an 18 m run gets 1.2.
                case At.Dash: {
                    // A few copies along the run, a little above the floor.
                    Quaternion plot;
                    Vector3 step = c.Point - c.Feet;
                    step.y = 0f;
                    float run = step.magnitude;
                    if (run < 0.1f) { step = c.Flat; run = c.Sk.Range; }
                    plot = Quaternion.LookRotation(step);

                    Vector3 along = step.normalized * run;
                    float scale = e.scale * Mathf.Clamp(run / 9f, 0.6f, 1.2f);
                    int n = Mathf.Max(1, e.n);

                    // The player's own leap with a radius spreads copies evenly between start and
                    // landing at (i+1)/(n+1): three copies sit at a quarter, half and three
                    // quarters of the run.
                    if (c.Own && c.Sk.Kind == "leap" && c.Sk.Radius > 0f) {
                        // Spread between where the leap starts and where it lands.
                        for (int i = 0; i < n; i++) {
                            Vector3 ahead = c.Feet + along * ((i + 1f) / (n + 1f)) + up * 0.6f;
                            bool quiet = i > 0;
                            if (i == 0 || e.stagger <= 0f)
                                Put(e, ahead, plot, scale, true, null, quiet);
                            else
                                Clock(c).In(i * e.stagger, () =>
                                    Put(e, ahead, plot, scale, true, null, quiet));
                        }
                        return;
                    }
                    // Otherwise copies start at the feet at k/n of the run, and staggered copies
                    // appear at the caster's position at that moment, so they trail the running
                    // body.
                    for (int k = 0; k < n; k++) {
                        Vector3 ahead = c.Feet + along * ((float)k / n) + up * 0.6f;
                        if (k == 0 || e.stagger <= 0f) Put(e, ahead, plot, scale);
                        else Clock(c).In(k * e.stagger, () =>
                            Put(e, (c.Caster ? c.Caster.position + up * 0.6f : ahead),
                                plot, scale, true, null, true));
                    }
                    return;
                }
                // A trail effect launched from the start of the run to the landing spot; its
                // flight takes the hold time, or 0.3 s without one.
                case At.Trail: {
                    // Drawn along the ground from where the run started to where it lands.
                    Vector3 from = SkillFields.Ground(c.Feet, 1.5f) + up * 0.15f;
                    Vector3 reach = SkillFields.Ground(c.Point, 1.5f) + up * 0.15f;
                    if (Far(from)) return;
                    GameObject line = SkillFields.Spawn(e.Name, from, Quaternion.identity,
                        e.scale, 0f, true);
                    if (!line) return;
                    Dress(line, e, e.alpha);
                    SkillBoltFx.Launch(line, from, reach, e.hold > 0f ? e.hold : 0.3f);
                    return;
                }
                // At the skill point with any fill ring, unrotated.
                case At.Point:
                    Filled(c, e, c.Point, Quaternion.identity);
                    return;
                // At SkillFields.Chest of the point, fitted to the radius; within 4 m of the
                // player the size is capped by near.
                case At.Air:
                    Vector3 chest = SkillFields.Chest(c.Point);
                    float scale2 = Size(e, c.Radius);
                    if (NearPlayer(chest, 4f)) scale2 = Mathf.Min(scale2, e.near);
                    Put(e, chest, Quaternion.identity, scale2);
                    return;
                // Copies spread by the golden angle from a random start over the larger of 1 m and
                // the radius, times spread. Plain copies sit at sqrt((i+0.5)/n) of that span for
                // an even disc; hollow ones from 45% to 100% of it. Copies from the third on are
                // muted.
                case At.Scatter: {
                    int n = Mathf.Max(1, e.n);
                    float span = Mathf.Max(1f, c.Radius) * e.spread;
                    float turn = UnityEngine.Random.value * Mathf.PI * 2f;
                    for (int i = 0; i < n; i++) {
                        float a = turn + i * 2.399963f;   // golden angle, even spread.
                        float r = e.hollow ? span * Mathf.Lerp(0.45f, 1f, (i + 0.5f) / n)
                            : span * Mathf.Sqrt((i + 0.5f) / n);
                        bool mute = i >= 2;
                        Vector3 at2 = c.Point + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);

                        if (e.stagger > 0f && i > 0) Clock(c).In(i * e.stagger,
                            () => OnGround(c, e, at2, Quaternion.identity, mute, 1f, true));
                        else OnGround(c, e, at2, Quaternion.identity, mute, 1f, true);
                    }
                    return;
                }
                // Each foe's burst waits for the shot in proportion to how far along the facing it
                // stands. With Travel 0.3 s and range 6, a foe 3 m ahead waits 0.15 s; one behind
                // the caster plays at once. Bursts from the third foe on are muted.
                case At.Foes:
                case At.FoesFeet: {
                    List<Target> foes = Foes(c);
                    for (int i = 0; i < foes.Count; i++) {
                        Target t = foes[i];
                        bool mute = i >= 2;
                        // A thrown effect waits until its shot arrives.
                        float travel = c.Travel > 0f
                            ? c.Travel * Mathf.Clamp01(Vector3.Dot(t.Feet - c.Feet, c.Flat)
                            / Mathf.Max(1f, c.Sk.Range))
                            : 0f;
                        if (travel > 0.02f) Clock(c).In(travel, () => OnFoe(e, t, mute));
                        else OnFoe(e, t, mute);
                    }
                    return;
                }
                // On each ally's body, with the local player's copy scaled by OwnAlly; copies from
                // the third on are muted.
                case At.Allies:
                    List<Target> kin = Allies(c);
                    for (int i = 0; i < kin.Count; i++)
                        OnBody(e, kin[i].T, kin[i].Feet, kin[i].Me, i >= 2, OwnAlly);
                    return;
            }
        }

        /// <summary>Plays one copy and returns it.</summary>
        private static GameObject Put(E e, Vector3 pos, Quaternion rot, float scale,
            bool prefabRot = true, Transform follow = null, bool mute = false, float alpha = 1f) {
            // Never born far away from the player.
            if (Far(pos)) return null;

            // Capped first, against the prefab's measured height.
            if (e.tall > 0f) {
                // The height cap is applied before the hold wrapper: a prefab 4 m high at scale 1
                // with Tall(2) ends at scale 0.5.
                FxLibrary.Entry probe = FxLib.Entry(e.Name);
                if (probe != null && probe.High * scale > e.tall) scale = e.tall / probe.High;
            }

            GameObject fx;
            // A held effect is spawned inside a SkillFields.Holder wrapper that carries its length
            // and tail; if the spawn fails the wrapper is destroyed and nothing is returned.
            if (e.hold > 0f) {
                // A wrapper carries the length; on release its particles are rushed out.
                GameObject root = SkillFields.Holder(e.Name, pos, e.hold, HoldTail, out SkillFxTimer life);
                fx = SkillFields.Spawn(e.Name, pos, rot, scale, 0f, prefabRot, root.transform);
                if (!fx) { UnityEngine.Object.Destroy(root); return null; }
                // Following keeps the offset it was spawned at from the followed body.
                if (follow) {
                    life.Follow = follow;
                    life.Following = true;
                    life.Offset = pos - follow.position;
                }
                // When the hold ends the particles are rushed so the loop clears within the tail.
                life.OnEnd = _ => Rush(root);
                Dress(fx, e, e.alpha * alpha);
                // A looping effect is passed to SkillFields.Warm so it starts already running.
                if (Loops(fx)) SkillFields.Warm(fx, 0.35f);
            } else {
                // A one-shot gets OneShotLife seconds.
                fx = SkillFields.Spawn(e.Name, pos, rot, scale, OneShotLife, prefabRot);
                if (!fx) return null;
                Dress(fx, e, e.alpha * alpha);
                // A looping prefab played once still needs an end.
                if (Loops(fx)) {
                    // A looping prefab spawned as a one-shot gets a timer with a 1.5 s life and a
                    // 5 s tail.
                    SkillFxTimer life = fx.AddComponent<SkillFxTimer>();
                    life.Life = 1.5f;
                    life.Tail = 5f;
                }
            }
            // Muting happens after dressing and works on the returned object, held or not.
            if (mute) Mute(fx);
            return fx;
        }

        // ---- placements ---------------------------------------------------

        private static void Filled(Ctx c, E e, Vector3 center, Quaternion rot) {
            // A hollow entry leaves the centre out; a clear entry passes away, so the centre copy
            // is not played within 3 m of the player.
            if (!e.hollow) OnGround(c, e, center, rot, false, 1f, e.clear);

            // Ring copies need both a fill count and a radius above zero.
            if (e.fill <= 0 || c.Radius <= 0f) return;
            float turn = UnityEngine.Random.value * Mathf.PI * 2f;
            // Copies sit evenly round a circle at fillAt of the radius from a random start: radius
            // 5 at 0.6 puts four copies 3 m out, 90° apart.
            float span = c.Radius * e.fillAt;
            for (int i = 0; i < e.fill; i++) {
                float a = turn + i * Mathf.PI * 2f / e.fill;
                // When a centre copy played, every ring copy is muted; a hollow ring lets its
                // first two copies sound.
                bool mute = !e.hollow || i >= 2;
                Vector3 at = center + new Vector3(Mathf.Cos(a) * span, 0f, Mathf.Sin(a) * span);
                // Copies follow each other by 0.04 s after 0.03 s, play at 85% size and are not
                // placed within 3 m of the player.
                Clock(c).In(0.03f + i * 0.04f,
                    () => OnGround(c, e, at, rot, mute, 0.85f, true));
            }
        }

        /// <summary>Flat effects face the direction laid down; upright ones keep theirs.</summary>
        private static void OnGround(Ctx c, E e, Vector3 at, Quaternion rot, bool mute,
            float shrink = 1f, bool away = false) {
            // With away set, a spot within 3 m of the player is left empty.
            if (away && NearPlayer(at, 3f)) return;
            FxLibrary.Entry probe = FxLib.Entry(e.Name);
            float scale = Size(e, c.Radius) * shrink;
            // Dropped through SkillFields.Ground and lifted 5 cm plus the entry's extra height.
            Vector3 p = SkillFields.Ground(at, 3f) + Vector3.up * (0.05f + e.up);

            // A tall effect on the player's own spot is moved out ahead of them
            // and shrunk, so it does not fill their view.
            if (e.up <= 0f) {
                // For the player's own cast, an effect taller than OwnTall within 2 m of them is
                // moved ahead by 40% of the radius, kept to 1.5..3.5 m, and its scale capped at 2.
                if (c.Own && probe != null && probe.High * scale > OwnTall && NearPlayer(p, 2f)) {
                    p = SkillFields.Ground(p + c.Flat * Mathf.Clamp(c.Radius * 0.4f, 1.5f, 3.5f), 3f)
                        + Vector3.up * 0.05f;
                    scale = Mathf.Min(scale, 2f);
                }
                // Within 4 m of the player the scale is capped by near; neither rule applies to an
                // entry raised with Up.
                if (NearPlayer(p, 4f)) scale = Mathf.Min(scale, e.near);
            }
            // A Down entry is turned to face straight down. A see-through entry gets InsideFade
            // when the player stands within the skill's radius plus 1.5 m of its point.
            Put(e, p, e.down ? Quaternion.Euler(90f, 0f, 0f) : rot, scale, true, null, mute,
                e.alpha < 0.999f && NearPlayer(c.Point, c.Radius + 1.5f) ? InsideFade : 1f);
        }

        /// <summary>Puts an effect on a body, whatever its size.</summary>
        private static void OnBody(E e, Transform who, Vector3 feet, bool me, bool mute,
            float own = 0.6f) {
            // Ahead of the player rather than on them, where it would fill the view.
            if (me && e.front) {
                // The player's facing made flat, with world forward as fallback; the effect goes
                // FrontDist ahead on the ground.
                Vector3 forward = who ? who.forward : Vector3.forward;
                forward.y = 0f;
                forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
                Put(e, SkillFields.Ground(feet + forward * FrontDist, 3f) + Vector3.up * 0.05f,
                    Quaternion.identity, e.scale, true, null, mute);
                return;
            }
            FxLibrary.Entry probe = FxLib.Entry(e.Name);
            // The local player's effect always sits at the feet; another body's sits there too
            // when the entry's measured Low is above -0.25, and otherwise at chest height 1.1 m.
            bool low = me || (probe != null && probe.Low > -0.25f);
            // The effect follows the body; on the local player it is scaled by own.
            Put(e, feet + Vector3.up * (low ? 0.05f : 1.1f), Quaternion.identity,
                e.scale * (me ? own : 1f), true, who, mute);
        }

        private static void OnFoe(E e, Target t, bool mute) {
            // The foe's live position when it still exists, else where it stood when gathered.
            Vector3 at = t.T ? t.T.position : t.Feet;
            bool onFeet = e.At == At.FoesFeet || t.Me;
            // The local player's copy is 0.6 size; a feet placement keeps its scale; a body
            // placement grows with height, clamped to 1..2.2, so a 3.6 m foe gets twice the size.
            float scale = e.scale * (t.Me ? 0.6f : onFeet ? 1f
                : Mathf.Clamp(t.Height / 1.8f, 1f, 2.2f));

            // Beside the player the size is capped, unless the effect is a held one.
            if (NearPlayer(at, 4f))
                scale = Mathf.Min(scale, Mathf.Max(e.near, e.hold > 0f ? scale : 0f));
            // Near the player the size is capped by near, but a held entry keeps its scale because
            // the larger of near and scale is used as the cap. Feet placements sit 5 cm up, body
            // ones at 55% of the height.
            Put(e, at + Vector3.up * (onFeet ? 0.05f : t.Height * 0.55f), Quaternion.identity,
                scale, true, t.T, mute);
        }

        // ---- cut: a swing in the air --------------------------------------

        /// <summary>The effect recolored in the family's theme, if it has one.</summary>
        private static GameObject Themed(GameObject go, Basic b) {
            // Multiplies the family theme into the object when the family has one; returns the
            // same object either way.
            if (go && b != null && b.Theme.HasValue) Shade(go, b.Theme.Value);
            return go;
        }

        private static GameObject Cut(string name, Transform caster, bool own, Vector3 feet, Vector3 flat,
            float roll, float scale, float ahead) {
            // Only the player's own swing is drawn from the camera.
            Transform cam = own && Game.I && Game.I.Player && Game.I.Player.Cam
                ? Game.I.Player.Cam.transform : null;
            bool fromCam = cam;

            Vector3 at;
            Quaternion rot;
            if (fromCam) {
                // In front of the camera and a little below it.
                at = cam.position + cam.forward * (0.8f + ahead * 0.5f)
                    + Vector3.down * 0.3f;
                // From the camera the swing takes the camera's rotation and is never larger than
                // scale 1.
                rot = cam.rotation;
                scale = Mathf.Min(scale, 1f);
            } else {
                // Chest height, pushed out along the facing by `ahead`.
                if (caster) feet = caster.position;
                // Otherwise at 1.15 m above the caster's live position, pushed out 0.3 m plus
                // ahead along the facing.
                at = feet + Vector3.up * 1.15f + flat * (0.3f + ahead);
                rot = Quaternion.LookRotation(flat);
            }

            if (Far(at)) return null;
            // The roll turns the blade about its forward axis before the fixed 140° yaw; the swing
            // lives 2 seconds.
            GameObject go = SkillFields.Spawn(name, at,
                rot * Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(0f, 140f, 0f),
                scale, 2f, true);

            return go;
        }

        /// <summary>
        /// A projectile prefab is authored to fly on its own, straight ahead.
        /// Gravity, a lifetime long enough for the gap and a set speed let
        /// it be thrown instead.
        /// </summary>
        private static void Lob(GameObject go, float speed, float life,
            float gravity, float simSpeed, float size) {
            // Only the root's own particle system is kept; every other system in the prefab is
            // switched off.
            ParticleSystem main = go.GetComponent<ParticleSystem>();
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
                if (ps != main) { ps.gameObject.SetActive(false); continue; }

                ParticleSystem.MainModule m = ps.main;
                // The kept system flies at the given speed and life with the given gravity, and
                // simSpeed fits that flight into the wanted time.
                m.startSpeed = speed;
                m.startLifetime = life;
                m.gravityModifier = gravity;
                m.simulationSpeed = simSpeed;
                m.startSizeMultiplier *= size;

                // Sub-emitters and collision are turned off so nothing spawns or bounces in
                // flight; lights are turned off too.
                ParticleSystem.SubEmittersModule sub = ps.subEmitters;
                sub.enabled = false;
                ParticleSystem.CollisionModule col = ps.collision;
                col.enabled = false;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        /// <summary>
        /// Throws at 35° so the ballistic range formula uses sin 70°. For 10 m with g 9.81 the
        /// speed is about 10.2 m/s and the flight about 1.2 s; with a 0.45 s delay the simulation
        /// runs about 2.66 times fast to land on time. Throws under 1 m or from far away are
        /// skipped.
        /// </summary>
        private static void Toss(Ctx c, E e) {
            float flight = Mathf.Max(0.1f, c.Look.Delay);
            Vector3 muzzle = c.Muzzle;
            Vector3 to = c.Point - muzzle;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist < 1f || Far(muzzle)) return;
            // Gravity's magnitude, at least 1, keeps the square root and the division finite.
            float g = Mathf.Max(1f, Mathf.Abs(Physics.gravity.y));
            float speed = Mathf.Sqrt(dist * g / Mathf.Sin(70f * Mathf.Deg2Rad));   // 70 degrees.
            float life = 2f * speed * Mathf.Sin(35f * Mathf.Deg2Rad) / g;

            // The flat direction is pitched 35° upward about the axis across the throw.
            Vector3 from = Quaternion.AngleAxis(-35f, Vector3.Cross(Vector3.up, to)) * (to / dist);
            GameObject go = SkillFields.Spawn(e.Name, muzzle,
                Quaternion.LookRotation(from), 1f, flight + 0.3f, true);

            if (!go) return;
            Lob(go, speed, life, 1f, life / flight, e.scale);
        }

        /// <summary>Comes down from above and lands on the caster's mark.</summary>
        private static void Fall(Ctx c, E e) {
            // Drops from e.up, or 12 m, straight onto the grounded point in the Look's delay: a 14
            // m drop in 0.4 s flies at 35 m/s.
            float flight = Mathf.Max(0.1f, c.Look.Delay);
            float drop = e.up > 0f ? e.up : 12f;
            Vector3 ground = SkillFields.Ground(c.Point, 3f);
            Vector3 above = ground + Vector3.up * drop;
            if (Far(ground)) return;
            GameObject go = SkillFields.Spawn(e.Name, above,
                Quaternion.Euler(90f, 0f, 0f), 1f, flight + 0.2f, true);

            if (!go) return;
            // No gravity: the prefab is already pointing straight down.
            Lob(go, drop / flight, flight, 0f, 1f, e.scale);

            // The path the shell falls along, gone as it lands.
            Fx.Tracer(above, ground, new Color(1f, 0.6f, 0.25f), 0.3f, flight + 0.05f);
        }

        // ---- a shot -------------------------------------------------------

        private static GameObject Build(string missile, float scale, string model, string trail,
            Color? tint, Vector3 pos, Vector3 dir) {
            // A zero direction faces world forward.
            Quaternion face = Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir : Vector3.forward);

            // An empty root carries the missile effect and the model together.
            bool ok = false;
            // An empty root holds the missile and the model so they fly together and can be
            // released as one.
            GameObject go = new GameObject("Projétil") { layer = 12 };
            go.transform.SetPositionAndRotation(pos, face);

            // The missile child is tinted through Shade when a tint is given.
            GameObject made = SkillFields.Spawn(missile, pos, face, scale, 0f, false, go.transform);
            if (made) {
                ok = true;
                if (tint.HasValue) Shade(made, tint.Value);
            }

            // The model has its colliders removed, is put on layer 12 like the root, is scaled
            // with the missile and spun on its X axis, and carries the trail at scale 1.5.
            GameObject m = model != null ? Art.Spawn(model, pos, face, go.transform, false) : null;
            if (m) {
                foreach (Collider col in m.GetComponentsInChildren<Collider>(true)) {
                    col.enabled = false;
                    UnityEngine.Object.Destroy(col);   // would strike the thrower.
                }
                foreach (Transform t in m.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 12;
                m.transform.localScale *= scale;
                m.AddComponent<FxSpin>().rotateVector = new Vector3(900f, 0f, 0f);

                SkillFields.Spawn(trail, pos, Quaternion.identity, 1.5f, 0f, true, go.transform);
                ok = true;
            }

            // Success needs either a missile or a model; otherwise the empty root is destroyed and
            // null returned.
            if (!ok) {
                // Nothing could be shown: leave no empty root behind.
                UnityEngine.Object.Destroy(go);
                return null;
            }
            return go;
        }

        /// <summary>The projectile a shot is built around.</summary>
        private static GameObject Carrier(Look lk, bool skill, WeaponFamily fam,
            Vector3 pos, Vector3 dir) {
            // Takes missile, model, scale and tint from the look when there is one.
            string missile = lk != null ? lk.Missile : null;
            string model = lk != null ? lk.Model : null;
            float scale = lk != null ? lk.MissileScale : 1f;
            Color? tint = lk != null ? lk.MissileTint : null;

            // Nothing of its own: the family's plain missile.
            if (missile == null && model == null) {
                // With no missile and no model, the family's plain missile is used; a skill shot
                // makes it 1.5 times larger, and the family theme fills an unset tint.
                Basic w = fam != null ? BasicOf(fam.Id) : null;
                if (w != null) {
                    missile = w.Missile;
                    scale = w.MissileScale * (skill ? 1.5f : 1f);
                    if (!tint.HasValue) tint = w.Theme;
                }
            }

            // The trail only comes from a look; a plain missile carries none.
            return Build(missile, scale, model, lk != null ? lk.Trail : null, tint, pos, dir);
        }

        private static GameObject Fly(Look lk, bool skill, WeaponFamily fam,
            Vector3 from, Vector3 to, float time, bool mute, Action<Vector3> onEnd) {
            // When both ends are far nothing is built and no line is drawn, but onEnd still runs
            // at the end point so landing effects happen.
            bool hidden = Far(from) && Far(to);
            GameObject go = hidden ? null
                : Carrier(lk, skill, fam, from, to - from);
            // If nothing could be built, a thin yellow line is drawn and onEnd runs at once, so
            // callers that land on arrival still land.
            if (!go) {
                if (!hidden) Fx.Tracer(from, to, TraceYellow, 0.06f, 0.12f);
                onEnd?.Invoke(to);
                return null;
            }
            // A muted shot is silenced before SkillBoltFx.Launch moves it, taking at least 0.03 s.
            if (mute) Mute(go);
            SkillBoltFx.Launch(go, from, to, Mathf.Max(0.03f, time), onEnd);
            return go;
        }

        /// <summary>A library missile, not tied to any skill.</summary>
        public static GameObject LibMissile(string missile, float scale, Color? tint, Vector3 pos, Vector3 dir) {
            // Builds the missile with no model or trail.
            return Build(missile, scale, null, null, tint, pos, dir);
        }

        /// <summary>
        /// Flies a library missile from one point to another, with an optional
        /// burst where it lands. False if the missile could not be built.
        /// </summary>
        public static bool FlyLib(string missile, float scale, Color? tint, Vector3 from, Vector3 to,
            float speed, string impact = null, float impactScale = 1f) {
            // Both ends far away counts as played and returns true without building anything.
            if (Far(from) && Far(to)) return true;
            GameObject go = Build(missile, scale, null, null, tint, from, to - from);
            if (!go) return false;
            // Flight time is distance over speed, with speed at least 1 and time at least 0.03 s:
            // 30 m at 60 m/s takes 0.5 s.
            float time = Mathf.Max(0.03f, Vector3.Distance(from, to) / Mathf.Max(1f, speed));
            Action<Vector3> land = null;
            if (impact != null) {
                // The burst on landing lives 3 seconds and takes the missile's tint through
                // Fx.Tint.
                land = p => {
                    GameObject burst = SkillFields.Spawn(impact, p, Quaternion.identity, impactScale, 3f, true);
                    if (burst && tint.HasValue) Fx.Tint(burst, tint.Value);
                };
            }
            SkillBoltFx.Launch(go, from, to, time, land);
            return true;
        }

        /// <summary>
        /// A projectile showing a charged throw in flight.
        /// </summary>
        public static GameObject Missile(SkillDef sk, string famId, Vector3 pos, Vector3 dir) {
            // A null skill builds the family's plain missile at normal size; a skill with a look
            // builds its own missile, enlarged if it falls back to the family one.
            Look lk = LookOf(sk);
            // A skill without a look carries nothing; no skill means the plain missile.
            if (sk != null && lk == null) return null;
            return Carrier(lk, sk != null, FamilyOf(famId), pos, dir);
        }

        /// <summary>
        /// Lets a loaded effect out of a carrier for good: its particles finish
        /// their lives in the air rather than vanishing with it, and the model
        /// is hidden. Children are walked from the last, since each one leaves.
        /// </summary>
        public static void Release(GameObject carrier) {
            // Each child is unparented in world space, stops emitting through
            // SkillFields.StopEmitting, has its mesh renderers hidden and is destroyed after 1.6
            // s; the carrier itself is left as it is.
            if (!carrier) return;
            Transform t = carrier.transform;
            for (int i = t.childCount - 1; i >= 0; i--) {
                GameObject fx = t.GetChild(i).gameObject;
                fx.transform.SetParent(null, true);

                SkillFields.StopEmitting(fx, true);
                foreach (MeshRenderer mr in fx.GetComponentsInChildren<MeshRenderer>(true))
                    mr.enabled = false;
                UnityEngine.Object.Destroy(fx, 1.6f);
            }
        }

        // ---- skill shots --------------------------------------------------

        /// <summary>Tracers over a cone, or all around for a full circle, with a few marks where they strike.</summary>
        private static void Pellets(Ctx c, int n) {
            // Every pellet is a tracer; the first Hit entry on Foes marks where some strike.
            SkillDef sk = c.Sk;
            // A skill angle of 359° or more counts as a full circle.
            bool round = sk.Angle >= 359f;
            Color flash = new Color(1f, 0.8f, 0.5f);
            E mark = null;
            int marks = 0;
            foreach (E e in c.Look.Fx) {
                if (e.When == When.Hit && e.At == At.Foes && FxLib.Prefab(e.Name)) {
                    mark = e;
                    break;
                }
            }
            // A full circle shoots from 1.3 m above the caster, each tracer starting 0.8 m out; a
            // cone shoots from the muzzle.
            Vector3 origin = round
                ? (c.Caster ? c.Caster.position : c.Feet) + Vector3.up * 1.3f
                : c.Muzzle;
            for (int i = 0; i < n; i++) {
                // A cone spreads pellets evenly across its angle: 9 pellets over 60° run from -30°
                // to 30° in 7.5° steps. One pellet flies straight ahead.
                Vector3 dir = round
                    ? Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward
                    : Quaternion.Euler(0f, Mathf.Lerp(-sk.Angle * 0.5f, sk.Angle * 0.5f,
                        n > 1 ? (float)i / (n - 1) : 0.5f), 0f) * c.Flat;
                Vector3 start = round ? origin + dir * 0.8f : origin;
                Vector3 end = origin + dir * sk.Range;
                // A tracer stops where it meets something on Game.GroundMask, ignoring triggers.
                if (Physics.Linecast(start, end, out RaycastHit hit, Game.GroundMask, QueryTriggerInteraction.Ignore)) {
                    end = hit.point;
                    // At most three marks, only on even pellets that hit, at scale no more than 1
                    // and muted.
                    if (mark != null && marks < 3 && i % 2 == 0) {
                        marks++;
                        Put(mark, end, Quaternion.identity, Mathf.Min(mark.scale, 1f), true, null, true);
                    }
                }
                Fx.Tracer(start, end, TraceYellow, round ? 0.07f : 0.06f, 0.28f);
            }
            // One flash for the whole volley; a full circle's reach grows with the range.
            Fx.Flash(round ? origin : c.Muzzle, flash, round ? sk.Range * 2.5f : 10f, round ? 0.2f : 0.15f);
        }

        /// <summary>Several missiles over a cone. Returns the first.</summary>
        private static GameObject Fan(Ctx c) {
            // Each missile of the fan flies in time proportional to its own length, against a
            // full-range time of range over speed within 0.03..ShotMaxTime: 11 m at 110 m/s gives
            // 0.1 s.
            SkillDef sk = c.Sk;
            Look lk = c.Look;
            int n = lk.Fan;
            float time = Mathf.Clamp(sk.Range / (lk.Speed > 0f ? lk.Speed : ShotSpeed), 0.03f, ShotMaxTime);
            GameObject first = null;
            for (int i = 0; i < n; i++) {
                // The fan covers 85% of the cone's angle.
                Vector3 dir = Quaternion.Euler(0f, Mathf.Lerp(-sk.Angle * 0.5f, sk.Angle * 0.5f,
                    n > 1 ? (float)i / (n - 1) : 0.5f) * 0.85f, 0f) * c.Flat;
                Vector3 end = c.Muzzle + dir * sk.Range;
                if (Physics.Linecast(c.Muzzle, end, out RaycastHit hit, Game.GroundMask, QueryTriggerInteraction.Ignore))
                    end = hit.point;
                // Missiles are cut short by walls; only the first sounds and only the first is
                // returned.
                GameObject shot = Fly(lk, true, c.Fam, c.Muzzle, end,
                    time * Vector3.Distance(c.Muzzle, end) / Mathf.Max(1f, sk.Range), i > 0, null);
                if (i == 0) first = shot;
            }
            // Travel is the full-range time, so foe bursts wait for the arrows in Place.
            c.Travel = time;
            return first;
        }

        /// <summary>One missile along the aimed line, stopped by walls.</summary>
        private static GameObject Pierce(Ctx c) {
            SkillDef sk = c.Sk;
            Look lk = c.Look;
            // The end is the aimed point at full range, or where a wall stops the line.
            Vector3 end = c.Muzzle + c.Aim * sk.Range;
            bool blocked = Physics.Linecast(c.Muzzle, end, out RaycastHit hit, Game.GroundMask,
                QueryTriggerInteraction.Ignore);
            if (blocked) end = hit.point;
            float dist = Vector3.Distance(c.Muzzle, end);
            // Flight time is distance over speed, kept to 0.03..0.36 s.
            float time = Mathf.Clamp(dist / (lk.Speed > 0f ? lk.Speed : ShotSpeed), 0.03f, 0.36f);
            // Travel is scaled back to the full range: a 10 m shot blocked on a 20 m range at 140
            // m/s flies 0.071 s, giving Travel 0.143 s.
            c.Travel = time * sk.Range / Mathf.Max(1f, dist);
            Fx.Flash(c.Muzzle, new Color(1f, 0.8f, 0.5f), 9f, 0.15f);
            // A line is drawn only when the Look has a Trace and the muzzle is near the player.
            if (lk.Trace.HasValue && !Far(c.Muzzle))
                Fx.Tracer(c.Muzzle, end, lk.Trace.Value, lk.TraceWidth, OwnMuzzleRadius);

            // A blocked shot plays the first Hit entry on Foes or Air where it meets the wall, at
            // scale no more than 1.
            Action<Vector3> onWall = null;
            if (blocked) {
                // A burst where the shot meets the wall.
                onWall = p => {
                    foreach (E e in lk.Fx) {
                        if (e.When != When.Hit) continue;
                        if (e.At == At.Foes || e.At == At.Air) {
                            Put(e, p, Quaternion.identity, Mathf.Min(e.scale, 1f));
                            return;
                        }
                    }
                };
            }
            // The missile flies to the end and plays the wall burst on arrival.
            return Fly(lk, true, c.Fam, c.Muzzle, end, time, false, onWall);
        }

        /// <summary>
        /// Picks a firing sound by skill kind and family; a shot already carrying its own sound is
        /// not doubled through Snd.
        /// </summary>
        private static void FireSound(Ctx c, GameObject shot) {
            SkillDef sk = c.Sk;
            string arch = c.Fam != null ? c.Fam.Arch : "";
            bool gun = Gunner(c.Fam) || c.Fam != null && c.Fam.Id == "bomb";
            bool magic = arch == "staff";
            bool melee = c.Fam != null && c.Fam.Melee;
            // A full circle booms for guns and bombs, sounds magic for staffs and swings
            // otherwise; a narrower cone plays rifle, magic, bow or swing. Lines use rifle, magic,
            // swing or bow. A self skill without damage or heal plays level at 0.6 without
            // checking the shot. Other kinds play nothing here.
            switch (sk.Kind) {
                case "cone":
                    Snd(sk.Angle >= 359f
                        ? (gun ? "boom" : magic ? "magic" : "swing")
                        : (gun ? "rifle" : magic ? "magic" : arch == "bow" ? "bow" : "swing"),
                        c.Feet, 1f, shot);
                    return;
                case "line":
                    Snd(gun ? "rifle" : magic ? "magic" : melee ? "swing" : "bow", c.Feet, 1f, shot);
                    return;
                case "self":
                    if (sk.Mult <= 0f && sk.Heal <= 0f) SkillFields.Sound("level", c.Feet, 0.6f);
                    return;
            }
        }

        /// <summary>Whether the skill lands on an area rather than along a line.</summary>
        private static bool Area(SkillDef sk) {
            // Ground, projectile and leap skills land on an area, and so does a self skill that
            // damages or heals.
            return sk.Kind == "ground" || sk.Kind == "proj" || sk.Kind == "leap"
                || sk.Kind == "self" && (sk.Mult > 0f || sk.Heal > 0f);
        }

        /// <summary>
        /// Plays a landing sound for area skills only.
        /// </summary>
        private static void HitSound(Ctx c) {
            SkillDef sk = c.Sk;
            if (!Area(sk)) return;
            // An area effect with its own sound needs no other.
            foreach (E e in c.Look.Fx) {
                // An area entry that is not on bodies and already has its own sound stands in for
                // the landing sound.
                if (e.When == When.Hit && e.At != At.Foes && e.At != At.FoesFeet
                    && e.At != At.Allies && e.At != At.Body && Loud(e.Name)) return;
            }
            string fam = c.Fam != null ? c.Fam.Id : "";
            // Healing skills play heal and other skills without damage play buff, both at 0.6
            // volume.
            if (sk.Heal > 0f || sk.Mult <= 0f) {
                SkillFields.Sound(sk.Heal > 0f ? "heal" : "buff", c.Point, 0.6f);
                return;
            }
            // No radius gives a swing sound; otherwise a boom chosen by family.
            if (c.Radius <= 0f) {
                SkillFields.Sound("swing", c.Point, 1f);
                return;
            }
            SkillFields.Sound(fam == "occult" ? "boom_occult" : fam == "life" ? "heal"
                : fam == "flask" ? "boom_flask" : "boom", c.Point, 1f);
        }

        /// <summary>
        /// Heal first, then skills without damage (green for life, gold otherwise), then occult and
        /// flask colors; a family of Faction 2 gets green, anything else red.
        /// </summary>
        private static Color RingColor(Ctx c) {
            SkillDef sk = c.Sk;
            string fam = c.Fam != null ? c.Fam.Id : "";
            if (sk.Heal > 0f) return RingHeal;
            if (sk.Mult <= 0f) return fam == "life" ? RingGreen : RingGold;
            if (fam == "occult") return RingPurple;
            if (fam == "flask") return RingFlask;
            return c.Fam != null && c.Fam.Faction == 2 ? RingGreen : RingRed;
        }

        /// <summary>
        /// Plays the Hit entries, then the landing sound, then an area ring at the grounded point
        /// for area skills with a radius, unless the point is far.
        /// </summary>
        private static void Land(Ctx c) {
            Run(c, When.Hit);
            HitSound(c);
            if (Area(c.Sk) && c.Sk.Radius > 0f && !Far(c.Point))
                Fx.Ring(SkillFields.Ground(c.Point, 3f), RingColor(c), c.Sk.Radius, 0.55f);
        }

        /// <summary>The skill's own charge-up, or the family's plain one.</summary>
        private static E PrepOf(Look lk, WeaponFamily fam) {
            // A Tip charge-up wins over a Body one; only when the skill has neither does the
            // family fallback apply.
            E e = Find(lk, When.Prep, At.Tip) ?? Find(lk, When.Prep, At.Body);
            if (e != null || fam == null) return e;
            if (plainPrep.TryGetValue(fam.Id, out e)) return e;
            // Occult gets purple, flask or a Faction 2 family green, everything else red tinted
            // Red; the result is cached per family id.
            e = fam.Id == "occult" ? Prep(At.Tip, "ChargeSpherePurple")
                : fam.Id == "flask" || fam.Faction == 2 ? Prep(At.Tip, "ChargeSphereGreen")
                : Prep(At.Tip, "ChargeSphereRed").Tint(Red);
            plainPrep[fam.Id] = e;
            return e;
        }

        /// <summary>
        /// The charge-up while a skill is being readied, on the weapon's tip or
        /// around the body. Returns its holder, or null.
        /// </summary>
        public static GameObject Prepare(SkillDef sk, Transform anchor, float seconds,
            bool firstPerson = false, Vector3 tip = default) {
            // Returns null for a skill without a look, a missing anchor or a charge-up without a
            // prefab.
            Look lk = LookOf(sk);
            if (lk == null || !anchor) return null;
            E e = PrepOf(lk, FamilyOf(sk));
            if (e == null || !FxLib.Prefab(e.Name)) return null;

            // A body charge-up seen by another player is worn at its own scale; seen in first
            // person, it is sized to PrepBodyOwn and simulated in local space.
            bool body = e.At == At.Body;
            bool worn = body && !firstPerson;
            bool ownBody = body && firstPerson;
            // The wait is at least 0.15 s.
            seconds = Mathf.Max(0.15f, seconds);

            FxLibrary.Entry entry = FxLib.Entry(e.Name);
            // Without a measured radius above 0.05, a body charge-up assumes 1.1 m and a tip one
            // 0.4 m.
            float radius = entry != null && entry.Radius > 0.05f ? entry.Radius : body ? 1.1f : 0.4f;
            // Tip and first-person body sizes are the target over the radius, in 0.05..1: another
            // caster's tip at radius 0.4 gets 0.2/0.4 = 0.5, the player's own at radius 1 gets
            // 0.14.
            float scale = worn ? e.scale
                : Mathf.Clamp((ownBody ? PrepBodyOwn : firstPerson ? PrepTipOwn : PrepTipOther) / radius, 0.05f, 1f);
            // A worn effect sits at the feet or at 1.1 m by its measured Low; otherwise at the tip
            // offset, in the anchor's local space.
            Vector3 local = worn
                ? Vector3.up * (entry != null && entry.Low > -0.25f ? 0.05f : 1.1f)
                : tip;

            // The holder is parented to the anchor in world space so it follows the caster, and is
            // destroyed after the wait plus PrepTail.
            GameObject root = SkillFields.Holder("Preparo " + sk.Id, anchor.TransformPoint(local),
                seconds, PrepTail, out SkillFxTimer life);
            root.transform.SetParent(anchor, true);
            UnityEngine.Object.Destroy(root, seconds + PrepTail);

            GameObject fx = SkillFields.Spawn(e.Name, root.transform.position, Quaternion.identity,
                scale, 0f, true, root.transform);
            // A failed spawn destroys the holder and returns null.
            if (!fx) { UnityEngine.Object.Destroy(root); return null; }
            Dress(fx, e, e.alpha);

            // A one-shot charge is sped up or slowed to fit the wait.
            ParticleSystem ps = fx.GetComponent<ParticleSystem>();
            // A one-shot system with a duration over 0.1 s is retimed to the wait: a 2 s charge
            // for a 1 s wait plays twice as fast, kept within 0.6..2.5.
            bool timed = ps && !ps.main.loop && ps.main.duration > 0.1f;
            float speed = timed ? Mathf.Clamp(ps.main.duration / seconds, 0.6f, 2.5f) : 1f;
            if (timed || ownBody) {
                foreach (ParticleSystem p in fx.GetComponentsInChildren<ParticleSystem>(true)) {
                    ParticleSystem.MainModule m = p.main;
                    if (timed) m.simulationSpeed *= speed;
                    // Local space keeps the first-person body charge moving with the anchor
                    // instead of leaving particles behind.
                    if (ownBody) m.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
            }
            return root;
        }

        /// <summary>Marks the aimed zone while a skill is being readied.</summary>
        public static GameObject PrepareZone(SkillDef sk, Vector3 point, float seconds, bool moving) {
            // Plays only a Prep entry on AimZone; null otherwise or when the grounded spot is far.
            Look lk = LookOf(sk);
            E e = lk != null ? Find(lk, When.Prep, At.AimZone) : null;
            if (e == null || !FxLib.Prefab(e.Name)) return null;

            Vector3 spot = SkillFields.Ground(point, 1.5f) + Vector3.up * 0.05f;
            if (Far(spot)) return null;

            // The holder lasts the wait, at least 0.15 s, with a 0.3 s tail.
            GameObject root = SkillFields.Holder("Marca " + sk.Id, spot, Mathf.Max(0.15f, seconds),
                0.3f, out SkillFxTimer life);
            // Fitted to the skill radius, or 1 m without one, with a cap of 10, then times the
            // entry's scale.
            GameObject fx = SkillFields.Spawn(e.Name, spot, Quaternion.identity,
                SkillFields.Fit(e.Name, sk.Radius > 0f ? sk.Radius : 1f, 0.3f, 10f) * e.scale,
                0f, true, root.transform);
            if (!fx) { UnityEngine.Object.Destroy(root); return null; }

            // A moving zone simulates in local space so its particles move with it.
            if (moving) {
                foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) {
                    ParticleSystem.MainModule m = ps.main;
                    m.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
            }
            // Warmed up so the mark appears at once.
            SkillFields.Warm(fx, 1f);
            return root;
        }

        /// <summary>Effects falling around the caster while a skill is being readied.</summary>
        public static GameObject PrepareAround(SkillDef sk, Transform caster, float seconds) {
            // Plays only a Prep entry on Rain; null when the caster is missing or far or the
            // prefab does not exist.
            Look lk = LookOf(sk);
            E e = lk != null ? Find(lk, When.Prep, At.Rain) : null;
            if (e == null || !caster || !FxLib.Prefab(e.Name) || Far(caster.position)) return null;

            GameObject root = new GameObject("Preparo em volta " + sk.Id) { layer = 12 };
            root.transform.position = caster.position;
            // The root, and the clock on it, go half a second after the wait.
            UnityEngine.Object.Destroy(root, seconds + 0.5f);
            WeaponFxClock clock = root.AddComponent<WeaponFxClock>();

            int n = Mathf.Max(1, e.n);
            // Spread over the skill radius clamped to 3..8 m; each copy falls between 35% and 95%
            // of it, placed by the golden angle.
            float span = Mathf.Clamp(sk.Radius, 3f, 8f);
            float turn = UnityEngine.Random.value * Mathf.PI * 2f;
            for (int i = 0; i < n; i++) {
                float a = turn + i * 2.399963f;   // golden angle, even spread.
                float r = span * (0.35f + 0.6f * (i + 0.5f) / n);
                Vector3 off = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // Copies are spaced over the first 80% of the wait and land around the caster's
                // position at that moment; a caster gone by then spawns nothing.
                clock.In(seconds * 0.8f * i / n, () => {
                    if (caster)
                        SkillFields.Spawn(e.Name, SkillFields.Ground(caster.position + off, 3f) + Vector3.up * e.up,
                            Quaternion.identity, e.scale, 4f, true);
                });
            }
            return root;
        }

        /// <summary>Another player's charge-up: the zone, the fall around them and the charge itself.</summary>
        public static GameObject PrepareRemote(SkillDef sk, Transform caster, float seconds, Vector3 tip, Vector3 point) {
            // Ground and leap skills also mark their zone; the falling effects around the caster
            // and the charge-up follow, and only the charge-up's holder is returned.
            if (LookOf(sk) == null || !caster) return null;
            if (sk.Kind == "ground" || sk.Kind == "leap") PrepareZone(sk, point, seconds, false);
            PrepareAround(sk, caster, seconds);
            return Prepare(sk, caster, seconds, false, tip);
        }

        /// <summary>A skill's whole animation: what it fires and, after its delay, what it lands.</summary>
        public static bool Skill(SkillDef sk, Transform caster, bool own, Vector3 feet, Vector3 flat,
            Vector3 point, Vector3 muzzle, Vector3 aim) {
            // Fails when the skill has no look or nothing in it can play.
            Look lk = LookOf(sk);
            if (lk == null || !Usable(lk)) return false;

            Ctx c = Make(sk, lk, caster, own, feet, flat, point, muzzle, aim);
            // A self skill lands on the feet; a backstep lands its range behind them.
            if (sk.Kind == "self") c.Point = feet;
            else if (sk.Kind == "backstep") c.Point = feet - c.Flat * sk.Range;

            // Fire entries play before any shot, so muzzle effects appear with it.
            Run(c, When.Fire);
            GameObject shot = null;
            // A cone can play both pellets and a fan; a line flies one missile. The fan or line
            // sets Travel before Land reads it.
            if (sk.Kind == "cone") {
                if (lk.Pellets > 0) Pellets(c, lk.Pellets);
                if (lk.Fan > 0) shot = Fan(c);
            } else if (sk.Kind == "line") {
                shot = Pierce(c);
            }
            FireSound(c, shot);

            // A backstep has no landing.
            if (sk.Kind == "backstep") return true;
            // Landing waits for the Look's delay on the cast's clock.
            if (lk.Delay > 0f) Clock(c).In(lk.Delay, () => Land(c));
            else Land(c);
            return true;
        }

        /// <summary>Only the firing part of a skill.</summary>
        public static bool Launch(SkillDef sk, Transform caster, bool own, Vector3 feet, Vector3 point, Vector3 muzzle) {
            // Fire entries only; the facing is from feet to point and the aim from muzzle to
            // point.
            Look lk = LookOf(sk);
            if (lk == null || !Ready(lk, When.Fire)) return false;
            Run(Make(sk, lk, caster, own, feet, point - feet, point, muzzle, point - muzzle), When.Fire);
            return true;
        }

        /// <summary>Only the landing part of a skill.</summary>
        public static bool Impact(SkillDef sk, Transform caster, bool own, Vector3 from, Vector3 point) {
            // Hit entries only; the muzzle is placed OwnTall above the starting point.
            Look lk = LookOf(sk);
            if (lk == null || !Ready(lk, When.Hit)) return false;
            Land(Make(sk, lk, caster, own, from, point - from, point, from + Vector3.up * OwnTall, point - from));
            return true;
        }

        /// <summary>A skill shot that flies from the muzzle and lands where it arrives.</summary>
        public static bool Shoot(SkillDef sk, Transform caster, bool own, Vector3 feet, Vector3 muzzle,
            Vector3 point, bool late) {
            // The muzzle flash, trace and missile are played here, and the landing runs when the
            // missile arrives.
            Look lk = LookOf(sk);
            if (lk == null || !Usable(lk)) return false;

            Ctx c = Make(sk, lk, caster, own, feet, point - feet, point, muzzle, point - muzzle);
            bool gun = Gunner(c.Fam);
            Run(c, When.Fire);
            // A gun skill without its own Weapon entry gets the family muzzle and a flash.
            if (gun && Find(lk, When.Fire, At.Weapon) == null) {
                Muzzle(c.Fam.Id, muzzle, c.Aim, own);
                Fx.Flash(muzzle, new Color(1f, 0.8f, 0.5f), 9f, 0.12f);
            }
            // The trace lasts ShotMaxTime seconds and is drawn only near the player.
            if (lk.Trace.HasValue && !Far(muzzle))
                Fx.Tracer(muzzle, point, lk.Trace.Value, lk.TraceWidth, ShotMaxTime);

            float dist = Vector3.Distance(muzzle, point);
            // A late shot uses the remote speed and cap; otherwise the Look's speed or ShotSpeed
            // up to ShotMaxTime.
            float time = late
                ? Mathf.Clamp(dist / RemoteSpeed, 0.03f, RemoteMaxTime)
                : Mathf.Clamp(dist / (lk.Speed > 0f ? lk.Speed : ShotSpeed), 0.03f, ShotMaxTime);
            // Fly calls the landing on arrival, or at once when no missile could be built.
            GameObject shot = Fly(lk, true, c.Fam, muzzle, point, time, false, p => Land(c));
            Snd(gun ? "rifle" : "magic", muzzle, gun ? 1f : 0.7f, shot);
            return true;
        }

        /// <summary>A hook's landing on the one target it caught.</summary>
        public static bool HookHit(SkillDef sk, Transform caster, bool own, int targetId) {
            // Fails without a look, without a playable Hit entry or when the id names nobody.
            Look lk = LookOf(sk);
            if (lk == null || !Ready(lk, When.Hit) || !Resolve(targetId, out Target t)) return false;

            Vector3 from = caster ? caster.position : t.Feet;
            Ctx c = Make(sk, lk, caster, own, from, t.Feet - from, t.Feet,
                from + Vector3.up * OwnTall, t.Feet - from);
            // The caught target is set as the only foe, so Foes skips its shape test.
            c.Foes = new List<Target> { t };
            Run(c, When.Hit);
            return true;
        }

        /// <summary>Another player's skill, as the server reports it.</summary>
        public static bool Remote(SkillDef sk, EntityView src, Vector3 from, Vector3 to, int targetId) {
            // Fails without a look, a source view or anything playable.
            Look lk = LookOf(sk);
            if (lk == null || !src || !Usable(lk)) return false;

            Transform who = src.transform;
            Vector3 feet = who.position;
            Vector3 flat = to - feet;
            flat.y = 0f;
            // Facing is flat from the source to the target point, or the source's forward when
            // closer than 0.1 m.
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : who.forward;
            Vector3 aim = (to - from).sqrMagnitude > 0.01f ? (to - from).normalized : flat;
            WeaponFamily fam = FamilyOf(sk);

            switch (sk.Kind) {
                // Thrown families only land at the point; other projectiles fly, with gun families
                // at skill speed and the rest at remote speed.
                case "proj":
                    if (fam != null && fam.Arc) return Impact(sk, who, false, feet, to);
                    return Shoot(sk, who, false, feet, from, to, !Gunner(fam));
                case "leap": {
                    // The single | runs both halves, so a leap plays its launch and its landing
                    // even when one of them has nothing to show.
                    bool launched = Launch(sk, who, false, feet, to, from);
                    bool landed = Impact(sk, who, false, feet, to);
                    return launched | landed;
                }
                case "hook": {
                    // The chain ends at the target's chest height, or at the reported point when
                    // the target cannot be resolved; the sword family draws the vine chain. The
                    // chain lasts OwnMuzzleRadius seconds.
                    Vector3 end = Resolve(targetId, out Target t)
                        ? t.Feet + Vector3.up * (t.Height * 0.55f) : to;
                    if (!Far(from)) ChainLine(from, end, fam != null && fam.Id == "sword", OwnMuzzleRadius);
                    SkillFields.Sound("swing", feet, 1f);
                    // The hook's landing result is not checked, so the call counts as played.
                    HookHit(sk, who, false, targetId);
                    return true;
                }
                default:
                    // Every other kind plays as a full skill.
                    return Skill(sk, who, false, feet, flat, to, from, aim);
            }
        }

        // ---- an offensive pistol shot -------------------------------------

        /// <summary>Plays the family's own muzzle flash. True if one was played.</summary>
        public static bool Muzzle(string famId, Vector3 pos, Vector3 dir, bool own) {
            // False when the family has no muzzle; otherwise true only if the spawn returned an
            // object.
            Basic b = BasicOf(famId);
            if (b == null || b.Muzzle == null) return false;
            return Smokeless(SkillFields.Spawn(b.Muzzle, pos, Quaternion.LookRotation(
                dir.sqrMagnitude > 0.0001f ? dir : Vector3.forward),
                MuzzleScale(b.Muzzle, 1f, own), 2f, false)) != null;
        }

        public static void Gun(string famId, Vector3 from, Vector3 to, bool impact, bool body,
            Collider surface, Vector3 normal, bool own) {
            // Both ends far away plays nothing.
            if (Far(from) && Far(to)) return;

            WeaponFamily fam = FamilyOf(famId);
            bool rifle = fam != null && fam.Arch == "rifle";
            Basic b = BasicOf(famId);

            Vector3 dir = (to - from).sqrMagnitude > 0.01f ? (to - from).normalized : Vector3.forward;
            Quaternion look = Quaternion.LookRotation(dir);

            // The family's muzzle plays first; when none spawned, a bigger or smaller fallback is
            // passed to Fx.Play depending on rifle.
            GameObject burst = b != null ? Smokeless(SkillFields.Spawn(b.Muzzle, from, look,
                MuzzleScale(b.Muzzle, 1f, own), 2f, false)) : null;
            if (!burst) Fx.Play(rifle ? "fx_muzzle_big" : "fx_muzzle", from, look,
                1.2f, rifle ? 0.7f : 0.45f);

            // The player's own shot gets an extra small flash.
            if (own && b != null && b.OwnFlash != null)
                Smokeless(SkillFields.Spawn(b.OwnFlash, from, look, MuzzleScale(b.OwnFlash, 1.2f, true), 2f, false));
            // Smoke lives 3 s on the player's own shot and 2 s on another's, and follows the
            // player's weapon holder when there is one.
            if (b != null && b.Smoke != null) {
                PlayerController p = own && Game.I ? Game.I.Player : null;
                Transform holder = p && p.Weapons ? p.Weapons.Holder : null;
                SkillFields.Spawn(b.Smoke, from, Quaternion.identity, 4f, own ? 3f : 2f, true, holder);
            }

            // Rifles get a wider tracer and a brighter flash than other guns.
            Fx.Tracer(from, to, TraceYellow, rifle ? 0.07f : 0.04f, 0.07f);
            Fx.Flash(from, new Color(1f, 0.8f, 0.5f), rifle ? 9 : 6, 0.12f);

            if (impact) {
                // A body hit uses the family's Hit burst; a surface hit uses the one Surface
                // picks.
                string fxName = b == null ? null : body ? b.Hit : Surface(b, surface);
                // A surface burst faces along the hit normal; a body burst, or a hit without
                // normal, faces back toward the shooter and upward.
                Vector3 face = !body && normal.sqrMagnitude > 0.01f
                    ? normal.normalized : (Vector3.up * 0.6f - dir).normalized;
                GameObject onTarget = SkillFields.Spawn(fxName, to,
                    Quaternion.FromToRotation(Vector3.up, face), rifle ? 1.2f : 0.9f, 4f, true);
                // When no family burst spawned, a fallback is passed to Fx.Play.
                if (!onTarget) Fx.Play(rifle ? "fx_hit_big" : "fx_hit", to,
                    Quaternion.identity, 1.5f, rifle ? 0.7f : 0.45f);
            }

            // The shot sound is skipped when the muzzle burst already carries one.
            Snd(rifle ? "rifle" : "shot", from, 1f, burst);
        }

        private static string Surface(Basic b, Collider col) {
            if (col) {
                // Terrain is named by its own collider type.
                if (col.GetType().Name == "TerrainCollider") return b.Dirt;
                Transform t = col.transform;
                // The collider and up to two parents are checked by lowercase name; wood words are
                // tried before stone words at each level, so "stone_fence" gives wood.
                for (int i = 0; i < 3 && t; i++, t = t.parent) {
                    string n = t.name.ToLowerInvariant();
                    foreach (string w in woodWords)
                        if (n.Contains(w)) return b.Wood;
                    foreach (string s in stoneWords)
                        if (n.Contains(s)) return b.Stone;
                }
            }

            // Otherwise stone in dungeons and cities, dirt elsewhere.
            ZoneDef zone = Game.I && Game.I.Zone ? Game.I.Zone.Def : null;
            // With nothing matched, dungeons and cities give stone and any other zone, or no zone,
            // gives dirt.
            return zone != null && (zone.Kind == "dungeon" || zone.Kind == "city")
                ? b.Stone : b.Dirt;
        }

        /// <summary>
        /// Substrings matched against lowercase names by Surface, so every entry must be lowercase.
        /// </summary>
        private static readonly string[] woodWords = {
            "tree", "wood", "trunk", "plank", "crate", "barrel", "fence",
            "dock", "pier", "píer", "ship", "boat", "cart", "door", "bridge",
            "stump", "palis", "arvore", "árvore", "madeira"
        };
        private static readonly string[] stoneWords = {
            "rock", "stone", "wall", "cliff", "ruin", "pillar", "brick",
            "statue", "tomb", "grave", "cave", "boulder", "tower", "castle",
            "dgk", "pedra", "rocha", "muro"
        };

        // ---- hit and line -------------------------------------------------

        /// <summary>A basic's own burst at the point it landed on.</summary>
        public static bool BasicHit(string famId, Vector3 point) {
            // False when the family is unknown or its burst prefab does not exist.
            Basic b = BasicOf(famId);
            if (b == null || !FxLib.Prefab(b.Hit)) return false;

            // Far away: counted as played, nothing shown.
            if (Far(point)) return true;
            // The burst is fitted to the family radius within 0.5 and Cap, then times HitScale; no
            // radius keeps scale 1. A thrown family bursts on the ground under the point.
            WeaponFamily fam = FamilyOf(famId);
            string arch = fam != null ? fam.Arch : "";
            float radius = fam != null ? fam.Radius : 0f;
            bool arc = fam != null && fam.Arc;

            // A thrown weapon bursts on the ground below where it landed.
            Vector3 spot = arc ? SkillFields.Ground(point, 1.5f) + Vector3.up * 0.1f : point;
            float scale = (radius > 0f ? SkillFields.Fit(b.Hit, radius, 0.5f, b.Cap) : 1f) * b.HitScale;

            // Kept small beside the player's own body.
            if (b.Cap <= 2f && NearPlayer(spot, 4f))
                scale = Mathf.Min(scale, NearPlayer(spot, 2f) ? 0.7f : 1f);

            // The burst lives 4 seconds; Tint wins over the family theme.
            GameObject fx = SkillFields.Spawn(b.Hit, spot, Quaternion.identity, scale, 4f, true);
            if (b.Tint.HasValue) Shade(fx, b.Tint.Value);
            else Themed(fx, b);

            // Several smaller bursts around the centre, for families that fill their radius.
            float turn = UnityEngine.Random.value * Mathf.PI * 2f;
            // Fill copies sit evenly at 60% of the radius: 4 copies on a 3 m radius sit 1.8 m out,
            // 90° apart, at 85% size and capped near the player. They are muted and tinted like
            // the centre.
            for (int i = 0; i < b.Fill && radius > 0f; i++) {
                float a = turn + i * Mathf.PI * 2f / b.Fill;
                Vector3 at = SkillFields.Ground(spot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                    * (radius * 0.6f), 3f) + Vector3.up * 0.1f;
                GameObject part = SkillFields.Spawn(b.Hit, at, Quaternion.identity,
                    NearPlayer(at, 4f) ? Mathf.Min(scale, 1f) * 0.85f : scale * 0.85f, 4f, true);

                Mute(part);
                if (b.Tint.HasValue) Shade(part, b.Tint.Value);
                else Themed(part, b);
            }

            // Staffs take WeaponSystem.ElementAccent, bows pale green, the flask RingFlask and the
            // rest orange, for the ring and the flash.
            Color flesh = arch == "staff" ? WeaponSystem.ElementAccent(famId)
                : arch == "bow" ? new Color(0.75f, 1f, 0.65f)
                : famId == "flask" ? RingFlask : new Color(1f, 0.6f, 0.3f);
            // The ring needs Ring on the Basic and a radius; the flash reaches at least 5 m, or
            // three times the radius.
            if (b.Ring && radius > 0f) Fx.Ring(SkillFields.Ground(spot, 3f), flesh, radius, 0.5f);
            Fx.Flash(spot + Vector3.up * 0.3f, flesh, Mathf.Max(5f, radius * 3f), 0.18f);

            // Thrown families play boom, or hit for the flask; staffs magic at 0.7; the rest hit
            // at 0.6.
            Snd(arc ? famId == "flask" ? "hit" : "boom" : arch == "staff" ? "magic" : "hit",
                point, arc ? 1f : arch == "staff" ? 0.7f : 0.6f, fx);
            return true;
        }

        /// <summary>A family's own plain swing in front of the caster.</summary>
        public static bool Slash(string famId, Transform caster, bool own, float roll) {
            // Fails without a family, a caster or a swing prefab.
            Basic b = BasicOf(famId);
            if (b == null || !caster || !FxLib.Prefab(b.Slash)) return false;
            WeaponFamily fam = FamilyOf(famId);

            // The caster's facing is flattened, with world forward when it points straight up or
            // down.
            Vector3 flat = caster.forward;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;

            // Drawn at the family's reach, or Reach(3) = 1.2 without family data, times
            // SlashScale, and tinted with the family theme.
            Themed(Cut(b.Slash, caster, own, caster.position, flat, roll,
                Reach(fam != null ? fam.Range : 3f) * b.SlashScale, b.Ahead), b);
            return true;
        }

        /// <summary>
        /// The trail a family's own swing leaves on its weapon. Null if it has none.
        /// </summary>
        public static string BladeTrailOf(string famId) {
            // Null when the family has no trail or its prefab does not exist.
            Basic b = BasicOf(famId);
            return b != null && FxLib.Prefab(b.Trail) ? b.Trail : null;
        }

        /// <summary>The trail's own color, for <see cref="BladeTrailOf"/>.</summary>
        public static Color BladeTintOf(string famId) {
            // White when the family is unknown.
            Basic b = BasicOf(famId);
            return b != null ? b.TrailTint : Color.white;
        }

        /// <summary>
        /// Hangs the family's blade trail on another player's held weapon for the given seconds.
        /// </summary>
        private static void BladeTrail(string famId, EntityView src, float seconds) {
            string trail = BladeTrailOf(famId);
            // Skipped without a trail, a source or its visual, or when the source is more than
            // SlashLead from the player.
            if (trail == null || !src || !src.Visual ||
                SkillFields.FarFromPlayer(src.transform.position, SlashLead)) return;

            // The held weapon's own model, so the trail runs along the blade.
            HeldWeapon held = src.Visual.GetComponent<HeldWeapon>();
            // Nothing is drawn without a held weapon model.
            Transform blade = held ? held.Model : null;
            if (!blade) return;

            Fx.Axes(blade.gameObject, out Vector3 fwd,
                out Vector3 side, out Bounds local);

            // The blade's length along its own axis, whichever way it points.
            float extent = Mathf.Abs(Vector3.Dot(fwd.x + fwd.y + fwd.z > 0f
                ? local.max : local.min, fwd));
            // The blade's extent along the axis Fx.Axes reports, times its X world scale; blades
            // shorter than 0.1 m get no trail.
            float length = extent * Mathf.Abs(blade.lossyScale.x);
            if (length < 0.1f) return;
            // The trail rides 60% of the way out along the blade.
            Vector3 tip = blade.TransformPoint(fwd * (extent * 0.6f));

            // The holder is parented to the blade so the trail follows the swing.
            SkillFields.Holder("Rastro da lâmina", tip, seconds, 0.5f, out SkillFxTimer rider);
            rider.transform.SetParent(blade, true);

            // Scaled by length over half a meter within 0.5..1.5: a 0.5 m blade keeps scale 1.
            GameObject go = SkillFields.Spawn(trail, tip,
                Quaternion.LookRotation(blade.TransformDirection(fwd)),
                Mathf.Clamp(length / 0.5f, 0.5f, 1.5f), 0f, true, rider.transform);
            // The trail is recolored; if it did not spawn the holder is destroyed.
            if (go) TrailStyle(go, BladeTintOf(famId));
            else UnityEngine.Object.Destroy(rider);
        }

        /// <summary>
        /// A melee strike's own burst at the body it lands on.
        /// </summary>
        public static GameObject MeleeHit(string famId, EntityView target, Vector3 from) {
            // Null without a family, a Hit burst or a target.
            Basic b = BasicOf(famId);
            if (b == null || b.Hit == null || !target) return null;

            // Toward the attacker, so the burst faces the strike.
            Vector3 off = from - target.transform.position;
            off.y = 0f;
            // Toward the attacker on the ground plane, or back when they stand on the target.
            off = off.sqrMagnitude > 0.01f ? off.normalized : Vector3.back;

            // Low families burst 0.1 m above the target's feet, others 0.3 m toward the attacker
            // from its centre; lives 4 seconds and takes the theme.
            return Themed(SkillFields.Spawn(b.Hit, b.Low
                ? target.transform.position + Vector3.up * 0.1f
                : target.Center + off * 0.3f, Quaternion.identity, b.HitScale, 4f, true), b);
        }

        // ---- another player's attack --------------------------------------

        /// <summary>
        /// A plain attack another player made: a gunshot, a missile, a thrown
        /// bomb or a melee swing, per the family.
        /// </summary>
        /// <returns>False means it was not the kind of attack; nothing was added.</returns>
        public static bool RemoteBasic(string famId, EntityView src, Vector3 from,
            Vector3 to, int targetId) {
            // False when the family or the source is unknown; far on both ends counts as played.
            Basic b = BasicOf(famId);
            WeaponFamily fam = FamilyOf(famId);
            if (b == null || fam == null || !src) return false;

            if (Far(from) && Far(to)) return true;

            switch (fam.Arch) {
                case "pistol":
                case "rifle": {
                    // A target id means a body was hit.
                    bool hit = targetId != 0;
                    // A miss may still strike a wall or the ground at its end.
                    Collider surface = null;
                    Vector3 normal = Vector3.zero;
                    Vector3 dir = (to - from).normalized;
                    // A miss probes 1.3 m along the shot from 0.6 m before its end, so a wall or
                    // the ground there still gets a surface burst.
                    if (!hit && dir.sqrMagnitude > 0.5f && Physics.Raycast(to - dir * 0.6f,
                        dir, out RaycastHit seen, 1.3f,
                        Game.GroundMask, QueryTriggerInteraction.Ignore)) {
                        surface = seen.collider;
                        normal = seen.normal;
                    }
                    // The shot has an impact when it hit a body or the probe found a surface.
                    Gun(famId, from, to, hit || surface, hit, surface, normal, false);
                    return true;
                }

                case "bow":
                case "staff":
                    // Bow and staff need both the missile and the burst; the missile flies at
                    // remote speed and bursts through BasicHit.
                    if (!FxLib.Prefab(b.Missile) || !FxLib.Prefab(b.Hit)) return false;
                    GameObject go = Fly(null, false, fam, from, to,
                        Mathf.Clamp(Vector3.Distance(from, to) / RemoteSpeed, 0.03f, RemoteMaxTime),
                        false, p => BasicHit(famId, p));
                    // The muzzle plays after the missile is built; its sound is skipped when the
                    // missile already has one.
                    Muzzle(famId, from, to - from, false);
                    Snd(fam.Arch == "bow" ? "bow" : "magic", from, 1f, go);
                    return true;
                // A bomb bursts straight at the point, with no flight.
                case "bomb":
                    // Straight onto the point.
                    return BasicHit(famId, to);
                default: {
                    // Melee: the swing, the trail on the blade and the hit on the target.
                    if (!fam.Melee) return false;
                    // Another player's swing is never the own camera version, and its roll is a
                    // random side.
                    string fam2 = famId;
                    Transform who = src.transform;
                    bool snap = false;
                    float roll = UnityEngine.Random.value < 0.5f ? 28f : -28f;
                    // No swing means the family is not drawn as melee here, and nothing else is
                    // added.
                    if (!Slash(fam2, who, snap, roll)) return false;

                    // The blade trail lasts 0.3 s and a swing sound plays at the source.
                    BladeTrail(famId, src, 0.3f);
                    SkillFields.Sound("swing", from, 1f);

                    // The target's burst plays only when its id resolves to an entity.
                    EntityView foe = targetId != 0 && Game.I && Game.I.Entities
                        ? Game.I.Entities.Get(targetId) : null;
                    if (foe) MeleeHit(famId, foe, src.transform.position);
                    return true;
                }
            }
        }
    }
}
