/*
 * Lights a mesh or skinned mesh with second-order spherical harmonics built from the scene's
 * ambient colour and each BFLight, written into the material's SH shader vectors. Initialize runs
 * from OnEnable when fast lighting is on. It chooses either a per-object material copy or a
 * reference-counted shared material kept in a static table, and swaps in a runtime shader. Each
 * LateUpdate clears 27 coefficients, adds ambient, point and directional light through the static
 * Add methods, and packs the result in UpdateMaterial. Probes sharing a material share one updated
 * flag, which Update clears every frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class BFLightProbe : MonoBehaviour {
    /// <summary>
    /// In shared mode one instance is held by every probe whose renderer uses the same shared
    /// material, so refCount and updated are common to all of them.
    /// </summary>
    private class MaterialInfo {
        public int refCount;
        public bool updated;
        public Material material;
        /// <summary>
        /// Non-null only in instanced mode, where it holds the shared material to put back;
        /// OnDisable uses it to tell the two modes apart.
        /// </summary>
        public Material originalMaterial;
        public UnityEngine.Shader originalShader;
    }

    private const float k2SqrtPI = 3.5449078f;
    private const float kInv2SqrtPI = 0.2820948f;
    private const float kSqrt3Div2SqrtPI = 0.48860252f;
    private const float kSqrt15Div2SqrtPI = 1.0925485f;
    private const float k3Sqrt5Div4SqrtPI = 0.9461747f;
    private const float kSqrt15Div4SqrtPI = 0.54627424f;
    private const float kOneThird = 1.0f / 3.0f;
    private const float kNormalization = 2.956793f;
    private const float kSqrtPI = 1.7724539f;
    private const float kSqrt3Div3SqrtPI = 0.325735f;
    private const float kSqrt15Div8SqrtPI = 0.27313712f;
    private const float kSqrt5Div16SqrtPI = 0.07884789f;
    private const float k3Sqrt5Div16SqrtPI = 0.23654367f;
    private const float kHalfSqrt8Div15SqrtPI = 0.13656856f;
    /// <summary>
    /// Directional contributions whose absolute intensity is below this are dropped, which also
    /// removes point lights that attenuation has made faint.
    /// </summary>
    private const float kIntensityThreshold = 0.05f;

    public bool FindChildRenderers = false;
    public bool InstantiateMaterial = false;
    public Shader RuntimeShader = null;
    public string AttachToBone;
    private LayerMask _mask;
    private MaterialInfo _material = null;
    private Renderer _renderer = null;
    /// <summary>
    /// Bone resolved from AttachToBone; when it stays null, point lights are measured from the
    /// renderer's bounds centre.
    /// </summary>
    private Transform _transform = null;
    private int _sharId;
    private int _shagId;
    private int _shabId;
    private int _shbrId;
    private int _shbgId;
    private int _shbbId;
    private int _shcId;
    /// <summary>
    /// Scratch buffers shared by all probes and overwritten on every use, so they hold nothing
    /// between calls.
    /// </summary>
    private static Vector4[] _tmpVectors = new Vector4[3];
    private static float[] _tmpFloats = new float[9];
    private static Dictionary<Material, MaterialInfo> _sharedMaterials = new Dictionary<Material, MaterialInfo>();
    private List<BFLightProbe> _children = new List<BFLightProbe>();
    
    [System.NonSerialized]
    private float[] _coeffs = new float[27];

    [HideInInspector]
    public Material Material { get { return _material == null ? null : _material.material; } }

    // Unity functions ////////////////////////////////////////////////
    void OnEnable() {
        if (BFLight.EnableFastLighting) {
            Initialize();
        }
    }

    void OnDisable() {
        if (_material != null) {
            // Shared mode: the original shader is put back only once no enabled probe uses the
            // material any more.
            if (_material.originalMaterial == null) {
                --_material.refCount;
                if (_material.refCount <= 0) {
                    _material.material.shader = _material.originalShader;
                    _sharedMaterials.Remove(_material.material);
                }
            }
            else if (_material.originalMaterial != _material.material) {
                _renderer.material = _material.originalMaterial;
                Destroy(_material.material);
            }
        }

        // Child probes are removed outright, so re-enabling this probe creates fresh ones through
        // SetupChildren.
        foreach (var p in _children) {
            DestroyImmediate(p);
        }

        _children.Clear();
        _material = null;
        _renderer = null;
        _transform = null;
    }

    void Update() {
        if (_material != null && _material.updated) {
            _material.updated = false;
        }
    }

    void LateUpdate() {
        // When several probes share a material, whichever LateUpdate runs first lights it from its
        // own position and the rest skip.
        if (_material != null && !_material.updated) {
            UpdateLighting();
        }
    }

    // Functions //////////////////////////////////////////////
    void UpdateLighting() {
        // clear
        System.Array.Clear(_coeffs, 0, _coeffs.Length);

        // add ambient light
        AddAmbientLight(this, RenderSettings.ambientLight);

        // add the lights
        List<BFLight> lights = BFLight.Lights;
        for (int i = 0, c = lights.Count; i < c; ++i) {
            BFLight l = lights[i];
            Light lt = l.Light;

            // Lights whose culling mask misses this object's layer bit, or whose Light is
            // disabled, add nothing; other light types fall through the switch.
            if ((l.CullingMask & _mask) != 0 && lt.enabled) {
                switch (l.LightType) {
                    case LightType.Point:
                        AddPointLight(this, lt.color, l.Transform.position, lt.range, lt.intensity);
                        break;

                    case LightType.Directional:
                        // Negated forward points from the object towards the light, the direction
                        // the basis functions are evaluated in.
                        AddDirectionalLight(this, lt.color, -l.Transform.forward, lt.intensity);
                        break;
                }
            }
        }

        UpdateMaterial();
    }

    public void RefreshSettings() {
        // Toggling runs OnDisable then OnEnable, releasing the material and child probes and
        // initializing again with current field values.
        if (enabled) {
            enabled = false;
            enabled = true;
        }
    }

    private void Initialize() {
        if (_material != null) {
            return;
        }

        // Only mesh and skinned mesh renderers with a shared material are lit; otherwise _material
        // stays null and the probe stays idle.
        if (GetComponent<Renderer>() != null && GetComponent<Renderer>().sharedMaterial != null) {
            if (GetComponent<Renderer>() is MeshRenderer || GetComponent<Renderer>() is SkinnedMeshRenderer) {
                _renderer = GetComponent<Renderer>();
                
                if (InstantiateMaterial) {
                    _material = new MaterialInfo();
                    _material.originalMaterial = _renderer.sharedMaterial;
                    // Reading Renderer.material makes Unity create a per-object copy, so this
                    // probe alone edits it.
                    _material.material = _renderer.material;
                }
                else {
                    if (!_sharedMaterials.TryGetValue(_renderer.sharedMaterial, out _material)) {
                        _material = new MaterialInfo();
                        _material.material = _renderer.sharedMaterial;
                        _material.originalShader = _renderer.sharedMaterial.shader;

                        _sharedMaterials[_material.material] = _material;
                    }

                    ++_material.refCount;
                }

                if (!string.IsNullOrEmpty(AttachToBone)) {
                    SkinnedMeshRenderer sm = gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
                    if (sm != null) {
                        // The bone is matched by exact name in the first skinned mesh renderer on
                        // this object or its children; no match leaves _transform null.
                        _transform = System.Array.Find(sm.bones, bone => bone.name == AttachToBone);
                    }
                }

                if (_transform == null && _renderer == null) {
                    _transform = transform;
                }

                _mask = 1 << gameObject.layer;
            }
        }

        if (_material != null) {
            _sharId = Shader.PropertyToID("_SHAr");
            _shagId = Shader.PropertyToID("_SHAg");
            _shabId = Shader.PropertyToID("_SHAb");
            _shbrId = Shader.PropertyToID("_SHBr");
            _shbgId = Shader.PropertyToID("_SHBg");
            _shbbId = Shader.PropertyToID("_SHBb");
            _shcId = Shader.PropertyToID("_SHC");

            // A set RuntimeShader is looked up again by name, otherwise the default name is used;
            // if nothing is found the material keeps its shader.
            RuntimeShader = BFShaderUtility.FindShader(RuntimeShader != null ? RuntimeShader.name : "MiviTo/VertexLitBFSH");
            if (RuntimeShader != null) {
                _material.material.shader = RuntimeShader;
            }
        }

        if (FindChildRenderers) {
            SetupChildren(transform, this);
        }
    }

    private static void SetupChildren(Transform parent, BFLightProbe parentProbe) {
        for (int i = 0, c = parent.childCount; i < c; ++i) {
            Transform t = parent.GetChild(i);

            // A child with its own probe, a particle system, a line renderer or a trail renderer
            // is skipped together with its whole subtree.
            bool isChild = t.gameObject.GetComponent<BFLightProbe>() == null
                && t.gameObject.GetComponent<ParticleSystem>() == null
                && t.gameObject.GetComponent<LineRenderer>() == null
                && t.gameObject.GetComponent<TrailRenderer>() == null;

            if (isChild) {
                Renderer r = t.gameObject.GetComponent<Renderer>();
                if (r == null) {
                    BFLightProbe.SetupChildren(t, parentProbe);
                }
                else {
                    // The walk stops at this child; with FindChildRenderers copied, the new probe
                    // searches its own children when it initializes.
                    BFLightProbe rlp = t.gameObject.AddComponent<BFLightProbe>();
                    rlp.FindChildRenderers = parentProbe.FindChildRenderers;
                    rlp.InstantiateMaterial = parentProbe.InstantiateMaterial;
                    rlp.RuntimeShader = parentProbe.RuntimeShader;
                    rlp.AttachToBone = parentProbe.AttachToBone;
                    parentProbe._children.Add(rlp);
                    // AddComponent already ran OnEnable with default fields, so toggling
                    // initializes again after the settings above are copied.
                    rlp.enabled = false;
                    rlp.enabled = true;
                }
            }
        }
    }

    /// <summary>
    /// Packs the coefficients into seven vectors: the A set takes the linear and constant terms,
    /// the B set four quadratic terms and C the last, one vector per colour channel.
    /// </summary>
    private void UpdateMaterial() {
        Vector4[] vectors = _tmpVectors;

        for (int i = 0; i < 3; ++i) {
            vectors[i].x = -kSqrt3Div3SqrtPI * _coeffs[9 + i];
            vectors[i].y = -kSqrt3Div3SqrtPI * _coeffs[3 + i];
            vectors[i].z = kSqrt3Div3SqrtPI * _coeffs[6 + i];
            // Part of basis 6 is folded into the constant here, since basis 6 also feeds the z of
            // the B vectors below.
            vectors[i].w = kInv2SqrtPI * _coeffs[i] - kSqrt5Div16SqrtPI * _coeffs[18 + i];
        }

        _material.material.SetVector(_sharId, vectors[0]);
        _material.material.SetVector(_shagId, vectors[1]);
        _material.material.SetVector(_shabId, vectors[2]);

        for (int i = 0; i < 3; ++i) {
            vectors[i].x = kSqrt15Div8SqrtPI * _coeffs[12 + i];
            vectors[i].y = -kSqrt15Div8SqrtPI * _coeffs[15 + i];
            vectors[i].z = k3Sqrt5Div16SqrtPI * _coeffs[18 + i];
            vectors[i].w = -kSqrt15Div8SqrtPI * _coeffs[21 + i];
        }

        _material.material.SetVector(_shbrId, vectors[0]);
        _material.material.SetVector(_shbgId, vectors[1]);
        _material.material.SetVector(_shbbId, vectors[2]);

        vectors[0].x = kHalfSqrt8Div15SqrtPI * _coeffs[24];
        vectors[0].y = kHalfSqrt8Div15SqrtPI * _coeffs[25];
        vectors[0].z = kHalfSqrt8Div15SqrtPI * _coeffs[26];
        vectors[0].w = 1.0f;
        _material.material.SetVector(_shcId, vectors[0]);

        // Other probes sharing this material now skip their LateUpdate work until Update clears
        // the flag.
        _material.updated = true;
    }

    /// <summary>
    /// Ambient light feeds only basis 0, the constant term, at indices 0 to 2.
    /// </summary>
    public static void AddAmbientLight(BFLightProbe probe, Color color) {
        var coeffs = probe._coeffs;

        coeffs[0] += color.r * k2SqrtPI;
        coeffs[1] += color.g * k2SqrtPI;
        coeffs[2] += color.b * k2SqrtPI;
    }

    public static void AddDirectionalLight(BFLightProbe probe, Color color, Vector3 direction, float intensity) {
        // Values strictly between -0.05 and 0.05 are ignored; larger negative intensities still
        // add, subtracting light.
        if (intensity < kIntensityThreshold && intensity > -kIntensityThreshold) {
            return;
        }

        float[] coeffs = probe._coeffs;

        // Get basis functions in this direction
        var dir = direction;

        var basisFunctions = _tmpFloats;
        basisFunctions[0] = kInv2SqrtPI;
        basisFunctions[1] = -(dir.y) * kSqrt3Div2SqrtPI;
        basisFunctions[2] = (dir.z) * kSqrt3Div2SqrtPI;
        basisFunctions[3] = -(dir.x) * kSqrt3Div2SqrtPI;
        basisFunctions[4] = (dir.x * dir.y) * kSqrt15Div2SqrtPI;
        basisFunctions[5] = -(dir.y * dir.z) * kSqrt15Div2SqrtPI;
        basisFunctions[6] = (dir.z * dir.z - kOneThird) * k3Sqrt5Div4SqrtPI;
        basisFunctions[7] = -(dir.x * dir.z) * kSqrt15Div2SqrtPI;
        basisFunctions[8] = (dir.x * dir.x - dir.y * dir.y) * kSqrt15Div4SqrtPI;

        // scale basis functions by intensity
        intensity *= kNormalization;
        float r = color.r * intensity;
        float g = color.g * intensity;
        float b = color.b * intensity;

        for (int basisFunctionIndex = 0; basisFunctionIndex != 9; ++basisFunctionIndex) {
            float basis = basisFunctions[basisFunctionIndex];
            coeffs[basisFunctionIndex * 3 + 0] += basis * r;
            coeffs[basisFunctionIndex * 3 + 1] += basis * g;
            coeffs[basisFunctionIndex * 3 + 2] += basis * b;
        }
    }

    public static void AddPointLight(BFLightProbe probe, Color color, Vector3 position, float range, float intensity) {
        // Measured from the attached bone when one was found, otherwise from the centre of the
        // renderer's bounds.
        Vector3 origin = probe._transform == null ? probe._renderer.bounds.center : probe._transform.position;
        Vector3 direction = position - origin;
        float rangeSqr = range * range;
        float sqrMagnitude = direction.sqrMagnitude;

        if (rangeSqr > sqrMagnitude) {
            direction.Normalize();

            // Lights at or beyond range were skipped above; inside it, distance 5 with range 10
            // gives 1/(1+25*25/100) = 1/7.25, about 0.138.
            float inverseAttenuation = 1.0f / (1.0f + 25.0f * sqrMagnitude / rangeSqr);

            AddDirectionalLight(probe, color, direction, intensity * inverseAttenuation);
        }
    }
}
