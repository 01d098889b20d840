/*
 * Asset of player tuning: prototypes for the player, tutor and sword; fixed-point speed, jump,
 * attack, parry, knockback and recovery values; and 2D shapes for the body and the sword grab
 * area.
 */
namespace Quantum
{
    using Photon.Deterministic;

    public class PlayerConfig : AssetObject
    {
        public AssetRef<EntityPrototype> playerPrototype;
        public AssetRef<EntityPrototype> tutorPrototype;

        public FP speed;
        public FP jumpPower;

        public FP attackDelay;
        public FP attackRecovery;
        public Shape2DConfig shape;

        public FP parryingTime;

        public FP knockbackPower;
        public FP stunRecoveryTime;
        public FP blockRecoveryTime;

        public FPVector2 swordSpawnPos;
        public AssetRef<EntityPrototype> swordPrototype;
        public Shape2DConfig swordGrabArea;
    }
}
