/*
 * Stores the signed-in session and the licenses it received in one file under the user's
 * application data folder, encrypted with Windows DPAPI for the current user. DatosSesion is the
 * JSON shape. Leer decrypts and deserializes it, and Guardar serializes and encrypts it. Both go
 * through Dpapi with the same fixed entropy bytes, which must match for decryption to succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Licenciamiento
{
    // Una licencia guardada, tal como la devolvió el servidor: el texto y su firma. El plugin la vuelve a
    // comprobar él mismo con la clave pública cada vez que la usa.
    internal sealed class LicenciaGuardada
    {
        public string Licencia { get; set; }
        public string Firma { get; set; }
        /// <summary>
        /// Time of the last successful online check, compared with IntervaloComprobacion to decide
        /// when the next one is due.
        /// </summary>
        public DateTimeOffset UltimaComprobacion { get; set; }
    }

    /// <summary>
    /// Serialized as JSON under these property names; a property missing from an older file simply
    /// keeps its default value.
    /// </summary>
    internal sealed class DatosSesion
    {
        public string Email { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset AccessExpira { get; set; }
        /// <summary>
        /// Latest UTC time this machine has been seen at; a stored value well ahead of the current
        /// clock is taken as the clock having been set back.
        /// </summary>
        public DateTimeOffset UltimaHoraVista { get; set; }
        /// <summary>
        /// Keyed by product code, "pro" or "basico".
        /// </summary>
        public Dictionary<string, LicenciaGuardada> Licencias { get; set; } = new Dictionary<string, LicenciaGuardada>();

        /// <summary>
        /// A session counts as open while a refresh token exists, even if the access token has
        /// expired.
        /// </summary>
        public bool TieneSesion()
        {
            return !string.IsNullOrEmpty(RefreshToken);
        }
    }

    internal static class AlmacenSesion
    {
        private static readonly string Carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "pelteZa");

        private static readonly string Archivo = Path.Combine(Carpeta, "sesion.dat");

        /// <summary>
        /// Mixed into the DPAPI encryption; data encrypted with different entropy bytes cannot be
        /// decrypted here.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("MIRIZA-licencia-v1");

        /// <summary>
        /// Never throws: a missing file, a file from another account or PC, or corrupt JSON all
        /// give an empty session, which callers treat as signed out.
        /// </summary>
        public static DatosSesion Leer()
        {
            try
            {
                if (!File.Exists(Archivo))
                {
                    return new DatosSesion();
                }
                byte[] claro = Dpapi.Descifrar(File.ReadAllBytes(Archivo), Entropia);
                DatosSesion datos = JsonSerializer.Deserialize<DatosSesion>(claro) ?? new DatosSesion();
                // A JSON "Licencias": null overrides the initializer, so the dictionary is
                // recreated to spare callers a null check.
                if (datos.Licencias == null)
                {
                    datos.Licencias = new Dictionary<string, LicenciaGuardada>();
                }
                return datos;
            }
            catch
            {
                return new DatosSesion();
            }
        }

        public static void Guardar(DatosSesion datos)
        {
            Directory.CreateDirectory(Carpeta);
            byte[] cifrado = Dpapi.Cifrar(JsonSerializer.SerializeToUtf8Bytes(datos), Entropia);
            // Writing a temporary file and then moving it over the real one means an interrupted
            // write leaves the previous file in place instead of a truncated one.
            string temporal = Archivo + ".tmp";
            File.WriteAllBytes(temporal, cifrado);
            File.Move(temporal, Archivo, true);
        }
    }

    // Cifrado de Windows ligado a esta cuenta de Windows: el fichero de sesión no sirve copiado a otro PC
    // ni a otro usuario.
    internal static class Dpapi
    {
        /// <summary>
        /// DPAPI flag that forbids any prompt, so the call fails rather than asking the user.
        /// </summary>
        private const int SinInterfaz = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct Blob
        {
            public int Tamano;
            public IntPtr Datos;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref Blob entrada, string descripcion, ref Blob entropia,
            IntPtr reservado, IntPtr aviso, int opciones, out Blob salida);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref Blob entrada, IntPtr descripcion, ref Blob entropia,
            IntPtr reservado, IntPtr aviso, int opciones, out Blob salida);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memoria);

        public static byte[] Cifrar(byte[] datos, byte[] entropia)
        {
            return Ejecutar(datos, entropia, true);
        }

        public static byte[] Descifrar(byte[] datos, byte[] entropia)
        {
            return Ejecutar(datos, entropia, false);
        }

        /// <summary>
        /// Copies input and entropy into unmanaged memory, calls the chosen function and copies the
        /// output back. All three buffers are freed whatever the outcome, and the output, allocated
        /// by Windows, is released with LocalFree.
        /// </summary>
        private static byte[] Ejecutar(byte[] datos, byte[] entropia, bool cifrar)
        {
            Blob entrada = Copiar(datos);
            Blob entropiaBlob = Copiar(entropia);
            Blob salida = new Blob();
            try
            {
                bool ok = cifrar
                    ? CryptProtectData(ref entrada, "pelteZa", ref entropiaBlob, IntPtr.Zero, IntPtr.Zero, SinInterfaz, out salida)
                    : CryptUnprotectData(ref entrada, IntPtr.Zero, ref entropiaBlob, IntPtr.Zero, IntPtr.Zero, SinInterfaz, out salida);
                if (!ok)
                {
                    // Leer swallows this exception; Guardar lets it propagate.
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                byte[] resultado = new byte[salida.Tamano];
                Marshal.Copy(salida.Datos, resultado, 0, salida.Tamano);
                return resultado;
            }
            finally
            {
                Marshal.FreeHGlobal(entrada.Datos);
                Marshal.FreeHGlobal(entropiaBlob.Datos);
                if (salida.Datos != IntPtr.Zero)
                {
                    LocalFree(salida.Datos);
                }
            }
        }

        private static Blob Copiar(byte[] datos)
        {
            // Allocates at least one byte so an empty array still gets a real buffer, while Tamano
            // stays 0.
            Blob blob = new Blob { Tamano = datos.Length, Datos = Marshal.AllocHGlobal(Math.Max(1, datos.Length)) };
            Marshal.Copy(datos, 0, blob.Datos, datos.Length);
            return blob;
        }
    }
}
