using System.Windows;
using ImportMediaPro.ViewModels;
namespace ImportMediaPro.Views;
public partial class CullWindow : Window
{
    public CullWindow(IReadOnlyList<MediaItemViewModel> items, int index) { InitializeComponent(); }
}
