using UnityEngine;

/// <summary>
/// The lobby's match point: shown while the simulation enables it, highlighted while the player
/// stands at it; confirming there walks the players to the match and starts matchmaking.
/// </summary>
public class MatchPoint : Interact {
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private SpriteRenderer _highlight;

    protected override void OnInteractEnable() {
        _spriteRenderer.enabled = true;
    }

    protected override void OnInteractDisable() {
        _spriteRenderer.enabled = false;
    }

    protected override void OnInteractEnter() {
        _highlight.enabled = true;
    }

    protected override void OnInteractExit() {
        _highlight.enabled = false;
    }

    protected override void OnInteractAction() {
        GameSystem.StartMatch();
    }
}
