using System;
using System.Linq;

namespace Zennorio.ErrorReport
{
    /// <summary>
    /// One error report file, as <see cref="ErrorReportDirectory"/> saves and sends it.
    /// </summary>
    public abstract class ErrorReportBuilder
    {
        /// <summary>
        /// Bare file name of the report. Names must sort chronologically (ordinal, case-insensitive),
        /// e.g. by starting with the UTC time of the report.
        /// </summary>
        public string ExpectedFileName { get; protected set; }

        /// <summary>
        /// Writes the whole report. Throws on failure.
        /// </summary>
        public abstract void SaveToFile(string filePath);

        /// <summary>
        /// The error codes of the exception (HRESULT, facility and code names), one "key: value" a line.
        /// </summary>
        public static string DescribeErrorCodes(Exception exception)
        {
            // Joins the pairs with no trailing newline, so an exception for which
            // AdditionalExceptionInfo yields no pairs gives an empty string.
            return string.Join(
                Environment.NewLine,
                AdditionalExceptionInfo.From(exception).Select(kvp => kvp.Key + ": " + kvp.Value));
        }
    }
}
