/*
 * Describes one Unity linker step as read from a JSON settings file. Deserialize reads the whole
 * file and fills each property whose name matches a top-level key, case-sensitively, leaving the
 * other properties at their initial values.
 */
using System.IO;
using System.Text.Json;

namespace Unity.IL2CPP.BeeSettings
{
    public class BeeSettingsUnityLinker
    {
        public const string Filename = "unitylinker.beesettings.json";

        public bool Disabled { get; set; }
        public string OutputPath { get; set; }
        /// <summary>
        /// Starts empty so that omitting the key yields no inputs instead of null; a JSON null
        /// overrides this.
        /// </summary>
        public string[] InputAssemblies { get; set; } = new string[0];
        public string[] InputAssembliesDeps { get; set; } = new string[0];
        public string[] LinkerAssemblyWithDeps { get; set; } = new string[0];
        public string[] LinkXmlFiles { get; set; } = new string[0];
        public string[] Substitutions { get; set; } = new string[0];
        public string EngineModulesAssetFile { get; set; }
        public string EditorDataFile { get; set; }
        public string[] DescriptorDirectories { get; set; } = new string[0];
        public string ManagedCli { get; set; }
        public string ToolPath { get; set; }
        public string[] Arguments { get; set; } = new string[0];

        /// <summary>
        /// Throws if the file is missing or is not valid JSON for this shape.
        /// </summary>
        public static BeeSettingsUnityLinker Deserialize(string path) =>
            JsonSerializer.Deserialize<BeeSettingsUnityLinker>(File.ReadAllText(path));
    }
}
