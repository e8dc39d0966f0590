// Stand-in for the game's level scene, built in code with a fixed layout (the README lists it): flat ground,
// the local scout (the room's master) at the origin looking along +Z, a bot scout, the clock at 19:00 on day 1,
// an unlit campfire, bushes and a berry bush, items lying near the scout, a Scout Master far off, the ambience,
// the GUI and the camera.
using Photon.Pun;
using TMPro;
using UnityEngine;

public static class Level
{
    public static readonly Vector3 CampfirePosition = new Vector3(0f, 0f, 12f);
    public static readonly Vector3 ScoutmasterPosition = new Vector3(0f, 0f, 120f);

    public static void Build()
    {
        var ground = new GameObject("Ground") { layer = HelperFunctions.TerrainLayer };
        var floor = ground.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(400f, 1f, 400f);

        new GameObject("GameUtils").AddComponent<GameUtils>();
        new GameObject("MainCamera").AddComponent<MainCamera>();
        var clock = View(new GameObject("DayNight"), null).gameObject.AddComponent<DayNightManager>();
        clock.timeOfDay = 19f;

        var gui = new GameObject("GUI").AddComponent<GUIManager>();
        gui.interactNameText = Text(gui.transform, "InteractName");
        gui.interactPromptText = Text(gui.transform, "InteractPrompt");

        var ambience = new GameObject("Ambience").AddComponent<AmbienceAudio>();
        ambience.nightStinger = new[] { new AudioClip("night_stinger") };
        ambience.sunSetStinger = new[] { new AudioClip("sunset_stinger") };

        var scout = Scout("Scout", Vector3.zero, false);
        Character.localCharacter = scout;
        Player.localPlayer = scout.player;
        scout.gameObject.AddComponent<Interaction>().character = scout;
        Scout("Bot", new Vector3(-4f, 0f, -4f), true);

        var master = Scout("Scout Master", ScoutmasterPosition, true);
        master.data.isScoutmaster = true;
        var scoutmaster = master.gameObject.AddComponent<Scoutmaster>();
        scoutmaster.character = master;
        scoutmaster.view = master.photonView;
        scoutmaster.farAway = ScoutmasterPosition;

        var map = new GameObject("Map").AddComponent<MapHandler>();
        map.segmentCampfires.Add(Campfire());

        Bush("Bush_A", new Vector3(-3f, 0f, 4f), new Vector3(1.6f, 1.2f, 1.6f));
        Bush("Shrub_B", new Vector3(6f, 0f, 2f), new Vector3(1.4f, 1f, 1.4f));
        Bush("Bush_C", new Vector3(-8f, 0f, -6f), new Vector3(2f, 1.5f, 2f));
        var berries = new GameObject("BerryBush");
        berries.transform.position = new Vector3(4f, 0f, -5f);
        berries.AddComponent<BerryBush>();
        Art.Box(berries.transform, "Berries", new Vector3(1.2f, 1f, 1.2f), new Color(0.3f, 0.5f, 0.2f));
        Bush("Rock", new Vector3(8f, 0f, 8f), new Vector3(1.5f, 1f, 1.5f));

        Drop("Marshmallow", new Vector3(2f, 0f, 1f));
        Drop("Bugle", new Vector3(-2f, 0f, 1f));
        Drop("Flag", new Vector3(1f, 0f, -2f));
    }

    static PhotonView View(GameObject go, Photon.Realtime.Player owner)
    {
        var view = go.AddComponent<PhotonView>();
        view.ViewID = PhotonView.LastId + 1;
        view.Owner = owner;
        return view;
    }

    static Character Scout(string name, Vector3 position, bool isBot)
    {
        var go = new GameObject(name) { layer = HelperFunctions.CharacterLayer };
        go.transform.position = position;
        View(go, isBot ? null : PhotonNetwork.LocalPlayer);
        var body = go.AddComponent<CapsuleCollider>();
        body.center = Vector3.up;
        body.height = 1.8f;
        body.radius = 0.35f;
        body.direction = 1;
        var c = go.AddComponent<Character>();
        c.characterName = name;
        c.isBot = isBot;
        c.player = go.AddComponent<Player>();
        c.player.character = c;
        c.input = go.AddComponent<CharacterInput>();
        (c.refs.items = go.AddComponent<CharacterItems>()).character = c;
        (c.refs.afflictions = go.AddComponent<CharacterAfflictions>()).character = c;
        (c.refs.animations = go.AddComponent<CharacterAnimations>()).character = c;
        (c.refs.grabbing = go.AddComponent<CharacterGrabbing>()).character = c;
        var back = new GameObject("BackpackOnBack");
        back.transform.SetParent(go.transform, false);
        back.transform.localPosition = new Vector3(0f, 1.2f, -0.4f);
        back.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.6f, 0.3f);
        back.AddComponent<BackpackOnBackVisuals>().character = c;
        return c;
    }

    static Campfire Campfire()
    {
        var go = new GameObject("Campfire");
        go.transform.position = CampfirePosition;
        Art.Box(go.transform, "Stones", new Vector3(1.6f, 0.3f, 1.6f), new Color(0.4f, 0.4f, 0.4f));
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.5f, 0f);
        box.size = new Vector3(1.6f, 1f, 1.6f);
        var flames = new GameObject("Flames");
        flames.transform.SetParent(go.transform, false);
        flames.SetActive(false);
        flames.AddComponent<ParticleSystem>();
        var crackle = flames.AddComponent<AudioSource>();
        crackle.clip = new AudioClip("campfire_crackle");
        crackle.loop = true;
        flames.AddComponent<Light>();
        var campfire = go.AddComponent<Campfire>();
        campfire.enableWhenLit = flames;
        return campfire;
    }

    static void Bush(string name, Vector3 position, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = position + Vector3.up * size.y / 2f;
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = Art.Cube;
        go.AddComponent<MeshRenderer>().sharedMaterial = Art.Material(new Color(0.2f, 0.5f, 0.2f));
    }

    static void Drop(string item, Vector3 position)
    {
        var go = PhotonNetwork.InstantiateItemRoom(item, position, Quaternion.identity);
        go.GetComponent<Item>().SetKinematicNetworked(false, position + Vector3.up, Quaternion.identity);
    }

    static TextMeshProUGUI Text(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = Art.Font;
        return text;
    }
}
