/*
 * Bindable view model for one license key. Flags and ids are stored in fields, and several display
 * strings are computed from them on every read. Because the computed properties have no storage,
 * each setter raises PropertyChanged for its own name and for each computed property that reads
 * the changed value. Changes to the Products collection are forwarded as a HasProducts change.
 * Setters return early when the value is unchanged, so assigning the same value again raises no
 * events.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using WELBETOR.Activation.Properties;
using System.Runtime.CompilerServices;

namespace WELBETOR.Activation
{
    public class KeyInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at Unknown. Only Available adds the update suffix to DisplayText and makes
        /// IsUpdateAvailable true.
        /// </summary>
        public enum LicenseUpdateAvailability
        {
            Unknown,        // Not checked yet
            Checking,       // Currently checking
            Available,      // Update available
            None,           // No update available
            NotApplicable,
            Error           // Check failed
        }
        private LicenseUpdateAvailability _updateAvailability = LicenseUpdateAvailability.Unknown;

        /// <summary>
        /// Inserted into ToString and SecondaryInfo for every key, whatever IsGuardant holds.
        /// </summary>
        private const string _guardant = "Guardant";
        private long _id;
        private string _stringId;
        private string _machineName;
        private bool _isGuardant;
        private bool _isHardware;
        private bool _isObsolete;
        private bool _isTrial;
        private bool _isLegacyKey;
        private bool _isBroken;
        private uint _vendorPublicCode;
        private ObservableCollection<ProductInfo> _products;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subscribing here keeps HasProducts current for the default collection; the Products
        /// setter moves the subscription when the collection is replaced.
        /// </summary>
        public KeyInfo()
        {
            _products = new ObservableCollection<ProductInfo>();
            _products.CollectionChanged += Products_CollectionChanged;
        }

        private void Products_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasProducts));
        }

        public long Id
        {
            get { return _id; }
            set
            {
                // A change of Id also notifies StringId and the strings built from it, because
                // StringId falls back to Id when no explicit string is set.
                if (_id == value) return;
                _id = value;
                OnPropertyChanged(nameof(Id));
                OnPropertyChanged(nameof(StringId));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ChipLabel));
                OnPropertyChanged(nameof(IdentityLine));
            }
        }

        public string StringId
        {
            // With no explicit string, Id is shown as eight uppercase hex digits; for example, 255
            // becomes "000000FF".
            get { return _stringId ?? Id.ToString("X8"); }
            set
            {
                if (_stringId == value) return;
                _stringId = value;
                OnPropertyChanged(nameof(StringId));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(ChipLabel));
                OnPropertyChanged(nameof(IdentityLine));
            }
        }

        public string MachineName
        {
            get { return _machineName; }
            set
            {
                if (_machineName == value) return;
                _machineName = value;
                OnPropertyChanged(nameof(MachineName));
            }
        }

        public bool IsHardware
        {
            get { return _isHardware; }
            set
            {
                if (_isHardware == value) return;
                _isHardware = value;
                OnPropertyChanged(nameof(IsHardware));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(SecondaryInfo));
                OnPropertyChanged(nameof(TypeLabel));
                OnPropertyChanged(nameof(ChipLabel));
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public bool IsObsolete
        {
            get { return _isObsolete; }
            set
            {
                if (_isObsolete == value) return;
                _isObsolete = value;
                OnPropertyChanged(nameof(IsObsolete));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(SecondaryInfo));
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public bool IsGuardant
        {
            get { return _isGuardant; }
            set
            {
                if (_isGuardant == value) return;
                _isGuardant = value;
                OnPropertyChanged(nameof(IsGuardant));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(SecondaryInfo));
                // HasVendorCodeLabel mirrors IsGuardant, so toggling this flag shows or hides the
                // vendor name in the display and identity strings.
                OnPropertyChanged(nameof(HasVendorCodeLabel));
                OnPropertyChanged(nameof(IdentityLine));
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public bool IsTrial
        {
            get { return _isTrial; }
            set
            {
                if (_isTrial == value) return;
                _isTrial = value;
                OnPropertyChanged(nameof(IsTrial));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(SecondaryInfo));
            }
        }

        public bool IsLegacyKey
        {
            get { return _isLegacyKey; }
            set
            {
                if (_isLegacyKey == value) return;
                _isLegacyKey = value;
                OnPropertyChanged(nameof(IsLegacyKey));
                OnPropertyChanged(nameof(SecondaryInfo));
            }
        }

        public bool IsBroken
        {
            get { return _isBroken; }
            set
            {
                if (_isBroken == value) return;
                _isBroken = value;
                OnPropertyChanged(nameof(IsBroken));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(SecondaryInfo));
                OnPropertyChanged(nameof(ChipLabel));
                OnPropertyChanged(nameof(IdentityLine));
                OnPropertyChanged(nameof(TypeLabel));
            }
        }

        public uint VendorPublicCode
        {
            get { return _vendorPublicCode; }
            set
            {
                if (_vendorPublicCode == value) return;
                _vendorPublicCode = value;
                OnPropertyChanged(nameof(VendorPublicCode));
                OnPropertyChanged(nameof(VendorCodeName));
                OnPropertyChanged(nameof(HasVendorCodeLabel));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(SecondaryInfo));
                OnPropertyChanged(nameof(IdentityLine));
            }
        }

        private static readonly Dictionary<uint, string> _vendorCodeNames = new Dictionary<uint, string>
{
    { 1255255607u, "CADEU7G" },
    { 3035437982u, "TPSSTMP" },
    { 0x00000000u, "000000W" }
};

        /// <summary>
        /// A code not in the table falls back to its hex form; for example, 42 becomes
        /// "0x0000002A".
        /// </summary>
        public string VendorCodeName =>
            _vendorCodeNames.TryGetValue(_vendorPublicCode, out var name)
                ? name
                : $"0x{_vendorPublicCode:X8}";

        public bool HasVendorCodeLabel => IsGuardant;

        public bool RequiresLocalCleanupRemoval => IsBroken || VendorPublicCode == 0;

        public LicenseUpdateAvailability UpdateAvailability
        {
            get { return _updateAvailability; }
            set
            {
                if (_updateAvailability == value) return;
                _updateAvailability = value;
                OnPropertyChanged(nameof(UpdateAvailability));
                OnPropertyChanged(nameof(IsUpdateAvailable));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(UpdateAvailableLabel));
            }
        }

        public bool IsUpdateAvailable => UpdateAvailability == LicenseUpdateAvailability.Available;

        public ObservableCollection<ProductInfo> Products
        {
            get { return _products; }
            set
            {
                // Reassigning the same instance does nothing. Otherwise the handler moves from the
                // old collection to the new one, so a detached collection no longer raises
                // HasProducts on this key. Null is accepted, and HasProducts then reports false.
                if (ReferenceEquals(_products, value)) return;
                if (_products != null)
                {
                    _products.CollectionChanged -= Products_CollectionChanged;
                }
                _products = value;
                if (_products != null)
                {
                    _products.CollectionChanged += Products_CollectionChanged;
                }
                OnPropertyChanged(nameof(Products));
                OnPropertyChanged(nameof(HasProducts));
            }
        }

        public bool HasProducts => Products != null && Products.Count > 0;

        private bool _isExpanded = false;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        private bool _isLoadingDetails = false;
        public bool IsLoadingDetails
        {
            get { return _isLoadingDetails; }
            set
            {
                if (_isLoadingDetails == value) return;
                _isLoadingDetails = value;
                OnPropertyChanged(nameof(IsLoadingDetails));
            }
        }

        private string _loadError = null;
        public string LoadError
        {
            get { return _loadError; }
            set
            {
                if (_loadError == value) return;
                _loadError = value;
                OnPropertyChanged(nameof(LoadError));
                OnPropertyChanged(nameof(HasLoadError));
            }
        }

        /// <summary>
        /// An empty string counts as no error, the same as null.
        /// </summary>
        public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

        public string DisplayText
        {
            get
            {
                var baseText = ToString();
                var updateSuffix = GetUpdateSuffix();
                // For example "000000FF ({KeyTypeHL} Guardant)" with an available update becomes
                // "000000FF ({KeyTypeHL} Guardant) — Update available", with the localized label
                // used when one exists.
                return string.IsNullOrWhiteSpace(updateSuffix) ? baseText : $"{baseText}{updateSuffix}";
            }
        }

        /// <summary>
        /// DisplayText without the update suffix, so it does not change with UpdateAvailability and
        /// that setter does not notify it.
        /// </summary>
        public string DisplayName => ToString();

        public string TypeLabel => IsHardware ? Resources.KeyTypeHL : Resources.KeyTypeSL;

        /// <summary>
        /// A broken key gets the localized contact-support text appended; the id and type are
        /// separated by two spaces.
        /// </summary>
        public string ChipLabel => IsBroken
            ? $"{StringId}  {TypeLabel} - {Loc.ContactSupportLabel}"
            : $"{StringId}  {TypeLabel}";

        /// <summary>
        /// The broken case comes first and shows the vendor name even for a key that is not
        /// Guardant; otherwise the vendor name appears only for Guardant keys.
        /// </summary>
        public string IdentityLine => IsBroken
            ? $"ID  {StringId}  ·  {VendorCodeName}  ·  {Loc.ContactSupportLabel}"
            : HasVendorCodeLabel
            ? $"ID  {StringId}  ·  {VendorCodeName}"
            : $"ID  {StringId}";

        public string SecondaryInfo
        {
            get
            {
                var typeLabel = IsHardware ? Resources.KeyTypeHL : Resources.KeyTypeSL;
                var trialSuffix = IsTrial ? " [TRIAL]" : "";
                var vendorSuffix = HasVendorCodeLabel ? " | " + VendorCodeName : string.Empty;
                var brokenSuffix = IsBroken ? " | " + Loc.ContactSupportLabel : string.Empty;
                // Parts appear in a fixed order: type, the literal Guardant, the vendor name for
                // Guardant keys, the trial tag, then the support text for broken keys.
                return $"{typeLabel} {_guardant}{vendorSuffix}{trialSuffix}{brokenSuffix}";
            }
        }

        public string UpdateAvailableLabel
        {
            get
            {
                // Falls back to the English text when the resource is missing or blank;
                // GetUpdateSuffix applies the same fallback.
                var label = Resources.ResourceManager.GetString("KeyUpdateAvailable");
                return string.IsNullOrWhiteSpace(label) ? "Update available" : label;
            }
        }

        public override string ToString()
        {
            var vendorSuffix = HasVendorCodeLabel ? " | " + VendorCodeName : string.Empty;
            // The obsolete label is used only for hardware keys; an obsolete software key renders
            // like any other software key.
            if (IsHardware && IsObsolete)
                return $"{StringId} ({Resources.KeyTypeHL} {_guardant}, {Resources.KeyTypeHLObsolete}{vendorSuffix})";
            return $"{StringId} ({(IsHardware ? Resources.KeyTypeHL : Resources.KeyTypeSL)} {_guardant}{vendorSuffix})";
        }

        private string GetUpdateSuffix()
        {
            // Every state other than Available, including Checking and Error, gives an empty
            // suffix.
            switch (UpdateAvailability)
            {
                case LicenseUpdateAvailability.Available:
                    var label = GetResourceString("KeyUpdateAvailable");
                    var resolved = string.IsNullOrWhiteSpace(label) ? "Update available" : label;
                    const string sep = " — ";
                    return sep + resolved;
                default:
                    return string.Empty;
            }
        }

        internal static string GetResourceString(string name) => Resources.ResourceManager.GetString(name);

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
