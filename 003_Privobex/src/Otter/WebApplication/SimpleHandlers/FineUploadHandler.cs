/*
 * Receives a single uploaded file and stores it as an item in a raft, answering with a small JSON
 * status object. The item path is built from the optional Path and the qqfilename argument, and
 * the item type is chosen from the file extension. The raft is written and committed in one block.
 * Any exception, including a failed privilege check, is logged and turned into a JSON error.
 */
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Diagnostics;
using Newtonsoft.Json;
using System;
using Privobex.Otter.WebApplication.Controls;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

[CanonicalUrl("/handlers/fine-uploader")]
internal class FineUploadHandler : SimpleAsyncHandler, Security.IPrivilegesValidator
{
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }
    [QueryStringArgument]
    public string qqfilename { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Path { get; set; }

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        try
        {
            // Checking here, inside the try, lets a denial come back as a JSON error body rather
            // than an exception.
            WebUserContext.ValidatePrivileges(OtterSecuredTask.Assets_Manage);

            // With Path "scripts/" and file "a.ps1" this gives "scripts/a.ps1". With no Path it
            // gives "//a.ps1", which the Trim below reduces to "a.ps1".
            var path = (this.Path?.Trim('/') ?? "/") + "/" + this.qqfilename;

            // A missing or invalid raft id falls back to the default raft.
            var itemId = new RaftItemId(this.RaftId.Valid ? this.RaftId : RaftId.DefaultRaftId, GetRaftItemType(this.qqfilename), path.Trim('/'));

            using (var raft = Factory.CreateRaft(itemId.RaftId))
            {
                // The request body is read without buffering and written as the item content. The
                // commit, attributed to the current user, happens before the raft is disposed.
                await raft.WriteRaftItemAsync(itemId.ItemType, itemId.ItemName, context.Request.GetBufferlessInputStream());
                await raft.CommitAsync(WebUserContext.UserInfo);
            }
        }
        catch (Exception ex)
        {
            Logger.Log(MessageLevel.Error, "Failed to upload " + (qqfilename ?? string.Empty) + ": " + ex.Message, "Script Upload", ex.ToString(), ex);
            WriteResponse(new FineUploaderResponse { success = false, error = ex.Message });
            return;
        }

        WriteResponse(new FineUploaderResponse { success = true });

        // CloseOutput = false keeps the response writer open after the JSON writer is disposed.
        void WriteResponse(FineUploaderResponse r)
        {
            using (var jsonWriter = new JsonTextWriter(context.Response.Output) { CloseOutput = false })
                JsonSerializer.CreateDefault().Serialize(jsonWriter, r);
        }
    }

    /// <summary>
    /// Fields marked Ignore are omitted while they hold their default value, so a success reply
    /// serializes as just {"success":true}. success itself is always written, even when false.
    /// </summary>
    [Serializable]
    private sealed class FineUploaderResponse
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string error { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool success { get; set; } = true;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool preventRetry { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool reset { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string newUuid { get; set; }
    }

    private static RaftItemType GetRaftItemType(string fileName)
    {
        // A null name gives -1 and is treated like a name without a dot. Otherwise the extension
        // keeps its dot, so "a.b.ps1" yields ".ps1".
        var index = fileName?.LastIndexOf('.') ?? -1;
        if (index == -1)
            return RaftItemType.Misc;

        var extension = fileName[index..];

        // Any extension the scripting registry returns language info for makes the item a Script;
        // every other extension is Misc.
        var scriptLanguageInfo = Scripting.GetLanguageInfo(extension);
        if (scriptLanguageInfo != null)
        {
            return RaftItemType.Script;
        }
        else
        {
            return RaftItemType.Misc;
        }
    }

    void Security.IPrivilegesValidator.ValidatePrivileges()
    {
        // Already validated it in ProcessRequestAsync
    }
}
