/*
 * Lists every container on the agent's server with docker ps, then runs one docker inspect for all
 * of the listed IDs. It matches each inspect object to its ps row by Id and turns it into a
 * DockerContainerConfiguration, then saves the whole set under the server and execution IDs.
 * ExecuteDockerReaderAsync runs docker through the agent, buffers stdout in memory and returns a
 * reader rewound to the start. ExecuteDockerLinesAsync and ReadLines turn that reader into lines
 * for the ps pass. CollectAsync returns null, so the collected data is stored only through the
 * database call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.TableTypes;
using Privobex.Otter.Extensibility.Configurations;
using Privobex.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Otter.Extensions.Operations.Containers;

[DisplayName("Collect Docker Containers")]
[Description("Collects information about Docker containers on a server.")]
[ScriptAlias("Collect-Containers")]
[ScriptNamespace("Docker")]
[Tag("docker")]
[Tag("containers")]
public sealed class CollectContainersOperation : CollectOperation
{
    public override async Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context)
    {
        // The cast gives access to the server, role and execution IDs; a context that does not
        // implement IOtterContext throws InvalidCastException here.
        var saved = (IOtterContext)context;

#pragma warning disable CS0618 // Type or member is obsolete
        var containers = new List<ContainerInfo>();

        // https://docs.docker.com/engine/reference/commandline/ps/
        foreach (var line in await ExecuteDockerLinesAsync(context, @"ps -a --no-trunc --format ""{{.ID}}|{{.Image}}|{{.Names}}"""))
        {
            // Blank lines, such as a trailing newline in the buffered output, are skipped.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // A limit of three parts keeps any further '|' inside the names field, so
            // "abc|nginx:latest|web" gives Id abc, image nginx:latest and name web; rows with
            // fewer than three fields are dropped.
            var split = line.Split(new[] { '|' }, 3);
            if (split.Length == 3)
                containers.Add(new ContainerInfo(split[0], split[1], split[2]));
        }

        var records = new List<ServerContainerConfigurationEntry>();

        // With no containers, inspect is not run and an empty records list is saved.
        if (containers.Count > 0)
        {
            // https://docs.docker.com/engine/reference/commandline/inspect/
            using (var jsonReader = new JsonTextReader(await ExecuteDockerReaderAsync(context, @"inspect " + string.Join(' ', containers.Select(c => c.Id)))))
            {
                // The inner join on "Id" works because --no-trunc makes the ps IDs full length
                // like inspect's; objects with no Id or an unknown Id are dropped, and ps rows
                // with no inspect object get no record.
                var inspectResults = JArray.Load(jsonReader)
                    .OfType<JObject>()
                    .Select(configObj => new { configObj, id = (string?)configObj.Property(nameof(ContainerInfo.Id)) })
                    .Where(a => !string.IsNullOrEmpty(a.id))
                    .Join(containers, a => a.id, c => c.Id, (a, c) => (ContainerInfo: c, Config: a.configObj));

                foreach (var (c, config) in inspectResults)
                {
                    // Inspect's "Image" value is stored as the image ID, while the ps image column
                    // becomes the tag name; a container without it is logged and left out of the
                    // saved set.
                    var image = (string?)config.Property("Image");
                    if (string.IsNullOrEmpty(image))
                    {
                        this.LogWarning($"Missing \"Image\" property of \"{c.ContainerName}\" container.");
                        continue;
                    }

                    // A missing "State" or "Config" key yields null here; a non-object value
                    // throws InvalidCastException.
                    var state = (JObject?)config["State"];
                    var cconfig = (JObject?)config["Config"];

                    // ExposedPorts takes the property names of Config.ExposedPorts, and
                    // Environment takes each Config.Env entry as a string; absent counts default
                    // to 0 and absent flags to false.
                    var containerConfig = new DockerContainerConfiguration
                    {
                        // Most of this data is inside config["Config"][...] similar to the docker-compose.yml format: https://docs.docker.com/compose/compose-file/
                        CreatedDate = (string?)config.Property("Created"),
                        StartedAt = (string?)state?.Property(nameof(DockerContainerConfiguration.StartedAt)),
                        FinishedAt = (string?)state?.Property(nameof(DockerContainerConfiguration.FinishedAt)),
                        Driver = (string?)config.Property(nameof(DockerContainerConfiguration.Driver)),
                        Platform = (string?)config.Property(nameof(DockerContainerConfiguration.Platform)),
                        RestartCount = (int?)config.Property(nameof(DockerContainerConfiguration.RestartCount)) ?? 0,

                        ExposedPorts = (cconfig?[nameof(DockerContainerConfiguration.ExposedPorts)] as JObject)?.Properties().Select(p => p.Name).ToArray(),
                        Environment = (cconfig?["Env"] as JArray)?.Select(v => v.ToString()).ToArray(),

                        Running = (bool?)state.Property(nameof(DockerContainerConfiguration.Running)) ?? false,
                        Paused = (bool?)state.Property(nameof(DockerContainerConfiguration.Paused)) ?? false,
                        Restarting = (bool?)state.Property(nameof(DockerContainerConfiguration.Restarting)) ?? false,
                        Dead = (bool?)state.Property(nameof(DockerContainerConfiguration.Dead)) ?? false,
                        ExitCode = (int?)state.Property(nameof(DockerContainerConfiguration.ExitCode)) ?? 0,
                        Error = AH.NullIf((string?)state.Property(nameof(DockerContainerConfiguration.Error)), string.Empty)
                    };

                    // The role ID is taken from the context, so each record is tied to the role
                    // being collected for.
                    records.Add(c.GetDataRecord(image, saved.ServerRoleId, containerConfig));
                }
            }
        }

        // record as config even if list is empty, which will zero out containers that no longer exist
        await DB.ServerContainers_RecordConfigurationAsync(saved.ServerId, saved.ExecutionId, records);
#pragma warning restore CS0618 // Type or member is obsolete
        // A non-zero docker exit throws before this point, so no records are saved in that case.
        return null;
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        => new(new RichDescription("Collect Docker Containers"));

    /// <summary>
    /// Lines are produced lazily, and the reader is disposed when the enumeration is disposed.
    /// </summary>
    private async Task<IEnumerable<string>> ExecuteDockerLinesAsync(IOperationCollectionContext context, string args)
    {
        return ReadLines(await ExecuteDockerReaderAsync(context, args));
    }

    private async Task<TextReader> ExecuteDockerReaderAsync(IOperationCollectionContext context, string args)
    {
        var executer = await context.Agent.GetServiceAsync<IRemoteProcessExecuter>();

        var psi = new RemoteProcessStartInfo
        {
            FileName = "docker",
            Arguments = args
        };

        // All output is held in memory so that the reader can be returned after the process has
        // exited.
        var buffer = new MemoryStream();

        // leaveOpen is true, so disposing the writer flushes into the buffer but leaves the buffer
        // open for the returned reader.
        using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
        using (var process = executer.CreateProcess(psi))
        {
            process.OutputDataReceived += (s, e) =>
            {
                // The lock serializes writes in case output events arrive concurrently.
                lock (writer)
                    writer.WriteLine(e.Data);
            };

            process.ErrorDataReceived += (s, e) =>
            {
                // Stderr lines are only logged, never mixed into the parsed output.
                if (!string.IsNullOrWhiteSpace(e.Data))
                    this.LogError(e.Data);
            };

            process.Start();
            await process.WaitAsync(context.CancellationToken);

            // This throws inside the using blocks, so the writer and process are still disposed,
            // and the exception propagates out of CollectAsync.
            if (process.ExitCode != 0)
                throw new ExecutionFailureException($"Docker failed with exit code {process.ExitCode}.");
        }

        // Rewinding is needed because the writer left the position at the end of the data.
        buffer.Position = 0;
        return new StreamReader(buffer, PrivobexLib.UTF8Encoding);
    }

    /// <summary>
    /// As an iterator, this disposes the reader only when enumeration finishes or is disposed, not
    /// when it is called.
    /// </summary>
    internal static IEnumerable<string> ReadLines(TextReader reader)
    {
        using (reader)
        {
            while (reader.ReadLine() is string line)
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// Holds one ps row: full container ID, image tag name and container name.
    /// </summary>
    private sealed class ContainerInfo
    {
        public ContainerInfo(string id, string imageName, string containerName)
        {
            this.Id = id;
            this.ImageName = imageName;
            this.ContainerName = containerName;
        }
        public string Id { get; }
        public string ImageName { get; }
        public string ContainerName { get; }

        public ServerContainerConfigurationEntry GetDataRecord(string? imageDigest, int? serverRoleId, DockerContainerConfiguration? config)
        {
            // A null config gives a null ContainerDetails_Configuration rather than serialized
            // XML.
            return new ServerContainerConfigurationEntry
            {
                Container_Name = this.ContainerName,
                Container_Id = this.Id,
                Image_Tag_Name = this.ImageName,
                Image_Id = imageDigest,
                CollectedFor_ServerRole_Id = serverRoleId,
                ContainerDetails_Configuration = config != null ? Persistence.SerializeToPersistedObjectXml(config) : null
            };
        }
    }
}
