using System.Collections.Generic;
using UnityEngine;

///<summary>
///Manages the light sets in a BFRoom.  It is assumed that any object with this behavior is only found
///in a room object if it exists (it should be part of the lighting bundle)
///</summary>
public class  BFLightingManager : MonoBehaviour {
	/// <summary>
	/// Only one manager is live at a time; the static accessors below read through this field and
	/// return null while no manager is enabled.
	/// </summary>
	private static BFLightingManager  _instance = null;
	private string                    _currentLightSet;
	private string                    _defaultLightSet;
	private Dictionary<string, GameObject>   _lightSets = new Dictionary<string, GameObject>();
    private Dictionary<string, BFRenderSettings> _renderSettings = new Dictionary<string, BFRenderSettings>();

	// Properties ///////////////////////////////////////////////////
	/// <summary>
	///Gets and sets the active lighting set for the room.
	/// </summary>
	static public string  CurrentLightSet {
		get { return _instance == null ? null : _instance._currentLightSet; }
		set { if (_instance != null) { _instance._currentLightSet = value; } }
	}

	static public string  DefaultLightSet {
		get { return _instance == null ? null : _instance._defaultLightSet; }
		set { if (_instance != null) { _instance._defaultLightSet = value; } }
	}

    static public BFRenderSettings GetRenderSettings(string name)
    {
        // Returns null for a null or empty name, an unknown name, or a light set whose object has
        // no BFRenderSettings.
        return _instance == null || string.IsNullOrEmpty(name) ? null : (_instance._renderSettings.ContainsKey(name) ? _instance._renderSettings[name] : null);
    }


	// Unity methods ////////////////////////////////////////////////
	void OnEnable() {
		// A second manager enabling while one is live destroys itself, so the first one keeps
		// ownership of the light sets.
		if (_instance != null && _instance != this) {
			Destroy(gameObject);
            Debug.LogWarning("Destroying extra lighting manager. This probably means there is a Lighting prefab reference in a dungeon room prefab");
			return;
		}
		_instance = this;
	}

	void OnDisable() {
		if (_instance == this) {
			_instance = null;
		}
	}

	// Use this for initialization
	void Start() {
		// register every child of the lighting manager as a light set
		GameObject  child = gameObject;
		if (child != null) {
            for (int i = 0, c = child.transform.childCount; i < c; ++i)
            {
                Transform t = child.transform.GetChild(i);
                var go = t.gameObject;
                // Every set starts inactive, so Refresh is the only thing that turns one on.
                go.SetActive(false);
                _lightSets.Add(go.name, go);
                _renderSettings.Add(go.name, go.GetComponent<BFRenderSettings>());
            }
		}

		// do the initial transition to wherever this is supposed to go
		Refresh();
	}

	/// <summary>
	/// Runs every frame so a change to CurrentLightSet or DefaultLightSet takes effect without an
	/// explicit call.
	/// </summary>
	void LateUpdate() {
		Refresh();
	}

	void Refresh() {
		GameObject  active = null;

	    // activate a single lighting set and deactivate others
		foreach (var pair in _lightSets) {
			// CurrentLightSet wins when it is set. If neither name matches a child, every set ends
			// up disabled.
			if (pair.Key == (CurrentLightSet ?? DefaultLightSet)) {
				active = pair.Value;
			} else {
				if (pair.Value.activeSelf) {
					pair.Value.SetActive(false);
				}
			}
		}

		// SetActive is called only on a change, which avoids re-running OnEnable on the set every
		// frame.
		if (active != null && !active.activeSelf) {
			active.SetActive(true);
		}
	}
}
