using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// Store-shelf helpers built on the game's own <see cref="ShelfSection"/> API.
    /// </summary>
    internal static class Shelving
    {
        /// <summary>Every shelf section that isn't full yet.</summary>
        public static List<ShelfSection> Unfilled()
        {
            // A section that throws on the check is treated as full rather than breaking the whole
            // list.
            return Ducks.Sections().FindAll(s => { try { return !s.IsShelfFull(); } catch { return false; } });
        }

        /// <summary>Every shelf section that has at least one duck on it.</summary>
        public static List<ShelfSection> Stocked()
        {
            // A section whose ducks cannot be read counts as empty.
            return Ducks.Sections().FindAll(s => { try { return Ducks.PlacedDucks(s).Count > 0; } catch { return false; } });
        }

        /// <summary>
        /// Put matching loose ducks on the section, up to <paramref name="max"/>.
        /// A duck is only shelved where the section accepts it.
        /// Returns how many ducks were shelved.
        /// </summary>
        public static int Fill(ShelfSection section, List<Duck> loose, int max = int.MaxValue)
        {
            int done = 0;
            // Walks backwards so RemoveAt(i) does not shift the indices still to visit; shelved
            // ducks leave the caller's list.
            for (int i = loose.Count - 1; i >= 0 && done < max; i--)
            {
                Duck duck = loose[i];
                try
                {
                    // Checked per duck because each AddDuck can fill the section; a full section
                    // ends the loop early.
                    if (section.IsShelfFull())
                        break;
                    if (!section.IsCorrectDuck(duck) || !section.CanAcceptDuck(duck))
                        continue;
                    // Detached from its current state before the section takes it.
                    Ducks.MakeLoose(duck);
                    section.AddDuck(duck);
                    loose.RemoveAt(i);
                    done++;
                }
                catch (Exception e)
                {
                    // A failed duck is logged and skipped, so the count covers only ducks actually
                    // shelved.
                    PriroTiaMod.Instance.Logger.LogWarning($"Could not shelve a duck: {e.Message}");
                }
            }
            return done;
        }

        /// <summary>
        /// Take every shelved duck off its shelf, each one put on the floor near
        /// <paramref name="dropNear"/>. Returns how many ducks were taken.
        /// </summary>
        public static int Empty(ShelfSection section, Vector3 dropNear, float radius)
        {
            int done = 0;
            // Iterates the list returned before any removal, so RemoveDuck inside the loop does
            // not disturb it.
            foreach (Duck duck in Ducks.PlacedDucks(section))
            {
                try
                {
                    section.RemoveDuck(duck);
                    Ducks.DropOnFloorNear(duck, dropNear, radius);
                    done++;
                }
                catch (Exception e)
                {
                    PriroTiaMod.Instance.Logger.LogWarning($"Could not unshelve a duck: {e.Message}");
                }
            }
            return done;
        }

        /// <summary>The live shelf sections of a shelf object, in its own ordering.</summary>
        public static List<ShelfSection> SectionsOf(Shelf shelf)
        {
            var list = new List<ShelfSection>();
            try
            {
                var sections = shelf.shelfSections;
                if (sections == null)
                    return list;
                for (int i = 0; i < sections.Count; i++)
                {
                    // Dead or destroyed entries come back null and are left out.
                    ShelfSection section = Ducks.Live(sections[i]);
                    if (section != null)
                        list.Add(section);
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>A random element of a non-empty list.</summary>
        public static T Pick<T>(List<T> list)
        {
            // Integer Range excludes the upper bound, so the index is 0 to Count-1; an empty list
            // throws.
            return list[UnityEngine.Random.Range(0, list.Count)];
        }
    }
}
