/*
 * Builds humanoid Unity character models from modular mesh parts loaded through Resources, using
 * the Sidekick runtime. Load sets up a shared database, runtime and prefab cache on first use, and
 * Release clears them when the application quits; Create and ApplyBody each call Load before
 * touching the runtime. Create chooses one part per numeric part type from the customization and
 * preview outfit, and merges the parts through the runtime. It then renames the skeleton's bones
 * and builds and validates a humanoid Avatar from the renamed skeleton. ShapeKey summarizes the
 * inputs that decide the resulting mesh shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synty.SidekickCharacters.API;
using Synty.SidekickCharacters.Database;
using UnityEngine;

namespace Tides
{
    public static class SidekickCharacterFactory
    {
        /// <summary>
        /// Public palette of six RGB eye colors; nothing in this class reads it.
        /// </summary>
        public static readonly Color[] EyeColors =
            { new(0.35f, 0.22f, 0.12f), new(0.16f, 0.43f, 0.65f), new(0.23f, 0.46f, 0.25f), new(0.57f, 0.43f, 0.19f), new(0.48f, 0.50f, 0.55f), new(0.45f, 0.27f, 0.57f) };

        /// <summary>
        /// Every resource path a part can be loaded from. The file name after the last slash
        /// doubles as the lookup key, with the part type as its two-digit token after the set
        /// number.
        /// </summary>
        static readonly string[] PartResourcePaths =
        {
            "Meshes/Outfits/Starter/SK_FANT_KNGT_17_10TORS_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_11AUPL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_12AUPR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_13ALWL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_14ALWR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_15HNDL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_16HNDR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_17HIPS_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_18LEGL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_19LEGR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_20FOTL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_21FOTR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_22AHED_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_23AFAC_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_24ABAC_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_25AHPF_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_26AHPB_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_27AHPL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_28AHPR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_29ASHL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_30ASHR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_31AEBL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_32AEBR_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_33AKNL_HU01","Meshes/Outfits/Starter/SK_FANT_KNGT_17_34AKNR_HU01","Meshes/Outfits/Starter/SK_HORR_VILN_01_22AHED_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_02HAIR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_10TORS_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_11AUPL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_12AUPR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_13ALWL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_14ALWR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_15HNDL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_16HNDR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_17HIPS_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_18LEGL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_19LEGR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_20FOTL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_21FOTR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_22AHED_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_23AFAC_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_24ABAC_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_25AHPF_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_26AHPB_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_27AHPL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_28AHPR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_29ASHL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_30ASHR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_31AEBL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_32AEBR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_33AKNL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_09_34AKNR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_10_22AHED_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_10_26AHPB_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_10_27AHPL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_10_28AHPR_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_10_29ASHL_HU01","Meshes/Outfits/Starter/SK_SCFI_CIVL_10_30ASHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_01HEAD_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_05EYEL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_06EYER_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_10TORS_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_11AUPL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_12AUPR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_13ALWL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_14ALWR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_15HNDL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_16HNDR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_17HIPS_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_18LEGL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_19LEGR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_20FOTL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_21FOTR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_37TONG_HU01","Meshes/Species/Humans/SK_HUMN_BASE_01_38WRAP_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_01HEAD_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_02_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_03_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_04_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_05_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_06_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_07_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_08_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_09_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_02HAIR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_03EBRL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_04EBRR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_07EARL_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_08EARR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_09FCHR_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_35NOSE_HU01","Meshes/Species/Humans/SK_HUMN_BASE_10_36TETH_HU01","Meshes/Species/Humans/SK_HUMN_BASE_11_35NOSE_HU01"};
        /// <summary>
        /// Maps the file name to the full path, so
        /// "Meshes/Species/Humans/SK_HUMN_BASE_01_01HEAD_HU01" is keyed by
        /// "SK_HUMN_BASE_01_01HEAD_HU01". ToDictionary throws at type initialization if two paths
        /// share a file name, so keys are unique.
        /// </summary>
        static readonly Dictionary<string, string> partPaths = PartResourcePaths.ToDictionary(path => path[(path.LastIndexOf('/') + 1)..], path => path, StringComparer.Ordinal);
        /// <summary>
        /// Cache of loaded part prefabs by key. A null value also marks the factory as not loaded,
        /// which is what Load tests and Release restores.
        /// </summary>
        static Dictionary<string, GameObject> library;
        static SidekickRuntime runtime; static DatabaseManager database;

        public static int PartCount => PartResourcePaths.Length;

        /// <summary>
        /// Idempotent. The library check returns early once setup has happened, and after Release
        /// the next call rebuilds everything.
        /// </summary>
        static void Load() {
            if (library != null) return;
            var baseModel = Resources.Load<GameObject>("Meshes/SK_BaseModel"); var material = Resources.Load<Material>("Materials/M_BaseMaterial");
            // Fails before anything is created if the base model, the base material or enough
            // distinct part keys are missing, so no half-initialized state is left behind.
            if (!baseModel || !material || partPaths.Count < 157) throw new InvalidOperationException("Biblioteca Sidekick incompleta.");
            // The database is created first because the runtime is constructed with it.
            database = new DatabaseManager(); runtime = new SidekickRuntime(baseModel, material, null, database); library = new(StringComparer.Ordinal);
            // Removing before adding keeps exactly one Release subscription even when Load runs
            // again after a Release.
            Application.quitting -= Release; Application.quitting += Release;
        }

        /// <summary>
        /// Requires Load to have run, since library is read directly. An unknown name throws
        /// KeyNotFoundException from the partPaths lookup.
        /// </summary>
        static GameObject Part(string name) {
            // The extra truth test uses Unity's object bool, so a cached prefab that has since
            // been destroyed is loaded again instead of being returned.
            if (library.TryGetValue(name, out var cached) && cached) return cached;
            var part = Resources.Load<GameObject>(partPaths[name]);
            if (!part) throw new InvalidOperationException("Peça Sidekick não encontrada: " + name);
            library[name] = part; return part;
        }

        /// <summary>
        /// Closes the database connection and nulls all shared state, so a later Load starts over.
        /// </summary>
        static void Release() {
            database?.CloseConnection(); database = null; runtime = null; library = null;
        }

        /// <summary>
        /// Returns false for every appearance, which makes the armor segment of ShapeKey always
        /// empty.
        /// </summary>
        public static bool UsesModularArmor(AvatarAppearance a) => false;
        /// <summary>
        /// Joins the customization key, gender, whether a head item is set, and the preview outfit.
        /// For example, key "abc", an empty HeadId and PreviewOutfit 2 give "abc:" + gender +
        /// ":False:2:".
        /// </summary>
        public static string ShapeKey(AvatarAppearance a) => (a.Avatar.Customization?.Key ?? "") + ":" + a.Avatar.Gender + ":" + !string.IsNullOrEmpty(a.HeadId) + ":" + a.PreviewOutfit + ":" + (UsesModularArmor(a) ? a.HeadId + ":" + a.ChestId + ":" + a.BootsId + ":" + a.GlovesId : "");

        /// <summary>
        /// Silently does nothing for a null model or customization. Otherwise it pushes the same
        /// slider mapping Create uses and reapplies blend shapes to the existing model.
        /// </summary>
        public static void ApplyBody(GameObject model, AvatarCustomization c) {
            if (!model || c == null) return; Load();
            // Recenters the slider around zero: BodyType 75 gives 50 and BodyType 0 gives -100.
            // Muscles follows the same formula.
            runtime.BodyTypeBlendValue = c.BodyType * 2 - 100;
            // BodySize is centered on 100 and split into two non-negative blends. For example, 130
            // gives skinny 0 and heavy 30, while 60 gives skinny 40 and heavy 0.
            runtime.BodySizeSkinnyBlendValue = Math.Max(0, 100 - c.BodySize);
            runtime.BodySizeHeavyBlendValue = Math.Max(0, c.BodySize - 100);
            runtime.MusclesBlendValue = c.Muscles * 2 - 100;
            runtime.UpdateBlendShapes(model);
        }

        /// <summary>
        /// The flags only trim the chosen part set, while liveBody is passed straight to the
        /// runtime. Throws if a requested part index has no matching key or if the built skeleton
        /// is not a valid humanoid.
        /// </summary>
        public static GameObject Create(AvatarAppearance a, bool armsOnly = false, bool liveBody = false, bool headOnly = false, bool bald = false) {
            Load();
            // Falls back to a customization derived from the avatar when none is stored.
            var c = a.Avatar.Customization ?? AvatarCustomization.From(a.Avatar);
            var selected = new Dictionary<int, GameObject>();
            // Selects the first key starting with "SK_HUMN_BASE_", then the two-digit set index,
            // an underscore and the two-digit type. Type 35 with index 3 matches
            // "SK_HUMN_BASE_03_35NOSE_HU01", and an index with no such key makes First throw.
            void Set(int type, int index = 1) {
                string key = partPaths.Keys.First(k => k.StartsWith("SK_HUMN_BASE_" + index.ToString("00") + "_" + type.ToString("00"), StringComparison.Ordinal));
                selected[type] = Part(key);
            }
            // Starts from a complete base body in set 01, covering types 1 to 21 and 35 to 38, so
            // every later step only overrides or removes types.
            foreach (var base_type in Enumerable.Range(1, 21).Concat(new[] { 35, 36, 37, 38 })) Set(base_type);
            // Customization values are zero-based and shifted to one-based set numbers, so Head 1
            // selects set 02. Brows and ears each fill both their left and right types.
            Set(1, c.Head + 1); Set(3, c.Brows + 1); Set(4, c.Brows + 1); Set(7, c.Ears + 1); Set(8, c.Ears + 1);
            Set(35, c.Nose + 1); Set(36, c.Teeth + 1);
            // Hair is cleared first and only re-added when no head item is set, so a head item
            // always hides hair.
            selected.Remove(2);
            if (c.Hair > 0) {
                // Hair is used as the set index without the shift. Value 11 is served by the
                // SK_SCFI_CIVL_09 hair mesh because no human set 11 hair key exists.
                if (string.IsNullOrEmpty(a.HeadId) && c.Hair == 11) selected[2] = Part("SK_SCFI_CIVL_09_02HAIR_HU01");
                else if (string.IsNullOrEmpty(a.HeadId)) Set(2, c.Hair);
            }
            // Beard (type 9) starts empty and is only set for a positive value. Type 38 is dropped
            // when BodyType is below 50.
            selected.Remove(9); if (c.Beard > 0) Set(9, c.Beard); if (c.BodyType < 50) selected.Remove(38);
            // Outfit 1 uses the knight set and any other positive value uses the SCFI_CIVL_09 set.
            if (a.PreviewOutfit > 0) {
                string prefix = a.PreviewOutfit == 1 ? "SK_FANT_KNGT_17_" : "SK_SCFI_CIVL_09_";
                // The type comes from the fifth underscore token: "SK_FANT_KNGT_17_10TORS_HU01"
                // gives "10TORS", hence 10. Only types 10 to 34 are replaced, so the set's type 2
                // hair is skipped.
                foreach (var part in partPaths.Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal))) { int type = int.Parse(part.Key.Split('_')[4][..2]); if (type is >= 10 and <= 34) selected[type] = Part(part.Key); }
                // Outfit 3 layers every SCFI_CIVL_10 part on top with no type filter, overriding
                // matching CIVL_09 types.
                if (a.PreviewOutfit == 3) foreach (var part in partPaths.Where(p => p.Key.StartsWith("SK_SCFI_CIVL_10_", StringComparison.Ordinal))) { int type = int.Parse(part.Key.Split('_')[4][..2]); selected[type] = Part(part.Key); }
                // Types 22 and 23 are removed after the outfit is applied, whichever set supplied
                // them.
                selected.Remove(38); selected.Remove(22); selected.Remove(23);
            }
            // Keeps only types 11 to 16. ToList copies the keys so removal does not modify the
            // collection being enumerated.
            if (armsOnly) foreach (int type in selected.Keys.ToList()) if (type is < 11 or > 16) selected.Remove(type);
            // Keeps types 1 to 9 and 35 to 37, because each pattern groups its own or before the
            // and joins them.
            if (headOnly) foreach (int type in selected.Keys.ToList()) if (type is < 1 or > 9 && type is < 35 or > 37) selected.Remove(type);
            // Applied last, so it also removes the CIVL_09 hair chosen for Hair 11.
            if (bald) selected.Remove(2);
            runtime.BodyTypeBlendValue = c.BodyType * 2 - 100;
            runtime.BodySizeSkinnyBlendValue = Math.Max(0, 100 - c.BodySize);
            runtime.BodySizeHeavyBlendValue = Math.Max(0, c.BodySize - 100);
            runtime.MusclesBlendValue = c.Muscles * 2 - 100;
            // Ordering by type gives the runtime the same renderer order whatever the insertion
            // order was. Each part contributes its first SkinnedMeshRenderer.
            var renderers = selected.OrderBy(p => p.Key).Select(p => p.Value.GetComponentInChildren<SkinnedMeshRenderer>()).ToList();
            var model = runtime.CreateCharacter("Sidekick completo", renderers, true, true, null, liveBody, true);
            // Renames the shared mesh of the first renderer on the merged model, which is also the
            // mesh stored below.
            var renderer = model.GetComponentInChildren<SkinnedMeshRenderer>(); renderer.sharedMesh.name = "FullSidekickBody";
            // Must run before Description, which refers to bones by their new names such as "Hip".
            RenameBones(model);
            var avatar = AvatarBuilder.BuildHumanAvatar(model, Description(model));
            // Destroys the model before throwing, so a failed build leaves no scene object behind.
            if (!avatar.isValid || !avatar.isHuman) { UnityEngine.Object.Destroy(model); throw new InvalidOperationException("Esqueleto Sidekick inválido."); }
            model.GetComponent<Animator>().avatar = avatar;
            // Records the mesh, the avatar and the ShapeKey of the inputs on the model itself.
            var generated = model.AddComponent<SidekickGeneratedModel>(); generated.Mesh = renderer.sharedMesh; generated.Avatar = avatar; generated.ShapeKey = ShapeKey(a);
            return model;
        }

        /// <summary>
        /// Maps the runtime's lowercase bone names to new names, for example "upperarm_l" to
        /// "L_Upperarm" and "index_02_r" to "R_Hand_index2". Inactive transforms are included, and
        /// unlisted names are left unchanged.
        /// </summary>
        static void RenameBones(GameObject root) {
            var names = new Dictionary<string, string> { ["root"] = "Root", ["pelvis"] = "Hip", ["spine_01"] = "Waist", ["spine_02"] = "Spine01", ["spine_03"] = "Spine02", ["neck_01"] = "Neck", ["head"] = "Head" };
            foreach (var side in new[] { "l", "r" }) {
                foreach (var p in new[] { ("clavicle", "Clavicle"), ("upperarm", "Upperarm"), ("lowerarm", "Forearm"), ("hand", "Hand"), ("thigh", "Thigh"), ("calf", "Calf"), ("foot", "Foot"), ("ball", "ToeBase"), ("upperarm_twist_01", "UpperarmTwist01"), ("lowerarm_twist_01", "ForearmTwist01"), ("thigh_twist_01", "ThighTwist01"), ("calf_twist_01", "CalfTwist01") })
                    names[p.Item1 + "_" + side] = side.ToUpperInvariant() + "_" + p.Item2;
            }
            foreach (var side in new[] { "l", "r" }) foreach (var finger in new[] { "thumb", "index", "middle", "ring", "pinky" }) for (int i = 1; i <= 3; i++) names[finger + "_0" + i + "_" + side] = side.ToUpperInvariant() + "_Hand_" + finger + i;
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (names.TryGetValue(t.name, out string next)) t.name = next;
        }

        /// <summary>
        /// Maps 22 humanoid bones (six spine and head bones plus eight per side) to the renamed
        /// transforms, with no fingers mapped. The skeleton lists every transform, the root
        /// included, with its current local pose as the rest pose.
        /// </summary>
        static HumanDescription Description(GameObject root) {
            var pairs = new List<(string, string)> { ("Hips", "Hip"), ("Spine", "Waist"), ("Chest", "Spine01"), ("UpperChest", "Spine02"), ("Neck", "Neck"), ("Head", "Head") };
            foreach (var side in new[] { ("Left", "L"), ("Right", "R") }) foreach (var bone in new[] { ("Shoulder", "Clavicle"), ("UpperArm", "Upperarm"), ("LowerArm", "Forearm"), ("Hand", "Hand"), ("UpperLeg", "Thigh"), ("LowerLeg", "Calf"), ("Foot", "Foot"), ("Toes", "ToeBase") }) pairs.Add((side.Item1 + bone.Item1, side.Item2 + "_" + bone.Item2));
            return new() { human = pairs.Select(p => new HumanBone { humanName = p.Item1, boneName = p.Item2, limit = new HumanLimit { useDefaultValues = true } }).ToArray(),
                skeleton = root.GetComponentsInChildren<Transform>(true).Select(t => new SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale }).ToArray(),
                armStretch = .05f, legStretch = .05f, upperArmTwist = .5f, lowerArmTwist = .5f, upperLegTwist = .5f, lowerLegTwist = .5f };
        }
    }
}
