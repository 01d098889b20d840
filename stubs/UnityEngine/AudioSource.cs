// Stand-in for the host game engine's audio source: playing a clip writes it to the host's log.
namespace UnityEngine {
    public class AudioSource : Behaviour {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }

        public void Play() {
            if (clip != null) Host.Log($"{name}: {(loop ? "music" : "sound")} {clip.name} (volume {volume:0.##})");
        }

        public void PlayOneShot(AudioClip clip) {
            if (clip != null) Host.Log($"{name}: sound {clip.name} (volume {volume:0.##})");
        }
    }
}
