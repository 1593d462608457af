/*
 * Builds and manages the mod's settings window: a custom window definition registered with the
 * game's WindowManager, a compact map-toolbar button that toggles it, and a long scrolling panel
 * whose controls read and write the MapEnhancerSettings object held by Loader. Controls commit
 * through ApplyAndSave, which runs the settings change hook, saves, and refreshes map segment
 * colours. The one exception is the intermediate slider callback, which only runs the change hook.
 * Toggle, Show and Close find the window only by WindowIdentifier and do nothing while
 * WindowManager.Shared is null. Rows that depend on other settings are built conditionally and
 * redrawn through SetNeedsRebuild, and Unregister closes the window and releases the toolbar
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapEnhancer.UMM;
using MapEnhancer.Helpers;
using UI.Builder;
using UI.Map;
using UI.Windows;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using TMPro;
using static MapEnhancer.UMM.Loader;

namespace MapEnhancer
{
    public static class MapEnhancerSettingsWindow
    {
        /// <summary>
        /// Key under which the window is registered and later toggled, shown and closed. The debug
        /// message in RegisterWindow repeats this text as a literal, so a change here should be
        /// made there too.
        /// </summary>
        public const string WindowIdentifier = "modauthor.mapenhancer.settings";
        public const string WindowTitle = "Map Enhancer Settings";

        /// <summary>
        /// Handle returned by MapToolbar.Add for the toolbar button. It is null before
        /// RegisterToolbarButton and after Unregister, and disposing it is how this class removes
        /// the button.
        /// </summary>
        private static IDisposable _toolbarHandle;
        /// <summary>
        /// Set by RegisterWindow and set back to null by Unregister.
        /// </summary>
        private static CustomWindowDefinition _windowDefinition;

        /// <summary>
        /// Read through to Loader on every access instead of being cached. The helpers that touch
        /// it check for null or use null-conditional calls, so they tolerate settings that are not
        /// loaded.
        /// </summary>
        private static MapEnhancerSettings Settings => Loader.Settings;

        /// <summary>
        /// Creates the window definition and hands it to WindowManager. Any failure, including a
        /// missing manager, is logged and leaves the window unregistered without throwing to the
        /// caller.
        /// </summary>
        public static void RegisterWindow()
        {
            try
            {
                // Without the shared manager there is nothing to register with, so the method logs
                // and returns before building a definition.
                if (WindowManager.Shared == null)
                {
                    Loader.Log("[MapEnhancer] WindowManager.Shared not available for window registration.");
                    return;
                }

                // WindowConfig.Resizable receives two sizes and centred placement. BuilderAction
                // points at BuildSettingsPanel, so the panel contents come entirely from that
                // method.
                _windowDefinition = new CustomWindowDefinition
                {
                    Identifier = WindowIdentifier,
                    Title = WindowTitle,
                    Config = WindowConfig.Resizable(new Vector2Int(500, 620), new Vector2Int(420, 380), Window.Position.Center),
                    BuilderAction = (Action<UIPanelBuilder>)BuildSettingsPanel
                };

                WindowManager.Shared.RegisterCustomWindow(_windowDefinition);
                Loader.LogDebug("[MapEnhancer] Registered custom settings window 'modauthor.mapenhancer.settings'.");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and registration is not retried here.
                Loader.Log($"[MapEnhancer] Failed to register custom settings window: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the ME button to the right side of the map toolbar and can be called again. The
        /// previous handle is disposed first, which removes an earlier button, so repeat calls do
        /// not stack duplicates.
        /// </summary>
        public static void RegisterToolbarButton()
        {
            try
            {
                _toolbarHandle?.Dispose();

                _toolbarHandle = MapToolbar.Add(
                    MapToolbarSide.Right,
                    10,
                    (Action<UIPanelBuilder>)((builder) =>
                    {
                        // The button calls Toggle, so a click opens or closes the registered
                        // window. The tooltip's Ctrl+M matches the default mapSettingsToggle
                        // binding written by the keybinding resets below: M with modifier flag 2,
                        // which is Ctrl in SupportedModifiers.
                        builder.AddButtonCompact("ME", Toggle)
                            .Tooltip(WindowTitle, "Open the Map Enhancer configuration and preferences window (Ctrl+M).");
                    })
                );

                Loader.LogDebug("[MapEnhancer] Registered map toolbar button.");
            }
            catch (Exception ex)
            {
                Loader.Log($"[MapEnhancer] Failed to register map toolbar button: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens or closes the window by identifier. A missing WindowManager makes it a silent
        /// no-op, and exceptions are logged instead of propagating to the toolbar click or key
        /// handler.
        /// </summary>
        public static void Toggle()
        {
            try
            {
                if (WindowManager.Shared != null)
                {
                    WindowManager.Shared.ToggleWindow(WindowIdentifier);
                }
            }
            catch (Exception ex)
            {
                Loader.Log($"[MapEnhancer] Error toggling settings window: {ex.Message}");
            }
        }

        /// <summary>
        /// Same guard and error handling as Toggle, but only ever asks the manager to show the
        /// window.
        /// </summary>
        public static void Show()
        {
            try
            {
                if (WindowManager.Shared != null)
                {
                    WindowManager.Shared.ShowWindow(WindowIdentifier);
                }
            }
            catch (Exception ex)
            {
                Loader.Log($"[MapEnhancer] Error showing settings window: {ex.Message}");
            }
        }

        /// <summary>
        /// Same guard and error handling as Toggle. Unregister also uses it as its first teardown
        /// step.
        /// </summary>
        public static void Close()
        {
            try
            {
                if (WindowManager.Shared != null)
                {
                    WindowManager.Shared.CloseWindow(WindowIdentifier);
                }
            }
            catch (Exception ex)
            {
                Loader.Log($"[MapEnhancer] Error closing settings window: {ex.Message}");
            }
        }

        /// <summary>
        /// Teardown. The window is closed first, while the manager can still address it by
        /// identifier. Then the toolbar handle is disposed and both references are dropped, so a
        /// later RegisterToolbarButton starts fresh. Close catches its own errors, so a failed
        /// close does not prevent the handle from being disposed.
        /// </summary>
        public static void Unregister()
        {
            try
            {
                Close();
                _toolbarHandle?.Dispose();
                _toolbarHandle = null;
                _windowDefinition = null;
                Loader.LogDebug("[MapEnhancer] Unregistered settings window and toolbar button.");
            }
            catch (Exception ex)
            {
                Loader.Log($"[MapEnhancer] Error during settings window cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Builder callback used by the window definition. It takes the settings reference once,
        /// and every control closure below captures that same local reference. Getters and setters
        /// therefore all act on the object that was current when the panel was built.
        /// </summary>
        private static void BuildSettingsPanel(UIPanelBuilder builder)
        {
            MapEnhancerSettings settings = Settings;
            // With no settings loaded, the panel shows only a placeholder title and none of the
            // controls below are created.
            if (settings == null)
            {
                builder.AddTitle("Map Enhancer", "Settings unavailable");
                return;
            }

            // All sections sit in one vertical scroll view. The scroll builder is passed to every
            // helper and is the target of each SetNeedsRebuild call, so conditional rows further
            // down are re-evaluated after a rebuild.
            builder.VScrollView(scroll =>
            {
                // Label column width shared by the labelled rows in this view, including those
                // added by AddSliderField, AddColorField and AddKeyBindingControl.
                scroll.FieldLabelWidth = 200f;

                // SECTION: Map Display & Quick Overlay
                scroll.AddSection("Map Display & Quick Overlay");
                // Toggle pattern used throughout. The getter reads the live setting, and the
                // setter writes it and commits through ApplyAndSave, so every click is saved at
                // once and segment colours refresh. The trailing true is passed unchanged to each
                // toggle.
                scroll.AddFieldToggle(
                    "Map Quick Overlay HUD",
                    () => settings.ShowAdvancedMapWindowSettings,
                    (v) => { settings.ShowAdvancedMapWindowSettings = v; ApplyAndSave(); },
                    true
                ).Tooltip("Quick Overlay HUD", "Show the upper-right quick teleport and overlay controls inside the Map Window.");

                scroll.AddFieldToggle(
                    "Show Switch Reset Option",
                    () => settings.ShowSwitchResetOption,
                    (v) => { settings.ShowSwitchResetOption = v; ApplyAndSave(); },
                    true
                ).Tooltip("Switch Reset", "Show or hide the All to Normal / All to Thrown switch reset dropdown in the map controls.");

                scroll.AddFieldToggle(
                    "Double Click Switches",
                    () => settings.DoubleClick,
                    (v) => { settings.DoubleClick = v; ApplyAndSave(); },
                    true
                ).Tooltip("Double Click", "Require double-clicking switch indicators to throw them instead of single click.");

                // Labels and quality values are paired by position. Adding a level means inserting
                // into both collections at the same index.
                var msaaOptions = new List<string> { "Disabled (1x)", "2x", "4x", "8x" };
                var msaaValues = new MsaaQuality[] { MsaaQuality.Disabled, MsaaQuality._2x, MsaaQuality._4x, MsaaQuality._8x };
                int currentMsaaIdx = Array.IndexOf(msaaValues, settings.MSAA);
                // IndexOf returns -1 when the stored MSAA value is not in msaaValues. The dropdown
                // then shows index 2, the 4x entry, while the stored setting stays unchanged until
                // the user picks an option.
                if (currentMsaaIdx < 0) currentMsaaIdx = 2; // default 4x

                var msaaRt = scroll.AddDropdown(msaaOptions, currentMsaaIdx, (idx) =>
                {
                    // The bounds check guards the array lookup. An out-of-range index leaves MSAA
                    // untouched and nothing is saved.
                    if (idx >= 0 && idx < msaaValues.Length)
                    {
                        settings.MSAA = msaaValues[idx];
                        ApplyAndSave();
                    }
                });
                scroll.AddField("Anti-Aliasing (MSAA)", msaaRt)
                    .Tooltip("MSAA Anti-Aliasing", "Render texture anti-aliasing quality for map track geometry and markers.");

                // Slider rows go through AddSliderField, which handles committing, so this setter
                // lambda only assigns. The {0:0} px format shows 812.4 as 812 px.
                AddSliderField(scroll, "Map Window Min Size", () => settings.WindowSizeMin, (v) => settings.WindowSizeMin = v, 400f, 1600f, "{0:0} px");

                // SECTION: Track Colors & Classification
                scroll.AddSection("Track Colors & Classification");
                scroll.AddFieldToggle(
                    "Visual-Only Track Colors",
                    () => settings.UseVisualOnlyTrackColors,
                    (v) => { settings.UseVisualOnlyTrackColors = v; ApplyAndSave(); },
                    true
                ).Tooltip("Visual Colors", "Color track segments by route classification (mainline, branch, industry, unavailable).");

                scroll.AddFieldToggle(
                    "Passenger Stop Tracking",
                    () => settings.EnablePassengerStopTracking,
                    (v) => { settings.EnablePassengerStopTracking = v; ApplyAndSave(); },
                    true
                ).Tooltip("Passenger Stops", "Highlight station track spans designated for passenger stops.");

                scroll.AddFieldToggle(
                    "Industry Area Colors",
                    () => settings.EnableIndustryAreaColors,
                    (v) => { settings.EnableIndustryAreaColors = v; ApplyAndSave(); },
                    true
                ).Tooltip("Industry Areas", "Color-code track segments according to industry servicing boundaries.");

                scroll.AddFieldToggle(
                    "Show MoW Yard Tracks",
                    () => settings.ShowMoWYardTracks,
                    (v) => { settings.ShowMoWYardTracks = v; ApplyAndSave(); },
                    true
                ).Tooltip("MoW Yard Tracks", "Highlight yard-flagged track segments associated with industries; generic yard tracks are not included.");

                // The dropdown index is cast straight to and from MoWTrackColorMode, so this list
                // must stay in the enum's numeric order.
                var mowColorModes = new List<string> { "Use Industry Colour", "Separate MoW Track Colour" };
                int currentMowColorIdx = (int)settings.MoWTrackColorMode;
                // Clamping affects display only. A stored mode outside the two listed entries is
                // shown as the first option.
                if (currentMowColorIdx < 0 || currentMowColorIdx >= mowColorModes.Count)
                {
                    currentMowColorIdx = 0;
                }

                var mowColorRt = scroll.AddDropdown(mowColorModes, currentMowColorIdx, (idx) =>
                {
                    if (idx >= 0 && idx < mowColorModes.Count)
                    {
                        settings.MoWTrackColorMode = (MoWTrackColorMode)idx;
                        ApplyAndSave();
                        // A rebuild follows the commit because the dedicated MoW colour row is
                        // only built while the mode is SeparateMoWTrackColor. Switching modes adds
                        // or removes that row.
                        scroll.SetNeedsRebuild();
                    }
                });
                scroll.AddField("MoW Track Colour Mode", mowColorRt)
                    .Tooltip("MoW Track Colour Mode", "Choose whether MoW yard tracks use their associated industry colour or a dedicated colour.");

                // Evaluated once per build, so this row appears or disappears only through the
                // rebuild triggered by the mode dropdown above.
                if (settings.MoWTrackColorMode == MoWTrackColorMode.SeparateMoWTrackColor)
                {
                    AddColorField(scroll, "MoW Track Colour", () => settings.MoWTrackColor, (c) => settings.MoWTrackColor = c, MapEnhancerSettings.MoWTrackColorOrig, () => scroll.SetNeedsRebuild());
                }

                // Thickness runs from 1.5 to 4.0 and is shown with two decimals, so 2.25 is
                // displayed as 2.25.
                AddSliderField(scroll, "Track Line Thickness", () => settings.TrackLineThickness, (v) => settings.TrackLineThickness = v, 1.5f, 4.0f, "{0:0.00}");

                // Each colour row pairs a picker with a Reset button that restores the matching
                // *Orig constant from MapEnhancerSettings. These are the same constants
                // ResetTrackColors uses.
                AddColorField(scroll, "Mainline Track Color", () => settings.TrackColorMainline, (c) => settings.TrackColorMainline = c, MapEnhancerSettings.TrackColorMainlineOrig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "Branch Track Color", () => settings.TrackColorBranch, (c) => settings.TrackColorBranch = c, MapEnhancerSettings.TrackColorBranchOrig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "Industrial Track Color", () => settings.TrackColorIndustrial, (c) => settings.TrackColorIndustrial = c, MapEnhancerSettings.TrackColorIndustrialOrig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "Unavailable Track Color", () => settings.TrackColorUnavailable, (c) => settings.TrackColorUnavailable = c, MapEnhancerSettings.TrackColorUnavailableOrig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "Passenger Stop Color", () => settings.TrackColorPax, (c) => settings.TrackColorPax = c, MapEnhancerSettings.TrackColorPaxOrig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "Unreachable Track Color", () => settings.TrackColorUnreachable, (c) => settings.TrackColorUnreachable = c, MapEnhancerSettings.TrackColorUnreachableOrig, () => scroll.SetNeedsRebuild());

                // Restores the six track colours plus the MoW colour, then rebuilds. AddColorField
                // captures the colour when it builds a row, so the rebuild is what makes each
                // picker and swatch show the restored values.
                scroll.AddButton("Reset Track Colors to Defaults", () =>
                {
                    ResetTrackColors();
                    scroll.SetNeedsRebuild();
                });

                // SECTION: Track Grade Indicators & Colors
                scroll.AddSection("Track Grade Indicators & Colors");
                scroll.AddFieldToggle(
                    "Grade on Hover",
                    () => settings.ShowGradeOnHover,
                    (v) => { settings.ShowGradeOnHover = v; ApplyAndSave(); },
                    true
                ).Tooltip("Grade on Hover", "Show track grade percentage when hovering over tracks in the map.");

                scroll.AddFieldToggle(
                    "Grade Markers",
                    () => settings.ShowGradeMarkers,
                    (v) => { settings.ShowGradeMarkers = v; ApplyAndSave(); },
                    true
                ).Tooltip("Grade Markers", "Display track slope and grade badges along track segments.");

                // Grade marker slope slider with 0.5% quantized steps
                RectTransform gradeSlopeSliderRt = scroll.AddSliderQuantized(
                    () => settings.GradeMarkerMinIntensity,
                    () => $"{settings.GradeMarkerMinIntensity:0.0}%",
                    (val) => settings.GradeMarkerMinIntensity = Mathf.Round(val * 2f) / 2f,
                    0.5f, 0.5f, 5.0f,
                    (val) =>
                    {
                        // Commit callback. The value is snapped to half-percent steps by doubling,
                        // rounding and halving, then saved: 1.3 becomes 2.6, rounds to 3 and ends
                        // as 1.5, while 1.2 becomes 2.4, rounds to 2 and ends as 1.0. The callback
                        // above snaps the same way but does not save.
                        settings.GradeMarkerMinIntensity = Mathf.Round(val * 2f) / 2f;
                        ApplyAndSave();
                    }
                );
                scroll.AddField("Grade Marker Min Slope", gradeSlopeSliderRt)
                    .Tooltip("Min Slope", "Only display grade badges on track spans with slope at or exceeding this threshold (0.5% to 5.0%).");

                // Grade scale presets segmented control
                var gradeSlopeSegmented = scroll.AddSegmentedControlCompact((seg) =>
                {
                    // The threshold is read when the control is built. A preset segment is marked
                    // selected when the stored value lies within 0.1 of it, so 2.0 highlights 2.0%
                    // and 2.5 highlights none. SetGradeSlope rebuilds so the highlight follows a
                    // preset click.
                    float current = settings.GradeMarkerMinIntensity;
                    seg.AddSegment("0.5%", Mathf.Abs(current - 0.5f) < 0.1f, () => SetGradeSlope(0.5f, scroll));
                    seg.AddSegment("1.0%", Mathf.Abs(current - 1.0f) < 0.1f, () => SetGradeSlope(1.0f, scroll));
                    seg.AddSegment("2.0%", Mathf.Abs(current - 2.0f) < 0.1f, () => SetGradeSlope(2.0f, scroll));
                    seg.AddSegment("3.0%", Mathf.Abs(current - 3.0f) < 0.1f, () => SetGradeSlope(3.0f, scroll));
                    seg.AddSegment("4.0%", Mathf.Abs(current - 4.0f) < 0.1f, () => SetGradeSlope(4.0f, scroll));
                    seg.AddSegment("5.0%", Mathf.Abs(current - 5.0f) < 0.1f, () => SetGradeSlope(5.0f, scroll));
                }, true);
                scroll.AddField("Slope Pointer Scale", gradeSlopeSegmented)
                    .Tooltip("Slope Scale Presets", "Quickly select a standard slope cutoff threshold on the 1, 2, 3, 4, 5 scale.");

                // The dropdown index is cast straight to TrackOverlayMode, and the initial
                // selection is the stored mode's numeric value. These five labels must therefore
                // stay in the enum's numeric order.
                var overlayOptions = new List<string> {
                    "Routes (Default)",
                    "Track Grade",
                    "FRA Track Class",
                    "Track Condition / Wear",
                    "Vegetation Clearance"
                };

                var overlayRt = scroll.AddDropdown(overlayOptions, (int)settings.Overlay, (idx) =>
                {
                    // Clamping to 0 through 4 keeps the cast within the five listed modes.
                    // EnableGradeColorOverlay is then derived from the chosen mode and is true
                    // only for Grade, so a pick here always leaves the two settings in agreement.
                    TrackOverlayMode newMode = (TrackOverlayMode)Mathf.Clamp(idx, 0, 4);
                    settings.Overlay = newMode;
                    settings.EnableGradeColorOverlay = (newMode == TrackOverlayMode.Grade);
                    ApplyAndSave();
                });
                scroll.AddField("Active Map Overlay", overlayRt)
                    .Tooltip("Active Map Overlay", "Select which intelligence layer to color-code track segments with on the map.");

                scroll.AddFieldToggle(
                    "Show Overlay Legend",
                    () => settings.ShowTrackOverlayLegend,
                    (v) => { settings.ShowTrackOverlayLegend = v; ApplyAndSave(); },
                    true
                ).Tooltip("Show Overlay Legend", "Display the dynamic color legend above the map toolbar for active track overlays.");

                scroll.AddFieldToggle(
                    "Show Default Overlay Legend",
                    () => settings.ShowDefaultOverlayLegend,
                    (v) => { settings.ShowDefaultOverlayLegend = v; ApplyAndSave(); },
                    true
                ).Tooltip("Show Default Overlay Legend", "Display the dynamic color legend when the default Routes overlay is active.");

                // Grade color pickers
                AddColorField(scroll, "Flat Grade (< 0.1%)", () => settings.GradeColorFlat, (c) => settings.GradeColorFlat = c, MapEnhancerSettings.GradeColorFlatOrig, () => scroll.SetNeedsRebuild());
                // Five grade bands, each with its own default constant for its Reset button.
                // ResetGradeColors below restores all five at once.
                AddColorField(scroll, "0% - 1% Grade", () => settings.GradeColor0to1, (c) => settings.GradeColor0to1 = c, MapEnhancerSettings.GradeColor0to1Orig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "1% - 2% Grade", () => settings.GradeColor1to2, (c) => settings.GradeColor1to2 = c, MapEnhancerSettings.GradeColor1to2Orig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "2% - 3% Grade", () => settings.GradeColor2to3, (c) => settings.GradeColor2to3 = c, MapEnhancerSettings.GradeColor2to3Orig, () => scroll.SetNeedsRebuild());
                AddColorField(scroll, "Above 3% Grade", () => settings.GradeColorAbove3, (c) => settings.GradeColorAbove3 = c, MapEnhancerSettings.GradeColorAbove3Orig, () => scroll.SetNeedsRebuild());

                // Same pattern as the track colour reset: restore the defaults, then rebuild so
                // the pickers are recreated with the restored colours.
                scroll.AddButton("Reset Grade Colors to Defaults", () =>
                {
                    ResetGradeColors();
                    scroll.SetNeedsRebuild();
                });

                // SECTION: Marker Scaling & Zoom
                scroll.AddSection("Marker Scaling & Zoom");
                scroll.AddFieldToggle(
                    "Show Zoom Indicator",
                    () => settings.ShowZoomIndicator,
                    (v) => { settings.ShowZoomIndicator = v; ApplyAndSave(); },
                    true
                ).Tooltip("Zoom Indicator", "Display current map zoom level percentage and distance in the corner of the map window.");

                // Marker scale ranges differ by type. Junction, flare, station and sign markers
                // use 0.2 to 2.0, while crossings use 0.1 to 1.0. All are shown with two decimals
                // and a trailing x.
                AddSliderField(scroll, "Junction Marker Scale", () => settings.JunctionMarkerScale, (v) => settings.JunctionMarkerScale = v, 0.2f, 2.0f, "{0:0.00}x");
                AddSliderField(scroll, "Flare Marker Scale", () => settings.FlareScale, (v) => settings.FlareScale = v, 0.2f, 2.0f, "{0:0.00}x");
                AddSliderField(scroll, "Crossing Marker Scale", () => settings.CrossingMarkerScale, (v) => settings.CrossingMarkerScale = v, 0.1f, 1.0f, "{0:0.00}x");
                AddSliderField(scroll, "Marker Zoom Cutoff", () => settings.MarkerCutoff, (v) => settings.MarkerCutoff = v, 0.02f, 0.5f, "{0:0.00}");
                // The minimum and maximum zoom sliders use ranges that do not overlap (10 to 200
                // and 2000 to 30000), so this panel cannot set the minimum above the maximum.
                AddSliderField(scroll, "Map Min Zoom", () => settings.MapZoomMin, (v) => settings.MapZoomMin = v, 10f, 200f, "{0:0}");
                AddSliderField(scroll, "Map Max Zoom", () => settings.MapZoomMax, (v) => settings.MapZoomMax = v, 2000f, 30000f, "{0:0}");

                scroll.AddFieldToggle(
                    "Road Crossing Markers",
                    () => settings.ShowRoadCrossingMarkers,
                    (v) => { settings.ShowRoadCrossingMarkers = v; ApplyAndSave(); },
                    true
                ).Tooltip("Road Crossing Markers", "Display highway/rail crossing warning markers on the map.");

                scroll.AddFieldToggle(
                    "Station Agents & Depots",
                    () => settings.ShowStationMarkers,
                    (v) => { settings.ShowStationMarkers = v; ApplyAndSave(); },
                    true
                ).Tooltip("Station Agents & Depots", "Enable hovering over station huts for directional passenger waiting information and clicking to open the Station Agent window.");

                AddSliderField(scroll, "Station Marker Scale", () => settings.StationMarkerScale, (v) => settings.StationMarkerScale = v, 0.2f, 2.0f, "{0:0.00}x");

                scroll.AddFieldToggle(
                    "Track & Yard Signs",
                    () => settings.ShowPlayerSigns,
                    (v) => { settings.ShowPlayerSigns = v; ApplyAndSave(); },
                    true
                ).Tooltip("Track & Yard Signs", "Display player-placed track and yard signs (speed limits, whistle posts, yard limits) on the map with min-detail badges and rich hover inspection.");

                AddSliderField(scroll, "Sign Marker Scale", () => settings.PlayerSignMarkerScale, (v) => settings.PlayerSignMarkerScale = v, 0.2f, 2.0f, "{0:0.00}x");

                // SECTION: Turntable Controls & Markers
                scroll.AddSection("Turntable Controls & Markers");
                scroll.AddFieldToggle(
                    "Turntable Markers",
                    () => settings.ShowTurntableMarkers,
                    (v) => { settings.ShowTurntableMarkers = v; ApplyAndSave(); },
                    true
                ).Tooltip("Turntable Markers", "Display circular markers and live rotation bridge beams on turntables.");

                AddSliderField(scroll, "Turntable Marker Scale", () => settings.TurntableMarkerScale, (v) => settings.TurntableMarkerScale = v, 0.2f, 1.5f, "{0:0.00}x");

                scroll.AddFieldToggle(
                    "Turntable Controls",
                    () => settings.EnableTurntableControl,
                    (v) => { settings.EnableTurntableControl = v; ApplyAndSave(); },
                    true
                ).Tooltip("Turntable Controls", "Allow opening the native turntable control window and using rotation shortcuts from the map.");

                scroll.AddFieldToggle(
                    "Check Turntable Clearance",
                    () => settings.CheckTurntableClearance,
                    (v) => { settings.CheckTurntableClearance = v; ApplyAndSave(); },
                    true
                ).Tooltip("Turntable Clearance", "Prevent rotating turntables when cars are fouling the lead tracks.");

                // SECTION: Train & Cargo Telemetry
                scroll.AddSection("Train & Cargo Telemetry");
                scroll.AddFieldToggle(
                    "Train Hover Tooltip",
                    () => settings.ShowTrainHoverDetails,
                    (v) => { settings.ShowTrainHoverDetails = v; ApplyAndSave(); },
                    true
                ).Tooltip("Train Tooltip", "Show details when hovering over train icons on the map.");

                scroll.AddFieldToggle(
                    "Show Engineer / Driver",
                    () => settings.ShowTrainDriver,
                    (v) => { settings.ShowTrainDriver = v; ApplyAndSave(); },
                    true
                ).Tooltip("Engineer Display", "Display the engineer or AI assignment in train hover details.");

                scroll.AddFieldToggle(
                    "Show Train Stats (Speed/Mass)",
                    () => settings.ShowTrainStats,
                    (v) => { settings.ShowTrainStats = v; ApplyAndSave(); },
                    true
                ).Tooltip("Train Stats", "Display current velocity, car count, total tonnage, and length.");

                scroll.AddFieldToggle(
                    "Show Passenger Destinations",
                    () => settings.ShowPassengerDestinations,
                    (v) => { settings.ShowPassengerDestinations = v; ApplyAndSave(); },
                    true
                ).Tooltip("Passenger Destinations", "Display passenger counts grouped by destination in train hover details.");

                scroll.AddFieldToggle(
                    "Show Fuel / Tender Levels",
                    () => settings.ShowFuel,
                    (v) => { settings.ShowFuel = v; ApplyAndSave(); },
                    true
                ).Tooltip("Fuel Telemetry", "Show coal, water, and diesel percentages in train hover tooltips.");

                scroll.AddFieldToggle(
                    "Show Consist Cargo Summary",
                    () => settings.ShowTrainCargoSummary,
                    (v) => { settings.ShowTrainCargoSummary = v; ApplyAndSave(); },
                    true
                ).Tooltip("Cargo Summary", "Summarize loaded commodities and cargo status across the consist.");

                scroll.AddFieldToggle(
                    "Show Waybill Destinations",
                    () => settings.ShowDestinations,
                    (v) => { settings.ShowDestinations = v; ApplyAndSave(); },
                    true
                ).Tooltip("Destinations", "Display car destination towns and industries.");

                scroll.AddFieldToggle(
                    "Individual Car Hover Tooltip",
                    () => settings.ShowIndividualCarTooltip,
                    (v) => { settings.ShowIndividualCarTooltip = v; ApplyAndSave(); },
                    true
                ).Tooltip("Car Tooltips", "Show per-car details when hovering specific cars in consist.");

                // These setters round to whole points and also commit themselves, on top of
                // AddSliderField's own handling, so every slider callback for these two rows
                // saves. A drag value of 13.6 is stored and shown as 14 pt.
                AddSliderField(scroll, "Train Tooltip Font Size", () => settings.TrainTooltipFontSize, (v) => { settings.TrainTooltipFontSize = Mathf.Round(v); ApplyAndSave(); }, 10f, 24f, "{0:0} pt");
                AddSliderField(scroll, "Hover / Grade Tooltip Font Size", () => settings.GradeTooltipFontSize, (v) => { settings.GradeTooltipFontSize = Mathf.Round(v); ApplyAndSave(); }, 10f, 24f, "{0:0} pt");

                scroll.AddFieldToggle(
                    "Monitor Operational Alerts",
                    () => settings.ShowOperationalAlerts,
                    (v) => { settings.ShowOperationalAlerts = v; ApplyAndSave(); },
                    true
                ).Tooltip("Operational Alerts", "Collect HOPA conditions for the rolling stock alerts window. Map indicator visibility is controlled separately below.");

                // The five monitoring sub-toggles are built only if alert monitoring was on when
                // the panel was built. Their stored values are not touched while the rows are
                // hidden.
                if (settings.ShowOperationalAlerts)
                {
                    // The leading spaces and bullet in the label make these rows appear nested
                    // under the master toggle.
                    scroll.AddFieldToggle(
                        "  • Monitor Hotbox",
                        () => settings.ShowHotboxAlert,
                        (v) => { settings.ShowHotboxAlert = v; ApplyAndSave(); },
                        true
                    ).Tooltip("Hotbox Detection", "Include hotbox conditions in the active alert collection.");

                    scroll.AddFieldToggle(
                        "  • Monitor Low Journal Oil",
                        () => settings.ShowLowOilAlert,
                        (v) => { settings.ShowLowOilAlert = v; ApplyAndSave(); },
                        true
                    ).Tooltip("Low Oil Detection", "Include journal oil below 25% in the active alert collection.");

                    scroll.AddFieldToggle(
                        "  • Monitor Applied Handbrake",
                        () => settings.ShowHandbrakeAlert,
                        (v) => { settings.ShowHandbrakeAlert = v; ApplyAndSave(); },
                        true
                    ).Tooltip("Handbrake Detection", "Include applied handbrakes in the active alert collection.");

                    scroll.AddFieldToggle(
                        "  • Monitor Air Leak",
                        () => settings.ShowAirLeakAlert,
                        (v) => { settings.ShowAirLeakAlert = v; ApplyAndSave(); },
                        true
                    ).Tooltip("Air Leak Detection", "Include the existing anglecock and exhaust flow conditions in the active alert collection.");

                    scroll.AddFieldToggle(
                        "  • Monitor Derailment",
                        () => settings.ShowDerailmentAlert,
                        (v) => { settings.ShowDerailmentAlert = v; ApplyAndSave(); },
                        true
                    ).Tooltip("Derailment Detection", "Include cars whose verified game derailment state is active in the alert collection.");
                }

                // Indicator visibility has its own master switch, separate from the
                // alert-collection toggles above, as the tooltip describes.
                scroll.AddSection("HOPA Map Indicators");
                scroll.AddFieldToggle(
                    "Enable HOPA Map Indicators",
                    () => settings.EnableHopaMapIndicators,
                    (v) => { settings.EnableHopaMapIndicators = v; ApplyAndSave(); },
                    true
                ).Tooltip("HOPA Map Indicators", "Show or hide HOPA map visualization. Alert collection and the alert window continue to work when this is off.");

                // The per-type indicator toggles, the summary toggle and the two sizing sliders
                // appear only if indicators were enabled when the panel was built.
                if (settings.EnableHopaMapIndicators)
                {
                    scroll.AddFieldToggle(
                        "Show Hotbox Indicators",
                        () => settings.ShowHotboxIndicator,
                        (v) => { settings.ShowHotboxIndicator = v; ApplyAndSave(); },
                        true
                    );

                    scroll.AddFieldToggle(
                        "Show Low Journal Oil Indicators",
                        () => settings.ShowLowOilIndicator,
                        (v) => { settings.ShowLowOilIndicator = v; ApplyAndSave(); },
                        true
                    );

                    scroll.AddFieldToggle(
                        "Show Applied Handbrake Indicators",
                        () => settings.ShowHandbrakeIndicator,
                        (v) => { settings.ShowHandbrakeIndicator = v; ApplyAndSave(); },
                        true
                    );

                    scroll.AddFieldToggle(
                        "Show Air Leak Indicators",
                        () => settings.ShowAirLeakIndicator,
                        (v) => { settings.ShowAirLeakIndicator = v; ApplyAndSave(); },
                        true
                    );

                    scroll.AddFieldToggle(
                        "Show Derailment Indicators",
                        () => settings.ShowDerailmentIndicator,
                        (v) => { settings.ShowDerailmentIndicator = v; ApplyAndSave(); },
                        true
                    );

                    scroll.AddFieldToggle(
                        "Show Map Alert Summary",
                        () => settings.ShowHopaMapSummary,
                        (v) => { settings.ShowHopaMapSummary = v; ApplyAndSave(); },
                        true
                    );

                    // Summary text size runs from 8 to 16 and is shown in whole pixels. Indicator
                    // scale runs from 0.75 to 2.0 and is shown with two decimals.
                    AddSliderField(scroll, "Alert Summary Text Size", () => settings.HopaSummaryTextSize, (v) => settings.HopaSummaryTextSize = v, 8f, 16f, "{0:0} px");
                    AddSliderField(scroll, "Alert Indicator Scale", () => settings.HopaIndicatorScale, (v) => settings.HopaIndicatorScale = v, 0.75f, 2.0f, "{0:0.00}x");
                }

                // SECTION: Locomotive Waypoint Dispatch
                scroll.AddSection("Locomotive Waypoint Dispatch & Route Preview");
                // The CapsLock default named in the tooltip matches the LocomotiveDispatchKey
                // value written by both keybinding resets below.
                scroll.AddFieldToggle(
                    "Enable Locomotive Dispatch",
                    () => settings.EnableLocomotiveDispatch,
                    (v) => { settings.EnableLocomotiveDispatch = v; ApplyAndSave(); },
                    true
                ).Tooltip("Locomotive Dispatch", "Hold the dispatch key (default CapsLock) and left-click on track/car to dispatch. Right-click with key held cancels the waypoint.");

                scroll.AddFieldToggle(
                    "Live Route Preview Ribbon",
                    () => settings.ShowRoutePreview,
                    (v) => { settings.ShowRoutePreview = v; ApplyAndSave(); },
                    true
                ).Tooltip("Route Preview", "Display an animated flowing ribbon and destination flag on the map for locomotives traveling to a waypoint.");

                scroll.AddFieldToggle(
                    "Auto-Release Handbrakes on Dispatch",
                    () => settings.AutoReleaseHandbrakesOnDispatch,
                    (v) => { settings.AutoReleaseHandbrakesOnDispatch = v; ApplyAndSave(); },
                    true
                ).Tooltip("Auto Handbrake Release", "Automatically release all applied handbrakes across the consist when issuing a waypoint dispatch order.");

                // SECTION: Car Context Menu Operations
                scroll.AddSection("Context Menu Operations");
                scroll.AddFieldToggle(
                    "Show Inspect Button",
                    () => settings.ContextMenuShowInspect,
                    (v) => { settings.ContextMenuShowInspect = v; ApplyAndSave(); },
                    true
                ).Tooltip("Inspect Button", "Show the 'Inspect' button in the car right-click context menu.");

                scroll.AddFieldToggle(
                    "Show Select Button",
                    () => settings.ContextMenuShowSelect,
                    (v) => { settings.ContextMenuShowSelect = v; ApplyAndSave(); },
                    true
                ).Tooltip("Select Button", "Show the 'Select Car / Deselect Car' button in the car right-click context menu.");

                scroll.AddFieldToggle(
                    "Show Follow Button",
                    () => settings.ContextMenuShowFollow,
                    (v) => { settings.ContextMenuShowFollow = v; ApplyAndSave(); },
                    true
                ).Tooltip("Follow Button", "Show the 'Follow Car / Stop Follow' button in the car right-click context menu.");

                scroll.AddFieldToggle(
                    "Loco Operations (Cut)",
                    () => settings.ContextMenuEnableLocoOperations,
                    (v) => { settings.ContextMenuEnableLocoOperations = v; ApplyAndSave(); },
                    true
                ).Tooltip("Locomotive Operations", "Show locomotive-specific operations (e.g. Cut Behind Locomotive) in the context menu when right-clicking on a locomotive.");

                scroll.AddFieldToggle(
                    "Consist Brake Controls",
                    () => settings.ContextMenuEnableConsistBrakes,
                    (v) => { settings.ContextMenuEnableConsistBrakes = v; ApplyAndSave(); },
                    true
                ).Tooltip("Consist Brakes", "Show consist-wide handbrake and bleed operations in the car context menu.");

                scroll.AddFieldToggle(
                    "Consist Air Controls",
                    () => settings.ContextMenuEnableConsistAir,
                    (v) => { settings.ContextMenuEnableConsistAir = v; ApplyAndSave(); },
                    true
                ).Tooltip("Consist Air", "Show 'Connect/Disconnect Consist Air' buttons in the car context menu.");

                scroll.AddFieldToggle(
                    "Smart Handbrakes (Grade-Aware)",
                    () => settings.ContextMenuSmartHandbrakesDefault,
                    (v) => { settings.ContextMenuSmartHandbrakesDefault = v; ApplyAndSave(); },
                    true
                ).Tooltip("Smart Handbrakes", "When enabled, consist handbrakes are applied using a grade-and-tonnage formula from both ends inward. When disabled, brute-force applies/releases all handbrakes.");

                // SECTION: Keybindings & Shortcuts
                scroll.AddSection("Keybindings & Shortcuts");

                // Each row receives the KeyBinding currently held in settings and edits it in
                // place. On a rebuild these lines run again and re-read the bindings from
                // settings.
                AddKeyBindingControl(scroll, "Toggle Map (Maximize)", settings.mapToggle, "Toggles map window visibility or switches between normal and maximized map size.", () => scroll.SetNeedsRebuild());
                AddKeyBindingControl(scroll, "Follow Selected Car", settings.mapFollow, "Toggles camera tracking following the currently selected train car.", () => scroll.SetNeedsRebuild());
                AddKeyBindingControl(scroll, "Recenter on Player", settings.mapRecenter, "Centers the map camera back to the player's 3D position in the world.", () => scroll.SetNeedsRebuild());
                AddKeyBindingControl(scroll, "Toggle Settings Window", settings.mapSettingsToggle, "Opens or closes this Map Enhancer settings window.", () => scroll.SetNeedsRebuild());
                AddKeyBindingControl(scroll, "Waypoint Dispatch Modifier", settings.LocomotiveDispatchKey, "Hold this key and left-click to dispatch to waypoint/car; right-click with key held to cancel waypoint.", () => scroll.SetNeedsRebuild());

                // Restores the five bindings, then rebuilds. ResetKeybindingsToDefaults assigns
                // new KeyBinding objects, so the rows must be recreated around them.
                scroll.AddButtonCompact("Reset Keybindings to Defaults", () =>
                {
                    ResetKeybindingsToDefaults();
                    scroll.SetNeedsRebuild();
                }).Tooltip("Reset Keybindings", "Restore default shortcuts: Z (Map), Shift+Z (Follow), Ctrl+Z (Recenter), Ctrl+M (Settings).");

                // Reference rows that list fixed interactions as text and change no setting.
                scroll.AddField("Car Marker Shortcuts", "Click: Inspect | Right-Click: Context Menu | Hover: HUD | Ctrl+Click: Follow | Shift+Click: Select")
                    .Tooltip("Car Marker Shortcuts", "Interactions on map car markers:\n- Click: Open Car Inspector\n- Right-Click: Open Car Operations Context Menu\n- Hover: Display HUD info & telemetry\n- Ctrl + Click: Follow car in 3D world camera\n- Shift + Click: Select car in Train Controller HUD");

                scroll.AddField("Turntable Shortcuts", "Ctrl+Click: Clockwise Step | Alt+Click: Counter Clockwise Step | Ctrl+Shift: 180° rotation")
                    .Tooltip("Turntable Shortcuts", "Interactions on map turntable markers:\n- Click: Open native Turntable Controller window\n- Ctrl + Click: Step clockwise to next subdivision\n- Alt + Click: Step counterclockwise to next subdivision\n- Ctrl + Shift + Click: 180° rotation");

                scroll.AddField("Switch & Base Keys", "Click: Throw switch | M: Map | Ctrl+F: Flare")
                    .Tooltip("Switch & Base Game Keys", "Interactions & base game controls:\n- Click: Throw switch (or double-click if enabled in ME)\n- M: Game Map Window (set in game settings, not ME)\n- Ctrl + F: Place Flare (set in game settings, not ME)");

                scroll.AddFieldToggle(
                    "Include Modded Spawn Points",
                    () => settings.EnableModdedSpawnPoints,
                    (v) => { settings.EnableModdedSpawnPoints = v; ApplyAndSave(); },
                    true
                ).Tooltip("Modded Spawn Points", "Include third-party and custom mod spawn points in the map teleport dropdown.");

                // SECTION: Diagnostics
                scroll.AddSection("Diagnostics & Maintenance");
                scroll.AddFieldToggle(
                    "Verbose Debug Logging",
                    () => settings.EnableDebugLogging,
                    (v) => { settings.EnableDebugLogging = v; ApplyAndSave(); },
                    true
                ).Tooltip("Debug Logging", "Output detailed diagnostic and telemetry logs to Player.log.");

                // Full reset followed by a rebuild. Conditional rows such as the MoW colour, alert
                // sub-toggles and HOPA indicator options reappear or vanish according to the
                // restored values.
                scroll.AddButton("Reset All Settings to Defaults", () =>
                {
                    ResetToDefaults();
                    scroll.SetNeedsRebuild();
                });
            });
        }

        /// <summary>
        /// Handler for the slope preset segments. It stores the exact preset, which is already on
        /// the half-percent grid, then commits and rebuilds so both the slider and the selected
        /// segment reflect the new value. It does nothing when settings are not loaded.
        /// </summary>
        private static void SetGradeSlope(float slope, UIPanelBuilder scroll)
        {
            if (Settings == null) return;
            Settings.GradeMarkerMinIntensity = slope;
            ApplyAndSave();
            scroll.SetNeedsRebuild();
        }

        /// <summary>
        /// Builds a labelled slider whose text is produced by string.Format with the given format.
        /// Of the two callbacks, the first assigns and runs only the settings change hook. The
        /// second assigns and runs the full ApplyAndSave, which is the only path here that saves
        /// and recolours segments. The false argument is passed unchanged for every slider.
        /// </summary>
        private static void AddSliderField(UIPanelBuilder builder, string label, Func<float> getter, Action<float> setter, float min, float max, string format)
        {
            RectTransform sliderRt = builder.AddSlider(
                getter,
                () => string.Format(format, getter()),
                (val) =>
                {
                    setter(val);
                    // Only the change hook runs here. Nothing is written to disk and segment
                    // colours are not refreshed until the second callback commits.
                    Settings?.OnChange();
                },
                min,
                max,
                false,
                (val) =>
                {
                    setter(val);
                    ApplyAndSave();
                }
            );
            builder.AddField(label, sliderRt);
        }

        /// <summary>
        /// Builds one colour row under the given label: a dropdown hex picker with a swatch
        /// overlay, followed by a Reset button. Colours travel as hex strings through ColorHelper,
        /// and both the current and default hex strings are computed once, when the row is built.
        /// </summary>
        private static void AddColorField(UIPanelBuilder builder, string label, Func<Color> getter, Action<Color> setter, Color defaultColor, Action onRebuildNeeded)
        {
            Color current = getter();
            string currentHex = ColorHelper.HexFromColor(current);
            string defaultHex = ColorHelper.HexFromColor(defaultColor);

            // Declared before the HStack because the picker callback, defined first, refers to it.
            // The callbacks check it for null before touching it.
            Image swatchImg = null;
            RectTransform rowRt = builder.HStack(h =>
            {
                // Dropdown color picker
                var pickerRt = h.AddColorDropdown(currentHex, hex =>
                {
                    // A string that does not parse as a colour is ignored. A valid one updates the
                    // swatch at once, then stores and commits the colour.
                    if (ColorHelper.TryColorFromHex(hex, out Color newCol))
                    {
                        if (swatchImg != null) swatchImg.color = newCol;
                        setter(newCol);
                        ApplyAndSave();
                    }
                });
                // Reuses the picker's LayoutElement or adds one, then pins the picker's preferred
                // and minimum size to 48 by 20 within the row.
                var pickerLe = pickerRt.GetComponent<LayoutElement>() ?? pickerRt.gameObject.AddComponent<LayoutElement>();
                pickerLe.preferredWidth = 48f;
                pickerLe.preferredHeight = 20f;
                pickerLe.minWidth = 48f;
                pickerLe.minHeight = 20f;

                // Create color preview swatch overlay for instant color feedback!
                var swatchGo = new GameObject("ColorSwatch", typeof(RectTransform), typeof(Image), typeof(Outline));
                // Parented inside the picker and moved to the first child slot, so it draws
                // beneath the picker's other children.
                swatchGo.transform.SetParent(pickerRt, false);
                swatchGo.transform.SetAsFirstSibling();
                var swatchRt = swatchGo.GetComponent<RectTransform>();
                swatchRt.anchorMin = Vector2.zero;
                swatchRt.anchorMax = Vector2.one;
                // Anchors stretch the swatch over the picker. The offsets inset it 2 px on the
                // left, top and bottom and 18 px on the right, so on the 48 by 20 picker the
                // swatch is 28 by 16.
                swatchRt.offsetMin = new Vector2(2f, 2f);
                swatchRt.offsetMax = new Vector2(-18f, -2f);
                swatchImg = swatchGo.GetComponent<Image>();
                swatchImg.color = current;
                // The swatch ignores raycasts so clicks on it reach the picker underneath.
                swatchImg.raycastTarget = false;
                var outline = swatchGo.GetComponent<Outline>();
                // A dark, partly transparent outline offset one unit right and one down frames the
                // swatch.
                outline.effectColor = new Color(0.12f, 0.12f, 0.12f, 0.75f);
                outline.effectDistance = new Vector2(1f, -1f);

                // Reset button
                h.AddButtonCompact("Reset", () =>
                {
                    if (swatchImg != null) swatchImg.color = defaultColor;
                    setter(defaultColor);
                    // The picker was configured with the hex from build time. It is reconfigured
                    // with the default hex and a callback identical to the original, so its value
                    // matches the restored colour and later picks still update the swatch and
                    // commit.
                    if (pickerRt.GetComponent<UI.DropdownColorPicker>() is UI.DropdownColorPicker picker)
                    {
                        picker.Configure(defaultHex, hex =>
                        {
                            if (ColorHelper.TryColorFromHex(hex, out Color newCol))
                            {
                                if (swatchImg != null) swatchImg.color = newCol;
                                setter(newCol);
                                ApplyAndSave();
                            }
                        });
                    }
                    // One commit for the reset itself. The reconfigured callback commits
                    // separately for any later pick.
                    ApplyAndSave();
                }).Tooltip("Reset to Default", $"Restore original default color ({defaultHex}).");
            });
            builder.AddField(label, rowRt);
        }

        /// <summary>
        /// Builds a row with a modifier dropdown and a key dropdown for one binding. A choice is
        /// written into binding, committed through ApplyAndSave, and followed by onRebuild.
        /// Dropdown indices are mapped back to KeyCode and modifier flags through this row's
        /// keyList and SupportedModifiers.
        /// </summary>
        private static void AddKeyBindingControl(UIPanelBuilder builder, string label, KeyBinding binding, string tooltip, Action onRebuild)
        {
            // Copies the static table so a custom key can be inserted for this row without
            // altering SupportedKeys for other rows.
            var keyList = new List<(string Name, KeyCode Code)>(SupportedKeys);
            int currentKeyIdx = -1;
            // Linear search for the bound key, where the first match wins. A binding of None
            // matches entry 0.
            for (int i = 0; i < keyList.Count; i++)
            {
                if (keyList[i].Code == binding.keyCode)
                {
                    currentKeyIdx = i;
                    break;
                }
            }

            // If currently bound to custom key somehow, insert it
            if (currentKeyIdx < 0 && binding.keyCode != KeyCode.None)
            {
                // A bound key outside the table is inserted right after None, labelled with its
                // KeyCode name, and selected. For example, KeyCode.F13 gives the list None, F13,
                // A, B and so on, with index 1 selected.
                keyList.Insert(1, (binding.keyCode.ToString(), binding.keyCode));
                currentKeyIdx = 1;
            }
            else if (currentKeyIdx < 0)
            {
                currentKeyIdx = 0;
            }

            var modOptions = SupportedModifiers.Select(m => m.Name).ToList();
            int currentModIdx = 0;
            for (int i = 0; i < SupportedModifiers.Length; i++)
            {
                // Modifiers need an exact flag match. Flags 3 match Ctrl+Shift at index 4, not
                // index 3, because the table is not ordered by flag value. A combination not in
                // the table shows as None at index 0, and the stored flags stay unchanged until a
                // choice is made.
                if (SupportedModifiers[i].Flags == binding.modifiers)
                {
                    currentModIdx = i;
                    break;
                }
            }

            // Built from keyList, so dropdown indices line up with any inserted custom key.
            var keyOptions = keyList.Select(k => k.Name).ToList();

            RectTransform rowRt = builder.HStack(h =>
            {
                // Modifiers dropdown
                RectTransform modRt = h.AddDropdown(modOptions, currentModIdx, idx =>
                {
                    // The index selects a SupportedModifiers entry, whose flags replace the
                    // binding's modifiers. The rebuild refreshes the current-binding text in the
                    // tooltip.
                    if (idx >= 0 && idx < SupportedModifiers.Length)
                    {
                        binding.modifiers = SupportedModifiers[idx].Flags;
                        ApplyAndSave();
                        onRebuild();
                    }
                });
                var modLe = modRt.GetComponent<LayoutElement>() ?? modRt.gameObject.AddComponent<LayoutElement>();
                modLe.preferredWidth = 95f;
                modLe.minWidth = 80f;

                // Key dropdown
                RectTransform keyRt = h.AddDropdown(keyOptions, currentKeyIdx, idx =>
                {
                    // The index is resolved against this row's keyList, including any inserted
                    // entry, and the matching KeyCode is stored.
                    if (idx >= 0 && idx < keyList.Count)
                    {
                        binding.keyCode = keyList[idx].Code;
                        ApplyAndSave();
                        onRebuild();
                    }
                });
                var keyLe = keyRt.GetComponent<LayoutElement>() ?? keyRt.gameObject.AddComponent<LayoutElement>();
                keyLe.preferredWidth = 105f;
                keyLe.minWidth = 85f;
            });

            // The tooltip embeds the binding's string form as it was at build time, which is why
            // each dropdown change calls onRebuild.
            builder.AddField(label, rowRt).Tooltip(label, $"{tooltip}\nCurrent binding: {binding}");
        }

        /// <summary>
        /// Assigns new KeyBinding objects instead of editing the existing ones. Modifier values
        /// follow the SupportedModifiers flags (0 none, 1 Shift, 2 Ctrl), giving Z, Shift+Z, Ctrl+Z
        /// and Ctrl+M, plus CapsLock for dispatch with its modifiers left unset. ResetToDefaults
        /// writes the same values, so the two should change together.
        /// </summary>
        private static void ResetKeybindingsToDefaults()
        {
            if (Settings == null) return;
            Settings.mapToggle = new KeyBinding { keyCode = KeyCode.Z, modifiers = 0 };
            Settings.mapFollow = new KeyBinding { keyCode = KeyCode.Z, modifiers = 1 };
            Settings.mapRecenter = new KeyBinding { keyCode = KeyCode.Z, modifiers = 2 };
            Settings.mapSettingsToggle = new KeyBinding { keyCode = KeyCode.M, modifiers = 2 };
            Settings.LocomotiveDispatchKey = new KeyBinding { keyCode = KeyCode.CapsLock };
            ApplyAndSave();
            Loader.Log("[MapEnhancer] Keybindings reset to default values.");
        }

        /// <summary>
        /// The single commit path for every control: run the change hook, write to disk, then
        /// refresh the track segment colours, skipped when the map is absent.
        /// </summary>
        private static void ApplyAndSave()
        {
            // Each step is null-conditional, so when no settings are loaded only the map colour
            // refresh can run, and only if a MapBuilder exists.
            Settings?.OnChange();
            Settings?.Save(null);
            MapBuilder.Shared?.RefreshSegmentColors();
        }

        /// <summary>
        /// Restores the six track colours and the MoW colour from the same *Orig constants the
        /// per-row Reset buttons use. The MoW colour mode and the track toggles are left as they
        /// are, and a single commit follows.
        /// </summary>
        private static void ResetTrackColors()
        {
            MapEnhancerSettings s = Settings;
            if (s == null) return;
            s.TrackColorMainline = MapEnhancerSettings.TrackColorMainlineOrig;
            s.TrackColorBranch = MapEnhancerSettings.TrackColorBranchOrig;
            s.TrackColorIndustrial = MapEnhancerSettings.TrackColorIndustrialOrig;
            s.TrackColorUnavailable = MapEnhancerSettings.TrackColorUnavailableOrig;
            s.TrackColorPax = MapEnhancerSettings.TrackColorPaxOrig;
            s.TrackColorUnreachable = MapEnhancerSettings.TrackColorUnreachableOrig;
            s.MoWTrackColor = MapEnhancerSettings.MoWTrackColorOrig;
            ApplyAndSave();
            Loader.Log("[MapEnhancer] Track colors reset to default values.");
        }

        /// <summary>
        /// Restores the five grade band colours from their *Orig constants, then commits once. The
        /// overlay mode and the grade marker settings are untouched.
        /// </summary>
        private static void ResetGradeColors()
        {
            MapEnhancerSettings s = Settings;
            if (s == null) return;
            s.GradeColorFlat = MapEnhancerSettings.GradeColorFlatOrig;
            s.GradeColor0to1 = MapEnhancerSettings.GradeColor0to1Orig;
            s.GradeColor1to2 = MapEnhancerSettings.GradeColor1to2Orig;
            s.GradeColor2to3 = MapEnhancerSettings.GradeColor2to3Orig;
            s.GradeColorAbove3 = MapEnhancerSettings.GradeColorAbove3Orig;
            ApplyAndSave();
            Loader.Log("[MapEnhancer] Grade overlay colors reset to default values.");
        }

        /// <summary>
        /// Resets by copying each field from a freshly constructed MapEnhancerSettings, so the
        /// values come from that type's own initialisers. Fields are copied one by one, so a new
        /// setting is reset here only if a line is added for it. Some copied fields have no control
        /// in this panel, such as TurntableMarkerColor and the HOPA grouping and keep-open options.
        /// </summary>
        private static void ResetToDefaults()
        {
            MapEnhancerSettings s = Settings;
            if (s == null) return;

            // Create a temporary new instance to read its fresh default values
            MapEnhancerSettings defaults = new MapEnhancerSettings();

            s.ShowAdvancedMapWindowSettings = defaults.ShowAdvancedMapWindowSettings;
            s.ShowSwitchResetOption = defaults.ShowSwitchResetOption;
            s.DoubleClick = defaults.DoubleClick;
            s.MSAA = defaults.MSAA;
            s.WindowSizeMin = defaults.WindowSizeMin;

            s.UseVisualOnlyTrackColors = defaults.UseVisualOnlyTrackColors;
            s.EnablePassengerStopTracking = defaults.EnablePassengerStopTracking;
            s.EnableIndustryAreaColors = defaults.EnableIndustryAreaColors;
            s.ShowMoWYardTracks = defaults.ShowMoWYardTracks;
            s.MoWTrackColorMode = defaults.MoWTrackColorMode;
            s.TrackLineThickness = defaults.TrackLineThickness;
            s.TrackColorMainline = defaults.TrackColorMainline;
            s.TrackColorBranch = defaults.TrackColorBranch;
            s.TrackColorIndustrial = defaults.TrackColorIndustrial;
            s.TrackColorUnavailable = defaults.TrackColorUnavailable;
            s.TrackColorPax = defaults.TrackColorPax;
            s.TrackColorUnreachable = defaults.TrackColorUnreachable;
            s.MoWTrackColor = defaults.MoWTrackColor;

            s.ShowGradeOnHover = defaults.ShowGradeOnHover;
            s.ShowGradeMarkers = defaults.ShowGradeMarkers;
            s.GradeMarkerMinIntensity = defaults.GradeMarkerMinIntensity;
            // Overlay and EnableGradeColorOverlay are both copied from the defaults here, not
            // derived from each other as in the overlay dropdown.
            s.EnableGradeColorOverlay = defaults.EnableGradeColorOverlay;
            s.Overlay = defaults.Overlay;
            s.ShowTrackOverlayLegend = defaults.ShowTrackOverlayLegend;
            s.ShowDefaultOverlayLegend = defaults.ShowDefaultOverlayLegend;
            s.GradeColorFlat = defaults.GradeColorFlat;
            s.GradeColor0to1 = defaults.GradeColor0to1;
            s.GradeColor1to2 = defaults.GradeColor1to2;
            s.GradeColor2to3 = defaults.GradeColor2to3;
            s.GradeColorAbove3 = defaults.GradeColorAbove3;

            s.JunctionMarkerScale = defaults.JunctionMarkerScale;
            s.FlareScale = defaults.FlareScale;
            s.CrossingMarkerScale = defaults.CrossingMarkerScale;
            s.MarkerCutoff = defaults.MarkerCutoff;
            s.MapZoomMin = defaults.MapZoomMin;
            s.MapZoomMax = defaults.MapZoomMax;
            s.ShowRoadCrossingMarkers = defaults.ShowRoadCrossingMarkers;
            s.ShowZoomIndicator = defaults.ShowZoomIndicator;
            s.ShowStationMarkers = defaults.ShowStationMarkers;
            s.StationMarkerScale = defaults.StationMarkerScale;
            s.ShowPlayerSigns = defaults.ShowPlayerSigns;
            s.PlayerSignMarkerScale = defaults.PlayerSignMarkerScale;

            s.ShowTurntableMarkers = defaults.ShowTurntableMarkers;
            s.EnableTurntableControl = defaults.EnableTurntableControl;
            s.CheckTurntableClearance = defaults.CheckTurntableClearance;
            s.TurntableMarkerColor = defaults.TurntableMarkerColor;
            s.TurntableMarkerScale = defaults.TurntableMarkerScale;

            s.ShowTrainHoverDetails = defaults.ShowTrainHoverDetails;
            s.ShowTrainDriver = defaults.ShowTrainDriver;
            s.ShowTrainStats = defaults.ShowTrainStats;
            s.ShowPassengerDestinations = defaults.ShowPassengerDestinations;
            s.ShowFuel = defaults.ShowFuel;
            s.ShowTrainCargoSummary = defaults.ShowTrainCargoSummary;
            s.ShowDestinations = defaults.ShowDestinations;
            s.ShowIndividualCarTooltip = defaults.ShowIndividualCarTooltip;
            s.TrainTooltipFontSize = defaults.TrainTooltipFontSize;
            s.GradeTooltipFontSize = defaults.GradeTooltipFontSize;

            s.ShowOperationalAlerts = defaults.ShowOperationalAlerts;
            s.ShowHotboxAlert = defaults.ShowHotboxAlert;
            s.ShowLowOilAlert = defaults.ShowLowOilAlert;
            s.ShowHandbrakeAlert = defaults.ShowHandbrakeAlert;
            s.ShowAirLeakAlert = defaults.ShowAirLeakAlert;
            s.ShowDerailmentAlert = defaults.ShowDerailmentAlert;

            s.EnableHopaMapIndicators = defaults.EnableHopaMapIndicators;
            s.ShowHotboxIndicator = defaults.ShowHotboxIndicator;
            s.ShowLowOilIndicator = defaults.ShowLowOilIndicator;
            s.ShowHandbrakeIndicator = defaults.ShowHandbrakeIndicator;
            s.ShowAirLeakIndicator = defaults.ShowAirLeakIndicator;
            s.ShowDerailmentIndicator = defaults.ShowDerailmentIndicator;
            s.ShowHopaMapSummary = defaults.ShowHopaMapSummary;
            s.HopaSummaryTextSize = defaults.HopaSummaryTextSize;
            s.HopaIndicatorScale = defaults.HopaIndicatorScale;
            s.GroupHopaAlertsByConsist = defaults.GroupHopaAlertsByConsist;
            s.KeepHopaAlertsWindowOpenAfterSelection = defaults.KeepHopaAlertsWindowOpenAfterSelection;

            // Keybindings are written explicitly rather than copied from the defaults instance,
            // with the same values as ResetKeybindingsToDefaults.
            s.mapToggle = new KeyBinding { keyCode = KeyCode.Z, modifiers = 0 };
            s.mapFollow = new KeyBinding { keyCode = KeyCode.Z, modifiers = 1 };
            s.mapRecenter = new KeyBinding { keyCode = KeyCode.Z, modifiers = 2 };
            s.mapSettingsToggle = new KeyBinding { keyCode = KeyCode.M, modifiers = 2 };
            s.LocomotiveDispatchKey = new KeyBinding { keyCode = KeyCode.CapsLock };

            s.EnableLocomotiveDispatch = defaults.EnableLocomotiveDispatch;
            s.ShowRoutePreview = defaults.ShowRoutePreview;
            s.AutoReleaseHandbrakesOnDispatch = defaults.AutoReleaseHandbrakesOnDispatch;

            s.ContextMenuShowInspect = defaults.ContextMenuShowInspect;
            s.ContextMenuShowSelect = defaults.ContextMenuShowSelect;
            s.ContextMenuShowFollow = defaults.ContextMenuShowFollow;
            s.ContextMenuEnableLocoOperations = defaults.ContextMenuEnableLocoOperations;
            s.ContextMenuEnableConsistBrakes = defaults.ContextMenuEnableConsistBrakes;
            s.ContextMenuEnableConsistAir = defaults.ContextMenuEnableConsistAir;
            s.ContextMenuSmartHandbrakesDefault = defaults.ContextMenuSmartHandbrakesDefault;
            s.EnableModdedSpawnPoints = defaults.EnableModdedSpawnPoints;
            s.EnableDebugLogging = defaults.EnableDebugLogging;

            // A single commit after every field has been assigned. The reset button that calls
            // this then rebuilds the panel.
            ApplyAndSave();
            Loader.Log("[MapEnhancer] All settings reset to default values.");
        }

        /// <summary>
        /// Keys offered by every binding row, in dropdown order. Entry 0 must stay None, because a
        /// custom key is inserted at index 1 directly after it. Names are display text only, and
        /// bindings store the KeyCode.
        /// </summary>
        private static readonly (string Name, KeyCode Code)[] SupportedKeys = new[]
        {
            ("None", KeyCode.None),
            ("A", KeyCode.A),
            ("B", KeyCode.B),
            ("C", KeyCode.C),
            ("D", KeyCode.D),
            ("E", KeyCode.E),
            ("F", KeyCode.F),
            ("G", KeyCode.G),
            ("H", KeyCode.H),
            ("I", KeyCode.I),
            ("J", KeyCode.J),
            ("K", KeyCode.K),
            ("L", KeyCode.L),
            ("M", KeyCode.M),
            ("N", KeyCode.N),
            ("O", KeyCode.O),
            ("P", KeyCode.P),
            ("Q", KeyCode.Q),
            ("R", KeyCode.R),
            ("S", KeyCode.S),
            ("T", KeyCode.T),
            ("U", KeyCode.U),
            ("V", KeyCode.V),
            ("W", KeyCode.W),
            ("X", KeyCode.X),
            ("Y", KeyCode.Y),
            ("Z", KeyCode.Z),
            ("0", KeyCode.Alpha0),
            ("1", KeyCode.Alpha1),
            ("2", KeyCode.Alpha2),
            ("3", KeyCode.Alpha3),
            ("4", KeyCode.Alpha4),
            ("5", KeyCode.Alpha5),
            ("6", KeyCode.Alpha6),
            ("7", KeyCode.Alpha7),
            ("8", KeyCode.Alpha8),
            ("9", KeyCode.Alpha9),
            ("F1", KeyCode.F1),
            ("F2", KeyCode.F2),
            ("F3", KeyCode.F3),
            ("F4", KeyCode.F4),
            ("F5", KeyCode.F5),
            ("F6", KeyCode.F6),
            ("F7", KeyCode.F7),
            ("F8", KeyCode.F8),
            ("F9", KeyCode.F9),
            ("F10", KeyCode.F10),
            ("F11", KeyCode.F11),
            ("F12", KeyCode.F12),
            ("Space", KeyCode.Space),
            ("Tab", KeyCode.Tab),
            ("CapsLock", KeyCode.CapsLock),
            ("BackQuote (`/~)", KeyCode.BackQuote),
            ("Minus (-)", KeyCode.Minus),
            ("Equals (=)", KeyCode.Equals),
            ("LeftBracket ([)", KeyCode.LeftBracket),
            ("RightBracket (])", KeyCode.RightBracket),
            ("Semicolon (;)", KeyCode.Semicolon),
            ("Quote (')", KeyCode.Quote),
            ("Comma (,)", KeyCode.Comma),
            ("Period (.)", KeyCode.Period),
            ("Slash (/)", KeyCode.Slash),
            ("Backslash (\\)", KeyCode.Backslash),
            ("UpArrow", KeyCode.UpArrow),
            ("DownArrow", KeyCode.DownArrow),
            ("LeftArrow", KeyCode.LeftArrow),
            ("RightArrow", KeyCode.RightArrow),
            ("Home", KeyCode.Home),
            ("End", KeyCode.End),
            ("PageUp", KeyCode.PageUp),
            ("PageDown", KeyCode.PageDown),
            ("Insert", KeyCode.Insert),
            ("Delete", KeyCode.Delete)
        };

        // Modifier flags: Shift = 1, Ctrl = 2, Alt = 4
        private static readonly (string Name, int Flags)[] SupportedModifiers = new[]
        {
            ("None", 0),
            ("Shift", 1),
            ("Ctrl", 2),
            ("Alt", 4),
            ("Ctrl+Shift", 3),
            ("Ctrl+Alt", 6),
            ("Alt+Shift", 5),
            ("Ctrl+Alt+Shift", 7)
        };
    }
}
