// Stand-in for ControlzEx's theme manager (ControlzEx.Theming): Light/Dark base schemes with a few accents.
using System.Collections.ObjectModel;
using System.Windows;

namespace ControlzEx.Theming;

public class Theme
{
    public Theme(string name, string displayName, string baseColorScheme, string colorScheme)
    {
        Name = name;
        DisplayName = displayName;
        BaseColorScheme = baseColorScheme;
        ColorScheme = colorScheme;
    }

    /// <summary>"Base.Accent", e.g. "Dark.Blue".</summary>
    public string Name { get; }

    public string DisplayName { get; }

    public string BaseColorScheme { get; }

    public string ColorScheme { get; }

    public override string ToString() => DisplayName;
}

/// <summary>Knows the themes and which one was last chosen (it applies no resources: the stand-in has none).</summary>
public class ThemeManager
{
    private static readonly string[] BaseColorSchemes = { "Light", "Dark" };
    private static readonly string[] ColorSchemes = { "Blue", "Green", "Orange", "Purple", "Red", "Steel" };

    private Theme _current;

    public ThemeManager()
    {
        Themes = new ReadOnlyObservableCollection<Theme>(new ObservableCollection<Theme>(
            BaseColorSchemes.SelectMany(b => ColorSchemes.Select(c => new Theme($"{b}.{c}", $"{c} ({b})", b, c)))));
        _current = Themes[0];
    }

    public static ThemeManager Current { get; } = new();

    public ReadOnlyObservableCollection<Theme> Themes { get; }

    public Theme? GetTheme(string name) => Themes.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the last theme chosen (Light.Blue at first), whatever app is; ControlzEx detects the
    /// theme from the app's resources.
    /// </summary>
    public Theme DetectTheme(Application? app) => _current;

    /// <summary>
    /// Only records the choice; ControlzEx also applies the theme's resources.
    /// </summary>
    public Theme ChangeTheme(Application? app, string themeName, bool highContrast = false)
        => _current = GetTheme(themeName) ?? throw new ArgumentException($"No theme is named '{themeName}'.", nameof(themeName));
}
