/*
 * Follows the Voyage Recorder's log for charts that have "Follow live" on, and imports saved
 * voyages as comparisons. The recorder writes one JSON object per line into *.jsonl files in
 * BepInEx/config/VoyageRecorder, and the newest file is followed. The first poll for a chart reads
 * the file from its start; later polls read only the complete lines added since, with the offset
 * and the session carry kept in memory per chart. A file that got shorter, or a newer file, starts
 * over. A component on the plug-in's object polls every few seconds and redraws the parchments
 * whose chart changed. Nothing here throws into the game: failures become messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ChartroomAtSea
{
    internal static class VoyageFollower
    {
        private const float PollSeconds = 3f;
        private static readonly Dictionary<ChartData, FollowState> states = new Dictionary<ChartData, FollowState>();

        private sealed class FollowState
        {
            public string File;
            public long Offset;
            public VoyageCarry Carry = new VoyageCarry();
        }

        public static string RecorderFolder { get { return Path.Combine(Paths.ConfigPath, "VoyageRecorder"); } }
        public static string VoyagesFolder { get { return Path.Combine(Paths.ConfigPath, "ChartroomAtSea", "Voyages"); } }

        public static void Install(GameObject host)
        {
            host.AddComponent<Poller>();
        }

        public static bool PollNow(ChartData chart, out string message)
        {
            try
            {
                if (!Directory.Exists(RecorderFolder)) { message = "No Voyage Recorder log folder at " + RecorderFolder + "."; return false; }
                string newest = null;
                foreach (string file in Directory.GetFiles(RecorderFolder, "*.jsonl"))
                    if (newest == null || File.GetLastWriteTimeUtc(file) > File.GetLastWriteTimeUtc(newest)) newest = file;
                if (newest == null) { message = "The Voyage Recorder has not written a log yet."; return false; }
                FollowState state;
                bool first = !states.TryGetValue(chart, out state) || state.File != newest || new FileInfo(newest).Length < state.Offset;
                if (first) states[chart] = state = new FollowState { File = newest };
                byte[] added;
                using (var stream = new FileStream(newest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Seek(state.Offset, SeekOrigin.Begin);
                    added = new byte[stream.Length - state.Offset];
                    int read = 0;
                    while (read < added.Length)
                    {
                        int n = stream.Read(added, read, added.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    if (read < added.Length) Array.Resize(ref added, read);
                }
                // Only complete lines are taken; a last line still being written waits for the
                // next poll, unless it already reads as a whole record.
                int complete = Array.LastIndexOf(added, (byte)'\n') + 1;
                string rest = Encoding.UTF8.GetString(added, complete, added.Length - complete).Trim();
                if (rest.Length > 0 && IsRecord(rest)) complete = added.Length;
                int skip = state.Offset == 0 && complete >= 3 && added[0] == 0xEF && added[1] == 0xBB && added[2] == 0xBF ? 3 : 0;
                string text = Encoding.UTF8.GetString(added, skip, complete - skip);
                state.Offset += complete;
                VoyageReadResult found = ChartVoyage.ReadVoyageRecorder(text, state.Carry, latestGame: true);
                bool changed = ChartVoyage.ApplyToChart(chart, found, first);
                message = "Following " + Path.GetFileName(newest) + ": " + found.Points.Count + " new positions.";
                return changed;
            }
            catch (Exception e)
            {
                message = "The Voyage Recorder log could not be read: " + e.Message;
                return false;
            }
        }

        private static bool IsRecord(string line)
        {
            try { return SimpleJson.ParseObject(line) != null; }
            catch (FormatException) { return false; }
        }

        public static void ResetChart(ChartData chart)
        {
            states.Remove(chart);
        }

        public static List<string> ListVoyageFiles()
        {
            var files = new List<string>();
            try
            {
                if (Directory.Exists(VoyagesFolder)) files.AddRange(Directory.GetFiles(VoyagesFolder, "*.voyage.json"));
            }
            catch (Exception e) { Plugin.Log?.LogWarning("The voyage folder could not be listed: " + e.Message); }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>Returns what the compare overlay shows: the added voyage, or why it was refused.</summary>
        public static string ImportComparison(ChartData chart, string path)
        {
            try
            {
                string name = Path.GetFileName(path);
                if (name.EndsWith(".voyage.json", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - ".voyage.json".Length);
                ChartComparison added = chart.AddComparison(SimpleJson.ParseObject(File.ReadAllText(path)), name);
                return added.Name + " · " + SheetLayout.FormatNm(ChartVoyage.SailedStats(added.Points).DistanceNm) + " nm · "
                    + SheetLayout.FormatDuration(added.DurationHours);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>Polls the followed charts every few seconds and redraws what changed.</summary>
        private sealed class Poller : MonoBehaviour
        {
            private float nextPoll;

            private void Update()
            {
                if (Time.unscaledTime < nextPoll) return;
                nextPoll = Time.unscaledTime + PollSeconds;
                var changed = new HashSet<ChartData>();
                foreach (ChartData chart in new List<ChartData>(Plugin.Store.All))
                {
                    string message;
                    if (chart.FollowLive && PollNow(chart, out message)) changed.Add(chart);
                }
                if (changed.Count == 0) return;
                foreach (ChartParchment parchment in FindObjectsOfType<ChartParchment>())
                    if (changed.Contains(Plugin.Store.Get(parchment.ItemId))) parchment.Redraw();
            }
        }
    }
}
