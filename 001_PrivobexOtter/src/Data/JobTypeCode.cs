namespace Privobex.Otter.Data;

public static partial class Domains
{
    /// <summary>
    /// Not static, so that it can be a type argument of DataDomain&lt;T&gt;.
    /// </summary>
    [Privobex.Data.DbDataDomain]
    public sealed class JobTypeCode
    {
        public const string Orchestration = "O";
        public const string Configuration = "C";

        private JobTypeCode()
        {
        }

        /// <exception cref="ArgumentOutOfRangeException">code does not exist in this data domain.</exception>
        public static string GetName(string code) => code switch
        {
            Orchestration => "Orchestration",
            Configuration => "Configuration",
            _ => throw new ArgumentOutOfRangeException(nameof(code))
        };

        public static void Validate(string code) => _ = GetName(code);
    }
}
