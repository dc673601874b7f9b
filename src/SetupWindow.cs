/*
 * Runs a WPF setup wizard whose window is loaded from embedded XAML and moves among six page grids
 * through the single page field that Show sets and that Refresh and RefreshButtons read. At
 * construction it queries Windows Installer for related products and the registry for an older
 * uninstall entry, and sets the installed, upgrading and blocked flags that choose the first page
 * and what the Next button does. Next drives the steps: it validates the folder, requires license
 * acceptance, then StartInstall extracts the embedded MSI on a background task and runs MsiEngine,
 * whose progress callbacks are marshalled back to the dispatcher. All visible text is rebuilt from
 * the current SetupText language, so any change of state must be followed by Show or Refresh.
 * Render pushes the same window through every language and a fixed list of states to write
 * screenshots and check button placement.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace SolvaTec.Setup {
    /// <summary>
    /// Wraps a loaded Window instead of deriving from it, so every control is reached by name
    /// through C and the names in Window.xaml must match the strings used here.
    /// </summary>
    public sealed class SetupWindow {
        public readonly Window Window;
        /// <summary>
        /// A missing name gives null from FindName and fails at the first member access; an element
        /// of another type throws InvalidCastException at the cast.
        /// </summary>
        T C<T>(string name) where T : FrameworkElement { return (T)Window.FindName(name); }
        string L(string ja, string en) { return SetupText.T(ja, en); }
        void Text(string name, string ja, string en) { C<TextBlock>(name).Text = L(ja, en); }
        void Button(string name, string ja, string en) { C<Button>(name).Content = L(ja, en); }
        /// <summary>
        /// Resource names get a "Setup." prefix; a missing resource throws with a localized message
        /// instead of returning null, so callers use the stream directly.
        /// </summary>
        static Stream Resource(string name) {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup." + name);
            if (stream == null) throw new InvalidDataException(SetupText.T("セットアップに必要なデータがありません: ", "Required setup data is missing: ") + name);
            return stream;
        }
        /// <summary>
        /// OnLoad makes EndInit read the whole stream, which lets the using block dispose it;
        /// Freeze makes the image immutable so it can be shared by several Image controls.
        /// </summary>
        static BitmapImage Bitmap(string name) {
            using (var stream = Resource(name)) {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
        /// <summary>
        /// page must be one of the pages entries for Show to display anything; blockReason is
        /// "newer" or "nsis" and only matters while blocked is true.
        /// </summary>
        string page = "Welcome", directory, logPath, blockReason;
        string existingVersion = "";
        string migrationStatus = "";
        readonly string[] pages = { "Welcome", "Options", "License", "Progress", "Complete", "Maintenance" };
        /// <summary>
        /// loading makes the language handler ignore selection changes; busy is true only while the
        /// install task runs and blocks closing, language changes and a second StartInstall;
        /// preview turns off every real system action.
        /// </summary>
        bool loading, busy, preview, blocked, installed, upgrading;
        InstallOperation operation;
        InstallResult result;
        MsiEngine engine;
        /// <summary>
        /// rechecking stops overlapping rechecks; settingsOpened arms the automatic recheck that
        /// runs when the window is activated again after the Settings app list was opened.
        /// </summary>
        bool rechecking, settingsOpened;
        /// <summary>
        /// Installation probing and shell launching go through these fields, which default to
        /// DetectInstallation and a ShellExecute start.
        /// </summary>
        Action probeInstallation;
        Action<string> launchLocation;

        public SetupWindow(bool designPreview) {
            preview = designPreview;
            loading = true;
            probeInstallation = DetectInstallation;
            launchLocation = delegate(string location) { Process.Start(new ProcessStartInfo(location) { UseShellExecute = true }); };
            using (var stream = Resource("Window.xaml")) Window = (Window)XamlReader.Load(stream);
            var icon = Bitmap("Icon.png");
            Window.Icon = icon;
            foreach (var image in new[] { "HeroIcon", "ProgressIcon", "CompleteIcon" }) C<Image>(image).Source = icon;
            C<Image>("BrandLogo").Source = Bitmap("Brand.png");
            // The language is resolved from the UI culture before the combo boxes are filled, and
            // its index in SetupText.Codes selects the matching display name, so Codes and Names
            // are read as parallel arrays.
            SetupText.Current = SetupText.Resolve(CultureInfo.CurrentUICulture.Name);
            foreach (var name in SetupText.Names) C<ComboBox>("Language").Items.Add(name);
            C<ComboBox>("Language").SelectedIndex = Array.IndexOf(SetupText.Codes, SetupText.Current);
            foreach (var name in SetupText.Names) C<ComboBox>("LicenseLanguage").Items.Add(name);
            // Both lists hold SetupText.Names, so they share indexes.
            C<ComboBox>("LicenseLanguage").SelectedIndex = C<ComboBox>("Language").SelectedIndex;
            // The default folder is Program Files\FXO; DetectInstallation may replace it with the
            // location of an installed related product.
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FXO");
            // In preview nothing is probed, so installed and blocked stay false and the wizard
            // opens on Welcome.
            if (!preview) DetectInstallation();
            C<TextBox>("Directory").Text = directory;
            // During an upgrade the folder is fixed to the existing location: the box is read-only
            // and Browse is disabled.
            C<TextBox>("Directory").IsReadOnly = upgrading;
            C<Button>("Browse").IsEnabled = !upgrading;
            // Maps the selected index back to a code and copies it to the license list, whose own
            // handler reloads the license text and clears acceptance.
            C<ComboBox>("Language").SelectionChanged += delegate {
                if (loading) return;
                SetupText.Current = SetupText.Codes[C<ComboBox>("Language").SelectedIndex];
                C<ComboBox>("LicenseLanguage").SelectedIndex = C<ComboBox>("Language").SelectedIndex;
                Refresh();
            };
            // Each license language change reloads the text and unchecks Accept, so acceptance
            // always refers to the text on screen.
            C<ComboBox>("LicenseLanguage").SelectionChanged += delegate { LoadLicense(); };
            C<CheckBox>("Accept").Checked += delegate { RefreshButtons(); };
            C<CheckBox>("Accept").Unchecked += delegate { RefreshButtons(); };
            C<Button>("Minimize").Click += delegate { Window.WindowState = WindowState.Minimized; };
            C<Button>("Close").Click += delegate { Window.Close(); };
            Window.Closing += OnClosing;
            C<Button>("Next").Click += delegate { Next(); };
            C<Button>("OpenInstalledApps").Click += delegate { OpenInstalledApps(); };
            // Returning to the window after the Settings list was opened rechecks with automatic
            // set, so a legacy install that is still present does not overwrite the status with
            // "remaining".
            Window.Activated += delegate {
                if (settingsOpened && blocked && blockReason == "nsis") RecheckLegacyInstallation(true);
            };
            // Back is visible only on Options and License; from License it returns to Maintenance
            // when a repair was started there.
            C<Button>("Back").Click += delegate {
                if (page == "Options") Show("Welcome");
                else if (page == "License") Show(installed ? "Maintenance" : "Options");
            };
            C<Button>("Browse").Click += delegate {
                using (var picker = new Forms.FolderBrowserDialog()) {
                    picker.Description = L("FXOのインストール先", "Choose the FXO installation folder");
                    picker.SelectedPath = C<TextBox>("Directory").Text;
                    if (picker.ShowDialog() == Forms.DialogResult.OK) C<TextBox>("Directory").Text = picker.SelectedPath;
                }
            };
            // Repair sets the operation and clears acceptance before License, so the License
            // page's Next starts a repair instead of an install.
            C<Button>("Repair").Click += delegate { operation = InstallOperation.Repair; C<CheckBox>("Accept").IsChecked = false; Show("License"); };
            // Removal skips the license page and starts as soon as the question, which defaults to
            // No, is answered Yes.
            C<Button>("Remove").Click += delegate {
                if (MessageBox.Show(Window, L("このPCからFXOをアンインストールしますか？\nアカウントの削除や有料プランの解約は行いません。", "Uninstall FXO from this PC?\nThis does not delete your account or cancel your subscription."), "FXO", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) { operation = InstallOperation.Remove; StartInstall(); }
            };
            C<Button>("OpenLog").Click += delegate { if (!string.IsNullOrEmpty(logPath) && File.Exists(logPath)) OpenFile(logPath); };
            // Escape goes through Window.Close, so during an install OnClosing turns it into a
            // cancel request.
            Window.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { Window.Close(); e.Handled = true; } };
            // From here on, language changes refresh the UI; the license is loaded once for the
            // index chosen above before the first page is shown.
            loading = false;
            LoadLicense();
            Show(installed && !blocked ? "Maintenance" : "Welcome");
            var bounds = SystemParameters.WorkArea;
            // If the work area is 900×700 and the minimum size is 980×680, fit = min(1, 876/980 ≈
            // 0.894, 676/680 ≈ 0.994) ≈ 0.894; when fit is 1 nothing changes.
            double fit = Math.Min(1, Math.Min((bounds.Width - 24) / Window.MinWidth, (bounds.Height - 24) / Window.MinHeight));
            if (!preview && fit < 1) {
                var content = (FrameworkElement)Window.Content;
                // The content keeps its full minimum size and the Viewbox scales it uniformly, so
                // the layout is drawn as designed and only shrunk.
                content.Width = Window.MinWidth; content.Height = Window.MinHeight;
                // Content is cleared first because the element can have only one logical parent
                // before it goes into the Viewbox.
                Window.Content = null;
                Window.Content = new Viewbox { Stretch = Stretch.Uniform, Child = content };
                Window.MinWidth *= fit; Window.MinHeight *= fit; Window.Width = Window.MinWidth; Window.Height = Window.MinHeight;
            }
        }

        /// <summary>
        /// Resets every detection result first, so a repeated call, as from
        /// RecheckLegacyInstallation, reflects only the current machine state.
        /// </summary>
        void DetectInstallation() {
            blocked = installed = upgrading = false;
            blockReason = null;
            existingVersion = "";
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FXO");
            for (uint i = 0;; i++) {
                // 39 characters hold a 38-character braced product GUID plus the terminator.
                var buffer = new StringBuilder(39);
                uint error = Msi.MsiEnumRelatedProducts(Metadata.UpgradeCode, 0, i, buffer);
                // 259 ends the enumeration; any other nonzero result throws and aborts detection.
                if (error == 259) break;
                if (error != 0) throw new InvalidOperationException("導入済みFXOの確認に失敗しました: " + error);
                // Related products whose state query does not return 5 are skipped.
                if (Msi.MsiQueryProductState(buffer.ToString()) != 5) continue;
                existingVersion = Msi.Info(buffer.ToString(), "VersionString");
                if (!Version.TryParse(existingVersion, out var existing) || !Version.TryParse(Metadata.Version, out var current)) throw new InvalidDataException("導入済みバージョンを確認できません。");
                // A higher installed version, or an equal version under another product code,
                // blocks setup with "newer"; for example 1.15.0 installed against 1.14.0 here
                // blocks.
                if (existing > current || (existing == current && !buffer.ToString().Equals(Metadata.ProductCode, StringComparison.OrdinalIgnoreCase))) { blocked = true; blockReason = "newer"; }
                // The same product code means this version is present and leads to Maintenance; a
                // lower version under another code means an upgrade.
                if (buffer.ToString().Equals(Metadata.ProductCode, StringComparison.OrdinalIgnoreCase)) installed = true;
                else if (existing < current) upgrading = true;
                var location = Msi.Info(buffer.ToString(), "InstallLocation");
                // The folder follows the last related product that reports an InstallLocation.
                if (!string.IsNullOrWhiteSpace(location)) directory = InstallSafety.DirectoryPath(location);
            }
            // Checks all four hive and view combinations; an old uninstall key with an
            // UninstallString in any of them sets "nsis", which replaces a "newer" reason set
            // above.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var legacy = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FXO"))
            if (legacy != null && legacy.GetValue("UninstallString") != null) {
                blocked = true;
                blockReason = "nsis";
            }
        }

        /// <summary>
        /// Acts only while blocked by the older installer and idle; a failed launch disarms the
        /// automatic recheck and shows the "open-error" message.
        /// </summary>
        void OpenInstalledApps() {
            if (!blocked || blockReason != "nsis" || busy || rechecking) return;
            if (preview) {
                migrationStatus = "preview";
                Refresh();
                return;
            }
            try {
                launchLocation("ms-settings:appsfeatures");
                settingsOpened = true;
                migrationStatus = "opened";
            }
            catch { settingsOpened = false; migrationStatus = "open-error"; }
            Refresh();
        }

        /// <summary>
        /// automatic is true for the Activated recheck and false for the Check again button.
        /// </summary>
        void RecheckLegacyInstallation(bool automatic) {
            if (!blocked || blockReason != "nsis" || busy || rechecking) return;
            if (preview) {
                migrationStatus = "preview";
                Refresh();
                return;
            }
            rechecking = true;
            try {
                // The probe resets and rebuilds every detection flag, so the folder controls are
                // refreshed the same way the constructor sets them.
                probeInstallation();
                C<TextBox>("Directory").Text = directory;
                C<TextBox>("Directory").IsReadOnly = upgrading;
                C<Button>("Browse").IsEnabled = !upgrading;
                if (blocked && blockReason == "nsis") { if (!automatic) migrationStatus = "remaining"; }
                else {
                    settingsOpened = false;
                    // "removed" is shown only when nothing blocks and nothing is installed; if the
                    // probe found the current product, the wizard goes to Maintenance with no
                    // message.
                    migrationStatus = blocked || installed ? "" : "removed";
                    operation = InstallOperation.Install;
                    C<CheckBox>("Accept").IsChecked = false;
                    Show(installed && !blocked ? "Maintenance" : "Welcome");
                }
            }
            catch {
                blocked = true;
                blockReason = "nsis";
                migrationStatus = "check-error";
            }
            finally {
                // Show inside the try refreshed while rechecking was still true; this final
                // Refresh re-enables the buttons.
                rechecking = false;
                Refresh();
            }
        }

        /// <summary>
        /// With no selection nothing loads; otherwise the Eula resource for that language code is
        /// read as UTF-8 and acceptance is cleared.
        /// </summary>
        void LoadLicense() {
            int selected = C<ComboBox>("LicenseLanguage").SelectedIndex;
            if (selected < 0) return;
            using (var reader = new StreamReader(Resource("Eula." + SetupText.Codes[selected]), Encoding.UTF8))
                C<TextBox>("LicenseText").Text = reader.ReadToEnd();
            C<CheckBox>("Accept").IsChecked = false;
        }

        /// <summary>
        /// Only the grid named by page stays visible; a name outside pages would collapse all of
        /// them.
        /// </summary>
        void Show(string name) {
            page = name;
            foreach (var item in pages) C<Grid>(item).Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;
            Refresh();
            var host = C<Grid>("PageHost");
            // Animates only when the system allows client area animation and high contrast is off:
            // a 220 ms fade in and a 9 pixel ease-out slide upward.
            if (!preview && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast) {
                host.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
                var transform = new TranslateTransform();
                host.RenderTransform = transform;
                transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(9, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        /// <summary>
        /// Rebuilds all text and automation names in the current language, so it is safe to call
        /// after any state change.
        /// </summary>
        void Refresh() {
            // Chooses a font family for the language code, with Segoe UI as fallback.
            Window.FontFamily = new FontFamily(SetupText.Current == "ja" ? "Yu Gothic UI, Segoe UI" : SetupText.Current == "zh" ? "Microsoft YaHei UI, Segoe UI" : SetupText.Current == "zh-TW" ? "Microsoft JhengHei UI, Segoe UI" : SetupText.Current == "ko" ? "Malgun Gothic, Segoe UI" : "Segoe UI");
            AutomationProperties.SetName(C<ComboBox>("Language"), L("表示言語", "Display language"));
            AutomationProperties.SetName(C<Button>("Minimize"), L("最小化", "Minimize"));
            AutomationProperties.SetName(C<Button>("Close"), L("閉じる", "Close"));
            AutomationProperties.SetName(C<TextBox>("Directory"), L("インストール先", "Installation folder"));
            AutomationProperties.SetName(C<ComboBox>("LicenseLanguage"), L("使用許諾の言語", "License language"));
            AutomationProperties.SetName(C<TextBox>("LicenseText"), L("使用許諾契約書", "License agreement"));
            Window.Title = L("FXO — セットアップ", "FXO — Setup");
            Text("WelcomeTitle", "制作の次の一歩を。", "Your next step in creating.");
            Text("WelcomeBody", "FXOを、このPCへ。\n準備ができたら、はじめましょう。", "Bring FXO to this PC.\nLet's get you set up.");
            C<TextBlock>("WelcomeVersion").Text = SetupText.F("バージョン {0} · Windows 10 / 11 · x64", "Version {0} · Windows 10 / 11 · x64", Metadata.Version);
            Text("HeroLabel", "あなたの制作に、FXOを。", "Make room for FXO.");
            Text("HeroBody", "GTA V / FiveM 向け\n制作ツール", "Creation tools for\nGTA V / FiveM");
            Text("OptionsEyebrow", "セットアップ", "SETUP");
            Text("OptionsTitle", upgrading ? "FXOを、新しいバージョンへ。" : "使い始める準備を。", upgrading ? "Bring FXO up to date." : "A place to get started.");
            Text("OptionsBody", "このPCのすべてのユーザーが利用できるようにインストールします。", "Install FXO for everyone who uses this PC.");
            Text("DirectoryLabel", "インストール先", "Installation folder");
            Button("Browse", "変更", "Change");
            // Rounds up to whole MiB: 150,000,000 bytes / 1,048,576 ≈ 143.05, shown as 144 MB.
            double mb = Math.Ceiling(Metadata.InstalledBytes / 1048576.0);
            C<TextBlock>("Storage").Text = SetupText.F("アプリ本体 約 {0} MB · 一時ファイル用に追加の空き容量が必要です。", "App files: about {0} MB · Additional free space is needed for temporary files.", mb);
            Text("OptionsNote", "続けると使用許諾契約を確認できます。\nインストール時には、Windowsから管理者の許可を求められることがあります。\nWebView2が未導入の場合は、インターネット接続が必要です。", "Next, review the license agreement.\nWindows may ask for administrator permission during installation.\nAn internet connection is needed if WebView2 is not installed.");
            Text("LicenseTitle", "ご利用の前に。", "Before you begin.");
            Text("LicenseBody", "使用許諾契約をご確認ください。", "Please review the license agreement.");
            Text("AcceptText", "使用許諾契約の内容を確認し、同意します。", "I have read and accept the license agreement.");
            Text("ProgressTitle", operation == InstallOperation.Remove ? "FXOを削除しています。" : operation == InstallOperation.Repair ? "FXOを整えています。" : "もうすぐ、使い始められます。", operation == InstallOperation.Remove ? "Removing FXO." : operation == InstallOperation.Repair ? "Getting FXO back in shape." : "Making space for your next idea.");
            Text("ProgressBody", "Windows Installerが処理しています。\n完了するまで、この画面を開いたままにしてください。", "Windows Installer is working.\nKeep this window open until it finishes.");
            Text("MaintenanceTitle", "FXOは、このPCにあります。", "FXO is already here.");
            C<TextBlock>("MaintenanceBody").Text = SetupText.F("バージョン {0} がインストールされています。\n動作に問題がある場合は、アプリのファイルを修復できます。", "Version {0} is installed.\nIf something isn't working, you can repair the app files.", Metadata.Version);
            Button("Repair", "FXOを修復", "Repair FXO");
            Button("Remove", "アンインストール", "Uninstall");
            Button("OpenLog", "ログを開く", "Open log");
            Text("Footer", preview ? "デザイン確認用 · インストールは行いません" : "telmelio · SolvaTec", preview ? "Design preview · No installation will run" : "SolvaTec");
            C<TextBlock>("Wordmark").Visibility = blocked ? Visibility.Collapsed : Visibility.Visible;
            C<TextBlock>("WelcomeVersion").Visibility = blocked ? Visibility.Collapsed : Visibility.Visible;
            C<StackPanel>("LegacyActions").Visibility = blocked && blockReason == "nsis" ? Visibility.Visible : Visibility.Collapsed;
            C<Button>("OpenInstalledApps").IsEnabled = !rechecking;
            Button("OpenInstalledApps", "アプリの一覧を開く", "Open installed apps");
            // An empty status hides the line; a status without a case below keeps the previous
            // text.
            C<TextBlock>("MigrationStatus").Visibility = migrationStatus == "" ? Visibility.Collapsed : Visibility.Visible;
            switch (migrationStatus) {
                case "opened":
                    Text("MigrationStatus", "一覧で「FXO」を検索してください。削除後、この画面に戻ると確認します。", "Search for FXO in the app list. Return here after uninstalling to check again.");
                    break;
                case "remaining":
                    Text("MigrationStatus", "旧形式のFXOがまだ見つかります。削除が終わったら、もう一度確認してください。", "FXO from the previous installer is still present. Finish uninstalling, then check again.");
                    break;
                case "removed":
                    Text("MigrationStatus", "旧形式のFXOの削除を確認しました。続けてセットアップできます。", "The previous installation has been removed. You can continue setup.");
                    break;
                case "open-error":
                    Text("MigrationStatus", "一覧を開けませんでした。Windowsの「設定」→「アプリ」からFXOを削除し、再確認してください。", "The app list couldn't open. Go to Windows Settings > Apps, uninstall FXO, then check again.");
                    break;
                case "check-error":
                    Text("MigrationStatus", "導入状況を確認できませんでした。しばらく待ってから、もう一度確認してください。", "Couldn't check the installation. Wait a moment, then check again.");
                    break;
                case "preview":
                    Text("MigrationStatus", "デザイン確認用です。Windowsの設定や導入状況の確認は実行しません。", "Design preview only. Windows Settings and installation checks will not run.");
                    break;
            }
            // Runs after the default Welcome text is set, so while blocked it replaces the title
            // and body.
            if (blocked) {
                Text("WelcomeTitle", blockReason == "nsis" ? "既存のFXOを確認しました。" : "新しいFXOが導入済みです。", blockReason == "nsis" ? "An earlier installer was used." : "A newer FXO is already installed.");
                C<TextBlock>("WelcomeBody").Text = blockReason == "nsis" ? L("旧形式のFXOがあります。アプリの一覧で「FXO」を検索し、アンインストールしてください。\n削除後、この画面でセットアップを続けられます。", "Find FXO in the Windows app list and uninstall the previous installation.\nThen return here to continue setup.") : SetupText.F("導入済みのバージョン: {0}\n上書きせずにセットアップを終了します。", "Installed version: {0}\nSetup will close without replacing it.", existingVersion);
            }
            if (page == "Complete") RefreshResult();
            RefreshButtons();
        }

        /// <summary>
        /// Later checks override earlier ones: Progress and Complete win over the legacy Check
        /// again, which wins over Close for blocked or Maintenance, which wins over the License
        /// label.
        /// </summary>
        void RefreshButtons() {
            Button("Back", "戻る", "Back");
            C<Button>("Back").Visibility = page == "Options" || page == "License" ? Visibility.Visible : Visibility.Collapsed;
            Button("Next", "続ける", "Continue");
            C<Button>("Next").IsEnabled = true;
            C<Button>("Next").IsDefault = page != "Progress";
            C<ComboBox>("Language").IsEnabled = !busy;
            if (page == "License") {
                Button("Next", operation == InstallOperation.Repair ? "同意して修復" : "同意してインストール", operation == InstallOperation.Repair ? "Accept and repair" : "Accept and install");
                // On License, Next stays disabled until Accept is checked.
                C<Button>("Next").IsEnabled = C<CheckBox>("Accept").IsChecked == true;
            }
            if (page == "Maintenance" || blocked) Button("Next", "閉じる", "Close");
            if (blocked && blockReason == "nsis") {
                Button("Next", "削除後に再確認", "Check again");
                C<Button>("Next").IsEnabled = !rechecking;
            }
            if (page == "Progress") {
                Button("Next", engine != null && engine.CancelRequested ? "取り消しています…" : "キャンセル", engine != null && engine.CancelRequested ? "Cancelling…" : "Cancel");
                // Cancel is allowed only while the engine reports it can cancel and no request is
                // pending.
                C<Button>("Next").IsEnabled = engine != null && engine.CanCancel && !engine.CancelRequested;
            }
            if (page == "Complete") Button("Next", CanLaunch ? "FXOを開く" : "閉じる", CanLaunch ? "Open FXO" : "Close");
        }

        /// <summary>
        /// Launching is offered only after a successful install or repair that needs no restart.
        /// </summary>
        bool CanLaunch { get { return result != null && result.Success && !result.RestartRequired && operation != InstallOperation.Remove; } }

        void RefreshResult() {
            if (result == null) return;
            if (result.Success) {
                Text("CompleteTitle", operation == InstallOperation.Remove ? "FXOを削除しました。" : result.RestartRequired ? "あと一歩で、準備完了。" : "準備ができました。", operation == InstallOperation.Remove ? "FXO has been removed." : result.RestartRequired ? "One last step." : "You're all set.");
                Text("CompleteBody", operation == InstallOperation.Remove ? "このPCからアプリをアンインストールしました。\nアカウントや有料プランの契約はそのままです。" : result.RestartRequired ? "セットアップを完了するため、Windowsを再起動してください。\nこの画面から自動的に再起動することはありません。" : "FXOで、制作をはじめましょう。\nアカウントへのログインは、アプリを開いてから行えます。", operation == InstallOperation.Remove ? "The app is no longer installed on this PC.\nYour account and subscription are unchanged." : result.RestartRequired ? "Restart Windows to finish setup.\nSetup will not restart your PC automatically." : "Your next project starts here.\nOpen FXO to sign in to your account.");
            } else {
                Text("CompleteTitle", result.Cancelled ? "セットアップを中止しました。" : "完了できませんでした。", result.Cancelled ? "Setup was cancelled." : "Setup couldn't finish.");
                string ja = result.Cancelled ? "Windows Installerによる取り消し処理が終了しました。\nもう一度実行するには、セットアップを開き直してください。" : result.Code == 1618 ? "別のインストールが実行中です。完了後に、もう一度お試しください。" : "FXOを閉じ、空き容量や管理者の許可を確認してから、もう一度お試しください。";
                string en = result.Cancelled ? "Windows Installer has finished cancelling.\nReopen setup to try again." : result.Code == 1618 ? "Another installation is running. Wait for it to finish and try again." : "Close FXO, check free space and administrator permissions, then try again.";
                Text("CompleteBody", ja, en);
            }
            // Failures show the exit code and at most 240 characters of detail.
            C<TextBlock>("CompleteDetail").Text = result.Success ? "FXO " + Metadata.Version : L("終了コード: ", "Exit code: ") + result.Code + "\n" + Limit(result.Detail, 240);
            C<Button>("OpenLog").Visibility = !string.IsNullOrEmpty(logPath) && File.Exists(logPath) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A 300-character detail becomes its first 240 characters plus "…", 241 in all; null or
        /// empty gives "".
        /// </summary>
        static string Limit(string value, int length) { return string.IsNullOrEmpty(value) ? "" : value.Length <= length ? value : value.Substring(0, length) + "…"; }

        void Next() {
            // The checks run in order: a legacy block makes Next a recheck, any other block or
            // Maintenance makes it close.
            if (blocked && blockReason == "nsis") { RecheckLegacyInstallation(false); return; }
            if (blocked || page == "Maintenance") { Window.Close(); return; }
            if (page == "Welcome") Show("Options");
            else if (page == "Options") {
                try {
                    // Any validation error, including one from InstallSafety, is shown as a notice
                    // and the wizard stays on Options.
                    directory = InstallSafety.DirectoryPath(C<TextBox>("Directory").Text);
                    var drive = new DriveInfo(Path.GetPathRoot(directory));
                    if (!drive.IsReady || drive.DriveType == DriveType.Network) throw new IOException(L("利用可能なローカルドライブを選んでください。", "Choose an available local drive."));
                    // The drive must have at least this fixed number of free bytes.
                    if (drive.AvailableFreeSpace < 229257260L) throw new IOException(L("インストールに必要な空き容量が足りません。", "There isn't enough free space to install FXO."));
                    C<TextBox>("Directory").Text = directory;
                    Show("License");
                }
                catch (Exception ex) { Notice(ex.Message); }
            } else if (page == "License") {
                if (C<CheckBox>("Accept").IsChecked == true) StartInstall();
            } else if (page == "Progress") Cancel();
            else if (page == "Complete") {
                if (CanLaunch && !preview) {
                    try {
                        // Prefers the location recorded by Windows Installer and falls back to the
                        // chosen folder.
                        var location = Msi.Info(Metadata.ProductCode, "InstallLocation");
                        if (string.IsNullOrEmpty(location)) location = directory;
                        string program = Path.Combine(InstallSafety.DirectoryPath(location), "fxo-desktop.exe");
                        if (!File.Exists(program)) throw new FileNotFoundException(L("スタートメニューからFXOを開いてください。", "Please open FXO from the Start menu."));
                        OpenFile(program);
                    }
                    catch (Exception ex) { Notice(ex.Message); }
                }
                // The window closes even when the launch failed or was not offered.
                Window.Close();
            }
        }

        void Notice(string message) { MessageBox.Show(Window, message, "FXO", MessageBoxButton.OK, MessageBoxImage.Information); }

        /// <summary>
        /// Launch failures become a notice instead of an exception.
        /// </summary>
        void OpenFile(string path) { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception ex) { Notice(ex.Message); } }

        /// <summary>
        /// While busy the window cannot close; closing becomes a cancel request and the window
        /// stays until the task ends.
        /// </summary>
        void OnClosing(object sender, CancelEventArgs e) { if (busy) { e.Cancel = true; Cancel(); } }

        void Cancel() {
            if (engine == null || !engine.CanCancel || engine.CancelRequested) return;
            if (MessageBox.Show(Window, L("セットアップをキャンセルしますか？\nWindows Installerの取り消し処理が完了するまでお待ちください。", "Cancel setup?\nPlease wait for Windows Installer to finish rolling back."), "FXO", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The flag is read by the install task before engine.Run and by the progress labels.
            engine.CancelRequested = true;
            RefreshButtons();
        }

        async void StartInstall() {
            // Exits while an install is running, while setup is blocked, and in preview.
            if (busy || blocked) return;
            if (preview) { Notice(L("デザイン確認用です。インストール処理は実行しません。", "This is a design preview. No installation will run.")); return; }
            foreach (string running in new[] { "fxo-desktop", "fxo" }) {
                // The Process objects are only counted, then disposed; a running fxo-desktop or
                // fxo stops setup with a notice.
                var processes = Process.GetProcessesByName(running); bool found = processes.Length != 0;
                foreach (var item in processes) item.Dispose();
                if (found) { Notice(L("FXOとCLIを閉じてから、もう一度お試しください。", "Close FXO and its CLI, then try again.")); return; }
            }
            // busy and engine are set before Show, so RefreshButtons sees an install in progress.
            busy = true;
            engine = new MsiEngine();
            C<ProgressBar>("ProgressBar").IsIndeterminate = true;
            Text("ProgressAction", "インストールデータを確認しています…", "Verifying installation data…");
            C<TextBlock>("ProgressPercent").Text = "";
            Show("Progress");
            // The window handle is read here on the UI thread and passed to the background task as
            // the owner.
            IntPtr owner = new WindowInteropHelper(Window).Handle;
            DateTime last = DateTime.MinValue;
            engine.OnProgress = delegate(int percent, bool indeterminate, bool canCancel, string action) {
                // Drops callbacks that arrive within 100 ms of the last accepted one.
                if ((DateTime.UtcNow - last).TotalMilliseconds < 100) return;
                last = DateTime.UtcNow;
                Window.Dispatcher.BeginInvoke(new Action(delegate {
                    // Updates that arrive after busy is cleared are ignored so they cannot change
                    // the Complete page.
                    if (!busy) return;
                    C<ProgressBar>("ProgressBar").IsIndeterminate = indeterminate;
                    C<ProgressBar>("ProgressBar").Value = percent;
                    C<TextBlock>("ProgressPercent").Text = indeterminate ? "" : percent + "%";
                    Text("ProgressAction", "Windows Installerが処理しています。", "Windows Installer is processing the request.");
                    RefreshButtons();
                }));
            };
            Func<InstallResult> install = delegate {
                // Each run extracts into a new GUID folder under
                // LocalApplicationData\SolvaTec\FXO\Setup; the log is written next to it with a
                // timestamp and eight random hex characters so it survives cleanup.
                string parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvaTec", "FXO", "Setup");
                InstallSafety.DirectoryPath(parent); Directory.CreateDirectory(parent);
                string work = Path.Combine(parent, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work); InstallSafety.DirectoryPath(work);
                string msi = Path.Combine(work, "FXO.msi");
                logPath = Path.Combine(parent, "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
                try {
                    using (var packaged = Resource("Payload.msi"))
                    using (var file = new FileStream(msi, FileMode.CreateNew, FileAccess.Write, FileShare.None)) packaged.CopyTo(file);
                    // The extracted package must match its exact embedded length.
                    if (new FileInfo(msi).Length != Metadata.PackageBytes) throw new InvalidDataException(SetupText.T("インストールデータのサイズが一致しません。", "The installation data size does not match."));
                    // A cancel requested before this point returns 1602 without running Windows
                    // Installer.
                    return engine.CancelRequested ? new InstallResult { Code = 1602 } : engine.Run(msi, Metadata.Sha256, Metadata.ProductCode, directory, operation, logPath, owner);
                }
                finally {
                    // Deletes the package and the now-empty work folder; IO and permission errors
                    // are ignored so cleanup never replaces the install result.
                    try { if (File.Exists(msi)) File.Delete(msi); Directory.Delete(work, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            };
            // An exception from the task becomes code 1603 with its message, and busy is cleared
            // before the Complete page is shown.
            try { result = await Task.Run(install); }
            catch (Exception e) { result = new InstallResult { Code = 1603, Detail = e.Message }; }
            finally { busy = false; }
            Show("Complete");
        }

        /// <summary>
        /// Each language code and each of the 15 states is laid out at 980×680 and 840×620 and
        /// saved at 1x and 2x, as files named like code-state-width-scalex.png.
        /// </summary>
        public void Render(string output) {
            Directory.CreateDirectory(output);
            var root = (FrameworkElement)Window.Content;
            var report = new StringBuilder();
            foreach (var language in SetupText.Codes) {
                // Changing the combo with loading false runs the language handler, which sets
                // SetupText.Current and refreshes the text.
                C<ComboBox>("Language").SelectedIndex = Array.IndexOf(SetupText.Codes, language);
                C<ComboBox>("LicenseLanguage").SelectedIndex = Array.IndexOf(SetupText.Codes, language);
                foreach (var state in new[] { "Welcome", "Options", "License", "Progress", "Complete", "Maintenance", "Error", "Cancelled", "Reboot", "PreviousInstaller", "NewerVersion", "LegacyRemaining", "LegacyRemoved", "LegacyOpenError", "LegacyCheckError" }) {
                    bool nsis = state == "PreviousInstaller" || state == "LegacyRemaining" || state == "LegacyOpenError" || state == "LegacyCheckError";
                    // Fields are set directly, so no probing, Windows Installer or Settings launch
                    // takes place.
                    blocked = nsis || state == "NewerVersion"; blockReason = nsis ? "nsis" : "newer"; existingVersion = "1.15.0";
                    migrationStatus = state == "LegacyRemaining" ? "remaining" : state == "LegacyRemoved" ? "removed" : state == "LegacyOpenError" ? "open-error" : state == "LegacyCheckError" ? "check-error" : "";
                    // Error, Cancelled and Reboot map to 1603, 1602 and 3010; every other state
                    // gets 0.
                    result = new InstallResult { Code = state == "Error" ? 1603u : state == "Cancelled" ? 1602u : state == "Reboot" ? 3010u : 0u, Detail = state == "Error" ? L("インストール処理が完了していません。ログを確認してください。", "Installation did not complete. Please check the log.") : "" };
                    // Blocked states and LegacyRemoved render on Welcome, result states on
                    // Complete, and the rest on the page with their own name.
                    Show(blocked || state == "LegacyRemoved" ? "Welcome" : state == "Error" || state == "Cancelled" || state == "Reboot" ? "Complete" : state);
                    C<ProgressBar>("ProgressBar").IsIndeterminate = false;
                    C<ProgressBar>("ProgressBar").Value = 64;
                    C<TextBlock>("ProgressPercent").Text = "64%";
                    Text("ProgressAction", "アプリのファイルを配置しています", "Copying app files");
                    foreach (int width in new[] { 980, 840 }) {
                        int height = width == 980 ? 680 : 620;
                        root.Measure(new Size(width, height));
                        root.Arrange(new Rect(0, 0, width, height));
                        root.UpdateLayout();
                        string name = language + "-" + state.ToLowerInvariant() + "-" + width;
                        foreach (int scale in new[] { 1, 2 }) {
                            // Doubling both the pixel size and the DPI renders the same layout at
                            // twice the resolution.
                            var bitmap = new RenderTargetBitmap(width * scale, height * scale, 96.0 * scale, 96.0 * scale, PixelFormats.Pbgra32);
                            bitmap.Render(root);
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap));
                            using (var stream = File.Create(Path.Combine(output, name + "-" + scale + "x.png"))) encoder.Save(stream);
                        }
                        foreach (var item in new[] { "Next", "Back", "Repair", "Remove", "Browse", "OpenInstalledApps" }) {
                            var button = C<Button>(item);
                            if (!Shown(button)) continue;
                            // Each visible button must have a width and be at least 44 pixels
                            // tall, and it must lie within the render area with one pixel of
                            // tolerance, or the render throws.
                            if (button.ActualWidth <= 0 || button.ActualHeight < 44) throw new InvalidDataException("ボタンのサイズが不足しています: " + name + "/" + item);
                            var bounds = button.TransformToAncestor(root).TransformBounds(new Rect(button.RenderSize));
                            if (bounds.Left < -1 || bounds.Top < -1 || bounds.Right > width + 1 || bounds.Bottom > height + 1) throw new InvalidDataException("ボタンが画面外にあります: " + name + "/" + item);
                        }
                        report.AppendLine(name + ": 描画成功 " + width + "x" + height);
                    }
                }
            }
            File.WriteAllText(Path.Combine(output, "render-report.txt"), report.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// An element counts as shown only if it and every visual ancestor is Visible.
        /// </summary>
        static bool Shown(FrameworkElement element) {
            for (DependencyObject node = element; node != null; node = VisualTreeHelper.GetParent(node))
                if (node is UIElement ui && ui.Visibility != Visibility.Visible) return false;
            return true;
        }
    }
}
