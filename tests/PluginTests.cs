/*
 * Exercises the food plug-in end to end: each test copies its DLL and chosen data files into a
 * fresh temporary folder, loads it and runs the game's load, then checks the captured console log
 * and what the Jotunn item, piece, prefab and localization managers hold. Start removes Harmony
 * patches and resets Jotunn before every load, so each test sees only its own run. The assembly
 * attribute keeps tests sequential because that state and the redirected Console.Out are shared by
 * the whole process.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

// The stand-ins hold the game's state in statics, and the log is read from the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Harmony ID used both to unpatch before each load and to check whether a failed load left any
    /// patches behind.
    /// </summary>
    private const string PluginGUID = "com.mellano.valheimmexicanfood";
    /// <summary>
    /// Read from the test output folder when the class first initializes; tests pass these texts to
    /// Start as they are or edited, as with the bundle trimmed of its VikingComal lines.
    /// </summary>
    private static readonly string Foods = Shipped("foods.json"), Bundle = Shipped("mexicanfood");

    /// <summary>
    /// If a shipped file is not next to the test assembly, the static field initializer throws and
    /// every test in the class fails.
    /// </summary>
    private static string Shipped(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name));

    // Copies the plug-in's DLL to a folder of its own with these files (null: left out), loads it through the
    // loader stand-in, then runs the game's load. Returns what was logged. Each start begins unpatched and
    // with the modding library afresh, as a new run of the game would.
    private static string Start(string foodsJson, string bundle)
    {
        // A new unique folder per call, so a file left out by a null argument is truly absent and
        // not left over from an earlier start.
        string dir = Directory.CreateTempSubdirectory("mexicanfood").FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "MexicanFoodPlugin.dll"), Path.Combine(dir, "MexicanFoodPlugin.dll"));
        if (foodsJson != null) File.WriteAllText(Path.Combine(dir, "foods.json"), foodsJson);
        if (bundle != null) File.WriteAllText(Path.Combine(dir, "mexicanfood"), bundle);
        // Without unpatching, a second Start in the same test would stack patches, and the
        // HasAnyPatches check after the bad-JSON load would see the earlier run's patches.
        new Harmony(PluginGUID).UnpatchAll(PluginGUID);
        // Clears items, pieces and translations from any earlier start; the bad-JSON case expects
        // the comal token to come back untranslated.
        Jotunn.Main.Reset();
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // Everything written to the console during load is captured; the finally block puts the
        // real writer back even if loading throws.
        Console.SetOut(log);
        try
        {
            PluginLoader.Load(Path.Combine(dir, "MexicanFoodPlugin.dll"));
            VanillaGame.Load();
        }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// A token with no registered text comes back unchanged, which the bad-JSON case relies on.
    /// </summary>
    private static string Translate(string token, string language) => LocalizationManager.Instance.GetLocalization().Translate(token, language);

    private static void Near(Vector3 expected, Vector3 actual)
    {
        Vector3 d = expected - actual;
        // Sums the absolute differences on the three axes; an error of 0.0004 on each axis gives
        // 0.0012 and fails.
        Assert.True(Math.Abs(d.x) + Math.Abs(d.y) + Math.Abs(d.z) < 1e-3f, $"expected {expected}, got {actual}");
    }

    [Fact]
    public void StartLoadsFoodsAndRegistersTheirTextsAndTheStations()
    {
        string log = Start(Foods, Bundle);

        // The count of 3 shows every entry in the shipped foods.json was read.
        Assert.Contains("[Info] Valheim Mexican Food 0.4.0 cargado con 3 platillos en foods.json.", log);
        // Name and Description hold tokens, not text, so each is checked through Translate in both
        // languages.
        var config = ItemManager.Instance.GetItem("MF_Tacos").ItemConfig;
        string name = config.Name, description = config.Description;
        Assert.Equal("Meat Tacos", Translate(name, "English"));
        Assert.Equal("Tacos de carne", Translate(name, "Spanish"));
        Assert.Equal("Grilled meat folded in a warm flatbread.", Translate(description, "English"));
        Assert.Equal("Carne asada envuelta en una tortilla caliente.", Translate(description, "Spanish"));
        Assert.Equal("Viking Comal", Translate("$piece_mf_comal", "English"));
        Assert.Equal("Metate Vikingo", Translate("$piece_mf_metate", "Spanish"));
        Assert.StartsWith("Una piedra de moler", Translate("$piece_mf_metate_desc", "Spanish"));
    }

    [Fact]
    public void EachMissingOrBadFileLogsItsErrorAndStops()
    {
        // Without the bundle neither the loaded message nor the added count appears, so loading
        // stops before foods are read.
        string log = Start(Foods, null);
        Assert.Contains("[Error] No se encontro el AssetBundle 'mexicanfood'.", log);
        Assert.DoesNotContain("cargado", log);
        Assert.DoesNotContain("Platillos agregados", log);

        log = Start(null, Bundle);
        Assert.Matches(@"\[Error\] No se encontro .*foods\.json", log);
        Assert.DoesNotContain("Platillos agregados", log);

        // Truncated JSON: the parse error is logged, and the untranslated comal token and the
        // absence of patches show nothing was registered.
        log = Start("{ \"foods\": [ { \"id\": ", Bundle);
        Assert.Contains("[Error] Error leyendo foods.json: ", log);
        Assert.DoesNotContain("Platillos agregados", log);
        Assert.Equal("$piece_mf_comal", Translate("$piece_mf_comal", "English"));
        Assert.False(Harmony.HasAnyPatches(PluginGUID));

        // An empty object reads as zero foods, yet the stations' texts are still registered.
        log = Start("{}", Bundle);
        Assert.Contains("cargado con 0 platillos en foods.json.", log);
        Assert.Contains("[Info] Platillos agregados: 0", log);
        Assert.Equal("Comal Vikingo", Translate("$piece_mf_comal", "Spanish"));
    }

    [Fact]
    public void FoodsBecomeCookableItemsWithTheirModelAndStats()
    {
        Start(Foods, Bundle);

        // Items are added in the order the entries appear in the file.
        Assert.Equal(new[] { "MF_Tacos", "MF_Pozole", "MF_Tamales" }, ItemManager.Instance.Items.Select(i => i.ItemPrefab.name));
        CustomItem tacos = ItemManager.Instance.GetItem("MF_Tacos");
        Assert.Equal("piece_mf_comal", tacos.ItemConfig.CraftingStation);
        Assert.Equal(1, tacos.ItemConfig.MinStationLevel);
        Assert.Equal(2, ItemManager.Instance.GetItem("MF_Tamales").ItemConfig.MinStationLevel);
        Assert.Equal(2, tacos.ItemConfig.Amount);
        // Each requirement is rendered as amount, item name and recover flag.
        Assert.Equal(new[] { "1 CookedMeat True", "2 Mushroom True" }, tacos.ItemConfig.Requirements.Select(r => $"{r.Amount} {r.Item} {r.Recover}"));
        Assert.Equal("Tacos_icon", Assert.Single(tacos.ItemConfig.Icons).name);

        GameObject prefab = tacos.ItemPrefab;
        // The item is built on a vanilla food prefab: its LODGroup is removed and the lox mesh
        // renderer is disabled, while the model under attach/visual shows at a world scale of 0.8.
        Assert.Null(prefab.GetComponent<LODGroup>());
        Transform attach = prefab.transform.Find("attach"), visual = attach.Find("visual");
        Assert.False(attach.Find("lox_mesh").GetComponent<Renderer>().enabled);
        Assert.True(visual.GetComponent<Renderer>().enabled);
        Near(Vector3.one * 0.8f, visual.lossyScale);
        // The prefab ends with exactly one collider, a box on the root, raised 0.1 and sized 0.8.
        BoxCollider box = Assert.Single(prefab.GetComponentsInChildren<Collider>(true)) as BoxCollider;
        Assert.Same(prefab, box.gameObject);
        Near(new Vector3(0f, 0.1f, 0f), box.center);
        Near(Vector3.one * 0.8f, box.size);

        var shared = tacos.ItemDrop.m_itemData.m_shared;
        Assert.Equal((40f, 30f, 0f, 3f, 1500f, 0.5f, 20), (shared.m_food, shared.m_foodStamina, shared.m_foodEitr, shared.m_foodRegen, shared.m_foodBurnTime, shared.m_weight, shared.m_maxStackSize));
        // The base prefab keeps its own stats and visible mesh, so the new item's changes did not
        // reach it.
        var vanilla = PrefabManager.Instance.GetPrefab("CookedLoxMeat");
        Assert.Equal((50f, 1800f), (vanilla.GetComponent<ItemDrop>().m_itemData.m_shared.m_food, vanilla.GetComponent<ItemDrop>().m_itemData.m_shared.m_foodBurnTime));
        Assert.True(vanilla.transform.Find("attach").Find("lox_mesh").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void ComalIsAStationWithCopiedFireAndMetateExtendsIt()
    {
        Start(Foods, Bundle);

        CustomPiece comal = PieceManager.Instance.GetPiece("piece_mf_comal");
        Assert.Equal(("Hammer", "piece_workbench"), (comal.PieceConfig.PieceTable, comal.PieceConfig.CraftingStation));
        Assert.Equal(new[] { "10 Wood", "6 Stone", "4 Flint" }, comal.PieceConfig.Requirements.Select(r => $"{r.Amount} {r.Item}"));
        GameObject prefab = comal.PiecePrefab;
        var station = prefab.GetComponent<CraftingStation>();
        // Tuple order: name token, roof required, fire required, basic recipes shown, build range.
        Assert.Equal(("$piece_mf_comal", false, false, false, 0f), (station.m_name, station.m_craftRequireRoof, station.m_craftRequireFire, station.m_showBasicRecipies, station.m_rangeBuild));
        var cauldron = PrefabManager.Instance.GetPrefab("piece_cauldron").GetComponent<CraftingStation>();
        // Assert.Same checks the effect lists are the cauldron's own instances, not equal copies.
        Assert.Same(cauldron.m_craftItemEffects, station.m_craftItemEffects);
        Assert.Same(cauldron.m_craftItemDoneEffects, station.m_craftItemDoneEffects);

        Transform visual = prefab.transform.Find("visual");
        // Renderers under "new" are all off; the one solid collider sits on visual, alongside at
        // least one trigger.
        Assert.All(prefab.transform.Find("new").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
        Assert.Contains(colliders, c => c.isTrigger);
        Assert.Same(visual.gameObject, Assert.Single(colliders, c => !c.isTrigger).gameObject);
        var wear = prefab.GetComponent<WearNTear>();
        // The new, worn and broken states all point to the same visual object.
        Assert.All(new[] { wear.m_new, wear.m_worn, wear.m_broken }, go => Assert.Same(visual.gameObject, go));

        // The in-use object is a copied fire named mf_fire under visual, inactive, with no
        // colliders, scaled 0.45 and on layer 0.
        GameObject fire = station.m_inUseObject;
        Assert.Equal("mf_fire", fire.name);
        Assert.Same(visual, fire.transform.parent);
        Assert.False(fire.activeSelf);
        Assert.Empty(fire.GetComponentsInChildren<Collider>(true));
        Near(Vector3.one * 0.45f, fire.transform.localScale);
        Assert.Equal(0, fire.layer);

        CustomPiece metate = PieceManager.Instance.GetPiece("piece_mf_metate");
        Assert.Equal("piece_mf_comal", metate.PieceConfig.ExtendStation);
        Assert.NotNull(metate.PiecePrefab.GetComponent<WearNTear>());
        // The metate also gets WearNTear, with its new state pointing at its own visual.
        Assert.Same(metate.PiecePrefab.transform.Find("visual").gameObject, metate.PiecePrefab.GetComponent<WearNTear>().m_new);
    }

    [Fact]
    public void BadFoodsAndAMissingComalAreSkippedAndTheRestAdded()
    {
        // Six entries, one per case: disabled, no id, no asset, asset missing from the bundle,
        // unknown base prefab, and one valid food.
        string foods = @"{ ""foods"": [
            { ""id"": ""MF_Off"", ""asset"": ""Tacos"", ""enabled"": false, ""name"": { ""English"": ""Off"" } },
            { ""asset"": ""Tacos"" },
            { ""id"": ""MF_NoAsset"" },
            { ""id"": ""MF_Sopes"", ""asset"": ""Sopes"" },
            { ""id"": ""MF_BadBase"", ""asset"": ""Tacos"", ""basePrefab"": ""NoSuchPrefab"" },
            { ""id"": ""MF_Good"", ""asset"": ""Tacos"" } ] }";
        // Dropping the lines that start with VikingComal removes the comal's asset from the bundle
        // text.
        string bundle = string.Join("\n", Bundle.Split('\n').Where(l => !l.StartsWith("VikingComal")));

        string log = Start(foods, bundle);

        // Splitting on the message and subtracting one counts its occurrences: one each for the
        // entries without id and without asset.
        Assert.Equal(2, log.Split("[Warning] Hay un platillo sin 'id' o sin 'asset' en foods.json; se omite.").Length - 1);
        Assert.Contains("[Warning] MF_Sopes: no hay modelo o icono 'Sopes' en el AssetBundle todavia; se omite.", log);
        Assert.Contains("[Error] No se pudo crear MF_BadBase (base: NoSuchPrefab).", log);
        Assert.Contains("[Warning] No hay modelo o icono 'VikingComal' en el AssetBundle; no se agrega el comal.", log);
        Assert.Contains("[Info] Platillos agregados: 1", log);
        Assert.Equal("MF_Good", Assert.Single(ItemManager.Instance.Items).ItemPrefab.name);
        // The metate is still added when the comal is not.
        Assert.Equal("piece_mf_metate", Assert.Single(PieceManager.Instance.Pieces).PiecePrefab.name);
        // The disabled entry adds no item, but its name translation is still registered.
        Assert.Equal("Off", Translate("$item_mf_off", "English"));
    }

    [Fact]
    public void FoodLiesFlatOnTheHorizontalStandsTopPlusItsOffset()
    {
        Start(Foods, Bundle);
        ItemStand stand = VanillaGame.HorizontalStand;
        Bounds board = stand.transform.Find("board").GetComponent<Renderer>().bounds;

        // The stand looks items up by the stable hash of the prefab name.
        stand.SetVisualItem("MF_Tacos".GetStableHashCode());

        Transform visual = stand.VisualItem.transform.Find("visual");
        Bounds model = visual.GetComponent<Renderer>().bounds;
        // The bottom center of the model's bounds must sit on the top center of the board, raised
        // 0.02.
        Near(new Vector3(board.center.x, board.max.y + 0.02f, board.center.z), new Vector3(model.center.x, model.min.y, model.center.z));
        Near(Vector3.up, visual.up);
        // The visual stays upright and its forward is yawed 45 degrees about the vertical axis.
        Near(Quaternion.Euler(new Vector3(0f, 45f, 0f)) * new Vector3(0f, 0f, 1f), visual.rotation * new Vector3(0f, 0f, 1f));
    }

    [Fact]
    public void WallStandOnlyRotatesAndOffsetsAndForeignItemsAreLeftAlone()
    {
        Start(Foods, Bundle);
        ItemStand wall = VanillaGame.WallStand;

        wall.SetVisualItem("MF_Tamales".GetStableHashCode());

        Transform shown = wall.VisualItem.transform, visual = shown.Find("visual");
        // On the wall stand the visual is only moved 0.1 along world X and turned 90 degrees about
        // the shown item's Y axis.
        Near(shown.position + new Vector3(0.1f, 0f, 0f), visual.position);
        Quaternion expected = shown.rotation * Quaternion.Euler(new Vector3(0f, 90f, 0f));
        Near(expected * Vector3.up, visual.up);
        Near(expected * new Vector3(0f, 0f, 1f), visual.rotation * new Vector3(0f, 0f, 1f));

        // An item not made by the plug-in keeps its visual's local offset of 0.3, so the placement
        // logic leaves foreign items alone.
        var other = new GameObject("OtherModFood");
        var otherVisual = new GameObject("visual");
        otherVisual.transform.SetParent(other.transform, false);
        otherVisual.transform.localPosition = new Vector3(0f, 0.3f, 0f);
        VanillaGame.Items.Add(other);
        VanillaGame.HorizontalStand.SetVisualItem("OtherModFood".GetStableHashCode());
        Near(new Vector3(0f, 0.3f, 0f), VanillaGame.HorizontalStand.VisualItem.transform.Find("visual").localPosition);
    }
}
