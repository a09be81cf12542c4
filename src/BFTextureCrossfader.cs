/*
 * Every LateUpdate writes two textures chosen by index, plus a blend weight, into the renderer's
 * shared material, so all renderers using that material change too.
 */
using UnityEngine;

public class BFTextureCrossfader : MonoBehaviour {
    public Texture2D[]  Textures;
    public int          MainTextureIndex;
    public int          AltTextureIndex;
    [Range(0.0f, 1.0f)]
    public float        AltTextureBlend;

    private Renderer _renderer;
    private Material _material;
    private int _mainTexShaderID;
    private int _altTexShaderID;
    private int _altTexBlendShaderID;

    void OnEnable() {
        _mainTexShaderID = Shader.PropertyToID("_MainTex");
        _altTexShaderID = Shader.PropertyToID("_AltTex");
        _altTexBlendShaderID = Shader.PropertyToID("_AltTexBlend");
        _renderer = GetComponent<Renderer>();
    }

    void OnDisable() {
        if (_material != null) {
            _material.DisableKeyword("ENABLE_ALT_TEX");
            _material = null;
        }
    }

    private Texture GetTexture(int textureIndex) {
        // A null array or an index outside it gives a null texture rather than an exception.
        return (Textures != null && textureIndex >= 0 && textureIndex < Textures.Length) ? Textures[textureIndex] : null;
    }

    void LateUpdate() {
        if (_renderer == null) {
            return;
        }

        Material m = _renderer.sharedMaterial;
        if (m == null) {
            return;
        }

        // The keyword is enabled once per material change, and OnDisable turns it off only on the
        // last material seen.
        if (m != _material) {
            _material = m;
            _material.EnableKeyword("ENABLE_ALT_TEX");
        }

        m.SetTexture(_mainTexShaderID, GetTexture(MainTextureIndex));
        m.SetTexture(_altTexShaderID, GetTexture(AltTextureIndex));
        m.SetFloat(_altTexBlendShaderID, AltTextureBlend);
    }
}
