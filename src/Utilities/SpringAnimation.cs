/*
 * Animates one or more doubles from start to end values on a System.Timers.Timer that ticks every
 * millisecond. Start swaps in fresh values and a new timer under the instance lock, then returns a
 * sequence id. Each tick advances every value one spring step and raises ValuesChanged with a copy
 * when anything moved. Once all values sit at their ends, the tick stops the timer and raises
 * Finished. Both events fire on the timer's thread-pool thread, outside the lock, carrying the
 * context and sequence id current at that tick.
 */
using System;
using System.Timers;

namespace Rendario.Applications.Perseus.Views.Utilities
{
    internal class SpringAnimation
    {
        #region Fields

        /// <summary>
        /// With a 0.001 s step, SpringPower 100 moves a value 10% of its remaining distance per
        /// tick. MinSpeedRatio 0.2 floors that movement at 2% of the full start-to-end span per
        /// tick.
        /// </summary>
        private const double SpringPower = 100;
        private const double MinSpeedRatio = 0.2;
        private const int Period = 1; // the timer period in milliseconds

        /// <summary>
        /// These fields are read and written only inside lock(this). That lock is shared by Start,
        /// Stop and the timer ticks.
        /// </summary>
        private double[] startValues;
        private double[] endValues;
        private double[] currentValues;
        private object context;

        private Timer timer;

        /// <summary>
        /// Starts at 0. Since NewSequenceId never returns 0, every id handed to callers or events
        /// is nonzero.
        /// </summary>
        private int sequenceId;
        #endregion

        #region Delegates

        public delegate void ValueChangedDelegate(SpringAnimation animation, double[] newValues, object context, int sequenceId);
        public delegate void FinishedDelegate(SpringAnimation animation, object context, int sequenceId);

        #endregion

        #region Events

        public event ValueChangedDelegate ValuesChanged;
        public event FinishedDelegate Finished;

        #endregion

        #region Methods

        /// <summary>
        /// Example: 5 becomes 6; int.MaxValue wraps to int.MinValue; -1 becomes 0, which is then
        /// skipped to 1.
        /// </summary>
        private int NewSequenceId()
        {
            int id;

            // increase sequence ID
            if (this.sequenceId < int.MaxValue)
            {
                this.sequenceId++;
                // skip Zerro ID on wrap around
                if (this.sequenceId == 0)
                    this.sequenceId++;
            }
            else
            {
                this.sequenceId = int.MinValue;
            }
            id = this.sequenceId;

            return id;
        }

        private void SetValues(double startValue, double endValue, object context)
        {
            this.startValues = new double[1] { startValue };
            this.endValues = new double[1] { endValue };
            this.currentValues = new double[1] { startValue };
            this.context = context;
        }

        /// <summary>
        /// The start and end arrays are kept by reference, so later edits to the caller's arrays
        /// reach the running animation. currentValues gets its own copy and is replaced, not
        /// edited, on each changed tick.
        /// </summary>
        private void SetValues(double[] startValues, double[] endValues, object context)
        {
            this.startValues = startValues;
            this.endValues = endValues;
            this.currentValues = (double[])startValues.Clone();
            this.context = context;
        }

        /// <summary>
        /// The new id is assigned after the timer starts. Ticks take the same lock, so no tick of
        /// this run can read the previous id. Array lengths are not checked: Animate indexes
        /// startValues and endValues by the length of currentValues.
        /// </summary>
        public int Start(double[] startValues, double[] endValues, object context)
        {
            int result;

            lock (this)
            {
                // stop current job if any
                Stop(false);

                // setup values
                SetValues(startValues, endValues, context);

                // create and satrt timer
                this.timer = new Timer(Period);
                this.timer.Elapsed += new ElapsedEventHandler(TimerElapsed);
                this.timer.Start();

                result = NewSequenceId();
            }

            return result;
        }

        public void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// applyLock false is for callers already inside lock(this). Dropping the timer reference
        /// makes any tick still queued from the old timer fail the sender check in TimerElapsed.
        /// </summary>
        private void Stop(bool applyLock)
        {
            if (applyLock)
            {
                lock (this)
                {
                    Stop(false);
                }
            }
            else
            {
                // stop timer
                if (this.timer != null)
                {
                    if (this.timer.Enabled)
                        this.timer.Stop();
                    this.timer = null;
                }
                 
                // forget context
                this.context = null;
            }
         }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            double[] newValues = null;
            bool animationFinished = false;

            // local variables for thread safety
            ValueChangedDelegate valueChanged;
            FinishedDelegate finished;
            object context;
            int sequenceId;

            lock (this)
            {
                // get event's local references
                valueChanged = this.ValuesChanged;
                finished = this.Finished;

                // copy share data tp local variables
                context = this.context;
                sequenceId = this.sequenceId;

                // Ticks from a stopped or replaced timer are ignored, because their sender no
                // longer matches this.timer.
                if ( ( this.timer != null) && ( sender == this.timer ) && ( this.timer.Enabled ) )
                {
                    bool changed;

                    // process another animation step
                    Animate((double)this.timer.Interval / 1000.0, ref currentValues,
                        this.startValues, this.endValues,
                        out changed, out animationFinished);

                    // stop animation if complete
                    if (animationFinished)
                        Stop(false);

                    if (changed)
                        newValues = (double[])currentValues.Clone();
                }
            }

            // execute candidate event handlers
            if (newValues != null)
            {
                if (valueChanged != null)
                    valueChanged(this, newValues, context, sequenceId);
            }
            if (animationFinished)
            {
                if (finished != null)
                    finished(this, context, sequenceId);
            }
        }

        /// <summary>
        /// Values are clamped to their end, so no step overshoots. finished is true only when every
        /// current value equals its end, which is immediate for empty arrays.
        /// </summary>
        private static void Animate(double elapsedTime, ref double[] currentValues,
            double[] startValues, double[] endValues, out bool changed, out bool finished)
        {
            changed = false;
            double[] newValues = new double[currentValues.Length];

            //  animate all
            for (int i = 0; i < currentValues.Length; i++ )
            {
                // calculat new animation values
                newValues[i] = CalculateAnimationStep(currentValues[i], startValues[i], endValues[i], elapsedTime);

                // make sure the final value is desired end value
                if (startValues[i] < endValues[i] )
                {
                    if (newValues[i] > endValues[i])
                        newValues[i] = endValues[i];
                }
                else if (startValues[i] > endValues[i])
                {
                    if (newValues[i] < endValues[i])
                        newValues[i] = endValues[i];
                }
                else
                {
                    // make sure the value is even the same as init value
                    // will be noop in release builds
                    System.Diagnostics.Debug.Assert(startValues[i] == endValues[i]);
                }

                // check if this value changed
                if (newValues[i] != currentValues[i])
                    changed = true;
            }

            if (changed)
                currentValues = newValues;

            // Check if finished
            finished = true;
            for (int i = 0; i < currentValues.Length; i++)
            {
                if (currentValues[i] != endValues[i])
                {
                    finished = false;
                    break;
                }
            }            
       }

        /// <summary>
        /// Example with start 0 and end 10: at current 0, velocity is 1000 and a 0.001 s step gives
        /// 1.0. At current 9, velocity 100 is below the floor of 200, so the value becomes 9.2. A
        /// step past 10 is clamped by Animate. When start equals end, both velocities are 0 and
        /// nothing moves.
        /// </summary>
        private static double CalculateAnimationStep(double currentValue, double startValue,
            double endValue, double elapsedTime)
        {
            double valueDiff = endValue - currentValue;

            // calculate animation velocity
            double velocity = valueDiff * SpringPower;

            // limit velocity at some minimal value
            double minVelocity = (endValue - startValue) * MinSpeedRatio * SpringPower;
            if (Math.Abs(velocity) < Math.Abs(minVelocity))
                velocity = minVelocity;
            
            // calculate new animation value
            return currentValue + velocity * elapsedTime;
         }

        #endregion
    }
}
