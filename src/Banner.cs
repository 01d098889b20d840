using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A player's banner showing the win streak; a negative count hides it.
/// </summary>
public class Banner : MonoBehaviour {
    [SerializeField] private CanvasGroup _group;
    [SerializeField] private Text _label;
    private int _winCount;

    public int winCount {
        get => _winCount;
        set {
            _winCount = value;
            _group.alpha = value < 0 ? 0f : 1f;
            if (value >= 0) {
                _label.text = value.ToString();
            }
        }
    }
}
