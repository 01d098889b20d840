/*
 * Asset holding spawn, ready and match positions for tutorial and normal play, a sword prototype
 * reference, and highlight rate, duration, offset and camera size.
 */
namespace Quantum
{
    using Photon.Deterministic;
    using UnityEngine;

    public class GameConfig : AssetObject
    {
        public FPVector2 tutorialSpawnPosition;
        public FPVector2 tutorialReadyPosition;
        public FPVector2 tutorialTutorPosition;

        public FPVector2 tutorialSwordPosition;

        public FPVector2 playerSpawnPosition;
        public FPVector2 playerReadyPosition;
        public FPVector2 playerMatchPosition;

        public AssetRef<EntityPrototype> swordPrototype;

        public FPVector2 swordSpawnPosition;

        public FP highlightRate;
        public FP highlightDuration;

        public FPVector2 highlightOffset;

        /// <summary>
        /// Unlike every other field here, this one is a plain float rather than an FP type.
        /// </summary>
        public float highlightCameraSize;
    }
}
