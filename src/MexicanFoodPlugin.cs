using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace ValheimMexicanFood
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class MexicanFoodPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.mellano.valheimmexicanfood";
        public const string PluginName = "Valheim Mexican Food";
        public const string PluginVersion = "0.4.0";

        // Adjustments in the ItemStand for each food. Shared with ItemStandPatch.
        internal static readonly Dictionary<int, (string name, Vector3 offset, Vector3 rotation)> StandAdjust =
            new Dictionary<int, (string name, Vector3 offset, Vector3 rotation)>();

        private class FoodFile { public List<FoodDef> foods = new List<FoodDef>(); }
        private class FoodDef
        {
            public string id;
            public string asset;
            public float health;
            public float stamina;
            public float eitr;
            public float regen;
            // Localization key derived from the id: used for the item tokens ($item_...)
            // and for the translations taken from the JSON "name"/"description" fields.
            public string LocKey => "item_" + id.ToLower();

            // Toggle for enabling/disabling a food from the JSON without removing
            // it from the file (useful for debugging foods one at a time).
            public bool enabled = true;
            // Vanilla prefab borrowed so all the behaviour of cooked food works
            // (eating, healing, stamina...). Defaults to CookedLoxMeat.
            public string basePrefab = "CookedLoxMeat";
            // Cooking station and its minimum level.
            public string station = "piece_cauldron";
            public int stationLevel = 1;
            // Buff duration once eaten (seconds).
            public float duration = 1800f;
            // Scale for the replaced visual (in case a piece looks too big or small).
            public float scale = 1f;
            // Adjustment of the model on the ItemStand: offset and rotation in degrees.
            public float[] standOffset = new float[3];
            public float[] standRotation = new float[3];
            // Weight per item.
            public float weight = 1f;
            // Maximum per inventory slot and units per craft.
            public int stack = 10;
            public int craftAmount = 1;
            public List<Ingredient> recipe = new List<Ingredient>();
            public Dictionary<string, string> name = new Dictionary<string, string>();
            public Dictionary<string, string> description = new Dictionary<string, string>();
        }
        private class Ingredient { public string item; public int amount = 1; }

        private List<FoodDef> foods = new List<FoodDef>();
        private AssetBundle bundle;

        private void Awake()
        {
            string dir = Path.GetDirectoryName(Info.Location);

            // AssetBundle with the models and icons (created in Unity).
            bundle = AssetUtils.LoadAssetBundle(Path.Combine(dir, "mexicanfood"));
            if (bundle == null)
            {
                Jotunn.Logger.LogError("No se encontro el AssetBundle 'mexicanfood'.");
                return;
            }

            // JSON with the list of foods.
            string jsonPath = Path.Combine(dir, "foods.json");
            if (!File.Exists(jsonPath))
            {
                Jotunn.Logger.LogError("No se encontro " + jsonPath);
                return;
            }

            try
            {
                var file = JsonConvert.DeserializeObject<FoodFile>(File.ReadAllText(jsonPath));
                // A JSON that is null or has no "foods" leaves the list empty. Translations, the
                // patch and the stations are still set up.
                if (file?.foods != null) foods = file.foods;
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError("Error leyendo foods.json: " + ex.Message);
                // Returning here, as in the two checks above, skips the patch and all prefab
                // registration.
                return;
            }

            AddTranslations();

            // Adjusts how the ItemStand displays the foods (see ItemStandPatch).
            try { new Harmony(PluginGUID).PatchAll(typeof(ItemStandPatch)); }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("No se pudo ajustar el soporte de objetos: " + ex.Message); }

            // Prefabs must be added once the game is loaded.
            PrefabManager.OnVanillaPrefabsAvailable += AddFoods;
            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} cargado con {foods.Count} platillos en foods.json.");
        }

        // Adds the strings to the localization.
        // Each food carries its own dictionary of names and descriptions in the JSON.
        private void AddTranslations()
        {
            var loc = LocalizationManager.Instance.GetLocalization();

            var byLanguage = new Dictionary<string, Dictionary<string, string>>();
            foreach (var food in foods)
            {
                // LocKey calls ToLower on the id, so a null id would throw. These entries are
                // skipped, as AddFood skips them too.
                if (string.IsNullOrEmpty(food.id)) continue;
                // LocKey is lowercase, so ids differing only by case share one key, and the later
                // food overwrites the earlier text. Disabled foods are still translated.
                foreach (var kv in food.name) Get(byLanguage, kv.Key)[food.LocKey] = kv.Value;
                foreach (var kv in food.description) Get(byLanguage, kv.Key)[food.LocKey + "_desc"] = kv.Value;
            }

            // Comal and metate: hardcoded (independent of the JSON).
            Get(byLanguage, "English")["piece_mf_comal"] = "Viking Comal";
            Get(byLanguage, "English")["piece_mf_comal_desc"] = "A stone hearth with a wide griddle and a work table. Cook the dishes of the south here.";
            Get(byLanguage, "Spanish")["piece_mf_comal"] = "Comal Vikingo";
            Get(byLanguage, "Spanish")["piece_mf_comal_desc"] = "Un fogón de piedra con un comal ancho y una mesa de trabajo. Aquí se cocinan los platillos del sur.";
            Get(byLanguage, "English")["piece_mf_metate"] = "Viking Metate";
            Get(byLanguage, "English")["piece_mf_metate_desc"] = "A carved grinding stone. Place it near the Viking Comal to cook more elaborate dishes.";
            Get(byLanguage, "Spanish")["piece_mf_metate"] = "Metate Vikingo";
            Get(byLanguage, "Spanish")["piece_mf_metate_desc"] = "Una piedra de moler tallada. Ponla cerca del Comal Vikingo para cocinar platillos más elaborados.";

            foreach (var kv in byLanguage)
            {
                string lang = kv.Key;
                // AddTranslation takes the language by ref, and a foreach variable cannot be
                // passed by ref, hence the local copy.
                loc.AddTranslation(ref lang, kv.Value);
            }
        }

        private static Dictionary<string, string> Get(Dictionary<string, Dictionary<string, string>> d, string lang)
        {
            // Creates the per-language table on first use.
            if (!d.TryGetValue(lang, out var inner)) d[lang] = inner = new Dictionary<string, string>();
            return inner;
        }

        private void AddFoods()
        {
            // Unsubscribed first, so the stations and foods are registered only once even if the
            // event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddFoods;

            // The comal and the metate for the dishes.
            try { Stations.AddStations(bundle); }
            catch (System.Exception ex) { Jotunn.Logger.LogError($"Error creando el comal/metate: {ex}"); }

            int added = 0;
            foreach (var food in foods)
            {
                // Disabled foods are never built, but their translations were already registered.
                if (!food.enabled) continue;
                if (AddFood(food)) added++;
            }
            Jotunn.Logger.LogInfo($"Platillos agregados: {added}");
        }

        // Creates a cookable food: replaces the appearance of a vanilla prefab
        // with the asset from the AssetBundle and defines the recipe, cooking
        // station and effects.
        private bool AddFood(FoodDef def)
        {
            // Checked before LocKey and the hash are used. A null id would throw in both.
            if (string.IsNullOrEmpty(def.id) || string.IsNullOrEmpty(def.asset))
            {
                Jotunn.Logger.LogWarning("Hay un platillo sin 'id' o sin 'asset' en foods.json; se omite.");
                return false;
            }

            // Model and icon: if the AssetBundle still doesn't have this asset,
            // the food is skipped with a warning (may be added later).
            GameObject model = bundle.LoadAsset<GameObject>(def.asset);
            Sprite icon = bundle.LoadAsset<Sprite>(def.asset + "_icon");
            if (model == null || icon == null)
            {
                Jotunn.Logger.LogWarning($"{def.id}: no hay modelo o icono '{def.asset}' en el AssetBundle todavia; se omite.");
                return false;
            }

            // Recipe: one requirement per ingredient, recovered when the item is dismantled.
            var requirements = new List<RequirementConfig>();
            foreach (var ing in def.recipe)
            {
                if (string.IsNullOrEmpty(ing.item)) continue;
                requirements.Add(new RequirementConfig(ing.item, ing.amount, 0, true));
            }

            // Name and description are localization tokens; the JSON translations
            // are registered in AddTranslations.
            var itemConfig = new ItemConfig
            {
                Name = "$" + def.LocKey,
                Description = "$" + def.LocKey + "_desc",
                CraftingStation = def.station,
                MinStationLevel = def.stationLevel,
                Icons = new[] { icon },
                Requirements = requirements.ToArray(),
                Amount = def.craftAmount,
            };

            var custom = new CustomItem(def.id, def.basePrefab, itemConfig);
            if (!custom.IsValid())
            {
                Jotunn.Logger.LogError($"No se pudo crear {def.id} (base: {def.basePrefab}).");
                return false;
            }

            // Replaces the visuals of the prefab with the asset's model.
            ReplaceVisual(custom.ItemPrefab, model, def.scale);

            // Adjustment for the ItemStand, keyed by the prefab's hash (the ItemStand knows it).
            StandAdjust[def.id.GetStableHashCode()] = (def.id, ToVec(def.standOffset), ToVec(def.standRotation));

            // Effects, weight and stack from the JSON.
            var shared = custom.ItemDrop.m_itemData.m_shared;
            // These overwrite the base prefab's values. A food missing from the JSON gets 0 for
            // the stats and the defaults from FoodDef for the rest.
            shared.m_food = def.health;
            shared.m_foodStamina = def.stamina;
            shared.m_foodEitr = def.eitr;
            shared.m_foodRegen = def.regen;
            shared.m_foodBurnTime = def.duration;
            shared.m_maxStackSize = def.stack;
            shared.m_weight = def.weight;

            ItemManager.Instance.AddItem(custom);
            Jotunn.Logger.LogInfo("Platillo agregado: " + def.id);
            return true;
        }

        // Converts a JSON array [x, y, z] into a Vector3; zero if it's not there or it has the wrong size.
        private static Vector3 ToVec(float[] a)
        {
            // Extra elements beyond the third are ignored.
            if (a == null || a.Length < 3) return Vector3.zero;
            return new Vector3(a[0], a[1], a[2]);
        }

        // Replaces the prefab's original visual with the asset from the AssetBundle.
        private static void ReplaceVisual(GameObject prefab, GameObject model, float scale)
        {
            // Remembers the vanilla shader of the prefab; if it is "Standard" it is
            // reused on the model's materials, and only the model's textures are moved over.
            Shader vanillaShader = null;
            // The first renderer with a material and shader decides. If none has one,
            // vanillaShader stays null and the model keeps its own shaders.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null)
                {
                    vanillaShader = renderer.sharedMaterial.shader;
                    break;
                }
            }

            // The LOD group would switch the original renderers back on.
            // We delete it rather than disabling it so the two models don't overlap.
            LODGroup lod = prefab.GetComponent<LODGroup>();
            // DestroyImmediate, because a deferred Destroy would leave the group in place while
            // this method is still working on the prefab.
            if (lod != null) Object.DestroyImmediate(lod);

            // Hides and removes the original geometry.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) renderer.enabled = false;

            // Every collider goes, so the box built below is the only one. If the model has no
            // meshes, the item is left with no collider.
            foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
                if (col != null) Object.DestroyImmediate(col, true);

            var inst = Object.Instantiate(model, prefab.transform);
            inst.name = "visual";
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            inst.transform.localScale = Vector3.one * scale;
            inst.SetActive(true);
            // The new model uses the prefab's layer, so it is rendered and hit like the original.
            foreach (var t in inst.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;

            // Some prefabs hold the item on an "attach" transform, usually with a different
            // scale than the root. We fix the scale afterwards so the JSON's "scale" is honoured.
            var attach = prefab.transform.Find("attach");
            if (attach != null)
            {
                // Parented without keeping world position, then reset to sit exactly on attach.
                inst.transform.SetParent(attach, false);
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;

                Vector3 a = attach.lossyScale, r = prefab.transform.lossyScale;
                // Ratio of the attach scale to the root scale, per axis. Example: attach
                // lossyScale 0.5 under a root of 1 gives 0.5, so a JSON scale of 1 becomes a local
                // scale of 2 and the model ends up the same size as when parented to the root.
                // Axes at or below 0.0001 keep the earlier local scale instead of dividing by near
                // zero.
                var attachScale = new Vector3(a.x / r.x, a.y / r.y, a.z / r.z);
                if (attachScale.x > 0.0001f && attachScale.y > 0.0001f && attachScale.z > 0.0001f)
                    inst.transform.localScale = new Vector3(scale / attachScale.x, scale / attachScale.y, scale / attachScale.z);

                Jotunn.Logger.LogInfo($"[visual] {prefab.name}: escala de attach={attachScale}");
            }

            // Item collider: encloses the whole model, in the prefab's local space.
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            // Stays false when no MeshFilter has a mesh, and then no collider is added.
            bool hasBounds = false;
            Bounds local = new Bounds();
            foreach (var mf in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Maps mesh space into the prefab's local space, so rotated or scaled children are
                // measured correctly.
                Matrix4x4 m = toLocal * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0..7 visits all
                    // eight corners of the mesh box. Example: i = 5 (binary 101) gives (+x, -y,
                    // +z).
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The first corner starts the bounds at zero size, so the default Bounds at
                    // the origin is never counted.
                    if (!hasBounds) { local = new Bounds(p, Vector3.zero); hasBounds = true; }
                    else local.Encapsulate(p);
                }
            }
            if (hasBounds)
            {
                var col = prefab.AddComponent<BoxCollider>();
                col.center = local.center;
                col.size = local.size;
            }

            // Each renderer gets copies of its materials with the shader and textures restored.
            // The shader is compared by name.
            foreach (var renderer in inst.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Copies, so the materials shared from the AssetBundle are never modified.
                    var m = new Material(mats[i]);
                    if (vanillaShader != null && vanillaShader.name == "Standard") m.shader = vanillaShader;
                    // Textures are reapplied from the original material because swapping the
                    // shader above can drop them.
                    if (m.HasProperty("_MainTex") && mats[i].HasProperty("_MainTex")) m.SetTexture("_MainTex", mats[i].GetTexture("_MainTex"));
                    if (m.HasProperty("_BumpMap") && mats[i].HasProperty("_BumpMap")) m.SetTexture("_BumpMap", mats[i].GetTexture("_BumpMap"));
                    // The tint is set to white so the texture isn't mixed with another color.
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                    mats[i] = m;
                }
                renderer.sharedMaterials = mats;
                Jotunn.Logger.LogInfo($"[visual] {prefab.name}: shader=" + renderer.sharedMaterial?.shader?.name + " (vanilla: " + vanillaShader?.name + ")");
            }
        }
    }

    // ---- Comal and metate ----
    // The comal is a crafting station built with the hammer; recipes can name it as their
    // CraftingStation. The metate is an extension piece that is placed next to the comal.
    internal static class Stations
    {
        public const string ComalId = "piece_mf_comal";
        public const string MetateId = "piece_mf_metate";

        public static void AddStations(AssetBundle bundle)
        {
            AddComal(bundle);
            AddMetate(bundle);
        }

        private static RequirementConfig Req(string item, int amount)
        {
            // Recover = true returns these materials when the piece is dismantled.
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        private static void AddComal(AssetBundle bundle)
        {
            var model = bundle.LoadAsset<GameObject>("VikingComal");
            var icon = bundle.LoadAsset<Sprite>("VikingComal_icon");
            if (model == null || icon == null)
            {
                Jotunn.Logger.LogWarning("No hay modelo o icono 'VikingComal' en el AssetBundle; no se agrega el comal.");
                return;
            }

            // Cloned from the workbench so the piece keeps its CraftingStation.
            var config = new PieceConfig
            {
                Name = "$piece_mf_comal",
                Description = "$piece_mf_comal_desc",
                PieceTable = "Hammer",
                Category = "Crafting",
                CraftingStation = "piece_workbench",
                Icon = icon,
                Requirements = new[] { Req("Wood", 10), Req("Stone", 6), Req("Flint", 4) },
            };

            var piece = new CustomPiece(ComalId, "piece_workbench", config);
            if (!piece.IsValid()) { Jotunn.Logger.LogError("No se pudo crear el comal."); return; }

            GameObject prefab = piece.PiecePrefab;
            GameObject visual = ReplacePieceVisual(prefab, model);

            // The comal is a crafting station: from here you open the window with the food recipes.
            // It requires neither a roof nor a fire to craft.
            var station = prefab.GetComponent<CraftingStation>();
            if (station != null)
            {
                station.m_name = "$piece_mf_comal";
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;
                station.m_showBasicRecipies = false; // only the recipes that use this station
                station.m_rangeBuild = 0f;           // doesn't provide a building area
                // Crafting effects copied from the vanilla cauldron.
                var cauldron = PrefabManager.Instance.GetPrefab("piece_cauldron");
                var cauldronStation = cauldron != null ? cauldron.GetComponent<CraftingStation>() : null;
                if (cauldronStation != null)
                {
                    station.m_craftItemEffects = cauldronStation.m_craftItemEffects;
                    station.m_craftItemDoneEffects = cauldronStation.m_craftItemDoneEffects;
                }

                // The station turns its m_inUseObject on while it is in use;
                // we copy the fire from fire_pit onto the model's "FirePoint" and use it as that object.
                GameObject fire = MakeFire(visual.transform);
                if (fire != null)
                {
                    // Looked up by reflection. If the field is absent, the fire stays as a plain,
                    // inactive child.
                    var field = AccessTools.Field(typeof(CraftingStation), "m_inUseObject");
                    if (field != null) field.SetValue(station, fire);
                    else Jotunn.Logger.LogWarning("CraftingStation no tiene m_inUseObject; el fuego no se conectara.");
                    // Starts off, so the fire shows only while the station is in use.
                    fire.SetActive(false); // the CraftingStation turns it on when someone uses it
                }
            }

            PieceManager.Instance.AddPiece(piece);
            Jotunn.Logger.LogInfo("Estacion agregada: Viking Comal");
        }

        private static void AddMetate(AssetBundle bundle)
        {
            var model = bundle.LoadAsset<GameObject>("VikingMetate");
            var icon = bundle.LoadAsset<Sprite>("VikingMetate_icon");
            if (model == null || icon == null)
            {
                Jotunn.Logger.LogWarning("No hay modelo o icono 'VikingMetate' en el AssetBundle; no se agrega el metate.");
                return;
            }

            // Extension piece: cloned from a workbench extension and attached to the comal (ExtendStation).
            var config = new PieceConfig
            {
                Name = "$piece_mf_metate",
                Description = "$piece_mf_metate_desc",
                PieceTable = "Hammer",
                Category = "Crafting",
                CraftingStation = "piece_workbench",
                ExtendStation = ComalId,
                Icon = icon,
                Requirements = new[] { Req("Stone", 6), Req("Copper", 2) },
            };

            var piece = new CustomPiece(MetateId, "piece_workbench_ext1", config);
            if (!piece.IsValid()) { Jotunn.Logger.LogError("No se pudo crear el metate."); return; }

            ReplacePieceVisual(piece.PiecePrefab, model);
            PieceManager.Instance.AddPiece(piece);
            Jotunn.Logger.LogInfo("Estacion agregada: Viking Metate");
        }

        // Replaces a piece's visual with the model from the AssetBundle, keeping the cloned vanilla prefab
        // as a base so the piece keeps its behaviour. Returns the visual.
        private static GameObject ReplacePieceVisual(GameObject prefab, GameObject model)
        {
            // The LOD group would switch the original renderers back on,
            // so we delete it rather than disabling it.
            var lod = prefab.GetComponent<LODGroup>();
            if (lod != null) Object.DestroyImmediate(lod);

            // Hides and removes the original geometry (and its colliders), EXCEPT the colliders marked
            // as triggers.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) renderer.enabled = false;

            foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
                if (col != null && !col.isTrigger) Object.DestroyImmediate(col, true);

            var inst = Object.Instantiate(model, prefab.transform);
            inst.name = "visual";
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            inst.transform.localScale = Vector3.one;
            inst.SetActive(true);
            foreach (var t in inst.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
            // Enabled explicitly, in case renderers in the bundle model are stored disabled.
            foreach (var renderer in inst.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;

            // Collider covering the whole model, added to the visual.
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            bool hasBounds = false;
            Bounds local = new Bounds();
            foreach (var mf in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Matrix4x4 m = toLocal * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (!hasBounds) { local = new Bounds(p, Vector3.zero); hasBounds = true; }
                    else local.Encapsulate(p);
                }
            }
            if (hasBounds)
            {
                // Placed on the visual rather than the prefab root, so it sits with the model.
                var col = inst.AddComponent<BoxCollider>();
                // The visual sits at zero position, identity rotation and unit scale under the
                // prefab, so both spaces coincide and the size carries over unchanged.
                col.center = inst.transform.InverseTransformPoint(prefab.transform.TransformPoint(local.center));
                col.size = local.size;
            }

            // WearNTear switches between new/worn/broken visuals; all of them point to the new model.
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_new = inst;
                wear.m_worn = inst;
                wear.m_broken = inst;
            }

            return inst;
        }

        // Copies the fire from fire_pit onto the model's FirePoint (or its center if there is none).
        // Returns the fire without colliders or gameplay components, or null if none was found.
        private static GameObject MakeFire(Transform visual)
        {
            Transform anchor = null;
            foreach (var t in visual.GetComponentsInChildren<Transform>(true))
                if (t.name == "FirePoint") { anchor = t; break; }
            if (anchor == null)
            {
                Jotunn.Logger.LogWarning("El modelo del comal no tiene 'FirePoint'; se pone el fuego al centro.");
                anchor = visual;
            }

            var fireSource = PrefabManager.Instance.GetPrefab("fire_pit");
            var fp = fireSource != null ? fireSource.GetComponent<Fireplace>() : null;
            // Prefers m_enabledObjectHigh and falls back to m_enabledObject.
            GameObject root = null;
            if (fp != null)
            {
                foreach (var name in new[] { "m_enabledObjectHigh", "m_enabledObject" })
                {
                    var field = AccessTools.Field(typeof(Fireplace), name);
                    // A field that is missing, of another type or holding null is skipped in
                    // favour of the next name.
                    if (field != null && field.GetValue(fp) is GameObject go && go != null) { root = go; break; }
                }
            }
            if (root == null)
            {
                Jotunn.Logger.LogWarning("No se encontro el fuego de 'fire_pit'; el comal no tendra fuego.");
                return null;
            }

            GameObject fire = Object.Instantiate(root, anchor, false);
            fire.name = "mf_fire";
            fire.transform.localPosition = Vector3.zero;
            fire.transform.localRotation = Quaternion.identity;

            // Uniform scale relative to the model's FirePoint.
            Vector3 s = anchor.lossyScale;
            // Scale that gives the fire a world size of 0.45 whatever the FirePoint's scale.
            // Example: anchor lossyScale (1.5, 1.5, 1.5) gives 0.3, and 1.5 × 0.3 = 0.45. The
            // largest axis is used and clamped to 0.0001 to avoid dividing by zero.
            float rel = 0.45f / Mathf.Max(0.0001f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
            fire.transform.localScale = Vector3.one * rel;

            // Removes colliders, damage/effect areas, smoke spawners and network components:
            // the fire is only visual.
            foreach (var c in fire.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string type = c.GetType().Name;
                // These are matched by type name, so a subclass with another name is kept. Any
                // Collider subtype is removed.
                if (c is Collider || type == "EffectArea" || type == "Aoe" || type == "SmokeSpawner" || type == "ZNetView" || type == "ZSyncTransform")
                    Object.DestroyImmediate(c, true);
            }

            // The whole fire goes to the default layer.
            int defaultLayer = LayerMask.NameToLayer("Default");
            // The fire's original layers are overwritten.
            foreach (var t in fire.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = defaultLayer;

            Jotunn.Logger.LogInfo($"[comal] fuego copiado de fire_pit ({root.name}), escala {rel:0.00}");
            return fire;
        }
    }

    // ---- ItemStand support ----
    // After the stand shows an item, our foods' "visual" subtree is reset, laid flat on
    // horizontal stands and then moved and rotated with the per-food adjustment.
    [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    internal static class ItemStandPatch
    {
        /// <summary>
        /// If the field is missing, VisualItemField is null and the postfix does nothing.
        /// </summary>
        private static readonly FieldInfo VisualItemField = AccessTools.Field(typeof(ItemStand), "m_visualItem");

        private static void Postfix(ItemStand __instance, int itemHash)
        {
            if (VisualItemField == null) return;
            // Only items registered by AddFood are touched. Other items on the stand keep their
            // vanilla placement.
            if (!MexicanFoodPlugin.StandAdjust.TryGetValue(itemHash, out var adj)) return;
            var visual = VisualItemField.GetValue(__instance) as GameObject;
            if (visual == null) return;

            // The whole model lives in a child transform called "visual" inside the prefab.
            Transform t = null;
            // Takes the first transform named "visual" in depth-first order, including the root
            // itself.
            foreach (var x in visual.GetComponentsInChildren<Transform>(true))
                if (x.name == "visual") { t = x; break; }
            if (t == null) return;

            // Resets the model's local position and rotation.
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;

            // Measures only the stand's own renderers; everything under the displayed item is
            // excluded. Without a measurable stand, nothing is flattened or laid down.
            bool hasStandBounds = TryBounds(__instance.transform, visual.transform, out Bounds stand);

            // If the stand itself is flatter than it is wide (lying horizontally), the model is
            // turned so its up axis points to world up, keeping its yaw.
            bool flatten = hasStandBounds && stand.size.y < Mathf.Min(stand.size.x, stand.size.z);
            // The world-space correction is multiplied on the left, so only the tilt changes and
            // the heading is kept.
            if (flatten) t.rotation = Quaternion.FromToRotation(t.up, Vector3.up) * t.rotation;

            // We add our own rotation (the JSON uses degrees).
            t.rotation = t.rotation * Quaternion.Euler(adj.rotation);

            // We lay it on the stand: bottom of the model on top of the stand, centered on it...
            if (flatten && TryBounds(t, null, out Bounds fixedBounds))
            {
                var goal = new Vector3(stand.center.x, stand.max.y, stand.center.z);
                var current = new Vector3(fixedBounds.center.x, fixedBounds.min.y, fixedBounds.center.z);
                // Shifts by the gap between the model's bottom centre and the stand's top centre.
                t.position += goal - current;
            }

            // ...and then we add the JSON offset.
            t.position += adj.offset;
            Jotunn.Logger.LogInfo($"[soporte] {adj.name}: offset={adj.offset}, rotacion={adj.rotation}");
        }

        // Bounds (world) of the enabled renderers under "root", excluding anything under "exclude"
        // and particle renderers.
        private static bool TryBounds(Transform root, Transform exclude, out Bounds bounds)
        {
            bounds = new Bounds();
            bool has = false;
            // Without the includeInactive flag, renderers on inactive objects are skipped.
            // Disabled ones are skipped below.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (exclude != null && r.transform.IsChildOf(exclude)) continue;
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                if (!has) { bounds = r.bounds; has = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return has;
        }
    }
}
