// Stand-in for Visual Studio: theme colours (VSColorTheme, EnvironmentColors, ThemeResourceKey)
// from a light and a dark colour table; the host switches between them.
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.StandIn;

namespace Microsoft.VisualStudio.Shell
{
    public enum ThemeResourceKeyType
    {
        ForegroundColor = 0,
        BackgroundColor = 1,
        ForegroundBrush = 2,
        BackgroundBrush = 3
    }

    /// <summary>
    /// Names one colour of the theme; a brush key and a colour key of the same name give the same
    /// colour.
    /// </summary>
    public sealed class ThemeResourceKey
    {
        public ThemeResourceKey(Guid category, string name, ThemeResourceKeyType keyType)
        {
            Category = category;
            Name = name;
            KeyType = keyType;
        }

        public Guid Category { get; }
        public string Name { get; }
        public ThemeResourceKeyType KeyType { get; }

        public override string ToString() => $"{Name} ({KeyType})";
    }
}

namespace Microsoft.VisualStudio.PlatformUI
{
    public static class VSColorTheme
    {
        /// <summary>
        /// ARGB of each colour in the light and in the dark theme.
        /// </summary>
        private static readonly Dictionary<string, uint[]> Table = new Dictionary<string, uint[]>
        {
            { "ToolWindowBackground", new uint[] { 0xFFF5F5F5, 0xFF252526 } },
            { "ToolWindowText", new uint[] { 0xFF1E1E1E, 0xFFF1F1F1 } },
            { "ToolWindowBorder", new uint[] { 0xFFCCCEDB, 0xFF3F3F46 } },
            { "ButtonText", new uint[] { 0xFF1E1E1E, 0xFFF1F1F1 } },
            { "ComboBoxBackground", new uint[] { 0xFFFFFFFF, 0xFF333337 } },
            { "ComboBoxBorder", new uint[] { 0xFFCCCEDB, 0xFF434346 } },
            { "ComboBoxDisabledBackground", new uint[] { 0xFFF5F5F5, 0xFF2D2D30 } },
            { "ComboBoxDisabledBorder", new uint[] { 0xFFCCCEDB, 0xFF434346 } },
            { "ComboBoxDisabledGlyph", new uint[] { 0xFFA2A4A5, 0xFF656565 } },
            { "ComboBoxDisabledText", new uint[] { 0xFFA2A4A5, 0xFF656565 } },
            { "ComboBoxFocusedBorder", new uint[] { 0xFF007ACC, 0xFF007ACC } },
            { "ComboBoxGlyph", new uint[] { 0xFF717171, 0xFF999999 } },
            { "ComboBoxMouseOverBackgroundBegin", new uint[] { 0xFFE0E3E6, 0xFF3F3F46 } },
            { "ComboBoxText", new uint[] { 0xFF1E1E1E, 0xFFF1F1F1 } },
            { "ControlLinkText", new uint[] { 0xFF0E70C0, 0xFF3399FF } },
            { "ScrollBarBackground", new uint[] { 0xFFF5F5F5, 0xFF3E3E42 } },
            { "ScrollBarThumbBackground", new uint[] { 0xFFC2C3C9, 0xFF686868 } },
            { "ScrollBarThumbBorder", new uint[] { 0xFFC2C3C9, 0xFF686868 } },
            { "ScrollBarThumbMouseOverBackground", new uint[] { 0xFF686868, 0xFF9E9E9E } },
            { "ScrollBarThumbMouseOverBorder", new uint[] { 0xFF686868, 0xFF9E9E9E } },
            { "ScrollBarThumbPressedBackground", new uint[] { 0xFF5B5B5B, 0xFFEFEBEF } },
            { "ToolboxDivider", new uint[] { 0xFFCCCEDB, 0xFF3F3F46 } },
            { "ToolTip", new uint[] { 0xFFF6F6F6, 0xFF424245 } },
            { "ToolTipText", new uint[] { 0xFF1E1E1E, 0xFFF1F1F1 } },
            { "MainWindowActiveDefaultBorder", new uint[] { 0xFF9B9FB9, 0xFF007ACC } },
            { "VizSurfaceGoldMedium", new uint[] { 0xFFE6A700, 0xFFE6A700 } },
            { "VizSurfaceRedDark", new uint[] { 0xFFC50500, 0xFFC50500 } },
        };

        /// <summary>
        /// The colour of the key in the host's current theme; an unknown key throws.
        /// </summary>
        public static Color GetThemedColor(ThemeResourceKey themeResourceKey)
        {
            // Only the key's Name picks the colour here, and Category and KeyType are ignored.
            // Only two themes exist, chosen by VisualStudioHost.Current.IsDarkTheme, and the light
            // one is used when there is no host. In Visual Studio the colour comes from the active
            // theme, looked up by both category and name.
            if (!Table.TryGetValue(themeResourceKey.Name, out var colors))
            {
                throw new KeyNotFoundException($"No theme colour named {themeResourceKey.Name}.");
            }
            bool dark = VisualStudioHost.Current?.IsDarkTheme ?? false;
            return Color.FromArgb(unchecked((int)colors[dark ? 1 : 0]));
        }
    }

    public static class EnvironmentColors
    {
        private static readonly Guid Category = new Guid("624ED9C3-BDFD-41FA-96C3-7C824EA32E3D");

        private static ThemeResourceKey Brush(string name) => new ThemeResourceKey(Category, name, ThemeResourceKeyType.BackgroundBrush);

        private static ThemeResourceKey Color(string name) => new ThemeResourceKey(Category, name, ThemeResourceKeyType.BackgroundColor);

        public static ThemeResourceKey ButtonTextBrushKey { get; } = Brush("ButtonText");
        public static ThemeResourceKey ComboBoxBackgroundBrushKey { get; } = Brush("ComboBoxBackground");
        public static ThemeResourceKey ComboBoxBorderBrushKey { get; } = Brush("ComboBoxBorder");
        public static ThemeResourceKey ComboBoxDisabledBackgroundBrushKey { get; } = Brush("ComboBoxDisabledBackground");
        public static ThemeResourceKey ComboBoxDisabledBorderBrushKey { get; } = Brush("ComboBoxDisabledBorder");
        public static ThemeResourceKey ComboBoxDisabledGlyphBrushKey { get; } = Brush("ComboBoxDisabledGlyph");
        public static ThemeResourceKey ComboBoxDisabledTextBrushKey { get; } = Brush("ComboBoxDisabledText");
        public static ThemeResourceKey ComboBoxFocusedBorderBrushKey { get; } = Brush("ComboBoxFocusedBorder");
        public static ThemeResourceKey ComboBoxGlyphBrushKey { get; } = Brush("ComboBoxGlyph");
        public static ThemeResourceKey ComboBoxMouseOverBackgroundBeginBrushKey { get; } = Brush("ComboBoxMouseOverBackgroundBegin");
        public static ThemeResourceKey ComboBoxTextBrushKey { get; } = Brush("ComboBoxText");
        public static ThemeResourceKey ControlLinkTextBrushKey { get; } = Brush("ControlLinkText");
        public static ThemeResourceKey ScrollBarBackgroundBrushKey { get; } = Brush("ScrollBarBackground");
        public static ThemeResourceKey ScrollBarThumbBackgroundBrushKey { get; } = Brush("ScrollBarThumbBackground");
        public static ThemeResourceKey ScrollBarThumbBorderBrushKey { get; } = Brush("ScrollBarThumbBorder");
        public static ThemeResourceKey ScrollBarThumbMouseOverBackgroundBrushKey { get; } = Brush("ScrollBarThumbMouseOverBackground");
        public static ThemeResourceKey ScrollBarThumbMouseOverBorderBrushKey { get; } = Brush("ScrollBarThumbMouseOverBorder");
        public static ThemeResourceKey ScrollBarThumbPressedBackgroundBrushKey { get; } = Brush("ScrollBarThumbPressedBackground");
        public static ThemeResourceKey ToolboxDividerBrushKey { get; } = Brush("ToolboxDivider");
        public static ThemeResourceKey ToolTipBrushKey { get; } = Brush("ToolTip");
        public static ThemeResourceKey ToolTipTextBrushKey { get; } = Brush("ToolTipText");
        public static ThemeResourceKey ToolWindowBackgroundBrushKey { get; } = Brush("ToolWindowBackground");
        public static ThemeResourceKey ToolWindowBackgroundColorKey { get; } = Color("ToolWindowBackground");
        public static ThemeResourceKey ToolWindowBorderBrushKey { get; } = Brush("ToolWindowBorder");
        public static ThemeResourceKey ToolWindowTextBrushKey { get; } = Brush("ToolWindowText");
        public static ThemeResourceKey MainWindowActiveDefaultBorderColorKey { get; } = Color("MainWindowActiveDefaultBorder");
        public static ThemeResourceKey VizSurfaceGoldMediumColorKey { get; } = Color("VizSurfaceGoldMedium");
        public static ThemeResourceKey VizSurfaceRedDarkColorKey { get; } = Color("VizSurfaceRedDark");
    }
}
