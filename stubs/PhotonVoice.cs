// Stand-in for Photon Voice, the game's voice SDK: the Recorder with the game's voice settings,
// the local voice that it creates from them, and the WebRTC speech processing component.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Voice
{
    public sealed class VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }
        public int FrameDurationUs { get; set; }
        public int Bitrate { get; set; }
    }

    public interface IAudioDesc
    {
        int SamplingRate { get; }
        int Channels { get; }
    }

    public sealed class LocalVoice
    {
        public VoiceInfo Info { get; set; }
    }

    /// <summary>
    /// The microphone, a device: its format is what the host gives.
    /// </summary>
    public sealed class Microphone : IAudioDesc
    {
        public Microphone(int samplingRate, int channels)
        {
            SamplingRate = samplingRate;
            Channels = channels;
        }

        public int SamplingRate { get; }
        public int Channels { get; }
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>
    /// The Opus sampling rates, in Hz.
    /// </summary>
    public enum SamplingRate
    {
        Hz8000 = 8000,
        Hz12000 = 12000,
        Hz16000 = 16000,
        Hz24000 = 24000,
        Hz48000 = 48000
    }

    /// <summary>
    /// The Opus frame durations, in microseconds.
    /// </summary>
    public enum FrameDuration
    {
        Ms2_5 = 2500,
        Ms5 = 5000,
        Ms10 = 10000,
        Ms20 = 20000,
        Ms40 = 40000,
        Ms60 = 60000
    }

    public sealed class PhotonVoiceCreatedParams
    {
        public LocalVoice Voice { get; set; }
        public IAudioDesc AudioDesc { get; set; }
    }

    public class Recorder : MonoBehaviour
    {
        // The game's voice settings, tuned for speech.
        private int bitrate = 30000;
        private SamplingRate samplingRate = SamplingRate.Hz24000;
        private FrameDuration frameDuration = FrameDuration.Ms20;
        private bool voiceDetection = true;
#pragma warning disable CS0414 // read by the voice detection, which is not here
        private float voiceDetectionThreshold = 0.01f;
#pragma warning restore CS0414
        private bool reliableMode = false;

        public int Bitrate => bitrate;
        public SamplingRate SamplingRate => samplingRate;
        public FrameDuration FrameDuration => frameDuration;
        public bool VoiceDetection => voiceDetection;
        public bool ReliableMode => reliableMode;

        /// <summary>
        /// Starts recording from the microphone and tells the GameObject that the voice exists.
        /// </summary>
        public LocalVoice StartRecording(IAudioDesc microphone)
        {
            LocalVoice voice = CreateLocalVoiceAudioAndSource(microphone);
            gameObject.SendMessage("PhotonVoiceCreated", new PhotonVoiceCreatedParams { Voice = voice, AudioDesc = microphone });
            return voice;
        }

        // Not inlined, so that a patch of it runs wherever it is called.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LocalVoice CreateLocalVoiceAudioAndSource(IAudioDesc microphone)
        {
            return new LocalVoice
            {
                Info = new VoiceInfo
                {
                    SamplingRate = (int)samplingRate,
                    Channels = microphone.Channels,
                    FrameDurationUs = (int)frameDuration,
                    Bitrate = bitrate
                }
            };
        }
    }

    public class WebRtcAudioDsp : MonoBehaviour
    {
        // On, as the game tunes them for speech.
        public bool AEC { get; set; } = true;
        public bool AecHighPass { get; set; } = true;
        public bool NoiseSuppression { get; set; } = true;
        public bool HighPass { get; set; } = true;
        public bool AGC { get; set; } = true;
        public bool VAD { get; set; } = true;
        public bool Bypass { get; set; }

        private void Awake()
        {
        }
    }
}
