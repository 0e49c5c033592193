/*
 * Stores preferences as key=value lines in a file under the user's application-data folder. Get
 * reads the whole file on every call. Set reads the file, replaces one entry and rewrites every
 * line. Any exception makes Get return null and Set do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// Preferencias del usuario guardadas como líneas "clave=valor" en su carpeta de datos.
    /// Cualquier error de lectura o escritura se ignora.
    /// </summary>
    internal static class UserSettings
    {
        public const string UnitKey = "unidad";
        public const string DiameterFormatKey = "diametro";
        public const string StressUnitKey = "esfuerzo";

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ArmadoEstructural2025", "preferencias.txt");

        public static string Get(string key)
        {
            try
            {
                return ReadAll().TryGetValue(key, out var value) ? value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Set(string key, string value)
        {
            try
            {
                var values = ReadAll();
                values[key] = value;

                // The folder is created before the first write because WriteAllLines does not
                // create missing directories.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

                var lines = new List<string>();
                foreach (var pair in values)
                    lines.Add(pair.Key + "=" + pair.Value);

                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception)
            {
            }
        }

        private static Dictionary<string, string> ReadAll()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(FilePath))
                return values;

            foreach (var line in File.ReadAllLines(FilePath))
            {
                // Splitting into at most two parts keeps any '=' that appears inside the value.
                // Lines with no '=' are dropped, both sides are trimmed, and a repeated key keeps
                // its last value.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                    values[parts[0].Trim()] = parts[1].Trim();
            }

            return values;
        }
    }
}
