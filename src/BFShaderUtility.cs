using System.Collections.Generic;
using UnityEngine;

public class BFShaderUtility {
    private static Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

    public static void AddShader(Shader shader) {
        // Keyed by shader name. A later shader with the same name replaces the earlier one.
        _shaders[shader.name] = shader;
    }

    public static void ClearShaders() {
        _shaders.Clear();
    }

    public static Shader FindShader(string name) {
        Shader foundShader = null;
        // Registered shaders take priority, and Shader.Find is used only for names that were never
        // added.
        if (_shaders.TryGetValue(name, out foundShader)) {
            return foundShader;
        }

        // Fall back to Shader.Find.  Going forward: use BFShaderUtility.FindShader
        // and make sure to add all new shaders to the bundle.
        foundShader = Shader.Find(name);

        return foundShader;
    }
}
