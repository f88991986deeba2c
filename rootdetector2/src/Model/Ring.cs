using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnitsNet;

namespace rootdetector2.Model
{
    /// <summary>
    /// A circle around the tree on which the measurements are taken: they start at the base angle and
    /// each motor step moves the detector by Step along the circle.
    /// </summary>
    public class Ring
    {
        public Ring(Length radius, Angle baseAngle, Length step)
        {
            Radius = radius;
            BaseAngle = baseAngle;
            Step = step;
        }

        public Length Radius { get; set; }

        public Angle BaseAngle { get; set; }

        /// <summary>The arc length of one motor step.</summary>
        public Length Step { get; set; }

        /// <summary>In the order they were stored.</summary>
        public IList<Measurement> Measurements { get; } = new List<Measurement>();

        /// <summary>The angle of one step: <see cref="Step"/> as an arc on <see cref="Radius"/>.</summary>
        public Angle SingleStepAngle => Angle.FromRadians(Step.Meters / Radius.Meters);

        /// <summary>One full turn after <see cref="BaseAngle"/>: from there on the locations repeat.</summary>
        public Angle RawStopAngle => BaseAngle + Angle.FromDegrees(360);

        /// <summary>True if some measurement's angle is given directly instead of by its steps.</summary>
        public bool HasAngleOverride => Measurements.Any(m => m.AngleOverride.HasValue);

        /// <summary>The step count proposed for the next measurement: one after the largest stored.</summary>
        public int NextNumSteps => Measurements.Count == 0 ? 0 : Measurements.Max(m => m.NumSteps) + 1;

        /// <param name="normalize">True: in [0°, 360°); false: the raw angle, which grows with the steps.</param>
        public Angle GetAngle(int numSteps, bool normalize = true)
        {
            var rawAngle = BaseAngle + numSteps * SingleStepAngle;
            return normalize ? NormalizeAngle(rawAngle) : rawAngle;
        }

        /// <summary>
        /// The 1e-9° tolerance makes a step that lands on the full turn only up to rounding count
        /// as too large, so the start location is not measured twice.
        /// </summary>
        public bool IsRawAngleTooLarge(Angle rawAngle) => rawAngle.Degrees >= RawStopAngle.Degrees - 1e-9;

        public static Angle NormalizeAngle(Angle angle) => Angle.FromDegrees(NormalizeAngleDeg(angle.Degrees));

        /// <returns>The angle in [0, 360).</returns>
        public static double NormalizeAngleDeg(double angleDeg)
        {
            // The C# remainder keeps the sign of the dividend: -30 % 360 is -30, shifted to 330;
            // 720 gives 0.
            double normalized = angleDeg % 360;
            return normalized < 0 ? normalized + 360 : normalized;
        }

        internal JObject ToJSON()
        {
            return new JObject(
                JsonHelper.JProperty("radius_m", Radius.Meters),
                JsonHelper.JProperty("base_angle_deg", BaseAngle.Degrees),
                JsonHelper.JProperty("step_m", Step.Meters),
                new JProperty("measurements", new JArray(Measurements.Select(m => m.ToJSON()))));
        }

        internal static Ring Parse(JObject obj)
        {
            var ring = new Ring(
                Length.FromMeters(obj.ToDouble("radius_m")),
                Angle.FromDegrees(obj.ToDouble("base_angle_deg")),
                Length.FromMeters(obj.ToDouble("step_m")));
            foreach (var measurement in (JArray)obj["measurements"] ?? new JArray())
                ring.Measurements.Add(Measurement.Parse((JObject)measurement));
            return ring;
        }
    }
}
