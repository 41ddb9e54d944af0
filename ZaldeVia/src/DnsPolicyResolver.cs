/*
 * Forwards DNS queries arriving over UDP or length-prefixed TCP to upstream servers, choosing a
 * route per name. Names accepted by the game-domain predicate always go through the tunnel socket
 * factory and tunnel servers, and their public IPv4 answers are reported to the learned-address
 * callback. Other names that match the direct rules use the direct factory and direct servers, and
 * everything else also goes through the tunnel. The nested DnsMessage parser validates both the
 * query and each upstream reply, and a reply must echo the query's ID and question. When every
 * server fails, the client gets a synthesized SERVFAIL, and an oversized UDP answer is replaced by
 * a truncated reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZaldeVia {
internal sealed class DnsPolicyResolver{
 readonly Func<SocketType,Socket> tunnelFactory,directFactory;
 readonly IPEndPoint[] tunnelDns,directDns;
 readonly Action<DnsLearnedAddress> learned; readonly Func<string,bool> gameDomain;
 /// <summary>
 /// active counts Handle calls in flight across threads. allowLocalStub is set only by the
 /// convenience constructor.
 /// </summary>
 readonly int timeout; readonly bool allowLocalStub; int active;
 internal sealed class DnsQuestion{internal string Name;internal int Type;internal int Class;}
 internal sealed class DnsRecord{internal string Name;internal string CanonicalName;internal int Type;internal int Class;internal int Ttl;internal IPAddress Address;}
 internal sealed class DnsMessage{
   /// <summary>
   /// UdpLimit starts at the classic 512-byte size and is raised only by an EDNS OPT record in the
   /// additional section.
   /// </summary>
   internal int Id;internal int Rcode;internal bool Truncated;internal DnsQuestion Question;internal int UdpLimit=512;
   /// <summary>
   /// Only records from the answer section are kept here; authority and additional records are
   /// parsed for bounds and then dropped.
   /// </summary>
   readonly List<DnsRecord> answers=new List<DnsRecord>();
   internal static bool TryParseQuery(byte[] bytes,out DnsMessage message){return TryParse(bytes,false,null,out message);}
   internal static bool TryParseResponse(byte[] bytes,DnsMessage request,out DnsMessage message){return TryParse(bytes,true,request,out message);}
   static bool TryParse(byte[] bytes,bool response,DnsMessage request,out DnsMessage message){
    // Header rules: the QR bit must match the expected direction, the opcode must be zero, the
    // 0x40 bit of byte 3 must be clear, and there must be exactly one question. A query must have
    // rcode 0, no answer or authority records and at most 16 additional records. Any message is
    // limited to 1024 records in total.
    message=null;try{if(bytes==null||bytes.Length<12||bytes.Length>65535||((bytes[2]&0x80)==0)==response||(bytes[2]&0x78)!=0||(bytes[3]&0x40)!=0||U16(bytes,4)!=1)return false;int rcode=bytes[3]&15;if(rcode>5||(!response&&rcode!=0))return false;int ac=U16(bytes,6),au=U16(bytes,8),ad=U16(bytes,10);if(ac+au+ad>1024||(!response&&(ac!=0||au!=0||ad>16)))return false;
     int off=12;string qname=ReadName(bytes,ref off);Need(bytes,off,4);
     var parsed=new DnsMessage{Id=U16(bytes,0),Rcode=rcode,Truncated=(bytes[2]&2)!=0,Question=new DnsQuestion{Name=qname,Type=U16(bytes,off),Class=U16(bytes,off+2)}};
     if(qname.Length==0||parsed.Question.Class!=1)return false;off+=4;
     // ReadName lowercases labels, so a reply that only changes the case of the question name
     // still matches.
     if(response){if(request==null||parsed.Id!=request.Id||parsed.Question.Name!=request.Question.Name||parsed.Question.Type!=request.Question.Type||parsed.Question.Class!=request.Question.Class)return false;}
     for(int s=0;s<ac+au+ad;s++){
      // A TTL above int.MaxValue is stored as 0 on the next line.
      string name=ReadName(bytes,ref off);Need(bytes,off,10);int rtype=U16(bytes,off),rclass=U16(bytes,off+2);uint ttl=U32(bytes,off+4);int rdlen=U16(bytes,off+8);off+=10;Need(bytes,off,rdlen);int recordEnd=off+rdlen;
      var record=new DnsRecord{Name=name,Type=rtype,Class=rclass,Ttl=(int)(ttl>int.MaxValue?0:ttl)};
      // A records must have exactly 4 data bytes and AAAA records exactly 16 (the AAAA address is
      // not kept). A CNAME target must fill its data exactly and must not be the root. Type 41
      // (OPT) must sit in the additional section with an empty owner, and its class value is
      // clamped into 512..4096.
      if(rtype==1&&rclass==1){if(rdlen!=4)return false;record.Address=new IPAddress(new[]{bytes[off],bytes[off+1],bytes[off+2],bytes[off+3]});}else if(rtype==28&&rclass==1&&rdlen!=16)return false;else if(rtype==5&&rclass==1){int cursor=off;record.CanonicalName=ReadName(bytes,ref cursor);if(cursor!=recordEnd||record.CanonicalName.Length==0)return false;}
      else if(rtype==41){if(name.Length!=0||s<ac+au)return false;parsed.UdpLimit=Math.Max(512,Math.Min(4096,rclass));}
      // Parsing always resumes at the declared record end. After the loop, any trailing bytes
      // reject the whole message.
      if(s<ac)parsed.answers.Add(record);off=recordEnd;
     } if(off!=bytes.Length)return false;message=parsed;return true;
    }catch(FormatException){return false;}
   }
   /// <summary>
   /// Follows the CNAME chain from the question name for at most 32 hops. The chain gives nothing
   /// if it loops, if it branches to different targets or if it is still aliasing at the last hop.
   /// Only A or ANY questions are considered.
   /// </summary>
   internal DnsLearnedAddress[] LearnedAddresses(){
     if(Question.Type!=1&&Question.Type!=255)return new DnsLearnedAddress[0];
     string owner=Question.Name;int aliasTtl=int.MaxValue;var path=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     for(int step=0;step<32;step++){
       if(!path.Add(owner))return new DnsLearnedAddress[0];
       var aliases=answers.Where(record=>record.Class==1&&record.Type==5&&record.Name==owner).ToArray();if(aliases.Length==0)break;
       if(aliases.Select(record=>record.CanonicalName).Distinct().Count()!=1)return new DnsLearnedAddress[0];
       // The reported TTL is the minimum across the chain and the address records. For example,
       // a.x CNAME b.x with TTL 300 and b.x A with TTL 60 yields one address for a.x with TTL 60.
       aliasTtl=Math.Min(aliasTtl,aliases.Min(record=>record.Ttl));owner=aliases[0].CanonicalName;if(step==31)return new DnsLearnedAddress[0];
     }
     // Addresses are deduplicated by their text form and always reported under the original
     // question name, not the final alias.
     return answers.Where(record=>record.Class==1&&record.Type==1&&record.Name==owner&&IsPublic(record.Address)).GroupBy(record=>record.Address.ToString(),StringComparer.OrdinalIgnoreCase).Select(group=>new DnsLearnedAddress(Question.Name,group.First().Address,Math.Min(aliasTtl,group.Min(record=>record.Ttl)))).ToArray();
   }
   static bool IsPublic(IPAddress address){
     if(address==null||address.AddressFamily!=AddressFamily.InterNetwork)return false;byte[] b=address.GetAddressBytes();
     // Excludes 0/8, 10/8, 127/8, 224 and above, 169.254/16, 172.16/12, 192.168/16 and 100.64/10.
     return !(b[0]==0||b[0]==10||b[0]==127||b[0]>=224||(b[0]==169&&b[1]==254)||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168)||(b[0]==100&&b[1]>=64&&b[1]<=127));
   }
   /// <summary>
   /// A compression pointer must land at or after the 12-byte header and strictly before the
   /// pointer itself, and more than 128 visited positions count as a cycle. The caller's offset
   /// resumes just after the first pointer. The wire length starts at 1 for the root byte, and each
   /// label adds its length plus one, up to 255. Labels may only contain letters, digits, '-' and
   /// '_'.
   /// </summary>
   static string ReadName(byte[] bytes,ref int offset){int cur=offset,resume=-1,wire=1;var labels=new List<string>();var seen=new HashSet<int>();while(true){Need(bytes,cur,1);if(!seen.Add(cur)||seen.Count>128)throw new FormatException("DNS compression cycle");int marker=bytes[cur++];if((marker&0xc0)==0xc0){Need(bytes,cur,1);int pointer=((marker&63)<<8)|bytes[cur++];if(pointer<12||pointer>=cur-2)throw new FormatException("invalid DNS pointer");if(resume<0)resume=cur;cur=pointer;continue;}if((marker&0xc0)!=0)throw new FormatException("invalid DNS label");if(marker==0){offset=resume<0?cur:resume;return string.Join(".",labels);}wire+=marker+1;if(wire>255)throw new FormatException("DNS name too long");Need(bytes,cur,marker);var label=new StringBuilder(marker);for(int i=0;i<marker;i++){char c=(char)bytes[cur++];if(!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'||c=='_'))throw new FormatException("unsupported DNS label");label.Append(char.ToLowerInvariant(c));}labels.Add(label.ToString());}}
   /// <summary>
   /// The bounds test subtracts from bytes.Length, so a large offset plus length cannot overflow.
   /// The FormatException it throws is turned into false by TryParse.
   /// </summary>
   static void Need(byte[] bytes,int offset,int length){if(offset<0||length<0||offset>bytes.Length-length)throw new FormatException("truncated DNS packet");}static int U16(byte[] bytes,int offset){Need(bytes,offset,2);return (bytes[offset]<<8)|bytes[offset+1];}
   static uint U32(byte[] bytes,int offset){Need(bytes,offset,4);return ((uint)bytes[offset]<<24)|((uint)bytes[offset+1]<<16)|((uint)bytes[offset+2]<<8)|bytes[offset+3];}
 }
 /// <summary>
 /// The tunnel route gets two fixed public resolvers, and the direct route gets up to four filtered
 /// system servers. The timeout is 2000 ms, and a loopback direct server may be reached through a
 /// locally bound socket.
 /// </summary>
 internal DnsPolicyResolver(Func<SocketType,Socket> tunnelSocketFactory,Func<SocketType,Socket> directSocketFactory,IEnumerable<IPAddress> physicalDnsServers,Action<DnsLearnedAddress> onLearned,Func<string,bool> isGameDomain=null):this(tunnelSocketFactory,directSocketFactory,new[]{new IPEndPoint(IPAddress.Parse("1.1.1.1"),53),new IPEndPoint(IPAddress.Parse("8.8.8.8"),53)},PhysicalServers(physicalDnsServers),onLearned,isGameDomain,2000){allowLocalStub=true;}
 internal DnsPolicyResolver(Func<SocketType,Socket> tunnelSocketFactory,Func<SocketType,Socket> directSocketFactory,IEnumerable<IPEndPoint> tunnelServers,IEnumerable<IPEndPoint> directServers,Action<DnsLearnedAddress> onLearned,Func<string,bool> isGameDomain,int timeoutMilliseconds){
   // The timeout must be between 20 and 10000 ms.
   if(tunnelSocketFactory==null||directSocketFactory==null)throw new ArgumentNullException("socketFactory");if(timeoutMilliseconds<20||timeoutMilliseconds>10000)throw new ArgumentOutOfRangeException("timeoutMilliseconds");
   tunnelFactory=tunnelSocketFactory;directFactory=directSocketFactory;tunnelDns=CopyServers(tunnelServers);directDns=CopyServers(directServers);
   // Only the tunnel list must be non-empty. With no direct servers, every direct-routed query
   // ends in a synthesized failure.
   if(tunnelDns.Length==0)throw new ArgumentException("需要至少一个隧道 DNS 服务器。");learned=onLearned;gameDomain=isGameDomain??DefaultGameDomain;timeout=timeoutMilliseconds;
 }
 /// <summary>
 /// Keeps distinct IPv4 addresses that are not Any, broadcast or multicast or above, takes the
 /// first four and uses port 53.
 /// </summary>
 static IEnumerable<IPEndPoint> PhysicalServers(IEnumerable<IPAddress> servers){return (servers??Enumerable.Empty<IPAddress>()).Where(ip=>ip!=null&&ip.AddressFamily==AddressFamily.InterNetwork&&!ip.Equals(IPAddress.Any)&&!ip.Equals(IPAddress.Broadcast)&&ip.GetAddressBytes()[0]<224).Distinct().Take(4).Select(ip=>new IPEndPoint(ip,53));}
 /// <summary>
 /// Duplicate endpoints are skipped, while a fifth distinct one throws. Each kept endpoint is a new
 /// IPEndPoint instance.
 /// </summary>
 static IPEndPoint[] CopyServers(IEnumerable<IPEndPoint> servers){var r=new List<IPEndPoint>();foreach(var endpoint in servers??Enumerable.Empty<IPEndPoint>()){if(endpoint==null||endpoint.Address.AddressFamily!=AddressFamily.InterNetwork||endpoint.Port<1)throw new ArgumentException("DNS 服务器地址无效。");if(!r.Any(other=>other.Equals(endpoint)))r.Add(new IPEndPoint(endpoint.Address,endpoint.Port));if(r.Count>4)throw new ArgumentException("每条 DNS 路由最多四个服务器。");}return r.ToArray();}
 /// <summary>
 /// The leading dot keeps "xnc.com" from matching the suffix "nc.com".
 /// </summary>
 static bool MatchesSuffix(string name,string suffix){return name.Equals(suffix,StringComparison.OrdinalIgnoreCase)||name.EndsWith("."+suffix,StringComparison.OrdinalIgnoreCase);}
 internal static bool DefaultGameDomain(string domain){return new[]{"plaync.com","ncsoft.com","ncpurple.com","nc.com"}.Any(suffix=>MatchesSuffix(domain,suffix));}
 internal static bool IsDirectDomain(string domain){
   if(string.Equals(domain,"update-host.example",StringComparison.OrdinalIgnoreCase))return true;
   // Single-label names and local or regional suffixes go direct.
   if(domain==null)return false;if(domain.IndexOf('.')<0||new[]{"cn","lan","local","home.arpa","localhost"}.Any(suffix=>MatchesSuffix(domain,suffix)))return true;
   if(new[]{"baidu.com","qq.com","taobao.com","tmall.com","jd.com","alipay.com"}.Any(suffix=>MatchesSuffix(domain,suffix)))return true;
   // Reverse-lookup zones for the private and loopback ranges go direct, and the loop below adds
   // 16..31.172.in-addr.arpa.
   if(MatchesSuffix(domain,"10.in-addr.arpa")||MatchesSuffix(domain,"168.192.in-addr.arpa")||MatchesSuffix(domain,"127.in-addr.arpa")||MatchesSuffix(domain,"254.169.in-addr.arpa"))return true;
   for(int i=16;i<=31;i++)if(MatchesSuffix(domain,i+".172.in-addr.arpa"))return true;return false;
 }
 internal byte[] HandleUdp(byte[] query){return Handle(query,false);}
 /// <summary>
 /// Serves at most 128 length-prefixed queries per stream and stops quietly at end of stream. A
 /// zero-length frame fails parsing and gets a header-only failure reply.
 /// </summary>
 internal void HandleTcp(Stream downstream){if(downstream==null)throw new ArgumentNullException("downstream");for(int requests=0;requests<128;requests++){int high=downstream.ReadByte();if(high<0)return;int low=downstream.ReadByte();if(low<0)return;int length=(high<<8)|low;byte[] query=ReadExactly(downstream,length);if(query==null)return;byte[] result=Handle(query,true);downstream.WriteByte((byte)(result.Length>>8));downstream.WriteByte((byte)result.Length);downstream.Write(result,0,result.Length);downstream.Flush();}}
 byte[] Handle(byte[] query,bool tcp){
   // UDP queries above 4096 bytes and TCP queries above 65535 bytes are rejected before parsing.
   DnsMessage request;if(query==null||query.Length>(tcp?65535:4096)||!DnsMessage.TryParseQuery(query,out request))return Failure(query,null);
   // Above 64 concurrent requests, the new one is answered with a failure at once. The counter is
   // undone here because the finally block below is not reached on this path.
   if(Interlocked.Increment(ref active)>64){Interlocked.Decrement(ref active);return Failure(query,request);}
   // The game check runs first, so a game name is never routed direct even if it also matches the
   // direct rules.
   try{bool learns=gameDomain(request.Question.Name);bool direct=!learns&&IsDirectDomain(request.Question.Name);var factory=direct?directFactory:tunnelFactory;foreach(var endpoint in direct?directDns:tunnelDns){
     // Unparseable, SERVFAIL (2) and REFUSED (5) replies move on to the next server, while other
     // rcodes such as NXDOMAIN are returned. The upstream bytes are passed back unchanged.
     // Addresses are learned only from NOERROR, non-truncated replies for game names.
     try{var raw=Exchange(query,endpoint,factory,tcp,direct);DnsMessage response;if(!DnsMessage.TryParseResponse(raw,request,out response))continue;if(response.Rcode==2||response.Rcode==5)continue;if(!tcp&&raw.Length>request.UdpLimit)return Truncated(query,request);if(learns&&learned!=null&&response.Rcode==0&&!response.Truncated)foreach(var address in response.LearnedAddresses())learned(address);return raw;}
     catch(SocketException){}catch(IOException){}catch(ObjectDisposedException){}catch(TimeoutException){}
   }return Failure(query,request);}catch{return Failure(query,request);}finally{Interlocked.Decrement(ref active);}
 }
 internal static Socket DirectDnsSocket(IPEndPoint endpoint,SocketType type,Func<SocketType,Socket> factory,bool allowStub){if(!allowStub||!IPAddress.IsLoopback(endpoint.Address))return factory(type);var socket=new Socket(AddressFamily.InterNetwork,type,type==SocketType.Stream?ProtocolType.Tcp:ProtocolType.Udp);try{socket.Bind(new IPEndPoint(IPAddress.Loopback,0));return socket;}catch{socket.Dispose();throw;}}
 byte[] Exchange(byte[] query,IPEndPoint endpoint,Func<SocketType,Socket> factory,bool tcp,bool direct){
   // Factory sockets must already be bound and IPv4, or the exchange fails with an IOException
   // that Handle catches.
   SocketType type=tcp?SocketType.Stream:SocketType.Dgram;using(Socket socket=direct?DirectDnsSocket(endpoint,type,factory,allowLocalStub):factory(type)){if(socket==null||socket.AddressFamily!=AddressFamily.InterNetwork||!socket.IsBound)throw new IOException("DNS 工厂没有返回绑定后的 IPv4 套接字。");socket.ReceiveTimeout=timeout;socket.SendTimeout=timeout;
     // The TCP connect is limited to the timeout through the async wait handle, and the socket is
     // set to blocking mode afterward.
     if(tcp){var result=socket.BeginConnect(endpoint,null,null);using(var wait=result.AsyncWaitHandle){if(!wait.WaitOne(timeout))throw new TimeoutException();socket.EndConnect(result);}socket.Blocking=true;}else socket.Connect(endpoint);
     // UDP keeps receiving until a datagram parses as a reply to this exact query, and other
     // datagrams are dropped. Each receive's timeout shrinks to the time remaining, and a socket
     // timeout surfaces as a SocketException.
     if(!tcp){if(socket.Send(query)!=query.Length)throw new IOException("DNS datagram truncated");var timer=Stopwatch.StartNew();var buffer=new byte[4096];DnsMessage request;if(!DnsMessage.TryParseQuery(query,out request))throw new IOException("Invalid DNS question");while(timer.ElapsedMilliseconds<timeout){socket.ReceiveTimeout=Math.Max(1,timeout-(int)timer.ElapsedMilliseconds);int length=socket.Receive(buffer);var candidate=new byte[length];Array.Copy(buffer,candidate,length);DnsMessage response;if(DnsMessage.TryParseResponse(candidate,request,out response))return candidate;}throw new TimeoutException();}
     // The stream is created with ownsSocket false, so the outer using block disposes the socket.
     // Replies shorter than a 12-byte header are rejected.
     using(var stream=new NetworkStream(socket,false)){stream.WriteByte((byte)(query.Length>>8));stream.WriteByte((byte)query.Length);stream.Write(query,0,query.Length);stream.Flush();int high=stream.ReadByte(),low=stream.ReadByte();if(high<0||low<0)throw new EndOfStreamException();int length=(high<<8)|low;if(length<12)throw new IOException("invalid DNS TCP message");byte[] response=ReadExactly(stream,length);if(response==null)throw new EndOfStreamException();return response;}
   }
 }
 /// <summary>
 /// Returns null if the stream ends before length bytes have arrived.
 /// </summary>
 static byte[] ReadExactly(Stream stream,int length){var bytes=new byte[length];int total=0;while(total<length){int count=stream.Read(bytes,total,length-total);if(count==0)return null;total+=count;}return bytes;}
 /// <summary>
 /// SERVFAIL (rcode 2), with the question echoed only if the query parsed.
 /// </summary>
 static byte[] Failure(byte[] query,DnsMessage request){return Synthesized(query,request,2,false);}
 /// <summary>
 /// NOERROR with the TC bit set and no answers, which tells a UDP client to retry over TCP.
 /// </summary>
 static byte[] Truncated(byte[] query,DnsMessage request){return Synthesized(query,request,0,true);}
 static byte[] Synthesized(byte[] query,DnsMessage request,int rcode,bool truncated){
   // Copies the ID and the RD bit from the raw query and sets QR. QDCOUNT is 1 only when a parsed
   // request is available.
   var output=new MemoryStream();var header=new byte[12];if(query!=null&&query.Length>=2){header[0]=query[0];header[1]=query[1];}header[2]=(byte)(0x80|(truncated?2:0)|((query!=null&&query.Length>2)?(query[2]&1):0));header[3]=(byte)(0x80|rcode);if(request!=null)header[5]=1;output.Write(header,0,header.Length);
   // Rebuilds the question from the lowercased labels, which is acceptable because DNS names
   // compare case-insensitively.
   if(request!=null){string name=request.Question.Name;foreach(string label in name.Split('.')){var bytes=Encoding.ASCII.GetBytes(label);output.WriteByte((byte)bytes.Length);output.Write(bytes,0,bytes.Length);}output.WriteByte(0);Write16(output,request.Question.Type);Write16(output,request.Question.Class);}
   return output.ToArray();
 }
 static void Write16(Stream output,int value){output.WriteByte((byte)(value>>8));output.WriteByte((byte)value);}
}
}
