/*
 * Lets the user enter a device-directory access key for one broker, keeps it in a per-broker-URL
 * key store, and pages through that broker's device list 100 entries at a time so an online device
 * can be chosen. The key buttons validate the key with DeviceDirectoryRules, save it, then call
 * FetchAsync, which queries the broker and passes the page to DisplayPage. The _request field
 * holds the current fetch's cancellation source, and each handler compares against it so only the
 * newest fetch updates the window. After an OK result, SelectedLocator holds the chosen device's
 * host locator.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
namespace SolvoVex.Desktop;
internal sealed class DeviceDirectoryWindow:Form{
 /// <summary>
 /// _activeKey is the key actually sent to the broker, which can differ from the text box until Use
 /// key succeeds. _offset is the index of the first listed row and _total the server's full match
 /// count.
 /// </summary>
 readonly BrokerApiClient _broker;readonly DirectoryViewerKeyStore _store;readonly string _brokerUrl;readonly TextBox _key,_search;readonly ListView _devices;readonly Label _status;readonly Button _previous,_next,_connect,_refresh;readonly Func<bool> _canCopy;CancellationTokenSource? _request;string? _activeKey;int _offset,_total;
 public string? SelectedLocator{get;private set;}
 public DeviceDirectoryWindow(string brokerUrl,bool allowUntrusted=false,DirectoryViewerKeyStore? store=null,Func<bool>? canCopy=null){
  // Without a store a new DirectoryViewerKeyStore is made, and without canCopy copying is always
  // allowed.
  _key=new TextBox{Width=560,UseSystemPasswordChar=true,MaxLength=80};_search=new TextBox{Width=340,MaxLength=120};_devices=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false};_status=new Label{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(10),AutoEllipsis=true};_previous=new Button{AutoSize=true,Text=UiLanguage.Text("directory.previous")};_next=new Button{AutoSize=true,Text=UiLanguage.Text("directory.next")};_connect=new Button{AutoSize=true,Text=UiLanguage.Text("directory.connect"),Enabled=false};_refresh=new Button{AutoSize=true,Text=UiLanguage.Text("directory.refresh")};_brokerUrl=brokerUrl;_broker=new BrokerApiClient(brokerUrl,allowUntrusted);_store=store??new DirectoryViewerKeyStore();_canCopy=canCopy??(()=>true);
  Text=UiLanguage.Text("directory.title");Font=new Font("Segoe UI",10);ClientSize=new Size(1100,610);MinimumSize=new Size(950,550);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
  var help=new Label{Text=UiLanguage.Text("directory.viewerHelp"),Dock=DockStyle.Top,Height=64,Padding=new Padding(10)};
  var keys=new FlowLayoutPanel{Dock=DockStyle.Top,Height=82,Padding=new Padding(10),WrapContents=true};var useKey=new Button{AutoSize=true,Text=UiLanguage.Text("directory.useKey")};var copyKey=new Button{AutoSize=true,Text=UiLanguage.Text("directory.copyKey")};var forgetKey=new Button{AutoSize=true,Text=UiLanguage.Text("directory.forgetKey")};keys.Controls.AddRange(new Control[]{_key,useKey,copyKey,forgetKey});
  var search=new FlowLayoutPanel{Dock=DockStyle.Top,Height=52,Padding=new Padding(10)};_search.PlaceholderText=UiLanguage.Text("directory.searchHint");search.Controls.AddRange(new Control[]{_search,_refresh,_previous,_next,_connect});
  foreach(var(key,width)in new[]{("directory.note",220),("directory.computer",150),("directory.id",150),("directory.addresses",180),("directory.version",85),("directory.state",155),("directory.updated",180)})_devices.Columns.Add(UiLanguage.Text(key),width);
  // WinForms docks the last-added control first, so help sits topmost, then keys, then search and
  // the status label at the bottom, and the list fills what remains.
  Controls.Add(_devices);Controls.Add(_status);Controls.Add(search);Controls.Add(keys);Controls.Add(help);
  // If loading throws, _activeKey stays null, so Shown later reports that a key is needed.
  try{_activeKey=_store.Load(brokerUrl);_key.Text=_activeKey??string.Empty;}catch{_status.Text=UiLanguage.Text("directory.storeFailed");}
  _previous.Enabled=_next.Enabled=false;
  // Refresh and Enter in the search box restart at offset 0. Previous and Next move by one page of
  // 100 and keep that offset, and Previous never goes below 0. Connect is enabled only while the
  // single selected row is online.
  Shown+=async(_,_)=>{if(_activeKey is null)_status.Text=UiLanguage.Text("directory.keyNeeded");else await FetchAsync();};_refresh.Click+=async(_,_)=>await FetchAsync();_previous.Click+=async(_,_)=>{_offset=Math.Max(0,_offset-100);await FetchAsync(false);};_next.Click+=async(_,_)=>{_offset+=100;await FetchAsync(false);};_search.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;await FetchAsync();}};_devices.SelectedIndexChanged+=(_,_)=>_connect.Enabled=SelectedEntry()?.Online==true;_devices.DoubleClick+=(_,_)=>Choose();_connect.Click+=(_,_)=>Choose();
  // The normalized key, not the raw text, goes to the clipboard, and copying is refused whenever
  // _canCopy returns false.
  copyKey.Click+=(_,_)=>{if(!_canCopy()){_status.Text=UiLanguage.Text("directory.copyWhileConnected");return;}if(!DeviceDirectoryRules.TryNormalizeAccessKey(_key.Text,out var normalized)){_status.Text=UiLanguage.Text("directory.invalidKey");return;}try{Clipboard.SetText(normalized!);_status.Text=UiLanguage.Text("directory.keyCopied");}catch{_status.Text=UiLanguage.Text("directory.copyFailed");}};
  // Saving runs before _activeKey changes, so a store failure leaves the previous key in use.
  useKey.Click+=async(_,_)=>{if(!DeviceDirectoryRules.TryNormalizeAccessKey(_key.Text,out var normalized)){_status.Text=UiLanguage.Text("directory.invalidKey");return;}try{_store.Save(brokerUrl,normalized);_activeKey=normalized;ClearResults();await FetchAsync();}catch{_status.Text=UiLanguage.Text("directory.storeFailed");}};
  forgetKey.Click+=(_,_)=>{try{_store.Save(brokerUrl,null);_activeKey=null;_key.Clear();ClearResults();_status.Text=UiLanguage.Text("directory.keyForgotten");}catch{_status.Text=UiLanguage.Text("directory.storeFailed");}};
 }
 DeviceDirectoryEntry? SelectedEntry()=>_devices.SelectedItems.Count==1?_devices.SelectedItems[0].Tag as DeviceDirectoryEntry:null;
 void Choose(){var selected=SelectedEntry();if(selected?.Online!=true)return;SelectedLocator=selected.HostLocator;DialogResult=DialogResult.OK;Close();}
 /// <summary>
 /// _request is cleared before Cancel, so the cancelled fetch sees it is no longer current and
 /// leaves the status text and Refresh button alone.
 /// </summary>
 void ClearResults(){var old=_request;_request=null;old?.Cancel();_devices.Items.Clear();_next.Enabled=_previous.Enabled=_connect.Enabled=false;_offset=_total=0;_refresh.Enabled=true;}
 /// <summary>
 /// Errors are mapped to status text: 401 or 403 asks for server access, 404 asks for a server
 /// update, and anything else is logged and shown as a failed fetch. Refresh is re-enabled in the
 /// finally block only if this fetch is still current.
 /// </summary>
 async Task FetchAsync(bool reset=true){
  if(_activeKey is null){_status.Text=UiLanguage.Text("directory.keyNeeded");return;}
  // Any earlier fetch is cancelled first. The 15-second timeout surfaces as
  // OperationCanceledException, which still reports a failed fetch while this request is current.
  _request?.Cancel();using var request=new CancellationTokenSource(TimeSpan.FromSeconds(15));_request=request;if(reset)_offset=0;
  _refresh.Enabled=_next.Enabled=_previous.Enabled=_connect.Enabled=false;_status.Text=UiLanguage.Text("directory.loading");
  // A reply that arrives after disposal, cancellation or a newer request is discarded.
  try{var page=await _broker.QueryServerDirectoryAsync(_activeKey,new DeviceDirectoryQuery(_search.Text,_offset,100),request.Token);if(IsDisposed||request.IsCancellationRequested||!ReferenceEquals(_request,request))return;DisplayPage(page);}
  catch(OperationCanceledException){if(!IsDisposed&&ReferenceEquals(_request,request))_status.Text=UiLanguage.Text("directory.fetchFailed");}
  catch(Exception ex){ClientDiagnostics.Exception("directory","fetch_failed",ex);if(!IsDisposed&&ReferenceEquals(_request,request)){_devices.Items.Clear();_status.Text=UiLanguage.Text(ex is HttpRequestException{StatusCode:HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden}?"directory.serverAccessRequired":ex is HttpRequestException{StatusCode:HttpStatusCode.NotFound}?"directory.serverUpdateRequired":"directory.fetchFailed");}}
  finally{if(!IsDisposed&&ReferenceEquals(_request,request)){_request=null;_refresh.Enabled=true;}}
 }
 internal void DisplayPage(DeviceDirectoryPage page){
  // Each item's Tag holds its entry, which SelectedEntry reads back.
  _devices.BeginUpdate();try{_devices.Items.Clear();foreach(var device in page.Devices){var item=new ListViewItem(device.DeviceNote){Tag=device};item.SubItems.AddRange(new[]{device.ComputerName,HostLocator.Format(device.HostLocator),string.Join(", ",device.LocalAddresses),device.ClientVersion,UiLanguage.Text(device.Online?"directory.online":"directory.offline"),device.UpdatedUtc.LocalDateTime.ToString("g")});_devices.Items.Add(item);}}finally{_devices.EndUpdate();}
  // Offset and total come from the server's page. With offset 100, 100 devices and total 250, 200
  // < 250 enables Next. With offset 200 and 50 devices, 250 < 250 is false, so Next is disabled.
  _offset=page.Offset;_total=page.Total;_previous.Enabled=_offset>0;_next.Enabled=_offset+page.Devices.Length<_total;_status.Text=UiLanguage.Text(_total==0?"directory.empty":"directory.count",_total);
 }
 /// <summary>
 /// The pending fetch is cancelled before the broker client is disposed.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){var request=_request;_request=null;request?.Cancel();_broker.Dispose();}base.Dispose(disposing);}
}
