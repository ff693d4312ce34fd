using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace KnifeThrowAnim;

/// <summary>
/// Gives thrown knives a dagger-throw animation.
///
/// The throw animation comes from the attack clip, so the knife would always use the spear one. This plugin
/// loads a new clip and gives each humanoid that throws a knife an override mapping <c>throw_spear</c> to it,
/// filled only while a knife (Skills.SkillType.Knives) is held, so other weapons are untouched.
///
/// The clip must carry an <c>OnAttackTrigger</c> animation event, the same the spear clip uses, so the
/// projectile is still launched by the attack at the clip's release frame.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "valheim.knifethrowanim";
    public const string Name = "Knife Throw Animation";
    public const string Version = "0.1.0";

    internal const string BundleFile = "knifethrow.bundle";
    internal const string ClipAsset  = "KnifeThrow";

    /// <summary>Animator trigger the throw sends; only humanoids using it get an override installed.</summary>
    internal const string SpearTrigger = "spear_throw";

    /// <summary>Name of the clip the override intercepts.</summary>
    internal const string SpearClip = "throw_spear";

    internal static ManualLogSource Log;
    internal static AnimationClip   KnifeClip;
    internal static ConfigEntry<bool> Enabled, RemotePlayers, SpawnFromHand;
    internal static ConfigEntry<float> SpawnForward, SpawnUp;

    /// <summary>Bone the knife is launched from when SpawnFromHand is on.</summary>
    internal const string HandBone = "RightHand";

    void Awake()
    {
        Log = Logger;
        Enabled    = Config.Bind("General", "Enabled", true,
            "Use the custom dagger-throw animation for thrown knives.");
        RemotePlayers = Config.Bind("General", "RemotePlayers", true,
            "Also show it for other players' knife throws (judged by the weapon in their right hand).");
        SpawnFromHand = Config.Bind("Spawn", "FromHand", true,
            "Launch the thrown knife from the right hand (at the clip's release frame) instead of the spear's spawn point.");
        SpawnForward = Config.Bind("Spawn", "Forward", 0.2f,
            "Metres ahead of the hand (along the character's facing) where the knife appears.");
        SpawnUp      = Config.Bind("Spawn", "Up", 0.0f,
            "Metres above the hand where the knife appears.");

        KnifeClip = LoadClip();
        // Without a usable clip nothing is patched, so neither the animation swap nor the hand
        // spawn takes effect.
        if (KnifeClip == null) return;

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }

    AnimationClip LoadClip()
    {
        // The bundle is looked up next to the plugin's own DLL, not in the game folder.
        string path = Path.Combine(Path.GetDirectoryName(Info.Location), BundleFile);
        if (!File.Exists(path))
        {
            Log.LogError("Bundle not found: " + path);
            return null;
        }
        AssetBundle bundle = AssetBundle.LoadFromFile(path);
        AnimationClip clip = bundle != null ? bundle.LoadAsset<AnimationClip>(ClipAsset) : null;
        if (clip == null)
        {
            Log.LogError("Clip '" + ClipAsset + "' not found in " + path);
            return null;
        }

        // The clip is refused rather than installed, because the throw relies on this event to
        // launch the projectile.
        if (!clip.events.Any(e => e.functionName == "OnAttackTrigger"))
        {
            Log.LogError("Clip '" + clip.name + "' has no OnAttackTrigger event; keeping the spear animation.");
            return null;
        }

        Log.LogInfo("Loaded '" + clip.name + "' (" + clip.length.ToString("0.###") + "s, " +
                    clip.events.Length + " events).");
        return clip;
    }
}

/// <summary>
/// Launch the local player's thrown knife from the right hand instead of the spear's spawn point.
///
/// Attack.Start reads the origin joint and the attackHeight/attackRange/attackOffset values from the attack.
/// This runs before that and retargets a knife's spear-throw attack to the hand bone, using the configured
/// up and forward offsets.
/// </summary>
[HarmonyPatch(typeof(Attack), "Start")]
internal static class SpawnFromHand
{
    /// <summary>
    /// Low priority runs this after prefixes at default priority, so its origin values are the ones
    /// Start reads.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!Plugin.Enabled.Value || !Plugin.SpawnFromHand.Value) return;

        // Only the local player's attack is retargeted, so other players' throws keep the spear
        // origin here.
        if (character != Player.m_localPlayer || weapon == null ||
            weapon.m_shared.m_skillType != Skills.SkillType.Knives) return;

        // Knife swings without the spear trigger or a projectile keep their normal origin.
        if (__instance.m_attackAnimation != Plugin.SpearTrigger || __instance.m_attackProjectile == null) return;

        __instance.m_attackOriginJoint = Plugin.HandBone;
        __instance.m_attackHeight = Plugin.SpawnUp.Value;
        __instance.m_attackRange = Plugin.SpawnForward.Value;
        // Cleared so a spear's offset does not carry into the hand position.
        __instance.m_attackOffset = 0f;
    }
}
