/*
 * Lets a user verify one invoice's lines by scanning codes, then marks the sale as checked in an
 * OLE DB database. On load it fills an ObservableCollection of OrderItem from the details table,
 * joined to products for an alternate code. It also shows the VAT totals for the 13 and 24
 * categories and restores the grid font size from the third line of the shared settings file. Each
 * Enter in the scan box increments the first incomplete matching item, and item PropertyChanged
 * events drive the progress label and the completion button. Completing, normally or forced after
 * a confirmation, updates the sale row and closes the window with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Media;
using System.Threading.Tasks;

namespace RenmeRex
{
    /// <summary>
    /// Window με τα είδη του παραστατικού. Το scanner (ως keyboard wedge) διαβάζει
    /// γρήγορα ακολουθίες χαρακτήρων και πατάει Enter στο τέλος — οπότε επικεντρώνουμε
    /// ένα TextBox που αντιστοιχεί τον κωδικό με το/τα είδη και αυξάνει το progress.
    /// </summary>
    public partial class ItemsWindow : Window
    {
        /// <summary>
        /// The invoice id, bound as the only parameter of all three queries.
        /// </summary>
        private readonly int _timologioId;
        private readonly string _connectionString;
        private readonly ObservableCollection<OrderItem> _items = new ObservableCollection<OrderItem>();

        /// <summary>
        /// The grid row height follows the font at a factor of 2.4, e.g. 13 gives 31.2.
        /// </summary>
        private const double FontStep = 1.0;
        private const double FontMin = 10.0;
        private const double FontMax = 28.0;

        // "θόρυβος" — ηχητικά σήματα για το scanner
        private static void BeepSuccess() => Task.Run(() => { Console.Beep(1400, 120); });
        /// <summary>
        /// Beeps run on the thread pool so Console.Beep, which blocks for its duration, does not
        /// stall the UI; the error sound plays two tones, about 550 ms in all.
        /// </summary>
        private static void BeepPartial() => Task.Run(() => { Console.Beep(900, 100); });
        private static void BeepError()   => Task.Run(() => { Console.Beep(350, 250); Console.Beep(250, 300); });

        public ItemsWindow(int timologioId, string connectionString, string customer, string docInfo, string dateText, string remoteOrder)
        {
            InitializeComponent();
            _timologioId = timologioId;
            _connectionString = connectionString;

            lblCustomer.Text = customer;
            lblDoc.Text = docInfo;
            lblDate.Text = dateText;
            // A blank or whitespace remote order is shown as "-".
            lblRemoteOrder.Text = string.IsNullOrWhiteSpace(remoteOrder) ? "-" : remoteOrder;
        }

        private void btnFontPlus_Click(object sender, RoutedEventArgs e)
        {
            // At the maximum, the click leaves the size unchanged but still saves it.
            if (dgItems.FontSize < FontMax) { dgItems.FontSize += FontStep; dgItems.RowHeight = dgItems.FontSize * 2.4; }
            SaveFontSize();
            // Refocusing the scan box keeps the scanner's keystrokes landing in txtScan after a
            // button click.
            txtScan.Focus();
        }
        private void btnFontMinus_Click(object sender, RoutedEventArgs e)
        {
            if (dgItems.FontSize > FontMin) { dgItems.FontSize -= FontStep; dgItems.RowHeight = dgItems.FontSize * 2.4; }
            SaveFontSize();
            txtScan.Focus();
        }

        private void LoadFontSize()
        {
            try
            {
                if (System.IO.File.Exists(MainWindow.SettingsFilePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(MainWindow.SettingsFilePath);
                    // The third line holds the font size, parsed with the invariant culture so
                    // "14.5" reads the same under any locale; out-of-range values are clamped,
                    // e.g. 40 becomes 28.
                    if (lines.Length > 2 && double.TryParse(lines[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double fontSize))
                    {
                        dgItems.FontSize = Math.Max(FontMin, Math.Min(FontMax, fontSize));
                        dgItems.RowHeight = dgItems.FontSize * 2.4;
                    }
                }
            }
            catch { }
        }

        private void SaveFontSize()
        {
            try
            {
                // Rewrites the file only if it already exists, keeping the first two lines (the
                // second defaults to "13") and dropping any lines after the third.
                if (System.IO.File.Exists(MainWindow.SettingsFilePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(MainWindow.SettingsFilePath);
                    System.IO.File.WriteAllLines(MainWindow.SettingsFilePath, new string[] {
                        lines.Length > 0 ? lines[0] : "",
                        lines.Length > 1 ? lines[1] : "13",
                        dgItems.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                }
            }
            catch { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The collection is bound before it is filled, so the grid picks up each added item.
            dgItems.ItemsSource = _items;
            LoadItems();
            LoadFpaSummary();
            LoadFontSize();
            txtScan.Focus();
        }

        private static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(0x6F, 0xD8, 0x8B));
        private static readonly Brush ErrBrush = new SolidColorBrush(Color.FromRgb(0xF0, 0x6A, 0x6A));
        private static readonly Brush WarnBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xC0, 0x5A));

        private const string ItemsQuery = @"
SELECT d.pruductcode,
       p.altproductcode,
       d.productname,
       d.items
FROM   POLHSEISDETAILS AS d
       LEFT JOIN products AS p
              ON d.pruductcode = p.productcode
WHERE  d.timologioid = ?";

        /// <summary>
        /// IIF splits the VAT sums by category, and other categories are left out. The aggregate
        /// returns one row, and SUM over no lines yields null, which is read as 0.
        /// </summary>
        private const string FpaQuery = @"
SELECT 
    SUM(IIF(FPACATEGORY = '13', TOTALfpa, 0)) AS Synolo13,
    SUM(IIF(FPACATEGORY = '24', TOTALfpa, 0)) AS Synolo24
FROM POLHSEISDETAILS
WHERE TIMOLOGIOID = ?";

        private void LoadItems()
        {
            try
            {
                DataTable dt = new DataTable();
                using (OleDbConnection conn = new OleDbConnection(_connectionString))
                using (OleDbCommand cmd = new OleDbCommand(ItemsQuery, conn))
                {
                    cmd.Parameters.Add("@id", OleDbType.Integer).Value = _timologioId;
                    conn.Open();
                    using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmd))
                        adapter.Fill(dt);
                }

                _items.Clear();
                foreach (DataRow row in dt.Rows)
                {
                    // Nulls become "" or 0, and codes are trimmed so scanned text compares without
                    // padding; a line with Qty 0 is complete from the start, since 0 >= 0.
                    var item = new OrderItem
                    {
                        ProductCode    = row["pruductcode"] == DBNull.Value ? "" : row["pruductcode"].ToString().Trim(),
                        AltProductCode = row["altproductcode"] == DBNull.Value ? "" : row["altproductcode"].ToString().Trim(),
                        ProductName    = row["productname"] == DBNull.Value ? "" : row["productname"].ToString(),
                        Qty            = row["items"] == DBNull.Value ? 0m : Convert.ToDecimal(row["items"])
                    };
                    // The subscription is how scan progress reaches UpdateProgress.
                    item.PropertyChanged += Item_PropertyChanged;
                    _items.Add(item);
                }

                // Adding items raises no IsComplete change, so progress is computed once after the
                // load.
                UpdateProgress();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Σφάλμα φόρτωσης ειδών:\n\n" + ex.Message, "Σφάλμα", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadFpaSummary()
        {
            try
            {
                DataTable dt = new DataTable();
                using (OleDbConnection conn = new OleDbConnection(_connectionString))
                using (OleDbCommand cmd = new OleDbCommand(FpaQuery, conn))
                {
                    cmd.Parameters.Add("@id", OleDbType.Integer).Value = _timologioId;
                    conn.Open();
                    using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmd))
                        adapter.Fill(dt);
                }

                decimal fpa13 = 0, fpa24 = 0;
                foreach (DataRow row in dt.Rows)
                {
                    fpa13 += row["Synolo13"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Synolo13"]);
                    fpa24 += row["Synolo24"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Synolo24"]);
                }

                decimal fpaTotal = fpa13 + fpa24;
                // Zero or negative totals are shown as a dash.
                lblFpa13.Text = fpa13 > 0 ? fpa13.ToString("N2") + " €" : "—";
                lblFpa24.Text = fpa24 > 0 ? fpa24.ToString("N2") + " €" : "—";
                lblFpaTotal.Text = fpaTotal > 0 ? fpaTotal.ToString("N2") + " €" : "—";
            }
            catch (Exception ex)
            {
                lblFpa13.Text = "Σφάλμα";
                lblFpa24.Text = "Σφάλμα";
                lblFpaTotal.Text = "Σφάλμα";
                MessageBox.Show("Σφάλμα φόρτωσης ΦΠΑ:\n\n" + ex.Message, "Σφάλμα", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsComplete notifications trigger a recount; Scanned changes alone are ignored
            // here.
            if (e.PropertyName == nameof(OrderItem.IsComplete))
                UpdateProgress();
        }

        private void UpdateProgress()
        {
            // E.g. 3 of 5 complete gives "3 / 5"; the button is enabled only when the list is
            // non-empty and every item is complete.
            int done = _items.Count(i => i.IsComplete);
            lblProgress.Text = $"{done} / {_items.Count} είδη";

            bool all = _items.Count > 0 && done == _items.Count;
            btnComplete.IsEnabled = all;

            if (all)
            {
                lblScanStatus.Text = "Όλα τα είδη σκαναρίστηκαν! Πατήστε «Ολοκλήρωση παραγγελίας».";
                lblScanStatus.Foreground = OkBrush;
            }
        }

        // --- Scanner ---

        private void txtScan_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter ends a scan; all other keystrokes just type into the box.
            if (e.Key != Key.Return && e.Key != Key.Enter) return;

            string code = txtScan.Text.Trim();
            txtScan.Clear();
            txtScan.Focus();

            if (code.Length == 0) return;
            ProcessScan(code);
            e.Handled = true;
        }

        private void ProcessScan(string code)
        {
            // Matching is case-insensitive on either code, and several lines may share a code.
            var matches = _items.Where(i =>
                string.Equals(i.ProductCode, code, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(i.AltProductCode, code, StringComparison.OrdinalIgnoreCase)).ToList();

            if (matches.Count == 0)
            {
                BeepError();
                lblScanStatus.Text = "✗ Ο κωδικός «" + code + "» ΔΕΝ υπάρχει στην παραγγελία!";
                lblScanStatus.Foreground = ErrBrush;
                return;
            }

            // Duplicate lines fill in list order: with two lines of the same code, Qty 2 and Qty
            // 1, scans 1–2 go to the first, scan 3 to the second, and scan 4 gives the
            // fully-scanned warning.
            var target = matches.FirstOrDefault(i => !i.IsComplete);
            if (target == null)
            {
                BeepError();
                lblScanStatus.Text = "⚠ Το είδος «" + matches[0].ProductName + "» έχει ήδη σκαναριστεί πλήρως (" + matches[0].Qty.ToString("0.##") + " τεμ.)";
                lblScanStatus.Foreground = WarnBrush;
                return;
            }

            // The Scanned setter raises IsComplete, which calls UpdateProgress through
            // Item_PropertyChanged.
            target.Scanned += 1;
            dgItems.SelectedItem = target;
            dgItems.ScrollIntoView(target);

            // Qty is decimal, so a Qty of 2.5 completes on the third scan.
            if (target.IsComplete)
            {
                lblScanStatus.Text = "✓ «" + target.ProductName + "» ολοκληρώθηκε (" + target.Scanned + "/" + target.Qty.ToString("0.##") + ")";
                lblScanStatus.Foreground = OkBrush;
                BeepSuccess();
            }
            else
            {
                lblScanStatus.Text = "• «" + target.ProductName + "»  " + target.Scanned + "/" + target.Qty.ToString("0.##") + " — σκανάρετε ξανά";
                lblScanStatus.Foreground = WarnBrush;
                BeepPartial();
            }
        }

        private void btnComplete_Click(object sender, RoutedEventArgs e)
        {
            CompleteOrder();
        }

        /// <summary>
        /// Κλείσιμο παραγγελίας ΧΩΡΙΣ να έχουν σκαναριστεί όλα τα είδη.
        /// Ζητά επιβεβαίωση με ένα αναλυτικό μήνυμα.
        /// </summary>
        private void btnForceComplete_Click(object sender, RoutedEventArgs e)
        {
            // Counts are taken only to build the confirmation text; the update itself is the same
            // as a normal completion.
            int done = _items.Count(i => i.IsComplete);
            int pending = _items.Count - done;

            var result = MessageBox.Show(
                "Η παραγγελία θα κλείσει ΧΩΡΙΣ να έχουν σκαναριστεί όλα τα είδη.\n\n" +
                "Σκαναρισμένα: " + done + " / " + _items.Count + " είδη" +
                (pending > 0 ? "  (εκκρεμούν " + pending + ")" : "") +
                "\n\nΘέλετε σίγουρα να συνεχίσετε;",
                "Επιβεβαίωση ολοκλήρωσης",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
            {
                txtScan.Focus();
                return;
            }

            CompleteOrder();
        }

        private void CompleteOrder()
        {
            try
            {
                // Sets the checked flag on the sale row; if this fails, the error is shown and the
                // window stays open.
                using (OleDbConnection conn = new OleDbConnection(_connectionString))
                using (OleDbCommand cmd = new OleDbCommand("UPDATE polhseis SET [checked] = TRUE WHERE timologioid = ?", conn))
                {
                    cmd.Parameters.Add("@id", OleDbType.Integer).Value = _timologioId;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }

                // The caller of ShowDialog receives true only after the update has succeeded.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Σφάλμα κατά την ενημέρωση της παραγγελίας:\n\n" + ex.Message, "Σφάλμα", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
