using System;
using System.Linq;
using HarmonyLib;
using NightCamp.Models;
using NightCamp.World;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace NightCamp.Items
{
    /// <summary>
    /// Creates the two mod items by cloning loaded game items:
    ///   - Tent: a clone of the "Backpack" with its own backpack type; on the ground a quick
    /// press wears it and holding INTERACT pitches it.
    ///   - Branches: a clone of a placeable (Constructable) item, marked with BranchMarker.
    /// </summary>
    internal static class ItemRegistry
    {
        public const string TentName     = "NC_Tent";
        public const string BranchesName = "NC_Branches";
        public const string PlacedTentName = "NC_PlacedTent";
        public const string FirePitName   = "NC_FirePit";

        /// <summary>
        /// The cast picks a value outside the named enum members; IsTent uses it to tell tents
        /// apart from other backpacks.
        /// </summary>
        public const BackpackSlot.BackpackType TentType = (BackpackSlot.BackpackType)5;

        public const float BranchLength = 1f; // logical reference length

        public static readonly Color TentColor    = new Color(0.95f, 0.45f, 0.10f);
        public static readonly Color BranchColor  = new Color(0.45f, 0.28f, 0.12f);

        public static Backpack Tent;
        public static Item Branches;

        public static bool Ready;
        private static GameObject holder; // inactive parent GO for the templates

        public static void RegisterAll()
        {
            ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;

            holder = new GameObject("NightCamp_Templates");
            // Children of an inactive holder are inactive, so the cloned templates never run in
            // the scene; DontDestroyOnLoad keeps them across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // If this fails, or no branch source is found below, the method stops before setting
            // Ready. The holder is already created by then, and the patches that check Ready stay
            // inert.
            if (!ItemDatabase.TryGetItem("Backpack", out Item backpackPrefab))
            {
                Plugin.Log.LogError("Vanilla 'Backpack' item not found - NightCamp disabled.");
                return;
            }

            // branches source: any item carrying a Constructable component
            Item branchSource = FindBranchSource(database);
            if (branchSource == null)
            {
                Plugin.Log.LogError("No placeable (Constructable) item found to clone Branches from - NightCamp disabled.");
                return;
            }

            // models: load first, based on the world material (or the backpack's material)
            ModelLibrary.LoadAll(ModelLibrary.FindWorldMaterial(database) ?? backpackPrefab.GetComponentInChildren<Renderer>(true).sharedMaterial);

            // ---------------- Tent (a backpack that is carried & worn) ----------------
            Tent = (Backpack)Clone(database, backpackPrefab, TentName);
            Tent.backpackType = TentType;   // marks the backpack as a tent
            Tent.slotCount = 0;             // no storage slots
            Tent.UIData.itemName = "NC_TENT";
            // A tent cannot itself be stored inside a backpack.
            Tent.UIData.canBackpack = false;

            // on the ground: quick press wears it, hold pitches it
            Tent.gameObject.AddComponent<TentHandle>();

            // the model replaces the ground and held meshes, fitted to their area
            if (ModelLibrary.TentFolded != null)
            {
                var flatModel = ModelLibrary.ReplaceRenderers(Tent.groundMesh, ModelLibrary.TentFolded, null);
                ModelLibrary.ReplaceRenderers(Tent.heldMesh, ModelLibrary.TentFolded, null);
                // The ground model becomes the main renderer; ItemMainRendererPatch applies this
                // when the property block is set up.
                Tent.gameObject.AddComponent<ModelVisual>().main = flatModel;
            }
            else
            {
                Visuals.Tint(Tent.gameObject, TentColor);
            }

            // ---------------- Branches (a Constructable cloned from a placeable item) ----------------
            Branches = Clone(database, branchSource, BranchesName);
            Branches.UIData.itemName = "NC_BRANCHES";
            Branches.UIData.mainInteractPrompt = "NC_PLACE";
            Branches.UIData.canBackpack = true;
            Branches.gameObject.AddComponent<BranchMarker>(); // identifies the item in item.GetComponent<BranchMarker>()

            if (ModelLibrary.Branch != null)
            {
                Branches.gameObject.AddComponent<ModelVisual>().main = ModelLibrary.ReplaceCentered(Branches.gameObject, ModelLibrary.Branch, BranchLength);

                // collider shape from the model: a thin capsule, centered on the object
                foreach (var c in Branches.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                var col = Branches.gameObject.AddComponent<CapsuleCollider>();
                // The capsule runs along Y, which matches the axis BranchLength is fitted to in
                // ReplaceCentered only when that axis is the model's longest.
                col.direction = 1;           // Y axis
                col.height = BranchLength;
                col.radius = 0.08f;

                // preview (ghost) as a log lying on the ground
                ReplacePreview(Branches.GetComponent<Constructable>(), ModelLibrary.Branch);
            }
            else
            {
                Visuals.Tint(Branches.gameObject, BranchColor);
            }

            // custom icons (PNG next to the DLL, if there is one)
            ModelLibrary.ApplyIcon(Tent, ModelLibrary.TentIconFile);
            ModelLibrary.ApplyIcon(Branches, ModelLibrary.BranchesIconFile);

            // add to the database and the network prefab pool
            Register(database, Tent);
            Register(database, Branches);

            // the structures (campfire + pitched tent) as inactive templates
            Structures.Build(holder.transform, Tent, Branches);

            // Ready is set only after the text keys are added; ReloadPatch re-adds them only from
            // then on.
            Loc.AddAll();
            Ready = true;
            Plugin.Log.LogInfo($"Registered {TentName} (id {Tent.itemID}) and {BranchesName} (id {Branches.itemID}, cloned from '{branchSource.name}').");
        }

        /// <summary>
        /// Replaces ONLY the visual renderers of each preview state with the log - the
        /// preview keeps its own collider.
        /// </summary>
        private static void ReplacePreview(Constructable constructable, GlbModel model)
        {
            if (constructable == null || constructable.previewPrefab == null) return;
            // The shared preview prefab is cloned into the inactive holder, so the source item's
            // preview is left unchanged.
            var clone = UnityEngine.Object.Instantiate(constructable.previewPrefab.gameObject, holder.transform);
            clone.name = "NC_BranchesPreview";
            var preview = clone.GetComponent<ConstructablePreview>();
            foreach (var state in new[] { preview.enableIfValid, preview.enableIfInvalid })
            {
                if (state == null) continue;
                var oldR = state.GetComponentInChildren<Renderer>(true);
                if (oldR == null) continue;
                // The old preview material is reused as the override, so the log keeps the valid
                // or invalid tint and transparency.
                var mat = oldR.sharedMaterial; // preview material (color/transparency)
                foreach (var r in state.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

                // the log lies on the ground
                var lying = new GameObject("NC_Lying").transform;
                lying.SetParent(state.transform, false);
                lying.localPosition = new Vector3(0f, 0.1f, 0f);
                // Rotates the Y-fitted model 90 degrees about X so it lies flat; the 0.1 lift
                // keeps it from sinking into the ground.
                lying.localRotation = Quaternion.Euler(90f, 0f, 0f);
                ModelLibrary.ReplaceCentered(lying.gameObject, model, BranchLength, mat);
            }
            constructable.previewPrefab = preview;
        }

        public static bool IsTent(Item item)
        {
            // Matches by backpack type rather than by id, so any backpack carrying TentType counts
            // as a tent.
            return item is Backpack b && b.backpackType == TentType;
        }

        public static bool IsBranches(Item item)
        {
            // Matches by id; this is false before registration, while Branches is still null.
            return item != null && Branches != null && item.itemID == Branches.itemID;
        }

        /// <summary>Registers the template so networked instantiation finds it from now on.</summary>
        public static void RegisterNetworkPrefab(string key, GameObject template)
        {
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[key] = template;
        }

        private static Item Clone(ItemDatabase db, Item src, string name)
        {
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
            go.name = name;

            // the clone must not carry the source's loot data
            foreach (var l in go.GetComponents<LootData>()) UnityEngine.Object.DestroyImmediate(l);

            Item item = go.GetComponent<Item>();
            // The id is fixed before Register, which keys the lookup by it.
            item.itemID = StableId(db, name);
            return item;
        }

        private static void Register(ItemDatabase db, Item item)
        {
            // The indexer overwrites any item already stored under this id; StableId probes past
            // ids that are taken.
            db.itemLookup[item.itemID] = item;
            if (!db.Objects.Contains(item)) db.Objects.Add(item);
            // The key follows the "0_Items/" prefix plus the object's name, which Clone set to the
            // mod name.
            RegisterNetworkPrefab("0_Items/" + item.name, item.gameObject); // networked instantiation
        }

        /// <summary>
        /// Id derived from the name (FNV-1a), placed in 40000-59999 and probed upward past
        /// ids already taken, so every client derives the same id from the same name.
        /// </summary>
        private static ushort StableId(ItemDatabase db, string name)
        {
            // FNV-1a 32-bit offset basis and prime; the uint multiply wraps on overflow, as the
            // hash requires.
            uint h = 2166136261;
            foreach (char c in name) { h = (h ^ c) * 16777619; }
            // h % 20000 gives 0-19999, so the start id is 40000-59999.
            ushort id = (ushort)(40000 + (h % 20000));
            while (db.itemLookup.ContainsKey(id)) id++;
            return id;
        }

        /// <summary>
        /// Picks the branches source: the item named by the "BranchesSourceItem" setting if it is
        /// placeable, otherwise the first (by name) database item whose component is a plain
        /// Constructable or a CheckpointConstructable.
        /// </summary>
        private static Item FindBranchSource(ItemDatabase db)
        {
            string wanted = Plugin.BranchesSourceItem.Value;
            if (!string.IsNullOrEmpty(wanted))
            {
                if (ItemDatabase.TryGetItem(wanted, out Item exact) && exact.GetComponent<Constructable>() != null)
                    return exact;
                Plugin.Log.LogWarning($"BranchesSourceItem '{wanted}' not found or not placeable; picking automatically.");
            }

            var candidates = db.itemLookup.Values
                .Where(i => i != null)
                .Select(i => (item: i, ctor: i.GetComponent<Constructable>()))
                .Where(x => x.ctor != null && (x.ctor.GetType() == typeof(Constructable) || x.ctor is CheckpointConstructable))
                .OrderBy(x => x.item.name, StringComparer.Ordinal) // deterministic across dictionary orders/builds
                .ToList();
            Plugin.Log.LogInfo("Placeable items available as Branches source: " +
                string.Join(", ", candidates.Select(x => x.item.name + " (" + x.ctor.GetType().Name + ")")));

            // Null when no item is placeable; the caller then disables the mod.
            return candidates.Select(x => x.item).FirstOrDefault();
        }
    }

    /// <summary>Identifies the branches item.</summary>
    internal class BranchMarker : MonoBehaviour { }

    /// <summary>Registers the mod's text keys in every language (the same words in all of 'em).</summary>
    internal static class Loc
    {
        private static readonly (string key, string text)[] Entries =
        {
            ("NAME_NC_TENT", "Tent"),
            ("NAME_NC_BRANCHES", "Branches"),
            ("NC_PLACE", "Place"),
        };

        public static void AddAll()
        {
            var table = LocalizedText.mainTable;
            // One entry per enum value, so each language index finds the same text.
            int langs = Enum.GetValues(typeof(LocalizedText.Language)).Length;
            foreach (var (key, text) in Entries)
                table[key] = Enumerable.Repeat(text, langs).ToList();
        }

        /// <summary>LoadMainTable rebuilds the table - keep the keys alive after a language switch.</summary>
        [HarmonyPatch(typeof(LocalizedText), "LoadMainTable")]
        private static class ReloadPatch
        {
            /// <summary>
            /// Without the Ready check, a table reload during a failed startup would add keys for
            /// items that were never registered.
            /// </summary>
            private static void Postfix() { if (ItemRegistry.Ready) AddAll(); }
        }
    }

    /// <summary>
    /// Interaction with the tent lying on the ground: a quick press wears it, holding
    /// INTERACT pitches it.
    /// </summary>
    internal class TentHandle : MonoBehaviour, IInteractibleConstant
    {
        public const float PitchHoldTime = 2.5f; // hold INTERACT this long to pitch the tent

        private Backpack item;

        private void Awake()
        {
            item = GetComponent<Backpack>();
        }

        /// <summary>
        /// False, so the interaction ends when the hold finishes.
        /// </summary>
        public bool holdOnFinish => false;

        public bool IsInteractible(Character interactor) => item.IsInteractible(interactor);

        /// <summary>Nothing on press; the work happens on release or when the hold finishes.</summary>
        public void Interact(Character interactor) { }

        public void HoverEnter() => item.HoverEnter();

        public void HoverExit() => item.HoverExit();

        public Vector3 Center() => item.Center();

        public Transform GetTransform() => item.transform;

        public string GetInteractionText()
        {
            // wearing needs a free backpack slot
            bool localPlayerHasBackpack()
            {
                var c = Character.localCharacter;
                // The prompt is built for the local player rather than the interactor passed to
                // other calls.
                return c != null && !c.player.backpackSlot.IsEmpty();
            }
            return localPlayerHasBackpack()
                ? "Hold: pitch tent (take off your backpack to wear)"
                : "Wear  |  Hold: pitch tent";
        }

        public string GetName() => item.GetName();

        /// <summary>
        /// Holding counts only while the item lies on the ground; once held or worn, it no longer
        /// pitches.
        /// </summary>
        public bool IsConstantlyInteractable(Character interactor) => item.itemState == ItemState.Ground;

        public float GetInteractTime(Character interactor) => PitchHoldTime;

        /// <summary>
        /// The pitch goes through a network request by view id instead of being done locally.
        /// </summary>
        public void Interact_CastFinished(Character interactor) => Net.ModNet.RequestPitchTent(item.photonView.ViewID);

        public void ReleaseInteract(Character interactor) {
            // Every release calls Wear, with no check of whether the hold already finished and
            // pitched the tent.
            item.Wear(interactor); // quick press: wear the tent
        }

        public void CancelCast(Character interactor) { }
    }
}
