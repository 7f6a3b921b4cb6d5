/*
 * Runs a console loop that drives the mod through the World scene. Main builds one World, splits
 * each input line on spaces and hands the words to Run, which applies one command to the wielder
 * or the foe. Run copies the live messages before the command and prints only those added by it.
 * PrintStatus dumps one pawn's state and the shared scene state. Bad numbers and missing arguments
 * reach Main as FormatException or IndexOutOfRangeException and print the usage line, and any
 * other exception ends the program.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace TensatsuStarblade.Example
{
    /// <summary>
    /// Reads one command a line: click | tick N | strike foe|wielder N | break P | heal P N | melee P N | status P | quit,
    /// where P is wielder or foe.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            World world = new World();
            Console.WriteLine("Loaded " + ModLoader.ModName + "; " + world.wielder.LabelShort + " holds " + world.wielder.equipment.Primary.LabelShort + ", facing " + world.foe.LabelShort + ".");

            string line;
            // ReadLine gives null at end of input, which ends the loop the same way quit does.
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;

                try
                {
                    Run(world, words);
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
                {
                    Console.WriteLine("usage: click | tick N | strike foe|wielder N | break P | heal P N | melee P N | status P | quit");
                }
            }
        }

        private static void Run(World world, string[] words)
        {
            // ToList copies the list, so messages added by this command are not in the copy, and
            // the Except at the end finds exactly those messages.
            var before = Messages.LiveMessages.ToList();
            // Any second word other than foe, or no second word, selects the wielder. So status
            // alone reports the wielder, and strike wielder 5 makes the wielder hit itself,
            // because Strike always uses the wielder as the attacker.
            Pawn pawn = words.Length > 1 && words[1] == "foe" ? world.foe : world.wielder;

            switch (words[0])
            {
                case "click":
                    // Last throws if the wielder offers no Command_Action, and Main does not catch
                    // that exception.
                    Command_Action button = world.SwapButton();
                    Console.WriteLine("Clicking '" + button.defaultLabel + "' (" + button.defaultDesc + ", icon " + (button.icon?.name ?? "none") + ")");
                    button.action();
                    break;
                case "tick":
                    world.Tick(int.Parse(words[1]));
                    Console.WriteLine("Tick " + Find.TickManager.TicksGame);
                    break;
                case "strike":
                    world.Strike(pawn, float.Parse(words[2]));
                    break;
                case "break":
                    Console.WriteLine("Mental state started: " + pawn.MentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("Berserk")));
                    break;
                case "heal":
                    // ToList copies the injuries because Heal removes a healed injury from the
                    // hediffs list, and changing the live list would break its enumeration. Each
                    // injury loses N severity: an injury at 8 healed by 5 is left at 3, and a
                    // second heal by 5 takes it to -2, which removes it.
                    pawn.health.hediffSet.hediffs.OfType<Hediff_Injury>().ToList().ForEach(h => h.Heal(float.Parse(words[2])));
                    break;
                case "melee":
                    // The Level setter clamps to 0..20, so melee wielder 25 stores 20.
                    pawn.skills.GetSkill(SkillDefOf.Melee).Level = int.Parse(words[2]);
                    break;
                case "status":
                    PrintStatus(world, pawn);
                    break;
                default:
                    // An unknown command becomes a FormatException, so Main prints the usage line.
                    throw new FormatException();
            }

            foreach (Message message in Messages.LiveMessages.Except(before)) Console.WriteLine("Message: " + message.text);
        }

        private static void PrintStatus(World world, Pawn pawn)
        {
            ThingWithComps weapon = pawn.equipment.Primary;
            Console.WriteLine(pawn.LabelShort + (pawn.Dead ? " (dead)" : pawn.Downed ? " (downed)" : "") + ", tick " + Find.TickManager.TicksGame);
            Console.WriteLine("  weapon: " + (weapon == null ? "none" : weapon.def.defName + " " + weapon.HitPoints + "/" + weapon.MaxHitPoints + " hp, quality " + weapon.TryGetComp<CompQuality>()?.Quality));
            Console.WriteLine("  mood: " + pawn.needs.mood.CurLevel.ToString("0.00") + ", mental state: " + (pawn.MentalState?.def.defName ?? "none"));
            Console.WriteLine("  skills: " + string.Join(", ", pawn.skills.skills.Select(s => s.def.label + " " + s.Level)));
            // A hediff without a part prints nothing after "on", because concatenating a null part
            // gives an empty string.
            Console.WriteLine("  hediffs: " + string.Join(", ", pawn.health.hediffSet.hediffs.Select(h => h.def.defName + " on " + h.Part + " " + h.Severity.ToString("0.00"))));
            Console.WriteLine("  memories: " + string.Join(", ", pawn.needs.mood.thoughts.memories.Memories.Select(m => m.def.defName + (m.otherPawn != null ? " (" + m.otherPawn.LabelShort + ")" : ""))));
            Console.WriteLine("  relations: " + string.Join(", ", pawn.relations.DirectRelations.Select(r => r.def.defName + " " + r.otherPawn.LabelShort)));
            Console.WriteLine("  messages: " + string.Join(" | ", Messages.LiveMessages.Select(m => m.text)));
            Console.WriteLine("  letters: " + string.Join(" | ", Find.LetterStack.LettersListForReading.Select(l => l.label)));
            Console.WriteLine("  corpses on map: " + string.Join(", ", world.map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse).Select(c => ((Corpse)c).InnerPawn.LabelShort)));
            Console.WriteLine("  music: " + (string.Join(", ", Sustainer.Playing.Select(s => s.def.defName)) + (Find.MusicManagerPlay.IsPlaying ? " (game music on)" : " (game music silenced)")));
        }
    }
}
