/*
 * A raft-and-template key that compares both names ordinally, ignoring case, with two nulls
 * counting as equal. The hash uses only TemplateName, so keys that differ only in raft share a
 * hash code; this stays consistent with Equals.
 */
namespace Privobex.Otter.Service.PlanExecuter;

internal class TemplateKey(string? raftName, string? templateName) : IEquatable<TemplateKey>
{
    public string? RaftName { get; } = raftName;
    public string? TemplateName { get; } = templateName;

    public bool Equals(TemplateKey? other)
    {
        if (other == null)
            return false;

        return string.Equals(this.RaftName, other.RaftName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(this.TemplateName, other.TemplateName, StringComparison.OrdinalIgnoreCase);
    }
    public override bool Equals(object? obj) => this.Equals(obj as TemplateKey);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.TemplateName ?? string.Empty);
}
