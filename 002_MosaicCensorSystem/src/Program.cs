/*
 * Defines the program's entry point and a typed wrapper over the compiled string resources. Each
 * Strings property looks up its key in one shared ResourceManager on every read, using the
 * settable Culture, and falls back to an empty string when no value is found. Main picks one of
 * two paths. One is a window-less GPU detection mode, which writes a JSON config file and exits
 * with a status code. The other starts the WPF app. Before the app object is created, RunApp reads
 * the saved language preference and applies it to Strings.Culture, to the current thread and to
 * threads started later, so that step has to stay ahead of MosaicApp construction.
 */
using Microsoft.Win32;
using MosaicCensorSystem.Properties;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using MosaicCensorSystem.Helpers;
using MosaicCensorSystem.Services;
using MosaicCensorSystem.Utils;

namespace MosaicCensorSystem.Properties
{
    /// <summary>
    /// The properties are computed on every read and never cached. Assigning Culture therefore
    /// changes what the next read returns, but text that callers already copied into a control or a
    /// log line keeps the language it had when it was read.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// The base name has to match the manifest name of the embedded resources, and the assembly
        /// is taken from this type. If the resx is moved or renamed and this string is not updated,
        /// every lookup fails. For a culture without its own entry, the manager falls back through
        /// parent cultures to the neutral resources.
        /// </summary>
        private static readonly System.Resources.ResourceManager _rm = new System.Resources.ResourceManager("MosaicCensorSystem.Properties.Strings", typeof(Strings).Assembly);

        /// <summary>
        /// Exposes the same manager so code can look up a key given as a string instead of through
        /// a property. Such calls should pass Culture so they agree with the properties below.
        /// </summary>
        public static System.Resources.ResourceManager ResourceManager => _rm;
        /// <summary>
        /// When this is null, GetString uses the calling thread's CurrentUICulture. RunApp sets
        /// both this and the main thread's UI culture to the same value, so on that thread both
        /// paths return the same language.
        /// </summary>
        public static System.Globalization.CultureInfo? Culture { get; set; }

        /// <summary>
        /// Every property below follows one pattern. The key is normally the property name spelled
        /// exactly. GetString returns null when no resource set in the fallback chain holds that
        /// key, and ?? turns that null into string.Empty, so callers never receive null. A
        /// misspelled key therefore shows up as blank text instead of an exception.
        /// </summary>
        public static string AppTitle => _rm.GetString("AppTitle", Culture) ?? string.Empty;
        public static string BboxExpandDescription => _rm.GetString("BboxExpandDescription", Culture) ?? string.Empty;
        public static string BboxExpandHeader => _rm.GetString("BboxExpandHeader", Culture) ?? string.Empty;
        public static string BtnCudnnCopyDone => _rm.GetString("BtnCudnnCopyDone", Culture) ?? string.Empty;
        public static string ButtonApplyAllToAll => _rm.GetString("ButtonApplyAllToAll", Culture) ?? string.Empty;
        public static string ButtonBboxExpandSetup => _rm.GetString("ButtonBboxExpandSetup", Culture) ?? string.Empty;
        public static string ButtonCancel => _rm.GetString("ButtonCancel", Culture) ?? string.Empty;
        public static string ButtonCaptureAndSave => _rm.GetString("ButtonCaptureAndSave", Culture) ?? string.Empty;
        public static string ButtonCaptureLabel => _rm.GetString("ButtonCaptureLabel", Culture) ?? string.Empty;
        public static string ButtonClearKey => _rm.GetString("ButtonClearKey", Culture) ?? string.Empty;
        public static string ButtonClose => _rm.GetString("ButtonClose", Culture) ?? string.Empty;
        public static string ButtonGpuCheck => _rm.GetString("ButtonGpuCheck", Culture) ?? string.Empty;
        public static string ButtonHotkeySetupLabel => _rm.GetString("ButtonHotkeySetupLabel", Culture) ?? string.Empty;
        public static string ButtonPatreonConnectBig => _rm.GetString("ButtonPatreonConnectBig", Culture) ?? string.Empty;
        public static string ButtonPatreonConnectShort => _rm.GetString("ButtonPatreonConnectShort", Culture) ?? string.Empty;
        public static string ButtonPatreonDisconnect => _rm.GetString("ButtonPatreonDisconnect", Culture) ?? string.Empty;
        public static string ButtonPatreonSkip => _rm.GetString("ButtonPatreonSkip", Culture) ?? string.Empty;
        public static string ButtonResetAll => _rm.GetString("ButtonResetAll", Culture) ?? string.Empty;
        public static string ButtonResetDefault => _rm.GetString("ButtonResetDefault", Culture) ?? string.Empty;
        public static string ButtonSafeZoneSetup => _rm.GetString("ButtonSafeZoneSetup", Culture) ?? string.Empty;
        public static string ButtonSave => _rm.GetString("ButtonSave", Culture) ?? string.Empty;
        public static string ButtonSaveClose => _rm.GetString("ButtonSaveClose", Culture) ?? string.Empty;
        public static string ButtonSelectDone => _rm.GetString("ButtonSelectDone", Culture) ?? string.Empty;
        public static string ButtonStart => _rm.GetString("ButtonStart", Culture) ?? string.Empty;
        public static string ButtonStartLabel => _rm.GetString("ButtonStartLabel", Culture) ?? string.Empty;
        public static string ButtonStickerSetup => _rm.GetString("ButtonStickerSetup", Culture) ?? string.Empty;
        public static string ButtonStop => _rm.GetString("ButtonStop", Culture) ?? string.Empty;
        public static string ButtonStopLabel => _rm.GetString("ButtonStopLabel", Culture) ?? string.Empty;
        public static string ChipPrecision => _rm.GetString("ChipPrecision", Culture) ?? string.Empty;
        public static string ChipStandard => _rm.GetString("ChipStandard", Culture) ?? string.Empty;
        public static string FeatureCaptionShort => _rm.GetString("FeatureCaptionShort", Culture) ?? string.Empty;
        public static string FeatureStickerShort => _rm.GetString("FeatureStickerShort", Culture) ?? string.Empty;
        /// <summary>
        /// These GPU_ texts are for display only. RunGpuDetect writes the fixed literals "cuda" and
        /// "directml" into its config, not these localized strings, so the file's content does not
        /// depend on the language setting.
        /// </summary>
        public static string GPU_CPU => _rm.GetString("GPU_CPU", Culture) ?? string.Empty;
        public static string GPU_CUDA => _rm.GetString("GPU_CUDA", Culture) ?? string.Empty;
        public static string GPU_DirectML => _rm.GetString("GPU_DirectML", Culture) ?? string.Empty;
        public static string GroupControls => _rm.GetString("GroupControls", Culture) ?? string.Empty;
        public static string GroupLog => _rm.GetString("GroupLog", Culture) ?? string.Empty;
        public static string GroupSettings => _rm.GetString("GroupSettings", Culture) ?? string.Empty;
        public static string GroupTargets => _rm.GetString("GroupTargets", Culture) ?? string.Empty;
        public static string HotkeyDescription => _rm.GetString("HotkeyDescription", Culture) ?? string.Empty;
        public static string HotkeyHeader => _rm.GetString("HotkeyHeader", Culture) ?? string.Empty;
        public static string HotkeyLabelCapture => _rm.GetString("HotkeyLabelCapture", Culture) ?? string.Empty;
        public static string HotkeyLabelStart => _rm.GetString("HotkeyLabelStart", Culture) ?? string.Empty;
        public static string HotkeyLabelStop => _rm.GetString("HotkeyLabelStop", Culture) ?? string.Empty;
        public static string LabelCaptions => _rm.GetString("LabelCaptions", Culture) ?? string.Empty;
        public static string LabelCensorStrength => _rm.GetString("LabelCensorStrength", Culture) ?? string.Empty;
        public static string LabelCensorTypeBlackBox => _rm.GetString("LabelCensorTypeBlackBox", Culture) ?? string.Empty;
        public static string LabelCensorTypeBlackBoxShort => _rm.GetString("LabelCensorTypeBlackBoxShort", Culture) ?? string.Empty;
        public static string LabelCensorTypeBlur => _rm.GetString("LabelCensorTypeBlur", Culture) ?? string.Empty;
        public static string LabelCensorTypeGaussian => _rm.GetString("LabelCensorTypeGaussian", Culture) ?? string.Empty;
        public static string LabelCensorTypeMosaic => _rm.GetString("LabelCensorTypeMosaic", Culture) ?? string.Empty;
        public static string LabelConfidence => _rm.GetString("LabelConfidence", Culture) ?? string.Empty;
        public static string LabelDetection => _rm.GetString("LabelDetection", Culture) ?? string.Empty;
        public static string LabelDpiCompat => _rm.GetString("LabelDpiCompat", Culture) ?? string.Empty;
        public static string LabelEffect => _rm.GetString("LabelEffect", Culture) ?? string.Empty;
        public static string LabelExecutionMode => _rm.GetString("LabelExecutionMode", Culture) ?? string.Empty;
        public static string LabelFps => _rm.GetString("LabelFps", Culture) ?? string.Empty;
        public static string LabelModelType => _rm.GetString("LabelModelType", Culture) ?? string.Empty;
        public static string LabelStickers => _rm.GetString("LabelStickers", Culture) ?? string.Empty;
        public static string LblCudnnCopiedCount => _rm.GetString("LblCudnnCopiedCount", Culture) ?? string.Empty;
        public static string LblCudnnCopyFail => _rm.GetString("LblCudnnCopyFail", Culture) ?? string.Empty;
        public static string LblCudnnNoFiles => _rm.GetString("LblCudnnNoFiles", Culture) ?? string.Empty;
        public static string LblCudnnNoPermission => _rm.GetString("LblCudnnNoPermission", Culture) ?? string.Empty;
        public static string LoadingAcceleratorOk => _rm.GetString("LoadingAcceleratorOk", Culture) ?? string.Empty;
        public static string LoadingAcceleratorWarn => _rm.GetString("LoadingAcceleratorWarn", Culture) ?? string.Empty;
        public static string LoadingCalculatingTier => _rm.GetString("LoadingCalculatingTier", Culture) ?? string.Empty;
        public static string LoadingConnectingCensor => _rm.GetString("LoadingConnectingCensor", Culture) ?? string.Empty;
        public static string LoadingFooterHint => _rm.GetString("LoadingFooterHint", Culture) ?? string.Empty;
        public static string LoadingMeasuringBeta => _rm.GetString("LoadingMeasuringBeta", Culture) ?? string.Empty;
        public static string LoadingMeasuringSize => _rm.GetString("LoadingMeasuringSize", Culture) ?? string.Empty;
        public static string LoadingRestoringSession => _rm.GetString("LoadingRestoringSession", Culture) ?? string.Empty;
        public static string LoadingStatusDefault => _rm.GetString("LoadingStatusDefault", Culture) ?? string.Empty;
        public static string LogAiModelLoadFailed => _rm.GetString("LogAiModelLoadFailed", Culture) ?? string.Empty;
        public static string LogBlackedOff => _rm.GetString("LogBlackedOff", Culture) ?? string.Empty;
        public static string LogBlackedOn => _rm.GetString("LogBlackedOn", Culture) ?? string.Empty;
        public static string LogCaptionsDisabled => _rm.GetString("LogCaptionsDisabled", Culture) ?? string.Empty;
        public static string LogCaptionsEnabled => _rm.GetString("LogCaptionsEnabled", Culture) ?? string.Empty;
        public static string LogCaptionsEnabledPlus => _rm.GetString("LogCaptionsEnabledPlus", Culture) ?? string.Empty;
        public static string LogCaptureEmpty => _rm.GetString("LogCaptureEmpty", Culture) ?? string.Empty;
        public static string LogCaptureError => _rm.GetString("LogCaptureError", Culture) ?? string.Empty;
        public static string LogCaptureRecreateError => _rm.GetString("LogCaptureRecreateError", Culture) ?? string.Empty;
        public static string LogCaptureRecreateFailed => _rm.GetString("LogCaptureRecreateFailed", Culture) ?? string.Empty;
        public static string LogCaptureRestartAttempt => _rm.GetString("LogCaptureRestartAttempt", Culture) ?? string.Empty;
        public static string LogCaptureSaved => _rm.GetString("LogCaptureSaved", Culture) ?? string.Empty;
        public static string LogCaptureStart => _rm.GetString("LogCaptureStart", Culture) ?? string.Empty;
        public static string LogCensorLoopStopped => _rm.GetString("LogCensorLoopStopped", Culture) ?? string.Empty;
        public static string LogChipSwitchDone => _rm.GetString("LogChipSwitchDone", Culture) ?? string.Empty;
        public static string LogChipSwitchFailed => _rm.GetString("LogChipSwitchFailed", Culture) ?? string.Empty;
        public static string LogChipSwitchFailedRestart => _rm.GetString("LogChipSwitchFailedRestart", Culture) ?? string.Empty;
        public static string LogChipSwitching => _rm.GetString("LogChipSwitching", Culture) ?? string.Empty;
        public static string LogFpsAndDevice => _rm.GetString("LogFpsAndDevice", Culture) ?? string.Empty;
        public static string LogHotkeySaved => _rm.GetString("LogHotkeySaved", Culture) ?? string.Empty;
        public static string LogModelLoadFailed => _rm.GetString("LogModelLoadFailed", Culture) ?? string.Empty;
        public static string LogModelNotInstalled => _rm.GetString("LogModelNotInstalled", Culture) ?? string.Empty;
        public static string LogModelSwitchedIdle => _rm.GetString("LogModelSwitchedIdle", Culture) ?? string.Empty;
        public static string LogModelWarmupDone => _rm.GetString("LogModelWarmupDone", Culture) ?? string.Empty;
        public static string LogModelWarmupStart => _rm.GetString("LogModelWarmupStart", Culture) ?? string.Empty;
        public static string LogMonitorRow => _rm.GetString("LogMonitorRow", Culture) ?? string.Empty;
        public static string LogMonitorsDetected => _rm.GetString("LogMonitorsDetected", Culture) ?? string.Empty;
        public static string LogMonitorStartFailed => _rm.GetString("LogMonitorStartFailed", Culture) ?? string.Empty;
        public static string LogMultiMonitorDetected => _rm.GetString("LogMultiMonitorDetected", Culture) ?? string.Empty;
        public static string LogObbNotInstalled => _rm.GetString("LogObbNotInstalled", Culture) ?? string.Empty;
        public static string LogPatreonBecameFree => _rm.GetString("LogPatreonBecameFree", Culture) ?? string.Empty;
        public static string LogPatreonBecamePatron => _rm.GetString("LogPatreonBecamePatron", Culture) ?? string.Empty;
        public static string LogPatreonConnected => _rm.GetString("LogPatreonConnected", Culture) ?? string.Empty;
        public static string LogPatreonDisconnected => _rm.GetString("LogPatreonDisconnected", Culture) ?? string.Empty;
        public static string LogPatreonLoginFailed => _rm.GetString("LogPatreonLoginFailed", Culture) ?? string.Empty;
        public static string LogPatreonLoginStart => _rm.GetString("LogPatreonLoginStart", Culture) ?? string.Empty;
        public static string LogPatreonNoConfig => _rm.GetString("LogPatreonNoConfig", Culture) ?? string.Empty;
        public static string LogPatreonTierChanged => _rm.GetString("LogPatreonTierChanged", Culture) ?? string.Empty;
        public static string LogPrefsLoaded => _rm.GetString("LogPrefsLoaded", Culture) ?? string.Empty;
        public static string LogProcessFrameError => _rm.GetString("LogProcessFrameError", Culture) ?? string.Empty;
        public static string LogSafeZoneLoaded => _rm.GetString("LogSafeZoneLoaded", Culture) ?? string.Empty;
        public static string LogScreenCaptureError => _rm.GetString("LogScreenCaptureError", Culture) ?? string.Empty;
        public static string LogScreenWatchStart => _rm.GetString("LogScreenWatchStart", Culture) ?? string.Empty;
        public static string LogSessionAvgFps => _rm.GetString("LogSessionAvgFps", Culture) ?? string.Empty;
        public static string LogSharedCapturerNull => _rm.GetString("LogSharedCapturerNull", Culture) ?? string.Empty;
        public static string LogSingleMonitor => _rm.GetString("LogSingleMonitor", Culture) ?? string.Empty;
        public static string LogStickerTrackError => _rm.GetString("LogStickerTrackError", Culture) ?? string.Empty;
        public static string LogTierChanged => _rm.GetString("LogTierChanged", Culture) ?? string.Empty;
        public static string LogUpdateAvailable => _rm.GetString("LogUpdateAvailable", Culture) ?? string.Empty;
        public static string LogUpdateDownload => _rm.GetString("LogUpdateDownload", Culture) ?? string.Empty;
        public static string ModeCpuSerial => _rm.GetString("ModeCpuSerial", Culture) ?? string.Empty;
        public static string ModeGpuParallel => _rm.GetString("ModeGpuParallel", Culture) ?? string.Empty;
        public static string ModelObb => _rm.GetString("ModelObb", Culture) ?? string.Empty;
        public static string ModelPrecisionObb => _rm.GetString("ModelPrecisionObb", Culture) ?? string.Empty;
        public static string ModelStandard => _rm.GetString("ModelStandard", Culture) ?? string.Empty;
        public static string ModelStandardHbb => _rm.GetString("ModelStandardHbb", Culture) ?? string.Empty;
        public static string ModelSwitchStatus => _rm.GetString("ModelSwitchStatus", Culture) ?? string.Empty;
        public static string ModelSwitchSubtext => _rm.GetString("ModelSwitchSubtext", Culture) ?? string.Empty;
        public static string ModelSwitchSubtextFmt => _rm.GetString("ModelSwitchSubtextFmt", Culture) ?? string.Empty;
        public static string MsgApplyAllConfirmCaption => _rm.GetString("MsgApplyAllConfirmCaption", Culture) ?? string.Empty;
        public static string MsgApplyAllConfirmText => _rm.GetString("MsgApplyAllConfirmText", Culture) ?? string.Empty;
        public static string MsgCaptureSavedCaption => _rm.GetString("MsgCaptureSavedCaption", Culture) ?? string.Empty;
        public static string MsgCaptureSavedText => _rm.GetString("MsgCaptureSavedText", Culture) ?? string.Empty;
        public static string MsgCriticalErrText => _rm.GetString("MsgCriticalErrText", Culture) ?? string.Empty;
        public static string MsgCudnnCopiedCaption => _rm.GetString("MsgCudnnCopiedCaption", Culture) ?? string.Empty;
        public static string MsgCudnnCopiedText => _rm.GetString("MsgCudnnCopiedText", Culture) ?? string.Empty;
        public static string MsgCudnnCopyFailText => _rm.GetString("MsgCudnnCopyFailText", Culture) ?? string.Empty;
        public static string MsgCudnnNoPermCaption => _rm.GetString("MsgCudnnNoPermCaption", Culture) ?? string.Empty;
        public static string MsgCudnnNoPermText => _rm.GetString("MsgCudnnNoPermText", Culture) ?? string.Empty;
        public static string MsgGenericErrorCaption => _rm.GetString("MsgGenericErrorCaption", Culture) ?? string.Empty;
        public static string MsgInitFailedCaption => _rm.GetString("MsgInitFailedCaption", Culture) ?? string.Empty;
        public static string MsgInitFailedText => _rm.GetString("MsgInitFailedText", Culture) ?? string.Empty;
        public static string MsgLanguageRestartCaption => _rm.GetString("MsgLanguageRestartCaption", Culture) ?? string.Empty;
        public static string MsgLanguageRestartText => _rm.GetString("MsgLanguageRestartText", Culture) ?? string.Empty;
        public static string MsgModelLoadFailedText => _rm.GetString("MsgModelLoadFailedText", Culture) ?? string.Empty;
        public static string MsgModelNotFoundCaption => _rm.GetString("MsgModelNotFoundCaption", Culture) ?? string.Empty;
        public static string MsgModelNotFoundText => _rm.GetString("MsgModelNotFoundText", Culture) ?? string.Empty;
        public static string MsgNoStickerImagesCaption => _rm.GetString("MsgNoStickerImagesCaption", Culture) ?? string.Empty;
        public static string MsgNoStickerImagesText1 => _rm.GetString("MsgNoStickerImagesText1", Culture) ?? string.Empty;
        public static string MsgNoStickerImagesText2 => _rm.GetString("MsgNoStickerImagesText2", Culture) ?? string.Empty;
        public static string MsgUiThreadExCaption => _rm.GetString("MsgUiThreadExCaption", Culture) ?? string.Empty;
        public static string MsgUiThreadExText => _rm.GetString("MsgUiThreadExText", Culture) ?? string.Empty;
        public static string MsgUnhandledExCaption => _rm.GetString("MsgUnhandledExCaption", Culture) ?? string.Empty;
        public static string MsgUnhandledExText => _rm.GetString("MsgUnhandledExText", Culture) ?? string.Empty;
        /// <summary>
        /// These entries sit outside the alphabetical run above. Position in this class has no
        /// effect, because each lookup goes by key alone.
        /// </summary>
        public static string MsgAlreadyRunningCaption => _rm.GetString("MsgAlreadyRunningCaption", Culture) ?? string.Empty;
        public static string MsgAlreadyRunningText => _rm.GetString("MsgAlreadyRunningText", Culture) ?? string.Empty;
        public static string MsgFirstCensorCaption => _rm.GetString("MsgFirstCensorCaption", Culture) ?? string.Empty;
        public static string MsgFirstCensorText => _rm.GetString("MsgFirstCensorText", Culture) ?? string.Empty;
        public static string LogModelFileNotFound => _rm.GetString("LogModelFileNotFound", Culture) ?? string.Empty;
        public static string LogCudaUnsupportedHw => _rm.GetString("LogCudaUnsupportedHw", Culture) ?? string.Empty;
        public static string LogCudaFailedToCpu => _rm.GetString("LogCudaFailedToCpu", Culture) ?? string.Empty;
        public static string LogDirectMlFailedToCpu => _rm.GetString("LogDirectMlFailedToCpu", Culture) ?? string.Empty;
        public static string LogEpLoadFailedToCpu => _rm.GetString("LogEpLoadFailedToCpu", Culture) ?? string.Empty;
        public static string LogGpuModelUnsupported => _rm.GetString("LogGpuModelUnsupported", Culture) ?? string.Empty;
        public static string LogModelUnsupportedOnGpu => _rm.GetString("LogModelUnsupportedOnGpu", Culture) ?? string.Empty;
        public static string LogModelLoadError => _rm.GetString("LogModelLoadError", Culture) ?? string.Empty;
        public static string LogInferenceError => _rm.GetString("LogInferenceError", Culture) ?? string.Empty;
        public static string LogCpuModeSwitched => _rm.GetString("LogCpuModeSwitched", Culture) ?? string.Empty;
        public static string MsgUpdateAvailableCaption => _rm.GetString("MsgUpdateAvailableCaption", Culture) ?? string.Empty;
        public static string MsgUpdateAvailableText => _rm.GetString("MsgUpdateAvailableText", Culture) ?? string.Empty;
        public static string MsgUrlOpenError => _rm.GetString("MsgUrlOpenError", Culture) ?? string.Empty;
        public static string PatreonFreeHint => _rm.GetString("PatreonFreeHint", Culture) ?? string.Empty;
        public static string PatreonFreeTier => _rm.GetString("PatreonFreeTier", Culture) ?? string.Empty;
        public static string PatreonLoginDescription => _rm.GetString("PatreonLoginDescription", Culture) ?? string.Empty;
        public static string PatreonNotConnected => _rm.GetString("PatreonNotConnected", Culture) ?? string.Empty;
        public static string ReverseRevealDescription => _rm.GetString("ReverseRevealDescription", Culture) ?? string.Empty;
        public static string ReverseRevealTargets => _rm.GetString("ReverseRevealTargets", Culture) ?? string.Empty;
        public static string SafeZoneDescription => _rm.GetString("SafeZoneDescription", Culture) ?? string.Empty;
        public static string SectionAiModel => _rm.GetString("SectionAiModel", Culture) ?? string.Empty;
        public static string SectionCensorFormat => _rm.GetString("SectionCensorFormat", Culture) ?? string.Empty;
        public static string SectionFeatures => _rm.GetString("SectionFeatures", Culture) ?? string.Empty;
        public static string SectionSensitivity => _rm.GetString("SectionSensitivity", Culture) ?? string.Empty;
        public static string SectionSystemLog => _rm.GetString("SectionSystemLog", Culture) ?? string.Empty;
        public static string SectionTargets => _rm.GetString("SectionTargets", Culture) ?? string.Empty;
        public static string SliderConfidenceThreshold => _rm.GetString("SliderConfidenceThreshold", Culture) ?? string.Empty;
        public static string SliderStrength => _rm.GetString("SliderStrength", Culture) ?? string.Empty;
        public static string StatusIdle => _rm.GetString("StatusIdle", Culture) ?? string.Empty;
        public static string StatusReady => _rm.GetString("StatusReady", Culture) ?? string.Empty;
        public static string StatusRunning => _rm.GetString("StatusRunning", Culture) ?? string.Empty;
        public static string StickerButtonAddImage => _rm.GetString("StickerButtonAddImage", Culture) ?? string.Empty;
        public static string StickerButtonAll => _rm.GetString("StickerButtonAll", Culture) ?? string.Empty;
        public static string StickerButtonRemoveAll => _rm.GetString("StickerButtonRemoveAll", Culture) ?? string.Empty;
        public static string StickerEmptyHint => _rm.GetString("StickerEmptyHint", Culture) ?? string.Empty;
        public static string StickerPickerHint => _rm.GetString("StickerPickerHint", Culture) ?? string.Empty;
        public static string StickerSetupHeader => _rm.GetString("StickerSetupHeader", Culture) ?? string.Empty;
        public static string StickerTooltipApplyAllToTarget => _rm.GetString("StickerTooltipApplyAllToTarget", Culture) ?? string.Empty;
        public static string StickerTooltipRemoveAllTarget => _rm.GetString("StickerTooltipRemoveAllTarget", Culture) ?? string.Empty;
        public static string Target_Anus => _rm.GetString("Target_Anus", Culture) ?? string.Empty;
        public static string Target_Armpit => _rm.GetString("Target_Armpit", Culture) ?? string.Empty;
        public static string Target_Body_Full => _rm.GetString("Target_Body_Full", Culture) ?? string.Empty;
        public static string Target_Breast_Clothed => _rm.GetString("Target_Breast_Clothed", Culture) ?? string.Empty;
        public static string Target_Breast_Nude => _rm.GetString("Target_Breast_Nude", Culture) ?? string.Empty;
        public static string Target_Breast_Underwear => _rm.GetString("Target_Breast_Underwear", Culture) ?? string.Empty;
        public static string Target_Butt_Clothed => _rm.GetString("Target_Butt_Clothed", Culture) ?? string.Empty;
        public static string Target_Butt_Nude => _rm.GetString("Target_Butt_Nude", Culture) ?? string.Empty;
        public static string Target_Eyes => _rm.GetString("Target_Eyes", Culture) ?? string.Empty;
        public static string Target_Face_Female => _rm.GetString("Target_Face_Female", Culture) ?? string.Empty;
        public static string Target_Face_Male => _rm.GetString("Target_Face_Male", Culture) ?? string.Empty;
        public static string Target_Feet => _rm.GetString("Target_Feet", Culture) ?? string.Empty;
        public static string Target_Hands => _rm.GetString("Target_Hands", Culture) ?? string.Empty;
        public static string Target_Hpis => _rm.GetString("Target_Hpis", Culture) ?? string.Empty;
        public static string Target_Navel => _rm.GetString("Target_Navel", Culture) ?? string.Empty;
        public static string Target_Panty => _rm.GetString("Target_Panty", Culture) ?? string.Empty;
        public static string Target_Penis => _rm.GetString("Target_Penis", Culture) ?? string.Empty;
        public static string Target_Sex_Act => _rm.GetString("Target_Sex_Act", Culture) ?? string.Empty;
        public static string Target_Shoes => _rm.GetString("Target_Shoes", Culture) ?? string.Empty;
        public static string Target_Vulva_Nude => _rm.GetString("Target_Vulva_Nude", Culture) ?? string.Empty;
        /// <summary>
        /// From here on the keys carry Hangul after the Target_ prefix. C# accepts these letters in
        /// identifiers, so the property name and the key stay identical. The lookup compares keys
        /// ordinally, so the resx must spell each key with the same Unicode code points. A
        /// decomposed form of the same syllables would not match and the property would return
        /// empty.
        /// </summary>
        public static string Target_가슴 => _rm.GetString("Target_가슴", Culture) ?? string.Empty;
        public static string Target_가슴_속옷 => _rm.GetString("Target_가슴_속옷", Culture) ?? string.Empty;
        public static string Target_가슴_옷 => _rm.GetString("Target_가슴_옷", Culture) ?? string.Empty;
        public static string Target_겨드랑이 => _rm.GetString("Target_겨드랑이", Culture) ?? string.Empty;
        public static string Target_교미 => _rm.GetString("Target_교미", Culture) ?? string.Empty;
        public static string Target_남성얼굴 => _rm.GetString("Target_남성얼굴", Culture) ?? string.Empty;
        public static string Target_눈 => _rm.GetString("Target_눈", Culture) ?? string.Empty;
        /// <summary>
        /// This is one of two places where the property name and the key differ: the key contains a
        /// space where the identifier has an underscore, because an identifier cannot hold a space.
        /// Renaming the property must leave the key string as it is.
        /// </summary>
        public static string Target_몸_전체 => _rm.GetString("Target_몸 전체", Culture) ?? string.Empty;
        public static string Target_발 => _rm.GetString("Target_발", Culture) ?? string.Empty;
        public static string Target_배꼽 => _rm.GetString("Target_배꼽", Culture) ?? string.Empty;
        public static string Target_보지 => _rm.GetString("Target_보지", Culture) ?? string.Empty;
        public static string Target_성행위 => _rm.GetString("Target_성행위", Culture) ?? string.Empty;
        public static string Target_손 => _rm.GetString("Target_손", Culture) ?? string.Empty;
        public static string Target_신발 => _rm.GetString("Target_신발", Culture) ?? string.Empty;
        public static string Target_얼굴 => _rm.GetString("Target_얼굴", Culture) ?? string.Empty;
        public static string Target_엉덩이 => _rm.GetString("Target_엉덩이", Culture) ?? string.Empty;
        public static string Target_여성 => _rm.GetString("Target_여성", Culture) ?? string.Empty;
        public static string Target_여성얼굴 => _rm.GetString("Target_여성얼굴", Culture) ?? string.Empty;
        public static string Target_옷입은가슴 => _rm.GetString("Target_옷입은가슴", Culture) ?? string.Empty;
        public static string Target_옷입은하체 => _rm.GetString("Target_옷입은하체", Culture) ?? string.Empty;
        public static string Target_자지 => _rm.GetString("Target_자지", Culture) ?? string.Empty;
        public static string Target_팬티 => _rm.GetString("Target_팬티", Culture) ?? string.Empty;
        public static string Target_하체 => _rm.GetString("Target_하체", Culture) ?? string.Empty;
        public static string Target_항문 => _rm.GetString("Target_항문", Culture) ?? string.Empty;
        public static string TitleBboxExpand => _rm.GetString("TitleBboxExpand", Culture) ?? string.Empty;
        public static string TitleHotkeySetup => _rm.GetString("TitleHotkeySetup", Culture) ?? string.Empty;
        public static string TitlePatreonLogin => _rm.GetString("TitlePatreonLogin", Culture) ?? string.Empty;
        public static string TitleSafeZoneSetup => _rm.GetString("TitleSafeZoneSetup", Culture) ?? string.Empty;
        public static string TitleStickerPicker => _rm.GetString("TitleStickerPicker", Culture) ?? string.Empty;
        public static string TitleStickerSetup => _rm.GetString("TitleStickerSetup", Culture) ?? string.Empty;
        public static string TooltipApplyAllToAll => _rm.GetString("TooltipApplyAllToAll", Culture) ?? string.Empty;
        public static string TooltipBlackBox => _rm.GetString("TooltipBlackBox", Culture) ?? string.Empty;
        public static string TooltipBlur => _rm.GetString("TooltipBlur", Culture) ?? string.Empty;
        public static string TooltipCaptions => _rm.GetString("TooltipCaptions", Culture) ?? string.Empty;
        public static string TooltipCaptureAndSave => _rm.GetString("TooltipCaptureAndSave", Culture) ?? string.Empty;
        public static string TooltipCensoring => _rm.GetString("TooltipCensoring", Culture) ?? string.Empty;
        public static string TooltipConfidence => _rm.GetString("TooltipConfidence", Culture) ?? string.Empty;
        public static string TooltipDetection => _rm.GetString("TooltipDetection", Culture) ?? string.Empty;
        public static string TooltipDpiCompat => _rm.GetString("TooltipDpiCompat", Culture) ?? string.Empty;
        public static string TooltipFps => _rm.GetString("TooltipFps", Culture) ?? string.Empty;
        public static string TooltipModelObb => _rm.GetString("TooltipModelObb", Culture) ?? string.Empty;
        public static string TooltipModelStandard => _rm.GetString("TooltipModelStandard", Culture) ?? string.Empty;
        public static string TooltipMosaic => _rm.GetString("TooltipMosaic", Culture) ?? string.Empty;
        public static string TooltipStart => _rm.GetString("TooltipStart", Culture) ?? string.Empty;
        public static string TooltipStickers => _rm.GetString("TooltipStickers", Culture) ?? string.Empty;
        public static string TooltipStop => _rm.GetString("TooltipStop", Culture) ?? string.Empty;
        public static string TooltipStrength => _rm.GetString("TooltipStrength", Culture) ?? string.Empty;
        /// <summary>
        /// Every Target_ property above has a TooltipTarget_ counterpart with the same suffix,
        /// forty-four in each group, and the keys follow the same rule of exact spelling.
        /// </summary>
        public static string TooltipTarget_Anus => _rm.GetString("TooltipTarget_Anus", Culture) ?? string.Empty;
        public static string TooltipTarget_Armpit => _rm.GetString("TooltipTarget_Armpit", Culture) ?? string.Empty;
        public static string TooltipTarget_Body_Full => _rm.GetString("TooltipTarget_Body_Full", Culture) ?? string.Empty;
        public static string TooltipTarget_Breast_Clothed => _rm.GetString("TooltipTarget_Breast_Clothed", Culture) ?? string.Empty;
        public static string TooltipTarget_Breast_Nude => _rm.GetString("TooltipTarget_Breast_Nude", Culture) ?? string.Empty;
        public static string TooltipTarget_Breast_Underwear => _rm.GetString("TooltipTarget_Breast_Underwear", Culture) ?? string.Empty;
        public static string TooltipTarget_Butt_Clothed => _rm.GetString("TooltipTarget_Butt_Clothed", Culture) ?? string.Empty;
        public static string TooltipTarget_Butt_Nude => _rm.GetString("TooltipTarget_Butt_Nude", Culture) ?? string.Empty;
        public static string TooltipTarget_Eyes => _rm.GetString("TooltipTarget_Eyes", Culture) ?? string.Empty;
        public static string TooltipTarget_Face_Female => _rm.GetString("TooltipTarget_Face_Female", Culture) ?? string.Empty;
        public static string TooltipTarget_Face_Male => _rm.GetString("TooltipTarget_Face_Male", Culture) ?? string.Empty;
        public static string TooltipTarget_Feet => _rm.GetString("TooltipTarget_Feet", Culture) ?? string.Empty;
        public static string TooltipTarget_Hands => _rm.GetString("TooltipTarget_Hands", Culture) ?? string.Empty;
        public static string TooltipTarget_Hpis => _rm.GetString("TooltipTarget_Hpis", Culture) ?? string.Empty;
        public static string TooltipTarget_Navel => _rm.GetString("TooltipTarget_Navel", Culture) ?? string.Empty;
        public static string TooltipTarget_Panty => _rm.GetString("TooltipTarget_Panty", Culture) ?? string.Empty;
        public static string TooltipTarget_Penis => _rm.GetString("TooltipTarget_Penis", Culture) ?? string.Empty;
        public static string TooltipTarget_Sex_Act => _rm.GetString("TooltipTarget_Sex_Act", Culture) ?? string.Empty;
        public static string TooltipTarget_Shoes => _rm.GetString("TooltipTarget_Shoes", Culture) ?? string.Empty;
        public static string TooltipTarget_Vulva_Nude => _rm.GetString("TooltipTarget_Vulva_Nude", Culture) ?? string.Empty;
        public static string TooltipTarget_가슴 => _rm.GetString("TooltipTarget_가슴", Culture) ?? string.Empty;
        public static string TooltipTarget_가슴_속옷 => _rm.GetString("TooltipTarget_가슴_속옷", Culture) ?? string.Empty;
        public static string TooltipTarget_가슴_옷 => _rm.GetString("TooltipTarget_가슴_옷", Culture) ?? string.Empty;
        public static string TooltipTarget_겨드랑이 => _rm.GetString("TooltipTarget_겨드랑이", Culture) ?? string.Empty;
        public static string TooltipTarget_교미 => _rm.GetString("TooltipTarget_교미", Culture) ?? string.Empty;
        public static string TooltipTarget_남성얼굴 => _rm.GetString("TooltipTarget_남성얼굴", Culture) ?? string.Empty;
        public static string TooltipTarget_눈 => _rm.GetString("TooltipTarget_눈", Culture) ?? string.Empty;
        /// <summary>
        /// As with Target_몸_전체, the key keeps a space that the identifier replaces with an
        /// underscore.
        /// </summary>
        public static string TooltipTarget_몸_전체 => _rm.GetString("TooltipTarget_몸 전체", Culture) ?? string.Empty;
        public static string TooltipTarget_발 => _rm.GetString("TooltipTarget_발", Culture) ?? string.Empty;
        public static string TooltipTarget_배꼽 => _rm.GetString("TooltipTarget_배꼽", Culture) ?? string.Empty;
        public static string TooltipTarget_보지 => _rm.GetString("TooltipTarget_보지", Culture) ?? string.Empty;
        public static string TooltipTarget_성행위 => _rm.GetString("TooltipTarget_성행위", Culture) ?? string.Empty;
        public static string TooltipTarget_손 => _rm.GetString("TooltipTarget_손", Culture) ?? string.Empty;
        public static string TooltipTarget_신발 => _rm.GetString("TooltipTarget_신발", Culture) ?? string.Empty;
        public static string TooltipTarget_얼굴 => _rm.GetString("TooltipTarget_얼굴", Culture) ?? string.Empty;
        public static string TooltipTarget_엉덩이 => _rm.GetString("TooltipTarget_엉덩이", Culture) ?? string.Empty;
        public static string TooltipTarget_여성 => _rm.GetString("TooltipTarget_여성", Culture) ?? string.Empty;
        public static string TooltipTarget_여성얼굴 => _rm.GetString("TooltipTarget_여성얼굴", Culture) ?? string.Empty;
        public static string TooltipTarget_옷입은가슴 => _rm.GetString("TooltipTarget_옷입은가슴", Culture) ?? string.Empty;
        public static string TooltipTarget_옷입은하체 => _rm.GetString("TooltipTarget_옷입은하체", Culture) ?? string.Empty;
        public static string TooltipTarget_자지 => _rm.GetString("TooltipTarget_자지", Culture) ?? string.Empty;
        public static string TooltipTarget_팬티 => _rm.GetString("TooltipTarget_팬티", Culture) ?? string.Empty;
        public static string TooltipTarget_하체 => _rm.GetString("TooltipTarget_하체", Culture) ?? string.Empty;
        public static string TooltipTarget_항문 => _rm.GetString("TooltipTarget_항문", Culture) ?? string.Empty;
        public static string TooltipThemeToggle => _rm.GetString("TooltipThemeToggle", Culture) ?? string.Empty;
        /// <summary>
        /// These later entries are again out of alphabetical order, which only matters for reading.
        /// Lookups are by key, so placement does not change behavior.
        /// </summary>
        public static string ButtonUpgradePatreon => _rm.GetString("ButtonUpgradePatreon", Culture) ?? string.Empty;
        public static string ButtonUpgradePlus => _rm.GetString("ButtonUpgradePlus", Culture) ?? string.Empty;
        public static string LabelBlacked => _rm.GetString("LabelBlacked", Culture) ?? string.Empty;
        public static string LabelCountdown => _rm.GetString("LabelCountdown", Culture) ?? string.Empty;
        public static string ButtonCountdown => _rm.GetString("ButtonCountdown", Culture) ?? string.Empty;
        public static string LabelZeroProbability => _rm.GetString("LabelZeroProbability", Culture) ?? string.Empty;
        public static string LabelCountdownInterval => _rm.GetString("LabelCountdownInterval", Culture) ?? string.Empty;
        public static string LabelSuppressCaptions => _rm.GetString("LabelSuppressCaptions", Culture) ?? string.Empty;
        public static string LabelUiOpacity => _rm.GetString("LabelUiOpacity", Culture) ?? string.Empty;
        public static string LabelLanguage => _rm.GetString("LabelLanguage", Culture) ?? string.Empty;
    }
}

namespace MosaicCensorSystem
{
    /// <summary>
    /// Static entry class. Its static field initializers run once per process in textual order, no
    /// later than the first access to those fields, so both model paths are fixed for the life of
    /// the process.
    /// </summary>
    public static class Program
    {
        /// <summary>일반 모델: exe 옆 Resources/standard.onnx</summary>
        public static readonly string STANDARD_MODEL_PATH =
            Path.Combine(AppContext.BaseDirectory, "Resources", "standard.onnx");

        /// <summary>
        /// Must stay declared above OBB_MODEL_PATH, because static initializers run in textual
        /// order. If this field were still null when OBB_MODEL_PATH is computed, File.Exists(null)
        /// would return false and the precise model would look absent even with the file present.
        /// STANDARD_MODEL_PATH is published whether or not its file exists. This path is published
        /// only after an existence check made once at type initialization, so a file added while
        /// the app runs is not seen until restart.
        /// </summary>
        private static readonly string ObbModelFile = Path.Combine(AppContext.BaseDirectory, "Resources", "obb.onnx");

        /// <summary>정밀(OBB) 모델: Resources/obb.onnx 가 있을 때만, 없으면 빈 문자열</summary>
        public static readonly string OBB_MODEL_PATH = File.Exists(ObbModelFile) ? ObbModelFile : "";

        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment. Main is the thread that later
        /// calls MosaicApp.Run, so this attribute covers the whole UI lifetime. The detection
        /// branch does not need it but runs on the same thread without harm.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // 런처의 GPU 감지 서브모드 — 창 없이 감지 결과만 기록하고 종료
            if (args.Length >= 2 && args[0] == "--gpu-detect")
                return RunGpuDetect(args[1]);

            // Every other argument list starts the normal app. That includes --gpu-detect given
            // without a path, the flag in any position other than first, and different casing such
            // as --GPU-DETECT, because the comparison is ordinal and case-sensitive.
            RunApp();
            // Only the detection mode returns a status that can vary. This path returns 0 whenever
            // Run returns normally.
            return 0;
        }

        /// <summary>
        /// GPU 를 감지해 런처가 읽는 config(backend, cudaEligible, computeCapability)를 기록한다.
        /// 감지가 실패하면 directml 과 error 를 기록하고 0 이 아닌 값을 돌려준다.
        /// </summary>
        private static int RunGpuDetect(string configPath)
        {
            // A JsonObject is used so keys can be added case by case; error exists only on the
            // failure path. Keys are written in insertion order. On success the file holds
            // backend, cudaEligible, computeCapability and detectedAt. On failure it holds
            // backend, error and detectedAt.
            var config = new JsonObject();
            // Stays 0 unless the catch below runs. The file is written on both paths, so the
            // reader always finds a config, and the exit code tells it whether detection worked.
            int exitCode = 0;
            try
            {
                // Detect, and the LINQ and property reads that follow, all sit inside the try. Any
                // exception from them is recorded instead of stopping the config from being
                // written.
                var result = GpuDetector.Detect();
                // Only Nvidia GPUs are considered. They are sorted by the tuple (CudaEligible,
                // ComputeCapability) in descending order, and tuples compare field by field, so an
                // eligible card always wins over an ineligible one and capability only breaks
                // ties. Example: A is (false, 8.6) and B is (true, 7.5). B is picked and 7.5 is
                // reported. With no Nvidia card, best is null.
                var best = result.DetectedGpus
                    .Where(g => g.Vendor == GpuDetector.GpuVendor.Nvidia)
                    .OrderByDescending(g => (g.CudaEligible, g.ComputeCapability))
                    .FirstOrDefault();
                // Prints the notice only. Whether backend ends up as cuda or directml is decided
                // by HasEligibleNvidiaGpu on the next line, not by this count. The text is a
                // literal rather than a Strings lookup, and no culture has been set in this mode.
                if (result.DetectedGpus.Count == 0) Console.WriteLine("[GPU] GPU 를 찾지 못했습니다 — directml 사용");
                // Backend comes from HasEligibleNvidiaGpu, not from best. If the only Nvidia card
                // has CudaEligible false, best is still that card: backend is directml, while
                // computeCapability below still reports that card's value.
                config["backend"] = result.HasEligibleNvidiaGpu ? "cuda" : "directml";
                // Written as a JSON true or false. It mirrors the same flag that chose backend, so
                // the two keys never disagree on this path.
                config["cudaEligible"] = result.HasEligibleNvidiaGpu;
                // The float is widened to double before rounding to one decimal. That removes
                // widening noise: 8.6f becomes 8.600000381… as a double, and rounding writes 8.6.
                // When best is null, ?? supplies 0f and 0 is written.
                config["computeCapability"] = Math.Round(best?.ComputeCapability ?? 0f, 1);
            }
            catch (Exception ex)
            {
                // Every exception leads to the directml fallback. The catch can only overwrite
                // backend, so a value set earlier in the try is replaced rather than kept.
                config["backend"] = "directml";
                // Records the exception's short type name and message, such as a type name
                // followed by ": " and the text. The stack trace is not kept.
                config["error"] = ex.GetType().Name + ": " + ex.Message;
                // Signals failure through the exit code even though a complete config with a
                // usable backend is still written.
                exitCode = 1;
            }
            // Written on both paths in the round-trip "O" format. The value is UTC, so the string
            // ends with Z and parses back to the same instant.
            config["detectedAt"] = DateTime.UtcNow.ToString("O");

            // GetFullPath resolves a relative argument against the current working directory
            // before the folder part is taken. A bare file name therefore lands in the working
            // directory, not next to the executable.
            string dir = Path.GetDirectoryName(Path.GetFullPath(configPath));
            // Creates any missing folders along the path and does nothing when the folder already
            // exists. It must run before the write, which does not create folders.
            Directory.CreateDirectory(dir);
            // Creates the file or replaces its whole content, encoded as UTF-8 without a byte
            // order mark, with indented JSON. These file operations sit outside the try, so an IO
            // error here leaves Main as an exception instead of becoming exit code 1.
            File.WriteAllText(configPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // 0 when detection succeeded, 1 when it threw. In both cases the config file has been
            // written once control reaches this line.
            return exitCode;
        }

        /// <summary>저장된 언어를 적용한 뒤 WPF 앱을 실행한다.</summary>
        private static void RunApp()
        {
            // The preferences are loaded before any window exists, so the saved language can take
            // effect from the first string the UI reads.
            var prefs = UserPreferences.Load();
            // The stored language goes through LanguageCodes.Resolve before it becomes a
            // CultureInfo. Whatever Resolve returns has to be a culture name that CultureInfo
            // accepts.
            var culture = new CultureInfo(LanguageCodes.Resolve(prefs.Language));
            // Setting this explicitly makes Strings properties use the chosen language on every
            // thread, including threads whose own UI culture was never changed.
            Strings.Culture = culture;
            // Applies to threads created from now on that do not set a culture of their own. The
            // running thread is handled by the next line. Only the UI culture is changed: number
            // and date formatting still follow the system culture, because CurrentCulture is not
            // set.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;

            // Created only after the culture setup above, so strings read while MosaicApp is built
            // or loads its UI already come from the chosen language. Run blocks this thread until
            // the app exits, so RunApp returns only at shutdown.
            new MosaicApp().Run();
        }
    }
}
