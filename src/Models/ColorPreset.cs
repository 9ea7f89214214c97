/*
 * Defines color adjustment presets: a fixed list of built-in looks plus user presets kept as JSON
 * under the user's application-data folder. Custom presets are read from disk each time AllPresets
 * is read and are appended after the built-ins. Saving rewrites the whole file, with the new
 * preset replacing any entry that has the same Id. FromCurrentState snapshots an editing state
 * into a new custom preset, which SaveCustomPreset can then persist.
 */
using System.IO;
using System.Text.Json;

namespace JalraVex.Models
{
    /// <summary>
    /// Holds one value per adjustment. Properties left unset in an initializer keep the defaults
    /// below, so a preset lists only what it changes.
    /// </summary>
    public sealed class PresetAdjustments
    {
        public double Exposure { get; init; }
        public double Brightness { get; init; }
        /// <summary>
        /// Contrast and Saturation default to 1.0 rather than 0. For example "warm", which sets
        /// only Brightness, Saturation and Temperature, still carries Contrast 1.0 and Exposure 0.
        /// </summary>
        public double Contrast { get; init; } = 1.0;
        public double Highlights { get; init; }
        public double Shadows { get; init; }
        public double Saturation { get; init; } = 1.0;
        public double Vibrance { get; init; }
        /// <summary>
        /// This is the default white-balance temperature; "warm" raises it to 7500 and "cool"
        /// lowers it to 5000.
        /// </summary>
        public double Temperature { get; init; } = 6500;
        public double Tint { get; init; }
        public double Sharpen { get; init; }
        public double Definition { get; init; }
        public double NoiseReduction { get; init; }
        public double Vignette { get; init; }
    }

    public sealed class ColorPreset
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// The "auto" entry sets this flag and keeps the default Adjustments, so its values alone
        /// say nothing about what it does.
        /// </summary>
        public bool IsAuto { get; init; }
        /// <summary>
        /// FromCurrentState sets this flag, while every built-in entry leaves it false.
        /// </summary>
        public bool IsCustom { get; init; }
        public PresetAdjustments Adjustments { get; init; } = new();

        /// <summary>
        /// AllPresets returns these entries in this order. "original" relies entirely on the
        /// PresetAdjustments defaults. The list is static and mutable, so anything added to it is
        /// shared by every later AllPresets read.
        /// </summary>
        public static readonly List<ColorPreset> BuiltIn = new()
        {
            new() { Id = "original", Name = "Original" },
            new() { Id = "auto", Name = "Auto", IsAuto = true },
            new()
            {
                Id = "vivid", Name = "Vivid",
                Adjustments = new() { Contrast = 1.15, Saturation = 1.4, Vibrance = 0.3 }
            },
            new()
            {
                Id = "warm", Name = "Warm",
                Adjustments = new() { Brightness = 0.05, Saturation = 1.1, Temperature = 7500 }
            },
            new()
            {
                Id = "cool", Name = "Cool",
                Adjustments = new() { Saturation = 0.9, Temperature = 5000, Tint = -20 }
            },
            new()
            {
                Id = "bw", Name = "B&W",
                Adjustments = new() { Contrast = 1.2, Saturation = 0.0, Sharpen = 0.3 }
            },
            new()
            {
                Id = "dramatic", Name = "Dramatic",
                Adjustments = new() { Contrast = 1.4, Highlights = -0.3, Shadows = 0.4, Saturation = 0.85 }
            },
            new()
            {
                Id = "bright", Name = "Bright",
                Adjustments = new() { Exposure = 0.4, Brightness = 0.1, Highlights = -0.2 }
            },
            new()
            {
                Id = "film", Name = "Film",
                Adjustments = new() { Contrast = 1.1, Shadows = 0.2, Saturation = 0.85, Temperature = 7000 }
            },
            new()
            {
                Id = "golden", Name = "Golden",
                Adjustments = new() { Brightness = 0.08, Contrast = 1.1, Saturation = 1.2, Temperature = 8000 }
            },
            new()
            {
                Id = "matte", Name = "Matte",
                Adjustments = new() { Contrast = 0.85, Shadows = 0.3, Saturation = 0.9 }
            },
            new()
            {
                Id = "punch", Name = "Punch",
                Adjustments = new() { Contrast = 1.3, Saturation = 1.25, Vibrance = 0.4, Sharpen = 0.2 }
            },
            new()
            {
                Id = "fade", Name = "Fade",
                Adjustments = new() { Brightness = 0.1, Contrast = 0.8, Shadows = 0.3, Saturation = 0.7 }
            },
            new()
            {
                Id = "noir", Name = "Noir",
                Adjustments = new() { Contrast = 1.5, Shadows = 0.2, Saturation = 0.0, Sharpen = 0.4, Vignette = -0.3 }
            },
            new()
            {
                Id = "vintage", Name = "Vintage",
                Adjustments = new() { Contrast = 0.9, Saturation = 0.75, Temperature = 7200, Tint = 15, Vignette = -0.2 }
            },
            new()
            {
                Id = "chrome", Name = "Chrome",
                Adjustments = new() { Contrast = 1.25, Highlights = -0.2, Saturation = 1.15, Vibrance = 0.2, Sharpen = 0.15 }
            },
            new()
            {
                Id = "sepia", Name = "Sepia",
                Adjustments = new() { Contrast = 1.05, Saturation = 0.3, Temperature = 8500, Tint = 20 }
            },
            new()
            {
                Id = "hdr", Name = "HDR",
                Adjustments = new() { Exposure = 0.2, Contrast = 1.2, Highlights = -0.5, Shadows = 0.5, Vibrance = 0.3, Definition = 0.4 }
            },
        };

        /// <summary>
        /// The path is rebuilt on every access from the ApplicationData special folder plus the
        /// JalraVex subfolder.
        /// </summary>
        private static string CustomPresetsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "custom_presets.json");

        /// <summary>
        /// Returns an empty list when the file is missing, when its JSON is a literal null, or when
        /// reading or parsing throws, so callers never receive null.
        /// </summary>
        public static List<ColorPreset> LoadCustomPresets()
        {
            try
            {
                if (!File.Exists(CustomPresetsPath))
                    return new List<ColorPreset>();
                var json = File.ReadAllText(CustomPresetsPath);
                return JsonSerializer.Deserialize<List<ColorPreset>>(json) ?? new List<ColorPreset>();
            }
            catch (Exception)
            {
                return new List<ColorPreset>();
            }
        }

        public static void SaveCustomPreset(ColorPreset preset)
        {
            try
            {
                // Read-modify-write: an unreadable or corrupt file throws here instead of loading as
                // empty, so the save leaves it alone rather than dropping the earlier presets.
                var presets = File.Exists(CustomPresetsPath)
                    ? JsonSerializer.Deserialize<List<ColorPreset>>(File.ReadAllText(CustomPresetsPath)) ?? new List<ColorPreset>()
                    : new List<ColorPreset>();
                // Ids are compared with ordinal string equality. A preset saved again under an
                // existing Id drops the old entry and moves to the end of the list.
                presets.RemoveAll(p => p.Id == preset.Id);
                presets.Add(preset);
                // The folder may not exist before the first save; CreateDirectory does nothing
                // when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(CustomPresetsPath)!);
                // Rewrites the whole file. Errors from any step fall into the empty catch, so the
                // caller gets no sign that the save did not happen.
                File.WriteAllText(CustomPresetsPath, JsonSerializer.Serialize(presets));
            }
            catch (Exception)
            {
            }
        }

        public static List<ColorPreset> AllPresets
        {
            get
            {
                // Each read of this property reads the file once through LoadCustomPresets and
                // builds a new list, so callers should keep the result rather than reading the
                // property repeatedly. Built-ins come first, then custom presets in file order.
                var builtIn = BuiltIn;
                var custom = LoadCustomPresets();
                var list = new List<ColorPreset>(builtIn.Count + custom.Count);
                list.AddRange(builtIn);
                list.AddRange(custom);
                return list;
            }
        }

        /// <summary>
        /// Copies all thirteen adjustment fields from the state. The id is "custom_" followed by
        /// the first 8 hex digits of a new GUID in "N" format (32 digits, no hyphens), giving a
        /// 15-character id. The name is used exactly as given.
        /// </summary>
        public static ColorPreset FromCurrentState(EditingState state, string name)
        {
            return new ColorPreset
            {
                Id = "custom_" + Guid.NewGuid().ToString("N")[..8],
                Name = name,
                IsCustom = true,
                Adjustments = new PresetAdjustments
                {
                    Exposure = state.Exposure,
                    Brightness = state.Brightness,
                    Contrast = state.Contrast,
                    Highlights = state.Highlights,
                    Shadows = state.Shadows,
                    Saturation = state.Saturation,
                    Vibrance = state.Vibrance,
                    Temperature = state.Temperature,
                    Tint = state.Tint,
                    Sharpen = state.Sharpen,
                    Definition = state.Definition,
                    NoiseReduction = state.NoiseReduction,
                    Vignette = state.Vignette
                }
            };
        }
    }
}
