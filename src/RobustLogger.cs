/*
 * Turns diagnostic events into one-line JSON records and appends them to a log file from a
 * dedicated background thread. Log runs on the caller's thread: it builds the record, adds a
 * timestamp and game-state fields, and pushes the record onto a queue guarded by one lock.
 * ProcessQueue drains that queue in batches and appends each batch to the file. Initialize must
 * run first to set the path and start the writer, so records logged before it stay queued. At
 * startup and before each append, a file that has reached the size limit is rotated into numbered
 * backups.
 */
using System;
using System.IO;
using System.Threading;
using Verse;
using System.Text;
using System.Collections.Generic;
using RimWorld;

namespace WorldBreakRecorder
{
    public static class RobustLogger
    {
        /// <summary>
        /// Set by Initialize and read by rotation and the writer thread.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Filled by Log and drained by ProcessQueue; every access holds _lock, which also carries
        /// the Pulse/Wait signalling.
        /// </summary>
        private static readonly Queue<string> _logQueue = new Queue<string>();
        private static readonly object _lock = new object();
        private static Thread _writerThread;
        /// <summary>
        /// Volatile so the writer thread sees a change without taking the lock.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// The size is checked before each append, so the file can pass this limit by up to one
        /// batch before it rotates.
        /// </summary>
        private static readonly long MaxFileSize = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// Highest backup suffix kept, so at most .1, .2 and .3 exist.
        /// </summary>
        private static readonly int MaxBackups = 3;

        public static void Initialize(string logFilePath)
        {
            _logPath = logFilePath;
            string dir = Path.GetDirectoryName(_logPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            RotateIfNeeded();
            // A background thread does not keep the game process alive at exit, and below-normal
            // priority keeps disk writes from competing with play.
            _writerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "RobustLogger-" + Path.GetFileNameWithoutExtension(logFilePath)
            };
            _writerThread.Start();
        }

        public static void Log(string type, string message, Dictionary<string, string> customMetadata = null)
        {
            // Outside developer mode nothing is built or queued.
            if (!Prefs.DevMode) return;
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"t\":\"{0}\",", DateTime.UtcNow.ToString("o"));
            sb.AppendFormat("\"s\":\"{0}\",", EscapeJson(type));
            sb.AppendFormat("\"m\":\"{0}\"", EscapeJson(message));
            
            // These defaults are written when no game is being played or reading the state throws:
            // tick -1, state MainMenu, speed None, 0 pawns.
            int tick = -1;
            string state = "MainMenu";
            string speed = "None";
            int pawnCount = 0;

            try
            {
                if (Current.ProgramState == ProgramState.Playing)
                {
                    state = "Playing";
                    tick = Find.TickManager != null ? Find.TickManager.TicksGame : -1;
                    speed = Find.TickManager != null ? Find.TickManager.CurTimeSpeed.ToString() : "Unknown";
                    if (Find.CurrentMap != null && Find.CurrentMap.mapPawns != null)
                    {
                        pawnCount = Find.CurrentMap.mapPawns.AllPawnsCount; 
                    }
                }
            }
            catch { /* Defensive: never let log metadata break gameplay */ }

            // Numbers go unquoted; the quoted state and speed values are not escaped because they
            // come from fixed strings or an enum name.
            sb.AppendFormat(",\"tick\":{0}", tick);
            sb.AppendFormat(",\"state\":\"{0}\"", state);
            sb.AppendFormat(",\"speed\":\"{0}\"", speed);
            sb.AppendFormat(",\"pawns\":{0}", pawnCount);

            // A null or empty dictionary omits the meta object; otherwise each key and value is
            // escaped and written as a string, comma-separated after the first.
            if (customMetadata != null && customMetadata.Count > 0)
            {
                sb.Append(",\"meta\":{");
                int i = 0;
                foreach (var kvp in customMetadata)
                {
                    if (i > 0) sb.Append(",");
                    sb.AppendFormat("\"{0}\":\"{1}\"", EscapeJson(kvp.Key), EscapeJson(kvp.Value));
                    i++;
                }
                sb.Append("}");
            }

            // The trailing newline keeps each record on its own line of the JSON-lines file.
            sb.Append("}\n");
            // Enqueuing and pulsing under the same lock wakes a writer blocked in Wait, and the
            // signal cannot fall between its empty check and its Wait.
            lock (_lock) { _logQueue.Enqueue(sb.ToString()); Monitor.Pulse(_lock); }
        }

        private static string EscapeJson(string val)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(val)) return "";
            return val.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static void RotateIfNeeded()
        {
            try {
                if (!File.Exists(_logPath)) return;
                FileInfo fi = new FileInfo(_logPath);
                if (fi.Length < MaxFileSize) return;
                // With three backups, a full log moves .2 to .3 (deleting the old .3), then .1 to
                // .2, then the live file to .1, so the next append starts a new file. Any error is
                // reported as a warning, and writing continues to whatever file is in place.
                for (int i = MaxBackups - 1; i >= 1; i--) {
                    string src = string.Format("{0}.{1}", _logPath, i);
                    string dest = string.Format("{0}.{1}", _logPath, i + 1);
                    if (File.Exists(src)) { if (File.Exists(dest)) File.Delete(dest); File.Move(src, dest); }
                }
                string b1 = _logPath + ".1";
                if (File.Exists(b1)) File.Delete(b1);
                File.Move(_logPath, b1);
            } catch (Exception ex) { Verse.Log.Warning("RobustLogger rotation error: " + ex.Message); }
        }

        private static void ProcessQueue()
        {
            // Reused on each pass and cleared after each write.
            var batch = new List<string>();
            while (_running)
            {
                lock (_lock)
                {
                    // Waits at most one second at a time, then rechecks the queue and _running.
                    while (_logQueue.Count == 0 && _running) { Monitor.Wait(_lock, 1000); }
                    if (!_running && _logQueue.Count == 0) return;
                    // Takes everything queued so far, so the disk I/O below runs outside the lock
                    // and Log never waits on the file.
                    while (_logQueue.Count > 0) { batch.Add(_logQueue.Dequeue()); }
                }

                if (batch.Count > 0)
                {
                    // The batch is cleared even if rotation or the append throws, so records from
                    // a failed write are dropped without any message.
                    try { 
                        RotateIfNeeded(); 
                        File.AppendAllText(_logPath, string.Join("", batch));
                    } catch { }
                    batch.Clear();
                }
            }
        }
    }
}
