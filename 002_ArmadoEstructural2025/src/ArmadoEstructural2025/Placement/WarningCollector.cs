using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Recoge el texto de los avisos de Revit durante una transacción y los borra, para que Revit no
/// muestre su propio diálogo y el informe del armado los liste.
/// </summary>
public sealed class WarningCollector : IFailuresPreprocessor
{
    private readonly List<string> _warnings = new List<string>();

    public IEnumerable<string> Warnings => _warnings;

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
        {
            // Errors are left to Revit; only warnings can be deleted and committed.
            if (failure.GetSeverity() != FailureSeverity.Warning)
                continue;
            _warnings.Add(failure.GetDescriptionText());
            failuresAccessor.DeleteWarning(failure);
        }
        return FailureProcessingResult.Continue;
    }
}
