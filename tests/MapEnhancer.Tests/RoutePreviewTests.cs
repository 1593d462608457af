using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Game.Messages;
using Game.State;
using MapEnhancer.UMM;
using Model;
using Model.AI;
using TMPro;
using Track;
using Track.Search;
using UI.Map;
using UnityEngine;
using Xunit;

namespace MapEnhancer.Tests;

public class RoutePreviewTests
{
	[Fact]
	public void WaypointOrderShowsRouteFlagAndNameThatFollowTheMapCamera()
	{
		using var host = new ModHost();
		var loco = host.Railroad.Locomotive;
		Order(loco, new Location(host.Railroad.m4, 100, TrackSegment.End.A));
		TrainController.Shared.SelectedCar = loco;
		ModHost.Frames(2);

		var root = Root();
		Assert.True(root.activeInHierarchy);
		var line = root.transform.Find("Line").GetComponent<MapRouteLine>();
		var flag = root.transform.Find("Flag");
		var mesh = line.PopulatedMesh;
		// Two vertices per point from the train's front (x 690) to the waypoint (x 800), lifted 50.
		Assert.True(mesh.Vertices.Count >= 6 && mesh.Vertices.Count % 2 == 0, $"{mesh.Vertices.Count} vertices");
		Assert.Equal(3 * (mesh.Vertices.Count - 2), mesh.Indices.Count);
		Assert.Equal(690f, (mesh.Vertices[0].position.x + mesh.Vertices[1].position.x) / 2, 1);
		Assert.Equal(800f, (mesh.Vertices[^1].position.x + mesh.Vertices[^2].position.x) / 2, 1);
		Assert.All(mesh.Vertices, v => Assert.Equal(-50f, v.position.z, 1));
		Assert.Equal(new Vector3(800, 0, -70), flag.localPosition);
		Assert.Equal("BR 10", flag.Find("Label").GetComponent<TMP_Text>().text);
		Assert.Equal(20f, mesh.Vertices[0].position.y - mesh.Vertices[1].position.y, 1);

		// The line and the flag scale with the map camera.
		MapBuilder.Shared.mapCamera.orthographicSize = 500f;
		ModHost.Frames();
		Assert.Equal(35f / 64f, flag.localScale.x, 3);
		Assert.Equal(10f, line.PopulatedMesh.Vertices[0].position.y - line.PopulatedMesh.Vertices[1].position.y, 1);

		// A new waypoint shows only at the next half-second refresh, of real time: the game is paused.
		Time.timeScale = 0f;
		Order(loco, new Location(host.Railroad.m4, 200, TrackSegment.End.A));
		ModHost.Frames(1);
		Assert.Equal(800f, flag.localPosition.x);
		ModHost.Frames(30);
		Assert.Equal(900f, flag.localPosition.x);
	}

	[Fact]
	public void OverlayHidesWithTheSettingOffNoLocomotiveSelectedOrNoWaypoint()
	{
		using var host = new ModHost();
		var loco = host.Railroad.Locomotive;
		var location = new Location(host.Railroad.m4, 100, TrackSegment.End.A);
		Order(loco, location);
		TrainController.Shared.SelectedCar = loco;
		ModHost.Frames(2);
		var root = Root();
		Assert.True(root.activeSelf);

		Loader.Settings.ShowRoutePreview = false;
		ModHost.Frames();
		Assert.False(root.activeSelf);
		Loader.Settings.ShowRoutePreview = true;
		ModHost.Frames(31);
		Assert.True(root.activeSelf);

		TrainController.Shared.SelectedCar = null;
		ModHost.Frames(31);
		Assert.False(root.activeSelf);
		TrainController.Shared.SelectedCar = loco;
		ModHost.Frames(31);
		Assert.True(root.activeSelf);

		// No waypoint, or not in Waypoint mode, even with the planner still holding its last route.
		var route = Planner("_route").GetValue(loco.AutoEngineerPlanner);
		foreach (var (mode, waypoint) in new[] { (AutoEngineerMode.Waypoint, (OrderWaypoint?)null), (AutoEngineerMode.Road, new OrderWaypoint(location)) })
		{
			StateManager.ApplyLocal(new AutoEngineerCommand(loco.id, mode, true, 45, waypoint));
			Planner("_route").SetValue(loco.AutoEngineerPlanner, route);
			ModHost.Frames(31);
			Assert.False(root.activeSelf, mode.ToString());
			Order(loco, location);
			ModHost.Frames(31);
			Assert.True(root.activeSelf);
		}
	}

	[Fact]
	public void RouteLineMeshIsEmptyUnderTwoPointsAndCapsTheMiterAtAHairpin()
	{
		using var host = new ModHost(activate: false);
		var line = new GameObject("Line", typeof(RectTransform)).AddComponent<MapRouteLine>();
		line.Configure(10f, 0f);
		foreach (var count in new[] { 0, 1 })
		{
			line.SetPoints(Enumerable.Range(0, count).Select(i => new Vector3(i * 100, 0, 0)).ToList());
			ModHost.Frames();
			Assert.Empty(line.PopulatedMesh.Vertices);
			Assert.Empty(line.PopulatedMesh.Indices);
		}

		// A hairpin: the corner's vertices spread three half-widths (the cap), not twenty.
		line.SetPoints(new List<Vector3> { new(0, 0, 0), new(100, 0, 0), new(0, 10, 0) });
		ModHost.Frames();
		var mesh = line.PopulatedMesh;
		Assert.Equal(6, mesh.Vertices.Count);
		Assert.Equal(new[] { 0, 1, 2, 1, 3, 2, 2, 3, 4, 3, 5, 4 }, mesh.Indices);
		Assert.Equal(30f, Vector3.Distance(mesh.Vertices[2].position, mesh.Vertices[3].position), 2);

		// A full reversal keeps the previous normal at full width.
		line.SetPoints(new List<Vector3> { new(0, 0, 0), new(100, 0, 0), new(0, 0, 0) });
		ModHost.Frames();
		Assert.Equal(new Vector3(100, 5, 0), line.PopulatedMesh.Vertices[2].position);
		Assert.Equal(new Vector3(100, -5, 0), line.PopulatedMesh.Vertices[3].position);

		// A repeated point keeps the straight line's width.
		line.SetPoints(new List<Vector3> { new(0, 0, 0), new(100, 0, 0), new(100, 0, 0), new(200, 0, 0) });
		ModHost.Frames();
		Assert.Equal(10f, Vector3.Distance(line.PopulatedMesh.Vertices[4].position, line.PopulatedMesh.Vertices[5].position), 2);
	}

	// The train's front is at x 690 and its middle at 682.5; straight legs (distance under 1) give
	// the steps' own positions.
	[Theory]
	[InlineData(0, new float[] { 600, 650, 680, 750, 800 }, new float[] { 680, 750, 800 })] // cut at the point nearest the train
	[InlineData(0, new float[] { 100, 200, 300 }, new float[] { 100, 200, 300 })] // nearest is the last: never cut to one point
	[InlineData(0, new float[] { 0, 300, 500, 682, 800 }, new float[] { 500, 682, 800 })] // nearest sought only in the first 400 units
	[InlineData(-5, new float[] { 100, 200, 300, 400 }, new float[] { 100, 200, 300, 400 })] // start clamped up to 0
	[InlineData(10, new float[] { 100, 200, 300, 400 }, new float[] { 300, 400 })] // start clamped down to the last leg
	public void GamePointsClampTheStartStepAndTrimTheRouteBehindTheTrain(int start, float[] steps, float[] expected)
	{
		using var host = new ModHost(activate: false);
		var loco = host.Railroad.Locomotive;
		Order(loco, new Location(host.Railroad.m4, 100, TrackSegment.End.A));
		var route = steps.Select(x => new RouteSearch.Step(loco.Location, null, 0.5f, new Vector3(x, 0, 0))).ToList();
		Planner("_route").SetValue(loco.AutoEngineerPlanner, route);
		Planner("_startStepIndex").SetValue(loco.AutoEngineerPlanner, start);

		Assert.Equal(expected, MapRouteOverlay.GamePoints(loco).Select(p => p.x));
	}

	private static void Order(BaseLocomotive loco, Location location) =>
		StateManager.ApplyLocal(new AutoEngineerCommand(loco.id, AutoEngineerMode.Waypoint, true, 45, new OrderWaypoint(location)));

	private static GameObject Root() =>
		(GameObject)typeof(MapRouteOverlay).GetField("_root", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MapRouteOverlay.Instance);

	private static FieldInfo Planner(string name) =>
		typeof(AutoEngineerPlanner).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
}
