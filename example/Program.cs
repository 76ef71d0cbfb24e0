// Does the host's part: BepInEx loads the plugin, the game records a player's voice, and on quit
// the plugin is destroyed before one more player records.
// Arguments: the microphone's sampling rate and channels (default 48000 1).
using System;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using VoiceMusicBoost;

var microphone = new Microphone(args.Length > 0 ? int.Parse(args[0]) : 48000, args.Length > 1 ? int.Parse(args[1]) : 1);
var plugin = new GameObject().AddComponent<VoiceMusicBoostPlugin>();
Record(microphone);
UnityEngine.Object.Destroy(plugin);
Recorder recorder = Record(microphone);
Console.WriteLine("After unload the Recorder has " + recorder.Bitrate + "bps / " + (int)recorder.SamplingRate +
                  "Hz / " + (int)recorder.FrameDuration / 1000 + "ms");

static Recorder Record(IAudioDesc microphone)
{
    var player = new GameObject();
    player.AddComponent<WebRtcAudioDsp>();
    var recorder = player.AddComponent<Recorder>();
    player.AddComponent<PlayerVoiceChat>();
    recorder.StartRecording(microphone);
    return recorder;
}
