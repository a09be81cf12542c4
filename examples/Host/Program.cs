/*
 * Builds a small lit scene in code, steps it through frames and prints what the scripts produced.
 * A lighting root gets a Day and a Night set, and two renderers are added: a probe and a
 * lightmapped floor. RunAndPrint shows the Day result, the current set is switched to Night, and
 * the same output is printed again. Next a local file is requested through AssetManager, and
 * frames are pumped until the request settles; the callback prints the file's first line. Each
 * step pumps frames because results show up only after Engine.RunFrame has run.
 */
using System;
using System.IO;
using EVVONEX.Unity;
using UnityEngine;

// Plays the engine's part: builds a scene in code, runs frames and prints what the game's scripts computed.
public static class Program
{
    public static void Main(string[] args)
    {
        var lighting = new GameObject("Lighting");
        lighting.AddComponent<BFLightingManager>();
        // Each set is a child named for the set, and the manager finds it by that name:
        // DefaultLightSet and CurrentLightSet below use the same strings.
        var day = AddSet(lighting, "Day");
        AddLight(day, "Sun", LightType.Directional, new Color(1f, 0.9f, 0.7f), 1f, new Vector3(0, -1, 0));
        var night = AddSet(lighting, "Night");
        AddLight(night, "Moon", LightType.Directional, new Color(0.4f, 0.5f, 1f), 0.4f, new Vector3(0.6f, -0.8f, 0));
        // The lamp is a point light, so its position is set as well as its direction; AddLight
        // leaves AffectEnvironment false for it because it is not directional.
        AddLight(night, "Lamp", LightType.Point, new Color(1f, 0.6f, 0.2f), 2f, new Vector3(0, 0, 1)).transform.position = new Vector3(0, 2, 0);
        // Day is named as the starting set, so the first RunAndPrint should report Day as the
        // active set.
        BFLightingManager.DefaultLightSet = "Day";

        // The two renderers use different shaders, and each gets a different script; RunAndPrint
        // reads the probe's _SHA vectors and the floor's _FXLightColor back from their materials.
        var probe = AddRenderer("Probe", "Standard");
        probe.gameObject.AddComponent<BFLightProbe>();
        var floor = AddRenderer("Floor", "MiviTo/Lightmapped");
        floor.gameObject.AddComponent<BFLightmapped>();

        RunAndPrint(lighting, probe, floor);
        // Only the name changes here; the switch itself happens during the frames that RunAndPrint
        // runs next.
        BFLightingManager.CurrentLightSet = "Night";
        RunAndPrint(lighting, probe, floor);

        // Without this component nothing calls AssetManager.Update, ContentDownloader.Update or
        // AssetManager.LateUpdate, so the request below would never advance.
        new GameObject("AssetManager").AddComponent<AssetManagerBehaviour>();
        string url = "file://" + Path.GetFullPath(args.Length > 0 ? args[0] : "README.md");
        var request = AssetManager.RequestAsset<string>(url, PrintAsset);
        // The loop stops once the status is ordered after Loading, or after 100 frames, so a
        // request that never settles cannot keep the host running.
        for (int i = 0; i < 100 && request.status <= AssetRequestStatus.Loading; ++i)
        {
            Engine.RunFrame();
        }

        Console.WriteLine("uptime: {0} ms", BFNativeAppUtility.GetSystemUptimeMilliseconds());
        Console.WriteLine("free disk space: {0} bytes", BFNativeAppUtility.GetFreeDiskSpace());
        Console.WriteLine("mono heap: {0} bytes used, {1} bytes reserved", BFNativeAppUtility.GetMonoHeapUsedSize(), BFNativeAppUtility.GetMonoHeapReservedSize());
    }

    // Sets start inactive, as the manager leaves them; it turns the chosen one on.
    private static GameObject AddSet(GameObject lighting, string name)
    {
        var set = new GameObject(name);
        set.SetActive(false);
        set.transform.SetParent(lighting.transform);
        return set;
    }

    private static BFLight AddLight(GameObject set, string name, LightType type, Color color, float intensity, Vector3 forward)
    {
        var go = new GameObject(name);
        go.transform.SetParent(set.transform);
        go.transform.forward = forward;
        var light = go.AddComponent<Light>();
        light.type = type;
        light.color = color;
        light.intensity = intensity;
        var bfLight = go.AddComponent<BFLight>();
        // Only directional lights, here the sun and the moon, are marked as affecting the
        // environment.
        bfLight.AffectEnvironment = type == LightType.Directional;
        return bfLight;
    }

    private static Renderer AddRenderer(string name, string shader)
    {
        var renderer = new GameObject(name).AddComponent<MeshRenderer>();
        // Each renderer gets its own new Material, so values one script writes are not seen on the
        // other renderer.
        renderer.sharedMaterial = new Material(new Shader(shader));
        return renderer;
    }

    // The request's callback is where the game reads the asset: the manager cleans it up after.
    private static void PrintAsset(IAssetRequest<string> request)
    {
        if (request.status == AssetRequestStatus.Succeeded)
        {
            // An empty asset has no first line, so ReadLine gives null and the last field prints
            // blank.
            Console.WriteLine("{0}: {1} characters, first line: {2}", request.assetName, request.asset.Length, new StringReader(request.asset).ReadLine());
        }
        else
        {
            Console.WriteLine("{0}: {1}: {2}", request.assetName, request.status, request.error);
        }
    }

    // The manager switches sets in LateUpdate: a second frame lights the materials whatever order components run in.
    private static void RunAndPrint(GameObject lighting, Renderer probe, Renderer floor)
    {
        Engine.RunFrame();
        Engine.RunFrame();
        // Every child is checked, so if two sets were active both would be printed.
        for (int i = 0; i < lighting.transform.childCount; ++i)
        {
            var set = lighting.transform.GetChild(i).gameObject;
            if (set.activeSelf)
            {
                Console.WriteLine("active light set: " + set.name);
            }
        }
        foreach (string name in new[] { "_SHAr", "_SHAg", "_SHAb" })
        {
            Console.WriteLine("  probe {0}: {1}", name, probe.sharedMaterial.GetVector(name));
        }
        Console.WriteLine("  lightmapped _FXLightColor: " + floor.sharedMaterial.GetVector("_FXLightColor"));
    }
}
