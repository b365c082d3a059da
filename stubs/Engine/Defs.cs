// Stand-in for the game's def system (Verse.Def, DefDatabase, the XML def loader, keyed
// translations and mod loading): not the real game. Defs are read from a mod's Defs/*.xml by
// reflection on field names, as the game does, and translations from Languages/English/Keyed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public ModContentPack modContentPack;
        public TaggedString LabelCap => (label ?? defName).CapitalizeFirst();
        public virtual void ResolveReferences() { }
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        static readonly List<T> defs = new List<T>();
        static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out var old)) defs.Remove(old);
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static void Clear() { defs.Clear(); byName.Clear(); }

        public static T GetNamedSilentFail(string defName) =>
            defName != null && byName.TryGetValue(defName, out var d) ? d : null;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var d = GetNamedSilentFail(defName);
            if (d == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return d;
        }
    }

    public class StaticConstructorOnStartup : Attribute { }

    public static class StaticConstructorOnStartupUtility
    {
        /// <summary>Runs the static constructor of every marked class in the running mods' assemblies.</summary>
        public static void CallAll()
        {
            foreach (var asm in LoadedModManager.RunningMods.SelectMany(m => m.assemblies))
                foreach (var t in asm.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), true)))
                    RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }
    }

    public class ModContentPack
    {
        public string PackageId;
        public string Name;
        public string RootDir;
        public readonly List<Assembly> assemblies = new List<Assembly>();
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();

        /// <summary>Loads the defs that stand in for the game's Core and registers it as a running mod.</summary>
        public static ModContentPack LoadCore()
        {
            var core = new ModContentPack { PackageId = "ludeon.rimworld", Name = "Core" };
            // Core is read from a CoreDefs.xml resource embedded in this assembly, not from the
            // game's Data/Core folder as in RimWorld.
            using (var s = typeof(Def).Assembly.GetManifestResourceStream("CoreDefs.xml"))
                DirectXmlLoader.LoadDefs(LoadXml(new StreamReader(s).ReadToEnd()), core);
            RunningMods.Add(core);
            return core;
        }

        /// <summary>Loads a mod folder as the game does: About/About.xml, the assemblies in
        /// Assemblies/, Defs/**/*.xml and Languages/English/Keyed/*.xml.</summary>
        public static ModContentPack LoadMod(string rootDir)
        {
            var about = LoadXml(File.ReadAllText(Path.Combine(rootDir, "About", "About.xml")));
            var mod = new ModContentPack
            {
                RootDir = rootDir,
                PackageId = about.SelectSingleNode("ModMetaData/packageId")?.InnerText,
                Name = about.SelectSingleNode("ModMetaData/name")?.InnerText
            };
            string asmDir = Path.Combine(rootDir, "Assemblies");
            if (Directory.Exists(asmDir))
                foreach (var file in Directory.GetFiles(asmDir, "*.dll"))
                {
                    var name = AssemblyName.GetAssemblyName(file).Name;
                    mod.assemblies.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file));
                }
            RunningMods.Add(mod);
            string defsDir = Path.Combine(rootDir, "Defs");
            if (Directory.Exists(defsDir))
                foreach (var file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                    DirectXmlLoader.LoadDefs(LoadXml(File.ReadAllText(file)), mod);
            // Only the English Keyed folder is read, whatever the active language. RimWorld loads
            // the selected language's files.
            string keyedDir = Path.Combine(rootDir, "Languages", "English", "Keyed");
            if (Directory.Exists(keyedDir))
                foreach (var file in Directory.GetFiles(keyedDir, "*.xml"))
                    foreach (XmlNode n in LoadXml(File.ReadAllText(file)).DocumentElement.ChildNodes)
                        if (n is XmlElement e) LanguageDatabase.activeLanguage.keyedReplacements[e.Name] = e.InnerText;
            return mod;
        }

        static XmlDocument LoadXml(string text)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(text);
            return doc;
        }
    }

    /// <summary>Turns def XML into objects: element names are field names, &lt;li&gt; items fill
    /// lists, Class="..." picks a subclass, and def names are resolved once every file is read.</summary>
    public static class DirectXmlLoader
    {
        static readonly List<Action> crossRefs = new List<Action>();

        public static void LoadDefs(XmlDocument doc, ModContentPack mod)
        {
            var loaded = new List<Def>();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (!(node is XmlElement e)) continue;
                Type t = FindType(e.Name) ?? throw new InvalidOperationException($"Unknown def type {e.Name}");
                var def = (Def)Read(e, t);
                def.modContentPack = mod;
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
                loaded.Add(def);
            }
            // Cross-references queued while reading this one document are resolved when it ends,
            // so a def named here must already be loaded from this or an earlier file. RimWorld
            // resolves them only after every mod's defs are read.
            foreach (var a in crossRefs) a();
            crossRefs.Clear();
            foreach (var d in loaded) d.ResolveReferences();
        }

        public static Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .Select(a => a.GetType(name) ?? a.GetType("Verse." + name) ?? a.GetType("RimWorld." + name))
                .FirstOrDefault(t => t != null);

        static object Read(XmlElement e, Type type)
        {
            string cls = e.GetAttribute("Class");
            if (!string.IsNullOrEmpty(cls)) type = FindType(cls) ?? throw new InvalidOperationException($"Unknown class {cls}");
            if (type == typeof(string)) return e.InnerText;
            if (type == typeof(Type)) return FindType(e.InnerText.Trim()) ?? throw new InvalidOperationException($"Unknown type {e.InnerText}");
            if (type.IsEnum) return Enum.Parse(type, e.InnerText.Trim());
            if (type.IsPrimitive) return Convert.ChangeType(e.InnerText.Trim(), type, System.Globalization.CultureInfo.InvariantCulture);
            object obj = Activator.CreateInstance(type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)obj;
                foreach (XmlElement li in e.ChildNodes.OfType<XmlElement>())
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        int index = list.Count; list.Add(null); string name = li.InnerText.Trim();
                        crossRefs.Add(() => list[index] = GetDef(itemType, name));
                    }
                    else list.Add(Read(li, itemType));
                }
                return obj;
            }
            foreach (XmlElement child in e.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo f = type.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new InvalidOperationException($"{type.Name} has no field {child.Name}");
                if (typeof(Def).IsAssignableFrom(f.FieldType))
                {
                    string name = child.InnerText.Trim();
                    crossRefs.Add(() => f.SetValue(obj, GetDef(f.FieldType, name)));
                }
                else f.SetValue(obj, Read(child, f.FieldType));
            }
            return obj;
        }

        static Def GetDef(Type t, string name)
        {
            var d = (Def)typeof(DefDatabase<>).MakeGenericType(t).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { name });
            if (d == null) Log.Error($"Could not resolve cross-reference to {t.Name} named {name}");
            return d;
        }
    }

    public class LoadedLanguage
    {
        public string folderName = "English";
        public readonly Dictionary<string, string> keyedReplacements = new Dictionary<string, string>();
    }

    public static class LanguageDatabase
    {
        public static LoadedLanguage activeLanguage = new LoadedLanguage();
    }

    public struct TaggedString
    {
        readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string RawText => text ?? "";
        public override string ToString() => RawText;
        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
    }

    public static class Translator
    {
        /// <summary>Looks the key up in the active language; a missing key comes back as the key
        /// itself. Arguments fill {0}, {1}, ... in order.</summary>
        public static TaggedString Translate(this string key, params object[] args)
        {
            if (!LanguageDatabase.activeLanguage.keyedReplacements.TryGetValue(key, out string text))
            {
                Log.Warning($"Missing translation key: {key}");
                text = key;
            }
            for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", args[i]?.ToString() ?? "");
            return new TaggedString(text);
        }

        public static bool CanTranslate(this string key) => LanguageDatabase.activeLanguage.keyedReplacements.ContainsKey(key);
    }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Message(string text) => Write("Message", text);
        public static void Warning(string text) => Write("Warning", text);
        public static void Error(string text) => Write("Error", text);
        static void Write(string kind, string text)
        {
            lock (Messages) Messages.Add($"{kind}: {text}");
            Console.Error.WriteLine($"[{kind}] {text}");
        }
    }
}
