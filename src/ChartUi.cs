/*
 * Plain data classes for the chart interface. SheetElement describes one drawn element,
 * ChartUiState holds a chart's open panels, tool choice, drafts and view state, and DrStart holds
 * a picked starting point. None of them has methods; all fields are public and mutable.
 */
using System;
using System.Collections.Generic;

namespace ChartroomAtSea
{
    internal sealed class SheetElement
    {
        /// <summary>
        /// One flat class serves every Kind; fields a given element does not set keep their
        /// defaults.
        /// </summary>
        public enum Kinds { Fill, Frame, Text, Button, Field, Check, Boat, Preview, Swatch }

        public Kinds Kind;
        public ArtAsset Preview;
        public ChartArt Sample;
        public Brush SampleBrush;
        public SheetRect Rect;
        public string Text;
        public float Size;
        public float Fraction;
        public Ink Ink;
        public bool Center, Right, On, Frameless, Multiline, AllSelected, Overlay;
        public string Placeholder;
        public string Action;
    }
    // Open panel and local view state.
    internal sealed class ChartUiState
    {
        public ChartArt Draft;
        public ChartArt Pending;
        public bool Eraser;
        public bool HighQuality;
        /// <summary>
        /// Starts on the select tool with a fountain-style pen. Pen is readonly only as a
        /// reference, so its style and colour can still change.
        /// </summary>
        public string Tool = "select";
        public readonly ChartArt Pen = new ChartArt { Style = "fountain", Color = "#337bc7", BaseZoom = 0 };
        public double EraserRadius = 5;
        public string BrushGroup = "Ink";
        public readonly List<string> Favourites = new List<string>();
        public int ArtIndex;
        /// <summary>
        /// Starts as an empty array rather than null, so length checks work before any files are
        /// assigned.
        /// </summary>
        public string[] ArtFiles = Array.Empty<string>();
        public ArtAsset ArtPrev, ArtNext;
        public string ArtMessage = "";
        public string FlashAction;
        /// <summary>
        /// Null when there is no hover position.
        /// </summary>
        public float? HoverX, HoverY;
        public string OpenMenu;
        public string FocusedField;
        public bool FieldAllSelected;
        public string FieldText = "";
        public bool LibraryOpen, LibrarySecrets, BoatsOpen, MapMenu;
        public string OpenDropdown;
        public string LibrarySearch = "", ItemsSearch = "", ItemsFilter = "all";
        public string LibraryRegion;
        public int LibraryScroll;
        public string BoatSearch = "", BoatProvider;
        public int BoatScroll, ItemsScroll;
        public float InspectorScroll;
        public string InspectorFor;
        /// <summary>
        /// Null when there is no marquee.
        /// </summary>
        public SheetRect? Marquee;
        public bool Measuring;
        public double MeasureLon, MeasureLat, MeasureEndLon, MeasureEndLat;
        public ChartFeature AreaDraft;
        public ChartSearch SearchDraft;
        public bool SearchDraftSnapped;
        public ChartWind WindDraft;
        public string ExtendingRoute;
        public string OpenNote;
        /// <summary>
        /// These are kept as strings, so they hold text as typed and start empty.
        /// </summary>
        public string DrCourse = "", DrSpeed = "", DrHours = "", DrPercent = "";
        public string DrDay = "", DrTime = "";
        public DrStart DrPicked;
        public string DrMessage;
        public bool MarkingTrack;
        public bool CompareOpen;
        public int CompareScroll;
        public string[] VoyageFiles = Array.Empty<string>();
        public string CompareMessage = "";
        public bool CompareAlign;
        public double CompareElapsed;
    }
    internal sealed class DrStart
    {
        public double Lat, Lon, SigmaNm;
        /// <summary>
        /// T is nullable, so a start can be recorded without it.
        /// </summary>
        public double? T;
        public string Label;
    }
}
