// Stand-in for the Microsoft.Graph 4.x drive-item model (DriveItem, Folder, File, ItemReference):
// the JSON of a OneDrive item, with the properties the callers read or set.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class DriveItem
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>Set when the item is a file.</summary>
        [JsonProperty("file")] public File File { get; set; }
        /// <summary>Set when the item is a folder.</summary>
        [JsonProperty("folder")] public Folder Folder { get; set; }
        [JsonProperty("parentReference")] public ItemReference ParentReference { get; set; }
        /// <summary>Other JSON members, sent and received as they are ("@microsoft.graph.conflictBehavior").</summary>
        [JsonExtensionData] public IDictionary<string, object> AdditionalData { get; set; }
    }

    /// <summary>The "folder" facet; its presence marks a folder.</summary>
    public class Folder
    {
    }

    /// <summary>The "file" facet; its presence marks a file.</summary>
    public class File
    {
    }

    public class ItemReference
    {
        [JsonProperty("id")] public string Id { get; set; }
        /// <summary>The parent's path, "/drive/root:/Pasta/Sub".</summary>
        [JsonProperty("path")] public string Path { get; set; }
    }
}
