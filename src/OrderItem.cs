/*
 * Holds one invoice line with its scan count and reports changes, so that bound grids and
 * ItemsWindow's progress logic update. Changing Scanned raises notifications for both Scanned and
 * the derived IsComplete; the other properties raise none.
 */
using System.ComponentModel;

namespace RenmeRex
{
    /// <summary>
    /// Ένα είδος παραγγελίας + πόσες φορές σκαναρίστηκε.
    /// Το IsComplete γίνεται true όταν Scanned >= Qty.
    /// </summary>
    public class OrderItem : INotifyPropertyChanged
    {
        public string ProductCode { get; set; }
        public string AltProductCode { get; set; }
        public string ProductName { get; set; }
        public decimal Qty { get; set; }

        private int _scanned;
        public int Scanned
        {
            get => _scanned;
            set
            {
                // Assigning the same value raises no notifications.
                if (_scanned == value) return;
                _scanned = value;
                OnPropertyChanged(nameof(Scanned));
                OnPropertyChanged(nameof(IsComplete));
            }
        }

        /// <summary>
        /// E.g. Qty 3 completes on the third scan; Qty 0 is complete immediately.
        /// </summary>
        public bool IsComplete => Scanned >= Qty;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
