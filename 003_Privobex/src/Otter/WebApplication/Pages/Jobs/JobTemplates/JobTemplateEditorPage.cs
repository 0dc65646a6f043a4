/*
 * Base class for the job template modal editors. It keeps a working copy of a template in a
 * temporary file, keyed by the template's raft id and item name, and falls back to the stored raft
 * version when no such file exists. Each piece of page state is lazy and computed on first use,
 * after TemplateId has been bound from the query string: the raft load result, the working copy, a
 * Jobs_Manage permission check and the script info. Editors change WorkingTemplate and call
 * SaveWorkingTemplateAndClose, which writes JSON to the temporary file. DeleteWorkingFile removes
 * that file, so the next load reads the raft again.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates
{
    internal abstract class JobTemplateEditorPage : OtterSimplePage
    {
        private readonly Lazy<JobTemplateLoadResults> templateInfo;
        private readonly Lazy<JobTemplate> workingTemplate;
        private readonly Lazy<bool> canManage;
        private readonly Lazy<ScriptInfo> scriptInfo;

        protected JobTemplateEditorPage()
        {
            // The raft load is deferred until TemplateId has been set, because it is read only
            // inside the lambda.
            this.templateInfo = new Lazy<JobTemplateLoadResults>(() => JobTemplate.LoadFromRaft(this.TemplateId));
            this.workingTemplate = new Lazy<JobTemplate>(this.TryGetWorkingTemplate);
            this.canManage = new Lazy<bool>(() => UserContext.Current.CanPerformTask(new ScopedTask(OtterSecuredTask.Jobs_Manage)));
            this.scriptInfo = new Lazy<ScriptInfo>(
                () =>
                {
                    var scriptId = this.WorkingTemplate?.JobConfiguration?.ScriptId;
                    // Script info is looked up only for items of type Script; any other item type
                    // yields null.
                    if (scriptId == null || scriptId.ItemType != RaftItemType.Script)
                        return null;

                    return Scripting.GetScriptInfo(scriptId);
                }
            );
        }

        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.JobTemplate)]
        public RaftItemId TemplateId { get; set; }
        protected ScriptInfo ScriptInfo => this.scriptInfo.Value;
        protected JobTemplate WorkingTemplate => this.workingTemplate.Value;
        public JobTemplateLoadResults RaftTemplateInfo => this.templateInfo.Value;

        /// <summary>
        /// The working copy and the raft version are compared by their JSON. If both are null the
        /// strings are equal, so this reports no change.
        /// </summary>
        protected bool WorkingTemplateChanged => !string.Equals(this.WorkingTemplate?.ToJson(), this.RaftTemplateInfo.JobTemplate?.ToJson());

        protected ISimpleControl CreatePageBanner() => CreatePageBanner(this.Title);
        protected static ISimpleControl CreatePageBanner(string pageTitle) => new OtterBanner(
             pageTitle
        )
        {
            { "Job Templates", ListJobTemplatesPage.BuildUrl() }
        };

        /// <summary>
        /// The instance form falls back to the cached RaftTemplateInfo. The static form below loads
        /// the raft fresh on every call.
        /// </summary>
        protected JobTemplate GetWorkingTemplate()
        {
            // All temporary files are fetched and scanned for the one whose name equals this
            // template's working path.
            var file = DB.TemporaryFiles_GetFiles()
                .FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.TemplateId));

            if (file == null)
                return this.RaftTemplateInfo.JobTemplate;
            else
                return JobTemplate.CreateFromJson(PrivobexLib.UTF8Encoding.GetString(file.Content_Bytes));
        }
        protected static JobTemplate GetWorkingTemplate(RaftItemId templateId)
        {
            var file = DB.TemporaryFiles_GetFiles()
                .FirstOrDefault(t => t.File_Name == GetWorkingFilePath(templateId));

            if (file != null)
                return JobTemplate.CreateFromJson(PrivobexLib.UTF8Encoding.GetString(file.Content_Bytes));
            else
                return JobTemplate.LoadFromRaft(templateId).JobTemplate;
        }
        /// <summary>
        /// Any exception, including a failed load or bad JSON, becomes null. The editor pages treat
        /// null as a signal to close the modal.
        /// </summary>
        protected JobTemplate TryGetWorkingTemplate()
        {
            try
            {
                return this.GetWorkingTemplate();
            }
            catch
            {
                return null;
            }
        }

        protected void SaveWorkingTemplateAndClose()
        {
            if (this.WorkingTemplate == null)
                throw new InvalidOperationException("Template not loaded");

            SaveWorkingTemplate(this.TemplateId, this.WorkingTemplate);
            // Refresh is switched off for the page behind the modal when it closes.
            this.CloseModalOptions = new CloseModalOptions { TriggerRefresh = false };
        }
        public static void SaveWorkingTemplate(RaftItemId templateId, JobTemplate template)
        {
            DB.TemporaryFiles_WriteFile(GetWorkingFilePath(templateId), PrivobexLib.UTF8Encoding.GetBytes(template.ToJson()));
        }
        /// <summary>
        /// For example, RaftId.Id 3 and item name "Deploy/App" give "3.Deploy_App.json" under the
        /// JobTemplateEditor folder. The name is split on each invalid file-name character and the
        /// pieces are joined with underscores.
        /// </summary>
        public static string GetWorkingFilePath(RaftItemId templateId)
        {
            var safeName = string.Join("_", templateId.ItemName.Split(Path.GetInvalidFileNameChars()));
            var filePath = "JobTemplateEditor";

            return Path.Combine(filePath, $"{templateId.RaftId.Id}.{safeName}.json");
        }

        /// <summary>
        /// The id arrives as a string from an AJAX call and is parsed with RaftItemId.Parse before
        /// the path is built.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        protected static void DeleteWorkingFile(string templateId)
        {
            DB.TemporaryFiles_DeleteFile(GetWorkingFilePath(RaftItemId.Parse(templateId)));
        }
    }
}
