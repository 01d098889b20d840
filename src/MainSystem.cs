/*
 * Keeps one time scale for the simulation and for Unity, with the current value stored in the
 * MainComponent singleton. OnInit records the original delta time, SetTimeSacle scales from that
 * base, and disabling the system restores scale 1 and removes the singleton.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.Scripting;
using Input = UnityEngine.Input;

[Preserve]
public unsafe class MainSystem : SystemMainThread, ISignalSetTimeSacle, ISignalOnComponentAdded<MainComponent> {
    private FP _originDeltaTime;
    
    /// <summary>
    /// Scaling always starts from the recorded base, so repeated calls do not compound: a base of
    /// 1/60 at scale 0.5 gives 1/120, and Unity's Time.timeScale becomes 0.5.
    /// </summary>
    public void SetTimeSacle(Frame f, FP scale) {
        var gameConfig = f.FindAsset(f.RuntimeConfig.gameConfig);

        var comp = f.GetOrAddSingleton<MainComponent>();
        comp.timeScale = scale;
        f.SetSingleton(comp);
        
        f.Global->DeltaTime = _originDeltaTime * scale;
        Time.timeScale = scale.AsFloat;
    }

    public override void OnInit(Frame f) {
        // Recorded once at init, before any scaling, so it stays the unscaled base.
        _originDeltaTime = f.Global->DeltaTime;
    }

    public override void Update(Frame f) {
    }

    public override void OnDisabled(Frame f) {
        SetTimeSacle(f, 1);
        f.RemoveSingleton<MainComponent>();
    }

    public void OnAdded(Frame f, EntityRef entity, MainComponent* component) {
        component->timeScale = 1;
    }
}
