/*
 * Gates start-up behind an activation code tied to a disk serial, or a 30-day trial, and keeps
 * both in application settings. The constructor reads the first non-empty drive serial through
 * WMI, falling back to the machine name, and shows it. On load, only when the window has no owner,
 * the saved settings are checked. The main app then opens if the trial is still running or the
 * stored code decodes to the current serial. Activation compares the typed input with a
 * hash-derived code built from that serial. OpenMainApp either raises ActivationCompleted and
 * closes (owned window) or shows a new MainWindow and closes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Management;

namespace RenmeRex
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// The raw serial, or the machine name; _serialForDisplay is the copy that generated codes
        /// and stored activations are compared against.
        /// </summary>
        private string _serialNumber = "";
        private string _serialForDisplay = "";
        /// <summary>
        /// Raised only from OpenMainApp when the window has an Owner, just before the window closes
        /// itself.
        /// </summary>
        public event Action ActivationCompleted;

        public ActivationWindow()
        {
            InitializeComponent();
            Loaded += ActivationWindow_Loaded;
            // Runs in the constructor, before Loaded fires, so _serialForDisplay is already filled
            // when CheckExistingActivation compares against it.
            LoadSerial();
        }

        private void ActivationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // An owned window skips the automatic check, so it stays open for the user to act.
            if (Owner != null) return;
            CheckExistingActivation();
        }

        private void LoadSerial()
        {
            try
            {
                // Takes the first drive whose trimmed SerialNumber is non-empty; if no drive has
                // one, both fields stay empty strings.
                var mos = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject mo in mos.Get())
                {
                    string serial = mo["SerialNumber"]?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(serial))
                    {
                        _serialNumber = serial;
                        _serialForDisplay = serial;
                        // Only one leading dash is dropped, e.g. "-AB12" is shown and compared as
                        // "AB12".
                        if (_serialForDisplay.StartsWith("-"))
                            _serialForDisplay = _serialForDisplay.Substring(1);
                        break;
                    }
                }
            }
            catch
            {
                // Any WMI failure falls back to the machine name for both fields.
                _serialNumber = Environment.MachineName;
                _serialForDisplay = _serialNumber;
            }
            TxtSerial.Text = "Σειριακός αριθμός: " + _serialForDisplay;
            GenerateValidCode(_serialForDisplay);
        }

        private void CheckExistingActivation()
        {
            string savedDate = Properties.Settings.Default.ActivationDate;
            // Trial entries are stored as "TRIAL:" followed by the Base64 of a yyyy-MM-dd date.
            if (!string.IsNullOrEmpty(savedDate) && savedDate.StartsWith("TRIAL:"))
            {
                string dateStr = savedDate.Replace("TRIAL:", "");
                if (DateTime.TryParse(Decrypt(dateStr), out DateTime trialStart))
                {
                    // Days counts whole elapsed days, so a trial started 10 days ago leaves 20; on
                    // day 30 it leaves 0 and the stored code is checked instead.
                    int daysLeft = 30 - (DateTime.Now - trialStart).Days;
                    if (daysLeft > 0)
                    {
                        OpenMainApp();
                        return;
                    }
                }
            }

            string savedCode = Properties.Settings.Default.ActivationCode;
            if (!string.IsNullOrEmpty(savedCode))
            {
                string decryptedSerial = Decrypt(savedCode);
                // The stored code is the Base64 of the display serial, so it only matches on a
                // machine reporting the same serial.
                if (decryptedSerial == _serialForDisplay)
                {
                    OpenMainApp();
                    return;
                }
            }
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Uppercased so that typed lowercase hex still equals the generated uppercase code.
            string code = TxtCode.Text.Trim().ToUpper();

            if (string.IsNullOrEmpty(code))
            {
                ShowStatus("⚠️ Εισάγετε κωδικό ενεργοποίησης.", Colors.OrangeRed);
                return;
            }

            string validCode = GenerateValidCode(_serialForDisplay);

            if (code == validCode)
            {
                // ActivationDate is overwritten without the TRIAL: prefix, so the trial checks no
                // longer match after activation.
                Properties.Settings.Default.ActivationCode = Encrypt(_serialForDisplay);
                Properties.Settings.Default.ActivationDate = Encrypt(DateTime.Now.ToString("yyyy-MM-dd"));
                Properties.Settings.Default.Save();

                ShowStatus("✅ Επιτυχής ενεργοποίηση!", Colors.Green);
                System.Threading.Thread.Sleep(1000);

                OpenMainApp();
            }
            else
                ShowStatus("❌ Μη έγκυρος κωδικός.", Colors.Red);
        }

        private void BtnTrial_Click(object sender, RoutedEventArgs e)
        {
            string savedDate = Properties.Settings.Default.ActivationDate;
            if (!string.IsNullOrEmpty(savedDate) && savedDate.StartsWith("TRIAL:"))
            {
                string dateStr = savedDate.Replace("TRIAL:", "");
                if (DateTime.TryParse(Decrypt(dateStr), out DateTime trialStart))
                {
                    int daysLeft = 30 - (DateTime.Now - trialStart).Days;
                    if (daysLeft <= 0)
                    {
                        ShowStatus("❌ Η δοκιμαστική περίοδος έχει λήξει.", Colors.Red);
                        BtnTrial.IsEnabled = false;
                        return;
                    }
                    ShowStatus($"✅ Απομένουν {daysLeft} ημέρες δοκιμής.", Colors.Orange);
                    System.Threading.Thread.Sleep(800);
                    // An owned window simply closes here, without raising ActivationCompleted.
                    if (Owner != null)
                    {
                        Close();
                    }
                    else
                    {
                        OpenMainApp();
                    }
                    return;
                }
            }

            // Reached when there is no readable trial record (none, a non-trial value, or an
            // unparsable date); answering Yes overwrites ActivationDate with a new trial start.
            var result = MessageBox.Show(
                "Η δοκιμαστική περίοδος είναι 30 ημέρες.\nΘέλετε να συνεχίσετε;",
                "Δοκιμαστική Περίοδος", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                Properties.Settings.Default.ActivationDate = "TRIAL:" + Encrypt(DateTime.Now.ToString("yyyy-MM-dd"));
                Properties.Settings.Default.Save();
                ShowStatus("✅ Δοκιμαστική περίοδος 30 ημερών ξεκίνησε!", Colors.Green);
                System.Threading.Thread.Sleep(800);
                if (Owner != null)
                    Close();
                else
                    OpenMainApp();
            }
        }

        private string GenerateValidCode(string serial)
        {
            using (var md5 = MD5.Create())
            {
                string input = serial + "ACTIVATION_SECRET_PLACEHOLDER";
                // The MD5 digest gives 32 hex characters; the first 16 are kept and then grouped
                // 4-4-4-4, e.g. "0123456789ABCDEF" becomes "0123-4567-89AB-CDEF".
                string hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").Substring(0, 16).ToUpper();
                return $"{hash.Substring(0,4)}-{hash.Substring(4,4)}-{hash.Substring(8,4)}-{hash.Substring(12,4)}";
            }
        }

        private void OpenMainApp()
        {
            if (Owner != null)
            {
                ActivationCompleted?.Invoke();
                // BeginInvoke defers Close until the event handlers and the current handler have
                // returned.
                Dispatcher.BeginInvoke(new Action(() => Close()));
            }
            else
            {
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
                Close();
            }
        }

        private void ShowStatus(string message, Color color)
        {
            TxtStatus.Text = message;
            TxtStatus.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// Encrypt and Decrypt are a Base64 round trip of UTF-8 text; Decrypt returns "" on
        /// malformed input, so comparisons against it simply fail.
        /// </summary>
        private string Encrypt(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        private string Decrypt(string text) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); } catch { return ""; } }
    }
}
