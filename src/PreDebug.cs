/*
 * Supplies the start stamps for DebugData's frame timing. The first fixed step of a frame stamps
 * the physics start, and Update adds the span up to itself into phyAccum, then stamps cpuTime. An
 * end-of-frame coroutine adds the time since PostDebug's LateUpdate stamp into gpuAccum.
 */
using System.Collections;
using UnityEngine;

namespace CalbeTo {
    internal class PreDebug : MonoBehaviour {
        bool  _firstFixedUpdateSeen;
        float _physicsTime;

        void Start() {
            StartCoroutine(EndOfFrame());
        }

        IEnumerator EndOfFrame() {
            while (true) {
                yield return new WaitForEndOfFrame();

                DebugData.gpuAccum += Time.realtimeSinceStartup - DebugData.gpuTime;
            }
        }

        void FixedUpdate() {
            if (!_firstFixedUpdateSeen) {
                _physicsTime = Time.realtimeSinceStartup;
                _firstFixedUpdateSeen = true;
            }
        }

        void Update() {
            if (_firstFixedUpdateSeen) {
                _firstFixedUpdateSeen = false;
                DebugData.phyAccum    += Time.realtimeSinceStartup - _physicsTime;
            }

            DebugData.cpuTime = Time.realtimeSinceStartup;
        }
    }
}
