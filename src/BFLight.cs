/*
 * Keeps every enabled light in shared static collections and caches its type, culling mask, range,
 * intensity and colour when it is enabled; ApplyLightSettings writes the cached values back. While
 * DisablePointLights is set, non-directional lights get a zero culling mask so they light nothing,
 * and the saved mask comes back on disable. The first enabled light with AffectEnvironment becomes
 * BFLightmapped.BaseLight until that light is disabled.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(Light))]
public class BFLight : MonoBehaviour
{
    public static bool EnableFastLighting = true;
    public static bool DisablePointLights = true;
    public static List<BFLight> Lights = new List<BFLight>();
    /// <summary>
    /// Keyed by GameObject name, so a later object with the same name replaces the earlier entry.
    /// </summary>
    public static Dictionary<string, BFLight> LightsByName = new Dictionary<string, BFLight>();
    public bool AffectEnvironment;

    public Color TintMultiply = Color.white;
    public Color TintAdd = Color.black;

    [HideInInspector]
    public Light Light;

    [HideInInspector]
    public LightType LightType;
    [HideInInspector]
    public Transform Transform;
    [HideInInspector]
    public LayerMask CullingMask;
    [HideInInspector]
    public float Intensity, Range;
    [HideInInspector]
    public Color Color;
    
    public static void DisableAllLights()
    {
        // Works on a copy because SetActive(false) runs OnDisable, which removes the light from
        // Lights while the loop would still be walking it.
        var currentLights = new List<BFLight>( Lights );
        for( int i = 0; i < currentLights.Count; ++i )
        {
            var light = currentLights[i];
            if( light != null && light.gameObject != null )
            {
                light.TintAdd = Color.black;
                light.TintMultiply = Color.white;
                light.gameObject.SetActive( false );
            }
        }
    }

    public void ApplyLightSettings()
    {
        if( Light != null )
        {
            Light.intensity = Intensity;
            Light.range = Range;
            Light.color = Color;
        }
    }

    void Awake()
    {
        Light = GetComponent<Light>();
        Transform = transform;
        LightsByName[gameObject.name] = this;
    }

    void OnEnable()
    {
        // Saved before the mask may be zeroed below, so OnDisable can restore the original.
        CullingMask = Light.cullingMask;
        LightType = Light.type;
        Lights.Add( this );

        if( AffectEnvironment && BFLightmapped.BaseLight == null )
        {
            BFLightmapped.BaseLight = this;
        }

        if( DisablePointLights && LightType != LightType.Directional )
        {
            Light.cullingMask = 0;
        }

        Range = Light.range;
        Intensity = Light.intensity;
        Color = Light.color;
    }

    void OnDisable()
    {
        Lights.Remove( this );
        Light.cullingMask = CullingMask;

        if( BFLightmapped.BaseLight == this )
        {
            BFLightmapped.BaseLight = null;
        }
    }

    void OnDestroy()
    {
        BFLight light;
        // Removes the entry only if it still points to this light, so a newer light with the same
        // name stays registered.
        if( LightsByName.TryGetValue( gameObject.name, out light ) && light == this )
        {
            LightsByName.Remove( gameObject.name );
        }
    }
}
