using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A bubble listing options with a cursor ("> ") on the selected one; Select leaves only the
/// chosen option shown.
/// </summary>
public class SelectBubble : MonoBehaviour {
    [SerializeField] private CanvasGroup _group;
    [SerializeField] private Text _text;
    private string[] _options = new string[0];
    private int _selectIndex;

    /// <summary>
    /// Kept within the options shown: going past the first or last stays there.
    /// </summary>
    public int selectIndex {
        get => _selectIndex;
        set {
            _selectIndex = Math.Clamp(value, 0, Math.Max(0, _options.Length - 1));
            Draw();
        }
    }

    public void Show(string[] options) {
        _options = options;
        _selectIndex = 0;
        Draw();
        _group.alpha = 1f;
    }

    public void Select() {
        _text.text = _options.Length > 0 ? _options[_selectIndex] : "";
    }

    public void Hide() => _group.alpha = 0f;

    private void Draw() {
        var lines = new string[_options.Length];
        for (var i = 0; i < lines.Length; i++) {
            lines[i] = (i == _selectIndex ? "> " : "  ") + _options[i];
        }
        _text.text = string.Join("\n", lines);
    }
}
