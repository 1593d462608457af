// Stand-in for the game's key-value state, its order messages and the state manager that applies
// them locally, and the AutoEngineer's stored orders and route planner.
using System.Collections.Generic;
using System.Linq;
using Game.Messages;
using KeyValue.Runtime;
using Model;
using Track;
using Track.Search;

namespace KeyValue.Runtime
{
    public class KeyValueObject
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public object this[string key]
        {
            get => _values.TryGetValue(key, out var v) ? v : null;
            set { if (value == null) _values.Remove(key); else _values[key] = value; }
        }
    }
}

namespace Game.Messages
{
    public enum AutoEngineerMode { Off, Road, Yard, Waypoint }

    public readonly struct OrderWaypoint
    {
        public Location Location { get; }
        public string CoupleToCarId { get; }
        public OrderWaypoint(Location location, string coupleToCarId = null) { Location = location; CoupleToCarId = coupleToCarId; }
    }

    public class AutoEngineerCommand
    {
        public string LocomotiveId { get; }
        public AutoEngineerMode Mode { get; }
        public bool Forward { get; }
        public int MaxSpeedMph { get; }
        public OrderWaypoint? Waypoint { get; }
        public AutoEngineerCommand(string locomotiveId, AutoEngineerMode mode, bool forward, int maxSpeedMph, OrderWaypoint? waypoint)
        { LocomotiveId = locomotiveId; Mode = mode; Forward = forward; MaxSpeedMph = maxSpeedMph; Waypoint = waypoint; }
    }

    public class SetGladhandsConnected
    {
        public string CarIdA { get; }
        public string CarIdB { get; }
        public bool Value { get; }
        public SetGladhandsConnected(string carIdA, string carIdB, bool value) { CarIdA = carIdA; CarIdB = carIdB; Value = value; }
    }
}

namespace Game.State
{
    public static class StateManager
    {
        public static void ApplyLocal(object message)
        {
            var trains = TrainController.Shared;
            switch (message)
            {
                case SetGladhandsConnected m:
                    var a = trains?.CarForId(m.CarIdA);
                    var b = trains?.CarForId(m.CarIdB);
                    if (a == null || b == null) return;
                    // Hoses join only across a coupled joint.
                    if (a.CoupledTo(Car.LogicalEnd.A) != b && a.CoupledTo(Car.LogicalEnd.B) != b) return;
                    a.SetGladhands(a.EndFacing(b), m.Value);
                    b.SetGladhands(b.EndFacing(a), m.Value);
                    break;
                case AutoEngineerCommand m:
                    if (!(trains?.CarForId(m.LocomotiveId) is BaseLocomotive loco)) return;
                    new Model.AI.AutoEngineerPersistence(loco.KeyValueObject).Orders = new Model.AI.Orders(m.Mode, m.Forward, m.MaxSpeedMph, m.Waypoint);
                    loco.AutoEngineerPlanner.UpdateRoute();
                    break;
            }
        }
    }
}

namespace Model.AI
{
    public readonly struct Orders
    {
        public AutoEngineerMode Mode { get; }
        public bool Forward { get; }
        public int MaxSpeedMph { get; }
        public OrderWaypoint? Waypoint { get; }
        public Orders(AutoEngineerMode mode, bool forward, int maxSpeedMph, OrderWaypoint? waypoint) { Mode = mode; Forward = forward; MaxSpeedMph = maxSpeedMph; Waypoint = waypoint; }
    }

    public readonly struct AutoEngineerPersistence
    {
        const string OrdersKey = "ae.orders";
        readonly KeyValueObject _kvo;
        public AutoEngineerPersistence(KeyValueObject kvo) { _kvo = kvo; }
        public Orders Orders
        {
            get => _kvo?[OrdersKey] is Orders o ? o : default;
            set { if (_kvo != null) _kvo[OrdersKey] = value; }
        }
    }

    public class AutoEngineerPlanner
    {
        readonly BaseLocomotive _locomotive;
        List<RouteSearch.Step> _route;
        int _startStepIndex;

        public AutoEngineerPlanner(BaseLocomotive locomotive) { _locomotive = locomotive; }

        // Routes from the locomotive (either facing) to the waypoint, or to the nearer end of the car to couple to.
        public void UpdateRoute()
        {
            _route = null;
            _startStepIndex = 0;
            var orders = new AutoEngineerPersistence(_locomotive.KeyValueObject).Orders;
            var graph = Graph.Shared;
            if (orders.Mode != AutoEngineerMode.Waypoint || !orders.Waypoint.HasValue || graph == null || !_locomotive.Location.IsValid) return;
            var waypoint = orders.Waypoint.Value;
            var targets = new List<Location>();
            var target = waypoint.CoupleToCarId != null ? TrainController.Shared?.CarForId(waypoint.CoupleToCarId) : null;
            if (target != null && target.Location.IsValid) targets.AddRange(new[] { target.Location, target.RearLocation(graph) });
            else if (waypoint.Location.IsValid) targets.Add(waypoint.Location);
            float best = float.MaxValue;
            foreach (var from in new[] { _locomotive.Location, _locomotive.Location.Flipped() })
                foreach (var to in targets)
                {
                    var route = RouteSearch.FindRoute(graph, from, to, HeuristicCosts.AutoEngineer, false, _locomotive.carLength, 0f, 20000);
                    var length = route?.Sum(s => s.Distance) ?? float.MaxValue;
                    if (route != null && length < best) { best = length; _route = route; }
                }
        }
    }
}
