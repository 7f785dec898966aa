// Stand-in for the audio output device (CTesterInterface and the ExternalOutputControl it opens). It plays no
// sound but keeps real time: Open reads a WAV file's header (with NAudio) to learn how long it lasts, Play writes
// a line naming the device and the file, runs through the file on a timer thread in steps of the data interval
// and raises OnPlaybackStopped at its end; Pause stops it without raising.
using System;
using System.Threading;

using NAudio.Wave;

public class CTesterInterface
{
    private int m_DataInterval = 20;

    public void SetDataInterval(int milliseconds)
    {
        m_DataInterval = milliseconds;
    }

    /// <summary>Opens the output on the named device; an empty name is the default device.</summary>
    public ExternalOutputControl OpenOutput(string device, object format)
    {
        return new ExternalOutputControl(string.IsNullOrEmpty(device) ? "default" : device, m_DataInterval);
    }
}

public class ExternalOutputControl : IDisposable
{
    public delegate void OnPlaybackStoppedHandler();

    public event OnPlaybackStoppedHandler OnPlaybackStopped;

    private readonly object m_Lock = new object();
    private readonly string m_Device;
    private readonly int m_Interval;
    private string m_File;
    private TimeSpan m_Length;
    private TimeSpan m_Position;
    private Timer m_Timer;
    private int m_Run;
    private bool m_Disposed;

    public ExternalOutputControl(string device, int interval)
    {
        m_Device = device;
        m_Interval = interval;
    }

    public void Open(string file)
    {
        Pause();
        TimeSpan length;
        using (WaveFileReader reader = new WaveFileReader(file)) length = reader.TotalTime;
        lock (m_Lock)
        {
            m_File = file;
            m_Length = length;
            m_Position = TimeSpan.Zero;
        }
    }

    public void Play()
    {
        lock (m_Lock)
        {
            if (m_Disposed || (m_File == null)) return;
            StopTimer();
            Console.WriteLine("audio output {0}: playing {1}", m_Device, m_File);
            int run = m_Run;
            m_Timer = new Timer(delegate { Step(run); }, null, m_Interval, m_Interval);
        }
    }

    public void Pause()
    {
        lock (m_Lock) StopTimer();
    }

    public void Dispose()
    {
        lock (m_Lock)
        {
            m_Disposed = true;
            StopTimer();
        }
    }

    private void StopTimer()
    {
        m_Run++;
        if (m_Timer != null) m_Timer.Dispose();
        m_Timer = null;
    }

    private void Step(int run)
    {
        lock (m_Lock)
        {
            if (run != m_Run) return;
            m_Position += TimeSpan.FromMilliseconds(m_Interval);
            if (m_Position < m_Length) return;
            m_Position = TimeSpan.Zero;
            StopTimer();
        }
        OnPlaybackStoppedHandler stopped = OnPlaybackStopped;
        if (stopped != null) stopped();
    }
}
