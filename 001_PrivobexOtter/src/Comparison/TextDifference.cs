/*
 * Compares two strings and returns an ordered list of equal, inserted and deleted runs. It uses
 * the diff-match-patch library's diff and then its semantic cleanup. Each library diff becomes an
 * immutable TextDifference whose equality depends on both its kind and its text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DiffMatchPatch;

#nullable enable

namespace Privobex.Otter.Comparison;

[Serializable]
public sealed class TextDifference : IEquatable<TextDifference>
{
    public static ReadOnlyCollection<TextDifference> FindDifferences(string text1, string text2)
    {
        if (text1 == null)
            throw new ArgumentNullException(nameof(text1));
        if (text2 == null)
            throw new ArgumentNullException(nameof(text2));

        var dmp = new diff_match_patch();
        var diffs = dmp.diff_main(text1, text2);
        // Semantic cleanup merges small coincidental matches into larger edits. This makes the
        // output easier for people to read, at the cost of a minimal diff.
        dmp.diff_cleanupSemantic(diffs);

        var returnValue = new List<TextDifference>(diffs.Count);
        // The library's operation value is cast directly, so TextDifferenceType's numeric values
        // must line up with the library's operation values.
        returnValue.AddRange(diffs.Select(d => new TextDifference((TextDifferenceType)d.operation, d.text)));

        return returnValue.AsReadOnly();
    }

    internal TextDifference(TextDifferenceType differenceType, string text)
    {
        this.DifferenceType = differenceType;
        this.Text = text ?? string.Empty;
    }

    public TextDifferenceType DifferenceType { get; }
    public string Text { get; }

    public bool Equals(TextDifference? other) => InternalEquals(this, other);
    public override bool Equals(object? obj) => this.Equals(obj as TextDifference);
    /// <summary>
    /// Hashing only the text stays consistent with Equals, because equal instances always share
    /// their text. Two runs with the same text but different kinds just collide.
    /// </summary>
    public override int GetHashCode() => this.Text.GetHashCode();
    public override string ToString()
    {
        return this.DifferenceType switch
        {
            TextDifferenceType.Delete => "Deleted: " + this.Text,
            TextDifferenceType.Insert => "Inserted: " + this.Text,
            _ => this.Text,
        };
    }

    private static bool InternalEquals(TextDifference? a, TextDifference? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a == null || b == null)
            return false;
        
        return a.DifferenceType == b.DifferenceType && a.Text == b.Text;
    }
}
