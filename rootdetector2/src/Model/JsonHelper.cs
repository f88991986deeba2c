using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace rootdetector2.Model
{
    /// <summary>
    /// Functions for dealing with JSON data.
    /// </summary>
    static class JsonHelper
    {
        /// <summary>
        /// Parse a JSON object from a string.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static JObject ParseJsonObjectString(string str)
        {
            using (var stringReader = new StringReader(str))
            {
                using (var textReader = CreateJsonTextReader(stringReader))
                {
                    // JObject.Load throws if the first token in the input is not an object.
                    return JObject.Load(textReader);
                }
            }
        }

        /// <summary>
        /// Parse a JSON object from a disk file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static JObject ParseJsonObjectFile(string filePath)
        {
            // StreamReader detects a byte order mark and otherwise reads the file as UTF-8.
            using (var streamReader = new StreamReader(filePath))
            {
                using (var textReader = CreateJsonTextReader(streamReader))
                {
                    return JObject.Load(textReader);
                }
            }
        }

        /// <summary>
        /// Parse a JSON array from a string.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static JArray ParseJsonArrayString(string str)
        {
            using (var stringReader = new StringReader(str))
            {
                using (var textReader = CreateJsonTextReader(stringReader))
                {
                    // JArray.Load throws if the first token in the input is not an array.
                    return Newtonsoft.Json.Linq.JArray.Load(textReader);
                }
            }
        }

        /// <summary>
        /// Parse a JSON array from a disk file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static JArray ParseJsonArrayFile(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                using (var textReader = CreateJsonTextReader(reader))
                {
                    return Newtonsoft.Json.Linq.JArray.Load(textReader);
                }
            }
        }

        private static JsonTextReader CreateJsonTextReader(TextReader textReader)
        {
            var reader = new JsonTextReader(textReader);
            // Without this, Newtonsoft turns ISO-like strings into DateTime values while reading,
            // and they would be written back in a different text form. With None, every string
            // stays exactly as it was in the input.
            reader.DateParseHandling = DateParseHandling.None;
            return reader;
        }

        /// <summary>
        /// Write a string from a JSON token.
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string WriteJsonString(JToken token, bool indent)
        {
            var builder = new StringBuilder();
            using (var writer = new StringWriter(builder))
            {
                WriteJson(token, indent, writer);
                // The StringBuilder can still be read even though WriteJson has already closed the
                // writer.
                return builder.ToString();
            }
        }

        /// <summary>
        /// Write a JSON token to a file.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="indent"></param>
        /// <param name="filePath"></param>
        public static void WriteJsonFile(JToken token, bool indent, string filePath)
        {
            // false means any existing file is overwritten, not appended to.
            using (var writer = new StreamWriter(filePath, false))
            {
                WriteJson(token, indent, writer);
            }
        }

        /// <summary>
        /// This is applied only when writing. It formats every double, float, decimal or int value
        /// in the tree with the invariant formatters below, so the output does not depend on the
        /// current culture. CanRead is false, so ReadJson is never called.
        /// </summary>
        private class RoundTripJsonConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanWrite => true;

            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(double)
                    || objectType == typeof(float)
                    || objectType == typeof(decimal)
                    || objectType == typeof(int));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // WriteRawValue copies the formatted text as it is, without quotes, so the number
                // is not formatted a second time.
                if (value is double doubleValue) { writer.WriteRawValue(JsonHelper.ToString(doubleValue)); return; }
                if (value is float floatValue) { writer.WriteRawValue(JsonHelper.ToString(floatValue)); return; }
                if (value is decimal decimalValue) { writer.WriteRawValue(JsonHelper.ToString(decimalValue)); return; }
                if (value is int intValue) { writer.WriteRawValue(JsonHelper.ToString(intValue)); return; }
                // CanConvert admits only the four types handled above, so this is reached only if
                // the two lists stop matching.
                throw new ArgumentException("Invalid type!");
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Write a JSON token.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="indent"></param>
        /// <param name="textWriter"></param>
        public static void WriteJson(JToken token, bool indent, TextWriter textWriter)
        {
            // By default, disposing the JsonTextWriter also closes textWriter, so the caller's
            // writer cannot be used after this call.
            using (var jsonWriter = new JsonTextWriter(textWriter))
            {
                jsonWriter.Formatting = indent ? Formatting.Indented : Formatting.None;
                // The converter is passed down to every nested value of the token, not only to the
                // top-level one.
                token.WriteTo(jsonWriter, new RoundTripJsonConverter());
            }
        }

        /// <summary>
        /// Construct a JSON array.
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        public static JArray JArray(params double[] arr)
        {
            // JRaw holds the already formatted text, so the number is written verbatim and is not
            // reformatted later. An empty arr gives an empty array.
            var rawArr = arr.Select(item => new JRaw(ToString(item))).ToArray();
            return new JArray(rawArr);
        }
        /// <summary>
        /// Construct a JSON property with a Double value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static JProperty JProperty(string name, double value) => new JProperty(name, new JRaw(ToString(value)));
        /// <summary>
        /// Construct a JSON property that may have a Double value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="nullableValue"></param>
        /// <returns></returns>
        public static JProperty JProperty(string name, double? nullableValue)
        {
            // An explicit JSON null is written here; the property is not left out.
            if (nullableValue == null)
                return new JProperty(name, (JToken)null);
            else
                return JProperty(name, nullableValue.Value);
        }
        /// <summary>
        /// Construct a JSON property with a Single value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static JProperty JProperty(string name, float value) => new JProperty(name, new JRaw(ToString(value)));
        /// <summary>
        /// Construct a JSON property with a Decimal value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static JProperty JProperty(string name, decimal value) => new JProperty(name, new JRaw(ToString(value)));
        /// <summary>
        /// Construct a JSON property with an Int32 value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static JProperty JProperty(string name, int value) => new JProperty(name, new JRaw(ToString(value)));
        /// <summary>
        /// Construct a JSON array.
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        public static JArray JArray(params int[] arr)
        {
            // This works like the double overload, but uses the invariant integer format.
            var rawArr = arr.Select(item => new JRaw(ToString(item))).ToArray();
            return new JArray(rawArr);
        }
        /// <summary>
        /// Construct a JSON property with a Boolean value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static JProperty JProperty(string name, bool value) => new JProperty(name, value);
        /// <summary>
        /// Construct a JSON property with a String value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static JProperty JProperty(string name, string value) => new JProperty(name, value);

        /// <summary>
        /// Find a Double with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static double? FindDouble(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var value))
                return null;
            // Only FindDouble treats an explicit JSON null like a missing property. The other Find
            // methods cast the token directly, so a null value gets the cast's own handling.
            if (value.Type == JTokenType.Null)
                return null;
            return (double)value;
        }

        /// <summary>
        /// Find a Single with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static float? FindSingle(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var value))
                return null;
            // A JSON null here is not mapped to null as it is in FindDouble; it goes straight to
            // the cast.
            return (float)value;
        }

        /// <summary>
        /// Find a Decimal with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static decimal? FindDecimal(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var value))
                return null;
            return (decimal)value;
        }

        /// <summary>
        /// Find an Int32 with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static int? FindInt32(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var value))
                return null;
            return (int)value;
        }

        /// <summary>
        /// Find a Boolean with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool? FindBoolean(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var value))
                return null;
            // A missing property gives null, so ToBoolean can tell it apart from false.
            return (bool)value;
        }

        /// <summary>
        /// Find a String with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string FindString(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var value))
                return null;
            // A JSON null casts to a null string. This makes it look the same as a missing
            // property, and ToString(obj, name) then throws for it too.
            return (string)value;
        }

        /// <summary>
        /// Read a Double with the given name from a JSON object, throwing if not found.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static double ToDouble(this JObject obj, string name)
        {
            // A property that is present with an explicit null value also throws, because
            // FindDouble returns null for it.
            double? value = obj.FindDouble(name);
            if (value == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            // value is known to be non-null here, so this returns the stored value and never the
            // default.
            return value.GetValueOrDefault();
        }

        /// <summary>
        /// Read a nullable Double with the given name from a JSON object, without throwing if not found.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static double? ToNullableDouble(this JObject obj, string name)
        {
            double? value = obj.FindDouble(name);
            return value;
        }

        /// <summary>
        /// Read a Single with the given name from a JSON object, throwing if not found.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static float ToSingle(this JObject obj, string name)
        {
            float? value = obj.FindSingle(name);
            if (value == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return value.GetValueOrDefault();
        }

        /// <summary>
        /// Read a Decimal with the given name from a JSON object, throwing if not found.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static decimal ToDecimal(this JObject obj, string name)
        {
            decimal? value = obj.FindDecimal(name);
            if (value == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return value.GetValueOrDefault();
        }

        /// <summary>
        /// Read an Int32 with the given name from a JSON object, throwing if not found.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static int ToInt32(this JObject obj, string name)
        {
            int? value = obj.FindInt32(name);
            if (value == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return value.GetValueOrDefault();
        }

        /// <summary>
        /// Read a Boolean with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool ToBoolean(this JObject obj, string name)
        {
            bool? value = obj.FindBoolean(name);
            if (value == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return value.GetValueOrDefault();
        }

        /// <summary>
        /// Read a String with the given name from a JSON object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string ToString(this JObject obj, string name) => obj.FindString(name) ?? throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");

        /// <summary>
        /// G17 keeps all 17 significant digits, so parsing the text gives back the same double. For
        /// example, 0.1 is written as 0.10000000000000001. Invariant culture makes the decimal
        /// separator always '.'.
        /// </summary>
        private static string ToString(double value) => value.ToString("G17", CultureInfo.InvariantCulture); // successful round-trip formatting for double
        /// <summary>
        /// G9 is the round-trip width for float. For example, 0.1f is written as 0.100000001.
        /// </summary>
        private static string ToString(float value) => value.ToString("G9", CultureInfo.InvariantCulture); // successful round-trip formatting for single
        /// <summary>
        /// The default decimal format keeps its scale, so 1.50m is written as 1.50 and not 1.5.
        /// </summary>
        private static string ToString(decimal value) => value.ToString(CultureInfo.InvariantCulture);
        private static string ToString(int Value) => Value.ToString(CultureInfo.InvariantCulture);
    }
}
