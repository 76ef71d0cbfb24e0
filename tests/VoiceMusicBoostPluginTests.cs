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
        private static readonly MethodInfo CreateVoice = AccessTools.Method(typeof(Recorder), "CreateLocalVoiceAudioAndSource");
        private readonly StringWriter _log = new StringWriter();
        private readonly VoiceMusicBoostPlugin _plugin;

        public VoiceMusicBoostPluginTests()
        {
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
            var dsp = player.AddComponent<WebRtcAudioDsp>();
            var recorder = player.AddComponent<Recorder>();
            player.AddComponent<PlayerVoiceChat>();
            return (recorder, recorder.StartRecording(new Microphone(microphoneRate, 1)), dsp);
        }

        [Fact]
        public void LoadBindsDefaultsAndAppliesThreePatches()
        {
            Assert.Equal((true, 96000, 48000, 40), (VoiceMusicBoostPlugin.CfgEnable.Value, VoiceMusicBoostPlugin.CfgBitrate.Value,
                VoiceMusicBoostPlugin.CfgSampling.Value, VoiceMusicBoostPlugin.CfgFrameMs.Value));
            Assert.Equal((true, 0.001f, true, false, true), (VoiceMusicBoostPlugin.CfgDisableVad.Value, VoiceMusicBoostPlugin.CfgVadThreshold.Value,
                VoiceMusicBoostPlugin.CfgBypassDsp.Value, VoiceMusicBoostPlugin.CfgReliable.Value, VoiceMusicBoostPlugin.CfgVerbose.Value));
            foreach (MethodInfo target in new[] { CreateVoice, AccessTools.Method(typeof(WebRtcAudioDsp), "Awake"),
                AccessTools.Method(typeof(PlayerVoiceChat), "PhotonVoiceCreated") })
                Assert.Contains(VoiceMusicBoostPlugin.Guid, Harmony.GetPatchInfo(target).Owners);
            Assert.Contains("音乐语音增强已加载：码率 96000bps / 采样率 48000Hz / 帧长 40ms / 关闭VAD=True / 关闭WebRTC处理=True", _log.ToString());
        }
    }
}
