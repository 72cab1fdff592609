/*
 * Tests that build small scenes from box meshes, step a physics world frame by frame, and check
 * positions, velocities, orientations and joint state against values worked out by hand. Box makes
 * the mesh, Body places it in a scene with a mass, and Material sets a pair of contact values.
 * World, Pendulum and CylinderOverSlab assemble common set-ups from these. A world is created with
 * CreatePhysics before any object is made, and object properties are set before AddPhysicsObject.
 * Frames then advances the simulation. DranoLiaCore holds the device and the Physics switch, which
 * every test shares.
 */
using System;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class PhysicsTests
    {
        /// <summary>
        /// Gravity of 10 m/s² straight down, so fall distances work out by hand: over 0.5 s, 0.5 ×
        /// 10 × 0.5² = 1.25 m.
        /// </summary>
        static readonly Vector3 Down = new Vector3(0, -10, 0);

        /// <summary>
        /// A box of half sizes x, y, z centred on the origin: 8 vertices, 12 faces wound clockwise seen from outside.
        /// </summary>
        internal static Mesh Box(float x, float y, float z)
        {
            // Position, normal and one texture coordinate make 8 floats per vertex, so 8 vertices
            // need 64 floats.
            Mesh mesh = new Mesh(12, 8, MeshFlags.Managed, VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1, DranoLiaCore.D3DDevice);
            float[] vertices = new float[64];
            for (int i = 0; i < 8; i++)
                Array.Copy(new float[] { (i & 1) == 0 ? -x : x, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -z : z, 0, 1, 0, 0, 0 }, 0, vertices, i * 8, 8);
            mesh.SetVertexBufferData(vertices, LockFlags.None);
            // 36 indices give 12 triangles, two per face. For example, 0,3,1 and 0,2,3 use only
            // vertices 0 to 3, which all have bit 4 clear, so together they form the z = -z face.
            mesh.SetIndexBufferData(new short[] { 0, 3, 1, 0, 2, 3, 4, 7, 6, 4, 5, 7, 0, 5, 4, 0, 1, 5, 2, 7, 3, 2, 6, 7, 0, 6, 2, 0, 4, 6, 1, 7, 5, 1, 3, 7 }, LockFlags.None);
            return mesh;
        }

        /// <summary>
        /// A scene with a physics world and a ground object (top face at y = 0, not yet added) with
        /// the given material values.
        /// </summary>
        static NovaScene World(Vector3 gravity, out NovaObject ground, float restitution = 0, float sliding = 0)
        {
            NovaScene scene = Host.NewScene();
            scene.CreatePhysics(gravity, 1);
            // Mass 0 with half sizes 20, 0.5, 20 makes a 40 m wide slab. The box test later checks
            // that its centre is still at -0.5 after the simulation.
            ground = Body(scene, "ground", new Vector3(0, -0.5f, 0), 0, 20, 0.5f);
            ground.PhysicGeometryType = NovaObject.PhysicGeometryTypes.Ground;
            ground.Material = Material(scene, restitution, sliding);
            return scene;
        }

        /// <summary>
        /// half sets both the x and z half sizes and halfY sets the y half size, so the defaults
        /// give a 1 m cube.
        /// </summary>
        static NovaObject Body(NovaScene scene, string name, Vector3 position, float mass, float half = 0.5f, float halfY = 0.5f)
        {
            NovaObject obj = scene.CreateObject(name, Box(half, halfY, half));
            obj.Position = position;
            obj.Mass = mass;
            return obj;
        }

        static NovaMaterial Material(NovaScene scene, float restitution, float sliding)
        {
            // Every call creates another material with the same name "m". The sphere test creates
            // three of them in one scene.
            NovaMaterial material = scene.CreateFVFMaterial("m");
            material.Restitution = restitution;
            material.SlidingFriction = sliding;
            return material;
        }

        /// <summary>
        /// Frames of one AnimationKeyStep each (0.05 s of simulation; the first frame of a world
        /// only fills the pool).
        /// </summary>
        static void Frames(NovaScene scene, int count)
        {
            // Each call advances the scene by one AnimationKeyStep, so n frames after the first
            // give n − 1 simulated ticks.
            for (int i = 0; i < count; i++)
                scene.Animate(scene.AnimationKeyStep);
        }

        [Fact]
        public void ABoxFallsUnderGravityAndComesToRestOnTheGround()
        {
            NovaScene scene = World(Down, out NovaObject ground);
            NovaObject box = Body(scene, "box", new Vector3(1, 3, 0), 1);
            scene.AddPhysicsObject(ground);
            scene.AddPhysicsObject(box);
            try
            {
                // With the global Physics switch off, five frames leave the box exactly at y = 3.
                // The finally block restores the switch because it is static and the other tests
                // rely on it being on.
                DranoLiaCore.Physics = false;
                Frames(scene, 5);
                Assert.Equal(3, box.GlobalPosition.Y);
            }
            finally
            {
                DranoLiaCore.Physics = true;
            }

            // 10 ticks after the first frame: 0.5 s of fall, 1.25 m (1.375 m stepped, less a little drag).
            Frames(scene, 11);
            // 3 − 1.375 = 1.625 sits at the bottom of the range, and drag moves the box back up
            // toward 1.75.
            Assert.InRange(box.GlobalPosition.Y, 1.6f, 1.75f);
            Frames(scene, 40);
            // At rest, the box centre is half its height, 0.5, above the ground's top face at y =
            // 0.
            Assert.InRange(box.GlobalPosition.Y, 0.45f, 0.55f);
            Assert.InRange(box.Velocity.Length(), 0, 0.05f);
            // The rendered world matrix carries the same height as the physics position in its
            // translation row (M42).
            Assert.Equal(box.GlobalPosition.Y, box.WorldMatrix.M42);
            // The fall is straight down, so x stays at 1 to one decimal place.
            Assert.Equal(1, box.GlobalPosition.X, 1);
            Assert.Equal(-0.5f, ground.GlobalPosition.Y);
        }

        [Fact]
        public void ASphereWithRestitutionBouncesAndOneWithoutStays()
        {
            NovaScene scene = World(Down, out NovaObject ground);
            NovaObject bouncing = Body(scene, "bouncing", new Vector3(-2, 3, 0), 1);
            NovaObject dull = Body(scene, "dull", new Vector3(2, 3, 0), 1);
            bouncing.PhysicGeometryType = dull.PhysicGeometryType = NovaObject.PhysicGeometryTypes.Sphere;
            bouncing.Material = Material(scene, 1, 0);
            dull.Material = Material(scene, 0, 0);
            foreach (NovaObject obj in new[] { ground, bouncing, dull })
                scene.AddPhysicsObject(obj);

            // Pair restitution: the mean of the two materials, 0.5 and 0.
            float radius = bouncing.BoundingInfo.SphereRadius, bouncingLow = 3, bouncingHigh = 0, dullHigh = 0;
            // bouncingLow records the lowest point reached. Once the sphere has come within 0.05
            // of its resting height (its radius above the ground), bouncingHigh records how high
            // it rises afterwards, which is its rebound height.
            for (int i = 0; i < 40; i++)
            {
                Frames(scene, 1);
                bouncingLow = Math.Min(bouncingLow, bouncing.GlobalPosition.Y);
                if (bouncingLow < radius + 0.05f)
                    bouncingHigh = Math.Max(bouncingHigh, bouncing.GlobalPosition.Y);
                // The dull sphere's height is recorded only while it is inside that contact band.
                // A bounce would have to stay under radius + 0.05 to be counted at all.
                if (dull.GlobalPosition.Y < radius + 0.05f)
                    dullHigh = Math.Max(dullHigh, dull.GlobalPosition.Y);
            }
            // With pair restitution 0.5, the rebound speed is half the impact speed. The rebound
            // height is therefore a quarter of the drop of 3 − radius.
            Assert.InRange(bouncingHigh - radius, 0.3f, 0.8f);
            Assert.InRange(dullHigh - radius, -0.05f, 0.05f);
        }

        [Fact]
        public void ALaunchSpeedActsOnce()
        {
            NovaScene scene = Host.NewScene();
            // Empty gravity leaves the launch as the only thing that moves the box.
            scene.CreatePhysics(Vector3.Empty, 1);
            NovaObject box = Body(scene, "box", Vector3.Empty, 2);
            // With damping at zero, the 1 m/s gained from the launch is neither lost nor reduced.
            box.Damping = 0;
            box.InitialSpeed = new Vector3(40, 0, 0);
            scene.AddPhysicsObject(box);

            // A force for one 0.05 s tick: 40 / 2 * 0.05 = 1 m/s, kept afterwards.
            Frames(scene, 2);
            // InitialSpeed is reset to Empty once it has been applied, so it does not act again in
            // later frames.
            Assert.Equal(Vector3.Empty, box.InitialSpeed);
            Assert.Equal(1, box.Velocity.X, 3);
            Frames(scene, 20);
            Assert.Equal(1, box.Velocity.X, 3);
            // The box moves for 21 simulated ticks × 0.05 s × 1 m/s = 1.05 m. This includes the
            // tick in which the force acts, so that tick already moves the box at its new speed.
            Assert.Equal(1.05f, box.GlobalPosition.X, 2);
        }

        [Fact]
        public void FrictionStopsASlidingBox()
        {
            NovaScene scene = World(Down, out NovaObject ground);
            NovaObject rough = Body(scene, "rough", new Vector3(0, 0.5f, -2), 1);
            NovaObject smooth = Body(scene, "smooth", new Vector3(0, 0.5f, 2), 1);
            rough.Material = Material(scene, 0, 1);
            smooth.Material = Material(scene, 0, 0);
            foreach (NovaObject obj in new[] { ground, rough, smooth })
            {
                obj.Damping = 0;
                // The same 60 pushes every object. On mass 1 it gives 60 × 0.05 = 3 m/s, and the
                // mass-0 ground is checked below to stay at x = 0.
                obj.InitialSpeed = new Vector3(60, 0, 0);
                scene.AddPhysicsObject(obj);
            }

            // 3 m/s; pair sliding friction 0.5 stops the rough box in 0.6 s after 0.9 m.
            Frames(scene, 40);
            Assert.InRange(rough.Velocity.Length(), 0, 0.05f);
            Assert.InRange(rough.GlobalPosition.X, 0.7f, 1.1f);
            Assert.Equal(3, smooth.Velocity.X, 1);
            // The smooth box keeps 3 m/s for 39 ticks: 39 × 0.05 × 3 = 5.85 m.
            Assert.InRange(smooth.GlobalPosition.X, 5.5f, 6);
            Assert.Equal(0, ground.GlobalPosition.X);
        }

        [Fact]
        public void AnAnimatedObjectFollowsItsScriptAndPushesABody()
        {
            NovaScene scene = World(Down, out NovaObject ground);
            NovaObject pusher = Body(scene, "pusher", new Vector3(-3, 0.5f, 0), 1);
            NovaObject pushed = Body(scene, "pushed", new Vector3(0, 0.5f, 0), 1);
            // The script lasts 40 key steps, so the pusher would reach x = 3 at frame 40. The test
            // stops at 36, just before that.
            int end = 40 * scene.AnimationKeyStep;
            pusher.PositionInterpolator.Datas = new[]
            {
                new NovaVector3Interpolator.KeyFrame(0, new Vector3(-3, 0.5f, 0), new Vector3(), new Vector3()),
                new NovaVector3Interpolator.KeyFrame(end, new Vector3(3, 0.5f, 0), new Vector3(), new Vector3()),
            };
            pusher.PositionInterpolator.Ready = true;
            pusher.Animated = true;
            pusher.AnimationEnd = end;
            scene.AddPhysicsObject(ground);
            scene.AddPhysicsObject(pusher, true);
            scene.AddPhysicsObject(pushed);

            Frames(scene, 36);
            // The physics body is within 0.2 of the position the interpolator gives for the
            // current key, so the scripted motion drives the physics body.
            Vector3 scripted = pusher.PositionInterpolator.GetValue(pusher.AnimationActualKey);
            Assert.InRange((pusher.GlobalPosition - scripted).Length(), 0, 0.2f);
            Assert.True(scripted.X > 2, $"scripted {scripted}");
            // The two cubes' half widths add up to 1 m. Being more than 0.8 m ahead of the
            // pusher's centre means the pushed box has been shoved along and not passed through.
            Assert.True(pushed.GlobalPosition.X > scripted.X + 0.8f, $"pushed to {pushed.GlobalPosition}");
        }

        /// <summary>
        /// A planted anchor at (0, 2, 0) and a body of mass 1 at offset from it, joined by a joint of
        /// the given type at the anchor with limits lower, upper (both objects not yet added).
        /// </summary>
        static NovaVortexJoint Pendulum(NovaScene scene, NovaVortexJoint.JointsType type, Vector3 offset, Vector3 axis, float lower, float upper, out NovaObject anchor, out NovaObject body)
        {
            // Pendulum creates the physics world itself, so callers pass a scene that does not
            // have one yet.
            scene.CreatePhysics(Down, 1);
            anchor = Body(scene, "anchor", new Vector3(0, 2, 0), 0, 0.1f, 0.1f);
            body = Body(scene, "body", anchor.Position + offset, 1, 0.2f, 0.2f);
            NovaVortexJoint joint = scene.CreateJoint("joint", anchor, body);
            joint.Type = type;
            // The joint sits at the anchor's centre, so the arm length equals the length of
            // offset: 1 m in every caller.
            joint.Position = anchor.Position;
            joint.Axis = axis;
            joint.EnableLimits = true;
            joint.LowerLimit = lower;
            joint.UpperLimit = upper;
            return joint;
        }

        [Fact]
        public void AHingeKeepsItsBodyBetweenLimitsThatCanChange()
        {
            NovaScene scene = Host.NewScene();
            NovaVortexJoint hinge = Pendulum(scene, NovaVortexJoint.JointsType.Hinge, new Vector3(1, 0, 0), new Vector3(0, 0, -1), -0.3f, 0.3f, out NovaObject anchor, out NovaObject arm);
            scene.AddPhysicsObject(anchor);
            scene.AddPhysicsObject(arm);
            // The angle is below the horizontal line through the anchor at y = 2. It is 0 when the
            // arm points along +x and grows as the arm swings down.
            Func<double> angle = () => Math.Atan2(2 - arm.GlobalPosition.Y, arm.GlobalPosition.X);

            // Gravity turns the arm about -Z toward its upper limit; it swings in the plane z = 0
            // (the axis is a direction of the anchor, which is off the origin).
            Frames(scene, 30);
            Assert.Equal(0.3, angle(), 1);
            Assert.Equal(0, arm.GlobalPosition.Z, 2);
            // Raising the limit while the simulation runs lets the arm fall further, to the new
            // limit of 0.9 rad.
            hinge.UpperLimit = 0.9f;
            Frames(scene, 30);
            Assert.Equal(0.9, angle(), 1);
            // The joint keeps the arm's centre 1 m from the joint point at every angle.
            Assert.Equal(1, (arm.GlobalPosition - hinge.Position).Length(), 2);
        }

        [Fact]
        public void ABallJointKeepsItsBodyWithinItsCone()
        {
            NovaScene scene = Host.NewScene();
            // The bob hangs 1 m straight below the anchor. The axis points down, and the cone
            // limit is 0.4 rad.
            Pendulum(scene, NovaVortexJoint.JointsType.Ball, new Vector3(0, -1, 0), new Vector3(0, -1, 0), 0, 0.4f, out NovaObject anchor, out NovaObject bob);
            scene.AddPhysicsObject(anchor);
            scene.AddPhysicsObject(bob);

            // Unbound, 2.8 m/s would swing the bob 0.4 m up: 0.93 rad off the axis.
            bob.ApplyImpulse(new Vector3(2, 0, 2), bob.GlobalPosition);
            double widest = 0;
            for (int i = 0; i < 40; i++)
            {
                Frames(scene, 1);
                Vector3 arm = bob.GlobalPosition - anchor.GlobalPosition;
                // The angle off the downward axis is acos of the arm's downward share of its
                // length. It is 0 when the bob hangs straight down.
                widest = Math.Max(widest, Math.Acos(-arm.Y / arm.Length()));
                Assert.Equal(1, arm.Length(), 1);
            }
            // The widest swing stays near the 0.4 cone and far from the unbound 0.93.
            Assert.InRange(widest, 0.35, 0.5);
        }

        [Fact]
        public void AnImpulseChangesTheVelocity()
        {
            NovaScene scene = Host.NewScene();
            scene.CreatePhysics(Vector3.Empty, 1);
            NovaObject box = Body(scene, "box", new Vector3(0, 1, 0), 2);
            box.Damping = 0;
            scene.AddPhysicsObject(box);

            // A change of velocity at the centre: no turn.
            box.ApplyImpulse(new Vector3(2, 0, 0), box.GlobalPosition);
            // The velocity changes by the impulse's full 2 m/s even though the mass is 2.
            Assert.Equal(2, box.Velocity.X, 3);
            Frames(scene, 21);
            // 21 frames give 20 ticks × 0.05 s × 2 m/s = 2 m.
            Assert.Equal(2, box.GlobalPosition.X, 2);
            Assert.Equal(Matrix.Identity, box.LocalMatrix);
        }

        [Fact]
        public void ADisabledObjectLeavesTheSimulationUntilEnabled()
        {
            NovaScene scene = Host.NewScene();
            NovaVortexJoint hinge = Pendulum(scene, NovaVortexJoint.JointsType.Hinge, new Vector3(1, 0, 0), new Vector3(0, 0, -1), -0.3f, 0.3f, out NovaObject anchor, out NovaObject arm);
            NovaObject box = Body(scene, "box", new Vector3(5, 5, 0), 1);
            foreach (NovaObject obj in new[] { anchor, arm, box })
                scene.AddPhysicsObject(obj);

            // The arm is disabled before the first frame, so it stays at its start, anchor (0, 2,
            // 0) + (1, 0, 0), for all 13 frames.
            arm.Enabled = false;
            Frames(scene, 3);
            // The box is disabled mid-fall after 3 frames, and its position is then frozen for the
            // next 10.
            box.Enabled = false;
            Vector3 stopped = box.GlobalPosition;
            Frames(scene, 10);
            Assert.Equal(stopped, box.GlobalPosition);
            Assert.Equal(new Vector3(1, 2, 0), arm.GlobalPosition);

            // Back where it was, at rest, and its joint with it.
            box.Enabled = true;
            arm.Enabled = true;
            // On re-enabling, the box starts from rest and not with the speed it had when it was
            // stopped.
            Assert.Equal(0, box.Velocity.Y);
            Frames(scene, 30);
            Assert.True(box.GlobalPosition.Y < stopped.Y - 1, $"at {box.GlobalPosition}");
            Assert.Equal(1, (arm.GlobalPosition - hinge.Position).Length(), 2);
            // The arm swings back to its 0.3 rad limit, so its joint is working again.
            Assert.Equal(0.3, Math.Atan2(2 - arm.GlobalPosition.Y, arm.GlobalPosition.X), 1);
        }

        [Fact]
        public void ABoxAndACylinderDroppedOnAGroundObjectComeToRestUpright()
        {
            NovaScene scene = World(Down, out NovaObject ground);
            // The box (1.5 m, turned 0.5 rad) lands flat across the corner where eight of the ground's triangles meet.
            NovaObject box = Body(scene, "box", new Vector3(0, 2.7f + 0.75f, 0), 1);
            box.Scaling = new Vector3(1.5f, 1.5f, 1.5f);
            box.Rotation = new Vector3(0, 0.5f, 0);
            // The cylinder has half width 0.2 and half height 0.5. Its bottom starts 1.9 m above
            // the ground, and its centre should come to rest at 0.5.
            NovaObject cylinder = Body(scene, "cylinder", new Vector3(-3, 1.9f + 0.5f, 0), 1, 0.2f);
            cylinder.PhysicGeometryType = NovaObject.PhysicGeometryTypes.Cylinder;
            foreach (NovaObject obj in new[] { ground, box, cylinder })
                scene.AddPhysicsObject(obj);

            Frames(scene, 80);
            Assert.InRange((box.GlobalPosition - new Vector3(0, 0.75f, 0)).Length(), 0, 0.01f);
            Assert.InRange((cylinder.GlobalPosition - new Vector3(-3, 0.5f, 0)).Length(), 0, 0.01f);
            // M22 = 1 means the local up axis is still vertical, so the object has not tipped
            // over.
            Assert.Equal(1, box.LocalMatrix.M22, 3);
            // For a turn θ about y, M11 = cos θ and M13 = −sin θ, so atan2(−M13, M11) recovers the
            // 0.5 rad turn.
            Assert.Equal(0.5, Math.Atan2(-box.LocalMatrix.M13, box.LocalMatrix.M11), 2);
            Assert.Equal(1, cylinder.LocalMatrix.M22, 3);
        }

        /// <summary>
        /// A physics world with a planted box slab of the given thickness (top face at y = 0.8) and a standing cylinder
        /// of radius r, height h and mass m whose bottom is drop above it (both added).
        /// </summary>
        static NovaObject CylinderOverSlab(NovaScene scene, float thickness, float r, float h, float m, float drop)
        {
            scene.CreatePhysics(Down, 1);
            // The slab is planted (mass 0) and 40 m wide. Its centre is half its thickness below
            // 0.8, so its top face is at 0.8.
            NovaObject slab = Body(scene, "slab", new Vector3(0, 0.8f - thickness / 2, 0), 0, 20, thickness / 2);
            NovaObject cylinder = Body(scene, "cylinder", new Vector3(0, 0.8f + drop + h / 2, 0), m, r, h / 2);
            cylinder.PhysicGeometryType = NovaObject.PhysicGeometryTypes.Cylinder;
            scene.AddPhysicsObject(slab);
            scene.AddPhysicsObject(cylinder);
            return cylinder;
        }

        [Fact]
        public void AStandingCylinderDroppedFlatOnAPlantedBoxRestsUprightOnIt()
        {
            // Dropped 1.5 m, it lands on its end face and rests on it, its centre half its height above the slab.
            NovaScene scene = Host.NewScene();
            // The slab is 0.4 m thick. The cylinder has radius 0.3, height 1.1 and mass 1.8, and
            // is dropped 1.5 m.
            NovaObject cylinder = CylinderOverSlab(scene, 0.4f, 0.3f, 1.1f, 1.8f, 1.5f);
            Frames(scene, 80);
            // The rest height is the slab top, 0.8, plus half the cylinder's height, 0.55.
            Assert.Equal(0.8f + 0.55f, cylinder.GlobalPosition.Y, 2);
            Assert.Equal(1, cylinder.LocalMatrix.M22, 3);
        }

        [Fact]
        public void ASmallFastCylinderDoesNotPassThroughAThinPlantedPlate()
        {
            // 15 m/s down: 0.75 m a step against a 0.1 m plate.
            NovaScene scene = Host.NewScene();
            NovaObject cylinder = CylinderOverSlab(scene, 0.1f, 0.1f, 0.2f, 1, 1);
            // −300 on mass 1 for one 0.05 s tick gives 15 m/s downward.
            cylinder.InitialSpeed = new Vector3(0, -300, 0);
            Frames(scene, 80);
            // The cylinder rests with its centre 0.1, half its 0.2 height, above the plate top. It
            // landed on the plate and did not pass through it.
            Assert.Equal(0.8f + 0.1f, cylinder.GlobalPosition.Y, 2);
            Assert.Equal(1, cylinder.LocalMatrix.M22, 2);
        }

        [Fact]
        public void AnObjectTakenOutOfTheWorldStaysWithoutItsJointAndNoLongerCarries()
        {
            NovaScene scene = Host.NewScene();
            NovaVortexJoint joint = Pendulum(scene, NovaVortexJoint.JointsType.Ball, new Vector3(0, -1, 0), new Vector3(0, -1, 0), 0, 0.4f, out NovaObject anchor, out NovaObject bob);
            // The small box's bottom, at 1.3 − 0.1, touches the bob's top, at 1 + 0.2.
            NovaObject box = Body(scene, "box", new Vector3(0, 1.3f, 0), 1, 0.1f, 0.1f);
            foreach (NovaObject obj in new[] { anchor, bob, box })
                scene.AddPhysicsObject(obj);
            // 3 s: the box has gone to sleep on the bob.
            Frames(scene, 60);
            Vector3 hanging = bob.GlobalPosition, resting = box.GlobalPosition;

            // The bob is taken out of the world. The checks below show its position frozen, its
            // joint handle cleared to 0, and the anchor's joint list emptied.
            scene.RemovePhysicsObject(bob);
            Frames(scene, 20);
            Assert.Equal(hanging, bob.GlobalPosition);
            Assert.Equal(0, joint.VortexJoint);
            Assert.Empty(anchor.Joints);
            // Nothing holds the box up any more, so it falls more than 1 m in 20 frames.
            Assert.True(box.GlobalPosition.Y < resting.Y - 1, $"box at {box.GlobalPosition}, rested at {resting}");
        }
    }
}
