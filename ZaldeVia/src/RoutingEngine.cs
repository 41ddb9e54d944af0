/*
 * Keeps a policy of per-address tunnel routes learned from game DNS answers, and controls when
 * traffic may flow. LearnedDnsRouteCache holds IPv4 addresses with per-domain lease expiries;
 * Learn and Expire return new instances and leave the old one untouched, so a failed commit keeps
 * the previous cache. LayeredPolicyState serialises its operations on one lock and submits the
 * cache's /32 list with a rising version through the apply delegate. It drives the block delegate:
 * the state starts suspended and stays blocked until Resume succeeds, and it blocks again on
 * suspension, health loss, fault or stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZaldeVia
{
    internal sealed class LearnedDnsRouteCache
    {
        /// <summary>
        /// Maps an IPv4 address string to its domains, each with the time its lease expires.
        /// </summary>
        private readonly Dictionary<string,Dictionary<string,DateTime>> entries;
        private readonly int maxAddresses,maxDomainsPerAddress,maxLeases;

        internal LearnedDnsRouteCache(int addresses=4096,int domainsPerAddress=16,int leases=16384)
        {
            // Limits may be lowered, but never raised above the defaults.
            if(addresses<1||addresses>4096||domainsPerAddress<1||domainsPerAddress>16||leases<1||leases>16384)
                throw new ArgumentOutOfRangeException("cache limits");
            maxAddresses=addresses;maxDomainsPerAddress=domainsPerAddress;maxLeases=leases;
            entries=new Dictionary<string,Dictionary<string,DateTime>>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The copy keeps only leases expiring after now and drops addresses left with none, so
        /// Expire and every Learn start from a pruned copy.
        /// </summary>
        private LearnedDnsRouteCache(LearnedDnsRouteCache previous,DateTime now):this(previous.maxAddresses,previous.maxDomainsPerAddress,previous.maxLeases)
        {
            foreach(KeyValuePair<string,Dictionary<string,DateTime>> pair in previous.entries)
            {
                Dictionary<string,DateTime> clone=pair.Value.Where(leaseEntry=>leaseEntry.Value>now)
                    .ToDictionary(leaseEntry=>leaseEntry.Key,leaseEntry=>leaseEntry.Value,StringComparer.Ordinal);
                if(clone.Count>0) entries.Add(pair.Key,clone);
            }
        }

        internal int Count{get{return entries.Count;}}
        internal int LeaseCount{get{return entries.Values.Sum(leases=>leases.Count);}}
        /// <summary>
        /// Sorted by ordinal order, so two caches holding the same addresses compare equal in
        /// Commit.
        /// </summary>
        internal string[] Cidrs{get{return entries.Keys.OrderBy(value=>value,StringComparer.Ordinal).Select(value=>value+"/32").ToArray();}}
        internal LearnedDnsRouteCache Expire(DateTime now){return new LearnedDnsRouteCache(this,now);}

        internal LearnedDnsRouteCache Learn(DnsLearnedAddress answer,DateTime now)
        {
            if(answer==null||answer.Address==null||answer.Address.AddressFamily!=AddressFamily.InterNetwork||answer.TtlSeconds<0)
                throw new IOException("游戏 DNS 租约无效。");
            string domain=NormalizeDomain(answer.Domain);
            string key=answer.Address.ToString();
            LearnedDnsRouteCache candidate=new LearnedDnsRouteCache(this,now);
            Dictionary<string,DateTime> leases;
            if(!candidate.entries.TryGetValue(key,out leases))
            {
                // Capacity is checked on the pruned copy, so expired entries free room first; a
                // full cache throws rather than evicting.
                if(candidate.entries.Count>=maxAddresses) throw new IOException("游戏 DNS 地址超过容量限制。");
                leases=new Dictionary<string,DateTime>(StringComparer.Ordinal);
                candidate.entries.Add(key,leases);
            }
            // Refreshing a domain already leased on this address is always allowed; only a new
            // domain is held to the per-address and total lease limits.
            if(!leases.ContainsKey(domain) && (leases.Count>=maxDomainsPerAddress || candidate.LeaseCount>=maxLeases))
                throw new IOException("游戏 DNS 域名租约超过容量限制。");
            // The TTL is clamped to 1..86400 seconds, so TTL 0 expires at now+1s and TTL 100000 at
            // now+86400s.
            leases[domain]=now.AddSeconds(Math.Max(1,Math.Min(answer.TtlSeconds,86400)));
            return candidate;
        }

        /// <summary>
        /// Example: "Play.Example.NET." becomes "play.example.net", while "a..b" or a label
        /// containing a space is rejected.
        /// </summary>
        private static string NormalizeDomain(string domain)
        {
            if(String.IsNullOrWhiteSpace(domain)) throw new IOException("游戏 DNS 域名无效。");
            string s=domain.TrimEnd('.').ToLowerInvariant();
            if(s.Length>253)
                throw new IOException("游戏 DNS 域名无效。");
            string[] labels=s.Split('.');
            if(labels.Any(label=>label.Length==0||label.Length>63||label.Any(
                c=>!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'||c=='_'))))
                throw new IOException("游戏 DNS 域名无效。");
            return s;
        }
    }

    internal sealed class LayeredPolicyState
    {
        private readonly object gate=new object();
        private readonly Action<string[],ulong> submit;
        private readonly Action<bool> block;
        private readonly Func<bool> healthy;
        private readonly Func<string,bool> gameDomain;
        private LearnedDnsRouteCache cache;
        /// <summary>
        /// suspended starts true, so nothing is unblocked until Resume.
        /// </summary>
        private bool suspended=true,stopped,fault;
        /// <summary>
        /// The version is incremented before each submit, so the first submit carries 1.
        /// </summary>
        private ulong version;

        internal LayeredPolicyState(Action<string[],ulong> apply,Action<bool> setBlocked,Func<bool> routeHealthy,
            Func<string,bool> isGameDomain,LearnedDnsRouteCache initial=null)
        {
            if(apply==null||setBlocked==null||routeHealthy==null||isGameDomain==null) throw new ArgumentNullException("policy operation");
            submit=apply;block=setBlocked;healthy=routeHealthy;gameDomain=isGameDomain;
            cache=initial??new LearnedDnsRouteCache();
        }

        internal int Count{get{lock(gate)return cache.Count;}}
        internal bool IsBlocked{get{lock(gate)return stopped||suspended||fault;}}
        internal bool HasFault{get{lock(gate)return fault;}}

        internal void Initialize()
        {
            lock(gate)
            {
                EnsureLive();
                // Blocks first, then submits the current cache even if it is unchanged; any
                // failure marks a fault before rethrowing.
                try{block(true);Commit(cache,true);}
                catch{MarkFault();throw;}
            }
        }

        internal void Learn(DnsLearnedAddress answer,DateTime now)
        {
            lock(gate)
            {
                EnsureLive();
                // Answers that are not tunnel-routed IPv4, not allowed destinations or not game
                // domains are ignored without error.
                if(answer==null||answer.Address==null||!answer.RouteViaTunnel||answer.Address.AddressFamily!=AddressFamily.InterNetwork||
                    !InterfaceSocksProxy.AllowedDestination(answer.Address)||!gameDomain(answer.Domain)) return;
                // While suspended or unhealthy, a relevant answer cannot be committed: traffic is
                // blocked and the caller gets an IOException, with the cache left unchanged.
                if(suspended||!healthy()){suspended=true;block(true);throw new IOException("游戏线路暂停，DNS 策略尚不能提交。");}
                LearnedDnsRouteCache candidate=cache.Learn(answer,now);
                try{Commit(candidate,false);}
                catch{MarkFault();throw;}
            }
        }

        private void Commit(LearnedDnsRouteCache candidate,bool force)
        {
            // A submit happens only when forced, when recovering from a fault, or when the CIDR
            // list differs. A new domain on an address already listed changes nothing, so nothing
            // is submitted.
            bool changed=!cache.Cidrs.SequenceEqual(candidate.Cidrs,StringComparer.Ordinal);
            if(force||fault||changed)
            {
                if(version==UInt64.MaxValue) throw new IOException("策略版本已耗尽，请重建游戏线路。");
                // If submit throws, the cache is not replaced and fault remains set, so the next
                // commit resubmits.
                submit(candidate.Cidrs,++version);
            }
            cache=candidate;
            if(fault)
            {
                fault=false;
                // If the connection was suspended/unhealthy while an earlier policy
                // failed, the session timer must keep it blocked.  Open only when
                // the committed policy still belongs to a healthy resumed route.
                if(!suspended&&healthy()) block(false);
            }
        }

        /// <summary>
        /// Suspends on health loss, then expires leases and commits the result. Errors never
        /// escape; they become a fault that keeps traffic blocked.
        /// </summary>
        internal void Tick(DateTime now)
        {
            lock(gate)
            {
                if(stopped) return;
                try
                {
                    if(!healthy()){suspended=true;block(true);}
                    Commit(cache.Expire(now),false);
                }
                catch{MarkFault();}
            }
        }

        private void MarkFault()
        {
            fault=true;
            suspended=true;
            // A failure of block itself is swallowed here, so the caller's original error is the
            // one rethrown.
            try{block(true);}catch{}
        }

        internal void Suspend()
        {
            lock(gate)
            {
                if(stopped) return;
                suspended=true;
                // If blocking fails, the state is faulted and the error is rethrown.
                try{block(true);}catch{MarkFault();throw;}
            }
        }

        internal void Resume(DateTime now)
        {
            lock(gate)
            {
                EnsureLive();
                // Traffic stays blocked unless health holds both before and after the forced
                // commit. Because suspended is still true during Commit, Commit's own fault
                // recovery does not unblock; only the block(false) below does.
                suspended=true;
                try
                {
                    block(true);
                    if(!healthy()) throw new InvalidOperationException("原网络或隧道接口尚未恢复。");
                    Commit(cache.Expire(now),true);
                    if(!healthy()) throw new InvalidOperationException("策略提交期间网络接口发生变化。");
                    block(false);
                    suspended=false;
                }
                catch{MarkFault();throw;}
            }
        }

        private void EnsureLive(){if(stopped)throw new ObjectDisposedException("LayeredRoutingSession");}

        /// <summary>
        /// stopped is set under the lock, so later calls return or throw ObjectDisposedException.
        /// shutdown runs outside the lock, and a block failure is rethrown, wrapped, only after
        /// shutdown has run.
        /// </summary>
        internal void StopAndRun(Action shutdown)
        {
            Exception blockException=null;
            lock(gate)
            {
                if(stopped) return;
                stopped=true;suspended=true;
                try{block(true);}
                catch(Exception ex){fault=true;blockException=ex;}
            }
            try{if(shutdown!=null)shutdown();}
            finally{if(blockException!=null)throw new IOException("停止前未能确认捕获阻断。",blockException);}
        }
    }
}
