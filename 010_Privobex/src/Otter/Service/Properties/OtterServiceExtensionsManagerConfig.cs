/*
 * Supplies the extensions manager host with its extensions folder and temporary folder, both read
 * from OtterConfig.Extensions on every access without caching here.
 */
namespace Privobex.Otter.Service.Properties
{
    internal sealed class OtterServiceExtensionsManagerConfig : Privobex.Extensibility.IExtensionsManagerHost
    {
        public string ExtensionsPath
        {
            get { return OtterConfig.Extensions.ExtensionsPath; }
        }

        public string ExtensionsTempPath
        {
            get { return OtterConfig.Extensions.ServiceTempPath; }
        }
    }
}
