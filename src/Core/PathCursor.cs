namespace Flinch.Core;

// Walks a route corner by corner. The legs are the distances from the body to each corner after
// the route's start, so Next + 1 is the corner being steered to.
public sealed class PathCursor
{
    public int Next { get; private set; }

    /// <summary>
    /// A corner on the way is passed within the corner radius; the last one is reached within
    /// the stop distance, after which the cursor points past the route.
    /// </summary>
    public int Advance(float[] legLengths, float stopDistance, float cornerRadius)
    {
        while (Next < legLengths.Length - 1 && legLengths[Next] <= cornerRadius) { Next++; }
        if (Next == legLengths.Length - 1 && legLengths[Next] <= stopDistance) { Next++; }
        return Next;
    }

    public void Reset() => Next = 0;
}
