/*
 * A space that also records a parent space id as GroupId, fixed at construction, plus a settable
 * Group list that starts null.
 */
using System.Collections.Generic;

namespace AnalyticalVolumes
{
    class ThermalZone : Space
    {
        public ThermalZone(int id, int parentId) : base(id)
        {
            this.GroupId = parentId;
        }

        public int GroupId { get; private set; }

        public List<int> Group { get; set; }
    }
}
