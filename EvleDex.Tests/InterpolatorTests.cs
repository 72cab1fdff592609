/*
 * Checks that NovaVector3Interpolator and NovaFloatInterpolator give the expected values between
 * keys for the linear, Bezier and TCB types, and outside the keys under each loop mode. It also
 * checks that an interpolator saved with SaveMXB and read back with Init gives the same values.
 * Most tests build two keys through Keys: 0 at key 0 and 10 along X at key 100, so every expected
 * number can be worked by hand. SavedAndLoaded does the round trip through a memory stream.
 */
using System.IO;
using EvleDex;
using Microsoft.DirectX;
using Xunit;

namespace EvleDex.Tests
{
    public class InterpolatorTests
    {
        /// <summary>
        /// Only the first key's out tangent is set; both in tangents and the second key's out
        /// tangent are zero, so only the curved types feel the tangent.
        /// </summary>
        static NovaVector3Interpolator Keys(NovaInterpolator.InterpolatorTypes type, Vector3 outVec)
        {
            NovaVector3Interpolator itp = new NovaVector3Interpolator();
            itp.Type = type;
            itp.Datas = new[]
            {
                new NovaVector3Interpolator.KeyFrame(0, new Vector3(0, 0, 0), new Vector3(), outVec),
                new NovaVector3Interpolator.KeyFrame(100, new Vector3(10, 0, 0), new Vector3(), new Vector3()),
            };
            return itp;
        }

        static NovaVector3Interpolator SavedAndLoaded(NovaVector3Interpolator itp, int keyMax)
        {
            MemoryStream stream = new MemoryStream();
            itp.SaveMXB(new BinaryWriter(stream));
            // Rewound so the reader starts at the key count written first; Init takes that count
            // as its first argument and reads the keys from the same reader.
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            NovaVector3Interpolator loaded = new NovaVector3Interpolator();
            loaded.Init(reader.ReadInt32(), keyMax, reader);
            // Fails if Init reads fewer or more bytes than SaveMXB wrote, so the two formats must
            // stay in step.
            Assert.Equal(stream.Length, stream.Position);
            return loaded;
        }

        [Fact]
        public void LinearBezierAndTcbKeys()
        {
            // Linear at key 50 is halfway from 0 to 10, which gives 5 whatever the tangent.
            Assert.Equal(5f, Keys(NovaInterpolator.InterpolatorTypes.Linear, new Vector3(8, 0, 0)).GetValue(50).X, 4);
            // Hermite at the middle adds an eighth of the first key's out tangent.
            Assert.Equal(6f, Keys(NovaInterpolator.InterpolatorTypes.Beziers, new Vector3(8, 0, 0)).GetValue(50).X, 4);
            Assert.Equal(6f, Keys(NovaInterpolator.InterpolatorTypes.TCB, new Vector3(8, 0, 0)).GetValue(50).X, 4);
        }

        [Fact]
        public void LoopModesBeforeAndAfterTheKeys()
        {
            NovaVector3Interpolator itp = Keys(NovaInterpolator.InterpolatorTypes.Linear, new Vector3());
            // Relative after the keys: key 150 is 50 into a second span, which gives 5, plus the
            // 10 the first span gained, so 15.
            itp.LoopAfter = NovaInterpolator.InterpolationLoop.Relative;
            Assert.Equal(15f, itp.GetValue(150).X, 4);

            itp = Keys(NovaInterpolator.InterpolatorTypes.Linear, new Vector3());
            // Cycle wraps key 150 back by the span of 100 to 50, which gives 5.
            itp.LoopAfter = NovaInterpolator.InterpolationLoop.Cycle;
            Assert.Equal(5f, itp.GetValue(150).X, 4);

            itp = Keys(NovaInterpolator.InterpolatorTypes.Linear, new Vector3());
            itp.LoopAfter = NovaInterpolator.InterpolationLoop.Constant;
            // Keys set in code have no KeyMax to wrap at, so the last value holds.
            Assert.Equal(10f, itp.GetValue(150).X, 4);
            // Read back with a KeyMax of 200, Constant still holds the last key's 10 at key 150.
            itp = SavedAndLoaded(itp, 200);
            Assert.Equal(10f, itp.GetValue(150).X, 4);

            itp = Keys(NovaInterpolator.InterpolatorTypes.Linear, new Vector3());
            // Cycle before the keys wraps -30 forward by the span to 70, which gives 7.
            itp.LoopBefore = NovaInterpolator.InterpolationLoop.Cycle;
            Assert.Equal(7f, itp.GetValue(-30).X, 4);

            itp = Keys(NovaInterpolator.InterpolatorTypes.Linear, new Vector3());
            // Constant before the keys holds the first key's 0.
            itp.LoopBefore = NovaInterpolator.InterpolationLoop.Constant;
            Assert.Equal(0f, itp.GetValue(-30).X, 4);
        }

        [Fact]
        public void ASingleKeyHoldsItsValueInEveryLoopMode()
        {
            // One key makes a span of zero length, and both interpolator kinds must still return
            // that key's 3 on either side of it.
            NovaVector3Interpolator itp = new NovaVector3Interpolator();
            itp.Datas = new[] { new NovaVector3Interpolator.KeyFrame(100, new Vector3(3, 0, 0), new Vector3(), new Vector3()) };
            NovaFloatInterpolator single = new NovaFloatInterpolator();
            single.Datas = new[] { new NovaFloatInterpolator.KeyFrame(100, 3, 0, 0) };
            foreach (NovaInterpolator.InterpolationLoop loop in new[] { NovaInterpolator.InterpolationLoop.Relative, NovaInterpolator.InterpolationLoop.Cycle })
            {
                // All four loop settings change together, so each mode is checked before and after
                // the key.
                itp.LoopBefore = itp.LoopAfter = single.LoopBefore = single.LoopAfter = loop;
                Assert.Equal(3f, itp.GetValue(150).X);
                Assert.Equal(3f, itp.GetValue(50).X);
                Assert.Equal(3f, single.GetValue(150));
                Assert.Equal(3f, single.GetValue(50));
            }
        }

        [Fact]
        public void SavedInterpolatorReadsBackTheSameValues()
        {
            // The Y tangent makes the curve differ on a second axis, and Cycle after the keys
            // makes the checks past key 100 compare wrapped values too.
            NovaVector3Interpolator itp = Keys(NovaInterpolator.InterpolatorTypes.Beziers, new Vector3(8, 2, 0));
            itp.LoopAfter = NovaInterpolator.InterpolationLoop.Cycle;
            NovaVector3Interpolator loaded = SavedAndLoaded(itp, 100);
            Assert.True(loaded.Ready);
            Assert.Equal(itp.LoopAfter, loaded.LoopAfter);
            // Keys 0 to 250 in steps of 25 cover the span and two and a half spans beyond it.
            for (int key = 0; key <= 250; key += 25)
                Assert.Equal(itp.GetValue(key), loaded.GetValue(key));

            // An empty interpolator saves only its zero count.
            loaded = SavedAndLoaded(new NovaVector3Interpolator(), 100);
            // Ready stays false when no key was read.
            Assert.False(loaded.Ready);
        }
    }
}
