/*
 * Loads a binary glTF file from disk into one Unity mesh that has one submesh and one material for
 * each triangle primitive, and spawns renderer objects that share that mesh. Load splits the file
 * into its JSON and binary chunks and hands both to a Reader. The Reader walks the scene node
 * tree, bakes each node's world transform into the vertices, and gathers vertices, normals, UVs,
 * index lists and materials in parallel lists. Build turns those lists into the mesh once the walk
 * ends. Textures are decoded on first use and cached per texture index, and CreateInstance can
 * then be called any number of times on the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace NightCamp.Models
{
    /// <summary>
    /// Minimal glTF 2.0 binary reader: triangle meshes (POSITION/NORMAL/TEXCOORD_0), embedded
    /// textures, and an optional pbrMetallicRoughness base colour.
    /// Positions and normals get their X negated to convert into Unity's left-handed space,
    /// and triangle winding is swapped to match.
    /// </summary>
    internal class GlbModel
    {
        /// <summary>
        /// Set by Build to the file name without its extension, which is also used as the mesh
        /// name.
        /// </summary>
        public string Name;
        public Mesh Mesh;
        /// <summary>
        /// Holds one material per submesh, in the same order as the mesh's submesh indices.
        /// </summary>
        public Material[] Materials;

        /// <summary>
        /// Comes from the mesh's vertices, which already include every node transform and the X
        /// mirror, so the bounds are in the model's root space.
        /// </summary>
        public Bounds Bounds => Mesh.bounds;

        /// <summary>
        /// Builds a root object and a child named "Mesh" that holds the filter and renderer;
        /// SetParent with false leaves both local transforms at identity under their parents. The
        /// Mesh and the Material objects belong to this model, so edits to them show on every
        /// instance.
        /// </summary>
        public GameObject CreateInstance(Transform parent, string name, Material overrideMaterial = null)
        {
            var root = new GameObject(name);
            root.transform.SetParent(parent, false);

            var meshObject = new GameObject("Mesh");
            meshObject.transform.SetParent(root.transform, false);
            var filter = meshObject.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh;
            var materials = Materials;
            // The override fills every slot but keeps the slot count equal to the submesh count,
            // so each submesh is still drawn.
            if (overrideMaterial != null)
            {
                materials = new Material[Materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = overrideMaterial;
                }
            }
            var renderer = meshObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;

            return root;
        }

        /// <summary>
        /// Candidate shader property names; MakeMaterial writes only to those the base material's
        /// shader actually has.
        /// </summary>
        static readonly string[] ColorProps = { "_BaseColor", "_Color", "_Tint", "_MainColor" };
        static readonly string[] TextureProps = { "_BaseMap", "_MainTex", "_BaseTexture", "_Texture", "_Albedo" };

        /// <summary>
        /// Reads the whole file into memory, checks the magic, collects the JSON and binary chunks,
        /// and builds the model through a Reader.
        /// </summary>
        public static GlbModel Load(string path, Material baseMaterial)
        {
            byte[] data = File.ReadAllBytes(path);
            // Fewer than 20 bytes can't hold the 12-byte file header plus one 8-byte chunk header.
            if (data.Length < 20 || BitConverter.ToUInt32(data, 0) != 0x46546C67) // "glTF"
            {
                throw new InvalidDataException("Not a binary glTF (.glb) file");
            }

            JObject json = null;
            byte[] bin = null;
            // Chunks start after the 12-byte file header; the version and total-length fields in
            // that header are not checked.
            int offset = 12;
            // Each chunk is an 8-byte header (length, type) followed by its data. Unknown types
            // are stepped over the same way, and a later chunk of a known type replaces an earlier
            // one. For example, a 100-byte JSON chunk puts the next header at 12 + 8 + 100 = 120.
            while (offset + 8 <= data.Length)
            {
                int length = BitConverter.ToInt32(data, offset);
                uint type = BitConverter.ToUInt32(data, offset + 4);
                if (type == 0x4E4F534A) // JSON
                {
                    json = JObject.Parse(Encoding.UTF8.GetString(data, offset + 8, length));
                }
                else if (type == 0x004E4942) // BIN
                {
                    bin = new byte[length];
                    Buffer.BlockCopy(data, offset + 8, bin, 0, length);
                }
                offset += 8 + length;
            }
            // bin stays null when there is no binary chunk, and all buffer data is read through
            // it.
            if (json == null)
            {
                throw new InvalidDataException("glb has no JSON chunk");
            }

            var reader = new Reader(json, bin, baseMaterial);
            return reader.Build(Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>Walks the default scene, baking node transforms into the vertex data.</summary>
        class Reader
        {
            readonly JObject json;
            readonly byte[] bin;
            readonly Material baseMaterial;
            /// <summary>
            /// Cache keyed by glTF texture index; a failed or missing decode is stored as null, so
            /// it is not tried again.
            /// </summary>
            readonly Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();

            /// <summary>
            /// Parallel per-vertex lists: entry i in verts, normals and uvs describe the same
            /// vertex, which AddMesh keeps in step by adding to all three together.
            /// </summary>
            readonly List<Vector3> verts = new List<Vector3>();
            readonly List<Vector3> normals = new List<Vector3>();
            readonly List<Vector2> uvs = new List<Vector2>();
            /// <summary>
            /// One index list per accepted primitive, paired by position with materials; the
            /// indices are already offset into the shared vertex lists.
            /// </summary>
            readonly List<List<int>> submeshes = new List<List<int>>();
            readonly List<Material> materials = new List<Material>();

            public Reader(JObject json, byte[] bin, Material baseMaterial)
            {
                this.json = json;
                this.bin = bin;
                this.baseMaterial = baseMaterial;
            }

            public GlbModel Build(string name)
            {
                var scenes = json["scenes"] as JArray;
                // A missing "scene" falls back to scene 0; with no scene nodes at all, every node
                // that is no other node's child is visited as a root.
                int defaultScene = (int?)json["scene"] ?? 0;
                // A scene entry without a nodes array also takes the fallback branch below.
                var rootNodes = scenes?[defaultScene]?["nodes"] as JArray;
                if (rootNodes != null)
                {
                    foreach (var node in rootNodes)
                    {
                        VisitNode((int)node, Matrix4x4.identity);
                    }
                }
                else
                {
                    var nodes = json["nodes"] as JArray;
                    // Without scenes the roots are the nodes that no node lists as a child; child
                    // nodes are reached through their parents, so each mesh is added once.
                    var children = new HashSet<int>(nodes.SelectMany(n => n["children"] ?? new JArray()).Select(c => (int)c));
                    // For example, if node 0 lists children [1, 2] and node 3 has no parent, the
                    // roots visited are 0 and 3.
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        if (!children.Contains(i)) VisitNode(i, Matrix4x4.identity);
                    }
                }

                // Primitives in non-triangle modes are skipped, so a file with only lines or
                // points also ends up here.
                if (verts.Count == 0)
                {
                    throw new InvalidDataException("glb contains no triangle meshes");
                }

                var mesh = new Mesh { name = name };
                // The default 16-bit index format can only address vertices 0 to 65535, so larger
                // totals switch to 32-bit before any triangles are set.
                if (verts.Count > 65535)
                {
                    mesh.indexFormat = IndexFormat.UInt32;
                }
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                // subMeshCount has to be set before SetTriangles writes into each submesh slot.
                mesh.subMeshCount = submeshes.Count;
                for (int i = 0; i < submeshes.Count; i++)
                {
                    mesh.SetTriangles(submeshes[i], i);
                }
                mesh.RecalculateBounds();

                return new GlbModel { Name = name, Mesh = mesh, Materials = materials.ToArray() };
            }

            /// <summary>
            /// Depth-first walk with world = parent * local, so a node's own transform is applied
            /// first, then each ancestor's. A node listed under two parents is visited, and its
            /// mesh added, once per path.
            /// </summary>
            void VisitNode(int index, Matrix4x4 parentWorld)
            {
                var node = (JObject)json["nodes"][index];
                Matrix4x4 world = parentWorld * LocalMatrix(node);

                if (node["mesh"] != null)
                {
                    AddMesh((int)node["mesh"], world);
                }
                if (node["children"] is JArray children)
                {
                    foreach (var child in children)
                    {
                        VisitNode((int)child, world);
                    }
                }
            }

            static Matrix4x4 LocalMatrix(JObject node)
            {
                if (node["matrix"] is JArray m)
                {
                    // glTF matrices are column-major; Matrix4x4 indexes [row, column].
                    var result = new Matrix4x4();
                    for (int i = 0; i < 16; i++)
                    {
                        // Element i goes to row i % 4, column i / 4; for example, element 12 lands
                        // at row 0, column 3, which is the X translation.
                        result[i % 4, i / 4] = (float)m[i];
                    }
                    return result;
                }

                // Without a matrix, a missing translation, rotation or scale defaults to its
                // identity part, and TRS applies scale, then rotation, then translation.
                Vector3 t = node["translation"] is JArray tr ? new Vector3((float)tr[0], (float)tr[1], (float)tr[2]) : Vector3.zero;
                Quaternion r = node["rotation"] is JArray rr ? new Quaternion((float)rr[0], (float)rr[1], (float)rr[2], (float)rr[3]) : Quaternion.identity;
                Vector3 s = node["scale"] is JArray sr ? new Vector3((float)sr[0], (float)sr[1], (float)sr[2]) : Vector3.one;
                return Matrix4x4.TRS(t, r, s);
            }

            /// <summary>
            /// Appends each triangle primitive of the mesh as its own submesh. Positions are
            /// transformed in glTF space first and only then mirrored on X.
            /// </summary>
            void AddMesh(int meshIndex, Matrix4x4 world)
            {
                // The inverse transpose keeps normals perpendicular to their surfaces under
                // non-uniform scale.
                Matrix4x4 normalMatrix = world.inverse.transpose;
                // A mirrored node transform (negative determinant) reverses handedness once more.
                bool mirrored = world.determinant < 0f;
                foreach (JToken primToken in (JArray)json["meshes"][meshIndex]["primitives"])
                {
                    var prim = (JObject)primToken;
                    if (((int?)prim["mode"] ?? 4) != 4) // TRIANGLES only
                    {
                        continue;
                    }

                    var attributes = (JObject)prim["attributes"];
                    // POSITION is required; casting a missing attribute to int throws.
                    Vector3[] primVerts = ReadVector3((int)attributes["POSITION"]);
                    Vector3[] primNormals = attributes["NORMAL"] != null ? ReadVector3((int)attributes["NORMAL"]) : null;
                    Vector2[] primUvs = attributes["TEXCOORD_0"] != null ? ReadVector2((int)attributes["TEXCOORD_0"]) : null;
                    // Without an index accessor the vertices are used in order, so 6 vertices form
                    // triangles (0,1,2) and (3,4,5).
                    int[] indices = prim["indices"] != null ? ReadIndices((int)prim["indices"]) : Sequential(primVerts.Length);

                    // Indices are local to the primitive, so each one is offset by the vertex
                    // count before it. If 100 vertices came earlier, local index 2 becomes 102.
                    int baseVertex = verts.Count;
                    for (int i = 0; i < primVerts.Length; i++)
                    {
                        Vector3 p = world.MultiplyPoint3x4(primVerts[i]);
                        verts.Add(new Vector3(-p.x, p.y, p.z));

                        // A missing normal defaults to up. Transformed normals are renormalized
                        // because the matrix may scale them.
                        Vector3 n = primNormals != null ? normalMatrix.MultiplyVector(primNormals[i]).normalized : Vector3.up;
                        normals.Add(new Vector3(-n.x, n.y, n.z));

                        // glTF UV origin is top-left; Unity's is bottom-left.
                        uvs.Add(primUvs != null ? new Vector2(primUvs[i].x, 1f - primUvs[i].y) : Vector2.zero);
                    }

                    var tris = new List<int>(indices.Length);
                    // The i + 2 bound drops a trailing incomplete triangle.
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        // The X mirror reverses handedness, so swap the winding to keep
                        // the triangles facing out, unless the node's own mirror has reversed it back.
                        tris.Add(baseVertex + indices[i]);
                        // For example, indices (a, b, c) become (a, c, b) normally, and stay (a,
                        // b, c) under a mirrored world transform.
                        tris.Add(baseVertex + indices[mirrored ? i + 1 : i + 2]);
                        tris.Add(baseVertex + indices[mirrored ? i + 2 : i + 1]);
                    }
                    submeshes.Add(tris);
                    // Each primitive gets its own new Material, even when primitives share a glTF
                    // material index; -1 means no material and gives a white default.
                    materials.Add(MakeMaterial((int?)prim["material"] ?? -1));
                }
            }

            /// <summary>
            /// Copies the base material, then fills its colour and texture slots from the glTF base
            /// colour. An index of -1, or a material without pbrMetallicRoughness, gives white with
            /// no texture.
            /// </summary>
            Material MakeMaterial(int index)
            {
                var material = new Material(baseMaterial);

                Color baseColor = Color.white;
                Texture2D baseMap = null;
                if (index >= 0 && json["materials"]?[index]?["pbrMetallicRoughness"] is JObject pbr)
                {
                    if (pbr["baseColorFactor"] is JArray f)
                    {
                        baseColor = new Color((float)f[0], (float)f[1], (float)f[2], (float)f[3]);
                    }
                    if (pbr["baseColorTexture"]?["index"] != null)
                    {
                        baseMap = LoadTexture((int)pbr["baseColorTexture"]["index"]);
                    }
                }
                baseColor = baseColor.gamma; // glTF colour factors are linear

                // Set every candidate slot, since shaders name their base texture differently.
                bool hasTexture = false;
                foreach (string prop in TextureProps)
                {
                    if (material.HasProperty(prop))
                    {
                        // With no base map, slots get the white texture, so any texture already on
                        // the base material does not show through.
                        material.SetTexture(prop, baseMap ? baseMap : Texture2D.whiteTexture);
                        // Scale and offset are reset so that tiling copied from the base material
                        // does not shift the glTF UVs.
                        material.SetTextureScale(prop, Vector2.one);
                        material.SetTextureOffset(prop, Vector2.zero);
                        hasTexture = true;
                    }
                }
                if (baseMap && !hasTexture)
                {
                    // No texture channel to carry shading detail — fold the texture's average
                    // colour into the flat colour instead so it isn't lost entirely.
                    baseColor *= AverageColor(baseMap);
                }

                foreach (string prop in ColorProps)
                {
                    if (material.HasProperty(prop))
                    {
                        material.SetColor(prop, baseColor);
                    }
                }

                // A glTF material without a name, or no glTF material at all, gives the name
                // NC_Material.
                material.name = "NC_" + ((index >= 0 ? (string)json["materials"]?[index]?["name"] : null) ?? "Material");
                return material;
            }

            /// <summary>
            /// Only images stored in a buffer view are decoded; an image given any other way yields
            /// null.
            /// </summary>
            Texture2D LoadTexture(int textureIndex)
            {
                if (textures.TryGetValue(textureIndex, out Texture2D cached))
                {
                    return cached;
                }

                Texture2D result = null;
                var source = json["textures"]?[textureIndex]?["source"];
                if (source != null)
                {
                    var viewIndex = json["images"]?[(int)source]?["bufferView"];
                    if (viewIndex != null)
                    {
                        byte[] bytes = BufferViewBytes((int)viewIndex);
                        // LoadImage replaces the texture's size and format with those of the
                        // decoded image data.
                        result = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (result.LoadImage(bytes))
                        {
                            result.wrapMode = TextureWrapMode.Repeat;
                        }
                        else
                        {
                            // A texture that fails to decode is destroyed and null is cached, so
                            // MakeMaterial falls back to white.
                            UnityEngine.Object.Destroy(result);
                            result = null;
                        }
                    }
                }

                textures[textureIndex] = result;
                return result;
            }

            /// <summary>
            /// Returns the mean RGB of all pixels with alpha 1; for example, pixels (255,0,0) and
            /// (0,0,255) give (0.5, 0, 0.5). The sums are longs so that large images can't
            /// overflow, and Max(1, ...) avoids dividing by zero for an empty pixel array.
            /// </summary>
            static Color AverageColor(Texture2D tex)
            {
                Color32[] pixels = tex.GetPixels32();
                long r = 0, g = 0, b = 0;
                foreach (var p in pixels)
                {
                    r += p.r;
                    g += p.g;
                    b += p.b;
                }
                float n = Mathf.Max(1, pixels.Length) * 255f;
                return new Color(r / n, g / n, b / n);
            }

            /// <summary>
            /// Copies byteLength bytes starting at byteOffset (0 if absent) from the binary chunk.
            /// </summary>
            byte[] BufferViewBytes(int viewIndex)
            {
                var view = json["bufferViews"][viewIndex];
                int offset = (int?)view["byteOffset"] ?? 0;
                int length = (int)view["byteLength"];
                var result = new byte[length];
                Buffer.BlockCopy(bin, offset, result, 0, length);
                return result;
            }

            /// <summary>
            /// Byte position of the first element in bin, byte distance between elements, element
            /// count, and the glTF component type code.
            /// </summary>
            struct Accessor
            {
                public int Offset, Stride, Count, ComponentType;
            }

            /// <summary>
            /// Adds the view's and the accessor's byte offsets. A view without byteStride is
            /// tightly packed, so the caller's element size serves as the stride. For example, view
            /// offset 64, accessor offset 12 and stride 12 put element 3 at 64 + 12 + 36 = 112.
            /// </summary>
            Accessor ReadAccessor(int index, int defaultStride)
            {
                var accessor = json["accessors"][index];
                var view = json["bufferViews"][(int)accessor["bufferView"]];
                int at = ((int?)view["byteOffset"] ?? 0) + ((int?)accessor["byteOffset"] ?? 0);
                return new Accessor
                {
                    Offset = at,
                    Stride = (int?)view["byteStride"] ?? defaultStride,
                    Count = (int)accessor["count"],
                    ComponentType = (int)accessor["componentType"],
                };
            }

            /// <summary>
            /// Reads each element as three consecutive 4-byte floats at Offset + i * Stride.
            /// </summary>
            Vector3[] ReadVector3(int index)
            {
                Accessor a = ReadAccessor(index, 12);
                var result = new Vector3[a.Count];
                for (int i = 0; i < a.Count; i++)
                {
                    int at = a.Offset + i * a.Stride;
                    result[i] = new Vector3(
                        BitConverter.ToSingle(bin, at),
                        BitConverter.ToSingle(bin, at + 4),
                        BitConverter.ToSingle(bin, at + 8));
                }
                return result;
            }

            /// <summary>
            /// Reads each element as two consecutive 4-byte floats at Offset + i * Stride.
            /// </summary>
            Vector2[] ReadVector2(int index)
            {
                Accessor a = ReadAccessor(index, 8);
                var result = new Vector2[a.Count];
                for (int i = 0; i < a.Count; i++)
                {
                    int at = a.Offset + i * a.Stride;
                    result[i] = new Vector2(
                        BitConverter.ToSingle(bin, at),
                        BitConverter.ToSingle(bin, at + 4));
                }
                return result;
            }

            int[] ReadIndices(int index)
            {
                var accessor = json["accessors"][index];
                int componentType = (int)accessor["componentType"];
                // 5125 reads 4 bytes per index, 5123 reads 2, and any other code reads single
                // bytes. This size is also the stride when the view has none, so 2-byte index 5 at
                // offset 40 is read from byte 50.
                int size = componentType == 5125 ? 4 : componentType == 5123 ? 2 : 1;
                Accessor a = ReadAccessor(index, size);
                var result = new int[a.Count];
                for (int i = 0; i < a.Count; i++)
                {
                    int at = a.Offset + i * a.Stride;
                    result[i] = componentType switch
                    {
                        5125 => (int)BitConverter.ToUInt32(bin, at),
                        5123 => BitConverter.ToUInt16(bin, at),
                        _ => bin[at],
                    };
                }
                return result;
            }

            /// <summary>
            /// Builds the in-order index list used for primitives that have no index accessor.
            /// </summary>
            static int[] Sequential(int n)
            {
                var result = new int[n];
                for (int i = 0; i < n; i++)
                {
                    result[i] = i;
                }
                return result;
            }
        }
    }
}
