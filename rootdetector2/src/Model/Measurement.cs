using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnitsNet;

namespace rootdetector2.Model
{
    /// <summary>
    /// Measurement of the current for various angles of a root.
    /// </summary>
    public class Measurement
    {
        /// <summary>
        /// Both checks run before any field is set, so a rejected input never yields a half-built
        /// measurement.
        /// </summary>
        internal Measurement(int num, IReadOnlyList<int> rawTimesUs)
        {
            if (!IsValidNumSteps(num))
                throw new ArgumentOutOfRangeException(nameof(num));
            if (!IsValidRawTimesUs(rawTimesUs))
                throw new ArgumentException("Must specify at least one time measurement!");
            NumSteps = num;
            // The readings are copied, so later changes to the caller's list do not alter this
            // measurement.
            RawTimesUs = new List<int>(rawTimesUs);
        }
        /// <summary>
        /// Number of steps the motor was moved.
        /// </summary>
        public int NumSteps { get; }
        /// <summary>
        /// Zero is allowed: the first measurement of a ring lies at the base angle.
        /// </summary>
        internal static bool IsValidNumSteps(int numSteps) => numSteps >= 0;
        /// <summary>
        /// List of raw time (microsecond) readings at each chain impedance.
        /// </summary>
        public IReadOnlyList<int> RawTimesUs { get; }
        /// <summary>
        /// List of time readings at each chain impedance.
        /// </summary>
        public Duration[] Times => RawTimesUs.Select(us => Duration.FromMicroseconds(us)).ToArray();
        internal static bool IsValidRawTimesUs(IReadOnlyList<int> timesUs)
        {
            if (timesUs == null)
                return false;
            // An empty list is rejected as well as null: the averages in Project need at least one
            // reading.
            return timesUs.Count > 0;
        }

        /// <summary>
        /// Override for the angle of this measurement. This would normally be calculated from the NumSteps property.
        /// </summary>
        public Angle? AngleOverride { get; set; }

        /// <summary>
        /// Create a string representation of this data structure.
        /// </summary>
        /// <returns></returns>
        public override string ToString() => FormattableString.Invariant($"NumSteps: {NumSteps}; Times: {string.Join(", ", RawTimesUs.Select(t => FormattableString.Invariant($"{t}")))}");

        internal JObject ToJSON()
        {
            var obj = new JObject(
                JsonHelper.JProperty("num_steps", NumSteps),
                new JProperty("times_us", JsonHelper.JArray(RawTimesUs.ToArray())));
            // Written only when set, so Parse reads the angle back as null otherwise.
            if (AngleOverride != null)
            {
                obj.Add(JsonHelper.JProperty("angle_override_deg", AngleOverride.Value.Degrees));
            }
            return obj;
        }

        internal static Measurement Parse(JObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
            // A missing "num_steps" reads as 0 steps.
            var numSteps = obj.FindInt32("num_steps").GetValueOrDefault();
            var angleOverride = obj.FindDouble("angle_override_deg");
            // "times_us" is required, and an empty array fails the constructor's check.
            var timesArr = (JArray)obj["times_us"];
            var times = timesArr.Select(item => (int)item).ToList();
            var result = new Measurement(numSteps, times );
            if ( angleOverride != null )
            {
                result.AngleOverride = Angle.FromDegrees(angleOverride.Value);
            }
            return result;
        }
    }
}
