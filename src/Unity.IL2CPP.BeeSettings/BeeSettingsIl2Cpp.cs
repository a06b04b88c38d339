/*
 * Describes one IL2CPP conversion and compile step as read from a JSON settings file. Deserialize
 * reads the whole file, and System.Text.Json fills each property whose name matches a top-level
 * key exactly, case included.
 */
using System.IO;
using System.Text.Json;

namespace Unity.IL2CPP.BeeSettings
{
    public class BeeSettingsIl2Cpp
    {
        public const string Filename = "il2cpp.beesettings.json";

        public bool Disabled { get; set; }
        /// <summary>
        /// Array properties start empty, so a key missing from the JSON leaves an empty array
        /// rather than null. An explicit JSON null still stores null.
        /// </summary>
        public string[] InputAssemblies { get; set; } = new string[0];
        public string[] InputDirectories { get; set; } = new string[0];
        public string[] Il2CppAssemblyWithDeps { get; set; } = new string[0];
        public string[] ExtraTypesFiles { get; set; } = new string[0];
        public bool CompileCpp { get; set; }
        public string[] AdditionalCppFiles { get; set; } = new string[0];
        public string LibIl2Cpp { get; set; }
        public string External { get; set; }
        public bool ConvertToCpp { get; set; }
        public string GeneratedCppDir { get; set; }
        public string ManagedCli { get; set; }
        public string ToolPath { get; set; }
        public string[] Arguments { get; set; } = new string[0];
        public string OutputPath { get; set; }

        /// <summary>
        /// A missing file throws; a file holding just null returns null.
        /// </summary>
        public static BeeSettingsIl2Cpp Deserialize(string path) =>
            JsonSerializer.Deserialize<BeeSettingsIl2Cpp>(File.ReadAllText(path));
    }
}
