/*
 * Runs a unit's configured powers during play. Update draws the aura each frame, and once at least
 * 0.2 s has built up it runs, in order: aura effects, boss phase checks, the health curve, flee,
 * event tracking, history and revenge, and then AbilityTick for slots 1–32 sorted by priority.
 * Every setting comes from the blueprint through MC_UnitPowerStore, keyed as "ab"+slot+".name" and
 * similar. A slot that fires goes through DoAction for gates and costs, then through the charge
 * and cast coroutines and Repeats to FireOnce and FireSlot, which hand it to MC_AbilityKit.Fire.
 * Per-slot arrays are sized 33 so that slot numbers 1–32 index them directly. Static lists
 * (Active, SlotUses, RecentUses, slotFires) let instances react to each other's fires. Init must
 * run first, because Update returns at once while bp or data is null.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.GameState;
using TFBGames;
using Unity.Entities;
using UnityEngine;

namespace GarneNo
{
    /// <summary>
    /// The behaviour a unit gets when it spawns with powers.
    ///
    /// Runtime mechanics (dodge, aura, boss phases, boss summon/weapon swap, flee),
    /// the health curve, and the triggers and conditions that fire the ability slots.
    /// </summary>
    public class MC_UnitPowers : MonoBehaviour, IAbilityUnit
    {
        // --- Mech 2: combos and on-fail rules -------------------------------------
        readonly int[] m2Step=new int[7], m2Cond=new int[7]; // slot 0 first, so ids stay readable
        /// <summary>
        /// m2Read makes the combo settings load only once, on the first AfterDoAction call that
        /// gets past the config check. After loading, m2On stays false when the blueprint has no
        /// combo or when step 1 is empty.
        /// </summary>
        bool m2Read, m2On;
        /// <summary>
        /// m2Gap is the wait before each follow-up step, clamped to 0.05–5 s. m2Bonus is the
        /// fraction of power added per extra step (a stored 20 becomes 0.2). m2Cooldown is the
        /// pause after a run ends, and m2Ready is the Time.time when that pause is over.
        /// </summary>
        float m2Gap, m2Bonus, m2Cooldown, m2Ready;
        /// <summary>
        /// In M2Combo, a value of 1 skips a step whose slot is still cooling (SlotCooling). Any
        /// value other than 2 resets the fired slot's timer, so with 2 a combo step leaves the
        /// slot's own cooldown progress alone.
        /// </summary>
        int m2StepCd;                       // 0 locked, 1 follow-ups wait, 2 every step
        /// <summary>
        /// m2Skip turns a failed step condition into a skip to the next step instead of ending the
        /// run. m2Busy stops AfterDoAction from starting a second run while one is still going.
        /// </summary>
        bool m2Skip, m2Busy;
        // The live run, so a hit can say which step landed — and so the step after only fires on a hit.
        internal float m2HitAt = -99, m2KillAt = -99;

        /// <summary>
        /// A non-zero value switches off all automatic firing: AbilityTick and SandeKeys return at
        /// once, and DoAction skips the smart, chance and sacrifice checks. It is also reachable
        /// through IAbilityUnit.TryOnly.
        /// </summary>
        public int TryOnly;
        /// <summary>
        /// Recomputed from NaturalOn on every tick before the slots run. DoAction also reads it, to
        /// record natural-cast bookkeeping and to allow automatic follow-ups.
        /// </summary>
        bool naturalNow;
        /// <summary>
        /// Upper bound on a slot's natural "want" weight. NaturalChance also uses it as the rate
        /// for its quick first rejection roll.
        /// </summary>
        const float NatMaxWant = 2.5f;
        /// <summary>
        /// Cap on live summons per summoner. SummonCopies applies it to the larger of this unit's
        /// own list and its whole summon family.
        /// </summary>
        const int MaxSummons = 8;
        /// <summary>
        /// natQuietUntil holds back kind 1 and kind 2 slots for 0.7–1.3 s after a natural cast.
        /// natLastCast keeps kind 3 slots 0.15 s apart. natLastBig blocks any BigMoves entry for 10
        /// s after one fires.
        /// </summary>
        float natQuietUntil=-99f, natLastCast=-99f, natLastBig=-99f;
        /// <summary>
        /// The slot that last fired under natural timing. NaturalWant cuts that slot's weight to
        /// 35% so the same move is less likely to repeat back to back.
        /// </summary>
        int natLastSlot=-1;
        /// <summary>
        /// natGap is a per-slot random minimum wait for natural timer slots, and 0 means not yet
        /// rolled. natStartAt is a random start delay for trigger 4. sandeSeen is the last
        /// Time.time a possessed Sande slot was polled, used to spot stale key counters.
        /// </summary>
        readonly float[] natGap=new float[33], natStartAt=new float[33], sandeSeen=new float[33];
        /// <summary>
        /// nextPreview is the unscaled time of the next viewer ring. previewStep walks round-robin
        /// through the rings PreviewTick collects.
        /// </summary>
        float nextPreview;
        int previewStep;

        /// <summary>
        /// bp, unit and data are all set in Init. Most methods assume they are not null once Update
        /// has passed its first check.
        /// </summary>
        UnitBlueprint bp;
        Unit unit;
        DataHandler data;
        /// <summary>
        /// noRepeat is true when the unit carries MC_NoRepeatPowers, which SpawnUnits adds to
        /// copies of the summoner's own blueprint. It blocks "Clone" actions and the death effect.
        /// died stops OnDie from running twice until Revived clears it.
        /// </summary>
        bool noRepeat, died;
        /// <summary>
        /// tick collects frame time until it reaches 0.2 s, and the collected amount becomes that
        /// tick's dt. age counts seconds the unit has been alive with this component, in or out of
        /// battle, and drives trigger 4 and the aura's pulsing.
        /// </summary>
        float tick, age;
        LineRenderer auraRing;
        MeshRenderer auraInner;
        /// <summary>
        /// The total number of allies that died within revenge range. It never resets, so the
        /// revenge buff keeps growing over the battle.
        /// </summary>
        int revengeStacks;
        /// <summary>
        /// formUntil is a Time.time compared by conditions 12 and 13. ult is a 0–100 bar filled in
        /// TrackEvents and emptied when an ultimate slot fires.
        /// </summary>
        internal float formUntil, ult;
        /// <summary>
        /// stage is checked by the needsStage gate. stance is 0 until SwitchStance first runs, then
        /// 1 for offensive and 2 for defensive.
        /// </summary>
        internal int stage, stance;
        /// <summary>
        /// A percentage added to the blueprint's dodge chance until Time.time reaches
        /// dodgeBonusUntil.
        /// </summary>
        internal float dodgeBonus, dodgeBonusUntil;
        /// <summary>
        /// Starts half full on a 0–100 scale. It is spent by slots with an energy cost and refilled
        /// each tick in TrackEvents.
        /// </summary>
        internal float energy=50f;
        /// <summary>
        /// A non-zero value means ChargeThenFire is running for that slot. ExtraGates then blocks
        /// every slot, and SlotFill shows that slot as full.
        /// </summary>
        int chargingSlot;
        Vector3 lastPos;
        bool hasLastPos;
        /// <summary>
        /// lastHitPercent is the percent of max health lost in the last tick. battleTime sums tick
        /// dts only while in battle and is the clock most slot timings use. lastDealt is
        /// unit.damageDealt from the previous tick.
        /// </summary>
        float lastHitPercent, battleTime, lastDealt;
        int killsThisTick;
        /// <summary>
        /// Set in Init and replaced after a boss phase grow. The health curve scales relative to
        /// it.
        /// </summary>
        Vector3 baseScale;
        /// <summary>
        /// Flee is applied at most once. The flag is set before the ECS write is attempted, so a
        /// failed write is not retried.
        /// </summary>
        bool fleeing;
        /// <summary>
        /// True while the Giant coroutine runs. Both CurveTick's size change and the boss phase
        /// grow skip scaling while it is set, so they do not fight the enlarge.
        /// </summary>
        internal bool giant;
        /// <summary>
        /// The highest boss phase entered so far, 0 to 3. BossTick only looks at phases above it.
        /// </summary>
        int phase;
        public float PhaseFlashUntil;
        /// <summary>
        /// Cached on first use by InBattle.
        /// </summary>
        static GameStateManager gsm;

        // Event counters for the event triggers.
        int hitsDealt, dodges, enemyDeaths, summonDeaths, summonsGone, shotHits, shotMisses;
        /// <summary>
        /// Like the counters above, these only go up. NewTrigger compares them with per-slot
        /// snapshots in seen through Every.
        /// </summary>
        int ultFills, energyFills, lands, weaponDrops, phaseChanges, statusEnds;
        float healedTotal, lastHitTakenAt, airTime, lastAirTime;
        /// <summary>
        /// Last tick's status bits, summon count and phase, kept so TrackExtraEvents can count
        /// changes.
        /// </summary>
        int prevStatus, prevSummons, prevPhase;
        /// <summary>
        /// -1 means not yet sampled, so the first tick only records a baseline and counts no enemy
        /// deaths or weapon drops.
        /// </summary>
        int prevEnemies=-1, prevWeapons=-1;
        bool prevUltFull, prevEnergyFull;
        /// <summary>
        /// The battle time of the most recent shot from any slot, used by the global cooldown gate.
        /// </summary>
        float lastAnyFire=-99f;
        internal int clashWins, clashLosses, clashStarts;
        internal int domainStarts, domainWins, domainLosses, domainBreaks, escapes;

        /// <summary>
        /// Units spawned through Summon and SummonCopies. Dead or destroyed entries are removed
        /// before counting, and trigger 47/48 counts come from how the list shrinks.
        /// </summary>
        internal readonly List<DataHandler> summoned=new List<DataHandler>();
        /// <summary>
        /// Per-slot clocks that count up by dt times haste. Init sets them to 0 for trigger-0 slots
        /// and 100000 for all others, so cooldown-based triggers start ready. Seal,
        /// ReduceCooldowns, CutCooldown and the cdOn* rules move them.
        /// </summary>
        readonly float[] timers=new float[33];
        /// <summary>
        /// Marks one-shot triggers (1, 4, 10, 15, 16, 25) as spent. Init starts them all true on a
        /// unit with MC_ReturnedForm.
        /// </summary>
        readonly bool[] usedOnce=new bool[33];
        /// <summary>
        /// Damage taken since the slot last fired via trigger 5. TrackEvents adds to every slot,
        /// and only trigger 5 clears its own entry.
        /// </summary>
        readonly float[] damageTaken=new float[33];
        readonly int[] kills=new int[33];
        readonly int[] attacks=new int[33];
        /// <summary>
        /// The battle time at which trigger 10 fires, rolled in Init between 1 and the slot's value
        /// (at least 1.5).
        /// </summary>
        readonly float[] randomAt=new float[33];
        /// <summary>
        /// Counts fires that passed DoAction's gates plus chained and follow-up fires. It feeds
        /// maxUses, growth, mastery and trigger 85.
        /// </summary>
        readonly int[] uses=new int[33];
        /// <summary>
        /// Battle time of each slot's last fire. It starts at -99 so comboAfter windows and
        /// Barrage/Rush waits are not met at the start.
        /// </summary>
        readonly float[] lastFired=NewLastFired();
        /// <summary>
        /// Rises by 1 for each shot of an overheat slot and falls by 1 every 4 s in AbilityTick.
        /// </summary>
        readonly float[] heat=new float[33];
        /// <summary>
        /// history and historyHealth are parallel lists, oldest first, of position and health
        /// sampled each tick. RoundFourTick keeps 12 s of them and Rewind reads them.
        /// </summary>
        readonly List<KeyValuePair<float,Vector3>> history=new List<KeyValuePair<float,Vector3>>();
        readonly List<float> historyHealth=new List<float>();
        /// <summary>
        /// -1 means the stance timer has not been scheduled yet.
        /// </summary>
        float nextStanceSwap=-1f;
        /// <summary>
        /// The Time.time of the last interrupt, set by a large hit or by M2Interrupt. Charges and
        /// chains that began before it are stopped.
        /// </summary>
        float interruptedAt=-99f;
        /// <summary>
        /// Per-slot seconds spent nearly motionless, for trigger 20. Each tick adds a flat 0.2
        /// whatever the tick's real length.
        /// </summary>
        readonly float[] stillFor=new float[33];
        readonly float[] ranFor=new float[33];
        /// <summary>
        /// Battle times of ticks in which dealt damage rose. Entries older than 15 s are dropped
        /// each tick.
        /// </summary>
        readonly List<float> hitTimes=new List<float>();
        readonly int[] blocksSeen=new int[33];
        readonly int[] parriesSeen=new int[33];
        /// <summary>
        /// -1 until the first tick, so the first comparison counts no damage or healing.
        /// </summary>
        float lastHealth=-1f;
        /// <summary>
        /// Rebuilt every tick: the positions of allies that died that tick, used by trigger 7 and
        /// revenge.
        /// </summary>
        readonly List<KeyValuePair<Vector3,bool>> alliesDied=new List<KeyValuePair<Vector3,bool>>();
        /// <summary>
        /// Each unit's alive state at the previous tick, so only an alive-to-dead change is treated
        /// as a death.
        /// </summary>
        readonly Dictionary<DataHandler,bool> wasAlive=new Dictionary<DataHandler,bool>();
        readonly Dictionary<DataHandler,float> lastEffect=new Dictionary<DataHandler,float>();
        /// <summary>
        /// The original damage of each weapon the first time the health curve saw it, so the
        /// multiplier is applied to the base value and does not compound.
        /// </summary>
        readonly Dictionary<CollisionWeapon,float> baseDamage=new Dictionary<CollisionWeapon,float>();
        /// <summary>
        /// -1 means use the blueprint aura. A value of 1, set by a boss phase, forces it off.
        /// Values of 2 and up force it on with kind value-2, together with auraStrengthOverride
        /// when that is 0 or more.
        /// </summary>
        int auraOverride=-1;
        float auraStrengthOverride=-1f;
        /// <summary>
        /// Indexed by NoteHit's kind, clamped to 0–3; triggers 29–32 read entries 0–3.
        /// </summary>
        readonly int[] hitsTaken=new int[4];
        /// <summary>
        /// Counts of status starts in bit order 1, 2, 4, 8 and 16 from StatusBits; triggers 34–37
        /// read the first four.
        /// </summary>
        readonly int[] statusStarts=new int[5];
        readonly int[] fireCount=new int[33];
        readonly int[] killsBySlot=new int[33];
        /// <summary>
        /// seen and seenF are each slot's snapshot of whatever counter or state its trigger
        /// watches. Every and the edge-detecting triggers compare against them and update them.
        /// </summary>
        readonly int[] seen=new int[33];
        readonly float[] seenF=new float[33];
        /// <summary>
        /// Banked uses for slots with a stacks setting. chargeClock adds one charge per cooldown of
        /// elapsed tick time.
        /// </summary>
        readonly int[] charges=new int[33];
        readonly float[] chargeClock=new float[33];
        /// <summary>
        /// Extra percent chance added after each failed roll, reset to 0 on success.
        /// </summary>
        readonly float[] pity=new float[33];
        /// <summary>
        /// Stops trigger 44 from firing twice in one flight, and is cleared whenever the unit is
        /// near the ground.
        /// </summary>
        readonly bool[] airFired=new bool[33];
        /// <summary>
        /// Battle times of ranged attacks not yet matched by a shot hit. NoteHit removes the oldest
        /// one per hit, and TrackExtraEvents counts entries older than 2 s as misses.
        /// </summary>
        readonly List<float> pendingShots=new List<float>();
        /// <summary>
        /// aiMode records whether a key slot currently runs its AI trigger. aiSeen keeps that
        /// mode's seen counter while the key mode is in use.
        /// </summary>
        readonly bool[] aiMode=new bool[33];
        readonly int[] aiSeen=new int[33];
        readonly int[] slotHits=new int[33];
        readonly int[] slotInterrupts=new int[33];
        /// <summary>
        /// Per-slot counters handed out by NextRotation.
        /// </summary>
        readonly int[] rotationAt=new int[33];
        /// <summary>
        /// The last mastery level announced per slot, so "MASTERY Lv" text shows only when the
        /// level changes.
        /// </summary>
        readonly int[] lastMastery=new int[33];
        /// <summary>
        /// Reused by SlotOrder to avoid allocating a new list on every tick.
        /// </summary>
        readonly List<int> order=new List<int>();

        /// <summary>
        /// Matched against action names. In natural timing, after any of these fires, all of them
        /// get zero weight for 10 s of battle time.
        /// </summary>
        internal static readonly HashSet<string> BigMoves=new HashSet<string>{
            "Hollow Purple","Hollow Purple 200%","Infinite Void","Maximum Output Blue","Malevolent Shrine",
            "Fuga","World-Cutting Slash","Rainbow Nova","Gravity Collapse","Planet Crack"};
        /// <summary>
        /// SlotUses keeps the last 40 fires as (instance, slot) pairs, and SlotUseTimes keeps each
        /// instance's last fire time. RecentUses drops entries older than 2 s and is what trigger
        /// 23 scans.
        /// </summary>
        internal static readonly List<KeyValuePair<MC_UnitPowers,int>> SlotUses=new List<KeyValuePair<MC_UnitPowers,int>>();
        internal static readonly Dictionary<MC_UnitPowers,float> SlotUseTimes=new Dictionary<MC_UnitPowers,float>();
        internal static readonly List<KeyValuePair<MC_UnitPowers,float>> RecentUses=new List<KeyValuePair<MC_UnitPowers,float>>();
        /// <summary>
        /// Every enabled instance, kept current by OnEnable, OnDisable and OnDestroy. NoteGuard and
        /// TeamPartner search it.
        /// </summary>
        public static readonly List<MC_UnitPowers> Active=new List<MC_UnitPowers>();
        /// <summary>
        /// Maps each tracked summon to the unit that spawned it. It is passed through
        /// MC_BattleReset.Track, and FamilyTop and FamilySize walk it.
        /// </summary>
        public static readonly Dictionary<DataHandler,DataHandler> SummonerOf=MC_BattleReset.Track(new Dictionary<DataHandler,DataHandler>());
        /// <summary>
        /// The last 60 shots across all instances, for triggers 40 and condition 38.
        /// </summary>
        static readonly List<SlotFire> slotFires=new List<SlotFire>();
        /// <summary>
        /// Press counts for number keys 1–9, increased by PollKeys and read by trigger 61.
        /// </summary>
        static readonly int[] keyPresses=new int[10];

        // An interrupt from outside.
        internal void M2Interrupt() { interruptedAt=Time.time; }

        /// <summary>
        /// Runs after a slot's DoAction and starts a combo run when that slot is combo step 1. It
        /// receives the instance as a parameter, so it checks for null before touching any state.
        /// </summary>
        static void AfterDoAction(MC_UnitPowers __instance, int i)
        {
            MC_UnitPowers me=__instance;
            if(me==null||me.data==null||me.data.Dead||!MC_Mech2Cfg.On(MC_Mech2Cfg.Combos)) return;
            if(!me.m2Read) me.M2ReadCombo();
            // lastFired[i]==battleTime confirms DoAction really went through on this tick, because
            // DoAction returns early without setting lastFired when a gate, chance or sacrifice
            // fails.
            if(!me.m2On||me.m2Busy||i!=me.m2Step[1]||me.lastFired[i]!=me.battleTime) return;
            if(Time.time<me.m2Ready) return;       // still cooling off
            me.StartCoroutine(me.M2Combo());
        }
        /// <summary>
        /// Tells a running combo or chain to stop. It always stops when the unit is dead. Otherwise
        /// it stops only when the ChainsStopOnStun option is on and the unit is frozen or stunned,
        /// was interrupted after since, or is caught in a time stop; in that case word is shown as
        /// floating text.
        /// </summary>
        internal bool M2ChainBroken(float since, string word)
        {
            if(data==null||data.Dead) return true;
            if(!MC_Mech2Cfg.On(MC_Mech2Cfg.ChainsStopOnStun)) return false;
            int bits=StatusBits(data);
            // Bit 2 is frozen and bit 4 is stunned, per StatusBits.
            if((bits&(2|4))==0 && !Interrupted(since) && !MC_TimeStop.IsFrozen(data)) return false;
            if(data.mainRig!=null) MC_FloatText.Show(data.mainRig.transform,word,new Color(0.75f,0.75f,0.8f));
            return true;
        }
        void M2ReadCombo()
        {
            m2Read = true;
            m2On = bp!=null && MC_UnitPowerStore.B(bp,"m2combo.enabled");
            if(!m2On) return;
            // Steps 1–6 fill entries 1–6. Step 1's condition is forced to 0 because step 1 is the
            // slot that started the run and has already fired.
            for(int k=1;k<=6;k++)
            {
                // A step value of 0 means an empty step. Higher values are slot numbers, capped at
                // 32.
                m2Step[k]=Mathf.Clamp(MC_UnitPowerStore.I(bp,"m2combo.step"+k),0,32);
                m2Cond[k]=k==1?0:MC_UnitPowerStore.I(bp,"m2combo.cond"+k);
            }
            m2Gap=Mathf.Clamp(MC_UnitPowerStore.F(bp,"m2combo.gap"),0.05f,5f);
            m2Skip=MC_UnitPowerStore.I(bp,"m2combo.onFail")==1;
            // A stored percent becomes a fraction, so 25 becomes 0.25 extra power per landed step
            // after the first.
            m2Bonus=MC_UnitPowerStore.F(bp,"m2combo.bonus")/100f;
            // Negative cooldowns are treated as 0, so a new run may start as soon as the last one
            // ends.
            m2Cooldown=Mathf.Max(0f,MC_UnitPowerStore.F(bp,"m2combo.cooldown"));
            m2StepCd=MC_UnitPowerStore.I(bp,"m2combo.stepCd");
            m2On=m2Step[1]>0;                      // a combo with nothing in it is no combo
        }
        /// <summary>
        /// Runs steps 2 to the last filled step. It waits m2Gap before each step, then checks
        /// death, breaks and the step's condition before firing. Power is 1+bonus×(count−1),
        /// floored at 0.1. With a bonus of 0.2, the third step that actually fires has count 3 and
        /// power 1.4. With a bonus of -0.5 it has 1+max(-0.9,-1.0)=0.1.
        /// </summary>
        System.Collections.IEnumerator M2Combo()
        {
            // Registering in MC_Mech2.comboRunning lets other code see that this unit is
            // mid-combo. The entry is removed at the end of every path out of the loop.
            m2Busy=true; MC_Mech2.comboRunning[unit]=this;
            // stepAt is the time of the last step that fired, and hit or kill conditions must
            // happen after it. began is the run start, so an interrupt from before the run does
            // not break it.
            float stepAt=Time.time, began=Time.time; m2HitAt=m2KillAt=-99f;
            int count=1, last=1, k=ComboLast();
            while(last<k)
            {
                // last is pre-incremented, so the first pass reads step 2, because step 1 already
                // fired before the run began.
                int slot=m2Step[++last];
                // An empty step is passed over without any wait.
                if(slot==0) continue;
                yield return new WaitForSeconds(m2Gap);
                if(data==null||data.Dead||MC_TimeStop.IsFrozen(data)||M2ChainBroken(began,"COMBO BROKEN")) break;
                // A failed condition ends the run, unless onFail is set to skip, in which case the
                // next step is tried after its own gap.
                if(!M2CondOk(m2Cond[last],stepAt)) { if(m2Skip) continue; break; }
                // A step whose slot is disabled is passed over after its wait has already been
                // spent.
                if(!Has("ab"+slot)) continue;            // empty or off: a gap in the list
                if(m2StepCd==1 && SlotCooling(slot)) continue;
                // count only goes up for steps that actually fire, so skipped steps do not raise
                // the bonus or the "N HIT COMBO" number.
                count++; stepAt=Time.time; lastFired[slot]=battleTime; uses[slot]++;
                // The timer reset is skipped only when stepCd is 2.
                if(m2StepCd!=2) timers[slot]=0f;
                bool fin=last==k;
                Color col=fin?new Color(1f,0.35f,0.2f):new Color(1f,0.85f,0.3f);
                MC_FloatText.Show(data.mainRig.transform,count+" HIT COMBO"+(fin?"!":""),col);
                if(fin) MC_FxStyle.Impact(data.mainRig.position+Vector3.up*0.4f,col,0.6f,data.mainRig.transform.forward,MC_FxStyle.Family.ComboFinish);
                // Fires through FireSlot directly, which skips DoAction's gates and costs and the
                // charge, cast and repeat stages.
                FireSlot(slot,1f+Mathf.Max(-0.9f,m2Bonus*(count-1)));
            }
            // The cooldown starts from the end of the run, whether it finished or broke.
            m2Ready=Time.time+m2Cooldown;
            m2Busy=false; if(unit!=null) MC_Mech2.comboRunning.Remove(unit);
        }
        /// <summary>
        /// Returns the highest step from 2 to 6 that holds a slot, or 1 when all are empty; M2Combo
        /// stops after this step.
        /// </summary>
        int ComboLast()
        {
            int last=1;
            for(int k=2;k<=6;k++) if(m2Step[k]>0) last=k;   // last step with anything in it
            return last;
        }
        /// <summary>
        /// Checks one step condition. 1 means a hit since the last step, 2 an enemy within 5, 3 the
        /// nearest enemy within 60 below half health, 4 this unit below half health, and 5 a kill
        /// since the last step. Any other id, including 0, passes.
        /// </summary>
        bool M2CondOk(int cond,float stepAt)
        {
            switch(cond)
            {
                case 1: return m2HitAt>=stepAt;                          // the step before landed
                case 2: return NearestEnemy(5f)!=null;                   // still in reach
                case 3:
                {
                    var f=NearestEnemy(60f);
                    return f!=null && f.health<f.maxHealth*0.5f;
                }
                case 4: return data.health<data.maxHealth*0.5f;          // the unit itself is hurt
                case 5: return m2KillAt>=stepAt;                         // a kill since the last step
            }
            return true;
        }

        /// <summary>
        /// Works out per-tick events from state changes, because it has no direct hit or heal
        /// callbacks. Damage taken and healing come from the change in health, damage dealt from
        /// the change in unit.damageDealt, and deaths from each unit's alive flag. It also rolls
        /// dodges, fills energy and ult, tracks movement, and counts kills.
        /// </summary>
        void TrackEvents()
        {
            // Damage taken this tick — work out how much by comparing health.
            float h=data.health;
            // Health lost since the last tick, never negative. A tick with both damage and healing
            // only shows the net change.
            float taken=lastHealth>=0f?Mathf.Max(0f,lastHealth-h):0f;
            // Healing landed since last tick.
            if(lastHealth>=0f && h>lastHealth) NoteHealed(h-lastHealth);
            // Saved before the dodge check. A dodge overwrites it again so that the restored
            // health is not counted as healing next tick.
            lastHealth=h;

            // Dodge - the hit is avoided and shows as health that never went down.
            float dodge=MC_UnitPowerStore.F(bp,"powerset.dodge")+
                (Time.time<dodgeBonusUntil?dodgeBonus:0f);
            // Dodge is a percent chance per damaged tick. For example, a blueprint dodge of 20
            // plus an active bonus of 10 gives a 30% chance. Ticks marked as a recent sure hit by
            // MC_DomainRules cannot be dodged.
            if(taken>0f && !data.Dead && UnityEngine.Random.value*100f<dodge && !MC_DomainRules.RecentSureHit(data))
            {
                // The dodge gives back the whole tick's loss, capped at max health. The rest of
                // this method then sees no damage taken.
                data.health=Mathf.Min(data.maxHealth,data.health+taken);
                lastHealth=data.health;
                taken=0f;
                SideStep();
            }

            // Percent of max health this tick.
            lastHitPercent=taken/Mathf.Max(1f,data.maxHealth)*100f;

            // Interrupt - a big enough hit breaks what it is doing.
            if(lastHitPercent>0f && MC_UnitPowerStore.B(bp,"powerset.interrupt") &&
               lastHitPercent>=MC_UnitPowerStore.F(bp,"powerset.interruptAt")) interruptedAt=Time.time;

            // Energy and ult from fighting and taking blows.
            float eGain=Mathf.Max(0f,MC_UnitPowerStore.F(bp,"powerset.energyGain"));
            // Gains are multiplied by the blueprint rates, with negative rates treated as 0.
            float uGain=Mathf.Max(0f,MC_UnitPowerStore.F(bp,"powerset.ultGain"));
            // Damage dealt this tick, found from the running total on the Unit.
            float dmgOut=unit!=null?Mathf.Max(0f,unit.damageDealt-lastDealt):0f;
            // Energy per tick is 0.6 passive plus 0.12 per damage dealt plus 0.08 per damage
            // taken, times the energy gain rate. With 50 dealt, 20 taken and a rate of 1 that is
            // 0.6+6+1.6=8.2, capped at 100.
            energy=Mathf.Min(100f,energy+(0.6f+dmgOut*0.12f+taken*0.08f)*eGain);
            // With the same tick and an ult rate of 1, ult gains 50×0.04+20×0.03+0.1=2.7, capped
            // at 100.
            ult=Mathf.Min(100f,ult+(dmgOut*0.04f+taken*0.03f+0.1f)*uGain);

            // How far it has moved this tick — distance covered, for RunFor.
            Vector3 here=data.mainRig.position;
            // Only horizontal movement counts, so falling or being launched upward does not add
            // distance for trigger 21.
            float moved=hasLastPos ? Vector3.ProjectOnPlane(here-lastPos,Vector3.up).magnitude : 0f;
            lastPos=here; hasLastPos=true;
            // Below 0.6 speed counts as still. Any faster tick resets stillFor, so trigger 20
            // needs an unbroken stretch.
            bool still=data.mainRig.velocity.magnitude<0.6f;
            // Each slot gets its own copy of the counter, because each trigger resets only its own
            // entry when it fires.
            for(int i=1;i<=32;i++){
                ranFor[i]+=moved;
                stillFor[i]=still ? stillFor[i]+0.2f : 0f;
            }

            // Durations — drop anything more than 15 seconds old.
            if(unit!=null && unit.damageDealt>lastDealt) hitTimes.Add(battleTime);
            // Keeps 15 s of entries for trigger 22, whose window is set by value2.
            hitTimes.RemoveAll(t=>battleTime-t>15f);

            // Event counters — kept for the event triggers.
            for(int i=1;i<=32;i++) damageTaken[i]+=taken;
            float dealt=unit!=null?unit.damageDealt:0f;
            bool dealtDamage=dealt>lastDealt;
            lastDealt=dealt;
            // Reset before the death scan, so kills only reflect this tick.
            killsThisTick=0;

            // Allies going down this tick, and where. Enemies going down near it while it
            // is dealing damage count as kills.
            alliesDied.Clear();
            Vector3 him=data.mainRig.position;
            foreach(var other in MC_PFx.Units())
            {
                if(other==null||other==data||other.mainRig==null) continue;
                bool now=!other.Dead;
                bool before;
                // A unit seen for the first time is only recorded. A death counts only when the
                // unit was recorded as alive on a previous tick.
                if(wasAlive.TryGetValue(other,out before) && before && !now)
                {
                    if(other.team!=data.team)
                    {
                        // A kill is counted when an enemy dies within 40 units during a tick in
                        // which this unit dealt damage. There is no link to which unit landed the
                        // blow.
                        if(dealtDamage && (other.mainRig.position-him).magnitude<40f)
                            killsThisTick++;
                    }
                    else alliesDied.Add(new KeyValuePair<Vector3,bool>(other.mainRig.position,true));
                }
                // Updated for both teams, so the next tick can see alive-to-dead changes.
                wasAlive[other]=now;
            }
            // A kill moves the Ult bar too.
            if(killsThisTick>0)
            {
                // Each kill adds 12 × the ult gain rate, so two kills at a rate of 1.5 add 36.
                ult=Mathf.Min(100f,ult+killsThisTick*12f*Mathf.Max(0f,MC_UnitPowerStore.F(bp,"powerset.ultGain")));
                // Feeds trigger 6 on every slot. Each slot clears its own count when it fires.
                for(int i=1;i<=32;i++) kills[i]+=killsThisTick;
            }
        }

        /// <summary>
        /// Counts living units on this unit's team (itself included) when allies is true, or on any
        /// other team when it is false.
        /// </summary>
        int CountAlive(bool allies)
        {
            int n=0;
            foreach(var d in MC_PFx.Units())
                if(MC_PFx.Alive(d) && (d.team==data.team)==allies) n++;
            return n;
        }

        /// <summary>
        /// Null-checked entry point for other classes. The private IsRanged below assumes a
        /// non-null handler.
        /// </summary>
        internal static bool IsRangedUnit(DataHandler d)
        {
            return d!=null && IsRanged(d);
        }
        static bool IsRanged(DataHandler d)
        {
            // Ranged means a RangeWeapon in either hand of the first WeaponHandler found under the
            // unit.
            WeaponHandler wh=d.unit!=null?d.unit.GetComponentInChildren<WeaponHandler>():null;
            return wh!=null && (wh.rightWeapon is RangeWeapon || wh.leftWeapon is RangeWeapon);
        }

        // --- Ability start ------------------------------------------------------------
        // Health as a fraction of max health.
        internal float HealthFraction()
        {
            // Falls back to the blueprint's health (at least 1) when max health is not yet set, so
            // early calls do not divide by zero.
            float max=data.maxHealth>0f?data.maxHealth:Mathf.Max(1f,bp.health);
            return Mathf.Clamp01(data.health/max);
        }

        // Allies or enemies around a point, measured flat.
        List<DataHandler> UnitsNear(Vector3 centre, float radius, bool allies, bool includeSelf)
        {
            // Distance is measured on the ground plane, so height differences are ignored. The
            // centre may be any point, not only this unit.
            var list=new List<DataHandler>();
            foreach(var d in MC_PFx.Units())
            {
                if(!MC_PFx.Alive(d)) continue;
                if(d==data && !includeSelf) continue;
                if((d.team==data.team)!=allies) continue;
                Vector3 off=d.mainRig.position-centre;
                off.y=0f;
                if(off.magnitude<=radius) list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Unlike UnitsNear, this uses full 3D distance with a strict less-than.
        /// </summary>
        int EnemiesWithin(float r)
        {
            int n=0; float sqr=r*r;
            foreach(var d in MC_PFx.Units())
                if(MC_PFx.Alive(d) && d.team!=data.team && (d.mainRig.position-data.mainRig.position).sqrMagnitude<sqr) n++;
            return n;
        }

        /// <summary>
        /// Returns the lowest health fraction among other living allies within r. It returns 1 when
        /// there are none, which reads as "nobody hurt".
        /// </summary>
        float WorstAllyHealth(float r)
        {
            float worst=1f; float sqr=r*r;
            foreach(var d in MC_PFx.Units())
                if(MC_PFx.Alive(d) && d.team==data.team && d!=data && (d.mainRig.position-data.mainRig.position).sqrMagnitude<sqr)
                    worst=Mathf.Min(worst,d.health/Mathf.Max(1f,d.maxHealth));
            return worst;
        }

        // Nearest enemy in range.
        private DataHandler NearestEnemy(float maxRange)
        {
            // Starting bestSq at maxRange² means only enemies strictly inside the range can be
            // chosen. It returns null when none are.
            DataHandler best=null; float bestSq=maxRange*maxRange;
            foreach(var d in MC_PFx.Units())
            {
                if(!MC_PFx.Alive(d)||d.team==data.team) continue;
                float sq=(d.mainRig.position-data.mainRig.position).sqrMagnitude;
                if(sq<bestSq){ bestSq=sq; best=d; }
            }
            return best;
        }

        /// <summary>
        /// Fires a slot directly, skipping conditions, ExtraGates and the trigger. DoAction's own
        /// checks still apply, although with TryOnly set the smart, chance and sacrifice checks are
        /// skipped too.
        /// </summary>
        public void TryFire(int i)
        {
            if(!Has("ab"+i)) return;
            timers[i]=0f;
            DoAction(i);
        }

        // --- Natural timing -----------------------------------------------------------
        internal bool NaturalOn()
        {
            // Natural timing is off while the unit is possessed. Otherwise the slot timing setting
            // forces it on (1) or off (2), and any other value defers to the blueprint's natural
            // flag or the global NaturalAbilities hook.
            if(bp==null || (unit!=null && MC_PossessKeys.IsPossessed(unit))) return false;
            int timing=MC_UnitPowerStore.I(bp,"powerset.timing");
            if(timing==1) return true;
            if(timing==2) return false;
            return MC_UnitPowerStore.B(bp,"powerset.natural") || MC_CombatHooks.On(MC_CombatHooks.NaturalAbilities,false);
        }

        // 0 never held back, 1 on a timer of its own, 2 reactions, 3 everything else.
        static int NaturalKind(int trigger)
        {
            // Sorts triggers into natural-timing groups by id. Trigger 3 is the one OnDie fires,
            // and 61–65 are the key and possession triggers handled in NewTrigger. Kind 0 ignores
            // the quiet window, kind 1 is the trigger-0 timer, kind 2 gets a random delay once
            // ready, and kind 3 only needs 0.15 s spacing.
            switch(trigger)
            {
                case 3: case 25: case 41: case 61: case 62: case 63: case 64: case 65: case 78: case 83: case 85:
                    return 0;
                case 0:
                    return 1;
                case 2: case 9: case 11: case 13: case 14: case 17: case 18: case 50: case 51: case 55: case 59: case 69: case 76:
                    return 2;
                default:
                    return 3;
            }
        }

        bool NaturalFree(int kind)
        {
            // Kinds 1 and 2 wait out the full 0.7–1.3 s quiet window after any natural cast. Kind
            // 3 only needs 0.15 s since the last one.
            if(kind!=3) return battleTime>=natQuietUntil;
            return battleTime-natLastCast>=0.15f;
        }

        /// <summary>
        /// Natural form of trigger 0. Each cycle rolls a minimum gap of 40–60% of the interval, at
        /// least 1 s (or the whole interval when that is shorter). Past the gap, it rolls each tick
        /// against the remaining interval. For an interval of 10 the gap is 4–6, say 5, and the
        /// mean wait after it is 5 s.
        /// </summary>
        void NaturalEvery(int i, string s, float every, float clock)
        {
            every=Mathf.Max(0.5f,every);
            if(natGap[i]<=0f) natGap[i]=Mathf.Max(Mathf.Min(1f,every),every*UnityEngine.Random.Range(0.4f,0.6f));
            if(timers[i]<natGap[i] || !NaturalChance(i,s,clock,Mathf.Max(0.2f,every-natGap[i]),timers[i]-every)) return;
            // Clearing natGap makes the next cycle roll a new gap, so the rhythm varies from cast
            // to cast.
            timers[i]=0f;
            natGap[i]=0f;
            DoAction(i);
        }

        /// <summary>
        /// Fires with a per-tick chance of 1−exp(−clock×want/meanWait), which gives a mean wait of
        /// meanWait/want. A first test against the largest possible want rejects most ticks
        /// cheaply. The same roll is then compared against the real want, so the result matches a
        /// single roll.
        /// </summary>
        bool NaturalChance(int i, string s, float clock, float meanWait, float overdue)
        {
            float roll=UnityEngine.Random.value;
            // With a clock of 0.2 and meanWait 5, this first cutoff is 1−exp(−0.1), about 9.5%.
            if(roll>=1f-Mathf.Exp(-clock*NatMaxWant/meanWait)) return false;
            float want=NaturalWant(i,s,overdue);
            if(MC_UnitPowerStore.B(bp,s+".ultimate"))
            {
                float mult=want>=1.5f?0.9f:0.3f;
                if(HealthFraction()<0.35f) mult=1.2f;
                DataHandler target=data!=null?data.targetData:null;
                if(target!=null && !target.Dead && target.maxHealth>0f && target.health/target.maxHealth>0.6f) mult*=1.25f;
                want*=mult;
            }
            // Zero or negative want never fires. With a clock of 0.2, meanWait 5 and want 1, the
            // chance is about 3.9% per tick.
            return want>0f && roll<1f-Mathf.Exp(-clock*Mathf.Min(want,NatMaxWant)/meanWait);
        }

        /// <summary>
        /// Adjusts the base want for repeats. The last natural slot gets ×0.35. Targeted actions
        /// named Barrage, Rush or Fury are blocked for 4 s after their own last fire, and otherwise
        /// get ×1.5 with an enemy within 3.5 or ×0.3 without. BigMoves are blocked for 10 s after
        /// any big move. The result is capped at NatMaxWant.
        /// </summary>
        float NaturalWant(int i, string s, float overdue)
        {
            float want=NaturalWantBase(i,s,overdue);
            if(want<=0f) return want;
            if(i==natLastSlot) want*=0.35f;
            AbAction act=MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,s+".action"));
            string name=act==null?"":(act.Name??"");
            if((name.IndexOf("Barrage",StringComparison.OrdinalIgnoreCase)>=0 ||
                name.IndexOf("Rush",StringComparison.OrdinalIgnoreCase)>=0 ||
                name.IndexOf("Fury",StringComparison.OrdinalIgnoreCase)>=0) && act.Aim==AbAim.Target)
            {
                if(battleTime-lastFired[i]<4f) return 0f;
                want*=NearestEnemy(3.5f)!=null?1.5f:0.3f;
            }
            if(BigMoves.Contains(name) && battleTime-natLastBig<10f) return 0f;
            return Mathf.Min(want,NatMaxWant);
        }

        /// <summary>
        /// Scores how useful an action is right now from its catalogue entry. The checks run in
        /// order and the first one that matches decides: a missing action scores 1, an unmet Sande
        /// requirement 0, then WorthIt, retreat, healing, non-offensive actions, area attacks and
        /// targeted movement, and anything else scores 1.
        /// </summary>
        float NaturalWantBase(int i, string s, float overdue)
        {
            AbAction act=MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,s+".action"));
            if(act==null) return 1f;
            if(act.Desc!=null && act.Desc.StartsWith("Needs a running Sandevistan") && !MC_Sande.Running(data)) return 0f;
            string name=act.Name??"";
            string text=(name+" "+act.Desc).ToLowerInvariant();
            float hp=HealthFraction();
            float radius=MC_UnitPowerStore.F(bp,s+".radius");
            // Uses the slot radius when one is set, otherwise the action's own radius, otherwise
            // 6.
            if(radius<=0f) radius=act.Radius>0f?act.Radius:6f;
            string why;
            if(!MC_SlotTools.WorthIt(this,i,out why))
            {
                // Two WorthIt reasons always score 0. Any other failure scores 0.2 only when the
                // slot is more than 6 s overdue and an enemy is within max(8, radius+4), so a
                // long-idle slot still gets an occasional chance.
                if(why=="nobody hurt"||why=="already transformed") return 0f;
                return overdue>6f && NearestEnemy(Mathf.Max(8f,radius+4f))!=null ? 0.2f : 0f;
            }
            if(name.IndexOf("Retreat",StringComparison.OrdinalIgnoreCase)>=0)
                return hp<0.4f || NearestEnemy(3f)!=null ? 2f : 0.3f;
            // Self, around or point actions whose name or description mentions healing or
            // restoring score by the worst health among this unit and allies within max(radius,
            // 8): below 50% gives the maximum, below 80% gives 1.2, otherwise 0.5.
            if((act.Aim==AbAim.Self||act.Aim==AbAim.Around||act.Aim==AbAim.Point) && (text.Contains("heal")||text.Contains("restore")))
            {
                float worst=Mathf.Min(hp,WorstAllyHealth(Mathf.Max(radius,8f)));
                if(worst<0.5f) return NatMaxWant;
                return worst<0.8f?1.2f:0.5f;
            }
            // Actions that are neither aimed at a target or point nor in the Attack or Control
            // category score 1 with an enemy within 25, otherwise 0.25.
            if(!(act.Aim==AbAim.Target||act.Aim==AbAim.Point||act.Category=="Attack"||act.Category=="Control"))
                return NearestEnemy(25f)!=null?1f:0.25f;
            // This is only reached by around-aimed Attack or Control actions. Three or more
            // enemies within radius+1 score 2, two score 1.4, and fewer score 1.
            if(act.Aim==AbAim.Around)
            {
                int n=EnemiesWithin(radius+1f);
                if(n>=3) return 2f;
                return n==2?1.4f:1f;
            }
            // Targeted movement is less useful when already close: 0.4 with an enemy within 3, 1
            // within 6, and 1.5 when no enemy is that near.
            if(act.Category=="Movement" && act.Aim==AbAim.Target)
            {
                if(NearestEnemy(3f)!=null) return 0.4f;
                return NearestEnemy(6f)!=null?1f:1.5f;
            }
            return 1f;
        }

        // --- Slot ticking ----------------------------------------------------------
        void AbilityTick(int i, float dt)
        {
            // Runs one slot for one tick. It reads the trigger and values (swapped for AI ones
            // when needed), scales the cooldown, advances the slot's clocks, checks gates, and
            // then tests the trigger. StackAfter runs at the end of every path that reaches the
            // trigger tests, so charges stay in step.
            string s="ab"+i;
            if(!Has(s)||TryOnly!=0) return;
            int trig=MC_UnitPowerStore.I(bp,s+".trigger");
            float value=MC_UnitPowerStore.F(bp,s+".value");
            float value2=MC_UnitPowerStore.F(bp,s+".value2");
            // A key-triggered slot on an unpossessed unit may swap in its AI trigger and value
            // here, before anything else reads them.
            AiSwap(i,s,ref trig,ref value,ref value2);
            // A missing second value falls back to the catalogue default, but only for triggers
            // that label a second value.
            if(value2<=0f && trig>=0 && trig<MC_AbilityCatalog.Triggers.Length && MC_AbilityCatalog.Triggers[trig].Value2Label!=null)
                value2=MC_AbilityCatalog.Triggers[trig].Value2;
            // Cooldown is at least 0.2 s and drops by 5% per mastery level. A 10 s cooldown at
            // level 3 becomes 8.5 s.
            float cd=Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,s+".cooldown"));
            cd*=1f-0.05f*MasteryLevel(i);
            if(MC_FormKit.Transformed(this))
                cd=Mathf.Max(0.2f,cd*Mathf.Max(0.05f,MC_UnitPowerStore.F(bp,s+".formCd")/100f));
            // A haste of 50 makes timers run 1.5× faster. The factor never goes below 0.1, so
            // timers always advance.
            float haste=Mathf.Max(0.1f,1f+MC_UnitPowerStore.F(bp,"powerset.haste")/100f);
            timers[i]+=dt*haste;
            heat[i]=Mathf.Max(0f,heat[i]-dt/4f);
            bool ready=timers[i]>=cd;
            // For stacking slots, readiness comes from banked charges rather than from the timer.
            ready=StackReady(i,ready,cd,dt);
            // Taken before any fire so StackAfter can tell whether this tick used a charge.
            int usesBefore=uses[i];
            int maxUses=MC_UnitPowerStore.I(bp,s+".maxUses");
            // Sande actions are sorted by MC_SandeAI when its Smart mode is on. Kind 1 with o2 set
            // to 6 is raised to kind 2, which is passed to NpcWants.
            int sande=MC_SandeAI.Smart?MC_SandeAI.Kind(MC_UnitPowerStore.I(bp,s+".action")):0;
            if(sande==1 && MC_UnitPowerStore.I(bp,s+".o2")==6) sande=2;
            // Possessed units drive these slots through SandeKeys instead.
            if(sande!=0 && unit!=null && MC_PossessKeys.IsPossessed(unit)) return;
            // Common gates for every trigger: the first delay in battle seconds, the use limit,
            // the slot's conditions, and ExtraGates (charging, stage, stance, combo window,
            // energy, health cost, ultimate and global cooldown).
            if(battleTime<MC_UnitPowerStore.F(bp,s+".firstDelay") || (maxUses>0 && uses[i]>=maxUses) || !ConditionsMet(s) || !ExtraGates(s,i)) return;

            // Sande slots outside the key triggers skip normal trigger logic. They fire when ready
            // (and, for trigger 1, at or below the health value) if MC_SandeAI agrees.
            if(sande!=0 && trig!=61 && trig!=62 && trig!=63)
            {
                if(ready && (trig!=1 || HealthFraction()*100f<=value) && MC_SandeAI.NpcWants(data,sande==2))
                {
                    timers[i]=0f;
                    DoAction(i);
                }
                StackAfter(i,cd,usesBefore);
                return;
            }

            if(naturalNow)
            {
                int kind=NaturalKind(trig);
                // Kind 0 triggers pass straight through. The others wait out the quiet or spacing
                // window first.
                if(kind!=0 && !NaturalFree(kind)) return;
                if(kind==1)
                {
                    // Natural trigger-0 slots use their value as the average interval, through
                    // NaturalEvery, and skip the switch below.
                    NaturalEvery(i,s,value,dt*haste);
                    StackAfter(i,cd,usesBefore);
                    return;
                }
                // Reactive triggers that are ready still wait a random delay, with mean wait of a
                // quarter of the cooldown clamped to 0.4–3 s. A cooldown of 8 s gives a 2 s mean.
                if(kind==2 && ready) ready=NaturalChance(i,s,dt,Mathf.Clamp(cd*0.25f,0.4f,3f),timers[i]-cd);
                if(trig==4)
                {
                    // Natural start-of-battle slots wait a random 0.5–1.7 s of age, so several
                    // units do not all open at once.
                    if(natStartAt[i]<=0f) natStartAt[i]=0.5f+UnityEngine.Random.Range(0f,1.2f);
                    if(age<natStartAt[i]) return;
                }
            }

            Vector3 pos=data.mainRig.position;
            switch(trig)
            {
                case 0:
                    // Trigger 0 is a plain repeating timer on the slot's value, at least 0.5 s,
                    // and ignores the cooldown.
                    if(timers[i]>=Mathf.Max(0.5f,value)) { timers[i]=0f; DoAction(i); }
                    break;
                case 1:
                    // Fires once when health falls to or below the value percent.
                    if(!usedOnce[i] && HealthFraction()*100f<=value) { usedOnce[i]=true; DoAction(i); }
                    break;
                case 2:
                    // Fires when any enemy is within value, measured flat.
                    if(ready && UnitsNear(data.mainRig.position,value,false,false).Count>0) { timers[i]=0f; DoAction(i); }
                    break;
                case 4:
                    // Fires once after half a second of age.
                    if(!usedOnce[i] && age>0.5f) { usedOnce[i]=true; DoAction(i); }
                    break;
                case 5:
                    // Fires once the damage taken since this slot last fired reaches value (at
                    // least 1), then starts counting again.
                    if(ready && damageTaken[i]>=Mathf.Max(1f,value)) { timers[i]=0f; damageTaken[i]=0f; DoAction(i); }
                    break;
                case 6:
                    // Counts kills from TrackEvents. It does not wait for the cooldown.
                    if(kills[i]>=Mathf.Max(1,Mathf.RoundToInt(value))) { kills[i]=0; DoAction(i); }
                    break;
                case 7:
                    if(ready)
                    {
                        foreach(var died in alliesDied)
                        {
                            // Fires if any ally died within value this tick.
                            if((died.Key-data.mainRig.position).magnitude<=value) { timers[i]=0f; DoAction(i); break; }
                        }
                    }
                    break;
                case 8:
                    // Counts attacks from OnAttack and does not wait for the cooldown.
                    if(attacks[i]>=Mathf.Max(1,Mathf.RoundToInt(value))) { attacks[i]=0; DoAction(i); }
                    break;
                case 9:
                    // Fires when at least value enemies are within 5.
                    if(ready && UnitsNear(data.mainRig.position,5f,false,false).Count>=Mathf.Max(1,Mathf.RoundToInt(value))) { timers[i]=0f; DoAction(i); }
                    break;
                case 10:
                    // Fires once at the random battle time rolled in Init.
                    if(!usedOnce[i] && battleTime>=randomAt[i]) { usedOnce[i]=true; DoAction(i); }
                    break;
                case 11:
                    // Fires while health is above the value percent.
                    if(ready && HealthFraction()*100f>value) { timers[i]=0f; DoAction(i); }
                    break;
                case 12:
                    // Fires on a single tick that took at least value percent of max health.
                    if(ready && lastHitPercent>=Mathf.Max(1f,value)) { timers[i]=0f; DoAction(i); }
                    break;
                case 13:
                    if(ready)
                    {
                        // Fires when an ally within value2 is below value percent health.
                        foreach(var ally in UnitsNear(pos,value2,true,false))
                        {
                            if(ally.health/Mathf.Max(1f,ally.maxHealth)*100f<value) { timers[i]=0f; DoAction(i); break; }
                        }
                    }
                    break;
                case 14:
                    // Fires when at least value enemies are within value2.
                    if(ready && UnitsNear(pos,value2,false,false).Count>=Mathf.Max(1,Mathf.RoundToInt(value))) { timers[i]=0f; DoAction(i); }
                    break;
                case 15:
                    // Fires once, after the first second, when this team has value or fewer living
                    // units, itself included.
                    if(!usedOnce[i] && battleTime>1f && CountAlive(true)<=value) { usedOnce[i]=true; DoAction(i); }
                    break;
                case 16:
                    // Same as trigger 15 but counting enemies.
                    if(!usedOnce[i] && battleTime>1f && CountAlive(false)<=value) { usedOnce[i]=true; DoAction(i); }
                    break;
                case 17:
                    // Fires when enemies remain but none is within value, for closing the gap.
                    if(ready && CountAlive(false)>0 && NearestEnemy(value)==null) { timers[i]=0f; DoAction(i); }
                    break;
                case 18:
                    if(ready)
                    {
                        foreach(var big in UnitsNear(pos,value2,false,false))
                        {
                            // Fires when an enemy within value2 has max health of at least value.
                            if(big.maxHealth>=value) { timers[i]=0f; DoAction(i); break; }
                        }
                    }
                    break;
                case 19:
                    if(ready)
                    {
                        foreach(var shooter in UnitsNear(pos,value,false,false))
                        {
                            // Fires when a ranged enemy within value targets this unit and faces
                            // it. A flat dot product above 0.92 means within about 23° of pointing
                            // straight at it.
                            Vector3 toMe=pos-shooter.mainRig.position;
                            if(IsRanged(shooter) && shooter.targetData==data && toMe.magnitude<=Mathf.Max(1f,value) &&
                               Vector3.Dot(MC_AnimeKit.Flat(shooter.mainRig.transform.forward),MC_AnimeKit.Flat(toMe).normalized)>0.92f)
                            {
                                timers[i]=0f; DoAction(i); break;
                            }
                        }
                    }
                    break;
                case 20:
                    // Fires after value seconds of being still (at least 0.2), then resets.
                    if(stillFor[i]>=Mathf.Max(0.2f,value)) { stillFor[i]=0f; DoAction(i); }
                    break;
                case 21:
                    // Fires after covering value units of horizontal distance (at least 1), then
                    // resets.
                    if(ranFor[i]>=Mathf.Max(1f,value)) { ranFor[i]=0f; DoAction(i); }
                    break;
                case 22:
                    if(ready)
                    {
                        int hits=0;
                        // Counts damage-dealing ticks in the last value2 seconds. Firing clears
                        // the shared hitTimes list, which also restarts the count for any other
                        // slot using this trigger.
                        foreach(float at in hitTimes) if(battleTime-at<=Mathf.Max(0.2f,value2)) hits++;
                        if(hits>=Mathf.Max(1,Mathf.RoundToInt(value))) { timers[i]=0f; hitTimes.Clear(); DoAction(i); }
                    }
                    break;
                case 23:
                    if(ready)
                    {
                        foreach(var use in RecentUses)
                        {
                            // Fires when another unit on this team used any slot within 0.5 s and
                            // within value.
                            MC_UnitPowers other=use.Key;
                            if(other!=null && other!=this && Time.time-use.Value<0.5f && other.data!=null && other.data.team==data.team &&
                               other.data.mainRig!=null && (other.data.mainRig.position-pos).magnitude<=value)
                            {
                                timers[i]=0f; DoAction(i); break;
                            }
                        }
                    }
                    break;
                case 24:
                    // Fires when the rig's up axis is more than 65° from vertical.
                    if(ready && Vector3.Angle(data.mainRig.transform.up,Vector3.up)>65f) { timers[i]=0f; DoAction(i); }
                    break;
                case 25:
                    // Fires once when battle time reaches value.
                    if(!usedOnce[i] && battleTime>=value) { usedOnce[i]=true; DoAction(i); }
                    break;
                case 26:
                case 27:
                {
                    int[] guards=trig==26?blocksSeen:parriesSeen;
                    // Fires after value blocks or parries reported through NoteGuard, then clears
                    // that slot's count.
                    if(ready && guards[i]>=Mathf.Max(1,Mathf.RoundToInt(value))) { guards[i]=0; timers[i]=0f; DoAction(i); }
                    break;
                }
                default:
                    // Triggers from 28 up are handled in NewTrigger. Trigger 3 matches no case
                    // here and is only fired from OnDie.
                    if(trig>=28) NewTrigger(i,trig,value,value2,ready);
                    break;
            }
            // Runs even when nothing fired, so a slot with charges left keeps its timer at the
            // cooldown.
            StackAfter(i,cd,usesBefore);
        }

        // --- Possessed units with Sandevistan abilities --------------------------
        void SandeKeys()
        {
            // Polls key input for Sande slots, only while this unit is possessed and Smart mode is
            // on. All other slots use triggers 61–63 in NewTrigger.
            if(!MC_SandeAI.Smart || unit==null || TryOnly!=0 || !MC_PossessKeys.IsPossessed(unit)) return;
            for(int i=1;i<=32;i++)
            {
                string s="ab"+i;
                if(Has(s) && MC_SandeAI.Kind(MC_UnitPowerStore.I(bp,s+".action"))!=0)
                    SandePlayer(i,s,MC_UnitPowerStore.I(bp,s+".trigger"));
            }
        }

        void SandePlayer(int i, string s, int trigger)
        {
            int key=MC_SandeAI.KeyOf(bp,s,trigger);
            bool running=MC_Sande.Running(data);
            // A slot not polled for over 0.3 s is stale, for example just after possession starts.
            // Its press counter is then resynced so presses made earlier do not fire.
            bool stale=Time.time-sandeSeen[i]>0.3f;
            sandeSeen[i]=Time.time;
            // Trigger 63 is hold-to-run: it starts while the key is held and stops when it is
            // released.
            if(trigger==63)
            {
                bool held=MC_PossessKeys.Held(key);
                if(held && !running && !stale) { SandeStart(i,s); return; }
                if(!held && running) MC_SandeAI.Stop(data);
                return;
            }
            if(stale) { seen[i]=MC_PossessKeys.Presses[key]; return; }
            // Every other trigger toggles: each new press either stops a running effect or starts
            // one.
            if(!Every(i,MC_PossessKeys.Presses[key],1f)) return;
            if(running) { MC_SandeAI.Stop(data); return; }
            SandeStart(i,s);
        }

        void SandeStart(int i, string s)
        {
            // Only ExtraGates is checked here, so a player start skips the slot's conditions,
            // trigger and firstDelay.
            if(!MC_SandeAI.PlayerMayStart(data) || !ExtraGates(s,i)) return;
            timers[i]=0f;
            DoAction(i);
        }

        bool ExtraGates(string s, int i)
        {
            // No slot may start while another is charging.
            if(chargingSlot!=0) return false;
            int needStage=MC_UnitPowerStore.I(bp,s+".needsStage");
            // Uses the higher of this unit's stage and the MC_MobRage stage.
            if(needStage>0 && Mathf.Max(stage,MC_MobRage.StageOf(data))<needStage) return false;
            int needStance=MC_UnitPowerStore.I(bp,s+".needsStance");
            if(needStance>0 && stance!=needStance) return false;
            int after=MC_UnitPowerStore.I(bp,s+".comboAfter");
            // A comboAfter slot may only fire within comboWindow seconds (at least 0.2) of the
            // named slot's last fire, and never after itself.
            if(after>0 && after<=32 &&
               (after==i || battleTime-lastFired[after]>Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,s+".comboWindow")))) return false;
            if(energy<MC_UnitPowerStore.F(bp,s+".energy")) return false;
            float hpCost=MC_UnitPowerStore.F(bp,s+".hpCost");
            // Health must stay more than 1 point above the cost, so an hpCost of 30 needs above
            // 31% health.
            if(hpCost>0f && HealthFraction()*100f<=hpCost+1f) return false;
            if(MC_UnitPowerStore.B(bp,s+".ultimate") && ult<100f) return false;
            // The global cooldown counts from the last shot of any slot.
            if(!GlobalCooldownOk()) return false;
            return true;
        }

        // A fire that could not go off gets its wait back.
        void Refund(int i)
        {
            // Gives the timer back to 0.3 s before ready, so the slot tries again soon instead of
            // waiting a whole cooldown. One-shot triggers other than on-death are re-armed.
            string s="ab"+i;
            int trig=MC_UnitPowerStore.I(bp,s+".trigger");
            float wait=trig==0?Mathf.Max(0.5f,MC_UnitPowerStore.F(bp,s+".value")):Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,s+".cooldown"));
            timers[i]=Mathf.Max(timers[i],wait-0.3f);
            if(trig!=3) usedOnce[i]=false;
        }

        /// <summary>
        /// The one path every fire takes. It checks blockers (domain burnout, time stop, clone
        /// rules, smart check, chance, sacrifice) and returns early on any of them. It then pays
        /// costs, records the use, queues chains or follow-ups, and starts the charge or fire
        /// stage.
        /// </summary>
        void DoAction(int i)
        {
            // A burned-out unit gets its domain abilities refunded rather than fired.
            if(MC_DomainRules.BurnedOut(data) && MC_DomainRules.IsDomainAbility(MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,"ab"+i+".action"))))
            {
                Refund(i);
                return;
            }
            // A frozen unit can only act while a time stop is active and the action is a speed
            // ability, which marks it as breaking free.
            if(MC_TimeStop.IsFrozen(data) && !data.Dead)
            {
                AbAction frozenAct=MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,"ab"+i+".action"));
                if(MC_TimeStop.Active.Count==0 || !MC_Speedster.IsSpeedAbility(frozenAct)) { Refund(i); return; }
                MC_Speedster.MarkBreaking(data);
            }
            string s="ab"+i;
            // Clones and no-repeat copies never run Clone actions, so copies cannot spawn more
            // copies.
            if((GetComponent<MC_IsClone>()!=null || noRepeat) &&
               MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,s+".action")).Name.Contains("Clone")) return;
            int trig=MC_UnitPowerStore.I(bp,s+".trigger");
            string why;
            // Smart slots ask WorthIt first. A poor moment moves the timer to 0.5 s before ready,
            // so it checks again shortly. On-death and key triggers skip this.
            if(TryOnly==0 && MC_UnitPowerStore.B(bp,s+".smart") && trig!=3 && trig!=61 && trig!=62 && trig!=63 && !data.Dead &&
               !MC_SlotTools.WorthIt(this,i,out why))
            {
                float wait=Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,s+".cooldown"));
                // For trigger 0 the wait is the larger of cooldown and interval.
                if(trig==0) wait=Mathf.Max(wait,MC_UnitPowerStore.F(bp,s+".value"));
                timers[i]=Mathf.Max(timers[i],wait-0.5f);
                return;
            }
            // The chance roll comes before the sacrifice, so a failed roll costs nothing.
            if(TryOnly==0 && (!RollChance(i,s) || !PaySacrifice(s))) return;
            uses[i]++;
            // Energy is floored at 0, since TryFire can reach here without the energy gate.
            energy=Mathf.Max(0f,energy-MC_UnitPowerStore.F(bp,s+".energy"));
            if(MC_UnitPowerStore.B(bp,s+".ultimate")) ult=0f;
            lastFired[i]=battleTime;
            // Natural bookkeeping: this slot's weight drops next time, big moves are blocked for
            // 10 s, and kinds 1 and 2 go quiet for 0.7–1.3 s.
            if(naturalNow)
            {
                natLastCast=battleTime;
                natLastSlot=i;
                AbAction act=MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,s+".action"));
                if(act!=null && BigMoves.Contains(act.Name??"")) natLastBig=battleTime;
                natQuietUntil=battleTime+UnityEngine.Random.Range(0.7f,1.3f);
            }
            float hpCost=MC_UnitPowerStore.F(bp,s+".hpCost");
            if(hpCost>0f)
            {
                // The cost is a percent of max health, so 20% of 500 takes 100. Health never drops
                // below 1.
                data.health=Mathf.Max(1f,data.health-data.maxHealth*hpCost/100f);
                MC_Vfx.Burst(data.mainRig.position,new Color(0.7f,0f,0.05f),25,4f,0.2f,0.5f,1f,0.2f);
            }
            // A shareCd of 1 resets every other slot's timer, and a shareCd of n+1 resets only
            // slot n. For example, 5 resets slot 4.
            int shareCd=MC_UnitPowerStore.I(bp,s+".shareCd");
            for(int k=1;k<=32;k++)
                if(k!=i && (shareCd==1 || shareCd==k+1)) timers[k]=0f;
            // The shared history is capped at 40 entries by dropping the oldest.
            SlotUses.Add(new KeyValuePair<MC_UnitPowers,int>(this,i));
            SlotUseTimes[this]=Time.time;
            if(SlotUses.Count>40) SlotUses.RemoveAt(0);
            // An explicit chainTo slot takes precedence. Only with no chain set can natural timing
            // start an automatic follow-up.
            int chainTo=MC_UnitPowerStore.I(bp,s+".chainTo");
            if(chainTo>0 && chainTo!=i && chainTo<=32 && Has("ab"+chainTo))
                StartCoroutine(ChainLater(chainTo,Mathf.Max(0f,MC_UnitPowerStore.F(bp,s+".chainDelay")),1,i));
            else if(chainTo==0 && naturalNow && TryOnly==0 && MC_Mech2Cfg.On(MC_Mech2Cfg.AutoFollowUps))
                StartCoroutine(AutoFollowUp(i));
            RecentUses.Add(new KeyValuePair<MC_UnitPowers,float>(this,Time.time));
            // Also removes entries whose instance was destroyed.
            RecentUses.RemoveAll(kv=>kv.Key==null||Time.time-kv.Value>2f);
            // A dead caster, as with on-death slots, fires at once with no charge, cast or
            // repeats.
            if(data.Dead) { FireSlot(i,1f); return; }
            float charge=MC_UnitPowerStore.F(bp,s+".charge");
            if(charge>0f) { StartCoroutine(ChargeThenFire(i,charge)); return; }
            FireWithMechanics(i,1f);
        }

        /// <summary>
        /// Fires a chained slot after a delay. The chainIf and chainCd rules are read from the
        /// source slot. The chain continues from the fired slot's own chainTo, up to depth 6.
        /// Chained fires call FireSlot directly, so they skip DoAction's gates and costs.
        /// </summary>
        System.Collections.IEnumerator ChainLater(int i, float delay, int depth, int from)
        {
            float since=Time.time;
            // A damage baseline taken at chain start, so chainIf=1 can tell whether the source
            // actually hit.
            float dealt0=unit!=null?unit.damageDealt:0f;
            string src="ab"+from;
            int onlyIfHit=from>0 && bp!=null?MC_UnitPowerStore.I(bp,src+".chainIf"):0;
            int cdWay=from>0 && bp!=null?MC_UnitPowerStore.I(bp,src+".chainCd"):0;
            yield return new WaitForSeconds(delay);
            // Waits up to 1.5 s for dealt damage to rise, and drops the chain if it never does.
            if(onlyIfHit==1)
            {
                float until=Time.time+1.5f;
                while((unit==null||unit.damageDealt<=dealt0) && Time.time<until && data!=null && !data.Dead) yield return null;
                if(unit==null||unit.damageDealt<=dealt0) yield break;
            }
            if(data==null||data.Dead||!Has("ab"+i)||M2ChainBroken(since,"CHAIN BROKEN")) yield break;
            // With chainCd 1 the chain skips a slot still cooling. With 2 it resets that slot's
            // timer. Any other value leaves the timer alone.
            if(cdWay==1 && SlotCooling(i)) yield break;
            lastFired[i]=battleTime;
            uses[i]++;
            if(cdWay==2) timers[i]=0f;
            FireSlot(i,1f);
            int next=MC_UnitPowerStore.I(bp,"ab"+i+".chainTo");
            // depth starts at 1 and only goes deeper while under 6, so one fire can chain at most
            // six more.
            if(depth<6 && next>0 && next!=i && next<=32 && Has("ab"+next))
                StartCoroutine(ChainLater(next,Mathf.Max(0f,MC_UnitPowerStore.F(bp,"ab"+i+".chainDelay")),depth+1,i));
        }

        // After a natural fire that lands, another ready slot may follow it up.
        System.Collections.IEnumerator AutoFollowUp(int from)
        {
            // Waits 0.35–0.6 s and then up to 1.5 s more for damage dealt to rise. Only if it does
            // is another slot picked.
            float since=Time.time;
            float dealt0=unit!=null?unit.damageDealt:0f;
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.35f,0.6f));
            float until=Time.time+1.5f;
            while((unit==null||unit.damageDealt<=dealt0) && Time.time<until && data!=null && !data.Dead) yield return null;
            if(unit==null||unit.damageDealt<=dealt0||data==null||data.Dead||M2ChainBroken(since,"CHAIN BROKEN")) yield break;
            int pick=0;
            float total=0f;
            // Candidates are enabled trigger-0 slots that are not ultimate, not cooling, not Clone
            // actions and not the source slot.
            for(int k=1;k<=32;k++)
            {
                string s="ab"+k;
                if(k==from || !Has(s) || MC_UnitPowerStore.I(bp,s+".trigger")!=0 || MC_UnitPowerStore.B(bp,s+".ultimate") || SlotCooling(k) ||
                   MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,s+".action")).Name.Contains("Clone")) continue;
                float want=NaturalWant(k,s,0f);
                // Weights under 0.3 are too low to follow up with.
                if(want<0.3f) continue;
                total+=want;
                // Each candidate replaces the pick with probability want/total, so the final
                // choice is proportional to want. With weights 1 and 2, the second wins 2/3 of the
                // time.
                if(UnityEngine.Random.value*total<want) pick=k;
            }
            if(pick==0) yield break;
            lastFired[pick]=battleTime;
            uses[pick]++;
            timers[pick]=0f;
            FireSlot(pick,1f);
        }

        internal bool SlotCooling(int i)
        {
            // Slots outside 1–32 and a missing blueprint never count as cooling.
            if(bp==null || i<=0 || i>32) return false;
            string s="ab"+i;
            int trig=MC_UnitPowerStore.I(bp,s+".trigger");
            // Trigger-0 slots cool on their interval. Other triggers cool only if the catalogue
            // says they use a cooldown.
            if(trig==0) return timers[i]<Mathf.Max(0.5f,MC_UnitPowerStore.F(bp,s+".value"));
            return MC_AbilityCatalog.Trigger(trig).HasCooldown
                && timers[i]<Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,s+".cooldown"));
        }

        /// <summary>
        /// Scales power, then shows and fires the action. The order is overheat, growth from uses,
        /// mastery, and doubling for a team partner, all multiplied together before
        /// MC_AbilityKit.Fire.
        /// </summary>
        void FireSlot(int i, float power)
        {
            string s="ab"+i;
            AbAction act=MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,s+".action"));
            float overheat=Mathf.Max(0f,MC_UnitPowerStore.F(bp,s+".overheat"));
            if(overheat>0f)
            {
                // Each heat point removes overheat percent. At 25% with heat 2 the shot gets ×0.5,
                // with a floor of ×0.15. Heat is read before this shot adds its own point.
                float mult=Mathf.Max(0.15f,1f-heat[i]*overheat/100f);
                power*=mult;
                heat[i]++;
                if(mult<0.6f)
                {
                    MC_FloatText.Show(data.mainRig.transform,"OVERHEATED",new Color(1f,0.45f,0.1f));
                    MC_Vfx.Burst(data.mainRig.position,new Color(0.5f,0.5f,0.5f),20,2f,0.4f,0.8f,-0.3f,0.3f);
                }
            }
            // Marks the unit's activity for at least 1 s, which other units' Activity checks read.
            MC_Activity.Mark(data,act,Mathf.Max(1f,MC_UnitPowerStore.F(bp,s+".duration")));
            MC_BattleLog.Fired(unit,act.Name);
            Color col=MC_PFx.ToColor(MC_UnitPowerStore.V(bp,s+".colour"),1f);
            // Growth adds its percent per earlier use. A growth of 10 on the third use gives ×1.2.
            power*=1f+Mathf.Max(0f,MC_UnitPowerStore.F(bp,s+".growth"))*Mathf.Max(0,uses[i]-1)/100f;
            int mastery=MasteryLevel(i);
            if(mastery>0)
            {
                // Each mastery level adds 8%, so level 5 gives ×1.4.
                power*=1f+0.08f*mastery;
                if(mastery!=lastMastery[i])
                {
                    lastMastery[i]=mastery;
                    MC_FloatText.Show(data.mainRig.transform,"MASTERY Lv"+mastery,new Color(0.6f,1f,0.7f));
                }
            }
            string title=act.Name;
            // A team slot doubles power and renames the banner when an ally within 6 has the same
            // action. The partner does not fire itself.
            if(MC_UnitPowerStore.B(bp,s+".team"))
            {
                MC_UnitPowers partner=TeamPartner(MC_UnitPowerStore.I(bp,s+".action"));
                if(partner!=null)
                {
                    power*=2f;
                    title="COMBINED "+act.Name;
                    MC_Vfx.Lightning(data.mainRig.position,partner.data.mainRig.position,col,0.15f,0.6f,14,0.4f);
                    MC_Vfx.Burst(partner.data.mainRig.position,col,60,6f,0.35f,0.6f,0.3f,0.2f);
                }
            }
            // Cinematic effects only apply to ultimate slots when the powerset enables them.
            bool cinematic=MC_UnitPowerStore.B(bp,s+".ultimate") && MC_UnitPowerStore.B(bp,"powerset.cinematic");
            // The banner shows when asked for, for cinematic ultimates, or for combined attacks.
            if(MC_UnitPowerStore.B(bp,s+".banner") || cinematic || title!=act.Name) MC_Banner.Show(title,col);
            if(cinematic)
            {
                MC_Vfx.SlowMo(0.35f,0.7f);
                MC_CamShake.FovPunch(10f,0.6f);
            }
            MC_AbilityKit.Fire(this,i,false,power,null);
        }

        // An ally nearby with the same action, for combined attacks.
        MC_UnitPowers TeamPartner(int action)
        {
            // Returns the first live ally in Active within 6 units that has any enabled slot with
            // the same action id.
            foreach(var other in Active)
            {
                if(other==null||other==this||other.data==null||other.data.Dead||other.data.team!=data.team||other.bp==null||other.data.mainRig==null) continue;
                if((other.data.mainRig.position-data.mainRig.position).magnitude>6f) continue;
                for(int k=1;k<=32;k++)
                    if(other.Has("ab"+k) && MC_UnitPowerStore.I(other.bp,"ab"+k+".action")==action) return other;
            }
            return null;
        }

        /// <summary>
        /// A dodge moves the unit 1.6 units to a random side, across its facing, with ghost,
        /// streak, ribbon, shockwave and sound effects. The dodge text drifts toward the side of
        /// the screen the step went.
        /// </summary>
        void SideStep()
        {
            NoteDodge();
            float side=UnityEngine.Random.value<0.5f?-1f:1f;
            Vector3 step=Vector3.Cross(Vector3.up,data.mainRig.transform.forward).normalized*1.6f*side;
            Vector3 from=data.mainRig.position;
            Color col=new Color(0.85f,0.9f,1f);
            MC_FxPlus.GhostUnit(data.unit,Vector3.zero,new Color(col.r,col.g,col.b,0.5f),0.35f);
            MC_UnitOps.Teleport(data,step);
            MC_FxPlus.Streaks(Vector3.Lerp(from,data.mainRig.position,0.5f),col,14,6f,0.2f,0.05f,0f);
            MC_FxRework.Ribbon(new[]{from,Vector3.Lerp(from,data.mainRig.position,0.5f)+Vector3.up*0.15f,data.mainRig.position},
                new Color(col.r,col.g,col.b,0.55f),0.5f,0.25f);
            MC_FxPlus.Shockwave(MC_PFx.Ground(data.mainRig.position),0.2f,1.2f,new Color(0.75f,0.7f,0.6f,0.5f),0.25f);
            MC_Feel.PlayWords("dodge",new[]{"whoosh","swish","swoosh","woosh"},from,0.6f,1.3f);
            Camera cam=MC_CombatHud.Cam();
            // Uses the camera's right axis so the text matches what the player sees, and falls
            // back to the random side when there is no camera.
            float dir=cam!=null?Mathf.Sign(Vector3.Dot(step,cam.transform.right)):side;
            MC_FloatText.ShowDodge(data.mainRig.transform,col,dir);
        }

        /// <summary>
        /// Pushes every frame for 0.3 s, at twice the strength along dir plus a small lift. It
        /// stops early if the unit dies.
        /// </summary>
        internal System.Collections.IEnumerator Dash(Vector3 dir, float strength)
        {
            float t=0f;
            while(t<0.3f && data!=null && !data.Dead)
            {
                MC_PFx.Push(data,dir*strength*2f+Vector3.up*3f);
                t+=Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Grows over 0.6 s, holds for duration, then shrinks over 0.6 s if still alive. The giant
        /// flag is set throughout, so other scaling leaves the unit alone.
        /// </summary>
        internal System.Collections.IEnumerator Giant(float scale, float duration)
        {
            MC_ScaleSync.Ensure(unit);
            giant=true;
            Vector3 start=transform.localScale;
            Vector3 big=start*scale;
            MC_PFx.Pulse(MC_PFx.Ground(data.mainRig.position),0.5f,3f*scale,new Color(1f,0.8f,0.3f,0.9f),0.2f,0.6f);
            float t=0f;
            while(t<0.6f)
            {
                transform.localScale=Vector3.Lerp(start,big,t/0.6f);
                yield return null;
                t+=Time.deltaTime;
            }
            transform.localScale=big;
            yield return new WaitForSeconds(duration);
            if(data!=null && !data.Dead)
            {
                t=0f;
                while(t<0.6f)
                {
                    transform.localScale=Vector3.Lerp(big,start,t/0.6f);
                    yield return null;
                    t+=Time.deltaTime;
                }
                transform.localScale=start;
            }
            giant=false;
        }

        /// <summary>
        /// Hides all renderers and applies an "invisible" buff for duration, then shows them again
        /// if the unit still exists.
        /// </summary>
        internal System.Collections.IEnumerator Invisible(float duration, Color colour)
        {
            MC_PFx.Pulse(data.mainRig.position,1.5f,0.1f,colour,0.08f,0.4f);
            // Refreshes the unit's renderer list before hiding, so renderers added since spawn are
            // hidden as well.
            unit.GetAllRenderers();
            unit.ShowRenderers(false);
            MC_TimedBuff.For(data)?.Set("invisible",1.15f,0f,0.25f,duration);
            yield return new WaitForSeconds(duration);
            if(unit!=null)
            {
                unit.ShowRenderers(true);
                if(data!=null && data.mainRig!=null) MC_PFx.Pulse(data.mainRig.position,0.1f,1.5f,colour,0.08f,0.4f);
            }
        }

        internal System.Collections.IEnumerator RagePulses(float duration, Color colour)
        {
            float t=0f;
            // One ground pulse every 0.5 s until duration passes or the unit dies.
            while(t<duration && data!=null && !data.Dead)
            {
                MC_PFx.Pulse(MC_PFx.Ground(data.mainRig.position),0.3f,1.6f,colour,0.08f,0.4f);
                yield return new WaitForSeconds(0.5f);
                t+=0.5f;
            }
        }

        // --- Summons -------------------------------------------------------------
        internal void Summon(string unitId, int count, Vector3 pos, Color colour)
        {
            // Spawns up to count units, capped at 1–10 and at MaxSummons minus live summons. With
            // 6 alive and a count of 5, only 2 appear. Nothing spawns once all enemies are gone.
            UnitBlueprint what=MC_UnitPowerStore.UnitById(unitId);
            if(what==null) return;
            summoned.RemoveAll(d=>d==null||!MC_PFx.Alive(d));
            count=Mathf.Min(Mathf.Clamp(count,1,10),MaxSummons-summoned.Count);
            if(count<=0 || !EnemiesLeft()) return;
            SpawnUnits(what,count,pos,1f,-1f,summoned);
            MC_PFx.Pulse(MC_PFx.Ground(pos),0.2f,2.5f,colour,0.12f,0.5f);
        }

        internal void SummonCopies(UnitBlueprint what, int count, Vector3 pos, float healthPercent, Color colour, float poofAfter=0f, float size=1f)
        {
            summoned.RemoveAll(d=>d==null||!MC_PFx.Alive(d));
            // Also counts the whole summon family, so summons of summons cannot grow a line past
            // MaxSummons.
            count=Mathf.Min(Mathf.Clamp(count,1,10),MaxSummons-Mathf.Max(summoned.Count,FamilySize(FamilyTop(data))));
            if(count<=0 || !EnemiesLeft()) return;
            int first=summoned.Count;
            SpawnUnits(what,count,pos,size,healthPercent,summoned);
            MC_PFx.Pulse(MC_PFx.Ground(pos),0.2f,2.5f,colour,0.12f,0.5f);
            // Copies with a poof time get an MC_IsClone timer, unless they already have one. Only
            // the units added by this call are marked.
            if(poofAfter>0f)
            {
                for(int k=first;k<summoned.Count;k++)
                {
                    if(summoned[k]!=null && summoned[k].unit!=null && summoned[k].unit.GetComponent<MC_IsClone>()==null)
                        summoned[k].unit.gameObject.AddComponent<MC_IsClone>().until=Time.time+poofAfter;
                }
            }
        }

        // The first summoner up the line.
        static DataHandler FamilyTop(DataHandler d)
        {
            // Follows SummonerOf upward to the root summoner. The 32-step cap ends the walk on a
            // cycle. The object casts compare references directly rather than through Unity's
            // overloaded equality, so entries for destroyed units still resolve.
            DataHandler up;
            for(int n=0;n<32 && (object)d!=null;n++)
            {
                if(!SummonerOf.TryGetValue(d,out up) || (object)up==null || (object)up==(object)d) break;
                d=up;
            }
            return d;
        }

        static int FamilySize(DataHandler top)
        {
            // Counts living units whose root is top, not counting top itself.
            if((object)top==null) return 0;
            int n=0;
            foreach(var kv in SummonerOf)
                if(kv.Key!=null && (object)kv.Key!=(object)top && MC_PFx.Alive(kv.Key) && (object)FamilyTop(kv.Key)==(object)top) n++;
            return n;
        }

        bool EnemiesLeft()
        {
            foreach(var d in MC_PFx.Units())
                if(d.team!=data.team && MC_PFx.Alive(d)) return true;
            return false;
        }

        /// <summary>
        /// Spawns count units of the blueprint at the ground point, facing this unit's flat
        /// forward. Several units spread within 1.5 units. Spawned units join this unit's team.
        /// Tracked spawns are added to the list and SummonerOf. The first spawn that throws stops
        /// the remaining ones.
        /// </summary>
        void SpawnUnits(UnitBlueprint what, int count, Vector3 pos, float size, float healthPercent, List<DataHandler> track=null)
        {
            Vector3 ground=MC_PFx.Ground(pos);
            Vector3 fwd=transform.forward;
            fwd.y=0f;
            // A forward pointing straight up or down has no flat direction, so world forward is
            // used.
            if(fwd.sqrMagnitude<0.01f) fwd=Vector3.forward;
            for(int k=0;k<count;k++)
            {
                Vector2 off=count>1?UnityEngine.Random.insideUnitCircle*1.5f:Vector2.zero;
                MC_Feel.Portal(ground+new Vector3(off.x,0f,off.y),new Color(0.65f,0.4f,1f),1.4f*Mathf.Max(0.6f,size));
                try
                {
                    GameObject[] spawned=what.Spawn(ground+new Vector3(off.x,0.1f,off.y),Quaternion.LookRotation(fwd),data.team,size,default(UnitPoolInfo?));
                    if(spawned==null||spawned.Length==0||spawned[0]==null) continue;
                    // Copies of this unit's own blueprint are marked, so their Clone actions and
                    // death effects do not repeat.
                    if(what==bp) spawned[0].AddComponent<MC_NoRepeatPowers>();
                    if(track!=null)
                    {
                        DataHandler dh=spawned[0].GetComponentInChildren<DataHandler>();
                        if(dh!=null)
                        {
                            track.Add(dh);
                            SummonerOf[dh]=data;
                        }
                    }
                    // Health is set a couple of frames later by SetHealthLater.
                    if(healthPercent>0f) StartCoroutine(SetHealthLater(spawned[0],healthPercent));
                    MC_PFx.Note("unit spawned");
                }
                catch(Exception e)
                {
                    Debug.LogWarning("UC++ : could not spawn unit: "+e.Message);
                    break;
                }
            }
        }

        static System.Collections.IEnumerator SetHealthLater(GameObject go, float percent)
        {
            // Two frames pass before the health is written. It is then set to percent of max
            // health, never below 1.
            yield return null;
            yield return null;
            Unit u=go!=null?go.GetComponent<Unit>():null;
            if(u!=null && u.data!=null) u.data.health=Mathf.Max(1f,u.data.maxHealth*percent/100f);
        }

        // Shows the radii of the unit's powers in the unit viewer, one at a time.
        void PreviewTick(Vector3 feet)
        {
            // Runs only in the unit viewer, once every 1.6 s of unscaled time. Each call shows the
            // next radius ring in turn: death radius, each enabled slot whose main action uses a
            // radius, then the boss shock radius.
            if(Time.unscaledTime<nextPreview) return;
            nextPreview=Time.unscaledTime+1.6f;
            MCModelViewer viewer=MCModelViewer._instance;
            // Only the model currently shown in the viewer's spawned list previews.
            if(viewer==null || viewer.DisplayModel_SpawnedList==null || !viewer.DisplayModel_SpawnedList.Contains(gameObject)) return;
            var rings=new List<KeyValuePair<float,Color>>();
            if(Has("death"))
                rings.Add(new KeyValuePair<float,Color>(MC_UnitPowerStore.F(bp,"death.radius"),MC_PFx.ToColor(MC_UnitPowerStore.V(bp,"death.colour"),1f)));
            for(int k=1;k<=32;k++)
            {
                if(Has("ab"+k) && MC_AbilityPanel.MainAction(bp,"ab"+k).Uses_(AbUse.Radius))
                    rings.Add(new KeyValuePair<float,Color>(MC_UnitPowerStore.F(bp,"ab"+k+".radius"),MC_PFx.ToColor(MC_UnitPowerStore.V(bp,"ab"+k+".colour"),1f)));
            }
            if(IsBoss)
                rings.Add(new KeyValuePair<float,Color>(MC_UnitPowerStore.F(bp,"boss.shockRadius"),MC_PFx.ToColor(MC_UnitPowerStore.V(bp,"boss.colour"),1f)));
            if(rings.Count==0) return;
            var ring=rings[previewStep++%rings.Count];
            MC_PFx.Pulse(feet,0.2f,Mathf.Max(0.5f,ring.Key),ring.Value,0.15f,1.2f);
        }

        // --- Boss phases ---------------------------------------------------------
        public float PhaseThreshold(int p) { return MC_UnitPowerStore.F(bp,"phase"+p+".healthBelow"); }
        public bool PhaseEnabled(int p) { return MC_UnitPowerStore.B(bp,"phase"+p+".enabled"); }
        public float HealthFractionPublic() { return HealthFraction(); }

        /// <summary>
        /// Enters the next enabled phase whose health threshold has been reached, one phase per
        /// tick. Disabled phases are passed over. The search stops at the first enabled phase still
        /// above its threshold, so phases open in order. With phase 1 at 70 and phase 2 at 40, a
        /// drop from 80% to 30% gives phase 1 on this tick and phase 2 on the next.
        /// </summary>
        void BossTick()
        {
            float pct=HealthFraction()*100f;
            for(int p=phase+1;p<=3;p++)
            {
                if(!PhaseEnabled(p)) continue;
                if(pct>PhaseThreshold(p)) break;
                phase=p;
                StartCoroutine(PhaseChange(p));
                return;
            }
        }

        /// <summary>
        /// Plays one phase change: flash, optional invulnerability, a shockwave that damages and
        /// throws nearby enemies, then the phase's heal, stat buff, aura, tint, weapon,
        /// reinforcements and grow.
        /// </summary>
        System.Collections.IEnumerator PhaseChange(int p)
        {
            string s="phase"+p;
            // The note shows the phase number plus one.
            MC_PFx.Note("boss phase "+(p+1));
            PhaseFlashUntil=Time.unscaledTime+2.5f;
            Color col=MC_PFx.ToColor(MC_UnitPowerStore.V(bp,"boss.colour"),1f);
            Vector3 centre=data.mainRig.position;
            Vector3 ground=MC_PFx.Ground(centre);
            float invuln=Mathf.Max(0f,MC_UnitPowerStore.F(bp,"boss.invulnerable"));
            // Invulnerability is a timed buff lasting boss.invulnerable seconds.
            if(invuln>0f) MC_TimedBuff.For(data)?.Set("boss_invulnerable",1f,0f,1f,invuln);
            float shockRadius=MC_UnitPowerStore.F(bp,"boss.shockRadius");
            float shockDamage=MC_UnitPowerStore.F(bp,"boss.shockDamage");
            MC_PFx.Pulse(ground,0.3f,shockRadius,col,0.35f,0.6f);
            MC_PFx.Pulse(ground,0.3f,shockRadius*0.75f,Color.white,0.15f,0.45f);
            foreach(var enemy in UnitsNear(centre,shockRadius,false,false))
            {
                Vector3 away=enemy.mainRig.position-centre;
                away.y=0f;
                // Damage and knockback point flatly away from the boss.
                MC_PFx.Damage(enemy,shockDamage,away.normalized,unit);
                MC_PFx.Push(enemy,away.normalized*60f+Vector3.up*30f);
            }
            float heal=MC_UnitPowerStore.F(bp,s+".heal");
            if(heal>0f) MC_PFx.Heal(data,data.maxHealth*heal/100f);
            float attack=MC_UnitPowerStore.F(bp,s+".attack")/100f;
            float move=1f+MC_UnitPowerStore.F(bp,s+".move")/100f;
            // A very long duration keeps the phase's move and attack changes for the rest of the
            // battle.
            MC_TimedBuff.For(data)?.Set("boss_phase"+p,move,attack,0f,100000f);
            int aura=MC_UnitPowerStore.I(bp,s+".aura");
            // An aura setting of 1 turns the aura off. Values of 2 and up switch it on with kind
            // value-2 and the phase's strength.
            if(aura==1) auraOverride=1;
            else if(aura>=2)
            {
                auraOverride=aura;
                auraStrengthOverride=MC_UnitPowerStore.F(bp,s+".auraStrength");
            }
            if(MC_UnitPowerStore.B(bp,s+".tint"))
            {
                Color tint=MC_PFx.ToColor(MC_UnitPowerStore.V(bp,s+".tintColour"),1f);
                var block=new MaterialPropertyBlock();
                foreach(var r in GetComponentsInChildren<Renderer>())
                {
                    // Effect renderers (particles, lines, trails) are left untinted.
                    if(r==null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                    r.GetPropertyBlock(block);
                    // Sets _Color through a property block, so materials themselves are not
                    // edited.
                    block.SetColor("_Color",tint);
                    r.SetPropertyBlock(block);
                }
                MC_Vfx.Flash(centre,tint,12f,6f,0.4f);
            }
            GameObject weapon=MC_UnitPowerStore.ItemById(MC_UnitPowerStore.S(bp,s+".weapon"),AssetType.Weapon) as GameObject;
            if(weapon!=null) SwapWeapon(weapon);
            UnitBlueprint add=MC_UnitPowerStore.UnitById(MC_UnitPowerStore.S(bp,s+".unit"));
            // Phase reinforcements pass no tracking list, so they do not count toward MaxSummons
            // or the family.
            if(add!=null) SpawnUnits(add,Mathf.Clamp(MC_UnitPowerStore.I(bp,s+".count"),1,10),centre,1f,-1f,null);
            float grow=MC_UnitPowerStore.F(bp,s+".grow");
            // The grow is a percent (25 means ×1.25, never below ×0.2). It becomes the new
            // baseScale so the health curve scales from it. It is skipped while a Giant effect is
            // running.
            if(Mathf.Abs(grow)>0.01f && !giant)
            {
                Vector3 start=transform.localScale;
                Vector3 end=start*Mathf.Max(0.2f,1f+grow/100f);
                baseScale=end;
                for(float t=0f;t<0.8f;t+=Time.deltaTime)
                {
                    transform.localScale=Vector3.Lerp(start,end,t/0.8f);
                    yield return null;
                }
                transform.localScale=end;
            }
        }

        /// <summary>
        /// Replaces the right-hand weapon: the old one is let go and destroyed after 4 s, and the
        /// new prefab is equipped through the blueprint. Any failure is logged and the old state is
        /// kept.
        /// </summary>
        internal void SwapWeapon(GameObject weaponPrefab)
        {
            try
            {
                WeaponHandler wh=GetComponentInChildren<WeaponHandler>();
                if(wh!=null && wh.rightWeapon!=null)
                {
                    GameObject old=wh.rightWeapon.gameObject;
                    if(unit.holdingHandler!=null) unit.holdingHandler.LetGoOfWeapon(old);
                    Destroy(old,4f);
                }
                bp.SetWeapon(unit,data.team,weaponPrefab,(PropItemData)null,HoldingHandler.HandType.Right,transform.rotation,new List<GameObject>(),false);
                MC_PFx.Note("boss weapon swap");
            }
            catch(Exception e)
            {
                Debug.LogWarning("UC++ : boss weapon swap failed: "+e.Message);
            }
        }

        // --- Death ---------------------------------------------------------------
        void OnDie()
        {
            // Runs once per life (Revived re-arms it). Every on-death slot (trigger 3) is fired
            // with MC_KitRunner.Owner set to this unit, and the previous owner is put back in
            // finally. Afterwards the death effect starts on a new object.
            if(died || bp==null || data==null) return;
            died=true;
            Vector3 pos=data.mainRig!=null?data.mainRig.position:transform.position;
            // died is set before the battle check, so a death outside battle still counts as
            // handled.
            if(!InBattle()) return;
            // Marks this unit as casting while dying for 12 s.
            MC_PFx.DyingCast[data]=Time.time+12f;
            DataHandler prevOwner=MC_KitRunner.Owner;
            MC_KitRunner.Owner=data;
            try
            {
                for(int k=1;k<=32;k++)
                {
                    if(!Has("ab"+k) || MC_UnitPowerStore.I(bp,"ab"+k+".trigger")!=3) continue;
                    // Each on-death slot is guarded alone, so one that fails does not stop the
                    // others.
                    try { DoAction(k); }
                    catch(Exception e) { Debug.LogWarning("UC++ : on-death ability failed: "+e.Message); }
                }
            }
            finally
            {
                MC_KitRunner.Owner=prevOwner;
            }
            // No-repeat copies skip the death effect.
            if(!Has("death") || noRepeat) return;
            var go=new GameObject("MC_DeathEffect");
            go.AddComponent<MC_DeathRunner>().Run(this,pos);
        }

        /// <summary>
        /// Plays the death effect, with settings read at the start. Kind 0 explodes after up to 3
        /// s, kind 1 spawns count units, kind 2 pulses for delay and then spawns one unit at hp
        /// percent, and kind 3 leaves a damage zone. A missing death unit falls back to this unit's
        /// own blueprint.
        /// </summary>
        public System.Collections.IEnumerator DeathRoutine(Vector3 pos, MC_DeathRunner host)
        {
            int kind=MC_UnitPowerStore.I(bp,"death.kind");
            float damage=MC_UnitPowerStore.F(bp,"death.damage");
            float radius=MC_UnitPowerStore.F(bp,"death.radius");
            float delay=Mathf.Max(0f,MC_UnitPowerStore.F(bp,"death.delay"));
            Color colour=MC_PFx.ToColor(MC_UnitPowerStore.V(bp,"death.colour"),1f);
            Team team=data.team;
            Unit by=unit;
            UnitBlueprint chosen=MC_UnitPowerStore.UnitById(MC_UnitPowerStore.S(bp,"death.unit"));
            UnitBlueprint same=bp;
            int count=Mathf.Clamp(MC_UnitPowerStore.I(bp,"death.count"),1,10);
            float hp=MC_UnitPowerStore.F(bp,"death.healthPercent");
            // The kind is clamped to 0–3 only for the note. The switch below does nothing for
            // other values.
            MC_PFx.Note("death effect: "+MC_UnitPowerStore.DeathKinds[Mathf.Clamp(kind,0,3)]);
            switch(kind)
            {
                case 0:
                    MC_PFx.Pulse(MC_PFx.Ground(pos),radius,0.2f,colour,0.1f,0.4f);
                    yield return new WaitForSeconds(Mathf.Min(delay,3f));
                    // The explosion's force is six times its damage.
                    MC_ExplosionHelper.Explode(pos,damage,radius,damage*6f,null,1f,null,true,team,by);
                    break;
                case 1:
                    yield return new WaitForSeconds(0.3f);
                    // With no unit chosen, copies of this blueprint appear at 0.6 size. Copies of
                    // itself are passed a true flag.
                    host.Spawn(chosen??same,count,pos,team,chosen==null?0.6f:1f,-1f,chosen==null||chosen==same);
                    MC_PFx.Pulse(MC_PFx.Ground(pos),0.2f,2.5f,colour,0.12f,0.5f);
                    break;
                case 2:
                {
                    Vector3 ground=MC_PFx.Ground(pos);
                    // A pulse every 0.4 s until delay passes. A delay of 0 spawns at once.
                    for(float t=0f;t<delay;t+=0.4f)
                    {
                        MC_PFx.Pulse(ground,1.6f,0.2f,new Color(0.7f,0.9f,1f,0.8f),0.08f,0.4f);
                        yield return new WaitForSeconds(0.4f);
                    }
                    host.Spawn(chosen??same,1,pos,team,1f,hp,true);
                    MC_PFx.Pulse(ground,0.2f,3f,new Color(0.7f,0.9f,1f,0.9f),0.15f,0.6f);
                    break;
                }
                case 3:
                    // The zone lasts three times the delay, at least 1 s.
                    MC_ZoneRunner.Create(MC_PFx.Ground(pos),radius,Mathf.Max(1f,delay*3f),damage,0f,null,null,team,true,by,colour);
                    break;
            }
        }

        // --- Aura ----------------------------------------------------------------
        void DrawAura(Vector3 feet)
        {
            // Keeps a ring line and a filled disc at the aura radius under the unit. They are
            // created on first use and destroyed when the circle option is off.
            if(!MC_UnitPowerStore.B(bp,"aura.showCircle"))
            {
                if(auraRing!=null) { Destroy(auraRing.gameObject); auraRing=null; }
                if(auraInner!=null) { Destroy(auraInner.gameObject); auraInner=null; }
                return;
            }
            float radius=MC_UnitPowerStore.F(bp,"aura.radius");
            Color col=MC_PFx.ToColor(MC_UnitPowerStore.V(bp,"aura.colour"),1f);
            if(auraRing==null)
            {
                auraRing=MC_PFx.NewLine("MC_AuraRing",col,0.1f,64,true);
                auraInner=MC_PFx.NewDisc("MC_AuraFill",col);
            }
            Color ringCol=col;
            // Alpha swings slowly with age, 0.6 ± 0.12 for the ring and 0.1 ± 0.025 for the fill.
            ringCol.a=0.6f+0.12f*Mathf.Sin(age*1.6f);
            MC_PFx.SetColour(auraRing,ringCol);
            MC_PFx.SetRing(auraRing,feet,radius,age*0.4f);
            Color fillCol=col;
            fillCol.a=0.1f+0.025f*Mathf.Sin(age*1.6f);
            MC_PFx.SetDisc(auraInner,feet,radius,fillCol);
        }

        /// <summary>
        /// Applies the aura to every unit in range once per tick, scaled by dt for heal and damage.
        /// Kinds are 0 heal, 1 damage, 2 haste, 3 slow, 4 shield and 5 push. Kinds 0, 2 and 4
        /// target allies, the rest enemies. A heal strength of 10 with dt 0.2 heals 2 per tick.
        /// </summary>
        void AuraTick(Vector3 feet, float dt)
        {
            int kind=AuraKind;
            float radius=MC_UnitPowerStore.F(bp,"aura.radius");
            float strength=AuraStrength;
            bool allies=kind==0||kind==2||kind==4;
            bool includeSelf=MC_UnitPowerStore.B(bp,"aura.includeSelf");
            // The stored effect is 1-based, so 0 means no status effect.
            int effectIndex=MC_UnitPowerStore.I(bp,"aura.effect")-1;
            List<UnitEffectBase> effects=MC_ProjectileBehaviours.StatusEffects();
            UnitEffectBase effect=effectIndex>=0 && effectIndex<effects.Count?effects[effectIndex]:null;
            foreach(var target in UnitsNear(feet,radius,allies,includeSelf))
            {
                switch(kind)
                {
                    case 0:
                        MC_PFx.Heal(target,strength*dt);
                        break;
                    case 1:
                        MC_PFx.Damage(target,strength*dt,Vector3.up,unit);
                        break;
                    case 2:
                        // Buffs last 0.5 s and are refreshed every tick, so they end soon after a
                        // unit leaves the radius.
                        MC_TimedBuff.For(target)?.Set("aura_haste",1f+strength/100f,strength/100f,0f,0.5f);
                        break;
                    case 3:
                        // A slow of 40 gives move ×0.6 and attack −0.2. Move is never below ×0.1.
                        MC_TimedBuff.For(target)?.Set("aura_slow",Mathf.Clamp(1f-strength/100f,0.1f,1f),-Mathf.Clamp01(strength/200f),0f,0.5f);
                        break;
                    case 4:
                        // A shield strength of 50 gives 0.5 in the buff's third value, capped at
                        // 0.9.
                        MC_TimedBuff.For(target)?.Set("aura_shield",1f,0f,Mathf.Clamp(strength/100f,0f,0.9f),0.5f);
                        break;
                    case 5:
                    {
                        Vector3 away=target.mainRig.position-data.mainRig.position;
                        away.y=0f;
                        // The push runs for one tick's time, with an upward part of 20% of
                        // strength capped at 4.
                        StartCoroutine(PushFor(target,away.normalized*strength+Vector3.up*Mathf.Min(strength*0.2f,4f),dt));
                        break;
                    }
                }
                if(effect!=null)
                {
                    float last;
                    // The status effect is applied to each target at most once per second.
                    if(!lastEffect.TryGetValue(target,out last) || Time.time-last>=1f)
                    {
                        lastEffect[target]=Time.time;
                        MC_PFx.ApplyEffect(effect,target,unit);
                    }
                }
            }
            // Past 32 entries, entries for missing units or older than 5 s are removed.
            if(lastEffect.Count>32)
            {
                var stale=new List<DataHandler>();
                foreach(var kv in lastEffect)
                    if(kv.Key==null || Time.time-kv.Value>5f) stale.Add(kv.Key);
                foreach(var d in stale) lastEffect.Remove(d);
            }
        }

        /// <summary>
        /// Pushes each frame until seconds pass. It only pushes while the target's speed along the
        /// flat direction is under 6, so the push does not keep speeding it up.
        /// </summary>
        System.Collections.IEnumerator PushFor(DataHandler d, Vector3 acceleration, float seconds)
        {
            float end=Time.time+seconds;
            Vector3 flat=new Vector3(acceleration.x,0f,acceleration.z).normalized;
            while(Time.time<end && MC_PFx.Alive(d) && data!=null && !data.Dead)
            {
                if(Vector3.Dot(d.mainRig.velocity,flat)<6f) MC_PFx.Push(d,acceleration);
                yield return null;
            }
        }

        // --- Health curve and flee ------------------------------------------------
        void CurveTick()
        {
            // lost is 0 at full health and 1 at none. Each stat moves linearly from ×1 toward its
            // "at zero" value. With damageAtZero 3 at half health, weapon damage becomes ×2.
            float lost=1f-HealthFraction();
            float dmg=Mathf.Lerp(1f,Mathf.Clamp(MC_UnitPowerStore.F(bp,"curve.damageAtZero"),0f,6f),lost);
            float attack=Mathf.Lerp(1f,Mathf.Clamp(MC_UnitPowerStore.F(bp,"curve.attackAtZero"),0f,3f),lost);
            float move=Mathf.Lerp(1f,Mathf.Clamp(MC_UnitPowerStore.F(bp,"curve.moveAtZero"),0.1f,3f),lost);
            float size=Mathf.Lerp(1f,Mathf.Clamp(MC_UnitPowerStore.F(bp,"curve.sizeAtZero"),0.2f,3f),lost);
            // Attack is passed as an offset, so attackAtZero 2 at half health adds +0.5. The buff
            // lasts 1 s and is refreshed each tick.
            MC_TimedBuff.For(data)?.Set("berserk",move,attack-1f,0f,1f);
            MC_Pass2.BerserkFx(data,lost);
            // Scales every collision weapon from its remembered base, so repeated ticks do not
            // compound.
            foreach(var w in GetComponentsInChildren<CollisionWeapon>())
            {
                float baseDmg;
                if(!baseDamage.TryGetValue(w,out baseDmg))
                {
                    baseDmg=w.damage;
                    baseDamage[w]=baseDmg;
                }
                w.damage=baseDmg*dmg;
            }
            // Skipped when sizeAtZero is exactly 1 or a Giant effect is running. It moves 30% of
            // the way toward the target size each tick, for a smooth change.
            if(!giant && !Mathf.Approximately(MC_UnitPowerStore.F(bp,"curve.sizeAtZero"),1f))
                transform.localScale=Vector3.Lerp(transform.localScale,baseScale*size,0.3f);
        }

        void FleeTick()
        {
            float below=MC_UnitPowerStore.F(bp,"ai.fleeBelow");
            // Applies once when health drops to or below ai.fleeBelow percent. A threshold of 0 or
            // less turns it off.
            if(fleeing || below<=0f || HealthFraction()*100f>below) return;
            fleeing=true;
            try
            {
                GameObjectEntity ent=GetComponent<GameObjectEntity>();
                if(ent==null || ent.EntityManager==null) return;
                // Flee distance is set on the unit's ECS entity, at least 2. The component is
                // updated if it exists, otherwise added.
                var flee=new FleeDistance{Value=Mathf.Max(2f,MC_UnitPowerStore.F(bp,"ai.fleeDistance"))};
                if(ent.EntityManager.HasComponent<FleeDistance>(ent.Entity)) ent.EntityManager.SetComponentData(ent.Entity,flee);
                else ent.EntityManager.AddComponentData(ent.Entity,flee);
                MC_PFx.Note("fled when hurt");
            }
            catch(Exception e)
            {
                Debug.LogWarning("UC++ : flee when hurt failed: "+e.Message);
            }
        }

        /// <summary>
        /// Every coroutine this class starts by name is wrapped by MC_FxStyle.Carry. Because this
        /// hides the base method, callers holding a plain MonoBehaviour reference get the unwrapped
        /// version.
        /// </summary>
        public new Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            return base.StartCoroutine(MC_FxStyle.Carry(routine));
        }

        static float[] NewLastFired()
        {
            // Fills with -99 so no slot looks as if it fired recently at battle start.
            var arr=new float[33];
            for(int k=0;k<arr.Length;k++) arr[k]=-99f;
            return arr;
        }

        // --- Rewind, stance, revenge ----------------------------------------------
        internal bool Rewind(float seconds, out Vector3 to)
        {
            // Finds the oldest stored sample at or after seconds ago (at least 0.2 s) and returns
            // its position. Health is raised back to the stored value but never lowered. Because
            // history keeps 12 s, asking for more returns the oldest sample. It returns false only
            // when no sample is that recent.
            to=Vector3.zero;
            float since=Time.time-Mathf.Max(0.2f,seconds);
            for(int k=0;k<history.Count;k++)
            {
                if(history[k].Key<since) continue;
                to=history[k].Value;
                float hp=historyHealth[k];
                if(hp>data.health) data.health=Mathf.Min(data.maxHealth,hp);
                return true;
            }
            return false;
        }

        internal void SwitchStance()
        {
            // From 0 or 2 it goes to 1 (offensive), and from 1 it goes to 2 (defensive). The buff
            // lasts for the rest of the battle.
            stance=stance==1?2:1;
            bool offensive=stance==1;
            Color col=offensive?new Color(1f,0.3f,0.2f):new Color(0.3f,0.6f,1f);
            MC_TimedBuff.For(data)?.Set("mc_stance",offensive?1.2f:0.85f,offensive?0.3f:0f,offensive?0f:0.4f,99999f);
            MC_Vfx.Ring(MC_PFx.Ground(data.mainRig.position),col,3f,60);
            MC_FloatText.Show(data.mainRig.transform,offensive?"OFFENSIVE STANCE":"DEFENSIVE STANCE",col);
        }

        /// <summary>
        /// Per-tick bookkeeping: it samples position and health for Rewind, adds revenge stacks for
        /// allies that died in range, and swaps stance on its timer.
        /// </summary>
        void RoundFourTick()
        {
            history.Add(new KeyValuePair<float,Vector3>(Time.time,data.mainRig.position));
            historyHealth.Add(data.health);
            // The two lists are trimmed together so their indexes stay matched.
            while(history.Count>0 && Time.time-history[0].Key>12f)
            {
                history.RemoveAt(0);
                historyHealth.RemoveAt(0);
            }
            float revenge=MC_UnitPowerStore.F(bp,"powerset.revenge");
            if(revenge>0f)
            {
                float range=Mathf.Max(1f,MC_UnitPowerStore.F(bp,"powerset.revengeRange"));
                int near=0;
                foreach(var died in alliesDied)
                    if((died.Key-data.mainRig.position).magnitude<=range) near++;
                if(near>0)
                {
                    // Each ally death in range adds one stack. With revenge 10 and 2 stacks, bonus
                    // is 0.2: move ×1.08, attack +0.2, and the third value 0.05 (capped at 0.5).
                    revengeStacks+=near;
                    float bonus=revengeStacks*revenge/100f;
                    MC_TimedBuff.For(data)?.Set("mc_revenge",1f+bonus*0.4f,bonus,Mathf.Min(0.5f,bonus*0.25f),99999f);
                    Color col=new Color(1f,0.2f,0.15f);
                    MC_FloatText.Show(data.mainRig.transform,"REVENGE x"+revengeStacks,col);
                    MC_Vfx.Burst(data.mainRig.position,col,40,5f,0.3f,0.6f,-0.3f,0.4f);
                    MC_Vfx.GlowEyes(unit,col,3f);
                }
            }
            float stanceTimer=MC_UnitPowerStore.F(bp,"powerset.stanceTimer");
            if(stanceTimer>0f)
            {
                // The first tick with a stance timer only schedules the first swap.
                if(nextStanceSwap<0f) { nextStanceSwap=Time.time+stanceTimer; return; }
                if(Time.time>=nextStanceSwap)
                {
                    nextStanceSwap=Time.time+stanceTimer;
                    SwitchStance();
                }
            }
        }

        // --- Accessors -----------------------------------------------------------
        internal bool HasSlot(int i) { return Has("ab"+i); }
        /// <summary>
        /// True when an interrupt happened after since.
        /// </summary>
        internal bool Interrupted(float since) { return interruptedAt>since; }
        internal UnitBlueprint BP { get { return bp; } }
        internal DataHandler DH { get { return data; } }

        // How full a slot's bar is for the HUD, -1 when it has none.
        internal float SlotFill(int i)
        {
            // Returns a 0–1 fill for the HUD. Hidden or disabled slots return -1, and a charging
            // slot shows full. Timer slots fill toward their interval, cooldown slots toward their
            // cooldown, and one-shot slots show 1 until used and 0 after.
            string s="ab"+i;
            if(bp!=null && MC_UnitPowerStore.B(bp,s+".hidden")) return -1f;
            if(bp==null || !Has(s)) return -1f;
            if(chargingSlot==i) return 1f;
            int trig=MC_UnitPowerStore.I(bp,s+".trigger");
            if(trig==0) return Mathf.Clamp01(timers[i]/Mathf.Max(0.5f,MC_UnitPowerStore.F(bp,s+".value")));
            if(MC_AbilityCatalog.Trigger(trig).HasCooldown)
                return Mathf.Clamp01(timers[i]/Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,s+".cooldown")));
            return usedOnce[i]?0f:1f;
        }

        /// <summary>
        /// Adds a block or parry to every slot counter of the instances on this unit, feeding
        /// triggers 26 and 27.
        /// </summary>
        public static void NoteGuard(DataHandler d, bool parry)
        {
            foreach(var p in Active)
            {
                if(p==null || p.data!=d) continue;
                int[] counts=parry?p.parriesSeen:p.blocksSeen;
                for(int k=0;k<counts.Length;k++) counts[k]++;
            }
        }

        public bool IsBoss { get { return bp!=null && Has("boss"); } }
        public int Phase { get { return phase; } }
        public UnitBlueprint Blueprint { get { return bp; } }
        int IAbilityUnit.TryOnly { get { return TryOnly; } set { TryOnly=value; } }
        int IAbilityUnit.SlotHits(int slot) { return SlotHits(slot); }
        void IAbilityUnit.Revived() { Revived(); }
        void IAbilityUnit.ReduceCooldowns(float seconds) { ReduceCooldowns(seconds); }
        public DataHandler Data { get { return data; } }

        /// <summary>
        /// Links the component to its unit and prepares every slot. It registers the die and attack
        /// callbacks, sets start timers and random times, and starts helpers the blueprint asks
        /// for.
        /// </summary>
        public void Init(Unit u)
        {
            unit=u;
            bp=u.unitBlueprint;
            data=u.data;
            noRepeat=GetComponent<MC_NoRepeatPowers>()!=null;
            baseScale=transform.localScale;
            MC_ScaleSync.Ensure(u);
            MC_AbilityHud.Ensure();
            MC_CombatHooks.Install();
            MC_UnitLooks.Ensure(u);
            if(MC_UnitPowerStore.B(bp,"adapt.enabled")) MC_Adaptation.Add(u);
            HealthHandler hh=data!=null?data.healthHandler:null;
            if(hh!=null) hh.AddDieAction(OnDie);
            for(int k=1;k<=32;k++)
            {
                // Timer slots start from zero. All others start far past any cooldown, so they are
                // ready at once.
                timers[k]=MC_UnitPowerStore.I(bp,"ab"+k+".trigger")==0?0f:100000f;
                // Trigger 10's random moment falls between 1 s and the slot value, with an upper
                // bound of at least 1.5.
                randomAt[k]=UnityEngine.Random.Range(1f,Mathf.Max(1.5f,MC_UnitPowerStore.F(bp,"ab"+k+".value")));
                // A unit returning with MC_ReturnedForm starts with all one-shot triggers spent.
                usedOnce[k]=GetComponent<MC_ReturnedForm>()!=null;
                // Any enabled slot with that action asks MC_Rewind to start recording.
                if(MC_UnitPowerStore.B(bp,"ab"+k+".enabled") &&
                   MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,"ab"+k+".action")).Name=="Bites the Dust")
                    MC_Rewind.Want();
            }
            if(unit!=null) unit.AddAttackAction(OnAttack);
        }

        void OnAttack(Vector3 position, Rigidbody target, Vector3 direction)
        {
            // Ranged attacks are queued as pending shots so hits and misses can be counted.
            if(data!=null && IsRanged(data)) NoteShot();
            // Every slot's attack counter rises together for trigger 8.
            for(int k=1;k<=32;k++) attacks[k]++;
        }

        static bool InBattle()
        {
            if(gsm==null) gsm=ServiceLocator.GetService<GameStateManager>();
            // True only while the game state manager reports the battle state.
            return gsm!=null && gsm.GameState==GameState.BattleState;
        }

        /// <summary>
        /// A section counts as present when its enabled flag is set.
        /// </summary>
        bool Has(string section) { return MC_UnitPowerStore.B(bp,section+".enabled"); }

        /// <summary>
        /// With no override the aura follows the blueprint. An override of 1 means off, and 2 or
        /// more means on.
        /// </summary>
        bool AuraOn { get { return auraOverride<0?Has("aura"):auraOverride>=2; } }
        int AuraKind { get { return auraOverride<2?MC_UnitPowerStore.I(bp,"aura.kind"):auraOverride-2; } }
        float AuraStrength { get { return auraStrengthOverride>=0f?auraStrengthOverride:MC_UnitPowerStore.F(bp,"aura.strength"); } }

        public static bool InBattleNow() { return InBattle(); }

        void OnEnable()
        {
            if(!Active.Contains(this)) Active.Add(this);
        }
        void OnDisable()
        {
            Active.Remove(this);
        }
        void OnDestroy()
        {
            Active.Remove(this);
            if(auraRing!=null) Destroy(auraRing.gameObject);
            if(auraInner!=null) Destroy(auraInner.gameObject);
        }

        /// <summary>Set the slot's timer back by this much, for plugins.</summary>
        internal void Seal(int i, float seconds)
        {
            // Lowers the timer, so a slot waits longer. A timer can go negative and then needs
            // more than a full cooldown.
            if(i>=1 && i<=32) timers[i]-=seconds;
        }
        internal void ReduceCooldowns(float seconds)
        {
            // Adds time to every timer, bringing all slots closer to ready.
            for(int k=1;k<=32;k++) timers[k]+=seconds;
        }
        internal void Revived()
        {
            died=false;
            // -1 makes the next tick take a new baseline, so the revive heal is not counted as
            // healing.
            lastHealth=-1f;
        }

        /// <summary>
        /// Stops all work until Init has run. Aura and preview run every frame. The heavier logic
        /// runs once 0.2 s has built up, with the built-up time passed on as dt.
        /// </summary>
        void Update()
        {
            if(bp==null || data==null || data.mainRig==null) return;
            if(InBattle()) MC_BodySnapshot.Scan();
            // A dead unit only cleans up its aura visuals.
            if(data.Dead)
            {
                if(auraRing!=null)
                {
                    Destroy(auraRing.gameObject);
                    Destroy(auraInner.gameObject);
                }
                return;
            }
            age+=Time.deltaTime;
            Vector3 feet=MC_PFx.Ground(data.mainRig.position);
            if(AuraOn) DrawAura(feet);
            else if(auraRing!=null)
            {
                Destroy(auraRing.gameObject);
                Destroy(auraInner.gameObject);
            }
            // Outside battle only the viewer preview runs, so no slots fire.
            if(!InBattle()) { PreviewTick(feet); return; }
            SandeKeys();
            tick+=Time.deltaTime;
            if(tick<0.2f) return;
            float dt=tick;
            tick=0f;
            if(AuraOn) AuraTick(feet,dt);
            if(IsBoss) BossTick();
            if(Has("curve")) CurveTick();
            FleeTick();
            // battleTime moves forward before event tracking, so events this tick are stamped with
            // the new time.
            battleTime+=dt;
            TrackEvents();
            TrackExtraEvents(dt);
            RoundFourTick();
            naturalNow=NaturalOn();
            // Iterates a copy because order is a shared field that SlotOrder rebuilds.
            foreach(int i in SlotOrder().ToArray()) AbilityTick(i,dt);
        }

        /// <summary>
        /// Adds a fraction of the slot's cooldown to its timer, so 0.5 on a 10 s cooldown moves it
        /// 5 s closer to ready. Names that are not "ab" plus a number 1–32 are ignored.
        /// </summary>
        public void CutCooldown(string slot, float fraction)
        {
            int i;
            if(bp==null || slot==null || !slot.StartsWith("ab") || !int.TryParse(slot.Substring(2),out i) || i<1 || i>32) return;
            float cd=Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,slot+".cooldown"));
            timers[i]+=cd*Mathf.Clamp01(fraction);
        }

        internal List<DataHandler> Summons { get { return summoned; } }

        /// <summary>
        /// Counts new presses of number keys 1–9 from both the top row and the keypad.
        /// </summary>
        public static void PollKeys()
        {
            MC_PossessKeys.Poll();
            for(int k=1;k<=9;k++)
                if(Input.GetKeyDown(KeyCode.Alpha0+k) || Input.GetKeyDown(KeyCode.Keypad0+k)) keyPresses[k]++;
        }

        static MC_UnitPowers Of(Unit u)
        {
            return u!=null?u.GetComponent<MC_UnitPowers>():null;
        }

        /// <summary>
        /// Records a hit for both sides. The victim counts it by kind and time. The damager counts
        /// hits, per-slot hits for kind 2 with an ability name, and shot hits for kind 1, and
        /// applies cdOnHit to every slot. A kill counts when the damage is at least the victim's
        /// health at this call.
        /// </summary>
        public static void NoteHit(DataHandler victim, Unit damager, int kind, float damage, string ability)
        {
            MC_UnitPowers hurt=victim!=null?Of(victim.unit):null;
            if(hurt!=null)
            {
                hurt.hitsTaken[Mathf.Clamp(kind,0,3)]++;
                hurt.lastHitTakenAt=hurt.battleTime;
            }
            MC_UnitPowers by=Of(damager);
            if(by==null || by.bp==null) return;
            by.hitsDealt++;
            if(kind==2 && !string.IsNullOrEmpty(ability))
            {
                int slot=MC_SlotTools.SlotOf(by.bp,ability);
                if(slot>0) by.slotHits[slot]++;
            }
            if(kind==1)
            {
                by.shotHits++;
                // Each shot hit clears the oldest pending shot, so only unmatched ones later count
                // as misses.
                if(by.pendingShots.Count>0) by.pendingShots.RemoveAt(0);
            }
            for(int k=1;k<=32;k++)
            {
                float cut=MC_UnitPowerStore.F(by.bp,"ab"+k+".cdOnHit");
                // cdOnHit is seconds added to the timer per hit, so 0.5 on each of 4 hits brings a
                // slot 2 s closer.
                if(cut>0f) by.timers[k]+=cut;
            }
            if(victim!=null && damage>=victim.health) by.NoteKill(ability);
        }

        /// <summary>
        /// Applies cdOnKill to every slot, and credits the kill to each enabled slot whose action
        /// name matches the ability.
        /// </summary>
        void NoteKill(string ability)
        {
            for(int k=1;k<=32;k++)
            {
                string s="ab"+k;
                float cut=MC_UnitPowerStore.F(bp,s+".cdOnKill");
                if(cut>0f) timers[k]+=cut;
                if(!string.IsNullOrEmpty(ability) && MC_UnitPowerStore.B(bp,s+".enabled") &&
                   MC_AbilityCatalog.Action(MC_UnitPowerStore.I(bp,s+".action")).Name==ability)
                    killsBySlot[k]++;
            }
        }

        public static void NoteBlockCut(DataHandler d)
        {
            MC_UnitPowers p=d!=null?Of(d.unit):null;
            if(p==null || p.bp==null) return;
            // cdOnBlock adds seconds to each slot's timer in the same way.
            for(int k=1;k<=32;k++)
            {
                float cut=MC_UnitPowerStore.F(p.bp,"ab"+k+".cdOnBlock");
                if(cut>0f) p.timers[k]+=cut;
            }
        }

        internal void NoteDodge() { dodges++; }
        internal void NoteShot() { pendingShots.Add(battleTime); }

        /// <summary>
        /// Records one shot for the readout, the per-slot fire count, the global cooldown and the
        /// shared slotFires list, which is capped at 60.
        /// </summary>
        void NoteFired(int i)
        {
            MC_FightReadout.Fired(bp,GetComponent<Unit>(),i);
            fireCount[i]++;
            lastAnyFire=battleTime;
            slotFires.Add(new SlotFire{who=this,slot=i,time=Time.time});
            if(slotFires.Count>60) slotFires.RemoveAt(0);
        }

        // Bits: 1 bleeding, 2 frozen, 4 stunned, 8 and 16 other status runners.
        public static int StatusBits(DataHandler d)
        {
            // Bit 4 is set by any active timed buff whose name contains "stun", "stagger" or
            // "crushed". Freeze can come from either MC_Freeze or a freeze runner.
            if(d==null || d.unit==null) return 0;
            int bits=0;
            MC_Bleeding bleed=d.unit.GetComponent<MC_Bleeding>();
            if(bleed!=null && bleed.SecondsLeft()>0f) bits|=1;
            if(MC_Freeze.IsFrozen(d)) bits|=2;
            foreach(var runner in d.unit.GetComponents<MC_StatusRunner>())
            {
                if(runner==null || !runner.enabled) continue;
                switch(runner.kind)
                {
                    case MC_StatusRunner.Kind.Freeze: bits|=2; break;
                    case MC_StatusRunner.Kind.Burn: bits|=8; break;
                    case MC_StatusRunner.Kind.Poison: bits|=16; break;
                }
            }
            MC_TimedBuff buff=d.unit.GetComponent<MC_TimedBuff>();
            if(buff!=null)
            {
                foreach(var kv in buff.ActiveList())
                    if(kv.Key.Contains("stun") || kv.Key.Contains("stagger") || kv.Key.Contains("crushed")) bits|=4;
            }
            return bits;
        }

        /// <summary>
        /// Counts the second set of events: flights and landings, status starts and ends, enemy
        /// deaths, summon losses, weapon drops, phase changes, ult and energy bars filling, and
        /// missed shots.
        /// </summary>
        void TrackExtraEvents(float dt)
        {
            if(data==null || data.mainRig==null) return;
            Vector3 pos=data.mainRig.position;
            // Airborne means more than 1.4 × the unit's height scale (at least 0.5) above the
            // ground below.
            if(pos.y-MC_PFx.Ground(pos).y>1.4f*Mathf.Max(0.5f,transform.localScale.y)) airTime+=dt;
            else
            {
                // A landing only counts after more than 0.25 s in the air, so small bumps are
                // ignored.
                if(airTime>0.25f)
                {
                    lastAirTime=airTime;
                    lands++;
                }
                airTime=0f;
                for(int k=1;k<=32;k++) airFired[k]=false;
            }
            int bits=StatusBits(data);
            int[] flags={1,2,4,8,16};
            for(int k=0;k<flags.Length;k++)
                if((bits&flags[k])!=0 && (prevStatus&flags[k])==0) statusStarts[k]++;
            // Any status that cleared counts as one end, however many cleared at once.
            if((prevStatus&~bits)!=0) statusEnds++;
            prevStatus=bits;
            int enemies=CountAlive(false);
            // Enemy deaths come from the drop in the living enemy count. Enemies that appear
            // mid-battle hide deaths made in the same tick.
            if(prevEnemies>=0 && enemies<prevEnemies) enemyDeaths+=prevEnemies-enemies;
            prevEnemies=enemies;
            summoned.RemoveAll(d=>d==null||!MC_PFx.Alive(d));
            if(summoned.Count<prevSummons)
            {
                summonDeaths+=prevSummons-summoned.Count;
                // summonsGone rises when the last summon is lost.
                if(summoned.Count==0) summonsGone++;
            }
            prevSummons=summoned.Count;
            WeaponHandler wh=unit!=null?unit.GetComponentInChildren<WeaponHandler>():null;
            int weapons=wh!=null?(wh.rightWeapon!=null?1:0)+(wh.leftWeapon!=null?1:0):0;
            if(prevWeapons>=0 && weapons<prevWeapons) weaponDrops++;
            prevWeapons=weapons;
            if(phase!=prevPhase)
            {
                phaseChanges++;
                prevPhase=phase;
            }
            bool ultFull=ult>=100f;
            if(ultFull && !prevUltFull) ultFills++;
            prevUltFull=ultFull;
            // Energy counts as full from 99.5, because the gain steps rarely land on exactly 100.
            bool energyFull=energy>=99.5f;
            if(energyFull && !prevEnergyFull) energyFills++;
            prevEnergyFull=energyFull;
            // Ranged shots with no hit after 2 battle seconds count as misses.
            while(pendingShots.Count>0 && battleTime-pendingShots[0]>2f)
            {
                pendingShots.RemoveAt(0);
                shotMisses++;
            }
        }

        internal void NoteHealed(float amount) { healedTotal+=amount; }

        // A key slot on a unit nobody is steering uses its AI trigger instead.
        void AiSwap(int i, string s, ref int trigger, ref float value, ref float value2)
        {
            // Only key triggers 62 and 63 can swap. aiTrigger is stored one higher, so 0 means
            // none. Key triggers 61–65 are never accepted as the AI trigger. The swap applies only
            // while nobody possesses the unit.
            if(trigger!=62 && trigger!=63) return;
            int aiTrig=MC_UnitPowerStore.I(bp,s+".aiTrigger")-1;
            bool ai=aiTrig>=0 && aiTrig<MC_AbilityCatalog.Triggers.Length && (aiTrig<61 || aiTrig>65) && !MC_PossessKeys.IsPossessed(unit);
            if(ai!=aiMode[i])
            {
                // Each mode keeps its own seen value, so switching modes does not replay counts
                // built up in the other.
                if(ai) seen[i]=aiSeen[i];
                else
                {
                    aiSeen[i]=seen[i];
                    // Returning to key mode syncs to the current press count, so presses made
                    // while AI-driven do not fire.
                    seen[i]=MC_PossessKeys.Presses[MC_PossessKeys.KeyFor(bp,s)];
                }
                aiMode[i]=ai;
            }
            if(!ai) return;
            trigger=aiTrig;
            value=MC_UnitPowerStore.F(bp,s+".aiValue");
            // A missing AI value falls back to the catalogue default. value2 is cleared so the key
            // slot's second value is not reused.
            if(value<=0f) value=MC_AbilityCatalog.Triggers[aiTrig].Value;
            value2=0f;
        }

        public bool AiControlled(int i) { return i>=0 && i<aiMode.Length && aiMode[i]; }

        // True once a counter has moved on by n since the slot last looked.
        bool Every(int i, int counter, float n)
        {
            // Fires once the counter is at least n (rounded, minimum 1) past the last snapshot,
            // then jumps the snapshot to the counter. With a snapshot of 3, a counter of 7 and n
            // of 3, it fires and the snapshot becomes 7, so extra counts are not carried over.
            if(counter-seen[i]>=Mathf.Max(1,Mathf.RoundToInt(n)))
            {
                seen[i]=counter;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles triggers 28–88. Most are counters read through Every or edge checks against
        /// seenF, and most also need ready. A fire resets the timer and goes through DoAction.
        /// </summary>
        void NewTrigger(int i, int trigger, float value, float value2, bool ready)
        {
            bool fire=false;
            Vector3 pos=data.mainRig.position;
            switch(trigger)
            {
                case 28: fire=ready && Every(i,hitsDealt,value); break;
                case 29: case 30: case 31: case 32:
                    // Triggers 29–32 map to hit kinds 0–3 taken.
                    fire=ready && Every(i,hitsTaken[trigger-29],value); break;
                case 33:
                    // Damage dealt since the snapshot must reach value. The snapshot moves even
                    // when the slot is not ready, so damage dealt during the cooldown does not
                    // count.
                    if(unit!=null && unit.damageDealt-seenF[i]>=Mathf.Max(1f,value))
                    {
                        seenF[i]=unit.damageDealt;
                        fire=ready;
                    }
                    break;
                case 34: case 35: case 36: case 37:
                    // Triggers 34–37 fire on the start of status bits 1, 2, 4 and 8 on this unit.
                    fire=ready && Every(i,statusStarts[trigger-34],1f); break;
                case 38: fire=ready && Every(i,statusEnds,1f); break;
                case 39: fire=ready && MC_Activity.Near(data.team,pos,Mathf.Max(1f,value),0); break;
                case 40:
                    if(ready)
                    {
                        int want=Mathf.Clamp(Mathf.RoundToInt(value),1,32);
                        foreach(var f in slotFires)
                        {
                            // Fires when another unit on this team shot slot value within 0.5 s
                            // and within value2.
                            if(f.who!=null && f.who!=this && f.slot==want && Time.time-f.time<0.5f && f.who.data!=null &&
                               f.who.data.team==data.team && f.who.data.mainRig!=null &&
                               (f.who.data.mainRig.position-pos).magnitude<=Mathf.Max(1f,value2))
                            {
                                fire=true;
                                break;
                            }
                        }
                    }
                    break;
                case 41:
                {
                    int after=Mathf.Clamp(Mathf.RoundToInt(value),1,32);
                    // Fires once for each new shot of slot value, after waiting value2 seconds
                    // since that slot's last shot. It does not need ready.
                    if(after!=i && fireCount[after]>seen[i] && battleTime-lastFired[after]>=Mathf.Max(0f,value2))
                    {
                        seen[i]=fireCount[after];
                        fire=true;
                    }
                    break;
                }
                case 42: fire=Every(i,ultFills,1f); break;
                case 43: fire=Every(i,energyFills,1f); break;
                case 44:
                    // Fires once per flight after value seconds in the air (at least 0.1).
                    if(!airFired[i] && airTime>=Mathf.Max(0.1f,value))
                    {
                        airFired[i]=true;
                        fire=true;
                    }
                    break;
                case 45:
                    // Fires on landing if that flight lasted at least value. Landings from shorter
                    // flights are still marked as seen.
                    if(lands>seen[i])
                    {
                        seen[i]=lands;
                        fire=lastAirTime>=value;
                    }
                    break;
                case 46: fire=Every(i,weaponDrops,1f); break;
                case 47: fire=ready && Every(i,summonDeaths,value); break;
                case 48: fire=Every(i,summonsGone,1f); break;
                case 49: fire=ready && Every(i,enemyDeaths,value); break;
                // Fires when enemies outnumber allies by value or more. Trigger 51 is the reverse.
                case 50: fire=ready && CountAlive(false)-CountAlive(true)>=Mathf.Max(1f,value); break;
                case 51: fire=ready && CountAlive(true)-CountAlive(false)>=Mathf.Max(1f,value); break;
                case 52: fire=Every(i,phaseChanges,1f); break;
                case 53: fire=ready && Every(i,dodges,value); break;
                case 54:
                    if(healedTotal-seenF[i]>=Mathf.Max(1f,value))
                    {
                        seenF[i]=healedTotal;
                        fire=ready;
                    }
                    break;
                // Fires after value quiet seconds (at least 0.5) since both the last hit taken and
                // this slot's last fire.
                case 55: fire=ready && battleTime-Mathf.Max(lastHitTakenAt,lastFired[i])>=Mathf.Max(0.5f,value); break;
                case 56:
                {
                    int killSlot=Mathf.Clamp(Mathf.RoundToInt(value),1,32);
                    // Fires once per new kill credited to slot value.
                    fire=Every(i,killsBySlot[killSlot],1f);
                    break;
                }
                case 57: fire=ready && Every(i,shotHits,value); break;
                case 58: fire=ready && Every(i,shotMisses,value); break;
                case 59:
                {
                    // A value of 1 means inside its own team's domain, 2 means inside an enemy
                    // domain, and anything else means either.
                    int which=Mathf.RoundToInt(value);
                    bool inOwn=MC_DomainClash.InsideTeamDomain(pos,data.team);
                    bool inEnemy=MC_DomainClash.InsideEnemyDomain(pos,data.team);
                    fire=ready && (which==2?inEnemy:which==1?inOwn:inOwn||inEnemy);
                    break;
                }
                case 60:
                    if(ready)
                    {
                        foreach(var stop in MC_TimeStop.Active)
                        {
                            // Fires when another unit's active time stop is centred within value.
                            if(stop.user!=data && (stop.centre-pos).magnitude<=Mathf.Max(1f,value))
                            {
                                fire=true;
                                break;
                            }
                        }
                    }
                    break;
                case 61:
                {
                    int numKey=Mathf.Clamp(Mathf.RoundToInt(value),1,9);
                    fire=Every(i,keyPresses[numKey],1f);
                    break;
                }
                case 62:
                {
                    bool possessed=MC_PossessKeys.IsPossessed(unit);
                    int key=MC_PossessKeys.KeyFor(bp,"ab"+i);
                    bool onRelease=MC_CombatHooks.On(MC_CombatHooks.NaoyaAim,true) && MC_NaoyaAim.IsDashSlot(bp,i);
                    // Dash slots may fire on key release instead of press when the NaoyaAim hook
                    // is on.
                    bool pressed=Every(i,onRelease?MC_PossessKeys.Releases[key]:MC_PossessKeys.Presses[key],1f);
                    // The first use is allowed even when the slot is not ready.
                    bool canGo=ready || uses[i]==0;
                    fire=possessed && pressed && canGo;
                    if(possessed && pressed && !canGo && data!=null && data.mainRig!=null)
                    {
                        // Shows the whole seconds left until ready when the key was pressed too
                        // early.
                        float left=Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,"ab"+i+".cooldown"))-timers[i];
                        MC_FloatText.Show(data.mainRig.transform,"NOT READY "+Mathf.CeilToInt(left)+"s",new Color(0.8f,0.8f,0.85f));
                    }
                    break;
                }
                case 63:
                    // Fires every tick the key is held while possessed, whenever the slot is ready
                    // or unused.
                    fire=(ready || uses[i]==0) && MC_PossessKeys.IsPossessed(unit) && MC_PossessKeys.Held(MC_PossessKeys.KeyFor(bp,"ab"+i));
                    break;
                case 64:
                case 65:
                {
                    bool nowPossessed=MC_PossessKeys.IsPossessed(unit);
                    // Triggers 64 and 65 fire on the tick possession starts or ends, by comparing
                    // with last tick's stored state.
                    bool wasPossessed=seenF[i]>0.5f;
                    seenF[i]=nowPossessed?1f:0f;
                    fire=trigger==64 ? nowPossessed && !wasPossessed : !nowPossessed && wasPossessed;
                    break;
                }
                case 66: fire=ready && Every(i,clashWins,value); break;
                case 67: fire=ready && Every(i,clashLosses,value); break;
                case 68: fire=ready && Every(i,clashStarts,1f); break;
                case 69: fire=ready && MC_DomainClash.EnemyDomainNear(data.team,pos,Mathf.Max(1f,value)); break;
                case 70: fire=ready && MC_BeamClash.EnemyBeamNear(data.team,pos,Mathf.Max(1f,value)); break;
                // Triggers 71–74 look for nearby activity with bits 2, 8, 16 and 32 through
                // MC_Activity.NearBits.
                case 71: fire=ready && MC_Activity.NearBits(data.team,pos,value,2); break;
                case 72: fire=ready && MC_Activity.NearBits(data.team,pos,value,8); break;
                case 73: fire=ready && MC_Activity.NearBits(data.team,pos,value,16); break;
                case 74: fire=ready && MC_Activity.NearBits(data.team,pos,value,32); break;
                case 75:
                    if(ready)
                    {
                        foreach(var ally in MC_PFx.Units())
                        {
                            if(ally==data || !MC_PFx.Alive(ally) || ally.team!=data.team) continue;
                            if((ally.mainRig.position-pos).magnitude>Mathf.Max(1f,value)) continue;
                            MC_TimedBuff buff=ally.unit!=null?ally.unit.GetComponent<MC_TimedBuff>():null;
                            // Fires when an ally within value is frozen or has an "mc_stun" buff.
                            if(MC_Freeze.IsFrozen(ally) || (buff!=null && buff.Has("mc_stun")))
                            {
                                fire=true;
                                break;
                            }
                        }
                    }
                    break;
                case 76: fire=ready && MC_DomainClash.EnemyInOwnDomain(data); break;
                case 77: fire=ready && MC_Incoming.Near(data.team,pos,Mathf.Max(1f,value)); break;
                case 78:
                {
                    // Fires on the tick this unit becomes frozen while a time stop is active.
                    bool stopped=MC_TimeStop.Active.Count>0 && MC_Freeze.IsFrozen(data);
                    bool wasStopped=seenF[i]>0.5f;
                    seenF[i]=stopped?1f:0f;
                    fire=stopped && !wasStopped;
                    break;
                }
                case 79: fire=Every(i,domainStarts,1f); break;
                case 80: fire=Every(i,domainWins,1f); break;
                case 81: fire=Every(i,domainLosses,1f); break;
                case 82: fire=Every(i,domainBreaks,1f); break;
                case 83:
                {
                    int hitSlot=Mathf.Clamp(Mathf.RoundToInt(value),1,32);
                    fire=ready && Every(i,slotHits[hitSlot],1f);
                    break;
                }
                case 84:
                {
                    int cutSlot=Mathf.Clamp(Mathf.RoundToInt(value),1,32);
                    fire=ready && Every(i,slotInterrupts[cutSlot],1f);
                    break;
                }
                case 85:
                {
                    int usedSlot=Mathf.Clamp(Mathf.RoundToInt(value),1,32);
                    // Fires once per new use of another slot, not of itself.
                    fire=ready && usedSlot!=i && Every(i,uses[usedSlot],1f);
                    break;
                }
                case 86:
                {
                    float share=MC_DomainClash.ShareOf(data);
                    // Fires once when this unit's domain share falls below value percent, and is
                    // armed again once the share recovers. A negative share also re-arms it. With
                    // value 30, a share of 0.25 fires it.
                    if(!(share>=0f && share*100f<Mathf.Max(1f,value))) seenF[i]=0f;
                    else if(ready && seenF[i]<0.5f)
                    {
                        seenF[i]=1f;
                        fire=true;
                    }
                    break;
                }
                case 87:
                {
                    float lead=MC_BeamClash.LeadOf(unit);
                    // Fires once when the beam-clash lead is at or below −value/100, and re-arms
                    // when it rises above. A lead above 1 also re-arms it. With value 20, a lead
                    // of −0.3 fires it.
                    if(!(lead<=1f && lead<=-Mathf.Max(1f,value)/100f)) seenF[i]=0f;
                    else if(ready && seenF[i]<0.5f)
                    {
                        seenF[i]=1f;
                        fire=true;
                    }
                    break;
                }
                case 88: fire=ready && Every(i,escapes,1f); break;
            }
            if(fire)
            {
                timers[i]=0f;
                DoAction(i);
            }
        }

        // --- Per-slot conditions ----------------------------------------------------
        DataHandler CondTarget() { return NearestEnemy(60f); }

        /// <summary>
        /// Tests one slot condition by id, with 0 and unknown ids passing. The target used by
        /// conditions 15–24 is the nearest enemy within 60, and they fail when there is none.
        /// </summary>
        bool CondCheck(int cond, float v, float v2)
        {
            switch(cond)
            {
                case 0: return true;
                case 1: return HealthFraction()*100f<=v;
                case 2: return HealthFraction()*100f>=v;
                case 3: return NearestEnemy(v)!=null;
                case 4: return NearestEnemy(v)==null;
                case 5: return CountAlive(true)<=v;
                case 6: return CountAlive(false)<=v;
                case 7: return battleTime>=v;
                case 8: return MC_Activity.Near(data.team,data.mainRig.position,v,1);
                case 9: return MC_Activity.Near(data.team,data.mainRig.position,v,2);
                case 10: return MC_Activity.Near(data.team,data.mainRig.position,v,3);
                case 11: return MC_Activity.Near(data.team,data.mainRig.position,v,0);
                case 12: return Time.time<formUntil;
                case 13: return Time.time>=formUntil;
                // phase counts from 0, so a value of 2 asks for the first boss phase or later.
                case 14: return phase+1>=Mathf.RoundToInt(v);
                case 15:
                case 16:
                {
                    DataHandler target=CondTarget();
                    return target!=null && IsRanged(target)==(cond==15);
                }
                case 17:
                case 18:
                {
                    DataHandler target=CondTarget();
                    if(target==null || target.unit==null) return false;
                    // Size compares height scale × max health (at least 1), so a small unit with
                    // much more health still counts as bigger.
                    float theirs=target.unit.transform.localScale.y*Mathf.Max(1f,target.maxHealth);
                    float mine=transform.localScale.y*Mathf.Max(1f,data.maxHealth);
                    return cond==17?theirs>mine:theirs<mine;
                }
                case 19:
                case 20:
                {
                    DataHandler target=CondTarget();
                    if(target==null) return false;
                    float pct=target.health/Mathf.Max(1f,target.maxHealth)*100f;
                    return cond==19?pct<=v:pct>=v;
                }
                case 21:
                case 22:
                case 23:
                case 24:
                {
                    DataHandler target=CondTarget();
                    // Conditions 21–24 check the target for bits 1, 2, 4 and 16.
                    int bit=cond==21?1:cond==22?2:cond==23?4:16;
                    return target!=null && (StatusBits(target)&bit)!=0;
                }
                case 25: return StatusBits(data)!=0;
                case 26: return StatusBits(data)==0;
                case 27: return UnitsNear(data.mainRig.position,Mathf.Max(0.5f,v),true,false).Count>=Mathf.Max(1,Mathf.RoundToInt(v2));
                case 28: return Vector3.ProjectOnPlane(data.mainRig.velocity,Vector3.up).magnitude>1f;
                case 29: return Vector3.ProjectOnPlane(data.mainRig.velocity,Vector3.up).magnitude<=1f;
                case 30: return airTime<=0f;
                case 31: return airTime>0f;
                case 32: return !IsRanged(data);
                case 33: return IsRanged(data);
                case 34: return energy>=v;
                case 35:
                case 36:
                {
                    int slot=Mathf.Clamp(Mathf.RoundToInt(v),1,32);
                    // Readiness here uses the cooldown setting only, whatever the slot's trigger.
                    bool isReady=timers[slot]>=Mathf.Max(0.2f,MC_UnitPowerStore.F(bp,"ab"+slot+".cooldown"));
                    return cond==35?isReady:!isReady;
                }
                case 37:
                {
                    int slot=Mathf.Clamp(Mathf.RoundToInt(v),1,32);
                    int max=MC_UnitPowerStore.I(bp,"ab"+slot+".maxUses");
                    // Passes when slot v has no use limit or has uses left.
                    return max<=0 || uses[slot]<max;
                }
                case 38:
                    foreach(var f in slotFires)
                    {
                        // Fails if any other teammate shot within v seconds (at least 0.1), so
                        // teammates spread out their casts.
                        if(f.who!=null && f.who!=this && f.who.data!=null && f.who.data.team==data.team && Time.time-f.time<Mathf.Max(0.1f,v))
                            return false;
                    }
                    return true;
                case 39: return MC_BeamClash.StateOf(unit)!=0;
                case 40: return MC_BeamClash.StateOf(unit)==1;
                case 41: return MC_BeamClash.StateOf(unit)==2;
                case 42: return data!=null && data.mainRig!=null && MC_DomainClash.InsideTeamDomain(data.mainRig.position,data.team);
                case 43: return data!=null && data.mainRig!=null && MC_DomainClash.InsideEnemyDomain(data.mainRig.position,data.team);
                case 44: return MC_DomainRules.BurnedOut(data);
            }
            return true;
        }

        /// <summary>How many kills and hits each slot scored.</summary>
        internal int SlotKills(int i) { return killsBySlot[i]; }
        /// <summary>
        /// Hits that NoteHit credited to the slot.
        /// </summary>
        internal int SlotHits(int i) { return slotHits[i]; }
        /// <summary>How many uses a slot has banked, for the HUD.</summary>
        internal int SlotCharges(int i)
        {
            // Stacking slots report their banked charges, and all others report 0.
            return MC_UnitPowerStore.I(bp,"ab"+i+".stacks")>0 ? charges[i] : 0;
        }

        // Practice level from fires alone.
        internal int MasteryLevel(int i)
        {
            if(bp==null || !MC_UnitPowerStore.B(bp,"ab"+i+".mastery")) return 0;
            // One level per two uses after the first, capped at 5: 1–2 uses give 0, 5 uses give 2,
            // and 11 or more give 5.
            return Mathf.Clamp((uses[i]-1)/2,0,5);
        }

        /// <summary>
        /// Returns the current value, then moves it on, so each caller gets 0, 1, 2 and so on.
        /// </summary>
        internal int NextRotation(int i) { return rotationAt[i]++; }

        /// <summary>The slot was interrupted before its cast finished.</summary>
        internal void NoteInterrupted(string slot)
        {
            int i;
            // Only names of the form "ab" plus a slot number 1–32 are counted, for trigger 84.
            if(slot!=null && slot.StartsWith("ab") && int.TryParse(slot.Substring(2),out i) && i>=1 && i<=32) slotInterrupts[i]++;
        }

        // --- Domain-clash tracking ---------------------------------------------------
        internal void NoteEscape() { escapes++; }

        /// <summary>
        /// Kinds 0–2 are start, win and loss, and any other value counts as a break.
        /// </summary>
        internal void NoteDomain(int kind)
        {
            switch(kind)
            {
                case 0: domainStarts++; return;
                case 1: domainWins++; return;
                case 2: domainLosses++; return;
                default: domainBreaks++; return;
            }
        }

        /// <summary>
        /// Kinds 0 and 1 are start and win, and any other value counts as a loss.
        /// </summary>
        internal void NoteClash(int kind)
        {
            switch(kind)
            {
                case 0: clashStarts++; return;
                case 1: clashWins++; return;
                default: clashLosses++; return;
            }
        }

        /// <summary>
        /// Joins up to four conditions. Conditions 3 and 4 are only read when condition 2 is set.
        /// condJoin 1 means any may pass, otherwise all must. Conditions 3 and 4 take only one
        /// value.
        /// </summary>
        bool ConditionsMet(string s)
        {
            bool first=CondCheck(MC_UnitPowerStore.I(bp,s+".condition"),MC_UnitPowerStore.F(bp,s+".condValue"),MC_UnitPowerStore.F(bp,s+".condValue2"));
            int cond2=MC_UnitPowerStore.I(bp,s+".condition2");
            if(cond2<=0) return first;
            bool second=CondCheck(cond2,MC_UnitPowerStore.F(bp,s+".cond2Value"),MC_UnitPowerStore.F(bp,s+".cond2Value2"));
            bool any=MC_UnitPowerStore.I(bp,s+".condJoin")==1;
            bool result=any?first||second:first&&second;
            for(int k=3;k<=4;k++)
            {
                int cond=MC_UnitPowerStore.I(bp,s+".condition"+k);
                if(cond<=0) continue;
                bool more=CondCheck(cond,MC_UnitPowerStore.F(bp,s+".cond"+k+"Value"),0f);
                result=any?result||more:result&&more;
            }
            return result;
        }

        // --- Charges, global cooldown, order --------------------------------------
        bool StackReady(int i, bool ready, float cooldown, float dt)
        {
            // Charges build up on tick time (not haste-scaled), one per cooldown, up to stacks.
            // With 3 stacks, a 5 s cooldown and none banked, 12 s gives 2 charges and 2 s toward
            // the third. The clock is cleared while full.
            int stacks=MC_UnitPowerStore.I(bp,"ab"+i+".stacks");
            if(stacks<=0) return ready;
            if(charges[i]<stacks)
            {
                chargeClock[i]+=dt;
                while(chargeClock[i]>=cooldown && charges[i]<stacks)
                {
                    chargeClock[i]-=cooldown;
                    charges[i]++;
                }
            }
            else chargeClock[i]=0f;
            return charges[i]>0;
        }

        /// <summary>
        /// Takes one charge when this tick's fire raised uses. While charges remain, the timer
        /// stays at the cooldown so the slot still reads as ready.
        /// </summary>
        void StackAfter(int i, float cooldown, int usesBefore)
        {
            if(MC_UnitPowerStore.I(bp,"ab"+i+".stacks")<=0) return;
            if(uses[i]>usesBefore) charges[i]=Mathf.Max(0,charges[i]-1);
            if(charges[i]>0) timers[i]=cooldown;
        }

        bool GlobalCooldownOk()
        {
            // A gcd of 0 or less turns the global cooldown off.
            float gcd=MC_UnitPowerStore.F(bp,"powerset.gcd");
            return gcd<=0f || battleTime-lastAnyFire>=gcd;
        }

        // Slots by priority, highest first, then by number.
        List<int> SlotOrder()
        {
            // Sorts by priority from high to low, with ties going to the lower slot number.
            // Disabled slots stay in the list and return at once in AbilityTick.
            order.Clear();
            for(int k=1;k<=32;k++) order.Add(k);
            order.Sort((x,y)=>
            {
                int px=MC_UnitPowerStore.I(bp,"ab"+x+".priority");
                int py=MC_UnitPowerStore.I(bp,"ab"+y+".priority");
                if(px==py) return x.CompareTo(y);
                return py.CompareTo(px);
            });
            return order;
        }

        bool RollChance(int i, string s)
        {
            // A miss adds pity to the next roll, and a hit clears it. With chance 30 and pity 15,
            // the rolls run at 30%, then 45%, then 60% until one succeeds.
            float chance=MC_UnitPowerStore.F(bp,s+".chance");
            if(chance>=100f) return true;
            if(UnityEngine.Random.value*100f<chance+pity[i])
            {
                pity[i]=0f;
                return true;
            }
            pity[i]+=Mathf.Max(0f,MC_UnitPowerStore.F(bp,s+".pity"));
            return false;
        }

        // 1 takes health from the nearest healthy ally, 2 spends the newest summon.
        bool PaySacrifice(string s)
        {
            // Kind 1 drains the nearest ally within 12 that has more than 20% health, by max(5,
            // hpCost) percent of that ally's max health, never below 1. The same hpCost is also
            // taken from the caster in DoAction. Kind 2 kills the newest living summon. Either
            // kind fails when nothing qualifies, and any other kind costs nothing.
            int kind=MC_UnitPowerStore.I(bp,s+".sacrifice");
            if(kind==1)
            {
                DataHandler best=null;
                float bestSq=float.MaxValue;
                foreach(var ally in UnitsNear(data.mainRig.position,12f,true,false))
                {
                    float sq=(ally.mainRig.position-data.mainRig.position).sqrMagnitude;
                    if(sq<bestSq && ally.health>ally.maxHealth*0.2f)
                    {
                        bestSq=sq;
                        best=ally;
                    }
                }
                if(best==null) return false;
                float cost=best.maxHealth*Mathf.Max(5f,MC_UnitPowerStore.F(bp,s+".hpCost"))/100f;
                best.health=Mathf.Max(1f,best.health-cost);
                MC_FxPlus.Beam(new[]{best.mainRig.position,data.mainRig.position},new Color(0.8f,0.05f,0.1f,0.8f),0.12f,0.4f,0.7f);
                MC_Vfx.Burst(best.mainRig.position,new Color(0.7f,0f,0.05f),20,3f,0.2f,0.5f,1f,0.2f);
                return true;
            }
            if(kind==2)
            {
                summoned.RemoveAll(d=>d==null||!MC_PFx.Alive(d));
                if(summoned.Count==0) return false;
                DataHandler victim=summoned[summoned.Count-1];
                MC_FxPlus.Beam(new[]{victim.mainRig.position,data.mainRig.position},new Color(0.5f,0.1f,0.8f,0.8f),0.12f,0.4f,0.7f);
                MC_PFx.Damage(victim,victim.health+99999f,Vector3.up,unit);
                return true;
            }
            return true;
        }

        // --- Firing ----------------------------------------------------------------
        void FireWithMechanics(int i, float power)
        {
            // A cast time goes through CastThenFire before firing. Otherwise Repeats starts at
            // once. Either way the shots run as coroutines.
            float castTime=MC_UnitPowerStore.F(bp,"ab"+i+".castTime");
            if(castTime>0f)
            {
                StartCoroutine(CastThenFire(i,power,castTime));
                return;
            }
            StartCoroutine(Repeats(i,power));
        }

        /// <summary>
        /// Charges for seconds with movement almost stopped and a shrinking ground pulse. An
        /// interrupt after the start or death ends the charge with no shot. A finished charge fires
        /// at power 2, or more with overcharge. Whatever power DoAction had in mind is replaced.
        /// </summary>
        System.Collections.IEnumerator ChargeThenFire(int i, float seconds)
        {
            chargingSlot=i;
            float start=Time.time;
            Color col=MC_PFx.ToColor(MC_UnitPowerStore.V(bp,"ab"+i+".colour"),1f);
            MC_TimedBuff.For(data)?.Set("mc_charging",0.05f,0f,0f,seconds);
            MC_Vfx.Stream(data.mainRig.transform,col,120f,seconds,0.3f,-4f,0f,2.2f);
            while(Time.time<start+seconds)
            {
                if(data==null || data.Dead)
                {
                    chargingSlot=0;
                    yield break;
                }
                if(Interrupted(start))
                {
                    chargingSlot=0;
                    MC_TimedBuff.For(data)?.Set("mc_charging",1f,0f,0f,0.01f);
                    MC_FloatText.Show(data.mainRig.transform,"INTERRUPTED",new Color(1f,0.4f,0.3f));
                    MC_Vfx.Burst(data.mainRig.position,Color.white,40,6f,0.35f,0.6f,0.3f,0.2f);
                    yield break;
                }
                float done=(Time.time-start)/seconds;
                MC_PFx.Pulse(MC_PFx.Ground(data.mainRig.position),2.5f*(1f-done)+0.3f,0.2f,col,0.08f,0.15f);
                yield return new WaitForSeconds(0.1f);
            }
            // Overcharge: keep charging while no enemy is close, up to the slot's max power.
            float overTime=MC_UnitPowerStore.F(bp,"ab"+i+".overchargeTime");
            float power=2f;
            if(overTime>0f)
            {
                float overMax=Mathf.Max(2f,MC_UnitPowerStore.F(bp,"ab"+i+".overchargeMax"));
                float overStart=Time.time;
                MC_TimedBuff.For(data)?.Set("mc_charging",0.05f,0f,0f,overTime);
                while(Time.time<overStart+overTime && data!=null && !data.Dead && NearestEnemy(4f)==null)
                {
                    power=Mathf.Lerp(2f,overMax,(Time.time-overStart)/overTime);
                    MC_Vfx.Burst(data.mainRig.position,col,6,2f,0.2f,0.4f,-0.5f,0.8f);
                    yield return new WaitForSeconds(0.1f);
                }
                MC_TimedBuff.For(data)?.Set("mc_charging",1f,0f,0f,0.01f);
                if(power>2.05f) MC_FloatText.Show(data.mainRig.transform,"OVERCHARGED x"+power.ToString("0.0"),col);
            }
            chargingSlot=0;
            MC_Vfx.Flash(data.mainRig.position,col,10f,6f,0.3f);
            // A charged shot still goes through any cast time and repeats.
            FireWithMechanics(i,power);
        }

        /// <summary>
        /// Casts for seconds with slowed movement. The cast breaks if health drops 5% of max below
        /// the highest health seen during the cast. With 1000 max health, losing 50 from the peak
        /// interrupts it and no shot is fired.
        /// </summary>
        System.Collections.IEnumerator CastThenFire(int i, float power, float seconds)
        {
            string s="ab"+i;
            Color col=MC_PFx.ToColor(MC_UnitPowerStore.V(bp,s+".colour"),1f);
            MC_TimedBuff.For(data)?.Set("mc_casting",0.2f,0f,0f,seconds);
            MC_FloatText.Show(data.mainRig.transform,"casting...",col);
            MC_Vfx.Stream(data.mainRig.transform,col,60f,seconds,0.2f,-3f,0f,1.5f);
            float start=Time.time;
            float hp=data.health;
            while(Time.time<start+seconds)
            {
                if(data==null || data.Dead) yield break;
                if(hp-data.health>=data.maxHealth*0.05f)
                {
                    MC_FloatText.Show(data.mainRig.transform,"INTERRUPTED",new Color(1f,0.4f,0.3f));
                    MC_TimedBuff.For(data)?.Set("mc_casting",1f,0f,0f,0.01f);
                    yield break;
                }
                // Keeping the highest health means healing during the cast raises the point the 5%
                // is measured from.
                hp=Mathf.Max(hp,data.health);
                MC_PFx.Pulse(MC_PFx.Ground(data.mainRig.position),1.8f*(1f-(Time.time-start)/seconds)+0.3f,0.2f,col,0.06f,0.15f);
                yield return new WaitForSeconds(0.12f);
            }
            yield return Repeats(i,power);
        }

        /// <summary>
        /// Fires repeat times (1–20), waiting repeatGap (at least 0.05 s) between shots. escalate
        /// adds a percent per shot, so 10% over 3 shots gives ×1, ×1.1 and ×1.2. A death stops the
        /// rest.
        /// </summary>
        System.Collections.IEnumerator Repeats(int i, float power)
        {
            string s="ab"+i;
            int times=Mathf.Clamp(MC_UnitPowerStore.I(bp,s+".repeat"),1,20);
            float gap=Mathf.Max(0.05f,MC_UnitPowerStore.F(bp,s+".repeatGap"));
            float escalate=MC_UnitPowerStore.F(bp,s+".escalate")/100f;
            for(int k=0;k<times;k++)
            {
                if(data==null || data.Dead) yield break;
                FireOnce(i,power*(1f+escalate*k));
                if(k<times-1) yield return new WaitForSeconds(gap);
            }
        }

        /// <summary>
        /// Makes one shot: picks an action when randomAction is set, fires, records the shot, shows
        /// a taunt, moves the camera, and lets up to shareAllies nearby allies fire the same slot.
        /// </summary>
        void FireOnce(int i, float power)
        {
            string s="ab"+i;
            // Random ability - picks one of up to three main actions.
            if(MC_UnitPowerStore.B(bp,s+".randomAction"))
            {
                var pool=new List<int>{MC_UnitPowerStore.I(bp,s+".action")};
                for(int k=2;k<=3;k++)
                {
                    // The second and third actions are stored one higher, so 0 means none. The
                    // main action is always in the pool.
                    int alt=MC_UnitPowerStore.I(bp,s+".action"+k)-1;
                    if(alt>=0 && alt<MC_AbilityCatalog.Actions.Length) pool.Add(alt);
                }
                MC_AbilityKit.ForceMain=pool[UnityEngine.Random.Range(0,pool.Count)];
            }
            try
            {
                FireSlot(i,power);
            }
            finally
            {
                // Cleared in finally, so a failed fire does not leave the forced action in place
                // for the next one.
                MC_AbilityKit.ForceMain=-1;
            }
            NoteFired(i);
            string taunt=MC_UnitPowerStore.S(bp,s+".taunt");
            if(!string.IsNullOrEmpty(taunt))
            {
                // A taunt may list several lines separated by '|'. One is shown at random.
                string[] lines=taunt.Split('|');
                MC_WorldText.Show(data.mainRig.position+Vector3.up*2.2f,lines[UnityEngine.Random.Range(0,lines.Length)].Trim(),
                    MC_PFx.ToColor(MC_UnitPowerStore.V(bp,s+".colour"),1f),0.8f,1.6f,true,default(Vector3));
            }
            // Camera 1 punches the view and 2 adds slow motion as well.
            int camera=MC_UnitPowerStore.I(bp,s+".camera");
            if(camera>=1)
            {
                MC_CamShake.FovPunch(9f,0.5f);
                MC_CamShake.PunchToward(data.mainRig.position,0.8f,0.5f);
                if(camera==2) MC_Vfx.SlowMo(0.35f,0.6f);
            }
            int share=MC_UnitPowerStore.I(bp,s+".shareAllies");
            if(share>0)
            {
                List<DataHandler> allies=UnitsNear(data.mainRig.position,Mathf.Max(1f,MC_UnitPowerStore.F(bp,s+".shareRadius")),true,false);
                Vector3 me=data.mainRig.position;
                // Allies are sorted nearest first, so the closest share allies get the shot.
                allies.Sort((x,y)=>(x.mainRig.position-me).sqrMagnitude.CompareTo((y.mainRig.position-me).sqrMagnitude));
                for(int k=0;k<Mathf.Min(share,allies.Count);k++)
                {
                    DataHandler ally=allies[k];
                    MC_UnitPowers powers=ally.unit.GetComponent<MC_UnitPowers>();
                    if(powers==null)
                    {
                        // Allies without the component get one and are set up through Init before
                        // firing.
                        powers=ally.unit.gameObject.AddComponent<MC_UnitPowers>();
                        powers.Init(ally.unit);
                    }
                    MC_FxPlus.Beam(new[]{me,ally.mainRig.position},MC_PFx.ToColor(MC_UnitPowerStore.V(bp,s+".colour"),1f),0.1f,0.4f,0.7f);
                    // Shared shots fire at 70% power, and this unit's blueprint is passed as the
                    // last argument.
                    MC_AbilityKit.Fire(powers,i,false,power*0.7f,bp);
                }
            }
        }

        /// <summary>
        /// One shot record in slotFires: which instance fired, which slot, and Time.time.
        /// </summary>
        struct SlotFire
        {
            public MC_UnitPowers who;
            public int slot;
            public float time;
        }
    }
}
