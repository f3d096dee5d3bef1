/*
 * Keeps chart records per item id and converts them to and from a single versioned JSON text
 * stored under one mod-data key. Load replaces the whole contents. Any parse error or version
 * mismatch empties the store and turns Writable off, so WriteTo leaves the saved text as it was.
 * Serialize writes charts in ascending item order. The remaining types are plain records (track
 * points, navigator fixes, port visits, comparison voyages and voyage read results), and their
 * copy methods give each clone its own lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChartroomAtSea
{
    // All per-item chart records are stored in a single mod-data entry, in JSON.
    internal sealed class ChartStore
    {
        public const string Key = "Mellavex.ChartroomAtSea.v1";
        /// <summary>
        /// Load accepts only this exact value. A missing version reads as 0 and is rejected.
        /// </summary>
        private const int Version = 1;

        /// <summary>
        /// Only positive item ids ever enter this map, whether through Load or through GetOrCreate.
        /// </summary>
        private readonly Dictionary<int, ChartData> charts = new Dictionary<int, ChartData>();
        // False once a store fails to parse: the entry is then never rewritten, so the stored text is not lost.
        public bool Writable { get; private set; } = true;
        public int Count { get { return charts.Count; } }
        public IEnumerable<ChartData> All { get { return charts.Values; } }

        /// <summary>
        /// Returns null on success, a short error otherwise. A bad store leaves the charts empty and stops writes.
        /// </summary>
        public string Load(string text)
        {
            // State is reset before parsing, so a failed earlier load does not block writes once
            // valid text is loaded. Null or empty text counts as a valid empty store.
            charts.Clear();
            Writable = true;
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                Dictionary<string, object> store = SimpleJson.ParseObject(text);
                if (store == null) throw new FormatException("not a JSON object");
                int version = SimpleJson.Int(store, "version") ?? 0;
                if (version != Version) throw new FormatException("unknown version " + version);
                // A missing charts array gives an empty store and still counts as success.
                foreach (object entry in SimpleJson.Arr(store, "charts") ?? new List<object>())
                {
                    Dictionary<string, object> row = entry as Dictionary<string, object>;
                    // Rows that are not objects are skipped silently rather than failing the load.
                    if (row == null) continue;
                    int? item = SimpleJson.Int(row, "item");
                    // Rows with a missing, zero or negative item are skipped. If two rows share an
                    // item id, the later row wins.
                    if (item == null || item.Value <= 0) continue;
                    // If building a chart throws, the catch below discards every row read so far.
                    charts[item.Value] = ChartData.FromJson(SimpleJson.Obj(row, "chart"));
                }
                return null;
            }
            catch (Exception e)
            {
                charts.Clear();
                Writable = false;
                return e.Message;
            }
        }

        public string Serialize()
        {
            List<object> list = new List<object>();
            List<int> items = new List<int>(charts.Keys);
            // Sorting makes the output identical for identical contents, whatever order the
            // dictionary holds its keys in.
            items.Sort();
            foreach (int item in items)
                list.Add(new Dictionary<string, object>
                {
                    {"item", item},
                    {"chart", charts[item].ToJson()},
                });
            return SimpleJson.Stringify(new Dictionary<string, object>
            {
                {"version", Version},
                {"charts", list},
            });
        }

        /// <summary>Writes the store back into a mod-data dictionary; removes the entry if there are no charts.</summary>
        public void WriteTo(IDictionary<string, string> modData)
        {
            // Does nothing after a failed load, which preserves the unreadable text in the save.
            if (modData == null || !Writable) return;
            // An empty store removes the key instead of writing an empty list.
            if (charts.Count == 0) modData.Remove(Key);
            else modData[Key] = Serialize();
        }

        /// <summary>The chart on this item, or null; never creates one.</summary>
        public ChartData Get(int item)
        {
            ChartData chart;
            return charts.TryGetValue(item, out chart) ? chart : null;
        }

        public ChartData GetOrCreate(int item)
        {
            // Non-positive ids return null, so callers must handle a null result.
            if (item <= 0) return null;
            ChartData chart;
            if (!charts.TryGetValue(item, out chart)) charts[item] = chart = new ChartData();
            return chart;
        }
    }

    internal sealed class ChartTrackPoint : ChartItem
    {
        public double? T;
        public double? Utc;
        public string Day = "";
        public string Time = "";
        public string Wind = "";
        public string Boat = "";
        public double? WindDeg;
        public double? WindKnots;
        public double? WindSpeed;
        public double? Course;
        public double? Knots;
        public double? Hull;
        public string Source = "voyage";
        public string Event = "";
        public string MarkId = "";
        public bool NewSession;
        public bool NewGame;
        public bool JoinPrevious;
        /// <summary>
        /// HasTime is false when T is null, NaN or infinite.
        /// </summary>
        public bool HasTime { get { return T.HasValue && !double.IsNaN(T.Value) && !double.IsInfinity(T.Value); } }
        public bool IsManual
        {
            // Mark and race events count as manual whatever their Source, and any point whose
            // Source is "manual" also counts.
            get { return Event == "mark" || Event == "race-start" || Event == "race-checkpoint" || Event == "race-finish" || Source == "manual"; }
        }
        public ChartTrackPoint Copy() { return (ChartTrackPoint)Clone(); }
    }

    internal sealed class ChartNavigatorFix : ChartItem
    {
        public string Source = "virtualcrew";
        public string Tool = "quadrant";
        public string Navigator = "";
        public double? T;
        public double? Utc;
        public string Day = "";
        public string Time = "";
        public string Sky = "";
        public string Boat = "";
        public double? FixLat;
        public double? FixLon;
        public double Error;
        public bool Hidden;
        public bool ShowLabel = true;
        public double? Course;
        public double? Knots;
        public double? WindFrom;
        public double? WindKnots;
        public double? WindSpeed;
        public bool HasLat { get { return FixLat.HasValue && !double.IsNaN(FixLat.Value); } }
        public bool HasLon { get { return FixLon.HasValue && !double.IsNaN(FixLon.Value); } }
        /// <summary>
        /// Example: Tool "quadrant", T 12.5, FixLat 1.5 and no FixLon give "quadrant|12.5000|1.5|".
        /// A missing T gives the same key as a T of 0. G17 writes latitude and longitude at full
        /// double precision.
        /// </summary>
        public string Key
        { get { return Tool + "|" + (T ?? 0.0).ToString("F4", CultureInfo.InvariantCulture) + "|" + (HasLat ? FixLat.Value.ToString("G17", CultureInfo.InvariantCulture) : "") + "|" + (HasLon ? FixLon.Value.ToString("G17", CultureInfo.InvariantCulture) : ""); } }
        public ChartNavigatorFix Copy() { return (ChartNavigatorFix)Clone(); }
    }

    internal sealed class ChartVisit
    {
        public string Kind = "arrive";
        public string Port = "";
        public int Island = -1;
        public double T;
        public double? Utc;
        /// <summary>
        /// Island is not part of the key. Two visits match if they share kind, port and T rounded
        /// to four decimals.
        /// </summary>
        public string Key { get { return Kind + "|" + Port + "|" + T.ToString("F4", CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Every field is a value type or a string, so a memberwise copy is already a full copy.
        /// </summary>
        public ChartVisit Clone() { return (ChartVisit)MemberwiseClone(); }
    }

    // A stored voyage track, shown as a comparison overlay.
    internal sealed class ChartComparison
    {
        /// <summary>
        /// These limits are not checked anywhere in this class.
        /// </summary>
        public const int MaxComparisons = 12;
        public const int MaxComparedPoints = 200000;

        public string Id = "";
        public string Name = "";
        public string Note = "";
        public string Color = "#56b4e9";
        public string Game = "";
        // Where the trip's clock began: age = time - Start.
        public double Start;
        public bool Shown = true;
        public bool DetailPorts = true;
        public bool DetailWind = false;
        public bool DetailNotes = true;
        public List<ChartTrackPoint> Points = new List<ChartTrackPoint>();
        public List<ChartVisit> Visits = new List<ChartVisit>();
        public List<ChartNote> Notes = new List<ChartNote>();
        public Dictionary<string, object> World;

        /// <summary>
        /// Measured in T's units from Start to the last point only, and clamped at 0. For example,
        /// Start 10 and a last T of 14.5 give 4.5. Fewer than two points, or a last point with no
        /// time, give 0.
        /// </summary>
        public double DurationHours
        {
            get
            {
                if (Points.Count < 2) return 0;
                if (!Points[Points.Count - 1].HasTime) return 0;
                return Math.Max(0, Points[Points.Count - 1].T.Value - Start);
            }
        }

        /// <summary>
        /// The first palette entry matches the default Color.
        /// </summary>
        public static readonly string[] Palette = { "#56b4e9", "#cc3311", "#e69f00", "#882255", "#332288", "#999999" };

        public ChartComparison Clone()
        {
            // The copy is shallow, so World stays the same dictionary object in both copies. Only
            // the three lists are rebuilt, each from per-element copies.
            ChartComparison c = (ChartComparison)MemberwiseClone();
            c.Points = Points.ConvertAll(p => p.Copy());
            c.Visits = Visits.ConvertAll(v => v.Clone());
            c.Notes = Notes.ConvertAll(n => (ChartNote)n.Clone());
            return c;
        }
    }

    internal sealed class VoyageCarry
    {
        public bool NewSession;
        public bool NewGame;
        public string Game;
        public bool Vanilla;
    }

    internal sealed class VoyagePortEvent
    {
        public string Port = "";
        public string Day = "";
        public string Time = "";
        public double Lat;
        public double Lon;
        /// <summary>
        /// The offsets are nullable, so an absent offset can be told apart from an offset of zero.
        /// </summary>
        public double? OffsetLat;
        public double? OffsetLon;
        public int Island = -1;
        public bool Vanilla;
    }

    internal sealed class VoyageLandfallEvent
    {
        public string Source = "";
        public string IslandId = "";
        public string Name = "";
        public string Day = "";
        public string Time = "";
        public int? Yaw;
        public string Prefab = "";
        public double Lat;
        public double Lon;
        public double IslandLat;
        public double IslandLon;
        public double? OffsetLat;
        public double? OffsetLon;
        public bool Vanilla;
    }

    internal sealed class VoyageMissionEvent
    {
        public string Origin = "";
        public string Destination = "";
        public string Day = "";
        public string Time = "";
        public double OriginLat;
        public double OriginLon;
        public double? Heading;
        public double? Miles;
        public double? ApproxLat;
        public double? ApproxLon;
        public int? Points;
        public int? Decimals;
        /// <summary>
        /// Defaults to -1, like the other island index fields in this file.
        /// </summary>
        public int DestinationIsland = -1;
    }

    /// <summary>
    /// Gathers everything read from a voyage: every list starts out empty, and Session, Climate and
    /// Keys stay null until they are assigned.
    /// </summary>
    internal sealed class VoyageReadResult
    {
        public List<ChartTrackPoint> Points = new List<ChartTrackPoint>();
        public List<VoyagePortEvent> Ports = new List<VoyagePortEvent>();
        public List<VoyageLandfallEvent> Landfalls = new List<VoyageLandfallEvent>();
        public List<VoyageMissionEvent> Missions = new List<VoyageMissionEvent>();
        public List<ChartNote> Notes = new List<ChartNote>();
        public Dictionary<string, object> Session;
        public Dictionary<string, object> Climate;
        public Dictionary<string, string> Keys;
        public List<ChartVisit> Visits = new List<ChartVisit>();
        public List<string> Undone = new List<string>();
        public List<ChartNavigatorFix> Fixes = new List<ChartNavigatorFix>();
        public bool StoppedAtNewGame;
    }
}
