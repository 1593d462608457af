/*
 * Exercises the rolling-stock alerts feature with xUnit tests. Each test starts a ModHost on the
 * example railroad, changes car state and runs frames with ModHost.Frames. It then checks the
 * alerts window's controls, HopaAlertManager's static totals and per-car state, or the saved
 * settings file. Window tests open the window through the map toolbar or WindowManager and reset
 * it with OpenReset before asserting anything. Manager tests pass activate: false and call
 * HopaAlertManager.Refresh directly on chosen cars instead of waiting for the poll. Rows, Names,
 * Button, Alerts and Counts read the window's rows and the manager's figures back for the
 * assertions.
 */
using System;
using System.IO;
using System.Linq;
using MapEnhancer.UMM;
using Model;
using TMPro;
using UI;
using UI.Builder;
using UI.Map;
using UI.Windows;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MapEnhancer.Tests;

public class AlertsTests
{
	private const string Id = "modder.mapenhancer.rollingstockalerts";

	[Fact]
	public void AlertsWindowListsTheCarsByTrainAndItsButtonsLocateHighlightAndSelectThem()
	{
		using var host = new ModHost();
		var r = host.Railroad;
		// The example railroad already has a boxcar hotbox and a tank handbrake, as the collector
		// test shows. Adding a derailed loco and a hopper with low oil and a leaking anglecock
		// gives four alert occurrences on three vehicles, plus one handbrake.
		r.Locomotive.IsDerailed = true;
		r.Hopper.Oiled = 0.1f;
		r.Hopper.ApplyEndGearChange(Car.LogicalEnd.A, Car.EndGearStateKey.Anglecock1, 1f); // open at a free end: leaks
		// Seventy frames let the once-a-second poll run again; the collector test shows that fifty
		// do not.
		ModHost.Frames(70);
		MapToolbar.Buttons.Single(b => b.Label == "Alerts").Click();
		var window = OpenReset();

		// The handbrake is counted apart from the alerts. The tank, which has only that handbrake,
		// is not among the three affected vehicles. The two trains are the loco's consist and the
		// lone hopper.
		Assert.Equal(new[] { "4", "1", "3", "2" }, new[] { "Active alert occurrences", "Applied Handbrake occurrences", "Affected vehicles",
			"Affected trains / consists" }.Select(l => ModHost.Control(window, l).Text));
		// There is one filter toggle per alert type, each labelled with its occurrence count, in
		// this order.
		Assert.Equal(new[] { "Hotbox (1)", "Low Journal Oil (1)", "Applied Handbrake (1)", "Air Leak (1)", "Derailment (1)" },
			UIControl.All(window).Where(c => c.Kind == "Toggle" && c.Label.EndsWith(")")).Select(c => c.Label));
		// The sort dropdown must have an item image and no checkmark object under its item
		// template.
		var dropdown = ModHost.Control(window, "Sort by").GetComponentInChildren<TMP_Dropdown>();
		Assert.NotNull(dropdown.itemImage);
		Assert.Null(dropdown.template.Find("Viewport/Content/Item/Item Checkmark"));
		// With grouping on, a header precedes its vehicles. The loco's group holds the loco,
		// boxcar and tank, and its totals include the tank's handbrake and count the tank among
		// its affected vehicles.
		Assert.Equal(new[]
		{
			"▼ BR 10 — 2 alerts, 1 handbrakes, 3 affected / 3 connected vehicles", "BR 10", "BR 2001", "BR 3002",
			"▼ BR 4003 — 2 alerts, 0 handbrakes, 1 affected / 1 connected vehicles", "BR 4003",
		}, Rows(window));
		// Index 0 is the loco's cell (derailment), so index 1 is the boxcar's hotbox.
		Assert.Equal("<color=#F03D3D>H Hotbox</color>", Button(window, "Active alerts (1 alerts)", 1).Text);
		Assert.Equal("<color=#F2731A>P Applied Handbrake</color>", ModHost.Control(window, "Active alerts (0 alerts, 1 handbrake)").Text);

		// The fourth vehicle row is the hopper: the map window opens and its camera centres on the
		// hopper in x and z.
		Button(window, "Locate on Map", 3).Click();
		var (camera, hopper) = (MapBuilder.Shared.mapCamera.transform.position, r.Hopper.GetCenterPosition(r.Graph));
		Assert.Equal((true, hopper.x, hopper.z), (MapWindow.instance._window.IsShown, camera.x, camera.z));

		// Highlighting the boxcar adds an Outline to its map marker that outlasts 280 frames but
		// is gone 25 frames later.
		Button(window, "Highlight on Map", 1).Click();
		var marker = UnityEngine.Object.FindObjectsOfType<TrainMarkerData>().Single(m => m.Car == r.Boxcar);
		Assert.NotNull(marker.GetComponent<Outline>());
		ModHost.Frames(280);
		Assert.NotNull(marker.GetComponent<Outline>());
		ModHost.Frames(25);
		Assert.Null(marker.GetComponent<Outline>());

		// The released handbrake shows only after the next poll, and the summary text changes with
		// it.
		CarPropertyChanges.SetHandbrake(r.Tank, false);
		ModHost.Frames(70);
		Assert.Equal("0", ModHost.Control(window, "Applied Handbrake occurrences").Text);
		var summary = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.name == "HOPA Summary");
		Assert.Equal("Alerts: 4 on 3 vehicles in 2 trains, 0 handbrakes applied", summary.text);

		// By default, selecting a vehicle closes the window.
		Button(window, "Select Vehicle", 1).Click();
		Assert.Same(r.Boxcar, TrainController.Shared.SelectedCar);
		Assert.False(WindowManager.Shared.IsShown(Id));

		// With the keep-open toggle on, the window stays shown. The tank left the list with its
		// handbrake, so index 2 is now the hopper.
		WindowManager.Shared.ShowWindow(Id);
		ModHost.Control(window, "Keep window open after selecting a vehicle").SetToggle(true);
		Button(window, "Select Vehicle", 2).Click();
		Assert.Same(r.Hopper, TrainController.Shared.SelectedCar);
		Assert.True(WindowManager.Shared.IsShown(Id));
		// The toggle is already in the mod's settings file, with no frame run in between.
		Assert.Contains("<KeepHopaAlertsWindowOpenAfterSelection>true<", File.ReadAllText(host.SettingsPath));
		Assert.Empty(EngineHost.Errors);
	}

	[Fact]
	public void TheCollectorPollsOnceASecondOfRealTimeWithTheGamesHandbrakeColourAndClearsWhenOff()
	{
		// The mod starts inactive so that the game's handbrake colour can be changed first; the
		// manager must pick it up on activation.
		using var host = new ModHost(activate: false);
		UnityEngine.Object.FindObjectOfType<TrainBrakeDisplay>().handbrakeAppliedColor = new Color(0.2f, 0.4f, 0.6f);
		host.Mod.SetActive(true);
		ModHost.Frames();
		Assert.Equal(new Color(0.2f, 0.4f, 0.6f), HopaAlertManager.HandbrakeColor);
		// The two entries are the boxcar's hotbox and the tank's handbrake, so handbrakes appear
		// in ActiveAlerts too.
		Assert.Equal(2, HopaAlertManager.ActiveAlerts.Count);

		// With game time stopped the poll still runs on real time: the cleared hotbox is not seen
		// after fifty frames but is after seventy in all.
		Time.timeScale = 0f;
		host.Railroad.Boxcar.HasHotbox = false;
		ModHost.Frames(50);
		Assert.Equal(2, HopaAlertManager.ActiveAlerts.Count);
		ModHost.Frames(20);
		Assert.Equal(host.Railroad.Tank, HopaAlertManager.ActiveAlerts.Single().Car);

		// Turning operational alerts off empties the list at the next poll; turning them on fills
		// it again.
		Loader.Settings.ShowOperationalAlerts = false;
		ModHost.Frames(70);
		Assert.Empty(HopaAlertManager.ActiveAlerts);

		Loader.Settings.ShowOperationalAlerts = true;
		ModHost.Frames(70);
		Assert.Single(HopaAlertManager.ActiveAlerts);
		// Deactivating the mod clears the list within one frame.
		host.Mod.SetActive(false);
		ModHost.Frames();
		Assert.Empty(HopaAlertManager.ActiveAlerts);
		Assert.Empty(EngineHost.Errors);
	}

	/// <summary>
	/// Low oil needs oiling enabled and Oiled below 0.25: 0.24 flags it and 0.25 does not. An air
	/// leak needs either anglecock flow above 0.05 or exhaust flow above 0.1, so the last case,
	/// sitting exactly on each limit, raises nothing.
	/// </summary>
	[Theory]
	[InlineData(0.24f, true, 0f, 0f, 0f, HopaAlertType.LowOil)]
	[InlineData(0.25f, true, 0f, 0f, 0f, HopaAlertType.None)]
	[InlineData(0.1f, false, 0f, 0f, 0f, HopaAlertType.None)]
	[InlineData(1f, true, 0.06f, 0f, 0f, HopaAlertType.AirLeak)]
	[InlineData(1f, true, 0f, 0.06f, 0f, HopaAlertType.AirLeak)]
	[InlineData(1f, true, 0f, 0f, 0.11f, HopaAlertType.AirLeak)]
	[InlineData(1f, true, 0.05f, 0.05f, 0.1f, HopaAlertType.None)]
	public void OilAndAirThresholds(float oiled, bool oiling, float flowA, float flowB, float exhaust, HopaAlertType expected)
	{
		using var host = new ModHost(activate: false);
		var car = host.Railroad.Hopper;
		(car.Oiled, car.EnableOiling, car.air.anglecockFlowA, car.air.anglecockFlowB, car.air.exhaustFlow) = (oiled, oiling, flowA, flowB, exhaust);
		// Refresh runs directly on the one car with the mod inactive, and Alerts reads its flags
		// back.
		HopaAlertManager.Refresh(new[] { car });
		Assert.Equal(expected, Alerts(car));
	}

	[Fact]
	public void EachMonitorSettingDropsItsTypeAndACarInBardoHasNoAlerts()
	{
		using var host = new ModHost(activate: false);
		var car = host.Railroad.Hopper;
		(car.HasHotbox, car.Oiled, car.air.exhaustFlow, car.IsDerailed) = (true, 0f, 1f, true);
		// With the hotbox, empty oil, exhaust flow and derailment just set, this handbrake gives
		// the car all five alert types.
		CarPropertyChanges.SetHandbrake(car, true);
		// Each monitor field is switched off by reflection, checked, then switched back on, so
		// only one type is missing at a time.
		foreach (var (field, type) in new[] { ("ShowHotboxAlert", HopaAlertType.Hotbox), ("ShowLowOilAlert", HopaAlertType.LowOil),
			("ShowHandbrakeAlert", HopaAlertType.Handbrake), ("ShowAirLeakAlert", HopaAlertType.AirLeak), ("ShowDerailmentAlert", HopaAlertType.Derailment) })
		{
			var setting = typeof(Loader.MapEnhancerSettings).GetField(field);
			setting.SetValue(Loader.Settings, false);
			HopaAlertManager.Refresh(new[] { car });
			Assert.Equal((HopaAlertType)31 & ~type, Alerts(car));
			setting.SetValue(Loader.Settings, true);
		}

		// A car in bardo is dropped entirely, even with all its conditions still set.
		car.IsInBardo = true;
		HopaAlertManager.Refresh(new[] { car });
		Assert.Empty(HopaAlertManager.ActiveAlerts);
	}

	[Fact]
	public void HandbrakesCountApartAndCarsGroupByTheirConsistsFirstCar()
	{
		using var host = new ModHost(activate: false);
		var r = host.Railroad;
		var cars = new[] { r.Locomotive, r.Boxcar, r.Tank, r.Hopper };
		var changes = 0;
		// Changed is a static event, so the counting handler is removed in finally.
		Action count = () => changes++;
		HopaAlertManager.Changed += count;
		try
		{
			// The tank carries only the handbrake. Its group is the loco's consist: keyed by the
			// loco's instance id, named after it, with three cars connected.
			HopaAlertManager.Refresh(cars);
			HopaAlertManager.TryGet(r.Tank, out var tank);
			Assert.Equal((0, 1), (tank.AlertCount, tank.HandbrakeCount));
			Assert.Equal((1, 1, 1, 1), Counts());
			Assert.Equal((r.Locomotive.GetInstanceID(), "BR 10", 3), (tank.GroupId, tank.ConsistName, tank.ConnectedCount));

			r.Tank.IsDerailed = r.Hopper.HasHotbox = true;
			// Tank derailment and hopper hotbox join the boxcar's hotbox, raising Changed to two.
			// The repeated Refresh brings nothing new and does not fire it again.
			HopaAlertManager.Refresh(cars);
			HopaAlertManager.Refresh(cars);
			Assert.Equal(2, changes);
			Assert.Equal((3, 1, 3, 2), Counts());
			HopaAlertManager.TryGet(r.Hopper, out var hopper);
			// The hopper is its own group, keyed by its own instance id.
			Assert.Equal((r.Hopper.GetInstanceID(), "BR 4003"), (hopper.GroupId, hopper.ConsistName));

			r.Boxcar.ApplyEndGearChange(Car.LogicalEnd.B, Car.EndGearStateKey.Anglecock1, 0f); // closed, so the cut ends do not leak
			r.Tank.ApplyEndGearChange(Car.LogicalEnd.A, Car.EndGearStateKey.Anglecock1, 0f);
			// After this cut the tank is its own consist, so trains rise to three and Changed
			// fires once more.
			r.Boxcar.ApplyEndGearChange(Car.LogicalEnd.B, Car.EndGearStateKey.Cock, 1f);
			HopaAlertManager.Refresh(cars);
			Assert.Equal(3, changes);
			Assert.Equal((r.Tank.GetInstanceID(), "BR 3002", 1), (tank.GroupId, tank.ConsistName, tank.ConnectedCount));
			Assert.Equal((3, 1, 3, 3), Counts());

			// Clearing the hopper's set changes its group and the consist count without another
			// Refresh, so these values must be read from the car when asked.
			r.Hopper.set = null;
			Assert.Equal((0, "Loose / unassigned", 1), (hopper.GroupId, hopper.ConsistName, hopper.ConnectedCount));
			Assert.Equal((3, 1, 3, 2), Counts());
		}
		finally
		{
			HopaAlertManager.Changed -= count;
		}
	}

	/// <summary>
	/// Sort index 0 puts the hopper (hotbox and low oil) first and the loco, with only a handbrake,
	/// last; index 2 is plain name order.
	/// </summary>
	[Theory]
	[InlineData(0, "BR 4003,BR 3002,BR 5005,BR 2001,BR 10")]
	[InlineData(1, "BR 4003,BR 2001,BR 10,BR 5005,BR 3002")]
	[InlineData(2, "BR 10,BR 2001,BR 3002,BR 4003,BR 5005")]
	public void VehiclesSortByPriorityTypeOrName(int sort, string expected)
	{
		using var host = new ModHost();
		var window = FiveVehicles(host.Railroad);
		ModHost.Control(window, "Sort by").SelectIndex(sort);
		ModHost.Frames();
		Assert.Equal(expected, string.Join(",", Names(window)));
	}

	[Fact]
	public void FiltersShowVehiclesWithAnySelectedType()
	{
		using var host = new ModHost();
		var window = FiveVehicles(host.Railroad);
		// Two type filters show vehicles with either type: the hopper for the hotbox and the tank
		// for the derailment.
		foreach (var label in new[] { "Hotbox (1)", "Derailment (1)" })
		{
			ModHost.Control(window, label).SetToggle(true);
			ModHost.Frames();
		}
		Assert.Equal(new[] { "BR 4003", "BR 3002" }, Names(window));

		// Select All brings back all five vehicles, one row each since grouping is off.
		ModHost.Control(window, "Select All Alert Types").Click();
		ModHost.Frames();
		Assert.Equal(5, Rows(window).Length);
	}

	// Loco: handbrake; boxcar: low oil; tank: derailed; hopper (listed after the tank): hotbox, low oil; a new flat: air leak.
	// The window open, one row per vehicle.
	private static GameObject FiveVehicles(Example.ExampleRailroad r)
	{
		(r.Boxcar.HasHotbox, r.Boxcar.Oiled, r.Tank.IsDerailed, r.Hopper.HasHotbox, r.Hopper.Oiled) = (false, 0f, true, true, 0f);
		// The flat is a new car on y1, 80 from end A and coupled to nothing; its exhaust flow
		// makes it leak.
		TrainController.Shared.AddCar<Car>("flat-5", "BR", "5005", new Track.Location(r.y1, 80, Track.TrackSegment.End.A)).air.exhaustFlow = 1f;
		CarPropertyChanges.SetHandbrake(r.Tank, false);
		CarPropertyChanges.SetHandbrake(r.Locomotive, true);
		// Seventy frames let the poll pick these changes up before the window opens.
		ModHost.Frames(70);
		WindowManager.Shared.ShowWindow(Id);
		var window = OpenReset();
		// With grouping off, each vehicle gets its own row.
		ModHost.Control(window, "Group vehicles by train / consist").SetToggle(false);
		ModHost.Frames();
		return window;
	}

	// The window's statics outlive a test: clear the filters, sort by priority, expand every group.
	private static GameObject OpenReset()
	{
		ModHost.Frames();
		var window = ModHost.Window(Id);
		ModHost.Control(window, "Clear Alert Type Filters").Click();
		ModHost.Control(window, "Collapse All Groups").Click();
		ModHost.Frames();
		ModHost.Control(window, "Sort by").SelectIndex(0);
		ModHost.Frames();
		ModHost.Control(window, "Expand All Groups").Click();
		ModHost.Frames();
		return window;
	}

	/// <summary>
	/// Keeps buttons whose label starts with an arrow, plus Vehicle controls, whose Text holds the
	/// name. &amp;&amp; binds before ||, so the Vehicle case does not need the Button kind.
	/// </summary>
	private static string[] Rows(GameObject window) => UIControl.All(window)
		.Where(c => c.Kind == "Button" && c.Label[0] is '▼' or '▶' || c.Label == "Vehicle")
		.Select(c => c.Label == "Vehicle" ? c.Text : c.Label).ToArray();

	/// <summary>
	/// Drops the arrow and space and cuts at the dash: "▼ BR 4003 — 2 alerts…" gives "BR 4003".
	/// </summary>
	private static string[] Names(GameObject window) => Rows(window).Select(h => h[2..h.IndexOf(" —")]).ToArray();

	/// <summary>
	/// The index counts matches of the exact label in UIControl.All order, which picks a
	/// per-vehicle control by its row.
	/// </summary>
	private static UIControl Button(GameObject window, string label, int index) =>
		UIControl.All(window).Where(c => c.Label == label).ElementAt(index);

	/// <summary>
	/// A car with no state in the manager reads as None.
	/// </summary>
	private static HopaAlertType Alerts(Car car) => HopaAlertManager.TryGet(car, out var s) ? s.ActiveAlerts : HopaAlertType.None;

	/// <summary>
	/// Occurrences, handbrakes, affected vehicles, affected consists, in that order.
	/// </summary>
	private static (int, int, int, int) Counts() => (HopaAlertManager.TotalOccurrences, HopaAlertManager.HandbrakeOccurrences,
		HopaAlertManager.AffectedVehicles, HopaAlertManager.AffectedConsists);
}
