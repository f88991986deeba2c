/*
 * Holds timing measurements taken at given radii, grouped by exact radius in ascending order. Each
 * Measurement derives a velocity and a relative spread from its times through calc, and
 * Measurements adds or removes single measurements, dropping groups that become empty.
 */
using Config.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace rootdetector2
{
    internal class Measurement : IEquatable<Measurement>
    {
        public List<int> times;
        public double radius, angle, veloc, err;

        public Measurement()
        {
            times = new List<int>();
        }

        public Measurement(double radius, double angle, List<int> times)
        {
            this.radius = radius;
            this.angle = angle;
            // Copies the list, so later changes to the caller's list leave this measurement
            // untouched.
            this.times = new List<int>(times);
            calc();
        }

        /// <summary>
        /// veloc is radius times a million over the mean time, and err is the population standard
        /// deviation over the mean. For times 1000 and 3000: m1 = 4000, m2 = 10,000,000, veloc =
        /// 500 × radius, err = sqrt(10e6 / 4000 / 4000 × 2 − 1) = 0.5. An empty list, or a sum of
        /// zero or less, gives 0 for both.
        /// </summary>
        public void calc()
        {
            double m1 = 0, m2 = 0;
            foreach (int i in times)
            {
                m1 += i;
                m2 += (double)i * i;
            }
            if (m1 > 0)
            {
                veloc = (1000 * 1000 * radius / m1) * times.Count;
                err = Math.Sqrt(m2 / m1 / m1 * times.Count - 1);
            }
            else
            {
                veloc = 0;
                err = 0;
            }
        }

        /// <summary>
        /// List.Remove in Measurements uses this value comparison, so it removes an equal
        /// measurement, not only the same instance.
        /// </summary>
        public bool Equals(Measurement other)
        {
            if(other == null)
                return false;
            if (radius == other.radius &&
                angle == other.angle &&
                veloc == other.veloc &&
                err == other.err &&
                Enumerable.SequenceEqual(times, other.times))
                return true;
            return false;
        }
    }

    internal class Measurements
    {
        public double r_max;
        public int Count
        {
            get
            {
                return sameRadiusMeasurements.Count;
            }
        }
        public List<MeasurementsSameRadius> sameRadiusMeasurements = new List<MeasurementsSameRadius>();

        public Measurements()
        {
            Clear();
        }

        /// <summary>
        /// Seeds one group holding a radius-0 measurement with a very large velocity; the group's
        /// radius stays at its default 0, so later inserts at radius 0 join it.
        /// </summary>
        public void Clear()
        {
            sameRadiusMeasurements.Clear();
            Measurement m = new Measurement();
            m.radius = 0;
            m.veloc = 100000000;
            MeasurementsSameRadius ms = new MeasurementsSameRadius();
            ms.ms.Add(m);
            sameRadiusMeasurements.Add(ms);
        }

        public void Remove(Measurement m)
        {
            // Empty groups are collected first and removed afterwards, because removing during the
            // foreach would throw.
            var l = new List<MeasurementsSameRadius>();
            foreach (var sameRadiusMeasurement in sameRadiusMeasurements)
            {
                sameRadiusMeasurement.ms.Remove(m);
                if(sameRadiusMeasurement.Count == 0)
                    l.Add(sameRadiusMeasurement);
            }
            foreach (var sameRadiusMeasurement in l)
                sameRadiusMeasurements.Remove(sameRadiusMeasurement);
        }

        public void Insert(Measurement newMeasurement)
        {
            double r = newMeasurement.radius;
            if (r > r_max)
                r_max = r;
            bool inserted = false;
            foreach (var sameRadiusMeasurement in sameRadiusMeasurements)
            {
                // Exact double equality, so radii that differ only by rounding form separate
                // groups; a new group triggers a re-sort by radius.
                if (sameRadiusMeasurement.radius == r)
                {
                    sameRadiusMeasurement.ms.Add(newMeasurement);
                    inserted = true;
                    break;
                }
            }
            if (!inserted)
            {
                MeasurementsSameRadius ms = new MeasurementsSameRadius();
                ms.radius = r;
                ms.ms.Add(newMeasurement);
                sameRadiusMeasurements.Add(ms);
                sameRadiusMeasurements.Sort((p1, p2) => p1.radius.CompareTo(p2.radius));
            }
        }
    }

    internal class MeasurementsSameRadius
    {
        public int Count
        {
            get
            {
                return ms.Count;
            }
        }
        public double radius;
        public List<Measurement> ms = new List<Measurement>();
    }
}
