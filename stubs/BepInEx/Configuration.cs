// Stand-in for BepInEx's configuration (BepInEx.Configuration): a plug-in's settings file,
// read on the first Bind and written back after every Bind and every change of a value. The
// file is plain text: "[Section]" headers, "## description" and "# Setting type"/"# Default
// value" comment lines, and "Key = Value" lines. Lines of settings nobody bound (yet) are kept.
// A file that can't be read, or holds a line or value that doesn't parse, makes Bind (and
// Reload) throw, and is then never overwritten.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its section and key.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) &&
            string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>One bound setting, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract object BoxedDefault { get; }

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            Description = description;
        }

        /// <summary>Takes a value read from the file; true when it differs from the current one.</summary>
        internal abstract bool Take(object value);
        internal abstract void RaiseChanged();
    }

    /// <summary>One bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T DefaultValue { get; }

        /// <summary>Raised after the value changed, by code or by a reload of the file.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), description)
        {
            DefaultValue = Clean(defaultValue);
            _value = DefaultValue;
        }

        /// <summary>The current value; setting a new one writes the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clean(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                RaiseChanged();
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        internal override object BoxedDefault => DefaultValue;

        internal override bool Take(object value)
        {
            var typed = Clean((T)value);
            if (EqualityComparer<T>.Default.Equals(_value, typed)) return false;
            _value = typed;
            return true;
        }

        internal override void RaiseChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        // A string setting is never null, so it can always be written.
        private static T Clean(T value) => value == null && typeof(T) == typeof(string) ? (T)(object)"" : value;
    }

    /// <summary>A plug-in's settings file.</summary>
    public class ConfigFile
    {
        /// <summary>A "Key = Value" line of the file that no entry is bound to (yet).</summary>
        private sealed class Unbound
        {
            public ConfigDefinition Definition;
            public string Text;
            public List<string> Comments;
        }

        private readonly object _gate = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private List<Unbound> _unbound = new List<Unbound>();
        private readonly BepInPlugin _owner;
        private bool _loaded;

        /// <summary>The full path of the settings file.</summary>
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath) : this(configPath, null) { }

        /// <summary>A settings file for a plug-in, named in the file's first lines. Nothing is read yet.</summary>
        public ConfigFile(string configPath, BepInPlugin owner)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentException("no path for the settings file", nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
        }

        /// <summary>
        /// The setting at section and key: its value from the file if the file has one, else the
        /// default. The file is read on the first call and written back after every call.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            CheckName(section, "section");
            CheckName(key, "key");
            if (!ValueText.Supported(typeof(T)))
                throw new NotSupportedException("settings of type " + typeof(T).Name + " are not supported");
            var definition = new ConfigDefinition(section, key);
            lock (_gate)
            {
                var existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (existing != null)
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException(definition + " is already bound as " + existing.SettingType.Name + " in " + ConfigFilePath);
                }

                EnsureLoaded();
                var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                var line = _unbound.FirstOrDefault(u => u.Definition.Equals(definition));
                if (line != null)
                {
                    object value;
                    if (!ValueText.TryRead(line.Text, typeof(T), out value))
                        throw new InvalidDataException("The setting " + definition + " in " + ConfigFilePath + " is \"" + line.Text +
                                                       "\", which is not a valid " + typeof(T).Name + ".");
                    entry.Take(value);
                    _unbound.Remove(line);
                }
                _entries.Add(entry);
                WriteFile();
                return entry;
            }
        }

        /// <summary>The entry bound at section and key, if there is one of that type.</summary>
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            var definition = new ConfigDefinition(section, key);
            lock (_gate)
                entry = _entries.FirstOrDefault(e => e.Definition.Equals(definition)) as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Writes every setting to the file (reading it first if nothing was bound yet).</summary>
        public void Save()
        {
            lock (_gate)
            {
                EnsureLoaded();
                WriteFile();
            }
        }

        /// <summary>
        /// Reads the file again: bound settings take the file's values (raising SettingChanged for
        /// each one that changed), settings missing from the file keep theirs.
        /// </summary>
        public void Reload()
        {
            var changed = new List<ConfigEntryBase>();
            lock (_gate)
            {
                var lines = ReadFile();
                var values = new List<KeyValuePair<ConfigEntryBase, object>>();
                var unbound = new List<Unbound>();
                // Every value is checked before any is taken, so a bad file changes nothing.
                foreach (var line in lines)
                {
                    var entry = _entries.FirstOrDefault(e => e.Definition.Equals(line.Definition));
                    if (entry == null) { unbound.Add(line); continue; }
                    object value;
                    if (!ValueText.TryRead(line.Text, entry.SettingType, out value))
                        throw new InvalidDataException("The setting " + line.Definition + " in " + ConfigFilePath + " is \"" + line.Text +
                                                       "\", which is not a valid " + entry.SettingType.Name + ".");
                    values.Add(new KeyValuePair<ConfigEntryBase, object>(entry, value));
                }
                _unbound = unbound;
                _loaded = true;
                foreach (var pair in values)
                    if (pair.Key.Take(pair.Value) && !changed.Contains(pair.Key)) changed.Add(pair.Key);
            }
            foreach (var entry in changed) entry.RaiseChanged();
        }

        private static void CheckName(string name, string what)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Trim() != name || name.IndexOfAny(new[] { '=', '[', ']', '\n', '\r' }) >= 0 ||
                name.StartsWith("#", StringComparison.Ordinal))
                throw new ArgumentException("\"" + name + "\" can't be a setting's " + what);
        }

        private void EnsureLoaded()
        {
            if (_loaded) return;
            // Marked as read only once it was read, so a file that failed keeps failing (and is
            // never overwritten) instead of being replaced by defaults.
            _unbound = ReadFile();
            _loaded = true;
        }

        /// <summary>The file's "Key = Value" lines; none when there is no file yet.</summary>
        private List<Unbound> ReadFile()
        {
            string[] lines;
            try
            {
                if (!File.Exists(ConfigFilePath)) return new List<Unbound>();
                lines = File.ReadAllLines(ConfigFilePath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new IOException("Could not read " + ConfigFilePath + ": " + e.Message, e);
            }

            var found = new List<Unbound>();
            var comments = new List<string>();
            string section = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) { comments.Clear(); continue; }
                if (line.StartsWith("#", StringComparison.Ordinal)) { comments.Add(line); continue; }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    if (section.Length == 0) throw Bad(i, "a section header without a name");
                    comments.Clear();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) throw Bad(i, "neither a [Section] header nor a Key = Value line");
                if (section == null) throw Bad(i, "a setting before the first [Section] header");
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                found.RemoveAll(u => u.Definition.Equals(definition));
                found.Add(new Unbound { Definition = definition, Text = line.Substring(equals + 1).Trim(), Comments = comments.ToList() });
                comments.Clear();
            }
            return found;

            InvalidDataException Bad(int index, string what) =>
                new InvalidDataException(ConfigFilePath + " line " + (index + 1) + " is " + what + ": \"" + lines[index].Trim() + "\"");
        }

        private void WriteFile()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file of " + _owner.Name + " " + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }
            var sections = _entries.Select(e => e.Definition.Section).Concat(_unbound.Select(u => u.Definition.Section)).Distinct().ToList();
            foreach (var section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description))
                        foreach (var line in entry.Description.Replace("\r\n", "\n").Split('\n'))
                            text.AppendLine(("## " + line).TrimEnd());
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine(("# Default value: " + ValueText.Write(entry.BoxedDefault)).TrimEnd());
                    text.AppendLine((entry.Definition.Key + " = " + ValueText.Write(entry.BoxedValue)).TrimEnd());
                    text.AppendLine();
                }
                foreach (var line in _unbound.Where(u => u.Definition.Section == section))
                {
                    foreach (var comment in line.Comments) text.AppendLine(comment);
                    text.AppendLine((line.Definition.Key + " = " + line.Text).TrimEnd());
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Written beside the file and moved over it, so a reader never sees half a file.
            string temporary = ConfigFilePath + ".tmp";
            File.WriteAllText(temporary, text.ToString().TrimEnd() + Environment.NewLine);
            File.Move(temporary, ConfigFilePath, true);
        }
    }

    /// <summary>How each supported type of setting is written in the file and read back.</summary>
    internal static class ValueText
    {
        public static bool Supported(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string);

        public static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case string s: return Escape(s);
                default: return "";
            }
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out var b)) return false;
                value = b;
            }
            else if (type == typeof(int))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return false;
                value = i;
            }
            else if (type == typeof(float))
            {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return false;
                value = f;
            }
            else if (type == typeof(string)) value = Unescape(text);
            else return false;
            return true;
        }

        // A value stays on its one line: backslashes and line breaks are written as \\, \n, \r.
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var text = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[i + 1];
                    if (next == '\\') { text.Append('\\'); i++; continue; }
                    if (next == 'n') { text.Append('\n'); i++; continue; }
                    if (next == 'r') { text.Append('\r'); i++; continue; }
                }
                text.Append(c);
            }
            return text.ToString();
        }
    }
}
