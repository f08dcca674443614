/*
 * Shows license keys and fills each key's products on a thread-pool task, writing results back
 * through the UI dispatcher. Changing Keys, or switching UseEntityCard on, runs
 * SyncSelectionAndLoad. It sets HasMultipleKeys and keeps a selected key with the same StringId,
 * or falls back to the first key. In entity-card mode it then starts detail loads for the selected
 * key and every other key without waiting for any. Outside that mode, loading starts from
 * Expander_Expanded. Per-key flags on KeyInfo stop a second load while one runs or after products
 * arrive. Button handlers pick the target key from the clicked element and raise events for the
 * host to handle.
 */
using System;
using WELBETOR.Activation.Properties;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;

namespace WELBETOR.Activation {
    /// <summary>
    /// Carries the key that a button acted on. Key is fixed at construction.
    /// </summary>
    public class KeyInfoEventArgs : EventArgs {
        public KeyInfoEventArgs(KeyInfo key) {
            Key = key;
        }

        public KeyInfo Key { get; }
    }

    /// <summary>
    /// Interaction logic for KeysControl.xaml.
    /// Lists license keys with their products and features. In entity-card mode the details of
    /// all keys are loaded as soon as the keys are set; otherwise they are loaded when a key is expanded.
    /// Button clicks are forwarded as Apply/Upload/Deactivate events.
    /// </summary>
    public partial class KeysControl : UserControl {
        public static readonly DependencyProperty KeysProperty = DependencyProperty.Register(
            nameof(Keys),
            typeof(KeyInfo[]),
            typeof(KeysControl),
            new PropertyMetadata(null, OnKeysChanged));

        public static readonly DependencyProperty IsAdminModeProperty = DependencyProperty.Register(
            nameof(IsAdminMode),
            typeof(bool),
            typeof(KeysControl),
            new PropertyMetadata(false));

        /// <summary>
        /// The callback acts only when the mode is switched on. Switching it off leaves loaded
        /// details as they are.
        /// </summary>
        public static readonly DependencyProperty UseEntityCardProperty = DependencyProperty.Register(
            nameof(UseEntityCard),
            typeof(bool),
            typeof(KeysControl),
            new PropertyMetadata(false, OnUseEntityCardChanged));

        /// <summary>
        /// In entity-card mode, a new selection starts its own detail load. SyncSelectionAndLoad
        /// setting SelectedKey triggers this too. The later EnsureDetailsLoaded call for the same
        /// key then returns at the IsLoadingDetails guard.
        /// </summary>
        public static readonly DependencyProperty SelectedKeyProperty = DependencyProperty.Register(
            nameof(SelectedKey),
            typeof(KeyInfo),
            typeof(KeysControl),
            new PropertyMetadata(null, OnSelectedKeyChanged));

        public static readonly DependencyProperty HasMultipleKeysProperty = DependencyProperty.Register(
            nameof(HasMultipleKeys),
            typeof(bool),
            typeof(KeysControl),
            new PropertyMetadata(false));

        public KeysControl() {
            InitializeComponent();
        }

        public KeyInfo[] Keys {
            get { return GetValue(KeysProperty) as KeyInfo[]; }
            set { SetValue(KeysProperty, value); }
        }

        public bool IsAdminMode {
            get { return (bool)GetValue(IsAdminModeProperty); }
            set { SetValue(IsAdminModeProperty, value); }
        }

        public bool UseEntityCard {
            get { return (bool)GetValue(UseEntityCardProperty); }
            set { SetValue(UseEntityCardProperty, value); }
        }

        public KeyInfo SelectedKey {
            get { return GetValue(SelectedKeyProperty) as KeyInfo; }
            set { SetValue(SelectedKeyProperty, value); }
        }

        public bool HasMultipleKeys {
            get { return (bool)GetValue(HasMultipleKeysProperty); }
            set { SetValue(HasMultipleKeysProperty, value); }
        }

        /// <summary>Fired by ApplyUpdateButton_Click for a key that is not broken.</summary>
        public event EventHandler<KeyInfoEventArgs> ApplyUpdateRequested;

        /// <summary>Fired by DeactivateButton_Click.</summary>
        public event EventHandler<KeyInfoEventArgs> DeactivateRequested;

        /// <summary>Fired by UploadToCloudButton_Click for a key that is not broken.</summary>
        public event EventHandler<KeyInfoEventArgs> UploadToCloudRequested;

        private static void OnKeysChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is KeysControl keysControl) {
                keysControl.SyncSelectionAndLoad();
            }
        }

        private static void OnUseEntityCardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is KeysControl keysControl && keysControl.UseEntityCard) {
                keysControl.SyncSelectionAndLoad();
            }
        }

        private static void OnSelectedKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is KeysControl keysControl && keysControl.UseEntityCard) {
                keysControl.EnsureDetailsLoaded(keysControl.SelectedKey);
            }
        }

        private void SyncSelectionAndLoad() {
            KeyInfo[] keys = Keys;
            // Computed before the empty check, so a null or empty array also clears it.
            HasMultipleKeys = keys != null && keys.Length > 1;

            if (keys == null || keys.Length == 0) {
                SelectedKey = null;
                return;
            }

            string currentId = SelectedKey?.StringId;
            KeyInfo selected = null;
            if (!string.IsNullOrEmpty(currentId)) {
                selected = keys.FirstOrDefault(k => k != null && k.StringId == currentId);
            }
            // Matching is by StringId rather than by reference, because a replacement array can
            // hold new KeyInfo objects for the same key. Example: A is selected and Keys becomes
            // [B, A'] with A'.StringId equal to A's. Then A' is selected. If no key matches, B is
            // selected.
            SelectedKey = selected ?? keys[0];

            if (!UseEntityCard) {
                return;
            }

            EnsureDetailsLoaded(SelectedKey);

            // Entity view: pre-fetch the details of the other keys as well, so the list shows
            // expandable details without requiring a selection change first.
            foreach (KeyInfo key in keys) {
                // EnsureDetailsLoaded is async void and is not awaited, so this loop starts every
                // key's load at once. The loads run concurrently on the thread pool.
                if (key != null && !ReferenceEquals(key, SelectedKey)) {
                    EnsureDetailsLoaded(key);
                }
            }
        }

        /// <summary>
        /// A fire-and-forget wrapper: callers continue immediately. LoadKeyDetailsAsync catches its
        /// own exceptions, so none escape this async void method. The guard repeats the one in
        /// LoadKeyDetailsAsync so nothing starts for legacy, broken, already loaded or loading
        /// keys.
        /// </summary>
        private async void EnsureDetailsLoaded(KeyInfo key) {
            if (key == null || key.IsLegacyKey || key.IsBroken || key.HasProducts || key.IsLoadingDetails) {
                return;
            }

            await LoadKeyDetailsAsync(key);
        }

        private void ApplyUpdateButton_Click(object sender, RoutedEventArgs e) {
            KeyInfo key = ResolveKey(sender);
            // A broken key raises no apply request. Deactivation below has no such check, so a
            // broken key can still be deactivated.
            if (key == null || key.IsBroken) {
                return;
            }

            ApplyUpdateRequested?.Invoke(this, new KeyInfoEventArgs(key));
        }

        private void DeactivateButton_Click(object sender, RoutedEventArgs e) {
            KeyInfo key = ResolveKey(sender);
            if (key == null) {
                return;
            }

            DeactivateRequested?.Invoke(this, new KeyInfoEventArgs(key));
        }

        private void UploadToCloudButton_Click(object sender, RoutedEventArgs e) {
            KeyInfo key = ResolveKey(sender);
            // Logs the number of handlers attached to the event, 0 when none is attached,
            // alongside the key and its broken flag.
            AppLog.Info($"UploadToCloudButton_Click: key={key?.StringId ?? "null"}, IsBroken={key?.IsBroken}, subscribers={UploadToCloudRequested?.GetInvocationList()?.Length ?? 0}");
            if (key == null || key.IsBroken) {
                AppLog.Info("UploadToCloudButton_Click: ignoring click - key is null or broken");
                return;
            }

            UploadToCloudRequested?.Invoke(this, new KeyInfoEventArgs(key));
        }

        /// <summary>
        /// Resolves the <see cref="KeyInfo"/> to act on for a click event. Prefers the clicked element's
        /// own DataContext and falls back to <see cref="SelectedKey"/>.
        /// </summary>
        private KeyInfo ResolveKey(object sender) {
            // If the sender is not a FrameworkElement, or its DataContext is not a KeyInfo, the
            // action falls to the currently selected key.
            FrameworkElement element = sender as FrameworkElement;
            return (element?.DataContext as KeyInfo) ?? SelectedKey;
        }

        private void CopyKeyIDMenuItem_Click(object sender, RoutedEventArgs e) {
            // Walks from the menu item to its ContextMenu and then to the PlacementTarget. That
            // target must be a Border whose DataContext is a KeyInfo; any other target makes the
            // click do nothing.
            MenuItem menuItem = sender as MenuItem;
            ContextMenu contextMenu = menuItem?.Parent as ContextMenu;
            Border border = contextMenu?.PlacementTarget as Border;
            KeyInfo keyInfo = border?.DataContext as KeyInfo;
            if (keyInfo == null) {
                return;
            }

            CopyKeyId(keyInfo, border);
        }

        private void CopySelectedKeyId_Click(object sender, RoutedEventArgs e) {
            // The priority is the reverse of ResolveKey: the selected key wins, and the sender's
            // DataContext is used only when nothing is selected.
            KeyInfo keyInfo = SelectedKey ?? ResolveKey(sender);
            if (keyInfo == null) {
                return;
            }

            CopyKeyId(keyInfo, sender as FrameworkElement);
        }

        private void CopyKeyId(KeyInfo key, FrameworkElement placementTarget) {
            try {
                // Clipboard.SetText can throw, for example when another process holds the
                // clipboard. The catch also means no tooltip appears in that case.
                Clipboard.SetText(key.StringId);
                ShowCopiedToolTip(placementTarget);
            } catch (Exception) {
                // Ignore clipboard errors.
            }
        }

        private void ShowCopiedToolTip(FrameworkElement placementTarget = null) {
            // The placement target falls back from the given element, to the list box, to the
            // control itself.
            ToolTip toolTip = new ToolTip {
                Content = Properties.Resources.LicenseKeyCopiedToClipboard,
                PlacementTarget = placementTarget ?? LicenseListBox ?? (UIElement)this,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
                HorizontalOffset = 10,
                VerticalOffset = 0,
                IsOpen = true
            };

            // Each copy creates its own tooltip and timer. The timer stops on its first tick, so
            // the tooltip closes after 1.5 seconds and the timer never fires again.
            DispatcherTimer timer = new DispatcherTimer {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            timer.Tick += (s, args) => {
                timer.Stop();
                toolTip.IsOpen = false;
            };
            timer.Start();
        }

        private async void Expander_Expanded(object sender, RoutedEventArgs e) {
            Expander expander = sender as Expander;
            KeyInfo key = expander?.DataContext as KeyInfo;
            if (key == null) {
                return;
            }

            // Legacy and broken keys have no details to load. Their IsExpanded flag is reset to
            // false and no scrolling happens.
            if (key.IsLegacyKey || key.IsBroken) {
                key.IsExpanded = false;
                return;
            }

            if (!key.HasProducts) {
                // Awaited so the scroll below runs after the products are added and the expanded
                // content has its full size.
                await LoadKeyDetailsAsync(key);
            }

            // Scroll the expanded item into view after a brief delay to allow rendering
            ScrollExpandedItemIntoView(expander);
        }

        private async Task LoadKeyDetailsAsync(KeyInfo key) {
            // Repeated because Expander_Expanded calls this directly. IsLoadingDetails is set
            // before the first await, on the calling thread, so any trigger that arrives during
            // the load returns here.
            if (key == null || key.IsLegacyKey || key.IsBroken || key.HasProducts || key.IsLoadingDetails) {
                return;
            }

            key.IsLoadingDetails = true;
            key.LoadError = null;

            try {
                await Task.Run(() => {
                    // Runs on the thread pool so the service call does not block the UI. The key's
                    // Id is cast to uint for the call.
                    List<ProductInfo> products = GuardantService.GetKeyInfo((uint)key.Id, key.IsHardware, key.IsLegacyKey);

                    // Products and flags change through the dispatcher because WPF-bound
                    // collections must be modified on the UI thread. Invoke blocks the worker
                    // until the update finishes.
                    Application.Current.Dispatcher.Invoke(() => {
                        key.Products.Clear();
                        // There are three outcomes. A non-empty list fills Products and clears the
                        // error. A null result sets the failure message. An empty list clears the
                        // error and adds nothing.
                        if (products != null && products.Count > 0) {
                            foreach (ProductInfo product in products) {
                                key.Products.Add(product);
                            }

                            key.LoadError = null;
                        } else if (products == null) {
                            key.LoadError = "Failed to load license details. Check debug output for more information.";
                        } else {
                            key.LoadError = null;
                        }

                        key.IsLoadingDetails = false;
                    });
                });
            } catch (Exception ex) {
                // Exceptions from the service call or the dispatcher callback arrive here through
                // the await. Clearing IsLoadingDetails lets a later expand or Keys change try
                // again.
                Application.Current.Dispatcher.Invoke(() => {
                    key.LoadError = "Error: " + ex.Message;
                    key.IsLoadingDetails = false;
                });
            }
        }

        private void ScrollExpandedItemIntoView(Expander expander) {
            if (expander == null || LicenseListBox == null) {
                return;
            }

            // For a product expander nested inside a key's item, this finds the key's ListBoxItem,
            // so the whole key entry is scrolled to.
            ListBoxItem container = FindVisualParent<ListBoxItem>(expander);
            if (container != null) {
                // Schedule scroll after layout completes to ensure the expanded content is rendered
                Dispatcher.BeginInvoke(new Action(() => {
                    try {
                        container.BringIntoView();
                    } catch (Exception) {
                        // Ignore errors if scrolling fails
                    }
                }), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Recursive: it returns the nearest ancestor of type T, or null on reaching the root. The
        /// recursion depth equals the element's depth in the visual tree.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) {
                return null;
            }

            T parent = parentObject as T;
            if (parent != null) {
                return parent;
            }

            return FindVisualParent<T>(parentObject);
        }

        private void Expander_Collapsed(object sender, RoutedEventArgs e) {
            // No automatic scrolling or state cleanup needed on collapse
        }

        private void ProductExpander_Expanded(object sender, RoutedEventArgs e) {
            Expander productExpander = sender as Expander;
            ScrollExpandedItemIntoView(productExpander);
        }
    }
}
