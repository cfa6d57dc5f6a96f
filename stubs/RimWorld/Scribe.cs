// Stand-in for the game's save system (Verse.Scribe and its Look helpers): writes and reads XML
// files for real, through the Saving, LoadingVars, ResolvingCrossRefs and PostLoadInit passes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable { void ExposeData(); }

    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        /// <summary>The node the current ExposeData call writes into or reads from.</summary>
        internal static XElement node;
        private static readonly List<(IExposable obj, XElement node)> loaded = new List<(IExposable, XElement)>();
        private static readonly Dictionary<string, ILoadReferenceable> referenceables = new Dictionary<string, ILoadReferenceable>();

        /// <summary>Writes what <paramref name="body"/> looks at into a new XML file.</summary>
        public static void SaveFile(string path, string rootName, Action body)
        {
            var root = new XElement(rootName);
            mode = LoadSaveMode.Saving;
            node = root;
            try { body(); }
            finally { mode = LoadSaveMode.Inactive; node = null; }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            root.Save(path);
        }

        /// <summary>
        /// Reads a file: <paramref name="body"/> runs in LoadingVars at the root, then every object
        /// loaded deeply is exposed again in ResolvingCrossRefs and PostLoadInit, references
        /// resolving against the objects the file itself loaded deeply.
        /// </summary>
        public static void LoadFile(string path, Action body)
        {
            var root = XElement.Load(path);
            loaded.Clear();
            referenceables.Clear();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                node = root;
                body();
                foreach (var pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (var (obj, objNode) in loaded.ToList())
                    {
                        node = objNode;
                        obj.ExposeData();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                node = null;
                loaded.Clear();
            }
        }

        /// <summary>Exposes <paramref name="obj"/> inside <paramref name="objNode"/> and, when loading, keeps it for the later passes.</summary>
        internal static void ExposeIn(IExposable obj, XElement objNode)
        {
            var saved = node;
            node = objNode;
            try { obj.ExposeData(); }
            finally { node = saved; }
            if (mode == LoadSaveMode.LoadingVars) loaded.Add((obj, objNode));
        }

        internal static XElement Child(string label) => node?.Element(label);

        internal static ILoadReferenceable Resolve(string id) =>
            id != null && referenceables.TryGetValue(id, out var target) ? target : null;

        internal static string ToText(object value) => value switch
        {
            null => null,
            bool b => b ? "True" : "False",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object FromText(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static XElement SaveItem(string name, object item, LookMode lookMode)
        {
            var element = new XElement(name);
            if (item == null)
            {
                element.SetAttributeValue("IsNull", "True");
            }
            else if (lookMode == LookMode.Deep)
            {
                element.SetAttributeValue("Class", item.GetType().FullName);
                ExposeIn((IExposable)item, element);
            }
            else if (lookMode == LookMode.Reference)
            {
                element.Value = ((ILoadReferenceable)item).GetUniqueLoadID();
            }
            else
            {
                element.Value = ToText(item);
            }
            return element;
        }

        internal static T LoadItem<T>(XElement element, LookMode lookMode, object[] ctorArgs = null)
        {
            if (element == null || (string)element.Attribute("IsNull") == "True") return default;
            if (lookMode == LookMode.Deep)
            {
                var className = (string)element.Attribute("Class");
                var type = className == null ? typeof(T) : GenTypes.GetTypeInAnyAssembly(className) ?? typeof(T);
                var obj = (T)(ctorArgs == null || ctorArgs.Length == 0 ? Activator.CreateInstance(type, true) : Activator.CreateInstance(type, ctorArgs));
                ExposeIn((IExposable)obj, element);
                if (obj is ILoadReferenceable referenceable) referenceables[referenceable.GetUniqueLoadID()] = referenceable;
                return obj;
            }
            if (lookMode == LookMode.Reference) return (T)Resolve(element.Value);
            return (T)FromText(element.Value, typeof(T));
        }

        /// <summary>The pass in which a collection is read: references only once every object is loaded.</summary>
        internal static bool ReadsNow(params LookMode[] lookModes) =>
            mode == (lookModes.Contains(LookMode.Reference) ? LoadSaveMode.ResolvingCrossRefs : LoadSaveMode.LoadingVars);

        internal static LookMode Guess(Type type, LookMode lookMode) =>
            lookMode != LookMode.Undefined ? lookMode : typeof(IExposable).IsAssignableFrom(type) ? LookMode.Deep : LookMode.Value;
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// The value is always written and forceSave is ignored, unlike the game, which skips
        /// writing a value equal to defaultValue unless forceSave is set; loading still falls back
        /// to defaultValue when the element is missing, so both save files read back the same.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.node.Add(Scribe.SaveItem(label, value, LookMode.Value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var element = Scribe.Child(label);
                value = element == null ? defaultValue : Scribe.LoadItem<T>(element, LookMode.Value);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.node.Add(Scribe.SaveItem(label, target, LookMode.Deep));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = Scribe.LoadItem<T>(Scribe.Child(label), LookMode.Deep, ctorArgs);
        }
    }

    /// <summary>Defs are saved by defName and found again in the DefDatabase.</summary>
    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.node.Add(Scribe.SaveItem(label, value?.defName, LookMode.Value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var defName = Scribe.LoadItem<string>(Scribe.Child(label), LookMode.Value);
                value = DefDatabase<T>.GetNamedSilentFail(defName);
                if (value == null && defName != null) Log.Error($"Could not load reference to {typeof(T).Name} named {defName}");
            }
        }
    }

    public static class Scribe_References
    {
        /// <summary>
        /// The saveDestroyedThings argument is ignored in this stub; a reference is written as its
        /// load id whatever the state of the target.
        /// </summary>
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.node.Add(Scribe.SaveItem(label, refee, LookMode.Reference));
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = (T)Scribe.Resolve(Scribe.Child(label)?.Value);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            lookMode = Scribe.Guess(typeof(T), lookMode);
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var element = new XElement(label);
                if (list == null) element.SetAttributeValue("IsNull", "True");
                else foreach (var item in list) element.Add(Scribe.SaveItem("li", item, lookMode));
                Scribe.node.Add(element);
            }
            else if (Scribe.ReadsNow(lookMode))
            {
                var element = Scribe.Child(label);
                list = element == null || (string)element.Attribute("IsNull") == "True"
                    ? null
                    : element.Elements("li").Select(li => Scribe.LoadItem<T>(li, lookMode, ctorArgs)).ToList();
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode = LookMode.Undefined, LookMode valueLookMode = LookMode.Undefined)
        {
            keyLookMode = Scribe.Guess(typeof(K), keyLookMode);
            valueLookMode = Scribe.Guess(typeof(V), valueLookMode);
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var element = new XElement(label);
                if (dict == null) element.SetAttributeValue("IsNull", "True");
                else
                {
                    var keys = new XElement("keys");
                    var values = new XElement("values");
                    foreach (var pair in dict)
                    {
                        keys.Add(Scribe.SaveItem("li", pair.Key, keyLookMode));
                        values.Add(Scribe.SaveItem("li", pair.Value, valueLookMode));
                    }
                    element.Add(keys, values);
                }
                Scribe.node.Add(element);
            }
            else if (Scribe.ReadsNow(keyLookMode, valueLookMode))
            {
                var element = Scribe.Child(label);
                if (element == null || (string)element.Attribute("IsNull") == "True") { dict = null; return; }
                var keys = element.Element("keys").Elements("li").Select(li => Scribe.LoadItem<K>(li, keyLookMode)).ToList();
                var values = element.Element("values").Elements("li").Select(li => Scribe.LoadItem<V>(li, valueLookMode)).ToList();
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keys.Count; i++) dict[keys[i]] = values[i];
            }
        }
    }

    public static class GenTypes
    {
        /// <summary>Finds a type by full name, or by short name in the game's namespaces, in every loaded assembly.</summary>
        public static Type GetTypeInAnyAssembly(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name, false)
                    ?? assembly.GetType("Verse." + name, false)
                    ?? assembly.GetType("RimWorld." + name, false)
                    ?? assembly.GetType("RimWorld.Planet." + name, false);
                if (type != null) return type;
            }
            return null;
        }
    }
}
