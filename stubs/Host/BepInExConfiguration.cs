// Stand-in for BepInEx.Configuration: a ConfigFile on disk (read when it exists, written with the
// bound entries in BepInEx's format) whose entries raise SettingChanged when their Value is set.
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>A setting file: entries bound by section and key.</summary>
public sealed class ConfigFile
{
    private readonly Dictionary<(string, string), string> _read = new();
    private readonly List<ConfigEntryBase> _entries = new();

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath)) return;
        var section = "";
        foreach (var raw in File.ReadAllLines(configPath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                _read[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
        }
    }

    public string ConfigFilePath { get; }

    /// <summary>The bound entry under section and key.</summary>
    public ConfigEntryBase this[string section, string key] =>
        _entries.First(e => e.Definition.Section == section && e.Definition.Key == key);

    /// <summary>Binds an entry: the file's value when it has one, else the default; then writes the file.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
    {
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
        if (_read.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
        _entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>Writes every bound entry to the file.</summary>
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var group in _entries.GroupBy(e => e.Definition.Section))
        {
            text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
            foreach (var entry in group)
            {
                if (entry.Description?.Description is { Length: > 0 } description)
                    foreach (var line in description.Split('\n')) text.Append("## ").AppendLine(line);
                text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(entry.DefaultValue));
                text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
}

/// <summary>An entry's section and key.</summary>
public sealed record ConfigDefinition(string Section, string Key);

/// <summary>An entry's description (its acceptable values and tags are taken, not kept).</summary>
public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags) =>
        Description = description;

    public string Description { get; }
}

/// <summary>Values an entry accepts.</summary>
public abstract class AcceptableValueBase;

/// <summary>A range of values.</summary>
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) { }
}

/// <summary>An entry of any type.</summary>
public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription? description)
{
    public ConfigFile ConfigFile { get; } = file;
    public ConfigDefinition Definition { get; } = definition;
    public Type SettingType { get; } = settingType;
    public object? DefaultValue { get; } = defaultValue;
    public ConfigDescription? Description { get; } = description;

    /// <summary>Raised whenever Value is set.</summary>
    public event EventHandler? SettingChanged;

    public abstract object? BoxedValue { get; set; }

    public string GetSerializedValue() => Serialize(BoxedValue);

    /// <summary>Sets the value from its text in the file.</summary>
    public void SetSerializedValue(string value) =>
        BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);

    internal static string Serialize(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    protected void OnSettingChanged()
    {
        ConfigFile.Save();
        SettingChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>A typed entry; setting Value saves the file and raises SettingChanged.</summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
        : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            OnSettingChanged();
        }
    }

    public override object? BoxedValue { get => Value; set => Value = (T)value!; }
}
