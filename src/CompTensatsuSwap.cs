/*
 * Lets the equipped primary weapon be swapped for another weapon def through a single gizmo
 * button. Pressing it runs the checks in CanSwapNow, then SwapWeapon builds the replacement,
 * copies hit points and quality onto it, drops and vanishes the old weapon, and equips the new
 * one. Whether the target def is the drawn form decides the follow-up. Drawing resets mental
 * state, lowers mood, starts music and shows text. Sheathing stops the music and records a
 * cooldown that the next draw attempt checks.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace TensatsuStarblade
{
    /// <summary>
    /// One instance sits on each weapon form, and its properties name the form it turns into, so
    /// the sheathed and drawn defs point at each other.
    /// </summary>
    public class CompTensatsuSwap : ThingComp
    {
        /// <summary>
        /// Casts the base props field to this component's own properties type.
        /// </summary>
        public CompProperties_TensatsuSwap Props => (CompProperties_TensatsuSwap)props;

        /// <summary>
        /// Starts from the def's UI icon and replaces it only when iconPath is set and the texture
        /// loads; passing false to Get means a missing texture returns null rather than reporting
        /// an error.
        /// </summary>
        private Texture2D GetButtonIcon()
        {
            Texture2D icon = parent.def.uiIcon;

            if (!string.IsNullOrEmpty(Props.iconPath))
            {
                Texture2D custom = ContentFinder<Texture2D>.Get(Props.iconPath, false);
                if (custom != null)
                {
                    icon = custom;
                }
            }

            return icon;
        }

        /// <summary>
        /// Yields one command whose delegate captures the given pawn, so the swap acts on that pawn
        /// when the button is clicked.
        /// </summary>
        public IEnumerable<Gizmo> GetEquippedGizmos(Pawn pawn)
        {
            Texture2D icon = GetButtonIcon();

            if (icon == null)
            {
                icon = parent.def.uiIcon;
            }

            yield return new Command_Action
            {
                defaultLabel = Props.buttonLabel,
                defaultDesc = Props.buttonDesc,
                icon = icon,
                action = delegate
                {
                    SwapWeapon(pawn);
                }
            };
        }

        /// <summary>
        /// Only the draw direction is gated. Sheathing returns true at once, and a pawn with no
        /// skills or no melee record also passes the skill check.
        /// </summary>
        private bool CanSwapNow(Pawn pawn)
        {
            if (!Props.isDrawAction)
            {
                return true;
            }

            int left = TensatsuCooldownTracker.TicksLeft(pawn);

            if (left > 0)
            {
                // A tick count becomes whole in-game hours at 2500 ticks per hour, rounded up:
                // 3000 ticks left gives 1.2, shown as 2 hours.
                int hours = Mathf.CeilToInt(left / 2500f);

                Messages.Message(
                    "아라야시키의 봉인이 아직 식지 않았다. 약 " + hours.ToString() + "시간 후 다시 시도할 수 있다.",
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    false
                );

                return false;
            }

            if (pawn.skills != null)
            {
                SkillRecord meleeSkill = pawn.skills.GetSkill(SkillDefOf.Melee);

                if (meleeSkill != null)
                {
                    if (meleeSkill.Level < Props.requiredMeleeSkill)
                    {
                        Messages.Message(
                            "아라야시키는 아직 " + pawn.LabelShort + "를 인정하지 않았다. " +
                            "근접 전투 " + Props.requiredMeleeSkill.ToString() + " 이상이 필요하다.",
                            pawn,
                            MessageTypeDefOf.RejectInput,
                            false
                        );

                        return false;
                    }
                }
            }

            return true;
        }

        private void SwapWeapon(Pawn pawn)
        {
            // Cooldown and skill are checked before any def or equipment checks, so a failure here
            // shows its own message and changes nothing.
            if (!CanSwapNow(pawn))
            {
                return;
            }

            if (Props.targetWeaponDef == null)
            {
                Messages.Message(
                    "전환 대상 무기 Def가 없습니다.",
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    false
                );

                return;
            }

            ThingWithComps oldWeapon = parent;

            if (oldWeapon == null)
            {
                Messages.Message(
                    "기존 무기를 찾을 수 없습니다.",
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    false
                );

                return;
            }

            // The swap only proceeds when this exact weapon object is the pawn's primary, not
            // merely a weapon of the same def.
            if (pawn.equipment == null || pawn.equipment.Primary != oldWeapon)
            {
                Messages.Message(
                    "이 무기를 장비 중일 때만 전환할 수 있습니다.",
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    false
                );

                return;
            }

            // The new weapon keeps the old one's stuff. The "as" cast yields null if the def does
            // not produce a ThingWithComps, which the next check catches.
            ThingWithComps newWeapon = ThingMaker.MakeThing(
                Props.targetWeaponDef,
                oldWeapon.Stuff
            ) as ThingWithComps;

            if (newWeapon == null)
            {
                Messages.Message(
                    "새 무기를 만들 수 없습니다.",
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    false
                );

                return;
            }

            // Data is copied while the old weapon is still intact, before it is dropped and
            // destroyed.
            CopyWeaponData(oldWeapon, newWeapon);

            ThingWithComps droppedWeapon;

            bool success = pawn.equipment.TryDropEquipment(
                oldWeapon,
                out droppedWeapon,
                pawn.Position,
                false
            );

            if (!success)
            {
                Messages.Message(
                    "무기 전환에 실패했습니다.",
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    false
                );

                // The replacement was never spawned or equipped, so it is vanished to leave
                // nothing behind when the drop fails.
                newWeapon.Destroy(DestroyMode.Vanish);
                return;
            }

            if (droppedWeapon != null && !droppedWeapon.Destroyed)
            {
                // The dropped old form is removed so that only one form of the weapon exists after
                // the swap.
                droppedWeapon.Destroy(DestroyMode.Vanish);
            }

            // The primary slot was emptied by the drop, so the new weapon fills it.
            pawn.equipment.AddEquipment(newWeapon);

            // The branch depends on the target def's name, so any other target def, including
            // unrelated ones, follows the sheathing path.
            if (Props.targetWeaponDef.defName == TensatsuUtility.DrawnWeaponDefName)
            {
                Messages.Message(
                    "나를 지우며, 너를 지운다.",
                    pawn,
                    MessageTypeDefOf.ThreatBig,
                    true
                );

                TensatsuUtility.ForceRecoverMentalState(pawn);

                if (pawn.needs != null && pawn.needs.mood != null)
                {
                    // Mood is set just above empty, the level the tick patch then holds.
                    pawn.needs.mood.CurLevel = TensatsuUtility.DrawnMoodLevel;
                }

                if (Props.drawSoundDef != null && pawn.Map != null)
                {
                    TensatsuMusicTracker.Start(
                        pawn,
                        Props.drawSoundDef
                    );
                }

                if (pawn.Map != null)
                {
                    MoteMaker.ThrowText(
                        pawn.DrawPos,
                        pawn.Map,
                        "나를 지우며,\n너를 지운다.",
                        5f
                    );
                }
            }
            else
            {
                TensatsuMusicTracker.Stop(pawn);

                // The cooldown is stored on sheathing and read back by CanSwapNow on the next
                // draw. A value of zero or less skips it.
                if (Props.cooldownTicks > 0)
                {
                    TensatsuCooldownTracker.SetCooldown(
                        pawn,
                        Props.cooldownTicks
                    );
                }

                Messages.Message(
                    "아라야시키를 납도했다.",
                    pawn,
                    MessageTypeDefOf.PositiveEvent,
                    false
                );
            }
        }

        private void CopyWeaponData(ThingWithComps oldWeapon, ThingWithComps newWeapon)
        {
            // Hit points are carried over but kept between 1 and the new form's maximum: 150
            // against a maximum of 120 becomes 120.
            newWeapon.HitPoints = Mathf.Clamp(
                oldWeapon.HitPoints,
                1,
                newWeapon.MaxHitPoints
            );

            CompQuality oldQuality = oldWeapon.TryGetComp<CompQuality>();
            CompQuality newQuality = newWeapon.TryGetComp<CompQuality>();

            // Quality is copied only when both forms have a quality component. Otherwise the new
            // weapon keeps whatever quality it was created with.
            if (oldQuality != null && newQuality != null)
            {
                newQuality.SetQuality(
                    oldQuality.Quality,
                    ArtGenerationContext.Outsider
                );
            }
        }
    }
}
