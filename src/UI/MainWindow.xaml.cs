/*
 * Main window with four tabs (Generate, Analyze, Compare, View) whose inputs feed a live command
 * preview and, on button click, an options object passed to a generator, analyzer or compare
 * service. Every watched text box, checkbox and radio change calls UpdateCmdPreview, which
 * rebuilds the preview from whichever tab is selected. The action handlers read all control values
 * on the UI thread first; RunAsync then runs the service call on a thread pool thread, guarded by
 * the shared _isRunning flag and disabled buttons. The View tab keeps a sorted list of SVG and PNG
 * files from one directory plus a current index and zoom state; SVGs are scaled by script injected
 * into a WebBrowser, PNGs by ViewPngScale. A COM interop section drives the shell folder picker
 * used to choose that directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ToneBurst.Core;
using ToneBurst.Services;
using CompareOptions = ToneBurst.Services.CompareOptions;

namespace ToneBurst.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built in the constructor and shared by every service this window creates; it supplies the
    /// default folders (DutDir, ImgDir, BaseDir) used by the dialogs and the help file.
    /// </summary>
    private readonly DirectoryManager _dirs;
    /// <summary>
    /// Stays null until OnLoaded, because the logger writes into the ConsoleOutput control; code
    /// that may run earlier uses `_log?.`.
    /// </summary>
    private GuiLogger _log = null!;
    /// <summary>
    /// Set only by RunAsync, so at most one generate, analyze or compare job runs at a time.
    /// </summary>
    private bool _isRunning;

    // View state
    private List<string> _viewFiles = new();
    /// <summary>
    /// Position in _viewFiles of the image being shown, or -1 when the list is empty; LoadViewFile
    /// shows it 1-based in the info line.
    /// </summary>
    private int          _viewIndex = -1;
    /// <summary>
    /// Current scale factor: 1.0 for SVG after a fit, or the computed ratio for a fitted PNG;
    /// AdjustZoom keeps it within ZoomMin..ZoomMax.
    /// </summary>
    private double       _viewZoom  = 1.0;
    /// <summary>
    /// While true, every window resize re-runs FitToWidth; any manual zoom step clears it.
    /// </summary>
    private bool         _viewFitMode = true;
    /// <summary>
    /// Both zoom paths clamp to these bounds, so repeated zoom-out stops at 0.1 and zoom-in stops
    /// at 8.0.
    /// </summary>
    private const double ZoomMin = 0.1, ZoomMax = 8.0;

    /// <summary>
    /// DWM window attribute id passed to DwmSetWindowAttribute to switch the title bar between
    /// light and dark.
    /// </summary>
    private const int  DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>
    /// Shell file-dialog option flags ORed into the existing options so the dialog picks folders
    /// and returns only file-system paths.
    /// </summary>
    private const uint FOS_PICKFOLDERS               = 0x20;
    private const uint FOS_FORCEFILESYSTEM           = 0x40;
    /// <summary>
    /// The hex literal is larger than int.MaxValue, so an unchecked cast is needed to get the
    /// negative int that GetDisplayName expects.
    /// </summary>
    private const int  SIGDN_FILESYSPATH             = unchecked((int)0x80058000);

    // ── Dark title bar (immersive dark mode) ────────────────
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Turns a path string into an IShellItem so the folder picker can open at that folder; it
    /// returns an HRESULT, with 0 meaning success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string pszPath, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

    /// <summary>
    /// Runs on SourceInitialized because the native window handle exists from that point on; in the
    /// constructor WindowInteropHelper.Handle would still be zero.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The HRESULT from DwmSetWindowAttribute is ignored; only a thrown exception, such as a
        // missing dwmapi entry point, reaches the empty catch.
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The attribute takes an int by reference: 1 asks for a dark title bar, 0 for a light
            // one.
            int val  = IsSystemDarkTheme() ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref val, sizeof(int));
        }
        catch { /* DWM unavailable — non-Windows or old Windows version */ }
    }

    /// <summary>
    /// Returns true only when AppsUseLightTheme exists as an int equal to 0. A missing key or value
    /// gives false (light), and a registry exception gives true (dark).
    /// </summary>
    private static bool IsSystemDarkTheme()
    {
        // Windows registers the "AppsUseLightTheme" DWORD under this key
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int lightVal
                && lightVal == 0; // 0 = dark mode active
        }
        catch { return true; } // default: dark
    }

    /// <summary>
    /// Directories are created before Loaded fires, so OnLoaded can already point the help file and
    /// the View tab at them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // DirectoryManager receives null; what that selects is decided inside DirectoryManager.
        _dirs = new DirectoryManager(null);
        _dirs.EnsureDirectories();
        Loaded += OnLoaded;
        SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// All event wiring happens here rather than in the constructor, so named controls and the
    /// TabControl template are ready before handlers refer to them.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Any _log call before this line would find null; RunAsync and the action handlers use
        // _log without a null check and rely on this having run.
        _log = new GuiLogger(ConsoleOutput);
        // Writes the help HTML only if it is missing; OpenHelp overwrites it every time.
        EnsureHelpFile(_dirs);

        // Wire text-change handlers → update preview
        foreach (var tb in new[] {
            GenFreq, GenHeadroom, GenNoise,
            SweepStart, SweepEnd, SweepOct, SweepNoise, SweepHeadroom,
            AnalyzeFile, AnalyzeThreshold, AnalyzeWindow,
            ASSweepYMin, ASSweepYMax,
            CompareFileA, CompareFileB, CompareLabelA, CompareLabelB,
            CompareThreshold, CompareWindow,
            GM1Freq, GM1Q, GM1Gain, GM1Window, GM1Delay,
            GM2Freq, GM2Q, GM2Gain, GM2Window, GM2Delay,
            GM3Freq, GM3Q, GM3Gain, GM3Window, GM3Delay,
            GM4Freq, GM4Q, GM4Gain, GM4Window, GM4Delay,
            GM5Freq, GM5Q, GM5Gain, GM5Window, GM5Delay,
            GM6Freq, GM6Q, GM6Gain, GM6Window, GM6Delay })
            tb.TextChanged += (_, _) => UpdateCmdPreview();

        // Wire checkbox/radio handlers → update preview
        foreach (var cb in new[] {
            GenWav, GenSvg, GenPng, GenDistortionCheck,
            GM1On, GM2On, GM3On, GM4On, GM5On, GM6On,
            ABSvg, ABPng, ABNoOverlay, ANoiseFloor, ASetNoiseFloor, AEtcMarkers,
            ASSvgSweep, ASSvgMini, ASSvgDiscrete,
            ASPngSweep, ASPngMini, ASPngDiscrete,
            CompSvgOverlay, CompCsvExport })
        {
            // Checked and Unchecked are separate events, so both must be hooked or the preview
            // would miss one direction of each toggle.
            cb.Checked   += (_, _) => UpdateCmdPreview();
            cb.Unchecked += (_, _) => UpdateCmdPreview();
        }

        // The burst and sweep radio buttons swap which parameter panel is visible, and the preview
        // changes because GetCurrentCommand branches on GenModeSweep.
        GenModeBurst.Checked += (_, _) =>
        {
            GenBurstPanel.Visibility = Visibility.Visible;
            GenSweepPanel.Visibility = Visibility.Collapsed;
            UpdateCmdPreview();
        };
        GenModeSweep.Checked += (_, _) =>
        {
            GenBurstPanel.Visibility = Visibility.Collapsed;
            GenSweepPanel.Visibility = Visibility.Visible;
            UpdateCmdPreview();
        };

        // These two handlers only grey out or enable the distortion panel; the preview update
        // comes from the common checkbox loop above.
        GenDistortionCheck.Checked   += (_, _) => { GenDistortionPanel.IsEnabled = true;  GenDistortionPanel.Opacity = 1.0; };
        GenDistortionCheck.Unchecked += (_, _) => { GenDistortionPanel.IsEnabled = false; GenDistortionPanel.Opacity = 0.4; };

        BtnGenerate.Click += OnGenerate;
        BtnAnalyze.Click  += OnAnalyze;
        BtnCompare.Click  += OnCompare;

        // Wire Help button (inside TabControl template)
        MainTabs.ApplyTemplate();
        // BtnHelp lives in the TabControl's template, so it is found with FindName after
        // ApplyTemplate rather than as a named field; if it is not found, help stays unwired.
        var helpBtn = MainTabs.Template.FindName("BtnHelp", MainTabs) as Button;
        if (helpBtn != null)
            helpBtn.Click += (_, _) => OpenHelp();

        BtnBrowseAnalyze.Click += (_, _) => BrowseWav(AnalyzeFile);
        BtnBrowseCompA.Click   += (_, _) => BrowseWav(CompareFileA);
        BtnBrowseCompB.Click   += (_, _) => BrowseWav(CompareFileB);
        // Clearing leaves a single empty zero-margin paragraph rather than a document with no
        // blocks.
        BtnClearConsole.Click  += (_, _) => { ConsoleOutput.Document.Blocks.Clear(); ConsoleOutput.Document.Blocks.Add(new Paragraph { Margin = new Thickness(0) }); };

        // View tab buttons
        BtnBrowseView.Click     += (_, _) => BrowseImageFile();
        BtnBrowseViewDir.Click  += (_, _) => BrowseViewDirectory();
        // StepImage wraps around, so Prev on the first image goes to the last one.
        BtnViewPrev.Click       += (_, _) => StepImage(-1);
        BtnViewNext.Click       += (_, _) => StepImage(1);
        BtnZoomIn.Click         += (_, _) => AdjustZoom(+0.25);
        BtnZoomOut.Click        += (_, _) => AdjustZoom(-0.25);
        BtnZoomFit.Click        += (_, _) => FitToWidth();

        // This handler is detached whenever code sets ViewFile.Text itself, so only typing or
        // pasting a path triggers a load through it.
        ViewFile.TextChanged += OnViewFileTextChanged;

        // Re-fit on window resize if in fit-width mode
        SizeChanged += (_, _) => { if (_viewFitMode) FitToWidth(); };

        // Keyboard shortcuts: Page Up / Page Down for image navigation
        KeyDown += (_, ke) =>
        {
            // Index 3 is the View tab; on other tabs PageUp and PageDown keep their normal
            // behaviour because Handled is left false.
            if (MainTabs.SelectedIndex != 3) return; // View tab only
            if (ke.Key == Key.PageUp)  { StepImage(-1); ke.Handled = true; }
            if (ke.Key == Key.PageDown){ StepImage(+1); ke.Handled = true; }
        };

        // Shrink console on View tab and refresh command preview
        MainTabs.SelectionChanged += OnTabSelectionChanged;

        // Initialise View tab to default image directory
        SetViewDirectory(_dirs.ImgDir);

        // Runs once at the end so the preview is filled in before the user changes anything.
        UpdateCmdPreview();
    }

    // ── Command preview ──────────────────────────────────────

    private void UpdateCmdPreview()
    {
        // A null command means required fields are empty, and the placeholder text is shown
        // instead.
        string? cmd = GetCurrentCommand();
        CmdPreview.Text = cmd ?? "(fill in required fields)";
    }

    /// <summary>
    /// Builds display text only; the action handlers build their own option objects and never parse
    /// this string. Default values (headroom "3", threshold "40", window "16", labels "A"/"B") are
    /// left out to keep the line short.
    /// </summary>
    private string? GetCurrentCommand()
    {
        switch (MainTabs.SelectedIndex)
        {
            case 0: // Generate
            {
                // Sweep mode needs start, end and octave text, but this check is only for empty
                // text and does not test for valid numbers.
                if (GenModeSweep.IsChecked == true)
                {
                    string ss = SweepStart.Text.Trim(), se = SweepEnd.Text.Trim(), so = SweepOct.Text.Trim();
                    if (string.IsNullOrEmpty(ss) || string.IsNullOrEmpty(se) || string.IsNullOrEmpty(so)) return null;
                    string cmd = $"ToneBurst -gensweep -sweepstart {ss} -sweepend {se} -sweepoct {so}";
                    string sh = SweepHeadroom.Text.Trim();
                    if (!string.IsNullOrEmpty(sh) && sh != "3") cmd += $" -headroom {sh}";
                    if (GenDistortionCheck.IsChecked == true) cmd += " -distortion [6-mode PEQ]";
                    string sn = SweepNoise.Text.Trim();
                    if (!string.IsNullOrEmpty(sn)) cmd += $" -noise {sn}";
                    return cmd;
                }
                // Burst example: frequency 1000, noise -60, distortion and SVG checked gives
                // `ToneBurst -genburst 1000 -wav -distortion [6-mode PEQ] -noise -60  &&
                // ToneBurst -analyze "GEN\toneburst_1000Hz_distortion_noise-60dB.wav" -svg`.
                string gf = GenFreq.Text.Trim();
                if (string.IsNullOrEmpty(gf)) return null;
                // The burst line always carries -wav, whatever the state of the GenWav checkbox.
                string cmdG = $"ToneBurst -genburst {gf} -wav";
                string gh = GenHeadroom.Text.Trim();
                if (!string.IsNullOrEmpty(gh) && gh != "3") cmdG += $" -headroom {gh}";
                if (GenDistortionCheck.IsChecked == true) cmdG += " -distortion [6-mode PEQ]";
                string gn = GenNoise.Text.Trim();
                if (!string.IsNullOrEmpty(gn)) cmdG += $" -noise {gn}";
                if (GenSvg.IsChecked == true || GenPng.IsChecked == true)
                {
                    // The analyze step's file name is put together here from the frequency, the
                    // distortion flag and the raw noise text, in that order.
                    string wav = $"toneburst_{gf}Hz";
                    if (GenDistortionCheck.IsChecked == true) wav += "_distortion";
                    if (!string.IsNullOrEmpty(gn)) wav += $"_noise{gn}dB";
                    cmdG += $"  &&  ToneBurst -analyze \"GEN\\{wav}.wav\"";
                    if (GenSvg.IsChecked == true) cmdG += " -svg";
                    if (GenPng.IsChecked == true) cmdG += " -png";
                }
                return cmdG;
            }
            case 1: // Analyze
            {
                string af = AnalyzeFile.Text.Trim();
                if (string.IsNullOrEmpty(af)) return null;

                // "(auto-detect)" is a label in the preview, not a flag; OnAnalyze always uses
                // AutoAnalyzer.
                string cmd = $"ToneBurst -analyze \"{af}\" (auto-detect)";
                string at = AnalyzeThreshold.Text.Trim(); if (!string.IsNullOrEmpty(at) && at != "40") cmd += $" -threshold {at}";
                string aw = AnalyzeWindow.Text.Trim();    if (!string.IsNullOrEmpty(aw) && aw != "16")  cmd += $" -window {aw}";
                return cmd;
            }

            case 2: // Compare
            {
                // Both files must be non-empty before any compare text is shown.
                string cf = CompareFileA.Text.Trim(), cf2 = CompareFileB.Text.Trim();
                if (string.IsNullOrEmpty(cf) || string.IsNullOrEmpty(cf2)) return null;

                string cmd = $"ToneBurst -compare \"{cf}\" \"{cf2}\"";
                // Custom labels are quoted so labels containing spaces read as one argument.
                string cla = CompareLabelA.Text.Trim(); if (!string.IsNullOrEmpty(cla) && cla != "A") cmd += $" -labela \"{cla}\"";
                string clb = CompareLabelB.Text.Trim(); if (!string.IsNullOrEmpty(clb) && clb != "B") cmd += $" -labelb \"{clb}\"";
                if (CompSvgOverlay.IsChecked == true) cmd += " -svgoverlay";
                if (CompCsvExport.IsChecked  == true) cmd += " -csv";
                string ct = CompareThreshold.Text.Trim(); if (!string.IsNullOrEmpty(ct) && ct != "40") cmd += $" -threshold {ct}";
                string cw = CompareWindow.Text.Trim();    if (!string.IsNullOrEmpty(cw) && cw != "16")  cmd += $" -window {cw}";
                return cmd;
            }

            // The View tab has no command, so the preview shows the current file path or a prompt.
            case 3: // View tab — no command
            {
                string vf = ViewFile.Text.Trim();
                return string.IsNullOrEmpty(vf) ? "(select an SVG or PNG file to view)" : $"Viewing: {vf}";
            }

            default: return null;
        }
    }

    // ── Help ───────────────────────────────────────────────

    private static string GetHelpPath(DirectoryManager dirs)
        => Path.Combine(dirs.BaseDir, "HELP", "tonebursthelp.html");

    /// <summary>
    /// Internal and static so it can be called with any DirectoryManager; it creates the HELP
    /// folder first so the write cannot fail for a missing directory.
    /// </summary>
    internal static void EnsureHelpFile(DirectoryManager dirs)
    {
        string path = GetHelpPath(dirs);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
            File.WriteAllText(path, HelpHtml.Content);
    }

    /// <summary>
    /// Rewrites the file on every call so the embedded HelpHtml.Content is what opens, then asks
    /// before opening it through the shell's default handler for .html.
    /// </summary>
    private void OpenHelp()
    {
        try
        {
            string path = GetHelpPath(_dirs);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, HelpHtml.Content);   // always write latest version
            _log?.Info("Help: " + path);
            var result = MessageBox.Show(
                $"Help file saved to:\n{path}\n\nOpen in web browser?",
                "ToneBurst Help", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // UseShellExecute is required to open a document path rather than run an executable.
            if (result == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            // Any failure, whether writing the file or starting the browser, is only logged;
            // nothing reaches the caller.
            _log?.Error("Could not open help: " + ex.Message);
        }
    }

    // ── File browsing ────────────────────────────────────────

    private void BrowseWav(TextBox target)
    {
        // Opens in the DUT folder each time and only writes back to the text box when a file is
        // chosen; that text change then updates the preview.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "WAV Files (*.wav)|*.wav|All Files (*.*)|*.*",
            InitialDirectory = _dirs.DutDir
        };
        if (dlg.ShowDialog() == true)
            target.Text = dlg.FileName;
    }

    // ── View tab directory

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shrink console when on View tab to give the viewer more vertical space
        ConsoleRow.Height = MainTabs.SelectedIndex == 3
            ? new GridLength(110, GridUnitType.Pixel)
            : new GridLength(440, GridUnitType.Pixel);
        // The preview depends on SelectedIndex, so it is rebuilt after every tab switch.
        UpdateCmdPreview();
    }

    /// <summary>
    /// Returns without changing anything when the directory does not exist, so the previous list
    /// and view stay as they were.
    /// </summary>
    private void SetViewDirectory(string dir)
    {
        // The file list is not watched; new images show up only when this runs again.
        if (!Directory.Exists(dir)) return;
        ViewDir.Text = dir;
        // SVG and PNG names are merged and sorted case-insensitively by full path, so files of
        // both types interleave alphabetically.
        _viewFiles = Directory.GetFiles(dir, "*.svg")
            .Concat(Directory.GetFiles(dir, "*.png"))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Loads the first image when there is one; otherwise it shows the placeholder and hides
        // both viewers.
        _viewIndex = _viewFiles.Count > 0 ? 0 : -1;
        if (_viewIndex >= 0)
            LoadFileAtIndex(_viewIndex);
        else
        {
            ViewPlaceholder.Text = "No SVG or PNG files found in this directory.";
            ViewPlaceholder.Visibility   = Visibility.Visible;
            ViewSvgBrowser.Visibility    = Visibility.Collapsed;
            ViewPngScroll.Visibility     = Visibility.Collapsed;
            ViewFileInfo.Text            = $"Directory: {dir}   |   0 images";
        }
    }

    /// <summary>
    /// Uses the shell IFileOpenDialog in folder-picking mode, since the WPF OpenFileDialog used
    /// elsewhere picks only files.
    /// </summary>
    private void BrowseViewDirectory()
    {
        // Creating the COM class and casting through object makes the runtime QueryInterface it
        // for IFileOpenDialog.
        var dlg = (IFileOpenDialog)(object)new FileOpenDialogRCW();
        try
        {
            // Reads the existing options and ORs in the folder flags, so the dialog's default
            // options stay set.
            dlg.GetOptions(out uint options);
            dlg.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);

            // Starts from the directory in ViewDir when it exists, otherwise from the default
            // image folder.
            string initDir = Directory.Exists(ViewDir.Text) ? ViewDir.Text : _dirs.ImgDir;
            if (Directory.Exists(initDir))
            {
                Guid iid = typeof(IShellItem).GUID;
                // SetFolder is called only when the shell item was created (HRESULT 0); otherwise
                // the dialog opens at its own default.
                if (SHCreateItemFromParsingName(initDir, IntPtr.Zero, ref iid, out IShellItem folder) == 0)
                    dlg.SetFolder(folder);
            }

            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Show is PreserveSig, so Cancel returns a non-zero HRESULT instead of throwing, and
            // the view stays unchanged.
            if (dlg.Show(hwnd) == 0)
            {
                dlg.GetResult(out IShellItem item);
                item.GetDisplayName(SIGDN_FILESYSPATH, out string folderPath);
                if (!string.IsNullOrEmpty(folderPath))
                    SetViewDirectory(folderPath);
            }
        }
        finally
        {
            // Runs on success, cancel or exception, so the dialog's COM object is released on
            // every path.
            Marshal.ReleaseComObject(dlg);
        }
    }

    // ── View tab ─────────────────────────────────────────────

    private void BrowseImageFile()
    {
        // Same starting-folder rule as the folder picker.
        string initDir = Directory.Exists(ViewDir.Text) ? ViewDir.Text : _dirs.ImgDir;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image Files (*.svg;*.png)|*.svg;*.png|SVG Files (*.svg)|*.svg|PNG Files (*.png)|*.png|All Files (*.*)|*.*",
            InitialDirectory = initDir
        };
        if (dlg.ShowDialog() != true) return;

        string picked = dlg.FileName;
        string? newDir = Path.GetDirectoryName(picked);
        // A file from another folder reloads the list for that folder; the comparison is an exact
        // string match against ViewDir.Text.
        if (newDir != null && newDir != ViewDir.Text)
            SetViewDirectory(newDir);

        // Find the file in the refreshed list (if a valid directory was set)
        int idx = _viewFiles.FindIndex(f => string.Equals(f, picked, StringComparison.OrdinalIgnoreCase));
        // Case-insensitive match against the list that was just loaded, so the selection index
        // lines up with Prev/Next.
        if (idx >= 0)
        {
            _viewIndex = idx;
            LoadFileAtIndex(_viewIndex);
        }
        else
        {
            // Directory has no images yet — show file directly
            ViewFile.TextChanged -= OnViewFileTextChanged;
            ViewFile.Text = picked;
            ViewFile.TextChanged += OnViewFileTextChanged;
            LoadViewFile();
        }
    }

    /// <summary>
    /// An empty list ignores the step.
    /// </summary>
    private void StepImage(int delta)
    {
        if (_viewFiles.Count == 0) return;
        // C# % keeps the sign of the dividend, so Count is added before the second modulo.
        // Example: 5 files, index 0, delta -1 gives (-1 % 5 + 5) % 5 = 4, the last file.
        _viewIndex = ((_viewIndex + delta) % _viewFiles.Count + _viewFiles.Count) % _viewFiles.Count;
        LoadFileAtIndex(_viewIndex);
    }

    private void LoadFileAtIndex(int index)
    {
        // Indexes out of range are ignored, so callers can pass -1 safely.
        if (index < 0 || index >= _viewFiles.Count) return;
        // Detaching around the Text assignment stops OnViewFileTextChanged from loading the file
        // again, so LoadViewFile runs once.
        ViewFile.TextChanged -= OnViewFileTextChanged;
        ViewFile.Text = _viewFiles[index];
        ViewFile.TextChanged += OnViewFileTextChanged;
        LoadViewFile();
    }

    /// <summary>
    /// Runs on every keystroke when a path is typed; partial paths just show "File not found."
    /// </summary>
    private void OnViewFileTextChanged(object sender, TextChangedEventArgs e) => LoadViewFile();

    /// <summary>
    /// Hides all three view elements first so that exactly one of them (placeholder, SVG browser or
    /// PNG scroller) ends up visible.
    /// </summary>
    private void LoadViewFile()
    {
        string path = ViewFile.Text.Trim();

        ViewPlaceholder.Visibility  = Visibility.Collapsed;
        ViewSvgBrowser.Visibility   = Visibility.Collapsed;
        ViewPngScroll.Visibility    = Visibility.Collapsed;
        ViewFileInfo.Text           = "";

        // An empty path and a missing file both stop here with different placeholder text.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ViewPlaceholder.Text       = string.IsNullOrEmpty(path)
                ? "Select a directory or browse for an SVG / PNG file.\nUse Page Up / Page Down to cycle through images."
                : "File not found.";
            ViewPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        string ext     = Path.GetExtension(path).ToLowerInvariant();
        var    info    = new FileInfo(path);
        int    total   = _viewFiles.Count;
        // displayN is 0 when the file is not part of the list. Example: index 2 of 7 shows
        // "[3/7]"; a 2048-byte file shows "2.0 KB".
        int    displayN = _viewIndex >= 0 ? _viewIndex + 1 : 0;
        ViewFileInfo.Text = $"{Path.GetFileName(path)}   [{displayN}/{total}]   {info.Length / 1024.0:F1} KB   {info.LastWriteTime:yyyy-MM-dd HH:mm}";

        // Each new file starts in fit-width mode with no manual zoom.
        _viewZoom    = 1.0;
        _viewFitMode = true;
        ViewPngScale.ScaleX = ViewPngScale.ScaleY = 1.0;

        if (ext == ".svg")
        {
            try
            {
                // Removing before adding keeps exactly one LoadCompleted subscription, even after
                // repeated loads.
                ViewSvgBrowser.LoadCompleted -= OnSvgLoaded;
                ViewSvgBrowser.LoadCompleted += OnSvgLoaded;
                // The SVG is not fitted until LoadCompleted fires, because the injected script
                // needs the loaded document.
                ViewSvgBrowser.Navigate(new Uri(path));
                ViewSvgBrowser.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ViewPlaceholder.Text       = $"Could not load SVG: {ex.Message}";
                ViewPlaceholder.Visibility = Visibility.Visible;
            }
        }
        else if (ext == ".png")
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource   = new Uri(path);
                // OnLoad decodes the whole image during EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                ViewPngImage.Source      = bmp;
                ViewPngScroll.Visibility = Visibility.Visible;
                // Queued at Loaded priority so layout has run and ViewImageBorder.ActualWidth is
                // valid when FitToWidth reads it.
                Dispatcher.InvokeAsync(FitToWidth, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                ViewPlaceholder.Text       = $"Could not load PNG: {ex.Message}";
                ViewPlaceholder.Visibility = Visibility.Visible;
            }
        }
        else
        {
            ViewPlaceholder.Text       = "Unsupported file type. Please select an SVG or PNG file.";
            ViewPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Leaves fit mode so a later resize does not undo the manual zoom. Example from 0.25: stepping
    /// -0.25 gives 0, which is clamped to 0.1.
    /// </summary>
    private void AdjustZoom(double delta)
    {
        _viewFitMode = false;
        // When neither viewer is visible the zoom state is left unchanged.
        if (ViewSvgBrowser.Visibility == Visibility.Visible)
        {
            _viewZoom = Math.Clamp(_viewZoom + delta, ZoomMin, ZoomMax);
            ApplySvgZoom(_viewZoom);
        }
        else if (ViewPngScroll.Visibility == Visibility.Visible)
        {
            _viewZoom = Math.Clamp(_viewZoom + delta, ZoomMin, ZoomMax);
            ViewPngScale.ScaleX = ViewPngScale.ScaleY = _viewZoom;
        }
    }

    /// <summary>
    /// Sets fit mode first, so later resizes keep re-fitting even if this call returns early.
    /// </summary>
    private void FitToWidth()
    {
        _viewFitMode = true;
        if (ViewSvgBrowser.Visibility == Visibility.Visible)
        {
            // Reset any JS-based zoom and let the SVG fill the container width naturally
            try
            {
                // Adds a viewBox when it is missing (from width and height, falling back to 800 by
                // 600) so the drawing scales with its container, then clears the CSS scale left by
                // ApplySvgZoom and sets width to 100% with automatic height.
                ViewSvgBrowser.InvokeScript("eval",
                    "(function(){" +
                    "var el=document.documentElement||document.body;" +
                    "if(!el)return;" +
                    // If no viewBox, derive one from intrinsic width/height so containment works
                    "if(!el.getAttribute('viewBox')){" +
                    "  var w=parseFloat(el.getAttribute('width'))||el.viewBox&&el.viewBox.baseVal.width||800;" +
                    "  var h=parseFloat(el.getAttribute('height'))||el.viewBox&&el.viewBox.baseVal.height||600;" +
                    "  el.setAttribute('viewBox','0 0 '+w+' '+h);" +
                    "}" +
                    "el.style.transform='';" +
                    "el.style.transformOrigin='';" +
                    "el.setAttribute('width','100%');" +
                    "el.removeAttribute('height');" +
                    "el.style.width='100%';" +
                    "el.style.height='auto';" +
                    "el.style.display='block';" +
                    "})();");
                // Reached only when the script call did not throw.
                _viewZoom = 1.0;
            }
            catch { /* ignore — script may not be ready yet */ }
        }
        else if (ViewPngScroll.Visibility == Visibility.Visible)
        {
            // With no bitmap, or a bitmap of zero width, it returns early, which also avoids
            // dividing by zero.
            if (ViewPngImage.Source is not System.Windows.Media.Imaging.BitmapSource bmp || bmp.PixelWidth == 0) return;
            // The 20-pixel margin is subtracted from the border width. Example: border 1020, image
            // 2000 pixels wide gives (1020 - 20) / 2000 = 0.5.
            double available = ViewImageBorder.ActualWidth - 20;
            // Before layout, ActualWidth is 0, and the scale is left unchanged.
            if (available <= 0) return;
            _viewZoom = available / bmp.PixelWidth;
            ViewPngScale.ScaleX = ViewPngScale.ScaleY = _viewZoom;
        }
    }

    /// <summary>
    /// Rescales the SVG already loaded by injecting script, so no new Navigate is needed for each
    /// zoom step.
    /// </summary>
    private void ApplySvgZoom(double zoom)
    {
        if (ViewSvgBrowser.Visibility != Visibility.Visible) return;
        // The zoom is formatted with the invariant culture so JavaScript always gets a dot as
        // decimal point, for example "1.25" and never "1,25".
        try
        {
            // Ensure the root SVG element has a viewBox, drop its fixed
            // dimensions, then apply a CSS scale transform — no repeated
            // Navigate() needed.
            string zoomStr = zoom.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Removes the fixed size and applies a CSS scale around the top-left corner, so the
            // SVG grows right and down into the scrollable area.
            ViewSvgBrowser.InvokeScript("eval",
                $"(function(){{" +
                $"var el=document.documentElement||document.body;" +
                $"if(!el)return;" +
                $"if(!el.getAttribute('viewBox')){{" +
                $"  var w=parseFloat(el.getAttribute('width'))||800;" +
                $"  var h=parseFloat(el.getAttribute('height'))||600;" +
                $"  el.setAttribute('viewBox','0 0 '+w+' '+h);" +
                $"}}" +
                $"el.removeAttribute('width');" +
                $"el.removeAttribute('height');" +
                $"el.style.width='';" +
                $"el.style.height='';" +
                $"el.style.transform='scale({zoomStr})';" +
                $"el.style.transformOrigin='top left';" +
                $"}})();");
        }
        catch { /* ignore — script may not be ready yet */ }
    }

    /// <summary>
    /// Unsubscribes itself so the handler runs once per load; LoadViewFile subscribes it again for
    /// the next SVG.
    /// </summary>
    private void OnSvgLoaded(object sender, System.Windows.Navigation.NavigationEventArgs e)
    {
        if (sender is System.Windows.Controls.WebBrowser wb)
            wb.LoadCompleted -= OnSvgLoaded;
        // TryScaleSvg ignores its argument and fits to width, so every newly loaded SVG starts
        // fitted.
        TryScaleSvg(_viewZoom);
    }

    // Called after SVG loads; re-fits the SVG to the container width
    private void TryScaleSvg(double zoom) => FitToWidth();

    // ── Threading helper ──
    private void SetButtonsEnabled(bool enabled)
    {
        // Only the three action buttons are toggled; the View tab and all inputs stay usable while
        // a job runs.
        BtnGenerate.IsEnabled = enabled;
        BtnAnalyze.IsEnabled  = enabled;
        BtnCompare.IsEnabled  = enabled;
    }

    /// <summary>
    /// A call made while a job is running returns at once without logging. The action runs on the
    /// thread pool, so it must not touch WPF controls; the callers read every control value into
    /// locals and option objects first.
    /// </summary>
    private async Task RunAsync(string label, Action action)
    {
        if (_isRunning) return;
        _isRunning = true;
        SetButtonsEnabled(false);
        _log.Info($">>> {label}");
        try
        {
            // Exceptions from the action come back at this await and are logged here, so the async
            // void handlers above never see them.
            await Task.Run(action);
            _log.Info("Done.\r\n");
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
            _log.Error(ex.StackTrace ?? "");
        }
        finally
        {
            // The flag is cleared before the buttons are enabled again, so a click that lands
            // right away is accepted.
            _isRunning = false;
            Dispatcher.Invoke(() => SetButtonsEnabled(true));
        }
    }

    // ── Generate ──

    private DistortionMode[] ReadModesFromGui()
    {
        // Read the 6 mode rows from the UI into a DistortionMode array
        var modes = new DistortionMode[6];
        // Row i of the checkboxes lines up with row i of the boxes; all six modes are built,
        // enabled or not, and each is marked by its checkbox.
        var chks  = new[] { GM1On, GM2On, GM3On, GM4On, GM5On, GM6On };
        var boxes = new[] {
            new[] { GM1Freq, GM1Q, GM1Gain, GM1Window, GM1Delay },
            new[] { GM2Freq, GM2Q, GM2Gain, GM2Window, GM2Delay },
            new[] { GM3Freq, GM3Q, GM3Gain, GM3Window, GM3Delay },
            new[] { GM4Freq, GM4Q, GM4Gain, GM4Window, GM4Delay },
            new[] { GM5Freq, GM5Q, GM5Gain, GM5Window, GM5Delay },
            new[] { GM6Freq, GM6Q, GM6Gain, GM6Window, GM6Delay },
        };
        for (int i = 0; i < 6; i++)
        {
            bool  en  = chks[i].IsChecked == true;
            // A failed parse yields 0, and the next lines turn 0 into a default. Example: empty
            // frequency and Q become 1 and 5, empty window and delay become 0, and gain stays 0
            // (negative gains pass through).
            double.TryParse(boxes[i][0].Text.Trim(), out double f);
            double.TryParse(boxes[i][1].Text.Trim(), out double q);
            double.TryParse(boxes[i][2].Text.Trim(), out double g);
            double.TryParse(boxes[i][3].Text.Trim(), out double win);
            double.TryParse(boxes[i][4].Text.Trim(), out double delay);
            modes[i] = new DistortionMode(en,
                f   > 0   ? f   : 1,
                q   > 0   ? q   : 5,
                g,
                win > 0   ? win : 0,
                delay > 0 ? delay : 0);
        }
        return modes;
    }

    /// <summary>
    /// async void is required for a Click handler; exceptions from the work are already caught
    /// inside RunAsync.
    /// </summary>
    private async void OnGenerate(object sender, RoutedEventArgs e)
    {
        if (GenModeSweep.IsChecked == true)
            await GenerateSweep();
        else
            await GenerateBurst();
    }

    /// <summary>
    /// Only the frequency must parse; headroom and noise are set only when they parse, otherwise
    /// the option defaults apply.
    /// </summary>
    private async Task GenerateBurst()
    {
        string? txt = GenFreq.Text.Trim();
        if (string.IsNullOrEmpty(txt) || !double.TryParse(txt, out double freq))
        { _log.Error("Frequency is required."); return; }

        var opts = new BurstGenerateOptions { Frequency = freq };
        if (double.TryParse(GenHeadroom.Text.Trim(), out double hr)) opts.HeadroomDb = hr;
        if (double.TryParse(GenNoise.Text.Trim(),    out double nd))  opts.NoiseDb    = nd;
        opts.OutputWav        = GenWav.IsChecked == true;
        // The checkbox states are copied into locals here because the lambda below runs off the UI
        // thread.
        bool genSvg           = GenSvg.IsChecked == true;
        bool genPng           = GenPng.IsChecked == true;
        opts.UseDistortion    = GenDistortionCheck.IsChecked == true;
        if (opts.UseDistortion)
            opts.Modes = ReadModesFromGui();

        // The analysis runs only when the generator returns a WAV path, and it reuses the
        // generation headroom so both steps use the same level setting.
        await RunAsync($"Generate Burst {freq} Hz", () =>
        {
            var gen    = new BurstGenerator(_dirs, _log);
            var result = gen.Generate(opts);

            // If SVG or PNG requested (or both), run analysis on the generated WAV
            if ((genSvg || genPng) && !string.IsNullOrEmpty(result.WavPath))
            {
                var analyzeOpts = new BurstAnalyzeOptions
                {
                    InputPath   = result.WavPath,
                    OutputSvg   = genSvg,
                    OutputPng   = genPng,
                    HeadroomDb  = opts.HeadroomDb,
                };
                var analyzer = new BurstAnalyzer(_dirs, _log);
                analyzer.Analyze(analyzeOpts);
            }
        });
    }

    /// <summary>
    /// The check here is for empty fields only; text that fails to parse becomes 0. Example: octave
    /// "1.5" fails int parsing and SweepOct becomes 0.
    /// </summary>
    private async Task GenerateSweep()
    {
        string? st = SweepStart.Text.Trim(), se = SweepEnd.Text.Trim(), so = SweepOct.Text.Trim();
        if (string.IsNullOrEmpty(st) || string.IsNullOrEmpty(se) || string.IsNullOrEmpty(so))
        { _log.Error("Start, End, and Octave are required."); return; }

        var opts = new SweepGenerateOptions();
        double.TryParse(st, out double ss); opts.SweepStart = ss;
        double.TryParse(se, out double se2); opts.SweepEnd = se2;
        int.TryParse(so, out int oct);  opts.SweepOct = oct;
        if (double.TryParse(SweepHeadroom.Text.Trim(), out double hr)) opts.HeadroomDb = hr;
        if (double.TryParse(SweepNoise.Text.Trim(),    out double nd))  opts.NoiseDb    = nd;
        opts.UseDistortion = GenDistortionCheck.IsChecked == true;
        if (opts.UseDistortion)
            opts.Modes = ReadModesFromGui();

        await RunAsync("Generate Sweep", () =>
        {
            var gen = new SweepGenerator(_dirs, _log);
            gen.Generate(opts);
        });
    }

    // ── Analyze ──

    private async void OnAnalyze(object sender, RoutedEventArgs e)
    {
        string? file = AnalyzeFile.Text.Trim();
        if (string.IsNullOrEmpty(file))
        { _log.Error("WAV file path is required."); return; }

        // An empty or unparsable threshold falls back to 40.
        string? tt = AnalyzeThreshold.Text.Trim();
        double threshold = 40;
        if (!double.TryParse(tt, out threshold)) threshold = 40;
        
        string? wt = AnalyzeWindow.Text.Trim();
        // int.TryParse sets window to 0 on failure, so the check below replaces both bad text and
        // values 1–3 with 16.
        int window = 16;
        int.TryParse(wt, out window);
        if (window < 4) window = 16;

        // Blank Y-axis limits become NaN, which is how the options get "no limit given".
        var opts = new AutoAnalyzeOptions
        {
            InputPath      = file,
            ThresholdDb    = threshold,
            WindowPeriods  = window,
            EtcMarkers     = AEtcMarkers.IsChecked == true,
            NoiseFloor     = ANoiseFloor.IsChecked == true,
            SetNoiseFloor  = ASetNoiseFloor.IsChecked == true,
            OutputSvg      = ABSvg.IsChecked == true,
            OutputPng      = ABPng.IsChecked == true,
            NoBurstOverlay = ABNoOverlay.IsChecked == true,
            SvgSweep       = ASSvgSweep.IsChecked == true,
            SvgMini        = ASSvgMini.IsChecked == true,
            SvgDiscrete    = ASSvgDiscrete.IsChecked == true,
            PngSweep       = ASPngSweep.IsChecked == true,
            PngMini        = ASPngMini.IsChecked == true,
            PngDiscrete    = ASPngDiscrete.IsChecked == true,
            SweepYMin      = double.TryParse(ASSweepYMin.Text.Trim(), out double aYMin) ? aYMin : double.NaN,
            SweepYMax      = double.TryParse(ASSweepYMax.Text.Trim(), out double aYMax) ? aYMax : double.NaN,
        };
        await RunAsync($"Analyze: {Path.GetFileName(file)}", () =>
        {
            var analyzer = new AutoAnalyzer(_dirs, _log);
            analyzer.Analyze(opts);
        });
    }

    // ── Compare ──

    private async void OnCompare(object sender, RoutedEventArgs e)
    {
        // Both paths are required; existence is not checked here.
        string? f1 = CompareFileA.Text.Trim();
        string? f2 = CompareFileB.Text.Trim();
        if (string.IsNullOrEmpty(f1) || string.IsNullOrEmpty(f2))
        { _log.Error("Both File A and File B are required."); return; }

        var opts = new CompareOptions
        {
            FileA      = f1,
            FileB      = f2,
            LabelA     = CompareLabelA.Text.Trim(),
            LabelB     = CompareLabelB.Text.Trim(),
            SvgOverlay = CompSvgOverlay.IsChecked == true,
            CsvExport  = CompCsvExport.IsChecked  == true,
        };
        // Empty labels fall back to "A" and "B", the same defaults the preview leaves out.
        if (string.IsNullOrEmpty(opts.LabelA)) opts.LabelA = "A";
        if (string.IsNullOrEmpty(opts.LabelB)) opts.LabelB = "B";
        string? ct = CompareThreshold.Text.Trim();
        // Threshold and window replace the CompareOptions defaults only when valid; a window under
        // 4 is ignored.
        if (double.TryParse(ct, out double ct2)) opts.ThresholdDb = ct2;
        string? cw = CompareWindow.Text.Trim();
        if (int.TryParse(cw, out int cw2) && cw2 >= 4) opts.WindowPeriods = cw2;

        await RunAsync($"Compare: {Path.GetFileName(f1)} vs {Path.GetFileName(f2)}", () =>
        {
            var cmp = new CompareService(_dirs, _log);
            cmp.Compare(opts);
        });
    }

    // ── Shell folder picker interop ──

    [ComImport]
    [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// COM calls go by vtable slot, so every method must stay declared in this exact order,
        /// including those never called here. PreserveSig returns Show's HRESULT instead of
        /// throwing on Cancel.
        /// </summary>
        [PreserveSig]
        int Show(IntPtr hwnd);
        void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
        void SetFileTypeIndex(uint iFileType);
        void GetFileTypeIndex(out uint piFileType);
        void Advise(IntPtr pfde, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOptions(uint fos);
        void GetOptions(out uint pfos);
        void SetDefaultFolder(IShellItem psi);
        void SetFolder(IShellItem psi);
        void GetFolder(out IShellItem ppsi);
        void GetCurrentSelection(out IShellItem ppsi);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void GetResult(out IShellItem ppsi);
        void AddPlace(IShellItem psi, int fdap);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
        void Close(int hr);
        void SetClientGuid([In] ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr pFilter);
        void GetResults(out IntPtr ppenum);
        void GetSelectedItems(out IntPtr ppsai);
    }

    /// <summary>
    /// A ComImport class with only a GUID; `new` on it creates the shell's file-open dialog COM
    /// object.
    /// </summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialogRCW { }

    /// <summary>
    /// Declared in vtable order like IFileOpenDialog; only GetDisplayName is called, in
    /// BrowseViewDirectory.
    /// </summary>
    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, [In] ref Guid bhid, [In] ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        /// <summary>
        /// Called with SIGDN_FILESYSPATH to get the chosen folder as a normal file-system path.
        /// </summary>
        void GetDisplayName(int sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }
}
