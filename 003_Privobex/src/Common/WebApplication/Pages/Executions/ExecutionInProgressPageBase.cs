/*
 * Base for pages shown while an execution runs; subclasses supply the breadcrumb and the URLs and
 * id for the page's Knockout container.
 */
using Privobex.Otter.WebApplication.Pages.Executions;

namespace Privobex.Common.WebApplication.Pages.Executions
{
    internal abstract class ExecutionInProgressPageBase : ExecutionPageBase
    {
        protected ExecutionInProgressPageBase()
        {
        }

        public abstract KnockoutContainerInput GetKnockoutContainerInput();
        public abstract void AddBreadcrumb();

        /// <summary>
        /// Unlike the details page, this input holds only the execution id and the URLs to act on
        /// it or leave the page.
        /// </summary>
        public sealed class KnockoutContainerInput
        {
            public int ExecutionId { get; set; }
            public string UpdateUrl { get; set; }
            public string ReexecuteUrl { get; set; }
            public string ReexecuteFromLastFailedUrl { get; set; }
            public string DetailsUrl { get; set; }
            public string CancelUrl { get; set; }
            public string RedirectUrl { get; set; }
        }
    }
}
