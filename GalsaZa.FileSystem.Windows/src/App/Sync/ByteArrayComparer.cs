namespace App.Sync
{
    /// <summary>
    /// Used internally.
    /// </summary>
    internal class ByteArrayComparer : System.Collections.Generic.IEqualityComparer<byte[]>
    {
        /// <summary>
        /// Two null arrays count as equal. One null and one non-null array count as unequal.
        /// </summary>
        public bool Equals(byte[] left, byte[] right)
        {
            if (left == null || right == null)
            {
                return left == right;
            }

            return System.Linq.Enumerable.SequenceEqual(left, right);
        }

        public int GetHashCode(byte[] key)
        {
            // GetHashCode rejects null even though Equals accepts it.
            if (key == null) throw new System.ArgumentNullException(aea.LocalizedStrings.B());
            // The hash is the sum of the bytes, so order does not matter: {1,2} and {2,1} both
            // hash to 3. Only SequenceEqual separates them.
            return System.Linq.Enumerable.Sum(key, value => value);
        }
    }
}
