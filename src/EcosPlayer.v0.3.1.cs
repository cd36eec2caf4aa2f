/*
 * A borderless WPF media player that draws its whole interface on a fixed 1672×941 skin canvas and
 * scales it to the window with a Viewbox. It plays audio and video files from one folder. A
 * separate compact strip replaces the skin in mini mode. The folder listing feeds the ListBox
 * through a filter. Starting a track copies the visible list into `sequence`, and `Next` steps
 * through that snapshot. A 400 ms timer drives the clock, the seek bar and a folder rescan every
 * four seconds, while a 40 ms timer animates spectrum bars over the cover art. The chosen folder
 * and the favourites are kept as text files under LocalApplicationData.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

class EcosPlayer : Window
{
    /// <summary>
    /// Every coordinate passed to Place is in this canvas's pixel space; the Viewbox scales the
    /// whole canvas, so the layout never depends on the real window size.
    /// </summary>
    readonly Canvas scene = new Canvas { Width = 1672, Height = 941 };
    readonly Grid root = new Grid();
    readonly Grid compact = new Grid();
    readonly Viewbox stage = new Viewbox();
    /// <summary>
    /// Manual load and unload behaviour means playback starts and stops only through explicit Play,
    /// Pause and Close calls.
    /// </summary>
    readonly MediaElement media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = Stretch.Uniform };
    readonly ListBox list = new ListBox();
    readonly Image cover = new Image { Stretch = Stretch.Uniform };
    readonly AudioBands analysis = new AudioBands();
    readonly Canvas spectrum = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
    /// <summary>
    /// One Border per band, so the length of the levels array used in the animation tick must match
    /// this count.
    /// </summary>
    readonly Border[] bars = new Border[AudioBands.Count];
    readonly DispatcherTimer animation = new DispatcherTimer();
    readonly TextBlock title = new TextBlock(), heading = new TextBlock(), clock = new TextBlock(), miniTitle = new TextBlock();
    readonly Slider seek = new Slider(), volume = new Slider();
    readonly List<string> files = new List<string>();
    /// <summary>
    /// Paths compare without case, so the same file reached with different casing counts as one
    /// favourite.
    /// </summary>
    readonly HashSet<string> favs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly Random rng = new Random();
    readonly DispatcherTimer timer = new DispatcherTimer();
    readonly string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeRio", "PlayerV02");
    readonly string[] audio = { ".mp3", ".wav", ".m4a", ".wma" };
    readonly string[] video = { ".mp4", ".wmv", ".m4v" };
    string folder = "", current = "", filter = "Música";
    /// <summary>
    /// timerUpdate marks seek changes made by code; mini holds the compact-mode state that Mini
    /// flips.
    /// </summary>
    bool playing, timerUpdate, mini, shuffle, repeat;
    /// <summary>
    /// The play queue is a snapshot of paths taken when playback starts, so changing the filter
    /// later does not change what Next walks through.
    /// </summary>
    string[] sequence = new string[0];
    Button play, smallPlay, heart, mix, loop;
    /// <summary>
    /// Normal-mode size and state saved on entering mini mode and restored on leaving it.
    /// </summary>
    double oldWidth, oldHeight;
    WindowState oldState;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first timer tick rescans the folder at once.
    /// </summary>
    DateTime checkedAt;
    readonly Brush dark = Color("#221827"), gold = Color("#F2D8A5"), purple = Color("#653456");

    /// <summary>
    /// Creates the bars once, sharing a single frozen brush, and starts the 40 ms animation that
    /// runs until the window closes.
    /// </summary>
    void BuildSpectrum()
    {
        Place(spectrum, 419, 545, 455, 52);
        spectrum.Background = new LinearGradientBrush(Colors.Transparent, System.Windows.Media.Color.FromArgb(140, 22, 10, 32), 90);
        var sound = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(255,209,141), System.Windows.Media.Color.FromRgb(189,98,223), 90);
        sound.Freeze();
        for (int i = 0; i < bars.Length; i++)
        {
            bars[i] = new Border { Background = sound, CornerRadius = new CornerRadius(3), Height = 0 };
            spectrum.Children.Add(bars[i]);
            Canvas.SetBottom(bars[i], 4);
        }
        spectrum.Visibility = Visibility.Hidden;
        animation.Interval = TimeSpan.FromMilliseconds(40);
        animation.Tick += delegate
        {
            // Bars show only while audio plays in the full skin and the window is not minimized;
            // in every other case they collapse to zero height.
            bool shown = playing && !mini && WindowState != System.Windows.WindowState.Minimized && current != "" && !IsVideo(current);
            spectrum.Visibility = shown ? Visibility.Visible : Visibility.Hidden;
            var levels = analysis.At(shown ? current : "", shown ? media.Position.TotalSeconds : 0);
            // Each bar falls to 76% of its height per tick unless the new level is higher. For
            // example, a bar at 40 drops to 30.4, while a level of 0.5 at volume .65 gives 0.5 ×
            // 45 × √0.65 ≈ 18.1.
            for (int i = 0; i < bars.Length; i++) bars[i].Height = shown ? Math.Max(bars[i].Height * .76, levels[i] * 45f * Math.Sqrt(media.Volume)) : 0;
        };
        animation.Start();
    }
    /// <summary>
    /// Sizes the spectrum strip to the width the cover actually fills and pins it to the cover's
    /// bottom edge; OpenTrack calls it after each cover change.
    /// </summary>
    void FitSpectrum()
    {
        // Cada portada calza en su caja 455 × 433.
        double width = 455, height = 433;
        if (cover.Source != null && cover.Source.Width > 0 && cover.Source.Height > 0)
        {
            // Uniform fit: a 1000×500 cover gives a scale of min(0.455, 0.866) = 0.455, so it
            // fills 455×227.5.
            double scale = Math.Min(width / cover.Source.Width, height / cover.Source.Height);
            width = scale * cover.Source.Width;
            height = scale * cover.Source.Height;
        }
        Canvas.SetLeft(spectrum, 419 + (455 - width) / 2);
        // The centred picture's bottom sits at 164 + (433 + height) / 2, and the 52-pixel strip
        // ends exactly there. For 227.5 that puts the top at 442.25.
        Canvas.SetTop(spectrum, 164 + (433 + height) / 2 - 52);
        spectrum.Width = width;
        for (int i = 0; i < bars.Length; i++)
        {
            // The width is split into Count + 1 slots; each bar fills 65% of a slot and starts
            // 0.67 of a slot in, so the margins at both ends are about equal.
            double step = width / (bars.Length + 1);
            bars[i].Width = step * .65;
            bars[i].Height = 0;
            Canvas.SetLeft(bars[i], step * (i + .67));
        }
    }
    static Brush Color(string s) { return (Brush)new BrushConverter().ConvertFromString(s); }
    void Place(FrameworkElement item, double x, double y, double width, double height)
    {
        Canvas.SetLeft(item, x); Canvas.SetTop(item, y); item.Width = width; item.Height = height; scene.Children.Add(item);
    }
    /// <summary>
    /// Builds a styled skin button without placing it, so the compact strip can dock it while At
    /// puts it on the canvas.
    /// </summary>
    Button Control(string caption, string tip, Action action)
    {
        var button = new Button
        {
            Content = caption, ToolTip = tip, Background = dark, Foreground = gold, BorderBrush = Color("#967449"),
            FontSize = 28, Cursor = Cursors.Hand, FontFamily = new FontFamily("Georgia")
        };
        button.Click += delegate { action(); };
        return button;
    }
    Button At(string caption, string tip, Action action, double x, double y, double width, double height)
    {
        var button = Control(caption, tip, action);
        Place(button, x, y, width, height); return button;
    }
    void Label(TextBlock t, double size)
    {
        t.Foreground = gold; t.FontSize = size; t.FontFamily = new FontFamily("Georgia");
        t.TextTrimming = TextTrimming.CharacterEllipsis;
    }
    void Panel(double x, double y, double width, double height)
    { Place(new Border { Background = dark }, x, y, width, height); }
    void Message(string text) { System.Windows.MessageBox.Show(this, text, "Ecos Player"); }
    /// <summary>
    /// Writes one value per line, creating the settings folder first; a write failure is shown to
    /// the user rather than thrown.
    /// </summary>
    void Save(string name, IEnumerable<string> values)
    {
        try
        {
            Directory.CreateDirectory(settings);
            File.WriteAllLines(Path.Combine(settings, name), values);
        }
        catch (IOException) { Message("Windows no pudo guardar la preferencia."); }
        catch (UnauthorizedAccessException) { Message("Windows no permitió guardar la preferencia."); }
    }
    /// <summary>
    /// A missing file or folder raises an IOException subtype, so the first run reads an empty
    /// array rather than failing.
    /// </summary>
    string[] Read(string name)
    {
        try { return File.ReadAllLines(Path.Combine(settings, name)); }
        catch (IOException) { return new string[0]; }
        catch (UnauthorizedAccessException) { return new string[0]; }
    }
    /// <summary>
    /// Extension checks ignore case, so ".MP4" counts as video.
    /// </summary>
    bool IsVideo(string p) { return video.Contains(Path.GetExtension(p).ToLowerInvariant()); }
    bool Supported(string p) { return IsVideo(p) || audio.Contains(Path.GetExtension(p).ToLowerInvariant()); }
    void Choose()
    {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Elegí la carpeta que contiene tus canciones y videos", SelectedPath = folder })
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) SetFolder(dialog.SelectedPath, true);
    }
    /// <summary>
    /// An unknown path leaves the current folder and list untouched and only updates the title
    /// text.
    /// </summary>
    void SetFolder(string p, bool save)
    {
        if (!Directory.Exists(p)) { title.Text = "Elegí tu carpeta de música y videos"; return; }
        folder = p;
        if (save) Save("carpeta.txt", new[] { p });
        Refresh();
    }
    List<string> VisibleFiles()
    {
        // "Favoritos" shows favourites that are present in the scanned folder; any other filter
        // splits the files by video or not. "Música" therefore means every file that is not a
        // video.
        return files.Where(f => filter == "Favoritos" ? favs.Contains(f) : IsVideo(f) == (filter == "Videos")).ToList();
    }
    void ShowList()
    {
        var visible = VisibleFiles(); list.Items.Clear();
        foreach (string f in visible)
            list.Items.Add(new ListBoxItem { Content = (IsVideo(f) ? "▷    " : "♪    ") + Path.GetFileNameWithoutExtension(f), Tag = f, Padding = new Thickness(12, 5, 8, 5), ToolTip = Path.GetFileName(f), IsSelected = f == current });
        heading.Text = filter + "   ·   " + visible.Count;
        if (current == "") title.Text = visible.Count == 0 ? "Elegí una carpeta o agregá archivos" : "Elegí un tema para reproducir";
    }
    void Refresh()
    {
        // When the folder disappears, the list is cleared only once, on the first check that finds
        // it gone.
        if (!Directory.Exists(folder)) { if (files.Count > 0) { files.Clear(); ShowList(); } return; }
        try
        {
            var found = Directory.GetFiles(folder).Where(Supported).OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The list is rebuilt only when the sorted contents change, so the four-second rescan
            // leaves the selection and scroll position alone.
            if (!files.SequenceEqual(found)) { files.Clear(); files.AddRange(found); ShowList(); }
            else if (list.Items.Count == 0) ShowList();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    void Change(string section) { filter = section; ShowList(); }
    void Favorite()
    {
        if (current == "") return;
        // Remove returns false when the path was not a favourite, which turns this line into a
        // toggle; the whole set is then saved again.
        if (!favs.Remove(current)) favs.Add(current);
        Save("favoritos.txt", favs);
        heart.Content = favs.Contains(current) ? "♥" : "♡"; ShowList();
    }
    void OpenTrack(string p)
    {
        // A file that has vanished triggers a rescan instead of playing.
        if (!File.Exists(p)) { Refresh(); return; }
        current = p; title.Text = miniTitle.Text = Path.GetFileNameWithoutExtension(p); heart.Content = favs.Contains(p) ? "♥" : "♡";
        string directory = Path.GetDirectoryName(p), name = Path.GetFileNameWithoutExtension(p); cover.Source = null;
        if (!IsVideo(p))
        {
            // For D\song.mp3 the cover is looked up as D\Portadas\song, then D\song, then
            // D\portada, each with .jpeg, .jpg and .png in that order.
            foreach (string baseName in new[]{Path.Combine(directory,"Portadas",name),Path.Combine(directory,name),Path.Combine(directory,"portada")})
            {
                string cp = new[]{".jpeg",".jpg",".png"}.Select(ext=>baseName+ext).FirstOrDefault(File.Exists);
                if(cp==null) continue;
                // OnLoad decodes the image while the stream is open, so the file is not kept
                // locked; an image that fails to decode moves the search to the next base name.
                try { var bitmap=new BitmapImage(); using(var img=File.OpenRead(cp)) { bitmap.BeginInit(); bitmap.CacheOption=BitmapCacheOption.OnLoad; bitmap.StreamSource=img; bitmap.EndInit(); } cover.Source=bitmap; } catch(Exception){continue;}
                break;
            }
        }
        FitSpectrum();
        // For audio the player is invisible, so the cover and the spectrum show through in the
        // same box.
        media.Opacity = IsVideo(p) ? 1 : 0;
        media.Source = new Uri(Path.GetFullPath(p), UriKind.Absolute); SetPlay(true);
        foreach (ListBoxItem item in list.Items) if ((string)item.Tag == p) { item.IsSelected = true; list.ScrollIntoView(item); break; }
    }
    void SetPlay(bool on)
    {
        playing = on; if (on) media.Play(); else media.Pause();
        play.Content = smallPlay.Content = on ? "Ⅱ" : "▶";
    }
    /// <summary>
    /// With nothing loaded, the first visible file is played and the whole visible list becomes the
    /// queue; the folder dialog opens only when no folder has ever been set.
    /// </summary>
    void Toggle()
    {
        if(current=="")
        {
            string first=VisibleFiles().FirstOrDefault();
            if(first!=null) { sequence = VisibleFiles().ToArray(); OpenTrack(first); }
            else if(folder=="") Choose();
        }
        else SetPlay(!playing);
    }
    /// <summary>
    /// Queue files deleted since the snapshot are dropped. step is +1 or -1, and automatic is true
    /// only when a track has ended.
    /// </summary>
    void Next(int step, bool automatic)
    {
        string[] queue = sequence.Where(File.Exists).ToArray();
        if (queue.Length == 0) { Toggle(); return; }
        // If the current track is not in the queue, index is -1, so Next starts at the first item.
        int index = Array.IndexOf(queue, current), target = index + step;
        // Shuffle adds 1 to Length - 1 to the position, so it never picks the track that is
        // playing.
        if (shuffle && step > 0 && queue.Length > 1) target = (Math.Max(0,index)+rng.Next(1,queue.Length))%queue.Length;
        // An automatic advance past the last track stops and rewinds unless repeat is on; manual
        // steps always wrap.
        if (automatic && target >= queue.Length && !repeat) { media.Position = TimeSpan.Zero; SetPlay(false); }
        else OpenTrack(queue[(target % queue.Length + queue.Length) % queue.Length]);
    }
    /// <summary>
    /// A double-click toggles maximize, except in mini mode. A single left press frees WPF's mouse
    /// capture and passes the press to Windows through SendMessage, with the cursor position from
    /// GetMessagePos, so the skin can drag the window.
    /// </summary>
    void MoveFromSkin(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { if (!mini)WindowState = WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized; e.Handled = true; return; }
        if (e.LeftButton != MouseButtonState.Pressed) return;
        ReleaseCapture();
        SendMessage(new WindowInteropHelper(this).Handle, 0xA1, new IntPtr(2), new IntPtr(GetMessagePos())); e.Handled = true;
    }
    void Mini()
    {
        mini = !mini;
        // Size and state are saved only on entering mini. The window is set to Normal first,
        // because Width and Height have no visible effect while maximized. A maximized window keeps
        // its normal size from RestoreBounds.
        if (mini) { bool max = WindowState == System.Windows.WindowState.Maximized; oldWidth = max ? RestoreBounds.Width : ActualWidth; oldHeight = max ? RestoreBounds.Height : ActualHeight; oldState = WindowState; WindowState = System.Windows.WindowState.Normal; }
        stage.Visibility = mini ? Visibility.Collapsed : Visibility.Visible;
        compact.Visibility = mini ? Visibility.Visible : Visibility.Collapsed;
        // The compact strip stays above other windows only while mini mode is on.
        Topmost = mini;
        MinWidth = mini ? 330 : 620;
        MinHeight = mini ? 94 : 385;
        Width = mini ? 410 : oldWidth; Height = mini ? 100 : oldHeight;
        if (!mini) WindowState = oldState;
    }

    /// <summary>
    /// Minutes are not capped at 60: 3 min 5 s prints "3:05" and 65 min prints "65:00".
    /// </summary>
    static string Time(TimeSpan t) { return (int)t.TotalMinutes + ":" + t.Seconds.ToString("00"); }

    EcosPlayer(string[] args)
    {
        WindowStyle = WindowStyle.None;
        // With no system frame, the 5-pixel resize border is the only way to resize, and the drag
        // area and skin buttons replace the caption.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), ResizeBorderThickness = new Thickness(5), UseAeroCaptionButtons = false });
        // The starting size is clamped to the work area, so small screens never open a window
        // larger than the desktop.
        Title = "Ecos Player"; Background = dark; Width = Math.Min(1110, SystemParameters.WorkArea.Width); Height = Math.Min(665, SystemParameters.WorkArea.Height); MinWidth = 620; MinHeight = 385;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = root;
        root.Children.Add(stage);
        stage.Child = scene;
        // The skin image is an embedded resource named "skin.png" and is loaded before any
        // control, so it sits at the bottom of the canvas.
        using (var png = typeof(EcosPlayer).Assembly.GetManifestResourceStream("skin.png"))
        {
            var image = new BitmapImage(); image.BeginInit();
            image.CacheOption=BitmapCacheOption.OnLoad;
            image.StreamSource=png;
            image.EndInit();
            Place(new Image { Source=image }, 0, 0, 1672, 941);
        }
        var dragArea = new Border { Background = Brushes.Transparent };
        // The transparent strip across the top of the skin takes the drag presses; it ends where
        // the three caption buttons begin.
        Place(dragArea, 0, 0, 1474, 120);
        dragArea.MouseLeftButtonDown += MoveFromSkin;
        At("—", "Minimizar", delegate { WindowState = System.Windows.WindowState.Minimized; }, 1478, 7, 60, 41);
        At("□", "Maximizar", delegate { WindowState = WindowState == System.Windows.WindowState.Normal ? System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal; }, 1538, 7, 61, 41);
        At("×", "Cerrar", Close, 1599, 7, 62, 41);
        string[] sections = { "♫   Música", "▷   Videos", "♡   Favoritos", "▤   Mi carpeta", "↻   Actualizar", "▣   Modo mini" };
        Action[] sectionActions = { delegate { Change("Música"); }, delegate { Change("Videos"); }, delegate { Change("Favoritos"); }, Choose, Refresh, Mini };
        // The six buttons sit 62 pixels apart starting at y = 222, and the first is wider than the
        // rest.
        for (int i = 0; i < sections.Length; i++) At(sections[i], sections[i], sectionActions[i], 62, 222 + 62 * i, i == 0 ? 247 : 225, 59);
        Panel(419, 164, 455, 433);
        // The panel, cover, video and spectrum share one box; adding them in this order keeps the
        // spectrum on top.
        Place(cover, 419, 164, 455, 433); Place(media, 419, 164, 455, 433); BuildSpectrum();
        Panel(1017, 145, 515, 52);
        Label(heading, 31); Place(heading, 1032, 150, 495, 45);
        list.Background = dark; list.Foreground = Brushes.FloralWhite; list.BorderThickness = new Thickness(0); list.FontSize = 22;
        Place(list, 953, 202, 634, 426);
        list.MouseDoubleClick += delegate { StartSelected(); };
        list.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Return) { StartSelected(); e.Handled = true; } };
        Panel(481, 626, 823, 111);
        Label(title, 29); Place(title, 494, 632, 353, 47);
        heart = At("♡", "Favorito", Favorite, 847, 635, 53, 49);
        mix = At("⤨", "Aleatorio", delegate { shuffle = !shuffle; mix.Background = shuffle ? purple : dark; }, 911, 635, 53, 49);
        loop = At("↻", "Repetir la cola", delegate { repeat = !repeat; loop.Background = repeat ? purple : dark; }, 977, 635, 53, 49);
        Label(clock, 21); Place(clock, 1090, 650, 202, 40);
        seek.Maximum = 1; seek.IsMoveToPointEnabled = true; Place(seek, 500, 698, 792, 35);
        At("❮", "Anterior", delegate { Next(-1, false); }, 735, 747, 67, 67);
        play = At("▶", "Reproducir o pausar", Toggle, 843, 735, 88, 88);
        At("❯", "Siguiente", delegate { Next(1, false); }, 968, 747, 68, 67);
        Panel(1145, 757, 186, 38);
        volume.Maximum = 1;
        volume.Value = .65;
        volume.IsMoveToPointEnabled = true;
        Place(volume, 1150, 765, 175, 28);
        // The slider runs from 0 to 1, which matches the range MediaElement.Volume expects.
        volume.ValueChanged += (s, e) => media.Volume = e.NewValue;
        media.Volume = .65;

        root.Children.Add(compact); compact.Visibility = Visibility.Collapsed;
        var dock = new DockPanel { Margin = new Thickness(6) }; compact.Children.Add(dock);
        // Every button docks Right in array order, so Close ends up rightmost and play leftmost;
        // miniTitle, added last, fills the space that is left.
        foreach (var button in new[]{Control("×", "Cerrar", Close), Control("—", "Minimizar", delegate { WindowState = System.Windows.WindowState.Minimized; }), Control("▣", "Ampliar", Mini), Control("❯", "Siguiente", delegate{Next(1,false);}), smallPlay = Control("▶", "Reproducir o pausar", Toggle)})
        { DockPanel.SetDock(button, Dock.Right); button.Width = 47; dock.Children.Add(button); }
        Label(miniTitle, 19); miniTitle.VerticalAlignment = VerticalAlignment.Center; miniTitle.Text="Ecos Player"; miniTitle.Background=Brushes.Transparent; miniTitle.MouseLeftButtonDown += MoveFromSkin; dock.Children.Add(miniTitle);

        // timerUpdate is set while the timer writes seek.Value, so progress updates never seek
        // the media back.
        seek.ValueChanged += delegate(object s, RoutedPropertyChangedEventArgs<double> e) { if (!timerUpdate && media.NaturalDuration.HasTimeSpan) media.Position = TimeSpan.FromSeconds(e.NewValue * media.NaturalDuration.TimeSpan.TotalSeconds); };
        // Natural end of a track advances automatically, which is what lets the no-repeat stop in
        // Next apply.
        media.MediaEnded += delegate { Next(1, true); };
        media.MediaFailed += delegate { SetPlay(false); title.Text = "No se pudo abrir " + Path.GetFileName(current); };
        timer.Interval = TimeSpan.FromMilliseconds(400);
        timer.Tick += delegate
        {
            // The folder is rescanned at most every four seconds, although the timer fires every
            // 400 ms.
            if ((DateTime.UtcNow - checkedAt).TotalSeconds >= 4) { checkedAt = DateTime.UtcNow; Refresh(); }
            if (media.NaturalDuration.HasTimeSpan && media.NaturalDuration.TimeSpan.TotalSeconds > 0)
            {
                clock.Text = Time(media.Position) + "  /  " + Time(media.NaturalDuration.TimeSpan);
                // While the user holds the thumb, the timer does not move it, so dragging is not
                // undone.
                timerUpdate = true; if (!seek.IsMouseCaptureWithin) seek.Value = media.Position.TotalSeconds / media.NaturalDuration.TimeSpan.TotalSeconds; timerUpdate = false;
            }
        };
        Loaded += delegate
        {
            foreach (string p in Read("favoritos.txt")) favs.Add(p);
            string saved = Read("carpeta.txt").FirstOrDefault();
            // When no saved folder exists, a "Mi colección" folder next to the program is used,
            // and if that is missing too, the user's Music folder.
            string fallback = Path.Combine(Path.GetDirectoryName(typeof(EcosPlayer).Assembly.Location), "Mi colección");
            if (!Directory.Exists(saved) && !Directory.Exists(fallback)) fallback = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            if (!Directory.Exists(saved)) saved = null;
            // save is false, so a fallback folder is not written to the settings.
            SetFolder(saved ?? fallback, false); ShowList(); timer.Start();
            // Command-line files become the queue in the order given, with their paths made
            // absolute.
            var started = args.Where(p => File.Exists(p) && Supported(p)).Select(Path.GetFullPath).ToArray();
            if (started.Length > 0) { sequence = started; OpenTrack(started[0]); }
        };
        AllowDrop = true;
        Drop += delegate(object s, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Dropping exactly one folder makes it the library folder and saves it; any other drop
            // plays the supported files among the dropped items.
            if (paths.Length == 1 && Directory.Exists(paths[0])) SetFolder(paths[0], true);
            else { var started = paths.Where(p => File.Exists(p) && Supported(p)).ToArray(); if (started.Length > 0) { sequence = started; OpenTrack(started[0]); } }
        };
        Closed += delegate
        {
            // Both timers are stopped before the media and the analysis object are released, so no
            // tick touches them afterwards.
            animation.Stop(); analysis.Dispose();
            timer.Stop(); media.Close();
        };
    }
    /// <summary>
    /// Playing a chosen list item makes the whole visible list the queue, so Next continues through
    /// the current filter.
    /// </summary>
    void StartSelected()
    {
        if (list.SelectedItem is ListBoxItem item) { sequence = VisibleFiles().ToArray(); OpenTrack((string)item.Tag); }
    }
    /// <summary>
    /// WPF and the WinForms folder dialog both need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) { new System.Windows.Application().Run(new EcosPlayer(args)); }
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern int GetMessagePos();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int message, IntPtr w, IntPtr l);
}
