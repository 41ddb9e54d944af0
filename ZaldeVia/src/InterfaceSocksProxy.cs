/*
 * Runs a SOCKS5 proxy on loopback only. Clients log in with a random username and password, and
 * every outbound TCP and UDP socket is bound to one IPv4 tunnel interface. The constructor starts
 * the accept loop, and each client gets its own long-running worker. That worker authenticates the
 * client, then relays a TCP connection through two Pump calls, hands port 53 traffic to the
 * DnsPolicyResolver, or enters UdpAssociate. Live sockets are registered in a set guarded by gate
 * so Dispose can close them all, and every loop checks the stopped flag. Optional factory and
 * destination delegates replace the interface lookup and the real destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace ZaldeVia {
internal sealed class InterfaceSocksProxy : IDisposable {
 internal Action<string> TransportDiagnostic; readonly IPAddress source; readonly int interfaceIndex; readonly Func<IPAddress,int,SocketType,Socket> socketFactory; readonly Func<IPEndPoint,IPEndPoint> testDestination;
 /// <summary>
 /// Reads the delegate once into a local so a concurrent reassignment cannot null it between the
 /// check and the call. Exceptions from the handler are swallowed so tracing never breaks a relay.
 /// </summary>
 private void TraceTransport(string code) { var trace = TransportDiagnostic; if (trace != null) { try { trace(code); } catch { } } }
 /// <summary>
 /// connections counts live client handlers, capped at 128. activeDns counts in-flight UDP DNS
 /// lookups, capped at 32. The probe counters are only changed and read through Interlocked.
 /// </summary>
 readonly string adapterId; readonly TcpListener listener; volatile bool stopped; int connections; int activeDns; DnsPolicyResolver dnsResolver; internal DnsPolicyResolver DnsResolver { get { return Volatile.Read(ref dnsResolver); } set { Volatile.Write(ref dnsResolver, value); } } long probeConnections, probeUdpPackets; internal long SuccessfulProbeConnections { get { return Interlocked.Read(ref probeConnections); } } internal long SuccessfulProbeUdpPackets { get { return Interlocked.Read(ref probeUdpPackets); } } readonly HashSet<Socket> sockets = new HashSet<Socket>(); readonly object gate = new object();
 public readonly string Username, Password; public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
 public InterfaceSocksProxy(IPAddress address,int index) : this(address,index,null,null) {}
 internal InterfaceSocksProxy(IPAddress address,int index,Func<IPAddress,int,SocketType,Socket> factory,Func<IPEndPoint,IPEndPoint> destinationForTest) {
  // Only IPv4 is accepted, and the interface index must be 1 or higher.
  if(address==null||address.AddressFamily!=AddressFamily.InterNetwork||index<1) throw new ArgumentException("需要有效的 IPv4 隧道接口。");
  // Without a factory, the adapter whose IPv4 index and unicast addresses match is located now.
  // Its Id is kept so Outbound can recheck, on every connection, that the same adapter is still
  // up.
  source=address; interfaceIndex=index; socketFactory=factory; testDestination=destinationForTest; if(factory==null){ var candidate=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.GetIPProperties().GetIPv4Properties()!=null&&n.GetIPProperties().GetIPv4Properties().Index==index&&n.GetIPProperties().UnicastAddresses.Any(a=>a.Address.Equals(address))); if(candidate==null) throw new InvalidOperationException("未找到指定的 WireGuard 网络接口。"); adapterId=candidate.Id; }
  // The listener binds an ephemeral loopback port with a backlog of 64. Accepting begins before
  // the constructor returns, so the credentials are assigned first.
  Username=Secret(); Password=Secret(); listener=new TcpListener(IPAddress.Loopback,0); listener.Start(64); BlockingWorker(AcceptLoop);
 }
 /// <summary>
 /// LongRunning hints the scheduler to use a dedicated thread, because these loops block on socket
 /// calls.
 /// </summary>
 static Task BlockingWorker(Action action) { return Task.Factory.StartNew(action,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default); }
 /// <summary>
 /// 24 random bytes encode to a 32-character Base64 string.
 /// </summary>
 static string Secret(){byte[] b=new byte[24]; using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return Convert.ToBase64String(b);}
 /// <summary>
 /// Once stopped, the socket is disposed immediately and false is returned. This covers sockets
 /// created after Dispose took its snapshot.
 /// </summary>
 bool Track(Socket socket) { lock(gate){if(stopped){socket.Dispose();return false;}sockets.Add(socket);return true;} }
 void Untrack(Socket socket) { if(socket==null)return;lock(gate)sockets.Remove(socket);try{socket.Dispose();}catch{} }
 /// <summary>
 /// The 129th concurrent client is disconnected at once. The counter goes back down in Handle's
 /// finally block. A SocketException ends the loop only after stop, while ObjectDisposedException
 /// from the stopped listener always ends it.
 /// </summary>
 void AcceptLoop(){while(!stopped){Socket client=null;try{client=listener.AcceptSocket();if(Interlocked.Increment(ref connections)>128){Interlocked.Decrement(ref connections);client.Dispose();continue;}if(!Track(client)){Interlocked.Decrement(ref connections);break;}Socket accepted=client;BlockingWorker(()=>Handle(accepted));}catch(SocketException){if(stopped)break;}catch(ObjectDisposedException){break;}}}
 internal Socket OpenTunnelSocket(SocketType type) { return Outbound(type); }
 /// <summary>
 /// Serves one SOCKS UDP ASSOCIATE for as long as the control TCP connection stays open. An upload
 /// worker and a download worker share the remote socket and the remotes table, all under
 /// remoteGate.
 /// </summary>
 void UdpAssociate(Socket control,NetworkStream io,int requestedPort){ var local=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp); Socket remote=null; var remoteGate=new object(); if(!Track(local))return; Task upload,download;
  // The reply tells the client to send to this loopback socket. A nonzero requested port pins the
  // client endpoint in advance. Otherwise the first sender becomes the client.
  try{ local.Bind(new IPEndPoint(IPAddress.Loopback,0));local.ReceiveTimeout=500;Reply(io,0,(IPEndPoint)local.LocalEndPoint); var remotes=new Dictionary<string,DateTime>(); IPEndPoint localClient=requestedPort==0?null:new IPEndPoint(IPAddress.Loopback,requestedPort); var ended=new VolatileFlag();
   // Datagrams from non-loopback senders are dropped, as are datagrams from any loopback endpoint
   // other than the pinned client.
   upload=BlockingWorker(()=>{var buffer=new byte[65535];while(!stopped&&!ended.Value){try{EndPoint remoteEndpoint=new IPEndPoint(IPAddress.Any,0);int n=local.ReceiveFrom(buffer,ref remoteEndpoint);var ep=(IPEndPoint)remoteEndpoint;if(!IPAddress.IsLoopback(ep.Address))continue;lock(remoteGate)if(localClient!=null&&!ep.Equals(localClient))continue;IPEndPoint dst;byte[] data;if(!TryParseDatagram(buffer,n,out dst,out data))continue;
    // Port 53 queries bypass the tunnel socket and go to the resolver on the thread pool. With 32
    // lookups already in flight, the increment is undone and the query is dropped.
    if(dst.Port==53 && DnsResolver!=null){ lock(remoteGate) { if(localClient==null)localClient=ep; } if(Interlocked.Increment(ref activeDns)<=32) { var resolver=DnsResolver; var question=data; var destination=dst; var recipient=ep; ThreadPool.QueueUserWorkItem(o=>{ try {
         if(stopped||ended.Value||resolver==null)return;
         byte[] response=resolver.HandleUdp(question);
         if(stopped||ended.Value)return;
         // The reply is wrapped with the original DNS destination as its source address, so the
         // client sees it coming from the server it asked.
         byte[] datagram=PackDatagram(destination,response,response.Length);
         local.SendTo(datagram,recipient);
        } catch(SocketException){} catch(ObjectDisposedException){} catch(IOException){} finally { Interlocked.Decrement(ref activeDns); } }); }
      else{ Interlocked.Decrement(ref activeDns);} continue;
     }
    // Checked after the DNS branch, so port 53 traffic to a disallowed address is still answered
    // by the resolver.
    if(!AllowedDestination(dst.Address))continue;
    Socket target=null;
    // One outbound UDP socket is shared by all destinations and created lazily. Creating it wakes
    // the download worker waiting on remoteGate. Entries idle for more than 120 seconds are pruned.
    // New destinations are dropped once 256 are tracked, but known ones still refresh.
    try{lock(remoteGate){if(stopped||ended.Value)break;if(localClient==null)localClient=ep;if(remote==null){var created=Outbound(SocketType.Dgram);try{created.ReceiveTimeout=500;if(!Track(created)){break;}}catch{ Untrack(created); throw; }remote=created;Monitor.PulseAll(remoteGate);}target=remote;foreach(string key in remotes.Where(x=>(DateTime.UtcNow-x.Value).TotalSeconds>120).Select(x=>x.Key).ToArray())remotes.Remove(key);if(remotes.Count>=256&&!remotes.ContainsKey(dst.ToString()))continue;remotes[dst.ToString()]=DateTime.UtcNow;}
     // The optional test delegate rewrites only the real send target; the table key stays the
     // original destination.
     target.SendTo(data,testDestination==null?dst:testDestination(dst));
     // Datagrams to ports 3478 and 19302 are counted as probe traffic.
     if(dst.Port==3478||dst.Port==19302)Interlocked.Increment(ref probeUdpPackets);
    }catch(SocketException){lock(remoteGate) if(remote==target)remote=null;Untrack(target);}catch(ObjectDisposedException){lock(remoteGate) if(remote==target)remote=null;Untrack(target);}}
   catch(SocketException se){if(se.SocketErrorCode!=SocketError.TimedOut&&se.SocketErrorCode!=SocketError.ConnectionReset)break;}catch(ObjectDisposedException){break;}}});
   // Waits in 500 ms slices until upload creates the remote socket, so stop and end are noticed
   // even when no socket ever appears.
   download=BlockingWorker(()=>{var receiveBuffer=new byte[65535];while(!stopped&&!ended.Value){Socket current;lock(remoteGate){while(remote==null&&!stopped&&!ended.Value)Monitor.Wait(remoteGate,500);current=remote;}
    if(current==null)continue;
    try{EndPoint remoteEndpoint=new IPEndPoint(IPAddress.Any,0);int n=current.ReceiveFrom(receiveBuffer,ref remoteEndpoint);var ep=(IPEndPoint)remoteEndpoint;IPEndPoint client;
     // Without the test delegate, only replies from endpoints sent to within the last 120 seconds
     // are forwarded, and each accepted reply refreshes its entry.
     lock(remoteGate){client=localClient;if(client==null)continue;if(testDestination==null){DateTime seen;if(!remotes.TryGetValue(ep.ToString(),out seen)||(DateTime.UtcNow-seen).TotalSeconds>120)continue;remotes[ep.ToString()]=DateTime.UtcNow;}}
     // 65497 payload bytes plus the 10-byte header equals 65507, the same limit TryParseDatagram
     // enforces.
     if(n>65497)continue;
     byte[] datagram=PackDatagram(ep,receiveBuffer,n);
     local.SendTo(datagram,client);
    }catch(SocketException se){if(se.SocketErrorCode==SocketError.TimedOut||se.SocketErrorCode==SocketError.ConnectionReset)continue;lock(remoteGate) if(remote==current)remote=null;Untrack(current);}catch(ObjectDisposedException){lock(remoteGate) if(remote==current)remote=null;}}});
   // The association lives until the control connection reaches EOF or fails. Receive timeouts
   // only give the loop a chance to check stopped.
   try{control.ReceiveTimeout=500;var b=new byte[1];while(!stopped){try{if(control.Receive(b)==0)break;}catch(SocketException se){if(se.SocketErrorCode!=SocketError.TimedOut)break;}}}
   finally{ended.Value=true;Untrack(local);Socket toClose;lock(remoteGate){toClose=remote;remote=null;Monitor.PulseAll(remoteGate);}Untrack(toClose);try{Task.WaitAll(new[]{upload,download},1500);}catch{}}
  }
  finally{Untrack(local);Socket toClose;lock(remoteGate){toClose=remote;remote=null;Monitor.PulseAll(remoteGate);}Untrack(toClose);}}
 /// <summary>
 /// Only method 2 (username/password) is offered. A client that does not list it gets method 255
 /// and is closed.
 /// </summary>
 void Handle(Socket client){Socket target=null;try{client.Blocking=true;client.ReceiveTimeout=12000;client.SendTimeout=12000;client.NoDelay=true;var io=new NetworkStream(client,false);var head=Read(io,2);if(head[0]!=5||head[1]==0)return;var methods=Read(io,head[1]);if(!methods.Contains((byte)2)){io.Write(new byte[]{5,255},0,2);return;}
  io.Write(new byte[]{5,2},0,2);var auth=Read(io,2);if(auth[0]!=1||auth[1]==0)return;var user=Read(io,auth[1]);int n=io.ReadByte();if(n<1)return;var pass=Read(io,n);
  // The non-short-circuit & makes both comparisons run whatever the first result.
  bool ok=FixedEqual(user,Encoding.UTF8.GetBytes(Username))&FixedEqual(pass,Encoding.UTF8.GetBytes(Password));io.Write(new byte[]{1,(byte)(ok?0:1)},0,2);if(!ok)return;
  // The reserved byte must be zero. ReadAddress returns only IPv4; other address types raise
  // UnsupportedAddressException, which is answered with code 8.
  var rq=Read(io,4);if(rq[0]!=5||rq[2]!=0)return;IPAddress ip=ReadAddress(io,rq[3]);var ps=Read(io,2);int port=(ps[0]<<8)|ps[1];
  // Command 3 is accepted only when the client names IPv4 any or a loopback address. It is
  // answered with code 8 otherwise.
  if(rq[1]==3){ if(ip.AddressFamily!=AddressFamily.InterNetwork||(!ip.Equals(IPAddress.Any)&&!IPAddress.IsLoopback(ip))){Reply(io,8,null);return;} UdpAssociate(client,io,port); return; }
  if(rq[1]!=1){Reply(io,7,null);return;}
  // TCP to port 53 is answered with the proxy's own endpoint and then served by the resolver on
  // this same stream.
  if(port==53 && DnsResolver!=null){ Reply(io,0,new IPEndPoint(IPAddress.Loopback,Port)); client.ReceiveTimeout=12000; DnsResolver.HandleTcp(io); return; }
  if(!AllowedDestination(ip)||port==0){Reply(io,2,null);return;}
  // The connect is capped at 10 seconds. Port 443 connections to the two listed addresses
  // increment the probe counter.
  target=Outbound(SocketType.Stream);if(!Track(target))return;IPEndPoint destination=new IPEndPoint(ip,port);if(testDestination!=null)destination=testDestination(destination);var connectResult=target.BeginConnect(destination,null,null);using(var waiter=connectResult.AsyncWaitHandle){if(!waiter.WaitOne(10000))throw new SocketException(10060);target.EndConnect(connectResult);} if(ip.Equals(IPAddress.Parse("1.1.1.1"))||ip.Equals(IPAddress.Parse("8.8.8.8"))){ if(port==443)Interlocked.Increment(ref probeConnections); }target.Blocking=true;target.NoDelay=true;Reply(io,0,(IPEndPoint)target.LocalEndPoint);
  // Timeouts are cleared so idle relays stay open. Download runs on a worker and upload on this
  // thread, and Handle returns only after both directions finish.
  client.ReceiveTimeout=0;target.ReceiveTimeout=0;Socket sink=target;var reverse=BlockingWorker(()=>Pump(sink,client,"download"));Pump(client,target,"upload");reverse.Wait();
 }catch(UnsupportedAddressException){try{Reply(new NetworkStream(client,false),8,null);}catch{}}catch(IOException){}catch(SocketException){}catch(ObjectDisposedException){}catch(AggregateException){}finally{Untrack(target);Untrack(client);Interlocked.Decrement(ref connections);}}
 /// <summary>
 /// A zero-byte read half-closes the sending side of to, so the peer sees EOF while the reverse
 /// direction keeps flowing. An error instead disposes both sockets, which also ends the opposite
 /// Pump.
 /// </summary>
 void Pump(Socket from,Socket to,string direction){var b=new byte[32768];long total=0;try{int n; while((n=RelaySocketTransport.Receive(from,b,()=>stopped))>0){RelaySocketTransport.Send(to,b,n,()=>stopped);total+=n;} TraceTransport(direction+"-eof-"+total); try{to.Shutdown(SocketShutdown.Send);}catch{}}catch(Exception ex){var s=ex as SocketException;TraceTransport(direction+"-error-"+(s==null?ex.GetType().Name:s.NativeErrorCode.ToString(CultureInfo.InvariantCulture))+"-bytes-"+total);try{from.Dispose();}catch{}try{to.Dispose();}catch{}}}
 /// <summary>
 /// Without a factory, it first verifies the remembered adapter is up with the same index and
 /// address. Option 31 is set to the interface index in network byte order, and the socket is bound
 /// to the tunnel address on an ephemeral port. It is disposed if setup fails.
 /// </summary>
 Socket Outbound(SocketType type){if(socketFactory != null) return socketFactory(source,interfaceIndex,type); bool current=NetworkInterface.GetAllNetworkInterfaces().Any(n=>n.Id==adapterId&&n.OperationalStatus==OperationalStatus.Up&&n.GetIPProperties().GetIPv4Properties()!=null&&n.GetIPProperties().GetIPv4Properties().Index==interfaceIndex&&n.GetIPProperties().UnicastAddresses.Any(a=>a.Address.Equals(source)));if(!current)throw new SocketException(10050);Socket s=new Socket(AddressFamily.InterNetwork,type,type==SocketType.Stream?ProtocolType.Tcp:ProtocolType.Udp);try{s.SetSocketOption(SocketOptionLevel.IP,(SocketOptionName)31,IPAddress.HostToNetworkOrder(interfaceIndex));s.Bind(new IPEndPoint(source,0));s.SendTimeout=10000;return s;}catch{s.Dispose();throw;}}
 /// <summary>
 /// IPv6 and domain address bytes are consumed before the exception is thrown.
 /// </summary>
 static IPAddress ReadAddress(Stream s,byte kind){if(kind==1)return new IPAddress(Read(s,4));if(kind==4){Read(s,16);throw new UnsupportedAddressException();}if(kind==3){int n=s.ReadByte();if(n<1)throw new IOException("invalid address");Read(s,n);throw new UnsupportedAddressException();}throw new UnsupportedAddressException();}
 /// <summary>
 /// Loops because Stream.Read may return fewer bytes than asked for. Lengths outside 0 to 65535 and
 /// early EOF become IOException subtypes.
 /// </summary>
 internal static byte[] Read(Stream s,int n){if(n<0||n>65535)throw new IOException("invalid frame size");byte[] b=new byte[n];int done=0;while(done<n){int r=s.Read(b,done,n-done);if(r==0)throw new EndOfStreamException();done+=r;}return b;}
 /// <summary>
 /// Differences, including a length mismatch, are accumulated without an early exit.
 /// </summary>
 static bool FixedEqual(byte[]a,byte[]b){int d=a.Length^b.Length;for(int i=0;i<Math.Min(a.Length,b.Length);++i)d|=a[i]^b[i];return d==0;}
 /// <summary>
 /// Example: port 1080 is written as bytes 4 and 56. With no bound endpoint, the address and port
 /// stay zero.
 /// </summary>
 static void Reply(Stream io,byte code,IPEndPoint bound){var r=new byte[10];r[0]=5;r[1]=code;r[3]=1;if(bound!=null){Array.Copy(bound.Address.GetAddressBytes(),0,r,4,4);r[8]=(byte)(bound.Port>>8);r[9]=(byte)bound.Port;}io.Write(r,0,r.Length);}
 internal static bool AllowedDestination(IPAddress ip){if(ip==null||ip.AddressFamily!=AddressFamily.InterNetwork)return false;var b=ip.GetAddressBytes();return !(b[0]==0||b[0]==10||b[0]==127||b[0]>=224||(b[0]==169&&b[1]==254)||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168));}
 /// <summary>
 /// The header must read 0,0,0,1, so fragmented or non-IPv4 datagrams are rejected. For n=30, the
 /// payload is bytes 10 to 29, 20 bytes long.
 /// </summary>
 internal static bool TryParseDatagram(byte[]b,int n,out IPEndPoint destination,out byte[]payload){destination=null;payload=null;if(b==null||n<10||n>b.Length||b[0]!=0||b[1]!=0||b[2]!=0||b[3]!=1)return false;int port=(b[8]<<8)|b[9];if(port==0||n>65507)return false;destination=new IPEndPoint(new IPAddress(new[]{b[4],b[5],b[6],b[7]}),port);payload=new byte[n-10];Array.Copy(b,10,payload,0,payload.Length);return true;}
 /// <summary>
 /// The output is always n+10 bytes, with a zero fragment byte and address type 1.
 /// </summary>
 internal static byte[] PackDatagram(IPEndPoint source,byte[]data,int n){if(source.AddressFamily!=AddressFamily.InterNetwork||n<0||n>65497||n>data.Length)throw new ArgumentException("invalid UDP datagram");byte[]r=new byte[n+10];r[3]=1;Array.Copy(source.Address.GetAddressBytes(),0,r,4,4);r[8]=(byte)(source.Port>>8);r[9]=(byte)source.Port;Array.Copy(data,0,r,10,n);return r;}
 /// <summary>
 /// listener.Stop unblocks AcceptSocket. Sockets are disposed outside gate, and any tracked later
 /// are closed by Track.
 /// </summary>
 public void Dispose(){stopped=true;listener.Stop();Socket[]closing;lock(gate){closing=sockets.ToArray();sockets.Clear();}foreach(Socket s in closing){try{s.Dispose();}catch{}}}
 /// <summary>
 /// A reference type, so both workers and the control loop in UdpAssociate observe the same flag.
 /// </summary>
 private sealed class VolatileFlag { public volatile bool Value; }
 /// <summary>
 /// Derives from IOException, so its catch clause in Handle must stay ahead of the IOException
 /// clause.
 /// </summary>
 sealed class UnsupportedAddressException:IOException{}
 }
 }
