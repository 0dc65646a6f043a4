/*
 * Builds and compares the JSON form of every role's tasks and privileges. The constructor groups
 * role-task rows by role and attaches each role's privilege rows, giving one TaskJsonModel per
 * role. Equality ignores task order. Write and ToString serialize the model with Newtonsoft.Json.
 * ValidateForImport replaces null tasks with an empty array, requires non-empty task names that
 * are unique ignoring case, and then validates each task.
 */
using static Privobex.Otter.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.Otter.Security;

public sealed class AllPrivilegesJsonModel : IEquatable<AllPrivilegesJsonModel>
{
    public static bool Equals(AllPrivilegesJsonModel model1, AllPrivilegesJsonModel model2)
    {
        // With no operator overload this compares references, so two nulls count as equal here.
        if (model1 == model2)
            return true;

        if (model1 == null || model2 == null)
            return false;

        return AreEquivalent(model1.Tasks, model2.Tasks);
    }

    /// <summary>
    /// DefaultValueHandling.Ignore leaves "tasks" out of the output when Tasks is null.
    /// </summary>
    [JsonProperty("tasks", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public TaskJsonModel[] Tasks { get; set; }
    public AllPrivilegesJsonModel() { }
    /// <summary>
    /// GroupJoin keeps every role group even when it has no privileges, but privileges whose
    /// Role_Id has no role-task row produce no task.
    /// </summary>
    public AllPrivilegesJsonModel(IList<RoleTasks_Extended> roleTasks, IList<Privileges_Extended> privileges)
    {
        this.Tasks = roleTasks
            .GroupBy(r => new
            {
                r.Role_Id,
                r.Role_Name,
                r.Role_Description
            })
            .GroupJoin(
                privileges,
                roleGroups => roleGroups.Key.Role_Id,
                p => p.Role_Id,
                (roleGroups, privs) => new TaskJsonModel(roleGroups.Key.Role_Name, roleGroups.Key.Role_Description, privileges_Extendeds: privs.ToArray(), roleTasks_Extendeds: roleGroups.ToArray())
            )
            .ToArray();
    }
    public bool Equals(AllPrivilegesJsonModel other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as AllPrivilegesJsonModel);
    /// <summary>
    /// Only the task count is hashed, so models that are equal under the order-insensitive
    /// comparison always hash alike.
    /// </summary>
    public override int GetHashCode() => this.Tasks?.Length ?? 0;
    public void Write(JsonTextWriter writer)
    {
        var serializer = new JsonSerializer();
        serializer.Serialize(writer, this);
    }
    public void Write(TextWriter writer, bool indent)
    {
        var jsonWriter = new JsonTextWriter(writer);
        jsonWriter.Formatting = indent ? Formatting.Indented : Formatting.None;
        this.Write(jsonWriter);
    }
    public override string ToString()
    {
        // Indented output; the writer is flushed before its text is read.
        using var writer = new StringWriter();
        this.Write(writer, indent: true);
        writer.Flush();
        return writer.ToString();
    }
    /// <summary>
    /// The lengths must match and each element of array1 must be found in array2 by Equals,
    /// regardless of position. For example, [A,B] and [B,A] are equivalent, and a null array counts
    /// as empty.
    /// </summary>
    internal static bool AreEquivalent<T>(T[] array1, T[] array2) where T : IEquatable<T>
    {
        var len = array1?.Length ?? 0;
        if (len != (array2?.Length ?? 0))
            return false;

        if (len > 0)
        {
            for (var i = 0; i < len; i++)
            {
                if (Array.IndexOf(array2, array1[i]) < 0)
                    return false;
            }
        }

        return true;
    }

    public void ValidateForImport()
    {
        this.Tasks ??= Array.Empty<TaskJsonModel>();

        // Names are checked before any task validates itself, so a null entry throws here first.
        // "Web" and "web" count as duplicates.
        ValidateUniqueNames(this.Tasks);

        foreach (var task in this.Tasks)
            task.ValidateForImport();
    }

    private static void ValidateUniqueNames(TaskJsonModel[] items)
    {
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (item == null)
                throw new InvalidOperationException("Null value in list of tasks.");

            if (string.IsNullOrEmpty(item.Name))
                throw new InvalidOperationException("Missing name of task.");

            if (!names.Add(item.Name))
                throw new InvalidOperationException("Duplicate task: " + item.Name);
        }
    }
}
