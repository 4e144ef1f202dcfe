using CommunityToolkit.Mvvm.Input;
using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.ViewModels
{
    public partial class ImportExecutionViewModel
    {
    }
}
