// Stand-in for Bee.Core's backend, the host build system that runs this build program. It is not rebuilt:
// each call prints everything it was given as one JSON object a line (the build graph), and runs nothing.
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using NiceIO;

namespace Bee.Core
{
    public class Backend
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static Backend Current { get; } = new Backend();

        public void RegisterFileInfluencingGraph(NPath[] files) =>
            Print(new { call = "RegisterFileInfluencingGraph", files = Strings(files) });

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string[] extensions) =>
            Print(new { call = "AddExtensionToBeScannedByHashInsteadOfTimeStamp", extensions });

        public void AddDependency(NPath target, NPath dependency) =>
            Print(new { call = "AddDependency", target = target.ToString(), dependency = dependency.ToString() });

        public void AddAction(string name, NPath[] targets, NPath[] inputs, string executableString, string[] arguments,
            bool useResponseFile = false, bool allowUnexpectedOutput = false, NPath[] targetDirectories = null, bool createTargetDirectories = false) =>
            Print(new
            {
                call = "AddAction", name, targets = Strings(targets), inputs = Strings(inputs), executableString, arguments,
                useResponseFile, allowUnexpectedOutput, targetDirectories = Strings(targetDirectories ?? new NPath[0]), createTargetDirectories
            });

        static string[] Strings(NPath[] paths) => paths.Select(p => p.ToString()).ToArray();

        static void Print(object call) => Console.WriteLine(JsonSerializer.Serialize(call, Options));
    }
}
