/*
 * Static build identifiers that the entry point prints at startup.
 */
using System;

namespace PTLAgent
{
    class Version
    {
        public Version()
        {
        }

        public static string VVersion = "v0.0.0";
        public static string VCommit = "27abfc3e";
        public static string VDate = "27.11.2020 08:25:27";
    }
}
