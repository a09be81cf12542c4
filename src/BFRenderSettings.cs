/*
 * Copies its fog, ambient and skybox fields into Unity's global RenderSettings, and its background
 * colour onto the main camera, every time it is enabled, in edit mode too. While the hidden
 * useCurrentRenderSettings flag keeps its default of true, it changes nothing.
 */
using UnityEngine;

[ExecuteInEditMode]
public class BFRenderSettings : MonoBehaviour {
    [SerializeField, HideInInspector] private bool useCurrentRenderSettings = true;
    public bool fog;
    public Color fogColor = Color.gray;
    public FogMode fogMode = FogMode.Linear;
    public float fogDensity = 0.5f;
    public float linearFogStart = 0.0f;
    public float linearFogEnd = 100.0f;

    public Color ambientLight = Color.black;
    public Material skyboxMaterial;
    public Color mainBackgroundColor = Color.black;

    void OnEnable() {
        if (!useCurrentRenderSettings) {
            RefreshSettings();
        }
    }

    private void RefreshSettings() {
        RenderSettings.fog = fog;
        RenderSettings.fogColor = fogColor;
        RenderSettings.fogMode = fogMode;
        RenderSettings.fogDensity = fogDensity;
        RenderSettings.fogStartDistance = linearFogStart;
        RenderSettings.fogEndDistance = linearFogEnd;
        RenderSettings.ambientLight = ambientLight;
        RenderSettings.skybox = skyboxMaterial;

        // Without a camera tagged as main, only the global settings change.
        if (Camera.main != null) {
            Camera.main.backgroundColor = mainBackgroundColor;
        }
    }
}
