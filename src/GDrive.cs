using System.Net;

namespace GarreRo
{
    /// <summary>Google Drive sign-in: the page the browser shows when it is done.</summary>
    public static class GDrive
    {
        /// <summary>The small page the sign-in redirect lands on: it worked and the tab can be
        /// closed, or what went wrong.</summary>
        public static string DonePage(bool ok, string error)
        {
            string title = ok ? "You're signed in" : "Sign-in didn't work";
            string text = ok
                ? "GarreRo can now upload your clips to Google Drive. You can close this tab."
                : "Google said: " + WebUtility.HtmlEncode(error ?? "unknown error") + ". Close this tab and try again from GarreRo.";
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>GarreRo · " + title + "</title>\n"
                + "<style>body{background:#07070A;color:#ECEEF2;font-family:'Segoe UI',sans-serif;display:flex;"
                + "align-items:center;justify-content:center;height:100vh;margin:0}"
                + "div{background:#0F1013;border:1px solid #24262C;border-radius:14px;padding:32px 40px;max-width:440px}"
                + "h1{font-size:22px;margin:0 0 8px;color:" + (ok ? "#34D399" : "#FB7185") + "}p{color:#9AA1AE;margin:0}</style></head>\n"
                + "<body><div><h1>" + title + "</h1><p>" + text + "</p></div></body></html>\n";
        }
    }
}
