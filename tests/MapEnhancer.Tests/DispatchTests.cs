/*
 * Tests map dispatch. With the dispatch key held, a left-click on track or on a car outside the
 * selected locomotive's consist writes Waypoint orders for that locomotive. A right-click clears
 * the waypoint, and a badge by the pointer says what a click would do. Each test makes a fresh
 * ModHost, sets the selection and key through TrainController.Shared and Input, moves the mouse
 * over a map point, and advances a frame before reading the badge or clicking. Results are read
 * back from the persisted AutoEngineer orders, from the planner's private _route field via
 * reflection, and from whether a MapDispatchPulse object exists.
 */
using System.Collections.Generic;
using System.Reflection;
using Game.Messages;
using MapEnhancer.UMM;
using Model;
using Model.AI;
using TMPro;
using Track.Search;
using UI.ContextMenu;
using UnityEngine;
using Xunit;

namespace MapEnhancer.Tests;

public class DispatchTests
{
	// On m4, ahead of the locomotive (m3 at 190 from S2 runs towards X).
	private static readonly Vector3 TrackAhead = new(900, 0, 0);
	/// <summary>
	/// A point near neither track nor car, which gives the "Aim track/car" badge or, with nothing
	/// selected, "Dispatch Mode".
	/// </summary>
	private static readonly Vector3 OffTrack = new(0, 0, 500);

	[Fact]
	public void ClickingTrackWithTheKeyHeldSendsTheSelectedLocomotiveThereAndReleasesItsHandbrakes()
	{
		using var host = new ModHost();
		var r = host.Railroad;
		Loader.Settings.AutoReleaseHandbrakesOnDispatch = true;
		TrainController.Shared.SelectedCar = r.Locomotive;
		Input.SetKey(KeyCode.CapsLock, true);
		ModHost.MouseOverMap(TrackAhead);
		ModHost.Frames();

		ModHost.Click(0);
		ModHost.Frames(3);

		var orders = Orders(r.Locomotive);
		Assert.Equal(AutoEngineerMode.Waypoint, orders.Mode);
		Assert.Same(r.m4, orders.Waypoint.Value.Location.segment);
		Assert.Equal(200f, orders.Waypoint.Value.Location.distance, 1f);
		Assert.Null(orders.Waypoint.Value.CoupleToCarId);
		var route = Route(r.Locomotive);
		Assert.NotNull(route);
		Assert.Same(r.m4, route[^1].Location.segment);
		Assert.NotNull(Object.FindObjectOfType<MapDispatchPulse>());
		// With AutoReleaseHandbrakesOnDispatch turned on above, the tank's handbrake is off after
		// dispatching. Compare the couple test, where it stays applied.
		Assert.False(r.Tank.air.handbrakeApplied);
	}

	/// <summary>
	/// Contains is used rather than Equal, so the badge may carry more text around each expected
	/// phrase.
	/// </summary>
	[Theory]
	[InlineData(true, "hopper", "Couple to")]
	[InlineData(true, "track", "Waypoint: BR 10")]
	[InlineData(true, "boxcar", "(in consist)")]
	[InlineData(true, "nowhere", "Aim track/car")]
	[InlineData(false, "hopper", "Select Locomotive")]
	[InlineData(false, "track", "No Locomotive Selected")]
	[InlineData(false, "nowhere", "Dispatch Mode")]
	public void TheBadgeSaysWhatAClickWouldDo(bool selected, string target, string badge)
	{
		using var host = new ModHost();
		if (selected) TrainController.Shared.SelectedCar = host.Railroad.Locomotive;
		Input.SetKey(KeyCode.CapsLock, true);
		ModHost.MouseOverMap(Point(host.Railroad, target));
		ModHost.Frames();

		var text = Badge();
		Assert.True(text.gameObject.activeInHierarchy);
		Assert.Contains(badge, text.text);
	}

	[Fact]
	public void ClickingACarOutsideTheConsistWithTheConfiguredKeyOrdersACoupleAndLeavesHandbrakesWhenNotAsked()
	{
		using var host = new ModHost();
		var r = host.Railroad;
		TrainController.Shared.SelectedCar = r.Locomotive;
		// The dispatch key is rebound to D and only D is held, which shows that the configured
		// binding is the one read.
		Loader.Settings.LocomotiveDispatchKey = new KeyBinding { keyCode = KeyCode.D };
		Input.SetKey(KeyCode.D, true);
		ModHost.MouseOverMap(r.Hopper.GetCenterPosition(r.Graph));
		ModHost.Frames();

		ModHost.Click(0);

		var orders = Orders(r.Locomotive);
		Assert.Equal(AutoEngineerMode.Waypoint, orders.Mode);
		Assert.Equal("hopper-3", orders.Waypoint.Value.CoupleToCarId);
		Assert.Same(r.p2, Route(r.Locomotive)[^1].Location.segment);
		Assert.NotNull(Object.FindObjectOfType<MapDispatchPulse>());
		// This test never turns on AutoReleaseHandbrakesOnDispatch, and the tank's brake stays
		// applied.
		Assert.True(r.Tank.air.handbrakeApplied);
	}

	[Fact]
	public void RightClickingWithTheKeyHeldClearsTheWaypointAndOpensNoMenu()
	{
		using var host = new ModHost();
		var r = host.Railroad;
		TrainController.Shared.SelectedCar = r.Locomotive;
		Input.SetKey(KeyCode.CapsLock, true);
		ModHost.MouseOverMap(TrackAhead);
		ModHost.Frames();
		ModHost.Click(0);
		// After these 120 frames the first dispatch's pulse is gone, as checked below, so the
		// pulse found after the right-click must be a new one.
		ModHost.Frames(120);
		Assert.Null(Object.FindObjectOfType<MapDispatchPulse>());
		// Reapplies the orders with forward false and speed 20. The right-click can then be shown
		// to keep mode, direction and speed while clearing only the waypoint and route.
		Game.State.StateManager.ApplyLocal(new AutoEngineerCommand(r.Locomotive.id, AutoEngineerMode.Waypoint, false, 20, Orders(r.Locomotive).Waypoint));
		Assert.NotNull(Route(r.Locomotive));

		ModHost.MouseOverMap(r.Hopper.GetCenterPosition(r.Graph));
		ModHost.Frames();
		ModHost.Click(1);

		var orders = Orders(r.Locomotive);
		Assert.Equal(AutoEngineerMode.Waypoint, orders.Mode);
		Assert.Null(orders.Waypoint);
		Assert.False(orders.Forward);
		Assert.Equal(20, orders.MaxSpeedMph);
		Assert.Null(Route(r.Locomotive));
		Assert.NotNull(Object.FindObjectOfType<MapDispatchPulse>());
		Assert.False(ContextMenu.IsShown);
	}

	/// <summary>
	/// Each case breaks one condition for a dispatch. None may send orders, log errors or create a
	/// pulse. The badge still shows for a consist car or no selection while the key is held, but
	/// not when the key is up, the setting is off or the pointer is off the map.
	/// </summary>
	[Theory]
	[InlineData("no selection")]
	[InlineData("in consist")]
	[InlineData("key up")]
	[InlineData("setting off")]
	[InlineData("mouse off map")]
	public void NothingIsSentWhenAClickIsNotADispatch(string state)
	{
		using var host = new ModHost();
		var r = host.Railroad;
		if (state != "no selection") TrainController.Shared.SelectedCar = r.Locomotive;
		if (state == "setting off") Loader.Settings.EnableLocomotiveDispatch = false;
		Input.SetKey(KeyCode.CapsLock, state != "key up");
		ModHost.MouseOverMap(state == "in consist" ? r.Boxcar.GetCenterPosition(r.Graph) : TrackAhead);
		// Clears the map's pointer-over flag so the mouse counts as off the map while its position
		// still lies over track.
		if (state == "mouse off map") MapWindow().mapDrag._pointerOver = false;
		ModHost.Frames();

		ModHost.Click(0);

		Assert.Empty(EngineHost.Errors);
		Assert.Equal(AutoEngineerMode.Off, Orders(r.Locomotive).Mode);
		Assert.Null(Object.FindObjectOfType<MapDispatchPulse>());
		Assert.Equal(state == "in consist" || state == "no selection", Badge().gameObject.activeInHierarchy);
	}

	private static Vector3 Point(Example.ExampleRailroad r, string target) => target switch
	{
		"hopper" => r.Hopper.GetCenterPosition(r.Graph),
		"boxcar" => r.Boxcar.GetCenterPosition(r.Graph),
		"track" => TrackAhead,
		_ => OffTrack,
	};

	private static UI.Map.MapWindow MapWindow() => UI.Map.MapWindow.instance;

	private static TextMeshProUGUI Badge() => MapDispatchPointer.Instance.GetComponentInChildren<TextMeshProUGUI>(true);

	private static Orders Orders(BaseLocomotive loco) => new AutoEngineerPersistence(loco.KeyValueObject).Orders;

	/// <summary>
	/// Reads the planner's private route list by reflection; it is null when the planner holds no
	/// route.
	/// </summary>
	private static List<RouteSearch.Step> Route(BaseLocomotive loco) => (List<RouteSearch.Step>)typeof(AutoEngineerPlanner)
		.GetField("_route", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(loco.AutoEngineerPlanner);
}
