/*
 * Runs AssetManager and ContentDownloader from Unity's frame loop, and also runs AssetManager in
 * LateUpdate.
 */
using UnityEngine;

namespace EVVONEX.Unity
{
    public class AssetManagerBehaviour : MonoBehaviour
    {
        private void Update()
        {
            AssetManager.Update();
            ContentDownloader.Update();
        }

        private void LateUpdate()
        {
            AssetManager.LateUpdate();
        }
    }
}
