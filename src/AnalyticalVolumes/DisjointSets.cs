using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticalVolumes
{
    // keeps track of the container/object number of the object, object's set number, and where that number is in a list of setIndices
    public class ObjectInSubsetInfo // OLD: internal 
    {
        /// <summary>
        /// -1 means the field has not been filled in.
        /// </summary>
        public int ObjIndex = -1;
        public int SubsetIndex = -1;
        public int SubsetSortIndex = -1;
    }

    /// <summary>
    /// Union-find over a contiguous int range, using union by rank and path compression. Only
    /// values that took part in a makeUnion call are reported; untouched singletons are left out.
    /// </summary>
    public class DisjointSets : IEnumerable<ObjectInSubsetInfo>, IEnumerable // OLD: internal
    {
        //The disjoint sets could not be applied if only the first unit union was done. To solve this problem, we add an extra flag
        //to indicate that if there exists union. If there has never been union. return nullObject as the decomposition result
        private bool m_madeUnion;
        private int m_numValues;
        /// <summary>
        /// Maps a value to its array slot: internal = value + m_offset.
        /// </summary>
        private int m_offset;
        private bool[] m_bWasMergeTarget; // where true means not to use.  Once it's a merge target is cannot be a 'king'
        private int[] m_parents;
        private int[] m_ranks;
		
        /// <summary>
        /// A count of zero or less gives empty arrays, so every makeUnion returns early and
        /// MadeUnion stays false.
        /// </summary>
        public DisjointSets(Int32 numValues) // OLD: public
        {
            m_madeUnion = false;
            m_numValues = numValues;
            if (m_numValues <= 0) m_numValues = 0;
            m_offset = 0;
            m_parents = new Int32[m_numValues];
            m_ranks = new Int32[m_numValues];
            m_bWasMergeTarget = new bool[m_numValues];

            for(Int32 i = 0; i < m_numValues; ++i)
            {
                // each value starts as its own value's king
                m_parents[i] = i;     // m_parents[ ixType ]
                // and has no rank (exponent)
                m_ranks[i] = 0;     // m_ranks[ ixType ]
                // a new list, none of them have been merge targets
                m_bWasMergeTarget[i] = false;
            }
        }

        /// <summary>
        /// Example: minVal -3 and maxVal 2 give 6 slots and an offset of 3, so -3 maps to slot 0
        /// and 2 maps to slot 5.
        /// </summary>
        public DisjointSets(Int32 minVal, Int32 maxVal) // OLD: public
        {
            m_madeUnion = false;
            m_numValues = maxVal - minVal + 1;
            m_offset = -minVal;
            m_parents = new Int32[m_numValues];
            m_ranks = new Int32[m_numValues];
            m_bWasMergeTarget = new bool[m_numValues];

            for (Int32 i = 0; i < m_numValues; ++i)
            {
                // each value starts as its own value's king
                m_parents[i] = i;     // m_parents[ ixType ]
                // and has no rank (exponent)
                m_ranks[i] = 0;     // m_ranks[ ixType ]
                // a new list, none of them have been merge targets
                m_bWasMergeTarget[i] = false;
            }
        }
        public bool MadeUnion
        {
            get { return m_madeUnion; }
        }

        // the sets holding the two elements x and y are merged into a single set //OLD: public
        public void makeUnion(Int32 x, Int32 y)
        {
            // Equality is tested on the external values, before the offset is applied.
            Boolean bDoNothing = x == y;
            Int32 xInternal = x + m_offset;
            Int32 yInternal = y + m_offset;

            // if either index is out of range, it's not a valid union
            if (xInternal < 0 || xInternal >= m_numValues || yInternal < 0 || yInternal >= m_numValues)
                return;

            // grab each value's root (first time through this is itself, for that nod to recursion)
            Int32 xRoot = findKing(xInternal);
            // When x equals y, the second find is skipped.
            Int32 yRoot = bDoNothing ? xRoot : findKing(yInternal);

            // invalid find's
            if (xRoot < 0 || yRoot < 0)
                return;

            // a union
            m_madeUnion = true;

            // nothing to do if these are equal...
            if (bDoNothing)
            {
                // ...but we do need to denote this as "stamp your name on it" for the getAllRoots
                if (xInternal == xRoot)
                    m_bWasMergeTarget[xRoot] = true;
                return;
            }

            // same as bDoNothing
            if (xRoot == yRoot)
                return;

            // if x = y: do nothing // if x's rank > y's rank: m_parents[y] = x
            // else if y's rank > x's rank: m_parents[x] = y
            // else if they're the same: m_parent[x] = y; m_ranks[y]++
            if (m_ranks[xRoot] > m_ranks[yRoot])
            {
                m_parents[yRoot] = xRoot; // assign y's king, or root, to become x
                m_bWasMergeTarget[xRoot] = true;
                return;
            }
            m_parents[xRoot] = yRoot; // assign x's king to become y
            m_bWasMergeTarget[yRoot] = true;    // remember that we were on the established side for much longer and should keep stamping our name on it
            // Rank grows only on ties, which keeps tree height within log2 of the set size.
            if (m_ranks[xRoot] == m_ranks[yRoot])
            {
                // if y's rank is a higher value, then x wins and y gains in rank
                ++m_ranks[yRoot];
                // else ranks are not equal, and y wins x is already lower: do nothing
            }
        }

        // do the standard find work for the disjointed set algorithm //gathers up and finds a particular value //OLD: private
        private Int32 findKing(Int32 xInternal)
        {
            // check if this is a valid x
            if (xInternal < 0 || xInternal >= m_numValues)
                return -1;

            // recurse to the root and point this value directly at it (path compression)
            if (xInternal != m_parents[xInternal])
                m_parents[xInternal] = findKing(m_parents[xInternal]);

            // Returns -1 for an index out of range. Recursion depth is bounded by rank.
            return m_parents[xInternal];
        }

        // return the set of disjoint sets //OLD: public
        public HashSet<Int32>[] getAllSets()
        {
            // Example: for range 0..4, makeUnion(0,1) followed by makeUnion(3,3) gives {0,1} and
            // {3}; 2 and 4 are left out. Sets come out in ascending order of their root's slot.
            if (!m_madeUnion)
                return new HashSet<Int32>[0];

            if (m_numValues <= 0)
                return new HashSet<Int32>[0];

            // first, build a map of root-->subsets, where root is the root object ID and subset is a set of object IDs that all have that root
            //
            // if we never did a union, numSets is 0; otherwise, numSets is (mutatis mutandis) at least 1
            //
            Int32 numSets = 0;
            // Indexed by the internal root slot.
            HashSet<Int32>[] rootValuesToSubsets = new HashSet<Int32>[m_numValues];
            for (Int32 internalValue = 0; internalValue < m_numValues; ++internalValue)
            {
                rootValuesToSubsets[internalValue] = new HashSet<Int32>();
            }

            // find the sets that still exist
            for (Int32 internalValue = 0; internalValue < m_numValues; ++internalValue)
            {
                Int32 curRoot = findKing(internalValue);

                Boolean bIsOwnRoot = curRoot == internalValue;
                Boolean bNeverMergeTarget = !m_bWasMergeTarget[curRoot];
                // Skips only unmarked values that are their own root, that is, untouched
                // singletons. A non-root value always has a marked root.
                Boolean bDoNotUse = bIsOwnRoot && bNeverMergeTarget;

                if(!bDoNotUse)
                {
                    // Each surviving root is counted once, so numSets equals the number of
                    // non-empty buckets.
                    if (curRoot == internalValue)
                        ++numSets;
                    // Stores the external value, not the slot.
                    rootValuesToSubsets[curRoot].Add(internalValue - m_offset);
                }
            }

            // second, remove empty sets
            if (numSets == 0)
                return new HashSet<Int32>[0];
            HashSet<Int32>[] allSets = new HashSet<Int32>[numSets];
            Int32 outputSetIdx = 0;

            // third, build the output mapping between indices and subsets
            for (Int32 i = 0; i < m_numValues; ++i)
            {
                if (rootValuesToSubsets[i].Count() != 0)
                {
                    // If the count and the buckets ever disagree, this warns and returns an empty
                    // result instead of writing past the end of allSets.
                    if (outputSetIdx >= numSets)
                    {
                        var ex = new InvalidOperationException("Inconsistency in DisjointIntSets::getAllSets: outputSetIdx >= numNonEmptySets.");
                        DebugMessage.Warn(ex.Message, "Jordan Sample", "9/27/2011");
                        return new HashSet<Int32>[0];
                    }
                    allSets[outputSetIdx] = rootValuesToSubsets[i];
                    ++outputSetIdx;
                }
            }

            return allSets;
        }

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public System.Collections.Generic.IEnumerator<ObjectInSubsetInfo> GetEnumerator()
        {
            return new DisjointSetsEnum(this);
        }

        #endregion

        // enumerates each grouped object together with the index of its subset
        class DisjointSetsEnum : IEnumerator<ObjectInSubsetInfo>
        {
            /// <summary>
            /// Reads the live structure. Its findKing calls compress paths, which changes m_parents
            /// but not which set a value belongs to.
            /// </summary>
            public DisjointSetsEnum(DisjointSets pMainClass)
            {
                m_disjointSets = pMainClass;
            }

            // for the bool return: true means we have a next, and false means we're out of items
            public Boolean MoveNext()
            {
                // If no union was ever made, nothing is enumerated.
                if (!m_disjointSets.m_madeUnion)
                    return false;

                // if there are more values left in the original structure, make another set
                ++m_curObjIdxInternal;
                m_curObjRootIdxInternal = -1;

                // traverse the links until we find a set root
                while(m_curObjIdxInternal < m_disjointSets.m_numValues)
                {
                    // Walks slots in ascending order, skipping untouched singletons. Subset
                    // numbers go 0, 1, 2… in the order each root is first met, which can differ
                    // from the order getAllSets uses.
                    m_curObjRootIdxInternal = m_disjointSets.findKing(m_curObjIdxInternal);
                    // if the current object is the set root, AND it wasn't a merge target, then we dont want it to report as its own subset
                    if (m_curObjRootIdxInternal == m_curObjIdxInternal && !m_disjointSets.m_bWasMergeTarget[m_curObjRootIdxInternal])
                        ++m_curObjIdxInternal;
                    else
                    {
                        break;
                    }
                }
                if (m_curObjIdxInternal >= m_disjointSets.m_numValues)
                    return false;

                // now, is there a set we've already recorded?
                if (!m_rootObjIdxToSubsetIdxMap.TryGetValue(m_curObjRootIdxInternal, out m_curSubsetIndex))
                {
                    // if not, then make a new set and record it
                    m_curSubsetIndex = m_nextSubsetIndex;
                    ++m_nextSubsetIndex;
                    m_rootObjIdxToSubsetIdxMap[m_curObjRootIdxInternal] = m_curSubsetIndex;
                }
                //else nothing to do if we have an existing subset, we just keep m_curSubsetIndex like it is

                // and return the value
                return true;
            }

            /// <summary>
            /// Rewinds only the position. The root-to-subset map is kept, so a second pass reuses
            /// the same subset numbers.
            /// </summary>
            public void Reset()
            {
                m_curObjIdxInternal = -1;
            }

            object System.Collections.IEnumerator.Current // Needed for the implementation of System.Collections.Generic.IEnumerator<T>.
            {
                get { return Current; }
            }

            public ObjectInSubsetInfo Current
            {
                get
                {
                    // only return if we have 'MoveNext' valid report
                    if (0 <= m_curObjIdxInternal && m_curObjIdxInternal < m_disjointSets.m_numValues)
                    {
                        // A new object is built on each read. SubsetSortIndex is the internal root
                        // slot, with no offset applied.
                        m_objInSubsetInfo = new ObjectInSubsetInfo();
                        m_objInSubsetInfo.ObjIndex = m_curObjIdxInternal - m_disjointSets.m_offset;
                        m_objInSubsetInfo.SubsetIndex = m_curSubsetIndex;
                        m_objInSubsetInfo.SubsetSortIndex = m_curObjRootIdxInternal;
                        return m_objInSubsetInfo;
                    }

                    throw new InvalidOperationException();
                }
            }

            public void Dispose()
            {
                // not required
            }

            private DisjointSets m_disjointSets;
            // the ones we'll change
            private Int32 m_curObjIdxInternal = -1; // important to init to -1
            private Int32 m_curSubsetIndex = -1;    // important to init to -1
            private Int32 m_curObjRootIdxInternal = -1; // what at objIdxInternal is, linked or not
            // output/state
            private Dictionary<Int32, Int32> m_rootObjIdxToSubsetIdxMap = new Dictionary<int, int>();
            private Int32 m_nextSubsetIndex = 0;
            private ObjectInSubsetInfo m_objInSubsetInfo;
        }
    }
}
