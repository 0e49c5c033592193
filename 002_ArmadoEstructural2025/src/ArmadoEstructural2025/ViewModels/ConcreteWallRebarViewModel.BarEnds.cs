using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    public partial class ConcreteWallRebarViewModel
    {
        #region Prolongación de las barras verticales

        /// <summary>Modos disponibles para la prolongación de las barras verticales.</summary>
        public IReadOnlyList<BarEndModeOption> BarEndModes => BarEndModeOption.All;

        private StressUnitOption? _selectedStressUnit;
        private bool _concreteFromModel;

        /// <summary>Unidades de esfuerzo para f'c y fy.</summary>
        public IReadOnlyList<StressUnitOption> StressUnits => StressUnitOption.All;

        /// <summary>Unidad de f'c y fy, recordada entre sesiones.</summary>
        public StressUnitOption SelectedStressUnit
        {
            // The saved unit is loaded on first read because the constructor does not assign it.
            get => _selectedStressUnit ??= LoadStressUnit();
            set
            {
                if (value == null || !SetField(ref _selectedStressUnit, value)) return;
                UserSettings.Set("esfuerzo", value.Key);
                OnPropertyChanged(nameof(StressSymbol));
                OnPropertyChanged(nameof(ConcreteStrengthText));
                OnPropertyChanged(nameof(SteelYieldText));
            }
        }

        /// <summary>Símbolo de la unidad de esfuerzo elegida.</summary>
        public string StressSymbol => SelectedStressUnit.Symbol;

        private double _concreteStrength = 21;
        /// <summary>f'c del muro en MPa.</summary>
        public double ConcreteStrength
        {
            get => _concreteStrength;
            private set => SetAndRefresh(ref _concreteStrength, value);
        }

        /// <summary>f'c con la unidad elegida; también se puede escribir un valor.</summary>
        public string ConcreteStrengthText
        {
            get => SelectedStressUnit.FormatStress(ConcreteStrength);
            set
            {
                if (SelectedStressUnit.TryParseToMpa(value, out double mpa))
                {
                    // The flag is cleared before assigning so ConcreteSourceText is already manual
                    // when the refresh fires.
                    _concreteFromModel = false; // elección manual del usuario
                    OnPropertyChanged(nameof(ConcreteSourceText));
                    ConcreteStrength = mpa;
                }
                else StatusText = "Valor no válido para f'c.";
            }
        }

        private double _steelYield = 420;
        /// <summary>fy de las barras en MPa.</summary>
        public double SteelYield
        {
            get => _steelYield;
            private set => SetAndRefresh(ref _steelYield, value);
        }

        /// <summary>fy con la unidad elegida; también se puede escribir un valor.</summary>
        public string SteelYieldText
        {
            get => SelectedStressUnit.FormatStress(SteelYield);
            set
            {
                if (SelectedStressUnit.TryParseToMpa(value, out double mpa))
                    SteelYield = mpa;
                else StatusText = "Valor no válido para fy.";
            }
        }

        /// <summary>Origen del f'c en uso: el material del muro (leído del modelo) o el
        /// valor que el usuario introdujo a mano.</summary>
        public string ConcreteSourceText => _concreteFromModel
            ? "f'c leído del material estructural del muro en Revit."
            : "f'c introducido por el usuario (el material del muro no lo define).";

        /// <summary>Actualiza f'c con el valor del material estructural del muro leído del modelo,
        /// si es mayor que 0. No toca la unidad de esfuerzo.</summary>
        public void SetConcreteStrengthFromModel(double? mpa)
        {
            // A null, zero or negative value leaves f'c and its source unchanged.
            if (mpa is not > 0) return;
            ConcreteStrength = mpa.Value;
            _concreteFromModel = true;
            OnPropertyChanged(nameof(ConcreteStrengthText));
            OnPropertyChanged(nameof(ConcreteSourceText));
        }

        /// <summary>Aplica valores de material guardados; f'c solo si es mayor que 0 y no viene
        /// del modelo, fy solo si es mayor que 0.</summary>
        private void SetMaterials(double fc, double fy)
        {
            if (fc > 0 && !_concreteFromModel) ConcreteStrength = fc;
            if (fy > 0) SteelYield = fy;
            OnPropertyChanged(nameof(ConcreteStrengthText));
            OnPropertyChanged(nameof(SteelYieldText));
        }

        private BarEndModeOption _bottomEndMode = BarEndModeOption.All[0];
        /// <summary>Criterio de prolongación en el extremo inferior.</summary>
        public BarEndModeOption BottomEndMode
        {
            get => _bottomEndMode;
            set
            {
                if (value == null || !SetAndRefresh(ref _bottomEndMode, value)) return;
                OnPropertyChanged(nameof(IsBottomManual));
                OnPropertyChanged(nameof(UsesAci));
            }
        }

        private BarEndModeOption _topEndMode = BarEndModeOption.All[0];
        /// <summary>Criterio de prolongación en el extremo superior.</summary>
        public BarEndModeOption TopEndMode
        {
            get => _topEndMode;
            set
            {
                if (value == null || !SetAndRefresh(ref _topEndMode, value)) return;
                OnPropertyChanged(nameof(IsTopManual));
                OnPropertyChanged(nameof(UsesAci));
            }
        }

        public bool IsBottomManual => BottomEndMode.Mode == BarEndMode.Manual;
        public bool IsTopManual => TopEndMode.Mode == BarEndMode.Manual;
        /// <summary>True si algún extremo usa el cálculo ACI 318-19.</summary>
        public bool UsesAci => BottomEndMode.IsAci || TopEndMode.IsAci;

        private double _manualBottomExtension = 600;
        public double ManualBottomExtension
        {
            get => _manualBottomExtension;
            private set => SetAndRefresh(ref _manualBottomExtension, value);
        }
        public string ManualBottomExtensionText
        {
            get => FormatLength(ManualBottomExtension);
            set => ParseLength(value, mm => ManualBottomExtension = Math.Max(0, mm), "longitud extra inferior");
        }

        private double _manualTopExtension = 600;
        public double ManualTopExtension
        {
            get => _manualTopExtension;
            private set => SetAndRefresh(ref _manualTopExtension, value);
        }
        public string ManualTopExtensionText
        {
            get => FormatLength(ManualTopExtension);
            set => ParseLength(value, mm => ManualTopExtension = Math.Max(0, mm), "longitud extra superior");
        }

        /// <summary>Longitud extra calculada en el extremo del elemento de borde (mm).</summary>
        public double BottomExtension => BoundaryEnd(BottomEndMode, ManualBottomExtension).Length;
        public double TopExtension => BoundaryEnd(TopEndMode, ManualTopExtension).Length;
        /// <summary>Longitud extra de las verticales del alma (mm).</summary>
        public double WebBottomExtension => WebEnd(BottomEndMode, ManualBottomExtension).Length;
        public double WebTopExtension => WebEnd(TopEndMode, ManualTopExtension).Length;

        /// <summary>Longitud extra en el elemento de borde que mostrará el panel.</summary>
        public string BottomExtensionText => DescribeEnds(BottomExtension, WebBottomExtension, "por debajo de la base");
        public string TopExtensionText => DescribeEnds(TopExtension, WebTopExtension, "por encima del tope");

        /// <summary>Texto con el cálculo seguido para el extremo inferior.</summary>
        public string BottomExplanation => BottomEndMode.IsAci
            ? JoinExplanations(BottomEndMode, ManualBottomExtension) : BottomEndMode.Description;
        /// <summary>Texto con el cálculo seguido para el extremo superior.</summary>
        public string TopExplanation => TopEndMode.IsAci
            ? JoinExplanations(TopEndMode, ManualTopExtension) : TopEndMode.Description;

        /// <summary>Resumen para el apartado de prolongación de las barras.</summary>
        public string BarEndsSummary =>
            $"Longitud extra de verticales: inferior {ShortEnd(BottomEndMode, BottomExtension, WebBottomExtension)}, " +
            $"superior {ShortEnd(TopEndMode, TopExtension, WebTopExtension)}";

        /// <summary>Longitud extra de las barras del elemento de borde según el criterio elegido.</summary>
        private BarEndResult BoundaryEnd(BarEndModeOption mode, double manual) =>
            DevelopmentLengthCalculator.Compute(mode.Mode, LongitudinalDiameter, ConcreteStrength,
                SteelYield, Cover + StirrupDiameter, BoundaryClearSpacing(),
                manual, SelectedUnit == LengthUnitOption.Inches);

        /// <summary>Longitud extra de las verticales del alma según el criterio elegido.</summary>
        private BarEndResult WebEnd(BarEndModeOption mode, double manual) =>
            DevelopmentLengthCalculator.Compute(mode.Mode, VerticalDiameter, ConcreteStrength,
                SteelYield, Cover + (HorizontalOutside && IsDoubleCurtain ? HorizontalDiameter : 0),
                Math.Max(0, VerticalSpacing - VerticalDiameter),
                manual, SelectedUnit == LengthUnitOption.Inches);

        /// <summary>Menor distancia libre entre barras longitudinales del elemento de borde.</summary>
        private double BoundaryClearSpacing()
        {
            var bars = GetBarPositions();
            if (bars.Count < 2) return 0;
            double min = double.MaxValue;
            for (int i = 0; i < bars.Count; i++)
                for (int j = i + 1; j < bars.Count; j++)
                    min = Math.Min(min, (bars[i] - bars[j]).Length);
            // This is the smallest distance between bar centres minus one diameter, floored at 0.
            return Math.Max(0, min - LongitudinalDiameter);
        }

        private string DescribeEnds(double boundary, double web, string where)
        {
            if (boundary <= 0 && web <= 0)
                return "Las barras verticales terminan al recubrimiento de la cara.";
            if (!HasAnyBoundary)
                return $"Las verticales sobresalen {FormatLengthWithUnit(web)} {where}.";
            return $"Sobresalen {where}: borde {FormatLengthWithUnit(boundary)}, alma {FormatLengthWithUnit(web)}.";
        }

        private string JoinExplanations(BarEndModeOption mode, double manual)
        {
            string web = "Alma: " + WebEnd(mode, manual).Explanation;
            if (!HasAnyBoundary) return web;
            var boundary = "Elemento de borde: " + BoundaryEnd(mode, manual).Explanation;
            return boundary + Environment.NewLine + web;
        }

        private string ShortEnd(BarEndModeOption mode, double boundary, double web)
            => boundary <= 0 && web <= 0 ? "ninguna" : $"{mode.Name} (borde {FormatLengthWithUnit(boundary)}, alma {FormatLengthWithUnit(web)})";

        private static StressUnitOption LoadStressUnit()
        {
            var key = UserSettings.Get("esfuerzo");
            return StressUnitOption.All.FirstOrDefault(u => u.Key == key) ?? StressUnitOption.KgCm2;
        }

        private void ResetBarEnds()
        {
            BottomEndMode = BarEndModeOption.All[0];
            TopEndMode = BarEndModeOption.All[0];
            ManualBottomExtension = 600;
            ManualTopExtension = 600;
            // Passing 0 skips f'c, so a value read from the model survives Reset.
            SetMaterials(_concreteFromModel ? 0 : 21, 420);
        }

        private void RaiseBarEndTexts()
        {
            OnPropertyChanged(nameof(BottomExtensionText));
            OnPropertyChanged(nameof(TopExtensionText));
            OnPropertyChanged(nameof(BottomExplanation));
            OnPropertyChanged(nameof(TopExplanation));
        }

        #endregion
    }
}
