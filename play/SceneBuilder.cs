/*
 * Builds in code the scene objects the game's scripts look for, wires their serialized references
 * by reflection, and registers the engine assets, sound clips and view prefabs that those scripts
 * load by resource path. Start registers on its first call only, installs Build as SceneManager's
 * builder, and builds the scene at once. Set is the one route for serialized values: it searches
 * the target's type and each base type for the field. Make, View, Hidden, Panel and Popup create
 * the objects whose fields Set fills.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Quantum;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D.Animation;
using UnityEngine.UI;

/// <summary>
/// The scene the game's scripts expect, made in code: the game manager with its serialized
/// references, the popups and the camera; and, once, what the scripts load: the engine assets, the
/// entity view prefabs and the sounds.
/// </summary>
public static class SceneBuilder
{
    static readonly string[] Sounds =
        { "BGM_Main", "BGM_BattleFast", "Attack", "Block", "Choose", "Disarmed", "Hit", "Jump", "PickUp", "Select", "Woosh" };
    /// <summary>
    /// Start may run more than once, but Register runs only on the first call; the scene itself is
    /// built on every call.
    /// </summary>
    static bool _registered;

    /// <summary>
    /// Registers the assets, prefabs and sounds (the first time), makes Build the scene builder and
    /// builds the scene; Host.Step() then runs it.
    /// </summary>
    public static void Start()
    {
        if (!_registered)
        {
            _registered = true;
            Register();
        }
        SceneManager.Builder = Build;
        Build();
    }

    /// <summary>
    /// Sets a serialized field (or a serialized auto-property's backing field), as the host's editor does.
    /// </summary>
    public static void Set(object target, string field, object value)
    {
        // DeclaredOnly together with the BaseType loop reaches private fields declared on base
        // classes, which GetField on the derived type alone does not return.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            // A serialized auto-property keeps its value in a field named <Name>k__BackingField,
            // so both spellings are tried on each type before moving to its base.
            var f = t.GetField(field, flags) ?? t.GetField($"<{field}>k__BackingField", flags);
            if (f != null)
            {
                f.SetValue(target, value);
                return;
            }
        }
        // Reached when no type in the chain declares the name, so a misspelled or renamed field
        // stops the build here instead of leaving the reference unset.
        throw new MissingFieldException(target.GetType().Name, field);
    }

    public static void Build()
    {
        var camera = Make<Camera>("Camera");
        camera.transform.position = new Vector3(0, 0, -10);
        var updater = Make<QuantumEntityViewUpdater>("View");

        var manager = Make<GameManager>("GameManager");
        // Field names are matched as exact strings against GameManager's declared fields; any
        // mismatch throws from Set.
        Set(manager, "quantumUpdater", updater);
        Set(manager, "runtimeConfig", GameData.CreateRuntimeConfig());
        Set(manager, "runtimePlayer", new RuntimePlayer());
        Set(manager, "_playerInput", manager.gameObject.AddComponent<PlayerInput>());
        Set(manager, "titleUI", Hidden("Title"));
        Set(manager, "view", updater.transform);
        Set(manager, "noticeLabel", Make<Text>("Notice"));
        Set(manager, "bannerList", new List<Banner> { Panel<Banner>("Banner 1", "_group", "_label"), Panel<Banner>("Banner 2", "_group", "_label") });
        Set(manager, "guide", Panel<Guide>("Guide", "_group", "_text"));
        var quest = Make<QuestUI>("Quest");
        Set(quest, "_text", quest.gameObject.AddComponent<Text>());
        Set(quest, "_clearMark", Hidden("Quest clear"));
        Set(manager, "questUI", quest);
        // Set is passed as a delegate, so the tutorial controller wires its own serialized fields
        // the same way.
        Set(manager, "_tutorialController", TutorialController.Create(Set));

        var popups = Make<PopupManager>("Popups");
        Set(popups, "menu", Popup(new PopupManager.Menu(), "Menu"));
        Set(popups, "alert", Popup(new PopupManager.Alert(), "Alert"));
        Set(popups, "toast", Popup(new PopupManager.Toast(), "Toast"));
    }

    static void Register()
    {
        QuantumUnityDB.Global.ResourceManager.AddAssets(GameData.CreateAssets(), false);
        foreach (var sound in Sounds)
        {
            // Each clip is empty except for its name, which matches the last part of its path, for
            // example "Sounds/Jump" with name "Jump".
            Resources.Register("Sounds/" + sound, new AudioClip { name = sound });
        }

        // One effect object is made and shared: it is registered under "Effects/SpriteEffect" and
        // also assigned to the player prefab below.
        var effect = Make<SpriteEffect>("Effect");
        effect.gameObject.AddComponent<SpriteRenderer>();
        Resources.Register("Effects/SpriteEffect", effect);

        // View has already added QuantumEntityView and SpriteRenderer, so the GetComponent calls
        // below find them rather than returning null.
        var player = View<Player>("Player");
        Set(player, "_entityView", player.GetComponent<QuantumEntityView>());
        Set(player, "_animator", player.gameObject.AddComponent<Animator>());
        Set(player, "_spriteLibrary", player.gameObject.AddComponent<SpriteLibrary>());
        Set(player, "_player1SpriteLibrary", Sprites("Player 1"));
        Set(player, "_player2SpriteLibrary", Sprites("Player 2"));
        Set(player, "spriteRenderer", player.GetComponent<SpriteRenderer>());
        Set(player, "SpriteEffectPrefab", effect);
        var swordSpawn = new GameObject("Sword spawn").transform;
        swordSpawn.parent = player.transform;
        // Local to the player, so the spawn point follows the player half a unit across and one
        // unit up.
        swordSpawn.localPosition = new Vector3(.5f, 1f, 0);
        Set(player, "_swordSpawnPos", swordSpawn);
        Set(player, "speechBubble", Panel<SpeechBubble>("Speech", "_group", "_text", player.transform));
        Set(player, "selectBubble", Panel<SelectBubble>("Choice", "_group", "_text", player.transform));
        // Registered only after every field above is set, so the stored prefab is complete.
        Resources.Register("Views/Player", player);

        Resources.Register("Views/Sword", View<Sword>("Sword"));
        var matchPoint = View<MatchPoint>("Match point");
        Set(matchPoint, "_spriteRenderer", matchPoint.GetComponent<SpriteRenderer>());
        Set(matchPoint, "_highlight", Make<SpriteRenderer>("Match point highlight", matchPoint.transform));
        Resources.Register("Views/MatchPoint", matchPoint);
    }

    static T Make<T>(string name, Transform parent = null) where T : Component
    {
        var g = new GameObject(name);
        // A null parent leaves the object at the scene root.
        g.transform.parent = parent;
        return g.AddComponent<T>();
    }

    /// <summary>
    /// An entity view prefab: its entity view (which the script finds in Awake), sprite and script.
    /// </summary>
    static T View<T>(string name) where T : Component
    {
        var view = Make<QuantumEntityView>(name);
        view.gameObject.AddComponent<SpriteRenderer>();
        return view.gameObject.AddComponent<T>();
    }

    static CanvasGroup Hidden(string name, Transform parent = null)
    {
        var group = Make<CanvasGroup>(name, parent);
        group.alpha = 0f;
        return group;
    }

    /// <summary>
    /// A piece of UI hidden at first: a script with its canvas group and text label.
    /// </summary>
    static T Panel<T>(string name, string groupField, string textField, Transform parent = null) where T : Component
    {
        var group = Hidden(name, parent);
        var panel = group.gameObject.AddComponent<T>();
        Set(panel, groupField, group);
        Set(panel, textField, group.gameObject.AddComponent<Text>());
        return panel;
    }

    /// <summary>
    /// The popup itself is a plain object, not a component; only its canvas group gets a
    /// GameObject, and both of its fields point into that object.
    /// </summary>
    static T Popup<T>(T popup, string name) where T : PopupManager.Popup
    {
        var group = Hidden(name);
        Set(popup, "_group", group);
        Set(popup, "_text", group.gameObject.AddComponent<Text>());
        return popup;
    }

    /// <summary>
    /// Each library holds only an empty asset carrying a name; the armed one adds " armed" to the
    /// same name.
    /// </summary>
    static Player.PlayerSpriteLibrary Sprites(string name) => new Player.PlayerSpriteLibrary
    {
        normal = new SpriteLibraryAsset { name = name },
        armed = new SpriteLibraryAsset { name = name + " armed" },
    };
}
