/*
 * Unity components that each wrap one simulation component prototype so it can be edited on a
 * GameObject and later turned into a ComponentPrototype. Every wrapper reports its simulation
 * component type through ComponentType and produces its prototype in CreatePrototype. The wrappers
 * for bullet fields, KCC, mech projectile and trap fields store a Unity-side prototype, so they
 * pass it through the converter's Convert to get the simulation prototype. The others store the
 * simulation prototype directly and return that field, leaving the converter unused.
 */
using System;
using Photon.Deterministic;
namespace Quantum {
  /// <summary>
  /// Unity rejects a second copy of this component on the same GameObject, so one GameObject
  /// carries at most one wrapper of each type here.
  /// </summary>
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeBulletFields : QuantumUnityComponentPrototype<Quantum.Prototypes.BulletFieldsPrototype>, IQuantumUnityPrototypeWrapperForComponent<BulletFields> {
    /// <summary>
    /// The field type is the Unity-side prototype rather than the simulation one, which is why
    /// CreatePrototype has to convert it instead of returning it.
    /// </summary>
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.Unity.BulletFieldsPrototype Prototype;
    /// <summary>
    /// Reports the simulation component this wrapper stands for. It must match the type argument of
    /// the wrapper interface the class implements.
    /// </summary>
    public override System.Type ComponentType {
      get { return typeof(BulletFields); }
    }
    /// <summary>
    /// Hands the Unity-side prototype to the converter, which fills quantumValue through the out
    /// parameter. The converted value is returned, not the Prototype field itself.
    /// </summary>
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.BulletFieldsPrototype quantumValue;
      // The out variable needs no initial value because Convert is required by the language to
      // assign it before returning.
      converter.Convert(Prototype, out quantumValue);
      return quantumValue;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeCenterTowerFields : QuantumUnityComponentPrototype<Quantum.Prototypes.CenterTowerFieldsPrototype>, IQuantumUnityPrototypeWrapperForComponent<CenterTowerFields> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.CenterTowerFieldsPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(CenterTowerFields); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      // Returns the Prototype field unchanged, and the converter argument is not used. If the
      // field were null, null is what the caller receives.
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeFootboardIdentifier : QuantumUnityComponentPrototype<Quantum.Prototypes.FootboardIdentifierPrototype>, IQuantumUnityPrototypeWrapperForComponent<FootboardIdentifier> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.FootboardIdentifierPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(FootboardIdentifier); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeKCC : QuantumUnityComponentPrototype<Quantum.Prototypes.KCCPrototype>, IQuantumUnityPrototypeWrapperForComponent<KCC> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.Unity.KCCPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(KCC); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.KCCPrototype quantumValue;
      converter.Convert(Prototype, out quantumValue);
      return quantumValue;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeKCCProcessorLink : QuantumUnityComponentPrototype<Quantum.Prototypes.KCCProcessorLinkPrototype>, IQuantumUnityPrototypeWrapperForComponent<KCCProcessorLink> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.KCCProcessorLinkPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(KCCProcessorLink); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      // This uses the pass-through path, because KCCProcessorLink is stored with its simulation
      // prototype type.
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeMechProjectile : QuantumUnityComponentPrototype<Quantum.Prototypes.MechProjectilePrototype>, IQuantumUnityPrototypeWrapperForComponent<MechProjectile> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.Unity.MechProjectilePrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(MechProjectile); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.MechProjectilePrototype quantumValue;
      // Convert runs on each call, so every call yields the value the converter produced at that
      // moment.
      converter.Convert(Prototype, out quantumValue);
      return quantumValue;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeNexus : QuantumUnityComponentPrototype<Quantum.Prototypes.NexusPrototype>, IQuantumUnityPrototypeWrapperForComponent<Nexus> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.NexusPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(Nexus); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeNexusIdentifier : QuantumUnityComponentPrototype<Quantum.Prototypes.NexusIdentifierPrototype>, IQuantumUnityPrototypeWrapperForComponent<NexusIdentifier> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.NexusIdentifierPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(NexusIdentifier); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypePlayableMechanic : QuantumUnityComponentPrototype<Quantum.Prototypes.PlayableMechanicPrototype>, IQuantumUnityPrototypeWrapperForComponent<PlayableMechanic> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.PlayableMechanicPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(PlayableMechanic); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypePlayerLink : QuantumUnityComponentPrototype<Quantum.Prototypes.PlayerLinkPrototype>, IQuantumUnityPrototypeWrapperForComponent<PlayerLink> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.PlayerLinkPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(PlayerLink); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeSkillInventory : QuantumUnityComponentPrototype<Quantum.Prototypes.SkillInventoryPrototype>, IQuantumUnityPrototypeWrapperForComponent<SkillInventory> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.SkillInventoryPrototype Prototype;
    public override System.Type ComponentType {
      // The type returned here is what links this wrapper to SkillInventory. A mismatch with the
      // interface type argument would pair the prototype with the wrong component.
      get { return typeof(SkillInventory); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeSpawnIdentifier : QuantumUnityComponentPrototype<Quantum.Prototypes.SpawnIdentifierPrototype>, IQuantumUnityPrototypeWrapperForComponent<SpawnIdentifier> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.SpawnIdentifierPrototype Prototype;
    public override System.Type ComponentType {
      // As with the other identifier wrappers, this reports the simulation component type rather
      // than the prototype type.
      get { return typeof(SpawnIdentifier); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeStatus : QuantumUnityComponentPrototype<Quantum.Prototypes.StatusPrototype>, IQuantumUnityPrototypeWrapperForComponent<Status> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.StatusPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(Status); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      return Prototype;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeTrapFields : QuantumUnityComponentPrototype<Quantum.Prototypes.TrapFieldsPrototype>, IQuantumUnityPrototypeWrapperForComponent<TrapFields> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.Unity.TrapFieldsPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(TrapFields); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      Quantum.Prototypes.TrapFieldsPrototype quantumValue;
      converter.Convert(Prototype, out quantumValue);
      // Returns the converted simulation prototype, the same as the bullet, KCC and projectile
      // wrappers.
      return quantumValue;
    }
  }
  [UnityEngine.DisallowMultipleComponent]
  public class QPrototypeWeaponInventory : QuantumUnityComponentPrototype<Quantum.Prototypes.WeaponInventoryPrototype>, IQuantumUnityPrototypeWrapperForComponent<WeaponInventory> {
    [DrawInline, ReadOnly(InEditMode=false)]
    public Quantum.Prototypes.WeaponInventoryPrototype Prototype;
    public override System.Type ComponentType {
      get { return typeof(WeaponInventory); }
    }
    public override ComponentPrototype CreatePrototype(QuantumEntityPrototypeConverter converter) {
      // This is the final pass-through wrapper, and as with the others its converter parameter
      // goes unused.
      return Prototype;
    }
  }
}
