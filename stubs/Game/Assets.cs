// Stand-in for the game's assets and start order (global namespace; SingletonAsset in Zorro.Core):
// the item database and its item templates, the text table, and the start that the loader's host
// follows (assets, room, level). Plain code written from the plug-in's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace Zorro.Core
{
    /// <summary>An asset that the game loads once; Instance stays null until then.</summary>
    public class SingletonAsset<T> where T : class
    {
        public static T Instance { get; internal set; }
    }
}

public struct Optionable<T>
{
    bool some;
    T value;

    public static Optionable<T> None => default;
    public static Optionable<T> Some(T value) => new Optionable<T> { some = true, value = value };
    public bool IsNone => !some;
    public bool IsSome => some;
    public T Value => value;
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    /// <summary>Finds an item template by its prefab (object) name.</summary>
    public static bool TryGetItem(string prefabName, out Item item)
    {
        item = Instance?.Objects.FirstOrDefault(i => i != null && i.name == prefabName);
        return item != null;
    }
}

public static class LocalizedText
{
    /// <summary>
    /// The game offers more languages than these three.
    /// </summary>
    public enum Language { English, French, German }

    static readonly (string key, string[] texts)[] Source =
    {
        ("NAME_BACKPACK", new[] { "Backpack", "Sac à dos", "Rucksack" }),
        ("NAME_FLAG", new[] { "Flag", "Drapeau", "Fahne" }),
        ("NAME_MARSHMALLOW", new[] { "Marshmallow", "Guimauve", "Marshmallow" }),
        ("NAME_BUGLE", new[] { "Bugle", "Clairon", "Signalhorn" }),
        ("NAME_CAMPFIRE", new[] { "Campfire", "Feu de camp", "Lagerfeuer" }),
        ("PICKUP", new[] { "Pick up", "Ramasser", "Aufheben" }),
        ("WEAR", new[] { "Wear", "Porter", "Tragen" }),
        ("OPEN", new[] { "Open", "Ouvrir", "Öffnen" }),
        ("LIGHT", new[] { "Light", "Allumer", "Anzünden" }),
        ("COOK", new[] { "Cook", "Cuire", "Kochen" }),
        ("PLACE", new[] { "Place", "Poser", "Aufstellen" }),
        ("PLAY", new[] { "Play", "Jouer", "Spielen" }),
        ("EAT", new[] { "Eat", "Manger", "Essen" }),
    };

    public static Language CurrentLanguage { get; private set; }
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    public static string GetText(string key)
        => mainTable.TryGetValue(key, out var texts) ? texts[(int)CurrentLanguage] : key;

    /// <summary>A change of language rebuilds the table.</summary>
    public static void SetLanguage(Language language)
    {
        CurrentLanguage = language;
        LoadMainTable();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LoadMainTable()
    {
        mainTable = Source.ToDictionary(e => e.key, e => e.texts.ToList());
    }
}

/// <summary>The game's start: what it does after the mod loader has loaded the plug-ins.</summary>
public static class GameLoader
{
    static GameObject templates;

    public static void Start()
    {
        LoadAssets();
        JoinRoom();
        LoadLevel();
    }

    /// <summary>Loads the text table and the item database; item templates live under an inactive holder.</summary>
    public static void LoadAssets()
    {
        LocalizedText.SetLanguage(LocalizedText.Language.English);
        templates = new GameObject("ItemTemplates");
        templates.SetActive(false);
        Object.DontDestroyOnLoad(templates);
        var db = new ItemDatabase();

        var pack = MakeItem<Backpack>(db, "Backpack", 1, new Vector3(0.5f, 0.6f, 0.3f), new Color(0.2f, 0.4f, 0.8f), "WEAR");
        pack.groundMesh = pack.mainRenderer.gameObject;
        pack.groundMesh.name = "GroundMesh";
        pack.heldMesh = Art.Box(pack.transform, "HeldMesh", new Vector3(0.4f, 0.5f, 0.25f), new Color(0.2f, 0.4f, 0.8f)).gameObject;
        pack.heldMesh.SetActive(false);
        pack.gameObject.AddComponent<LootData>();

        var flag = MakeItem<Item>(db, "Flag", 2, new Vector3(0.1f, 1.2f, 0.1f), new Color(0.8f, 0.1f, 0.1f), "PLACE");
        var place = flag.gameObject.AddComponent<Constructable>();
        place.item = flag;
        place.previewPrefab = Preview("FlagPreview", new Vector3(0.1f, 1.2f, 0.1f));
        place.constructedPrefab = new GameObject("Flag (placed)");
        place.constructedPrefab.transform.SetParent(templates.transform, false);
        Art.Box(place.constructedPrefab.transform, "Pole", new Vector3(0.1f, 2f, 0.1f), new Color(0.8f, 0.1f, 0.1f));

        MakeItem<Item>(db, "Marshmallow", 3, new Vector3(0.1f, 0.1f, 0.1f), Color.white, "EAT").gameObject.AddComponent<ItemCooking>();

        var bugle = MakeItem<Item>(db, "Bugle", 4, new Vector3(0.15f, 0.15f, 0.5f), new Color(0.9f, 0.7f, 0.2f), "PLAY");
        bugle.gameObject.AddComponent<BugleSFX>();
        bugle.gameObject.AddComponent<AudioSource>().clip = new AudioClip("bugle_call");

        SingletonAsset<ItemDatabase>.Instance = db;
    }

    public static void JoinRoom() => PhotonNetwork.JoinOrCreateRoom("NightCamp");

    /// <summary>Loads the level: a new scene, built in code.</summary>
    public static void LoadLevel()
    {
        SceneManager.LoadScene("Level");
        Level.Build();
    }

    static T MakeItem<T>(ItemDatabase db, string name, ushort id, Vector3 size, Color color, string prompt) where T : Item
    {
        var go = new GameObject(name);
        go.transform.SetParent(templates.transform, false);
        go.AddComponent<PhotonView>();
        var collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, size.y / 2f, 0f);
        collider.size = size;
        var item = go.AddComponent<T>();
        item.itemID = id;
        item.mainRenderer = Art.Box(go.transform, "Model", size, color);
        var icon = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name + " icon" };
        item.UIData = new ItemUIData { itemName = name.ToUpperInvariant(), mainInteractPrompt = prompt, canBackpack = true, icon = icon };
        db.Objects.Add(item);
        db.itemLookup[id] = item;
        ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache["0_Items/" + name] = go;
        return item;
    }

    static ConstructablePreview Preview(string name, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(templates.transform, false);
        var preview = go.AddComponent<ConstructablePreview>();
        preview.enableIfValid = Art.Box(go.transform, "Valid", size, new Color(0f, 1f, 0f, 0.4f)).gameObject;
        preview.enableIfInvalid = Art.Box(go.transform, "Invalid", size, new Color(1f, 0f, 0f, 0.4f)).gameObject;
        return preview;
    }
}

/// <summary>The game's plain art: boxes in one flat colour on the game's standard shader.</summary>
public static class Art
{
    static Mesh cube;

    public static Mesh Cube => cube ?? (cube = MakeCube());

    static Mesh MakeCube()
    {
        var corners = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)).ToList();
        var triangles = new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        var mesh = new Mesh { name = "Cube" };
        mesh.SetVertices(corners);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    public static Material Material(Color color)
    {
        var material = new Material(Shader.Find("W/Peak_Standard")) { name = "Flat" };
        material.SetColor("_BaseColor", color);
        material.SetTexture("_BaseMap", Texture2D.whiteTexture);
        return material;
    }

    /// <summary>A child box of the given size standing on its parent's origin.</summary>
    public static MeshRenderer Box(Transform parent, string name, Vector3 size, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = Cube;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Material(color);
        return renderer;
    }

    public static TMP_FontAsset Font { get; } = new TMP_FontAsset("GameFont");
}
