/*
 * Looks up localized strings by key in an assembly's named resources for the culture fixed at
 * construction, with ResourceManager's usual fallback to parent and neutral cultures.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace rootdetector2
{
    public class Translator
    {
        private readonly ResourceManager resourceManager;
        private readonly CultureInfo cultureInfo;

        public Translator(string baseName, Assembly assembly, CultureInfo cultureInfo)
        {
            resourceManager = new ResourceManager(baseName, assembly);
            this.cultureInfo = cultureInfo;
        }

        public string Get(string key)
            => resourceManager.GetString(key, cultureInfo);
    }
}
