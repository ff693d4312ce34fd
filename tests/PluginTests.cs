/*
 * Checks the plug-in through the game calls it hooks. A knife throw runs the plug-in's clip asset
 * in place of throw_spear and launches from the hand. Spears, other humanoids, turned-off
 * settings, a broken or missing bundle and controllers without the clip keep the game's behaviour.
 * Each test makes a fresh character through Game, throws with Game.Throw and reads the result with
 * Game.Plays or Launch. Logged captures console output to find the plug-in's log lines. Settings a
 * test turns off are set back to true in finally blocks, so later tests see them on.
 */
using System;
using System.IO;
using HarmonyLib;
using KnifeThrowAnim;
using UnityEngine;
using Xunit;

// Harmony's patches and the settings belong to the process: the plug-in is loaded once, and one class keeps the
// tests in turn. The example's Game plays the host's part.
public class PluginTests
{
    static readonly GameObject Knife = Game.Item("KnifeFlint", Skills.SkillType.Knives), Spear = Game.Item("SpearFlint", Skills.SkillType.Spears);
    /// <summary>
    /// The launch point Game.Attack gives every attack, as joint, height, range and offset, in the
    /// order Launch returns them.
    /// </summary>
    static readonly (string, float, float, float) SpearLaunch = ("spear_spawn", 1.5f, 1f, 0.3f);

    static PluginTests()
    {
        new GameObject("BepInEx").AddComponent<Plugin>();
        Game.ObjectDB(Knife, Spear);
    }

    /// <summary>
    /// Each call makes a new character and makes it the local player, so no test shares Animator
    /// state with another.
    /// </summary>
    static Player Local(RuntimeAnimatorController controller = null) => Player.m_localPlayer = Game.Character<Player>("local", controller);

    [Fact]
    public void BrokenOrMissingBundleIsAnErrorAndThrowsKeepTheSpearClip()
    {
        // The shipped bundle's text is kept so that finally can write it back.
        string bundle = Path.Combine(AppContext.BaseDirectory, Plugin.BundleFile), shipped = File.ReadAllText(bundle);
        try
        {
            // First a file holding only a clip line, then no file at all (null). Both must log an
            // error.
            foreach (string broken in new[] { "KnifeThrow 0.8", null })
            {
                if (broken == null) File.Delete(bundle); else File.WriteAllText(bundle, broken);
                // The earlier load's patches are removed first, so only this load decides what the
                // throw does.
                new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
                Assert.Contains("[Error", Logged(() => new GameObject("BepInEx").AddComponent<Plugin>()));
                Player local = Local();
                Game.Throw(local, Knife);
                Assert.Equal(Plugin.SpearClip, Game.Plays(local));
            }
        }
        finally
        {
            // Restores the bundle and loads the plug-in again, so the tests that follow run with a
            // working clip.
            File.WriteAllText(bundle, shipped);
            new GameObject("BepInEx").AddComponent<Plugin>();
        }
    }

    // The local player's knife throw, and another player's, judged by the item in the right hand.
    [Theory, InlineData(true), InlineData(false)]
    public void KnifeThrowPlaysTheKnifeClipAndSpearThrowTheSpearClip(bool local)
    {
        Player player = Game.Character<Player>("player");
        // Null makes the player remote, so Game.Throw takes the trigger path rather than
        // Attack.Start.
        Player.m_localPlayer = local ? player : null;
        Game.Throw(player, Knife);
        Assert.Equal(Plugin.ClipAsset, Game.Plays(player));
        // The spear throw after the knife shows the swap is undone rather than left on the
        // controller.
        Game.Throw(player, Spear);
        Assert.Equal(Plugin.SpearClip, Game.Plays(player));
    }

    [Fact]
    public void SwapKeepsParametersLayersStateAndSpeed()
    {
        Player local = Local();
        Animator animator = local.GetComponent<Animator>();
        animator.parameters = new[] { Parameter(AnimatorControllerParameterType.Float, 1),
            Parameter(AnimatorControllerParameterType.Int, 2), Parameter(AnimatorControllerParameterType.Bool, 3) };
        animator.SetFloat(1, 0.5f);
        animator.SetInteger(2, 7);
        animator.SetBool(3, true);
        animator.SetLayerWeight(0, 0.25f);
        animator.Play(42, 0, 0.6f);
        animator.speed = 1.5f;

        // Setting a new controller clears all of these in the Animator, so they survive only if
        // the swap copies them across.
        Game.Throw(local, Knife);

        AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
        Assert.Equal((0.5f, 7, true, 0.25f, 42, 0.6f, 1.5f), (animator.GetFloat(1), animator.GetInteger(2),
            animator.GetBool(3), animator.GetLayerWeight(0), state.fullPathHash, state.normalizedTime, animator.speed));
    }

    [Fact]
    public void WithoutAKnifeOrWhenDisabledTheAnimatorAndAttackAreLeftAlone()
    {
        Player local = Local();
        RuntimeAnimatorController own = local.GetComponent<Animator>().runtimeAnimatorController;
        Game.Throw(local, Spear);
        // With the plug-in off, the knife throw must keep the spear launch point, and the
        // controller must stay the same instance.
        Plugin.Enabled.Value = false;
        try { Assert.Equal(SpearLaunch, Launch(Game.Throw(local, Knife))); }
        finally { Plugin.Enabled.Value = true; }
        Assert.Same(own, local.GetComponent<Animator>().runtimeAnimatorController);
    }

    [Fact]
    public void OtherHumanoidsOrRemotePlayersOffKeepTheSpearClip()
    {
        // A local player is set so that both throwers below are not it and take the remote path.
        Local();
        Humanoid humanoid = Game.Character<Humanoid>("humanoid"), other = Game.Character<Player>("other");
        Game.Throw(humanoid, Knife);
        Plugin.RemotePlayers.Value = false;
        try { Game.Throw(other, Knife); }
        finally { Plugin.RemotePlayers.Value = true; }
        Assert.Equal((Plugin.SpearClip, Plugin.SpearClip), (Game.Plays(humanoid), Game.Plays(other)));
    }

    [Fact]
    public void LocalKnifeThrowLaunchesFromTheHand() =>
        Assert.Equal((Plugin.HandBone, 0f, 0.2f, 0f), Launch(Game.Throw(Local(), Knife)));

    [Fact]
    public void OtherAttacksKeepTheirLaunchPoint()
    {
        Player local = Local();
        Assert.Equal(SpearLaunch, Launch(Game.Throw(local, Spear)));
        // Game.Attack calls Start directly, so a null projectile and a thrower who isn't local are
        // each checked apart from Throw.
        Assert.Equal(SpearLaunch, Launch(Game.Attack(local, Knife, null)));
        Assert.Equal(SpearLaunch, Launch(Game.Attack(Game.Character<Player>("other"), Knife, Knife)));
        Plugin.SpawnFromHand.Value = false;
        try { Assert.Equal(SpearLaunch, Launch(Game.Throw(local, Knife))); }
        finally { Plugin.SpawnFromHand.Value = true; }
    }

    [Fact]
    public void ExistingOverrideKeepsItsOverridesAndASwappedInControllerGetsAFreshOne()
    {
        AnimationClip idle = new AnimationClip { name = "idle" };
        // The controller holds an idle clip and ThrowSpear and is wrapped in an override the game
        // already set for idle.
        RuntimeAnimatorController baseController = new RuntimeAnimatorController { animationClips = new[] { idle, Game.ThrowSpear } };
        AnimatorOverrideController game = new AnimatorOverrideController(baseController);
        game[idle] = new AnimationClip { name = "idle_sword" };
        Player local = Local(game);
        Animator animator = local.GetComponent<Animator>();

        Game.Throw(local, Knife);
        // The plug-in's override must keep the existing idle override next to the new throw clip.
        AnimatorOverrideController wrapped = (AnimatorOverrideController)animator.runtimeAnimatorController;
        Assert.Equal(("idle_sword", Plugin.ClipAsset), (wrapped[idle].name, wrapped[Game.ThrowSpear].name));

        // Setting the plain base controller drops the override, so the next knife throw must build
        // a fresh one for it.
        animator.runtimeAnimatorController = baseController;
        Game.Throw(local, Knife);
        Assert.Equal(Plugin.ClipAsset, Game.Plays(local));
    }

    [Fact]
    public void ControllerWithoutTheSpearClipIsLeftAloneWithOneWarning()
    {
        // A controller with no clips, so ThrowSpear can't be overridden on it.
        RuntimeAnimatorController troll = new RuntimeAnimatorController { name = "troll" };
        Player local = Local(troll);
        string log = Logged(() => { Game.Throw(local, Knife); Game.Throw(local, Knife); });
        // Two throws but a single warning line, so the warning is not repeated on each throw.
        Assert.Single(log.Split('\n'), line => line.StartsWith("[Warning"));
        Assert.Same(troll, local.GetComponent<Animator>().runtimeAnimatorController);
    }

    static AnimatorControllerParameter Parameter(AnimatorControllerParameterType type, int nameHash) =>
        new AnimatorControllerParameter { type = type, nameHash = nameHash };

    static (string, float, float, float) Launch(Attack a) => (a.m_attackOriginJoint, a.m_attackHeight, a.m_attackRange, a.m_attackOffset);

    /// <summary>
    /// Swaps Console.Out for a StringWriter while the action runs, since the stub logger writes to
    /// the console. The old writer is put back even when the action throws.
    /// </summary>
    static string Logged(Action action)
    {
        TextWriter console = Console.Out, log = new StringWriter();
        Console.SetOut(log);
        try { action(); return log.ToString(); }
        finally { Console.SetOut(console); }
    }
}
