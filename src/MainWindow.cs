using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

using VelbeTo.Core;

namespace VelbeTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The game folder is the launcher's own base directory; patching, settings, the game
        /// executable, config.exe and the folder button all resolve against it.
        /// </summary>
        private readonly string _gameDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Replaced on every RunPatch call; Window_Closing cancels whichever source is current,
        /// which ends an in-flight patch through OperationCanceledException.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Kept after the run so StartButton_Click can read the remote run path and a self-update
        /// can read NewLauncherPath.
        /// </summary>
        private Patcher _patcher;
        /// <summary>
        /// True only while RunPatch is awaiting; RepairButton_Click checks it so a repair cannot
        /// start on top of a running patch.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Null or empty makes FeaturedButton switch to the notes view instead of opening a link.
        /// </summary>
        private string _featuredLink;
        /// <summary>
        /// Null until LoadSettingsUi reads the config successfully; SaveButton_Click does nothing
        /// while it is null.
        /// </summary>
        private GameSettings _settings;

        /// <summary>
        /// Background images loaded from the Assets pack folder; the count also sets how many
        /// indicator dots are drawn.
        /// </summary>
        private static readonly string[] Slides =
        {
            "arkaplan1.jpg", "arkaplan2.jpg", "arkaplan3.jpg", "arkaplan4.jpg", "arkaplan5.jpg"
        };
        private static readonly TimeSpan SlideInterval = TimeSpan.FromSeconds(7);
        private static readonly TimeSpan SlideFade = TimeSpan.FromSeconds(1.2);
        /// <summary>
        /// Ticks every SlideInterval to advance the slideshow; it is only started when there are at
        /// least two slides.
        /// </summary>
        private readonly DispatcherTimer _slideTimer = new DispatcherTimer();
        private int _slideIndex;
        /// <summary>
        /// True means layer A is the visible one, so the next image goes into layer B.
        /// </summary>
        private bool _slideAOnTop = true;

        private enum View { Home, Notes, Settings }

        public MainWindow()
        {
            InitializeComponent();
            VersionText.Text = "v" + typeof(MainWindow).Assembly.GetName().Version.ToString(3);
            // Runs before news arrives, so buttons reflect whatever News.Links holds at
            // construction plus the fallbacks; LoadNews calls it again after loading.
            ApplyLinks();
        }

        /// <summary>
        /// Returns the link stored under key, or the fallback when the key is absent; an empty
        /// fallback lets a button stay hidden until a link is supplied.
        /// </summary>
        private static string Link(string key, string fallback)
        {
            return News.Links.TryGetValue(key, out string value) ? value : fallback;
        }

        /// <summary>Üst çubuktaki bağlantı düğmelerinden bağlantısı boş olanları gizler.</summary>
        private void ApplyLinks()
        {
            // Each button is hidden only when its resolved link is null or empty, so with a
            // non-empty fallback the button stays visible even without a server link.
            SiteButton.Visibility = string.IsNullOrEmpty(Link("site", "https://portal.example")) ? Visibility.Collapsed : Visibility.Visible;
            YoutubeButton.Visibility = string.IsNullOrEmpty(Link("youtube", "https://portal.example")) ? Visibility.Collapsed : Visibility.Visible;
            InstagramButton.Visibility = string.IsNullOrEmpty(Link("instagram", "https://portal.example")) ? Visibility.Collapsed : Visibility.Visible;
            FacebookButton.Visibility = string.IsNullOrEmpty(Link("facebook", "https://portal.example")) ? Visibility.Collapsed : Visibility.Visible;
            DiscordButton.Visibility = string.IsNullOrEmpty(Link("discord", "https://portal.example")) ? Visibility.Collapsed : Visibility.Visible;
            // TikTok has an empty fallback, so this button only appears once News.Links holds a
            // non-empty "tiktok" entry.
            TiktokButton.Visibility = string.IsNullOrEmpty(Link("tiktok", "")) ? Visibility.Collapsed : Visibility.Visible;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint mode);

        /// <summary>
        /// Runs once the native window handle exists, which WindowInteropHelper needs before a DWM
        /// attribute can be set.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Any failure, including the DLL call itself throwing, is swallowed, leaving the
            // default window corners.
            try
            {
                int pref = 2; // round
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref pref, 4);
            }
            catch { }
        }

        /// <summary>
        /// Order matters little for the UI, but RunPatch is fired last so slides and news start
        /// before the patch work begins; LoadNews and RunPatch are async void and run concurrently.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Write("pencere acildi");
            StartSlides();
            LoadNews();
            RunPatch(false);
        }

        private void StartSlides()
        {
            // Gösterge noktaları: her slayt için bir tane
            for (int i = 0; i < Slides.Length; i++)
                SlideDots.Items.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 7, Height = 7,
                    Margin = new Thickness(4, 0, 0, 0)
                });
            // The first image goes into layer A, which matches the initial _slideAOnTop value of
            // true.
            ShowSlide(SlideA, SlideABlur, SlideAFront, 0);
            UpdateDots();

            // With zero or one slide there is nothing to rotate, so the timer is left stopped.
            if (Slides.Length < 2) return;
            _slideTimer.Interval = SlideInterval;
            _slideTimer.Tick += (s, e) => NextSlide();
            _slideTimer.Start();
        }

        private void NextSlide()
        {
            // Wraps around, so after the last of five slides (index 4) the index returns to 0.
            _slideIndex = (_slideIndex + 1) % Slides.Length;
            // showing is the layer about to fade in (the one currently hidden) and hidden is the
            // visible one about to fade out; the names describe their state after the swap.
            Grid showing = _slideAOnTop ? SlideB : SlideA;
            Grid hidden = _slideAOnTop ? SlideA : SlideB;
            // The new image is loaded into the incoming layer before its fade starts, so the
            // visible layer keeps its old picture until it has faded out.
            if (_slideAOnTop)
                ShowSlide(SlideB, SlideBBlur, SlideBFront, _slideIndex);
            else
                ShowSlide(SlideA, SlideABlur, SlideAFront, _slideIndex);

            showing.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, SlideFade));
            hidden.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0, SlideFade));
            // Flipping the flag after both animations start makes the next tick load into the
            // layer that just faded out.
            _slideAOnTop = !_slideAOnTop;
            UpdateDots();
        }

        /// <summary>
        /// Both the blurred and the sharp image of a layer share one bitmap, so they always show
        /// the same slide.
        /// </summary>
        private static void ShowSlide(Grid layer, System.Windows.Controls.Image blur, System.Windows.Controls.Image front, int index)
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,,/Assets/" + Slides[index]);
                // OnLoad decodes the image fully during EndInit, and Freeze makes it read-only so
                // it can be shared by the two Image controls.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                blur.Source = bmp;
                front.Source = bmp;
            }
            catch (Exception ex)
            {
                Log.Write("arka plan yuklenemedi: {0}: {1}", Slides[index], ex.Message);
            }
        }

        private void UpdateDots()
        {
            // The dot at _slideIndex gets the Accent resource brush and every other dot a
            // translucent white, so exactly one dot is highlighted.
            for (int i = 0; i < SlideDots.Items.Count; i++)
                ((System.Windows.Shapes.Ellipse)SlideDots.Items[i]).Fill =
                    i == _slideIndex
                        ? (Brush)FindResource("Accent")
                        : new SolidColorBrush(Color.FromArgb(0x66, 0xff, 0xff, 0xff));
        }

        // ---------------------------------------------------------------
        // Güncelleme
        // ---------------------------------------------------------------

        private async void RunPatch(bool fullCheck)
        {
            // The start button is shown but disabled while patching, and retry and log link are
            // hidden until a failure reveals them again.
            _busy = true;
            RetryButton.Visibility = Visibility.Collapsed;
            LogLink.Visibility = Visibility.Collapsed;
            StartButton.Visibility = Visibility.Visible;
            StartButton.IsEnabled = false;
            StartLabel.Text = fullCheck ? "ONARILIYOR" : "GÜNCELLENİYOR";
            RepairButton.IsEnabled = false;
            RepairButton2.IsEnabled = false;

            // A new token source per run; the previous one is not reused, so cancelling only
            // affects the current patch.
            _cts = new CancellationTokenSource();
            // Progress<T> created here on the UI thread posts each PatchStatus back to that
            // thread, so ShowStatus can touch controls directly.
            _patcher = new Patcher(_gameDir, new Progress<PatchStatus>(ShowStatus), _cts.Token)
            {
                FullCheck = fullCheck
            };

            try
            {
                PatchResult result = await _patcher.RunAsync();

                // When the launcher itself was replaced, the new build is applied and the app
                // shuts down without ever enabling the start button.
                if (result == PatchResult.RestartForUpdate)
                {
                    StageText.Text = "Launcher güncellendi, yeniden başlatılıyor...";
                    SelfUpdate.ApplyAndRestart(_patcher.NewLauncherPath);
                    Application.Current.Shutdown();
                    return;
                }

                // Success path: bars and percent are forced to 100 regardless of the last progress
                // report, and the start button becomes usable.
                StageText.Text = "Oyun hazır";
                FileText.Text = "";
                SpeedText.Text = "";
                FileBar.Value = 100;
                TotalBar.Value = 100;
                PercentText.Text = "%100";
                StartLabel.Text = "OYUNU BAŞLAT";
                StartButton.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
                // Kapatıldı.
            }
            catch (GameRunningException gre)
            {
                // The message uses the count from the exception: a count of 1 gives "1 oyun açık",
                // a count of 3 gives "3 oyun açık".
                ShowBlocked("Yeni güncelleme var: önce açık oyunları kapatın",
                    (gre.Count == 1 ? "1 oyun açık" : gre.Count + " oyun açık") +
                    ". Kapattıktan sonra \"Tekrar Dene\"ye bas.");
            }
            catch (FileInUseException fie)
            {
                ShowBlocked("Güncelleme tamamlanamadı: dosya kullanımda",
                    fie.File + " başka bir program tarafından kullanılıyor. " +
                    "Oyunu kapatıp \"Tekrar Dene\"ye bas.");
            }
            catch (Exception ex)
            {
                // Only this generic branch logs the full exception and offers the log link;
                // newlines are flattened so the message fits on one line.
                Log.Write("HATA: {0}", ex);
                ShowBlocked("Güncelleme tamamlanamadı", ex.Message.Replace('\n', ' '));
                LogLink.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs after every outcome except the self-update return path, where the app is
                // already shutting down; repair is re-enabled whether the patch succeeded or
                // failed.
                _busy = false;
                RepairButton.IsEnabled = true;
                RepairButton2.IsEnabled = true;
            }
        }

        /// <summary>
        /// Puts the window into a state where the game cannot be launched; only the retry button or
        /// a repair can leave it.
        /// </summary>
        private void ShowBlocked(string stage, string detail)
        {
            StageText.Text = stage;
            FileText.Text = detail;
            SpeedText.Text = "";
            // OYUNU BAŞLAT gizlenir: önce güncellemeyi bitirmek şart.
            StartButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Visible;
        }

        private void LogLink_Click(object sender, RoutedEventArgs e)
        {
            Log.ShowInExplorer();
        }

        /// <summary>
        /// Applies one progress report to the stage, file name, both bars and the whole-number
        /// percent, then builds the speed and time line.
        /// </summary>
        private void ShowStatus(PatchStatus s)
        {
            StageText.Text = Turkce(s.Stage);
            FileText.Text = s.FileName ?? "";
            FileBar.Value = s.FilePercent;
            TotalBar.Value = s.TotalPercent;
            PercentText.Text = "%" + ((int)s.TotalPercent);

            // Hız ve kalan süre; ikisi de varsa aralarına ayraç konur
            string speed = FormatSpeed(s.BytesPerSecond);
            // If only one of the two strings is non-empty it is shown alone without the separator;
            // if both are empty the line is cleared.
            string left = FormatTimeLeft(s.SecondsLeft);
            SpeedText.Text = speed.Length > 0 && left.Length > 0
                ? speed + "  ·  " + left
                : speed + left;
        }

        /// <summary>
        /// Zero or negative speed gives an empty string; below 1 MiB/s it shows whole KB, so 512000
        /// gives "500 KB/s", and above that one decimal MB, so 3145728 gives "3.0 MB/s".
        /// </summary>
        private static string FormatSpeed(long bps)
        {
            if (bps <= 0) return "";
            if (bps < 1024 * 1024)
                return string.Format("{0:0} KB/s", bps / 1024.0);
            return string.Format("{0:0.0} MB/s", bps / 1048576.0);
        }

        /// <summary>
        /// Negative means unknown and gives an empty string; under 10 seconds gives a vague text.
        /// </summary>
        private static string FormatTimeLeft(long sec)
        {
            if (sec < 0) return "";
            if (sec < 10) return "birkaç saniye kaldı";
            // Rounds up to a multiple of five seconds: 23 gives (27 / 5) * 5 = 25, so "~25 sn
            // kaldı".
            if (sec < 60) return string.Format("~{0} sn kaldı", (sec + 4) / 5 * 5);
            // Rounds to the nearest minute: 150 seconds gives (180 / 60) = 3 minutes.
            if (sec < 3600) return string.Format("~{0} dk kaldı", (sec + 30) / 60);
            // Hours and leftover whole minutes: 3725 seconds gives 1 hour and 125 / 60 = 2
            // minutes.
            return string.Format("~{0} sa {1} dk kaldı", sec / 3600, (sec % 3600) / 60);
        }

        /// <summary>
        /// Swaps known stage texts written without Turkish letters for their accented forms;
        /// unknown texts pass through unchanged and null becomes empty.
        /// </summary>
        private static string Turkce(string s)
        {
            if (s == null) return "";
            return s.Replace("Sunucuya baglaniliyor", "Sunucuya bağlanılıyor")
                    .Replace("Indiriliyor", "İndiriliyor")
                    .Replace("Launcher guncelleniyor", "Launcher güncelleniyor")
                    .Replace("Oyun hazir", "Oyun hazır");
        }

        private async void LoadNews()
        {
            // A null result means loading failed and only the failure message is shown; the link
            // buttons are left as they were.
            var items = await News.LoadAsync();
            if (items == null)
            {
                NewsStatus.Text = "Duyurular yüklenemedi.";
                return;
            }
            ApplyLinks();
            NewsList.ItemsSource = items;
            // The status text is set for every successful load but is only visible when the list
            // is empty.
            NewsStatus.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NewsStatus.Text = "Henüz duyuru yok.";

            // Öne çıkan duyuru en üstteki - Genel Bakış'ta gösterilir.
            if (items.Count > 0)
            {
                // The first item in the list becomes the featured announcement on the overview
                // page.
                NewsItem first = items[0];
                FeaturedDate.Text = first.Date;
                FeaturedTitle.Text = first.Title;
                FeaturedText.Text = first.Text;
                _featuredLink = first.Link;
                // The button text follows HasLink while the click handler checks _featuredLink
                // itself; both come from the same item.
                FeaturedButton.Content = first.HasLink ? "Devamını Oku" : "Tüm Duyurular";
                FeaturedPanel.Visibility = Visibility.Visible;
            }
        }

        private void FeaturedButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_featuredLink))
                OpenUrl(_featuredLink);
            else
                NotesTab.IsChecked = true;   // bağlantısız duyuruya tıkla: Notlar görünümü
        }

        private void NewsLink_Click(object sender, RoutedEventArgs e)
        {
            // The link comes from the clicked button's Tag; a missing or non-string Tag becomes
            // null, which OpenUrl ignores.
            OpenUrl(((Button)sender).Tag as string);
        }

        // ---------------------------------------------------------------
        // Görünüm (Genel Bakış / Notlar / Ayarlar)
        // ---------------------------------------------------------------

        private void HomeNav_Checked(object sender, RoutedEventArgs e) { ShowView(View.Home); }
        /// <summary>
        /// Navigation buttons and the overview tabs are toggle buttons, and each one's Checked
        /// event lands in ShowView.
        /// </summary>
        private void NotesNav_Checked(object sender, RoutedEventArgs e) { ShowView(View.Notes); }
        private void SettingsNav_Checked(object sender, RoutedEventArgs e) { ShowView(View.Settings); }

        private void ShowView(View v)
        {
            // Checked events can arrive while the window is still being built, before these views
            // exist, so the call is ignored then.
            if (OverviewView == null || SettingsView == null) return;   // başlangıç sırası
            OverviewView.Visibility = v == View.Home ? Visibility.Visible : Visibility.Collapsed;
            NotesView.Visibility = v == View.Notes ? Visibility.Visible : Visibility.Collapsed;
            SettingsView.Visibility = v == View.Settings ? Visibility.Visible : Visibility.Collapsed;

            // Keeps both the side navigation and the overview tabs in step with the chosen view;
            // the settings view has no tab counterpart.
            SetChecked(HomeNav, v == View.Home);
            SetChecked(NotesNav, v == View.Notes);
            SetChecked(SettingsNav, v == View.Settings);
            SetChecked(OverviewTab, v == View.Home);
            SetChecked(NotesTab, v == View.Notes);

            // The config file is re-read every time the settings view is opened, discarding
            // unsaved edits from an earlier visit.
            if (v == View.Settings) LoadSettingsUi();
        }

        private static void SetChecked(ToggleButton b, bool value)
        {
            // Setting IsChecked raises Checked, which calls ShowView again; skipping unchanged
            // values stops that from repeating.
            if (b.IsChecked != value) b.IsChecked = value;   // gereksizse olayı yükseltme
        }

        // ---------------------------------------------------------------
        // Ayarlar (metin2.cfg)
        // ---------------------------------------------------------------

        private void LoadSettingsUi()
        {
            try
            {
                _settings = GameSettings.Load(_gameDir);
            }
            catch (Exception ex)
            {
                Log.Write("metin2.cfg okunamadi: {0}", ex.Message);
                SaveStatus.Text = "Ayar dosyası okunamadı.";
                return;
            }

            // A resolution not in the offered list is added at the front with the saved size, so
            // the combo can always show the current value.
            var resolutions = GameSettings.GetResolutionOptions();
            GameSettings.ResolutionOption current = resolutions.Find(
                r => r.Width == _settings.Width && r.Height == _settings.Height);
            if (current == null)
            {
                // Listede yoksa mevcut değeri yine de göster, kullanıcı özgürce geçebilsin
                current = new GameSettings.ResolutionOption { Width = _settings.Width, Height = _settings.Height };
                resolutions.Insert(0, current);
            }
            // The saved refresh rate is likewise added to that resolution's list if missing, so it
            // can be selected back.
            if (!current.Frequencies.Contains(_settings.Frequency))
                current.Frequencies.Insert(0, _settings.Frequency);

            ResolutionCombo.ItemsSource = resolutions;
            // Setting the selected resolution raises SelectionChanged, which fills the frequency
            // combo; only then can SelectFrequency find the saved rate.
            ResolutionCombo.SelectedItem = current;
            SelectFrequency(_settings.Frequency);

            WindowedCheck.IsChecked = _settings.Windowed;
            // The file holds music volume as a 0 to 1 fraction and the slider uses 0 to 100, so
            // 0.35 becomes 35.
            MusicSlider.Value = Math.Round(_settings.MusicVolume * 100);
            SoundSlider.Value = _settings.SoundVolume;

            // Levels map to four radio buttons: 0 to Shadow0, 1 or 2 to Shadow1, 3 or 4 to
            // Shadow3, and anything above 4 to Shadow5.
            int level = _settings.ShadowLevel;
            (level == 0 ? Shadow0 : level <= 2 ? Shadow1 : level <= 4 ? Shadow3 : Shadow5)
                .IsChecked = true;

            SaveStatus.Text = "Değişiklikler oyunu bir sonraki açışında geçerli olur.";
        }

        private void ResolutionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var resolution = ResolutionCombo.SelectedItem as GameSettings.ResolutionOption;
            if (resolution == null) return;

            // Remembers the refresh rate chosen before the change, or 0 when none was selected.
            int previous = FrequencyCombo.SelectedItem is GameSettings.FrequencyOption selected
                ? selected.Hz : 0;
            var freqs = new List<GameSettings.FrequencyOption>();
            foreach (int hz in resolution.Frequencies)
                freqs.Add(new GameSettings.FrequencyOption { Hz = hz });
            FrequencyCombo.ItemsSource = freqs;
            // Keeps that rate if the new resolution offers it, otherwise falls back to the first
            // offered rate.
            SelectFrequency(previous);
        }

        /// <summary>
        /// Selects the option matching hz, or the first option when no match exists; with an empty
        /// or unset list nothing changes.
        /// </summary>
        private void SelectFrequency(int hz)
        {
            var freqs = FrequencyCombo.ItemsSource as List<GameSettings.FrequencyOption>;
            if (freqs == null || freqs.Count == 0) return;
            FrequencyCombo.SelectedItem = freqs.Find(f => f.Hz == hz) ?? freqs[0];
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider events can fire while the window is still being built, before the value
            // labels exist.
            if (MusicValue == null || SoundValue == null) return;
            MusicValue.Text = "%" + (int)MusicSlider.Value;
            // The sound slider value is shown times 20, so a value of 3 reads "%60".
            SoundValue.Text = "%" + (int)(SoundSlider.Value * 20);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to save until the config was read successfully when the settings view was
            // opened.
            if (_settings == null) return;

            var resolution = ResolutionCombo.SelectedItem as GameSettings.ResolutionOption;
            var frequency = FrequencyCombo.SelectedItem as GameSettings.FrequencyOption;
            if (resolution != null)
            {
                _settings.Width = resolution.Width;
                _settings.Height = resolution.Height;
                // With a resolution but no selected frequency, the frequency is written as 0.
                _settings.Frequency = frequency != null ? frequency.Hz : 0;
            }
            _settings.Windowed = WindowedCheck.IsChecked == true;
            _settings.MusicVolume = MusicSlider.Value / 100.0;
            _settings.SoundVolume = (int)SoundSlider.Value;
            // Only the four values 0, 1, 3 and 5 are ever written, so a file value of 2 or 4
            // becomes 1 or 3 after one save.
            _settings.ShadowLevel = Shadow0.IsChecked == true ? 0
                : Shadow1.IsChecked == true ? 1 : Shadow3.IsChecked == true ? 3 : 5;

            try
            {
                _settings.Save();
                SaveStatus.Text = "Kaydedildi. Oyunu açtığında geçerli olur.";
            }
            catch (Exception ex)
            {
                Log.Write("metin2.cfg yazilamadi: {0}", ex);
                SaveStatus.Text = "Kaydedilemedi: " + ex.Message;
            }
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // The executable path comes from the remote data loaded by the last patch run,
            // relative to the game folder.
            string exe = Path.Combine(_gameDir, _patcher.Remote.RunPath);
            try
            {
                // Oyun hata modunu miras aldığından başlatırken varsayılan
                // hata modu (0) kurulur, ardından önceki mod geri yüklenir.
                uint previousMode = SetErrorMode(0);
                try
                {
                    // The game is started directly rather than through the shell, with the game
                    // folder as its working directory and a fixed launcher argument.
                    Process.Start(new ProcessStartInfo(exe, "--hm-launcher")
                    {
                        WorkingDirectory = _gameDir,
                        UseShellExecute = false
                    });
                }
                finally
                {
                    // Restored in finally so the launcher gets its previous error mode back even
                    // if the start throws.
                    SetErrorMode(previousMode);
                }
                Log.Write("oyun baslatildi: {0}", exe);
                // The launcher closes only after a successful start; on failure it stays open and
                // shows the error.
                Close();
            }
            catch (Exception ex)
            {
                Log.Write("oyun baslatilamadi: {0}", ex);
                MessageBox.Show(this, "Oyun başlatılamadı:\n" + ex.Message,
                    "Evtera", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            RunPatch(false);
        }

        /// <summary>Tam kontrolle tüm dosyaları yeniden doğrula.</summary>
        private void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a patch is running; the button is also disabled then, so this covers a
            // click from either path.
            if (_busy) return;
            Log.Write("dosya onarma baslatildi");
            RunPatch(true);
        }

        /// <summary>Oyun klasöründeki config.exe'yi açar.</summary>
        private void AdvancedSettings_Click(object sender, RoutedEventArgs e)
        {
            // Expected next to the launcher in the game folder; a missing file surfaces as the
            // warning box below.
            string config = Path.Combine(_gameDir, "config.exe");
            try
            {
                Process.Start(new ProcessStartInfo(config)
                {
                    WorkingDirectory = _gameDir,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ayarlar açılamadı:\n" + ex.Message,
                    "Evtera", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void FolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The folder path is quoted so explorer receives paths with spaces as one argument.
            Process.Start("explorer.exe", "\"" + _gameDir + "\"");
        }

        private void SiteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Link("site", "https://portal.example"));
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Link("kayit", "https://portal.example/register"));
        }

        private void YoutubeButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Link("youtube", "https://portal.example"));
        }

        private void InstagramButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Link("instagram", "https://portal.example"));
        }

        private void FacebookButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Link("facebook", "https://portal.example"));
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Link("discord", "https://portal.example"));
        }

        private void TiktokButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(Link("tiktok", ""));
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || (!url.StartsWith("https://") && !url.StartsWith("http://")))
                return;
            try
            {
                // UseShellExecute lets the system open the URL in the default browser; failures
                // are logged and otherwise ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Write("link acilamadi: {0}: {1}", url, ex.Message);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged by its title bar; the pressed check avoids
            // calling DragMove when the button is no longer held.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels the current patch, if any, so RunPatch ends through its
            // OperationCanceledException branch while the window closes.
            if (_cts != null)
                _cts.Cancel();
        }
    }
}
