// Stand-in for BepInEx, the plugin loader: the plugin attribute, the plugin base class, its logger
// and its config file, as the plugin calls them.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The config file lies under the game's folder, the one the process runs in.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level}:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// An INI-like file of "[Section]" headers and "Key = Value" lines; "#" starts a comment.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private (DateTime, long) _stamp;
        private string _lastSection;

        public ConfigFile(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Refresh();
        }

        /// <summary>
        /// A key missing from the file is written to it with its default and description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string name = section + "." + key;
            if (!_values.ContainsKey(name))
            {
                string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                string header = section == _lastSection ? "" : $"[{section}]\n\n";
                File.AppendAllText(_path, $"{header}## {description}\n{key} = {text}\n\n");
                _lastSection = section;
                _values[name] = text;
                _stamp = Stamp();
            }

            return new ConfigEntry<T>(this, name, defaultValue);
        }

        /// <summary>
        /// Reads the file again when it changed on disk since the last read.
        /// </summary>
        internal void Refresh()
        {
            if (!File.Exists(_path) || Stamp() == _stamp)
            {
                return;
            }

            _stamp = Stamp();
            _values.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }

            _lastSection = section;
        }

        /// <summary>
        /// The length too, because two writes within one tick of the file system's clock share
        /// their time.
        /// </summary>
        private (DateTime, long) Stamp()
        {
            FileInfo info = new FileInfo(_path);
            return (info.LastWriteTimeUtc, info.Length);
        }

        internal bool TryGetText(string name, out string text)
        {
            Refresh();
            return _values.TryGetValue(name, out text);
        }

        internal void SetText(string name, object value)
        {
            Refresh();
            _values[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _name;
        private readonly T _defaultValue;

        internal ConfigEntry(ConfigFile file, string name, T defaultValue)
        {
            _file = file;
            _name = name;
            _defaultValue = defaultValue;
        }

        /// <summary>
        /// Read from the file as it is now, so an edit on disk applies at once. A set value holds
        /// until the file changes.
        /// </summary>
        public T Value
        {
            get { return _file.TryGetText(_name, out string text) ? Parse(text) : _defaultValue; }
            set { _file.SetText(_name, value); }
        }

        /// <summary>
        /// bool, int and float in the invariant culture, enums by name; an unreadable value gives
        /// the default.
        /// </summary>
        private T Parse(string text)
        {
            try
            {
                return typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return _defaultValue;
            }
        }
    }
}
