/*
 * Runs the license activation window. The user can work with installed keys, activate online by
 * serial number, exchange fingerprint (.c2v.zip) and license (.v2c) files, and move a license to
 * or from a cloud pool keyed by the user's e-mail. Screens are chosen through the Mode dependency
 * property. Most actions push the current mode onto _prevModeStack, switch to Busy, run the slow
 * native or network call on a background task, and pop the stack in a continuation scheduled on
 * the UI synchronization context. That continuation then updates dependency properties and shows
 * notifications. Result stays 0 for exit or back, and becomes 1 when an activation succeeds while
 * ActivationOnlyMode is false, just before the window closes.
 */
using grdlic;
using ICSharpCode.SharpZipLib.Zip;
using WELBETOR.Activation.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fits the hyphenated serial form that NormalizeSerialKey produces: five groups of six
        /// characters plus four hyphens, 30 + 4 = 34. The typing, pasting and normalization paths
        /// all cut input to this length.
        /// </summary>
        private const int SerialKeyMaxLength = 34;

        /// <summary>
        /// Navigation history used as a stack: Add pushes, Last plus RemoveAt pops. OnBack pops it
        /// or closes the window with Result 0 when it is empty. Busy continuations pop only when
        /// Count is above zero. OnSelectKey keeps its previous mode in a local variable instead of
        /// this list.
        /// </summary>
        private List<MainWindowMode> _prevModeStack = new List<MainWindowMode>();

        /// <summary>
        /// InitializeComponent loads the XAML, including the named licenceForm control that the
        /// fingerprint handlers pass to SaveAndSendFingerprint. Every dependency property below
        /// starts at its registered default.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The screen currently shown. It defaults to Form, and the navigation handlers replace it
        /// after registering the outgoing mode with MainWindowModeToVisibilityConverter.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
            "Mode", typeof(MainWindowMode), typeof(MainWindow), new PropertyMetadata(MainWindowMode.Form));

        public static readonly DependencyProperty ExpiredProperty = DependencyProperty.Register(
            "Expired", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to true. While true, a successful activation (online, .v2c or from the cloud)
        /// refreshes the key list and leaves the window open. OnActivate sets it to false, after
        /// which the same successes set Result to 1 and close the window.
        /// </summary>
        public static readonly DependencyProperty ActivationOnlyModeProperty = DependencyProperty.Register(
            "ActivationOnlyMode", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty DaysLeftProperty = DependencyProperty.Register(
            "DaysLeft", typeof(int), typeof(MainWindow), new PropertyMetadata(0));

        /// <summary>
        /// The default ContactInfo is created once, when the property is registered, so any window
        /// that never assigns FormData reads that one instance. ShowForm replaces it with a freshly
        /// loaded ContactInfo.
        /// </summary>
        public static readonly DependencyProperty FormDataProperty = DependencyProperty.Register(
            "FormData", typeof(ContactInfo), typeof(MainWindow), new PropertyMetadata(new ContactInfo()));

        public static readonly DependencyProperty BusyMessageProperty = DependencyProperty.Register(
            "BusyMessage", typeof(string), typeof(MainWindow), new PropertyMetadata(""));

        /// <summary>
        /// Null until ShowForm or a successful key operation fills it from GuardantService.GetKeys.
        /// Each refill builds new KeyInfo objects, so status values written to the old objects are
        /// not carried over.
        /// </summary>
        public static readonly DependencyProperty KeysProperty = DependencyProperty.Register(
            "Keys", typeof(KeyInfo[]), typeof(MainWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty OnlineActivationSelectedProperty = DependencyProperty.Register(
            "OnlineActivationSelected", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty SerialNumberProperty = DependencyProperty.Register(
            "SerialNumber", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));

        /// <summary>
        /// The change callback reacts only to a switch to Rehost, and WPF raises it only when the
        /// value really changes. Setting Rehost a second time does not reload the cloud list;
        /// OnRefreshCloudLicensesForm covers that case.
        /// </summary>
        public static readonly DependencyProperty ActivationMethodProperty = DependencyProperty.Register(
            "ActivationMethod",
            typeof(ActivationMethodKind),
            typeof(MainWindow),
            new PropertyMetadata(ActivationMethodKind.Online, OnActivationMethodPropertyChanged));

        public static readonly DependencyProperty CloudLicensesProperty = DependencyProperty.Register(
            "CloudLicenses",
            typeof(List<LicenseCloudEntity>),
            typeof(MainWindow),
            new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedCloudLicenseProperty = DependencyProperty.Register(
            "SelectedCloudLicense",
            typeof(LicenseCloudEntity),
            typeof(MainWindow),
            new PropertyMetadata(null));

        /// <summary>
        /// Text shown when CloudLicenses is empty. It asks for an e-mail while no partition key can
        /// be derived, and becomes the "no licenses" text after a successful load.
        /// </summary>
        public static readonly DependencyProperty RehostEmptyMessageProperty = DependencyProperty.Register(
            "RehostEmptyMessage",
            typeof(string),
            typeof(MainWindow),
            new PropertyMetadata(string.Empty));
        /// <summary>
        /// The lookup ignores case. ExtractPartitionKey returns the whole address instead of the
        /// domain for these domains, so separate users of one shared mail provider get separate
        /// cloud pools instead of one pool for the whole provider.
        /// </summary>
        private static readonly HashSet<string> PublicEmailDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gmail.com","googlemail.com","outlook.com","hotmail.com","live.com","msn.com",
            "yahoo.com","yahoo.co.uk","yahoo.fr","yahoo.de","aol.com",
            "icloud.com","me.com","mac.com",
            "mail.ru","yandex.ru","protonmail.com","proton.me","zoho.com",
            "gmx.com","gmx.de","web.de","mail.com",
            "t-online.de","telekom.de",
            // German providers
            "gmx.net","gmx.at","gmx.ch","freenet.de","1und1.de","posteo.de","mailbox.org",
            "arcor.de","vodafone.de","kabelmail.de","unitybox.de","o2online.de","online.de",
            "outlook.de","hotmail.de","live.de"
        };

        /// <summary>
        /// Read by the caller after the window closes. It is set to 0 by OnExit and by OnBack on an
        /// empty stack, and to 1 by successful activations outside ActivationOnlyMode. Closing by
        /// any other path leaves the last value, initially 0.
        /// </summary>
        public int Result { get; private set; }

        public int[] Features { get;set; }

        public MainWindowMode Mode
        {
            // Every CLR wrapper in this class goes through GetValue and SetValue, so bindings,
            // code and change callbacks all see one stored value. Like any DependencyObject
            // access, these calls must run on the window's dispatcher thread.
            get { return (MainWindowMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public bool Expired
        {
            get { return (bool)GetValue(ExpiredProperty); }
            set { SetValue(ExpiredProperty, value); }
        }

        public bool ActivationOnlyMode
        {
            get { return (bool)GetValue(ActivationOnlyModeProperty); }
            set { SetValue(ActivationOnlyModeProperty, value); }
        }

        public int DaysLeft
        {
            get { return (int)GetValue(DaysLeftProperty); }
            set { SetValue(DaysLeftProperty, value); }
        }

        public ContactInfo FormData
        {
            get { return (ContactInfo)GetValue(FormDataProperty); }
            set { SetValue(FormDataProperty, value); }
        }

        public string BusyMessage
        {
            get { return (string)GetValue(BusyMessageProperty); }
            set
            {
                SetValue(BusyMessageProperty, value);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the assignment on the UI thread and blocks the caller until it is
        /// done. This lets SaveAndSendFingerprint change BusyMessage from its thread-pool
        /// continuation; a call made on the UI thread runs the assignment directly.
        /// </summary>
        public void SetBusyMessageSync(string msg)
        {
            this.Dispatcher.Invoke(() => BusyMessage = msg);
        }

        public KeyInfo[] Keys
        {
            get { return (KeyInfo[])GetValue(KeysProperty); }
            set { SetValue(KeysProperty, value); }
        }

        /// <summary>
        /// True when online activation via website is selected; false when manual code is selected.
        /// </summary>
        public bool OnlineActivationSelected
        {
            get { return (bool)GetValue(OnlineActivationSelectedProperty); }
            set { SetValue(OnlineActivationSelectedProperty, value); }
        }

        public string SerialNumber
        {
            get { return (string)GetValue(SerialNumberProperty); }
            set { SetValue(SerialNumberProperty, value); }
        }

        /// <summary>
        /// Selected activation method for the "Trial has ended" screen. Persisted across renders (Retrial, Re-host).
        /// </summary>
        public ActivationMethodKind ActivationMethod
        {
            get { return (ActivationMethodKind)GetValue(ActivationMethodProperty); }
            set { SetValue(ActivationMethodProperty, value); }
        }

        /// <summary>
        /// Static because WPF property callbacks are static. It checks that the sender is a
        /// MainWindow and that the new value is Rehost before it starts the cloud list load on that
        /// instance.
        /// </summary>
        private static void OnActivationMethodPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MainWindow win && e.NewValue is ActivationMethodKind kind && kind == ActivationMethodKind.Rehost)
                win.LoadCloudLicensesForForm();
        }

        public List<LicenseCloudEntity> CloudLicenses
        {
            get { return (List<LicenseCloudEntity>)GetValue(CloudLicensesProperty); }
            set { SetValue(CloudLicensesProperty, value); }
        }

        public LicenseCloudEntity SelectedCloudLicense
        {
            get { return (LicenseCloudEntity)GetValue(SelectedCloudLicenseProperty); }
            set { SetValue(SelectedCloudLicenseProperty, value); }
        }

        public string RehostEmptyMessage
        {
            get { return (string)GetValue(RehostEmptyMessageProperty); }
            set { SetValue(RehostEmptyMessageProperty, value); }
        }


        /// <summary>
        /// These four handlers only forward the XAML events, together with this window, to the
        /// shared helpers in CommonEventHandlers and DiagnosticsExporter.
        /// </summary>
        private void OnHyperLink(object sender, RoutedEventArgs e)
        {
            CommonEventHandlers.OnHyperLink(this, sender, e);
        }

        private void OnExportDiagnostics(object sender, RoutedEventArgs e)
        {
            DiagnosticsExporter.ExportWithPrompt(this);
        }

        private void OnKeyDetailsHyperLink(object sender, RoutedEventArgs e)
        {
            CommonEventHandlers.OnKeyDetailsHyperLink(this);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            CommonEventHandlers.OnPreviewKeyDown(this, sender, e);
        }

        /// <summary>
        /// Blocks its thread for two seconds. Its only caller is the background task in
        /// OnSelectKey, so the UI thread keeps running while it waits.
        /// </summary>
        private void PretendToWork()
        {
            // Let's fool our impatient clients
            Thread.Sleep(2000);
        }

        public string LogoImage { get { return "/Resources/logo-welbetor.png"; } }

        public string IconName { get { return "/Resources/Icon.ico"; } }

        /// <summary>
        /// Computed on every read and not backed by a dependency property, so nothing notifies
        /// bindings if the country specifics change after the value has been read.
        /// </summary>
        public Visibility HyperlinksVisibility
        {
            get => CurrentThreadCountrySpecifics.IsWelbeTor ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The "feature" of WPF modal window is that when it's closed, it returns the focus to the parent window.
            // This is hardly desirable to us because we're using this FSDK as a plug-in in other software,
            // so we have to bring the owner window to the top manually by this P/Invoke hack.
            Win32Utils.BringOwnerToTopAfterClose(this);
            // Explicitly lets the close continue after the owner window has been brought forward.
            e.Cancel = false;
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            // Zero tells the caller that nothing was activated, whatever value an earlier step
            // left behind.
            Result = 0;
            Close();
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the purchase URI from resources through the shell. Any failure in starting
                // the process is shown as an error notification instead of escaping the click
                // handler.
                System.Diagnostics.Process.Start(Properties.Resources.BuyUri);
            }
            catch (Exception ex)
            {
                Services.Services.Notifications.ShowError(ex.Message, false);
            }
        }

        private void OnContinueTrial(object sender, RoutedEventArgs e)
        {
            // Closes without touching Result, so the caller sees whatever value it already held (0
            // unless an activation set it).
            Close();
        }

        /// <summary>
        /// Fills the form screen with the stored contact details and the keys found by
        /// GuardantService.GetKeys, then starts the background update checks and pushes the current
        /// mode before switching to Form. With no keys at all, the activation method is forced back
        /// to Online.
        /// </summary>
        private void ShowForm()
        {
            ContactInfo contactInfo = new ContactInfo();
            contactInfo.Load();
            this.FormData = contactInfo;
            List<KeyInfo> keys = new List<KeyInfo>();
            GuardantService.GetKeys(keys, false, false);
            this.Keys = keys.ToArray();
            if (this.Keys == null || this.Keys.Length == 0)
                this.ActivationMethod = ActivationMethodKind.Online;
            BeginCheckLicenseUpdates(this.Keys);
            _prevModeStack.Add(Mode);
            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            Mode = MainWindowMode.Form;
        }

        /// <summary>
        /// Starts one background check per key and returns at once. Results arrive through
        /// continuations on the synchronization context captured at the call, so it must be called
        /// on the UI thread, where TaskScheduler.FromCurrentSynchronizationContext has a context.
        /// Example: with three keys, one of them legacy, the legacy key becomes NotApplicable at
        /// once and the other two go to Checking until their tasks finish.
        /// </summary>
        private void BeginCheckLicenseUpdates(KeyInfo[] keys)
        {
            if (keys == null || keys.Length == 0)
                return;

            // Read once and shared by every per-key task. A missing setting gives null, which is
            // passed to the native calls as it is.
            string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
            AppLog.Info(string.Format("[Activation] BeginCheckLicenseUpdates: keys={0}, serverUrl='{1}'", keys.Length, serverUrl));
            foreach (var key in keys)
            {
                if (key == null)
                    continue;

                // Legacy and broken keys never take part in updates, so they are marked
                // NotApplicable without any server call.
                if (key.IsLegacyKey || key.IsBroken)
                {
                    key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.NotApplicable;
                    continue;
                }

                // Set before the task starts so the key shows as Checking while its request is
                // running.
                key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.Checking;
                AppLog.Info(string.Format("[Activation] CheckUpdateIsAvailable: keyId={0}, licenseId={1}, IsHardware={2}", key.StringId, (uint)key.Id, key.IsHardware));
                // The foreach variable is a fresh variable on each pass, so every lambda and
                // continuation updates its own key, not the last one in the loop.
                Task.Run(() => GuardantService.CheckUpdateIsAvailable((uint)key.Id, serverUrl))
                    .ContinueWith(task =>
                    {
                        // A thrown exception and an unexpected status both end as Error; only the
                        // log line tells them apart.
                        if (task.Exception != null)
                        {
                            key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.Error;
                            AppLog.Info("[Activation] CheckUpdateIsAvailable FAILED: keyId=" + key.StringId + ", ex=" + task.Exception.GetBaseException().Message);
                            return;
                        }
                        var status = task.Result;
                        // For this check, GRD_STATUS_OK means that an update exists, not just that
                        // the call worked.
                        if (status == Status.GRD_STATUS_OK)
                        {
                            key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.Available;
                            AppLog.Info(string.Format("[Activation] CheckUpdateIsAvailable: keyId={0} -> UPDATE AVAILABLE (status={1})", key.StringId, status));
                        }
                        else if (status.ToString().Contains("NO_UPDATES") || status.ToString().Contains("NO_RESULTS"))
                        {
                            key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.None;
                            AppLog.Info(string.Format("[Activation] CheckUpdateIsAvailable: keyId={0} -> NO UPDATES (status={1})", key.StringId, status));
                        }
                        else
                        {
                            key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.Error;
                            AppLog.Info(string.Format("[Activation] CheckUpdateIsAvailable: keyId={0} -> ERROR STATUS (status={1})", key.StringId, status));
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        private void OnShowForm(object sender, RoutedEventArgs e)
        {
            ShowForm();
        }

        /// <summary>
        /// Opens the separate rehost dialog as a modal child centred on this window. ShowDialog
        /// blocks until the dialog closes, and its outcome is not read here.
        /// </summary>
        private void OnOpenRehost(object sender, RoutedEventArgs e)
        {
            RehostWindow win = new RehostWindow()
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                ShowBackButton = true
            };
            win.ShowDialog();
        }

        private void OnSaveFingerPrint(object sender, RoutedEventArgs e)
        {
            // Passing true validates and saves the contact form and writes the fingerprint archive
            // to a chosen file, skipping every mail step.
            SaveAndSendFingerprint(licenceForm, true);
        }

        /// <summary>
        /// Applies a pending update to one key after the user confirms. The sequence is: confirm,
        /// mark the key as Checking, test that the activation server is reachable, call
        /// GuardantService.UpdateLicense in the background, then map the outcome on the UI thread.
        /// A missing or broken key is ignored.
        /// </summary>
        private void OnApplyUpdateRequested(object sender, KeyInfoEventArgs e)
        {
            var key = e?.Key;
            if (key == null || key.IsBroken) return;

            // The button captions are looked up by name so that a missing resource falls back to
            // "OK" and the Exit text instead of null.
            string okButtonText = Properties.Resources.ResourceManager.GetString("ConfirmUpdateOk") ?? "OK";
            string cancelButtonText = Properties.Resources.ResourceManager.GetString("ConfirmUpdateCancel") ?? Properties.Resources.Exit;
            bool confirmed = EmailPreparationWindow.ShowDialog(this, Properties.Resources.ConfirmUpdateTitle,
                string.Format(Properties.Resources.ConfirmUpdateMessage, key.StringId), okButtonText, cancelButtonText);
            if (!confirmed) return;

            // Shows progress on the row while the request runs. The window itself stays in its
            // current mode, not Busy.
            key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.Checking;
            string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
            Task.Factory.StartNew(() =>
                {
                    var reachable = GuardantService.CheckActivationServerReachable(serverUrl);
                    if (!reachable.Success)
                    {
                        AppLog.Info("[Activation] UpdateLicense: activation server unreachable before request");
                        // UploadUserErrorException marks a message as ready for the user; the
                        // continuation shows it unchanged instead of wrapping it in
                        // UpdateFailedError.
                        throw new UploadUserErrorException(Loc.ActivationServerUnreachable);
                    }
                    return GuardantService.UpdateLicense((uint)key.Id, serverUrl);
                })
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.Error;
                        var ex = task.Exception.GetBaseException();
                        AppLog.Info(string.Format("[Activation] UpdateLicense FAILED: keyId={0}, IsHardware={1}, ex={2}", key.StringId, key.IsHardware, ex.Message));
                        // Only UploadUserErrorException text is shown as it is. Any other
                        // exception has its message inserted into the UpdateFailedError template.
                        string message = ex is UploadUserErrorException ? ex.Message : string.Format(Properties.Resources.UpdateFailedError, ex.Message);
                        Services.Services.Notifications.ShowError(message, false);
                        return;
                    }
                    var status = task.Result;
                    if (status == Status.GRD_STATUS_OK)
                    {
                        // After a successful update the key has nothing pending. The list is then
                        // reloaded and checked again, so the new KeyInfo objects start their own
                        // checks.
                        key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.None;
                        AppLog.Info(string.Format("[Activation] UpdateLicense: keyId={0}, IsHardware={1} -> OK (status={2})", key.StringId, key.IsHardware, status));
                        List<KeyInfo> keys = new List<KeyInfo>();
                        GuardantService.GetKeys(keys, false, false);
                        this.Keys = keys.ToArray();
                        BeginCheckLicenseUpdates(this.Keys);
                        Services.Services.Notifications.ShowInformation(Properties.Resources.LicenseUpdatedMessage);
                    }
                    else if (status.ToString().Contains("NO_UPDATES") || status.ToString().Contains("NO_RESULTS"))
                    {
                        key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.None;
                        AppLog.Info(string.Format("[Activation] UpdateLicense: keyId={0}, IsHardware={1} -> NO UPDATES (status={2})", key.StringId, key.IsHardware, status));
                        Services.Services.Notifications.ShowInformation(Properties.Resources.NoUpdatesAvailable);
                    }
                    else
                    {
                        key.UpdateAvailability = KeyInfo.LicenseUpdateAvailability.Error;
                        AppLog.Info(string.Format("[Activation] UpdateLicense: keyId={0}, IsHardware={1} -> ERROR STATUS (status={2})", key.StringId, key.IsHardware, status));
                        // A non-OK status is shown as "Status." followed by the enum name, for
                        // example Status.GRD_STATUS_SOMETHING inside the UpdateFailedError
                        // template.
                        Services.Services.Notifications.ShowError(string.Format(Properties.Resources.UpdateFailedError, string.Format("{0}.{1}", nameof(Status), status)), false);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Removes a license from this machine after the user confirms, using the same
        /// reachability-then-call pattern as the update handler. It neither changes the key's
        /// UpdateAvailability nor switches to Busy. After success the key list is reloaded, so the
        /// removed key disappears.
        /// </summary>
        private void OnDeactivateRequested(object sender, KeyInfoEventArgs e)
        {
            var key = e?.Key;
            if (key == null) return;

            string okButtonText = Properties.Resources.ResourceManager.GetString("ConfirmDeactivateOk") ?? "Deactivate";
            string cancelButtonText = Properties.Resources.ResourceManager.GetString("ConfirmDeactivateCancel") ?? Properties.Resources.Exit;
            bool confirmed = EmailPreparationWindow.ShowDialog(this, Properties.Resources.ConfirmDeactivateTitle,
                string.Format(Properties.Resources.ConfirmDeactivateMessage, key.StringId), okButtonText, cancelButtonText);
            if (!confirmed) return;

            string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
            Task.Factory.StartNew(() =>
                {
                    var reachable = GuardantService.CheckActivationServerReachable(serverUrl);
                    if (!reachable.Success)
                    {
                        AppLog.Info("[Activation] RemoveLicense: activation server unreachable before request");
                        throw new UploadUserErrorException(Loc.ActivationServerUnreachable);
                    }
                    // The key id is cast to uint for the native call; every handler in this file
                    // that passes a key to GuardantService passes its id this way.
                    return GuardantService.RemoveLicense((uint)key.Id, serverUrl);
                })
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        var ex = task.Exception.GetBaseException();
                        AppLog.Info(string.Format("[Activation] RemoveLicense FAILED: keyId={0}, IsHardware={1}, ex={2}", key.StringId, key.IsHardware, ex.Message));
                        string message = ex is UploadUserErrorException ? ex.Message : string.Format(Properties.Resources.DeactivateLicenseError, ex.Message);
                        Services.Services.Notifications.ShowError(message, false);
                        return;
                    }
                    var status = task.Result;
                    if (status == Status.GRD_STATUS_OK)
                    {
                        AppLog.Info(string.Format("[Activation] RemoveLicense: keyId={0}, IsHardware={1} -> OK (status={2})", key.StringId, key.IsHardware, status));
                        Services.Services.Notifications.ShowInformation(Properties.Resources.DeactivateLicenseSuccess);
                        List<KeyInfo> keys = new List<KeyInfo>();
                        GuardantService.GetKeys(keys, false, false);
                        this.Keys = keys.ToArray();
                        BeginCheckLicenseUpdates(this.Keys);
                    }
                    else
                    {
                        AppLog.Info(string.Format("[Activation] RemoveLicense: keyId={0}, IsHardware={1} -> ERROR STATUS (status={2})", key.StringId, key.IsHardware, status));
                        Services.Services.Notifications.ShowError(string.Format(Properties.Resources.DeactivateLicenseError, string.Format("{0}.{1}", nameof(Status), status)), false);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Moves a license from this machine into the cloud pool for the user's e-mail. On a
        /// background task it: checks service health with a 15-second limit, refuses banned
        /// licenses, extracts the license (detaching it locally), writes a backup file, uploads it,
        /// and deletes the backup. Any failure after extraction tries to put the license back.
        /// </summary>
        private void OnUploadToCloudRequested(object sender, KeyInfoEventArgs e)
        {
            var key = e?.Key;
            AppLog.Info("MainWindow.OnUploadToCloudRequested: key=" + (key?.StringId ?? "null"));
            if (key == null) return;

            // The e-mail comes from stored contact data loaded here, not from the bound FormData,
            // so edits in the form that were never saved are not used for the partition key.
            var form = new ContactInfo();
            form.Load();
            var email = form.Mail?.Trim();
            var partitionKey = ExtractPartitionKey(email);
            if (string.IsNullOrWhiteSpace(partitionKey))
            {
                Services.Services.Notifications.ShowWarning(Loc.UploadCloudEmailRequired);
                return;
            }

            // If the user does not confirm the domain, the handler stops before any mode or busy
            // state has changed, so nothing needs undoing.
            if (!DomainConfirmation.EnsureConfirmed(partitionKey)) return;

            // The null-conditional chain turns a missing setting into an empty string instead of
            // null.
            string serverUrl = ConfigurationManager.AppSettings?["ServerUrl"]?.Trim() ?? string.Empty;
            uint extractedKeyId = (uint)key.Id;
            BusyMessage = Properties.Resources.UploadingToCloudPleaseWait;
            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            _prevModeStack.Add(Mode);
            Mode = MainWindowMode.Busy;
            Task.Run(async () =>
                {
                    // Declared outside the try so the catch can tell whether extraction already
                    // produced license bytes that need restoring, and where the backup lies.
                    byte[] donorLicense = null;
                    string backupFilePath = null;
                    try
                    {
                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: checking License Management Service health before detach of {0}", extractedKeyId));
                        var healthTask = LicenseCloudService.CheckHealth(default(CancellationToken));
                        // WhenAny returns whichever of the two tasks finishes first. It does not
                        // cancel the other task, so a health call slower than 15 seconds keeps
                        // running after the timeout exception.
                        var healthTimeoutTask = Task.Delay(TimeSpan.FromSeconds(15));
                        var healthCompletedTask = await Task.WhenAny(healthTask, healthTimeoutTask);
                        if (healthCompletedTask == healthTimeoutTask)
                        {
                            AppLog.Info("MainWindow.OnUploadToCloudRequested: health check timed out after 15 seconds");
                            throw new UploadUserErrorException(Loc.HealthCheckErrorNetwork);
                        }
                        // Reading Result does not block here, because WhenAny has already shown
                        // that healthTask finished.
                        var healthResult = healthTask.Result;
                        if (!healthResult.Success)
                        {
                            string healthError = ErrorMessageMapper.ForHealthCheck(healthResult);
                            AppLog.Info("MainWindow.OnUploadToCloudRequested: health check failed before detach: " + healthError);
                            throw new UploadUserErrorException(healthError);
                        }

                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: checking if license {0} is banned", extractedKeyId));
                        // Only a Banned result aborts; any other outcome of the ban check lets the
                        // upload continue.
                        if (GuardantService.CheckLicenseBanned(extractedKeyId, serverUrl) == GuardantService.BannedCheckResult.Banned)
                        {
                            AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: license {0} is banned - aborting", extractedKeyId));
                            throw new UploadUserErrorException(Loc.LicenseBannedMessage);
                        }

                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: extracting license {0} from local machine", extractedKeyId));
                        // From this call on, the license may no longer be on this machine;
                        // donorLicense holds the only copy until the upload succeeds or a restore
                        // runs.
                        var status = GuardantService.ExtractForRehost(extractedKeyId, out donorLicense, serverUrl);
                        // Worked out before the status test so the log line can record it; it is
                        // thrown only when the status is not OK.
                        string extractErrorMessage = ErrorMessageMapper.ForRehostStatus(status, extractedKeyId);
                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: ExtractForRehost({0}) -> {1}, donorLicense={2} bytes, message={3}",
                            extractedKeyId, status, donorLicense == null ? 0 : donorLicense.Length, extractErrorMessage));
                        if (status != Status.GRD_STATUS_OK)
                            throw new UploadUserErrorException(extractErrorMessage);

                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: saving backup for license {0}", extractedKeyId));
                        // Writes the extracted bytes to disk before the network upload, so a copy
                        // exists outside memory while the license is neither on this machine nor
                        // confirmed in the cloud.
                        backupFilePath = LicenseBackupManager.SaveBackup(extractedKeyId, donorLicense);
                        AppLog.Info("MainWindow.OnUploadToCloudRequested: backup saved to " + backupFilePath);

                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: uploading license {0} to cloud (partitionKey={1})", extractedKeyId, partitionKey));
                        var uploadResult = await LicenseCloudService.UploadLicense(extractedKeyId, donorLicense, partitionKey, Environment.MachineName);
                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: UploadLicense({0}) -> Success={1}, ErrorKind={2}, StatusCode={3}",
                            extractedKeyId, uploadResult.Success, uploadResult.ErrorKind, uploadResult.StatusCode));
                        if (!uploadResult.Success)
                            throw new UploadUserErrorException(ErrorMessageMapper.ForUpload(uploadResult, Properties.Resources.ErrorUploadLicenseFailed));

                        AppLog.Info(string.Format("MainWindow.OnUploadToCloudRequested: upload succeeded for license {0}", extractedKeyId));
                        // After a confirmed upload the backup is no longer needed and is removed
                        // if it is still there.
                        if (File.Exists(backupFilePath))
                            File.Delete(backupFilePath);
                        return true;
                    }
                    catch (Exception uploadEx)
                    {
                        // The upload failed after the license was already detached from this
                        // machine, so put it back before reporting. A restore that returns GRD_STATUS_OK
                        // still surfaces as an error so the user learns the upload did not happen;
                        // any other outcome names the backup file so the license can be recovered
                        // by hand.
                        if (donorLicense != null && donorLicense.Length != 0)
                        {
                            try
                            {
                                var restoreStatus = GuardantService.RestoreExtractedLicense(donorLicense, serverUrl);
                                if (restoreStatus == Status.GRD_STATUS_OK)
                                {
                                    // The license is back, so its backup would only offer a needless restore.
                                    if (File.Exists(backupFilePath))
                                        File.Delete(backupFilePath);
                                    throw new UploadUserErrorException(Properties.Resources.ErrorUploadLicenseRestored);
                                }
                                throw new UploadUserErrorException(string.Format(Properties.Resources.ErrorUploadLicenseCritical, backupFilePath, restoreStatus.ToString()));
                            }
                            catch (UploadUserErrorException)
                            {
                                throw;
                            }
                            catch (Exception restoreEx)
                            {
                                // Used when the restore call itself throws. The text includes the
                                // backup path, the upload error and the restore error, so the
                                // license can still be recovered from the file.
                                throw new UploadUserErrorException(string.Format(Properties.Resources.ErrorUploadLicenseCriticalException, backupFilePath, uploadEx.Message, restoreEx.Message));
                            }
                        }
                        // Reached when no bytes were extracted (a failure in the health check, the
                        // ban check or the extraction with an empty result). Nothing was detached,
                        // so the original exception goes on as it is.
                        throw;
                    }
                })
                .ContinueWith(task =>
                {
                    // Runs on the UI thread whatever the outcome: leave Busy, pop the previous
                    // mode and clear the busy text before reporting.
                    MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
                    if (_prevModeStack.Count > 0)
                    {
                        Mode = this._prevModeStack.Last();
                        this._prevModeStack.RemoveAt(_prevModeStack.Count - 1);
                    }
                    BusyMessage = string.Empty;

                    if (task.Exception != null)
                    {
                        var ex = task.Exception.GetBaseException();
                        // Cancellations and UploadUserErrorException messages are shown as they
                        // are; any other exception is replaced by the generic upload-failed text,
                        // falling back to the raw message only when that resource is null.
                        string message = ex is OperationCanceledException || ex is UploadUserErrorException
                            ? ex.Message
                            : Properties.Resources.ErrorUploadLicenseFailed ?? ex.Message;
                        Services.Services.Notifications.ShowError(message, true);
                        return;
                    }

                    // The background task returns only true or throws, so this branch runs on
                    // every success.
                    if (task.Result)
                    {
                        List<KeyInfo> keys = new List<KeyInfo>();
                        GuardantService.GetKeys(keys, false, false);
                        this.Keys = keys.ToArray();
                        BeginCheckLicenseUpdates(this.Keys);
                        Services.Services.Notifications.ShowInformation(Properties.Resources.LicenseUploadedToCloud);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static string ExtractPartitionKey(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;
            email = email.Trim().ToLowerInvariant();
            int at = email.IndexOf('@');
            if (at <= 0 || at >= email.Length - 1) return null;
            var domain = email.Substring(at + 1);
            if (string.IsNullOrWhiteSpace(domain) || !domain.Contains(".")) return null;
            return PublicEmailDomains.Contains(domain) ? email : domain;
        }

        /// <summary>
        /// Loads the pool list for the e-mail currently in the bound form. Without a usable
        /// partition key it empties the list and shows the prompt text. On a failure it shows a
        /// warning and keeps the previous list and message. The continuation needs a
        /// synchronization context, so this must start on the UI thread, as both the property
        /// callback and the handlers do.
        /// </summary>
        private void LoadCloudLicensesForForm()
        {
            var email = this.FormData?.Mail?.Trim();
            var partitionKey = ExtractPartitionKey(email);
            if (string.IsNullOrWhiteSpace(partitionKey))
            {
                CloudLicenses = new List<LicenseCloudEntity>();
                RehostEmptyMessage = Loc.RehostEnterEmailMessage;
                return;
            }
            LicenseCloudService.ListPoolLicenses(partitionKey)
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                    {
                        Services.Services.Notifications.ShowWarning(task.Exception.GetBaseException().Message);
                        return;
                    }
                    var result = task.Result;
                    if (!result.Success)
                    {
                        Services.Services.Notifications.ShowWarning(ErrorMessageMapper.ForUpload(result, Properties.Resources.ErrorLoadCloudLicenses));
                        return;
                    }
                    // A null list from the service is treated as empty, and the empty message
                    // switches to "no licenses" so an empty result is not mistaken for a missing
                    // e-mail.
                    CloudLicenses = result.Value ?? new List<LicenseCloudEntity>();
                    RehostEmptyMessage = Properties.Resources.NoLicensesMessage;
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs on every text change of the rehost e-mail box. Once the text forms a usable
        /// partition key, it saves the address to stored contact data (only when it differs from
        /// the stored one, ignoring case) and asks for the pool list again. Every such keystroke
        /// therefore sends a new list request.
        /// </summary>
        private void OnRehostEmailTextChanged(object sender, TextChangedEventArgs e)
        {
            var email = FormData?.Mail?.Trim();
            var partitionKey = ExtractPartitionKey(email);
            if (string.IsNullOrWhiteSpace(partitionKey))
            {
                CloudLicenses = new List<LicenseCloudEntity>();
                RehostEmptyMessage = Loc.RehostEnterEmailMessage;
                return;
            }
            var form = new ContactInfo();
            form.Load();
            // Compares against the trimmed address, so added spaces alone do not cause a save.
            if (!string.Equals(form.Mail, email, StringComparison.OrdinalIgnoreCase))
            {
                form.Mail = email;
                form.Save();
            }
            LoadCloudLicensesForForm();
        }

        private void OnRefreshCloudLicensesForm(object sender, RoutedEventArgs e)
        {
            LoadCloudLicensesForForm();
        }

        /// <summary>
        /// Used by per-row buttons: the row's DataContext is the pool entry. It becomes the
        /// selection before the shared apply path runs; clicks on anything without such a
        /// DataContext are ignored.
        /// </summary>
        private void OnApplyFromCloudItemClick(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            var item = fe?.DataContext as LicenseCloudEntity;
            if (item != null)
            {
                SelectedCloudLicense = item;
                OnApplyFromCloudInForm(sender, e);
            }
        }

        /// <summary>
        /// Checks out the selected pool license for this machine and applies it locally. The checks
        /// run in order (selection, e-mail, server setting) and each failure shows its own message
        /// before any busy state begins. On the background task: checkout, native apply, then
        /// complete. If the apply fails, the checkout is released with its lease token so the
        /// license stays available in the pool.
        /// </summary>
        private void OnApplyFromCloudInForm(object sender, RoutedEventArgs e)
        {
            var license = SelectedCloudLicense;
            if (license == null)
            {
                Services.Services.Notifications.ShowWarning(Loc.SelectCloudLicense);
                return;
            }

            var email = FormData?.Mail?.Trim();
            // The derived key serves only to confirm that an e-mail is present; checkout uses the
            // entry's own PartitionKey and RowKey.
            var partitionKey = ExtractPartitionKey(email);
            if (string.IsNullOrWhiteSpace(partitionKey))
            {
                Services.Services.Notifications.ShowWarning(Loc.UploadCloudEmailRequired);
                return;
            }

            string serverUrl = ConfigurationManager.AppSettings?["ServerUrl"]?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                Services.Services.Notifications.ShowError(Properties.Resources.InvalidServerUrlError, false);
                return;
            }

            BusyMessage = Properties.Resources.ApplyingFromCloudPleaseWait;
            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            _prevModeStack.Add(Mode);
            Mode = MainWindowMode.Busy;
            Task.Run(async () =>
            {
                var checkout = await LicenseCloudService.CheckoutLicense(license.PartitionKey, license.RowKey, Environment.MachineName);
                if (!checkout.Success)
                {
                    if (checkout.ErrorKind == ApiErrorKind.Conflict)
                    {
                        // A Conflict means another machine holds the license. Its name is shown
                        // when the service returns one, otherwise a generic "another computer"
                        // text.
                        var holder = string.IsNullOrWhiteSpace(checkout.CheckedOutMachine) ? Loc.AnotherComputer : checkout.CheckedOutMachine;
                        throw new InvalidOperationException(string.Format(Loc.LicenseInUseMessage, holder));
                    }
                    throw new InvalidOperationException(LicenseCloudService.DescribeError(checkout, Properties.Resources.ErrorRetrieveLicenseData));
                }

                var status = GuardantService.ApplyRehostFromBytes(checkout.Value.LicenseData, serverUrl);
                if (status != Status.GRD_STATUS_OK)
                {
                    // The release result is not checked; the apply error is thrown in either case.
                    await LicenseCloudService.ReleaseCheckout(license.PartitionKey, license.RowKey, checkout.Value.LeaseToken);
                    string nativeMessage = GuardantService.GetNativeErrorMessage(status);
                    // Shows the native error text with the status name in brackets, or just the
                    // status name when the native text is blank.
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(nativeMessage)
                        ? status.ToString()
                        : string.Format("{0} ({1})", nativeMessage, status));
                }
                var complete = await LicenseCloudService.CompleteCheckout(license.PartitionKey, license.RowKey, checkout.Value.LeaseToken);
                // The license is already applied at this point, so a failure to complete the
                // checkout is only logged and the operation still counts as a success.
                if (!complete.Success) AppLog.Info(string.Format("Warning: license applied but complete failed ({0})", complete.ErrorKind));
                return true;
            }).ContinueWith(task =>
            {
                MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
                if (_prevModeStack.Count > 0)
                {
                    Mode = this._prevModeStack.Last();
                    this._prevModeStack.RemoveAt(_prevModeStack.Count - 1);
                }
                BusyMessage = string.Empty;

                if (task.Exception != null)
                {
                    Services.Services.Notifications.ShowError(task.Exception.GetBaseException().Message, false);
                    return;
                }
                if (task.Result)
                {
                    if (this.ActivationOnlyMode)
                    {
                        List<KeyInfo> keys = new List<KeyInfo>();
                        GuardantService.GetKeys(keys, false, false);
                        this.Keys = keys.ToArray();
                        BeginCheckLicenseUpdates(this.Keys);
                        // Falls back to the upload text if the apply text is missing. The template
                        // is formatted with the license id only when it contains "{0}", which
                        // avoids a FormatException on templates without a placeholder.
                        string template = Properties.Resources.LicenseAppliedFromCloud ?? Properties.Resources.LicenseUploadedToCloud;
                        string message = template == null || !template.Contains("{0}")
                            ? template ?? string.Empty
                            : string.Format(template, license.LicenseId);
                        Services.Services.Notifications.ShowInformation(message);
                    }
                    else
                    {
                        Result = 1;
                        Close();
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void OnSendFingerPrint(object sender, RoutedEventArgs e)
        {

            // Passing false takes the mail path: it checks for a mail client, shows the matching
            // dialog and, when mail can be used, opens a message with the fingerprint archive
            // attached.
            SaveAndSendFingerprint(licenceForm, false);
        }

        /// <summary>
        /// Activates a license by serial number. It trims the serial and checks that it is present
        /// and well formed, then switches to Busy. In the background it checks that the server is
        /// reachable and calls GuardantService.ActivateOnline with the form's contact data. The
        /// continuation restores the mode and either refreshes keys, closes with Result 1, or maps
        /// the failure status to a message.
        /// </summary>
        private void OnOnlineActivate(object sender, RoutedEventArgs e)
        {
            string serial = (SerialNumber ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(serial))
            {
                Services.Services.Notifications.ShowWarning(Properties.Resources.SerialNumberRequired);
                return;
            }
            if (!GuardantService.CheckSerialNumberFormat(serial))
            {
                Services.Services.Notifications.ShowWarning(Loc.SerialNumberInvalidFormat);
                return;
            }

            // The server URL and FormData are read on the UI thread before the task starts,
            // because dependency properties such as FormData cannot be read from a pool thread.
            string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
            var contactInfo = FormData;
            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            _prevModeStack.Add(Mode);
            Mode = MainWindowMode.Busy;
            Task.Factory.StartNew(() =>
                {
                    var reachable = GuardantService.CheckActivationServerReachable(serverUrl);
                    if (!reachable.Success)
                    {
                        AppLog.Info("[Activation] ActivateOnline: activation server unreachable before request");
                        throw new UploadUserErrorException(Loc.ActivationServerUnreachable);
                    }
                    uint licenseId;
                    string error;
                    var status = GuardantService.ActivateOnline(serial, contactInfo, out licenseId, out error, serverUrl);
                    // The value tuple carries the status and both out parameters back to the
                    // continuation, since a lambda cannot hand out parameters across threads.
                    return (Status: status, LicenseId: licenseId, Error: error);
                })
                .ContinueWith(task =>
                {
                    MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
                    if (_prevModeStack.Count > 0)
                    {
                        Mode = this._prevModeStack.Last();
                        this._prevModeStack.RemoveAt(_prevModeStack.Count - 1);
                    }

                    if (task.Exception != null)
                    {
                        var ex = task.Exception.GetBaseException();
                        AppLog.Info("[Activation] ActivateOnline FAILED (exception): " + ex.Message);
                        // Only UploadUserErrorException text reaches the user as it is; any other
                        // exception shows the generic request-failed text, and its details go only
                        // to the log.
                        string message = ex is UploadUserErrorException ? ex.Message : Properties.Resources.OnlineActivationRequestFailed;
                        Services.Services.Notifications.ShowError(message, false);
                        return;
                    }

                    var result = task.Result;
                    if (result.Status == Status.GRD_STATUS_OK)
                    {
                        // In activation-only mode a success just reloads and rechecks the keys;
                        // this branch shows no notification.
                        if (this.ActivationOnlyMode)
                        {
                            List<KeyInfo> keys = new List<KeyInfo>();
                            GuardantService.GetKeys(keys, false, false);
                            this.Keys = keys.ToArray();
                            BeginCheckLicenseUpdates(this.Keys);
                        }
                        else
                        {
                            Result = 1;
                            Close();
                        }
                    }
                    else
                    {
                        AppLog.Info(string.Format("[Activation] ActivateOnline FAILED: status={0}, licenseId={1}, error='{2}'", result.Status, result.LicenseId, result.Error ?? string.Empty));
                        Services.Services.Notifications.ShowError(GetOnlineActivationUserMessage(result.Status), false);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Maps a failure status to a user message by searching the enum name, ignoring case, in a
        /// fixed order; the first match wins. For example, a status whose name contains
        /// ALREADY_ACTIVATED gives the already-activated text, and a name matching none of the
        /// three gives the generic failure text.
        /// </summary>
        private static string GetOnlineActivationUserMessage(Status status)
        {
            string text = status.ToString();
            if (text.IndexOf("INVALID_SERIAL", StringComparison.OrdinalIgnoreCase) >= 0)
                return Properties.Resources.OnlineActivationInvalidSerialNumber;
            if (text.IndexOf("ALREADY_ACTIVATED", StringComparison.OrdinalIgnoreCase) >= 0)
                return Properties.Resources.OnlineActivationAlreadyActivated;
            if (text.IndexOf("REQUEST_FAILED", StringComparison.OrdinalIgnoreCase) >= 0)
                return Properties.Resources.OnlineActivationRequestFailed;
            return Properties.Resources.OnlineActivationGenericFailed;
        }

        /// <summary>
        /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII, so for example
        /// Cyrillic letters pass this test; the only other character allowed is the ASCII hyphen.
        /// </summary>
        private static bool IsAllowedSerialKeyChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '-';
        }

        /// <summary>
        /// Cleans pasted serial text: it turns typographic dashes into hyphens, drops whitespace
        /// and every disallowed character, regroups a bare 30-character run into hyphenated groups,
        /// and cuts the result to 34 characters. Null, empty or all-whitespace input gives an empty
        /// string, which the paste handler rejects.
        /// </summary>
        private static string NormalizeSerialKey(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // "Красивые" дефисы иногда встречаются в PDF/Word.
            input = input
                .Replace('–', '-')
                .Replace('—', '-')
                .Replace('−', '-')
                .Replace('‑', '-');

            // Whitespace is removed first, then anything that is not a letter, digit or hyphen, so
            // "AB C_D" becomes "ABCD".
            var cleaned = new string(input
                .Where(c => !char.IsWhiteSpace(c))
                .Where(IsAllowedSerialKeyChar)
                .ToArray());

            // Если опечатали дефисы/формат, попробуем нормализовать 30 -> 5x6 через дефисы.
            if (!cleaned.Contains("-") && cleaned.Length == 30)
            {
                // Cuts at offsets 0, 6, 12, 18 and 24, so 30 characters such as
                // "AAAAAABBBBBBCCCCCCDDDDDDEEEEEE" become "AAAAAA-BBBBBB-CCCCCC-DDDDDD-EEEEEE",
                // exactly 34 characters.
                cleaned = string.Join("-",
                    Enumerable.Range(0, 5).Select(i => cleaned.Substring(i * 6, 6)));
            }

            // Applies to input that already had hyphens or was not 30 characters long; for
            // example, a 40-character string keeps only its first 34.
            if (cleaned.Length > SerialKeyMaxLength)
                cleaned = cleaned.Substring(0, SerialKeyMaxLength);

            return cleaned;
        }

        /// <summary>
        /// Filters typed input before the TextBox accepts it. A composition containing any
        /// disallowed character is rejected whole, and so is one that would make the text longer
        /// than 34 characters. Pasting is handled separately by OnSerialNumberPasting.
        /// </summary>
        private void OnSerialNumberPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextBox tb))
                return;

            // Блокируем ввод неподходящих символов.
            if (e.Text.Any(c => !IsAllowedSerialKeyChar(c)))
            {
                e.Handled = true;
                return;
            }

            // Ограничим длину по предполагаемой длине получившегося текста.
            int selectedLen = tb.SelectionLength;
            // Counts the selection as replaced: with 34 characters present and 2 selected, typing
            // 1 character gives 34 - 2 + 1 = 33, which is allowed.
            int resultingLen = (tb.Text?.Length ?? 0) - selectedLen + (e.Text?.Length ?? 0);
            if (resultingLen > SerialKeyMaxLength)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Replaces a normal paste with the normalized serial text. It refuses data that is not
        /// text, text that normalizes to nothing, and pastes into a box that is already full once
        /// the selection is discounted. Otherwise it cuts the text to the space left and puts it in
        /// place of the selection.
        /// </summary>
        private void OnSerialNumberPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!(sender is TextBox tb))
                return;

            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var pasted = e.DataObject.GetData(DataFormats.Text) as string;
            var normalized = NormalizeSerialKey(pasted);
            if (string.IsNullOrEmpty(normalized))
            {
                e.CancelCommand();
                return;
            }

            int selectedLen = tb.SelectionLength;
            // Space left after the selection is replaced: with 20 characters present and 4
            // selected, 34 - (20 - 4) = 18, so a normalized 34-character paste is cut to its first
            // 18 characters.
            int availableSpace = SerialKeyMaxLength - ((tb.Text?.Length ?? 0) - selectedLen);
            if (availableSpace <= 0)
            {
                e.CancelCommand();
                return;
            }

            if (normalized.Length > availableSpace)
                normalized = normalized.Substring(0, availableSpace);

            // Отменяем стандартную вставку и подставляем нормализованный текст.
            e.CancelCommand();
            // Assigning SelectedText replaces the current selection, or inserts at the caret when
            // nothing is selected, with the normalized text.
            tb.SelectedText = normalized;
        }

        /// <summary>
        /// Validates and saves the contact form, then builds a zip in a temp file holding the
        /// contact data as JSON and XML plus the fingerprint from GuardantService.SaveC2V. Then it
        /// either opens a mail message with the archive or offers a Save As dialog. Of the three
        /// continuations, the first runs on the default scheduler and the last two on the UI
        /// scheduler. The last one always deletes the temp file and pops the mode.
        /// </summary>
        private void SaveAndSendFingerprint(FormControl formCtrl, bool saveOnly)
        {
            if (!formCtrl.ValidateFormData())
                return;

            formCtrl.FormData.Save();

            if (!saveOnly)
            {
                // Before Busy starts, a user without a working mail client is told so and may
                // cancel; a user with one sees a preparation notice and may cancel. Either cancel
                // leaves the form saved but builds no archive.
                bool hasMailClient = MailUtils.HasDefaultMailClient() && MailUtils.HasMailtoHandler();
                if (!hasMailClient)
                {
                    if (!ShowEmailClientMissingDialogIfAvailable())
                        return;
                }
                else
                {
                    if (!ShowEmailPreparationDialogIfAvailable())
                        return;
                }
            }

            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            _prevModeStack.Add(Mode);
            Mode = MainWindowMode.Busy;
            var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // Example: a machine named "WS-01" gives "ws-01.c2v.zip"; an empty machine name falls
            // back to "fingerprint.c2v.zip".
            string defaultFileName = Environment.MachineName.ToLower();
            if (defaultFileName.Length == 0)
                defaultFileName = "fingerprint";
            defaultFileName = defaultFileName + ".c2v.zip";
            // Path.GetTempFileName creates an empty file with a unique name; ZipFile.Create then
            // writes the archive to that path.
            string tempFileName = Path.GetTempFileName();
            var contactInfo = formCtrl.FormData;
            // Worked out again here because mail sending happens only when not saving only and
            // both mail checks pass. mailOpenFailed and mailOpenError are written by the first
            // continuation and read by the second, and the continuation chain keeps that order.
            bool sendViaEmail = !saveOnly && MailUtils.HasDefaultMailClient() && MailUtils.HasMailtoHandler();
            bool mailOpenFailed = false;
            string mailOpenError = null;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The using block also disposes the archive if an exception leaves before
                    // Close.
                    using (var zipFile = ZipFile.Create(tempFileName))
                    {
                        string codeSuffix = Environment.MachineName;

                        var jsonMemStream = new MemoryStream();
                        contactInfo.SaveJson(jsonMemStream);
                        jsonMemStream.Flush();
                        zipFile.BeginUpdate();
                        zipFile.Add(new Utils.MemoryStreamData(jsonMemStream), $"contact_info_{codeSuffix}.json");
                        zipFile.CommitUpdate();

                        var xmlMemStream = new MemoryStream();
                        contactInfo.SaveXml(xmlMemStream);
                        xmlMemStream.Flush();
                        zipFile.BeginUpdate();
                        zipFile.Add(new Utils.MemoryStreamData(xmlMemStream), "contact_info.xml");
                        zipFile.CommitUpdate();

                        // The native call writes the fingerprint into the open archive under a
                        // name using the machine-name suffix; false stops the build with the C2V
                        // error text.
                        bool saved = GuardantService.SaveC2V(zipFile, codeSuffix);
                        if (!saved)
                            throw new OperationCanceledException(Properties.Resources.C2vError);

                        zipFile.Close();
                    }
                }
                catch
                {
                    // Any failure in building removes the partial temp file and is reported only
                    // as the generic C2V error; the original exception text is dropped.
                    File.Delete(tempFileName);
                    throw new OperationCanceledException(Properties.Resources.C2vError);
                }
            })
            .ContinueWith(task =>
            {
                // This continuation has no scheduler argument, so it runs on the default scheduler
                // off the UI thread; that is why it changes the busy text through
                // SetBusyMessageSync. A build failure is rethrown so the next stage sees a faulted
                // task.
                if (task.Exception != null)
                    throw new OperationCanceledException(task.Exception.GetBaseException().Message, task.Exception);
                if (!sendViaEmail)
                    return false; // визард только сохраняет файл, не пробует mailto

                SetBusyMessageSync(Properties.Resources.MessageWindowIsOpen);
                try
                {
                    // The letter receives the contact data and a list holding the default archive
                    // name followed by the temp file path.
                    Letter letter = new Letter(
                        contactInfo,
                        new List<string>() { defaultFileName, tempFileName });

                    if (!MailUtils.TrySend(letter, out mailOpenError))
                    {
                        mailOpenFailed = true;
                        return false; // суммируем с остальным UX (Save as... и т.д.)
                    }

                    return true;
                }
                finally
                {
                    // Clears the busy text even when TrySend throws.
                    SetBusyMessageSync("");
                }
            })
            .ContinueWith(task =>
            {
                // Forwards any earlier failure to the last continuation, keeping the innermost
                // message when there is one.
                if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled)
                {
                    var message = Properties.Resources.C2vError;
                    if (task.Exception != null)
                        message = task.Exception.GetBaseException().Message;
                    throw new OperationCanceledException(message, task.Exception);
                }

                var mailSent = task.Result;
                if (mailSent)
                    return;

                // Mail was meant to be sent but could not be opened, so the no-mail-client dialog
                // is shown now, after the archive was built, and the user chooses between saving
                // the file and cancelling.
                if (mailOpenFailed)
                {
                    AppLog.Info("[Activation] Mail client not available (or failed). key=" + defaultFileName + ", error=" + mailOpenError);
                    // Если почтового клиента нет/не запустился, показываем, что делать дальше.
                    // Это важно, чтобы не было ощущения "ничего не произошло".
                    if (!ShowEmailClientMissingDialogIfAvailable())
                    {
                        // Пользователь отменил (Cancel выбран) - значит не сохраняем.
                        return;
                    }
                    // Иначе нажал Save file → продолжаем диалог сохранения ниже.
                }

                // A cancelled dialog returns quietly; the temp file is then deleted by the last
                // continuation without being copied.
                var dlg = new SaveFileDialog();
                dlg.FileName = defaultFileName;
                dlg.DefaultExt = "c2v.zip";
                dlg.Filter = Properties.Resources.C2vFileFilter;
                dlg.Title = Properties.Resources.C2vTitle;
                if (!dlg.ShowDialog(this).GetValueOrDefault())
                    return;
                string fileName = dlg.FileName;
                // Overwrites an existing file of the chosen name, then shows the copy in Explorer.
                File.Copy(tempFileName, fileName, true);
                ExplorerUtils.ShowFileInExplorer(fileName);
            }, scheduler)
            .ContinueWith(task =>
            {
                // Runs after every earlier outcome because it sets no continuation options. It
                // shows any error, removes the temp file while ignoring delete failures, and pops
                // the mode pushed before the build.
                if (task.Exception != null)
                    Services.Services.Notifications.ShowError(task.Exception.GetBaseException().Message, false);
                try
                {
                    File.Delete(tempFileName);
                }
                catch
                {
                }

                MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
                if (_prevModeStack.Count > 0)
                {
                    Mode = this._prevModeStack.Last();
                    this._prevModeStack.RemoveAt(_prevModeStack.Count - 1);
                }
            }, scheduler);
        }

        /// <summary>
        /// Returns true when the user picks "save file" or when the message resource is blank, in
        /// which case no dialog appears and the caller carries on as if save were chosen. A blank
        /// title falls back to the window title; the button captions are passed on even when null.
        /// </summary>
        private bool ShowEmailClientMissingDialogIfAvailable()
        {
            string title = Properties.Resources.ResourceManager.GetString("EmailClientMissingTitle");
            string message = Properties.Resources.ResourceManager.GetString("EmailClientMissingMessage");
            string okButtonText = Properties.Resources.ResourceManager.GetString("EmailClientMissingSaveFile");
            string cancelButtonText = Properties.Resources.ResourceManager.GetString("EmailClientMissingCancel");

            // Локализация может временно поломаться — тогда просто не показываем оверлей.
            if (string.IsNullOrWhiteSpace(message))
                return true;

            if (string.IsNullOrWhiteSpace(title))
                title = this.Title;

            return EmailPreparationWindow.ShowDialog(this, title, message, okButtonText, cancelButtonText);
        }

        /// <summary>
        /// Same rules as the no-mail-client dialog: true means go on and open the mail message, and
        /// a blank message resource skips the dialog and returns true.
        /// </summary>
        private bool ShowEmailPreparationDialogIfAvailable()
        {
            string title = Properties.Resources.ResourceManager.GetString("EmailPreparationTitle");
            string message = Properties.Resources.ResourceManager.GetString("EmailPreparationMessage");
            string okButtonText = Properties.Resources.ResourceManager.GetString("EmailPreparationOkOpen");
            string cancelButtonText = Properties.Resources.ResourceManager.GetString("EmailPreparationCancel");

            // Локализация может временно поломаться — тогда просто не показываем оверлей.
            if (string.IsNullOrWhiteSpace(message))
                return true;

            if (string.IsNullOrWhiteSpace(title))
                title = this.Title;

            return EmailPreparationWindow.ShowDialog(this, title, message, okButtonText, cancelButtonText);
        }

        /// <summary>
        /// Applies a license file chosen by the user. The native apply runs in the background after
        /// a two-second wait. The task returns null on success or "Status." plus the status name on
        /// failure. The previous mode is kept in a local variable instead of _prevModeStack, and it
        /// is restored on failure and in activation-only mode; otherwise success closes the window
        /// with Result 1.
        /// </summary>
        private void OnSelectKey(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = "v2c";
            dlg.Filter = Properties.Resources.V2cFileFilter;
            dlg.Title = Properties.Resources.V2cTitle;
            // Cancelling the file dialog returns before any mode change.
            if (!dlg.ShowDialog(this).GetValueOrDefault())
                return;
            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            MainWindowMode prevMode = Mode;
            Mode = MainWindowMode.Busy;
            var fileName = dlg.FileName;
            Task.Factory.StartNew<string>(() =>
            {
                PretendToWork();
                var activationStatus = GuardantService.ApplyV2C(fileName);
                return activationStatus == Status.GRD_STATUS_OK ? null : string.Format("{0}.{1}", nameof(Status), activationStatus);
            }).ContinueWith(task =>
            {
                // RanToCompletion covers both a success (null) and a status failure (text); any
                // other final state means an exception, whose message replaces the "Faulted"
                // placeholder in the error text.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    if (task.Result != null)
                    {
                        string error = string.Format(Properties.Resources.V2cError, task.Result);
                        // Every error notice here adds the chosen file path on a new line after
                        // the error text.
                        Services.Services.Notifications.ShowError(error + "\n" + fileName, false);
                        MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
                        Mode = prevMode;
                    }
                    else
                    {
                        if (this.ActivationOnlyMode)
                        {
                            Services.Services.Notifications.ShowInformation(Properties.Resources.V2cOk);
                            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
                            Mode = prevMode;
                        }
                        else
                        {
                            Result = 1;
                            Close();
                        }
                    }
                }
                else
                {
                    string error = string.Format(Properties.Resources.V2cError, "Faulted");
                    if (task.Exception != null)
                        error = task.Exception.GetBaseException().Message;
                    Services.Services.Notifications.ShowError(error + "\n" + fileName, false);

                    MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
                    Mode = prevMode;
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Pushes the current screen and opens the activation screen. Clearing ActivationOnlyMode
        /// means any later successful activation ends with Result 1 and closes the window instead
        /// of staying open.
        /// </summary>
        private void OnActivate(object sender, RoutedEventArgs e)
        {
            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            this._prevModeStack.Add(Mode);
            Mode = MainWindowMode.Activation;
            ActivationOnlyMode = false;
        }

        /// <summary>
        /// Pops one step of navigation history, registering the outgoing mode with the converter as
        /// every mode change here does. With no history left, the window closes with Result 0.
        /// </summary>
        private void OnBack(object sender, RoutedEventArgs e)
        {
            MainWindowModeToVisibilityConverter.AddHiddenVisibilityMode(Mode);
            if (_prevModeStack.Count > 0)
            {
                Mode = this._prevModeStack.Last();
                this._prevModeStack.RemoveAt(_prevModeStack.Count - 1);
            }
            else
            {
                Result = 0;
                Close();
            }
        }
    }
}
