using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace NightCamp.Models
{
    /// <summary>
    /// The art: GLB files next to the DLL (or in its "models" folder).
    ///   - "Duffel Bag folded.glb" -> tent, stowed (backpack item + on the ground)
    ///   - "Pitched Tent.glb"      -> tent, pitched
    ///   - "Tree branch log.glb"   -> branches item + preview
    /// </summary>
    internal static class ModelLibrary
    {
        public const string TentFoldedFile  = "Duffel Bag folded.glb";   // folded tent: item in hand / on the ground
        public const string TentPitchedFile = "Pitched Tent.glb";   // pitch tent
        public const string BranchFile      = "Tree branch log.glb"; // branches: item + log preview

        public static GlbModel TentFolded;
        public static GlbModel TentPitched;
        public static GlbModel Branch;

        public const string TentIconFile    = "Tent icon.png";
        public const string BranchesIconFile = "Branches icon.png";

        /// <summary>
        /// Loads all models (if the files exist), using the given material as the base for
        /// their rendering.
        /// </summary>
        public static void LoadAll(Material baseMaterial)
        {
            // Falls back to the current directory when the assembly location has no directory
            // part, so the file probes still resolve.
            string dir = Path.GetDirectoryName(typeof(ModelLibrary).Assembly.Location) ?? ".";
            LogShader(baseMaterial);
            TentFolded  = TryLoad(dir, TentFoldedFile,  baseMaterial);
            TentPitched = TryLoad(dir, TentPitchedFile, baseMaterial);
            Branch      = TryLoad(dir, BranchFile,      baseMaterial);
        }

        /// <summary>
        /// Replaces the item's inventory icon with the given PNG if present
        /// (same folders as the .glb) - otherwise keeps whatever icon comes from prefab/database.
        /// </summary>
        public static void ApplyIcon(Item item, string file)
        {
            string dir = Path.GetDirectoryName(typeof(ModelLibrary).Assembly.Location) ?? ".";
            // The DLL's own folder is probed before its "models" subfolder, so a PNG placed beside
            // the DLL wins over one in "models".
            foreach (string p in new[] { Path.Combine(dir, file), Path.Combine(dir, "models", file) })
            {
                if (!File.Exists(p)) continue;
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG's
                // real dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(p) };
                // On a bad PNG the method returns without trying the "models" copy, and the item
                // keeps its existing icon.
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(p)))
                { Plugin.Log.LogError($"Icon '{p}' is not a valid PNG."); return; }
                tex.wrapMode = TextureWrapMode.Clamp;
                item.UIData.icon = tex;
                item.UIData.hasAltIcon = false;        // otherwise the UI toggles to the alternative icon
                item.UIData.hasColorBlindIcon = false; // by color-blindness mode
                return;
            }
            Plugin.Log.LogInfo($"No '{file}' found - keeping the placeholder icon.");
        }

        private static GlbModel TryLoad(string dir, string file, Material baseMaterial)
        {
            // Same search order as the icons: beside the DLL first, then "models".
            foreach (string p in new[] { Path.Combine(dir, file), Path.Combine(dir, "models", file) })
            {
                if (!File.Exists(p)) continue;
                try
                {
                    var m = GlbModel.Load(p, baseMaterial);
                    Plugin.Log.LogInfo($"Loaded model '{file}': {m.Mesh.vertexCount} verts, size {m.Bounds.size}");
                    return m;
                }
                catch (Exception ex) { Plugin.Log.LogError($"Failed to load model '{p}': {ex.Message}"); return null; }
            }
            Plugin.Log.LogWarning($"Model '{file}' not found next to the DLL - using placeholder.");
            return null;
        }

        /// <summary>
        /// Returns a material to base the models on: a game item's material on the game's shader
        /// ("W/Peak_Standard"), preferring a textured one; otherwise a NEW material on that shader;
        /// null if the shader is not found.
        /// </summary>
        public static Material FindWorldMaterial(ItemDatabase db)
        {
            Material found = null;
            // Any textured material on the shader is returned at once; an untextured match is kept
            // only as the first fallback.
            foreach (var item in db.itemLookup.Values)
            {
                if (item == null) continue;
                foreach (var r in item.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null || m.shader.name != "W/Peak_Standard") continue;
                    if ((m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null) || (m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap") != null)) return m; // textured
                    if (found == null) found = m;
                }
            }
            if (found != null) return found;

            // no game material found: a new one on the game's shader
            var shader = Shader.Find("W/Peak_Standard");
            // The new material has default property values, so it carries no texture from any
            // item.
            if (shader != null) return new Material(shader);

            Plugin.Log.LogWarning("Shader W/Peak_Standard not found; models use the character material (fades near camera).");
            return null;
        }

        /// <summary>Dev-only: logs the base material's shader and properties (to mimic it).</summary>
        private static void LogShader(Material m)
        {
            // Skipped outside developer mode; a null material is also skipped because its shader
            // is read below.
            if (!Plugin.DeveloperMode.Value || m == null) return;
            var sh = m.shader;
            var props = new List<string>();
            for (int i = 0; i < sh.GetPropertyCount(); i++)
                props.Add($"{sh.GetPropertyName(i)}:{sh.GetPropertyType(i)}");
            Plugin.Log.LogInfo($"Model base material '{m.name}' shader '{sh.name}': {string.Join(", ", props)}");
        }

        /// <summary>Scale (uniform) + position so the GLB (upright in game units) stands
        /// with its pivot at the root, centered and on the "ground" (local Y=0).</summary>
        public static void FitStanding(GameObject instance, GlbModel model, float size)
        {
            Bounds b = model.Bounds;
            // Scales by the longest side so it equals "size"; the 0.0001 floor keeps a flat or
            // empty mesh from dividing by zero. Example: bounds 2 x 0.5 x 1 with size 1 gives s =
            // 0.5.
            float s = size / Mathf.Max(b.size.x, b.size.y, b.size.z, 0.0001f);
            instance.transform.localScale = Vector3.one * s;
            // Offsets by the scaled bounds so the model's bottom centre lands on the parent's
            // origin, with the lowest point at local Y=0.
            instance.transform.localPosition = -new Vector3(b.center.x, b.min.y, b.center.z) * s;
        }

        /// <summary>Scale (uniform) + position so the GLB occupies the "target" area
        /// (e.g. the handle/mesh renderers area) - centered on that area.</summary>
        public static void FitInto(GameObject instance, GlbModel model, Bounds target)
        {
            Bounds b = model.Bounds;
            // Matches the longest sides of the two boxes, so the model's longest side equals the
            // target's longest side. Example: target longest 0.6, model longest 1.2 gives s = 0.5.
            // The other axes may then stick out of the target.
            float s = Mathf.Max(target.size.x, target.size.y, target.size.z) / Mathf.Max(b.size.x, b.size.y, b.size.z, 0.0001f);
            instance.transform.localScale = Vector3.one * s;
            // The model's centre is scaled by s before subtracting, so it lands on the target's
            // centre.
            instance.transform.localPosition = target.center - b.center * s;
        }

        /// <summary>
        /// Hides every Renderer under this GameObject and puts the GLB instance as its first
        /// child (centered; "size" along its longest side). Returns the model's renderer.
        /// </summary>
        public static Renderer ReplaceCentered(GameObject root, GlbModel model, float size, Material overrideMaterial = null)
        {
            // Hidden rather than destroyed, so components that reference these renderers keep
            // working; this runs before the instance is created, so the new model stays visible.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            GameObject inst = model.CreateInstance(root.transform, "NC_Model", overrideMaterial);
            inst.transform.SetSiblingIndex(0); // model first among the children
            Bounds b = model.Bounds;
            float s = size / Mathf.Max(b.size.x, b.size.y, b.size.z, 0.0001f);
            inst.transform.localScale = Vector3.one * s;
            // The model's bounds centre sits on the root's pivot, not its bottom as in
            // FitStanding.
            inst.transform.localPosition = -b.center * s; // centered: root of the object at its position
            return inst.GetComponentInChildren<MeshRenderer>(true);
        }

        /// <summary>
        /// Hides the container's renderers and puts the GLB in their place, fitted (scale + center)
        /// to their bounds in local space. Returns the model's renderer, or null if the container
        /// has no renderers.
        /// </summary>
        public static Renderer ReplaceRenderers(GameObject container, GlbModel model, Material overrideMaterial = null)
        {
            var shown = container.GetComponentsInChildren<Renderer>(true);
            // Returns before hiding anything, so an empty container is left unchanged.
            if (shown.Length == 0) return null;
            // Bounds are measured before the renderers are disabled and before the model is added,
            // so they cover only the original meshes.
            Bounds b = World.Visuals.LocalBounds(container.transform);
            foreach (var r in shown) r.enabled = false;
            GameObject inst = model.CreateInstance(container.transform, "NC_Model", overrideMaterial);
            inst.transform.SetSiblingIndex(0); // model first in the container
            FitInto(inst, model, b);
            return inst.GetComponentInChildren<MeshRenderer>(true);
        }
    }
    
    /// <summary>Holds the model renderer that should act as the item's main renderer.</summary>
    internal class ModelVisual : MonoBehaviour
    {
        public Renderer main; // the main model renderer
    }

    /// <summary>
    /// After the item sets up its property block, makes the model the main renderer and
    /// reads the property block from it.
    /// </summary>
    [HarmonyPatch(typeof(Item), "AddPropertyBlock")]
    internal static class ItemMainRendererPatch
    {
        private static void Postfix(Item __instance)
        {
            // Only items that carry a ModelVisual with a renderer are changed; every other item
            // keeps its own main renderer.
            if (__instance.TryGetComponent<ModelVisual>(out var vis) && vis.main != null)
            {
                __instance.mainRenderer = vis.main;
                // Reads the block again from the new renderer, so later changes through mpb start
                // from the model's block values.
                __instance.mainRenderer.GetPropertyBlock(__instance.mpb);
            }
        }
    }
}
