/*
 * Loads a ship's collision shapes from ValmodCollision.json and builds Unity colliders from them.
 * Load accepts only schema version 1 with 1 to 1024 shapes. It checks that the model file's
 * SHA-256 matches the stored hash, and it validates each shape. Create builds one root object
 * under the given parent, with one child collider per shape: a convex mesh, a box or a capsule.
 * Each ValmodCollisionShape builds its mesh once and keeps it. ValmodCollisionCache gathers the
 * colliders under its object on first access.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace RoyalFleet
{
    /// <summary>Ship collision layout loaded from JSON and checked against the model's hash.</summary>
    public sealed class ValmodCollisionLayout
    {
        public int SchemaVersion { get; set; }
        public string ModelSha256 { get; set; }
        public ValmodCollisionShape[] Shapes { get; set; }

        public static ValmodCollisionLayout Load(string directory, string modelPath)
        {
            string path = Path.Combine(directory, "ValmodCollision.json");
            // A missing file yields null, while a malformed or mismatched file throws
            // InvalidDataException.
            if (!File.Exists(path)) return null;
            ValmodCollisionLayout layout = JsonConvert.DeserializeObject<ValmodCollisionLayout>(File.ReadAllText(path));
            if (layout == null || layout.SchemaVersion != 1 || layout.Shapes == null || layout.Shapes.Length == 0 || layout.Shapes.Length > 1024)
                throw new InvalidDataException("Invalid Valmod collision layout.");
            string actual;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(modelPath))
                actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // A partition paired with another model would invent or remove hull surface.
            if (!string.Equals(actual, layout.ModelSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The Valmod model and collision layout do not match.");
            foreach (ValmodCollisionShape shape in layout.Shapes)
            {
                // A null element in the JSON array would otherwise fail later inside Create.
                if (shape == null) throw new InvalidDataException("Null collider entry.");
                shape.Validate();
            }
            return layout;
        }

        /// <summary>
        /// Create assumes the layout passed Load's checks, since it reads arrays without testing
        /// them. Only convex, box and capsule survive Validate, so the final else branch handles
        /// only capsules.
        /// </summary>
        public void Create(Transform parent, int layer)
        {
            GameObject root = new GameObject("Optimized ship collision");
            root.transform.SetParent(parent, false);
            foreach (ValmodCollisionShape shape in Shapes)
            {
                // Each child gets the layer individually; the root keeps its default layer.
                GameObject child = new GameObject(shape.Name);
                child.layer = layer;
                child.transform.SetParent(root.transform, false);
                if (shape.Type == "convex")
                {
                    // Convex children keep an identity transform, so their vertices are in the
                    // root's local space.
                    MeshCollider collider = child.AddComponent<MeshCollider>();
                    collider.convex = true;
                    collider.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
                    collider.sharedMesh = shape.GetMesh();
                }
                else
                {
                    child.transform.localPosition = ValmodCollisionShape.Vector(shape.Center);
                    // The JSON quaternion is read in x, y, z, w order, matching Unity's
                    // constructor.
                    child.transform.localRotation = new Quaternion(shape.Rotation[0], shape.Rotation[1], shape.Rotation[2], shape.Rotation[3]);
                    if (shape.Type == "box") child.AddComponent<BoxCollider>().size = ValmodCollisionShape.Vector(shape.Size);
                    else
                    {
                        CapsuleCollider collider = child.AddComponent<CapsuleCollider>();
                        // Direction 1 aligns the capsule with the child's local Y axis.
                        collider.direction = 1;
                        collider.radius = shape.Radius;
                        collider.height = shape.Height;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds one shape as deserialized from JSON; Validate must pass before Create or GetMesh read
    /// its arrays.
    /// </summary>
    public sealed class ValmodCollisionShape
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public float[] Center { get; set; }
        public float[] Rotation { get; set; }
        public float[] Size { get; set; }
        public float Radius { get; set; }
        public float Height { get; set; }
        public float[][] Vertices { get; set; }
        public int[] Triangles { get; set; }
        private Mesh cachedMesh;

        /// <summary>
        /// Requires exactly three finite numbers, so NaN or infinity never reaches a transform or
        /// mesh.
        /// </summary>
        public static Vector3 Vector(float[] values)
        {
            if (values == null || values.Length != 3) throw new InvalidDataException("Invalid collider vector.");
            foreach (float value in values) if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Nonfinite collider vector.");
            return new Vector3(values[0], values[1], values[2]);
        }

        public void Validate()
        {
            if (string.IsNullOrEmpty(Name)) throw new InvalidDataException("Unnamed collider.");
            if (Type == "convex")
            {
                // At least 4 vertices and 12 indices (four triangles, a tetrahedron) are needed
                // for a closed hull. Indices must come in whole triangles, so 750 indices means at
                // most 250 triangles.
                if (Vertices == null || Vertices.Length < 4 || Vertices.Length > 128 || Triangles == null || Triangles.Length < 12 || Triangles.Length > 750 || Triangles.Length % 3 != 0) throw new InvalidDataException("Collider exceeds the convex mesh budget.");
                foreach (float[] vertex in Vertices) Vector(vertex);
                // Every index must name an existing vertex, so with 5 vertices only 0 to 4 pass.
                foreach (int index in Triangles) if (index < 0 || index >= Vertices.Length) throw new InvalidDataException("Invalid collider index.");
                return;
            }
            Vector(Center);
            if (Rotation == null || Rotation.Length != 4) throw new InvalidDataException("Missing collider orientation.");
            float norm = 0;
            foreach (float value in Rotation) norm += value * value;
            // The squared length must be within 1e-3 of 1. (0,0,0,1) passes, while (0,0,0,0.9)
            // gives 0.81 and is rejected.
            if (float.IsNaN(norm) || float.IsInfinity(norm) || Mathf.Abs(norm - 1f) > 1e-3f) throw new InvalidDataException("Invalid collider orientation.");
            if (Type == "box")
            {
                Vector3 size = Vector(Size);
                if (size.x <= 0 || size.y <= 0 || size.z <= 0) throw new InvalidDataException("Invalid box dimensions.");
            }
            else if (Type == "capsule" && (float.IsNaN(Radius) || float.IsInfinity(Radius) || float.IsNaN(Height) || float.IsInfinity(Height) || Radius <= 0 || Height < Radius * 2f)) throw new InvalidDataException("Invalid capsule dimensions.");
            else if (Type != "capsule") throw new InvalidDataException("Unknown collision primitive.");
        }
        public Mesh GetMesh()
        {
            // Unity's boolean test also fails for a destroyed mesh, which is then rebuilt.
            // Otherwise repeated Create calls share one mesh per shape.
            if (cachedMesh) return cachedMesh;
            Vector3[] positions = new Vector3[Vertices.Length];
            for (int i = 0; i < positions.Length; i++) positions[i] = Vector(Vertices[i]);
            cachedMesh = new Mesh { name = Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
            // Passing false keeps the mesh data readable on the CPU, which a MeshCollider needs
            // for cooking.
            cachedMesh.vertices = positions; cachedMesh.triangles = Triangles; cachedMesh.RecalculateBounds(); cachedMesh.UploadMeshData(false);
            return cachedMesh;
        }
    }

    /// <summary>Lazy collider cache shared by every concurrently loaded Odin piece on a vessel.</summary>
    public sealed class ValmodCollisionCache : MonoBehaviour
    {
        private Collider[] colliders;
        /// <summary>
        /// The array includes inactive children but is filled once, so colliders added to the ship
        /// afterwards are not in it.
        /// </summary>
        public Collider[] Colliders { get { if (colliders == null) colliders = GetComponentsInChildren<Collider>(true); return colliders; } }
    }
}
