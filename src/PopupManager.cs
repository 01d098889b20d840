using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The scene's screen popups: the menu, an alert that waits for confirmation and a timed toast.
/// Each is a canvas group shown at alpha 1 and hidden at alpha 0.
/// </summary>
public class PopupManager : MonoBehaviour {
    public static PopupManager instance => FindObjectOfType<PopupManager>();

    [field: SerializeField] public Menu menu { get; private set; }
    [field: SerializeField] public Alert alert { get; private set; }
    [field: SerializeField] public Toast toast { get; private set; }

    private void Update() {
        alert.Update();
        toast.Update();
    }

    [Serializable]
    public class Popup {
        [SerializeField] protected CanvasGroup _group;
        [SerializeField] protected Text _text;

        public bool isOpen => _group.alpha > 0f;

        public void Close() => _group.alpha = 0f;

        protected void Show(string text) {
            _text.text = text;
            _group.alpha = 1f;
        }
    }

    [Serializable]
    public class Menu : Popup {
        public void Open() => _group.alpha = 1f;
    }

    /// <summary>
    /// Stays open until Return confirms it, then closes and calls onClose.
    /// </summary>
    [Serializable]
    public class Alert : Popup {
        private Action _onClose;

        public void Open(string text, Action onClose) {
            _onClose = onClose;
            Show(text);
        }

        internal void Update() {
            if (isOpen && Input.GetKeyDown(KeyCode.Return)) {
                Close();
                var onClose = _onClose;
                _onClose = null;
                onClose?.Invoke();
            }
        }
    }

    /// <summary>
    /// Closes by itself after the given seconds of real time.
    /// </summary>
    [Serializable]
    public class Toast : Popup {
        private float _closeTime;

        public void Open(string text, float seconds) {
            _closeTime = Time.unscaledTime + seconds;
            Show(text);
        }

        internal void Update() {
            if (isOpen && Time.unscaledTime >= _closeTime) {
                Close();
            }
        }
    }
}
