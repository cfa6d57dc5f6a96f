// Stand-in for the game's mod loading (Verse.Mod, ModSettings, ModContentPack,
// LoadedModManager): reads a mod folder the way the game lays it out (About, Defs, Keyed strings),
// constructs its Mod classes, runs its [StaticConstructorOnStartup] classes, and keeps settings
// files in a configurable folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir;
        public string Name;
        public string PackageId;
        public List<Assembly> assemblies = new List<Assembly>();
        public string FolderName => Path.GetFileName(RootDir.TrimEnd(Path.DirectorySeparatorChar, '/'));
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => LoadedModManager.WriteModSettings(Mod.Content.FolderName, Mod.GetType().Name, this);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        private readonly ModContentPack intContent;
        public ModContentPack Content => intContent;

        public Mod(ModContentPack content) { intContent = content; }

        /// <summary>The mod's settings, read from its settings file on first use.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(intContent.FolderName, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public void WriteSettings() => modSettings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public static class LoadedModManager
    {
        private static readonly List<ModContentPack> runningMods = new List<ModContentPack>();
        private static readonly List<Mod> mods = new List<Mod>();
        /// <summary>Host setting: the folder that holds the settings files.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "rimworld-config");
        /// <summary>Host setting: the language whose Keyed strings are loaded.</summary>
        public static string ActiveLanguage = "ChineseSimplified";

        public static T GetMod<T>() where T : Mod => mods.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Loads the mod folder at <paramref name="rootDir"/> with its assemblies: About, the game's
        /// core defs, the mod's Defs and Keyed strings, its Mod classes, then the static
        /// constructors of its [StaticConstructorOnStartup] classes.
        /// </summary>
        public static ModContentPack LoadMod(string rootDir, params Assembly[] assemblies)
        {
            var about = XElement.Load(Path.Combine(rootDir, "About", "About.xml"));
            var pack = new ModContentPack
            {
                RootDir = Path.GetFullPath(rootDir),
                Name = (string)about.Element("name"),
                PackageId = (string)about.Element("packageId"),
            };
            pack.assemblies.AddRange(assemblies);
            runningMods.RemoveAll(m => m.PackageId == pack.PackageId);
            runningMods.Add(pack);

            CoreDefs.Load();
            var defsDir = Path.Combine(rootDir, "Defs");
            if (Directory.Exists(defsDir))
                foreach (var file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories))
                    foreach (var element in XElement.Load(file).Elements()) LoadDef(element);

            var keyedDir = Path.Combine(rootDir, "Languages", ActiveLanguage, "Keyed");
            if (Directory.Exists(keyedDir))
                foreach (var file in Directory.GetFiles(keyedDir, "*.xml"))
                    foreach (var element in XElement.Load(file).Elements()) Translator.Keyed[element.Name.LocalName] = element.Value;

            mods.RemoveAll(m => m.Content.PackageId == pack.PackageId);
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                mods.Add((Mod)Activator.CreateInstance(type, pack));

            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return pack;
        }

        /// <summary>Every type of the loaded mods' assemblies.</summary>
        internal static IEnumerable<Type> ModTypes() => runningMods.SelectMany(m => m.assemblies).Distinct().SelectMany(a => a.GetTypes());

        private static string SettingsFile(string folderName, string modClassName) =>
            Path.Combine(ConfigFolder, "Mod_" + folderName + "_" + modClassName + ".xml");

        internal static T ReadModSettings<T>(string folderName, string modClassName) where T : ModSettings, new()
        {
            var settings = new T();
            var file = SettingsFile(folderName, modClassName);
            if (File.Exists(file))
                Scribe.LoadFile(file, () => Scribe.ExposeIn(settings, Scribe.Child("ModSettings")));
            return settings;
        }

        internal static void WriteModSettings(string folderName, string modClassName, ModSettings settings)
        {
            Scribe.SaveFile(SettingsFile(folderName, modClassName), "SettingsBlock", () =>
            {
                var element = new XElement("ModSettings");
                Scribe.node.Add(element);
                Scribe.ExposeIn(settings, element);
            });
        }

        /// <summary>A def from XML: element name = def class, child elements = fields, li = list items.</summary>
        private static void LoadDef(XElement element)
        {
            var type = GenTypes.GetTypeInAnyAssembly(element.Name.LocalName);
            if (type == null || !typeof(Def).IsAssignableFrom(type))
            {
                Log.Error("Could not find def type " + element.Name.LocalName);
                return;
            }
            var def = ReadObject(element, type);
            typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { def });
        }

        /// <summary>
        /// Only the Class attribute is read here: unlike the game's def loader, Name, ParentName
        /// and Abstract attributes are not handled, so a def built from a parent def in the XML
        /// gets none of the parent's fields and an abstract def is loaded as a real one.
        /// </summary>
        private static object ReadObject(XElement element, Type type)
        {
            var className = (string)element.Attribute("Class");
            if (className != null) type = GenTypes.GetTypeInAnyAssembly(className) ?? type;
            var obj = Activator.CreateInstance(type);
            foreach (var child in element.Elements())
            {
                var field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) { Log.Error($"{type.Name} has no field {child.Name.LocalName}"); continue; }
                field.SetValue(obj, ReadValue(child, field.FieldType));
            }
            return obj;
        }

        private static object ReadValue(XElement element, Type type)
        {
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(element.Value.Trim());
            if (typeof(Def).IsAssignableFrom(type))
                return typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { element.Value.Trim() });
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in element.Elements("li")) list.Add(ReadValue(li, type.GetGenericArguments()[0]));
                return list;
            }
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum) return Scribe.FromText(element.Value.Trim(), type);
            return ReadObject(element, type);
        }
    }
}
