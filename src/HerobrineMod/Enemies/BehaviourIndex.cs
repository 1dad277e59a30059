namespace Alnolin.HerobrineMod.Enemies;

/// <summary>
/// HerobrineAI's behaviour states, as EnemyAI.currentBehaviourStateIndex holds them.
/// </summary>
public enum BehaviourIndex
{
    Stalking = 0,
    Creeping = 1,
    Attacking = 2,
}
