/*
 * Shows the account state for one product and lets the user check the license, sign in, sign out
 * or open the web account. All content is rebuilt by Dibujar, which clears the body, reads the
 * current state and creates fresh buttons with fresh handlers, so it is called again after every
 * action instead of patching controls. Its two parameters carry an optional notice line and its
 * color, reporting the previous action. Slow work runs off the UI thread and the redraw happens
 * after the await returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Licenciamiento
{
    /// <summary>
    /// Cuenta del producto: muestra el plan, el estado de la licencia y ofrece comprobar, cerrar sesión
    /// o ir a Mi cuenta en la web.
    /// </summary>
    internal sealed class VentanaCuenta : VentanaBase
    {
        private readonly Producto producto;

        public static void Mostrar(Producto producto, IntPtr ventanaRevit)
        {
            new VentanaCuenta(producto, ventanaRevit).ShowDialog();
        }

        private VentanaCuenta(Producto producto, IntPtr ventanaRevit)
            : base("Cuenta", ventanaRevit)
        {
            this.producto = producto;
            // Set after the base constructor has run, so it replaces the base width of 420.
            Width = 520;
            Dibujar(null, null);
        }

        private void Dibujar(string aviso, Brush colorAviso)
        {
            Cuerpo.Children.Clear();
            AgregarTitulo("Cuenta");

            // Read again on every redraw, so the view reflects a sign-in or sign-out that just
            // happened.
            EstadoCuenta estado = Licencia.LeerEstado(producto);
            if (!estado.TieneSesion)
            {
                AgregarTexto("No has iniciado sesión en este computador.", VentanaBase.Gris);
                if (aviso != null)
                {
                    AgregarTexto(aviso, colorAviso);
                }

                Button iniciar = CrearBoton("Iniciar sesión", true);
                iniciar.Click += (s, e) =>
                {
                    // The login dialog is modal and owned by this window; whatever it returns, the
                    // view is redrawn from the stored state.
                    VentanaLogin.Mostrar(producto, new WindowInteropHelper(this).Handle, null);
                    Dibujar(null, null);
                };
                Button cerrar = CrearBoton("Cerrar", false);
                cerrar.IsCancel = true;
                cerrar.Click += (s, e) => Close();
                Cuerpo.Children.Add(FilaBotones(iniciar, cerrar));
                Cuerpo.Children.Add(VentanaBase.CrearEnlace("¿No tienes cuenta?", "Crear cuenta",
                                                            () => VentanaBase.AbrirWeb("/registro")));
                return;
            }

            AgregarTexto("Sesión iniciada como", VentanaBase.Gris, 0);
            AgregarTexto(estado.Email ?? "(sin correo)", null, 10).FontWeight = FontWeights.SemiBold;

            if (estado.Licencia != null)
            {
                // Only the exact value "pro" shows Pro; any other plan, null included, is shown as
                // Básico.
                string nombrePlan = estado.Licencia.Plan == "pro" ? "Pro" : "Básico";
                AgregarTexto("Plan " + nombrePlan + " · Licencia activa en este computador (" +
                             System.Environment.MachineName + ")", VentanaBase.Verde, 8);
                AgregarTexto("Funciona sin internet hasta el " +
                             FormatoFecha(estado.Licencia.ValidaHasta) + ".", VentanaBase.Gris, 0);
                if (estado.UltimaComprobacion.HasValue)
                {
                    AgregarTexto("Última comprobación: " +
                                 FormatoFecha(estado.UltimaComprobacion.Value) + ".", VentanaBase.Gris, 8);
                }
            }
            else
            {
                AgregarTexto("Este plugin no tiene una licencia activa en este computador. Pulsa " +
                             "\"Comprobar ahora\".", VentanaBase.Gris, 8);
            }

            if (aviso != null)
            {
                AgregarTexto(aviso, colorAviso, 8);
            }

            Button comprobar = CrearBoton("Comprobar ahora", true);
            comprobar.Click += async (s, e) =>
            {
                comprobar.IsEnabled = false;
                comprobar.Content = "Comprobando…";
                Resultado resultado;
                try
                {
                    // Runs on a worker thread so the window stays responsive; the await resumes on
                    // the UI thread, which the redraw below needs. The button is never re-enabled
                    // here because Dibujar replaces it.
                    resultado = await System.Threading.Tasks.Task.Run(() => Licencia.Comprobar(producto, true));
                }
                catch (Exception ex)
                {
                    resultado = Resultado.Error("Error inesperado: " + ex.Message);
                }

                // A valid result with no message shows the default success text in green; a valid
                // result carrying a message shows that message in gray instead.
                if (resultado.Tipo == TipoResultado.Valida)
                {
                    Dibujar(resultado.Mensaje ?? "Licencia verificada correctamente.",
                            resultado.Mensaje == null ? VentanaBase.Verde : VentanaBase.Gris);
                }
                else if (resultado.Tipo == TipoResultado.NecesitaSesion)
                {
                    // The check asked for a sign-in, so its message becomes the notice at the top
                    // of the login dialog instead of the default hint.
                    VentanaLogin.Mostrar(producto, new WindowInteropHelper(this).Handle, resultado.Mensaje);
                    Dibujar(null, null);
                }
                else
                {
                    // Every other result type shows its message in red, below the state read again
                    // from storage.
                    Dibujar(resultado.Mensaje, VentanaBase.Rojo);
                }
            };

            Button miCuenta = CrearBoton("Mi cuenta en la web", false);
            miCuenta.Click += (s, e) => VentanaBase.AbrirWeb("/cuenta");

            Button salir = CrearBoton("Cerrar sesión", false);
            salir.Click += async (s, e) =>
            {
                // Anything but Yes, including closing the box, returns before any change is made.
                if (MessageBox.Show(this,
                        "Se cerrará la sesión en este computador (en los dos plugins).\n\n" +
                        "Esto NO libera el computador: para usar el plugin en otro equipo, libéralo desde " +
                        "Mi cuenta en la web.\n\n¿Continuar?",
                        "Cerrar sesión", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                salir.IsEnabled = false;
                await System.Threading.Tasks.Task.Run(() => Licencia.CerrarSesion());
                Dibujar("Sesión cerrada.", VentanaBase.Gris);
            };

            Cuerpo.Children.Add(FilaBotones(comprobar, miCuenta, salir));

            Button cerrarPlugin = CrearBoton("Cerrar", false);
            cerrarPlugin.IsCancel = true;
            cerrarPlugin.Click += (s, e) => Close();
            // Kept in its own row below the actions; IsCancel makes Escape close the window as
            // well.
            Cuerpo.Children.Add(FilaBotones(cerrarPlugin));
        }
    }
}
