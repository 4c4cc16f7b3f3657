/*
 * Raises the Windows timer resolution to 1 ms for the application's lifetime, with timeBeginPeriod
 * at startup and timeEndPeriod at exit.
 */
namespace CwDecoder;

public partial class App : System.Windows.Application {
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint ms);
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint ms);
    protected override void OnStartup(System.Windows.StartupEventArgs e) { timeBeginPeriod(1); base.OnStartup(e); }
    /// <summary>
    /// The end call must pass the same period as the begin call.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e) { timeEndPeriod(1); base.OnExit(e); }
}
