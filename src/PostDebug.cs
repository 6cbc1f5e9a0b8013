/*
 * In LateUpdate, adds the time since PreDebug's Update stamp to cpuAccum and stamps gpuTime for
 * the end-of-frame measure.
 */
using UnityEngine;

namespace CalbeTo {
    internal class PostDebug : MonoBehaviour {
        void LateUpdate() {
            DebugData.gpuTime =  Time.realtimeSinceStartup;
            DebugData.cpuAccum += Time.realtimeSinceStartup - DebugData.cpuTime;
        }
    }
}
