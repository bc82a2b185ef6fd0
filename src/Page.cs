using System;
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
        public void Refresh() { throw new NotImplementedException(); }
        public virtual void OnHide() { }
        public virtual void OnLeave() { }
    }
}
