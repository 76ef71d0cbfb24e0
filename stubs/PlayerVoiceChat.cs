// Stand-in for the game's PlayerVoiceChat: the player's component that holds the Recorder and the
// microphone, and hears when the local voice is created.
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
    private Recorder recorder;
    private IAudioDesc microphoneSource;

    private void PhotonVoiceCreated(PhotonVoiceCreatedParams p)
    {
        recorder = GetComponent<Recorder>();
        microphoneSource = p.AudioDesc;
    }
}
