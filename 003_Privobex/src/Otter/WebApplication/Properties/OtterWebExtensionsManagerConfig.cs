namespace Privobex.Otter.WebApplication.Properties
{
    /// <summary>
    /// Supplies the extensions manager with its folders, both read from the extension settings in
    /// OtterConfig on every access.
    /// </summary>
    internal sealed class OtterWebExtensionsManagerConfig : Privobex.Extensibility.IExtensionsManagerHost
    {
        /// <summary>
        /// Gets the path where extensions reside.
        /// </summary>
        public string ExtensionsPath => Privobex.Otter.OtterConfig.Extensions.ExtensionsPath;
        /// <summary>
        /// Gets the temporary path used for extensions by the web application.
        /// </summary>
        public string ExtensionsTempPath => Privobex.Otter.OtterConfig.Extensions.WebTempPath;
    }
}
