using UnityEngine;

/// <summary>
/// The sword's view; the tutorial reads where it is.
/// </summary>
public class Sword : MonoBehaviour {
    /// <summary>
    /// The sword in the scene, or null when there is none.
    /// </summary>
    public static Sword instance => FindObjectOfType<Sword>();
}
