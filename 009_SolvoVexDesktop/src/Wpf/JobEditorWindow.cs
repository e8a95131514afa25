/*
 * A WPF dialog that edits a cloned distribution job: its recipients, source files and folders,
 * schedule, retry and conflict settings. Button handlers pass their work to Run, which lets one
 * action run at a time, disables the tabs and turns exceptions into localized status text. ReadJob
 * rebuilds the job from the controls on each use, and a successful Save puts the service's
 * returned copy back into _job. Status and source-summary texts are kept as functions so a
 * language change can render them again. A lifetime token, cancelled when the window closes, stops
 * pending service calls and the background source count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop.Wpf;

public partial class JobEditorWindow : Window {
    private readonly Form1 _runtime;
    private readonly DistributionService _service;
    private DistributionJob _job;
    private readonly ObservableCollection<DistributionTarget> _targets;
    private readonly ObservableCollection<string> _sources;
    private readonly CancellationToken _token;
    private bool _busy;
    private int _sourceGeneration;
    /// <summary>
    /// The text is kept as a function so LanguageChanged can render it again in the new language.
    /// Calls after cancellation are ignored so nothing writes to a closing window.
    /// </summary>
    private void SetStatus(Func<string> text) {
        if (_token.IsCancellationRequested) return;
        _statusText = text;
        Status.Text = text();
    }

    /// <summary>
    /// Re-evaluates the stored functions, so captured values such as counts and names stay and only
    /// the wording changes.
    /// </summary>
    private void LanguageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        Status.Text = _statusText();
        SourceSummary.Text = _sourceSummaryText();
    }

    private void SetSourceSummary(Func<string> text) {
        if (_token.IsCancellationRequested) return;
        _sourceSummaryText = text;
        SourceSummary.Text = text();
    }

    /// <summary>
    /// Empty defaults let LanguageChanged run before any status or summary was set.
    /// </summary>
    private Func<string> _statusText = () => "";
    private Func<string> _sourceSummaryText = () => "";

    /// <summary>
    /// Cancelled either by the Closed handler or by CloseEditor, which also disposes it; that is
    /// why the Closed handler catches ObjectDisposedException.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;

    /// <summary>
    /// Edits a copy of job; lists, saving and activation go through service. Times show in the
    /// same invariant format ReadTime accepts.
    /// </summary>
    internal JobEditorWindow(Form1 runtime, DistributionService service, DistributionJob job) {
        _runtime = runtime;
        _service = service;
        _job = DistributionValidation.Clone(job);
        _targets = new ObservableCollection<DistributionTarget>(_job.Targets);
        _sources = new ObservableCollection<string>(_job.Sources);
        _lifetime = new CancellationTokenSource();
        _token = _lifetime.Token;
        InitializeComponent();
        DialogWindows.Prepare(this);
        JobName.Text = _job.Name;
        Category.Text = _job.Category;
        Destination.Text = _job.Destination;
        // A start at or before now shows as immediate, but the time box still gets the stored
        // value, so unticking the box keeps it.
        Immediately.IsChecked = _job.StartUtc <= DateTimeOffset.Now;
        StartTime.Text = _job.StartUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        HasDeadline.IsChecked = _job.DeadlineUtc is not null;
        // Without a deadline the box is prefilled with start plus seven days, for example a start
        // at 10:00 gives 10:00 a week later. It is read only when HasDeadline is ticked.
        Deadline.Text = (_job.DeadlineUtc ?? _job.StartUtc.AddDays(7)).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        RetryMinutes.Text = _job.RetryMinutes.ToString(CultureInfo.InvariantCulture);
        MaxRetries.Text = _job.MaxRetries.ToString(CultureInfo.InvariantCulture);
        // The index is the policy's value (ReadJob casts it back); Cancel is not offered.
        Conflict.ItemsSource = new[] { "Fail", "Skip", "Replace", "KeepBoth" }.Select(UiLanguage.TranslateKnown).ToArray();
        Conflict.SelectedIndex = (byte)_job.Conflict;
        Targets.ItemsSource = _targets;
        Sources.ItemsSource = _sources;
        RefreshLists();
        // UpdateSources is async void, so the first count runs in the background and the
        // constructor does not wait for it.
        UpdateSources();
        LanguageText.Instance.PropertyChanged += LanguageChanged;
        // The shared LanguageText would otherwise keep the window alive; pending work stops with it.
        Closed += (_, _) => {
            LanguageText.Instance.PropertyChanged -= LanguageChanged;
            try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
        };
    }

    /// <summary>
    /// A click while _busy is set is dropped, not queued. The message and the HTTP flag are copied
    /// into locals so the status function captures only them. An HTTP failure shows a
    /// host-unavailable text, and any other message goes through TranslateKnown.
    /// </summary>
    private async Task Run(Func<Task> action) {
        if (_busy) return;
        _busy = true;
        EditorTabs.IsEnabled = false;
        try { await action(); }
        catch(OperationCanceledException) { SetStatus(() => UiLanguage.Text("extended.cancelled")); }
        catch(Exception error) {
            ClientDiagnostics.Exception("job_editor", "action_failed", error);
            var message = error.Message;
            var http = error is HttpRequestException;
            SetStatus(()=> http ? UiLanguage.Text("extended.hostUnavailable") : UiLanguage.TranslateKnown(message));
        }
        finally { _busy = false; EditorTabs.IsEnabled = true; }
    }

    /// <summary>
    /// Parses exactly "dd.MM.yyyy HH:mm:ss" as local time. A time in a daylight-saving gap or
    /// overlap is rejected because it has no single offset. The offset used is the local one at
    /// that moment.
    /// </summary>
    private static DateTimeOffset ReadTime(string value) {
        if(!DateTime.TryParseExact(value.Trim(),"dd.MM.yyyy HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out var local)
           || TimeZoneInfo.Local.IsInvalidTime(local) || TimeZoneInfo.Local.IsAmbiguousTime(local)) throw new InvalidDataException(UiLanguage.Text("extended.invalidTime"));
        return new DateTimeOffset(local,TimeZoneInfo.Local.GetUtcOffset(local));
    }

    /// <summary>
    /// The retry fields are parsed with the current culture and are not range-checked here.
    /// Properties that are not on the form carry over from _job through the with-copy.
    /// "Immediately" takes the current time at the moment the job is read.
    /// </summary>
    private DistributionJob ReadJob() {
        if(!int.TryParse(RetryMinutes.Text,out var minutes)
           || !int.TryParse(MaxRetries.Text,out var retries)) throw new InvalidDataException(UiLanguage.Text("extended.invalidRetries"));
        return _job with {
            Name=JobName.Text.Trim(), Category=Category.Text.Trim(),
            Targets=[.._targets], Sources=[.._sources], Destination=Destination.Text,
            StartUtc=Immediately.IsChecked==true?DateTimeOffset.Now:ReadTime(StartTime.Text),
            DeadlineUtc=HasDeadline.IsChecked==true?ReadTime(Deadline.Text):null,
            RetryMinutes=minutes, MaxRetries=retries,
            Conflict=(FileConflictPolicy)(byte)Conflict.SelectedIndex
        };
    }

    /// <summary>
    /// Saves without Validate, so an incomplete draft can be stored. The job the service returns
    /// replaces _job, and later reads build on it.
    /// </summary>
    private async void SaveDraft(object sender, RoutedEventArgs e) => await Run(() => {
        _job=_service.Save(ReadJob());
        SetStatus(()=>UiLanguage.Text("extended.draftSaved"));
        return Task.CompletedTask;
    });

    /// <summary>
    /// Activation requires full validation. A start more than two seconds in the past is rejected,
    /// and the small tolerance lets an "Immediately" start taken moments earlier pass. The job is
    /// saved before ActivateAsync, and DialogResult is set only if both succeed.
    /// </summary>
    private async void ActivateJob(object sender, RoutedEventArgs e) => await Run(async () => {
        var job=ReadJob();
        DistributionValidation.Validate(job,true);
        if(job.StartUtc<DateTimeOffset.Now.AddSeconds(-2)) throw new InvalidDataException(UiLanguage.Text("extended.pastStart"));
        SetStatus(()=>UiLanguage.Text("extended.savingSources"));
        _job=_service.Save(job);
        await _service.ActivateAsync(_job,_token);
        DialogResult=true;
    });

    /// <summary>
    /// Targets are checked one at a time. The progress number is ready plus failures plus one, so
    /// after one success and one failure out of five it shows 3 of 5. Only cancellation of the
    /// window's token ends the loop through Run. Any other error, including a cancellation from
    /// elsewhere, is logged and the target is counted as not ready.
    /// </summary>
    private async void CheckJob(object sender, RoutedEventArgs e) => await Run(async () => {
        var job=ReadJob();
        DistributionValidation.Validate(job,true);
        var ready=0; var failures=new List<string>();
        foreach(var target in job.Targets) {
            SetStatus(()=>UiLanguage.Text("extended.checkingTarget",ready+failures.Count+1,job.Targets.Count));
            try { await _service.CheckAccessAsync(target,_token); ready++; }
            catch(OperationCanceledException) when(_token.IsCancellationRequested) { throw; }
            catch(Exception error) {
                ClientDiagnostics.Exception("job_editor","target_check_failed",error);
                failures.Add(target.Name);
            }
        }
        SetStatus(() => UiLanguage.Text("extended.checkSummary",ready,job.Targets.Count) +
                        (failures.Count==0?UiLanguage.Text("extended.permissionsLater"):
                         UiLanguage.Text("extended.notReady")+string.Join(", ",failures)));
    });

    /// <summary>
    /// Closing through this button cancels and disposes the token first. The Closed handler then
    /// cancels again and catches the disposed exception.
    /// </summary>
    private void CloseEditor(object sender, RoutedEventArgs e) { _lifetime.Cancel(); _lifetime.Dispose(); Close(); }

    private void PickTargets(object sender, RoutedEventArgs e) {
        var picker=new TargetPickerWindow(_runtime);
        if(picker.ShowDialog() ==true) Add(picker.SelectedTargets);
    }

    /// <summary>
    /// Duplicates are found by Key, and a duplicate leaves the existing entry unchanged. New
    /// entries are clones, so they share no instance with the picker or a saved list.
    /// </summary>
    private void Add(IEnumerable<DistributionTarget> targets) {
        foreach(var target in targets) if(!_targets.Any(x=>x.Key==target.Key)) _targets.Add(DistributionValidation.Clone(target));
        SetStatus(()=>UiLanguage.Text("extended.recipientCount",_targets.Count));
    }

    private async void AddTarget(object sender, RoutedEventArgs e) => await Run(() => {
        // A blank name gets a numbered default from the current count plus one. The single target
        // is wrapped in a throwaway job so Validate can check it, and a failure reaches the status
        // through Run. The address box is cleared only after a successful add.
        var target=new DistributionTarget { Name=TargetName.Text.Trim(), Target=TargetAddress.Text, Broker=TargetBroker.Text.Trim() };
        if(target.Name.Length==0) target.Name=UiLanguage.Text("extended.deviceName",_targets.Count+1);
        var job=new DistributionJob { Targets=[target] };
        DistributionValidation.Validate(job,false);
        Add(job.Targets);
        TargetAddress.Clear();
        return Task.CompletedTask;
    });

    private void RemoveTargets(object sender, RoutedEventArgs e) {
        foreach(var target in Targets.SelectedItems.Cast<DistributionTarget>().ToArray()) _targets.Remove(target);
    }

    private async void SetCredential(object sender, RoutedEventArgs e) => await Run(async () => {
        if(Targets.SelectedItem is not DistributionTarget target) throw new InvalidDataException(UiLanguage.Text("extended.selectRecipient"));
        // The password is cleared in finally on every outcome. The dialog accepts input only after
        // ValidateAuthenticationPassword, and Items.Refresh redraws the list after the credential
        // is saved.
        var field=new InputField(UiLanguage.Text("extended.hostPassword"),"",true,false,UnattendedAccessCrypto.MaximumPasswordLength);
        try {
            var dialog=new InputDialog(UiLanguage.Text("extended.saveAccess"),
                UiLanguage.Text("extended.accessHelp"),UiLanguage.Text("extended.checkSave"),
                [field],()=>UnattendedAccessCrypto.ValidateAuthenticationPassword(field.Value),true);
            if(dialog.ShowDialog()!=true) return;
            SetStatus(()=>UiLanguage.Text("extended.checkingAccess"));
            await _service.SaveCredentialAsync(target,field.Value,_token);
            Targets.Items.Refresh();
            SetStatus(()=>UiLanguage.Text("extended.accessSaved"));
        } finally { field.Value=""; }
    });

    /// <summary>
    /// Lists are shown sorted by name from a fresh service snapshot.
    /// </summary>
    private void RefreshLists() => Lists.ItemsSource = _service.Snapshot().Lists.OrderBy(x=>x.Name).ToArray();

    private void LoadList(object sender, RoutedEventArgs e) {
        // Loading merges the list into the current recipients instead of replacing them. Setting
        // ListName lets a later SaveList overwrite this same list.
        if(Lists.SelectedItem is RecipientList list) { Add(list.Targets); ListName.Text=list.Name; }
    }

    private async void SaveList(object sender, RoutedEventArgs e) => await Run(() => {
        // Names are matched case-insensitively in the current culture. Reusing the existing Id
        // makes the save replace that list, and a declined confirmation leaves everything
        // unchanged.
        var existing=_service.Snapshot().Lists.FirstOrDefault(x=>x.Name.Equals(ListName.Text.Trim(),StringComparison.CurrentCultureIgnoreCase));
        if(existing is not null && !DialogWindows.Confirm(UiLanguage.Text("extended.replaceList"),UiLanguage.Text("extended.replaceListConfirm"),UiLanguage.Text("extended.replace"))) return Task.CompletedTask;
        _service.SaveList(new RecipientList { Id=existing?.Id??Guid.NewGuid(), Name=ListName.Text.Trim(), Targets=[.._targets] });
        RefreshLists();
        SetStatus(()=>UiLanguage.Text("extended.listSaved"));
        return Task.CompletedTask;
    });

    private async void DeleteList(object sender, RoutedEventArgs e) => await Run(() => {
        // With no selection, or a declined confirmation, nothing is deleted.
        if(Lists.SelectedItem is RecipientList list && DialogWindows.Confirm(UiLanguage.Text("extended.deleteList"),UiLanguage.Text("extended.deleteListConfirm"),UiLanguage.Text("extended.delete"))) {
            _service.DeleteList(list.Id); RefreshLists();
        }
        return Task.CompletedTask;
    });

    private void PickFiles(object sender, RoutedEventArgs e) {
        var dialog=new OpenFileDialog { Multiselect=true, CheckFileExists=true, Title=UiLanguage.Text("extended.sourceFilesTitle") };
        // Paths that are already listed are skipped by exact string match. The count is refreshed
        // even when the dialog is cancelled.
        if(dialog.ShowDialog(this) ==true) foreach(var file in dialog.FileNames) if(!_sources.Contains(file)) _sources.Add(file);
        UpdateSources();
    }

    private void PickFolder(object sender, RoutedEventArgs e) {
        var dialog=new OpenFolderDialog { Title=UiLanguage.Text("extended.sourceFolderTitle") };
        if(dialog.ShowDialog(this) ==true && !_sources.Contains(dialog.FolderName)) _sources.Add(dialog.FolderName);
        UpdateSources();
    }

    private void RemoveSources(object sender, RoutedEventArgs e) {
        foreach(var item in Sources.SelectedItems.Cast<string>().ToArray()) _sources.Remove(item);
        UpdateSources();
    }

    /// <summary>
    /// Each call takes a new generation number, and only the latest call may write its result, so a
    /// slow older count that finishes late cannot overwrite a newer one. The list is copied on the
    /// UI thread before the scan starts.
    /// </summary>
    private async void UpdateSources() {
        var generation=++_sourceGeneration;
        var sources=_sources.ToArray();
        SetSourceSummary(() => UiLanguage.Text("extended.countingSources",sources.Length));
        try {
            var totals=await Task.Run(()=>{
                long bytes=0; var files=0;
                // Folders are searched recursively, and reparse points are skipped. Because
                // inaccessible entries are not ignored, one unreadable folder fails the whole
                // count.
                var enumeration=new EnumerationOptions { RecurseSubdirectories=true,IgnoreInaccessible=false,
                    AttributesToSkip=FileAttributes.ReparsePoint };
                foreach(var source in sources) foreach(var file in Directory.Exists(source)?
                            Directory.EnumerateFiles(source,"*",enumeration):[source]) {
                    _token.ThrowIfCancellationRequested();
                    // More than 250,000 files ends the count with an error, and the checked
                    // addition throws if the byte total overflows.
                    if(++files>250_000) throw new InvalidDataException(UiLanguage.Text("extended.tooManyFiles"));
                    bytes=checked(bytes+new FileInfo(file).Length);
                }
                return (files,bytes);
            },_token);
            // Bytes are shown in mebibytes, for example 3,145,728 bytes becomes 3.0.
            if(generation==_sourceGeneration && !_token.IsCancellationRequested) SetSourceSummary(() => UiLanguage.Text("extended.sourceSummary",sources.Length,totals.files,totals.bytes/1048576.0));
        } catch(OperationCanceledException) { }
        catch(Exception error) {
            ClientDiagnostics.Exception("job_editor","source_scan_failed",error);
            // Cancellation is silent, and a failure is shown only if no newer count has started.
            if(generation==_sourceGeneration) SetSourceSummary(()=>UiLanguage.Text("extended.sourcesUnavailable"));
        }
    }
}
