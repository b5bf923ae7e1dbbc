// Stand-in for the CitizenFX game host: entity wrappers over the engine's one world.
using System;
using System.Linq;
using static CitizenFX.Core.Native.API;

namespace CitizenFX.Core
{
    public struct Model
    {
        public int Hash { get; }
        public Model(int hash) { Hash = hash; }
        public override string ToString() => Hash.ToString();
    }

    /// <summary>An entity's state bag, shared by both sides.</summary>
    public class StateBag
    {
        readonly int handle;
        public StateBag(int handle) { this.handle = handle; }
        public dynamic Get(string key) => Engine.Current.Get(handle) is EntityData e && e.State.TryGetValue(key, out var v) ? v : null;
        public void Set(string key, object value, bool replicated)
        {
            // The replicated flag is ignored, and the value goes straight into the one world both
            // sides read. In CitizenFX, a value set without replication stays on the side that set
            // it.
            if (Engine.Current.Get(handle) is EntityData e) e.State[key] = value;
        }
    }

    public class Entity
    {
        public int Handle { get; }
        public Entity(int handle) { Handle = handle; }
        internal EntityData Data => Engine.Current.Get(Handle);
        public Vector3 Position { get => GetEntityCoords(Handle, false); set => SetEntityCoords(Handle, value.X, value.Y, value.Z, false, false, false, false); }
        public float Heading { get => GetEntityHeading(Handle); set => SetEntityHeading(Handle, value); }
        /// <summary>
        /// Roll is always 0 here, and only pitch and heading are kept, while the game reports an
        /// entity's full rotation.
        /// </summary>
        public Vector3 Rotation => Data == null ? Vector3.Zero : new Vector3(Data.Pitch, 0, Data.Heading);
        public Vector3 Velocity => Data?.Velocity ?? Vector3.Zero;
        public Vector3 ForwardVector => GetEntityForwardVector(Handle);
        public Model Model => new Model(GetEntityModel(Handle));
        public StateBag State => new StateBag(Handle);
        public bool IsVisible => Data?.Visible ?? false;
        public bool IsDead => IsEntityDead(Handle);
        public bool Exists() => DoesEntityExist(Handle);
        public void Delete() => Engine.Current.Entities.Remove(Handle);
        public override bool Equals(object o) => o is Entity e && e.Handle == Handle;
        public override int GetHashCode() => Handle;
        public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !(a == b);
    }

    public class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle) { }
        public float Speed => GetEntitySpeed(Handle);
    }

    public class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }
        public Tasks Task => new Tasks(this);
        public bool IsInVehicle() => IsPedInAnyVehicle(Handle, false);
        public Vehicle CurrentVehicle => Data != null && Data.Vehicle != 0 && DoesEntityExist(Data.Vehicle) ? new Vehicle(Data.Vehicle) : null;
        public Vehicle LastVehicle => Data != null && Data.LastVehicle != 0 && DoesEntityExist(Data.LastVehicle) ? new Vehicle(Data.LastVehicle) : null;
    }

    public class Tasks
    {
        readonly Ped ped;
        public Tasks(Ped ped) { this.ped = ped; }
        public void TurnTo(Entity target, int duration = -1)
        {
            var d = target.Position - ped.Position;
            AchieveHeading(GetHeadingFromVector_2d(d.X, d.Y), duration);
        }
        public void AchieveHeading(float heading, int timeout = 0)
        {
            SetEntityHeading(ped.Handle, heading);
            if (ped.Data != null) ped.Data.Task = "achieve_heading";
        }
    }

    public static class World
    {
        public static Vehicle[] GetAllVehicles() =>
            Engine.Current.Entities.Values.Where(e => e.Kind == 2).Select(e => new Vehicle(e.Handle)).ToArray();
    }
}
