/*
 * Presents one simulated player entity in Unity by reading its PlayerComponent from the predicted
 * frame and reacting to player events raised by the simulation. Awake subscribes the event
 * handlers, and the first OnUpdateView call runs OnInitView once to register the view in the
 * static slots and to choose sprites and visibility. Later calls copy the sword, ground, block,
 * facing and speed values into properties that write to the Animator only when a value changes.
 * Effects and sounds go through CreateSpriteEffect and GameManager, and a Dead status clears the
 * static slots and starts a delayed fade.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D.Animation;
using UnityEngine.UI;
using DG.Tweening;
using Photon.Deterministic;
using Quantum;

public class Player : QuantumCallbacks
{
    [SerializeField] private QuantumEntityView _entityView;
    [SerializeField] private Animator _animator;
    /// <summary>
    /// Set on the first OnUpdateView so that OnInitView runs once per instance.
    /// </summary>
    private bool _isInit;

    /// <summary>
    /// localPlayer and enemyPlayer only ever hold views whose control mode is Player, and the Dead
    /// handler clears whichever slot points at this view.
    /// </summary>
    public static Player localPlayer { get; private set; }
    public static Player enemyPlayer { get; private set; }

    public EntityRef entityRef => _entityView == null ? EntityRef.None : _entityView.EntityRef;
    public PlayerIndex index { get; private set; }
    /// <summary>
    /// Shared by every Player instance and keyed by player index. Views with index 0 are never
    /// added, and OnDestroy removes an entry only while it still points at the view being
    /// destroyed, so a newer view at the same index stays registered.
    /// </summary>
    public static Dictionary<PlayerIndex, Player> pool { get; private set; } = new Dictionary<PlayerIndex, Player>();

    /// <summary>
    /// Facing is stored in the sign of the transform's X scale, so flipping mirrors everything
    /// under this transform. The setter also resets the scale's Y to 1 and Z to 0.
    /// </summary>
    public bool isFlip
    {
        get
        {
            return transform.localScale.x < 0f;
        }
        private set
        {
            if (value == true)
            {
                transform.localScale = new Vector3(-1f, 1f);
            }
            else
            {
                transform.localScale = new Vector3(1f, 1f);
            }
        }
    }

    private void Awake()
    {
        // Every Player instance receives every event, so each handler first drops events whose
        // entityRef is not this view's entity.
        QuantumEvent.Subscribe<EventPlayerSetStatus>(listener: this, handler: OnStatusChanged);
        QuantumEvent.Subscribe<EventPlayerJump>(listener: this, handler: OnJump);
        QuantumEvent.Subscribe<EventPlayerAttack>(listener: this, handler: OnAttack);
        QuantumEvent.Subscribe<EventPlayerArm>(listener: this, handler: OnArm);
        QuantumEvent.Subscribe<EventPlayerParrying>(listener: this, handler: OnParrying);
        // Gives the sprite library a default before isLocal is known; OnInitView replaces it
        // through the isLocal setter.
        _playerSpriteLibrary = _player1SpriteLibrary;
    }

    /// <summary>
    /// Needs the entity to already hold a PlayerComponent in the predicted frame. If it does not,
    /// nothing is set, and because _isInit is already true the call is not repeated.
    /// </summary>
    private unsafe void OnInitView(QuantumGame game)
    {
        if (game.Frames.Predicted.Unsafe.TryGetPointer<PlayerComponent>(_entityView.EntityRef, out var player) == true)
        {
            isLocal = game.PlayerIsLocal(player->playerRef);
            index = player->index;

            if (index != 0)
            {
                pool[index] = this;
            }

            if (player->controlMode == ControlMode.Player)
            {
                if (isLocal == true)
                {
                    localPlayer = this;
                }
                else
                {
                    enemyPlayer = this;
                }
            }

            // Player-controlled views are switched to manual disposal, and the Dead status handler
            // sets this back to false.
            _entityView.ManualDisposal = player->controlMode == ControlMode.Player;


            var vMode = player->visiableMode;
            // The sprite starts hidden. The Myself flag shows it for the local player's view and
            // the Enemy flag shows it for any other view. A hidden view also spawns no sprite
            // effects.
            spriteRenderer.enabled = false;
            if (vMode.HasFlag(VisiableMode.Myself) == true)
            {
                if (isLocal == true)
                {
                    spriteRenderer.enabled = true;
                }
                
            }

            if (vMode.HasFlag(VisiableMode.Enemy) == true)
            {
                if (isLocal == false)
                {
                    spriteRenderer.enabled = true;
                }
            }
        }
    }

    public override unsafe void OnUpdateView(QuantumGame game)
    {
        if (_isInit == false)
        {
            _isInit = true;
            OnInitView(game);
        }

        // Values come from the predicted frame on every view update, so they can run ahead of the
        // verified state.
        if (game.Frames.Predicted.Unsafe.TryGetPointer<PlayerComponent>(_entityView.EntityRef, out var player) == true)
        {
            hasSword = player->hasSword;
            isGrounded = player->isGrounded;
            isBlock = player->isBlock;
            isFlip = player->isFlip;
            // Only the size of the horizontal speed reaches the animator; the direction is carried
            // by isFlip.
            _animator.SetFloat("speed", FPMath.Abs(player->velocity.X).AsFloat);
        }
    }

    private bool _isLocal;
    private Status _status;
    [SerializeField] private SpriteLibrary _spriteLibrary;

    [System.Serializable]
    public struct PlayerSpriteLibrary
    {
        public SpriteLibraryAsset normal;
        public SpriteLibraryAsset armed;
    }

    [SerializeField] private PlayerSpriteLibrary _player1SpriteLibrary;
    [SerializeField] private PlayerSpriteLibrary _player2SpriteLibrary;
    private PlayerSpriteLibrary _playerSpriteLibrary;
    [field: SerializeField] public SpriteRenderer spriteRenderer { get; private set; }

    /// <summary>
    /// A local view uses the first sprite set and any other view uses the second, and the setter
    /// reapplies the library at once using the current sword state.
    /// </summary>
    public bool isLocal
    {
        get => _isLocal;
        set
        {
            _isLocal = value;
            if (_isLocal == true)
            {
                _playerSpriteLibrary = _player1SpriteLibrary;
            }
            else
            {
                _playerSpriteLibrary = _player2SpriteLibrary;
            }
            UpdateSpriteLibrary();
        }
    }

    /// <summary>
    /// Assigning the current value does nothing. Changing to None updates the integer parameter but
    /// fires no trigger.
    /// </summary>
    public Status status
    {
        get => _status;
        set
        {
            if (_status == value)
            {
                return;
            }
            _status = value;
            _animator.SetInteger("status", (int)status);
            if (_status != Status.None)
            {
                _animator.SetTrigger("onChangeStatus");
            }
        }
    }

    [field: SerializeField] public SpriteEffect SpriteEffectPrefab { get; private set; }

    [SerializeField] private Transform _swordSpawnPos;
    private bool _hasSword;
    private bool _isBlock;

    private void OnStatusChanged(EventPlayerSetStatus e)
    {
        if (e.entityRef != _entityView.EntityRef)
        {
            return;
        }

        // The status is stored before the switch, so the animator sees it even for statuses that
        // have no effect or sound here.
        status = e.status;

        switch (status)
        {
            case Status.Disarmed:
            {
                CreateSpriteEffect("Hit", _swordSpawnPos.position, 0.25f);
                GameManager.instance.PlaySfx("Disarmed");
            }
            break;
            case Status.Block:
            {
                CreateSpriteEffect("Hit", _swordSpawnPos.position, 0.25f);
                GameManager.instance.PlaySfx("Block");
            }
            break;
            case Status.Dead:
            {
                if (localPlayer == this)
                {
                    localPlayer = null;
                }

                if (enemyPlayer == this)
                {
                    enemyPlayer = null;
                }
                _entityView.ManualDisposal = false;
                CreateSpriteEffect("Hurt", transform.position + new Vector3(0, 0.5f), 0.25f, transform);
                GameManager.instance.PlaySfx("Hit");
                StartCoroutine(Process_Destroy());
                break;
            }
        }
    }
    [field:SerializeField] public SpeechBubble speechBubble { get; private set; }
    [field:SerializeField] public SelectBubble selectBubble { get; private set; }

    /// <summary>
    /// Waits until the player lands after the death knockback, then one real-time second, then
    /// fades the sprite over one second. WaitForSecondsRealtime and the SetUpdate(true) tween both
    /// ignore Unity's time scale.
    /// </summary>
    private IEnumerator Process_Destroy()
    {
        while (isGrounded == false)
        {
            yield return new WaitForEndOfFrame();
        }
        yield return new WaitForSecondsRealtime(1f);
        spriteRenderer.DOFade(0, 1f).SetUpdate(true);
    }

    private void OnDestroy()
    {
        if (pool.ContainsKey(index) == true && pool[index] == this)
        {
            pool.Remove(index);
        }
    }

    private void OnJump(EventPlayerJump e)
    {
        if (e.entityRef != _entityView.EntityRef)
        {
            return;
        }

        CreateSpriteEffect("Jump", transform.position);
        GameManager.instance.PlaySfx("Jump");
    }

    /// <summary>
    /// Returns null without spawning anything while this player's sprite is hidden. The effect
    /// copies the player's X scale so it faces the same way and draws one sorting order above the
    /// player. It is positioned before parenting, so it keeps that world position.
    /// </summary>
    public SpriteEffect CreateSpriteEffect(string clipName, Vector3 position, float time = 0.25f, Transform parent = null)
    {
        if (spriteRenderer.enabled == false)
        {
            return null;
        }
        var obj = Instantiate<SpriteEffect>(SpriteEffectPrefab, transform.position, Quaternion.identity);
        obj.name = clipName;
        obj.transform.position = position;
        obj.transform.localScale = new Vector3(transform.localScale.x, 1f, 1f);
        obj.transform.parent = parent;
        obj.GetComponent<SpriteRenderer>().sortingOrder = spriteRenderer.sortingOrder + 1;
        obj.Play(clipName, time);
        return obj;
    }

    public bool hasSword
    {
        get => _hasSword;
        set
        {
            if (_hasSword == value)
            {
                return;
            }
            _hasSword = value;
            UpdateSpriteLibrary();
        }
    }

    /// <summary>
    /// Chooses between the armed and normal assets of the sprite set that isLocal selected.
    /// </summary>
    private void UpdateSpriteLibrary()
    {
        if (hasSword == true)
        {
            _spriteLibrary.spriteLibraryAsset = _playerSpriteLibrary.armed;
        }
        else
        {
            _spriteLibrary.spriteLibraryAsset = _playerSpriteLibrary.normal;
        }
    }

    private void OnArm(EventPlayerArm e)
    {
        if (e.entityRef != _entityView.EntityRef)
        {
            return;
        }

        hasSword = true;

        // The event's level, which the simulation keeps between 1 and 5, becomes the multiplier
        // for attack animation speed.
        _animator.SetFloat("attackSpeed", e.level);

        GameManager.instance.PlaySfx("PickUp");
        CreateSpriteEffect("LevelUp", _swordSpawnPos.position, 0.3f, transform);
    }

    private void OnParrying(EventPlayerParrying e)
    {
        if (e.entityRef != _entityView.EntityRef)
        {
            return;
        }
        _animator.SetTrigger("onParrying");
    }

    /// <summary>
    /// Spawns a run effect only while the player is grounded.
    /// </summary>
    private void OnRun()
    {
        if (isGrounded == true)
        {
            CreateSpriteEffect("Run", transform.position);
        }
    }

    /// <summary>
    /// Starts true, so the first update that reports the player airborne pushes false to the
    /// animator.
    /// </summary>
    private bool _isGrounded = true;

    public bool isGrounded
    {
        get => _isGrounded;
        set
        {
            if (_isGrounded == value)
            {
                return;
            }
            _isGrounded = value;
            _animator.SetBool("isGrounded", isGrounded);
        }
    }

    /// <summary>
    /// Plays the wind-up effect and sound when the attack starts; the simulation resolves the hit
    /// later, at the delayed attack frame.
    /// </summary>
    private void OnAttack(EventPlayerAttack e)
    {
        if (e.entityRef != _entityView.EntityRef)
        {
            return;
        }

            CreateSpriteEffect("Eye", transform.position, 0.5f, transform);
            GameManager.instance.PlaySfx("Attack");

        _animator.SetTrigger("onAttack");
    }

    void OnSlash()
    {
        GameManager.instance.PlaySfx("Woosh");
    }

    public bool isBlock
    {
        get => _isBlock;
        set
        {
            if (_isBlock == value)
            {
                return;
            }

            _isBlock = value;
            _animator.SetBool("isBlock", _isBlock);
        }
    }
}
