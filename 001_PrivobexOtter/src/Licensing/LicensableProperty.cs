/*
 * Reports one licensed resource with its name, whether usage fits the licensed count, and a
 * description. The constructor rejects an empty name or negative counts; for example, 12 used of
 * 10 licensed gives Compliant false and "10 (12 in use)".
 */
namespace Privobex.Otter.Licensing
{
    public sealed class LicensableProperty
    {
        public LicensableProperty(string name, int usedCount, int licenseCount)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            if (usedCount < 0) throw new ArgumentOutOfRangeException(nameof(usedCount));
            if (licenseCount < 0) throw new ArgumentOutOfRangeException(nameof(licenseCount));

            this.Name = name;
            this.Compliant = usedCount <= licenseCount;
            this.Description = $"{licenseCount} ({usedCount} in use)";
        }
        public string Name { get; }
        public bool Compliant { get; }
        public string Description { get; }
    }
}
