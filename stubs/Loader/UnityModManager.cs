// Stand-in for the mod loader: reads a mod's Info.json, loads its assembly, calls its entry method
// with a ModEntry, toggles it, and keeps its settings in Settings.xml in the mod's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Xml.Serialization;

namespace UnityModManagerNet
{
    public class UnityModManager
    {
        public class ModInfo
        {
            public string Id, DisplayName, Version, AssemblyName, EntryMethod;
        }

        public class ModEntry
        {
            public class ModLogger
            {
                public readonly List<string> Lines = new List<string>();
                public void Log(string message) => Lines.Add(message);
                public void Error(string message) => Lines.Add("[Error] " + message);
            }

            public readonly ModInfo Info;
            public readonly string Path;
            public readonly ModLogger Logger;
            public Func<ModEntry, bool, bool> OnToggle;
            public bool Active { get; private set; }
            internal Assembly Assembly;

            public ModEntry(ModInfo info, string path)
            {
                Info = info;
                Path = path;
                Logger = new ModLogger();
            }

            // Asks the mod through OnToggle; Active changes only when the mod accepts.
            public bool SetActive(bool value)
            {
                if (value == Active) return true;
                if (OnToggle != null && !OnToggle(this, value)) return false;
                Active = value;
                return true;
            }
        }

        public class ModSettings
        {
            static string FilePath(ModEntry modEntry) => System.IO.Path.Combine(modEntry.Path, "Settings.xml");

            public virtual void Save(ModEntry modEntry) => Save(this, modEntry);

            public static void Save<T>(T data, ModEntry modEntry) where T : ModSettings, new()
            {
                if (data == null || modEntry == null) return;
                try
                {
                    using (var writer = new StreamWriter(FilePath(modEntry)))
                        new XmlSerializer(data.GetType()).Serialize(writer, data);
                }
                catch (Exception e) { modEntry.Logger.Error($"Can't save {FilePath(modEntry)}: {e.Message}"); }
            }

            // Defaults when there is no file or it can't be read.
            public static T Load<T>(ModEntry modEntry) where T : ModSettings, new()
            {
                var path = FilePath(modEntry);
                if (!File.Exists(path)) return new T();
                try
                {
                    using (var reader = new StreamReader(path))
                        return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
                catch (Exception e)
                {
                    modEntry.Logger.Error($"Can't read {path}: {e.Message}");
                    return new T();
                }
            }
        }

        public static ModEntry LoadMod(string modDirectory)
        {
            var dir = System.IO.Path.GetFullPath(modDirectory);
            var json = (Dictionary<string, object>)Json.Parse(File.ReadAllText(System.IO.Path.Combine(dir, "Info.json")));
            string Get(string key) => json.TryGetValue(key, out var v) ? v?.ToString() : null;
            var info = new ModInfo
            {
                Id = Get("Id"), DisplayName = Get("DisplayName"), Version = Get("Version"),
                AssemblyName = Get("AssemblyName"), EntryMethod = Get("EntryMethod")
            };
            if (string.IsNullOrEmpty(info.Id) || string.IsNullOrEmpty(info.AssemblyName) || string.IsNullOrEmpty(info.EntryMethod))
                throw new InvalidDataException($"{dir}/Info.json needs Id, AssemblyName and EntryMethod");
            var entry = new ModEntry(info, dir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? dir : dir + System.IO.Path.DirectorySeparatorChar);

            var asmName = System.IO.Path.GetFileNameWithoutExtension(info.AssemblyName);
            entry.Assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName)
                ?? Assembly.LoadFrom(System.IO.Path.Combine(dir, info.AssemblyName));

            var dot = info.EntryMethod.LastIndexOf('.');
            var typeName = info.EntryMethod.Substring(0, dot);
            var methodName = info.EntryMethod.Substring(dot + 1);
            var type = entry.Assembly.GetType(typeName) ?? throw new MissingMemberException($"No type {typeName} in {asmName}");
            var method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ModEntry) }, null)
                ?? throw new MissingMethodException(typeName, methodName);
            object result;
            try { result = method.Invoke(null, new object[] { entry }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            if (result is bool ok && !ok) entry.Logger.Error($"{info.EntryMethod} returned false");
            return entry;
        }

        // Just enough JSON for Info.json: objects, arrays, strings, numbers, true/false/null.
        static class Json
        {
            public static object Parse(string text) { int i = 0; var v = Value(text, ref i); return v; }

            static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

            static object Value(string s, ref int i)
            {
                Skip(s, ref i);
                if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
                char c = s[i];
                if (c == '{')
                {
                    var obj = new Dictionary<string, object>();
                    i++; Skip(s, ref i);
                    if (s[i] == '}') { i++; return obj; }
                    while (true)
                    {
                        Skip(s, ref i);
                        var key = Str(s, ref i);
                        Skip(s, ref i);
                        if (s[i++] != ':') throw new FormatException($"Expected ':' at {i - 1}");
                        obj[key] = Value(s, ref i);
                        Skip(s, ref i);
                        if (s[i] == ',') { i++; continue; }
                        if (s[i++] == '}') return obj;
                        throw new FormatException($"Expected ',' or '}}' at {i - 1}");
                    }
                }
                if (c == '[')
                {
                    var list = new List<object>();
                    i++; Skip(s, ref i);
                    if (s[i] == ']') { i++; return list; }
                    while (true)
                    {
                        list.Add(Value(s, ref i));
                        Skip(s, ref i);
                        if (s[i] == ',') { i++; continue; }
                        if (s[i++] == ']') return list;
                        throw new FormatException($"Expected ',' or ']' at {i - 1}");
                    }
                }
                if (c == '"') return Str(s, ref i);
                foreach (var (word, val) in new[] { ("true", (object)true), ("false", false), ("null", null) })
                    if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0) { i += word.Length; return val; }
                int start = i;
                while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0) i++;
                if (start == i) throw new FormatException($"Unexpected '{c}' at {i}");
                return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
            }

            static string Str(string s, ref int i)
            {
                if (s[i] != '"') throw new FormatException($"Expected string at {i}");
                var sb = new StringBuilder();
                for (i++; s[i] != '"'; i++)
                {
                    if (s[i] != '\\') { sb.Append(s[i]); continue; }
                    char e = s[++i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                i++;
                return sb.ToString();
            }
        }
    }
}
