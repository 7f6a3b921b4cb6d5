// Stand-in for the host's RimWorld namespace: only the members the mod calls, with plain working logic.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld
{
    /// <summary>
    /// Marks a static class whose def fields the loader fills by field name once defs are loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput;
        public static MessageTypeDef ThreatBig;
        public static MessageTypeDef PositiveEvent;
        public static MessageTypeDef NegativeEvent;
    }

    [DefOf]
    public static class SkillDefOf
    {
        public static SkillDef Melee;
    }

    public class SkillDef : Def
    {
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int levelInt;
        public float xpSinceLastLevel;
        public float xpSinceMidnight;

        public bool TotallyDisabled { get; set; }

        public int Level
        {
            get => TotallyDisabled ? 0 : levelInt;
            set => levelInt = Mathf.Clamp(value, 0, 20);
        }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { def = d }).ToList();

        public SkillRecord GetSkill(SkillDef skillDef) => skills.FirstOrDefault(s => s.def == skillDef);
    }

    public class ThoughtDef : Def
    {
        public float baseMoodEffect;
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public Pawn otherPawn;
    }

    public class MemoryThoughtHandler
    {
        private readonly List<Thought_Memory> memories = new List<Thought_Memory>();

        public List<Thought_Memory> Memories => memories;

        /// <summary>
        /// Every call adds a new memory here, whereas RimWorld may merge it with an existing memory
        /// or drop an old one once the thought's stack limit is reached.
        /// </summary>
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null) =>
            memories.Add(new Thought_Memory { def = def, otherPawn = otherPawn });
    }

    public class ThoughtHandler
    {
        public MemoryThoughtHandler memories = new MemoryThoughtHandler();
    }

    /// <summary>
    /// Each tick the mood settles at 0.5 plus the memories' mood effects in hundredths.
    /// </summary>
    public class Need_Mood
    {
        private float curLevel = 0.5f;
        public ThoughtHandler thoughts = new ThoughtHandler();

        public float CurLevel
        {
            get => curLevel;
            set => curLevel = Mathf.Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// Mood jumps straight to its target each tick here, whereas RimWorld moves the current
        /// level toward the target gradually.
        /// </summary>
        public void MoodTick() => CurLevel = 0.5f + thoughts.memories.Memories.Sum(m => m.def.baseMoodEffect) / 100f;
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood = new Need_Mood();
    }

    public class PawnRelationDef : Def
    {
    }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
    }

    public class Pawn_RelationsTracker
    {
        private readonly Pawn pawn;
        private readonly List<DirectPawnRelation> directRelations = new List<DirectPawnRelation>();

        public Pawn_RelationsTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public IEnumerable<DirectPawnRelation> DirectRelations => directRelations;

        // A relation is held on both sides.
        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            directRelations.Add(new DirectPawnRelation { def = def, otherPawn = otherPawn });
            otherPawn.relations.directRelations.Add(new DirectPawnRelation { def = def, otherPawn = pawn });
        }
    }

    public static class PawnsFinder
    {
        public static List<Pawn> AllMapsWorldAndTemporary_AliveOrDead { get; } = new List<Pawn>();
    }

    public enum QualityCategory
    {
        Awful,
        Poor,
        Normal,
        Good,
        Excellent,
        Masterwork,
        Legendary
    }

    public enum ArtGenerationContext
    {
        Outsider,
        Colony
    }

    public class CompQuality : ThingComp
    {
        private QualityCategory qualityInt = QualityCategory.Normal;

        public QualityCategory Quality => qualityInt;

        /// <summary>
        /// The source argument is ignored here, whereas RimWorld passes it to the thing's CompArt
        /// to set up its art.
        /// </summary>
        public void SetQuality(QualityCategory quality, ArtGenerationContext source) => qualityInt = quality;
    }

    /// <summary>
    /// The game's music; ForceSilenceFor keeps it silent for the given seconds at 60 ticks a second.
    /// </summary>
    public class MusicManagerPlay
    {
        private int silentUntilTick;

        public bool IsPlaying => Find.TickManager.TicksGame >= silentUntilTick;

        public void ForceSilenceFor(float time) => silentUntilTick = Find.TickManager.TicksGame + (int)(time * 60f);
    }
}
