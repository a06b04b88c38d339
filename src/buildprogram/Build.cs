/*
 * Adds actions to the Bee build graph for an optional UnityLinker step followed by an optional
 * IL2CPP step, each driven by a settings file in the current directory. Main handles a step only
 * if its settings file exists; it registers that file with the backend and then deserializes it.
 * The linker branch returns the paths it expects in its output directory, and Main passes them to
 * the IL2CPP action as extra inputs, so the linker branch has to run first. Files inside
 * directories are expanded into explicit input lists because each action's dependencies are
 * declared file by file.
 */
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.BeeSettings;

class Build
{
    static void Main()
    {
        // Stays empty when there is no linker settings file, so the IL2CPP action then gets no
        // linker files as inputs.
        NPath[] linkerOutputFiles = new NPath[0];
        var unitylinkerbeesettings = NPath.CurrentDirectory.Combine(BeeSettingsUnityLinker.Filename);
        if (unitylinkerbeesettings.Exists())
        {
            // The settings decide which actions exist, so the settings file is registered with the
            // backend as a file that influences the graph.
            Bee.Core.Backend.Current.RegisterFileInfluencingGraph(new[] {unitylinkerbeesettings});
            var settings = BeeSettingsUnityLinker.Deserialize(unitylinkerbeesettings.ToString());
            // A disabled linker still places the unstripped input assemblies in the output
            // directory through copy actions, so IL2CPP finds them in the same place.
            if (!settings.Disabled)
                linkerOutputFiles = UnityLinker.AddAction(settings);
            else
                linkerOutputFiles = UnityLinker.AddCopyActions(settings);
        }

        var il2cppbeesettings = NPath.CurrentDirectory.Combine(BeeSettingsIl2Cpp.Filename);
        if (il2cppbeesettings.Exists())
        {
            Bee.Core.Backend.Current.RegisterFileInfluencingGraph(new[] {il2cppbeesettings});
            var settings = BeeSettingsIl2Cpp.Deserialize(il2cppbeesettings.ToString());
            // A disabled IL2CPP settings file adds no action at all.
            if (!settings.Disabled)
                Il2Cpp.AddAction(settings, linkerOutputFiles);
        }
    }

    /// <summary>
    /// Output files are only known after an action runs, but this runs while the graph is built. It
    /// returns what the directory holds now, or a single placeholder path when the directory is
    /// empty or missing. For example, an empty "out" with "dummy.dll" gives ["out/dummy.dll"].
    /// </summary>
    static NPath[] GuessTargetDirectoryContentsFor(NPath path, NPath ifEmptyUse)
    {
        var existingContents = path.FilesIfExists();
        if (existingContents.Length > 0)
            return existingContents;
        return new[] { path.Combine(ifEmptyUse) };
    }

    public static class UnityLinker
    {
        public static NPath[] AddAction(BeeSettingsUnityLinker settings)
        {
            var outputDir = settings.OutputPath.ToNPath();

            var inputFiles = new List<string>();
            inputFiles.AddRange(settings.InputAssemblies);
            inputFiles.AddRange(settings.InputAssembliesDeps);
            inputFiles.AddRange(settings.LinkerAssemblyWithDeps);
            inputFiles.AddRange(settings.LinkXmlFiles);
            inputFiles.AddRange(settings.Substitutions);
            // These single-file inputs are optional and are skipped when null or empty.
            if (!string.IsNullOrEmpty(settings.EngineModulesAssetFile))
                inputFiles.Add(settings.EngineModulesAssetFile);
            if (!string.IsNullOrEmpty(settings.EditorDataFile))
                inputFiles.Add(settings.EditorDataFile);


            //resolve the descriptor directories to all the input files
            foreach (var directory in settings.DescriptorDirectories.Select(s => s.ToNPath()))
            foreach (var file in directory.Contents(true).Where(f => f.Extension.ToLower() == "xml"))
                inputFiles.Add(file.ToString());

            // When ManagedCli is set, the tool path is prefixed by ManagedCli and a space, so the
            // tool runs through that host.
            string executeCommand;
            if (string.IsNullOrEmpty(settings.ManagedCli))
            {
                executeCommand = settings.ToolPath;
            }
            else
            {
                executeCommand = settings.ManagedCli + " " + settings.ToolPath;
            }


            // The action declares no output files of its own. The output directory is given as a
            // target directory and is not created by the action.
            Bee.Core.Backend.Current.AddAction("UnityLinker",
                new NPath[] {}, //if we don't specify we don't directly write anything, our outputs will be influenced by our inputs
                inputFiles.Select(a => a.ToNPath()).ToArray(),
                executeCommand,
                settings.Arguments,
                useResponseFile: true,
                allowUnexpectedOutput: false,
                targetDirectories: new[] {outputDir},
                createTargetDirectories: false);
            
            // Depends on the contents of outputDir at graph-build time, so the list can be stale
            // until the next build.
            return GuessTargetDirectoryContentsFor(outputDir, "dummy.dll");
        }

        public static NPath[] AddCopyActions(BeeSettingsUnityLinker settings)
        {
            var outputDir = settings.OutputPath.ToNPath();
            List<NPath> outfiles = new List<NPath>();
            // Union drops assemblies that appear in both lists, so each one gets at most one copy
            // action.
            foreach (var inputAssembly in settings.InputAssemblies.Union(settings.InputAssembliesDeps).Select(a => a.ToNPath()))
            {
                // Assemblies already in the output directory are not copied and are not returned,
                // so the result holds only the copy targets.
                if (inputAssembly.Parent != outputDir)
                {
                    var target = outputDir.Combine(inputAssembly.FileName);
                    outfiles.Add(target);
                    Bee.Core.Backend.Current.AddAction("Copy Unstripped Assembly", new []{target}, new []{inputAssembly},
                        Bee.Core.CopyTool.ExecutableStringForCopyOf(target, inputAssembly),
                        new string[0],
                        allowUnexpectedOutput: true);
                }
            }
            return outfiles.ToArray();
        }
    }

    public static class Il2Cpp
    {
        public static void AddAction(BeeSettingsIl2Cpp settings, NPath[] linkerOutputFiles)
        {
            // .txt inputs are compared by content hash rather than by timestamp.
            Bee.Core.Backend.Current.AddExtensionToBeScannedByHashInsteadOfTimeStamp(new [] {"txt"});

            List<NPath> inputFiles = new List<NPath>();
            foreach (string file in settings.InputAssemblies)
                inputFiles.Add(file);
            foreach (NPath inputDirectory in settings.InputDirectories.Select(d => d.ToNPath()))
            {
                // The directory itself is an input alongside its .dll and .exe files. The file
                // scan is not recursive.
                inputFiles.Add(inputDirectory);
                foreach (NPath file in inputDirectory.Files().Where(f => f.HasExtension("dll", "exe")))
                    inputFiles.Add(file);
            }

            //linkeroutputfiles are not strictly necessary, but when our inputs change, they will also change,
            //so we know that when the il2cpp step runs, that files in the folder are there.  We use directory globbing
            //on the output so we need to set up the dependency, or else occasionally we will get a globbing done too soon
            //and we'll build with an incomplete set of files.
            inputFiles.AddRange(linkerOutputFiles);

            foreach (string file in settings.Il2CppAssemblyWithDeps)
                inputFiles.Add(file.ToNPath());

            inputFiles.AddRange(settings.ExtraTypesFiles.Select(f => f.ToNPath()));
            if (settings.CompileCpp)
                inputFiles.AddRange(settings.AdditionalCppFiles.Select(f => f.ToNPath()));

            // The LibIl2Cpp and External trees are scanned recursively, and every .cpp, .c and .h
            // file becomes an input.
            List<NPath> configDirectories = new List<NPath>();
            if (!string.IsNullOrEmpty(settings.LibIl2Cpp))
                configDirectories.Add(settings.LibIl2Cpp);
            if (!string.IsNullOrEmpty(settings.External))
                configDirectories.Add(settings.External);
            foreach (NPath p in configDirectories)
                foreach (NPath file in p.Contents(true).Where(f => f.Extension.ToLower() == "cpp" || f.Extension.ToLower() == "c" || f.Extension.ToLower() == "h"))
                    inputFiles.Add(file);

            // When compiling without converting, the C++ generated earlier is an input to the
            // compile.
            if (!settings.ConvertToCpp && settings.CompileCpp)
                foreach (NPath file in settings.GeneratedCppDir.ToNPath().Files(new[] {"cpp", "c", "h"}))
                    inputFiles.Add(file);

            string executeCommand;
            if (string.IsNullOrEmpty(settings.ManagedCli))
            {
                executeCommand = settings.ToolPath;
            }
            else
            {
                executeCommand = settings.ManagedCli + " " + settings.ToolPath;
            }

            // The output path is declared only when compiling. GeneratedCppDir is a target
            // directory only when converting. Distinct removes paths added twice, for example a
            // file listed explicitly that also sits in an input directory.
            Bee.Core.Backend.Current.AddAction("Il2Cpp",
                settings.CompileCpp ? new[] {new NPath(settings.OutputPath)} : new NPath[0],
                inputFiles.Distinct().ToArray(),
                executeCommand,
                settings.Arguments,
                useResponseFile: true,
                allowUnexpectedOutput: true,
                targetDirectories:
                    settings.ConvertToCpp ? new[]{(NPath)settings.GeneratedCppDir} : new NPath[0],
                createTargetDirectories: true);

            // Without compilation, the additional C++ files are copied next to the generated C++
            // instead, so a later step picks them up.
            if (!settings.CompileCpp)
            {
                var generatedCppDir = settings.GeneratedCppDir.ToNPath();
                foreach (var cppfile in settings.AdditionalCppFiles.Select(f => f.ToNPath()))
                {
                    // Only the file name is kept, so two additional files with the same name in
                    // different folders map to the same target.
                    var target = generatedCppDir.Combine(cppfile.FileName);
                    Bee.Core.Backend.Current.AddAction("Copy Additional C++ File", new[] {target},
                        new[] {cppfile},
                        Bee.Core.CopyTool.ExecutableStringForCopyOf(target, cppfile),
                        new string[0],
                        allowUnexpectedOutput: true);
                    //we need to add this dependency since the cppfiles are consumed via globbing later
                    Bee.Core.Backend.Current.AddDependency(target, settings.GeneratedCppDir);
                }

            }
        }
    }
}
