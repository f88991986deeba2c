/*
 * Parses a device status line, in either the text or the XML form, into a battery value, following
 * the Try pattern: each parser returns false with a readable error instead of throwing. TryParse
 * and TryParseXml only pull out the raw battery text, and both hand it to TryCreate, which does
 * the shared validation.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Zennorio.SerialPort.Zennorio3D
{
    /// <summary>
    /// A status line of the measuring device, in one of two forms:
    /// <c>F3D;BAT=84</c> (text: <c>F3D;</c> then <c>KEY=value</c> fields separated by <c>;</c>)
    /// or <c>&lt;f3d bat="84"/&gt;</c> (XML). BAT is the battery voltage in decivolts (84: 8.4 V).
    /// </summary>
    public class F3DMetadata
    {
        private const string LineStartMarker = "F3D;";

        private F3DMetadata(int battery)
        {
            Battery = battery;
        }

        /// <summary>Battery voltage in decivolts.</summary>
        public int Battery { get; }

        public static bool HasLineStartMarker(string line)
        {
            return line != null && line.StartsWith(LineStartMarker, StringComparison.Ordinal);
        }

        public static bool TryParse(string line, out F3DMetadata metadata, out string error)
        {
            metadata = null;
            if (!HasLineStartMarker(line))
            {
                error = $"missing \"{LineStartMarker}\" at the start of \"{line}\"";
                return false;
            }

            // Empty fields from doubled or trailing separators are dropped, and each field is
            // split at its first = only. For example, "F3D;BAT=84;" gives one pair, ["BAT","84"].
            var fields = line.Substring(LineStartMarker.Length)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(field => field.Split(new[] { '=' }, 2))
                .ToArray();
            var malformed = fields.FirstOrDefault(parts => parts.Length != 2);
            if (malformed != null)
            {
                error = $"field \"{malformed[0]}\" has no value in \"{line}\"";
                return false;
            }

            // Keys are matched after trimming but are case-sensitive. If there are several BAT
            // fields the first one wins, and other keys are ignored.
            string battery = fields.Where(parts => parts[0].Trim() == "BAT").Select(parts => parts[1].Trim()).FirstOrDefault();
            return TryCreate(battery, line, out metadata, out error);
        }

        public static bool TryParseXml(string line, out F3DMetadata metadata, out string error)
        {
            metadata = null;
            XElement element;
            try
            {
                element = XElement.Parse(line);
            }
            catch (XmlException ex)
            {
                error = $"not XML: {ex.Message} in \"{line}\"";
                return false;
            }

            // Only the bat attribute of the root element is read, whatever the element is named. A
            // missing attribute casts to null, which TryCreate reports as an error.
            return TryCreate((string)element.Attribute("bat"), line, out metadata, out error);
        }

        private static bool TryCreate(string battery, string line, out F3DMetadata metadata, out string error)
        {
            metadata = null;
            if (battery == null)
            {
                error = $"no battery value in \"{line}\"";
                return false;
            }

            // NumberStyles.None accepts only digits, so signs, spaces and decimal points fail.
            // Values above 255 are rejected: 84 passes and 300 fails.
            if (!int.TryParse(battery, NumberStyles.None, CultureInfo.InvariantCulture, out int decivolts) || decivolts > 255)
            {
                error = $"invalid battery value \"{battery}\" in \"{line}\"";
                return false;
            }

            metadata = new F3DMetadata(decivolts);
            error = null;
            return true;
        }
    }
}
