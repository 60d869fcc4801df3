using System.Windows;

namespace NvrViewer
{
    /// <summary>
    /// Diálogos de la aplicación con el estilo propio (oscuros), en lugar de
    /// <see cref="MessageBox"/> o el <c>InputBox</c> blanco de Windows.
    /// </summary>
    public static class AppDialog
    {
        /// <summary>Acuse de recibo (Aceptar).</summary>
        public static void Info(Window? owner, string text, string? title = null)
            => Show(owner, title ?? "NVR Viewer", text, DialogKind.Info, false);

        /// <summary>Aviso de algo que el usuario debe conocer.</summary>
        public static void Warn(Window? owner, string text, string? title = null)
            => Show(owner, title ?? "NVR Viewer", text, DialogKind.Warning, false);

        /// <summary>Pregunta de Sí/No.</summary>
        public static bool Confirm(Window? owner, string title, string text)
            => Show(owner, title, text, DialogKind.Question, true);

        /// <summary>Pide un texto corto. Devuelve null si se cancela.</summary>
        public static string? Prompt(Window? owner, string title, string text, string? defaultValue)
        {
            var window = new MessageWindow(title, text, DialogKind.Question, confirm: false, defaultValue);
            // A hidden window is not used as owner, because the dialog would be placed relative to
            // a window that cannot be seen.
            if (owner is { IsVisible: true }) window.Owner = owner;
            else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Only an explicit true result counts. Cancelling or closing the dialog returns null,
            // not an empty string.
            return window.ShowDialog() == true ? window.PromptResult : null;
        }

        private static bool Show(Window? owner, string title, string text, DialogKind kind, bool confirm)
        {
            var window = new MessageWindow(title, text, kind, confirm, null);
            if (owner is { IsVisible: true }) window.Owner = owner;
            else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Closing with the window's close button gives false, the same as "No". Info and Warn
            // ignore the result.
            return window.ShowDialog() == true;
        }
    }
}
