// Stand-in for the game's rolling stock: cars and locomotives on the track graph, coupled end to
// end into car sets, with their air brakes, journals, derailment state, identity and property changes.
using System.Collections.Generic;
using System.Linq;
using Helpers;
using KeyValue.Runtime;
using Model.AI;
using Model.Physics;
using Track;
using UnityEngine;

namespace Model.Physics
{
    public class CarAirSystem
    {
        public bool handbrakeApplied;
        public float brakeCylinderPressure;
        public float anglecockFlowA, anglecockFlowB;
        public float exhaustFlow;
        public bool anglecockOpenA, anglecockOpenB;
        public bool gladhandsConnectedA, gladhandsConnectedB;

        // An open anglecock whose hoses are not joined to the next car vents the brake pipe.
        internal void UpdateFlows()
        {
            anglecockFlowA = anglecockOpenA && !gladhandsConnectedA ? 1f : 0f;
            anglecockFlowB = anglecockOpenB && !gladhandsConnectedB ? 1f : 0f;
        }
    }
}

namespace Model
{
    public struct CarIdent
    {
        public string ReportingMark, RoadNumber;
        public CarIdent(string reportingMark, string roadNumber) { ReportingMark = reportingMark; RoadNumber = roadNumber; }
        public override string ToString() => $"{ReportingMark} {RoadNumber}".Trim();
    }

    public class CarType
    {
        public bool IsTender;
    }

    public class CarSet
    {
        readonly List<Car> _cars;
        public IReadOnlyList<Car> Cars => _cars;
        CarSet(List<Car> cars) { _cars = cars; }

        // Gives every car coupled to `start` one new set, listed from the far end through `head`,
        // or in `order` when an earlier order is to be kept.
        internal static void Form(Car start, Car.LogicalEnd head, IList<Car> order = null)
        {
            var seen = new HashSet<Car> { start };
            Car cur = start, from = null;
            for (var n = start.CoupledTo(head); n != null && seen.Add(n); n = Across(cur, from)) { from = cur; cur = n; }
            var cars = new List<Car>();
            seen.Clear();
            from = null;
            for (var c = cur; c != null && seen.Add(c);) { cars.Add(c); var n = Across(c, from); from = c; c = n; }
            if (order != null) cars = cars.OrderBy(c => order.IndexOf(c)).ToList();
            var set = new CarSet(cars);
            foreach (var c in cars) c.set = set;
        }

        static Car Across(Car car, Car from) =>
            ReferenceEquals(car.CoupledTo(Car.LogicalEnd.A), from) ? car.CoupledTo(Car.LogicalEnd.B) : car.CoupledTo(Car.LogicalEnd.A);
    }

    public class Car : MonoBehaviour
    {
        public enum LogicalEnd { A, B }
        public enum EndGearStateKey { Anglecock1, Cock }

        public string id;
        public CarIdent Ident;
        public CarType CarType = new CarType();
        public CarSet set;
        public CarAirSystem air = new CarAirSystem();
        public KeyValueObject KeyValueObject = new KeyValueObject();
        public float carLength = 15f;
        public bool HasHotbox, EnableOiling = true, IsDerailed, IsInBardo;
        public float Oiled = 1f;
        public float Grade;

        string _displayName;
        public string DisplayName { get => _displayName ?? Ident.ToString(); set => _displayName = value; }

        Location _location;
        // The A end's place on the track, facing the way the A end points; the car reaches back from it.
        public Location Location { get => _location; set { _location = value; UpdateTransform(); } }

        Car _coupledA, _coupledB;
        public Car CoupledTo(LogicalEnd end) => end == LogicalEnd.A ? _coupledA : _coupledB;
        public IEnumerable<Car> EnumerateCoupled() => set != null ? set.Cars : new[] { this };

        internal Location RearLocation(Graph graph) => graph.LocationByMoving(Location, -carLength, false, true);
        public Vector3 GetCenterPosition(Graph graph) =>
            graph != null && Location.IsValid ? graph.GetPosition(graph.LocationByMoving(Location, -carLength / 2f, false, true)) : Vector3.zero;

        internal void SetCoupled(LogicalEnd end, Car other) { if (end == LogicalEnd.A) _coupledA = other; else _coupledB = other; }
        internal LogicalEnd EndFacing(Car other) => ReferenceEquals(_coupledA, other) ? LogicalEnd.A : LogicalEnd.B;

        internal void SetGladhands(LogicalEnd end, bool connected)
        {
            if (air == null) return;
            if (end == LogicalEnd.A) air.gladhandsConnectedA = connected; else air.gladhandsConnectedB = connected;
            air.UpdateFlows();
        }

        // Anglecock1: 1 opens that end's anglecock, 0 closes it. Cock: 1 pulls the cut lever and uncouples that end.
        public void ApplyEndGearChange(LogicalEnd end, EndGearStateKey key, float value)
        {
            if (key == EndGearStateKey.Anglecock1)
            {
                if (air == null) return;
                if (end == LogicalEnd.A) air.anglecockOpenA = value >= 0.5f; else air.anglecockOpenB = value >= 0.5f;
                air.UpdateFlows();
                return;
            }
            var other = CoupledTo(end);
            if (value < 0.5f || ReferenceEquals(other, null)) return;
            var order = set?.Cars.ToList();
            var otherEnd = other.EndFacing(this);
            SetCoupled(end, null);
            other.SetCoupled(otherEnd, null);
            SetGladhands(end, false);
            other.SetGladhands(otherEnd, false);
            CarSet.Form(this, end, order);
            CarSet.Form(other, otherEnd, order);
        }

        protected virtual void Awake()
        {
            var box = gameObject.GetComponent<BoxCollider>();
            if (box == null) gameObject.AddComponent<BoxCollider>();
            CarSet.Form(this, LogicalEnd.A);
        }

        void Update() => UpdateTransform();

        void OnDestroy()
        {
            if (!ReferenceEquals(_coupledA, null)) ApplyEndGearChange(LogicalEnd.A, EndGearStateKey.Cock, 1f);
            if (!ReferenceEquals(_coupledB, null)) ApplyEndGearChange(LogicalEnd.B, EndGearStateKey.Cock, 1f);
            TrainController.Shared?.Remove(this);
        }

        // Places the car's object at its centre in the world, with a box the size of the car.
        internal void UpdateTransform()
        {
            var graph = Graph.Shared;
            if (graph == null || !Location.IsValid || this == null) return;
            Vector3 front, rear;
            try { front = graph.GetPosition(Location); rear = graph.GetPosition(RearLocation(graph)); }
            catch (System.Exception) { return; }
            transform.position = WorldTransformer.GameToWorld((front + rear) / 2f);
            var box = GetComponent<BoxCollider>();
            if (box == null) return;
            var d = front - rear;
            box.center = Vector3.zero;
            box.size = new Vector3(Mathf.Abs(d.x) + 3f, 4f, Mathf.Abs(d.z) + 3f);
        }
    }

    public class BaseLocomotive : Car
    {
        AutoEngineerPlanner _planner;
        public AutoEngineerPlanner AutoEngineerPlanner => _planner ?? (_planner = new AutoEngineerPlanner(this));
    }

    public class SteamLocomotive : BaseLocomotive
    {
        public bool hasTender = true;

        public bool TryGetTender(out Car tender)
        {
            tender = new[] { CoupledTo(LogicalEnd.A), CoupledTo(LogicalEnd.B) }.FirstOrDefault(c => c != null && c.CarType?.IsTender == true);
            return tender != null;
        }
    }

    public static class CarPropertyChanges
    {
        public static void SetHandbrake(Car car, bool apply) { if (car?.air != null) car.air.handbrakeApplied = apply; }
        public static bool SupportsBleed(Car car) => car != null && car.air != null && !(car is BaseLocomotive);
        public static void SetBleed(Car car) { if (SupportsBleed(car)) car.air.brakeCylinderPressure = 0f; }
    }
}
