using System;
using System.Diagnostics;
using System.Reflection;

namespace Core
{
    public static class VersionInfo
    {
        private static readonly string s_fullVersion;
        private static readonly string s_fullVersionWithPrivate;
        private static readonly int s_majorVersion;
        private static readonly int s_minorVersion;
        private static readonly int s_buildVersion;
        private static readonly int s_revisionVerion;

        /// <summary>
        /// Runs before the first use of any member; an exception here makes every later access fail
        /// with TypeInitializationException.
        /// </summary>
        static VersionInfo()
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            s_majorVersion = versionInfo.FileMajorPart;
            s_minorVersion = versionInfo.FileMinorPart;
            s_buildVersion = versionInfo.FileBuildPart;
            // The fourth part comes from FilePrivatePart.
            s_revisionVerion = versionInfo.FilePrivatePart;
            s_fullVersion = String.Format("{0}.{1}.{2}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart);
            s_fullVersionWithPrivate = String.Format("{0}.{1}.{2}.{3}", versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
        }

        public static int MajorVersion
        {
            get { return s_majorVersion; }
        }

        public static int MinorVersion
        {
            get { return s_minorVersion; }
        }

        public static int BuildVersion
        {
            get { return s_buildVersion; }
        }

        public static string FullVersion
        {
            get { return s_fullVersion; }
        }

        public static string FullVersionWithPrivate
        {
            get { return s_fullVersionWithPrivate; }
        }
    }
}
