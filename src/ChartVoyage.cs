/*
 * Parses the recorder's line-by-line JSON log and exported voyage files, then merges what was read
 * into a ChartData. ReadVoyageRecorder fills a VoyageReadResult and updates a VoyageCarry, so
 * later reads of the same growing file keep the session, game and world kind already reached.
 * ApplyToChart then adds only what is new to the live chart and, through ApplyToHistory, to its
 * history, skipping duplicates and dismissed notes and fixes. TrackSegments, SailedStats and
 * PositionAtElapsed all share IsBreak, so a leg that counts as a break is neither drawn, measured
 * nor interpolated. ParseVoyageFile builds a ChartComparison from an export, and FixFocus places
 * navigator fixes that lack a coordinate.
 */
namespace ChartroomAtSea
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    // ============================================================================
    // File intake and chronology: voyage-recorder files, voyage exports and the
    // comparison model built from them.
    // ============================================================================
    internal static class ChartVoyage
    {
        public const double FixRoundingDeg = 0.125;
        public const double FixLineHalfDeg = 1.0;
        /// <summary>
        /// The window, in hours before a fix's own time, in which FixFocus looks for a position to
        /// supply the fix's missing coordinate.
        /// </summary>
        public const double FixAnchorHours = 12.0;

        // ----- Time and coordinate rules -------------------------------------
        const double MaxPlausibleKn = 1000.0; // faster than this is a jump, not a sail
        /// <summary>
        /// Besides being the largest timed gap a leg may span, this is the day length used to build
        /// a record's time: t = day * 24 + hour.
        /// </summary>
        const double MaxGapHours = 24.0;      // one in-game day
        const double NearNm = 2.0;            // legs this short never count as a jump
        const double UntimedJumpNm = 60.0;    // records without a clock are connected only when one position could follow
        /// <summary>
        /// A recorded search or area whose centre lies within this many nautical miles of an
        /// existing one with the same destination name counts as already charted.
        /// </summary>
        const double SameOriginNm = 1.0;
        /// <summary>
        /// A planar tolerance in degrees, used by NearRoot; at 140 nm a degree it is about 0.14 nm.
        /// </summary>
        const double SameIslandDeg = 0.001;
        const int MaxNoteLength = 20000;      // per-note cap

        /// <summary>
        /// The first % keeps the sign of its operand, so adding 360 and taking % again folds
        /// negatives into [0, 360): -90 gives 270 and 725 gives 5.
        /// </summary>
        public static double NormalizeDeg(double deg)
        {
            return ((deg % 360.0) + 360.0) % 360.0;
        }

        /// <summary>
        /// Gives the short way round, in [-180, 180): going from longitude 175 to -175 is a raw
        /// -350, which becomes 10, so a track crossing the antimeridian is not drawn the long way.
        /// </summary>
        public static double WrappedLonDelta(double delta)
        {
            return ((delta + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        }

        // "HH:MM" of an hour of the day, rounded to the minute.
        public static string ClockText(double hours)
        {
            // Rounds to whole minutes first, so 6.5 gives 390 minutes and "06:30"; the hour is
            // wrapped into 0..23, so 23.999 rounds to 1440 minutes and shows "00:00".
            int minutes = (int)Math.Round(hours * 60.0);
            int h = (minutes / 60 % 24 + 24) % 24;
            int m = (minutes % 60 + 60) % 60;
            return h.ToString("00", CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture);
        }

        // Sixteen-point compass name of a direction: deg/22.5, rounded, sixteen points of 22.5 degrees each.
        static readonly string[] Compass16 =
        {
            "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
            "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW",
        };

        /// <summary>
        /// The index is the rounded 22.5-degree step, and step 16 folds back to 0: 350 degrees
        /// (15.56, rounded 16) names N, 100 degrees (4.44, rounded 4) names E.
        /// </summary>
        public static string CompassPoint(double deg)
        {
            return Compass16[(int)Math.Round(NormalizeDeg(deg) / 22.5) % 16];
        }

        /// <summary>
        /// True only for a present value that is neither NaN nor infinite, so a missing JSON field
        /// and a bad number are refused alike.
        /// </summary>
        static bool Finite(double? v)
        {
            return v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value);
        }

        /// <summary>
        /// Strict chart coordinates: both finite, latitude within ±90 and longitude within ±180.
        /// </summary>
        static bool ValidCoord(double? lat, double? lon)
        {
            return Finite(lat) && Finite(lon) && lat.Value >= -90 && lat.Value <= 90 && lon.Value >= -180 && lon.Value <= 180;
        }

        // Recorded longitudes may run past +-180 (up to +-360), so only those beyond that are refused.
        static bool RecordedCoord(double? lat, double? lon)
        {
            return Finite(lat) && Finite(lon) && lat.Value >= -90 && lat.Value <= 90 && lon.Value >= -360 && lon.Value <= 360;
        }

        /// <summary>
        /// Trims, then cuts to max characters; null or empty gives the empty string, so the callers
        /// test Length rather than null.
        /// </summary>
        static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        // Names meaning the same thing: case, spacing and punctuation apart.
        public static string SameNameKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            }
            return builder.ToString();
        }

        /// <summary>
        /// An empty key never matches, so two missing names, or two with no letters or digits, are
        /// not the same.
        /// </summary>
        public static bool SameName(string a, string b)
        {
            string left = SameNameKey(a);
            string right = SameNameKey(b);
            return left.Length > 0 && left == right;
        }

        /// <summary>
        /// Collects the record, location and marker bindings from a keys object, each trimmed and
        /// cut to 40 characters. It answers null when the object is missing or none of the three is
        /// set, so callers keep any bindings they already hold.
        /// </summary>
        static Dictionary<string, string> ReadKeys(Dictionary<string, object> obj)
        {
            if (obj == null) return null;
            var keys = new Dictionary<string, string>();
            foreach (var part in new[] { "record", "location", "marker" })
            {
                string combo = Clean(SimpleJson.Str(obj, part, null), 40);
                if (combo.Length > 0) keys[part] = combo;
            }
            return keys.Count > 0 ? keys : null;
        }

        // ----- Voyage recorder: parsing --------------------------------------
        // The recorder's append-only lines, one JSON object each: a session header, a climate refresh, key
        // bindings, an undo, a landfall, a fix, a port call or departure, a note, a mission or a position.
        // Lines that are not JSON and records without valid coordinates are skipped. `carry` continues the
        // session state across reads of the same file. A session for a different game marks the next point
        // as a new game; with stopAtNewGame the read ends there, and with latestGame everything read so far
        // is dropped.
        public static VoyageReadResult ReadVoyageRecorder(string text, VoyageCarry carry = null,
            bool latestGame = false, bool stopAtNewGame = false)
        {
            // Without a carry the read starts fresh. The locals below take the carried values and
            // are written back at the end, so a later read of the same file continues the same
            // session.
            carry = carry ?? new VoyageCarry();
            var result = new VoyageReadResult();
            bool newSession = carry.NewSession;
            string game = carry.Game;
            bool vanilla = carry.Vanilla;
            // Set by a header for a different game and consumed by the next position, just like
            // newSession.
            bool newGame = carry.NewGame;
            if (!string.IsNullOrEmpty(text))
            {
                foreach (string raw in text.Split('\n'))
                {
                    string line = raw.Trim();
                    // Only lines starting with an opening brace are parsed; a parse exception or a
                    // null object skips the line, so a half-written last line does no harm.
                    if (!line.StartsWith("{", StringComparison.Ordinal)) continue;
                    Dictionary<string, object> obj;
                    try { obj = SimpleJson.ParseObject(line); } catch { continue; }
                    if (obj == null) continue;
                    string type = SimpleJson.Str(obj, "type", "");
                    if (type == "session")
                    {
                        newSession = true;
                        string g = SimpleJson.Str(obj, "game", "") ?? "";
                        // A differing name starts a new game only when a game name is already held
                        // (game not null); otherwise the header just records its name.
                        if (game != null && g != game)
                        {
                            if (stopAtNewGame) { result.StoppedAtNewGame = true; break; }
                            newGame = true;
                            if (latestGame)
                            {
                                // With latestGame every record gathered earlier in this read is
                                // cleared, so the result keeps only what follows this header.
                                result.Points.Clear();
                                result.Ports.Clear();
                                result.Landfalls.Clear();
                                result.Missions.Clear();
                                result.Notes.Clear();
                                result.Visits.Clear();
                                result.Fixes.Clear();
                            }
                        }
                        game = g;
                        // The stored session keeps only these known header fields, each copied
                        // only when present.
                        var session = new Dictionary<string, object> { ["game"] = g };
                        var world = SimpleJson.Obj(obj, "world");
                        if (world != null) session["world"] = world;
                        var plugins = SimpleJson.Arr(obj, "plugins");
                        if (plugins != null) session["plugins"] = plugins;
                        var climate = SimpleJson.Obj(obj, "climate");
                        if (climate != null) session["climate"] = climate;
                        var terra = SimpleJson.Obj(obj, "terraIncognita");
                        if (terra != null) session["terraIncognita"] = terra;
                        var offsets = SimpleJson.Arr(obj, "islandOffsets");
                        if (offsets != null) session["islandOffsets"] = offsets;
                        var keys = SimpleJson.Obj(obj, "keys");
                        if (keys != null) session["keys"] = keys;
                        result.Session = session;
                        // vanilla follows the latest header. It is true only when the header's
                        // world object has kind "vanilla", so a header without a world makes it
                        // false, and ports and landfalls read afterwards carry this value.
                        vanilla = world != null && SimpleJson.Str(world, "kind", null) == "vanilla";
                        result.Climate = null; // the header's climate supersedes any earlier refresh
                        var sessionKeys = ReadKeys(SimpleJson.Obj(obj, "keys"));
                        if (sessionKeys != null) result.Keys = sessionKeys;
                        continue;
                    }
                    if (type == "climate")
                    {
                        var climate = SimpleJson.Obj(obj, "climate");
                        if (climate == null) continue;
                        // A refresh after a header in this read updates that session. Before any
                        // header it is held apart in Climate, which ApplyToChart writes into the
                        // chart's existing recording.
                        if (result.Session != null) result.Session["climate"] = climate;
                        else result.Climate = climate;
                        continue;
                    }
                    if (type == "keys")
                    {
                        var keys = ReadKeys(SimpleJson.Obj(obj, "keys"));
                        if (keys != null) result.Keys = keys;
                        continue;
                    }
                    if (type == "undo")
                    {
                        // An un-placed mark: drop it if this read already holds it, else remember its id so
                        // the merge removes a copy adopted earlier.
                        string id = Clean(SimpleJson.Str(obj, "id", null), 40);
                        if (id.Length > 0)
                        {
                            // FindIndex takes the first point with this mark id, so one undo
                            // removes one copy.
                            int index = result.Points.FindIndex(p => p.MarkId == id);
                            if (index >= 0) result.Points.RemoveAt(index);
                            else result.Undone.Add(id);
                        }
                        continue;
                    }
                    int? day = SimpleJson.Int(obj, "day");
                    // A negative or missing day leaves dayText empty, which also leaves t and time
                    // unset below.
                    string dayText = day.HasValue && day.Value >= 0 ? day.Value.ToString(CultureInfo.InvariantCulture) : "";
                    double? hour = SimpleJson.Num(obj, "hour");
                    // t counts hours from day 0: day 3 at hour 6.5 gives 3 * 24 + 6.5 = 78.5. Both
                    // a usable day and a finite hour are needed, else the record is untimed.
                    double? t = dayText.Length > 0 && Finite(hour) ? day.Value * MaxGapHours + hour.Value : null;
                    string time = t != null ? ClockText(hour.Value) : "";
                    double? utc = SimpleJson.Num(obj, "utc");
                    // A utc that is not finite or not positive is treated as absent.
                    if (utc != null && (!Finite(utc) || utc.Value <= 0)) utc = null;
                    if (type == "landfall")
                    {
                        double? lat = SimpleJson.Num(obj, "lat");
                        double? lon = SimpleJson.Num(obj, "lon");
                        double? islandLat = SimpleJson.Num(obj, "islandLat");
                        double? islandLon = SimpleJson.Num(obj, "islandLon");
                        string source = Clean(SimpleJson.Str(obj, "source", null), 40);
                        string islandId = Clean(SimpleJson.Str(obj, "islandId", null), 120);
                        // A landfall needs a time with its hour in [0, 24), valid ship and island
                        // coordinates, a source and an island id; any gap drops the whole record.
                        if (t == null || hour.Value < 0 || hour.Value >= MaxGapHours || !ValidCoord(lat, lon)
                            || !ValidCoord(islandLat, islandLon) || source.Length == 0 || islandId.Length == 0) continue;
                        // Offsets are kept only as a finite pair, and never for terra-incognita
                        // landfalls, which ApplyToChart never places from the catalog.
                        double? offsetLat = SimpleJson.Num(obj, "offsetLat");
                        double? offsetLon = SimpleJson.Num(obj, "offsetLon");
                        result.Landfalls.Add(new VoyageLandfallEvent
                        {
                            Source = source,
                            IslandId = islandId,
                            Name = Clean(SimpleJson.Str(obj, "name", null), 100),
                            Day = dayText,
                            Time = time,
                            Lat = lat.Value,
                            Lon = lon.Value,
                            IslandLat = islandLat.Value,
                            IslandLon = islandLon.Value,
                            OffsetLat = source != "terra-incognita" && Finite(offsetLat) && Finite(offsetLon) ? offsetLat : null,
                            OffsetLon = source != "terra-incognita" && Finite(offsetLat) && Finite(offsetLon) ? offsetLon : null,
                            Prefab = Clean(SimpleJson.Str(obj, "prefab", null), 80),
                            Yaw = SimpleJson.Int(obj, "yaw"),
                            Vanilla = vanilla,
                        });
                        continue;
                    }
                    if (type == "fix")
                    {
                        // A navigator's fix: latitude, longitude or both, with an error estimate. `locked` is
                        // not read; fixes are always stored locked.
                        string tool = Clean(SimpleJson.Str(obj, "tool", null), 40);
                        double? fixLat = SimpleJson.Num(obj, "lat");
                        double? fixLon = SimpleJson.Num(obj, "lon");
                        double? error = SimpleJson.Num(obj, "error");
                        bool latValid = Finite(fixLat) && fixLat.Value >= -90 && fixLat.Value <= 90;
                        // Longitude is accepted up to ±360, as for recorded positions. A missing
                        // coordinate is stored as null in FixLat or FixLon and as NaN in Lat or
                        // Lon.
                        bool lonValid = Finite(fixLon) && fixLon.Value >= -360 && fixLon.Value <= 360;
                        // The fix must be timed, name a tool, and carry at least one valid
                        // coordinate and a finite, non-negative error.
                        if (t == null || tool.Length == 0 || (!latValid && !lonValid) || !Finite(error) || error.Value < 0) continue;
                        // Course and wind direction are folded into [0, 360); speeds are kept only
                        // when finite and non-negative, else null.
                        result.Fixes.Add(new ChartNavigatorFix
                        {
                            Id = ChartData.NewId("fix"),
                            T = t,
                            Utc = utc,
                            Day = dayText,
                            Time = time,
                            Source = Clean(SimpleJson.Str(obj, "source", "virtualcrew"), 40),
                            Tool = tool,
                            Navigator = Clean(SimpleJson.Str(obj, "navigator", null), 60),
                            FixLat = latValid ? fixLat : null,
                            FixLon = lonValid ? fixLon : null,
                            Lat = latValid ? fixLat.Value : double.NaN,
                            Lon = lonValid ? fixLon.Value : double.NaN,
                            Error = error.Value,
                            Locked = true,
                            Boat = Clean(SimpleJson.Str(obj, "boat", null), 60),
                            Course = Finite(SimpleJson.Num(obj, "course")) ? NormalizeDeg(SimpleJson.Num(obj, "course").Value) : null,
                            Knots = Finite(SimpleJson.Num(obj, "knots")) && SimpleJson.Num(obj, "knots").Value >= 0 ? SimpleJson.Num(obj, "knots") : null,
                            WindFrom = Finite(SimpleJson.Num(obj, "windFrom")) ? NormalizeDeg(SimpleJson.Num(obj, "windFrom").Value) : null,
                            WindKnots = Finite(SimpleJson.Num(obj, "windKnots")) && SimpleJson.Num(obj, "windKnots").Value >= 0 ? SimpleJson.Num(obj, "windKnots") : null,
                            WindSpeed = Finite(SimpleJson.Num(obj, "windSpeed")) && SimpleJson.Num(obj, "windSpeed").Value >= 0 ? SimpleJson.Num(obj, "windSpeed") : null,
                        });
                        continue;
                    }
                    if (type == "port" || type == "depart")
                    {
                        string port = Clean(SimpleJson.Str(obj, "port", null), 100);
                        // A port call or departure becomes a visit only when it is timed and names
                        // a port; the island number defaults to -1.
                        if (port.Length > 0 && t != null) result.Visits.Add(new ChartVisit
                        {
                            Kind = type == "port" ? "arrive" : "depart",
                            Port = port,
                            Island = SimpleJson.Int(obj, "island") ?? -1,
                            T = t.Value,
                            Utc = utc,
                        });
                        // A departure ends here. A port call falls through, past the note branch,
                        // to the port branch below, so one port line yields both a visit and a
                        // port event.
                        if (type != "port") continue;
                    }
                    if (type == "note")
                    {
                        double? lat = SimpleJson.Num(obj, "lat");
                        double? lon = SimpleJson.Num(obj, "lon");
                        string noteId = Clean(SimpleJson.Str(obj, "id", null), 40);
                        // A note needs a recorder id as well as a recorded position. The id goes
                        // into Extra["recorderId"], which ApplyToChart uses to recognise the note
                        // on later reads.
                        if (!RecordedCoord(lat, lon) || noteId.Length == 0) continue;
                        string noteText = SimpleJson.Str(obj, "text", "") ?? "";
                        // Texts longer than MaxNoteLength are cut, not refused.
                        if (noteText.Length > MaxNoteLength) noteText = noteText.Substring(0, MaxNoteLength);
                        var extra = new Dictionary<string, object> { ["recorderId"] = noteId };
                        // The time is kept in Extra only for timed notes; for untimed ones Day and
                        // Time stay empty as well.
                        if (t != null) extra["t"] = t.Value;
                        result.Notes.Add(new ChartNote
                        {
                            Id = ChartData.NewId("note"), Lat = lat.Value, Lon = lon.Value,
                            Day = dayText, Time = time, Name = "", Text = noteText, Extra = extra,
                        });
                        continue;
                    }
                    if (type == "port")
                    {
                        double? lat = SimpleJson.Num(obj, "lat");
                        double? lon = SimpleJson.Num(obj, "lon");
                        string port = Clean(SimpleJson.Str(obj, "port", null), 100);
                        // Unlike the visit, the port event needs no time, but it does need valid
                        // chart coordinates.
                        if (!ValidCoord(lat, lon) || port.Length == 0) continue;
                        double? offsetLat = SimpleJson.Num(obj, "offsetLat");
                        double? offsetLon = SimpleJson.Num(obj, "offsetLon");
                        result.Ports.Add(new VoyagePortEvent
                        {
                            Port = port, Island = SimpleJson.Int(obj, "island") ?? -1,
                            Day = dayText, Time = time, Lat = lat.Value, Lon = lon.Value,
                            OffsetLat = Finite(offsetLat) && Finite(offsetLon) ? offsetLat : null,
                            OffsetLon = Finite(offsetLat) && Finite(offsetLon) ? offsetLon : null,
                            Vanilla = vanilla,
                        });
                        continue;
                    }
                    if (type == "mission")
                    {
                        double? originLat = SimpleJson.Num(obj, "originLat");
                        double? originLon = SimpleJson.Num(obj, "originLon");
                        string destination = Clean(SimpleJson.Str(obj, "destination", null), 100);
                        // A mission needs a valid origin and a destination; the heading part and
                        // the approximate-position part below are each kept or dropped as a whole.
                        if (!ValidCoord(originLat, originLon) || destination.Length == 0) continue;
                        // Heading and Points are kept only together and only with a positive point
                        // count, which ApplyToChart divides by for the search spread.
                        double? heading = SimpleJson.Num(obj, "heading");
                        double? miles = SimpleJson.Num(obj, "miles");
                        int? points = SimpleJson.Int(obj, "points");
                        int? decimals = SimpleJson.Int(obj, "decimals");
                        // ApproxLat, ApproxLon and Decimals likewise stand or fall together;
                        // Decimals later sets the size of the area ApplyToChart draws.
                        double? approxLat = SimpleJson.Num(obj, "approxLat");
                        double? approxLon = SimpleJson.Num(obj, "approxLon");
                        result.Missions.Add(new VoyageMissionEvent
                        {
                            Origin = Clean(SimpleJson.Str(obj, "origin", null), 100), Destination = destination,
                            DestinationIsland = SimpleJson.Int(obj, "destinationIsland") ?? -1, Day = dayText,
                            Time = time, OriginLat = originLat.Value, OriginLon = originLon.Value,
                            Heading = Finite(heading) && points != null && points.Value > 0 ? NormalizeDeg(heading.Value) : null,
                            Points = Finite(heading) && points != null && points.Value > 0 ? points : null,
                            Miles = Finite(miles) && miles.Value > 0 ? miles : null,
                            ApproxLat = ValidCoord(approxLat, approxLon) && decimals != null ? approxLat : null,
                            ApproxLon = ValidCoord(approxLat, approxLon) && decimals != null ? approxLon : null,
                            Decimals = ValidCoord(approxLat, approxLon) && decimals != null ? decimals : null,
                        });
                        continue;
                    }
                    // Any other type, including unknown ones, is ignored.
                    if (type != "position") continue;
                    double? lat2 = SimpleJson.Num(obj, "lat");
                    double? lon2 = SimpleJson.Num(obj, "lon");
                    if (!RecordedCoord(lat2, lon2)) continue;
                    double? from = SimpleJson.Num(obj, "windFrom");
                    // The recorded direction the wind comes from is turned into the direction it
                    // blows toward: from 270 gives 90, named E.
                    double? windTo = Finite(from) ? NormalizeDeg(from.Value + 180.0) : null;
                    double? knots = SimpleJson.Num(obj, "knots");
                    double? courseDeg = SimpleJson.Num(obj, "course");
                    double? hull = SimpleJson.Num(obj, "hull");
                    double? windKnots = SimpleJson.Num(obj, "windKnots");
                    double? windSpeedMs = SimpleJson.Num(obj, "windSpeed");
                    var point = new ChartTrackPoint
                    {
                        Id = ChartData.NewId("track"), Locked = true,
                        Lat = lat2.Value, Lon = lon2.Value,
                        Day = dayText, Time = time, T = t, Utc = utc,
                        WindDeg = windTo, Wind = windTo != null ? CompassPoint(windTo.Value) : "",
                        WindKnots = Finite(windKnots) && windKnots.Value >= 0 ? windKnots : null,
                        WindSpeed = Finite(windSpeedMs) && windSpeedMs.Value >= 0 ? windSpeedMs : null,
                        Boat = Clean(SimpleJson.Str(obj, "boat", null), 60),
                        Course = Finite(courseDeg) ? NormalizeDeg(courseDeg.Value) : null,
                        Knots = Finite(knots) && knots.Value >= 0 ? knots : null,
                        Hull = Finite(hull) && hull.Value >= 0 && hull.Value <= 100 ? hull : null,
                        Event = Clean(SimpleJson.Str(obj, "event", null), 30),
                        MarkId = Clean(SimpleJson.Str(obj, "id", null), 40),
                        Source = "voyage", NewSession = newSession, NewGame = newGame,
                    };
                    result.Points.Add(point);
                    // Only the first position after a header carries the pending new-session and
                    // new-game flags; both are cleared once that point is added.
                    newSession = false;
                    newGame = false;
                }
            }
            // Written back so the next read of the same file continues from the session, game,
            // pending new-game flag and world kind reached here.
            carry.NewSession = newSession;
            carry.NewGame = newGame;
            carry.Game = game;
            carry.Vanilla = vanilla;
            return result;
        }

        // ----- Voyage recorder: comparison construction ----------------------
        static double TrackLegNm(ChartTrackPoint a, ChartTrackPoint b)
        {
            // Flat approximation: 140 nm a degree.
            double dLon = WrappedLonDelta(b.Lon - a.Lon);
            double dLat = b.Lat - a.Lat;
            // For example, 0.3 degrees of latitude and 0.4 of longitude make 0.5 degrees, or 70
            // nm; longitude is not scaled by latitude.
            return Math.Sqrt(dLon * dLon + dLat * dLat) * ChartData.MilesPerDegree;
        }

        // A break ends a drawn segment and counts none of its distance: a change of source, a new session,
        // an untimed jump, a wait past a day, or a move too fast to have been sailed.
        public static bool IsBreak(ChartTrackPoint previous, ChartTrackPoint point)
        {
            // A first point, or a change of source, always starts a new segment, ahead of every
            // other rule.
            if (previous == null || (point.Source ?? "") != (previous.Source ?? ""))
                return true;
            // JoinPrevious overrides every later rule, including a new session and an implausible
            // speed.
            if (point.JoinPrevious)
                return false;
            if (point.NewSession) return true;
            double legNm = TrackLegNm(previous, point);
            // If either end is untimed only distance can judge: 0.5 degrees (70 nm) exceeds
            // UntimedJumpNm and breaks, while 0.3 degrees (42 nm) joins.
            if (!previous.HasTime || !point.HasTime)
                return legNm > UntimedJumpNm;
            double dtHours = point.T.Value - previous.T.Value;
            // Time running backwards, or a gap of more than a day, breaks even for a short leg.
            if (dtHours < 0 || dtHours > MaxGapHours) return true;
            if (legNm <= NearNm) return false;
            // Beyond NearNm, a leg with no elapsed time or faster than MaxPlausibleKn breaks: 70
            // nm in 0.05 h is 1400 kn and breaks, while in 1 h it is 70 kn and joins.
            return dtHours == 0 || legNm / dtHours > MaxPlausibleKn;
        }

        public static List<List<ChartTrackPoint>> TrackSegments(IList<ChartTrackPoint> points)
        {
            var segments = new List<List<ChartTrackPoint>>();
            List<ChartTrackPoint> current = null;
            ChartTrackPoint previous = null;
            for (int i = 0; i < points.Count; i++)
            {
                ChartTrackPoint p = points[i];
                // The first point always counts as a break, so current is set before its first
                // Add; an empty list gives no segments.
                if (IsBreak(previous, p)) { current = new List<ChartTrackPoint>(); segments.Add(current); }
                current.Add(p);
                previous = p;
            }
            return segments;
        }

        /// <summary>
        /// Sums leg lengths within segments only. Untimed legs add to DistanceNm but not to the
        /// speed, which uses only timed legs and their hours, so 70 nm over 7 h gives 10 kn;
        /// AverageKn is null when no timed hours elapsed.
        /// </summary>
        public static SailedStatsResult SailedStats(IList<ChartTrackPoint> points)
        {
            double distance = 0, timedDistance = 0, movingHours = 0;
            ChartTrackPoint previous = null;
            for (int i = 0; i < points.Count; i++)
            {
                ChartTrackPoint p = points[i];
                // A leg that breaks contributes nothing; the point after it simply becomes the new
                // start.
                if (previous == null || IsBreak(previous, p)) { previous = p; continue; }
                double leg = TrackLegNm(previous, p);
                distance += leg;
                if (previous.HasTime && p.HasTime) { timedDistance += leg; movingHours += p.T.Value - previous.T.Value; }
                previous = p;
            }
            return new SailedStatsResult
            {
                DistanceNm = distance,
                MovingHours = movingHours,
                AverageKn = movingHours > 0 ? timedDistance / movingHours : null,
            };
        }

        public static bool SameTrackPosition(ChartTrackPoint a, ChartTrackPoint b)
        {
            // The same recorded point: equal coordinates and equal (or equally missing) times.
            if (Math.Abs(a.Lat - b.Lat) >= 0.0000001 || Math.Abs(a.Lon - b.Lon) >= 0.0000001)
                return false;
            if (!a.HasTime)
                return !b.HasTime;
            // Tolerances are 1e-7 degrees and 1e-6 hours, and a timed point never equals an
            // untimed one.
            return b.HasTime && Math.Abs(a.T.Value - b.T.Value) < 0.000001;
        }

        /// <summary>
        /// Answers the part of incoming not yet on the chart. The anchor is the chart's last point
        /// with the same source as the first incoming point; incoming is searched from its end, so
        /// the latest match wins. Existing [.., A] and incoming [X, A, B, C] give [B, C] with
        /// matched true.
        /// </summary>
        public static List<ChartTrackPoint> JoinRecording(List<ChartTrackPoint> existing,
            List<ChartTrackPoint> incoming, out bool matched)
        {
            matched = false;
            // Null or empty incoming gives an empty list.
            if (incoming == null || incoming.Count == 0) return new List<ChartTrackPoint>();
            string source = incoming[0].Source ?? "";
            ChartTrackPoint anchor = null;
            for (int i = existing.Count - 1; i >= 0; i--)
            {
                if ((existing[i].Source ?? "") == source) { anchor = existing[i]; break; }
            }
            if (anchor == null) return new List<ChartTrackPoint>(incoming);
            int last = -1;
            for (int i = incoming.Count - 1; i >= 0; i--)
            {
                if (SameTrackPosition(incoming[i], anchor)) { last = i; break; }
            }
            // With no anchor, or no incoming point equal to it, all of incoming comes back as a
            // new list and matched stays false.
            if (last < 0) return new List<ChartTrackPoint>(incoming);
            matched = true;
            var fresh = new List<ChartTrackPoint>(incoming.Count - last - 1);
            for (int i = last + 1; i < incoming.Count; i++) fresh.Add(incoming[i]);
            return fresh;
        }

        // ----- Voyage Exports ------------------------------------------------
        // Voyage file -> comparison. Each point's day and clock text are derived from its time `t`, a day
        // being MaxGapHours hours.
        public static ChartComparison ParseVoyageFile(Dictionary<string, object> json, string fallbackName, int colorIndex = 0)
        {
            if (json == null) throw new FormatException("Not a valid voyage file.");
            // The format tag and the version must match exactly; anything else, like fewer than
            // two or more than 200000 points, is refused with a FormatException.
            if (SimpleJson.Str(json, "format", null) != "sailwind-voyage")
                throw new FormatException("Not a Sailwind voyage file.");
            int version = SimpleJson.Int(json, "version") ?? 0;
            if (version != 1) throw new FormatException("Unsupported voyage file version " + version + ".");
            var rawPoints = SimpleJson.Arr(json, "points");
            if (rawPoints == null || rawPoints.Count < 2) throw new FormatException("Voyage file has fewer than two positions.");
            if (rawPoints.Count > ChartComparison.MaxComparedPoints) throw new FormatException("Voyage file has too many positions.");
            var points = new List<ChartTrackPoint>(rawPoints.Count);
            foreach (object raw in rawPoints)
            {
                var obj = raw as Dictionary<string, object>;
                if (obj == null) continue; // malformed entries are skipped, never fatal
                double? lat = SimpleJson.Num(obj, "lat");
                double? lon = SimpleJson.Num(obj, "lon");
                double? t = SimpleJson.Num(obj, "t");
                // Points lacking recorded coordinates or a finite t are dropped, so the two-point
                // rule is checked again after this loop.
                if (!RecordedCoord(lat, lon) || !Finite(t)) continue;
                double? from = SimpleJson.Num(obj, "windFrom");
                double? windTo = Finite(from) ? NormalizeDeg(from.Value + 180.0) : null;
                // Floor keeps the hour in [0, 24): t = 50.25 gives day 2 and hour 2.25, shown
                // "02:15"; t = -3 gives day -1, hour 21 and an empty Day text.
                int day = (int)Math.Floor(t.Value / MaxGapHours);
                double hour = t.Value - day * MaxGapHours;
                // Only the wind direction is normalised here; the other numeric fields are taken
                // as they stand, and NewSession is set only by an explicit true.
                points.Add(new ChartTrackPoint
                {
                    Id = ChartData.NewId("cmp"), Locked = true,
                    Lat = lat.Value, Lon = lon.Value, T = t, Utc = SimpleJson.Num(obj, "utc"),
                    Day = day >= 0 ? day.ToString(CultureInfo.InvariantCulture) : "", Time = ClockText(hour),
                    WindDeg = windTo, Wind = windTo != null ? CompassPoint(windTo.Value) : "",
                    WindKnots = SimpleJson.Num(obj, "windKnots"), WindSpeed = SimpleJson.Num(obj, "windSpeed"),
                    Boat = Clean(SimpleJson.Str(obj, "boat", null), 60),
                    Course = SimpleJson.Num(obj, "course"), Knots = SimpleJson.Num(obj, "knots"),
                    Hull = SimpleJson.Num(obj, "hull"),
                    Event = Clean(SimpleJson.Str(obj, "event", null), 30), Source = "voyage",
                    NewSession = SimpleJson.Bool(obj, "newSession") == true,
                });
            }
            if (points.Count < 2) throw new FormatException("Voyage file has fewer than two valid positions.");
            var visits = new List<ChartVisit>();
            foreach (object raw in SimpleJson.Arr(json, "visits") ?? new List<object>())
            {
                var obj = raw as Dictionary<string, object>;
                if (obj == null) continue;
                double? t = SimpleJson.Num(obj, "t");
                string port = Clean(SimpleJson.Str(obj, "port", null), 100);
                // A visit needs a finite time and a port; any kind other than "depart" is read as
                // an arrival.
                if (!Finite(t) || port.Length == 0) continue;
                visits.Add(new ChartVisit
                {
                    Kind = SimpleJson.Str(obj, "kind", null) == "depart" ? "depart" : "arrive", Port = port,
                    Island = SimpleJson.Int(obj, "island") ?? -1, T = t.Value, Utc = SimpleJson.Num(obj, "utc"),
                });
            }
            var notes = new List<ChartNote>();
            foreach (object raw in SimpleJson.Arr(json, "notes") ?? new List<object>())
            {
                var obj = raw as Dictionary<string, object>;
                if (obj == null) continue;
                double? lat = SimpleJson.Num(obj, "lat");
                double? lon = SimpleJson.Num(obj, "lon");
                // Notes need only recorded coordinates; t goes into Extra when finite, and Extra
                // stays null otherwise.
                if (!RecordedCoord(lat, lon)) continue;
                var extra = new Dictionary<string, object>();
                if (Finite(SimpleJson.Num(obj, "t"))) extra["t"] = SimpleJson.Num(obj, "t").Value;
                notes.Add(new ChartNote
                {
                    Id = ChartData.NewId("note"), Lat = lat.Value, Lon = lon.Value,
                    Text = SimpleJson.Str(obj, "text", ""), Extra = extra.Count > 0 ? extra : null,
                });
            }
            // The name falls back from the file's own, to fallbackName, to "Voyage", each trimmed
            // and cut to 80 characters.
            string name = Clean(SimpleJson.Str(json, "name", null), 80);
            if (name.Length == 0) name = Clean(fallbackName, 80);
            if (name.Length == 0) name = "Voyage";
            string color = SimpleJson.Str(json, "color", null);
            // A color outside the palette is replaced by the palette entry at colorIndex, wrapping
            // round: with a palette of five entries, index 7 picks entry 2.
            if (string.IsNullOrEmpty(color) || Array.IndexOf(ChartComparison.Palette, color) < 0)
                color = ChartComparison.Palette[Math.Abs(colorIndex) % ChartComparison.Palette.Length];
            // Without a details object, wind is off while ports and notes are on; with one, wind
            // needs an explicit true, and ports and notes go off only on an explicit false.
            var details = SimpleJson.Obj(json, "details"); // optional
            // A file id is kept when present after trimming; otherwise a fresh id is made, so a
            // repeated import gets a new one.
            return new ChartComparison
            {
                Id = Clean(SimpleJson.Str(json, "id", null), 120) is string id && id.Length > 0 ? id : ChartData.NewId("compare"),
                Name = name,
                Note = Clean(SimpleJson.Str(json, "note", null), 500),
                Color = color, Shown = SimpleJson.Bool(json, "shown") ?? true,
                // The clock origin the voyage's times are measured from: the file's own field, else the
                // first point's time.
                Start = Finite(SimpleJson.Num(json, "start")) ? SimpleJson.Num(json, "start").Value : points[0].T.Value,
                DetailWind = details != null && SimpleJson.Bool(details, "wind") == true,
                DetailPorts = details == null || SimpleJson.Bool(details, "ports") != false,
                DetailNotes = details == null || SimpleJson.Bool(details, "notes") != false,
                Game = Clean(SimpleJson.Str(json, "game", null), 64),
                World = SimpleJson.Obj(json, "world"),
                Points = points, Visits = visits, Notes = notes,
            };
        }

        // Where a comparison's ship is after the given elapsed hours from its clock origin, interpolated
        // between timed points. Across a break the position holds at the point after it; past the end it
        // holds at the last timed point. Comparisons without times answer null.
        public static GeoPoint? PositionAtElapsed(IList<ChartTrackPoint> points, double startT, double elapsedHours)
        {
            // Negative elapsed hours are treated as zero, so the answer never falls before the
            // clock origin.
            if (points == null || points.Count == 0) return null;
            double targetT = startT + Math.Max(0, elapsedHours);
            ChartTrackPoint lastTimed = null;
            for (int i = 0; i < points.Count; i++)
            {
                ChartTrackPoint p = points[i];
                if (!p.HasTime) continue;
                // The first timed point at or after the target closes the bracket; untimed points
                // are skipped entirely.
                if (p.T.Value >= targetT)
                {
                    // With nothing before it, a break between the two, or no time between them, no
                    // interpolation is possible and the later point is answered.
                    if (lastTimed == null || IsBreak(lastTimed, p) || p.T.Value <= lastTimed.T.Value)
                        return p.At;
                    // Linear in both axes: points at t 10 (0, 0) and t 14 (2, 4) with target 11
                    // give f 0.25 and (0.5, 1). Longitude uses the wrapped difference, so halfway
                    // from 179 to -179 gives 180.
                    double f = (targetT - lastTimed.T.Value) / (p.T.Value - lastTimed.T.Value);
                    return new GeoPoint(lastTimed.Lat + (p.Lat - lastTimed.Lat) * f,
                        lastTimed.Lon + WrappedLonDelta(p.Lon - lastTimed.Lon) * f);
                }
                lastTimed = p;
            }
            // Past the last timed point the ship stays there; with no timed points at all the
            // answer is null.
            return lastTimed?.At;
        }

        // Where to show a fix. A fix with both coordinates is its own position; otherwise the missing
        // coordinate comes from the latest timed position (track point, DR position or fix) at most
        // FixAnchorHours before the fix, else from the chart view. `anchored` tells whether such a
        // position was found.
        public static GeoPoint FixFocus(ChartData chart, ChartNavigatorFix fix, out bool anchored)
        {
            anchored = false;
            if (fix.HasLat && fix.HasLon)
                return new GeoPoint(fix.FixLat.Value, fix.FixLon.Value);
            // t0 is the fix's own time; an untimed fix considers no candidates and falls back on
            // the chart view.
            double? t0 = fix.T;
            double? bestT = null, bestLat = null, bestLon = null;
            void Consider(double candT, double? lat, double? lon)
            {
                if (candT > t0.Value || t0.Value - candT > FixAnchorHours)
                    return; // only a recent position at or before the fix qualifies
                // A fix that has its latitude needs a finite longitude from the candidate, and one
                // that has its longitude needs a finite latitude; candidates lacking it are passed
                // over.
                if (fix.HasLat ? !Finite(lon) : !Finite(lat)) return;
                // The latest qualifying time wins. On equal times the one scanned first keeps its
                // place: track points before DR positions before other fixes.
                if (bestT == null || candT > bestT.Value) { bestT = candT; bestLat = lat; bestLon = lon; }
            }

            if (t0 != null)
            {
                foreach (ChartTrackPoint point in chart.Track)
                {
                    if (point.HasTime) Consider(point.T.Value, point.Lat, point.Lon);
                }
                foreach (ChartDr dr in chart.DrPositions)
                {
                    if (dr.T != null) Consider(dr.T.Value, dr.Lat, dr.Lon);
                }
                foreach (ChartNavigatorFix other in chart.NavigatorFixes)
                {
                    if (other.T != null) Consider(other.T.Value, other.FixLat, other.FixLon);
                }
            }
            // anchored is true only when the missing coordinate came from a candidate rather than
            // from the view.
            if (fix.HasLat)
            {
                anchored = bestLon != null;
                return new GeoPoint(fix.FixLat.Value, bestLon ?? chart.ViewLon);
            }
            anchored = bestLat != null;
            return new GeoPoint(bestLat ?? chart.ViewLat, fix.FixLon ?? chart.ViewLon);
        }

        // The catalog island with the recorder's island number, if any.
        static IslandCatalog.Island IslandForNumber(int number)
        {
            // Numbers of zero or below, including the -1 default, never match; the catalog is
            // scanned in order and the first equal number wins.
            if (number <= 0) return null;
            foreach (IslandCatalog.Island entry in IslandCatalog.All)
            {
                if (entry.Number == number) return entry;
            }
            return null;
        }

        // Where a discovered island's outline is drawn: the catalog position shifted by a recorded offset
        // when that gives valid coordinates, else the catalog position itself in a vanilla world, else none.
        static GeoPoint? DiscoveryOutline(IslandCatalog.Island island, double? offsetLat, double? offsetLon, bool vanilla)
        {
            if (island == null) return null;
            // The offset applies only as a finite pair: an island at (10, -20) with offset (0.5,
            // -0.25) is drawn at (10.5, -20.25). A shifted point outside chart range falls through
            // to the vanilla rule.
            if (Finite(offsetLat) && Finite(offsetLon))
            {
                double lat = island.Lat + offsetLat.Value, lon = island.Lon + offsetLon.Value;
                if (ValidCoord(lat, lon)) return new GeoPoint(lat, lon);
            }
            return vanilla ? new GeoPoint(island.Lat, island.Lon) : null;
        }

        static bool NearRoot(double aLat, double aLon, double bLat, double bLon)
        {
            // Planar distance in degrees; a NaN from a missing root value makes the comparison
            // false, so such features never match.
            return Math.Sqrt((aLat - bLat) * (aLat - bLat) + (aLon - bLon) * (aLon - bLon)) <= SameIslandDeg;
        }

        static bool MatchesDiscovery(ChartFeature f, string source, string islandId, string catalogId,
            string name, double rootLat, double rootLon)
        {
            // Area and encounter features are never taken for the discovered island.
            if (f.IsArea || f.IsEncounter) return false;
            object raw;
            if (f.Extra != null && f.Extra.TryGetValue("discovery", out raw) && raw is Dictionary<string, object> d)
            {
                // An empty source comes from a port call without an island number; it matches only
                // a native discovery with the same name near the same root.
                if (string.IsNullOrEmpty(source))
                    return SimpleJson.Str(d, "source", null) == "native" && SameName(f.Name, name)
                        && NearRoot(SimpleJson.Num(d, "islandLat").GetValueOrDefault(double.NaN),
                            SimpleJson.Num(d, "islandLon").GetValueOrDefault(double.NaN), rootLat, rootLon);
                // Otherwise source, island id and root position must all agree.
                return SimpleJson.Str(d, "source", null) == source && SimpleJson.Str(d, "islandId", null) == islandId
                    && NearRoot(SimpleJson.Num(d, "islandLat").GetValueOrDefault(double.NaN),
                        SimpleJson.Num(d, "islandLon").GetValueOrDefault(double.NaN), rootLat, rootLon);
            }
            if (string.IsNullOrEmpty(source)) return SameName(f.Name, name); // any plain island feature already carrying this name
            // A feature without discovery data matches by catalog island or by name, and in either
            // case only near the root.
            if (!string.IsNullOrEmpty(catalogId) && f.IslandId == catalogId && NearRoot(f.Lat, f.Lon, rootLat, rootLon)) return true;
            return SameName(f.Name, name) && NearRoot(f.Lat, f.Lon, rootLat, rootLon);
        }

        // A discovery replaces the area features and searches for the same place: by name (or catalog
        // island for searches), and when a point is given, only those that contain it.
        static void ResolveAreas(ChartData chart, string name, string catalogId, double? pLat = null, double? pLon = null)
        {
            // Without a point, every same-named area and search goes. With one, only areas whose
            // range covers the point and searches that contain it are removed.
            bool hasPoint = pLat != null && pLon != null;
            GeoPoint pt = hasPoint ? new GeoPoint(pLat.Value, pLon.Value) : default(GeoPoint);
            Predicate<ChartFeature> matchArea = area => area.IsArea && SameName(area.Name, name)
                && (!hasPoint || ChartGeometry.DistanceNm(area.At, pt) <= area.RangeNm);
            // Searches also match by catalog island when an id is known, even under another label.
            Predicate<ChartSearch> matchSearch = search =>
                ((!string.IsNullOrEmpty(catalogId) && search.IslandId == catalogId) || SameName(search.Label, name))
                && (!hasPoint || ChartGeometry.InsideSearch(search, pt));
            chart.Features.RemoveAll(matchArea);
            chart.Searches.RemoveAll(matchSearch);
            chart.ApplyToHistory(s => { s.Features.RemoveAll(matchArea); s.Searches.RemoveAll(matchSearch); });
        }

        // ----- Application ---------------------------------------------------
        // Merges a read into the chart; answers whether anything changed. On a first run the recorded
        // points are joined after the last point the chart already holds from the same source.
        public static bool ApplyToChart(ChartData chart, VoyageReadResult found, bool firstRun)
        {
            bool changed = false;
            // A header replaces the whole recording; a lone climate refresh only updates a
            // recording the chart already has, and is dropped otherwise.
            if (found.Session != null) { chart.Recording = found.Session; changed = true; }
            else if (found.Climate != null && chart.Recording != null)
            {
                chart.Recording["climate"] = found.Climate;
                changed = true;
            }
            if (found.Keys != null)
            {
                // The recording's "keys" object is what is saved and read back as RecorderKeys.
                chart.RecorderKeys = found.Keys;
                var keys = new Dictionary<string, object>();
                foreach (var pair in found.Keys) keys[pair.Key] = pair.Value;
                (chart.Recording ??= new Dictionary<string, object>())["keys"] = keys;
                changed = true;
            }
            if (found.Undone.Count > 0)
            {
                // Marks un-placed since an earlier read: drop the copies already adopted.
                var undone = new HashSet<string>(found.Undone);
                // Only points with a mark id can be removed; changed reflects removals from the
                // live track, not from history.
                int removed = chart.Track.RemoveAll(point => !string.IsNullOrEmpty(point.MarkId) && undone.Contains(point.MarkId));
                chart.ApplyToHistory(s => s.Track.RemoveAll(point => !string.IsNullOrEmpty(point.MarkId) && undone.Contains(point.MarkId)));
                if (removed > 0) changed = true;
            }
            if (found.Visits.Count > 0)
            {
                // Visits are deduplicated by Key against the chart and within this read, since
                // HashSet.Add fails for a key already seen.
                var seen = new HashSet<string>();
                foreach (ChartVisit v in chart.Visits) seen.Add(v.Key);
                foreach (ChartVisit visit in found.Visits)
                {
                    if (!seen.Add(visit.Key)) continue;
                    chart.Visits.Add(visit);
                    changed = true;
                }
            }
            if (found.Notes.Count > 0)
            {
                // Identity is the recorder's note id (Extra["recorderId"]), never the coordinates; a note
                // already on the chart or dismissed is not added again.
                var have = new HashSet<string>(chart.DismissedNotes);
                foreach (ChartNote note in chart.Notes)
                {
                    object raw;
                    if (note.Extra != null && note.Extra.TryGetValue("recorderId", out raw) && raw is string id) have.Add(id);
                }
                foreach (ChartNote note in found.Notes)
                {
                    string id = note.Extra != null && note.Extra.TryGetValue("recorderId", out object raw) ? raw as string : null;
                    // Notes without a recorder id are never added, and have.Add also stops a
                    // second copy within the same read.
                    if (string.IsNullOrEmpty(id) || !have.Add(id)) continue;
                    chart.Notes.Add(note);
                    // Here and below, history receives a Clone of each added item rather than the
                    // object placed on the live chart.
                    chart.ApplyToHistory(s => s.Notes.Add((ChartNote)note.Clone()));
                    chart.Reveal(note);
                    changed = true;
                }
            }
            if (found.Fixes.Count > 0)
            {
                // identity is the fix key; dismissed fixes are not added again
                var fixes = new HashSet<string>(chart.DismissedFixes);
                foreach (ChartNavigatorFix fix in chart.NavigatorFixes) fixes.Add(fix.Key);
                foreach (ChartNavigatorFix fix in found.Fixes)
                {
                    if (!fixes.Add(fix.Key)) continue;
                    chart.NavigatorFixes.Add(fix);
                    chart.ApplyToHistory(s => s.NavigatorFixes.Add((ChartNavigatorFix)fix.Clone()));
                    // Adding any fix turns on both the track layer and the fix layer.
                    chart.Layers["track"] = true;
                    chart.Layers["navigatorFixes"] = true;
                    changed = true;
                }
            }
            foreach (VoyagePortEvent visit in found.Ports)
            {
                IslandCatalog.Island catalog = IslandForNumber(visit.Island);
                string catalogId = catalog?.Id;
                GeoPoint? outline = DiscoveryOutline(catalog, visit.OffsetLat, visit.OffsetLon, visit.Vanilla);
                // A port call replaces area features and searches for the same place, and adds one
                // feature unless a matching one already exists.
                ResolveAreas(chart, visit.Port, catalogId);
                // Only a positive island number gives the "native" source and an island id;
                // otherwise the empty source makes MatchesDiscovery rely on the name.
                string src = visit.Island > 0 ? "native" : "", iid = visit.Island > 0 ? visit.Island.ToString(CultureInfo.InvariantCulture) : "";
                // An existing matching feature stops the addition, though the areas and searches
                // above have already been cleared.
                if (chart.Features.Exists(f => MatchesDiscovery(f, src, iid, catalogId, visit.Port, visit.Lat, visit.Lon))) continue;
                // The feature is drawn at the catalog outline when one is found, else at the
                // port's own position, and ShowIsland says which.
                var feature = new ChartFeature
                {
                    Id = ChartData.NewId("feature"), Name = visit.Port,
                    Day = visit.Day, Time = visit.Time,
                    Lat = outline.HasValue ? outline.Value.Lat : visit.Lat,
                    Lon = outline.HasValue ? outline.Value.Lon : visit.Lon,
                    IslandId = catalogId, ShowIsland = outline != null,
                };
                // The stored discovery root is the port position, which later reads compare
                // against within SameIslandDeg.
                if (visit.Island > 0)
                    feature.Extra = new Dictionary<string, object>
                    {
                        ["discovery"] = new Dictionary<string, object>
                            { ["source"] = "native", ["islandId"] = iid, ["islandLat"] = visit.Lat, ["islandLon"] = visit.Lon },
                    };
                chart.Features.Add(feature);
                chart.ApplyToHistory(s => s.Features.Add((ChartFeature)feature.Clone()));
                chart.Reveal(feature);
                changed = true;
            }
            foreach (VoyageLandfallEvent visit in found.Landfalls)
            {
                bool terra = visit.Source == "terra-incognita";
                int nativeNumber;
                // A non-numeric island id leaves nativeNumber at 0, which finds no catalog island.
                int.TryParse(visit.IslandId, NumberStyles.Integer, CultureInfo.InvariantCulture, out nativeNumber);
                IslandCatalog.Island catalog = terra ? null : IslandForNumber(nativeNumber);
                string catalogId = catalog?.Id;
                // A terra-incognita landfall uses its recorded name, else its id. A native one
                // prefers the catalog name, then the recorded name, then "Island " followed by the
                // id.
                string name = terra ? (visit.Name.Length > 0 ? visit.Name : visit.IslandId)
                    : (catalog?.Name ?? (visit.Name.Length > 0 ? visit.Name : "Island " + visit.IslandId));
                GeoPoint? outline = terra ? null : DiscoveryOutline(catalog, visit.OffsetLat, visit.OffsetLon, visit.Vanilla);
                // Only area features and searches containing the landfall point are replaced.
                ResolveAreas(chart, name, catalogId, visit.Lat, visit.Lon);
                // Matching uses the island's own position as root, not the ship's position at
                // landfall.
                if (chart.Features.Exists(f => MatchesDiscovery(f, visit.Source, visit.IslandId, catalogId, name, visit.IslandLat, visit.IslandLon))) continue;
                var detail = new Dictionary<string, object>
                {
                    ["source"] = visit.Source, ["islandId"] = visit.IslandId,
                    ["islandLat"] = visit.IslandLat, ["islandLon"] = visit.IslandLon,
                };
                // Yaw is stored only together with a prefab.
                if (visit.Prefab.Length > 0) { detail["prefab"] = visit.Prefab; if (visit.Yaw != null) detail["yaw"] = visit.Yaw.Value; }
                var feature = new ChartFeature
                {
                    Id = ChartData.NewId("feature"), Name = name,
                    Day = visit.Day, Time = visit.Time,
                    Lat = outline.HasValue ? outline.Value.Lat : visit.Lat,
                    Lon = outline.HasValue ? outline.Value.Lon : visit.Lon,
                    IslandId = catalogId, ShowIsland = outline != null,
                    Extra = new Dictionary<string, object> { ["discovery"] = detail },
                };
                chart.Features.Add(feature);
                chart.ApplyToHistory(s => s.Features.Add((ChartFeature)feature.Clone()));
                chart.Reveal(feature);
                changed = true;
            }
            foreach (VoyageMissionEvent m in found.Missions)
            {
                IslandCatalog.Island catalog = IslandForNumber(m.DestinationIsland);
                string catalogId = catalog?.Id;
                // A destination already charted as an island needs no search or area.
                if (chart.Features.Exists(f => !f.IsArea && !f.IsEncounter
                    && ((!string.IsNullOrEmpty(catalogId) && f.IslandId == catalogId) || SameName(f.Name, m.Destination)))) continue;
                // A recorded heading makes a search sector whose spread is 180 degrees over the
                // point count, so 8 points give 22.5 degrees.
                if (m.Heading != null && m.Miles != null && m.Points != null)
                {
                    // one search per destination and origin
                    if (chart.Searches.Exists(s => SameName(s.Label, m.Destination)
                        && ChartGeometry.DistanceNm(s.At, new GeoPoint(m.OriginLat, m.OriginLon)) <= SameOriginNm)) continue;
                    var search = new ChartSearch
                    {
                        Id = ChartData.NewId("search"), Lat = m.OriginLat, Lon = m.OriginLon,
                        Bearing = m.Heading.Value, DistanceNm = m.Miles.Value, SpreadDeg = 180.0 / m.Points.Value,
                        Label = m.Destination, IslandId = catalogId, Extra = new Dictionary<string, object> { ["recorded"] = true },
                    };
                    chart.Searches.Add(search);
                    chart.ApplyToHistory(s => s.Searches.Add((ChartSearch)search.Clone()));
                    chart.Reveal(search);
                    changed = true;
                    continue;
                }
                // Without a heading, an approximate position with its decimals makes an area; with
                // neither, the mission adds nothing.
                if (m.ApproxLat == null || m.ApproxLon == null || m.Decimals == null) continue;
                // The radius is half the diagonal of a cell 10^-decimals degrees wide, at 140 nm a
                // degree, rounded to 0.1 nm: 1 decimal gives 9.9 nm and 2 give 1.0 nm.
                double half = Math.Round(Math.Pow(10.0, -m.Decimals.Value) / 2 * Math.Sqrt(2.0) * ChartData.MilesPerDegree * 10) / 10;
                GeoPoint approx = new GeoPoint(m.ApproxLat.Value, m.ApproxLon.Value);
                // An area with the same name centred within SameOriginNm counts as already
                // charted.
                if (chart.Features.Exists(f => f.IsArea && SameName(f.Name, m.Destination)
                    && ChartGeometry.DistanceNm(f.At, approx) <= SameOriginNm)) continue;
                var area = new ChartFeature { Id = ChartData.NewId("feature"), Lat = m.ApproxLat.Value, Lon = m.ApproxLon.Value, Name = m.Destination, Day = m.Day, Time = m.Time, RangeNm = half };
                chart.Features.Add(area);
                chart.ApplyToHistory(s => s.Features.Add((ChartFeature)area.Clone()));
                chart.Reveal(area);
                changed = true;
            }
            if (found.Points.Count > 0)
            {
                bool joined;
                // Only a first run trims against the chart's existing track; later reads append
                // every point they read.
                var fresh = firstRun ? JoinRecording(chart.Track, found.Points, out joined) : found.Points;
                if (fresh.Count > 0)
                {
                    chart.Track.AddRange(fresh);
                    chart.ApplyToHistory(s => s.Track.AddRange(fresh.ConvertAll(p => (ChartTrackPoint)p.Clone())));
                    chart.Layers["track"] = true;
                    changed = true;
                }
            }
            return changed;
        }

        // Layers shown by default.
        public static readonly string[] DefaultOnLayers = { "track", "trackLines",
            "trackVoyageRecorder", "trackVoyageAutomaticLocations", "trackVoyageManualLocations", "trackWinds",
            "navigatorFixes" };
        // Layers hidden by default.
        public static readonly string[] DefaultOffLayers = { "trackKey", "keyOverlay" };

    }
}
