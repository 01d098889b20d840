using UnityEngine;

/// <summary>
/// A one-shot sprite effect (its SpriteRenderer is on the same object): it plays the named clip
/// for the given seconds of game time, then removes itself.
/// </summary>
public class SpriteEffect : MonoBehaviour {
    private float _endTime = float.MaxValue;

    public void Play(string clip, float time) {
        name = clip;
        _endTime = Time.time + time;
    }

    private void Update() {
        if (Time.time >= _endTime) {
            Destroy(gameObject);
        }
    }
}
