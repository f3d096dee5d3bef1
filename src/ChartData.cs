/*
 * Holds the whole chart state for a sailing game: the view centre and zoom, which layers show,
 * every placed item, and the recorded voyage. Edits call Record first, which snapshots the item
 * lists for undo and redo, then change the lists, turn on the item's layers with Reveal, and
 * select the new item. Picking, rectangle selection and snapping all go through ToSheet and
 * ToWorld, a flat mapping where one degree of latitude or longitude is Zoom sheet pixels. FromJson
 * and ToJson round-trip the chart, keeping unknown keys in Extra dictionaries so they survive a
 * save. The Voyage part reads and writes the recorded track, navigator fixes, visits and
 * comparison voyages.
 */
using System;
using System.Collections.Generic;

namespace ChartroomAtSea
{
    /// <summary>
    /// The chart: where the view is, what layers show, and the named locations.
    /// The view is positioned in the chart's own geographic coordinates.
    /// </summary>
    internal sealed class ChartData
    {
        /// <summary>
        /// Latitude and longitude of the point drawn at the map's centre; Pan, ZoomAt and Fit clamp
        /// them to ±90 and ±180.
        /// </summary>
        public double ViewLat = 36.0;
        public double ViewLon = 15.0;
        public double Zoom = 30.0;             // sheet pixels per degree

        /// <summary>
        /// Every path that sets Zoom (ZoomAt, Fit, FromJson) clamps it to this range.
        /// </summary>
        public const double MinZoom = 6.0;
        public const double MaxZoom = 20000.0;

        /// <summary>Sheet pixels per screen pixel; the screen sizes below are scaled by it.</summary>
        public const double SheetPerScreen = 22.0 / 13.0;                    // 1.69
        /// <summary>
        /// Works out to exactly 22 sheet pixels; HitList's Add drops any hit whose adjusted
        /// distance is larger than this.
        /// </summary>
        public const double Reach = SheetPerScreen * 13.0;                   // click tolerance
        /// <summary>
        /// Plain sheet pixels, not scaled by SheetPerScreen, so it is about 5.9 screen pixels.
        /// </summary>
        private const double LineReach = 10.0;
        /// <summary>
        /// Distance in sheet pixels from a saved route's leg within which the route itself counts
        /// as hit.
        /// </summary>
        private const double SavedRouteReach = 8.5;
        /// <summary>
        /// About 18.6 sheet pixels; also the limit for taking a crossing of two lines as a corner
        /// in Snap and for SnapAlongRay's tolerance.
        /// </summary>
        private const double PointMagnet = SheetPerScreen * 11.0;
        /// <summary>
        /// About 11.8 sheet pixels; how close the cursor must be to a drawn line for Snap to slide
        /// onto it.
        /// </summary>
        private const double LineMagnet = SheetPerScreen * 7.0;

        /// <summary>
        /// Turns nautical miles into degrees and back: an area feature's RangeNm of 70 spans 0.5
        /// degree in Fit, and SnapAlongRay turns its sheet pixels into miles with it.
        /// </summary>
        public const double MilesPerDegree = 140.0;
        /// <summary>
        /// At most one measure exists; null means none. SetMeasure replaces it and KeepMeasure
        /// turns it into a kept line.
        /// </summary>
        public ChartMeasure Measure;
        public bool LeftOpen = true;
        public bool RightOpen = true;
        /// <summary>
        /// The dictionary itself is fixed, but its entries change; Reveal and the Add methods turn
        /// layers on, and FromJson merges saved values into it.
        /// </summary>
        public readonly Dictionary<string, bool> Layers = DefaultLayers();
        public List<ChartFeature> Features = new List<ChartFeature>();

        public List<ChartLine> Lines = new List<ChartLine>();
        /// <summary>
        /// Clamped to 0.1–30 when loaded.
        /// </summary>
        public double MeasureSpeedKn = 6.0;
        /// <summary>
        /// The route being built. SaveRoute hands this very list to the new saved route and starts
        /// a fresh one.
        /// </summary>
        public List<ChartRoutePoint> Route = new List<ChartRoutePoint>();
        public List<ChartSavedRoute> SavedRoutes = new List<ChartSavedRoute>();
        public List<ChartWind> Winds = new List<ChartWind>();
        public List<ChartSearch> Searches = new List<ChartSearch>();
        public List<ChartArt> Art = new List<ChartArt>();
        public List<ChartNote> Notes = new List<ChartNote>();
        public List<ChartDr> DrPositions = new List<ChartDr>();
        /// <summary>
        /// Set to the percent of the most recently added dead-reckoning position; it is part of the
        /// undo state and is clamped to 0–100 on load.
        /// </summary>
        public double DrPercent = 10.0;
        public double SpeedKn = 6.0;          // default voyage speed

        /// <summary>
        /// Record drops the oldest snapshot once more than this many are kept.
        /// </summary>
        private const int UndoLimit = 10;

        /// <summary>What the chart looked like before each change, newest last.</summary>
        private readonly List<State> undo = new List<State>();
        /// <summary>
        /// States undone so far, newest last; every Record empties it.
        /// </summary>
        private readonly List<State> redo = new List<State>();
        /// <summary>
        /// Top-level JSON keys not in ChartKeys, copied back into the output first by ToJson.
        /// </summary>
        public Dictionary<string, object> Extra = new Dictionary<string, object>();
        /// <summary>
        /// Ids in selection order; the last one is the primary item. Undo, redo, delete and
        /// clearing prune ids whose item no longer exists.
        /// </summary>
        public readonly List<string> Selection = new List<string>();

        /// <summary>
        /// The saved "recording" object, kept as read and written back unchanged when present.
        /// </summary>
        public Dictionary<string, object> Recording;
        /// <summary>
        /// Filled at load from recording.keys with only the non-blank "record", "location" and
        /// "marker" entries; stays null when none are given.
        /// </summary>
        public Dictionary<string, string> RecorderKeys;
        /// <summary>
        /// Id of a track point to measure the own voyage from in OwnVoyageStart; written to JSON
        /// only when not empty.
        /// </summary>
        public string CompareStartId;
        public bool FollowLive;

        public List<ChartTrackPoint> Track = new List<ChartTrackPoint>();
        public List<ChartNavigatorFix> NavigatorFixes = new List<ChartNavigatorFix>();
        /// <summary>
        /// Visits and comparisons are not part of the undo snapshot; at most 12 comparisons are
        /// kept.
        /// </summary>
        public List<ChartVisit> Visits = new List<ChartVisit>();
        public List<ChartComparison> Comparisons = new List<ChartComparison>();
        /// <summary>
        /// Recorder ids of deleted notes and keys of deleted navigator fixes, added by
        /// DeleteSelected; they are outside the undo snapshot, so undoing a delete does not remove
        /// them.
        /// </summary>
        public List<string> DismissedNotes = new List<string>();
        public List<string> DismissedFixes = new List<string>();

        public ChartData()
        {
        }

        /// <summary>
        /// The first colour is the fallback for a loaded line whose colour names none of these.
        /// </summary>
        public static readonly string[] Colors = { "red", "blue", "green" };

        /// <summary>
        /// Every layer here starts on in DefaultLayers unless a later list there turns it off.
        /// </summary>
        public static readonly string[] LayerNames = { "locations", "locationIslands", "encounters", "routes", "routeDistances", "savedRoutes",
            "measure", "redLines", "blueLines", "greenLines", "areas", "areaIslands", "searches", "searchLines", "searchIslands", "deadReckoning",
            "notes", "drawings", "artwork", "winds", "grid", "labels", "boats", "islands" };

        /// <summary>
        /// Top-level keys the chart reads itself; FromJson keeps every other key in Extra.
        /// </summary>
        private static readonly string[] ChartKeys = { "view", "layout", "layers", "features", "measures", "segments",
            "measureSpeedKn", "route", "savedRoutes", "winds", "searches", "notes", "artwork", "imageAssets", "strokes", "drPositions", "drPercent",
            "speedKn", "track", "navigatorFixes", "visits", "comparisons", "dismissedNotes", "dismissedFixes",
            "recording", "compareStartId", "followLive" };

        /// <summary>
        /// The only size values accepted for features and notes on load; anything else becomes
        /// null.
        /// </summary>
        private static readonly string[] Sizes = { "tiny", "small", "normal", "large" };

        /// <summary>
        /// One undo or redo step: copies of every undoable item list plus DrPercent. View, layers,
        /// selection, visits, comparisons and dismissed lists are not in it.
        /// </summary>
        internal sealed class State
        {
            public List<ChartFeature> Features;
            public ChartMeasure Measure;
            public List<ChartLine> Lines;
            public List<ChartRoutePoint> Route;
            public List<ChartSavedRoute> SavedRoutes;
            public List<ChartWind> Winds;
            public List<ChartSearch> Searches;
            public List<ChartArt> Art;
            public List<ChartNote> Notes;
            public List<ChartDr> DrPositions;
            public List<ChartTrackPoint> Track;
            public List<ChartNavigatorFix> NavigatorFixes;
            public double DrPercent;
        }

        /// <summary>
        /// One entry of HitList. Distance is in sheet pixels after each kind's own adjustments, so
        /// it orders the hits rather than measuring them; Passive marks hits that only lie inside
        /// or near something, such as a search area, a dead-reckoning position, a fix, or a locked
        /// track point.
        /// </summary>
        internal struct Hit
        {
            public string Id;
            public double Distance;
            public bool Passive;
        }

        // ------------------------------------------------------------------ items

        public void Place(ChartArt art)
        {
            // Snapshot before changing anything, so undo restores the chart without this art.
            Record();
            // A picture whose Png compares equal to one already placed shares that asset object,
            // so WriteArt writes the image data once under one asset id.
            if (!art.IsStroke)
            {
                foreach (var other in Art)
                    if (other.Asset?.Png == art.Asset.Png) { art.Asset = other.Asset; break; }
            }
            // Only the anchor is clamped; a fixed picture's ScreenX and ScreenY are left as given.
            art.Lon = Clamp(art.Lon, -180, 180);
            art.Lat = Clamp(art.Lat, -90, 90);
            art.Id = NewId(art.IsStroke ? "stroke" : "art");
            Art.Add(art);
            Reveal(art);
            Select(art.Id, false);
        }

        /// <summary>
        /// Splits art into two arrays, pictures under "artwork" and brush strokes under "strokes",
        /// and writes each picture's image once into "imageAssets"; pictures refer to it by
        /// assetId.
        /// </summary>
        private void WriteArt(Dictionary<string, object> json)
        {
            var assets = new List<object>();
            var written = new HashSet<string>();
            var artwork = new List<object>();
            var strokes = new List<object>();
            foreach (var art in Art)
            {
                var node = Json(art);
                node["color"] = art.Color;
                node["opacity"] = art.Opacity;
                node["baseZoom"] = art.BaseZoom;
                node["width"] = art.Width;
                if (art.IsStroke)
                {
                    node["brush"] = art.Style;
                    node["points"] = art.Points;
                    strokes.Add(node);
                }
                else
                {
                    // HashSet.Add returns false for an asset id already written, so two pictures
                    // sharing an asset give one asset entry.
                    if (written.Add(art.Asset.Id))
                        assets.Add(new Dictionary<string, object> { ["id"] = art.Asset.Id, ["png"] = art.Asset.Png });
                    node["assetId"] = art.Asset.Id;
                    node["style"] = art.Style;
                    node["name"] = art.Name;
                    node["fixed"] = art.Fixed;
                    node["rotation"] = art.Rotation;
                    // Screen position is only stored for pictures pinned to the screen, rounded to
                    // six decimals.
                    if (art.Fixed)
                    {
                        node["screenX"] = Math.Round(art.ScreenX, 6);
                        node["screenY"] = Math.Round(art.ScreenY, 6);
                    }
                    artwork.Add(node);
                }
            }
            json["imageAssets"] = assets;
            json["artwork"] = artwork;
            json["strokes"] = strokes;
        }

        /// <summary>
        /// The loops run in order and later ones overwrite earlier ones: a name in both LayerNames
        /// and ChartVoyage.DefaultOffLayers ends up off, and every ChartMap layer ends up off.
        /// </summary>
        private static Dictionary<string, bool> DefaultLayers()
        {
            var layers = new Dictionary<string, bool>();
            foreach (var name in LayerNames) layers[name] = true;
            foreach (var name in ChartVoyage.DefaultOnLayers) layers[name] = true;
            foreach (var name in ChartVoyage.DefaultOffLayers) layers[name] = false;
            foreach (var name in ChartMap.Layers) layers[name] = false;
            return layers;
        }

        /// <summary>Whether a layer shows; one the chart does not know of shows.</summary>
        public bool Layer(string name)
        {
            bool on;
            // TryGetValue failing means the layer is unknown, and the expression then gives true.
            return !Layers.TryGetValue(name, out on) || on;
        }

        public ChartFeature Find(string id)
        {
            if (id == null) return null;
            foreach (var feature in Features)
                if (feature.Id == id) return feature;
            return null;
        }

        public IEnumerable<ChartItem> AllItems()
        {
            foreach (var feature in Features) yield return feature;
            foreach (var point in Route) yield return point;
            foreach (var route in SavedRoutes)
            {
                yield return route;
                foreach (var point in route.Points) yield return point;
            }
            if (Measure != null) yield return Measure;
            foreach (var line in Lines) yield return line;
            foreach (var wind in Winds) yield return wind;
            foreach (var search in Searches) yield return search;
            foreach (var art in Art) yield return art;
            foreach (var note in Notes) yield return note;
            foreach (var dr in DrPositions) yield return dr;
            foreach (var point in Track) yield return point;
            foreach (var fix in NavigatorFixes) yield return fix;
        }

        public ChartItem Item(string id)
        {
            if (id == null) return null;
            foreach (var item in AllItems())
                if (item.Id == id) return item;
            return null;
        }

        public string KindOf(ChartItem item)
        {
            if (item is ChartFeature) return "feature";
            var point = item as ChartRoutePoint;
            // A route point is "route" only while it sits in the current Route; the same class in
            // a saved route is "saved-point".
            if (point != null) return Route.Contains(point) ? "route" : "saved-point";
            if (item is ChartSavedRoute) return "saved-route";
            if (item is ChartLine) return "line";
            if (item is ChartMeasure) return "measure";
            if (item is ChartWind) return "wind";
            if (item is ChartSearch) return "search";
            var art = item as ChartArt;
            if (art != null) return art.IsStroke ? "stroke" : "art";
            if (item is ChartNote) return "note";
            if (item is ChartDr) return "dr";
            if (item is ChartTrackPoint) return "track";
            if (item is ChartNavigatorFix) return "fix";
            return null;
        }

        public ChartSavedRoute SavedRouteOf(ChartRoutePoint point)
        {
            return SavedRoutes.Find(route => route.Points.Contains(point));
        }

        public string PrimaryId
        {
            // The most recently added selected id, or null when nothing is selected.
            get { return Selection.Count > 0 ? Selection[Selection.Count - 1] : null; }
        }

        public ChartItem PrimaryItem
        {
            get { return Item(PrimaryId); }
        }

        public ChartFeature Primary
        {
            // Null when the primary item is not a feature, since Find looks only at features.
            get { return Find(PrimaryId); }
        }

        public ChartMeasure PrimaryMeasure
        {
            get { return PrimaryItem as ChartMeasure; }
        }

        public bool IsSelected(string id)
        {
            return Selection.Contains(id);
        }

        private bool Exists(string id)
        {
            return Item(id) != null;
        }

        private bool IsLocked(ChartItem item)
        {
            var route = item as ChartSavedRoute;
            // A saved route counts as locked only when every point is; TrueForAll is true for an
            // empty list, so a route with no points counts as locked.
            if (route != null) return route.Points.TrueForAll(p => p.Locked);
            return item != null && item.Locked;
        }

        public bool IsItemLocked(string id)
        {
            return IsLocked(Item(id));
        }

        public bool IsImmovable(string id)
        {
            return Item(id) is ChartDr || Item(id) is ChartNavigatorFix;
        }

        public void Select(string id, bool additive = false)
        {
            // A plain select replaces the selection; an additive one toggles: an id already
            // present is removed, otherwise appended and so becomes primary. A null id with
            // additive false just clears.
            if (!additive) Selection.Clear();
            if (id == null) return;
            if (additive && Selection.Remove(id)) return;
            Selection.Add(id);
        }

        public bool Shown(ChartItem item)
        {
            var feature = item as ChartFeature;
            if (feature != null)
                return Layer(feature.IsArea ? "areas" : feature.IsEncounter ? "encounters" : "locations");
            var point = item as ChartRoutePoint;
            // A route point needs "routes" plus either being in the current route or its saved
            // route being shown.
            if (point != null) return Layer("routes") && (Route.Contains(point) || SavedRouteShown(SavedRouteOf(point)));
            var route = item as ChartSavedRoute;
            if (route != null) return SavedRouteShown(route);
            var line = item as ChartLine;
            // A line's layer name is its colour plus "Lines", e.g. "blue" checks "blueLines", on
            // top of "measure".
            if (line != null) return Layer("measure") && Layer(line.Color + "Lines");
            if (item is ChartMeasure) return Layer("measure");
            if (item is ChartWind) return Layer("winds");
            if (item is ChartSearch) return Layer("searches");
            var art = item as ChartArt;
            if (art != null) return Layer(art.Layer);
            if (item is ChartNote) return Layer("notes");
            if (item is ChartDr) return Layer("deadReckoning");
            var trackPoint = item as ChartTrackPoint;
            // Track points have their own rules by source in TrackPointVisible.
            if (trackPoint != null) return TrackPointVisible(trackPoint);
            var fix = item as ChartNavigatorFix;
            // A fix shows only while not hidden and with both "track" and "navigatorFixes" on.
            if (fix != null) return !fix.Hidden && Layer("track") && Layer("navigatorFixes");
            return false;
        }

        private bool SavedRouteShown(ChartSavedRoute route)
        {
            return route != null && !route.Hidden && Layer("routes") && Layer("savedRoutes");
        }

        /// <summary>Turn on whatever layers an item needs to be seen.</summary>
        public void Reveal(ChartItem item)
        {
            var feature = item as ChartFeature;
            if (feature != null)
            {
                // The same three-way choice of layer that Shown uses for features.
                Layers[feature.IsArea ? "areas" : feature.IsEncounter ? "encounters" : "locations"] = true;
                return;
            }
            var point = item as ChartRoutePoint;
            if (point != null)
            {
                Layers["routes"] = true;
                // A point outside the current route sits in a saved route, so that layer is turned
                // on as well.
                if (!Route.Contains(point)) Layers["savedRoutes"] = true;
                return;
            }
            var line = item as ChartLine;
            if (line != null) { Layers["measure"] = Layers[line.Color + "Lines"] = true; return; }
            if (item is ChartMeasure) { Layers["measure"] = true; return; }
            if (item is ChartWind) { Layers["winds"] = true; return; }
            if (item is ChartSearch) { Layers["searches"] = true; return; }
            var art = item as ChartArt;
            if (art != null) { Layers[art.Layer] = true; return; }
            if (item is ChartNote) { Layers["notes"] = true; return; }
            if (item is ChartDr) { Layers["deadReckoning"] = true; return; }
            if (item is ChartTrackPoint) { Layers["track"] = true; return; }
            if (item is ChartNavigatorFix) Layers["track"] = Layers["navigatorFixes"] = true;
        }

        // ------------------------------------------------------------------ history

        public void Record()
        {
            // Snapshot of the state before the coming change; past UndoLimit the oldest is
            // dropped, e.g. an eleventh Record leaves ten snapshots.
            undo.Add(Snapshot());
            if (undo.Count > UndoLimit) undo.RemoveAt(0);
            // A new change makes the redo steps meaningless, so they are discarded.
            redo.Clear();
        }

        public bool CanUndo
        {
            get { return undo.Count > 0; }
        }

        public bool CanRedo
        {
            get { return redo.Count > 0; }
        }

        public bool Undo()
        {
            // Returns false when nothing is left to undo; otherwise the current state moves to the
            // redo list.
            return Swap(undo, redo);
        }

        public bool Redo()
        {
            return Swap(redo, undo);
        }

        internal void ApplyToHistory(Action<State> mutate)
        {
            foreach (var state in undo) mutate(state);
            foreach (var state in redo) mutate(state);
        }

        private bool Swap(List<State> from, List<State> to)
        {
            // Both directions share this: the current state is pushed onto the opposite list
            // first, so one undo followed by one redo returns to where it started.
            if (from.Count == 0) return false;
            to.Add(Snapshot());
            var state = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            // Each list is rebuilt from clones of the stored items, so further edits do not alter
            // the items kept in the state.
            Features = CloneAll(state.Features);
            Measure = (ChartMeasure)state.Measure?.Clone();
            Lines = CloneAll(state.Lines);
            Route = CloneAll(state.Route);
            SavedRoutes = CloneAll(state.SavedRoutes);
            Winds = CloneAll(state.Winds);
            Searches = CloneAll(state.Searches);
            Art = CloneAll(state.Art);
            Notes = CloneAll(state.Notes);
            DrPositions = CloneAll(state.DrPositions);
            Track = CloneAll(state.Track);
            NavigatorFixes = CloneAll(state.NavigatorFixes);
            DrPercent = state.DrPercent;
            // Ids of items that do not exist in the restored state are dropped from the selection.
            Selection.RemoveAll(id => !Exists(id));
            return true;
        }

        private static List<T> CloneAll<T>(List<T> items) where T : ChartItem
        {
            // Makes a new list holding each item's Clone, cast back to the list's item type.
            return items.ConvertAll(item => (T)item.Clone());
        }

        private State Snapshot()
        {
            // Everything the undo history covers; layers, view, selection and voyage extras
            // outside these lists are not restored by undo.
            return new State
            {
                Features = CloneAll(Features), Measure = (ChartMeasure)Measure?.Clone(), Lines = CloneAll(Lines), Route = CloneAll(Route),
                SavedRoutes = CloneAll(SavedRoutes), Winds = CloneAll(Winds), Searches = CloneAll(Searches), Art = CloneAll(Art),
                Notes = CloneAll(Notes), DrPositions = CloneAll(DrPositions), Track = CloneAll(Track), NavigatorFixes = CloneAll(NavigatorFixes),
                DrPercent = DrPercent
            };
        }

        // ------------------------------------------------------------------ editing

        public static string NewId(string prefix)
        {
            // The prefix, a dash and the first 12 hex digits of a new GUID, e.g. "note-" followed
            // by 12 characters.
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public ChartFeature AddLocation(double lon, double lat)
        {
            // A blank feature at the given spot, placed, revealed and selected through AddFeature.
            return AddFeature(new ChartFeature(), lon, lat);
        }

        public ChartFeature AddFeature(ChartFeature feature, double lon, double lat)
        {
            // The feature's id is replaced with a new one and its position clamped to ±90 latitude
            // and ±180 longitude.
            Record();
            feature.Id = NewId("feature");
            feature.Lat = Clamp(lat, -90, 90);
            feature.Lon = Clamp(lon, -180, 180);
            Features.Add(feature);
            Reveal(feature);
            Select(feature.Id, false);
            return feature;
        }

        /// <summary>Turn the measure into a kept line.</summary>
        public ChartLine KeepMeasure()
        {
            // Nothing happens and no undo step is recorded when there is no measure.
            if (Measure == null) return null;
            Record();
            // The line takes over the measure's ends, lock and Extra dictionary with a new id; the
            // measure is then removed.
            var line = new ChartLine { Id = NewId("line"), Lat = Measure.Lat, Lon = Measure.Lon, EndLat = Measure.EndLat, EndLon = Measure.EndLon,
                Locked = Measure.Locked, Extra = Measure.Extra };
            Measure = null;
            Lines.Add(line);
            Reveal(line);
            Select(line.Id, false);
            return line;
        }

        public ChartMeasure SetMeasure(double lon, double lat, double endLon, double endLat)
        {
            // Replaces any existing measure; undo brings the previous one back.
            Record();
            Measure = new ChartMeasure { Id = NewId("measure"), Lon = Clamp(lon, -180, 180), Lat = Clamp(lat, -90, 90),
                EndLon = Clamp(endLon, -180, 180), EndLat = Clamp(endLat, -90, 90) };
            Reveal(Measure);
            Select(Measure.Id, false);
            return Measure;
        }

        public ChartRoutePoint AddRoutePoint(double lon, double lat, ChartSavedRoute extending = null)
        {
            // A new point is appended to a saved route only when that route is really in
            // SavedRoutes; otherwise it goes on the current route.
            Record();
            var point = new ChartRoutePoint { Id = NewId("route"), Lat = Clamp(lat, -90, 90), Lon = Clamp(lon, -180, 180) };
            if (extending != null && SavedRoutes.Contains(extending))
            {
                extending.Points.Add(point);
                // Adding to a hidden saved route makes it visible again.
                extending.Hidden = false;
            }
            else Route.Add(point);
            Reveal(point);
            Select(point.Id, false);
            return point;
        }

        public ChartSavedRoute SaveRoute(string createdAt)
        {
            // An empty current route saves nothing and records no undo step.
            if (Route.Count == 0) return null;
            Record();
            // The saved route takes the current Route list object as its points, numbered by the
            // count of saved routes, e.g. the third becomes "Route 3".
            var saved = new ChartSavedRoute { Id = NewId("saved-route"), Name = "Route " + (SavedRoutes.Count + 1).ToString(), CreatedAt = createdAt, Points = Route };
            SavedRoutes.Add(saved);
            // Searches anchored to these points keep their anchor id but change kind, since the
            // points now belong to a saved route.
            foreach (var search in Searches)
                if (search.AnchorKind == "route" && saved.Points.Exists(p => p.Id == search.AnchorId))
                    search.AnchorKind = "saved-point";
            // Route is given a new empty list here, so later additions do not go into the saved
            // route's points.
            Route = new List<ChartRoutePoint>();
            Layers["savedRoutes"] = true;
            return saved;
        }

        public void ClearRoute()
        {
            // Clearing an empty route records no undo step.
            if (Route.Count == 0) return;
            Record();
            Route = new List<ChartRoutePoint>();
            // Searches anchored to the dropped points lose their anchor unless locked; then the
            // selection drops the removed ids.
            FollowAnchors();
            Selection.RemoveAll(id => !Exists(id));
        }

        public ChartWind AddWind(double lon, double lat, double bearing)
        {
            // The bearing is normalised by ChartGeometry.Normalize before storing.
            Record();
            var wind = new ChartWind { Id = NewId("wind"), Lat = Clamp(lat, -90, 90), Lon = Clamp(lon, -180, 180), Bearing = ChartGeometry.Normalize(bearing) };
            Winds.Add(wind);
            Reveal(wind);
            Select(wind.Id, false);
            return wind;
        }

        public ChartSearch AddSearch(ChartSearch search)
        {
            // The search keeps the position it was given; only its id is replaced.
            Record();
            search.Id = NewId("search");
            Searches.Add(search);
            Reveal(search);
            Select(search.Id, false);
            return search;
        }

        public ChartNote AddNote(double lon, double lat)
        {
            Record();
            var note = new ChartNote { Id = NewId("note"), Lat = Clamp(lat, -90, 90), Lon = Clamp(lon, -180, 180) };
            Notes.Add(note);
            Reveal(note);
            Select(note.Id, false);
            return note;
        }

        public ChartDr AddDr(ChartDr position)
        {
            // The chart's DrPercent follows the newest position's percent.
            Record();
            position.Id = NewId("dr");
            DrPositions.Add(position);
            DrPercent = position.Percent;
            Reveal(position);
            Select(position.Id, false);
            return position;
        }

        public void DeleteSelected()
        {
            // Only existing ids are deleted, and locked items are skipped, except navigator fixes,
            // which load locked yet can still be deleted.
            var doomed = Selection.FindAll(id => Exists(id) && (!IsItemLocked(id) || Item(id) is ChartNavigatorFix));
            if (doomed.Count == 0) return;
            Record();
            // A deleted note carrying a string "recorderId" in Extra has that id added to
            // DismissedNotes once.
            foreach (var note in Notes)
            {
                object recorderId;
                if (doomed.Contains(note.Id) && note.Extra != null && note.Extra.TryGetValue("recorderId", out recorderId))
                {
                    var key = recorderId as string;
                    if (key != null && !DismissedNotes.Contains(key)) DismissedNotes.Add(key);
                }
            }
            // Each deleted fix's Key is added to DismissedFixes once.
            foreach (var fix in NavigatorFixes)
                if (doomed.Contains(fix.Id) && !DismissedFixes.Contains(fix.Key)) DismissedFixes.Add(fix.Key);

            Features.RemoveAll(i => doomed.Contains(i.Id));
            Route.RemoveAll(i => doomed.Contains(i.Id));
            Winds.RemoveAll(i => doomed.Contains(i.Id));
            Searches.RemoveAll(i => doomed.Contains(i.Id));
            Art.RemoveAll(i => doomed.Contains(i.Id));
            Notes.RemoveAll(i => doomed.Contains(i.Id));
            DrPositions.RemoveAll(i => doomed.Contains(i.Id));
            Track.RemoveAll(i => doomed.Contains(i.Id));
            NavigatorFixes.RemoveAll(i => doomed.Contains(i.Id));
            if (Measure != null && doomed.Contains(Measure.Id)) Measure = null;
            Lines.RemoveAll(i => doomed.Contains(i.Id));
            // Points are removed from saved routes first, so the next line also drops any saved
            // route left with no points.
            foreach (var route in SavedRoutes) route.Points.RemoveAll(p => doomed.Contains(p.Id));
            SavedRoutes.RemoveAll(route => doomed.Contains(route.Id) || route.Points.Count == 0);
            // Searches whose anchor was deleted let go of it, unless locked; then the selection is
            // pruned.
            FollowAnchors();
            Selection.RemoveAll(id => !Exists(id));
        }

        public void SetLocked(bool locked)
        {
            // When no selected item would change, no undo step is recorded and nothing happens.
            if (!Selection.Exists(id => Exists(id) && IsItemLocked(id) != locked)) return;
            Record();
            foreach (var id in Selection)
            {
                var item = Item(id);
                var route = item as ChartSavedRoute;
                if (route != null)
                {
                    // Locking a saved route locks each of its points rather than the route object.
                    foreach (var point in route.Points) point.Locked = locked;
                    continue;
                }
                if (item != null) item.Locked = locked;
            }
        }

        /// <summary>What a move of the selection actually moves.</summary>
        private List<ChartItem> Moving()
        {
            // Builds the list of items to move: a selected saved route contributes its unlocked
            // points, and any item appears at most once even when selected twice or through its
            // route.
            var moving = new List<ChartItem>();
            foreach (var id in Selection)
            {
                var item = Item(id);
                var route = item as ChartSavedRoute;
                if (route != null)
                {
                    foreach (var point in route.Points)
                        if (!point.Locked && !moving.Contains(point)) moving.Add(point);
                    continue;
                }
                // Locked items, dead-reckoning positions and fixes stay where they are.
                if (item != null && !item.Locked && !(item is ChartDr) && !(item is ChartNavigatorFix) && !moving.Contains(item))
                    moving.Add(item);
            }
            return moving;
        }

        public void MoveSelected(double dx, double dy)
        {
            // Uses the map rectangle from SheetLayout.Map; dx and dy are in sheet pixels.
            MoveSelected(SheetLayout.Map(this), dx, dy);
        }

        public void MoveSelected(SheetRect map, double dx, double dy)
        {
            // This records no undo step itself; a step for the move has to be recorded before it
            // starts.
            var moving = Moving();
            foreach (var item in moving)
            {
                var search = item as ChartSearch;
                if (search != null && search.AnchorId != null)
                {
                    // Its anchor moves too and takes it along.
                    if (moving.Exists(other => other.Id == search.AnchorId)) continue;
                    // Dragging a search away from an anchor that is not also moving detaches it.
                    search.AnchorKind = search.AnchorId = null;
                }
                var art = item as ChartArt;
                if (art != null && !art.IsStroke && art.Fixed)
                {
                    // A picture fixed to the screen moves as fractions of the map size, clamped to
                    // 0–1; ScreenY changes opposite to dy, so it counts the other way from sheet
                    // y.
                    art.ScreenX = Clamp(art.ScreenX + dx / map.W, 0, 1);
                    art.ScreenY = Clamp(art.ScreenY - dy / map.H, 0, 1);
                }
                else
                {
                    // Sheet pixels become degrees by dividing by Zoom: a drag of 60 pixels at Zoom
                    // 30 moves 2 degrees.
                    item.Lon = Clamp(item.Lon + dx / Zoom, -180, 180);
                    item.Lat = Clamp(item.Lat + dy / Zoom, -90, 90);
                    var measure = item as ChartMeasure;
                    if (measure != null)
                    {
                        // A measure's end moves by the same offset, so the whole measure shifts.
                        measure.EndLon = Clamp(measure.EndLon + dx / Zoom, -180, 180);
                        measure.EndLat = Clamp(measure.EndLat + dy / Zoom, -90, 90);
                    }
                }
            }
            // Anchored searches that stayed out of the move are put back on their moved anchors.
            FollowAnchors();
        }

        /// <summary>Put each anchored search back on its anchor, or let go of one that is gone.</summary>
        public void FollowAnchors()
        {
            // Locked searches keep both their position and their anchor.
            foreach (var search in Searches)
            {
                if (search.AnchorId == null || search.Locked) continue;
                var anchor = Item(search.AnchorId);
                // Only features and route points can hold a search; any other anchor, or one no
                // longer found, is released.
                if (anchor is ChartFeature || anchor is ChartRoutePoint)
                {
                    search.Lat = anchor.Lat;
                    search.Lon = anchor.Lon;
                }
                else search.AnchorKind = search.AnchorId = null;
            }
        }

        // ------------------------------------------------------------------ geometry

        public GeoPoint FocusOf(ChartItem item)
        {
            // The point an item is centred on: a measure's midpoint, a search's centre, a saved
            // route's average point, a fix's focus, otherwise its own position.
            var measure = item as ChartMeasure;
            if (measure != null) return new GeoPoint((measure.Lat + measure.EndLat) / 2, (measure.Lon + measure.EndLon) / 2);
            var search = item as ChartSearch;
            if (search != null) return ChartGeometry.SearchCentre(search);
            var route = item as ChartSavedRoute;
            // A plain average of point latitudes and longitudes; a route with no points falls
            // through to its own position.
            if (route != null && route.Points.Count > 0)
            {
                double lat = 0, lon = 0;
                foreach (var point in route.Points) { lat += point.Lat; lon += point.Lon; }
                return new GeoPoint(lat / route.Points.Count, lon / route.Points.Count);
            }
            var fix = item as ChartNavigatorFix;
            // The bounded flag is not used here.
            if (fix != null)
            {
                bool bounded;
                return ChartVoyage.FixFocus(this, fix, out bounded);
            }
            return item.At;
        }

        public void CenterOn(string id)
        {
            // An unknown id leaves the view unchanged.
            var item = Item(id);
            if (item == null) return;
            var focus = FocusOf(item);
            ViewLon = focus.Lon;
            ViewLat = focus.Lat;
        }

        public void ToSheet(SheetRect map, double lon, double lat, out double x, out double y)
        {
            // A flat projection: each degree is Zoom sheet pixels on both axes, and y grows with
            // latitude.
            x = map.CenterX + (lon - ViewLon) * Zoom;
            y = map.CenterY + (lat - ViewLat) * Zoom;
        }

        public void ToWorld(SheetRect map, double x, double y, out double lon, out double lat)
        {
            // The exact inverse of ToSheet for the same map and view.
            lon = ViewLon + (x - map.CenterX) / Zoom;
            lat = ViewLat + (y - map.CenterY) / Zoom;
        }

        public void Pan(double dx, double dy)
        {
            // The view moves opposite to the drag, so the chart follows the cursor; e.g. a 30
            // pixel drag right at Zoom 30 moves ViewLon 1 degree west.
            ViewLon = Clamp(ViewLon - dx / Zoom, -180, 180);
            ViewLat = Clamp(ViewLat - dy / Zoom, -90, 90);
        }

        /// <summary>Zoom keeping the point under (x, y) where it is.</summary>
        public void ZoomAt(SheetRect map, double factor, double x, double y)
        {
            double lon, lat;
            // Example: at Zoom 30 a point 100 pixels right of centre is 3.33 degrees east of the
            // view; doubling to 60 sets ViewLon to that point minus 1.67, so the point stays under
            // the cursor.
            ToWorld(map, x, y, out lon, out lat);
            Zoom = Clamp(Zoom * factor, MinZoom, MaxZoom);
            ViewLon = Clamp(lon - (x - map.CenterX) / Zoom, -180, 180);
            ViewLat = Clamp(lat - (y - map.CenterY) / Zoom, -90, 90);
        }

        /// <summary>Frame everything on the chart.</summary>
        public void Fit(SheetRect map)
        {
            // Gathers the bounding box of everything visible or placed, then centres the view on
            // it and picks a zoom that shows it with a margin.
            double west = double.MaxValue, east = double.MinValue, south = double.MaxValue, north = double.MinValue;
            void Take(double lat, double lon)
            {
                west = Math.Min(west, lon);
                east = Math.Max(east, lon);
                south = Math.Min(south, lat);
                north = Math.Max(north, lat);
            }

            foreach (var item in AllItems())
            {
                // Saved routes are skipped because their points are visited on their own.
                if (item is ChartSavedRoute) continue;
                var fix = item as ChartNavigatorFix;
                if (fix != null)
                {
                    // Only fixes that show count, and at their focus point rather than their
                    // possibly missing latitude or longitude.
                    if (Shown(fix))
                    {
                        bool bounded;
                        var focus = ChartVoyage.FixFocus(this, fix, out bounded);
                        Take(focus.Lat, focus.Lon);
                    }
                    continue;
                }
                var trackPoint = item as ChartTrackPoint;
                if (trackPoint != null && !Shown(trackPoint)) continue;
                var art = item as ChartArt;
                // Pictures pinned to the screen have no chart position to frame.
                if (art != null && !art.IsStroke && art.Fixed) continue;

                Take(item.Lat, item.Lon);
                if (art != null)
                {
                    if (art.IsStroke)
                    {
                        // A stroke's Points hold longitude and latitude offsets in pairs from its
                        // anchor, longitude first.
                        for (int i = 0; i < art.Points.Count; i += 2)
                            Take(art.Lat + art.Points[i + 1], art.Lon + art.Points[i]);
                    }
                    else
                    {
                        // The box of a rotated picture: half its width in degrees is Width over
                        // twice BaseZoom, the height follows the asset's aspect, and the spans add
                        // the rotated parts; at 0 degrees they are just the half width and half
                        // height.
                        double rad = art.Rotation * Math.PI / 180.0;
                        double cos = Math.Abs(Math.Cos(rad));
                        double sin = Math.Abs(Math.Sin(rad));
                        double halfWidth = art.Width / (2.0 * art.BaseZoom);
                        double halfHeight = halfWidth * art.Asset.Height / art.Asset.Width;
                        double spanLon = halfWidth * cos + halfHeight * sin;
                        double spanLat = halfWidth * sin + halfHeight * cos;
                        Take(art.Lat - spanLat, art.Lon - spanLon);
                        Take(art.Lat + spanLat, art.Lon + spanLon);
                    }
                }
                var measure = item as ChartMeasure;
                if (measure != null) Take(measure.EndLat, measure.EndLon);
                var search = item as ChartSearch;
                if (search != null)
                    foreach (var corner in ChartGeometry.SearchOutline(search)) Take(corner.Lat, corner.Lon);
                var feature = item as ChartFeature;
                if (feature != null && feature.IsArea)
                {
                    // An area's range in nautical miles becomes degrees, e.g. 14 nm is 0.1 degree
                    // either side.
                    double range = feature.RangeNm / MilesPerDegree;
                    Take(feature.Lat - range, feature.Lon - range);
                    Take(feature.Lat + range, feature.Lon + range);
                }
            }
            // Shown comparison voyages are framed too, although AllItems leaves them out.
            foreach (var comparison in Comparisons)
                if (comparison.Shown)
                    foreach (var point in comparison.Points) Take(point.Lat, point.Lon);

            // Nothing was taken, so the view stays as it is.
            if (west > east) return;
            ViewLon = (west + east) / 2;
            ViewLat = (south + north) / 2;
            double width = Math.Max(east - west, 0.05);
            double height = Math.Max(north - south, 0.05);
            // At least 0.05 degree on each side avoids dividing by zero for a single point; e.g.
            // an 800 by 600 map over 10 by 5 degrees gets min(80, 120) times 0.8, Zoom 64.
            Zoom = Clamp(Math.Min(map.W / width, map.H / height) * 0.8, MinZoom, MaxZoom);
        }

        public bool HasItems
        {
            get
            {
                // Comparisons count as content here even though AllItems does not list them.
                return Features.Count > 0 || Measure != null || Lines.Count > 0 || Route.Count > 0 || SavedRoutes.Count > 0 || Winds.Count > 0
                    || Searches.Count > 0 || Art.Count > 0 || Notes.Count > 0 || DrPositions.Count > 0 || Track.Count > 0
                    || NavigatorFixes.Count > 0 || Comparisons.Count > 0;
            }
        }

        /// <summary>A symbol size in screen pixels that grows gently with zoom, given back in sheet pixels.</summary>
        public double Symbol(double full, double min, double max)
        {
            // Example: at Zoom 30 the factor is the square root of 30/1.692/60, about 0.54, so
            // MarkRadius gets 4×0.54 = 2.2, raised to 2.5 screen pixels, then 4.2 sheet pixels. At
            // Zoom of about 101.5 the factor is 1.
            return Clamp(full * Math.Sqrt(Zoom / SheetPerScreen / 60.0), min, max) * SheetPerScreen;
        }

        public double MarkRadius
        {
            // The bounds are in screen pixels; Symbol scales the result to sheet pixels.
            get { return Symbol(4, 2.5, 7); }
        }

        public double WaypointRadius
        {
            get { return Symbol(5.5, 3, 5.5); }
        }

        public double DotRadius
        {
            get { return Symbol(2, 2, 3.5); }
        }

        public double WindLength
        {
            get { return Symbol(34, 10, 41); }
        }

        public double IconRadius
        {
            // Example: at Zoom 30 MarkRadius is 2.5 screen pixels, times 1.6 is 4, raised to the
            // minimum of 7, about 11.8 sheet pixels.
            get { return Clamp(MarkRadius / SheetPerScreen * 1.6, 7, 11) * SheetPerScreen; }
        }

        public static double IconScale(string size)
        {
            // Any size other than the three named ones, including null, scales by 1.
            switch (size)
            {
                case "tiny": return 0.55;
                case "small": return 0.75;
                case "large": return 1.4;
                default: return 1.0;
            }
        }

        public void WindEnds(SheetRect map, ChartWind wind, out double ax, out double ay, out double bx, out double by)
        {
            double cx, cy;
            // A line of WindLength centred on the wind's position along its bearing; since sheet y
            // grows with latitude, bearing 0 gives a vertical line with its b end to the north.
            ToSheet(map, wind.Lon, wind.Lat, out cx, out cy);
            double rad = wind.Bearing * Math.PI / 180.0;
            double half = WindLength / 2;
            double dx = Math.Sin(rad) * half;
            double dy = Math.Cos(rad) * half;
            ax = cx - dx;
            ay = cy - dy;
            bx = cx + dx;
            by = cy + dy;
        }

        public List<string> Hits(SheetRect map, double x, double y)
        {
            // Just the ids of HitList, nearest first.
            return HitList(map, x, y).ConvertAll(h => h.Id);
        }

        /// <summary>Everything under (x, y), nearest first.</summary>
        public List<Hit> HitList(SheetRect map, double x, double y)
        {
            // Each kind adds its own distance and bias, so one kind can outrank another at the
            // same spot; Add keeps only hits within Reach after the bias.
            var found = new List<Hit>();
            double DistanceTo(double lon, double lat)
            {
                double px, py;
                ToSheet(map, lon, lat, out px, out py);
                return Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            }
            void Add(string id, double distance, bool passive)
            {
                // The Reach test is applied after each kind's bias, so e.g. a dead-reckoning hit
                // 15 pixels away scores about 17.9 and is kept.
                if (distance <= Reach) found.Add(new Hit { Id = id, Distance = distance, Passive = passive });
            }

            double hereLon, hereLat;
            ToWorld(map, x, y, out hereLon, out hereLat);
            var here = new GeoPoint(hereLat, hereLon);

            foreach (var feature in Features)
            {
                if (!Shown(feature)) continue;
                double distance = DistanceTo(feature.Lon, feature.Lat);
                double fx, fy;
                ToSheet(map, feature.Lon, feature.Lat, out fx, out fy);
                var island = OutlineOf(feature);
                // An island outline at least 14 sheet pixels across counts the whole outline as a
                // direct hit when the cursor is inside it.
                if (island != null && IslandCatalog.Size(island) * Zoom >= 14 && IslandCatalog.Contains(island, hereLon - feature.Lon, hereLat - feature.Lat))
                    distance = 0;
                // A click on any of the boats drawn in a row beside the feature also counts as a
                // direct hit.
                if (Layer("boats"))
                    foreach (var boat in BoatCatalog.Row(feature.BoatIds, fx, fy, IslandHalfWidth(island), Zoom))
                        if (boat.Value.Contains(x, y)) distance = 0;
                Add(feature.Id, distance, false);
            }
            foreach (var point in Route)
                if (Shown(point)) Add(point.Id, DistanceTo(point.Lon, point.Lat), false);
            // Art is walked newest first; a stroke scores a fixed 6 and a picture exactly Reach,
            // so strokes sort ahead of pictures.
            for (int i = Art.Count - 1; i >= 0; i--)
            {
                var art = Art[i];
                // Art.Hit does its own shape test with a tolerance of 7.
                if (Shown(art) && art.Hit(this, map, x, y, 7)) Add(art.Id, art.IsStroke ? 6 : Reach, false);
            }
            foreach (var note in Notes)
                if (Shown(note)) Add(note.Id, DistanceTo(note.Lon, note.Lat), false);
            foreach (var route in SavedRoutes)
            {
                if (!Shown(route)) continue;
                foreach (var point in route.Points) Add(point.Id, DistanceTo(point.Lon, point.Lat), false);
                // Only the first leg within SavedRouteReach adds the route, with a penalty of 5
                // screen pixels (about 8.5 sheet pixels) so its own points sort ahead of it.
                for (int i = 1; i < route.Points.Count; i++)
                {
                    double ax, ay, bx, by;
                    ToSheet(map, route.Points[i - 1].Lon, route.Points[i - 1].Lat, out ax, out ay);
                    ToSheet(map, route.Points[i].Lon, route.Points[i].Lat, out bx, out by);
                    double distance = SegmentDistance(x, y, ax, ay, bx, by);
                    if (distance <= SavedRouteReach)
                    {
                        Add(route.Id, distance + SheetPerScreen * 5.0, false);
                        break;
                    }
                }
            }
            foreach (var search in Searches)
            {
                if (!Shown(search)) continue;
                double distance = DistanceTo(search.Lon, search.Lat);
                bool onBoat = false;
                // A search's boats are laid out around its centre, spread by the half width of its
                // scaled island.
                if (Layer("boats") && search.BoatIds.Length != 0)
                {
                    var centre = ChartGeometry.SearchCentre(search);
                    double cx, cy;
                    ToSheet(map, centre.Lon, centre.Lat, out cx, out cy);
                    double halfWidth;
                    SearchIsland(search, out halfWidth);
                    foreach (var boat in BoatCatalog.Row(search.BoatIds, cx, cy, halfWidth, Zoom))
                        if (boat.Value.Contains(x, y)) onBoat = true;
                }
                // A click on a boat or near the search line hits directly; otherwise being inside
                // the search area gives a passive hit at a fixed 12 screen pixels, about 20.3.
                if (onBoat || Layer("searchLines") && distance <= Reach) Add(search.Id, onBoat ? 0 : distance, false);
                else if (ChartGeometry.InsideSearch(search, here)) Add(search.Id, SheetPerScreen * 12.0, true);
            }
            foreach (var wind in Winds)
            {
                if (!Shown(wind)) continue;
                double ax, ay, bx, by;
                WindEnds(map, wind, out ax, out ay, out bx, out by);
                Add(wind.Id, SegmentDistance(x, y, ax, ay, bx, by), false);
            }
            foreach (var dr in DrPositions)
            {
                if (!Shown(dr)) continue;
                double distance = DistanceTo(dr.Lon, dr.Lat);
                // Positions within 9 screen pixels count, pushed back by 1.7 screen pixels and
                // marked passive.
                if (distance <= SheetPerScreen * 9.0) Add(dr.Id, distance + SheetPerScreen * 1.7, true);
            }
            foreach (var fix in NavigatorFixes)
            {
                if (!Shown(fix)) continue;
                bool bounded;
                var focus = ChartVoyage.FixFocus(this, fix, out bounded);
                double fx, fy;
                ToSheet(map, focus.Lon, focus.Lat, out fx, out fy);
                double distance;
                // A fix with both coordinates is a point; with one it is a line of position.
                if (fix.HasLat && fix.HasLon) distance = Math.Sqrt((fx - x) * (fx - x) + (fy - y) * (fy - y));
                else
                {
                    // A single line of position: along its drawn stretch, or across the whole sheet.
                    double span = Math.Max(SheetPerScreen * 6.0, 1.0 * Zoom);
                    // A latitude-only fix is a horizontal line; bounded ones span about a degree
                    // either side of the focus (at least 6 screen pixels), unbounded ones cross
                    // the whole map.
                    if (fix.HasLat)
                    {
                        double left = bounded ? fx - span : map.X;
                        double right = bounded ? fx + span : map.Right;
                        distance = SegmentDistance(x, y, left, fy, right, fy);
                    }
                    else
                    {
                        double bottom = bounded ? fy - span : map.Y;
                        double top = bounded ? fy + span : map.Top;
                        distance = SegmentDistance(x, y, fx, bottom, fx, top);
                    }
                }
                // Fixes within 10 screen pixels hit, pushed back by 2 screen pixels and passive.
                if (distance <= SheetPerScreen * 10.0) Add(fix.Id, distance + SheetPerScreen * 2.0, true);
            }
            // Newest track points are tried first; locked ones give passive hits.
            for (int i = Track.Count - 1; i >= 0; i--)
            {
                var point = Track[i];
                if (!Shown(point)) continue;
                double distance = DistanceTo(point.Lon, point.Lat);
                if (distance <= SheetPerScreen * 8.0) Add(point.Id, distance + SheetPerScreen * 2.5, point.Locked);
            }
            if (Measure != null && Shown(Measure))
            {
                double ax, ay, bx, by;
                ToSheet(map, Measure.Lon, Measure.Lat, out ax, out ay);
                ToSheet(map, Measure.EndLon, Measure.EndLat, out bx, out by);
                double distance = SegmentDistance(x, y, ax, ay, bx, by);
                // The measure and lines use the unscaled LineReach and are pushed back by 3 screen
                // pixels.
                if (distance <= LineReach) Add(Measure.Id, distance + SheetPerScreen * 3.0, false);
            }
            foreach (var line in Lines)
            {
                if (!Shown(line)) continue;
                double ax, ay, bx, by;
                ToSheet(map, line.Lon, line.Lat, out ax, out ay);
                ToSheet(map, line.EndLon, line.EndLat, out bx, out by);
                double distance = SegmentDistance(x, y, ax, ay, bx, by);
                if (distance <= LineReach) Add(line.Id, distance + SheetPerScreen * 3.0, false);
            }
            // Nearest first; List.Sort does not keep the insertion order of hits with equal
            // distance.
            found.Sort((p, q) => p.Distance.CompareTo(q.Distance));
            return found;
        }

        public IslandCatalog.Island OutlineOf(ChartFeature feature)
        {
            // No outline unless both "islands" and the feature's own island layer are on.
            if (!Layer("islands") || !Layer(feature.IsArea ? "areaIslands" : "locationIslands")) return null;
            return IslandCatalog.Shown(feature);
        }

        public IslandCatalog.Island SearchIsland(ChartSearch search, out double halfWidth)
        {
            double scale;
            return SearchIsland(search, out scale, out halfWidth);
        }

        /// <summary>The island drawn at a search, scaled up so a small one stays visible.</summary>
        public IslandCatalog.Island SearchIsland(ChartSearch search, out double scale, out double halfWidth)
        {
            scale = 1;
            halfWidth = 0;
            var island = search.ShowIsland && Layer("searchIslands") && Layer("islands") ? IslandCatalog.Find(search.IslandId) : null;
            if (island == null) return null;
            // The island is enlarged so it is drawn about 28 screen pixels across, between 1 and 8
            // times: an island of size 0.1 at Zoom 30 is 3 pixels, giving 15.8, held to 8.
            scale = Clamp(SheetPerScreen * 28.0 / Math.Max(1, IslandCatalog.Size(island) * Zoom), 1, 8);
            halfWidth = IslandHalfWidth(island) * scale;
            return island;
        }

        public double IslandHalfWidth(IslandCatalog.Island island)
        {
            // Half the island's width in sheet pixels, or 0 without an island.
            return island != null ? IslandCatalog.Width(island) * Zoom / 2 : 0;
        }

        public static double SegmentDistance(double x, double y, double ax, double ay, double bx, double by)
        {
            // Projects the point onto the segment with t held to 0–1 and returns the distance to
            // that spot; a zero-length segment gives the distance to its first end.
            double dx = bx - ax, dy = by - ay;
            double len = dx * dx + dy * dy;
            double t = len > 0 ? Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / len)) : 0;
            double ex = ax + t * dx - x;
            double ey = ay + t * dy - y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        public List<ChartFeature> FeaturesIn(SheetRect map, double x1, double y1, double x2, double y2)
        {
            var found = new List<ChartFeature>();
            // ItemsIn filtered down to features.
            foreach (var item in ItemsIn(map, x1, y1, x2, y2))
                if (item is ChartFeature) found.Add((ChartFeature)item);
            return found;
        }

        /// <summary>Everything inside the rectangle, whatever it is.</summary>
        public List<ChartItem> ItemsIn(SheetRect map, double x1, double y1, double x2, double y2)
        {
            var found = new List<ChartItem>();
            foreach (var item in AllItems())
            {
                // Saved routes are left out since their points are tested on their own, and hidden
                // items never count.
                if (item is ChartSavedRoute || !Shown(item)) continue;
                double x, y;
                var art = item as ChartArt;
                if (art != null && !art.IsStroke && art.Fixed) art.SheetCenter(this, map, out x, out y);
                else { var at = FocusOf(item); ToSheet(map, at.Lon, at.Lat, out x, out y); }
                // The corners may come in any order; min and max make the rectangle either way
                // round.
                if (x >= Math.Min(x1, x2) && x <= Math.Max(x1, x2) && y >= Math.Min(y1, y2) && y <= Math.Max(y1, y2))
                    found.Add(item);
            }
            return found;
        }

        /// <summary>
        /// Where a selection can <b>attach</b> rather than stop: other points, and
        /// anywhere along a line that is already drawn. Voyage tracks
        /// never appear here, because they are recordings.
        /// </summary>
        private List<KeyValuePair<ChartItem, GeoPoint>> MagnetPoints()
        {
            var points = new List<KeyValuePair<ChartItem, GeoPoint>>();
            foreach (var item in AllItems())
            {
                if (!Shown(item)) continue;
                // Only features, route points and dead-reckoning positions carry their item;
                // search centres and line ends have no item, so snapping to them never anchors.
                if (item is ChartFeature || item is ChartRoutePoint || item is ChartDr)
                    points.Add(new KeyValuePair<ChartItem, GeoPoint>(item, item.At));
                else if (item is ChartSearch)
                    points.Add(new KeyValuePair<ChartItem, GeoPoint>(null, ChartGeometry.SearchCentre((ChartSearch)item)));
                else if (item is ChartLine)
                {
                    var l = (ChartLine)item;
                    points.Add(new KeyValuePair<ChartItem, GeoPoint>(null, l.At));
                    points.Add(new KeyValuePair<ChartItem, GeoPoint>(null, new GeoPoint(l.EndLat, l.EndLon)));
                }
            }
            return points;
        }

        private List<double[]> MagnetLines(SheetRect map)
        {
            var lines = new List<double[]>();
            // A search line runs from the search's position along its bearing for the length
            // SearchExtent gives; the other outputs are not used.
            if (Layer("searchLines")) foreach (var s in Searches)
                if (Shown(s)) {
                    double halfWidth, length; GeoPoint focus; double tolerance;
                    ChartGeometry.SearchExtent(s, out halfWidth, out length, out focus, out tolerance);
                    AddLine(s.At, ChartGeometry.Destination(s.At, s.Bearing, length), ref map, lines);
                }
            // The current route's legs guide only while "routes" is on; saved route legs and kept
            // lines follow their own Shown.
            if (Layer("routes")) AddPath(Route, ref map, lines);
            foreach (var route in SavedRoutes) if (Shown(route)) AddPath(route.Points, ref map, lines);
            foreach (var l in Lines) if (Shown(l)) AddLine(l.At, new GeoPoint(l.EndLat, l.EndLon), ref map, lines);
            return lines;
        }

        /// <summary>A line turned into sheet pixels and kept.</summary>
        private void AddLine(GeoPoint a, GeoPoint b, ref SheetRect map, List<double[]> lines)
        {
            // Each guide is stored as x1, y1, x2, y2 in sheet pixels.
            double x1, y1, x2, y2;
            ToSheet(map, a.Lon, a.Lat, out x1, out y1);
            ToSheet(map, b.Lon, b.Lat, out x2, out y2);
            lines.Add(new double[] { x1, y1, x2, y2 });
        }

        /// <summary>Each leg of a track.</summary>
        private void AddPath(List<ChartRoutePoint> points, ref SheetRect map, List<double[]> lines)
        {
            // Consecutive points make the legs; a path of fewer than two points gives none.
            for (int i = 1; i < points.Count; i++)
                AddLine(points[i - 1].At, points[i].At, ref map, lines);
        }

        /// <summary>
        /// Turn a dragged point into where it should stop; <paramref name="free"/> skips
        /// snapping. The anchor is what it attached to, which is what a selection anchors to.
        /// </summary>
        public GeoPoint Snap(SheetRect map, double x, double y, bool free, out ChartItem anchor, out bool snapped)
        {
            // Both outs start cleared, so a free or unsnapped drag reports no anchor and no snap.
            anchor = null;
            snapped = false;
            double lon, lat;
            ToWorld(map, x, y, out lon, out lat);
            if (free) return new GeoPoint(lat, lon);

            // The nearest magnet point within PointMagnet wins and beats any line.
            double best = PointMagnet;
            GeoPoint? point = null;
            foreach (var entry in MagnetPoints())
            {
                double px, py;
                ToSheet(map, entry.Value.Lon, entry.Value.Lat, out px, out py);
                double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                // Only a feature or route point becomes the anchor; a dead-reckoning position
                // snaps without anchoring.
                if (d < best) { best = d; point = entry.Value; anchor = entry.Key is ChartFeature || entry.Key is ChartRoutePoint ? entry.Key : null; }
            }
            if (point.HasValue) { snapped = true; return point.Value; }

            // Following a drawn line leaves no anchor behind.
            var hits = new List<KeyValuePair<double, double[]>>();
            foreach (var l in MagnetLines(map))
            {
                double cx, cy; Closest(l, x, y, out cx, out cy);
                double d = Math.Sqrt((cx - x) * (cx - x) + (cy - y) * (cy - y));
                if (d <= LineMagnet) hits.Add(new KeyValuePair<double, double[]>(d, l));
            }
            // Two in reach is a corner: where they cross wins when it is near enough.
            if (hits.Count == 0) return new GeoPoint(lat, lon);
            // Guides are sorted nearest first so the two closest are tried for a corner.
            hits.Sort(delegate(KeyValuePair<double, double[]> a, KeyValuePair<double, double[]> b) { return a.Key.CompareTo(b.Key); });
            double nx = 0, ny = 0;
            bool corner = false;
            // The crossing of the two nearest guides counts only when it lies within PointMagnet
            // of the cursor; otherwise the nearest spot on the nearest guide is used.
            if (hits.Count >= 2 && Crossing(hits[0].Value, hits[1].Value, out nx, out ny))
                corner = Math.Sqrt((nx - x) * (nx - x) + (ny - y) * (ny - y)) <= PointMagnet;
            if (!corner)
                Closest(hits[0].Value, x, y, out nx, out ny);
            double cLon, cLat;
            // The chosen sheet point goes back to degrees, and snapped is set even though no
            // anchor is given.
            ToWorld(map, nx, ny, out cLon, out cLat);
            snapped = true;
            return new GeoPoint(cLat, cLon);
        }

        /// <summary>
        /// Magnetism along a bearing: project onto the ray, not onto some segment.
        /// Returns nautical miles from the origin along the bearing, or null when
        /// nothing is near enough.
        /// </summary>
        public double? SnapAlongRay(SheetRect map, GeoPoint origin, double bearing, double x, double y)
        {
            // Works in sheet pixels along a unit direction for the bearing; with y growing
            // northward, bearing 0 points along +y.
            double sx, sy;
            ToSheet(map, origin.Lon, origin.Lat, out sx, out sy);
            double rad = bearing * Math.PI / 180.0;
            // Sine gives the x part and cosine the y part, so bearing 90 runs along +x.
            double ux = Math.Sin(rad), uy = Math.Cos(rad);

            // Distance along the ray from its origin, and how far off it a point lies.
            double Along(double px, double py) { return (px - sx) * ux + (py - sy) * uy; }
            double Across(double px, double py) { return Math.Abs((px - sx) * uy - (py - sy) * ux); }

            // Positions along the ray, in sheet pixels: points by distance off it,
            // lines where the ray crosses them.
            var hits = new List<double>();
            foreach (var entry in MagnetPoints())
            {
                double px, py;
                ToSheet(map, entry.Value.Lon, entry.Value.Lat, out px, out py);
                // A magnet point near the ray counts at its projected position along the ray.
                if (Across(px, py) <= PointMagnet) hits.Add(Along(px, py));
            }
            foreach (var l in MagnetLines(map))
            {
                // A guide line counts where the ray crosses it, in pixels from the origin.
                double? along = RayCrossing(sx, sy, ux, uy, l);
                if (along.HasValue) hits.Add(along.Value);
            }

            double here = Along(x, y);
            double best = 0;
            bool found = false;
            foreach (double candidate in hits)
            {
                // Candidates within 1 pixel of the origin, or behind it, are ignored, so the ray
                // never snaps to its own start; otherwise the candidate closest to the cursor's
                // projection wins.
                if (candidate <= 1 || (found && Math.Abs(candidate - here) >= Math.Abs(best - here))) continue;
                best = candidate; found = true;
            }
            // Nothing near, or the best one further than PointMagnet from the cursor's position
            // along the ray, gives null.
            if (!found || Math.Abs(best - here) > PointMagnet) return null;
            // Example: 300 pixels at Zoom 30 is 10 degrees, which is 1400 nautical miles.
            return best / Zoom * MilesPerDegree;
        }

        private static void Closest(double[] l, double x, double y, out double cx, out double cy)
        {
            // The nearest point on the segment, with the projection held to its ends; a
            // zero-length segment gives its first end.
            double dx = l[2] - l[0], dy = l[3] - l[1];
            double len = dx * dx + dy * dy;
            double t = len > 0 ? Math.Max(0, Math.Min(1, ((x - l[0]) * dx + (y - l[1]) * dy) / len)) : 0;
            cx = l[0] + dx * t;
            cy = l[1] + dy * t;
        }

        /// <summary>Where a ray crosses a segment, in ray-parameter terms.</summary>
        private static double? RayCrossing(double sx, double sy, double ux, double uy, double[] line)
        {
            // Solves origin + along·u = start + t·(end − start) with 2D cross products; along is
            // in units of the given direction, t runs 0–1 along the segment.
            double dx = line[2] - line[0], dy = line[3] - line[1];
            double denominator = ux * dy - uy * dx;
            // Parallel or nearly parallel lines have no single crossing.
            if (Math.Abs(denominator) < 1e-9) return null;
            double ox = line[0] - sx, oy = line[1] - sy;
            double along = (ox * dy - oy * dx) / denominator;
            double t = (ox * uy - oy * ux) / denominator;
            // The negated tests also reject NaN; the crossing must lie ahead of the origin and
            // within the segment's ends.
            if (!(along > 0) || !(t >= 0) || !(t <= 1)) return null;
            return along;
        }

        /// <summary>Where two guide lines cross.</summary>
        private static bool Crossing(double[] m, double[] n, out double x, out double y)
        {
            // Treats m as a ray in its own length units, so t up to 1 means within m's end.
            x = y = 0;
            double dx = m[2] - m[0], dy = m[3] - m[1];
            double? t = RayCrossing(m[0], m[1], dx, dy, n);
            // Beyond m's end is no crossing; RayCrossing already ruled out n missing and points at
            // or before m's start.
            if (!t.HasValue || t.Value > 1) return false;
            x = m[0] + dx * t.Value;
            y = m[1] + dy * t.Value;
            return true;
        }

        private static string[] BoatIdsFrom(List<object> ids)
        {
            var result = new List<string>();
            if (ids != null) foreach (var value in ids)
            {
                var text = value as string;
                // Trimmed, non-blank, unique text only, and at most 12 ids; non-string entries are
                // skipped.
                if (text != null && text.Trim().Length > 0 && !result.Contains(text.Trim()) && result.Count < BoatCatalog.MaxBoats) result.Add(text.Trim());
            }
            return result.ToArray();
        }

        public static double Clamp(double value, double min, double max)
        {
            // NaN is taken as the lower bound, e.g. Clamp(NaN, -90, 90) gives -90.
            if (double.IsNaN(value)) return min;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        // -------------------------------------------------------------- serialisation

        /// <summary>The keys of a node that are not among the known ones, or null when there are none.</summary>
        private static Dictionary<string, object> Rest(Dictionary<string, object> json, params string[] known)
        {
            // Copies only unknown keys, allocating the dictionary on the first one, so a node with
            // only known keys gives null.
            Dictionary<string, object> rest = null;
            foreach (var pair in json)
            {
                if (Array.IndexOf(known, pair.Key) >= 0) continue;
                if (rest == null) rest = new Dictionary<string, object>();
                rest[pair.Key] = pair.Value;
            }
            return rest;
        }

        private static Dictionary<string, object> Json(ChartItem item, string later = null)
        {
            // Extra keys go in first and the shared fields are written after them, so a stray "id"
            // or "lat" in Extra cannot override the item's own values.
            var node = new Dictionary<string, object>();
            // The key named in later is left out so the caller can write it itself.
            if (item.Extra != null)
                foreach (var pair in item.Extra)
                    if (pair.Key != later) node[pair.Key] = pair.Value;
            node["id"] = item.Id;
            node["lat"] = item.Lat;
            node["lon"] = item.Lon;
            // Only a locked item writes "locked"; a missing key loads as unlocked.
            if (item.Locked) node["locked"] = true;
            return node;
        }

        private static string Text(Dictionary<string, object> json, string key, int max)
        {
            // A missing value becomes empty; the text is trimmed before being cut to max
            // characters.
            var text = (SimpleJson.Str(json, key, "") ?? "").Trim();
            return text.Length <= max ? text : text.Substring(0, max);
        }

        private static object RoutePointJson(ChartRoutePoint p)
        {
            // A route point's own fields on top of the shared ones; used for the current route and
            // saved routes alike.
            var node = Json(p);
            node["name"] = p.Name;
            node["notes"] = p.Notes;
            node["day"] = p.Day;
            node["time"] = p.Time;
            return node;
        }

        public static ChartData FromJson(Dictionary<string, object> json)
        {
            // A null document gives a chart with all defaults.
            var chart = new ChartData();
            if (json == null) return chart;

            // Keys not in ChartKeys are kept so ToJson can write them back.
            chart.Extra = Rest(json, ChartKeys) ?? new Dictionary<string, object>();
            // One set for every item read, track and fixes included, so of two items with the same
            // id only the first is kept.
            var ids = new HashSet<string>();

            IEnumerable<Dictionary<string, object>> Nodes(string key)
            {
                // Yields only the object entries of an array; a missing array yields nothing.
                foreach (var value in SimpleJson.Arr(json, key) ?? new List<object>())
                {
                    var node = value as Dictionary<string, object>;
                    if (node != null) yield return node;
                }
            }

            // The fields every item shares; an item without a position or a new id is dropped.
            bool Accept<T>(Dictionary<string, object> node, T item, params string[] known) where T : ChartItem
            {
                var lat = SimpleJson.Num(node, "lat");
                var lon = SimpleJson.Num(node, "lon");
                var id = SimpleJson.Str(node, "id", null);
                // Items lacking a latitude, longitude or id, or repeating an earlier id, are
                // rejected.
                if (!lat.HasValue || !lon.HasValue || string.IsNullOrEmpty(id) || !ids.Add(id)) return false;
                item.Id = id;
                item.Lat = Clamp(lat.Value, -90, 90);
                // Notes and dead-reckoning positions keep longitudes up to ±360; the others are
                // held to ±180.
                item.Lon = item is ChartNote || item is ChartDr ? Clamp(lon.Value, -360, 360) : Clamp(lon.Value, -180, 180);
                item.Locked = SimpleJson.Bool(node, "locked") ?? false;
                var keys = new List<string> { "id", "lat", "lon", "locked" };
                keys.AddRange(known);
                // Whatever the node has beyond the shared keys and the caller's known keys is kept
                // on the item.
                item.Extra = Rest(node, keys.ToArray());
                return true;
            }

            ChartRoutePoint RoutePoint(Dictionary<string, object> node)
            {
                // Text fields are trimmed and cut: name 100, notes 1000, day and time 30
                // characters.
                var point = new ChartRoutePoint { Name = Text(node, "name", 100), Notes = Text(node, "notes", 1000),
                    Day = Text(node, "day", 30), Time = Text(node, "time", 30) };
                return Accept(node, point, "name", "notes", "day", "time") ? point : null;
            }

            // Missing view values keep the defaults; present ones are clamped.
            var view = SimpleJson.Obj(json, "view");
            if (view != null)
            {
                chart.ViewLat = Clamp(SimpleJson.Num(view, "lat") ?? chart.ViewLat, -90, 90);
                chart.ViewLon = Clamp(SimpleJson.Num(view, "lon") ?? chart.ViewLon, -180, 180);
                chart.Zoom = Clamp(SimpleJson.Num(view, "zoom") ?? chart.Zoom, MinZoom, MaxZoom);
            }
            var layout = SimpleJson.Obj(json, "layout");
            // Each missing panel flag defaults to open.
            if (layout != null) { chart.LeftOpen = SimpleJson.Bool(layout, "leftOpen") ?? true; chart.RightOpen = SimpleJson.Bool(layout, "rightOpen") ?? true; }

            // Merge rather than replace, so a layer added in a later version of
            // the plugin than the one that wrote the file keeps its default.
            var layers = SimpleJson.Obj(json, "layers");
            if (layers != null) foreach (var pair in layers) if (pair.Value is bool) chart.Layers[pair.Key] = (bool)pair.Value;

            foreach (var raw in Nodes("features"))
            {
                var islandId = SimpleJson.Str(raw, "islandId", null);
                var icon = SimpleJson.Str(raw, "icon", null);
                var size = SimpleJson.Str(raw, "size", null);
                // A single "boatId" string is read as a one-element list when no "boatIds" array
                // is given; unknown icons and sizes become null.
                ChartFeature item = new ChartFeature
                {
                    Name = Text(raw, "name", 100),
                    Notes = SimpleJson.Str(raw, "notes", ""),
                    Day = Text(raw, "day", 30),
                    Time = Text(raw, "time", 30),
                    IslandId = string.IsNullOrEmpty(islandId) ? null : islandId,
                    ShowIsland = SimpleJson.Bool(raw, "showIsland") ?? true,
                    ShowName = SimpleJson.Bool(raw, "showName") ?? true,
                    BoatIds = BoatIdsFrom(SimpleJson.Arr(raw, "boatIds") ?? (SimpleJson.Str(raw, "boatId", null) == null ? null : new List<object> { SimpleJson.Str(raw, "boatId", null) })),
                    RangeNm = Clamp(SimpleJson.Num(raw, "rangeNm") ?? 0, 0, ChartGeometry.MaxRangeNm),
                    Icon = ChartIcons.IsIcon(icon) ? icon : null,
                    Size = Array.IndexOf(Sizes, size) >= 0 ? size : null,
                };
                if (Accept(raw, item, "name", "notes", "day", "time", "islandId", "showIsland", "showName", "boatIds", "boatId", "rangeNm", "icon", "size")) chart.Features.Add(item);
            }

            // There is one measure now; of several in a file, the last is kept.
            var measures = SimpleJson.Arr(json, "measures");
            if (measures != null && measures.Count > 0)
            {
                // Only the last entry is read; entries that are not objects or lack an end or id
                // leave no measure at all.
                var node = measures[measures.Count - 1] as Dictionary<string, object>;
                if (node != null)
                {
                    var end = SimpleJson.Obj(node, "end");
                    var lat = SimpleJson.Num(node, "lat"); var lon = SimpleJson.Num(node, "lon");
                    var endLat = end == null ? null : SimpleJson.Num(end, "lat");
                    var endLon = end == null ? null : SimpleJson.Num(end, "lon");
                    // The measure skips Accept, so its id is not checked against others and its
                    // extra keys are not kept.
                    if (lat.HasValue && lon.HasValue && endLat.HasValue && endLon.HasValue && !string.IsNullOrEmpty(SimpleJson.Str(node, "id", null)))
                        chart.Measure = new ChartMeasure { Id = SimpleJson.Str(node, "id", null), Lat = Clamp(lat.Value, -90, 90), Lon = Clamp(lon.Value, -180, 180),
                                                           EndLat = Clamp(endLat.Value, -90, 90), EndLon = Clamp(endLon.Value, -180, 180), Locked = SimpleJson.Bool(node, "locked") ?? false };
                }
            }

            foreach (var raw in Nodes("segments"))
            {
                // Two shapes are read: ends under "a" and "b", or the start on the node itself and
                // the end under "end".
                var a = SimpleJson.Obj(raw, "a") ?? raw;
                var b = SimpleJson.Obj(raw, "b") ?? SimpleJson.Obj(raw, "end");
                var lat = SimpleJson.Num(a, "lat"); var lon = SimpleJson.Num(a, "lon");
                var endLat = b == null ? null : SimpleJson.Num(b, "lat");
                var endLon = b == null ? null : SimpleJson.Num(b, "lon");
                if (!lat.HasValue || !lon.HasValue || !endLat.HasValue || !endLon.HasValue) continue;
                // Colour matches by containing a known name, e.g. "darkblue" gives "blue"; no
                // match gives red.
                var colour = (SimpleJson.Str(raw, "color", "") ?? "").ToLowerInvariant();
                var line = new ChartLine { EndLat = Clamp(endLat.Value, -90, 90), EndLon = Clamp(endLon.Value, -180, 180),
                    Color = Array.Find(Colors, delegate(string c) { return colour.Contains(c); }) ?? Colors[0] };
                // A copy of the node gets the start coordinates and, when missing, a new id, so
                // Accept can treat both shapes alike.
                var lineNode = new Dictionary<string, object>(raw) { ["lat"] = lat.Value, ["lon"] = lon.Value };
                if (string.IsNullOrEmpty(SimpleJson.Str(lineNode, "id", null))) lineNode["id"] = NewId("line");
                if (Accept(lineNode, line, "end", "a", "b", "color")) chart.Lines.Add(line);
            }
            // Both speeds are held to 0.1–30 knots; missing ones keep the defaults.
            chart.MeasureSpeedKn = Clamp(SimpleJson.Num(json, "measureSpeedKn") ?? chart.MeasureSpeedKn, 0.1, 30);
            chart.SpeedKn = Clamp(SimpleJson.Num(json, "speedKn") ?? chart.SpeedKn, 0.1, 30);

            foreach (var raw in Nodes("route"))
            {
                var point = RoutePoint(raw);
                if (point != null) chart.Route.Add(point);
            }

            // A finished route.
            foreach (var raw in Nodes("savedRoutes"))
            {
                // A saved route's id is added to ids only after its points, and only if it has an
                // id and at least one point.
                var route = new ChartSavedRoute { Id = SimpleJson.Str(raw, "id", null), Name = Text(raw, "name", 100),
                    CreatedAt = SimpleJson.Str(raw, "createdAt", ""), Hidden = SimpleJson.Bool(raw, "hidden") ?? false,
                    Extra = Rest(raw, "id", "name", "createdAt", "hidden", "points") };
                // A blank name becomes "Saved route".
                if (route.Name.Length == 0) route.Name = "Saved route";
                foreach (var p in SimpleJson.Arr(raw, "points") ?? new List<object>())
                {
                    var node = p as Dictionary<string, object>;
                    if (node == null) continue;
                    var point = RoutePoint(node);
                    if (point != null) route.Points.Add(point);
                }
                // A route with a missing or repeated id, or with no readable points, is dropped.
                if (!string.IsNullOrEmpty(route.Id) && route.Points.Count > 0 && ids.Add(route.Id)) chart.SavedRoutes.Add(route);
            }

            foreach (var raw in Nodes("winds"))
            {
                var bearing = SimpleJson.Num(raw, "bearing");
                // A wind without a bearing is skipped.
                if (!bearing.HasValue) continue;
                ChartWind wind = new ChartWind { Bearing = ChartGeometry.Normalize(bearing.Value), Label = Text(raw, "label", 100),
                    Day = Text(raw, "day", 30), Time = Text(raw, "time", 30) };
                if (Accept(raw, wind, "bearing", "label", "day", "time")) chart.Winds.Add(wind);
            }

            foreach (var raw in Nodes("searches"))
            {
                var bearing = SimpleJson.Num(raw, "bearing");
                var distance = SimpleJson.Num(raw, "distanceNm");
                // A search needs a bearing and a distance above zero.
                if (!bearing.HasValue || !distance.HasValue || distance.Value <= 0) continue;
                var anchor = SimpleJson.Obj(raw, "anchor");
                var anchorKind = anchor == null ? null : SimpleJson.Str(anchor, "kind", null);
                var anchorId = anchor == null ? null : SimpleJson.Str(anchor, "id", null);
                var islandId = SimpleJson.Str(raw, "islandId", null);
                // Spread defaults to 11.25 degrees and tolerance to 10 percent, both held to 0–90;
                // an anchor is kept only for the kinds "feature", "route" and "saved-point" and
                // with an id.
                ChartSearch s = new ChartSearch { Bearing = ChartGeometry.Normalize(bearing.Value), DistanceNm = distance.Value,
                    Label = Text(raw, "label", 100), SpreadDeg = Clamp(SimpleJson.Num(raw, "spreadDeg") ?? ChartGeometry.DefaultSpreadDeg, 0, 90),
                    TolerancePct = Clamp(SimpleJson.Num(raw, "tolerancePct") ?? ChartGeometry.DefaultTolerancePct, 0, 90),
                    IslandId = string.IsNullOrEmpty(islandId) ? null : islandId, ShowIsland = SimpleJson.Bool(raw, "showIsland") ?? true,
                    BoatIds = BoatIdsFrom(SimpleJson.Arr(raw, "boatIds")),
                    AnchorKind = anchorId != null && (anchorKind == "feature" || anchorKind == "route" || anchorKind == "saved-point") ? anchorKind : null };
                // The anchor id is dropped when the kind was rejected.
                s.AnchorId = s.AnchorKind != null ? anchorId : null;
                if (Accept(raw, s, "bearing", "distanceNm", "label", "spreadDeg", "tolerancePct", "islandId", "showIsland", "boatIds", "anchor")) chart.Searches.Add(s);
            }

            var imageAssets = new Dictionary<string, ArtAsset>();
            foreach (var raw in Nodes("imageAssets"))
            {
                // Asset entries ArtAsset.Read cannot use are skipped; a later entry with the same
                // id replaces an earlier one.
                var asset = ArtAsset.Read(SimpleJson.Str(raw, "id", null), SimpleJson.Str(raw, "png", null));
                if (asset != null) imageAssets[asset.Id] = asset;
            }
            // Pictures and strokes are read by the same call, told which by the array name, and
            // resolve pictures against the assets read above.
            foreach (var field in new string[] { "artwork", "strokes" })
                foreach (var raw in Nodes(field))
            {
                var art = ChartArt.Read(raw, field == "strokes", imageAssets);
                if (art != null && Accept(raw, art, "points", "assetId", "color", "width", "opacity", "baseZoom", "name", "style", "rotation", "fixed", "screenX", "screenY")) chart.Art.Add(art);
            }

            foreach (var raw in Nodes("notes"))
            {
                var size = SimpleJson.Str(raw, "size", null);
                var color = SimpleJson.Str(raw, "color", null);
                ChartNote note = new ChartNote { Name = Text(raw, "name", 100), Text = SimpleJson.Str(raw, "text", ""),
                    Day = Text(raw, "day", 30), Time = Text(raw, "time", 30),
                    Size = Array.IndexOf(Sizes, size) >= 0 ? size : null, Color = Array.IndexOf(Colors, color) >= 0 ? color : null };
                if (Accept(raw, note, "name", "text", "day", "time", "size", "color")) chart.Notes.Add(note);
            }

            foreach (var raw in Nodes("drPositions"))
            {
                var from = SimpleJson.Obj(raw, "from");
                // The start may come from a "from" object, flat fromLat and fromLon, or the
                // position itself, tried in that order. With none of them the position has no lat or
                // lon, so Accept refuses it.
                double? fromLat = (from == null ? null : SimpleJson.Num(from, "lat")) ?? SimpleJson.Num(raw, "fromLat") ?? SimpleJson.Num(raw, "lat");
                double? fromLon = (from == null ? null : SimpleJson.Num(from, "lon")) ?? SimpleJson.Num(raw, "fromLon") ?? SimpleJson.Num(raw, "lon");
                var t = SimpleJson.Num(raw, "t");
                // A negative or missing t becomes null; other numbers are clamped to their ranges.
                ChartDr position = new ChartDr { T = t.HasValue && t.Value >= 0 ? t : null,
                    SigmaNm = Clamp(SimpleJson.Num(raw, "sigmaNm") ?? 0, 0, 5000), Label = Text(raw, "label", 100),
                    Course = ChartGeometry.Normalize(SimpleJson.Num(raw, "course") ?? 0),
                    SpeedKn = Clamp(SimpleJson.Num(raw, "speedKn") ?? 0, 0, 40),
                    Hours = Clamp(SimpleJson.Num(raw, "hours") ?? 0, 0, 1000),
                    Percent = Clamp(SimpleJson.Num(raw, "percent") ?? 0, 0, 100), CreatedAt = SimpleJson.Str(raw, "createdAt", ""),
                    FromLat = fromLat ?? 0, FromLon = fromLon ?? 0, FromLabel = (from == null ? null : SimpleJson.Str(from, "label", "")) ?? "" };
                if (Accept(raw, position, "t", "sigmaNm", "label", "course", "speedKn", "hours", "percent", "createdAt", "from")) chart.DrPositions.Add(position);
            }
            // Read after the positions; a missing value keeps the default of 10.
            chart.DrPercent = Clamp(SimpleJson.Num(json, "drPercent") ?? chart.DrPercent, 0, 100);

            // Track and fixes come after all other items, so an id already used by them is
            // refused.
            chart.ReadVoyage(json, ids);
            // Puts anchored searches onto their anchors and drops anchors that were not loaded.
            chart.FollowAnchors();
            return chart;
        }

        public Dictionary<string, object> ToJson()
        {
            // Layers are copied into a dictionary of plain objects for the JSON writer.
            var layers = new Dictionary<string, object>();
            foreach (var pair in Layers) layers[pair.Key] = pair.Value;

            var chart = new Dictionary<string, object>(Extra);    // unmodelled keys survive
            chart["view"] = new Dictionary<string, object> { ["lat"] = ViewLat, ["lon"] = ViewLon, ["zoom"] = Zoom };
            chart["layout"] = new Dictionary<string, object> { ["leftOpen"] = LeftOpen, ["rightOpen"] = RightOpen };
            chart["layers"] = layers;

            chart["features"] = Features.ConvertAll<object>(delegate(ChartFeature item)
            {
                var node = Json(item);
                // Missing text fields are written as empty strings; showName and icon fields are
                // written only when they differ from the defaults.
                node["name"] = item.Name ?? ""; node["notes"] = item.Notes ?? "";
                node["day"] = item.Day ?? ""; node["time"] = item.Time ?? ""; node["rangeNm"] = item.RangeNm;
                node["showIsland"] = item.ShowIsland;
                if (item.IslandId != null) node["islandId"] = item.IslandId;
                if (!item.ShowName) node["showName"] = false;
                if (item.BoatIds.Length > 0) node["boatIds"] = new List<object>(item.BoatIds);
                if (item.Icon != null) node["icon"] = item.Icon;
                if (item.Size != null) node["size"] = item.Size;
                return node;
            });
            // The single measure is written as a list of one, or an empty list when there is none,
            // matching what FromJson reads.
            chart["measures"] = Measure == null ? new List<object>() : new List<object> { new Dictionary<string, object>
            {
                ["id"] = Measure.Id, ["lat"] = Measure.Lat, ["lon"] = Measure.Lon,
                ["end"] = new Dictionary<string, object> { ["lat"] = Measure.EndLat, ["lon"] = Measure.EndLon }, ["locked"] = Measure.Locked } };
            chart["segments"] = Lines.ConvertAll<object>(delegate(ChartLine l)
            {
                var node = Json(l);
                node["end"] = new Dictionary<string, object> { ["lat"] = l.EndLat, ["lon"] = l.EndLon };
                node["color"] = l.Color;
                return node;
            });
            chart["measureSpeedKn"] = MeasureSpeedKn;

            chart["speedKn"] = SpeedKn;
            // Current and saved route points share RoutePointJson.
            chart["route"] = Route.ConvertAll<object>(delegate(ChartRoutePoint p) { return RoutePointJson(p); });
            chart["savedRoutes"] = SavedRoutes.ConvertAll<object>(delegate(ChartSavedRoute r)
            {
                // A saved route's own extra keys go in first, then its fields over them.
                var node = r.Extra != null ? new Dictionary<string, object>(r.Extra) : new Dictionary<string, object>();
                node["id"] = r.Id; node["name"] = r.Name; node["createdAt"] = r.CreatedAt; node["hidden"] = r.Hidden;
                node["points"] = r.Points.ConvertAll<object>(delegate(ChartRoutePoint p) { return RoutePointJson(p); });
                return node;
            });
            chart["winds"] = Winds.ConvertAll<object>(delegate(ChartWind item)
            {
                var node = Json(item);
                node["bearing"] = item.Bearing;
                node["label"] = item.Label; node["day"] = item.Day; node["time"] = item.Time;
                return node;
            });
            chart["searches"] = Searches.ConvertAll<object>(delegate(ChartSearch item)
            {
                var node = Json(item);
                node["bearing"] = item.Bearing; node["label"] = item.Label;
                node["distanceNm"] = item.DistanceNm; node["spreadDeg"] = item.SpreadDeg; node["tolerancePct"] = item.TolerancePct;
                if (item.IslandId != null) node["islandId"] = item.IslandId;
                if (!item.ShowIsland) node["showIsland"] = false;
                if (item.BoatIds.Length > 0) node["boatIds"] = new List<object>(item.BoatIds);
                if (item.AnchorId != null) node["anchor"] = new Dictionary<string, object> { ["kind"] = item.AnchorKind, ["id"] = item.AnchorId };
                return node;
            });
            WriteArt(chart);
            // Json leaves out the "t" key so it can be written explicitly below.
            chart["notes"] = Notes.ConvertAll<object>(delegate(ChartNote item)
            {
                var node = Json(item, "t");
                node["name"] = item.Name; node["text"] = item.Text; node["day"] = item.Day; node["time"] = item.Time;
                object captured;
                // "t" always appears: the captured value from Extra, or null.
                node["t"] = item.Extra != null && item.Extra.TryGetValue("t", out captured) ? captured : null;
                if (item.Size != null) node["size"] = item.Size;
                if (item.Color != null) node["color"] = item.Color;
                return node;
            });
            chart["drPositions"] = DrPositions.ConvertAll<object>(delegate(ChartDr item)
            {
                var node = Json(item);
                // A missing t is written as null; the start is nested under "from".
                node["t"] = item.T.HasValue ? item.T.Value : null;
                node["sigmaNm"] = item.SigmaNm; node["label"] = item.Label; node["course"] = item.Course;
                node["speedKn"] = item.SpeedKn; node["hours"] = item.Hours; node["percent"] = item.Percent; node["createdAt"] = item.CreatedAt;
                node["from"] = new Dictionary<string, object> { ["lat"] = item.FromLat, ["lon"] = item.FromLon, ["label"] = item.FromLabel };
                return node;
            });
            chart["drPercent"] = DrPercent;
            WriteVoyage(chart);
            return chart;
        }

        // ------------------------------------------------------------------ voyage

        public ChartTrackPoint AddManualTrackPoint(double lon, double lat)
        {
            // Track points added by hand are unlocked, with source "manual" and event "mark".
            Record();
            var point = new ChartTrackPoint { Id = NewId("track"), Lat = Clamp(lat, -90, 90), Lon = Clamp(lon, -180, 180),
                Source = "manual", Event = "mark", Locked = false };
            Track.Add(point);
            // Turns on the track layers, including the manual one that TrackPointVisible requires
            // for manual points.
            Layers["track"] = true;
            Layers["trackVoyageRecorder"] = true;
            Layers["trackVoyageManualLocations"] = true;
            Select(point.Id, false);
            return point;
        }

        public void ClearTrack()
        {
            // Nothing to clear records no undo step; both the track and the fixes go together.
            if (Track.Count == 0 && NavigatorFixes.Count == 0) return;
            Record();
            Track = new List<ChartTrackPoint>();
            NavigatorFixes = new List<ChartNavigatorFix>();
            Selection.RemoveAll(id => !Exists(id));
        }

        public ChartComparison AddComparison(Dictionary<string, object> json, string fallbackName)
        {
            // Both limits are checked before anything is added, so a failing call leaves the
            // comparisons unchanged.
            if (Comparisons.Count >= ChartComparison.MaxComparisons)
                throw new InvalidOperationException("A chart compares up to " + ChartComparison.MaxComparisons.ToString() + " routes.");
            // The current count is passed as the new comparison's index.
            var comparison = ChartVoyage.ParseVoyageFile(json, fallbackName, Comparisons.Count);
            int total = comparison.Points.Count;
            foreach (var other in Comparisons) total += other.Points.Count;
            // The total counts the new voyage's points plus all existing comparisons', capped at
            // 200000.
            if (total > ChartComparison.MaxComparedPoints)
                throw new InvalidOperationException("Too many comparison positions on one chart.");
            Comparisons.Add(comparison);
            return comparison;
        }

        public bool RemoveComparison(string id)
        {
            // True when at least one comparison with that id was removed.
            return Comparisons.RemoveAll(c => c.Id == id) > 0;
        }

        public ChartComparison FindComparison(string id)
        {
            return Comparisons.Find(c => c.Id == id);
        }

        /// <summary>The recorded voyage with times, from the last new game on.</summary>
        public List<ChartTrackPoint> ExportableTrackPoints()
        {
            // Only voyage points with a time are kept, and only from the last point marked as a
            // new game.
            var points = Track.FindAll(p => p.Source == "voyage" && p.HasTime);
            int start = -1;
            for (int i = points.Count - 1; i >= 0; i--)
            {
                if (points[i].NewGame) { start = i; break; }
            }
            // With no new-game point, or only the first one marked, every point is returned.
            if (start <= 0) return points;
            return points.GetRange(start, points.Count - start);
        }

        public bool OwnVoyageStart(out List<ChartTrackPoint> points, out double startT)
        {
            // False when there is no exportable point; startT is then 0.
            points = ExportableTrackPoints();
            startT = 0;
            if (points.Count == 0) return false;
            // A chosen start is used only when it is among the exportable points.
            var chosen = !string.IsNullOrEmpty(CompareStartId) ? points.Find(p => p.Id == CompareStartId) : null;
            if (chosen != null)
            {
                startT = chosen.T.Value;
                return true;
            }
            // Otherwise the start is the first point of the last segment from
            // ChartVoyage.TrackSegments.
            var segments = ChartVoyage.TrackSegments(points);
            startT = segments[segments.Count - 1][0].T.Value;
            return true;
        }

        public double LongestComparisonElapsed()
        {
            // The longest of the own voyage's span, last point's T minus the start, and the
            // DurationHours of each shown comparison; 0 when there is none.
            double longest = 0;
            List<ChartTrackPoint> points;
            double startT;
            if (OwnVoyageStart(out points, out startT))
                longest = Math.Max(longest, points[points.Count - 1].T.Value - startT);
            foreach (var comparison in Comparisons)
                if (comparison.Shown) longest = Math.Max(longest, comparison.DurationHours);
            return longest;
        }

        public bool TrackPointVisible(ChartTrackPoint p)
        {
            // Nothing shows without the "track" layer.
            if (!Layer("track")) return false;
            if (p.Source == "voyage")
            {
                if (!Layer("trackVoyageRecorder")) return false;
                return p.IsManual ? Layer("trackVoyageManualLocations") : Layer("trackVoyageAutomaticLocations");
            }
            // Manual points need the manual layer; points of any other source need only "track".
            return p.Source != "manual" || Layer("trackVoyageManualLocations");
        }

        private void WriteVoyage(Dictionary<string, object> json)
        {
            // Optional fields are written only when present; "day" and "time" always appear, empty
            // when missing.
            json["track"] = Track.ConvertAll<object>(delegate(ChartTrackPoint p)
            {
                var node = Json(p);
                node["day"] = p.Day ?? "";
                node["time"] = p.Time ?? "";
                if (p.T.HasValue) node["t"] = p.T.Value;
                if (p.Utc.HasValue) node["utc"] = p.Utc.Value;
                if (p.WindDeg.HasValue) node["windDeg"] = p.WindDeg.Value;
                if (!string.IsNullOrEmpty(p.Wind)) node["wind"] = p.Wind;
                if (p.WindKnots.HasValue) node["windKnots"] = p.WindKnots.Value;
                if (p.WindSpeed.HasValue) node["windSpeed"] = p.WindSpeed.Value;
                if (!string.IsNullOrEmpty(p.Boat)) node["boat"] = p.Boat;
                if (p.Course.HasValue) node["course"] = p.Course.Value;
                if (p.Knots.HasValue) node["knots"] = p.Knots.Value;
                if (p.Hull.HasValue) node["hull"] = p.Hull.Value;
                if (!string.IsNullOrEmpty(p.Event)) node["event"] = p.Event;
                if (!string.IsNullOrEmpty(p.Source)) node["source"] = p.Source;
                if (!string.IsNullOrEmpty(p.MarkId)) node["markId"] = p.MarkId;
                if (p.NewSession) node["newSession"] = true;
                if (p.NewGame) node["newGame"] = true;
                if (p.JoinPrevious) node["joinPrevious"] = true;
                return node;
            });
            json["navigatorFixes"] = NavigatorFixes.ConvertAll<object>(delegate(ChartNavigatorFix f)
            {
                // A fix's extra keys go in first; missing source and tool are written as
                // "virtualcrew" and "quadrant".
                var node = f.Extra != null ? new Dictionary<string, object>(f.Extra) : new Dictionary<string, object>();
                node["id"] = f.Id;
                if (f.T.HasValue) node["t"] = f.T.Value;
                if (f.Utc.HasValue) node["utc"] = f.Utc.Value;
                node["day"] = f.Day ?? "";
                node["time"] = f.Time ?? "";
                node["source"] = f.Source ?? "virtualcrew";
                node["tool"] = f.Tool ?? "quadrant";
                if (f.HasLat) node["lat"] = f.FixLat.Value;
                if (f.HasLon) node["lon"] = f.FixLon.Value;
                node["error"] = f.Error;
                if (!string.IsNullOrEmpty(f.Navigator)) node["navigator"] = f.Navigator;
                if (!string.IsNullOrEmpty(f.Sky)) node["sky"] = f.Sky;
                if (!f.ShowLabel) node["showLabel"] = false;
                if (f.Hidden) node["hidden"] = true;
                if (!string.IsNullOrEmpty(f.Boat)) node["boat"] = f.Boat;
                if (f.Course.HasValue) node["course"] = f.Course.Value;
                if (f.Knots.HasValue) node["knots"] = f.Knots.Value;
                if (f.WindFrom.HasValue) node["windFrom"] = f.WindFrom.Value;
                if (f.WindKnots.HasValue) node["windKnots"] = f.WindKnots.Value;
                if (f.WindSpeed.HasValue) node["windSpeed"] = f.WindSpeed.Value;
                return node;
            });
            json["visits"] = Visits.ConvertAll<object>(delegate(ChartVisit v)
            {
                var node = new Dictionary<string, object> { ["kind"] = v.Kind, ["port"] = v.Port, ["island"] = v.Island, ["t"] = v.T };
                if (v.Utc.HasValue) node["utc"] = v.Utc.Value;
                return node;
            });
            json["comparisons"] = Comparisons.ConvertAll<object>(delegate(ChartComparison c)
            {
                var node = new Dictionary<string, object>();
                node["id"] = c.Id;
                node["name"] = c.Name;
                node["note"] = c.Note;
                node["color"] = c.Color;
                node["shown"] = c.Shown;
                node["start"] = c.Start;
                node["game"] = c.Game ?? "";
                if (c.World != null) node["world"] = c.World;
                node["details"] = new Dictionary<string, object> { ["wind"] = c.DetailWind, ["ports"] = c.DetailPorts, ["notes"] = c.DetailNotes };
                node["points"] = c.Points.ConvertAll<object>(delegate(ChartTrackPoint p)
                {
                    var point = new Dictionary<string, object> { ["t"] = p.T ?? 0, ["lat"] = p.Lat, ["lon"] = p.Lon };
                    if (p.Utc.HasValue) point["utc"] = p.Utc.Value;
                    if (p.Knots.HasValue) point["knots"] = p.Knots.Value;
                    if (p.Course.HasValue) point["course"] = p.Course.Value;
                    // The stored WindDeg is turned by 180 degrees and written as windFrom, e.g. 90
                    // becomes 270.
                    if (p.WindDeg.HasValue) point["windFrom"] = ChartVoyage.NormalizeDeg(p.WindDeg.Value + 180);
                    if (p.WindKnots.HasValue) point["windKnots"] = p.WindKnots.Value;
                    if (p.WindSpeed.HasValue) point["windSpeed"] = p.WindSpeed.Value;
                    if (!string.IsNullOrEmpty(p.Boat)) point["boat"] = p.Boat;
                    if (p.Hull.HasValue) point["hull"] = p.Hull.Value;
                    if (!string.IsNullOrEmpty(p.Event)) point["event"] = p.Event;
                    if (p.NewSession) point["newSession"] = true;
                    return point;
                });
                if (c.Visits.Count > 0)
                    node["visits"] = c.Visits.ConvertAll<object>(delegate(ChartVisit v)
                    {
                        return new Dictionary<string, object> { ["kind"] = v.Kind, ["port"] = v.Port, ["island"] = v.Island, ["t"] = v.T };
                    });
                if (c.Notes.Count > 0)
                    node["notes"] = c.Notes.ConvertAll<object>(delegate(ChartNote n)
                    {
                        var note = new Dictionary<string, object> { ["lat"] = n.Lat, ["lon"] = n.Lon, ["text"] = n.Text };
                        object t;
                        if (n.Extra != null && n.Extra.TryGetValue("t", out t)) note["t"] = t;
                        return note;
                    });
                return node;
            });
            // Both dismissed lists are written as plain arrays of strings.
            json["dismissedNotes"] = DismissedNotes.ConvertAll<object>(s => s);
            json["dismissedFixes"] = DismissedFixes.ConvertAll<object>(s => s);
            // Recording, CompareStartId and FollowLive are written only when set.
            if (Recording != null) json["recording"] = Recording;
            if (!string.IsNullOrEmpty(CompareStartId)) json["compareStartId"] = CompareStartId;
            if (FollowLive) json["followLive"] = true;
        }

        private void ReadVoyage(Dictionary<string, object> json, HashSet<string> ids)
        {
            // FollowLive defaults to off; Recording is the raw "recording" object.
            FollowLive = SimpleJson.Bool(json, "followLive") ?? false;
            CompareStartId = SimpleJson.Str(json, "compareStartId", null);
            Recording = SimpleJson.Obj(json, "recording");
            // Recorder keys are read only when the recording has a "keys" object; blank values are
            // ignored.
            var keys = Recording == null ? null : SimpleJson.Obj(Recording, "keys");
            if (keys != null)
            {
                var recorderKeys = new Dictionary<string, string>();
                foreach (var name in new string[] { "record", "location", "marker" })
                {
                    var key = SimpleJson.Str(keys, name, null);
                    if (key != null && key.Trim().Length > 0) recorderKeys[name] = key.Trim();
                }
                if (recorderKeys.Count > 0) RecorderKeys = recorderKeys;
            }

            // Dismissed entries keep only non-empty strings, once each.
            foreach (var value in SimpleJson.Arr(json, "dismissedNotes") ?? new List<object>())
            {
                var key = value as string;
                if (key != null && key.Length > 0 && !DismissedNotes.Contains(key)) DismissedNotes.Add(key);
            }
            foreach (var value in SimpleJson.Arr(json, "dismissedFixes") ?? new List<object>())
            {
                var key = value as string;
                if (key != null && key.Length > 0 && !DismissedFixes.Contains(key)) DismissedFixes.Add(key);
            }

            foreach (var value in SimpleJson.Arr(json, "track") ?? new List<object>())
            {
                var node = value as Dictionary<string, object>;
                if (node == null) continue;
                var lat = SimpleJson.Num(node, "lat");
                var lon = SimpleJson.Num(node, "lon");
                var id = SimpleJson.Str(node, "id", null);
                // Track points need a latitude, longitude and id not used by any earlier item.
                if (!lat.HasValue || !lon.HasValue || string.IsNullOrEmpty(id) || !ids.Add(id)) continue;
                // Loaded track points are unlocked unless the file says otherwise (Json writes only
                // a true "locked"), their longitude allows ±360, and unknown keys go to Extra.
                var point = new ChartTrackPoint
                {
                    Id = id,
                    Lat = Clamp(lat.Value, -90, 90),
                    Lon = Clamp(lon.Value, -360, 360),
                    Locked = SimpleJson.Bool(node, "locked") ?? false,
                    Day = Text(node, "day", 30),
                    Time = Text(node, "time", 30),
                    T = SimpleJson.Num(node, "t"),
                    Utc = SimpleJson.Num(node, "utc"),
                    WindDeg = SimpleJson.Num(node, "windDeg"),
                    Wind = Text(node, "wind", 20),
                    WindKnots = SimpleJson.Num(node, "windKnots"),
                    WindSpeed = SimpleJson.Num(node, "windSpeed"),
                    Boat = Text(node, "boat", 60),
                    Course = SimpleJson.Num(node, "course"),
                    Knots = SimpleJson.Num(node, "knots"),
                    Hull = SimpleJson.Num(node, "hull"),
                    Event = Text(node, "event", 30),
                    Source = Text(node, "source", 30),
                    MarkId = Text(node, "markId", 40),
                    NewSession = SimpleJson.Bool(node, "newSession") ?? false,
                    NewGame = SimpleJson.Bool(node, "newGame") ?? false,
                    JoinPrevious = SimpleJson.Bool(node, "joinPrevious") ?? false,
                    Extra = Rest(node, "id", "lat", "lon", "locked", "day", "time", "t", "utc", "windDeg", "wind", "windKnots", "windSpeed", "boat",
                        "course", "knots", "hull", "event", "source", "markId", "newSession", "newGame", "joinPrevious")
                };
                // A point without a source counts as part of the recorded voyage.
                if (string.IsNullOrEmpty(point.Source)) point.Source = "voyage";
                Track.Add(point);
            }

            foreach (var value in SimpleJson.Arr(json, "navigatorFixes") ?? new List<object>())
            {
                var node = value as Dictionary<string, object>;
                if (node == null) continue;
                var id = SimpleJson.Str(node, "id", null);
                var lat = SimpleJson.Num(node, "lat");
                var lon = SimpleJson.Num(node, "lon");
                // A fix needs an id and at least one coordinate; the missing one stays null in
                // FixLat or FixLon and NaN in Lat or Lon.
                if (string.IsNullOrEmpty(id) || !(lat.HasValue || lon.HasValue) || !ids.Add(id)) continue;
                // Fixes are always locked on load; DeleteSelected still lets them be removed.
                NavigatorFixes.Add(new ChartNavigatorFix
                {
                    Id = id,
                    FixLat = lat,
                    FixLon = lon,
                    Lat = lat ?? double.NaN,
                    Lon = lon ?? double.NaN,
                    T = SimpleJson.Num(node, "t"),
                    Utc = SimpleJson.Num(node, "utc"),
                    Day = Text(node, "day", 30),
                    Time = Text(node, "time", 30),
                    Source = Text(node, "source", 40),
                    Tool = Text(node, "tool", 40),
                    Navigator = Text(node, "navigator", 60),
                    Sky = Text(node, "sky", 40),
                    Error = Math.Max(0, SimpleJson.Num(node, "error") ?? 0),
                    ShowLabel = SimpleJson.Bool(node, "showLabel") ?? true,
                    Hidden = SimpleJson.Bool(node, "hidden") ?? false,
                    Locked = true,
                    Boat = Text(node, "boat", 60),
                    Course = SimpleJson.Num(node, "course"),
                    Knots = SimpleJson.Num(node, "knots"),
                    WindFrom = SimpleJson.Num(node, "windFrom"),
                    WindKnots = SimpleJson.Num(node, "windKnots"),
                    WindSpeed = SimpleJson.Num(node, "windSpeed"),
                    Extra = Rest(node, "id", "lat", "lon", "t", "utc", "day", "time", "source", "tool", "navigator", "sky", "error", "showLabel",
                        "hidden", "boat", "course", "knots", "windFrom", "windKnots", "windSpeed")
                });
            }

            foreach (var value in SimpleJson.Arr(json, "visits") ?? new List<object>())
            {
                var node = value as Dictionary<string, object>;
                if (node == null) continue;
                var t = SimpleJson.Num(node, "t");
                var port = Text(node, "port", 100);
                if (!t.HasValue || port.Length == 0) continue;
                // A visit needs a time and a port; any kind other than "depart" becomes "arrive",
                // and a missing island becomes -1.
                Visits.Add(new ChartVisit { Kind = SimpleJson.Str(node, "kind", null) == "depart" ? "depart" : "arrive", Port = port,
                    Island = SimpleJson.Int(node, "island") ?? -1, T = t.Value, Utc = SimpleJson.Num(node, "utc") });
            }

            // The index is passed to each parse and advances even when that parse throws.
            int index = 0;
            foreach (var value in SimpleJson.Arr(json, "comparisons") ?? new List<object>())
            {
                var node = value as Dictionary<string, object>;
                // Beyond 12 comparisons the rest are skipped.
                if (node == null || Comparisons.Count >= ChartComparison.MaxComparisons) continue;
                // Each stored comparison is wrapped with format and version keys so
                // ParseVoyageFile reads it like a voyage file.
                var file = new Dictionary<string, object>(node) { ["format"] = "sailwind-voyage", ["version"] = 1 };
                try
                {
                    // A missing name falls back to "Voyage".
                    Comparisons.Add(ChartVoyage.ParseVoyageFile(file, SimpleJson.Str(node, "name", "Voyage"), index++));
                }
                catch
                {
                    // An unreadable comparison is left out.
                }
            }
        }
    }
}
