// Stand-in for the host's pawns, health and mental states (RimWorld's Verse and Verse.AI namespaces):
// only the members the mod calls, with plain working logic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public string name;
        public Pawn_EquipmentTracker equipment;
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_RelationsTracker relations;
        public Pawn_HealthTracker health;
        private Corpse corpse;

        public Pawn()
        {
            equipment = new Pawn_EquipmentTracker(this);
            relations = new Pawn_RelationsTracker(this);
            health = new Pawn_HealthTracker(this);
            MentalStateHandler = new MentalStateHandler(this);
        }

        public MentalStateHandler MentalStateHandler { get; }
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool InMentalState => MentalStateHandler.InMentalState;
        public MentalState MentalState => MentalStateHandler.CurState;
        public Corpse Corpse => corpse;
        public override string LabelShort => name ?? base.LabelShort;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Gizmo> GetGizmos() => base.GetGizmos();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Tick()
        {
            needs.mood.MoodTick();
        }

        // Death leaves a corpse where the pawn stood, gives the pawns on its map a memory of it and sends a letter.
        public void Kill(DamageInfo? dinfo)
        {
            Map map = Map;
            health.SetDead();
            MentalStateHandler.CurState = null;
            if (map == null) return;

            IntVec3 position = Position;
            DeSpawn();
            corpse = (Corpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Corpse"));
            corpse.InnerPawn = this;
            GenSpawn.Spawn(corpse, position, map);

            foreach (Thing other in map.listerThings.ThingsInGroup(ThingRequestGroup.Pawn))
            {
                ((Pawn)other).needs.mood.thoughts.memories.TryGainMemory(DefDatabase<ThoughtDef>.GetNamed("ColonistDied"), this);
            }

            Find.LetterStack.ReceiveLetter("Death: " + LabelShort, LabelCap + " has died.");
        }
    }

    public class Pawn_EquipmentTracker
    {
        private readonly Pawn pawn;
        private ThingWithComps primary;

        public Pawn_EquipmentTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public ThingWithComps Primary => primary;

        public void AddEquipment(ThingWithComps newEquipment)
        {
            // A second weapon throws here, whereas RimWorld logs an error and keeps the first
            // weapon.
            if (primary != null) throw new InvalidOperationException(pawn.LabelShort + " already holds " + primary.LabelShort);
            primary = newEquipment;
        }

        /// <summary>
        /// The forbid argument is ignored here, whereas RimWorld uses it to decide whether the
        /// dropped weapon is forbidden.
        /// </summary>
        public bool TryDropEquipment(ThingWithComps equipment, out ThingWithComps resultingEquipment, IntVec3 position, bool forbid = true)
        {
            resultingEquipment = null;
            if (equipment == null || equipment != primary) return false;

            primary = null;
            if (pawn.Map != null) GenSpawn.Spawn(equipment, position, pawn.Map);
            resultingEquipment = equipment;
            return true;
        }
    }

    public class BodyPartRecord
    {
        public string label;

        public override string ToString() => label;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;

        public BodyPartRecord Part { get; set; }
        public virtual float Severity { get; set; }
    }

    public class Hediff_Injury : Hediff
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Heal(float amount)
        {
            Severity -= amount;
            if (Severity <= 0f) pawn.health.RemoveHediff(this);
        }
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            return hediff;
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        // The stand-in has no amputations, so every part of the body is present.
        public IEnumerable<BodyPartRecord> GetNotMissingParts() => pawn.def.bodyParts;
    }

    public class DamageDef : Def
    {
        public HediffDef hediff;
    }

    public struct DamageInfo
    {
        public DamageInfo(DamageDef def, float amount, Thing instigator = null, BodyPartRecord hitPart = null, ThingDef weapon = null)
        {
            Def = def;
            Amount = amount;
            Instigator = instigator;
            HitPart = hitPart;
            Weapon = weapon;
        }

        public DamageDef Def { get; }
        public float Amount { get; }
        public Thing Instigator { get; }
        public BodyPartRecord HitPart { get; private set; }
        public ThingDef Weapon { get; }

        public void SetHitPart(BodyPartRecord part) => HitPart = part;
    }

    /// <summary>
    /// Injuries add up against the pawn's MaxHitPoints: at 60% of it the pawn is downed, at 100% it dies.
    /// </summary>
    public class Pawn_HealthTracker
    {
        private const float DownedFraction = 0.6f;

        private readonly Pawn pawn;
        private bool dead;
        public HediffSet hediffSet;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet { pawn = pawn };
        }

        public bool Dead => dead;
        /// <summary>
        /// Downed comes from the injury total alone here, whereas RimWorld tracks hit points per
        /// body part and downs a pawn through capacities such as consciousness and moving.
        /// </summary>
        public bool Downed => !dead && InjuryTotal >= pawn.MaxHitPoints * DownedFraction;
        private float InjuryTotal => hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);

        internal void SetDead() => dead = true;

        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, object result = null)
        {
            if (part != null) hediff.Part = part;
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            if (!dead && InjuryTotal >= pawn.MaxHitPoints) pawn.Kill(dinfo);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        // Does the damage worker's part: picks the hit part, adds the injury, then reports the damage dealt.
        public void TakeDamage(DamageInfo dinfo)
        {
            if (dead) return;

            dinfo.SetHitPart(dinfo.HitPart ?? hediffSet.GetNotMissingParts().RandomElementWithFallback());
            float dealt = 0f;

            if (dinfo.Amount > 0f && dinfo.HitPart != null && dinfo.Def.hediff != null)
            {
                Hediff injury = HediffMaker.MakeHediff(dinfo.Def.hediff, pawn, dinfo.HitPart);
                injury.Severity = dinfo.Amount;
                dealt = dinfo.Amount;
                AddHediff(injury, dinfo.HitPart, dinfo);
            }

            PostApplyDamage(dinfo, dealt);
        }

        // A pawn that goes down leaves its mental state.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
            if (Downed) pawn.MentalStateHandler.CurState?.RecoverFromState();
        }
    }
}

namespace Verse.AI
{
    public class MentalStateDef : Def
    {
    }

    public class MentalState
    {
        public MentalStateDef def;
        public Pawn pawn;

        public void RecoverFromState()
        {
            if (pawn.MentalStateHandler.CurState == this) pawn.MentalStateHandler.CurState = null;
        }
    }

    public class MentalStateHandler
    {
        private readonly Pawn pawn;

        public MentalStateHandler(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public MentalState CurState { get; internal set; }
        public bool InMentalState => CurState != null;

        /// <summary>
        /// The reason argument is ignored here, whereas RimWorld adds it to the text it shows when
        /// the break starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null)
        {
            if (pawn.Dead || pawn.Downed || InMentalState) return false;

            CurState = new MentalState { def = stateDef, pawn = pawn };
            return true;
        }
    }
}
