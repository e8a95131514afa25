/*
 * Runs a developer-only visual and behavioural check of the manager window and the update window,
 * and writes PNG snapshots plus a `result.txt` verdict into the output directory. The manager
 * window is shown invisibly and driven through both languages, three tabs and two widths. For each
 * combination it checks localization, accessibility, keyboard access and wrapping of long
 * diagnostic codes. It also invokes private handlers by reflection. The update window is then
 * checked in both languages. Every assertion goes through the local `Verify`, which throws on the
 * first failure and otherwise counts passes. `Run` returns 0 on success and 1 after writing the
 * exception text.
 */
namespace SolvoVex.RdpExtension.Manager;

/// <summary>Developer-only verified design regression harness.</summary>
internal static class ManagerDesignSelfTest
{
    /// <summary>
    /// WPF windows must be created on an STA thread. The output directory is created if needed, and
    /// existing snapshots with the same names are overwritten by `File.Create`.
    /// </summary>
    internal static int Run(string output)
    {
        // Counts successful `Verify` calls. It is captured by the local function, so the number in
        // the PASS line is the total of passed assertions.
        var checks = 0;
        try
        {
            Directory.CreateDirectory(output);
            // Zero opacity and no activation keep the window out of sight. Showing it still gives
            // it a real layout pass, so the `ActualWidth` and `ActualHeight` values read below are
            // meaningful.
            var window = new MainWindow(false, null) { ShowActivated = false, ShowInTaskbar = false, Opacity = 0 };
            try
            {
                window.Show();
                var tabs = (System.Windows.Controls.TabControl)window.FindName("ManagerTabs");
                // Index 0 is German and index 1 is English, matching the `de` and `en` file-name
                // mapping used for the snapshots. The picker selection persists into the later
                // steps of each pass.
                foreach (var language in new[] { 0, 1 })
                {
                    ((System.Windows.Controls.ComboBox)window.FindName("LanguagePicker")).SelectedIndex = language;
                    foreach (var name in new[] { "Refresh", "Pause", "Probe", "Save", "Enroll", "RenameDevice", "ForgetLogin" })
                    {
                        var button = (System.Windows.Controls.Button)window.FindName(name);
                        // Tooltip and visible content must change language together. When
                        // `Content` is null, the tooltip must also be null for this check to pass.
                        Verify(button.ToolTip?.ToString() == button.Content?.ToString(), "localized tooltip " + name);
                        Verify(System.Windows.Automation.AutomationProperties.GetName(button) == button.Content?.ToString(), "automation " + name);
                        Verify(button.Focusable && button.IsTabStop, "keyboard access " + name);
                    }
                    // Each language, width and tab combination produces one snapshot: 2 × 2 × 3 =
                    // 12 manager images.
                    foreach (var width in new[] { 480d, 820d })
                    {
                        for (var index = 0; index < 3; index++)
                        {
                            tabs.SelectedIndex = index;
                            window.Width = width;
                            window.Height = 820;
                            window.UpdateLayout();
                            var constrained = (System.Windows.FrameworkElement)window.Content;
                            // `ShowCode` is private and is reached by reflection. If it is
                            // renamed, `GetMethod` returns null, the `Invoke` call throws, and the
                            // failure lands in `result.txt`.
                            var show = typeof(MainWindow).GetMethod("ShowCode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            foreach (var code in new[]
                            {
                                "EnrollmentServiceConfigure:Timeout",
                                "EnrollmentRdpProvision:Interrupted"
                            })
                            {
                                show.Invoke(window, new object[] { code });
                                window.UpdateLayout();
                                var status = (System.Windows.Controls.TextBlock)window.FindName("StatusText");
                                Verify(status.Text.Contains(code), "long diagnostic includes fixed phase/reason");
                                Verify(status.TextWrapping == System.Windows.TextWrapping.Wrap, "long diagnostic uses existing wrap style");
                                // The one-pixel tolerance absorbs subpixel rounding between
                                // desired and arranged width.
                                Verify(status.ActualWidth <= constrained.ActualWidth && status.DesiredSize.Width <= status.ActualWidth + 1, "long diagnostic fits viewport");
                                // Height above two font sizes means at least two lines were laid
                                // out; for example, with a 12-pixel font the height must exceed
                                // 24.
                                Verify(status.ActualHeight > status.FontSize * 2, "long diagnostic wraps multiple lines");
                            }
                            Verify(tabs.ActualWidth <= constrained.ActualWidth, "tabs fit viewport");
                            Verify(((System.Windows.Controls.TabItem)tabs.Items[index]).IsSelected, "tab reachable");
                            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)constrained.ActualWidth, (int)constrained.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            var visual = new System.Windows.Media.DrawingVisual();
                            // Painting the content through a `VisualBrush` at (0,0) captures it
                            // without the offset it has inside the window. Rendering the element
                            // directly would include that offset.
                            using (var drawing = visual.RenderOpen())
                                drawing.DrawRectangle(new System.Windows.Media.VisualBrush(constrained), null, new System.Windows.Rect(0, 0, constrained.ActualWidth, constrained.ActualHeight));
                            bitmap.Render(visual);
                            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                            // The width is formatted as a number without decimals, so a name looks
                            // like `manager-en-2-820.png`.
                            using var file = File.Create(Path.Combine(output, $"manager-{(language == 0 ? "de" : "en")}-{index}-{width}.png"));
                            encoder.Save(file);
                        }
                    }
                    // Interface operations use deliberately invalid and synthetic values. The
                    // save case is rejected before contacting the service; no credentials are
                    // persisted and no enrollment/network request is started.
                    ((System.Windows.Controls.TextBox)window.FindName("Port")).Text = "0";
                    typeof(MainWindow).GetMethod("SaveClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(window, new object[] { window, new System.Windows.RoutedEventArgs() });
                    Verify(((System.Windows.Controls.TextBlock)window.FindName("StatusText")).Text.Contains("65535"), "save validation handler");
                    ((System.Windows.Controls.PasswordBox)window.FindName("Enrollment")).Password = "synthetic-test-only";
                    typeof(MainWindow).GetMethod("ForgetLoginClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(window, new object[] { window, new System.Windows.RoutedEventArgs() });
                    Verify(((System.Windows.Controls.PasswordBox)window.FindName("Enrollment")).Password.Length == 0, "forget clears password without credential store");
                    ((System.Windows.Controls.TextBox)window.FindName("Port")).Text = "3389";
                }

                // `false` selects the German window and `true` the English one. Each produces one
                // `update-xx-480.png` image.
                foreach (var english in new[] { false, true })
                {
                    var update = new UpdateWindow(english) { ShowActivated = false, ShowInTaskbar = false, Opacity = 0, Width = 480 };
                    try
                    {
                        update.Show();
                        // Invoking an empty action at `Loaded` priority waits until work queued at
                        // that priority has run. The checks below therefore see the loaded state.
                        update.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                        update.UpdateLayout();
                        var constrained = (System.Windows.FrameworkElement)update.Content;
                        Verify(update.Title == (english ? "Install / Update" : "Installieren / Updaten"), "localized update window");
                        var starts = 0;
                        Verify(update.StartedOperations == 0, "window construction does not start installation");
                        update.StartFromMainAction(() => starts++);
                        // The callback counts starts. Exactly one start is expected when a package
                        // was detected, and none otherwise.
                        Verify(starts == (update.HasDetectedPackage ? 1 : 0), "only explicit main action starts detected package");
                        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)constrained.ActualWidth, (int)constrained.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        var visual = new System.Windows.Media.DrawingVisual();
                        using (var drawing = visual.RenderOpen()) drawing.DrawRectangle(new System.Windows.Media.VisualBrush(constrained), null, new System.Windows.Rect(0, 0, constrained.ActualWidth, constrained.ActualHeight));
                        bitmap.Render(visual);
                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                        using var file = File.Create(Path.Combine(output, "update-" + (english ? "en" : "de") + "-480.png"));
                        encoder.Save(file);
                    }
                    finally
                    {
                        // Closing in `finally` ensures a failed `Verify` does not leave the window
                        // open; the exception still propagates to the outer handler.
                        update.Close();
                    }
                }
            }
            finally
            {
                window.Close();
            }
            // Only reached when every check passed and every snapshot was written.
            File.WriteAllText(Path.Combine(output, "result.txt"), $"PASS Manager design {checks} checks; DE/EN, three tabs,480/820 widths, native WPF rendering. No service/credentials accessed.");
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure, including a `Verify` whose message is the check name, is written as the
            // full exception text.
            File.WriteAllText(Path.Combine(output, "result.txt"), ex.ToString());
            return 1;
        }

        // Throws with the check name on the first false condition, so later checks never run.
        void Verify(bool value, string name)
        {
            if (!value)
                throw new InvalidOperationException(name);
            checks++;
        }
    }
}
