/*
 * Runs the chart view as one MonoBehaviour. Open aims the map table camera at a chart parchment
 * and takes player control away. From then on LateUpdate reads the pointer and keys each frame and
 * turns wheel, press, drag and release into edits on the parchment's ChartData and into flags on
 * ChartUiState. It redraws the parchment only when something set the dirty flag. Press decides
 * what a click means from the element hit, the active tool and the button; DragTo and Release
 * carry it through, while Focus, Type and CommitField handle text fields. End puts back everything
 * Begin changed on the camera, cursor and walking aids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ChartroomAtSea;

/// <summary>The live chart. While it is open, the map table camera looks at the parchment and player
/// control is off.</summary>
internal sealed class ChartMode : MonoBehaviour
{
    /// <summary>
    /// The single component that hosts chart mode. It is created on the first Open and reused for
    /// every later parchment, so its instance fields carry over between sessions and Begin has to
    /// reset the per-press ones itself.
    /// </summary>
    private static ChartMode instance;
    /// <summary>
    /// Frame in which the chart last closed. Open refuses to run in that same frame, so the key or
    /// click that closed the chart cannot reopen it at once.
    /// </summary>
    private static int closedFrame = -1;

    /// <summary>
    /// The parchment being viewed, or null when chart mode is off. Most checks use Unity's bool
    /// conversion, so a destroyed parchment also reads as closed and LateUpdate ends the session.
    /// </summary>
    public static ChartParchment Current { get; private set; }
    /// <summary>
    /// Per-session interface state. Begin replaces it with a fresh ChartUiState, so tool, open
    /// panels and field text never survive a close and reopen. End clears some of its members but
    /// leaves the object itself set.
    /// </summary>
    public static ChartUiState Ui { get; private set; }

    /// <summary>
    /// Vertical field of view in degrees while the chart is open. Frame uses the same value to work
    /// out how far back the camera must sit.
    /// </summary>
    private const float FieldOfView = 40f;
    /// <summary>
    /// Scale applied to pixel tolerances and zoom-based sizes throughout: area ring hit width,
    /// eraser reach, stroke sampling spacing, copy offset and the BaseZoom stored on art. Changing
    /// it shifts all of these together.
    /// </summary>
    private const double SheetScale = ChartData.SheetPerScreen;
    /// <summary>
    /// The map table camera plus its parent, local pose and field of view as they were before
    /// opening. Begin saves them and End writes them back.
    /// </summary>
    private Camera cam;
    private Transform camParent;
    private Vector3 savedLocalPosition;
    private Quaternion savedLocalRotation;
    private float savedFov;
    /// <summary>
    /// The game's look-text object, found once per Begin. HideWalkingAids keeps it hidden every
    /// frame and End switches it back on.
    /// </summary>
    private GameObject lookUI;
    /// <summary>
    /// Crosshair colour before it was made transparent. End restores it.
    /// </summary>
    private Color savedCrosshairColor;
    /// <summary>
    /// Whether the map table's controller pointer was active at open. End restores that state
    /// instead of forcing the pointer on.
    /// </summary>
    private bool mapPointerWasActive;
    /// <summary>
    /// Limits the message about a hidden object reappearing to once per session.
    /// </summary>
    private bool reportedReshown;
    /// <summary>
    /// Unscaled time of Begin. It drives the 0.25 s settling period in LateUpdate and the 0.1 s
    /// grace period in Hide.
    /// </summary>
    private float openedAt;

    /// <summary>
    /// What the current press does as the pointer moves. Press chooses it, DragTo applies it each
    /// frame, and Release finishes it and sets it back to None.
    /// </summary>
    private enum Drag { None, Pan, Move, Marquee, Measure, Area, Search, Wind, Resize, Draw, ArtSize, ArtRotate, Opacity }
    /// <summary>
    /// Sheet pixels the pointer must move before a press counts as a drag. Below it the press is
    /// handled as a click. It is also the tolerance for area ring hits and for dropping very short
    /// measures.
    /// </summary>
    private const float DragThreshold = 6f;
    /// <summary>
    /// An empty-map click within 0.4 s and 16 sheet pixels of the previous empty click counts as a
    /// double click and adds a location.
    /// </summary>
    private const float DoubleClickTime = 0.4f;
    private const float DoubleClickDistance = 16f;
    /// <summary>
    /// Mouse button of the press in progress (0 left, 1 right, 2 middle), or -1 when there is none.
    /// Many paths set it to -1 to end a press at once, so no drag or release follows.
    /// </summary>
    private int pressButton = -1;
    /// <summary>
    /// Time of the last empty-map click. The value -10 makes sure the next click can never be the
    /// second half of a double click.
    /// </summary>
    private float lastEmptyClickTime = -10f;
    /// <summary>
    /// Sheet rectangle of the opacity slider, captured at press time so the whole drag maps along
    /// the same track.
    /// </summary>
    private SheetRect opacityTrack;
    private Drag drag;
    /// <summary>
    /// World point under the press. It is snapped unless the tool is pan or select, and it is the
    /// fixed end of area, search and wind drafts.
    /// </summary>
    private GeoPoint pressPoint;
    /// <summary>
    /// Item the press snapped to, if any. SearchFromDrag anchors a new search to it.
    /// </summary>
    private ChartItem pressAnchor;
    /// <summary>
    /// Id of a note or encounter to open when the press ends without a drag.
    /// </summary>
    private string pressOpens;
    /// <summary>
    /// Becomes true once the pointer passes DragThreshold. Undo recording, moving and draft updates
    /// only start from then on.
    /// </summary>
    private bool dragging;
    /// <summary>
    /// Time of the press. DragTo compares it with HoldToMove to tell a quick flick, which pans,
    /// from a deliberate move.
    /// </summary>
    private float pressTime;
    /// <summary>
    /// A press on a movable item must be held this long (0.1 s) before a drag moves the item. A
    /// faster drag pans the chart instead.
    /// </summary>
    private const float HoldToMove = 0.1f;
    /// <summary>
    /// A click within 8 sheet pixels of the last one, over the same stack of hits, cycles to the
    /// next item in the stack.
    /// </summary>
    private const float CycleDistance = 8f;
    /// <summary>
    /// Sheet position at the press and at the previous drag step. Pan and move use the difference
    /// from lastSheet, so each frame applies only the new movement.
    /// </summary>
    private Vector2 pressSheet;
    private Vector2 lastSheet;
    /// <summary>
    /// Where the last empty-map click landed, used for the double-click distance test.
    /// </summary>
    private Vector2 lastEmptyClick;
    /// <summary>
    /// Ids and passive flags of the last hit stack. NextHit uses it to tell whether a repeated
    /// click is over the same items.
    /// </summary>
    private string cycleSignature;
    private Vector2 cyclePoint;
    private int cycleIndex;
    /// <summary>
    /// Id of the item the focused field edits. It is fixed when focus starts, so a later change of
    /// selection does not redirect the commit.
    /// </summary>
    private string fieldItemId;
    /// <summary>
    /// Unscaled time at which the highlighted gallery button returns to normal.
    /// </summary>
    private float flashUntil;
    /// <summary>
    /// Set by anything that changes what the sheet shows. LateUpdate redraws the parchment once and
    /// clears it.
    /// </summary>
    private bool dirty;

    /// <summary>
    /// True between a press on the map and its release, or until a path ends the press early.
    /// </summary>
    private bool Pressing => pressButton >= 0;

    /// <summary>
    /// Refuses when a chart is already open, the parchment is gone, the chart closed this frame, or
    /// the map table camera is missing or already showing a map. Only the camera case is logged.
    /// The host object is created on first use and kept.
    /// </summary>
    public static void Open(ChartParchment parchment)
    {
        if (Current || !parchment || Time.frameCount == closedFrame) return;
        var mapCamera = MapTableCamera.instance;
        if (!mapCamera || !mapCamera.cam || mapCamera.currentMap)
        {
            Plugin.Log.LogWarning("The chart camera is busy or missing, so the chart did not open.");
            return;
        }
        if (!instance) instance = new GameObject("Chartroom at Sea chart mode").AddComponent<ChartMode>();
        instance.Begin(parchment, mapCamera.cam);
    }

    /// <summary>
    /// Does nothing if chart mode has never been opened. End itself returns early when nothing is
    /// open.
    /// </summary>
    public static void Close()
    {
        if (instance) instance.End();
    }

    /// <summary>Escape closes the window you are looking at before the whole chart.</summary>
    public static bool ConsumeEscape()
    {
        // Returns false while closed, while paused (timeScale 0) or when Escape was not pressed
        // this frame, which leaves Escape to the caller.
        if (!Current || Time.timeScale == 0f || !UnityEngine.Input.GetKeyDown(KeyCode.Escape)) return false;
        // Drops a note id whose item no longer exists, so an Escape press is not spent closing a
        // window that is not shown.
        if (Ui.OpenNote != null && Current.Chart?.Item(Ui.OpenNote) == null) Ui.OpenNote = null;
        // Each Escape closes only one layer, in this order: focused field (committed, not
        // discarded), measuring, dropdown, menu, library, boats, compare, track marking, open
        // note, and finally a tool other than select. The chart itself closes only when none of
        // these apply.
        if (Ui.FocusedField != null) instance.CommitField();
        else if (Ui.Measuring)
        { Ui.Measuring = false; instance.pressButton = -1; }
        else if (Ui.OpenDropdown != null) Ui.OpenDropdown = null;
        else if (Ui.OpenMenu != null) Ui.OpenMenu = null;
        else if (Ui.LibraryOpen) Ui.LibraryOpen = false;
        else if (Ui.BoatsOpen) Ui.BoatsOpen = false;
        else if (Ui.CompareOpen) Ui.CompareOpen = false;
        else if (Ui.MarkingTrack) Ui.MarkingTrack = false;
        else if (Ui.OpenNote != null) Ui.OpenNote = null;
        else if (Ui.Tool != "select") instance.SetTool("select");
        else { Close(); return true; }
        // Every branch except closing marks a redraw and reports Escape as handled.
        instance.dirty = true;
        return true;
    }

    private void Begin(ChartParchment parchment, Camera nativeCam)
    {
        // Current is set first because Frame reads Current.Surface.
        Current = parchment;
        Ui = new ChartUiState();
        // Favourites come from the comma-separated setting. Only names Brush.Find returns a brush
        // for are kept, and duplicates are skipped.
        foreach (string name in Plugin.FavouriteBrushes.Value.Split(','))
            if (Brush.Find(name) != null && !Ui.Favourites.Contains(name)) Ui.Favourites.Add(name);
        // Camera parent, pose and field of view are saved before Frame moves the camera, so End
        // can restore them exactly.
        cam = nativeCam;
        camParent = cam.transform.parent;
        savedLocalPosition = cam.transform.localPosition;
        savedLocalRotation = cam.transform.localRotation;
        savedFov = cam.fieldOfView;
        cam.fieldOfView = FieldOfView;
        Frame();
        cam.enabled = true;
        // Player control and mouse look are switched off so the cursor is free to work the chart.
        Refs.SetPlayerControl(false);
        MouseLook.ToggleMouseLook(false);
        MouseLook.ToggleMouseLookAndCursor(false);
        var look = FindObjectOfType<LookUI>();
        lookUI = look ? look.gameObject : null;
        if (Refs.mouseCrosshairMaterial) savedCrosshairColor = Refs.mouseCrosshairMaterial.color;
        var mapPointer = MapPointer;
        // Pointer state is recorded before HideWalkingAids deactivates it.
        mapPointerWasActive = mapPointer && mapPointer.activeSelf;
        reportedReshown = false;
        openedAt = Time.unscaledTime;
        HideWalkingAids();
        if (UISoundPlayer.instance) UISoundPlayer.instance.PlayParchmentSound();
        // Press state lives on the reused instance, so it is cleared here in case the previous
        // session ended in the middle of a drag.
        pressButton = -1; dragging = false; drag = Drag.None;
        lastEmptyClickTime = -10f; cycleSignature = null;
        dirty = true;
    }

    private void End()
    {
        // A repeated call returns here once both Current and cam are null.
        if (!Current && !cam) return;
        // A field being edited is committed before Current is cleared, because CommitField reaches
        // the chart through Current.
        if (Ui?.FocusedField != null) CommitField();
        var parchment = Current;
        Current = null;
        // Stamped so Open ignores a reopen request in the same frame.
        closedFrame = Time.frameCount;
        if (cam)
        {
            cam.enabled = false;
            // The camera is reparented only if something moved it, then the saved local pose and
            // field of view are written back.
            if (cam.transform.parent != camParent) cam.transform.SetParent(camParent, false);
            cam.transform.localPosition = savedLocalPosition;
            cam.transform.localRotation = savedLocalRotation;
            cam.fieldOfView = savedFov;
        }
        cam = null;
        Refs.SetPlayerControl(true);
        MouseLook.ToggleMouseLook(true);
        MouseLook.ToggleMouseLookAndCursor(true);
        if (Refs.mouseCrosshairMaterial) Refs.mouseCrosshairMaterial.color = savedCrosshairColor;
        var mapPointer = MapPointer;
        if (mapPointer) mapPointer.SetActive(mapPointerWasActive);
        if (lookUI) lookUI.SetActive(true);
        lookUI = null;
        if (UISoundPlayer.instance) UISoundPlayer.instance.PlayParchmentSound();
        // The selection is cleared and the parchment redrawn, so the sheet left in the world shows
        // no selection highlight.
        if (parchment)
        {
            parchment.Chart?.Selection.Clear();
            parchment.Redraw();
        }
        // Art textures and the gallery cache are released. Drafts, pending art, flash and hover
        // are cleared, while Ui itself stays set.
        ChartRenderer.ReleaseArt();
        ArtGallery.ClearCache();
        Ui.Pending = Ui.Draft = null;
        Ui.ArtPrev = Ui.ArtNext = null;
        Ui.FlashAction = null;
        Ui.HoverX = Ui.HoverY = null;
    }

    private void HideWalkingAids()
    {
        var crosshair = Refs.mouseCrosshairMaterial;
        // Called every frame. The colour is saved only while it is still visible, so a later call
        // cannot overwrite the saved colour with the transparent one.
        if (crosshair && crosshair.color.a > 0f)
        {
            savedCrosshairColor = crosshair.color;
            var transparent = crosshair.color; transparent.a = 0f; crosshair.color = transparent;
        }
        // Only the look text passes a name, so only its reappearance is logged.
        Hide(MapPointer, null);
        Hide(lookUI, "look text");
        if (MouseButtonPointer.instance && MouseButtonPointer.instance.controllerPointer)
            Hide(MouseButtonPointer.instance.controllerPointer.gameObject, null);
    }

    private void Hide(GameObject target, string name)
    {
        if (!target || !target.activeSelf) return;
        target.SetActive(false);
        // A re-show after the first 0.1 s of the session is logged once. Re-shows before that
        // count as part of opening and are hidden silently.
        if (name != null && Time.unscaledTime - openedAt > HoldToMove && !reportedReshown)
        {
            reportedReshown = true;
            Plugin.Log.LogInfo("The " + name + " came back on while a chart was open, so it was hidden again.");
        }
    }

    /// <summary>
    /// Null when there is no map table camera or it has no controller pointer.
    /// </summary>
    private static GameObject MapPointer =>
        !MapTableCamera.instance || !MapTableCamera.instance.controllerPointer
            ? null : MapTableCamera.instance.controllerPointer.gameObject;

    private void Frame()
    {
        // Places the camera so the whole surface fits. Distance is the larger of what the height
        // and the width need at this field of view, plus a 4% margin. Example: a surface scaled
        // 1.6 by 1.4 on a 16:9 screen gives tan 20° ≈ 0.364, height need 0.7/0.364 ≈ 1.92, width
        // need 0.8/(0.364 × 1.78) ≈ 1.24, so the distance is about 1.92 × 1.04 ≈ 2.0.
        var surface = Current.Surface;
        var scale = surface.lossyScale;
        float halfHeight = Mathf.Abs(scale.y) / 2f;
        float halfWidth = Mathf.Abs(scale.x) / 2f;
        float tan = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
        // Aspect is kept at least 0.1 and screen height at least 1, so a degenerate window cannot
        // produce a zero or infinite divisor.
        float aspect = Mathf.Max(HoldToMove, (float)Screen.width / Mathf.Max(1, Screen.height));
        float distance = Mathf.Max(halfHeight / tan, halfWidth / (tan * aspect)) * 1.04f;
        // The camera sits behind the surface along -forward and looks along forward, with
        // surface.up as screen up. Sheet x and y therefore match screen right and up.
        cam.transform.position = surface.position - surface.forward * distance;
        cam.transform.rotation = Quaternion.LookRotation(surface.forward, surface.up);
    }

    private void LateUpdate()
    {
        // Ends the session when the parchment is gone, picked up, or its surface is missing or
        // inactive. This check runs even while the game is paused.
        if (!Current || Current.held || !Current.Surface || !Current.Surface.gameObject.activeInHierarchy)
        { End(); return; }
        // While paused nothing else runs, but the chart stays open.
        if (Time.timeScale == 0f) return;
        // Mouse look is forced off every frame unless a cursor menu is handling it, so anything
        // that re-enables it is undone.
        if (!GameState.inCursorMenu) { MouseLook.ToggleMouseLook(false); MouseLook.ToggleMouseLookAndCursor(false); }
        HideWalkingAids();
        // The view is reframed every frame, so it follows a parchment that moves and adapts to
        // screen size changes.
        Frame();
        var chart = Current.Chart;
        if (chart == null) { End(); return; }
        Ui.MapMenu = Plugin.MapMenu.Value;
        // For the first 0.25 s the chart key and mouse presses are ignored, so the input that
        // opened the chart does not also act on it.
        bool settling = Time.unscaledTime - openedAt < 0.25f;

        // While a field has focus, keystrokes go to it, and the chart key and undo shortcuts are
        // off.
        if (Ui.FocusedField != null) Type(chart);
        else
        {
            if (!settling && Plugin.ChartKey.Value.IsDown()) { End(); return; }
            Shortcuts(chart);
        }

        // Layout is rebuilt each frame from current state. Wheel and press hit-testing use this
        // frame's elements.
        var map = SheetLayout.Map(chart);
        var elements = SheetLayout.Build(chart, Ui);

        bool onSheet = PointerOnSheet(out var sheet);
        // Only a wheel move of more than 0.01 counts.
        float scroll = Input.mouseScrollDelta.y;
        if (onSheet && Mathf.Abs(scroll) > 0.01f)
        {
            // The wheel goes to the first region under the pointer: library list, boat list, items
            // list, art inspector (browses images), other inspector content (104 units per notch),
            // and otherwise the map. Scrolling up gives -2 and moves a list toward its top. The
            // map zooms by 1.2 per notch around the pointer. Over other interface nothing scrolls,
            // but a redraw is still requested.
            int twoLines = scroll > 0 ? -2 : 2;
            if (Ui.LibraryOpen && SheetLayout.LibraryList(chart).Contains(sheet.x, sheet.y)) Ui.LibraryScroll += twoLines;
            else if (Ui.BoatsOpen && SheetLayout.BoatList(chart).Contains(sheet.x, sheet.y)) Ui.BoatScroll += twoLines;
            // The open compare overlay scrolls its voyage file list the same way.
            else if (Ui.CompareOpen && SheetLayout.LibraryBox(chart).Contains(sheet.x, sheet.y)) Ui.CompareScroll += twoLines;
            else if (chart.RightOpen && SheetLayout.ItemsList.Contains(sheet.x, sheet.y)) Ui.ItemsScroll += twoLines;
            else if (chart.LeftOpen && Ui.Tool == "art" && Ui.ArtFiles.Length > 1 &&
                     SheetLayout.InspectorArea(Ui).Contains(sheet.x, sheet.y))
                ArtGallery.Browse(Ui, scroll > 0 ? "prev" : "next");
            else if (chart.LeftOpen && SheetLayout.InspectorArea(Ui).Contains(sheet.x, sheet.y))
                Ui.InspectorScroll += twoLines * 52f;
            else if (map.Contains(sheet.x, sheet.y) && !SheetLayout.OnInterface(elements, sheet.x, sheet.y))
                chart.ZoomAt(map, Math.Pow(1.2, scroll), sheet.x, sheet.y);
            dirty = true;
        }
        // Only one press at a time. Buttons are checked left, right, middle, and the first one
        // down this frame wins.
        if (!settling && !Pressing && onSheet)
            for (int button = 0; button < 3; button++)
                if (Input.GetMouseButtonDown(button)) { Press(chart, map, elements, sheet, button); break; }
        // Drag steps run only while the pointer is on the sheet. Movement off the sheet is ignored
        // until the pointer returns.
        if (Pressing && Input.GetMouseButton(pressButton) && onSheet) DragTo(chart, map, sheet);
        // Release runs even when the pointer is off the sheet, so a press always ends.
        if (Pressing && Input.GetMouseButtonUp(pressButton)) Release(chart, map);
        // After a measure started with a click and no drag, the end point follows the pointer
        // until the next press.
        if (Ui.Measuring && !Pressing && onSheet && map.Contains(sheet.x, sheet.y))
        {
            chart.ToWorld(map, sheet.x, sheet.y, out Ui.MeasureEndLon, out Ui.MeasureEndLat);
            dirty = true;
        }
        // With art pending, the hover position previews placement. It is cleared when the pointer
        // leaves the map or goes over interface, and a redraw is requested only when it changes.
        if (Ui.Tool == "art" && Ui.Pending != null && onSheet && map.Contains(sheet.x, sheet.y) &&
            !SheetLayout.OnInterface(elements, sheet.x, sheet.y))
        {
            if (Ui.HoverX != sheet.x || Ui.HoverY != sheet.y)
            { Ui.HoverX = sheet.x; Ui.HoverY = sheet.y; dirty = true; }
        }
        else if (Ui.HoverX != null)
        { Ui.HoverX = Ui.HoverY = null; dirty = true; }

        // The gallery button highlight ends once flashUntil has passed.
        if (Ui.FlashAction != null && Time.unscaledTime >= flashUntil)
        { Ui.FlashAction = null; dirty = true; }

        // At most one redraw per frame, however many changes happened.
        if (dirty) { dirty = false; Current.Redraw(); }
    }

    // ------------------------------------------------------------------ keys

    private static bool Ctrl => UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
    private static bool Shift => UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);

    private void Shortcuts(ChartData chart)
    {
        if (!Ctrl) return;
        // Ctrl+Z undoes, while Ctrl+Shift+Z and Ctrl+Y redo. A redraw is requested only when Undo
        // or Redo report a change.
        if (Input.GetKeyDown(KeyCode.Z)) { dirty |= Shift ? chart.Redo() : chart.Undo(); return; }
        if (Input.GetKeyDown(KeyCode.Y)) dirty |= chart.Redo();
    }

    /// <summary>
    /// Fields where Enter adds a newline, with their length caps: note-text 20000 on a ChartNote
    /// and 1000 otherwise, notes 1000. Zero means a single-line field, which Type caps at 100
    /// characters and commits on Enter.
    /// </summary>
    private static int MultilineLimit(string field, ChartItem item)
        => field == "note-text" ? (item is ChartNote ? 20000 : 1000)
           : field == "notes" ? 1000 : 0;

    /// <summary>
    /// Lists which text fields each item type accepts. CommitField checks it before recording an
    /// undo step, so a field not listed for the item is dropped without any change.
    /// </summary>
    private static bool HasField(ChartItem item, string field) =>
        item is ChartFeature && (field == "name" || field == "note-title" || field == "notes" || field == "note-text" || field == "day" || field == "time") ||
        (item is ChartRoutePoint && (field == "name" || field == "notes" || field == "day" || field == "time")) ||
        (item is ChartWind && (field == "name" || field == "day" || field == "time")) ||
        (item is ChartNote && (field == "name" || field == "note-title" || field == "note-text" || field == "day" || field == "time")) ||
        (item is ChartSavedRoute && field == "name") ||
        (item is ChartSearch && field == "name") ||
        (item is ChartDr && field == "name");

    private void Type(ChartData chart)
    {
        // inputString holds this frame's typed characters, with backspace as '\b' and Enter as
        // '\n' or '\r'.
        string typed = UnityEngine.Input.inputString;
        if (string.IsNullOrEmpty(typed)) return;
        // The length limit comes from the item the field was focused on.
        int limit = MultilineLimit(Ui.FocusedField, chart.Item(fieldItemId));
        bool enter = false;
        foreach (char c in typed)
        {
            {
                // Right after a new location is named, all text is selected. Backspace clears it,
                // a printable character replaces it, and Enter or another control character keeps
                // the text and only drops the selection.
                if (Ui.FieldAllSelected)
                {
                    Ui.FieldAllSelected = false;
                    if (c == '\b') { Ui.FieldText = ""; continue; }
                    if (c != '\n' && c != '\r' && !char.IsControl(c)) Ui.FieldText = "";
                }
            }

            // Backspace removes the last character and does nothing on empty text.
            if (c == '\b') { if (Ui.FieldText.Length > 0) Ui.FieldText = Ui.FieldText.Substring(0, Ui.FieldText.Length - 1); }
            else if (c == '\n' || c == '\r')
            {
                // Multiline fields add '\n' for either '\n' or '\r', up to their cap. Single-line fields
                // commit on Enter, after the search copy below, and skip the rest of this frame's input.
                // Example: typing "ab" then Enter in a name field commits "ab".
                if (limit > 0) { if (Ui.FieldText.Length < limit) Ui.FieldText += "\n"; }
                else { enter = true; break; }
            }
            else if (!char.IsControl(c) && Ui.FieldText.Length < (limit > 0 ? limit : 100)) Ui.FieldText += c;
        }
        // Search fields filter live. Each keystroke copies the text into the search and resets
        // that list to its top.
        if (Ui.FocusedField == "search") { Ui.LibrarySearch = Ui.FieldText; Ui.LibraryScroll = 0; }
        if (Ui.FocusedField == "items-search") { Ui.ItemsSearch = Ui.FieldText; Ui.ItemsScroll = 0; }
        if (Ui.FocusedField == "boat-search") { Ui.BoatSearch = Ui.FieldText; Ui.BoatScroll = 0; }
        if (enter) CommitField();
        dirty = true;
    }

    // ---------------------------------------------------------- pointer tools

    private void SetTool(string tool)
    {
        // Switching tools abandons drafts, pending art, hover, eraser, measuring, area, search and
        // wind drafts and route extension, and ends any press. A DR pick and message survive only
        // when the new tool is dr.
        Ui.Tool = tool;
        Ui.Draft = Ui.Pending = null;
        Ui.ArtPrev = Ui.ArtNext = null;
        Ui.HoverX = Ui.HoverY = null;
        Ui.Eraser = false; Ui.InspectorScroll = 0f;
        // Choosing the art tool refreshes the gallery listing.
        if (tool == "art") ArtGallery.Browse(Ui, "refresh");
        Ui.Measuring = false;
        Ui.AreaDraft = null; Ui.SearchDraft = null; Ui.WindDraft = null;
        Ui.ExtendingRoute = null;
        if (tool != "dr") { Ui.DrPicked = null; Ui.DrMessage = null; }
        pressButton = -1; dragging = false; drag = Drag.None;
        dirty = true;
    }

    private void NameNewLocation(ChartData chart)
    {
        // Focuses the name field of the primary item, the location just added, with all text
        // selected, so typing replaces the default name.
        Focus(chart, "name");
        Ui.FieldAllSelected = true;
    }

    private void Focus(ChartData chart, string field)
    {
        // Focusing the same field again keeps the current edit.
        if (Ui.FocusedField == field) return;
        // Another focused field is committed first, so switching fields never loses text.
        if (Ui.FocusedField != null) CommitField();
        Ui.FieldAllSelected = false;
        Ui.FocusedField = field;
        // Fields starting with note- edit the item in the open note window. All others edit the
        // primary selection.
        fieldItemId = field.StartsWith("note-") ? Ui.OpenNote : chart.PrimaryId;
        // Editing starts from the stored value as FieldValue formats it, or from empty text.
        Ui.FieldText = FieldValue(chart, field, chart.Item(fieldItemId)) ?? "";
    }

    private static string FieldValue(ChartData chart, string field, ChartItem item)
    {
        // Art fields read the pen while drawing, and otherwise read the item as artwork.
        if (field.StartsWith("art-"))
            return ArtValue(field, Ui.Tool == "draw" ? Ui.Pen : item as ChartArt);
        // Fields not tied to an item come first, so item may be null for these. CommitField
        // compares typed text with these strings to detect an unchanged value. Speed shows at most
        // one decimal, so 5 becomes "5" and 6.2 stays "6.2".
        switch (field)
        {
            case "search": return Ui.LibrarySearch;
            case "items-search": return Ui.ItemsSearch;
            case "boat-search": return Ui.BoatSearch;
            case "speed": return chart.MeasureSpeedKn.ToString("0.#", CultureInfo.InvariantCulture);
            case "route-speed": return SheetLayout.FormatNumber(chart.SpeedKn);
            case "dr-course": return Ui.DrCourse;
            case "dr-speed": return Ui.DrSpeed;
            case "dr-hours": return Ui.DrHours;
            case "dr-percent": return Ui.DrPercent;
            case "dr-day": return Ui.DrDay;
            case "dr-time": return Ui.DrTime;
        }
        // Per-type fields. A field a type does not list breaks out to the shared lat and lon
        // handling below.
        switch (item)
        {
            case ChartFeature feature:
                switch (field)
                {
                    case "name": case "note-title": return feature.Name;
                    case "notes": case "note-text": return feature.Notes;
                    case "day": return feature.Day;
                    case "time": return feature.Time;
                    case "range": return SheetLayout.FormatNumber(feature.RangeNm);
                }
                break;
            case ChartRoutePoint point:
                switch (field)
                {
                    case "name": return point.Name;
                    case "notes": return point.Notes;
                    case "day": return point.Day;
                    case "time": return point.Time;
                }
                break;
            case ChartSavedRoute saved when field == "name": return saved.Name;
            case ChartSearch search:
                switch (field)
                {
                    case "name": return search.Label;
                    case "bearing": return ChartGeometry.FormatDirection(search.Bearing);
                    case "distance": return SheetLayout.FormatNumber(search.DistanceNm);
                    case "spread": return SheetLayout.FormatNumber(search.SpreadDeg);
                    case "tolerance": return SheetLayout.FormatNumber(search.TolerancePct);
                }
                break;
            case ChartWind wind:
                switch (field)
                {
                    case "name": return wind.Label;
                    case "bearing": return ChartGeometry.FormatDirection(wind.Bearing);
                    case "day": return wind.Day;
                    case "time": return wind.Time;
                }
                break;
            case ChartNote note:
                switch (field)
                {
                    case "name": case "note-title": return note.Name;
                    case "note-text": return note.Text;
                    case "day": return note.Day;
                    case "time": return note.Time;
                }
                break;
            case ChartDr dr when field == "name": return dr.Label;
        }
        // Lat and lon work for any item type. Any other field that matched nothing reads as empty.
        if (item != null && field == "lat") return SheetLayout.FormatDegrees(item.Lat);
        if (item != null && field == "lon") return SheetLayout.FormatDegrees(item.Lon);
        return "";
    }

    private void CommitField()
    {
        string field = Ui.FocusedField;
        string raw = Ui.FieldText;
        // Focus is cleared before any early return, so a failed parse or a missing chart still
        // ends editing and the typed text is discarded.
        Ui.FocusedField = null; Ui.FieldAllSelected = false;
        var chart = Current ? Current.Chart : null;
        if (chart == null) return;
        // Most fields use trimmed text. Multiline text keeps its raw whitespace further down.
        string text = raw.Trim();
        if (field.StartsWith("art-"))
        {
            EditArt(chart, Ui.Tool == "draw" ? Ui.Pen : chart.Item(fieldItemId) as ChartArt, field, text);
            return;
        }
        switch (field)
        {
            // Type copies search text into its search every frame, Enter's frame included.
            case "search": case "items-search": case "boat-search": return;
            case "speed":
                // Speed changes only when the text differs from the shown value and parses within
                // 0.1 to 30 knots. Otherwise the old value stays.
                if (text != FieldValue(chart, field, null) &&
                    ChartGeometry.TryParseNumber(text, 0.1, 30, out var measured)) chart.MeasureSpeedKn = measured;
                return;
            case "route-speed":
                if (text != FieldValue(chart, field, null) &&
                    ChartGeometry.TryParseNumber(text, 0.1, 30, out var plottingSpeed)) chart.SpeedKn = plottingSpeed;
                return;
            // DR inputs are stored as text and parsed only when plotting.
            case "dr-course": Ui.DrCourse = text; return;
            case "dr-speed": Ui.DrSpeed = text; return;
            case "dr-hours": Ui.DrHours = text; return;
            case "dr-percent": Ui.DrPercent = text; return;
            case "dr-day": Ui.DrDay = text; return;
            case "dr-time": Ui.DrTime = text; return;
        }
        var item = chart.Item(fieldItemId);
        // No undo step is taken when the item is gone or the raw text equals what the field
        // showed.
        if (item == null || raw == FieldValue(chart, field, item)) return;
        bool multiline = MultilineLimit(field, item) > 0;
        // Position and geometry values are ignored on locked items. Names, notes, day and time can
        // still be edited.
        if ((field == "lat" || field == "lon" || field == "range" || field == "bearing" || field == "distance" || field == "spread" || field == "tolerance") && chart.IsItemLocked(item.Id)) return;
        string value = multiline ? raw : text;
        switch (field)
        {
            case "lat": case "lon":
                // The limit passed is 90 for lat and 180 for lon.
                if (!SheetLayout.TryParseDegrees(raw, field == "lat" ? 90 : 180, out var degrees)) return;
                // Record runs only after parsing succeeds, so invalid input leaves no empty undo
                // step.
                chart.Record();
                if (field == "lat") item.Lat = degrees; else item.Lon = degrees;
                // A search given a typed position loses its anchor. FollowAnchors then runs after
                // the move.
                if (item is ChartSearch movedSearch)
                {
                    movedSearch.AnchorKind = null;
                    movedSearch.AnchorId = null;
                }
                chart.FollowAnchors();
                return;
            // Each numeric case applies only when the item type matches and the text parses in
            // range: range 0.1 to 500, distance 0.1 to 100000, spread and tolerance 0 to 90. If
            // not, control falls to the HasField check, which rejects these field names, so
            // nothing changes.
            case "range" when item is ChartFeature feature &&
                              ChartGeometry.TryParseNumber(text, 0.1, ChartGeometry.MaxRangeNm, out var range):
                chart.Record();
                feature.RangeNm = range;
                return;
            case "bearing" when (item is ChartWind || item is ChartSearch) &&
                                ChartGeometry.TryParseBearing(text, out var bearing):
                chart.Record();
                if (item is ChartWind wind) wind.Bearing = bearing;
                if (item is ChartSearch bearingSearch) bearingSearch.Bearing = bearing;
                return;
            case "distance" when item is ChartSearch search && ChartGeometry.TryParseNumber(text, 0.1, 100000, out var distance):
                chart.Record();
                search.DistanceNm = distance;
                return;
            case "spread" when item is ChartSearch search && ChartGeometry.TryParseNumber(text, 0, 90, out var spread):
                chart.Record();
                search.SpreadDeg = spread;
                return;
            case "tolerance" when item is ChartSearch search && ChartGeometry.TryParseNumber(text, 0, 90, out var tolerance):
                chart.Record();
                search.TolerancePct = tolerance;
                return;
        }
        // Only the free-text fields listed in HasField get this far. Each one records a single
        // undo step.
        if (!HasField(item, field)) return;
        chart.Record();
        switch (item)
        {
            case ChartFeature feature:
                // Feature notes are cut to 1000 characters here as well.
                if (field == "name" || field == "note-title") feature.Name = value;
                else if (field == "notes" || field == "note-text") feature.Notes = value.Length > 1000 ? value.Substring(0, 1000) : value;
                else if (field == "day") feature.Day = value;
                else if (field == "time") feature.Time = value;
                break;
            case ChartRoutePoint point:
                if (field == "name") point.Name = value;
                else if (field == "notes") point.Notes = value;
                else if (field == "day") point.Day = value;
                else if (field == "time") point.Time = value;
                break;
            // An emptied saved-route name falls back to "Saved route".
            case ChartSavedRoute saved when field == "name": saved.Name = value.Length > 0 ? value : "Saved route"; break;
            case ChartSearch search when field == "name": search.Label = value; break;
            case ChartWind wind:
                if (field == "name") wind.Label = value;
                else if (field == "day") wind.Day = value;
                else if (field == "time") wind.Time = value;
                break;
            case ChartNote note:
                if (field == "name" || field == "note-title") note.Name = value;
                else if (field == "note-text") note.Text = value;
                else if (field == "day") note.Day = value;
                else if (field == "time") note.Time = value;
                break;
            case ChartDr dr when field == "name": dr.Label = value; break;
        }
    }

    /// <summary>
    /// Maps the right-click setting to a tool name. Any value not listed gives measure.
    /// </summary>
    private static string RightClickTool() => Plugin.RightClickTool.Value switch
    {
        "Add location" => "location",
        "Select & pan" => "select",
        "Add note" => "note",
        "Encounter" => "encounter",
        "Plot route" => "route",
        "Rough area" => "area",
        "Search area" => "search",
        "Add wind" => "wind",
        _ => "measure"
    };

    private void Press(ChartData chart, SheetRect map, List<SheetElement> elements, Vector2 at, int button)
    {
        // Any press requests a redraw.
        dirty = true;
        var hit = SheetLayout.Hit(elements, at.x, at.y);
        // Any press except a left click on the focused field's own element commits that field
        // first.
        if (Ui.FocusedField != null && (button != 0 || hit == null || hit.Action != "field:" + Ui.FocusedField)) CommitField();
        // An open menu closes and swallows the press, unless it is a left click on an overlay
        // element or on the menu's own button. A click on the menu's own button then toggles it
        // shut through Act.
        if (Ui.OpenMenu != null && (button != 0 || hit == null || (!hit.Overlay && hit.Action != "menu:" + Ui.OpenMenu))) { Ui.OpenMenu = null; return; }
        // An open dropdown likewise closes and swallows the press, unless it is a left click on a
        // set- option or on the dropdown's own button.
        if (Ui.OpenDropdown != null && (button != 0 || hit == null || (!(hit.Action ?? "").StartsWith("set-") && hit.Action != "dropdown:" + Ui.OpenDropdown))) { Ui.OpenDropdown = null; return; }
        // The opacity slider starts a drag without going through Act. DragTo turns the pointer x
        // into a percentage.
        if (button == 0 && hit?.Action == "opacity")
        {
            opacityTrack = hit.Rect; drag = Drag.Opacity; pressButton = button; dragging = false;
            pressOpens = null;
            return;
        }
        // Any interface element takes the press. Only a left click on an element with an action
        // runs Act.
        if (hit != null) { if (button == 0 && hit.Action != null) Act(chart, map, hit.Action); return; }
        // Presses on interface padding or outside the map do nothing.
        if (SheetLayout.OnInterface(elements, at.x, at.y) || !map.Contains(at.x, at.y)) return;
        string explicitNote = Ui.OpenNote;
        // A map press closes the note window. explicitNote remembers it, so pressing that same
        // note does not reopen it on release.
        Ui.OpenNote = null;
        pressButton = button; dragging = false; pressTime = Time.unscaledTime; lastSheet = pressSheet = at;
        pressOpens = null;
        // A right click with art pending cancels the pending art instead of using the right-click
        // tool.
        if (button == 1 && Ui.Tool == "art" && Ui.Pending != null) { Ui.Pending = null; Ui.HoverX = Ui.HoverY = null; pressButton = -1; return; }
        // Left uses the current tool, right uses the configured right-click tool, and middle
        // always pans.
        string tool = button == 1 ? RightClickTool() : button == 0 ? Ui.Tool : "pan";
        if (Ui.Measuring && tool != "measure" && tool != "pan") Ui.Measuring = false;
        // While marking a track, the next left click adds one manual track point at the snapped
        // spot and leaves marking mode.
        if (button == 0 && Ui.MarkingTrack)
        {
            var point = chart.Snap(map, at.x, at.y, Ctrl, out _, out _);
            chart.AddManualTrackPoint(point.Lon, point.Lat);
            Ui.MarkingTrack = false;
            pressButton = -1;
            return;
        }
        if (tool == "draw" || tool == "art") { StartArt(chart, map, at, tool); return; }
        // Pan and select skip snapping. Other tools snap, with Ctrl passed to Snap, and keep the
        // snapped anchor.
        var point2 = tool == "pan" || tool == "select" ? default : chart.Snap(map, at.x, at.y, Ctrl, out pressAnchor, out _);
        pressPoint = point2;
        switch (tool)
        {
            case "pan": drag = Drag.Pan; return;
            // Left-click placements return to select, while right-click ones keep the current
            // tool. A new location gets its name field focused, and a new note or encounter opens
            // its window.
            case "location":
                chart.AddLocation(point2.Lon, point2.Lat);
                if (button == 0) SetTool("select");
                NameNewLocation(chart); pressButton = -1; return;
            case "note":
                var note = chart.AddNote(point2.Lon, point2.Lat);
                if (button == 0) SetTool("select");
                Ui.OpenNote = note.Id;
                return;
            case "encounter":
                var encounter = chart.AddFeature(new ChartFeature { Name = ChartIcons.Label("whales"), Icon = "whales" }, point2.Lon, point2.Lat);
                if (button == 0) SetTool("select");
                Ui.OpenNote = encounter.Id;
                return;
            // Each press adds one route point. The saved route being extended is passed when the
            // ExtendingRoute id resolves to one.
            case "route":
                chart.AddRoutePoint(point2.Lon, point2.Lat, chart.Item(Ui.ExtendingRoute) as ChartSavedRoute);
                pressButton = -1; return;
            // The DR tool picks a start point and ends the press. Nothing is plotted until
            // dr-plot.
            case "dr":
                chart.Select(null);
                Ui.DrPicked = PickStart(chart, point2); Ui.DrMessage = null;
                pressButton = -1; return;
            case "area":
                // Pressing on an existing ring resizes it unless Shift is held. Otherwise a new
                // area draft starts at the press point, and Release adds it only if the drag gave
                // a radius.
                var edge = AreaEdgeAt(chart, map, at);
                if (edge != null && !Shift) { chart.Select(edge.Id); drag = Drag.Resize; return; }
                chart.Select(null); drag = Drag.Area;
                Ui.AreaDraft = new ChartFeature { Lat = point2.Lat, Lon = point2.Lon };
                return;
            case "search":
                chart.Select(null); drag = Drag.Search; return;
            case "wind":
                chart.Select(null); drag = Drag.Wind; return;
            // Measuring takes two steps. The first press starts it, and a drag sets the end on
            // release. Without a drag, the end follows the pointer until a second press finishes
            // it.
            case "measure":
                if (Ui.Measuring) { FinishMeasure(chart, point2.Lon, point2.Lat); pressButton = -1; }
                else
                {
                    if (button == 0) chart.Select(null);
                    Ui.Measuring = true;
                    Ui.MeasureEndLon = Ui.MeasureLon = point2.Lon;
                    Ui.MeasureEndLat = Ui.MeasureLat = point2.Lat;
                    drag = Drag.Measure;
                }
                return;
        }
        // With the select tool, handles of the selected image artwork (not strokes) come first.
        // Handle result 1 resizes and any other nonzero value rotates.
        if (!Shift && chart.PrimaryItem is ChartArt art && !art.IsStroke && !art.Locked && chart.Shown(art))
        {
            art.SheetCenter(chart, map, out double cx, out double cy);
            int h = art.Handle(at.x - cx, at.y - cy, chart.Zoom);
            if (h != 0) { drag = h == 1 ? Drag.ArtSize : Drag.ArtRotate; return; }
        }
        // Next comes the edge of a selected area, then the hit cycle.
        if (!Shift && OnSelectedAreaEdge(chart, map, at)) { drag = Drag.Resize; return; }
        var found = NextHit(chart.HitList(map, at.x, at.y), at);
        if (found != null)
        {
            string id = found.Value.Id;
            lastEmptyClickTime = -10f;
            // Passive hits are selected but never moved, and a plain press on one pans the chart.
            if (found.Value.Passive) { chart.Select(id, Shift); if (Shift) pressButton = -1; else drag = Drag.Pan; return; }
            // Shift adds to the selection and ends the press at once.
            if (Shift) { chart.Select(id, true); pressButton = -1; }
            else
            {
                // An already selected item is removed and added again at the end of the selection
                // list, keeping the other selected items.
                if (!chart.IsSelected(id)) chart.Select(id);
                else { chart.Selection.Remove(id); chart.Selection.Add(id); }
                // Locked or immovable items pan the chart instead of moving.
                drag = chart.IsItemLocked(id) || chart.IsImmovable(id) ? Drag.Pan : Drag.Move;
                var picked = chart.Item(id);
                // A single note or encounter opens on a release without drag, unless its window is
                // the one this press just closed.
                if (chart.Selection.Count == 1 && id != explicitNote && (picked is ChartNote || picked is ChartFeature { IsEncounter: true }))
                    pressOpens = id;
            }
            return;
        }
        // Shift on the empty map starts a marquee selection.
        if (Shift) { drag = Drag.Marquee; return; }
        chart.Select(null); drag = Drag.Pan;
        float now = Time.unscaledTime;
        // A second empty click within DoubleClickTime and DoubleClickDistance adds an unsnapped
        // location. Example: clicks at (400, 300) and then 0.3 s later at (410, 305) are about
        // 11.2 pixels apart, so a location is added and named.
        if (now - lastEmptyClickTime <= DoubleClickTime && (at - lastEmptyClick).magnitude <= DoubleClickDistance)
        {
            chart.ToWorld(map, at.x, at.y, out double lon, out double lat);
            chart.AddLocation(lon, lat);
            NameNewLocation(chart);
            // Reset so a third click starts a new pair.
            lastEmptyClickTime = -10f;
            pressButton = -1;
            return;
        }
        lastEmptyClickTime = now;
        lastEmptyClick = at;
    }

    /// <summary>One click picks the point in front; clicking again in the same place cycles to the
    /// point hidden behind it. Clicking somewhere else starts the cycle again.</summary>
    private ChartData.Hit? NextHit(List<ChartData.Hit> hits, Vector2 at)
    {
        // An empty stack also forgets the cycle.
        if (hits.Count == 0) { cycleSignature = null; return null; }
        string signature = string.Join("|", hits.ConvertAll(h => h.Id + (h.Passive ? ":1" : ":0")).ToArray());
        // Advances only when the same stack is clicked within CycleDistance, wrapping modulo the
        // count. Example: three stacked hits clicked repeatedly in one spot give 0, 1, 2, 0.
        int next = signature == cycleSignature && (at - cyclePoint).magnitude <= CycleDistance ? (cycleIndex + 1) % hits.Count : 0;
        cycleSignature = signature; cyclePoint = at; cycleIndex = next;
        return hits[next];
    }

    private static bool OnSelectedAreaEdge(ChartData chart, SheetRect map, Vector2 at) =>
        chart.PrimaryItem is ChartFeature area && OnAreaEdge(chart, map, area, at);

    private static bool OnAreaEdge(ChartData chart, SheetRect map, ChartFeature area, Vector2 at)
    {
        // Locked, hidden or non-area features never count as on an edge.
        if (!area.IsArea || area.Locked || !chart.Shown(area)) return false;
        chart.ToSheet(map, area.Lon, area.Lat, out double originX, out double originY);
        // Ring radius in sheet pixels is RangeNm / 140 × Zoom. A point counts as on the ring when
        // its distance from the centre is within DragThreshold × SheetScale of that radius.
        double ringPixels = area.RangeNm / ChartData.MilesPerDegree * chart.Zoom;
        return Math.Abs(Math.Sqrt((at.x - originX) * (at.x - originX) + (at.y - originY) * (at.y - originY)) - ringPixels) <= DragThreshold * SheetScale;
    }

    /// <summary>Finds an area ring near the pointer, so an overlapped shape can still be resized.</summary>
    private static ChartFeature AreaEdgeAt(ChartData chart, SheetRect map, Vector2 at)
    {
        // The selected area is tried first, then features from last to first. Rings no larger than
        // 14 × SheetScale pixels are skipped, so tiny rings do not capture presses.
        if (OnSelectedAreaEdge(chart, map, at)) return (ChartFeature)chart.PrimaryItem;
        for (int i = chart.Features.Count - 1; i >= 0; i--)
            if (chart.Features[i].RangeNm / ChartData.MilesPerDegree * chart.Zoom > 14 * SheetScale &&
                OnAreaEdge(chart, map, chart.Features[i], at)) return chart.Features[i];
        return null;
    }

    private void FinishMeasure(ChartData chart, double lon, double lat)
    {
        Ui.Measuring = false;
        // Measuring ends either way. Very short measures, where both the lon and lat differences
        // times zoom are under DragThreshold, are dropped without setting a measure.
        if (Math.Abs(lon - Ui.MeasureLon) * chart.Zoom < DragThreshold &&
            Math.Abs(lat - Ui.MeasureLat) * chart.Zoom < DragThreshold) return;
        chart.SetMeasure(Ui.MeasureLon, Ui.MeasureLat, lon, lat);
    }

    private static DrStart PickStart(ChartData chart, GeoPoint target)
    {
        // A visible DR position matches only on exact coordinate equality.
        foreach (var position in chart.DrPositions)
            if (chart.Shown(position) && position.Lat == target.Lat && position.Lon == target.Lon)
                return StartFrom(position);
        // Otherwise the label shows the coordinates to three decimals with hemisphere letters.
        // Example: lat -12.3456 and lon 45.6 give "12.346° S · 45.600° E".
        return new DrStart
        {
            Lat = target.Lat, Lon = target.Lon,
            Label = Math.Abs(target.Lat).ToString("0.000", CultureInfo.InvariantCulture) + "° " + (target.Lat < 0 ? "S" : "N") +
                    " · " + Math.Abs(target.Lon).ToString("0.000", CultureInfo.InvariantCulture) + "° " + (target.Lon < 0 ? "W" : "E")
        };
    }

    /// <summary>
    /// Copies position, time and uncertainty. The label falls back to "DR position" and gets the
    /// formatted game time appended when T is known.
    /// </summary>
    private static DrStart StartFrom(ChartDr position) => new DrStart
    {
        Lat = position.Lat, Lon = position.Lon, T = position.T, SigmaNm = position.SigmaNm,
        Label = (position.Label.Length > 0 ? position.Label : "DR position") + (position.T.HasValue ? ", " + ChartGeometry.FormatGameTime(position.T) : "")
    };

    private ChartSearch SearchFromDrag(ChartData chart, SheetRect map, Vector2 at, bool free, out bool snapped)
    {
        chart.ToWorld(map, at.x, at.y, out double lon, out double lat);
        var corner = new GeoPoint(lat, lon);
        // Bearing snaps to the nearest multiple of 360 / SearchPoints, and % 360 turns 360 into 0.
        // Example: with SearchPoints 16 the step is 22.5, so 50° snaps to 45° and the spread is
        // 11.25°.
        double step = 360.0 / Plugin.SearchPoints.Value;
        double raw = ChartGeometry.Bearing(pressPoint, corner);
        double bearing = Math.Round(raw / step) * step % 360;
        // Without Ctrl, distance may snap along the bearing through SnapAlongRay. Ctrl, or no snap
        // target, leaves it free.
        double? snappedNm = free ? null : chart.SnapAlongRay(map, pressPoint, bearing, at.x, at.y);
        snapped = snappedNm != null;
        // Free distance is rounded to whole nautical miles with a minimum of 1, while snapped
        // distance keeps 0.1 nm. Tolerance is copied from the last search, or is 10 when there is
        // none.
        var search = new ChartSearch
        {
            Lat = pressPoint.Lat, Lon = pressPoint.Lon, Bearing = bearing,
            DistanceNm = snappedNm == null ? Math.Max(1, Math.Round(ChartGeometry.DistanceNm(pressPoint, corner))) : Math.Round(snappedNm.Value * 10) / 10,
            SpreadDeg = step / 2,
            TolerancePct = chart.Searches.Count > 0 ? chart.Searches[chart.Searches.Count - 1].TolerancePct : ChartGeometry.DefaultTolerancePct
        };
        Anchor(chart, search, pressAnchor);
        return search;
    }

    private static void Anchor(ChartData chart, ChartSearch search, ChartItem anchor)
    {
        // Kind is feature for features, route for points in the live route, and saved-point for
        // any other item. A null anchor clears both fields.
        search.AnchorKind = anchor == null ? null : anchor is ChartFeature ? "feature" :
            chart.Route.Contains(anchor as ChartRoutePoint) ? "route" : "saved-point";
        search.AnchorId = anchor?.Id;
    }

    private ChartWind WindFromDrag(ChartData chart, SheetRect map, Vector2 at, bool free)
    {
        chart.ToWorld(map, at.x, at.y, out double lon, out double lat);
        double raw = ChartGeometry.Bearing(pressPoint, new GeoPoint(lat, lon));
        // With Ctrl, bearing keeps 0.1° precision. Without it, bearing snaps to multiples of
        // 11.25°: a raw 100° gives 101.25°.
        double bearing = free ? Math.Round(raw * 10) / 10 : Math.Round(raw / ChartGeometry.CompassStep) * ChartGeometry.CompassStep % 360;
        return new ChartWind { Lat = pressPoint.Lat, Lon = pressPoint.Lon, Bearing = bearing };
    }

    private double AreaRadius(ChartData chart, SheetRect map, Vector2 at)
    {
        var corner = chart.Snap(map, at.x, at.y, Ctrl, out _, out _);
        // Snapped distance is rounded to 0.1 nm and capped at 500. It can be 0, which Release
        // treats as no area.
        return Math.Min(ChartGeometry.MaxRangeNm, Math.Round(ChartGeometry.DistanceNm(pressPoint, corner) * 10) / 10);
    }

    private void DragTo(ChartData chart, SheetRect map, Vector2 at)
    {
        // The opacity track is inset 8 pixels at each end and maps to 0 to 100. Example: with
        // track X 100 and W 216, pointer x 158 gives 50 / 200 = 0.25, so opacity 25.
        if (drag == Drag.Opacity)
        {
            var target = Ui.Tool == "draw" ? Ui.Pen : chart.PrimaryItem as ChartArt;
            if (target == null || target.Locked) return;
            float wantedFloat = Mathf.Round(100 * Mathf.Clamp01((at.x - opacityTrack.X - 8) / (opacityTrack.W - 16)));
            int wanted = (int)wantedFloat;
            if (wanted == target.Opacity) return;
            // Pen changes are not undoable. On placed art, one undo step covers the whole drag.
            if (!dragging && target != Ui.Pen) chart.Record();
            dragging = true; target.Opacity = wanted; dirty = true;
            return;
        }
        // Freehand drawing samples from the first movement. Other drags wait until the pointer
        // passes the threshold.
        if (!dragging && drag != Drag.Draw && (at - pressSheet).magnitude <= DragThreshold) return;
        if (!dragging)
        {
            dragging = true;
            lastEmptyClickTime = -10f;
            // A move started faster than HoldToMove becomes a pan.
            if (drag == Drag.Move && Time.unscaledTime - pressTime < HoldToMove) drag = Drag.Pan;
            // One undo step per drag, taken before the first change.
            if (drag == Drag.Move || drag == Drag.Resize || drag == Drag.ArtSize || drag == Drag.ArtRotate) chart.Record();
        }
        switch (drag)
        {
            case Drag.ArtSize: case Drag.ArtRotate:
                if (chart.PrimaryItem is ChartArt handled && !handled.IsStroke && !handled.Locked)
                {
                    handled.SheetCenter(chart, map, out double cx, out double cy);
                    handled.Transform(at.x - cx, at.y - cy, chart.Zoom, drag == Drag.ArtRotate);
                }
                break;
            case Drag.Draw: if (map.Contains(at.x, at.y)) Sample(chart, map, at); break;
            // Pan and move apply only the movement since the previous step.
            case Drag.Pan: chart.Pan(at.x - lastSheet.x, at.y - lastSheet.y); break;
            case Drag.Move: chart.MoveSelected(map, at.x - lastSheet.x, at.y - lastSheet.y); break;
            case Drag.Marquee: Ui.Marquee = new SheetRect(Mathf.Min(pressSheet.x, at.x), Mathf.Min(pressSheet.y, at.y), Mathf.Abs(at.x - pressSheet.x), Mathf.Abs(at.y - pressSheet.y)); break;
            case Drag.Measure: chart.ToWorld(map, at.x, at.y, out Ui.MeasureEndLon, out Ui.MeasureEndLat); break;
            // Drafts are rebuilt each step, and Release commits from lastSheet.
            case Drag.Area: if (Ui.AreaDraft != null) Ui.AreaDraft.RangeNm = AreaRadius(chart, map, at); break;
            case Drag.Search: Ui.SearchDraft = SearchFromDrag(chart, map, at, Ctrl, out bool snapped); Ui.SearchDraftSnapped = snapped; break;
            case Drag.Wind: Ui.WindDraft = WindFromDrag(chart, map, at, Ctrl); break;
            case Drag.Resize:
                if (chart.PrimaryItem is ChartFeature feature)
                {
                    chart.ToWorld(map, at.x, at.y, out double lon, out double lat);
                    // Resize sets the radius to the pointer's distance from the centre, rounded to
                    // 0.1 nm and clamped to 0.1 to 500.
                    feature.RangeNm = Math.Max(0.1, Math.Min(ChartGeometry.MaxRangeNm, Math.Round(ChartGeometry.DistanceNm(feature.At, new GeoPoint(lat, lon)) * 10) / 10));
                }
                break;
        }
        lastSheet = at; dirty = true;
    }

    private void Release(ChartData chart, SheetRect map)
    {
        if (drag == Drag.Draw && Ui.Draft != null)
        {
            var points = Ui.Draft.Points;
            // Stroke offsets are rounded to 7 decimals before placing.
            for (int i = 0; i < points.Count; i++) points[i] = Math.Round(points[i], 7);
            chart.Place(Ui.Draft);
            chart.Select(null);
            Ui.Draft = null;
        }
        // The marquee adds the items inside it to the existing selection.
        if (drag == Drag.Marquee && dragging)
            foreach (var item in chart.ItemsIn(map, pressSheet.x, pressSheet.y, lastSheet.x, lastSheet.y))
                if (!chart.IsSelected(item.Id)) chart.Selection.Add(item.Id);
        // A single moved search is snapped again at its new sheet position and re-anchored to
        // whatever it snapped to.
        if (drag == Drag.Move && dragging && chart.Selection.Count == 1 &&
            chart.PrimaryItem is ChartSearch mover && !mover.Locked)
        {
            chart.ToSheet(map, mover.Lon, mover.Lat, out double x, out double y);
            var end = chart.Snap(map, x, y, Ctrl, out var anchor, out _);
            mover.Lat = end.Lat; mover.Lon = end.Lon;
            Anchor(chart, mover, anchor);
        }
        if (drag == Drag.Measure && dragging)
        {
            var end = chart.Snap(map, lastSheet.x, lastSheet.y, Ctrl, out _, out _);
            FinishMeasure(chart, end.Lon, end.Lat);
        }
        if (drag == Drag.Area && dragging)
        {
            // An area is added only for a radius above 0, named "Rough area".
            double radius = AreaRadius(chart, map, lastSheet);
            if (radius > 0) chart.AddFeature(new ChartFeature { Name = "Rough area", RangeNm = Math.Max(0.1, radius) },
                pressPoint.Lon, pressPoint.Lat);
        }
        if (drag == Drag.Search && dragging)
            chart.AddSearch(SearchFromDrag(chart, map, lastSheet, Ctrl, out _));
        if (drag == Drag.Wind && dragging)
        {
            var wind = WindFromDrag(chart, map, lastSheet, Ctrl);
            chart.AddWind(wind.Lon, wind.Lat, wind.Bearing);
            // A wind added with the left button returns to select. A right-button wind keeps the
            // wind tool.
            if (pressButton == 0) SetTool("select");
        }
        // A press without a drag opens the note or encounter chosen at press time.
        if (!dragging && pressOpens != null) Ui.OpenNote = pressOpens;
        // All press state is cleared whatever kind of drag ran.
        Ui.Marquee = null; Ui.AreaDraft = null; Ui.SearchDraft = null; Ui.WindDraft = null; pressOpens = null; pressButton = -1;
        dragging = false; drag = Drag.None; dirty = true;
    }

    // ------------------------------------------------------------ artwork

    private void StartArt(ChartData chart, SheetRect map, Vector2 at, string tool)
    {
        chart.ToWorld(map, at.x, at.y, out double lon, out double lat);
        // Placing and erasing end the press at once. Only freehand drawing keeps a press (button
        // 0) for sampling.
        pressButton = -1;
        if (tool == "art")
        {
            if (Ui.Pending == null) return;
            Ui.Pending.Lon = lon;
            Ui.Pending.Lat = lat;
            // Pending art is placed where the pointer is, with BaseZoom set to the current zoom
            // divided by SheetScale, then the tool returns to select.
            Ui.Pending.BaseZoom = chart.Zoom / SheetScale;
            chart.Place(Ui.Pending);
            SetTool("select");
            return;
        }
        if (Ui.Eraser)
        {
            // The eraser deletes only the topmost unlocked stroke within reach, searching from
            // last to first, and only while the drawings layer is on.
            if (!chart.Layer("drawings")) return;
            for (int i = chart.Art.Count - 1; i >= 0; i--)
            {
                var stroke = chart.Art[i];
                if (stroke.IsStroke && !stroke.Locked && stroke.Hit(lon, lat, chart.Zoom, Ui.EraserRadius * SheetScale))
                {
                    chart.Select(stroke.Id, false);
                    chart.DeleteSelected();
                    return;
                }
            }
            return;
        }
        // The pen takes the current zoom as BaseZoom when it has none. EditArt zeroes it after a
        // width change.
        if (Ui.Pen.BaseZoom == 0) Ui.Pen.BaseZoom = chart.Zoom / SheetScale;
        Ui.Draft = (ChartArt)Ui.Pen.Clone();
        Ui.Draft.Lon = lon;
        Ui.Draft.Lat = lat;
        // Points are lon/lat offsets from the draft origin in x, y pairs. The first pair is the
        // origin itself.
        Ui.Draft.Points = new List<double> { 0, 0 };
        pressButton = 0;
        drag = Drag.Draw;
    }

    private static void Sample(ChartData chart, SheetRect map, Vector2 at)
    {
        var draft = Ui.Draft;
        chart.ToWorld(map, at.x, at.y, out double lon, out double lat);
        double x = lon - draft.Lon;
        double y = lat - draft.Lat;
        var points = draft.Points;
        int count = points.Count;
        double dx = x - points[count - 2];
        double dy = y - points[count - 1];
        // A sample closer than 2 × SheetScale sheet pixels to the last point is skipped, and
        // sampling stops at 32768 values, which is 16384 points.
        if (count >= 32768 || (dx * dx + dy * dy) * chart.Zoom * chart.Zoom < (2 * SheetScale) * (2 * SheetScale)) return;
        points.Add(x);
        points.Add(y);
    }

    private static string ArtValue(string field, ChartArt art)
    {
        if (art == null) return "";
        switch (field)
        {
            case "art-reach": return SheetLayout.FormatNumber(Ui.EraserRadius);
            case "art-name": return art.Name;
            case "art-width": return SheetLayout.FormatNumber(art.Width);
            case "art-opacity": return SheetLayout.FormatNumber(art.Opacity);
            case "art-rotation": return SheetLayout.FormatNumber(art.Rotation);
            // Any other field name, including art-color, shows the colour.
            default: return art.Color;
        }
    }

    private static void EditArt(ChartData chart, ChartArt art, string field, string value)
    {
        if (art == null) return;
        // Pen edits never record undo steps.
        void Record() { if (art != Ui.Pen) chart.Record(); }
        // A copy is unlocked and offset: a fixed copy moves 0.03 of the map width, and any other
        // copy moves east by DoubleClickDistance × SheetScale / Zoom degrees, capped at 180.
        if (field == "copy")
        {
            var copy = (ChartArt)art.Clone();
            copy.Locked = false;
            if (copy.Fixed) copy.ScreenX = ChartData.Clamp(copy.ScreenX + 0.03, 0, 1);
            else copy.Lon = Math.Min(180, copy.Lon + DoubleClickDistance * SheetScale / chart.Zoom);
            chart.Place(copy);
            return;
        }
        // Locked art and unchanged text are ignored.
        if (art.Locked || value == ArtValue(field, art)) return;
        switch (field)
        {
            case "art-reach":
                if (ChartGeometry.TryParseNumber(value, 1, 60, out var reach)) Ui.EraserRadius = reach;
                return;
            case "brush":
                if (Brush.Find(value) == null || art.Style == value) return;
                Record();
                art.Style = value;
                return;
            case "style":
                Record();
                // Style cycles original, parchment, ink, then original again. Any other value
                // becomes original.
                art.Style = art.Style == "original" ? "parchment" : art.Style == "parchment" ? "ink" : "original";
                return;
            case "fixed":
                Record();
                var map = SheetLayout.Map(chart);
                // Pinning to the screen stores the centre as fractions of the map, with Y measured
                // down from the top, and a width from the current span. Unpinning turns the sheet
                // centre back into a clamped world position and takes the current zoom.
                if (!art.Fixed)
                {
                    chart.ToSheet(map, art.Lon, art.Lat, out double x, out double y);
                    art.ScreenX = ChartData.Clamp((x - map.X) / map.W, 0, 1);
                    art.ScreenY = ChartData.Clamp((map.Top - y) / map.H, 0, 1);
                    art.Width = ChartData.Clamp(Math.Round(art.Span(chart.Zoom) / SheetScale), 1, 2048);
                    art.Fixed = true;
                    return;
                }
                art.SheetCenter(chart, map, out double cx, out double cy);
                chart.ToWorld(map, cx, cy, out double lon, out double lat);
                art.Lon = ChartData.Clamp(lon, -180, 180);
                art.Lat = ChartData.Clamp(lat, -90, 90);
                art.BaseZoom = ChartData.Clamp(chart.Zoom / SheetScale, 1, 100000);
                art.Fixed = false;
                return;
            case "art-name":
                Record();
                art.Name = value;
                return;
            case "art-color":
                // A missing # is added before the colour is validated.
                if (!value.StartsWith("#")) value = "#" + value;
                if (!ChartArt.ValidColor(value)) return;
                Record();
                art.Color = value;
                return;
            case "art-width":
                // Width allows 1 to 40 for strokes and 1 to 2048 for images.
                if (!ChartGeometry.TryParseNumber(value, 1, art.IsStroke ? 40 : 2048, out var width)) return;
                Record();
                art.Width = width;
                // After a pen width change BaseZoom is reset, so the next stroke takes the zoom at
                // that time.
                if (art == Ui.Pen) art.BaseZoom = 0;
                return;
            case "art-opacity":
                if (!ChartGeometry.TryParseNumber(value, 0, 100, out var opacity)) return;
                Record();
                art.Opacity = opacity;
                return;
            case "art-rotation":
                if (!ChartGeometry.TryParseNumber(value, -360, 360, out var rotation)) return;
                Record();
                art.Rotation = rotation;
                return;
        }
    }

    // ------------------------------------------------------- sheet elements

    private void Act(ChartData chart, SheetRect map, string action)
    {
        // Actions are "kind:value". Without a colon, value is null.
        int colon = action.IndexOf(':');
        string kind = colon < 0 ? action : action.Substring(0, colon);
        string value = colon < 0 ? null : action.Substring(colon + 1);
        ChartItem item = chart.PrimaryItem;
        var feature = item as ChartFeature;
        var boatTarget = SheetLayout.LibraryTarget(chart);
        switch (kind)
        {
            // A menu button toggles its menu. Opening one closes the library, boats and compare
            // panels.
            case "menu": Ui.OpenMenu = Ui.OpenMenu == value ? null : value;
                if (Ui.OpenMenu != null) Ui.LibraryOpen = Ui.BoatsOpen = Ui.CompareOpen = false; return;
            case "items-filter": Ui.ItemsFilter = value; Ui.ItemsScroll = 0; return;
            case "brush-group": Ui.BrushGroup = value; return;
            case "favourite":
                // Favourites toggle and are saved back as a comma-joined setting. When the last
                // favourite goes, the Favourites group falls back to Ink.
                if (!Ui.Favourites.Remove(value)) Ui.Favourites.Add(value);
                if (Ui.Favourites.Count == 0 && Ui.BrushGroup == "Favourites") Ui.BrushGroup = "Ink";
                Plugin.FavouriteBrushes.Value = string.Join(",", Ui.Favourites);
                return;
            case "brush":
                EditArt(chart, Ui.Tool == "draw" ? Ui.Pen : item as ChartArt, "brush", value);
                return;
            case "gallery":
                ArtGallery.Browse(Ui, value);
                // Refresh, prev and next flash their button for 0.14 s.
                if (value == "refresh" || value == "prev" || value == "next")
                { Ui.FlashAction = action; flashUntil = Time.unscaledTime + 0.14f; }
                return;
            case "tint": case "art":
                // art:erase toggles the eraser. tint:x sets colour x. art:x edits field x, with
                // the name itself as the value.
                if (value == "erase") { Ui.Eraser = !Ui.Eraser; return; }
                EditArt(chart, Ui.Tool == "draw" ? Ui.Pen : item as ChartArt, kind == "tint" ? "art-color" : value, value);
                return;
            case "field": Focus(chart, value); return;
            case "tool":
                chart.Select(null);
                SetTool(value);
                // For DR, speed is filled from the chart only when empty, while the error percent
                // is always reset from the chart.
                if (value == "dr")
                {
                    if (Ui.DrSpeed.Length == 0) Ui.DrSpeed = SheetLayout.FormatNumber(chart.SpeedKn);
                    Ui.DrPercent = SheetLayout.FormatNumber(chart.DrPercent);
                }
                break;
            case "undo": chart.Undo(); break;
            case "redo": chart.Redo(); break;
            case "lock": chart.SetLocked(true); break;
            case "unlock": chart.SetLocked(false); break;
            case "delete": chart.DeleteSelected(); break;
            case "fit": chart.Fit(map); break;
            case "toggle-left": chart.LeftOpen = !chart.LeftOpen; break;
            case "toggle-right": chart.RightOpen = !chart.RightOpen; break;
            case "layer": chart.Layers[value] = !chart.Layer(value); return;
            case "item":
                if (Ui.Tool == "draw" || Ui.Tool == "art") SetTool("select");
                chart.Select(value, Shift);
                // A selected item is centred unless it is fixed image artwork.
                if (chart.IsSelected(value) && !(chart.Item(value) is ChartArt art && !art.IsStroke && art.Fixed)) chart.CenterOn(value);
                break;
            case "show-name": if (feature != null) { chart.Record(); feature.ShowName = !feature.ShowName; } break;
            case "show-island":
                if (feature == null && !(item is ChartSearch)) return;
                chart.Record();
                if (feature != null) feature.ShowIsland = !feature.ShowIsland;
                if (item is ChartSearch showIslandSearch) showIslandSearch.ShowIsland = !showIslandSearch.ShowIsland;
                break;
            case "dropdown": Ui.OpenDropdown = Ui.OpenDropdown == value ? null : value; return;
            case "set-type":
                Ui.OpenDropdown = null;
                // Switching a feature to area gives it 10 nm, and switching back to point sets 0.
                if (feature == null || feature.Locked || feature.IsArea == (value == "area")) return;
                chart.Record(); feature.RangeNm = value == "area" ? 10 : 0; break;
            case "set-size":
                Ui.OpenDropdown = null;
                string size = string.IsNullOrEmpty(value) ? null : value;
                if (feature == null && !(item is ChartNote)) return;
                string current = feature?.Size ?? (item as ChartNote)?.Size;
                if (current == size) return;
                chart.Record();
                if (feature != null) feature.Size = size;
                if (item is ChartNote note) note.Size = size;
                break;
            case "set-icon": {
                var style = (Ui.OpenDropdown == "note-icon" ? chart.Item(Ui.OpenNote) : item) as ChartFeature;
                Ui.OpenDropdown = null;
                if (style == null || style.Icon == value || !ChartIcons.IsIcon(value)) return;
                chart.Record();
                // The name follows the new icon only while it is still a default name.
                if (style.Name == ChartIcons.Label(style.Icon) || style.Name == "New location" || style.Name == "") style.Name = ChartIcons.Label(value);
                style.Icon = value;
                return;
            }
            case "set-color":
                string color = string.IsNullOrEmpty(value) ? null : value;
                var target = Ui.OpenDropdown == "popout-color" ? chart.Item(Ui.OpenNote) : item;
                Ui.OpenDropdown = null;
                // Notes accept an empty colour, which clears it. Lines need a colour and are
                // revealed after recolouring.
                if (target is ChartNote retint && retint.Color != color) { chart.Record(); retint.Color = color; }
                if (target is ChartLine recolour && color != null && recolour.Color != color)
                { chart.Record(); recolour.Color = color; chart.Reveal(recolour); }
                return;
            case "keep-measure": chart.KeepMeasure(); break;
            case "route-visible":
                if (!(item is ChartSavedRoute visibleRoute)) break;
                chart.Record(); visibleRoute.Hidden = !visibleRoute.Hidden; break;
            case "extend-route":
                if (!(item is ChartSavedRoute extendRoute)) return;
                SetTool("route"); Ui.ExtendingRoute = extendRoute.Id; break;
            case "save-route":
                // A saved route is named by the current UTC timestamp. It is selected when
                // SaveRoute returns one.
                var saved = chart.SaveRoute(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                if (saved != null) chart.Select(saved.Id);
                break;
            case "clear-route": chart.ClearRoute(); break;
            case "open-note": Ui.OpenNote = chart.PrimaryId; break;
            case "close-note": Ui.OpenNote = null; break;
            case "reckon-from":
                if (!(item is ChartDr from)) return;
                Act(chart, map, "tool:dr");
                Ui.DrPicked = StartFrom(from);
                break;
            case "dr-latest": Ui.DrPicked = null; Ui.DrMessage = null; break;
            case "dr-plot": PlotDeadReckoning(chart); break;
            case "library": Ui.LibraryOpen = true; Ui.BoatsOpen = Ui.CompareOpen = false; Ui.LibraryScroll = 0; break;
            case "boats": Ui.BoatsOpen = true; Ui.LibraryOpen = Ui.CompareOpen = false; Ui.BoatScroll = 0; break;
            case "voyage-follow":
                chart.FollowLive = !chart.FollowLive;
                if (chart.FollowLive) VoyageFollower.PollNow(chart, out _);
                else VoyageFollower.ResetChart(chart);
                return;
            case "voyage-mark": Ui.MarkingTrack = !Ui.MarkingTrack; Ui.OpenMenu = null; break;
            case "voyage-clear": chart.ClearTrack(); Ui.OpenMenu = null; break;
            case "voyage-compare":
                Ui.CompareOpen = true;
                Ui.LibraryOpen = Ui.BoatsOpen = false;
                Ui.OpenMenu = null;
                Ui.CompareScroll = 0; Ui.CompareMessage = "";
                Ui.VoyageFiles = VoyageFollower.ListVoyageFiles().ToArray();
                break;
            case "voyage-compare-start":
                // Only a voyage track point with a time can be the compare start. Pressing the
                // current start again clears it.
                if (item is ChartTrackPoint markedTrackPoint && markedTrackPoint.Source == "voyage" && markedTrackPoint.HasTime)
                    chart.CompareStartId = chart.CompareStartId == markedTrackPoint.Id ? null : markedTrackPoint.Id;
                return;
            case "fix-label":
                if (item is ChartNavigatorFix labelledFix) { chart.Record(); labelledFix.ShowLabel = !labelledFix.ShowLabel; }
                return;
            case "compare-close": Ui.CompareOpen = false; break;
            case "compare-refresh":
                Ui.VoyageFiles = VoyageFollower.ListVoyageFiles().ToArray();
                Ui.CompareScroll = 0; Ui.CompareMessage = "";
                return;
            case "compare-add":
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fileIndex) &&
                    fileIndex >= 0 && fileIndex < Ui.VoyageFiles.Length)
                    Ui.CompareMessage = VoyageFollower.ImportComparison(chart, Ui.VoyageFiles[fileIndex]) ?? "";
                return;
            case "compare-toggle":
                var toggled = chart.FindComparison(value);
                if (toggled != null) toggled.Shown = !toggled.Shown;
                return;
            case "compare-remove": chart.RemoveComparison(value); return;
            case "compare-align": Ui.CompareAlign = !Ui.CompareAlign; return;
            case "compare-scrub":
                // "0" rewinds. Other values move the scrub by that delta, clamped between 0 and
                // the longest comparison.
                if (value == "0") Ui.CompareElapsed = 0;
                else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double delta))
                    Ui.CompareElapsed = ChartData.Clamp(Ui.CompareElapsed + delta, 0, Math.Max(0, chart.LongestComparisonElapsed()));
                return;
            case "boats-close": Ui.BoatsOpen = false; break;
            case "boats-clear":
                if (SheetLayout.BoatIdsOf(boatTarget).Length == 0) return;
                chart.Record(); SetBoats(boatTarget, new string[0]); return;
            case "boat":
                if (boatTarget == null) return;
                var chosen = new List<string>(SheetLayout.BoatIdsOf(boatTarget));
                if (!chosen.Remove(value))
                {
                    // At most 12 boats. Clicking a chosen boat removes it, and adding one turns
                    // the boats layer on.
                    if (chosen.Count >= BoatCatalog.MaxBoats) return;
                    chosen.Add(value);
                }
                chart.Record(); SetBoats(boatTarget, chosen.ToArray()); chart.Layers["boats"] = true; return;
            case "boat-provider":
                var providers = BoatCatalog.Providers();
                // Providers cycle in list order, then back to null. An unknown current value
                // restarts at the first.
                int providerIndex = Ui.BoatProvider == null ? 0 : providers.IndexOf(Ui.BoatProvider) + 1;
                Ui.BoatProvider = providerIndex < providers.Count ? providers[providerIndex] : null;
                Ui.BoatScroll = 0; return;
            case "library-close": Ui.LibraryOpen = false; break;
            case "secrets": Ui.LibrarySecrets = !Ui.LibrarySecrets; return;
            case "region":
                var regions = SheetLayout.Regions();
                int index = Ui.LibraryRegion == null ? 0 : regions.IndexOf(Ui.LibraryRegion) + 1;
                Ui.LibraryRegion = index < regions.Count ? regions[index] : null;
                Ui.LibraryScroll = 0; return;
            case "island":
                if (boatTarget == null) return;
                chart.Record();
                // A name IslandCatalog cannot find clears the island. A found island names a
                // target that still has a default or empty name.
                var chosenIsland = IslandCatalog.Find(value);
                if (boatTarget is ChartFeature chosenFeature)
                {
                    chosenFeature.IslandId = chosenIsland?.Id;
                    chosenFeature.ShowIsland = chosenIsland != null;
                    if (chosenIsland != null && (chosenFeature.Name == "New location" || chosenFeature.Name == "")) chosenFeature.Name = chosenIsland.Name;
                }
                else if (boatTarget is ChartSearch chosenSearch)
                {
                    chosenSearch.IslandId = chosenIsland?.Id;
                    chosenSearch.ShowIsland = chosenIsland != null;
                    if (chosenIsland != null && chosenSearch.Label == "") chosenSearch.Label = chosenIsland.Name;
                }
                Ui.LibraryOpen = false; break;
        }
        // Actions that end with break also close any open menu.
        Ui.OpenMenu = null;
    }

    // --------------------------------------------------------------- input

    private bool PointerOnSheet(out Vector2 sheet)
    {
        sheet = default;
        var surface = Current.Surface;
        // A ray from the mouse is cast onto the surface plane. Local -0.5 to 0.5 maps to sheet 0
        // to 1536 by 0 to 1326, y up. Example: local (0.25, -0.25) gives (1152, 331.5).
        var ray = cam.ScreenPointToRay(UnityEngine.Input.mousePosition);
        var plane = new Plane(-surface.forward, surface.position);
        if (!plane.Raycast(ray, out float along)) return false;
        var local = surface.InverseTransformPoint(ray.GetPoint(along));
        if (local.x < -0.5f || local.x > 0.5f || local.y < -0.5f || local.y > 0.5f) return false;
        sheet = new Vector2((local.x + 0.5f) * SheetLayout.Width, (local.y + 0.5f) * SheetLayout.Height);
        return true;
    }

    // ---------------------------------------------------------- small helpers

    private static void SetBoats(ChartItem item, string[] ids)
    {
        // Only features and searches carry boats.
        if (item is ChartFeature feature) feature.BoatIds = ids;
        else if (item is ChartSearch search) search.BoatIds = ids;
    }

    private static void PlotDeadReckoning(ChartData chart)
    {
        // Each failed check writes its message and stops, and nothing is plotted.
        string Fail(string message) => Ui.DrMessage = message;
        var start = SheetLayout.ReckoningStart(chart, Ui);
        if (start == null) { Fail("First, click the chart where you are."); return; }
        if (!ChartGeometry.TryParseBearing(Ui.DrCourse, out double course))
        { Fail("Course must be 0–360° or a compass point such as NE or NbE."); return; }
        if (!ChartGeometry.TryParseNumber(Ui.DrSpeed, 0, 40, out double speed))
        { Fail("Enter the speed in knots from 0 to 40."); return; }
        if (!ChartGeometry.TryParseHours(Ui.DrHours, out double hours))
        { Fail("Enter hours sailed above 0, such as 2.5 or 2:30."); return; }
        if (!ChartGeometry.TryParseNumber(Ui.DrPercent, 0, 100, out double percent))
        { Fail("Enter the error as a percentage from 0 to 100."); return; }
        double? startTime = start.T;
        // A typed day or time replaces the start's time, and then both must parse together.
        if (Ui.DrDay.Length > 0 || Ui.DrTime.Length > 0)
        {
            startTime = ChartGeometry.ParseDayTime(Ui.DrDay, Ui.DrTime);
            if (!startTime.HasValue) { Fail("Enter both day and time, such as day 12 at 14:30, or leave both blank."); return; }
        }
        // The new position's time is the start time plus hours sailed. Its uncertainty comes from
        // DrSigma, using the start's uncertainty, the error percent and the distance run.
        var end = ChartGeometry.DeadReckon(new GeoPoint(start.Lat, start.Lon), course, speed, hours, out double nm);
        chart.AddDr(new ChartDr
        {
            Lat = end.Lat, Lon = end.Lon, T = startTime == null ? null : startTime.Value + hours,
            SigmaNm = ChartGeometry.DrSigma(start.SigmaNm, percent, nm),
            Course = course, SpeedKn = speed, Hours = hours, Percent = percent,
            FromLat = start.Lat, FromLon = start.Lon, FromLabel = start.Label,
            CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
        });
        // The pick is cleared, so the next plot starts from the latest position. Course, speed and
        // percent stay for the next plot.
        Ui.DrPicked = null;
        Ui.DrHours = Ui.DrDay = Ui.DrTime = "";
        Ui.DrMessage = "Plotted a DR position after " + nm.ToString("0.0", CultureInfo.InvariantCulture) + " nm. The next one starts here.";
    }
}
