/*
 * Shows sales rows from an Access database in a grid, filtered by a date range and by the "Τρ
 * Αποστολής" value. On load, the window reads the database path and grid font size from a text
 * file under the user's roaming AppData folder, fills the grid, and then reloads it every 30
 * seconds. LoadData is the single reload path, used at startup and by the timer, the buttons and
 * the item dialog. Each reload fills _dt, rebuilds the combo, reapplies the filter and updates the
 * counters. Message boxes and child dialogs pause the timer so that a reload does not fire behind
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RenmeRex
{
    public partial class MainWindow : Window
    {
        public static readonly string SettingsFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RenmeRex", "settings.txt");

        /// <summary>
        /// Result of the last successful load, and the source of the grid's DefaultView; it stays
        /// null until a load succeeds.
        /// </summary>
        private DataTable _dt;
        /// <summary>
        /// Set while PopulateTroposCombo rebuilds the combo, so cmbTropos_SelectionChanged ignores
        /// the selection events that the rebuild raises.
        /// </summary>
        private bool _updatingTropos = false;
        private DispatcherTimer _autoRefreshTimer;
        private const int AutoRefreshSeconds = 30;

        /// <summary>
        /// First combo item; selecting it clears the row filter.
        /// </summary>
        private const string AllTropos = "(Όλοι)";
        private const double FontStep = 1.0;
        private const double FontMin = 10;
        private const double FontMax = 28;

        // Columns that are not shown in the grid
        private static readonly HashSet<string> HiddenColumns = new HashSet<string>(
            new[] { "Εκτ", "Μετ", "ΔΑ", "Κατάσταση", "noread", "UID", "MARK", "Πινακίδα", "IsChecked" },
            StringComparer.OrdinalIgnoreCase);

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The two ? parameters are positional in OleDb, so the from value must be added before the
        /// to value. LoadData, the grid columns, HiddenColumns and the double-click handler all
        /// look columns up by these aliases, so renaming an alias breaks them.
        /// </summary>
        private const string SalesQuery = @"
SELECT  p.timologioid            AS [ID],
        t.TIMOLOGIONAME          AS [Τύπος],
        p.timologioar            AS [Αρ],
        p.customername           AS [Πελάτης],
        p.mydate                 AS [Ημερομηνία],
        p.fpa                    AS [ΦΠΑ],
        p.synolo                 AS [Σύνολο],
        p.PrintYesNo             AS [Εκτ],
        p.metasximatistike       AS [Μετ],
        t.isdeltioapostolis      AS [ΔΑ],
        p.statusOrder            AS [Κατάσταση],
        p.noread,
        p.TroposPliromis         AS [Τρόπος],
        p.troposapostolis        AS [Τρ Αποστολής],
        p.UID,
        p.MARK,
        p.Pinakida               AS [Πινακίδα],
        p.RemoteOrder,
        p.[checked]              AS [IsChecked]
FROM    polhseis AS p
        INNER JOIN timologia_cat AS t
                ON p.TIMOLOGIONAME = t.TIMOLOGIOID
WHERE   p.mydate BETWEEN ? AND ?
        AND t.notvisible = FALSE
        AND p.RemoteOrder IS NOT NULL
ORDER BY p.RemoteOrder DESC, p.mydate DESC, p.timologioar DESC";

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();

            var today = DateTime.Today;
            // The range defaults to the first day of the current month through today, e.g. 1st to
            // 15th when today is the 15th.
            dpFrom.SelectedDate = new DateTime(today.Year, today.Month, 1);
            dpTo.SelectedDate = today;

            // A load is attempted only when the file exists, so a missing path shows no warning
            // box at startup.
            if (!string.IsNullOrWhiteSpace(txtDbPath.Text) && System.IO.File.Exists(txtDbPath.Text))
                LoadData();

            // Auto-refresh every 30 seconds
            _autoRefreshTimer = new DispatcherTimer();
            _autoRefreshTimer.Interval = TimeSpan.FromSeconds(AutoRefreshSeconds);
            // Each tick reloads from the database; LoadData pauses the timer while it shows a
            // warning or error box, so boxes do not stack every 30 seconds.
            _autoRefreshTimer.Tick += (s, args) => LoadData();
            // This runs after the first LoadData, so during that call _autoRefreshTimer is still
            // null and the ?. calls in LoadData do nothing.
            _autoRefreshTimer.Start();

            // Hide the activate button once a code has been activated
            if (!string.IsNullOrEmpty(Properties.Settings.Default.ActivationCode))
                btnActivation.Visibility = Visibility.Collapsed;
        }

        // ---- settings (DB path persistence) ----
        private void LoadSettings()
        {
            // Any read or parse error is ignored, leaving whatever was already set.
            try
            {
                if (System.IO.File.Exists(SettingsFilePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(SettingsFilePath);
                    // An empty file falls back to the default path.
                    txtDbPath.Text = lines.Length > 0 ? lines[0].Trim() : @"C:\belledex\belledex.sdf";
                    double size;
                    // The size is clamped into FontMin..FontMax, so a stored "40" becomes 28 and
                    // "5" becomes 10; if the line will not parse, the XAML font size stays.
                    if (lines.Length > 1 && double.TryParse(lines[1], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out size))
                        dgSales.FontSize = Math.Max(FontMin, Math.Min(FontMax, size));
                }
                else
                {
                    txtDbPath.Text = @"C:\belledex\belledex.sdf";
                }
            }
            catch { }
        }

        private void SaveSettings()
        {
            try
            {
                // The file is rewritten whole, so the third line is read back first to keep it;
                // when it is absent, "13" is written in its place.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsFilePath));
                // Preserve the existing third line (line[2]) if present
                string[] existing = System.IO.File.Exists(SettingsFilePath)
                    ? System.IO.File.ReadAllLines(SettingsFilePath) : new string[0];
                System.IO.File.WriteAllLines(SettingsFilePath, new[]
                {
                    txtDbPath.Text.Trim(),
                    dgSales.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    existing.Length > 2 ? existing[2] : "13"
                });
            }
            catch { }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Επιλογή βάσης Belledex",
                Filter = "Access Database (*.mdb;*.sdf)|*.mdb;*.sdf|Όλα τα αρχεία (*.*)|*.*",
                CheckFileExists = true
            };
            // The dialog opens in the folder of the current database only when that path points to
            // an existing file.
            if (System.IO.File.Exists(txtDbPath.Text))
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(txtDbPath.Text);

            if (dlg.ShowDialog() == true)
            {
                txtDbPath.Text = dlg.FileName;
                SaveSettings();
                LoadData();
            }
        }

        public string GetConnectionString()
        {
            string path = txtDbPath.Text.Trim();
            // The path is inserted as typed, after trimming, for the Jet 4.0 OLE DB provider; the
            // same string is also handed to ItemsWindow.
            return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path + ";Persist Security Info=False;";
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();   // persist the edited path
            LoadData();
        }

        private void btnFontPlus_Click(object sender, RoutedEventArgs e)
        {
            // The limit is checked before stepping, and each click saves the new size so it is
            // restored on the next start.
            if (dgSales.FontSize < FontMax) dgSales.FontSize += FontStep;
            SaveSettings();
        }

        private void btnFontMinus_Click(object sender, RoutedEventArgs e)
        {
            if (dgSales.FontSize > FontMin) dgSales.FontSize -= FontStep;
            SaveSettings();
        }

        private void LoadData()
        {
            string dbPath = txtDbPath.Text.Trim();
            // The timer is stopped around the box so that auto-refresh ticks cannot queue up
            // further warnings while it is open.
            if (!System.IO.File.Exists(dbPath))
            {
                _autoRefreshTimer?.Stop();
                MessageBox.Show("Δεν βρέθηκε το αρχείο της βάσης:\n" + dbPath, "Σφάλμα", MessageBoxButton.OK, MessageBoxImage.Warning);
                _autoRefreshTimer?.Start();
                return;
            }

            // A cleared date picker counts as today.
            DateTime from = dpFrom.SelectedDate ?? DateTime.Today;
            DateTime to = dpTo.SelectedDate ?? DateTime.Today;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                var dt = new DataTable();
                using (var conn = new OleDbConnection(GetConnectionString()))
                using (var cmd = new OleDbCommand(SalesQuery, conn))
                {
                    cmd.Parameters.Add("@from", OleDbType.Date).Value = from.Date;
                    // This extends the end date to its last second, e.g. 15/03 becomes 15/03
                    // 23:59:59, so rows timed during the last day are included.
                    cmd.Parameters.Add("@to", OleDbType.Date).Value = to.Date.AddDays(1).AddSeconds(-1);

                    conn.Open();
                    using (var da = new OleDbDataAdapter(cmd))
                        da.Fill(dt);
                }

                // _dt is replaced only after Fill succeeds; on failure, the previous rows stay in
                // the grid.
                _dt = dt;
                // The combo must be rebuilt before filtering, because ApplyTroposFilter reads its
                // selection.
                PopulateTroposCombo();
                ApplyTroposFilter();

                int anekplirotes = 0;
                // Counts cover all loaded rows, not only the filtered view. A row counts as
                // checked only when IsChecked is a true bool, and DBNull counts as unchecked. For
                // example, 10 rows with 3 true give 7 and 3.
                foreach (DataRow dr in dt.Rows)
                {
                    object chk = dr["IsChecked"];
                    if (chk is bool isChecked && isChecked)
                        continue;
                    anekplirotes++;
                }
                int elegmenes = dt.Rows.Count - anekplirotes;
                lblAnekplirotes.Text = anekplirotes.ToString();
                lblElegmenes.Text = elegmenes.ToString();

                // This replaces the status text that ApplyTroposFilter just wrote, so the filter
                // message shows only after a combo change.
                lblStatus.Text = string.Format("Βρέθηκαν {0} εγγραφές  ({1:dd/MM/yyyy} - {2:dd/MM/yyyy})",
                    dt.Rows.Count, from, to);
            }
            catch (Exception ex)
            {
                _autoRefreshTimer?.Stop();
                MessageBox.Show("Σφάλμα κατά τη φόρτωση:\n\n" + ex.Message, "Σφάλμα", MessageBoxButton.OK, MessageBoxImage.Error);
                _autoRefreshTimer?.Start();
                lblStatus.Text = "Σφάλμα";
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void PopulateTroposCombo()
        {
            _updatingTropos = true;
            try
            {
                // The previous choice is read before Items.Clear, so it can be restored when the
                // new data still contains it; otherwise the selection falls back to AllTropos.
                string current = cmbTropos.SelectedItem as string;
                // Values are sorted ignoring case, and values that differ only in case collapse to
                // the first one seen. DBNull and blank values are left out.
                var values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow dr in _dt.Rows)
                {
                    object v = dr["Τρ Αποστολής"];
                    if (v == DBNull.Value) continue;
                    string s = v.ToString().Trim();
                    if (s.Length > 0) values.Add(s);
                }

                cmbTropos.Items.Clear();
                cmbTropos.Items.Add(AllTropos);
                foreach (string v in values) cmbTropos.Items.Add(v);
                cmbTropos.SelectedItem = (current != null && cmbTropos.Items.Contains(current)) ? current : AllTropos;
            }
            finally
            {
                _updatingTropos = false;
            }
        }

        private void ApplyTroposFilter()
        {
            if (_dt == null) return;

            // Filtering goes through _dt.DefaultView, so the view keeps its RowFilter until the
            // next call sets it again.
            DataView view = _dt.DefaultView;
            string selected = cmbTropos.SelectedItem as string;

            if (string.IsNullOrEmpty(selected) || selected == AllTropos)
                view.RowFilter = "";
            else
                // Escape single quotes for the RowFilter expression
                view.RowFilter = "[Τρ Αποστολής] = '" + selected.Replace("'", "''") + "'";

            dgSales.ItemsSource = view;

            // When the filter hides rows, the status shows both counts; otherwise it shows one
            // count.
            if (view.Count != _dt.Rows.Count)
                lblStatus.Text = string.Format("Εμφανίζονται {0} από {1} εγγραφές (Τρόπος Αποστολής: {2})",
                    view.Count, _dt.Rows.Count, selected);
            else
                lblStatus.Text = string.Format("Εμφανίζονται {0} εγγραφές", view.Count);
        }

        private void cmbTropos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_updatingTropos) return;
            ApplyTroposFilter();
        }

        private void dgSales_AutoGeneratingColumn(object sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
        {
            // These columns are still queried, and IsChecked feeds the counters, but the grid does
            // not show them.
            if (HiddenColumns.Contains(e.PropertyName))
            {
                e.Cancel = true;
                return;
            }
            // Format date columns
            if (e.PropertyType == typeof(DateTime))
            {
                // Only text columns get the day/month/year format; other generated column types
                // keep the default.
                var tc = e.Column as System.Windows.Controls.DataGridTextColumn;
                if (tc != null)
                    tc.Binding.StringFormat = "dd/MM/yyyy";
            }
        }

        private void dgSales_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView row = dgSales.SelectedItem as DataRowView;
            if (row == null) return;

            object idObj = row["ID"];
            // Rows without an ID are ignored, since ItemsWindow takes the ID as an int.
            if (idObj == null || idObj == DBNull.Value) return;

            // DBNull becomes an empty string, so the header texts never contain "DBNull" text.
            string ColumnText(string col) => row[col] == DBNull.Value ? "" : row[col].ToString();

            string dateStr;
            var dateVal = row["Ημερομηνία"];
            if (dateVal is DateTime date) dateStr = date.ToString("dd/MM/yyyy");
            else dateStr = ColumnText("Ημερομηνία");

            // The timer stays stopped while the modal dialog is open, so no reload replaces the
            // grid behind it.
            _autoRefreshTimer?.Stop();
            var items = new ItemsWindow(
                Convert.ToInt32(idObj),
                GetConnectionString(),
                ColumnText("Πελάτης"),
                ColumnText("Τύπος") + "  Αρ. " + ColumnText("Αρ"),
                dateStr,
                ColumnText("RemoteOrder")
            );
            items.Owner = this;
            // The grid reloads only when the dialog returns true.
            if (items.ShowDialog() == true) LoadData();
            _autoRefreshTimer?.Start();
        }

        private void btnActivation_Click(object sender, RoutedEventArgs e)
        {
            var aw = new ActivationWindow();
            aw.Owner = this;
            aw.ActivationCompleted += () =>
            {
                // The change is queued on the window's dispatcher, so it runs on the UI thread
                // whichever thread raises ActivationCompleted.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnActivation.Visibility = Visibility.Collapsed;
                }));
            };
            aw.ShowDialog();
        }
    }
}
