/*
 * Shows distribution jobs and runs from a DistributionService, edits per-target tunnel
 * preferences, and exports runtime diagnostics. A two-second timer calls Refresh, which rebuilds
 * the job and run lists only when the service revision has changed or a repaint is forced. Button
 * handlers go through Run, which allows one action at a time, disables the tabs, turns exceptions
 * into status messages held for twelve seconds, and resets the view revision so the next tick
 * repaints. Status text is kept as a delegate so a language switch can render it again.
 */
using System.IO;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SolvoVex.Localization;
namespace SolvoVex.Desktop.Wpf;
public partial class ExtendedWindow : Window
{
    /// <summary>
    /// _token comes from _lifetime, which is cancelled when the window closes, so pending exports
    /// and diagnostics calls stop.
    /// </summary>
    readonly Form1 _runtime; readonly DistributionService _service; readonly CancellationToken _token;
    /// <summary>
    /// The status is stored as a delegate, not a string, so LanguageChanged can re-evaluate it in
    /// the new language.
    /// </summary>
    Func<string> _statusText = () => ""; readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) }; readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _viewRevision of -1 means no list has been built yet, and Run resets it to that value.
    /// _ready keeps Refresh idle until the constructor finishes. Until _messageUntil, an action's
    /// message is not replaced by the service status.
    /// </summary>
    long _viewRevision=-1; bool _ready, _busy; DateTimeOffset _messageUntil; string _language = UiLanguage.CurrentCode;
    internal ExtendedWindow(Form1 runtime, DistributionService service)
    {
        _token = _lifetime.Token;
        _runtime = runtime; _service = service; InitializeComponent(); DialogWindows.Prepare(this);
        ApplyDiagnosticsLanguage();
        LanguageText.Instance.PropertyChanged += LanguageChanged;
        GdiDiagnostic.IsChecked = CaptureDiagnosticOverride.Enabled;
        Closed += (_, _) => LanguageText.Instance.PropertyChanged -= LanguageChanged;
        TunnelTarget.Text = runtime.CreateExtendedTarget();
        // _ready is set just before the first Refresh, because Refresh returns early while it is
        // false. The timer starts only after this first paint.
        _ready = true; LoadTunnel(); Refresh();
        _timer.Tick += (_, _) => Refresh(); _timer.Start();
        // After close, SetStatus sees the cancelled token and ignores late updates from actions
        // still finishing.
        Closed += (_,_) => { _timer.Stop(); _lifetime.Cancel(); _lifetime.Dispose(); };
    }
    void ApplyDiagnosticsLanguage()
    {
        // Only German is handled here; every other language code gets the English labels.
        var de = UiLanguage.CurrentCode == "de";
        DiagnosticsTab.Header = de ? "Laufzeitdiagnose" : "Runtime diagnostics";
        RefreshDiagnosticsButton.Content = de ? "Aktualisieren" : "Refresh";
        ExportDiagnosticsButton.Content = de ? "Exportieren" : "Export";
    }
    async void RefreshDiagnostics(object sender, RoutedEventArgs e) => await Run(async () =>
        RuntimeDiagnostics.Text=await _runtime.ExportRuntimeDiagnosticsAsync(_token));
    void CompareCapture(object sender, RoutedEventArgs e) => new CaptureComparisonWindow().Show();
    async void ToggleGdiDiagnostic(object sender, RoutedEventArgs e) => await Run(() =>
    {
        // A null IsChecked counts as unchecked.
        CaptureDiagnosticOverride.Set(GdiDiagnostic.IsChecked==true);
        return Task.CompletedTask;
    });
    async void ExportDiagnostics(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var json=await _runtime.ExportRuntimeDiagnosticsAsync(_token);
        RuntimeDiagnostics.Text=json;
        var save=new Microsoft.Win32.SaveFileDialog { Filter="JSON (*.json)|*.json", FileName="MelteVo-Diagnose.json" };
        if(save.ShowDialog(this)==true){
            // The diagnostics JSON is written as UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(save.FileName,json,new System.Text.UTF8Encoding(false),_token);
            SetStatus(() => UiLanguage.Text("extended.exported"));
        }
    });
    void SetStatus(Func<string> text)
    { if (_token.IsCancellationRequested) return; _statusText=text; Status.Text=text(); }
    void LanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { Status.Text=_statusText(); ApplyDiagnosticsLanguage(); Refresh(true); }
    void Refresh(bool force=false)
    {
        // Refresh does nothing while an action runs, so the lists and selection are not replaced
        // under it.
        if(!_ready||_busy)
            return;
        if(_language!=UiLanguage.CurrentCode)
        {
            _language=UiLanguage.CurrentCode;
            force=true;
        }
        // An action message stays for twelve seconds after Run ends; after that, each tick shows
        // the service status again.
        if(DateTimeOffset.UtcNow>=_messageUntil)
            SetStatus(() => _service.Status);
        // Example: if the service revision is 5 and the last build used 5, nothing is rebuilt
        // unless force is set.
        var revision=_service.Revision; if(!force&&revision==_viewRevision) return;
        var state=_service.Snapshot(); _viewRevision=revision;
        // Selections are remembered by Id because ItemsSource is replaced with new arrays and the
        // old objects may no longer be in them.
        var job=(Jobs.SelectedItem as DistributionJob)?.Id; var run=(Runs.SelectedItem as DistributionRun)?.Id;
        // Filter index 0 shows all jobs, 1 only active ones, and 2 only inactive ones. Search
        // matches name plus category, ignoring case, using the current culture.
        Jobs.ItemsSource=state.Jobs.Where(j=>
            (Search.Text.Length==0 || (j.Name+" "+j.Category).Contains(Search.Text,StringComparison.CurrentCultureIgnoreCase)) &&
            (Filter.SelectedIndex==0 || (Filter.SelectedIndex==1 && DistributionValidation.Active(j.State)) || (Filter.SelectedIndex==2 && !DistributionValidation.Active(j.State)))).ToArray();
        Jobs.SelectedItem=Jobs.Items.Cast<DistributionJob>().FirstOrDefault(x=>x.Id==job);
        // Runs are listed newest first.
        Runs.ItemsSource=state.Runs.OrderByDescending(x=>x.CreatedUtc).ToArray();
        Runs.SelectedItem=Runs.Items.Cast<DistributionRun>().FirstOrDefault(x=>x.Id==run);
    }
    async Task Run(Func<Task> action)
    {
        // A second click while an action runs is ignored without any message.
        if (_busy) return; _busy=true; Tabs.IsEnabled=false;
        try{ await action(); }
        catch(OperationCanceledException) { SetStatus(() => UiLanguage.Text("extended.cancelled")); }
        catch(Exception exception) { ClientDiagnostics.Exception("extended", "action_failed", exception); var message=exception.Message; var authentication=exception is AuthenticationException; SetStatus(() => authentication ? UiLanguage.Text("extended.accessFailed") : UiLanguage.TranslateKnown(message)); }
        finally{ _busy=false; Tabs.IsEnabled=true; _viewRevision=-1; _messageUntil=DateTimeOffset.UtcNow.AddSeconds(12); }
    }
    void FilterChanged(object sender, RoutedEventArgs e) => Refresh(true);
    void JobChanged(object sender, SelectionChangedEventArgs e) { }
    void LoadTunnel()
    {
        // A target with no saved preference shows the defaults of a new TunnelPreference.
        var value=_service.TunnelFor(TunnelTarget.Text)??new TunnelPreference();
        Automatic.IsChecked=value.Automatic; LocalPort.Text=value.LocalPort.ToString(); RemotePort.Text=value.RemotePort.ToString();
    }
    void TunnelTargetChanged(object sender, RoutedEventArgs e) => LoadTunnel();
    TunnelPreference ReadTunnel()
    {
        // Non-numeric ports throw, and Run turns the exception into a status message.
        if(!int.TryParse(LocalPort.Text,out var localPort)||!int.TryParse(RemotePort.Text,out var remotePort)) throw new InvalidDataException(UiLanguage.Text("extended.invalidPorts"));
        return new(){Target=TunnelTarget.Text,Automatic=Automatic.IsChecked==true,LocalPort=localPort,RemotePort=remotePort};
    }
    async void SaveTunnel(object sender, RoutedEventArgs e) => await Run(() =>{_service.SaveTunnel(ReadTunnel());SetStatus(() => UiLanguage.Text("extended.tunnelSaved"));return Task.CompletedTask;});
    /// <summary>
    /// The preference is saved before the tunnel start is requested, so it stays saved even if the
    /// start fails.
    /// </summary>
    async void StartTunnel(object sender, RoutedEventArgs e) => await Run(async () =>
    { var value=ReadTunnel(); _service.SaveTunnel(value); await _runtime.StartExtendedTunnel(value.Target,value.LocalPort,value.RemotePort); SetStatus(() => UiLanguage.Text("extended.tunnelRequested")); });
    async void DisconnectTunnel(object sender, RoutedEventArgs e) => await Run(_runtime.StopExtendedTunnel);
    void Edit(DistributionJob job) { if(new JobEditorWindow(_runtime,_service,job).ShowDialog()==true)Refresh(true); }
    void NewJob(object sender, RoutedEventArgs e) => Edit(new DistributionJob{Name=UiLanguage.Text("extended.newJob"),Category=UiLanguage.Text("extended.generalUpdates")});
    /// <summary>
    /// Active jobs cannot be edited; the user is told to stop them first.
    /// </summary>
    void EditJob(object sender, RoutedEventArgs e)
    { if(Jobs.SelectedItem is not DistributionJob j)return; if(DistributionValidation.Active(j.State))SetStatus(() => UiLanguage.Text("extended.stopBeforeEdit")); else Edit(j); }
    async void CopyJob(object sender, RoutedEventArgs e) => await Run(() =>{ if(Jobs.SelectedItem is DistributionJob j)Edit(_service.Copy(j)); return Task.CompletedTask;});
    /// <summary>
    /// The Refresh call here is skipped because _busy is still set; the list updates on a later
    /// tick.
    /// </summary>
    async void StopJob(object sender, RoutedEventArgs e) => await Run(async () =>{ if(Jobs.SelectedItem is DistributionJob j)await _service.StopAsync(j.Id);Refresh(true);});
    /// <summary>
    /// Starting an inactive job opens its editor; an active job raises an error shown in the
    /// status.
    /// </summary>
    async void StartJob(object sender, RoutedEventArgs e) => await Run(async () =>
    { if(Jobs.SelectedItem is not DistributionJob j)return; if(DistributionValidation.Active(j.State))throw new InvalidOperationException(UiLanguage.Text("extended.alreadyActive")); Edit(j); await Task.CompletedTask; });
    async void DeleteJob(object sender, RoutedEventArgs e) => await Run(() =>
    {
        if(Jobs.SelectedItem is not DistributionJob j) return Task.CompletedTask;
        var removeLogs=new InputField(UiLanguage.Text("extended.deleteLogs"), "", false);
        // The dialog runs DeleteJob with the checkbox value as its action, so logs are removed
        // only when the box is ticked.
        var delete=new InputDialog(UiLanguage.Text("extended.deleteJob"),UiLanguage.Text("extended.deleteJobConfirm",j.Name),UiLanguage.Text("extended.delete"),new[]{removeLogs},()=>_service.DeleteJob(j.Id,removeLogs.Checked));
        _=delete.ShowDialog();
        return Task.CompletedTask;
    });
    void RunChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no run selected, the log pane is cleared.
        if (Runs.SelectedItem is not DistributionRun r) { Log.Text=""; return; }
        // Result lines come first, then a blank line, then log entries with local timestamps.
        Log.Text=string.Join(Environment.NewLine, r.Results.Select(x=>UiLanguage.Text("extended.resultLine", x.Target.Name,UiLanguage.TranslateKnown(x.State),x.Attempts,x.Detail))) + Environment.NewLine + Environment.NewLine +
                 string.Join(Environment.NewLine, r.Log.Select(x=>$"{x.Time.LocalDateTime:dd.MM.yyyy HH:mm:ss}  {x.Recipient}  #{x.Attempt}  {x.Result}"));
    }
    async void ReuseRun(object sender, RoutedEventArgs e) => await Run(()=>{if(Runs.SelectedItem is DistributionRun r)Edit(_service.Copy(r.Definition));return Task.CompletedTask;});
    /// <summary>
    /// Only results whose State is not "Erfolgreich" become targets of the copy. Example: three
    /// results with two "Erfolgreich" give a one-target job; if all three succeeded, an error is
    /// shown instead.
    /// </summary>
    async void RetryRun(object sender, RoutedEventArgs e) => await Run(() =>
    { if(Runs.SelectedItem is not DistributionRun r)return Task.CompletedTask; if(DistributionValidation.Active(r.State))throw new InvalidOperationException(UiLanguage.Text("extended.stopRun")); var clone=DistributionValidation.Clone(r.Definition);clone.Targets=r.Results.Where(x=>x.State!="Erfolgreich").Select(x=>x.Target).ToList();if(clone.Targets.Count==0)throw new InvalidOperationException(UiLanguage.Text("extended.allSucceeded"));Edit(_service.Copy(clone)); return Task.CompletedTask; });
    async void ExportRun(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if(Runs.SelectedItem is not DistributionRun r)return; var save=new Microsoft.Win32.SaveFileDialog{Filter=UiLanguage.Text("extended.exportFilter"),FileName=$"MelteVo-Job-{r.CreatedUtc:yyyyMMdd-HHmmss}.csv"};
        // A .txt name writes the log pane as shown; any other extension writes the CSV from
        // DistributionService.Export. Both use UTF-8 with a byte order mark.
        if(save.ShowDialog(this)==true){if(Path.GetExtension(save.FileName).Equals(".txt",StringComparison.OrdinalIgnoreCase))await File.WriteAllTextAsync(save.FileName,Log.Text,new System.Text.UTF8Encoding(true),_token);else await File.WriteAllTextAsync(save.FileName,DistributionService.Export(r),new System.Text.UTF8Encoding(true),_token); SetStatus(() => UiLanguage.Text("extended.exported"));}
    });
    /// <summary>
    /// The run is deleted only after the user confirms.
    /// </summary>
    async void DeleteRun(object sender, RoutedEventArgs e) => await Run(() =>{if(Runs.SelectedItem is DistributionRun r&&DialogWindows.Confirm(UiLanguage.Text("extended.deleteRun"),UiLanguage.Text("extended.deleteRunConfirm"),UiLanguage.Text("extended.delete")))_service.DeleteRun(r.Id);return Task.CompletedTask;});
}
