// Stand-in for the host's Verse namespace (RimWorld): only the members the mod calls, with plain working logic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;
using Verse.Sound;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public class Def
    {
        public string defName;
        public string label;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsByName.Values;

        /// <summary>
        /// A duplicate defName silently replaces the earlier def here, whereas RimWorld reports an
        /// error.
        /// </summary>
        public static void Add(T def) => defsByName[def.defName] = def;

        public static T GetNamedSilentFail(string defName)
        {
            defsByName.TryGetValue(defName, out T def);
            return def;
        }

        /// <summary>
        /// A missing def throws here, whereas RimWorld's GetNamed logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) =>
            GetNamedSilentFail(defName) ?? throw new KeyNotFoundException("No " + typeof(T).Name + " named " + defName);
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public Dictionary<string, float> statBases = new Dictionary<string, float>();
        public List<CompProperties> comps = new List<CompProperties>();
        // Stands in for the race's body: the parts a pawn of this def has.
        public List<BodyPartRecord> bodyParts = new List<BodyPartRecord>();
        public Texture2D uiIcon;
    }

    public class SoundDef : Def
    {
        public bool sustain;
    }

    public enum DestroyMode
    {
        Vanish,
        KillFinalize
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Thing
    {
        public ThingDef def;
        public int thingIDNumber;
        public int HitPoints;
        public ThingDef Stuff;
        public IntVec3 Position;
        private Map map;

        public bool Destroyed { get; private set; }
        public Map Map => map;
        public Map MapHeld => map;
        public bool Spawned => map != null;
        public int MaxHitPoints => def.statBases.TryGetValue("MaxHitPoints", out float hitPoints) ? (int)hitPoints : 100;
        public Vector3 DrawPos => new Vector3(Position.x, 0f, Position.z);
        public virtual string LabelShort => def.label;
        public string LabelCap => LabelShort.NullOrEmpty() ? LabelShort : char.ToUpperInvariant(LabelShort[0]) + LabelShort.Substring(1);

        public void SpawnSetup(Map map, IntVec3 position)
        {
            this.map = map;
            Position = position;
            map.listerThings.AllThings.Add(this);
        }

        public void DeSpawn()
        {
            map.listerThings.AllThings.Remove(this);
            map = null;
        }

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        public virtual void Tick()
        {
        }

        public virtual IEnumerable<Gizmo> GetGizmos() => Enumerable.Empty<Gizmo>();

        public T TryGetComp<T>() where T : ThingComp => (this as ThingWithComps)?.comps.OfType<T>().FirstOrDefault();
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public static class ThingMaker
    {
        private static int nextThingId = 1;

        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.Stuff = stuff;
            thing.thingIDNumber = nextThingId++;
            thing.HitPoints = thing.MaxHitPoints;

            if (thing is ThingWithComps withComps)
            {
                foreach (CompProperties props in def.comps)
                {
                    ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                    comp.parent = withComps;
                    comp.props = props;
                    withComps.comps.Add(comp);
                }
            }

            if (thing is Pawn pawn) PawnsFinder.AllMapsWorldAndTemporary_AliveOrDead.Add(pawn);
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 position, Map map)
        {
            thing.SpawnSetup(map, position);
            return thing;
        }
    }

    public enum ThingRequestGroup
    {
        Everything,
        Pawn,
        Corpse
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public List<Thing> ThingsInGroup(ThingRequestGroup group) => AllThings
            .Where(t => group == ThingRequestGroup.Everything || (group == ThingRequestGroup.Pawn ? t is Pawn : t is Corpse))
            .ToList();
    }

    public class Map
    {
        public ListerThings listerThings = new ListerThings();
        // Text motes thrown on this map, in order.
        public List<string> moteTexts = new List<string>();
    }

    public static class MoteMaker
    {
        /// <summary>
        /// Only records the text on the map, whereas RimWorld spawns a floating text mote.
        /// </summary>
        public static void ThrowText(Vector3 loc, Map map, string text, float timeBeforeStartFadeout = -1f) => map.moteTexts.Add(text);
    }

    public static class Find
    {
        public static TickManager TickManager { get; set; } = new TickManager();
        public static LetterStack LetterStack { get; set; } = new LetterStack();
        public static MusicManagerPlay MusicManagerPlay { get; set; } = new MusicManagerPlay();
        public static List<Map> Maps { get; set; } = new List<Map>();
    }

    public class TickManager
    {
        private int ticksGameInt;

        public int TicksGame => ticksGameInt;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSingleTick()
        {
            ticksGameInt++;

            foreach (Map map in Find.Maps)
            {
                foreach (Thing pawn in map.listerThings.ThingsInGroup(ThingRequestGroup.Pawn))
                {
                    // Only spawned pawns tick here, whereas RimWorld ticks every spawned thing
                    // whose def asks for normal ticks and also runs rare and long ticks.
                    if (pawn.Spawned) pawn.Tick();
                }
            }

            Sustainer.EndUnmaintained();
        }
    }

    public class MessageTypeDef : Def
    {
    }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
        public Thing lookTarget;

        public override string ToString() => text;
    }

    public static class Messages
    {
        private static readonly List<Message> liveMessages = new List<Message>();

        public static IEnumerable<Message> LiveMessages => liveMessages;

        /// <summary>
        /// Messages stay in the list forever here and the historical argument is ignored, whereas
        /// RimWorld's live messages expire after a while.
        /// </summary>
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true) =>
            liveMessages.Add(new Message { text = text, def = def, lookTarget = lookTarget });
    }

    public class Letter
    {
        public string label;
        public string text;

        public override string ToString() => label;
    }

    public class LetterStack
    {
        private readonly List<Letter> letters = new List<Letter>();

        public IEnumerable<Letter> LettersListForReading => letters;

        public void ReceiveLetter(string label, string text) => letters.Add(new Letter { label = label, text = text });
    }

    public abstract class Gizmo
    {
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
    }

    public class Command_Action : Command
    {
        public Action action;
    }

    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (File.Exists(Path.Combine(ModLoader.ContentRoot, "Textures", itemPath + ".png")))
            {
                return new Texture2D { name = itemPath } as T;
            }

            // A failure goes to standard error here, whereas RimWorld writes it to its own log as
            // an error.
            if (reportFailure) Console.Error.WriteLine("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);
    }

    public static class GenCollection
    {
        private static readonly Random random = new Random();

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            List<T> items = source.ToList();
            // An empty source throws here, because Next(0) gives 0 and the list has no item 0.
            // RimWorld's RandomElement instead logs a warning and returns the default value.
            return items[random.Next(items.Count)];
        }

        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default(T)) =>
            source.Any() ? source.RandomElement() : fallback;
    }
}

namespace Verse.Sound
{
    public enum MaintenanceType
    {
        None,
        PerTick
    }

    public struct SoundInfo
    {
        public MaintenanceType Maintenance;

        public static SoundInfo OnCamera(MaintenanceType maint = MaintenanceType.None) => new SoundInfo { Maintenance = maint };
    }

    public class Sustainer
    {
        private static readonly List<Sustainer> playing = new List<Sustainer>();

        public readonly SoundDef def;
        private readonly SoundInfo info;
        private int lastMaintainTick;

        public static IEnumerable<Sustainer> Playing => playing;
        public bool Ended { get; private set; }

        public Sustainer(SoundDef def, SoundInfo info)
        {
            this.def = def;
            this.info = info;
            playing.Add(this);
            Maintain();
        }

        public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;

        public void End()
        {
            Ended = true;
            playing.Remove(this);
        }

        // A PerTick sustainer that was not maintained during the tick just run ends by itself.
        internal static void EndUnmaintained()
        {
            foreach (Sustainer sustainer in playing.ToList())
            {
                if (sustainer.info.Maintenance == MaintenanceType.PerTick && sustainer.lastMaintainTick < Find.TickManager.TicksGame)
                {
                    sustainer.End();
                }
            }
        }
    }

    public static class SoundStarter
    {
        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info) =>
            soundDef.sustain ? new Sustainer(soundDef, info) : null;
    }
}
