/*
 * Builds the shared look of the licensing dialogs: a fixed-width window whose height follows its
 * content, a small header line, and an empty vertical panel that each subclass fills through the
 * helpers below. Subclasses call the base constructor first, then add titles, texts, button rows
 * and links to Cuerpo in the order they should appear. BotonParaMotivo and AbrirWeb tie a refusal
 * reason to a web page, and FormatoFecha gives every window the same date format.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;

namespace Licenciamiento
{
    /// <summary>
    /// Base de las ventanas del sistema de licencias.
    /// </summary>
    internal class VentanaBase : Window
    {
        /// <summary>
        /// Static and shared by every window of these classes; Oscuro is also the default text
        /// color and the fill of primary buttons.
        /// </summary>
        protected static readonly Brush Gris = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        protected static readonly Brush Rojo = new SolidColorBrush(Color.FromRgb(185, 28, 28));
        protected static readonly Brush Verde = new SolidColorBrush(Color.FromRgb(21, 128, 61));
        protected static readonly Brush Oscuro = new SolidColorBrush(Color.FromRgb(23, 23, 23));

        /// <summary>
        /// The container subclasses write to; it sits under the header inside the root panel, so
        /// clearing it, as VentanaCuenta does on each redraw, keeps the header.
        /// </summary>
        protected readonly StackPanel Cuerpo = new StackPanel();

        public VentanaBase(string titulo, IntPtr ventanaRevit)
        {
            Title = titulo;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = Brushes.White;
            Foreground = Oscuro;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;

            // A nonzero handle makes the host window the owner, so the dialog stays above it and
            // opens centered on it; a zero handle leaves it unowned and centered on the screen.
            if (ventanaRevit != IntPtr.Zero)
            {
                new WindowInteropHelper(this).Owner = ventanaRevit;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            StackPanel raiz = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };
            raiz.Children.Add(new TextBlock
            {
                Text = "Estudio Boreal Software",
                Foreground = Gris,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 6)
            });
            raiz.Children.Add(Cuerpo);
            Content = raiz;
        }

        /// <summary>Añade un título grande al cuerpo.</summary>
        protected TextBlock AgregarTitulo(string texto)
        {
            TextBlock bloque = new TextBlock
            {
                Text = texto,
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Cuerpo.Children.Add(bloque);
            return bloque;
        }

        /// <summary>Añade un texto normal al cuerpo.</summary>
        protected TextBlock AgregarTexto(string texto, Brush color = null, double margenInferior = 8)
        {
            // A null color falls back to Oscuro; margenInferior sets only the bottom gap, so
            // callers pass 0 to keep a label tight against the next line, as VentanaCuenta does
            // above the signed-in email.
            TextBlock bloque = new TextBlock
            {
                Text = texto,
                Foreground = color ?? Oscuro,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, margenInferior)
            };
            Cuerpo.Children.Add(bloque);
            return bloque;
        }

        /// <summary>Botón normal o principal (fondo oscuro).</summary>
        protected static Button CrearBoton(string texto, bool principal)
        {
            // The right margin of 8 spaces the buttons of a row apart; non-principal buttons keep
            // the default system look.
            Button boton = new Button
            {
                Content = texto,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0),
                MinWidth = 90,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            if (principal)
            {
                boton.Background = Oscuro;
                boton.Foreground = Brushes.White;
                boton.BorderBrush = Oscuro;
            }
            return boton;
        }

        /// <summary>Fila horizontal de botones.</summary>
        protected static StackPanel FilaBotones(params Button[] botones)
        {
            StackPanel fila = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0)
            };
            foreach (Button boton in botones)
            {
                fila.Children.Add(boton);
            }
            return fila;
        }

        /// <summary>Enlace pequeño, para entrar a la web desde la ventana.</summary>
        protected static TextBlock CrearEnlace(string antes, string enlace, Action alHacerClic)
        {
            Hyperlink vinculo = new Hyperlink(new Run(enlace));
            vinculo.Click += (s, e) => alHacerClic();

            TextBlock bloque = new TextBlock
            {
                Foreground = Gris,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 0)
            };
            // A null or empty lead text adds no run, so the link stands alone; otherwise one space
            // separates the two.
            if (!string.IsNullOrEmpty(antes))
            {
                bloque.Inlines.Add(new Run(antes + " "));
            }
            bloque.Inlines.Add(vinculo);
            return bloque;
        }

        protected static void AbrirWeb(string ruta)
        {
            try
            {
                // UseShellExecute lets the operating system hand the address to the default
                // browser; ruta is appended as is, so it must start with a slash.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("https://licencias.example" + ruta) { UseShellExecute = true });
            }
            catch
            {
                // Any failure to launch is swallowed and replaced by a box showing the full
                // address to copy by hand.
                MessageBox.Show("Abre esta dirección en tu navegador:\nhttps://licencias.example" + ruta,
                                "Estudio Boreal Software");
            }
        }

        /// <summary>
        /// Según el motivo del rechazo, dice qué botón ofrecer. Sin plan lleva a los precios; un plan
        /// insuficiente o una licencia en otro equipo llevan a Mi cuenta.
        /// </summary>
        protected static Button BotonParaMotivo(string motivo)
        {
            // Any other reason, null included, yields null, and every caller checks for it before
            // adding a button.
            if (motivo == "sin_plan")
            {
                Button boton = CrearBoton("Ver planes", true);
                boton.Click += (s, e) => AbrirWeb("/precios");
                return boton;
            }
            if (motivo == "plan_insuficiente" || motivo == "otro_equipo")
            {
                Button boton = CrearBoton("Abrir Mi cuenta", true);
                boton.Click += (s, e) => AbrirWeb("/cuenta");
                return boton;
            }
            return null;
        }

        protected static string FormatoFecha(DateTimeOffset fecha)
        {
            // Converts to the machine's time zone before formatting with a 24-hour clock, so an
            // expiry stored in UTC shows in local time.
            return fecha.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        }
    }
}
