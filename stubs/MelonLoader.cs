// Stand-in for MelonLoader: the mod base class and its lifecycle methods, the logger (to standard
// output), preferences kept in UserData/MelonPreferences.cfg, and the attributes MelonLoader reads.
// The program that hosts the mod plays MelonLoader's part in calling the lifecycle.
using System.Globalization;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The download link is thrown away and the attribute has no property for it, unlike
        /// MelonLoader's attribute, which keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>
    /// The stub ignores both constructor arguments and keeps neither, so nothing can read which
    /// game a melon names. MelonLoader's attribute keeps them as Developer and Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>Without a developer and name, the melon is for any game.</summary>
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    /// <summary>Marks a class to be registered with the IL2CPP domain when the mod loads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterTypeInIl2CppAttribute : Attribute { }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;

        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(
            (GetType().Assembly.GetCustomAttributes(typeof(MelonInfoAttribute), false).FirstOrDefault() as MelonInfoAttribute)?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Write(null, "", txt);
        public static void Warning(string txt) => Write(null, "[WARNING] ", txt);
        public static void Error(string txt) => Write(null, "[ERROR] ", txt);

        private static void Write(string source, string level, string txt)
        {
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] {(source != null ? $"[{source}] " : "")}{level}{txt}";
            lock (Console.Out) Console.WriteLine(line);
        }

        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string txt) => Write(_name, "", txt);
            public void Warning(string txt) => Write(_name, "[WARNING] ", txt);
            public void Error(string txt) => Write(_name, "[ERROR] ", txt);
        }
    }

    /// <summary>Every category and entry, saved to UserData/MelonPreferences.cfg whenever one changes.</summary>
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, Dictionary<string, string>> _file;

        public static string FilePath => Path.Combine("UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier));
            return category;
        }

        /// <summary>The saved text of an entry, if the file has one.</summary>
        internal static string Saved(string category, string entry)
        {
            _file ??= Read();
            return _file.TryGetValue(category, out var entries) && entries.TryGetValue(entry, out var value) ? value : null;
        }

        private static Dictionary<string, Dictionary<string, string>> Read()
        {
            var file = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return file;
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) file[line[1..^1]] = current = new Dictionary<string, string>();
                else if (current != null && line.IndexOf('=') is var eq and > 0) current[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
            return file;
        }

        public static void Save()
        {
            Directory.CreateDirectory("UserData");
            using var w = new StreamWriter(FilePath);
            foreach (var category in Categories)
            {
                w.WriteLine($"[{category.Identifier}]");
                foreach (var entry in category.Entries)
                {
                    if (!string.IsNullOrEmpty(entry.Description)) w.WriteLine($"# {entry.Description}");
                    w.WriteLine($"{entry.Identifier} = {entry.Text}");
                }
                w.WriteLine();
            }
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        /// <summary>
        /// display_name is ignored and stored nowhere, whereas MelonLoader keeps it as the entry's
        /// DisplayName.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, description);
            var saved = MelonPreferences.Saved(Identifier, identifier);
            if (saved != null && MelonPreferences_Entry<T>.TryParse(saved, out var value)) entry.Load(value);
            Entries.Add(entry);
            MelonPreferences.Save();
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected init; }
        public string Description { get; protected init; }
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;

        internal MelonPreferences_Entry(string identifier, T value, string description)
        {
            Identifier = identifier;
            Description = description;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                MelonPreferences.Save();
            }
        }

        internal void Load(T value) => _value = value;

        internal override string Text => _value switch
        {
            string s => $"\"{s}\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => _value?.ToString() ?? "",
        };

        internal static bool TryParse(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T) == typeof(string)) value = (T)(object)text.Trim('"');
                else if (typeof(T) == typeof(bool)) value = (T)(object)bool.Parse(text);
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException) { return false; }
        }
    }
}
