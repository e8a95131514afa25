/*
 * Holds two small keyboard helpers for the viewer. One is an application message filter that hands
 * each message to a delegate; a true result stops further dispatch, as IMessageFilter defines. The
 * other is a fullscreen form that sends F10 and F11 to a local-command callback before normal
 * command-key handling.
 */
using SolvoVex.Client.Core;
using System.Security.Cryptography;
using System.Text.Json;
using ZenvaNix.Realtime.Video.Windows;
using ZenvaNix.Realtime.Video;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using WinForms = System.Windows.Forms;
using System.Windows.Interop;

namespace SolvoVex.Desktop;

public sealed partial class Form1
{
    private sealed class RemoteKeyboardMessageFilter(Func<WinForms.Message, bool> handler) : WinForms.IMessageFilter
    {
        public bool PreFilterMessage(ref WinForms.Message message) => handler(message);
    }

    private sealed class FullscreenViewerForm(Func<WinForms.Keys, bool> processLocalCommand) : WinForms.Form
    {
        protected override bool ProcessCmdKey(ref WinForms.Message msg, WinForms.Keys keyData)
        {
            // Modifiers are masked off, so Shift+F11 and Ctrl+F10 also go to the callback.
            var key = keyData & WinForms.Keys.KeyCode;
            return key is WinForms.Keys.F10 or WinForms.Keys.F11
                ? processLocalCommand(key)
                : base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
