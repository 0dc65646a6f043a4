using Privobex.Serialization;
using Xunit;

namespace Otter.Tests.Serialization;

public sealed class PersistenceTests
{
    [Fact]
    public void PersistentPropertiesRoundTripAndUnknownOnesReachTheHandler()
    {
        // Name holds markup characters, a quote and a newline, so escaping has to round-trip.
        var original = new Sample
        {
            Name = "web <01> & \"db\"\nline two",
            Port = 8080,
            Mode = SampleMode.Second,
            Hosts = ["a", "b"],
            Values = new Dictionary<string, string> { ["k"] = "v" },
            Child = new Sample { Name = "child" },
            NotSaved = "x"
        };

        var xml = Persistence.SerializeToPersistedObjectXml(original);
        var copy = Persistence.DeserializeFromPersistedObjectXml<Sample>(xml);

        Assert.Equal(original.Name, copy.Name);
        Assert.Equal(8080, copy.Port);
        Assert.Equal(SampleMode.Second, copy.Mode);
        Assert.Equal(["a", "b"], copy.Hosts);
        Assert.Equal("v", copy.Values["k"]);
        Assert.Equal("child", copy.Child?.Name);
        // NotSaved has no Persistent attribute and comes back null.
        Assert.Null(copy.NotSaved);
        Assert.True(Persistence.IsExactType<Sample>(xml));

        // The renamed attribute stands for a stored property the type no longer has.
        var renamed = xml.Replace("Port=", "OldPort=");
        var legacy = Persistence.DeserializeFromPersistedObjectXml<Sample>(renamed);
        // The unknown value reaches the handler as its raw string.
        Assert.Equal("8080", legacy.Missing?["OldPort"]);
        // With false, an unknown property throws instead of reaching the handler.
        Assert.ThrowsAny<InvalidOperationException>(() => Persistence.DeserializeFromPersistedObjectXml<Sample>(renamed, false));
    }

    public enum SampleMode { First, Second }

    public sealed class Sample : IMissingPersistentPropertyHandler
    {
        [Persistent]
        public string? Name { get; set; }
        [Persistent]
        public int Port { get; set; }
        [Persistent]
        public SampleMode Mode { get; set; }
        [Persistent]
        public IList<string> Hosts { get; set; } = [];
        [Persistent]
        public Dictionary<string, string> Values { get; set; } = [];
        [Persistent]
        public Sample? Child { get; set; }
        public string? NotSaved { get; set; }
        public IReadOnlyDictionary<string, string>? Missing { get; private set; }

        /// <summary>
        /// Keeps the unknown properties for the asserts.
        /// </summary>
        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties) => this.Missing = missingProperties;
    }
}
