/*
 * Tests the mod's car context menu against a hosted example railroad. The tests cover opening the
 * menu by right-clicking a map marker, the items it lists for each car and setting, and what its
 * handbrake, air and cut actions leave on the cars and in toasts. Each test builds a fresh ModHost
 * through Host() and disposes it at the end. Cars are added at one spot on the shared graph and
 * coupled through TrainController.Shared. TrainCarContextMenu is then driven directly or through
 * Use, and Air turns each car's air state into a four-digit string so a whole consist compares in
 * one assertion.
 */
using System.Linq;
using MapEnhancer.UMM;
using Model;
using Track;
using UI.Common;
using UI.ContextMenu;
using UnityEngine;
using Xunit;

namespace MapEnhancer.Tests;

public class ContextMenuTests
{
	[Fact]
	public void RightClickOnALocomotiveMarkerOpensItsMenuAndCutBehindLocoLeavesTheCarsBrakedAndUncoupled()
	{
		using var host = Host();
		var r = host.Railroad;
		// CapsLock is the key the dispatch tests hold for dispatch mode, so a right-click with it
		// down must not open the menu. The same click opens it once the key is released.
		Input.SetKey(KeyCode.CapsLock, true);
		ModHost.MouseOverMap(r.Locomotive.GetCenterPosition(Graph.Shared));
		ModHost.Click(1);
		Assert.False(ContextMenu.IsShown);
		Input.SetKey(KeyCode.CapsLock, false);

		ModHost.Click(1);
		Assert.True(ContextMenu.IsShown);
		Assert.Equal("BR 10", ContextMenu.Shared.Title);
		ContextMenu.Shared.Click("Cut Behind Loco");

		// After the cut, the locomotive's B end is free, and the boxcar and tank form a set of
		// their own.
		Assert.Null(r.Locomotive.CoupledTo(Car.LogicalEnd.B));
		Assert.Equal(new[] { r.Boxcar, r.Tank }, r.Boxcar.set.Cars);
		Assert.True(r.Boxcar.air.handbrakeApplied && r.Tank.air.handbrakeApplied);
		// The locomotive ends fully closed and parted. The boxcar is "0101": its cut A end is
		// closed and parted, while its B end stays open and connected to the tank's A end, which
		// is "1010". Only the joint between the two cut cars keeps its air.
		Assert.Equal(new[] { "0000", "0101", "1010" }, new[] { r.Locomotive, r.Boxcar, r.Tank }.Select(Air));
		Assert.Equal("Detached 2 cars; secured with 2 handbrakes.", Toast.Presented.Last());
	}

	/// <summary>
	/// Each case is car count, grade and expected brakes. At zero grade, 1 car needs 1 and 3 cars
	/// need 2. Twenty cars need 4 at 0.0085, 5 at 0.015, and 10 at both 0.03 and 0.1. Ten cars at
	/// -0.03 need 5, the same half as twenty at 0.03, so a downhill grade counts like an uphill
	/// one.
	/// </summary>
	[Theory]
	[InlineData(1, 0f, 1)]
	[InlineData(3, 0f, 2)]
	[InlineData(30, 0.001f, 3)]
	[InlineData(20, 0.0085f, 4)]
	[InlineData(20, 0.015f, 5)]
	[InlineData(20, 0.03f, 10)]
	[InlineData(20, 0.1f, 10)]
	[InlineData(10, -0.03f, 5)]
	public void RequiredHandbrakesFollowTheGradeBandsAndMinimums(int count, float grade, int expected)
	{
		using var host = Host();
		// Cars only need distinct ids here. Each car's grade is set directly, so their position
		// and coupling play no part.
		var cars = Enumerable.Range(0, count).Select(i => Add<Car>("g" + i)).ToList();
		cars.ForEach(c => c.Grade = grade);
		Assert.Equal(expected, TrainCarContextMenu.CalculateRequiredHandbrakes(cars));
	}

	/// <summary>
	/// The unit returned is the tender for steam and the locomotive itself for diesel. Trailing
	/// cars must come back in coupling order, whichever logical ends the unit and the cars are
	/// joined by.
	/// </summary>
	[Theory]
	[InlineData(true, false, false)]
	[InlineData(true, true, true)]
	[InlineData(false, false, true)]
	[InlineData(false, true, false)]
	public void LocomotiveUnitKeepsTheTenderAndWalksCarsCoupledEitherWay(bool steam, bool flipUnit, bool flipCars)
	{
		using var host = Host();
		BaseLocomotive loco = steam ? Add<SteamLocomotive>("steam") : Add<BaseLocomotive>("diesel");
		Car unit = loco;
		// Free is the locomotive end the rest of the train hangs from. The tender joins it by its
		// opposite end, and the chain then continues from the tender's own free end.
		var free = flipUnit ? Car.LogicalEnd.A : Car.LogicalEnd.B;
		if (steam)
		{
			unit = Add<Car>("tender");
			unit.CarType.IsTender = true;
			TrainController.Shared.Couple(loco, free, unit, Other(free));
		}

		var cars = new[] { Add<Car>("c1"), Add<Car>("c2"), Add<Car>("c3") };
		var (prev, prevEnd) = (unit, free);
		for (int i = 0; i < cars.Length; i++)
		{
			// With flipCars, c1 and c3 couple by their B ends and c2 by its A end. Each next
			// coupling leaves from the car's other end, so the orientation alternates along the
			// chain.
			var near = flipCars && i % 2 == 0 ? Car.LogicalEnd.B : Car.LogicalEnd.A;
			TrainController.Shared.Couple(prev, prevEnd, cars[i], near);
			(prev, prevEnd) = (cars[i], Other(near));
		}

		var (locoInUnit, trailing) = TrainCarContextMenu.GetLocomotiveUnit(loco);
		Assert.Same(unit, locoInUnit);
		Assert.Equal(cars, trailing);
	}

	[Fact]
	public void SmartHandbrakesGoFromBothEndsInwardLeavingOutLocomotiveAndTender()
	{
		using var host = Host();
		var loco = Add<SteamLocomotive>("steam");
		var tender = Add<Car>("tender");
		tender.CarType.IsTender = true;
		TrainController.Shared.Couple(loco, Car.LogicalEnd.B, tender, Car.LogicalEnd.A);
		Car prev = tender;
		var cars = Enumerable.Range(1, 8).Select(i => Add<Car>("c" + i)).ToList();
		foreach (var car in cars)
		{
			// Eight cars at 0.03 call for four brakes, the same half as twenty cars at that grade
			// in the band cases.
			car.Grade = 0.03f;
			TrainController.Shared.Couple(prev, Car.LogicalEnd.B, car, Car.LogicalEnd.A);
			prev = car;
		}

		// The handbrake set here on c4 is not among those applied afterwards. The action therefore
		// clears existing brakes before setting four, taken in pairs from the two ends of the cars
		// behind the tender.
		CarPropertyChanges.SetHandbrake(cars[3], true);
		Use(loco, "Smart Handbrakes");

		// Ids are sorted, so the check does not depend on the order of cars in the set.
		Assert.Equal("c1 c2 c7 c8", string.Join(" ", loco.set.Cars.Where(c => c.air.handbrakeApplied).Select(c => c.id).OrderBy(id => id)));
		Assert.Equal("Applied 4 smart handbrakes on consist (locomotive excluded).", Toast.Presented.Last());
	}

	[Fact]
	public void ConsistAirIsSetOncePerJointAndLeavesTheFreeEndsClosed()
	{
		using var host = Host();
		var r = host.Railroad;
		var flipped = Add<Car>("flipped");
		// Flipped joins the tank by its B end, so consist air must handle each joint by the ends
		// that actually meet rather than assume an A-to-B coupling.
		TrainController.Shared.Couple(r.Tank, Car.LogicalEnd.B, flipped, Car.LogicalEnd.B);
		var cars = new[] { r.Locomotive, r.Boxcar, r.Tank, flipped };

		Use(r.Boxcar, "Disconnect Consist Air");
		Assert.All(cars, c => Assert.Equal("0000", Air(c)));
		// Four cars have three joints, so the count is per connection, not per car.
		Assert.Equal("Disconnected air & closed anglecocks on 3 consist connections.", Toast.Presented.Last());

		// The locomotive's free A anglecock is opened first. The "0101" that follows then proves
		// that connecting closes free ends instead of leaving them as found.
		r.Locomotive.ApplyEndGearChange(Car.LogicalEnd.A, Car.EndGearStateKey.Anglecock1, 1f);
		Use(r.Boxcar, "Connect Consist Air");
		Assert.Equal(new[] { "0101", "1111", "1111", "0101" }, cars.Select(Air));
		Assert.Equal("Connected air & opened anglecocks on 3 consist connections.", Toast.Presented.Last());
	}

	/// <summary>
	/// Each case switches one setting off by its field name, or none when empty. Turning off
	/// consist brakes drops Smart Handbrakes, Release All Handbrakes and Bleed Consist. Turning off
	/// the smart default swaps in Apply Consist Handbrakes and drops Release All Handbrakes. A
	/// hopper gets Bleed Car and none of the consist items.
	/// </summary>
	[Theory]
	[InlineData("loco", "", "Inspect|Select Car|Follow Car|Apply Handbrake|Smart Handbrakes|Release All Handbrakes|Bleed Consist|Connect Consist Air|Disconnect Consist Air|Cut Behind Loco")]
	[InlineData("loco", "ContextMenuShowInspect", "Select Car|Follow Car|Apply Handbrake|Smart Handbrakes|Release All Handbrakes|Bleed Consist|Connect Consist Air|Disconnect Consist Air|Cut Behind Loco")]
	[InlineData("loco", "ContextMenuShowSelect", "Inspect|Follow Car|Apply Handbrake|Smart Handbrakes|Release All Handbrakes|Bleed Consist|Connect Consist Air|Disconnect Consist Air|Cut Behind Loco")]
	[InlineData("loco", "ContextMenuShowFollow", "Inspect|Select Car|Apply Handbrake|Smart Handbrakes|Release All Handbrakes|Bleed Consist|Connect Consist Air|Disconnect Consist Air|Cut Behind Loco")]
	[InlineData("loco", "ContextMenuEnableLocoOperations", "Inspect|Select Car|Follow Car|Apply Handbrake|Smart Handbrakes|Release All Handbrakes|Bleed Consist|Connect Consist Air|Disconnect Consist Air")]
	[InlineData("loco", "ContextMenuEnableConsistBrakes", "Inspect|Select Car|Follow Car|Apply Handbrake|Connect Consist Air|Disconnect Consist Air|Cut Behind Loco")]
	[InlineData("loco", "ContextMenuEnableConsistAir", "Inspect|Select Car|Follow Car|Apply Handbrake|Smart Handbrakes|Release All Handbrakes|Bleed Consist|Cut Behind Loco")]
	[InlineData("loco", "ContextMenuSmartHandbrakesDefault", "Inspect|Select Car|Follow Car|Apply Handbrake|Apply Consist Handbrakes|Bleed Consist|Connect Consist Air|Disconnect Consist Air|Cut Behind Loco")]
	[InlineData("hopper", "", "Inspect|Select Car|Follow Car|Apply Handbrake|Bleed Car")]
	public void MenuItemsFollowTheCarAndTheSettings(string car, string settingOff, string expected)
	{
		using var host = Host();
		if (settingOff != "") typeof(Loader.MapEnhancerSettings).GetField(settingOff).SetValue(Loader.Settings, false);
		TrainCarContextMenu.Show(car == "loco" ? host.Railroad.Locomotive : host.Railroad.Hopper);
		Assert.Equal(expected, string.Join("|", ContextMenu.Shared.Buttons.Select(b => b.Title)));
	}

	// ModHost copies only Info.json, so the loader finds the mod only if its assembly is already
	// loaded; touching a mod type here loads it whatever test runs first.
	private static ModHost Host()
	{
		_ = typeof(TrainCarContextMenu).Assembly;
		return new ModHost();
	}

	/// <summary>
	/// Every car starts at distance 100 from the A end of the graph's first segment. Tests that
	/// need a train couple the cars afterwards.
	/// </summary>
	private static T Add<T>(string id) where T : Car =>
		TrainController.Shared.AddCar<T>(id, "T", id, new Location(Graph.Shared.Segments[0], 100, TrackSegment.End.A));

	private static Car.LogicalEnd Other(Car.LogicalEnd end) => end == Car.LogicalEnd.A ? Car.LogicalEnd.B : Car.LogicalEnd.A;

	/// <summary>
	/// Shows the menu for a car without any mouse input, then clicks the button with the given
	/// title.
	/// </summary>
	private static void Use(Car car, string item)
	{
		TrainCarContextMenu.Show(car);
		ContextMenu.Shared.Click(item);
	}

	// Anglecock A, anglecock B, gladhands A, gladhands B: 1 open/connected, 0 closed/parted.
	private static string Air(Car car) => string.Concat(new[] { car.air.anglecockOpenA, car.air.anglecockOpenB, car.air.gladhandsConnectedA, car.air.gladhandsConnectedB }.Select(b => b ? "1" : "0"));
}
