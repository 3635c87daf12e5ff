/*
 * Hosts the launcher window: once opened, it gives its view model folder picking, link opening and
 * close-on-game-start hooks, starts it, and disposes it on close.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace MuLauncher.App;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Without the expected view model, nothing is wired and startup is skipped.
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (vm.Logo is not null)
        {
            Icon = new WindowIcon(vm.Logo);
        }

        // Hooks are set before StartAsync so they already exist while it runs.
        vm.PickFolder = PickFolderAsync;
        vm.OpenLink = async uri => await Launcher.LaunchUriAsync(uri);
        vm.GameStarted += (_, _) => Close();

        await vm.StartAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        (DataContext as MainWindowViewModel)?.Dispose();
        base.OnClosed(e);
    }

    private async Task<string?> PickFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where to install the game",
            AllowMultiple = false,
        });

        // Yields null when the picker is cancelled or the folder has no local path.
        return folders.Count == 1 ? folders[0].TryGetLocalPath() : null;
    }
}
