// Stand-in for BepInEx's config file: a real file in BepInEx's layout (sections, descriptions,
// "Key = value"). Bind gives the saved value when the file has one, else writes the default, and
// every change is saved, so values survive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly BepInPlugin owner;
    private readonly List<ConfigEntryBase> entries = new();

    // What the file held, by section and key, kept for keys not bound (yet) too.
    private readonly Dictionary<(string, string), string> saved = new();

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = configPath;
        owner = ownerMetadata;
        if (File.Exists(configPath))
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
        if (saved.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
        entries.Add(entry);
        Save();
        return entry;
    }

    internal void Save()
    {
        foreach (ConfigEntryBase e in entries) saved[(e.Section, e.Key)] = e.GetSerializedValue();
        var sb = new StringBuilder();
        if (owner != null)
            sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
              .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
        foreach (string section in saved.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
        {
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var kv in saved.Where(kv => kv.Key.Item1 == section))
            {
                ConfigEntryBase e = entries.FirstOrDefault(x => x.Section == section && x.Key == kv.Key.Item2);
                if (e != null)
                {
                    foreach (string d in e.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                }
                sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file;
        Section = section;
        Key = key;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }

    public string Section { get; }

    public string Key { get; }

    public object DefaultValue { get; }

    public ConfigDescription Description { get; }

    public abstract Type SettingType { get; }

    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => Write(BoxedValue);

    // A value the setting's type can't read leaves the setting as it was.
    public void SetSerializedValue(string value)
    {
        try
        {
            // Values are converted with Convert.ChangeType and a failure is dropped silently,
            // where BepInEx converts through its TOML type converter and logs a warning.
            BoxedValue = SettingType == typeof(string) ? value : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
        {
        }
    }

    internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : base(file, section, key, defaultValue, description)
    {
        value = Clamp(defaultValue);
    }

    public T Value
    {
        get => value;
        // Every set saves the file, even when the value did not change; BepInEx returns early on
        // an equal value and raises SettingChanged otherwise.
        set
        {
            this.value = Clamp(value);
            ConfigFile.Save();
        }
    }

    public override Type SettingType => typeof(T);

    public override object BoxedValue { get => value; set => this.value = Clamp((T)value); }

    private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? "";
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
    /// Nothing checks that MinValue is below MaxValue here; BepInEx's constructor throws
    /// ArgumentException when it is not.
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
        var v = (T)value;
        return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    }

    public override string ToDescriptionString() => "Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
}
