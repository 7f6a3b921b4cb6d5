/*
 * Checks the guards and edge cases behind the swap, scar and erasure behavior, using the same
 * World setup and the helpers imported from JobTests. Each test builds state through the swap
 * button, direct damage or ticks. It then asserts on the held weapon, hediffs, skills, messages,
 * sustainers or letters.
 */
using System.Linq;
using TensatsuStarblade.Example;
using Verse;
using Verse.Sound;
using Xunit;
using static TensatsuStarblade.Tests.JobTests;

namespace TensatsuStarblade.Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        private readonly World world = new World();

        /// <summary>
        /// Def name of whatever the wielder currently holds as primary.
        /// </summary>
        private string Held => world.wielder.equipment.Primary.def.defName;

        /// <summary>
        /// Cut damage with an explicit instigator and weapon def, so each damage filter can be
        /// triggered on its own; a null part lets the game choose.
        /// </summary>
        private void Hit(Pawn target, float amount, Thing instigator, ThingDef weapon, BodyPartRecord part = null) =>
            target.health.TakeDamage(new DamageInfo(DefDatabase<DamageDef>.GetNamed("Cut"), amount, instigator, part, weapon));

        [Fact]
        public void CooldownRejectsTheDrawWithItsHoursRoundedUp()
        {
            world.SwapButton().action();
            world.SwapButton().action();

            // After sheathing, the cooldown is 5000. At 2499 ticks in, 2501 remain, which rounds
            // up to 2 hours; one tick later, 2500 remain, which is exactly 1.
            world.Tick(2499);
            world.SwapButton().action();
            Assert.True(HasMessage("약 2시간 후"));
            world.Tick(1);
            world.SwapButton().action();
            Assert.True(HasMessage("약 1시간 후"));
            Assert.Equal("TensatsuStarblade_Sheathed", Held);

            // 2500 more ticks bring the cooldown to 0, so the draw goes through.
            world.Tick(2500);
            world.SwapButton().action();
            Assert.Equal("TensatsuStarblade_Drawn", Held);
        }

        [Fact]
        public void MeleeSkillBelowTheRequirementRejectsTheDraw()
        {
            // Melee 9 is one short of the required 10.
            world.wielder.skills.GetSkill(RimWorld.SkillDefOf.Melee).Level = 9;
            world.SwapButton().action();

            Assert.Equal("TensatsuStarblade_Sheathed", Held);
            Assert.True(HasMessage("근접 전투 10 이상이 필요하다."));
        }

        [Fact]
        public void SwapIsRefusedWithoutATargetDefOrWhenTheWeaponIsNotThePrimary()
        {
            CompTensatsuSwap comp = world.wielder.equipment.Primary.TryGetComp<CompTensatsuSwap>();
            ThingDef target = comp.Props.targetWeaponDef;
            // Clears the target def and restores it in finally, so the change cannot outlive this
            // test even if the action throws.
            comp.Props.targetWeaponDef = null;
            try
            {
                world.SwapButton().action();
            }
            finally
            {
                comp.Props.targetWeaponDef = target;
            }
            Assert.True(HasMessage("전환 대상 무기 Def가 없습니다."));

            // A blade made fresh and never equipped: its gizmo must refuse, leave the held weapon
            // alone and not destroy itself.
            ThingWithComps loose = (ThingWithComps)ThingMaker.MakeThing(world.wielder.equipment.Primary.def);
            ((Command_Action)loose.TryGetComp<CompTensatsuSwap>().GetEquippedGizmos(world.wielder).Single()).action();
            Assert.True(HasMessage("이 무기를 장비 중일 때만 전환할 수 있습니다."));
            Assert.Equal("TensatsuStarblade_Sheathed", Held);
            Assert.False(loose.Destroyed);
        }

        [Fact]
        public void CopiedHitPointsAreClampedToAtLeastOne()
        {
            // Zero hit points on the sheathed form become 1 on the drawn form rather than 0.
            world.wielder.equipment.Primary.HitPoints = 0;
            world.SwapButton().action();

            Assert.Equal(1, world.wielder.equipment.Primary.HitPoints);
        }

        [Fact]
        public void DamageIsIgnoredWhenZeroFromAnotherWeaponWithoutAPawnOrSelfInflicted()
        {
            world.SwapButton().action();
            ThingDef drawn = world.wielder.equipment.Primary.def;
            int skills = SkillTotal(world.wielder);

            // One hit per filter: zero damage, the sheathed weapon's def, no instigator, and the
            // wielder striking itself. None may scar or cost a skill level.
            Hit(world.foe, 0f, world.wielder, drawn);
            Hit(world.foe, 10f, world.wielder, DefDatabase<ThingDef>.GetNamed("TensatsuStarblade_Sheathed"));
            Hit(world.foe, 10f, null, drawn);
            Hit(world.wielder, 10f, world.wielder, drawn);

            Assert.DoesNotContain(world.foe.health.hediffSet.hediffs.Concat(world.wielder.health.hediffSet.hediffs), h => h.def.defName == "TensatsuScar");
            Assert.Equal(skills, SkillTotal(world.wielder));
        }

        [Fact]
        public void ScarSeverityIsClampedAndStacksOnOnePart()
        {
            world.SwapButton().action();
            BodyPartRecord torso = world.foe.def.bodyParts[0];

            // A 3-damage hit gives 0.15. A following 40-damage hit on the same part grows that
            // scar to 0.9, the clamped value the test expects.
            Hit(world.foe, 3f, world.wielder, world.wielder.equipment.Primary.def, torso);
            Assert.Equal(0.15f, Scar(world.foe, torso).Severity, 3);
            Hit(world.foe, 40f, world.wielder, world.wielder.equipment.Primary.def, torso);
            Assert.Equal(0.9f, Scar(world.foe, torso).Severity, 3);
        }

        [Fact]
        public void AttackerWithNoSkillLeftLosesNothing()
        {
            world.SwapButton().action();
            // With every skill at 0 there is nothing to take, so only the message appears and the
            // total stays 0.
            world.wielder.skills.skills.ForEach(s => s.Level = 0);

            world.Strike(world.foe, 10f);

            Assert.True(HasMessage("Kaede에게 더 이상 잃을 기억이 없다."));
            Assert.Equal(0, SkillTotal(world.wielder));
        }

        [Fact]
        public void MusicStopsWhenTheWielderIsDownedDeadOrNoLongerDrawn()
        {
            world.SwapButton().action();
            // 70 damage from the foe with no weapon; one tick later the music must be gone.
            Hit(world.wielder, 70f, world.foe, null);
            world.Tick(1);
            Assert.Empty(Sustainer.Playing);

            // A second World checks that dropping the drawn blade stops the music on the next
            // tick.
            World other = new World();
            other.SwapButton().action();
            other.wielder.equipment.TryDropEquipment(other.wielder.equipment.Primary, out _, other.wielder.Position);
            other.Tick(1);
            Assert.Empty(Sustainer.Playing);

            other.wielder.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("TensatsuStarblade_Drawn")));
            TensatsuMusicTracker.Start(other.wielder, DefDatabase<SoundDef>.GetNamed("TensatsuStarblade_DrawMusic"));
            // The dead wielder still holds the drawn blade, so only the death check can stop the
            // music on its own tick.
            other.wielder.Kill(null);
            other.wielder.Tick();
            Assert.Empty(Sustainer.Playing);
        }

        [Fact]
        public void SweepEnds600TicksAfterTheLastRegistrationAndRestartsOnANewOne()
        {
            // Advances to the next multiple of 30, so the sweep checks fall on known ticks from
            // here on.
            world.Tick(30 - Find.TickManager.TicksGame % 30);
            TensatsuDelayedErasureTracker.Register(world.foe);
            // Re-registering at tick 570 moves the end to 1170. The letter received at 1000 is
            // swept by 1030, while the one received at 1200 survives to 1230.
            world.Tick(570);
            TensatsuDelayedErasureTracker.Register(world.foe);
            world.Tick(430);
            Find.LetterStack.ReceiveLetter("Ronin is remembered", "");
            world.Tick(30);
            Assert.DoesNotContain(Find.LetterStack.LettersListForReading, l => l.label == "Ronin is remembered");

            world.Tick(170);
            Find.LetterStack.ReceiveLetter("Ronin is remembered", "");
            world.Tick(30);
            Assert.Contains(Find.LetterStack.LettersListForReading, l => l.label == "Ronin is remembered");

            // A fresh registration restarts the sweep, which removes the lingering letter within
            // 30 ticks.
            TensatsuDelayedErasureTracker.Register(world.foe);
            world.Tick(30);
            Assert.DoesNotContain(Find.LetterStack.LettersListForReading, l => l.label == "Ronin is remembered");
        }
    }
}
