/*
 * Makes synchronous HTTP calls to the sign-in server and the license server through one shared
 * HttpClient. Each public method builds a POST request and passes it to Enviar. Enviar returns a
 * Respuesta holding the status code and the parsed JSON body, or the SinConexion flag when no
 * response arrived. Callers read fields through Texto and Numero, which return null or 0 instead
 * of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Licenciamiento
{
    /// <summary>
    /// When SinConexion is true, Codigo stays 0 and Json is the default element.
    /// </summary>
    internal sealed class Respuesta
    {
        public int Codigo { get; set; }
        public System.Text.Json.JsonElement Json { get; set; }
        public bool SinConexion { get; set; }

        /// <summary>
        /// Null unless the body is a JSON object whose property is a string; for example, {"error":
        /// 5} gives null for "error".
        /// </summary>
        public string Texto(string propiedad)
        {
            System.Text.Json.JsonElement valor;
            return Json.ValueKind == System.Text.Json.JsonValueKind.Object
                && Json.TryGetProperty(propiedad, out valor)
                && valor.ValueKind == System.Text.Json.JsonValueKind.String
                    ? valor.GetString()
                    : null;
        }

        public long Numero(string propiedad)
        {
            System.Text.Json.JsonElement valor;
            return Json.ValueKind == System.Text.Json.JsonValueKind.Object
                && Json.TryGetProperty(propiedad, out valor)
                && valor.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? valor.GetInt64()
                    : 0L;
        }
    }

    internal static class ClienteWeb
    {
        /// <summary>
        /// Shared for the whole process. Its Timeout bounds every request, and an expired timeout
        /// ends up as SinConexion.
        /// </summary>
        private static readonly HttpClient Http = CrearCliente();

        private static HttpClient CrearCliente()
        {
            HttpClient cliente = new HttpClient { Timeout = Configuracion.TiempoMaximoRed };
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd("MIRIZA-RevitPlugin/1.0");
            return cliente;
        }

        public static Respuesta IniciarSesion(string email, string password)
        {
            return PedirToken("password", new { email = email, password = password });
        }

        public static Respuesta RenovarSesion(string refreshToken)
        {
            return PedirToken("refresh_token", new { refresh_token = refreshToken });
        }

        /// <summary>
        /// Best effort: without an access token no request is sent, and the response is ignored.
        /// </summary>
        public static void CerrarSesion(string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                return;
            }
            HttpRequestMessage peticion = new HttpRequestMessage(
                HttpMethod.Post, Configuracion.UrlSupabase + "/auth/v1/logout?scope=local");
            peticion.Headers.Add("apikey", Configuracion.ClaveSupabase);
            peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            Enviar(peticion);
        }

        public static Respuesta PedirLicencia(string accessToken, Producto producto)
        {
            HttpRequestMessage peticion = new HttpRequestMessage(
                HttpMethod.Post, Configuracion.UrlWeb + "/api/licencia");
            // A null token becomes an empty bearer value, so the request is still sent and the
            // server's status decides the outcome.
            peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? "");
            // Ties the request to this PC's fingerprint and to the product code, which the signed
            // reply must repeat to be accepted.
            peticion.Content = ComoJson(new
            {
                huella = Huella.Actual,
                equipo = Environment.MachineName,
                producto = producto.Codigo(),
            });
            return Enviar(peticion);
        }

        private static Respuesta PedirToken(string tipo, object cuerpo)
        {
            HttpRequestMessage peticion = new HttpRequestMessage(
                HttpMethod.Post, Configuracion.UrlSupabase + "/auth/v1/token?grant_type=" + tipo);
            peticion.Headers.Add("apikey", Configuracion.ClaveSupabase);
            peticion.Content = ComoJson(cuerpo);
            return Enviar(peticion);
        }

        private static StringContent ComoJson(object cuerpo)
        {
            return new StringContent(System.Text.Json.JsonSerializer.Serialize(cuerpo), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// HTTP error statuses are not exceptions here: every response comes back with its code,
        /// and only transport failures, timeouts and cancellations become SinConexion.
        /// </summary>
        private static Respuesta Enviar(HttpRequestMessage peticion)
        {
            try
            {
                using (peticion)
                using (HttpResponseMessage respuesta = Http.Send(peticion))
                {
                    string texto;
                    using (StreamReader lector = new StreamReader(respuesta.Content.ReadAsStream()))
                    {
                        texto = lector.ReadToEnd();
                    }
                    // Stays the default element, of kind Undefined, when the body is empty or not
                    // JSON, so Texto and Numero fall back to null and 0.
                    System.Text.Json.JsonElement json = new System.Text.Json.JsonElement();
                    try
                    {
                        using (System.Text.Json.JsonDocument documento = System.Text.Json.JsonDocument.Parse(texto))
                        {
                            // Cloned because the JsonDocument is disposed when the using block
                            // ends, after which its RootElement can no longer be read.
                            json = documento.RootElement.Clone();
                        }
                    }
                    catch (System.Text.Json.JsonException)
                    {
                    }
                    return new Respuesta { Codigo = (int)respuesta.StatusCode, Json = json };
                }
            }
            catch (HttpRequestException)
            {
                return new Respuesta { SinConexion = true };
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                return new Respuesta { SinConexion = true };
            }
            catch (OperationCanceledException)
            {
                return new Respuesta { SinConexion = true };
            }
        }
    }
}
