/*
 * Runs ZeroconfResolver against a live multicast DNS service on the loopback address. Device
 * builds a profile whose only TXT string is the given text, and Browse queues every AddService
 * record before starting a browse for _http._tcp, so each test waits up to Wait for records to
 * arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Makaretu.Dns;
using TelviLor;
using Xunit;

public class ZeroconfResolverTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    static ServiceProfile Device(string name, string type, ushort port, string txt)
    {
        var profile = new ServiceProfile(name, type, port, new[] { IPAddress.Loopback });
        // Replacing the strings of the profile's single TXT record leaves exactly the text that
        // the resolver reports as Service.
        profile.Resources.OfType<TXTRecord>().Single().Strings = new List<string> { txt };
        return profile;
    }

    static BlockingCollection<ZeroconfRecord> Browse(ZeroconfResolver resolver)
    {
        var found = new BlockingCollection<ZeroconfRecord>();
        // The handler is attached before StartRx so that no early reply is missed.
        resolver.AddService += (source, e) => found.Add(e);
        resolver.StartRx("_http._tcp");
        return found;
    }

    [Fact]
    public void AnnouncedDeviceIsReportedAndReportedAgainOnRefresh()
    {
        using (var mdns = new MulticastService())
        using (var sd = new ServiceDiscovery(mdns))
        {
            // The profile is advertised before the responder starts, so it is already registered
            // when the first query arrives.
            sd.Advertise(Device("miDome-0001", "_http._tcp", 8081, "MIPOSITION_1_2_3B0"));
            mdns.Start();
            var resolver = new ZeroconfResolver();
            var found = Browse(resolver);

            Assert.True(found.TryTake(out var record, Wait));
            Assert.Equal("miDome-0001", record.Name);
            Assert.Equal("127.0.0.1", record.IPAddress);
            Assert.Equal("8081", record.Port);
            Assert.Equal("MIPOSITION_1_2_3B0", record.Service);

            // Past the client's one-second filter of repeated messages, then drain.
            Thread.Sleep(1500);
            // Draining first means the next take can only succeed with a record produced after
            // RefreshRx.
            while (found.TryTake(out _)) { }
            resolver.RefreshRx("_http._tcp");
            Assert.True(found.TryTake(out record, Wait));
            Assert.Equal("miDome-0001", record.Name);
        }
    }

    [Fact]
    public void InstanceOfAnotherServiceTypeIsNotReported()
    {
        using (var mdns = new MulticastService())
        using (var sd = new ServiceDiscovery(mdns))
        {
            mdns.Start();
            var found = Browse(new ZeroconfResolver());
            sd.Announce(Device("miBeacon-0002", "_ftp._tcp", 21, "MIPOSITION_1_0B0"));
            sd.Announce(Device("miBus-0003", "_http._tcp", 80, "MIPOSITION_2_0B0"));

            Assert.True(found.TryTake(out var record, Wait));
            Assert.Equal("miBus-0003", record.Name);
            // The matching _http record has arrived, and the pause gives any report for the _ftp
            // instance, announced earlier, time to appear.
            Thread.Sleep(500);
            Assert.DoesNotContain(found, r => r.Name == "miBeacon-0002");
        }
    }
}
