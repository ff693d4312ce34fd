// Stand-in for Valheim, the game, which can't be had here: what the plug-in, example and tests use, under the
// game's names, as Harmony matches parameters and private fields by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills { public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears } }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public class SharedData { public Skills.SkillType m_skillType; }
    }
}

public class Humanoid : MonoBehaviour
{
    ItemDrop.ItemData m_rightItem;

    // Puts an item prefab's item in the right hand: the item itself, and what other players see.
    public void EquipItem(GameObject prefab)
    {
        m_rightItem = prefab.GetComponent<ItemDrop>().m_itemData;
        GetVisEquipment().SetRightItem(prefab.name);
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>();
}

public class Player : Humanoid { public static Player m_localPlayer; }

public class VisEquipment : MonoBehaviour
{
    int m_currentRightItemHash;
    public void SetRightItem(string name) => m_currentRightItemHash = name.GetHashCode();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;

    // Finds an item prefab by the hash of its name, the one VisEquipment keeps.
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetHashCode() == hash);
}

public class ZSyncAnimation : MonoBehaviour
{
    Animator m_animator;

    void Awake() => m_animator = GetComponent<Animator>();

    // In the game this goes to every peer; here the character's own copy is all of them.
    public void SetTrigger(string name) => RPC_SetTrigger(0L, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_SetTrigger(long sender, string name) => m_animator.SetTrigger(name);
}

public class Attack
{
    public string m_attackAnimation = "", m_attackOriginJoint = "";
    public GameObject m_attackProjectile;
    public float m_attackHeight, m_attackRange, m_attackOffset;

    // Sets off the attack's animation; the projectile leaves later from the origin joint, height, range and offset.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start(Humanoid character, ItemDrop.ItemData weapon) =>
        character.GetComponent<ZSyncAnimation>().SetTrigger(m_attackAnimation);
}
