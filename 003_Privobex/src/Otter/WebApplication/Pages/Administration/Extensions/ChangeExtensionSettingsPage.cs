/*
 * Renders a modal form that edits three extension settings in OtterConfig: the update feed URL,
 * the extensions path and the cache path. The dropdown preselects the known feed that matches the
 * stored URL. If neither feed matches, it selects "custom", which reveals a free-text URL field.
 * On Save, the postback handler writes the form values back, invalidates the config cache and
 * closes the modal.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

[CanonicalUrl("/administration/extensions/change-settings")]
[ModalPage]
[PageTitle("Change Extensions Settings")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ChangeExtensionSettingsPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeExtensionSettingsPage>();

    protected override void CreateChildControls()
    {
        // Matching ignores a trailing slash and case, so a stored ".../upack/Extensions" still
        // selects the first option. Saving that option writes its value, which ends in a slash.
        // Exactly one option is selected, because the two feed URLs differ and Custom is true only
        // when neither matches.
        var ddExtensionsUrl = new Select(
            new Option("Official Production Feed", "https://feeds.example/upack/Extensions/", OtterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://feeds.example/upack/Extensions", StringComparison.OrdinalIgnoreCase)),
            new Option("Official Prerelease Feed", "https://feeds.example/upack/PrereleaseExtensions/", OtterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://feeds.example/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase)),
            new Option("Custom", "custom", !OtterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://feeds.example/upack/Extensions", StringComparison.OrdinalIgnoreCase) && !OtterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://feeds.example/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase))
        );
        // The custom field always starts with the stored URL, even when a known feed is selected,
        // so switching to Custom shows the current value for editing.
        var txtCustomExtensionSource = new AhTextInput { Value = OtterConfig.Extensions.UpdateFeedUrl };
        var txtExtensionsPath = new AhTextInput { Value = OtterConfig.Extensions.ExtensionsPath };
        // The placeholder appears only while the cache path is empty.
        var txtCommonCachePath = new AhTextInput { Value = OtterConfig.Extensions.CommonCachePath, Placeholder = "System Default" };

        this.MainContent.Add(
            new SlimFormField("Extension Source", ddExtensionsUrl),
            new Hideable(new SlimFormField("Custom Source URL", txtCustomExtensionSource))
            {
                Hideable.ShowIf(ddExtensionsUrl, "custom")
            },
            new SlimFormField("Extensions Path", txtExtensionsPath),
            new SlimFormField("Cache Path", txtCommonCachePath),
            new ActionButtonContainer([
                new PostBackButtonLink("Save", () =>
                {
                    // The custom text is stored exactly as typed; any other selection stores that
                    // option's value.
                    if (ddExtensionsUrl.SelectedValue == "custom")
                        OtterConfig.Extensions.UpdateFeedUrl = txtCustomExtensionSource.Value;
                    else
                        OtterConfig.Extensions.UpdateFeedUrl = ddExtensionsUrl.SelectedValue;

                    OtterConfig.Extensions.ExtensionsPath = txtExtensionsPath.Value;
                    OtterConfig.Extensions.CommonCachePath = txtCommonCachePath.Value;
                    // Runs after all three settings are assigned and before the modal closes.
                    OtterConfig.InvalidateCache();
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            ])
        );
    }
}
