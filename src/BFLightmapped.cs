/*
 * Turns the renderers under this object into per-object material copies that a shared base light
 * and tint light drive every frame. Start, when fast lighting is on, swaps each shader for its
 * BFShaderUtility version, makes one copy per distinct lightmapped, tinted or mobile-unlit
 * material and records its starting colour. LateUpdate then writes the base light's local-space
 * position, inverse squared range and colour into every copy and sets the main colour from the
 * tint light.
 */
using System.Collections.Generic;
using UnityEngine;

public class BFLightmapped : MonoBehaviour {
    /// <summary>
    /// Parallel arrays, so _colors[i] is the starting main colour of _materials[i]; both stay null
    /// without fast lighting, which makes LateUpdate return at once.
    /// </summary>
    private Material[] _materials;
    private Color[] _colors;
    private static int FXLightPositionAttr;
    private static int FXLightColorAttr;
    private static int FXLightInvRangeSquaredAttr;
    private static int MainColorAttr;
    private static Vector4 _tmpVec4 = Vector4.one;

    /// <summary>
    /// Static, so every instance reads the same base and tint lights.
    /// </summary>
    public static BFLight BaseLight;

    public static BFLight TintLight;

    private void Start() {
        FXLightPositionAttr = Shader.PropertyToID("_FXLightPosition");
        FXLightColorAttr = Shader.PropertyToID("_FXLightColor");
        FXLightInvRangeSquaredAttr = Shader.PropertyToID("_FXLightInvRangeSquared");
        MainColorAttr = Shader.PropertyToID("_Color");

        if (BFLight.EnableFastLighting) {
            var materialsList = new List<Material>();
            var outMaterialsList = new List<Material>();
            var colorsList = new List<Color>();

            // add all children with valid materials (assume that all materials need to be instanced).
            Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
            // Passing true to GetComponentsInChildren includes renderers on inactive objects.
            for (int i = 0, c = renderers.Length; i < c; ++i) {
                Renderer r = renderers[i];
                Material mat = r.sharedMaterial;
                if (mat != null && mat.shader != null) {
                    Shader updatedShader = BFShaderUtility.FindShader(mat.shader.name);
                    if (updatedShader != null) {
                        mat.shader = updatedShader;
                    }

                    if (mat.shader.name.StartsWith("MiviTo/Lightmapped") || mat.shader.name.StartsWith("MiviTo/UnlitTint")) {
                        // Index into the list of original materials; later renderers sharing an
                        // original get the copy made for the first one.
                        int index = materialsList.IndexOf(mat);
                        if (index == -1) {
                            colorsList.Add(mat.GetVector(MainColorAttr));
                            materialsList.Add(mat);
                            outMaterialsList.Add(r.material);
                        }
                        else {
                            r.sharedMaterial = outMaterialsList[index];
                        }
                    }
                    else if (mat.shader.name.StartsWith("Mobile/Unlit")) {
                        int index = materialsList.IndexOf(mat);
                        if (index == -1) {
                            // Mobile unlit materials are copied and moved to the tint shader so
                            // they receive the same colour updates.
                            r.sharedMaterial = r.material;
                            r.sharedMaterial.shader = BFShaderUtility.FindShader("MiviTo/UnlitTint");
                            colorsList.Add(r.sharedMaterial.GetVector(MainColorAttr));
                            materialsList.Add(mat);
                            outMaterialsList.Add(r.sharedMaterial);
                        }
                        else {
                            r.sharedMaterial = outMaterialsList[index];
                        }
                    }
                }
            }

            _materials = outMaterialsList.ToArray();
            _colors = colorsList.ToArray();
        }
    }

    private void LateUpdate() {
        if (_materials == null) {
            return;
        }

        for (int i = 0; i < _materials.Length; i++) {
            Material mat = _materials[i];

            if (BaseLight == null) {
                // Only the colour is zeroed; position and range keep their last values.
                mat.SetVector(FXLightColorAttr, Vector4.zero);
            }
            else {
                // For example, a range of 4 gives 1/16 = 0.0625.
                mat.SetFloat(FXLightInvRangeSquaredAttr, 1.0F / (BaseLight.Light.range * BaseLight.Light.range));

                Vector3 lp = transform.worldToLocalMatrix.MultiplyPoint3x4(BaseLight.Transform.position);
                _tmpVec4.x = lp.x;
                _tmpVec4.y = lp.y;
                _tmpVec4.z = lp.z;
                _tmpVec4.w = 1.0F;
                mat.SetVector(FXLightPositionAttr, _tmpVec4);

                Color lightCol = BaseLight.Light.color;
                _tmpVec4.x = lightCol.r;
                _tmpVec4.y = lightCol.g;
                _tmpVec4.z = lightCol.b;
                _tmpVec4.w = BaseLight.Light.intensity * 0.5F;
                mat.SetVector(FXLightColorAttr, _tmpVec4);
            }

            // Without an active tint light the recorded colour is restored, so a tint never
            // lingers; otherwise colour times TintMultiply plus TintAdd.
            if (TintLight == null || !TintLight.isActiveAndEnabled) {
                mat.SetVector(MainColorAttr, (Vector4)_colors[i]);
            }
            else {
                mat.SetVector(MainColorAttr, (Vector4)(_colors[i] * TintLight.TintMultiply + TintLight.TintAdd));
            }
        }
    }
}
