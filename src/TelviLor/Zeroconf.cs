/*
 * Browses for instances of one DNS-SD type over mDNS. StartRx builds "<type>.local", hooks
 * OnAnswer, starts the multicast service and sends a PTR query, and RefreshRx repeats that query.
 * OnAnswer chains each PTR to its SRV record and then to an A record to build a ZeroconfRecord.
 */
using System.Linq;
using Makaretu.Dns;

namespace TelviLor
{
    public delegate void ServiceEventHandler(object source, ZeroconfRecord e);

    /// <summary>
    /// Browses one DNS-SD service type over mDNS. Every answer that resolves an instance of that
    /// type (PTR, SRV, TXT and A records) raises AddService on the mDNS client's thread.
    /// </summary>
    public class ZeroconfResolver
    {
        private MulticastService mdns;
        private DomainName serviceName;

        public event ServiceEventHandler AddService;

        public void StartRx(string type)
        {
            // Kept so OnAnswer can match PTR owner names. It is built the same way as the query
            // name, so "_http._tcp" gives "_http._tcp.local".
            serviceName = new DomainName(type + ".local");
            mdns = new MulticastService();
            mdns.AnswerReceived += OnAnswer;
            mdns.Start();
            RefreshRx(type);
        }

        public void RefreshRx(string type)
        {
            // mdns is created only in StartRx, so StartRx must have run before this is called.
            mdns.SendQuery(new DomainName(type + ".local"), type: DnsType.PTR);
        }

        private void OnAnswer(object sender, MessageEventArgs e)
        {
            // SRV, TXT and A records can arrive in the additional section, so both sections are
            // searched as one list.
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            foreach (var ptr in records.OfType<PTRRecord>().Where(r => r.Name == serviceName))
            {
                var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == ptr.DomainName);
                var a = srv == null ? null : records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target);
                // An instance without an SRV record, or whose SRV target has no A record in this
                // same message, is dropped and not looked up again.
                if (a == null)
                {
                    continue;
                }
                var txt = records.OfType<TXTRecord>().FirstOrDefault(r => r.Name == ptr.DomainName);
                // Name is the first label of the instance, so "printer._http._tcp.local" gives
                // "printer". Service is the TXT strings joined by commas, or null when there is no
                // TXT record.
                AddService?.Invoke(this, new ZeroconfRecord
                {
                    Name = ptr.DomainName.Labels[0],
                    IPAddress = a.Address.ToString(),
                    Host = srv.Target.ToString(),
                    Port = srv.Port.ToString(),
                    Service = txt == null ? null : string.Join(",", txt.Strings)
                });
            }
        }
    }
}
