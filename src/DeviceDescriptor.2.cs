/*
 * Provides probing and status reporting for a device, each as a blocking call and as a
 * callback-driven call. The overloads without a timeout pass 0. A report wraps a probe result
 * under the Overview kind. The Begin methods run the blocking method through a delegate, with
 * completion routed to shared ControllerMap handlers.
 */
using System;

internal class DeviceDescriptor : ControllerMap {

    internal DeviceDescriptor(string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName) :
                base(devicePath, instanceId, description, manufacturer, hubId, portId, isBluetoothDevice, bluetoothDeviceName) {
    }

    public ProbeResult Probe() {
        return Probe(0);
    }

    public ProbeResult Probe(int timeoutMilliseconds) {
        // Any exception from ProbeCore is turned into an ErrorCheckingForOEM result, so callers
        // get a status instead of an exception.
        try {
            return ProbeCore(timeoutMilliseconds);
        }
        catch (Exception ex) {
            return new ProbeResult(ProbeResult.ProbeStatus.ErrorCheckingForOEM);
        }
    }

    public void BeginProbe(ProbeCallback callback) {
        BeginProbe(callback, 0);
    }

    public void BeginProbe(ProbeCallback callback, int timeoutMilliseconds) {
        // Binding to Probe(int) means asynchronous probes get the same exception-to-status
        // conversion. The state passed to OnProbeCompleted pairs this delegate with the caller's
        // callback.
        var action = new ControllerMap.ProbeInvoker(Probe);
        var state = new AsyncCallState(action, callback);
        action.BeginInvoke(
            timeoutMilliseconds,
            new AsyncCallback(ControllerMap.OnProbeCompleted),
            state
        );
    }

    public StatusReport Report() {
        return Report(0);
    }

    public StatusReport Report(int timeoutMilliseconds) {
        // Each report runs a fresh probe with the same timeout.
        return new StatusReport(
            (int)ReportKind.Overview,
            Probe(timeoutMilliseconds)
        );
    }

    public void BeginReport(ReportCallback callback) {
        BeginReport(callback, 0);
    }

    public void BeginReport(ReportCallback callback, int timeoutMilliseconds) {
        var action = new ControllerMap.ReportInvoker(Report);
        var state = new AsyncCallState(action, callback);
        action.BeginInvoke(
            timeoutMilliseconds,
            new AsyncCallback(ControllerMap.OnReportCompleted),
            state
        );
    }
}
