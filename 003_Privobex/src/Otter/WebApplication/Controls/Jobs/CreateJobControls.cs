/*
 * Builds the job-creation form fields (a plan drop-down, a job-name box, a target-mode select and
 * tag boxes for servers, roles and environments) and prefills them from a CreateJobControlsInput.
 * The plan list comes from GetPlanNames through a Lazy, and the constructor already reads it, so
 * the rafts are read while the control is being built. Posted values are read back through the
 * properties, which return only the filters that belong to the selected target mode. A jQuery
 * snippet written into the page shows either the direct or the indirect filter block as the target
 * select changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.Otter.WebApplication.Controls.Jobs
{
    internal sealed class CreateJobControls : Div
    {
        private Select ddlTarget;
        private SelectList ddlPlanName;
        private ValidatingTextBox txtJobName;
        private EnvironmentTagTextBox ctlEnvironmentFilter;
        private ServerTagTextBox ctlServerFilter;
        private ServerRoleTagTextBox ctlServerRoleFilter;
        /// <summary>
        /// Lazy so that GetPlanNames, which opens every raft, runs at most once per control even
        /// though PlanNames is read several times in the constructor.
        /// </summary>
        private Lazy<IList<Plan>> getPlanNames;

        public CreateJobControls(CreateJobControlsInput input, string jobType)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            // Validates jobType against JobTypeCode before any control is built; JobType later
            // decides which raft items become plans, whether the plan field is visible and whether
            // a job name is required.
            Privobex.Data.DataDomain<JobTypeCode>.Validate(jobType);

            this.JobType = jobType;

            this.getPlanNames = new Lazy<IList<Plan>>(this.GetPlanNames);
            this.IsIdRequired = true;

            this.ddlTarget = new Select(
                new Option("Target servers directly", Data.Domains.JobTargetCode.Direct, input.TargetCode == Data.Domains.JobTargetCode.Direct),
                new Option("Target roles and/or environments", Data.Domains.JobTargetCode.Indirect, input.TargetCode == Data.Domains.JobTargetCode.Indirect)
            )
            {
                ID = "ddlTarget"
            };

            // The "(select...)" placeholder with an empty value is added only when no plan was
            // supplied, so a new form starts unselected while a prefilled one shows its plan.
            if (string.IsNullOrEmpty(input.PlanName))
            {
                this.ddlPlanName = new SelectList(
                        new SelectListItem("(select...)", string.Empty)
                    );
            }
            else
            {
                this.ddlPlanName = new SelectList();
            }

            // Items display Plan.ToString() but post FullName, so the posted value is always in
            // the raft|env::plan form that Plan.TryParse reads back.
            this.ddlPlanName.Items.AddRange(this.PlanNames.OrderBy(n => n.FullName).Select(i => new SelectListItem(i.ToString(), i.FullName)));
            // A bare plan name with no "::" is matched on Name to find its full name, e.g.
            // "Deploy" selects the first plan named Deploy in PlanNames order, whichever raft it
            // came from; with no match the selection is empty.
            if (!string.IsNullOrEmpty(input.PlanName) && !input.PlanName.Contains("::"))
            {
                this.ddlPlanName.SelectedValue = this.PlanNames.FirstOrDefault(p => p.Name == input.PlanName)?.FullName ?? string.Empty;
            }
            else
            {
                // Qualified names are already in FullName form, so they are used as the selected
                // value unchanged.
                this.ddlPlanName.SelectedValue = input.PlanName ?? string.Empty;
            }

            this.txtJobName = new ValidatingTextBox { Text = input.JobName };

            // Orchestration jobs may leave the name blank and the box shows "automatic" instead;
            // every other job type must enter a name.
            if (jobType == JobTypeCode.Orchestration)
            {
                this.txtJobName.DefaultText = "automatic";
            }
            else
            {
                this.txtJobName.Required = true;
            }

            this.ctlEnvironmentFilter = new EnvironmentTagTextBox(input.Environments) { ID = "ctlEnvironmentFilter", DefaultText = "all environments" };
            this.ctlServerFilter = new ServerTagTextBox(input.Servers) { ID = "ctlServerFilter", DefaultText = jobType == JobTypeCode.Orchestration ? "none" : "Select servers..." };
            this.ctlServerRoleFilter = new ServerRoleTagTextBox(input.ServerRoles) { ID = "ctlServerRoleFilter", DefaultText = "Select roles..." };

            // The plan field is hidden for non-orchestration jobs. The script at the end binds
            // change on ddlTarget by its ClientID and fires it at once, so the matching div, found
            // by the literal IDs target-direct and target-indirect, is shown when the page loads.
            this.Controls.Add(
                new SlimFormField("Plan name:", this.ddlPlanName) { Visible = (this.JobType == JobTypeCode.Orchestration) },
                new SlimFormField("Job name:", this.txtJobName),
                new SlimFormField("Server targets:", this.ddlTarget),
                new Div(
                    new SlimFormField("Server role filter:", this.ctlServerRoleFilter),
                    new SlimFormField("Environment filter:", this.ctlEnvironmentFilter)
                )
                {
                    ID = "target-indirect",
                },
                new Div(new SlimFormField("Server filter:", this.ctlServerFilter))
                {
                    ID = "target-direct",
                },
                new RenderJQueryDocReadyDelegator(w => w.Write(
                    $"$('#{this.ddlTarget.ClientID}').change(function(){{ var direct = $(this).val() == '{Data.Domains.JobTargetCode.Direct}'; $('#target-direct').toggle(direct); $('#target-indirect').toggle(!direct); }}).change();"
                ))
            );
        }

        public string JobType { get; }
        public IList<Plan> PlanNames => this.getPlanNames.Value;

        /// <summary>
        /// Returns null for non-orchestration jobs or an empty selection; otherwise the posted
        /// FullName is parsed with preferQualified false.
        /// </summary>
        public Plan Plan => this.JobType != JobTypeCode.Orchestration ? null : Plan.TryParse(this.ddlPlanName.SelectedValue, preferQualified: false);
        /// <summary>
        /// The selected plan is parsed here whatever the JobType, so its Name is passed to
        /// AH.CoalesceStr along with the typed text even when the plan field is hidden.
        /// </summary>
        public string JobName => AH.CoalesceStr(this.txtJobName.Text, Plan.TryParse(this.ddlPlanName.SelectedValue, preferQualified: false)?.Name);
        public string JobTargetCode => this.ddlTarget.SelectedValue;
        /// <summary>
        /// The filter properties check ddlTarget, so values left in the hidden block are ignored:
        /// CSV properties give null and name lists give an empty array when the mode doesn't match.
        /// </summary>
        public string ServerIdsCsv => this.ddlTarget.SelectedValue != Data.Domains.JobTargetCode.Direct ? null : this.ctlServerFilter.SelectedServerIdsCsv;
        public string ServerRoleIdsCsv => this.ddlTarget.SelectedValue != Data.Domains.JobTargetCode.Indirect ? null : this.ctlServerRoleFilter.SelectedServerRoleIdsCsv;
        public string EnvironmentIdsCsv => this.ddlTarget.SelectedValue != Data.Domains.JobTargetCode.Indirect ? null : this.ctlEnvironmentFilter.SelectedEnvironmentIdsCsv;
        public IList<string> ServerNames => this.ddlTarget.SelectedValue != Data.Domains.JobTargetCode.Direct ? new string[0] : this.ctlServerFilter.SelectedServerNames;
        public IList<string> ServerRoleNames => this.ddlTarget.SelectedValue != Data.Domains.JobTargetCode.Indirect ? new string[0] : this.ctlServerRoleFilter.SelectedServerRoleNames;
        public IList<string> EnvironmentNames => this.ddlTarget.SelectedValue != Data.Domains.JobTargetCode.Indirect ? new string[0] : this.ctlEnvironmentFilter.SelectedEnvironmentNames;

        /// <summary>
        /// Gathers raft entries as (id, raft name, environment): ordinary rafts not limited to
        /// pipelines, plus one entry per environment mapping of each pipeline raft, which uses the
        /// mapped raft's id but keeps the pipeline raft's name and the environment key; a mapping
        /// whose raft name matches no raft is dropped.
        /// </summary>
        private List<Plan> GetPlanNames()
        {
            var includeFullName = true;

            var allRafts = DB.Rafts_GetRafts();
            var rafts = allRafts.Where(r => !r.IsPipelineRaft() && !r.RestrictToPipelineRafts_Indicator).Select(r => (r.Raft_Id, r.Raft_Name, Raft_Environment_Name: (string)null)).ToList();

            rafts.AddRange(
                from raft in allRafts
                where raft.IsPipelineRaft()
                let ra = (PipelineRaftRepository)Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml(raft.Raft_Configuration)
                from envMap in ra.GetEnvironmentRaftMap()
                let envRaft = allRafts.FirstOrDefault(r => string.Equals(r.Raft_Name, envMap.Value, StringComparison.OrdinalIgnoreCase))
                where envRaft != null
                select (envRaft.Raft_Id, raft.Raft_Name, envMap.Key)
            );

            // If the only entry is the default raft, plans are built with preferQualified false,
            // so the drop-down shows bare plan names.
            if (rafts.Count == 1 && rafts[0].Raft_Name == RaftRepository.DefaultName)
                includeFullName = false;

            var plans = new List<Plan>();

            foreach (var raft in rafts)
            {
                try
                {
                    // Each raft is opened and read synchronously. An exception from one raft is
                    // logged and that raft is skipped, so the list can be partial, but the method
                    // does not throw for a raft that fails to read.
                    using (var ra = Factory.CreateRaft(raft.Raft_Id, OpenRaftOptions.Default | OpenRaftOptions.ExecutableChecks))
                    {
                        var items = ra.GetRaftItemsAsync().GetAwaiter().GetResult();
                        // Configuration jobs list inventory and desired-state items; every other
                        // job type lists orchestration plans.
                        if (this.JobType == JobTypeCode.Configuration)
                            items = items.Where(i => i.ItemType == RaftItemType.Inventory || i.ItemType == RaftItemType.DesiredState);
                        else
                            items = items.Where(i => i.ItemType == RaftItemType.OrchestrationPlan);

                        foreach (var item in items)
                        {
                            // A pipeline entry gives the plan the pipeline raft's name and the
                            // environment, e.g. FullName "Pipe|Prod::Deploy" even though the items
                            // were read from the mapped raft.
                            var plan = new Plan(raft.Raft_Name, raft.Raft_Environment_Name, item.ItemName, includeFullName);
                            plans.Add(plan);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, "Error reading raft (create job page): " + ex.Message, category: "Web", details: ex.ToString(), exception: ex);
                }
            }

            return plans;
        }
    }
}
