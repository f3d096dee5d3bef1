/*
 * Turns the chart data and UI state into a flat list of SheetElement boxes. The renderer draws
 * that list in order, and clicks are tested against the same list. The file also holds the text,
 * number and time formatting those boxes need. Build runs each section in a fixed sequence: the
 * menu bar, the optional tools and items panels, the map overlays, then any library, comparison,
 * menu or dropdown that is open, so later elements land on top. Hit walks the list backwards and
 * stops at an overlay's background, which makes draw order also click order. Several builders
 * write back into ChartUiState each pass, clamping scroll offsets and closing a dropdown whose
 * trigger is gone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChartroomAtSea
{
    /// <summary>
    /// The chart sheet's layout: every element the renderer draws and clicks
    /// hit, with tools down the left and items down the right.
    /// </summary>
    internal static class SheetLayout
    {
        // The pixel size of the sheet the chart is drawn into.
        public const int Width = 1536;
        public const int Height = 1326;

        /// <summary>
        /// One candidate label for VisibleLabels. Id is what the result reports, Box is its printed
        /// extent, and Selected, Name, Faint and Rank decide its priority when labels collide.
        /// </summary>
        internal sealed class Label
        {
            public string Id;
            public string Text;
            public SheetRect Box;
            public bool Selected;
            public bool Name;
            public bool Faint;
            /// <summary>
            /// Rank 0 is placed before ranked labels of the same kind. Ranks above 2 are folded
            /// into rank 2. A negative rank matches none of the named or faint passes, so such a
            /// named or faint label is never considered.
            /// </summary>
            public int Rank;
        }

        // Labels share the page; where they would print over one another the
        // less important ones are left off. Selected labels come first, then
        // names and faint labels by rank.
        public static HashSet<string> VisibleLabels(List<Label> labels)
        {
            // Builds the priority order as a series of passes, and each label falls into at most
            // one pass. Example: a selected faint label goes in the first pass, while an
            // unselected faint label with Rank 5 goes in the very last pass, treated as rank 2.
            var ordered = new List<Label>(labels.FindAll(l => l.Selected));
            // Unselected, non-faint names of rank 0 come next, ahead of every faint label.
            ordered.AddRange(labels.FindAll(l => !l.Selected && l.Name && !l.Faint && l.Rank == 0));
            // Faint rank-0 labels come after the rank-0 names, whether or not they are names
            // themselves.
            ordered.AddRange(labels.FindAll(l => !l.Selected && l.Faint && l.Rank == 0));
            // Named labels of rank 1, then rank 2 and above. Math.Min folds every higher rank into
            // the rank-2 pass.
            for (int rank = 1; rank <= 2; rank++)
                ordered.AddRange(labels.FindAll(l => !l.Selected && l.Name && !l.Faint && Math.Min(l.Rank, 2) == rank));
            // Plain labels, neither named nor faint, are taken at any rank. They come after every
            // name but before the ranked faint labels.
            ordered.AddRange(labels.FindAll(l => !l.Selected && !l.Name && !l.Faint));
            for (int rank = 1; rank <= 2; rank++)
                ordered.AddRange(labels.FindAll(l => !l.Selected && l.Faint && Math.Min(l.Rank, 2) == rank));

            // Greedy placement: each label, in priority order, is kept only if it collides with no
            // label kept so far. An earlier label therefore always wins a collision, and a dropped
            // label never blocks a later one.
            var kept = new List<Label>();
            var shown = new HashSet<string>();
            foreach (var label in ordered)
            {
                // Two boxes collide when their horizontal overlap exceeds Gap (16) and their
                // vertical overlap exceeds a fifth of this label's height. Example: boxes spanning
                // x 100–200 and 180–300 overlap by 20, which is more than 16. If both are 40 tall
                // with Y at 0 and 10, the vertical overlap is 30, more than 8, so the later box is
                // dropped. Boxes that merely touch, or overlap slightly, both survive.
                bool clear = !kept.Exists(other =>
                    Math.Min(label.Box.Right, other.Box.Right) - Math.Max(label.Box.X, other.Box.X) > Gap &&
                    Math.Min(label.Box.Top, other.Box.Top) - Math.Max(label.Box.Y, other.Box.Y) > label.Box.H * 0.2f);
                if (!clear) continue;
                kept.Add(label);
                // The result holds ids, not Label objects, so two kept labels sharing an Id give
                // one entry.
                shown.Add(label.Id);
            }
            return shown;
        }
        /// <summary>
        /// Layout metrics in sheet pixels. Margin pads the sheet edge, BarHeight is the menu bar,
        /// Gap separates panels, and LeftWidth and RightWidth size the tools and items panels.
        /// </summary>
        public const float Margin = 44f;
        public const float BarHeight = 58f;
        public const float Gap = 16f;
        public const float LeftWidth = 420f;
        public const float RightWidth = 300f;

        /// <summary>
        /// Font sizes in sheet pixels. The Text helper gives each line a box 1.3 times the size
        /// tall.
        /// </summary>
        public const float TitleText = 40f;
        public const float TextSize = 34f;
        public const float SmallText = 30f;
        public const float MapLabel = 34f;
        public const float GridLabel = 28f;
        public const float HintText = 27f;
        public const float ToolText = 27f;

        /// <summary>
        /// Row is the pitch of list and menu rows. ButtonHeight is the standard control height.
        /// ToolHeight is the tool-grid button height, and those buttons are spaced BarHeight apart,
        /// which leaves 8 px between rows.
        /// </summary>
        public const float Row = 52f;
        public const float ButtonHeight = 56f;
        public const float ToolHeight = 50f;
        /// <summary>
        /// Average character width as a fraction of font size. Both the default MeasureText and Fit
        /// use it, so Fit always estimates with this ratio even after a renderer measure has been
        /// set.
        /// </summary>
        const float CharWidth = 0.46f;
        /// <summary>
        /// SubIndent shifts subordinate layer checks right. The Header constants reserve height
        /// above the item, island and boat lists for titles and controls. BoatRow is the boat row
        /// height and is also reused as a vertical step elsewhere.
        /// </summary>
        const float SubIndent = 30f;
        const float ItemsHeader = 220f;
        const float LibraryHeader = 300f;
        const float BoatRow = 64f;
        const float BoatHeader = 250f;
        const float ScrollBarWidth = 8f;

        // Text widths come from the renderer's measure when it sets one; the
        // estimate below is the fallback. Per-letter widths are cached and
        // dropped when the measure changes.
        public static Func<string, float, float> MeasureText
        {
            get { return measureText; }
            // Replacing the measure empties the per-letter cache, because cached widths came from
            // the old measure.
            set { measureText = value; letterWidths.Clear(); }
        }
        /// <summary>
        /// Default estimate: 10 characters at size 30 measure 10 × 30 × 0.46 = 138 px.
        /// </summary>
        static Func<string, float, float> measureText = (text, size) => text.Length * size * CharWidth;
        static readonly Dictionary<char, float> letterWidths =
            new Dictionary<char, float>();
        /// <summary>
        /// Each character is measured once at size 1 and scaled linearly, so a character measuring
        /// 0.6 at size 1 counts 18 px at size 30. Widths are summed per letter, so pairs of letters
        /// are never measured together.
        /// </summary>
        static float LetterWidth(char c, float size)
        {
            if (!letterWidths.TryGetValue(c, out var width)) letterWidths[c] = width = MeasureText(c.ToString(), 1f);
            return width * size;
        }

        /// <summary>
        /// The menu bar spans the sheet inside the margins, with Y at 1326 − 44 − 58 = 1224. Panels
        /// and map end Gap below it, at BodyTop = 1208.
        /// </summary>
        public static SheetRect Bar => new SheetRect(Margin, Height - Margin - BarHeight, Width - 2 * Margin, BarHeight);
        static float BodyTop => Bar.Y - Gap;
        /// <summary>
        /// Left panel: starts at the margin, 420 wide, 1208 − 44 = 1164 tall, so its Top is 1208.
        /// </summary>
        public static SheetRect Left => new SheetRect(Margin, Margin, LeftWidth, BodyTop - Margin);
        /// <summary>
        /// Right panel: X is 1536 − 44 − 300 = 1192, with the same height as the left panel.
        /// </summary>
        public static SheetRect Right => new SheetRect(Width - Margin - RightWidth, Margin, RightWidth, BodyTop - Margin);
        /// <summary>
        /// The map fills whatever the open panels leave. With both panels open, left = 44 + 420 +
        /// 16 = 480 and right = 1192 − 16 = 1176, so the map is 696 wide. With both closed it runs
        /// from 44 to 1492.
        /// </summary>
        public static SheetRect Map(ChartData chart)
        {
            float left = chart.LeftOpen ? Left.Right + Gap : Margin;
            float right = chart.RightOpen ? Right.X - Gap : Width - Margin;
            return new SheetRect(left, Margin, right - left, BodyTop - Margin);
        }

        /// <summary>
        /// Any tool id not listed here, including "select", gets the Select &amp; pan label.
        /// </summary>
        public static string ToolLabel(string tool)
        {
            switch (tool)
            {
                case "location": return "Add location";
                case "draw": return "Draw";
                case "art": return "Add Art";
                case "note": return "Add note";
                case "encounter": return "Encounter";
                case "route": return "Plot route";
                case "measure": return "Measure";
                case "dr": return "Add DR";
                case "area": return "Rough area";
                case "search": return "Search area";
                case "wind": return "Add wind";
                default: return "Select & pan";
            }
        }

        /// <summary>
        /// Unknown tools, including "select", get the pan hint. ToolsBottom wraps this same text to
        /// size the tools area, so a longer hint pushes the inspector down.
        /// </summary>
        public static string ToolHint(string tool)
        {
            switch (tool)
            {
                case "location": return "Click anywhere to add a location. Double-click also works from Select & pan.";
                case "encounter": return "Click where you saw it, then choose what it was.";
                case "draw": return "Drag to draw. Select to edit a stroke.";
                case "art": return "Choose a picture and click the chart.";
                case "note": return "Click to add a note to the chart.";
                case "route": return "Click to add route waypoints. Press Escape when finished.";
                case "measure": return "Drag from one point to another, or click each end. Keep it as a chart line to measure another.";
                case "area": return "Press where the area is centred and drag out its radius. Drag the edge of an area to resize it.";
                case "search": return "Press on the port or position that gave the direction, drag toward the destination and let go at the distance. Snaps to compass points.";
                case "wind": return "Press where the regional wind belongs, then drag in the direction it is blowing toward.";
                case "dr": return "Click the chart to choose a starting position. Otherwise, dead reckoning starts from your latest position.";
                default: return "Drag the chart to pan. Shift-click or Shift-drag to select several chart items.";
            }
        }

        /// <summary>Every element the sheet is showing, in draw order and click order.</summary>
        public static List<SheetElement> Build(ChartData chart, ChartUiState ui)
        {
            // Order matters twice. Later elements are drawn over earlier ones, and Hit scans from
            // the end, so the popouts added last are both drawn and clicked first.
            var list = new List<SheetElement>();
            MenuBar(list, chart, ui);
            if (chart.LeftOpen) ToolsPanel(list, chart, ui);
            if (chart.RightOpen) ItemsPanel(list, chart, ui);
            // These four overlays check their own conditions and return early. The panels and
            // popouts around them are gated here instead.
            RouteSummary(list, chart, ui);
            TrackKeyOverlay(list, chart, ui);
            HotkeysOverlay(list, chart, ui);
            NotePopout(list, chart, ui);
            if (ui.LibraryOpen) IslandLibrary(list, chart, ui);
            if (ui.BoatsOpen) BoatLibrary(list, chart, ui);
            if (ui.CompareOpen) CompareOverlay(list, chart, ui);
            // The menu and dropdown popouts come last so they sit above every panel and library.
            if (ui.OpenMenu != null) MenuPopout(list, chart, ui);
            // DropdownPopout searches the list built so far for its trigger button, so it must run
            // after everything that can add that button.
            if (ui.OpenDropdown != null) DropdownPopout(list, chart, ui);
            return list;
        }

        /// <summary>
        /// Array order sets the two-column tool grid, left then right. The 12 entries make 6 rows,
        /// and ToolsBottom counts those rows from this length.
        /// </summary>
        public static readonly string[] Tools = { "select", "location", "measure", "dr", "area", "route", "search", "encounter", "note", "wind", "draw", "art" };
        /// <summary>
        /// Menu order sets the bar slots. "Map" takes a slot only while ui.MapMenu is on.
        /// </summary>
        static readonly string[] Menus = { "Edit", "View", "Voyage", "Map" };

        /// <summary>
        /// Slots are 124 px apart with 116 px buttons, leaving an 8 px gap. Slot 2 starts at 44 +
        /// 248 = 292.
        /// </summary>
        static SheetRect MenuButton(int slot) { return new SheetRect(Bar.X + slot * 124f, Bar.Y, 116f, BarHeight); }

        /// <summary>
        /// Counts only the menus actually shown, so a hidden Map menu leaves no gap. Returns −1 for
        /// a hidden or unknown menu: MenuBar then adds no button, and MenuPopout draws nothing.
        /// </summary>
        static int MenuSlot(string menu, ChartUiState ui)
        {
            int slot = 0;
            foreach (var entry in Menus)
            {
                if (entry == "Map" && !ui.MapMenu) continue;
                if (entry == menu) return slot;
                slot++;
            }
            return -1;
        }

        static void MenuBar(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            foreach (var menu in Menus)
            {
                int slot = MenuSlot(menu, ui);
                // Each menu button shows pressed while its popout is open and sends "menu:" plus
                // its name.
                if (slot >= 0) list.Add(Button(MenuButton(slot), menu, "menu:" + menu, ui.OpenMenu == menu));
            }
            // The Items and Tools toggles sit at the bar's right end, Items outermost. Each is 116
            // wide, and they are 124 apart, matching the menu slots.
            list.Add(Button(new SheetRect(Bar.Right - 116f, Bar.Y, 116f, BarHeight), "Items", "toggle-right", chart.RightOpen));
            list.Add(Button(new SheetRect(Bar.Right - 240f, Bar.Y, 116f, BarHeight), "Tools", "toggle-left", chart.LeftOpen));
        }

        static void MenuPopout(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            // An open menu that is no longer on the bar, such as Map after MapMenu is turned off,
            // draws nothing.
            int slot = MenuSlot(ui.OpenMenu, ui);
            if (slot < 0) return;
            var entries = new List<SheetElement>();
            // Subordinate entries are remembered by element identity, so the placement loop can
            // indent them.
            var subEntries = new HashSet<SheetElement>();
            // Each layer entry is a check whose action is "layer:" plus the key, ticked from
            // chart.Layer(key). The sub flag marks it as belonging to the entry above.
            void layer(string label, string key, bool sub = false)
            {
                var entry = Check(label, "layer:" + key, chart.Layer(key));
                if (sub) subEntries.Add(entry);
                entries.Add(entry);
            }
            switch (ui.OpenMenu)
            {
                case "Edit":
                    // A null action makes Entry draw the row in muted ink with no action. Undo,
                    // Redo and the lock entries get an action only when they can apply.
                    entries.Add(Entry("Undo", chart.CanUndo ? "undo" : null));
                    entries.Add(Entry("Redo", chart.CanRedo ? "redo" : null));
                    // Locking and unlocking need at least one selected item.
                    entries.Add(Entry("Lock selected", chart.Selection.Count > 0 ? "lock" : null));
                    entries.Add(Entry("Unlock selected", chart.Selection.Count > 0 ? "unlock" : null));
                    break;
                case "View":
                    layer("Locations", "locations");
                    // "Islands" appears three times in this menu under different parents. Each
                    // uses its own key, so the labels repeat but the layers differ.
                    layer("Islands", "locationIslands", true);
                    layer("Encounters", "encounters");
                    layer("Routes", "routes");
                    layer("Route distances", "routeDistances", true);
                    layer("Saved routes", "savedRoutes", true);
                    layer("Measure line", "measure");
                    layer("Red lines", "redLines", true);
                    layer("Blue lines", "blueLines", true);
                    layer("Green lines", "greenLines", true);
                    layer("Dead reckoning", "deadReckoning");
                    layer("Rough areas", "areas");
                    layer("Islands", "areaIslands", true);
                    layer("Search areas", "searches");
                    layer("Search lines", "searchLines", true);
                    layer("Islands", "searchIslands", true);
                    layer("Wind indicators", "winds");
                    layer("Notes", "notes");
                    layer("Artwork", "artwork");
                    layer("Drawings", "drawings");
                    layer("Coordinate grid", "grid");
                    layer("Chart labels", "labels");
                    layer("Boat markers", "boats");
                    layer("Island outlines", "islands");
                    // Fit chart data is enabled only when the chart has items to fit.
                    entries.Add(Entry("Fit chart data", chart.HasItems ? "fit" : null));
                    break;
                case "Voyage":
                    // The follow-live check is bound to its own action and ticked from
                    // chart.FollowLive, not from a layer.
                    entries.Add(Check("Follow live (Voyage Recorder)", "voyage-follow", chart.FollowLive));
                    layer("Recorded track", "track");
                    layer("Track lines", "trackLines", true);
                    layer("Voyage Recorder", "trackVoyageRecorder", true);
                    layer("Automatic locations", "trackVoyageAutomaticLocations", true);
                    layer("Manual locations", "trackVoyageManualLocations", true);
                    layer("Wind direction", "trackWinds", true);
                    layer("Navigator fixes", "navigatorFixes", true);
                    layer("Track key", "trackKey", true);
                    layer("Voyage Recorder hotkeys", "keyOverlay");
                    // Always enabled. The label flips with ui.MarkingTrack, while the action stays
                    // the same either way.
                    entries.Add(Entry(ui.MarkingTrack ? "Cancel mark position" : "Mark position on track", "voyage-mark"));
                    // Clear track is enabled while there is either a recorded track point or a
                    // navigator fix.
                    entries.Add(Entry("Clear track", chart.Track.Count > 0 || chart.NavigatorFixes.Count > 0 ? "voyage-clear" : null));
                    // Shows the loaded comparison count in the label once there is at least one.
                    entries.Add(Entry(chart.Comparisons.Count > 0 ? "Compare a voyage (" + chart.Comparisons.Count + ")" : "Compare a voyage", "voyage-compare"));
                    break;
                case "Map":
                    layer("Show map", "vanillaMap");
                    layer("Secret islands", "secretIslands", true);
                    layer("Bottleneck Isle", "modBottleneck", true);
                    layer("Huelva", "modHuelva", true);
                    layer("Tamarack", "modTamarack", true);
                    // When ChartMap.TerraDetected is false, the entry is still listed, unticked
                    // and with no action, so it shows but cannot be toggled.
                    if (ChartMap.TerraDetected) layer("Terra Incognita islands", "terraIncognita");
                    else entries.Add(Check("Terra Incognita islands", null, false));
                    break;
            }
            // The Voyage entries are longer, so that menu is wider. View has the most rows, so its
            // rows shrink to 0.8 of Row (41.6 px); Voyage rows shrink to 0.86 (about 44.7 px).
            float width = ui.OpenMenu == "Voyage" ? 450f : 380f;
            float bottom = Bar.Y - 6f;
            float rowHeight = ui.OpenMenu == "View" ? Row * .8f : ui.OpenMenu == "Voyage" ? Row * .86f : Row;
            // Example: View has 24 layer checks plus Fit chart data, so 25 rows × 41.6 = 1040,
            // plus Gap, makes it 1056 px tall.
            float height = entries.Count * rowHeight + Gap;
            // The popout hangs from 6 px below the bar at its menu button's x and grows downward.
            // Its Top is Bar.Y − 6.
            var box = new SheetRect(MenuButton(slot).X, bottom - height, width, height);
            // The overlay fill is what makes Hit stop here, so a click anywhere inside the popout
            // never reaches the panels or map beneath.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet, Overlay = true });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line, Overlay = true });
            float entryTop = bottom - 8f;
            foreach (var entry in entries)
            {
                bool indent = subEntries.Contains(entry);
                // Subordinate entries shift right by SubIndent and shrink by the same amount, so
                // every row ends at the same right edge.
                entry.Rect = new SheetRect(box.X + 8f + (indent ? SubIndent : 0f), entryTop - rowHeight, width - Gap - (indent ? SubIndent : 0f), rowHeight);
                entry.Overlay = true;
                list.Add(entry);
                entryTop -= rowHeight;
            }
        }

        /// <summary>The part of the tools panel the selected item's details share; below the tool buttons and hints.</summary>
        public static SheetRect InspectorArea(ChartUiState ui)
        {
            // Spans from 8 px above the left panel's bottom up to the lowest point of the tool
            // hints. The inspector content scrolls within this height.
            var left = Left;
            float hintTop = ToolsBottom(ui);
            return new SheetRect(left.X, left.Y + 8f, left.W, hintTop - left.Y - 8f);
        }

        /// <summary>Where the tool buttons, their hint and the divider end; set by <see cref="ToolsPanel"/>.</summary>
        static float ToolsBottom(ChartUiState ui)
        {
            // Repeats the vertical steps ToolsPanel takes, so the two must change together.
            // Otherwise the inspector area would overlap the hints or leave a gap below them.
            var left = Left;
            float buttonWidth = left.W - 36f;
            // Title row: TitleText + 16 + 6 = 62, the same as ToolsPanel's first step.
            float height = TitleText + 16f + 6f;
            // (12 + 1) / 2 = 6 button rows, because integer division rounds an odd count up. 6 ×
            // 58 = 348, plus the 4 px ToolsPanel leaves after the grid.
            height += (Tools.Length + 1) / 2 * BarHeight + 4f;
            // Hint lines at 1.25 × 27 = 33.75 px each, plus 8. They wrap at the same width
            // ToolsPanel uses, so the line counts agree.
            height += Wrap(ToolHint(ui.Tool), buttonWidth, HintText).Count * HintText * 1.25f + 8f;
            // The extra 22 px takes in ToolsPanel's further 6 px step before the divider and the
            // space beneath it. Example with a two-line hint: 62 + 352 + 75.5 = 489.5, so the top
            // is 1208 − 16 − 489.5 − 22 = 680.5.
            return left.Top - Gap - height - 22f;
        }

        static void ToolsPanel(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            var left = Left;
            // The wash has no Overlay flag, so Hit passes through it to the panel's controls.
            // OnInterface still counts it as interface.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = left, Ink = Ink.Wash });
            float x = left.X + 18f;
            float w = left.W - 36f;
            float top = left.Top - Gap;
            list.Add(Text(x, top, w, "Chart tools", TitleText, Ink.Text));
            top -= TitleText + 16f + 6f;

            // Two columns with a 14 px gutter: w = 420 − 36 = 384, so each button is (384 − 14) /
            // 2 = 185 wide.
            float two = (w - 14f) / 2f;
            for (int i = 0; i < Tools.Length; i++)
            {
                // Even indexes go in the left column and odd ones in the right. Each button sends
                // "tool:" plus its id and shows pressed for the current tool.
                var button = Button(new SheetRect(x + (i % 2) * (two + 14f), top - ToolHeight, two, ToolHeight), ToolLabel(Tools[i]), "tool:" + Tools[i], ui.Tool == Tools[i]);
                // Tool labels use the smaller hint size so they fit the half-width buttons.
                button.Size = HintText;
                list.Add(button);
                // Moves down a row after each right-hand button, and after the last one, so an odd
                // count still ends a full row lower.
                if (i % 2 == 1 || i == Tools.Length - 1) top -= BarHeight;
            }
            top -= 4f;

            foreach (var line in Wrap(ToolHint(ui.Tool), w, HintText))
            {
                list.Add(Text(x, top, w, line, HintText, Ink.Muted));
                top -= HintText * 1.25f;
            }
            top -= 8f;
            top -= 6f;
            // A 2 px divider that separates the tool area from the inspector.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = new SheetRect(x, top, w, 2), Ink = Ink.Shade });

            // Everything beyond the tool buttons belongs to the selected item and
            // scrolls together: its editor, or the new dead reckoning fields.
            var area = InspectorArea(ui);
            // InspectorFor records which item the scroll offset belongs to.
            if (ui.InspectorFor != chart.PrimaryId)
            {
                // Another item starts the panel at the first of its details.
                ui.InspectorFor = chart.PrimaryId;
                ui.InspectorScroll = 0;
            }
            var scrolled = new List<SheetElement>();
            // Content starts 14 px below the area's top.
            float start = area.Top - 14f;
            // Lays the inspector out unscrolled into a scratch list. The value it returns is the
            // lowest y the content reached.
            float contentBottom = Inspector(scrolled, chart, ui, x, start, w);
            // Overflow is how far the content runs below the area's floor at area.Y + 8. Example:
            // content ending at y = 40 with area.Y = 52 gives 52 + 8 − 40 = 20 px of scroll.
            float maxScroll = Math.Max(0f, area.Y + 8f - contentBottom);
            // Clamped on every build, so a shorter editor or a stale offset can never scroll past
            // either end.
            ui.InspectorScroll = Math.Max(0f, Math.Min(ui.InspectorScroll, maxScroll));
            foreach (var element in scrolled)
            {
                // Scrolling adds the offset to every y, moving the content up toward the area's
                // top.
                element.Rect.Y += ui.InspectorScroll;
                // Elements partly outside the area are dropped, not clipped, with half a pixel of
                // tolerance. A control appears only when all of it fits, and an unseen control
                // cannot be clicked.
                if (element.Rect.Y < area.Y - .5f || element.Rect.Top > area.Top + .5f) continue;
                list.Add(element);
            }
            if (maxScroll > 0)
            {
                float trackX = left.Right - 11;
                float trackTop = area.Top - 4, trackHeight = area.H - 8;
                // Thumb fraction is visible height over total height. A 600 px area with 200 px of
                // scroll gives 600 / 800 = 0.75.
                float thumb = area.H / (area.H + maxScroll);
                // Position runs from 0 at the top to 1 at the end of the scroll range.
                float position = ui.InspectorScroll / maxScroll;
                ScrollBar(list, trackX, trackTop, trackHeight, thumb, position);
            }
        }

        /// <summary>Lays out everything that follows the tool buttons in the left panel.</summary>
        static float Inspector(List<SheetElement> list, ChartData chart, ChartUiState ui, float x, float top, float w)
        {
            // The art and draw tools replace the inspector entirely, whatever is selected. Draw
            // edits the pen (ui.Pen) as if it were a selected stroke.
            if (ui.Tool == "art") return Gallery(list, ui, x, top, w);
            if (ui.Tool == "draw") return ArtPanel(list, chart, ui, ui.Pen, x, top, w);
            // The dead reckoning tool puts its inputs first, and the selected item's editor
            // follows 10 px below them.
            if (ui.Tool == "dr") top = DrPanel(list, chart, ui, x, top, w) - 10f;
            // Cases are tried in order and the first matching type wins. The measure case reads
            // chart.PrimaryMeasure instead of the matched item.
            switch (chart.PrimaryItem)
            {
                case ChartMeasure _: return MeasureInspector(list, chart, ui, x, top, w);
                case ChartFeature feature: return LocationInspector(list, chart, ui, feature, x, top, w);
                case ChartRoutePoint point: return WaypointInspector(list, chart, ui, point, x, top, w);
                case ChartSavedRoute route: return SavedRouteInspector(list, chart, ui, route, x, top, w);
                case ChartSearch search: return SearchInspector(list, chart, ui, search, x, top, w);
                case ChartWind wind: return WindInspector(list, chart, ui, wind, x, top, w);
                case ChartArt art: return ArtPanel(list, chart, ui, art, x, top, w);
                case ChartNote note: return NoteInspector(list, chart, ui, note, x, top, w);
                case ChartDr position: return DrInspector(list, chart, ui, position, x, top, w);
                case ChartTrackPoint mark: return TrackInspector(list, chart, ui, mark, x, top, w);
                case ChartNavigatorFix fix: return FixInspector(list, chart, ui, fix, x, top, w);
                default:
                    // With the DR tool active and nothing selected, the DR inputs stand alone,
                    // without the "Nothing selected" title.
                    if (ui.Tool == "dr") return top;
                    list.Add(Text(x, top, w, "Nothing selected", TitleText, Ink.Muted));
                    return top - Row;
            }
        }

        /// <summary>The selection heading and its lock/delete buttons, shared by every selectable type.</summary>
        static float InspectorHeading(List<SheetElement> list, ChartData chart, float x, float top, float w,
            string eyebrow, string title, bool locked, bool lockable = true)
        {
            // With several items selected, the eyebrow becomes a count, but the title still names
            // the primary item and the buttons follow its lock state.
            bool several = chart.Selection.Count > 1;
            list.Add(Text(x, top, w, several ? chart.Selection.Count.ToString(CultureInfo.InvariantCulture) + " items selected" : eyebrow, SmallText, Ink.Muted));
            // Eyebrow row of 43 px, then a title row of ButtonHeight + 4 = 60 px before the
            // buttons.
            top -= TitleText + 3;
            list.Add(Text(x, top, w, Fit(title, w, TitleText), TitleText, Ink.Text));
            top -= ButtonHeight + 4;

            // Items that cannot be locked show only the Delete button.
            float pairWidth = (w - 14f) / 2f;
            // The label and action follow the item's state: a locked item offers Unlock, an
            // unlocked one offers Lock.
            if (lockable) list.Add(Button(new SheetRect(x, top - ButtonHeight, pairWidth, ButtonHeight), locked ? "Unlock" : "Lock", locked ? "unlock" : "lock"));
            // Delete is disabled only for a single locked item. With several selected it stays
            // enabled even if the primary one is locked. Without the lock button, Delete moves to
            // the left half but keeps half width.
            list.Add(Button(new SheetRect(lockable ? x + pairWidth + 14f : x, top - ButtonHeight, pairWidth, ButtonHeight), "Delete", locked && !several ? null : "delete"));
            return top - ButtonHeight - 12f;
        }

        /// <summary>Two fields sharing a row, one under each label. Returns where the row ends.</summary>
        static float Pair(List<SheetElement> list, ChartUiState ui, float x, float top, float w, string label1, string field1, string value1, string label2, string field2, string value2)
        {
            // Both fields take identical vertical steps, so the second call's result is where the
            // whole row ends.
            float half = (w - 14f) / 2f;
            LabelledField(list, ui, x, top, half, label1, field1, value1);
            return LabelledField(list, ui, x + half + 14f, top, half, label2, field2, value2);
        }

        /// <summary>A single field under its label. Returns where the field ends.</summary>
        static float LabelledField(List<SheetElement> list, ChartUiState ui, float x, float top, float w, string label, string field, string value, string placeholder = null)
        {
            // Label row of TitleText + 3 = 43, then a 56 px field and a 12 px gap, so each call
            // uses 111 px.
            list.Add(Text(x, top, w, label, SmallText, Ink.Muted));
            top -= TitleText + 3;
            // The field's action is "field:" plus its name, and that name also decides whether the
            // field is the focused one.
            list.Add(Field(ui, new SheetRect(x, top - ButtonHeight, w, ButtonHeight), field, value, false, placeholder));
            return top - ButtonHeight - 12f;
        }

        /// <summary>A dropdown choice with a label above it. Returns where the row ends.</summary>
        static float Choice(List<SheetElement> list, ChartUiState ui, float x, float top, float w, string label, string value, string dropdown)
        {
            list.Add(Text(x, top, w, label, SmallText, Ink.Muted));
            top -= TitleText + 3;
            // The action carries the dropdown's name after "dropdown:". DropdownPopout finds this
            // button by that action to know where to open, and the button shows pressed while its
            // dropdown is open.
            list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), value, "dropdown:" + dropdown, ui.OpenDropdown == dropdown));
            return top - ButtonHeight - 12f;
        }

        // The options of the open dropdown, as pairs of label and action, and the
        // value to show as its current choice.
        static List<KeyValuePair<string, string>> DropdownOptions(
            ChartData chart, ChartUiState ui, out string current)
        {
            // Each option pairs a label with the action it sends. current is set to the action of
            // the item's present value and is later compared exactly to tick one entry.
            var options = new List<KeyValuePair<string, string>>();
            current = null;
            var item = chart.PrimaryItem;
            switch (ui.OpenDropdown)
            {
                case "type":
                    // A rough area ticks the area option, and anything else, including a
                    // non-feature, ticks location.
                    current = item is ChartFeature kind && kind.IsArea ? "set-type:area" : "set-type:location";
                    options.Add(new KeyValuePair<string, string>("Location", "set-type:location"));
                    options.Add(new KeyValuePair<string, string>("Rough area", "set-type:area"));
                    break;
                case "size":
                    // An unset size gives "set-size:", which matches the first option, Default.
                    current = "set-size:" + ((item as ChartFeature)?.Size ?? (item as ChartNote)?.Size ?? "");
                    foreach (var size in new[] { "", "tiny", "small", "normal", "large" })
                        options.Add(new KeyValuePair<string, string>(SizeLabel(size.Length == 0 ? null : size), "set-size:" + size));
                    break;
                case "icon":
                case "note-icon":
                    // "icon" edits the selected item, while "note-icon" edits whatever note popout
                    // is open, which can be a location other than the selection.
                    var feature = (ui.OpenDropdown == "icon" ? item : chart.Item(ui.OpenNote)) as ChartFeature;
                    // With no feature found, current is just "set-icon:".
                    current = "set-icon:" + feature?.Icon;
                    foreach (var icon in ChartIcons.Ids)
                        options.Add(new KeyValuePair<string, string>(ChartIcons.Label(icon), "set-icon:" + icon));
                    break;
                case "note-color":
                case "popout-color":
                    // "note-color" edits the selected note, while "popout-color" edits the open
                    // note popout.
                    var note = (ui.OpenDropdown == "note-color" ? item : chart.Item(ui.OpenNote)) as ChartNote;
                    current = "set-color:" + note?.Color;
                    // Plain sends an empty colour. A note whose Color is null gives current
                    // "set-color:", so Plain shows as chosen.
                    options.Add(new KeyValuePair<string, string>("Plain", "set-color:"));
                    foreach (var color in ChartData.Colors)
                        options.Add(new KeyValuePair<string, string>(ColorLabel(color), "set-color:" + color));
                    break;
                case "line-color":
                    // Chart lines have no plain option, only the chart's colours.
                    current = "set-color:" + ((item as ChartLine)?.Color);
                    foreach (var color in ChartData.Colors)
                        options.Add(new KeyValuePair<string, string>(ColorLabel(color), "set-color:" + color));
                    break;
            }
            // An unknown dropdown gives an empty list, and DropdownPopout then closes it.
            return options;
        }

        public static Ink NoteInk(string color)
        {
            // Unknown or null colours are drawn on the plain sheet ink.
            switch (color)
            {
                case "red": return Ink.NoteRed;
                case "blue": return Ink.NoteBlue;
                case "green": return Ink.NoteGreen;
                default: return Ink.Sheet;
            }
        }

        public static string ColorLabel(string color)
        {
            // Capitalises the first letter, so "red" becomes "Red". A null colour reads as Plain.
            return color == null ? "Plain" : char.ToUpperInvariant(color[0]) + color.Substring(1);
        }

        /// <summary>The dropdown list, floating over the map below its trigger button.</summary>
        static void DropdownPopout(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            // Finds the trigger among the elements already built this pass, so the popout follows
            // the button wherever it was laid out. An inspector row scrolled out of view was never
            // added, so its dropdown closes.
            var trigger = list.Find(e => e.Action == "dropdown:" + ui.OpenDropdown);
            string current;
            var options = DropdownOptions(chart, ui, out current);
            // A missing trigger or an empty option list clears ui.OpenDropdown, so the dropdown
            // shuts itself instead of floating detached.
            if (trigger == null || options.Count == 0) { ui.OpenDropdown = null; return; }

            float itemHeight = Row * .9f;
            // At least 150 wide, even under a narrow trigger.
            float width = Math.Max(trigger.Rect.W, 150f);
            float height = options.Count * itemHeight + 12;
            // Kept inside the right margin: a 300 px list under a trigger at x = 1300 moves to
            // 1536 − 44 − 300 = 1192.
            float left = Math.Min(trigger.Rect.X, Width - Margin - width);
            // Opens below the trigger by default, at options × 46.8 + 12 tall. The five size
            // options give 246 px.
            float bottom = trigger.Rect.Y - 4 - height;
            if (bottom < Margin) bottom = trigger.Rect.Top + 4;   // no room below: open above
            var box = new SheetRect(left, bottom, width, height);

            // Light fill with a hairline, like the menus.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet, Overlay = true });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line, Overlay = true });

            float top = box.Top - 6;
            foreach (var option in options)
            {
                var entry = Entry(option.Key, option.Value);
                entry.Rect = new SheetRect(box.X + 6, top - itemHeight, width - 12, itemHeight);
                // The current choice is ticked by exact action match.
                entry.On = option.Value == current;
                entry.Overlay = true;
                list.Add(entry);
                top -= itemHeight;
            }
        }

        /// <summary>Wrapped text that takes as many lines as it needs, returning where it ended.</summary>
        static float Lines(List<SheetElement> list, float x, float top, float w, IEnumerable<string> lines, float size = 0f, Ink ink = Ink.Text)
        {
            // Size 0 means the default body size, 34 × 0.85 = 28.9.
            if (size == 0f) size = TextSize * .85f;
            foreach (var line in lines)
                foreach (var piece in Wrap(line, w, size))
                {
                    list.Add(Text(x, top, w, piece, size, ink));
                    // Line pitch is 1.3 × size + 2, about 39.6 px at 28.9.
                    top -= size * 1.3f + 2f;
                }
            return top - 8f;
        }

        public static string SizeLabel(string size)
        {
            // Capitalises the first letter, and a null size reads as Default.
            return size == null ? "Default" : char.ToUpperInvariant(size[0]) + size.Substring(1);
        }

        static float LocationInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartFeature feature, float x, float top, float w)
        {
            // The area test comes first, so a feature that is both an area and an encounter is
            // headed as a rough area.
            string eyebrow = feature.IsArea ? "Selected rough area" : feature.IsEncounter ? "Selected encounter" : "Selected location";
            top = InspectorHeading(list, chart, x, top, w, eyebrow, ItemName(chart, feature), feature.Locked);

            float half = (w - 14f) / 2f;
            // The type choice's returned bottom is discarded. The right-hand control in the same
            // row supplies it, and both take the same 111 px.
            Choice(list, ui, x, top, half, "Location type", feature.IsArea ? "Rough area" : "Location", "type");

            // A rough area has no size; it is a radius in nautical miles instead.
            top = feature.IsArea
                ? LabelledField(list, ui, x + half + 14f, top, half, "Radius, nm", "range", FormatNumber(feature.RangeNm))
                : Choice(list, ui, x + half + 14f, top, half, "Size", SizeLabel(feature.Size), "size");

            // Only encounters get the full-width encounter picker, which uses the "icon" dropdown.
            if (feature.IsEncounter)
                top = Choice(list, ui, x, top, w, "Encounter", ChartIcons.Label(feature.Icon), "icon");

            top = LabelledField(list, ui, x, top, w, "Name", "name", feature.Name);
            // The check sits in a Row-tall box, but the cursor moves by ButtonHeight + 4 = 60.
            list.Add(Check("Show name on chart", "show-name", feature.ShowName, new SheetRect(x, top - Row, w, Row)));
            top -= ButtonHeight + 4f;
            top = Pair(list, ui, x, top, w, "Latitude", "lat", FormatDegrees(feature.Lat), "Longitude", "lon", FormatDegrees(feature.Lon));
            top = Pair(list, ui, x, top, w, "Day", "day", feature.Day, "Time", "time", feature.Time);
            // When no island id resolves, the island is looked up in the catalogue by the
            // location's name.
            top = IslandAndBoats(list, chart, feature, IslandCatalog.Find(feature.IslandId) ?? IslandCatalog.ByName(feature.Name), feature.BoatIds, feature.ShowIsland, x, top, w);

            list.Add(Text(x, top, w, "Notes", SmallText, Ink.Muted));
            top -= TitleText + 3;
            // Notes get a fixed 170 px multiline field.
            list.Add(Field(ui, new SheetRect(x, top - 170f, w, 170f), "notes", feature.Notes, multiline: true));
            top -= 170f + 12f;

            // Encounters can also open their notes in the popout beside the pin.
            if (feature.IsEncounter) { list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Open note", "open-note")); top -= ButtonHeight + 12f; }
            return top;
        }

        /// <summary>
        /// The island drawn for this item and the boats marked there, each with
        /// the button that opens its library.
        /// </summary>
        static float IslandAndBoats(List<SheetElement> list, ChartData chart, ChartItem item, IslandCatalog.Island island, string[] boatIds, bool showIsland, float x, float top, float w)
        {
            float half = (w - 14f) / 2f;
            var names = new List<string>();
            // Unknown boat ids are skipped, so the button label counts only boats found in the
            // catalogue.
            foreach (var marking in boatIds)
            {
                var boat = BoatCatalog.Find(marking);
                if (boat != null) names.Add(boat.Name);
            }

            list.Add(Text(x, top, half, "Island", SmallText, Ink.Muted));
            list.Add(Text(x + half + 14f, top, half, "Boats", SmallText, Ink.Muted));
            top -= TitleText + 3;
            // Both buttons open their libraries. The labels summarise the choice: "Choose boats",
            // a single name, or a count such as "3 boats".
            list.Add(Button(new SheetRect(x, top - ButtonHeight, half, ButtonHeight), island?.Name ?? "Choose island", "library"));
            list.Add(Button(new SheetRect(x + half + 14f, top - ButtonHeight, half, ButtonHeight),
                names.Count == 0 ? "Choose boats" : names.Count == 1 ? names[0] : names.Count + " boats", "boats"));
            top -= ButtonHeight + 6f;

            // The outline toggle appears only when there is an island to outline.
            if (island != null)
            {
                list.Add(Check("Show island outline", "show-island", showIsland, new SheetRect(x, top - Row, w, Row)));
                top -= Row;
            }
            return top - 8f;
        }

        static float MeasureInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, float x, float top, float w)
        {
            // A kept line is a ChartLine and gets a colour choice. A live measure gets the keep
            // button instead.
            ChartMeasure line = chart.PrimaryMeasure;
            var kept = line as ChartLine;
            top = InspectorHeading(list, chart, x, top, w, kept == null ? "Measure line" : "Kept line",
                kept == null ? "Measured distance" : ColorLabel(kept.Color) + " line", line.Locked);

            // Time is distance over the measure speed, so 70 nm at 5 kn shows 14h 00m. A zero
            // speed gives infinity, which FormatDuration prints as a dash.
            double nm = MeasureNm(line);
            top = Lines(list, x, top, w, new[] { "Distance  " + FormatNm(nm) + " nm", "Bearing  " + FormatBearing(MeasureBearing(line)),
                "Time  " + FormatDuration(nm / chart.MeasureSpeedKn) + " at " + chart.MeasureSpeedKn.ToString("0.#", CultureInfo.InvariantCulture) + " kn" }, TextSize * .9f);

            float half = (w - 14f) / 2f;
            // The colour choice shares the row with the speed field. Only the field's bottom is
            // used, since both are the same height.
            if (kept != null) Choice(list, ui, x + half + 14f, top, half, "Colour", ColorLabel(kept.Color), "line-color");
            top = LabelledField(list, ui, x, top, half, "Speed (kn)", "speed", chart.MeasureSpeedKn.ToString("0.#", CultureInfo.InvariantCulture));
            if (kept == null)
            {
                list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Keep as a chart line", "keep-measure"));
                top -= ButtonHeight + 12f;
            }
            return top;
        }

        static float WaypointInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartRoutePoint point, float x, float top, float w)
        {
            // A waypoint belongs either to a saved route or to the route being plotted. Numbering
            // and legs come from whichever list holds it.
            var saved = chart.SavedRouteOf(point);
            var points = saved?.Points ?? chart.Route;
            top = InspectorHeading(list, chart, x, top, w, saved != null ? "Saved route waypoint" : "Selected waypoint", "Edit route point", point.Locked);
            top = LabelledField(list, ui, x, top, w, "Label", "name", point.Name, "Optional");
            top = Pair(list, ui, x, top, w, "Latitude", "lat", FormatDegrees(point.Lat), "Longitude", "lon", FormatDegrees(point.Lon));
            top = Pair(list, ui, x, top, w, "Day", "day", point.Day, "Time", "time", point.Time);
            list.Add(Text(x, top, w, "Notes", SmallText, Ink.Muted));
            top -= TitleText + 3;
            list.Add(Field(ui, new SheetRect(x, top - 130f, w, 130f), "notes", point.Notes, multiline: true, placeholder: "Landmarks, timing, hazards…"));
            top -= 130f + 12f;

            // If the point is not in that list, IndexOf gives −1. The header then reads "Waypoint
            // 0 of n" and neither leg is added.
            int index = points.IndexOf(point);
            var info = new List<string> { "Waypoint " + (index + 1) + " of " + points.Count };
            // Example: the third waypoint (index 2) shows the leg from waypoint 2 and, if it is
            // not last, the leg to waypoint 4.
            if (index > 0) info.Add("From waypoint " + index + ": " + LegText(points[index - 1].At, point.At));
            if (index >= 0 && index < points.Count - 1) info.Add("To waypoint " + (index + 2) + ": " + LegText(point.At, points[index + 1].At));
            top = Lines(list, x, top, w, info);
            // Selects the whole saved route by sending "item:" with the route's id.
            if (saved != null) { list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Select the whole route", "item:" + saved.Id)); top -= ButtonHeight + 12; }
            return top;
        }

        /// <summary>
        /// Distance and bearing come from ChartGeometry, shown as whole miles and a three-digit
        /// bearing with its compass point.
        /// </summary>
        static string LegText(GeoPoint a, GeoPoint b) { return FormatNm(ChartGeometry.DistanceNm(a, b)) + " nm · " + FormatBearing(ChartGeometry.Bearing(a, b)); }
        static List<GeoPoint> PointsOf(List<ChartRoutePoint> points) { return points.ConvertAll(p => p.At); }

        static float SavedRouteInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartSavedRoute route, float x, float top, float w)
        {
            // A route counts as locked only when every point is locked. An empty route counts as
            // locked, because TrueForAll is true on an empty list.
            bool locked = route.Points.TrueForAll(p => p.Locked);
            top = InspectorHeading(list, chart, x, top, w, "Saved route", "Edit saved route", locked);
            top = LabelledField(list, ui, x, top, w, "Name", "name", route.Name);
            list.Add(Check("Show on chart", "route-visible", !route.Hidden, new SheetRect(x, top - Row, w, Row)));
            top -= ButtonHeight + 4;
            double nm = ChartGeometry.TotalNm(PointsOf(route.Points));
            // Passage time uses the route speed chart.SpeedKn, not the measure speed.
            top = Lines(list, x, top, w, new[] { route.Points.Count + " waypoints · " + FormatNm(nm) + " nm", "Passage " + FormatDuration(nm / chart.SpeedKn) + " at " + FormatNumber(chart.SpeedKn) + " kn" });
            list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Add waypoints", "extend-route"));
            top -= ButtonHeight + 12;
            return Lines(list, x, top, w, new[] { "Drag the route to move it, or click one of its waypoints to edit that point. Add waypoints continues the route from its last one." }, HintText, Ink.Muted);
        }

        static float SearchInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartSearch search, float x, float top, float w)
        {
            top = InspectorHeading(list, chart, x, top, w, "Selected search area", "Edit search area", search.Locked);
            // The search's Label is edited through the shared "name" field.
            top = LabelledField(list, ui, x, top, w, "Looking for", "name", search.Label, "Mission destination");
            list.Add(Text(x, top, w, "Given from", SmallText, Ink.Text));
            top -= TitleText + 5;
            top = Pair(list, ui, x, top, w, "Latitude", "lat", FormatDegrees(search.Lat), "Longitude", "lon", FormatDegrees(search.Lon));
            // Direction is shown as compass text from ChartGeometry.FormatDirection.
            top = Pair(list, ui, x, top, w, "Direction", "bearing", ChartGeometry.FormatDirection(search.Bearing), "Distance nm", "distance", FormatNumber(search.DistanceNm));
            top = Pair(list, ui, x, top, w, "Direction ± °", "spread", FormatNumber(search.SpreadDeg), "Distance ± %", "tolerance", FormatNumber(search.TolerancePct));
            top = IslandAndBoats(list, chart, search, IslandCatalog.Find(search.IslandId), search.BoatIds, search.ShowIsland, x, top, w);
            // SearchExtent gives the inner and outer distances and the widest span of the area.
            // Its point output is not needed here.
            ChartGeometry.SearchExtent(search, out double inner, out double outer, out GeoPoint _, out double maxWidth);
            return Lines(list, x, top, w, new[] { ChartGeometry.FormatDirection(search.Bearing) + " · " + FormatNm(search.DistanceNm) + " nm",
                FormatNm(inner) + " to " + FormatNm(outer) + " nm out, up to " + FormatNm(maxWidth) + " nm wide" });
        }

        static float WindInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartWind wind, float x, float top, float w)
        {
            top = InspectorHeading(list, chart, x, top, w, "Selected wind", "Edit wind indicator", wind.Locked);
            top = LabelledField(list, ui, x, top, w, "Label", "name", wind.Label);
            top = Pair(list, ui, x, top, w, "Latitude", "lat", FormatDegrees(wind.Lat), "Longitude", "lon", FormatDegrees(wind.Lon));
            // The placeholder shows the two forms of direction the field displays: a compass
            // letter or a three-digit bearing.
            top = LabelledField(list, ui, x, top, w, "Wind flows toward", "bearing", ChartGeometry.FormatDirection(wind.Bearing), "E or 090");
            top = Pair(list, ui, x, top, w, "Day", "day", wind.Day, "Time", "time", wind.Time);
            return Lines(list, x, top, w, new[] { "The arrow points in the direction the wind is blowing toward." }, HintText, Ink.Muted);
        }

        static float Gallery(List<SheetElement> list, ChartUiState ui, float x, float top, float w)
        {
            // Two buttons split the width with a 10 px gap.
            float half = (w - 10) / 2;
            top -= ButtonHeight;
            // Refresh shows pressed while ui.FlashAction equals its action.
            list.Add(Button(new SheetRect(x, top, half, ButtonHeight), "Refresh", "gallery:refresh", ui.FlashAction == "gallery:refresh"));
            // The label shows the current picture quality, and the same action switches it.
            list.Add(Button(new SheetRect(x + half + 10, top, half, ButtonHeight), ui.HighQuality ? "1024 px" : "512 px", "gallery:quality"));
            // Previous and Next appear only when there is more than one art file.
            if (ui.ArtFiles.Length > 1)
            {
                top -= 48;
                var previous = Button(new SheetRect(x, top, half, 40), "Previous", "gallery:prev", ui.FlashAction == "gallery:prev");
                var next = Button(new SheetRect(x + half + 10, top, half, 40), "Next", "gallery:next", ui.FlashAction == "gallery:next");
                previous.Size = next.Size = HintText;
                list.Add(previous);
                list.Add(next);
            }
            // Each message line takes a full Row, with its text placed 10 px below that row's top.
            foreach (var line in Wrap(ui.ArtMessage, w, SmallText)) { top -= Row; list.Add(Text(x, top + Row - 10, w, line, SmallText, Ink.Text)); }
            // Previews need a pending picture. The layout depends on which neighbours exist.
            if (ui.Pending != null)
            {
                if (ui.ArtPrev != null && ui.ArtNext != null)
                {
                    // With both neighbours, three previews stack: a 96 px previous, a 156 px
                    // current framed in accent ink, and a 96 px next. The steps of 106, 164 and
                    // 104 add the gaps between them.
                    top -= 106;
                    var before = new SheetRect(x, top, w, 96);
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Preview, Rect = before, Preview = ui.ArtPrev, Ink = Ink.Muted, Action = "gallery:prev" });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = before, Ink = Ink.Line });
                    top -= 164;
                    var current = new SheetRect(x, top, w, 156);
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = current, Ink = Ink.Shade });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Preview, Rect = current, Preview = ui.Pending.Asset });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = current, Ink = Ink.Accent });
                    top -= 104;
                    var after = new SheetRect(x, top, w, 96);
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Preview, Rect = after, Preview = ui.ArtNext, Ink = Ink.Muted, Action = "gallery:next" });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = after, Ink = Ink.Line });
                }
                else if (ui.ArtNext != null)
                {
                    // With only a next picture, the current preview grows to 165 px and the next
                    // one to 115 px.
                    top -= 175;
                    var current = new SheetRect(x, top, w, 165);
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = current, Ink = Ink.Shade });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Preview, Rect = current, Preview = ui.Pending.Asset });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = current, Ink = Ink.Accent });
                    top -= 123;
                    var after = new SheetRect(x, top, w, 115);
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Preview, Rect = after, Preview = ui.ArtNext, Ink = Ink.Muted, Action = "gallery:next" });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = after, Ink = Ink.Line });
                }
                else
                {
                    // A lone picture gets a single 180 px preview.
                    top -= 190;
                    var preview = new SheetRect(x, top, w, 180);
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = preview, Ink = Ink.Shade });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Preview, Rect = preview, Preview = ui.Pending.Asset });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = preview, Ink = Ink.Accent });
                }
            }
            return top;
        }

        /// <summary>
        /// The brush picker: group buttons in pairs, then the brushes of the
        /// chosen group, each with a favourite toggle.
        /// </summary>
        static float BrushLibrary(List<SheetElement> list, ChartUiState ui, ChartArt art, float x, float top, float w)
        {
            // Each brush row is a pick button sampled with the art's own settings, plus a +/−
            // favourite toggle at the right. A row uses 64 px (56 + 8).
            void RowFor(Brush brush)
            {
                top -= ButtonHeight;
                // The pick button is w − 66 wide and the toggle 56, so 10 px separate them. The
                // brush matching art.Style shows pressed.
                var pick = Button(new SheetRect(x, top, w - 66, ButtonHeight), brush.Name, "brush:" + brush.Id, brush.Id == art.Style);
                pick.Sample = art;
                pick.SampleBrush = brush;
                list.Add(pick);
                bool kept = ui.Favourites.Contains(brush.Id);
                list.Add(Button(new SheetRect(x + w - ButtonHeight, top, ButtonHeight, ButtonHeight), kept ? "-" : "+",
                    "favourite:" + brush.Id, kept));
                top -= 8;
            }

            // The Favourites group button exists only once something has been favourited.
            if (ui.Favourites.Count > 0)
            {
                top -= ButtonHeight;
                list.Add(Button(new SheetRect(x, top, w, ButtonHeight), "Favourites", "brush-group:Favourites",
                    ui.BrushGroup == "Favourites"));
                top -= 8;
            }

            // Group buttons go two per row in columns (w − 8) / 2 wide.
            float halfW = (w - 8) / 2;
            int n = 0;
            string current = null;
            // A group button is added each time the group changes from the previous brush, so a
            // group whose brushes are not adjacent in Brush.All gets more than one button.
            foreach (var brush in Brush.All)
            {
                if (current != brush.Group)
                {
                    current = brush.Group;
                    // The cursor drops a row only before a left-hand button. Buttons sit 8 px
                    // above the cursor.
                    if (n == 0) top -= BoatRow;
                    list.Add(Button(new SheetRect(x + n * (halfW + 8), top + 8, halfW, ButtonHeight), current,
                        "brush-group:" + current, ui.BrushGroup == current));
                    // Alternates between column 0 and column 1.
                    n = 1 - n;
                }
            }

            // Favourites are listed in ui.Favourites order. Other groups list their brushes in
            // catalogue order.
            if (ui.BrushGroup == "Favourites")
            {
                foreach (var id in ui.Favourites) RowFor(Brush.Find(id));
            }
            else foreach (var brush in Brush.All)
            {
                if (ui.BrushGroup == brush.Group) RowFor(brush);
            }

            return top;
        }

        static float ArtPanel(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartArt art, float x, float top, float w)
        {
            // A full-width button followed by a 10 px gap.
            void ActionRow(string title, string action, bool on = false)
            {
                top -= ButtonHeight;
                list.Add(Button(new SheetRect(x, top, w, ButtonHeight), title, action, on));
                top -= 10;
            }

            // The pen is edited without a heading, since it is not a chart item. Its first row
            // toggles the eraser.
            if (art == ui.Pen)
            {
                ActionRow(ui.Eraser ? "Eraser on - use pen" : "Erase strokes", "art:erase", ui.Eraser);
            }
            else top = InspectorHeading(list, chart, x, top, w, "Selected", art.IsStroke ? "Stroke" : "Artwork", art.Locked);

            // Name, style and pinning apply only to artwork, not strokes.
            if (!art.IsStroke)
            {
                top = LabelledField(list, ui, x, top, w, "Name", "art-name", art.Name);
                ActionRow("Style - " + art.Style, "art:style");
                ActionRow(art.Fixed ? "Pinned to view" : "Pin to view", "art:fixed", art.Fixed);
            }
            // While the eraser is on, only its radius follows, and the rest of the pen's settings
            // are hidden.
            if (art == ui.Pen && ui.Eraser)
                return LabelledField(list, ui, x, top, w, "Eraser radius (1-60)", "art-reach", FormatNumber(ui.EraserRadius));

            // Strokes and ink-style artwork take a colour. The hex field comes first, then a row
            // of quick swatches.
            if (art.IsStroke || art.Style == "ink")
            {
                top = LabelledField(list, ui, x, top, w, "Colour (hex)", "art-color", art.Color);
                // Seven fixed swatches split the width evenly with 6 px between them. Each sends
                // "tint:" plus its hex code.
                var colours = new[] { "#382718", "#ba362a", "#d88024", "#267247", "#2360a6", "#7c488d", "#ffffff" };
                top -= 45;
                for (int i = 0; i < colours.Length; i++)
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Swatch, Text = colours[i], Action = "tint:" + colours[i],
                        Rect = new SheetRect(x + i * w / colours.Length, top, w / colours.Length - 6, TitleText) });
                top -= 12;
            }
            // Only strokes have a thickness.
            if (art.IsStroke) top = LabelledField(list, ui, x, top, w, "Thickness (1-40)", "art-width", FormatNumber(art.Width));
            top = LabelledField(list, ui, x, top, w, "Opacity (%)", "art-opacity", FormatNumber(art.Opacity));
            // The opacity slider is hidden while locked. Its Fraction is opacity over 100, so 75
            // becomes 0.75.
            if (!art.Locked)
            {
                top -= TitleText;
                var slider = Button(new SheetRect(x, top, w, TitleText), "", "opacity");
                slider.Fraction = (float)(art.Opacity / 100d);
                list.Add(slider);
                top -= 10;
            }

            if (art.IsStroke)
            {
                var brush = Brush.Find(art.Style);
                top -= 82;
                // A frameless, actionless button that previews the current brush using the art's
                // settings.
                var style = Button(new SheetRect(x, top, w, 82), "Brush - " + (brush?.Name ?? art.Style), null);
                style.Frameless = true;
                style.Sample = art;
                list.Add(style);
                top -= 10;
                // Locked strokes stop after the brush preview. Unlocked ones end with the brush
                // library.
                if (!art.Locked) return BrushLibrary(list, ui, art, x, top, w);
            }
            // Rotation and duplication apply only to artwork.
            if (!art.IsStroke)
            {
                top = LabelledField(list, ui, x, top, w, "Rotation (degrees)", "art-rotation", FormatNumber(art.Rotation));
                ActionRow("Duplicate image", "art:copy");
            }
            return top;
        }

        static float NoteInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartNote note, float x, float top, float w)
        {
            top = InspectorHeading(list, chart, x, top, w, "Selected note", "Note", note.Locked);
            top = LabelledField(list, ui, x, top, w, "Name", "name", note.Name, "Optional");
            // Size and colour share a row. Only the colour choice's bottom is used, since both are
            // the same height.
            Choice(list, ui, x, top, (w - 14f) / 2f, "Size", SizeLabel(note.Size), "size");
            top = Choice(list, ui, x + (w - 14f) / 2f + 14f, top, (w - 14f) / 2f, "Colour", ColorLabel(note.Color), "note-color");
            top = Pair(list, ui, x, top, w, "Latitude", "lat", FormatDegrees(note.Lat), "Longitude", "lon", FormatDegrees(note.Lon));
            top = Pair(list, ui, x, top, w, "Day", "day", note.Day, "Time", "time", note.Time);
            list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Open note", "open-note"));
            return top - ButtonHeight - 12f;
        }

        static float DrInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartDr position, float x, float top, float w)
        {
            // DR positions have no lock button, and their Delete stays enabled because locked is
            // passed as false.
            top = InspectorHeading(list, chart, x, top, w, "Dead reckoning", "DR position", false, lockable: false);
            top = LabelledField(list, ui, x, top, w, "Name", "name", position.Label, "Optional");
            // Distance is speed × hours, so 6 kn for 2.5 h gives 15 nm. An empty FromLabel reads
            // as "the start".
            var lines = new List<string>
            {
                FormatBearing(position.Course) + " at " + FormatNumber(position.SpeedKn) + " kn for " + FormatDuration(position.Hours),
                FormatNm(position.SpeedKn * position.Hours) + " nm from " + (position.FromLabel.Length > 0 ? position.FromLabel : "the start"),
                "May be off by " + FormatNm(position.SigmaNm) + " nm (" + FormatNumber(position.Percent) + "%)"
            };
            // A game time, when present, is added with its first letter capitalised.
            if (position.T.HasValue)
            {
                string when = ChartGeometry.FormatGameTime(position.T);
                lines.Add(char.ToUpperInvariant(when[0]) + when.Substring(1));
            }
            top = Lines(list, x, top, w, lines);
            list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Start dead reckoning here", "reckon-from"));
            return top - ButtonHeight - 12f;
        }

        public static DrStart ReckoningStart(ChartData chart, ChartUiState ui)
        {
            // A position picked on the chart with the DR tool overrides everything else.
            if (ui.DrPicked != null) return ui.DrPicked;
            ChartTrackPoint recorded = null;
            // Walks the track backwards for the newest recorded or manual point. Points from other
            // sources are ignored.
            for (int i = chart.Track.Count - 1; i >= 0; i--)
                if (chart.Track[i].Source == "voyage" || chart.Track[i].Source == "manual") { recorded = chart.Track[i]; break; }
            ChartDr dr = null;
            // Keeps the latest-timed DR position. An untimed position always replaces the current
            // pick, and an untimed pick is replaced by anything, so when times are missing the
            // later entry in the list wins.
            foreach (var position in chart.DrPositions)
                if (dr == null || !position.T.HasValue || !dr.T.HasValue || position.T >= dr.T) dr = position;
            // The track point wins when there is no DR, when the DR is untimed, or when the track
            // point is timed no earlier than the DR. A timed DR beats an untimed track point.
            // Example: a track point at 14:00 beats a DR at 12:00.
            if (recorded != null && (dr == null || !dr.T.HasValue || (recorded.HasTime && recorded.T.Value >= dr.T.Value)))
            {
                string when = recorded.HasTime ? ", " + ChartGeometry.FormatGameTime(recorded.T) : "";
                return new DrStart { Lat = recorded.Lat, Lon = recorded.Lon, T = recorded.T, Label = "Your latest recorded position" + when };
            }
            // Null when there is neither, which DrPanel turns into a prompt to click the chart.
            if (dr == null) return null;
            string drWhen = dr.T.HasValue ? ", " + ChartGeometry.FormatGameTime(dr.T) : "";
            // Only a DR start carries a SigmaNm; a track start leaves it unset.
            return new DrStart { Lat = dr.Lat, Lon = dr.Lon, SigmaNm = dr.SigmaNm, T = dr.T, Label = "Your latest DR position" + drWhen };
        }

        static float TrackInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartTrackPoint point, float x, float top, float w)
        {
            // Manual positions are named by Source. Other points are named by IsManual.
            string kind = point.Source == "manual" ? "Manual position" : point.IsManual ? "Recorded mark" : "Recorded position";
            top = InspectorHeading(list, chart, x, top, w, "Track", kind, point.Locked);
            // Three decimals with hemisphere letters, where zero counts as north and east.
            var lines = new List<string> {
                Math.Abs(point.Lat).ToString("0.000", CultureInfo.InvariantCulture) + "° " + (point.Lat < 0 ? "S" : "N") + " · "
                + Math.Abs(point.Lon).ToString("0.000", CultureInfo.InvariantCulture) + "° " + (point.Lon < 0 ? "W" : "E")
            };
            if (point.Day.Length > 0 || point.Time.Length > 0) lines.Add((point.Day.Length > 0 ? "Day " + point.Day : "")
                + (point.Time.Length > 0 ? " · " + point.Time : ""));
            if (point.Boat.Length > 0) lines.Add("Boat: " + point.Boat);
            if (point.Knots.HasValue || point.Course.HasValue)
            {
                string knots = point.Knots.HasValue ? FormatNumber(point.Knots.Value) + " kn" : "";
                string course = point.Course.HasValue ? FormatBearing(point.Course.Value) : "";
                // Knots and course are joined with a dot only when both exist. Otherwise whichever
                // is present stands alone.
                lines.Add(knots.Length > 0 && course.Length > 0 ? knots + " · " + course : knots + course);
            }
            if (point.WindDeg.HasValue)
            {
                string speed = point.WindKnots.HasValue ? " · " + FormatNumber(point.WindKnots.Value) + " kn" : "";
                lines.Add("Wind toward " + ChartGeometry.FormatDirection(point.WindDeg.Value) + speed);
            }
            if (point.Hull.HasValue) lines.Add("Hull damage: " + FormatNumber(point.Hull.Value) + "%");
            top = Lines(list, x, top, w, lines.ToArray());
            // Counting elapsed time from here lets the comparison line up at the same moments.
            if (point.Source == "voyage" && point.HasTime)
            {
                // The button shows pressed when this point is already the comparison origin.
                bool isOrigin = chart.CompareStartId == point.Id;
                list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight),
                    isOrigin ? "Elapsed time starts here" : "Count elapsed time from here", "voyage-compare-start", isOrigin));
                top -= ButtonHeight + 10f;
            }
            return top;
        }

        static float FixInspector(List<SheetElement> list, ChartData chart, ChartUiState ui, ChartNavigatorFix fix, float x, float top, float w)
        {
            // The fix's Tool string serves as its title. Fixes cannot be locked.
            top = InspectorHeading(list, chart, x, top, w, "Navigator fix", fix.Tool, false, lockable: false);
            var lines = new List<string>();
            // Only the coordinates the fix has are shown.
            if (fix.HasLat) lines.Add("Latitude: " + Math.Abs(fix.FixLat.Value).ToString("0.00", CultureInfo.InvariantCulture) + "° " + (fix.FixLat.Value < 0 ? "S" : "N"));
            if (fix.HasLon) lines.Add("Longitude: " + Math.Abs(fix.FixLon.Value).ToString("0.00", CultureInfo.InvariantCulture) + "° " + (fix.FixLon.Value < 0 ? "W" : "E"));
            // The error is always listed, even when neither coordinate is.
            lines.Add("Error: ±" + FormatNumber(fix.Error) + "°");
            if (fix.Day.Length > 0 || fix.Time.Length > 0) lines.Add((fix.Day.Length > 0 ? "Day " + fix.Day : "") + (fix.Time.Length > 0 ? " · " + fix.Time : ""));
            if (fix.Navigator.Length > 0) lines.Add("Navigator: " + fix.Navigator);
            if (fix.Boat.Length > 0) lines.Add("Boat: " + fix.Boat);
            top = Lines(list, x, top, w, lines.ToArray());
            var label = Check("Show label", "fix-label", fix.ShowLabel);
            label.Rect = new SheetRect(x, top - Row, w, Row);
            list.Add(label);
            // The check box is Row tall, but the cursor moves by BarHeight.
            top -= BarHeight;
            return top;
        }

        static float DrPanel(List<SheetElement> list, ChartData chart, ChartUiState ui, float x, float top, float w)
        {
            // The dead reckoning tool's inputs live in the left panel, where tools belong.
            list.Add(Text(x, top, w, "Dead reckoning", TitleText, Ink.Text)); top -= ButtonHeight;
            // Hint text sized and muted like the tool hints.
            top = Lines(list, x, top, w, new[] { "Find where you are now from a previous position, your compass course, chip log speed and time sailed." }, HintText, Ink.Muted);

            list.Add(Text(x, top, w, "Starting position", SmallText, Ink.Muted));
            top -= TitleText + 1;
            // Shows where reckoning would start, from ReckoningStart, or a prompt when there is
            // none.
            var start = ReckoningStart(chart, ui);
            top = Lines(list, x, top, w, new[] { start != null ? start.Label : "No position yet. Click the chart to choose where you are." });
            // Offered only after a chart pick, and only when there is a DR position or a recorded
            // or manual track point for ReckoningStart to fall back on.
            if (ui.DrPicked != null && (chart.DrPositions.Count > 0 || chart.Track.Exists(p => p.Source == "voyage" || p.Source == "manual")))
            {
                list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Use your latest position", "dr-latest"));
                top -= ButtonHeight + 12f;
            }

            // The fields show the raw strings held in ChartUiState, as typed.
            top = Pair(list, ui, x, top, w, "Course", "dr-course", ui.DrCourse, "Speed, knots", "dr-speed", ui.DrSpeed);
            top = Pair(list, ui, x, top, w, "Hours sailed", "dr-hours", ui.DrHours, "Error, %", "dr-percent", ui.DrPercent);
            top = Pair(list, ui, x, top, w, "Start day", "dr-day", ui.DrDay, "Start time", "dr-time", ui.DrTime);

            list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Plot DR position", "dr-plot"));
            top -= ButtonHeight + 10f;
            // Any DR message is shown in accent ink below the plot button.
            if (ui.DrMessage != null) top = Lines(list, x, top, w, new[] { ui.DrMessage }, HintText, Ink.Accent);

            // A divider separating the DR inputs from the selected item's editor below.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = new SheetRect(x, top, w, 2), Ink = Ink.Shade });
            return top - 14f;
        }

        /// <summary>True while the panel is over the map; shared by the drawing and by clicks, which must hit what is drawn.</summary>
        public static bool RouteSummaryShown(ChartData chart, ChartUiState ui)
        {
            // Shown while the routes layer is on and either a route is being plotted or the route
            // tool is active without extending a saved route.
            return chart.Layer("routes") && (chart.Route.Count > 0 || (ui.Tool == "route" && ui.ExtendingRoute == null));
        }

        static void RouteSummary(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            // Also hidden under the libraries and the comparison overlay, which cover the map.
            if (!RouteSummaryShown(chart, ui) || ui.LibraryOpen || ui.BoatsOpen || ui.CompareOpen) return;
            var map = Map(chart);
            float width = 360f, height = 242f;
            // Sits at the map's bottom-left, 14 px in from each edge.
            var box = new SheetRect(map.X + 14f, map.Y + 14f, width, height);
            // Everything added from here on is flagged Overlay at the end.
            int firstElement = list.Count;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line });

            float x = box.X + 14;
            // Content width is 360 − 28 = 332.
            float w = width - GridLabel;
            float y = box.Top - 8;
            double nm = ChartGeometry.TotalNm(PointsOf(chart.Route));
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, y - Row, w, Row), Text = "Route", Size = SmallText, Ink = Ink.Muted, Center = false });
            // Re-centres the title on the middle of the first row with a text-height box: Row / 2
            // = 26 down, then 0.65 × 30 = 19.5 further, in a box 39 px tall.
            float y0 = y - Row / 2 - SmallText * .65f;
            list[list.Count - 1].Rect = new SheetRect(x, y0, w, SmallText * 1.3f);
            // The total distance is right-aligned in the same row.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, y - Row, w, Row), Text = FormatNm(nm) + " nm", Size = SmallText, Ink = Ink.Text, Right = true });
            y -= Row;

            float two = (w - 14f) / 2f;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, y - Row / 2 - SmallText * .65f, two, SmallText * 1.3f), Text = "Speed kn", Size = SmallText, Ink = Ink.Muted });
            // The speed field uses Margin (44) as its height.
            list.Add(Field(ui, new SheetRect(x + two + 14f, y - Row + 4, two, Margin), "route-speed", FormatNumber(chart.SpeedKn), false));
            y -= Row;

            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, y - Row / 2 - SmallText * .65f, two, SmallText * 1.3f), Text = "Passage", Size = SmallText, Ink = Ink.Muted });
            // Passage time is route distance over route speed. An empty route gives 0, which
            // prints as a dash.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, y - Row, w, Row), Text = FormatDuration(nm / chart.SpeedKn), Size = SmallText, Ink = Ink.Text, Right = true });
            y -= Row + 8;

            // Save and Clear are disabled while the route is empty.
            list.Add(Button(new SheetRect(x, y - ButtonHeight, two, ButtonHeight), "Save", chart.Route.Count > 0 ? "save-route" : null));
            list.Add(Button(new SheetRect(x + two + 14f, y - ButtonHeight, two, ButtonHeight), "Clear", chart.Route.Count > 0 ? "clear-route" : null));
            // Flagging every element as overlay makes the summary's fill block clicks to the map
            // beneath it.
            for (int i = firstElement; i < list.Count; i++) list[i].Overlay = true;
        }

        /// <summary>Where a note popout sits beside its pin, or inside the map near an edge.</summary>
        public static SheetRect NoteBox(ChartData chart, ChartItem item)
        {
            var map = Map(chart);
            // Projects the item's position onto the sheet within the current map rect.
            chart.ToSheet(map, item.Lon, item.Lat, out double sx, out double sy);
            // A fixed size with room for the note's text.
            float width = 500f, height = 400f;
            // The box starts 34 px right of the pin and is centred vertically on it.
            float x = (float)sx + 34f, y = (float)sy - height / 2;
            // Flips to the left of the pin if it would run past the map. Example: a pin at x 1100
            // in a map ending at 1176 gives 1134 + 500, which is too far, so x becomes 1100 − 534
            // = 566.
            if (x + width > map.Right - 10) x = (float)sx - 34f - width;
            // Then clamps inside the map with a 10 px margin on every side.
            x = Math.Max(map.X + 10, Math.Min(x, map.Right - 10 - width));
            y = Math.Max(map.Y + 10, Math.Min(y, map.Top - 10 - height));
            return new SheetRect(x, y, width, height);
        }

        static void NotePopout(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            var item = chart.Item(ui.OpenNote);
            // Shows only for a note or a location, and never over a library or the comparison
            // overlay.
            if (!(item is ChartNote) && !(item is ChartFeature) || ui.LibraryOpen || ui.BoatsOpen || ui.CompareOpen) return;
            var box = NoteBox(chart, item);
            int firstElement = list.Count;
            // Paper in the note's own colour, with a hairline.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = NoteInk((item as ChartNote)?.Color) });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line });
            float x = box.X + 14;
            float width = box.W - GridLabel;
            float top = box.Top - 14;
            string name = item is ChartNote note ? note.Name : ((ChartFeature)item).Name;
            // Notes edit their colour here. Locations edit their icon and get a wider picker.
            bool editable = item is ChartNote;
            float pickerWidth = editable ? 120f : 190f;
            // The content is 500 − 28 = 472 wide. A note's title field is 472 − 120 − 116 − 20 =
            // 216, and a location's is 146.
            float fieldWidth = width - pickerWidth - 116 - 20;
            list.Add(Field(ui, new SheetRect(x, top - ButtonHeight, fieldWidth, ButtonHeight), "note-title", name, false, placeholder: "Note"));
            list.Add(Button(new SheetRect(x + fieldWidth + 10, top - ButtonHeight, pickerWidth, ButtonHeight),
                editable ? ColorLabel((item as ChartNote)?.Color) : (ChartIcons.Label(((ChartFeature)item).Icon) ?? "Location"),
                editable ? "dropdown:popout-color" : "dropdown:note-icon", ui.OpenDropdown == (editable ? "popout-color" : "note-icon")));
            list.Add(Button(new SheetRect(x + width - 116, top - ButtonHeight, 116, ButtonHeight), "Close", "close-note"));
            top -= ButtonHeight + 12;
            string noteText = item is ChartNote noteItem ? noteItem.Text : ((ChartFeature)item).Notes;
            list.Add(Field(ui, new SheetRect(x, box.Y + 14, width, top - box.Y - 14), "note-text",
                ui.OpenDropdown == "popout-color" || ui.OpenDropdown == "note-icon" ? "" : noteText, multiline: true));
            // Overlay flags make the popout's fill block clicks to the map beneath.
            for (int i = firstElement; i < list.Count; i++) list[i].Overlay = true;
        }

        /// <summary>The name listed for a chart item; blank ones are shown as what they are.</summary>
        public static string ItemName(ChartData chart, ChartItem item)
        {
            switch (item)
            {
                case ChartFeature feature:
                    if (feature.Name.Length > 0) return feature.Name;
                    if (feature.IsArea) return "Rough area";
                    return feature.IsEncounter ? ChartIcons.Label(feature.Icon) : "Unnamed location";
                case ChartRoutePoint point:
                    if (point.Name.Length > 0) return point.Name;
                    // Unnamed waypoints are numbered by their place in the live route or their
                    // saved route. If no route holds them, the index defaults to 0 and they read
                    // Waypoint 1.
                    var points = chart.Route.Contains(point) ? chart.Route : chart.SavedRouteOf(point)?.Points;
                    return "Waypoint " + ((points?.IndexOf(point) ?? 0) + 1);
                case ChartSavedRoute route: return route.Name;
                case ChartLine line: return ColorLabel(line.Color) + " line";
                case ChartMeasure _: return "Measure line";
                case ChartWind wind: return wind.Label.Length > 0 ? wind.Label : "Wind toward " + ChartGeometry.FormatDirection(wind.Bearing);
                case ChartSearch search: return search.Label.Length > 0 ? search.Label : "Search area";
                case ChartArt art: return art.IsStroke ? "Stroke " + art.Color : (art.Name.Length > 0 ? art.Name : "Artwork");
                case ChartNote note:
                    if (note.Name.Length > 0) return note.Name;
                    // An unnamed note is listed by its first text line, or as "Note" when that
                    // line is blank.
                    string first = note.Text.Split('\n')[0].Trim();
                    return first.Length > 0 ? first : "Note";
                case ChartDr position: return position.Label.Length > 0 ? position.Label : "DR position";
                // Manual positions have a fixed name. Marks show their day when they have one.
                case ChartTrackPoint point: return point.Source == "manual" ? "Manual position" : point.Day.Length > 0 ? "Mark · Day " + point.Day : "Recorded mark";
                // A fix is named by its tool, with "D-" and the day appended when there is a day.
                case ChartNavigatorFix fix: return "Fix · " + fix.Tool + (fix.Day.Length > 0 ? " D-" + fix.Day : "");
                default: return "";
            }
        }

        /// <summary>Every chart item that appears in the Items panel, in one stable order.</summary>
        public static List<KeyValuePair<string, string>> ChartItems(ChartData chart, ChartUiState ui)
        {
            var items = new List<KeyValuePair<string, string>>();
            // The search is trimmed and matched as a case-insensitive substring of the displayed
            // name.
            string search = ui.ItemsSearch.Trim();
            foreach (var item in ListedItems(chart))
            {
                // Any filter other than "all" keeps only art whose Layer equals it, for example
                // "drawings".
                if (ui.ItemsFilter != "all" && !(item is ChartArt art && art.Layer == ui.ItemsFilter)) continue;
                string name = ItemName(chart, item);
                if (search.Length == 0 || name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                    items.Add(new KeyValuePair<string, string>(item.Id, name));
            }
            return items;
        }

        /// <summary>What the Items panel lists: every chart item except saved-route waypoints and the condition marks the recorder adds to the track.</summary>
        static IEnumerable<ChartItem> ListedItems(ChartData chart)
        {
            foreach (var item in chart.AllItems())
            {
                // A waypoint of a saved route belongs to its route, which is the one item listed for it.
                if (item is ChartRoutePoint waypoint && !chart.Route.Contains(waypoint)) continue;
                // Condition marks belong to the recorded track; a placed mark is a manual position.
                if (!(item is ChartTrackPoint track) || track.IsManual) yield return item;
            }
        }

        /// <summary>
        /// Below the header and filter: X 1210, width 264, height 1164 − 220 − 32 = 912, which
        /// gives ItemsRows = 17.
        /// </summary>
        public static SheetRect ItemsList => new SheetRect(Right.X + 18, Right.Y + Gap, Right.W - 36, Right.H - ItemsHeader - 32);
        /// <summary>
        /// Never fewer than one row, even if the panel is too short.
        /// </summary>
        public static int ItemsRows => Math.Max(1, (int)(ItemsList.H / Row));

        static void ItemsPanel(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            var right = Right;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = right, Ink = Ink.Wash });
            float x = right.X + 18, w = right.W - 36, top = right.Top - Gap;
            var listed = new List<KeyValuePair<string, string>>(ChartItems(chart, ui));
            // The header count is every listed item, before search and filter apply.
            int total = 0;
            foreach (var item in ListedItems(chart)) total++;
            list.Add(Text(x, top, w, "Chart items", TitleText, Ink.Text));
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, top - Row, w, Row), Text = total.ToString(CultureInfo.InvariantCulture), Size = SmallText, Ink = Ink.Muted, Right = true });
            top -= TitleText + 26;

            list.Add(Field(ui, new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "items-search", ui.ItemsSearch, false, "Search..."));
            top -= BoatRow;
            string shown = ui.ItemsFilter == "artwork" ? "Artwork" : ui.ItemsFilter == "drawings" ? "Drawings" : "All";
            // The filter cycles all → artwork → drawings → all. The button sends the next value,
            // not the current one.
            string next = ui.ItemsFilter == "all" ? "artwork" : ui.ItemsFilter == "artwork" ? "drawings" : "all";
            list.Add(Button(new SheetRect(x, top - ButtonHeight, w, ButtonHeight), "Filter - " + shown, "items-filter:" + next));

            // The list takes the room below the header and scrolls within it.
            var area = ItemsList;
            int rows = ItemsRows;
            // Clamped so the last page is full: 30 items in 17 rows allow offsets 0 to 13. When
            // everything fits, the negative upper bound clamps to 0.
            ui.ItemsScroll = Math.Max(0, Math.Min(ui.ItemsScroll, listed.Count - rows));
            ListScrollBar(list, area, ui.ItemsScroll, rows, listed.Count);
            // Rows narrow by 14 px to leave the scrollbar its own strip.
            if (listed.Count > rows) area.W -= 14;
            float y = area.Top;
            for (int i = ui.ItemsScroll; i < listed.Count && i < ui.ItemsScroll + rows; i++)
            {
                // Names are cut to the row width less 28, and selected items show pressed.
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Button, Rect = new SheetRect(area.X, y - Row, area.W, Row), Text = Fit(listed[i].Value, area.W - GridLabel, SmallText), Size = SmallText, Ink = Ink.Text,
                    Frameless = true, On = chart.IsSelected(listed[i].Key), Action = "item:" + listed[i].Key });
                y -= Row;
            }
            // Tells an empty chart apart from a search or filter with no matches.
            if (listed.Count == 0) list.Add(Text(area.X, area.Top, area.W, total == 0 ? "Nothing charted yet." : "No items match.", SmallText, Ink.Muted));
        }

        /// <summary>The item the island and boat libraries apply to: a location or a search area.</summary>
        public static ChartItem LibraryTarget(ChartData chart)
        {
            // Only locations and search areas carry islands and boats. Anything else gives null,
            // which disables the library rows.
            if (!(chart.PrimaryItem is ChartFeature) && !(chart.PrimaryItem is ChartSearch)) return null;
            return chart.PrimaryItem;
        }

        /// <summary>The boats carried by the item the library's boats belong to.</summary>
        public static string[] BoatIdsOf(ChartItem item)
        {
            switch (item)
            {
                case ChartFeature feature: return feature.BoatIds;
                case ChartSearch search: return search.BoatIds;
                // Returns an empty array rather than null, so callers can search it without a
                // check.
                default: return new string[0];
            }
        }

        /// <summary>The island outline shown with an item, if any.</summary>
        public static IslandCatalog.Island IslandOf(ChartItem item)
        {
            switch (item)
            {
                case ChartFeature feature: return IslandCatalog.Shown(feature);
                // A search area shows its island only while ShowIsland is on. Locations defer to
                // IslandCatalog.Shown.
                case ChartSearch search: return search.ShowIsland ? IslandCatalog.Find(search.IslandId) : null;
                default: return null;
            }
        }

        public static SheetRect LibraryBox(ChartData chart)
        {
            var map = Map(chart);
            // Fills the map, inset by Gap on each side. The island library, boat library and
            // comparison overlay all use this box.
            return new SheetRect(map.X + Gap, map.Y + Gap, map.W - 2 * Gap, map.H - 2 * Gap);
        }

        public static SheetRect LibraryList(ChartData chart)
        {
            var box = LibraryBox(chart);
            // Below the title and the search controls, above the bottom buttons.
            return new SheetRect(box.X + 20, box.Y + 20 + ButtonHeight + 14, box.W - TitleText, box.H - LibraryHeader - ButtonHeight - 34);
        }

        public static List<IslandCatalog.Island> LibraryIslands(ChartUiState ui)
        {
            var list = new List<IslandCatalog.Island>();
            string search = ui.LibrarySearch.Trim();
            foreach (var island in IslandCatalog.All)
            {
                // Secret islands are hidden unless the library's secrets check is on.
                if (island.Secret && !ui.LibrarySecrets) continue;
                if (ui.LibraryRegion != null && island.Group != ui.LibraryRegion) continue;
                // The search matches either the island name or its group, case-insensitively.
                if (search.Length > 0 && island.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                    && island.Group.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                list.Add(island);
            }
            return list;
        }

        /// <summary>The regions the library can be narrowed to, in catalogue order.</summary>
        public static List<string> Regions()
        {
            var regions = new List<string>();
            // Regions appear in first-seen catalogue order, without duplicates.
            foreach (var island in IslandCatalog.All) if (!regions.Contains(island.Group)) regions.Add(island.Group);
            return regions;
        }

        /// <summary>
        /// At least one row, as with the items list.
        /// </summary>
        public static int LibraryRows(ChartData chart) { return Math.Max(1, (int)(LibraryList(chart).H / Row)); }

        static void IslandLibrary(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            var box = LibraryBox(chart);
            int firstElement = list.Count;
            var target = LibraryTarget(chart);
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line });

            float x = box.X + 20, w = box.W - TitleText;
            float top = box.Top - Gap;
            list.Add(Text(x, top, w, "Island library", SmallText, Ink.Muted));
            top -= SmallText * 1.3f;
            list.Add(Text(x, top, w, "Choose an island outline", TitleText, Ink.Text));
            top -= BarHeight;
            // Without a target, this prompt is shown and the island rows get no action.
            if (target == null) list.Add(Text(x, top, w, "Select a location first to apply an outline.", SmallText, Ink.Muted));
            top -= 47f;

            float half = (w - 14) / 2f;
            list.Add(Field(ui, new SheetRect(x, top - ButtonHeight, half, ButtonHeight), "search", ui.LibrarySearch, false, "Search islands"));
            // The region button label is fitted to the half width less 20.
            list.Add(Button(new SheetRect(x + half + 14, top - ButtonHeight, half, ButtonHeight), Fit(ui.LibraryRegion ?? "All regions", half - 20, SmallText), "region"));
            top -= BoatRow;
            list.Add(Check("Show secret islands", "secrets", ui.LibrarySecrets, new SheetRect(x, top - Row, w, Row)));

            var area = LibraryList(chart);
            var islands = LibraryIslands(ui);
            int rows = LibraryRows(chart);
            // Clamped the same way as the items list, so the last page is full and the offset is
            // never negative.
            ui.LibraryScroll = Math.Max(0, Math.Min(ui.LibraryScroll, islands.Count - rows));
            ListScrollBar(list, area, ui.LibraryScroll, rows, islands.Count);
            if (islands.Count > rows) area.W -= 14;
            float y = area.Top;
            // The currently applied island is highlighted. With no target, IslandOf gets null and
            // nothing is highlighted.
            string currentId = IslandOf(target)?.Id;
            for (int i = ui.LibraryScroll; i < islands.Count && i < ui.LibraryScroll + rows; i++)
            {
                var island = islands[i];
                var row = new SheetRect(area.X, y - Row, area.W, Row);
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Button, Rect = row,
                    Text = Fit(island.Name, area.W - TitleText - MeasureText(island.Group ?? "", SmallText * .8f), SmallText),
                    Size = SmallText, Action = target != null ? "island:" + island.Id : null, On = island.Id == currentId, Frameless = true, Ink = Ink.Text });
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(area.X, y - Row, area.W - 12, Row),
                    Text = island.Group, Size = SmallText * .8f, Ink = Ink.Muted, Right = true });
                y -= Row;
            }
            if (islands.Count == 0) list.Add(Text(area.X, area.Top, area.W, "No islands match.", SmallText, Ink.Muted));

            // Sends "island:" with an empty id. It is enabled only while an outline is applied.
            list.Add(Button(new SheetRect(x, box.Y + 20, 260, ButtonHeight), "Use no outline", currentId != null ? "island:" : null));
            list.Add(Button(new SheetRect(box.Right - 20 - 140, box.Y + 20, 140, ButtonHeight), "Close", "library-close"));
            for (int i = firstElement; i < list.Count; i++) list[i].Overlay = true;
        }

        public static SheetRect BoatList(ChartData chart)
        {
            var box = LibraryBox(chart);
            // Same as LibraryList, but with a smaller header of 250, since the boat library has no
            // secrets row.
            return new SheetRect(box.X + 20, box.Y + 20 + ButtonHeight + 14, box.W - TitleText, box.H - BoatHeader - ButtonHeight - 34);
        }

        public static List<BoatCatalog.Boat> LibraryBoats(ChartUiState ui)
        {
            var list = new List<BoatCatalog.Boat>();
            string search = ui.BoatSearch.Trim();
            foreach (var boat in BoatCatalog.All)
            {
                if (ui.BoatProvider != null && boat.Provider != ui.BoatProvider) continue;
                // Matches against name, provider and size joined by spaces, so a query spanning
                // two of them can also match.
                if (search.Length > 0 && (boat.Name + " " + boat.Provider + " " + boat.Size).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                list.Add(boat);
            }
            return list;
        }

        /// <summary>
        /// Boat rows are 64 px, so fewer fit than island rows.
        /// </summary>
        public static int BoatRows(ChartData chart) { return Math.Max(1, (int)(BoatList(chart).H / BoatRow)); }

        static void BoatLibrary(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            var box = LibraryBox(chart);
            int firstElement = list.Count;
            var target = LibraryTarget(chart);
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line });

            float x = box.X + 20, w = box.W - TitleText;
            float top = box.Top - Gap;
            list.Add(Text(x, top, w, "Boat library", SmallText, Ink.Muted));
            top -= SmallText * 1.3f;
            list.Add(Text(x, top, w, target is ChartSearch ? "Mark boats at the search centre" : "Mark boats at this location", TitleText, Ink.Text));
            top -= BarHeight;
            // The target's name is quoted in the hint. For a search area it names the centre of
            // that area.
            string name = target == null ? null : ItemName(chart, target);
            list.Add(Text(x, top, w, target == null ? "Select a location first, then choose the boats that are there." : Fit("Mark the boats currently at " + (target is ChartSearch ? "the centre of " + name : name) + ".", w, SmallText), SmallText, Ink.Muted));
            top -= 47f;

            float half = (w - 14) / 2f;
            list.Add(Field(ui, new SheetRect(x, top - ButtonHeight, half, ButtonHeight), "boat-search", ui.BoatSearch, false, "Search boats"));
            list.Add(Button(new SheetRect(x + half + 14, top - ButtonHeight, half, ButtonHeight), ui.BoatProvider ?? "All sources", "boat-provider"));

            var area = BoatList(chart);
            var boats = LibraryBoats(ui);
            int rows = BoatRows(chart);
            ui.BoatScroll = Math.Max(0, Math.Min(ui.BoatScroll, boats.Count - rows));
            ListScrollBar(list, area, ui.BoatScroll, rows, boats.Count);
            if (boats.Count > rows) area.W -= 14;
            float y = area.Top;
            // Boats already carried are highlighted. BoatIdsOf(null) gives an empty array when
            // there is no target.
            var carried = BoatIdsOf(target);
            for (int i = ui.BoatScroll; i < boats.Count && i < ui.BoatScroll + rows; i++)
            {
                var boat = boats[i];
                var row = new SheetRect(area.X, y - BoatRow, area.W, BoatRow);
                // The row button has empty text. The boat picture and two text lines are drawn
                // over it, and clicks on them reach this button, since Hit skips Boat and Text
                // elements.
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Button, Rect = row, Text = "", Size = SmallText, Frameless = true,
                    On = Array.IndexOf(carried, boat.Id) >= 0, Action = target != null ? "boat:" + boat.Id : null, Ink = Ink.Text });
                // The Boat element gets the boat's id as its text.
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Boat, Rect = new SheetRect(row.X + 10, row.Y + 8, 100, 48), Text = boat.Id, Ink = Ink.Text });
                // The name sits above the row's middle, with provider and size in smaller muted
                // text below it.
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(row.X + 126, row.CenterY, row.W - 138, SmallText * 1.05f), Text = boat.Name, Size = SmallText, Ink = Ink.Text });
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(row.X + 126, row.CenterY - 27, row.W - 138, 27), Text = boat.Provider + " · " + boat.Size, Size = SmallText * .75f, Ink = Ink.Muted });
                y -= BoatRow;
            }
            if (boats.Count == 0) list.Add(Text(area.X, area.Top, area.W, "No boats match these filters.", SmallText, Ink.Muted));

            // Disabled when the target carries no boats.
            list.Add(Button(new SheetRect(x, box.Y + 20, 300, ButtonHeight), "Remove all boats", carried.Length != 0 ? "boats-clear" : null));
            list.Add(Button(new SheetRect(box.Right - 20 - 140, box.Y + 20, 140, ButtonHeight), "Done", "boats-close"));
            for (int i = firstElement; i < list.Count; i++) list[i].Overlay = true;
        }

        /// <summary>The voyage comparison overlay: the loaded comparisons with their controls,
        /// then the <c>.voyage.json</c> files in the Voyages folder, each a click away from being added.</summary>
        static void CompareOverlay(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            var box = LibraryBox(chart);
            int firstElement = list.Count;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line });

            float x = box.X + 20, w = box.W - TitleText;
            float top = box.Top - Gap;
            list.Add(Text(x, top, w, "Voyage comparison", SmallText, Ink.Muted));
            top -= SmallText * 1.3f;
            list.Add(Text(x, top, w, "Compare .voyage.json files", TitleText, Ink.Text));
            top -= ButtonHeight;
            // The folder hint is fitted to one line.
            list.Add(Text(x, top, w, Fit("Put .voyage.json files in BepInEx/config/ChartroomAtSea/Voyages", w, HintText), HintText, Ink.Muted));
            top -= HintText * 1.3f + 8f;

            // Loaded comparisons — each with a colour, summary, and show/remove buttons.
            if (chart.Comparisons.Count > 0)
            {
                // The alignment check shows the current elapsed time in its label.
                var align = Check("Show position by elapsed time (" + FormatDuration(ui.CompareElapsed) + ")", "compare-align", ui.CompareAlign);
                align.Rect = new SheetRect(x, top - Row, w, Row);
                list.Add(align);
                top -= ButtonHeight;
                if (ui.CompareAlign)
                {
                    // Steps the elapsed time back and forward.
                    float buttonWidth = (w - TitleText) / 5;
                    list.Add(Button(new SheetRect(x, top - ButtonHeight, buttonWidth, ButtonHeight), "Start", "compare-scrub:0"));
                    // Each scrub action carries signed hours, with 0 meaning back to the start.
                    list.Add(Button(new SheetRect(x + (buttonWidth + 10) * 1, top - ButtonHeight, buttonWidth, ButtonHeight), "-6h", "compare-scrub:-6"));
                    list.Add(Button(new SheetRect(x + (buttonWidth + 10) * 2, top - ButtonHeight, buttonWidth, ButtonHeight), "-1h", "compare-scrub:-1"));
                    list.Add(Button(new SheetRect(x + (buttonWidth + 10) * 3, top - ButtonHeight, buttonWidth, ButtonHeight), "+1h", "compare-scrub:1"));
                    list.Add(Button(new SheetRect(x + (buttonWidth + 10) * 4, top - ButtonHeight, buttonWidth, ButtonHeight), "+6h", "compare-scrub:6"));
                    top -= ButtonHeight + 10;
                }
                foreach (var c in chart.Comparisons)
                {
                    // Comparisons stop once the cursor is within 240 px of the box bottom, keeping
                    // room for the folder list. Any beyond that are not listed.
                    if (top < box.Y + 240) break;
                    // The distance shown is the sailed distance computed from the comparison's
                    // points.
                    var stats = ChartVoyage.SailedStats(c.Points);
                    string info = Fit(c.Name + " · " + FormatNm(stats.DistanceNm) + " nm · " + FormatDuration(c.DurationHours), w - 240, SmallText);
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Swatch, Rect = new SheetRect(x, top - Row + 10, 32, 32), Text = c.Color });
                    list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x + 42, top - Row, w - 280, Row),
                        Text = info, Size = SmallText, Ink = Ink.Text });
                    // Hide/Show and Remove use Margin (44) as their height. Show/Hide shows
                    // pressed while the comparison is shown.
                    list.Add(Button(new SheetRect(x + w - 224, top - Row + 4, 106, Margin), c.Shown ? "Hide" : "Show", "compare-toggle:" + c.Id, c.Shown));
                    list.Add(Button(new SheetRect(x + w - 110, top - Row + 4, 110, Margin), "Remove", "compare-remove:" + c.Id));
                    top -= ButtonHeight;
                }
                top -= 8f;
            }

            list.Add(Text(x, top, w - 150, "Voyages folder", SmallText, Ink.Muted));
            list.Add(Button(new SheetRect(x + w - 140, top - ButtonHeight + 8, 140, 48), "Refresh", "compare-refresh"));
            top -= ButtonHeight + 4f;

            if (!string.IsNullOrEmpty(ui.CompareMessage))
            {
                list.Add(Text(x, top, w, Fit(ui.CompareMessage, w, HintText), HintText, Ink.Accent));
                top -= HintText * 1.3f + 4f;
            }

            // The file list runs from the cursor down to 90 px above the box bottom, clear of
            // Done. It always gets at least one row, even when that space is negative.
            float listTop = box.Y + 90;
            int listRows = Math.Max(1, (int)((top - listTop) / Row));
            // Clamped like the other lists, against the number of voyage files.
            ui.CompareScroll = Math.Max(0, Math.Min(ui.CompareScroll, ui.VoyageFiles.Length - listRows));
            float y = top;
            for (int i = ui.CompareScroll; i < ui.VoyageFiles.Length && i < ui.CompareScroll + listRows; i++)
            {
                string fileName = System.IO.Path.GetFileName(ui.VoyageFiles[i]);
                var row = new SheetRect(x, y - Row, w, Row);
                // The action holds the file's index into ui.VoyageFiles, not its name.
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Button, Rect = row, Text = Fit(fileName, w - 24, SmallText), Size = SmallText, Frameless = true, Action = "compare-add:" + i, Ink = Ink.Text });
                y -= Row;
            }
            if (ui.VoyageFiles.Length == 0)
                list.Add(Text(x, top, w, "No .voyage.json files found in the Voyages folder.", SmallText, Ink.Muted));

            list.Add(Button(new SheetRect(box.Right - 20 - 140, box.Y + 20, 140, ButtonHeight), "Done", "compare-close"));
            for (int i = firstElement; i < list.Count; i++) list[i].Overlay = true;
        }

        /// <summary>A small key over the map to which colour belongs to what: the recorded track,
        /// manual marks, navigator fixes, then one swatch per shown comparison.</summary>
        static void TrackKeyOverlay(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            // Hidden behind the libraries and the comparison overlay, like the other map overlays.
            if (!chart.Layer("trackKey") || ui.LibraryOpen || ui.BoatsOpen || ui.CompareOpen) return;
            var map = Map(chart);
            // Fixed swatch colour codes paired with their labels. These three always come first.
            var rows = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("#2a5b84", "Recorded track"),
                new KeyValuePair<string, string>("#b55127", "Manual mark"),
                new KeyValuePair<string, string>("#5e438a", "Navigator fix"),
            };
            // At most 8 rows: the three fixed rows plus up to five shown comparisons.
            foreach (var comparison in chart.Comparisons)
                if (comparison.Shown && rows.Count < 8)
                    rows.Add(new KeyValuePair<string, string>(comparison.Color, comparison.Name));

            // Height is rows × 34 + 54, so the three fixed rows alone make it 156 px.
            float width = 310f, rowHeight = 34f, height = rows.Count * rowHeight + 54f;
            // Sits at the map's top-right, 14 px in from the edges.
            var box = new SheetRect(map.Right - width - 14f, map.Top - height - 14f, width, height);
            int firstElement = list.Count;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line });
            float x = box.X + 14;
            float top = box.Top - 12;
            list.Add(Text(x, top, width - GridLabel, "Track key", SmallText, Ink.Muted));
            top -= TitleText;
            foreach (var row in rows)
            {
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Swatch, Rect = new SheetRect(x, top - rowHeight + 8, 24, rowHeight - 14), Text = row.Key });
                list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x + 34, top - rowHeight, width - 62, rowHeight),
                    Text = Fit(row.Value, width - 62, HintText), Size = HintText, Ink = Ink.Text });
                top -= rowHeight;
            }
            for (int i = firstElement; i < list.Count; i++) list[i].Overlay = true;
        }

        /// <summary>
        /// Keys for Voyage Recorder's own toggles, as the chart last read them;
        /// the defaults stand in for any key that is not known.
        /// </summary>
        static void HotkeysOverlay(List<SheetElement> list, ChartData chart, ChartUiState ui)
        {
            if (!chart.Layer("keyOverlay") || ui.LibraryOpen || ui.BoatsOpen || ui.CompareOpen) return;
            var map = Map(chart);
            var keys = chart.RecorderKeys;
            // Each key falls back to its default when the dictionary is null or lacks that entry.
            string record = keys != null && keys.TryGetValue("record", out var recordKey) ? recordKey : "J";
            string location = keys != null && keys.TryGetValue("location", out var locationKey) ? locationKey : "V";
            string marker = keys != null && keys.TryGetValue("marker", out var markerKey) ? markerKey : "V + LeftShift";
            float width = 330f, rowHeight = 34f, height = 3 * rowHeight + 54f;
            // Sits at the map's top-left, so it never shares a corner with the track key or the
            // route summary.
            var box = new SheetRect(map.X + 14f, map.Top - height - 14f, width, height);
            int firstElement = list.Count;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = box, Ink = Ink.Sheet });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Frame, Rect = box, Ink = Ink.Line });
            float x = box.X + 14, top = box.Top - 12;
            list.Add(Text(x, top, width - GridLabel, "Voyage Recorder keys", SmallText, Ink.Muted));
            top -= TitleText;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, top - rowHeight, width - GridLabel, rowHeight), Text = Fit("Record: " + record, width - GridLabel, HintText), Size = HintText, Ink = Ink.Text });
            top -= rowHeight;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, top - rowHeight, width - GridLabel, rowHeight), Text = Fit("Location: " + location, width - GridLabel, HintText), Size = HintText, Ink = Ink.Text });
            top -= rowHeight;
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(x, top - rowHeight, width - GridLabel, rowHeight), Text = Fit("Marker: " + marker, width - GridLabel, HintText), Size = HintText, Ink = Ink.Text });
            for (int i = firstElement; i < list.Count; i++) list[i].Overlay = true;
        }

        /// <summary>
        /// Two fixed decimals, with a point regardless of culture.
        /// </summary>
        public static string FormatDegrees(double value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 2.50 becomes "2.5" and 3 becomes "3".
        /// </summary>
        public static string FormatNumber(double value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>A measure line's length, in nautical miles, at 140 to the degree.</summary>
        public static double MeasureNm(ChartMeasure line)
        {
            // Flat Pythagoras on raw degrees, with longitude not scaled by latitude, so one degree
            // on either axis counts 140 nm. Example: Δlon 0.3 and Δlat 0.4 give 0.5°, which is 70
            // nm.
            return Math.Sqrt(
                (line.EndLon - line.Lon) * (line.EndLon - line.Lon) +
                (line.EndLat - line.Lat) * (line.EndLat - line.Lat)) * ChartData.MilesPerDegree;
        }

        /// <summary>A measure line's bearing, clockwise from north in degrees.</summary>
        public static double MeasureBearing(ChartMeasure line)
        {
            // Atan2(east, north) measures clockwise from north. Adding 360 and taking the
            // remainder maps −90 (due west) to 270.
            return (Math.Atan2(line.EndLon - line.Lon, line.EndLat - line.Lat) * 180d / Math.PI + 360d) % 360d;
        }

        /// <summary>A nautical distance, in whole miles, as the sheet shows it.</summary>
        public static string FormatNm(double nm) { return Math.Round(nm).ToString("#,0", CultureInfo.InvariantCulture); }

        /// <summary>A bearing, in degrees, with its compass point spelled out.</summary>
        public static string FormatBearing(double degrees) { return ((int)Math.Round(degrees) % 360).ToString("000", CultureInfo.InvariantCulture) + "° " + ChartGeometry.CompassPoint(degrees); }

        /// <summary>Sailing time, as days, hours and minutes.</summary>
        public static string FormatDuration(double hours)
        {
            // NaN, infinite, zero and negative durations all print as a dash, which covers a zero
            // speed.
            if (double.IsNaN(hours) || double.IsInfinity(hours) || hours <= 0) return "—";
            // Rounded to whole minutes first. Example: 26.51 h is 1591 min, giving 1 day and 151
            // min, which shows as "1d 2h".
            int minutes = (int)Math.Round(hours * 60);
            int days = minutes / 1440;
            int hrs = (minutes % 1440) / 60;
            int mins = minutes % 60;
            // Day-long durations drop the minutes. Shorter ones show zero-padded minutes, as in
            // "1h 30m", or bare minutes, as in "12m".
            if (days > 0) return days + "d " + hrs + "h";
            if (hrs > 0) return hrs + "h " + mins.ToString("00", CultureInfo.InvariantCulture) + "m";
            return mins + "m";
        }

        public static bool TryParseDegrees(string text, double limit, out double value)
        {
            // Parsed with invariant culture after trimming. The limit is inclusive, so with a
            // limit of 90 the value 90 passes and 90.5 fails.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && Math.Abs(value) <= limit;
        }

        static void ScrollBar(List<SheetElement> list, float x, float top, float height, float shown, float position)
        {
            // A thin track with its thumb, both printed flat.
            float thumb = Math.Max(TitleText, height * Math.Min(1f, shown));
            // Position 0 puts the thumb at the track's top and 1 at its bottom. Values outside
            // that range are clamped.
            float thumbTop = top - (height - thumb) * Math.Max(0f, Math.Min(1f, position));
            // Plain fills, so OnInterface counts them and Hit passes through them.
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = new SheetRect(x, top - height, ScrollBarWidth, height), Ink = Ink.Shade });
            list.Add(new SheetElement { Kind = SheetElement.Kinds.Fill, Rect = new SheetRect(x, thumbTop - thumb, ScrollBarWidth, thumb), Ink = Ink.Text });
        }

        static void ListScrollBar(List<SheetElement> list, SheetRect area, int first, int rows, int total)
        {
            // No bar is drawn when every row fits.
            if (total <= rows) return;
            // Example: 30 items in 17 rows at offset 13 show a thumb 17/30 of the track, sitting
            // at the bottom.
            ScrollBar(list, area.Right - 8, area.Top, area.H, (float)rows / total, (float)first / (total - rows));
        }

        /// <summary>Text cut short with an ellipsis to fit an estimated width.</summary>
        public static string Fit(string text, float width, float size)
        {
            // Estimates with CharWidth, not MeasureText. Width 264 at size 30 allows 264 / 13.8 =
            // 19 characters, so a 25-character name becomes 18 characters plus an ellipsis.
            int limit = Math.Max(1, (int)(width / (size * CharWidth)));
            return text.Length > limit ? text.Substring(0, Math.Max(0, limit - 1)) + "…" : text;
        }

        /// <summary>A line of text, wrapped at whole words so it never overflows.</summary>
        public static List<string> Wrap(string text, float width, float size)
        {
            var lines = new List<string>();
            // Each newline starts a new paragraph, and an empty paragraph still yields one empty
            // line.
            foreach (var paragraph in text.Split('\n'))
            {
                int start = 0;
                int lastBreak = -1;
                float widthUsed = 0;
                for (int i = 0; i < paragraph.Length; i++)
                {
                    // Remembers the last space seen as a possible break point.
                    if (paragraph[i] == ' ') lastBreak = i;
                    widthUsed += LetterWidth(paragraph[i], size);
                    // The i != start test keeps at least one character per line, so a single
                    // character wider than the width still moves the cut forward.
                    if (widthUsed > width && i != start)
                    {
                        // Breaks at the last space after the line start. If there is none, the
                        // word is cut before the current character.
                        int cut = lastBreak > start ? lastBreak : i;
                        lines.Add(paragraph.Substring(start, cut - start));
                        start = cut;
                        while (start < paragraph.Length && paragraph[start] == ' ') start++;
                        lastBreak = -1;
                        widthUsed = 0;
                        // Re-measures the carried-over part, from the new start through the
                        // current character, so the running width includes the word that moved
                        // down.
                        for (int j = start; j <= i; j++) widthUsed += LetterWidth(paragraph[j], size);
                    }
                }
                // The remainder is always added as the paragraph's last line, possibly empty.
                lines.Add(paragraph.Substring(Math.Min(start, paragraph.Length)));
            }
            return lines;
        }

        /// <summary>
        /// The coarsest coordinate grid step, in degrees, whose lines fall less
        /// than 700 px apart at this zoom.
        /// </summary>
        public static double GridStep(double zoom)
        {
            // Example: at 3000 px per degree, 1, 0.5 and 0.25 give 3000, 1500 and 750 px. 0.1
            // gives 300, so the step is 0.1.
            foreach (double step in new[] { 1, 0.5, 0.25, 0.1, 0.05, 0.02, 0.01 })
                if (step * zoom < 700) return step;
            // Falls back to the finest step even if its lines are still 700 px or more apart.
            return 0.01;
        }

        public static string FormatGridLabel(double degrees, bool latitude, double step)
        {
            string hemisphere = latitude ? (degrees >= 0 ? "N" : "S") : (degrees >= 0 ? "E" : "W");
            // Decimals follow the step: whole degrees at 1 and up, up to two decimals down to 0.1,
            // and up to three below that. A latitude of 12.25 at step 0.25 gives "12.25°N", and a
            // longitude of −0.5 gives "0.5°W".
            string format = step >= 1 ? "0" : (step >= 0.1 ? "0.0#" : "0.0##");
            return Math.Abs(degrees).ToString(format, CultureInfo.InvariantCulture) + "°" + hemisphere;
        }

        static SheetElement Text(float left, float top, float width, string text, float size, Ink ink)
        {
            // top is the upper edge of the text. The box extends 1.3 × size below it.
            return new SheetElement { Kind = SheetElement.Kinds.Text, Rect = new SheetRect(left, top - size * 1.3f, width, size * 1.3f), Text = text, Size = size, Ink = ink };
        }

        static SheetElement Button(SheetRect rect, string label, string action, bool on = false)
        {
            // A button with no action is drawn dimmed and does nothing.
            return new SheetElement { Kind = SheetElement.Kinds.Button, Rect = rect, Text = label, Size = SmallText, Ink = action == null ? Ink.Muted: Ink.Text, Center = true, Action = action, On = on };
        }

        static SheetElement Entry(string label, string action)
        {
            // An entry in a menu that opens over the map; nothing to be centred or boxed.
            return new SheetElement { Kind = SheetElement.Kinds.Button, Text = label, Size = SmallText, Ink = action == null ? Ink.Muted : Ink.Text, Action = action, Frameless = true };
        }

        static SheetElement Check(string label, string action, bool on, SheetRect rect = default)
        {
            // The default rect is empty, so callers either pass one or set Rect afterwards.
            return new SheetElement { Kind = SheetElement.Kinds.Check, Rect = rect, Text = label, Size = SmallText, Ink = Ink.Text, Action = action, On = on };
        }

        static SheetElement Field(ChartUiState ui, SheetRect rect, string name, string value, bool multiline,
            string placeholder = null)
        {
            // The focused field shows the edit buffer ui.FieldText in place of the stored value,
            // and a null value shows as empty.
            bool focused = ui.FocusedField == name;
            return new SheetElement
            {
                Kind = SheetElement.Kinds.Field,
                Rect = rect,
                Text = focused ? ui.FieldText : (value ?? ""),
                Size = SmallText,
                Multiline = multiline,
                Action = "field:" + name,
                Placeholder = placeholder,
                Ink = Ink.Text,
                On = focused,
                AllSelected = focused && ui.FieldAllSelected
            };
        }

        /// <summary>
        /// The element a sheet position points at, topmost first; an overlay's
        /// background stops the search, so nothing behind it can be clicked.
        /// </summary>
        public static SheetElement Hit(List<SheetElement> elements, double x, double y)
        {
            // Scans from the last element added, which is the topmost one drawn.
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                var element = elements[i];
                if (!element.Rect.Contains(x, y)) continue;
                // Only interactive kinds are returned. Text, frames, previews, boat pictures and
                // plain fills are passed over, so a click on a label reaches the control beneath
                // it.
                if (element.Kind == SheetElement.Kinds.Swatch || element.Kind == SheetElement.Kinds.Button || element.Kind == SheetElement.Kinds.Field || element.Kind == SheetElement.Kinds.Check) return element;
                // An overlay's background ends the search, so nothing behind a popout, summary or
                // library can be clicked. A non-overlay panel fill lets the search continue.
                if (element.Overlay && element.Kind == SheetElement.Kinds.Fill) return null;
            }
            return null;
        }

        /// <summary>True while the pointer is on any part of the interface, so a chart click does not land on the map behind it.</summary>
        public static bool OnInterface(List<SheetElement> elements, double x, double y)
        {
            // The bar always counts, even where it has no button.
            if (Bar.Contains(x, y)) return true;
            foreach (var element in elements)
                if ((element.Kind == SheetElement.Kinds.Fill || element.Overlay) && element.Rect.Contains(x, y)) return true;
            return false;
        }
    }
}
