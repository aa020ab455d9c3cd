/*
 * Tests SpringAnimation only through its ValuesChanged and Finished events. A Recorder keeps every
 * value array and the id and context of the last Finished, and it sets a wait handle so a test can
 * block until the run ends. The tests cover values moving steadily to their targets, a run whose
 * start already equals its end, a newer Start replacing a running one, Stop silencing a run,
 * sequence ids wrapping past zero, and the private step formula, which is reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using Rendario.Applications.Perseus.Views.Utilities;
using Xunit;

namespace Rendario.Applications.Perseus.Views.Tests.Utilities
{
    public class SpringAnimationTests
    {
        /// <summary>
        /// Subscribes in its constructor, so it must be built before Start or it can miss early
        /// events.
        /// </summary>
        private class Recorder
        {
            public readonly List<double[]> Values = new List<double[]>();
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public int FinishedCount;
            public int FinishedId;
            public object FinishedContext;

            public Recorder(SpringAnimation animation)
            {
                // Adds under a lock on Values because the handler can run off the test thread
                // while a test reads a count under the same lock.
                animation.ValuesChanged += (a, values, context, id) => { lock (this.Values) this.Values.Add(values); };
                animation.Finished += (a, context, id) =>
                {
                    this.FinishedId = id;
                    this.FinishedContext = context;
                    // The id and context are stored before Done is set, so a test that wakes on
                    // Done sees them; Interlocked keeps the count exact across threads.
                    Interlocked.Increment(ref this.FinishedCount);
                    this.Done.Set();
                };
            }
        }

        [Fact]
        public void ValuesMoveMonotonicallyToTheirTargetsInBothDirections()
        {
            var animation = new SpringAnimation();
            var recorder = new Recorder(animation);
            object context = new object();

            int id = animation.Start(new[] { 0.0, 50.0 }, new[] { 10.0, -5.0 }, context);

            Assert.True(recorder.Done.Wait(TimeSpan.FromSeconds(10)));
            // The pause after Done gives a second, unexpected Finished time to arrive before the
            // count is checked against 1.
            Thread.Sleep(50);
            Assert.Equal(1, recorder.FinishedCount);
            Assert.Equal(id, recorder.FinishedId);
            Assert.Same(context, recorder.FinishedContext);
            double[] last = recorder.Values[recorder.Values.Count - 1];
            Assert.Equal(new[] { 10.0, -5.0 }, last);
            for (int i = 1; i < recorder.Values.Count; i++)
            {
                Assert.True(recorder.Values[i][0] >= recorder.Values[i - 1][0]);
                Assert.True(recorder.Values[i][1] <= recorder.Values[i - 1][1]);
                // Each ValuesChanged hands over a new array, which is why the recorder can keep
                // the arrays without copying them.
                Assert.NotSame(recorder.Values[i], recorder.Values[i - 1]);
            }
        }

        [Fact]
        public void EqualStartAndEndFinishesWithoutValueChanges()
        {
            var animation = new SpringAnimation();
            var recorder = new Recorder(animation);

            animation.Start(new[] { 3.0 }, new[] { 3.0 }, null);

            Assert.True(recorder.Done.Wait(TimeSpan.FromSeconds(10)));
            // No value change is raised when start and end are equal, yet Finished still is,
            // because Done was set.
            Assert.Empty(recorder.Values);
        }

        [Fact]
        public void ANewStartSupersedesTheRunningSequence()
        {
            var animation = new SpringAnimation();
            var recorder = new Recorder(animation);

            // The 1e9 target keeps the first sequence from ending; only the second one's Finished
            // arrives, and no recorded value passes 1.0.
            int first = animation.Start(new[] { 0.0 }, new[] { 1e9 }, "first");
            int second = animation.Start(new[] { 0.0 }, new[] { 1.0 }, "second");

            Assert.NotEqual(first, second);
            Assert.True(recorder.Done.Wait(TimeSpan.FromSeconds(10)));
            Thread.Sleep(100);
            Assert.Equal(1, recorder.FinishedCount);
            Assert.Equal(second, recorder.FinishedId);
            Assert.Equal("second", recorder.FinishedContext);
            Assert.All(recorder.Values, v => Assert.True(v[0] <= 1.0));
        }

        [Fact]
        public void StopSilencesTheRun()
        {
            var animation = new SpringAnimation();
            var recorder = new Recorder(animation);

            animation.Start(new[] { 0.0 }, new[] { 1e9 }, null);
            animation.Stop();
            int count;
            // The count is taken under the recorder's lock right after Stop; the pause that
            // follows shows that no later value or Finished arrives.
            lock (recorder.Values) count = recorder.Values.Count;
            Thread.Sleep(100);

            Assert.Equal(count, recorder.Values.Count);
            Assert.Equal(0, recorder.FinishedCount);
        }

        [Fact]
        public void SequenceIdsSkipZeroWhenTheyWrap()
        {
            var animation = new SpringAnimation();
            FieldInfo field = typeof(SpringAnimation).GetField("sequenceId", BindingFlags.Instance | BindingFlags.NonPublic);

            // With the private counter at int.MaxValue, the next Start wraps to int.MinValue; from
            // -1 it would reach 0, which is skipped, giving 1.
            field.SetValue(animation, int.MaxValue);
            int wrapped = animation.Start(new[] { 0.0 }, new[] { 0.0 }, null);
            field.SetValue(animation, -1);
            int afterMinusOne = animation.Start(new[] { 0.0 }, new[] { 0.0 }, null);
            animation.Stop();

            Assert.Equal(int.MinValue, wrapped);
            Assert.Equal(1, afterMinusOne);
        }

        [Fact]
        public void StepSpeedIsProportionalToTheDistanceWithAFloor()
        {
            // CalculateAnimationStep is private and static, so it is invoked with a null target.
            MethodInfo step = typeof(SpringAnimation).GetMethod("CalculateAnimationStep", BindingFlags.Static | BindingFlags.NonPublic);

            double first = (double)step.Invoke(null, new object[] { 0.0, 0.0, 10.0, 0.001 });
            double nearEnd = (double)step.Invoke(null, new object[] { 9.99, 0.0, 10.0, 0.001 });

            // From 0 toward 10 the step moves a tenth of the distance, 1.0; at 9.99 a tenth would
            // be 0.001, but with these arguments the step is floored at 0.2, giving 10.19.
            Assert.Equal(1.0, first, 9);
            Assert.Equal(9.99 + 0.2, nearEnd, 9);
        }
    }
}
