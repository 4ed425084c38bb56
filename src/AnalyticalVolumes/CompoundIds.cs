using System;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticalVolumes
{
    public class IntKeySplitter
    {
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576, so a key splits into quotient and remainder by that number.
        /// For example, 3,145,731 splits into (3, 3).
        /// </summary>
        private static int keySplitter = 1 << 20;

        public static void SplitKey(int key, out int firstHalfOfKey, out int secondHalfOfKey)
        {
            // Math.DivRem truncates toward zero, so a negative key gives a negative remainder. For
            // example, -5 splits into (0, -5), and CombineKey still rebuilds -5.
            firstHalfOfKey = Math.DivRem(key, keySplitter, out secondHalfOfKey);
        }

        public static int CombineKey(int firstHalfOfKey, int secondHalfOfKey)
        {
            // This inverts SplitKey. The product can overflow int when firstHalfOfKey is outside
            // -2048..2047.
            int key = firstHalfOfKey * keySplitter + secondHalfOfKey;

            return key;
        }
    }

    /// <summary>
    /// Two-level map: the outer dictionary is keyed by the first half of the key and each inner
    /// dictionary by the second half.
    /// </summary>
    class BoundingVoxelDictionary : BigIntDictionary<BoundingVoxelInfo>
    {
        public BoundingVoxelInfo GetOrCreate(int key)
        {
            BoundingVoxelInfo rv;
            int firstHalfOfKey;
            int secondHalfOfKey;
            IntKeySplitter.SplitKey(key, out firstHalfOfKey, out secondHalfOfKey);

            System.Collections.Generic.IDictionary<int, BoundingVoxelInfo> halfKeyDictionary;

            // The inner dictionary for a first half is created on first use, so lookups never see
            // a missing level.
            if (!m_BigIntDictionary.TryGetValue(firstHalfOfKey, out halfKeyDictionary))
            {
                halfKeyDictionary = new System.Collections.Generic.Dictionary<int, BoundingVoxelInfo>();
                m_BigIntDictionary[firstHalfOfKey] = halfKeyDictionary;
            }

            // The stored instance is returned on both hit and miss, so callers can mutate the
            // entry in place.
            if (!halfKeyDictionary.TryGetValue(secondHalfOfKey, out rv))
            {
                rv = new BoundingVoxelInfo();
                halfKeyDictionary[secondHalfOfKey] = rv;
            }

            return rv;
        }
    }

    class SpaceVoxelDictionary : BigIntDictionary<int>
    {
        /// <summary>
        /// Try to find the given key. If the key is found, return the associated data; otherwise create a new entry with the given key/value, and return the internally stored data.
        /// </summary>
        /// <param name="key">The compound key</param>
        /// <param name="value">The value to store for the key, if the key is not already stored in the dictionary.</param>
        /// <returns>If the key is already stored in the dictionary, this method returns the associated data. Otherwise this method returns the default value used by BigIntDictionary.</returns>
        public int GetOrCreate(int key, int value)
        {
            int rv;
            int firstHalfOfKey;
            int secondHalfOfKey;
            IntKeySplitter.SplitKey(key, out firstHalfOfKey, out secondHalfOfKey);

            System.Collections.Generic.IDictionary<int, int> halfKeyDictionary;

            if (!m_BigIntDictionary.TryGetValue(firstHalfOfKey, out halfKeyDictionary))
            {
                halfKeyDictionary = new System.Collections.Generic.Dictionary<int, int>();
                m_BigIntDictionary[firstHalfOfKey] = halfKeyDictionary;
            }

            // On a miss the caller's value is stored but Spaces.InvalidSpaceId is returned. That
            // return value is how a caller tells an insert from an existing entry.
            if (!halfKeyDictionary.TryGetValue(secondHalfOfKey, out rv))
            {
                rv = Spaces.InvalidSpaceId;
                halfKeyDictionary[secondHalfOfKey] = value;
            }

            return rv;
        }

        /// <summary>
        /// Adds the specified key and value to the dictionary if the key does not already exist; if the key already exists, update its value.
        /// </summary>
        /// <param name="key">The compound key of the element to add or update.</param>
        /// <param name="value">The value to set for the key.</param>
        /// <returns>If the key is already stored in the dictionary, this method returns the pre-update associated value. If the key doesn't exist, then this method returns the default value used by BigIntDictionary.</returns>
        public int AddOrUpdate(int key, int value)
        {
            int firstHalfOfKey;
            int secondHalfOfKey;
            IntKeySplitter.SplitKey(key, out firstHalfOfKey, out secondHalfOfKey);

            System.Collections.Generic.IDictionary<int, int> halfKeyDictionary;

            if (!m_BigIntDictionary.TryGetValue(firstHalfOfKey, out halfKeyDictionary))
            {
                halfKeyDictionary = new System.Collections.Generic.Dictionary<int, int>();
                halfKeyDictionary[secondHalfOfKey] = value;

                // Add cannot hit a duplicate here because TryGetValue on this first half has just
                // failed.
                m_BigIntDictionary.Add(firstHalfOfKey, halfKeyDictionary);

                return Spaces.InvalidSpaceId;
            }

            int oldVal;


            if (!halfKeyDictionary.TryGetValue(secondHalfOfKey, out oldVal))
            {
                halfKeyDictionary[secondHalfOfKey] = value;

                return Spaces.InvalidSpaceId;
            }

            // Reached only for an existing key; it is overwritten and the previous value is
            // returned.
            halfKeyDictionary[secondHalfOfKey] = value;

            return oldVal;
        }

        /// <summary>
        /// Use this if you know you need a deep copy,
        /// rather than a clone with references.
        /// </summary>
        public SpaceVoxelDictionary DeepClone()
        {
            // MemberwiseClone copies fields shallowly, so the clone would still share the
            // dictionaries until they are replaced below.
            SpaceVoxelDictionary rv = this.MemberwiseClone() as SpaceVoxelDictionary;

            if (rv == null)
            {
                throw new InvalidCastException();
            }

            if (this.m_BigIntDictionary != null)
            {
                // The outer dictionary is copied first, then each inner dictionary is replaced
                // with its own copy. Since values are ints, the clone then shares no mutable state
                // with this instance.
                rv.m_BigIntDictionary = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IDictionary<int, int>>(this.m_BigIntDictionary);

                foreach (int firstHalfOfKey in this.m_BigIntDictionary.Keys.ToList())
                {
                    rv.m_BigIntDictionary[firstHalfOfKey] = new System.Collections.Generic.Dictionary<int, int>(this.m_BigIntDictionary[firstHalfOfKey]);
                }
            }

            return rv;
        }
    }
}
