/*
 * Builds one combined mesh of garage-opening jamb pieces under a property transform and draws it
 * with the room material, or with a fallback material created here. TryActivate gets the pieces
 * from FishWarehouseInteriorClosureDefinition.PlanGarageJambs, parents a new child object to the
 * property root, fills it through BuildJambMesh and AddQuad, and logs a per-piece description. The
 * host owns the root object, the mesh and any fallback material in its three fields, and Dispose
 * destroys all three. TryActivate also calls Dispose when building fails. A successful activation
 * is kept until Dispose, so rebuilding from a new projection needs Dispose first.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime
{
    public sealed class FishWarehouseGarageJambHost
    {
        public bool IsActive => UnityLife.IsAlive(_root);
        private const string JambRootName = "OC_FishWarehouse_GarageJambs";
        private const string JambSemanticPrefix = "garage-jamb-";

        private UnityEngine.GameObject _root;
        private UnityEngine.Mesh _mesh;
        private UnityEngine.Material _fallbackMaterial;

        public bool TryActivate(
            Transform propertyRoot,
            FishWarehouseGarageOpeningProjection projection,
            UnityEngine.Material roomMaterial,
            Action<string> log = null)
        {
            // A repeat call while active reports success and does not rebuild from the new
            // arguments.
            if (IsActive)
                return true;
            if (propertyRoot == null || projection == null)
            {
                log?.Invoke("OC-110 garage jambs were not built because the Property root or projection was unavailable.");
                return false;
            }

            try
            {
                var jambs = FishWarehouseInteriorClosureDefinition.PlanGarageJambs(projection);
                // An empty plan counts as success but creates no root, so IsActive stays false and
                // the next call plans again.
                if (jambs.Count == 0)
                {
                    log?.Invoke("OC-110 garage jambs: count=0.");
                    return true;
                }

                // A fallback material is only made when the room material is not alive, and it is
                // cached so later attempts reuse it.
                var material = UnityLife.IsAlive(roomMaterial) ? roomMaterial : CreateFallbackMaterial();
                if (!UnityLife.IsAlive(material))
                {
                    log?.Invoke("OC-110 garage jambs failed safely: no usable brick material was available.");
                    return false;
                }

                _root = new GameObject(JambRootName);
                // Passing false and resetting the local transform puts the mesh coordinates in the
                // property root's local space.
                _root.transform.SetParent(propertyRoot, false);
                _root.transform.localPosition = Vector3.zero;
                _root.transform.localRotation = Quaternion.identity;
                _root.transform.localScale = Vector3.one;
                // The root is already assigned when the mesh is built, so if a later step throws,
                // the Dispose in the catch block removes the partial object.
                _mesh = BuildJambMesh(jambs);
                var filter = _root.AddComponent<MeshFilter>();
                filter.sharedMesh = _mesh;
                Renderer renderer = _root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.receiveShadows = true;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                OrganizedCrimeLog.Diagnostic(
                    FormattableString.Invariant($"OC-110 garage jambs: count={jambs.Count} {DescribeJambs(jambs)}."),
                    log);
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke("OC-110 garage jambs failed safely: " + ex.Message);
                Dispose();
                return false;
            }
        }

        public void Dispose()
        {
            // Each destroy call sits in its own empty catch, so one failure does not stop the
            // others from being released. The fields are nulled either way. Deactivating first
            // leaves the object hidden even if DestroyImmediate throws.
            if (_root != null)
            {
                try
                {
                    _root.SetActive(false);
                    UnityEngine.Object.DestroyImmediate(_root);
                }
                catch
                {
                }
            }

            _root = null;

            if (_mesh != null)
            {
                try
                {
                    UnityEngine.Object.DestroyImmediate(_mesh);
                }
                catch
                {
                }
            }

            _mesh = null;

            // Only the fallback material is destroyed here, and the caller's room material is left
            // alone.
            if (UnityLife.IsAlive(_fallbackMaterial))
            {
                try
                {
                    UnityEngine.Object.DestroyImmediate(_fallbackMaterial);
                }
                catch
                {
                }
            }

            _fallbackMaterial = null;
        }

        private static string DescribeJambs(IReadOnlyList<FishWarehouseClosurePiece> jambs)
        {
            var parts = new List<string>(jambs.Count);
            foreach (FishWarehouseClosurePiece jamb in jambs)
            {
                // Strips the shared prefix for shorter log text; for example "garage-jamb-east"
                // becomes "east", and an id without the prefix is kept whole.
                string id = jamb.SemanticId.StartsWith(JambSemanticPrefix, StringComparison.Ordinal)
                    ? jamb.SemanticId[JambSemanticPrefix.Length..]
                    : jamb.SemanticId;
                // The axis labels follow the same mapping as Point in BuildJambMesh: WallZ pieces
                // lie at a fixed z with the horizontal span along x, and other pieces lie at a
                // fixed x with the span along z.
                parts.Add(jamb.Plane == FishWarehouseClosurePlane.WallZ
                    ? FormattableString.Invariant($"[{id}: z={jamb.PlaneCoordinate:0.00} x={jamb.HorizontalMinimum:0.00}..{jamb.HorizontalMaximum:0.00} y={jamb.VerticalMinimum:0.00}..{jamb.VerticalMaximum:0.00}]")
                    : FormattableString.Invariant($"[{id}: x={jamb.PlaneCoordinate:0.00} z={jamb.HorizontalMinimum:0.00}..{jamb.HorizontalMaximum:0.00} y={jamb.VerticalMinimum:0.00}..{jamb.VerticalMaximum:0.00}]"));
            }

            return string.Join(" ", parts);
        }

        private UnityEngine.Material CreateFallbackMaterial()
        {
            if (UnityLife.IsAlive(_fallbackMaterial))
                return _fallbackMaterial;

            try
            {
                // Tries the URP Lit shader first, then built-in Standard. If neither is found it
                // returns null, and TryActivate then fails.
                var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                if (shader == null)
                    return null;

                var material = new UnityEngine.Material(shader);
                material.name = "OC_FishWarehouse_GarageJambFallback";
                // Sets the brick colour on whichever property the shader exposes: _BaseColor for
                // URP or _Color for Standard.
                if (material.HasProperty("_BaseColor"))
                    material.SetColor("_BaseColor", new Color(0.42f, 0.27f, 0.20f, 1f));
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", new Color(0.42f, 0.27f, 0.20f, 1f));
                // A _Cull value of 0 turns off back-face culling, so single-sided quads stay
                // visible from both sides.
                if (material.HasProperty("_Cull"))
                    material.SetFloat("_Cull", 0f);
                material.renderQueue = 2000;
                material.SetOverrideTag("RenderType", "Opaque");
                material.doubleSidedGI = true;
                _fallbackMaterial = material;
                return material;
            }
            catch
            {
                return null;
            }
        }

        private static UnityEngine.Mesh BuildJambMesh(IReadOnlyList<FishWarehouseClosurePiece> jambs)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            foreach (FishWarehouseClosurePiece jamb in jambs)
            {
                float plane = jamb.PlaneCoordinate;
                bool wallZ = jamb.Plane == FishWarehouseClosurePlane.WallZ;
                // Maps plane-local (horizontal, vertical) values to 3D. With a WallZ plane at 5,
                // Point(1, 2) gives (1, 2, 5); with any other plane it gives (5, 2, 1).
                Vector3 Point(float horizontal, float vertical)
                {
                    return wallZ
                        ? new Vector3(horizontal, vertical, plane)
                        : new Vector3(plane, vertical, horizontal);
                }

                Vector3 a = Point(jamb.HorizontalMinimum, jamb.VerticalMinimum);
                Vector3 b = Point(jamb.HorizontalMaximum, jamb.VerticalMinimum);
                Vector3 c = Point(jamb.HorizontalMaximum, jamb.VerticalMaximum);
                Vector3 d = Point(jamb.HorizontalMinimum, jamb.VerticalMaximum);
                // The corners run min/min, max/min, max/max, min/max. DoubleSided adds the same
                // quad in reverse order, which flips the winding so the back face also renders. It
                // uses its own vertices, so its normals point the opposite way after
                // RecalculateNormals.
                AddQuad(vertices, uvs, triangles, a, b, c, d, wallZ);
                if (jamb.DoubleSided)
                    AddQuad(vertices, uvs, triangles, d, c, b, a, wallZ);
            }

            var mesh = new UnityEngine.Mesh();
            mesh.name = "OC_FishWarehouse_GarageJambsMesh";
            // Vertices are assigned before triangles because Unity checks the triangle indices
            // against the current vertex count.
            mesh.vertices = vertices.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddQuad(
            List<Vector3> vertices,
            List<Vector2> uvs,
            List<int> triangles,
            Vector3 a,
            Vector3 b,
            Vector3 c,
            Vector3 d,
            bool wallZ)
        {
            // The offset is the index of this quad's first vertex. The two triangles (0,1,2) and
            // (0,2,3) split the quad along the a–c diagonal.
            int offset = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            // The UVs are the world-unit horizontal and height values, so the texture repeats once
            // per unit instead of stretching over each jamb.
            uvs.Add(new Vector2(wallZ ? a.x : a.z, a.y));
            uvs.Add(new Vector2(wallZ ? b.x : b.z, b.y));
            uvs.Add(new Vector2(wallZ ? c.x : c.z, c.y));
            uvs.Add(new Vector2(wallZ ? d.x : d.z, d.y));
            triangles.Add(offset);
            triangles.Add(offset + 1);
            triangles.Add(offset + 2);
            triangles.Add(offset);
            triangles.Add(offset + 2);
            triangles.Add(offset + 3);
        }
    }
}
