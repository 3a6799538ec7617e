// Stand-in for Farseer Physics 3.3-3.5 dynamics: World, Body, Fixture, Contact and the factories (a plain overlap simulation).
using System;
using System.Collections.Generic;
using System.Threading;
using FarseerPhysics.Collision;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Controllers;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics
{
    // Collision category bits; src only casts and combines them.
    [Flags]
    public enum Category
    {
    }

    /// <summary>
    /// Farseer's BodyType also has Kinematic between these two, so Dynamic is 2 there but 1 here,
    /// and any code that turns the enum into a number or back sees a different value.
    /// </summary>
    public enum BodyType
    {
        Static,
        Dynamic,
    }

    public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);
    public delegate void OnSeparationEventHandler(Fixture fixtureA, Fixture fixtureB);

    public class Fixture
    {
        private static int lastId;
        internal readonly int Id = Interlocked.Increment(ref lastId);
        /// <summary>
        /// Farseer's Fixture has public IsSensor and UserData. Here only Body's IsSensor setter and
        /// the factories can set them.
        /// </summary>
        internal bool IsSensor;
        internal object UserData;
        internal WorldShape Placed;

        internal Fixture(Body body, Shape shape, float density, object userData)
        {
            Body = body;
            Shape = shape;
            UserData = userData;
            CollisionCategories = (Category)1;
            CollidesWith = (Category)(-1);
            body.Fixtures.Add(this);
            // Mass grows by density times area for every body type, while Farseer gives static
            // bodies zero mass. In this stub a static body's mass is never read for the push
            // anyway, because shareA is 1 whenever the other body is static.
            body.Mass += density * shape.Area;
        }

        public Category CollidesWith { get; set; }
        public Category CollisionCategories { get; set; }
        public Shape Shape { get; internal set; }
        public Body Body { get; internal set; }

        public bool TestPoint(ref Vector2 point) { return Place().Contains(point); }

        internal WorldShape Place()
        {
            Body.GetTransform(out Transform xf);
            return Shape.Place(ref xf);
        }
    }

    public class Body : IDisposable
    {
        internal readonly World World;
        internal readonly List<Fixture> Fixtures = new List<Fixture>();
        private readonly HashSet<Body> ignored = new HashSet<Body>();
        /// <summary>
        /// The angle is fixed when the body is made. Unlike Farseer, there is no angular velocity
        /// and no Rotation setter, so a body here never turns.
        /// </summary>
        private readonly float rotation;

        internal Body(World world, Vector2 position, float rotation, object userData)
        {
            World = world;
            Position = position;
            this.rotation = rotation;
            UserData = userData;
            world.BodyList.Add(this);
        }

        public object UserData { get; set; }
        public BodyType BodyType { get; set; }
        public Vector2 LinearVelocity { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// The value is only stored, because bodies in this stub never rotate either way.
        /// </summary>
        public bool FixedRotation { get; set; }
        public Vector2 Position { get; set; }
        public float Mass { get; set; }

        // These set every fixture the body has now; fixtures attached later keep their own values.
        public Category CollisionCategories { set { foreach (var f in Fixtures) f.CollisionCategories = value; } }
        public Category CollidesWith { set { foreach (var f in Fixtures) f.CollidesWith = value; } }
        public bool IsSensor { set { foreach (var f in Fixtures) f.IsSensor = value; } }

        public event OnCollisionEventHandler OnCollision;
        public event OnSeparationEventHandler OnSeparation;

        public void IgnoreCollisionWith(Body other) { ignored.Add(other); }

        internal bool Ignores(Body other) { return ignored.Contains(other) || other.ignored.Contains(this); }

        public void GetTransform(out Transform transform)
        {
            transform = new Transform { Position = Position, Angle = rotation };
        }

        // Leaves the world; its contacts end (with OnSeparation) at the next step.
        public void Dispose() { World.BodyList.Remove(this); }

        // Every handler is asked; the contact stays enabled only if all return true.
        internal bool RaiseCollision(Fixture self, Fixture other, Contact contact)
        {
            bool enabled = true;
            if (OnCollision != null)
                foreach (OnCollisionEventHandler h in OnCollision.GetInvocationList()) enabled &= h(self, other, contact);
            return enabled;
        }

        internal void RaiseSeparation(Fixture self, Fixture other) { OnSeparation?.Invoke(self, other); }
    }

    // Dynamic bodies move by their velocity. Two fixtures of different bodies, at least one of them dynamic,
    // touch when their categories pass both masks and neither body ignores the other; on first touch both
    // bodies get OnCollision (own fixture first, the contact's FixtureB is the other one), when they stop
    // touching OnSeparation. Touching non-sensor fixtures are pushed apart (dynamic bodies only, by mass).
    public class World
    {
        private readonly Vector2 gravity;
        private readonly Dictionary<(int, int), Contact> contacts = new Dictionary<(int, int), Contact>();
        private int stamp;

        public World(Vector2 gravity) { this.gravity = gravity; }

        public List<Controller> ControllerList { get; private set; } = new List<Controller>();
        public List<Body> BodyList { get; private set; } = new List<Body>();
        public List<Joint> JointList { get; private set; } = new List<Joint>();
        public List<Contact> ContactList { get { return new List<Contact>(contacts.Values); } }

        // No timing is measured here.
        public float UpdateTime { get; private set; }
        public float ContinuousPhysicsTime { get; private set; }
        public float ControllersUpdateTime { get; private set; }
        public float AddRemoveTime { get; private set; }
        public float NewContactsTime { get; private set; }
        public float ContactsUpdateTime { get; private set; }
        public float SolveUpdateTime { get; private set; }

        public int ProxyCount
        {
            get
            {
                int n = 0;
                foreach (var b in BodyList) if (b.Enabled) foreach (var f in b.Fixtures) n += f.Shape.ChildCount;
                return n;
            }
        }

        public void Step(float dt)
        {
            int steps = 1;
            if (Settings.ContinuousPhysics)
                foreach (var b in BodyList)
                    if (b.Enabled && b.BodyType == BodyType.Dynamic)
                        foreach (var f in b.Fixtures)
                            if (f.Shape is CircleShape c && c.Radius > 0)
                                steps = Math.Max(steps, (int)Math.Min(16, Math.Ceiling(b.LinearVelocity.Length() * dt / c.Radius)));
            float h = dt / steps;
            for (int s = 0; s < steps; s++)
            {
                foreach (var b in BodyList)
                    if (b.Enabled && b.BodyType == BodyType.Dynamic)
                    {
                        b.LinearVelocity += gravity * h;
                        b.Position += b.LinearVelocity * h;
                    }
                UpdateContacts();
            }
        }

        private void UpdateContacts()
        {
            stamp++;
            var bodies = BodyList.FindAll(b => b.Enabled);
            foreach (var b in bodies) foreach (var f in b.Fixtures) f.Placed = f.Place();
            for (int i = 0; i < bodies.Count; i++)
            {
                Body a = bodies[i];
                for (int j = 0; j < bodies.Count; j++)
                {
                    Body b = bodies[j];
                    bool aDyn = a.BodyType == BodyType.Dynamic, bDyn = b.BodyType == BodyType.Dynamic;
                    if (i == j || !aDyn || (bDyn && j < i) || a.Ignores(b)) continue;
                    foreach (var fa in a.Fixtures)
                        foreach (var fb in b.Fixtures)
                        {
                            if ((fa.CollisionCategories & fb.CollidesWith) == 0 || (fb.CollisionCategories & fa.CollidesWith) == 0) continue;
                            if (!WorldShape.Overlap(fa.Placed, fb.Placed, out Vector2 push)) continue;
                            var key = fa.Id < fb.Id ? (fa.Id, fb.Id) : (fb.Id, fa.Id);
                            if (!contacts.TryGetValue(key, out Contact c))
                            {
                                contacts[key] = c = new Contact(fa, fb);
                                c.Enabled = a.RaiseCollision(fa, fb, c) & b.RaiseCollision(fb, fa, c.Mirror);
                            }
                            c.Stamp = stamp;
                            if (!c.Enabled || fa.IsSensor || fb.IsSensor) continue;
                            float shareA = bDyn && a.Mass + b.Mass > 0 ? b.Mass / (a.Mass + b.Mass) : bDyn ? 0.5f : 1f;
                            // The push moves positions only and leaves LinearVelocity as it is, so
                            // a body moving into another one is pushed back again on every
                            // sub-step. Farseer's solver also removes the approaching speed and
                            // applies friction and restitution.
                            Move(a, push * shareA);
                            if (bDyn) Move(b, -push * (1 - shareA));
                        }
                }
            }
            foreach (var pair in new List<KeyValuePair<(int, int), Contact>>(contacts))
            {
                if (pair.Value.Stamp == stamp) continue;
                contacts.Remove(pair.Key);
                Fixture fa = pair.Value.Mirror.FixtureB, fb = pair.Value.FixtureB;
                fa.Body.RaiseSeparation(fa, fb);
                fb.Body.RaiseSeparation(fb, fa);
            }
        }

        private static void Move(Body b, Vector2 by)
        {
            if (by == Vector2.Zero) return;
            b.Position += by;
            foreach (var f in b.Fixtures) f.Placed = f.Place();
        }

        // Fixtures of enabled bodies whose bounding box overlaps aabb; the callback returns false to stop.
        public void QueryAABB(Func<Fixture, bool> callback, ref AABB aabb)
        {
            for (int i = 0; i < BodyList.Count; i++)
            {
                Body b = BodyList[i];
                if (!b.Enabled) continue;
                b.GetTransform(out Transform xf);
                for (int j = 0; j < b.Fixtures.Count; j++)
                {
                    var box = new AABB();
                    // The box is the fixture's exact box at the current transform, while Farseer
                    // tests the broad-phase's enlarged boxes and so can also report fixtures lying
                    // slightly outside aabb.
                    b.Fixtures[j].Shape.ComputeAABB(ref box, ref xf, 0);
                    if (box.Overlaps(ref aabb) && !callback(b.Fixtures[j])) return;
                }
            }
        }

        public List<Fixture> QueryAABB(ref AABB aabb)
        {
            var result = new List<Fixture>();
            QueryAABB(f => { result.Add(f); return true; }, ref aabb);
            return result;
        }

        // Hits along point1-point2, nearest first. The callback gets (fixture, point, normal, fraction) and
        // returns -1 to ignore the hit, 0 to stop, a fraction to clip the ray there, 1 to go on unclipped.
        public void RayCast(Func<Fixture, Vector2, Vector2, float, float> callback, Vector2 point1, Vector2 point2)
        {
            var hits = new List<(float fraction, Fixture fixture, Vector2 normal)>();
            foreach (var b in BodyList)
                if (b.Enabled)
                    foreach (var f in b.Fixtures)
                        if (f.Place().RayCast(point1, point2, out float fraction, out Vector2 normal)) hits.Add((fraction, f, normal));
            // Farseer hands ray hits to the callback in no set order, so sorting them here changes
            // which hits a callback that clips or stops gets to see.
            hits.Sort((x, y) => x.fraction.CompareTo(y.fraction));
            float max = 1;
            foreach (var hit in hits)
            {
                if (hit.fraction > max) continue;
                float value = callback(hit.fixture, point1 + (point2 - point1) * hit.fraction, hit.normal, hit.fraction);
                if (value == 0) return;
                if (value > 0) max = value;
            }
        }
    }
}

namespace FarseerPhysics.Dynamics.Contacts
{
    /// <summary>
    /// In Farseer, one Contact object goes to both bodies and carries FixtureA, FixtureB, a public
    /// Enabled and a manifold. Here each body gets its own view of the contact, and only FixtureB,
    /// the other body's fixture, is public.
    /// </summary>
    public class Contact
    {
        internal bool Enabled;
        internal int Stamp;
        internal readonly Contact Mirror;

        // The contact as seen from the body of fixture a; Mirror is the same touch seen from b.
        internal Contact(Fixture a, Fixture b, Contact mirror = null)
        {
            FixtureB = b;
            Mirror = mirror ?? new Contact(b, a, this);
        }

        public Fixture FixtureB { get; internal set; }
    }
}

namespace FarseerPhysics.Factories
{
    public static class BodyFactory
    {
        public static Body CreateBody(World world, object userData = null)
        {
            return new Body(world, Vector2.Zero, 0, userData);
        }

        public static Body CreateBody(World world, Vector2 position, float rotation = 0, object userData = null)
        {
            return new Body(world, position, rotation, userData);
        }

        public static Body CreateCircle(World world, float radius, float density, object userData = null)
        {
            Body body = CreateBody(world, userData);
            FixtureFactory.AttachCircle(radius, density, body);
            return body;
        }

        public static Body CreatePolygon(World world, Vertices vertices, float density, object userData = null)
        {
            Body body = CreateBody(world, userData);
            FixtureFactory.AttachPolygon(vertices, density, body);
            return body;
        }
    }

    public static class FixtureFactory
    {
        public static Fixture AttachCircle(float radius, float density, Body body, object userData = null)
        {
            return AttachCircle(radius, density, body, Vector2.Zero, userData);
        }

        public static Fixture AttachCircle(float radius, float density, Body body, Vector2 offset, object userData = null)
        {
            return new Fixture(body, new CircleShape(radius, offset), density, userData);
        }

        public static Fixture AttachPolygon(Vertices vertices, float density, Body body, object userData = null)
        {
            return new Fixture(body, new PolygonShape(vertices), density, userData);
        }
    }
}
