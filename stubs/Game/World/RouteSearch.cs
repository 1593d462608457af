// Stand-in for the game's route search: a shortest-path (Dijkstra) search over the track graph
// that never reverses at a node and weighs switch penalties.
using System.Collections.Generic;
using UnityEngine;

namespace Track.Search
{
    public class HeuristicCosts
    {
        public float DivergingRoute;
        public float ThrowSwitch;
        public float ThrowSwitchCTCLocked;
        public float CarBlockingRoute;

        public static HeuristicCosts AutoEngineer => new HeuristicCosts { DivergingRoute = 20, ThrowSwitch = 10, ThrowSwitchCTCLocked = 500, CarBlockingRoute = 1000 };
    }

    public static class RouteSearch
    {
        public readonly struct Step
        {
            public readonly Location Location;
            public readonly TrackNode Node;
            // Track distance from the previous step.
            public readonly float Distance;
            public readonly Vector3 Position;
            public Step(Location location, TrackNode node, float distance, Vector3 position) { Location = location; Node = node; Distance = distance; Position = position; }
        }

        class State
        {
            public TrackNode Node;          // node reached (null for the goal)
            public TrackSegment Via;        // segment it was reached along
            public float Cost, Distance;
            public State Parent;
            public TrackSegment Entered;    // segment taken past the parent's node
        }

        // `avoidCars` adds CarBlockingRoute for each segment holding a car other than at the ends of
        // the route; the train's length and clearance are not modelled by the stand-in.
        public static List<Step> FindRoute(IGraphView graph, Location start, Location end, HeuristicCosts costs, bool avoidCars, float trainLength, float clearance, int maxIterations)
        {
            if (graph == null || !start.IsValid || !end.IsValid) return null;
            costs = costs ?? new HeuristicCosts();
            var blocked = new HashSet<TrackSegment>();
            if (avoidCars && TrainController.Shared != null)
                foreach (var car in TrainController.Shared.Cars)
                    if (car.Location.IsValid) blocked.Add(car.Location.segment);
            blocked.Remove(start.segment);
            blocked.Remove(end.segment);

            var open = new SortedSet<(float, int)>();
            var states = new List<State>();
            var done = new HashSet<(TrackNode, TrackSegment)>();
            void Push(State s) { states.Add(s); open.Add((s.Cost, states.Count - 1)); }

            // Straight ahead on the same segment.
            if (start.segment == end.segment)
            {
                float ahead = end.DistanceFromA - start.DistanceFromA;
                if (start.end == TrackSegment.End.B) ahead = -ahead;
                if (ahead >= 0f) Push(new State { Cost = ahead, Distance = ahead });
            }
            float toNode = start.segment.Length - start.distance;
            Push(new State { Node = start.segment.NodeForEnd(TrackSegment.Other(start.end)), Via = start.segment, Cost = toNode, Distance = toNode });

            for (int iterations = 0; open.Count > 0; iterations++)
            {
                if (iterations >= maxIterations) return null;
                var top = open.Min;
                open.Remove(top);
                var state = states[top.Item2];
                if (state.Node == null) return BuildSteps(graph, start, end, state);
                if (!done.Add((state.Node, state.Via))) continue;

                var node = state.Node;
                var options = new List<(TrackSegment, float)>();
                if (graph.TryGetSwitch(node, out var trunk, out var normal, out var diverging))
                {
                    var set = node.isThrown ? diverging : normal;
                    if (state.Via == trunk)
                    {
                        options.Add((normal, set == normal ? 0f : costs.ThrowSwitch));
                        options.Add((diverging, costs.DivergingRoute + (set == diverging ? 0f : costs.ThrowSwitch)));
                    }
                    else options.Add((trunk, (state.Via == diverging ? costs.DivergingRoute : 0f) + (state.Via == set ? 0f : costs.ThrowSwitch)));
                }
                else
                {
                    var segs = graph.SegmentsConnectedTo(node);
                    foreach (var s in segs)
                    {
                        if (s == state.Via) continue;
                        // Past a crossing only the tracks leading on, never back.
                        if (segs.Count > 2 && Vector3.Dot(state.Via.DirectionFrom(node), s.DirectionFrom(node)) >= 0f) continue;
                        options.Add((s, 0f));
                    }
                }

                foreach (var (next, penalty) in options)
                {
                    float cost = state.Cost + penalty + (blocked.Contains(next) ? costs.CarBlockingRoute : 0f);
                    var entry = next.EndForNode(node);
                    if (next == end.segment)
                    {
                        float along = entry == TrackSegment.End.A ? end.DistanceFromA : next.Length - end.DistanceFromA;
                        Push(new State { Via = next, Cost = cost + along, Distance = state.Distance + along, Parent = state, Entered = next });
                    }
                    var far = next.NodeForEnd(TrackSegment.Other(entry));
                    if (!done.Contains((far, next)))
                        Push(new State { Node = far, Via = next, Cost = cost + next.Length, Distance = state.Distance + next.Length, Parent = state, Entered = next });
                }
            }
            return null;
        }

        static List<Step> BuildSteps(IGraphView graph, Location start, Location end, State goal)
        {
            // Chain of states from the first node to the goal.
            var chain = new List<State>();
            for (var s = goal; s != null; s = s.Parent) chain.Add(s);
            chain.Reverse();

            var steps = new List<Step> { new Step(start, null, 0f, graph.GetPosition(start)) };
            float last = 0f;
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                var at = chain[i];
                var next = chain[i + 1].Entered;
                var location = new Location(next, 0f, next.EndForNode(at.Node));
                steps.Add(new Step(location, at.Node, at.Distance - last, at.Node.position));
                last = at.Distance;
            }
            // The end, facing along the route.
            var arrive = chain.Count > 1 ? steps[steps.Count - 1].Location.end : start.end;
            float fromEnd = arrive == TrackSegment.End.A ? end.DistanceFromA : end.segment.Length - end.DistanceFromA;
            var final = new Location(end.segment, fromEnd, arrive);
            steps.Add(new Step(final, null, goal.Distance - last, graph.GetPosition(final)));
            return steps;
        }
    }
}
