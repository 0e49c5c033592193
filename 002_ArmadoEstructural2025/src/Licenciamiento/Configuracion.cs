using System;

namespace Licenciamiento
{
    // Datos públicos del servidor de licencias: la clave pública sirve para comprobar licencias y la clave
    // anónima (publishable/anon) identifica el proyecto de inicio de sesión.
    internal static class Configuracion
    {
        public const string Marca = "pelteZa";
        /// <summary>
        /// Both sites and the key are placeholders that must be set for each deployment.
        /// </summary>
        public const string UrlWeb = "https://licencias.example";
        public const string UrlSupabase = "https://auth-licencias.example";
        public const string ClaveSupabase = "SUPABASE_PUBLISHABLE_KEY";

        // ECDSA P-256: el plugin sólo puede comprobar licencias, no falsificarlas.
        public const string ClavePublicaLicencia =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqB0RLnwzLBM4XI0imL+E5JCV6qjv\n" +
            "jEovmEa8yZ2r4MCzXGa7CJ2hCmvzAQnM/48ayjbiPzs/pyHcxj1h2symbw==\n" +
            "-----END PUBLIC KEY-----";

        // Cada cuánto se comprueba la licencia en línea con una sesión abierta.
        public static readonly TimeSpan IntervaloComprobacion = TimeSpan.FromHours(12);

        // Tras un fallo de red no se vuelve a intentar hasta pasado este tiempo (evita martillear el servidor).
        public static readonly TimeSpan EsperaTrasFallo = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Also bounds how long the cross-process mutex is held per request, which is below the 45
        /// s wait.
        /// </summary>
        public static readonly TimeSpan TiempoMaximoRed = TimeSpan.FromSeconds(15);
    }

    internal static class ProductoExtensiones
    {
        public static string Codigo(this Producto producto)
        {
            // Any value other than Pro maps to "basico". These codes are the keys for saved
            // licences and must match the server's product field.
            return producto == Producto.Pro ? "pro" : "basico";
        }
    }

    // Identificador estable del equipo: SHA-256 del MachineGuid de Windows con un sello de la aplicación, en
    // hexadecimal y minúsculas, para que la licencia se ligue a este PC.
    internal static class Huella
    {
        /// <summary>
        /// Computed once per process; the registry is read only on first use.
        /// </summary>
        private static readonly Lazy<string> valor = new Lazy<string>(Calcular);

        public static string Actual
        {
            get { return valor.Value; }
        }

        private static string Calcular()
        {
            string maquina = LeerMachineGuid();
            if (string.IsNullOrWhiteSpace(maquina))
            {
                // Fallback when MachineGuid cannot be read. Renaming the computer then changes the
                // fingerprint and invalidates its licence.
                maquina = "equipo:" + Environment.MachineName;
            }
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes("MIRIZA-equipo|" + maquina.Trim().ToLowerInvariant()))).ToLowerInvariant();
        }

        private static string LeerMachineGuid()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey raiz = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey clave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return clave?.GetValue("MachineGuid") as string;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
