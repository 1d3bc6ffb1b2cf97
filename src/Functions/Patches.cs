/*
 * Prepares the collector prefab and its effects once the game's scene and item database load, and
 * keeps live collectors in step with the config. The ZNetScene Awake postfix fills in the prefab's
 * build recipe and collector fields, then registers it and four bundled effect prefabs under their
 * name hashes. It needs ObjectDB to already hold the items it names. The ObjectDB Awake postfix
 * adds the prefab to the hammer's build table in the main scene. Each collector's Awake postfix
 * copies the config values into that instance and subscribes it to later changes.
 */
using ResinCollector.Functions;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using static ResinCollector.Plugin;

namespace ResinCollector.Functions
{
    public static class Helper
    {
        /// <summary>
        /// Registers a prefab in both ZNetScene's prefab list and its name-hash lookup. If a prefab
        /// with the same name already exists, it is left alone when overWrite is false; otherwise
        /// it is removed from both first.
        /// </summary>
        public static void AddClonedObject(this ZNetScene zNetScene, GameObject gameObject, bool overWrite = true)
        {
            // The property pattern rejects a C# null, and the != test also applies Unity's
            // overloaded null check.
            if (zNetScene.GetPrefab(gameObject.name) is { } prefab && prefab != null)
            {
                if (!overWrite)
                    return;
                zNetScene.m_prefabs.Remove(prefab);
                // Removing the old key first keeps the Dictionary.Add below from throwing on a
                // duplicate hash.
                zNetScene.m_namedPrefabs.Remove(gameObject.name.GetStableHashCode());
            }

            zNetScene.m_prefabs.Add(gameObject);
            zNetScene.m_namedPrefabs.Add(gameObject.name.GetStableHashCode(), gameObject);
        }
    }

    public static class CollectorSetup
    {
        public static void Init(ZNetScene zScene)
        {
            // This edits the prefab held by Plugin, not a scene instance, so every collector
            // placed afterwards inherits this recipe and these fields.
            Piece piece = _resinCollector.GetComponent<Piece>();
            piece.m_craftingStation = zScene.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            // The four ingredients are 8 Bronze, 14 DeerHide, 8 LeatherScraps and 10 FineWood;
            // m_recover lets each be returned when the piece is removed.
            piece.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement()
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>(),
                    m_amount = 8,
                    m_extraAmountOnlyOneIngredient = 0,
                    m_amountPerLevel = 1,
                    m_recover = true
                },

                new Piece.Requirement()
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab("DeerHide").GetComponent<ItemDrop>(),
                    m_amount = 14,
                    m_extraAmountOnlyOneIngredient = 0,
                    m_amountPerLevel = 1,
                    m_recover = true
                },

                new Piece.Requirement()
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab("LeatherScraps").GetComponent<ItemDrop>(),
                    m_amount = 8,
                    m_extraAmountOnlyOneIngredient = 0,
                    m_amountPerLevel = 1,
                    m_recover = true
                },

                new Piece.Requirement()
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab("FineWood").GetComponent<ItemDrop>(),
                    m_amount = 10,
                    m_extraAmountOnlyOneIngredient = 0,
                    m_amountPerLevel = 1,
                    m_recover = true
                }
            };

            ResinCollector resinCollector = _resinCollector.GetComponent<ResinCollector>();
            resinCollector.m_name = "$brc_resincollector";
            // The child named spawnpoint marks where RPC_Extract drops resin and plays the pick
            // effects.
            resinCollector.m_spawnPoint = Utils.FindChild(Plugin._resinCollector.transform, "spawnpoint", Utils.IterativeSearchType.DepthFirst);
            // Config values are copied into the prefab here; each instance takes them again, along
            // with later changes, through ResinCollectorPatch.
            resinCollector.m_secPerUnit = Plugin._secPerUnit.Value;
            resinCollector.m_maxResin = Plugin._maxResin.Value;
            resinCollector.m_resinItem = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>();

            // Reuses the game's pickable sound and visual prefabs, looked up by name, as the
            // extract effect.
            resinCollector.m_spawnEffect.m_effectPrefabs = new EffectList.EffectData[]
            {
                new EffectList.EffectData
                {
                    m_prefab = zScene.GetPrefab("sfx_pickable_pick"),
                    m_enabled = true,
                    m_variant = -1
                },

                new EffectList.EffectData
                {
                    m_prefab = zScene.GetPrefab("vfx_pickable_pick"),
                    m_enabled = true,
                    m_variant = -1
                }
            };

            // UpdateEffects toggles these two children: the first while the collector is still
            // collecting, the second while any resin is stored.
            resinCollector.m_enabledObject = Utils.FindChild(Plugin._resinCollector.transform, "CollectingEffect").gameObject;
            resinCollector.m_notEmpty = Utils.FindChild(Plugin._resinCollector.transform, "NotEmptyEffect").gameObject;
            // CheckBiome ANDs the biome at the piece's position with this mask, so a collector
            // only gathers in one of these three biomes.
            resinCollector.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

            // Registration comes after the fields are set, so the registered prefab already
            // carries them; overwrite replaces a registration left from an earlier call.
            Helper.AddClonedObject(zScene, Plugin._resinCollector, true);
        }
    }

    public static class RegisterEffects
    {
        public static void Init(ZNetScene zScene)
        {
            // Each effect prefab is loaded from the embedded bundle and registered so ZNetScene
            // can resolve it by name.
            var sfx_build_hammer = Plugin._resinBundle.LoadAsset<GameObject>("brc_sfx_build_hammer_wood");
            zScene.AddClonedObject(sfx_build_hammer, true);

            var sfx_wood_destroyed = Plugin._resinBundle.LoadAsset<GameObject>("brc_sfx_wood_destroyed");
            zScene.AddClonedObject(sfx_wood_destroyed, true);

            var vfx_place_beehive = Plugin._resinBundle.LoadAsset<GameObject>("brc_vfx_Place_beehive");
            zScene.AddClonedObject(vfx_place_beehive, true);

            var vfx_sawdust = Plugin._resinBundle.LoadAsset<GameObject>("brc_vfx_SawDust");
            zScene.AddClonedObject(vfx_sawdust, true);

        }
    }

    [HarmonyPatch(typeof(ResinCollector), "Awake")]
    public class ResinCollectorPatch
    {
        /// <summary>
        /// Harmony injects ___m_secPerUnit and ___m_maxResin as references to this instance's
        /// fields, so the assignments overwrite whatever values the instance was created with. The
        /// postfix runs even when Awake returned early for lack of a ZDO.
        /// </summary>
        public static void Postfix(ref float ___m_secPerUnit, ref int ___m_maxResin, ResinCollector __instance)
        {
            // Each instance adds handlers that its OnDestroy removes.
            __instance.m_secPerUnitChanged = (_, __) =>
            {
                // The lambda captures __instance, so each handler updates only the collector it
                // was created for.
                __instance.m_secPerUnit = Plugin._secPerUnit.Value;
            };
            Plugin._secPerUnit.SettingChanged += __instance.m_secPerUnitChanged;

            ___m_secPerUnit = Plugin._secPerUnit.Value;


            __instance.m_maxResinChanged = (_, __) =>
            {
                __instance.m_maxResin = Plugin._maxResin.Value;
            };
            Plugin._maxResin.SettingChanged += __instance.m_maxResinChanged;

            ___m_maxResin = Plugin._maxResin.Value;
        }
    }

public static class SwapShader
{
    /// <summary>
    /// Walks every renderer, inactive ones included, and gives each material whose shader is named
    /// Custom/Piece the shader that Shader.Find returns for that name. The material then uses the
    /// shader instance the running game has loaded.
    /// </summary>
    public static void Init(GameObject gameObject)
    {
        var renderers = gameObject.GetComponentsInChildren<Renderer>(true);

        foreach (var renderer in renderers)
        {
            if (renderer == null) continue;

            // sharedMaterials are the material assets themselves, so the change reaches every
            // object that uses them.
            var sharedMaterials = renderer.sharedMaterials;
            foreach (var material in sharedMaterials)
            {
                // Empty material slots come back as null and are skipped.
                if (material == null) continue;

                string shaderName = material.shader.name;
                if (shaderName == "Custom/Piece")
                {
                    material.shader = Shader.Find("Custom/Piece");
                }

            }
        }

    }
}

[HarmonyPatch]
public class Patches
    {

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    [HarmonyPostfix]
    public static void Awake_Postfix(ZNetScene __instance)
    {
        if (__instance == null) return;
        // A scene instance with no prefabs loaded is skipped, since the name lookups in
        // CollectorSetup would find nothing there.
        if (!(__instance.m_prefabs is { Count: > 0 })) return;

        CollectorSetup.Init(__instance);
        RegisterEffects.Init(__instance);
    }

    /// <summary>
    /// Very high priority runs this postfix ahead of other ObjectDB.Awake postfixes.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    public static void Awake_Postfix(ObjectDB __instance)
    {
        // Only the main game scene gets the build entry; other scenes that also create an ObjectDB
        // are skipped.
        if (SceneManager.GetActiveScene().name != "main") return;
        if (__instance == null || __instance.m_items.Count <= 0) return;

        PieceTable pieceTable = __instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        // Removing before adding leaves exactly one entry, placed last, even if Awake runs again.
        if (pieceTable.m_pieces.Contains(Plugin._resinCollector))
        {
            pieceTable.m_pieces.Remove(Plugin._resinCollector);
        }
        pieceTable.m_pieces.Add(Plugin._resinCollector);

        // Rebuilds ObjectDB's lookup of items by name hash after the change.
        __instance.UpdateItemHashes();

    }
}
}
