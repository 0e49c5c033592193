/*
 * Collects email and password and asks Licencia.IniciarSesion to open a session for the given
 * product, closing with a true dialog result only when the result is Valida. The email field is
 * prefilled from the stored session, and once the window loads focus goes to the password if an
 * email was found, otherwise to the email. A failed attempt keeps the window open, shows the
 * message in a red line and, for reasons BotonParaMotivo recognizes, adds a web button next to
 * Iniciar sesión.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Licenciamiento
{
    /// <summary>
    /// Ventana de inicio de sesión. Recibe el producto y abre la sesión contra ese. El correo se
    /// recuerda entre aperturas, no la contraseña.
    /// </summary>
    internal sealed class VentanaLogin : VentanaBase
    {
        private readonly Producto producto;
        private readonly TextBox correo;
        private readonly PasswordBox clave;
        private readonly TextBlock error;
        private readonly Button entrar;
        // Si el servidor dice que el plan no alcanza o que la licencia está en otro equipo, la ventana se
        // queda abierta y este panel se llena con el botón hacia la web.
        private readonly StackPanel accionesExtra = new StackPanel { Orientation = Orientation.Horizontal };

        public static bool Mostrar(Producto producto, IntPtr ventanaRevit, string aviso)
        {
            VentanaLogin ventana = new VentanaLogin(producto, ventanaRevit, aviso);
            // ShowDialog returns true only after Entrar sets DialogResult; Cancel, Escape or the
            // close box give false.
            return ventana.ShowDialog() == true;
        }

        private VentanaLogin(Producto producto, IntPtr ventanaRevit, string aviso)
            : base("Iniciar sesión", ventanaRevit)
        {
            this.producto = producto;

            AgregarTitulo("Inicia sesión");
            AgregarTexto(aviso ?? "Usa el correo y la contraseña de tu cuenta en la web.",
                         VentanaBase.Gris, 14);

            AgregarTexto("Correo", null, 4);
            correo = new TextBox
            {
                Padding = new Thickness(6, 5, 6, 5),
                Text = AlmacenSesion.Leer().Email ?? ""
            };
            Cuerpo.Children.Add(correo);

            // The returned block's margin is replaced to add a gap of 10 above the password label.
            AgregarTexto("Contraseña", null, 4).Margin = new Thickness(0, 10, 0, 4);
            clave = new PasswordBox { Padding = new Thickness(6, 5, 6, 5) };
            Cuerpo.Children.Add(clave);

            error = new TextBlock
            {
                Foreground = VentanaBase.Rojo,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = Visibility.Collapsed
            };
            Cuerpo.Children.Add(error);

            entrar = CrearBoton("Iniciar sesión", true);
            // IsDefault makes Enter submit from either field.
            entrar.IsDefault = true;
            entrar.Click += async (s, e) => await Entrar();

            Button cancelar = CrearBoton("Cancelar", false);
            cancelar.IsCancel = true;

            StackPanel botones = FilaBotones(entrar, cancelar);
            botones.Children.Add(accionesExtra);
            Cuerpo.Children.Add(botones);

            Cuerpo.Children.Add(VentanaBase.CrearEnlace(null, "¿Olvidaste tu contraseña?",
                                                        () => VentanaBase.AbrirWeb("/recuperar")));
            TextBlock creacion = VentanaBase.CrearEnlace("¿No tienes cuenta?", "Crear cuenta",
                                                         () => VentanaBase.AbrirWeb("/registro"));
            creacion.Margin = new Thickness(0, 6, 0, 0);
            Cuerpo.Children.Add(creacion);

            Loaded += (s, e) =>
            {
                if (string.IsNullOrEmpty(correo.Text))
                {
                    correo.Focus();
                }
                else
                {
                    clave.Focus();
                }
            };
        }

        private async System.Threading.Tasks.Task Entrar()
        {
            string email = correo.Text.Trim();
            string password = clave.Password;
            // The email is trimmed but the password is taken exactly as typed; if either is empty
            // the attempt stops here without calling IniciarSesion.
            if (email.Length == 0 || password.Length == 0)
            {
                MostrarError("Escribe tu correo y tu contraseña.", null);
                return;
            }

            // Disabling the button prevents a second submission while the request runs, and
            // clearing accionesExtra removes the web button from a previous failure so buttons
            // never pile up.
            entrar.IsEnabled = false;
            entrar.Content = "Verificando…";
            error.Visibility = Visibility.Collapsed;
            accionesExtra.Children.Clear();

            Resultado resultado;
            try
            {
                // A worker thread keeps the window responsive; exceptions become an error result
                // so the button is always restored below.
                resultado = await System.Threading.Tasks.Task.Run(() =>
                    Licencia.IniciarSesion(producto, email, password));
            }
            catch (Exception ex)
            {
                resultado = Resultado.Error("Error inesperado: " + ex.Message);
            }

            entrar.IsEnabled = true;
            entrar.Content = "Iniciar sesión";

            if (resultado.Tipo == TipoResultado.Valida)
            {
                // Setting DialogResult closes the modal window, ending ShowDialog with true.
                DialogResult = true;
                return;
            }
            MostrarError(resultado.Mensaje, resultado.Motivo);
        }

        private void MostrarError(string mensaje, string motivo)
        {
            error.Text = mensaje;
            error.Visibility = Visibility.Visible;
            Button accion = VentanaBase.BotonParaMotivo(motivo);
            if (accion != null)
            {
                // Keeps Enter bound to Iniciar sesión rather than the added web button.
                accion.IsDefault = false;
                accionesExtra.Children.Add(accion);
            }
        }
    }
}
