/*
 * Result of a server validation: whether the value is valid, plus an optional message, both fixed
 * at construction.
 */
namespace Privobex.Web.DP
{
    public sealed class DpServerValidationResults
    {
        public DpServerValidationResults(bool isValid, string message = null)
        {
            this.IsValid = isValid;
            this.Message = message;
        }

        public bool IsValid { get; private set; }
        public string Message { get; private set; }
    }
}
