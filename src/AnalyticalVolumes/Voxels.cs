/*
 * Pairs a set of voxel ids with the bounding space they belong to, and leaves neighbour lookup to
 * that space.
 */
using AnalyticalVolumes.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticalVolumes
{
    public class Voxels
    {
        public HashSet<int> VoxelIds { get; internal set; }

        /// <summary>
        /// Keeps the caller's set itself, so changes through Add and Remove are visible to the
        /// caller.
        /// </summary>
        public Voxels(IVoxelizedBoundingSpace vbs, HashSet<int> voxelIds)
        {
            VoxelIds = voxelIds;
            _vbs = vbs;
        }

        public Voxels(IVoxelizedBoundingSpace vbs)
        {
            VoxelIds = new HashSet<int>();
            _vbs = vbs;
        }

        public void Add(int voxelId)
        {
            if (!VoxelIds.Contains(voxelId))
            {
                VoxelIds.Add(voxelId);
            }
        }

        public void Remove(int voxelId)
        {
            // Removing an id that is not present does nothing.
            _ = VoxelIds.Remove(voxelId);
        }

        public List<int> Neighbors(int current)
        {
            return _vbs.Neighbors(current);
        }


        private IVoxelizedBoundingSpace _vbs;
    }
}
