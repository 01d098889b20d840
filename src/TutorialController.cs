/*
 * Builds the tutorial's animator controller in code: a list of named states, each holding
 * configured behaviours and outgoing transitions. Every behaviour is made by the local function B,
 * which creates it and hands each field name and value to the caller's set callback; the other
 * behaviour helpers only fix which fields B writes. States point to each other by name string
 * through When and After, so each destination must match a state's name exactly. The list runs
 * from Enter through the lessons to Leave and Exit, with Skip as a shortcut to Leave.
 */
using System;
using Photon.Deterministic;
using Quantum;
using UnityEngine;

/// <summary>
/// The tutorial's animator controller, which GameManager's tutorial Animator runs: its states in the
/// order the tutorial teaches, each with its Tutorial_* behaviours, and the transitions on the
/// triggers those behaviours set ("onComplete", the condition checks' triggers) and on the
/// parameters "tutorialDone" and "select".
/// </summary>
public static class TutorialController
{
    /// <summary>
    /// Short aliases that keep the state list readable; Speech and Spar always act for Tutor, and
    /// Walk always moves Student.
    /// </summary>
    const PlayerIndex Student = PlayerIndex.First, Tutor = PlayerIndex.Tutor;
    /// <summary>
    /// Operation takes these for move, jump, pickup and attack, and always writes Off to "_dead".
    /// </summary>
    const OperationType On = OperationType.Auto, Off = OperationType.Disabled;
    // Block and parry: Auto follows the input, Always keeps the input from doing it.
    const AutoOperationType ByInput = AutoOperationType.Auto, No = AutoOperationType.Always;

    /// <summary>
    /// set writes a behaviour's serialized field by name, as the host's editor does.
    /// </summary>
    public static RuntimeAnimatorController Create(Action<object, string, object> set)
    {
        // fields is a flat list of name and value pairs: ("_target", Tutor, "_text", text) gives
        // two set calls. Each name must be a string, or the cast throws, and the count must be
        // even, or reading the last value runs past the array.
        T B<T>(params object[] fields) where T : StateMachineBehaviour, new()
        {
            var b = new T();
            // Steps by 2 so that i always lands on a name and i + 1 on its value.
            for (var i = 0; i < fields.Length; i += 2)
            {
                set(b, (string)fields[i], fields[i + 1]);
            }
            return b;
        }

        // Writes "_text" and "_mode" with the Tutor as speaker; Hello waits for onComplete after
        // its Normal speech, and Ask waits for it after its Manual one.
        StateMachineBehaviour Speech(string text, Tutorial_Speech.Mode mode) =>
            B<Tutorial_Speech>("_target", Tutor, "_text", text, "_mode", mode);
        // A null text chooses Close and any other text Open, so Guide(null) in MoveDone and
        // StrikeDone writes Close with a null "_text".
        StateMachineBehaviour Guide(string text) =>
            B<Tutorial_Guide>("_mode", text == null ? Tutorial_Guide.Mode.Close : Tutorial_Guide.Mode.Open, "_text", text);
        // Each lesson writes its quest with isClear false and its Done state writes the same text
        // with true, so the clear mark appears on the same line.
        StateMachineBehaviour Quest(string text, bool isClear) => B<Tutorial_Quest>("_text", text, "_isClear", isClear);
        // trigger names the parameter that the state's own transition waits on; for example
        // Enter's check with Mode.Exist feeds "onReady", which leads to Arrive.
        StateMachineBehaviour Check(PlayerIndex target, Tutorial_CheckPlayerCondition.Mode mode, string trigger) =>
            B<Tutorial_CheckPlayerCondition>("_target", target, "_mode", mode, "_triggerName", trigger);
        // Only x varies; y stays at -3.5, so Walk(-24) gives the destination (-24, -3.5). Both
        // values are turned from float to FP here, when the controller is built.
        StateMachineBehaviour Walk(float x) =>
            B<Tutorial_ForceMove>("_target", Student, "_destination", new FPVector2(FP.FromFloat_UNSAFE(x), FP.FromFloat_UNSAFE(-3.5f)), "_viewCenter", true);
        // Arguments go in the order move, jump, pickup, attack, block, parry; Operation(Student,
        // On, On, Off, Off, No, No) in Move allows walking and jumping only, with block and parry
        // held off.
        StateMachineBehaviour Operation(PlayerIndex target, OperationType move, OperationType jump, OperationType pickup,
            OperationType attack, AutoOperationType block, AutoOperationType parry) =>
            B<Tutorial_PlayerOperation>("_target", target, "_move", move, "_jump", jump, "_pickup", pickup, "_attack", attack,
                "_block", block, "_parry", parry, "_dead", Off);
        // The tutor walks up to the student and strikes in reach, or holds its block.
        StateMachineBehaviour Spar(bool attack) =>
            B<Tutorial_AI>("_target", Tutor, "_opponent", Student, "_intervalMin", .1f, "_intervalMax", .1f,
                "_stoppingDistance", 1f, "_isAttack", attack, "_attackRange", 1.4f, "_isBlock", !attack);

        // Behaviours and transitions are appended in the order given.
        AnimatorState State(string name, float length, StateMachineBehaviour[] behaviours, params AnimatorTransition[] transitions)
        {
            // name is what the destination strings of When and After refer to.
            var state = new AnimatorState { name = name, length = length };
            state.behaviours.AddRange(behaviours);
            state.transitions.AddRange(transitions);
            return state;
        }
        // Sets only the parameter name and leaves mode and threshold at their defaults; Ask's
        // select condition is the one place that sets Equals with a threshold of 1.
        AnimatorCondition If(string parameter) => new AnimatorCondition { parameter = parameter };
        // All the conditions given go on this single transition; in Ask both transitions need
        // onComplete, and only the one to Skip also needs select equal to 1 (the second option,
        // "No, skip it"), so with select at 0 only Move qualifies.
        AnimatorTransition When(string destination, params AnimatorCondition[] conditions)
        {
            var transition = new AnimatorTransition { destination = destination };
            transition.conditions.AddRange(conditions);
            return transition;
        }
        // Carries no conditions, only an exit time; Skip, MoveDone, BlockDone, ParryDone and
        // StrikeDone use it to move on without a trigger.
        AnimatorTransition After(float exitTime, string destination) => new AnimatorTransition { destination = destination, exitTime = exitTime };

        var controller = new RuntimeAnimatorController { name = "Tutorial" };
        // Enter goes straight to Exit when "tutorialDone" is set, and otherwise to Arrive once the
        // Tutor exists. The lessons follow one after another: Move, Sword and Grab, Block, Parry,
        // Strike, each ending in a Done state. The trigger names onArrive, onArmed and onBlock
        // come back in several states; each time they are set by that state's own Check. Leave
        // writes false to the wall's "_enableWall" and walks Student to x -11 before Exit, which
        // has no transitions.
        controller.states.AddRange(new[]
        {
            State("Enter", 1, new[] { Check(Tutor, Tutorial_CheckPlayerCondition.Mode.Exist, "onReady") },
                When("Exit", If("tutorialDone")), When("Arrive", If("onReady"))),
            State("Arrive", 1, new[]
            {
                Operation(Student, Off, Off, Off, Off, No, No),
                Operation(Tutor, On, Off, Off, On, No, No),
                Check(Student, Tutorial_CheckPlayerCondition.Mode.OnEndForceMove, "onArrive"),
            }, When("Hello", If("onArrive"))),
            State("Hello", 2, new[] { Speech("Hello! I will teach you the sword.", Tutorial_Speech.Mode.Normal) },
                When("Ask", If("onComplete"))),
            State("Ask", 1, new[]
            {
                Speech("Shall we begin?", Tutorial_Speech.Mode.Manual),
                B<Tutorial_Select>("_target", Student, "_option", new System.Collections.Generic.List<string> { "Yes", "No, skip it" }),
            }, When("Skip", If("onComplete"), new AnimatorCondition { parameter = "select", mode = AnimatorConditionMode.Equals, threshold = 1 }),
                When("Move", If("onComplete"))),
            State("Skip", 1, new[] { Speech("Then off you go. Good luck!", Tutorial_Speech.Mode.Toast) }, After(1, "Leave")),
            State("Move", 4, new[]
            {
                Operation(Student, On, On, Off, Off, No, No),
                Guide("Arrow keys: walk. Space: jump."),
                Quest("Walk and jump", false),
                Speech("Walk and jump, then press Return.", Tutorial_Speech.Mode.Normal),
            }, When("MoveDone", If("onComplete"))),
            State("MoveDone", 1, new[] { Quest("Walk and jump", true), Guide(null) }, After(1, "Sword")),
            State("Sword", 1, new[]
            {
                Operation(Student, Off, Off, Off, Off, No, No),
                Walk(-24),
                B<Tutorial_SpawnSword>("_position", new Vector2(-20, 1)),
                Speech("A sword! Watch me take it.", Tutorial_Speech.Mode.Toast),
                Check(Student, Tutorial_CheckPlayerCondition.Mode.OnEndForceMove, "onArrive"),
            }, When("Grab", If("onArrive"))),
            State("Grab", 1, new[]
            {
                Operation(Tutor, On, Off, On, On, No, No),
                B<Tutorial_GrabSword>("_target", Tutor, "_viewCenter", false),
                Check(Tutor, Tutorial_CheckPlayerCondition.Mode.HasSword, "onArmed"),
            }, When("Block", If("onArmed"))),
            State("Block", 1, new[]
            {
                Operation(Tutor, On, Off, Off, On, No, No),
                Operation(Student, Off, Off, Off, Off, ByInput, No),
                Guide("Hold X: block."),
                Quest("Block a strike", false),
                Speech("Hold X to block my strike!", Tutorial_Speech.Mode.Manual),
                Spar(true),
                Check(Student, Tutorial_CheckPlayerCondition.Mode.OnBlocked, "onBlock"),
            }, When("BlockDone", If("onBlock"))),
            State("BlockDone", 1, new[] { Quest("Block a strike", true), Speech("Well blocked!", Tutorial_Speech.Mode.Toast) },
                After(1, "Parry")),
            State("Parry", 1, new[]
            {
                Operation(Student, On, Off, On, Off, ByInput, ByInput),
                Guide("Tap X just before a strike: parry. Walk over a sword: take it."),
                Quest("Parry and take the sword", false),
                Speech("Now parry: tap X just before my strike. Then take my sword!", Tutorial_Speech.Mode.Manual),
                Spar(true),
                Check(Student, Tutorial_CheckPlayerCondition.Mode.HasSword, "onArmed"),
            }, When("ParryDone", If("onArmed"))),
            State("ParryDone", 1, new[] { Quest("Parry and take the sword", true), Speech("You took my sword!", Tutorial_Speech.Mode.Toast) },
                After(1, "Strike")),
            State("Strike", 1, new[]
            {
                Operation(Student, On, On, On, On, ByInput, ByInput),
                Operation(Tutor, On, Off, Off, Off, ByInput, No),
                Guide("X: strike."),
                Quest("Strike the tutor", false),
                Speech("Strike me with X! I will block.", Tutorial_Speech.Mode.Manual),
                Spar(false),
                Check(Tutor, Tutorial_CheckPlayerCondition.Mode.OnBlocked, "onBlock"),
            }, When("StrikeDone", If("onBlock"))),
            State("StrikeDone", 2, new[]
            {
                Quest("Strike the tutor", true),
                Guide(null),
                Speech("Good strike! You are ready. The lobby is to the right.", Tutorial_Speech.Mode.Toast),
            }, After(1, "Leave")),
            State("Leave", 1, new[]
            {
                Operation(Student, Off, Off, Off, Off, No, No),
                B<Tutorial_RoomOperation>("_enableWall", false),
                Walk(-11),
                Check(Student, Tutorial_CheckPlayerCondition.Mode.OnEndForceMove, "onArrive"),
            }, When("Exit", If("onArrive"))),
            State("Exit", 1, new[] { B<Tutorial_Exit>() }),
        });
        return controller;
    }
}
