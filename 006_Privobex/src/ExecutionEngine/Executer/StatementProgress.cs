#nullable enable
namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// How far the statement being executed has got, as an operation reports it.
/// </summary>
public readonly record struct StatementProgress(int? PercentComplete, string? Message);
