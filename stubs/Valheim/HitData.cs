// Stand-in for the game's HitData: one hit's damage by type, where it landed and who dealt it,
// with the game's rules for resistances and armour.
using System;
using UnityEngine;

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    // How a character takes each damage type.
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    // Damage by type; m_damage is the plain kind that nothing resists.
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // Scales every type alike.
        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe
                   + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;

    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    // Each type is scaled by how the target takes it; the modifier that changed the most damage
    // is reported back.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float most = 0f;
        void Apply(ref float damage, DamageModifier modifier, ref DamageModifier significant)
        {
            float before = damage;
            damage *= Factor(modifier);
            if (modifier != DamageModifier.Normal && before > most)
            {
                most = before;
                significant = modifier;
            }
        }
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier);
        Apply(ref m_damage.m_chop, modifiers.m_chop, ref significantModifier);
        Apply(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier);
        Apply(ref m_damage.m_lightning, modifiers.m_lightning, ref significantModifier);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier);
        Apply(ref m_damage.m_spirit, modifiers.m_spirit, ref significantModifier);
    }

    private static float Factor(DamageModifier modifier)
    {
        switch (modifier)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

    // Armour takes its value off a hit at least twice as strong; a weaker hit keeps
    // damage² / (4 × armour). Every type shrinks by the same share: 100 slash against 20 gives 80.
    public void ApplyArmor(float ac)
    {
        float total = GetTotalDamage();
        if (ac <= 0f || total <= 0f) return;
        float left = ac < total / 2f ? total - ac : total * total / (4f * ac);
        m_damage.Modify(left / total);
    }
}
