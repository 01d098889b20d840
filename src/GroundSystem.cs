/*
 * Handles 2D collisions between physics bodies and entities with a GroundComponent and turns them
 * into OnGroundEnter and OnGroundExit signals. Platforms are one-way: contacts are ignored while
 * the body is rising or when the contact normal has no upward Y part.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.Scripting;

[Preserve]
public class GroundSystem : SystemSignalsOnly, ISignalOnCollisionEnter2D, ISignalOnCollisionExit2D {
    public unsafe void OnCollisionEnter2D(Frame f, CollisionInfo2D info) {
        // Both sides must match: a physics body on the entity and a ground component on the other
        // entity; anything else is left alone.
        if (f.Unsafe.TryGetPointer<PhysicsBody2D>(info.Entity, out var body) == false || f.Unsafe.TryGetPointer<GroundComponent>(info.Other, out var ground) == false) {
            return;
        }
        
        if (ground->isPlatform) {
            // A body jumping up through a platform with Velocity.Y of 3 has its contact ignored,
            // and so does a contact whose normal Y is zero or less, such as a side touch.
            if (body->Velocity.Y > 0 || info.ContactNormal.Y <= 0) {
                info.IgnoreCollision = true;
            }
        }
        
        if (info.IgnoreCollision) {
            return;
        }
        
        f.Signals.OnGroundEnter(info.Entity, ground);
    }

    public unsafe void OnCollisionExit2D(Frame f, ExitInfo2D info) {
        // Exits from any ground entity are signaled, without the platform checks used on enter.
        if (f.Unsafe.TryGetPointer<GroundComponent>(info.Other, out var ground)) {
            f.Signals.OnGroundExit(info.Entity, ground);
            return;
        }
        
    }
}
