/*
 * Checks scene graph behaviour on scenes from Host.NewScene, reading results after scene.Animate.
 * The tests show that the argument to Animate is a number of keys to advance, not an absolute key.
 * For example, Animate(250) then Animate(450) lands at key 700. The helper Moving gives an object
 * a 0→(10,0,0) track over 1000 keys with zero tangents, so expected positions are linear: key 250
 * gives 2.5. Areas covered: hierarchy inheritance, targeting, loop/once/queued ranges, axis and
 * path interpolators, tweening, groups and variants, and morphers.
 */
using System;
using EvleDex;
using Microsoft.DirectX;
using Xunit;

namespace EvleDex.Tests
{
    public class SceneGraphTests
    {
        /// <summary>
        /// Passes when the two vectors are closer than 0.001, which absorbs float rounding in
        /// matrix and spline results.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).Length() < 1e-3f, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void HierarchyInheritsAllOrPositionOnly()
        {
            NovaScene scene = Host.NewScene();
            NovaObject parent = scene.CreateObject("parent");
            NovaObject child = scene.CreateObject("child");
            NovaObject grandChild = scene.CreateObject("grand child");
            parent.Position = new Vector3(5, 0, 0);
            // The parent turns π/2 about Y, which sends the child's local (1,0,0) to (0,0,-1).
            // Adding the parent's (5,0,0) gives the expected (5,0,-1). The grandchild's (0,2,0) is
            // unchanged by a Y turn, so it sits at (5,2,-1).
            parent.Rotation.Y = (float)(Math.PI / 2);
            child.Position = new Vector3(1, 0, 0);
            grandChild.Position = new Vector3(0, 2, 0);
            child.ParentEntity = parent;
            grandChild.ParentEntity = child;

            Assert.Same(child, Assert.Single(parent.Children));
            // GetChild finds the grandchild by name and by ID from the top parent, so its search
            // reaches past direct children.
            Assert.Same(grandChild, parent.GetChild("grand child"));
            Assert.Same(grandChild, parent.GetChild(grandChild.ID));
            Assert.Null(parent.GetChild("none"));

            scene.Animate(0);
            Near(new Vector3(5, 0, -1), child.GlobalPosition);
            Near(new Vector3(5, 2, -1), grandChild.GlobalPosition);

            // With position-only inheritance the parent's turn is ignored: (5,0,0) + (1,0,0) =
            // (6,0,0).
            child.InheritType = NovaEntity.InheritTypes.OnlyPosition;
            scene.Animate(0);
            Near(new Vector3(6, 0, 0), child.GlobalPosition);

            // A global position set under a parent moves the local position by the difference.
            child.GlobalPosition = new Vector3(8, 0, 0);
            // The move from (6,0,0) to (8,0,0) is (2,0,0), so the local (1,0,0) becomes (3,0,0).
            Near(new Vector3(3, 0, 0), child.Position);
            scene.Animate(0);
            Near(new Vector3(8, 0, 0), child.GlobalPosition);

            // Re-parenting leaves the old parent's children.
            child.ParentEntity = null;
            Assert.Empty(parent.Children);
        }

        [Fact]
        public void AnEntityTurnsToFaceItsTarget()
        {
            NovaScene scene = Host.NewScene();
            NovaObject viewer = scene.CreateObject("viewer");
            NovaTarget target = new NovaTarget(new Vector3(10, 0, 0));
            viewer.Target = target;
            // The target at +X sets Rotation.Y to π/2 as soon as it is assigned, before any
            // Animate call.
            Assert.Equal(Math.PI / 2, viewer.Rotation.Y, 4);

            scene.Animate(0);
            // The local forward +Z, turned by the world matrix, must point at the target along +X.
            Near(new Vector3(1, 0, 0), Vector3.TransformNormal(new Vector3(0, 0, 1), viewer.WorldMatrix));

            // The target moves: the next frame turns toward it.
            target.Position = new Vector3(0, 0, -10);
            scene.Animate(0);
            Near(new Vector3(0, 0, -1), Vector3.TransformNormal(new Vector3(0, 0, 1), viewer.WorldMatrix));

            // SwapTarget toggles between no target and the one it put aside: the first call clears
            // it, and the second restores the same instance.
            viewer.SwapTarget();
            Assert.Null(viewer.Target);
            viewer.SwapTarget();
            Assert.Same(target, viewer.Target);
        }

        static NovaObject Moving(NovaScene scene, string name)
        {
            NovaObject obj = scene.CreateObject(name);
            // Zero tangents on both keys give a straight track: key k sits at (k/100, 0, 0).
            obj.PositionInterpolator.Datas = new[]
            {
                new NovaVector3Interpolator.KeyFrame(0, new Vector3(0, 0, 0), new Vector3(), new Vector3()),
                new NovaVector3Interpolator.KeyFrame(1000, new Vector3(10, 0, 0), new Vector3(), new Vector3()),
            };
            obj.PositionInterpolator.Ready = true;
            obj.Animated = true;
            // The range ends at 1000; the looping and once tests depend on this end.
            obj.AnimationEnd = 1000;
            return obj;
        }

        [Fact]
        public void KeyFrameAnimationRangesLoopsAndQueues()
        {
            NovaScene scene = Host.NewScene();
            NovaObject looping = Moving(scene, "looping");
            NovaObject once = Moving(scene, "once");
            once.LoopAnimation = false;
            NovaObject queued = Moving(scene, "queued");
            queued.QueuedAnimation = true;
            queued.AnimationStartQueued = 200;
            queued.AnimationEndQueued = 600;
            NovaObject child = scene.CreateObject("child");
            child.ParentEntity = looping;

            // Key 250 gives 2.5 on the linear track. The child of an animated parent is expected
            // to be animated too and to share the parent's end.
            scene.Animate(250);
            Near(new Vector3(2.5f, 0, 0), looping.Position);
            Assert.True(child.Animated);
            Assert.Equal(looping.AnimationEnd, child.AnimationEnd);

            // Each object is now at key 1250. Looping wraps past 1000 back to 250. Once stops at
            // 999 and turns Animated off. Queued switches to its queued range: it restarts at 200,
            // takes 600 as its end, and clears the queued flag.
            scene.Animate(1000);
            Assert.Equal(250, looping.AnimationActualKey);
            Near(new Vector3(2.5f, 0, 0), looping.Position);
            Assert.Equal(999, once.AnimationActualKey);
            Assert.False(once.Animated);
            Assert.Equal(200, queued.AnimationActualKey);
            Assert.Equal(600, queued.AnimationEnd);
            Assert.False(queued.QueuedAnimation);

            // Once stays at key 999, which gives 9.99. Queued moves from 200 to 300, which gives
            // 3.
            scene.Animate(100);
            Near(new Vector3(9.99f, 0, 0), once.Position);
            Near(new Vector3(3f, 0, 0), queued.Position);
        }

        [Fact]
        public void PositionFromAxisInterpolatorsAndAlongAPath()
        {
            NovaScene scene = Host.NewScene();
            NovaObject axis = scene.CreateObject("axis");
            // Only Y is keyed, from 0 to 4 over 100 keys. X keeps the 7 set through Position, so
            // key 50 gives (7,2,0).
            axis.PositionYInterpolator.Datas = new[] { new NovaFloatInterpolator.KeyFrame(0, 0, 0, 0), new NovaFloatInterpolator.KeyFrame(100, 4, 0, 0) };
            axis.PositionYInterpolator.Ready = true;
            axis.Position = new Vector3(7, 0, 0);
            axis.Animated = true;

            // Two straight segments, 10 then 30 long, with their control points on the lines.
            NovaSpline spline = new NovaSpline(3);
            spline.Knots = new[] { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(10, 0, 30) };
            spline.OutVecs = new[] { new Vector3(10 / 3f, 0, 0), new Vector3(10, 0, 10), new Vector3() };
            spline.InVecs = new[] { new Vector3(), new Vector3(20 / 3f, 0, 0), new Vector3(10, 0, 20) };
            NovaPath path = scene.CreatePath(spline);
            Assert.Same(path, scene.GetPath(path.ID));
            // The length is 10 + 30 = 40.
            Assert.Equal(40f, spline.Length, 3);

            NovaObject[] followers = { scene.CreateObject("by knots"), scene.CreateObject("constant speed") };
            foreach (NovaObject follower in followers)
            {
                follower.Path = path;
                follower.PositionPathInterpolator.Datas = new[] { new NovaFloatInterpolator.KeyFrame(0, 0, 0, 0), new NovaFloatInterpolator.KeyFrame(1000, 1, 0, 0) };
                follower.PositionPathInterpolator.Ready = true;
                follower.Animated = true;
            }
            // Only the second follower uses constant speed; the first follows the path by knot
            // parameter.
            followers[1].PathConstantSpeed = true;

            scene.Animate(50);
            Near(new Vector3(7, 2, 0), axis.Position);
            // This brings the total to key 500, which is path parameter 0.5. By knots, 0.5 is the
            // boundary between the two segments, at knot (10,0,0). At constant speed, 0.5 × 40 =
            // 20: the 10 of the first segment plus 10 into the second, which gives (10,0,10).
            scene.Animate(450);
            Near(new Vector3(10, 0, 0), followers[0].Position);
            Near(new Vector3(10, 0, 10), followers[1].Position);
        }

        [Fact]
        public void TweeningBlendsFromTheCapturedPosition()
        {
            NovaScene scene = Host.NewScene();
            NovaObject parent = Moving(scene, "parent");
            NovaObject child = scene.CreateObject("child");
            child.Position = new Vector3(0, 1, 0);
            child.ParentEntity = parent;
            // At key 0 the parent sits at the origin; this is the position the tween starts from.
            scene.Animate(0);

            // The parent restarts on a new range while tweening: the child restarts with it and
            // captures where it stood.
            parent.TweeningSpeed = 0.5f;
            ((NovaEntity)parent).CaptureTweeningDatas();
            // Key 480 on the parent's track is (4.8,0,0). With TweeningSpeed 0.5 the expected
            // global position is halfway from 0 to it, which is 2.4. The child is expected to take
            // the same start and stay at its global (0,1,0).
            parent.AnimationStart = 480;
            scene.Animate(scene.AnimationKeyStep);
            Near(new Vector3(4.8f * 0.5f, 0, 0), parent.GlobalPosition);
            Assert.Equal(480, child.AnimationStart);
            Near(new Vector3(0, 1, 0), child.GlobalPosition);
        }

        [Fact]
        public void RestartingTheKeyTweensIntoTheAnimation()
        {
            NovaScene scene = Host.NewScene();
            NovaObject obj = scene.CreateObject("tweened");
            obj.PositionInterpolator.Datas = new[]
            {
                new NovaVector3Interpolator.KeyFrame(0, new Vector3(0, 0, 0), new Vector3(), new Vector3()),
                new NovaVector3Interpolator.KeyFrame(640, new Vector3(0, -8, 0), new Vector3(), new Vector3()),
            };
            obj.PositionInterpolator.Ready = true;
            obj.Animated = true;
            obj.TweeningSpeed = 0.25f;
            NovaObject child = scene.CreateObject("child");
            child.Position = new Vector3(1, 0, 0);
            child.ParentEntity = obj;
            // Key 320 of 640 on a track ending at -8 gives (0,-4,0).
            scene.Animate(320);
            Near(new Vector3(0, -4, 0), obj.GlobalPosition);

            // Restarted, it blends a quarter of the way per key step from where it stood.
            obj.AnimationActualKey = obj.AnimationStart;
            // Position holds the freshly interpolated (0,-2,0). The global position blends a
            // quarter of the way toward it from the captured -4: -4 + 0.25 × (-2 − (−4)) = -3.5.
            // The child adds its local (1,0,0) to that blended value.
            scene.Animate(scene.AnimationKeyStep);
            Near(new Vector3(0, -2, 0), obj.Position);
            Near(new Vector3(0, -3.5f, 0), obj.GlobalPosition);
            Near(new Vector3(1, -3.5f, 0), child.GlobalPosition);
        }

        [Fact]
        public void PathAxisFollowFacesAlongThePath()
        {
            NovaScene scene = Host.NewScene();
            // 6 up, then 8 along +X, with the control points on the lines.
            NovaSpline spline = new NovaSpline(3);
            // The path is 6 long upward, then 8 along +X.
            spline.Knots = new[] { new Vector3(0, 0, 0), new Vector3(0, 6, 0), new Vector3(8, 6, 0) };
            spline.OutVecs = new[] { new Vector3(0, 2, 0), new Vector3(8 / 3f, 6, 0), new Vector3() };
            spline.InVecs = new[] { new Vector3(), new Vector3(0, 4, 0), new Vector3(16 / 3f, 6, 0) };
            NovaPath path = scene.CreatePath(spline);
            NovaObject[] objs = { scene.CreateObject("following"), scene.CreateObject("fixed") };
            foreach (NovaObject obj in objs)
            {
                obj.Path = path;
                obj.PositionPathInterpolator.Datas = new[] { new NovaFloatInterpolator.KeyFrame(0, 0, 0, 0), new NovaFloatInterpolator.KeyFrame(1000, 1, 0, 0) };
                obj.PositionPathInterpolator.Ready = true;
                obj.Animated = true;
            }
            // Only the first object turns along the path; the second keeps forward on +Z
            // throughout.
            objs[0].PathAxisFollow = true;
            Vector3 forward = new Vector3(0, 0, 1);

            // Parameter 0.25 lands halfway up the first segment, at (0,3,0), so the expected
            // position follows knot parameter and not arc length. Forward is expected along +Y.
            scene.Animate(250);
            Near(new Vector3(0, 3, 0), objs[0].Position);
            Near(new Vector3(0, 1, 0), Vector3.TransformNormal(forward, objs[0].WorldMatrix));
            Near(forward, Vector3.TransformNormal(forward, objs[1].WorldMatrix));
            // The total is now key 750, parameter 0.75, halfway along the second segment at
            // (4,6,0), with forward along +X.
            scene.Animate(500);
            Near(new Vector3(4, 6, 0), objs[0].Position);
            Near(new Vector3(1, 0, 0), Vector3.TransformNormal(forward, objs[0].WorldMatrix));
            Near(forward, Vector3.TransformNormal(forward, objs[1].WorldMatrix));
        }

        [Fact]
        public void GroupsAndVariantsSwitchTheirObjects()
        {
            NovaScene scene = Host.NewScene();
            NovaGroup outer = scene.CreateGroup("outer");
            NovaGroup inner = scene.CreateGroup("inner");
            NovaGroup other = scene.CreateGroup("other");
            NovaObject a = scene.CreateObject("a"), b = scene.CreateObject("b"), c = scene.CreateObject("c");
            outer.Objects.Add(a);
            outer.Groups.Add(inner);
            inner.Objects.Add(b);
            other.Objects.Add(c);
            Assert.Same(inner, scene.GetGroup("inner"));
            Assert.Same(inner, scene.GetGroup(inner.ID));

            // Disabling outer reaches b through the nested inner group. c, held only by other, is
            // untouched.
            outer.Enabled = false;
            Assert.False(a.Enabled);
            Assert.False(b.Enabled);
            Assert.True(c.Enabled);
            outer.Enabled = true;
            Assert.True(b.Enabled);

            NovaVariant first = scene.CreateVariant(), second = scene.CreateVariant();
            first.Groups.Add(outer);
            second.Groups.Add(other);
            // Enabling first leaves its groups' objects on and turns c off.
            first.Enabled = true;
            Assert.True(a.Enabled && b.Enabled);
            Assert.False(c.Enabled);
            // Enabling second turns first off; a and b go off and c comes back on.
            second.Enabled = true;
            Assert.False(first.Enabled);
            Assert.False(a.Enabled || b.Enabled);
            Assert.True(c.Enabled);
        }

        [Fact]
        public void MorpherRegistersOnceAndFollowsItsInterpolator()
        {
            NovaScene scene = Host.NewScene();
            NovaObject obj = Moving(scene, "morphed");
            // The constructor alone registers the morpher on the object; it appears exactly once.
            NovaMorpher morpher = new NovaMorpher(obj);
            Assert.Same(morpher, Assert.Single(obj.Morphers));
            morpher.AmountInterpolator.Datas = new[] { new NovaFloatInterpolator.KeyFrame(0, 0, 0, 0), new NovaFloatInterpolator.KeyFrame(1000, 1, 0, 0) };
            morpher.AmountInterpolator.Ready = true;

            // The amount keys run from 0 to 1 over 1000, so key 500 gives 0.5.
            scene.Animate(500);
            Assert.Equal(0.5f, morpher.Amount, 4);
        }
    }
}
