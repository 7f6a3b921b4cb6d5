/*
 * Exercises the mod end to end through a World built for each test. Each test presses the
 * wielder's swap button, deals damage, kills or advances ticks. It then reads back equipment,
 * hediffs, skills, needs, sustainers, messages, letters and mote texts. The static helpers below
 * are also imported by RuleTests. Harmony patches, live messages, playing sustainers and the mod's
 * trackers are all reached statically, so one test's leftovers could affect another running at the
 * same time. That is why parallel execution is switched off below.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using TensatsuStarblade.Example;
using Verse;
using Verse.AI;
using Verse.Sound;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TensatsuStarblade.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, through the mod as the example host loads and plays it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test method, so each test starts
        /// from its own World.
        /// </summary>
        private readonly World world = new World();

        /// <summary>
        /// SingleOrDefault returns null when the part has no scar and throws if two scars sit on
        /// one part, so a repeated hit must grow one hediff rather than add another.
        /// </summary>
        internal static Hediff Scar(Pawn pawn, BodyPartRecord part) =>
            pawn.health.hediffSet.hediffs.SingleOrDefault(h => h.def.defName == "TensatsuScar" && h.Part == part);

        /// <summary>
        /// Substring match over the live messages, so a fragment such as a pawn's name is enough to
        /// find a message.
        /// </summary>
        internal static bool HasMessage(string text) => Messages.LiveMessages.Any(m => m.text.Contains(text));

        /// <summary>
        /// Only levels are summed and progress within a level is ignored, so losing one level shows
        /// up as a drop of exactly one.
        /// </summary>
        internal static int SkillTotal(Pawn pawn) => pawn.skills.skills.Sum(s => s.Level);

        [Fact]
        public void StartupAppliesAllSixPatches()
        {
            // Keeps the methods whose patch info lists this mod's Harmony id among its owners,
            // named as DeclaringType.Method.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("sea.tensatsustarblade.arayashiki"))
                .Select(m => m.DeclaringType.Name + "." + m.Name);

            // Both sides are in ordinal order, so the sequences compare element by element without
            // culture-dependent sorting, and any extra or missing patch fails the test.
            Assert.Equal(
                new[] { "Hediff_Injury.Heal", "MentalStateHandler.TryStartMentalState", "Pawn.GetGizmos", "Pawn.Tick", "Pawn_HealthTracker.PostApplyDamage", "TickManager.DoSingleTick" },
                patched.OrderBy(n => n, System.StringComparer.Ordinal));
        }

        [Fact]
        public void SwapButtonComesFromTheEquippedWeapon()
        {
            // Label, the start of the description and the icon name are read from the gizmo the
            // equipped weapon provides.
            Command_Action button = world.SwapButton();

            Assert.Equal("발도", button.defaultLabel);
            Assert.StartsWith("아라야시키를 뽑는다", button.defaultDesc);
            Assert.Equal("UI/TensatsuStarblade_Swap", button.icon.name);
        }

        [Fact]
        public void DrawSwapsToTheDrawnFormWithItsEffects()
        {
            ThingWithComps sheathed = world.wielder.equipment.Primary;
            // Legendary quality and a berserk state are set before drawing, so the asserts can
            // show quality carried over and the mental state ended by the swap.
            sheathed.TryGetComp<CompQuality>().SetQuality(QualityCategory.Legendary, ArtGenerationContext.Colony);
            world.wielder.MentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("Berserk"));

            world.SwapButton().action();

            ThingWithComps drawn = world.wielder.equipment.Primary;
            Assert.Equal("TensatsuStarblade_Drawn", drawn.def.defName);
            Assert.Equal(120, drawn.HitPoints);
            Assert.Equal(QualityCategory.Legendary, drawn.TryGetComp<CompQuality>().Quality);
            Assert.True(sheathed.Destroyed);
            Assert.False(world.wielder.InMentalState);
            // Drawing pins the wielder's mood at 0.01 rather than leaving it as it was.
            Assert.Equal(0.01f, world.wielder.needs.mood.CurLevel);
            Assert.Contains(Sustainer.Playing, s => s.def.defName == "TensatsuStarblade_DrawMusic");
            Assert.Contains("나를 지우며,\n너를 지운다.", world.map.moteTexts);
            // The drawn-blade alert must target the wielder and use the big-threat message type.
            Assert.Contains(Messages.LiveMessages, m => m.lookTarget == world.wielder && m.def == MessageTypeDefOf.ThreatBig);
        }

        [Fact]
        public void SheatheStopsMusicAndSetsTheCooldown()
        {
            // The first press draws and the second sheathes.
            world.SwapButton().action();
            world.SwapButton().action();

            Assert.Equal("TensatsuStarblade_Sheathed", world.wielder.equipment.Primary.def.defName);
            Assert.Empty(Sustainer.Playing);
            // 5000 ticks is two in-game hours at RimWorld's 2500 ticks per hour.
            Assert.Equal(5000, TensatsuCooldownTracker.TicksLeft(world.wielder));
            Assert.Contains(Messages.LiveMessages, m => m.lookTarget == world.wielder && m.text == "아라야시키를 납도했다.");
        }

        [Fact]
        public void TickWhileDrawnHoldsMoodEndsMentalStateAndSilencesMusic()
        {
            world.wielder.MentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("Berserk"));
            // Equips the drawn form and starts the music straight through the tracker, bypassing
            // the swap, so only the per-tick handling is under test.
            world.wielder.equipment.TryDropEquipment(world.wielder.equipment.Primary, out _, world.wielder.Position);
            world.wielder.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(TensatsuUtility.DrawnWeaponDefName)));
            TensatsuMusicTracker.Start(world.wielder, DefDatabase<SoundDef>.GetNamed("TensatsuStarblade_DrawMusic"));

            // Five ticks pass with the pawn still berserk, which shows the tick handling ends the
            // state itself.
            world.Tick(5);

            Assert.Equal(0.01f, world.wielder.needs.mood.CurLevel);
            Assert.False(world.wielder.InMentalState);
            // The game's own music manager is silenced while the mod's single sustainer keeps
            // playing.
            Assert.False(Find.MusicManagerPlay.IsPlaying);
            Assert.Single(Sustainer.Playing);
        }

        [Fact]
        public void NoMentalStateStartsWhileDrawn()
        {
            MentalStateDef berserk = DefDatabase<MentalStateDef>.GetNamed("Berserk");
            world.SwapButton().action();

            Assert.False(world.wielder.MentalStateHandler.TryStartMentalState(berserk));
            Assert.False(world.wielder.InMentalState);
            // The foe can still go berserk, so the block applies only to the pawn holding the
            // drawn blade.
            Assert.True(world.foe.MentalStateHandler.TryStartMentalState(berserk));
        }

        [Fact]
        public void InjuriesOnAScarredPartDoNotHeal()
        {
            BodyPartRecord torso = world.foe.def.bodyParts[0];
            BodyPartRecord head = world.foe.def.bodyParts[1];
            DamageDef cut = DefDatabase<DamageDef>.GetNamed("Cut");
            // The head cut is self-inflicted with no weapon, so it leaves no scar; the later torso
            // cut from the drawn weapon does.
            world.foe.health.TakeDamage(new DamageInfo(cut, 10f, world.foe, head, null));
            world.SwapButton().action();
            world.foe.health.TakeDamage(new DamageInfo(cut, 10f, world.wielder, torso, world.wielder.equipment.Primary.def));

            // Each injury tries to heal by 4: the scarred torso stays at 10, while the head drops
            // from 10 to 6.
            world.foe.health.hediffSet.hediffs.OfType<Hediff_Injury>().ToList().ForEach(h => h.Heal(4f));

            Assert.Equal(10f, world.foe.health.hediffSet.hediffs.OfType<Hediff_Injury>().Single(h => h.Part == torso).Severity);
            Assert.Equal(6f, world.foe.health.hediffSet.hediffs.OfType<Hediff_Injury>().Single(h => h.Part == head).Severity);
        }

        [Fact]
        public void DrawnHitScarsTheVictimAndCostsTheAttackerASkillLevel()
        {
            BodyPartRecord torso = world.foe.def.bodyParts[0];
            world.SwapButton().action();
            int before = SkillTotal(world.wielder);

            // A 14-damage hit is expected to leave a 0.4 scar, compared to three decimals.
            world.foe.health.TakeDamage(new DamageInfo(DefDatabase<DamageDef>.GetNamed("Cut"), 14f, world.wielder, torso, world.wielder.equipment.Primary.def));

            Assert.Equal(0.4f, Scar(world.foe, torso).Severity, 3);
            Assert.Contains("천살 검흔", world.map.moteTexts);
            Assert.Equal(before - 1, SkillTotal(world.wielder));
            // Some skill must end at level 11 with zero progress toward the next level.
            Assert.Contains(world.wielder.skills.skills, s => s.Level == 11 && s.xpSinceLastLevel == 0f);
            Assert.True(HasMessage("Kaede의 기억이 찢겨나갔다."));
        }

        [Fact]
        public void SlainVictimIsErased()
        {
            world.SwapButton().action();
            // A message naming the foe is posted before the kill, so its removal can be checked
            // afterwards.
            Messages.Message("Ronin의 흔적", world.foe, MessageTypeDefOf.NegativeEvent);

            // 150 damage is enough to kill the foe outright.
            world.Strike(world.foe, 150f);

            Assert.True(world.foe.Dead);
            Assert.True(world.foe.Corpse.Destroyed);
            Assert.Empty(world.map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
            Assert.Empty(world.wielder.needs.mood.thoughts.memories.Memories);
            Assert.Empty(world.wielder.relations.DirectRelations);
            Assert.Empty(world.foe.relations.DirectRelations);
            Assert.DoesNotContain(Find.LetterStack.LettersListForReading, l => l.label.Contains("Ronin"));
            Assert.False(HasMessage("Ronin"));
            Assert.Contains("존재 소멸", world.map.moteTexts);
        }

        [Fact]
        public void DelayedSweepStripsWhatComesAfterTheKill()
        {
            world.SwapButton().action();
            world.Strike(world.foe, 150f);
            // A memory and a letter arrive after the kill; the 30 ticks that follow let the
            // delayed sweep run and remove both.
            world.wielder.needs.mood.thoughts.memories.TryGainMemory(DefDatabase<ThoughtDef>.GetNamed("Insulted"), world.foe);
            Find.LetterStack.ReceiveLetter("Ronin remembered", "");

            world.Tick(30);

            Assert.Empty(world.wielder.needs.mood.thoughts.memories.Memories);
            Assert.DoesNotContain(Find.LetterStack.LettersListForReading, l => l.label == "Ronin remembered");
        }

        [Fact]
        public void TrackersKeepOneCooldownAndOneSustainerPerPawn()
        {
            SoundDef music = DefDatabase<SoundDef>.GetNamed("TensatsuStarblade_DrawMusic");
            // 100 ticks set, then 40 pass, leaving 60; the foe never had a cooldown, so it reads
            // 0.
            TensatsuCooldownTracker.SetCooldown(world.wielder, 100);
            world.Tick(40);
            TensatsuMusicTracker.Start(world.wielder, music);
            // Starting twice for the same pawn keeps one sustainer, so with the foe's there are
            // two in total.
            TensatsuMusicTracker.Start(world.wielder, music);
            TensatsuMusicTracker.Start(world.foe, music);

            Assert.Equal(60, TensatsuCooldownTracker.TicksLeft(world.wielder));
            Assert.Equal(0, TensatsuCooldownTracker.TicksLeft(world.foe));
            Assert.Equal(2, Sustainer.Playing.Count());

            TensatsuMusicTracker.Stop(world.wielder);
            // Maintain keeps the foe's sustainer alive, so only the wielder's stop takes effect.
            TensatsuMusicTracker.Maintain(world.foe);
            Assert.Single(Sustainer.Playing);
            // Stopping the foe's music leaves no sustainer playing for whatever runs next.
            TensatsuMusicTracker.Stop(world.foe);
        }
    }
}
