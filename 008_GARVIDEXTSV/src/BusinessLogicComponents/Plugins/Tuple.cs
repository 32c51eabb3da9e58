namespace GARVIDEX.TSV.BusinessLogicComponents
{
	using System;
    using System.Collections.Generic;
    using System.Globalization;

	/// <summary>
	/// Helper class to facilitate creation of tuples via type inference.
	/// </summary>
	public static class Tuple
	{
	    /// <summary>
	    /// Create a Tuple instance given two values to be stored in the tuple.
	    /// </summary>
	    /// <typeparam name="T1">The type of the first stored value.</typeparam>
	    /// <typeparam name="T2">The type of the second stored value.</typeparam>
	    /// <param name="item1">The first stored value.</param>
	    /// <param name="item2">The second stored value.</param>
	    /// <returns>The tuple instance.</returns>
		public static Tuple<T1,T2> Create<T1,T2>(T1 item1, T2 item2)
		{
			// Lets callers omit the type arguments, because the compiler infers them from item1
			// and item2.
			return new Tuple<T1,T2>(item1,item2);
		}
	}

    /// <summary>
    /// A very simple immutable 2-tuple type to support passing around two inter-related values.
    /// </summary>
    /// <typeparam name="T1">The type of the first stored value.</typeparam>
    /// <typeparam name="T2">The type of the second stored value.</typeparam>
    [System.Diagnostics.DebuggerDisplay("Item1={Item1};Item2={Item2}")]
	public class Tuple<T1,T2> : IFormattable
	{
        /// <summary>
        /// Backing store for <c>Item1</c>.
        /// </summary>
        private T1 _item1;

        /// <summary>
        /// Gets (and, within the class, sets) the first stored value.
        /// </summary>
        public T1 Item1 { get { return _item1; } private set { _item1 = value; } }

        /// <summary>
        /// Backing store for <c>Item2</c>.
        /// </summary>
        private T2 _item2;

        /// <summary>
        /// Gets (and, within the class, sets) the second stored value.
        /// </summary>
        public T2 Item2 { get { return _item2; } private set { _item2 = value; } }

	    /// <summary>
	    /// Initializes a new instance of the <see cref="Tuple{T1,T2}"/> class.
	    /// </summary>
	    /// <param name="item1">The first stored value.</param>
	    /// <param name="item2">The second stored value.</param>
        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

	    /// <summary>
	    /// Gets the hash code of the instance.
	    /// </summary>
	    /// <returns>The hash code of the instance.</returns>
        public override int GetHashCode()
        {
            int hash = 0;
            // A null item contributes nothing, so (null, x) and (0, x) can hash the same while
            // still comparing unequal.
            if (!ReferenceEquals(Item1, null)) hash = Item1Comparer.GetHashCode(Item1);
            // Shifting the first hash left by 3 before the XOR makes (a, b) and (b, a) usually
            // hash differently.
            if (!ReferenceEquals(Item2, null)) hash = (hash << 3) ^ Item2Comparer.GetHashCode(Item2);
            return hash;
        }

        /// <summary>
        /// Tests to see if the specified value is equal to the current instance.
        /// </summary>
        /// <param name="obj">An object representing a value.</param>
        /// <returns>true to indicate they are equal; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Only a Tuple with the same T1 and T2 can be equal; any other object, or null,
            // returns false.
            var tuple = obj as Tuple<T1, T2>;
            if (ReferenceEquals(tuple, null)) return false;
            // Each item is compared with the default equality comparer, so null items compare
            // equal to each other.
            return (Item1Comparer.Equals(Item1, tuple.Item1) && Item2Comparer.Equals(Item2, tuple.Item2));
        }

        /// <summary>
        /// Converts this tuple into an easy-to-understand textual representation.
        /// </summary>
        /// <remarks>The values of <c>Item1</c> and <c>Item2</c> are shown in comma-delimited form.</remarks>
        /// <returns>The "string" representation of the tuple, for use in debugging, for example.</returns>
        public override string ToString()
        {
            return ToString(null, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Converts this tuple into an easy-to-understand textual representation for formatting purposes.
        /// </summary>
        /// <param name="format">The format string to use; null selects the comma-delimited form.</param>
        /// <param name="formatProvider">The format provider to use.</param>
        /// <returns>The textual representation of the tuple according to the specified format and format provider.</returns>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // With no format string, the items are written as "Item1,Item2", for example "3,abc";
            // a custom format can use {0} and {1}.
            return string.Format(formatProvider, format ?? "{0},{1}", Item1, Item2);
        }

        /// <summary>
        /// Cached equality comparer for values of type <typeparamref name="T1"/>.
        /// </summary>
        private static readonly IEqualityComparer<T1> Item1Comparer = EqualityComparer<T1>.Default;

        /// <summary>
        /// Cached equality comparer for values of type <typeparamref name="T2"/>.
        /// </summary>
        private static readonly IEqualityComparer<T2> Item2Comparer = EqualityComparer<T2>.Default;
	}
}
