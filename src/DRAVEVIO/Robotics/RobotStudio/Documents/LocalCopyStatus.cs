/*
 * Outcomes of comparing a local document copy with its remote source, including when either side
 * is missing.
 */
namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
        public enum LocalCopyStatus
        {
            LocalCopyNotFound,
            RemoteDocumentNotFound,
            LocalCopyValid,
            LocalCopyOlder,
            LocalCopyNewer
        };
    }
