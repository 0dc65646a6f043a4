using Privobex.DbUpdater;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Serialization;
using Xunit;

namespace Otter.Tests.Serialization;

public sealed class PersistenceTests
{
    [Fact]
    public void PersistentPropertiesRoundTripAndUnknownOnesReachTheHandler()
    {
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
        Assert.Null(copy.NotSaved);
        Assert.True(Persistence.IsExactType<Sample>(xml));

        var renamed = xml.Replace("Port=", "OldPort=");
        var legacy = Persistence.DeserializeFromPersistedObjectXml<Sample>(renamed);
        Assert.Equal("8080", legacy.Missing?["OldPort"]);
        Assert.ThrowsAny<InvalidOperationException>(() => Persistence.DeserializeFromPersistedObjectXml<Sample>(renamed, false));
    }

    [Fact]
    public void TcpAgentEncryptionKeyIsStoredEncryptedAndReadBack()
    {
        var previous = Encrypter.Default;
        Encrypter.Default = new Encrypter(null, Enumerable.Range(100, 16).Select(i => (byte)i).ToArray());
        try
        {
            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var xml = Persistence.SerializeToPersistedObjectXml(new TcpAgent { HostName = "build01", Port = 46336, EncryptionKey = key });

            Assert.DoesNotContain(Convert.ToBase64String(key), xml);
            Assert.Equal(key, Persistence.DeserializeFromPersistedObjectXml<TcpAgent>(xml).EncryptionKey);
        }
        finally
        {
            Encrypter.Default = previous;
        }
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

        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties) => this.Missing = missingProperties;
    }
}
