/*
 * Shows the QSO list of a shared LogBook in a data grid, through a sorted and filtered collection
 * view, and keeps every change in memory until the user saves. Typing in the search box restarts a
 * short timer; when it fires, row edits are committed, the view is refreshed through Match, and
 * the count, file line and title are rewritten. Load, save, add, delete and the statistics window
 * all commit pending edits first, then act on the log and refresh the view. Closing asks about
 * unsaved changes once, and choosing to discard reloads the log from its file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CwDecoder
{
    /// <summary>
    /// Window with the QSO table of the ADIF log (<see cref="LogBook"/>). Edits, additions and
    /// deletions mark the log as unsaved; nothing is written to disk until the user presses
    /// <b>SAVE</b>.
    /// </summary>
    public partial class LogWindow : Window
    {
        private readonly LogBook _log;
        /// <summary>
        /// This is the default view of the collection, which WPF shares with any other binding to
        /// the same collection that has no view of its own. Those bindings see this sort and filter
        /// too.
        /// </summary>
        private readonly ICollectionView _view;
        /// <summary>
        /// Debounce: each keystroke restarts the timer, so the view is refreshed only after 180 ms
        /// without typing.
        /// </summary>
        private readonly DispatcherTimer _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        /// <summary>
        /// Null while no statistics window is open; that window's Closed handler resets it.
        /// </summary>
        private StatsWindow? _stats;
        /// <summary>
        /// Set once closing has been confirmed, so a repeated Closing event skips the prompt and
        /// the save.
        /// </summary>
        private bool _closingHandled;

        private const string AdifFilter = "ADIF (*.adi;*.adif)|*.adi;*.adif|All files (*.*)|*.*";

        public LogWindow(LogBook log)
        {
            InitializeComponent();
            _log = log;
            _view = CollectionViewSource.GetDefaultView(_log.Qsos);
            // Cleared first because the shared default view may already carry sort descriptions.
            _view.SortDescriptions.Clear();
            // Default: newest QSO first.
            _view.SortDescriptions.Add(new SortDescription("SortKey", ListSortDirection.Descending));
            _view.Filter = Match;
            dgLog.ItemsSource = _view;

            // Stopping inside the tick makes it fire once per typing pause instead of every 180
            // ms.
            _searchTimer.Tick += (s, e) => { _searchTimer.Stop(); ApplyFilter(); };
            _log.Changed += OnLogChanged;
            // The LogBook can outlive this window, so the handler is unhooked here; otherwise a
            // closed window would keep receiving Changed events.
            Closed += (s, e) =>
            {
                _log.Changed -= OnLogChanged;
                _searchTimer.Stop();
                try { _stats?.Close(); } catch { }
            };
            UpdateInfo();
        }

        /// <summary>Commits any row being edited (so no edit is left half-baked when a filter or
        /// the save operates on the table).</summary>
        public void CommitPendingEdits()
        {
            // Errors during the commit are swallowed, so a row that fails validation stays as it
            // is and the caller goes on.
            try { dgLog.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        }

        // ------------------------------------------------------------------ filter / search

        private bool Match(object o)
        {
            // Every space-separated token must occur somewhere in SearchText, case-insensitively
            // and in any order. For example, "dl cw" matches only rows containing both "DL" and
            // "CW". A blank or whitespace-only search shows all rows.
            if (o is not Qso q) return false;
            string text = tbSearch?.Text.Trim() ?? "";
            if (text.Length == 0) return true;
            string hay = q.SearchText;
            foreach (string tok in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (hay.IndexOf(tok, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private void TbSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _searchTimer.Stop();
            _searchTimer.Start(); // the list update is delayed by 180 ms
        }

        private void ApplyFilter()
        {
            CommitPendingEdits();
            try { _view.Refresh(); } catch { }
            UpdateInfo();
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            tbSearch.Clear();
            tbSearch.Focus();
        }

        private void OnLogChanged() => UpdateInfo();

        private void UpdateInfo()
        {
            int total = _log.Qsos.Count;
            int shown = 0;
            // ICollectionView has no Count, so the rows that pass the filter are counted by
            // enumerating it.
            foreach (object _ in _view) shown++;
            // For example, 12 matching rows out of 340 give "12 / 340 QSO"; with no filter, "340
            // QSO".
            tbCount.Text = shown == total ? $"{total} QSO" : $"{shown} / {total} QSO";
            tbFile.Text = (_log.FilePath.Length > 0 ? _log.FilePath : "(no file - use SAVE AS)") +
                          (_log.Dirty ? "   * unsaved changes" : "");
            Title = "CW STATION - LOG" + (_log.Dirty ? " *" : "");
        }

        // ------------------------------------------------------------------ save / load

        /// <summary>Resolves the unsaved buffer when loading another file: YES = save,
        /// NO = discard, CANCEL = abort.</summary>
        private bool ConfirmDiscard()
        {
            // True means the caller may go on. On YES the result of SaveNow decides, so a failed
            // or cancelled save also stops the load.
            if (!_log.Dirty) return true;
            var r = MessageBox.Show(this, "The log has unsaved changes. Save them first?", "LOG",
                                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return false;
            if (r == MessageBoxResult.Yes) return SaveNow();
            return true; // discard
        }

        /// <summary>Saves the log to its current ADIF file (if none → SaveAs()).</summary>
        private bool SaveNow()
        {
            CommitPendingEdits();
            // Without a path the save becomes a SaveAs, which returns false if the dialog is
            // cancelled.
            if (_log.FilePath.Length == 0) return SaveAs();
            // Errors are shown and turned into false, so callers such as closing and loading stop
            // instead of losing data.
            try { _log.Save(); return true; }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to save the log: " + ex.Message, "LOG",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>Saves the log to a chosen ADIF file (.adi).</summary>
        private bool SaveAs()
        {
            CommitPendingEdits();
            var dlg = new SaveFileDialog
            {
                Filter = AdifFilter,
                DefaultExt = ".adi",
                FileName = _log.FilePath.Length > 0 ? Path.GetFileName(_log.FilePath) : "LOG.ADI",
                Title = "Save the log in ADIF format",
            };
            if (dlg.ShowDialog(this) != true) return false;
            try { _log.Save(dlg.FileName); return true; }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to save the log: " + ex.Message, "LOG",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e) => SaveNow();

        private void BtnSaveAs_Click(object sender, RoutedEventArgs e) => SaveAs();

        /// <summary>Opens another ADIF file (.adi / .adif): either as the current log or importing
        /// its QSO into the current one (duplicates are skipped).</summary>
        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = AdifFilter,
                Title = "Open an ADIF log (.adi / .adif)",
            };
            if (dlg.ShowDialog(this) != true) return;
            CommitPendingEdits();
            try
            {
                bool asImport = false;
                // The question is asked only when the log holds QSOs and the chosen file is not
                // the current one, compared case-insensitively. Re-opening the same file or
                // loading into an empty log goes straight to replacing.
                if (_log.Qsos.Count > 0 &&
                    !string.Equals(dlg.FileName, _log.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    var ask = MessageBox.Show(this,
                        $"A log is already open ({_log.Qsos.Count} QSO).\n\n" +
                        "YES = open this file as the current log (replaces the one in memory)\n" +
                        "NO = import its QSO into the current log (duplicates are skipped)",
                        "LOAD ADIF", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (ask == MessageBoxResult.Cancel) return;
                    // NO means import. YES falls through to the replace path.
                    asImport = ask == MessageBoxResult.No;
                }
                if (asImport)
                {
                    int added = _log.ImportFrom(dlg.FileName);
                    MessageBox.Show(this, $"{added} new QSO imported.\n" +
                        "Press SAVE to write them to " +
                        (_log.FilePath.Length > 0 ? Path.GetFileName(_log.FilePath) : "a file") + ".",
                        "LOAD ADIF", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // The unsaved-changes prompt applies only to replacing; an import keeps
                    // pending changes and adds to them.
                    if (!ConfirmDiscard()) return;
                    int n = _log.LoadFrom(dlg.FileName);
                    MessageBox.Show(this, $"{n} QSO loaded from {Path.GetFileName(dlg.FileName)}.",
                        "LOAD ADIF", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // The view is refreshed after either path, so the filter and count reflect the new
                // contents.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to read the file: " + ex.Message, "LOAD ADIF",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------------ header buttons

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingEdits();
            // Clearing the search keeps the filter from hiding the blank new row. ApplyFilter runs
            // now rather than waiting for the timer that TextChanged restarts.
            if (tbSearch.Text.Length > 0) tbSearch.Clear();
            ApplyFilter(); // so the new row is in the visible part of the view
            // The new QSO gets the current UTC time, mode CW and reports 599/599.
            var q = Qso.Create("", DateTime.UtcNow, 0, "CW", "599", "599", "", "", "");
            // Empty callsign — the new row is focused on the CALL cell below, ready to type.
            q.Set("CALL", "");
            _log.Add(q);
            // A second refresh places the added row by the descending SortKey and lets the filter
            // include it before it is selected.
            ApplyFilter();
            dgLog.SelectedItem = q;
            dgLog.ScrollIntoView(q);
            // Index 2 must stay the CALL column; reordering columns in XAML moves the starting
            // edit cell.
            dgLog.CurrentCell = new DataGridCellInfo(q, dgLog.Columns[2]); // CALL
            dgLog.Focus();
            dgLog.BeginEdit();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingEdits();
            // The selection is copied to a list because removing rows changes SelectedItems while
            // it is being read.
            var sel = dgLog.SelectedItems.OfType<Qso>().ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show(this, "Select one or more QSO first.", "DELETE",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(this, $"Delete {sel.Count} QSO?\n(The file is changed only when you press SAVE.)",
                                "DELETE", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;
            // The removal happens only in memory; the file changes only on SAVE.
            _log.Remove(sel);
            ApplyFilter();
        }

        private void BtnStats_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingEdits();
            // Only one statistics window exists at a time; a second click brings it forward.
            if (_stats != null) { _stats.Activate(); return; }
            _stats = new StatsWindow(_log) { Owner = this };
            // Clearing the field lets the next click create a fresh window.
            _stats.Closed += (s, a) => _stats = null;
            _stats.Show();
        }

        // ------------------------------------------------------------------ closing

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (_closingHandled) return;
            CommitPendingEdits();
            // A log with no unsaved changes closes without a prompt.
            if (!_log.Dirty) return;
            var r = MessageBox.Show(this, "The log has unsaved changes.\n\nYES = save\nNO = discard the changes",
                                    "LOG", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            // A cancelled or failed save cancels the close, so the window stays open with the
            // changes.
            if (r == MessageBoxResult.Yes) { if (!SaveNow()) { e.Cancel = true; return; } }
            else { try { _log.Reload(); } catch { } } // discard the changes
            // Marks closing as handled only after the user has decided, so a close cancelled
            // earlier is asked again next time.
            _closingHandled = true;
        }
    }
}
