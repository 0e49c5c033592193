using System;

namespace Licenciamiento
{
    /// <summary>Lo que trae la licencia firmada, ya leído y con la firma comprobada.</summary>
    internal sealed class DatosLicencia
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        public string Plan { get; set; }
        public string Producto { get; set; }
        public string Huella { get; set; }
        public DateTimeOffset EmitidaEl { get; set; }
        public DateTimeOffset ValidaHasta { get; set; }
    }
}
