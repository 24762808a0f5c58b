namespace IxnoLia.UI.Presentation.Controls
{
    /// <summary>
    /// The base of the client's dialog windows (the restore confirmation): an AutonomyWindow.
    /// </summary>
    public class LorronoWindow : AutonomyWindow
    {
    }
}
