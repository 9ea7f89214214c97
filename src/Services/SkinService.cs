using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using JalraVex.Models;

namespace JalraVex.Services
{
    /// <summary>
    /// The two display settings: application theme (dark/light/system, native Avalonia
    /// FluentTheme) and canvas background. The canvas background is a skin for the
    /// photo area, filmstrip and right rail — it forces its own appearance (luminance
    /// + contrast resolved) and reflows the Ftx* hooks.
    /// Panels-follow-theme resolves to the app theme's own available surface.
    /// </summary>
    public static class SkinService
    {
        public const string CanvasBg = "FtxCanvasBg";
        public const string FilmstripBg = "FtxFilmstripBg";
        public const string FilmstripCellBg = "FtxFilmstripCellBg";
        public const string OnCanvas = "FtxOnCanvas"; // text/icon color on the canvas
        public const string OnCanvasDim = "FtxOnCanvasDim";
        public const string CanvasScrim = "FtxCanvasScrim";
        public const string CanvasHairline = "FtxCanvasHairline";

        public const string DefaultAppearance = "system"; // panel default behavior
        public const string DefaultCanvas = "panels"; // contract default: canvas follows theme

        /// <summary>Apply both settings from the persisted session settings.</summary>
        public static void ApplyFromSettings()
        {
            var settings = SettingsService.Load();
            ApplyAppearance(settings.AppAppearance);
            ApplyCanvas(settings.CanvasStyle);
        }

        /// <summary>dark | light | system.</summary>
        public static void ApplyAppearance(string? mode)
        {
            if (Application.Current is not { } app) return;
            // A null mode, or anything other than light or dark, maps to ThemeVariant.Default,
            // which follows the OS setting.
            app.RequestedThemeVariant = (mode ?? DefaultAppearance).ToLowerInvariant() switch
            {
                "light" => Avalonia.Styling.ThemeVariant.Light,
                "dark" => Avalonia.Styling.ThemeVariant.Dark,
                _ => Avalonia.Styling.ThemeVariant.Default, // system
            };
            // "Follows the app theme" must track a light<->dark switch LIVE: the
            // panels canvas resolves its colors from the active theme at apply
            // time, so re-resolve it whenever the appearance changes and it is
            // already the active canvas (the stored setting itself is unchanged,
            // correctly). An explicit non-follow canvas (white/gray/dark/black)
            // is deliberate and stays put.
            if (IsPanels(SettingsService.Load().CanvasStyle))
                ApplyCanvas(DefaultCanvas);
        }

        /// <summary>The canvas-background skin. DefaultCanvas ("panels") follows the app theme.</summary>
        public static void ApplyCanvas(string? style)
        {
            if (Application.Current is not { } app) return;
            var mode = NormalizeCanvas(style);
            // Unknown, blank or null styles have already been normalized to "panels" and take the
            // theme-resolved branch.
            Color canvas = mode switch
            {
                // Fixed presets keep a valid on-canvas pair (no forced inversion).
                "white" => Colors.White,
                "gray" => Color.FromRgb(0x80, 0x80, 0x80),
                "dark" => Color.FromRgb(0x26, 0x26, 0x26),
                "black" => Colors.Black,
                // "panels": the app theme's available surface (theme-aware).
                _ => ResolveThemeColor("FtxContentBg", Color.FromRgb(0x1E, 0x1E, 0x1E)),
            };
            // The on-canvas tone flips by the perceived brightness of the background. For example,
            // gray 0x80 gives 128, which is below 140, so the text is white.
            var onIsDark = IsDark(canvas);
            var on = onIsDark ? Colors.White : Color.FromRgb(0x11, 0x11, 0x11);

            Set(app, CanvasBg, new SolidColorBrush(canvas));
            Set(app, OnCanvas, new SolidColorBrush(on, 0.92));
            Set(app, OnCanvasDim, new SolidColorBrush(on, 0.62));
            // Filmstrip sits on its own bar surface; its active cell is the
            // on-canvas color, so the strip follows the chosen background too.
            Set(app, FilmstripBg,
                new SolidColorBrush(onIsDark ? Colors.Black : Colors.White, onIsDark ? 0.60 : 0.72));
            // At 14% alpha, the active cell is a faint tint of the on-canvas tone over the
            // filmstrip bar.
            Set(app, FilmstripCellBg, new SolidColorBrush(on, 0.14));
            Set(app, CanvasScrim,
                new SolidColorBrush(onIsDark ? Colors.Black : Colors.White, onIsDark ? 0.85 : 0.90));
            // The hairline is an opaque color already blended toward the canvas, so its brush
            // alpha is 1.0.
            Set(app, CanvasHairline, new SolidColorBrush(HairlineOver(canvas, on), 1.0));
        }

        // ---------------- read helpers (views call these) ----------------

        /// <summary>Canvas background brush (photo area / filmstrip / rail).</summary>
        public static IBrush CanvasBrush()
        {
            // The key is read back from the application resources. If ApplyCanvas has not run yet,
            // the result is black.
            return Application.Current != null
                && Application.Current.Resources.TryGetResource(CanvasBg, null, out var v)
                && v is IBrush b ? b : Brushes.Black;
        }

        /// <summary>A reflowed Ftx* brush by key, with a fallback.</summary>
        public static IBrush Brush(string key, IBrush? fallback = null)
        {
            return Application.Current != null
                && Application.Current.Resources.TryGetResource(key, null, out var v)
                && v is IBrush b ? b : (fallback ?? Brushes.Gray);
        }

        public static IBrush OnCanvasBrush() => Brush(OnCanvas, Brushes.White);
        public static IBrush OnCanvasDimBrush() => Brush(OnCanvasDim, Brushes.LightGray);
        public static IBrush ScrimBrush() => Brush(CanvasScrim, new SolidColorBrush(Colors.Black, 0.35));

        public static bool IsPanels(string? style) => NormalizeCanvas(style) == DefaultCanvas;

        private static string NormalizeCanvas(string? style)
        {
            // Trimming and lowercasing let stored values such as " White " match the presets.
            var s = (style ?? DefaultCanvas).Trim().ToLowerInvariant();
            return s is "white" or "gray" or "dark" or "black" ? s : DefaultCanvas;
        }

        private static void Set(Application app, string key, IBrush brush)
        {
            app.Resources[key] = brush;
        }

        /// <summary>
        /// This uses Rec. 601 luma weights on 0–255 channels. It is a quick brightness split,
        /// separate from the WCAG contrast math below.
        /// </summary>
        private static bool IsDark(Color c) =>
            0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 140;

        /// <summary>
        /// Hairline over the canvas: the on-canvas tone at the lowest opacity
        /// that keeps >= 3:1 adjacency contrast, else full tone.
        /// </summary>
        private static Color HairlineOver(Color canvas, Color on)
        {
            // The alpha steps from 0.20 toward 1.00 in 0.05 increments, so the loop tries about 16
            // values. If none reaches 3:1, the full on-canvas tone is used.
            for (var a = 0.20; a < 1.00; a += 0.05)
            {
                var blended = Blend(on, canvas, a);
                if (Contrast(blended, canvas) >= 3.0) return blended;
            }
            return on;
        }

        private static Color Blend(Color fg, Color bg, double a) =>
            Color.FromRgb(
                (byte)Math.Round(fg.R * a + bg.R * (1 - a)),
                (byte)Math.Round(fg.G * a + bg.G * (1 - a)),
                (byte)Math.Round(fg.B * a + bg.B * (1 - a)));

        private static double Contrast(Color x, Color y)
        {
            var lx = RelLuminance(x);
            var ly = RelLuminance(y);
            // This is the WCAG contrast ratio. It ranges from 1 (identical colors) to 21 (black
            // against white).
            return (Math.Max(lx, ly) + 0.05) / (Math.Min(lx, ly) + 0.05);
        }

        private static double RelLuminance(Color c)
        {
            static double Ch(byte v)
            {
                var s = v / 255.0;
                // This is the sRGB transfer curve: values up to 0.04045 are linear, and brighter
                // values are gamma-expanded with exponent 2.4.
                return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
        }

        /// <summary>The app theme's own surface for the panels canvas preset.</summary>
        private static Color ResolveThemeColor(string key, Color fallback)
        {
            try
            {
                if (Application.Current is { } app
                    && app.TryGetResource(key, app.ActualThemeVariant, out var v))
                {
                    if (v is Color c) return c;
                    // Theme dictionaries may define the key as either a Color or a solid brush.
                    // Any other type falls through to the fallback.
                    if (v is ISolidColorBrush b) return b.Color;
                }
            }
            catch { /* theme resource unavailable — use fallback */ }
            return fallback;
        }
    }
}
