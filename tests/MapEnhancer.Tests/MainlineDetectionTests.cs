using System.Collections.Generic;
using System.Linq;
using Model.Ops;
using Model.Ops.Timetable;
using Track;
using Track.Signals;
using UnityEngine;
using Xunit;
using Engine = MapEnhancer.MainlineDetectionEngine;

namespace MapEnhancer.Tests;

public class MainlineDetectionTests
{
	[Fact]
	public void TheModSortsTheRailroadsTrackAndTheEngineClassifiesIt()
	{
		using var host = new ModHost();
		Assert.Equal("m1,m4", Ids(MapEnhancer._passengerStopSegments));
		Assert.Equal("i1", Ids(MapEnhancer._interchangeSegments));
		Assert.Equal("y1", Ids(MapEnhancer._industrialSegments));
		Assert.Equal("y1", Ids(MapEnhancer._mowYardSegments));

		Assert.True(Engine.IsMainline(host.Railroad.m3));
		Assert.Equal("m1,m2a,m2b,m3,m4,p2", Mainline());
		Assert.Equal(MainlineClassificationSource.TimetableCorridor, Engine.GetClassificationSource("m2b"));
		Assert.Equal("Timetable Branch 'Main' between Alpha and Bravo", Engine.GetClassificationReason("m2b"));
		Assert.Equal(MainlineClassificationSource.CTCBlock, Engine.GetClassificationSource("p2"));
		Assert.Equal("Diverging siding / switch turnout from confirmed mainline", Engine.GetClassificationReason("p1"));
		Assert.True(Engine.IsMainlineSwitch("S1"));
		Assert.False(Engine.IsMainlineSwitch("I1"));
		Assert.Equal(TrackFunctionalCategory.PassengerStop, Engine.GetTrackCategory(host.Railroad.m1));
		Assert.Equal(TrackFunctionalCategory.Mainline, Engine.GetTrackCategory("m2a"));
		Assert.Equal(TrackFunctionalCategory.Interchange, Engine.GetTrackCategory("i1"));
		Assert.Equal(TrackFunctionalCategory.MOWYardTrack, Engine.GetTrackCategory("y1"));
		Assert.Equal(TrackFunctionalCategory.Unclassified, Engine.GetTrackCategory("p3"));
		Assert.Equal("Mainline Detection complete. Confirmed: 6 segments, 8 switches. Timetable: 5 segments (1/1 station pairs). "
		             + "CTC: 1 confirmed, 0 MOW excluded, 0 Industry excluded. ", Engine.CurrentResult.DiagnosticSummary);

		host.Mod.SetActive(false);
		ModHost.Frames();
		Assert.Empty(MapEnhancer._passengerStopSegments);
	}

	// Tier 1: "Main" exactly (any case) wins, else the first branch holding "main"; its stations are
	// routed pair by pair (Alpha, Charlie on the siding, Bravo leaves the main line between them out).
	[Theory]
	[InlineData("Old mainline=AB;MAIN=ACB", "m1,m3,m4,p1,p2,p3", "Timetable Branch 'MAIN' between C and B")]
	[InlineData("Valley=ACB;Upper Mainline=AB;main line=ACB", "m1,m2a,m2b,m3,m4,p2", "Timetable Branch 'Upper Mainline' between A and B")]
	[InlineData("Valley=ACB", "p1,p2,p3", "Non-mainline route / siding / facility track")]
	public void TheTimetableCorridorFollowsTheMainBranchStationToStation(string branches, string mainline, string m3Reason)
	{
		using var host = new ModHost();
		SetBranches(host, branches);
		Assert.Equal(mainline, Recompute());
		Assert.Equal(m3Reason, Engine.GetClassificationReason("m3"));
	}

	// Tier 2: a span the route search joins gives the segments between its ends; one it cannot join
	// gives the span's cached segments (its two end segments here).
	[Fact]
	public void CtcSpansGiveTheirRoutedSegmentsElseTheirCachedOnes()
	{
		using var host = new ModHost();
		Object.Destroy(Object.FindObjectOfType<CTCBlock>().gameObject);
		TimetableController.Shared.branches.Clear();
		var g = Graph.Shared = new Graph();
		TrackSegment Line(string id, int x, int z) => g.AddSegment(id, g.AddNode(id + "0", new Vector3(x, 0, z)), g.AddNode(id + "1", new Vector3(x + 100, 0, z)));
		var a1 = Line("a1", 0, 0);
		var a2 = g.AddSegment("a2", a1.b, g.AddNode("a21", new Vector3(200, 0, 0)));
		g.AddSegment("a3", a2.b, g.AddNode("a31", new Vector3(300, 0, 0)));
		var b1 = Line("b1", 0, 500);
		var c1 = Line("c1", 0, 1000);
		g.AddSegment("c2", c1.b, g.AddNode("c21", new Vector3(200, 0, 1000)));
		Block(a1, 10, a2, 50);
		Block(b1, 10, c1, 10);

		Assert.Equal("a1,a2,b1,c1", Recompute());
		Assert.Equal("Signaled CTC corridor span", Engine.GetClassificationReason("b1"));
		Assert.False(Engine.CurrentResult.UsedCustomMapFallback);
	}

	// Tier 3: a timetable segment (m2b) or a CTC candidate (p2) on a list or yard-flagged is excluded;
	// a passenger stop on the corridor stays even when listed as industry.
	[Theory]
	[InlineData("mow", "m2b", "Excluded MOW Yard track", TrackFunctionalCategory.MOWYardTrack)]
	[InlineData("yard", "m2b", "Excluded native Yard flag track", TrackFunctionalCategory.YardSwitchingTrack)]
	[InlineData("interchange", "m2b", "Excluded Interchange track", TrackFunctionalCategory.Interchange)]
	[InlineData("industry", "m2b", "Excluded industrial track", TrackFunctionalCategory.Industry)]
	[InlineData("industry", "m1", "Timetable Branch 'Main' between Alpha and Bravo", TrackFunctionalCategory.PassengerStop)]
	[InlineData("mow", "p2", "Excluded MOW Yard track in CTC span", TrackFunctionalCategory.MOWYardTrack)]
	[InlineData("interchange", "p2", "Excluded Interchange track in CTC span", TrackFunctionalCategory.Interchange)]
	[InlineData("industry", "p2", "Excluded Industry siding in CTC span", TrackFunctionalCategory.Industry)]
	[InlineData("yard", "p2", "Excluded native Yard flag track in CTC span", TrackFunctionalCategory.YardSwitchingTrack)]
	public void ExcludedTrackLeavesTheMainline(string list, string id, string reason, TrackFunctionalCategory category)
	{
		using var host = new ModHost();
		if (list == "yard") Graph.Shared.GetSegment(id).flags = TrackSegment.Flags.Yard;
		else (list == "mow" ? MapEnhancer._mowYardSegments : list == "interchange" ? MapEnhancer._interchangeSegments : MapEnhancer._industrialSegments).Add(id);
		Recompute();
		Assert.Equal(id == "m1", Engine.IsMainline(id));
		Assert.Equal(reason, Engine.GetClassificationReason(id));
		Assert.Equal(category, Engine.GetTrackCategory(id));
	}

	// Tier 3: a CTC candidate meeting the mainline is a siding when its priority is negative or lower,
	// or its speed limit lower, than the mainline segment it meets (m1: priority 1, 45).
	[Theory]
	[InlineData(0, 15, false)]
	[InlineData(1, 15, false)]
	[InlineData(-1, 60, false)]
	[InlineData(1, 45, true)]
	public void CtcTrackRankingBelowTheMainlineItMeetsIsASiding(int priority, int speed, bool mainline)
	{
		using var host = new ModHost();
		host.Railroad.p1.priority = priority;
		host.Railroad.p1.speedLimit = speed;
		Recompute();
		Assert.Equal(mainline, Engine.IsMainline("p1"));
		Assert.Equal(mainline ? "Signaled CTC corridor span" : "Diverging siding / switch turnout from confirmed mainline", Engine.GetClassificationReason("p1"));
	}

	// Tier 4, with nothing confirmed: the branch with most stations, whatever its name, less the track
	// Tier 3 excludes (p1 on the MOW list); without a timetable, through chains of five or more
	// segments (m4 unusable leaves a chain of four).
	[Theory]
	[InlineData("Valley=AB;Hill=ACB", null, "m1,m3,m4,p1,p2,p3", "Custom map timetable branch 'Hill'")]
	[InlineData("Valley=AB;Hill=ACB", null, "m1,m3,m4,p2,p3", "Custom map timetable branch 'Hill'", "p1")]
	[InlineData("", null, "m1,m2a,m2b,m3,m4", "Custom map verified normal-priority through corridor")]
	[InlineData("", "m4", "", "Non-mainline route / siding / facility track")]
	public void WithNothingConfirmedTheFallbackFindsTheMainline(string branches, string negative, string mainline, string m3Reason, string mow = null)
	{
		using var host = new ModHost();
		Object.Destroy(Object.FindObjectOfType<CTCBlock>().gameObject);
		SetBranches(host, branches);
		if (negative != null) Graph.Shared.GetSegment(negative).priority = -1;
		if (mow != null) MapEnhancer._mowYardSegments.Add(mow);
		Assert.Equal(mainline, Recompute());
		Assert.Equal(m3Reason, Engine.GetClassificationReason("m3"));
		Assert.True(Engine.CurrentResult.UsedCustomMapFallback);
	}

	[Fact]
	public void ALookupAfterInvalidateRecomputesAndNoGraphGivesNoMainline()
	{
		using var host = new ModHost();
		Assert.True(Engine.IsMainline("m2b"));
		TimetableController.Shared.branches[0].name = "Valley";
		Assert.True(Engine.IsMainline("m2b"));
		Engine.Invalidate();
		Assert.False(Engine.IsMainline("m2b"));

		Graph.Shared = null;
		Engine.Invalidate();
		Assert.False(Engine.IsMainline("p2"));
		Assert.Equal("Graph.Shared is null; detection aborted.", Engine.CurrentResult.DiagnosticSummary);
	}

	private static string Ids(IEnumerable<string> ids) => string.Join(",", ids.OrderBy(i => i, System.StringComparer.Ordinal));

	private static string Mainline() => Ids(Engine.CurrentResult.ConfirmedMainlineSegmentIds);

	private static string Recompute()
	{
		Engine.Invalidate();
		return Mainline();
	}

	// "name=stations;..." with stations A (Alpha on m1), B (Bravo on m4) and C (Charlie, a stop made on
	// the siding's p2), each found by its stop id (so named by its code).
	private static void SetBranches(ModHost host, string spec)
	{
		var charlie = new GameObject("Charlie").AddComponent<PassengerStop>();
		charlie.identifier = "charlie";
		charlie.DisplayName = "Charlie";
		charlie.Spans.Add(Span(host.Railroad.p2, 100, host.Railroad.p2, 150));
		var stops = new Dictionary<char, string> { ['A'] = "alpha", ['B'] = "bravo", ['C'] = "charlie" };
		var branches = TimetableController.Shared.branches;
		branches.Clear();
		foreach (var part in spec.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
		{
			var branch = new TimetableBranch { name = part.Split('=')[0] };
			branch.stations.AddRange(part.Split('=')[1].Select(c => new TimetableStation { code = c.ToString(), passengerStopId = stops[c] }));
			branches.Add(branch);
		}
	}

	private static void Block(TrackSegment lower, float from, TrackSegment upper, float to)
	{
		new GameObject("Block").AddComponent<CTCBlock>().Spans.Add(Span(lower, from, upper, to));
	}

	private static TrackSpan Span(TrackSegment lower, float from, TrackSegment upper, float to)
	{
		var span = new GameObject("Span").AddComponent<TrackSpan>();
		span.lower = new Location(lower, from, TrackSegment.End.A);
		span.upper = new Location(upper, to, TrackSegment.End.A);
		return span;
	}
}
