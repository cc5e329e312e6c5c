// The start: does the loader's part (loads the plug-in DLL from this program's folder, so that Awake reads the
// foods.json and mexicanfood shipped beside it), then the game's (its load raises OnVanillaPrefabsAvailable),
// then the player's (each food on the horizontal item stand), printing what the game would show.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        // PluginLoader.Load runs the plug-in's Awake. Only after that does VanillaGame.Load raise
        // OnVanillaPrefabsAvailable, so any handler added in Awake is already there to receive it.
        PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "MexicanFoodPlugin.dll"));
        VanillaGame.Load();

        CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
        // Translate falls back to English and then to the token itself, so a food with no Spanish
        // text shows its English name on both sides.
        string Names(string token) => $"{loc.Translate(token, "English")} / {loc.Translate(token, "Spanish")}";
        string Requirements(RequirementConfig[] reqs) => string.Join(", ", reqs.Select(r => $"{r.Amount} {r.Item}"));

        Console.WriteLine();
        foreach (CustomItem item in ItemManager.Instance.Items)
        {
            ItemConfig c = item.ItemConfig;
            var s = item.ItemDrop.m_itemData.m_shared;
            Console.WriteLine($"{item.ItemPrefab.name}: {Names(c.Name)}; station {c.CraftingStation} level {c.MinStationLevel}; {Requirements(c.Requirements)} -> {c.Amount}");
            Console.WriteLine($"  health {s.m_food}, stamina {s.m_foodStamina}, eitr {s.m_foodEitr}, regen {s.m_foodRegen}, duration {s.m_foodBurnTime} s, weight {s.m_weight}, stack {s.m_maxStackSize}");
        }
        foreach (CustomPiece piece in PieceManager.Instance.Pieces)
        {
            PieceConfig c = piece.PieceConfig;
            Console.WriteLine($"{piece.PiecePrefab.name}: {Names(c.Name)}; built at {c.CraftingStation}{(c.ExtendStation != null ? ", extends " + c.ExtendStation : "")}; {Requirements(c.Requirements)}");
            // Null for a piece cloned from a prefab that has no CraftingStation; such a piece gets
            // no second line.
            var station = piece.PiecePrefab.GetComponent<CraftingStation>();
            if (station != null)
                Console.WriteLine($"  needs roof: {station.m_craftRequireRoof}, needs fire: {station.m_craftRequireFire}, in-use object: {station.m_inUseObject?.name ?? "none"}");
        }

        Console.WriteLine();
        ItemStand stand = VanillaGame.HorizontalStand;
        // Renderer bounds are in world space. The board sits at local (0, 0.5, 0) with size (1,
        // 0.1, 1) on the stand at (4, 0, 2), which gives a top centre of (4.00, 0.55, 2.00).
        Bounds board = stand.transform.Find("board").GetComponent<Renderer>().bounds;
        Console.WriteLine($"Horizontal stand: top centre {new Vector3(board.center.x, board.max.y, board.center.z)}");
        foreach (CustomItem item in ItemManager.Instance.Items)
        {
            // Finds the item by stable hash among VanillaGame.Items, which ItemManager.AddItem
            // fed, and replaces whatever visual the stand showed before.
            stand.SetVisualItem(item.ItemPrefab.name.GetStableHashCode());
            Transform visual = stand.VisualItem.GetComponentsInChildren<Transform>().First(t => t.name == "visual");
            // First throws if the visual holds no enabled renderer. Comparing this bottom centre
            // with the board's top centre shows how the food sits on the stand.
            Bounds b = visual.GetComponentsInChildren<Renderer>().First(r => r.enabled).bounds;
            Console.WriteLine($"  {item.ItemPrefab.name}: bottom centre {new Vector3(b.center.x, b.min.y, b.center.z)}, rotation {visual.rotation}");
        }
    }
}
