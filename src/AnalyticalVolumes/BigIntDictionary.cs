using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticalVolumes
{
    /// <summary>
    /// Class BigIntDictionary:
    /// C# program demonstrating a "big" dictionary to allow large int keys 
    /// Key range: Int32.MinValue to Int32.MaxValue (full int32 range)
    /// 
    /// The main dictionary will have 64K entries max, each entry to store
    /// a sub-dictionary of 64K entries max, thus providing 4G entries max.
    /// </summary>
    public class BigIntDictionary<T> : IEnumerable<KeyValuePair<int, T>> // enabling users to iterate (the collection of) dictionary values
    {
        /// <summary>
        /// Looks up in two steps: the outer map by the first part of the split key, then that inner
        /// map by the second part. Returns false when either level misses.
        /// </summary>
        public bool TryGetValue(int key, out T value)
        {
            // An out parameter must be set before every return, so a miss on the outer map hands
            // back default(T).
            value = default(T);
            int first, second;
            IntKeySplitter.SplitKey(key, out first, out second);
            IDictionary<int, T> o;
            // No outer entry means no stored key shares this first part.
            if (!m_BigIntDictionary.TryGetValue(first, out o))
                return false;
            return o.TryGetValue(second, out value);
        }
        /// <summary>
        /// Yields entries outer map first, then inner map, so the order follows Dictionary
        /// enumeration and is not numeric key order. Changing the dictionary while this runs makes
        /// the underlying Dictionary enumerator throw.
        /// </summary>
        public IEnumerator<KeyValuePair<int, T>> GetEnumerator()// inside the class
        {
            foreach (var kvp in m_BigIntDictionary)
            {
                var firstHalfOfKey = kvp.Key; // 1st big #
                var activeDictionary = kvp.Value; // underlying <small #, object dictionary>s
                foreach (var insideKvp in activeDictionary)
                {
                    var secondHalfOfKey = insideKvp.Key; // 2nd big #
                    // CombineKey must undo SplitKey exactly, or the keys yielded here will not
                    // match the keys that were stored.
                    var fullKey = IntKeySplitter.CombineKey(firstHalfOfKey, secondHalfOfKey);    // combine the big #'s
                    // create the new underlying IEnumerator
                    yield return new KeyValuePair<int, T>(fullKey, insideKvp.Value);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Keys and Values are lazy: each enumeration walks every inner map again.
        /// </summary>
        public IEnumerable<int> Keys
        {
            get { return this.Select(kvp => kvp.Key); }
        }

        public IEnumerable<T> Values
        {
            get { return this.Select(kvp => kvp.Value); }
        }

        /// <summary>
        /// Outer map from the first part of a split key to an inner map keyed by the second part.
        /// </summary>
        protected IDictionary<int, IDictionary<int, T>> m_BigIntDictionary = new Dictionary<int, IDictionary<int, T>>();
    }

    /// <summary>
    /// Class BigHashSetIntEnumerator - enumerates the ints stored in a BigHashSetInt
    /// </summary>
    internal class BigHashSetIntEnumerator : IEnumerator<int>
    {
        /// <summary>
        /// Keeps a reference to the set, not a copy. Contents is first read on the first MoveNext.
        /// </summary>
        public BigHashSetIntEnumerator(BigHashSetInt hashSet)
        {
            m_Set = hashSet;
        }

        public int Current
        {
            get { return GetOrSetCurrent(); }
        }

        /// <summary>
        /// Reading Current before the first successful MoveNext throws instead of returning a stale
        /// value.
        /// </summary>
        private int GetOrSetCurrent()
        {
            if (!m_init)
                throw new InvalidOperationException("Enumerator not initialized.");
            // Rebuilds the stored int from the outer key and the current inner element.
            return IntKeySplitter.CombineKey(m_TopLevelIter.Current.Key, m_Iter.Current);
        }

        /// <summary>
        /// Either enumerator is still null if MoveNext was never called.
        /// </summary>
        public void Dispose()
        {
            if (m_TopLevelIter != null)
                m_TopLevelIter.Dispose();
            if (m_Iter != null)
                m_Iter.Dispose();
        }
        #region IEnumerator implementation
        // FULL IMPLEMENTATION:
        object IEnumerator.Current // IEnumerator not generic, so return the actual type
        {
            get { return GetOrSetCurrent(); }
        }

        // Since our base/au instances are already enumerators, we can bubble up and iterate
        public bool MoveNext()
        {
            // for initial state
            if (!m_init)
                return GoToFirst();
            // test to see if there are more (down a level)
            if (m_Iter.MoveNext())
                return true;
            // no? then next dictionary Key
            if (!m_TopLevelIter.MoveNext())
                return false;   // nope, no more
            // is the next one inited?
            ISet<int> hashSet = null;
            // Skips outer entries whose set is null or empty, so the inner MoveNext below always
            // finds an element. Empty sets do occur, because Remove never deletes an inner set.
            do
            {
                hashSet = m_TopLevelIter.Current.Value;
                if (hashSet != null && hashSet.Count != 0)
                    break;
                if (!m_TopLevelIter.MoveNext())
                    return false;
            } while (true);
            // re-do the low-level enumerator, and check
            m_Iter = hashSet.GetEnumerator();
            m_Iter.Reset();
            return m_Iter.MoveNext();
        }

        /// <summary>
        /// With m_init false, the next MoveNext goes through GoToFirst, which builds a new
        /// top-level enumerator.
        /// </summary>
        public void Reset()
        {
            m_init = false;
            m_TopLevelIter?.Reset();
            m_Iter?.Reset();
        }
        #endregion
        /// <summary>
        /// Positions both levels on the first element of the first non-empty inner set. m_init is
        /// set only on success, so after a false return another MoveNext starts over.
        /// </summary>
        private bool GoToFirst()
        {
            // iterate through HashSets
            m_TopLevelIter = m_Set.Contents.GetEnumerator();
            if (m_TopLevelIter == null)
                return false;
            m_TopLevelIter.Reset();
            if (!m_TopLevelIter.MoveNext())
                return false;
            ISet<int> hashSet = null;
            // Same skip over null or empty sets as in MoveNext.
            do
            {
                hashSet = m_TopLevelIter.Current.Value;
                if (hashSet != null && hashSet.Count != 0)
                    break;
                if (!m_TopLevelIter.MoveNext())
                    return false;
            } while (true);
            // have our next
            m_Iter = hashSet.GetEnumerator();
            if (m_Iter == null)
                return false;   // don't expect this, but be safe
            m_Iter.Reset();
            if (!m_Iter.MoveNext())
                return false;
            m_init = true;
            return true;
        }

        private BigHashSetInt m_Set;
        private IEnumerator<KeyValuePair<int, ISet<int>>> m_TopLevelIter;  // enabling users to iterate (the collection of) dictionary values
        private IEnumerator<int> m_Iter;
        private bool m_init = false;
    }

    /// <summary> BigHashSetInt 
    /// (HashSet is by List, List is size 0 to 4G.  The default capacity is 16 and the starting point 
    /// 0 so its easily got to a capacity that 32 bits can't count.
    /// </summary>
    public class BigHashSetInt : IEnumerable<int> // enabling users to iterate (the collection of) dictionary values
    {
        /// <summary>
        /// Our internal storage item 
        /// </summary>
        public IDictionary<int, ISet<int>> Contents { get { return m_BigHashSetInt; } }
        /// <summary>
        /// Do we contain a particular value?
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool Contains(int key)
        {
            // True only if the outer map has the first part and that inner set holds the second
            // part.
            int first, second;
            IntKeySplitter.SplitKey(key, out first, out second);
            ISet<int> o;
            if (!m_BigHashSetInt.TryGetValue(first, out o))
                return false;
            return o.Contains(second);
        }

        /// <summary>
        /// Add an item
        /// </summary>
        /// <param name="key"></param>
        public void Add(int key)
        {
            int first, second;
            IntKeySplitter.SplitKey(key, out first, out second);
            ISet<int> o;
            if (!m_BigHashSetInt.TryGetValue(first, out o))
            {
                // An inner set is created on the first Add for its first part and is kept even
                // after it empties.
                o = new HashSet<int>();     // hashset is by list.  Default capacity is 16 and starting point 0 so it easily gets to a capacity that 32 bit can't count
                m_BigHashSetInt[first] = o;
            }            
            // Counts only elements that are new, so adding a duplicate leaves the count unchanged.
            if (o.Add(second))
                m_Count += 1;
        }

        /// <summary>
        /// Remove an item
        /// </summary>
        /// <param name="key"></param>
        public bool Remove(int key)
        {
            int first, second;
            IntKeySplitter.SplitKey(key, out first, out second);
            ISet<int> o;
            if (!m_BigHashSetInt.TryGetValue(first, out o))
                return false;
            // Decrements only when an element was actually removed. The inner set stays in place
            // even when it becomes empty.
            bool res = o.Remove(second);
            if (res)
                m_Count -= 1;
            return res;
        }
        /// <summary>
        /// Count(): how many 'things' are in here?
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            // Returns the running tally kept by Add and Remove, without walking the sets.
            return m_Count;
        }
        /// <summary>
        /// Another option is to use ForEach(set) {//"BigHashSet_ForEach(thisBigHashSet, setDel)"}
        /// </summary>
        /// <returns></returns>
        public IEnumerator<int> GetEnumerator()// inside the class
        {
            return (new BigHashSetIntEnumerator(this));
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        /// <summary>
        /// Contents returns this same object, so writes made through Contents do not update
        /// m_Count.
        /// </summary>
        protected IDictionary<int, ISet<int>> m_BigHashSetInt = new Dictionary<int, ISet<int>>();

        public BigHashSetInt()
        {
            m_Count = 0;
        }
        private int m_Count;
    }

}
