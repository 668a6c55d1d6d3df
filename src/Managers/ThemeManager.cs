/*
 * Pushes the IDE's current colours, font and theme kind into a WebView2 page as body attributes
 * and CSS custom properties, and pushes them again whenever the shell broadcasts a theme change.
 * The constructor subscribes to shell broadcasts and applies the theme once; Dispose unsubscribes
 * using the cookie saved at that point. The style string is assembled from scrollbar colours, four
 * generated colour scales, a fixed key table and zero widths, followed by a few extra entries.
 * GetQueryString separately builds a URL query carrying the theme kind and the background and
 * foreground colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Web.WebView2.Core;
using WellaVik.Enums;
using WellaVik.Utils;
using Color = System.Drawing.Color;

namespace WellaVik.Managers
{
    public class ThemeManager : IVsBroadcastMessageEvents, IDisposable
    {
        /// <summary>
        /// Every script goes to this webview; _platform is interpolated directly into the quoted
        /// data-platform script.
        /// </summary>
        private readonly CoreWebView2 _webView;
        private readonly string _platform;
        /// <summary>
        /// Set by AdviseBroadcastMessages, this is the only handle Dispose has for unsubscribing.
        /// </summary>
        private uint _cookie;

        /// <summary>
        /// Each key becomes a CSS variable by replacing dots with dashes, e.g.
        /// "Button.startBorderColor" becomes "--Button-startBorderColor", and a null value is
        /// emitted as "transparent". Keys must stay distinct, because a repeated key in this
        /// initializer throws ArgumentException when the manager is constructed.
        /// </summary>
        private readonly Dictionary<string, ThemeResourceKey> colorKeyMappings = new Dictionary<string, ThemeResourceKey>
        {
            { "Button.startBorderColor", EnvironmentColors.ToolWindowBorderBrushKey },
            { "Button.startBackground", EnvironmentColors.ToolWindowBackgroundBrushKey },
            { "Button.endBackground", EnvironmentColors.ToolWindowBackgroundBrushKey },
            { "Button.foreground", EnvironmentColors.ButtonTextBrushKey },
            { "Button.shadowColor", null }, // Transparent
            { "Button.disabledText", EnvironmentColors.ComboBoxDisabledTextBrushKey },
            { "Button.disabledBorderColor", EnvironmentColors.ComboBoxDisabledBorderBrushKey },
            { "Button.focusedBorderColor", EnvironmentColors.ComboBoxFocusedBorderBrushKey },
            { "Button.focusColor", EnvironmentColors.ComboBoxMouseOverBackgroundBeginBrushKey },

            { "Button.default.startBorderColor", EnvironmentColors.ComboBoxBorderBrushKey },
            { "Button.default.startBackground", EnvironmentColors.ToolWindowBackgroundBrushKey },
            { "Button.default.endBackground", EnvironmentColors.ToolWindowBackgroundBrushKey },
            { "Button.default.foreground", EnvironmentColors.ButtonTextBrushKey },
            { "Button.default.focusedBorderColor", EnvironmentColors.ComboBoxFocusedBorderBrushKey },
            { "Button.default.focusColor", EnvironmentColors.ComboBoxMouseOverBackgroundBeginBrushKey },

            { "ComboBox.foreground", EnvironmentColors.ComboBoxTextBrushKey },
            { "ComboBox.background", EnvironmentColors.ComboBoxBackgroundBrushKey },
            { "Component.borderColor", EnvironmentColors.ToolWindowBorderBrushKey },
            { "Component.focusedBorderColor", EnvironmentColors.ComboBoxFocusedBorderBrushKey },
            { "Component.disabledBorderColor", EnvironmentColors.ComboBoxDisabledBorderBrushKey },
            { "Component.focusColor", EnvironmentColors.ComboBoxMouseOverBackgroundBeginBrushKey },

            { "ComboBox.ArrowButton.background", EnvironmentColors.ComboBoxBackgroundBrushKey },
            { "ComboBox.ArrowButton.iconColor", EnvironmentColors.ComboBoxGlyphBrushKey },
            { "ComboBox.disabledForeground", EnvironmentColors.ComboBoxDisabledTextBrushKey },
            { "ComboBox.disabledBackground", EnvironmentColors.ComboBoxDisabledBackgroundBrushKey },
            { "ComboBox.ArrowButton.disabledIconColor", EnvironmentColors.ComboBoxDisabledGlyphBrushKey },

            { "TextArea.background", EnvironmentColors.ToolWindowBackgroundBrushKey },
            { "TextArea.foreground", EnvironmentColors.ToolWindowTextBrushKey },

            { "TextField.background", EnvironmentColors.ToolWindowBackgroundBrushKey },
            { "TextField.foreground", EnvironmentColors.ToolWindowTextBrushKey },
            { "TextField.disabledBackground", EnvironmentColors.ComboBoxDisabledBackgroundBrushKey },

            { "CheckBox.background", EnvironmentColors.ToolWindowBackgroundBrushKey },
            { "CheckBox.disabledText", EnvironmentColors.ComboBoxDisabledTextBrushKey },
            { "CheckBox.border", EnvironmentColors.ToolWindowBorderBrushKey },
            { "CheckBox.foreground", EnvironmentColors.ToolWindowTextBrushKey },

            { "ValidationTooltip.warningBackground", EnvironmentColors.ToolTipBrushKey },
            { "ValidationTooltip.warningBorderColor", EnvironmentColors.ToolTipTextBrushKey },
            { "Hyperlink.linkColor", EnvironmentColors.ControlLinkTextBrushKey },

            { "ToolWindow.Button.hoverBackground", EnvironmentColors.ComboBoxMouseOverBackgroundBeginBrushKey },
            { "MainToolbar.separatorColor", EnvironmentColors.ToolboxDividerBrushKey },
        };

        public ThemeManager(CoreWebView2 webView, string platform)
        {
            // The shell service query and the first webview script both need the UI thread, so
            // construction elsewhere throws.
            ThreadHelper.ThrowIfNotOnUIThread();

            _webView = webView;
            _platform = platform;

            var vsShell = (IVsShell)Package.GetGlobalService(typeof(SVsShell));
            // From here until Dispose, the shell calls OnBroadcastMessage on this object for every
            // broadcast.
            vsShell.AdviseBroadcastMessages(this, out _cookie);

            // Applies the current theme at once instead of waiting for the first change message.
            // The call is not awaited, so the constructor returns before the scripts finish.
            SetWebviewTheme();
        }

        public int OnBroadcastMessage(uint msg, IntPtr wParam, IntPtr lParam)
        {
            const uint WM_THEMECHANGED = 0x031A; // Message sent when the theme changes
            // Only the theme-change message triggers a refresh; every message, handled or not,
            // returns S_OK.
            if (msg == WM_THEMECHANGED)
            {
                SetWebviewTheme();
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Callers cannot await this async void method. Each script starts only after the previous
        /// one completes, so the attributes are set in the listed order.
        /// </summary>
        private async void SetWebviewTheme()
        {
            var theme = GetCurrentTheme();
            var themeKind = IsDarkTheme() ? "dark" : "light";

            await _webView.ExecuteScriptAsync($"document.body.setAttribute('data-platform', '{_platform}')");
            await _webView.ExecuteScriptAsync($"document.body.setAttribute('data-theme', '{theme}')");
            await _webView.ExecuteScriptAsync($"document.body.setAttribute('data-theme-kind', '{themeKind}')");
            // All CSS variables go into the style attribute joined with ";", e.g.
            // "--scrollbar-size: 6px;--scrollbar-radius: 3px;...", so descendants of body inherit
            // them for var() lookups.
            await _webView.ExecuteScriptAsync($"document.body.setAttribute('style', '{string.Join(";", GetCSSVars())}')");
            await _webView.ExecuteScriptAsync($"document.body.setAttribute('data-version', '{Settings.PlatformDetails.LanviFenAiPluginVersion}')");
            await _webView.ExecuteScriptAsync($"document.body.setAttribute('data-env', 'prod')");

            // GetCSSVars runs a second time here, so the logged list is built separately from the
            // one sent to the page.
            Console.WriteLine(string.Join(";\n", GetCSSVars()));
        }

        private string GetCurrentTheme()
        {
            // Always "Default", so data-theme never changes between pushes.
            return "Default";
        }

        private bool IsDarkTheme()
        {
            return Editor.CurrentEditor.IsDarkTheme();
        }

        private List<string> GetCSSVars()
        {
            var font = Editor.CurrentEditor.GetDefaultFont();

            // Groups are concatenated as scrollbar, colour scales, key table, then widths. No
            // variable name repeats across groups or the extras below, so this order only affects
            // the layout of the string.
            var theme = GetScrollBarAsCSS()
                .Concat(GetColorSchemesAsCSS())
                .Concat(GetColorVars())
                .Concat(GetIntVars());


            // Extras appended last are the tool-window background as --code-bg, the select-arrow
            // border, and the editor font with fallbacks. The border turns transparent when the
            // combo box glyph colour equals its background. The font's size number is written as
            // pixels.
            var toMerge = new List<string>
            {
                $"--code-bg: {ColorUtils.Hex(Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ToolWindowBackgroundBrushKey, System.Drawing.Color.Empty))}",
                $"--select-arrow-border: {(Color(EnvironmentColors.ComboBoxBackgroundBrushKey) == Color(EnvironmentColors.ComboBoxGlyphBrushKey) ? "transparent" : Color(EnvironmentColors.ComboBoxBorderBrushKey))}",

                $"font-family: \"{font.Name}\", \"Roboto\", sans-serif",
                $"font-size: {font.Size}px",
            };

            return theme.Concat(toMerge).ToList();
        }

        private List<string> GetScrollBarAsCSS()
        {
            // Size and radius are fixed pixel values; the seven colours come from the theme's
            // scrollbar keys.
            return new List<string>()
            {
                $"--scrollbar-size: 6px",
                $"--scrollbar-radius: 3px",
                $"--scrollbar-bg: {GetScrollBarColor(EnvironmentColors.ScrollBarBackgroundBrushKey)}",
                $"--scrollbar-bg-hover: {GetScrollBarColor(EnvironmentColors.ScrollBarThumbMouseOverBackgroundBrushKey)}",
                $"--scrollbar-handle-border: {GetScrollBarColor(EnvironmentColors.ScrollBarThumbBorderBrushKey)}",
                $"--scrollbar-handle-border-hover: {GetScrollBarColor(EnvironmentColors.ScrollBarThumbMouseOverBorderBrushKey)}",
                $"--scrollbar-handle-bg: {GetScrollBarColor(EnvironmentColors.ScrollBarThumbBackgroundBrushKey)}",
                $"--scrollbar-handle-bg-hover: {GetScrollBarColor(EnvironmentColors.ScrollBarThumbMouseOverBackgroundBrushKey)}",
                $"--scrollbar-handle-bg-active: {GetScrollBarColor(EnvironmentColors.ScrollBarThumbPressedBackgroundBrushKey)}",
            };
        }

        private string GetScrollBarColor(ThemeResourceKey key)
        {
            // The first lookup falls back to fully transparent black (alpha 0), and its result
            // becomes the fallback for a second lookup of the same key.
            var defaultColor = Editor.CurrentEditor.GetThemedColor(key, System.Drawing.Color.FromArgb(0, 0, 0, 0));
            return ColorUtils.Hex(Editor.CurrentEditor.GetThemedColor(key, defaultColor));
        }

        private List<string> GetColorSchemesAsCSS()
        {
            // Original color variables
            var primaryBg = Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ComboBoxBackgroundBrushKey, System.Drawing.Color.Empty);
            var primaryHoverBg = Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ComboBoxBorderBrushKey, System.Drawing.Color.Empty);
            // Primary runs from two steps brighter than the combo box background (300), through
            // the background itself (500), to the border colour (600) and one step darker than it
            // (700), with button text as contrast.
            var primaryScheme = new List<Color>
            {
                // 300, 400, 500, 600, 700, contrastText
                primaryBg.Brighter(2),
                primaryBg.Brighter(),
                primaryBg,
                primaryHoverBg,
                primaryHoverBg.Darker(),
                Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ButtonTextBrushKey, System.Drawing.Color.Empty)
            };

            // Secondary starts from the same combo box background but is symmetric around it, from
            // two steps brighter down to two steps darker, with combo box text as contrast.
            var darkBg = Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ComboBoxBackgroundBrushKey, System.Drawing.Color.Empty);
            var darkScheme = new List<Color>
            {
                // 300, 400, 500, 600, 700, contrastText
                darkBg.Brighter(2),
                darkBg.Brighter(),
                darkBg,
                darkBg.Darker(),
                darkBg.Darker(2),
                Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ComboBoxTextBrushKey, System.Drawing.Color.Empty)
            };

            var lightBg = Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ToolWindowBackgroundBrushKey, System.Drawing.Color.Empty);
            List<Color> lightScheme;
            // The light scale moves away from the tool-window background as the number rises:
            // darker in a light theme, brighter in a dark one. In both, 400 is the background
            // itself and 700 is four steps out.
            if (!IsDarkTheme()) // Is light
            {
                lightScheme = new List<Color>
                {
                    // 300, 400, 500, 600, 700, contrastText
                    lightBg.Brighter(),
                    lightBg,
                    lightBg.Darker(),
                    lightBg.Darker(2),
                    lightBg.Darker(4),
                    Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ToolWindowTextBrushKey, System.Drawing.Color.Empty)
                };
            }
            else // Is dark
            {
                lightScheme = new List<Color>
                {
                    // 300, 400, 500, 600, 700, contrastText
                    lightBg.Darker(),
                    lightBg,
                    lightBg.Brighter(),
                    lightBg.Brighter(2),
                    lightBg.Brighter(4),
                    Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ToolWindowTextBrushKey, System.Drawing.Color.Empty)
                };
            }

            // Each channel is mirrored as 255 minus its value, e.g. (30, 30, 30) becomes (225,
            // 225, 225). The three-argument FromArgb makes every result fully opaque, so any
            // source alpha is dropped.
            var inverseScheme = lightScheme.Select(c => System.Drawing.Color.FromArgb(255 - c.R, 255 - c.G, 255 - c.B)).ToList();

            // Yields 24 variables, six for each of the four scales, from --primary-300 through
            // --inverse-contrastText.
            return SchemeToCSSVars("primary", primaryScheme)
                .Concat(SchemeToCSSVars("secondary", darkScheme))
                .Concat(SchemeToCSSVars("light", lightScheme))
                .Concat(SchemeToCSSVars("inverse", inverseScheme)).ToList();
        }

        /// <summary>
        /// Indices 0 to 5 map to 300, 400, 500, 600, 700 and contrastText. A list with fewer than
        /// six entries throws ArgumentOutOfRangeException, and extra entries are ignored.
        /// </summary>
        private List<string> SchemeToCSSVars(string name, List<Color> scheme)
        {
            return new List<string>()
            {
                $"--{name}-300: {ColorUtils.Hex(scheme[0])}",
                $"--{name}-400: {ColorUtils.Hex(scheme[1])}",
                $"--{name}-500: {ColorUtils.Hex(scheme[2])}",
                $"--{name}-600: {ColorUtils.Hex(scheme[3])}",
                $"--{name}-700: {ColorUtils.Hex(scheme[4])}",
                $"--{name}-contrastText: {ColorUtils.Hex(scheme[5])}",
            };
        }

        private List<string> GetColorVars()
        {
            // Emits one variable per table entry in dictionary enumeration order. Non-null keys go
            // through Color, so a key with no themed value ends up Transparent.
            return colorKeyMappings.Select(color => $"--{color.Key.Replace(".", "-")}: {(color.Value != null ? Color(color.Value) : "transparent")}").ToList();
        }

        private List<string> GetIntVars()
        {
            // Both widths are forced to zero, giving "--Button-shadowWidth: 0px" and
            // "--Component-focusWidth: 0px".
            return new List<string>()
            {
                "Button.shadowWidth",
                "Component.focusWidth",
            }.Select(key => $"--{key.Replace(".", "-")}: 0px").ToList();
        }

        private string Color(ThemeResourceKey key, System.Drawing.Color? defaultColor = null)
        {
            // With no default given, a missing themed colour falls back to Transparent before
            // ColorUtils.Hex formats it.
            return ColorUtils.Hex(Editor.CurrentEditor.GetThemedColor(key, defaultColor.HasValue ? defaultColor.Value : System.Drawing.Color.Transparent));
        }

        public void Dispose()
        {
            // Dispose must run on the UI thread; after unsubscribing, theme-change broadcasts no
            // longer reach this manager.
            ThreadHelper.ThrowIfNotOnUIThread();

            var vsShell = (IVsShell)Package.GetGlobalService(typeof(SVsShell));
            vsShell.UnadviseBroadcastMessages(_cookie);
        }


        public static string GetQueryString()
        {
            // Needs no instance or webview. A dark theme, for example, gives
            // "?parentPlatform=visualstudio&themeKind=dark&bg=...&fg=...".
            var themeKind = Editor.CurrentEditor.IsDarkTheme() ? "dark" : "light";
            var bgColor = ColorUtils.Hex( Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ToolWindowBackgroundBrushKey, System.Drawing.Color.Transparent));
            var fgColor = ColorUtils.Hex( Editor.CurrentEditor.GetThemedColor(EnvironmentColors.ToolWindowTextBrushKey, System.Drawing.Color.Transparent));
            // Uri.EscapeDataString keeps characters that are reserved in URLs inside the bg and fg
            // values; missing keys fall back to Transparent.
            return $"?parentPlatform=visualstudio&themeKind={themeKind}&bg={Uri.EscapeDataString(bgColor)}&fg={Uri.EscapeDataString(fgColor)}";
        }
    }
}
