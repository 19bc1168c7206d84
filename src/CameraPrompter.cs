/*
 * Starts a WPF application and supplies the pieces it is built from: command-line handling,
 * persisted settings, a dark theme, an embedded icon and the inputs for WPF's low-level text
 * formatter. Main either hands off to UpdateInstaller.Apply or builds a MainWindow from a
 * settings-file path and an optional smoke-test folder. It returns the window's exit code, or 1 if
 * startup throws. Settings round-trips through JSON with range clamping and a
 * temp-file-then-replace save. RunStyle, ParagraphStyle and ScriptSource give a TextFormatter the
 * font, line height and newline-split runs for the script text, and each formatted line is kept in
 * a ScriptLine.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace CameraPrompter
{
    static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment, so the attribute must stay
        /// on the entry point.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The update path is taken only when there are exactly two arguments and the first is
            // the flag; it returns 0 without creating any window.
            if (args.Length == 2 && args[0] == "--apply-update")
            {
                UpdateInstaller.Apply(args[1]);
                return 0;
            }
            // By default the settings file sits next to the executable, so a later --profile
            // argument replaces it.
            string profile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Суфлёр.settings.json");
            string smoke = null;
            for (int i = 0; i < args.Length; i++)
            {
                // Each flag consumes the following argument through ++i, so its value is never
                // read as a flag. A flag given as the last argument has no value and is ignored.
                if (args[i] == "--profile" && i + 1 < args.Length)
                    profile = Path.GetFullPath(args[++i]);
                else if (args[i] == "--smoke-test" && i + 1 < args.Length)
                    smoke = Path.GetFullPath(args[++i]);
            }
            try
            {
                // OnMainWindowClose ends Run as soon as the window passed to Run closes, so
                // control returns here and the window's ExitCode can be read.
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                var window = new MainWindow(profile, smoke);
                app.Run(window);
                return window.ExitCode;
            }
            catch (Exception exception)
            {
                // In smoke-test mode the failure is written to failure.txt inside the requested
                // folder, creating the folder if needed, instead of showing a blocking dialog.
                if (smoke != null)
                {
                    Directory.CreateDirectory(smoke);
                    File.WriteAllText(Path.Combine(smoke, "failure.txt"), exception.ToString());
                }
                else
                {
                    MessageBox.Show("Не удалось открыть суфлёр.\n\n" + exception.Message,
                        "Суфлёр", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Any exception from building or running the window turns into exit code 1 after
                // it has been reported.
                return 1;
            }
        }
    }

    /// <summary>
    /// Holds every user-adjustable value with its default, and reads and writes them as JSON
    /// through DataContractJsonSerializer. Only the [DataMember] fields are stored; the Min/Max
    /// constants fix the allowed ranges.
    /// </summary>
    [DataContract]
    sealed class Settings
    {
        public const string Sample =
            "\nБытие. Глава 1\n\n" +
            "1. В начале Бог сотворил небо и землю.\n\n" +
            "2. Земля была без облика и пуста; тьма лежала над бездной, и Дух Бога парил над водами.\n\n" +
            "3. И сказал Бог: «Да будет свет». И стал свет.\n\n" +
            "4. Бог увидел, что свет хорош, и отделил свет от тьмы.\n\n" +
            "5. Бог назвал свет днём, а тьму назвал ночью. И был вечер, и было утро — день один.\n\n" +
            "6. И сказал Бог: «Пусть будет свод среди вод, чтобы отделить воды от вод».\n\n" +
            "7. Бог создал свод и отделил воды под сводом от вод над сводом. И стало так.\n\n" +
            "8. Бог назвал свод небом. И был вечер, и было утро — день второй.\n\n" +
            "9. И сказал Бог: «Пусть воды под небом соберутся в одно место и покажется суша». И стало так.\n\n" +
            "10. Бог назвал сушу землёй, а собрание вод назвал морями. И увидел Бог, что это хорошо.\n\n" +
            "11. И сказал Бог: «Пусть земля покроется зеленью: травами, дающими семена, и плодовыми деревьями, приносящими на земле плод по своему роду, с семенем внутри». И стало так.\n\n" +
            "12. Земля произвела зелень: травы, дающие семена по своему роду, и деревья, приносящие плод с семенем внутри по своему роду. И увидел Бог, что это хорошо.\n\n" +
            "13. И был вечер, и было утро — день третий.\n\n" +
            "14. И сказал Бог: «Пусть будут светила на небесном своде, чтобы отделять день от ночи; пусть они служат знаками для назначенных времён, дней и лет.\n\n" +
            "15. Пусть они будут светилами на небесном своде и освещают землю». И стало так.\n\n" +
            "16. Бог создал два больших светила: большее — чтобы править днём, меньшее — чтобы править ночью, а также звёзды.\n\n" +
            "17. Бог поместил их на небесном своде, чтобы освещать землю,\n\n" +
            "18. править днём и ночью и отделять свет от тьмы. И увидел Бог, что это хорошо.\n\n" +
            "19. И был вечер, и было утро — день четвёртый.\n\n" +
            "20. И сказал Бог: «Пусть воды кишат живыми существами, и птицы пусть летят над землёй, перед небесным сводом».\n\n" +
            "21. Бог сотворил огромных морских существ и всякую живую тварь, движущуюся в водах, которыми те кишат, по их родам, и всякую крылатую птицу по её роду. И увидел Бог, что это хорошо.\n\n" +
            "22. Бог благословил их, сказав: «Плодитесь, умножайтесь и наполняйте воды в морях; и птицы пусть умножаются на земле».\n\n" +
            "23. И был вечер, и было утро — день пятый.\n\n" +
            "24. И сказал Бог: «Пусть земля произведёт живых существ по их родам: скот, ползающих тварей и земных зверей по их родам». И стало так.\n\n" +
            "25. Бог создал земных зверей по их родам, скот по его родам и всех ползающих по земле тварей по их родам. И увидел Бог, что это хорошо.\n\n" +
            "26. И сказал Бог: «Создадим человека по Нашему образу, по Нашему подобию. Пусть люди властвуют над морской рыбой, над небесными птицами, над скотом, над всей землёй и над всякой тварью, ползающей по земле».\n\n" +
            "27. И сотворил Бог человека по Своему образу,\nпо образу Бога сотворил его,\nмужчину и женщину сотворил их.\n\n" +
            "28. Бог благословил их и сказал им: «Плодитесь, умножайтесь, наполняйте землю и подчиняйте её себе. Властвуйте над морской рыбой, над небесными птицами и над всеми живыми существами, движущимися по земле».\n\n" +
            "29. И сказал Бог: «Вот, Я даю вам все травы, дающие семена, на всей земле и все деревья с плодами, в которых есть семена. Это будет вам пищей.\n\n" +
            "30. А всем земным зверям, всем небесным птицам и всякой твари, движущейся по земле, в которой есть жизнь, Я даю в пищу всю зелень трав». И стало так.\n\n" +
            "31. Бог увидел всё, что создал, и вот — это было очень хорошо. И был вечер, и было утро — день шестой.";

        /// <summary>
        /// DataContractJsonSerializer does not run field initializers or constructors. The callback
        /// therefore puts -1 back into ReadingOffset before members are read, so a file without
        /// that member keeps -1 rather than 0. Other missing members keep zero, false or null: Load
        /// replaces a null Text, and Clamp raises a zero Speed to its minimum.
        /// </summary>
        [OnDeserializing]
        void BeforeRead(StreamingContext context) { ReadingOffset = -1; }
        [DataMember] public string Text = Sample;
        [DataMember] public double Speed = 36;
        [DataMember] public double FontSize = 48;
        [DataMember] public double LineSpacing = 1.28;
        [DataMember] public bool Downward;
        [DataMember] public double ReadingOffset = -1;
        [DataMember] public bool Topmost = true;
        [DataMember] public double Width = 1000;
        [DataMember] public double Height = 560;
        /// <summary>
        /// The large negative defaults for Left and Top are values that no screen position normally
        /// reaches.
        /// </summary>
        [DataMember] public double Left = -100000;
        [DataMember] public double Top = -100000;
        public const double MinSpeed = 5, MaxSpeed = 100;
        public const double MinFontSize = 20, MaxFontSize = 112;
        public const double MinLineSpacing = 1.05, MaxLineSpacing = 1.8;

        /// <summary>
        /// Returns defaults with no warning when the file does not exist. Returns defaults with a
        /// warning when reading or parsing fails. Load never writes to the file, so an unreadable
        /// file stays on disk untouched.
        /// </summary>
        public static Settings Load(string path, out string warning)
        {
            warning = null;
            if (!File.Exists(path)) return new Settings();
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var value = (Settings)new DataContractJsonSerializer(typeof(Settings))
                        .ReadObject(stream);
                    // A loaded value is passed through Clamp, so out-of-range numbers are pulled
                    // to the nearest bound and NaN or infinity falls back to the default. For
                    // example, Speed 250 becomes 100 and FontSize 0 becomes 20.
                    value.Text = value.Text ?? Sample;
                    value.Speed = Clamp(value.Speed, MinSpeed, MaxSpeed, 36);
                    value.FontSize = Clamp(value.FontSize, MinFontSize, MaxFontSize, 48);
                    value.LineSpacing = Clamp(value.LineSpacing, MinLineSpacing, MaxLineSpacing, 1.28);
                    // Window size has fixed limits written inline here rather than as named
                    // constants: 460–10000 wide and 240–10000 high.
                    value.Width = Clamp(value.Width, 460, 10000, 1000);
                    value.Height = Clamp(value.Height, 240, 10000, 560);
                    return value;
                }
            }
            catch
            {
                warning = "Не удалось прочитать настройки. Исходный файл сохранён.";
                return new Settings();
            }
        }

        /// <summary>
        /// Serializes into path + ".tmp" first. If writing fails, the existing settings file has
        /// not been touched.
        /// </summary>
        public void Save(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = path + ".tmp";
            using (var stream = File.Create(temp))
                new DataContractJsonSerializer(typeof(Settings)).WriteObject(stream, this);
            // File.Replace swaps the new file in and keeps the previous contents as path + ".bak".
            // File.Move is used only when there is nothing to replace, because Replace needs an
            // existing destination.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }
        /// <summary>
        /// NaN and infinity are checked first because Math.Min and Math.Max pass NaN through.
        /// Otherwise the value is limited to [min, max]: Clamp(1.0, 1.05, 1.8, 1.28) gives 1.05,
        /// and Clamp(NaN, …, 1.28) gives 1.28.
        /// </summary>
        public static double Clamp(double value, double min, double max, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? fallback : Math.Max(min, Math.Min(max, value));
        }
    }

    /// <summary>
    /// Shared colours and control factories for the dark look; the brushes are created once and
    /// frozen.
    /// </summary>
    static class Theme
    {
        public static readonly Brush Background = Brush("#201E1D");
        public static readonly Brush Panel = Brush("#292725");
        public static readonly Brush Button = Brush("#403A33");
        public static readonly Brush Ink = Brush("#D6CEC3");
        public static readonly Brush Muted = Brush("#9E9385");
        public static readonly Brush Accent = Brush("#AB9984");
        public static readonly Brush Border = Brush("#453F38");

        /// <summary>
        /// Freezing makes the brush read-only, so one instance can be shared by every element and
        /// across threads.
        /// </summary>
        public static Brush Brush(string color)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color);
            brush.Freeze();
            return brush;
        }

        public static TextBlock Label(string text, double size, Brush brush)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = brush,
                VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// PART_Track is the name Slider looks up to find its track, so the name must not change.
        /// The repeat buttons have zero opacity but still take clicks, so clicking beside the thumb
        /// steps by LargeChange. The Value binding is two-way, so dragging the thumb updates the
        /// slider.
        /// </summary>
        public static ControlTemplate SliderTemplate()
        {
            return (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Slider}'>
 <Grid MinHeight='20' Background='Transparent'>
  <Border Height='4' VerticalAlignment='Center' CornerRadius='2' Background='#453F38'/>
  <Track x:Name='PART_Track' Minimum='{TemplateBinding Minimum}' Maximum='{TemplateBinding Maximum}'
   Value='{Binding Value, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'>
   <Track.DecreaseRepeatButton><RepeatButton Command='{x:Static Slider.DecreaseLarge}' Opacity='0' Focusable='False'/></Track.DecreaseRepeatButton>
   <Track.Thumb><Thumb Width='12' Height='18' Cursor='Hand'>
    <Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'>
     <Border x:Name='Handle' Background='#AB9984' CornerRadius='3'/>
     <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Handle' Property='Background' Value='#D6CEC3'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Thumb.Template>
   </Thumb></Track.Thumb>
   <Track.IncreaseRepeatButton><RepeatButton Command='{x:Static Slider.IncreaseLarge}' Opacity='0' Focusable='False'/></Track.IncreaseRepeatButton>
  </Track>
 </Grid>
 <ControlTemplate.Triggers><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers>
</ControlTemplate>");
        }

        /// <summary>
        /// Inside the initializer, the right-hand names Background and Button are this class's
        /// brush fields. An accent button therefore gets dark text on the Accent fill, and any
        /// other button gets Ink text on the Button brush.
        /// </summary>
        public static Button MakeButton(string text, string tip, RoutedEventHandler action, bool accent)
        {
            var button = new Button {
                Content = text, ToolTip = tip, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = accent ? Background : Ink, Background = accent ? Theme.Accent : Button,
                BorderThickness = new Thickness(0), Padding = new Thickness(12,9,12,9),
                Margin = new Thickness(0,0,6,6), Cursor = Cursors.Hand, Focusable = false, MinHeight = 36,
                VerticalAlignment = VerticalAlignment.Center };
            // The replacement template drops the default chrome. A rounded Border binds to the
            // button's own Background, so the colour set above stays in effect.
            var content = new FrameworkElementFactory(typeof(Border));
            content.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            content.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.MarginProperty, new Thickness(12,9,12,9));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button));
            template.VisualTree = content;
            // Hover dims to 0.8 and pressing to 0.6. Pressing normally happens while the mouse is
            // over the button, so both triggers can be true at once, and the press trigger wins
            // because it comes later in the collection.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8));
            template.Triggers.Add(hover);
            var press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.6));
            template.Triggers.Add(press);
            button.Template = template;
            // The caption is copied to the automation name, so screen readers announce the same
            // text the button shows.
            AutomationProperties.SetName(button, text);
            button.Click += action;
            return button;
        }
    }

    static class AppAssets
    {
        /// <summary>
        /// Cache for the decoded icon; it stays null until the first successful load.
        /// </summary>
        static ImageSource icon;
        public static ImageSource Icon
        {
            get
            {
                // If the resource is missing, the property throws and nothing is cached, so every
                // later call looks for the resource again.
                if (icon != null) return icon;
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("CameraPrompter.AppIcon.ico"))
                {
                    if (stream == null)
                        throw new InvalidOperationException("В сборке отсутствует иконка приложения.");
                    // BitmapCacheOption.OnLoad decodes the pixels straight away, so the frames
                    // stay usable after the using block disposes the stream.
                    var decoder = BitmapDecoder.Create(stream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    // Берём кадр наибольшего размера.
                    BitmapFrame best = decoder.Frames[0];
                    // Frames are compared by pixel width only, and a later frame replaces the
                    // current one only if it is strictly wider, so among equal widths the first
                    // frame wins.
                    foreach (var frame in decoder.Frames)
                        if (frame.PixelWidth > best.PixelWidth) best = frame;
                    best.Freeze();
                    icon = best;
                    return icon;
                }
            }
        }
    }

    /// <summary>
    /// Character formatting for every run of the script: SemiBold Segoe UI at the given size in the
    /// Ink colour, with no decorations, effects or background. A new Typeface is built on each
    /// read.
    /// </summary>
    sealed class RunStyle : TextRunProperties
    {
        readonly double size;
        public RunStyle(double size) { this.size = size; }
        public override Typeface Typeface { get {
            return new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                FontWeights.SemiBold, FontStretches.Normal); } }
        public override double FontRenderingEmSize { get { return size; } }
        public override double FontHintingEmSize { get { return size; } }
        public override TextDecorationCollection TextDecorations { get { return null; } }
        public override Brush ForegroundBrush { get { return Theme.Ink; } }
        public override Brush BackgroundBrush { get { return null; } }
        public override CultureInfo CultureInfo { get { return CultureInfo.GetCultureInfo("ru-RU"); } }
        public override TextEffectCollection TextEffects { get { return null; } }
    }

    sealed class ParagraphStyle : TextParagraphProperties
    {
        readonly RunStyle style;
        readonly double height;
        public ParagraphStyle(double size, double spacing) { style = new RunStyle(size); height = size * spacing; }
        public override FlowDirection FlowDirection { get { return FlowDirection.LeftToRight; } }
        public override TextAlignment TextAlignment { get { return TextAlignment.Left; } }
        public override double LineHeight { get { return height; } }
        /// <summary>
        /// Reporting true for every line means the formatter treats each line as a paragraph start;
        /// with Indent 0 this changes nothing about placement.
        /// </summary>
        public override bool FirstLineInParagraph { get { return true; } }
        public override TextRunProperties DefaultTextRunProperties { get { return style; } }
        public override TextWrapping TextWrapping { get { return TextWrapping.Wrap; } }
        public override TextMarkerProperties TextMarkerProperties { get { return null; } }
        public override double Indent { get { return 0; } }
    }

    /// <summary>
    /// Gives the TextFormatter the script as runs that break at each '\n'. The formatter asks for
    /// runs by character index, starting wherever the caller asks.
    /// </summary>
    sealed class ScriptSource : TextSource
    {
        readonly string text;
        readonly RunStyle style;
        public ScriptSource(string text, double size) { this.text = text; style = new RunStyle(size); }
        public override TextRun GetTextRun(int index)
        {
            // For "ab\ncd": index 0 gives characters of length 2, index 2 gives an end-of-line of
            // length 1, index 3 gives "cd", and index 5 gives the end of the paragraph. Each
            // newline takes up one index, so indexes stay aligned with the string.
            if (index >= text.Length) return new TextEndOfParagraph(1);
            if (text[index] == '\n') return new TextEndOfLine(1);
            int end = text.IndexOf('\n', index);
            return new TextCharacters(text, index, (end < 0 ? text.Length : end) - index, style);
        }
        /// <summary>
        /// Returns a span from the start of the string, of length limit or the whole text if that
        /// is shorter, tagged with the same ru-RU culture as the runs.
        /// </summary>
        public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int limit)
        {
            int length = Math.Min(limit, text.Length);
            return new TextSpan<CultureSpecificCharacterBufferRange>(length,
                new CultureSpecificCharacterBufferRange(CultureInfo.GetCultureInfo("ru-RU"),
                new CharacterBufferRange(text, 0, length)));
        }
        /// <summary>
        /// No text effects are used, so source and effect indexes are the same.
        /// </summary>
        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index) { return index; }
    }

    /// <summary>
    /// Holds one formatted TextLine together with a vertical position and a character index.
    /// Disposing it disposes the TextLine, so whoever creates one must dispose it when the line is
    /// no longer needed.
    /// </summary>
    sealed class ScriptLine : IDisposable
    {
        public TextLine Line;
        public double Y;
        public int Character;
        public void Dispose() { Line.Dispose(); }
    }
}
