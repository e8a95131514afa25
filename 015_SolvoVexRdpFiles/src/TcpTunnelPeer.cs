/*
 * Multiplexes TCP connections over one framed message channel: the non-host side hands accepted
 * sockets to ForwardAsync, and the host dials the requested loopback port for each. Inbound bytes
 * go through Receive, which rebuilds length-prefixed frames and dispatches them to Handle, while
 * every outbound frame passes through Send, one at a time. StartAsync must run first so the
 * non-host sends Hello, and streams open only after the handshake completes Ready. Each stream
 * runs two Pump loops under an eight-frame credit window, and a protocol or send failure ends the
 * whole peer through EndPeer, which resolves Completion.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
namespace SolvoVex.RdpFiles;
public sealed class TcpTunnelPeer(bool host,Func<ReadOnlyMemory<byte>,CancellationToken,ValueTask>send,Action? validateSession=null):IAsyncDisposable{
 /// <summary>
 /// A body is 1 kind byte, 4 id bytes and up to ChunkBytes of payload, so MaximumBody is 32773.
 /// </summary>
 public const string ChannelName="jrtcp";public const int MaximumStreams=32,ChunkBytes=32768;const int Window=8,MaximumBody=ChunkBytes+5;
 readonly object _gate=new();readonly bool _host=host;readonly Func<ReadOnlyMemory<byte>,CancellationToken,ValueTask>_send=send?? throw new ArgumentNullException(nameof(send));readonly Dictionary<int,Connection>_connections=[];readonly HashSet<Task>_jobs=[];readonly SemaphoreSlim _sendGate=new(1,1);readonly CancellationTokenSource _stop=new();
 readonly TaskCompletionSource _ready=new(TaskCreationOptions.RunContinuationsAsynchronously),_completion=new(TaskCreationOptions.RunContinuationsAsynchronously);
 /// <summary>
 /// _frame holds one partial frame and _used counts its bytes; _nextId is the last stream id this
 /// side issued, _lastRemote the last id the host accepted.
 /// </summary>
 readonly Action? _validate=validateSession;CancellationTokenRegistration _registration;byte[]_frame=new byte[MaximumBody+4];int _used,_nextId,_lastRemote,_started;bool _handshake;Task? _disposal,_startTask;
 enum Kind:byte{Hello=1,Ready=2,Open=3,Opened=4,Data=5,Credit=6,End=7,Close=8}
 public Task Ready=>_ready.Task;public Task Completion=>_completion.Task;public int ActiveStreams{get{lock(_gate)return _connections.Count;}}
 /// <summary>
 /// Repeated calls return the first start task, and cancelling ct ends the peer without an error.
 /// </summary>
 public Task StartAsync(CancellationToken ct=default){lock(_gate){if(_started!=0)return _startTask??Task.CompletedTask;if(_disposal!=null)return Task.FromException(new ObjectDisposedException(nameof(TcpTunnelPeer)));_started=1;_registration=ct.Register(()=>EndPeer(null));_startTask=_host?Task.CompletedTask:Send(Kind.Hello,0,new byte[]{1},_stop.Token);Track(_startTask);return _startTask;}}
 /// <summary>
 /// Frames may be split or joined across calls: the first 4 bytes give the body length, then bytes
 /// are copied until need = body + 4. For example, body 5 gives need 9 and an empty payload. Any
 /// exception, including one from Handle, ends the peer, and later calls return at once because
 /// _stop is cancelled.
 /// </summary>
 public void Receive(ReadOnlySpan<byte> bytes){lock(_gate){if(_stop.IsCancellationRequested)return;try{while(!bytes.IsEmpty){int need=4;if(_used>=4){int body=BinaryPrimitives.ReadInt32LittleEndian(_frame);if(body is<5 or>MaximumBody)throw new InvalidDataException("InvalidTcpFrame");need=body+4;}int take=Math.Min(need-_used,bytes.Length);bytes[..take].CopyTo(_frame.AsSpan(_used));_used+=take;bytes=bytes[take..];if(_used==need&&need>4){Handle((Kind)_frame[4],BinaryPrimitives.ReadInt32LittleEndian(_frame.AsSpan(5)),_frame.AsSpan(9,need-9));_used=0;}}}catch(Exception error){EndPeer(error);}}}
 void Handle(Kind kind,int id,ReadOnlySpan<byte>payload){
  // Each side accepts one handshake frame with id 0 and payload {1}: the host only Hello, the
  // non-host only Ready. The host answers with Ready.
  if(kind is Kind.Hello or Kind.Ready){if(_handshake||id!=0||payload.Length!=1||payload[0]!=1||_host!=(kind==Kind.Hello))throw new InvalidDataException("TcpHandshakeRequired");_handshake=true;_ready.TrySetResult();if(_host)Track(Send(Kind.Ready,0,new byte[]{1},_stop.Token));return;}
  if(!_handshake||id<=0)throw new InvalidDataException("TcpHandshakeRequired");
  // Remote ids must strictly increase. The socket connects in the tracked Host task, so Receive
  // never waits on a connect, and a throwing validate callback ends the peer.
  if(kind==Kind.Open){if(!_host||payload.Length!=2||id<=_lastRemote||_connections.Count>=MaximumStreams)throw new InvalidDataException("InvalidTcpOpen");_lastRemote=id;int port=BinaryPrimitives.ReadUInt16LittleEndian(payload);if(port==0)throw new InvalidDataException("InvalidTcpPort");_validate?.Invoke();Connection added=new(id,new TcpClient(AddressFamily.InterNetwork),_stop.Token,CancellationToken.None);_connections.Add(id,added);Track(Host(added,port));return;}
  // An unknown id at or below the highest id already used belongs to a stream this side closed, so
  // its frame is dropped; a higher unknown id is an error.
  if(!_connections.TryGetValue(id,out Connection? connection)){if(id<=(_host?_lastRemote:_nextId))return;throw new InvalidDataException("UnknownTcpStream");}
  switch(kind){
   case Kind.Opened when !_host&&payload.IsEmpty:connection.Opened.TrySetResult();break;
   // Incoming holds Window chunks and the sender spends a credit per chunk, so a failed TryWrite
   // means the sender exceeded its window.
   case Kind.Data when payload.Length is>0 and<=ChunkBytes:if(connection.RemoteEnded||!connection.Opened.Task.IsCompletedSuccessfully||!connection.Incoming.Writer.TryWrite(payload.ToArray()))throw new InvalidDataException("TcpWindowExceeded");break;
   // Credits starts full, so a Credit beyond Window makes Release throw, which ends the peer.
   case Kind.Credit when payload.IsEmpty:connection.Credits.Release();break;
   // Completing Incoming lets WriteSocket drain the queued chunks and then shut down the socket's
   // send side.
   case Kind.End when payload.IsEmpty:if(connection.RemoteEnded||!connection.Opened.Task.IsCompletedSuccessfully)throw new InvalidDataException("InvalidTcpEnd");connection.RemoteEnded=true;connection.Incoming.Writer.TryComplete();break;
   case Kind.Close when payload.IsEmpty:connection.Cancel();break;
   default:throw new InvalidDataException("InvalidTcpControl");
  }
 }
 public Task ForwardAsync(TcpClient accepted,int remotePort,CancellationToken ct=default){ArgumentNullException.ThrowIfNull(accepted);if(_host||remotePort is<1 or>65535){accepted.Dispose();throw new ArgumentException("InvalidTcpForward");}lock(_gate){if(_disposal!=null){accepted.Dispose();return Task.FromException(new ObjectDisposedException(nameof(TcpTunnelPeer)));}Task job=ForwardCore(accepted,remotePort,ct);Track(job);return job;}}
 /// <summary>
 /// The int.MaxValue check keeps ++_nextId from overflowing. The host gets 10 seconds to answer
 /// Opened. If no connection was created, only the accepted socket is disposed.
 /// </summary>
 async Task ForwardCore(TcpClient accepted,int port,CancellationToken ct){Connection? connection=null;try{await Ready.WaitAsync(ct).ConfigureAwait(false);Task opening;lock(_gate){_stop.Token.ThrowIfCancellationRequested();ct.ThrowIfCancellationRequested();if(_connections.Count>=MaximumStreams||_nextId==int.MaxValue)throw new IOException("TcpStreamLimit");connection=new(++_nextId,accepted,_stop.Token,ct);_connections.Add(connection.Id,connection);byte[]open=new byte[2];BinaryPrimitives.WriteUInt16LittleEndian(open,(ushort)port);opening=Send(Kind.Open,connection.Id,open,connection.Token);}await opening.ConfigureAwait(false);await connection.Opened.Task.WaitAsync(TimeSpan.FromSeconds(10),connection.Token).ConfigureAwait(false);await Pump(connection).ConfigureAwait(false);}finally{if(connection!=null)await Close(connection).ConfigureAwait(false);else accepted.Dispose();}}
 /// <summary>
 /// Connect is capped at 5 seconds. Socket, I/O, timeout and cancellation errors end only this
 /// stream, and any other error ends the whole peer. Opened is set before its frame is sent, so
 /// Data that follows is accepted.
 /// </summary>
 async Task Host(Connection connection,int port){try{using(CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(connection.Token)){deadline.CancelAfter(TimeSpan.FromSeconds(5));await connection.Client.ConnectAsync(IPAddress.Loopback,port,deadline.Token).ConfigureAwait(false);}_validate?.Invoke();connection.Opened.TrySetResult();await Send(Kind.Opened,connection.Id,ReadOnlyMemory<byte>.Empty,connection.Token).ConfigureAwait(false);await Pump(connection).ConfigureAwait(false);}catch(Exception error)when(error is IOException or SocketException or OperationCanceledException or TimeoutException){}catch(Exception error)when(connection.Token.IsCancellationRequested&&error is InvalidOperationException){}catch(Exception error){EndPeer(error);}finally{await Close(connection).ConfigureAwait(false);}}
 /// <summary>
 /// await await rethrows the error of whichever loop ends first, and Graceful is set only when both
 /// finish without error. The finally cancels the connection so the other loop stops, swallowing
 /// its error.
 /// </summary>
 async Task Pump(Connection connection){NetworkStream stream=connection.Client.GetStream();Task read=ReadSocket(connection,stream),write=WriteSocket(connection,stream);try{await await Task.WhenAny(read,write).ConfigureAwait(false);await Task.WhenAll(read,write).ConfigureAwait(false);connection.Graceful=true;}finally{connection.Cancel();try{await Task.WhenAll(read,write).ConfigureAwait(false);}catch{}}}
 /// <summary>
 /// Taking a credit before each read caps unacknowledged Data frames at Window. A zero-byte read
 /// means the local side finished sending, and that is forwarded as End.
 /// </summary>
 async Task ReadSocket(Connection connection,NetworkStream stream){byte[]buffer=new byte[ChunkBytes];while(true){await connection.Credits.WaitAsync(connection.Token).ConfigureAwait(false);int count=await stream.ReadAsync(buffer,connection.Token).ConfigureAwait(false);if(count==0){await Send(Kind.End,connection.Id,ReadOnlyMemory<byte>.Empty,connection.Token).ConfigureAwait(false);return;}await Send(Kind.Data,connection.Id,buffer.AsMemory(0,count),connection.Token).ConfigureAwait(false);}}
 /// <summary>
 /// Credit is sent only after a chunk reaches the socket, so a slow local reader slows the remote
 /// sender.
 /// </summary>
 async Task WriteSocket(Connection connection,NetworkStream stream){await foreach(byte[] chunk in connection.Incoming.Reader.ReadAllAsync(connection.Token).ConfigureAwait(false)){await stream.WriteAsync(chunk,connection.Token).ConfigureAwait(false);await Send(Kind.Credit,connection.Id,ReadOnlyMemory<byte>.Empty,connection.Token).ConfigureAwait(false);}connection.Client.Client.Shutdown(SocketShutdown.Send);}
 /// <summary>
 /// Close goes out only for a non-graceful end while the peer runs. It uses the peer token because
 /// the connection token is already cancelled, and its errors are ignored because Send has already
 /// ended the peer.
 /// </summary>
 async Task Close(Connection connection){connection.Cancel();lock(_gate)_connections.Remove(connection.Id);try{if(!connection.Graceful&&!_stop.IsCancellationRequested)await Send(Kind.Close,connection.Id,ReadOnlyMemory<byte>.Empty,_stop.Token).ConfigureAwait(false);}catch{}connection.Dispose();}
 /// <summary>
 /// For example, a 10-byte payload builds a 19-byte frame with length field 15. ct bounds only the
 /// wait for the gate, while the write gets 5 seconds or until the peer stops.
 /// </summary>
 async Task Send(Kind kind,int id,ReadOnlyMemory<byte>payload,CancellationToken ct){await _sendGate.WaitAsync(ct).ConfigureAwait(false);try{byte[]frame=new byte[9+payload.Length];BinaryPrimitives.WriteInt32LittleEndian(frame,frame.Length-4);frame[4]=(byte)kind;BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(5),id);payload.CopyTo(frame.AsMemory(9));using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(5));await _send(frame,deadline.Token).ConfigureAwait(false);}catch(Exception error){EndPeer(error);throw;}finally{_sendGate.Release();}}
 /// <summary>
 /// Callers hold _gate, and the lock is reentrant, so a job that has already finished can remove
 /// itself synchronously. Reading Exception keeps faults from going unobserved.
 /// </summary>
 void Track(Task job){_jobs.Add(job);job.ContinueWith(done=>{lock(_gate)_jobs.Remove(done);_=done.Exception;},CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);}
 /// <summary>
 /// Runs once. Cancelling _stop also cancels every connection token linked to it, and a null or
 /// cancellation error completes Completion normally.
 /// </summary>
 void EndPeer(Exception? error){lock(_gate){if(_stop.IsCancellationRequested)return;_stop.Cancel();foreach(Connection connection in _connections.Values)connection.Cancel();_ready.TrySetCanceled();if(error==null||error is OperationCanceledException)_completion.TrySetResult();else _completion.TrySetException(error);}}
 /// <summary>
 /// Every call shares one disposal task. Jobs are awaited before the semaphores and token sources
 /// are disposed, and _frame is dropped only after _stop is cancelled, so Receive returns before
 /// touching it.
 /// </summary>
 public ValueTask DisposeAsync(){lock(_gate)return new(_disposal??=DisposeCore());}async Task DisposeCore(){EndPeer(null);Task[]jobs;lock(_gate)jobs=[.._jobs];try{await Task.WhenAll(jobs).ConfigureAwait(false);}catch{}lock(_gate){foreach(Connection connection in _connections.Values)connection.Dispose();_connections.Clear();_frame=null!;}_registration.Dispose();_stop.Dispose();_sendGate.Dispose();}
 /// <summary>
 /// Each stream token is linked to the peer's stop token and the forward caller's token. Cancel
 /// also disposes the socket and completes Incoming so both Pump loops end, and Dispose drops any
 /// chunks still queued.
 /// </summary>
 sealed class Connection:IDisposable{public readonly int Id;public readonly TcpClient Client;public readonly SemaphoreSlim Credits=new(Window,Window);public readonly Channel<byte[]>Incoming=Channel.CreateBounded<byte[]>(Window);public readonly TaskCompletionSource Opened=new(TaskCreationOptions.RunContinuationsAsynchronously);readonly CancellationTokenSource _stop;public bool RemoteEnded,Graceful;public CancellationToken Token{get;}public Connection(int id,TcpClient client,CancellationToken session,CancellationToken mapping){Id=id;Client=client;_stop=CancellationTokenSource.CreateLinkedTokenSource(session,mapping);Token=_stop.Token;}public void Cancel(){try{_stop.Cancel();}catch(ObjectDisposedException){}Client.Dispose();Incoming.Writer.TryComplete();}public void Dispose(){Cancel();while(Incoming.Reader.TryRead(out _)){}_stop.Dispose();Credits.Dispose();}}
}
