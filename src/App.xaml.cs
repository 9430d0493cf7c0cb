/*
 * Chooses the first window at start-up. It shows MainWindow when the saved settings hold an
 * unexpired trial or a decodable activation code. Otherwise it shows an unowned ActivationWindow,
 * which runs its own settings checks.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Security.Cryptography;
using System.Text;

namespace RenmeRex
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (IsActivated())
            {
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
            }
            else
            {
                ActivationWindow actWindow = new ActivationWindow();
                actWindow.Show();
            }
        }

        private bool IsActivated()
        {
            string savedCode = RenmeRex.Properties.Settings.Default.ActivationCode;
            string savedDate = RenmeRex.Properties.Settings.Default.ActivationDate;
            // An empty date means not activated, even when a code is saved.
            if (string.IsNullOrEmpty(savedDate))
                return false;
            if (savedDate.StartsWith("TRIAL:"))
            {
                string dateStr = savedDate.Replace("TRIAL:", "");
                if (DateTime.TryParse(Decrypt(dateStr), out DateTime trialStart))
                    return (DateTime.Now - trialStart).Days < 30;
                return false;
            }
            // A non-trial date accepts any code that decodes to non-empty text; the serial
            // comparison happens only in ActivationWindow.
            return !string.IsNullOrEmpty(savedCode) && !string.IsNullOrEmpty(Decrypt(savedCode));
        }

        /// <summary>
        /// Same Base64 decoding as in ActivationWindow: returns "" when the text is not valid
        /// Base64.
        /// </summary>
        private string Decrypt(string text)
        {
            try
            {
                var bytes = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
        }
    }
}
