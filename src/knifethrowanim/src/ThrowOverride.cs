using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace KnifeThrowAnim;

/// <summary>
/// On the spear-throw trigger, decides whether the thrower holds a knife and lets <see cref="ThrowOverride"/>
/// switch its <c>throw_spear</c> clip to the knife clip or back.
/// </summary>
[HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
internal static class ThrowTriggerPatch
{
    static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> AnimatorOf =
        AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");

    /// <summary>
    /// Swap before the Animator consumes the trigger. Remote throws arrive the same way through RPC_SetTrigger.
    /// </summary>
    static void Prefix(ZSyncAnimation __instance, string name)
    {
        // Every synced trigger passes through here, and all but the spear throw leave at once.
        if (name != Plugin.SpearTrigger) return;

        Animator animator = AnimatorOf(__instance);
        if (animator == null) return;

        Humanoid humanoid = __instance.GetComponent<Humanoid>();
        // Apply also runs with false, so an animator on the knife clip is switched back on a
        // non-knife spear throw or when Enabled is off.
        ThrowOverride.Apply(animator, Plugin.Enabled.Value && humanoid != null && HoldsKnife(humanoid));
    }

    static readonly AccessTools.FieldRef<VisEquipment, int> RightItemHashOf =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");

    static bool HoldsKnife(Humanoid humanoid)
    {
        // The local player's equipped item is known directly. Others are judged by the right-hand
        // item their VisEquipment shows.
        if (humanoid == Player.m_localPlayer)
        {
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            return weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Knives;
        }

        if (!Plugin.RemotePlayers.Value || !(humanoid is Player)) return false;

        // Other players: look up the item in their right hand by its prefab hash.
        VisEquipment visEquipment = humanoid.GetVisEquipment();
        if (visEquipment == null || ObjectDB.instance == null) return false;
        int hash = RightItemHashOf(visEquipment);
        // A hash of 0 means nothing is in the right hand.
        GameObject itemPrefab = hash != 0 ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null && drop.m_itemData.m_shared.m_skillType == Skills.SkillType.Knives;
    }
}

/// <summary>
/// Gives each animator its own <see cref="AnimatorOverrideController"/> over its controller and points its
/// <c>throw_spear</c> clip at the knife clip while a knife is held.
/// </summary>
internal static class ThrowOverride
{
    sealed class Slot
    {
        public AnimatorOverrideController Controller;
        public AnimationClip Original;
        public bool KnifeOn;
    }

    /// <summary>
    /// Keyed weakly, so a slot is dropped once its Animator is collected and nothing has to
    /// unregister.
    /// </summary>
    static readonly ConditionalWeakTable<Animator, Slot> Slots = new ConditionalWeakTable<Animator, Slot>();

    static bool warnedNoClip;

    public static void Apply(Animator animator, bool knife)
    {
        Slots.TryGetValue(animator, out Slot slot);

        // A controller swapped out from under us loses this override; build a fresh one rather than fight it.
        if (slot != null && animator.runtimeAnimatorController != slot.Controller)
        {
            Slots.Remove(animator);
            slot = null;
        }

        if (slot == null)
        {
            if (!knife) return;                 // never touch anyone who has not thrown a knife
            slot = Wrap(animator);
            if (slot == null) return;
        }

        // Repeating the same state does nothing, so consecutive knife throws skip the state save
        // and rebind.
        if (slot.KnifeOn == knife) return;
        slot.KnifeOn = knife;

        // A null override returns the slot to the base spear clip.
        Preserving(animator, () => slot.Controller[slot.Original] = knife ? Plugin.KnifeClip : null);
    }

    /// <summary>
    /// Build a per-animator override over the current controller. Clips an existing override pointed at are
    /// carried across, so nothing else the game retargeted is lost.
    /// </summary>
    static Slot Wrap(Animator animator)
    {
        RuntimeAnimatorController current = animator.runtimeAnimatorController;
        if (current == null) return null;

        AnimatorOverrideController prior = current as AnimatorOverrideController;
        RuntimeAnimatorController baseController =
            prior != null ? prior.runtimeAnimatorController : current;

        // Find the spear throw clip by name in the base controller.
        AnimationClip original = null;
        foreach (AnimationClip clip in baseController.animationClips)
            if (clip != null && clip.name == Plugin.SpearClip) { original = clip; break; }
        if (original == null)
        {
            if (!warnedNoClip)
                Plugin.Log.LogWarning("'" + Plugin.SpearClip + "' not found in '" + baseController.name +
                                      "'; leaving the animation alone.");
            warnedNoClip = true;                // warn only once
            return null;
        }

        // Each animator gets its own controller, so switching one character never changes others
        // that share the same base.
        AnimatorOverrideController controller = new AnimatorOverrideController(baseController);
        controller.name = baseController.name + " (knife throw)";

        // Carry the overrides of an existing override controller across.
        if (prior != null)
        {
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
                new List<KeyValuePair<AnimationClip, AnimationClip>>(prior.overridesCount);
            prior.GetOverrides(overrides);
            controller.ApplyOverrides(overrides);
        }

        // Install while keeping the animator's current state.
        Preserving(animator, () => animator.runtimeAnimatorController = controller);

        Slot created = new Slot();
        created.Controller = controller;
        created.Original = original;
        // Add throws on an existing key. Apply removes a stale entry before calling Wrap, so keep
        // that order.
        Slots.Add(animator, created);
        return created;
    }

    /// <summary>
    /// Run <paramref name="change"/>, then put each layer's state and weight, the parameters and the playback
    /// speed back where they were.
    /// </summary>
    static void Preserving(Animator animator, Action change)
    {
        int layers = animator.layerCount;
        AnimatorStateInfo[] stateInfo = new AnimatorStateInfo[layers];
        float[] weights = new float[layers];
        for (int i = 0; i < layers; i++)
        {
            // Mid-transition the destination state is saved, so the restore lands where the
            // animator was heading.
            stateInfo[i] = animator.IsInTransition(i)
                ? animator.GetNextAnimatorStateInfo(i)
                : animator.GetCurrentAnimatorStateInfo(i);
            weights[i] = animator.GetLayerWeight(i);
        }

        AnimatorControllerParameter[] parameters = animator.parameters;
        float[] values = new float[parameters.Length];
        // Triggers are not restored. This runs in the trigger prefix before spear_throw itself is
        // set, so that trigger still reaches the new controller.
        for (int i = 0; i < parameters.Length; i++) values[i] = Read(animator, parameters[i]);

        float speed = animator.speed;

        change();
        // A zero-time update applies the change without advancing playback, so the checks below
        // see the rebound state.
        animator.Update(0f);

        for (int i = 0; i < parameters.Length; i++) Write(animator, parameters[i], values[i]);
        for (int i = 0; i < layers && i < animator.layerCount; i++)
        {
            animator.SetLayerWeight(i, weights[i]);
            // Only layers whose state changed are replayed, and the rest keep running undisturbed.
            if (animator.GetCurrentAnimatorStateInfo(i).fullPathHash != stateInfo[i].fullPathHash)
                animator.Play(stateInfo[i].fullPathHash, i, stateInfo[i].normalizedTime);
        }
        animator.speed = speed;
    }

    static float Read(Animator animator, AnimatorControllerParameter p)
    {
        switch (p.type)
        {
            case AnimatorControllerParameterType.Float:   return animator.GetFloat(p.nameHash);
            case AnimatorControllerParameterType.Int:     return animator.GetInteger(p.nameHash);
            case AnimatorControllerParameterType.Bool:    return animator.GetBool(p.nameHash) ? 1f : 0f;
            default:                                      return 0f;   // triggers carry no state
        }
    }

    static void Write(Animator animator, AnimatorControllerParameter p, float value)
    {
        switch (p.type)
        {
            case AnimatorControllerParameterType.Float:   animator.SetFloat(p.nameHash, value);         break;
            // Ints travel through float and stay exact up to 16,777,216 (2^24) in magnitude.
            case AnimatorControllerParameterType.Int:     animator.SetInteger(p.nameHash, (int)value);  break;
            case AnimatorControllerParameterType.Bool:    animator.SetBool(p.nameHash, value != 0f);    break;
        }
    }
}
