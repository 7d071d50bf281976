/*
 * Runs the service against a TcpListener that acts as the Zabbix server and a temporary site file
 * that acts as Milestone. Each test gets its own listener on a free port and its own site file.
 * Settings.Default is shared and is changed by LogIn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MilestoneToZabbix;
using MilestoneToZabbix.Properties;
using Xunit;
using Zabbix;

public class MilestoneToZabbixTests
{
    static readonly string Front = Guid.NewGuid() + "", Back = Guid.NewGuid() + "";
    /// <summary>
    /// Port 0 makes the OS pick a free port, which Port reads back after Start.
    /// </summary>
    readonly TcpListener _zabbix = new TcpListener(IPAddress.Loopback, 0);
    readonly string _site = Path.GetTempFileName();

    public MilestoneToZabbixTests() => _zabbix.Start();

    int Port => ((IPEndPoint)_zabbix.LocalEndpoint).Port;

    // Plays Zabbix: answers one request, gives its header and JSON.
    async Task<string> Serve()
    {
        // Handles a single connection, then returns the request's "ZBXD\x01" prefix followed by
        // its JSON body.
        using (var client = await _zabbix.AcceptTcpClientAsync().ConfigureAwait(false))
        {
            var reader = new BinaryReader(client.GetStream());
            var header = reader.ReadBytes(13);
            // Header bytes 5–8 hold the body length as a little-endian Int32; the upper length
            // bytes are not read.
            var request = Encoding.UTF8.GetString(header, 0, 5) + Encoding.UTF8.GetString(reader.ReadBytes(BitConverter.ToInt32(header, 5)));
            // 0x2c is 44, the byte length of the JSON reply that follows the 13-byte header.
            var reply = Encoding.ASCII.GetBytes("ZBXD\x01\x2c\0\0\0\0\0\0\0{\"response\":\"success\",\"info\":\"processed: 1\"}");
            client.GetStream().Write(reply, 0, reply.Length);
            return request;
        }
    }

    [Fact]
    public async Task SenderFramesTheItemsAndReadsTheReplyOrThrows()
    {
        var sender = new Sender("127.0.0.1", Port);
        // Serve is started before Send so the accept is already waiting when the sender connects.
        var served = Serve();
        Assert.Equal("processed: 1", sender.Send(new List<ZabbixItem>()).Info);
        Assert.Equal("ZBXD\x01{\"request\":\"sender data\",\"data\":[]}", await served);
        // With the listener stopped, the connection fails, and Send must turn that into
        // ZabbixSenderException.
        _zabbix.Stop();
        Assert.Throws<Sender.ZabbixSenderException>(() => sender.Send(new List<ZabbixItem>()));
    }

    MilestoneToZabbixService LogIn()
    {
        Site("Not Responding");
        VideoOS.Platform.SDK.Environment.Login(new Uri(_site), false);
        // Set before the service is constructed, because its Sender reads the port in a field
        // initializer.
        Settings.Default["ZabbixPort"] = Port;
        Settings.Default["UpdateInterval"] = 1;
        return new MilestoneToZabbixService(true);
    }

    /// <summary>
    /// Writes two cameras on different recording servers: Front is always Responding and Back takes
    /// the given state. The name Frönt checks that non-ASCII names survive the send.
    /// </summary>
    void Site(string backState) => File.WriteAllText(_site, $"{Front};Frönt;rs1;Responding\n{Back};Back;rs2;{backState}");

    [Fact]
    public async Task DiscoverSendsEachCameraWithItsMacros()
    {
        var served = Serve();
        LogIn().DoZabbixDiscovery(true);
        // Replaces escaped quotes with single quotes so the macro rows can be matched as plain
        // text.
        var request = (await served).Replace("\\\"", "'");
        Assert.Contains($"{{'{{#CAMERA_GUID}}':'{Front}','{{#CAMERA_NAME}}':'Frönt','{{#REC_SERVER}}':'rs1'}}", request);
        Assert.Contains($"{{'{{#CAMERA_GUID}}':'{Back}','{{#CAMERA_NAME}}':'Back','{{#REC_SERVER}}':'rs2'}}", request);
    }

    static string Item(string key, string value) => $"\"key\":\"milestone.camera.{key}\",\"value\":\"{value}\"";

    [Fact]
    public async Task UpdateSendsStatusesAndCountsAChangeOnce()
    {
        var service = LogIn();
        service.DoZabbixDiscovery(false);
        service.StartMonitoring();
        // The first request is the first timer tick, which shows the states from the initial
        // current-state reply.
        var request = await Serve();
        Assert.Contains(Item($"status[{Front}]", "ONLINE"), request);
        Assert.Contains(Item($"status[{Back}]", "OFFLINE"), request);
        Site("Responding");
        // The stub polls the file every second and the service sends every second, so the change
        // may arrive a few ticks later; up to five more requests are read.
        for (var i = 0; i < 5 && !request.Contains(Item($"status[{Back}]", "ONLINE")); i++)
            request = await Serve();
        // The tick that first reports Back as ONLINE counts the change as 1, and the reset makes
        // the next tick report 0.
        Assert.Contains(Item($"changes[{Back}]", "1"), request);
        Assert.Contains(Item($"changes[{Back}]", "0"), await Serve());
        service.StopMonitoring();
    }

    /// <summary>
    /// Runs the entry point with no arguments and no login, and expects it to throw.
    /// </summary>
    [Fact]
    public void ServiceStartWithoutALoginFails() => Assert.ThrowsAny<Exception>(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new[] { new string[0] }));

    [Fact]
    public void InstallRecordsThisExeAndUninstallRemovesIt()
    {
        var home = Path.GetTempPath() + Guid.NewGuid();
        Environment.SetEnvironmentVariable("SC_HOME", home);
        // Puts the stubs folder first on PATH (":" is the Unix separator) so that folder's sc runs
        // and writes under SC_HOME.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../../stubs:") + Environment.GetEnvironmentVariable("PATH"));
        MilestoneToZabbixService.InstallService();
        Assert.Equal(typeof(MilestoneToZabbixService).Assembly.Location + "\n", File.ReadAllText(home + "/MilestoneToZabbix"));
        MilestoneToZabbixService.UninstallService();
        Assert.False(File.Exists(home + "/MilestoneToZabbix"));
    }
}
