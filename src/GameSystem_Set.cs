/*
 * Opens a round. It resets the camera, spawns the sword at its configured position and runs a
 * four-second countdown before handing over to GameSystem_Start.
 */
using Quantum;
using UnityEngine.Scripting;
using Photon.Deterministic;

[Preserve]
public unsafe class GameSystem_Set : SystemMainThread
{
    int _exitFrame;

    public override void OnEnabled(Frame f)
    {
        GameManager.instance.CameraMove(new UnityEngine.Vector3(0f, 0f), 5f, 1f);

        GameConfig gameConfig = f.FindAsset<GameConfig>(f.RuntimeConfig.gameConfig);

        EntityPrototype swordPrototype = f.FindAsset<EntityPrototype>(gameConfig.swordPrototype);
        EntityRef swordEntity = f.Create(swordPrototype);

        Transform2D* SwordTransform = f.Unsafe.GetPointer<Transform2D>(swordEntity);

        SwordTransform->Position = gameConfig.swordSpawnPosition;

        _exitFrame = f.Number + FPMath.RoundToInt(FP._4 * f.UpdateRate);
    }

    public override void Update(Frame f)
    {
        // The countdown text and the stage change follow verified frames only, never predicted
        // ones.
        if(f.IsPredicted == true)
        {
            return;
        }
        if(_exitFrame < f.Number)
        {
            f.SystemDisable<GameSystem_Set>();
            f.SystemEnable<GameSystem_Start>();
            return;
        }
        // Remaining frames times DeltaTime, rounded up. At 60 Hz, 150 frames left gives 2.5, shown
        // as 3. Values of 4 and above stay hidden.
        int countDown = FPMath.CeilToInt((_exitFrame - f.Number) * f.DeltaTime);
        if(countDown < 4)
        {
            GameManager.instance.noticeLabel.text = countDown.ToString();
        }
    }

    public override void OnDisabled(Frame f)
    {
        // Shown at the hand-over; GameSystem_Start clears it one second later.
        GameManager.instance.noticeLabel.text = "START";
    }
}
