namespace ImportMediaPro.ViewModels;
public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public MainViewModel(ImportMediaPro.Models.ImportSettings s) {}
    public void RequestSource(ImportMediaPro.Services.LaunchArgs a) {}
    public Task RefreshDevicesAsync() => Task.CompletedTask;
    public bool IsBusy { get; set; }
    public System.ComponentModel.ICollectionView ItemsView => null!;
    public System.Collections.ObjectModel.ObservableCollection<MediaItemViewModel> Items { get; } = new();
    public void SetChecked(IEnumerable<MediaItemViewModel> i, bool? v) {}
    public string RenameKey { get; set; } = "";
    public string AdvancedPattern { get; set; } = "";
    public int RenameStart { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public System.Windows.Input.ICommand CancelImportCommand => null!;
    public void CancelBackgroundWork() {}
    public ImportMediaPro.Models.ImportSettings ToSettings() => new();
}
