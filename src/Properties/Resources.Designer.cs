namespace WELBETOR.Activation.Properties {
    /// <summary>
    ///   Строго типизированный класс ресурсов для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс был автоматически создан при помощи StronglyTypedResourceBuilder
    // классом, например, ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX, а затем перезапустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public partial class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("WELBETOR.Activation.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Activate {
            get {
                return ResourceManager.GetString("Activate", resourceCulture);
            }
        }
        
        public static string ActivateAnotherKey {
            get {
                return ResourceManager.GetString("ActivateAnotherKey", resourceCulture);
            }
        }
        
        public static string ActivateProgram {
            get {
                return ResourceManager.GetString("ActivateProgram", resourceCulture);
            }
        }
        
        public static string ActivatePrompt {
            get {
                return ResourceManager.GetString("ActivatePrompt", resourceCulture);
            }
        }
        
        public static string ActivateSoftwareKey {
            get {
                return ResourceManager.GetString("ActivateSoftwareKey", resourceCulture);
            }
        }
        
        public static string ActivateSoftwareKeyHint {
            get {
                return ResourceManager.GetString("ActivateSoftwareKeyHint", resourceCulture);
            }
        }
        
        public static string ActivationEmail {
            get {
                return ResourceManager.GetString("ActivationEmail", resourceCulture);
            }
        }
        
        public static string ActivationMethodTitle {
            get {
                return ResourceManager.GetString("ActivationMethodTitle", resourceCulture);
            }
        }
        
        public static string ActivationMethodOnline {
            get {
                return ResourceManager.GetString("ActivationMethodOnline", resourceCulture);
            }
        }
        
        public static string ActivationMethodOffline {
            get {
                return ResourceManager.GetString("ActivationMethodOffline", resourceCulture);
            }
        }
        
        public static string ActivationMethodRehost {
            get {
                return ResourceManager.GetString("ActivationMethodRehost", resourceCulture);
            }
        }
        
        public static string SerialNumberHint {
            get {
                return ResourceManager.GetString("SerialNumberHint", resourceCulture);
            }
        }
        
        public static string OfflineActivationHint {
            get {
                return ResourceManager.GetString("OfflineActivationHint", resourceCulture);
            }
        }
        
        public static string ActivateOnlineButton {
            get {
                return ResourceManager.GetString("ActivateOnlineButton", resourceCulture);
            }
        }
        
        public static string SerialNumberRequired {
            get {
                return ResourceManager.GetString("SerialNumberRequired", resourceCulture);
            }
        }
        
        public static string OnlineActivationFailed {
            get {
                return ResourceManager.GetString("OnlineActivationFailed", resourceCulture);
            }
        }
        
        public static string OnlineActivationInvalidSerialNumber {
            get {
                return ResourceManager.GetString("OnlineActivationInvalidSerialNumber", resourceCulture);
            }
        }
        
        public static string OnlineActivationAlreadyActivated {
            get {
                return ResourceManager.GetString("OnlineActivationAlreadyActivated", resourceCulture);
            }
        }
        
        public static string OnlineActivationRequestFailed {
            get {
                return ResourceManager.GetString("OnlineActivationRequestFailed", resourceCulture);
            }
        }
        
        public static string OnlineActivationGenericFailed {
            get {
                return ResourceManager.GetString("OnlineActivationGenericFailed", resourceCulture);
            }
        }
        
        public static string AdditionalInfoLabel {
            get {
                return ResourceManager.GetString("AdditionalInfoLabel", resourceCulture);
            }
        }
        
        public static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }
        
        public static string BeginTrial {
            get {
                return ResourceManager.GetString("BeginTrial", resourceCulture);
            }
        }
        
        public static string BeginTrialHint {
            get {
                return ResourceManager.GetString("BeginTrialHint", resourceCulture);
            }
        }
        
        public static string Buy {
            get {
                return ResourceManager.GetString("Buy", resourceCulture);
            }
        }
        
        public static string BuyHint {
            get {
                return ResourceManager.GetString("BuyHint", resourceCulture);
            }
        }
        
        public static string TransferKeyMenuName {
            get {
                return ResourceManager.GetString("TransferKeyMenuName", resourceCulture);
            }
        }
        
        public static string TransferKeyMenuHint {
            get {
                return ResourceManager.GetString("TransferKeyMenuHint", resourceCulture);
            }
        }
        
        public static string BuyHint2 {
            get {
                return ResourceManager.GetString("BuyHint2", resourceCulture);
            }
        }
        
        public static string BuyHint3 {
            get {
                return ResourceManager.GetString("BuyHint3", resourceCulture);
            }
        }
        
        public static string BuyUri {
            get {
                return ResourceManager.GetString("BuyUri", resourceCulture);
            }
        }
        
        public static string C2vError {
            get {
                return ResourceManager.GetString("C2vError", resourceCulture);
            }
        }
        
        public static string C2vFileFilter {
            get {
                return ResourceManager.GetString("C2vFileFilter", resourceCulture);
            }
        }
        
        public static string C2vTitle {
            get {
                return ResourceManager.GetString("C2vTitle", resourceCulture);
            }
        }
        
        public static string CheckForUpdatesButton {
            get {
                return ResourceManager.GetString("CheckForUpdatesButton", resourceCulture);
            }
        }
        
        public static string CheckingForUpdates {
            get {
                return ResourceManager.GetString("CheckingForUpdates", resourceCulture);
            }
        }
        
        public static string ContinueTrial {
            get {
                return ResourceManager.GetString("ContinueTrial", resourceCulture);
            }
        }
        
        public static string ContinueTrialWithoutRegistration {
            get {
                return ResourceManager.GetString("ContinueTrialWithoutRegistration", resourceCulture);
            }
        }
        
        public static string ContinueWorkChoice {
            get {
                return ResourceManager.GetString("ContinueWorkChoice", resourceCulture);
            }
        }
        
        public static string ConfirmUpdateMessage {
            get {
                return ResourceManager.GetString("ConfirmUpdateMessage", resourceCulture);
            }
        }
        
        public static string ConfirmUpdateTitle {
            get {
                return ResourceManager.GetString("ConfirmUpdateTitle", resourceCulture);
            }
        }
        
        public static string ConfirmUpdateOk {
            get {
                return ResourceManager.GetString("ConfirmUpdateOk", resourceCulture);
            }
        }
        
        public static string ConfirmUpdateCancel {
            get {
                return ResourceManager.GetString("ConfirmUpdateCancel", resourceCulture);
            }
        }
        
        public static string ConfirmDeactivateTitle {
            get {
                return ResourceManager.GetString("ConfirmDeactivateTitle", resourceCulture);
            }
        }
        
        public static string ConfirmDeactivateMessage {
            get {
                return ResourceManager.GetString("ConfirmDeactivateMessage", resourceCulture);
            }
        }
        
        public static string ConfirmDeactivateBrokenMessage {
            get {
                return ResourceManager.GetString("ConfirmDeactivateBrokenMessage", resourceCulture);
            }
        }
        
        public static string ConfirmDeactivateOk {
            get {
                return ResourceManager.GetString("ConfirmDeactivateOk", resourceCulture);
            }
        }
        
        public static string ConfirmDeactivateCancel {
            get {
                return ResourceManager.GetString("ConfirmDeactivateCancel", resourceCulture);
            }
        }
        
        public static string DeactivateLicenseButton {
            get {
                return ResourceManager.GetString("DeactivateLicenseButton", resourceCulture);
            }
        }
        
        public static string DeactivateLicenseError {
            get {
                return ResourceManager.GetString("DeactivateLicenseError", resourceCulture);
            }
        }
        
        public static string DeactivateLicenseSuccess {
            get {
                return ResourceManager.GetString("DeactivateLicenseSuccess", resourceCulture);
            }
        }
        
        public static string LicenseKeyCopiedToClipboard {
            get {
                return ResourceManager.GetString("LicenseKeyCopiedToClipboard", resourceCulture);
            }
        }
        
        public static string CopyKeyID {
            get {
                return ResourceManager.GetString("CopyKeyID", resourceCulture);
            }
        }
        
        public static string CreateFingerprint {
            get {
                return ResourceManager.GetString("CreateFingerprint", resourceCulture);
            }
        }
        
        public static string Day {
            get {
                return ResourceManager.GetString("Day", resourceCulture);
            }
        }
        
        public static string DayLeft {
            get {
                return ResourceManager.GetString("DayLeft", resourceCulture);
            }
        }
        
        public static string DayLeft1 {
            get {
                return ResourceManager.GetString("DayLeft1", resourceCulture);
            }
        }
        
        public static string Days {
            get {
                return ResourceManager.GetString("Days", resourceCulture);
            }
        }
        
        public static string Days2 {
            get {
                return ResourceManager.GetString("Days2", resourceCulture);
            }
        }
        
        public static string DaysLeft {
            get {
                return ResourceManager.GetString("DaysLeft", resourceCulture);
            }
        }
        
        public static string DaysLeft1 {
            get {
                return ResourceManager.GetString("DaysLeft1", resourceCulture);
            }
        }
        
        public static string Documentation {
            get {
                return ResourceManager.GetString("Documentation", resourceCulture);
            }
        }
        
        public static string DocumentationUri {
            get {
                return ResourceManager.GetString("DocumentationUri", resourceCulture);
            }
        }
        
        public static string EmailTrialRequest {
            get {
                return ResourceManager.GetString("EmailTrialRequest", resourceCulture);
            }
        }
        
        public static string ErrorTitle {
            get {
                return ResourceManager.GetString("ErrorTitle", resourceCulture);
            }
        }
        
        public static string ErrorCheckingUpdates {
            get {
                return ResourceManager.GetString("ErrorCheckingUpdates", resourceCulture);
            }
        }
        
        public static string ErrorApplyLicenseFromFile {
            get {
                return ResourceManager.GetString("ErrorApplyLicenseFromFile", resourceCulture);
            }
        }
        
        public static string ErrorApplyLicenseFromCloud {
            get {
                return ResourceManager.GetString("ErrorApplyLicenseFromCloud", resourceCulture);
            }
        }
        
        public static string ErrorLoadCloudLicenses {
            get {
                return ResourceManager.GetString("ErrorLoadCloudLicenses", resourceCulture);
            }
        }
        
        public static string ErrorRetrieveLicenseData {
            get {
                return ResourceManager.GetString("ErrorRetrieveLicenseData", resourceCulture);
            }
        }
        
        public static string ErrorUploadLicenseCritical {
            get {
                return ResourceManager.GetString("ErrorUploadLicenseCritical", resourceCulture);
            }
        }
        
        public static string ErrorUploadLicenseCriticalException {
            get {
                return ResourceManager.GetString("ErrorUploadLicenseCriticalException", resourceCulture);
            }
        }
        
        public static string ErrorUploadLicenseFailed {
            get {
                return ResourceManager.GetString("ErrorUploadLicenseFailed", resourceCulture);
            }
        }
        
        public static string ErrorUploadLicenseRestored {
            get {
                return ResourceManager.GetString("ErrorUploadLicenseRestored", resourceCulture);
            }
        }
        
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        public static string FillAllFields {
            get {
                return ResourceManager.GetString("FillAllFields", resourceCulture);
            }
        }
        
        public static string FirstNameLabel {
            get {
                return ResourceManager.GetString("FirstNameLabel", resourceCulture);
            }
        }
        
        public static string FoundKeysList {
            get {
                return ResourceManager.GetString("FoundKeysList", resourceCulture);
            }
        }
        
        public static string GetVersionError {
            get {
                return ResourceManager.GetString("GetVersionError", resourceCulture);
            }
        }
        
        public static string GuardantKeyDetailsUri {
            get {
                return ResourceManager.GetString("GuardantKeyDetailsUri", resourceCulture);
            }
        }
        
        public static string HaspKeyDetailsUri {
            get {
                return ResourceManager.GetString("HaspKeyDetailsUri", resourceCulture);
            }
        }
        
        public static string InvalidActivationCode {
            get {
                return ResourceManager.GetString("InvalidActivationCode", resourceCulture);
            }
        }
        
        public static string InvalidServerUrlError {
            get {
                return ResourceManager.GetString("InvalidServerUrlError", resourceCulture);
            }
        }
        
        public static string InstalledLicensesLabel {
            get {
                return ResourceManager.GetString("InstalledLicensesLabel", resourceCulture);
            }
        }
        
        public static string InstalledOnThisComputer {
            get {
                return ResourceManager.GetString("InstalledOnThisComputer", resourceCulture);
            }
        }
        
        public static string KeyDetails {
            get {
                return ResourceManager.GetString("KeyDetails", resourceCulture);
            }
        }
        
        public static string KeyNeeded {
            get {
                return ResourceManager.GetString("KeyNeeded", resourceCulture);
            }
        }
        
        public static string KeyNeededStudent {
            get {
                return ResourceManager.GetString("KeyNeededStudent", resourceCulture);
            }
        }
        
        public static string KeyNeededStudentShort {
            get {
                return ResourceManager.GetString("KeyNeededStudentShort", resourceCulture);
            }
        }
        
        public static string KeyTypeHL {
            get {
                return ResourceManager.GetString("KeyTypeHL", resourceCulture);
            }
        }
        
        public static string KeyTypeHLObsolete {
            get {
                return ResourceManager.GetString("KeyTypeHLObsolete", resourceCulture);
            }
        }
        
        public static string KeyTypeSL {
            get {
                return ResourceManager.GetString("KeyTypeSL", resourceCulture);
            }
        }
        
        public static string LastNameLabel {
            get {
                return ResourceManager.GetString("LastNameLabel", resourceCulture);
            }
        }
        
        public static string LicenceNotFound {
            get {
                return ResourceManager.GetString("LicenceNotFound", resourceCulture);
            }
        }
        
        public static string Licencing {
            get {
                return ResourceManager.GetString("Licencing", resourceCulture);
            }
        }
        
        public static string LicenseServerUrlLabel {
            get {
                return ResourceManager.GetString("LicenseServerUrlLabel", resourceCulture);
            }
        }
        
        public static string LicenseUpdateDescription {
            get {
                return ResourceManager.GetString("LicenseUpdateDescription", resourceCulture);
            }
        }
        
        public static string LicenseUpdateTitle {
            get {
                return ResourceManager.GetString("LicenseUpdateTitle", resourceCulture);
            }
        }
        
        public static string LicenseUpdatedMessage {
            get {
                return ResourceManager.GetString("LicenseUpdatedMessage", resourceCulture);
            }
        }
        
        public static string LicenseUpdatedSuccess {
            get {
                return ResourceManager.GetString("LicenseUpdatedSuccess", resourceCulture);
            }
        }
        
        public static string LongTrialActivationCode {
            get {
                return ResourceManager.GetString("LongTrialActivationCode", resourceCulture);
            }
        }
        
        public static string MachineNameLabel {
            get {
                return ResourceManager.GetString("MachineNameLabel", resourceCulture);
            }
        }
        
        public static string MailLabel {
            get {
                return ResourceManager.GetString("MailLabel", resourceCulture);
            }
        }
        
        public static string MailLabelStudent {
            get {
                return ResourceManager.GetString("MailLabelStudent", resourceCulture);
            }
        }
        
        public static string MailSubject {
            get {
                return ResourceManager.GetString("MailSubject", resourceCulture);
            }
        }
        
        public static string MailSubjectForTrial {
            get {
                return ResourceManager.GetString("MailSubjectForTrial", resourceCulture);
            }
        }
        
        public static string MailToAddress {
            get {
                return ResourceManager.GetString("MailToAddress", resourceCulture);
            }
        }
        
        public static string MainScreenSubtitle {
            get {
                return ResourceManager.GetString("MainScreenSubtitle", resourceCulture);
            }
        }
        
        public static string MyLicensesMenuHint {
            get {
                return ResourceManager.GetString("MyLicensesMenuHint", resourceCulture);
            }
        }
        
        public static string MyLicensesMenuName {
            get {
                return ResourceManager.GetString("MyLicensesMenuName", resourceCulture);
            }
        }
        
        public static string MessageWindowIsOpen {
            get {
                return ResourceManager.GetString("MessageWindowIsOpen", resourceCulture);
            }
        }
        
        public static string NoKeysFound {
            get {
                return ResourceManager.GetString("NoKeysFound", resourceCulture);
            }
        }
        
        public static string NoUpdatesAvailable {
            get {
                return ResourceManager.GetString("NoUpdatesAvailable", resourceCulture);
            }
        }
        
        public static string NoSlKeys {
            get {
                return ResourceManager.GetString("NoSlKeys", resourceCulture);
            }
        }
        
        public static string OldDriverMessage {
            get {
                return ResourceManager.GetString("OldDriverMessage", resourceCulture);
            }
        }
        
        public static string OrganizationLabel {
            get {
                return ResourceManager.GetString("OrganizationLabel", resourceCulture);
            }
        }
        
        public static string PasteFromBuffer {
            get {
                return ResourceManager.GetString("PasteFromBuffer", resourceCulture);
            }
        }
        
        public static string ProgramKeyActivation {
            get {
                return ResourceManager.GetString("ProgramKeyActivation", resourceCulture);
            }
        }
        
        public static string ProgramKeyActivationStudent {
            get {
                return ResourceManager.GetString("ProgramKeyActivationStudent", resourceCulture);
            }
        }
        
        public static string ProgramKeyTransfer {
            get {
                return ResourceManager.GetString("ProgramKeyTransfer", resourceCulture);
            }
        }
        
        public static string ProgramKeyTransferDescription {
            get {
                return ResourceManager.GetString("ProgramKeyTransferDescription", resourceCulture);
            }
        }
        
        public static string RecipientFileFilter {
            get {
                return ResourceManager.GetString("RecipientFileFilter", resourceCulture);
            }
        }
        
        public static string RecipientFileTitle {
            get {
                return ResourceManager.GetString("RecipientFileTitle", resourceCulture);
            }
        }
        
        public static string RegisterAndProceed {
            get {
                return ResourceManager.GetString("RegisterAndProceed", resourceCulture);
            }
        }
        
        public static string RegisterAndProceedToolTip {
            get {
                return ResourceManager.GetString("RegisterAndProceedToolTip", resourceCulture);
            }
        }
        
        public static string RequestTrialMenuHint {
            get {
                return ResourceManager.GetString("RequestTrialMenuHint", resourceCulture);
            }
        }
        
        public static string RequestTrialMenuName {
            get {
                return ResourceManager.GetString("RequestTrialMenuName", resourceCulture);
            }
        }
        
        public static string RefreshButton {
            get {
                return ResourceManager.GetString("RefreshButton", resourceCulture);
            }
        }
        
        public static string RefreshCloudLicensesToolTip {
            get {
                return ResourceManager.GetString("RefreshCloudLicensesToolTip", resourceCulture);
            }
        }
        
        public static string Rehost {
            get {
                return ResourceManager.GetString("Rehost", resourceCulture);
            }
        }
        
        public static string RehostError {
            get {
                return ResourceManager.GetString("RehostError", resourceCulture);
            }
        }
        
        public static string RehostErrorGeneric {
            get {
                return ResourceManager.GetString("RehostErrorGeneric", resourceCulture);
            }
        }
        
        public static string RehostErrorLicenseNotActivated {
            get {
                return ResourceManager.GetString("RehostErrorLicenseNotActivated", resourceCulture);
            }
        }
        
        public static string RehostErrorLicenseNotFound {
            get {
                return ResourceManager.GetString("RehostErrorLicenseNotFound", resourceCulture);
            }
        }
        
        public static string RehostErrorRehostNotAllowed {
            get {
                return ResourceManager.GetString("RehostErrorRehostNotAllowed", resourceCulture);
            }
        }
        
        public static string RehostFileFilter {
            get {
                return ResourceManager.GetString("RehostFileFilter", resourceCulture);
            }
        }
        
        public static string RehostFileTitle {
            get {
                return ResourceManager.GetString("RehostFileTitle", resourceCulture);
            }
        }
        
        public static string RetrySearch {
            get {
                return ResourceManager.GetString("RetrySearch", resourceCulture);
            }
        }
        
        public static string RetrySearchHint {
            get {
                return ResourceManager.GetString("RetrySearchHint", resourceCulture);
            }
        }
        
        public static string SaveFingerprint {
            get {
                return ResourceManager.GetString("SaveFingerprint", resourceCulture);
            }
        }
        
        public static string SaveFingerprintButton {
            get {
                return ResourceManager.GetString("SaveFingerprintButton", resourceCulture);
            }
        }
        
        public static string SaveFingerPrintCommandHint {
            get {
                return ResourceManager.GetString("SaveFingerPrintCommandHint", resourceCulture);
            }
        }
        
        public static string SaveFingerPrintCommandName {
            get {
                return ResourceManager.GetString("SaveFingerPrintCommandName", resourceCulture);
            }
        }
        
        public static string SelectKeyCommandHint {
            get {
                return ResourceManager.GetString("SelectKeyCommandHint", resourceCulture);
            }
        }
        
        public static string SelectKeyCommandName {
            get {
                return ResourceManager.GetString("SelectKeyCommandName", resourceCulture);
            }
        }
        
        public static string SelectKeyForRehost {
            get {
                return ResourceManager.GetString("SelectKeyForRehost", resourceCulture);
            }
        }
        
        public static string SelectKeyForRehostComment {
            get {
                return ResourceManager.GetString("SelectKeyForRehostComment", resourceCulture);
            }
        }
        
        public static string RehostMethodChoiceTitle {
            get {
                return ResourceManager.GetString("RehostMethodChoiceTitle", resourceCulture);
            }
        }
        
        public static string RehostOnlineButton {
            get {
                return ResourceManager.GetString("RehostOnlineButton", resourceCulture);
            }
        }
        
        public static string RehostOfflineButton {
            get {
                return ResourceManager.GetString("RehostOfflineButton", resourceCulture);
            }
        }
        
        public static string RehostMethodHint {
            get {
                return ResourceManager.GetString("RehostMethodHint", resourceCulture);
            }
        }
        
        public static string SendComment {
            get {
                return ResourceManager.GetString("SendComment", resourceCulture);
            }
        }
        
        public static string ShortExpired {
            get {
                return ResourceManager.GetString("ShortExpired", resourceCulture);
            }
        }
        
        public static string ShortTrialLicence {
            get {
                return ResourceManager.GetString("ShortTrialLicence", resourceCulture);
            }
        }
        
        public static string ShortTrialLicenceEndsHint {
            get {
                return ResourceManager.GetString("ShortTrialLicenceEndsHint", resourceCulture);
            }
        }
        
        public static string TransferStep1CommandHint {
            get {
                return ResourceManager.GetString("TransferStep1CommandHint", resourceCulture);
            }
        }
        
        public static string TransferStep1OfflineHint {
            get {
                return ResourceManager.GetString("TransferStep1OfflineHint", resourceCulture);
            }
        }
        
        public static string TransferStep1CommandName {
            get {
                return ResourceManager.GetString("TransferStep1CommandName", resourceCulture);
            }
        }
        
        public static string TransferStep2CommandHint {
            get {
                return ResourceManager.GetString("TransferStep2CommandHint", resourceCulture);
            }
        }
        
        public static string TransferStep2CommandName {
            get {
                return ResourceManager.GetString("TransferStep2CommandName", resourceCulture);
            }
        }
        
        public static string TransferStep3CommandHint {
            get {
                return ResourceManager.GetString("TransferStep3CommandHint", resourceCulture);
            }
        }
        
        public static string TransferStep3CommandName {
            get {
                return ResourceManager.GetString("TransferStep3CommandName", resourceCulture);
            }
        }
        
        public static string TrialActivationEmail {
            get {
                return ResourceManager.GetString("TrialActivationEmail", resourceCulture);
            }
        }
        
        public static string TrialActivationError {
            get {
                return ResourceManager.GetString("TrialActivationError", resourceCulture);
            }
        }
        
        public static string TrialLicence {
            get {
                return ResourceManager.GetString("TrialLicence", resourceCulture);
            }
        }
        
        public static string TrialLicenceEnds {
            get {
                return ResourceManager.GetString("TrialLicenceEnds", resourceCulture);
            }
        }
        
        public static string TrialLicenceEndsHint {
            get {
                return ResourceManager.GetString("TrialLicenceEndsHint", resourceCulture);
            }
        }
        
        public static string TrialLicenceExpired {
            get {
                return ResourceManager.GetString("TrialLicenceExpired", resourceCulture);
            }
        }
        
        public static string TrialRequestComment {
            get {
                return ResourceManager.GetString("TrialRequestComment", resourceCulture);
            }
        }
        
        public static string TrialRequestHeader {
            get {
                return ResourceManager.GetString("TrialRequestHeader", resourceCulture);
            }
        }
        
        public static string Troubleshooting {
            get {
                return ResourceManager.GetString("Troubleshooting", resourceCulture);
            }
        }
        
        public static string V2cError {
            get {
                return ResourceManager.GetString("V2cError", resourceCulture);
            }
        }
        
        public static string V2cFileFilter {
            get {
                return ResourceManager.GetString("V2cFileFilter", resourceCulture);
            }
        }
        
        public static string V2cOk {
            get {
                return ResourceManager.GetString("V2cOk", resourceCulture);
            }
        }
        
        public static string FingerprintSavedOk {
            get {
                return ResourceManager.GetString("FingerprintSavedOk", resourceCulture);
            }
        }
        
        public static string V2cTitle {
            get {
                return ResourceManager.GetString("V2cTitle", resourceCulture);
            }
        }
        
        public static string UpdateCompleteTitle {
            get {
                return ResourceManager.GetString("UpdateCompleteTitle", resourceCulture);
            }
        }
        
        public static string UpdateFailedError {
            get {
                return ResourceManager.GetString("UpdateFailedError", resourceCulture);
            }
        }
        
        public static string UpdateFailedStatus {
            get {
                return ResourceManager.GetString("UpdateFailedStatus", resourceCulture);
            }
        }
        
        public static string UpdateFailedTitle {
            get {
                return ResourceManager.GetString("UpdateFailedTitle", resourceCulture);
            }
        }
        
        public static string UpdateLicenseButton {
            get {
                return ResourceManager.GetString("UpdateLicenseButton", resourceCulture);
            }
        }
        
        public static string ApplyUpdateButton {
            get {
                return ResourceManager.GetString("ApplyUpdateButton", resourceCulture);
            }
        }
        
        public static string UpdatesAvailable {
            get {
                return ResourceManager.GetString("UpdatesAvailable", resourceCulture);
            }
        }
        
        public static string UpdatingLicense {
            get {
                return ResourceManager.GetString("UpdatingLicense", resourceCulture);
            }
        }
        
        public static string UploadingToCloudPleaseWait {
            get {
                return ResourceManager.GetString("UploadingToCloudPleaseWait", resourceCulture);
            }
        }
        
        public static string ApplyingFromCloudPleaseWait {
            get {
                return ResourceManager.GetString("ApplyingFromCloudPleaseWait", resourceCulture);
            }
        }
        
        public static string ServerUrl {
            get {
                return ResourceManager.GetString("ServerUrl", resourceCulture);
            }
        }
        
        public static string EmailLabel {
            get {
                return ResourceManager.GetString("EmailLabel", resourceCulture);
            }
        }
        
        public static string ContactInformation {
            get {
                return ResourceManager.GetString("ContactInformation", resourceCulture);
            }
        }
        
        public static string EmailRequiredHint {
            get {
                return ResourceManager.GetString("EmailRequiredHint", resourceCulture);
            }
        }
        
        public static string Step3Title {
            get {
                return ResourceManager.GetString("Step3Title", resourceCulture);
            }
        }
        
        public static string Step3Hint {
            get {
                return ResourceManager.GetString("Step3Hint", resourceCulture);
            }
        }
        
        public static string AvailableLicensesTitle {
            get {
                return ResourceManager.GetString("AvailableLicensesTitle", resourceCulture);
            }
        }
        
        public static string NoLicensesMessage {
            get {
                return ResourceManager.GetString("NoLicensesMessage", resourceCulture);
            }
        }
        
        public static string FromText {
            get {
                return ResourceManager.GetString("FromText", resourceCulture);
            }
        }
        
        public static string ApplyFromCloudButton {
            get {
                return ResourceManager.GetString("ApplyFromCloudButton", resourceCulture);
            }
        }
        
        public static string OrSeparator {
            get {
                return ResourceManager.GetString("OrSeparator", resourceCulture);
            }
        }
        
        public static string ApplyFromFileButton {
            get {
                return ResourceManager.GetString("ApplyFromFileButton", resourceCulture);
            }
        }
        
        public static string ApplyFromFileHint {
            get {
                return ResourceManager.GetString("ApplyFromFileHint", resourceCulture);
            }
        }
        
        public static string BackupRestoredSuccess {
            get {
                return ResourceManager.GetString("BackupRestoredSuccess", resourceCulture);
            }
        }
        
        public static string BackupRestoreError {
            get {
                return ResourceManager.GetString("BackupRestoreError", resourceCulture);
            }
        }
        
        public static string LicenseAppliedSuccess {
            get {
                return ResourceManager.GetString("LicenseAppliedSuccess", resourceCulture);
            }
        }
        
        public static string LicenseApplyError {
            get {
                return ResourceManager.GetString("LicenseApplyError", resourceCulture);
            }
        }
        
        public static string LicenseAppliedFromCloud {
            get {
                return ResourceManager.GetString("LicenseAppliedFromCloud", resourceCulture);
            }
        }
        
        public static string LicenseUploadedToCloud {
            get {
                return ResourceManager.GetString("LicenseUploadedToCloud", resourceCulture);
            }
        }
    }
}
