using CustomizationApp.Core.Network;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace CustomizationApp.Sources;

/// <summary>
/// Bytes per process from the kernel's TCP/IP events. A kernel session needs administrator
/// rights; without them it does not start and the per-process network figures stay empty.
/// The session has a name of this run's own: TraceEventSession stops a session of the same name,
/// so the shared "NT Kernel Logger" would let another run or tool end this one's figures. Windows 8
/// and later allow the kernel provider in a session of any name.
/// </summary>
public sealed class EtwNetworkMonitor : IDisposable
{
    private readonly TraceEventSession? _session;
    private volatile bool _running;

    public EtwNetworkMonitor(ProcessNetworkAggregator aggregator, Action<Exception> onError)
    {
        if (!Environment.IsPrivilegedProcess) return;
        try
        {
            _session = new TraceEventSession("PCHub-Network-" + Environment.ProcessId) { StopOnDispose = true };
            _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            var kernel = _session.Source.Kernel;
            kernel.TcpIpSend += e => aggregator.Add(e.ProcessID, e.size, 0);
            kernel.TcpIpSendIPV6 += e => aggregator.Add(e.ProcessID, e.size, 0);
            kernel.TcpIpRecv += e => aggregator.Add(e.ProcessID, 0, e.size);
            kernel.TcpIpRecvIPV6 += e => aggregator.Add(e.ProcessID, 0, e.size);
            kernel.UdpIpSend += e => aggregator.Add(e.ProcessID, e.size, 0);
            kernel.UdpIpSendIPV6 += e => aggregator.Add(e.ProcessID, e.size, 0);
            kernel.UdpIpRecv += e => aggregator.Add(e.ProcessID, 0, e.size);
            kernel.UdpIpRecvIPV6 += e => aggregator.Add(e.ProcessID, 0, e.size);
            _running = true;
            // Process() blocks until the session stops, so it gets its own background thread.
            new Thread(() =>
            {
                try { _session.Source.Process(); }
                catch (Exception e) { onError(e); }
                finally { _running = false; }
            }) { IsBackground = true, Name = "ETW network" }.Start();
        }
        catch (Exception e)
        {
            _running = false;
            onError(e);
            _session?.Dispose();
            _session = null;
        }
    }

    public bool IsRunning => _running;

    public void Dispose()
    {
        _session?.Dispose();
        _running = false;
    }
}
