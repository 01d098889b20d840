using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tutorial's on-screen guide text.
/// </summary>
public class Guide : MonoBehaviour {
    [SerializeField] private CanvasGroup _group;
    [SerializeField] private Text _text;

    public void Show(string text) {
        _text.text = text;
        _group.alpha = 1f;
    }

    public void Hide() => _group.alpha = 0f;
}
