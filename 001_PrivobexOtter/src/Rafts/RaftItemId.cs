/*
 * Identifies a raft item by raft, item type and name, and converts it to and from two text forms.
 * The full form "raft::type::name" is read by the one-argument TryParse and written by ToString.
 * The scoped form "raft::name" or a bare "name" is read by the type-taking TryParse and written by
 * ToScopedString. The Parse overloads wrap their TryParse partners and throw FormatException where
 * those return null. Equality, hashing and ordering use only the item type and the
 * case-insensitive name, so the raft plays no part.
 */
using System;
using System.Linq;
using Privobex.Extensibility.RaftRepositories;

#nullable enable

namespace Privobex.Otter.Rafts
{
    public sealed class RaftItemId : IEquatable<RaftItemId>, IComparable<RaftItemId>
    {
        public RaftId RaftId { get; }
        public RaftItemType ItemType { get; }
        public string ItemName { get; }

        /// <summary>
        /// No argument is checked here; the ! operators only quiet nullable warnings.
        /// </summary>
        public RaftItemId(RaftId raftId, RaftItemType itemType, string itemName)
        {
            this.RaftId = raftId!;
            this.ItemType = itemType;
            this.ItemName = itemName!;
        }

        public static RaftItemId FromRaftItem(RaftItem2 item, RaftId raftId) => new RaftItemId(raftId, item.ItemType, item.ItemName);

        public static RaftItemId? TryParse(string fullItemId)
        {
            if (string.IsNullOrEmpty(fullItemId))
                return null;

            // Empty entries are dropped, so doubled separators collapse. A four-part string loses
            // its second part: "A::B::Script::run" becomes the parts A, Script, run.
            var parts = fullItemId.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 4)
            {
                var partList = parts.ToList();
                partList.RemoveAt(1);
                parts = partList.ToArray();
            }

            // Anything else fails here, including a name that itself contains "::".
            if (parts.Length != 3)
                return null;

            // This Enum.TryParse overload is case-sensitive and also accepts numeric strings.
            if (!Enum.TryParse<RaftItemType>(parts[1], out var itemType))
                return null;

            return new RaftItemId(new RaftId(parts[0]), itemType, parts[2]);
        }

        public static RaftItemId Parse(string fullItemId)
        {
            return TryParse(fullItemId) ?? throw new FormatException($"\"{fullItemId}\" is not a valid raft item identifier.");
        }

        public static RaftItemId Parse(RaftItemType itemType, string scopedName)
        {
            var itemId = TryParse(itemType, scopedName);
            if (itemId is null)
                throw new FormatException($"\"{scopedName}\" is not a valid {itemType} identifier.");

            return itemId;
        }

        public static RaftItemId? TryParse(RaftItemType itemType, string scopedName)
        {
            scopedName = scopedName?.Trim();
            if (string.IsNullOrWhiteSpace(scopedName))
                return null;

            RaftId raftId;
            string? itemName;

            // Unlike the full-form parser, empty entries are kept here, so every "::" adds to the
            // part count.
            var parts = scopedName.Split(new[] { "::" }, StringSplitOptions.None);
            // For example, "build" maps to the default raft, "Ops::build" maps to raft Ops, and
            // "a::b::c" has three parts and returns null.
            if (parts.Length == 1)
            {
                raftId = RaftId.DefaultRaftId;
                itemName = AH.NullIf(parts[0]?.Trim(), string.Empty);
            }
            else if (parts.Length == 2)
            {
                var raftName = AH.NullIf(parts[0]?.Trim(), string.Empty);
                if (raftName == null)
                    return null;

                raftId = new RaftId(raftName);
                itemName = AH.NullIf(parts[1]?.Trim(), string.Empty);
            }
            else
            {
                return null;
            }

            if (itemName is null)
                return null;

            return new RaftItemId(raftId, itemType, itemName);
        }

        public string ToScopedString()
        {
            // The prefix is left out for the default raft, so parsing the result with the
            // type-taking TryParse gives the default raft again. Raft Ops with item build gives
            // "Ops::build"; the default raft gives "build".
            return !string.IsNullOrEmpty(this.RaftId.Name) && !this.RaftId.IsDefault
                ? this.RaftId.Name + "::" + this.ItemName
                : this.ItemName;
        }
        public override string ToString()
        {
            // A null raft name is written as RaftRepository2.DefaultName. This gives the
            // three-part form that the one-argument TryParse accepts, as long as no part is empty
            // or contains "::".
            var raftName = this.RaftId.Name ?? RaftRepository2.DefaultName;
            return $"{raftName}::{this.ItemType}::{this.ItemName}";
        }

        public static bool operator ==(RaftItemId? a, RaftItemId? b) => Equals(a, b);
        public static bool operator !=(RaftItemId? a, RaftItemId? b) => !Equals(a, b);
        /// <summary>
        /// RaftId is not compared, so items of the same type and name in different rafts are equal.
        /// GetHashCode hashes only the name, so equal values still hash alike.
        /// </summary>
        public static bool Equals(RaftItemId? a, RaftItemId? b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (a is null || b is null)
                return false;

            return a.ItemType == b.ItemType && string.Equals(a.ItemName, b.ItemName, StringComparison.OrdinalIgnoreCase);
        }

        public bool Equals(RaftItemId? other) => Equals(this, other);
        public override bool Equals(object? obj) => Equals(obj as RaftItemId);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.ItemName);

        /// <summary>
        /// Null sorts first. Otherwise items are ordered by the enum's underlying value, then by
        /// name ignoring case, with the raft again ignored. This returns 0 exactly when Equals
        /// returns true.
        /// </summary>
        public static int Compare(RaftItemId? a, RaftItemId? b)
        {
            if (ReferenceEquals(a, b))
                return 0;

            if (a is null)
                return -1;

            if (b is null)
                return 1;

            var typeCompare = a.ItemType.CompareTo(b.ItemType);
            if (typeCompare != 0)
                return typeCompare;

            return StringComparer.OrdinalIgnoreCase.Compare(a.ItemName, b.ItemName);
        }

        public int CompareTo(RaftItemId? other) => Compare(this, other);
    }
}
