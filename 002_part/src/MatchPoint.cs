/// <summary>
/// The lobby's match point: confirming while standing at it walks the players to the match and
/// starts matchmaking.
/// </summary>
public class MatchPoint : Interact {
    protected override void OnInteractAction() {
        GameSystem.StartMatch();
    }
}
