// Stand-in for FiveM's server natives (CitizenFX.Core.Native.API): only the ones rf-license calls,
// answered by the runtime in Server.cs.
using System.IO;
using System.Linq;
using System.Text;

namespace CitizenFX.Core.Native
{
    public static class API
    {
        private static Server Main => Server.Main;

        public static string GetCurrentResourceName() => Main.Current?.Name ?? "";

        public static string GetConvar(string varName, string defaultValue) =>
            Main.Convars.TryGetValue(varName, out string value) ? value : defaultValue;

        public static int GetNumResources() => Main.Resources.Count;

        public static string GetResourceByFindIndex(int findIndex) =>
            findIndex >= 0 && findIndex < Main.Resources.Count ? Main.Resources[findIndex].Name : null;

        public static string GetResourceMetadata(string resourceName, string metadataKey, int index) =>
            Main.Find(resourceName)?.Meta(metadataKey).ElementAtOrDefault(index);

        public static string GetResourceState(string resourceName) => Main.Find(resourceName)?.State ?? "missing";

        public static bool StopResource(string resourceName) => Main.Stop(resourceName);

        public static string LoadResourceFile(string resourceName, string fileName)
        {
            Resource resource = Main.Find(resourceName);
            string file = resource == null ? null : Path.Combine(resource.Path, fileName);
            return file != null && File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null;
        }

        public static bool SaveResourceFile(string resourceName, string fileName, string data, int dataLength)
        {
            Resource resource = Main.Find(resourceName);
            if (resource == null)
            {
                return false;
            }
            // A negative dataLength writes an empty file here, whereas FiveM treats -1 as the
            // whole string.
            File.WriteAllBytes(Path.Combine(resource.Path, fileName), Encoding.UTF8.GetBytes(data).Take(dataLength).ToArray());
            return true;
        }
    }
}
