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
using Newtonsoft.Json;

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
                /// <summary>
                /// In this stub messages only collect in Lines, unlike Unity Mod Manager, whose
                /// logger writes them to its log.
                /// </summary>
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
            var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(System.IO.Path.Combine(dir, "Info.json")));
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
    }
}
