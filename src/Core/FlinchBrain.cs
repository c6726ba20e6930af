/*
 * Drives one creature's behaviour as a per-tick state machine: the caller passes a time step and a
 * Perception to Tick, then reads State, SpeedFraction and DamagePulse. Settings select one of two
 * update paths, the statue path in TickStatue or the general path in Tick. Both paths share the
 * rage fields, the timers and the Set helper, which counts state changes in Sequence. Outside
 * events arrive between ticks through ReceiveDamage, ReceiveProvocation, CoverResult and
 * FinishSearch. Capture and Restore copy the persistent fields into and out of a BrainSnapshot.
 */
using System;

namespace Flinch.Core;

/// <summary>
/// A plain copy of the brain's persistent fields for Capture and Restore; DamagePulse,
/// SpeedFraction and CoverScanExpired are not part of it.
/// </summary>
public sealed class BrainSnapshot
{
    public State State;
    public RageCause Cause;
    public float StateTime, GroupAlarm, SoloAlarm, RageTime;
    public float GroupLostTime, RearmRemaining, AttackRemaining;
    public float WanderClock = 45;
    public int Sequence, AttackDamage, AttackVariant;
    public bool HitSent;
    public bool Encountered;
    public bool ChaseCommitted;
    public int CoverFailures;
    public float LostSight, UnreachableTime, RetreatRemaining;
}

/// <summary>
/// The time fields are compared against StateTime and against timers advanced by the dt given to
/// Tick, so they share its unit; the rage multipliers are written straight into SpeedFraction.
/// </summary>
public sealed class Settings
{
    public bool SingleplayerRules;
    public bool StatueRules;
    /// <summary>
    /// Under single-player rules SingleNeglectSeconds replaces NeglectSeconds as the solo alarm
    /// cap, and under statue rules it is always the cap.
    /// </summary>
    public float SingleNeglectSeconds = 4.0f;
    public float SingleRageMultiplier = 2.4f;
    public float GroupRageMultiplier = 1.3f;
    public float SearchSeconds = 21f;
    public float UnreachableSeconds = 30f;
    public float PanicSeconds = 16f;
    public float NeglectSeconds = 16f;
    public float AlarmDecay = 2f;
    public float RageSeconds = 10f;
    public float GroupExitSeconds = 3f;
    public float ExhaustedSeconds = 3.5f;
    public float RearmSeconds = 10f;
    public float TransitionSeconds = 0.8f;
    public float StartleSeconds = 0.8f;
    public float AttackSeconds = 1.1f;
    public float ImpactSeconds = 0.46f;
    public float AttackCooldown = 2f;
    public float LowWindupSeconds = 0.2f;
    public float LowAttackSeconds = 1.25f;
    public float LowImpactSeconds = 0.28f;
    public int CalmDamage = 15;
    public int RageDamage = 35;
}

// Observable state for tests and diagnostics.
public sealed class FlinchBrain
{
    public Settings Config { get; }
    public State State { get; private set; } = State.Patrol;
    public RageCause Cause { get; private set; }
    public float StateTime { get; private set; }
    public float GroupAlarm { get; private set; }
    public float SoloAlarm { get; private set; }
    public float RageTime { get; private set; }
    public float GroupLostTime { get; private set; }
    public float RearmRemaining { get; private set; }
    public float AttackRemaining { get; private set; }
    /// <summary>
    /// Sequence rises by one on every real state change, so a caller can spot a new state,
    /// including a repeat of an earlier one, by comparing with the last value it saw.
    /// </summary>
    public int Sequence { get; private set; }
    /// <summary>
    /// Cleared at the start of every tick and set for one tick only, when an attack's impact time
    /// is reached.
    /// </summary>
    public int DamagePulse { get; private set; }
    public int AttackVariant { get; private set; }
    public bool Enraged => Cause != RageCause.None;
    /// <summary>
    /// Under statue rules a damage or provocation rage ignores being watched and uses a shorter
    /// rage transition.
    /// </summary>
    public bool ForcedPursuit => Cause == RageCause.Damage || Cause == RageCause.Provocation;

    public float SpeedFraction { get; private set; }
    private float wanderClock = 45;
    private bool encountered, hitSent;
    private int attackDamage;
    private int coverFailures;
    private float lostSight, unreachableTime, retreatRemaining;
    private bool chaseCommitted;
    public FlinchBrain(Settings settings = null) => Config = settings ?? new Settings();

    public BrainSnapshot Capture() => new()
    {
        State = State, Cause = Cause, StateTime = StateTime,
        GroupAlarm = GroupAlarm, SoloAlarm = SoloAlarm, RageTime = RageTime,
        GroupLostTime = GroupLostTime, RearmRemaining = RearmRemaining,
        AttackRemaining = AttackRemaining, Sequence = Sequence, AttackDamage = attackDamage,
        AttackVariant = AttackVariant, HitSent = hitSent, Encountered = encountered,
        CoverFailures = coverFailures, LostSight = lostSight, UnreachableTime = unreachableTime,
        RetreatRemaining = retreatRemaining, ChaseCommitted = chaseCommitted, WanderClock = wanderClock
    };

    /// <summary>
    /// Restore clears DamagePulse so a restored brain never replays a pending hit; SpeedFraction
    /// and CoverScanExpired keep their current values.
    /// </summary>
    public void Restore(BrainSnapshot snapshot)
    {
        if (snapshot == null) { throw new ArgumentNullException(nameof(snapshot)); }
        State = snapshot.State; Cause = snapshot.Cause; StateTime = snapshot.StateTime;
        GroupAlarm = snapshot.GroupAlarm; SoloAlarm = snapshot.SoloAlarm; RageTime = snapshot.RageTime;
        GroupLostTime = snapshot.GroupLostTime; RearmRemaining = snapshot.RearmRemaining;
        AttackRemaining = snapshot.AttackRemaining; Sequence = snapshot.Sequence;
        attackDamage = snapshot.AttackDamage; AttackVariant = snapshot.AttackVariant;
        hitSent = snapshot.HitSent; encountered = snapshot.Encountered; DamagePulse = 0;
        coverFailures = snapshot.CoverFailures; lostSight = snapshot.LostSight;
        unreachableTime = snapshot.UnreachableTime; retreatRemaining = snapshot.RetreatRemaining;
        chaseCommitted = snapshot.ChaseCommitted; wanderClock = snapshot.WanderClock;
    }

    /// <summary>
    /// Only a real change resets StateTime and bumps Sequence, so calling Set with the current
    /// state every tick keeps that state's timer running.
    /// </summary>
    private void Set(State next)
    {
        if (State == next) { return; }
        State = next; StateTime = 0; Sequence++;
    }

    /// <summary>
    /// Clears every rage counter, including the chase commitment and the cover failures, before it
    /// switches state.
    /// </summary>
    private void EndRage(State next)
    {
        Cause = RageCause.None; GroupLostTime = unreachableTime = RageTime = 0;
        chaseCommitted = false; coverFailures = 0;
        Set(next);
    }

    /// <summary>
    /// Every rage starts in RageTransition with fresh RageTime and GroupLostTime; the transition
    /// wait decides when chasing begins.
    /// </summary>
    private void BeginRage(RageCause cause)
    {
        Cause = cause; RageTime = GroupLostTime = 0;
        Set(State.RageTransition);
    }

    /// <summary>
    /// While enraged, damage only overwrites the cause and the rage timers keep running. Otherwise
    /// it starts a new rage, and a stunned body goes straight back to Stunned with the cause kept,
    /// so once the stun ends either tick path moves it through CalmDown into Chase without the
    /// transition wait.
    /// </summary>
    public void ReceiveDamage()
    {
        if (State == State.Dead) { return; }
        encountered = true;
        var rage = Config.StatueRules ? RageCause.Damage : RageCause.Provocation;
        if (Enraged) { Cause = rage; return; }
        bool wasStunned = State == State.Stunned;
        retreatRemaining = 0; coverFailures = 0; lostSight = 0;
        BeginRage(rage); SpeedFraction = 0;
        if (wasStunned) { Set(State.Stunned); }
    }

    public void ReceiveProvocation()
    {
        if (State == State.Dead) { return; }
        encountered = true;
        // A damage cause is never downgraded to provocation.
        if (Enraged) { if (Cause != RageCause.Damage) { Cause = RageCause.Provocation; } }
        else
        {
            retreatRemaining = 0; coverFailures = 0; lostSight = 0;
            BeginRage(RageCause.Provocation);
            SpeedFraction = 0;
        }
    }

    private void BeginAttack()
    {
        // The xor alternates AttackVariant between 0 and 1, starting from 0.
        AttackVariant ^= 1;
        attackDamage = Enraged ? Config.RageDamage : Config.CalmDamage;
        // AttackRemaining gates the next attack start; with the defaults, max(2, 1.1) = 2 keeps
        // attack starts at least 2 apart even though the swing ends at 1.1.
        AttackRemaining = Math.Max(Config.AttackCooldown, Config.AttackSeconds);
        hitSent = false; Set(State.Attack);
    }

    public void Tick(float dt, Perception input)
    {
        if (Config.StatueRules) { TickStatue(dt, input); return; }
        // DamagePulse is cleared before the dt check, so even a rejected tick reports no damage.
        DamagePulse = 0;
        if (dt <= 0 || float.IsNaN(dt) || float.IsInfinity(dt)) { return; }
        if (State == State.Dead) { StateTime += dt; return; }
        StateTime += dt;
        RearmRemaining = Math.Max(0, RearmRemaining - dt);
        AttackRemaining = Math.Max(0, AttackRemaining - dt);
        // Death ends any rage and is final; later ticks only advance StateTime.
        if (input.Dead) { EndRage(State.Dead); SpeedFraction = 0; return; }
        encountered |= input.VisiblePlayers > 0 || input.Provoked || input.LowTarget;
        // Provocation is ignored while Exhausted. While enraged it replaces the cause, so the rage
        // no longer ends through the group or neglect exits below.
        if (input.Provoked && State != State.Exhausted)
        {
            if (!Enraged) { BeginRage(RageCause.Provocation); }
            else { Cause = RageCause.Provocation; }
        }
        // A stun returns early on every tick it lasts, so alarms and rage time do not move; the
        // first tick without it switches to CalmDown and carries on.
        if (input.Stunned) { Set(State.Stunned); SpeedFraction = 0; return; }
        if (State == State.Stunned) { Set(State.CalmDown); }

        int visible = Math.Max(0, input.VisiblePlayers);
        bool group = !Config.SingleplayerRules && visible >= 2;
        float neglectSeconds = Config.SingleplayerRules ? Config.SingleNeglectSeconds : Config.NeglectSeconds;
        // GroupAlarm fills by dt while two or more players are visible outside single-player
        // rules, capped at PanicSeconds, and otherwise drains at AlarmDecay per unit; with the
        // defaults it takes 16 to fill and 8 to empty.
        GroupAlarm = group ? Math.Min(Config.PanicSeconds, GroupAlarm + dt)
            : Math.Max(0, GroupAlarm - Config.AlarmDecay * dt);
        // Neglect means the body is not watched and either has been encountered (single-player
        // rules) or has exactly one player in view; SoloAlarm then fills toward the neglect cap
        // the same way.
        bool neglected = !input.Watched && (Config.SingleplayerRules ? encountered : visible == 1);
        SoloAlarm = neglected
            ? Math.Min(neglectSeconds, SoloAlarm + dt)
            : Math.Max(0, SoloAlarm - Config.AlarmDecay * dt);

        // Exhausted holds the body still for ExhaustedSeconds, then hands over to CalmDown within
        // the same tick.
        if (State == State.Exhausted)
        {
            SpeedFraction = 0;
            if (StateTime < Config.ExhaustedSeconds) { return; }
            Set(State.CalmDown);
        }
        if (Enraged && State != State.RageTransition)
        {
            // GroupLostTime resets whenever the group is in view, so only unbroken absence counts
            // toward GroupExitSeconds.
            RageTime += dt; GroupLostTime = group ? 0 : GroupLostTime + dt;
            if (RageTime >= Config.RageSeconds)
            {
                // A rage that runs its full length empties both alarms and blocks any new rage for
                // RearmSeconds.
                RearmRemaining = Config.RearmSeconds;
                GroupAlarm = SoloAlarm = 0;
                EndRage(State.Exhausted); SpeedFraction = 0; return;
            }
            // These are the early exits: a group rage once the group has been gone long enough, a
            // neglect rage once the single visible player looks back, and, outside single-player
            // rules, any rage once nobody is visible or remembered.
            if (Cause == RageCause.Group && GroupLostTime >= Config.GroupExitSeconds) { EndRage(State.CalmDown); }
            else if (!Config.SingleplayerRules && Cause == RageCause.Neglect && visible == 1 && input.Watched) { EndRage(State.CalmDown); }
            else if (!Config.SingleplayerRules && visible == 0 && !input.HasMemory) { EndRage(State.CalmDown); }
        }

        // The transition returns on every tick, so nothing else runs until Chase begins.
        if (State == State.RageTransition)
        {
            SpeedFraction = 0;
            if (StateTime >= Config.TransitionSeconds) { Set(State.Chase); }
            return;
        }
        if (State == State.Attack)
        {
            SpeedFraction = 0;
            // hitSent makes the impact fire once per attack, and the pulse carries the damage
            // chosen when the attack began.
            if (!hitSent && StateTime >= Config.ImpactSeconds) { hitSent = true; DamagePulse = attackDamage; }
            if (StateTime < Config.AttackSeconds) { return; }
            // After the swing the state changes and the tick falls through to the code below in
            // the same call.
            Set(Enraged ? State.Chase : State.CalmDown);
        }
        if (State == State.LookUnder)
        {
            SpeedFraction = 0;
            // A low attack needs both the rage and the low target to last through the windup;
            // otherwise the body goes back to Chase.
            if (!Enraged || !input.LowTarget) { Set(State.Chase); return; }
            if (StateTime < Config.LowWindupSeconds) { return; }
            attackDamage = Config.RageDamage; AttackRemaining = Config.AttackCooldown; hitSent = false;
            Set(State.UnderAttack); return;
        }
        if (State == State.UnderAttack)
        {
            SpeedFraction = 0;
            if (!hitSent && StateTime >= Config.LowImpactSeconds)
            {
                hitSent = true;
                // The impact is spent even when the target has left reach, so a missed low attack
                // does not retry.
                if (Enraged && input.LowTarget && input.LowReach) { DamagePulse = attackDamage; }
            }
            if (StateTime < Config.LowAttackSeconds) { return; }
            Set(Enraged ? State.Chase : State.CalmDown);
        }

        if (Enraged)
        {
            Set(State.Chase);
            // With the defaults, a group rage that has lost the group for 1.5 of 3 moves at 1.3 *
            // (1 - 0.65 * 0.5) ≈ 0.88, and never drops below 1.3 * 0.35 ≈ 0.46.
            float rageMultiplier = Config.SingleplayerRules ? Config.SingleRageMultiplier : Config.GroupRageMultiplier;
            // a group rage slows down while the group is out of sight
            SpeedFraction = (Cause == RageCause.Group && !group)
                ? rageMultiplier * (1 - 0.65f * Math.Min(1, GroupLostTime / Config.GroupExitSeconds))
                : rageMultiplier;
            // A reachable low target takes priority over a normal attack, and both wait for
            // AttackRemaining to run out.
            if (input.LowTarget && input.LowReach && AttackRemaining <= 0) { Set(State.LookUnder); SpeedFraction = 0; }
            else if (input.InReach && visible > 0 && AttackRemaining <= 0) { BeginAttack(); }
            return;
        }

        // A new rage can start only after the rearm timer has run out, and group panic is checked
        // before neglect.
        if (RearmRemaining <= 0)
        {
            if (group && GroupAlarm >= Config.PanicSeconds) { BeginRage(RageCause.Group); SpeedFraction = 0; return; }
            if (!group && neglected && SoloAlarm >= neglectSeconds)
            { BeginRage(RageCause.Neglect); SpeedFraction = 0; return; }
        }
        if (Config.SingleplayerRules)
        {
            // Under single-player rules being watched stops the body, and an unwatched body that
            // has been encountered speeds up with the alarm: SoloAlarm 2 of 4 gives 0.8 + 0.3 *
            // 0.5 = 0.95.
            Set(input.Watched ? State.Lookout : encountered ? State.Scan : State.Patrol);
            SpeedFraction = input.Watched ? 0 : encountered
                ? 0.8f + 0.3f * (SoloAlarm / Math.Max(0.01f, neglectSeconds)) : 0.7f;
        }
        else if (group)
        {
            // Startle runs once for StartleSeconds, then Panic holds while the group stays in
            // view; SpeedFraction is negative in both.
            if (State != State.Panic && State != State.Startle) { Set(State.Startle); }
            if (State == State.Startle && StateTime >= Config.StartleSeconds) { Set(State.Panic); }
            SpeedFraction = -0.18f;
        }
        else if (visible == 1)
        {
            Set(input.Watched ? State.Lookout : State.Scan);
            // The check avoids dividing by a zero NeglectSeconds; with SoloAlarm 8 of 16, an
            // unwatched body moves at 0.3 + 0.8 * 0.5 = 0.7.
            float pressure = Config.NeglectSeconds > 0 ? SoloAlarm / Config.NeglectSeconds : 1;
            SpeedFraction = input.Watched ? 0.25f : 0.3f + 0.8f * pressure;
        }
        else if (input.HasMemory)
        {
            Set(State.Scan);
            SpeedFraction = 0.35f;
        }
        else { Set(State.Patrol); SpeedFraction = 0.3f; }
    }

    /// <summary>
    /// True only on the tick when an inspection under cover passes 1.25 without low reach;
    /// TickStatue clears it at the start of every call.
    /// </summary>
    public bool CoverScanExpired { get; private set; }

    /// <summary>
    /// Ends a search: it drops any rage, forgets the encounter, and clears the alarms and the
    /// lost-sight time.
    /// </summary>
    public void FinishSearch()
    {
        EndRage(State.Patrol); encountered = false;
        SoloAlarm = GroupAlarm = 0; lostSight = 0;
        SpeedFraction = 0.7f;
    }

    /// <summary>
    /// Has an effect only under statue rules while enraged. A success resets the streak, three
    /// failures in a row make the body give up, and a single failure holds off attacks for at least
    /// 2.2.
    /// </summary>
    public void CoverResult(bool success)
    {
        if (!Config.StatueRules || !Enraged) { return; }
        coverFailures = success ? 0 : coverFailures + 1;
        if (coverFailures >= 3) { GiveUp(); }
        else if (!success) { AttackRemaining = Math.Max(AttackRemaining, 2.2f); }
    }

    /// <summary>
    /// Giving up ends the rage in Retreat for 10 and blocks new rages for at least 18 even if
    /// RearmSeconds is lower; with encountered cleared, neglect cannot build again until the body
    /// sees the target after the retreat.
    /// </summary>
    private void GiveUp()
    {
        EndRage(State.Retreat); SoloAlarm = GroupAlarm = 0; encountered = false;
        retreatRemaining = 10;
        RearmRemaining = Math.Max(18, Config.RearmSeconds);
        SpeedFraction = 0.7f;
    }
    /// <summary>
    /// Under statue rules, being watched freezes the body unless the rage came from damage or
    /// provocation, and the body gives up on hidden or unreachable targets.
    /// </summary>
    private void TickStatue(float dt, Perception input)
    {
        DamagePulse = 0; CoverScanExpired = false;
        if (dt <= 0 || float.IsNaN(dt) || float.IsInfinity(dt)) { return; }
        if (State == State.Dead) { StateTime += dt; return; }
        StateTime += dt;
        AttackRemaining = Math.Max(0, AttackRemaining - dt); RearmRemaining = Math.Max(0, RearmRemaining - dt);
        retreatRemaining = Math.Max(0, retreatRemaining - dt);
        if (input.Dead) { EndRage(State.Dead); SpeedFraction = 0; return; }
        // A known cover counts as seeing the target for the encounter, lost-sight and reach
        // checks.
        bool visual = input.VisiblePlayers > 0 || input.KnownCover;
        // Sightings during a retreat do not renew the encounter.
        if (retreatRemaining <= 0) { encountered |= visual; }
        lostSight = visual ? 0 : lostSight + dt;
        // Unlike Tick, this path does not ignore provocation while Exhausted.
        if (input.Provoked) { ReceiveProvocation(); }
        if (input.Stunned) { Set(State.Stunned); SpeedFraction = 0; return; }
        if (State == State.Stunned) { Set(State.CalmDown); }
        // chaseCommitted lasts until the rage ends; it blocks the hidden-target give-up below and
        // permits attacks into cover.
        if (Enraged && State == State.Chase && input.RunningChase) { chaseCommitted = true; }
        // If the target hides out of sight before the chase has committed, the body gives up at
        // once, unless it is retreating, exhausted, or watched without a forced pursuit.
        if (input.Hidden && !input.KnownCover && input.VisiblePlayers == 0 && !chaseCommitted
            && retreatRemaining <= 0 && State != State.Exhausted
            && (!input.Watched || ForcedPursuit))
        { GiveUp(); return; }
        bool staring = input.Watched && !ForcedPursuit;
        // Staring drains SoloAlarm. Otherwise the alarm fills up to SingleNeglectSeconds after an
        // encounter, and without an encounter it is cleared outright.
        SoloAlarm = staring
            ? Math.Max(0, SoloAlarm - Config.AlarmDecay * dt)
            : encountered ? Math.Min(Config.SingleNeglectSeconds, SoloAlarm + dt) : 0;
        // GroupAlarm plays no part under these rules and stays at zero.
        GroupAlarm = 0;
        if (State == State.Exhausted)
        {
            SpeedFraction = 0;
            if (StateTime < Config.ExhaustedSeconds) { return; }
            Set(State.CalmDown);
        }
        if (Enraged && State != State.RageTransition)
        {
            RageTime += dt;
            bool outOfReach = input.Unreachable || (!visual && !input.HasMemory);
            // Only unbroken out-of-reach time counts, since any tick in reach resets it; with the
            // defaults, 30 of it ends in GiveUp.
            unreachableTime = outOfReach ? unreachableTime + dt : 0;
            if (unreachableTime >= Config.UnreachableSeconds) { GiveUp(); return; }
        }

        // Watching freezes the body even mid-rage. A neglect rage ends in Observe once staring
        // drains SoloAlarm to zero; from a full 4 at a decay of 2, that takes 2 of steady staring.
        if (staring) { if (Enraged && SoloAlarm <= 0) { EndRage(State.Observe); } Set(State.Observe); SpeedFraction = 0; return; }
        if (retreatRemaining > 0) { Set(State.Retreat); SpeedFraction = 0.7f; return; }
        if (State == State.RageTransition)
        {
            SpeedFraction = 0;
            // Forced pursuits start chasing after 0.25 instead of TransitionSeconds.
            if (StateTime >= (ForcedPursuit ? 0.25f : Config.TransitionSeconds)) { Set(State.Chase); }
            return;
        }
        if (State == State.Attack)
        {
            SpeedFraction = 0;
            if (!hitSent && StateTime >= Config.ImpactSeconds) { hitSent = true; DamagePulse = attackDamage; }
            if (StateTime < Config.AttackSeconds) { return; }
            Set(State.Chase);
        }
        if (State == State.LookUnder)
        {
            SpeedFraction = 0;
            if (!input.LowTarget) { Set(State.Chase); return; }
            // Without reach or an entry point, the body switches to inspecting the cover.
            if (!input.LowReach && !input.CoverEntry) { Set(State.InspectUnder); return; }
            if (StateTime < Config.LowWindupSeconds) { return; }
            attackDamage = Config.RageDamage; AttackRemaining = Config.AttackCooldown; hitSent = false;
            Set(State.UnderAttack); return;
        }
        if (State == State.InspectUnder)
        {
            SpeedFraction = 0;
            if (!input.LowTarget) { Set(State.Chase); return; }
            bool entry = input.KnownCover && input.CoverEntry && StateTime >= 1.25f;
            // With a known cover that has an entry, the body returns to LookUnder after 1.25 of
            // inspection; both routes wait for the attack cooldown.
            if ((input.LowReach || entry) && AttackRemaining <= 0) { Set(State.LookUnder); return; }
            // The StateTime - dt test makes the flag true on a single tick: with dt 0.1, the tick
            // that moves StateTime from 1.2 to 1.3 sets it, and later ticks do not.
            CoverScanExpired = !input.LowReach && StateTime >= 1.25f
                && StateTime - dt < 1.25f;
            return;
        }
        if (State == State.UnderAttack)
        {
            SpeedFraction = 0;
            // Here the impact always deals its damage, whereas Tick requires the target to still
            // be low and in reach.
            if (!hitSent && StateTime >= Config.LowImpactSeconds) { hitSent = true; DamagePulse = attackDamage; }
            if (StateTime < Config.LowAttackSeconds) { return; }
            // A target still under cover is inspected again instead of chased.
            if (input.LowTarget) { Set(State.InspectUnder); return; }
            Set(State.Chase);
        }

        if (Enraged)
        {
            Set(State.Chase); SpeedFraction = Config.SingleRageMultiplier;
            // Attacks into cover need a committed chase, or a forced pursuit into a known cover;
            // reach is tried before an entry point.
            if (input.LowTarget && input.LowReach && (chaseCommitted || (ForcedPursuit && input.KnownCover)) && AttackRemaining <= 0) { Set(State.LookUnder); SpeedFraction = 0; }
            else if (input.LowTarget && input.CoverEntry && (chaseCommitted || (ForcedPursuit && input.KnownCover)) && AttackRemaining <= 0) { Set(State.InspectUnder); SpeedFraction = 0; }
            else if (input.InReach && input.VisiblePlayers > 0 && AttackRemaining <= 0) { BeginAttack(); }
            return;
        }

        // A vulnerable, visible and unhidden target starts a neglect rage straight into Chase at
        // full rage speed, skipping the transition.
        if (input.Vulnerable && input.VisiblePlayers > 0 && !input.Hidden
            && retreatRemaining <= 0 && RearmRemaining <= 0)
        {
            coverFailures = 0; BeginRage(RageCause.Neglect); Set(State.Chase); SpeedFraction = Config.SingleRageMultiplier;
        }
        else
        {
            // After SearchSeconds without a sighting, the encounter is forgotten and the alarm is
            // cleared.
            if (lostSight >= Config.SearchSeconds) { encountered = false; SoloAlarm = 0; }
            if (encountered && SoloAlarm >= Config.SingleNeglectSeconds && RearmRemaining <= 0)
            { coverFailures = 0; BeginRage(RageCause.Neglect); SpeedFraction = 0; return; }
            // A roam burst runs only while nothing has been encountered, so an encounter ends it
            // at once.
            if (State == State.RoamBurst && !encountered)
            {
                // a short stop, then a fast run
                if (StateTime < 2.7f)
                { SpeedFraction = StateTime < 0.55f ? 0 : 2.6f; return; }
                Set(State.Patrol);
            }
            if (!encountered && input.Roaming)
            {
                wanderClock -= dt;
                if (wanderClock <= 0)
                {
                    // The next wander delay depends on Sequence: 55 + (Sequence*17 mod 35) stays
                    // within 55..89 for non-negative Sequence; Sequence 4 gives 55 + 33 = 88.
                    wanderClock = 55 + ((Sequence * 17) % 35);
                    Set(State.RoamBurst); SpeedFraction = 0; return;
                }
            }
            Set(encountered ? State.Scan : State.Patrol);
            // Scan speed grows with the alarm, so a full alarm gives 0.45 + 0.65 = 1.1.
            SpeedFraction = encountered ? 0.45f + 0.65f * (SoloAlarm / Math.Max(0.01f, Config.SingleNeglectSeconds)) : 0.7f;
        }
    }

}
