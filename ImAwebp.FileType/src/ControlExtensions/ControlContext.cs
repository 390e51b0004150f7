/*
 * Keeps one cached context per id that maps text keys to localized strings, ints or enum values.
 * The key table is loaded lazily, from a .dlc file beside the assembly, on the first lookup. Every
 * MapKey method goes through MapKeyToText(key, defaultText), which returns the given default when
 * the key is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;

namespace ControlExtensions
{
    public class ControlContext
    {
        public string Id { get; private set; }
        public Assembly Assembly { get; private set; }

        public string DlcName { get; private set; }

        internal ControlContext(string name, Assembly assembly, string dlcName)
        {
            Id = name;
            Assembly = assembly;
            DlcName = dlcName;
        }

        private Dictionary<string, string> ReadDictionary(string language, Assembly assembly)
        {
            // Skipped while this is the helpers' own context, whose lookup would read this
            // dictionary again without end.
            if (UiHelpers.Context != this) UiHelpers.MapKeyToText("library");
            var dllPath = assembly.Location;

            // Only whether DlcName is empty matters here. If it is set, the file is named after Id
            // in the assembly's folder. If it is not, the path is the assembly's own with .dlc
            // replacing the extension, so Foo.dll reads Foo.dlc.
            var dlcPath = !string.IsNullOrEmpty(DlcName)
                ? Path.Combine(Path.GetDirectoryName(dllPath), Id + ".dlc")
                : Path.ChangeExtension(dllPath, ".dlc");

            return UiHelpers.ReadDictionary(language, dllPath, dlcPath);
        }

        private Dictionary<string, string> contextDictionary;

        public string MapKeyToText(string key, string defaultText)
        {
            // The culture is read once, at the first lookup; later changes to CurrentUICulture do
            // not reload the table.
            contextDictionary ??= ReadDictionary(CultureInfo.CurrentUICulture.Name, Assembly);

            return contextDictionary.TryGetValue(key, out string text) ? text : defaultText;
        }

        public int MapKeyToInt(string key, int defaultValue)
        {
            string value = MapKeyToText(key, null);
            return value != null && int.TryParse(value, out int result)
                ? result
                : defaultValue;
        }

        public TEnum MapKeyToEnum<TEnum>(string key, TEnum defaultValue)
            where TEnum : Enum
        {
            string value = MapKeyToText(key, null);
            // The cast unboxes an int, so TEnum must have int as its underlying type; any other
            // enum type throws InvalidCastException here.
            return value != null && int.TryParse(value, out int result)
                ? (TEnum)(object)result
                : defaultValue;
        }

        public string MapKeyToText(string key)
        {
            return MapKeyToText(key, key);
        }

        private static Dictionary<string, ControlContext> _contexts = new();

        public static ControlContext GetContext(string id, Assembly assembly, string dlcName)
        {
            // The first call for an id fixes that context's assembly and dlc name. Later calls
            // with the same id get the cached context, whatever arguments they pass.
            if (_contexts.TryGetValue(id, out ControlContext context) is false)
            {
                UiHelpers.Test("GetContext: " + id + ": " + assembly.Location);
                context = new ControlContext(id, assembly, dlcName);
                _contexts[id] = context;
            }

            return context;
        }

        public static ControlContext GetContext(Type type)
        {
            // The id is the type's simple name, so types with the same name in different
            // namespaces share one context.
            return GetContext(type.Name, type.Assembly, null);
        }
    }
}
