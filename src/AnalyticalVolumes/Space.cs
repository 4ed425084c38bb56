/*
 * Models one space as an integer id, a voxel count, and an optional set of voxel ids. The count
 * and the set are kept separately: IncrementNumVoxels does not add ids, and StoreVoxel does not
 * change the count. Clone gives a copy whose voxel set is independent of the original.
 */
using System;
using System.Collections.Generic;

namespace AnalyticalVolumes
{
    public class Space
    {
        public int Id { get; set; }

        public Space(int spaceId)
        {
            Id = spaceId;
            m_voxelIds = null;
            m_numVoxels = 0;
        }

        public int NumVoxels
        {
            get { return (m_numVoxels); }
        }

        public void IncrementNumVoxels()
        {
            ++m_numVoxels;
        }

        /// <summary>
        /// A negative count only triggers a warning and is still stored.
        /// </summary>
        public void SetNumVoxels(int numVoxels)
        {
            if (numVoxels < 0)
            {
                DebugMessage.Warn("Invalid input for Space.SetNumVoxels.", "Alex Harper", "4/29/2014");
            }

            m_numVoxels = numVoxels;
        }

        /// <summary>
        /// Keeps the caller's set itself, so later changes by the caller show through VoxelIds.
        /// </summary>
        public void StoreVoxels(HashSet<int> voxelIds)
        {
            m_voxelIds = voxelIds;
        }

        /// <summary>
        /// The set is created on first use; returns false when the id was already stored.
        /// </summary>
        public bool StoreVoxel(int voxelId)
        {
            if (m_voxelIds == null)
                m_voxelIds = new HashSet<int>();

            bool wasInserted = m_voxelIds.Add(voxelId);

            return wasInserted;
        }

        public HashSet<int> VoxelIds
        {
            get { return (m_voxelIds); }
        }

        // Copy the current space
        public Space Clone()
        {
            // MemberwiseClone copies the id and count; the set is then replaced with a new HashSet
            // so edits to the clone don't reach the original.
            if (!(this.MemberwiseClone() is Space other))
            {
                throw new InvalidCastException();
            }
            other.m_voxelIds = m_voxelIds == null ? null : new HashSet<int>(m_voxelIds);
            return other;
        }

        HashSet<int> m_voxelIds;
        int m_numVoxels;
    }
}
