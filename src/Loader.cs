/*
 * Connects the mod to Unity Mod Manager: Load keeps the entry and the saved settings and hooks
 * OnToggle, which builds one persistent root object carrying the MapEnhancer component when the
 * mod is enabled and destroys it when the mod is disabled. Log writes through the entry's logger,
 * and LogDebug passes messages on only when the settings turn debug logging on. The nested
 * settings class holds every saved option with its default, saves through the loaded entry when
 * given none, and reports edits to the running MapEnhancer through OnChange.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityModManagerNet;
using Object = UnityEngine.Object;

namespace MapEnhancer.UMM;

/// <summary>
/// The mod loader's entry point: keeps the mod entry and the settings, and creates or destroys the
/// MapEnhancer component as the mod is turned on or off.
/// </summary>
public static class Loader
{
	/// <summary>
	/// Null until Load runs; Log's null-conditional call drops any message written before then.
	/// </summary>
	public static UnityModManager.ModEntry ModEntry { get; private set; }
	public static MapEnhancerSettings Settings { get; private set; }

	/// <summary>
	/// The one object that carries the MapEnhancer component, and null while the mod is off.
	/// Because OnToggle checks it, enabling the mod twice never builds a second root.
	/// </summary>
	private static GameObject _root;

	public static bool Load(UnityModManager.ModEntry modEntry)
	{
		ModEntry = modEntry;
		Settings = UnityModManager.ModSettings.Load<MapEnhancerSettings>(modEntry);
		// Load itself creates nothing. The component appears only when the manager calls OnToggle
		// with true, and returning true reports that loading succeeded.
		modEntry.OnToggle = OnToggle;
		return true;
	}

	private static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
	{
		if (value)
		{
			// Unity's == null is also true for a destroyed object, so a root destroyed by other
			// means is rebuilt here.
			if (_root == null)
			{
				_root = new GameObject("[MapEnhancer]");
				_root.AddComponent<MapEnhancer>();
				// Keeps the root and its component through scene changes, so only toggling the mod
				// off removes them.
				Object.DontDestroyOnLoad(_root);
			}
		}
		else if (_root != null)
		{
			// Unity's Destroy takes effect at the end of the frame. _root is cleared at once, so
			// the next enable builds a fresh root rather than reusing the one that is going away.
			Object.Destroy(_root);
			_root = null;
		}

		// Accepts the toggle in both directions.
		return true;
	}

	public static void Log(string message)
	{
		ModEntry?.Logger.Log(message);
	}

	/// <summary>
	/// Silent until Load has read the settings, and also while EnableDebugLogging keeps its default
	/// of false.
	/// </summary>
	public static void LogDebug(string message)
	{
		if (Settings != null && Settings.EnableDebugLogging)
		{
			Log(message);
		}
	}

	/// <summary>
	/// Every public field is saved to Settings.xml in the mod's folder. The defaults are the values
	/// a new install starts with, and the settings window's Reset All copies them back.
	/// </summary>
	public class MapEnhancerSettings : UnityModManager.ModSettings
	{
		/// <summary>
		/// Color is a struct, so each instance field below starts as its own copy. Editing a field
		/// leaves these originals intact for Reset All.
		/// </summary>
		public static readonly Color TrackColorMainlineOrig = new(0.85f, 0.85f, 0.85f);
		public static readonly Color TrackColorBranchOrig = new(0.55f, 0.7f, 0.9f);
		public static readonly Color TrackColorIndustrialOrig = new(0.9f, 0.6f, 0.25f);
		public static readonly Color TrackColorUnavailableOrig = new(0.45f, 0.45f, 0.45f);
		public static readonly Color TrackColorPaxOrig = new(0.35f, 0.8f, 0.4f);
		public static readonly Color TrackColorUnreachableOrig = new(0.7f, 0.2f, 0.2f);
		public static readonly Color MoWTrackColorOrig = new(0.95f, 0.85f, 0.2f);
		public static readonly Color GradeColorFlatOrig = new(0.6f, 0.6f, 0.6f);
		public static readonly Color GradeColor0to1Orig = new(0.3f, 0.8f, 0.3f);
		public static readonly Color GradeColor1to2Orig = new(0.95f, 0.85f, 0.2f);
		public static readonly Color GradeColor2to3Orig = new(1f, 0.55f, 0.1f);
		public static readonly Color GradeColorAbove3Orig = new(0.9f, 0.15f, 0.15f);

		public bool ShowAdvancedMapWindowSettings = true;
		public bool ShowSwitchResetOption = true;
		public bool DoubleClick = false;
		public MsaaQuality MSAA = MsaaQuality._4x;
		public float WindowSizeMin = 600f;

		public bool UseVisualOnlyTrackColors = true;
		public bool EnablePassengerStopTracking = true;
		public bool EnableIndustryAreaColors = true;
		public bool ShowMoWYardTracks = true;
		public MoWTrackColorMode MoWTrackColorMode = MoWTrackColorMode.UseIndustryColor;
		public float TrackLineThickness = 2f;
		public Color TrackColorMainline = TrackColorMainlineOrig;
		public Color TrackColorBranch = TrackColorBranchOrig;
		public Color TrackColorIndustrial = TrackColorIndustrialOrig;
		public Color TrackColorUnavailable = TrackColorUnavailableOrig;
		public Color TrackColorPax = TrackColorPaxOrig;
		public Color TrackColorUnreachable = TrackColorUnreachableOrig;
		public Color MoWTrackColor = MoWTrackColorOrig;

		public bool ShowGradeOnHover = true;
		public bool ShowGradeMarkers = true;
		public float GradeMarkerMinIntensity = 1f;
		public bool EnableGradeColorOverlay = false;
		public TrackOverlayMode Overlay = TrackOverlayMode.Routes;
		public bool ShowTrackOverlayLegend = true;
		public bool ShowDefaultOverlayLegend = false;
		public Color GradeColorFlat = GradeColorFlatOrig;
		public Color GradeColor0to1 = GradeColor0to1Orig;
		public Color GradeColor1to2 = GradeColor1to2Orig;
		public Color GradeColor2to3 = GradeColor2to3Orig;
		public Color GradeColorAbove3 = GradeColorAbove3Orig;

		public float JunctionMarkerScale = 1f;
		public float FlareScale = 1f;
		public float CrossingMarkerScale = 0.5f;
		public float MarkerCutoff = 0.1f;
		public float MapZoomMin = 50f;
		public float MapZoomMax = 10000f;
		public bool ShowRoadCrossingMarkers = true;
		public bool ShowZoomIndicator = true;
		public bool ShowStationMarkers = true;
		public float StationMarkerScale = 1f;
		public bool ShowPlayerSigns = true;
		public float PlayerSignMarkerScale = 1f;

		public bool ShowTurntableMarkers = true;
		public bool EnableTurntableControl = true;
		public bool CheckTurntableClearance = true;
		public Color TurntableMarkerColor = new(0.95f, 0.95f, 0.95f);
		public float TurntableMarkerScale = 1f;

		public bool ShowTrainHoverDetails = true;
		public bool ShowTrainDriver = true;
		public bool ShowTrainStats = true;
		public bool ShowPassengerDestinations = true;
		public bool ShowFuel = true;
		public bool ShowTrainCargoSummary = true;
		public bool ShowDestinations = true;
		public bool ShowIndividualCarTooltip = true;
		public float TrainTooltipFontSize = 14f;
		public float GradeTooltipFontSize = 14f;

		public bool ShowOperationalAlerts = true;
		public bool ShowHotboxAlert = true;
		public bool ShowLowOilAlert = true;
		public bool ShowHandbrakeAlert = true;
		public bool ShowAirLeakAlert = true;
		public bool ShowDerailmentAlert = true;

		public bool EnableHopaMapIndicators = true;
		public bool ShowHotboxIndicator = true;
		public bool ShowLowOilIndicator = true;
		public bool ShowHandbrakeIndicator = true;
		public bool ShowAirLeakIndicator = true;
		public bool ShowDerailmentIndicator = true;
		public bool ShowHopaMapSummary = true;
		public float HopaSummaryTextSize = 12f;
		public float HopaIndicatorScale = 1f;
		public bool GroupHopaAlertsByConsist = true;
		public bool KeepHopaAlertsWindowOpenAfterSelection = false;

		/// <summary>
		/// These three bindings share Z and differ only in the modifiers value: 0 toggles the map,
		/// 1 follows and 2 recenters.
		/// </summary>
		public KeyBinding mapToggle = new() { keyCode = KeyCode.Z, modifiers = 0 };
		public KeyBinding mapFollow = new() { keyCode = KeyCode.Z, modifiers = 1 };
		public KeyBinding mapRecenter = new() { keyCode = KeyCode.Z, modifiers = 2 };
		public KeyBinding mapSettingsToggle = new() { keyCode = KeyCode.M, modifiers = 2 };
		/// <summary>
		/// LocomotiveDispatchManager.IsDispatchHeld also accepts Caps Lock directly. Rebinding this
		/// key therefore adds a key but does not free Caps Lock.
		/// </summary>
		public KeyBinding LocomotiveDispatchKey = new() { keyCode = KeyCode.CapsLock };

		/// <summary>
		/// When false, IsDispatchHeld returns false whatever keys are held, so map clicks are
		/// passed on rather than turned into orders.
		/// </summary>
		public bool EnableLocomotiveDispatch = true;
		public bool ShowRoutePreview = true;
		/// <summary>
		/// When true, Dispatch releases the handbrake on each coupled car that has one applied
		/// before it sends the waypoint order.
		/// </summary>
		public bool AutoReleaseHandbrakesOnDispatch = false;

		public bool ContextMenuShowInspect = true;
		public bool ContextMenuShowSelect = true;
		public bool ContextMenuShowFollow = true;
		public bool ContextMenuEnableLocoOperations = true;
		public bool ContextMenuEnableConsistBrakes = true;
		public bool ContextMenuEnableConsistAir = true;
		public bool ContextMenuSmartHandbrakesDefault = true;
		public bool EnableModdedSpawnPoints = true;
		public bool EnableDebugLogging = false;

		/// <summary>
		/// The windows call Save(null); the entry the mod was loaded with is used then.
		/// </summary>
		public override void Save(UnityModManager.ModEntry modEntry)
		{
			// Save(this, ...) is the library's static ModSettings.Save, which writes this object
			// to the mod's settings file.
			Save(this, modEntry ?? ModEntry);
		}

		public void OnChange()
		{
			// When no MapEnhancer instance exists, the null-conditional call makes this do
			// nothing.
			MapEnhancer.Instance?.OnSettingsChanged();
		}
	}
}
