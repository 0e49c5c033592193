/*
 * Decides whether a product may be used by combining a signed license stored on disk with online
 * checks against the license server. Comprobar reads the session and guards against a clock that
 * has been set back. It trusts a locally valid license until an online check is due. Otherwise it
 * renews tokens and asks the server through ComprobarEnLinea, Renovar and ProcesarLicencia, which
 * store the new license or end the session. Operations that change the session file run inside
 * ConCerrojo, a named mutex shared across processes. An in-memory map of the last attempt per
 * product throttles online checks within this process.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Licenciamiento
{
    /// <summary>
    /// In Verificar, Valida lets the command run, NecesitaSesion opens the login window, and the
    /// other three end in a message and a refusal.
    /// </summary>
    internal enum TipoResultado { Valida, NecesitaSesion, Rechazada, SinConexion, Error }

    internal sealed class Resultado
    {
        public TipoResultado Tipo { get; private set; }
        public string Mensaje { get; private set; }
        /// <summary>
        /// Reason code sent by the server with a refusal; only Rechazada sets it.
        /// </summary>
        public string Motivo { get; private set; }

        /// <summary>
        /// A message on a valid result, such as the offline fallback, is informational, and
        /// Verificar does not show it.
        /// </summary>
        public static Resultado Valida(string mensaje = null)
        {
            return new Resultado { Tipo = TipoResultado.Valida, Mensaje = mensaje };
        }

        public static Resultado NecesitaSesion(string mensaje)
        {
            return new Resultado { Tipo = TipoResultado.NecesitaSesion, Mensaje = mensaje };
        }

        public static Resultado Rechazada(string motivo, string mensaje)
        {
            return new Resultado { Tipo = TipoResultado.Rechazada, Motivo = motivo, Mensaje = mensaje };
        }

        public static Resultado SinConexion()
        {
            return new Resultado
            {
                Tipo = TipoResultado.SinConexion,
                Mensaje = "No hay conexión a internet. Conéctate para verificar tu licencia.",
            };
        }

        public static Resultado Error(string mensaje)
        {
            return new Resultado { Tipo = TipoResultado.Error, Mensaje = mensaje };
        }
    }

    /// <summary>
    /// Licencia is filled only when the stored license still passes the local checks.
    /// </summary>
    internal sealed class EstadoCuenta
    {
        public bool TieneSesion { get; set; }
        public string Email { get; set; }
        public DatosLicencia Licencia { get; set; }
        public DateTimeOffset? UltimaComprobacion { get; set; }
    }

    internal static class Licencia
    {
        // Comprueba la licencia y, si no es válida, muestra sobre Revit la ventana de inicio de sesión o el
        // mensaje correspondiente.
        public static bool Verificar(Producto producto, IntPtr ventanaRevit)
        {
            Resultado resultado;
            try
            {
                // Any exception from disk, network or signature checking becomes an Error result,
                // so the method always reaches a decision.
                resultado = Comprobar(producto, false);
            }
            catch (Exception excepcion)
            {
                resultado = Resultado.Error("Error al verificar la licencia: " + excepcion.Message);
            }
            if (resultado.Tipo == TipoResultado.Valida)
            {
                return true;
            }
            if (resultado.Tipo == TipoResultado.NecesitaSesion)
            {
                // The login window's own result decides whether the command goes ahead.
                return VentanaLogin.Mostrar(producto, ventanaRevit, resultado.Mensaje);
            }
            VentanaMensaje.Mostrar(ventanaRevit, resultado);
            return false;
        }

        // Comprobación de fondo al abrir Revit, sin ventanas: fuerza la comprobación en línea y guarda su resultado.
        public static void ComprobarAlIniciar(Producto producto)
        {
            // Runs on a thread-pool thread and swallows every failure. When a session exists it
            // also records an attempt, so later Verificar calls in this process follow the 12-hour
            // rule instead of checking online on first use.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Comprobar(producto, true);
                }
                catch
                {
                }
            });
        }

        public static void MostrarCuenta(Producto producto, IntPtr ventanaRevit)
        {
            VentanaCuenta.Mostrar(producto, ventanaRevit);
        }

        internal static Resultado Comprobar(Producto producto, bool forzar)
        {
            return ConCerrojo(() =>
            {
                DateTimeOffset ahora = DateTimeOffset.UtcNow;
                DatosSesion sesion = AlmacenSesion.Leer();

                // Si la última hora vista queda más de 2 horas por delante de la actual, el reloj del equipo se ha
                // atrasado: la licencia guardada no se da por válida.
                bool relojAdelantado = sesion.UltimaHoraVista - ahora > TimeSpan.FromHours(2);
                // UltimaHoraVista only moves forward, and at most once an hour, and it is written
                // to disk only while signed in. For example, with a stored 10:00, a time of 10:40
                // changes nothing and 11:30 updates it. A stored 18:00 at 15:00 is 3 h ahead, so
                // the clock counts as set back and the marker stays.
                if (!relojAdelantado && ahora - sesion.UltimaHoraVista > TimeSpan.FromHours(1))
                {
                    sesion.UltimaHoraVista = ahora;
                    if (sesion.TieneSesion())
                    {
                        AlmacenSesion.Guardar(sesion);
                    }
                }

                LicenciaGuardada guardada;
                sesion.Licencias.TryGetValue(producto.Codigo(), out guardada);
                // A clock set back disqualifies the stored license even when its own dates still
                // look valid.
                bool locales = !relojAdelantado && LicenciaLocalValida(guardada, producto, ahora);

                if (locales && !forzar && !TocaComprobar(producto, guardada, ahora))
                {
                    return Resultado.Valida();
                }
                // Reached when there is no usable local license, a check is due or forzar is set.
                if (!sesion.TieneSesion())
                {
                    return Resultado.NecesitaSesion(null);
                }

                Resultado enLinea = ComprobarEnLinea(sesion, producto);
                // Recorded whatever the outcome, so a failed check also starts the 30-minute wait
                // in TocaComprobar.
                RegistrarIntento(producto, ahora);

                // Offline with a good local license still counts as valid. Offline with no local
                // license and a normal clock returns the SinConexion result unchanged.
                if (enLinea.Tipo == TipoResultado.SinConexion && locales)
                {
                    return Resultado.Valida("No hay conexión a internet: se usa la licencia guardada en este computador.");
                }
                if (enLinea.Tipo == TipoResultado.SinConexion && relojAdelantado)
                {
                    return Resultado.Error("La fecha u hora de tu computador no es correcta. Corrígela o conéctate a internet.");
                }
                return enLinea;
            });
        }

        internal static Resultado IniciarSesion(Producto producto, string email, string password)
        {
            return ConCerrojo(() =>
            {
                Respuesta acceso = ClienteWeb.IniciarSesion(email, password);
                if (acceso.SinConexion)
                {
                    return Resultado.SinConexion();
                }
                if (acceso.Codigo != 200)
                {
                    return Resultado.Error(MensajeErrorLogin(acceso));
                }

                DatosSesion anterior = AlmacenSesion.Leer();
                // Replaces the stored session entirely, keeping only UltimaHoraVista so the clock
                // guard survives a new sign-in; licenses saved for other products are dropped.
                DatosSesion sesion = new DatosSesion { Email = email, UltimaHoraVista = anterior.UltimaHoraVista };
                GuardarTokens(sesion, acceso);
                // Saved before the license request, so the user stays signed in even if that
                // request fails.
                AlmacenSesion.Guardar(sesion);

                Resultado resultado = ProcesarLicencia(sesion, producto, ClienteWeb.PedirLicencia(sesion.AccessToken, producto));
                RegistrarIntento(producto, DateTimeOffset.UtcNow);
                return resultado;
            });
        }

        internal static void CerrarSesion()
        {
            ConCerrojo(() =>
            {
                DatosSesion sesion = AlmacenSesion.Leer();
                // Local tokens and licenses are cleared even when the server call fails or there
                // is no connection.
                ClienteWeb.CerrarSesion(sesion.AccessToken);
                TerminarSesion(sesion);
                return Resultado.Valida();
            });
        }

        /// <summary>
        /// Takes no mutex and makes no network call, so it only reflects what is currently on disk.
        /// </summary>
        internal static EstadoCuenta LeerEstado(Producto producto)
        {
            DatosSesion sesion = AlmacenSesion.Leer();
            EstadoCuenta estado = new EstadoCuenta { TieneSesion = sesion.TieneSesion(), Email = sesion.Email };
            LicenciaGuardada guardada;
            if (sesion.Licencias.TryGetValue(producto.Codigo(), out guardada))
            {
                estado.UltimaComprobacion = guardada.UltimaComprobacion;
                DatosLicencia datos = VerificadorFirma.Leer(guardada.Licencia, guardada.Firma, null);
                if (LicenciaLocalValida(guardada, producto, DateTimeOffset.UtcNow))
                {
                    estado.Licencia = datos;
                }
            }
            return estado;
        }

        // La licencia guardada sólo vale si está bien firmada, es para este producto, para este equipo, no ha caducado
        // y no viene del futuro (último recurso si el reloj no iba bien).
        private static bool LicenciaLocalValida(LicenciaGuardada guardada, Producto producto, DateTimeOffset ahora)
        {
            if (guardada == null)
            {
                return false;
            }
            DatosLicencia datos = VerificadorFirma.Leer(guardada.Licencia, guardada.Firma, null);
            // EmitidaEl may be up to 2 h ahead of the local clock. At 12:00 local time, a license
            // issued at 13:30 passes and one issued at 14:30 fails.
            return datos != null
                && datos.Producto == producto.Codigo()
                && datos.Huella == Huella.Actual
                && datos.ValidaHasta > ahora
                && datos.EmitidaEl < ahora + TimeSpan.FromHours(2);
        }

        // Con la licencia guardada válida: se comprueba en línea la primera vez en esta sesión de Revit y después
        // cuando la última comprobación tiene más de 12 h, sin reintentar antes de 30 min desde el último intento.
        private static bool TocaComprobar(Producto producto, LicenciaGuardada guardada, DateTimeOffset ahora)
        {
            DateTimeOffset ultimo;
            lock (cerrojoMemoria)
            {
                // No entry means this process has made no online attempt for the product yet.
                if (!ultimoIntento.TryGetValue(producto, out ultimo))
                {
                    return true;
                }
            }
            // guardada is non-null here, because Comprobar only calls this method once the local
            // license has passed its checks.
            if (ahora - guardada.UltimaComprobacion < Configuracion.IntervaloComprobacion)
            {
                return false;
            }
            // For example, with the last successful check 13 h ago and the last attempt 10 min
            // ago, this stays false until that attempt is 30 min old.
            return ahora - ultimo >= Configuracion.EsperaTrasFallo;
        }

        private static void RegistrarIntento(Producto producto, DateTimeOffset cuando)
        {
            lock (cerrojoMemoria)
            {
                ultimoIntento[producto] = cuando;
            }
        }

        // Sesión abierta: renueva el token si está a punto de caducar, pide la licencia y, si el servidor responde
        // 401, lo intenta una vez más con uno recién renovado.
        private static Resultado ComprobarEnLinea(DatosSesion sesion, Producto producto)
        {
            // Renews ahead of time: with the current time 12:00, a token expiring at 12:01 is
            // renewed and one expiring at 12:05 is not.
            if (string.IsNullOrEmpty(sesion.AccessToken) || sesion.AccessExpira <= DateTimeOffset.UtcNow.AddMinutes(2))
            {
                Resultado fallo = Renovar(sesion);
                if (fallo != null)
                {
                    return fallo;
                }
            }
            Respuesta respuesta = ClienteWeb.PedirLicencia(sesion.AccessToken, producto);
            // A 401 gets one renewal and one retry; a second 401 reaches ProcesarLicencia, which
            // ends the session.
            if (respuesta.Codigo == 401)
            {
                Resultado fallo = Renovar(sesion);
                if (fallo != null)
                {
                    return fallo;
                }
                respuesta = ClienteWeb.PedirLicencia(sesion.AccessToken, producto);
            }
            return ProcesarLicencia(sesion, producto, respuesta);
        }

        /// <summary>
        /// Returns null on success, after saving the new tokens; any other value is the result to
        /// pass back.
        /// </summary>
        private static Resultado Renovar(DatosSesion sesion)
        {
            Respuesta renovado = ClienteWeb.RenovarSesion(sesion.RefreshToken);
            if (renovado.SinConexion)
            {
                return Resultado.SinConexion();
            }
            if (renovado.Codigo == 200)
            {
                GuardarTokens(sesion, renovado);
                AlmacenSesion.Guardar(sesion);
                return null;
            }
            // A 400 or 401 ends the session and asks for a new sign-in, while 429, 5xx and other
            // codes keep the session and report a temporary error.
            if (renovado.Codigo >= 400 && renovado.Codigo < 500 && renovado.Codigo != 429)
            {
                TerminarSesion(sesion);
                return Resultado.NecesitaSesion("Tu sesión ha caducado. Vuelve a iniciar sesión.");
            }
            return Resultado.Error("El servidor de inicio de sesión no responde. Inténtalo en unos minutos.");
        }

        private static Resultado ProcesarLicencia(DatosSesion sesion, Producto producto, Respuesta respuesta)
        {
            if (respuesta.SinConexion)
            {
                return Resultado.SinConexion();
            }
            if (respuesta.Codigo == 200)
            {
                string licencia = respuesta.Texto("licencia");
                string firma = respuesta.Texto("firma");
                // A 200 reply is stored only once its signature, fingerprint and product code all
                // check out; otherwise this method saves nothing.
                DatosLicencia datos = VerificadorFirma.Leer(licencia, firma, null);
                if (datos == null
                    || datos.Huella != Huella.Actual
                    || datos.Producto != producto.Codigo())
                {
                    return Resultado.Error("La respuesta del servidor de licencias no es válida.");
                }
                sesion.Licencias[producto.Codigo()] = new LicenciaGuardada
                {
                    Licencia = licencia,
                    Firma = firma,
                    UltimaComprobacion = DateTimeOffset.UtcNow,
                };
                // When present, the email inside the signed license replaces the one typed at
                // sign-in.
                if (!string.IsNullOrEmpty(datos.Email))
                {
                    sesion.Email = datos.Email;
                }
                AlmacenSesion.Guardar(sesion);
                return Resultado.Valida();
            }
            if (respuesta.Codigo == 401)
            {
                TerminarSesion(sesion);
                return Resultado.NecesitaSesion("Tu sesión ha caducado. Vuelve a iniciar sesión.");
            }
            if (respuesta.Codigo == 403)
            {
                // Drops only this product's stored license; the session and other products'
                // licenses remain.
                sesion.Licencias.Remove(producto.Codigo());
                AlmacenSesion.Guardar(sesion);
                return Resultado.Rechazada(
                    respuesta.Texto("motivo"),
                    respuesta.Texto("mensaje") ?? "No tienes permiso para usar este plugin.");
            }
            return Resultado.Error(
                respuesta.Texto("mensaje") ?? "El servidor de licencias no respondió correctamente. Inténtalo en unos minutos.");
        }

        private static void GuardarTokens(DatosSesion sesion, Respuesta respuesta)
        {
            sesion.AccessToken = respuesta.Texto("access_token");
            sesion.RefreshToken = respuesta.Texto("refresh_token");
            long segundos = respuesta.Numero("expires_in");
            // A missing, zero or negative expires_in falls back to one hour, so 0 gives now + 3600
            // s.
            sesion.AccessExpira = DateTimeOffset.UtcNow.AddSeconds(segundos > 0 ? segundos : 3600);
        }

        /// <summary>
        /// Keeps Email and UltimaHoraVista while clearing tokens and every stored license.
        /// </summary>
        private static void TerminarSesion(DatosSesion sesion)
        {
            sesion.AccessToken = null;
            sesion.RefreshToken = null;
            sesion.Licencias.Clear();
            AlmacenSesion.Guardar(sesion);
        }

        private static string MensajeErrorLogin(Respuesta respuesta)
        {
            // error_code takes precedence over error.
            string codigo = respuesta.Texto("error_code") ?? respuesta.Texto("error");
            switch (codigo)
            {
                case "invalid_credentials":
                case "invalid_grant":
                    return "Correo o contraseña incorrectos.";
                case "email_not_confirmed":
                    return "Primero confirma tu correo con el enlace que te enviamos al registrarte.";
                case "over_request_rate_limit":
                    return "Demasiados intentos. Espera unos minutos e inténtalo de nuevo.";
                default:
                    return "No se pudo iniciar sesión. Inténtalo de nuevo.";
            }
        }

        // Sólo una verificación a la vez (varios complementos pueden pedirla a la vez): dura lo que dura la
        // petición en red, y si en ese tiempo la otra ya ha guardado una sesión válida, este intento lo aprovecha.
        private static Resultado ConCerrojo(Func<Resultado> accion)
        {
            // The Local\ prefix scopes the mutex to the current Windows session, so every process
            // there contends for it.
            using (System.Threading.Mutex cerrojo = new System.Threading.Mutex(false, "Local\\MIRIZA-Licencia"))
            {
                bool adquirido;
                try
                {
                    adquirido = cerrojo.WaitOne(TimeSpan.FromSeconds(45));
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // A previous owner ended without releasing it; the wait still grants
                    // ownership, so the work goes ahead.
                    adquirido = true;
                }
                if (!adquirido)
                {
                    // After 45 seconds of waiting the caller gets an Error instead of blocking
                    // further.
                    return Resultado.Error("La verificación de licencia está ocupada. Inténtalo de nuevo.");
                }
                try
                {
                    return accion();
                }
                finally
                {
                    // Reached only after ownership was acquired, which ReleaseMutex requires.
                    cerrojo.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Starts empty each time the process starts and is never saved, which makes the first
        /// check for a product go online.
        /// </summary>
        private static readonly Dictionary<Producto, DateTimeOffset> ultimoIntento = new Dictionary<Producto, DateTimeOffset>();
        private static readonly object cerrojoMemoria = new object();
    }
}
