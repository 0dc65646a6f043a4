/*
 * A modal link that hides itself before rendering when the current user fails the configured task
 * checks, optionally scoped to an environment.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Security;
using Privobex.Otter.Web.Security;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls
{
    internal class SecuredModalHyperLink : ModalHyperLink
    {
        public SecuredModalHyperLink()
        {
        }

        public OtterSecuredTask[] Tasks { get; set; }
        public TaskValidationMode TaskMode { get; set; }

        /// <summary>
        /// Optional Environment_Id to scope the task checks to.
        /// </summary>
        public int? EnvironmentId { get; set; }

        protected override async Task BeforeWriteHtmlAsync()
        {
            await this.InitializeAsync();

            // With no tasks configured the link keeps its visibility, so the checks are opt-in.
            if (this.Tasks == null || this.Tasks.Length == 0)
                return;

            if (!this.Visible)
                return;

            // The query is lazy, and All/Any stop at the first deciding result. With tasks [A, B]
            // where A passes and B fails, RequireAll hides the link and RequireAny keeps it.
            var results = this.Tasks.Select(t => WebUserContext.CanPerformTask(t, this.EnvironmentId));
            var pass = this.TaskMode == TaskValidationMode.RequireAll
                ? results.All(b => b)
                : results.Any(b => b);

            if (!pass)
                this.Visible = false;
        }

        public enum TaskValidationMode
        {
            /// <summary>
            /// The first member, so it is the default TaskMode when none is set.
            /// </summary>
            RequireAll,
            RequireAny
        }
    }
}
