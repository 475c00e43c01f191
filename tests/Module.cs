using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using IxroRex;

// The module started as a control program starts it, with every trigger delegate and the
// session status recorded.
sealed class Module
{
    public const string Password = "secret";
    public readonly TCC Tcc = new TCC();
    public readonly ConcurrentQueue<string> Fired = new ConcurrentQueue<string>();
    public volatile bool SessionUp;
    readonly AutoResetEvent Signal = new AutoResetEvent(false);

    public Module(string address = "127.0.0.1")
    {
        Tcc.Initialize(address, Password);
        foreach (var property in typeof(TCC).GetProperties().Where(p => p.PropertyType == typeof(TCC.TriggerDelegate)))
            property.SetValue(Tcc, (TCC.TriggerDelegate)(() => { Fired.Enqueue(property.Name); Signal.Set(); }));
        Tcc.SessionStatusEvent.SessionStatusUpdate += (sender, e) => { SessionUp = e.SessionStateData; Signal.Set(); };
    }

    // Checks the condition after each trigger or status change; false when ten seconds pass without it.
    public bool WaitFor(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            TimeSpan left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !Signal.WaitOne(left)) return condition();
        }
        return true;
    }
}
