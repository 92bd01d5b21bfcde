using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace IDEA.TestExecutive.App.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [DebuggerNonUserCode]
    public class Resource
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resource()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan is null)
                {
                    resourceMan = new ResourceManager("IDEA.TestExecutive.App.Properties.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        public static string About => ResourceManager.GetString("About", resourceCulture);
        public static string AboutWarning => ResourceManager.GetString("AboutWarning", resourceCulture);
        public static string AcceptOrReject => ResourceManager.GetString("AcceptOrReject", resourceCulture);
        public static string AccessLevels => ResourceManager.GetString("AccessLevels", resourceCulture);
        public static string AppColor => ResourceManager.GetString("AppColor", resourceCulture);
        public static string Assemblies => ResourceManager.GetString("Assemblies", resourceCulture);
        public static string AutoBackup => ResourceManager.GetString("AutoBackup", resourceCulture);
        public static string AutoBackupDescription => ResourceManager.GetString("AutoBackupDescription", resourceCulture);
        public static string AutoBackupDirectory => ResourceManager.GetString("AutoBackupDirectory", resourceCulture);
        public static string AutoBackupMonths => ResourceManager.GetString("AutoBackupMonths", resourceCulture);
        public static string AutoBackupShort => ResourceManager.GetString("AutoBackupShort", resourceCulture);
        public static string AutoBackupSQLDumpPath => ResourceManager.GetString("AutoBackupSQLDumpPath", resourceCulture);
        public static string AutoBackupSQLExePath => ResourceManager.GetString("AutoBackupSQLExePath", resourceCulture);
        public static string AutoScroll => ResourceManager.GetString("AutoScroll", resourceCulture);
        public static string BarcodeChangingModel => ResourceManager.GetString("BarcodeChangingModel", resourceCulture);
        public static string BarcodeInvalid => ResourceManager.GetString("BarcodeInvalid", resourceCulture);
        public static string Baudrate => ResourceManager.GetString("Baudrate", resourceCulture);
        public static string Cancel => ResourceManager.GetString("Cancel", resourceCulture);
        public static string ChangePassword => ResourceManager.GetString("ChangePassword", resourceCulture);
        public static string ChangeScriptKanban => ResourceManager.GetString("ChangeScriptKanban", resourceCulture);
        public static string ChangeScriptPN => ResourceManager.GetString("ChangeScriptPN", resourceCulture);
        public static string ChromaFX => ResourceManager.GetString("ChromaFX", resourceCulture);
        public static string ChromaFXMode => ResourceManager.GetString("ChromaFXMode", resourceCulture);
        public static string Clear => ResourceManager.GetString("Clear", resourceCulture);
        public static string ClearLog => ResourceManager.GetString("ClearLog", resourceCulture);
        public static string Close => ResourceManager.GetString("Close", resourceCulture);
        public static string COMPort => ResourceManager.GetString("COMPort", resourceCulture);
        public static string ConfirmPassword => ResourceManager.GetString("ConfirmPassword", resourceCulture);
        public static string CreateLogWindow => ResourceManager.GetString("CreateLogWindow", resourceCulture);
        public static string CreateUser => ResourceManager.GetString("CreateUser", resourceCulture);
        public static string DarkMode => ResourceManager.GetString("DarkMode", resourceCulture);
        public static string DebugScript => ResourceManager.GetString("DebugScript", resourceCulture);
        public static string DeleteUser => ResourceManager.GetString("DeleteUser", resourceCulture);
        public static string DesignAndEngineering => ResourceManager.GetString("DesignAndEngineering", resourceCulture);
        public static string Device => ResourceManager.GetString("Device", resourceCulture);
        public static string DeviceCount => ResourceManager.GetString("DeviceCount", resourceCulture);
        public static string Devices => ResourceManager.GetString("Devices", resourceCulture);
        public static string Efficiency => ResourceManager.GetString("Efficiency", resourceCulture);
        public static string Enabled => ResourceManager.GetString("Enabled", resourceCulture);
        public static string End => ResourceManager.GetString("End", resourceCulture);
        public static string EraseLocalStatsMessage => ResourceManager.GetString("EraseLocalStatsMessage", resourceCulture);
        public static string EraseLocalStatsTitle => ResourceManager.GetString("EraseLocalStatsTitle", resourceCulture);
        public static string Explorer => ResourceManager.GetString("Explorer", resourceCulture);
        public static string Fail => ResourceManager.GetString("Fail", resourceCulture);
        public static string FontFamily => ResourceManager.GetString("FontFamily", resourceCulture);
        public static string FontFamilySize => ResourceManager.GetString("FontFamilySize", resourceCulture);
        public static string FontSize => ResourceManager.GetString("FontSize", resourceCulture);
        public static string GammaCorrection => ResourceManager.GetString("GammaCorrection", resourceCulture);
        public static string HeightIn => ResourceManager.GetString("HeightIn", resourceCulture);
        public static string iDEACopyright => ResourceManager.GetString("iDEACopyright", resourceCulture);
        public static string Index => ResourceManager.GetString("Index", resourceCulture);
        public static string Inputs => ResourceManager.GetString("Inputs", resourceCulture);
        public static string InvalidPassword => ResourceManager.GetString("InvalidPassword", resourceCulture);
        public static string InvalidState => ResourceManager.GetString("InvalidState", resourceCulture);
        public static string IPAddress => ResourceManager.GetString("IPAddress", resourceCulture);
        public static string Key => ResourceManager.GetString("Key", resourceCulture);
        public static string Language => ResourceManager.GetString("Language", resourceCulture);
        public static string Load => ResourceManager.GetString("Load", resourceCulture);
        public static string Logout => ResourceManager.GetString("Logout", resourceCulture);
        public static string LogWindowActive => ResourceManager.GetString("LogWindowActive", resourceCulture);
        public static string Margins => ResourceManager.GetString("Margins", resourceCulture);
        public static string MessageCenter => ResourceManager.GetString("MessageCenter", resourceCulture);
        public static string MinLevel => ResourceManager.GetString("MinLevel", resourceCulture);
        public static string Mode => ResourceManager.GetString("Mode", resourceCulture);
        public static string Name => ResourceManager.GetString("Name", resourceCulture);
        public static string NoBarcode => ResourceManager.GetString("NoBarcode", resourceCulture);
        public static string NoDevicesAvailable => ResourceManager.GetString("NoDevicesAvailable", resourceCulture);
        public static string NoMethod => ResourceManager.GetString("NoMethod", resourceCulture);
        public static string NoResultsAvailable => ResourceManager.GetString("NoResultsAvailable", resourceCulture);
        public static string NoState => ResourceManager.GetString("NoState", resourceCulture);
        public static string OpenLogFolder => ResourceManager.GetString("OpenLogFolder", resourceCulture);
        public static string Output => ResourceManager.GetString("Output", resourceCulture);
        public static string Outputs => ResourceManager.GetString("Outputs", resourceCulture);
        public static string PanelActiveMessage => ResourceManager.GetString("PanelActiveMessage", resourceCulture);
        public static string PanelActiveTitle => ResourceManager.GetString("PanelActiveTitle", resourceCulture);
        public static string PanelBoundaryFormat => ResourceManager.GetString("PanelBoundaryFormat", resourceCulture);
        public static string PanelCanceled => ResourceManager.GetString("PanelCanceled", resourceCulture);
        public static string PanelCloseMessage => ResourceManager.GetString("PanelCloseMessage", resourceCulture);
        public static string PanelCompleted => ResourceManager.GetString("PanelCompleted", resourceCulture);
        public static string PanelCompletedFormat => ResourceManager.GetString("PanelCompletedFormat", resourceCulture);
        public static string PanelContinueSelected => ResourceManager.GetString("PanelContinueSelected", resourceCulture);
        public static string PanelCountHint => ResourceManager.GetString("PanelCountHint", resourceCulture);
        public static string PanelDebugFormat => ResourceManager.GetString("PanelDebugFormat", resourceCulture);
        public static string PanelDebugOptions => ResourceManager.GetString("PanelDebugOptions", resourceCulture);
        public static string PanelDebugOptionsHint => ResourceManager.GetString("PanelDebugOptionsHint", resourceCulture);
        public static string PanelDebugSelected => ResourceManager.GetString("PanelDebugSelected", resourceCulture);
        public static string PanelDebugTitle => ResourceManager.GetString("PanelDebugTitle", resourceCulture);
        public static string PanelDuration => ResourceManager.GetString("PanelDuration", resourceCulture);
        public static string PanelEndedFormat => ResourceManager.GetString("PanelEndedFormat", resourceCulture);
        public static string PanelEnterState => ResourceManager.GetString("PanelEnterState", resourceCulture);
        public static string PanelExecutionError => ResourceManager.GetString("PanelExecutionError", resourceCulture);
        public static string PanelExecutionFormat => ResourceManager.GetString("PanelExecutionFormat", resourceCulture);
        public static string PanelExitState => ResourceManager.GetString("PanelExitState", resourceCulture);
        public static string PanelFailed => ResourceManager.GetString("PanelFailed", resourceCulture);
        public static string PanelGroupFormat => ResourceManager.GetString("PanelGroupFormat", resourceCulture);
        public static string PanelIdle => ResourceManager.GetString("PanelIdle", resourceCulture);
        public static string PanelIncompleteMessage => ResourceManager.GetString("PanelIncompleteMessage", resourceCulture);
        public static string PanelIncompleteTitle => ResourceManager.GetString("PanelIncompleteTitle", resourceCulture);
        public static string PanelNestStatusFormat => ResourceManager.GetString("PanelNestStatusFormat", resourceCulture);
        public static string PanelNextFormat => ResourceManager.GetString("PanelNextFormat", resourceCulture);
        public static string PanelNo => ResourceManager.GetString("PanelNo", resourceCulture);
        public static string PanelNoSerial => ResourceManager.GetString("PanelNoSerial", resourceCulture);
        public static string PanelPassed => ResourceManager.GetString("PanelPassed", resourceCulture);
        public static string PanelPause => ResourceManager.GetString("PanelPause", resourceCulture);
        public static string PanelPaused => ResourceManager.GetString("PanelPaused", resourceCulture);
        public static string PanelPending => ResourceManager.GetString("PanelPending", resourceCulture);
        public static string PanelPreviousFormat => ResourceManager.GetString("PanelPreviousFormat", resourceCulture);
        public static string PanelRecover => ResourceManager.GetString("PanelRecover", resourceCulture);
        public static string PanelRecoverHint => ResourceManager.GetString("PanelRecoverHint", resourceCulture);
        public static string PanelRecoveryError => ResourceManager.GetString("PanelRecoveryError", resourceCulture);
        public static string PanelReportMessage => ResourceManager.GetString("PanelReportMessage", resourceCulture);
        public static string PanelReportTitle => ResourceManager.GetString("PanelReportTitle", resourceCulture);
        public static string PanelResultsTitle => ResourceManager.GetString("PanelResultsTitle", resourceCulture);
        public static string PanelRun => ResourceManager.GetString("PanelRun", resourceCulture);
        public static string PanelRunHint => ResourceManager.GetString("PanelRunHint", resourceCulture);
        public static string PanelRunning => ResourceManager.GetString("PanelRunning", resourceCulture);
        public static string PanelSelectedBreakpointHint => ResourceManager.GetString("PanelSelectedBreakpointHint", resourceCulture);
        public static string PanelSelectedDebugScope => ResourceManager.GetString("PanelSelectedDebugScope", resourceCulture);
        public static string PanelSerial => ResourceManager.GetString("PanelSerial", resourceCulture);
        public static string PanelSharedResults => ResourceManager.GetString("PanelSharedResults", resourceCulture);
        public static string PanelSharedStates => ResourceManager.GetString("PanelSharedStates", resourceCulture);
        public static string PanelStartedFormat => ResourceManager.GetString("PanelStartedFormat", resourceCulture);
        public static string PanelStartResume => ResourceManager.GetString("PanelStartResume", resourceCulture);
        public static string PanelStateFormat => ResourceManager.GetString("PanelStateFormat", resourceCulture);
        public static string PanelStatus => ResourceManager.GetString("PanelStatus", resourceCulture);
        public static string PanelStop => ResourceManager.GetString("PanelStop", resourceCulture);
        public static string PanelToggleDebugger => ResourceManager.GetString("PanelToggleDebugger", resourceCulture);
        public static string PanelToggleHint => ResourceManager.GetString("PanelToggleHint", resourceCulture);
        public static string PanelUnit => ResourceManager.GetString("PanelUnit", resourceCulture);
        public static string PanelUnitCount => ResourceManager.GetString("PanelUnitCount", resourceCulture);
        public static string PanelUnitFormat => ResourceManager.GetString("PanelUnitFormat", resourceCulture);
        public static string PanelUnitResults => ResourceManager.GetString("PanelUnitResults", resourceCulture);
        public static string PanelUnits => ResourceManager.GetString("PanelUnits", resourceCulture);
        public static string PanelUnknown => ResourceManager.GetString("PanelUnknown", resourceCulture);
        public static string PanelUnresolvedTitle => ResourceManager.GetString("PanelUnresolvedTitle", resourceCulture);
        public static string PanelYes => ResourceManager.GetString("PanelYes", resourceCulture);
        public static string PaperDimensions => ResourceManager.GetString("PaperDimensions", resourceCulture);
        public static string Parsers => ResourceManager.GetString("Parsers", resourceCulture);
        public static string Pass => ResourceManager.GetString("Pass", resourceCulture);
        public static string Password => ResourceManager.GetString("Password", resourceCulture);
        public static string Port => ResourceManager.GetString("Port", resourceCulture);
        public static string Printer => ResourceManager.GetString("Printer", resourceCulture);
        public static string PrinterMode => ResourceManager.GetString("PrinterMode", resourceCulture);
        public static string PrintTestPage => ResourceManager.GetString("PrintTestPage", resourceCulture);
        public static string ProductionLine => ResourceManager.GetString("ProductionLine", resourceCulture);
        public static string Ready => ResourceManager.GetString("Ready", resourceCulture);
        public static string ReadingAtNest => ResourceManager.GetString("ReadingAtNest", resourceCulture);
        public static string RegexPattern => ResourceManager.GetString("RegexPattern", resourceCulture);
        public static string Regions => ResourceManager.GetString("Regions", resourceCulture);
        public static string ReinitSM => ResourceManager.GetString("ReinitSM", resourceCulture);
        public static string Results => ResourceManager.GetString("Results", resourceCulture);
        public static string RunScript => ResourceManager.GetString("RunScript", resourceCulture);
        public static string SaveChanges => ResourceManager.GetString("SaveChanges", resourceCulture);
        public static string ScanEnabled => ResourceManager.GetString("ScanEnabled", resourceCulture);
        public static string Scanners => ResourceManager.GetString("Scanners", resourceCulture);
        public static string Scanning => ResourceManager.GetString("Scanning", resourceCulture);
        public static string Search => ResourceManager.GetString("Search", resourceCulture);
        public static string SecurityLevel => ResourceManager.GetString("SecurityLevel", resourceCulture);
        public static string SerialNumber => ResourceManager.GetString("SerialNumber", resourceCulture);
        public static string SharedExecutionResults => ResourceManager.GetString("SharedExecutionResults", resourceCulture);
        public static string ShowingVirtualNestResults => ResourceManager.GetString("ShowingVirtualNestResults", resourceCulture);
        public static string ShowMainScript => ResourceManager.GetString("ShowMainScript", resourceCulture);
        public static string SidebarLessInfo => ResourceManager.GetString("SidebarLessInfo", resourceCulture);
        public static string SidebarMoreInfo => ResourceManager.GetString("SidebarMoreInfo", resourceCulture);
        public static string Start => ResourceManager.GetString("Start", resourceCulture);
        public static string State => ResourceManager.GetString("State", resourceCulture);
        public static string Statistics => ResourceManager.GetString("Statistics", resourceCulture);
        public static string StatusFAIL => ResourceManager.GetString("StatusFAIL", resourceCulture);
        public static string StatusPASS => ResourceManager.GetString("StatusPASS", resourceCulture);
        public static string StatusPaused => ResourceManager.GetString("StatusPaused", resourceCulture);
        public static string StatusTest => ResourceManager.GetString("StatusTest", resourceCulture);
        public static string StepInto => ResourceManager.GetString("StepInto", resourceCulture);
        public static string StepOut => ResourceManager.GetString("StepOut", resourceCulture);
        public static string StepOver => ResourceManager.GetString("StepOver", resourceCulture);
        public static string StopDebugging => ResourceManager.GetString("StopDebugging", resourceCulture);
        public static string Tester => ResourceManager.GetString("Tester", resourceCulture);
        public static string TestManagerNest => ResourceManager.GetString("TestManagerNest", resourceCulture);
        public static string Tests => ResourceManager.GetString("Tests", resourceCulture);
        public static string Theme => ResourceManager.GetString("Theme", resourceCulture);
        public static string TimeBetweenReads => ResourceManager.GetString("TimeBetweenReads", resourceCulture);
        public static string ToggleSwitchNo => ResourceManager.GetString("ToggleSwitchNo", resourceCulture);
        public static string ToggleSwitchOFF => ResourceManager.GetString("ToggleSwitchOFF", resourceCulture);
        public static string ToggleSwitchON => ResourceManager.GetString("ToggleSwitchON", resourceCulture);
        public static string ToggleSwitchYes => ResourceManager.GetString("ToggleSwitchYes", resourceCulture);
        public static string ToolbarEditScript => ResourceManager.GetString("ToolbarEditScript", resourceCulture);
        public static string ToolbarLoadScript => ResourceManager.GetString("ToolbarLoadScript", resourceCulture);
        public static string ToolbarLogin => ResourceManager.GetString("ToolbarLogin", resourceCulture);
        public static string ToolbarMaintenance => ResourceManager.GetString("ToolbarMaintenance", resourceCulture);
        public static string ToolbarScriptEditor => ResourceManager.GetString("ToolbarScriptEditor", resourceCulture);
        public static string ToolbarSettings => ResourceManager.GetString("ToolbarSettings", resourceCulture);
        public static string ToolbarVisionEditor => ResourceManager.GetString("ToolbarVisionEditor", resourceCulture);
        public static string TypePassword => ResourceManager.GetString("TypePassword", resourceCulture);
        public static string UnitsNG => ResourceManager.GetString("UnitsNG", resourceCulture);
        public static string UnitsOK => ResourceManager.GetString("UnitsOK", resourceCulture);
        public static string Uptime => ResourceManager.GetString("Uptime", resourceCulture);
        public static string User => ResourceManager.GetString("User", resourceCulture);
        public static string Users => ResourceManager.GetString("Users", resourceCulture);
        public static string WidthIn => ResourceManager.GetString("WidthIn", resourceCulture);
    }
}
