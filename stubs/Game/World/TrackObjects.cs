// Stand-in for the game's objects placed along the track: track spans, signalled CTC blocks,
// passenger stops, industries and interchanges, and the timetable with its branches and stations.
using System.Collections.Generic;
using System.Linq;
using Model.Ops;
using Track.Search;
using UnityEngine;

namespace Track
{
    public class TrackSpan : MonoBehaviour
    {
        public Location? lower;
        public Location? upper;
        public List<TrackSegment> _cachedSegments;

        // Fills _cachedSegments with the segments on the route between the span's ends.
        public void UpdateCachedPointsIfNeeded(bool force)
        {
            if (_cachedSegments != null && !force) return;
            _cachedSegments = new List<TrackSegment>();
            if (!lower.HasValue || !upper.HasValue || !lower.Value.IsValid || !upper.Value.IsValid) return;
            var graph = Graph.Shared;
            List<RouteSearch.Step> best = null;
            if (graph != null)
                foreach (var from in new[] { lower.Value, lower.Value.Flipped() })
                {
                    var route = RouteSearch.FindRoute(graph, from, upper.Value, new HeuristicCosts(), false, 0f, 0f, 10000);
                    if (route != null && (best == null || route.Sum(s => s.Distance) < best.Sum(s => s.Distance))) best = route;
                }
            if (best == null)
            {
                _cachedSegments.Add(lower.Value.segment);
                if (upper.Value.segment != lower.Value.segment) _cachedSegments.Add(upper.Value.segment);
                return;
            }
            foreach (var step in best)
                if (!_cachedSegments.Contains(step.Location.segment)) _cachedSegments.Add(step.Location.segment);
        }
    }
}

namespace Track.Signals
{
    public class CTCBlock : MonoBehaviour
    {
        public string id;
        public List<TrackSpan> Spans = new List<TrackSpan>();
    }
}

namespace Model.Ops
{
    public class PassengerStop : MonoBehaviour
    {
        public string identifier;
        public string DisplayName;
        public List<Track.TrackSpan> Spans = new List<Track.TrackSpan>();

        public static PassengerStop GetPassengerStopForId(string id) =>
            FindObjectsOfType<PassengerStop>(true).FirstOrDefault(p => p.identifier == id);
    }

    public class Industry : MonoBehaviour
    {
        public string identifier;
        public List<Track.TrackSpan> TrackSpans = new List<Track.TrackSpan>();
    }

    public class Interchange : Industry { }
}

namespace Model.Ops.Timetable
{
    public class TimetableStation
    {
        public string code;
        public PassengerStop passengerStop;
        public string passengerStopId;
        string _displayName;
        public string DisplayName { get => _displayName ?? (passengerStop != null ? passengerStop.DisplayName : null) ?? code; set => _displayName = value; }
    }

    public class TimetableBranch
    {
        public string name;
        public List<TimetableStation> stations = new List<TimetableStation>();
    }

    public class TimetableController : MonoBehaviour
    {
        static TimetableController _shared;
        public static TimetableController Shared { get => _shared != null ? _shared : null; set => _shared = value; }

        public List<TimetableBranch> branches = new List<TimetableBranch>();

        void Awake() { if (Shared == null) Shared = this; }
        void OnDestroy() { if (_shared == this) _shared = null; }

        // The stop of the station with that code (by reference, else by stop id), else the stop whose identifier is the code.
        public bool TryGetPassengerStop(string code, out PassengerStop stop)
        {
            stop = null;
            foreach (var station in branches.Where(b => b?.stations != null).SelectMany(b => b.stations))
            {
                if (station == null || station.code != code) continue;
                stop = station.passengerStop != null ? station.passengerStop : PassengerStop.GetPassengerStopForId(station.passengerStopId);
                if (stop != null) return true;
            }
            stop = PassengerStop.GetPassengerStopForId(code);
            return stop != null;
        }
    }
}
