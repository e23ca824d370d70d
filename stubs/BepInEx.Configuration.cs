// Stand-in for BepInEx's configuration: a working .cfg file of [Section] / "## description" / "Key = value".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed record ConfigDefinition(string Section, string Key);

public abstract class AcceptableValueBase
{
    public abstract bool IsValid(object value);
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
    public T[] AcceptableValues { get; }
    public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
        (Description, AcceptableValues) = (description, acceptableValues);
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description) =>
        (ConfigFile, Definition, Description) = (file, definition, description);
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public abstract string GetSerializedValue();
    public abstract void SetSerializedValue(string value);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, description) => value = defaultValue;

    public T Value
    {
        get => value;
        set
        {
            // A value outside the acceptable ones is refused: the entry keeps what it had.
            if (Description?.AcceptableValues?.IsValid(value) == false) return;
            if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
            this.value = value;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override string GetSerializedValue() =>
        value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    public override void SetSerializedValue(string text)
    {
        try { Value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture); }
        catch (FormatException) { }
    }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> inFile = new();

    public ConfigFile(string path, bool saveOnInit)
    {
        ConfigFilePath = path;
        if (File.Exists(path))
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    inFile[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        // The file's value is taken before the entry is registered, so reading it is not a change.
        if (inFile.TryGetValue(definition, out var text)) entry.SetSerializedValue(text);
        entries[definition] = entry;
        if (SaveOnConfigSet) Save();
        return entry;
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        if (!entries.TryGetValue(entry.Definition, out var bound) || bound != entry) return;
        if (SaveOnConfigSet) Save();
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }

    public void Save()
    {
        var text = new StringBuilder();
        // Only bound entries are written, so values read from the file for settings nobody bound
        // are lost on save. BepInEx keeps such orphaned entries and also writes setting-type,
        // default and acceptable-value comment lines, which this stub leaves out.
        foreach (var section in entries.Values.GroupBy(e => e.Definition.Section))
        {
            text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
            foreach (var entry in section)
            {
                if (!string.IsNullOrEmpty(entry.Description?.Description)) text.Append("## ").AppendLine(entry.Description.Description);
                text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
            }
        }
        var folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
