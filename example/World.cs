/*
 * Builds the scene the example runs against. The static constructor runs once, before the first
 * World is made. It climbs from the program's base directory to the first folder that holds
 * About/About.xml and loads the mod from there. Each instance resets the shared Find.Maps to its
 * own map, ends every playing sustainer and spawns two humans side by side. It then gives the
 * wielder the sheathed blade, a Rival relation with the foe and an Insulted memory about the foe.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace TensatsuStarblade.Example
{
    /// <summary>
    /// Does the host's part: loads the mod (which runs its startup) once, then builds a map with the
    /// wielder holding the sheathed blade and a foe.
    /// </summary>
    public class World
    {
        public readonly Map map = new Map();
        public readonly Pawn wielder;
        public readonly Pawn foe;

        static World()
        {
            string root = System.AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
            ModLoader.LoadMod(root, typeof(TensatsuStarbladeStartup).Assembly);
        }

        public World()
        {
            Find.Maps.Clear();
            Find.Maps.Add(map);
            // ToList copies the list first because End removes each sustainer from it.
            Verse.Sound.Sustainer.Playing.ToList().ForEach(s => s.End());
            wielder = MakePawn("Kaede", 12, new IntVec3(10, 0, 10));
            foe = MakePawn("Ronin", 6, new IntVec3(11, 0, 10));
            wielder.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("TensatsuStarblade_Sheathed")));
            wielder.relations.AddDirectRelation(DefDatabase<PawnRelationDef>.GetNamed("Rival"), foe);
            wielder.needs.mood.thoughts.memories.TryGainMemory(DefDatabase<ThoughtDef>.GetNamed("Insulted"), foe);
        }

        private Pawn MakePawn(string name, int skillLevel, IntVec3 position)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
            pawn.name = name;
            pawn.skills.skills.ForEach(s => s.Level = skillLevel);
            GenSpawn.Spawn(pawn, position, map);
            return pawn;
        }

        /// <summary>
        /// Takes the last Command_Action among the wielder's gizmos as the swap button, so it
        /// depends on the order the gizmos come in.
        /// </summary>
        public Command_Action SwapButton() => wielder.GetGizmos().OfType<Command_Action>().Last();

        public void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        // The wielder strikes the target with whatever it holds.
        public void Strike(Pawn target, float amount) =>
            target.health.TakeDamage(new DamageInfo(DefDatabase<DamageDef>.GetNamed("Cut"), amount, wielder, null, wielder.equipment.Primary?.def));
    }
}
