/*
 * Tracks operational alerts for each car and exposes counts and rich-text summaries for the UI.
 * The alert types are hotbox, low journal oil, applied handbrake, air leak and derailment. While
 * enabled, HopaAlertCollector passes TrainController.Shared.Cars to HopaAlertManager.Refresh once
 * per real-time second. Refresh reads each car's flags, then adds, updates or drops entries in a
 * static dictionary keyed by Unity instance id, and raises Changed only when something differs.
 * Disabling the collector stops polling and clears all entries. HopaMapHighlight is separate: it
 * puts a temporary yellow outline on a map marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using KeyValue.Runtime;
using MapEnhancer.UMM;
using Model;
using Model.Physics;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace MapEnhancer;

/// <summary>
/// Alert flags for one car, plus the group id, connected count and names cached at the last Refresh
/// so the next poll can tell whether anything changed.
/// </summary>
internal sealed class HopaAlertState
{
    public Car? Car;
    public HopaAlertType ActiveAlerts;
    public string LastGroupName = string.Empty;
    public string LastVehicleName = string.Empty;
    public int LastGroupId;
    public int LastConnectedCount;

    /// <summary>
    /// Counts set bits with the Handbrake bits masked off, so handbrakes are tallied only through
    /// HandbrakeCount.
    /// </summary>
    public int AlertCount => CountBits((int)ActiveAlerts & ~(int)HopaAlertType.Handbrake);
    public int HandbrakeCount => (ActiveAlerts & HopaAlertType.Handbrake) != 0 ? 1 : 0;
    /// <summary>
    /// Computed live from Car, with DisplayName first, so it can differ from LastVehicleName, which
    /// GetVehicleName builds with mark and number first.
    /// </summary>
    public string VehicleName => Car == null ? string.Empty : Car.DisplayName ?? Car.Ident.ReportingMark ?? Car.Ident.RoadNumber ?? string.Empty;
    public string ConsistName => Car == null ? "Loose / unassigned" : Car.set?.Cars?.FirstOrDefault(c => c != null) is { } first
        ? first.DisplayName ?? first.Ident.ReportingMark ?? first.Ident.RoadNumber ?? "Train / consist"
        : "Loose / unassigned";
    public int GroupId => Car == null ? 0 : HopaAlertManager.GetGroupId(Car);
    /// <summary>
    /// A car with no set counts as one connected car.
    /// </summary>
    public int ConnectedCount => Car?.set?.Cars?.Count() ?? 1;

    /// <summary>
    /// Adds the low bit and shifts right until nothing remains; for 0b1011 the loop runs four times
    /// and returns 3.
    /// </summary>
    private static int CountBits(int value)
    {
        var count = 0;
        for (; value != 0; value >>= 1)
            count += value & 1;
        return count;
    }
}

internal static class HopaAlertManager
{
    public static readonly Color HotboxColor = new(0.94f, 0.24f, 0.24f);
    public static readonly Color LowOilColor = new(1f, 0.6f, 0f);
    public static Color HandbrakeColor { get; private set; } = new(0.62f, 0.25f, 0.82f);
    public static readonly Color AirLeakColor = new(0.16f, 0.71f, 0.96f);
    public static readonly Color DerailmentColor = new(1f, 0.18f, 0.05f);
    /// <summary>
    /// Holds only cars that had at least one alert at the last Refresh, keyed by
    /// Car.GetInstanceID().
    /// </summary>
    private static readonly Dictionary<int, HopaAlertState> ActiveByCar = new();
    /// <summary>
    /// Scratch sets reused by each Refresh call, cleared at its start; their contents mean nothing
    /// outside that call.
    /// </summary>
    private static readonly HashSet<int> SeenCarIds = new();
    private static readonly List<int> RemovedCarIds = new();

    public static IReadOnlyCollection<HopaAlertState> ActiveAlerts => ActiveByCar.Values;
    public static int TotalOccurrences => ActiveByCar.Values.Sum(s => s.AlertCount);
    public static int HandbrakeOccurrences => ActiveByCar.Values.Sum(s => s.HandbrakeCount);
    /// <summary>
    /// A car with only a handbrake alert has AlertCount 0, so it is excluded here and from
    /// AffectedConsists.
    /// </summary>
    public static int AffectedVehicles => ActiveByCar.Values.Count(s => s.AlertCount > 0);
    public static int AffectedConsists => ActiveByCar.Values
        .Where(s => s.AlertCount > 0)
        .Select(s => s.GroupId)
        .Where(id => id != 0)
        .Distinct()
        .Count();

    /// <summary>
    /// Raised by InitializeNativeColors and Refresh only when something changed, and by Clear every
    /// time.
    /// </summary>
    public static event Action? Changed;

    public static void InitializeNativeColors()
    {
        // FindObjectsOfTypeAll also finds inactive objects, so the display need not be in an
        // active scene object.
        var display = Resources.FindObjectsOfTypeAll<TrainBrakeDisplay>().FirstOrDefault();
        if (display == null)
        {
            global::MapEnhancer.UMM.Loader.LogDebug("Native handbrake color display was unavailable; using purple fallback.");
            return;
        }

        if (HandbrakeColor != display.handbrakeAppliedColor)
        {
            HandbrakeColor = display.handbrakeAppliedColor;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Two cars in the same set share the instance id of the set's first non-null car, which is
    /// what lets AffectedConsists deduplicate. The id changes if that first car changes.
    /// </summary>
    internal static int GetGroupId(Car car)
    {
        var anchor = car.set?.Cars?.FirstOrDefault(c => c != null);
        return anchor == null ? 0 : anchor.GetInstanceID();
    }

    private static string GetGroupName(Car car)
    {
        var anchor = car.set?.Cars?.FirstOrDefault(c => c != null);
        if (anchor == null)
            return "Loose / unassigned";
        return anchor.DisplayName ?? anchor.Ident.ReportingMark ?? anchor.Ident.RoadNumber ?? "Train / consist";
    }

    private static string GetVehicleName(Car car)
    {
        // With a null mark and number "42" this yields "42". If both are empty it falls back to
        // DisplayName, then id, then an empty string.
        var markerAndNumber = $"{car.Ident.ReportingMark ?? string.Empty} {car.Ident.RoadNumber ?? string.Empty}".Trim();
        return string.IsNullOrWhiteSpace(markerAndNumber)
            ? car.DisplayName ?? car.id ?? string.Empty
            : markerAndNumber;
    }

    public static bool TryGet(Car? car, out HopaAlertState? state)
    {
        // A null car, or a car with no current alerts, returns false with a null state.
        if (car != null && ActiveByCar.TryGetValue(car.GetInstanceID(), out var value))
        {
            state = value;
            return true;
        }
        state = null;
        return false;
    }

    public static string FormatAlerts(Car? car)
    {
        return TryGet(car, out var state) ? FormatAlertTypes(state!.ActiveAlerts) : string.Empty;
    }

    /// <summary>
    /// Matches stored states to the given cars by instance id, or else by a non-empty car.id
    /// string. Rows follow dictionary order, not the order of cars. Each row is a bold name line
    /// followed by its alert lines.
    /// </summary>
    public static string FormatAlertsForConsist(IEnumerable<Car?> cars)
    {
        var instanceIds = new HashSet<int>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var car in cars)
        {
            if (car == null)
                continue;
            instanceIds.Add(car.GetInstanceID());
            if (!string.IsNullOrEmpty(car.id))
                ids.Add(car.id);
        }

        var rows = new List<string>();
        foreach (var state in ActiveByCar.Values)
        {
            var stateCar = state.Car;
            if (stateCar == null)
                continue;
            if (instanceIds.Contains(stateCar.GetInstanceID())
                || (!string.IsNullOrEmpty(stateCar.id) && ids.Contains(stateCar.id)))
            {
                // When DisplayName is null and both ident parts are null, this interpolates to a
                // single space; the whitespace check below then substitutes VehicleName.
                var name = stateCar.DisplayName ?? $"{stateCar.Ident.ReportingMark} {stateCar.Ident.RoadNumber}";
                if (string.IsNullOrWhiteSpace(name))
                    name = state.VehicleName;
                rows.Add($"<b>{name}</b>\n{FormatAlertTypes(state.ActiveAlerts)}");
            }
        }
        return string.Join("\n", rows);
    }

    /// <summary>
    /// Lines always come in the order hotbox, oil, handbrake, air, derailment, each tinted with its
    /// color as hex; None yields an empty string.
    /// </summary>
    private static string FormatAlertTypes(HopaAlertType alerts)
    {
        var parts = new List<string>(5);
        if ((alerts & HopaAlertType.Hotbox) != 0)
            parts.Add($"<color=#{ColorUtility.ToHtmlStringRGB(HotboxColor)}>H Hotbox</color>");
        if ((alerts & HopaAlertType.LowOil) != 0)
            parts.Add($"<color=#{ColorUtility.ToHtmlStringRGB(LowOilColor)}>O Low Journal Oil</color>");
        if ((alerts & HopaAlertType.Handbrake) != 0)
            parts.Add($"<color=#{ColorUtility.ToHtmlStringRGB(HandbrakeColor)}>P Applied Handbrake</color>");
        if ((alerts & HopaAlertType.AirLeak) != 0)
            parts.Add($"<color=#{ColorUtility.ToHtmlStringRGB(AirLeakColor)}>A Air Leak</color>");
        if ((alerts & HopaAlertType.Derailment) != 0)
            parts.Add($"<color=#{ColorUtility.ToHtmlStringRGB(DerailmentColor)}>D Derailment</color>");
        return string.Join("\n", parts);
    }

    public static void Refresh(IEnumerable<Car?> cars)
    {
        var changed = false;
        // Non-null cars are recorded first; stale entries are removed in a second pass through
        // RemovedCarIds, because removing from ActiveByCar while enumerating its Keys would throw.
        SeenCarIds.Clear();
        foreach (var car in cars)
        {
            if (car == null)
                continue;

            var id = car.GetInstanceID();
            SeenCarIds.Add(id);
            var alerts = ReadAlerts(car);
            if (alerts == HopaAlertType.None)
            {
                // Remove returns true only if an entry existed, so a car that was already clear
                // does not set changed.
                changed |= ActiveByCar.Remove(id);
                continue;
            }

            if (ActiveByCar.TryGetValue(id, out var state))
            {
                var groupId = GetGroupId(car);
                var connectedCount = car.set?.Cars?.Count() ?? 1;
                var groupName = GetGroupName(car);
                var vehicleName = GetVehicleName(car);
                // Compares before overwriting. Car is reassigned either way so the state always
                // points at the latest object.
                if (state.ActiveAlerts != alerts
                    || state.LastGroupId != groupId
                    || state.LastConnectedCount != connectedCount
                    || state.LastGroupName != groupName
                    || state.LastVehicleName != vehicleName)
                    changed = true;
                state.Car = car;
                state.ActiveAlerts = alerts;
                state.LastGroupId = groupId;
                state.LastConnectedCount = connectedCount;
                state.LastGroupName = groupName;
                state.LastVehicleName = vehicleName;
            }
            else
            {
                ActiveByCar[id] = new HopaAlertState
                {
                    Car = car,
                    ActiveAlerts = alerts,
                    LastGroupId = GetGroupId(car),
                    LastConnectedCount = car.set?.Cars?.Count() ?? 1,
                    LastGroupName = GetGroupName(car),
                    LastVehicleName = GetVehicleName(car),
                };
                changed = true;
            }
        }

        RemovedCarIds.Clear();
        foreach (var key in ActiveByCar.Keys)
        {
            if (!SeenCarIds.Contains(key))
                RemovedCarIds.Add(key);
        }

        foreach (var key in RemovedCarIds)
            changed |= ActiveByCar.Remove(key);

        if (changed)
            Changed?.Invoke();
    }

    public static void Clear()
    {
        ActiveByCar.Clear();
        SeenCarIds.Clear();
        RemovedCarIds.Clear();
        // Fires even if nothing was stored.
        Changed?.Invoke();
    }

    private static HopaAlertType ReadAlerts(Car car)
    {
        var alerts = HopaAlertType.None;
        var settings = global::MapEnhancer.UMM.Loader.Settings;
        // With settings missing or the master switch off, every car reads None, so the next
        // Refresh drops every entry.
        if (settings == null || !settings.ShowOperationalAlerts)
            return alerts;
        if (car.IsInBardo)
            return alerts;

        if (settings.ShowHotboxAlert && car.HasHotbox)
            alerts |= HopaAlertType.Hotbox;
        // Oil only counts when oiling is enabled and the level is below 0.25.
        if (settings.ShowLowOilAlert && car.EnableOiling && car.Oiled < 0.25f)
            alerts |= HopaAlertType.LowOil;
        if (settings.ShowHandbrakeAlert && car.air != null && car.air.handbrakeApplied)
            alerts |= HopaAlertType.Handbrake;
        // Flow above 0.05 at either angle cock, or exhaust flow above 0.1, counts as a leak.
        if (settings.ShowAirLeakAlert && car.air != null
            && (car.air.anglecockFlowA > 0.05f || car.air.anglecockFlowB > 0.05f || car.air.exhaustFlow > 0.1f))
            alerts |= HopaAlertType.AirLeak;
        if (settings.ShowDerailmentAlert && car.IsDerailed)
            alerts |= HopaAlertType.Derailment;

        return alerts;
    }
}

internal sealed class HopaAlertCollector : MonoBehaviour
{
    private Coroutine? _poll;

    private void OnEnable()
    {
        // Each enable starts a fresh loop; OnDisable stops it.
        _poll = StartCoroutine(Poll());
    }

    private IEnumerator Poll()
    {
        while (true)
        {
            var tc = TrainController.Shared;
            if (tc != null && tc.Cars != null)
                HopaAlertManager.Refresh(tc.Cars);
            // Real-time waits keep the one-second poll going when Time.timeScale is zero or
            // reduced.
            yield return new WaitForSecondsRealtime(1f);
        }
    }

    private void OnDisable()
    {
        if (_poll != null)
            StopCoroutine(_poll);
        _poll = null;
        // Clearing on disable removes every stored alert and raises Changed.
        HopaAlertManager.Clear();
    }
}

/// <summary>Temporary outline on a map marker, removed after 5 seconds.</summary>
internal sealed class HopaMapHighlight : MonoBehaviour
{
    private Outline? _outline;
    private float _expiresAt;

    /// <summary>
    /// Repeated calls reuse the existing component and outline, so calling again only pushes expiry
    /// back to five seconds from now. Unscaled time lets it expire while the game is paused.
    /// </summary>
    public static void Apply(GameObject marker)
    {
        var hl = marker.GetComponent<HopaMapHighlight>();
        if (hl == null)
            hl = marker.AddComponent<HopaMapHighlight>();
        hl._expiresAt = Time.unscaledTime + 5f;
        if (hl._outline == null)
        {
            hl._outline = marker.AddComponent<Outline>();
            hl._outline.effectColor = new Color(1f, 0.92f, 0.2f);
            hl._outline.effectDistance = new Vector2(6f, 6f);
        }
    }

    private void Update()
    {
        if (Time.unscaledTime >= _expiresAt)
            Destroy(this);
    }

    /// <summary>
    /// The Outline is a separate component on the marker, so it has to be destroyed along with this
    /// highlight.
    /// </summary>
    private void OnDestroy()
    {
        if (_outline != null)
            Destroy(_outline);
    }
}
