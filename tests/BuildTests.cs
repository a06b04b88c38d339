/*
 * Runs the compiled build program as a child process inside a fresh temporary folder and checks
 * the build graph it prints. Each test writes settings JSON and empty placeholder files into that
 * folder and calls Run. It then picks actions out of the printed lines by name and compares their
 * string arrays after sorting, so the order in which paths are emitted does not matter. Dispose
 * deletes the folder and everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace BuildProgram.Tests
{
    public class BuildTests : IDisposable
    {
        /// <summary>
        /// These must equal the Filename constants of the BeeSettings classes, since settings are
        /// written under these names into the folder the program runs in.
        /// </summary>
        const string Linker = "unitylinker.beesettings.json";
        const string Il2Cpp = "il2cpp.beesettings.json";

        /// <summary>
        /// xUnit builds one instance per test, so each test starts in its own empty folder.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Paths are relative to the temp folder. Missing parent folders are created, and the files
        /// stay empty because only their existence matters here.
        /// </summary>
        void Write(params string[] files)
        {
            foreach (var file in files.Select(f => Path.Combine(_dir, f)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }
        }

        /// <summary>
        /// The anonymous object's PascalCase member names match the settings properties, and any
        /// member left out keeps its default when read back.
        /// </summary>
        void Settings(string filename, object settings) =>
            File.WriteAllText(Path.Combine(_dir, filename), JsonSerializer.Serialize(settings));

        // Runs the built program as a user does, in the build folder, and returns the graph it prints.
        string[] Run()
        {
            // The dotnet host runs buildprogram.dll from the test output folder, so the program
            // must be built next to the tests.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "buildprogram.dll"))
            {
                WorkingDirectory = _dir,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(start);
            // Output is read to the end before waiting for exit, so a full stdout pipe cannot
            // stall the child. Each nonempty line is one printed graph call.
            var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return lines;
        }

        /// <summary>
        /// Exactly one call must carry the given name, or Assert.Single fails. Calls without a name
        /// property, such as AddDependency, never match.
        /// </summary>
        static JsonElement Action(string[] graph, string name) =>
            Assert.Single(graph.Select(l => JsonDocument.Parse(l).RootElement), c => c.TryGetProperty("name", out var n) && n.GetString() == name);

        static string[] Sorted(JsonElement action, string property) =>
            action.GetProperty(property).EnumerateArray().Select(e => e.GetString()).OrderBy(s => s, StringComparer.Ordinal).ToArray();

        [Fact]
        public void LinkerOnAddsUnityLinkerActionWhoseOutputIl2CppTakes()
        {
            // Only the .xml files under the descriptor folder, at any depth and in any case, are
            // expected among the linker inputs; desc/c.txt is not.
            Write("desc/a.xml", "desc/sub/b.XML", "desc/c.txt");
            var linker = new
            {
                ManagedCli = "mono", ToolPath = "linker.exe", OutputPath = "out", Arguments = new[] { "--out=out" },
                InputAssemblies = new[] { "a.dll" }, InputAssembliesDeps = new[] { "dep.dll" }, LinkerAssemblyWithDeps = new[] { "linker.dll" },
                LinkXmlFiles = new[] { "link.xml" }, Substitutions = new[] { "subst.xml" },
                EngineModulesAssetFile = "modules.asset", EditorDataFile = "editor.json", DescriptorDirectories = new[] { "desc" }
            };
            Settings(Linker, linker);
            Settings(Il2Cpp, new { ToolPath = "il2cpp.exe" });

            var graph = Run();
            var action = Action(graph, "UnityLinker");
            // The inputs are every listed file plus the scanned descriptor files. The output
            // folder appears only as a target directory.
            Assert.Equal(new[] { "a.dll", "dep.dll", "desc/a.xml", "desc/sub/b.XML", "editor.json", "link.xml", "linker.dll", "modules.asset", "subst.xml" },
                Sorted(action, "inputs"));
            // ManagedCli and ToolPath are joined by a space. The second run shows that an empty
            // ManagedCli leaves ToolPath alone.
            Assert.Equal("mono linker.exe", action.GetProperty("executableString").GetString());
            Assert.Equal(new[] { "--out=out" }, Sorted(action, "arguments"));
            Assert.Equal(new[] { "out" }, Sorted(action, "targetDirectories"));
            // While out holds no file, the Il2Cpp action's only input is out/dummy.dll inside the
            // linker output folder.
            Assert.Equal(new[] { "out/dummy.dll" }, Sorted(Action(graph, "Il2Cpp"), "inputs"));

            Write("out/a.dll");
            // A with expression on an anonymous type copies every member and replaces only
            // ManagedCli.
            Settings(Linker, linker with { ManagedCli = "" });
            graph = Run();
            Assert.Equal("linker.exe", Action(graph, "UnityLinker").GetProperty("executableString").GetString());
            // Once out/a.dll exists, the real file replaces the placeholder as the Il2Cpp input.
            Assert.Equal(new[] { "out/a.dll" }, Sorted(Action(graph, "Il2Cpp"), "inputs"));
        }

        [Fact]
        public void LinkerOffCopiesEachInputAssemblyNotAlreadyInTheOutputFolder()
        {
            // The trailing slash and ./out/b.dll must both be normalized. The expected result
            // treats b.dll as already in out, so it gets no copy, and a.dll, though listed twice,
            // gets one copy.
            Settings(Linker, new { Disabled = true, OutputPath = "out/", InputAssemblies = new[] { "in/a.dll", "./out/b.dll" }, InputAssembliesDeps = new[] { "in/a.dll" } });

            var copy = Action(Run(), "Copy Unstripped Assembly");
            Assert.Equal(new[] { "out/a.dll" }, Sorted(copy, "targets"));
            Assert.Equal(new[] { "in/a.dll" }, Sorted(copy, "inputs"));
            // This expects the cp -f form that CopyTool returns on systems other than Windows.
            Assert.Equal("cp -f \"in/a.dll\" \"out/a.dll\"", copy.GetProperty("executableString").GetString());
        }

        [Fact]
        public void Il2CppCompilingGathersEachInputOnce()
        {
            // in/a.dll is reachable both directly and through the in folder, the .txt files must
            // be filtered out, and y.H checks that extension matching ignores case.
            Write("in/a.dll", "in/b.exe", "in/notes.txt", "lib/x.cpp", "lib/sub/y.H", "lib/z.txt", "ext/e.c", "extra.cpp", "gen/g.cpp");
            var il2cpp = new
            {
                ConvertToCpp = true, CompileCpp = true, ToolPath = "il2cpp.exe", OutputPath = "game.so", GeneratedCppDir = "gen",
                InputAssemblies = new[] { "in/a.dll" }, InputDirectories = new[] { "in" }, LibIl2Cpp = "lib", External = "ext",
                AdditionalCppFiles = new[] { "extra.cpp" }
            };
            Settings(Il2Cpp, il2cpp);

            var action = Action(Run(), "Il2Cpp");
            Assert.Equal(new[] { "game.so" }, Sorted(action, "targets"));
            Assert.Equal(new[] { "gen" }, Sorted(action, "targetDirectories"));
            // in/a.dll appears once, the in folder itself is an input, and gen/g.cpp is absent
            // while ConvertToCpp is true.
            Assert.Equal(new[] { "ext/e.c", "extra.cpp", "in", "in/a.dll", "in/b.exe", "lib/sub/y.H", "lib/x.cpp" }, Sorted(action, "inputs"));

            Settings(Il2Cpp, il2cpp with { ConvertToCpp = false });
            // With conversion off, gen stops being an output directory and its existing g.cpp
            // becomes an input.
            action = Action(Run(), "Il2Cpp");
            Assert.Empty(Sorted(action, "targetDirectories"));
            Assert.Contains("gen/g.cpp", Sorted(action, "inputs"));
        }

        [Fact]
        public void Il2CppNotCompilingCopiesAdditionalCppFilesIntoGeneratedCppDir()
        {
            // CompileCpp is left false, so the extra C++ file is copied into gen instead of
            // becoming an Il2Cpp input.
            Settings(Il2Cpp, new { ConvertToCpp = true, ToolPath = "il2cpp.exe", GeneratedCppDir = "gen", AdditionalCppFiles = new[] { "src/extra.cpp" } });

            var graph = Run();
            Assert.Empty(Sorted(Action(graph, "Il2Cpp"), "inputs"));
            var copy = Action(graph, "Copy Additional C++ File");
            Assert.Equal(new[] { "gen/extra.cpp" }, Sorted(copy, "targets"));
            Assert.Equal(new[] { "src/extra.cpp" }, Sorted(copy, "inputs"));
            // The copied file gets exactly one dependency, on gen. The line is compared verbatim,
            // so key order and escaping in the printed JSON matter.
            Assert.Equal("{\"call\":\"AddDependency\",\"target\":\"gen/extra.cpp\",\"dependency\":\"gen\"}", Assert.Single(graph, l => l.Contains("AddDependency")));
        }

        [Fact]
        public void AbsentOrDisabledSettingsAddNoAction()
        {
            // With no settings files present, the program prints nothing.
            Assert.Empty(Run());

            Settings(Il2Cpp, new { Disabled = true, ToolPath = "il2cpp.exe", GeneratedCppDir = "gen", AdditionalCppFiles = new[] { "extra.cpp" } });
            // A disabled Il2Cpp entry adds neither the action nor the copy, so the single printed
            // line is the file registration.
            Assert.Contains("RegisterFileInfluencingGraph", Assert.Single(Run()));
        }
    }
}
