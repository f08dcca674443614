using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using grdlic;
using Microsoft.Win32;

namespace WELBETOR.Activation
{
	/// <summary>
	/// Interaction logic for RehostWindow.xaml
	/// </summary>
	public partial class RehostWindow : Window
	{
		#region Fields

		public static readonly DependencyProperty ModeProperty =
			DependencyProperty.Register(
				nameof(Mode), typeof(MainWindowMode), typeof(RehostWindow),
				new PropertyMetadata(MainWindowMode.Rehost));

		public static readonly DependencyProperty ShowBackButtonProperty =
			DependencyProperty.Register(
				nameof(ShowBackButton), typeof(bool), typeof(RehostWindow),
				new PropertyMetadata(false));

		public static readonly DependencyProperty IsAdminModeProperty =
			DependencyProperty.Register(
				nameof(IsAdminMode), typeof(bool), typeof(RehostWindow),
				new PropertyMetadata(false));

		public static readonly DependencyProperty KeysProperty =
			DependencyProperty.Register(
				nameof(Keys), typeof(KeyInfo[]), typeof(RehostWindow));

		public static readonly DependencyProperty CloudLicensesProperty =
			DependencyProperty.Register(
				nameof(CloudLicenses), typeof(System.Collections.Generic.List<LicenseCloudEntity>), typeof(RehostWindow));

		/// <summary>
		/// Combined list of installed and cloud licenses shown in the
		/// single main-window license list. Installed entries come first,
		/// then cloud (requestable) entries.
		/// </summary>
		public static readonly DependencyProperty UnifiedLicensesProperty =
			DependencyProperty.Register(
				nameof(UnifiedLicenses), typeof(System.Collections.Generic.List<UnifiedLicenseItem>), typeof(RehostWindow),
				new PropertyMetadata(new System.Collections.Generic.List<UnifiedLicenseItem>()));

		public static readonly DependencyProperty IsOperationInProgressProperty =
			DependencyProperty.Register(
				nameof(IsOperationInProgress), typeof(bool), typeof(RehostWindow),
				new PropertyMetadata(false));

		/// <summary>
		/// Public email providers — for addresses at one of these domains the
		/// full email is used as partition key instead of the domain.
		/// </summary>
		private static readonly System.Collections.Generic.HashSet<string> PublicEmailDomains =
			new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
			{
				"gmail.com", "googlemail.com",
				"outlook.com", "hotmail.com", "live.com", "msn.com",
				"yahoo.com", "yahoo.co.uk", "yahoo.fr", "yahoo.de",
				"aol.com",
				"icloud.com", "me.com", "mac.com",
				"mail.ru", "yandex.ru",
				"protonmail.com", "proton.me",
				"zoho.com",
				"gmx.com", "gmx.de", "web.de", "mail.com",
				"t-online.de", "telekom.de",
				"gmx.net", "gmx.at", "gmx.ch", "freenet.de", "1und1.de", "posteo.de",
				"mailbox.org", "arcor.de", "vodafone.de", "kabelmail.de", "unitybox.de",
				"o2online.de", "online.de",
				"outlook.de", "hotmail.de", "live.de",
			};

		/// <summary>
		/// Suppresses the <c>TextChanged</c> handler during programmatic writes
		/// (e.g. initial load from settings) — otherwise the handler would
		/// redundantly re-save and re-trigger cloud lookups while the window
		/// is still initializing.
		/// </summary>
		private bool _suppressEmailChanged;

		/// <summary>
		/// Counts cloud lookups, so an answer that arrives after a later lookup started is dropped.
		/// </summary>
		private int _cloudLookupCount;

		#endregion

		#region Constructors

		public RehostWindow()
		{
			InitializeComponent();
			Loaded += RehostWindow_Loaded;
		}

		private void RehostWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Load saved email and trigger cloud licenses load.
			ContactInfo contact = new ContactInfo();
			contact.Load();
			var savedEmail = contact.Mail;

			if (emailTextBox != null)
			{
				// The flag is cleared in finally so that an exception while setting Text cannot
				// leave later edits ignored.
				_suppressEmailChanged = true;
				try
				{
					emailTextBox.Text = savedEmail ?? string.Empty;
				}
				finally
				{
					_suppressEmailChanged = false;
				}
				AppLog.Info("Loaded email: " + savedEmail);
			}

			// Load the installed licenses as initial content before the cloud answer arrives.
			LoadUnifiedLicenses();

			// The cloud load is started only for a non-blank saved e-mail; its format is checked
			// inside LoadCloudLicenses.
			if (!string.IsNullOrWhiteSpace(savedEmail))
			{
				AppLog.Info("Window loaded with email: " + savedEmail + ", loading cloud licenses...");
				LoadCloudLicenses();
			}
			else
			{
				AppLog.Info("Window loaded but no email found, skipping cloud license load");
			}

			AppLog.Info($"RehostWindow loaded - IsOperationInProgress={IsOperationInProgress}");
		}

		#endregion

		#region Methods
		
		/// <summary>
		/// Retrieves server URL from App.config.
		/// Required - no default fallback.
		/// </summary>
		private static string GetServerUrl()
		{
			// An empty string is returned when no URL is configured or reading fails; callers
			// treat empty as "not configured".
			try
			{
				string currentDir = System.IO.Directory.GetCurrentDirectory();
				string baseDir = AppDomain.CurrentDomain.BaseDirectory;
				string configPath = System.IO.Path.Combine(baseDir, "Activation.exe.config");
				bool configExists = System.IO.File.Exists(configPath);
				
				AppLog.Info($"GetServerUrl: CurrentDirectory={currentDir}");
				AppLog.Info($"GetServerUrl: BaseDirectory={baseDir}");
				AppLog.Info($"GetServerUrl: ConfigPath={configPath}, Exists={configExists}");
				
				// Check App.config first
				var serverUrl = System.Configuration.ConfigurationManager.AppSettings["ServerUrl"];
				if (string.IsNullOrWhiteSpace(serverUrl))
				{
					AppLog.Info("WARNING: ServerUrl not configured in App.config or config file not found");
					AppLog.Info($"GetServerUrl: AppSettings count={System.Configuration.ConfigurationManager.AppSettings.Count}");
					
					// Also try to read directly from the app.config file
					var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
					if (config != null && config.AppSettings != null)
					{
						AppLog.Info($"GetServerUrl: Opened config file: {config.FilePath}");
						var appSetting = config.AppSettings.Settings["ServerUrl"];
						if (appSetting != null)
						{
							serverUrl = appSetting.Value;
							AppLog.Info($"GetServerUrl: Found ServerUrl in config: {serverUrl}");
						}
						else
						{
							AppLog.Info("GetServerUrl: ServerUrl key not found in AppSettings");
						}
					}
				}
				else
				{
					AppLog.Info($"GetServerUrl: ServerUrl found: {serverUrl}");
				}

				// The result is trimmed, and whitespace-only is returned as empty.
				return string.IsNullOrWhiteSpace(serverUrl) ? string.Empty : serverUrl.Trim();
			}
			catch (Exception ex)
			{
				AppLog.Info($"GetServerUrl: Exception loading config: {ex.GetType().Name}: {ex.Message}");
				AppLog.Info($"GetServerUrl: Stack trace: {ex.StackTrace}");
				return string.Empty; // No default - must be configured
			}
		}

		#endregion

		#region Properties

		public string LogoImage
		{
			get
			{
				return "/Resources/logo-welbetor.png";
			}
		}

		public string IconName
		{
			get
			{
				return "/Resources/Icon.ico";
			}
		}

		public Visibility HyperlinksVisibility => CurrentThreadCountrySpecifics.IsWelbeTor ? Visibility.Collapsed : Visibility.Visible;

		public MainWindowMode Mode
		{
			get => (MainWindowMode)GetValue(ModeProperty);
			set => SetValue(ModeProperty, value);
		}

		public bool ShowBackButton
		{
			get => (bool)GetValue(ShowBackButtonProperty);
			set => SetValue(ShowBackButtonProperty, value);
		}

		/// <summary>
		/// Set to true when this window is opened in administrator mode. In that mode
		/// all installed keys are listed in the admin keys control.
		/// </summary>
		public bool IsAdminMode
		{
			get => (bool)GetValue(IsAdminModeProperty);
			set => SetValue(IsAdminModeProperty, value);
		}

		/// <summary>
		/// Handles click on "Back" button - returns to Activation window
		/// </summary>
		private void OnBackToActivation(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public KeyInfo[] Keys
		{
			get => (KeyInfo[])GetValue(KeysProperty);
			set => SetValue(KeysProperty, value);
		}

		public System.Collections.Generic.List<LicenseCloudEntity> CloudLicenses
		{
			get => (System.Collections.Generic.List<LicenseCloudEntity>)GetValue(CloudLicensesProperty);
			set => SetValue(CloudLicensesProperty, value);
		}

		public System.Collections.Generic.List<UnifiedLicenseItem> UnifiedLicenses
		{
			get => (System.Collections.Generic.List<UnifiedLicenseItem>)GetValue(UnifiedLicensesProperty);
			set => SetValue(UnifiedLicensesProperty, value);
		}

		public bool IsOperationInProgress
		{
			get => (bool)GetValue(IsOperationInProgressProperty);
			set => SetValue(IsOperationInProgressProperty, value);
		}

		#endregion

		#region EventHandlers
		
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Win32Utils.BringOwnerToTopAfterClose(this);
			e.Cancel = false;
		}

		private void OnHyperLink(object sender, RoutedEventArgs e)
		{
			CommonEventHandlers.OnHyperLink(this, sender, e);
		}

		private void OnKeyDetailsHyperLink(object sender, RoutedEventArgs e)
		{
			CommonEventHandlers.OnKeyDetailsHyperLink(this);
		}
		
		private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			CommonEventHandlers.OnPreviewKeyDown(this, sender, e);
		}

		/// <summary>
		/// Loads installed licenses and populates UnifiedLicenses
		/// with InstalledLicense items first; cloud items get added when
		/// <see cref="LoadCloudLicenses"/> completes.
		/// </summary>
		private void LoadUnifiedLicenses()
		{
			bool admin = this.IsAdminMode;
			// The keys are read off the UI thread; the continuation runs back on it, because it
			// assigns dependency properties.
			Task.Run(() =>
			{
				// Customer mode is limited to visible software keys; admin shows all.
				var keys = new System.Collections.Generic.List<KeyInfo>();
				// The second and third arguments are opposites: customer mode asks only for
				// software keys, admin mode for all keys.
				GuardantService.GetKeys(keys, !admin, admin);
				return keys;
			}).ContinueWith(keysTask =>
			{
				var items = new System.Collections.Generic.List<UnifiedLicenseItem>();
				if (keysTask.Exception == null && keysTask.Result != null)
				{
					var installed = keysTask.Result;
					AppLog.Info($"LoadUnifiedLicenses: Found {installed.Count} installed licenses (admin={admin}, swOnly={!admin})");

					// In admin mode the installed keys go to the Keys binding;
					// otherwise they are shown in the unified list.
					if (admin)
						this.Keys = installed.ToArray();
					else
					{
						this.Keys = null;
						foreach (var k in installed)
							items.Add(new UnifiedLicenseItem { InstalledLicense = k });
					}
				}
				else
				{
					if (keysTask.Exception != null)
						AppLog.Info($"LoadUnifiedLicenses: Error getting keys: {keysTask.Exception.Message}");
					// On failure, admin mode gets an empty array so its list stays bound but
					// empty; customer mode clears Keys to null.
					if (admin) this.Keys = Array.Empty<KeyInfo>(); else this.Keys = null;
				}

				// Merge cloud licenses (set by LoadCloudLicenses either before
				// or after this call — whichever lands later will re-call here)
				if (CloudLicenses != null)
				{
					AppLog.Info($"LoadUnifiedLicenses: Found {CloudLicenses.Count} cloud licenses");
					foreach (var cloud in CloudLicenses)
						items.Add(new UnifiedLicenseItem { CloudLicense = cloud });
				}
				else
				{
					AppLog.Info($"LoadUnifiedLicenses: CloudLicenses is null");
				}

				// A new list is assigned, not mutated, so the ListBox binding picks up the change.
				UnifiedLicenses = items;
				AppLog.Info($"LoadUnifiedLicenses: Total unified licenses: {items.Count}");
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private void OnLicenseSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
		}

		/// <summary>
		/// Upload icon on an installed row — forwards to the regular
		/// "extract & upload" action for the row's license.
		/// </summary>
		private void OnUploadIconClick(object sender, RoutedEventArgs e)
		{
			AppLog.Info($"OnUploadIconClick: fired (sender={sender?.GetType().Name}, IsOperationInProgress={this.IsOperationInProgress})");
			var btn = sender as System.Windows.Controls.Button;
			var item = btn?.DataContext as UnifiedLicenseItem;
			AppLog.Info($"OnUploadIconClick: item={(item?.DisplayName ?? "null")}, IsInstalled={item?.IsInstalled}");
			// The row is selected first, because the shared handler reads the list selection, not
			// the clicked row.
			if (item != null && item.IsInstalled)
			{
				var list = this.FindName("unifiedLicenseList") as System.Windows.Controls.ListBox;
				if (list != null) list.SelectedItem = item;
				// Call the exact same handler as the button-bar "Upload..." button
				OnExtractAndUploadLicense(sender, e);
			}
			else
			{
				AppLog.Info("OnUploadIconClick: ignoring click - item is null or not installed");
			}
		}

		/// <summary>
		/// Context-menu item: deactivate an installed license.
		/// </summary>
		private void OnDeactivateInstalledClick(object sender, RoutedEventArgs e)
		{
			// Menu items live outside the row's visual tree, so the row item is reached through
			// the ContextMenu's PlacementTarget.
			var menuItem = sender as System.Windows.Controls.MenuItem;
			var parent = menuItem?.Parent as System.Windows.Controls.ContextMenu;
			var target = parent?.PlacementTarget as System.Windows.FrameworkElement;
			var item = target?.DataContext as UnifiedLicenseItem;
			if (item == null || !item.IsInstalled || item.InstalledLicense == null) return;
			DeactivateInstalledKey(item.InstalledLicense);
		}

		/// <summary>
		/// Context-menu item: remove an installed license and return it to the cloud pool.
		/// </summary>
		private void OnReturnToPoolClick(object sender, RoutedEventArgs e)
		{
			AppLog.Info("OnReturnToPoolClick: fired");
			var menuItem = sender as System.Windows.Controls.MenuItem;
			var parent = menuItem?.Parent as System.Windows.Controls.ContextMenu;
			var target = parent?.PlacementTarget as System.Windows.FrameworkElement;
			var item = target?.DataContext as UnifiedLicenseItem;
			AppLog.Info($"OnReturnToPoolClick: item={(item?.DisplayName ?? "null")}, IsInstalled={item?.IsInstalled}, InstalledLicense={(item?.InstalledLicense == null ? "null" : "present")}");
			if (item == null || !item.IsInstalled || item.InstalledLicense == null)
			{
				AppLog.Info("OnReturnToPoolClick: ignoring click - item is null, not installed, or has no license");
				return;
			}
			OnExtractAndUploadLicenseForKey(item.InstalledLicense);
		}

		/// <summary>
		/// Admin "Deactivate" action on an installed key — same flow as the
		/// context menu's "Deactivate license".
		/// </summary>
		private void OnAdminKeysDeactivateRequested(object sender, KeyInfoEventArgs e)
		{
			if (e != null && e.Key != null) DeactivateInstalledKey(e.Key);
		}

		/// <summary>
		/// Admin "Return to cloud pool" action — same upload-and-return flow as the window's own.
		/// </summary>
		private void OnAdminKeysUploadToCloudRequested(object sender, KeyInfoEventArgs e)
		{
			AppLog.Info("OnAdminKeysUploadToCloudRequested: fired, key=" + (e?.Key?.StringId ?? "null"));
			if (e != null && e.Key != null) OnExtractAndUploadLicenseForKey(e.Key);
		}

		/// <summary>
		/// Asks for confirmation and deactivates the given installed key — either purely
		/// locally or, after checking that the activation server is reachable, through the server.
		/// </summary>
		private void DeactivateInstalledKey(KeyInfo key)
		{
			if (key == null) return;
			bool localCleanup = key.RequiresLocalCleanupRemoval;
			var okLabel = Properties.Resources.ResourceManager.GetString("ConfirmDeactivateOk") ?? "Deactivate";
			var cancelLabel = Properties.Resources.ResourceManager.GetString("ConfirmDeactivateCancel") ?? Properties.Resources.Exit;
			string message = key.IsBroken
				? string.Format(Properties.Resources.ConfirmDeactivateBrokenMessage, key.StringId)
				: string.Format(Properties.Resources.ConfirmDeactivateMessage, key.StringId);
			bool confirmed = EmailPreparationWindow.ShowDialog(
				this,
				Properties.Resources.ConfirmDeactivateTitle,
				message,
				okLabel,
				cancelLabel);
			if (!confirmed) return;

			string serverUrl = GetServerUrl();

			Task.Factory
				.StartNew(() =>
				{
					// Local cleanup skips both the reachability check and the server call.
					if (localCleanup)
						return GuardantService.RemoveLicenseLocally((uint)key.Id);
					// The server is probed first, so an unreachable server gives a clear message
					// instead of a failed RemoveLicense status.
					if (!GuardantService.CheckActivationServerReachable(serverUrl).Success)
					{
						AppLog.Info("[Activation] RemoveLicense: activation server unreachable before request");
						throw new Services.UploadUserErrorException(Loc.ActivationServerUnreachable);
					}
					return GuardantService.RemoveLicense((uint)key.Id, serverUrl);
				})
				.ContinueWith(task =>
				{
					if (task.Exception != null)
					{
						var ex = task.Exception.GetBaseException();
						// UploadUserErrorException messages are already meant for users and are
						// shown as they are; anything else is wrapped in the generic deactivate
						// error.
						string errorMessage = ex is Services.UploadUserErrorException userEx
							? userEx.Message
							: string.Format(Properties.Resources.DeactivateLicenseError, ex.Message);
						Services.Services.Notifications.ShowError(errorMessage);
						return;
					}

					var status = task.Result;
					if (status == Status.GRD_STATUS_OK)
					{
						Services.Services.Notifications.ShowInformation(Properties.Resources.DeactivateLicenseSuccess);
						LoadUnifiedLicenses();
					}
					else
					{
						var native = GuardantService.GetNativeErrorMessage(status);
						string detail = string.IsNullOrWhiteSpace(native)
							? nameof(Status) + "." + status
							: native + " (" + status + ")";
						AppLog.Info($"[Activation] RemoveLicense FAILED: keyId={key.StringId}, IsBroken={key.IsBroken}, localCleanup={localCleanup}, status={status}, detail={detail}");
						Services.Services.Notifications.ShowError(string.Format(Properties.Resources.DeactivateLicenseError, detail));
					}
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Apply icon on a cloud row — forwards to the existing apply-from-cloud flow.
		/// </summary>
		private void OnApplyCloudIconClick(object sender, RoutedEventArgs e)
		{
			var btn = sender as System.Windows.Controls.Button;
			var item = btn?.DataContext as UnifiedLicenseItem;
			if (item != null && item.IsCloud)
			{
				// The row is selected first, because OnApplyFromCloud reads the list selection.
				var list = this.FindName("unifiedLicenseList") as System.Windows.Controls.ListBox;
				if (list != null) list.SelectedItem = item;
				OnApplyFromCloud(sender, e);
			}
		}

		private void LoadContactInfo()
		{
			ContactInfo contact = new ContactInfo();
			contact.Load();
			if (emailTextBox != null)
			{
				emailTextBox.Text = contact.Mail ?? string.Empty;
				AppLog.Info("Loaded email: " + contact.Mail);
			}
		}

		/// <summary>
		/// A non-blank edit is saved to settings on every keystroke, but the cloud query runs only
		/// once the text forms a valid partition key.
		/// </summary>
		private void OnEmailTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Programmatic writes (initial load) must not trigger saving or lookups.
			if (_suppressEmailChanged) return;
			// Save email to settings whenever it changes
			if (emailTextBox != null && !string.IsNullOrWhiteSpace(emailTextBox.Text))
			{
				ContactInfo contact = new ContactInfo();
				contact.Load();
				contact.Mail = emailTextBox.Text.Trim();
				contact.Save();
				AppLog.Info("Email saved: " + contact.Mail);
				
				// Check if valid before triggering cloud licenses load
				var partitionKey = ExtractPartitionKey(emailTextBox.Text.Trim());
				if (!string.IsNullOrWhiteSpace(partitionKey))
				{
					AppLog.Info("Valid email entered, triggering cloud license lookup...");
					LoadCloudLicenses();
				}
				else
				{
					// Clear cloud licenses and rebuild the list to avoid showing stale items
					CloudLicenses = new System.Collections.Generic.List<LicenseCloudEntity>();
					LoadUnifiedLicenses();
				}
			}
			else
			{
				// Email cleared — clear cloud licenses and rebuild
				CloudLicenses = new System.Collections.Generic.List<LicenseCloudEntity>();
				LoadUnifiedLicenses();
			}
		}

		private void LoadCloudLicenses()
		{
			// Use the email from TextField (which has the most up-to-date value)
			string email = emailTextBox?.Text?.Trim();
			// Falls back to the saved e-mail when the text box is empty.
			if (string.IsNullOrWhiteSpace(email))
			{
				var contact = new ContactInfo();
				contact.Load();
				email = contact.Mail;
			}
			string partitionKey = ExtractPartitionKey(email);
			
			if (string.IsNullOrWhiteSpace(partitionKey))
			{
				CloudLicenses = new System.Collections.Generic.List<LicenseCloudEntity>();
				LoadUnifiedLicenses();
				AppLog.Info("LoadCloudLicenses: Email not yet provided or invalid (email: '" + email + "'), clearing cloud licenses list");
				return;
			}
			
			AppLog.Info("LoadCloudLicenses: Email is valid, extracted partitionKey: " + partitionKey);
			AppLog.Info("LoadCloudLicenses: Loading licenses for PartitionKey: " + partitionKey + " (from email: " + email + ")");
			int lookup = ++_cloudLookupCount;

			Task.Run(async () =>
			{
				AppLog.Info("LoadCloudLicenses: Starting API call for partitionKey: " + partitionKey);
				var result = await LicenseCloudService.ListPoolLicenses(partitionKey);
				AppLog.Info($"LoadCloudLicenses: API call completed. Success={result.Success}, Count={result.Value?.Count ?? 0}, Error={result.ErrorKind}");
				return result;
			}).ContinueWith(task =>
			{
				if (lookup != _cloudLookupCount)
					return;
				if (task.Exception != null)
				{
					var ex = task.Exception.GetBaseException();
					AppLog.Info($"LoadCloudLicenses: Exception occurred in continuation: {ex.Message}");
					Activation.Services.Services.Notifications.ShowWarning(
						ExtractUserFriendlyErrorMessage(task.Exception, Properties.Resources.ErrorLoadCloudLicenses));
					return;
				}

				var result = task.Result;
				if (!result.Success)
				{
					AppLog.Info($"LoadCloudLicenses: API error {result.ErrorKind} ({result.StatusCode}): {result.ErrorMessage}");
					Activation.Services.Services.Notifications.ShowWarning(
						GetApiErrorMessage(result, Properties.Resources.ErrorLoadCloudLicenses));
					return;
				}

				CloudLicenses = result.Value ?? new System.Collections.Generic.List<LicenseCloudEntity>();
				AppLog.Info($"LoadCloudLicenses: Successfully loaded {CloudLicenses.Count} cloud licenses");
				LoadUnifiedLicenses();

				// Re-enable the manual-refresh button now that the lookup answered.
				if (this.FindName("refreshCloudLicensesButton") is System.Windows.Controls.Button btn)
				{
					btn.IsEnabled = true;
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		
		private void OnApplyFromCloud(object sender, RoutedEventArgs e)
		{
			// Use selection from the unified main list.
			var list = this.FindName("unifiedLicenseList") as System.Windows.Controls.ListBox;
			var item = list?.SelectedItem as UnifiedLicenseItem;

			if (item == null || !item.IsCloud)
			{
				Services.Services.Notifications.ShowWarning(Loc.SelectCloudLicenseFromList);
				return;
			}

			var selectedLicense = item.CloudLicense;
			
			// Check if already checked out
			if (selectedLicense.IsCheckedOut == true)
			{
				var holder = string.IsNullOrWhiteSpace(selectedLicense.CheckedOutMachine) ? Loc.AnotherComputer : selectedLicense.CheckedOutMachine;
				Services.Services.Notifications.ShowInformation(string.Format(Loc.LicenseInUseMessage, holder));
				return;
			}
			
			var email = emailTextBox?.Text?.Trim();
			var partitionKey = ExtractPartitionKey(email);
			if (string.IsNullOrWhiteSpace(partitionKey))
			{
				emailTextBox?.Focus();
				return;
			}
			var contact = new ContactInfo();
			contact.Load();
			contact.Mail = email;
			contact.Save();

			var serverUrl = GetServerUrl();
			if (string.IsNullOrWhiteSpace(serverUrl))
			{
				Services.Services.Notifications.ShowError(Properties.Resources.InvalidServerUrlError);
				return;
			}

			IsOperationInProgress = true;
			AppLog.Info($"OnApplyFromCloud: Applying license {selectedLicense.LicenseId} from cloud pool");
			AppLog.Info($"ServerUrl: {serverUrl}");

			// Cloud apply is check out, apply locally, then complete. The lease is released only
			// if applying fails; if completing fails after a successful apply, this is logged and
			// the apply is still treated as a success.
			Task.Run(async () =>
			{
				// Step 1: check out the license from the control API
				var checkout = await LicenseCloudService.CheckoutLicense(selectedLicense.PartitionKey, selectedLicense.RowKey, Environment.MachineName);
				if (!checkout.Success)
				{
					if (checkout.ErrorKind == ApiErrorKind.Conflict)
					{
						var holder = string.IsNullOrWhiteSpace(checkout.CheckedOutMachine) ? Loc.AnotherComputer : checkout.CheckedOutMachine;
						// The lease expiry is shown as local HH:mm, for example "PC-07 (until
						// 16:30)". When there is no expiry, the message shows only the holder.
						var until = checkout.LeaseExpiry?.ToLocalTime().ToString("HH:mm");
						// A Conflict result becomes its own exception type so the continuation
						// shows an information message and refreshes the list, instead of showing
						// an error.
						throw new LicenseCheckoutConflictException(holder, until);
					}
					throw new LicenseApiException(checkout.ErrorKind, checkout.ErrorMessage);
				}

				byte[] licenseData = checkout.Value.LicenseData;
				var leaseToken = checkout.Value.LeaseToken;
				AppLog.Info($"Checked out license {selectedLicense.LicenseId}: {licenseData.Length} bytes, lease until {checkout.Value.LeaseExpiry}");

				// Step 2: apply the rehost
				var status = GuardantService.ApplyRehostFromBytes(licenseData, serverUrl);
				if (status != Status.GRD_STATUS_OK)
				{
					AppLog.Info($"Apply failed ({status}), releasing checkout...");
					// The release is best effort. If it fails, the server-side lease still holds
					// the license until it expires.
					var release = await LicenseCloudService.ReleaseCheckout(selectedLicense.PartitionKey, selectedLicense.RowKey, leaseToken);
					if (!release.Success)
						AppLog.Info($"Warning: release failed ({release.ErrorKind}), lease will expire server-side");
					var errorMsg = GetUserFriendlyRehostErrorMessage(status);
					throw new InvalidOperationException(errorMsg);
				}

				AppLog.Info("License applied successfully!");

				// Step 3: complete the checkout.
				var complete = await LicenseCloudService.CompleteCheckout(selectedLicense.PartitionKey, selectedLicense.RowKey, leaseToken);
				if (!complete.Success)
					AppLog.Info($"Warning: license applied but complete failed ({complete.ErrorKind}: {complete.ErrorMessage})");

				return (Success: true, LicenseId: selectedLicense.LicenseId);
			}).ContinueWith(task =>
			{
				IsOperationInProgress = false;
				if (task.Exception != null)
				{
					var ex = task.Exception.GetBaseException();
					if (ex is LicenseCheckoutConflictException conflict)
					{
						Activation.Services.Services.Notifications.ShowInformation(conflict.Message);
						// After a conflict the cloud list is reloaded so the row shows the current
						// holder.
						LoadCloudLicenses();
					}
					else if (ex is LicenseApiException apiEx)
					{
						Activation.Services.Services.Notifications.ShowError(
							GetApiErrorMessage(apiEx.Kind, apiEx.Message, Properties.Resources.ErrorApplyLicenseFromCloud), true);
					}
					else
					{
						Activation.Services.Services.Notifications.ShowError(
							ExtractUserFriendlyErrorMessage(task.Exception, Properties.Resources.ErrorApplyLicenseFromCloud), true);
					}
				}
				else if (task.Result.Success)
				{
					// Remove applied license from cloud list
					if (CloudLicenses != null)
					{
						// The applied entry is removed from the cached cloud list before the
						// rebuild, so it does not keep appearing as requestable until the next
						// cloud query.
						CloudLicenses.Remove(selectedLicense);
					}
					LoadUnifiedLicenses();
					Activation.Services.Services.Notifications.ShowInformation(
						string.Format(Properties.Resources.LicenseAppliedFromCloud, task.Result.LicenseId));
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private static string GetApiErrorMessage<T>(ApiResult<T> result, string defaultMessage) =>
			LicenseCloudService.DescribeError(result, defaultMessage);

		private static string GetApiErrorMessage(ApiErrorKind kind, string detail, string defaultMessage) =>
			LicenseCloudService.DescribeError(kind, detail, defaultMessage);

		// ---- Typed API error markers ----

		private class LicenseCheckoutConflictException : Exception
		{
			/// <summary>
			/// With an expiry the holder text gets " (until HH:mm)" appended; without one, only the
			/// holder is shown.
			/// </summary>
			public LicenseCheckoutConflictException(string holder, string untilLocalTime)
				: base(untilLocalTime == null
					? string.Format(Loc.LicenseInUseMessage, holder)
					: string.Format(Loc.LicenseInUseMessage, holder + " (until " + untilLocalTime + ")")) { }
		}

		private class LicenseApiException : Exception
		{
			public ApiErrorKind Kind { get; }
			public LicenseApiException(ApiErrorKind kind, string message)
				: base(string.IsNullOrWhiteSpace(message) ? kind.ToString() : message)
			{
				Kind = kind;
			}
		}
		
		/// <summary>
		/// Shows dialog for selecting a license from the cloud
		/// </summary>
		private void ShowLicenseSelectionDialog(System.Collections.Generic.List<LicenseCloudEntity> licenses, string serverUrl)
		{
			var dialog = new LicenseSelectionWindow(licenses);
			
			if (dialog.ShowDialog() == true && dialog.SelectedLicense != null)
			{
				ApplyLicenseFromCloud(dialog.SelectedLicense, serverUrl);
			}
		}
		
		/// <summary>
		/// Apply a specific license from the cloud
		/// </summary>
		private void ApplyLicenseFromCloud(LicenseCloudEntity license, string serverUrl)
		{
			// Returns null on success and a message string on a handled failure; unexpected
			// exceptions fault the task and are handled in the else branch.
			Task.Run(async () =>
			{
				var checkout = await LicenseCloudService.CheckoutLicense(license.PartitionKey, license.RowKey, Environment.MachineName);
				if (!checkout.Success)
					return checkout.ErrorKind == ApiErrorKind.Conflict
						? string.Format(Loc.LicenseInUseMessage, Loc.AnotherComputer)
						: GetApiErrorMessage(checkout, Properties.Resources.ErrorRetrieveLicenseData);

				var guardantStatus = GuardantService.ApplyRehostFromBytes(checkout.Value.LicenseData, serverUrl);
				if (guardantStatus != Status.GRD_STATUS_OK)
				{
					await LicenseCloudService.ReleaseCheckout(license.PartitionKey, license.RowKey, checkout.Value.LeaseToken);
					return GetUserFriendlyRehostErrorMessage(guardantStatus);
				}

				var complete = await LicenseCloudService.CompleteCheckout(license.PartitionKey, license.RowKey, checkout.Value.LeaseToken);
				if (!complete.Success)
					AppLog.Info($"Warning: license applied but complete failed ({complete.ErrorKind})");

				return null;
			}).ContinueWith(task =>
			{
				if (task.Status == TaskStatus.RanToCompletion)
				{
					if (task.Result != null)
						Activation.Services.Services.Notifications.ShowError(string.Format(Properties.Resources.V2cError, task.Result));
					else
						Activation.Services.Services.Notifications.ShowInformation(Properties.Resources.V2cOk);
				}
				else
				{
					var fault = string.Format(Properties.Resources.V2cError, "Faulted");
					if (task.Exception != null) fault = task.Exception.GetBaseException().Message;
					Activation.Services.Services.Notifications.ShowError(fault);
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		
		private void OnApplyFromFile(object sender, RoutedEventArgs e)
		{
			var dialog = new OpenFileDialog
			{
				DefaultExt = ".g2r",
				Filter = Properties.Resources.RehostFileFilter,
				Title = Properties.Resources.ProgramKeyTransfer
			};

			if (dialog.ShowDialog(this) != true)
				return;

			var fileName = dialog.FileName;
			var serverUrl = GetServerUrl();
			if (string.IsNullOrWhiteSpace(serverUrl))
			{
				Activation.Services.Services.Notifications.ShowError(Properties.Resources.InvalidServerUrlError);
				return;
			}

			IsOperationInProgress = true;

			Task.Run(() =>
			{
				var data = System.IO.File.ReadAllBytes(fileName);
				AppLog.Info($"OnApplyFromFile: Read {data.Length} bytes from {fileName}");
				var status = GuardantService.ApplyRehostFromBytes(data, serverUrl);
				if (status != Status.GRD_STATUS_OK)
					throw new InvalidOperationException(GetUserFriendlyRehostErrorMessage(status));
				return true;
			}).ContinueWith(task =>
			{
				IsOperationInProgress = false;
				if (task.Exception != null)
				{
					var errorMsg = ExtractUserFriendlyErrorMessage(task.Exception, Properties.Resources.RehostErrorGeneric);
					Activation.Services.Services.Notifications.ShowError(errorMsg, true);
					return;
				}
				LoadUnifiedLicenses();
				Activation.Services.Services.Notifications.ShowInformation(Properties.Resources.V2cOk);
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		
		private void OnExit(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void OnExportDiagnostics(object sender, RoutedEventArgs e)
		{
			DiagnosticsExporter.ExportWithPrompt(this);
		}

		/// <summary>
		/// Installs a license file on a remote host chosen by the user.
		/// </summary>
		private void OnRemoteInstall(object sender, RoutedEventArgs e)
		{
			var dialog = new Microsoft.Win32.OpenFileDialog
			{
				Filter = "Guardant license files (*.g2r;*.bin;*.dat)|*.g2r;*.bin;*.dat|All files (*.*)|*.*",
				Title = Loc.RemoteInstallTitle,
			};
			if (dialog.ShowDialog(this) != true)
				return;

			var targetHost = PromptForRemoteHost();
			if (string.IsNullOrWhiteSpace(targetHost))
				return;

			IsOperationInProgress = true;
			var filePath = dialog.FileName;
			System.Threading.Tasks.Task.Run(() =>
			{
				var fileData = System.IO.File.ReadAllBytes(filePath);
				return GuardantService.InstallLicenseRemotely(targetHost, fileData);
			}).ContinueWith(task =>
			{
				IsOperationInProgress = false;
				if (task.IsFaulted)
				{
					Activation.Services.Services.Notifications.ShowError(
						string.Format(Loc.RemoteInstallFailed, task.Exception.GetBaseException().Message));
					return;
				}
				var status = task.Result;
				if (status == Status.GRD_STATUS_OK)
				{
					AppLog.Info("OnRemoteInstall: installed " + filePath + " on " + targetHost);
					Activation.Services.Services.Notifications.ShowInformation(
						string.Format(Loc.RemoteInstallSuccess, targetHost));
					return;
				}
				// Status != success: prefer the native error text over the bare status code.
				var nativeMsg = GuardantService.GetNativeErrorMessage(status);
				var detail = string.IsNullOrWhiteSpace(nativeMsg)
					? status.ToString()
					: nativeMsg + " (" + status + ")";
				AppLog.Info("OnRemoteInstall: failed on " + targetHost + ": " + detail);
				Activation.Services.Services.Notifications.ShowError(
					string.Format(Loc.RemoteInstallFailed, detail));
			}, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>Minimal modal prompt for the target host; returns null if cancelled.</summary>
		private string PromptForRemoteHost()
		{
			var dialog = new Window
			{
				Title = Loc.RemoteInstallTitle,
				Width = 460,
				SizeToContent = SizeToContent.Height,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				ResizeMode = ResizeMode.NoResize,
				Owner = this,
			};
			var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
			panel.Children.Add(new System.Windows.Controls.TextBlock
			{
				Text = Loc.RemoteInstallPrompt,
				TextWrapping = TextWrapping.Wrap,
			});
			var input = new System.Windows.Controls.TextBox { Margin = new Thickness(0, 10, 0, 10) };
			panel.Children.Add(input);
			string result = null;
			var ok = new System.Windows.Controls.Button
			{
				Content = "OK", IsDefault = true, MinWidth = 80, Padding = new Thickness(12, 4, 12, 4),
				HorizontalAlignment = HorizontalAlignment.Right,
			};
			ok.Click += (s, args) => { result = input.Text; dialog.DialogResult = true; };
			panel.Children.Add(ok);
			dialog.Content = panel;
			// Closing the dialog without OK returns null; OK with blank text returns that text,
			// which the caller rejects.
			return dialog.ShowDialog() == true ? result : null;
		}

		private void OnBack(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// "Refresh" button beside the cloud list — re-issues the cloud query
		/// for the e-mail currently entered.
		/// </summary>
		private void OnRefreshCloudLicenses(object sender, RoutedEventArgs e)
		{
			AppLog.Info("OnRefreshCloudLicenses: Manual refresh triggered by user");
			// Disable the button itself while the request is in flight so rapid
			// repeat clicks can't queue up duplicate backend searches. It is
			// re-enabled by LoadCloudLicenses on success.
			if (this.FindName("refreshCloudLicensesButton") is System.Windows.Controls.Button btn)
				btn.IsEnabled = false;
			LoadCloudLicenses();
			// If the call short-circuits or fails, the button would remain
			// disabled; re-enable it after a short grace period.
			System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
			{
				if (this.FindName("refreshCloudLicensesButton") is System.Windows.Controls.Button b)
					b.IsEnabled = true;
			}, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Offline transfer step 1, on the target machine: saves this machine's fingerprint as the
		/// recipient file that step 2 (OnExtractToFile) reads on the source machine.
		/// </summary>
		private void OnSaveRecipientFile(object sender, RoutedEventArgs e)
		{
			var dialog = new SaveFileDialog
			{
				DefaultExt = "r2h.zip",
				Filter = Properties.Resources.RecipientFileFilter,
				Title = Properties.Resources.RecipientFileTitle
			};
			if (dialog.ShowDialog(this) != true)
				return;

			var status = GuardantService.SaveRehostRecipientFile(dialog.FileName);
			if (status == Status.GRD_STATUS_OK)
				Activation.Services.Services.Notifications.ShowInformation(Properties.Resources.FingerprintSavedOk);
			else
				Activation.Services.Services.Notifications.ShowError(GetUserFriendlyRehostErrorMessage(status));
		}

		private async void OnExtractToFile(object sender, RoutedEventArgs e)
		{
			// Get selected license
			var list = this.FindName("unifiedLicenseList") as System.Windows.Controls.ListBox;
			var selectedItem = list?.SelectedItem as UnifiedLicenseItem;
			if (selectedItem == null || !selectedItem.IsInstalled)
			{
				Services.Services.Notifications.ShowWarning(Loc.SelectInstalledLicense);
				return;
			}

			var key = selectedItem.InstalledLicense;
			if (key == null || key.IsBroken)
				return;

			uint extractedKeyId = (uint)key.Id;

			// Pick the recipient package
			var recipientDialog = new OpenFileDialog
			{
				DefaultExt = "r2h.zip",
				Filter = "Recipient Fingerprint (*.r2h.zip)|*.r2h.zip|All Files (*.*)|*.*",
				Title = Loc.SelectRecipientFingerprintTitle
			};

			if (recipientDialog.ShowDialog(this) != true)
				return;

			var recipientFileName = recipientDialog.FileName;

			// The timestamp is taken in UTC. For example, key 42 at 14:05:09 UTC on 1 March 2024
			// gives license_42_20240301_140509.g2r.
			string defaultFileName = $"license_{extractedKeyId}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.g2r";

			// Get output file path
			var saveDialog = new SaveFileDialog
			{
				FileName = defaultFileName,
				DefaultExt = ".g2r",
				Filter = "Guardant Rehost Files (*.g2r)|*.g2r|All Files (*.*)|*.*",
				Title = Loc.SaveRecipientFileTitle
			};

			if (saveDialog.ShowDialog() != true)
				return;

			var outputFilePath = saveDialog.FileName;
			var serverUrl = GetServerUrl();

			IsOperationInProgress = true;

			// Same extract–backup–transfer–restore pattern as the upload flow, except the transfer
			// writes a .g2r file for the recipient fingerprint instead of uploading.
			try
			{
				var result = await Task.Run(async () =>
				{
					byte[] donorLicense = null;
					string backupPath = null;

					try
					{
						// Extract donor license
						AppLog.Info($"Extracting license {extractedKeyId} for offline rehost...");
						// Extraction removes the license from this machine; from here on any
						// exception routes to the restore branch, because donorLicense is now set.
						var extractStatus = GuardantService.ExtractForRehost(extractedKeyId, out donorLicense, serverUrl);
						if (extractStatus != Status.GRD_STATUS_OK)
						{
							string errorMsg = GetUserFriendlyRehostErrorMessage(extractStatus, extractedKeyId);
							throw new Services.UploadUserErrorException($"{Properties.Resources.RehostError}: {errorMsg}");
						}

						AppLog.Info($"License {extractedKeyId} extracted. Size: {donorLicense?.Length ?? 0} bytes");

						// Save backup to ProgramData
						backupPath = LicenseBackupManager.SaveBackup(extractedKeyId, donorLicense);
						AppLog.Info($"Backup saved to: {backupPath}");

						// Use direct HTTP POST to the /rehost endpoint
						AppLog.Info("Using DIRECT HTTP to /rehost endpoint (bypassing C DLL)...");
						AppLog.Info($"Recipient fingerprint from: {recipientFileName}");

						var rehostStatus = await GuardantService.ExtractForRehostViaDirectHttp(
							donorLicense,
							recipientFileName,
							outputFilePath,
							serverUrl);

						if (rehostStatus != Status.GRD_STATUS_OK)
						{
							throw new Exception($"Direct HTTP rehost failed: {nameof(Status)}.{rehostStatus}");
						}

						AppLog.Info("✅ SUCCESS! Direct HTTP rehost worked!");

						// The license is now rehosted; delete the backup so we don't
						// leave a stale snapshot of a license that no longer exists here.
						if (System.IO.File.Exists(backupPath))
						{
							System.IO.File.Delete(backupPath);
							AppLog.Info($"Backup deleted (operation successful): {backupPath}");
						}

						return (Success: true, KeyId: extractedKeyId, FilePath: outputFilePath, Message: string.Format(Loc.OfflineRehostSuccess, outputFilePath));
					}
					catch (Exception ex)
					{
						AppLog.Info($"Offline rehost exception: {ex.GetType().Name}: {ex.Message}");

						// Try to restore license
						if (donorLicense != null)
						{
							AppLog.Info($"Attempting to restore license {extractedKeyId} to donor machine...");
							var restoreServerUrl = GetServerUrl();
							AppLog.Info($"Using server URL for restoration: {restoreServerUrl}");

							var restoreStatus = GuardantService.RestoreExtractedLicense(donorLicense, restoreServerUrl);
							if (restoreStatus == Status.GRD_STATUS_OK)
							{
								AppLog.Info($"License {extractedKeyId} restored to donor machine.");

								// The license is back in its original state — the backup
								// snapshot is now redundant. Delete it.
								if (System.IO.File.Exists(backupPath))
								{
									System.IO.File.Delete(backupPath);
									AppLog.Info($"Backup deleted (license restored): {backupPath}");
								}

								// As in the upload flow, a successful restore is still reported as
								// an error, so the caller shows the "failed but restored" message.
								throw new Services.UploadUserErrorException(string.Format(Loc.OfflineRehostFailedRestored, ex.Message));
							}
							else
							{
								AppLog.Info($"CRITICAL: Failed to restore license {extractedKeyId}. Status: {restoreStatus}");
								var backupInfo = System.IO.File.Exists(backupPath)
									? string.Format(Loc.OfflineRehostBackupSaved, backupPath)
									: Loc.OfflineRehostNoBackup;

								throw new Services.UploadUserErrorException(string.Format(Loc.OfflineRehostCritical, backupInfo, nameof(Status) + "." + restoreStatus, ex.Message));
							}
						}

						throw new Services.UploadUserErrorException(string.Format(Loc.OfflineExtractFailed, ex.Message));
					}
				});

				// Failures never reach this branch, because every failure path in the task throws;
				// they arrive in the catch below instead.
				if (result.Success)
				{
					LoadUnifiedLicenses();
					Activation.Services.Services.Notifications.ShowInformation(result.Message);
				}
			}
			catch (Exception ex)
			{
				// Preserve the already-localized message verbatim for known user errors.
				var userFriendlyMsg = ex is Services.UploadUserErrorException userEx
					? userEx.Message
					: ExtractUserFriendlyErrorMessage(ex, Properties.Resources.RehostErrorGeneric);
				Activation.Services.Services.Notifications.ShowError(userFriendlyMsg, true);
			}
			finally
			{
				// Runs after success, failure and early restore, so the busy flag cannot stay set
				// once the task has started.
				IsOperationInProgress = false;
			}
		}

		/// <summary>
		/// Button click handler — operates on the currently selected installed license.
		/// </summary>
		private void OnExtractAndUploadLicense(object sender, RoutedEventArgs e)
		{
			AppLog.Info($"OnExtractAndUploadLicense: fired (sender={sender?.GetType().Name}, IsOperationInProgress={this.IsOperationInProgress})");
			var list = this.FindName("unifiedLicenseList") as System.Windows.Controls.ListBox;
			var selectedItem = list?.SelectedItem as UnifiedLicenseItem;
			AppLog.Info($"OnExtractAndUploadLicense: selectedItem={(selectedItem?.DisplayName ?? "null")}, IsInstalled={selectedItem?.IsInstalled}");
			if (selectedItem == null || !selectedItem.IsInstalled)
			{
				AppLog.Info("OnExtractAndUploadLicense: showing 'no installed license selected' warning");
				Activation.Services.Services.Notifications.ShowWarning(Loc.SelectInstalledLicense);
				return;
			}
			OnExtractAndUploadLicenseForKey(selectedItem.InstalledLicense);
		}

		/// <summary>
		/// Main upload flow: extracts the license from the local Guardant storage and uploads it
		/// to the cloud pool; if the upload fails, the license is restored to this machine.
		/// </summary>
		private void OnExtractAndUploadLicenseForKey(KeyInfo key)
		{
			AppLog.Info($"OnExtractAndUploadLicenseForKey: invoked for key={key?.StringId ?? "null"}, IsBroken={key?.IsBroken}");
			if (key == null || key.IsBroken)
			{
				AppLog.Info($"OnExtractAndUploadLicenseForKey: aborting early - key is {(key == null ? "null" : "broken/inaccessible")}");
				return;
			}

			uint extractedKeyId = (uint)key.Id;

			// Get PartitionKey from manually entered email
			var email = emailTextBox?.Text?.Trim();
			string partitionKey = ExtractPartitionKey(email);
			
			if (string.IsNullOrWhiteSpace(partitionKey))
			{
				Activation.Services.Services.Notifications.ShowWarning(Loc.UploadEmailRequiredMessage);
				emailTextBox?.Focus();
				return;
			}

			// The user has to confirm the partition key before uploading.
			if (!DomainConfirmation.EnsureConfirmed(partitionKey))
				return;

			AppLog.Info("OnExtractAndUploadLicenseForKey: setting IsOperationInProgress = true");
			IsOperationInProgress = true;

			var contact = new ContactInfo();
			contact.Load();
			contact.Mail = email;
			contact.Save();
			
			AppLog.Info($"Using PartitionKey: {partitionKey} (from email: {email})");

			var serverUrl = GetServerUrl();
			AppLog.Info($"OnExtractAndUploadLicenseForKey: serverUrl={serverUrl}");
			
			// Order matters: health check, then banned check, then extract, then backup, then
			// upload. Extraction removes the license from this machine, so every check that can
			// fail cheaply runs before it; after extraction any failure falls into the catch,
			// which tries to restore the donor bytes.
			Task.Run(async () =>
			{
				AppLog.Info($"OnExtractAndUploadLicenseForKey: background task started for license {extractedKeyId}");
				byte[] donorLicense = null;
				string backupFilePath = null;
				
				try
				{
					// Step 0: Check the License Management Service health with a hard 15 s cap
					// before detaching the license.
					AppLog.Info($"OnExtractAndUploadLicenseForKey: checking License Management Service health before detaching license {extractedKeyId}...");
					// The health call and a 15 s delay race in Task.WhenAny; if the delay wins,
					// the upload aborts before anything is detached. The health task is left
					// running and its result is ignored.
					var healthTask = LicenseCloudService.CheckHealth();
					var healthTimeoutTask = Task.Delay(TimeSpan.FromSeconds(15));
					var healthCompletedTask = await Task.WhenAny(healthTask, healthTimeoutTask);
					if (healthCompletedTask == healthTimeoutTask)
					{
						AppLog.Info("OnExtractAndUploadLicenseForKey: health check timed out after 15 seconds");
						throw new Services.UploadUserErrorException(Loc.HealthCheckErrorNetwork);
					}

					// The health task has already completed here, so awaiting it does not block;
					// it only unwraps the result.
					var healthResult = await healthTask;
					if (!healthResult.Success)
					{
						var healthError = Activation.Services.ErrorMessageMapper.ForHealthCheck(healthResult);
						AppLog.Info($"Health check failed before detach: {healthError}");
						throw new Services.UploadUserErrorException(healthError);
					}

					// Banned-bit guard: ask the vendor whether this license has been
					// banned before the original is removed from this machine.
					var bannedCheck = GuardantService.CheckLicenseBanned(extractedKeyId, serverUrl);
					if (bannedCheck == GuardantService.BannedCheckResult.Banned)
					{
						AppLog.Info($"License {extractedKeyId} is banned by the vendor - aborting upload");
						throw new Services.UploadUserErrorException(Loc.LicenseBannedMessage);
					}

					// Step 1: Extract license from Guardant (this DELETES it from local dongle)
					AppLog.Info($"Extracting license {extractedKeyId}...");
					var status = GuardantService.ExtractForRehost(extractedKeyId, out donorLicense, serverUrl);
					if (status != Status.GRD_STATUS_OK)
					{
						string errorMsg = Activation.Services.ErrorMessageMapper.ForRehostStatus(status, extractedKeyId);
						throw new Services.UploadUserErrorException(errorMsg);
					}

					AppLog.Info($"License extracted successfully. Size: {donorLicense?.Length ?? 0} bytes");

					// Save backup to ProgramData before upload
					backupFilePath = LicenseBackupManager.SaveBackup(extractedKeyId, donorLicense);
					AppLog.Info($"Backup saved to: {backupFilePath}");

					// Step 2 (only after confirmed extraction): upload to cloud
					AppLog.Info($"Uploading to cloud with PartitionKey: {partitionKey}");
					var uploadResult = await LicenseCloudService.UploadLicense(
						extractedKeyId,
						donorLicense,
						partitionKey,
						Environment.MachineName);

					if (!uploadResult.Success)
					{
						AppLog.Info($"Upload failed: {uploadResult.ErrorKind} ({uploadResult.StatusCode}): {uploadResult.ErrorMessage}");
						throw new Services.UploadUserErrorException(GetApiErrorMessage(uploadResult, Properties.Resources.ErrorUploadLicenseFailed));
					}

					AppLog.Info("Upload successful!");

					// Success: delete backup file (license is safely in cloud)
					if (System.IO.File.Exists(backupFilePath))
					{
						System.IO.File.Delete(backupFilePath);
						AppLog.Info("Backup file deleted (upload successful)");
					}

					return (Success: true, KeyId: extractedKeyId, PartitionKey: (string)null);
				}
				catch (Exception uploadEx)
				{
					AppLog.Info($"Upload failed: {uploadEx.Message}");
					
					// Try to restore license to donor machine if extraction succeeded
					if (donorLicense != null && donorLicense.Length > 0)
					{
						AppLog.Info("Attempting to restore license to donor machine...");
						try
						{
							// Get server URL from settings
							var restoreServerUrl = GetServerUrl();
							AppLog.Info($"Using server URL for restoration: {restoreServerUrl}");
							
							// Check if server URL is empty
							if (string.IsNullOrWhiteSpace(restoreServerUrl))
							{
								AppLog.Info($"ERROR: ServerUrl is not configured in App.config - cannot restore license");
								throw new InvalidOperationException(Loc.RestoreErrorServerUrlMissing);
							}
							
							var restoreStatus = GuardantService.RestoreExtractedLicense(donorLicense, restoreServerUrl);
							if (restoreStatus == Status.GRD_STATUS_OK)
							{
								AppLog.Info($"License restored successfully!");

								// Delete the now-redundant backup snapshot.
								if (!string.IsNullOrEmpty(backupFilePath) && System.IO.File.Exists(backupFilePath))
								{
									System.IO.File.Delete(backupFilePath);
								}

								// A successful restore still ends in an exception, so the
								// continuation reports the upload as failed, with a message saying
								// the license was restored.
								throw new Services.UploadUserErrorException(Properties.Resources.ErrorUploadLicenseRestored);
							}
							else
							{
								AppLog.Info($"Failed to restore license: {restoreStatus}");
								string restoreErrorMsg = GetRestoreErrorMessage(restoreStatus, restoreServerUrl);
								
								// File already saved to backupFilePath at extraction time
								throw new Services.UploadUserErrorException(string.Format(Properties.Resources.ErrorUploadLicenseCritical, backupFilePath, restoreErrorMsg));
							}
						}
						catch (Services.UploadUserErrorException)
						{
							throw;
						}
						catch (Exception restoreEx)
						{
							AppLog.Info($"Exception during restore: {restoreEx.Message}");
							string uploadErrorMsg = ExtractUserFriendlyErrorMessage(uploadEx, Properties.Resources.ErrorUploadLicenseFailed);
							string restoreErrorMsg = ExtractUserFriendlyErrorMessage(restoreEx, Properties.Resources.RehostErrorGeneric);
							
							// File already saved to backupFilePath at extraction time
							throw new Services.UploadUserErrorException(string.Format(Properties.Resources.ErrorUploadLicenseCriticalException, backupFilePath, uploadErrorMsg, restoreErrorMsg));
						}
					}
					else
					{
						// No license to restore (extraction failed)
						string errorMsg = ExtractUserFriendlyErrorMessage(uploadEx, Properties.Resources.RehostErrorGeneric);
						throw new Services.UploadUserErrorException(errorMsg);
					}
				}
			}).ContinueWith(task =>
			{
				// The continuation runs on the UI thread for every outcome (fault, cancel,
				// success), so IsOperationInProgress is always reset here.
				AppLog.Info($"OnExtractAndUploadLicenseForKey: continuation entered - IsCanceled={task.IsCanceled}, IsFaulted={task.IsFaulted}, IsCompleted={task.IsCompleted}");
				IsOperationInProgress = false;
				if (task.Exception != null)
				{
					AppLog.Info($"OnExtractAndUploadLicenseForKey: task faulted - {task.Exception.GetBaseException().GetType().Name}: {task.Exception.GetBaseException().Message}");
					var ex = task.Exception.GetBaseException();
					// Preserve the already-localized message verbatim for known user errors.
					string errorMsg = ex is Services.UploadUserErrorException userEx
						? userEx.Message
						: ExtractUserFriendlyErrorMessage(task.Exception, Properties.Resources.ErrorUploadLicenseFailed);
					Activation.Services.Services.Notifications.ShowError(errorMsg, true);
				}
				else if (task.IsCanceled)
				{
					AppLog.Info($"OnExtractAndUploadLicenseForKey: task was canceled");
					Activation.Services.Services.Notifications.ShowError(Properties.Resources.ErrorUploadLicenseFailed);
				}
				else if (task.Result.Success)
				{
					// Remove the uploaded license from its source list.
					if (this.IsAdminMode)
					{
						var current = Keys?.ToList() ?? new System.Collections.Generic.List<KeyInfo>();
						current.RemoveAll(k => (uint)k.Id == task.Result.KeyId);
						Keys = current.ToArray();
					}
					else
					{
						var list = UnifiedLicenses?.ToList() ?? new System.Collections.Generic.List<UnifiedLicenseItem>();
						list.RemoveAll(item => item.IsInstalled && (uint)item.InstalledLicense.Id == task.Result.KeyId);
						UnifiedLicenses = list;
					}
					Activation.Services.Services.Notifications.ShowInformation(Properties.Resources.LicenseUploadedToCloud);
					// The cloud reload then rebuilds the unified list, which now includes the
					// uploaded license as a cloud entry.
					LoadCloudLicenses();
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		
		/// <summary>
		/// Extracts partition key based on email domain strategy:
		/// - Public email domains (gmail, outlook, etc.): full email address as PartitionKey
		/// - Corporate domains: just the domain name as PartitionKey
		/// Returns null if the input is not a valid email — the caller interprets that as
		/// "user is still typing, do not hit the API".
		/// </summary>
		private static string ExtractPartitionKey(string email)
		{
			if (string.IsNullOrWhiteSpace(email))
			{
				return null;
			}

			// The key is lower-cased, so addresses that differ only in case map to the same
			// partition.
			email = email.Trim().ToLowerInvariant();

			// Validate email format
			var atIndex = email.IndexOf('@');
			// At least one character is required before the '@' and at least one after it.
			if (atIndex <= 0 || atIndex >= email.Length - 1)
			{
				return null; // invalid email
			}

			var domain = email.Substring(atIndex + 1);
			// A domain without a dot, such as "a@localhost", is rejected.
			if (string.IsNullOrWhiteSpace(domain) || !domain.Contains("."))
			{
				return null;
			}

			if (PublicEmailDomains.Contains(domain))
			{
				AppLog.Info("ExtractPartitionKey: " + email + " is public domain -> Using full email as key");
				return email;
			}

			AppLog.Info("ExtractPartitionKey: " + email + " is corporate domain -> Using domain '" + domain + "' as key");
			return domain;
		}
		
		/// <summary>
		/// Legacy wrapper - keeping for backward compatibility
		/// </summary>
		[Obsolete("Use ExtractPartitionKey instead")]
		private static string ExtractEmailDomain(string email)
		{
			return ExtractPartitionKey(email);
		}

		/// <summary>
		/// Converts technical Guardant SDK error status into user-friendly English message
		/// </summary>
		/// <param name="status">Guardant SDK status code</param>
		/// <param name="licenseId">Optional license ID for context in error message</param>
		/// <returns>User-friendly error message</returns>
		internal static string GetUserFriendlyRehostErrorMessage(Status status, uint? licenseId = null)
		{
			// Check for specific error codes first (fast path using enum constants)
			if (status == Status.REHOST_IS_NOT_ALLOWED)
				return Properties.Resources.RehostErrorRehostNotAllowed;

			// Check name-based patterns as fallback
			string statusStr = status.ToString();

			if (statusStr.Contains("REHOST_IS_NOT_ALLOWED") || statusStr.Contains("GRD_REHOST_IS_NOT_ALLOWED"))
			{
				return Properties.Resources.RehostErrorRehostNotAllowed;
			}

			// Check for LICENSE_NOT_ACTIVATED / NOT_ACTIVATED errors
			if (statusStr.Contains("LICENSE_NOT_ACTIVATED") || statusStr.Contains("NOT_ACTIVATED"))
			{
				if (licenseId.HasValue)
				{
					return string.Format(Properties.Resources.RehostErrorLicenseNotActivated, licenseId.Value);
				}
				// With no id, "{0}" is replaced by the word "this" instead of calling Format.
				return Properties.Resources.RehostErrorLicenseNotActivated.Replace("{0}", "this");
			}

			// Check for license not found errors
			if (statusStr.Contains("NOT_FOUND") || statusStr.Contains("NO_RESULTS"))
			{
				return Properties.Resources.RehostErrorLicenseNotFound;
			}

			// Try to get a more descriptive message from Guardant SDK
			string nativeErrorMessage = GuardantService.GetNativeErrorMessage(status);
			if (!string.IsNullOrWhiteSpace(nativeErrorMessage))
			{
				return Properties.Resources.RehostErrorGeneric + "\n\n" + nativeErrorMessage + " (" + statusStr + ")";
			}

			return Properties.Resources.RehostErrorGeneric;
		}

		/// <summary>
		/// Extracts a user-friendly English error message from an exception.
		/// </summary>
		/// <param name="exception">Exception to extract message from</param>
		/// <param name="defaultMessage">Default message to use if no specific message can be extracted</param>
		/// <param name="licenseId">Optional license ID for context in error message</param>
		/// <returns>User-friendly error message</returns>
		private static string ExtractUserFriendlyErrorMessage(Exception exception, string defaultMessage = null, uint? licenseId = null)
		{
			if (exception == null)
				return defaultMessage ?? Properties.Resources.RehostErrorGeneric;

			// Get the innermost exception
			Exception innermost = exception;
			// AggregateExceptions are unwrapped to the first non-aggregate inner exception.
			while (innermost is AggregateException)
			{
				innermost = innermost.InnerException;
			}

			string exceptionMessage = innermost.Message;

			// Check for Status enum in the exception message
			if (exceptionMessage.Contains("Status.") || exceptionMessage.Contains("nameof(Status)"))
			{
				foreach (grdlic.Status statusValue in Enum.GetValues(typeof(grdlic.Status)))
				{
					string statusName = statusValue.ToString();
					// The bare statusName test matches any status name contained in the message,
					// so the first enum value whose name appears wins. Short names can match
					// inside longer ones.
					if (exceptionMessage.Contains($"Status.{statusName}") || 
						exceptionMessage.Contains($"nameof(Status)}}.{statusName}") ||
						exceptionMessage.Contains(statusName))
					{
						return GetUserFriendlyRehostErrorMessage(statusValue, licenseId);
					}
				}

				// Direct check for specific error codes in exception message
				if (exceptionMessage.Contains("REHOST_IS_NOT_ALLOWED") || exceptionMessage.Contains("GRD_REHOST_IS_NOT_ALLOWED"))
				{
					return Properties.Resources.RehostErrorRehostNotAllowed;
				}
				if (exceptionMessage.Contains("LICENSE_NOT_ACTIVATED") || exceptionMessage.Contains("NOT_ACTIVATED"))
				{
					if (licenseId.HasValue)
					{
						return string.Format(Properties.Resources.RehostErrorLicenseNotActivated, licenseId.Value);
					}
					return Properties.Resources.RehostErrorLicenseNotActivated.Replace("{0}", "this");
				}
				if (exceptionMessage.Contains("NOT_FOUND") || exceptionMessage.Contains("NO_RESULTS"))
				{
					return Properties.Resources.RehostErrorLicenseNotFound;
				}
			}

			// If we have a default message and exception contains Status references, return default
			// This prevents showing raw Status enum names to users
			if (defaultMessage != null && (exceptionMessage.Contains("Status.") || exceptionMessage.Contains("nameof(Status)")))
			{
				return defaultMessage;
			}

			// Return the exception message unchanged.
			return exceptionMessage;
		}

		/// <summary>
		/// Gets user-friendly error message for restore errors
		/// </summary>
		private static string GetRestoreErrorMessage(Status status, string serverUrl)
		{
			// INVALID_PARAMETER together with an empty URL is reported as a missing configuration,
			// not as bad parameters.
			if (status == Status.GRD_STATUS_INVALID_PARAMETER_VALUE)
			{
				// Check if ServerUrl is missing or empty
				if (string.IsNullOrWhiteSpace(serverUrl))
				{
					return Loc.RestoreErrorServerUrlMissing;
				}
				return Loc.RestoreErrorInvalidParameters;
			}

			// Try to extract meaningful error from status string
			string statusStr = status.ToString();
			if (statusStr.Contains("REQUEST_FAILED") || statusStr.Contains("CONNECTION"))
			{
				return string.Format(Loc.RestoreErrorConnectionFailed, serverUrl ?? "-");
			}

			// Generic restore failure - use user-friendly message
			string errorMsg = GetUserFriendlyRehostErrorMessage(status);
			return string.Format(Loc.RestoreErrorFailed, errorMsg);
		}

		#endregion
	}
}
