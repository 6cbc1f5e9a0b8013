/*
 * Measures frame timing and shows it in UI text once per unscaled-time interval. The PreDebug and
 * PostDebug helpers on the same object write realtime stamps and running sums into the static cpu,
 * gpu and phy properties each frame. Update here counts frames and FixedUpdate counts fixed steps.
 * When the interval runs out, Update turns the sums into per-frame and per-step averages, adds
 * them to a rolling history, and zeroes every counter for the next interval. Static
 * StartRecord/EndRecord, UpdateData and TrackRecorder let any code feed extra timings, values and
 * profiler recorders into the same refresh.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace CalbeTo {
    public class DebugData : MonoBehaviour {
        [SerializeField]
        bool _startOn = true;

        [SerializeField]
        GameObject _container;

        [SerializeField]
        Text       _standardTextUI;

        [SerializeField]
        Text _customTextUI;

        [SerializeField]
        Text _customDataTextUI;

        [SerializeField]
        Text _recorderTextUI;

        [Space]
        [SerializeField]
        float _updateInterval = 0.5F;

        /// <summary>
        /// Length of the rolling-average window in seconds of realtime; with the default 0.5 s
        /// interval, about ten refreshes are averaged.
        /// </summary>
        [SerializeField]
        float _historyStoreSecs = 5f;

        PreDebug  _preDebug;
        PostDebug _postDebug;

        float _timeTilUpdate;
        int   _frames;
        int   _physicsFrames;
        float _accumulatedTime;

        string _outputStr;

        /// <summary>
        /// Refresh results, oldest first. _historyMean holds the running sum of their
        /// displayedTime, not a mean, and is divided by the entry count when printed.
        /// </summary>
        readonly Queue<HistoryEntry>            _history     = new Queue<HistoryEntry>();
        /// <summary>
        /// These are static, so the timings, data and recorders fed through the static methods are
        /// shared by all instances and outlive a destroyed one; only _recorders is cleared in
        /// OnDestroy.
        /// </summary>
        static   Dictionary<string, CustomTime> _customTimes = new Dictionary<string, CustomTime>();

        static Dictionary<string, object> _customData = new Dictionary<string, object>();

        static List<(string, Recorder)> _recorders = new List<(string, Recorder)>();
        static StringBuilder            _recorderResults = new StringBuilder();

        static StringBuilder _uiStringBuilder = new StringBuilder();

        float _historyMean;

        const string UNFORMATTED_OUTPUT    = "FPS: {0:F2} CPU: {1:F2}ms ({2:F2}ms) FXU: {3:F2}ms GPU: {4:F2}ms MEM: {5:F2}MB";
        const string CUSTOM_OUTPUT         = "{0}: {1:F2}ms\n";
        const string CUSTOM_DATA_OUTPUT    = "{0}: {1}\n";
        const string EDITOR_MACRO          = "UNITY_EDITOR";
        const string DEV_BUILD_MACRO       = "DEVELOPMENT_BUILD";
        const int    MILLISECONDS_IN_SECOND = 1000;
        /// <summary>
        /// 1024 * 1024; the memory output divides by it.
        /// </summary>
        const int    BYTES_IN_MEGABYTES = 1048576;

        struct HistoryEntry {
            public float timestamp;
            public float displayedTime;
        }

        class CustomTime {
            public      float startTime;
            public      float accumulated;
            public      int   timesRecorded;
        }

        public static float currentFPS { get; private set; }

        public static float currentFixedDuration { get; private set; }

        /// <summary>
        /// Written by PreDebug and PostDebug. The Accum values sum seconds over the current
        /// interval and are zeroed at each refresh. cpuTime and gpuTime are realtime stamps from
        /// those helpers' latest Update and LateUpdate.
        /// </summary>
        internal static float phyAccum { get; set; }
        internal static float cpuAccum { get; set; }
        internal static float gpuAccum { get; set; }
        internal static float cpuTime  { get; set; }
        internal static float gpuTime  { get; set; }

        void Awake() {

            _preDebug  = GetComponent<PreDebug>();
            _postDebug = GetComponent<PostDebug>();

            _standardTextUI.text = "";
            _customTextUI.text   = "";

            _container.SetActive(_startOn);
        }

        void OnDestroy() {
            _recorders.Clear();
        }

        /// <summary>
        /// Awake runs first, so helpers it found are reused and missing ones are added here. The
        /// countdown restarts, so the first refresh comes a full interval after enabling.
        /// </summary>
        void OnEnable() {
            if (_preDebug == null) {
                _preDebug = gameObject.AddComponent<PreDebug>();
            }

            if (_postDebug == null) {
                _postDebug = gameObject.AddComponent<PostDebug>();
            }

            _preDebug.enabled  = true;
            _postDebug.enabled = true;

            _timeTilUpdate = _updateInterval;
        }

        /// <summary>
        /// This stops the helpers' Update, FixedUpdate and LateUpdate callbacks, so those no longer
        /// add to the static sums.
        /// </summary>
        void OnDisable() {
            if (_preDebug != null) {
                _preDebug.enabled = false;
            }

            if (_postDebug != null) {
                _postDebug.enabled = false;
            }
        }

        void FixedUpdate() {
            ++_physicsFrames;
        }

        void Update() {
            _timeTilUpdate -= Time.unscaledDeltaTime;
            ++_frames;
            _accumulatedTime += Time.unscaledDeltaTime;

            if (_timeTilUpdate <= 0.0F) {
                // Calculate stats
                currentFPS           = _frames        / _accumulatedTime;
                // Example: a phyAccum of 0.05 s over 25 fixed steps gives 2 ms per step. The
                // division is in float, so an interval with no fixed steps yields NaN or infinity
                // instead of throwing.
                currentFixedDuration = phyAccum / _physicsFrames * MILLISECONDS_IN_SECOND;
                // Per-frame CPU span plus per-step physics span, in ms. For example, a cpuAccum of
                // 0.15 s over 30 frames is 5 ms; adding the 2 ms above gives 7 ms.
                float displayedTime  = (cpuAccum / _frames + phyAccum / _physicsFrames) * MILLISECONDS_IN_SECOND;

                _history.Enqueue(new HistoryEntry { timestamp = cpuTime, displayedTime = displayedTime });
                _historyMean += displayedTime;

                // Drops entries stamped _historyStoreSecs or more before the current cpuTime and
                // subtracts each from the sum. The entry just added has an age of zero, so with a
                // positive window it always stays, and the divisor below is at least one.
                while (_history.Count > 0) {
                    HistoryEntry entry = _history.Peek();

                    if (cpuTime - entry.timestamp < _historyStoreSecs) {
                        break;
                    }

                    _historyMean -= entry.displayedTime;
                    _history.Dequeue();
                }

                // The fields are, in order: FPS; this interval's CPU plus physics ms; its rolling
                // average; ms per fixed step; ms per frame of the end-of-frame span labelled GPU;
                // and the managed heap size in MiB, read from GC.GetTotalMemory without forcing a
                // collection.
                _outputStr = string.Format(UNFORMATTED_OUTPUT,
                                          currentFPS,
                                          displayedTime,
                                          _historyMean / _history.Count,
                                          currentFixedDuration,
                                          gpuAccum / _frames * MILLISECONDS_IN_SECOND,
                                          System.GC.GetTotalMemory(false) / (double)BYTES_IN_MEGABYTES);

                // Reset the counters
                _frames          = 0;
                _physicsFrames   = 0;
                _accumulatedTime = 0.0F;

                // These statics are zeroed only here, so they accumulate across frames until the
                // interval runs out.
                cpuAccum = 0F;
                phyAccum = 0F;
                gpuAccum = 0F;
                _timeTilUpdate = _updateInterval;

                // Draw on UI
                _standardTextUI.text = _outputStr;

                _uiStringBuilder.Clear();

                foreach (var pair in _customTimes) {
                    // Mean ms per recorded call this interval; for example, 3 calls totalling
                    // 0.012 s give 4 ms. A name with no calls this interval divides 0 by 0 and
                    // prints NaN. Both counters are reset, but the name stays listed.
                    float customTime = pair.Value.accumulated / pair.Value.timesRecorded * MILLISECONDS_IN_SECOND;
                    pair.Value.accumulated  = 0;
                    pair.Value.timesRecorded = 0;

                    _uiStringBuilder.Append(string.Format(CUSTOM_OUTPUT, pair.Key, customTime));
                }

                _customTextUI.text = _uiStringBuilder.ToString();


                _uiStringBuilder.Clear();

                foreach (var pair in _customData) {
                    // Null values show as <NULL>. Other values go through ToString, evaluated at
                    // each refresh.
                    string result = "<NULL>";
                    if (pair.Value != null) {
                        result = pair.Value.ToString();
                    }

                    _uiStringBuilder.Append(string.Format(CUSTOM_DATA_OUTPUT, pair.Key, result));
                }

                _customDataTextUI.text = _uiStringBuilder.ToString();

                //Recorders
                _recorderTextUI.text = GetRecorderResults();
            }
        }

        /// <summary>
        /// Lists each tracked recorder's last elapsed time in ms (nanoseconds divided by one
        /// million), or &lt;INVALID&gt; when the profiler reports the recorder invalid. Returns an
        /// empty string when no recorders are tracked.
        /// </summary>
        string GetRecorderResults() {
            _recorderResults.Clear();

            if (_recorders.Count > 0) {
                _recorderResults.AppendLine("Recorder Results:");

                for (int i = 0; i < _recorders.Count; i++) {
                    _recorderResults.AppendFormat(CUSTOM_DATA_OUTPUT,
                                                  _recorders[i].Item1,
                                                  _recorders[i].Item2.isValid
                                                      ? (_recorders[i].Item2.elapsedNanoseconds / 1000000.0).ToString("F2")
                                                      : "<INVALID>");
                }
            }

            return _recorderResults.ToString();
        }

        /// <summary>
        /// The Conditional attributes make the compiler drop calls to this method, arguments
        /// included, from code built without UNITY_EDITOR or DEVELOPMENT_BUILD defined.
        /// </summary>
        [System.Diagnostics.Conditional(EDITOR_MACRO)]
        [System.Diagnostics.Conditional(DEV_BUILD_MACRO)]
        public static void StartRecord(string name) {
            // Creates the entry on first use. Calling again before EndRecord only restarts the
            // stamp, so just the latest start counts.
            if (!_customTimes.TryGetValue(name, out CustomTime customTime)) {
                customTime              = new CustomTime();
                _customTimes[name] = customTime;
            }

            customTime.startTime = Time.realtimeSinceStartup;
        }

        [System.Diagnostics.Conditional(EDITOR_MACRO)]
        [System.Diagnostics.Conditional(DEV_BUILD_MACRO)]
        public static void EndRecord(string name) {
            // The name must already have been passed to StartRecord, or the dictionary indexer
            // throws KeyNotFoundException.
            CustomTime customTime = _customTimes[name];

            customTime.accumulated += Time.realtimeSinceStartup - customTime.startTime;
            customTime.timesRecorded++;
        }

        [System.Diagnostics.Conditional(EDITOR_MACRO)]
        [System.Diagnostics.Conditional(DEV_BUILD_MACRO)]
        public static void UpdateData(string name, object value) {
            // Overwrites any previous value for the name. Entries are never removed, so a name
            // stays listed once added.
            _customData[name] = value;
        }

        [System.Diagnostics.Conditional(EDITOR_MACRO)]
        [System.Diagnostics.Conditional(DEV_BUILD_MACRO)]
        public static void TrackRecorder(string name) {
            // Turns on sampling for the named profiler recorder. Each call appends an entry, so
            // tracking one name twice lists it twice.
            Recorder recorder = Recorder.Get(name);
            recorder.enabled = true;
            _recorders.Add((name, recorder));
        }
    }
}
