// Stand-in for the game's Attack: how a weapon swings. Humanoid.StartAttack reads its reach
// and angle.
using System;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal
    }

    public string m_attackAnimation = "";
    public AttackType m_attackType = AttackType.Horizontal;
    public bool m_attackRandomAnimations;
    public float m_attackRange = 2f;
    public float m_attackHeight = 1f;
    public float m_attackAngle = 90f;
    public float m_attackStamina = 20f;
    public EffectList m_startEffect = new EffectList();
}
