/*
 * Drives the launcher's main window, where the player browses a catalog of games and applications,
 * installs, updates and starts them, and updates the launcher itself. The catalog comes from a
 * constructor argument or the config store, can be replaced by a cached or refreshed remote copy,
 * and is split by `IsApplication` into two sections and filtered by the search box. Selecting an
 * item starts a background read of its installed state, and `RenderInstall` turns that state plus
 * any known release into the buttons and status text. Only one game operation or launcher
 * operation runs at a time: `HasActiveOperation` disables other actions, defers catalog swaps into
 * `pendingCatalog`, and postpones closing until cancellation finishes. Generation counters let
 * stale background checks and install reads detect that their results no longer apply and drop
 * them.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AlbeRio.Core.Updates;
using Velopack;

namespace AlbeRio.Launcher;

public partial class MainWindow : Window
{
    private readonly GameUpdateService updater;
    /// <summary>
    /// Cancelled when the window closes; background catalog refreshes, update checks and launcher
    /// checks observe it so no work continues after close.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Allows one installed-state read at a time, so a fast run of selection changes queues its
    /// reads instead of running them in parallel.
    /// </summary>
    private readonly SemaphoreSlim installReader = new(1);
    /// <summary>
    /// Latest known release per game id, kept until the game's feed URL changes; `RenderInstall`
    /// reads it for release notes, build history and the update comparison.
    /// </summary>
    private readonly Dictionary<string, (string Version, string? Notes, IReadOnlyList<GameReleaseNote> History)> availableReleases = [];
    private readonly HashSet<string> gamesWithUpdates = [];
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly Func<CancellationToken, Task<(Uri Feed, UpdateInfo? Update, string Message)>> checkLauncherUpdates;
    private bool checkingGameUpdates;
    /// <summary>
    /// Bumped by catalog swaps, library changes and operation start and end; a running
    /// `CheckInstalledGameUpdatesAsync` loop stops as soon as it sees a value other than the one it
    /// captured.
    /// </summary>
    private int gameCheckGeneration;
    private LauncherSettings settings = new();
    private List<GameDefinition> games = [];
    private GameDefinition? selected;
    private string? currentVersion;
    private string? installIssue;
    private bool readingInstall;
    /// <summary>
    /// Bumped for each new install read and whenever the selection is cleared or the window closes;
    /// only the read whose number still matches may write `currentVersion`, `installIssue` or
    /// `readingInstall`.
    /// </summary>
    private int readGeneration;
    /// <summary>
    /// True while `ApplyFilter` rebinds the list, so the selection-changed events this fires do not
    /// each rebuild the detail pane.
    /// </summary>
    private bool bindingList;
    private bool compact;
    private bool browsing;
    private bool showingApplications;
    private Uri? catalogUri;
    private string catalogSource = "Bundled catalog";
    /// <summary>
    /// A catalog refreshed while an operation was running; it is applied once the operation ends so
    /// the list does not change under it.
    /// </summary>
    private LibraryCatalog? pendingCatalog;
    /// <summary>
    /// Source for the running install, update or release check; non-null means a game operation is
    /// active.
    /// </summary>
    private CancellationTokenSource? operation;
    private CancellationTokenSource? launcherOperation;
    private CancellationTokenSource? backgroundLauncherCheck;
    private Uri? launcherFeedUri;
    private UpdateInfo? launcherUpdate;
    private bool launcherUpdateDownloaded;
    /// <summary>
    /// Set when the user tries to close during an operation; the operation's completion path then
    /// calls `Close` again instead of updating the UI.
    /// </summary>
    private bool closeAfterCancellation;

    public MainWindow() : this(null, null, new GameUpdateService(), null)
    {
    }

    /// <summary>
    /// The launcher check delegate defaults to `LauncherUpdateService.CheckAsync` when none is
    /// supplied; the public constructor passes null for settings and catalog so both are loaded
    /// from `ConfigStore`.
    /// </summary>
    internal MainWindow(
        LauncherSettings? initialSettings,
        LibraryCatalog? initialCatalog,
        GameUpdateService updater,
        Func<CancellationToken, Task<(Uri Feed, UpdateInfo? Update, string Message)>>? checkLauncherUpdates = null)
    {
        this.updater = updater;
        this.checkLauncherUpdates = checkLauncherUpdates ?? LauncherUpdateService.CheckAsync;
        InitializeComponent();
        SourceInitialized += (_, _) => NativeTitleBar.Apply(this);
        updateTimer.Tick += UpdateTimer_Tick;
        // Caps the window's designed size to the screen's work area so it never opens larger than
        // the usable desktop.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        try
        {
            settings = initialSettings ?? ConfigStore.LoadSettings();
        }
        catch (Exception exception)
        {
            PlayerText.Text = "Settings unavailable";
            PlayerText.ToolTip = exception.Message;
        }

        // The settings failure path is the only place that sets a tooltip before this point, so a
        // null tooltip means the settings loaded.
        if (PlayerText.ToolTip is null)
        {
            ShowPlayer();
        }

        try
        {
            ApplyCatalog(initialCatalog ?? ConfigStore.LoadCatalog());
        }
        catch (Exception exception)
        {
            // With no catalog the game list is still empty, so filtering renders the "no items"
            // state before the error text replaces the empty-detail message.
            ApplyFilter();
            EmptyDetail.Text = $"The game catalog could not be loaded. {exception.Message}";
            CatalogStatus.Text = "Catalog unavailable";
        }
    }

    /// <summary>
    /// Valid only while a library folder is set and an item is selected; callers guard both before
    /// using it.
    /// </summary>
    private string InstallPath => Path.Combine(settings.LibraryDirectory!, selected!.Id);

    private static string ButlerPath =>
        Path.Combine(AppContext.BaseDirectory, "tools", "butler", "butler.exe");

    private bool HasLibrary => !string.IsNullOrWhiteSpace(settings.LibraryDirectory);
    private bool HasActiveOperation => operation is not null || launcherOperation is not null;
    private string PlayerName => string.IsNullOrWhiteSpace(settings.DisplayName) ? "Player" : settings.DisplayName;
    /// <summary>
    /// Feeds the user-facing wording, such as "Install app" versus "Install game".
    /// </summary>
    private string SelectedItemKind => selected?.IsApplication == true ? "app" : "game";

    private void ShowPlayer()
    {
        PlayerText.Text = PlayerName;
        PlayerText.ToolTip = "Local player name";
    }

    /// <summary>
    /// The launcher check is started first and awaited last, so it runs alongside the catalog load
    /// instead of waiting for it.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var launcherCheck = CheckLauncherUpdatesInBackgroundAsync();

        try
        {
            catalogUri = CatalogService.ConfiguredUri();
            if (catalogUri is null)
            {
                // With no configured catalog URI the window keeps the bundled catalog; the
                // `finally` block still starts the update timer and the checks.
                return;
            }

            CatalogRefreshButton.Visibility = Visibility.Visible;

            try
            {
                // A cached copy is shown straight away so the list is filled before the network
                // refresh finishes; a cache that cannot be read is ignored and the refresh is
                // relied on instead.
                var cached = CatalogService.ReadCached(catalogUri);
                if (cached is not null)
                {
                    ApplyCatalog(cached);
                    catalogSource = "Cached catalog";
                }
            }
            catch (Exception) { }

            await RefreshCatalogAsync();
        }
        catch (Exception exception)
        {
            CatalogStatus.Text = "Catalog configuration unavailable";
            CatalogStatus.ToolTip = exception.Message;
        }
        finally
        {
            // Skips the timer and game checks if the window closed while the catalog was loading,
            // since `lifetime` is already cancelled and disposed by then.
            if (!lifetime.IsCancellationRequested)
            {
                updateTimer.Start();
                await CheckInstalledGameUpdatesAsync();
            }

            await launcherCheck;
        }
    }

    /// <summary>
    /// Every five minutes, checks installed games and the launcher together; each check returns at
    /// once if an operation is active or the same check is already running.
    /// </summary>
    private async void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        await Task.WhenAll(
            CheckInstalledGameUpdatesAsync(),
            CheckLauncherUpdatesInBackgroundAsync());
    }

    private async void CatalogRefresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshCatalogAsync();
        await CheckInstalledGameUpdatesAsync();
    }

    /// <summary>
    /// Walks the catalog in order and asks the update service about each installed game, recording
    /// which ones have newer releases. It captures `gameCheckGeneration` at the start and stops
    /// when that changes, that is, when the catalog, the library folder or an operation changes.
    /// The `checkingGameUpdates` flag keeps the timer, the refresh button and the startup path from
    /// running two loops at once.
    /// </summary>
    internal async Task CheckInstalledGameUpdatesAsync()
    {
        if (checkingGameUpdates || HasActiveOperation || !HasLibrary || lifetime.IsCancellationRequested)
        {
            return;
        }

        checkingGameUpdates = true;
        var generation = gameCheckGeneration;
        var library = settings.LibraryDirectory!;
        var token = lifetime.Token;

        try
        {
            foreach (var game in games)
            {
                if (generation != gameCheckGeneration || token.IsCancellationRequested)
                {
                    break;
                }

                if (!Uri.TryCreate(game.FeedUrl, UriKind.Absolute, out var feed))
                {
                    // Skips entries without an absolute feed URL, which includes games kept from
                    // an older catalog, whose feed is cleared to an empty string.
                    continue;
                }

                var request = CreateGameRequest(game, feed, library);
                // Runs the folder check and the update check on the thread pool; a missing install
                // folder yields null so a removed game loses any stale update flag.
                var result = await Task.Run(async () => Directory.Exists(request.InstallDirectory)
                    ? await updater.CheckAsync(request, token)
                    : null, token);

                // Checked again after the await, because the catalog or an operation may have
                // changed while the check ran.
                if (generation != gameCheckGeneration || token.IsCancellationRequested)
                {
                    break;
                }

                if (result is null)
                {
                    gamesWithUpdates.Remove(game.Id);
                }
                else
                {
                    RecordGameRelease(game, result);
                }

                RenderGameUpdateSummary();
                // Only the selected item's detail pane needs a re-render; the summary line covers
                // the others.
                if (game.Id == selected?.Id)
                {
                    RenderInstall();
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            checkingGameUpdates = false;
        }
    }

    /// <summary>
    /// Builds the service request for one game, with its install folder as `library/gameId`, the
    /// bundled tool path, the paths to preserve, and a callback that lets the service ask whether
    /// the game is running right now.
    /// </summary>
    private static GameUpdateRequest CreateGameRequest(GameDefinition game, Uri feed, string library) => new(
        game.Id,
        feed,
        Path.Combine(library, game.Id),
        ButlerPath,
        game.PreservePaths,
        () => GameIsRunning(game));

    /// <summary>
    /// A result with no available version leaves the earlier release info and update flag
    /// untouched, so a failed check does not wipe what was already known.
    /// </summary>
    private void RecordGameRelease(GameDefinition game, UpdateCheckResult result)
    {
        if (result.AvailableVersion is not { } version)
        {
            return;
        }

        availableReleases[game.Id] = new(version, result.ReleaseNotes, result.ReleaseHistory);
        if (result.Status == UpdateCheckStatus.UpdateAvailable)
        {
            gamesWithUpdates.Add(game.Id);
        }
        else
        {
            gamesWithUpdates.Remove(game.Id);
        }
    }

    /// <summary>
    /// Goes through `games` instead of `gamesWithUpdates` so flags for ids no longer in the catalog
    /// are not counted, and the names follow catalog order. For example, two flagged games give "2
    /// updates available" with both names in the tooltip, and one gives "Update available for" plus
    /// its name.
    /// </summary>
    private void RenderGameUpdateSummary()
    {
        var updatesAvailable = games
            .Where(game => gamesWithUpdates.Contains(game.Id))
            .Select(game => game.Name)
            .ToArray();
        GameUpdateSummary.Text = updatesAvailable.Length switch
        {
            0 => "",
            1 => $"Update available for {updatesAvailable[0]}",
            _ => $"{updatesAvailable.Length} updates available",
        };
        GameUpdateSummary.ToolTip = updatesAvailable.Length > 1
            ? string.Join("\n", updatesAvailable)
            : null;
        GameUpdateSummary.Visibility = updatesAvailable.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The refresh button doubles as a re-entry guard: it is disabled for the whole refresh, so a
    /// second click or timer path returns at once.
    /// </summary>
    private async Task RefreshCatalogAsync()
    {
        if (catalogUri is null || !CatalogRefreshButton.IsEnabled)
        {
            return;
        }

        CatalogRefreshButton.IsEnabled = false;
        CatalogStatus.Text = "Refreshing catalog…";
        CatalogStatus.ToolTip = null;
        try
        {
            var catalog = await CatalogService.RefreshAsync(catalogUri, lifetime.Token);
            if (lifetime.IsCancellationRequested)
            {
                return;
            }

            // Swapping the list during an install could change the selection under the running
            // operation, so the catalog waits in `pendingCatalog` until the operation ends.
            if (!HasActiveOperation)
            {
                ApplyCatalog(catalog);
            }
            else
            {
                pendingCatalog = catalog;
            }

            catalogSource = "Last loaded catalog";
            CatalogStatus.Text = "Catalog up to date";
            CatalogRefreshButton.Content = "Refresh catalog";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            // When games are already shown, the message names where they came from, for example
            // "Cached catalog · refresh failed", so the user knows the list is still usable.
            CatalogStatus.Text = games.Count > 0 ? catalogSource + " · refresh failed" : "Catalog refresh failed";
            CatalogStatus.ToolTip = exception.Message;
            CatalogRefreshButton.Content = "Retry refresh";
        }
        finally
        {
            CatalogRefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces the game list with a new catalog while keeping games that dropped out of it but are
    /// still installed in the library. Bumping `gameCheckGeneration` first stops any update loop
    /// that is walking the old list.
    /// </summary>
    private void ApplyCatalog(LibraryCatalog catalog)
    {
        gameCheckGeneration++;
        var updated = catalog.Games.ToList();
        foreach (var old in games)
        {
            var replacement = updated.Find(game => game.Id == old.Id);
            // A changed or removed feed makes the stored release info meaningless, so both the
            // release and the update flag are dropped; this also covers removed games, whose
            // replacement is null.
            if (old.FeedUrl != replacement?.FeedUrl)
            {
                availableReleases.Remove(old.Id);
                gamesWithUpdates.Remove(old.Id);
            }

            if (replacement is not null || !HasLibrary)
            {
                continue;
            }

            try
            {
                // Only a read that returns null, meaning nothing is installed, drops the old game;
                // a read that throws falls through and keeps it, so an install that cannot be read
                // is not silently hidden.
                if (updater.ReadInstalledState(
                        old.Id,
                        Path.Combine(settings.LibraryDirectory!, old.Id)) is null)
                {
                    continue;
                }
            }
            catch
            {
            }

            // Clearing the feed keeps the game playable from its folder but reports "Download
            // unavailable", and the update loop skips it. This changes the old object itself,
            // which is the same instance `selected` may still hold.
            old.FeedUrl = "";
            updated.Add(old);
        }

        games = updated;
        ApplyFilter();
        RenderGameUpdateSummary();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Switching between the games and applications sections; it is ignored during an operation and
    /// returns when `GameList` is not yet assigned.
    /// </summary>
    private void LibrarySection_Changed(object sender, RoutedEventArgs e)
    {
        if (GameList is null || HasActiveOperation)
        {
            return;
        }

        showingApplications = sender == ApplicationsSection;
        if (SearchBox.Text.Length != 0)
        {
            // Clearing the box raises `Search_Changed`, which already calls `ApplyFilter`, so the
            // filter runs once either way.
            SearchBox.Clear();
        }
        else
        {
            ApplyFilter();
        }

        if (compact)
        {
            browsing = true;
            UpdatePanes();
        }
    }

    /// <summary>
    /// Rebuilds the visible list from the current section and the trimmed search text, matched
    /// case-insensitively against the name or subtitle. It keeps the previous selection when that
    /// item is still visible, otherwise selects the first match, then refreshes the labels for the
    /// section and calls `ShowSelection` once itself.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchBox.Text.Trim();
        var sectioned = games.Where(game => game.IsApplication == showingApplications).ToList();
        var filtered = query.Length == 0
            ? sectioned
            : sectioned
                .Where(
                    game => game.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            game.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();

        bindingList = true;
        GameList.ItemsSource = filtered;
        GameList.SelectedItem = filtered.Find(game => game.Id == selected?.Id) ??
                                filtered.FirstOrDefault();
        bindingList = false;

        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var kind = showingApplications ? "applications" : "games";
        SearchHint.Text = "Search " + kind;
        SearchBox.ToolTip = "Search " + kind + " (Ctrl+F)";
        AutomationProperties.SetName(SearchBox, SearchHint.Text);
        AutomationProperties.SetName(GameList, showingApplications ? "Applications" : "Games");
        ViewGameButton.Content = showingApplications ? "View app" : "View game";
        ClearSearch.Visibility = SearchBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Shows the section total with no query, or "visible / total" with one, for example "3 /
        // 7".
        GameCount.Text = query.Length == 0
            ? sectioned.Count.ToString()
            : $"{filtered.Count} / {sectioned.Count}";
        NoMatches.Text = query.Length == 0 ? "No " + kind + " are available yet." : "No " + kind + " match your search.";
        NoMatches.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowSelection();
    }

    private void GameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!bindingList)
        {
            ShowSelection();
        }
    }

    /// <summary>
    /// Syncs the detail pane with the list's selected item. Re-selecting the same object only
    /// re-renders the install state; a new item resets the pane and starts a fresh install read.
    /// </summary>
    private void ShowSelection()
    {
        var game = GameList.SelectedItem as GameDefinition;
        GamePage.Visibility = game is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyDetail.Visibility = game is null ? Visibility.Visible : Visibility.Collapsed;
        EmptyDetail.Text = SearchBox.Text.Trim().Length > 0
            ? "No matching item selected."
            : "Choose an item from your library.";
        ViewGameButton.IsEnabled = game is not null && !HasActiveOperation;
        // Compared by reference, so a catalog swap that puts a new object in place for the same id
        // counts as a new selection and re-reads its install.
        if (ReferenceEquals(selected, game))
        {
            RenderInstall();
            return;
        }

        selected = game;
        DetailScroll.ScrollToHome();
        GameBuildHistory.IsExpanded = false;
        SetDetail(null);
        if (game is null)
        {
            // Clearing the selection invalidates any pending install read so its result is
            // discarded.
            readGeneration++;
            return;
        }

        GameTitle.Text = game.Name;
        GameSubtitle.Text = game.Subtitle;
        GameSubtitle.Visibility = string.IsNullOrWhiteSpace(game.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        GameDescription.Text = game.Description;
        GameDescription.Visibility = string.IsNullOrWhiteSpace(game.Description) ? Visibility.Collapsed : Visibility.Visible;
        var isRacer = game.Id == "kae-racer";
        PosterBrush.ImageSource = (ImageSource)FindResource(isRacer ? "RacerPrint" : "LibraryPrint");

        // The racer poster crops to a band of the image, starting 21% from the top and 69% tall;
        // every other item shows its whole image.
        PosterBrush.Viewbox = isRacer ? new Rect(0, 0.21, 1, 0.69) : new Rect(0, 0, 1, 1);
        _ = RefreshInstallAsync();
    }

    /// <summary>
    /// Reads the selected item's installed version off the UI thread and re-renders when done. Each
    /// call takes a new generation and clears the old state first, so the pane shows "Checking
    /// installation…" right away. Reads wait on `installReader` one at a time, and a read that is
    /// no longer the latest skips its work or drops its result.
    /// </summary>
    private async Task RefreshInstallAsync()
    {
        var generation = ++readGeneration;
        currentVersion = null;
        installIssue = null;
        var game = selected;
        readingInstall = game is not null && HasLibrary;
        RenderInstall();
        if (!readingInstall || game is null)
        {
            return;
        }

        var path = InstallPath;
        await installReader.WaitAsync();
        try
        {
            // Rechecked after waiting for the semaphore: a later selection may have made this read
            // stale while it was queued.
            if (generation != readGeneration)
            {
                return;
            }

            var state = await Task.Run(() => updater.ReadInstalledState(game.Id, path));
            if (generation == readGeneration)
            {
                // A null state means nothing is installed here, so `currentVersion` stays null and
                // the item shows as installable.
                currentVersion = state?.Version;
            }
        }
        catch (Exception exception)
        {
            if (generation == readGeneration)
            {
                installIssue = exception.Message;
            }
        }
        finally
        {
            // Released before the generation check so a stale read never keeps the next read
            // waiting.
            installReader.Release();
            if (generation == readGeneration)
            {
                readingInstall = false;
                RenderInstall();
            }
        }
    }

    /// <summary>
    /// Derives the whole detail pane from `currentVersion`, `installIssue`, `readingInstall`, the
    /// item's feed URL and any stored release. Actions are hidden while reading, while an operation
    /// is running or when the install is in a bad state, apart from the recheck button. For
    /// example, installed "1.2" with stored release "1.3" and a feed shows "Update available" and
    /// "Installed 1.2  ·  Available 1.3".
    /// </summary>
    private void RenderInstall()
    {
        if (selected is null)
        {
            return;
        }

        var installed = currentVersion is not null;
        var feedConfigured = !string.IsNullOrWhiteSpace(selected.FeedUrl);
        // A missing entry leaves `release` as the default tuple, so version, notes and history are
        // all null.
        availableReleases.TryGetValue(selected.Id, out var release);
        ShowReleaseNotes(GameNotesPanel, GameNotesHeading, GameNotesText, release.Version, release.Notes);
        GameBuildHistory.Visibility = release.History is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        GameBuildHistoryItems.ItemsSource = release.History;
        // Any difference between the stored and installed version counts as an update; versions
        // are compared as strings, not ordered.
        var updateAvailable = installed && feedConfigured && release.Version is not null &&
                              release.Version != currentVersion;
        var actionsEnabled = !HasActiveOperation && !readingInstall && installIssue is null;

        PrimaryButton.Content = installed ? (selected.IsApplication ? "Open app" : "Play game") : "Install " + SelectedItemKind;
        PrimaryButton.Visibility = (installed || feedConfigured) && actionsEnabled ? Visibility.Visible : Visibility.Collapsed;
        PrimaryButton.IsEnabled = actionsEnabled;

        UpdateButton.Visibility = updateAvailable && actionsEnabled ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.IsEnabled = actionsEnabled;

        var canRetry = installIssue is not null && !readingInstall && !HasActiveOperation;
        CheckButton.Content = canRetry ? "Recheck installation" : installed ? "Check for updates" : "Check release";
        CheckButton.Visibility = canRetry || (feedConfigured && HasLibrary && actionsEnabled) ? Visibility.Visible : Visibility.Collapsed;
        CheckButton.IsEnabled = actionsEnabled || canRetry;

        Actions.Visibility = operation is not null ||
                             PrimaryButton.Visibility == Visibility.Visible ||
                             CheckButton.Visibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

        // During an operation the status and version text belong to `RunReleaseOperationAsync`, so
        // they are not overwritten here.
        if (operation is null)
        {
            StatusText.Text = readingInstall
                ? "Checking installation…"
                : installIssue is not null
                    ? "Installation needs attention"
                    : updateAvailable
                        ? "Update available"
                        : installed
                            ? (selected.IsApplication ? "Ready to open" : "Ready to play")
                            : feedConfigured
                        ? "Ready to install"
                        : "Download unavailable";
            VersionText.Text = readingInstall
                ? ""
                : installIssue is not null
                    ? installIssue
                    : updateAvailable
                        ? $"Installed {currentVersion}  ·  Available {release.Version}"
                        : installed
                            ? $"Installed version {currentVersion}"
                            : !feedConfigured
                        ? "This catalog entry has no download yet."
                        : release.Version is not null
                            ? $"Available version {release.Version}"
                        : HasLibrary
                            ? $"Install this {SelectedItemKind} in your library folder."
                            : "Choose an install location when you install.";
        }

        VersionText.Visibility = string.IsNullOrEmpty(VersionText.Text) ? Visibility.Collapsed : Visibility.Visible;
        StatusLight.Fill = (Brush)FindResource(actionsEnabled && (installed || feedConfigured) ? "Accent" : "Muted");
        FolderLabel.Text = installed ? (selected.IsApplication ? "Application folder" : "Game folder") : "Library folder";
        FolderText.Text = installed ? InstallPath : HasLibrary ? settings.LibraryDirectory! : "No folder selected";
        FolderButton.Content = installed ? "Open folder" : HasLibrary ? "Change folder" : "Choose folder";
        FolderButton.IsEnabled = !HasActiveOperation && !readingInstall;
    }

    /// <summary>
    /// Shows a folder picker and saves the choice together with the current display name; it
    /// returns true only when the user picks a folder and the save succeeds.
    /// </summary>
    private bool ChooseLibrary()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder for your AlbeRio library",
            Multiselect = false,
        };
        if (HasLibrary && Directory.Exists(settings.LibraryDirectory))
        {
            dialog.InitialDirectory = settings.LibraryDirectory;
        }

        return dialog.ShowDialog(this) == true &&
               SaveSettings(new LauncherSettings
               {
                   DisplayName = settings.DisplayName,
                   LibraryDirectory = dialog.FolderName,
               });
    }

    /// <summary>
    /// Persists first and updates the in-memory settings only after the save succeeds, so a failed
    /// write leaves the window's state unchanged. A new library folder, compared
    /// case-insensitively, invalidates every stored update flag, because they describe installs in
    /// the old folder.
    /// </summary>
    private bool SaveSettings(LauncherSettings updated)
    {
        try
        {
            ConfigStore.SaveSettings(updated);
            if (!string.Equals(settings.LibraryDirectory, updated.LibraryDirectory, StringComparison.OrdinalIgnoreCase))
            {
                gameCheckGeneration++;
                gamesWithUpdates.Clear();
                RenderGameUpdateSummary();
            }

            settings = updated;
            ShowPlayer();
            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Could not save settings",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (HasActiveOperation)
        {
            return;
        }

        var settingsWindow = new SettingsWindow(settings) { Owner = this };
        if (settingsWindow.ShowDialog() != true)
        {
            return;
        }

        // Compared before `SaveSettings` replaces `settings`, while the old folder is still known.
        var libraryChanged = !string.Equals(settings.LibraryDirectory, settingsWindow.LibraryDirectory, StringComparison.OrdinalIgnoreCase);
        if (SaveSettings(new LauncherSettings
            {
                DisplayName = settingsWindow.DisplayName,
                LibraryDirectory = settingsWindow.LibraryDirectory,
            }) &&
            libraryChanged)
        {
            SetDetail(null);
            await RefreshInstallAsync();
        }
    }

    private async void Folder_Click(object sender, RoutedEventArgs e)
    {
        if (HasActiveOperation || selected is null)
        {
            return;
        }

        // Nothing installed: the button picks the library folder, then re-reads the install in
        // case the new folder already holds this item.
        if (currentVersion is null)
        {
            if (!ChooseLibrary())
            {
                return;
            }

            SetDetail(null);
            await RefreshInstallAsync();
            return;
        }

        try
        {
            // Opens the folder through the shell; the returned process handle, if any, is disposed
            // at once since nothing tracks it.
            using var _ = Process.Start(new ProcessStartInfo(InstallPath) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SetDetail($"Could not open the {SelectedItemKind} folder. {exception.Message}");
        }
    }

    /// <summary>
    /// Checks each configured process name in turn and returns on the first one with a running
    /// process, disposing every `Process` object it gets back.
    /// </summary>
    private static bool GameIsRunning(GameDefinition game)
    {
        foreach (var processName in game.ProcessNames)
        {
            var processes = Process.GetProcessesByName(processName);
            var running = processes.Length > 0;
            foreach (var process in processes)
            {
                process.Dispose();
            }

            if (running)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An installed item is started directly; otherwise the same button installs it.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (selected is null || HasActiveOperation || readingInstall || installIssue is not null)
        {
            return;
        }

        if (currentVersion is not null)
        {
            Play(selected);
        }
        else
        {
            await RunReleaseOperationAsync(false);
        }
    }

    /// <summary>
    /// Starts the installed item after a series of checks, each of which stops the launch with a
    /// message in the detail line: not already running, executable present, install still managed
    /// by the service, executable listed in the installed build's file list, and no link anywhere
    /// on its path.
    /// </summary>
    private void Play(GameDefinition game)
    {
        try
        {
            if (GameIsRunning(game))
            {
                SetDetail("The " + SelectedItemKind + " is already running.");
                return;
            }

            // The catalog stores the executable path with forward slashes; they become the
            // platform separator to build the file path.
            var executable = Path.Combine(
                InstallPath,
                game.Executable.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(executable))
            {
                throw new FileNotFoundException(
                    "The " + SelectedItemKind + " executable is missing. Review the installation before trying again.");
            }

            var state = updater.ReadInstalledState(game.Id, InstallPath);
            if (state is null)
            {
                throw new IOException("This installation is no longer managed by the launcher.");
            }

            // The build file list is compared in forward-slash form, case-insensitively, so the
            // catalog path must match an entry after that normalisation.
            var normalizedExecutable = game.Executable.Replace('\\', '/');
            if (!state.BuildFiles.Contains(
                    normalizedExecutable,
                    StringComparer.OrdinalIgnoreCase))
            {
                throw new IOException("The configured executable is missing from the installed build manifest.");
            }

            // Walks from the executable up through every parent directory to the root, rejecting
            // any entry that is a reparse point.
            for (FileSystemInfo? entry = new FileInfo(executable);
                 entry is not null;
                 entry = (entry as FileInfo)?.Directory ?? (entry as DirectoryInfo)?.Parent)
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("The game path contains a link. Choose a regular library folder.");
                }
            }

            var startInfo = new ProcessStartInfo(executable)
            {
                WorkingDirectory = InstallPath,
                UseShellExecute = false,
            };
            // Only games receive the player name, through an environment variable on the child
            // process; applications start without it.
            if (!game.IsApplication)
            {
                startInfo.Environment["ALBERIO_DISPLAY_NAME"] = PlayerName;
            }

            Process.Start(startInfo)?.Dispose();
            SetDetail(game.IsApplication ? "Application opened." : "Game started.");
        }
        catch (Exception exception)
        {
            SetDetail("Could not start the " + SelectedItemKind + ". " + exception.Message);
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (HasActiveOperation)
        {
            return;
        }

        // After an install read fails, the check button becomes "Recheck installation" and repeats
        // the read instead of contacting the feed.
        if (installIssue is not null)
        {
            SetDetail(null);
            await RefreshInstallAsync();
        }
        else
        {
            await RunReleaseOperationAsync(true);
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e) => await RunReleaseOperationAsync(false);

    /// <summary>
    /// Runs a release check, or an install or update, for the selected item with a fresh
    /// cancellation source held in `operation`. While it runs, list, search, settings and launcher
    /// controls are disabled. When it finishes, `operation` is cleared, any deferred close or
    /// catalog is handled, and the install is re-read if the same item is still selected.
    /// </summary>
    private async Task RunReleaseOperationAsync(bool checkOnly)
    {
        var game = selected;
        if (HasActiveOperation || readingInstall || installIssue is not null ||
            game is null || string.IsNullOrWhiteSpace(game.FeedUrl))
        {
            return;
        }

        if (!HasLibrary)
        {
            if (!ChooseLibrary())
            {
                return;
            }

            // The chosen folder may already hold this item or be unreadable, and the selection may
            // have changed during the dialog, so the install is re-read and each of those cases
            // ends the call.
            await RefreshInstallAsync();
            if (!ReferenceEquals(game, selected) || currentVersion is not null || installIssue is not null || HasActiveOperation)
            {
                return;
            }
        }

        // A check only reads the feed, but installing or updating needs the bundled tool, so its
        // absence is reported before any state changes.
        if (!checkOnly && !File.Exists(ButlerPath))
        {
            SetDetail("The update tool is missing. Open the launcher from its complete distribution folder and try again.");
            return;
        }

        using var source = new CancellationTokenSource();
        operation = source;
        var installing = currentVersion is null;
        // Focus is moved to the cancel button only if it was inside the window, so starting an
        // operation does not pull focus from another application.
        var returnFocus = IsKeyboardFocusWithin;
        UpdateOperationControls();
        StatusText.Text = checkOnly ? "Checking release…" : (installing ? "Installing " + SelectedItemKind + "…" : "Updating " + SelectedItemKind + "…");
        VersionText.Text = "";
        VersionText.Visibility = Visibility.Collapsed;
        SetDetail(null);
        if (returnFocus)
        {
            CancelUpdateButton.Focus();
        }

        string detail;

        try
        {
            var request = CreateGameRequest(
                game,
                new Uri(game.FeedUrl),
                settings.LibraryDirectory!);
            if (checkOnly)
            {
                var result = await updater.CheckAsync(request, source.Token);
                RecordGameRelease(game, result);
                detail = result.Status switch
                {
                    UpdateCheckStatus.UpToDate => $"Up to date as of {DateTime.Now:t}.",
                    UpdateCheckStatus.Failed => "Release check failed. " + result.Message,
                    _ => $"Release checked at {DateTime.Now:t}.",
                };
            }
            else
            {
                // Created on the UI thread, so reports arrive there; a report from an operation
                // that is no longer current or was cancelled is ignored.
                var progress = new Progress<UpdateProgress>(value =>
                {
                    if (!ReferenceEquals(operation, source) || source.IsCancellationRequested)
                    {
                        return;
                    }

                    // The bar has no percentage for the "Apply" and "Verify" phases or for reports
                    // without a percent, so it shows as indeterminate then.
                    UpdateProgress.IsIndeterminate = value.Percent is null ||
                                                      value.Phase is "Apply" or "Verify";
                    if (!UpdateProgress.IsIndeterminate)
                    {
                        UpdateProgress.Value = Math.Clamp(value.Percent!.Value, 0, 100);
                    }

                    SetDetail(value.Message);
                });
                var result = await updater.UpdateAsync(request, progress, source.Token);
                // After a successful install or update, the installed build is the newest known
                // one, so the update flag is cleared and the release info refreshed.
                if (result.Status != UpdateStatus.Failed &&
                    result.AvailableVersion is { } availableVersion)
                {
                    availableReleases[game.Id] = new(
                        availableVersion,
                        result.ReleaseNotes,
                        result.ReleaseHistory);
                    gamesWithUpdates.Remove(game.Id);
                }

                detail = result.Status == UpdateStatus.Failed
                    ? "Installation could not finish. " + result.Message
                    : result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            detail = checkOnly ? "Release check canceled." : "Installation canceled. Review the game status before trying again.";
        }
        catch (Exception exception)
        {
            detail = exception.Message;
        }

        // Cleared before the UI refresh so `HasActiveOperation` is false and the controls come
        // back enabled.
        operation = null;
        UpdateOperationControls();
        // The user asked to close during the operation; with `operation` now null,
        // `Window_Closing` lets this `Close` through.
        if (closeAfterCancellation)
        {
            Close();
            return;
        }

        ApplyPendingCatalog();

        // The message is shown when the same id is still selected, but the install is re-read only
        // for the same object, since `ApplyPendingCatalog` may have replaced it and triggered its
        // own read.
        if (selected?.Id == game.Id)
        {
            SetDetail(detail);
            if (ReferenceEquals(selected, game))
            {
                await RefreshInstallAsync();
            }
        }

        // Returns focus only if the window had it before, still has it active, and lost it while
        // the controls were disabled.
        if (returnFocus && IsActive && !IsKeyboardFocusWithin)
        {
            (PrimaryButton.IsEnabled && PrimaryButton.IsVisible ? PrimaryButton : FolderButton).Focus();
        }
    }

    /// <summary>
    /// Applies the busy or idle state to every control that depends on an operation, for both game
    /// and launcher operations. Bumping `gameCheckGeneration` stops a running update loop whenever
    /// an operation starts or ends.
    /// </summary>
    private void UpdateOperationControls()
    {
        gameCheckGeneration++;
        var busy = HasActiveOperation;
        SearchBox.IsEnabled = ClearSearch.IsEnabled = GameList.IsEnabled =
            BrowseButton.IsEnabled = SettingsButton.IsEnabled = !busy;
        LibrarySections.IsEnabled = !busy;
        ViewGameButton.IsEnabled = !busy && selected is not null;
        LauncherUpdatesButton.IsEnabled = !busy;
        LauncherUpdateDismiss.IsEnabled = LauncherUpdateAction.IsEnabled = !busy;
        LauncherUpdateCancel.Visibility = launcherOperation is null ? Visibility.Collapsed : Visibility.Visible;
        LauncherUpdateCancel.IsEnabled = launcherOperation is { IsCancellationRequested: false };
        UpdateProgress.Visibility = CancelUpdateButton.Visibility = operation is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateProgress.IsIndeterminate = true;
        CancelUpdateButton.IsEnabled = operation is { IsCancellationRequested: false };
        RenderInstall();
        RenderGameUpdateSummary();
    }

    private void ApplyPendingCatalog()
    {
        if (pendingCatalog is not { } catalog)
        {
            return;
        }

        pendingCatalog = null;
        ApplyCatalog(catalog);
    }

    /// <summary>
    /// Opening the panel cancels any background launcher check so the manual check owns the result;
    /// a known update is shown without checking again.
    /// </summary>
    private async void LauncherUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (HasActiveOperation)
        {
            return;
        }

        backgroundLauncherCheck?.Cancel();
        LauncherUpdatePanel.Visibility = Visibility.Visible;
        LauncherUpdateStatus.ToolTip = null;

        if (launcherUpdate is not null)
        {
            return;
        }

        await RunLauncherUpdateAsync(null);
    }

    /// <summary>
    /// Quiet launcher check used at startup and on the timer. It does nothing while closing, during
    /// an operation, while another background check runs, after an update has been downloaded, or
    /// while the panel is open. Failures are swallowed, since the user never asked for this check.
    /// </summary>
    internal async Task CheckLauncherUpdatesInBackgroundAsync()
    {
        if (lifetime.IsCancellationRequested ||
            HasActiveOperation ||
            backgroundLauncherCheck is not null ||
            launcherUpdateDownloaded ||
            LauncherUpdatePanel.Visibility == Visibility.Visible)
        {
            return;
        }

        // Linked to `lifetime` so closing the window also cancels the check; the source is stored
        // so `LauncherUpdates_Click` can cancel it.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        backgroundLauncherCheck = source;

        try
        {
            var result = await checkLauncherUpdates(source.Token);
            // A result that arrives after cancellation or after the user opened the panel is
            // dropped, since the manual check will show its own.
            if (source.IsCancellationRequested || LauncherUpdatePanel.Visibility == Visibility.Visible)
            {
                return;
            }

            ApplyLauncherCheck(result);
            ShowLauncherUpdateAction();
        }
        catch (Exception) { }
        finally { backgroundLauncherCheck = null; }
    }

    private void ApplyLauncherCheck((Uri Feed, UpdateInfo? Update, string Message) result)
    {
        launcherFeedUri = result.Feed;
        launcherUpdate = result.Update;
        LauncherUpdateStatus.Text = result.Message;
    }

    /// <summary>
    /// Downloads the known launcher update on the first click and, once downloaded, hands over to
    /// the update manager to apply it after this process exits and restart, then closes the window.
    /// </summary>
    private async void LauncherUpdateAction_Click(object sender, RoutedEventArgs e)
    {
        if (HasActiveOperation || launcherFeedUri is null || launcherUpdate is null)
        {
            return;
        }

        LauncherUpdateStatus.ToolTip = null;
        try
        {
            // Runs before both download and restart; if it throws, its message is shown and
            // nothing is downloaded or applied.
            LauncherUpdateService.EnsureDataOutsideInstallation(
                settings.LibraryDirectory,
                ConfigStore.SettingsDirectory);
        }
        catch (Exception exception)
        {
            LauncherUpdateStatus.Text = exception.Message;
            return;
        }

        if (!launcherUpdateDownloaded)
        {
            await RunLauncherUpdateAsync(launcherUpdate);
            return;
        }

        try
        {
            var manager = LauncherUpdateService.CreateManager(
                launcherFeedUri,
                CancellationToken.None);
            manager.WaitExitThenApplyUpdates(
                launcherUpdate.TargetFullRelease,
                silent: false,
                restart: true);
            Close();
        }
        catch (Exception exception)
        {
            LauncherUpdateStatus.Text = "Could not restart to update the launcher. Try again.";
            LauncherUpdateStatus.ToolTip = exception.Message;
        }
    }

    /// <summary>
    /// Runs a manual launcher update check when `download` is null, or downloads the given update,
    /// as the launcher operation with its own cancellation source. Progress and status go to the
    /// launcher panel, and the `finally` block restores controls and handles a deferred close or
    /// catalog.
    /// </summary>
    private async Task RunLauncherUpdateAsync(UpdateInfo? download)
    {
        var returnFocus = IsKeyboardFocusWithin;
        using var source = new CancellationTokenSource();
        launcherOperation = source;
        LauncherUpdateStatus.Text = download is null
            ? "Checking for launcher updates…"
            : "Downloading launcher update…";
        LauncherUpdateStatus.ToolTip = null;
        LauncherUpdateProgress.Visibility = Visibility.Visible;
        LauncherUpdateProgress.Value = 0;
        LauncherUpdateProgress.IsIndeterminate = true;
        UpdateOperationControls();
        if (returnFocus)
        {
            LauncherUpdateCancel.Focus();
        }

        try
        {
            if (download is null)
            {
                var result = await checkLauncherUpdates(source.Token);
                // Throws if cancellation was requested during the check, even when the delegate
                // finished anyway, so a cancelled check never applies its result.
                source.Token.ThrowIfCancellationRequested();
                ApplyLauncherCheck(result);
                return;
            }

            // Reached only from `LauncherUpdateAction_Click`, which returns early when
            // `launcherFeedUri` is null.
            var manager = LauncherUpdateService.CreateManager(launcherFeedUri!, source.Token);
            IProgress<int> progress = new Progress<int>(percent =>
            {
                // Progress reports are queued to the UI thread, so a late one after cancel or
                // completion is ignored to keep the finished bar from moving.
                if (!ReferenceEquals(launcherOperation, source) || source.IsCancellationRequested)
                {
                    return;
                }

                LauncherUpdateProgress.IsIndeterminate = false;
                LauncherUpdateProgress.Value = Math.Clamp(percent, 0, 100);
            });

            await manager.DownloadUpdatesAsync(download, progress.Report, source.Token);
            source.Token.ThrowIfCancellationRequested();
            launcherUpdateDownloaded = true;
            LauncherUpdateStatus.Text =
                $"Launcher {download.TargetFullRelease.Version} is ready. Restart the launcher to install it.";
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
            LauncherUpdateStatus.Text = download is null
                ? "Launcher update check canceled."
                : "Launcher update download canceled.";
        }
        catch (Exception exception)
        {
            LauncherUpdateStatus.Text = download is null
                ? "Could not check for launcher updates. Try again."
                : "Could not download the launcher update. Try again.";
            LauncherUpdateStatus.ToolTip = exception.Message;
        }
        finally
        {
            launcherOperation = null;
            LauncherUpdateProgress.Visibility = Visibility.Collapsed;
            ShowLauncherUpdateAction();
            UpdateOperationControls();
            // A close that was deferred for this operation is completed now; the pending catalog
            // and focus are skipped because the window is going away.
            if (closeAfterCancellation)
            {
                Close();
            }
            else
            {
                ApplyPendingCatalog();
                if (returnFocus && IsActive)
                {
                    (launcherUpdate is null ? LauncherUpdatesButton : LauncherUpdateAction).Focus();
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the launcher update button, notes and label for three states: no update, update
    /// available, downloaded and ready to restart. For example, a downloaded update with a target
    /// version of "2.1" gives the name "Launcher 2.1 · Restart to update".
    /// </summary>
    private void ShowLauncherUpdateAction()
    {
        LauncherUpdateAction.Visibility = launcherUpdate is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        LauncherUpdateAction.Content = launcherUpdateDownloaded
            ? "Restart to update launcher"
            : "Download launcher update";
        var target = launcherUpdate?.TargetFullRelease;
        ShowReleaseNotes(
            LauncherNotesPanel,
            LauncherNotesHeading,
            LauncherNotesText,
            target?.Version.ToString(),
            target?.NotesMarkdown);
        var label = launcherUpdate is null
            ? "Launcher updates"
            : launcherUpdateDownloaded ? "Restart to update" : "Update available";
        var notice = launcherUpdate is null ? label : $"Launcher {target!.Version} · {label}";
        // Returns when the accessible name is unchanged, so timer checks that find the same update
        // do not restyle the button or raise a repeat live-region announcement.
        if (AutomationProperties.GetName(LauncherUpdatesButton) == notice)
        {
            return;
        }

        LauncherUpdateLabel.Text = label;
        LauncherUpdatesButton.Style = (Style)FindResource(
            launcherUpdate is null ? typeof(Button) : "LauncherUpdateNotice");
        LauncherUpdatesButton.ToolTip = launcherUpdate is null ? null : notice;
        AutomationProperties.SetName(LauncherUpdatesButton, notice);
        AutomationProperties.SetName(LauncherUpdateLabel, notice);
        UIElementAutomationPeer.CreatePeerForElement(LauncherUpdateLabel)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Shows the notes panel only when a version is known and the trimmed notes hold 1 to 12,000
    /// characters; otherwise it clears the heading and body and collapses the panel.
    /// </summary>
    private static void ShowReleaseNotes(
        FrameworkElement panel,
        TextBlock heading,
        TextBlock body,
        string? version,
        string? notes)
    {
        notes = notes?.Trim();
        var visible = version is not null && notes is { Length: > 0 and <= 12_000 };
        heading.Text = visible ? "What's new in " + version : "";
        body.Text = visible ? notes! : "";
        panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Focus moves to the updates button before the panel collapses, so keyboard focus is not left
    /// on a hidden control.
    /// </summary>
    private void LauncherUpdateDismiss_Click(object sender, RoutedEventArgs e)
    {
        if (HasActiveOperation)
        {
            return;
        }

        LauncherUpdatesButton.Focus();
        LauncherUpdatePanel.Visibility = Visibility.Collapsed;
    }

    private void LauncherUpdateCancel_Click(object sender, RoutedEventArgs e) => CancelLauncherUpdate();

    /// <summary>
    /// Only requests cancellation; `RunLauncherUpdateAsync` clears the operation and restores the
    /// controls when it unwinds.
    /// </summary>
    private void CancelLauncherUpdate()
    {
        if (launcherOperation is null)
        {
            return;
        }

        LauncherUpdateCancel.IsEnabled = false;
        LauncherUpdateStatus.Text = closeAfterCancellation
            ? "Canceling launcher update before closing…"
            : "Canceling launcher update…";
        launcherOperation.Cancel();
    }

    private void SetDetail(string? message)
    {
        DetailText.Text = message ?? "";
        DetailText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelOperation();

    /// <summary>
    /// Only requests cancellation; `RunReleaseOperationAsync` reports the outcome and clears
    /// `operation` when the service returns.
    /// </summary>
    private void CancelOperation()
    {
        CancelUpdateButton.IsEnabled = false;
        SetDetail(closeAfterCancellation ? "Canceling before closing…" : "Canceling…");
        operation?.Cancel();
    }

    /// <summary>
    /// Closing is refused while an operation runs. It is cancelled instead, and the operation's
    /// completion path closes the window once no operation remains.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!HasActiveOperation)
        {
            return;
        }

        e.Cancel = true;
        closeAfterCancellation = true;
        // The launcher operation is cancelled first when it is active; otherwise the game
        // operation is.
        if (launcherOperation is not null)
        {
            CancelLauncherUpdate();
        }
        else
        {
            CancelOperation();
        }
    }

    /// <summary>
    /// Stops the timer and bumps `readGeneration` so a pending install read discards its result,
    /// then cancels `lifetime` before disposing the update service and the token source.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        updateTimer.Stop();
        readGeneration++;
        lifetime.Cancel();
        updater.Dispose();
        lifetime.Dispose();
    }

    private void Shell_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 840 pixels wide the window shows one pane at a time; widening it, or starting an
        // operation, returns to the detail pane.
        compact = e.NewSize.Width < 840;
        if (!compact || HasActiveOperation)
        {
            browsing = false;
        }

        PlayerText.Visibility = e.NewSize.Width < 610 ? Visibility.Collapsed : Visibility.Visible;
        Wordmark.Visibility = e.NewSize.Width < 475 ? Visibility.Collapsed : Visibility.Visible;
        GamePage.Margin = compact ? new Thickness(16, 12, 16, 16) : new Thickness(26, 24, 26, 20);
        // In the wide layout the poster's minimum height is 40% of the window height clamped to
        // 210–310, for example 600 gives 240 and 900 gives 310.
        Poster.MinHeight = compact ? 168 : Math.Clamp(e.NewSize.Height * 0.40, 210, 310);
        GameTitle.FontSize = compact ? 32 : 46;
        UpdatePanes();
    }

    /// <summary>
    /// In the compact layout the library rail is hidden and the list moves into the detail column,
    /// where `browsing` picks whether the list or the detail pane is shown.
    /// </summary>
    private void UpdatePanes()
    {
        RailColumn.Width = new GridLength(compact ? 0 : 250);
        Grid.SetColumn(LibraryPane, compact ? 1 : 0);
        LibraryPane.Visibility = !compact || browsing ? Visibility.Visible : Visibility.Collapsed;
        DetailPane.Visibility = compact && browsing ? Visibility.Collapsed : Visibility.Visible;
        BrowseButton.Visibility = ViewGameButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Browse_Click(object sender, RoutedEventArgs e) => FocusSearch();

    /// <summary>
    /// Ctrl+F and the browse button both land here; in the compact layout this switches to the list
    /// before focusing the search box.
    /// </summary>
    private void FocusSearch()
    {
        if (HasActiveOperation)
        {
            return;
        }

        browsing = compact;
        UpdatePanes();
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void ViewGame_Click(object sender, RoutedEventArgs e) => ViewGame();

    /// <summary>
    /// Returns from the list to the detail pane in the compact layout, moving focus to the browse
    /// button so the keyboard can go back.
    /// </summary>
    private void ViewGame()
    {
        if (HasActiveOperation || !compact || selected is null)
        {
            return;
        }

        browsing = false;
        UpdatePanes();
        BrowseButton.Focus();
    }

    private void GameList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Acts only when the double-click landed inside a list item, not on empty list space or
        // the scroll bar.
        if (ItemsControl.ContainerFromElement(GameList, e.OriginalSource as DependencyObject) is ListBoxItem)
        {
            ViewGame();
        }
    }

    private void GameList_KeyDown(object sender, KeyEventArgs e)
    {
        if (compact && e.Key == Key.Enter)
        {
            ViewGame();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Escape first returns from the compact list to the selected item; only when that does not
    /// apply does it clear a focused search box.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            FocusSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && compact && browsing && selected is not null)
        {
            ViewGame();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.IsKeyboardFocused)
        {
            SearchBox.Clear();
            e.Handled = true;
        }
    }
}
