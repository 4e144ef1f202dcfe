/*
 * Resolves view models by type and switches the shown view to one.
 */
namespace GarveRa.WPF.Services
{
    public interface INavigationService
    {
        T? GetViewModel<T>() where T : class;
        void NavigateTo<T>() where T : class;
    }
}
