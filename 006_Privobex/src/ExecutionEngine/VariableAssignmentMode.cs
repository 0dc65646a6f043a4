namespace Privobex.ExecutionEngine;

/// <summary>
/// Where a set statement assigns: the innermost scope that has the variable (Local) or the
/// script's root scope (Global).
/// </summary>
public enum VariableAssignmentMode
{
    Local,
    Global
}
