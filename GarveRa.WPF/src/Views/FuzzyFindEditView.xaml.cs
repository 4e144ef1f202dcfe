using System.Windows.Controls;

namespace GarveRa.WPF.Views;

/// <summary>
/// Edit panel of fuzzy find (FuzzyFindEditViewModel): the item's fields, Update and Cancel.
/// </summary>
public partial class FuzzyFindEditView : UserControl
{
    public FuzzyFindEditView()
    {
        InitializeComponent();
    }
}
