using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Licenciamiento
{
    /// <summary>
    /// La licencia viaja firmada con la clave privada que el servidor guarda en secreto. Aquí solo está
    /// la parte pública: este plugin puede comprobar la firma, pero no fabricar una licencia que el
    /// servidor acepte.
    /// </summary>
    internal static class VerificadorFirma
    {
        /// <summary>
        /// This is the PEM public key used when no other key is passed. It can only verify
        /// signatures, not create them.
        /// </summary>
        private const string ClavePublica = "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqB0RLnwzLBM4XI0imL+E5JCV6qjv\n" +
            "jEovmEa8yZ2r4MCzXGa7CJ2hCmvzAQnM/48ayjbiPzs/pyHcxj1h2symbw==\n" +
            "-----END PUBLIC KEY-----";

        /// <returns>Los datos de la licencia si la firma es válida; null si no lo es.</returns>
        public static DatosLicencia Leer(string licenciaBase64, string firmaBase64, string clavePublicaPem = null)
        {
            // Missing licence or signature text means there is no licence, not an error.
            if (string.IsNullOrEmpty(licenciaBase64) || string.IsNullOrEmpty(firmaBase64))
            {
                return null;
            }

            try
            {
                // Invalid Base64, an unreadable key, a bad signature, invalid JSON or a missing
                // field all end in the catch and return null. Callers cannot tell which one
                // happened.
                byte[] bytes = Convert.FromBase64String(licenciaBase64);
                byte[] firma = Convert.FromBase64String(firmaBase64);

                using (ECDsa clave = ECDsa.Create())
                {
                    clave.ImportFromPem(clavePublicaPem ?? ClavePublica);
                    // The signature is checked over the exact decoded bytes before any parsing, so
                    // fields are only read from content the server signed.
                    if (!clave.VerifyData(bytes, firma, HashAlgorithmName.SHA256))
                    {
                        return null;
                    }
                }

                // The same bytes that were verified are parsed, never a re-encoded copy.
                using (JsonDocument documento = JsonDocument.Parse(bytes))
                {
                    JsonElement raiz = documento.RootElement;
                    return new DatosLicencia
                    {
                        UserId = raiz.GetProperty("user_id").GetString(),
                        Email = raiz.GetProperty("email").GetString(),
                        Plan = raiz.GetProperty("plan").GetString(),
                        Producto = raiz.GetProperty("producto").GetString(),
                        Huella = raiz.GetProperty("huella").GetString(),
                        EmitidaEl = Fecha(raiz.GetProperty("emitida_el").GetString()),
                        ValidaHasta = Fecha(raiz.GetProperty("valida_hasta").GetString())
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        private static DateTimeOffset Fecha(string texto)
        {
            // A timestamp without an offset is taken as UTC. One with an explicit offset keeps
            // that offset. The invariant culture keeps parsing the same on any regional setting.
            return DateTimeOffset.Parse(texto, System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal);
        }
    }
}
