/*
 * Holds build metadata in writable static fields and derives from it a branch classification
 * (live, staging or dev) and formatted version strings. Text embeds the output of Version().
 */
using System;


namespace PrilaRia.Common
{
    public static class BuildInfo
    {
        public static string COMMIT = "_COMMIT_";
        public static string TIME = "_TIME_";
        public static string BRANCH = "_BRANCH_";
        public static string BRANCH_OR_MASTER
        {
            get
            {
                // An unchanged BRANCH value is reported as "master"; IsDev treats both values the
                // same way.
                if (BRANCH == "_BRANCH_")
                {
                    return "master";
                }

                return BRANCH;
            }
        }
        public static string ID = "_ID_";
        public static string JOB_NAME = "_JOB_NAME_";
        public static int VERSION = 27;
        public static int RELEASE_MAJOR = 1;
        public static int RELEASE_MINOR = 5;
        public static int RELEASE_PATCH = 0;
        public static string RELEASE_ADDITION = "ea";
        public static bool IS_BUILD_SERVER = false;

        public static bool IsLive()
        {
            return BRANCH == "live";
        }

        public static bool IsDev()
        {
            return (BRANCH == "master" || BRANCH == "_BRANCH_");
        }

        public static bool IsStaging()
        {
            return (BRANCH == "staging");
        }

        public static bool IsDevOrElse()
        {
            // Any branch that is neither live nor staging counts here. For example, "feature-x"
            // passes this check even though IsDev returns false for it.
            return (!(IsLive() || IsStaging()));
        }

        public static int IdAsInt()
        {
            int id = 0;
            // A non-numeric ID, including the initial "_ID_", yields 0.
            if (int.TryParse(ID, out id))
            {
                return id;
            }

            return 0;
        }

        public static string Text()
        {
            // The placeholder order differs from the argument order. The output shows Version()
            // first, then branch, commit, time, job name and ID, with VERSION (27) in parentheses.
            return string.Format(
                "{6}/{0} / {1} @ {2} # {5}/{3} ({4})",
                BRANCH, COMMIT, TIME, ID, VERSION, JOB_NAME, Version());
        }

        public static string Version()
        {
            // RELEASE_ADDITION is appended with no separator, so the defaults give "1.5.0ea".
            return string.Format(
                "{0}.{1}.{2}{3}",
                RELEASE_MAJOR, RELEASE_MINOR, RELEASE_PATCH, RELEASE_ADDITION);
        }
    }
}
