/*
 * Entry point of the activation tool: it reads positional arguments, sets the UI culture, and then
 * runs a WPF application whose window depends on the requested mode, returning an exit code. The
 * arguments are the mode, the UI culture, the owner process id, a comma-separated feature list,
 * the days left, the CAD version and a variant flag. The "apply" and "diagnostic" modes return
 * before any culture setup. Any failure during setup or the run falls back to a plain activation
 * window.
 */
using grdlic;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using WELBETOR.Activation.Properties;
using WELBETOR.Activation.Utils;

namespace WELBETOR.Activation
{
    public class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // If anything below throws, a bare activation window is shown instead; if that fails
            // too, the process exits with 0.
            try
            {
                try
                {
                    // Moving to the executable's folder makes relative paths resolve there even
                    // when another process starts the tool from a different directory; failures
                    // are ignored.
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    if (!string.IsNullOrEmpty(baseDir) && Directory.Exists(baseDir))
                    {
                        Directory.SetCurrentDirectory(baseDir);
                    }
                }
                catch (Exception)
                {
                }

                MainWindowMode mode = MainWindowMode.Activation;
                var expired = false;
                int daysLeft = 0;
                bool adminRehost = false;

                if (args.Length > 0)
                {
                    // Matching is case-insensitive; an unknown first argument keeps the Activation
                    // defaults.
                    switch (args[0].ToLower())
                    {
                        case "trial":
                        case "shorttrial":
                            mode = MainWindowMode.Trial;
                            break;
                        // An expired trial reuses the Trial UI with the expired flag set.
                        case "expired":
                        case "shortexpired":
                            mode = MainWindowMode.Trial;
                            expired = true;
                            break;
                        case "notfound":
                            mode = MainWindowMode.Activation;
                            break;
                        case "activation":
                            mode = MainWindowMode.Activation;
                            break;
                        case "rehost":
                            mode = MainWindowMode.Rehost;
                            break;
                        case "admin":
                            mode = MainWindowMode.Rehost;   // Admin mode → Rehost UI
                            adminRehost = true;              // Admin mode flag
                            break;
                        case "apply":
                            // Applying needs exactly two arguments, the mode and the file name;
                            // any other count returns -1 without showing a window.
                            if (args.Length != 2)
                                return -1;
                            return Apply(args[1]);
                        case "diagnostic":
                            return RunDiagnostic();
                        default:
                            break;
                    }
                }

                // The culture is taken from args[1] if given, else from the "culture" app setting,
                // else "de"; for example, no setting and args[1] "ru_RU" normalizes to "de".
                string culture = ConfigurationManager.AppSettings["culture"];

                if (string.IsNullOrWhiteSpace(culture))
                    culture = "de";

                // Позиционный аргумент 1: язык UI (из CAD); ru → de.
                if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]))
                    culture = args[1].Trim();

                culture = NormalizeUiCulture(culture);

                CultureInfo cultureInfo;
                // NormalizeUiCulture has already checked the name, so this catch is a second guard
                // that falls back to German.
                try
                {
                    cultureInfo = new CultureInfo(culture);
                }
                catch (CultureNotFoundException)
                {
                    cultureInfo = new CultureInfo("de");
                    culture = "de";
                }
                // Both thread cultures and the resource class culture are set so that formatting
                // and resource lookups agree before any window is built.
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
                Resources.Culture = cultureInfo;

                IntPtr hWnd = IntPtr.Zero;
                // args[2] is the id of the owner process, whose main window becomes the owner; a
                // non-numeric id or a process that has exited leaves hWnd at zero, so the window
                // runs standalone.
                if (args.Length > 2)
                {
                    try
                    {
                        int pid = int.Parse(args[2]);
                        if (pid != 0)
                        {
                            Win32Utils.AllowSetForegroundWindow(pid);
                            Process proc = Process.GetProcessById(pid);
                            hWnd = proc.MainWindowHandle;
                        }
                    }
                    catch (Exception)
                    {
                        hWnd = IntPtr.Zero;
                    }
                }

                int[] features = new int[0];
                // For example, "12, x,7,," yields [12, 7]: empty entries are dropped and entries
                // that do not parse as integers are skipped.
                if (args.Length > 4)
                {
                    string[] strFeatures = args[4].Split(new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries);
                    System.Collections.Generic.List<int> featuresList = new System.Collections.Generic.List<int>();
                    foreach (string f in strFeatures) {
                        int n;
                        if (int.TryParse(f.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                            featuresList.Add(n);
                    }
                    features = featuresList.ToArray();
                }

                if (args.Length > 5)
                    int.TryParse(args[5], out daysLeft);

                if (args.Length > 6)
                    ContactInfo.SetCadVersion(args[6]);

                // The comparison is exact and case-sensitive, so only the lowercase literal turns
                // the flag on.
                if (args.Length > 7)
                    CurrentThreadCountrySpecifics.IsWelbeTor = args[7] == "welbetor";

                if (CurrentThreadCountrySpecifics.IsWelbeTor)
                    ResourceManagerFallbackWrap.WrapWelbeTorResources(typeof(Resources), culture);

                // With trial disabled, the expired argument is overridden: true unless in Trial
                // mode with days left; for example, Trial with 5 days gives false, while Trial
                // with 0 days or any other mode gives true.
                if (CurrentThreadCountrySpecifics.IsTrialDisabled)
                    expired = mode != MainWindowMode.Trial || daysLeft <= 0;

                // Activation-only mode applies only when the tool is started with no arguments at
                // all.
                bool activationOnly = args.Length == 0;

                int result = Run(hWnd, mode, expired, features, daysLeft, activationOnly, adminRehost);
                // Once the window closes, the owner window is raised again; hWnd may be zero here.
                Win32Utils.BringToTop(hWnd);
                return result;
            }
            catch (Exception)
            {
                try
                {
                    return Run(IntPtr.Zero, MainWindowMode.Activation, false, new int[0], 0, activationOnly: true, adminRehost: false);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, then applies the update file through the licensing service; it
        /// returns 0 on success or on cancel and -1 on failure or on an exception.
        /// </summary>
        private static int Apply(string fileName)
        {
            int result;
            try
            {
                MessageBoxResult messageBoxResult = MessageBox.Show(string.Format(Resources.ActivatePrompt, fileName), Resources.Licencing, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (MessageBoxResult.OK == messageBoxResult)
                {
                    Status status = GuardantService.ApplyV2C(fileName);
                    if (status == Status.GRD_STATUS_OK)
                    {
                        MessageBox.Show(Resources.V2cOk, Resources.Licencing, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        result = 0;
                    }
                    else
                    {
                        // The status is shown as "Status.<value>", for example "Status.GRD_STATUS_INTERNAL_ERROR".
                        MessageBox.Show(string.Format(Resources.V2cError, string.Format("{0}.{1}", "Status", status)), Resources.Licencing, MessageBoxButton.OK, MessageBoxImage.Hand);
                        result = -1;
                    }
                }
                else
                {
                    result = 0;
                }
            }
            catch (Exception ex)
            {
                string messageStr = string.Format(Resources.V2cError, "Faulted");
                // Nested AggregateException layers are unwrapped so the dialog shows the message
                // of the underlying error.
                while (ex is AggregateException)
                {
                    ex = ex.InnerException;
                }
                messageStr = ex.Message;
                MessageBox.Show(messageStr, Resources.Licencing, MessageBoxButton.OK, MessageBoxImage.Hand);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Русский язык из локального или из реестра не отображается — принудительно немецкий; пустое или неизвестное имя культуры также даёт немецкий.
        /// </summary>
        private static string NormalizeUiCulture(string cultureName)
        {
            // For example, "de_AT" becomes "de-AT" and is kept, whereas "ru-RU" and names the
            // runtime rejects become "de".
            if (string.IsNullOrWhiteSpace(cultureName))
                return "de";

            string trimmed = cultureName.Trim().Replace('_', '-');
            string language;
            try
            {
                language = new CultureInfo(trimmed).TwoLetterISOLanguageName;
            }
            catch (CultureNotFoundException)
            {
                return "de";
            }

            if (string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase))
                return "de";

            return trimmed;
        }

        private static int RunDiagnostic()
        {
            // The diagnostic window runs in its own App with a taskbar entry, and the exit code
            // comes from app.Run.
            App app = new App();
            app.InitializeComponent();
            DiagnosticWindow dw = new DiagnosticWindow();
            dw.ShowInTaskbar = true;
            return app.Run(dw);
        }

        /// <summary>
        /// Builds the App and one top-level window. With an owner, the window stays out of the
        /// taskbar and cannot be resized; standalone, it gets a taskbar entry and can be minimized.
        /// </summary>
        private static int Run(IntPtr ownerHwnd, MainWindowMode mode, bool expired, int[] features, int daysLeft, bool activationOnly = true, bool adminRehost = false)
        {
            App app = new App();
            // InitializeComponent loads the application's resources before any window is
            // constructed.
            app.InitializeComponent();
            // Rehost mode uses only the owner and admin flag; expired, features, daysLeft and
            // activationOnly are ignored.
            if (mode == MainWindowMode.Rehost)
            {
                var rehostWindow = new RehostWindow();
                rehostWindow.IsAdminMode = adminRehost;
                rehostWindow.ShowInTaskbar = ownerHwnd == IntPtr.Zero;
                rehostWindow.ResizeMode = ownerHwnd == IntPtr.Zero ? ResizeMode.CanMinimize : ResizeMode.NoResize;
                WindowUtils.SetOwner(rehostWindow, ownerHwnd);
                // The backup recovery check runs once the window has loaded, and receives that
                // window.
                rehostWindow.Loaded += (s, e) =>
                    LicenseBackupManager.CheckAndPromptRecovery(rehostWindow);
                return app.Run(rehostWindow);
            }
            else
            {
                var mainWindow = new MainWindow();
                mainWindow.Mode = mode;
                mainWindow.Features = features;
                mainWindow.Expired = expired;
                mainWindow.DaysLeft = daysLeft;
                mainWindow.ActivationOnlyMode = activationOnly;
                mainWindow.ShowInTaskbar = ownerHwnd == IntPtr.Zero;
                mainWindow.ResizeMode = ownerHwnd == IntPtr.Zero ? ResizeMode.CanMinimize : ResizeMode.NoResize;
                WindowUtils.SetOwner(mainWindow, ownerHwnd);
                mainWindow.Loaded += (s, e) =>
                    LicenseBackupManager.CheckAndPromptRecovery(mainWindow);
                // For the main window, the exit code is the window's Result after it closes, not
                // app.Run's return value.
                app.Run(mainWindow);
                return mainWindow.Result;
            }
        }
    }
}
