/*
 * Tests of VoiceMusicBoostPlugin, run against the stubbed engine, mod loader and voice classes.
 * The constructor sends console output into a StringWriter, so every log line can be asserted, and
 * then adds the plugin so that its load has run before each test. Record builds a player the way
 * the game does and starts a recording, and each test then checks the recorder, the voice, the DSP
 * switches or the log. The tests change the static settings freely, so they rely on each new
 * plugin binding those settings back to their defaults.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace VoiceMusicBoost.Tests
{
    // Harmony patches and the plugin's settings are process-wide: the tests stay in this one class,
    // so that they run one after another, and each destroys its plugin.
    public sealed class VoiceMusicBoostPluginTests : IDisposable
    {
        /// <summary>
        /// This is the recorder's private voice-creation method. Its patch owners are checked here,
        /// and the destroy test patches it with a second Harmony instance.
        /// </summary>
        private static readonly MethodInfo CreateVoice = AccessTools.Method(typeof(Recorder), "CreateLocalVoiceAudioAndSource");
        private readonly StringWriter _log = new StringWriter();
        private readonly VoiceMusicBoostPlugin _plugin;

        public VoiceMusicBoostPluginTests()
        {
            // Both stub loggers write through Console, so this is where the assertions read the
            // log. SetOut is process-wide, which is one more reason the tests run one at a time.
            Console.SetOut(_log);
            _plugin = new GameObject().AddComponent<VoiceMusicBoostPlugin>();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_plugin);
        }

        /// <summary>
        /// A player as the game builds it, whose recording starts from a microphone at that rate.
        /// </summary>
        private static (Recorder, LocalVoice, WebRtcAudioDsp) Record(int microphoneRate = 48000)
        {
            var player = new GameObject();
            // The DSP and the Recorder are added before PlayerVoiceChat. StartRecording then runs
            // the voice creation that the plugin patches.
            var dsp = player.AddComponent<WebRtcAudioDsp>();
            var recorder = player.AddComponent<Recorder>();
            player.AddComponent<PlayerVoiceChat>();
            // The second Microphone argument is the channel count, which the diagnostics report as
            // "声道=1" and "x1".
            return (recorder, recorder.StartRecording(new Microphone(microphoneRate, 1)), dsp);
        }

        private static bool[] Switches(WebRtcAudioDsp dsp)
        {
            // The fixed order AEC, AecHighPass, NoiseSuppression, HighPass, AGC, VAD, Bypass is
            // what the expected arrays index. A bypassed DSP is all false except for Bypass.
            return new[] { dsp.AEC, dsp.AecHighPass, dsp.NoiseSuppression, dsp.HighPass, dsp.AGC, dsp.VAD, dsp.Bypass };
        }

        [Fact]
        public void LoadBindsDefaultsAndAppliesThreePatches()
        {
            // The defaults are 96000 bps, 48000 Hz and a 40 ms frame.
            Assert.Equal((true, 96000, 48000, 40), (VoiceMusicBoostPlugin.CfgEnable.Value, VoiceMusicBoostPlugin.CfgBitrate.Value,
                VoiceMusicBoostPlugin.CfgSampling.Value, VoiceMusicBoostPlugin.CfgFrameMs.Value));
            Assert.Equal((true, 0.001f, true, false, true), (VoiceMusicBoostPlugin.CfgDisableVad.Value, VoiceMusicBoostPlugin.CfgVadThreshold.Value,
                VoiceMusicBoostPlugin.CfgBypassDsp.Value, VoiceMusicBoostPlugin.CfgReliable.Value, VoiceMusicBoostPlugin.CfgVerbose.Value));
            foreach (MethodInfo target in new[] { CreateVoice, AccessTools.Method(typeof(WebRtcAudioDsp), "Awake"),
                AccessTools.Method(typeof(PlayerVoiceChat), "PhotonVoiceCreated") })
                Assert.Contains(VoiceMusicBoostPlugin.Guid, Harmony.GetPatchInfo(target).Owners);
            Assert.Contains("音乐语音增强已加载：码率 96000bps / 采样率 48000Hz / 帧长 40ms / 关闭VAD=True / 关闭WebRTC处理=True", _log.ToString());
        }

        [Fact]
        public void RecordingUsesTheMusicEncoding()
        {
            var (recorder, voice, _) = Record();
            Assert.Equal((96000, SamplingRate.Hz48000, FrameDuration.Ms40), (recorder.Bitrate, recorder.SamplingRate, recorder.FrameDuration));
            // Info gives the frame length in microseconds, so 40 ms is read as 40000.
            Assert.Equal((96000, 48000, 40000), (voice.Info.Bitrate, voice.Info.SamplingRate, voice.Info.FrameDurationUs));
            Assert.Contains("[编码] 已应用：bitrate=96000 sampling=Hz48000 frame=Ms40 voiceDetection=False reliable=False", _log.ToString());
        }

        [Fact]
        public void RecordingTurnsVoiceDetectionOffAndWritesReliable()
        {
            // This is set before Record because the value is written when the voice is created.
            VoiceMusicBoostPlugin.CfgReliable.Value = true;
            var (recorder, _, _) = Record();
            Assert.False(recorder.VoiceDetection);
            Assert.True(recorder.ReliableMode);
        }

        [Fact]
        public void WebRtcProcessingIsBypassed()
        {
            var (_, _, dsp) = Record();
            Assert.Equal(new[] { false, false, false, false, false, false, true }, Switches(dsp));
        }

        [Fact]
        public void DiagnosticsLogWhatTookEffect()
        {
            Record();
            Assert.Contains("[实际语音流] 采样率=48000Hz 声道=1 帧长=40ms 码率=96000bps 采样管道=LocalVoice" +
                " | Recorder: Hz48000 / Ms40 / 96000bps / VAD=False / Reliable=False | 麦克风输入: 48000Hz x1", _log.ToString());
            Assert.DoesNotContain("偏低", _log.ToString());
        }

        [Fact]
        public void DestroyRemovesOnlyThePluginsPatches()
        {
            var other = new Harmony("other.mod");
            // A second owner on the same method shows that unpatching takes away only the plugin's
            // own patches.
            other.Patch(CreateVoice, prefix: new HarmonyMethod(typeof(VoiceMusicBoostPluginTests), nameof(OtherPrefix)));
            try
            {
                UnityEngine.Object.Destroy(_plugin);
                // Clearing drops whatever the destroy logged, so the empty-log check covers only
                // the recording.
                _log.GetStringBuilder().Clear();
                var (recorder, _, dsp) = Record();
                // These are the game's own values: 30000 bps, Hz24000, Ms20, and AEC still on.
                Assert.Equal((30000, SamplingRate.Hz24000, FrameDuration.Ms20, true), (recorder.Bitrate, recorder.SamplingRate, recorder.FrameDuration, dsp.AEC));
                Assert.Equal("", _log.ToString());
                Assert.Equal(new[] { "other.mod" }, Harmony.GetPatchInfo(CreateVoice).Owners);
            }
            finally
            {
                // The foreign patch is removed even if an assertion fails, so later owner checks
                // on CreateVoice see only the plugin.
                other.UnpatchAll(other.Id);
            }
        }

        private static void OtherPrefix()
        {
        }

        [Fact]
        public void EncodingRules()
        {
            // With the override off the game's encoding stays, while VAD and reliable are still written.
            VoiceMusicBoostPlugin.CfgEnable.Value = false;
            VoiceMusicBoostPlugin.CfgReliable.Value = true;
            var (recorder, _, _) = Record();
            Assert.Equal((30000, SamplingRate.Hz24000, FrameDuration.Ms20, false, true),
                (recorder.Bitrate, recorder.SamplingRate, recorder.FrameDuration, recorder.VoiceDetection, recorder.ReliableMode));

            // A bitrate over 510000 is clamped, and 32000 Hz, no Opus rate, keeps the game's rate.
            VoiceMusicBoostPlugin.CfgEnable.Value = true;
            VoiceMusicBoostPlugin.CfgBitrate.Value = 600000;
            VoiceMusicBoostPlugin.CfgSampling.Value = 32000;
            (recorder, _, _) = Record();
            // 600000 becomes 510000, the highest Opus bitrate. SamplingRate has no 32000 member,
            // so the game's Hz24000 stays.
            Assert.Equal((510000, SamplingRate.Hz24000), (recorder.Bitrate, recorder.SamplingRate));
            Assert.Contains("[编码] 采样率 32000Hz 不被 Opus 封装枚举支持，保持游戏默认值。", _log.ToString());
        }

        [Fact]
        public void VoiceDetectionKeptOnGetsTheThreshold()
        {
            VoiceMusicBoostPlugin.CfgDisableVad.Value = false;
            var (recorder, _, _) = Record();
            Assert.True(recorder.VoiceDetection);
            // The threshold is read by reflection from the private field and is expected to equal
            // the 0.001 default of CfgVadThreshold.
            Assert.Equal(0.001f, (float)AccessTools.Field(typeof(Recorder), "voiceDetectionThreshold").GetValue(recorder));
        }

        [Fact]
        public void BypassOffLeavesTheDspAsItWas()
        {
            VoiceMusicBoostPlugin.CfgBypassDsp.Value = false;
            var (_, _, dsp) = Record();
            // With bypass off, the DSP keeps what the game set: every processing switch on and
            // Bypass off.
            Assert.Equal(new[] { true, true, true, true, true, true, false }, Switches(dsp));
        }

        [Fact]
        public void DiagnosticsRules()
        {
            // A microphone under 32000 Hz is warned of.
            Record(16000);
            // 16000 Hz is under 32000, so the microphone part gets two spaces, an arrow and "偏低！".
            Assert.Contains("麦克风输入: 16000Hz x1  ← 偏低！", _log.ToString());

            // With verbose off the diagnostics line is dropped.
            VoiceMusicBoostPlugin.CfgVerbose.Value = false;
            // Clearing removes the diagnostics line from the first recording, which would
            // otherwise fail the check below.
            _log.GetStringBuilder().Clear();
            Record();
            Assert.DoesNotContain("[实际语音流]", _log.ToString());
        }
    }
}
