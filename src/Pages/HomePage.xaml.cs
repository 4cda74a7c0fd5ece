/*
 * Shows usage for the fixed drives, clean-up suggestions and a category breakdown for the Windows
 * drive, and the largest folders, then runs a confirmed clean-up. Page load, the scan button and a
 * drive change all start RefreshAsync. It bumps a version counter and calls RefreshCoreAsync,
 * which cancels the previous pass and runs the suggestion scan, the category scan and the
 * top-folder scan in turn on one token. The _isScanning and _isCleaning flags gate the buttons,
 * and UpdateHero works out the clean button's state from them. A clean-up holds _isCleaning
 * through the deletion and through the rescan that follows, so no other refresh can start in
 * between.
 */
using DiskWise.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DiskWise.Pages
{
    public sealed partial class HomePage : Page
    {
        /// <summary>
        /// Bound to SugList. On each scan the items' PropertyChanged events are wired to
        /// UpdateHero, so toggling a suggestion updates the totals at once.
        /// </summary>
        private readonly ObservableCollection<CleanupItem> _suggestions = new();
        /// <summary>
        /// Replaced at the start of every RefreshCoreAsync pass. Cancelling it on unload stops
        /// whatever pass is running.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Indexes match DrivePicker's items, because the picker's ItemsSource is built from this
        /// list in the same order.
        /// </summary>
        private List<DriveSnapshot> _drives = new();
        /// <summary>
        /// The drive whose header, bar and suggestions are shown. A rescan keeps it by matching its
        /// root.
        /// </summary>
        private DriveSnapshot? _current;
        /// <summary>
        /// Set while the code assigns ItemsSource and SelectedIndex itself, so SelectionChanged
        /// does not start a second refresh.
        /// </summary>
        private bool _suppressPickerEvent;
        private bool _isCleaning;
        private bool _isScanning;
        /// <summary>
        /// Incremented by each RefreshAsync call, and only the newest call may clear _isScanning or
        /// report an error. For example, scan 1 runs and a drive change starts scan 2. When scan 1
        /// ends, its version 1 is not 2, so it leaves the flags and buttons alone.
        /// </summary>
        private int _scanVersion;

        public HomePage()
        {
            InitializeComponent();
            SugList.ItemsSource = _suggestions;
            // The task is discarded, and RefreshAsync catches every exception itself.
            Loaded += (_, _) => _ = RefreshAsync();
            // Later UI updates check IsLoaded, because awaited work may resume after the page is
            // gone.
            Unloaded += (_, _) => _cts.Cancel();
        }

        private Brush Res(string key) => (Brush)Application.Current.Resources[key];

        private async Task RefreshAsync()
        {
            // A clean-up rescans through RescanAfterCleanupAsync, so a separate refresh would
            // fight it for the same state.
            if (_isCleaning)
                return;

            int version = ++_scanVersion;
            _isScanning = true;
            // UpdateHero re-enables CleanBtn later, once the flags allow it.
            ScanBtn.IsEnabled = false;
            CleanBtn.IsEnabled = false;

            try
            {
                await RefreshCoreAsync();
            }
            catch (OperationCanceledException)
            {
                // A newer scan or page navigation superseded this one.
            }
            catch (Exception ex)
            {
                // Errors from a superseded scan, or after the page unloaded, are dropped so they
                // don't cover newer results.
                if (version != _scanVersion || !IsLoaded)
                    return;

                ResultBar.Severity = InfoBarSeverity.Error;
                ResultBar.Title = "Scan could not finish";
                ResultBar.Message = ex.Message;
                ResultBar.IsOpen = true;
            }
            finally
            {
                // If a newer scan is running, clearing the flag here would re-enable its buttons
                // too early.
                if (version == _scanVersion)
                {
                    _isScanning = false;
                    if (IsLoaded)
                    {
                        // ScanBtn stays disabled if a clean-up started meanwhile.
                        ScanBtn.IsEnabled = !_isCleaning;
                        UpdateHero();
                    }
                }
            }
        }

        private async Task RefreshCoreAsync()
        {
            // Each pass keeps its own token in ct, so the checks below refer only to this pass
            // even after _cts is replaced.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            var sw = Stopwatch.StartNew();
            _drives = CategoryScanner.GetFixedDrives();
            if (_drives.Count == 0)
            {
                SubtitleText.Text = "No fixed drives found.";
                return;
            }

            // Preserve the drive selected before a clean-up rescan.
            var systemRoot = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? _drives[0].Root;
            // Keeps the previous drive if it still exists, or else uses the system drive. If the
            // system root is not in the list either, FindIndex gives -1 and Math.Max turns it into
            // 0, the first drive.
            int index = _current == null ? -1 : _drives.FindIndex(d =>
                string.Equals(d.Root, _current.Root, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                index = Math.Max(0, _drives.FindIndex(d =>
                    string.Equals(d.Root, systemRoot, StringComparison.OrdinalIgnoreCase)));
            _current = _drives[index];

            _suppressPickerEvent = true;
            // The labels drop the trailing separator, so a root such as "C:\" shows as "(C:)".
            DrivePicker.ItemsSource = _drives.Select(d => d.Label + " (" + d.Root.TrimEnd('\\', '/') + ")").ToList();
            DrivePicker.SelectedIndex = index;
            _suppressPickerEvent = false;

            ShowDriveHeader(_current);
            // Shows a used/free split until the category scan supplies a breakdown.
            RenderBar(InitialSegments(_current));
            SubtitleText.Text = _current.Label + " (" + _current.Root.TrimEnd('\\', '/') + ") · " +
                                (_isCleaning ? "rescanning after clean-up…" : "scanning…");

            // Only the system drive gets suggestions and a category breakdown. Other drives get a
            // header, used/free bar and top folders.
            bool isSystemDrive = string.Equals(_current.Root, systemRoot, StringComparison.OrdinalIgnoreCase);

            // ---- one pass over the drive --------------------------------------
            if (isSystemDrive)
            {
                List<CleanupItem> items;
                try
                {
                    // The recycle-bin size source is passed only on Windows and null elsewhere.
                    items = await CleanupScanner.ScanAsync(
                        OperatingSystem.IsWindows() ? ShellInterop.RecycleBinBytes : null, ct);
                }
                catch (OperationCanceledException) { return; }

                // A cancel can arrive after the scan has completed normally, so it is checked
                // again before the list is replaced.
                if (ct.IsCancellationRequested)
                    return;

                _suggestions.Clear();
                foreach (var item in items)
                {
                    item.PropertyChanged += (_, _) => UpdateHero();
                    _suggestions.Add(item);
                }
                SugEmptyText.Text = "Nothing significant to clean — this drive is already tidy. 🎉";
                // The empty message shows only when no suggestions came back.
                SugEmptyText.Visibility = _suggestions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateHero();
            }
            else
            {
                // Clearing stops suggestions from the previous drive from being cleaned while
                // another drive is shown.
                _suggestions.Clear();
                // The scanner + cleaner operate on the Windows drive only, so we don't
                // offer suggestions for a secondary data drive.
                SugEmptyText.Visibility = Visibility.Visible;
                SugEmptyText.Text = "Suggestions currently analyse the Windows drive — switch back to see them.";
                UpdateHero();
            }
            // Elapsed time is rounded to whole seconds. It is written before the category and
            // folder scans, so it covers only the suggestion pass.
            SubtitleText.Text = _current.Label + " (" + _current.Root.TrimEnd('\\', '/') + ") · scan finished in " +
                                $"{sw.Elapsed.TotalSeconds:0} s · nothing is deleted without your say-so";

            // ---- onto the bar chart -------------------------------------------
            if (isSystemDrive)
            {
                var done = new List<CategoryResult>();
                // Progress<T> posts back to the UI thread. Each finished category redraws the bar,
                // and whatever is not yet counted stays under "Still scanning…".
                // A post still queued when a newer pass (another drive, say) cancels this one is
                // dropped, so it cannot draw this drive's categories over that drive's bar.
                var progress = new Progress<CategoryResult>(r =>
                {
                    if (ct.IsCancellationRequested) return;
                    // Partial results are drawn with complete false, so the unassigned used space
                    // shows as "Still scanning…".
                    done.Add(r);
                    RenderBar(BuildSegments(_current!, done, complete: false));
                });

                List<CategoryResult> cats;
                try
                {
                    // The final list replaces the partial results, and the remainder is now
                    // labelled "Other".
                    cats = await CategoryScanner.ScanSystemDriveAsync(progress, ct);
                    if (!ct.IsCancellationRequested)
                        RenderBar(BuildSegments(_current, cats, complete: true));
                }
                catch (OperationCanceledException) { return; }
            }

            // ---- the biggest folders once that scan wraps up ------------------
            try
            {
                // Asks for five folders and returns early if the pass was cancelled meanwhile.
                var top = await CategoryScanner.TopFoldersAsync(5, ct);
                if (ct.IsCancellationRequested)
                    return;

                // The first entry's size is the scale maximum for every row. An empty list uses 1
                // so the maximum is never zero.
                double max = top.Count > 0 ? top[0].Bytes : 1;
                TopList.ItemsSource = top.Select(t => new TopFolderVm(t.Name, ByteSize.Format(t.Bytes), t.Bytes, max)).ToList();
                TopSubText.Text = "Largest folders found in this scan";
            }
            catch (OperationCanceledException) { }
        }

        // ------------- display helpers ---------------------------------------

        private void ShowDriveHeader(DriveSnapshot d)
        {
            // Root separators are trimmed as in the picker labels.
            DriveNameText.Text = d.Label + " (" + d.Root.TrimEnd('\\', '/') + ")";
            DriveStatText.Text = $"{ByteSize.Format(d.UsedBytes)} used of {ByteSize.Format(d.TotalBytes)} · " +
                                 $"{ByteSize.Format(d.FreeBytes)} free";

            HealthRing.Value = d.UsedPercent;
            HealthPct.Text = $"{d.UsedPercent:0}%";
            HealthLine1.Text = $"{d.UsedPercent:0}% full";
            HealthLine2.Text = ByteSize.Format(d.FreeBytes) + " still free";
            // Above 90% used, the third line switches to the warning text and brush.
            if (d.UsedPercent > 90) { HealthLine3.Text = "⚠ Running low on space"; HealthLine3.Foreground = Res("StatusWarning"); }
            else { HealthLine3.Text = "✓ Healthy amount of free space"; HealthLine3.Foreground = Res("StatusGood"); }
        }

        /// <summary>Used vs free, shown before the per-category scan starts.</summary>
        private List<(string Name, long Bytes, Brush? Brush)> InitialSegments(DriveSnapshot d) => new()
        {
            ("Used", d.UsedBytes, Res("Series1")),
            ("Free space", d.FreeBytes, null),
        };

        /// <summary>
        /// Adds the four named categories in a fixed order with brushes Series1 to Series4,
        /// skipping any that are absent or zero. The rest of the used space, floored at zero,
        /// becomes one remainder segment. For example, 200 GB used with apps at 80 and media at 50
        /// leaves 70 GB for the remainder. If the categories add up to 210 GB, the remainder is 0
        /// and RenderBar hides it.
        /// </summary>
        private List<(string Name, long Bytes, Brush? Brush)> BuildSegments(DriveSnapshot d, List<CategoryResult> cats, bool complete)
        {
            string[] order = { "Apps & games", "Media & photos", "Documents", "Temporary files" };
            string[] resKeys = { "Series1", "Series2", "Series3", "Series4" };

            var segs = new List<(string Name, long Bytes, Brush? Brush)>();
            long accounted = 0;

            for (int i = 0; i < order.Length; i++)
            {
                // Categories are matched by exact name. One whose name is not in order is not
                // drawn and its bytes fall into the remainder.
                var cat = cats.FirstOrDefault(c => c.Name == order[i]);
                if (cat != null && cat.Bytes > 0)
                {
                    segs.Add((cat.Name, cat.Bytes, Res(resKeys[i])));
                    accounted += cat.Bytes;
                }
            }

            // "Other" = the rest of the used space, made of everything on the drive that
            // isn't one of the named groups (system/program files, logs, downloads…).
            long other = Math.Max(0, d.UsedBytes - accounted);
            segs.Add((complete ? "Other" : "Still scanning…", other, Res("Series5")));
            // A null brush here becomes the FreeSegment brush in RenderBar.
            segs.Add(("Free space", d.FreeBytes, null));
            return segs;
        }

        private void RenderBar(List<(string Name, long Bytes, Brush? Brush)> segs)
        {
            // When the total is zero or less, the bar is left empty and the legend keeps its old
            // items.
            SegBar.Children.Clear();
            SegBar.ColumnDefinitions.Clear();

            long total = segs.Sum(s => s.Bytes);
            if (total <= 0) return;

            // Zero-byte segments are dropped first, so the column indexes and the first/last
            // corner tests apply to visible segments only.
            var visible = segs.Where(s => s.Bytes > 0).ToList();

            for (int i = 0; i < visible.Count; i++)
            {
                var (name, bytes, brush) = visible[i];

                // Star widths follow byte counts, with a floor of 1/400 of the total so tiny
                // segments stay visible. On a 500 GB total, a 100 MB segment is widened to 1.25
                // GB.
                SegBar.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(Math.Max(bytes, total / 400.0), GridUnitType.Star)
                });

                // CornerRadius goes top-left, top-right, bottom-right, bottom-left. The first
                // segment rounds its left side and the last its right side, and a single segment
                // rounds all four corners.
                var seg = new Border
                {
                    Background = brush ?? Res("FreeSegment"),
                    CornerRadius = new CornerRadius(i == 0 ? 4 : 0, i == visible.Count - 1 ? 4 : 0,
                                                   i == visible.Count - 1 ? 4 : 0, i == 0 ? 4 : 0)
                };
                // The percentage uses the real byte count, not the widened column width.
                double pct = (double)bytes / total * 100.0;
                ToolTipService.SetToolTip(seg, $"{name} — {ByteSize.Format(bytes)} · {pct:0}% of drive");
                Grid.SetColumn(seg, i);
                SegBar.Children.Add(seg);
            }

            LegendList.ItemsSource = visible.Select(s =>
                new LegendVm(s.Name, ByteSize.Format(s.Bytes), s.Brush ?? Res("FreeSegment"))).ToList();
        }

        private void UpdateHero()
        {
            // Sums only the selected suggestions. For example, 1.2 GB and 300 MB selected gives
            // 1.5 GB.
            long reclaim = _suggestions.Where(s => s.IsSelected).Sum(s => s.SizeBytes);
            int selected = _suggestions.Count(s => s.IsSelected);

            HeroNum.Text = ByteSize.Format(reclaim);
            HeroCap.Text = selected > 0
                ? $"safe to reclaim right now · {selected} of {_suggestions.Count} suggestions selected"
                : "select suggestions below to reclaim space";
            // During a scan the button text shows progress instead of the amount.
            CleanBtn.Content = _isScanning
                ? (_isCleaning ? "Rescanning…" : "Scanning…")
                : (selected > 0 ? "Free up " + ByteSize.Format(reclaim) : "Nothing selected");
            // Clean-up needs a selection and Windows, and no scan or clean-up in progress.
            CleanBtn.IsEnabled = selected > 0 && OperatingSystem.IsWindows() && !_isCleaning && !_isScanning;
        }

        // ------------- Clean up -----------------------------------------------

        private async void CleanBtn_Click(object sender, RoutedEventArgs e)
        {
            // async void click handler. The flag blocks a second clean-up while one is open or
            // running.
            if (_isCleaning) return;

            // Selected items are captured before the dialog, and this snapshot is what gets
            // cleaned.
            var toClean = _suggestions.Where(s => s.IsSelected).ToList();
            if (toClean.Count == 0) return;
            long bytes = toClean.Sum(s => s.SizeBytes);

            // Set before the dialog opens, so refreshes and drive changes are ignored while the
            // user decides.
            _isCleaning = true;
            CleanBtn.IsEnabled = false;

            try
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Free up " + ByteSize.Format(bytes) + "?",
                    Content = "This will clean:\n\n" +
                              string.Join("\n", toClean.Select(s => "  •  " + s.Name + " — " + s.SizeText)) +
                              "\n\nFiles go to the Recycle Bin (except emptying the bin itself). " +
                              "Files currently in use or requiring administrator access will be reported.",
                    PrimaryButtonText = "Clean now",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary
                };

                // Cancelling returns through finally, which resets the flag and the controls.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                    return;

                // Locks the list, scan button, picker and window navigation while files are being
                // removed.
                SetCleanupUiEnabled(false);
                CleanProgress.IsActive = true;

                // Counts reported by the cleaner are shown in the button text, but only while the
                // page is loaded.
                var progress = new Progress<(int done, int total)>(p =>
                {
                    if (IsLoaded)
                        CleanBtn.Content = $"Cleaning {p.done} of {p.total}…";
                });

                var result = await ShellInterop.CleanAsync(toClean, progress);

                // If the page unloaded during the clean-up, the result handling and rescan are
                // skipped and only finally runs.
                if (IsLoaded)
                {
                    // Succeeded items leave the list and failed ones are deselected, so the new
                    // totals cover only what is left.
                    foreach (var itemResult in result.Items)
                    {
                        if (itemResult.Succeeded)
                            _suggestions.Remove(itemResult.Item);
                        else
                            itemResult.Item.IsSelected = false;
                    }

                    // Re-reads the drive so free space reflects the deletions before the full
                    // rescan.
                    RefreshDriveHeader();
                    UpdateHero();
                    ResultBar.Severity = result.FailedItemCount == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
                    ResultBar.Title = result.FailedItemCount == 0
                        ? "Clean-up finished"
                        : "Clean-up finished with skipped files";
                    // Successes give a processed count only. On failure the advice adds running as
                    // administrator only when not already elevated.
                    string partialResult = result.FailedItemCount == 0
                        ? $"{result.RemovedPathCount} file or folder entries processed."
                        : ShellInterop.IsRunningElevated()
                            ? $"{result.RemovedPathCount} entries processed; {result.FailedItemCount} clean-up categories had errors ({result.FailedPathCount} paths remain). Close the apps using those files, then try again."
                            : $"{result.RemovedPathCount} entries processed; {result.FailedItemCount} clean-up categories had errors ({result.FailedPathCount} paths remain). Close apps using those files or run DiskWise as administrator, then try again.";
                    ResultBar.Message = partialResult + " Rescanning now…";
                    ResultBar.IsOpen = true;

                    // Keep clean-up locked while the rescan has exclusive ownership
                    // of the drive and UI state it is replacing.
                    bool rescanCompleted = await RescanAfterCleanupAsync();
                    // Success is reported only when the rescan returned true and the page is still
                    // shown.
                    if (rescanCompleted && IsLoaded)
                        ResultBar.Message = partialResult + " Scan results updated.";
                }
            }
            catch (Exception ex)
            {
                // Failures during the dialog or clean-up go to the same InfoBar as scan errors.
                if (IsLoaded)
                {
                    ResultBar.Severity = InfoBarSeverity.Error;
                    ResultBar.Title = "Clean-up could not finish";
                    ResultBar.Message = ex.Message;
                    ResultBar.IsOpen = true;
                }
            }
            finally
            {
                // The flag and window navigation are always restored, even if the page is
                // unloaded. Page controls are touched only while loaded.
                _isCleaning = false;
                if (App.MainWindow is MainWindow window)
                    window.SetNavigationEnabled(true);
                if (IsLoaded)
                {
                    SugList.IsEnabled = true;
                    ScanBtn.IsEnabled = !_isScanning;
                    DrivePicker.IsEnabled = true;
                    CleanProgress.IsActive = false;
                    UpdateHero();
                }
            }
        }

        /// <summary>
        /// Calls RefreshCoreAsync directly, because RefreshAsync returns early while _isCleaning is
        /// set. It sets _isScanning itself and does not change _scanVersion. It returns false when
        /// cancellation or an error escapes the core.
        /// </summary>
        private async Task<bool> RescanAfterCleanupAsync()
        {
            _isScanning = true;
            try
            {
                // Overwrites the clean-up progress text left in the button.
                CleanBtn.Content = "Rescanning…";
                SubtitleText.Text = _current == null
                    ? "Rescanning after clean-up…"
                    : _current.Label + " (" + _current.Root.TrimEnd('\\', '/') + ") · rescanning after clean-up…";
                await RefreshCoreAsync();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // A rescan error is shown as a warning, since the clean-up itself already
                // finished.
                if (IsLoaded)
                {
                    ResultBar.Severity = InfoBarSeverity.Warning;
                    ResultBar.Title = "Clean-up finished, but rescan failed";
                    ResultBar.Message = ex.Message;
                    ResultBar.IsOpen = true;
                }
                return false;
            }
            finally
            {
                // Cleared here because RefreshAsync's version check does not cover this path.
                _isScanning = false;
            }
        }

        private void SetCleanupUiEnabled(bool enabled)
        {
            // The cleaner operates on paths captured before deletion, so users must
            // not switch drives while those items are being removed.
            SugList.IsEnabled = enabled;
            // Re-enabling the scan button still respects a scan that is running.
            ScanBtn.IsEnabled = enabled && !_isScanning;
            DrivePicker.IsEnabled = enabled;
            if (App.MainWindow is MainWindow window)
                window.SetNavigationEnabled(enabled);
        }

        /// <summary>
        /// Looks the current drive up again by root. If it is gone, _current becomes null and the
        /// header keeps its old values. _drives is replaced, but the picker list is rebuilt only by
        /// the rescan that follows.
        /// </summary>
        private void RefreshDriveHeader()
        {
            if (_current == null) return;
            var root = _current.Root;
            _drives = CategoryScanner.GetFixedDrives();
            _current = _drives.FirstOrDefault(d => string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
            if (_current == null) return;
            ShowDriveHeader(_current);
            RenderBar(InitialSegments(_current));
        }

        /// <summary>
        /// Ignored while a scan or clean-up is active, so only one pass owns the UI at a time.
        /// </summary>
        private void ScanBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isCleaning || _isScanning)
                return;

            _ = RefreshAsync();
        }

        /// <summary>
        /// Ignored during clean-up and during the page's own picker updates.
        /// </summary>
        private void DrivePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressPickerEvent || _isCleaning) return;
            int i = DrivePicker.SelectedIndex;
            // SelectedIndex can be -1 when the selection is cleared.
            if (i < 0 || i >= _drives.Count) return;
            _current = _drives[i];
            _ = RefreshAsync();
        }

        /// <summary>
        /// Legend row data: segment name, formatted size and brush.
        /// </summary>
        private sealed record LegendVm(string Name, string SizeText, Brush Brush);

        /// <summary>
        /// Largest-folder row data. Value and Max carry raw byte counts next to the formatted text.
        /// </summary>
        private sealed record TopFolderVm(string Name, string SizeText, double Value, double Max);
    }
}
