/*
 * Runs a meteor impact as a coroutine. It collects the network objects this peer owns inside the
 * destruction cylinder and outside every dome, then sorts them by distance from the landing point.
 * Each one then gets the fate Targets chooses for it. The coroutine yields after every 40 handled
 * objects, so a large strike spreads over several frames. Ownership and validity are checked again
 * before each object is handled, since objects can go or change owner between frames. Domes builds
 * the list of domes that callers pass in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EternalMeteor.Logic;
using EternalMeteor.Protection;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    // The impact: every destructible the falling meteorite can reach is killed, shattered, or
    // burnt.
    internal static class MeteorStrike
    {
        /// <summary>
        /// For example, 100 targets yield after the 40th and 80th and finish in the third frame.
        /// </summary>
        const int PerFrame = 40;
        /// <summary>
        /// Counts shattered pieces only: the first 60 keep their fragments and destroyed effects.
        /// </summary>
        const int FullEffectsBudget = 60;
        const float LethalDamage = 10000000f;

        internal static IEnumerator Run(MeteorEvent meteor, List<Dome> domes)
        {
            if (ZNetScene.instance == null)
            {
                yield break;
            }

            var impact = meteor.Landing;
            var impactPoint = impact.ToVec3();
            var targets = new List<ZNetView>();
            foreach (var instance in ZNetScene.instance.m_instances)
            {
                var view = instance.Value;
                // Objects owned by other peers are left out here.
                if (view != null && view.IsValid() && view.IsOwner()
                    && DestructionArea.Destroys(impactPoint, meteor.Radius, view.transform.position.ToVec3(), domes))
                {
                    targets.Add(view);
                }
            }

            // Near to far, so the nearest are handled first.
            targets.Sort((a, b) => (a.transform.position - impact).sqrMagnitude
                .CompareTo((b.transform.position - impact).sqrMagnitude));

            int killed = 0, shattered = 0, burnt = 0, handled = 0;
            foreach (var view in targets)
            {
                // Skipped objects do not increase handled, so they do not bring the next yield
                // sooner.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }

                try
                {
                    switch (Targets.FateOf(view.gameObject))
                    {
                        case Fate.Kill:
                            Kill(view.GetComponent<Character>(), impact);
                            killed++;
                            break;
                        case Fate.Shatter:
                            // The budget is tested before the increment, so pieces 0 to 59 get
                            // full effects.
                            Shatter(view.GetComponent<WearNTear>(), shattered < FullEffectsBudget);
                            shattered++;
                            break;
                        case Fate.Obliterate:
                            // Trees, rocks and plants are removed outright, without damage or
                            // drops.
                            ZNetScene.instance.Destroy(view.gameObject);
                            burnt++;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Targets are destroyed across frames; one that went between the scan and
                    // here must not end the strike or the coroutine.
                    Log.ErrorOnce("Impact", "MeteorStrike", e);
                }

                handled++;
                if (handled % PerFrame == 0)
                {
                    yield return null;
                }
            }

            if (killed + shattered + burnt > 0)
            {
                Log.Info("Impact", "meteor " + meteor.Id + ": "
                    + killed + " killed, " + shattered + " build pieces destroyed, "
                    + burnt + " trees, rocks and plants burnt");
            }
        }

        // The meteor's own domes plus those of every active protection stone.
        internal static List<Dome> Domes(MeteorEvent meteor)
        {
            // The meteor's domes are copied, so adding stone domes leaves meteor.Domes unchanged.
            var domes = new List<Dome>(meteor.Domes);
            foreach (var stone in ProtectionStone.Active)
            {
                if (stone != null)
                {
                    domes.Add(stone.Dome);
                }
            }

            return domes;
        }

        static void Kill(Character character, Vector3 impact)
        {
            if (character == null || character.IsDead())
            {
                return;
            }

            // The push direction is flattened, then tilted upward: away along +X gives a direction
            // of about (0.71, 0.71, 0). A character exactly at the impact gets a zero flat vector
            // and is pushed straight up.
            var away = character.transform.position - impact;
            away.y = 0f;
            var hit = new HitData();
            hit.m_damage.m_damage = LethalDamage;
            hit.m_point = character.transform.position;
            hit.m_dir = (away.normalized + Vector3.up).normalized;
            hit.m_hitType = HitData.HitType.Impact;
            hit.m_pushForce = 60f;
            character.Damage(hit);
        }

        static void Shatter(WearNTear piece, bool fullEffects)
        {
            if (piece == null)
            {
                return;
            }

            // Beyond the effects budget pieces fall quietly, without fragments or effects.
            if (!fullEffects)
            {
                // Fragments are turned off and the destroyed effects are replaced by an empty
                // list.
                piece.m_autoCreateFragments = false;
                piece.m_destroyedEffect = new EffectList();
            }

            // The second argument is the inverse of the BuildingsDropResources setting.
            piece.Destroy(null, !ConfigManager.BuildingsDropResources.Value);
        }
    }
}
