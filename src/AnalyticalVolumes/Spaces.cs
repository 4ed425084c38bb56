/*
 * Keeps an ordered list of spaces where each space's id equals its list index, so the indexer
 * looks spaces up directly by id. NewSpace, NewThermalZone and Add all use the current count as
 * the next id, keeping ids dense from zero. Add stores a clone rather than the caller's object,
 * and invalid ids or null input produce a warning plus null or InvalidSpaceId instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticalVolumes
{
    public class Spaces : System.Collections.Generic.IEnumerable<Space>
    {
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return spaceList.GetEnumerator();
        }

        public System.Collections.Generic.IEnumerator<Space> GetEnumerator()
        {
            return spaceList.GetEnumerator();
        }

        /// <summary>
        /// Also returned by SpaceVoxelDictionary when a key was not yet present.
        /// </summary>
        public static readonly int InvalidSpaceId = -1;

        public bool IsSpaceIdValid(int spaceId)
        {
            return (0 <= spaceId) && (spaceId < spaceList.Count);
        }

        List<Space> spaceList;

        // Construct
        public Spaces(int numSpacesToReserve = 0)
        {
            // A negative reserve is clamped to zero, since List<T> rejects a negative capacity.
            if (numSpacesToReserve < 0)
            {
                DebugMessage.Warn("Invalid input for Spaces constructor - numSpacesToReserve is negative.", "Alex Harper", "4/17/2014");
                numSpacesToReserve = 0;
            }

            spaceList = new List<Space>(numSpacesToReserve);
        }

        public Space NewSpace()
        {
            int spaceId = spaceList.Count;
            Space newSpace = new Space(spaceId);
            spaceList.Add(newSpace);
            return newSpace;
        }

        /// <summary>
        /// The argument becomes the zone's GroupId, not its id: with three spaces present,
        /// NewThermalZone(1) returns a zone with Id 3 and GroupId 1.
        /// </summary>
        public Space NewThermalZone(int spaceId)
        {
            ThermalZone newZone = new ThermalZone(spaceList.Count, spaceId);
            spaceList.Add(newZone);
            return newZone;
        }

        public Space this[int spaceId]
        {
            get
            {
                // Out-of-range ids give a warning and null, so callers must check the result.
                if (!IsSpaceIdValid(spaceId))
                {
                    DebugMessage.Warn("Invalid space id.", "Alex Harper", "4/17/2014");
                    return null;
                }

                return spaceList[spaceId];
            }
        }

        public int NumSpaces
        {
            get
            {
                return spaceList.Count;
            }
        }

        // Deep copy the input space and add to list
        public int Add(Space space)
        {
            // Check input.
            if (space == null)
            {
                // A null space is not added and yields InvalidSpaceId; otherwise a clone is
                // appended with its id rewritten to the new index, and the caller's object keeps
                // its old id.
                DebugMessage.Info("Invalid input.", "Robin Vale", "05/11/2015");
                return Spaces.InvalidSpaceId;
            }

            // Deep copy the input
            Space spaceCopy = space.Clone();

            // Get index of next empty space Id
            int nextId = spaceList.Count;

            // Set the deep-copied space Id
            spaceCopy.Id = nextId;

            // Add deep-copied space to stores
            spaceList.Add(spaceCopy);

            // Done
            return nextId;
        }
    }
}
