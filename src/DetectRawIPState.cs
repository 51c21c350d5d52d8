/*
 * Tracks raw IP detection progress as not started, started or finished.
 */
namespace MelsaVex
{
    public enum DetectRawIPState
    {
        NotStart = 0,
        Started = 1,
        Finished = 2,
    }
}
