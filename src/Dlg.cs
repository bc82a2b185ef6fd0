using System;
using System.Threading.Tasks;
using System.Windows;

namespace GarreRo
{
    /// <summary>Modal dialogs, owned by the main window, with Activation's card look.</summary>
    public static class Dlg
    {
        public static bool Confirm(string title, string text, UIElement content = null, string okText = "OK", bool danger = false) { throw new NotImplementedException(); }
        public static void Info(string title, string text, UIElement content = null, bool flag = false) { throw new NotImplementedException(); }
        public static bool Form(string title, string hint, UIElement body, string okText, Func<bool> onOk, double width) { throw new NotImplementedException(); }
        public static string Prompt(string title, string text, string initial) { throw new NotImplementedException(); }
        public static void Result(string title, ApplyResult r) { throw new NotImplementedException(); }
        public static Task<T> Progress<T>(string title, Func<Action<string>, T> work) { throw new NotImplementedException(); }
    }
}
