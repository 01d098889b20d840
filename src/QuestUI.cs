using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tutorial's current quest, with a clear mark shown once it is done.
/// </summary>
public class QuestUI : MonoBehaviour {
    [SerializeField] private Text _text;
    [SerializeField] private CanvasGroup _clearMark;

    public void SetText(string text, bool isClear) {
        _text.text = text;
        _clearMark.alpha = isClear ? 1f : 0f;
    }
}
