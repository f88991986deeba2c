/*
 * Turns raw upload progress into percentages. UploadProgressInfo stores bytes sent and total
 * length as non-negative ints, and derives percentages clamped to the 0–100 range.
 * ProgressConverter adapts an IProgress<int> caller to the richer IProgress<UploadProgressInfo>
 * used internally and returns null for a null target, so "no progress" passes straight through.
 */
using System;

namespace Zennorio.ErrorReport
{
    // IProgress<UploadProgressInfo> is more advantageous way than IProgress<double> because
    // it contains BytesSent and ContentLength also
    internal static class ProgressConverter
    {
        private class Converter : IProgress<UploadProgressInfo>
        {
            private readonly IProgress<int> target;

            internal Converter(IProgress<int> target)
            {
                this.target = target ?? throw new ArgumentNullException(nameof(target));
            }

            public void Report(UploadProgressInfo info)
            {
                this.target.Report(info.PercentageInt32);
            }
        }

        internal static IProgress<UploadProgressInfo> From(IProgress<int> progress)
        {
            if (progress != null)
            {
                return new Converter(progress);
            }

            return null;
        }
    }

    public readonly struct UploadProgressInfo
    {
        /// <summary>
        /// Long values are squeezed into int first. A 3,000,000,000-byte count becomes
        /// int.MaxValue, so percentages can drift for content larger than about 2 GiB.
        /// </summary>
        public UploadProgressInfo(long bytesSent, long contentLength)
            : this(UploadProgressInfo.ToInt32(bytesSent), UploadProgressInfo.ToInt32(contentLength))
        { }

        public UploadProgressInfo(int bytesSent, int contentLength)
        {
            // Negative values reaching here throw, including a long below int.MinValue, because
            // ToInt32 clamps it to int.MinValue.
            if (bytesSent < 0) throw new ArgumentOutOfRangeException(nameof(bytesSent));
            if (contentLength < 0) throw new ArgumentOutOfRangeException(nameof(contentLength));

            this.BytesSent = bytesSent;
            this.ContentLength = contentLength;
        }

        private static int ToInt32(long value)
        {
            const int Max = int.MaxValue;
            const int Min = int.MinValue;

            if (value > Max) return Max;
            if (value < Min) return Min;
            return (int)value;
        }

        public int BytesSent { get; }
        public int ContentLength { get; }

        private double PercentageRaw => ((double)this.BytesSent * 100.0) / this.ContentLength;

        public double PercentageDouble => Math.Max(0, Math.Min(100, this.PercentageRaw));

        /// <summary>
        /// Rounds before clamping. For example, 1,234 of 4,000 bytes gives 30.85, which becomes 31.
        /// </summary>
        public int PercentageInt32 => Math.Max(0, Math.Min(100, (int)Math.Round(this.PercentageRaw)));
    }
}
