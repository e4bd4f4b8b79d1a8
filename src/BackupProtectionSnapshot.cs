/*
 * Carries one backup-protection reading: overall state, File History, Windows Backup and
 * cloud-copy activity, counts of cloud known folders, backup products and failing drives, and a
 * limitation note.
 */
namespace Lordalix.PcDiagnostics.Engine
{
    internal sealed class BackupProtectionSnapshot
    {
        public bool Readable;
        public BackupProtectionState State;
        public BackupActivityState FileHistory;
        public BackupActivityState WindowsBackup;
        public CloudCopyState CloudCopy;
        public int CloudKnownFolders;
        public int BackupSoftwareProducts;
        public int FailingDrives;
        public string Limitation;

        /// <summary>
        /// Builds an unreadable snapshot with every state set to Unknown and all counts left at
        /// zero, passing the limitation text through BackupProtectionCollector.Limit.
        /// </summary>
        public static BackupProtectionSnapshot Gap(string limitation)
        {
            return new BackupProtectionSnapshot
            {
                Readable = false,
                State = BackupProtectionState.Unknown,
                FileHistory = BackupActivityState.Unknown,
                WindowsBackup = BackupActivityState.Unknown,
                CloudCopy = CloudCopyState.Unknown,
                Limitation = BackupProtectionCollector.Limit(limitation)
            };
        }
    }
}
