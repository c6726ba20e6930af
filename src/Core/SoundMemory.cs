using System;

namespace Flinch.Core;

// The one noise the body is investigating: it walks to the spot, then scans around for the source.
public sealed class SoundMemory
{
    /// <summary>
    /// Walking time allowed to reach the spot. A continuing noise renews it.
    /// </summary>
    private const float TravelSeconds = 15;
    // A noise is forgotten this long after it was last heard, even when nothing ticks the search.
    private const float MemorySeconds = 20;
    private const float ScanSeconds = 2.5f;

    private float remaining, heardAt = float.NegativeInfinity, volume, quiet, scan;

    public bool Active(float now) => (remaining > 0 || scan > 0) && now - heardAt < MemorySeconds;
    public bool Searching => scan > 0;
    public float SearchRemaining => scan;

    // Investigation remaining, age, volume, time walked since the noise was last heard, scan
    // remaining. The stream relies on exactly five values in this order.
    public float[] Capture(float now) => new[] { remaining, Math.Max(0, now - heardAt), volume, quiet, scan };

    public void Restore(float now, float investigation, float age, float loudness, float nonAudio, float scanRemaining)
    {
        remaining = investigation; heardAt = now - age; volume = loudness; quiet = nonAudio; scan = scanRemaining;
    }

    /// <summary>
    /// A barrier halves the distance the noise carries. The same event continuing renews the
    /// memory without a new destination. Another noise takes over only when it is at least as
    /// loud as the current one still is; that loudness fades over the time walked without
    /// hearing it again. True when the noise becomes the one to investigate.
    /// </summary>
    public bool Hear(float distance, float radius, bool barrier, float now, bool sameEvent)
    {
        float reach = barrier ? radius * 0.5f : radius;
        if (distance >= reach) { return false; }
        float heard = 1 - distance / reach;
        if (sameEvent && Active(now))
        {
            heardAt = now; quiet = 0; volume = Math.Max(volume, heard);
            if (scan <= 0) { remaining = TravelSeconds; }
            return false;
        }
        if (Active(now) && heard < volume * Math.Max(0, 1 - quiet / TravelSeconds)) { return false; }
        remaining = TravelSeconds; heardAt = now; volume = heard; quiet = 0; scan = 0;
        return true;
    }

    /// <summary>
    /// Arrival starts the scan. A blocked walk, a spent walking time or a finished scan ends the
    /// investigation.
    /// </summary>
    public void Tick(float dt, float flatDistance, float dy, bool blocked)
    {
        if (scan > 0)
        {
            scan = Math.Max(0, scan - dt);
            if (scan <= 0) { Clear(); }
            return;
        }
        if (WithinArrival(flatDistance, dy)) { scan = ScanSeconds; remaining = 0; return; }
        if (blocked) { Clear(); return; }
        remaining = Math.Max(0, remaining - dt); quiet += dt;
        if (remaining <= 0) { Clear(); }
    }

    public void Clear()
    {
        remaining = scan = volume = quiet = 0;
        heardAt = float.NegativeInfinity;
    }

    // The stance is reached within 0.6 m across and 0.6 m of height.
    public static bool WithinArrival(float flatDistance, float dy) => flatDistance <= 0.6f && Math.Abs(dy) <= 0.6f;
}
