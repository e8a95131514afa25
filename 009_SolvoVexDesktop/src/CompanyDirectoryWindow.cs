/*
 * Lets a signed-in user pick a company, browse its devices a hundred at a time, and return the
 * chosen device's host locator through SelectedLocator with an OK dialog result. Every network
 * action goes through Run, which keeps one cancellable request in _request, cancels the previous
 * one and turns failures into status text. Fetch loads a page for the selected company using the
 * search text and _offset, while Reset and _generation make late results from superseded fetches
 * get dropped. A 30-second timer reloads the current page whenever no request is pending.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;
using System.Net;
using System.Net.Http;

namespace SolvoVex.Desktop;

internal sealed class CompanyDirectoryWindow:Form
{
    private readonly AccountApiClient _account;
    private readonly ComboBox _companies = new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=260,DisplayMember="Name"};
    private readonly ListView _rows=new(){Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false};
    private readonly Label _status = new(){Dock=DockStyle.Bottom,Height=65,Padding=new Padding(12)};
    private readonly TextBox _search = new(){Width=220,MaxLength=120};
    private readonly Button _next=new(){AutoSize=true,Text="→",Enabled=false};
    private readonly Button _previous=new(){AutoSize=true,Text="←",Enabled=false};
    private readonly Button _connect = new(){AutoSize=true,Text=UiLanguage.Text("directory.connect"),Enabled=false};
    private readonly System.Windows.Forms.Timer _timer=new(){Interval=30000};
    /// <summary>
    /// Non-null only while a Run call is in flight; the timer and the error handlers compare
    /// against it to tell whether a request is still current.
    /// </summary>
    private CancellationTokenSource? _request;
    private int _offset;
    /// <summary>
    /// Bumped by Reset; Fetch captures it before awaiting and discards the page if it changed
    /// meanwhile.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while LoadCompanies refills the company list, so selecting the first entry does not
    /// start a second, competing load.
    /// </summary>
    private bool _changing;
    public string? SelectedLocator { get; private set; }

    public CompanyDirectoryWindow(string broker)
    {
        _account=new AccountApiClient(broker);
        Text=UiLanguage.Text("directory.title");Font=new Font("Segoe UI",10F);ClientSize=new Size(1120,620);MinimumSize=new Size(960,540);StartPosition=FormStartPosition.CenterParent;
        var account=new FlowLayoutPanel{Dock=DockStyle.Top,Height=100,Padding=new Padding(10)};
        var login=new Button{Text=UiLanguage.Text("account.signIn"),AutoSize=true};
        var logout=new Button{Text=UiLanguage.Text("account.signOut"),AutoSize=true};
        var portal=new Button{Text=UiLanguage.Text("account.portal"),AutoSize=true};
        var refresh=new Button{Text=UiLanguage.Text("directory.refresh"),AutoSize=true};
        account.Controls.AddRange(new Control[]{_companies,login,logout,portal,_search,refresh,_previous,_next,_connect});
        foreach(var(key,width)in new[]{("directory.note",230),("directory.computer",170),("directory.id",160),("directory.state",130),("directory.version",100)})_rows.Columns.Add(UiLanguage.Text(key),width);
        Controls.Add(_rows);Controls.Add(_status);Controls.Add(account);
        _search.PlaceholderText=UiLanguage.Text("directory.searchHint");
        login.Click+=async(_,_)=>{Reset();await Run(async ct=>{await AccountLoginWindow.ShowLogin(_account,ct);await LoadCompanies(ct);});};
        logout.Click+=async(_,_)=>{Reset();_companies.Items.Clear();await Run(async ct=>await _account.Logout(ct));_status.Text=UiLanguage.Text("account.required");};
        portal.Click+=(_,_)=>_account.OpenPortal();
        refresh.Click+=async(_,_)=>{_offset=0;await Reload();};
        _companies.SelectedIndexChanged+=async(_,_)=>
        {
            if(_changing)return;
            Reset();_offset=0;await Reload();
        };
        _search.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;_offset=0;await Reload();}};
        // Pages move in steps of 100, matching the page size sent in Fetch; going back never drops
        // below offset 0.
        _previous.Click+=async(_,_)=>{_offset=Math.Max(0,_offset-100);await Reload();};
        _next.Click+=async(_,_)=>{_offset+=100;await Reload();};
        _rows.SelectedIndexChanged+=(_,_)=>_connect.Enabled=Selected()?.Online==true;
        _connect.Click+=(_,_)=>Choose();
        _rows.DoubleClick+=(_,_)=>Choose();
        Shown+=async(_,_)=>await Run(LoadCompanies);
        // Skips a tick while any request is pending, so auto-refresh never cancels a user-started
        // load.
        _timer.Tick+=async(_,_)=>{if(_request==null)await Reload();};
        _timer.Start();
    }

    private DeviceDirectoryEntry? Selected()=>_rows.SelectedItems.Count==1?_rows.SelectedItems[0].Tag as DeviceDirectoryEntry:null;
    private void Choose()
    {
        var row=Selected();
        // Only online devices of kind "solvovex" can be connected. Any other choice leaves the
        // dialog open.
        if(row is null||!row.Online||row.DeviceKind!="solvovex")return;
        SelectedLocator=row.HostLocator;DialogResult=DialogResult.OK;Close();
    }
    /// <summary>
    /// Invalidates any fetch in flight, cancels its request and clears rows and paging buttons; the
    /// caller then sets the new offset or starts the next load.
    /// </summary>
    private void Reset(){_generation++;_request?.Cancel();_rows.Items.Clear();_connect.Enabled=_next.Enabled=_previous.Enabled=false;}
    private async Task LoadCompanies(CancellationToken ct)
    {
        var profile=await _account.Profile(ct);
        if(ct.IsCancellationRequested||IsDisposed)return;
        _changing=true;_companies.Items.Clear();
        foreach(var company in profile.Organizations)_companies.Items.Add(company);
        if(_companies.Items.Count>0)_companies.SelectedIndex=0;
        _changing=false;
        if(_companies.Items.Count==0)_status.Text=UiLanguage.Text("account.noCompany");
        else await Fetch(ct);
    }
    /// <summary>
    /// Without a selected company nothing is requested, and the status text stays as it was.
    /// </summary>
    private Task Reload()=>_companies.SelectedItem is OrganizationInfo?Run(Fetch):Task.CompletedTask;
    private async Task Fetch(CancellationToken ct)
    {
        if(_companies.SelectedItem is not OrganizationInfo company)return;
        var generation=_generation;_rows.Items.Clear();_connect.Enabled=false;
        var page=await _account.SolvoVexDirectory(company.Id,new DeviceDirectoryQuery(_search.Text,_offset,100),ct);
        // Drops the result if the request was cancelled, the window closed, Reset ran, or another
        // company got selected while waiting.
        if(ct.IsCancellationRequested||IsDisposed||generation!=_generation||(_companies.SelectedItem as OrganizationInfo)?.Id!=company.Id)return;
        foreach(var row in page.Devices)
        {
            var item=new ListViewItem(row.DeviceNote){Tag=row};
            item.SubItems.AddRange([row.ComputerName,HostLocator.Format(row.HostLocator),UiLanguage.Text(row.Online?"directory.online":"directory.offline"),row.ClientVersion]);
            _rows.Items.Add(item);
        }
        // Example: offset 100, 37 devices and total 137 enable Previous and disable Next, since
        // 137 is not below 137.
        _previous.Enabled=_offset>0;_next.Enabled=_offset+page.Devices.Length<page.Total;
        _status.Text=UiLanguage.Text(page.Total==0?"account.empty":"directory.count",page.Total);
    }
    private async Task Run(Func<CancellationToken,Task> action)
    {
        _request?.Cancel();
        // Each request times out after five minutes; the source is disposed when Run returns.
        using var request=new CancellationTokenSource(TimeSpan.FromMinutes(5));
        _request=request;
        _status.Text=UiLanguage.Text("directory.loading");
        // Cancellation, including the five-minute timeout, reports a failed fetch only when this
        // request is still the current one; a request replaced by a newer Run stays silent.
        try{await action(request.Token);}
        catch(OperationCanceledException){if(!IsDisposed&&_request==request)_status.Text=UiLanguage.Text("directory.fetchFailed");}
        catch(Exception ex)
        {
            ClientDiagnostics.Exception("account","request_failed",ex);
            if(!IsDisposed&&_request==request)
            {
                Reset();
                // 401 asks for sign-in, 403 reports denied access, an unavailable directory asks
                // for a server update, and anything else is a generic failure.
                _status.Text=UiLanguage.Text(ex is CompanyDirectoryUnavailableException?"account.serverUpdateRequired":ex is HttpRequestException{StatusCode:HttpStatusCode.Unauthorized}?"account.required":ex is HttpRequestException{StatusCode:HttpStatusCode.Forbidden}?"account.denied":"account.failed");
            }
        }
        finally{if(_request==request)_request=null;}
    }
    /// <summary>
    /// Stops the timer first so no tick starts a reload during teardown, then cancels the pending
    /// request.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){_timer.Stop();_timer.Dispose();_request?.Cancel();_account.Dispose();}base.Dispose(disposing);}
}
