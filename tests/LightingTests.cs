/*
 * Checks the per-object lighting path: BFLightProbe moves its renderer's material onto a
 * registered runtime shader and uploads spherical-harmonics coefficients from ambient light and
 * in-range BFLights, which AssertSh recomputes independently. Other tests cover giving materials
 * back, probing child renderers, the light-set manager, BFRenderSettings, lightmapped tinting, the
 * crossfader and the shader registry. Dispose destroys what Go built and restores RenderSettings,
 * the registry and the static lights, so every test starts alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LightingTests : IDisposable
{
    static readonly string[] ShNames = { "_SHAr", "_SHAg", "_SHAb", "_SHBr", "_SHBg", "_SHBb", "_SHC" };
    readonly List<GameObject> _objects = new List<GameObject>();
    /// <summary>
    /// Snapshot of every public RenderSettings field, taken before each test body; Dispose writes
    /// it back and one test compares against it.
    /// </summary>
    readonly Dictionary<FieldInfo, object> _settings = typeof(RenderSettings).GetFields().ToDictionary(f => f, f => f.GetValue(null));
    readonly Shader _runtime = new Shader("MiviTo/VertexLitBFSH");
    readonly Material _mat = new Material(new Shader("Test/Original"));

    public LightingTests()
    {
        BFShaderUtility.AddShader(_runtime);
    }

    public void Dispose()
    {
        foreach (var go in _objects) Object.DestroyImmediate(go);
        foreach (var s in _settings) s.Key.SetValue(null, s.Value);
        BFShaderUtility.ClearShaders();
        BFLightmapped.BaseLight = BFLightmapped.TintLight = null;
    }

    // A root is built inactive, so its fields are set before the scene switches it on.
    GameObject Go(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        _objects.Add(go);
        // A child is active itself but stays inactive in the hierarchy until its root is enabled;
        // a root stays off until the caller switches it on.
        go.SetActive(parent != null);
        go.transform.SetParent(parent);
        return go;
    }

    /// <summary>
    /// Every Light field and the position are set before activation, so the BFLight sees final
    /// values when it enables; mask -1 means every layer.
    /// </summary>
    BFLight Lamp(LightType type, Color color, float intensity, Vector3 position, float range = 10, int mask = -1)
    {
        var go = Go("Lamp");
        var light = go.AddComponent<Light>();
        light.type = type;
        light.color = color;
        light.intensity = intensity;
        light.range = range;
        light.cullingMask = mask;
        go.transform.position = position;
        var b = go.AddComponent<BFLight>();
        go.SetActive(true);
        return b;
    }

    /// <summary>
    /// The renderer gets _mat and the setup delegate runs before activation, so the probe's enable
    /// sees both; skinned gives a SkinnedMeshRenderer for bone attachment.
    /// </summary>
    BFLightProbe Probe(Action<BFLightProbe> set = null, bool skinned = false)
    {
        var go = Go("Probe");
        (skinned ? go.AddComponent<SkinnedMeshRenderer>() : (Renderer)go.AddComponent<MeshRenderer>()).sharedMaterial = _mat;
        var probe = go.AddComponent<BFLightProbe>();
        set?.Invoke(probe);
        go.SetActive(true);
        return probe;
    }

    static double Ch(Color c, int i) => i == 0 ? c.r : i == 1 ? c.g : c.b;

    // Band-2 real SH: ambient c projects to 2*sqrt(pi)*c on Y00; a directional light adds Y(dir) * colour *
    // intensity * 16pi/17. Packed into _SHAr.._SHC as the engine's shaders read them.
    static void AssertSh(Material mat, Color ambient, params (Color c, Vector3 d, double i)[] lights)
    {
        // Basis constants: a ≈ 0.4886 for band 1, b ≈ 1.0925 for the xy, yz, xz and x²-y² terms, q
        // ≈ 0.3154 for the 3z²-1 term.
        double sp = Math.Sqrt(Math.PI), a = Math.Sqrt(3) / (2 * sp), b = Math.Sqrt(15) / (2 * sp), q = Math.Sqrt(5) / (4 * sp);
        // Nine coefficients per channel, ordered Y00, then y, z, x, then xy, yz, 3z²-1, xz, x²-y².
        var k = new double[9, 3];
        for (int ch = 0; ch < 3; ch++)
        {
            k[0, ch] = 2 * sp * Ch(ambient, ch);
            foreach (var l in lights)
            {
                // w is the channel times intensity times 16pi/17; a white light of intensity 1
                // gives w ≈ 2.957. The direction d must be a unit vector toward the light, hence
                // the negated sun forward.
                double x = l.d.x, y = l.d.y, z = l.d.z, w = Ch(l.c, ch) * l.i * 16 * Math.PI / 17;
                double[] basis = { 1 / (2 * sp), -a * y, a * z, -a * x, b * x * y, -b * y * z, q * (3 * z * z - 1), -b * x * z, b / 2 * (x * x - y * y) };
                for (int n = 0; n < 9; n++) k[n, ch] += basis[n] * w;
            }
        }
        // Packing constants: c1 ≈ 0.3257, c2 ≈ 0.2731, c3 ≈ 0.0789.
        double c1 = Math.Sqrt(3) / (3 * sp), c2 = Math.Sqrt(15) / (8 * sp), c3 = Math.Sqrt(5) / (16 * sp);
        var rows = new double[7][];
        for (int ch = 0; ch < 3; ch++)
        {
            // Rows 0-2 hold the x, y, z coefficients plus a constant from which c3*k6 is
            // subtracted, the -1 part of the 3z²-1 term; rows 3-5 hold the xy, yz, z² and xz
            // terms.
            rows[ch] = new[] { -c1 * k[3, ch], -c1 * k[1, ch], c1 * k[2, ch], k[0, ch] / (2 * sp) - c3 * k[6, ch] };
            rows[3 + ch] = new[] { c2 * k[4, ch], -c2 * k[5, ch], 3 * c3 * k[6, ch], -c2 * k[7, ch] };
        }
        // _SHC holds the x²-y² term per channel and a w fixed at 1, which lets another test use
        // _SHC.w alone as proof of an upload.
        rows[6] = new[] { c2 / 2 * k[8, 0], c2 / 2 * k[8, 1], c2 / 2 * k[8, 2], 1 };
        for (int v = 0; v < 7; v++)
        {
            var g = mat.GetVector(ShNames[v]);
            Assert.Equal(rows[v], new double[] { g.x, g.y, g.z, g.w }, (e, r) => Math.Abs(e - r) < 1e-4);
        }
    }

    [Fact]
    public void ProbeUploadsShOfAmbientSunAndPointLight()
    {
        RenderSettings.ambientLight = new Color(0.2f, 0.3f, 0.4f);
        Color sun = new Color(1, 0.8f, 0.6f), point = new Color(0.5f, 1, 0.25f);
        Lamp(LightType.Directional, sun, 1.5f, Vector3.zero).transform.forward = new Vector3(0.48f, -0.6f, 0.64f);
        Lamp(LightType.Point, point, 2, new Vector3(2, 4, 1), 6);
        Probe(p => p.transform.position = new Vector3(1, 2, 3));
        Engine.RunFrame();
        Assert.Same(_runtime, _mat.shader);
        // The point light is 3 away along (1, 2, -2) / 3; attenuation 1 / (1 + 25 * 3² / 6²).
        AssertSh(_mat, RenderSettings.ambientLight, (sun, new Vector3(-0.48f, 0.6f, -0.64f), 1.5),
            (point, new Vector3(1, 2, -2) * (1 / 3f), 2 / (1 + 25 * 9 / 36.0)));
    }

    [Fact]
    public void LightsOutOfRangeOrCulledAddNothing()
    {
        RenderSettings.ambientLight = Color.gray;
        // Distance 11 exceeds range 10, and the directional mask ~(1 << 3) excludes layer 3, where
        // the probe sits, so only the gray ambient is left.
        Lamp(LightType.Point, Color.white, 10, new Vector3(0, 0, 11), 10);
        Lamp(LightType.Directional, Color.white, 1, Vector3.zero, 10, ~(1 << 3));
        Probe(p => p.gameObject.layer = 3);
        Engine.RunFrame();
        AssertSh(_mat, Color.gray);
    }

    [Fact]
    public void AttachToBoneMeasuresPointLightsFromTheBone()
    {
        // Hand at z=4, lamp at z=5: from the bone the light is 1 away along +z, giving 1 / (1 +
        // 25/9) ≈ 0.265, while the probe's own origin is 5 away, beyond range 3.
        var hand = Go("Hand").transform;
        hand.position = new Vector3(0, 0, 4);
        Lamp(LightType.Point, Color.white, 1, new Vector3(0, 0, 5), 3);
        Probe(p =>
        {
            p.AttachToBone = "Hand";
            // Hand is the second bone, so the lookup cannot just take the first entry.
            p.GetComponent<SkinnedMeshRenderer>().bones = new[] { Go("Root").transform, hand };
        }, true);
        Engine.RunFrame();
        AssertSh(_mat, RenderSettings.ambientLight, (Color.white, new Vector3(0, 0, 1), 1 / (1 + 25 / 9.0)));
    }

    [Fact]
    public void SharedMaterialGetsOriginalShaderBackWhenLastProbeDisables()
    {
        var a = Probe();
        var b = Probe();
        Assert.Same(_mat, a.Material);
        Assert.Same(_mat, b.Material);
        // The shared material keeps the runtime shader while any probe on it stays enabled; the
        // name is compared because the original Shader object was never kept.
        a.enabled = false;
        Assert.Same(_runtime, _mat.shader);
        b.enabled = false;
        Assert.Equal("Test/Original", _mat.shader.name);
    }

    [Fact]
    public void InstantiatedMaterialGetsRegisteredShaderAndIsPutBackOnDisable()
    {
        // RuntimeShader is a different Shader with the registered name, yet the copy gets the
        // registered instance, so the probe resolves it by name through the registry.
        var registered = new Shader("Test/Runtime");
        BFShaderUtility.AddShader(registered);
        var probe = Probe(p =>
        {
            p.InstantiateMaterial = true;
            p.RuntimeShader = new Shader("Test/Runtime");
        });
        var renderer = probe.GetComponent<Renderer>();
        var copy = renderer.sharedMaterial;
        Assert.NotSame(_mat, copy);
        Assert.Same(copy, probe.Material);
        Assert.Same(registered, copy.shader);
        Assert.Equal("Test/Original", _mat.shader.name);
        Engine.RunFrame();
        Assert.Equal(1f, copy.GetVector("_SHC").w);

        probe.enabled = false;
        Assert.Same(_mat, renderer.sharedMaterial);
        // Unity's == reports a destroyed object as null: the copy is destroyed once _mat is put
        // back.
        Assert.True(copy == null);
    }

    [Fact]
    public void FindChildRenderersProbesPlainRenderersOnly()
    {
        var root = Go("Root");
        // Mesh sits two levels down under a bare Empty; the particle, line and trail renderers
        // also carry _mat but get no probe.
        var mesh = Go("Mesh", Go("Empty", root.transform).transform);
        var renderer = mesh.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _mat;
        var particles = Go("Particles", root.transform);
        particles.AddComponent<ParticleSystem>();
        particles.AddComponent<MeshRenderer>().sharedMaterial = _mat;
        Go("Line", root.transform).AddComponent<LineRenderer>().sharedMaterial = _mat;
        Go("Trail", root.transform).AddComponent<TrailRenderer>().sharedMaterial = _mat;
        var probe = root.AddComponent<BFLightProbe>();
        probe.FindChildRenderers = probe.InstantiateMaterial = true;
        root.SetActive(true);
        // Only the plain MeshRenderer gets a probe, so there are two, root first; disabling the
        // root probe removes it and restores _mat.
        Assert.Equal(new[] { probe, mesh.GetComponent<BFLightProbe>() }, root.GetComponentsInChildren<BFLightProbe>());
        Assert.NotSame(_mat, renderer.sharedMaterial);

        probe.enabled = false;
        Assert.Null(mesh.GetComponent<BFLightProbe>());
        Assert.Same(_mat, renderer.sharedMaterial);
    }

    [Fact]
    public void ManagerActivatesOneLightSetPerFrame()
    {
        var root = Go("Lighting");
        BFLight Set(string name)
        {
            var go = Go(name, root.transform);
            go.AddComponent<Light>();
            return go.AddComponent<BFLight>();
        }
        var day = Set("Day");
        var night = Set("Night");
        var settings = day.gameObject.AddComponent<BFRenderSettings>();
        root.AddComponent<BFLightingManager>();
        root.SetActive(true);
        Engine.RunFrame();
        Assert.False(day.isActiveAndEnabled || night.isActiveAndEnabled);

        // Both set names are static and act on the next frame; CurrentLightSet wins over the
        // default Night.
        BFLightingManager.DefaultLightSet = "Night";
        Engine.RunFrame();
        Assert.Contains(night, BFLight.Lights);
        Assert.DoesNotContain(day, BFLight.Lights);
        BFLightingManager.CurrentLightSet = "Day";
        Engine.RunFrame();
        Assert.Contains(day, BFLight.Lights);
        Assert.DoesNotContain(night, BFLight.Lights);
        Assert.Same(settings, BFLightingManager.GetRenderSettings("Day"));
        Assert.Null(BFLightingManager.GetRenderSettings("Dusk"));
        Assert.Null(BFLightingManager.GetRenderSettings(""));

        // A second manager destroys its own object on enable and leaves the current set as it was.
        var extra = Go("Extra");
        extra.AddComponent<BFLightingManager>();
        extra.SetActive(true);
        Assert.True(extra == null);
        Assert.Equal("Day", BFLightingManager.CurrentLightSet);
    }

    [Fact]
    public void RenderSettingsApplyOnlyWhenNotUsingCurrent()
    {
        var cam = Go("Camera");
        cam.tag = "MainCamera";
        var camera = cam.AddComponent<Camera>();
        cam.SetActive(true);
        var go = Go("Settings");
        var rs = go.AddComponent<BFRenderSettings>();
        rs.fog = true;
        rs.fogColor = new Color(0.1f, 0.2f, 0.3f);
        rs.fogMode = FogMode.Exponential;
        rs.fogDensity = 0.7f;
        rs.linearFogStart = 4;
        rs.linearFogEnd = 9;
        rs.ambientLight = new Color(0.4f, 0.5f, 0.6f);
        rs.skyboxMaterial = _mat;
        rs.mainBackgroundColor = new Color(0.7f, 0.8f, 0.9f);
        go.SetActive(true);
        // With useCurrentRenderSettings at its default nothing is applied: every RenderSettings
        // field matches the snapshot and the camera keeps its default background.
        Assert.All(_settings, s => Assert.Equal(s.Value, s.Key.GetValue(null)));
        Assert.Equal(default(Color), camera.backgroundColor);

        go.SetActive(false);
        // The private flag is cleared through reflection while inactive, so the next enable
        // applies the fields, linear fog start and end included, and the main camera's background.
        typeof(BFRenderSettings).GetField("useCurrentRenderSettings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rs, false);
        go.SetActive(true);
        Assert.True(RenderSettings.fog);
        Assert.Equal(rs.fogColor, RenderSettings.fogColor);
        Assert.Equal(FogMode.Exponential, RenderSettings.fogMode);
        Assert.Equal(0.7f, RenderSettings.fogDensity);
        Assert.Equal(4f, RenderSettings.fogStartDistance);
        Assert.Equal(9f, RenderSettings.fogEndDistance);
        Assert.Equal(rs.ambientLight, RenderSettings.ambientLight);
        Assert.Same(_mat, RenderSettings.skybox);
        Assert.Equal(rs.mainBackgroundColor, camera.backgroundColor);
    }

    [Fact]
    public void LightmappedTintsOneInstancePerMaterialAndUploadsBaseLight()
    {
        var tintShader = new Shader("MiviTo/UnlitTint");
        BFShaderUtility.AddShader(tintShader);
        var root = Go("Room");
        // Root at (1, 2, 3), light at (4, 6, 8): the uploaded position is relative to the room,
        // (3, 4, 5, 1), and range 5 gives 1/25.
        root.transform.position = new Vector3(1, 2, 3);
        var sources = new List<Material>();
        Renderer R(string shader, Color baseColor)
        {
            var m = new Material(new Shader(shader));
            m.SetVector("_Color", baseColor);
            sources.Add(m);
            var r = Go("R", root.transform).AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            return r;
        }
        Color[] colors = { new Color(0.5f, 0.25f, 1), new Color(0.2f, 0.4f, 0.6f), new Color(1, 0.5f, 0.5f) };
        Renderer[] rs = { R("MiviTo/Lightmapped", colors[0]), R("MiviTo/UnlitTint", colors[1]), R("Mobile/Unlit", colors[2]) };
        var shared = Go("R", root.transform).AddComponent<MeshRenderer>();
        // This renderer shares the first source material and must get the same copy as rs[0]: one
        // instance per source material.
        shared.sharedMaterial = sources[0];
        root.AddComponent<BFLightmapped>();
        root.SetActive(true);
        var light = Lamp(LightType.Point, new Color(1, 0.5f, 0.25f), 3, new Vector3(4, 6, 8), 5);
        light.TintMultiply = new Color(2, 1.5f, 0.5f);
        light.TintAdd = new Color(0.1f, 0, 0.2f);
        BFLightmapped.BaseLight = BFLightmapped.TintLight = light;
        Engine.RunFrame();
        Assert.Same(rs[0].sharedMaterial, shared.sharedMaterial);
        // Only the Mobile/Unlit copy is moved to the registered tint shader; its source keeps its
        // shader.
        Assert.Same(tintShader, rs[2].sharedMaterial.shader);
        Assert.Equal("Mobile/Unlit", sources[2].shader.name);
        for (int i = 0; i < 3; i++)
        {
            var m = rs[i].sharedMaterial;
            Assert.NotSame(sources[i], m);
            Assert.Equal(new Vector4(3, 4, 5, 1), m.GetVector("_FXLightPosition"));
            Assert.Equal(new Vector4(1, 0.5f, 0.25f, 1.5f), m.GetVector("_FXLightColor"));
            Assert.Equal(1 / 25f, m.GetFloat("_FXLightInvRangeSquared"));
            // Tint is base times TintMultiply plus TintAdd; for colors[0] that is (0.5*2+0.1,
            // 0.25*1.5, 1*0.5+0.2) = (1.1, 0.375, 0.7).
            Assert.Equal((Vector4)(colors[i] * light.TintMultiply + light.TintAdd), m.GetVector("_Color"));
        }

        // With BaseLight cleared and the light disabled, one frame zeroes the light colour and
        // puts back each untinted base colour.
        BFLightmapped.BaseLight = null;
        light.enabled = false;
        Engine.RunFrame();
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(Vector4.zero, rs[i].sharedMaterial.GetVector("_FXLightColor"));
            Assert.Equal((Vector4)colors[i], rs[i].sharedMaterial.GetVector("_Color"));
        }
    }

    [Fact]
    public void CrossfaderFollowsIndicesAndBlend()
    {
        var go = Go("Fader");
        go.AddComponent<MeshRenderer>().sharedMaterial = _mat;
        var fader = go.AddComponent<BFTextureCrossfader>();
        var textures = fader.Textures = new[] { new Texture2D(1, 1), new Texture2D(1, 1) };
        // Index 2 is past the two textures, so _AltTex stays null while the blend and keyword
        // still apply; -1 below likewise empties _MainTex.
        fader.MainTextureIndex = 1;
        fader.AltTextureIndex = 2;
        fader.AltTextureBlend = 0.3f;
        go.SetActive(true);
        Engine.RunFrame();
        Assert.Same(textures[1], _mat.GetTexture("_MainTex"));
        Assert.Null(_mat.GetTexture("_AltTex"));
        Assert.Equal(0.3f, _mat.GetFloat("_AltTexBlend"));
        Assert.True(_mat.IsKeywordEnabled("ENABLE_ALT_TEX"));

        fader.MainTextureIndex = -1;
        fader.AltTextureIndex = 0;
        fader.AltTextureBlend = 0.8f;
        Engine.RunFrame();
        Assert.Null(_mat.GetTexture("_MainTex"));
        Assert.Same(textures[0], _mat.GetTexture("_AltTex"));
        Assert.Equal(0.8f, _mat.GetFloat("_AltTexBlend"));
        fader.enabled = false;
        Assert.False(_mat.IsKeywordEnabled("ENABLE_ALT_TEX"));
    }

    [Fact]
    public void AddedShaderWinsOverFindUntilCleared()
    {
        var added = new Shader("Test/Registry");
        // found is made after added with the same name: while registered FindShader returns added,
        // a name never added falls through to the engine lookup, and after ClearShaders that
        // lookup returns found.
        var found = new Shader("Test/Registry");
        BFShaderUtility.AddShader(added);
        Assert.Same(added, BFShaderUtility.FindShader("Test/Registry"));
        var plain = new Shader("Test/NeverAdded");
        Assert.Same(plain, BFShaderUtility.FindShader("Test/NeverAdded"));
        BFShaderUtility.ClearShaders();
        Assert.Same(found, BFShaderUtility.FindShader("Test/Registry"));
    }
}
