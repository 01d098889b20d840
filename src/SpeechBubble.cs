using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A character's speech bubble. Show opens it with a short fade; Toast switches the line at once.
/// Both close by themselves after _autoHideTime unless Show is told otherwise.
/// </summary>
public class SpeechBubble : MonoBehaviour {
    [SerializeField] private CanvasGroup _group;
    [SerializeField] private Text _text;
    [SerializeField] private float _autoHideTime = 3f;
    private float _hideTime = -1f;

    public void Show(string text, bool autoHide = true) {
        _text.text = text;
        _group.DOKill();
        _group.alpha = 0f;
        _group.DOFade(1f, .2f);
        _hideTime = autoHide ? Time.time + _autoHideTime : -1f;
    }

    public void Toast(string text) {
        _text.text = text;
        _group.DOKill();
        _group.alpha = 1f;
        _hideTime = Time.time + _autoHideTime;
    }

    public void Hide() {
        _hideTime = -1f;
        _group.DOKill();
        _group.DOFade(0f, .2f);
    }

    private void Update() {
        if (_hideTime >= 0f && Time.time >= _hideTime) {
            Hide();
        }
    }
}
