/*
 * Builds a map window listing vehicles that have active HopaAlertManager alerts, with counts, type
 * filters, a sort choice and collapsible groups. Register must run first: it registers the window,
 * adds a toolbar button that toggles it, and subscribes to HopaAlertManager.Changed, and
 * Unregister undoes all three. Build runs on every rebuild and stores the scroll view's
 * SetNeedsRebuild in _refreshPanel, so each toggle, button or alert change redraws the whole panel
 * from the shared static filter, sort and expansion state. States are filtered by SelectedTypes,
 * grouped by consist or by vehicle, then groups and the vehicles inside them are ordered by
 * _sortMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using UI.Builder;
using UI.Map;
using UI.Windows;
using UnityEngine;

namespace MapEnhancer;

internal static class MapEnhancerAlertsWindow
{
    /// <summary>
    /// The same key registers, toggles and closes the window, so all three calls must use it.
    /// </summary>
    private const string Identifier = "modder.mapenhancer.rollingstockalerts";
    /// <summary>
    /// Disposed before re-adding in Register, so calling Register twice leaves a single toolbar
    /// button.
    /// </summary>
    private static IDisposable? _toolbarHandle;
    /// <summary>
    /// Null until the first Build and again after Unregister, which is why every caller uses
    /// ?.Invoke.
    /// </summary>
    private static Action? _refreshPanel;
    /// <summary>
    /// Holds group keys (GroupId in consist mode, negated instance IDs in vehicle mode) and
    /// survives rebuilds and mode switches.
    /// </summary>
    private static readonly HashSet<int> ExpandedGroups = new();
    /// <summary>
    /// An empty set disables filtering; otherwise a vehicle shows when its flags contain any
    /// selected type.
    /// </summary>
    private static readonly HashSet<HopaAlertType> SelectedTypes = new();
    /// <summary>
    /// Dropdown index: 0 priority, 1 type, 2 vehicle identification, 3 consist; any other value
    /// falls to the priority ordering.
    /// </summary>
    private static int _sortMode;

    public static void Register()
    {
        // Without a window manager nothing is registered, including the toolbar button and the
        // event handler.
        if (WindowManager.Shared == null) return;

        WindowManager.Shared.RegisterCustomWindow(new CustomWindowDefinition
        {
            Identifier = Identifier,
            Title = "Rolling Stock Alerts",
            Config = WindowConfig.Resizable(new Vector2Int(600, 700), new Vector2Int(440, 360), Window.Position.Upper),
            BuilderAction = Build,
        });

        _toolbarHandle?.Dispose();
        _toolbarHandle = MapToolbar.Add(MapToolbarSide.Left, 11, builder =>
        {
            builder.AddButtonCompact("Alerts", Toggle)
                .Tooltip("Rolling Stock Alerts", "Review active HOPA alerts by train and vehicle.");
        });
        // Removing before adding keeps one subscription even if Register runs repeatedly.
        HopaAlertManager.Changed -= OnAlertsChanged;
        HopaAlertManager.Changed += OnAlertsChanged;
    }

    public static void Unregister()
    {
        HopaAlertManager.Changed -= OnAlertsChanged;
        // Dropped so alert changes after unregistering no longer try to rebuild the removed panel.
        _refreshPanel = null;
        _toolbarHandle?.Dispose();
        _toolbarHandle = null;
        if (WindowManager.Shared != null) WindowManager.Shared.CloseWindow(Identifier);
    }

    public static void Toggle() => WindowManager.Shared?.ToggleWindow(Identifier);
    private static void OnAlertsChanged()
    {
        _refreshPanel?.Invoke();
        MapEnhancer.Instance?.UpdateHopaSummary();
    }

    private static void Build(UIPanelBuilder builder) =>
        builder.VScrollView(scroll =>
        {
            _refreshPanel = scroll.SetNeedsRebuild;
            scroll.AddTitle("Rolling Stock Alerts", "Active Hotbox, Oil, Handbrake, Air Leak, and Derailment conditions");

            scroll.AddSection("Current Status");
            scroll.AddField("Active alert occurrences", HopaAlertManager.TotalOccurrences.ToString());
            scroll.AddField("Applied Handbrake occurrences", HopaAlertManager.HandbrakeOccurrences.ToString());
            scroll.AddField("Affected vehicles", HopaAlertManager.AffectedVehicles.ToString());
            scroll.AddField("Affected trains / consists", HopaAlertManager.AffectedConsists.ToString());

            scroll.AddSection("Window Options");
            scroll.AddFieldToggle("Group vehicles by train / consist",
                () => global::MapEnhancer.UMM.Loader.Settings.GroupHopaAlertsByConsist,
                value =>
                {
                    global::MapEnhancer.UMM.Loader.Settings.GroupHopaAlertsByConsist = value;
                    // Notifies settings listeners, persists, then rebuilds so the list regroups at
                    // once.
                    global::MapEnhancer.UMM.Loader.Settings.OnChange();
                    global::MapEnhancer.UMM.Loader.Settings.Save(null);
                    _refreshPanel?.Invoke();
                }, true);
            scroll.AddFieldToggle("Keep window open after selecting a vehicle",
                () => global::MapEnhancer.UMM.Loader.Settings.KeepHopaAlertsWindowOpenAfterSelection,
                value =>
                {
                    global::MapEnhancer.UMM.Loader.Settings.KeepHopaAlertsWindowOpenAfterSelection = value;
                    // No rebuild here, since this setting is only read when Select Vehicle is
                    // clicked.
                    global::MapEnhancer.UMM.Loader.Settings.Save(null);
                }, true);

            scroll.AddSection("Alert Filters (match any selected type)");
            AddFilter(scroll, "Hotbox", HopaAlertType.Hotbox, HopaAlertManager.HotboxColor);
            AddFilter(scroll, "Low Journal Oil", HopaAlertType.LowOil, HopaAlertManager.LowOilColor);
            AddFilter(scroll, "Applied Handbrake", HopaAlertType.Handbrake, HopaAlertManager.HandbrakeColor);
            AddFilter(scroll, "Air Leak", HopaAlertType.AirLeak, HopaAlertManager.AirLeakColor);
            AddFilter(scroll, "Derailment", HopaAlertType.Derailment, HopaAlertManager.DerailmentColor);
            scroll.AddButton("Select All Alert Types", () =>
            {
                SelectedTypes.Clear();
                // Filling the set with the five types from AllTypes makes every filter toggle show
                // as checked.
                SelectedTypes.UnionWith(AllTypes());
                _refreshPanel?.Invoke();
            });
            scroll.AddButton("Clear Alert Type Filters", () =>
            {
                SelectedTypes.Clear();
                _refreshPanel?.Invoke();
            });

            var sortOptions = new List<TMPro.TMP_Dropdown.OptionData>
            {
                new("Alert priority"),
                new("Alert type"),
                new("Vehicle identification"),
                new("Train / consist"),
            };
            scroll.AddField("Sort by", scroll.AddDropdown(sortOptions, _sortMode, idx =>
            {
                _sortMode = idx;
                _refreshPanel?.Invoke();
            }));

            scroll.AddSection("Affected Rolling Stock");
            // States without a Car are dropped, which makes the later Car! uses hold; e.g. with
            // Hotbox and AirLeak selected, a LowOil|AirLeak state passes and a Handbrake-only
            // state does not.
            var filteredStates = HopaAlertManager.ActiveAlerts.Where(s => s.Car != null &&
                (SelectedTypes.Count == 0 || SelectedTypes.Any(t => (s.ActiveAlerts & t) != 0))).ToList();
            // In vehicle mode each car becomes its own one-member group keyed by its negated
            // instance ID.
            var visible = global::MapEnhancer.UMM.Loader.Settings.GroupHopaAlertsByConsist
                ? filteredStates.GroupBy(s => s.GroupId).ToList()
                : filteredStates.GroupBy(s => -s.Car!.GetInstanceID()).ToList();
            scroll.AddButton("Expand All Groups", () =>
            {
                // Captures this build's visible list, so only groups present now are expanded.
                foreach (var group in visible) ExpandedGroups.Add(group.Key);
                _refreshPanel?.Invoke();
            });
            scroll.AddButton("Collapse All Groups", () =>
            {
                ExpandedGroups.Clear();
                _refreshPanel?.Invoke();
            });
            // Mode 1 uses the group's lowest TypeOrder, mode 2 the name of its first vehicle after
            // SortStates, mode 3 its first ConsistName; the default uses the most urgent Priority,
            // then more total alerts first, e.g. two priority-0 groups with 3 and 5 alerts list
            // the 5-alert group first.
            IOrderedEnumerable<IGrouping<int, HopaAlertState>> orderedGroups = _sortMode switch
            {
                1 => visible.OrderBy(g => g.Min(s => TypeOrder(s.ActiveAlerts))),
                2 => visible.OrderBy(g => VehicleName(SortStates(g).First().Car!), StringComparer.OrdinalIgnoreCase),
                3 => visible.OrderBy(g => g.First().ConsistName, StringComparer.OrdinalIgnoreCase),
                _ => visible.OrderBy(g => g.Min(s => Priority(s.ActiveAlerts))).ThenByDescending(g => g.Sum(s => s.AlertCount)),
            };
            foreach (var group in orderedGroups)
            {
                var groupStates = SortStates(group).ToList();
                // In grouped mode every state in the group is the same train/consist;
                // in vehicle mode the group IS the single vehicle.
                var heading = global::MapEnhancer.UMM.Loader.Settings.GroupHopaAlertsByConsist
                    ? groupStates[0].ConsistName
                    : VehicleName(groupStates[0].Car!);
                var totalAlerts = groupStates.Sum(s => s.AlertCount);
                var totalHandbrakes = groupStates.Sum(s => s.HandbrakeCount);
                // Vehicle mode reports 1 connected vehicle because the group is the car itself.
                var connected = global::MapEnhancer.UMM.Loader.Settings.GroupHopaAlertsByConsist
                    ? groupStates[0].ConnectedCount
                    : 1;
                // Produces e.g. "ABC 12 — 3 alerts, 1 handbrakes, 2 affected / 8 connected
                // vehicles".
                var label = $"{heading} — {totalAlerts} alerts, {totalHandbrakes} handbrakes, {groupStates.Count} affected / {connected} connected vehicles";
                scroll.AddButton((ExpandedGroups.Contains(group.Key) ? "▼ " : "▶ ") + label, () =>
                {
                    // HashSet.Add returns false when the key is already present, so this one line
                    // toggles expansion.
                    if (!ExpandedGroups.Add(group.Key)) ExpandedGroups.Remove(group.Key);
                    _refreshPanel?.Invoke();
                });
                // Collapsed groups show only their heading button.
                if (!ExpandedGroups.Contains(group.Key)) continue;

                foreach (var state in groupStates)
                {
                    // Copied into a local so each button's closure keeps its own car.
                    var car = state.Car!;
                    scroll.AddField("Vehicle", VehicleName(car));
                    var count = state.HandbrakeCount > 0
                        ? $"{state.AlertCount} alerts, {state.HandbrakeCount} handbrake"
                        : $"{state.AlertCount} alerts";
                    scroll.AddField($"Active alerts ({count})", FormatAlerts(state.ActiveAlerts));
                    scroll.AddButton("Locate on Map", () => MapEnhancer.FocusOnCar(car, false));
                    scroll.AddButton("Highlight on Map", () => MapEnhancer.HighlightCarOnMap(car));
                    scroll.AddButton("Select Vehicle", () =>
                    {
                        // Focuses the car before the window may close.
                        MapEnhancer.FocusOnCar(car, true);
                        if (!global::MapEnhancer.UMM.Loader.Settings.KeepHopaAlertsWindowOpenAfterSelection)
                            WindowManager.Shared?.CloseWindow(Identifier);
                    });
                }
            }
        });

    /// <summary>
    /// Orders vehicles inside a group with the same _sortMode as the groups; OrderBy is stable, so
    /// in mode 3 within one consist the Priority-free input order is kept.
    /// </summary>
    private static IEnumerable<HopaAlertState> SortStates(IEnumerable<HopaAlertState> states) => _sortMode switch
    {
        1 => states.OrderBy(s => TypeOrder(s.ActiveAlerts)).ThenBy(s => VehicleName(s.Car!), StringComparer.OrdinalIgnoreCase),
        2 => states.OrderBy(s => VehicleName(s.Car!), StringComparer.OrdinalIgnoreCase),
        3 => states.OrderBy(s => s.ConsistName, StringComparer.OrdinalIgnoreCase),
        _ => states.OrderBy(s => Priority(s.ActiveAlerts)).ThenBy(s => VehicleName(s.Car!), StringComparer.OrdinalIgnoreCase),
    };
    /// <summary>
    /// Derailment or Hotbox gives 0, AirLeak 1, LowOil 2, anything else (such as Handbrake alone)
    /// 3; e.g. LowOil|AirLeak gives 1.
    /// </summary>
    private static int Priority(HopaAlertType type) => (type & (HopaAlertType.Derailment | HopaAlertType.Hotbox)) != 0 ? 0 : (type & HopaAlertType.AirLeak) != 0 ? 1 : (type & HopaAlertType.LowOil) != 0 ? 2 : 3;
    /// <summary>
    /// Returns the index of the first match in Hotbox, LowOil, Handbrake, AirLeak order, else 4
    /// (e.g. Derailment alone); Handbrake|Derailment gives 2.
    /// </summary>
    private static int TypeOrder(HopaAlertType type) => (type & HopaAlertType.Hotbox) != 0 ? 0 : (type & HopaAlertType.LowOil) != 0 ? 1 : (type & HopaAlertType.Handbrake) != 0 ? 2 : (type & HopaAlertType.AirLeak) != 0 ? 3 : 4;
    private static void AddFilter(UIPanelBuilder scroll, string name, HopaAlertType type, Color color)
    {
        // Counts all active states with this flag, ignoring the other filters and whether Car is
        // null.
        var count = HopaAlertManager.ActiveAlerts.Count(s => (s.ActiveAlerts & type) != 0);
        // Unchecking removes the type; if that empties the set, filtering switches off entirely.
        scroll.AddFieldToggle($"{name} ({count})",
            () => SelectedTypes.Contains(type),
            value => { if (value) SelectedTypes.Add(type); else SelectedTypes.Remove(type); _refreshPanel?.Invoke(); }, true)
            .Tooltip(name, $"Filter to vehicles with this alert. Color: #{ColorUtility.ToHtmlStringRGB(color)}");
    }

    private static IEnumerable<HopaAlertType> AllTypes()
    {
        // Lists the five filterable types in the same order as the filter toggles.
        yield return HopaAlertType.Hotbox; yield return HopaAlertType.LowOil; yield return HopaAlertType.Handbrake; yield return HopaAlertType.AirLeak; yield return HopaAlertType.Derailment;
    }

    private static string VehicleName(Model.Car car)
    {
        // A null car yields an empty name, which sorts first under ordinal comparison.
        if (car == null) return string.Empty;
        var reportingMark = car.Ident.ReportingMark ?? string.Empty;
        var roadNumber = car.Ident.RoadNumber ?? string.Empty;
        // Trim drops the space when only one part exists; if both are empty it falls back to
        // DisplayName, then id.
        var rollingStockId = $"{reportingMark} {roadNumber}".Trim();
        return string.IsNullOrWhiteSpace(rollingStockId) ? car.DisplayName ?? car.id ?? string.Empty : rollingStockId;
    }

    private static string FormatAlerts(HopaAlertType type)
    {
        // The output order is fixed as Hotbox, Low Oil, Handbrake, Air Leak, Derailment, each
        // wrapped in a rich-text color tag using the manager's hex RGB color; no matching flags
        // yields an empty string.
        var values = new List<string>(5);
        if ((type & HopaAlertType.Hotbox) != 0) values.Add($"<color=#{ColorUtility.ToHtmlStringRGB(HopaAlertManager.HotboxColor)}>H Hotbox</color>");
        if ((type & HopaAlertType.LowOil) != 0) values.Add($"<color=#{ColorUtility.ToHtmlStringRGB(HopaAlertManager.LowOilColor)}>O Low Journal Oil</color>");
        if ((type & HopaAlertType.Handbrake) != 0) values.Add($"<color=#{ColorUtility.ToHtmlStringRGB(HopaAlertManager.HandbrakeColor)}>P Applied Handbrake</color>");
        if ((type & HopaAlertType.AirLeak) != 0) values.Add($"<color=#{ColorUtility.ToHtmlStringRGB(HopaAlertManager.AirLeakColor)}>A Air Leak</color>");
        if ((type & HopaAlertType.Derailment) != 0) values.Add($"<color=#{ColorUtility.ToHtmlStringRGB(HopaAlertManager.DerailmentColor)}>D Derailment</color>");
        return string.Join(", ", values);
    }
}
