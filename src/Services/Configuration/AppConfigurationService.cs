/*
 * Keeps the app's settings in one JSON file under the user's roaming application-data folder. It
 * loads the file once at construction and rewrites the whole file after every change. Each public
 * property reads or writes a field of the private AppConfigData object under a single lock;
 * setters clamp numbers to fixed ranges or replace blank and unknown strings with defaults, then
 * save. LoadConfig applies the same ranges and fallbacks to whatever the file holds, turns a
 * millisecond stability value into a scan count, and applies a one-time reset of sentence
 * splitting that the constructor writes back at once. Load and save failures are logged rather
 * than thrown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Configuration
{
    /// <summary>
    /// Callers share one instance's state through its properties. Each property getter and setter
    /// takes _lock, so the clamped value a setter stores is also written to disk before another
    /// thread can read or change it.
    /// </summary>
    public sealed class AppConfigurationService
    {
        /// <summary>
        /// Both crop defaults are on a 0 to 0.5 scale enforced by the setters and LoadConfig, so
        /// the bottom default is 0.15, not 15.
        /// </summary>
        private const double DefaultTopCropPercent = 0.0;
        private const double DefaultBottomCropPercent = 0.15;
        /// <summary>
        /// These two defaults are not initializers in AppConfigData. Only LoadConfig applies them,
        /// both when it builds fresh data and when a loaded value is zero or negative.
        /// </summary>
        private const int DefaultSubtitleStabilityScans = 2;
        private const double DefaultSubtitleMinConfidence = 0.5;
        private const int DefaultSubtitleDialogCloseMs = 1750;
        private const bool DefaultIsVoiceTtsEnabled = true;
        private const string DefaultSourceLanguage = "en";
        private const string DefaultTargetLanguage = "it";
        /// <summary>
        /// Public so callers can compare engine names. NormalizeTranslationEngine maps either name
        /// in any casing to exactly these spellings, and maps anything else to a per-setting
        /// fallback.
        /// </summary>
        public const string TranslationEngineGoogle = "Google";
        public const string TranslationEngineMarian = "Marian";
        private const string DefaultLensVerticalTranslationEngine = TranslationEngineMarian;
        private const string DefaultLensHorizontalTranslationEngine = TranslationEngineMarian;
        private const string DefaultVoiceTranslationEngine = TranslationEngineGoogle;
        /// <summary>
        /// Kept in the range 0 to 100. GetBoxScoreThresh maps it linearly, so the default 29
        /// becomes 0.1 + 0.29 × 0.7 = 0.303.
        /// </summary>
        private const int DefaultOcrBaseCleanliness = 29;
        private const int DefaultSubtitleScanIntervalMs = 250;
        private const int DefaultSubtitleTtsDebounceMs = 2500;
        private const int DefaultSubtitleMaxRegions = 12;

        /// <summary>
        /// Used as the list whenever the stored one is null or empty, both on load and in the
        /// property. The property then returns this same shared array instance.
        /// </summary>
        private static readonly string[] DefaultSubtitleAbbreviationWhitelist = new[]
        {
            "Mr", "Mrs", "Ms", "Dr", "Prof", "Sr", "Jr", "St", "vs", "etc",
            "Capt", "Lt", "Sgt", "Gen", "Cmdr", "Co", "Inc", "Ltd", "No", "Mt", "e.g", "i.e"
        };
        private const bool DefaultSubtitleSentenceSplitEnabled = false;
        private const double DefaultLensMinConfidenceThreshold = 0.25;
        private const int DefaultLensFastMaxRegions = 60;
        private const double DefaultLensVerticalTolerance = 5;
        private const double DefaultLensLargeGapThreshold = 15;
        private const double DefaultLensYGroupGapK = 0.3;
        private const double DefaultLensYHeightK = 0.15;
        private const double DefaultLensYWidthRatioK = 0.5;
        private const double DefaultLensYColumnLeftToleranceK = 2;
        private const double DefaultLensYUppercaseRatioThreshold = 0.5;
        private const double DefaultLensYMergeXOverlapFactor = 0.45;
        private const double DefaultLensYMergeXLeftDeltaFactor = 1.0;
        private const double DefaultLensYGroupParagraphsXAlignK = 1.0;
        private const bool DefaultUseRelativeHorizontalGrouperForLens = false;
        private const double DefaultLensGroupGapFactorK = 1.2;
        private const double DefaultLensFontFactorJ = 0.8;
        private const double DefaultLensOverlapXMinFactor = 0.3;
        private const double DefaultLensXParam = 0.25;
        private const double DefaultLensYParam = 0.35;
        private const double DefaultRelativeHorizontalGapFactor = 1.0;
        private const double DefaultRelativeHorizontalGapCapPx = 32;
        private const double DefaultRelativeHorizontalGapOverlapTolerance = 10;
        private const double DefaultRelativeHorizontalGapHeightRatioMax = 2.0;
        /// <summary>
        /// Defaults for settings that the JSON file stores under SpecialRoi-prefixed keys; the
        /// JsonPropertyName attributes in AppConfigData set those keys.
        /// </summary>
        private const int DefaultLensOcrMaxRegions = 50;
        private const int DefaultLensEdgeClipMarginPx = 3;
        private const bool DefaultLensEdgeClipVerticalEnabled = false;
        private const double DefaultLensOcrVerticalTolerance = 24.0;
        private const double DefaultLensOcrHorizontalGapTolerance = 32.0;
        private const double DefaultLensOcrVerticalParagraphGap = 40.0;
        private const double DefaultLensOcrHorizontalAlignmentTolerance = 50.0;
        /// <summary>
        /// LoadConfig treats these three wait values as one group: only when all three are zero in
        /// the file does it restore all three defaults together.
        /// </summary>
        private const int DefaultLensOcrWaitKBaseSeconds = 3;
        private const int DefaultLensOcrWaitKPerBboxSeconds = 3;
        private const int DefaultLensOcrWaitKMaxSeconds = 30;
        private const int DefaultLensRadarSentinelIntervalSeconds = 5;
        private const double DefaultLensResizeStepFactor = 0.08;
        /// <summary>
        /// Modifier defaults are free text. The three overlay key defaults are also the fallbacks
        /// for NormalizeFunctionKey; the plain lens key is not normalized.
        /// </summary>
        private const string DefaultLensHotkeyModifier = "Ctrl";
        private const string DefaultLensHotkeyKey = "F4";
        private const string DefaultOverlayVoiceHotkeyModifier = "Ctrl";
        private const string DefaultOverlayVoiceHotkeyKey = "F3";
        private const string DefaultOverlayLensVerticalHotkeyModifier = "Ctrl";
        private const string DefaultOverlayLensVerticalHotkeyKey = "F1";
        private const string DefaultOverlayLensHorizontalHotkeyModifier = "Ctrl";
        private const string DefaultOverlayLensHorizontalHotkeyKey = "F2";
        private const bool DefaultOverlayHideDuringCapture = true;
        private const double DefaultRadarMinBoxWidthPercent = 0.005;
        private const double DefaultRadarMinBoxHeightPercent = 0.005;
        /// <summary>
        /// These also initialize nullable fields. A missing key gives these values, and the getters
        /// fall back to them when the file holds an explicit JSON null.
        /// </summary>
        private const double DefaultKRadarMinConfidence = 0.3;
        private const double DefaultKRadarMinWidth = 0.02;
        private const double DefaultKRadarMinHeight = 0.01;
        private const int DefaultAutoRoiRadarReturnCycleCount = 3;
        private const double DefaultAutoRoiStableThreshold = 0.8;
        private const double DefaultAutoRoiChangedThreshold = 0.6;
        private const double DefaultRadarMarginSides = 0.0;
        private const double DefaultRadarMarginBottom = 0.15;
        private const double DefaultAdaptiveRoiExpansion = 0.05;
        private const double DefaultAdaptiveOwnershipThreshold = 0.6;
        private const double DefaultLensRadarStripWidth = 0.1;
        private const double DefaultLensRadarExpansionStep = 0.05;
        private const double DefaultLensRadarConflictTolerance = 0.01;
        private const double DefaultLensRadarPaddingMargin = 0.02;
        private const double DefaultRadarMinConfidence = 0.7;
        private const double DefaultRadarMinHeightRatio = 0.5;
        private const int DefaultRadarMinAlphaChars = 2;
        private const double DefaultMarginTolerance = 0.3;
        private const double DefaultForeignOverlapThreshold = 0.3;
        private const bool DefaultEnableGlossaryFeedLog = false;
        /// <summary>
        /// Getters and setters fall back to these three strings whenever the stored or given value
        /// is null, empty or whitespace.
        /// </summary>
        private const string DefaultGlossaryFeedLogFolder = @"C:\SolraroLog\GlossaryFeed\incoming\";
        private const string DefaultAppUpdateManifestUrl = @"http://203.0.113.10/updates/manifest.json";
        private const string DefaultGlossaryManifestUrl = @"http://203.0.113.10/updates/glossary_manifest.json";

        /// <summary>
        /// Shape of the JSON file. The deserializer sets a property only when its key is present,
        /// so the initializers act as defaults for keys a file lacks. SubtitleStabilityScans,
        /// SubtitleMinConfidence and the migration flag have no initializer and start at zero or
        /// false. Keys in the file that match no property are ignored and disappear on the next
        /// save.
        /// </summary>
        private sealed class AppConfigData
        {
            /// <summary>
            /// Both crop fractions have initializers, so a file missing them still loads 0 and 0.15
            /// before LoadConfig clamps them.
            /// </summary>
            public double FullScreenLensTopCropPercent { get; set; } = DefaultTopCropPercent;
            public double FullScreenLensBottomCropPercent { get; set; } = DefaultBottomCropPercent;
            /// <summary>
            /// Zero after deserialization means the key was missing or zero. LoadConfig then tries
            /// the millisecond value and finally the default of 2.
            /// </summary>
            public int SubtitleStabilityScans { get; set; }
            /// <summary>
            /// LoadConfig replaces zero or negative with 0.5 before clamping to 0.25 to 0.7.
            /// </summary>
            public double SubtitleMinConfidence { get; set; }
            /// <summary>v1 stored verifier sampling cadence (ms); best-effort migrated.</summary>
            [JsonPropertyName("SubtitleStabilityMs")]
            public int SubtitleStabilityMsLegacy { get; set; }
            public int SubtitleDialogCloseMs { get; set; } = DefaultSubtitleDialogCloseMs;
            public bool IsVoiceTtsEnabled { get; set; } = DefaultIsVoiceTtsEnabled;
            /// <summary>
            /// Window coordinates get no range check anywhere, and null is written as JSON null.
            /// </summary>
            public double? MainWindowTop { get; set; }
            public double? MainWindowLeft { get; set; }
            public string SourceLanguage { get; set; } = DefaultSourceLanguage;
            public string TargetLanguage { get; set; } = DefaultTargetLanguage;
            public string LensVerticalTranslationEngine { get; set; } = DefaultLensVerticalTranslationEngine;
            public string LensHorizontalTranslationEngine { get; set; } = DefaultLensHorizontalTranslationEngine;
            public string VoiceTranslationEngine { get; set; } = DefaultVoiceTranslationEngine;
            /// <summary>
            /// Any integer from the file is accepted here and clamped to 0 to 100 by LoadConfig.
            /// </summary>
            public int OcrBaseCleanliness { get; set; } = DefaultOcrBaseCleanliness;
            public int SubtitleScanIntervalMs { get; set; } = DefaultSubtitleScanIntervalMs;
            public int SubtitleTtsDebounceMs { get; set; } = DefaultSubtitleTtsDebounceMs;
            public int SubtitleMaxRegions { get; set; } = DefaultSubtitleMaxRegions;
            public bool SubtitleSentenceSplitEnabled { get; set; } = DefaultSubtitleSentenceSplitEnabled;
            /// <summary>
            /// v2.2 one-shot migration flag. Default false → first v2.2 boot forces
            /// SubtitleSentenceSplitEnabled=false even if the file had it on.
            /// </summary>
            public bool VoiceSplitMigrationApplied { get; set; }
            /// <summary>
            /// A file without this key leaves the property pointing at the shared
            /// DefaultSubtitleAbbreviationWhitelist array itself.
            /// </summary>
            public string[] SubtitleAbbreviationWhitelist { get; set; } = DefaultSubtitleAbbreviationWhitelist;
            public double LensMinConfidenceThreshold { get; set; } = DefaultLensMinConfidenceThreshold;
            public int LensFastMaxRegions { get; set; } = DefaultLensFastMaxRegions;
            public double LensVerticalTolerance { get; set; } = DefaultLensVerticalTolerance;
            public double LensLargeGapThreshold { get; set; } = DefaultLensLargeGapThreshold;
            public double LensYGroupGapK { get; set; } = DefaultLensYGroupGapK;
            public double LensYHeightK { get; set; } = DefaultLensYHeightK;
            public double LensYWidthRatioK { get; set; } = DefaultLensYWidthRatioK;
            public double LensYColumnLeftToleranceK { get; set; } = DefaultLensYColumnLeftToleranceK;
            public double LensYUppercaseRatioThreshold { get; set; } = DefaultLensYUppercaseRatioThreshold;
            public double LensYMergeXOverlapFactor { get; set; } = DefaultLensYMergeXOverlapFactor;
            public double LensYMergeXLeftDeltaFactor { get; set; } = DefaultLensYMergeXLeftDeltaFactor;
            public double LensYGroupParagraphsXAlignK { get; set; } = DefaultLensYGroupParagraphsXAlignK;
            public bool UseRelativeHorizontalGrouperForLens { get; set; } = DefaultUseRelativeHorizontalGrouperForLens;
            public double LensGroupGapFactorK { get; set; } = DefaultLensGroupGapFactorK;
            public double LensFontFactorJ { get; set; } = DefaultLensFontFactorJ;
            public double LensOverlapXMinFactor { get; set; } = DefaultLensOverlapXMinFactor;
            public double LensXParam { get; set; } = DefaultLensXParam;
            public double LensYParam { get; set; } = DefaultLensYParam;
            public double RelativeHorizontalGapFactor { get; set; } = DefaultRelativeHorizontalGapFactor;
            public double RelativeHorizontalGapCapPx { get; set; } = DefaultRelativeHorizontalGapCapPx;
            public double RelativeHorizontalGapOverlapTolerance { get; set; } = DefaultRelativeHorizontalGapOverlapTolerance;
            public double RelativeHorizontalGapHeightRatioMax { get; set; } = DefaultRelativeHorizontalGapHeightRatioMax;
            /// <summary>
            /// The attribute sets the key used in the file. Renaming the C# property leaves the
            /// file format unchanged, but removing the attribute would make values already saved
            /// under this key be ignored on load.
            /// </summary>
            [JsonPropertyName("SpecialRoiMaxRegions")]
            public int LensOcrMaxRegions { get; set; } = DefaultLensOcrMaxRegions;
            public int LensEdgeClipMarginPx { get; set; } = DefaultLensEdgeClipMarginPx;
            public bool LensEdgeClipVerticalEnabled { get; set; } = DefaultLensEdgeClipVerticalEnabled;
            [JsonPropertyName("SpecialRoiVerticalTolerance")]
            public double LensOcrVerticalTolerance { get; set; } = DefaultLensOcrVerticalTolerance;
            [JsonPropertyName("SpecialRoiHorizontalGapTolerance")]
            public double LensOcrHorizontalGapTolerance { get; set; } = DefaultLensOcrHorizontalGapTolerance;
            [JsonPropertyName("SpecialRoiVerticalParagraphGap")]
            public double LensOcrVerticalParagraphGap { get; set; } = DefaultLensOcrVerticalParagraphGap;
            [JsonPropertyName("SpecialRoiHorizontalAlignmentTolerance")]
            public double LensOcrHorizontalAlignmentTolerance { get; set; } = DefaultLensOcrHorizontalAlignmentTolerance;
            [JsonPropertyName("SpecialRoiOcrWaitKBaseSeconds")]
            public int LensOcrWaitKBaseSeconds { get; set; } = DefaultLensOcrWaitKBaseSeconds;
            [JsonPropertyName("SpecialRoiOcrWaitKPerBboxSeconds")]
            public int LensOcrWaitKPerBboxSeconds { get; set; } = DefaultLensOcrWaitKPerBboxSeconds;
            [JsonPropertyName("SpecialRoiOcrWaitKMaxSeconds")]
            public int LensOcrWaitKMaxSeconds { get; set; } = DefaultLensOcrWaitKMaxSeconds;
            [JsonPropertyName("SpecialRoiSentinelIntervalSeconds")]
            public int LensRadarSentinelIntervalSeconds { get; set; } = DefaultLensRadarSentinelIntervalSeconds;
            public double LensResizeStepFactor { get; set; } = DefaultLensResizeStepFactor;
            public string LensHotkeyModifier { get; set; } = DefaultLensHotkeyModifier;
            public string LensHotkeyKey { get; set; } = DefaultLensHotkeyKey;
            public string OverlayVoiceHotkeyModifier { get; set; } = DefaultOverlayVoiceHotkeyModifier;
            public string OverlayVoiceHotkeyKey { get; set; } = DefaultOverlayVoiceHotkeyKey;
            public string OverlayLensVerticalHotkeyModifier { get; set; } = DefaultOverlayLensVerticalHotkeyModifier;
            public string OverlayLensVerticalHotkeyKey { get; set; } = DefaultOverlayLensVerticalHotkeyKey;
            public string OverlayLensHorizontalHotkeyModifier { get; set; } = DefaultOverlayLensHorizontalHotkeyModifier;
            public string OverlayLensHorizontalHotkeyKey { get; set; } = DefaultOverlayLensHorizontalHotkeyKey;
            /// <summary>
            /// Stored under a key unlike the property name, so search the file for
            /// GenericRoiHideOverlayDuringCapture, not OverlayHideDuringCapture.
            /// </summary>
            [JsonPropertyName("GenericRoiHideOverlayDuringCapture")]
            public bool OverlayHideDuringCapture { get; set; } = DefaultOverlayHideDuringCapture;
            /// <summary>
            /// Has no initializer and no clamp, so it stays null unless the file or the setter
            /// supplies a number.
            /// </summary>
            public int? RadarDetLimitSideLen { get; set; }
            public double RadarMinBoxWidthPercent { get; set; } = DefaultRadarMinBoxWidthPercent;
            public double RadarMinBoxHeightPercent { get; set; } = DefaultRadarMinBoxHeightPercent;
            /// <summary>
            /// Nullable with a non-null initializer: a missing key gives 0.3, while an explicit
            /// JSON null stays null and is resolved by the getter.
            /// </summary>
            [JsonPropertyName("K_radar_min_confidence")]
            public double? KRadarMinConfidence { get; set; } = DefaultKRadarMinConfidence;
            [JsonPropertyName("K_radar_min_width")]
            public double? KRadarMinWidth { get; set; } = DefaultKRadarMinWidth;
            [JsonPropertyName("K_radar_min_height")]
            public double? KRadarMinHeight { get; set; } = DefaultKRadarMinHeight;
            public int AutoRoiRadarReturnCycleCount { get; set; } = DefaultAutoRoiRadarReturnCycleCount;
            public double AutoRoiStableThreshold { get; set; } = DefaultAutoRoiStableThreshold;
            public double AutoRoiChangedThreshold { get; set; } = DefaultAutoRoiChangedThreshold;
            public double RadarMarginSides { get; set; } = DefaultRadarMarginSides;
            public double RadarMarginBottom { get; set; } = DefaultRadarMarginBottom;
            public double AdaptiveRoiExpansion { get; set; } = DefaultAdaptiveRoiExpansion;
            public double AdaptiveOwnershipThreshold { get; set; } = DefaultAdaptiveOwnershipThreshold;
            [JsonPropertyName("SpecialRoiRadarStripWidth")]
            public double LensRadarStripWidth { get; set; } = DefaultLensRadarStripWidth;
            [JsonPropertyName("SpecialRoiExpansionStep")]
            public double LensRadarExpansionStep { get; set; } = DefaultLensRadarExpansionStep;
            [JsonPropertyName("SpecialRoiConflictTolerance")]
            public double LensRadarConflictTolerance { get; set; } = DefaultLensRadarConflictTolerance;
            [JsonPropertyName("SpecialRoiPaddingMargin")]
            public double LensRadarPaddingMargin { get; set; } = DefaultLensRadarPaddingMargin;
            public double RadarMinConfidence { get; set; } = DefaultRadarMinConfidence;
            public double RadarMinHeightRatio { get; set; } = DefaultRadarMinHeightRatio;
            public int RadarMinAlphaChars { get; set; } = DefaultRadarMinAlphaChars;
            public double MarginTolerance { get; set; } = DefaultMarginTolerance;
            public double ForeignOverlapThreshold { get; set; } = DefaultForeignOverlapThreshold;
            public bool EnableGlossaryFeedLog { get; set; } = DefaultEnableGlossaryFeedLog;
            public string GlossaryFeedLogFolder { get; set; } = DefaultGlossaryFeedLogFolder;
            public string AppUpdateManifestUrl { get; set; } = DefaultAppUpdateManifestUrl;
            public string GlossaryManifestUrl { get; set; } = DefaultGlossaryManifestUrl;
        }

        /// <summary>
        /// Full path of the settings file, fixed in the constructor and used by every load and
        /// save.
        /// </summary>
        private readonly string _configFilePath;
        /// <summary>
        /// Guards _config. The setters call SaveConfig while holding it, so file writes never
        /// interleave and the file order matches the order of changes.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Assigned only in the constructor; afterwards setters change this object in place.
        /// </summary>
        private AppConfigData _config;

        /// <summary>
        /// Set by <see cref="LoadConfig"/> when the v2.2 one-shot sentence-split migration sets
        /// <see cref="AppConfigData.SubtitleSentenceSplitEnabled"/> to false, so the constructor
        /// persists the migrated file right away.
        /// </summary>
        private bool _configMigrationPendingSave;

        /// <summary>
        /// Ensures the folder exists, loads, and saves once if LoadConfig applied the one-time
        /// migration. LoadConfig must run before the flag is tested because it is what sets the
        /// flag, and _config must be assigned before SaveConfig serializes it.
        /// </summary>
        public AppConfigurationService()
        {
            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solraro");
            // CreateDirectory does nothing when the folder already exists, so this is done on
            // every start.
            Directory.CreateDirectory(appDataDir);
            _configFilePath = Path.Combine(appDataDir, "app_config.json");

            _config = LoadConfig();
            if (_configMigrationPendingSave)
            {
                SaveConfig();
            }
        }

        // --- Properties ---

        public double FullScreenLensTopCropPercent
        {
            get { lock (_lock) { return _config.FullScreenLensTopCropPercent; } }
            // Clamps before storing: 0.8 becomes 0.5 and -0.1 becomes 0. LoadConfig uses the same
            // range, so change both together.
            set { lock (_lock) { _config.FullScreenLensTopCropPercent = Math.Max(0.0, Math.Min(0.5, value)); SaveConfig(); } }
        }

        public double FullScreenLensBottomCropPercent
        {
            get { lock (_lock) { return _config.FullScreenLensBottomCropPercent; } }
            set { lock (_lock) { _config.FullScreenLensBottomCropPercent = Math.Max(0.0, Math.Min(0.5, value)); SaveConfig(); } }
        }

        public int SubtitleStabilityScans
        {
            get { lock (_lock) { return _config.SubtitleStabilityScans; } }
            // Range 1 to 6, the same range LoadConfig applies after converting the millisecond
            // value, so 0 stores 1 and 9 stores 6.
            set { lock (_lock) { _config.SubtitleStabilityScans = Math.Max(1, Math.Min(6, value)); SaveConfig(); } }
        }

        public double SubtitleMinConfidence
        {
            get { lock (_lock) { return _config.SubtitleMinConfidence; } }
            // A request of 0.9 stores 0.7 and 0.1 stores 0.25.
            set { lock (_lock) { _config.SubtitleMinConfidence = Math.Max(0.25, Math.Min(0.7, value)); SaveConfig(); } }
        }

        public int SubtitleDialogCloseMs
        {
            get { lock (_lock) { return _config.SubtitleDialogCloseMs; } }
            // Range 500 to 5000 ms: asking for 100 stores 500.
            set { lock (_lock) { _config.SubtitleDialogCloseMs = Math.Max(500, Math.Min(5000, value)); SaveConfig(); } }
        }

        public bool IsVoiceTtsEnabled
        {
            get { lock (_lock) { return _config.IsVoiceTtsEnabled; } }
            // Stored without validation. Like every setter it saves even when the value hasn't
            // changed.
            set { lock (_lock) { _config.IsVoiceTtsEnabled = value; SaveConfig(); } }
        }

        public double? MainWindowTop
        {
            get { lock (_lock) { return _config.MainWindowTop; } }
            // Any double or null is accepted and saved as is.
            set { lock (_lock) { _config.MainWindowTop = value; SaveConfig(); } }
        }

        public double? MainWindowLeft
        {
            get { lock (_lock) { return _config.MainWindowLeft; } }
            set { lock (_lock) { _config.MainWindowLeft = value; SaveConfig(); } }
        }

        public int OcrBaseCleanliness
        {
            get { lock (_lock) { return _config.OcrBaseCleanliness; } }
            // Range 0 to 100, which keeps GetBoxScoreThresh between 0.1 and 0.8.
            set { lock (_lock) { _config.OcrBaseCleanliness = Math.Max(0, Math.Min(100, value)); SaveConfig(); } }
        }

        /// <summary>
        /// Reads OcrBaseCleanliness through its locked getter and maps 0 to 100 linearly onto 0.1
        /// to 0.8: 0 gives 0.1, 50 gives 0.45 and 100 gives 0.8.
        /// </summary>
        public double GetBoxScoreThresh() => 0.1 + (this.OcrBaseCleanliness / 100.0) * 0.7;

        public string SourceLanguage
        {
            // A blank value coming from the file reads as the default. Stored values are returned
            // in their stored casing, since only the setter lowercases.
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.SourceLanguage) ? DefaultSourceLanguage : _config.SourceLanguage; }
            // Lowercases with invariant culture, so "EN" is stored as "en"; blank input stores the
            // default instead.
            set { lock (_lock) { _config.SourceLanguage = string.IsNullOrWhiteSpace(value) ? DefaultSourceLanguage : value.ToLowerInvariant(); SaveConfig(); } }
        }

        public string TargetLanguage
        {
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.TargetLanguage) ? DefaultTargetLanguage : _config.TargetLanguage; }
            set { lock (_lock) { _config.TargetLanguage = string.IsNullOrWhiteSpace(value) ? DefaultTargetLanguage : value.ToLowerInvariant(); SaveConfig(); } }
        }

        public string LensVerticalTranslationEngine
        {
            // Normalized on read, on write and in LoadConfig. Text in the file in any casing reads
            // back as the exact engine constant.
            get { lock (_lock) return NormalizeTranslationEngine(_config.LensVerticalTranslationEngine, DefaultLensVerticalTranslationEngine); }
            set { lock (_lock) { _config.LensVerticalTranslationEngine = NormalizeTranslationEngine(value, DefaultLensVerticalTranslationEngine); SaveConfig(); } }
        }

        public string LensHorizontalTranslationEngine
        {
            get { lock (_lock) return NormalizeTranslationEngine(_config.LensHorizontalTranslationEngine, DefaultLensHorizontalTranslationEngine); }
            set { lock (_lock) { _config.LensHorizontalTranslationEngine = NormalizeTranslationEngine(value, DefaultLensHorizontalTranslationEngine); SaveConfig(); } }
        }

        public string VoiceTranslationEngine
        {
            get { lock (_lock) return NormalizeTranslationEngine(_config.VoiceTranslationEngine, DefaultVoiceTranslationEngine); }
            set { lock (_lock) { _config.VoiceTranslationEngine = NormalizeTranslationEngine(value, DefaultVoiceTranslationEngine); SaveConfig(); } }
        }

        public int SubtitleScanIntervalMs
        {
            get { lock (_lock) return _config.SubtitleScanIntervalMs; }
            // Range 100 to 500 ms. LoadConfig also divides the millisecond stability value by this
            // interval when the scan count is missing.
            set { lock (_lock) { _config.SubtitleScanIntervalMs = Math.Max(100, Math.Min(500, value)); SaveConfig(); } }
        }

        public int SubtitleTtsDebounceMs
        {
            get { lock (_lock) return _config.SubtitleTtsDebounceMs; }
            // Range 1000 to 5000 ms.
            set { lock (_lock) { _config.SubtitleTtsDebounceMs = Math.Max(1000, Math.Min(5000, value)); SaveConfig(); } }
        }

        public int SubtitleMaxRegions
        {
            get { lock (_lock) return _config.SubtitleMaxRegions; }
            // Range 5 to 30 regions.
            set { lock (_lock) { _config.SubtitleMaxRegions = Math.Max(5, Math.Min(30, value)); SaveConfig(); } }
        }

        public bool SubtitleSentenceSplitEnabled
        {
            get { lock (_lock) return _config.SubtitleSentenceSplitEnabled; }
            // The one-time migration in LoadConfig forces this to false once. After that, values
            // set here persist normally.
            set { lock (_lock) { _config.SubtitleSentenceSplitEnabled = value; SaveConfig(); } }
        }

        public string[] SubtitleAbbreviationWhitelist
        {
            // A null or empty stored list reads as the shared default array.
            get { lock (_lock) return _config.SubtitleAbbreviationWhitelist == null || _config.SubtitleAbbreviationWhitelist.Length == 0 ? DefaultSubtitleAbbreviationWhitelist : _config.SubtitleAbbreviationWhitelist; }
            // Keeps the caller's array reference as given; null or an empty array is replaced by
            // the default.
            set { lock (_lock) { _config.SubtitleAbbreviationWhitelist = value == null || value.Length == 0 ? DefaultSubtitleAbbreviationWhitelist : value; SaveConfig(); } }
        }

        public double LensMinConfidenceThreshold
        {
            get { lock (_lock) return _config.LensMinConfidenceThreshold; }
            // Range 0.15 to 0.5: 0.1 stores 0.15.
            set { lock (_lock) { _config.LensMinConfidenceThreshold = Math.Max(0.15, Math.Min(0.5, value)); SaveConfig(); } }
        }

        public int LensFastMaxRegions
        {
            get { lock (_lock) return _config.LensFastMaxRegions; }
            // Range 30 to 120 regions.
            set { lock (_lock) { _config.LensFastMaxRegions = Math.Max(30, Math.Min(120, value)); SaveConfig(); } }
        }

        public double LensVerticalTolerance
        {
            get { lock (_lock) return _config.LensVerticalTolerance; }
            // Range 2 to 15, matching LoadConfig.
            set { lock (_lock) { _config.LensVerticalTolerance = Math.Max(2, Math.Min(15, value)); SaveConfig(); } }
        }

        public double LensLargeGapThreshold
        {
            get { lock (_lock) return _config.LensLargeGapThreshold; }
            // Range 8 to 30, matching LoadConfig.
            set { lock (_lock) { _config.LensLargeGapThreshold = Math.Max(8, Math.Min(30, value)); SaveConfig(); } }
        }

        public double LensYGroupGapK
        {
            get { lock (_lock) return _config.LensYGroupGapK; }
            // Range 0.05 to 1.0.
            set { lock (_lock) { _config.LensYGroupGapK = Math.Max(0.05, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double LensYHeightK
        {
            get { lock (_lock) return _config.LensYHeightK; }
            set { lock (_lock) { _config.LensYHeightK = Math.Max(0.05, Math.Min(0.6, value)); SaveConfig(); } }
        }

        public double LensYWidthRatioK
        {
            get { lock (_lock) return _config.LensYWidthRatioK; }
            set { lock (_lock) { _config.LensYWidthRatioK = Math.Max(0.1, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double LensYColumnLeftToleranceK
        {
            get { lock (_lock) return _config.LensYColumnLeftToleranceK; }
            // Upper limit 8.0. This setter clamps 0 to 0.5, whereas LoadConfig first turns a zero
            // or negative value into the default 2.0 and then clamps.
            set { lock (_lock) { _config.LensYColumnLeftToleranceK = Math.Max(0.5, Math.Min(8.0, value)); SaveConfig(); } }
        }

        public double LensYUppercaseRatioThreshold
        {
            get { lock (_lock) return _config.LensYUppercaseRatioThreshold; }
            set { lock (_lock) { _config.LensYUppercaseRatioThreshold = Math.Max(0.2, Math.Min(0.9, value)); SaveConfig(); } }
        }

        public double LensYMergeXOverlapFactor
        {
            get { lock (_lock) return _config.LensYMergeXOverlapFactor; }
            // Zero is accepted here. LoadConfig, however, treats this factor and
            // LensYMergeXLeftDeltaFactor both being exactly zero as unset, so a saved pair of
            // zeros comes back as 0.45 and 1.0 on the next load.
            set { lock (_lock) { _config.LensYMergeXOverlapFactor = Math.Max(0, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double LensYMergeXLeftDeltaFactor
        {
            get { lock (_lock) return _config.LensYMergeXLeftDeltaFactor; }
            // Range 0 to 4.0; see the paired zero rule in LoadConfig.
            set { lock (_lock) { _config.LensYMergeXLeftDeltaFactor = Math.Max(0, Math.Min(4.0, value)); SaveConfig(); } }
        }

        public double LensYGroupParagraphsXAlignK
        {
            get { lock (_lock) return _config.LensYGroupParagraphsXAlignK; }
            // This setter clamps 0 to 0.25, while LoadConfig maps non-positive values to the
            // default 1.0.
            set { lock (_lock) { _config.LensYGroupParagraphsXAlignK = Math.Max(0.25, Math.Min(8.0, value)); SaveConfig(); } }
        }

        public bool UseRelativeHorizontalGrouperForLens
        {
            get { lock (_lock) return _config.UseRelativeHorizontalGrouperForLens; }
            set { lock (_lock) { _config.UseRelativeHorizontalGrouperForLens = value; SaveConfig(); } }
        }

        public double LensGroupGapFactorK
        {
            get { lock (_lock) return _config.LensGroupGapFactorK; }
            // Range 0.2 to 3.0.
            set { lock (_lock) { _config.LensGroupGapFactorK = Math.Max(0.2, Math.Min(3.0, value)); SaveConfig(); } }
        }

        public double LensFontFactorJ
        {
            get { lock (_lock) return _config.LensFontFactorJ; }
            // Range 0.4 to 1.6.
            set { lock (_lock) { _config.LensFontFactorJ = Math.Max(0.4, Math.Min(1.6, value)); SaveConfig(); } }
        }

        public double LensOverlapXMinFactor
        {
            get { lock (_lock) return _config.LensOverlapXMinFactor; }
            set { lock (_lock) { _config.LensOverlapXMinFactor = Math.Max(0, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double LensXParam
        {
            get { lock (_lock) return _config.LensXParam; }
            // Range 0.05 to 50, much wider than the Y counterpart below.
            set { lock (_lock) { _config.LensXParam = Math.Max(0.05, Math.Min(50.0, value)); SaveConfig(); } }
        }

        public double LensYParam
        {
            get { lock (_lock) return _config.LensYParam; }
            // Range 0.05 to 20.
            set { lock (_lock) { _config.LensYParam = Math.Max(0.05, Math.Min(20.0, value)); SaveConfig(); } }
        }

        public double RelativeHorizontalGapFactor
        {
            get { lock (_lock) return _config.RelativeHorizontalGapFactor; }
            set { lock (_lock) { _config.RelativeHorizontalGapFactor = Math.Max(0.1, Math.Min(5.0, value)); SaveConfig(); } }
        }

        public double RelativeHorizontalGapCapPx
        {
            get { lock (_lock) return _config.RelativeHorizontalGapCapPx; }
            // Range 0 to 200 pixels, and 0 is allowed.
            set { lock (_lock) { _config.RelativeHorizontalGapCapPx = Math.Max(0, Math.Min(200, value)); SaveConfig(); } }
        }

        public double RelativeHorizontalGapOverlapTolerance
        {
            get { lock (_lock) return _config.RelativeHorizontalGapOverlapTolerance; }
            set { lock (_lock) { _config.RelativeHorizontalGapOverlapTolerance = Math.Max(0, Math.Min(50, value)); SaveConfig(); } }
        }

        public double RelativeHorizontalGapHeightRatioMax
        {
            get { lock (_lock) return _config.RelativeHorizontalGapHeightRatioMax; }
            // Range 1.0 to 10.0, so a ratio below 1 is raised to 1.
            set { lock (_lock) { _config.RelativeHorizontalGapHeightRatioMax = Math.Max(1.0, Math.Min(10.0, value)); SaveConfig(); } }
        }

        public int LensOcrMaxRegions
        {
            get { lock (_lock) return _config.LensOcrMaxRegions; }
            // Range 20 to 100 regions, saved under the SpecialRoiMaxRegions key.
            set { lock (_lock) { _config.LensOcrMaxRegions = Math.Max(20, Math.Min(100, value)); SaveConfig(); } }
        }

        public int LensEdgeClipMarginPx
        {
            get { lock (_lock) return _config.LensEdgeClipMarginPx; }
            // Range 0 to 20 pixels. LoadConfig does not clamp this value, so the file value is
            // used as is until this setter runs.
            set { lock (_lock) { _config.LensEdgeClipMarginPx = Math.Max(0, Math.Min(20, value)); SaveConfig(); } }
        }

        public bool LensEdgeClipVerticalEnabled
        {
            get { lock (_lock) return _config.LensEdgeClipVerticalEnabled; }
            set { lock (_lock) { _config.LensEdgeClipVerticalEnabled = value; SaveConfig(); } }
        }

        public double LensOcrVerticalTolerance
        {
            get { lock (_lock) return _config.LensOcrVerticalTolerance; }
            // Range 10 to 50, matching LoadConfig.
            set { lock (_lock) { _config.LensOcrVerticalTolerance = Math.Max(10, Math.Min(50, value)); SaveConfig(); } }
        }

        public double LensOcrHorizontalGapTolerance
        {
            get { lock (_lock) return _config.LensOcrHorizontalGapTolerance; }
            set { lock (_lock) { _config.LensOcrHorizontalGapTolerance = Math.Max(15, Math.Min(70, value)); SaveConfig(); } }
        }

        public double LensOcrVerticalParagraphGap
        {
            get { lock (_lock) return _config.LensOcrVerticalParagraphGap; }
            set { lock (_lock) { _config.LensOcrVerticalParagraphGap = Math.Max(20, Math.Min(80, value)); SaveConfig(); } }
        }

        public double LensOcrHorizontalAlignmentTolerance
        {
            get { lock (_lock) return _config.LensOcrHorizontalAlignmentTolerance; }
            set { lock (_lock) { _config.LensOcrHorizontalAlignmentTolerance = Math.Max(30, Math.Min(100, value)); SaveConfig(); } }
        }

        public int LensOcrWaitKBaseSeconds
        {
            get { lock (_lock) return _config.LensOcrWaitKBaseSeconds; }
            // Range 1 to 120 seconds.
            set { lock (_lock) { _config.LensOcrWaitKBaseSeconds = Math.Max(1, Math.Min(120, value)); SaveConfig(); } }
        }

        public int LensOcrWaitKPerBboxSeconds
        {
            get { lock (_lock) return _config.LensOcrWaitKPerBboxSeconds; }
            // Zero is allowed here (0 to 60), unlike the base and max values, which start at 1.
            set { lock (_lock) { _config.LensOcrWaitKPerBboxSeconds = Math.Max(0, Math.Min(60, value)); SaveConfig(); } }
        }

        public int LensOcrWaitKMaxSeconds
        {
            get { lock (_lock) return _config.LensOcrWaitKMaxSeconds; }
            // Range 1 to 300 seconds. Each of the three wait values is clamped on its own, with no
            // ordering between them applied here.
            set { lock (_lock) { _config.LensOcrWaitKMaxSeconds = Math.Max(1, Math.Min(300, value)); SaveConfig(); } }
        }

        public int LensRadarSentinelIntervalSeconds
        {
            get { lock (_lock) return _config.LensRadarSentinelIntervalSeconds; }
            // Range 1 to 60 seconds. LoadConfig turns an exact zero into the default 5 but clamps
            // a negative value to 1.
            set { lock (_lock) { _config.LensRadarSentinelIntervalSeconds = Math.Max(1, Math.Min(60, value)); SaveConfig(); } }
        }

        public double LensResizeStepFactor
        {
            get { lock (_lock) return _config.LensResizeStepFactor; }
            // The only numeric setter with no upper bound: zero or negative stores the default
            // 0.08, and any positive value is kept.
            set { lock (_lock) { _config.LensResizeStepFactor = value <= 0 ? DefaultLensResizeStepFactor : value; SaveConfig(); } }
        }

        public bool OverlayHideDuringCapture
        {
            get { lock (_lock) return _config.OverlayHideDuringCapture; }
            set { lock (_lock) { _config.OverlayHideDuringCapture = value; SaveConfig(); } }
        }

        public int? RadarDetLimitSideLen
        {
            get { lock (_lock) return _config.RadarDetLimitSideLen; }
            // Nullable and unclamped; null is stored and saved as JSON null.
            set { lock (_lock) { _config.RadarDetLimitSideLen = value; SaveConfig(); } }
        }

        public double RadarMinBoxWidthPercent
        {
            get { lock (_lock) return _config.RadarMinBoxWidthPercent; }
            // Range 0.001 to 0.05. LoadConfig does not clamp the two box-size fractions, so file
            // values pass through until a setter runs.
            set { lock (_lock) { _config.RadarMinBoxWidthPercent = Math.Max(0.001, Math.Min(0.05, value)); SaveConfig(); } }
        }

        public double RadarMinBoxHeightPercent
        {
            get { lock (_lock) return _config.RadarMinBoxHeightPercent; }
            set { lock (_lock) { _config.RadarMinBoxHeightPercent = Math.Max(0.001, Math.Min(0.05, value)); SaveConfig(); } }
        }

        public double KRadarMinConfidence
        {
            // The field can hold null from an explicit JSON null, which reads as the default 0.3.
            // The setter always stores a clamped non-null value.
            get { lock (_lock) return _config.KRadarMinConfidence ?? DefaultKRadarMinConfidence; }
            set { lock (_lock) { _config.KRadarMinConfidence = Math.Max(0.0, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double KRadarMinWidth
        {
            get { lock (_lock) return _config.KRadarMinWidth ?? DefaultKRadarMinWidth; }
            // Same null-to-default read and the same 0.001 to 0.05 range as KRadarMinHeight.
            set { lock (_lock) { _config.KRadarMinWidth = Math.Max(0.001, Math.Min(0.05, value)); SaveConfig(); } }
        }

        public double KRadarMinHeight
        {
            get { lock (_lock) return _config.KRadarMinHeight ?? DefaultKRadarMinHeight; }
            set { lock (_lock) { _config.KRadarMinHeight = Math.Max(0.001, Math.Min(0.05, value)); SaveConfig(); } }
        }

        public int AutoRoiRadarReturnCycleCount
        {
            get { lock (_lock) return _config.AutoRoiRadarReturnCycleCount; }
            // Range 1 to 10 cycles.
            set { lock (_lock) { _config.AutoRoiRadarReturnCycleCount = Math.Max(1, Math.Min(10, value)); SaveConfig(); } }
        }

        public double AutoRoiStableThreshold
        {
            get { lock (_lock) return _config.AutoRoiStableThreshold; }
            // Range 0.5 to 1.0, clamped separately from AutoRoiChangedThreshold. LoadConfig leaves
            // both thresholds and the cycle count unclamped.
            set { lock (_lock) { _config.AutoRoiStableThreshold = Math.Max(0.5, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double AutoRoiChangedThreshold
        {
            get { lock (_lock) return _config.AutoRoiChangedThreshold; }
            set { lock (_lock) { _config.AutoRoiChangedThreshold = Math.Max(0.2, Math.Min(0.9, value)); SaveConfig(); } }
        }

        public double RadarMarginSides
        {
            get { lock (_lock) return _config.RadarMarginSides; }
            // Range 0 to 0.2 for the sides and 0 to 0.4 for the bottom, both also enforced in
            // LoadConfig.
            set { lock (_lock) { _config.RadarMarginSides = Math.Max(0.0, Math.Min(0.2, value)); SaveConfig(); } }
        }

        public double RadarMarginBottom
        {
            get { lock (_lock) return _config.RadarMarginBottom; }
            set { lock (_lock) { _config.RadarMarginBottom = Math.Max(0.0, Math.Min(0.4, value)); SaveConfig(); } }
        }

        public double AdaptiveRoiExpansion
        {
            get { lock (_lock) return _config.AdaptiveRoiExpansion; }
            // Range 0 to 0.2.
            set { lock (_lock) { _config.AdaptiveRoiExpansion = Math.Max(0.0, Math.Min(0.2, value)); SaveConfig(); } }
        }

        public double AdaptiveOwnershipThreshold
        {
            get { lock (_lock) return _config.AdaptiveOwnershipThreshold; }
            set { lock (_lock) { _config.AdaptiveOwnershipThreshold = Math.Max(0.0, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double LensRadarStripWidth
        {
            get { lock (_lock) return _config.LensRadarStripWidth; }
            // Range 0.01 to 0.3, saved under SpecialRoiRadarStripWidth.
            set { lock (_lock) { _config.LensRadarStripWidth = Math.Max(0.01, Math.Min(0.3, value)); SaveConfig(); } }
        }

        public double LensRadarExpansionStep
        {
            get { lock (_lock) return _config.LensRadarExpansionStep; }
            // Range 0.005 to 0.2, saved under SpecialRoiExpansionStep.
            set { lock (_lock) { _config.LensRadarExpansionStep = Math.Max(0.005, Math.Min(0.2, value)); SaveConfig(); } }
        }

        public double LensRadarConflictTolerance
        {
            get { lock (_lock) return _config.LensRadarConflictTolerance; }
            // Range 0.001 to 0.05, saved under SpecialRoiConflictTolerance.
            set { lock (_lock) { _config.LensRadarConflictTolerance = Math.Max(0.001, Math.Min(0.05, value)); SaveConfig(); } }
        }

        public double LensRadarPaddingMargin
        {
            get { lock (_lock) return _config.LensRadarPaddingMargin; }
            // Range 0 to 0.1, saved under SpecialRoiPaddingMargin.
            set { lock (_lock) { _config.LensRadarPaddingMargin = Math.Max(0.0, Math.Min(0.1, value)); SaveConfig(); } }
        }

        public double RadarMinConfidence
        {
            get { lock (_lock) return _config.RadarMinConfidence; }
            set { lock (_lock) { _config.RadarMinConfidence = Math.Max(0.0, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double RadarMinHeightRatio
        {
            get { lock (_lock) return _config.RadarMinHeightRatio; }
            // Range 0.1 to 1.0.
            set { lock (_lock) { _config.RadarMinHeightRatio = Math.Max(0.1, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public int RadarMinAlphaChars
        {
            get { lock (_lock) return _config.RadarMinAlphaChars; }
            // Integer count from 0 to 20, and 0 is allowed.
            set { lock (_lock) { _config.RadarMinAlphaChars = Math.Max(0, Math.Min(20, value)); SaveConfig(); } }
        }

        public double MarginTolerance
        {
            get { lock (_lock) return _config.MarginTolerance; }
            set { lock (_lock) { _config.MarginTolerance = Math.Max(0.0, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public double ForeignOverlapThreshold
        {
            get { lock (_lock) return _config.ForeignOverlapThreshold; }
            set { lock (_lock) { _config.ForeignOverlapThreshold = Math.Max(0.0, Math.Min(1.0, value)); SaveConfig(); } }
        }

        public bool EnableGlossaryFeedLog
        {
            get { lock (_lock) return _config.EnableGlossaryFeedLog; }
            // Stored without validation, and LoadConfig doesn't touch it.
            set { lock (_lock) { _config.EnableGlossaryFeedLog = value; SaveConfig(); } }
        }

        public string GlossaryFeedLogFolder
        {
            // LoadConfig doesn't replace a blank folder, so this getter's fallback is what
            // supplies the default in that case.
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.GlossaryFeedLogFolder) ? DefaultGlossaryFeedLogFolder : _config.GlossaryFeedLogFolder; }
            set { lock (_lock) { _config.GlossaryFeedLogFolder = string.IsNullOrWhiteSpace(value) ? DefaultGlossaryFeedLogFolder : value; SaveConfig(); } }
        }

        public string AppUpdateManifestUrl
        {
            // A blank value falls back here, and LoadConfig also replaces it on load.
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.AppUpdateManifestUrl) ? DefaultAppUpdateManifestUrl : _config.AppUpdateManifestUrl; }
            set { lock (_lock) { _config.AppUpdateManifestUrl = string.IsNullOrWhiteSpace(value) ? DefaultAppUpdateManifestUrl : value; SaveConfig(); } }
        }

        public string GlossaryManifestUrl
        {
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.GlossaryManifestUrl) ? DefaultGlossaryManifestUrl : _config.GlossaryManifestUrl; }
            set { lock (_lock) { _config.GlossaryManifestUrl = string.IsNullOrWhiteSpace(value) ? DefaultGlossaryManifestUrl : value; SaveConfig(); } }
        }

        public string LensHotkeyModifier
        {
            // Modifier text is kept as typed apart from the blank-to-default rule. FormatHotkey
            // treats "None" in any casing as meaning no modifier.
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.LensHotkeyModifier) ? DefaultLensHotkeyModifier : _config.LensHotkeyModifier; }
            set { lock (_lock) { _config.LensHotkeyModifier = string.IsNullOrWhiteSpace(value) ? DefaultLensHotkeyModifier : value; SaveConfig(); } }
        }
        public string LensHotkeyKey
        {
            // Unlike the overlay keys, this key isn't passed through NormalizeFunctionKey, so any
            // non-blank text is kept.
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.LensHotkeyKey) ? DefaultLensHotkeyKey : _config.LensHotkeyKey; }
            set { lock (_lock) { _config.LensHotkeyKey = string.IsNullOrWhiteSpace(value) ? DefaultLensHotkeyKey : value; SaveConfig(); } }
        }

        public string OverlayVoiceHotkeyModifier
        {
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.OverlayVoiceHotkeyModifier) ? DefaultOverlayVoiceHotkeyModifier : _config.OverlayVoiceHotkeyModifier; }
            set { lock (_lock) { _config.OverlayVoiceHotkeyModifier = string.IsNullOrWhiteSpace(value) ? DefaultOverlayVoiceHotkeyModifier : value; SaveConfig(); } }
        }
        public string OverlayVoiceHotkeyKey
        {
            // Normalized on read, on write and in LoadConfig, so an unsupported key reads as the
            // default F3.
            get { lock (_lock) return NormalizeFunctionKey(_config.OverlayVoiceHotkeyKey, DefaultOverlayVoiceHotkeyKey); }
            set { lock (_lock) { _config.OverlayVoiceHotkeyKey = NormalizeFunctionKey(value, DefaultOverlayVoiceHotkeyKey); SaveConfig(); } }
        }
        public string OverlayLensVerticalHotkeyModifier
        {
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.OverlayLensVerticalHotkeyModifier) ? DefaultOverlayLensVerticalHotkeyModifier : _config.OverlayLensVerticalHotkeyModifier; }
            set { lock (_lock) { _config.OverlayLensVerticalHotkeyModifier = string.IsNullOrWhiteSpace(value) ? DefaultOverlayLensVerticalHotkeyModifier : value; SaveConfig(); } }
        }
        public string OverlayLensVerticalHotkeyKey
        {
            get { lock (_lock) return NormalizeFunctionKey(_config.OverlayLensVerticalHotkeyKey, DefaultOverlayLensVerticalHotkeyKey); }
            // An unsupported key such as "F13" stores the default F1 instead.
            set { lock (_lock) { _config.OverlayLensVerticalHotkeyKey = NormalizeFunctionKey(value, DefaultOverlayLensVerticalHotkeyKey); SaveConfig(); } }
        }
        public string OverlayLensHorizontalHotkeyModifier
        {
            get { lock (_lock) return string.IsNullOrWhiteSpace(_config.OverlayLensHorizontalHotkeyModifier) ? DefaultOverlayLensHorizontalHotkeyModifier : _config.OverlayLensHorizontalHotkeyModifier; }
            set { lock (_lock) { _config.OverlayLensHorizontalHotkeyModifier = string.IsNullOrWhiteSpace(value) ? DefaultOverlayLensHorizontalHotkeyModifier : value; SaveConfig(); } }
        }
        public string OverlayLensHorizontalHotkeyKey
        {
            get { lock (_lock) return NormalizeFunctionKey(_config.OverlayLensHorizontalHotkeyKey, DefaultOverlayLensHorizontalHotkeyKey); }
            set { lock (_lock) { _config.OverlayLensHorizontalHotkeyKey = NormalizeFunctionKey(value, DefaultOverlayLensHorizontalHotkeyKey); SaveConfig(); } }
        }

        /// <summary>
        /// Maps free-form key text to one canonical spelling, or to the fallback. Checks run in
        /// this order: F1 to F12, Mouse4, Mouse5, NUMPAD0 to NUMPAD9, a single letter or digit,
        /// then SPACE, ENTER or TAB. Anything else returns the fallback instead of failing, so
        /// callers always get a usable key.
        /// </summary>
        private static string NormalizeFunctionKey(string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            var trimmed = value.Trim();
            // " f05 " trims to "f05", the span "05" parses to 5, and "F5" is returned. The default
            // integer parse also accepts a sign, so "F+3" gives "F3". "F13" fails the range check,
            // and since no later test matches it, the fallback is returned. A lone "F" is too
            // short here and ends in the single-letter case as "F".
            if (trimmed.Length >= 2 &&
                trimmed.StartsWith("F", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(trimmed.AsSpan(1), out var functionNumber) &&
                functionNumber is >= 1 and <= 12)
            {
                return $"F{functionNumber}";
            }

            // Matched in any casing and returned in this exact casing.
            if (string.Equals(trimmed, "Mouse4", StringComparison.OrdinalIgnoreCase))
            {
                return "Mouse4";
            }

            if (string.Equals(trimmed, "Mouse5", StringComparison.OrdinalIgnoreCase))
            {
                return "Mouse5";
            }

            // Requires exactly seven characters, so "numpad7" becomes "NUMPAD7" while "NUMPAD10"
            // ends at the fallback.
            if (trimmed.Length == 7 &&
                trimmed.StartsWith("NUMPAD", StringComparison.OrdinalIgnoreCase) &&
                trimmed[6] is >= '0' and <= '9')
            {
                return $"NUMPAD{trimmed[6]}";
            }

            // "a" yields "A". A lone symbol such as "-", or a letter outside A to Z after
            // invariant uppercasing, is rejected.
            if (trimmed.Length == 1)
            {
                var ch = char.ToUpperInvariant(trimmed[0]);
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
                {
                    return ch.ToString();
                }
            }

            var upper = trimmed.ToUpperInvariant();
            // Compared after uppercasing, so "space" returns "SPACE".
            if (upper == "SPACE" || upper == "ENTER" || upper == "TAB")
            {
                return upper;
            }

            return fallback;
        }

        /// <summary>
        /// Joins modifier and key with " + ": ("Ctrl", "F4") gives "Ctrl + F4", while a blank
        /// modifier or "None" in any casing gives just "F4". The key is used exactly as passed.
        /// </summary>
        public static string FormatHotkey(string modifier, string key)
        {
            return string.IsNullOrWhiteSpace(modifier) || string.Equals(modifier, "None", StringComparison.OrdinalIgnoreCase)
                ? key
                : $"{modifier} + {key}";
        }

        /// <summary>
        /// Builds a five-line display string. Three lines come from the overlay vertical,
        /// horizontal and voice hotkeys, resolved with the same fallbacks as their getters, and the
        /// last two lines are fixed text. It reads the fields directly under one lock instead of
        /// calling the getters, so all three hotkeys come from one consistent snapshot.
        /// </summary>
        public string GetHotkeysSummary()
        {
            lock (_lock)
            {
                var lvMod = string.IsNullOrWhiteSpace(_config.OverlayLensVerticalHotkeyModifier)
                    ? DefaultOverlayLensVerticalHotkeyModifier
                    : _config.OverlayLensVerticalHotkeyModifier;
                var lvKey = NormalizeFunctionKey(_config.OverlayLensVerticalHotkeyKey, DefaultOverlayLensVerticalHotkeyKey);
                var lhMod = string.IsNullOrWhiteSpace(_config.OverlayLensHorizontalHotkeyModifier)
                    ? DefaultOverlayLensHorizontalHotkeyModifier
                    : _config.OverlayLensHorizontalHotkeyModifier;
                var lhKey = NormalizeFunctionKey(_config.OverlayLensHorizontalHotkeyKey, DefaultOverlayLensHorizontalHotkeyKey);
                var voxMod = string.IsNullOrWhiteSpace(_config.OverlayVoiceHotkeyModifier)
                    ? DefaultOverlayVoiceHotkeyModifier
                    : _config.OverlayVoiceHotkeyModifier;
                var voxKey = NormalizeFunctionKey(_config.OverlayVoiceHotkeyKey, DefaultOverlayVoiceHotkeyKey);

                // Lines are joined with a bare newline character; the labels are fixed in the code
                // and don't depend on the settings.
                return $"Lente Grande — {FormatHotkey(lvMod, lvKey)}\n" +
                       $"Lente Piccola — {FormatHotkey(lhMod, lhKey)}\n" +
                       $"Sottotitoli — {FormatHotkey(voxMod, voxKey)}\n" +
                       $"Allarga la lente attiva — Ctrl + più\n" +
                       $"Stringi la lente attiva — Ctrl + meno";
            }
        }

        /// <summary>
        /// Returns the data to use and never throws for a bad file. A missing file, a file whose
        /// JSON is the literal null, or any read or parse exception all give fresh defaults.
        /// Otherwise it clamps every ranged field, normalizes blank or unknown strings and applies
        /// the one-time migration, changing the deserialized object before returning it. It is
        /// called only from the constructor, outside the lock.
        /// </summary>
        private AppConfigData LoadConfig()
        {
            if (!File.Exists(_configFilePath))
            {
                // Fresh data marks the migration as already applied, so a first run never triggers
                // the one-time reset and save.
                return new AppConfigData
                {
                    SubtitleStabilityScans = DefaultSubtitleStabilityScans,
                    SubtitleMinConfidence = DefaultSubtitleMinConfidence,
                    VoiceSplitMigrationApplied = true
                };
            }

            try
            {
                var json = File.ReadAllText(_configFilePath);
                // Keys are matched exactly, since the serializer is case-sensitive by default.
                // Absent keys keep initializer values, and malformed JSON or a type mismatch
                // throws into the catch below.
                var data = JsonSerializer.Deserialize<AppConfigData>(json);
                
                if (data != null)
                {
                    // Unknown engine names in the file become the per-setting default here, so the
                    // getters normally see canonical values.
                    data.LensVerticalTranslationEngine = NormalizeTranslationEngine(data.LensVerticalTranslationEngine, DefaultLensVerticalTranslationEngine);
                    data.LensHorizontalTranslationEngine = NormalizeTranslationEngine(data.LensHorizontalTranslationEngine, DefaultLensHorizontalTranslationEngine);
                    data.VoiceTranslationEngine = NormalizeTranslationEngine(data.VoiceTranslationEngine, DefaultVoiceTranslationEngine);
                    // Only null is replaced here; a whitespace-only modifier is left for the
                    // getters' blank check.
                    if (data.OverlayVoiceHotkeyModifier == null) data.OverlayVoiceHotkeyModifier = DefaultOverlayVoiceHotkeyModifier;
                    data.OverlayVoiceHotkeyKey = NormalizeFunctionKey(data.OverlayVoiceHotkeyKey, DefaultOverlayVoiceHotkeyKey);
                    if (data.OverlayLensVerticalHotkeyModifier == null) data.OverlayLensVerticalHotkeyModifier = DefaultOverlayLensVerticalHotkeyModifier;
                    data.OverlayLensVerticalHotkeyKey = NormalizeFunctionKey(data.OverlayLensVerticalHotkeyKey, DefaultOverlayLensVerticalHotkeyKey);
                    if (data.OverlayLensHorizontalHotkeyModifier == null) data.OverlayLensHorizontalHotkeyModifier = DefaultOverlayLensHorizontalHotkeyModifier;
                    data.OverlayLensHorizontalHotkeyKey = NormalizeFunctionKey(data.OverlayLensHorizontalHotkeyKey, DefaultOverlayLensHorizontalHotkeyKey);
                    data.FullScreenLensTopCropPercent = Math.Max(0.0, Math.Min(0.5, data.FullScreenLensTopCropPercent));
                    data.FullScreenLensBottomCropPercent = Math.Max(0.0, Math.Min(0.5, data.FullScreenLensBottomCropPercent));
                    data.SubtitleDialogCloseMs = Math.Max(500, Math.Min(5000, data.SubtitleDialogCloseMs));
                    // A scan count of zero or less means the file lacked it. If a positive
                    // SubtitleStabilityMs is present, it is divided by the scan interval and
                    // rounded, as shown below.
                    if (data.SubtitleStabilityScans <= 0)
                    {
                        // v2.1 → v2.2: derive a scan count from the older ms-based setting if present.
                        var scanMs = Math.Max(100, data.SubtitleScanIntervalMs > 0 ? data.SubtitleScanIntervalMs : DefaultSubtitleScanIntervalMs);
                        if (data.SubtitleStabilityMsLegacy > 0)
                        {
                            // With interval 250: 600 / 250 = 2.4 rounds to 2, and 1000 / 250 = 4.
                            // Math.Round rounds halves to even, so 625 / 250 = 2.5 gives 2. 3000 /
                            // 250 = 12 is clamped to 6.
                            data.SubtitleStabilityScans = Math.Max(1, Math.Min(6, (int)Math.Round((double)data.SubtitleStabilityMsLegacy / scanMs)));
                        }
                    }
                    // The count is still zero or negative only when no positive millisecond value
                    // existed; the fallback is then 2.
                    if (data.SubtitleStabilityScans <= 0)
                    {
                        data.SubtitleStabilityScans = DefaultSubtitleStabilityScans;
                    }
                    data.SubtitleStabilityScans = Math.Max(1, Math.Min(6, data.SubtitleStabilityScans));
                    // Zero usually means the key was missing, since the data class has no
                    // initializer for this property.
                    if (data.SubtitleMinConfidence <= 0)
                    {
                        data.SubtitleMinConfidence = DefaultSubtitleMinConfidence;
                    }
                    data.SubtitleMinConfidence = Math.Max(0.25, Math.Min(0.7, data.SubtitleMinConfidence));
                    data.OcrBaseCleanliness = Math.Max(0, Math.Min(100, data.OcrBaseCleanliness));
                    data.SubtitleScanIntervalMs = Math.Max(100, Math.Min(500, data.SubtitleScanIntervalMs));
                    data.SubtitleTtsDebounceMs = Math.Max(1000, Math.Min(5000, data.SubtitleTtsDebounceMs));
                    data.SubtitleMaxRegions = Math.Max(5, Math.Min(30, data.SubtitleMaxRegions));
                    // A JSON null and an empty array both become the shared default array.
                    if (data.SubtitleAbbreviationWhitelist == null || data.SubtitleAbbreviationWhitelist.Length == 0)
                        data.SubtitleAbbreviationWhitelist = DefaultSubtitleAbbreviationWhitelist;
                    data.LensMinConfidenceThreshold = Math.Max(0.15, Math.Min(0.5, data.LensMinConfidenceThreshold));
                    data.LensFastMaxRegions = Math.Max(30, Math.Min(120, data.LensFastMaxRegions));
                    data.LensVerticalTolerance = Math.Max(2, Math.Min(15, data.LensVerticalTolerance));
                    data.LensLargeGapThreshold = Math.Max(8, Math.Min(30, data.LensLargeGapThreshold));
                    data.LensYGroupGapK = Math.Max(0.05, Math.Min(1.0, data.LensYGroupGapK));
                    data.LensYHeightK = Math.Max(0.05, Math.Min(0.6, data.LensYHeightK));
                    data.LensYWidthRatioK = Math.Max(0.1, Math.Min(1.0, data.LensYWidthRatioK));
                    // A non-positive value is treated as unset and replaced by the default before
                    // clamping, so 0 becomes 2.0 rather than the clamp floor 0.5.
                    if (data.LensYColumnLeftToleranceK <= 0) data.LensYColumnLeftToleranceK = DefaultLensYColumnLeftToleranceK;
                    data.LensYColumnLeftToleranceK = Math.Max(0.5, Math.Min(8.0, data.LensYColumnLeftToleranceK));
                    data.LensYUppercaseRatioThreshold = Math.Max(0.2, Math.Min(0.9, data.LensYUppercaseRatioThreshold));
                    // Only the pair of exact zeros counts as unset: a file with 0 and 0 gets 0.45
                    // and 1.0, while 0 and 0.7 keeps both values as written.
                    if (data.LensYMergeXOverlapFactor == 0.0 && data.LensYMergeXLeftDeltaFactor == 0.0)
                    {
                        data.LensYMergeXOverlapFactor = DefaultLensYMergeXOverlapFactor;
                        data.LensYMergeXLeftDeltaFactor = DefaultLensYMergeXLeftDeltaFactor;
                    }
                    data.LensYMergeXOverlapFactor = Math.Max(0, Math.Min(1.0, data.LensYMergeXOverlapFactor));
                    data.LensYMergeXLeftDeltaFactor = Math.Max(0, Math.Min(4.0, data.LensYMergeXLeftDeltaFactor));
                    if (data.LensYGroupParagraphsXAlignK <= 0) data.LensYGroupParagraphsXAlignK = DefaultLensYGroupParagraphsXAlignK;
                    data.LensYGroupParagraphsXAlignK = Math.Max(0.25, Math.Min(8.0, data.LensYGroupParagraphsXAlignK));
                    data.LensGroupGapFactorK = Math.Max(0.2, Math.Min(3.0, data.LensGroupGapFactorK));
                    data.LensFontFactorJ = Math.Max(0.4, Math.Min(1.6, data.LensFontFactorJ));
                    data.LensOverlapXMinFactor = Math.Max(0, Math.Min(1.0, data.LensOverlapXMinFactor));
                    data.LensXParam = Math.Max(0.05, Math.Min(50.0, data.LensXParam));
                    data.LensYParam = Math.Max(0.05, Math.Min(20.0, data.LensYParam));
                    data.RelativeHorizontalGapFactor = Math.Max(0.1, Math.Min(5.0, data.RelativeHorizontalGapFactor));
                    data.RelativeHorizontalGapCapPx = Math.Max(0, Math.Min(200, data.RelativeHorizontalGapCapPx));
                    data.RelativeHorizontalGapOverlapTolerance = Math.Max(0, Math.Min(50, data.RelativeHorizontalGapOverlapTolerance));
                    data.RelativeHorizontalGapHeightRatioMax = Math.Max(1.0, Math.Min(10.0, data.RelativeHorizontalGapHeightRatioMax));
                    data.LensOcrMaxRegions = Math.Max(20, Math.Min(100, data.LensOcrMaxRegions));
                    data.LensOcrVerticalTolerance = Math.Max(10, Math.Min(50, data.LensOcrVerticalTolerance));
                    data.LensOcrHorizontalGapTolerance = Math.Max(15, Math.Min(70, data.LensOcrHorizontalGapTolerance));
                    data.LensOcrVerticalParagraphGap = Math.Max(20, Math.Min(80, data.LensOcrVerticalParagraphGap));
                    data.LensOcrHorizontalAlignmentTolerance = Math.Max(30, Math.Min(100, data.LensOcrHorizontalAlignmentTolerance));
                    // All three zero counts as unset and restores 3, 3 and 30. If any one is
                    // non-zero, each is clamped on its own, so 0, 0, 10 becomes base 1, per-bbox 0
                    // and max 10.
                    if (data.LensOcrWaitKBaseSeconds == 0 && data.LensOcrWaitKPerBboxSeconds == 0 && data.LensOcrWaitKMaxSeconds == 0)
                    {
                        data.LensOcrWaitKBaseSeconds = DefaultLensOcrWaitKBaseSeconds;
                        data.LensOcrWaitKPerBboxSeconds = DefaultLensOcrWaitKPerBboxSeconds;
                        data.LensOcrWaitKMaxSeconds = DefaultLensOcrWaitKMaxSeconds;
                    }
                    data.LensOcrWaitKBaseSeconds = Math.Max(1, Math.Min(120, data.LensOcrWaitKBaseSeconds));
                    data.LensOcrWaitKPerBboxSeconds = Math.Max(0, Math.Min(60, data.LensOcrWaitKPerBboxSeconds));
                    data.LensOcrWaitKMaxSeconds = Math.Max(1, Math.Min(300, data.LensOcrWaitKMaxSeconds));
                    // Only an exact zero takes the default 5; a negative value skips this check
                    // and the clamp below raises it to 1.
                    if (data.LensRadarSentinelIntervalSeconds == 0)
                    {
                        data.LensRadarSentinelIntervalSeconds = DefaultLensRadarSentinelIntervalSeconds;
                    }
                    data.LensRadarSentinelIntervalSeconds = Math.Max(1, Math.Min(60, data.LensRadarSentinelIntervalSeconds));
                    // Only a floor check: positive values pass unchanged, as in the setter.
                    if (data.LensResizeStepFactor <= 0)
                    {
                        data.LensResizeStepFactor = DefaultLensResizeStepFactor;
                    }
                    data.RadarMarginSides = Math.Max(0.0, Math.Min(0.2, data.RadarMarginSides));
                    data.RadarMarginBottom = Math.Max(0.0, Math.Min(0.4, data.RadarMarginBottom));
                    data.AdaptiveRoiExpansion = Math.Max(0.0, Math.Min(0.2, data.AdaptiveRoiExpansion));
                    data.AdaptiveOwnershipThreshold = Math.Max(0.0, Math.Min(1.0, data.AdaptiveOwnershipThreshold));
                    data.LensRadarStripWidth = Math.Max(0.01, Math.Min(0.3, data.LensRadarStripWidth));
                    data.LensRadarExpansionStep = Math.Max(0.005, Math.Min(0.2, data.LensRadarExpansionStep));
                    data.LensRadarConflictTolerance = Math.Max(0.001, Math.Min(0.05, data.LensRadarConflictTolerance));
                    data.LensRadarPaddingMargin = Math.Max(0.0, Math.Min(0.1, data.LensRadarPaddingMargin));
                    // A JSON null stays null so the getters can supply the default; only values
                    // that are present get clamped.
                    if (data.KRadarMinConfidence.HasValue)
                        data.KRadarMinConfidence = Math.Max(0.0, Math.Min(1.0, data.KRadarMinConfidence.Value));
                    if (data.KRadarMinWidth.HasValue)
                        data.KRadarMinWidth = Math.Max(0.001, Math.Min(0.05, data.KRadarMinWidth.Value));
                    if (data.KRadarMinHeight.HasValue)
                        data.KRadarMinHeight = Math.Max(0.001, Math.Min(0.05, data.KRadarMinHeight.Value));
                    data.RadarMinConfidence = Math.Max(0.0, Math.Min(1.0, data.RadarMinConfidence));
                    data.RadarMinHeightRatio = Math.Max(0.1, Math.Min(1.0, data.RadarMinHeightRatio));
                    data.RadarMinAlphaChars = Math.Max(0, Math.Min(20, data.RadarMinAlphaChars));
                    data.MarginTolerance = Math.Max(0.0, Math.Min(1.0, data.MarginTolerance));
                    data.ForeignOverlapThreshold = Math.Max(0.0, Math.Min(1.0, data.ForeignOverlapThreshold));
                    // Manifest URLs get blank-to-default here, while GlossaryFeedLogFolder relies
                    // on its getter.
                    if (string.IsNullOrWhiteSpace(data.AppUpdateManifestUrl)) data.AppUpdateManifestUrl = DefaultAppUpdateManifestUrl;
                    if (string.IsNullOrWhiteSpace(data.GlossaryManifestUrl)) data.GlossaryManifestUrl = DefaultGlossaryManifestUrl;
                    // A file that lacks VoiceSplitMigrationApplied, or has it false, gets sentence
                    // splitting turned off once and the flag set. The constructor then saves, so
                    // the next load skips this block and later choices stick.
                    if (!data.VoiceSplitMigrationApplied)
                    {
                        data.SubtitleSentenceSplitEnabled = false;
                        data.VoiceSplitMigrationApplied = true;
                        _configMigrationPendingSave = true;
                        FileLogger.Instance.WriteLine("AppConfigurationService", "Migrazione voce (one-shot): SubtitleSentenceSplitEnabled=false, VoiceSplitMigrationApplied=true.");
                    }
                    return data;
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged and the method falls through to defaults.
                // _configMigrationPendingSave stays unset, so the file on disk is left alone until
                // the first setter saves over it.
                FileLogger.Instance.WriteLine("AppConfigurationService", $"Errore nel caricamento configurazione: {ex}");
            }

            return new AppConfigData
            {
                SubtitleStabilityScans = DefaultSubtitleStabilityScans,
                SubtitleMinConfidence = DefaultSubtitleMinConfidence,
                VoiceSplitMigrationApplied = true
            };
        }

        /// <summary>
        /// Serializes all of _config as indented JSON and overwrites the file in one call. Callers
        /// hold _lock, except the constructor, which runs before the instance can be shared.
        /// Failures are logged and swallowed, so the changed value stays in memory even when the
        /// write fails.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                // A new options object is made on each save. The JsonPropertyName attributes
                // decide the key names written, so the file keeps its SpecialRoi- and K_radar-
                // keys.
                var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception ex)
            {
                FileLogger.Instance.WriteLine("AppConfigurationService", $"Errore nel salvataggio configurazione: {ex}");
            }
        }

        /// <summary>
        /// Accepts either engine name in any casing and returns its exact constant. Null, blank or
        /// any other text gives the fallback: "marian" becomes "Marian", while "" returns the
        /// fallback.
        /// </summary>
        private static string NormalizeTranslationEngine(string? value, string fallback)
        {
            if (string.Equals(value, TranslationEngineMarian, StringComparison.OrdinalIgnoreCase))
                return TranslationEngineMarian;
            if (string.Equals(value, TranslationEngineGoogle, StringComparison.OrdinalIgnoreCase))
                return TranslationEngineGoogle;
            return fallback;
        }
    }
}
