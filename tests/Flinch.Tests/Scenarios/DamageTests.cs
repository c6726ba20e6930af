/*
 * Hurts Flinch through the game's EnemyHealth and checks both damage rules and death: a calm blow
 * is halved, the blow that enraged it leaves later ones whole, and a killing blow leaves a single
 * soul valuable near the body. It ends by checking that the actor is gone while the soul remains.
 */
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class DamageTests
{
    [Fact]
    public void HitsLowerItsHealthAndAtZeroItDiesLeavingOneSoul()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        // Lets the spawn pose finish first.
        StandIn.Run(3.5f);
        EnemyHealth health = actor.GetComponent<EnemyHealth>();
        health.Hurt(100, Vector3.forward);
        Assert.Equal(350, health.healthCurrent); // calm: CalmResistance takes half of the 100
        StandIn.Run(.5f);
        health.Hurt(100, Vector3.forward);
        // The first hit enraged it, so this 100 is not halved: 350 - 100 = 250.
        Assert.Equal(250, health.healthCurrent); // the hit enraged it: the whole blow
        Vector3 deathPoint = actor.PhysicsRoot.position;
        health.Hurt(1000, Vector3.forward);
        StandIn.Run(.5f);
        // Exactly one valuable may exist, within 0.6 m of where the body stood.
        EnemyValuable soul = Assert.Single(Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None));
        Assert.InRange(Vector3.Distance(soul.transform.position, deathPoint), 0f, .6f);
        float price = soul.GetComponent<ValuableObject>().dollarValueCurrent;
        Assert.True(price >= 5000 && price <= 10000 && price % 100 == 0, $"{price}"); // SoulReward's range and step
        StandIn.Run(2);
        Assert.Empty(Object.FindObjectsByType<FlinchActor>(FindObjectsSortMode.None));
        // Unity's bool test on the soul shows it outlived the actor's removal.
        Assert.True(soul);
    }
}
