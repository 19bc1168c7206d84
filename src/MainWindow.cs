/*
 * Builds the prompter window: a reader that scrolls the script, a hidden text box that covers it
 * for editing, and a bottom bar of buttons and sliders that write straight into the loaded
 * settings. Settings are loaded once in the constructor and changed in place while the window
 * runs. OnClosing saves them together with the reading offset and window bounds. Playback hooks
 * the per-frame rendering event and moves the reader by speed times elapsed time. When a smoke
 * folder is given, the window waits until it has both rendered and laid out the text, writes a
 * report and a picture there, and closes itself, with ExitCode set to 1 on failure.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CameraPrompter
{
    sealed class MainWindow : Window
    {
        /// <summary>
        /// Where settings are loaded from in the constructor and saved to in OnClosing.
        /// </summary>
        readonly string profile;
        /// <summary>
        /// Folder for the smoke report. When it is null the report is off and a load warning is
        /// shown as a message box instead.
        /// </summary>
        readonly string smoke;
        /// <summary>
        /// Set by Settings.Load when the profile could not be read. It is shown once after the
        /// first render, or written into the smoke report.
        /// </summary>
        readonly string warning;
        readonly Settings settings;
        readonly Reader reader = new Reader();
        readonly TextBox editor;
        readonly Button playButton, editButton, directionButton, topmostButton, updateButton;
        readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// laidOut is set after the first LayoutReady restores the reading place, and rendered
        /// after ContentRendered. The smoke run needs both, and either event can come last, so
        /// smokeStarted keeps it from starting twice.
        /// </summary>
        bool playing, laidOut, rendered, smokeStarted;

        /// <summary>
        /// Stays 0 unless Fail runs or saving settings fails while closing.
        /// </summary>
        public int ExitCode { get; private set; }

        public MainWindow(string profile, string smoke)
        {
            this.profile = profile;
            this.smoke = smoke;
            settings = Settings.Load(profile, out warning);
            Title = "Суфлёр";
            Icon = AppAssets.Icon;
            Background = Theme.Background;
            // Topmost is read back from the window itself when closing, so the toggle button only
            // has to change the window.
            Topmost = settings.Topmost;
            Width = settings.Width;
            Height = settings.Height;
            // -100000 is the default of a profile that has never been saved.
            if (settings.Left == -100000 || settings.Top == -100000)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            else
            {
                // Manual placement is needed for Left and Top to be used.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = settings.Left;
                Top = settings.Top;
            }

            var buttons = new WrapPanel();
            // The play button and the space key in the reader both toggle playback through
            // SetPlaying.
            playButton = Theme.MakeButton("Старт", "Начать или остановить прокрутку (пробел)",
                delegate { SetPlaying(!playing); }, true);
            buttons.Children.Add(playButton);
            buttons.Children.Add(Theme.MakeButton("В начало", "Вернуться к первой строке текста",
                delegate { reader.ScrollToCharacter(reader.FirstContentCharacter); }, false));
            editButton = Theme.MakeButton("Правка", "Изменить или вставить текст",
                delegate { if (editor.Visibility == Visibility.Visible) CloseEditor(); else OpenEditor(reader.TopCharacter); },
                false);
            buttons.Children.Add(editButton);
            directionButton = Theme.MakeButton("", "Направление прокрутки", delegate
            {
                // The direction is stored in settings directly, and OnFrame reads it on every
                // frame, so a change applies while playing.
                settings.Downward = !settings.Downward;
                ShowToggles();
            }, false);
            buttons.Children.Add(directionButton);
            topmostButton = Theme.MakeButton("", "Держать окно поверх остальных", delegate
            {
                Topmost = !Topmost;
                ShowToggles();
            }, false);
            buttons.Children.Add(topmostButton);
            updateButton = Theme.MakeButton("Обновить", "Проверить обновления", CheckForUpdate, false);
            buttons.Children.Add(updateButton);
            // Speed takes effect on the next frame. Font size and line spacing lay the current
            // script out again, passing true as SetScript's last argument where loading and
            // closing the editor pass false.
            AddSlider(buttons, "Скорость", Settings.MinSpeed, Settings.MaxSpeed, settings.Speed,
                value => settings.Speed = value);
            AddSlider(buttons, "Размер", Settings.MinFontSize, Settings.MaxFontSize, settings.FontSize,
                value =>
                {
                    settings.FontSize = value;
                    reader.SetScript(reader.Script, settings.FontSize, settings.LineSpacing, true);
                });
            AddSlider(buttons, "Интервал", Settings.MinLineSpacing, Settings.MaxLineSpacing, settings.LineSpacing,
                value =>
                {
                    settings.LineSpacing = value;
                    reader.SetScript(reader.Script, settings.FontSize, settings.LineSpacing, true);
                });
            // Gives the two toggle buttons, which were made with empty labels, their first text.
            ShowToggles();
            var panel = new Border
            {
                Background = Theme.Panel, BorderBrush = Theme.Border,
                BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(10, 10, 4, 4),
                Child = buttons
            };
            DockPanel.SetDock(panel, Dock.Bottom);

            // The editor shares the reader's grid cell and stays collapsed until OpenEditor, so it
            // covers the reader only while editing.
            editor = new TextBox
            {
                AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 18,
                Background = Theme.Background, Foreground = Theme.Ink, CaretBrush = Theme.Ink,
                BorderThickness = new Thickness(0), Padding = new Thickness(8),
                Visibility = Visibility.Collapsed
            };
            AutomationProperties.SetName(editor, "Текст для суфлёра");
            // Escape applies the text and closes the editor, the same as the edit button. Handled
            // keeps the key from going further.
            editor.KeyDown += (sender, e) =>
            {
                if (e.Key != Key.Escape) return;
                CloseEditor();
                e.Handled = true;
            };
            reader.Margin = new Thickness(16, 12, 16, 0);
            // The saved text is laid out once here. The first LayoutReady after it restores the
            // reading place.
            reader.SetScript(settings.Text, settings.FontSize, settings.LineSpacing, false);
            reader.LayoutReady += OnLayoutReady;
            reader.KeyDown += (sender, e) =>
            {
                if (e.Key != Key.Space) return;
                SetPlaying(!playing);
                e.Handled = true;
            };
            // Turning the wheel toward the user gives a negative Delta and so raises Offset. For
            // example, Delta -240 with TextSize 40 and spacing 1.5 adds 2 × 40 × 1.5 = 120.
            reader.MouseWheel += (sender, e) =>
            {
                // One notch (120) moves by one line.
                reader.Offset -= e.Delta / 120.0 * reader.TextSize * settings.LineSpacing;
                e.Handled = true;
            };
            // A click moves focus to the reader so the space key works. While paused it also opens
            // the editor at the clicked character; while playing it does nothing else.
            reader.MouseLeftButtonDown += (sender, e) =>
            {
                reader.Focus();
                if (!playing) OpenEditor(reader.CharacterAt(e.GetPosition(reader)));
            };
            // The editor is added after the reader, so it is drawn on top of it when visible.
            var page = new Grid();
            page.Children.Add(reader);
            page.Children.Add(editor);
            var root = new DockPanel();
            root.Children.Add(panel);
            root.Children.Add(page);
            Content = root;

            Loaded += delegate { reader.Focus(); };
            // The warning dialog is shown only after the first render and never in smoke runs, so
            // those runs are not held up by a dialog.
            ContentRendered += delegate
            {
                rendered = true;
                if (smoke == null && warning != null)
                    MessageBox.Show(this, warning, "Суфлёр", MessageBoxButton.OK, MessageBoxImage.Warning);
                StartSmoke();
            };
        }

        /// <summary>
        /// Adds a labelled slider and calls changed with each new value. Focusable is false, so
        /// clicking it leaves keyboard focus, and with it the space key, on the reader.
        /// </summary>
        void AddSlider(Panel panel, string name, double minimum, double maximum, double value,
            Action<double> changed)
        {
            var slider = new Slider
            {
                Minimum = minimum, Maximum = maximum, Value = value, Width = 130, Focusable = false,
                Template = Theme.SliderTemplate(), VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(slider, name);
            // The handler is attached after Value is set, so building the window changes nothing.
            slider.ValueChanged += (sender, e) => changed(e.NewValue);
            var label = Theme.Label(name, 12, Theme.Muted);
            label.Margin = new Thickness(6, 0, 8, 0);
            var pair = new StackPanel
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 6),
                MinHeight = 36
            };
            pair.Children.Add(label);
            pair.Children.Add(slider);
            panel.Children.Add(pair);
        }

        /// <summary>
        /// Sets the visible text and the automation name together, so assistive tools read the
        /// current state rather than the first label.
        /// </summary>
        static void Relabel(Button button, string text)
        {
            button.Content = text;
            AutomationProperties.SetName(button, text);
        }

        /// <summary>
        /// Reads settings.Downward and the window's own Topmost. Called once at construction and
        /// after either toggle.
        /// </summary>
        void ShowToggles()
        {
            Relabel(directionButton, settings.Downward ? "Направление: вниз" : "Направление: вверх");
            Relabel(topmostButton, Topmost ? "Поверх окон: да" : "Поверх окон: нет");
        }

        /// <summary>
        /// Runs after each layout of the reader, but only the first call restores the saved reading
        /// place; later calls leave the offset to the reader. Each call also tries to start the
        /// smoke run, which needs that restored place.
        /// </summary>
        void OnLayoutReady(object sender, EventArgs e)
        {
            if (!laidOut)
            {
                // The first layout puts the reading place back: -1 means the start of the text.
                if (settings.ReadingOffset == -1)
                    reader.ScrollToCharacter(reader.FirstContentCharacter);
                else
                    reader.Offset = settings.ReadingOffset;
                laidOut = true;
            }
            StartSmoke();
        }

        /// <summary>
        /// Returns early when nothing changes, so OnFrame is never hooked twice. Starting restarts
        /// the clock, so the first step covers only the time since the start and not the time spent
        /// paused.
        /// </summary>
        void SetPlaying(bool value)
        {
            if (value == playing) return;
            playing = value;
            if (playing)
            {
                clock.Restart();
                CompositionTarget.Rendering += OnFrame;
            }
            else
            {
                CompositionTarget.Rendering -= OnFrame;
            }
            Relabel(playButton, playing ? "Пауза" : "Старт");
        }

        /// <summary>
        /// For example, at speed 36 and a 16 ms frame the offset moves by 36 × 0.016 = 0.576.
        /// Downward makes that step negative.
        /// </summary>
        void OnFrame(object sender, EventArgs e)
        {
            // Speed is in units a second, so the step follows the real time since the last frame.
            double seconds = clock.Elapsed.TotalSeconds;
            // Restarting right after reading means each frame measures only its own interval.
            clock.Restart();
            reader.Offset += settings.Speed * seconds * (settings.Downward ? -1 : 1);
            // Reading stops at the end it was moving towards.
            if (settings.Downward ? reader.Offset <= 0 : reader.Offset >= reader.MaxOffset)
                SetPlaying(false);
        }

        /// <summary>
        /// Stops playback, copies the current script into the editor and puts the caret at the
        /// given character, so editing starts where the reader was. Scrolling to the caret line is
        /// deferred to Loaded priority.
        /// </summary>
        void OpenEditor(int character)
        {
            SetPlaying(false);
            editor.Text = reader.Script;
            editor.CaretIndex = character;
            editor.Visibility = Visibility.Visible;
            editor.Focus();
            Relabel(editButton, "Готово");
            // The caret line can only be found once the editor has been laid out.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                editor.ScrollToLine(Math.Max(0, editor.GetLineIndexFromCharacterIndex(editor.CaretIndex)))));
        }

        /// <summary>
        /// Stores the edited text in settings so OnClosing saves it. SetScript must run before
        /// ScrollToCharacter so the scroll uses the new text's layout. The caret index goes through
        /// Reader.NormalizedIndex together with the editor text before scrolling.
        /// </summary>
        void CloseEditor()
        {
            settings.Text = editor.Text;
            editor.Visibility = Visibility.Collapsed;
            Relabel(editButton, "Правка");
            reader.SetScript(editor.Text, settings.FontSize, settings.LineSpacing, false);
            reader.ScrollToCharacter(Reader.NormalizedIndex(editor.Text, editor.CaretIndex));
            reader.Focus();
        }

        /// <summary>
        /// The button stays disabled for the whole check, so a second click cannot start another
        /// download. The finally block restores its label and state on every path, including the
        /// early returns. stage holds the downloaded folder so a later failure can remove it.
        /// </summary>
        async void CheckForUpdate(object sender, RoutedEventArgs e)
        {
            updateButton.IsEnabled = false;
            string stage = null;
            try
            {
                var release = await UpdateService.CheckAsync(
                    ConfigurationManager.AppSettings["UpdateFeed"], CancellationToken.None);
                if (!release.IsNewer)
                {
                    MessageBox.Show(this, "У вас последняя версия суфлёра.", "Обновление Суфлёра",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show(this, "Доступна версия " + release.version + ". Скачать и установить?",
                    "Обновление Суфлёра", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // A Progress created on the UI thread posts each percent back to that thread, so
                // the handler may change the button.
                var progress = new Progress<int>(percent => updateButton.Content = "Загрузка " + percent + "%");
                stage = await UpdateInstaller.DownloadAsync(release, progress, CancellationToken.None);
                // The new program is started with the same arguments, so it opens the same profile.
                await UpdateInstaller.PrepareWorker(stage, release,
                    Environment.GetCommandLineArgs().Skip(1).ToArray());
                // The go marker is written only after PrepareWorker has succeeded. Closing then
                // runs OnClosing, which saves the settings.
                File.WriteAllText(Path.Combine(stage, "go"), "go");
                Close();
            }
            catch (Exception exception)
            {
                // Only a stage that was created is cleaned up; a failure during the feed check has
                // none.
                if (stage != null) UpdateInstaller.CleanupStage(stage);
                MessageBox.Show(this, "Не удалось обновить суфлёр.\n\n" + exception.Message,
                    "Обновление Суфлёра", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Relabel(updateButton, "Обновить");
                updateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Called from both ContentRendered and OnLayoutReady because either may come second. The
        /// guard runs WriteSmoke once, and only in smoke runs.
        /// </summary>
        void StartSmoke()
        {
            if (smoke == null || !rendered || !laidOut || smokeStarted) return;
            smokeStarted = true;
            // Idle priority lets the restored reading place draw before the picture is taken.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(WriteSmoke));
        }

        /// <summary>
        /// Writes the reader's layout numbers as invariant-culture lines, so decimals do not depend
        /// on the machine's locale. It then renders the window at 96 DPI into window.png. Math.Max
        /// keeps the bitmap at least 1 by 1 pixels.
        /// </summary>
        void WriteSmoke()
        {
            Directory.CreateDirectory(smoke);
            var report = string.Format(CultureInfo.InvariantCulture,
                "LineCount={0}\nOffset={1}\nMaxOffset={2}\nTextSize={3}\nInkTop={4}\n",
                reader.LineCount, reader.Offset, reader.MaxOffset, reader.TextSize, reader.InkTop);
            if (warning != null) report += "Warning=" + warning + "\n";
            File.WriteAllText(Path.Combine(smoke, "smoke.txt"), report);
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(ActualWidth)),
                Math.Max(1, (int)Math.Ceiling(ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(smoke, "window.png")))
                encoder.Save(stream);
            // The report and picture are written before this check, so they exist even when the
            // run fails because a script with content produced no lines.
            if (reader.FirstContentCharacter < reader.Script.Length && reader.LineCount == 0)
                Fail("Текст есть, но не разложен ни в одну строку.");
            // Closing runs OnClosing, which saves settings and may also call Fail.
            Close();
        }

        /// <summary>
        /// Records a failure as exit code 1 plus failure.txt in the smoke folder. CreateDirectory
        /// does nothing when the folder already exists.
        /// </summary>
        void Fail(string message)
        {
            ExitCode = 1;
            Directory.CreateDirectory(smoke);
            File.WriteAllText(Path.Combine(smoke, "failure.txt"), message);
        }

        /// <summary>
        /// Returns if any base handler cancelled the close. Otherwise it stops playback, applies an
        /// open editor, and copies the offset, Topmost and bounds into settings before saving.
        /// RestoreBounds gives the normal size and place even when the window is maximised or
        /// minimised.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (e.Cancel) return;
            SetPlaying(false);
            // Typed text is kept even when the window closes with the editor open.
            if (editor.Visibility == Visibility.Visible) CloseEditor();
            settings.ReadingOffset = reader.Offset;
            settings.Topmost = Topmost;
            var bounds = RestoreBounds;
            if (!bounds.IsEmpty)
            {
                settings.Left = bounds.Left;
                settings.Top = bounds.Top;
                settings.Width = bounds.Width;
                settings.Height = bounds.Height;
            }
            try
            {
                settings.Save(profile);
            }
            catch (Exception exception)
            {
                // In smoke runs the full exception goes to failure.txt instead of a blocking
                // dialog. Otherwise the exit code is still set and a message is shown.
                if (smoke != null)
                {
                    Fail("Не удалось сохранить настройки.\n\n" + exception);
                    return;
                }
                ExitCode = 1;
                MessageBox.Show(this, "Не удалось сохранить настройки.\n\n" + exception.Message,
                    "Суфлёр", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The reader is disposed only after closing has finished, since OnClosing still reads
            // its offset.
            base.OnClosed(e);
            reader.Dispose();
        }
    }
}
