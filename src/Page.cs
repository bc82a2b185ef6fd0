using System.Windows;

namespace GarreRo
{
    /// <summary>A page of the main window. Build makes its content; the window shows it.</summary>
    public abstract class Page
    {
        public abstract string Title { get; }
        public abstract string Subtitle { get; }
        public abstract UIElement Build();
        public MainWindow Host { get; set; }
        public virtual bool RefreshOnChange { get { return true; } }
        // Only the page on screen is rebuilt; another one gets a fresh Build when it is shown again.
        public void Refresh() { if (Host != null && Host.IsCurrent(this)) Host.Go(Title); }
        // OnHide: the page's content is about to go, before each rebuild as well as on leaving
        // (DashboardPage unhooks its tiles). OnLeave: another page is shown (NetworkPage stops its
        // monitor, which must keep running through its own refreshes).
        public virtual void OnHide() { }
        public virtual void OnLeave() { }
    }
}
