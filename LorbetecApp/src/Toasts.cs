using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Lorbetec.App.Services;
using Lorbetec.Core;
using Microsoft.Win32;

namespace Lorbetec.App;

/// <summary>WinRT toast notifications.</summary>
internal static class Toasts
{
    /// <summary>Windows shows a desktop app's toasts only for a sender id it knows. The app is
    /// unpackaged, with no installer or shortcut to carry the id, so it is registered at start under
    /// the app's name.</summary>
    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + ProductInfo.Identity);
        key?.SetValue("DisplayName", CallWindow.ProductTitle());
    }

    public static void Show(string title, string body, Action? onClick = null)
    {
        // Any failure while building or showing the toast is logged and swallowed, so callers
        // never see an exception from here.
        try
        {
            var xml = new XmlDocument();
            xml.LoadXml("<toast><visual><binding template=\"ToastGeneric\"><text></text><text></text></binding></visual></toast>");
            var texts = xml.GetElementsByTagName("text");
            texts[0].AppendChild(xml.CreateTextNode(title));
            // Bodies over 120 characters are cut and given an ellipsis; a 130-character body shows
            // as 120 characters plus "…", 121 in all.
            texts[1].AppendChild(xml.CreateTextNode(body.Length > 120 ? body[..120] + "…" : body));
            var toast = new ToastNotification(xml);
            if (onClick is not null) toast.Activated += (_, _) => onClick();
            ToastNotificationManager.CreateToastNotifier(ProductInfo.Identity).Show(toast);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("toast", ex);
        }
    }
}
