// Stand-in for Bee.Core's CopyTool, part of the host build system: gives the command line that copies a file on this machine.
using System;
using NiceIO;

namespace Bee.Core
{
    public static class CopyTool
    {
        public static string ExecutableStringForCopyOf(NPath target, NPath source) =>
            OperatingSystem.IsWindows() ? $"cmd /c copy /Y \"{source}\" \"{target}\"" : $"cp -f \"{source}\" \"{target}\"";
    }
}
