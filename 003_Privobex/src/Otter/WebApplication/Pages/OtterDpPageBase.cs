/*
 * Page base using one view model type for both generic arguments.
 */
namespace Privobex.Otter.WebApplication.Pages
{
    internal abstract class OtterDpPageBase<TViewModel> : OtterDpPageBase<TViewModel, TViewModel>
        where TViewModel : class, new()
    {
        protected OtterDpPageBase()
        {
        }
    }
}
