namespace Calralio
{
    /// <summary>A page of the main window; the window calls Refresh each time it shows the page.</summary>
    public interface IPage
    {
        void Refresh();
    }
}
