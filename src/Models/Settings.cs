/*
 * Holds the app's appearance, hotkey, audio and onboarding options as mutable static fields whose
 * initialisers are the defaults, and persists them as key=value lines in a per-user ini file. Load
 * overlays whatever valid entries the file has onto the current values. Save rewrites the whole
 * file from its listed fields, and ResetDefaults restores a subset in memory without saving.
 * Colours travel as AARRGGBB hex, floats in the invariant culture and bools as 1 or 0, which are
 * the forms Load parses. The hint counter ties the onboarding properties to Save, writing the file
 * each time it advances.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace WindowCapture.Models
{
    public static class Settings
    {
        /// <summary>
        /// Resolved once when the class initialises, inside the user's roaming application-data
        /// folder; Save creates the WindowCapture folder if it is missing.
        /// </summary>
        private static string settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", "settings.ini");

        // Annotation styles
        public static Color ArrowColor = Color.FromArgb(255, 220, 60, 60);
        public static float ArrowWidth = 3f;
        public static int ShadowOffset = 3;
        public static int ShadowAlpha = 100;
        
        /// <summary>
        /// The alpha byte survives a round trip because ColorToHex writes it: this default saves as
        /// E6DC3C3C.
        /// </summary>
        public static Color MarkerColor = Color.FromArgb(230, 220, 60, 60);
        public static Color MarkerTextColor = Color.White;
        public static int MarkerRadius = 16;
        public static string MarkerFont = "Segoe UI";
        public static float MarkerFontSize = 12f;

        /// <summary>
        /// HighlightColor and HighlightAlpha appear in none of Load, Save or ResetDefaults, so they
        /// keep these values unless other code assigns them.
        /// </summary>
        public static Color HighlightColor = Color.FromArgb(255, 255, 255, 0);
        public static int HighlightAlpha = 60;
        public static Color HighlightBorderColor = Color.FromArgb(255, 255, 100, 100);
        public static float HighlightBorderWidth = 2f;
        public static int DimAlpha = 120;
        public static bool ShowHighlightBorder = true;
        /// <summary>
        /// MarkerSize and MarkerBorderColor are likewise neither persisted nor reset.
        /// </summary>
        public static int MarkerSize = 32;
        public static Color MarkerBorderColor = Color.FromArgb(255, 180, 40, 40);

        public static string TextBlockFont = "Segoe UI";
        public static float TextBlockFontSize = 14f;
        public static Color TextBlockColor = Color.White;
        public static Color TextBlockShadowColor = Color.FromArgb(150, 0, 0, 0);
        public static int TextBlockShadowOffset = 2;

        public static string BubbleFont = "Segoe UI";
        public static float BubbleFontSize = 12f;
        public static Color BubbleFillColor = Color.White;
        public static Color BubbleBorderColor = Color.Black;
        public static int BubbleBorderWidth = 2;

        public static float BlurRadius = 1.0f;
        
        public static int MotionBlurDistance = 15;
        /// <summary>
        /// Also not read from or written to the ini file.
        /// </summary>
        public static int ReferenceResolution = 1920;

        public static int FeatherWidth = 5;

        public static bool EnableFadeBlur = false;
        public static int FadeBlurWidth = 20;

        public static int DefaultWindowWidth = 1200;
        public static int DefaultWindowHeight = 800;
        public static bool AutoFitToWindow = true;

        public static int BlurTintAlpha = 232;       // 0 = clear glass, 255 = frosted
        public static Color BlurTintColor = Color.FromArgb(255, 24, 20, 20);
        public static int BlurMode = 0;              // 0 = frosted, 1 = pixelated (sent to the model), 2 = mosaic (sent blurred)
        public static int CornerRadius = 12;         // rounded window corners in px (0 = sharp)
        public static bool ShowWindowBorder = true;  // subtle light-gray border; persistent window only

        // Hotkey modifier (virtual key code). Default Alt (164); also Ctrl 162,
        // Shift 160, Win 91.
        public static int ActivationKey = 164; // Alt
        /// <summary>
        /// Stored as its own key beside ActivationKey; Load sets each independently, while
        /// ResetDefaults sets both together.
        /// </summary>
        public static string ActivationKeyName = "Alt";

        // Audio player panel
        public static int AudioPlayerW = 440;   // panel width (height auto-sizes to content)
        /// <summary>
        /// Written through Num, so 0.85 saves as 0.85 under every culture.
        /// </summary>
        public static float AudioVolume = 0.85f;

        // Onboarding hints (red tool-instruction lines)
        public static int HintsSeenCount = 0;   // how many sessions have shown full hints
        public static int HintsFadeAfter = 15;  // hide hints after this many sessions (0 = always)
        public static bool ShowHints = true;    // false = never show hints (not even briefly)
        /// <summary>
        /// Persisted as 1 or 0; ResetDefaults leaves it, the hint fields and the audio fields
        /// unchanged.
        /// </summary>
        public static bool FirstRunDone = false;

        /// <summary>
        /// Meant to replace the defaults before use; a field whose key is absent or whose value
        /// fails to parse keeps the value it already has.
        /// </summary>
        public static void Load()
        {
            try
            {
                // With no file yet, every default stands.
                if (!File.Exists(settingsPath)) return;
                // A read failure is swallowed by the outer catch, leaving every field as it was.
                string[] lines = File.ReadAllLines(settingsPath);
                foreach (string line in lines)
                {
                    // Only the first '=' splits the line, so a value may itself contain '='.
                    int eq = line.IndexOf('=');
                    // Skips lines without '=' and lines starting with '=', whose key would be
                    // empty.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    // Both key and value are trimmed, so spaces around '=' are allowed.
                    string val = line.Substring(eq + 1).Trim();
                    try
                    {
                        // Keys match case-sensitively; unknown keys are ignored, and a repeated
                        // key is applied again, so the last one wins.
                        switch (key)
                        {
                            // ColorFromHex throws on malformed hex; the catch around this switch
                            // drops just that line and keeps the old colour.
                            case "ArrowColor": ArrowColor = ColorFromHex(val); break;
                            // Passing the current value as the fallback leaves it unchanged when
                            // parsing fails.
                            case "ArrowWidth": ArrowWidth = ParseFloat(val, ArrowWidth); break;
                            case "ShadowOffset": ShadowOffset = ParseInt(val, ShadowOffset); break;
                            case "ShadowAlpha": ShadowAlpha = ParseInt(val, ShadowAlpha); break;
                            case "MarkerColor": MarkerColor = ColorFromHex(val); break;
                            case "MarkerTextColor": MarkerTextColor = ColorFromHex(val); break;
                            case "MarkerRadius": MarkerRadius = ParseInt(val, MarkerRadius); break;
                            // Font names are taken verbatim after trimming, an empty string
                            // included.
                            case "MarkerFont": MarkerFont = val; break;
                            case "MarkerFontSize": MarkerFontSize = ParseFloat(val, MarkerFontSize); break;
                            case "HighlightBorderColor": HighlightBorderColor = ColorFromHex(val); break;
                            case "HighlightBorderWidth": HighlightBorderWidth = ParseFloat(val, HighlightBorderWidth); break;
                            case "DimAlpha": DimAlpha = ParseInt(val, DimAlpha); break;
                            // Only 1 or true, in any case, means true; any other text, such as
                            // yes, sets false.
                            case "ShowHighlightBorder": ShowHighlightBorder = val == "1" || val.ToLower() == "true"; break;
                            case "TextBlockFont": TextBlockFont = val; break;
                            case "TextBlockFontSize": TextBlockFontSize = ParseFloat(val, TextBlockFontSize); break;
                            case "TextBlockColor": TextBlockColor = ColorFromHex(val); break;
                            case "TextBlockShadowColor": TextBlockShadowColor = ColorFromHex(val); break;
                            case "TextBlockShadowOffset": TextBlockShadowOffset = ParseInt(val, TextBlockShadowOffset); break;
                            case "BubbleFont": BubbleFont = val; break;
                            case "BubbleFontSize": BubbleFontSize = ParseFloat(val, BubbleFontSize); break;
                            case "BubbleFillColor": BubbleFillColor = ColorFromHex(val); break;
                            case "BubbleBorderColor": BubbleBorderColor = ColorFromHex(val); break;
                            case "BubbleBorderWidth": BubbleBorderWidth = ParseInt(val, BubbleBorderWidth); break;
                            case "BlurRadius": BlurRadius = ParseFloat(val, BlurRadius); break;
                            case "MotionBlurDistance": MotionBlurDistance = ParseInt(val, MotionBlurDistance); break;
                            case "FeatherWidth": FeatherWidth = ParseInt(val, FeatherWidth); break;
                            case "EnableFadeBlur": EnableFadeBlur = val == "1" || val.ToLower() == "true"; break;
                            case "FadeBlurWidth": FadeBlurWidth = ParseInt(val, FadeBlurWidth); break;
                            case "DefaultWindowWidth": DefaultWindowWidth = ParseInt(val, DefaultWindowWidth); break;
                            case "DefaultWindowHeight": DefaultWindowHeight = ParseInt(val, DefaultWindowHeight); break;
                            case "AutoFitToWindow": AutoFitToWindow = val == "1" || val.ToLower() == "true"; break;
                            case "BlurTintAlpha": BlurTintAlpha = ParseInt(val, BlurTintAlpha); break;
                            case "BlurTintColor": BlurTintColor = ColorFromHex(val); break;
                            case "BlurMode": BlurMode = ParseInt(val, BlurMode); break;
                            case "CornerRadius": CornerRadius = ParseInt(val, CornerRadius); break;
                            case "ShowWindowBorder": ShowWindowBorder = val == "1" || val.ToLower() == "true"; break;
                            case "ActivationKey": ActivationKey = ParseInt(val, ActivationKey); break;
                            case "ActivationKeyName": ActivationKeyName = val; break;
                            case "AudioPlayerW": AudioPlayerW = ParseInt(val, AudioPlayerW); break;
                            case "AudioVolume": AudioVolume = ParseFloat(val, AudioVolume); break;
                            case "HintsSeenCount": HintsSeenCount = ParseInt(val, HintsSeenCount); break;
                            case "HintsFadeAfter": HintsFadeAfter = ParseInt(val, HintsFadeAfter); break;
                            case "ShowHints": ShowHints = val == "1" || val.ToLower() == "true"; break;
                            case "FirstRunDone": FirstRunDone = val == "1" || val.ToLower() == "true"; break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ---- locale-robust parsing ----
        // ini values are written with the invariant culture. Under a comma-decimal
        // culture (de-DE, …) plain "0.85" must parse to the same value.
        private static float ParseFloat(string val, float fallback)
        {
            float f;
            NumberStyles ns = NumberStyles.Float;
            // Trying the invariant culture first matches what Save writes via Num;
            // NumberStyles.Float allows a sign, decimal point and exponent but no thousands
            // separator.
            if (float.TryParse(val, ns, CultureInfo.InvariantCulture, out f)) return f;
            // Accepts a comma decimal such as 0,85 when the current culture uses one, as de-DE
            // does.
            if (float.TryParse(val, ns, CultureInfo.CurrentCulture, out f)) return f;
            // Last resort for 0,85 under a period-decimal culture: it fails both tries above and
            // parses as 0.85 here.
            if (float.TryParse(val.Replace(',', '.'), ns, CultureInfo.InvariantCulture, out f)) return f;
            return fallback;
        }

        private static int ParseInt(string val, int fallback)
        {
            int i;
            // Accepts invariant digits with an optional sign and surrounding spaces only; 3.0 or
            // 1,000 fall back.
            return int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : fallback;
        }

        private static string Num(float v)
        {
            // Invariant formatting keeps a period decimal, so ParseFloat's first try reads it
            // back.
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Overwrites the file with every field in the list below, in this order; any exception is
        /// swallowed, so a failed save goes unreported.
        /// </summary>
        public static void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(settingsPath);
                // Creates the WindowCapture folder on the first save.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Bools are written as 1 or 0 and colours as eight-digit hex, the forms Load reads
                // back.
                List<string> lines = new List<string>
                {
                    "ArrowColor=" + ColorToHex(ArrowColor),
                    "ArrowWidth=" + Num(ArrowWidth),
                    "ShadowOffset=" + ShadowOffset,
                    "ShadowAlpha=" + ShadowAlpha,
                    "MarkerColor=" + ColorToHex(MarkerColor),
                    "MarkerTextColor=" + ColorToHex(MarkerTextColor),
                    "MarkerRadius=" + MarkerRadius,
                    "MarkerFont=" + MarkerFont,
                    "MarkerFontSize=" + Num(MarkerFontSize),
                    "HighlightBorderColor=" + ColorToHex(HighlightBorderColor),
                    "HighlightBorderWidth=" + Num(HighlightBorderWidth),
                    "DimAlpha=" + DimAlpha,
                    "ShowHighlightBorder=" + (ShowHighlightBorder ? "1" : "0"),
                    "TextBlockFont=" + TextBlockFont,
                    "TextBlockFontSize=" + Num(TextBlockFontSize),
                    "TextBlockColor=" + ColorToHex(TextBlockColor),
                    "TextBlockShadowColor=" + ColorToHex(TextBlockShadowColor),
                    "TextBlockShadowOffset=" + TextBlockShadowOffset,
                    "BubbleFont=" + BubbleFont,
                    "BubbleFontSize=" + Num(BubbleFontSize),
                    "BubbleFillColor=" + ColorToHex(BubbleFillColor),
                    "BubbleBorderColor=" + ColorToHex(BubbleBorderColor),
                    "BubbleBorderWidth=" + BubbleBorderWidth,
                    "BlurRadius=" + Num(BlurRadius),
                    "MotionBlurDistance=" + MotionBlurDistance,
                    "FeatherWidth=" + FeatherWidth,
                    "EnableFadeBlur=" + (EnableFadeBlur ? "1" : "0"),
                    "FadeBlurWidth=" + FadeBlurWidth,
                    "DefaultWindowWidth=" + DefaultWindowWidth,
                    "DefaultWindowHeight=" + DefaultWindowHeight,
                    "AutoFitToWindow=" + (AutoFitToWindow ? "1" : "0"),
                    "BlurTintAlpha=" + BlurTintAlpha,
                    "BlurTintColor=" + ColorToHex(BlurTintColor),
                    "BlurMode=" + BlurMode,
                    "CornerRadius=" + CornerRadius,
                    "ShowWindowBorder=" + (ShowWindowBorder ? "1" : "0"),
                    "ActivationKey=" + ActivationKey,
                    "ActivationKeyName=" + ActivationKeyName,
                    "AudioPlayerW=" + AudioPlayerW,
                    "AudioVolume=" + Num(AudioVolume),
                    "HintsSeenCount=" + HintsSeenCount,
                    "HintsFadeAfter=" + HintsFadeAfter,
                    "ShowHints=" + (ShowHints ? "1" : "0"),
                    "FirstRunDone=" + (FirstRunDone ? "1" : "0")
                };
                // WriteAllLines replaces any existing file rather than merging, so keys that Load
                // ignored are dropped on the next save.
                File.WriteAllLines(settingsPath, lines);
            }
            catch { }
        }

        /// <summary>Full (red) hints show while onboarding: showing enabled and not
        /// yet faded on the HintsFadeAfter-th session.</summary>
        public static bool ShowFullHints
        {
            // Example: with HintsFadeAfter 15, counts 0 to 14 show full hints and 15 onward do
            // not; HintsFadeAfter 0 keeps them on while ShowHints is true.
            get { return ShowHints && (HintsFadeAfter <= 0 || HintsSeenCount < HintsFadeAfter); }
        }

        public static void NoteHintShown()
        {
            // A negative value is also never counted, matching ShowFullHints, which then always
            // allows full hints.
            if (HintsFadeAfter <= 0) return;          // 0 = always show fully
            // The count still advances once past HintsFadeAfter: with 15 it climbs to 16, then
            // stops.
            if (HintsSeenCount > HintsFadeAfter) return; // already maxed out
            HintsSeenCount++;
            // Each increment is written to disk at once, so the count survives an unexpected exit.
            Save();
        }

        /// <summary>
        /// Restores annotation, blur, window and hotkey fields in memory only; call Save to persist
        /// them. Audio, hint and first-run fields keep their current values.
        /// </summary>
        public static void ResetDefaults()
        {
            // These values repeat the field initialisers above, so a changed default must be
            // edited in both places.
            ArrowColor = Color.FromArgb(255, 220, 60, 60);
            ArrowWidth = 3f;
            ShadowOffset = 3;
            ShadowAlpha = 100;
            
            MarkerColor = Color.FromArgb(230, 220, 60, 60);
            MarkerTextColor = Color.White;
            MarkerRadius = 16;
            MarkerFont = "Segoe UI";
            MarkerFontSize = 12f;

            HighlightBorderColor = Color.FromArgb(255, 255, 100, 100);
            HighlightBorderWidth = 2f;
            DimAlpha = 120;
            ShowHighlightBorder = true;

            TextBlockFont = "Segoe UI";
            TextBlockFontSize = 14f;
            TextBlockColor = Color.White;
            TextBlockShadowColor = Color.FromArgb(150, 0, 0, 0);
            TextBlockShadowOffset = 2;

            BubbleFont = "Segoe UI";
            BubbleFontSize = 12f;
            BubbleFillColor = Color.White;
            BubbleBorderColor = Color.Black;
            BubbleBorderWidth = 2;

            BlurRadius = 1.0f;
            MotionBlurDistance = 15;

            FeatherWidth = 5;
            EnableFadeBlur = false;
            FadeBlurWidth = 20;

            DefaultWindowWidth = 1200;
            DefaultWindowHeight = 800;
            AutoFitToWindow = true;
            BlurTintAlpha = 232;
            BlurTintColor = Color.FromArgb(255, 24, 20, 20);
            BlurMode = 0;
            CornerRadius = 12;
            ShowWindowBorder = true;
            ActivationKey = 164;
            ActivationKeyName = "Alt";
        }

        public static Color ColorFromHex(string hex)
        {
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            // Eight digits are read as AARRGGBB and every other length as RRGGBB from the first
            // six, so extra digits are ignored and fewer than six throw.
            if (hex.Length == 8)
            {
                // Convert.ToInt32 with base 16 throws FormatException on non-hex digits; callers
                // such as Load catch it.
                int a = Convert.ToInt32(hex.Substring(0, 2), 16);
                int r = Convert.ToInt32(hex.Substring(2, 2), 16);
                int g = Convert.ToInt32(hex.Substring(4, 2), 16);
                int b = Convert.ToInt32(hex.Substring(6, 2), 16);
                return Color.FromArgb(a, r, g, b);
            }
            else
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                // Six-digit colours come back fully opaque, so FF0000 becomes red with alpha 255.
                return Color.FromArgb(255, r, g, b);
            }
        }

        public static string ColorToHex(Color c)
        {
            // Always eight uppercase digits, alpha first, so ColorFromHex takes its AARRGGBB
            // branch; black with alpha 150 writes 96000000.
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }
    }
}
