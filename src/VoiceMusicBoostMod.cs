/*
 * Registers a BepInEx plugin that binds its config entries and then applies three Harmony patch
 * classes to the Photon Voice pipeline. Before a Recorder builds its local voice stream, a prefix
 * uses reflection to write bitrate, sampling rate, frame duration, voice detection and reliable
 * mode into the Recorder's fields. A postfix on WebRtcAudioDsp.Awake switches off that component's
 * processing stages. A postfix on the game's PlayerVoiceChat.PhotonVoiceCreated logs what the
 * created stream actually uses. All three hooks read the static config entries, which Awake binds
 * before any patch is applied, and each hook catches and logs its own exceptions instead of
 * throwing into game code.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace VoiceMusicBoost
{
    // ============================================================
    //  《音乐语音增强》— REPO 麦克风语音链
    // ------------------------------------------------------------
    //  游戏默认的语音编码参数（约 30kbps / 24000Hz / 20ms）是按人声设置的，
    //  对**音乐/歌声**来说高频被削掉、安静段落被语音检测切断，
    //  导致队友收到的音乐发闷、断续。
    //
    //  本 MOD 的做法（纯客户端，无需房主安装）：
    //   1) 在 Recorder 创建本地语音流之前，覆盖码率 / 采样率 / 帧长 为音乐档位；
    //   2) 关闭 VAD（最常见的音乐断续来源），或在未关闭时降低检测阈值；
    //   3) 按配置切换可靠传输；
    //   4) 旁路 WebRTC 音效处理链（AEC / 噪声抑制 / AGC 按人声调校，会把音乐当噪声压制）；
    //   5) 在日志输出实际生效的编码参数与麦克风输入格式供排查。
    //
    //  安装方式：本机安装一次即可；**房主与客机身份完全相同，无任何主机端逻辑**。
    // ============================================================

    [BepInPlugin(Guid, "音乐语音增强 (VoiceMusicBoost)", Version)]
    public sealed class VoiceMusicBoostPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.voicemusicboost.repo";
        public const string Version = "1.0.1";
        /// <summary>
        /// Set at the start of Awake; LogI and LogV check it for null, so logging before Awake does
        /// nothing.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource L;

        // 编码
        internal static ConfigEntry<bool> CfgEnable;
        /// <summary>
        /// The binding rejects values outside 6000..510000, and the prefix clamps to the same range
        /// again, so a hand-edited 1000000 still ends up as 510000.
        /// </summary>
        internal static ConfigEntry<int> CfgBitrate;
        /// <summary>
        /// Stored in Hz; the prefix applies it only if the Recorder's sampling field enum has a
        /// member with this same integer value.
        /// </summary>
        internal static ConfigEntry<int> CfgSampling;
        /// <summary>
        /// Stored in milliseconds; the prefix multiplies by 1000 before matching the frame enum, so
        /// 40 is looked up as 40000.
        /// </summary>
        internal static ConfigEntry<int> CfgFrameMs;
        internal static ConfigEntry<bool> CfgDisableVad;
        /// <summary>
        /// Read only when CfgDisableVad is false.
        /// </summary>
        internal static ConfigEntry<float> CfgVadThreshold;
        internal static ConfigEntry<bool> CfgBypassDsp;
        internal static ConfigEntry<bool> CfgReliable;
        internal static ConfigEntry<bool> CfgVerbose;

        /// <summary>
        /// Kept so OnDestroy can remove the patches registered under this plugin's Guid.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            L = Logger;

            // Bind returns the value already saved in the plugin's config file when the key
            // exists, so these defaults only matter on first run or for missing keys.
            CfgEnable = Config.Bind("1-编码参数", "启用编码覆盖", true,
                "是否在每次开启录音时覆盖 Opus 编码参数。\n" +
                "关闭后本插件的编码覆盖失效，仅保留 VAD 与 WebRTC 音效链的处理开关。");

            CfgBitrate = Config.Bind("1-编码参数", "Opus 码率 (bps)", 96000,
                new ConfigDescription(
                    "6000 ~ 510000。游戏默认 30000（约 30kbps，人声级别），音乐必然发闷断续。\n" +
                    "建议值：64000（够用） / 96000（推荐） / 128000（音质最好，占用上行带宽最高）。",
                    new AcceptableValueRange<int>(6000, 510000)));

            CfgSampling = Config.Bind("1-编码参数", "采样率 (Hz)", 48000,
                new ConfigDescription(
                    "16000 / 24000 / 32000 / 48000。游戏默认 24000，音乐高频会被削掉。\n" +
                    "48000 为音乐首选；若上行带宽紧张可退到 32000。",
                    new AcceptableValueList<int>(16000, 24000, 32000, 48000)));

            CfgFrameMs = Config.Bind("1-编码参数", "帧长 (毫秒)", 40,
                new ConfigDescription(
                    "20 / 40 / 60。游戏默认 20。\n" +
                    "40 在抗抖动与延迟之间较均衡，音乐推荐；20 延迟最低但更容易被丢包撕碎。",
                    new AcceptableValueList<int>(20, 40, 60)));

            CfgDisableVad = Config.Bind("2-音频处理", "关闭语音检测 (VAD)", true,
                "游戏的语音检测会把安静段落和低频段落判定为\"没说话\"从而停止发送，音乐会出现频繁断口。\n" +
                "强烈建议保持开启（关闭 VAD）。");

            CfgVadThreshold = Config.Bind("2-音频处理", "语音检测阈值", 0.001f,
                new ConfigDescription(
                    "仅在未能关闭 VAD 时生效，越低越不容易被切断。范围 0.0001 ~ 0.1。",
                    new AcceptableValueRange<float>(0.0001f, 0.1f)));

            CfgBypassDsp = Config.Bind("2-音频处理", "关闭 WebRTC 音效处理", true,
                "关闭回声消除(AEC) / 噪声抑制(NS) / 自动增益(AGC) / 高通滤波 / WebRTC 自带语音检测。\n" +
                "这些算法是按人声设计的，会把音乐当成噪声压制，是断续与发闷的主要来源之一。\n" +
                "副作用：若你外放音箱而非戴耳机，队友可能听到回声。");

            CfgReliable = Config.Bind("3-传输", "可靠传输", false,
                "开启后丢包会重传，音乐不易被丢包撕裂，但会增加延迟与带宽占用。\n" +
                "网络稳定时建议关闭；队友那边持续爆音/断续时可尝试开启。");

            CfgVerbose = Config.Bind("4-诊断", "输出详细日志", true,
                "在日志中打印每次生效的编码参数与实际麦克风采样率，便于确认是否真的生效。");

            // Each patch class goes through its own TryPatch call, so a target that cannot be
            // resolved or patched is logged and the remaining classes are still applied.
            _harmony = new Harmony(Guid);
            TryPatch(typeof(Patch_RecorderCreateVoice), "编码参数");
            TryPatch(typeof(Patch_WebRtcAwake), "WebRTC 音效链");
            TryPatch(typeof(Patch_VoiceCreatedDiagnostics), "诊断日志");
            LogI("音乐语音增强已加载：码率 " + CfgBitrate.Value + "bps / 采样率 " + CfgSampling.Value +
                 "Hz / 帧长 " + CfgFrameMs.Value + "ms / 关闭VAD=" + CfgDisableVad.Value +
                 " / 关闭WebRTC处理=" + CfgBypassDsp.Value +
                 "（装在本机即生效，房主/客机身份相同）");
        }

        /// <summary>
        /// Only the exception message is logged; the plugin keeps loading whether or not this patch
        /// succeeded.
        /// </summary>
        private void TryPatch(Type patchType, string label)
        {
            try { _harmony.PatchAll(patchType); }
            catch (Exception e) { L.LogError("[" + label + "] 补丁失败：" + e.Message); }
        }

        private void OnDestroy()
        {
            // Removes every patch registered under this Harmony id; errors during teardown are
            // ignored.
            try { _harmony?.UnpatchSelf(); } catch { }
        }

        internal static void LogI(string msg) { if (L != null) L.LogInfo(msg); }
        /// <summary>
        /// Prints only when verbose logging is enabled; the null checks cover calls made before
        /// Awake has bound the config.
        /// </summary>
        internal static void LogV(string msg) { if (L != null && CfgVerbose != null && CfgVerbose.Value) L.LogInfo(msg); }
    }

    // ------------------------------------------------------------
    //  核心：在 Recorder 创建本地语音流（CreateLocalVoiceAudioAndSource）之前
    //  改写 Recorder 的编码字段，使新建的语音流直接使用音乐档位参数
    // ------------------------------------------------------------
    [HarmonyPatch(typeof(Recorder), "CreateLocalVoiceAudioAndSource")]
    internal static class Patch_RecorderCreateVoice
    {
        /// <summary>
        /// Looked up by name once, when the class is first used; a name that does not exist gives
        /// null, and every use goes through ?. or a null check, so that setting is simply skipped.
        /// </summary>
        private static readonly FieldInfo FBitrate = AccessTools.Field(typeof(Recorder), "bitrate");
        private static readonly FieldInfo FSampling = AccessTools.Field(typeof(Recorder), "samplingRate");
        private static readonly FieldInfo FFrame = AccessTools.Field(typeof(Recorder), "frameDuration");
        private static readonly FieldInfo FVoiceDetection = AccessTools.Field(typeof(Recorder), "voiceDetection");
        private static readonly FieldInfo FThreshold = AccessTools.Field(typeof(Recorder), "voiceDetectionThreshold");
        private static readonly FieldInfo FReliable = AccessTools.Field(typeof(Recorder), "reliableMode");

        /// <summary>
        /// Runs before the original on every call, so each new local voice stream picks up the
        /// current config values, including edits made since the previous stream.
        /// </summary>
        private static void Prefix(Recorder __instance)
        {
            try
            {
                if (__instance == null) return;

                if (VoiceMusicBoostPlugin.CfgEnable.Value)
                {
                    int br = Mathf.Clamp(VoiceMusicBoostPlugin.CfgBitrate.Value, 6000, 510000);
                    FBitrate?.SetValue(__instance, br);

                    int sr = VoiceMusicBoostPlugin.CfgSampling.Value;
                    // IsDefined compares the integer against the enum's members, so 48000 is
                    // applied only if such a member exists; otherwise, or when the field was not
                    // found, the message is logged and the Recorder keeps its own value.
                    if (FSampling != null && Enum.IsDefined(FSampling.FieldType, sr))
                        FSampling.SetValue(__instance, Enum.ToObject(FSampling.FieldType, sr));
                    else
                        VoiceMusicBoostPlugin.LogI("[编码] 采样率 " + sr + "Hz 不被 Opus 封装枚举支持，保持游戏默认值。");

                    // 帧长枚举值以微秒计（20ms→20000）
                    int ms = VoiceMusicBoostPlugin.CfgFrameMs.Value;
                    if (FFrame != null && Enum.IsDefined(FFrame.FieldType, ms * 1000))
                        FFrame.SetValue(__instance, Enum.ToObject(FFrame.FieldType, ms * 1000));
                    else
                        VoiceMusicBoostPlugin.LogI("[编码] 帧长 " + ms + "ms 不被 Opus 封装枚举支持，保持游戏默认值。");
                }

                // Applied even when CfgEnable is false. Voice detection is either switched off
                // entirely or left on with only its threshold changed.
                if (VoiceMusicBoostPlugin.CfgDisableVad.Value)
                    FVoiceDetection?.SetValue(__instance, false);
                else
                    FThreshold?.SetValue(__instance, VoiceMusicBoostPlugin.CfgVadThreshold.Value);

                // Written unconditionally, so with CfgReliable false this also turns reliable mode
                // off if the Recorder had it on.
                FReliable?.SetValue(__instance, VoiceMusicBoostPlugin.CfgReliable.Value);

                // Reads the fields back after writing them, so the log shows what the Recorder now
                // holds; a missing field prints as empty.
                VoiceMusicBoostPlugin.LogV("[编码] 已应用：bitrate=" + FBitrate?.GetValue(__instance) +
                    " sampling=" + FSampling?.GetValue(__instance) +
                    " frame=" + FFrame?.GetValue(__instance) +
                    " voiceDetection=" + FVoiceDetection?.GetValue(__instance) +
                    " reliable=" + FReliable?.GetValue(__instance));
            }
            catch (Exception e)
            {
                VoiceMusicBoostPlugin.LogI("[编码] 应用参数异常：" + e.Message);
            }
        }
    }

    // ------------------------------------------------------------
    //  WebRtcAudioDsp 启动时，若开启了旁路配置，则关掉 AEC / NS / AGC / 高通 / VAD
    //  各自的开关，并整体旁路处理链
    // ------------------------------------------------------------
    [HarmonyPatch(typeof(WebRtcAudioDsp), "Awake")]
    internal static class Patch_WebRtcAwake
    {
        /// <summary>
        /// A postfix, so the component's own Awake has already run and these assignments override
        /// whatever it set. Each stage is switched off individually before Bypass is set.
        /// </summary>
        private static void Postfix(WebRtcAudioDsp __instance)
        {
            try
            {
                if (__instance == null) return;
                // Checked on every Awake, so changing the option only affects components created
                // afterwards.
                if (!VoiceMusicBoostPlugin.CfgBypassDsp.Value) return;
                __instance.AEC = false;
                __instance.AecHighPass = false;
                __instance.NoiseSuppression = false;
                __instance.HighPass = false;
                __instance.AGC = false;
                __instance.VAD = false;
                __instance.Bypass = true;
                VoiceMusicBoostPlugin.LogI("[音效] 已关闭 AEC / 噪声抑制 / AGC / 高通滤波 / WebRTC VAD，并旁路处理链。");
            }
            catch (Exception e) { VoiceMusicBoostPlugin.LogI("[音效] 关闭处理链失败：" + e.Message); }
        }
    }

    // ------------------------------------------------------------
    //  诊断：游戏收到"本地语音流创建完成"后，把实际生效的编码参数 + 麦克风输入格式打进日志。
    //  若此处仍显示 24000Hz / 20ms / 30000bps，说明 MOD 的编码补丁没生效，而不是"网络问题"
    // ------------------------------------------------------------
    [HarmonyPatch]
    internal static class Patch_VoiceCreatedDiagnostics
    {
        /// <summary>
        /// Resolved from the first instance's runtime type and reused for every later call.
        /// </summary>
        private static FieldInfo _fRecorder;
        private static FieldInfo _fMicSource;

        /// <summary>
        /// The game type is found by name at patch time; if it is not found this returns null, and
        /// Harmony then fails inside TryPatch, which only logs the failure.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName("PlayerVoiceChat");
            return t == null ? null : AccessTools.Method(t, "PhotonVoiceCreated");
        }

        private static void Postfix(object __instance, PhotonVoiceCreatedParams p)
        {
            try
            {
                if (p == null || !VoiceMusicBoostPlugin.CfgVerbose.Value) return;
                // With no voice, a default VoiceInfo still lets the message be built, showing
                // default values and "?" as the pipe name.
                var info = p.Voice != null ? p.Voice.Info : new VoiceInfo();
                string pipe = p.Voice != null ? p.Voice.GetType().Name : "?";
                // FrameDurationUs is in microseconds; dividing by 1000f gives milliseconds, so
                // 40000 prints as 40ms.
                string msg = "[实际语音流] 采样率=" + info.SamplingRate + "Hz 声道=" + info.Channels +
                             " 帧长=" + (info.FrameDurationUs / 1000f) + "ms 码率=" + info.Bitrate +
                             "bps 采样管道=" + pipe;

                if (__instance != null)
                {
                    if (_fRecorder == null)
                        _fRecorder = AccessTools.Field(__instance.GetType(), "recorder");
                    // The "as" cast gives null when the field is missing or holds something other
                    // than a Recorder, and the Recorder section is then left out.
                    var rec = _fRecorder?.GetValue(__instance) as Recorder;
                    if (rec != null)
                        msg += " | Recorder: " + rec.SamplingRate + " / " + rec.FrameDuration +
                               " / " + rec.Bitrate + "bps / VAD=" + rec.VoiceDetection +
                               " / Reliable=" + rec.ReliableMode;

                    if (_fMicSource == null)
                        _fMicSource = AccessTools.Field(__instance.GetType(), "microphoneSource");
                    // The microphone part is added only when the field holds an IAudioDesc.
                    var mic = _fMicSource?.GetValue(__instance) as IAudioDesc;
                    if (mic != null)
                    {
                        msg += " | 麦克风输入: " + mic.SamplingRate + "Hz x" + mic.Channels;
                        // Anything under 32000 Hz gets a warning, so a 16000 or 24000 Hz input is
                        // flagged while 32000 and 48000 are not.
                        if (mic.SamplingRate < 32000)
                        {
                            msg += "  ← 偏低！系统或设备把输入压到了电话级别，请检查声卡/虚拟声卡的格式与\"通信设备\"设置。";
                        }
                    }
                }
                // Uses LogI rather than LogV because the verbose setting was already checked at
                // the top of this method.
                VoiceMusicBoostPlugin.LogI(msg);
            }
            catch (Exception e) { VoiceMusicBoostPlugin.LogI("[诊断] 读取语音流参数失败：" + e.Message); }
        }
    }
}
