// Stand-in for the game's track graph: nodes, straight segments between them, locations on the
// segments, walking along the track across switches, and the nearest track to a point.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Track
{
    public interface IGraphView
    {
        IReadOnlyList<TrackSegment> SegmentsConnectedTo(TrackNode node);
        TrackSegment SegmentCommonToNodes(TrackNode a, TrackNode b);
        TrackSegment GetSegment(string id);
        Vector3 GetPosition(Location location);
        Location LocationByMoving(Location start, float distance, bool checkSwitchAgainstMovement = false, bool stopAtEndOfTrack = false);
        // At a switch (three segments): the segment the legs diverge from, the straighter leg and the other.
        bool TryGetSwitch(TrackNode node, out TrackSegment trunk, out TrackSegment normal, out TrackSegment diverging);
    }

    public class TrackNode
    {
        public string id;
        public Vector3 position;
        // Switch setting: false takes the normal leg, true the diverging one.
        public bool isThrown;
        public TrackNode(string id, Vector3 position) { this.id = id; this.position = position; }
        public override string ToString() => id;
    }

    public class TrackSegment
    {
        public enum End { A, B }
        [System.Flags] public enum Flags { None = 0, Yard = 1 << 4 }

        public string id;
        public TrackNode a, b;
        public Flags flags;
        public int priority;
        public int speedLimit;

        public TrackSegment(string id, TrackNode a, TrackNode b) { this.id = id; this.a = a; this.b = b; }
        public float Length => Vector3.Distance(a.position, b.position);
        internal TrackNode NodeForEnd(End end) => end == End.A ? a : b;
        internal End EndForNode(TrackNode node) => node == a ? End.A : End.B;
        internal static End Other(End end) => end == End.A ? End.B : End.A;
        // Unit direction leaving the node along this segment.
        internal Vector3 DirectionFrom(TrackNode node) => ((node == a ? b : a).position - node.position).normalized;
        internal Vector3 PointFromA(float distance) => Length <= 0f ? a.position : Vector3.Lerp(a.position, b.position, distance / Length);
        public override string ToString() => id;
    }

    // A point on a segment: `distance` is measured from `end`, and moving forward goes away from `end`.
    public readonly struct Location
    {
        public readonly TrackSegment segment;
        public readonly float distance;
        public readonly TrackSegment.End end;

        public Location(TrackSegment segment, float distance, TrackSegment.End end) { this.segment = segment; this.distance = distance; this.end = end; }
        public bool IsValid => segment != null;
        public Location Flipped() => new Location(segment, segment.Length - distance, TrackSegment.Other(end));
        internal float DistanceFromA => end == TrackSegment.End.A ? distance : segment.Length - distance;
        public override string ToString() => segment == null ? "(invalid)" : $"{segment.id}:{distance:0.##}{end}";
    }

    public class Graph : IGraphView
    {
        public static Graph Shared { get; set; }

        readonly List<TrackNode> _nodes = new List<TrackNode>();
        readonly List<TrackSegment> _segments = new List<TrackSegment>();
        readonly Dictionary<string, TrackSegment> _segmentsById = new Dictionary<string, TrackSegment>();
        readonly Dictionary<TrackNode, List<TrackSegment>> _byNode = new Dictionary<TrackNode, List<TrackSegment>>();

        public IReadOnlyList<TrackNode> Nodes => _nodes;
        public IReadOnlyList<TrackSegment> Segments => _segments;

        public TrackNode AddNode(string id, Vector3 position)
        {
            var node = new TrackNode(id, position);
            _nodes.Add(node);
            _byNode[node] = new List<TrackSegment>();
            return node;
        }

        public TrackSegment AddSegment(string id, TrackNode a, TrackNode b, int priority = 0, int speedLimit = 45, TrackSegment.Flags flags = 0)
        {
            if (a == null || b == null || a == b) throw new ArgumentException("a segment joins two different nodes");
            var segment = new TrackSegment(id, a, b) { priority = priority, speedLimit = speedLimit, flags = flags };
            _segments.Add(segment);
            _segmentsById[id] = segment;
            _byNode[a].Add(segment);
            _byNode[b].Add(segment);
            return segment;
        }

        public TrackSegment GetSegment(string id) => id != null && _segmentsById.TryGetValue(id, out var s) ? s : null;

        public IReadOnlyList<TrackSegment> SegmentsConnectedTo(TrackNode node) =>
            node != null && _byNode.TryGetValue(node, out var list) ? list : (IReadOnlyList<TrackSegment>)Array.Empty<TrackSegment>();

        public TrackSegment SegmentCommonToNodes(TrackNode a, TrackNode b)
        {
            foreach (var s in SegmentsConnectedTo(a))
                if ((s.a == a && s.b == b) || (s.a == b && s.b == a)) return s;
            return null;
        }

        public Vector3 GetPosition(Location location) => location.segment.PointFromA(location.DistanceFromA);

        public bool TryGetSwitch(TrackNode node, out TrackSegment trunk, out TrackSegment normal, out TrackSegment diverging)
        {
            trunk = normal = diverging = null;
            var segs = SegmentsConnectedTo(node);
            if (segs.Count != 3) return false;
            // The trunk points away from the other two; the normal leg is the one most nearly straight on from it.
            float best = float.MaxValue;
            foreach (var s in segs)
            {
                float sum = 0f;
                foreach (var o in segs) if (o != s) sum += Vector3.Dot(s.DirectionFrom(node), o.DirectionFrom(node));
                if (sum < best) { best = sum; trunk = s; }
            }
            foreach (var s in segs)
            {
                if (s == trunk) continue;
                if (normal == null) { normal = s; continue; }
                float dn = Vector3.Dot(trunk.DirectionFrom(node), normal.DirectionFrom(node));
                float ds = Vector3.Dot(trunk.DirectionFrom(node), s.DirectionFrom(node));
                if (ds < dn - 1e-4f || (Mathf.Abs(ds - dn) <= 1e-4f && s.priority > normal.priority)) { diverging = normal; normal = s; }
                else diverging = s;
            }
            return true;
        }

        // The segment a train on `from` continues onto at `node`, or null at the end of track.
        internal TrackSegment NextSegment(TrackNode node, TrackSegment from, bool checkSwitchAgainstMovement)
        {
            var segs = SegmentsConnectedTo(node);
            if (TryGetSwitch(node, out var trunk, out var normal, out var diverging))
            {
                var set = node.isThrown ? diverging : normal;
                if (from == trunk) return set;
                if (checkSwitchAgainstMovement && from != set) throw new InvalidOperationException($"switch {node.id} is set against the movement");
                return trunk;
            }
            TrackSegment next = null;
            float straightest = float.MaxValue;
            foreach (var s in segs)
            {
                if (s == from) continue;
                float dot = Vector3.Dot(from.DirectionFrom(node), s.DirectionFrom(node));
                if (dot < straightest) { straightest = dot; next = s; }
            }
            return next;
        }

        public Location LocationByMoving(Location start, float distance, bool checkSwitchAgainstMovement = false, bool stopAtEndOfTrack = false)
        {
            if (!start.IsValid) throw new ArgumentException("invalid location");
            if (distance < 0f) return LocationByMoving(start.Flipped(), -distance, checkSwitchAgainstMovement, stopAtEndOfTrack).Flipped();
            var loc = start;
            for (int guard = 0; guard < 100000; guard++)
            {
                float room = loc.segment.Length - loc.distance;
                if (distance <= room) return new Location(loc.segment, loc.distance + distance, loc.end);
                distance -= room;
                var node = loc.segment.NodeForEnd(TrackSegment.Other(loc.end));
                var next = NextSegment(node, loc.segment, checkSwitchAgainstMovement);
                if (next == null)
                {
                    if (stopAtEndOfTrack) return new Location(loc.segment, loc.segment.Length, loc.end);
                    throw new InvalidOperationException($"end of track at node {node.id}");
                }
                loc = new Location(next, 0f, next.EndForNode(node));
            }
            throw new InvalidOperationException("track walk did not end");
        }

        // Nearest point on any segment within `radius` of the point, measured across the ground (x, z).
        public bool TryGetLocationFromPoint(Vector3 gamePoint, float radius, out Location location)
        {
            location = default;
            float best = radius;
            bool found = false;
            var p = new Vector2(gamePoint.x, gamePoint.z);
            foreach (var s in _segments)
            {
                var a = new Vector2(s.a.position.x, s.a.position.z);
                var ab = new Vector2(s.b.position.x, s.b.position.z) - a;
                float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                float d = Vector2.Distance(p, a + ab * t);
                if (d <= best) { best = d; found = true; location = new Location(s, t * s.Length, TrackSegment.End.A); }
            }
            return found;
        }
    }
}
