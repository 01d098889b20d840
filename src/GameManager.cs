/*
 * Keeps one scene-wide manager that other code reaches through the static instance property,
 * holding Quantum settings, player input, UI references, the flipped view, camera moves, audio and
 * tutorial state. Awake creates one looping music source and a fixed pool of effect sources and
 * loads saved volumes, so the volume setters and play methods depend on Awake having run first.
 * Start picks the tutorial or the lobby from a saved flag, and Update handles the full reset key
 * and the Escape menu. RestartGame clears the cached instance, shuts down every Quantum runner and
 * reloads the first scene.
 */
using System.Collections.Generic;
using DG.Tweening;
using Quantum;
using UnityEngine;
using Assert = UnityEngine.Assertions.Assert;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;

public class GameManager : QuantumCallbacks {

    /// <summary>
    /// Cached by the instance getter and cleared by RestartGame so that the next access after a
    /// scene reload finds the new object.
    /// </summary>
    private static GameManager _instance;
    /// <summary>
    /// Falls back to finding a scene object, then to creating a bare GameObject with this
    /// component, so callers never get null.
    /// </summary>
    public static GameManager instance {
        get {
            if (_instance == null) {
                _instance = FindObjectOfType<GameManager>();
                if (_instance == null) {
                    _instance = new GameObject().AddComponent<GameManager>();
                }
            }
            
            Assert.IsNotNull(_instance);
            return _instance;
        }
    }

    [field: SerializeField] public QuantumEntityViewUpdater quantumUpdater { get; private set; }
    [field: SerializeField] public RuntimeConfig runtimeConfig { get; private set; }
    [field: SerializeField] public RuntimePlayer runtimePlayer { get; private set; }

    /// <summary>
    /// Reads and writes straight through to the serialized RuntimePlayer, so the value travels with
    /// the player data handed to Quantum.
    /// </summary>
    public int winCount {
        get => runtimePlayer.winCount;
        set => runtimePlayer.winCount = value;
    }
    
    [SerializeField] private PlayerInput _playerInput;
    /// <summary>
    /// Enabling or disabling the PlayerInput component turns local control on or off.
    /// </summary>
    public bool isControllerable {
        get => _playerInput.enabled;
        set => _playerInput.enabled = value;
    }
    
    [field: Header("UI")]
    [field: SerializeField] public CanvasGroup titleUI { get; private set; }
    /// <summary>
    /// Write-only; DOKill stops any fade still running so that two quick toggles cannot fight, then
    /// fades to fully shown or hidden over 0.2 seconds.
    /// </summary>
    public bool isShowTitle {
        set {
            titleUI.DOKill();
            titleUI.DOFade(value ? 1 : 0, .2f);
        }
    }
    [field: SerializeField] public Transform view { get; private set; }
    [field: SerializeField] public Text noticeLabel { get; private set; }
    
    
    [field: SerializeField] public List<Banner> bannerList { get; private set; }
    
    private bool _isFlip;
    /// <summary>
    /// The early return skips work when the value is unchanged; otherwise the view root turns 180
    /// degrees around Y to mirror the whole scene.
    /// </summary>
    public bool isFlip {
        get => _isFlip;
        set {
            if (_isFlip == value) {
                return;
            }

            _isFlip = value;
            view.rotation = Quaternion.Euler(0, value ? 180 : 0, 0);
        }
    }

    /// <summary>
    /// The X target is mirrored when the view is flipped, so X 3 becomes -3, and Z is pinned to -10
    /// to keep the camera in front of the 2D scene; position and orthographic size tween together
    /// over the same duration.
    /// </summary>
    public void CameraMove(Vector3 position, float size, float duration = .1f) {
        Camera.main.transform.DOLocalMove(
                new Vector3(isFlip ? -position.x : position.x, position.y, -10),
  duration
        );
        Camera.main.DOOrthoSize(size, duration);
    }

    private AudioSource _bgmAudioSource;
    private readonly List<AudioSource> _sfxAudioSourceList = new List<AudioSource>();
    /// <summary>
    /// The pool holds exactly this many effect sources, and the index wraps at this value.
    /// </summary>
    public const int maxSfxCount = 3;
    private int _sfxIndex;
    
    public float bgmVolume {
        get => _bgmAudioSource.volume;
        set => _bgmAudioSource.volume = value;
    }

    /// <summary>
    /// Loads the clip from the Sounds folder under Resources; a missing clip yields null, which the
    /// overload below ignores.
    /// </summary>
    public void PlayBgm(string key) {
        var clip = Resources.Load<AudioClip>("Sounds/" + key);
        PlayBgm(clip);
    }

    public void PlayBgm(AudioClip clip) {
        if (clip == null) {
            return;
        }

        // Asking again for the clip already assigned does not restart the looping track.
        if (_bgmAudioSource.clip == clip) {
            return;
        }
        
        _bgmAudioSource.clip = clip;
        _bgmAudioSource.Play();
    }

    /// <summary>
    /// Reads the first pooled source only, since the setter always gives every source the same
    /// volume.
    /// </summary>
    public float sfxVolume {
        get => _sfxAudioSourceList[0].volume;
        set {
            foreach (var audioSource in _sfxAudioSourceList) {
                audioSource.volume = value;
            }
        }
    }

    public void PlaySfx(string key) {
        var clip = Resources.Load<AudioClip>("Sounds/" + key);
        PlaySfx(clip);
    }
    
    /// <summary>
    /// Round robin over the pool: the index goes 0, 1, 2, 0, so rapid calls are spread across three
    /// sources.
    /// </summary>
    public void PlaySfx(AudioClip clip) {
        if (clip == null) {
            return;
        }

        var source = _sfxAudioSourceList[_sfxIndex];
        _sfxIndex = (_sfxIndex + 1) % maxSfxCount;
        source.PlayOneShot(clip);
    }

    [field: SerializeField] public Guide guide { get; private set; }
    [field: SerializeField] public QuestUI questUI { get; private set; }

    #region Tutorial

    [field: Header("Tutorial")]
    [SerializeField] private RuntimeAnimatorController _tutorialController;
    private Animator _tutorialAnimator;
    /// <summary>
    /// Stored as 1 or 0 under the same key that Start reads directly.
    /// </summary>
    public bool isDoneTutorial {
        get => PlayerPrefs.GetInt("tutorialDone", 0) != 0;
        set => PlayerPrefs.SetInt("tutorialDone", value ? 1 : 0);
    }

    /// <summary>
    /// Adds an Animator at runtime, drives it with the tutorial controller and passes in the saved
    /// done flag; EndTutorial removes that component again.
    /// </summary>
    public void StartTutorial(EntityRef playerEntityRef, EntityRef tutorEntityRef) {
        _tutorialAnimator = gameObject.AddComponent<Animator>();
        _tutorialAnimator.runtimeAnimatorController = _tutorialController;
        _tutorialAnimator.SetBool("tutorialDone", isDoneTutorial);
    }

    public void EndTutorial() {
        if (_tutorialAnimator) {
            Destroy(_tutorialAnimator);
            _tutorialAnimator = null;
        }
    }
    
    #endregion
    
    /// <summary>
    /// The audio sources must exist before the volume setters run, because both setters dereference
    /// them; saved volumes default to 0.5.
    /// </summary>
    private void Awake() {
        
        _bgmAudioSource = gameObject.AddComponent<AudioSource>();
        _bgmAudioSource.loop = true;
        
        for (var i = 0; i < maxSfxCount; i++) {
            var sfxSource = gameObject.AddComponent<AudioSource>();
            _sfxAudioSourceList.Add(sfxSource);
        }
        
        bgmVolume = PlayerPrefs.GetFloat("bgmVolume", .5f);
        sfxVolume = PlayerPrefs.GetFloat("sfxVolume", .5f);
        
        Resources.LoadAll("Sounds");
    }

    private void Start() {
        // A missing key counts as 0, so a fresh install starts in the tutorial.
        if (PlayerPrefs.GetInt("tutorialDone", 0) == 0) {
            TutorialSystem.Start();
        } else {
            LobbySystem.Start();
        }
    }

    private void Update() {
        // F3 wipes all saved preferences, including the tutorial flag and volumes, then restarts.
        if (Input.GetKeyDown(KeyCode.F3)) {
            PlayerPrefs.DeleteAll();
            RestartGame();
        }

        if (Input.GetKeyDown(KeyCode.Escape)) {
            if (PopupManager.instance.menu.isOpen) {
                PopupManager.instance.menu.Close();
            } else {
                var frame = QuantumRunner.DefaultGame?.Frames?.Verified;
                // With no game or frame the expression is null, and the null check turns that into
                // true, so the menu opens. When GameSystem_Init is enabled it is false, leaving
                // Escape to that system as a cancel key.
                if (!frame?.SystemIsEnabledSelf<GameSystem_Init>() ?? true) {
                    PopupManager.instance.menu.Open();
                }
            }
        }
    }

    public void RestartGame() {
        _instance = null;
        QuantumRunner.ShutdownAll();
        SceneManager.LoadScene(0);
    }
}
