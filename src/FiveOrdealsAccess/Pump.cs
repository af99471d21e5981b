using UnityEngine;

namespace FiveOrdealsAccess
{
    /// <summary>Runs the regular tick even if the plugin's own Update is somehow not invoked.</summary>
    internal sealed class Pump : MonoBehaviour
    {
        /// <summary>
        /// Plugin.Tick's frame guard drops the second call in a frame.
        /// </summary>
        private void Update() { Plugin.Tick(); }

        // The late tick; Plugin.LateTick runs it at most once per frame.
        private void LateUpdate() { Plugin.LateTick(); }
    }
}
