using OxyPlot;

namespace StokesUI.viewModels
{
    /// <summary>
    /// Mouse and keyboard bindings of the program's charts: OxyPlot's default pan, zoom and tracker.
    /// </summary>
    public class CustomPlotController : PlotController
    {
    }
}
