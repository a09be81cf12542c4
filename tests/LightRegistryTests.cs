/*
 * Checks the static registry that BFLight joins and leaves through enabling, disabling and
 * destroying, and the side effects of that cycle: point-light culling masks, picking the
 * environment base light, bulk disabling and restoring saved light values. The registry and the
 * base light are static, so Dispose destroys every tracked object and clears
 * BFLightmapped.BaseLight before the next test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LightRegistryTests : IDisposable
{
    /// <summary>
    /// Every object MakeLight builds; DestroyImmediate in Dispose also drops destroyed lights from
    /// the registry, as the first test shows.
    /// </summary>
    readonly List<GameObject> _objects = new List<GameObject>();

    // Built inactive and then switched on, as a scene loads them, so the fields are set before OnEnable.
    BFLight MakeLight(string name, LightType type, bool affectEnvironment = false)
    {
        var go = new GameObject(name);
        _objects.Add(go);
        go.SetActive(false);
        go.AddComponent<Light>().type = type;
        var light = go.AddComponent<BFLight>();
        light.AffectEnvironment = affectEnvironment;
        go.SetActive(true);
        return light;
    }

    public void Dispose()
    {
        foreach (var go in _objects) Object.DestroyImmediate(go);
        BFLightmapped.BaseLight = null;
    }

    [Fact]
    public void LightsRegisterWhileActiveAndByName()
    {
        var a = MakeLight("RegistryA", LightType.Directional);
        var b = MakeLight("RegistryB", LightType.Point);
        Assert.Contains(a, BFLight.Lights);
        Assert.Contains(b, BFLight.Lights);
        Assert.Same(a, BFLight.LightsByName["RegistryA"]);
        Assert.Same(b.GetComponent<Light>(), b.Light);

        a.gameObject.SetActive(false);
        Assert.DoesNotContain(a, BFLight.Lights);
        Assert.Contains(b, BFLight.Lights);

        Object.DestroyImmediate(b.gameObject);
        Assert.DoesNotContain(b, BFLight.Lights);
        Assert.False(BFLight.LightsByName.ContainsKey("RegistryB"));
    }

    [Fact]
    public void PointLightCullingMaskIsZeroedWhileEnabled()
    {
        var point = MakeLight("MaskPoint", LightType.Point);
        var sun = MakeLight("MaskSun", LightType.Directional);
        point.gameObject.SetActive(false);
        // Set while inactive, so the enable cycle saves 0x30: the point light reads 0 while
        // enabled, the directional light keeps the default -1 (every layer), and disabling the
        // component alone puts 0x30 back.
        point.Light.cullingMask = 0x30;
        point.gameObject.SetActive(true);
        Assert.Equal(0, point.Light.cullingMask);
        Assert.Equal(-1, sun.Light.cullingMask);

        point.enabled = false;
        Assert.Equal(0x30, point.Light.cullingMask);
    }

    [Fact]
    public void FirstEnvironmentLightBecomesBaseLight()
    {
        // AffectEnvironment is false here, so this light never counts; of the two that do, the
        // first enabled wins, and disabling it gives null because the second is already disabled.
        MakeLight("PlainLight", LightType.Directional);
        var first = MakeLight("EnvFirst", LightType.Directional, true);
        var second = MakeLight("EnvSecond", LightType.Point, true);
        Assert.Same(first, BFLightmapped.BaseLight);

        second.enabled = false;
        Assert.Same(first, BFLightmapped.BaseLight);
        first.enabled = false;
        Assert.Null(BFLightmapped.BaseLight);
    }

    [Fact]
    public void DisableAllLightsResetsTintsAndDeactivates()
    {
        var a = MakeLight("TintA", LightType.Directional);
        var b = MakeLight("TintB", LightType.Point);
        a.TintMultiply = new Color(2, 2, 2);
        b.TintAdd = new Color(0.1f, 0.2f, 0.3f);

        // Tints go back to neutral values: white for the multiply tint, black for the added tint.
        BFLight.DisableAllLights();

        Assert.Empty(BFLight.Lights);
        Assert.False(a.gameObject.activeSelf);
        Assert.False(b.gameObject.activeSelf);
        Assert.Equal(Color.white, a.TintMultiply);
        Assert.Equal(Color.black, b.TintAdd);
    }

    [Fact]
    public void ApplyLightSettingsRestoresSavedValues()
    {
        var light = MakeLight("Saved", LightType.Point);
        light.gameObject.SetActive(false);
        light.Light.intensity = 2.5f;
        light.Light.range = 7f;
        light.Light.color = new Color(1, 0.5f, 0.25f);
        light.gameObject.SetActive(true);

        // Overwritten after enabling; ApplyLightSettings must copy back the 2.5, 7 and colour
        // saved at enable, not keep these.
        light.Light.intensity = 0;
        light.Light.range = 1;
        light.Light.color = Color.black;
        light.ApplyLightSettings();

        Assert.Equal(2.5f, light.Light.intensity);
        Assert.Equal(7f, light.Light.range);
        Assert.Equal(new Color(1, 0.5f, 0.25f), light.Light.color);
    }
}
