using System;

namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// Represents a column item with unique identifier and visibility status.
    /// </summary>
    public class ColumnListItem : IEquatable<ColumnListItem>
    {
        /// <summary>
        /// Gets or sets the column identifier type.
        /// </summary>
        public ColumnIdentifierType DefinedBy { get; set; } = ColumnIdentifierType.Undefined;
        /// <summary>
        /// Gets or sets the visibility status of the column.
        /// </summary>
        public ColumnVisibility Visibility { get; set; } = ColumnVisibility.Visible;
        /// <summary>
        /// Gets or sets the property identifier.
        /// </summary>
        public int PropID { get; set; } = -1;
        /// <summary>
        /// Gets or sets the format identifier.
        /// </summary>
        public Guid FormatID { get; set; } = Guid.Empty;
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the user display name.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnListItem"/> class without specifying ID.
        /// </summary>
        public ColumnListItem()
        {
            // Undefined items have no identity. Any two of them compare equal and share one hash
            // code, so a set keeps at most one.
            DefinedBy = ColumnIdentifierType.Undefined;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnListItem"/> class with specified column ID and visibility.
        /// </summary>
        /// <param name="ColumnId">The column ID defined in <see cref="CloudColumns"/>.</param>
        /// <param name="visibility">The visibility status of the column. Default is <see cref="ColumnVisibility.Visible"/>.</param>
        public ColumnListItem(int ColumnId, ColumnVisibility visibility = ColumnVisibility.Visible)
        {
            // The cloud column number is stored in PropID. FormatID stays Guid.Empty and is
            // ignored by Equals and GetHashCode for this kind.
            DefinedBy = ColumnIdentifierType.CloudColumnId;
            PropID = ColumnId;
            Visibility = visibility;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnListItem"/> class with specified format ID, property ID, and visibility.
        /// </summary>
        /// <param name="FormatID">The format ID.</param>
        /// <param name="PropID">The property ID.</param>
        /// <param name="visibility">The visibility status of the column. Default is <see cref="ColumnVisibility.Visible"/>.</param>
        public ColumnListItem(Guid FormatID, int PropID, ColumnVisibility visibility = ColumnVisibility.Visible)
        {
            // The format GUID and the property ID together form the identity, so the same PropID
            // under another FormatID is a different column.
            DefinedBy = ColumnIdentifierType.PropertyAndFormat;
            this.FormatID = FormatID;
            this.PropID = PropID;
            Visibility = visibility;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnListItem"/> class with specified name and visibility.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="visibility">The visibility status of the column. Default is <see cref="ColumnVisibility.Visible"/>.</param>
        public ColumnListItem(string name, ColumnVisibility visibility = ColumnVisibility.Visible)
        {
            // An empty name is rejected just like null, because a Name item's whole identity is
            // its name. Assigning the Name property later does not go through this check.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            DefinedBy = ColumnIdentifierType.Name;
            Name = name;
            Visibility = visibility;
        }
        /// <summary>
        /// Determines whether the specified <see cref="ColumnListItem"/> is equal to the current <see cref="ColumnListItem"/>.
        /// </summary>
        /// <param name="other">The <see cref="ColumnListItem"/> to compare with the current <see cref="ColumnListItem"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="ColumnListItem"/> is equal to the current <see cref="ColumnListItem"/>; otherwise, <c>false</c>.</returns>
        public bool Equals(ColumnListItem other)
        {
            // This goes through the overloaded ==, which tests for null with "is null" before
            // calling Equals, so the check ends after one nested call instead of recursing.
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Items of different kinds are never equal: a CloudColumnId item with PropID 5 does
            // not equal a PropertyAndFormat item with PropID 5.
            if (this.DefinedBy != other.DefinedBy)
                return false;

            // Visibility and DisplayName never take part in equality, so a hidden and a visible
            // entry for the same column are equal. Find the column first, then read its
            // Visibility.
            switch (this.DefinedBy)
            {
                case ColumnIdentifierType.PropertyAndFormat:
                    return this.FormatID == other.FormatID && this.PropID == other.PropID;
                case ColumnIdentifierType.CloudColumnId:
                    return this.PropID == other.PropID;
                case ColumnIdentifierType.Name:
                    // Names match ignoring case, so "Size" and "SIZE" are the same column.
                    // GetHashCode must use the same ordinal ignore-case comparer.
                    return string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
                case ColumnIdentifierType.Undefined:
                    return true;
                default:
                    // An enum value outside the named cases equals only the same instance.
                    return false;
            }
        }
        /// <summary>
        /// Determines whether the specified object is equal to the current <see cref="ColumnListItem"/>.
        /// </summary>
        /// <param name="obj">The object to compare with the current <see cref="ColumnListItem"/>.</param>
        /// <returns><c>true</c> if the specified object is equal to the current <see cref="ColumnListItem"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as ColumnListItem);
        }
        /// <summary>
        /// Serves as a hash function for the <see cref="ColumnListItem"/> type.
        /// </summary>
        /// <returns>A hash code for the current <see cref="ColumnListItem"/>.</returns>
        public override int GetHashCode()
        {
            // Use prime numbers
            int hash = 17;
            // The hash mixes exactly the fields that Equals compares for the current kind, so
            // equal items hash alike. Every one of these properties is settable, so changing one
            // while the item is in a HashSet or is a dictionary key makes it unfindable.
            hash = hash * 23 + DefinedBy.GetHashCode();
            switch (this.DefinedBy)
            {
                case ColumnIdentifierType.PropertyAndFormat:
                    // The multiply-add relies on overflow wrapping, which is the C# default; in a
                    // checked context a large hash would throw here.
                    hash = hash * 23 + FormatID.GetHashCode();
                    hash = hash * 23 + PropID.GetHashCode();
                    break;
                case ColumnIdentifierType.CloudColumnId:
                    hash = hash * 23 + PropID.GetHashCode();
                    break;
                case ColumnIdentifierType.Name:
                    // Skipping an empty Name stays consistent with Equals, since empty names all
                    // compare equal.
                    if (!string.IsNullOrEmpty(Name))
                        hash = hash * 23 + StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
                    break;
                // Undefined and unrecognized kinds hash on DefinedBy alone, which matches all
                // Undefined items being equal.
                default:
                    break;
            }
            return hash;
        }
        /// <summary>
        /// Determines whether two specified instances of <see cref="ColumnListItem"/> are equal.
        /// </summary>
        /// <param name="left">The first <see cref="ColumnListItem"/> to compare.</param>
        /// <param name="right">The second <see cref="ColumnListItem"/> to compare.</param>
        /// <returns><c>true</c> if <paramref name="left"/> is equal to <paramref name="right"/>; otherwise, <c>false</c>.</returns>
        public static bool operator ==(ColumnListItem left, ColumnListItem right)
        {
            // Using "is null" keeps this operator from calling itself. Two nulls are equal, and a
            // null never equals an instance.
            if (left is null)
                return right is null;
            return left.Equals(right);
        }
        /// <summary>
        /// Determines whether two specified instances of <see cref="ColumnListItem"/> are not equal.
        /// </summary>
        /// <param name="left">The first <see cref="ColumnListItem"/> to compare.</param>
        /// <param name="right">The second <see cref="ColumnListItem"/> to compare.</param>
        /// <returns><c>true</c> if <paramref name="left"/> is not equal to <paramref name="right"/>; otherwise, <c>false</c>.</returns>
        public static bool operator !=(ColumnListItem left, ColumnListItem right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Converts the column to a human-readable string representation.
        /// </summary>
        /// <returns>
        /// A string that represents the column's identifier type and visibility status.
        /// </returns>
        /// <remarks>
        /// The returned string includes:
        /// <list type="bullet">
        /// <item>The column's identifier details (name, ID, or GUID depending on the identifier type)</item>
        /// <item>The column's visibility status as defined in <see cref="ColumnVisibility"/></item>
        /// </list>
        /// if <see cref="ColumnIdentifierType.Undefined"/>, only the visibility status is included.
        /// </remarks>
        public override string ToString()
        {
            // Only the identifying fields and Visibility are shown; DisplayName never appears.
            switch (DefinedBy)
            {
                case ColumnIdentifierType.PropertyAndFormat:
                    return $"FormatID: {FormatID}, PropID: {PropID}, Visibility: {Visibility}";
                case ColumnIdentifierType.CloudColumnId:
                    return $"ID: {PropID}, Visibility: {Visibility}";
                case ColumnIdentifierType.Name:
                    return $"Name: {Name}, Visibility: {Visibility}";
                default:
                    return $"Visibility: {Visibility}";
            }
        }
    }
}
