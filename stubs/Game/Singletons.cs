// Stand-in for the game's assembly (GameCore.HotUpdate): its singleton base and the settings manager.
namespace GameCore.HotUpdate;

/// <summary>The game's singleton base: the first read of Instance creates it.</summary>
public class BaseSingleton<T> : Il2CppSystem.Object where T : BaseSingleton<T>, new()
{
    private static T? _instance;

    public static bool IsInstanceCreated => _instance != null;

    public static T Instance => _instance ??= new T();
}

/// <summary>The game's settings; only the display language here.</summary>
public class SettingManager : BaseSingleton<SettingManager>
{
    /// <summary>"zh" for Chinese; the host sets it.</summary>
    public string Language = "en";

    public bool IsChinese() => Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
}
