using Model;
using Model.Ops;
using Model.Ops.Timetable;
using Track;
using Track.Signals;
using UI;
using UI.ContextMenu;
using UI.Map;
using UI.Windows;
using UnityEngine;

namespace Example;

/// <summary>
/// The game's part of the host: a small railroad with its map, windows and cars.
/// Main line W - S1 - J - S2 - X - E with stations Alpha (on m1) and Bravo (on m4) on the "Main"
/// timetable branch, a passing siding S1 - P1 - P2 - S2 under a CTC block, an interchange spur at J
/// and a yard-flagged industry spur at X. A locomotive with two cars stands on m3 (the first car with
/// a hotbox, the second with its handbrake on) and a loose hopper on the siding.
/// </summary>
public class ExampleRailroad
{
	public Graph Graph;
	public TrackSegment m1, m2a, m2b, m3, m4, p1, p2, p3, i1, y1;
	public BaseLocomotive Locomotive;
	public Car Boxcar, Tank, Hopper;

	public static ExampleRailroad Build()
	{
		var r = new ExampleRailroad();
		var g = r.Graph = new Graph();
		Graph.Shared = g;
		var w = g.AddNode("W", new Vector3(0, 0, 0));
		var s1 = g.AddNode("S1", new Vector3(200, 0, 0));
		var j = g.AddNode("J", new Vector3(350, 0, 0));
		var s2 = g.AddNode("S2", new Vector3(500, 0, 0));
		var x = g.AddNode("X", new Vector3(700, 0, 0));
		var e = g.AddNode("E", new Vector3(1000, 0, 0));
		r.m1 = g.AddSegment("m1", w, s1, 1);
		r.m2a = g.AddSegment("m2a", s1, j, 1);
		r.m2b = g.AddSegment("m2b", j, s2, 1);
		r.m3 = g.AddSegment("m3", s2, x, 1);
		r.m4 = g.AddSegment("m4", x, e, 1);
		var pn1 = g.AddNode("P1", new Vector3(250, 0, 40));
		var pn2 = g.AddNode("P2", new Vector3(450, 0, 40));
		r.p1 = g.AddSegment("p1", s1, pn1, 0, 15);
		r.p2 = g.AddSegment("p2", pn1, pn2, 0, 15);
		r.p3 = g.AddSegment("p3", pn2, s2, 0, 15);
		r.i1 = g.AddSegment("i1", j, g.AddNode("I1", new Vector3(420, 0, -60)), 0, 10);
		r.y1 = g.AddSegment("y1", x, g.AddNode("Y1", new Vector3(800, 0, -50)), 0, 10, TrackSegment.Flags.Yard);

		new GameObject("Windows").AddComponent<WindowManager>();
		new GameObject("Map").AddComponent<MapWindow>();
		new GameObject("Context Menu").AddComponent<ContextMenu>();
		new GameObject("Cameras").AddComponent<CameraSelector>();
		new GameObject("Brake Display").AddComponent<TrainBrakeDisplay>();
		var trains = new GameObject("Trains").AddComponent<TrainController>();

		var alpha = Stop("alpha", "Alpha", Span(r.m1, 50, 150));
		var bravo = Stop("bravo", "Bravo", Span(r.m4, 100, 200));
		var timetable = new GameObject("Timetable").AddComponent<TimetableController>();
		var main = new TimetableBranch { name = "Main" };
		main.stations.Add(new TimetableStation { code = "A", passengerStop = alpha });
		main.stations.Add(new TimetableStation { code = "B", passengerStop = bravo });
		timetable.branches.Add(main);
		var block = new GameObject("CTC Block").AddComponent<CTCBlock>();
		block.id = "siding";
		block.Spans.Add(Span(r.p1, 0, 0, r.p3, 60));
		var interchange = new GameObject("Interchange").AddComponent<Interchange>();
		interchange.identifier = "interchange";
		interchange.TrackSpans.Add(Span(r.i1, 0, 70));
		var mill = new GameObject("Mill").AddComponent<Industry>();
		mill.identifier = "mill";
		mill.TrackSpans.Add(Span(r.y1, 0, 100));

		r.Locomotive = trains.AddCar<BaseLocomotive>("loco-10", "BR", "10", new Location(r.m3, 190, TrackSegment.End.A), "BR 10");
		r.Boxcar = trains.AddCar<Car>("box-1", "BR", "2001", new Location(r.m3, 172, TrackSegment.End.A));
		r.Tank = trains.AddCar<Car>("tank-2", "BR", "3002", new Location(r.m3, 154, TrackSegment.End.A));
		r.Hopper = trains.AddCar<Car>("hopper-3", "BR", "4003", new Location(r.p2, 100, TrackSegment.End.A));
		trains.Couple(r.Locomotive, Car.LogicalEnd.B, r.Boxcar, Car.LogicalEnd.A);
		trains.Couple(r.Boxcar, Car.LogicalEnd.B, r.Tank, Car.LogicalEnd.A);
		r.Boxcar.HasHotbox = true;
		CarPropertyChanges.SetHandbrake(r.Tank, true);
		return r;
	}

	private static PassengerStop Stop(string id, string name, TrackSpan span)
	{
		var stop = new GameObject(name).AddComponent<PassengerStop>();
		stop.identifier = id;
		stop.DisplayName = name;
		stop.Spans.Add(span);
		return stop;
	}

	private static TrackSpan Span(TrackSegment segment, float from, float to, TrackSegment upperSegment = null, float? upperDistance = null)
	{
		var span = new GameObject("Span " + segment.id).AddComponent<TrackSpan>();
		span.lower = new Location(segment, from, TrackSegment.End.A);
		span.upper = new Location(upperSegment ?? segment, upperDistance ?? to, TrackSegment.End.A);
		return span;
	}
}
