/*
 * Builds and tunes a set of ceiling lamps under a property's transform, for a fish warehouse
 * layout. TryActivate makes one root object, resolves the body and panel materials once, and
 * builds each lamp from the layout as a cube body, an emissive panel, two hanging cables and a
 * downward spot light. The tuning methods act on the `_lamps` list, which keeps build order, so
 * "most recent" always means its last entry. Every tuning call needs a live root from TryActivate.
 * Dispose tears down the lights, the root and any fallback materials this host created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Platform;
using Il2CppScheduleOne.Misc;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace OrganizedCrime.Runtime;

public sealed class FishWarehouseLightingHost
{
    private const string LampRootName = "OC_FishWarehouse_Lighting";
    private const string SourceFixturePrefix = "Segmented Light Bar";
    private const string SourceBodyRendererName = "Body";
    private const string SourceLightOnMaterialName = "lightOnMat";
    private const float BarHeight = 0.1f;
    private const float PanelLength = 1.9f;
    private const float PanelWidth = 0.4f;
    private const float PanelThickness = 0.02f;
    private const float CableWidth = 0.04f;
    private const float CableDepth = 0.03f;
    private const float CableOffsetX = 0.78f;
    private const float LightLocalY = -0.07f;
    private const float SpotAngle = 152.15f;
    private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private readonly List<LampInstance> _lamps = new();
    private GameObject _root;
    private LampMaterials _materials;
    private Material _fallbackBodyMaterial;
    private Material _fallbackPanelMaterial;

    /// <summary>
    /// True only while the root built by TryActivate is still alive; all tuning methods check this
    /// first.
    /// </summary>
    public bool IsActive => UnityLife.IsAlive(_root);
    public int LampCount => _lamps.Count;

    /// <summary>Current per-lamp state, in placement order.</summary>
    public IReadOnlyList<FishWarehouseLightingLamp> CurrentLayout =>
        _lamps.Select(lamp => new FishWarehouseLightingLamp(lamp.X, lamp.Z, lamp.HeightY, lamp.Yaw, lamp.Intensity, lamp.Range)).ToList().AsReadOnly();

    public bool TryActivate(Transform propertyRoot, FishWarehouseLightingDefinition layout, Action<string> log = null)
    {
        // An existing root wins: a second call with another layout builds nothing and still
        // reports success.
        if (IsActive) return true;

        if (propertyRoot == null || layout == null)
        {
            log?.Invoke("OC-109 warehouse lighting was not built because the Property root or layout was unavailable.");
            return false;
        }

        try
        {
            // Lamps left from a previous root are dropped so that new indices start again at zero.
            _lamps.Clear();
            _root = new GameObject(LampRootName);
            _root.transform.SetParent(propertyRoot, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;
            _root.transform.localScale = Vector3.one;

            // Materials are resolved once and shared by every lamp, including lamps added later
            // through TryAddLamp. A throw here, such as no usable shader for a fallback, falls to
            // the outer catch and disposes the root.
            _materials = ResolveMaterials();
            var created = 0;
            foreach (var lamp in layout.Lamps)
            {
                try
                {
                    if (TryBuildLamp(lamp, _materials))
                    {
                        created++;
                    }
                }
                catch
                {
                    // One bad lamp must not discard the rest of the layout.
                }
            }

            // An empty layout, or one where every lamp failed, leaves no root behind and reports
            // failure.
            if (created == 0)
            {
                log?.Invoke("OC-109 warehouse lighting failed safely: no lamp could be built.");
                Dispose();
                return false;
            }

            // Source reads like "body:game,panel:fallback". A URP limit, when it can be read, adds
            // a suffix such as " maxAdditionalLights=8".
            var message = FormattableString.Invariant($"OC-109 warehouse lighting enabled: lamps={created} materials={_materials.Source}{DescribeUrpLimit()}.");
            // A full build goes to the diagnostic channel. A partial build goes straight to the
            // caller's log so the shortfall is visible.
            if (created == layout.Lamps.Count)
            {
                OrganizedCrimeLog.Diagnostic(message, log);
            }
            else
            {
                log?.Invoke(message);
            }

            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"OC-109 warehouse lighting failed safely: {ex.Message}");
            Dispose();
            return false;
        }
    }

    /// <summary>Builds one lamp into the existing lighting root.</summary>
    public bool TryAddLamp(FishWarehouseLightingLamp spec, out int index)
    {
        index = -1;
        // Needs the materials kept by TryActivate; after Dispose they are null, so nothing can be
        // added.
        if (!IsActive || _root == null || _materials == null) return false;
        try
        {
            if (!TryBuildLamp(spec, _materials)) return false;
            // TryBuildLamp appends on success, so the new lamp is the last entry.
            index = _lamps.Count - 1;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes only the most recently added lamp.</summary>
    public bool TryRemoveMostRecent(out int removedIndex)
    {
        removedIndex = -1;
        if (!IsActive || _lamps.Count == 0) return false;
        try
        {
            // The list entry is removed before its objects are destroyed. A failed destroy
            // therefore still drops the lamp from tuning and from CurrentLayout.
            removedIndex = _lamps.Count - 1;
            var lamp = _lamps[removedIndex];
            _lamps.RemoveAt(removedIndex);
            DestroyLamp(lamp);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryAdjustMostRecentHeight(float delta, out float newHeight)
    {
        newHeight = 0f;
        if (!IsActive || _lamps.Count == 0 || !float.IsFinite(delta)) return false;
        try
        {
            var lamp = _lamps[^1];
            if (!UnityLife.IsAlive(lamp.Root)) return false;
            // Clamps to the definition's tuning range. For example, with a range of 2 to 5, height
            // 4.8 plus 0.5 becomes 5. Only the lamp's Y changes; X and Z come from the spec.
            newHeight = Clamp(lamp.HeightY + delta, FishWarehouseLightingDefinition.MinTuningHeight, FishWarehouseLightingDefinition.MaxTuningHeight);
            lamp.HeightY = newHeight;
            lamp.Root.transform.localPosition = new Vector3(lamp.X, newHeight, lamp.Z);
            // Cables take their length from the new height, so they must be laid out again after
            // every height change.
            LayoutCables(lamp);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryAdjustAllIntensity(float delta, out float newIntensity)
    {
        newIntensity = 0f;
        if (!IsActive || _lamps.Count == 0 || !float.IsFinite(delta)) return false;
        try
        {
            // The last lamp's intensity is the base, and all lamps then get that one value. Lamps
            // that had different intensities are brought together by the first adjustment.
            newIntensity = Clamp(_lamps[^1].Intensity + delta, FishWarehouseLightingDefinition.MinIntensity, FishWarehouseLightingDefinition.MaxIntensity);
            foreach (var lamp in _lamps)
            {
                lamp.Intensity = newIntensity;
                // The stored value is updated even when the Light is gone, so CurrentLayout still
                // reports it.
                if (UnityLife.IsAlive(lamp.Light)) lamp.Light.intensity = newIntensity;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryToggleMostRecentYaw(out int newYaw)
    {
        newYaw = 0;
        if (!IsActive || _lamps.Count == 0) return false;
        try
        {
            var lamp = _lamps[^1];
            if (!UnityLife.IsAlive(lamp.Root)) return false;
            // Switches between 0 and 90 degrees about Y. Any other stored yaw becomes 0.
            newYaw = lamp.Yaw == 0 ? 90 : 0;
            lamp.Yaw = newYaw;
            lamp.Root.transform.localRotation = Quaternion.Euler(0f, newYaw, 0f);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Lights are switched off one by one first, so a failure to destroy the root does not
        // leave them lit.
        foreach (var lamp in _lamps)
        {
            try
            {
                if (UnityLife.IsAlive(lamp.Light))
                {
                    lamp.Light.enabled = false;
                }
            }
            catch
            {
                // Ignore individual teardown failures.
            }
        }

        _lamps.Clear();
        _materials = null;
        if (_root != null)
        {
            try
            {
                // Destroying the root also destroys every lamp under it, so lamps are not
                // destroyed one by one here.
                Object.DestroyImmediate(_root);
            }
            catch
            {
                // Ignore teardown failures.
            }
        }

        _root = null;
        // Only fallback materials are destroyed here. Game materials found in the scene belong to
        // the scene and are only referenced. The next TryActivate recreates fallbacks as needed.
        DestroyOwnedMaterial(_fallbackBodyMaterial);
        DestroyOwnedMaterial(_fallbackPanelMaterial);
        _fallbackBodyMaterial = null;
        _fallbackPanelMaterial = null;
    }

    private bool TryBuildLamp(FishWarehouseLightingLamp spec, LampMaterials materials)
    {
        if (_root == null || !UnityLife.IsAlive(_root)) return false;

        // The name uses the count before adding. After removing the most recent lamp and adding
        // one, that name appears again.
        var index = _lamps.Count;
        var lampRoot = new GameObject(FormattableString.Invariant($"OC_FishWarehouse_Lamp{index}"));
        lampRoot.transform.SetParent(_root.transform, false);
        lampRoot.transform.localPosition = new Vector3(spec.X, spec.HeightY, spec.Z);
        lampRoot.transform.localRotation = Quaternion.Euler(0f, spec.Yaw, 0f);
        lampRoot.transform.localScale = Vector3.one;

        // The body is named after the source renderer name, so it matches the name
        // FindSourceBodyMaterial searches for.
        var body = CreatePart(lampRoot.transform, SourceBodyRendererName, Vector3.zero, new Vector3(FishWarehouseLightingDefinition.BarLength, BarHeight, FishWarehouseLightingDefinition.BarWidth));
        SetSharedMaterial(body, materials.Body);

        // The panel sits 0.06 below the lamp origin, on the underside of the body.
        var panel = CreatePart(lampRoot.transform, "Panel", new Vector3(0f, -0.06f, 0f), new Vector3(PanelLength, PanelThickness, PanelWidth));
        SetSharedMaterial(panel, materials.Panel);

        var instance = new LampInstance(spec.X, spec.Z, spec.HeightY, spec.Yaw, spec.Intensity, spec.Range, lampRoot);
        // Cables start as unit cubes at the origin; LayoutCables gives them their real position
        // and size from HeightY.
        instance.CableLeft = CreatePart(lampRoot.transform, "CableL", Vector3.zero, Vector3.one);
        instance.CableRight = CreatePart(lampRoot.transform, "CableR", Vector3.zero, Vector3.one);
        SetSharedMaterial(instance.CableLeft, materials.Body);
        SetSharedMaterial(instance.CableRight, materials.Body);
        LayoutCables(instance);

        var lightRoot = new GameObject("Spot Light");
        lightRoot.transform.SetParent(lampRoot.transform, false);
        lightRoot.transform.localPosition = new Vector3(0f, LightLocalY, 0f);
        // A spot light shines along its local forward axis, and a 90-degree X rotation points that
        // axis straight down. The light sits at -0.07, just under the panel at -0.06.
        lightRoot.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        lightRoot.transform.localScale = Vector3.one;

        var light = lightRoot.AddComponent<Light>();
        light.type = LightType.Spot;
        light.range = spec.Range;
        light.spotAngle = SpotAngle;
        light.intensity = spec.Intensity;
        light.color = Color.white;
        // Shadows are off on every lamp light.
        light.shadows = LightShadows.None;
        light.enabled = true;
        instance.Light = light;

        // Only a fully built lamp enters the list.
        _lamps.Add(instance);
        return true;
    }

    private void DestroyLamp(LampInstance lamp)
    {
        try
        {
            if (UnityLife.IsAlive(lamp.Light))
            {
                lamp.Light.enabled = false;
            }
        }
        catch
        {
            // Ignore.
        }

        try
        {
            if (UnityLife.IsAlive(lamp.Root))
            {
                Object.DestroyImmediate(lamp.Root);
            }
        }
        catch
        {
            // Ignore.
        }
    }

    private static void LayoutCables(LampInstance lamp)
    {
        // Cable length is 5.8 minus the lamp height. Height 3.3 gives 2.5: each cable is scaled to
        // 2.5 tall and centred 1.25 above the lamp. At a height of 5.8 or more the cables are left
        // as they were.
        var length = 5.8f - lamp.HeightY;
        if (!float.IsFinite(length) || length <= 0f) return;
        LayoutCable(lamp.CableLeft, -CableOffsetX, length);
        LayoutCable(lamp.CableRight, CableOffsetX, length);
    }

    private static void LayoutCable(GameObject cable, float offsetX, float length)
    {
        if (!UnityLife.IsAlive(cable)) return;
        cable.transform.localPosition = new Vector3(offsetX, length / 2f, 0f);
        cable.transform.localScale = new Vector3(CableWidth, length, CableDepth);
    }

    private static GameObject CreatePart(Transform parent, string name, Vector3 localPosition, Vector3 localScale)
    {
        // Unity primitive cubes come with a BoxCollider. It is removed so the lamp parts are
        // visual only.
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = localScale;

        try
        {
            var collider = part.GetComponent<BoxCollider>();
            if (collider != null)
            {
                Object.DestroyImmediate(collider);
            }
        }
        catch
        {
            // Collider removal is best-effort.
        }

        return part;
    }

    private static void SetSharedMaterial(GameObject part, Material material)
    {
        try
        {
            var renderer = part.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                // sharedMaterial assigns the one material without making a copy per renderer, so
                // all lamps use the same material objects.
                renderer.sharedMaterial = material;
            }
        }
        catch
        {
            // Keep the part even if the renderer is unavailable.
        }
    }

    private LampMaterials ResolveMaterials()
    {
        Material bodySource = null;
        Material panelSource = null;
        try
        {
            // The true argument also searches inactive objects. The first live match whose object
            // name starts with the prefix is the source; the others are ignored.
            var source = Object.FindObjectsOfType<ToggleableLight>(true)
                .FirstOrDefault(candidate => UnityLife.IsAlive(candidate) && candidate.gameObject.name.StartsWith(SourceFixturePrefix, StringComparison.Ordinal));

            if (source != null)
            {
                bodySource = FindSourceBodyMaterial(source);
                // The lit-panel material is read by reflection from a property or field of that
                // name on the component. Anything that is not a Material becomes null.
                panelSource = GetMember(source, SourceLightOnMaterialName) as Material;
            }
        }
        catch
        {
            bodySource = null;
            panelSource = null;
        }

        var bodyOrigin = "game";
        if (!UnityLife.IsAlive(bodySource))
        {
            // A fallback made earlier is kept and reused until Dispose clears it, so repeated
            // calls do not make new materials.
            _fallbackBodyMaterial ??= CreateFallbackBodyMaterial();
            bodySource = _fallbackBodyMaterial;
            bodyOrigin = "fallback";
        }

        var panelOrigin = "game";
        if (!UnityLife.IsAlive(panelSource))
        {
            _fallbackPanelMaterial ??= CreateFallbackPanelMaterial();
            panelSource = _fallbackPanelMaterial;
            panelOrigin = "fallback";
        }

        return new LampMaterials(bodySource, panelSource, FormattableString.Invariant($"body:{bodyOrigin},panel:{panelOrigin}"));
    }

    private static Material FindSourceBodyMaterial(ToggleableLight source)
    {
        try
        {
            // Only a child renderer named exactly "Body" counts, and from it the first live shared
            // material.
            var renderer = source.GetComponentsInChildren<Renderer>(true)
                ?.FirstOrDefault(renderer => UnityLife.IsAlive(renderer) && string.Equals(renderer.transform.name, SourceBodyRendererName, StringComparison.Ordinal));
            return renderer?.sharedMaterials?.FirstOrDefault(material => UnityLife.IsAlive(material));
        }
        catch
        {
            return null;
        }
    }

    private static Material CreateFallbackBodyMaterial()
    {
        // URP Lit is tried before Standard. Both _BaseColor and _Color are set when present
        // because the two shaders name their base colour differently.
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        if (shader == null)
        {
            throw new InvalidOperationException("No usable Lit or Standard shader was found for the lamp fallback body.");
        }

        var material = new Material(shader);
        material.name = "OC_FishWarehouse_LampBodyFallback";
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", new Color(0.3f, 0.3f, 0.3f, 1f));
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", new Color(0.3f, 0.3f, 0.3f, 1f));
        }

        return material;
    }

    private static Material CreateFallbackPanelMaterial()
    {
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        if (shader == null)
        {
            throw new InvalidOperationException("No usable Lit or Standard shader was found for the lamp fallback panel.");
        }

        var material = new Material(shader);
        material.name = "OC_FishWarehouse_LampPanelFallback";
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", Color.white);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", Color.white);
        }

        // Emission is only turned on when the shader has an emission colour, giving the fallback
        // panel a white glow.
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", Color.white);
            try
            {
                material.EnableKeyword("_EMISSION");
            }
            catch
            {
                // Emission keyword is best-effort.
            }
        }

        return material;
    }

    private static string DescribeUrpLimit()
    {
        // Returns an empty suffix when the pipeline value cannot be read, so the log message still
        // ends cleanly.
        return TryGetMaxAdditionalLights(out var maxLights)
            ? FormattableString.Invariant($" maxAdditionalLights={maxLights}")
            : string.Empty;
    }

    private static bool TryGetMaxAdditionalLights(out int maxLights)
    {
        maxLights = 0;
        try
        {
            // Null means the built-in pipeline, which has no such setting.
            var pipeline = GraphicsSettings.renderPipelineAsset;
            if (pipeline == null)
            {
                return false;
            }

            var type = pipeline.GetType();
            // The setting is read by reflection, first as a property and then as a field, so there
            // is no compile-time dependency on the URP asset type. Only an int value is accepted.
            var value = type.GetProperty("maxAdditionalLightsCount", MemberFlags)?.GetValue(pipeline)
                        ?? type.GetField("maxAdditionalLightsCount", MemberFlags)?.GetValue(pipeline);
            if (value is int count)
            {
                maxLights = count;
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    private static object GetMember(object target, string name)
    {
        try
        {
            var type = target.GetType();
            // A property is tried before a field of the same name. A missing member or a getter
            // that throws gives null.
            return type.GetProperty(name, MemberFlags)?.GetValue(target)
                   ?? type.GetField(name, MemberFlags)?.GetValue(target);
        }
        catch
        {
            return null;
        }
    }

    private static void DestroyOwnedMaterial(Material material)
    {
        if (!UnityLife.IsAlive(material))
        {
            return;
        }

        try
        {
            Object.DestroyImmediate(material);
        }
        catch
        {
            // Ignore.
        }
    }

    private static float Clamp(float value, float minimum, float maximum)
    {
        // Max then Min: value 7 with range 1 to 5 gives Max(7,1)=7, then Min(7,5)=5; value -2
        // gives 1.
        return MathF.Min(MathF.Max(value, minimum), maximum);
    }

    /// <summary>
    /// Source is the origin text shown in the activation log.
    /// </summary>
    private sealed record LampMaterials(Material Body, Material Panel, string Source);

    /// <summary>
    /// Holds a lamp's spec values and its live objects. X, Z and Range stay fixed; height, yaw and
    /// intensity change through tuning.
    /// </summary>
    private sealed class LampInstance
    {
        public LampInstance(float x, float z, float heightY, int yaw, float intensity, float range, GameObject root)
        {
            X = x;
            Z = z;
            HeightY = heightY;
            Yaw = yaw;
            Intensity = intensity;
            Range = range;
            Root = root;
        }

        public float X { get; }
        public float Z { get; }
        public float HeightY { get; set; }
        public int Yaw { get; set; }
        public float Intensity { get; set; }
        public float Range { get; }
        public GameObject Root { get; }
        public Light Light { get; set; }
        public GameObject CableLeft { get; set; }
        public GameObject CableRight { get; set; }
    }
}
