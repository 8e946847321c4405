/*
 * Assigns a fixed numeric identifier to each named permission, so other code can test for a
 * permission by comparing numbers. Every member is a compile-time long constant with no logic, so
 * the class holds no state and needs no call order. Values run from 1 to 89 almost in sequence,
 * skipping 12, with one value apart at 128.
 */
namespace Pelrevio.Core.Helpers;

public static class PermissionConstants
{
    /// <summary>
    /// Because these are const fields, callers compile the literal value into their own code, so a
    /// changed number here only takes effect in assemblies rebuilt against it. All values are
    /// distinct, and any new entry must keep them so, or two permissions would become
    /// indistinguishable.
    /// </summary>
    public const long UserAdd = 1;
    public const long UserEdit = 2;
    public const long UserDisable = 3;
    public const long ClientAdd = 4;
    public const long ClientEdit = 5;
    public const long ClientDisable = 6;
    public const long ClientViewList = 7;
    public const long ClientAssignUser = 8;
    public const long PasswordAdd = 9;
    public const long PasswordEdit = 10;
    public const long PasswordArchive = 11;
    public const long PasswordView = 13;
    public const long PermissionView = 14;
    public const long PermissionAdd = 15;
    public const long PermissionEdit = 16;
    public const long PermissionDelete = 17;
    public const long OrganizationEdit = 18;
    public const long OrganizationAdmin = 19;
    public const long ReportPasswordStrength = 20;
    public const long ReportPasswordUnchanged = 21;
    /// <summary>
    /// Holds 22 while ReportPasswordUnchanged above holds 21, so the two similarly named reports
    /// are separate permissions and cannot be swapped.
    /// </summary>
    public const long ReportUnchangedPassword = 22;
    public const long ReportPasswordInputted = 23;
    public const long ReportPasswordExported = 24;
    public const long ReportPasswordHistory = 25;
    public const long ReportAuditLog = 26;
    public const long ReportLogin = 28;
    public const long ReportAuditHistoryUser = 29;
    public const long ReportAuditHistoryUserUnique = 30;
    /// <summary>
    /// Takes 27, the number skipped between ReportAuditLog at 26 and ReportLogin at 28, so
    /// declaration order does not follow numeric order.
    /// </summary>
    public const long Manager =  27;
    public const long ExportData =  31;
    public const long ImportData =  32;
    public const long ClientRestrictedAccess =  33;
    public const long AdOnly =  34;
    public const long PasswordClearFlags = 35;
    public const long FolderAddEdit =  36;
    public const long ClientAdministrator =  37;
    public const long Share =  38;
    public const long ChangeUserAdUsername =  39;
    public const long ChangeUserAdPassword =  40;
    public const long ChangeSelfAdPassword =  41;
    public const long PsaSync =  42;
    public const long Branding =  43;
    public const long PaymentDetails =  44;
    public const long Invoices =  45;
    public const long CancelAccount =  46;
    public const long ManageLockouts =  47;
    public const long ManageAccessRequests =  48;
    public const long DownloadMarketing =  49;
    public const long AdSync =  50;
    public const long ClientDefaultAccess =  51;
    public const long CredentialTypeAddEdit =  52;
    public const long ToolsAccess =  53;
    public const long ToolsOrderSystem =  54;
    public const long BlinkUserReset =  55;
    public const long SiteAdministrator =  56;
    public const long VaultAccess =  57;
    public const long PluginAccess =  58;
    public const long FileAddEdit =  59;
    public const long FileView =  60;
    public const long FileDelete =  61;
    public const long FileFolderAddEdit =  62;
    public const long FileFolderDelete =  63;
    public const long DigidocsView =  64;
    public const long DigidocsAddEdit =  65;
    public const long DigidocsDelete =  66;
    public const long SiteAdministratorDeluxe =  67;
    public const long SiteUserAdd =  68;
    public const long SiteUserEdit =  69;
    public const long SiteUserDisable =  70;
    public const long SecurityGroupManage =  71;
    public const long SecurityGroupView =  72;
    public const long DocumentAddEdit =  73;
    public const long DocumentView =  74;
    public const long DocumentDelete =  75;
    public const long SslAddEdit =  76;
    public const long SslView =  77;
    public const long SslDelete =  78;
    public const long SslViewLogs =  79;
    public const long DomainAddEdit =  80;
    public const long DomainView =  81;
    public const long DomainDelete =  82;
    public const long DomainViewLogs =  83;
    public const long RmmActions =  84;
    public const long TemplateAddEdit =  85;
    public const long TemplateDelete =  86;
    public const long PermissionFeatureRequestAccess =  87;
    public const long ManageApis =  88;
    public const long PublishItem =  89;

    /// <summary>
    /// Sits well above the run that ends at 89, and 90 through 127 are not assigned here, so a new
    /// constant's value cannot be found by counting from the last line.
    /// </summary>
    public const long PasswordTotpAddRemove = 128;
}
