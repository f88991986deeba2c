// Stand-in for the Config.Net package (not served by the package registry here). Only what the
// program calls: new ConfigurationBuilder<T>().UseIniFile(path).Build() gives an object implementing
// the settings interface T whose properties read and write the INI file ("Name=value" lines) on every
// get and set. A missing value reads as null (or the type's default).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Config.Net
{
    public class ConfigurationBuilder<T> where T : class
    {
        private string iniFilePath;

        public ConfigurationBuilder<T> UseIniFile(string iniFilePath)
        {
            this.iniFilePath = iniFilePath;
            return this;
        }

        public T Build()
        {
            T settings = DispatchProxy.Create<T, IniFileProxy>();
            ((IniFileProxy)(object)settings).FilePath = iniFilePath ?? throw new InvalidOperationException("No INI file given!");
            return settings;
        }
    }

    public class IniFileProxy : DispatchProxy
    {
        private static readonly object fileLock = new object();

        internal string FilePath { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name.StartsWith("get_", StringComparison.Ordinal))
            {
                string text = Read(targetMethod.Name.Substring(4));
                Type type = targetMethod.ReturnType;
                if (text == null)
                    return type.IsValueType ? Activator.CreateInstance(type) : null;
                return Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
            }

            if (targetMethod.Name.StartsWith("set_", StringComparison.Ordinal))
            {
                Write(targetMethod.Name.Substring(4), Convert.ToString(args[0], CultureInfo.InvariantCulture));
                return null;
            }

            throw new NotSupportedException(targetMethod.Name);
        }

        private string Read(string key)
        {
            lock (fileLock)
            {
                if (!File.Exists(FilePath))
                    return null;

                return File.ReadAllLines(FilePath)
                    .Where(line => line.StartsWith(key + "=", StringComparison.Ordinal))
                    .Select(line => line.Substring(key.Length + 1))
                    .LastOrDefault();
            }
        }

        private void Write(string key, string value)
        {
            lock (fileLock)
            {
                var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
                lines.RemoveAll(line => line.StartsWith(key + "=", StringComparison.Ordinal));
                if (value != null)
                    lines.Add(key + "=" + value.Replace("\r", "").Replace("\n", " "));
                File.WriteAllLines(FilePath, lines);
            }
        }
    }
}
