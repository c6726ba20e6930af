// Stand-in for BepInEx's configuration (BepInEx.Configuration): a plain replacement so the plugin runs here.
// A ConfigFile reads the plugin's .cfg ([Section] then "Key = value" lines), answers Bind with the saved
// value or the default, clamped to the acceptable range, and rewrites the file after each change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    readonly BepInPlugin owner;
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    // Values read from the file, kept for keys not bound yet so a rewrite does not lose them.
    readonly Dictionary<(string Section, string Key), string> saved = new Dictionary<(string, string), string>();

    public ConfigFile(string configPath, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = configPath;
        owner = ownerMetadata;
        if (!File.Exists(configPath))
        {
            return;
        }
        string section = "";
        foreach (string raw in File.ReadAllLines(configPath))
        {
            string line = raw.Trim();
            if (line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals > 0)
            {
                saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
        if (existing != null)
        {
            return (ConfigEntry<T>)existing;
        }
        ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
        if (saved.TryGetValue((section, key), out string text))
        {
            try
            {
                entry.BoxedValue = Parse(text, typeof(T));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // An unreadable saved value leaves the default in place, as the host does.
            }
        }
        entries.Add(entry);
        Save();
        return entry;
    }

    public void Save()
    {
        StringBuilder text = new StringBuilder();
        text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
        text.AppendLine($"## Plugin GUID: {owner.GUID}");
        IEnumerable<string> sections = entries.Select(e => e.Section).Concat(saved.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.AppendLine().AppendLine($"[{section}]");
            foreach (ConfigEntryBase entry in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                text.AppendLine();
                text.AppendLine($"## {entry.Description.Description}");
                text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                text.AppendLine($"# Default value: {Format(entry.DefaultValue)}");
                if (entry.Description.AcceptableValues != null)
                {
                    text.AppendLine($"# {entry.Description.AcceptableValues.ToDescriptionString()}");
                }
                if (entry.SettingType.IsEnum)
                {
                    text.AppendLine($"# Acceptable values: {string.Join(", ", Enum.GetNames(entry.SettingType))}");
                }
                text.AppendLine($"{entry.Key} = {Format(entry.BoxedValue)}");
            }
            foreach (var orphan in saved.Where(s => s.Key.Section == section && !entries.Any(e => e.Section == section && e.Key == s.Key.Key)))
            {
                text.AppendLine().AppendLine($"{orphan.Key.Key} = {orphan.Value}");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(true));
    }

    static object Parse(string text, Type type)
    {
        if (type == typeof(string))
        {
            // This stub returns the saved text as written, while BepInEx's own string converter
            // also unescapes backslash sequences such as \n.
            return text;
        }
        if (type.IsEnum)
        {
            return Enum.Parse(type, text, true);
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    internal static string Format(object value) => value switch
    {
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public ConfigDescription Description { get; }
    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;

    internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        : base(configFile, section, key, typeof(T), defaultValue, description)
    {
        value = Clamp(defaultValue);
    }

    // Setting a value clamps it and saves the file, as the host's SaveOnConfigSet does.
    public T Value
    {
        get => value;
        set
        {
            this.value = Clamp(value);
            ConfigFile.Save();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    T Clamp(T candidate) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(candidate) : candidate;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// This stub does not check the bounds, while BepInEx's AcceptableValueRange throws
    /// ArgumentException unless minValue is lower than maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }
        if (MaxValue.CompareTo(value) < 0)
        {
            return MaxValue;
        }
        return value;
    }

    public override string ToDescriptionString() =>
        $"Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
}
