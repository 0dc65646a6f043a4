namespace Privobex.Web.Controls
{
    /// <summary>
    /// Adds nothing to AhFileUpload; it only gives it this name.
    /// </summary>
    public class SimpleFileUpload : AhFileUpload
    {
    }
}
