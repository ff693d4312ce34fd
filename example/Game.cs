/*
 * Builds the game's side around the plug-in: it puts item prefabs into an ObjectDB, makes
 * characters with an Animator, VisEquipment and ZSyncAnimation, and sets off throws. Throw takes
 * one of two paths depending on who throws. Plays reports which clip the character's controller
 * would run in place of ThrowSpear.
 */
using UnityEngine;

// What the game sets up and does around the plug-in: items, characters and their throws.
public static class Game
{
    public static readonly AnimationClip ThrowSpear = new AnimationClip { name = "throw_spear" };

    public static void ObjectDB(params GameObject[] items) =>
        new GameObject("ObjectDB").AddComponent<ObjectDB>().m_items.AddRange(items);

    public static GameObject Item(string name, Skills.SkillType skill)
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_skillType = skill;
        return prefab;
    }

    public static T Character<T>(string name, RuntimeAnimatorController controller = null) where T : Humanoid, new()
    {
        GameObject character = new GameObject(name);
        // Without a given controller, the character gets one holding only ThrowSpear. Plays looks
        // up that same clip instance, so an override keyed on it is found.
        character.AddComponent<Animator>().runtimeAnimatorController =
            controller ?? new RuntimeAnimatorController { name = "humanoid", animationClips = new[] { ThrowSpear } };
        character.AddComponent<VisEquipment>();
        character.AddComponent<ZSyncAnimation>();
        return character.AddComponent<T>();
    }

    public static Attack Attack(Humanoid thrower, GameObject item, GameObject projectile)
    {
        Attack attack = new Attack { m_attackAnimation = "spear_throw", m_attackProjectile = projectile,
            m_attackOriginJoint = "spear_spawn", m_attackHeight = 1.5f, m_attackRange = 1f, m_attackOffset = 0.3f };
        // The item is equipped first so that GetCurrentWeapon hands Start that item's data.
        thrower.EquipItem(item);
        attack.Start(thrower, thrower.GetCurrentWeapon());
        return attack;
    }

    // The local player's throw goes through Attack.Start; another's arrives as the network brings it.
    public static Attack Throw(Humanoid thrower, GameObject item)
    {
        if (thrower == Player.m_localPlayer) return Attack(thrower, item, item);
        // No Attack is made for this thrower, so callers get null. The item shows only as its name
        // in VisEquipment.
        thrower.GetVisEquipment().SetRightItem(item.name);
        thrower.GetComponent<ZSyncAnimation>().SetTrigger("spear_throw");
        return null;
    }

    /// <summary>
    /// Reads through an AnimatorOverrideController when there is one, so a clip put in place of
    /// ThrowSpear shows by its own name. Any other controller gives throw_spear.
    /// </summary>
    public static string Plays(Humanoid character) =>
        character.GetComponent<Animator>().runtimeAnimatorController is AnimatorOverrideController o ? o[ThrowSpear].name : ThrowSpear.name;
}
