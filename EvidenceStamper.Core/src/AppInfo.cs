/*
 * Holds the application's display name and the folder names used for its data, earlier data and
 * work.
 */
namespace EvidenceStamper.Core;

public static class AppInfo
{
    public const string DisplayName = "これを「甲」するアプリ";
    public const string DataFolderName = "EvidenceStamper";
    public const string PreviousDataFolderName = "EvidenceStamperX";
    public const string WorkFolderName = "EvidenceStamperX";
}
