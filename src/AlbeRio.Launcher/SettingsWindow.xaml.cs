/*
 * Dialog for editing the player's display name and game library folder. In first-run mode it
 * relabels itself, requires a folder, and writes the settings through ConfigStore before closing.
 * The name is checked on save, each error label hides again once the user edits the related input,
 * and a true DialogResult signals acceptance.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace AlbeRio.Launcher;

public partial class SettingsWindow : Window
{
    private readonly bool firstRun;
    private string libraryDirectory;

    public string DisplayName => DisplayNameBox.Text.Trim();

    public string LibraryDirectory => libraryDirectory;

    internal LauncherSettings SavedSetup { get; private set; }

    public SettingsWindow(LauncherSettings settings)
        : this(settings, firstRun: false)
    {
    }

    internal SettingsWindow(LauncherSettings settings, bool firstRun)
    {
        this.firstRun = firstRun;
        InitializeComponent();
        // The title bar can only be restyled once the native window handle exists, which
        // SourceInitialized provides.
        SourceInitialized += (_, _) => NativeTitleBar.Apply(this);
        if (firstRun)
        {
            Title = "Set up AlbeRio Launcher";
            Heading.Text = Title;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FolderHeading.Text = "Game install folder";
            SaveButton.Content = "Finish setup";
            CancelButton.Content = "Set up later";
        }
        var name = settings.DisplayName ?? "";
        // Outside first run a blank saved name becomes "Player". First run leaves it as is, so a
        // null name shows as "" and the user must type a name before Save passes.
        DisplayNameBox.Text = firstRun || !string.IsNullOrWhiteSpace(name) ? name : "Player";
        libraryDirectory = settings.LibraryDirectory ?? "";
        ShowLibrary();
    }

    private void ShowLibrary()
    {
        LibraryText.Text = string.IsNullOrWhiteSpace(libraryDirectory)
            ? "No folder selected"
            : libraryDirectory;
    }

    private void DisplayName_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        NameError.Visibility = Visibility.Collapsed;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder for your AlbeRio games",
            Multiselect = false,
        };
        // Only an existing folder is used as the dialog's starting point; an empty or stale path
        // leaves the default.
        if (Directory.Exists(libraryDirectory))
        {
            dialog.InitialDirectory = libraryDirectory;
        }

        if (dialog.ShowDialog(this) == true)
        {
            libraryDirectory = dialog.FolderName;
            ShowLibrary();
            FolderError.Visibility = Visibility.Collapsed;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = DisplayName;
        // The trimmed name must be 1 to 24 characters with no control characters. For example, "
        // Ann  " passes as "Ann", while "   " trims to "" and fails.
        if (name.Length is < 1 or > 24 || name.Any(char.IsControl))
        {
            NameError.Visibility = Visibility.Visible;
            DisplayNameBox.Focus();
            return;
        }
        // Outside first run nothing is written here; the dialog just closes with true and exposes
        // DisplayName and LibraryDirectory.
        if (firstRun)
        {
            if (string.IsNullOrWhiteSpace(libraryDirectory))
            {
                FolderError.Visibility = Visibility.Visible;
                BrowseButton.Focus();
                return;
            }
            var setup = new LauncherSettings
            {
                DisplayName = DisplayName,
                LibraryDirectory = libraryDirectory,
            };
            try
            {
                ConfigStore.SaveSettings(setup);
            }
            catch (Exception exception)
            {
                // A failed write keeps the dialog open and SavedSetup unset, so the user can retry
                // or cancel.
                MessageBox.Show(
                    this,
                    exception.Message,
                    "Could not save settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            SavedSetup = setup;
        }
        // Setting DialogResult closes a modally shown WPF dialog with this result.
        DialogResult = true;
    }
}
