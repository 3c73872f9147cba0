/*
 * Code-behind for a WPF launcher window that installs, verifies, updates and starts a game client
 * from one update server, and shows that server's statuses in one of three languages. The user
 * first picks a folder, which sets gamePath and enables the other actions. From there the full
 * client archive can be downloaded and extracted into that folder if it is empty. Check_Click
 * compares local files with manifest.json by size and SHA-256 and fills pending, Update_Click
 * downloads and replaces exactly those files, and Play stays disabled while pending is non-empty
 * or busy is set. A timer refreshes statuses.json every 15 seconds, and the chosen language is
 * stored in local application data.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace EvdeRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Root for statuses.json, manifest.json and the files/ folder; every use appends a relative
    /// name directly, so the trailing slash is required.
    /// </summary>
    private const string BaseUrl = "https://updates.launcher-site.example/";
    /// <summary>
    /// Full-client archive address used only by DownloadClient_Click, separate from the
    /// manifest-based update path.
    /// </summary>
    private const string ClientUrl = "https://updates.launcher-site.example/client/JalveZa_Interlude_Clean.zip";
    /// <summary>
    /// Each entry holds three translations in the order Tr indexes them: 0 Ukrainian, 1 Russian, 2
    /// English. A key missing here throws KeyNotFoundException in Tr, and an entry shorter than
    /// three throws for the later languages.
    /// </summary>
    private static readonly Dictionary<string, string[]> Strings = new()
    {
        ["ChoosePath"] = ["Оберіть папку клієнта Lineage II.", "Выберите папку клиента Lineage II.", "Choose the Lineage II client folder."],
        ["NewsTitle"] = ["НОВИНИ ПРОЄКТУ", "НОВОСТИ ПРОЕКТА", "PROJECT NEWS"],
        ["NewsDescription"] = ["Quavabex x3 та Quavabex x50. Новини, події й анонси — на офіційному сайті.", "Quavabex x3 и Quavabex x50. Новости, события и анонсы — на официальном сайте.", "Quavabex x3 and Quavabex x50. News, events and announcements on our official website."],
        ["Website"] = ["Відкрити launcher-site.example", "Открыть launcher-site.example", "Open launcher-site.example"],
        ["Features"] = ["ОСОБЛИВОСТІ СЕРВЕРА", "ОСОБЕННОСТИ СЕРВЕРА", "SERVER FEATURES"],
        ["Feature1"] = ["✦  Реалізація, наближена до PTS", "✦  Реализация, приближённая к PTS", "✦  PTS-like implementation"],
        ["Feature2"] = ["✦  Облоги замків і система кланів", "✦  Осады замков и клановая система", "✦  Castle sieges and clan system"],
        ["Feature3"] = ["✦  Рейдові та епічні боси", "✦  Raid Bosses и Epic Bosses", "✦  Raid Bosses and Epic Bosses"],
        ["Path"] = ["ПАПКА КЛІЄНТА LINEAGE II", "ПАПКА КЛИЕНТА LINEAGE II", "LINEAGE II CLIENT FOLDER"],
        ["Browse"] = ["ОГЛЯД...", "ОБЗОР...", "BROWSE..."],
        ["Play"] = ["▶  ГРАТИ", "▶  ИГРАТЬ", "▶  PLAY"],
        ["Download"] = ["↓  ЗАВАНТАЖИТИ КЛІЄНТ", "↓  СКАЧАТЬ КЛИЕНТ", "↓  DOWNLOAD CLIENT"],
        ["Check"] = ["✓  ПЕРЕВІРИТИ ФАЙЛИ", "✓  ПРОВЕРИТЬ ФАЙЛЫ", "✓  VERIFY FILES"],
        ["Update"] = ["↻  ЗАВАНТАЖИТИ ОНОВЛЕННЯ", "↻  СКАЧАТЬ ОБНОВЛЕНИЯ", "↻  DOWNLOAD UPDATES"],
        ["Log"] = ["Докладний журнал", "Подробный журнал", "Detailed log"],
        ["LogServer"] = ["Сервер оновлень: https://updates.launcher-site.example", "Сервер обновлений: https://updates.launcher-site.example", "Update server: https://updates.launcher-site.example"],
        ["NoData"] = ["Немає даних", "Нет данных", "No data"],
        ["StatusNoData"] = ["Статус: немає даних", "Статус: нет данных", "Status: no data"],
        ["LoginNoData"] = ["АВТОРИЗАЦІЯ  ·  Немає даних", "АВТОРИЗАЦИЯ  ·  Нет данных", "LOGIN  ·  No data"],
        ["LoginUp"] = ["АВТОРИЗАЦІЯ  ·  ● Доступна", "АВТОРИЗАЦИЯ  ·  ● Доступна", "LOGIN  ·  ● Available"],
        ["LoginDown"] = ["АВТОРИЗАЦІЯ  ·  ● Недоступна", "АВТОРИЗАЦИЯ  ·  ● Недоступна", "LOGIN  ·  ● Unavailable"],
        ["Online"] = ["● Онлайн", "● Онлайн", "● Online"],
        ["Offline"] = ["● Офлайн", "● Оффлайн", "● Offline"],
        ["FolderDialog"] = ["Оберіть папку для встановлення клієнта на будь-якому диску", "Выберите папку установки клиента на любом диске", "Select a client installation folder on any drive"],
        ["Selected"] = ["Папку обрано. Для нової установки натисніть «ЗАВАНТАЖИТИ КЛІЄНТ», для наявної — «Перевірити файли».", "Папка выбрана. Для новой установки нажмите «СКАЧАТЬ КЛИЕНТ», для существующей — «Проверить файлы».", "Folder selected. Click DOWNLOAD CLIENT for a new install or VERIFY FILES for an existing one."],
        ["FirstFolder"] = ["Спочатку оберіть папку для встановлення клієнта.", "Сначала выберите папку для установки клиента.", "Choose a client installation folder first."],
        ["EmptyFolder"] = ["Для повного встановлення оберіть ПОРОЖНЮ папку, щоб не перезаписати файли.", "Для установки полного клиента выберите ПУСТУЮ папку, чтобы не затереть существующие файлы.", "Choose an EMPTY folder for full installation to avoid overwriting files."],
        ["Connecting"] = ["Підключення до сервера клієнта...", "Подключаюсь к серверу полного клиента...", "Connecting to client download server..."],
        ["Extract"] = ["Архів завантажено. Перевірка та розпакування...", "Архив загружен. Проверяю содержимое и распаковываю...", "Archive downloaded. Verifying and extracting..."],
        ["Installed"] = ["Клієнт встановлено! Натисніть «Перевірити файли», потім «Завантажити оновлення» за потреби.", "Клиент установлен! Теперь нажмите «Проверить файлы», затем «Скачать обновления» при необходимости.", "Client installed! Click VERIFY FILES, then DOWNLOAD UPDATES if needed."],
        ["Manifest"] = ["Отримання manifest.json...", "Получаю manifest.json...", "Fetching manifest.json..."],
        ["Updated"] = ["Оновлено: ", "Обновлён: ", "Updated: "],
        ["Done"] = ["Оновлення завершено. Усі завантажені файли перевірено.", "Обновление завершено. Все скачанные файлы проверены.", "Update complete. All downloaded files verified."],
        ["InstallError"] = ["Помилка встановлення клієнта: ", "Ошибка установки клиента: ", "Client installation error: "],
        ["InstallRetry"] = [". Якщо розпакування перервано, оберіть нову порожню папку й повторіть.", ". Если распаковка прервалась, выберите новую пустую папку и повторите.", ". If extraction was interrupted, choose a new empty folder and retry."],
        ["CheckError"] = ["Помилка перевірки: ", "Ошибка проверки: ", "Verification error: "],
        ["UpdateError"] = ["Помилка оновлення: ", "Ошибка обновления: ", "Update error: "],
        ["UpdateRetry"] = [". Повторіть перевірку файлів.", ". Повторите проверку файлов.", ". Run file verification again."],
        ["MissingExe"] = ["Не знайдено system\\L2.exe. Перевірте папку клієнта.", "Не найден system\\L2.exe. Проверьте папку клиента.", "system\\L2.exe not found. Check the client folder."],
        ["LaunchError"] = ["Помилка запуску: ", "Ошибка запуска: ", "Launch error: "],
        ["InvalidPath"] = ["Недопустимий шлях файлу.", "Недопустимый путь файла.", "Invalid file path."],
        ["OutsidePath"] = ["Шлях виходить за межі папки клієнта.", "Путь выходит за пределы клиента.", "Path is outside the client folder."],
        ["ClientProgress"] = ["Клієнт: ", "Клиент: ", "Client: "],
        ["ExtractProgress"] = ["Розпакування клієнта: ", "Распаковка клиента: ", "Extracting client: "],
        ["VerifiedProgress"] = ["Перевірено ", "Проверено ", "Verified "],
        ["VerifiedOf"] = [" з ", " из ", " of "],
        ["DownloadProgress"] = ["Завантаження ", "Скачивание ", "Downloading "],
        ["Version"] = ["Версія ", "Версия ", "Version "],
        ["VerifiedCount"] = [". Перевірено: ", ". Проверено: ", ". Verified: "],
        ["NeededCount"] = [". Потрібно завантажити: ", ". Требуется скачать: ", ". Need to download: "],
    };

    /// <summary>
    /// One client is shared by every request. The timeout bounds each request, but for calls made
    /// with ResponseHeadersRead it covers only reaching the headers, not the body streamed
    /// afterwards.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// True while an install, check or update runs; UpdateButtons disables all action buttons while
    /// it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Full path of the selected folder; null until Browse succeeds, and each action handler
    /// returns early while it is null.
    /// </summary>
    private string? gamePath;
    private string language = "uk";
    /// <summary>
    /// Manifest entries that failed the last check; filled by Check_Click, drained by Update_Click,
    /// and cleared on a new folder, a fresh install or any check or update error.
    /// </summary>
    private List<PatchFile> pending = [];
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// "ru" maps to index 1, "en" to 2, and any other value to 0; for example Tr("Play") with
    /// language "en" returns the third string.
    /// </summary>
    private string Tr(string key) => Strings[key][language == "ru" ? 1 : language == "en" ? 2 : 0];

    private void InitializeLanguage()
    {
        // Same file LanguageOption_Click writes, in the per-user local application data folder.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdeRen", "language.txt");
        // Only the three known codes are accepted; a missing, unreadable or unexpected file leaves
        // the default "uk", and errors are swallowed so startup does not depend on this file.
        try { if (File.Exists(path)) { var value = File.ReadAllText(path).Trim(); if (value is "uk" or "ru" or "en") language = value; } } catch { }
        // Runs even when nothing was read, because the controls get all their text from here.
        ApplyLanguage();
    }

    private void LanguageButton_Click(object sender, RoutedEventArgs e) => LanguagePopup.IsOpen = !LanguagePopup.IsOpen;

    private void LanguageOption_Click(object sender, RoutedEventArgs e)
    {
        // Each option button carries its language code in Tag; clicks from anything else, or with
        // a non-string Tag, are ignored.
        if (sender is not System.Windows.Controls.Button button || button.Tag is not string value) return;
        language = value;
        LanguagePopup.IsOpen = false;
        ApplyLanguage();
        // Saving is best-effort: if it fails, the choice still applies for this session but the
        // next start falls back to the stored or default value.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdeRen");
            Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "language.txt"), language);
        }
        catch { }
        // Status lines were rendered in the previous language, so they are refetched; the task is
        // not awaited and handles its own errors.
        _ = RefreshStatusesAsync();
    }

    private void ApplyLanguage()
    {
        // Flag images are embedded resources named by code, e.g. flag_en.png for English.
        SelectedFlag.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Assets/flag_{language}.png", UriKind.Absolute));
        SelectedLanguageCode.Text = language == "uk" ? "UA" : language == "ru" ? "RU" : "EN";
        NewsTitle.Text = Tr("NewsTitle");
        NewsDescription.Text = Tr("NewsDescription");
        WebsiteText.Text = Tr("Website");
        FeaturesTitle.Text = Tr("Features");
        Feature1.Text = Tr("Feature1"); Feature2.Text = Tr("Feature2"); Feature3.Text = Tr("Feature3");
        PathTitle.Text = Tr("Path");
        BrowseButton.Content = Tr("Browse"); PlayButton.Content = Tr("Play"); DownloadClientButton.Content = Tr("Download");
        CheckButton.Content = Tr("Check"); UpdateButton.Content = Tr("Update"); LogExpander.Header = Tr("Log");
        // The prompt only replaces the status when no folder is chosen and nothing is running, so
        // progress and result messages survive a language switch.
        if (string.IsNullOrWhiteSpace(gamePath) && !busy) Status.Text = Tr("ChoosePath");
        // Replaces the whole log with the localized server line whenever the log is empty or
        // begins with that line in any of the three languages; Say appends below that first line,
        // so the prefix test still matches after messages were added.
        if (string.IsNullOrWhiteSpace(Log.Text) || Log.Text.StartsWith("Сервер обновлений:") || Log.Text.StartsWith("Сервер оновлень:") || Log.Text.StartsWith("Update server:")) Log.Text = Tr("LogServer");
    }

    public MainWindow()
    {
        // Must come first, since every later call touches named controls created here.
        InitializeComponent();
        InitializeLanguage();
        // With no folder and nothing pending this leaves only Browse enabled.
        UpdateButtons();
        // Periodic refresh every 15 seconds, plus one on Loaded so the first values do not wait
        // for the first tick.
        statusTimer.Tick += async (_, _) => await RefreshStatusesAsync();
        statusTimer.Start();
        Loaded += async (_, _) => await RefreshStatusesAsync();
        Closed += (_, _) => statusTimer.Stop();
    }

    private async Task RefreshStatusesAsync()
    {
        try
        {
            // The Unix-seconds query value makes each URL unique so an intermediate cache cannot
            // serve a stale file.
            using var response = await Http.GetAsync($"{BaseUrl}statuses.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            // A non-success code, and through the catch any network, timeout or JSON error, resets
            // all three blocks to "no data".
            if (!response.IsSuccessStatusCode) { ClearServerStatuses(); return; }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Expected shape is an object such as {"x3":{"online":true}}; if the root or an entry
            // is not an object, TryGetProperty throws and the catch clears every block.
            SetServerStatus(StatusX3, document.RootElement, "x3");
            SetServerStatus(StatusX50, document.RootElement, "x50");
            SetServerStatus(StatusLogin, document.RootElement, "login", true);
        }
        catch { ClearServerStatuses(); }
    }

    private void ClearServerStatuses()
    {
        foreach (var block in new[] { StatusX3, StatusX50, StatusLogin })
        {
            // The login block uses its own prefixed "no data" text; the server blocks use the
            // shorter NoData string here, unlike SetServerStatus.
            block.Text = block == StatusLogin ? Tr("LoginNoData") : Tr("NoData");
            block.Foreground = System.Windows.Media.Brushes.LightGray;
        }
    }

    private void SetServerStatus(System.Windows.Controls.TextBlock block, JsonElement root, string key, bool isLogin = false)
    {
        // Falls back to gray "no data" when the key is absent, has no "online" member, or that
        // member is not a JSON boolean, e.g. "online": 1 or "online": "true".
        if (!root.TryGetProperty(key, out var value) || !value.TryGetProperty("online", out var online) || (online.ValueKind != JsonValueKind.True && online.ValueKind != JsonValueKind.False)) {
            block.Text = isLogin ? Tr("LoginNoData") : Tr("StatusNoData");
            block.Foreground = System.Windows.Media.Brushes.LightGray;
            return;
        }
        var up = online.GetBoolean();
        block.Text = isLogin ? (up ? Tr("LoginUp") : Tr("LoginDown")) : (up ? Tr("Online") : Tr("Offline"));
        // Green for up, red for down, regardless of which block.
        block.Foreground = up ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.IndianRed;
    }

    private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Shell execution opens the link in the default browser; marking the event handled stops
        // the hyperlink from navigating on its own.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog { Description = Tr("FolderDialog") };
        if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
        // Normalized to a full path because SafeTarget and the extraction containment checks
        // compare against it as a prefix.
        gamePath = Path.GetFullPath(dialog.SelectedPath);
        GamePathBox.Text = gamePath;
        // Old check results belong to the previous folder; with pending empty, Play becomes
        // enabled for the new folder without a check.
        pending.Clear();
        Say(Tr("Selected"));
        UpdateButtons();
    }

    private async void DownloadClient_Click(object sender, RoutedEventArgs e)
    {
        if (gamePath is null) { Say(Tr("FirstFolder")); return; }
        Directory.CreateDirectory(gamePath);
        // Any existing entry, even an empty subfolder, blocks the install so extraction never
        // overwrites files.
        if (Directory.EnumerateFileSystemEntries(gamePath).Any()) { Say(Tr("EmptyFolder")); return; }
        SetBusy(true);
        // A random name in the target folder keeps the archive on the same drive as the
        // extraction, and CreateNew below cannot replace an existing file.
        var zipPath = Path.Combine(gamePath, $"JalveZa_{Guid.NewGuid():N}.zip");
        try
        {
            Say(Tr("Connecting"));
            using var response = await Http.GetAsync(ClientUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Null when the server sends no length; then the space check is skipped and the
            // percentage stays at 0.
            var total = response.Content.Headers.ContentLength;
            var root = Path.GetPathRoot(gamePath);
            if (root is null) throw new IOException("Не удалось определить диск установки.");
            var available = new DriveInfo(root).AvailableFreeSpace;
            // Requires the archive size plus 1 GiB free; for example a 3 GiB archive needs 4 GiB
            // available.
            if (total.HasValue && available < total.Value + 1024L * 1024L * 1024L)
                throw new IOException("Недостаточно места на выбранном диске для ZIP и распаковки.");
            using var source = await response.Content.ReadAsStreamAsync();
            // The block closes the file before ZipFile.OpenRead reads it below.
            await using (var output = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
            {
                var buffer = new byte[131072]; long received = 0; int read; var watch = System.Diagnostics.Stopwatch.StartNew();
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    // Speed is bytes per elapsed second, with time clamped to at least 1 s, in
                    // MiB; 50 MiB received after 0.5 s shows 50.0.
                    received += read; var speed = received / Math.Max(1.0, watch.Elapsed.TotalSeconds) / 1048576;
                    // Each chunk updates the controls directly, since the awaits resume on the UI
                    // thread.
                    Progress.Value = total is > 0 ? received * 100.0 / total.Value : 0;
                    Status.Text = $"{Tr("ClientProgress")}{received / 1048576.0:0} МБ" + (total.HasValue ? $" / {total.Value / 1048576.0:0} МБ ({Progress.Value:0.0}%)" : "") + $" · {speed:0.0} МБ/с";
                }
            }
            Say(Tr("Extract"));
            // Disposed when the try block ends, before finally deletes the archive file.
            using var archive = ZipFile.OpenRead(zipPath);
            // Exactly one trailing separator, so a sibling such as C:\Games2 never passes a prefix
            // test for C:\Games.
            var baseFull = Path.GetFullPath(gamePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Needs the total uncompressed size plus 512 MiB free with the archive still on disk;
            // with 6000 MiB of content and 5000 MiB free the message asks for 1512 MB more.
            var uncompressed = archive.Entries.Sum(e => e.Length);
            var freeNow = new DriveInfo(Path.GetPathRoot(gamePath)!).AvailableFreeSpace;
            if (freeNow < uncompressed + 512L * 1024L * 1024L)
                throw new IOException($"Недостаточно места для распаковки на выбранном диске. Нужно ещё примерно {(uncompressed + 512L * 1024L * 1024L - freeNow) / 1024L / 1024L} МБ.");
            // If no file entry starts with "system/" and all files share one top-level name, that
            // name is stripped, so "Client/system/x.dll" extracts as "system/x.dll".
            string prefix = "";
            var entryList = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
            if (!entryList.Any(e => e.FullName.Replace('\\', '/').StartsWith("system/", StringComparison.OrdinalIgnoreCase)))
            {
                var topFolders = entryList.Select(e => e.FullName.Replace('\\', '/').Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (topFolders.Count == 1) prefix = topFolders[0] + "/";
            }
            for (var index = 0; index < archive.Entries.Count; index++)
            {
                var item = archive.Entries[index]; var entryName = item.FullName.Replace('\\', '/');
                // Entries outside the prefix are kept as named; a directory entry equal to the
                // prefix becomes empty and is skipped.
                if (prefix.Length > 0 && entryName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) entryName = entryName[prefix.Length..];
                if (string.IsNullOrEmpty(entryName)) continue;
                // Rejects rooted names, drive colons and dot segments before any path is built
                // from the entry.
                if (entryName.StartsWith('/') || entryName.Contains(':') || entryName.Split('/').Any(part => part is "." or ".."))
                    throw new InvalidDataException("Недопустимый путь в ZIP: " + item.FullName);
                var target = Path.GetFullPath(Path.Combine(gamePath, entryName.Replace('/', Path.DirectorySeparatorChar)));
                // Second containment test after full normalization, matching case-insensitively as
                // Windows paths do.
                if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Небезопасный путь внутри архива: " + item.FullName);
                // An empty Name marks a directory entry; for files the parent is created first,
                // and overwrite false makes a duplicate entry name throw.
                if (string.IsNullOrEmpty(item.Name)) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); item.ExtractToFile(target, false); }
                // Progress counts entries, not bytes, so one large file can hold the bar still.
                Progress.Value = (index + 1) * 100.0 / archive.Entries.Count;
                Status.Text = $"{Tr("ExtractProgress")}{index + 1}/{archive.Entries.Count} ({Progress.Value:0}%)";
                // Extraction itself is synchronous; at entries 0, 20, 40 and so on the loop yields
                // at background priority so the window can repaint and take input.
                if (index % 20 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
            }
            // A missing executable turns the whole install into an error even though the extracted
            // files stay in place.
            if (!File.Exists(Path.Combine(gamePath, "system", "L2.exe"))) throw new InvalidDataException("Распаковка завершилась, но system\\L2.exe не найден. Проверьте структуру ZIP.");
            pending.Clear(); Say(Tr("Installed"));
        }
        catch (Exception ex) { Say(Tr("InstallError") + ex.Message + Tr("InstallRetry")); }
        finally { try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { } SetBusy(false); }
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // Silently does nothing without a folder; the button is disabled in that state anyway.
        if (gamePath is null) return;
        SetBusy(true);
        try
        {
            Say(Tr("Manifest"));
            using var response = await Http.GetAsync($"{BaseUrl}manifest.json");
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            // Property names are matched case-insensitively onto Manifest and PatchFile members.
            var manifest = await JsonSerializer.DeserializeAsync<Manifest>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A null manifest, missing list or empty list all abort the check as an error.
            if (manifest?.Files is null || manifest.Files.Count == 0) throw new InvalidDataException("Манифест пустой.");
            // Cleared before refilling; the catch clears it again so a check that fails midway
            // leaves no partial list.
            pending.Clear(); var count = 0;
            foreach (var item in manifest.Files)
            {
                // SafeTarget runs first, so one bad path aborts the whole check.
                var local = SafeTarget(item.Path);
                // Each hash must be exactly 64 hex characters and each size non-negative; one
                // malformed entry rejects the entire manifest.
                if (item.Size < 0 || item.Sha256 is null || item.Sha256.Length != 64 || !item.Sha256.All(Uri.IsHexDigit))
                    throw new InvalidDataException("Некорректная запись манифеста.");
                // Cheap tests first: a missing file or wrong length needs download without
                // hashing, and hashing only happens when the length already matches.
                var needs = !File.Exists(local) || new FileInfo(local).Length != item.Size;
                // Case-insensitive because HashAsync returns uppercase hex and the manifest may
                // use either case.
                if (!needs) needs = !string.Equals(await HashAsync(local), item.Sha256, StringComparison.OrdinalIgnoreCase);
                if (needs) pending.Add(item);
                count++; Progress.Value = count * 100.0 / manifest.Files.Count; Status.Text = $"{Tr("VerifiedProgress")}{count}{Tr("VerifiedOf")}{manifest.Files.Count}";
            }
            Say($"{Tr("Version")}{manifest.Version}{Tr("VerifiedCount")}{count}{Tr("NeededCount")}{pending.Count}.");
        }
        catch (Exception ex) { pending.Clear(); Say(Tr("CheckError") + ex.Message); }
        finally { SetBusy(false); }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // The catch below clears pending after any failure, so files already replaced stay and the
        // user must run the check again.
        if (gamePath is null || pending.Count == 0) return;
        SetBusy(true);
        try
        {
            var done = 0;
            // Iterates a snapshot, while pending.Count still serves as the total for progress
            // text.
            foreach (var item in pending.ToList())
            {
                var target = SafeTarget(item.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Temporary file beside the target keeps the final move a rename on the same
                // volume; the inner finally deletes it after a failure, and after success the move
                // has already removed it.
                var temp = target + ".la2download";
                try
                {
                    // Each segment is escaped separately so slashes remain separators, e.g.
                    // "system/My File.u" becomes "files/system/My%20File.u".
                    var url = BaseUrl + "files/" + string.Join("/", item.Path.Split('/').Select(Uri.EscapeDataString));
                    using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    await using (var source = await response.Content.ReadAsStreamAsync())
                    await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        var buffer = new byte[81920]; long received = 0; int read;
                        while ((read = await source.ReadAsync(buffer)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read)); received += read;
                            // Overall percent is finished files plus the capped fraction of the
                            // current one; with 4 pending, 1 done and 50 of 100 bytes read it
                            // shows 37.5. A size of 0 divides by 1.
                            Progress.Value = (done + Math.Min(1.0, received / Math.Max(1.0, item.Size))) * 100 / pending.Count;
                            Status.Text = $"{Tr("DownloadProgress")}{done + 1}/{pending.Count}: {item.Path}";
                        }
                    }
                    // Length and hash are checked before the target is touched; a mismatch throws
                    // and stops the remaining downloads.
                    if (new FileInfo(temp).Length != item.Size || !string.Equals(await HashAsync(temp), item.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Файл не прошёл проверку SHA-256: " + item.Path);
                    // Overwriting move replaces the old file only after verification succeeded.
                    File.Move(temp, target, true); done++; Say(Tr("Updated") + item.Path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            pending.Clear(); Progress.Value = 100; Say(Tr("Done"));
        }
        catch (Exception ex) { Say(Tr("UpdateError") + ex.Message + Tr("UpdateRetry")); pending.Clear(); }
        finally { SetBusy(false); }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the button's enabling rule, and refuses while files are pending or an operation
        // runs.
        if (gamePath is null || pending.Count > 0 || busy) return;
        var exe = Path.Combine(gamePath, "system", "L2.exe");
        if (!File.Exists(exe)) { Say(Tr("MissingExe")); return; }
        // The working directory is the executable's own folder; launch errors are reported instead
        // of thrown.
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true }); }
        catch (Exception ex) { Say(Tr("LaunchError") + ex.Message); }
    }

    /// <summary>
    /// Accepts only relative forward-slash paths: backslashes, a leading slash, colons, and empty
    /// or dot segments (so doubled or trailing slashes too) throw. For example "system/a.dll"
    /// resolves to gamePath\system\a.dll, while "../x" is rejected.
    /// </summary>
    private string SafeTarget(string relative)
    {
        if (gamePath is null || string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.StartsWith('/') || relative.Contains(':'))
            throw new InvalidDataException(Tr("InvalidPath"));
        var parts = relative.Split('/');
        if (parts.Any(p => p is "" or "." or "..")) throw new InvalidDataException(Tr("InvalidPath"));
        var target = Path.GetFullPath(Path.Combine(gamePath, Path.Combine(parts)));
        // Final containment test on the normalized path, with a separator appended so a sibling
        // folder sharing the name prefix cannot match.
        if (!target.StartsWith(gamePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Tr("OutsidePath"));
        return target;
    }

    private static async Task<string> HashAsync(string file)
    {
        await using var stream = File.OpenRead(file);
        // Convert.ToHexString yields uppercase hex, which callers compare case-insensitively.
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream));
    }

    private void SetBusy(bool value) { busy = value; UpdateButtons(); }

    private void UpdateButtons()
    {
        // Browse needs only idle; Download and Check need a folder; Update needs pending files;
        // Play needs a folder and an empty pending list.
        BrowseButton.IsEnabled = !busy; DownloadClientButton.IsEnabled = !busy && gamePath is not null; CheckButton.IsEnabled = !busy && gamePath is not null;
        UpdateButton.IsEnabled = !busy && pending.Count > 0; PlayButton.IsEnabled = !busy && gamePath is not null && pending.Count == 0;
    }

    private void Say(string message)
    {
        Status.Text = message;
        // The status shows only the latest message, while the log keeps all of them, each on a new
        // line.
        Log.Text += "\n" + message;
    }
}
