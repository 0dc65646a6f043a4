using System;
using System.Collections.Generic;

namespace Privobex.Web.Handlers.Api;

/// <summary>
/// What the native JSON API exposes: the database wrapper methods (the class that declares the
/// output types), the row types, and the stored procedure descriptions (objects with
/// StoredProc_Name, Internal_Indicator and OutputPropertyNames_Csv).
/// </summary>
public sealed class NativeApiData
{
    public NativeApiData(Type outputsType, Type tablesType, IEnumerable<object> storedProcs)
    {
        this.OutputsType = outputsType ?? throw new ArgumentNullException(nameof(outputsType));
        this.TablesType = tablesType;
        this.StoredProcs = storedProcs ?? [];
    }

    public Type OutputsType { get; }
    public Type TablesType { get; }
    public IEnumerable<object> StoredProcs { get; }
}
