using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using MapEnhancer.UMM;
using Model;
using JetBrains.Annotations;
using Model.Ops;
using Newtonsoft.Json;
using Serilog;
using TMPro;
using Track;
using UI.Builder;
using UI.Common;
using UI.Map;
using UI.Windows;
using UnityEngine;
using UnityEngine.UI;
using Formatting = Newtonsoft.Json.Formatting;
using Object = UnityEngine.Object;

namespace MapEnhancer;

/// <summary>
/// Renaming a public field in these classes changes the key it is stored under when serialized, so
/// saved spawn points would stop matching.
/// </summary>
[Serializable]
internal class SpawnPointData
{
	public string name;
	public PositionData position;
}

[Serializable]
internal class PositionData
{
	public float x;
	public float y;
	public float z;
}

[Serializable]
internal class SpawnPointsFile
{
	public List<SpawnPointData> spawnPoints;
}

/// <summary>
/// The mod's main component, on the "[MapEnhancer]" object the loader creates. Once the game's window
/// manager and map window exist it puts up the mod's windows, toolbar buttons and map overlays, and
/// each frame it routes the keys and clicks the mod answers.
/// </summary>
public class MapEnhancer : MonoBehaviour
{
	public static MapEnhancer Instance { get; private set; }

	/// <summary>
	/// Segment ids sorted from the game's passenger stops and industries; MainlineDetectionEngine
	/// reads them.
	/// </summary>
	internal static HashSet<string> _mowYardSegments = new();
	internal static HashSet<string> _interchangeSegments = new();
	internal static HashSet<string> _passengerStopSegments = new();
	internal static HashSet<string> _industrialSegments = new();

	private bool _initialized;
	private MapWindow _mapWindow;
	private TextMeshProUGUI _hopaSummary;

	private void Awake()
	{
		Instance = this;
	}

	private void Update()
	{
		// A replaced map (a save loaded again) gets the mod's setup anew.
		if (_mapWindow == null && !TryInitialize())
		{
			return;
		}

		var settings = Loader.Settings;
		if (settings?.mapSettingsToggle != null && settings.mapSettingsToggle.Down())
		{
			MapEnhancerSettingsWindow.Toggle();
		}

		// With dispatch held over the map, clicks belong to the dispatcher and open no menu.
		if (LocomotiveDispatchManager.HandleInput())
		{
			return;
		}

		var window = MapWindow.instance;
		if (Input.GetMouseButtonDown(1) && window != null && window._window != null && window._window.IsShown
		    && window.mapDrag != null && window.mapDrag._pointerOver)
		{
			var car = CarUnderMouse();
			if (car != null)
			{
				TrainCarContextMenu.Show(car);
			}
		}
	}

	private bool TryInitialize()
	{
		var window = MapWindow.instance;
		if (WindowManager.Shared == null || window == null)
		{
			return false;
		}

		_initialized = true;
		_mapWindow = window;
		MapEnhancerSettingsWindow.RegisterWindow();
		MapEnhancerSettingsWindow.RegisterToolbarButton();
		MapEnhancerAlertsWindow.Register();
		if (GetComponent<HopaAlertCollector>() == null) gameObject.AddComponent<HopaAlertCollector>();
		HopaAlertManager.InitializeNativeColors();
		if (window.mapDrag != null)
		{
			MapDispatchPointer.Create(window.mapDrag.transform);
		}

		MapRouteOverlay.Create(MapBuilder.Shared != null ? MapBuilder.Shared.transform : transform);
		BuildSegmentLists();
		Loader.Log("[MapEnhancer] Map windows and overlays registered.");
		return true;
	}

	private void OnDestroy()
	{
		if (_initialized)
		{
			MapEnhancerSettingsWindow.Unregister();
			MapEnhancerAlertsWindow.Unregister();
			MapDispatchPointer.Destroy();
			MapRouteOverlay.Destroy();
			_mowYardSegments.Clear();
			_interchangeSegments.Clear();
			_passengerStopSegments.Clear();
			_industrialSegments.Clear();
			MainlineDetectionEngine.Invalidate();
		}

		if (_hopaSummary != null)
		{
			Destroy(_hopaSummary.gameObject);
		}

		if (Instance == this)
		{
			Instance = null;
		}
	}

	internal void OnSettingsChanged()
	{
		UpdateHopaSummary();
	}

	/// <summary>
	/// Sorts the track of the game's passenger stops and industries into the four segment lists,
	/// then has the mainline engine classify again.
	/// </summary>
	private static void BuildSegmentLists()
	{
		_mowYardSegments.Clear();
		_interchangeSegments.Clear();
		_passengerStopSegments.Clear();
		_industrialSegments.Clear();
		foreach (var stop in FindObjectsOfType<PassengerStop>(true))
		{
			_passengerStopSegments.UnionWith(SpanSegments(stop.Spans).Select(s => s.id));
		}

		foreach (var industry in FindObjectsOfType<Industry>(true))
		{
			var segments = SpanSegments(industry.TrackSpans).ToList();
			(industry is Interchange ? _interchangeSegments : _industrialSegments).UnionWith(segments.Select(s => s.id));
			_mowYardSegments.UnionWith(segments.Where(s => ((int)s.flags & (1 << 4)) != 0).Select(s => s.id));
		}

		MainlineDetectionEngine.Invalidate();
	}

	private static IEnumerable<TrackSegment> SpanSegments(IEnumerable<TrackSpan> spans)
	{
		foreach (var span in spans ?? Enumerable.Empty<TrackSpan>())
		{
			if (span == null) continue;
			span.UpdateCachedPointsIfNeeded(true);
			foreach (var segment in span._cachedSegments ?? new List<TrackSegment>())
			{
				if (segment != null) yield return segment;
			}
		}
	}

	/// <summary>
	/// The nearest track location within radius of a game point, or null when no track is that
	/// close.
	/// </summary>
	public Location? LocationFromGamePoint(Vector3 gamePoint, float radius)
	{
		var graph = Graph.Shared;
		if (graph != null && graph.TryGetLocationFromPoint(gamePoint, radius, out var location))
		{
			return location;
		}

		return null;
	}

	/// <summary>
	/// The car, or the car of the map marker, under the mouse on the map.
	/// </summary>
	internal static Car CarUnderMouse()
	{
		var window = MapWindow.instance;
		var camera = MapBuilder.Shared != null ? MapBuilder.Shared.mapCamera : null;
		if (window == null || window.mapDrag == null || camera == null)
		{
			return null;
		}

		var viewport = window.mapDrag.NormalizedMousePosition();
		var ray = camera.ViewportPointToRay(new Vector3(viewport.x, viewport.y, 0));
		if (!Physics.Raycast(ray, out var hit, 10000f, 1 << Layers.Map))
		{
			return null;
		}

		var car = hit.collider.GetComponentInParent<Car>();
		if (car == null)
		{
			var marker = hit.collider.GetComponentInParent<TrainMarkerData>();
			car = marker != null ? marker.Car : null;
		}

		return car;
	}

	/// <summary>
	/// Shows the map centred on the car, and selects the car when asked.
	/// </summary>
	public static void FocusOnCar(Car car, bool select)
	{
		if (car == null)
		{
			return;
		}

		var window = MapWindow.instance;
		if (window != null)
		{
			window.Show();
		}

		var camera = MapBuilder.Shared != null ? MapBuilder.Shared.mapCamera : null;
		if (camera != null)
		{
			var world = WorldTransformer.GameToWorld(car.GetCenterPosition(Graph.Shared));
			var cameraTransform = camera.transform;
			cameraTransform.position = new Vector3(world.x, cameraTransform.position.y, world.z);
		}

		if (select && TrainController.Shared != null)
		{
			TrainController.Shared.SelectedCar = car;
		}
	}

	public static void HighlightCarOnMap(Car car)
	{
		var marker = FindObjectsOfType<TrainMarkerData>().FirstOrDefault(m => m.Car == car);
		if (car != null && marker != null)
		{
			HopaMapHighlight.Apply(marker.gameObject);
		}
	}

	/// <summary>
	/// The alert counts as a line of text on the map window, while the map indicators and their
	/// summary are on and any alert is active.
	/// </summary>
	public void UpdateHopaSummary()
	{
		var settings = Loader.Settings;
		var window = MapWindow.instance;
		bool show = settings != null && settings.EnableHopaMapIndicators && settings.ShowHopaMapSummary
		            && HopaAlertManager.ActiveAlerts.Count > 0 && window != null;
		if (!show)
		{
			if (_hopaSummary != null) _hopaSummary.gameObject.SetActive(false);
			return;
		}

		if (_hopaSummary == null)
		{
			var go = new GameObject("HOPA Summary", typeof(RectTransform));
			go.transform.SetParent(window.transform, false);
			_hopaSummary = go.AddComponent<TextMeshProUGUI>();
			_hopaSummary.raycastTarget = false;
		}

		_hopaSummary.gameObject.SetActive(true);
		_hopaSummary.fontSize = settings.HopaSummaryTextSize;
		_hopaSummary.text = $"Alerts: {HopaAlertManager.TotalOccurrences} on {HopaAlertManager.AffectedVehicles} vehicles in {HopaAlertManager.AffectedConsists} trains, {HopaAlertManager.HandbrakeOccurrences} handbrakes applied";
	}
}
