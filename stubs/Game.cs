// Stand-in for the game itself, which can't be had here: the game classes that the plug-in uses, with only
// the fields it reads and writes, and VanillaGame, the game finishing its load: it builds plain vanilla
// prefabs with just the parts the plug-in reads, hands them to the modding library and keeps the item list.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
    }

    [Serializable]
    public class SharedData
    {
        public float m_food;
        public float m_foodStamina;
        public float m_foodEitr;
        public float m_foodRegen;
        public float m_foodBurnTime;
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
    }
}

// The effects spawned when an item is crafted.
[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;
    public float m_rangeBuild = 10f;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    // Switched on while someone uses the station.
    public GameObject m_inUseObject;
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
}

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
}

public class ItemStand : MonoBehaviour
{
    // Where the shown item is put.
    public Transform m_attach;
    private GameObject m_visualItem;
    public GameObject VisualItem => m_visualItem;

    // Shows a copy of the item's "attach" child (or of the whole item) at the attach point. Not inlined,
    // so that a Harmony patch on it takes effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int itemHash)
    {
        if (m_visualItem != null) Object.DestroyImmediate(m_visualItem);
        m_visualItem = null;
        GameObject item = VanillaGame.GetItemPrefab(itemHash);
        if (item == null) return;
        Transform attach = item.transform.Find("attach");
        m_visualItem = Object.Instantiate(attach != null ? attach.gameObject : item, m_attach, false);
        m_visualItem.transform.localPosition = Vector3.zero;
        m_visualItem.transform.localRotation = Quaternion.identity;
        m_visualItem.SetActive(true);
    }
}

public static class StringExtensionMethods
{
    // The same value in every run, unlike string.GetHashCode: FNV-1a over the characters.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class VanillaGame
{
    // The game's item list: vanilla items and those that the modding library adds.
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static ItemStand HorizontalStand { get; private set; }
    public static ItemStand WallStand { get; private set; }

    public static GameObject GetItemPrefab(int hash) => Items.Find(item => item.name.GetStableHashCode() == hash);

    // Builds the vanilla prefabs and stands, then hands the prefabs on, which raises OnVanillaPrefabsAvailable.
    public static void Load()
    {
        Items.Clear();
        var shader = new Shader("Standard");

        var lox = new GameObject("CookedLoxMeat") { layer = 12 };
        var shared = lox.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_food = 50f;
        shared.m_foodStamina = 16f;
        shared.m_foodRegen = 4f;
        shared.m_foodBurnTime = 1800f;
        shared.m_maxStackSize = 20;
        lox.AddComponent<LODGroup>();
        lox.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.2f, 0.3f);
        GameObject loxAttach = Node(lox.transform, "attach", new Vector3(0f, 0.1f, 0f));
        loxAttach.transform.localScale = Vector3.one * 0.5f;
        Part(loxAttach.transform, "lox_mesh", Vector3.zero, new Vector3(0.8f, 0.3f, 0.5f), shader);
        Items.Add(lox);

        var workbench = new GameObject("piece_workbench") { layer = 10 };
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var wear = workbench.AddComponent<WearNTear>();
        wear.m_new = Part(workbench.transform, "new", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), shader);
        wear.m_worn = Part(workbench.transform, "worn", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), shader);
        wear.m_broken = Part(workbench.transform, "broken", new Vector3(0f, 0.4f, 0f), new Vector3(2f, 0.8f, 1f), shader);
        wear.m_worn.SetActive(false);
        wear.m_broken.SetActive(false);
        var playerBase = Node(workbench.transform, "PlayerBase", Vector3.zero).AddComponent<BoxCollider>();
        playerBase.isTrigger = true;
        playerBase.size = Vector3.one * 20f;

        var extension = new GameObject("piece_workbench_ext1") { layer = 10 };
        var extensionWear = extension.AddComponent<WearNTear>();
        extensionWear.m_new = extensionWear.m_worn = extensionWear.m_broken =
            Part(extension.transform, "new", new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.6f), shader);

        var cauldron = new GameObject("piece_cauldron") { layer = 10 };
        var cauldronStation = cauldron.AddComponent<CraftingStation>();
        cauldronStation.m_craftItemEffects = new EffectList { m_effectPrefabs = new[] { new GameObject("sfx_cauldron_craft") } };
        cauldronStation.m_craftItemDoneEffects = new EffectList { m_effectPrefabs = new[] { new GameObject("sfx_cauldron_done") } };

        var firePit = new GameObject("fire_pit") { layer = 10 };
        var fireplace = firePit.AddComponent<Fireplace>();
        fireplace.m_enabledObjectHigh = Part(firePit.transform, "_enabled_high", new Vector3(0f, 0.3f, 0f), Vector3.one * 0.6f, shader);
        fireplace.m_enabledObject = Part(firePit.transform, "_enabled", new Vector3(0f, 0.3f, 0f), Vector3.one * 0.5f, shader);

        HorizontalStand = Stand("itemstand_horizontal", new Vector3(4f, 0f, 2f), new Vector3(1f, 0.1f, 1f), new Vector3(0f, 0.6f, 0f), shader);
        WallStand = Stand("itemstand_wall", new Vector3(-4f, 1f, 2f), new Vector3(1f, 1f, 0.1f), new Vector3(0f, 0.5f, 0.15f), shader);

        PrefabManager.Instance.VanillaPrefabsLoaded(new[] { lox, workbench, extension, cauldron, firePit });
    }

    // A stand whose board is measured by the plug-in, with its attach point tilted as items hang.
    private static ItemStand Stand(string name, Vector3 position, Vector3 boardSize, Vector3 attachPosition, Shader shader)
    {
        var stand = new GameObject(name) { layer = 10 };
        stand.transform.position = position;
        Part(stand.transform, "board", new Vector3(0f, 0.5f, 0f), boardSize, shader);
        var itemStand = stand.AddComponent<ItemStand>();
        itemStand.m_attach = Node(stand.transform, "attach", attachPosition).transform;
        itemStand.m_attach.localRotation = Quaternion.Euler(new Vector3(90f, 0f, 0f));
        return itemStand;
    }

    private static GameObject Node(Transform parent, string name, Vector3 localPosition)
    {
        var node = new GameObject(name) { layer = parent.gameObject.layer };
        node.transform.SetParent(parent, false);
        node.transform.localPosition = localPosition;
        return node;
    }

    // A box-shaped mesh with its renderer and a solid collider.
    private static GameObject Part(Transform parent, string name, Vector3 localPosition, Vector3 size, Shader shader)
    {
        GameObject part = Node(parent, name, localPosition);
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        part.AddComponent<Renderer>().sharedMaterial = new Material(shader) { name = name };
        part.AddComponent<BoxCollider>().size = size;
        return part;
    }
}
