using System;
using System.IO;
using System.Text.Json;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services
{
    /// <summary>
    /// Guarda la última configuración aceptada de cada diálogo, un archivo JSON por tipo de
    /// elemento en la carpeta de datos de la aplicación del usuario.
    /// </summary>
    public static class SettingsStore
    {
        private static string PathFor(string fileName) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RevitRebarColumns2025",
            fileName);

        public static ColumnRebarSettingsData Load() => Read<ColumnRebarSettingsData>("columnas.json");
        public static BeamRebarSettingsData LoadBeams() => Read<BeamRebarSettingsData>("vigas.json");
        public static FootingRebarSettingsData LoadFootings() => Read<FootingRebarSettingsData>("zapatas.json");
        public static WallRebarSettingsData LoadWalls() => Read<WallRebarSettingsData>("muros.json");

        public static void Save(ColumnRebarSettingsData data) => Write("columnas.json", data);
        public static void Save(BeamRebarSettingsData data) => Write("vigas.json", data);
        public static void Save(FootingRebarSettingsData data) => Write("zapatas.json", data);
        public static void Save(WallRebarSettingsData data) => Write("muros.json", data);

        /// <summary>
        /// Null when nothing was saved or the file cannot be read; fields missing from the file keep
        /// their defaults.
        /// </summary>
        private static T Read<T>(string fileName) where T : class
        {
            try
            {
                string path = PathFor(fileName);
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Write<T>(string fileName, T data)
        {
            try
            {
                string path = PathFor(fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception)
            {
                // Guardar la configuración es opcional: un fallo no impide el armado.
            }
        }
    }
}
