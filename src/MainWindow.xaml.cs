/*
 * Runs the launcher's start-up and drives its single main button. StartAsync loads the remote
 * config, fills the links and news, probes the server in the background, offers a launcher update,
 * then checks the client files. The status line and the main button are kept in the status,
 * buttonLabel and action fields, which Show sets and ApplyTexts re-evaluates after each language
 * switch. Every button-driven action goes through Run, whose busy flag drops any click made while
 * another action is running. CheckClientAsync stores the update plan that ApplyAsync later
 * applies.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarlaRia.Models;
using GarlaRia.Services;

namespace GarlaRia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created in the constructor on the UI thread, so Progress posts each report back to that
    /// thread and the handler can touch the progress bar and status text directly.
    /// </summary>
    private readonly IProgress<(double, string)> progress;
    private LauncherConfig? config;
    /// <summary>
    /// Set by CheckClientAsync and read by ApplyAsync, whose Install and Update buttons only appear
    /// after a check has stored a plan.
    /// </summary>
    private ClientManager.UpdatePlan? plan;
    /// <summary>
    /// Read and written only on the UI thread by Run, so a plain bool is enough to keep actions
    /// from overlapping.
    /// </summary>
    private bool busy;

    // The status and the main button are kept as functions, so a language switch relabels them.
    private Func<string> status = () => AppStrings.Connecting;
    private Func<string> buttonLabel = () => AppStrings.BtnWorking;
    /// <summary>
    /// A null action leaves the main button disabled; OnAction and Show both rely on that.
    /// </summary>
    private Func<Task>? action;

    public MainWindow()
    {
        InitializeComponent();
        progress = new Progress<(double, string)>(p => { ProgressBar.Value = p.Item1; StatusText.Text = p.Item2; });
        VersionText.Text = "v" + AppInfo.VersionText;

        (GraphicsConfig.Read() == GraphicsConfig.Vulkan ? VulkanRadio : OpenGlRadio).IsChecked = true;
        OpenGlRadio.Checked += (_, _) => GraphicsConfig.Write(GraphicsConfig.OpenGl);
        VulkanRadio.Checked += (_, _) => GraphicsConfig.Write(GraphicsConfig.Vulkan);

        // Each language change rebuilds every visible text, including the current status and
        // button label.
        AppStrings.LanguageChanged += ApplyTexts;
        ApplyTexts();
        // Starts through Run so that button clicks arriving during start-up are ignored while busy
        // is set.
        Loaded += (_, _) => Run(StartAsync);
    }

    private void ApplyTexts()
    {
        TaglineText.Text = AppStrings.Tagline;
        // Before the config loads, the name comes from a default ClientInfo, so the text is filled
        // even when offline.
        ClientNameText.Text = (config?.Client ?? new ClientInfo()).DisplayName;
        ClientDescriptionText.Text = AppStrings.ClientDescription;
        SpanishBtn.FontWeight = AppStrings.IsSpanish ? FontWeights.Bold : FontWeights.Normal;
        EnglishBtn.FontWeight = AppStrings.IsSpanish ? FontWeights.Normal : FontWeights.Bold;
        NewsHeader.Text = AppStrings.NewsTitle;
        SiteBtn.Content = AppStrings.SiteBtn;
        DiscordBtn.Content = AppStrings.DiscordBtn;
        CoinsBtn.Content = AppStrings.CoinsBtn;
        GraphicsHeader.Text = AppStrings.GraphicsMode;
        OpenGlRadio.Content = "OpenGL · " + AppStrings.Recommended;
        OpenGlRadio.ToolTip = AppStrings.OpenGlTip;
        VulkanRadio.Content = "Vulkan · " + AppStrings.Experimental;
        VulkanRadio.ToolTip = AppStrings.VulkanTip;
        OpenFolderBtn.Content = AppStrings.OpenFolder;
        VerifyBtn.Content = AppStrings.Verify;
        CheckUpdatesBtn.Content = AppStrings.CheckUpdates;
        FooterText.Text = AppStrings.Footer;
        // Re-evaluating the stored functions gives the current status and label in the new
        // language.
        StatusText.Text = status();
        ActionBtn.Content = buttonLabel();
        // The news is rebuilt because the placeholder item shown when there is no news uses
        // language-dependent text.
        FillNews();
    }

    /// <summary>Sets the status line and the main button; a button without an action is disabled.</summary>
    private void Show(Func<string> text, Func<string> label, Func<Task>? onClick)
    {
        (status, buttonLabel, action) = (text, label, onClick);
        StatusText.Text = text();
        ActionBtn.Content = label();
        ActionBtn.IsEnabled = onClick != null;
    }

    /// <summary>Runs one action at a time.</summary>
    private async void Run(Func<Task> work)
    {
        // A second call while one is running returns at once; the finally block clears the flag
        // even when the work throws.
        if (busy) return;
        busy = true;
        try { await work(); }
        finally { busy = false; }
    }

    private async Task StartAsync()
    {
        Show(() => AppStrings.Connecting, () => AppStrings.BtnWorking, null);
        config = await ConfigService.LoadAsync();
        if (config == null)
        {
            // Retry re-runs the whole start-up, config loading included.
            Show(() => AppStrings.Offline, () => AppStrings.BtnRetry, StartAsync);
            return;
        }

        // Runs again now that config is set, so the client name and the news come from the loaded
        // config.
        ApplyTexts();
        SetLink(SiteBtn, config.Links.Website);
        SetLink(DiscordBtn, config.Links.Discord);
        SetLink(CoinsBtn, config.Links.Coins);
        // Not awaited: the server probe updates its own label whenever it finishes, without
        // delaying the client check.
        _ = CheckServerAsync(config.Links.Status);
        // True means the app is shutting down for a new launcher, so the client check is skipped.
        if (await UpdateLauncherAsync(onDemand: false)) return;
        await CheckClientAsync();
    }

    private async Task CheckClientAsync()
    {
        var client = config!.Client;
        Show(() => AppStrings.Checking, () => AppStrings.BtnWorking, null);
        try
        {
            // Stores the plan in the field for ApplyAsync and keeps a local copy for the lambdas
            // below.
            var p = plan = await ClientManager.CheckAsync(client, progress, CancellationToken.None);
            // Up to date leads to Play; missing files with no installed client lead to Install;
            // anything else is an update, sized in MiB, e.g. 5,242,880 bytes gives 5.0.
            if (p.UpToDate)
                Show(() => AppStrings.UpToDate, () => AppStrings.BtnPlay, PlayAsync);
            else if (p.Missing.Count > 0 && !ClientManager.IsInstalled(client))
                Show(() => AppStrings.NotInstalled, () => AppStrings.BtnInstall, ApplyAsync);
            else
                Show(() => AppStrings.UpdateAvailable + " · " + AppStrings.FilesToUpdate(p.Missing.Count, p.Bytes / 1024.0 / 1024.0),
                    () => AppStrings.BtnUpdate, ApplyAsync);
        }
        catch (Exception ex)
        {
            ConfigService.Log("client check FAIL: " + ex.Message);
            // An installed client can still be played when the check fails; otherwise network
            // errors and cancellation show Offline, and any other error shows its message, both
            // with Retry.
            if (ClientManager.IsInstalled(client))
                Show(() => AppStrings.OfflinePlay, () => AppStrings.BtnPlay, PlayAsync);
            else if (ex is HttpRequestException or TaskCanceledException)
                Show(() => AppStrings.Offline, () => AppStrings.BtnRetry, StartAsync);
            else
                Show(() => AppStrings.ErrorPrefix + ex.Message, () => AppStrings.BtnRetry, StartAsync);
        }
    }

    private async Task ApplyAsync()
    {
        var client = config!.Client;
        // Keeps the current label and action so the user can retry once the client is closed; only
        // the status changes.
        if (ClientManager.IsRunning(client))
        {
            Show(() => AppStrings.ClientRunning, buttonLabel, action);
            return;
        }

        Show(() => AppStrings.Downloading, () => AppStrings.BtnWorking, null);
        // Applies the plan from the last check, which is how the Install or Update button was
        // offered.
        try { await ClientManager.ApplyAsync(client, plan!, progress, CancellationToken.None); }
        catch (Exception ex)
        {
            ConfigService.Log("client update FAIL: " + ex.Message);
            Show(() => AppStrings.ErrorPrefix + ex.Message, () => AppStrings.BtnRetry, StartAsync);
            return;
        }
        // A fresh check confirms the result and switches the button to Play when everything
        // matches.
        await CheckClientAsync();
    }

    private Task PlayAsync()
    {
        // On failure the error is shown but the button keeps its label and action, so Play can be
        // tried again.
        try { ClientManager.Launch(config!.Client); }
        catch (Exception ex)
        {
            ConfigService.Log("launch FAIL: " + ex.Message);
            Show(() => AppStrings.ErrorPrefix + ex.Message, buttonLabel, action);
        }
        // Completes synchronously so the method fits the Func<Task> action slot.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks before updating the launcher to the version that the config offers; true when the app
    /// is shutting down for the new one.
    /// </summary>
    private async Task<bool> UpdateLauncherAsync(bool onDemand)
    {
        // config is null when Check Updates is pressed before a config has loaded; on demand, the
        // user then sees the offline message.
        var launcher = config?.Launcher;
        if (launcher == null || !LauncherUpdater.IsUpdateAvailable(launcher))
        {
            if (onDemand)
                MessageBox.Show(this, config == null ? AppStrings.Offline : AppStrings.LauncherUpToDate(AppInfo.VersionText), AppStrings.LauncherUpdateTitle);
            return false;
        }
        if (MessageBox.Show(this, AppStrings.LauncherUpdateAsk(launcher.Version), AppStrings.LauncherUpdateTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;

        // Saved so a failed update can restore the status and button that were showing before.
        var (text, label, onClick) = (status, buttonLabel, action);
        Show(() => AppStrings.Updating, () => AppStrings.BtnWorking, null);
        try
        {
            await LauncherUpdater.UpdateAsync(launcher, CancellationToken.None);
            // UpdateAsync has already started the new launcher, so this instance only has to exit.
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            ConfigService.Log("launcher update FAIL: " + ex.Message);
            Show(text, label, onClick);
            MessageBox.Show(this, AppStrings.LauncherUpdateFailed + ": " + ex.Message, AppStrings.LauncherUpdateTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private async Task CheckServerAsync(string url)
    {
        bool online;
        try
        {
            // Any exception, such as a failed or timed-out request, counts as offline, as does a
            // non-success status code.
            using var http = Http.Create(TimeSpan.FromSeconds(8));
            using var response = await http.GetAsync(url);
            online = response.IsSuccessStatusCode;
        }
        catch { online = false; }
        ServerStatusText.Text = online ? AppStrings.OnlineLabel : AppStrings.ServerOffline;
        ServerStatusText.Foreground = online ? Brushes.LimeGreen : Brushes.IndianRed;
    }

    private void FillNews()
    {
        // Cleared first because this runs again on each language change and after the config
        // loads.
        NewsList.Children.Clear();
        if (config == null) return;
        // With no news items, a single placeholder links to the news page from the config.
        var items = config.News.Count > 0 ? config.News
            : new List<NewsItem> { new() { Title = AppStrings.NoNews, Summary = AppStrings.NoNewsSummary, Url = config.Links.News } };
        foreach (var item in items)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = item.Title, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = item.Date, Foreground = Brushes.Gray });
            panel.Children.Add(new TextBlock { Text = item.Summary, TextWrapping = TextWrapping.Wrap });
            // The URL rides in Tag, which OnLink reads on click.
            var button = new Button { Content = panel, Tag = item.Url, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch };
            button.Click += OnLink;
            NewsList.Children.Add(button);
        }
    }

    private static void SetLink(Button button, string url)
    {
        button.Tag = url;
        // An empty or missing URL hides the button instead of leaving a link that opens nothing.
        button.Visibility = string.IsNullOrEmpty(url) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnLink(object sender, RoutedEventArgs e)
    {
        // Tag holds the URL set by SetLink or FillNews; shell execute opens it with the system's
        // default handler, and failures are only logged.
        var url = (string)((Button)sender).Tag;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { ConfigService.Log("could not open " + url + ": " + ex.Message); }
    }

    private void OnAction(object sender, RoutedEventArgs e)
    {
        // Goes through Run, so a click while busy is dropped.
        if (action != null) Run(action);
    }

    private void OnSpanish(object sender, RoutedEventArgs e) => AppStrings.SetLanguage(true);

    private void OnEnglish(object sender, RoutedEventArgs e) => AppStrings.SetLanguage(false);

    private void OnOpenFolder(object sender, RoutedEventArgs e) => ClientManager.OpenFolder();

    /// <summary>
    /// Without a config there is nothing to check, so the whole start-up runs again.
    /// </summary>
    private void OnVerify(object sender, RoutedEventArgs e) => Run(config == null ? StartAsync : CheckClientAsync);

    /// <summary>
    /// On demand, a message appears even when no update is offered.
    /// </summary>
    private void OnCheckUpdates(object sender, RoutedEventArgs e) => Run(() => UpdateLauncherAsync(onDemand: true));
}
