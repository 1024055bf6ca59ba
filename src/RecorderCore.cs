/*
 * Starts the recorder and installs Harmony hooks that send incident starts, saved-dictionary loads
 * and received letters to RobustLogger. Initialization can come from the mod constructor or from
 * the static constructor run at startup, and a flag turns the second call into a no-op. Initialize
 * puts the log under the mod's Logs folder, starts the logger, then applies the patches. Each hook
 * only forwards a type tag and a message through WriteToLog.
 */
using System;
using System.IO;
using HarmonyLib;
using Verse;
using RimWorld;

namespace WorldBreakRecorder
{
    public class RecorderMod : Mod
    {
        public RecorderMod(ModContentPack content) : base(content)
        {
            RecorderCore.Initialize(content.RootDir.ToString());
        }
    }

    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        private static string _logPath;
        private static bool _initialized = false;

        static RecorderCore()
        {
            // Looks the mod up by identifier only if the constructor path has not already
            // initialized.
            if (!_initialized)
            {
                var mod = ModLister.GetActiveModWithIdentifier("sentinel.world.recorder");
                if (mod != null) Initialize(mod.RootDir.ToString());
            }
        }

        public static void Initialize(string rootDir)
        {
            if (_initialized) return;
            // Set before the work, so a failure inside the try is not retried by a later call.
            _initialized = true;
            try
            {
                _logPath = Path.Combine(rootDir, "Logs", "world_break.jsonl");
                RobustLogger.Initialize(_logPath);
                if (Prefs.DevMode)
                {
                    RobustLogger.Log("foundation", "World Sentry Active", null);
                }

                Harmony harmony = new Harmony("sentinel.world.recorder");
                // A void prefix leaves the original method running; Harmony supplies __instance
                // and binds the other parameter by name.
                harmony.Patch(AccessTools.Method(typeof(IncidentWorker), "TryExecute"), prefix: new HarmonyMethod(typeof(RecorderCore), nameof(Prefix_IncidentAudit)));
                
                // Patched only when the method exists, and a failure here is logged without
                // stopping the letter patch below.
                try {
                    var buildDict = AccessTools.Method(typeof(Scribe_Collections), "BuildDictionary");
                    if (buildDict != null) {
                        harmony.Patch(buildDict, prefix: new HarmonyMethod(typeof(RecorderCore), nameof(Prefix_ScribeAudit)));
                    }
                } catch (Exception ex) {
                    RobustLogger.Log("warning", "Scribe_Collections.BuildDictionary patching skipped: " + ex.Message);
                }

                TelemetryModule.Patch(harmony);

                Log.Message("[World Break] Sentinel Observer — ONLINE.");
            }
            catch (Exception e) { Log.Error("[World Break] Recorder failure: " + e.Message); }
        }

        public static void Prefix_IncidentAudit(IncidentWorker __instance, IncidentParms parms)
        {
            WriteToLog("incident_trigger", $"Incident {__instance.def.defName} started for target {parms.target}");
        }

        public static void Prefix_ScribeAudit(string label)
        {
            WriteToLog("scribe_audit", $"Loading dictionary: {label}");
        }

        /// <summary>
        /// Every hook goes through here, passing no custom metadata, so the developer-mode check in
        /// Log covers every event.
        /// </summary>
        public static void WriteToLog(string type, string message)
        {
            RobustLogger.Log(type, message);
        }
    }

    public static class TelemetryModule
    {
        public static void Patch(Harmony harmony)
        {
            try {
                // Tries the four-argument overload first, then the single-argument one. If neither
                // is found nothing is patched, and any exception is swallowed.
                var receiveLetterMethod = AccessTools.Method(typeof(LetterStack), "ReceiveLetter", new Type[] { typeof(Letter), typeof(string), typeof(int), typeof(bool) });
                
                // Fallback for other RimWorld versions/builds
                if (receiveLetterMethod == null) 
                    receiveLetterMethod = AccessTools.Method(typeof(LetterStack), "ReceiveLetter", new Type[] { typeof(Letter) });
                    
                if (receiveLetterMethod != null)
                {
                    harmony.Patch(receiveLetterMethod, postfix: new HarmonyMethod(typeof(TelemetryModule), nameof(Postfix_LogWorldEvent)));
                }
            } catch {
            }
        }

        /// <summary>
        /// Runs after the letter has been received; null letters are skipped.
        /// </summary>
        private static void Postfix_LogWorldEvent(Letter let)
        {
            if (let != null) {
                RecorderCore.WriteToLog("world_event", $"{let.Label} ({let.def.defName})");
            }
        }
    }

}
