using System;
using System.Windows;
using System.Windows.Controls;

namespace Licenciamiento
{
    /// <summary>
    /// Aviso simple con un título, un mensaje y, según el motivo, un botón hacia la web.
    /// </summary>
    internal sealed class VentanaMensaje : VentanaBase
    {
        public static void Mostrar(IntPtr ventanaRevit, Resultado resultado)
        {
            new VentanaMensaje(ventanaRevit, resultado).ShowDialog();
        }

        private VentanaMensaje(IntPtr ventanaRevit, Resultado resultado)
            : base("Licencia", ventanaRevit)
        {
            string titulo;
            // Any type other than SinConexion or Rechazada gets the generic title, including
            // Valida if one is passed in.
            if (resultado.Tipo == TipoResultado.SinConexion)
            {
                titulo = "Sin conexión";
            }
            else if (resultado.Tipo == TipoResultado.Rechazada)
            {
                titulo = "No puedes usar este plugin";
            }
            else
            {
                titulo = "No se pudo verificar la licencia";
            }

            AgregarTitulo(titulo);
            AgregarTexto(resultado.Mensaje ?? "Inténtalo de nuevo.", null, 8);

            Button cerrar = CrearBoton("Cerrar", false);
            cerrar.IsCancel = true;
            cerrar.Click += (s, e) => Close();

            // The web button comes first only when the motive has one; otherwise only Cerrar is
            // shown.
            Button accion = VentanaBase.BotonParaMotivo(resultado.Motivo);
            if (accion != null)
            {
                Cuerpo.Children.Add(FilaBotones(accion, cerrar));
            }
            else
            {
                Cuerpo.Children.Add(FilaBotones(cerrar));
            }
        }
    }
}
